// Stand-in for the Zennorio.Updater2.WPF library (not available here): own code written from its callers.
// The update server can't be had here: this is a plain stand-in that makes no network call and never
// finds update information, so the program simply goes on to start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zennorio.Updater2.WPF
{
    /// <summary>
    /// What the updater needs from the program: logging and the user's language.
    /// </summary>
    public interface IUpdaterIntegration
    {
        void LogWarning(string message, Exception exception);
        void LogError(string message, Exception exception);
        CultureInfo CurrentLanguage { get; }
    }

    public enum UpdateResult
    {
        Cancelled,
        Downloaded,
        InternetAccessRequired,
    }

    /// <summary>
    /// The list of changes between versions, shown in the update window.
    /// </summary>
    public class Changelog
    {
        /// <summary>
        /// The changelog would be downloaded from the update server, which can't be reached here.
        /// </summary>
        /// <returns>Always false; <paramref name="changelog"/> is left as it is.</returns>
        public static bool TryDownloadFrom(string url, IUpdaterIntegration integration, ref Changelog changelog)
        {
            return false;
        }
    }

    /// <summary>
    /// Information about the newest installer of the program, as published on the update server.
    /// </summary>
    public class LatestAppInstaller
    {
        LatestAppInstaller(Version version, bool allowDowngrade)
        {
            this.Version = version;
            this.allowDowngrade = allowDowngrade;
        }

        readonly bool allowDowngrade;

        public Version Version { get; }

        /// <summary>
        /// True when this (older) version is to be offered to a newer installed version.
        /// </summary>
        public bool OfferDowngrade(Version currentVersion) => this.allowDowngrade && this.Version < currentVersion;

        /// <summary>
        /// Would download the metadata file of the newest installer. There is no update server here.
        /// </summary>
        /// <returns>Always null: no update information.</returns>
        public static LatestAppInstaller DownloadLatestInfo(string metadataFileUrl, Dictionary<string, string> clientInfoDict, IUpdaterIntegration integration, string dirPath, IProgress<int> progress)
        {
            return null;
        }

        public static class MetadataFileUrl
        {
            /// <summary>
            /// What the client tells the update server about itself.
            /// </summary>
            public static Dictionary<string, string> GetClientInfoDict(Version currentVersion, string dirPath)
            {
                return new Dictionary<string, string>
                {
                    ["version"] = currentVersion?.ToString(),
                    ["os"] = Environment.OSVersion.VersionString,
                    ["lang"] = CultureInfo.CurrentUICulture.Name,
                };
            }

            /// <summary>
            /// The address of this program's metadata file, with the client info as its query.
            /// </summary>
            public static string GetPortableLumberGrader(Dictionary<string, string> clientInfoDict)
            {
                var query = string.Join("&", clientInfoDict.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
                return "https://files.example/portablelumbergrader/latest.json?" + query;
            }
        }
    }
}
