/*
 * Runs GameFolderUpdateService.UpdateAsync against the local release server of
 * ReleaseServerFixture, which the collection shares across these tests. Each test writes versioned
 * DLLs into the release folder under a tag, and a dlss_manifest.json under latest. It then writes
 * installed DLLs into a temporary game folder and checks the summary, the Version fields of the
 * passed list, the files on disk and the backups left behind. The manifest is one shared file, so
 * every test replaces it before running an update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using dlss_updater.Services;
using Xunit;

namespace dlss_updater.Tests
{
    [Collection("GitHub stand-in")]
    public class UpdateTests
    {
        /// <summary>
        /// Manifest URLs start with this; the fixture's proxy sends them to the release folder,
        /// where download/TAG/NAME reads TAG/NAME and latest/download/NAME reads latest/NAME.
        /// </summary>
        private const string ReleaseUrl = "https://github.com/prinerio/dlss-updater-files/releases/";

        private readonly ReleaseServerFixture server;

        public UpdateTests(ReleaseServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task UpdateAsync_ReplacesOlderDllsFromTheRelease()
        {
            using (TempFolder game = new TempFolder())
            {
                string dlssSha256 = WriteReleaseDll("v310.2.1", "nvngx_dlss.dll", "310.2.1.0");
                WriteReleaseDll("latest", "nvngx_dlssg.dll", "310.2.1.0");
                WriteManifest(
                    Entry("nvngx_dlss.dll", "310.2.1.0", "download/v310.2.1/nvngx_dlss.dll", dlssSha256),
                    Entry("nvngx_dlssg.dll", "310.2.1.0", "latest/download/nvngx_dlssg.dll", null),
                    Entry("nvngx_dlssd.dll", "310.2.1.0", "latest/download/nvngx_dlssd.dll", new string('a', 64)));
                List<ScannedFile> installed = new List<ScannedFile>
                {
                    Installed(game.Combine("nvngx_dlss.dll"), "3.7.10.0"),
                    Installed(game.Combine("nvngx_dlssg.dll"), "1.0.7.0"),
                    Installed(game.Combine("nvngx_dlssd.dll"), "310.2.1.0")
                };

                DlssUpdateResult result = await GameFolderUpdateService.UpdateAsync(installed, false);

                // The skipped count is left out of the summary when nothing is skipped, while the
                // already-current count appears even at zero, as the cache test shows.
                Assert.Equal("Updated 2 file(s). 1 file(s) were already current.", result.GetSummary());
                // UpdateAsync writes the new versions into the ScannedFile objects it was given.
                Assert.Equal(new[] { "310.2.1.0", "310.2.1.0", "310.2.1.0" }, installed.ConvertAll(file => file.Version));
                Assert.Equal("310.2.1.0", Assert.Single(FolderScanner.FindFiles(game.Path, "nvngx_dlssg.dll")).Version);
                // Backups are named by the version that was replaced; the already-current dlssd
                // gets none.
                Assert.Equal(
                    new[] { "nvngx_dlss.dll.3.7.10.0.dubackup.zip", "nvngx_dlssg.dll.1.0.7.0.dubackup.zip" },
                    BackupScanner.FindBackupFiles(game.Path).ConvertAll(backup => Path.GetFileName(backup.Path)).OrderBy(name => name));
            }
        }

        [Fact]
        public async Task UpdateAsync_PairsVersionsByTheirCompatibilityMajor()
        {
            using (TempFolder game = new TempFolder())
            {
                string sha256 = WriteReleaseDll("v310.3.0", "nvngx_dlssd.dll", "310.3.0.0");
                // Only dlssd is put in the release and the dlss entry's URL has no file behind it,
                // so the test also shows that dlss is never downloaded.
                WriteManifest(
                    Entry("nvngx_dlss.dll", "310.3.0.0", "download/v310.3.0/nvngx_dlss.dll", sha256),
                    Entry("nvngx_dlssd.dll", "310.3.0.0", "download/v310.3.0/nvngx_dlssd.dll", sha256));
                List<ScannedFile> installed = new List<ScannedFile>
                {
                    // Compared with the pinned legacy 1.3.2.0 release, not skipped against 310.x.
                    Installed(game.Combine("nvngx_dlss.dll"), "1.3.5.0"),
                    Installed(game.Combine("old", "nvngx_dlssd.dll"), "1.0.0.0"),
                    Installed(game.Combine("new", "nvngx_dlssd.dll"), "2.2.0.0")
                };

                DlssUpdateResult result = await GameFolderUpdateService.UpdateAsync(installed, false);

                Assert.Equal("Updated 1 file(s). 1 file(s) were already current. 1 file(s) skipped for version compatibility.", result.GetSummary());
                Assert.Contains("nvngx_dlssd.dll: updating from 1.0.0.0 to 310.3.0.0", Assert.Single(result.SkippedFiles));
                Assert.Equal(new[] { "1.3.5.0", "1.0.0.0", "310.3.0.0" }, installed.ConvertAll(file => file.Version));
            }
        }

        [Fact]
        public async Task UpdateAsync_ReportsWhatItCannotUpdate()
        {
            // An empty list ends in a single error rather than an exception.
            Assert.Equal("No supported DLSS files were found in the selected folder.", Assert.Single((await GameFolderUpdateService.UpdateAsync(new List<ScannedFile>(), false)).Errors));

            using (TempFolder game = new TempFolder())
            {
                WriteReleaseDll("v310.4.0", "nvngx_dlss.dll", "310.4.0.0");
                // A 64-character hex hash that does not match the release file.
                WriteManifest(Entry("nvngx_dlss.dll", "310.4.0.0", "download/v310.4.0/nvngx_dlss.dll", new string('b', 64)));
                List<ScannedFile> installed = new List<ScannedFile> { Installed(game.Combine("nvngx_dlss.dll"), "3.1.0.0") };
                byte[] before = File.ReadAllBytes(installed[0].Path);

                DlssUpdateResult result = await GameFolderUpdateService.UpdateAsync(installed, false);

                Assert.StartsWith("Could not download nvngx_dlss.dll: The SHA-256 check failed", Assert.Single(result.Errors));
                Assert.Equal(0, result.UpdatedFiles);
                // A failed hash check leaves the installed bytes unchanged and creates no backup,
                // so the check comes before anything on disk changes.
                Assert.Equal(before, File.ReadAllBytes(installed[0].Path));
                Assert.Empty(BackupScanner.FindBackupFiles(game.Path));

                // No sha256 in the manifest and no asset of that name in the release.
                WriteManifest(Entry("nvngx_dlssd.dll", "310.4.0.0", "latest/download/nvngx_dlssd.dll", null));
                // The installed dlss is not even in this manifest, yet the whole call throws
                // instead of recording an error.
                await Assert.ThrowsAsync<InvalidDataException>(() => GameFolderUpdateService.UpdateAsync(installed, false));
            }
        }

        [Fact]
        public async Task UpdateAsync_UsesTheCachedFileForTheSameReleaseAgain()
        {
            using (TempFolder game = new TempFolder())
            {
                string sha256 = WriteReleaseDll("v310.5.0", "nvngx_dlss.dll", "310.5.0.0");
                WriteManifest(Entry("nvngx_dlss.dll", "310.5.0.0", "download/v310.5.0/nvngx_dlss.dll", sha256));
                // The first run downloads the file and caches it under the data folder that the
                // fixture set.
                Assert.Equal(1, (await GameFolderUpdateService.UpdateAsync(new List<ScannedFile> { Installed(game.Combine("first", "nvngx_dlss.dll"), "3.5.0.0") }, false)).UpdatedFiles);

                // With the release file gone, only the cache can serve the second run.
                File.Delete(Path.Combine(server.ReleaseFolder, "v310.5.0", "nvngx_dlss.dll"));
                DlssUpdateResult result = await GameFolderUpdateService.UpdateAsync(new List<ScannedFile> { Installed(game.Combine("second", "nvngx_dlss.dll"), "3.5.0.0") }, false);

                // Zero files are current and one is updated, from a release file that no longer
                // exists.
                Assert.Equal("Updated 1 file(s). 0 file(s) were already current.", result.GetSummary());
                Assert.Equal("310.5.0.0", Assert.Single(FolderScanner.FindFiles(game.Combine("second"), "nvngx_dlss.dll")).Version);
            }
        }

        /// <summary>
        /// Writes a real versioned DLL and describes it the way a scan would.
        /// </summary>
        private ScannedFile Installed(string path, string version)
        {
            TestFiles.WriteVersionedDll(path, version);
            return new ScannedFile { Path = path, Version = version };
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256, the same format as the manifest's sha256 field.
        /// </summary>
        private string WriteReleaseDll(string tag, string fileName, string version)
        {
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(server.ReleaseFolder, tag)).FullName, fileName);
            TestFiles.WriteVersionedDll(path, version);
            return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        }

        private static string Entry(string fileName, string version, string releasePath, string sha256)
        {
            return "\"" + fileName + "\": { \"version\": \"" + version + "\", \"url\": \"" + ReleaseUrl + releasePath + "\""
                + (sha256 == null ? string.Empty : ", \"sha256\": \"" + sha256 + "\"") + " }";
        }

        /// <summary>
        /// Replaces the whole manifest with the entries wrapped in one JSON object; the latest
        /// folder is created because no DLL may have been written there yet.
        /// </summary>
        private void WriteManifest(params string[] entries)
        {
            Directory.CreateDirectory(Path.Combine(server.ReleaseFolder, "latest"));
            File.WriteAllText(Path.Combine(server.ReleaseFolder, "latest", "dlss_manifest.json"), "{ " + string.Join(", ", entries) + " }");
        }
    }
}
