using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// Plays the embedded announcement clips (Sounds/&lt;name&gt;.wav) one after another through
    /// WinMM. The output device is only opened when a clip plays, so building the manager on a
    /// machine without a sound card does not fail. Playback failures go to SoundPlaybackError
    /// instead of the caller.
    /// </summary>
    internal sealed class SoundPlaybackManager : IDisposable
    {
        private const string ResourcePrefix = "PortableLumberGrader.Sounds.";

        private readonly object syncLock = new object();
        private readonly Queue<string> pendingSounds = new Queue<string>();
        private WaveOutEvent currentOutput;
        private WaveFileReader currentReader;
        private Stream currentStream;
        private bool isDisposed;

        internal SoundPlaybackManager()
        {
            IsMuted = AppSettings.Current.MuteSoundPlayback;
        }

        /// <summary>
        /// While muted, requests to play are ignored; setting it does not stop a playing clip.
        /// </summary>
        internal bool IsMuted { get; set; }

        internal ThreadSafeRef<Action<Exception>> SoundPlaybackError { get; } = new ThreadSafeRef<Action<Exception>>();

        /// <summary>
        /// With stopCurrentSound the playing clip is stopped and queued ones are dropped first;
        /// otherwise the clip waits for those before it.
        /// </summary>
        internal void PlaySound(string name, bool stopCurrentSound)
        {
            if (IsMuted)
            {
                return;
            }

            lock (this.syncLock)
            {
                if (stopCurrentSound)
                {
                    StopAll_Locked();
                }
                this.pendingSounds.Enqueue(name);
            }
            PlayNext();
        }

        internal void PlaySoundAfterCurrent(string name)
        {
            PlaySound(name, false);
        }

        internal void StopAllSound()
        {
            lock (this.syncLock)
            {
                StopAll_Locked();
            }
        }

        public void Dispose()
        {
            lock (this.syncLock)
            {
                if (this.isDisposed)
                {
                    return;
                }
                this.isDisposed = true;
                this.pendingSounds.Clear();
                ReleaseCurrent_Locked();
            }
        }

        /// <summary>
        /// The stopped clip is released in OnPlaybackStopped; until then it stays current, so a
        /// clip queued meanwhile starts only after the device has been freed.
        /// </summary>
        private void StopAll_Locked()
        {
            this.pendingSounds.Clear();
            try
            {
                this.currentOutput?.Stop();
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Starts the next queued clip unless one is playing. A clip that cannot be started is
        /// reported and skipped.
        /// </summary>
        private void PlayNext()
        {
            while (true)
            {
                Exception error;
                lock (this.syncLock)
                {
                    if (this.isDisposed || this.currentOutput != null || this.pendingSounds.Count == 0)
                    {
                        return;
                    }
                    error = TryStart_Locked(this.pendingSounds.Dequeue());
                }

                if (error == null)
                {
                    return;
                }
                ReportError(error);
            }
        }

        private Exception TryStart_Locked(string name)
        {
            Stream stream = null;
            WaveFileReader reader = null;
            WaveOutEvent output = null;
            try
            {
                var resourceName = ResourcePrefix + name + ".wav";
                stream = typeof(SoundPlaybackManager).Assembly.GetManifestResourceStream(resourceName)
                    ?? throw new FileNotFoundException($"Sound not found: \"{resourceName}\"!");
                reader = new WaveFileReader(stream);
                output = new WaveOutEvent();
                output.PlaybackStopped += OnPlaybackStopped;
                output.Init(reader);
                output.Play();

                this.currentOutput = output;
                this.currentReader = reader;
                this.currentStream = stream;
                return null;
            }
            catch (Exception ex)
            {
                output?.Dispose();
                reader?.Dispose();
                stream?.Dispose();
                return ex;
            }
        }

        /// <summary>
        /// Raised once per clip, when it ends or was stopped (on the creating thread's
        /// synchronization context if it had one, else on the playback thread).
        /// </summary>
        private void OnPlaybackStopped(object sender, StoppedEventArgs e)
        {
            lock (this.syncLock)
            {
                // After Dispose, or for an output already released, there is nothing to do.
                if (this.isDisposed || sender != this.currentOutput)
                {
                    return;
                }
                ReleaseCurrent_Locked();
            }

            if (e.Exception != null)
            {
                ReportError(e.Exception);
            }
            PlayNext();
        }

        private void ReleaseCurrent_Locked()
        {
            this.currentOutput?.Dispose();
            this.currentReader?.Dispose();
            this.currentStream?.Dispose();
            this.currentOutput = null;
            this.currentReader = null;
            this.currentStream = null;
        }

        private void ReportError(Exception exception)
        {
            SoundPlaybackError.Value?.Invoke(exception);
        }
    }
}
