// Stand-in for the Zennorio.Streams.Sqlite library (not available here): own code written from its callers.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using Zennorio.Log;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Writes the SQL the program runs to the debug log (FLog), with the caller's location.
    /// </summary>
    public static class SqliteLogging
    {
        public static void Log(SqliteCommand command, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            var sb = new StringBuilder("SQLite: ").Append(command.CommandText.Trim());
            foreach (SqliteParameter p in command.Parameters)
            {
                // Blobs are logged by length only, so audio or serial data does not flood the log.
                string value = p.Value is byte[] bytes ? $"<{bytes.Length} bytes>" : Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture);
                sb.Append("; ").Append(p.ParameterName).Append(" = ").Append(value);
            }
            FLog.Debug(sb.ToString(), null, callerFilePath, callerMemberName, callerLineNumber);
        }

        public static void LogBeginTransaction([CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            FLog.Debug("SQLite: BEGIN TRANSACTION", null, callerFilePath, callerMemberName, callerLineNumber);
        }

        public static void LogCommit([CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            FLog.Debug("SQLite: COMMIT", null, callerFilePath, callerMemberName, callerLineNumber);
        }

        public static void LogRollback([CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            FLog.Debug("SQLite: ROLLBACK", null, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Notes the database file's size now and logs how much it changed when disposed.
        /// The file's size is read from disk, so this also works while a transaction is open.
        /// </summary>
        public static IDisposable BeginLogFileSizeDelta(SqliteConnection connection, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return new FileSizeDelta(connection.DataSource, callerFilePath, callerMemberName, callerLineNumber);
        }

        sealed class FileSizeDelta : IDisposable
        {
            readonly string path;
            readonly long sizeBefore;
            readonly string callerFilePath;
            readonly string callerMemberName;
            readonly int callerLineNumber;
            bool disposed;

            internal FileSizeDelta(string path, string callerFilePath, string callerMemberName, int callerLineNumber)
            {
                this.path = path;
                this.sizeBefore = GetSize(path);
                this.callerFilePath = callerFilePath;
                this.callerMemberName = callerMemberName;
                this.callerLineNumber = callerLineNumber;
            }

            // An in-memory database has no file: its size counts as 0.
            static long GetSize(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

            public void Dispose()
            {
                if (this.disposed)
                    return;
                this.disposed = true;
                long sizeAfter = GetSize(this.path);
                FLog.Debug($"SQLite: file size {this.sizeBefore} -> {sizeAfter} bytes (delta {sizeAfter - this.sizeBefore})", null, this.callerFilePath, this.callerMemberName, this.callerLineNumber);
            }
        }
    }
}
