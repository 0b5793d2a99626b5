/*
 * Drives a launcher window that reads a remote manifest, downloads, hash-checks and runs an
 * installer when no current version is found, then opens the installed executable. Run is started
 * by the Loaded handler and again by the retry button. It moves through stages using Stage, Log
 * and SetProgress, and ends in Done or Fail. Those two set the main button's Tag to "open" or
 * "retry" for Main_Click to read. The installing flag is shared with the Closing handler, which
 * otherwise cancels the token given to the manifest, download and install calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VBrowserLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One source for the window's lifetime; closing the window cancels it, and cancellation
        /// reaches the manifest, download and install calls through its token.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly string manifestUrl;
        /// <summary>
        /// May be null; version checks and launching then use Core.DefaultInstallDir, while
        /// Core.Install still receives the value as given.
        /// </summary>
        private readonly string installDir;
        /// <summary>
        /// When true, Done skips starting the browser and the auto-close timer after a fresh
        /// install.
        /// </summary>
        private readonly bool noLaunch;

        // Download + install state.
        private bool installing;   // the installer is running (cannot abort cleanly)
        private bool finished;     // the flow is complete one way or another
        /// <summary>
        /// Set by Run after the download and deleted by Fail, so it may still hold a path from an
        /// earlier attempt.
        /// </summary>
        private string setupFile;  // temp installer to clean up
        /// <summary>
        /// Last three log lines, oldest first; slots stay null until three lines have been logged.
        /// </summary>
        private readonly string[] log = new string[3];

        public MainWindow(string manifestUrl, string installDir, bool noLaunch)
        {
            InitializeComponent();
            this.manifestUrl = manifestUrl;
            this.installDir = installDir;
            this.noLaunch = noLaunch;

            // Localized texts.
            TaglineText.Text = Localization.Get("tagline");
            SecureText.Text = Localization.Get("secure").ToUpperInvariant();
            CancelBtn.Content = Localization.Get("cancel");

            // Run wraps its work in a catch-all try, so failures end in the error state rather
            // than escaping this async handler.
            Loaded += async (s, e) => { StartAnimations(); await Run(); };
            Closing += (s, e) =>
            {
                if (installing) { e.Cancel = true; return; }   // never kill a half-finished install
                // Any close outside an install cancels the token; Run's OperationCanceledException
                // catch then does nothing further.
                cts.Cancel();
            };
        }

        // ------------------------------------------------------------ animations
        private static void Loop(DependencyObject target, DependencyProperty prop,
            double from, double to, double seconds, bool autoReverse = false)
        {
            // Repeats forever; with autoReverse one cycle takes twice the given time, e.g. 11 s
            // out and 11 s back for OrbAT's X, with a sine ease slowing both ends.
            var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse = autoReverse
            };
            if (autoReverse)
                a.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            ((IAnimatable)target).BeginAnimation(prop, a);
        }

        private void StartAnimations()
        {
            Ring1.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(14)) { RepeatBehavior = RepeatBehavior.Forever });
            Ring2.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(360, 0, TimeSpan.FromSeconds(22)) { RepeatBehavior = RepeatBehavior.Forever });

            // X and Y periods differ (11 s and 13 s here), so each orb traces a shifting path
            // rather than a straight line.
            Loop(OrbAT, TranslateTransform.XProperty, 0, 90, 11, true);
            Loop(OrbAT, TranslateTransform.YProperty, 0, 60, 13, true);
            Loop(OrbBT, TranslateTransform.XProperty, 0, -110, 12, true);
            Loop(OrbBT, TranslateTransform.YProperty, 0, -70, 10, true);
            Loop(OrbCT, TranslateTransform.XProperty, 0, 80, 14, true);

            // Float and scale share the 2.6 s period and both start at their from values, so the
            // logo rises and grows in step.
            Loop(LogoFloat, TranslateTransform.YProperty, -4, 5, 2.6, true);
            Loop(LogoScale, ScaleTransform.ScaleXProperty, 1, 1.035, 2.6, true);
            Loop(LogoScale, ScaleTransform.ScaleYProperty, 1, 1.035, 2.6, true);

            // Heartbeat: a ring expands and fades, like a live pulse.
            var pulse = new DoubleAnimation(1, 1.55, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = RepeatBehavior.Forever };
            // One animation drives both axes, so the ring scales uniformly from 1 to 1.55 while
            // its opacity falls from 0.8 to 0 over the same 2.4 s.
            PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            PulseRing.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.8, 0, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = RepeatBehavior.Forever });

            // The sweep range of -100 to 520 is fixed, not taken from Track.ActualWidth.
            ShimmerT.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-100, 520, TimeSpan.FromSeconds(1.7)) { RepeatBehavior = RepeatBehavior.Forever });

            Shell.Opacity = 0;
            // With the default HoldEnd fill behaviour, opacity stays at 1 once the 500 ms fade
            // ends.
            Shell.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)));
        }

        // ------------------------------------------------------------ state UI
        private void Ui(Action a) { Dispatcher.BeginInvoke(a); }

        /// <summary>
        /// Keys other than done, uptodate and error get a trailing "…" after their localized text.
        /// </summary>
        private void Stage(string key)
        {
            // Active stages read as a live "caption", completed ones as bare facts.
            StageText.Text = Localization.Get(key) + (key == "done" || key == "uptodate" || key == "error" ? "" : "…");
        }

        /// <summary>
        /// Shifts every slot up one and writes the newest last; FindAll drops null slots, so after
        /// one call only "&gt; a" shows, not blank lines.
        /// </summary>
        private void Log(string text)
        {
            // Rolling 3-line log, each line with a "> " prefix.
            log[0] = log[1];
            log[1] = log[2];
            log[2] = "> " + text;
            LogText.Text = string.Join("\n", Array.FindAll(log, l => l != null));
        }

        /// <summary>
        /// Clamps to 0..1, shows a rounded percentage (0.456 → 46) and animates Fill to that share
        /// of Track's width.
        /// </summary>
        private void SetProgress(double fraction)
        {
            fraction = Math.Max(0, Math.Min(1, fraction));
            PercentText.Text = ((int)Math.Round(fraction * 100)).ToString();
            // ActualWidth is 0 before layout, so a call that early animates the bar to zero width.
            double target = Math.Max(0, Track.ActualWidth * fraction);
            // With only a To value, each call starts from the bar's current width, even
            // mid-animation.
            Fill.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(260)));
        }

        /// <summary>
        /// Binary units: under 1 GiB shows MB with one decimal (5,242,880 → "5.0 MB"), otherwise GB
        /// with two (1,610,612,736 → "1.50 GB").
        /// </summary>
        private static string Size(double bytes)
        {
            if (bytes >= 1073741824d) return (bytes / 1048576d / 1024d).ToString("0.00") + " GB";
            return (bytes / 1048576d).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Infinite, NaN or negative input gives an empty string; otherwise seconds are rounded up,
        /// e.g. 75.2 → "1m 16s", 42.1 → "43s", and hours fold into minutes (3700 → "61m 40s").
        /// </summary>
        private static string Eta(double seconds)
        {
            if (double.IsInfinity(seconds) || double.IsNaN(seconds) || seconds < 0) return "";
            var t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            return t.TotalMinutes >= 1 ? string.Format("{0}m {1:00}s", (int)t.TotalMinutes, t.Seconds)
                                       : t.Seconds + "s";
        }

        /// <summary>
        /// Tag keeps the key so Main_Click can tell "open" from "retry".
        /// </summary>
        private void ShowMain(string textKey, bool primary = true)
        {
            MainBtn.Content = Localization.Get(textKey);
            MainBtn.Visibility = Visibility.Visible;
            MainBtn.Tag = textKey;
        }

        // ------------------------------------------------------------ the flow
        private async Task Run()
        {
            // Restores the buttons, log, stats and percent display that Done or Fail changed,
            // before any awaited work starts.
            finished = false;
            MainBtn.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Visible;
            CancelBtn.Content = Localization.Get("cancel");
            StatsText.Text = "";
            LogText.Visibility = Visibility.Visible;
            SetProgress(0);
            PercentSign.Visibility = Visibility.Visible;

            try
            {
                var ct = cts.Token;
                Stage("checking");
                Log(Localization.Get("log_manifest"));
                // Awaits resume on the UI thread's dispatcher context, so code after each await
                // updates controls directly.
                Manifest m = await Core.FetchManifest(manifestUrl, ct);
                VersionText.Text = Localization.Get("version", m.Version);
                Log(Localization.Get("log_found", m.Version));

                // Already current → don't download at all.
                string dir = installDir ?? Core.DefaultInstallDir;
                // A null result means nothing detected in dir, and the flow goes on to download.
                Version installed = Core.InstalledVersion(dir);
                if (installed != null && !Core.IsNewer(m.Version, installed))
                {
                    Log(Localization.Get("log_installed", installed));
                    SetProgress(1);
                    Stage("uptodate");
                    // alreadyThere skips the "done" caption and the auto-launch, leaving the
                    // window open with an open button.
                    Done(alreadyThere: true);
                    return;
                }

                Stage("downloading");
                Log(Localization.Get("log_download"));
                // The callback's control updates go through Ui; a total of zero or less means
                // unknown size, giving 0% and no ETA.
                setupFile = await Core.Download(m, (done, total, bytesPerSec) => Ui(() =>
                {
                    SetProgress(total > 0 ? (double)done / total : 0);
                    // Remaining bytes over the current rate, e.g. 50 MB left at 5 MB/s → Eta(10) →
                    // "10s".
                    string eta = (total > 0 && bytesPerSec > 0) ? "  ·  " + Localization.Get("eta", Eta((total - done) / bytesPerSec)) : "";
                    // The rate also passes through Size, e.g. 2,621,440 bytes/s → "2.5 MB/s".
                    StatsText.Text = Size(done) + (total > 0 ? " / " + Size(total) : "") + "  ·  " + Size(bytesPerSec) + "/s" + eta;
                }), ct);

                Stage("verifying");
                SetProgress(1);
                // On mismatch the file is removed and err_hash reaches Fail through the
                // LauncherException catch.
                if (!await Core.VerifySha256(setupFile, m.Sha256))
                {
                    Core.TryDelete(setupFile);
                    throw new LauncherException("err_hash");
                }
                // Logs success only when the manifest carries a hash.
                if (m.Sha256 != null) Log(Localization.Get("log_verify_ok"));

                Stage("installing");
                Log(Localization.Get("log_install"));
                StatsText.Text = "";
                // Until Install returns, Closing refuses to close and both close buttons are
                // disabled.
                installing = true;
                CancelBtn.IsEnabled = false;
                CloseBtn.IsEnabled = false;
                int code = await Core.Install(setupFile, installDir, ct);
                // If Install throws, these resets are skipped; Fail clears installing and
                // re-enables CloseBtn instead.
                installing = false;
                CloseBtn.IsEnabled = true;
                Core.TryDelete(setupFile);

                // Success needs both a zero exit code and the executable present in dir.
                if (code != 0 || !File.Exists(Path.Combine(dir, Core.ExeName)))
                    throw new LauncherException("err_install");

                Done(alreadyThere: false);
            }
            catch (OperationCanceledException) { /* user cancelled — Closing already handles it */ }
            catch (LauncherException ex) { Fail(ex.Key); }
            catch (Exception) { Fail("err_net"); }
        }

        /// <summary>
        /// Both paths end here; only a fresh install without noLaunch starts the browser and a 4 s
        /// timer that closes the window.
        /// </summary>
        private void Done(bool alreadyThere)
        {
            finished = true;
            installing = false;
            CancelBtn.Visibility = Visibility.Collapsed;
            if (!alreadyThere) Stage("done");
            PercentText.Text = "✓";
            PercentSign.Visibility = Visibility.Collapsed;
            StatsText.Text = "";
            ShowMain("open");

            if (!noLaunch && !alreadyThere)
            {
                Log(Localization.Get("log_launch"));
                LaunchBrowser();
                // Give the user a beat to read it, then close — the browser is up by then.
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                // Stopping first keeps the timer from firing again; Close then passes Closing,
                // which only cancels the token since installing is false.
                t.Tick += (s, e) => { t.Stop(); Close(); };
                t.Start();
            }
        }

        /// <summary>
        /// Shows the error state: the key's message in StatsText, Cancel relabelled as close, main
        /// button as retry. Unrecognised exceptions from Run arrive here as err_net.
        /// </summary>
        private void Fail(string key)
        {
            installing = false;
            CloseBtn.IsEnabled = true;
            Core.TryDelete(setupFile);
            LogText.Visibility = Visibility.Collapsed;
            StageText.Text = Localization.Get("error");
            StatsText.Text = Localization.Get(key);
            StatsText.TextWrapping = System.Windows.TextWrapping.Wrap;
            // Main_Click restores the normal colour before a retry.
            StatsText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x8A, 0x9B));
            PercentText.Text = "!";
            PercentSign.Visibility = Visibility.Collapsed;
            CancelBtn.Content = Localization.Get("close");
            CancelBtn.IsEnabled = true;
            ShowMain("retry");
        }

        /// <summary>
        /// Starts the executable through the shell with its own folder as working directory; a
        /// missing file or start error is ignored, so callers proceed to Close either way.
        /// </summary>
        private void LaunchBrowser()
        {
            try
            {
                string dir = installDir ?? Core.DefaultInstallDir;
                string exe = Path.Combine(dir, Core.ExeName);
                if (File.Exists(exe))
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            }
            catch { }
        }

        // ------------------------------------------------------------ input
        private async void Main_Click(object sender, RoutedEventArgs e)
        {
            // Any Tag other than "open" means retry, which resets the stats colour and reruns the
            // flow.
            if ((string)MainBtn.Tag == "open")
            {
                LaunchBrowser();
                Close();
                return;
            }
            StatsText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9A, 0xA6, 0xD6));
            await Run();
        }

        /// <summary>
        /// Both pass through Closing, which refuses to close during an install.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
        private void Min_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }

        private void Shell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
