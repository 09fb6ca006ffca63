// Stand-in for the Zennorio.Updater2.WPF library (not available here): own code written from its callers.
// The update server can't be had here: a plain stand-in that downloads nothing.
using System;
using System.Windows;

namespace Zennorio.Updater2.WPF.View
{
    public static class UpdaterWindow
    {
        /// <summary>
        /// Would show the new version's changes and download and start its installer. Without an
        /// update server nothing can be downloaded.
        /// </summary>
        /// <returns>Always <see cref="UpdateResult.InternetAccessRequired"/>.</returns>
        public static UpdateResult ShowUpdateDownloader(LatestAppInstaller latestInfo, string downloadDirPath, IUpdaterIntegration integration, Changelog changelog, Version currentVersion, string dirPath, Window owner)
        {
            return UpdateResult.InternetAccessRequired;
        }
    }
}
