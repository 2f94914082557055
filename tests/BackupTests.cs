/*
 * Exercises BackupArchiveService on real files in a temporary folder: it makes versioned zip
 * backups of a DLL, restores the highest-versioned backup for each DLL, and deletes backups.
 * BackupScanner and FolderScanner then check the result on disk. Several tests first write a small
 * managed assembly with a chosen file version, so that the scanners read that version back.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using dlss_updater.Services;
using Xunit;

namespace dlss_updater.Tests
{
    public class BackupTests
    {
        [Fact]
        public void CreateBackup_ZipsTheDll()
        {
            using (TempFolder folder = new TempFolder())
            {
                string dll = TestFiles.WriteVersionedDll(folder.Combine("nvngx_dlss.dll"), "3.1.0.0");

                string backup = BackupArchiveService.CreateBackup(dll, "3.1.0.0", false);

                Assert.Equal(dll + ".3.1.0.0.dubackup.zip", backup);
                Assert.Equal(File.ReadAllBytes(dll), ReadEntry(backup, "nvngx_dlss.dll"));
            }
        }

        [Fact]
        public void CreateBackup_KeepsAnExistingBackupUnlessAskedToOverwrite()
        {
            using (TempFolder folder = new TempFolder())
            {
                string dll = folder.Combine("nvngx_dlss.dll");
                File.WriteAllText(dll, "first");
                string backup = BackupArchiveService.CreateBackup(dll, "3.1.0.0", false);
                File.WriteAllText(dll, "second");

                // Same version with overwrite false: the existing zip keeps the "first" content
                // instead of taking the current file.
                BackupArchiveService.CreateBackup(dll, "3.1.0.0", false);
                Assert.Equal("first", System.Text.Encoding.UTF8.GetString(ReadEntry(backup, "nvngx_dlss.dll")));

                // With overwrite true, the same zip name is rewritten with the current "second"
                // content.
                BackupArchiveService.CreateBackup(dll, "3.1.0.0", true);
                Assert.Equal("second", System.Text.Encoding.UTF8.GetString(ReadEntry(backup, "nvngx_dlss.dll")));
            }
        }

        [Fact]
        public void RestoreLatestBackups_RestoresTheHighestVersionAndDeletesItsBackup()
        {
            using (TempFolder folder = new TempFolder())
            {
                string dll = folder.Combine("Bin", "nvngx_dlss.dll");
                TestFiles.WriteVersionedDll(dll, "3.7.10.0");
                string latest = BackupArchiveService.CreateBackup(dll, "3.7.10.0", false);
                TestFiles.WriteVersionedDll(dll, "3.1.0.0");
                string older = BackupArchiveService.CreateBackup(dll, "3.1.0.0", false);
                // The installed DLL is newer than both backups, so restoring does not depend on
                // the installed version being lower.
                TestFiles.WriteVersionedDll(dll, "310.2.1.0");

                BackupOperationResult result = BackupArchiveService.RestoreLatestBackups(BackupScanner.FindBackupFiles(folder.Path));

                Assert.Equal("Restored 1 file(s).", result.GetSummary(true));
                Assert.Equal("3.7.10.0", Assert.Single(FolderScanner.FindFiles(folder.Path, "nvngx_dlss.dll")).Version);
                // The restored backup is removed while the older one stays.
                Assert.False(File.Exists(latest));
                Assert.True(File.Exists(older));
            }
        }

        [Fact]
        public void RestoreLatestBackups_ReportsBadBackupsAndGoesOnWithTheOthers()
        {
            using (TempFolder folder = new TempFolder())
            {
                string dll = TestFiles.WriteVersionedDll(folder.Combine("Good", "nvngx_dlssd.dll"), "310.1.0.0");
                BackupArchiveService.CreateBackup(dll, "310.1.0.0", false);
                // With the DLL gone, the restore has to recreate it from the zip rather than
                // replace an existing file.
                File.Delete(dll);
                // This zip is named like a backup but holds only readme.txt, so its restore has to
                // fail.
                string withoutDll = folder.Combine("Bad", "nvngx_dlssg.dll.1.0.0.0.dubackup.zip");
                using (ZipArchive archive = ZipFile.Open(withoutDll, ZipArchiveMode.Create))
                {
                    archive.CreateEntry("readme.txt");
                }

                List<ScannedFile> backups = BackupScanner.FindBackupFiles(folder.Path);
                // This name has no backup pattern and the file does not exist; the test expects it
                // to be rejected by its name alone.
                backups.Add(new ScannedFile { Path = folder.Combine("Bad", "backup.zip"), Version = "1.0" });
                BackupOperationResult result = BackupArchiveService.RestoreLatestBackups(backups);

                Assert.Equal(1, result.RestoredFiles);
                Assert.True(File.Exists(dll));
                // The errors are sorted because their order is not asserted; the failed restore
                // names the DLL path the backup would have restored to, which is the zip name
                // without its version and suffix.
                Assert.Equal(
                    new[]
                    {
                        "Could not restore " + folder.Combine("Bad", "nvngx_dlssg.dll") + ": The backup does not contain nvngx_dlssg.dll.",
                        "Unrecognized backup file: " + folder.Combine("Bad", "backup.zip")
                    },
                    result.Errors.OrderBy(error => error));
                // A failed restore leaves its backup in place.
                Assert.True(File.Exists(withoutDll));
            }
        }

        [Fact]
        public void DeleteBackups_DeletesAndCountsThemAndReportsOneThatCannotBeDeleted()
        {
            using (TempFolder folder = new TempFolder())
            {
                string dll = folder.Combine("nvngx_dlss.dll");
                File.WriteAllText(dll, "dll");
                BackupArchiveService.CreateBackup(dll, "3.1.0.0", false);
                BackupArchiveService.CreateBackup(dll, "3.7.10.0", false);
                // A directory with a backup's name cannot be deleted as a file, and the scanner
                // does not list it, so it is added by hand.
                string directory = Directory.CreateDirectory(folder.Combine("nvngx_dlssg.dll.1.0.0.0.dubackup.zip")).FullName;

                List<ScannedFile> backups = BackupScanner.FindBackupFiles(folder.Path);
                backups.Add(new ScannedFile { Path = directory, Version = "1.0.0.0" });
                BackupOperationResult result = BackupArchiveService.DeleteBackups(backups);

                Assert.Equal(2, result.DeletedFiles);
                Assert.StartsWith("Could not delete " + directory + ": ", Assert.Single(result.Errors));
                // The empty rescan shows that both zips are gone and that the directory, which
                // still exists, is not taken as a backup file.
                Assert.Empty(BackupScanner.FindBackupFiles(folder.Path));
            }
        }

        /// <summary>
        /// Returns the bytes of the named entry after asserting that the zip holds exactly that
        /// single entry, with no folder in its name.
        /// </summary>
        private static byte[] ReadEntry(string zipPath, string entryName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            using (MemoryStream content = new MemoryStream())
            {
                ZipArchiveEntry entry = Assert.Single(archive.Entries);
                Assert.Equal(entryName, entry.FullName);
                entry.Open().CopyTo(content);
                return content.ToArray();
            }
        }
    }
}
