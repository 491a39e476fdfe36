/*
 * Updater runs the whole self-update: a manifest check, a verified download, and a two-process
 * hand-over that replaces the running executable. Check and Download change Status under a lock,
 * then do their network work on thread-pool threads. Those threads publish results through static
 * fields and bump Stamp each time, so UI code can poll for changes. Apply starts the downloaded
 * copy with --finish-update and --pid, and that copy runs FinishUpdate to overwrite the old file
 * and relaunch it with --updated. CleanUp clears leftovers from the update folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GhostSetup
{
    enum UpdateStatus { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }

    // Checks for a new version and swaps the running copy for it once the download has been verified.
    internal static class Updater
    {
        // settings.ini's updateBase, when set, names another update site (e.g. a local stand-in).
        internal static string Base { get { return Store.Get("updateBase", "https://renvinor.example/"); } }
        static string ManifestUrl { get { return Base + "downloads/ghost-setup.json"; } }

        public static UpdateStatus Status = UpdateStatus.Idle;
        public static string Latest = "", Notes = "", Message = "", Url = "", Sha256 = "", ReadyPath = "";
        public static long Size;
        public static float Progress;
        /// <summary>
        /// Incremented on every status change and on each whole-percent step of download progress.
        /// </summary>
        public static int Stamp;     // bumped whenever something changes
        /// <summary>
        /// Guards the start of a check or download, so two callers can't both begin one.
        /// </summary>
        static readonly object gate = new object();

        public static string Current
        {
            get
            {
                var v = Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
                // Falls back to "0", which any real manifest version is newer than.
                return v == null ? "0" : v.InformationalVersion;
            }
        }

        static string UpdateDir { get { return Path.Combine(Store.Folder, "update"); } }

        static void Set(UpdateStatus status, string message = "")
        {
            Status = status; Message = message; Stamp++;
        }

        /// <summary>
        /// Check and Download refuse to start while either operation is running.
        /// </summary>
        public static bool Busy { get { return Status == UpdateStatus.Checking || Status == UpdateStatus.Downloading; } }

        // True when the first dotted string is a higher number than the second.
        public static bool Newer(string a, string b)
        {
            // A missing part counts as 0, so "1.2" equals "1.2.0" and isn't newer. "1.10" beats
            // "1.9" because the parts compare as numbers, not text.
            int[] partsA = Parts(a), partsB = Parts(b);
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int x = i < partsA.Length ? partsA[i] : 0, y = i < partsB.Length ? partsB[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        static int[] Parts(string v)
        {
            var list = new List<int>();
            foreach (var part in (v ?? "").Split('.'))
            {
                int n;
                // Parsing stops at the first non-numeric part: "2.1-beta" yields [2], and an empty
                // string yields no parts.
                if (!int.TryParse(part, out n)) break;
                list.Add(n);
            }
            return list.ToArray();
        }

        public static bool Due()
        {
            long last = Store.Long("lastCheck", 0);
            // Due when more than 43200 seconds (12 hours) have passed since the last successful
            // check; a missing value counts as 0, so the first run is always due.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last > 12 * 3600;
        }

        public static void Check()
        {
            lock (gate)
            {
                if (Busy) return;
                Set(UpdateStatus.Checking);
            }
            ThreadPool.QueueUserWorkItem(_ => DoCheck());
        }

        static void DoCheck()
        {
            try
            {
                string json = Fetch(ManifestUrl, 12000);
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) throw new Exception("The update file wasn't readable.");

                string version = Str(d, "version"), url = Str(d, "url"), sha = Str(d, "sha256").ToLowerInvariant();
                // An unparsable or missing size stays 0, and DoDownload then relies on the
                // server's Content-Length.
                long size; long.TryParse(Str(d, "size"), out size);

                // Requires two to four dotted numbers. lastCheck is saved only once a readable
                // version arrives, so a failed check leaves the next one still due.
                if (!Regex.IsMatch(version, @"^\d+(\.\d+){1,3}$")) throw new Exception("The update file had no version.");
                Store.Set("lastCheck", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());

                if (!Newer(version, Current)) { Latest = version; Set(UpdateStatus.UpToDate); return; }

                // The download URL must begin with Base, compared case-sensitively, and the hash
                // must be 64 lowercase hex digits after lowering. Anything else fails the check
                // without recording an update.
                if (!url.StartsWith(Base, StringComparison.Ordinal) || !Regex.IsMatch(sha, @"^[0-9a-f]{64}$"))
                    throw new Exception("The update file wasn't right, so it was ignored.");

                lock (gate) { Latest = version; Url = url; Sha256 = sha; Size = size; Notes = Str(d, "notes"); Set(UpdateStatus.Available); }
            }
            catch (Exception e)
            {
                Set(UpdateStatus.Failed, "Couldn't check for updates: " + Short(e));
            }
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            // A missing key or a null value both become "", and other values go through ToString.
            object v; return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        static string Short(Exception e)
        {
            var w = e as WebException;
            // Turns the two common network failures into plain phrases; every other error shows
            // its own message.
            if (w != null && w.Status == WebExceptionStatus.NameResolutionFailure) return "no internet connection.";
            if (w != null && w.Status == WebExceptionStatus.Timeout) return "the website didn't answer.";
            return e.Message;
        }

        static string Fetch(string url, int timeout)
        {
            // Adds TLS 1.2 to the allowed protocols without removing others. A failure here is
            // ignored and the request is still tried.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeout; req.UserAgent = "GhostSetup/" + Current + " (update check)";
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static void Download()
        {
            lock (gate)
            {
                // Failed is allowed so a broken download can be retried, but only when an earlier
                // check actually supplied a URL.
                if (Status != UpdateStatus.Available && Status != UpdateStatus.Failed) return;
                if (Url == "") return;
                Progress = 0; Set(UpdateStatus.Downloading);
            }
            ThreadPool.QueueUserWorkItem(_ => DoDownload());
        }

        static void DoDownload()
        {
            string path = null;
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                Directory.CreateDirectory(UpdateDir);
                string exe = Path.Combine(UpdateDir, "GhostSetup-" + Latest + ".exe");
                // Writes to a .part file first, so the final name only ever holds a file that
                // passed every check below.
                path = exe + ".part";

                var req = (HttpWebRequest)WebRequest.Create(Url);
                req.Timeout = 30000; req.UserAgent = "GhostSetup/" + Current + " (update)";
                using (var res = (HttpWebResponse)req.GetResponse())
                {
                    // Prefers the server's Content-Length and falls back to the size from the
                    // manifest.
                    long total = res.ContentLength > 0 ? res.ContentLength : Size;
                    long got = 0; int last = -1;
                    using (var src = res.GetResponseStream())
                    using (var dst = File.Create(path))
                    {
                        var buf = new byte[81920]; int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, n); got += n;
                            int pct = total > 0 ? (int)(got * 100 / total) : 0;
                            // Progress and Stamp change only when the whole percentage moves.
                            // Example: 5,750,000 of 11,500,000 bytes gives pct 50 and Progress
                            // 0.5. With no known total, pct stays 0.
                            if (pct != last) { last = pct; Progress = pct / 100f; Stamp++; }
                        }
                    }
                }

                // The whole reason for sha256: a download along the way can't quietly be swapped.
                string actual;
                using (var hash = SHA256.Create())
                using (var f = File.OpenRead(path))
                    actual = BitConverter.ToString(hash.ComputeHash(f)).Replace("-", "").ToLowerInvariant();

                // The hex digest is built from BitConverter output with dashes removed and
                // lowered, so it matches the form DoCheck stored in Sha256.
                if (actual != Sha256) throw new Exception("the download didn't match its checksum, so it was thrown away.");

                // A real program, and the right version. Cheap checks, but they catch a truncated or
                // redirected file before it's ever run.
                var head = new byte[2];
                using (var f = File.OpenRead(path)) f.Read(head, 0, 2);
                // Windows executables begin with the bytes "MZ".
                if (head[0] != 'M' || head[1] != 'Z') throw new Exception("the download wasn't a program.");
                string ver = FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";
                // Prefix match, so a ProductVersion such as "2.1.0+abc" still passes for Latest
                // "2.1.0".
                if (!ver.StartsWith(Latest, StringComparison.Ordinal)) throw new Exception("the download wasn't the version promised.");

                // Any earlier file of the same version is deleted first, because File.Move won't
                // overwrite.
                if (File.Exists(exe)) File.Delete(exe);
                File.Move(path, exe);
                ReadyPath = exe;
                Progress = 1; Set(UpdateStatus.Ready);
            }
            catch (Exception e)
            {
                // Best-effort removal of the partial file; path is still null if the failure came
                // before it was chosen.
                try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
                Set(UpdateStatus.Failed, "The update didn't download: " + Short(e));
            }
        }

        // Starts the new copy as a go-between. Windows won't let a running program overwrite itself, so
        // the new one waits for this copy to let go, takes over the filename, and opens the fresh version.
        public static bool Apply()
        {
            // Works only after a successful DoDownload and only while the file is still there.
            if (Status != UpdateStatus.Ready || !File.Exists(ReadyPath)) return false;
            try
            {
                string target = Application.ExecutablePath;
                // Passes the current executable's path and this process's id, which FinishUpdate
                // receives as target and pid.
                var psi = new ProcessStartInfo(ReadyPath,
                    "--finish-update=\"" + target + "\" --pid=" + Process.GetCurrentProcess().Id)
                { UseShellExecute = false };
                Process.Start(psi);
                return true;
            }
            catch (Exception e)
            {
                Set(UpdateStatus.Failed, "Couldn't start the update: " + e.Message);
                return false;
            }
        }

        // The go-between: wait for the old copy to be out of the way, copy itself over it, then launch it.
        public static bool FinishUpdate(string target, int pid)
        {
            try
            {
                if (pid > 0)
                {
                    // Waits at most 20 seconds for the old process; if it's already gone, the
                    // exception is ignored and copying starts at once.
                    try { using (var old = Process.GetProcessById(pid)) old.WaitForExit(20000); } catch { }
                }
                Exception last = null;
                // Up to 20 tries, 700 ms apart (about 14 seconds), while the old file may still be
                // locked.
                for (int i = 0; i < 20; i++)
                {
                    // Application.ExecutablePath here is the downloaded copy in the update folder,
                    // copied over the target.
                    try { File.Copy(Application.ExecutablePath, target, true); last = null; break; }
                    catch (Exception e) { last = e; Thread.Sleep(700); }
                }
                if (last != null)
                {
                    MessageBox.Show(
                        "Ghost Setup couldn't replace the old copy (" + last.Message + ").\n\n" +
                        "The new version is at:\n" + Application.ExecutablePath + "\n\n" +
                        "Copy it over the old one yourself, or just run it from there.",
                        "Ghost Setup update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                Process.Start(new ProcessStartInfo(target, "--updated") { UseShellExecute = false });
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("The update hit a problem: " + e.Message, "Ghost Setup update",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        // Resets everything, so a test run starts clean.
        internal static void ResetForTest()
        {
            // Stamp is left unchanged.
            Status = UpdateStatus.Idle; Latest = Notes = Message = Url = Sha256 = ReadyPath = ""; Size = 0; Progress = 0;
        }

        public static void DemoAvailable()
        {
            Latest = "2.1.0"; Notes = "Faster scans, new tools and a few fixes.";
            Size = 11500000; Url = Base + "download/windows"; Sha256 = new string('0', 64);
            Set(UpdateStatus.Available);
        }

        // Removes anything left in the update folder, keeping the copy that's running.
        public static void CleanUp()
        {
            try
            {
                if (!Directory.Exists(UpdateDir)) return;
                string keep = Application.ExecutablePath;
                // Compared case-insensitively, as Windows paths are. This spares the file when the
                // running copy is the one inside the update folder, as during FinishUpdate. Files
                // that can't be deleted are skipped.
                foreach (var f in Directory.GetFiles(UpdateDir))
                    if (!string.Equals(f, keep, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
