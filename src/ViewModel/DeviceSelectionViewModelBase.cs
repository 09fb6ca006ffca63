/*
 * Base for device-selection view models that tracks a device status in an atomically updated int
 * and shows it in a status label. Subclasses move the status with ChangeDeviceStatus, which passes
 * each real transition to OnCurrentDeviceStatusChanged. That method queues a Background-priority
 * refresh of CanChangeSelectedDevice and invokes the DeviceStatusChanged handler on the calling
 * thread. The constructor puts the label in the Disabled state.
 */
using System;
using System.Windows.Threading;
using static System.Math;
using static System.FormattableString;
using System.Threading;
using PortableLumberGrader.Model;

namespace PortableLumberGrader.ViewModel
{
    public abstract class DeviceSelectionViewModelBase : DisposableBase.PropertyChangedBase
    {
        public abstract bool CanChangeSelectedDevice { get; }
        public StatusViewModel StatusLabelVM { get; } = new StatusViewModel();
        internal ThreadSafeRef<Action<(DeviceStatus oldStatus, DeviceStatus newStatus)>> DeviceStatusChanged { get; } = 
            new ThreadSafeRef<Action<(DeviceStatus oldStatus, DeviceStatus newStatus)>>(null);

        protected DeviceSelectionViewModelBase()
        {
            BeginSetStatusLabel_Disabled();
        }

        internal void BeginSetStatusLabel_Disabled() =>
            StatusLabelVM.SetStatus_BeginInvokeIfRequired("DeviceStatus_Inactive", StatusViewModel.StatusOption.Disabled);

        internal void BeginSetStatusLabel_Opening() =>
            StatusLabelVM.SetStatus_BeginInvokeIfRequired("DeviceStatus_Connecting", StatusViewModel.StatusOption.Warning);

        internal void BeginSetStatusLabel_Closing() =>
            StatusLabelVM.SetStatus_BeginInvokeIfRequired("DeviceStatus_Closing", StatusViewModel.StatusOption.Warning);

        internal void BeginSetStatusLabel_Reading() =>
            StatusLabelVM.SetStatus_BeginInvokeIfRequired("DeviceStatus_Reading", StatusViewModel.StatusOption.OK);

        internal void BeginSetStatusLabel_NoData() =>
            StatusLabelVM.SetStatus_BeginInvokeIfRequired("DeviceStatus_NoData", StatusViewModel.StatusOption.Warning);

        internal void BeginSetStatusLabel_Error() =>
            StatusLabelVM.SetStatus_BeginInvokeIfRequired("Error", StatusViewModel.StatusOption.Error);

        protected virtual void OnCurrentDeviceStatusChanged(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            PropertyChangedBase.BeginInvokeIfRequired(() =>
            {
                RaisePropertyChanged(nameof(CanChangeSelectedDevice));
            }, DispatcherPriority.Background);

            DeviceStatusChanged.Value?.Invoke((oldStatus, newStatus));
        }

        /// <summary>
        /// Kept as an int so Interlocked can update it; the initial 0 is DeviceStatus.Stopped.
        /// </summary>
        private int _currentDeviceStatus;

        /// <summary>
        /// CompareExchange with 0 and 0 never changes the field, but it returns the current value
        /// atomically.
        /// </summary>
        internal DeviceStatus CurrentDeviceStatus => (DeviceStatus)Interlocked.CompareExchange(ref _currentDeviceStatus, 0, 0);
        /// <summary>
        /// With ifEquals null, the status is replaced unconditionally; otherwise it changes only if
        /// the current status equals ifEquals. The method returns true and raises the change only
        /// when the status really differs. For example, from Stopped, ChangeDeviceStatus(Opening,
        /// Stopped) returns true; a second identical call then sees Opening and returns false.
        /// </summary>
        protected bool ChangeDeviceStatus(DeviceStatus newStatus, DeviceStatus? ifEquals = default)
        {
            DeviceStatus oldStatus;
            if (ifEquals == null)
                oldStatus = (DeviceStatus)Interlocked.Exchange(ref _currentDeviceStatus, (int)newStatus);
            else
            {
                oldStatus = (DeviceStatus)Interlocked.CompareExchange(ref _currentDeviceStatus, (int)newStatus, (int)ifEquals);
                if (oldStatus != ifEquals)
                    return false;
            }

            if (oldStatus == newStatus)
                return false;

            OnCurrentDeviceStatusChanged(oldStatus, newStatus);
            return true;
        }

        protected internal enum DeviceStatus
        {
            Stopped,
            Opening,
            Reading,
            Closing,
        }
    }
}
