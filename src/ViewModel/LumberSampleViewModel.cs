/*
 * Holds the sample inputs edited as text (width, height and length in centimetres, current and
 * service moisture percentages, CKDR and sample ID), each with a typed view that reparses the text
 * and gives null when it is invalid. Each string setter stores the text and raises change for both
 * properties. It then parses the text and throws on unparsable or out-of-range input. Only after
 * that check does it write the value to AppSettings.Current or the current project. The sample ID
 * advances by command or automatically, and project changes restore the dimensions and run their
 * validation again.
 */
using Zennorio.WPF.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.View;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using UnitsNet;
using static System.FormattableString;

namespace PortableLumberGrader.ViewModel
{
    public partial class LumberSampleViewModel : PropertyChangedBase
    {
        /// <summary>
        /// MainVM is assigned first because the dimension setters read MainVM.CurrentProject.
        /// Values loaded from AppSettings.Current go through the string setters, so a stored value
        /// that fails to parse or lies outside its range makes construction throw. The command must
        /// exist before any SampleIdString change, since that setter raises its CanExecuteChanged.
        /// </summary>
        public LumberSampleViewModel(MainViewModel mainVM)
        {
            MainVM = mainVM ?? throw new ArgumentNullException(nameof(mainVM));
            var settings = AppSettings.Current;
            LengthCmString = ToString(settings.LengthCM);
            WidthCmString = ToString(settings.WidthCM);
            HeightCmString = ToString(settings.HeightCM);
            CurrentMoistureContentPercentageString = ToString(settings.MoistureContent_CurrentPercentage);
            ServiceMoistureContentPercentageString = ToString(settings.MoistureContent_ServicePercentage);
            CKDR_String = ToString(settings.CKDR);
            IncrementSampleIdCommand = new DelegateCommand(OnIncrementSampleIdClicked, CanIncrementSampleId);
            AutoIncrementSampleId = settings.IsSampleIdAutoIncrementEnabled;
        }

        private MainViewModel MainVM { get; }

        private bool _isConiferous = AppSettings.Current.IsConiferous;
        public bool IsConiferous
        {
            get => _isConiferous;
            set
            {
                if (_isConiferous == value)
                    return;

                _isConiferous = value;
                AppSettings.Current.IsConiferous = value;
                RaisePropertyChanged(nameof(IsConiferous));
            }
        }

        private string _widthCmString;
        public string WidthCmString
        {
            get => _widthCmString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_widthCmString, value, StringComparison.Ordinal))
                    return;
                _widthCmString = value;
                RaisePropertyChanged(nameof(WidthCmString));
                RaisePropertyChanged(nameof(Width));
                // ParseDouble is called only so that invalid text throws here: after the text is
                // stored and shown, but before LastWidth is updated. An invalid width therefore
                // stays in the box but never reaches the project.
                ParseDouble(value);
                var proj = MainVM.CurrentProject;
                if (proj != null)
                    proj.LastWidth = Width;
            }
        }

        public Length? Width
        {
            // Null when the text does not parse or lies outside 1 to 1200 cm; for example, "12,5"
            // gives 12.5 cm.
            get => !TryParseDouble(WidthCmString, out var value) ? (Length?)null : UnitsNet.Length.FromCentimeters(value);
            // Null is rejected; a value is written back as unrounded centimetre text, so the
            // string setter performs the validation.
            set
            {
                if (!value.HasValue)
                    throw new ArgumentNullException();
                WidthCmString = ToString(value.Value.Centimeters);
            }
        }

        private string _heightCmString;
        public string HeightCmString
        {
            get => _heightCmString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_heightCmString, value, StringComparison.Ordinal))
                    return;
                _heightCmString = value;
                RaisePropertyChanged(nameof(HeightCmString));
                RaisePropertyChanged(nameof(Height));
                // Same order as WidthCmString: only text that passes validation reaches
                // LastHeight.
                ParseDouble(value);
                var proj = MainVM.CurrentProject;
                if (proj != null)
                    proj.LastHeight = Height;
            }
        }

        public Length? Height
        {
            get => !TryParseDouble(HeightCmString, out var value) ? (Length?)null : UnitsNet.Length.FromCentimeters(value);
            set
            {
                if (!value.HasValue)
                    throw new ArgumentNullException();
                HeightCmString = ToString(value.Value.Centimeters);
            }
        }

        private double _lastLengthCm = -1;
        private string _lengthCmString;
        public string LengthCmString
        {
            get => _lengthCmString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_lengthCmString, value, StringComparison.Ordinal))
                    return;
                _lengthCmString = value;
                RaisePropertyChanged(nameof(LengthCmString));
                RaisePropertyChanged(nameof(Length));

                // The parsed length is also kept in LastLengthCM_ThreadSafe. Any failure,
                // including one while updating the project, resets it to null before rethrowing,
                // so it never holds a length whose text was rejected.
                try
                {
                    LastLengthCM_ThreadSafe = ParseDouble(value);
                    var proj = MainVM.CurrentProject;
                    if (proj != null)
                        proj.LastLength = Length;
                }
                catch
                {
                    LastLengthCM_ThreadSafe = null;
                    throw;
                }
            }
        }

        public Length? Length
        {
            get => !TryParseDouble(LengthCmString, out var value) ? (Length?)null : UnitsNet.Length.FromCentimeters(value);
            set
            {
                if (!value.HasValue)
                    throw new ArgumentNullException();
                LengthCmString = ToString(value.Value.Centimeters);
            }
        }

        /// <summary>
        /// Lets other threads read the last valid length. It is stored as a plain double with -1
        /// meaning null, because Interlocked works on double but not on double?. Valid lengths are
        /// at least 1, so -1 cannot collide with a real value.
        /// </summary>
        public double? LastLengthCM_ThreadSafe
        {
            get
            {
                var v = Interlocked.CompareExchange(ref _lastLengthCm, 0, 0);
                return v < 0 ? (double?)null : v;
            }
            private set => Interlocked.Exchange(ref _lastLengthCm, value.HasValue ? value.Value : -1);
        }

        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator: "12,5" becomes "12.5" and
        /// parses as 12.5 under the invariant culture. Null reaches double.Parse and throws; values
        /// outside min to max (inclusive) throw ArgumentOutOfRangeException.
        /// </summary>
        [DebuggerHidden]
        internal static double ParseDouble(string str, double min = 1, double max = 1200)
        {
            var result = double.Parse(str?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (!IsValidRange(result, min, max))
                throw new ArgumentOutOfRangeException();
            return result;
        }

        /// <summary>
        /// Same contract for integers, but without comma replacement; the int is range-checked
        /// through the double IsValidRange.
        /// </summary>
        [DebuggerHidden]
        internal static int ParseInt32(string str, int min = 1, int max = 1000)
        {
            var result = int.Parse(str, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (!IsValidRange(result, min, max))
                throw new ArgumentOutOfRangeException();
            return result;
        }

        /// <summary>
        /// Non-throwing counterparts used by the typed getters; when they return false, value may
        /// still hold a parsed number that failed the range check.
        /// </summary>
        internal static bool TryParseDouble(string str, out double value, double min = 1, double max = 1200) =>
            double.TryParse(str?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && IsValidRange(value, min, max);

        internal static bool TryParseInt32(string str, out int value, int min = 1, int max = 1000) =>
            int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && IsValidRange(value, min, max);

        /// <summary>
        /// Rounds away from zero only when maxDecimals is given, then formats with NumberCulture. A
        /// null or zero maxDecimals uses "G"; otherwise the pattern has maxDecimals optional or
        /// forced digits. For example, 1.5 with maxDecimals 2 gives "1.5", or "1.50" with
        /// forceShowDecimals.
        /// </summary>
        internal static string ToString(double? value, int? maxDecimals = default, bool forceShowDecimals = false)
        {
            if (value is not double v)
                return null;
            if (maxDecimals.HasValue)
                v = Math.Round(v, maxDecimals.Value, MidpointRounding.AwayFromZero);
            var decimalChar = forceShowDecimals ? '0' : '#';
            var format = (maxDecimals ?? 0) == 0 ? "G" : "0." + new string(decimalChar, maxDecimals.Value);
            return v.ToString(format, WpfUtils.NumberCulture);
        }

        internal static string ToString(int? value) =>
            value is not int v ? null : v.ToString(WpfUtils.NumberCulture);

        /// <summary>
        /// NaN and infinities are rejected explicitly before the inclusive bound check.
        /// </summary>
        private static bool IsValidRange(double value, double min = 1, double max = 1200) =>
            !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;

        /// <summary>
        /// Upper bound for CKDR, whose lower bound is 0 rather than the default of 1.
        /// </summary>
        internal const double MaxCKDR = 2;

        /// <summary>
        /// Default text until the constructor loads the setting; moisture percentages must lie
        /// between 7 and 30.
        /// </summary>
        private string _currentMoistureContentPercentageString = Invariant($"{12d}");
        public string CurrentMoistureContentPercentageString
        {
            get => _currentMoistureContentPercentageString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_currentMoistureContentPercentageString, value, StringComparison.Ordinal))
                    return;
                _currentMoistureContentPercentageString = value;
                RaisePropertyChanged(nameof(CurrentMoistureContentPercentageString));
                RaisePropertyChanged(nameof(CurrentMoistureContentPercentage));
                // ParseDouble runs before the assignment, so invalid text throws and leaves the
                // stored setting unchanged.
                AppSettings.Current.MoistureContent_CurrentPercentage = ParseDouble(value, 7, 30);
            }
        }

        public double? CurrentMoistureContentPercentage
        {
            get => !TryParseDouble(CurrentMoistureContentPercentageString, out var value, 7, 30) ? (double?)null : value;
            set
            {
                if (value is not double v)
                    throw new ArgumentNullException();
                CurrentMoistureContentPercentageString = ToString(v);
            }
        }

        private string _serviceMoistureContentPercentageString = Invariant($"{12d}");
        public string ServiceMoistureContentPercentageString
        {
            get => _serviceMoistureContentPercentageString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_serviceMoistureContentPercentageString, value, StringComparison.Ordinal))
                    return;
                _serviceMoistureContentPercentageString = value;
                RaisePropertyChanged(nameof(ServiceMoistureContentPercentageString));
                RaisePropertyChanged(nameof(ServiceMoistureContentPercentage));
                AppSettings.Current.MoistureContent_ServicePercentage = ParseDouble(value, 7, 30);
            }
        }

        public double? ServiceMoistureContentPercentage
        {
            get => !TryParseDouble(ServiceMoistureContentPercentageString, out var value, 7, 30) ? (double?)null : value;
            set
            {
                if (value is not double v)
                    throw new ArgumentNullException();
                ServiceMoistureContentPercentageString = ToString(v);
            }
        }

        private string _ckdrString = "0";
        public string CKDR_String
        {
            get => _ckdrString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_ckdrString, value, StringComparison.Ordinal))
                    return;
                _ckdrString = value;
                RaisePropertyChanged(nameof(CKDR_String));
                RaisePropertyChanged(nameof(CKDR));
                AppSettings.Current.CKDR = ParseDouble(value, 0, MaxCKDR);
            }
        }

        public double? CKDR
        {
            get => !TryParseDouble(CKDR_String, out var value, 0, MaxCKDR) ? (double?)null : value;
            set
            {
                if (value is not double v)
                    throw new ArgumentNullException();
                CKDR_String = ToString(v);
            }
        }

        private string _sampleIdString = "1";
        public string SampleIdString
        {
            get => _sampleIdString;
            [DebuggerHidden]
            set
            {
                if (string.Equals(_sampleIdString, value, StringComparison.Ordinal))
                    return;
                _sampleIdString = value;
                RaisePropertyChanged(nameof(SampleIdString));
                RaisePropertyChanged(nameof(SampleId));
                // Raised before validation, so the command state updates even when the new text is
                // invalid; valid IDs run from 1 to 9999.
                IncrementSampleIdCommand.RaiseCanExecuteChanged();
                ParseInt32(value, 1, 9999);
            }
        }

        public int? SampleId
        {
            get => !TryParseInt32(SampleIdString, out var value, 1, 9999) ? (int?)null : value;
            set
            {
                if (value is not int v)
                    throw new ArgumentNullException();
                SampleIdString = ToString(v);
            }
        }

        public DelegateCommand IncrementSampleIdCommand { get; }
        /// <summary>
        /// Does nothing while the ID text is invalid. From 9999, the new text "10000" is stored and
        /// then rejected by the setter; that exception goes to MainWindow.HandleException instead
        /// of escaping the command.
        /// </summary>
        private void OnIncrementSampleIdClicked()
        {
            try
            {
                if (SampleId is not int v)
                    return;
                SampleId = v + 1;
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private bool _autoIncrementSampleId = true;
        public bool AutoIncrementSampleId
        {
            get => _autoIncrementSampleId;
            set
            {
                if (_autoIncrementSampleId == value)
                    return;
                _autoIncrementSampleId = value;
                AppSettings.Current.IsSampleIdAutoIncrementEnabled = value;
                RaisePropertyChanged(nameof(AutoIncrementSampleId));
            }
        }

        /// <summary>
        /// Only a non-null measurement that is not out of grade or invalid, with a valid current
        /// ID, can trigger the change; a null vm compares as not false and returns. When
        /// auto-increment is on and the table holds at least AutoIncrementOnGoodSampleCount good
        /// rows for this ID, ResetSampleId runs. For example, with a threshold of 3, ID 4 with
        /// three good rows, and GetMaxLumberSampleId returning 4, the new ID is 5.
        /// </summary>
        internal void OptionallyIncrementSampleId_CallFromUI(MeasurementsTableViewModel.MeasurementVM vm, out bool sampleIdIncreased)
        {
            sampleIdIncreased = default;
            if (vm?.IsOutOfGradeOrInvalid != false)
                return;
            if (SampleId is not int sampleId)
                return;
            var numGoodSamples = GetNumGoodSamplesFor_CallFromUI(sampleId);
            if (AutoIncrementSampleId && numGoodSamples >= AppSettings.Current.AutoIncrementOnGoodSampleCount)
            {
                ResetSampleId();
                sampleIdIncreased = true;
            }
        }

        /// <summary>
        /// Falls back to 1 when there is no MainVM, no project, or no result from
        /// GetMaxLumberSampleId.
        /// </summary>
        private void ResetSampleId() => SampleId = (MainVM?.CurrentProject?.GetMaxLumberSampleId() + 1) ?? 1;

        private int GetNumGoodSamplesFor_CallFromUI(int sampleId) =>
            MainVM.MeasurementsTableVM.Measurements.Count(vm => vm.SampleId == sampleId && !vm.IsOutOfGradeOrInvalid);

        /// <summary>
        /// Resets the sample ID, then restores the last dimensions for an existing project; a new
        /// project keeps the current box texts. TryRun swallows any exception and reports whether
        /// the action completed.
        /// </summary>
        internal void OnProjectChanged_CallFromUI(bool isNewProject)
        {
            bool TryRun(Action a)
            {
                try
                {
                    a();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            ResetSampleId();

            if (MainVM.CurrentProject == null)
                return;

            if (!isNewProject)
            {
                var proj = MainVM.CurrentProject;
                // A null stored value fails in the typed setter, and an out-of-range one fails in
                // the string setter; either way, the box is cleared to null. Clearing also throws
                // in ParseDouble, which is swallowed, but the throw happens before LastWidth and
                // its siblings are written, so the project keeps its stored values.
                if (!TryRun(() => Width = proj.LastWidth))
                    TryRun(() => WidthCmString = null);
                if (!TryRun(() => Height = proj.LastHeight))
                    TryRun(() => HeightCmString = null);
                if (!TryRun(() => Length = proj.LastLength))
                    TryRun(() => LengthCmString = null);
            }

            UpdateDimensionTextBoxContentAndValidation();
        }

        /// <summary>
        /// Raises change for the three dimension strings. Then, if the lumber sample view exists,
        /// it queues a Background-priority step that alters the backing fields directly, bypassing
        /// the setters, and calls the view's SimulateLengthWidthHeightChange_CallFromUI.
        /// </summary>
        internal void UpdateDimensionTextBoxContentAndValidation()
        {
            RaisePropertyChanged(nameof(WidthCmString));
            RaisePropertyChanged(nameof(HeightCmString));
            RaisePropertyChanged(nameof(LengthCmString));
            var tabView = MainWindow.Instance?.recordTabView?.resultsView?.lumberSampleView;
            if (tabView == null)
                return;
            BeginInvokeOnUI(() =>
            {
                // The stored strings now differ from the shown text (null becomes "x"), so a later
                // set of that same text is not skipped by the Ordinal equality check, and parsing,
                // validation and project updates run again.
                _widthCmString += "x";
                _heightCmString += "x";
                _lengthCmString += "x";
                tabView.SimulateLengthWidthHeightChange_CallFromUI();
            }, DispatcherPriority.Background);
        }
    }
}
