// Stand-in for the Zennorio.ErrorReport library (not available here): own code written from its callers.
// Saving writes a real zip. Sending needs the maker's report server, which can't be had here: this is a
// plain stand-in that makes no network call, answers "not sent" and leaves the saved reports in place.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Log;

namespace Zennorio.ErrorReport
{
    public static class ErrorReportDirectory
    {
        const string InfoEntryName = "info.txt";

        /// <summary>
        /// Writes the report as a zip into the directory: "info.txt" (the info text) plus the added
        /// files and texts under their names in the zip.
        /// </summary>
        /// <returns>False (with the exception) if it failed; a half-written zip is deleted.</returns>
        public static bool TrySave(ErrorReportBuilder builder, string directory, out string path, out Exception exception)
        {
            path = null;
            exception = null;
            string zipPath = null;
            try
            {
                Directory.CreateDirectory(directory);
                zipPath = Path.Combine(directory, "ErrorReport_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("n").Substring(0, 8) + ".zip");
                using (var file = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    ErrorReportBuilder.Entry[] entries;
                    lock (builder.Entries)
                        entries = builder.Entries.ToArray();
                    foreach (var entry in entries)
                    {
                        try
                        {
                            AddEntry(zip, entry);
                        }
                        catch (Exception ex)
                        {
                            // A file that can't be read (gone, or locked without sharing) is noted in the
                            // info text, and the rest of the report is still saved.
                            builder.Info.SetErrorReportInternalException($"{nameof(TrySave)}({entry.NameInZip})", ex);
                        }
                    }
                    WriteText(zip, InfoEntryName, builder.Info.ToString());
                }
                path = zipPath;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                try
                {
                    if (zipPath != null && File.Exists(zipPath))
                        File.Delete(zipPath);
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        static void AddEntry(ZipArchive zip, ErrorReportBuilder.Entry entry)
        {
            if (entry.FilePath == null)
            {
                WriteText(zip, entry.NameInZip, entry.Text);
                return;
            }
            // The files may still be open for writing (the log, the project database), so they are
            // read with a share mode that allows that.
            using (var input = new FileStream(entry.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = zip.CreateEntry(entry.NameInZip, entry.IsZst ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open())
                input.CopyTo(output);
        }

        static void WriteText(ZipArchive zip, string nameInZip, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(nameInZip, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }

        /// <summary>
        /// Saves the report, then answers "not sent": there is no report server to send it to. The
        /// saved zip stays in the directory.
        /// </summary>
        /// <returns>Sent (always false here) and the exception of a failed save, else null.</returns>
        public static Task<(bool sent, Exception exception)> TrySaveAndSendAsync(ErrorReportBuilder builder, string directory, CancellationToken cancellationToken, IProgress<int> progress)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(0);
                bool saved = TrySave(builder, directory, out string path, out Exception exception);
                progress?.Report(100);
                if (saved)
                    FLog.Debug($"Error report saved to \"{path}\"; sending is not available, so it was not sent.");
                return (false, exception);
            }, cancellationToken);
        }

        /// <summary>
        /// Looks for saved reports in the background. With no report server they can't be sent, so
        /// they are only counted and left where they are.
        /// </summary>
        public static void BeginSendUnsentReports(string directory)
        {
            Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                        return;
                    int count = Directory.GetFiles(directory, "*.zip", SearchOption.TopDirectoryOnly).Length;
                    if (count > 0)
                        FLog.Debug($"{count} unsent error report(s) in \"{directory}\"; sending is not available, so they are kept.");
                }
                catch (Exception ex)
                {
                    FLog.Warn("Failed to look for unsent error reports!", ex);
                }
            });
        }
    }
}
