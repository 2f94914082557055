/*
 * Checks the two scanners on a temporary folder tree. FolderScanner finds a named DLL at any depth
 * and reads its file version. BackupScanner finds backup zips and takes each version from the file
 * name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dlss_updater.Services;
using Xunit;

namespace dlss_updater.Tests
{
    public class ScanTests
    {
        [Fact]
        public void FindFiles_FindsTheDllInNestedFoldersWithItsVersion()
        {
            using (TempFolder folder = new TempFolder())
            {
                string dll = TestFiles.WriteVersionedDll(folder.Combine("Game", "Bin", "x64", "nvngx_dlss.dll"), "3.7.10.0");

                // This is the two-argument overload, without a list for unreadable folders.
                List<ScannedFile> found = FolderScanner.FindFiles(folder.Path, "nvngx_dlss.dll");

                ScannedFile file = Assert.Single(found);
                Assert.Equal(dll, file.Path);
                // The version comes from the assembly file version that WriteVersionedDll wrote.
                Assert.Equal("3.7.10.0", file.Version);
            }
        }

        [Fact]
        public void FindFiles_ReadsUnknownForAFileWithoutVersionAndNothingFromAMissingFolder()
        {
            using (TempFolder folder = new TempFolder())
            {
                // Plain text has no version resource, so the version reads as Unknown.
                File.WriteAllText(folder.Combine("nvngx_dlssd.dll"), "not a DLL");

                Assert.Equal("Unknown", Assert.Single(FolderScanner.FindFiles(folder.Path, "nvngx_dlssd.dll")).Version);
                // A folder that does not exist gives an empty list rather than an exception.
                Assert.Empty(FolderScanner.FindFiles(folder.Combine("missing"), "nvngx_dlssd.dll"));
            }
        }

        [Fact]
        public void FindBackupFiles_FindsBackupsWithTheirVersionsAndSkipsOtherNames()
        {
            using (TempFolder folder = new TempFolder())
            {
                // The zips are empty, so each version can only come from the file name.
                File.WriteAllText(folder.Combine("nvngx_dlssg.dll.1.0.7.0.dubackup.zip"), string.Empty);
                File.WriteAllText(folder.Combine("Bin", "nvngx_dlss.dll.3.7.10.0.dubackup.zip"), string.Empty);
                // Neither of the next two names counts: nvngx_other is not one of the DLL names,
                // and the last name has no version between .dll and .dubackup.zip.
                File.WriteAllText(folder.Combine("Bin", "nvngx_other.dll.1.0.0.0.dubackup.zip"), string.Empty);
                File.WriteAllText(folder.Combine("Bin", "nvngx_dlss.dll.dubackup.zip"), string.Empty);

                List<ScannedFile> found = BackupScanner.FindBackupFiles(folder.Path);

                // The results are sorted because the scan order is not asserted.
                Assert.Equal(
                    new[] { "nvngx_dlss.dll.3.7.10.0.dubackup.zip 3.7.10.0", "nvngx_dlssg.dll.1.0.7.0.dubackup.zip 1.0.7.0" },
                    found.Select(file => Path.GetFileName(file.Path) + " " + file.Version).OrderBy(text => text));
            }
        }
    }
}
