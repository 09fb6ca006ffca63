// Stand-in for the Zennorio.ErrorReport library (not available here): own code written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// Collects what goes into an error report: the info text and the files to pack. Files are read
    /// when the report is saved (<see cref="ErrorReportDirectory"/>).
    /// </summary>
    public class ErrorReportBuilder
    {
        internal readonly List<Entry> Entries = new List<Entry>();

        public ErrorReportBuilder(string appName, Version version, string platform, string directory, bool isTestVersion)
        {
            this.Info = new InfoBuilder(appName, version, platform, directory, isTestVersion);
        }

        public InfoBuilder Info { get; }

        /// <summary>
        /// Adds a file under the given name in the zip.
        /// </summary>
        /// <param name="overwrite">True replaces an entry of the same name; false refuses a second one.</param>
        /// <param name="isZst">The file is zstd-compressed already: it is stored as it is, without zip compression.</param>
        public void AddFile(string path, string nameInZip, bool overwrite, bool isZst)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            this.Add(new Entry(nameInZip, path, null, isZst), overwrite);
        }

        public void AddFileToRoot(string path, bool overwrite)
        {
            this.AddFile(path, Path.GetFileName(path), overwrite, false);
        }

        public void AddTextFile(string nameInZip, string text, bool overwrite)
        {
            this.Add(new Entry(nameInZip, null, text ?? "", false), overwrite);
        }

        void Add(Entry entry, bool overwrite)
        {
            if (string.IsNullOrEmpty(entry.NameInZip))
                throw new ArgumentException("Empty name in zip!");
            lock (this.Entries)
            {
                int index = this.Entries.FindIndex(e => string.Equals(e.NameInZip, entry.NameInZip, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    this.Entries.Add(entry);
                else if (overwrite)
                    this.Entries[index] = entry;
                else
                    throw new InvalidOperationException($"The report already has an entry named \"{entry.NameInZip}\"!");
            }
        }

        /// <summary>
        /// The exception's type, message, data, stack trace (through
        /// <see cref="InfoBuilder.DemystifyStackTraceCallback"/> when set) and inner exceptions.
        /// Null for null.
        /// </summary>
        public static string Print(Exception exception)
        {
            if (exception == null)
                return null;
            var sb = new StringBuilder();
            Print(exception, sb, "");
            return sb.ToString();
        }

        static void Print(Exception exception, StringBuilder sb, string indent)
        {
            sb.Append(indent).Append(exception.GetType().FullName).Append(": ").AppendLine(exception.Message);
            if (exception.Data != null)
            {
                foreach (DictionaryEntry item in exception.Data)
                    sb.Append(indent).Append("  Data[").Append(item.Key).Append("] = ").Append(item.Value).AppendLine();
            }

            string stackTrace;
            var callback = InfoBuilder.DemystifyStackTraceCallback;
            try
            {
                stackTrace = callback != null ? callback(exception) : exception.StackTrace;
            }
            catch (Exception)
            {
                // Printing is used on error paths, so a failing callback falls back to the plain trace.
                stackTrace = exception.StackTrace;
            }
            if (!string.IsNullOrEmpty(stackTrace))
            {
                foreach (var line in stackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    sb.Append(indent).AppendLine(line);
            }

            IEnumerable<Exception> inner = exception is AggregateException aggregate
                ? aggregate.InnerExceptions
                : (exception.InnerException != null ? new[] { exception.InnerException } : new Exception[0]);
            foreach (var innerException in inner)
            {
                sb.Append(indent).AppendLine("--- Inner exception:");
                Print(innerException, sb, indent + "    ");
            }
        }

        internal sealed class Entry
        {
            internal Entry(string nameInZip, string filePath, string text, bool isZst)
            {
                this.NameInZip = nameInZip;
                this.FilePath = filePath;
                this.Text = text;
                this.IsZst = isZst;
            }

            internal string NameInZip { get; }
            /// <summary>Null for a text entry.</summary>
            internal string FilePath { get; }
            internal string Text { get; }
            internal bool IsZst { get; }
        }

        /// <summary>
        /// The report's info text: application, system, user's choices, the exception and any
        /// failures while building the report.
        /// </summary>
        public class InfoBuilder
        {
            /// <summary>
            /// When set, gives the stack trace text printed for an exception.
            /// </summary>
            public static Func<Exception, string> DemystifyStackTraceCallback { get; set; }

            readonly string appName;
            readonly Version version;
            readonly string platform;
            readonly string directory;
            readonly bool isTestVersion;
            readonly DateTime createdUtc = DateTime.UtcNow;
            readonly List<(string where, Exception exception)> internalExceptions = new List<(string, Exception)>();

            internal InfoBuilder(string appName, Version version, string platform, string directory, bool isTestVersion)
            {
                this.appName = appName;
                this.version = version;
                this.platform = platform;
                this.directory = directory;
                this.isTestVersion = isTestVersion;
            }

            public CultureInfo AppLanguage { get; set; }
            public Exception Exception { get; set; }
            public bool? UserClickedSend { get; set; }
            public bool IsSilentReport { get; set; }
            public string Email { get; set; }

            /// <summary>
            /// Records a failure that happened while the report was being built.
            /// </summary>
            public void SetErrorReportInternalException(string where, Exception exception)
            {
                lock (this.internalExceptions)
                    this.internalExceptions.Add((where, exception));
            }

            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Application: {this.appName}");
                sb.AppendLine($"Version: {this.version}{(this.isTestVersion ? " (test version)" : "")}");
                sb.AppendLine($"Platform: {this.platform}");
                sb.AppendLine($"Directory: {this.directory}");
                sb.AppendLine($"Created (UTC): {this.createdUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
                sb.AppendLine($"OS: {Environment.OSVersion}; 64-bit process: {Environment.Is64BitProcess}; CLR: {Environment.Version}");
                sb.AppendLine($"UI culture: {CultureInfo.CurrentUICulture.Name}; app language: {this.AppLanguage?.Name}");
                sb.AppendLine($"User clicked send: {(this.UserClickedSend == null ? "unknown" : this.UserClickedSend.Value.ToString())}");
                sb.AppendLine($"Silent report: {this.IsSilentReport}");
                sb.AppendLine($"Email: {this.Email}");
                sb.AppendLine();
                sb.AppendLine("Exception:");
                sb.AppendLine(Print(this.Exception) ?? "(none)");
                lock (this.internalExceptions)
                {
                    foreach (var (where, exception) in this.internalExceptions)
                    {
                        sb.AppendLine($"Error report internal exception in {where}:");
                        sb.AppendLine(Print(exception) ?? "(null)");
                    }
                }
                return sb.ToString();
            }
        }
    }
}
