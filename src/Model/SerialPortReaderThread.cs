/*
 * Reads a serial port on a dedicated, highest-priority background thread and reports through three
 * callbacks. onStarted fires after the port opens, onBytesRead fires for each non-empty read, and
 * onStopped fires after the port is disposed. Start takes effect only once: it stores the UTC
 * start ticks and starts a stopwatch, and each read is stamped as that start time plus the elapsed
 * stopwatch time. Stopping may come from BeginStop or from an open, read or unhandled error.
 * Either way it cancels the token and atomically takes the port out of the shared field, so only
 * one caller disposes it and raises onStopped.
 */
using Zennorio.Log;
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PortableLumberGrader.Model
{
    internal class SerialPortReaderThread
    {
        private readonly Thread thread;
        private readonly Action<SerialPortReaderThread> onStarted;
        private readonly Action<SerialPortReaderThread, DateTime, byte[], int> onBytesRead;
        private readonly Action<SerialPortReaderThread, Exception> onStopped;

        private SerialPort serialPort;
        /// <summary>
        /// Zero means not started. The first successful compare-exchange in Start writes the ticks,
        /// which is what makes Start run only once.
        /// </summary>
        private long _startTimeTicks = 0L;

        private readonly System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        internal SerialPortReaderThread(
            string portName,
            Action<SerialPortReaderThread> onStarted,
            Action<SerialPortReaderThread, DateTime, byte[], int> onBytesRead,
            Action<SerialPortReaderThread, Exception> onStopped,
            int baudRate = 9600)
        {
            if (string.IsNullOrEmpty(portName))
                throw new ArgumentException("Invalid port name!");

            if (baudRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(baudRate));

            PortName = portName;
            thread = new Thread(() =>
            {
                BackgroundWork(cts.Token);
            })
            { IsBackground = true, Priority = ThreadPriority.Highest };
            this.onStarted = onStarted ?? throw new ArgumentNullException(nameof(onStarted));
            this.onBytesRead = onBytesRead ?? throw new ArgumentNullException(nameof(onBytesRead));
            this.onStopped = onStopped ?? throw new ArgumentNullException(nameof(onStopped));
            // The port is only constructed here; it is opened on the reader thread in TryOpenPort.
            serialPort = new SerialPort(portName, baudRate);
        }

        internal string PortName { get; }

        /// <summary>
        /// Comparing 0 with 0 never changes the field, so this is an atomic 64-bit read of the
        /// start ticks.
        /// </summary>
        private DateTime StartTime => new DateTime(Interlocked.CompareExchange(ref _startTimeTicks, 0L, 0L), DateTimeKind.Utc);

        internal void Start()
        {
            // Once BeginStop has run, the port is already gone, so starting would be pointless.
            if (cts.IsCancellationRequested)
                return;

            // only allows to start the reader thread once!
            if (Interlocked.CompareExchange(ref _startTimeTicks, DateTime.UtcNow.Ticks, 0L) != 0L)
                return;

            // The stopwatch starts before the thread so that elapsed time is measured from the
            // stored start ticks.
            this.stopwatch.Start();
            thread.Start();
        }

        internal void BeginStop()
        {
            BeginStop(null);
        }

        /// <summary>
        /// Called from the public stop, from open and read failures and from the outer catch. The
        /// cancellation check and the port exchange make any call after the first return early.
        /// </summary>
        private void BeginStop(Exception serialPortException)
        {
            if (cts.IsCancellationRequested)
                return;

            cts.Cancel();
            // Whoever swaps out the non-null port owns its disposal. A concurrent caller gets null
            // and stops here.
            var port = Interlocked.Exchange(ref serialPort, null);
            if (port == null)
                return;

            // Disposal and the onStopped callback run on a thread-pool task, so BeginStop returns
            // without waiting for them, even when called from the reader thread itself.
            Task.Run(() =>
            {
                try
                {
                    port.Dispose();
                    RaiseStoppedEvent(serialPortException);
                }
                catch (Exception ex)
                {
                    FLog.Error($"Serial port close exception! ({port.PortName})", ex);
                    // An error that caused the stop is reported in preference to an error raised
                    // while disposing.
                    RaiseStoppedEvent(serialPortException ?? ex);
                }
            });
        }

        /// <summary>
        /// The caller attributes are forwarded to FLog, so a failing handler is logged against the
        /// place that raised the event.
        /// </summary>
        private void RaiseStoppedEvent(Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                onStopped(this, exception);
            }
            catch (Exception ex)
            {
                FLog.Error($"Stopped event handler failed!", ex, file, member, line);
            }
        }

        private void BackgroundWork(CancellationToken cancellationToken)
        {
            try
            {
                byte[] buffer = new byte[4096];
                // The start ticks are read once, and each timestamp below is this value plus the
                // stopwatch's elapsed time.
                var startTime = StartTime;

                // Null here means BeginStop already took the port before the thread got this far.
                var port = Interlocked.CompareExchange(ref serialPort, null, null);
                if (port == null)
                    return;

                if (TryOpenPort(port) == false)
                    return;

                while (cancellationToken.IsCancellationRequested == false)
                {
                    // A read that returns zero bytes without an exception simply loops again.
                    if (TryReadBytes(port, buffer, out int bytesRead, out Exception readException))
                    {
                        var timestamp = startTime + stopwatch.Elapsed;
                        RaiseBytesReadEvent(timestamp, buffer, bytesRead, cancellationToken);
                    }
                    else if (readException != null)
                    {
                        BeginStop(readException);
                        return;
                    }
                }
                BeginStop();
            }
            catch (Exception ex)
            {
                FLog.Error("Unhandled serial port reader exception!", ex);
                BeginStop(ex);
            }
        }

        /// <summary>
        /// On failure, BeginStop reports the open exception through onStopped, and onStarted is
        /// never raised.
        /// </summary>
        private bool TryOpenPort(SerialPort port)
        {
            try
            {
                port.Open();
                onStarted(this);
                return true;
            }
            catch (Exception ex)
            {
                FLog.Error($"Serial port open error! ({port.PortName})", ex);
                BeginStop(ex);
                return false;
            }
        }

        private bool TryReadBytes(SerialPort port, byte[] buffer, out int bytesRead, out Exception readException)
        {
            bytesRead = 0;
            readException = null;
            try
            {
                bytesRead = port.Read(buffer, 0, buffer.Length);
                return bytesRead > 0; // this should always be true
            }
            catch (Exception ex)
            {
                FLog.Error($"Serial port read error! ({port.PortName})", ex);
                readException = ex;
                return false;
            }
        }

        /// <summary>
        /// The same 4096-byte buffer is reused for every read, so a handler must copy out the count
        /// bytes it needs before returning.
        /// </summary>
        private void RaiseBytesReadEvent(in DateTime timestamp, byte[] buffer, int count, in CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                    return; // exit exception processing if cancellation is requested, interrupted read may be collected in the serial port receive buffer

                onBytesRead(this, timestamp, buffer, count);
            }
            catch (Exception ex)
            {
                FLog.Error($"Bytes read event handler failed!", ex);
            }
        }
    }
}
