/*
 * Recursively finds files matching a name pattern under a folder and records each one's file
 * version. Folders that can't be listed go into the optional warningPaths collection, and the walk
 * carries on.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace dlss_updater.Services
{
    /// <summary>
    /// A found file's full path and version text, either read from the file itself or taken from a
    /// backup's name.
    /// </summary>
    internal class ScannedFile
    {
        public string Path { get; set; }

        public string Version { get; set; }
    }

    internal static class FolderScanner
    {
        /// <summary>
        /// fileName is passed to Directory.GetFiles as a search pattern, so it may hold wildcards;
        /// a null, empty or missing folder gives an empty list.
        /// </summary>
        public static List<ScannedFile> FindFiles(string folderPath, string fileName, ICollection<string> warningPaths = null)
        {
            List<ScannedFile> results = new List<ScannedFile>();

            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                return results;
            }

            SearchDirectory(folderPath, fileName, results, warningPaths);

            return results;
        }

        private static void SearchDirectory(string folderPath, string fileName, List<ScannedFile> results, ICollection<string> warningPaths)
        {
            try
            {
                // Lists this folder only; deeper folders are reached through the recursion below.
                string[] foundFiles = Directory.GetFiles(folderPath, fileName);

                foreach (string file in foundFiles)
                {
                    results.Add(new ScannedFile
                    {
                        Path = file,
                        Version = GetFileVersion(file)
                    });
                }
            }
            catch
            {
                if (warningPaths != null)
                {
                    warningPaths.Add(folderPath);
                }
            }

            // A failed file listing still lets subfolders be searched; a failed folder listing
            // stops descent here.
            string[] subDirs;

            try
            {
                subDirs = Directory.GetDirectories(folderPath);
            }
            catch
            {
                if (warningPaths != null)
                {
                    warningPaths.Add(folderPath);
                }

                return;
            }

            foreach (string subDir in subDirs)
            {
                SearchDirectory(subDir, fileName, results, warningPaths);
            }
        }

        private static string GetFileVersion(string filePath)
        {
            try
            {
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);

                if (!string.IsNullOrEmpty(versionInfo.FileVersion))
                {
                    return versionInfo.FileVersion.Replace(",", ".");
                }
            }
            catch
            {
            }

            return "Unknown";
        }
    }
}
