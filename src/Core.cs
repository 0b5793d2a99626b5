/*
 * Fetches a small JSON manifest, then downloads, checks and silently runs a Windows installer, and
 * reads the installed browser's version to decide whether an update is offered. FetchManifest
 * parses the version, url, sha256 and size fields with a regex reader into a Manifest. Download
 * streams that Manifest's Url into a temp file. VerifySha256 checks the file against the manifest
 * hash, and Install runs it with the given folder. App calls PrepareNetwork before any request.
 * Failures are raised as LauncherException carrying keys such as err_net or err_manifest, which
 * are also keys of the Localization table, so a caller can show the matching message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VBrowserLauncher
{
    /// <summary>
    /// Holds no state between calls: each network method builds, uses and disposes its own
    /// HttpClient.
    /// </summary>
    internal static class Core
    {
        public const string DefaultManifestUrl = "https://update.example/launcher.json";
        /// <summary>
        /// File name looked up inside the install folder by InstalledVersion.
        /// </summary>
        public const string ExeName = "V Browser.exe";

        /// <summary>
        /// Recomputed on each read: the per-user LocalApplicationData folder plus Programs\V
        /// Browser.
        /// </summary>
        public static string DefaultInstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", "V Browser");

        /// <summary>Habilita TLS 1.2/1.3.</summary>
        public static void PrepareNetwork()
        {
            // OR-assigns, so any protocol already enabled stays on and TLS 1.2 and 1.3 are added.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        /// <summary>Só aceita URL absoluta; só https (ou http em loopback, para testes).</summary>
        public static Uri CheckUrl(string raw, Uri baseUri)
        {
            // With a null base, raw must already be absolute or TryCreate fails. With a base, a
            // relative raw such as a bare file name resolves next to the base's last path segment.
            if (!Uri.TryCreate(baseUri, raw, out Uri u)) throw new LauncherException("err_manifest");
            // Accepts https for any host, but http only for a loopback host. Every other scheme,
            // such as file or ftp, gets the same err_manifest key.
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
                throw new LauncherException("err_manifest");
            return u;
        }

        // ----------------------------------------------------------------- manifesto + parse

        public static async Task<Manifest> FetchManifest(string manifestUrl, CancellationToken ct)
        {
            Uri mu = CheckUrl(manifestUrl, null);
            string body;
            // An HttpClient timeout also surfaces as TaskCanceledException, but with the token not
            // cancelled, so it becomes err_net. A user cancel is rethrown unchanged.
            try
            {
                using (var http = NewClient())
                using (var res = await http.GetAsync(mu, ct).ConfigureAwait(false))
                {
                    // A reachable server answering with a non-2xx status counts as a bad manifest,
                    // not a network error.
                    if (!res.IsSuccessStatusCode) throw new LauncherException("err_manifest");
                    body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException) { throw new LauncherException("err_net"); }
            catch (TaskCanceledException) { if (ct.IsCancellationRequested) throw; throw new LauncherException("err_net"); }

            // Each field is searched on its own, and a missing field yields null rather than an
            // error.
            string version = JsonField(body, "version");
            string url = JsonField(body, "url");
            string sha = JsonField(body, "sha256");
            string size = JsonField(body, "size");
            // Only url and version are required; sha256 and size may be absent.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(version))
                throw new LauncherException("err_manifest");

            // Url is resolved against the manifest's own URL and must pass the same scheme check.
            // Size falls back to 0 when absent or not an integer, so a value such as "12.5" gives
            // 0.
            Manifest m = new Manifest
            {
                Version = version,
                Url = CheckUrl(url, mu).ToString(),
                Sha256 = string.IsNullOrEmpty(sha) ? null : sha.Trim().ToLowerInvariant(),
                Size = long.TryParse(size, out long s) ? s : 0,
            };
            // A present hash must be exactly 64 lowercase hex characters after trimming and
            // lowercasing. An absent hash stays null, and VerifySha256 then passes.
            if (m.Sha256 != null && !Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$"))
                throw new LauncherException("err_manifest");
            return m;
        }

        /// <summary>Leitor mínimo de campo JSON simples (strings e números) — sem dependência.</summary>
        private static string JsonField(string json, string name)
        {
            // Matches "name": followed by either a quoted string that may contain backslash
            // escapes, or a run of digits, dots and minus signs. The first occurrence anywhere in
            // the body wins, whatever its nesting. true, false and null values do not match, so
            // they read as null.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(-?[0-9.]+))");
            if (!m.Success) return null;
            // Group 1 holds a string value and group 2 a number. An empty string "" still succeeds
            // through group 1 and returns "".
            string v = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            return v.Replace("\\/", "/").Replace("\\\\", "\\");
        }

        private static HttpClient NewClient()
        {
            // The manifest request and the installer download share these timeout and user-agent
            // settings.
            var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("V-Browser-Launcher/1.0");
            return c;
        }

        // ----------------------------------------------------------------- download / sha256

        /// <summary>Baixa em arquivo temporário; progresso(feito, total, bytesPorSegundo).</summary>
        public static async Task<string> Download(Manifest m, Action<long, long, double> progress,
                                                  CancellationToken ct)
        {
            // Eight hex characters from a fresh GUID keep runs from overwriting each other's temp
            // files. The .exe suffix lets Install start the file directly.
            string dest = Path.Combine(Path.GetTempPath(),
                                       "V-Browser-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            // On any failure the partial file is deleted. HTTP and IO errors become err_net, while
            // everything else, including cancellation, is rethrown unchanged.
            try
            {
                // ResponseHeadersRead lets the body be streamed to disk instead of being buffered
                // whole in memory.
                using (var http = NewClient())
                using (var res = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                                           .ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) throw new LauncherException("err_manifest");
                    // Content-Length is preferred over the manifest size. When neither is known,
                    // total is 0 and the progress callback must cope with that.
                    long total = res.Content.Headers.ContentLength ?? m.Size;
                    using (Stream src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write,
                                                    FileShare.None, 65536, useAsync: true))
                    {
                        var buf = new byte[65536];
                        long done = 0;
                        var sw = Stopwatch.StartNew();
                        long lastTick = 0, lastBytes = 0;
                        double bps = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                            done += n;
                            long now = sw.ElapsedMilliseconds;
                            // Progress is reported at most once per 250 ms of stopwatch time.
                            if (now - lastTick >= 250)
                            {
                                // For example, 500,000 bytes over 250 ms gives 2,000,000 bytes per
                                // second. Math.Max avoids dividing by zero.
                                double inst = (done - lastBytes) * 1000.0 / Math.Max(1, now - lastTick);
                                // The first sample is used as-is, and later ones are blended. A
                                // previous 2,000,000 and a new 1,000,000 give 1,700,000.
                                bps = bps <= 0 ? inst : bps * 0.7 + inst * 0.3; // média móvel
                                lastTick = now; lastBytes = done;
                                progress(done, total, bps);
                            }
                        }
                        // This final report delivers the last byte count, which the throttle may
                        // have skipped.
                        progress(done, total, bps);
                    }
                }
                // From here the caller owns the temp file and must delete it.
                return dest;
            }
            catch (HttpRequestException) { TryDelete(dest); throw new LauncherException("err_net"); }
            catch (IOException) { TryDelete(dest); throw new LauncherException("err_net"); }
            catch { TryDelete(dest); throw; }
        }

        public static async Task<bool> VerifySha256(string file, string expected)
        {
            // No expected hash means nothing to compare, so the file passes.
            if (string.IsNullOrEmpty(expected)) return true; // manifesto sem hash: não trava
            return await Task.Run(() =>
            {
                // BitConverter yields uppercase pairs joined by dashes. Stripping the dashes and
                // lowercasing matches the lowercased manifest hash.
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(file))
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant()
                           == expected;
            }).ConfigureAwait(false);
        }

        // ----------------------------------------------------------------- instalar

        /// <summary>Roda o instalador (NSIS /S) e aguarda. Retorna o exit code.</summary>
        public static async Task<int> Install(string setup, string dir, CancellationToken ct)
        {
            // /S runs the installer silently. With a null dir, /D= is omitted and the installer
            // picks its own folder.
            string args = "/S" + (dir != null ? " /D=" + dir : "");
            var psi = new ProcessStartInfo(setup, args) { UseShellExecute = false, CreateNoWindow = true };
            using (Process p = Process.Start(psi))
            {
                var tcs = new TaskCompletionSource<int>();
                // Exited is raised only when EnableRaisingEvents is true.
                p.EnableRaisingEvents = true;
                p.Exited += (s, e) => tcs.TrySetResult(p.ExitCode);
                // Covers a process that ended before the handler was attached. TrySetResult makes
                // a second completion harmless.
                if (p.HasExited) tcs.TrySetResult(p.ExitCode);
                // Cancelling kills a still-running installer, ignores kill errors and cancels the
                // task, so the await throws. The registration is removed once the await finishes.
                using (ct.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } tcs.TrySetCanceled(); }))
                    return await tcs.Task.ConfigureAwait(false);
            }
        }

        // ----------------------------------------------------------------- versão instalada

        public static Version InstalledVersion(string dir)
        {
            // Any error while reading version info returns null, the same as no installation.
            try
            {
                string exe = Path.Combine(dir, ExeName);
                if (!File.Exists(exe)) return null;
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(exe);
                // ProductVersion is preferred. An unparsable value becomes 0.0, so any parsable
                // remote version counts as newer.
                return Version.TryParse(Clean(fv.ProductVersion ?? fv.FileVersion), out Version v) ? v : new Version(0, 0);
            }
            catch { return null; }
        }

        public static bool IsNewer(string remote, Version installed)
        {
            // An unparsable remote version is treated as newer, so an update is still offered.
            if (!Version.TryParse(Clean(remote), out Version r)) return true; // na dúvida, oferece
            // Version compares each part numerically, so 1.10 is newer than 1.9.
            return r > installed;
        }

        /// <summary>
        /// Trims a suffix and pads a bare major: "1.2.3-beta" becomes "1.2.3", "7" becomes "7.0",
        /// and null or empty becomes "0.0".
        /// </summary>
        private static string Clean(string v)
        {
            if (string.IsNullOrEmpty(v)) return "0.0";
            int cut = v.IndexOfAny(new[] { '-', '+', ' ' });
            string s = cut > 0 ? v.Substring(0, cut) : v;
            // Version exige ao menos major.minor
            return s.Contains(".") ? s : s + ".0";
        }

        /// <summary>
        /// Best-effort delete: a null path, a missing file and delete errors are all silently
        /// ignored.
        /// </summary>
        public static void TryDelete(string f)
        {
            try { if (f != null && File.Exists(f)) File.Delete(f); } catch { }
        }
    }
}
