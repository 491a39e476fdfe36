/*
 * Picks a run mode from command-line switches, then starts the setup window. A `--finish-update=`
 * switch hands over to the updater and may end the run; without it, earlier update leftovers are
 * cleaned up. DPI awareness and `Theme.Init` come next, because the developer modes below (icon,
 * cursor set, desktop clock, bench) all draw through `Theme`. Otherwise the engine unpacks its
 * files, crash logging is hooked up, and `MainForm` runs. Every crash handler shares one static
 * flag, so the warning box appears at most once per process.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace GhostSetup
{
    static class Program
    {
        /// <summary>
        /// Set after the first warning box, so later crashes are only appended to the log.
        /// </summary>
        static bool crashShown;

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            var update = Arg(args, "--finish-update=");
            if (update != null)
            {
                // A missing or unparsable `--pid=` leaves `pid` at 0.
                int.TryParse(Arg(args, "--pid=") ?? "0", out int pid);
                // If `FinishUpdate` returns false, startup carries on as normal, and `CleanUp` is
                // skipped on this path.
                if (Updater.FinishUpdate(update, pid)) return;
            }
            else Updater.CleanUp();

            bool demo = Array.Exists(args, a => a == "--demo");
            var shot = Arg(args, "--shot=");
            var scale = Arg(args, "--scale=");
            var makeIcon = Arg(args, "--icon=");
            var makeover = Arg(args, "--cursors=");
            // Taking a screenshot always implies demo mode.
            if (shot != null) demo = true;

            // A failure of the native call is ignored, and startup goes on.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The scale comes from `--scale=` if present, read with invariant culture so "1.5"
            // parses in any locale. Otherwise it is the screen DPI over 96, so 144 dpi gives 1.5.
            // This runs after `SetProcessDPIAware` so `DpiX` reports the real DPI.
            float ui;
            if (!(scale != null && float.TryParse(scale, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out ui)))
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) ui = g.DpiX / 96f;
            Theme.Init(ui);

            if (makeIcon != null) { MakeIcon(makeIcon); return; }                 // dev: writes the icon
            if (makeover != null) { CheckMakeover(makeover); return; }           // dev: writes the cursor set
            if (Array.Exists(args, a => a == "--widget")) { Application.Run(new DesktopClock()); return; }   // the makeover's desktop clock

            var bench = Arg(args, "--bench=");
            if (bench != null) { Bench(bench); return; }

            var engine = new Engine(demo);
            // An unpack failure exits before the crash handlers are attached.
            try { engine.Unpack(); }
            catch (Exception ex)
            {
                MessageBox.Show("Couldn't unpack the setup files:\n" + ex.Message,
                    "Ghost Windows Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // `CatchException` routes UI-thread exceptions to `ThreadException`, so they are
            // logged and the app keeps running. The `AppDomain` handler covers other threads, and
            // its object may not be an `Exception`, which gives null here.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => CrashLog(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => CrashLog(e.ExceptionObject as Exception);
            Application.Run(new MainForm(engine, shot));
        }

        /// <summary>
        /// Everything sits inside try/catch, so a failure while logging never escapes a crash
        /// handler.
        /// </summary>
        static void CrashLog(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Store.Folder);
                var path = Path.Combine(Store.Folder, "crash.txt");
                // The log is capped by deleting it once it passes 200000 bytes. The next entry
                // then starts a fresh file.
                if (File.Exists(path) && new FileInfo(path).Length > 200000) File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("s") + "  Ghost Setup " + Updater.Current
                    + "\r\n" + (ex == null ? "(no details)" : ex.ToString()) + "\r\n\r\n");
                if (crashShown) return;
                crashShown = true;
                MessageBox.Show("Ghost Setup hit a problem, but it can carry on.\n\n"
                    + "If something looks wrong, close it and open it again. The details were saved to:\n" + path,
                    "Ghost Windows Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Returns the rest of the first argument that starts with `name`, with surrounding quotes
        /// trimmed, so `--shot="a b.png"` gives `a b.png`. It returns null if no argument matches.
        /// An empty value gives "" rather than null, so the switch still counts as present.
        /// </summary>
        static string Arg(string[] args, string name) =>
            args.Where(a => a.StartsWith(name)).Select(a => a.Substring(name.Length).Trim('"')).FirstOrDefault();

        // Times the drawing calls the page makes every frame and writes the
        // averages to a file.
        static void Bench(string path)
        {
            var lines = new System.Collections.Generic.List<string>();
            using (var bmp = new Bitmap(940, 200, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                Theme.Smooth(g);
                var r = new RectangleF(0, 0, 940, 186);
                float t = 0;
                // Each timing makes one untimed warm-up call, then averages 100 timed calls.
                // Callers advance `t` each call so the animated drawing differs frame to frame.
                // Each line is the name padded to 28 characters, then the mean in ms with three
                // decimals.
                Action<string, Action> time = (name, a) =>
                {
                    a(); var sw = System.Diagnostics.Stopwatch.StartNew();
                    for (int i = 0; i < 100; i++) a();
                    lines.Add(string.Format("{0,-28} {1,7:N3} ms", name, sw.Elapsed.TotalMilliseconds / 100));
                };
                time("sky (cached) + stars", () => Theme.Sky(g, r, t += 0.03f));
                time("stars only", () => Theme.Stars(g, r, t += 0.03f, RectangleF.Empty));
                time("ghost glow (cached)", () => Theme.GlowFast(g, 100, 90, 112, Theme.Cyan, 0.3f));
                time("ghost full", () => Theme.Ghost(g, 100, 80, 40, 1, 3, Mood.Normal, false, .1f, t += 0.03f, true));
                time("ghost no detail", () => Theme.Ghost(g, 100, 80, 40, 1, 3, Mood.Normal, false, .1f, t += 0.03f, false));
                time("ghost body path only", () => { using (var p = Theme.GhostPath(100, 80, 40, t += 0.03f)) using (var b = new SolidBrush(Color.White)) g.FillPath(b, p); });
                time("ghost shadow", () => Theme.GhostShadow(g, 100, 150, 40, 0.5f));
                time("sparkle", () => Theme.Sparkle(g, 200, 50, 7, Theme.Mint, 0.8f));
                time("text (TextRenderer)", () => Theme.DrawText(g, "Hi! Let's tune up your PC", Theme.Title, Theme.Fg, 200, 30));
                time("clear 940x200", () => g.Clear(Theme.Bg));
            }
            File.WriteAllLines(path, lines);
        }

        // Writes every cursor style and the sounds to a folder, along with a
        // check report and a sheet showing how each cursor is drawn.
        static void CheckMakeover(string dir)
        {
            var sb = new StringBuilder();
            // `accents[i]` pairs by position with `CursorArt.Styles[i]`, both here and in the
            // sheet below, so it needs an entry for every style.
            var accents = new[] { CursorArt.SmallRed, Theme.Hex(0x3DFF7A), Theme.Hex(0xFF4040), Theme.Cyan, Theme.Hex(0xFF4FD8), Theme.Cyan };
            for (int i = 0; i < CursorArt.Styles.Length; i++)
            {
                var path = Path.Combine(dir, CursorArt.Styles[i]);
                CursorArt.WriteAll(path, CursorArt.Styles[i], accents[i]);
                sb.AppendLine("== " + CursorArt.Styles[i]);
                sb.Append(CursorArt.Check(path, Path.Combine(dir, "loaded-" + CursorArt.Styles[i] + ".png")));
            }
            SoundArt.WriteAll(Path.Combine(dir, "sounds"));
            File.WriteAllText(Path.Combine(dir, "check.txt"), sb.ToString());

            const int s = 84;                                   // big enough to judge by eye
            // The sheet has one column per cursor kind and two rows per style: the same drawing on
            // the light background, then on a dark band. Each 84px cell is inset by 6 on each
            // side, so cursors are drawn at 72px.
            using (var bmp = new Bitmap(s * CursorArt.Kinds.Length, s * 2 * CursorArt.Styles.Length,
                       System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Theme.Hex(0xF3F5F8));
                Theme.Smooth(g);
                for (int row = 0; row < CursorArt.Styles.Length; row++)
                {
                    using (var back = new SolidBrush(Theme.Hex(0x14171E)))      // the dark row shows transparency
                        g.FillRectangle(back, 0, (row * 2 + 1) * s, bmp.Width, s);
                    for (int col = 0; col < CursorArt.Kinds.Length; col++)
                        for (int half = 0; half < 2; half++)
                            CursorArt.Draw(g, CursorArt.Styles[row], CursorArt.Kinds[col], col * s + 6, (row * 2 + half) * s + 6, s - 12, accents[row], 4);
                }
                bmp.Save(Path.Combine(dir, "drawn.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // Builds the icon file this program uses as its own, in eight sizes up
        // to 256px.  An ICONDIR entry of 0 stands for 256.
        static void MakeIcon(string path)
        {
            var sizes = new[] { 256, 64, 48, 40, 32, 24, 20, 16 };     // biggest first
            var images = sizes.Select(IconImage).ToList();
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                // The ICONDIR header is reserved 0, type 1 (icon), then the image count.
                bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)sizes.Length);
                // The first image starts after the 6-byte header and one 16-byte entry per size: 6
                // + 16·8 = 134.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    // Each entry holds width and height bytes, 0 colours, a reserved byte, 1
                    // plane, 32 bpp, the PNG's byte length and its offset. The offset then
                    // advances by that length so the images follow each other in order.
                    var s = (byte)(sizes[i] >= 256 ? 0 : sizes[i]);
                    bw.Write(s); bw.Write(s); bw.Write((byte)0); bw.Write((byte)0);
                    bw.Write((ushort)1); bw.Write((ushort)32);
                    bw.Write((uint)images[i].Length); bw.Write((uint)offset);
                    offset += images[i].Length;
                }
                foreach (var im in images) bw.Write(im);
            }
        }

        /// <summary>
        /// Renders one icon size as PNG bytes. The pieces are a rounded dark gradient tile, a cyan
        /// glow clipped to the tile, and mint sparkles only at 32px and up. The ghost is drawn on
        /// top, with full detail only from 40px.
        /// </summary>
        static byte[] IconImage(int size)
        {
            using (var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var gr = Graphics.FromImage(bmp))
                {
                    Theme.Smooth(gr);
                    float f = size;
                    // The inset never drops below half a pixel: at 16px, 0.48 becomes 0.5.
                    float inset = Math.Max(0.5f, f * 0.03f);
                    var rect = new RectangleF(inset, inset, f - 2f * inset, f - 2f * inset);
                    using (var path = Theme.Round(rect, f * 0.22f, true, true, true, true))
                    {
                        using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                                   new RectangleF(0, -1, f, f + 2), Theme.Hex(0x232A45), Theme.Hex(0x0C0E14), 90f))
                            gr.FillPath(bg, path);
                        // Clipping keeps the glow and sparkles inside the rounded tile. The clip
                        // is reset before the ghost, so the ghost is not cut by it.
                        gr.SetClip(path);
                        Theme.Glow(gr, f * 0.5f, f * 0.55f, f * 0.46f, Theme.Cyan, 0.5f);
                        if (size >= 32) Theme.Sparkle(gr, f * 0.8f, f * 0.2f, f * 0.06f, Theme.Mint, 0.9f);
                        if (size >= 32) Theme.Sparkle(gr, f * 0.18f, f * 0.3f, f * 0.035f, Theme.Mint, 0.7f);
                        gr.ResetClip();
                    }
                    // Small icons get a relatively larger ghost: 16px gives a radius of 4.8, and
                    // 256px gives 69.12.
                    float r = f * (size <= 24 ? 0.30f : 0.27f);
                    Theme.Ghost(gr, f * 0.5f, f * 0.43f, r, 1f, 0f, Mood.Normal, false, 0.06f, 0.35f, size >= 40);
                }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }
}
