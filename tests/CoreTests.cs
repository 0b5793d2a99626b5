using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VBrowserLauncher.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// These are 64 upper-case hex digits; the tests expect Core to store them lowercased, and
        /// they also serve as a well-formed hash that does not match the downloaded data.
        /// </summary>
        private const string Hash = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

        private static Task<Manifest> Fetch(string url) { return Core.FetchManifest(url, CancellationToken.None); }

        /// <summary>
        /// Requires the action to throw LauncherException and returns its Key, so tests compare
        /// stable keys such as err_manifest or err_net.
        /// </summary>
        private static async Task<string> FailureKey(Func<Task> act)
        {
            return (await Assert.ThrowsAsync<LauncherException>(act)).Key;
        }

        [Fact]
        public async Task FetchManifest_ReadsFieldsAndResolvesRelativeUrl()
        {
            using (var server = new LoopbackServer())
            {
                server.Add("v1/launcher.json",
                    "{\"version\": \"1.2.0\", \"url\": \"setup.exe\", \"sha256\": \"" + Hash + "\", \"size\": 1234}");
                Manifest m = await Fetch(server.BaseUrl + "v1/launcher.json");
                Assert.Equal("1.2.0", m.Version);
                // The relative url setup.exe is resolved against the manifest's own address, so it
                // lands under v1/ and not at the server root.
                Assert.Equal(server.BaseUrl + "v1/setup.exe", m.Url);
                Assert.Equal(Hash.ToLowerInvariant(), m.Sha256);
                Assert.Equal(1234, m.Size);
            }
        }

        [Fact]
        public async Task FetchManifest_RefusesBadManifestsAndReportsNoServer()
        {
            using (var server = new LoopbackServer())
            {
                server.Add("remote.json", "{\"version\": \"1.0\", \"url\": \"http://example.com/setup.exe\"}");
                server.Add("noversion.json", "{\"url\": \"setup.exe\"}");
                server.Add("nourl.json", "{\"version\": \"1.0\"}");
                server.Add("badhash.json", "{\"version\": \"1.0\", \"url\": \"setup.exe\", \"sha256\": \"abc\"}");
                // Each case must fail as err_manifest: the manifest at example.com, a setup URL on
                // another host, a missing version or url, a hash that is not 64 hex digits, and a
                // 404.
                foreach (string url in new[] { "http://example.com/launcher.json", server.BaseUrl + "remote.json",
                                               server.BaseUrl + "noversion.json", server.BaseUrl + "nourl.json",
                                               server.BaseUrl + "badhash.json", server.BaseUrl + "missing.json" })
                    Assert.Equal("err_manifest", await FailureKey(() => Fetch(url)));
            }
            // No one listens on this port, so the connection is refused, and that must be reported
            // as err_net.
            string closed = "http://127.0.0.1:" + LoopbackServer.FreePort() + "/launcher.json";
            Assert.Equal("err_net", await FailureKey(() => Fetch(closed)));
        }

        [Fact]
        public async Task Download_SavesServedBytesWithProgressAndVerifiesHash()
        {
            byte[] data = new byte[300000];
            new Random(7).NextBytes(data);
            string hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            using (var server = new LoopbackServer())
            {
                server.Add("setup.exe", data);
                // Both start at -1 so the asserts prove the callback ran; the last report must
                // show done and total equal to all 300000 bytes.
                long lastDone = -1, lastTotal = -1;
                string file = await Core.Download(new Manifest { Url = server.BaseUrl + "setup.exe" },
                    (done, total, bps) => { lastDone = done; lastTotal = total; }, CancellationToken.None);
                try
                {
                    Assert.Equal(data, File.ReadAllBytes(file));
                    Assert.Equal(data.Length, lastDone);
                    Assert.Equal(data.Length, lastTotal);
                    Assert.True(await Core.VerifySha256(file, hash));
                    Assert.False(await Core.VerifySha256(file, Hash.ToLowerInvariant()));
                    // The test expects a null expected hash to count as a pass.
                    Assert.True(await Core.VerifySha256(file, null));
                }
                finally { Core.TryDelete(file); }
            }
        }

        [Fact]
        public async Task Install_RunsSilentlyInTheFolderAndReturnsExitCode()
        {
            string tmp = Directory.CreateTempSubdirectory().FullName;
            try
            {
                string setup = Path.Combine(tmp, "setup.sh");
                string args = Path.Combine(tmp, "args.txt");
                // instalador de mentira: anota os argumentos e sai com o código pedido
                void Script(int code) { File.WriteAllText(setup, "#!/bin/sh\necho \"$@\" > '" + args + "'\nexit " + code + "\n"); }
                Script(0);
                // The installer is a shell script that writes its arguments to args.txt; it needs
                // the execute bit, so this test needs a Unix-like system.
                File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Assert.Equal(0, await Core.Install(setup, "/opt/apps", CancellationToken.None));
                // The test expects /S followed by an unquoted /D= as the last argument.
                Assert.Equal("/S /D=/opt/apps", File.ReadAllText(args).Trim());

                Script(3);
                // A null folder drops /D= entirely, and the installer's exit code, here 3, comes
                // back unchanged.
                Assert.Equal(3, await Core.Install(setup, null, CancellationToken.None));
                Assert.Equal("/S", File.ReadAllText(args).Trim());
            }
            finally { Directory.Delete(tmp, true); }
        }

        [Fact]
        public void InstalledVersion_ReadsTheExeInTheFolder()
        {
            string tmp = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.Null(Core.InstalledVersion(tmp));
                File.Copy(typeof(CoreTests).Assembly.Location, Path.Combine(tmp, Core.ExeName));
                // The test expects the copied test assembly to report 2.5.1; the empty folder
                // above must give null.
                Assert.Equal(new Version(2, 5, 1), Core.InstalledVersion(tmp));
            }
            finally { Directory.Delete(tmp, true); }
        }

        [Fact]
        public void IsNewer_ComparesPublishedWithInstalled()
        {
            var installed = new Version(1, 2, 0);
            Assert.True(Core.IsNewer("1.3.0", installed));
            Assert.False(Core.IsNewer("1.2.0", installed));
            // A prerelease or build suffix on the same 1.2.0 is not newer, but a string that is
            // not a version, like next, counts as newer.
            Assert.False(Core.IsNewer("1.2.0-beta", installed));
            Assert.False(Core.IsNewer("1.2.0+build.5", installed));
            Assert.True(Core.IsNewer("next", installed));
        }
    }
}
