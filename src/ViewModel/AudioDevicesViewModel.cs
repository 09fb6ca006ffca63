/*
 * Lists the audio capture devices, keeps that list in step with the system by polling, records
 * from the selected device and passes each captured buffer to registered handlers. StatusViewModel
 * holds a status level with its colours and translated text. Initialize_CallFromUI fills the list,
 * picks a selection and starts both timers. Any selection change runs ReopenCurrentDevice, which
 * moves through the Stopped, Opening, Reading and Closing statuses. The capture callbacks finish
 * each open or close, and a normal stop leads straight into the next open.
 */
#nullable enable

using Zennorio.Log;
using NAudio.Wave;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using PortableLumberGrader.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PortableLumberGrader.ViewModel
{
    public class AudioDevicesViewModel : DeviceSelectionViewModelBase
    {
        /// <summary>
        /// The device list is polled at this period for devices that were added, removed or
        /// reconnected.
        /// </summary>
        private static readonly TimeSpan DeviceSearchTimerInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan NoDataTimerInterval = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// Silence that counts as no data, measured from the last buffer received.
        /// </summary>
        private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(1);

        private readonly WasapiCaptureApi wasapiCaptureApi;
        private readonly ObservableCollection<DeviceViewModel> devices = new ObservableCollection<DeviceViewModel>();
        private DeviceViewModel? _selectedDevice;
        /// <summary>
        /// Set while a refreshed wrapper replaces the selected one for the same device ID, so that
        /// the SelectedDevice setter keeps the running capture instead of restarting it.
        /// </summary>
        private bool suppressReopenOnSelectionChange;

        // Calling Initialize_CallFromUI is required after construction.
        public AudioDevicesViewModel()
        {
            // The out parameter lets the static helper assign the readonly field; this only
            // compiles because the call sits inside the constructor.
            InitAudioApi(out wasapiCaptureApi);

            Devices = new ReadOnlyObservableCollection<DeviceViewModel>(devices);
            // Both timers are created disarmed and stay idle until Initialize_CallFromUI arms
            // them.
            deviceSearchTimer = CreateDeviceSearchTimer();
            noDataTimer = CreateNoDataTimer();
            ReopenSelectedDeviceCommand = new DelegateCommand(ReopenCurrentDevice);
        }

        /// <summary>
        /// Invoked once per open, with the wave format, when the first buffer arrives after a
        /// device starts; cleared in OnDispose.
        /// </summary>
        internal ThreadSafeRef<Action<WaveFormat>?> RecordingStartHandler { get; } = new ThreadSafeRef<Action<WaveFormat>?>(null);
        /// <summary>
        /// Invoked for every buffer with its UTC arrival time and the current wave format.
        /// </summary>
        internal ThreadSafeRef<Action<DateTime, WaveFormat, WaveInEventArgs>?> RawDataHandler { get; } = new ThreadSafeRef<Action<DateTime, WaveFormat, WaveInEventArgs>?>(null);

        /// <summary>
        /// Selecting a device during the first update runs the SelectedDevice setter, so capture
        /// starts here before the timers are armed. The saved device ID is used only on this first
        /// pass.
        /// </summary>
        internal void Initialize_CallFromUI()
        {
            var currentDevices = GetCurrentAudioDeviceVMs_CallFromUI();
            UpdateCurrentAudioDevices_CallFromUI(currentDevices, AppSettings.Current.LastAudioDeviceID);
            StartDeviceSearchTimer();
            StartNoDataTimer();
        }

        /// <summary>
        /// Recording is asked to stop first so the capture API is still alive when it winds down.
        /// The handlers are cleared last.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();

            BeginStopRecording();

            ReleaseDeviceSearchTimer();
            ReleaseNoDataTimer();

            ReleaseDevices();
            ReleaseAudioApi();

            RecordingStartHandler.Value = null;
            RawDataHandler.Value = null;
        }

        #region Audio API

        private static void InitAudioApi(out WasapiCaptureApi wasapi)
        {
            var audioApi = new WasapiCaptureApi(false);
            wasapi = audioApi;
        }

        private void ReleaseAudioApi()
        {
            wasapiCaptureApi.Dispose();
        }

        #endregion //*** Audio API ***

        public ReadOnlyObservableCollection<DeviceViewModel> Devices { get; }

        public DeviceViewModel? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // Reference comparison: a new wrapper for the same device still counts as a
                // change.
                if (_selectedDevice == value)
                    return;

                _selectedDevice = value;
                RaisePropertyChanged(nameof(SelectedDevice));

                if (!suppressReopenOnSelectionChange)
                    ReopenCurrentDevice();
            }
        }

        private void ReleaseDevices()
        {
            // The list copy lets each wrapper be disposed after the collection and the selection
            // no longer refer to it; each dispose also disposes that wrapper's capture device.
            InvokeIfRequired(() =>
            {
                try
                {
                    var localDevices = devices.ToList();
                    devices.Clear();
                    // This runs the setter, so if a device is reading it is asked to stop.
                    SelectedDevice = null;

                    localDevices.ForEach(d => d.Dispose());
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to release audio devices!", ex);
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds new wrappers on every call. The wrapper at the index GetCaptureDevices reports as
        /// default is flagged; with three devices and default index 1, only the second is flagged.
        /// </summary>
        private List<DeviceViewModel> GetCurrentAudioDeviceVMs_CallFromUI()
        {
            var result = new List<DeviceViewModel>();

            var devicesWithDefaultIndex = wasapiCaptureApi.GetCaptureDevices(out var defaultAudioDeviceIndex);
            for (int i = 0; i < devicesWithDefaultIndex.Length; i++)
                result.Add(new DeviceViewModel(this, device: devicesWithDefaultIndex[i], isDefaultDevice: (i == defaultAudioDeviceIndex)));

            return result;
        }

        /// <summary>
        /// Merges by device ID rather than replacing the list. Entries are never removed, so a
        /// device that vanishes stays listed with a disconnected flag and can be matched again when
        /// it returns.
        /// </summary>
        private void UpdateCurrentAudioDevices_CallFromUI(List<DeviceViewModel>? newDevices, string? idToSelectIfNoneSelected = null)
        {
            // An empty or null result marks every listed device disconnected and leaves the
            // selection unchanged.
            if (newDevices == null || newDevices.Count == 0)
            {
                devices.ToList().ForEach(d => d.IsDisconnected = true);
                return;
            }

            foreach (var newVm in newDevices)
            {
                var matchingIndex = IndexOfMatchingDevice(devices, newVm);
                if (matchingIndex == -1) //< List doesn't contain the device.
                {
                    devices.Add(newVm);
                    continue;
                }

                // A fresh wrapper already starts connected, so the setter returns early here
                // without raising anything.
                newVm.IsDisconnected = false;

                var oldVm = devices[matchingIndex];
                // If the replaced instance is the selected one, the list entry and the selection
                // are swapped together with reopening suppressed; any restart is left to the
                // connection check below.
                if (oldVm == SelectedDevice)
                {
                    suppressReopenOnSelectionChange = true;
                    try
                    {
                        devices[matchingIndex] = newVm;
                        SelectedDevice = newVm;
                    }
                    finally
                    {
                        suppressReopenOnSelectionChange = false;
                    }
                }
                else
                {
                    devices[matchingIndex] = newVm;
                }

                // Reconnect path: the old wrapper was flagged disconnected and the new one is
                // connected. For example, a selected microphone is unplugged, flagged by a later
                // poll, then plugged back in; the next poll reaches this call and reopens it.
                if (newVm.IsDisconnected != oldVm.IsDisconnected)
                {
                    OnDeviceConnectionStateChanges(newVm, oldVm.IsDisconnected, newVm.IsDisconnected);
                }

                // The old wrapper owns its device object, so disposing it releases that device.
                oldVm.Dispose(); //< Release old instance's device.
            }

            // See if there are disconnected devices not in the specified set.
            for (int i = 0; i < devices.Count; i++)
            {
                var vm = devices[i];
                // Setting the flag goes through the wrapper's setter, which notifies
                // OnDeviceConnectionStateChanges.
                if (IndexOfMatchingDevice(newDevices, vm) == -1)
                    vm.IsDisconnected = true;
            }

            // If no device is selected, select the first suitable device.
            if (SelectedDevice == null)
            {
                if (devices.Any(d => string.Equals(d.Device.ID, idToSelectIfNoneSelected, StringComparison.Ordinal)))
                {
                    SelectedDevice = devices.First(d => string.Equals(d.Device.ID, idToSelectIfNoneSelected, StringComparison.Ordinal));
                }
                else if (devices.Any(d => d.IsDefaultAudioDevice))
                {
                    SelectedDevice = devices.First(d => d.IsDefaultAudioDevice);
                }
                else if (devices.Count > 0)
                {
                    SelectedDevice = devices[0];
                }
            }
        }

        /// <summary>
        /// Only a selected device that becomes connected is reopened; a disconnect stops nothing
        /// here. The level display is cleared on every connection change.
        /// </summary>
        private void OnDeviceConnectionStateChanges(DeviceViewModel deviceVM, bool oldIsDisconnected, bool newIsDisconnected)
        {
            if (!newIsDisconnected && SelectedDevice == deviceVM)
                ReopenCurrentDevice();

            BeginInvokeIfRequired(() =>
            {
                try
                {
                    AudioLevelView_CallFromUI?.Clear__CallFromUI();
                }
                catch (Exception ex)
                {
                    MainWindow.HandleException(ex);
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Ordinal comparison of IDs; returns the first match or -1.
        /// </summary>
        private static int IndexOfMatchingDevice(IReadOnlyList<DeviceViewModel> list, DeviceViewModel vm)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].Device.ID, vm.Device.ID, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        #region Device search

        private readonly Timer deviceSearchTimer;

        private Timer CreateDeviceSearchTimer()
        {
            return new Timer(OnDeviceSearchTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void StartDeviceSearchTimer()
        {
            // Both the first delay and the period are set to the interval, so the first poll comes
            // two seconds after start.
            deviceSearchTimer.Change(DeviceSearchTimerInterval, DeviceSearchTimerInterval);
        }

        private void OnDeviceSearchTimerTick(object? state)
        {
            // Disposal can happen after this check but before the posted work runs, so the UI
            // callback checks again.
            if (IsDisposed)
                return;

            try
            {
                BeginInvokeOnUI(() =>
                {
                    try
                    {
                        if (IsDisposed)
                            return;

                        var currentDevices = GetCurrentAudioDeviceVMs_CallFromUI();
                        // Runs on the UI dispatcher because the bound collection is changed here.
                        // A null ID means polling never restores the saved device.
                        UpdateCurrentAudioDevices_CallFromUI(currentDevices, null);
                    }
                    catch (Exception ex)
                    {
                        MainWindow.HandleException(ex);
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void ReleaseDeviceSearchTimer()
        {
            deviceSearchTimer.Dispose();
        }

        #endregion

        #region Recording

        /// <summary>
        /// The capture callbacks compare their sender with this field and ignore events from a
        /// capture that is no longer current.
        /// </summary>
        private IAudioCaptureAPI? currentAPI;
        private WaveFormat? _currentWaveFormat;

        /// <summary>
        /// Stopping is only requested here; the status returns to Stopped in OnRecordingStopped.
        /// </summary>
        private void BeginStopRecording()
        {
            currentAPI?.StopRecording();
        }

        public DelegateCommand ReopenSelectedDeviceCommand { get; }

        /// <summary>
        /// While reading, the first call only closes the device. OnRecordingStopped then sets
        /// Stopped and calls this method again, and that second pass opens whatever is selected by
        /// then. If neither status change applies, as during Opening or Closing, nothing is
        /// started.
        /// </summary>
        private void ReopenCurrentDevice()
        {
            // Declared outside the try so the error message can name the device.
            DeviceViewModel? selectedVM = null;
            try
            {
                if (ChangeDeviceStatus(DeviceStatus.Closing, DeviceStatus.Reading))
                {
                    BeginSetStatusLabel_Closing();
                    BeginStopRecording();
                    return;
                }

                selectedVM = SelectedDevice;
                if (selectedVM == null)
                    return;

                if (ChangeDeviceStatus(DeviceStatus.Opening, DeviceStatus.Stopped))
                {
                    currentAPI = wasapiCaptureApi;
                    BeginSetStatusLabel_Opening();
                    // The out parameter fills the wave format before any buffer can be delivered,
                    // which the non-null assertions in OnDataAvailable rely on.
                    currentAPI.StartRecording(selectedVM.Device, out _currentWaveFormat, OnDataAvailable, OnRecordingStopped);
                }
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to start recording!", ex);
                IndicateAudioError();

                // The message box is posted to the UI dispatcher, so it can be shown whichever
                // thread reached this catch.
                BeginInvokeIfRequired(() =>
                {
                    var message = Translations.Get("AudioDeviceView", "recordingStartFailedMessage");
                    MessageBox.Show(MainWindow.Instance,
                        message + " (" + selectedVM?.DisplayName + "):" + Environment.NewLine + Environment.NewLine + ex.Message,
                        Translations.Get("Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Forces the status to Stopped whatever it was before; ReopenSelectedDeviceCommand runs
        /// the same reopen path again.
        /// </summary>
        private void IndicateAudioError()
        {
            ChangeDeviceStatus(DeviceStatus.Stopped, null);
            BeginSetStatusLabel_Error();
        }

        internal WaveFormat? CurrentWaveFormat => _currentWaveFormat;

        private void OnDataAvailable(IAudioCaptureAPI sender, WaveInEventArgs e)
        {
            try
            {
                // The timestamp is taken before any other work so handlers get the arrival time.
                var now = DateTime.UtcNow;

                if (sender != currentAPI)
                    return;

                // Only the first buffer after an open succeeds here. It shows the reading label,
                // saves the device ID so the next start selects it, and raises
                // RecordingStartHandler once.
                if (ChangeDeviceStatus(DeviceStatus.Reading, DeviceStatus.Opening))
                {
                    BeginSetStatusLabel_Reading();

                    var selectedVM = SelectedDevice;
                    if (selectedVM != null)
                    {
                        BeginInvokeIfRequired(() =>
                        {
                            AppSettings.Current.LastAudioDeviceID = selectedVM.Device.ID;
                        }, DispatcherPriority.Background);
                    }

                    RecordingStartHandler.Value?.Invoke(CurrentWaveFormat!);
                }

                // Written atomically because the no-data timer reads it from another callback.
                LastDataReceiveTime = now;
                RawDataHandler.Value?.Invoke(now, CurrentWaveFormat!, e);
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        /// <summary>
        /// Clears the capture state and returns to Stopped. A stop with an exception shows the
        /// error status and goes no further. A normal stop calls ReopenCurrentDevice, which
        /// completes the close-then-open cycle started by a selection change.
        /// </summary>
        private void OnRecordingStopped(IAudioCaptureAPI sender, Exception? exception)
        {
            try
            {
                if (sender != currentAPI)
                    return;

                currentAPI = null;
                _currentWaveFormat = null;
                BeginSetStatusLabel_Disabled();
                ChangeDeviceStatus(DeviceStatus.Stopped, null);

                if (exception != null)
                {
                    FLog.Error("Audio device stopped due to exception!", exception);
                    IndicateAudioError();
                }
                else
                {
                    ReopenCurrentDevice();
                }
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        #endregion

        #region No data detection

        private readonly Timer noDataTimer;
        /// <summary>
        /// The time is stored as UTC ticks in a long so Interlocked can read and write it as one
        /// atomic value.
        /// </summary>
        private long _lastDataReceiveTime;

        private Timer CreateNoDataTimer()
        {
            return new Timer(OnNoDataTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void StartNoDataTimer()
        {
            noDataTimer.Change(NoDataTimerInterval, NoDataTimerInterval);
        }

        private void OnNoDataTimerTick(object? state)
        {
            try
            {
                if (IsDisposed)
                    return;

                // Checked before posting to avoid queuing UI work while not reading, then checked
                // again on the UI thread in case the status changed in between.
                if (CurrentDeviceStatus != DeviceStatus.Reading)
                    return;

                BeginInvokeOnUI(() =>
                {
                    try
                    {
                        if (IsDisposed)
                            return;

                        if (CurrentDeviceStatus != DeviceStatus.Reading)
                            return;

                        // With a 0.5 s tick and a 1 s timeout, a gap in data is reported between 1
                        // s and about 1.5 s after the last buffer; data that resumes restores the
                        // reading label.
                        if (DateTime.UtcNow - LastDataReceiveTime >= NoDataTimeout)
                            BeginSetStatusLabel_NoData();
                        else
                            BeginSetStatusLabel_Reading();
                    }
                    catch (Exception ex)
                    {
                        MainWindow.HandleException(ex);
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void ReleaseNoDataTimer()
        {
            noDataTimer.Dispose();
        }

        private DateTime LastDataReceiveTime
        {
            // A compare-exchange of 0 with 0 never changes the field; it only returns the value
            // atomically.
            get => new DateTime(Interlocked.CompareExchange(ref _lastDataReceiveTime, 0L, 0L), DateTimeKind.Utc);
            set => Interlocked.Exchange(ref _lastDataReceiveTime, value.ToUniversalTime().Ticks);
        }

        #endregion

        /// <summary>
        /// Reports false during the Opening and Closing transitions, so the selection stays fixed
        /// until the capture callbacks settle the status.
        /// </summary>
        public override bool CanChangeSelectedDevice
        {
            get
            {
                var status = CurrentDeviceStatus;
                return status != DeviceStatus.Opening && status != DeviceStatus.Closing;
            }
        }

        /// <summary>
        /// The level display to clear on connection changes; it may be null.
        /// </summary>
        internal AudioLevelView? AudioLevelView_CallFromUI { get; set; }

        /// <summary>
        /// Wraps one capture device and owns it: disposing the wrapper disposes the device. The
        /// parent reference lets the connection flag report changes back.
        /// </summary>
        public class DeviceViewModel : DisposableBase.PropertyChangedBase
        {
            readonly AudioDevicesViewModel parent;
            bool _isDisconnected = false;

            internal DeviceViewModel(AudioDevicesViewModel parent, IAudioCaptureDevice device, bool isDefaultDevice)
            {
                this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
                Device = device ?? throw new ArgumentNullException(nameof(device));
                IsDefaultAudioDevice = isDefaultDevice;
            }

            protected override void OnDispose()
            {
                base.OnDispose();
                Device.Dispose();
            }

            internal IAudioCaptureDevice Device { get; }
            internal bool IsDefaultAudioDevice { get; }

            public bool IsDisconnected
            {
                get => _isDisconnected;
                set
                {
                    if (_isDisconnected == value)
                        return;

                    bool oldValue = _isDisconnected;
                    _isDisconnected = value;
                    // The parent is told before the change notifications go out, so a reconnect
                    // can start reopening first. DisplayName is raised as well because its suffix
                    // depends on the flag.
                    parent.OnDeviceConnectionStateChanges(this, oldValue, value);

                    RaisePropertyChanged(nameof(IsDisconnected));
                    RaisePropertyChanged(nameof(DisplayName));
                }
            }

            /// <summary>
            /// For example, a device named Mic shows as "Mic [DISCONNECTED]" while it is flagged.
            /// </summary>
            public string DisplayName => Device.DisplayName + (IsDisconnected ? " [DISCONNECTED]" : string.Empty);

            public override string ToString() => DisplayName;
        }
    }

    /// <summary>
    /// Keeps only a translation category and key, not the text itself, so a language change just
    /// needs the text property raised again. The constructor registers for language-change
    /// callbacks.
    /// </summary>
    public class StatusViewModel : PropertyChangedBase, Zennorio.WPF.Utils.WpfUtils.IWeakLanguageChangedHandler
    {
        public StatusViewModel()
        {
            Zennorio.WPF.Utils.WpfUtils.Register(this);
        }

        #region Status

        /// <summary>
        /// Compares with the current values off the UI thread to skip needless posts. CurrentStatus
        /// changes only when the posted call runs, so two quick identical calls can both post.
        /// </summary>
        internal void SetStatus_BeginInvokeIfRequired(string? category, string key, StatusOption option)
        {
            var currentTranslation = StatusTextTranslation;
            if (CurrentStatus != option ||
                !string.Equals(currentTranslation.category, category, StringComparison.Ordinal) ||
                !string.Equals(currentTranslation.key, key, StringComparison.Ordinal))
            {
                BeginInvokeIfRequired(() => SetStatus_CallFromUI(category, key, option), DispatcherPriority.Background);
            }
        }

        internal void SetStatus_BeginInvokeIfRequired(string key, StatusOption option)
        {
            SetStatus_BeginInvokeIfRequired(null, key, option);
        }

        internal void SetStatus_CallFromUI(string? category, string key, StatusOption option)
        {
            // NOTE: No locks are used to protect read/write atomicity, because
            // this is used only from the UI thread.

            CurrentStatus = option;
            var c = ToColors(option);
            StatusBackground = c.bg;
            StatusForeground = c.fg;
            StatusTextTranslation = new(category, key);
        }

        internal void SetStatus_CallFromUI(string key, StatusOption option)
        {
            SetStatus_CallFromUI(null, key, option);
        }

        public enum StatusOption
        {
            Disabled = 0,
            Error = 1,
            WarningError = 2,
            Warning = 3,
            OK = 4,
        }

        /// <summary>
        /// Stored as an int so Interlocked can read and write the enum value atomically.
        /// </summary>
        int _currentStatus;
        public StatusOption CurrentStatus
        {
            get => (StatusOption)Interlocked.CompareExchange(ref _currentStatus, 0, 0);
            set => Interlocked.Exchange(ref _currentStatus, (int)value);
        }

        /// <summary>
        /// Each defined option maps to a fixed pair; any other value cast to the enum, such as 7,
        /// throws.
        /// </summary>
        static (Brush bg, Brush fg) ToColors(StatusOption option)
        {
            switch (option)
            {
                case StatusOption.Disabled:
                    return (StatusColors.Disabled_Background, StatusColors.Disabled_Foreground);
                case StatusOption.Error:
                    return (StatusColors.Error_Background, StatusColors.Error_Foreground);
                case StatusOption.WarningError:
                    return (StatusColors.WarningError_Background, StatusColors.WarningError_Foreground);
                case StatusOption.Warning:
                    return (StatusColors.Warning_Background, StatusColors.Warning_Foreground);
                case StatusOption.OK:
                    return (StatusColors.OK_Background, StatusColors.OK_Foreground);
                default:
                    throw new Exception($"Unknown status: {option}");
            }
        }

        Brush _statusBackground = Brushes.Transparent;
        public Brush StatusBackground
        {
            // A compare-exchange of null with null only reads the reference atomically.
            get => Interlocked.CompareExchange(ref _statusBackground, null, null);
            private set
            {
                // Exchange returns the previous brush. The brushes are shared static instances, so
                // repeating a status matches by reference and raises nothing.
                if (Interlocked.Exchange(ref _statusBackground, value) == value)
                    return;
                RaisePropertyChanged(nameof(StatusBackground));
            }
        }

        Brush _statusForeground = Brushes.Transparent;
        public Brush StatusForeground
        {
            get => Interlocked.CompareExchange(ref _statusForeground, null, null);
            private set
            {
                if (Interlocked.Exchange(ref _statusForeground, value) == value)
                    return;
                RaisePropertyChanged(nameof(StatusForeground));
            }
        }

        /// <summary>
        /// Category and key live in a single tuple so both are swapped together. The setter raises
        /// StatusText only when either part differs by ordinal comparison.
        /// </summary>
        private (string? category, string? key) StatusTextTranslation
        {
            get
            {
                var result = Interlocked.CompareExchange(ref _statusText, null, null);
                return (result?.Item1, result?.Item2);
            }
            set
            {
                var result = Interlocked.Exchange(ref _statusText, Tuple.Create(value.category, value.key));
                if (string.Equals(result?.Item1, value.category, StringComparison.Ordinal) &&
                    string.Equals(result?.Item2, value.key, StringComparison.Ordinal))
                    return;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        Tuple<string?, string?>? _statusText;
        public string StatusText
        {
            get
            {
                var translation = StatusTextTranslation;
                // Resolved on every read, so the text follows the current language.
                return Translations.Get(translation.category, translation.key);
            }
        }

        public void OnLanguageChanged()
        {
            // Re-raising the property makes bindings read StatusText again and fetch the new
            // translation.
            BeginInvokeIfRequired(() => RaisePropertyChanged(nameof(StatusText)), DispatcherPriority.Background);
        }

        /// <summary>
        /// Fixed brush pairs, one background and one foreground per status option.
        /// </summary>
        private static class StatusColors
        {
            internal static readonly Brush Disabled_Background = SystemColors.ControlBrush;
            internal static readonly Brush Disabled_Foreground = Brushes.DimGray;
            internal static readonly Brush Error_Background = Brushes.LightSalmon;
            internal static readonly Brush Error_Foreground = Brushes.DarkRed;
            internal static readonly Brush WarningError_Background = new SolidColorBrush(Color.FromRgb(255, 210, 165));
            internal static readonly Brush WarningError_Foreground = new SolidColorBrush(Color.FromRgb(159, 60, 5));
            internal static readonly Brush Warning_Background = Brushes.Moccasin;
            internal static readonly Brush Warning_Foreground = Brushes.DarkGoldenrod;
            internal static readonly Brush OK_Background = Brushes.YellowGreen;
            internal static readonly Brush OK_Foreground = Brushes.DarkOliveGreen;
        }

        #endregion
    }
}
