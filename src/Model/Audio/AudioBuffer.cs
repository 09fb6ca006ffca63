using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// Conversions and filtering for captured audio buffers.
    /// </summary>
    internal static class AudioBuffer
    {
        internal enum Channel
        {
            Left,
            Right,
        }

        /// <summary>
        /// Gives the samples of one channel of a capture buffer as floats in -1..1. The buffer is
        /// 32-bit IEEE float or 16-bit PCM, mono or interleaved; for mono the channel is ignored.
        /// </summary>
        internal static float[] WaveBufferToSamples(byte[] buffer, int bytesRecorded, WaveFormat waveFormat, Channel channel)
        {
            bool isFloat;
            // WASAPI reports its formats as extensible; the subformat tells float from PCM.
            var encoding = waveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat().Encoding : waveFormat.Encoding;
            if (encoding == WaveFormatEncoding.IeeeFloat && waveFormat.BitsPerSample == 32)
            {
                isFloat = true;
            }
            else if (encoding == WaveFormatEncoding.Pcm && waveFormat.BitsPerSample == 16)
            {
                isFloat = false;
            }
            else
            {
                throw new NotSupportedException($"Unsupported wave format: {waveFormat}!");
            }

            var bytesPerSample = waveFormat.BitsPerSample / 8;
            var frameSize = waveFormat.BlockAlign;
            // In an interleaved frame the left sample comes first and the right one second.
            var channelOffset = waveFormat.Channels > 1 && channel == Channel.Right ? bytesPerSample : 0;

            var samples = new float[bytesRecorded / frameSize];
            for (int i = 0; i < samples.Length; i++)
            {
                var position = i * frameSize + channelOffset;
                samples[i] = isFloat
                    ? BitConverter.ToSingle(buffer, position)
                    : BitConverter.ToInt16(buffer, position) / 32768f;
            }

            return samples;
        }

        /// <summary>
        /// Level in dB relative to full scale, e.g. 0.1 gives -20 dB; zero gives negative infinity.
        /// </summary>
        internal static double ToVolumeDb(double magnitude)
        {
            return 20 * Math.Log10(Math.Abs(magnitude));
        }

        internal static double SingleSampleDurationMS(WaveFormat waveFormat)
        {
            return SingleSampleDurationMS(waveFormat.SampleRate);
        }

        internal static double SingleSampleDurationMS(int sampleRate)
        {
            return 1000.0 / sampleRate;
        }

        /// <summary>
        /// Resamples a mono signal with NAudio's WDL resampler, which low-pass filters when
        /// downsampling, so content above the new Nyquist frequency does not alias into the
        /// spectrum. The result has about signal.Length * newSampleRate / sampleRate samples.
        /// </summary>
        internal static float[] Resample(float[] signal, int sampleRate, int newSampleRate)
        {
            var bytes = new byte[signal.Length * sizeof(float)];
            Buffer.BlockCopy(signal, 0, bytes, 0, bytes.Length);
            var source = new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1));
            var resampler = new WdlResamplingSampleProvider(source.ToSampleProvider(), newSampleRate);

            var result = new List<float>((int)((long)signal.Length * newSampleRate / sampleRate) + 1);
            var chunk = new float[4096];
            int read;
            while ((read = resampler.Read(chunk, 0, chunk.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    result.Add(chunk[i]);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// A second-order high-pass and a second-order low-pass (Butterworth, Q = 1/sqrt(2)) in
        /// series. The FFT searches between the minimum velocity over twice the longest board and
        /// the maximum velocity over twice the shortest: with the default 2500-6000 m/s, boards
        /// of 50 cm (MainWindow's clamp) to 12 m (the 1200 cm input limit) give 104 Hz to 6 kHz.
        /// The corners sit well outside that band: 20 Hz is five times below 104 Hz (-0.006 dB
        /// there) and only removes DC and rumble; 15 kHz is 2.5 times above 6 kHz (-0.03 dB there
        /// at 44.1 or 48 kHz) and only removes hiss. Below 33.3 kHz sample rate the low-pass
        /// corner is lowered to 0.45 of the sample rate to stay under the Nyquist frequency (at 16
        /// kHz: 7.2 kHz, -0.1 dB at 6 kHz).
        /// </summary>
        internal class BandPassFilter
        {
            private const float HighPassCornerHz = 20;
            private const float LowPassCornerHz = 15000;
            private const float ButterworthQ = 0.70710678f;

            private readonly BiQuadFilter highPass;
            private readonly BiQuadFilter lowPass;

            internal BandPassFilter(int sampleRate)
            {
                this.highPass = BiQuadFilter.HighPassFilter(sampleRate, HighPassCornerHz, ButterworthQ);
                this.lowPass = BiQuadFilter.LowPassFilter(sampleRate, Math.Min(LowPassCornerHz, 0.45f * sampleRate), ButterworthQ);
            }

            /// <summary>
            /// Filters the next sample of a continuous signal; the filter keeps its state between
            /// calls.
            /// </summary>
            internal float Transform(float sample)
            {
                return this.lowPass.Transform(this.highPass.Transform(sample));
            }

            /// <summary>
            /// Filters the samples in order through Transform, so on a new filter it gives exactly
            /// what calling Transform on each sample would.
            /// </summary>
            internal float[] TransformIntoNewArray(float[] samples)
            {
                var result = new float[samples.Length];
                for (int i = 0; i < samples.Length; i++)
                {
                    result[i] = Transform(samples[i]);
                }

                return result;
            }
        }
    }
}
