/*
 * Runs a bundled PowerShell script and hands its output back line by line, with the exit code last
 * through onExit. Unpack copies the embedded resources into a temp work folder. Scan and Run then
 * start powershell.exe on ScriptPath inside that folder, and Run first writes the user's choices
 * and any cursor and sound files there. Lines carry tags such as @err, @warn, @ok, @step and @sub
 * that say what kind they are. Policy is shared state, so a Bypass fallback chosen by Scan also
 * applies to later runs. In demo mode Run makes up lines of the same kind on a background thread
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace GhostSetup
{
    internal class Engine
    {
        /// <summary>
        /// A fixed GhostSetup folder under the temp path. It holds the unpacked resources,
        /// choices.json, cursors and sounds.
        /// </summary>
        public readonly string WorkDir;
        public readonly bool Demo;

        // The policy the script runs under; Scan falls back to Bypass.
        public string Policy = "RemoteSigned";

        public Engine(bool demo)
        {
            Demo = demo;
            WorkDir = Path.Combine(Path.GetTempPath(), "GhostSetup");
        }

        public string ScriptPath { get { return Path.Combine(WorkDir, "GhostWindowsSetup.ps1"); } }

        /// <summary>
        /// Each resource becomes a file named exactly after it. File.Create replaces any existing
        /// copy, so unpacking again overwrites earlier files.
        /// </summary>
        public void Unpack()
        {
            Directory.CreateDirectory(WorkDir);
            Assembly self = Assembly.GetExecutingAssembly();
            foreach (string part in self.GetManifestResourceNames())
            {
                // Thumbnails are read straight from the resources (see Thumb).
                if (part.StartsWith("thumb-")) continue;
                using (Stream src = self.GetManifestResourceStream(part))
                using (FileStream dst = File.Create(Path.Combine(WorkDir, part)))
                    src.CopyTo(dst);
            }
        }

        public static Image Thumb(string value)
        {
            Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("thumb-" + value + ".jpg");
            // Returns null when no thumbnail resource exists for value.
            if (resource == null) return null;
            // The image is copied into a new Bitmap because GDI+ needs an image's source stream
            // for the image's whole life. The copy outlives the closed stream.
            using (Stream src = resource)
            using (Image loaded = Image.FromStream(src))
                return new Bitmap(loaded);
        }

        // A 32-bit process on a 64-bit Windows reaches the 64-bit
        // PowerShell through Sysnative.
        private static string PowerShellExe()
        {
            string systemDir = (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                ? Path.Combine(Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows", "Sysnative")
                : Environment.SystemDirectory;
            string exe = Path.Combine(systemDir, @"WindowsPowerShell\v1.0\powershell.exe");
            // When the file is missing, falls back to the bare name and leaves the normal
            // executable search to find it.
            return File.Exists(exe) ? exe : "powershell.exe";
        }

        private Process Start(string args, Action<string> onLine, Action<int> onExit)
        {
            // Policy is read at each start, so a change made by Scan carries into every later
            // call. args follow the script path.
            ProcessStartInfo psi = new ProcessStartInfo(
                PowerShellExe(), "-NoProfile -NonInteractive -ExecutionPolicy " + Policy + " -File \"" + ScriptPath + "\" " + args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.WorkingDirectory = WorkDir;
            Process p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // A null Data marks the end of the stream and is dropped. Error output is trimmed and
            // tagged @err, and blank error lines are dropped.
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) onLine(e.Data); };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (!string.IsNullOrWhiteSpace(e.Data)) onLine("@err " + e.Data.Trim()); };
            // WaitForExit with no timeout also waits for the redirected streams to drain, so every
            // line arrives before onExit. These handlers run on thread-pool threads, not the
            // caller's.
            p.Exited += delegate { p.WaitForExit(); int code = p.ExitCode; p.Dispose(); onExit(code); };
            p.Start();
            // Asynchronous reading can only begin after Start.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        // The scan.  A refusal by the execution policy is caught here and
        // turned into one retry under Bypass rather than a failed scan.
        public void Scan(Action<string> onLine, Action<int> onExit)
        {
            // Both delegates capture these flags. scanned is set once a line starts with @scanned;
            // refused is set once an error line mentions the execution policy.
            bool scanned = false, refused = false;
            Action<string> show = delegate(string l)
            {
                if (l.StartsWith("@scanned")) scanned = true;
                if (l.StartsWith("@err "))
                {
                    if (l.IndexOf("running scripts is disabled", StringComparison.OrdinalIgnoreCase) >= 0
                        || l.IndexOf("ExecutionPolicy", StringComparison.OrdinalIgnoreCase) >= 0
                        || l.IndexOf("execution policy", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        refused = true;
                    }
                }
                // Once refused under RemoteSigned, error lines are held back, including the one
                // that set refused, so the caller never sees them. All other lines pass through.
                if (!refused || Policy != "RemoteSigned" || !l.StartsWith("@err ")) onLine(l);
            };
            Action<int> done = delegate(int code)
            {
                // RemoteSigned refused and nothing got in: knock once more
                // with Bypass.
                if (!scanned && refused && Policy == "RemoteSigned")
                {
                    // This also makes Run use Bypass. The retry hands over the caller's own
                    // callbacks, so a second refusal goes straight to onExit with no further
                    // attempt. If @scanned appeared, the exit code is passed on unchanged.
                    Policy = "Bypass";
                    try { Start("-Scan", onLine, onExit); } catch (Exception ex) { onLine("@err Couldn't start PowerShell: " + ex.Message); onExit(-1); }
                }
                else onExit(code);
            };
            // A failure to start becomes an @err line and exit code -1 rather than an exception.
            try { Start("-Scan", show, done); } catch (Exception ex) { onLine("@err Couldn't start PowerShell: " + ex.Message); onExit(-1); }
        }

        public void Run(Plan plan, Action<string> onLine, Action<int> onExit)
        {
            // Demo mode writes no files and starts no PowerShell.
            if (Demo) { DemoRun(plan, onLine, onExit); return; }

            // Choices go to a file, not the command line.
            string choices = Path.Combine(WorkDir, "choices.json");
            try
            {
                // Cursor files are written only for pointer picks listed in CursorArt.Styles.
                string pointer = plan.Pick("pointer");
                if (CursorArt.Styles.Contains(pointer))
                {
                    // Made here rather than in the script: .cur files don't
                    // exist until something makes them.
                    string dir = Path.Combine(WorkDir, "cursors");
                    // The folder is wiped first so no files from an earlier style remain.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    CursorArt.WriteAll(dir, pointer, plan.PointerColour(MakeoverColour(plan)));
                }
                if (plan.Get("sounds")) SoundArt.WriteAll(Path.Combine(WorkDir, "sounds"));
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(choices, plan.ToJson(), new UTF8Encoding(false));

                // The script gets only the path to the choices file.
                Start("-Gui -ChoicesFile \"" + choices + "\"", onLine, onExit);
            }
            catch (Exception ex)
            {
                // Any failure writing files or starting the process becomes one @warn line and
                // exit code -1.
                onLine("@warn Couldn't start PowerShell: " + ex.Message);
                onExit(-1);
            }
        }

        // The accent the makeover applies - needed here too, because the Ghost
        // pointer has to match it and the cursors are written before the
        // script runs.
        static Color MakeoverColour(Plan plan)
        {
            // Any pick other than keep gives Theme.Cyan. Keep reads the current Windows accent
            // from the registry.
            if (plan.Pick("accentColor") != "keep") return Theme.Cyan;
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent"))
                {
                    byte[] p = k == null ? null : k.GetValue("AccentPalette") as byte[];
                    // Needs at least 8 bytes and takes bytes 4, 5 and 6 as red, green and blue. A
                    // missing key or value, a shorter array, or any exception gives Theme.Cyan.
                    if (p != null && p.Length >= 8) return Color.FromArgb(p[4], p[5], p[6]);
                }
            }
            catch { }
            return Theme.Cyan;
        }

        private static KeyValuePair<string, string[]> Step(string name, params string[] lines) { return new KeyValuePair<string, string[]>(name, lines); }

        // Fake output for showing off without PowerShell on hand.
        private void DemoRun(Plan plan, Action<string> onLine, Action<int> onExit)
        {
            // Runs on a background thread so the sleeps don't block the caller and the thread
            // doesn't keep the process alive. Every callback is called from this thread.
            new Thread(delegate()
            {
                // Only the steps the plan asks for.
                List<KeyValuePair<string, string[]>> steps = new List<KeyValuePair<string, string[]>>();
                if (plan.Get("restorePoint")) steps.Add(Step("Making a restore point",
                    "Restore point made. To undo later: Start > type \"restore point\" > System Restore."));
                // Kept for the @done summary, where its count is the removed figure.
                List<AppEntry> gone = plan.Get("clean") ? plan.ChosenApps() : new List<AppEntry>();
                if (gone.Count > 0) steps.Add(Step("Removing junk apps",
                    gone.Select(delegate(AppEntry a) { return "removed " + a.Name; }).ToArray()));
                if (plan.IsOn("wallpaper")) steps.Add(Step("Dark Ghost look",
                    "Dark mode on.", "Ghost cyan accent set (fully shows after a restart).",
                    "Wallpaper: Ghost " + plan.Pick("wallpaper") + ".", "Lock screen and sign-in screen set."));
                if (plan.IsOn("pointer"))
                {
                    // The label is found by the picked value's position in the option's Values.
                    Opt p = plan.Find("pointer"); int pi = Array.IndexOf(p.Values, plan.Pick("pointer"));
                    steps.Add(Step("Mouse pointer", plan.Pick("pointer") == "windows"
                        ? "Mouse pointer: Windows' normal pointers are back."
                        : "Mouse pointer: " + p.Label(pi) + "."));
                }
                List<string> extras = new List<string>();
                if (plan.Get("sounds")) extras.Add("Ghost sounds on: soft chimes for notifications, warnings and plugging things in.");
                if (plan.Get("hideIcons")) extras.Add("Desktop icons hidden. Right-click the desktop > View > Show desktop icons brings them back.");
                if (plan.Get("widget")) extras.Add("Desktop clock on. Drag it anywhere; right-click it for options.");
                if (extras.Count > 0) steps.Add(Step("Ghost makeover", extras.ToArray()));
                if (plan.IsOn("taskbarStyle")) steps.Add(Step("Taskbar",
                    "Apps in the middle.", "No Task View, Widgets or Copilot buttons; search is a small icon.",
                    "Right-click an app on the taskbar > End task."));
                if (plan.Get("clean") || plan.Get("privacy")) steps.Add(Step("Turning off ads and tidying up",
                    "No more ads, tips or promo apps.", "Start search stays on your PC; Copilot and Recall off.",
                    "File Explorer shows file extensions and opens on This PC."));
                if (plan.IsOn("lite"))
                {
                    List<string> liteLines = new List<string>(new[] { "Edge only runs when you open it.",
                        "Widgets board off.", "11 background data-collection tasks off.",
                        "Crash reports aren't sent to Microsoft any more.",
                        "Start only when needed now: Downloaded Maps Manager and Distributed Link Tracking Client." });
                    if (plan.Pick("lite") == "ultra") liteLines.AddRange(new[] { "Store apps don't run in the background any more.",
                        "Phone Link only runs when you open it.",
                        "Search indexing off. Start still finds apps and settings; File Explorer searches without the index.",
                        "SysMain off (on an SSD it mostly just fills memory).",
                        "Windows services will share fewer processes after a restart.",
                        "Snappier: window and menu animations off. The taskbar still slides." });
                    steps.Add(Step("Lighter Windows", liteLines.ToArray()));
                }
                List<StartupItem> startupOff = plan.Get("startup") ? plan.ChosenStartup() : new List<StartupItem>();
                if (startupOff.Count > 0) steps.Add(Step("Faster start-up",
                    startupOff.Select(delegate(StartupItem s) { return s.Name + " won't open at start-up."; }).ToArray()));
                if (plan.IsOn("dnsServer"))
                {
                    Opt dns = plan.Find("dnsServer"); string d = plan.Pick("dnsServer");
                    steps.Add(Step("Faster DNS",
                        d == "auto" ? "DNS is back to automatic on Ethernet."
                        : "DNS is now " + dns.Label(Array.IndexOf(dns.Values, d)) + " on Ethernet."));
                }
                List<string> conn = new List<string>();
                if (plan.Get("netfresh")) conn.Add("DNS and address caches cleared.");
                if (plan.Get("wifi")) conn.Add("Wi-Fi at full power when plugged in.");
                if (conn.Count > 0) steps.Add(Step("Connection tune-up", conn.ToArray()));
                if (plan.Get("ultimate")) steps.Add(Step("Max performance power plan",
                    "Ultimate Performance power plan on. Change it in Settings > System > Power."));
                if (plan.Get("gamebar")) steps.Add(Step("Quiet Game Bar", "No Game Bar pop-ups from the controller or when a game starts. Win+G still opens it."));
                if (plan.Get("sticky")) steps.Add(Step("No Sticky Keys pop-up", "The Sticky Keys, Filter Keys and Toggle Keys shortcuts are off (after you sign out and back in)."));
                if (plan.Get("parts")) steps.Add(Step("Keep USB and PCI Express awake", "USB and PCI Express power saving off when plugged in."));
                if (plan.Get("shutdown")) steps.Add(Step("Faster shutdown", "Shutdown and restart wait 2 seconds for stuck apps and services, not 5 or more."));
                if (plan.Get("privplus")) steps.Add(Step("Stricter privacy", "Stricter privacy on: no typing profile, clipboard sync, app inventory or Edge reports."));
                if (plan.Get("games")) steps.Add(Step("Speeding up games",
                    "Game Mode, GPU scheduling, faster menus and start-up.",
                    "Optimisations for windowed games and variable refresh rate on.", "Mouse acceleration off."));
                // ~sub is a marker, not output. It stands for a stepped progress run.
                if (plan.Get("space")) steps.Add(Step("Freeing up space", "~sub", "Old temp files and crash reports cleared: 158 MB freed."));
                if (plan.Get("caches")) steps.Add(Step("Clearing caches", "~sub", "Caches cleared: 1.4 GB freed. (Anything still in use was left alone.)"));

                bool drivers = plan.Get("drivers"), updates = plan.Get("updates");
                List<SwapApp> ticked = plan.ChosenSwaps();
                List<string> put = new List<string>();
                if (drivers) { put.Add("Windows Update has no newer drivers: yours are up to date."); put.Add("~sub"); put.Add("AMD chipset drivers 8.08.12.551 are already the newest."); }
                if (plan.Get("essentials"))
                {
                    put.Add("Visual C++ 2013 (64-bit) installed.");
                    put.Add(".NET 8 Desktop Runtime installed.");
                }
                foreach (SwapApp a in ticked) { if (!a.Installed) put.Add(a.Name + " installed."); put.Add(a.WinName + " swapped for " + a.Name + (a.Installed ? " (already installed)." : ".")); }
                // Apps to install fresh are those listed in plan.Install and not already
                // installed.
                List<string> fresh = plan.GetApps.Where(delegate(GetApp a) { return plan.Install.Contains(a.Id) && !a.Installed; })
                    .Select(delegate(GetApp a) { return a.Name; }).ToList();
                put.AddRange(fresh.Select(delegate(string name) { return name + " installed."; }));
                // Counted by the " installed." ending, so essentials and swap apps not yet
                // installed count too. Example: essentials plus one new swap and one fresh app
                // give 4. The swap line itself ends differently and is not counted.
                int newApps = put.Count(delegate(string l) { return l.EndsWith(" installed."); });
                if (updates) { put.Add("~sub"); put.Add("Updated 3 apps."); }
                if (put.Count > 0)
                {
                    bool anyApps = newApps > 0 || ticked.Count > 0;
                    // The title depends on how many kinds are present: drivers, updates and apps.
                    // Two or more give "Downloads and installs" and one gives its own title.
                    // Essentials alone count as apps, because their lines raise newApps.
                    int kinds = (drivers ? 1 : 0) + (updates ? 1 : 0) + (anyApps ? 1 : 0);
                    steps.Add(Step(kinds > 1 ? "Downloads and installs" : anyApps ? "Installing apps"
                        : drivers ? "Drivers" : "Updating your apps", put.ToArray()));
                }
                // Always added last, so the step list is never empty and the run always ends on
                // the same step.
                steps.Add(Step("Finishing up", "Taskbar restarted."));

                // Every title goes out as an @plan line before any work, so the caller knows the
                // whole list up front.
                foreach (var st in steps) onLine("@plan " + st.Key);
                int n = 0;
                foreach (var step in steps)
                {
                    n++;
                    // Numbered from 1, for example "@step 2/5 Taskbar".
                    onLine(string.Format("@step {0}/{1} {2}", n, steps.Count, step.Key));
                    Thread.Sleep(500);
                    int i = 0;
                    foreach (string l in step.Value)
                    {
                        i++;
                        // i still counts the marker, so later @sub indices keep their position in
                        // Value.
                        if (l == "~sub")
                        {
                            // A download: the progress is stepped through.
                            for (int p = 5; p <= 100; p += 5) { onLine("@sub " + p + "/100"); Thread.Sleep(60); }
                            continue;
                        }
                        // Per-line progress is sent only for steps with more than two lines. The
                        // three-line Taskbar step sends @sub 1/3, 2/3 and 3/3, each before its
                        // line.
                        if (step.Value.Length > 2) onLine(string.Format("@sub {0}/{1}", i, step.Value.Length));
                        // A leading ! turns a line into @warn without the mark. All other lines
                        // become @ok.
                        onLine((l.StartsWith("!") ? "@warn " + l.Substring(1) : "@ok " + l));
                        Thread.Sleep(220);
                    }
                }
                // installed adds 3 when updates ran, matching the "Updated 3 apps" line. freed is
                // 158 only when space was picked.
                onLine(string.Format("@done removed={0} changed=64 skipped=0 installed={1} swapped={2} freed={3} restart=1",
                    gone.Count, newApps + (updates ? 3 : 0), ticked.Count, plan.Get("space") ? 158 : 0));
                onExit(0);
            }) { IsBackground = true }.Start();
        }
    }
}
