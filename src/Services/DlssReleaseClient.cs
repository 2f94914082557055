/*
 * Fetches the published list of DLSS DLL releases, checks each download against a SHA-256 hash and
 * keeps verified copies in a per-user cache. GetLatestManifestAsync reads a JSON manifest keyed by
 * DLL file name and keeps only supported names with a GitHub release URL under one fixed
 * repository path. It fills missing hashes from the release API's asset digests. TryGetCachedFile
 * looks for a verified cached copy, and DownloadToCacheAsync downloads, verifies and stores one;
 * both reject a file whose hash differs. A fixed legacy asset for an older nvngx_dlss.dll is
 * exempt from cache cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace dlss_updater.Services
{
    /// <summary>
    /// One manifest entry: the DLL version, its download URL and a SHA-256 hex hash, which may be
    /// absent from the JSON.
    /// </summary>
    [DataContract]
    internal sealed class DlssReleaseAsset
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "sha256", EmitDefaultValue = false)]
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Only the assets list of the release API's response is read; other JSON fields are ignored.
    /// </summary>
    [DataContract]
    internal sealed class GitHubRelease
    {
        [DataMember(Name = "assets")]
        public List<GitHubReleaseAsset> Assets { get; set; }
    }

    [DataContract]
    internal sealed class GitHubReleaseAsset
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Expected in the form "sha256:" followed by 64 hex digits;
        /// GetLatestReleaseAssetSha256Async ignores any other form.
        /// </summary>
        [DataMember(Name = "digest")]
        public string Digest { get; set; }
    }

    internal static class DlssReleaseClient
    {
        private const string ManifestUrl = "https://github.com/prinerio/dlss-updater-files/releases/latest/download/dlss_manifest.json";
        private const string LatestReleaseApiUrl = "https://api.github.com/repos/prinerio/dlss-updater-files/releases/latest";

        /// <summary>
        /// The legacy DLL's version, URL and hash are fixed here rather than read from the
        /// manifest.
        /// </summary>
        private const string LegacyDlssFileName = "nvngx_dlss.dll";
        private const string LegacyDlssVersion = "1.3.2.0";
        private const string LegacyDlssUrl = "https://github.com/prinerio/dlss-updater-files/releases/download/v1.3.2/nvngx_dlss.dll";
        private const string LegacyDlssSha256 = "53271884b0f3e89af0de27f6373d727101e61a711f3b6e3f9d0a775b32d278c0";

        /// <summary>
        /// Every request from the shared client carries this User-Agent header, which the GitHub
        /// API expects.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("DLSSUpdater", "1.0"));
            return client;
        }

        /// <summary>
        /// One client for the whole process, reused for manifest, API and file requests.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// Throws if a download fails, if any kept entry ends up without a valid hash, or if no
        /// supported entry remains. Otherwise every returned entry has a lowercase 64-digit hash.
        /// </summary>
        public static async Task<Dictionary<string, DlssReleaseAsset>> GetLatestManifestAsync()
        {
            string json = await HttpClient.GetStringAsync(ManifestUrl);

            // Simple dictionary format reads a plain JSON object, such as {"nvngx_dlss.dll":
            // {"version": ..., "url": ..., "sha256": ...}}, as a dictionary keyed by property
            // name.
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(
                typeof(Dictionary<string, DlssReleaseAsset>),
                settings);

            Dictionary<string, DlssReleaseAsset> rawManifest;

            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                rawManifest = (Dictionary<string, DlssReleaseAsset>)serializer.ReadObject(stream);
            }

            // Keys ignore letter case, so a lookup with a name like "NVNGX_DLSS.DLL" still finds
            // its entry.
            Dictionary<string, DlssReleaseAsset> manifest = new Dictionary<string, DlssReleaseAsset>(StringComparer.OrdinalIgnoreCase);
            // Stays null until an entry lacks a hash, so the release API is called at most once,
            // and not at all when the manifest carries every hash.
            Dictionary<string, string> releaseAssetHashes = null;

            foreach (KeyValuePair<string, DlssReleaseAsset> item in rawManifest)
            {
                // Entries that fail these checks are dropped without any error.
                if (!IsSupportedDll(item.Key) || item.Value == null || string.IsNullOrWhiteSpace(item.Value.Version) || !IsTrustedDownloadUrl(item.Value.Url))
                {
                    continue;
                }

                if (!IsSha256(item.Value.Sha256))
                {
                    if (releaseAssetHashes == null)
                    {
                        releaseAssetHashes = await GetLatestReleaseAssetSha256Async();
                    }

                    // Digests are matched by asset name, so a manifest key must equal the uploaded
                    // file's name, ignoring case.
                    if (releaseAssetHashes.TryGetValue(item.Key, out string digest))
                    {
                        item.Value.Sha256 = digest;
                    }
                }

                // A missing hash fails the whole manifest, not just this entry, so no download
                // without a hash to check is ever returned.
                if (!IsSha256(item.Value.Sha256))
                {
                    throw new InvalidDataException("GitHub did not provide a SHA-256 digest for " + item.Key + ".");
                }

                item.Value.Sha256 = item.Value.Sha256.ToLowerInvariant();
                manifest[item.Key] = item.Value;
            }

            // Reached, for example, when the manifest holds only unknown names or URLs outside the
            // allowed path.
            if (manifest.Count == 0)
            {
                throw new InvalidDataException("The release manifest did not contain any supported DLSS files.");
            }

            return manifest;
        }

        /// <summary>
        /// Returns a new object on each call, so a caller changing it does not affect later calls.
        /// </summary>
        public static DlssReleaseAsset GetLegacyDlssAsset()
        {
            return new DlssReleaseAsset
            {
                Version = LegacyDlssVersion,
                Url = LegacyDlssUrl,
                Sha256 = LegacyDlssSha256
            };
        }

        /// <summary>
        /// Returns a new temp file that the caller must delete; the GUID in the name keeps
        /// downloads of the same file name apart.
        /// </summary>
        public static async Task<string> DownloadToTemporaryFileAsync(string url, string fileName)
        {
            string temporaryPath = Path.Combine(Path.GetTempPath(), "dlss-updater-" + Guid.NewGuid().ToString("N") + "-" + fileName);

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
                // instead of being buffered first; EnsureSuccessStatusCode throws on a non-success
                // status.
                using (HttpResponseMessage response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    using (Stream source = await response.Content.ReadAsStreamAsync())
                    using (FileStream destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await source.CopyToAsync(destination);
                    }
                }

                return temporaryPath;
            }
            catch
            {
                // A failed or partial download leaves no temp file behind.
                TryDeleteFile(temporaryPath);
                throw;
            }
        }

        /// <summary>
        /// cachedPath is set even when false is returned. Returns true only for a non-empty file
        /// whose hash matches. A mismatched file is deleted, so an invalid expectedSha256 also
        /// deletes it, and any I/O error just counts as a miss.
        /// </summary>
        public static bool TryGetCachedFile(string fileName, string version, string expectedSha256, out string cachedPath)
        {
            cachedPath = GetCachedFilePath(fileName, version);

            try
            {
                if (!File.Exists(cachedPath) || new FileInfo(cachedPath).Length == 0)
                {
                    return false;
                }

                if (FileMatchesSha256(cachedPath, expectedSha256))
                {
                    return true;
                }

                TryDeleteFile(cachedPath);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidDataException on a hash mismatch, leaving the cache unchanged. On success
        /// it returns the cache path, e.g. "...\Cache\nvngx_dlss.dll.3.7.10.0.cache".
        /// </summary>
        public static async Task<string> DownloadToCacheAsync(string url, string fileName, string version, string expectedSha256)
        {
            string cacheDirectory = GetCacheDirectory();
            string cachePath = GetCachedFilePath(fileName, version);

            Directory.CreateDirectory(cacheDirectory);

            string downloadedPath = null;
            string stagingPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                downloadedPath = await DownloadToTemporaryFileAsync(url, fileName);

                if (!FileMatchesSha256(downloadedPath, expectedSha256))
                {
                    throw new InvalidDataException("The SHA-256 check failed for " + fileName + ". The download was discarded.");
                }

                // The verified file is copied beside the cache entry first, so the cache entry is
                // only ever swapped for a complete file.
                File.Copy(downloadedPath, stagingPath, false);

                if (File.Exists(cachePath))
                {
                    File.Replace(stagingPath, cachePath, null);
                }
                else
                {
                    File.Move(stagingPath, cachePath);
                }

                // Storing a normal version removes older cached versions of that DLL. Storing the
                // legacy one removes nothing, so a newer cached nvngx_dlss.dll survives.
                if (!IsLegacyDlss(fileName, version))
                {
                    RemoveOlderCachedVersions(cacheDirectory, fileName, cachePath);
                }

                return cachePath;
            }
            finally
            {
                // Runs on success too: the temp download is always removed, and the staging file
                // still exists only if the swap did not happen.
                TryDeleteFile(downloadedPath);
                TryDeleteFile(stagingPath);
            }
        }

        /// <summary>
        /// Best-effort delete: null, empty or missing paths and any deletion error are ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from asset name to hex digest. Assets without a usable
        /// "sha256:" digest are left out, and a release with no assets gives an empty map. Throws
        /// if the request fails.
        /// </summary>
        private static async Task<Dictionary<string, string>> GetLatestReleaseAssetSha256Async()
        {
            using (HttpResponseMessage response = await HttpClient.GetAsync(LatestReleaseApiUrl))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GitHubRelease));
                GitHubRelease release;

                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    release = (GitHubRelease)serializer.ReadObject(stream);
                }

                Dictionary<string, string> digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (release?.Assets != null)
                {
                    foreach (GitHubReleaseAsset asset in release.Assets)
                    {
                        if (asset == null || string.IsNullOrWhiteSpace(asset.Name) || asset.Digest == null || !asset.Digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Dropping the "sha256:" prefix leaves just the hex part for IsSha256 to
                        // check.
                        string digest = asset.Digest.Substring("sha256:".Length);
                        if (IsSha256(digest))
                        {
                            digests[asset.Name] = digest;
                        }
                    }
                }

                return digests;
            }
        }

        /// <summary>
        /// True only for exactly 64 hex characters, in either case.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
            {
                return false;
            }

            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false for an invalid expected hash without opening the file. Otherwise it hashes
        /// the whole file, and throws if the file cannot be opened.
        /// </summary>
        private static bool FileMatchesSha256(string path, string expectedSha256)
        {
            if (!IsSha256(expectedSha256))
            {
                return false;
            }

            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);

                foreach (byte b in hash)
                {
                    // "x2" writes two lowercase hex digits per byte, giving 64 characters for the
                    // 32-byte hash; the comparison below ignores case, so uppercase expected
                    // hashes still match.
                    builder.Append(b.ToString("x2"));
                }

                return string.Equals(builder.ToString(), expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Lives under the user's local application data folder, so the cache is per user and does
        /// not roam.
        /// </summary>
        private static string GetCacheDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DLSS Updater",
                "Cache");
        }

        private static string GetCachedFilePath(string fileName, string version)
        {
            return Path.Combine(GetCacheDirectory(), fileName + "." + version + ".cache");
        }

        private static void RemoveOlderCachedVersions(string cacheDirectory, string fileName, string currentCachePath)
        {
            try
            {
                // "nvngx_dlss.dll.*.cache" does not match "nvngx_dlssd.dll" cache files, because
                // the name must be followed directly by a dot, so only versions of this one DLL
                // are touched.
                foreach (string cachedFile in Directory.GetFiles(cacheDirectory, fileName + ".*.cache"))
                {
                    // Keeps the entry just written and the legacy DLL's cache file, so the fixed
                    // legacy copy is not removed when a newer nvngx_dlss.dll arrives.
                    if (string.Equals(cachedFile, currentCachePath, StringComparison.OrdinalIgnoreCase) || string.Equals(cachedFile, GetCachedFilePath(LegacyDlssFileName, LegacyDlssVersion), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A failed deletion is skipped so one locked file doesn't stop cleanup of the
                    // rest; a failed directory listing ends cleanup without error.
                    try
                    {
                        File.Delete(cachedFile);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both name and version must match; other versions of nvngx_dlss.dll are ordinary cache
        /// entries.
        /// </summary>
        private static bool IsLegacyDlss(string fileName, string version)
        {
            return string.Equals(fileName, LegacyDlssFileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(version, LegacyDlssVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only these three names are accepted from the manifest; any other key is dropped.
        /// </summary>
        private static bool IsSupportedDll(string fileName)
        {
            return string.Equals(fileName, LegacyDlssFileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "nvngx_dlssd.dll", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "nvngx_dlssg.dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts only absolute https URLs on host github.com whose path lies under the releases
        /// folder of one fixed repository; other hosts, schemes and relative URLs are rejected.
        /// </summary>
        private static bool IsTrustedDownloadUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.StartsWith("/prinerio/dlss-updater-files/releases/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
