/*
 * Walks a folder tree and lists every backup zip whose name follows the scheme
 * BackupArchiveService writes, recording the version text taken from the name. Folders that can't
 * be listed are added to the optional warningPaths collection, and the walk continues elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace dlss_updater.Services
{
    internal static class BackupScanner
    {
        /// <summary>
        /// Uses the same naming rule as BackupArchiveService but captures only the version. The
        /// text is kept unparsed, so a backup with a malformed version still appears in the list.
        /// </summary>
        private static readonly Regex BackupFileNamePattern = new Regex(
            @"^nvngx(?:_dlss(?:d|g)?)?\.dll\.(?<version>.+)\.dubackup\.zip$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A null, empty or missing folder gives an empty list.
        /// </summary>
        public static List<ScannedFile> FindBackupFiles(string folderPath, ICollection<string> warningPaths = null)
        {
            List<ScannedFile> results = new List<ScannedFile>();

            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                return results;
            }

            SearchDirectory(folderPath, results, warningPaths);

            return results;
        }

        private static void SearchDirectory(string folderPath, List<ScannedFile> results, ICollection<string> warningPaths)
        {
            try
            {
                // The wildcard is only a coarse filter; the regex below rejects names it lets
                // through that don't start with one of the four DLL names.
                string[] foundFiles = Directory.GetFiles(folderPath, "nvngx*.dubackup.zip");

                foreach (string foundFile in foundFiles)
                {
                    Match match = BackupFileNamePattern.Match(Path.GetFileName(foundFile));

                    if (!match.Success)
                    {
                        continue;
                    }

                    results.Add(new ScannedFile
                    {
                        Path = foundFile,
                        Version = match.Groups["version"].Value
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

            // Subfolders are still searched when only the file listing failed; a failure here
            // stops descent below this folder.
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
                SearchDirectory(subDir, results, warningPaths);
            }
        }
    }
}
