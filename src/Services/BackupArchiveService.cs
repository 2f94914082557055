/*
 * Zips a DLL into a versioned backup beside it, and later restores or deletes backups chosen from
 * a scan. CreateBackup and RestoreBackup both write a uniquely named staging file first and only
 * then move or replace the target; if any step fails they delete the staging file and rethrow.
 * RestoreLatestBackups reads the DLL name and version back out of each backup's file name, using
 * the naming scheme CreateBackup writes. It keeps the highest version per destination, restores it
 * and deletes that zip. Restore and delete report per-file outcomes in a BackupOperationResult
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace dlss_updater.Services
{
    internal static class BackupArchiveService
    {
        private static readonly Regex BackupFileNamePattern = new Regex(
            @"^(?<dll>nvngx(?:_dlss(?:d|g)?)?\.dll)\.(?<version>.+)\.dubackup\.zip$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the backup path whether a new archive was written or an existing one was kept;
        /// throws if the DLL can't be read or the archive can't be written.
        /// </summary>
        public static string CreateBackup(string dllPath, string version, bool overwriteExisting)
        {
            string backupPath = Path.Combine(
                Path.GetDirectoryName(dllPath),
                Path.GetFileName(dllPath) + "." + version + ".dubackup.zip");

            // An existing backup of the same DLL and version is kept, and the DLL is not read,
            // unless overwriting is requested.
            if (File.Exists(backupPath) && !overwriteExisting)
            {
                return backupPath;
            }

            // The GUID suffix makes the staging name unique, so CreateNew below does not collide
            // with a leftover file, and the real backup is untouched until the archive is
            // complete.
            string stagingPath = backupPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                using (FileStream output = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, false))
                {
                    // The single entry is named after the DLL alone, which is the name
                    // RestoreBackup looks for at the archive root.
                    ZipArchiveEntry entry = archive.CreateEntry(Path.GetFileName(dllPath), CompressionLevel.Optimal);
                    using (FileStream input = File.OpenRead(dllPath))
                    using (Stream entryStream = entry.Open())
                    {
                        input.CopyTo(entryStream);
                    }
                }

                // The archive stream is disposed by this point, so the staging file is complete.
                // Replace is used when a backup already exists because Move does not overwrite an
                // existing target.
                if (File.Exists(backupPath))
                {
                    File.Replace(stagingPath, backupPath, null);
                }
                else
                {
                    File.Move(stagingPath, backupPath);
                }

                return backupPath;
            }
            catch
            {
                // Removes the partial staging file so a failure leaves no stray .tmp file beside
                // the DLL.
                if (File.Exists(stagingPath))
                {
                    File.Delete(stagingPath);
                }

                throw;
            }
        }

        /// <summary>
        /// Null input yields a single error; an empty list yields a result with zero counts. Each
        /// problem is recorded in Errors and processing moves on to the next backup.
        /// </summary>
        public static BackupOperationResult RestoreLatestBackups(IList<ScannedFile> backups)
        {
            BackupOperationResult result = new BackupOperationResult();
            // Keyed case-insensitively by the DLL path a backup would restore to, so backups for
            // the same DLL in the same folder compete and only one of them is restored.
            Dictionary<string, ScannedFile> latestBackups = new Dictionary<string, ScannedFile>(StringComparer.OrdinalIgnoreCase);

            if (backups == null)
            {
                result.Errors.Add("No backups were selected.");
                return result;
            }

            foreach (ScannedFile backup in backups)
            {
                Match match = BackupFileNamePattern.Match(Path.GetFileName(backup.Path));

                if (!match.Success)
                {
                    result.Errors.Add("Unrecognized backup file: " + backup.Path);
                    continue;
                }

                Version version;
                // Version.TryParse accepts two to four numeric parts, so version text such as
                // "Unknown" is reported here and skipped.
                if (!Version.TryParse(match.Groups["version"].Value, out version))
                {
                    result.Errors.Add("Could not read the backup version: " + backup.Path);
                    continue;
                }

                // The DLL name taken from the backup's file name, joined to the backup's folder,
                // gives the file that will be overwritten.
                string destinationPath = Path.Combine(
                    Path.GetDirectoryName(backup.Path),
                    match.Groups["dll"].Value);

                ScannedFile existing;
                if (!latestBackups.TryGetValue(destinationPath, out existing))
                {
                    latestBackups[destinationPath] = backup;
                    continue;
                }

                Version existingVersion;
                if (Version.TryParse(BackupFileNamePattern.Match(Path.GetFileName(existing.Path)).Groups["version"].Value, out existingVersion) && version > existingVersion)
                {
                    latestBackups[destinationPath] = backup;
                }
            }

            foreach (KeyValuePair<string, ScannedFile> latest in latestBackups)
            {
                try
                {
                    // RestoreBackup throws on any failure, so the counter and the deletion below
                    // run only after the DLL was actually written.
                    RestoreBackup(latest.Value.Path, latest.Key);
                    result.RestoredFiles++;

                    try
                    {
                        File.Delete(latest.Value.Path);
                        result.DeletedFiles++;
                    }
                    catch (Exception deleteEx)
                    {
                        // A restore whose zip cannot be deleted still counts as restored; only the
                        // leftover zip is reported.
                        result.Errors.Add("Restored " + latest.Key + " but could not delete its backup " + latest.Value.Path + ": " + deleteEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Could not restore " + latest.Key + ": " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes exactly the listed files, with no parsing or grouping; one failure does not stop
        /// the rest.
        /// </summary>
        public static BackupOperationResult DeleteBackups(IList<ScannedFile> backups)
        {
            BackupOperationResult result = new BackupOperationResult();

            if (backups == null)
            {
                result.Errors.Add("No backups were selected.");
                return result;
            }

            foreach (ScannedFile backup in backups)
            {
                try
                {
                    File.Delete(backup.Path);
                    result.DeletedFiles++;
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Could not delete " + backup.Path + ": " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Extracts the DLL entry to a dot-prefixed staging file in the destination folder, then
        /// swaps it in. Throws InvalidDataException when the archive holds no matching entry or
        /// more than one.
        /// </summary>
        private static void RestoreBackup(string backupPath, string destinationPath)
        {
            string fileName = Path.GetFileName(destinationPath);
            string stagingPath = Path.Combine(Path.GetDirectoryName(destinationPath), "." + fileName + "." + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                using (FileStream input = File.OpenRead(backupPath))
                using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, false))
                {
                    ZipArchiveEntry dllEntry = null;

                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // FullName includes any folder path inside the archive, so only an entry
                        // at the archive root named exactly as the DLL (ignoring case) is
                        // accepted.
                        if (!string.Equals(entry.FullName, fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Two matching entries would make the choice ambiguous, so the restore is
                        // refused.
                        if (dllEntry != null)
                        {
                            throw new InvalidDataException("The backup contains duplicate DLL entries.");
                        }

                        dllEntry = entry;
                    }

                    if (dllEntry == null)
                    {
                        throw new InvalidDataException("The backup does not contain " + fileName + ".");
                    }

                    using (Stream entryStream = dllEntry.Open())
                    using (FileStream output = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        entryStream.CopyTo(output);
                    }
                }

                // Replace is used when the DLL still exists and Move when it has been removed,
                // mirroring the swap in CreateBackup.
                if (File.Exists(destinationPath))
                {
                    File.Replace(stagingPath, destinationPath, null);
                }
                else
                {
                    File.Move(stagingPath, destinationPath);
                }
            }
            catch
            {
                // Deletes the staging copy and rethrows, so RestoreLatestBackups records the error
                // for this destination.
                if (File.Exists(stagingPath))
                {
                    File.Delete(stagingPath);
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Counters and error messages collected by a restore or delete run; each operation fills only
    /// the counters it touches.
    /// </summary>
    internal sealed class BackupOperationResult
    {
        public List<string> Errors { get; } = new List<string>();

        public int RestoredFiles { get; set; }

        public int DeletedFiles { get; set; }

        /// <summary>
        /// The restoring flag selects which counter is reported, e.g. "Restored 2 file(s)."; any
        /// errors follow after a blank line, one per line.
        /// </summary>
        public string GetSummary(bool restoring)
        {
            string summary = restoring
                ? "Restored " + RestoredFiles + " file(s)."
                : "Deleted " + DeletedFiles + " backup file(s).";

            if (Errors.Count > 0)
            {
                summary += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, Errors);
            }

            return summary;
        }
    }
}
