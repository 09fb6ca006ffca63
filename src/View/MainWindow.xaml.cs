/*
 * Hosts the application's single main window. Global exception reporting and settings are set up
 * before any window exists, the update check and project opening run on load, and settings and
 * window bounds are saved on close. While recording, the view model calls OnRecordingStart once
 * per stream format and then OnDataAvailable for each captured buffer. These band-pass filter one
 * channel and keep rolling level windows and a ring of recent samples. When the sample a few
 * milliseconds into that ring crosses the slider threshold, arrays of the ring are posted to the
 * UI thread for plotting. Static helpers provide DPI scaling and send caught exceptions to one
 * logging and report path.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using UnitsNet;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.Updater2.WPF;
using Zennorio.Updater2.WPF.View;
using Zennorio.WPF.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.ViewModel;
using Task = System.Threading.Tasks.Task;
using NAudio.Wave.SampleProviders;
using CircularBuffer;
using PortableLumberGrader.Model.Audio;
using static PortableLumberGrader.Model.Audio.AudioBuffer;


namespace PortableLumberGrader.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the one live window. It is read and written only through Interlocked, so the
        /// constructor's check-and-set and readers on other threads see a consistent value.
        /// </summary>
        private static MainWindow _instance = null;
        /// <summary>
        /// The sample tested against the threshold sits this many milliseconds after the oldest
        /// buffered sample, so a captured signal keeps a short lead-in before the crossing.
        /// </summary>
        private const double PreTriggerDurationMS = 3;

        /// <summary>
        /// Recreated in OnRecordingStart with the stream's sample rate, so filter state from an
        /// earlier stream is not carried over.
        /// </summary>
        private BandPassFilter bandPassFilter;
        /// <summary>
        /// Unfiltered twin of triggerSignalBuffer. Both get one push per sample and are created and
        /// nulled together, so the same index refers to the same moment in both.
        /// </summary>
        private CircularBuffer<float> rawTriggerSignalBuffer;
        private CircularBuffer<float> triggerSignalBuffer;
        /// <summary>
        /// Index from the front of the ring of the sample tested for a trigger. It is -1 until
        /// OnRecordingStart sets it from PreTriggerDurationMS.
        /// </summary>
        private int triggerSampleIndex = -1;
        /// <summary>
        /// Counts down once per full-ring sample after a trigger. While it is above zero, no new
        /// trigger is evaluated.
        /// </summary>
        private int numTriggerSignalSamplesToSuppress;
        /// <summary>
        /// These durations are converted to sample counts in OnRecordingStart. The slow window's
        /// maximum is reported as the minimum volume and the fast window's maximum as the maximum
        /// volume.
        /// </summary>
        private static readonly TimeSpan SlowRollingMinMaxDuration = TimeSpan.FromMilliseconds(2000);
        private static readonly TimeSpan FastRollingMinMaxDuration = TimeSpan.FromMilliseconds(200);

        private RollingMinMax slowRollingMinMaxDb;
        private RollingMinMax fastRollingMinMaxDb;

        /// <summary>
        /// Serialises HandleException, so exceptions from the audio callback and the UI thread are
        /// logged and reported one at a time.
        /// </summary>
        private static readonly object exceptionHandlerLock = new object();


        /// <summary>
        /// Runs before the first MainWindow is created. Handlers are registered first, so a failure
        /// while loading settings or switching language is already reported through them.
        /// </summary>
        static MainWindow()
        {
            try
            {
                RegisterUnhandledExceptionHandlers();
                AppSettings.TryLoadCurrentSettings();
                Translations.ChangeLanguageTo(AppSettings.Current.CurrentLanguage);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        internal static MainWindow Instance
        {
            // Compare-exchange with both arguments null only reads the field, but with a full
            // fence.
            get => Interlocked.CompareExchange(ref _instance, null, null);
            private set => Interlocked.Exchange(ref _instance, value);
        }


        public MainWindow()
        {
            // The duplicate check sits outside the try block, so a second window's exception
            // reaches the caller instead of the report window.
            if (Interlocked.CompareExchange(ref _instance, this, null) != null)
            {
                throw new InvalidOperationException("There may be at most 1 instance of the main window!");
            }

            try
            {
                InitializeComponent();
                // The cast assumes the XAML sets a MainViewModel as DataContext; otherwise it
                // throws and the catch below reports it.
                this.VM = (MainViewModel)this.DataContext;
                this.VM.AudioDevicesVM.AudioLevelView_CallFromUI = recordTabView.audioLevelView;
                (AppSettings.Current.MainWindowBounds ?? WindowRect.From(this))
                    .ClampToScreen()
                    .ApplyTo(this);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Logging is configured first so every later startup step can log.
                InitFLog();

                // The updater returns false once a new installer has been downloaded and started,
                // and the window then closes so this instance exits.
                if (!ShowUpdater(out var checkInternet))
                {
                    Close();
                    return;
                }


                // A failure here is only logged, and startup continues.
                if (!ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out var ex))
                {
                    FLog.Error("Failed to set Bluetooth discovery mode!", ex);
                }


                // Exceptions raised inside the WPF helper library go to the same log and report
                // path.
                WpfUtils.UnhandledException += t =>
                {
                    FLog.Error("Unhandled exception in Fakopp.WinForms.Utils!", t.Item1, t.Item2, t.Item3, t.Item4);
                    HandleException(t.Item1);
                };

                // Handlers are set before initialisation so that the first recording start and
                // data callbacks find them.
                VM.AudioDevicesVM.RecordingStartHandler.Value = OnRecordingStart;
                VM.AudioDevicesVM.RawDataHandler.Value = OnDataAvailable;
                VM.AudioDevicesVM.Initialize_CallFromUI();


                PlgErrorReport.BeginSendUnsentReports();


                // Element 0 is the program path, so index 1 is the first user argument. An
                // existing file there is opened; anything else starts a new project.
                var args = Environment.GetCommandLineArgs();
                if (args != null && args.Length > 1 && File.Exists(args[1]))
                {
                    VM.OpenProjectFile_CallFromUI(args[1]);
                }
                else
                {
                    VM.CreateNewProjectCommand.Execute(null);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Cancelling in the unsaved-changes dialog keeps the window open and also skips
                // saving the bounds.
                if (VM != null)
                {
                    VM.ShowUnsavedChangesDialogAndOptionallySave_CallFromUI(out var cancel);
                    if (cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                    VM.CurrentProject = null;
                }

                // Bounds stored here are written to disk in Window_Closed.
                var bounds = WindowRect.From(this);
                AppSettings.Current.MainWindowBounds = bounds;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Settings are saved before the view model is disposed. Clearing Instance makes
                // static helpers such as GetCurrentDpi fall back to defaults.
                AppSettings.TrySaveCurrentSettingsIfChanged();
                Instance = null;
                VM?.Dispose();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        internal MainViewModel VM { get; }


        /// <summary>
        /// Resets all per-stream state for a new recording format. At 48000 Hz, if one sample lasts
        /// 1/48 ms, the slow window holds 96000 samples and the fast one 9600.
        /// </summary>
        private void OnRecordingStart(WaveFormat waveFormat)
        {
            this.slowRollingMinMaxDb = new RollingMinMax(ConvertDurationToSampleCount(SlowRollingMinMaxDuration.TotalMilliseconds, waveFormat));
            this.fastRollingMinMaxDb = new RollingMinMax(ConvertDurationToSampleCount(FastRollingMinMaxDuration.TotalMilliseconds, waveFormat));
            this.bandPassFilter = new BandPassFilter(waveFormat.SampleRate);

            // Channel availability is posted to the UI thread because the view model method is
            // meant to be called from the UI.
            PropertyChangedBase.BeginInvokeOnUI(() =>
            {
                this.VM.AudioLevelVM.SetChannelAvailability_CallFromUI(waveFormat.Channels > 0, waveFormat.Channels > 1);
            }, DispatcherPriority.Background);

            // Nulling the rings makes the first sample allocate them at the size for the current
            // length.
            this.rawTriggerSignalBuffer = null;
            this.triggerSignalBuffer = null;
            // For example, 3 ms at 1/48 ms per sample gives index 144.
            this.triggerSampleIndex = ConvertDurationToSampleCount(PreTriggerDurationMS, waveFormat);
            this.numTriggerSignalSamplesToSuppress = 0;
        }


        /// <summary>
        /// Each sample of the chosen channel is filtered, fed to both rolling windows and pushed
        /// into both rings. Once the ring is full, each new sample shifts the contents by one, so a
        /// crossing is caught as it reaches triggerSampleIndex from the front. The level plot is
        /// updated once per buffer at the end.
        /// </summary>
        private void OnDataAvailable(DateTime utcNow, WaveFormat waveFormat, WaveInEventArgs e)
        {
            // Buffers that arrive while recording is not allowed are dropped without touching
            // filter, window or ring state.
            if (!this.VM.CanRecord)
            {
                return;
            }

            var useLeftChannel = this.VM.AudioLevelVM.UseLeftChannel;
            // The right channel is selected but the stream is mono, so there is nothing to
            // analyse.
            if (!useLeftChannel && waveFormat.Channels <= 1)
            {
                return;
            }

            // The length is read once per buffer so every sample in the buffer uses the same
            // value.
            var lengthCM = this.VM.LumberSampleVM.LastLengthCM_ThreadSafe;
            var waveBufferTriggerChannel = useLeftChannel ? Channel.Left : Channel.Right;
            var waveBufferTriggerSamples = WaveBufferToSamples(e.Buffer, e.BytesRecorded, waveFormat, waveBufferTriggerChannel);
            var hasChannelImpulse = false;
            // The slider value is also read once per buffer, so a slider change takes effect from
            // the next buffer.
            var sliderValueTrigger = this.VM.AudioLevelVM.LastSliderValueDb_ThreadSafe;
            foreach (var waveBufferTriggerSample in waveBufferTriggerSamples)
            {
                // Set when any raw sample in the buffer is above -0.1 dB, and passed to the level
                // plot.
                hasChannelImpulse |= (ToVolumeDb(waveBufferTriggerSample) > -0.1);

                var triggerSignalSample = this.bandPassFilter.Transform(waveBufferTriggerSample);
                var triggerSignalSampleDb = ToVolumeDb(triggerSignalSample);
                this.slowRollingMinMaxDb.Add(triggerSignalSampleDb);
                this.fastRollingMinMaxDb.Add(triggerSignalSampleDb);
                // A null or smaller length becomes 50: null gives 50, 30 gives 50, 120 stays 120.
                // The ring duration is 0.847 times this value, so 120 gives 101.64, which is
                // passed as milliseconds.
                var clampedLengthCM = Math.Max(50, lengthCM ?? 50);
                var triggerSignalBufferDurationCM = 0.847 * clampedLengthCM;
                // Called for every sample. A length change reallocates both rings empty, so
                // detection waits until the new ring fills again.
                EnsureTriggerSignalBufferSize(triggerSignalBufferDurationCM, waveFormat);
                this.rawTriggerSignalBuffer.PushBack(waveBufferTriggerSample);
                this.triggerSignalBuffer.PushBack(triggerSignalSample);

                // No trigger is tested until the ring is full, so each captured signal spans the
                // whole ring.
                if (this.triggerSignalBuffer.IsFull)
                {
                    if (this.numTriggerSignalSamplesToSuppress > 0)
                    {
                        this.numTriggerSignalSamplesToSuppress--;
                    }
                    else if (AudioLevelView.DoesSampleExceedTrigger(this.triggerSignalBuffer[this.triggerSampleIndex], sliderValueTrigger) && !(sliderValueTrigger >= 0))
                    {
                        // The following samples are skipped for the configured duration, so the
                        // same crossing is not detected again while it shifts toward the front of
                        // the ring.
                        this.numTriggerSignalSamplesToSuppress = ConvertDurationToSampleCount(AppSettings.Current.TriggerSuppressionDurationMS, waveFormat);

                        // Defaults to true when the view model chain is null, so in that case only
                        // a missing length limits the update to the trigger plot.
                        var isMicListening = this.VM?.AudioLevelVM?.IsMicrophoneListening ?? true;
                        // The arrays are taken here, at trigger time, while the rings keep filling
                        // as later samples arrive.
                        var rawSignalSamples = this.rawTriggerSignalBuffer.ToArray();
                        var signalBuffer = this.triggerSignalBuffer.ToArray();
                        // Full processing needs a listening microphone and a known length;
                        // otherwise only the trigger plot is refreshed.
                        if (isMicListening && lengthCM.HasValue)
                        {
                            PropertyChangedBase.BeginInvokeOnUI(() =>
                            {
                                CopySettingsAndUpdatePlots_CallFromUI(lengthCM.Value, clampedLengthCM, rawSignalSamples, signalBuffer, waveFormat);
                            }, DispatcherPriority.Background);
                        }
                        else
                        {
                            PropertyChangedBase.BeginInvokeOnUI(() =>
                            {
                                try
                                {
                                    this.recordTabView.audioLevelView.SetTriggerSignalPlot_CallFromUI(signalBuffer, waveFormat.SampleRate);
                                }
                                catch (Exception ex2)
                                {
                                    HandleException(ex2);
                                }
                            }, DispatcherPriority.Background);
                        }
                    }
                }
            }

            // Each value is NaN until its window has filled, for example during the first 2000 ms
            // of a recording for the slow window.
            var minVolumeDb = this.slowRollingMinMaxDb.IsFull ? this.slowRollingMinMaxDb.Max : double.NaN;
            var maxVolumeDb = this.fastRollingMinMaxDb.IsFull ? this.fastRollingMinMaxDb.Max : double.NaN;
            recordTabView.audioLevelView.ScheduleVolumePlotUpdate(utcNow, minVolumeDb, maxVolumeDb, hasChannelImpulse);
        }


        /// <summary>
        /// Runs on the UI thread. It fills a measurement clone of the app settings from the current
        /// lumber sample inputs, then starts the asynchronous trigger and FFT plotting with both
        /// sample arrays.
        /// </summary>
        private void CopySettingsAndUpdatePlots_CallFromUI(
            double lengthCM,
            double clampedLengthCM,
            float[] rawSignalSamples,
            float[] signalBuffer,
            WaveFormat waveFormat)
        {
            try
            {
                var vm = VM;
                if (vm == null) return;

                var settings = AppSettings.Current.CloneForMeasurement();
                settings.IsConiferous = vm.LumberSampleVM.IsConiferous;
                // The settings keep the unclamped length while the plot gets the clamped one, so a
                // 30 cm sample is stored as 30 but plotted with 50.
                settings.LengthCM = lengthCM;
                settings.WidthCM = vm.LumberSampleVM.Width?.Centimeters;
                settings.HeightCM = vm.LumberSampleVM.Height?.Centimeters;
                settings.MoistureContent_CurrentPercentage = vm.LumberSampleVM.CurrentMoistureContentPercentage;
                settings.MoistureContent_ServicePercentage = vm.LumberSampleVM.ServiceMoistureContentPercentage;
                settings.CKDR = vm.LumberSampleVM.CKDR;
                var length = Length.FromCentimeters(clampedLengthCM);
                recordTabView.audioLevelView.BeginSetTriggerAndFftPlotsAsync(
                    length, signalBuffer, waveFormat, rawSignalSamples, waveFormat.SampleRate, settings);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        private static int ConvertDurationToSampleCount(double durationMS, WaveFormat waveFormat)
        {
            // Rounding up makes the count cover at least the requested duration: 3 ms at 1/44.1 ms
            // per sample is 132.3, which gives 133.
            return (int)Math.Ceiling(durationMS / AudioBuffer.SingleSampleDurationMS(waveFormat));
        }


        private void EnsureTriggerSignalBufferSize(double minDurationMS, WaveFormat waveFormat)
        {
            var requiredSampleCount = ConvertDurationToSampleCount(minDurationMS, waveFormat);
            // Only the filtered ring's capacity is compared, relying on both rings being created
            // together. On a mismatch both are replaced with empty rings.
            if ((this.triggerSignalBuffer?.Capacity ?? 0) != requiredSampleCount)
            {
                this.rawTriggerSignalBuffer = new CircularBuffer<float>(requiredSampleCount);
                this.triggerSignalBuffer = new CircularBuffer<float>(requiredSampleCount);
            }
        }


        private static void InitFLog()
        {
            FLog.MaxLogFileCount = 60;
            // Log files go to a logs folder under the settings directory.
            FLog.DirPath = Path.GetFullPath(Path.Combine(Model.AppSettings.SettingsDirPath, "logs"));
            FLog.FileNamePrefix = "plglog_";
            FLog.ExceptionFormatter = ex => PlgErrorReport.Print(ex);
            FLog.LogFileOpened += (filePath, timestamp) =>
            {
                // A one-character format string is parsed as a standard format, and K is not one.
                // A space is prepended and then trimmed off so the custom offset specifier yields,
                // for example, +02:00.
                var utcOffset = DateTime.Now.ToString(" K", CultureInfo.InvariantCulture).Trim();
                FLog.Debug($"Log file opened. App version: {AppSettings.CurrentAppVersion}. UTC offset: {utcOffset}");
            };
            FLog.CompressCsvFiles();
            // Errors the utility library would otherwise swallow are written to the debug log.
            ZennorioUtils.SilentErrorLog += t => FLog.Debug($"[{t.Item1}] {t.Item2}", t.Item3, t.Item4, t.Item5, t.Item6);
        }


        /// <summary>
        /// Logs with the caller's file, member and line, which the compiler attributes fill in,
        /// then opens the error report window owned by Instance. Instance may be null before load
        /// or after close. If this fails, the second exception is only logged.
        /// </summary>
        internal static void HandleException(
            Exception ex,
            Action<PlgErrorReport> onReportCreated = null,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            try
            {
                lock (exceptionHandlerLock)
                {
                    FLog.Error("Unhandled exception!", ex, file, member, line);
                    PlgErrorReport.BeginHandleUsingErrorReportWindow(Instance, ex, onReportCreated, file, member, line);
                }
            }
            catch (Exception ex2)
            {
                FLog.Error("Unhandled exception handler failed!", ex2, file, member, line);
            }
        }


        private static void RegisterUnhandledExceptionHandlers()
        {
            // Covers exceptions from any thread, from the WPF dispatcher, and from tasks whose
            // exceptions were never observed.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }


        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is not guaranteed to be an Exception; other objects are ignored.
                if (e.ExceptionObject is Exception ex)
                {
                    HandleException(ex);
                }
            }
            catch (Exception ex2)
            {
                FLog.Error("Failed to handle AppDomain.CurrentDomain.UnhandledException!", ex2);
            }
        }


        private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                if (e.Exception != null)
                {
                    HandleException(e.Exception);
                }

                // Marking the exception handled keeps the application running after the report.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to handle Application.Current.DispatcherUnhandledException!", ex);
            }
        }


        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (e.Exception != null)
                {
                    HandleException(e.Exception);
                }

                // Marking the exception observed stops the runtime from escalating it as
                // unobserved.
                e.SetObserved();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to handle TaskScheduler.UnobservedTaskException!", ex);
            }
        }


        /// <summary>
        /// Shows the update window when the metadata reports a newer version, or an older one with
        /// a downgrade offered. Returns false only when an installer was downloaded and started.
        /// checkInternet ends false when the metadata, the changelog or the update window indicates
        /// missing internet access. An unknown update result throws and is reported by
        /// Window_Loaded's catch.
        /// </summary>
        private bool ShowUpdater(out bool checkInternet)
        {
            Changelog changelog = default;
            var currentVersion = AppSettings.CurrentAppVersion;
            checkInternet = true;
            var integration = new UpdaterIntegration();
            var dirPath = AppSettings.SettingsDirPath;
            var clientInfoDict = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(currentVersion, dirPath);
            var latestInfo = LatestAppInstaller.DownloadLatestInfo(
                LatestAppInstaller.MetadataFileUrl.GetPortableLumberGrader(clientInfoDict),
                clientInfoDict,
                integration,
                dirPath,
                null);
            // Computed before the null check, with a false default, so the skip message below can
            // print it.
            var offerDowngrade = latestInfo?.OfferDowngrade(currentVersion) ?? false;
            if (latestInfo == null)
            {
                checkInternet = false;
            }
            else if (latestInfo.Version == currentVersion)
            {
                FLog.Debug($"No new update found. (version: {currentVersion})");
            }
            else if ((latestInfo.Version > currentVersion) || ((latestInfo.Version < currentVersion) && offerDowngrade))
            {
                // A failed changelog download still shows the updater, with the changelog left at
                // its default.
                if (!Changelog.TryDownloadFrom("https://files.example/portablelumbergrader/changelog.csv", integration, ref changelog))
                {
                    checkInternet = false;
                }

                var result = UpdaterWindow.ShowUpdateDownloader(
                    latestInfo, Path.Combine(dirPath, "download"), integration, changelog, currentVersion, dirPath, this);
                switch (result)
                {
                    case UpdateResult.InternetAccessRequired:
                        checkInternet = false;
                        break;

                    case UpdateResult.Cancelled:
                        FLog.Debug("The user cancelled the update process.");
                        break;

                    case UpdateResult.Downloaded:
                        FLog.Debug("A new installer was downloaded and started. Exiting...");
                        return false;

                    default:
                        throw new NotImplementedException($"Unknown update result: {result}!");
                }
            }
            else
            {
                FLog.Debug($"Update skipped (current version: {currentVersion}; online version: {latestInfo?.Version}; offer downgrade: {offerDowngrade})");
            }

            return true;
        }


        /// <summary>
        /// DPI is read from the composition target's device transform: at 150% scaling M11 is 1.5,
        /// which gives 144. A visual not yet in a presentation source falls back to the main
        /// window, and the main window falls back to 96, so the recursion stops after one step.
        /// </summary>
        internal static (double dpiX, double dpiY) GetCurrentDpi(Visual visual = null)
        {
            const double defaultDpi = 96;

            var visualOrInstance = visual ?? Instance;
            if (visualOrInstance == null)
            {
                return (defaultDpi, defaultDpi);
            }

            var source = PresentationSource.FromVisual(visualOrInstance);
            if (source == null)
            {
                if (visual == null || ReferenceEquals(visual, Instance))
                {
                    return (defaultDpi, defaultDpi);
                }
                else
                {
                    return GetCurrentDpi(Instance);
                }
            }

            var dpiX = defaultDpi * source.CompositionTarget.TransformToDevice.M11;
            var dpiY = defaultDpi * source.CompositionTarget.TransformToDevice.M22;
            return (dpiX, dpiY);
        }


        internal static double GetScottPlotScaleFactor(Visual visual = null)
        {
            // Only the horizontal DPI is used: 144 gives a factor of 1.5.
            return GetCurrentDpi(visual).dpiX / 96.0;
        }


        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectionChanged is a routed event that also bubbles up from lists and combo
                // boxes inside the tabs. Only events whose source is a TabControl are handled.
                if (!(e.Source is TabControl))
                {
                    return;
                }

                VM.IsRecordTabSelected = recordTabItem.IsSelected;
                VM.ResultsVM.AreStorageControlsVisible = recordTabItem.IsSelected;

                // Opening the view tab with nothing selected selects the first measurement, or
                // leaves null when the table is empty.
                if (viewTabItem.IsSelected && (VM.MeasurementsTableVM.SelectedMeasurement == null))
                {
                    VM.MeasurementsTableVM.SelectedMeasurement = VM.MeasurementsTableVM.Measurements.FirstOrDefault();
                }

                if (recordTabItem.IsSelected)
                {
                    // Posted at background priority so the refresh runs after higher-priority
                    // queued work from the tab switch.
                    PropertyChangedBase.BeginInvokeOnUI(() =>
                    {
                        VM.AudioLevelVM.RaiseLastFftResultChanged();
                    }, DispatcherPriority.Background);
                }

                if (recordTabItem.IsSelected)
                {
                    VM.LumberSampleVM.UpdateDimensionTextBoxContentAndValidation();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        /// <summary>
        /// Rebuilds the recent-project entries each time the File menu opens, reusing existing menu
        /// items.
        /// </summary>
        private void FileMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                var filePaths = AppSettings.Current.RecentProjectFilePaths;
                var menuItems = EnsureRecentProjectMenuItemCount(filePaths?.Length ?? 0);
                for (int i = 0; (i < menuItems.Length); i++)
                {
                    var menuItem = menuItems[i];
                    var filePath = filePaths[i];
                    menuItem.Tag = filePath;
                    // WPF treats an underscore as an access-key marker, so underscores are
                    // doubled. my_board.fplg then shows as "1: my_board.fplg" instead of
                    // underlining the b.
                    menuItem.Header = FormattableString.Invariant($"{i + 1}: {Path.GetFileName(filePath)}").Replace("_", "__");
                    // Removing the handler before adding it keeps a reused item at one handler,
                    // however often the menu opens.
                    menuItem.Click -= RecentMenuItem_Click;
                    menuItem.Click += RecentMenuItem_Click;
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        private void RecentMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menuItem = (MenuItem)sender;
                // The Tag holds the full path set when the menu was last opened.
                VM.OpenProjectFile_CallFromUI((string)menuItem.Tag);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }


        /// <summary>
        /// Keeps exactly count items between recentProjectsSeparator and the next separator, and
        /// returns them in menu order. With the start separator at 3 and the next one at 6 there
        /// are 2 items: count 4 inserts 2 items at index 4, and count 1 removes index 4 once.
        /// </summary>
        private MenuItem[] EnsureRecentProjectMenuItemCount(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var startSeparatorIndex = this.fileMenu.Items.IndexOf(recentProjectsSeparator);
            var endSeparatorIndex = Enumerable.Range(startSeparatorIndex + 1, this.fileMenu.Items.Count - (startSeparatorIndex + 1)).FirstOrDefault(idx => this.fileMenu.Items[idx] is Separator);
            var numMenuItems = endSeparatorIndex - startSeparatorIndex - 1;
            if (count < numMenuItems)
            {
                var numberOfItemsToRemove = numMenuItems - count;
                Enumerable.Range(0, numberOfItemsToRemove).ToList().ForEach(_ =>
                {
                    fileMenu.Items.RemoveAt(startSeparatorIndex + 1);
                });
            }
            else if (count > numMenuItems)
            {
                var numberOfItemsToAdd = count - numMenuItems;
                Enumerable.Range(0, numberOfItemsToAdd).ToList().ForEach(_ =>
                {
                    fileMenu.Items.Insert(startSeparatorIndex + 1, new MenuItem());
                });
            }
            // The separator is hidden when there are no recent projects.
            this.recentProjectsSeparator.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;

            return Enumerable.Range(startSeparatorIndex + 1, count).Select(idx => (MenuItem)fileMenu.Items[idx]).ToArray();
        }


        private void Window_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }

                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped path ending in .fplg is opened; the comparison is
                // case-sensitive, and other files are ignored.
                var filePath = files?.FirstOrDefault(f => f.EndsWith(".fplg"));
                if (!string.IsNullOrEmpty(filePath))
                {
                    VM.OpenProjectFile_CallFromUI(filePath);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
    }
}
