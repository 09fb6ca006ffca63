/*
 * Lets running instances of this program find one another and exchange string messages.
 * GetOtherProcessInstances matches processes by the current process name, and BringToFront passes
 * one of them to the Win32 SetForegroundWindow call. Sender and Receiver wrap an XDMessaging
 * broadcaster and listener in HighPerformanceUI mode; a Receiver raises its event only for
 * messages on its own channel, so both sides must use the same channel name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using XDMessaging;
using XDMessaging.Entities.Listeners;

namespace PortableLumberGrader.Model
{
    internal static class InterProcessComm
    {
        [DllImport("USER32.DLL", SetLastError = true)]
        private static extern uint SetForegroundWindow(IntPtr hwnd);

        public static Process[] GetOtherProcessInstances()
        {
            Process currProcess = Process.GetCurrentProcess();
            // Only the name is compared, so any process with the same name counts; the current
            // process is left out by id.
            return Process.GetProcessesByName(currProcess.ProcessName).Where(p => p.Id != currProcess.Id).ToArray();
        }

        public static void BringToFront(Process process)
        {
            // A null process or one without a main window handle, such as one not yet showing a
            // window, is skipped; the Win32 return value is discarded.
            IntPtr handle = process?.MainWindowHandle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
                return;
            _ = SetForegroundWindow(handle);
        }

        internal class Sender
        {
            private readonly XDMessagingClient client;
            private readonly IXDBroadcaster broadcaster;
            private readonly string channel;

            internal Sender(string channelName)
            {
                if (string.IsNullOrWhiteSpace(channelName))
                    throw new ArgumentException("Invalid channel name!");

                client = new XDMessagingClient();
                // The Receiver listens in this same mode, which both sides must share for messages
                // to arrive.
                broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);
                channel = channelName;
            }

            internal void Send(string message)
            {
                broadcaster.SendToChannel(this.channel, message);
            }
        }

        internal class Receiver
        {
            readonly XDMessagingClient client;
            readonly IXDListener listener;
            readonly string channel;

            internal Receiver(string channelName)
            {
                if (string.IsNullOrWhiteSpace(channelName))
                    throw new ArgumentException("Invalid channel name!");

                client = new XDMessagingClient();
                listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
                channel = channelName;

                // The handler is attached before the channel is registered.
                listener.MessageReceived += Listener_MessageReceived;
                listener.RegisterChannel(channelName);
            }

            internal event Action<string?>? MessageReceived;

            void Listener_MessageReceived(object? sender, XDMessageEventArgs e)
            {
                // Ordinal comparison: a message is ignored unless its channel name matches
                // exactly, case included.
                if (!string.Equals(this.channel, e.DataGram.Channel, StringComparison.Ordinal))
                    return;
                MessageReceived?.Invoke(e.DataGram.Message);
            }
        }
    }
}
