using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace GhostSetup
{
    // The window has two faces. While setting up it shows the choices. Once a
    // run finishes the window switches to the result: what changed, what was
    // skipped and what needs a restart.
    internal class MainForm : Form
    {
        private const string AppName = "Ghost Windows Setup";

        private readonly Engine engine;
        private readonly Plan plan = new Plan();
        private readonly string shot;

        // One scrolling list: a page builder per section, a page of findings once
        // they exist, or the live view while a run is going. Only one fills the
        // window at a time; the rest sit in the background ready to pop back.
        private readonly HomeView home;
        private readonly FooterView footer = new FooterView();
        private readonly SideNav nav = new SideNav();
        private int lastStamp = -1;          // spots a changed update check
        private bool applyWhenReady;         // download asked for: install it once ready
        private bool autoStarted;            // Ghost downloads once on its own
        private readonly RunView run = new RunView();
        private Control page;

        private readonly Timer timer = new Timer();
        private bool running;
        private bool gotDone;
        private readonly List<string> fullLog = new List<string>();
        private string logPath;

        public MainForm(Engine engine, string shot)
        {
            this.engine = engine;
            this.shot = shot;
            Text = AppName + (engine.Demo ? " (demo - changes nothing)" : "");
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;

            var work = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size((int)Math.Min(D(1100), work.Width * 0.92f), (int)Math.Min(D(800), work.Height * 0.92f));
            MinimumSize = new Size((int)D(560), (int)D(520));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            home = new HomeView(plan) { Dock = DockStyle.Fill };
            home.Changed += () => { SyncAccent(); UpdateFooter(); nav.Invalidate(); };
            home.PageChanged += UpdateFooter;
            home.Undo = OpenSystemRestore;
            run.Dock = DockStyle.Fill;
            run.OpenDefaults = OpenDefaultApps;

            footer.Dock = DockStyle.Bottom;
            nav.Dock = DockStyle.Left;
            nav.Counts = k => k == "home" || k == "tools" || k == "settings" ? 0 : plan.PickedIn(k);
            nav.Note = NavNote;
            nav.NoteHot = () => Updater.Status == UpdateStatus.Available
                || Updater.Status == UpdateStatus.Downloading || Updater.Status == UpdateStatus.Ready;
            nav.Selected += ShowSection;
            home.Navigate += ShowSection;
            home.Demo = engine.Demo;
            home.CheckUpdates = () => Updater.Check();
            home.InstallUpdate = InstallUpdate;
            home.OpenLog = OpenLog;
            nav.Compact = ClientSize.Width < D(760);
            Controls.Add(nav);
            Controls.Add(footer);

            timer.Interval = 15;
            timer.Tick += (s, e) => Animate();
            timer.Start();

            ShowPage(home);

            // Look for a newer version once it's due, but never in the demo or
            // while taking screenshots.
            if (shot == null && !engine.Demo && Store.Bool("autoCheck", true) && Updater.Due())
                Updater.Check();
        }

        // The scan starts once the window has its handle, so its lines (and a PowerShell that
        // can't start at all) are posted to the window rather than dropped.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            StartScan();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Window Snap: side by side, the nav shrinks to bare icons so the
            // settings get the room back instead of wasting the width.
            if (nav != null) nav.Compact = ClientSize.Width < D(760);
        }

        // Sections jump straight there. While a run is going the window is showing
        // the run itself, so switching is out of bounds until that finishes.
        private void ShowSection(string key)
        {
            if (running) return;
            if (page != home) ShowPage(home);
            home.Section = key;
            nav.Current = key;
            UpdateFooter();
            home.Focus();
        }

        // The click target for Ctrl+number and Ctrl+Tab, as a pure function so the
        // walk checks exercise exactly what the window uses. Ctrl+N follows the
        // order the nav lists them in; Ctrl+Tab wraps.
        internal static string KeyTarget(Keys keyData, string current)
        {
            // Alt is ruled out so that AltGr, which Windows sends as Ctrl+Alt, can still type
            // characters without jumping between sections.
            if ((keyData & Keys.Control) == 0 || (keyData & Keys.Alt) != 0) return "";
            Keys k = keyData & Keys.KeyCode;
            int n = NavSection.All.Length, pos = -1;
            // Ctrl+1 maps to index 0 and Ctrl+9 to index 8. Ctrl+0 stands for the tenth, so a list
            // with fewer than ten sections gives "" for it through the bounds check below.
            if (k >= Keys.D1 && k <= Keys.D9) pos = (int)k - (int)Keys.D1;
            else if (k == Keys.D0) pos = 9;
            else if (k == Keys.Tab)
            {
                int i = Array.FindIndex(NavSection.All, x => x.Key == current);
                // Adding n before the second modulo keeps the index non-negative when Shift+Tab
                // steps back from the first section. If current isn't in the list, FindIndex gives
                // -1, so Tab lands on the first section and Shift+Tab on the one two from the end.
                // Example with 10 sections: from 0 going back, (-1 % 10 + 10) % 10 = 9.
                pos = ((i + ((keyData & Keys.Shift) != 0 ? -1 : 1)) % n + n) % n;
            }
            else if (k == Keys.F) return "search";
            // The empty string means "not a shortcut". The caller relies on that to pass the key
            // on to the base handler.
            return pos >= 0 && pos < n ? NavSection.All[pos].Key : "";
        }

        // Ctrl+N sections, Ctrl+Tab around them, Ctrl+F for searching, and Ctrl+V
        // lands in the box already open. None of it works while a run is going.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (!running && nav.Visible && page == home)
            {
                string target = KeyTarget(keyData, nav.Current);
                if (target != "") { ShowSection(target); return true; }
                if (keyData == (Keys.V | Keys.Control) && home.Section == "search")
                {
                    home.PasteQuery();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Click on a section and the keys reach it; just start typing and the search
        // takes them instead.
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!running && nav.Visible && page == home && home.TypeChar(e.KeyChar))
                e.Handled = true;
            base.OnKeyPress(e);
        }

        // After a run, go back and pick more things; the PC is looked at again first.
        private void BackToSetup()
        {
            if (running) return;
            nav.Visible = true;
            nav.Current = "home";
            ShowPage(home);
            home.Section = "home";
            StartScan();
            home.Focus();
        }

        private string NavNote()
        {
            if (Updater.Status == UpdateStatus.Available) return "Update available: " + Updater.Latest;
            if (Updater.Status == UpdateStatus.Downloading) return "Downloading " + (int)(Updater.Progress * 100) + "%";
            if (Updater.Status == UpdateStatus.Ready) return "Update ready: restart";
            if (Updater.Status == UpdateStatus.UpToDate) return "Up to date";
            return "";
        }

        // Download and install Ghost: straight away if nothing's running,
        // otherwise not until the run finishes.
        private void InstallUpdate()
        {
            if (running) { home.Say("Wait until this run has finished."); return; }
            if (Updater.Status == UpdateStatus.Ready) { ApplyUpdate(); return; }
            // A failed download with a known Url can be retried. A failure with no Url has nothing
            // to fetch, so the click is ignored.
            if (Updater.Status == UpdateStatus.Available || (Updater.Status == UpdateStatus.Failed && Updater.Url != ""))
            {
                applyWhenReady = true;
                Updater.Download();
                home.Say("Downloading the update...");
            }
        }

        private void ApplyUpdate()
        {
            if (engine.Demo)
            {
                home.Say("This is the demo, so it won't update.");
                // Clearing the flag stops WatchUpdates from retrying the apply on every later
                // stamp change.
                applyWhenReady = false;
                return;
            }
            // The window only closes when Apply reports success. On failure it stays open with the
            // current version.
            if (Updater.Apply()) Close();
        }

        // Runs on the UI timer, so the nav and the panel's buttons stay true while
        // a check or a download is going behind them.
        private void WatchUpdates()
        {
            // Stamp changes on every updater event. Comparing it here keeps the nav from
            // repainting sixty-odd times a second while nothing has changed.
            if (lastStamp == Updater.Stamp) return;
            lastStamp = Updater.Stamp;
            nav.Invalidate();
            // The nav still repaints in the demo and during screenshots, but nothing gets
            // downloaded or installed there.
            if (engine.Demo || shot != null) return;
            // "Auto-download updates": one fetch the moment a newer Ghost is
            // found. Once only and never mid-run, so a failure can't become
            // a download on every tick.
            if (Updater.Status == UpdateStatus.Available && Store.Bool("autoInstall", false) && !running && !autoStarted)
            {
                autoStarted = true;
                applyWhenReady = true;
                Updater.Download();
            }
            // A download that finishes mid-run keeps applyWhenReady set. It gets applied on the
            // first tick after running clears, because Finished forgets lastStamp.
            if (Updater.Status == UpdateStatus.Ready && applyWhenReady && !running)
            {
                applyWhenReady = false;
                ApplyUpdate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar too: dark instead of a white strip over the sky.
            try
            {
                // Both attribute calls are inside the try: an older Windows without these
                // attributes only returns an error code, and a missing entry point throws, so the
                // title bar just stays light.
                int on = 1;
                DwmSetWindowAttribute(Handle, 20, ref on, 4);
                // DWM wants the colour as a COLORREF laid out 0x00BBGGRR, so red sits in the low
                // byte. Example: R=0x10, G=0x20, B=0x30 gives 0x302010.
                int c = Theme.SkyTop.R | Theme.SkyTop.G << 8 | Theme.SkyTop.B << 16;
                DwmSetWindowAttribute(Handle, 35, ref c, 4);
            }
            catch { }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private void UI(Action a)
        {
            // Scan and run callbacks arrive off the UI thread and may come after the window has
            // closed. Posting to a disposed form throws, so those late lines are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke does not wait. Lines are applied in the order they were posted, which
            // keeps @step before its @ok lines.
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        private void Animate()
        {
            if (footer.Tick()) footer.Invalidate();
            if (nav.Visible && nav.Tick()) nav.Invalidate();
            WatchUpdates();
            if (page is Canvas c && c.Tick()) c.Invalidate();
        }

        private void ShowPage(Control p)
        {
            // Showing the page that is already up would remove it and add it back, so this returns
            // early instead.
            if (page == p) return;
            // Removing the old page from Controls keeps it intact, ready to show again, with its
            // state kept.
            if (page != null) Controls.Remove(page);
            page = p;
            Controls.Add(p);
            // BringToFront puts the page first in z-order, so Fill docking lays it out last and it
            // takes only what nav and footer leave.
            p.BringToFront();
            p.Focus();
        }

        // --- the look --------------------------------------------------------

        // The chosen Ghost colour becomes the app's own accent, so everything
        // tinted "brand" - the trust strip, ticks, links, selected rows - takes the
        // pick instead of staying the default colour.
        // A colour the user typed that isn't in the list keeps the default rather
        // than guessing a shade.
        private void SyncAccent()
        {
            Opt o = plan.Find("accentColor");
            // The default accent. It is also the fallback when a picked colour's hex won't parse.
            Color accent = Theme.Hex(0x72e2f7);
            if (o != null)
            {
                int i = Array.IndexOf(o.Values, plan.Pick("accentColor"));
                // Values and Colors are matched by index. A typed value that isn't listed gives -1
                // and keeps the default.
                if (i >= 0 && i < o.Colors.Length)
                    accent = Theme.FromHex(o.Colors[i], accent);
            }
            // When SetAccent returns false, the relayout and repaint below are skipped.
            if (!Theme.SetAccent(accent)) return;
            home.Recolour();
            run.Relayout();
            footer.Invalidate();
        }

        private void OpenDefaultApps()
        {
            if (engine.Demo)
            {
                MessageBox.Show(this, "This is the demo, so Settings won't open.", AppName);
                return;
            }
            Try(() => Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }));
        }

        // The same undo PowerShell opens: System Restore's own window, for putting
        // back a restore point made before a change. Demo browses without opening.
        private void OpenSystemRestore()
        {
            if (engine.Demo)
            {
                MessageBox.Show(this, "This is the demo, so System Restore won't open.", AppName);
                return;
            }
            Try(() => Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "rstrui.exe"))
                { UseShellExecute = true }));
        }

        private void Try(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // --- scanning --------------------------------------------------------

        private void StartScan()
        {
            // The picks are wiped before each scan, so "Set up more" starts from what the new scan
            // finds and not from the last run's picks.
            plan.Clear();
            home.SyncAnim();
            home.Relayout();
            UpdateFooter();
            engine.Scan(line => UI(() => OnScanLine(line)), code => UI(AfterScan));
        }

        private void OnScanLine(string line)
        {
            if (line.StartsWith("@err "))
            {
                // Only the first error is kept. Later errors usually follow from the first, and it
                // is the most useful one to show.
                if (plan.ScanError == "") plan.ScanError = line.Substring(5);
                return;
            }
            plan.Parse(line);
            if (line.StartsWith("@scanned"))
            {
                // Reset runs once the scan summary line arrives, so the defaults are worked out
                // from what was found, then the accent and layout follow them.
                plan.Reset();
                SyncAccent();
                home.SyncAnim();
                home.Relayout();
                UpdateFooter();
            }
            else if (line.StartsWith("@note")) home.Relayout();
        }

        private void AfterScan()
        {
            // The process ended without the @scanned line. Whatever the exit code was, this counts
            // as a failed scan.
            if (!plan.Scanned)
            {
                plan.ScanFailed = true;
                if (plan.ScanError == "") plan.ScanError = "PowerShell stopped before it finished.";
            }
            home.Relayout();
            UpdateFooter();
            // The shots are queued after this callback, so the final Relayout and footer are in
            // place before the first capture.
            if (shot != null) BeginInvoke(new Action(TakeShots));
        }

        // The bar at the bottom says what Start will do, or walks a hard stop. The
        // sections use it for Done as well.
        private void UpdateFooter()
        {
            // During and after a run the footer belongs to the run. Home updates must not
            // overwrite it.
            if (page != home) return;
            if (home.Page != "")
            {
                int n = home.Page == "remove" ? plan.ChosenApps().Count
                    : home.Page == "startup" ? plan.ChosenStartup().Count
                    : home.Page == "swap" ? plan.Swaps.Count : plan.Install.Count;
                string what = home.Page == "remove" ? "ticked to remove"
                    : home.Page == "startup" ? "won't open at start-up"
                    : home.Page == "swap" ? "to swap for Ghost's pick" : "picked to install";
                footer.Set(n + " app" + (n == 1 ? "" : "s") + " " + what, "",
                    Btn.Make("Done", true, () => home.Page = "", true));
                return;
            }
            if (plan.ScanFailed)
            {
                footer.Set("Couldn't look at this PC.", "",
                    Btn.Make("Try again", false, StartScan, true),
                    Btn.Make("Close", true, Close, true));
                return;
            }
            if (!plan.Scanned)
            {
                footer.Set("Getting ready...", "", Btn.Make("Start", true, null, false));
                return;
            }
            bool any = plan.AnythingPicked();
            int count = plan.PickedCount();
            // Example: 3 picks gives "3 things to do  ·  about 4 min", with the duration's leading
            // "Takes about" cut down to fit the bar.
            string status = any ? count + " thing" + (count == 1 ? "" : "s") + " to do  ·  " + plan.Duration().Replace("Takes about", "about") : "Pick at least one thing to do";
            footer.Set(status, any ? "clock" : "", Btn.Make("Start", true, Go, any));
        }

        // --- the run ---------------------------------------------------------

        // Start swaps the home page out for a live view in the same window and drops
        // the sidebar; the log starts closed.
        private void Go()
        {
            // The flag is set before anything else, so section switches, keys and update installs
            // are locked out right away.
            running = true;
            gotDone = false;
            nav.Visible = false;
            run.Reset();
            ShowPage(run);

            footer.Set("Keep this window open. You can carry on using your PC.", "");

            fullLog.Clear();
            // The log header records the version, then the picks as JSON, so a saved log shows
            // what was asked for.
            fullLog.Add("Ghost Windows Setup " + Updater.Current + " - " + DateTime.Now.ToString("d MMMM yyyy HH:mm"));
            fullLog.Add("Choices: " + plan.ToJson());
            fullLog.Add("");

            engine.Run(plan, line => UI(() => OnLine(line)), code => UI(() => Finished(code)));
        }

        private static string After(string line, string tag) { return line.Substring(tag.Length).Trim(); }

        private void OnLine(string line)
        {
            if (line.StartsWith("@plan ")) run.PlanStep(After(line, "@plan "));
            else if (line.StartsWith("@step "))
            {
                string rest = After(line, "@step ");
                int sp = rest.IndexOf(' ');
                // The step header is "n/total title". The total may be missing, and then the
                // planned step count is used.
                string[] parts = (sp > 0 ? rest.Substring(0, sp) : rest).Split('/');
                int n;
                // A header whose step number won't parse is dropped whole, with no step and no log
                // entry.
                if (!int.TryParse(parts[0], out n)) return;
                int t = run.StepCount;
                if (parts.Length > 1) int.TryParse(parts[1], out t);
                string title = sp > 0 ? rest.Substring(sp + 1) : "";
                run.BeginStep(n, t, title);
                AddLog('=', title);
            }
            else if (line.StartsWith("@sub "))
            {
                string[] parts = After(line, "@sub ").Split('/');
                // Invariant culture matters because PowerShell writes "0.5". On a comma-decimal
                // locale a plain parse would fail or misread it. A zero total is ignored to avoid
                // dividing by zero, and the result is capped at 1.
                if (parts.Length == 2 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float p)
                    && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float tot) && tot > 0f)
                    run.SubProgress = Math.Min(1f, p / tot);
            }
            else if (line.StartsWith("@ok ")) AddLog('o', After(line, "@ok "));
            else if (line.StartsWith("@warn ")) AddLog('!', After(line, "@warn "));
            else if (line.StartsWith("@err ")) fullLog.Add("  ! " + After(line, "@err "));
            else if (line.StartsWith("@done"))
            {
                gotDone = true;
                // Counts come as key=value pairs separated by spaces. Unknown keys and values that
                // aren't numbers are skipped, so what was already set stays.
                foreach (string pair in After(line, "@done").Split(' '))
                {
                    string[] kv = pair.Split('=');
                    if (kv.Length != 2) continue;
                    if (!int.TryParse(kv[1], out int v)) continue;
                    switch (kv[0])
                    {
                        case "removed": run.Removed = v; break;
                        case "changed": run.Changed = v; break;
                        case "skipped": run.Skipped = v; break;
                        case "installed": run.Installed = v; break;
                        case "swapped": run.Swapped = v; break;
                        case "freed": run.FreedMB = v; break;
                        case "restart": run.NeedsRestart = (v != 0); break;
                    }
                }
            }
            else if (line.Trim() != "") fullLog.Add("    " + line);
        }

        private void AddLog(char kind, string text)
        {
            run.Add(kind, text);
            fullLog.Add((kind == '=' ? "== " : kind == '!' ? "  ! " : "    ") + text);
        }

        // Two ways this ends: PowerShell says it is done, or it stopped before then.
        // The second one is the common one to get wrong.
        private void Finished(int code)
        {
            running = false;
            // So the next tick looks again at an update found or downloaded during the run.
            lastStamp = -1;
            // Without @done the counters were never filled. A line is added to the log so the
            // saved file shows how the run ended.
            if (!gotDone) AddLog('!', "PowerShell stopped early (exit code " + code + ").");

            run.Finish(gotDone);
            // The log is saved before the footer is built, so logPath decides whether "Open log"
            // is enabled.
            SaveLog();
            run.ScrollHome();
            if (gotDone) run.Celebrate();

            footer.Set(logPath != null ? (engine.Demo ? "Demo log saved" : "Log saved to your Desktop") : "",
                "",
                Btn.Make("Open log", false, OpenLog, logPath != null),
                Btn.Make("Set up more", false, BackToSetup, true),
                Btn.Make("Close", false, Close, true),
                Btn.Make("Restart now", true, Restart, true));

            if (shot != null) ShotFinished();
        }

        private void SaveLog()
        {
            try
            {
                // A demo writes its log into its own work folder, so the Desktop is left alone.
                string dir = engine.Demo ? engine.WorkDir : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                logPath = Path.Combine(dir, "GhostSetup-log.txt");
                File.WriteAllLines(logPath, fullLog, new UTF8Encoding(false));
            }
            catch { logPath = null; }
        }

        // A start that has made no log yet opens the one the last run left on the Desktop.
        private void OpenLog()
        {
            string path = logPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GhostSetup-log.txt");
            if (File.Exists(path)) Try(() => Process.Start("notepad.exe", "\"" + path + "\""));
        }

        private void Restart()
        {
            if (MessageBox.Show(this, "Restart the PC now? Save anything you're working on first.", AppName,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            if (engine.Demo) { MessageBox.Show(this, "This is the demo, so the PC won't restart.", AppName); return; }
            Try(() => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true }));
        }

        // --- closing ---------------------------------------------------------

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a run asks first, because the PowerShell work carries on once the
            // window is gone. The screenshot pass closes itself without asking.
            if (running && e.CloseReason == CloseReason.UserClosing && shot == null)
            {
                var r = MessageBox.Show(this,
                    "The ghost is still working. If you close this window, setup carries on hidden in the " +
                    "background and you won't see when it's done.\n\nClose anyway?",
                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        // --- screenshots -----------------------------------------------------

        // Every page, the run and the result: the demo renders them all with no
        // key presses, no timing luck and no PowerShell, so nothing here changes.
        private void TakeShots()
        {
            try
            {
                Directory.CreateDirectory(shot);
                int w = (int)D(920);

                // A scan still going, which a demo never shows.
                plan.Scanned = false;
                Save(home.RenderFull(w), "0-loading.png");
                plan.Scanned = true;

                // What a found update looks like, without a fetch.
                home.DemoPing();

                foreach (var s in NavSection.All)
                {
                    home.Section = s.Key;
                    nav.Current = s.Key;
                    Save(home.RenderFull(w), "page-" + s.Key + ".png");
                }

                // The narrowest shot has to be the window itself.
                foreach (var k in new[] { "home", "speed", "network", "look", "settings", "tools" })
                {
                    home.Section = k;
                    Save(home.RenderFull((int)D(548)), "page-" + k + "-narrow.png");
                }
                // And what the page actually looks like inside the real window, so
                // the layout is checked where anyone sees it and nowhere else.
                foreach (var k in new[] { "home", "speed", "network", "settings" })
                {
                    home.Section = k;
                    nav.Current = k;
                    UpdateFooter();
                    Settle();
                    WindowShot("window-" + k + ".png");
                }
                // A setting opened for a closer read.
                home.Section = "speed";
                home.Expanded = "games";
                Save(home.RenderFull(w), "speed-details.png");
                // Ghost Lite, once open so the badge is checked in the open state too.
                home.Expanded = "lite";
                Save(home.RenderFull(w), "speed-lite.png");
                home.Expanded = "";
                home.Section = "network";
                home.Expanded = "dnsServer";
                plan.SetPick("dnsServer", "quad9");
                Save(home.RenderFull(w), "network-dns.png");
                home.Expanded = "";

                // Search, end to end: type a word one character at a time, filter,
                // backspace and clear. checks.txt records the results, not just
                // that it can be drawn.
                var checks = new List<string>();
                home.Section = "search";
                nav.Current = "search";
                home.Query = "";
                // TypeChar is fed one key at a time, the way key presses arrive, so checks.txt
                // tests the real typing path and not just assignment.
                foreach (char c in "dns") home.TypeChar(c);
                checks.Add("typing dns: " + (home.Query == "dns" ? "ok" : "WRONG (" + home.Query + ")"));
                Save(home.RenderFull(w), "search-dns.png");
                home.Query = "game bar";
                Save(home.RenderFull(w), "search-gamebar.png");
                home.Query = "power";
                Save(home.RenderFull(w), "search-power.png");
                home.Query = "zzzz";
                Save(home.RenderFull(w), "search-none.png");
                home.TypeChar('\b'); home.TypeChar('\b');
                checks.Add("backspace twice: " + (home.Query == "zz" ? "ok" : "WRONG (" + home.Query + ")"));
                // Character 27 is Escape.
                home.TypeChar((char)27);
                checks.Add("escape clears: " + (home.Query == "" ? "ok" : "WRONG (" + home.Query + ")"));
                home.Query = "dns";
                Save(home.RenderFull((int)D(548)), "search-dns-narrow.png");
                home.Query = "";
                // Your picks come back: saving and loading them gives the same choices.
                string saved = plan.ToJson();
                plan.ApplyPreset("ghost");
                plan.SetPick("dnsServer", "google");
                string changed = plan.ToJson();
                // The picks are changed first, so restoring the saved JSON has to undo real
                // changes. changed != saved shows the round trip did something.
                int dropped = plan.ApplyJson(saved);
                checks.Add("picks round trip: " + (plan.ToJson() == saved && changed != saved
                    ? "ok (" + dropped + " put back)" : "WRONG"));
                try { plan.ApplyJson("not json at all"); checks.Add("bad file: WRONG (no error)"); }
                catch (FormatException) { checks.Add("bad file: ok (refused)"); }
                // The whole nav by keyboard.
                checks.Add("shortcuts: " + (KeyTarget(Keys.Control | Keys.D3, "home") == "apps"
                    && KeyTarget(Keys.Control | Keys.D1, "tools") == "home"
                    && KeyTarget(Keys.Control | Keys.D0, "home") == "tools"
                    && KeyTarget(Keys.Control | Keys.Tab, "settings") == "home"
                    && KeyTarget(Keys.Control | Keys.Shift | Keys.Tab, "home") == "settings"
                    && KeyTarget(Keys.Control | Keys.F, "speed") == "search"
                    && KeyTarget(Keys.D3, "home") == ""
                    && KeyTarget(Keys.Control | Keys.Alt | Keys.D3, "home") == ""
                    && KeyTarget(Keys.Control | Keys.A, "home") == ""
                    ? "ok" : "WRONG"));
                // The real window, shorter than the page wants.
                var fullSize = ClientSize;
                home.Section = "speed";
                nav.Current = "settings";
                // The height is shrunk only for this capture and put back at once, so later window
                // shots use the full size.
                ClientSize = new Size(fullSize.Width, (int)D(500));
                Settle();
                WindowShot("window-short.png");
                ClientSize = fullSize;
                nav.Current = "speed";
                File.WriteAllLines(Path.Combine(shot, "checks.txt"), checks.ToArray());
                // Arrives the way a real one does, and settings greets it.
                Updater.DemoAvailable();
                home.Section = "home";
                nav.Current = "home";
                Settle();
                WindowShot("window-home-update.png");
                home.Section = "settings";
                Save(home.RenderFull(w), "page-settings-update.png");

                // The window's whole look with the Ghost preset applied.
                plan.SetPick("dnsServer", "keep");
                plan.SetPick("accentColor", "violet");
                plan.SetPick("wallpaper", "neon");
                plan.ApplyPreset("ghost");
                SyncAccent();
                home.SyncAnim();
                foreach (var k in new[] { "home", "speed", "look", "privacy", "clean", "apps" })
                {
                    home.Section = k;
                    nav.Current = k;
                    Save(home.RenderFull(w), "ghost-" + k + ".png");
                }
                // The cursor page in its stacked layout, where the preview sits
                // above the choices instead of beside them: that has to be a
                // picture too, because nothing else draws it.
                home.Section = "look";
                plan.SetPick("pointer", "crosshair");
                plan.SetPick("pointerColor", "green");
                Save(home.RenderFull((int)D(548)), "ghost-look-narrow.png");
                home.Section = "home";
                nav.Current = "home";
                plan.Reset();
                SyncAccent();
                home.SyncAnim();

                // The footer pages.
                home.Page = "remove";
                Save(home.RenderFull(w), "2-remove.png");
                home.Page = "install";
                foreach (var id in new[] { "Discord.Discord", "VideoLAN.VLC", "OBSProject.OBSStudio" }) plan.ToggleInstall(id);
                UpdateFooter();
                Save(home.RenderFull(w), "2-install.png");
                WindowShot("2-install-window.png");
                home.Page = "startup";
                Save(home.RenderFull(w), "2-startup.png");
                home.Page = "swap";
                plan.SetSwap("snip", true);
                UpdateFooter();
                Save(home.RenderFull(w), "2-swap.png");
                WindowShot("2-swap-window.png");
                Save(home.RenderFull((int)D(548)), "2-swap-narrow.png");
                home.Page = "";

                run.Reset();
                string[] titles = { "Making a restore point", "Removing junk apps", "Dark Ghost look", "Ghost makeover",
                    "Taskbar", "Turning off ads and tidying up", "Lighter Windows", "Speeding up games", "Freeing up space",
                    "Downloads and installs", "Finishing up" };
                foreach (string t in titles) run.PlanStep(t);

                string[] example = {
                    "1Making a restore point", "oRestore point made. To undo later: Start > type \"restore point\" > System Restore.",
                    "2Removing junk apps", "oremoved Widgets", "oremoved Camera",
                    "3Dark Ghost look", "oDark mode on.", "oWallpaper: Ghost Midnight.",
                    "4Ghost makeover", "oGhost sounds on: soft chimes for notifications, warnings and plugging things in.", "oDesktop clock on. Drag it anywhere; right-click it for options.",
                    "5Taskbar", "oApps in the middle.", "!skipped a locked setting",
                    "6Turning off ads and tidying up", "oNo more ads, tips or promo apps." };
                foreach (string line in example)
                {
                    // A digit prefix marks a step header, and this works only for steps 1 to 9.
                    // Any other first character is passed through as the log kind.
                    if (char.IsDigit(line[0]))
                    {
                        int n = line[0] - '0';
                        run.BeginStep(n, titles.Length, line.Substring(1));
                        run.Add('=', line.Substring(1));
                    }
                    else run.Add(line[0], line.Substring(1));
                }
                run.SubProgress = 0.5f;
                run.ShowProgressNow();
                Save(run.RenderFull(w), "3-run.png");

                run.Removed = 2; run.Changed = 71; run.Installed = 3; run.Swapped = 3; run.FreedMB = 1530; run.Skipped = 1; run.NeedsRestart = true;
                run.Finish(true);
                run.ShowProgressNow();
                run.Details = true;
                Save(run.RenderFull(w), "4-done.png");

                // ...and one real pass through the timer and its paint path.
                Go();
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(shot, "error.txt"), ex.ToString()); Close(); }
        }

        // Let the tweens land before a capture, so a shot shows the page as it is
        // at rest: the running card, the picked buttons, the sections it opens for,
        // the nav pill, the footer's count.
        private void Settle()
        {
            // Sixty ticks stand in for the animation timer, about a second at the 15 ms interval,
            // so the tweens reach their end before the forced repaint.
            for (int i = 0; i < 60; i++) { home.Tick(); nav.Tick(); footer.Tick(); }
            home.Refresh();
            nav.Refresh();
            footer.Refresh();
        }

        // Grab the form itself - dark title bar, skyline, nav and panels in their
        // real layout - so the window's own behaviour (short windows) is checked
        // the way a person sees it, not glimpsed half-drawn.
        private void WindowShot(string name)
        {
            // Format24bppRgb drops alpha, so areas left unpainted come out opaque and not
            // see-through in the PNG.
            using (var bmp = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(Path.Combine(shot, name), ImageFormat.Png);
            }
        }

        // The result screen is captured a second and a half after the run ends,
        // then the log is written next to it and the window closes.
        private void ShotFinished()
        {
            // This one-off timer runs on the UI thread. It is stopped inside its own tick, so it
            // fires only once.
            var wait = new Timer { Interval = 1500 };
            wait.Tick += (s, e) =>
            {
                wait.Stop();
                try
                {
                    WindowShot("5-finished-window.png");
                    File.WriteAllLines(Path.Combine(shot, "5-log.txt"), fullLog);
                }
                catch (Exception ex) { File.WriteAllText(Path.Combine(shot, "error.txt"), ex.ToString()); }
                Close();
            };
            wait.Start();
        }

        /// <summary>
        /// Save takes ownership of the bitmap and disposes it after writing, so callers pass a
        /// freshly rendered one.
        /// </summary>
        private void Save(Bitmap bmp, string name) { using (bmp) bmp.Save(Path.Combine(shot, name), ImageFormat.Png); }

        /// <summary>
        /// Theme.D scales design pixels for the screen. AutoScaleMode is None, so all sizing goes
        /// through here.
        /// </summary>
        private static float D(float px) { return Theme.D(px); }
    }
}
