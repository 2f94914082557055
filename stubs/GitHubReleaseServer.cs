// Stand-in for github.com and api.github.com, which can't be reached where the tests run. It serves
// one release repository from a local folder: it listens on 127.0.0.1 as an HTTP proxy, accepts
// CONNECT to github.com:443 and api.github.com:443, and ends TLS itself with a self-signed
// certificate for both names that it makes when it starts. The tests trust that certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GitHubStandIn
{
    /// <summary>
    /// The folder holds one subfolder a release tag, and "latest" for the latest release.
    /// </summary>
    public sealed class GitHubReleaseServer : IDisposable
    {
        private const string Repository = "prinerio/dlss-updater-files";

        private readonly string releaseFolder;
        private readonly TcpListener listener;
        private readonly X509Certificate2 serverCertificate;

        public GitHubReleaseServer(string releaseFolder)
        {
            this.releaseFolder = releaseFolder;
            serverCertificate = CreateCertificate();
            Certificate = X509CertificateLoader.LoadCertificate(serverCertificate.RawData);
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ProxyUri = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            _ = AcceptLoopAsync();
        }

        public Uri ProxyUri { get; }

        /// <summary>
        /// The certificate without its private key, for the client to trust.
        /// </summary>
        public X509Certificate2 Certificate { get; }

        public void Dispose()
        {
            listener.Stop();
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=github.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("github.com");
                names.AddDnsName("api.github.com");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    // Exported and loaded again so that the private key is usable by SslStream on
                    // every platform.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;

                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }

                _ = HandleClientAsync(client);
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream network = client.GetStream();
                    string[] connect = (await ReadRequestHeadAsync(network)).Split(' ');
                    string host = connect.Length > 1 && connect[0] == "CONNECT" ? connect[1] : null;

                    if (host != "github.com:443" && host != "api.github.com:443")
                    {
                        await WriteAsync(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }

                    await WriteAsync(network, "HTTP/1.1 200 Connection Established\r\n\r\n");

                    using (SslStream tls = new SslStream(network))
                    {
                        await tls.AuthenticateAsServerAsync(serverCertificate);
                        string[] request = (await ReadRequestHeadAsync(tls)).Split(' ');
                        string path = request.Length > 1 ? request[1].Split('?')[0] : string.Empty;
                        byte[] body = Answer(host.Substring(0, host.IndexOf(':')), path);
                        string status = body == null ? "404 Not Found" : "200 OK";
                        body = body ?? Encoding.UTF8.GetBytes("Not Found");

                        // One request a connection: the client opens a new tunnel for the next one.
                        await WriteAsync(tls, "HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        await tls.WriteAsync(body, 0, body.Length);
                        await tls.FlushAsync();
                    }
                }
                catch (IOException)
                {
                }
                catch (AuthenticationException)
                {
                }
            }
        }

        /// <summary>
        /// The body for a GET of the path on the host, or null for anything that isn't there.
        /// </summary>
        private byte[] Answer(string host, string path)
        {
            string[] segments = path.Trim('/').Split('/');

            if (host == "api.github.com" && path == "/repos/" + Repository + "/releases/latest")
            {
                return ListLatestAssets();
            }

            if (host != "github.com" || !path.StartsWith("/" + Repository + "/releases/", StringComparison.Ordinal))
            {
                return null;
            }

            // /OWNER/REPO/releases/latest/download/NAME or /OWNER/REPO/releases/download/TAG/NAME
            string tag = null;
            if (segments.Length == 6 && segments[3] == "latest" && segments[4] == "download")
            {
                tag = "latest";
            }
            else if (segments.Length == 6 && segments[3] == "download")
            {
                tag = segments[4];
            }

            string file = tag == null ? null : Path.Combine(releaseFolder, Uri.UnescapeDataString(tag), Uri.UnescapeDataString(segments[5]));
            return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        private byte[] ListLatestAssets()
        {
            List<Dictionary<string, string>> assets = new List<Dictionary<string, string>>();
            string latest = Path.Combine(releaseFolder, "latest");

            if (Directory.Exists(latest))
            {
                foreach (string file in Directory.GetFiles(latest))
                {
                    assets.Add(new Dictionary<string, string>
                    {
                        ["name"] = Path.GetFileName(file),
                        ["digest"] = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))
                    });
                }
            }

            return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["assets"] = assets });
        }

        /// <summary>
        /// Reads up to the blank line that ends a request's head and returns its first line.
        /// </summary>
        private static async Task<string> ReadRequestHeadAsync(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            byte[] buffer = new byte[1];

            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(buffer, 0, 1) == 0)
                {
                    throw new IOException("The connection closed before the request was complete.");
                }

                head.Append((char)buffer[0]);
            }

            return head.ToString().Split("\r\n")[0];
        }

        private static Task WriteAsync(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
