/*
 * Updates the DLSS DLLs found by a scan of a game folder to the newest release versions, and
 * reports the outcome as counts, skip notes and error messages. UpdateAsync fetches the release
 * manifest once. For each file it picks a target version, checks that the update crosses no
 * incompatible major-version boundary, gets the file from the local cache or downloads it, backs
 * up the installed DLL and then swaps the new one in. The helper methods below reduce file
 * versions to a compatibility major number and replace the DLL through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace dlss_updater.Services
{
    internal static class GameFolderUpdateService
    {
        /// <summary>
        /// Problems with a single file are added to the result and the loop moves on, so one bad
        /// file does not stop the rest. An exception from the manifest fetch is not caught here and
        /// reaches the caller. Each ScannedFile that is updated has its Version changed in place.
        /// </summary>
        public static async Task<DlssUpdateResult> UpdateAsync(IList<ScannedFile> installedFiles, bool overwriteExistingBackups, IProgress<string> progress = null)
        {
            DlssUpdateResult result = new DlssUpdateResult();
            if (installedFiles == null || installedFiles.Count == 0)
            {
                result.Errors.Add("No supported DLSS files were found in the selected folder.");
                return result;
            }

            Dictionary<string, DlssReleaseAsset> manifest = await GetLatestManifestAsync(progress);
            // Several copies of the same DLL in different subfolders share one cache lookup or
            // download per target version within a run.
            Dictionary<string, string> downloadedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            int fileIndex = 0;
            foreach (ScannedFile installedFile in installedFiles)
            {
                fileIndex++;
                string fileName = Path.GetFileName(installedFile.Path);
                progress?.Report("Checking " + fileName + " (" + fileIndex + " of " + installedFiles.Count + ")…");

                DlssReleaseAsset latest;
                if (!manifest.TryGetValue(fileName, out latest))
                {
                    result.Errors.Add("No release entry was found for " + fileName + ".");
                    continue;
                }

                Version installedVersion;
                if (!Version.TryParse(installedFile.Version, out installedVersion))
                {
                    result.Errors.Add("Could not compare the version for " + installedFile.Path + ".");
                    continue;
                }

                // An nvngx_dlss.dll whose compatibility major is 1 is compared against the
                // separate legacy asset instead of the manifest entry.
                if (IsLegacyDlss(fileName, installedVersion))
                {
                    latest = DlssReleaseClient.GetLegacyDlssAsset();
                }

                Version latestVersion;
                if (!Version.TryParse(latest.Version, out latestVersion))
                {
                    result.Errors.Add("Could not compare the version for " + installedFile.Path + ".");
                    continue;
                }

                // An installed version that is equal or newer is only counted, and nothing on disk
                // is touched.
                if (latestVersion <= installedVersion)
                {
                    result.AlreadyCurrentFiles++;
                    continue;
                }

                if (!AreVersionsCompatible(fileName, installedVersion, latestVersion))
                {
                    result.SkippedFiles.Add("Skipped " + fileName + ": updating from " + installedVersion + " to " + latestVersion + " crosses an unsupported major version boundary.");
                    continue;
                }

                string downloadKey = fileName + "|" + latestVersion;
                string cachedPath;
                if (!downloadedFiles.TryGetValue(downloadKey, out cachedPath))
                {
                    if (DlssReleaseClient.TryGetCachedFile(fileName, latestVersion.ToString(), latest.Sha256, out cachedPath))
                    {
                        progress?.Report("Using cached " + fileName + "…");
                    }
                    else
                    {
                        try
                        {
                            progress?.Report("Downloading " + fileName + "…");
                            cachedPath = await DlssReleaseClient.DownloadToCacheAsync(latest.Url, fileName, latestVersion.ToString(), latest.Sha256);
                        }
                        catch (Exception ex)
                        {
                            result.Errors.Add("Could not download " + fileName + ": " + ex.Message);
                            // No entry is stored after a failed download, so a later file with the
                            // same key tries to download again.
                            continue;
                        }
                    }

                    downloadedFiles[downloadKey] = cachedPath;
                }

                try
                {
                    progress?.Report("Updating " + fileName + "…");
                    // The backup is made before the replace, so if it throws, the installed DLL is
                    // left as it was. Version is set only after ReplaceFile succeeds.
                    BackupArchiveService.CreateBackup(installedFile.Path, installedVersion.ToString(), overwriteExistingBackups);
                    ReplaceFile(cachedPath, installedFile.Path);
                    installedFile.Version = latestVersion.ToString();
                    result.UpdatedFiles++;
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Could not update " + installedFile.Path + ": " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Both versions are reduced to compatibility majors first. For example, 310.2.1 becomes 3
        /// and 2.4.0 stays 2. Those are different majors, but both lie in the 2/3 family, so the
        /// update is allowed. An update from 1 to 2 is rejected.
        /// </summary>
        private static bool AreVersionsCompatible(string fileName, Version installedVersion, Version latestVersion)
        {
            int installedCompatibilityMajor = GetDlssCompatibilityMajor(installedVersion.Major);
            int latestCompatibilityMajor = GetDlssCompatibilityMajor(latestVersion.Major);

            // Frame Generation keeps a family major version across SDK-format bumps,
            // unlike Super Resolution and Ray Reconstruction.
            if (string.Equals(fileName, "nvngx_dlssg.dll", StringComparison.OrdinalIgnoreCase))
            {
                // Frame Generation major 1 is treated as 3, so an installed 1.x can move to 3.x or
                // 3xx.
                installedCompatibilityMajor = NormalizeFrameGenerationMajor(installedCompatibilityMajor);
                latestCompatibilityMajor = NormalizeFrameGenerationMajor(latestCompatibilityMajor);
            }

            if (installedCompatibilityMajor == latestCompatibilityMajor)
            {
                return true;
            }

            return (installedCompatibilityMajor == 2 || installedCompatibilityMajor == 3) &&
                   (latestCompatibilityMajor == 2 || latestCompatibilityMajor == 3);
        }

        private static bool IsLegacyDlss(string fileName, Version installedVersion)
        {
            return string.Equals(fileName, "nvngx_dlss.dll", StringComparison.OrdinalIgnoreCase) &&
                GetDlssCompatibilityMajor(installedVersion.Major) == 1;
        }

        private static int NormalizeFrameGenerationMajor(int major)
        {
            return major == 1 ? 3 : major;
        }

        /// <summary>
        /// File majors of 100 or more hold the real major times 100, and integer division recovers
        /// it, so 310 gives 3 and 399 also gives 3. Values below 100 are used as they are.
        /// </summary>
        private static int GetDlssCompatibilityMajor(int fileVersionMajor)
        {
            return fileVersionMajor < 100 ? fileVersionMajor : fileVersionMajor / 100;
        }

        private static async Task<Dictionary<string, DlssReleaseAsset>> GetLatestManifestAsync(IProgress<string> progress)
        {
            progress?.Report("Checking for the latest DLSS versions…");
            return await DlssReleaseClient.GetLatestManifestAsync();
        }

        private static void ReplaceFile(string downloadedPath, string destinationPath)
        {
            // The temporary copy sits in the destination folder so that File.Replace works on one
            // volume. The GUID keeps the name unique, so the copy with overwrite set to false does
            // not collide with an existing file.
            string temporaryPath = Path.Combine(Path.GetDirectoryName(destinationPath), "." + Path.GetFileName(destinationPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(downloadedPath, temporaryPath, false);
                // The destination must already exist. A null backup argument means File.Replace
                // keeps no copy of the old file, which is why the backup was made earlier.
                File.Replace(temporaryPath, destinationPath, null);
            }
            catch
            {
                // The temporary file is removed on any failure, and the exception is rethrown so
                // that UpdateAsync records it.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }

                throw;
            }
        }
    }
}
