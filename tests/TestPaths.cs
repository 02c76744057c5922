using System;
using System.IO;

namespace DataManager.Tests
{
    /// <summary>
    /// Folders of the repository that tests read from.
    /// </summary>
    public static class TestPaths
    {
        /// <summary>The repository root: the first folder above the test output that holds DataManager.sln.</summary>
        public static string RepoRoot
        {
            get
            {
                // The search starts in the test output folder and moves up one parent at a time
                // until a folder holds the solution file.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "DataManager.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>The app's ConfigFiles folder (MEA layouts).</summary>
        public static string ConfigFiles => Path.Combine(RepoRoot, "DataManagerMain", "ConfigFiles");
    }
}
