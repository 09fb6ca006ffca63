using NAudio.Wave;
using System;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// Plays a mono recording once through the default WinMM output device.
    /// </summary>
    internal sealed class SoundPlayer : IDisposable
    {
        private readonly WaveOutEvent output;

        private SoundPlayer(WaveOutEvent output)
        {
            this.output = output;
        }

        /// <summary>
        /// Opens the output device for the samples. With lowLatency the device buffer is the given
        /// latency, so playback starts almost at once; otherwise NAudio's default of 300 ms is
        /// kept, which is safer against dropouts. The samples are clipped to -1..1 as 16-bit PCM.
        /// </summary>
        internal static SoundPlayer CreateWaveOutPlayer(float[] samples, int sampleRate, bool lowLatency, TimeSpan latency)
        {
            var bytes = new byte[samples.Length * sizeof(float)];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            var stream = new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1));

            var output = new WaveOutEvent();
            if (lowLatency)
            {
                output.DesiredLatency = (int)Math.Ceiling(latency.TotalMilliseconds);
            }

            try
            {
                output.Init(stream.ToSampleProvider(), convertTo16Bit: true);
            }
            catch
            {
                output.Dispose();
                throw;
            }

            return new SoundPlayer(output);
        }

        internal void Play()
        {
            this.output.Play();
        }

        /// <summary>
        /// Stops playback if it is still running and closes the device.
        /// </summary>
        public void Dispose()
        {
            this.output.Dispose();
        }
    }
}
