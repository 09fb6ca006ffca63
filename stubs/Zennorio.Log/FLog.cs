// Stand-in for the Zennorio.Log library (not available here): own code written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using ZstdSharp;

namespace Zennorio.Log
{
    /// <summary>
    /// Static logger. Every entry is kept in a bounded in-memory log and, once DirPath is set, appended
    /// as a CSV row to this session's log file. The file is opened per entry with a wide share mode,
    /// so other code can read the logs at any time.
    /// </summary>
    public static class FLog
    {
        const string CsvHeader = "Timestamp,Level,Message,Exception,File,Member,Line";
        const int MaxMemoryEntries = 2000;

        static readonly object syncLock = new object();
        static readonly List<string> memoryLog = new List<string>();
        static readonly List<string> pendingFileEntries = new List<string>();
        static string dirPath;
        static string currentFilePath;
        static DateTime currentFileTimestamp;
        static int fileLoggingDisabledCount;

        /// <summary>Folder of the CSV log files; null keeps the log in memory only.</summary>
        public static string DirPath
        {
            get { lock (syncLock) return dirPath; }
            set { lock (syncLock) { dirPath = value; currentFilePath = null; } }
        }

        public static string FileNamePrefix { get; set; } = "log_";

        public static int MaxLogFileCount { get; set; } = 30;

        public static Func<Exception, string> ExceptionFormatter { get; set; }

        /// <summary>Raised with the path and creation time of each new log file.</summary>
        public static event Action<string, DateTime> LogFileOpened;

        public static void Debug(string message, Exception exception = null, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            Write("Debug", message, exception, callerFilePath, callerMemberName, callerLineNumber);
        }

        public static void Warn(string message, Exception exception = null, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            Write("Warn", message, exception, callerFilePath, callerMemberName, callerLineNumber);
        }

        public static void Error(string message, Exception exception = null, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            Write("Error", message, exception, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>Returns the in-memory entries as CSV (with header), or null when there are none.</summary>
        public static string FlushMemoryLogToString(bool clear)
        {
            lock (syncLock)
            {
                if (memoryLog.Count == 0)
                    return null;
                var sb = new StringBuilder();
                sb.Append(CsvHeader).Append("\r\n");
                foreach (var line in memoryLog)
                    sb.Append(line).Append("\r\n");
                if (clear)
                    memoryLog.Clear();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Compresses every closed CSV log in DirPath into "name.csv.zst" and deletes the CSV.
        /// Files that can't be opened (in use) are left as they are.
        /// </summary>
        public static void CompressCsvFiles()
        {
            string dir;
            string current;
            lock (syncLock)
            {
                dir = dirPath;
                current = currentFilePath;
            }
            if (dir == null || !Directory.Exists(dir))
                return;

            foreach (var csvPath in Directory.GetFiles(dir, FileNamePrefix + "*.csv"))
            {
                if (current != null && string.Equals(Path.GetFullPath(csvPath), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
                    continue;
                var zstPath = csvPath + ".zst";
                try
                {
                    using (var input = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var output = new FileStream(zstPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var compressor = new CompressionStream(output, 9))
                    {
                        input.CopyTo(compressor);
                    }
                    File.Delete(csvPath);
                }
                catch (Exception ex)
                {
                    try { File.Delete(zstPath); } catch { }
                    Warn($"Failed to compress log file {Path.GetFileName(csvPath)}.", ex);
                }
            }
        }

        /// <summary>Entries logged while the action runs are kept and written to the file afterwards.</summary>
        public static void DisableFileLoggingWhile(Action action)
        {
            lock (syncLock) fileLoggingDisabledCount++;
            try
            {
                action();
            }
            finally
            {
                EnableFileLogging();
            }
        }

        public static async Task DisableFileLoggingWhileAsync(Func<Task> action)
        {
            lock (syncLock) fileLoggingDisabledCount++;
            try
            {
                await action();
            }
            finally
            {
                EnableFileLogging();
            }
        }

        static void EnableFileLogging()
        {
            string openedFile;
            lock (syncLock)
            {
                fileLoggingDisabledCount--;
                openedFile = WritePendingEntries_Locked();
            }
            RaiseLogFileOpened(openedFile);
        }

        static void Write(string level, string message, Exception exception, string file, string member, int line)
        {
            string exceptionText = null;
            if (exception != null)
            {
                try
                {
                    exceptionText = ExceptionFormatter?.Invoke(exception) ?? exception.ToString();
                }
                catch
                {
                    exceptionText = exception.ToString();
                }
            }

            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var row = string.Join(",", new[] { timestamp, level, message, exceptionText, Path.GetFileName(file ?? ""), member, line.ToString(CultureInfo.InvariantCulture) }.Select(Quote));

            string openedFile;
            lock (syncLock)
            {
                memoryLog.Add(row);
                if (memoryLog.Count > MaxMemoryEntries)
                    memoryLog.RemoveRange(0, memoryLog.Count - MaxMemoryEntries);
                if (dirPath == null)
                    return;
                pendingFileEntries.Add(row);
                openedFile = WritePendingEntries_Locked();
            }
            RaiseLogFileOpened(openedFile);
        }

        /// <summary>Appends the pending rows to the log file; returns the path when a new file was created.</summary>
        static string WritePendingEntries_Locked()
        {
            if (fileLoggingDisabledCount > 0 || dirPath == null || pendingFileEntries.Count == 0)
                return null;
            string opened = null;
            try
            {
                if (currentFilePath == null)
                {
                    Directory.CreateDirectory(dirPath);
                    currentFileTimestamp = DateTime.Now;
                    var name = FileNamePrefix + currentFileTimestamp.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
                    var path = Path.Combine(dirPath, name + ".csv");
                    for (int i = 2; File.Exists(path); i++)
                        path = Path.Combine(dirPath, name + "_" + i + ".csv");
                    File.WriteAllText(path, CsvHeader + "\r\n");
                    currentFilePath = opened = path;
                    DeleteOldFiles_Locked();
                }
                using (var stream = new FileStream(currentFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    foreach (var row in pendingFileEntries)
                        writer.Write(row + "\r\n");
                }
                pendingFileEntries.Clear();
            }
            catch
            {
                // The entries stay in memory; the file gets them on the next successful write.
                if (pendingFileEntries.Count > MaxMemoryEntries)
                    pendingFileEntries.RemoveRange(0, pendingFileEntries.Count - MaxMemoryEntries);
            }
            return opened;
        }

        static void DeleteOldFiles_Locked()
        {
            var files = Directory.GetFiles(dirPath, FileNamePrefix + "*")
                .Where(f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".zst", StringComparison.OrdinalIgnoreCase))
                .OrderBy(File.GetLastWriteTimeUtc)
                .ToList();
            for (int i = 0; i < files.Count - Math.Max(1, MaxLogFileCount); i++)
            {
                try { File.Delete(files[i]); } catch { }
            }
        }

        static void RaiseLogFileOpened(string filePath)
        {
            if (filePath == null)
                return;
            try
            {
                LogFileOpened?.Invoke(filePath, currentFileTimestamp);
            }
            catch (Exception ex)
            {
                Error("LogFileOpened handler failed!", ex);
            }
        }

        static string Quote(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
