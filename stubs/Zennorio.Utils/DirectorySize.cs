// Stand-in for the Zennorio.Utils library (not available here): own code written from its callers.
using System;
using System.IO;
using System.Linq;

namespace Zennorio.Utils
{
    public static class DirectorySize
    {
        public enum FileAgeSource
        {
            AccessTime,
        }

        /// <summary>
        /// Deletes the oldest files (searching subfolders too) until the folder holds at most
        /// maxDirectorySizeMegaBytes. Files that can't be deleted (in use) are skipped. Read-only
        /// files are kept, unless deleteReadOnlyFilesFirstWhenNecessary, in which case they go first.
        /// A missing folder is already within quota.
        /// </summary>
        public static void EnforceQuota(string directoryPath, double maxDirectorySizeMegaBytes, bool deleteReadOnlyFilesFirstWhenNecessary, FileAgeSource fileAgeSource)
        {
            if (!Directory.Exists(directoryPath))
                return;

            var files = new DirectoryInfo(directoryPath).GetFiles("*", SearchOption.AllDirectories);
            long maxBytes = (long)(maxDirectorySizeMegaBytes * 1024 * 1024);
            long totalBytes = files.Sum(f => f.Length);
            if (totalBytes <= maxBytes)
                return;

            var candidates = files
                .Where(f => deleteReadOnlyFilesFirstWhenNecessary || !f.IsReadOnly)
                .OrderBy(f => deleteReadOnlyFilesFirstWhenNecessary && f.IsReadOnly ? 0 : 1)
                .ThenBy(f => f.LastAccessTimeUtc);
            foreach (var file in candidates)
            {
                if (totalBytes <= maxBytes)
                    break;
                try
                {
                    if (file.IsReadOnly)
                        file.IsReadOnly = false;
                    long length = file.Length;
                    file.Delete();
                    totalBytes -= length;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    ZennorioUtils.RaiseSilentError(nameof(DirectorySize), "Skipped file in use: " + file.FullName, ex);
                }
            }
        }
    }
}
