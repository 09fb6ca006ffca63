using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Linq;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// Shared-mode WASAPI capture with NAudio. No device is touched until GetCaptureDevices or
    /// StartRecording is called, so this can be built on a machine without a sound card.
    /// </summary>
    internal sealed class WasapiCaptureApi : IAudioCaptureAPI, IDisposable
    {
        private readonly bool useEventSync;
        private MMDeviceEnumerator enumerator;
        private WasapiCapture capture;

        /// <param name="useEventSync">
        /// Passed to WasapiCapture: true waits for the driver's buffer event, false polls every
        /// half buffer.
        /// </param>
        internal WasapiCaptureApi(bool useEventSync)
        {
            this.useEventSync = useEventSync;
        }

        /// <summary>
        /// Lists the active capture endpoints. defaultIndex is the index of the system's default
        /// recording device, or -1 when there is none.
        /// </summary>
        internal IAudioCaptureDevice[] GetCaptureDevices(out int defaultIndex)
        {
            this.enumerator ??= new MMDeviceEnumerator();

            var devices = this.enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => (IAudioCaptureDevice)new Device(d))
                .ToArray();

            defaultIndex = -1;
            if (this.enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
            {
                using var defaultDevice = this.enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                var defaultId = defaultDevice.ID;
                defaultIndex = Array.FindIndex(devices, d => string.Equals(d.ID, defaultId, StringComparison.Ordinal));
            }

            return devices;
        }

        public void StartRecording(IAudioCaptureDevice device, out WaveFormat waveFormat,
            Action<IAudioCaptureAPI, WaveInEventArgs> onData, Action<IAudioCaptureAPI, Exception> onStopped)
        {
            var newCapture = new WasapiCapture(((Device)device).MMDevice, this.useEventSync);
            newCapture.DataAvailable += (sender, e) => onData(this, e);
            newCapture.RecordingStopped += (sender, e) =>
            {
                // The field is cleared before onStopped, so the callback can start a new
                // recording right away. Disposing here is safe: the capture thread has finished.
                if (this.capture == newCapture)
                {
                    this.capture = null;
                }
                newCapture.Dispose();
                onStopped(this, e.Exception);
            };

            // WasapiCapture gives the mix format as plain IEEE float or PCM. It is handed out
            // before capture starts, because the first buffer can arrive before this returns.
            waveFormat = newCapture.WaveFormat;
            this.capture = newCapture;
            try
            {
                newCapture.StartRecording();
            }
            catch
            {
                this.capture = null;
                newCapture.Dispose();
                throw;
            }
        }

        public void StopRecording()
        {
            this.capture?.StopRecording();
        }

        /// <summary>
        /// A running recording is only asked to stop; its onStopped still follows.
        /// </summary>
        public void Dispose()
        {
            StopRecording();
            this.enumerator?.Dispose();
            this.enumerator = null;
        }

        private sealed class Device : IAudioCaptureDevice
        {
            internal Device(MMDevice device)
            {
                MMDevice = device;
                ID = device.ID;
                DisplayName = device.FriendlyName;
            }

            internal MMDevice MMDevice { get; }

            public string ID { get; }

            public string DisplayName { get; }

            public void Dispose()
            {
                MMDevice.Dispose();
            }
        }
    }
}
