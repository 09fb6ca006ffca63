/*
 * Builds one measurements-table row from a stored sample. The constructor copies the record's
 * fields and makes a table cell from each of six values of the given settings. It then sets the
 * FFT result and registers the row with WpfUtils.
 */
using Zennorio.WPF.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using System;

namespace PortableLumberGrader.ViewModel
{
	public partial class MeasurementsTableViewModel
	{
		public sealed partial class MeasurementVM
		{
			internal MeasurementVM(bool isDeleted, bool isLogOnly, int sampleId, byte[] massMeasurementBytes, DbAudioSamples.AudioSample rawAudioSample, DateTime timestamp, AppSettings settings, AudioPeakDetector.Result fftResult) {
				IsDeleted = isDeleted;
				IsLogOnly = isLogOnly;
				SampleId = sampleId;
				MassMeasurementBytes = massMeasurementBytes;
				RawAudioSample = rawAudioSample;
				Timestamp = timestamp;
				// A null settings object throws here, before any cell is built, because every cell
				// below reads from it.
				Settings = settings ?? throw new ArgumentNullException(nameof(settings));
				LengthCmCell = Cell(settings.LengthCM);
				WidthCmCell = Cell(settings.WidthCM);
				HeightCmCell = Cell(settings.HeightCM);
				CurrentMoistureContentPercentageCell = Cell(settings.MoistureContent_CurrentPercentage);
				ServiceMoistureContentPercentageCell = Cell(settings.MoistureContent_ServicePercentage);
				CKDR_Cell = Cell(settings.CKDR);
				// The init accessor starts the background FFT when no result is given.
				FftResult = fftResult;
				WpfUtils.Register(this);
			}

			/// <summary>
			/// Each cell pairs the text LumberSampleViewModel.ToString gives for the value with
			/// whether the value is set, so a null setting gives a cell whose flag is false.
			/// </summary>
			private static TableCellVM Cell(double? value) => new TableCellVM(LumberSampleViewModel.ToString(value), value.HasValue);

			/// <summary>
			/// True when the stored scale bytes give a mass.
			/// </summary>
			public bool IsMassValid => Mass.HasValue;
		}
	}
}
