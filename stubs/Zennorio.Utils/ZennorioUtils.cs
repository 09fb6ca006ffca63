// Stand-in for the Zennorio.Utils library (not available here): own code written from its callers.
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Zennorio.Utils
{
    public static class ZennorioUtils
    {
        /// <summary>Errors this library swallows: (source, message, exception, caller file, caller member, caller line).</summary>
        public static event Action<(string Source, string Message, Exception Exception, string CallerFilePath, string CallerMemberName, int CallerLineNumber)> SilentErrorLog;

        internal static void RaiseSilentError(string source, string message, Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            SilentErrorLog?.Invoke((source, message, exception, file, member, line));
        }

        /// <summary>The first T among the exception and its inner and aggregated exceptions (depth first), or null.</summary>
        public static T FindFirstException<T>(Exception exception) where T : Exception
        {
            if (exception == null)
                return null;
            if (exception is T found)
                return found;
            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var result = FindFirstException<T>(inner);
                    if (result != null)
                        return result;
                }
                return null;
            }
            return FindFirstException<T>(exception.InnerException);
        }

        /// <summary>
        /// Stand-in: the Windows 11 Bluetooth device discovery setting is a Windows host setting that
        /// can't be reached here, so this changes nothing and reports success.
        /// </summary>
        public static bool TrySetWin11BluetoothDiscoveryModeToAdvanced(out Exception exception)
        {
            exception = null;
            return true;
        }
    }

    public static class ExceptionExtensions
    {
        public static T FindFirstException<T>(this Exception exception) where T : Exception
        {
            return ZennorioUtils.FindFirstException<T>(exception);
        }

        /// <summary>Sets the entry (e.g. in Exception.Data); never throws.</summary>
        public static void SafeAdd(this IDictionary dictionary, object key, object value)
        {
            try
            {
                if (dictionary != null && key != null)
                    dictionary[key] = value;
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentError(nameof(SafeAdd), "Failed to add key: " + key, ex);
            }
        }
    }
}
