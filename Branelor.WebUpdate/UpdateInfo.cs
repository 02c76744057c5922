using System;

namespace Branelor.WebUpdate
{
    /// <summary>
    /// A version offered by the update server.
    /// </summary>
    public class VersionInfo
    {
        public Version Version { get; set; }

        /// <summary>
        /// Where the installer of this version can be downloaded.
        /// </summary>
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// Result of an update check: the installed and the newest version.
    /// </summary>
    public class UpdateInfo
    {
        public UpdateInfo(Version currentVersion, VersionInfo newestVersion)
        {
            CurrentVersion = currentVersion;
            NewestVersion = newestVersion;
        }

        public Version CurrentVersion { get; private set; }

        public VersionInfo NewestVersion { get; private set; }

        public bool HasNewerVersion()
        {
            return NewestVersion.Version > CurrentVersion;
        }
    }
}
