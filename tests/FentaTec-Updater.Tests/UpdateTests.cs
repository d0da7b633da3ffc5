/*
 * Tests the update path piece by piece: Downloader.Download fetches from a loopback HttpListener
 * while reporting progress, Downloader.Verify checks size, hash and zip layout, and
 * BundleSwap.Install replaces the bundle contents. Options.Parse is checked both on a full command
 * and on commands that are each wrong in one option. Every test works inside its own temporary
 * directory, which Dispose deletes recursively.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FentaTec.Updater.Tests
{
    public sealed class UpdateTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fentatec-tests-" + Guid.NewGuid().ToString("N"));

        public UpdateTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { Directory.Delete(_root, true); }

        [Fact]
        public void DownloadVerifyInstall_ReplacesTheBundle()
        {
            // The package holds PackageContents.xml at its root plus the new DLL, and each entry's
            // text is its own name.
            byte[] package = Zip("PackageContents.xml", "Contents/new.dll");
            string sha = Sha256(package);
            string bundle = Path.Combine(_root, "FentaTec.bundle");
            Directory.CreateDirectory(Path.Combine(bundle, "Contents"));
            File.WriteAllText(Path.Combine(bundle, "Contents", "old.dll"), "old");
            string zip = Path.Combine(_root, "dl.zip");
            long last = 0;

            using (HttpListener server = Serve(package))
            {
                // The progress callback keeps only the latest received count, so the assertion
                // below sees the final value.
                string actual = Downloader.Download(Prefix(server) + "pkg.zip", zip, package.Length,
                    (received, total) => last = received, CancellationToken.None);
                Assert.Equal(sha, actual);
                Assert.Equal(package.Length, last);
                // An upper-case expected hash must still match the lower-case hash that Download
                // returned.
                Downloader.Verify(zip, package.Length, sha.ToUpperInvariant(), actual);
            }
            // Install runs after the server is disposed, so it works only from the downloaded zip.
            BundleSwap.Install(zip, bundle, CancellationToken.None);

            Assert.True(File.Exists(Path.Combine(bundle, "Contents", "new.dll")));
            Assert.False(File.Exists(Path.Combine(bundle, "Contents", "old.dll")));
            string[] left = Directory.GetFileSystemEntries(_root);
            Array.Sort(left, StringComparer.Ordinal);
            // Only the bundle and the zip may remain. Ordinal sorting fixes the order:
            // "FentaTec.bundle" sorts before "dl.zip" because 'F' (70) is below 'd' (100).
            Assert.Equal(new[] { bundle, zip }, left);
        }

        [Fact]
        public void Verify_RefusesEachBadPackage()
        {
            byte[] good = Zip("PackageContents.xml");
            string zip = Path.Combine(_root, "dl.zip");
            File.WriteAllBytes(zip, good);
            string sha = Sha256(good);

            // Expected size good.Length + 1 against the real length yields the size-mismatch
            // message built from both numbers.
            AssertRefused(Strings.ErrSizeMismatch(good.Length + 1, good.Length), zip, good.Length + 1, sha, sha);
            // With size 0 the expected result is the hash error, not the size error.
            AssertRefused(Strings.ErrHashMismatch, zip, 0, new string('0', 64), sha);

            File.WriteAllText(zip, "<html>pas un zip</html>");
            AssertRefused(Strings.ErrNotAZip, zip, 0, sha, sha);

            // PackageContents.xml exists only under Contents/, and the package is still refused
            // because it is not at the root.
            File.WriteAllBytes(zip, Zip("Contents/PackageContents.xml"));
            AssertRefused(Strings.ErrNoPackageContents, zip, 0, sha, sha);
        }

        [Fact]
        public void Download_ReportsTransportErrorsAndHonoursCancel()
        {
            string zip = Path.Combine(_root, "dl.zip");
            // The 1 << 20 = 1,048,576-byte body makes a transfer long enough that the first
            // progress callback can cancel it mid-download.
            using (HttpListener server = Serve(new byte[1 << 20]))
            {
                IOException e = Assert.Throws<IOException>(() => Downloader.Download(
                    Prefix(server) + "missing.zip", zip, 0, (r, t) => { }, CancellationToken.None));
                Assert.StartsWith(Strings.ErrDownload, e.Message);
                Assert.Contains("404", e.Message);

                CancellationTokenSource cts = new CancellationTokenSource();
                Assert.ThrowsAny<OperationCanceledException>(() => Downloader.Download(
                    Prefix(server) + "pkg.zip", zip, 0, (r, t) => cts.Cancel(), cts.Token));
            }
        }

        [Fact]
        public void Parse_ReadsAFullUpdateCommand()
        {
            string sha = new string('A', 64);
            Options o = Options.Parse(new[] { "-Version", "2.0", "-URL", "http://127.0.0.1/p.zip", "-sha256", sha,
                                              "-bundle", "/b/FentaTec.bundle", "-size", "276", "-PID", "42" });
            Assert.Equal(UpdaterMode.Update, o.Mode);
            Assert.Equal("2.0", o.Version);
            Assert.Equal("http://127.0.0.1/p.zip", o.Url);
            Assert.Equal(sha.ToLowerInvariant(), o.Sha256);
            Assert.Equal("/b/FentaTec.bundle", o.BundleDir);
            Assert.Equal(276, o.Size);
            Assert.Equal(42, o.AcadPid);
        }

        /// <summary>
        /// Each command is wrong in exactly one place: a missing -url, a hash too short, a negative
        /// size, -pid without a value, -force given a value, an unknown trust verb, or trust with
        /// no -bundle.
        /// </summary>
        [Theory]
        [InlineData("-url", "-version 2.0 -sha256 " + Sha + " -bundle B")]
        [InlineData("-sha256", "-version 2.0 -url U -sha256 1234 -bundle B")]
        [InlineData("-size", "-version 2.0 -url U -sha256 " + Sha + " -bundle B -size -5")]
        [InlineData("-pid", "-version 2.0 -url U -sha256 " + Sha + " -bundle B -pid")]
        [InlineData("-force", "-version 2.0 -url U -sha256 " + Sha + " -bundle B -force 1")]
        [InlineData("-trust", "-trust install -bundle B")]
        [InlineData("-bundle", "-trust apply")]
        public void Parse_RefusesNamingTheFault(string named, string command)
        {
            ArgumentException e = Assert.Throws<ArgumentException>(() => Options.Parse(command.Split(' ')));
            Assert.Contains(named, e.Message);
        }

        private const string Sha = "c27ac57dd0011c109428ffb22ae7123ecbe6a3dbee13a271b08a0424f24ce0a3";

        private static void AssertRefused(string expected, string zip, long size, string sha, string actualSha)
        {
            Exception e = Assert.ThrowsAny<Exception>(() => Downloader.Verify(zip, size, sha, actualSha));
            Assert.Equal(expected, e.Message);
        }

        private static byte[] Zip(params string[] entries)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive a = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string name in entries)
                        using (StreamWriter w = new StreamWriter(a.CreateEntry(name).Open())) w.Write(name);
                // ToArray is called only after the archive is disposed, because disposing writes
                // the zip's central directory into the still-open stream.
                return ms.ToArray();
            }
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Serves <paramref name="body"/> at /pkg.zip on 127.0.0.1, 404 elsewhere.</summary>
        private static HttpListener Serve(byte[] body)
        {
            // Binding port 0 makes the OS pick a free port, which is read back and released so
            // HttpListener can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped by Dispose, and that ends the
                    // background loop.
                    try { ctx = server.GetContext(); } catch { return; }
                    try
                    {
                        if (ctx.Request.Url.AbsolutePath != "/pkg.zip") ctx.Response.StatusCode = 404;
                        else
                        {
                            ctx.Response.ContentLength64 = body.Length;
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        ctx.Response.Close();
                    }
                    catch { /* client gone (cancelled download) */ }
                }
            });
            return server;
        }

        private static string Prefix(HttpListener server)
        {
            // Returns the single prefix added in Serve, which ends with "/", so callers just
            // append the file name.
            foreach (string p in server.Prefixes) return p;
            return null;
        }
    }
}
