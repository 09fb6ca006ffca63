using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PortableLumberGrader.Model.Audio
{
    using UnitsNet;
    using FFT = FftSharp.FFT;
    using IWindow = FftSharp.IWindow;
    using Windows = FftSharp.Windows;

    internal static class AudioPeakDetector
    {
        private const int FftInputSize = 1024;

        internal static Result CalculateFrom(Length woodSampleLength, float[] signalBuffer, WaveFormat waveFormat, AppSettings settings)
        {
            if (signalBuffer == null || signalBuffer.Length == 0)
            {
                return null;
            }

            if (settings == null)
            {
                return null;
            }

            CalculateFFT(signalBuffer, waveFormat, out var magnitude, out var freq, out var newSampleRate, out var amplitudeCorrection);
            FindPeakFrequency(woodSampleLength, magnitude, freq, settings,
                out var peakFrequency, out var peakMagnitude, out var searchRangeMinFreqHz, out var searchRangeMaxFreqHz, out var snr_db);

            var isLowSnr = snr_db < settings.MinimumSNR_dB;

            return new Result(signalBuffer, waveFormat, magnitude, freq, newSampleRate,
                peakFrequency, peakMagnitude, 0, amplitudeCorrection, searchRangeMinFreqHz, searchRangeMaxFreqHz, snr_db, isLowSnr);
        }

        private static FftSharp.IWindow CreateFftWindow(out double amplitudeCorrection)
        {
            // A Hann window halves the average amplitude, so magnitudes are scaled by 2 to restore
            // the signal level.
            amplitudeCorrection = 2.0;
            return new Windows.Hanning();
        }

        // Provides:
        //  a corrective value for the amplitude correction for the current Fourier Transform and window
        //  the resampled FFT results from the incoming audio signal
        private static void CalculateFFT(float[] signalBuffer, WaveFormat waveFormat, 
            out double[] magnitude, out double[] freq, out int newSampleRate, out double amplitudeCorrection)
        {
            var sampleRate = waveFormat.SampleRate;
            var recordingLenSec = (double)signalBuffer.Length / sampleRate;
            
            // Resample the signal so that the whole recording fits into the FFT input size
            newSampleRate = (int)Math.Floor(FftInputSize / recordingLenSec);

            var resampledSignalData = AudioBuffer.Resample(signalBuffer, sampleRate, newSampleRate);

            double[] signalDataAsDoubles;
            // Flooring the rate can leave the resampled signal a little short, so it is
            // zero-padded to exactly FftInputSize; any surplus is truncated.
            if (resampledSignalData.Length < FftInputSize)
            {
                signalDataAsDoubles = resampledSignalData.Select(s => (double)s)
                    .Concat(Enumerable.Range(0, FftInputSize - resampledSignalData.Length).Select(_ => 0D)).ToArray();
            }
            else
            {
                signalDataAsDoubles = resampledSignalData.Take(FftInputSize).Select(s => (double)s).ToArray();
            }
            
            var fftWindow = CreateFftWindow(out amplitudeCorrection);
            fftWindow.ApplyInPlace(signalDataAsDoubles, false);
            var fft = FFT.Forward(signalDataAsDoubles);
            magnitude = FFT.Magnitude(fft, true);
            freq = FFT.FrequencyScale(magnitude.Length, newSampleRate, true);
        }
        
        /// <summary>
        /// Find the peak magnitude/frequency using our somewhat complex weighted averaging functions
        /// </summary>
        /// <param name="woodSampleLength">The length of wood used to determine the allowable FFT frequency range</param>
        /// <param name="magnitude">The magnitude of the frequency response</param>
        /// <param name="freq">The frequency - index 1 to 1 with magnitude</param>
        /// <param name="settings">Settings to consider</param>
        /// <param name="peakFrequency">The averaged out peak frequency value</param>
        /// <param name="peakMagnitude">The magnitude value of the peak</param>
        /// <param name="searchRangeMinFreqHz">The minimum frequency found within the calculated search range</param>
        /// <param name="searchRangeMaxFreqHz">The maximum frequency within the calculated search range</param>
        /// <param name="snr_db">The estimated SNR (Signal over Noise Ratio) in decibels</param>
        private static void FindPeakFrequency(Length woodSampleLength, double[] magnitude, double[] freq, AppSettings settings,
            out double peakFrequency, out double peakMagnitude, out double searchRangeMinFreqHz, out double searchRangeMaxFreqHz,
            out double snr_db)
        {
            var searchRange = CalculateSearchRange(woodSampleLength, settings);

            // If no bin reaches the minimum search frequency the index falls back to 0, which the
            // clamp below then raises to 1.
            double getMinimumFreq() => (freq.Select((f, idx) => (f, idx: (int?)idx)).FirstOrDefault(t => t.f >= searchRange.minFreq)).idx.GetValueOrDefault();

            // If every bin is above the maximum search frequency the index falls back to the last
            // bin.
            double getMaximumFreq() => (freq.Select((f, idx) => (f, idx: (int?)idx)).LastOrDefault(t => t.f <= searchRange.maxFreq)).idx ?? freq.Length - 1;

            (searchRangeMinFreqHz, searchRangeMaxFreqHz) = searchRange;
            var freqMinIdx = (int)getMinimumFreq();
            var freqMaxIdx = (int)getMaximumFreq();

            // Clamping to one bin inside each end keeps CalculateWeightedAverage from reading
            // index -1 or past the end when the peak sits on the edge of the spectrum.
            freqMinIdx = Math.Max(1, freqMinIdx);
            freqMaxIdx = Math.Min(freq.Length-2, freqMaxIdx);

            var max_idx = IndexOfMax(magnitude, freqMinIdx, freqMaxIdx);
            var maxMagnitude = magnitude[max_idx];

            //                +-+     <--- {secondary_peak_idx}
            //                | |
            //            +-+ | |                   
            //            | | | |
            //   min_idx ---------------------------------- PeakSensitivity * (peak_idx - min_idx) ---+
            //            | | | |  +--{peak_idx} 
            //            | | | |  |          
            // -----------+-------+--------------------------------------------------------------------
            //freqMinIdx,freqMaxIdx    minSearchIdx

            var minSearchIdx = -1;
            if (settings.IsSecondaryPeakDetectionEnabled)
            {
                // The percentage is of the half-spectrum size, e.g. 10 % of 512 bins gives a
                // window of 51.2 bins below the main peak.
                var secondaryPeakRange_idx = FftInputSize / 2.0 * settings.SecondaryPeakDetectionFrequencyRange_Percentage / 100.0;
                var minIdx = Math.Max(freqMinIdx, (int)Math.Floor(max_idx - secondaryPeakRange_idx));
                var maxIdx = max_idx - 1;
                // Only bins below the main peak are searched; a result of -1 means no secondary
                // peak qualified.
                minSearchIdx = IndexOfSecondaryPeak(magnitude, minIdx, maxIdx, maxMagnitude, settings.SecondaryPeakDetectionSensitivity_Percentage / 100.0);
            }

            // select the "true" peak by picking the best weighted average. If there are no secondary peaks found, use the main peak
            if (minSearchIdx == -1)
            {
                peakFrequency = CalculateWeightedAverage(magnitude, freq, max_idx);
                peakMagnitude = maxMagnitude;
            }
            else
            {
                peakFrequency = CalculateWeightedAverage(magnitude, freq, minSearchIdx);
                peakMagnitude = magnitude[minSearchIdx];
            }

            // Calculate the average noise
            var noise = Enumerable.Range(freqMinIdx, freqMaxIdx - freqMinIdx + 1).Where(idx => idx != max_idx).Select(idx => magnitude[idx]).Average();
            // The SNR always uses the main peak, even when a secondary peak supplies the reported
            // frequency.
            snr_db = 20 * Math.Log10(maxMagnitude / noise);
        }

        private static int IndexOfSecondaryPeak(double[] array, int minIndex, int maxIndex, double maxMagnitude, double peakDetectionSensitivity)
        {
            var retval = -1;
            // Scanning downward and overwriting retval keeps the lowest-index local maximum that
            // meets the sensitivity ratio, not the tallest one.
            for (var i = Math.Min(maxIndex, array.Length - 2); i >= Math.Max(minIndex, 1); i--)
            {
                if (array[i] / maxMagnitude >= peakDetectionSensitivity &&
                    array[i - 1] < array[i] &&
                    array[i] > array[i + 1])
                {
                    retval = i;
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns minIndex when maxIndex is below it, and -1 only for a null or empty array.
        /// </summary>
        private static int IndexOfMax(double[] array, int minIndex, int maxIndex)
        {
            if (array == null || array.Length == 0)
            {
                return -1;
            }

            var maxIdx = minIndex;
            for (int i = minIndex + 1; i <= maxIndex; i++)
            {
                if (array[i] > array[maxIdx])
                {
                    maxIdx = i;
                }
            }

            return maxIdx;
        }


        /// <summary>
        /// Interpolates between bins by weighting the peak and both neighbours with squared
        /// magnitudes, e.g. magnitudes 1, 3, 1 at 98, 100, 102 Hz give 100 Hz, and a taller right
        /// neighbour pulls it upward. The caller must keep index between 1 and Length - 2.
        /// </summary>
        private static double CalculateWeightedAverage(double[] magnitude, double[] freq, int index)
        {
            var idxBefore = index - 1;
            var idxPeak = index;
            var idxAfter = index + 1;
            const double weightedAveragingCoefficient = 2;
            var weightingBefore = Math.Pow(magnitude[idxBefore], weightedAveragingCoefficient);
            var weightingPeak = Math.Pow(magnitude[idxPeak], weightedAveragingCoefficient);
            var weightingAfter = Math.Pow(magnitude[idxAfter], weightedAveragingCoefficient);
            var calculatedFrequency =
            (freq[idxBefore] * weightingBefore +
            freq[idxPeak] * weightingPeak +
            freq[idxAfter] * weightingAfter) / (weightingBefore + weightingPeak + weightingAfter);
            return calculatedFrequency;
        }

        private static (double minFreq, double maxFreq) CalculateSearchRange(Length length, AppSettings settings)
        {
            // NOTE: This is assuming a wood length 2f with no velocity effect, using uncorrected typical speed range settings

            // Must search twice the stud length due to reflection... e.g. stud = 8', search range is 16'
            var length_meters = length.Meters;
            // Divides by twice the length because the wave travels down and back, e.g. 4000 m/s
            // over 2.44 m gives about 820 Hz.
            var minFreq = settings.FFTSearchRange_MinVelocityMps / (length_meters * 2);
            var maxFreq = settings.FFTSearchRange_MaxVelocityMps / (length_meters * 2);
            return (minFreq, maxFreq);
        }

        internal record Result(float[] SignalBuffer, WaveFormat SignalWaveFormat, double[] Magnitude, double[] Freq, int NewSampleRate,
            double PeakFrequencyHz, double PeakMagnitude, int ElapsedMS, double AmplitudeCorrection,
            double SearchRangeMinFreqHz, double SearchRangeMaxFreqHz, double SNR_dB, bool IsLowSNR)
        {
            /// <summary>
            /// Placeholder result with empty spectra and zero values, for callers that need a
            /// non-null result.
            /// </summary>
            internal static readonly Result InvalidResult = new Result(Array.Empty<float>(), WaveFormat.CreateIeeeFloatWaveFormat(10000, 1), 
                Array.Empty<double>(), Array.Empty<double>(), 0, 0, 0, 0, 0, 0, 0, 0, false);

            internal Frequency PeakFrequency => Frequency.FromHertz(PeakFrequencyHz);
        }
    }
}
