/*
 * Checks the audio chain that turns a recorded tap into a frequency: the band-pass filter, the
 * peak detector with its SNR flag and its choice of a secondary peak, the rolling window of minima
 * and maxima, and the conversion of raw capture bytes into one channel of float samples. Frequency
 * checks allow one FFT bin either way, taken from the spacing of the result's Freq array, because
 * a detected peak can only fall on a bin.
 */
using System;
using System.Linq;
using NAudio.Wave;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using UnitsNet;
using Xunit;

namespace PortableLumberGrader.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// A static constructor runs TestEnv.Init once, before the first test of this class uses
        /// the shared setup.
        /// </summary>
        static AudioTests() => TestEnv.Init();

        /// <summary>The stored-tap path of MeasurementVM: a fresh band-pass filter, then the peak detector.</summary>
        private static AudioPeakDetector.Result Detect(float[] raw, AppSettings settings) =>
            AudioPeakDetector.CalculateFrom(Length.FromCentimeters(settings.LengthCM.Value),
                new AudioBuffer.BandPassFilter(48000).TransformIntoNewArray(raw),
                WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), settings);

        [Fact]
        public void FindFrequency_OfASyntheticTap_IsTheToneWithinOneBin_WithHighSnr()
        {
            var settings = TestEnv.MeasurementSettings(lengthCm: 400);

            var result = Detect(TestEnv.Tap(400, 600), settings);

            // The bin width is the gap between two adjacent entries of Freq, so the accepted range
            // is 600 Hz plus or minus one bin.
            double bin = result.Freq[1] - result.Freq[0];
            Assert.InRange(result.PeakFrequencyHz, 600 - bin, 600 + bin);
            // 2500..6000 m/s over twice the 4 m board.
            Assert.Equal(312.5, result.SearchRangeMinFreqHz, 6);
            Assert.Equal(750, result.SearchRangeMaxFreqHz, 6);
            Assert.False(result.IsLowSNR);
            // This asks for a margin of 6 dB above the configured minimum, which is stricter than
            // IsLowSNR being false.
            Assert.InRange(result.SNR_dB, settings.MinimumSNR_dB + 6, double.MaxValue);
        }

        [Fact]
        public void FindFrequency_OfNoiseAlone_IsFlaggedLowSnr()
        {
            // A fixed seed gives the same noise, and so the same outcome, on every run.
            var random = new Random(3);
            // The tap only sets the length of the array; each sample is replaced by uniform noise
            // between -0.1 and 0.1.
            var noise = TestEnv.Tap(400, 600).Select(_ => (float)(0.1 * (random.NextDouble() * 2 - 1))).ToArray();

            var result = Detect(noise, TestEnv.MeasurementSettings(lengthCm: 400));

            Assert.True(result.IsLowSNR);
        }

        [Theory]
        [InlineData(true, 570, 0.85, 570)] // within 3 % of the spectrum below and above 66 %: chosen
        [InlineData(false, 570, 0.85, 600)] // detection off: the main peak
        [InlineData(true, 570, 0.4, 600)] // too weak
        [InlineData(true, 540, 0.85, 600)] // too far below
        public void SecondaryPeakDetection_ChoosesOnlyAQualifyingLowerPeak(bool isEnabled, double lowerHz, double lowerAmplitude, double expectedHz)
        {
            var settings = TestEnv.MeasurementSettings(lengthCm: 400);
            settings.IsSecondaryPeakDetectionEnabled = isEnabled;

            var result = Detect(TestEnv.Tap(400, 600, lowerHz, lowerAmplitude), settings);

            double bin = result.Freq[1] - result.Freq[0];
            Assert.InRange(result.PeakFrequencyHz, expectedHz - bin, expectedHz + bin);
        }

        [Theory]
        [InlineData(104)] // lowest search frequency: a 12 m board at 2500 m/s
        [InlineData(6000)] // highest: a 50 cm board at 6000 m/s
        public void BandPassFilter_LeavesTheSearchBandAlone_AndRemovesDc(double frequencyHz)
        {
            // One second at 48 kHz of a sine with amplitude 0.5 riding on a DC offset of 0.3.
            var input = Enumerable.Range(0, 48000).Select(i => (float)(0.3 + 0.5 * Math.Sin(2 * Math.PI * frequencyHz * i / 48000))).ToArray();
            var live = new AudioBuffer.BandPassFilter(48000);
            // A second fresh filter is fed one sample at a time, the way live capture feeds it.
            var liveOutput = input.Select(live.Transform).ToArray();

            var output = new AudioBuffer.BandPassFilter(48000).TransformIntoNewArray(input);

            // Equal arrays show that the batch method gives exactly the sample-by-sample output
            // when both filters start fresh.
            Assert.Equal(liveOutput, output);
            // Skipping the first 24000 samples (half a second) keeps the filter's start-up
            // transient out of the measurements.
            var settled = output.Skip(24000).ToArray();
            // A mean near zero shows that the 0.3 offset was removed.
            Assert.InRange(settled.Average(), -0.005, 0.005);
            // The reference is the RMS of the input sine, 0.5 / √2 ≈ 0.354, so a gain within ±0.5
            // dB means the tone passes almost unchanged.
            double gainDb = 20 * Math.Log10(Math.Sqrt(settled.Average(s => (double)s * s)) / (0.5 / Math.Sqrt(2)));
            Assert.InRange(gainDb, -0.5, 0.5);
        }

        [Fact]
        public void RollingMinMax_FollowsTheLastCapacityValues()
        {
            // Rising and falling runs longer than the window fill both monotonic queues.
            double[] values = { 1, 2, 3, 4, 9, 8, 7, 6, 6, 5, 0 };
            var rolling = new RollingMinMax(3);
            for (int i = 0; i < values.Length; i++)
            {
                rolling.Add(values[i]);
                // The expected window holds the last values, up to three of them: at i = 1 it is
                // {1, 2}, and at i = 4 it is {3, 4, 9}, with min 3 and max 9.
                var window = values.Skip(Math.Max(0, i - 2)).Take(Math.Min(3, i + 1)).ToArray();
                Assert.Equal(window, rolling.ToArray());
                Assert.Equal(window.Min(), rolling.Min);
                Assert.Equal(window.Max(), rolling.Max);
            }
        }

        [Theory]
        [InlineData(true, 1, false)]
        [InlineData(true, 2, true)]
        [InlineData(false, 1, true)] // mono ignores the channel
        [InlineData(false, 2, false)]
        public void WaveBufferToSamples_GivesOneChannelOfTheRecordedBytes(bool isFloat, int channels, bool right)
        {
            float[] left = { 0.5f, -0.25f }, rightSamples = { -0.75f, 0.125f };
            // When the format is not float it is 16-bit PCM, with the same rate and channel count.
            var format = isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(48000, channels) : new WaveFormat(48000, 16, channels);
            // Frames are interleaved left then right, and mono keeps only the left value. 16-bit
            // samples are v × 32768, so 0.5 becomes 16384 and -0.75 becomes -24576; every product
            // is a whole number, so the cast to short loses nothing.
            var bytes = Enumerable.Range(0, left.Length)
                .SelectMany(i => new[] { left[i], rightSamples[i] }.Take(channels))
                .SelectMany(v => isFloat ? BitConverter.GetBytes(v) : BitConverter.GetBytes((short)(v * 32768)))
                .ToArray();
            // The capture buffer is larger than what was recorded into it.
            var buffer = bytes.Concat(Enumerable.Repeat((byte)0x7F, 16)).ToArray();

            // The recorded byte count is passed in, so the 16 padding bytes after it must be
            // ignored.
            var samples = AudioBuffer.WaveBufferToSamples(buffer, bytes.Length, format, right ? AudioBuffer.Channel.Right : AudioBuffer.Channel.Left);

            // Only a stereo request for the right channel returns the right samples; a mono
            // request for the right channel still returns the left ones.
            Assert.Equal(channels == 2 && right ? rightSamples : left, samples);
        }
    }
}
