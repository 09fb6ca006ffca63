// Stand-in for the XDMessaging package (not served here): own code written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace XDMessaging.Entities.Broadcasters
{
    public sealed class Broadcasters
    {
        public IXDBroadcaster GetBroadcasterForMode(XDTransportMode mode) => new FileDropBroadcaster();
    }

    /// <summary>Writes each message as a file into the channel's folder (written aside, then renamed in).</summary>
    sealed class FileDropBroadcaster : IXDBroadcaster
    {
        public void SendToChannel(string channelName, string message)
        {
            if (string.IsNullOrEmpty(channelName))
                throw new ArgumentException("Invalid channel name!", nameof(channelName));
            var dir = FileDropFolder.ForChannel(channelName);
            Directory.CreateDirectory(dir);
            var name = DateTime.UtcNow.Ticks.ToString("D20") + "_" + Guid.NewGuid().ToString("N");
            var tempPath = Path.Combine(dir, name + ".tmp");
            File.WriteAllText(tempPath, channelName + "\n" + message, new UTF8Encoding(false));
            File.Move(tempPath, Path.Combine(dir, name + FileDropFolder.MessageExtension));
        }
    }

    static class FileDropFolder
    {
        internal const string MessageExtension = ".msg";

        /// <summary>Messages not picked up within this time are deleted unread, so a later start won't act on them.</summary>
        internal static readonly TimeSpan MaxMessageAge = TimeSpan.FromSeconds(60);

        internal static string ForChannel(string channelName)
        {
            // A hash of the exact name keeps channels apart that differ only in replaced characters.
            ulong hash = 14695981039346656037;
            foreach (var b in Encoding.UTF8.GetBytes(channelName))
                hash = (hash ^ b) * 1099511628211;
            var safeName = new string(channelName.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            return Path.Combine(Path.GetTempPath(), "XDMessaging_" + Environment.UserName, safeName + "_" + hash.ToString("x16"));
        }
    }
}

namespace XDMessaging.Entities.Listeners
{
    using XDMessaging.Entities.Broadcasters;

    public sealed class Listeners
    {
        public IXDListener GetListenerForMode(XDTransportMode mode) => new FileDropListener();
    }

    /// <summary>
    /// A background thread polls the registered channels' folders every 100 ms; each message file
    /// is claimed by renaming, read, deleted and raised through MessageReceived.
    /// </summary>
    sealed class FileDropListener : IXDListener
    {
        readonly object syncLock = new object();
        readonly HashSet<string> channels = new HashSet<string>(StringComparer.Ordinal);
        readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        readonly Thread thread;
        // HighPerformanceUI delivers on the thread that created the listener (the UI thread of a
        // WPF program); without a synchronization context, messages arrive on the polling thread.
        readonly SynchronizationContext context = SynchronizationContext.Current;

        public FileDropListener()
        {
            this.thread = new Thread(Poll) { IsBackground = true, Name = "XDMessaging listener" };
            this.thread.Start();
        }

        public event EventHandler<XDMessageEventArgs> MessageReceived;

        public void RegisterChannel(string channelName)
        {
            if (string.IsNullOrEmpty(channelName))
                throw new ArgumentException("Invalid channel name!", nameof(channelName));
            Directory.CreateDirectory(FileDropFolder.ForChannel(channelName));
            lock (this.syncLock)
                this.channels.Add(channelName);
        }

        public void Dispose()
        {
            this.stopEvent.Set();
            if (Thread.CurrentThread != this.thread)
                this.thread.Join();
        }

        void Poll()
        {
            while (!this.stopEvent.WaitOne(100))
            {
                string[] registered;
                lock (this.syncLock)
                    registered = this.channels.ToArray();
                foreach (var channel in registered)
                {
                    try
                    {
                        ReceiveFrom(channel);
                    }
                    catch (IOException)
                    {
                        // The folder may be briefly unavailable; the next round tries again.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        void Raise(XDMessageEventArgs args)
        {
            try
            {
                MessageReceived?.Invoke(this, args);
            }
            catch
            {
                // A failing handler must not stop the listener thread.
            }
        }

        void ReceiveFrom(string channel)
        {
            var dir = FileDropFolder.ForChannel(channel);
            if (!Directory.Exists(dir))
                return;
            foreach (var path in Directory.GetFiles(dir, "*" + FileDropFolder.MessageExtension).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (this.stopEvent.WaitOne(0))
                    return;

                // Renaming claims the file, so only one listener gets each message.
                var claimedPath = path + "." + Guid.NewGuid().ToString("N") + ".claimed";
                try
                {
                    File.Move(path, claimedPath);
                }
                catch (IOException)
                {
                    continue;
                }

                string text;
                bool isStale;
                try
                {
                    text = File.ReadAllText(claimedPath, Encoding.UTF8);
                    isStale = DateTime.UtcNow - File.GetLastWriteTimeUtc(claimedPath) > FileDropFolder.MaxMessageAge;
                }
                finally
                {
                    File.Delete(claimedPath);
                }

                // Folder names are sanitised, so the channel stored in the file decides.
                int newline = text.IndexOf('\n');
                if (isStale || newline < 0 || !string.Equals(text.Substring(0, newline), channel, StringComparison.Ordinal))
                    continue;

                var args = new XDMessageEventArgs(new DataGram(channel, text.Substring(newline + 1)));
                if (this.context != null)
                    this.context.Post(_ => Raise(args), null);
                else
                    Raise(args);
            }
        }
    }
}
