using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace GhostSetup
{
    // The desktop widget. Natural size 372x178 with stats, 372x132 without.
    internal static class WidgetArt
    {
        public const float Width = 372, TallHeight = 178, ShortHeight = 132;
        public static float Height(bool stats) { return stats ? TallHeight : ShortHeight; }

        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private static Font F(string family, float px)
        {
            // Keys join family and size, so one Font per pair is built and kept for the process;
            // entries are never disposed or evicted.
            string key = family + px;
            Font f;
            if (!fonts.TryGetValue(key, out f)) fonts[key] = f = new Font(family, px, GraphicsUnit.Pixel);
            return f;
        }

        /// <summary>
        /// Draws into the widget's natural size; negative stats show "-" and an empty bar.
        /// </summary>
        public static void Paint(Graphics g, DateTime now, Stats st, Color accent, bool showStats)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            float h = Height(showStats);
            // Inset 8 on each side leaves room for the shadow, e.g. 356x162 card with stats,
            // 356x116 without.
            RectangleF r = new RectangleF(8, 8, 372 - 16, h - 16);
            // Soft shadow.
            for (int i = 4; i >= 1; i--)
                Theme.FillRound(g, Color.FromArgb(14, 0, 0, 0), new RectangleF(r.X - i * 1.5f, r.Y - i * 0.8f, r.Width + i * 3, r.Height + i * 3.2f), 22 + i * 1.5f, true, true, true, true);
            // Glass.
            using (GraphicsPath p = Theme.Round(r, 22, true, true, true, true))
            {
                using (LinearGradientBrush gb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.FromArgb(150, 20, 24, 36), Color.FromArgb(120, 10, 12, 20), 90f))
                    g.FillPath(gb, p);
                // Clip to the rounded card so the glow stays inside the glass, then restore the
                // previous clip.
                GraphicsState s = g.Save(); g.SetClip(p, CombineMode.Intersect);
                Theme.Glow(g, r.X + 60, r.Y + 60, 120, accent, 0.20f);
                g.Restore(s);
                using (Pen pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f)) g.DrawPath(pen, p);
            }
            float x = r.X + 54, gy = r.Y + 50, gs = 27f;
            Theme.Oval(g, new RectangleF(x - gs * 1.1f, gy + gs * 1.45f, gs * 2.2f, gs * 0.42f), Color.Black, 0.35f);
            Theme.Ghost(g, x, gy, gs, 1f, -4f, Mood.Normal, false, 0.35f, 0.4f, true);

            // Time (large) and am/pm.
            string pattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            // A "tt" in the short time pattern marks a 12-hour culture; it is stripped from the
            // big number and drawn separately.
            bool twelveHour = pattern.Contains("tt");
            string num = now.ToString(pattern.Replace("tt", "").Trim(), CultureInfo.CurrentCulture);
            string ampm = twelveHour ? now.ToString("tt", CultureInfo.CurrentCulture) : "";
            // Negative Y offsets the top padding of the 64px Light face so the digits sit near the
            // card edge.
            float nx = r.X + 98f, ny = r.Y - 6f;
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                g.DrawString(num, F("Segoe UI Light", 64), sh, nx + 1, ny + 2);
            using (SolidBrush white = new SolidBrush(Color.FromArgb(250, 255, 255, 255)))
                g.DrawString(num, F("Segoe UI Light", 64), white, nx, ny);
            if (ampm != "")
            {
                // Typographic measure gives the ink width without padding, so the am/pm sits 10px
                // after the last digit.
                float nw = g.MeasureString(num, F("Segoe UI Light", 64), PointF.Empty, StringFormat.GenericTypographic).Width;
                Font f16 = F("Segoe UI Semibold", 16);
                using (SolidBrush d = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                    g.DrawString(ampm, f16, d, nx + nw + 10, r.Y + 42);
            }
            Font dateFont = F("Segoe UI Semibold", 16);
            using (SolidBrush a = new SolidBrush(accent))
                g.DrawString(now.ToString("dddd d MMMM", CultureInfo.CurrentCulture), dateFont, a, nx + 4, r.Y + 80);

            // Without stats the short card ends after the date line.
            if (!showStats) return;
            // Three columns share the inner width minus 18px side padding and two 12px gaps, e.g.
            // (356-60)/3 ≈ 98.7.
            float sy = r.Y + 118, sx = r.X + 18, colw = (r.Width - 36 - 24) / 3f;
            using (Pen div = new Pen(Color.FromArgb(22, 255, 255, 255))) g.DrawLine(div, r.X + 18, sy - 8, r.Right - 18, sy - 8);
            Stat(g, sx, sy, colw, "CPU", (st.Cpu < 0 ? "-" : st.Cpu + "%"), st.Cpu, accent);
            Stat(g, sx + colw + 12, sy, colw, "Memory", (st.Ram < 0 ? "-" : st.Ram + "%"), st.Ram, accent);
            Stat(g, sx + (colw + 12) * 2, sy, colw, st.Drive, (st.DiskFree == "" ? "-" : st.DiskFree), st.DiskUsed, accent);
        }

        private static void Stat(Graphics g, float x, float y, float w, string label, string value, int pct, Color accent)
        {
            using (SolidBrush la = new SolidBrush(Color.FromArgb(170, 205, 212, 225)))
                g.DrawString(label, F("Segoe UI", 12.5f), la, x - 2, y);
            Font fv = F("Segoe UI Semibold", 13);
            // Value is right-aligned in its column by measuring it with the same typographic
            // format used to draw it.
            float tw = g.MeasureString(value, fv, PointF.Empty, StringFormat.GenericTypographic).Width;
            using (SolidBrush va = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
                g.DrawString(value, fv, va, x + w - tw - 4, y - 0.5f, StringFormat.GenericTypographic);
            RectangleF bt = new RectangleF(x, y + 22, w, 4);
            Theme.FillRound(g, Color.FromArgb(34, 255, 255, 255), bt, 2f, true, true, true, true);
            // Zero or negative percent draws only the track; values above 100 are capped, and a
            // minimum 4px keeps tiny values visible.
            if (pct > 0)
            {
                // Red from 90%, warning colour from 75%, otherwise the accent.
                Color c = pct >= 90 ? (Color)Theme.Hex(0xF87171) : pct >= 75 ? Theme.Warn : accent;
                Theme.FillRound(g, c, new RectangleF(bt.X, bt.Y, Math.Max(4, bt.Width * Math.Min(100, pct) / 100f), bt.Height), 2f, true, true, true, true);
            }
        }

        public class Stats
        {
            /// <summary>
            /// -1 means not yet measured; DiskFree empty means the same for the disk value.
            /// </summary>
            public int Cpu = -1, Ram = -1, DiskUsed = -1;
            public string DiskFree = "", Drive = "C:";
        }
    }
}
