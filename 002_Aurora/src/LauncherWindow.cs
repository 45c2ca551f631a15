/*
 * Runs a single-instance launcher that keeps the local install in step with a remote release and
 * starts the game only when the installed files match it. Main takes a per-folder mutex, then the
 * window builds a scaled artwork UI and, once loaded, runs Update, which repeats
 * PatchEngine.Update until the installed manifest's version and digest equal the remote release. A
 * five-second timer and window activation call CheckForNewRelease, which clears the ready state
 * and re-runs Update when the remote release or the on-disk record no longer matches.
 * LaunchRequested checks the remote manifest again before LaunchVerified writes connection and
 * display settings and starts the game. The busy, launching and closing flags and the updateEpoch
 * counter keep these async paths from overlapping and let late results be dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Aurora
{
    public sealed partial class LauncherWindow
    {
        /// <summary>
        /// Win32 INI writer; a false return is turned into an IOException by LaunchVerified.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern bool WritePrivateProfileString(string section, string key, string value, string path);
        /// <summary>
        /// Milliseconds since system start as a 32-bit value that wraps; used only to build the
        /// launch token.
        /// </summary>
        [DllImport("kernel32")]
        static extern uint GetTickCount();
        /// <summary>
        /// Parses a colour string such as "#F1E9DC", or "#24FFFFFF" with an alpha byte, into a
        /// brush; an unparsable string throws.
        /// </summary>
        static Brush Hex(string s) { return (Brush)new BrushConverter().ConvertFromString(s); }
        TextBlock Text(string text, double size, string color) { return new TextBlock { Text = text, FontSize = size, Foreground = Hex(color), TextWrapping = TextWrapping.Wrap }; }
        /// <summary>
        /// Created once by StartReleaseWatch; while it is null, CheckForNewRelease skips every
        /// check.
        /// </summary>
        System.Windows.Threading.DispatcherTimer releaseTimer;
        /// <summary>
        /// checkingRelease stops timer ticks and activation from running release checks on top of
        /// each other; launching is true from the start of LaunchRequested until its finally block.
        /// </summary>
        bool checkingRelease, launching;
        /// <summary>
        /// Bumped by each Update run and each launch request. Async callbacks capture it and drop
        /// their results when it has moved on, so progress from a replaced run cannot overwrite
        /// newer text.
        /// </summary>
        long updateEpoch;
        /// <summary>
        /// Manifest digest recorded together with ready; Matches requires both the version and this
        /// digest to agree with a release.
        /// </summary>
        string readyDigest;

        /// <summary>
        /// The order matters: root is needed to load the locale, the locale supplies the font
        /// BuildDesign uses, and BuildDesign creates the controls that the handlers,
        /// ApplyLauncherLanguage and LoadSharedDisplay touch.
        /// </summary>
        public LauncherWindow()
        {
            root = AppDomain.CurrentDomain.BaseDirectory;
            // The saved game settings choose the initial launcher language.
            locale = LauncherLocale.Load(root, GameSettings.Load(root).language);
            Title = "AURORA SKY2";
            Icon = AppIcon.Load();
            BuildDesign();
            ApplyLauncherLanguage(locale.Code);
            // Repair runs a full-integrity pass; a click while an update is running is ignored by
            // Update's busy check.
            repair.Click += async delegate { await Update(true); };
            play.Click += async delegate { await LaunchRequested(); };
            cancel.Click += delegate { if (cts != null) cts.Cancel(); };
            Loaded += async delegate
            {
                // The watch starts before the first update; its ticks are skipped while Update is
                // busy.
                StartReleaseWatch();
                await Update(false);
            };
            Closing += OnLauncherClosing;
            LoadSharedDisplay();
            // On activation, a language changed elsewhere in the saved settings is picked up, and
            // the release check runs with focus set, which bypasses the interval throttle.
            Activated += async delegate
            {
                string code = GameSettings.Load(root).language;
                if (locale.Code != code) ApplyLauncherLanguage(code);
                await CheckForNewRelease(true);
            };
        }

        /// <summary>
        /// Brings the install up to the current remote release and marks it ready. It refuses to
        /// start while busy or closing, clears ready so Play stays off, opens a new epoch and runs
        /// the engine on worker threads. Cancellation and errors end in ShowFailure. The finally
        /// block re-enables Repair unless a launch is running, and completes a close that
        /// OnLauncherClosing deferred because this run was busy.
        /// </summary>
        async Task Update(bool fullIntegrity)
        {
            if (busy || closing) return;
            busy = true;
            ready = null;
            readyDigest = null;
            // Captured so progress posts from this run can tell whether a newer run or a launch
            // has begun.
            long epoch = ++updateEpoch;
            play.IsEnabled = false;
            repair.IsEnabled = false;
            cancel.Visibility = Visibility.Visible;
            // Linked to the window lifetime so closing the launcher cancels the update as well as
            // the cancel button. The previous run has ended, so its source is disposed first.
            if (cts != null) cts.Dispose();
            cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            progress.Value = 0;
            progress.IsIndeterminate = false;
            // "updating" falls through to the progress branch of RenderStateText.
            uiPhase = "updating";
            fullIntegrityCurrent = fullIntegrity;
            lastProgress = null;
            lastError = null;
            RenderStateText();
            var watch = Stopwatch.StartNew();
            try
            {
                // Feed falls back to a built-in address when no config file exists.
                string feed = Feed(), key = PublicKey();
                // The progress callback uses this to post at most one UI update per 80 ms. Reports
                // at 0, 30 and 70 ms post only the first, and one at 90 ms posts again. The final
                // report (done equal to total) always posts, so the bar reaches its end.
                DateTime last = DateTime.MinValue;
                PatchEngine engine = new PatchEngine(root, key, feed, delegate(Progress p)
                {
                    DateTime now = DateTime.UtcNow;
                    if ((now - last).TotalMilliseconds < 80 && p.done != p.total) return;
                    last = now;
                    // The callback runs on the worker thread inside Task.Run, so the UI change is
                    // marshalled to the dispatcher. By the time it runs, the run may be finished
                    // or replaced, and the checks keep a late post from overwriting the ready
                    // text.
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (closing || epoch != updateEpoch || !busy || ready != null) return;
                        lastProgress = p;
                        RenderStateText();
                        // For example, 25 of 200 gives 12.5; total 0 is skipped to avoid dividing
                        // by zero, and Min caps the value at 100.
                        if (p.total > 0) progress.Value = Math.Min(100, 100.0 * p.done / p.total);
                    });
                });
                Manifest installed;
                VerifiedRelease current;
                // The update is applied, and then the remote release is read again. If what was
                // just installed differs in version or digest, the release changed during the
                // update, so the loop installs again. It ends only on a match; cancellation or an
                // error throws out of it.
                do
                {
                    installed = await Task.Run(() => engine.Update(cts.Token, fullIntegrity));
                    current = await Task.Run(() => engine.ReadRemoteRelease(cts.Token));
                    // The release's small-probe flag sets the check interval (5 or 30 s) and tells
                    // CheckForNewRelease whether it must also fetch the full manifest.
                    smallProbeAvailable = current.smallProbe;
                    if (installed.version != current.manifest.version || engine.LastManifestDigest != current.digest)
                    {
                        // On a mismatch, the full manifest replaces the probe result, so the while
                        // condition and the next pass compare against it.
                        current = await Task.Run(() => engine.ReadRemoteManifest(cts.Token));
                        smallProbeAvailable = false;
                    }
                }
                while (installed.version != current.manifest.version ||
                    engine.LastManifestDigest != current.digest);
                // This is the only place ready is set to a manifest, and only after the installed
                // version and digest match the remote release.
                ready = installed;
                readyDigest = engine.LastManifestDigest;
                uiPhase = "ready";
                RenderStateText();
                progress.Value = 100;
                // Play stays disabled while a launch request is still in progress.
                play.IsEnabled = !launching;
                // The update summary is written on a best-effort basis. A missing .aurora folder
                // raises DirectoryNotFoundException, an IOException, so it is swallowed along with
                // access errors.
                try {
                    File.WriteAllText(Path.Combine(root, ".aurora", "last-update.json"), Json.Write(new {
                        success = true, version = ready.version, files = ready.files.Length,
                        hashed = engine.HashedFiles, cached = engine.CachedFiles,
                        fullIntegrity = fullIntegrity, seconds = watch.ElapsedMilliseconds, feed
                    }));
                } catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
            catch (Exception ex)
            {
                // A cancelled token marks the failure as a user cancellation. While closing,
                // nothing is shown.
                if (!closing) ShowFailure(ex, cts.IsCancellationRequested);
            }
            finally { busy = false; cancel.Visibility = Visibility.Collapsed; repair.IsEnabled = !launching; if (closing && !launching) Close(); }
        }

        /// <summary>
        /// Starts the game from the verified install. It requires a ready manifest and no running
        /// update. It re-hashes the executable against the manifest, makes sure a settings INI
        /// exists, writes the server host and port, saves the display choice, then starts the game
        /// and minimizes the launcher. Any failure throws to LaunchRequested, which shows it.
        /// </summary>
        void LaunchVerified()
        {
            if (ready == null || busy) throw new InvalidOperationException("No verified release");
            // Re-reads the saved display settings so a choice changed in the settings dialog is
            // used.
            LoadSharedDisplay();
            string exe = Path.Combine(root, "TwelveSky2.exe");
            // Single throws unless the manifest holds exactly one entry for the executable,
            // compared without regard to case.
            PatchFile checkedExe = ready.files.Single(x => x.path.Equals("TwelveSky2.exe", StringComparison.OrdinalIgnoreCase));
            // Catches a change to the executable between the update and the launch; the message
            // reaches the user through ShowFailure.
            if (PatchEngine.Hash(exe) != checkedExe.sha256) throw new IOException("ไฟล์เกมเปลี่ยนหลังอัปเดต กรุณาตรวจไฟล์อีกครั้ง");
            string ini = Path.Combine(root, "GameSetting.INI");
            // The embedded defaults are copied only when the file is missing, so existing game
            // settings are kept.
            if (!File.Exists(ini)) using (Stream s = typeof(LauncherWindow).Assembly.GetManifestResourceStream("Aurora.GameDefaults")) using (FileStream f = File.Create(ini)) s.CopyTo(f);
            string conn = Path.Combine(root, "AuroraConnection.ini");
            // Both keys must be written. If the ip write fails, the port is not attempted because
            // of short-circuiting.
            if (!WritePrivateProfileString("Server", "ip", ready.loginHost, conn) || !WritePrivateProfileString("Server", "port", ready.loginPort.ToString(), conn))
                throw new IOException("บันทึกที่อยู่เซิร์ฟเวอร์ไม่สำเร็จ");
            // A label such as "1280×720" splits to w 1280 and h 720; a label without '×' or with
            // non-numeric parts throws.
            string[] wh = resolution.SelectedItem.ToString().Split('×'); int w = int.Parse(wh[0].Trim()), h = int.Parse(wh[1].Trim());
            // Mode 2 is windowed and 1 is fullscreen, as passed to the game.
            int mode = windowed.IsChecked.GetValueOrDefault() ? 2 : 1;
            Directory.CreateDirectory(Path.Combine(root, ".aurora"));
            // Stores the index and a 0/1 windowed flag, for example [2,1].
            File.WriteAllText(Path.Combine(root, ".aurora", "display.json"), Json.Write(new[] { resolution.SelectedIndex, windowed.IsChecked.GetValueOrDefault() ? 1 : 0 }));
            // The four bytes of the tick count are each XORed with 0xA0 and written as hex, giving
            // 8 characters. On a little-endian machine, tick 1 gives bytes 01 00 00 00, then A1 A0
            // A0 A0, then "A1A0A0A0".
            string token = BitConverter.ToString(BitConverter.GetBytes(GetTickCount()).Select(b => (byte)(b ^ 0xA0)).ToArray()).Replace("-", "");
            // With mode 2 and 1280×720, the arguments read "/0/0/2/1280/720/" followed by the
            // token.
            Process.Start(new ProcessStartInfo(exe, "/0/0/" + mode + "/" + w + "/" + h + "/" + token) { WorkingDirectory = root, UseShellExecute = true });
            WindowState = WindowState.Minimized;
        }
    }

    public sealed partial class LauncherWindow
    {
        /// <summary>
        /// WPF needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // The lowercased install path is hashed with SHA-256 and cut to 24 hex characters,
            // giving one mutex name per folder. Copies in different folders can run together,
            // while a second copy in the same folder exits.
            string install = AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant(); string id;
            using (SHA256 sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(install))).Replace("-", "").Substring(0, 24);
            using (Mutex single = new Mutex(false, "Local\\AURORA.Launcher." + id, out bool owned))
            {
                // A second instance in the same folder exits without any message.
                if (!owned) return;
                try { new Application().Run(new LauncherWindow()); }
                catch (Exception ex) {
                    // Startup failures are appended to a log in the install folder. Logging and
                    // locale loading are both best-effort, so the English message is the fallback.
                    try { File.AppendAllText(Path.Combine(install, "aurora-startup.log"), ex.ToString()); } catch {}
                    string msg = "Unable to start AURORA SKY2. Check the launcher files and folder permissions.";
                    try { msg = LauncherLocale.Load(install, GameSettings.Load(install).language).T("startup_error"); } catch {}
                    MessageBox.Show(msg, "AURORA SKY2"); }
            }
        }
        /// <summary>
        /// Reads the feed URL from AuroraLauncher.json when the file exists; a malformed file
        /// throws to the caller.
        /// </summary>
        string Feed()
        {
            string f = Path.Combine(root, "AuroraLauncher.json");
            return File.Exists(f) ? Json.Read<LauncherConfig>(File.ReadAllText(f)).feed : "http://203.0.113.10:8080/";
        }
        /// <summary>
        /// Reads the embedded public key text again on every call.
        /// </summary>
        string PublicKey()
        {
            using (Stream s = typeof(LauncherWindow).Assembly.GetManifestResourceStream("Aurora.PublicKey"))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }
        /// <summary>
        /// An engine with no progress callback, used only for remote reads. It is built fresh on
        /// each call, so the config and key are re-read.
        /// </summary>
        PatchEngine Reader()
        {
            return new PatchEngine(root, PublicKey(), Feed(), null);
        }
        /// <summary>
        /// True only when a manifest is ready and both its version and its digest equal the
        /// release's.
        /// </summary>
        bool Matches(VerifiedRelease release)
        {
            return ready != null && ready.version == release.manifest.version && readyDigest == release.digest;
        }
        /// <summary>
        /// Checks that the on-disk record still matches the release: .aurora/version must parse as
        /// a number equal to the release version, and the hash of .aurora/manifest.json must equal
        /// the release digest. Any missing or unreadable number gives false. This catches changes
        /// to the install record made after ready was set.
        /// </summary>
        bool InstalledRecordMatches(VerifiedRelease release)
        {
            string aurora = Path.Combine(root, ".aurora");
            string version = Path.Combine(aurora, "version");
            string manifest = Path.Combine(aurora, "manifest.json");
            long installed;
            return File.Exists(version) && long.TryParse(File.ReadAllText(version), out installed) &&
                installed == release.manifest.version && File.Exists(manifest) &&
                PatchEngine.Hash(manifest) == release.digest;
        }
        /// <summary>
        /// Can be called more than once. A DispatcherTimer ticks on the UI thread every 5 s, and
        /// CheckForNewRelease throttles further.
        /// </summary>
        void StartReleaseWatch()
        {
            if (releaseTimer != null) return;
            releaseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            releaseTimer.Tick += async delegate { await CheckForNewRelease(false); };
            releaseTimer.Start();
        }
        /// <summary>
        /// Clears the ready state so Play stays off until a later Update succeeds, then shows the
        /// phase and appends a timestamped entry to launcher.log. The "O" format writes the
        /// timestamp as a round-trip ISO 8601 string, and logging errors are ignored.
        /// </summary>
        void ShowFailure(Exception error, bool cancelled = false)
        {
            ready = null; readyDigest = null; play.IsEnabled = false;
            progress.IsIndeterminate = false;
            uiPhase = cancelled ? "cancelled" : "failed";
            lastError = error;
            RenderStateText();
            try { Directory.CreateDirectory(Path.Combine(root, ".aurora")); File.AppendAllText(Path.Combine(root, ".aurora", "launcher.log"), DateTimeOffset.Now.ToString("O") + " " + error + Environment.NewLine); } catch {}
        }

        /// <summary>
        /// Polls the remote release and starts an update when it no longer matches what is ready
        /// and on disk. It skips while anything else runs or after a cancellation, and it discards
        /// its result if an update or launch began during the remote read. The focus argument
        /// bypasses the interval throttle.
        /// </summary>
        async Task CheckForNewRelease(bool focus)
        {
            // Never retry a cancellation immediately. A user must repair/check explicitly.
            if (closing || busy || launching || checkingRelease || releaseTimer == null || uiPhase == "cancelled") return;
            // With a small probe, every 5 s tick checks; otherwise a check runs at most every 30
            // s, so five of every six ticks return here.
            if (!focus && (DateTime.UtcNow - lastReleaseCheck).TotalSeconds < (smallProbeAvailable ? 5 : 30)) return;
            // The epoch is captured so an Update or launch started during the await makes this
            // result stale.
            checkingRelease = true; long epoch = updateEpoch;
            // Stamped before the request, so a failed check also waits out the interval.
            lastReleaseCheck = DateTime.UtcNow;
            try {
                // Uses the window lifetime token, so only closing cancels this read; the Cancel
                // button does not.
                var reader = Reader(); var remote = await Task.Run(() => reader.ReadRemoteRelease(lifetime.Token));
                smallProbeAvailable = remote.smallProbe;
                // State may have changed during the await; in that case the result is dropped.
                if (closing || epoch != updateEpoch || busy || launching) return;
                // Play is disabled right away. A probe result is confirmed against the full
                // manifest before any update starts.
                if (!Matches(remote) || !InstalledRecordMatches(remote)) {
                    play.IsEnabled = false;
                    if (remote.smallProbe) {
                        remote = await Task.Run(() => reader.ReadRemoteManifest(lifetime.Token));
                        smallProbeAvailable = false;
                        if (closing || epoch != updateEpoch || busy || launching) return;
                    }
                    // A mismatch that remains triggers a normal update; if the full manifest
                    // matches, only the probe differed and Play is re-enabled. checkingRelease
                    // stays set during the nested Update, so no second check can start.
                    if (!Matches(remote) || !InstalledRecordMatches(remote)) { ready = null; readyDigest = null; await Update(false); } else play.IsEnabled = true;
                }
            }
            catch (Exception error) { if (!closing && epoch == updateEpoch && !busy && !launching) ShowFailure(error); }
            finally { checkingRelease = false; }
        }
        /// <summary>
        /// Runs when Play is clicked. It repeats a full manifest read until the ready state and the
        /// on-disk record both match, running Update in between. It then launches. If an update
        /// fails, leaving ready null, or a close begins, it stops, because Update has already shown
        /// the failure. The finally block restores the buttons and completes a deferred close.
        /// </summary>
        async Task LaunchRequested()
        {
            if (closing || busy || launching || ready == null) return;
            // Bumping the epoch makes pending progress posts and in-flight release checks discard
            // their results.
            launching = true; updateEpoch++; play.IsEnabled = false; repair.IsEnabled = false;
            uiPhase = "checking"; lastProgress = null; lastError = null; RenderStateText();
            try {
                while (true) {
                    var reader = Reader(); var remote = await Task.Run(() => reader.ReadRemoteManifest(lifetime.Token));
                    if (Matches(remote) && InstalledRecordMatches(remote)) break;
                    ready = null; readyDigest = null; await Update(false);
                    if (ready == null || closing) return;
                }
                // A close during the remote read stops the launch.
                if (closing || lifetime.IsCancellationRequested) return;
                // The phase returns to "ready" after the "checking" text shown during the checks.
                LaunchVerified(); uiPhase = "ready"; RenderStateText();
            } catch (Exception error) { if (!closing) ShowFailure(error); } finally { launching = false; repair.IsEnabled = !busy; play.IsEnabled = !closing && !busy && ready != null; if (closing && !busy) Close(); }
        }
        /// <summary>
        /// Marks the window as closing, stops polling and cancels the lifetime token, which is the
        /// parent of each update's source, along with the current source. While an update or launch
        /// is running, the close is refused. The finally block of Update or LaunchRequested calls
        /// Close again once both flags are clear.
        /// </summary>
        void OnLauncherClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            closing = true; if (releaseTimer != null) releaseTimer.Stop(); lifetime.Cancel(); if (cts != null) cts.Cancel(); if (busy || launching) e.Cancel = true;
        }
        /// <summary>
        /// Builds a flat button whose template is a rounded border bound to the button's
        /// Background, with Padding applied as the content margin. Hovering swaps in the hover
        /// colour, pressing fades the surface to 0.8 and disabling fades the whole button to 0.36.
        /// </summary>
        Button StyledButton(string label, string color, string hover, string foreground, double size = 15)
        {
            Button b = new Button { Content = label, Background = Hex(color), Foreground = Hex(foreground), FontSize = size, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, Padding = new Thickness(18, 10, 18, 10), BorderThickness = new Thickness(0) };
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory surface = new FrameworkElementFactory(typeof(Border)); surface.Name = "surface"; surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            surface.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter)); content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center); content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetBinding(ContentPresenter.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            surface.AppendChild(content); t.VisualTree = surface;
            Trigger mouseOver = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }; mouseOver.Setters.Add(new Setter(Border.BackgroundProperty, Hex(hover), "surface")); t.Triggers.Add(mouseOver);
            Trigger press = new Trigger { Property = Button.IsPressedProperty, Value = true }; press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8, "surface")); t.Triggers.Add(press);
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.36)); t.Triggers.Add(disabled);
            b.Template = t;
            return b;
        }
        Border Line(string color) { return new Border { Height = 1, Background = Hex(color) }; }
        /// <summary>
        /// Replaces the templates of the resolution combo box and the windowed check box to match
        /// the artwork's colours.
        /// </summary>
        void StyleDisplaySettings()
        {
            resolution.Foreground = Hex("#DDE5DF"); resolution.Background = Hex("#1D3035"); resolution.BorderBrush = Hex("#3A4D50");
            resolution.Padding = new Thickness(12, 5, 10, 5);
            // Each drop-down item is a border bound to the item's Background with padding as
            // margin, and it highlights while IsHighlighted is true.
            Style itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Hex("#E0E9E3")));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 7, 12, 7)));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            ControlTemplate itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
            FrameworkElementFactory itemFace = new FrameworkElementFactory(typeof(Border)); itemFace.Name = "item";
            itemFace.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory itemText = new FrameworkElementFactory(typeof(ContentPresenter));
            itemText.SetBinding(MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            itemFace.AppendChild(itemText); itemTemplate.VisualTree = itemFace;
            Trigger itemHover = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            itemHover.Setters.Add(new Setter(Border.BackgroundProperty, Hex("#324B4E"), "item")); itemTemplate.Triggers.Add(itemHover);
            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
            resolution.ItemContainerStyle = itemStyle;

            ControlTemplate combo = new ControlTemplate(typeof(ComboBox));
            // This local root is a template factory and hides the install-path field for the rest
            // of this method.
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border));
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(4)); face.SetValue(Border.BackgroundProperty, Hex("#1D3035"));
            face.SetValue(Border.BorderBrushProperty, Hex("#3A4D50")); face.SetValue(Border.BorderThicknessProperty, new Thickness(1)); root.AppendChild(face);
            FrameworkElementFactory current = new FrameworkElementFactory(typeof(ContentPresenter));
            // Shows the selected label; the presenter and the arrow ignore hits, so clicks fall
            // through to the toggle beneath.
            current.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("SelectionBoxItem") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            current.SetValue(ContentPresenter.MarginProperty, new Thickness(12, 0, 30, 0)); current.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center); current.SetValue(IsHitTestVisibleProperty, false); root.AppendChild(current);
            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            arrow.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 0,0 L 4,4 L 8,0")); arrow.SetValue(System.Windows.Shapes.Path.StrokeProperty, Hex("#B4C7C3")); arrow.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 1.5);
            arrow.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right); arrow.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); arrow.SetValue(MarginProperty, new Thickness(0, 0, 12, 0)); arrow.SetValue(IsHitTestVisibleProperty, false); root.AppendChild(arrow);
            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggle.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            // The two-way binding makes a click on the transparent toggle open the list, and
            // closing the list unchecks the toggle.
            toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent), Mode = System.Windows.Data.BindingMode.TwoWay });
            ControlTemplate clickTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
            FrameworkElementFactory clickFace = new FrameworkElementFactory(typeof(Border)); clickFace.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            clickTemplate.VisualTree = clickFace; toggle.SetValue(Control.TemplateProperty, clickTemplate); root.AppendChild(toggle);
            // The popup follows IsDropDownOpen. The PART_Popup name lets ComboBox find its
            // drop-down.
            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup)); popup.Name = "PART_Popup";
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory menu = new FrameworkElementFactory(typeof(Border));
            menu.SetValue(Border.BackgroundProperty, Hex("#182B30")); menu.SetValue(Border.BorderBrushProperty, Hex("#3A4D50"));
            menu.SetValue(Border.BorderThicknessProperty, new Thickness(1)); menu.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            menu.SetValue(Border.MinWidthProperty, 155.0);
            FrameworkElementFactory scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            // IsItemsHost makes this panel the one the combo box fills with its items.
            FrameworkElementFactory itemsPanel = new FrameworkElementFactory(typeof(StackPanel)); itemsPanel.SetValue(Panel.IsItemsHostProperty, true);
            scroller.AppendChild(itemsPanel); menu.AppendChild(scroller); popup.AppendChild(menu); root.AppendChild(popup);
            combo.VisualTree = root; resolution.Template = combo;

            // The tick stays hidden until IsChecked is true, when the square fills and the tick
            // shows. A null (indeterminate) state looks unchecked.
            ControlTemplate check = new ControlTemplate(typeof(CheckBox));
            FrameworkElementFactory checkPanel = new FrameworkElementFactory(typeof(StackPanel));
            checkPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory square = new FrameworkElementFactory(typeof(Border)); square.Name = "square";
            square.SetValue(Border.WidthProperty, 18.0); square.SetValue(Border.HeightProperty, 18.0);
            square.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            square.SetValue(Border.BackgroundProperty, Hex("#1D3035")); square.SetValue(Border.BorderBrushProperty, Hex("#54716F"));
            square.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            FrameworkElementFactory tick = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path)); tick.Name = "tick";
            tick.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 2,6 L 5,9 L 11,2")); tick.SetValue(System.Windows.Shapes.Path.StrokeProperty, Hex("#152C2A"));
            tick.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 2.0); tick.SetValue(MarginProperty, new Thickness(2));
            tick.SetValue(VisibilityProperty, Visibility.Hidden); square.AppendChild(tick);
            checkPanel.AppendChild(square);
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetValue(MarginProperty, new Thickness(8, 0, 0, 0)); text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            checkPanel.AppendChild(text);
            check.VisualTree = checkPanel;
            Trigger isChecked = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            isChecked.Setters.Add(new Setter(Border.BackgroundProperty, Hex("#9CC4AF"), "square"));
            isChecked.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "tick"));
            check.Triggers.Add(isChecked);
            windowed.Template = check;
            windowed.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Sizes and positions an element in the 1774×887 design coordinates of the artwork canvas,
        /// which the Viewbox scales to the window.
        /// </summary>
        void Place(FrameworkElement element, double x, double y, double width, double height)
        {
            element.Width = width; element.Height = height;
            Canvas.SetLeft(element, x); Canvas.SetTop(element, y);
            artworkCanvas.Children.Add(element);
        }
        /// <summary>
        /// Creates a transparent hotspot over the background art with hover, focus and press
        /// overlays. Later triggers win when several apply, so the press overlay overrides hover.
        /// Only the button named "play" darkens while disabled. The tooltip and automation name
        /// start as name and are replaced by ApplyLauncherLanguage.
        /// </summary>
        Button ArtButton(string name, double x, double y, double width, double height, double radius)
        {
            Button b = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FocusVisualStyle = null, ToolTip = name }; AutomationProperties.SetName(b, name);
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border)); face.Name = "face"; face.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius)); face.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center); content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center); face.AppendChild(content);
            t.VisualTree = face;
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }; hover.Setters.Add(new Setter(Border.BackgroundProperty, Hex("#24FFFFFF"), "face")); t.Triggers.Add(hover);
            Trigger focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true }; focus.Setters.Add(new Setter(Border.BackgroundProperty, Hex("#30FFFFFF"), "face")); t.Triggers.Add(focus);
            Trigger press = new Trigger { Property = Button.IsPressedProperty, Value = true }; press.Setters.Add(new Setter(Border.BackgroundProperty, Hex("#40000000"), "face")); t.Triggers.Add(press);
            if (name == "play") { Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(Border.BackgroundProperty, Hex("#65000000"), "face")); t.Triggers.Add(disabled); }
            b.Template = t; Place(b, x, y, width, height); return b;
        }
        /// <summary>
        /// Copies the saved resolution index and windowed flag into the controls. It runs at
        /// startup, before each launch and after the settings dialog is accepted.
        /// </summary>
        void LoadSharedDisplay()
        {
            GameSettings current = GameSettings.Load(root);
            resolution.SelectedIndex = current.resolution;
            windowed.IsChecked = current.windowed;
        }

        // The launcher window is the surface that owns this modal dialog.
        void ShowSettings()
        {
            SettingsWindow dialog = new SettingsWindow(root, FontFamily) { Owner = this };
            // Only an accepted dialog reloads the display settings and the language; a cancelled
            // dialog changes nothing.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                LoadSharedDisplay();
                ApplyLauncherLanguage(GameSettings.Load(root).language);
            }
        }

        Canvas artworkCanvas; Button gear, minimize, close;
        LocalizedCaption playCaption, repairCaption, newsHeading, newsTitle, newsBody;
        /// <summary>
        /// fullIntegrityCurrent chooses between the "verifying" and "checking" text before the
        /// first progress report arrives.
        /// </summary>
        LauncherLocale locale; Progress lastProgress; Exception lastError; bool fullIntegrityCurrent;
        /// <summary>
        /// uiPhase is one of "initial", "updating", "checking", "ready", "cancelled" or "failed".
        /// The lifetime source is cancelled only when the window closes and is the parent of every
        /// update's source.
        /// </summary>
        string uiPhase = "initial"; readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// The probe flag starts true, so the interval is 5 s until a release says otherwise. The
        /// MinValue timestamp lets the first timed check run at once.
        /// </summary>
        bool smallProbeAvailable = true; DateTime lastReleaseCheck = DateTime.MinValue;
        /// <summary>
        /// Lays out every control on a fixed 1774×887 canvas inside a Viewbox, so only the window
        /// size depends on the screen.
        /// </summary>
        void BuildDesign()
        {
            // The scale is capped at 1100/1774 and fitted to the work area less 40 px. A 1920×1040
            // work area hits the cap, about 0.62, giving a 1100×550 window. A 1024×728 area gives
            // 984/1774, about 0.555, and a window of about 984×492.
            double scale = Math.Min(1100.0 / 1774, Math.Min((SystemParameters.WorkArea.Width - 40) / 1774, (SystemParameters.WorkArea.Height - 40) / 887));
            Width = 1774 * scale;
            Height = 887 * scale;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // AllowsTransparency requires WindowStyle.None, which is set just before.
            AllowsTransparency = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Transparent;
            // The locale must already be loaded when BuildDesign runs.
            FontFamily = LauncherLocale.Font(root, locale.Code);
            artworkCanvas = new Canvas { Width = 1774, Height = 887 };
            Content = new Viewbox { Stretch = Stretch.Uniform, Child = artworkCanvas };
            BitmapImage art = new BitmapImage();
            // OnLoad decodes the pixels during EndInit, so the stream can be disposed afterwards.
            // Freezing makes the image read-only.
            using (Stream s = typeof(LauncherWindow).Assembly.GetManifestResourceStream("Aurora.ApprovedArt"))
            { art.BeginInit(); art.StreamSource = s; art.CacheOption = BitmapCacheOption.OnLoad; art.EndInit(); }
            art.Freeze();
            Image background = new Image { Source = art, Stretch = Stretch.Fill, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(background, BitmapScalingMode.HighQuality);
            Place(background, 0, 0, 1774, 887);

            // The window has no title bar, so this strip is the only area that drags it.
            Border drag = new Border { Background = Brushes.Transparent }; Place(drag, 540, 140, 980, 150);
            drag.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };

            // Play starts disabled until Update marks a release ready.
            play = ArtButton("play", 1406, 754, 318, 82, 18); play.IsEnabled = false;
            playCaption = Caption(280, 64, 48, 30, true); play.Content = playCaption;
            repair = ArtButton("verify", 496, 806, 229, 46, 9);
            Canvas repairLayer = new Canvas { Width = 229, Height = 46 };
            repairCaption = Caption(178, 42, 29, 20, false); Canvas.SetLeft(repairCaption, 48); Canvas.SetTop(repairCaption, 2); repairLayer.Children.Add(repairCaption);
            repair.Content = repairLayer;
            // The initial labels of these three buttons are fixed strings that
            // ApplyLauncherLanguage replaces.
            gear = ArtButton("ตั้งค่า", 1549, 84, 52, 54, 12); gear.Click += delegate { ShowSettings(); };
            minimize = ArtButton("ย่อหน้าต่าง", 1617, 84, 52, 54, 12); minimize.Click += delegate { WindowState = WindowState.Minimized; };
            close = ArtButton("ปิดลันเชอร์", 1681, 84, 52, 54, 12); close.Click += delegate { Close(); };

            newsHeading = Caption(820, 54, 36, 26, true); newsHeading.LeftAligned = true; Place(newsHeading, 735, 431, 820, 54);
            newsTitle = Caption(820, 62, 40, 25, true); newsTitle.LeftAligned = true; Place(newsTitle, 735, 491, 820, 62);
            newsBody = Caption(820, 50, 30, 22, false); newsBody.LeftAligned = true; Place(newsBody, 735, 552, 820, 50);

            progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Foreground = Hex("#F4E4C6"), Background = Hex("#666568"), BorderThickness = new Thickness(0) };
            ControlTemplate rounded = new ControlTemplate(typeof(ProgressBar));
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(Grid));
            // The PART_Track and PART_Indicator names let ProgressBar set the indicator's width
            // from Value, and left alignment makes the fill grow from the left.
            FrameworkElementFactory track = new FrameworkElementFactory(typeof(Border)); track.Name = "PART_Track"; track.SetValue(Border.CornerRadiusProperty, new CornerRadius(4.5)); track.SetValue(Border.BackgroundProperty, Hex("#666568")); host.AppendChild(track);
            FrameworkElementFactory fill = new FrameworkElementFactory(typeof(Border)); fill.Name = "PART_Indicator"; fill.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left); fill.SetValue(Border.CornerRadiusProperty, new CornerRadius(4.5)); fill.SetValue(Border.BackgroundProperty, Hex("#F4E4C6")); host.AppendChild(fill);
            rounded.VisualTree = host; progress.Template = rounded; Place(progress, 499, 787, 873, 10);
            status = Text("", 22, "#F1E9DC"); status.TextWrapping = TextWrapping.NoWrap; status.TextTrimming = TextTrimming.CharacterEllipsis; Place(status, 499, 745, 650, 34);
            detail = Text("", 19, "#D0CDCA"); detail.TextAlignment = TextAlignment.Right; detail.TextWrapping = TextWrapping.NoWrap; detail.TextTrimming = TextTrimming.CharacterEllipsis; Place(detail, 1008, 810, 364, 32);
            // Cancel stays collapsed except while Update runs.
            cancel = StyledButton("", "#00202527", "#403F4547", "#F1E9DC", 19); cancel.Padding = new Thickness(8, 0, 8, 0); cancel.Visibility = Visibility.Collapsed; Place(cancel, 1265, 744, 107, 35);

            resolution = new ComboBox { Width = 175, Height = 36, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
            foreach (string label in GameSettings.Resolutions) resolution.Items.Add(label);
            // Index 2 is only a default until LoadSharedDisplay applies the saved choice.
            resolution.SelectedIndex = 2;
            windowed = new CheckBox { Content = "", IsChecked = true, Foreground = Hex("#D3DFDC"), VerticalAlignment = VerticalAlignment.Center, FontSize = 14 };
            StyleDisplaySettings();
        }
        LocalizedCaption Caption(double width, double height, double max, double min, bool bold) { return new LocalizedCaption { Width = width, Height = height, MaximumFontSize = max, MinimumFontSize = min, Bold = bold, Foreground = Hex("#F1E9DC") }; }
        /// <summary>
        /// Reloads the locale and font and pushes them into every caption, then sets the caption
        /// texts, the button tooltips and automation names, and the status lines. The locale's
        /// resolved Code is used afterwards.
        /// </summary>
        void ApplyLauncherLanguage(string code)
        {
            locale = LauncherLocale.Load(root, code); FontFamily = LauncherLocale.Font(root, locale.Code);
            foreach (var c in new[] { playCaption, repairCaption, newsHeading, newsTitle, newsBody }) { c.CaptionFont = FontFamily; c.LocaleCode = locale.Code; }
            playCaption.CaptionText = locale.T("play"); repairCaption.CaptionText = locale.T("verify");
            newsHeading.CaptionText = locale.T("news_heading"); newsTitle.CaptionText = locale.T("news_title"); newsBody.CaptionText = locale.T("news_body");
            // buttons and keys are parallel arrays, so they must keep the same order and length.
            var buttons = new[] { play, repair, gear, minimize, close, cancel };
            string[] keys = { "play", "verify", "settings", "minimize", "close", "cancel" };
            for (int i = 0; i < buttons.Length; i++) { buttons[i].ToolTip = locale.T(keys[i]); AutomationProperties.SetName(buttons[i], locale.T(keys[i])); }
            cancel.Content = locale.T("cancel"); windowed.Content = locale.T("windowed"); RenderStateText();
        }
        /// <summary>
        /// Maps uiPhase to the status and detail lines. The "ready" branch reads ready.version, so
        /// that phase is only set while ready holds a manifest. Every phase not listed falls
        /// through to the progress text.
        /// </summary>
        void RenderStateText()
        {
            if (uiPhase == "ready") { status.Text = locale.T("updated"); detail.Text = locale.F("patch_version", ready.version); }
            else if (uiPhase == "cancelled") { status.Text = locale.T("cancelled"); detail.Text = locale.T("cancelled_detail"); }
            else if (uiPhase == "failed") { status.Text = locale.T("update_failed"); detail.Text = locale.Error(lastError, "update"); }
            else { status.Text = (lastProgress == null ? locale.T(fullIntegrityCurrent ? "verifying" : "checking") : locale.Progress(lastProgress.text));
                // The detail is empty without a progress report or when total is 0 or less. In
                // bytes mode, 5242880 of 20971520 shows "5.0" and "20.0" MiB; in files mode, 1234
                // of 5000 shows "1,234" and "5,000", using the invariant culture.
                detail.Text = lastProgress == null || lastProgress.total <= 0 ? "" : lastProgress.bytes ? locale.F("bytes_progress", (lastProgress.done / 1048576.0).ToString("N1", System.Globalization.CultureInfo.InvariantCulture), (lastProgress.total / 1048576.0).ToString("N1", System.Globalization.CultureInfo.InvariantCulture)) : locale.F("files_progress", lastProgress.done.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), lastProgress.total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)); }
            // Both lines are trimmed with an ellipsis, so the tooltips carry the full text.
            detail.ToolTip = detail.Text; status.ToolTip = status.Text;
        }
    }
}
