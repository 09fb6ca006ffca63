/*
 * Backs a settings dialog: each tunable value is held as the raw text the user typed, paired with
 * a nullable number that re-parses that text within fixed bounds and is null when parsing fails.
 * Every text setter notifies its own change and its numeric twin, then makes the OK command
 * re-query whether it may run. The constructor copies values from AppSettings.Current into these
 * pairs. OK writes them back only when every value parses and the velocity minimum is below the
 * maximum, then closes the SettingsWindow with DialogResult true. Cancel closes it with false. A
 * generic converter base and DelegateCommand support the bindings and commands.
 */
using PortableLumberGrader.Model;
using PortableLumberGrader.View;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using static PortableLumberGrader.ViewModel.LumberSampleViewModel;
using Translations = PortableLumberGrader.Model.Translations;

namespace PortableLumberGrader.ViewModel
{
    public partial class SettingsViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Upper bound, in seconds, for the trigger suppression text. The millisecond view
        /// therefore spans 0 to 10000.
        /// </summary>
        internal const double MaxTriggerSuppressionDurationSec = 10;

        /// <summary>
        /// Holds seconds, not milliseconds; TriggerSuppressionDurationMS converts in both
        /// directions.
        /// </summary>
        private string _triggerSuppressionDurationSecString;

        /// <summary>
        /// Bound text property; invalid text is stored as typed, so the user can keep editing it
        /// while the numeric view reports null.
        /// </summary>
        public string TriggerSuppressionDurationSecString
        {
            get => _triggerSuppressionDurationSecString;
            set
            {
                // Skips the work for an identical string, including null to null, so re-assigning
                // the same value raises no notifications.
                if (string.Equals(_triggerSuppressionDurationSecString, value))
                    return;

                // The field must be updated before notifying, because listeners read the property
                // back during the notifications that follow.
                _triggerSuppressionDurationSecString = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(TriggerSuppressionDurationMS));

                // Requires OKCommand to exist already; the constructor builds it before assigning
                // any setting, otherwise this line would throw NullReferenceException.
                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, 0.0, MaxTriggerSuppressionDurationSec);
            }
        }

        /// <summary>
        /// Millisecond view over the seconds text. For example, text "0.25" parses to 0.25 and
        /// yields 250, while text outside 0 to MaxTriggerSuppressionDurationSec yields null.
        /// </summary>
        public double? TriggerSuppressionDurationMS
        {
            // Returns null rather than throwing whenever TryParseDouble rejects the text for these
            // bounds.
            get => TryParseDouble(TriggerSuppressionDurationSecString, out double result, 0, MaxTriggerSuppressionDurationSec) ? result * 1000.0 : default(double?);
            set
            {
                // Divides by 1000 to store seconds, so 250 ms becomes 0.25. A null input stays
                // null through the division and is rejected just below.
                double? convertedValue = value / 1000.0;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                // Qualified so the call cannot bind to the inherited object.ToString member, which
                // the class's own scope would find before the static import. Assigning the text
                // runs the full setter path, including notifications and the command re-query.
                TriggerSuppressionDurationSecString = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Shared bounds for both the minimum and the maximum velocity text. Their relative order
        /// is checked only in OnOKClicked.
        /// </summary>
        internal const double FFTSearchRange_VelocityMps_Min = 0;
        internal const double FFTSearchRange_VelocityMps_Max = 99999;

        private string _fftSearchRange_MinVelocityMps_String;
        /// <summary>
        /// Raw text for the lower velocity bound. The pattern is the same as the trigger text, but
        /// with no unit conversion.
        /// </summary>
        public string FFTSearchRange_MinVelocityMps_String
        {
            get => _fftSearchRange_MinVelocityMps_String;
            set
            {
                if (string.Equals(_fftSearchRange_MinVelocityMps_String, value))
                    return;

                _fftSearchRange_MinVelocityMps_String = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(FFTSearchRange_MinVelocityMps));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, FFTSearchRange_VelocityMps_Min, FFTSearchRange_VelocityMps_Max);
            }
        }

        /// <summary>
        /// Returns the parsed value as typed, or null. The setter rejects null with
        /// ArgumentNullException.
        /// </summary>
        public double? FFTSearchRange_MinVelocityMps
        {
            get => TryParseDouble(FFTSearchRange_MinVelocityMps_String, out double result, FFTSearchRange_VelocityMps_Min, FFTSearchRange_VelocityMps_Max) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                FFTSearchRange_MinVelocityMps_String = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        private string _fftSearchRange_MaxVelocityMps_String;
        /// <summary>
        /// Raw text for the upper velocity bound. OnOKClicked refuses to save unless it parses
        /// strictly greater than the minimum.
        /// </summary>
        public string FFTSearchRange_MaxVelocityMps_String
        {
            get => _fftSearchRange_MaxVelocityMps_String;
            set
            {
                if (string.Equals(_fftSearchRange_MaxVelocityMps_String, value))
                    return;

                _fftSearchRange_MaxVelocityMps_String = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(FFTSearchRange_MaxVelocityMps));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, FFTSearchRange_VelocityMps_Min, FFTSearchRange_VelocityMps_Max);
            }
        }

        public double? FFTSearchRange_MaxVelocityMps
        {
            get => TryParseDouble(FFTSearchRange_MaxVelocityMps_String, out double result, FFTSearchRange_VelocityMps_Min, FFTSearchRange_VelocityMps_Max) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                FFTSearchRange_MaxVelocityMps_String = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Labels are fetched once when the view model is built. Index 0 means detection on and
        /// index 1 means off, and IsSecondaryPeakDetectionEnabled relies on that order.
        /// </summary>
        public string[] PeakDetectionOptions { get; } = new string[]
        {
            Translations.Get("SettingsWindow", "secondaryPeakDetection_ON"),
            Translations.Get("SettingsWindow", "secondaryPeakDetection_OFF")
        };

        /// <summary>
        /// Defaults to 0, so detection starts as on until the constructor assigns the stored
        /// setting.
        /// </summary>
        private int _selecetdPeakDetectionOptionIndex;
        public int SelectedPeakDetectionOptionIndex
        {
            get => _selecetdPeakDetectionOptionIndex;
            set
            {
                // Only indices 0 and 1 are accepted; anything else, such as -1 from a cleared
                // selection, throws.
                if (value < 0 || value >= PeakDetectionOptions.Length)
                    throw new ArgumentOutOfRangeException(nameof(value));

                // Returning here also skips notifying IsSecondaryPeakDetectionEnabled, which is
                // correct because it derives only from this index.
                if (_selecetdPeakDetectionOptionIndex == value)
                    return;

                _selecetdPeakDetectionOptionIndex = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(IsSecondaryPeakDetectionEnabled));
            }
        }

        /// <summary>
        /// Boolean view of the option index: true maps to 0 and false maps to 1. It holds no state
        /// of its own.
        /// </summary>
        public bool IsSecondaryPeakDetectionEnabled
        {
            get => SelectedPeakDetectionOptionIndex == 0;
            set => SelectedPeakDetectionOptionIndex = value ? 0 : 1;
        }

        /// <summary>
        /// Raw sensitivity text. It is bounded by 0 to MaxMoe, i.e. 0 to 100, the same constant
        /// used for the modulus limits.
        /// </summary>
        private string _secondaryPeakDetectionSensitivity_String;
        public string SecondaryPeakDetectionSensitivity_String
        {
            get => _secondaryPeakDetectionSensitivity_String;
            set
            {
                if (string.Equals(_secondaryPeakDetectionSensitivity_String, value))
                    return;

                _secondaryPeakDetectionSensitivity_String = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(SecondaryPeakDetectionSensitivity_Percentage));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, 0.0, MaxMoe);
            }
        }

        /// <summary>
        /// Null when the sensitivity text fails to parse within 0 to MaxMoe; otherwise the typed
        /// number.
        /// </summary>
        public double? SecondaryPeakDetectionSensitivity_Percentage
        {
            get => TryParseDouble(SecondaryPeakDetectionSensitivity_String, out double result, 0, MaxMoe) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                SecondaryPeakDetectionSensitivity_String = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Bounds for the secondary peak frequency range. Zero is excluded because the minimum is
        /// 0.1.
        /// </summary>
        internal const double SecondaryPeakFrequencyRangeMin = 0.1;
        internal const double SecondaryPeakFrequencyRangeMax = 50;

        private string _secondaryPeakDetectionFrequencyRange_String;

        public string SecondaryPeakDetectionFrequencyRange_String
        {
            get => _secondaryPeakDetectionFrequencyRange_String;
            set
            {
                if (string.Equals(_secondaryPeakDetectionFrequencyRange_String, value))
                    return;

                _secondaryPeakDetectionFrequencyRange_String = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(SecondaryPeakDetectionFrequencyRange_Percentage));

                OKCommand.RaiseCanExecuteChanged();

                // Uses the frequency bounds, so for example "0.05" or "60" make the numeric view
                // null and disable OK.
                ParseDouble(value, SecondaryPeakFrequencyRangeMin, SecondaryPeakFrequencyRangeMax);
            }
        }

        /// <summary>
        /// Null when the text falls outside SecondaryPeakFrequencyRangeMin to
        /// SecondaryPeakFrequencyRangeMax or fails to parse.
        /// </summary>
        public double? SecondaryPeakDetectionFrequencyRange_Percentage
        {
            get => TryParseDouble(SecondaryPeakDetectionFrequencyRange_String, out double result, SecondaryPeakFrequencyRangeMin, SecondaryPeakFrequencyRangeMax) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                SecondaryPeakDetectionFrequencyRange_String = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Shared ceiling for both modulus texts and for the sensitivity text. Changing it changes
        /// all three ranges.
        /// </summary>
        internal const double MaxMoe = 100;

        private string _maxConiferousMoeCalcString;
        /// <summary>
        /// Raw text for the coniferous modulus limit, accepted from 0 to MaxMoe.
        /// </summary>
        public string MaxConiferousMoeCalcString
        {
            get => _maxConiferousMoeCalcString;
            set
            {
                if (string.Equals(_maxConiferousMoeCalcString, value))
                    return;

                _maxConiferousMoeCalcString = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(MaxConiferousMoeCalcGPa));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, 0.0, MaxMoe);
            }
        }

        /// <summary>
        /// Parsed coniferous modulus limit. It maps to AppSettings.RangeMaxConiferousMOE_C_GPa in
        /// the constructor and in OnOKClicked.
        /// </summary>
        public double? MaxConiferousMoeCalcGPa
        {
            get => TryParseDouble(MaxConiferousMoeCalcString, out double result, 0, MaxMoe) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                MaxConiferousMoeCalcString = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Upper bound for the coniferous density text, in the same units as
        /// MaxConiferousDensity_KgPerM3.
        /// </summary>
        internal const double MaxConiferousDensity = 1500;

        private string _maxConiferousDensityString;
        public string MaxConiferousDensityString
        {
            get => _maxConiferousDensityString;
            set
            {
                if (string.Equals(_maxConiferousDensityString, value))
                    return;

                _maxConiferousDensityString = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(MaxConiferousDensity_KgPerM3));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, 0.0, MaxConiferousDensity);
            }
        }

        /// <summary>
        /// Null for text outside 0 to MaxConiferousDensity; a value of 1500 itself is passed to
        /// TryParseDouble as the upper bound.
        /// </summary>
        public double? MaxConiferousDensity_KgPerM3
        {
            get => TryParseDouble(MaxConiferousDensityString, out double result, 0, MaxConiferousDensity) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                MaxConiferousDensityString = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        private string _maxDeciduousMoeCalcString;
        /// <summary>
        /// Raw text for the deciduous modulus limit. It shares MaxMoe with the coniferous limit.
        /// </summary>
        public string MaxDeciduousMoeCalcString
        {
            get => _maxDeciduousMoeCalcString;
            set
            {
                if (string.Equals(_maxDeciduousMoeCalcString, value))
                    return;

                _maxDeciduousMoeCalcString = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(MaxDeciduousMoeCalcGPa));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, 0.0, MaxMoe);
            }
        }

        /// <summary>
        /// Parsed deciduous modulus limit, written back to RangeMaxDeciduousMOE_C_GPa on OK.
        /// </summary>
        public double? MaxDeciduousMoeCalcGPa
        {
            get => TryParseDouble(MaxDeciduousMoeCalcString, out double result, 0, MaxMoe) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                MaxDeciduousMoeCalcString = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Upper bound for the deciduous density text. It is separate from and higher than the
        /// coniferous one.
        /// </summary>
        internal const double MaxDeciduousDensity = 2000;

        private string _maxDeciduousDensityString;
        public string MaxDeciduousDensityString
        {
            get => _maxDeciduousDensityString;
            set
            {
                if (string.Equals(_maxDeciduousDensityString, value))
                    return;

                _maxDeciduousDensityString = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(MaxDeciduousDensity_KgPerM3));

                OKCommand.RaiseCanExecuteChanged();

                ParseDouble(value, 0.0, MaxDeciduousDensity);
            }
        }

        /// <summary>
        /// Null for text outside 0 to MaxDeciduousDensity or text that does not parse.
        /// </summary>
        public double? MaxDeciduousDensity_KgPerM3
        {
            get => TryParseDouble(MaxDeciduousDensityString, out double result, 0, MaxDeciduousDensity) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                MaxDeciduousDensityString = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        private string _minSNR_dB_String;
        /// <summary>
        /// Raw text for the minimum signal-to-noise ratio. Its bounds are literals rather than
        /// named constants.
        /// </summary>
        public string MinSNR_dB_String
        {
            get => _minSNR_dB_String;
            set
            {
                if (string.Equals(_minSNR_dB_String, value))
                    return;

                _minSNR_dB_String = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(MinSNR_dB));

                OKCommand.RaiseCanExecuteChanged();

                // These literal bounds must match the ones in the MinSNR_dB getter; if only one is
                // edited, the two checks diverge.
                ParseDouble(value, 1.0, 1200.0);
            }
        }

        public double? MinSNR_dB
        {
            // Values below 1 are rejected here, so "0" makes the property null and keeps OK
            // disabled.
            get => TryParseDouble(MinSNR_dB_String, out double result, 1, 1200) ? result : default(double?);
            set
            {
                double? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                MinSNR_dB_String = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        private string _autoIncrementOnGoodSampleCount_String;
        /// <summary>
        /// Raw text for the good-sample count. It is parsed as an integer, so "2.5" does not yield
        /// a number.
        /// </summary>
        public string AutoIncrementOnGoodSampleCount_String
        {
            get => _autoIncrementOnGoodSampleCount_String;
            set
            {
                if (string.Equals(_autoIncrementOnGoodSampleCount_String, value))
                    return;

                _autoIncrementOnGoodSampleCount_String = value;
                RaisePropertyChanged();

                // Raise dependency properties too.
                RaisePropertyChanged(nameof(AutoIncrementOnGoodSampleCount));

                OKCommand.RaiseCanExecuteChanged();

                // Integer range 1 to 99, matching the getter below.
                ParseInt32(value, 1, 99);
            }
        }

        public int? AutoIncrementOnGoodSampleCount
        {
            // Returns an int? rather than a double?, so OnOKClicked checks it separately from the
            // double-valued settings.
            get => TryParseInt32(AutoIncrementOnGoodSampleCount_String, out int result, 1, 99) ? result : default(int?);
            set
            {
                int? convertedValue = value;
                if (!convertedValue.HasValue)
                    throw new ArgumentNullException();

                AutoIncrementOnGoodSampleCount_String = LumberSampleViewModel.ToString(convertedValue);
            }
        }

        /// <summary>
        /// Commands are created first because every setter assigned below calls
        /// OKCommand.RaiseCanExecuteChanged. The stored settings are then pushed through the
        /// numeric setters, which format them into the text fields.
        /// </summary>
        public SettingsViewModel()
        {
            // The enable predicate is evaluated each time the command is re-queried, so the OK
            // button tracks every text edit.
            OKCommand = new DelegateCommand(OnOKClicked, () => IsOkButtonEnabled);
            CancelCommand = new DelegateCommand(OnCancelClicked);

            // Each numeric setter below throws ArgumentNullException if handed null, so the stored
            // values must be present.
            AppSettings settings = AppSettings.Current;
            TriggerSuppressionDurationMS = settings.TriggerSuppressionDurationMS;
            FFTSearchRange_MinVelocityMps = settings.FFTSearchRange_MinVelocityMps;
            FFTSearchRange_MaxVelocityMps = settings.FFTSearchRange_MaxVelocityMps;
            // A stored false becomes index 1; a stored true leaves index 0 unchanged without
            // raising a notification.
            IsSecondaryPeakDetectionEnabled = settings.IsSecondaryPeakDetectionEnabled;
            SecondaryPeakDetectionSensitivity_Percentage = settings.SecondaryPeakDetectionSensitivity_Percentage;
            SecondaryPeakDetectionFrequencyRange_Percentage = settings.SecondaryPeakDetectionFrequencyRange_Percentage;
            MaxConiferousMoeCalcGPa = settings.RangeMaxConiferousMOE_C_GPa;
            MaxConiferousDensity_KgPerM3 = settings.RangeMaxConiferousDensity_KgPerM3;
            MaxDeciduousMoeCalcGPa = settings.RangeMaxDeciduousMOE_C_GPa;
            MaxDeciduousDensity_KgPerM3 = settings.RangeMaxDeciduousDensity_KgPerM3;
            MinSNR_dB = settings.MinimumSNR_dB;
            AutoIncrementOnGoodSampleCount = settings.AutoIncrementOnGoodSampleCount;

            // These two commands have no predicate, so DelegateCommand treats them as always
            // executable.
            OpenAutosaveDirCommand = new DelegateCommand(OnOpenAutosaveDirCommandClicked);
            ShowWindowsSoundSettingsCommand = new DelegateCommand(OnShowWindowsSoundSettingsCommandClicked);
        }

        public DelegateCommand OpenAutosaveDirCommand { get; }
        /// <summary>
        /// Opens the autosave folder. Any failure is passed to MainWindow.HandleException rather
        /// than escaping the command.
        /// </summary>
        private void OnOpenAutosaveDirCommandClicked()
        {
            try
            {
                string dir = ProjectFile.AppDataProjectDirPath;
                // Ensures the path exists before asking the shell to open it;
                // Directory.CreateDirectory does nothing when the directory is already present.
                System.IO.Directory.CreateDirectory(dir);
                Process.Start(dir);
            }
            catch (Exception exc)
            {
                // Errors from creating or opening the folder end here, and the dialog stays open.
                MainWindow.HandleException(exc);
                return;
            }
        }

        public DelegateCommand ShowWindowsSoundSettingsCommand { get; }
        /// <summary>
        /// Starts control.exe with mmsys.cpl through the shell; launch failures go to
        /// MainWindow.HandleException.
        /// </summary>
        private void OnShowWindowsSoundSettingsCommandClicked()
        {
            try
            {
                // This will launch the sound settings window in the Windows classic control panel.
                Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
                return;
            }
        }

        /// <summary>
        /// Exposed for binding; built in the constructor with a predicate based on
        /// IsOkButtonEnabled.
        /// </summary>
        public DelegateCommand OKCommand { get; }
        public DelegateCommand CancelCommand { get; }

        /// <summary>
        /// Finds the first open SettingsWindow in the application. It is null when there is no
        /// application or no such window, and both handlers then do nothing.
        /// </summary>
        private static SettingsWindow CurrentWindow =>
            Application.Current?.Windows?.OfType<SettingsWindow>()?.FirstOrDefault();
        /// <summary>
        /// Reads each numeric view once into locals so that the validated values are exactly the
        /// ones saved. If any check fails, it returns without saving or closing.
        /// </summary>
        private void OnOKClicked()
        {
            try
            {
                SettingsWindow window = CurrentWindow;
                // With no SettingsWindow open, nothing is saved, because there is no dialog to
                // close.
                if (window == null)
                    return;

                // Safety: this should never be called unless IsOkButtonEnabled==true.
                double? triggerSuppressionDurationMS = TriggerSuppressionDurationMS;
                double? fftSearchRange_MinVelocityMps = FFTSearchRange_MinVelocityMps;
                double? fftSearchRange_MaxVelocityMps = FFTSearchRange_MaxVelocityMps;
                double? secondaryPeakDetectionSensitivity_Percentage = SecondaryPeakDetectionSensitivity_Percentage;
                double? secondaryPeakDetectionFrequencyRange_Percentage = SecondaryPeakDetectionFrequencyRange_Percentage;
                // The minimum velocity must be strictly below the maximum: 5 and 5 are refused,
                // while 5 and 6 are accepted.
                bool okToProceed = triggerSuppressionDurationMS.HasValue &&
                    fftSearchRange_MinVelocityMps.HasValue && fftSearchRange_MaxVelocityMps.HasValue && fftSearchRange_MinVelocityMps.Value < fftSearchRange_MaxVelocityMps &&
                    secondaryPeakDetectionSensitivity_Percentage.HasValue && secondaryPeakDetectionFrequencyRange_Percentage.HasValue;

                double? maxConiferousMoeCalcGPa = MaxConiferousMoeCalcGPa;
                double? maxConiferousDensity_KgPerM3 = MaxConiferousDensity_KgPerM3;
                double? maxDeciduousMoeCalcGPa = MaxDeciduousMoeCalcGPa;
                double? maxDeciduousDensity_KgPerM3 = MaxDeciduousDensity_KgPerM3;
                double? minSNR_dB = MinSNR_dB;
                okToProceed &= maxConiferousMoeCalcGPa.HasValue && maxConiferousDensity_KgPerM3.HasValue && maxDeciduousMoeCalcGPa.HasValue && maxDeciduousDensity_KgPerM3.HasValue && minSNR_dB.HasValue;

                int? autoIncrementOnGoodSampleCount = AutoIncrementOnGoodSampleCount;
                // The integer setting is checked separately because it is int? rather than
                // double?.
                okToProceed &= autoIncrementOnGoodSampleCount != null;

                // Any invalid field leaves AppSettings untouched and the window open.
                if (!okToProceed)
                    return;

                // Every assignment below follows validation, so each .Value call is on a non-null
                // local.
                AppSettings settings = AppSettings.Current;
                settings.TriggerSuppressionDurationMS = triggerSuppressionDurationMS.Value;
                settings.FFTSearchRange_MinVelocityMps = fftSearchRange_MinVelocityMps.Value;
                settings.FFTSearchRange_MaxVelocityMps = fftSearchRange_MaxVelocityMps.Value;
                settings.IsSecondaryPeakDetectionEnabled = IsSecondaryPeakDetectionEnabled;
                settings.SecondaryPeakDetectionSensitivity_Percentage = secondaryPeakDetectionSensitivity_Percentage.Value;
                settings.SecondaryPeakDetectionFrequencyRange_Percentage = secondaryPeakDetectionFrequencyRange_Percentage.Value;
                settings.RangeMaxConiferousMOE_C_GPa = maxConiferousMoeCalcGPa.Value;
                settings.RangeMaxConiferousDensity_KgPerM3 = maxConiferousDensity_KgPerM3.Value;
                settings.RangeMaxDeciduousMOE_C_GPa = maxDeciduousMoeCalcGPa.Value;
                settings.RangeMaxDeciduousDensity_KgPerM3 = maxDeciduousDensity_KgPerM3.Value;
                settings.MinimumSNR_dB = minSNR_dB.Value;
                settings.AutoIncrementOnGoodSampleCount = autoIncrementOnGoodSampleCount.Value;

                // Setting DialogResult on a WPF dialog closes it and returns true from ShowDialog.
                window.DialogResult = true;
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
                return;
            }
        }

        /// <summary>
        /// Closes the dialog with DialogResult false and writes nothing to AppSettings, so edits
        /// made in the text fields are discarded.
        /// </summary>
        private void OnCancelClicked()
        {
            try
            {
                SettingsWindow window = CurrentWindow;
                if (window == null)
                    return;

                // Returns false from ShowDialog.
                window.DialogResult = false;
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
                return;
            }
        }
    }

    /// <summary>
    /// Base-class for general-purpose <see cref="IValueConverter"/>s for use in WPF.
    /// 
    /// <para>User-defined converter classes need to derive only from this base class,
    /// which implements the <see cref="IValueConverter"/> interface, checking the
    /// requested target type and casting the values before calling the derived
    /// class's actual hooking methods.</para>
    /// 
    /// <para>The main source for this class is:</para>
    /// <para><a href="https://stackoverflow.com/questions/397556/how-to-bind-radiobuttons-to-an-enum#28639073">How to bind radiobuttons to an enum? - StackOverflow.com</a></para>
    /// </summary>
    public abstract class SimpleValueConverterBase<TSrc, TDst> : IValueConverter
    {
        /// <summary>
        /// Derived class hook method for forward-conversion.
        /// </summary>
        protected abstract TDst Convert(TSrc value);

        /// <summary>
        /// Derived class hook method for reverse-conversion.
        /// </summary>
        protected abstract TSrc ConvertBack(TDst value);

        #region IValueConverter interface:

        /// <summary>
        /// Forward conversion requires the binding target type to be exactly TDst; a derived or
        /// nullable type counts as a mismatch.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An exact type match is required, so for example a bool? target on a bool converter
            // throws NotSupportedException.
            if (targetType != typeof(TDst))
                throw new NotSupportedException();

            // A direct cast: a value of the wrong runtime type throws InvalidCastException, and a
            // null value throws when TSrc is a value type.
            return Convert((TSrc)value);
        }

        /// <summary>
        /// Reverse conversion mirrors Convert, with TSrc and TDst swapped.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(TSrc))
                throw new NotSupportedException();

            // The same cast rules apply here to TDst.
            return ConvertBack((TDst)value);
        }

        #endregion // IValueConverter interface
    }

    /// <summary>
    /// https://stackoverflow.com/questions/22285866/passing-parameters-to-icommand
    /// </summary>
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// Action run by Execute. The constructor guarantees it is never null.
        /// </summary>
        readonly Action call;
        /// <summary>
        /// Optional enable predicate; when it is null, the command is always enabled.
        /// </summary>
        readonly Func<bool> canCall;

        /// <summary>
        /// The command parameter is ignored by both Execute and CanExecute.
        /// </summary>
        public DelegateCommand(Action action, Func<bool> canExecute = null)
        {
            // Rejects a null action immediately instead of failing later inside Execute.
            call = action ?? throw new ArgumentNullException(nameof(action));
            canCall = canExecute;
        }

        /// <summary>
        /// Raised only through RaiseCanExecuteChanged; nothing raises it automatically when state
        /// changes.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Evaluates the predicate on every query, and falls back to true when no predicate was
        /// given.
        /// </summary>
        public bool CanExecute(object parameter) => canCall?.Invoke() ?? true;
        /// <summary>
        /// Runs the action without checking CanExecute first; bound WPF controls normally check
        /// before invoking.
        /// </summary>
        public void Execute(object parameter) => call();
        /// <summary>
        /// Callers must invoke this after any state the predicate reads has changed, as each
        /// settings text setter does.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
