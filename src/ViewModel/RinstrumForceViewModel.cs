/*
 * Shows the latest weight read from a serial scale. Incoming serial bytes go into a parser, which
 * is drained of complete readings. Each reading is posted to the UI dispatcher, which stores it
 * and updates the total-weight box and the raw-text box. A parser reset clears the buffer and
 * blanks both boxes. The half-weight flag doubles the displayed mass and is saved to the app
 * settings.
 */
using Zennorio.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.View;
using System;
using System.Windows;
using System.Windows.Threading;
using UnitsNet;

namespace PortableLumberGrader.ViewModel
{
	public class RinstrumForceViewModel : DisposableBase.PropertyChangedBase
	{
		internal readonly record struct RinstrumMeasurement(Mass Mass, byte[] RawBytes);


		public RinstrumForceViewModel(MainViewModel mainVM)
		{
			MainVM = mainVM ?? throw new ArgumentNullException(nameof(mainVM));

			SerialDeviceVM = new SerialDeviceViewModel(mainVM);
			SerialDeviceVM.ResetParser.Value = (sender) => ResetParser();
			// The serial device's read callback feeds each chunk of bytes straight into the
			// parser.
			SerialDeviceVM.SerialDataReadHandler.Value = (t) => TryParseRinstrum(in t.data);
			TotalWeightBoxVM = new MeasurementBoxViewModel();
			// Must follow the creation of TotalWeightBoxVM, since it writes to that box; with no
			// reading yet, the box starts Disabled showing "----".
			OnLastValueParsedChanged();
			LastRawValueStringBoxVM = new MeasurementBoxViewModel();
			LastRawValueStringBoxVM.State = MeasurementBoxViewModel.BoxState.Disabled;
		}

		protected override void OnDispose()
		{
			base.OnDispose();
			SerialDeviceVM.Dispose();
		}

		private MainViewModel MainVM { get; }
		public SerialDeviceViewModel SerialDeviceVM { get; }

		#region IsHalfWeight

		private bool _isHalfWeight = AppSettings.Current.IsHalfWeight;
		public bool IsHalfWeight
		{
			get => _isHalfWeight;
			set
			{
				if (_isHalfWeight == value) return;
				_isHalfWeight = value;
				AppSettings.Current.IsHalfWeight = value;
				RaisePropertyChanged(nameof(IsHalfWeight));
				OnLastValueParsedChanged();
			}
		}

		#endregion

		public MeasurementBoxViewModel TotalWeightBoxVM { get; }

		internal RinstrumMeasurement? LastValueParsed
		{
			get => _lastValueParsed;
			set
			{
				// Compares only kilograms, so a new reading with the same mass but different raw
				// bytes is ignored and keeps the older bytes.
				if ((double?)LastValueParsed?.Mass.Kilograms == (double?)value?.Mass.Kilograms) return;
				_lastValueParsed = value;
				OnLastValueParsedChanged();
			}
		}
		private RinstrumMeasurement? _lastValueParsed;

		private void OnLastValueParsedChanged()
		{
			RaisePropertyChanged(nameof(LastValueParsed));
			TotalWeightBoxVM.State = LastValueParsed.HasValue ? MeasurementBoxViewModel.BoxState.OK : MeasurementBoxViewModel.BoxState.Disabled;
			if (!LastValueParsed.HasValue)
				TotalWeightBoxVM.Text = "----";
			else
			{
				// In half-weight mode the reading is doubled, e.g. 12.3 kg shows as 24.6 kg.
				var kg = LastValueParsed.Value.Mass * (IsHalfWeight ? 2.0 : 1.0);
				TotalWeightBoxVM.Text = $"{LumberSampleViewModel.ToString(kg.Kilograms, 1)} kg";
			}
		}

		public MeasurementBoxViewModel LastRawValueStringBoxVM { get; }

		private readonly RinstrumParser parser = new RinstrumParser();

		private void TryParseRinstrum(in ArraySegment<byte> rawBytes)
		{
			// Data arriving while recording is off is dropped, not buffered for later.
			if (!MainVM.CanRecord)
				return;

			parser.Append(in rawBytes);
			// One chunk may complete several readings, so the loop drains them all.
			while (parser.TryParse(out var mass, out var rawBytes2, out var rawValue))
				OnValueParsed(mass, rawValue, rawBytes2);
		}

		private void ResetParser()
		{
			parser.Clear();
			// The buffer is cleared at once, but the displayed values are cleared later on the UI
			// thread.
			BeginInvokeOnUI(() =>
			{
				try
				{
					LastValueParsed = null;
					LastRawValueStringBoxVM.Text = string.Empty;
				}
				catch (Exception ex)
				{
					MainWindow.HandleException(ex);
				}
			}, DispatcherPriority.Background);
		}

		private void OnValueParsed(Mass value, string rawValue, byte[] rawBytes)
		{
			BeginInvokeOnUI(() =>
			{
				try
				{
					LastValueParsed = new RinstrumMeasurement(value, rawBytes);
					LastRawValueStringBoxVM.Text = rawValue;
				}
				catch (Exception ex)
				{
					MainWindow.HandleException(ex);
				}
			}, DispatcherPriority.Background);
		}
	}
}
