// Stand-in for the XDMessaging package (not served here): own code written from its callers.
// Messages travel between processes of the same user on this machine as files in one folder per
// channel under the temp folder, so it works on Windows and on Linux/Mono alike.
using System;
using XDMessaging.Entities.Broadcasters;
using XDMessaging.Entities.Listeners;

namespace XDMessaging
{
    public enum XDTransportMode
    {
        /// <summary>Here: the file-drop transport, polled every 100 ms.</summary>
        HighPerformanceUI,
    }

    public sealed class XDMessagingClient
    {
        public Broadcasters Broadcasters { get; } = new Broadcasters();

        public Listeners Listeners { get; } = new Listeners();
    }

    public interface IXDBroadcaster
    {
        /// <summary>Returns once the message is stored for the channel's listeners.</summary>
        void SendToChannel(string channelName, string message);
    }

    public interface IXDListener : IDisposable
    {
        /// <summary>Raised through the synchronization context of the thread that created the listener
        /// (the UI thread in the program); without one, on the listener's background thread.</summary>
        event EventHandler<XDMessageEventArgs> MessageReceived;

        void RegisterChannel(string channelName);
    }

    public sealed class XDMessageEventArgs : EventArgs
    {
        public XDMessageEventArgs(DataGram dataGram)
        {
            this.DataGram = dataGram;
        }

        public DataGram DataGram { get; }
    }

    public sealed class DataGram
    {
        public DataGram(string channel, string message)
        {
            this.Channel = channel;
            this.Message = message;
        }

        public string Channel { get; }

        public string Message { get; }
    }
}
