/*
 * Turns each detected audio peak, together with the last weighed mass, into a measurement: it
 * shows the density, MoE, velocity and grade, plays a matching sound, and stores the measurement
 * either at once or when the user runs the store command. OnPeakFrequencyDetected_CallFromUI is
 * the main path. It checks its guards, adds the audio to the project, builds a display measurement
 * and feeds the Set…Text helpers, then builds a second measurement for storage. The shared state
 * is the last mass and the pending measurement. Turning auto-store on drops the pending one, and
 * StoreCommand can run only while auto-store is off and a measurement is pending. A sound manager
 * owned by this object plays the feedback sounds, is disposed with it, and reports its playback
 * errors as silent error reports.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Zennorio.Log;
using Zennorio.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using static PortableLumberGrader.Model.Classification;
using static PortableLumberGrader.Model.DbAudioSamples;
using PortableLumberGrader.View;
using UnitsNet;
using static PortableLumberGrader.Model.Audio.AudioPeakDetector;

namespace PortableLumberGrader.ViewModel
{
    /// <summary>
    /// View model for results from e.g. an audio sample and weighed sample.
    /// </summary>
    public class ResultsViewModel : DisposableBase.PropertyChangedBase
    {
        #region Construction, deconstruction

        /// <summary>
        /// Requires a non-null MainViewModel, which supplies the project, sample id, table and
        /// window title for every later update.
        /// </summary>
        internal ResultsViewModel(MainViewModel mainVM)
        {
            MainVM = mainVM ?? throw new ArgumentNullException(nameof(mainVM));
            StoreCommand = CreateStoreCommand();
            // Routes playback failures from the sound manager to OnSoundPlaybackError, which may
            // save a silent error report.
            soundManager.SoundPlaybackError.Value = OnSoundPlaybackError;
            MuteButtonCommand = CreateMuteButtonCommand();
        }

        /// <summary>
        /// The sound manager is owned here and disposed with this object; after disposal the entry
        /// points return early through IsDisposed.
        /// </summary>
        protected override void OnDispose()
        {
            soundManager.Dispose();
        }

        #endregion

        #region Mass and density

        /// <summary>
        /// Most recent scale reading. Null means there is no usable mass, and then a detected peak
        /// produces no measurement.
        /// </summary>
        private RinstrumForceViewModel.RinstrumMeasurement? _lastMassMeasured;

        internal RinstrumForceViewModel.RinstrumMeasurement? LastMassMeasured_CallFromUI
        {
            get { return _lastMassMeasured; }
            set
            {
                // A mass of zero or less counts as no reading, so a peak detected while the scale
                // is empty or tared gives no measurement.
                if (value != null && value.Value.Mass.Kilograms <= 0.0)
                {
                    value = null; // No values of zero or less
                }

                // Only the kilogram values are compared; both null counts as equal. A new reading
                // with the same mass but other RawBytes is ignored, so the earlier RawBytes stay
                // in use. No change notification is raised here.
                if (_lastMassMeasured?.Mass.Kilograms == value?.Mass.Kilograms)
                {
                    return;
                }

                _lastMassMeasured = value;
            }
        }

        private string? _lastDensityKgPerM3String;

        public string? LastDensityKgPerM3String
        {
            get { return _lastDensityKgPerM3String; }
            private set
            {
                if (string.Equals(_lastDensityKgPerM3String, value, StringComparison.Ordinal))
                {
                    return;
                }

                _lastDensityKgPerM3String = value;
                RaisePropertyChanged(nameof(LastDensityKgPerM3String));
            }
        }

        /// <summary>
        /// Null clears the text. Otherwise the density is formatted in kg/m³ with a maximum of one
        /// decimal.
        /// </summary>
        private void SetDensityText_CallFromUI(Density? density)
        {
            if (density == null)
            {
                LastDensityKgPerM3String = null;
                return;
            }
            LastDensityKgPerM3String = LumberSampleViewModel.ToString(density.Value.KilogramsPerCubicMeter, 1);
        }

        /// <summary>
        /// Returns null if any input is missing; otherwise mass divided by volume through UnitsNet
        /// operators. Example: 2 kg / (0.05 m × 0.1 m × 1 m = 0.005 m³) = 400 kg/m³.
        /// </summary>
        internal static Density? CalculateDensity(
            Mass? mass,
            Length? width,
            Length? height,
            Length? length)
        {
            return mass == null || width == null || height == null || length == null
                ? null
                : mass / (width * height * length);
        }
        #endregion

        #region MoE (Module of elasticity)
        
        private string? _dynamicMoeString;
        public string? DynamicMoeString
        {
            get { return _dynamicMoeString; }
            private set
            {
                if (string.Equals(_dynamicMoeString, value, StringComparison.Ordinal))
                {
                    return;
                }

                _dynamicMoeString = value;
                RaisePropertyChanged(nameof(DynamicMoeString));
            }
        }

        private string? _staticMoeString;
        public string? StaticMoeString
        {
            get { return _staticMoeString; }
            private set
            {
                if (string.Equals(_staticMoeString, value, StringComparison.Ordinal))
                {
                    return;
                }

                _staticMoeString = value;
                RaisePropertyChanged(nameof(StaticMoeString));
            }
        }
        
        private string? _velocityString;
        public string? VelocityString
        {
            get { return _velocityString; }
            private set
            {
                if (string.Equals(_velocityString, value, StringComparison.Ordinal))
                {
                    return;
                }
                _velocityString = value;
                RaisePropertyChanged(nameof(VelocityString));
            }
        }

        /// <summary>
        /// Null inputs reach the formatter as null values. Both MoE values are shown in GPa with up
        /// to two decimals, and velocity in m/s with none.
        /// </summary>
        private void SetMoeText_CallFromUI(Pressure? dynamicMoE, Pressure? staticMoE, Speed? velocity)
        {
            DynamicMoeString = LumberSampleViewModel.ToString(dynamicMoE?.Gigapascals, 2, true);
            StaticMoeString = LumberSampleViewModel.ToString(staticMoE?.Gigapascals, 2, true);
            VelocityString = LumberSampleViewModel.ToString(velocity?.MetersPerSecond, 0);
        }

        /// <summary>
        /// Calculates DMOE and SMOE. Outputs whose input values are missing are null.
        /// </summary>
        /// <param name="density">Lumber density</param>
        /// <param name="length">Lumber length</param>
        /// <param name="frequency">Resonant frequency</param>
        /// <param name="currentMoistureDifferencePercentage">Current moisture content, %</param>
        /// <param name="serviceMoistureDifferencePercentage">Service moisture content, %</param>
        /// <param name="ckdr">C,KDR</param>
        /// <param name="dynamicMoE">Output. Dynamic MOE.</param>
        /// <param name="staticMoE">Output. Static MOE.</param>
        /// <param name="velocity">
        /// Output. Calculated velocity from the dimensions and frequency measured.
        /// Note that this shouldn't be confused with the velocity measurement received
        /// from a PLG sensor.
        /// </param>
        internal static void CalculateMOE(
            Density? density,
            Length? length,
            Frequency? frequency,
            double? currentMoistureDifferencePercentage,
            double? serviceMoistureDifferencePercentage,
            double? ckdr,
            out Pressure? dynamicMoE,
            out Pressure? staticMoE,
            out Speed? velocity)
        {
            // All outputs start as null, so any group of missing inputs leaves its outputs null.
            dynamicMoE = null;
            staticMoE = null;
            velocity = null;

            Pressure? MoE_HTK_Pa = null;

            // Dynamic MOE    
            if (density != null && length != null && frequency != null)
            {
                double density_kg_per_m3 = density.Value.KilogramsPerCubicMeter;
                double length_m = length.Value.Meters;
                double frequency_s = frequency.Value.Hertz;

                // Example: a 4 m board resonating at 700 Hz gives 2 × 4 × 700 = 5600 m/s.
                double velocityMsRaw = 2.0 * length_m * frequency_s;

                // ReSharper disable InlineTemporaryVariable
                double c1 = Math.Pow(velocityMsRaw, 2.0);
                // Dynamic MoE is density times velocity squared. Example: 450 kg/m³ × 5600² =
                // 14,112,000,000 Pa, about 14.11 GPa.
                double c2 = density_kg_per_m3 * c1;
                // ReSharper restore InlineTemporaryVariable

                velocity = Speed.FromMetersPerSecond(velocityMsRaw);
                dynamicMoE = Pressure.FromPascals(c2);
                // The static formula below reads this copy, so static MoE stays null whenever
                // dynamic MoE could not be computed.
                MoE_HTK_Pa = Pressure.FromPascals(c2);
            }

            // Static MoE
            if (MoE_HTK_Pa != null && currentMoistureDifferencePercentage != null && 
                serviceMoistureDifferencePercentage != null && ckdr != null)
            {
                // ReSharper disable UnusedVariable
                double CurrentMC = currentMoistureDifferencePercentage.Value;
                double ServiceMC = serviceMoistureDifferencePercentage.Value;
                double CKDr = ckdr.Value;
                // ReSharper restore UnusedVariable

                double PCT_delta_MC_SM_CM = ServiceMC - CurrentMC;

                // Static MoE (GPa) = [((MoE_DM * (1 - (PCT_delta_MC_SM_CM / 50))) * 0.819) + 1.158] - [1.981 * CKDr]
                Pressure? MoE_TS_Gpa = (((MoE_HTK_Pa * (1 - (PCT_delta_MC_SM_CM / 50))) * 0.819) + Pressure.FromGigapascals(1.158)) - (Pressure.FromGigapascals(1.981) * CKDr);
                // Worked example: dynamic 14.112 GPa with equal moisture values (delta 0) and CKDr
                // 0 gives 14.112 × 0.819 + 1.158 ≈ 12.716 GPa. A CKDr of 0.1 subtracts 0.198 GPa.
                // A delta of 5 (service minus current) scales dynamic MoE by 0.9 first. UnitsNet
                // keeps the Pa and GPa terms consistent.
                staticMoE = MoE_TS_Gpa;
            }
        }

        #endregion

        #region Classification
        
        /// <summary>
        /// The grade box. Its State and Text are set only in SetClassificationText_CallFromUI.
        /// </summary>
        public MeasurementBoxViewModel ClassBoxVM { get; } =
            new MeasurementBoxViewModel(Brushes.LightCoral, new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)));

        /// <summary>
        /// Text shown in the grade box whenever no grade is given.
        /// </summary>
        private const string NoClassificationString = "";

        private string _classificationErrors = string.Empty;

        /// <summary>
        /// Non-empty if the unit does not classify within the normal range
        /// </summary>
        public string ClassificationErrors
        {
            get { return _classificationErrors; }
            private set
            {
                if (string.Equals(_classificationErrors, value, StringComparison.Ordinal))
                {
                    return;
                }

                _classificationErrors = value;
                RaisePropertyChanged(nameof(ClassificationErrors));
                // The visibility is computed from ClassificationErrors, so it must be notified
                // with it. Null or whitespace collapses the error area.
                RaisePropertyChanged(nameof(ClassificationErrorVisibility));
            }
        }

        /// <summary>
        /// Visible if the unit does not classify within the normal range
        /// </summary>
        public Visibility ClassificationErrorVisibility =>
            !string.IsNullOrWhiteSpace(ClassificationErrors)
                ? Visibility.Visible
                : Visibility.Collapsed;
        
        /// <summary>
        /// Order of checks: no measurement or invalid parameters gives the error state with no
        /// messages; low SNR gives two noise messages and no grade. Otherwise the measurement is
        /// classified and range errors are collected, and the grade name is shown only if none were
        /// found.
        /// </summary>
        private void SetClassificationText_CallFromUI(
            MeasurementsTableViewModel.MeasurementVM? vm)
        {
            // Builds "prefix: current unit < limit unit" for under-range, or with ">" for
            // over-range. The prefix comes from the ResultsView translations, and both numbers use
            // the same decimal limit.
            string ToErrorMsg(bool isUnderrange, string errorKey, double limit, double curr, string unit, int maxDecimals)
            {
                string prefix = Translations.Get("ResultsView", errorKey);
                string limitString = LumberSampleViewModel.ToString(limit, maxDecimals);
                string currString = LumberSampleViewModel.ToString(curr, maxDecimals);

                return isUnderrange
                    ? prefix + ": " + currString + " " + unit + " < " + limitString + " " + unit 
                    : prefix + ": " + currString + " " + unit + " > " + limitString + " " + unit;
            }

            // A null measurement counts as invalid: the box shows the error state with empty text
            // and no messages.
            if (vm?.HasInvalidParameters ?? true)
            {
                ClassBoxVM.State = MeasurementBoxViewModel.BoxState.Error;
                ClassBoxVM.Text = NoClassificationString;
                ClassificationErrors = null;
                return;
            }

            string errors = string.Empty;
            // Joins messages with newlines, without a leading separator before the first one.
            void AppendError(string str)
            {
                if (!string.IsNullOrEmpty(errors))
                {
                    errors += Environment.NewLine;
                }
                errors += str;
            }

            // With low SNR the signal is too weak to find a frequency, so the MoE is
            // not meaningful and no grade is given.
            if (vm.FftResult.IsLowSNR)
            {
                AppendError(Translations.Get("ResultsView", "HighNoiseError"));
                string v1 = Translations.Get("ResultsView", "snrBelowMinimum");
                string v2 = LumberSampleViewModel.ToString(vm.FftResult.SNR_dB, 2);
                string v3 = LumberSampleViewModel.ToString(vm.Settings.MinimumSNR_dB, 2);
                AppendError(v1 + ": " + v2 + " dB < " + v3 + " dB");
                ClassificationErrors = errors;
                ClassBoxVM.Text = NoClassificationString;
                ClassBoxVM.State = MeasurementBoxViewModel.BoxState.Error;
                return;
            }

            // MoE and density are checked separately, so one measurement can collect up to two
            // messages. The minimum limits depend only on the coniferous flag, while the maximum
            // limits receive the whole settings object.
            var classes = vm.Classify();

            // MOE
            if (IsUnderRange(classes.Moe))
            {
                AppendError(
                    ToErrorMsg(true, "GradeError_MoeTooLow",
                                Classes.GetRangeMinMOE_C_GPa(vm.Settings.IsConiferous),
                                vm.StaticMoE!.Value.Gigapascals, "GPa", 2));
            }

            if (IsOverRange(classes.Moe))
            {
                AppendError(
                    ToErrorMsg(false, "GradeError_MoeTooHigh",
                                Classes.GetRangeMaxMOE_C_GPa(vm.Settings),
                                vm.StaticMoE!.Value.Gigapascals, "GPa", 2));
            }

            // Density
            if (IsUnderRange(classes.Density))
            {
                AppendError(
                    ToErrorMsg(true, "GradeError_DensityTooLow",
                                Classes.GetRangeMinDensity_KgPerM3(vm.Settings.IsConiferous),
                                vm.Density!.Value.KilogramsPerCubicMeter, "kg/m3", 0));
            }

            if (IsOverRange(classes.Density))
            {
                AppendError(
                    ToErrorMsg(false, "GradeError_DensityTooHigh",
                                Classes.GetRangeMaxDensity_KgPerM3(vm.Settings),
                                vm.Density!.Value.KilogramsPerCubicMeter, "kg/m3", 0));
            }

            // Done
            ClassificationErrors = errors;
            // The overall grade name is shown only when no range error was recorded; any error
            // leaves the box empty and in the error state.
            ClassBoxVM.Text = (string.IsNullOrEmpty(errors) ? classes.Overall.Name : NoClassificationString);
            ClassBoxVM.State = string.IsNullOrEmpty(errors) 
                ? MeasurementBoxViewModel.BoxState.OK 
                : MeasurementBoxViewModel.BoxState.Error;
        }

        #endregion Classification

        #region Storage controls

        /// <summary>
        /// Starts enabled, but OnProjectChanged_CallFromUI turns it off whenever a project is open.
        /// </summary>
        private bool _isAutoStoreEnabled = true;

        /// <summary>
        /// If true, the accepted measurement will automatically be added to the database. If false, the user
        /// must manually click "Store" when appropriate.
        /// </summary>
        public bool IsAutoStoreEnabled
        {
            get { return _isAutoStoreEnabled; }
            set
            {
                if (_isAutoStoreEnabled == value)
                {
                    return;
                }

                _isAutoStoreEnabled = value;
                RaisePropertyChanged(nameof(IsAutoStoreEnabled));

                // StoreCommand's availability depends on this flag, so it is refreshed on every
                // change.
                StoreCommand.RaiseCanExecuteChanged();

                // When auto-store is switched on, a measurement waiting for a manual store is
                // dropped, not stored.
                if (value == true)
                {
                    NextMeasurementToStore_CallFromUI = null;
                }
            }
        }

        public DelegateCommand StoreCommand { get; }

        /// <summary>
        /// The manual store follows the same steps, in the same order, as the auto-store branch of
        /// OnPeakFrequencyDetected_CallFromUI: project, window title, table, clear pending, then
        /// the sample-id increment. The high ding plays only for a good grade when the
        /// auto-increment count is above one.
        /// </summary>
        private DelegateCommand CreateStoreCommand()
        {
            return new DelegateCommand(
                () =>
                {
                    // Repeats the CanExecute condition, so executing the command while auto-store
                    // is on does nothing.
                    if (IsAutoStoreEnabled)
                    {
                        return;
                    }

                    MeasurementsTableViewModel.MeasurementVM? vm = NextMeasurementToStore_CallFromUI;
                    if (vm == null)
                    {
                        return;
                    }
                    MainVM.CurrentProject?.AddMeasurement(vm, false);
                    MainVM.UpdateWindowTitle();
                    MeasurementsTableVM.AddMeasurement_CallFromUI(vm);
                    NextMeasurementToStore_CallFromUI = null;
                    LumberSampleVM.OptionallyIncrementSampleId_CallFromUI(vm, out bool isGradeGood); // Called after adding measurement
                    if (isGradeGood && AppSettings.Current.AutoIncrementOnGoodSampleCount > 1)
                    {
                        soundManager.PlaySoundAfterCurrent("ding-high");
                    }
                },
                () => !IsAutoStoreEnabled && NextMeasurementToStore_CallFromUI != null);
        }

        private MeasurementsTableViewModel.MeasurementVM? _nextMeasurementToStore_CallFromUI;

        /// <summary>
        /// Compares by reference, so a different object with equal contents still counts as a
        /// change and refreshes StoreCommand.
        /// </summary>
        private MeasurementsTableViewModel.MeasurementVM? NextMeasurementToStore_CallFromUI
        {
            get { return _nextMeasurementToStore_CallFromUI; }
            set
            {
                if (ReferenceEquals(_nextMeasurementToStore_CallFromUI, value))
                {
                    return;
                }

                _nextMeasurementToStore_CallFromUI = value;

                StoreCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// When false, OnPeakFrequencyDetected_CallFromUI ignores every peak.
        /// </summary>
        private bool _areStorageControlsVisible = true;

        public bool AreStorageControlsVisible
        {
            get { return _areStorageControlsVisible; }
            internal set
            {
                if (_areStorageControlsVisible == value)
                {
                    return;
                }

                _areStorageControlsVisible = value;
                RaisePropertyChanged(nameof(AreStorageControlsVisible));
            }
        }

        #endregion

        // General

        #region Updates: Major entry point
        void OnSoundPlaybackError(Exception exception)
        {
            // Any failure while building or saving the report goes to MainWindow.HandleException,
            // so this callback does not throw back into the sound manager.
            try
            {
                if (exception == null)
                {
                    return;
                }

                // A report is saved only when MainViewModel allows silent sound-error reports.
                if (!MainVM.ShoudSendSilentSoundError())
                {
                    return;
                }

                // Tags the exception with its source before the report is built; the report is
                // marked silent and not sent by the user, then saved.
                exception.Data?.SafeAdd("error_report_source", nameof(OnSoundPlaybackError));
                var report = PlgErrorReport.FromException(exception);
                report.UserClickedSend = false;
                report.IsSilentReport = true;
                report.TrySave();
            }
            catch (Exception e)
            {
                MainWindow.HandleException(e);
            }
        }

        /// <summary>
        /// Does nothing when disposed or when no project is open. Otherwise it clears all result
        /// texts and any pending measurement, and turns auto-store off so later measurements wait
        /// for a manual store.
        /// </summary>
        internal void OnProjectChanged_CallFromUI()
        {
            if (IsDisposed)
            {
                return;
            }

            if (MainVM.CurrentProject == null)
            {
                return;
            }
            
            SetDensityText_CallFromUI(null);
            SetMoeText_CallFromUI(null, null, null);
            // A null measurement puts the grade box into the error state with empty text.
            SetClassificationText_CallFromUI(null);
            NextMeasurementToStore_CallFromUI = null;
            IsAutoStoreEnabled = false;
        }

        internal void OnPeakFrequencyDetected_CallFromUI(
            AudioPeakDetector.Result fftResult,
            float[] rawSamples,
            int sampleRate,
            AppSettings measurementSettings)
        {
            // Taken before the guards so that both measurement objects built below share the same
            // timestamp.
            DateTime now = DateTime.UtcNow;
            if (IsDisposed)
            {
                return;
            }

            if (!AreStorageControlsVisible)
            {
                return;
            }

            if (!MainVM.CanRecord)
            {
                return;
            }

            ProjectFile? project = MainVM.CurrentProject;
            if (project == null)
            {
                return;
            }

            int? sampleId = MainVM.LumberSampleVM.SampleId;
            Mass? mass = LastMassMeasured_CallFromUI?.Mass;
            // Without a sample id or a mass, the pending store and grade are cleared and sounds
            // stop; the audio is not added to the project.
            if (sampleId == null || mass == null)
            {
                NextMeasurementToStore_CallFromUI = null;
                SetClassificationText_CallFromUI(null);
                soundManager.StopAllSound();
                return;
            }

            // The audio is added before any validity check, so invalid or noisy measurements still
            // keep their samples in the project.
            AudioSample measurementAudioSample = project.AddAudioSample(sampleRate, rawSamples);

            // Display measurement, built from the same inputs as the one stored later but with a
            // different second flag; its values drive the texts below.
            var vm = new MeasurementsTableViewModel.MeasurementVM(
                false,
                true,
                sampleId.Value,
                LastMassMeasured_CallFromUI!.Value.RawBytes,
                measurementAudioSample,
                now,
                measurementSettings,
                fftResult
            );

            // Added with a true second argument, unlike the stored measurement, which is added
            // with false.
            project.AddMeasurement(vm, true);

            SetDensityText_CallFromUI(vm.Density);
            SetMoeText_CallFromUI(vm.DynamicMoE, vm.StaticMoE, vm.Velocity);

            // The density and MoE texts stay visible, but there is no grade, nothing pending, and
            // silence.
            if (vm.HasInvalidParameters)
            {
                NextMeasurementToStore_CallFromUI = null;
                SetClassificationText_CallFromUI(null);
                soundManager.StopAllSound();
                return;
            }
            
            SetClassificationText_CallFromUI(vm);

            // The grade box already shows the noise messages; the noise sound plays and nothing is
            // kept for storing.
            if (vm.FftResult.IsLowSNR)
            {
                NextMeasurementToStore_CallFromUI = null;
                soundManager.PlaySound("noise", true);
                return;
            }

            // The measurement actually stored. It shares the audio sample, timestamp, settings and
            // FFT result with the display measurement; only the second flag differs.
            var vmToStore = new MeasurementsTableViewModel.MeasurementVM(
                false,
                false,
                sampleId.Value,
                LastMassMeasured_CallFromUI!.Value.RawBytes,
                measurementAudioSample,
                now,
                measurementSettings,
                fftResult
            );

            // Out-of-grade or invalid plays "oog"; otherwise the classification name is used as
            // the sound key.
            if (vmToStore.IsOutOfGradeOrInvalid)
            {
                soundManager.PlaySound("oog", true);
            }
            else
            {
                soundManager.PlaySound(vmToStore.ClassificationName, true);
            }

            // Auto-store stores immediately, in the same steps as StoreCommand.
            if (IsAutoStoreEnabled)
            {
                project.AddMeasurement(vmToStore, false);
                MainVM.UpdateWindowTitle();
                MeasurementsTableVM.AddMeasurement_CallFromUI(vmToStore);
                NextMeasurementToStore_CallFromUI = null;
                LumberSampleVM.OptionallyIncrementSampleId_CallFromUI(vmToStore, out bool isGradeGood); // Called after adding measurement
                if (isGradeGood && AppSettings.Current.AutoIncrementOnGoodSampleCount > 1)
                {
                    soundManager.PlaySoundAfterCurrent("ding-high");
                }
            }
            else
            {
                // Held until StoreCommand runs; the setter refreshes the command's availability.
                NextMeasurementToStore_CallFromUI = vmToStore;
            }
        }

        /// <summary>
        /// Lets other parts of the program silence feedback sounds without reaching the sound
        /// manager directly.
        /// </summary>
        internal void StopAllSound()
        {
            soundManager.StopAllSound();
        }

        // Sound manager
        readonly SoundPlaybackManager soundManager = new SoundPlaybackManager();

        #endregion
        
        #region Sound mute button

        public MainViewModel MainVM { get; }
        /// <summary>
        /// Read through MainVM on every access, so they always follow MainVM's current objects.
        /// </summary>
        private MeasurementsTableViewModel MeasurementsTableVM => MainVM.MeasurementsTableVM;
        private LumberSampleViewModel LumberSampleVM => MainVM.LumberSampleVM;

        /// <summary>
        /// Derived from the mute state; it updates because the mute command raises the
        /// property-changed notification.
        /// </summary>
        public Material.Icons.MaterialIconKind MuteButtonIcon =>
            soundManager.IsMuted
                ? Material.Icons.MaterialIconKind.VolumeOff
                : Material.Icons.MaterialIconKind.VolumeHigh;

        public Visibility MutedLabelVisibility => soundManager.IsMuted 
                ? Visibility.Visible
                : Visibility.Collapsed;

        public DelegateCommand MuteButtonCommand { get; }

        /// <summary>
        /// Each click flips the mute state, stops any playing sounds when muting, saves the new
        /// state to AppSettings, then refreshes the icon and label. Errors go to
        /// MainWindow.HandleException.
        /// </summary>
        private DelegateCommand CreateMuteButtonCommand()
        {
            return new DelegateCommand(
                () =>
                {
                    try
                    {
                        // Toggle from mute to not mute, or vice versa
                        soundManager.IsMuted = !soundManager.IsMuted;
                        if (soundManager.IsMuted)
                        {
                            soundManager.StopAllSound();
                        }

                        // Save new value in settings
                        AppSettings.Current.MuteSoundPlayback = soundManager.IsMuted;

                        RaisePropertyChanged(nameof(MuteButtonIcon));
                        RaisePropertyChanged(nameof(MutedLabelVisibility));
                    }
                    catch (Exception e)
                    {
                        MainWindow.HandleException(e);
                    }
                },
                null);
        }

        #endregion
    }
}
