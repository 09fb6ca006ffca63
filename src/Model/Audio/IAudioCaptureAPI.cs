using NAudio.Wave;
using System;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// Records from one device at a time. The callbacks name the API instance that raised them.
    /// </summary>
    internal interface IAudioCaptureAPI
    {
        /// <summary>
        /// Starts recording. The format is set before any data arrives. onData gets every
        /// captured buffer on the capture thread; onStopped is called once when the recording
        /// ends, with the exception if capture failed and null after StopRecording. If this throws,
        /// no callback follows.
        /// </summary>
        void StartRecording(IAudioCaptureDevice device, out WaveFormat waveFormat,
            Action<IAudioCaptureAPI, WaveInEventArgs> onData, Action<IAudioCaptureAPI, Exception> onStopped);

        /// <summary>
        /// Requests the current recording to stop; onStopped reports when it has. Does nothing when
        /// not recording.
        /// </summary>
        void StopRecording();
    }
}
