using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using GitHubStandIn;
using Xunit;

namespace dlss_updater.Tests
{
    /// <summary>
    /// Points the process at the GitHub stand-in: its proxy, its certificate trusted for the run,
    /// and a download cache of the run's own.
    /// </summary>
    public sealed class ReleaseServerFixture : IDisposable
    {
        private readonly TempFolder root = new TempFolder();
        private readonly GitHubReleaseServer server;

        public ReleaseServerFixture()
        {
            // LocalApplicationData, and so the download cache, follows XDG_DATA_HOME on Linux.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root.Path, "data")).FullName);
            ReleaseFolder = Directory.CreateDirectory(Path.Combine(root.Path, "release")).FullName;
            server = new GitHubReleaseServer(ReleaseFolder);
            HttpClient.DefaultProxy = new WebProxy(server.ProxyUri);

            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(server.Certificate);
            }
        }

        /// <summary>
        /// One subfolder a release tag, and "latest" for the latest release.
        /// </summary>
        public string ReleaseFolder { get; }

        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(server.Certificate);
            }

            server.Dispose();
            root.Dispose();
        }
    }

    [CollectionDefinition("GitHub stand-in")]
    public class ReleaseServerCollection : ICollectionFixture<ReleaseServerFixture>
    {
    }
}
