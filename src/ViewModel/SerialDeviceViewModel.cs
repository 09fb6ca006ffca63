/*
 * Keeps a UI list of serial ports in step with the system (non-Bluetooth ports and outgoing
 * Bluetooth ones) and runs a reader thread on the selected port. One timer rescans ports every 2
 * seconds and marshals list updates to the UI thread. The open/close command moves
 * CurrentDeviceStatus through Stopped, Opening, Reading and Closing; reader callbacks finish each
 * move and update the status label. Read bytes go to the current project's queue while recording
 * and to SerialDataReadHandler. A second timer flushes that queue every 30 seconds and flags
 * silence of a second or more as no data.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Zennorio.Log;
using Zennorio.WPF.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.View;
using WpfUtils = Zennorio.WPF.Utils.WpfUtils;

namespace PortableLumberGrader.ViewModel {
	public class SerialDeviceViewModel : DeviceSelectionViewModelBase, WpfUtils.IWeakLanguageChangedHandler {

		/// <summary>
		/// The read-only wrapper exists before the first scan fills the list, and the first scan
		/// passes the saved port name so it can be preselected. Timers start only after this
		/// initial fill.
		/// </summary>
		public SerialDeviceViewModel(MainViewModel mainVM) {
			MainVM = mainVM ?? throw new ArgumentNullException(nameof(mainVM));
			Devices = new ReadOnlyObservableCollection<DeviceViewModel>(devices);
			var currentDevices = GetComPorts();
			UpdateCurrentAudioDevices_CallFromUI(currentDevices, AppSettings.Current.LastScalePortName);
			deviceSearchTimer = StartDeviceSearchTimer();
			noDataTimer = StartNoDataTimer();
			OpenClosePortCommand = new DelegateCommand(OpenClosePort);
			WpfUtils.Register(this);
		}

		private MainViewModel MainVM { get; }

		/// <summary>
		/// Invoked with this view model when the reader starts, when it stops, and on each no-data
		/// check while reading.
		/// </summary>
		internal ThreadSafeRef<Action<SerialDeviceViewModel>> ResetParser { get; } = new(null);
		internal ThreadSafeRef<Action<(SerialDeviceViewModel device, DateTime timestamp, ArraySegment<byte> data)>> SerialDataReadHandler { get; } = new(null);
		
		/// <summary>
		/// Both timers are disposed before the port stop is requested, and the delegates are
		/// cleared last.
		/// </summary>
		protected override void OnDispose() {
			base.OnDispose();
			ReleaseDeviceSearchTimer();
			ReleaseNoDataTimer();
			BeginReleaseCurrentSerialPort();
			SerialDataReadHandler.Value = null;
			ResetParser.Value = null;
		}

		/// <summary>
		/// The language event may arrive off the UI thread, so only the button text is re-raised
		/// through the dispatcher.
		/// </summary>
		public void OnLanguageChanged() => WpfUtils.TryBeginInvokeIfRequired(() => {
			RaisePropertyChanged(nameof(OpenCloseButtonText));
		}, DispatcherPriority.Background);



		#region Devices
		private readonly ObservableCollection<DeviceViewModel> devices = new();
		public ReadOnlyObservableCollection<DeviceViewModel> Devices { get; }
		private DeviceViewModel _selectedDevice;
		public DeviceViewModel SelectedDevice {
			get => _selectedDevice;
			// A non-null choice is saved as the last scale port. Choosing any device while the
			// label shows Error sets it back to Disabled.
			set {
				if(_selectedDevice == value)
					return;
				_selectedDevice = value;
				RaisePropertyChanged(nameof(SelectedDevice));
				if(value != null)
					AppSettings.Current.LastScalePortName = value.PortInfo.PortName;
				if(StatusLabelVM.CurrentStatus == StatusViewModel.StatusOption.Error)
					BeginSetStatusLabel_Disabled();
			}
		}
		
		/// <summary>
		/// A failed Bluetooth lookup is logged and the merge goes ahead with btInfos still null.
		/// </summary>
		private static Zennorio.Utils.SerialPortInfo[] GetComPorts() {
			var portInfos = Zennorio.Utils.SerialPortInfo.FindQuick();
			Zennorio.Utils.BluetoothSerialPortInfo[] btInfos = null;
			try {
				btInfos = Zennorio.Utils.BluetoothSerialPortInfo.FindPorts();
			} catch (Exception error) {
				FLog.Warn($"{nameof(Zennorio.Utils.BluetoothSerialPortInfo)}.{nameof(Zennorio.Utils.BluetoothSerialPortInfo.FindPorts)}() failed.", error);
			}
			var result = Zennorio.Utils.SerialPortInfo.Merge(portInfos, btInfos);
			return result;
		}
		/// <summary>
		/// Entries are only added or flagged, never removed, and they match by port name ignoring
		/// case. Example: the list holds COM3 and COM4 and a scan returns only COM3, so COM3 is
		/// refreshed and COM4 is marked disconnected. A null or empty scan flags every entry.
		/// </summary>
		private void UpdateCurrentAudioDevices_CallFromUI(Zennorio.Utils.SerialPortInfo[] newDevices, string portNameToSelectIfNoneSelected = null) {
			var newDevices2 = newDevices?
				.Where(sp => !sp.IsBluetoothPort || sp.IsBluetoothOutgoing.Value)
				.ToArray();
			if(newDevices2 == null || newDevices2.Length == 0) {
				devices.ToList().ForEach(d => d.IsDisconnected = true);
				return;
			}
			//Add new ones
			foreach(var newPort in newDevices2) {
				var vm = devices.FirstOrDefault(vm => vm.HasPortName(newPort));
				if(vm == null) {
					// Add new port
					devices.Add(new DeviceViewModel(this, in newPort));
				} else {
					// Already exists
					vm.PortInfo = newPort;
					vm.IsDisconnected = false;
				}
			}
			//Mark disconnected
			foreach(var device in devices) {
				// Casting to the nullable struct makes FirstOrDefault return null when nothing
				// matches, instead of a default SerialPortInfo.
				if(newDevices2.Select(p => (Zennorio.Utils.SerialPortInfo?)p).FirstOrDefault(p => device.HasPortName(p!.Value)) == null) {
					device.IsDisconnected = true;
				}
			}
			// Timer scans pass no name, so after startup an empty selection falls back to the
			// first entry.
			if(SelectedDevice == null) {
				if(devices.Any(d => d.HasPortName(portNameToSelectIfNoneSelected)))
					SelectedDevice = devices.First(d => d.HasPortName(portNameToSelectIfNoneSelected));
				else if(devices.Count > 0)
					SelectedDevice = devices[0];
			}
		}
		/// <summary>
		/// Losing the selected port while it is not stopped toggles it closed; its return opens it
		/// again from Stopped only if it was open when lost or stopped on an error, so a port the
		/// user closed stays closed and a working one stays open.
		/// </summary>
		private void OnDeviceConnectedStateChanged(DeviceViewModel device, bool oldIsDisconnected, bool newIsDisconnected) {
			var status = CurrentDeviceStatus;
			var isSelectedDevice = SelectedDevice == device;
			// If the status is Opening or Closing, OpenClosePort changes nothing, but the flag is
			// still set.
			if(isSelectedDevice && newIsDisconnected && status != DeviceStatus.Stopped) {
				OpenClosePort();
				// Set after the call because the close branch of OpenClosePort clears this flag.
				reopenOnReconnect = true;
			}
			if(isSelectedDevice && !newIsDisconnected && status == DeviceStatus.Stopped && reopenOnReconnect) {
				OpenClosePort();
			}
		}
		/// <summary>
		/// Written from the UI thread and from the reader's stop callback.
		/// </summary>
		private volatile bool reopenOnReconnect;
		#endregion

		#region Device Search Timer
		private static readonly TimeSpan DeviceSearchTimerInterval = TimeSpan.FromSeconds(2);
		private readonly Timer deviceSearchTimer;
		private Timer StartDeviceSearchTimer() => new(OnDeviceSearchTimerTick, null, DeviceSearchTimerInterval, DeviceSearchTimerInterval);
		/// <summary>
		/// Ports are enumerated on the timer thread. The list is updated on the UI thread, which
		/// checks IsDisposed again because disposal can happen in between.
		/// </summary>
		private void OnDeviceSearchTimerTick(object state) {
			if(IsDisposed)
				return;
			try {
				var newPorts = GetComPorts();
				BeginInvokeOnUI(() => {
					try {
						if(IsDisposed)
							return;
						UpdateCurrentAudioDevices_CallFromUI(newPorts);
					} catch (Exception error) {
						MainWindow.HandleException(error);
					}
				}, DispatcherPriority.Background);
			} catch (Exception error) {
				MainWindow.HandleException(error);
			}
		}
	
		private void ReleaseDeviceSearchTimer() {
			deviceSearchTimer.Dispose();
		}
		#endregion

		#region OpenCloseButtonVM

		public DelegateCommand OpenClosePortCommand { get; }

		/// <summary>
		/// The selection is locked while the port is open or changing state.
		/// </summary>
		public override bool CanChangeSelectedDevice => CurrentDeviceStatus == DeviceStatus.Stopped;

		public bool CanClickOpenCloseButton {
			get {
				var status = CurrentDeviceStatus;
				// The button is disabled only during Opening and Closing.
				var result = status != DeviceStatus.Opening && status != DeviceStatus.Closing;
				return result;
			}
		}

		protected override void OnCurrentDeviceStatusChanged(DeviceStatus oldStatus, DeviceStatus newStatus) {
			BeginInvokeIfRequired(() => {
				RaisePropertyChanged("OpenCloseButtonText");
				RaisePropertyChanged("CanClickOpenCloseButton");
			}, DispatcherPriority.Background);
			base.OnCurrentDeviceStatusChanged(oldStatus, newStatus);
		}
		public string OpenCloseButtonText {
			get {
				var status = CurrentDeviceStatus;
				// Stopped and Opening show Open. Every other status shows Close.
				if(status != DeviceStatus.Stopped && status != DeviceStatus.Opening)
					return Translations.Get("Close");
				else
					return Translations.Get("Open");
			}
		}

		/// <summary>
		/// The open branch is tried first and runs only when a device is selected and the
		/// Stopped-to-Opening change succeeds. Otherwise the close branch needs Reading.
		/// </summary>
		private void OpenClosePort() {
			var oldVm = SelectedDevice;
			// Open ?
			if(oldVm != null && ChangeDeviceStatus(DeviceStatus.Opening, DeviceStatus.Stopped)) {
				lock(readerLock) {
					// The reader is created and started under readerLock. The Started and Stopped
					// callbacks take the same lock, so they wait until the field is assigned.
					serialPortReader = new SerialPortReaderThread(oldVm.PortInfo.PortName, OnSerialPortReader_Started, OnSerialPortReader_BytesRead, OnSerialPortReader_Stopped, 9600);
					BeginSetStatusLabel_Opening();
					serialPortReader.Start();
				}
			}
			// Close ?
			else if(ChangeDeviceStatus(DeviceStatus.Closing, DeviceStatus.Reading)) {
				// A user close clears the flag, so the port stays closed when the device
				// reconnects.
				reopenOnReconnect = false;
				BeginSetStatusLabel_Closing();
				BeginReleaseCurrentSerialPort();
			}
		}
		/// <summary>
		/// This only asks the reader to stop. The field is cleared later in the Stopped callback.
		/// </summary>
		private void BeginReleaseCurrentSerialPort() {
			lock(readerLock) {
				if(serialPortReader == null)
					return;
				var reader = serialPortReader;
				reader.BeginStop();//optional
			}
		}
		private readonly object readerLock = new();
		private SerialPortReaderThread serialPortReader = null;
		
		private void OnSerialPortReader_Started(SerialPortReaderThread sender) {
			try {
				if(IsDisposed)
					return;
				lock(readerLock) {
					// Completes the Opening-to-Reading move that OpenClosePort began.
					ChangeDeviceStatus(DeviceStatus.Reading);
					BeginSetStatusLabel_Reading();
					ResetParser.Value?.Invoke(this);
				}
			} catch (Exception error) {
				MainWindow.HandleException(error);
			}
		}
		/// <summary>
		/// Empty reads are ignored. An ObjectDisposedException from a disposed project is
		/// swallowed, so reading goes on. Setting LastDataReceiveTime feeds the no-data check.
		/// </summary>
		private void OnSerialPortReader_BytesRead(SerialPortReaderThread sender, DateTime timestamp, byte[] buffer, int bytesRead) {
			try {
				if(IsDisposed)
					return;
				if(bytesRead <= 0)
					return;
				if(MainVM.CanRecord) {
					try {
						MainVM?.CurrentProject?.EnqueueSerialDataCopy(sender.PortName, buffer, 0, bytesRead, timestamp);
					} catch (ObjectDisposedException) {
						
					}
				}
				LastDataReceiveTime = timestamp;
				SerialDataReadHandler.Value?.Invoke((this, timestamp, new ArraySegment<byte>(buffer, 0, bytesRead)));
			} catch (Exception error) {
				MainWindow.HandleException(error);
			}
		}
		/// <summary>
		/// The reference is cleared under the lock before the status returns to Stopped, so a
		/// following open builds a fresh reader. A stop with an exception sets reopenOnReconnect,
		/// so a reconnect reopens the port.
		/// </summary>
		private void OnSerialPortReader_Stopped(SerialPortReaderThread sender, Exception exception) {
			try {
				if(IsDisposed)
					return;
				lock(readerLock) {
					serialPortReader?.BeginStop(); // optional
					serialPortReader = null;
				}
				ChangeDeviceStatus(DeviceStatus.Stopped);
				if(exception == null)
					BeginSetStatusLabel_Disabled();
				else {
					reopenOnReconnect = true;
					BeginSetStatusLabel_Error();
				}
				ResetParser.Value?.Invoke(this);
			} catch (Exception error) {
				MainWindow.HandleException(error);
			}
		}

		#endregion

		#region No Data Timer

		private static readonly TimeSpan NoDataTimerInterval = TimeSpan.FromSeconds(0.5);
		/// <summary>
		/// Checked every 0.5 s, so with a 1 s timeout the no-data state shows after roughly 1 to
		/// 1.5 s of silence.
		/// </summary>
		private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan SerialDataAppendInterval = TimeSpan.FromSeconds(30);

		private readonly Timer noDataTimer;
		private Timer StartNoDataTimer() => new(OnNoDataTimerTick, null, NoDataTimerInterval, NoDataTimerInterval);
		/// <summary>
		/// Flushing runs on the timer thread, and only while Reading. LastSerialDataAppendTime
		/// starts at zero ticks, so the first Reading tick flushes at once and later ticks flush
		/// every 30 s.
		/// </summary>
		private void OnNoDataTimerTick(object state) {
			try {
				if(IsDisposed)
					return;
				if(CurrentDeviceStatus != DeviceStatus.Reading)
					return;
				var now = DateTime.UtcNow;
				if(now - LastSerialDataAppendTime >= SerialDataAppendInterval) {
					try {
						MainVM.CurrentProject?.AppendEnqueuedSerialDataToDatabase(false);
					} catch (ObjectDisposedException) {
						
					}
					LastSerialDataAppendTime = now;
				}
				BeginInvokeOnUI(() => {
					try {
						if(IsDisposed)
							return;
						if(CurrentDeviceStatus != DeviceStatus.Reading)
							return;
						// now was captured on the timer thread. Example: last data at 10.0 s and a
						// tick at 11.2 s give 1.2 s ≥ 1 s, so the label becomes NoData.
						if(now - LastDataReceiveTime >= NoDataTimeout) {
							BeginSetStatusLabel_NoData();
							// The parser reset is queued as its own Background dispatcher item.
							BeginInvokeIfRequired(() => {
								ResetParser.Value?.Invoke(this);
							}, DispatcherPriority.Background);
						} else
							BeginSetStatusLabel_Reading();
					} catch (Exception error) {
						MainWindow.HandleException(error);
					}
				}, DispatcherPriority.Background);
			} catch (Exception error) {
				MainWindow.HandleException(error);
			}
		}
		private void ReleaseNoDataTimer() {
			noDataTimer.Dispose();
		}

		/// <summary>
		/// DateTime is stored as UTC ticks in a long so Interlocked can read and write it
		/// atomically. CompareExchange with 0 and 0 serves as an atomic read, and zero means no
		/// data yet.
		/// </summary>
		private long _lastDataReceiveTime;
		private DateTime LastDataReceiveTime {
			get => new DateTime(Interlocked.CompareExchange(ref _lastDataReceiveTime, 0, 0), DateTimeKind.Utc);
			set => Interlocked.Exchange(ref _lastDataReceiveTime, value.ToUniversalTime().Ticks);
		}
		private long _lastSerialDataAppendTime;
		private DateTime LastSerialDataAppendTime {
			get => new DateTime(Interlocked.CompareExchange(ref _lastSerialDataAppendTime, 0, 0), DateTimeKind.Utc);
			set => Interlocked.Exchange(ref _lastSerialDataAppendTime, value.ToUniversalTime().Ticks);
		}
		#endregion


		/// <summary>
		/// One entry per port name, and the name never changes for the life of the entry.
		/// </summary>
		public class DeviceViewModel : PropertyChangedBase {
			private readonly SerialDeviceViewModel parent;
			internal DeviceViewModel(SerialDeviceViewModel parent, in Zennorio.Utils.SerialPortInfo info) {
				this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
				_portInfo = info;
			}
			private Zennorio.Utils.SerialPortInfo _portInfo;
			public Zennorio.Utils.SerialPortInfo PortInfo {
				get => _portInfo;
				// A value with a different port name throws. When the display name is unchanged
				// the stored info is kept, even if other fields differ.
				internal set {
					if(HasPortName(value) == false)
						throw new ArgumentException("Port name may not be changed!");
					if(string.Equals(_portInfo.DisplayName, value.DisplayName, StringComparison.Ordinal) == true)
						return;
					_portInfo = value;
					RaisePropertyChanged(nameof(DisplayName));
				}
			}
			internal bool HasPortName(string portName) => string.Equals(PortInfo.PortName, portName, StringComparison.OrdinalIgnoreCase);
			internal bool HasPortName(Zennorio.Utils.SerialPortInfo info) => HasPortName(info.PortName);
			
			private bool _isDisconnected;
			public bool IsDisconnected {
				get => _isDisconnected;
				// The parent is told about the change before the property-change events fire, so
				// reopen or close logic runs first.
				set {
					if(_isDisconnected == value) return;
					var oldValue = _isDisconnected;
					_isDisconnected = value;
					parent.OnDeviceConnectedStateChanged(this, oldValue, value);
					RaisePropertyChanged(nameof(IsDisconnected));
					RaisePropertyChanged(nameof(DisplayName));
				}
			}
			public string DisplayName {
				get {
					var discon = IsDisconnected ? " [DISCONNECTED]" : string.Empty;
					return PortInfo.DisplayName + discon;
				}
			}
			public override string ToString() => DisplayName;
		}
	}
}
