/*
 * WidgetArt paints a fixed-size desktop widget card onto a supplied Graphics. The card holds a
 * drop shadow, a ghost, the local time and date, and optionally a row of CPU, memory and disk
 * meters. Height depends on whether that stats row is shown, and Paint draws to exactly that
 * height. Fonts come from a shared cache keyed by family and size, so repeated paints reuse the
 * same Font objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GhostSetup
{
    static class WidgetArt
    {
        public const float Width = 372f;
        public const float TallHeight = 178f;
        public const float ShortHeight = 132f;
        public static float Height(bool stats) { return stats ? TallHeight : ShortHeight; }

        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        static Font F(string family, float px)
        {
            // The key joins family and size, e.g. "Segoe UI13".
            string k = family + px;
            Font f;
            if (!fonts.TryGetValue(k, out f)) fonts[k] = f = new Font(family, px, GraphicsUnit.Pixel);
            return f;
        }

        public class Stats
        {
            /// <summary>
            /// -1 means the value is unknown; it is shown as "-" and draws no bar fill.
            /// </summary>
            public int Cpu = -1, Ram = -1, DiskUsed = -1;
            public string DiskFree = "";
            public string Drive = "C:";
        }

        public static void Paint(Graphics g, DateTime now, Stats st, Color accent, bool showStats)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            float h = Height(showStats);

            var rect = new RectangleF(8, 8, Width - 16, h - 16);
            // Four translucent black layers, drawn largest first, each a little wider and shifted
            // further down, build a soft shadow beneath the card.
            for (int i = 4; i >= 1; i--)
                Theme.FillRound(g, Color.FromArgb(14, 0, 0, 0),
                    new RectangleF(rect.X - i * 1.5f, rect.Y - i * 0.8f,
                        rect.Width + i * 3, rect.Height + i * 3.2f),
                    22 + i * 1.5f, true, true, true, true);

            using (var path = Theme.Round(rect, 22, true, true, true, true))
            using (var fill = new LinearGradientBrush(new RectangleF(rect.X, rect.Y - 1, rect.Width, rect.Height + 2),
                Color.FromArgb(150, 20, 24, 36), Color.FromArgb(120, 10, 12, 20), 90f))
            {
                g.FillPath(fill, path);
                // The accent glow is clipped to the rounded card, and the saved state is restored
                // so later drawing isn't clipped.
                var clipState = g.Save(); g.SetClip(path, CombineMode.Intersect);
                Theme.Glow(g, rect.X + 60, rect.Y + 60, 120, accent, 0.2f);
                g.Restore(clipState);
                using (var p = new Pen(Color.FromArgb(34, 255, 255, 255), 1f)) g.DrawPath(p, path);
            }

            float gx = rect.X + 54, gy = rect.Y + 50, s = 27;
            Theme.Oval(g, new RectangleF(gx - s * 1.1f, gy + s * 1.45f, s * 2.2f, s * 0.42f),
                Color.Black, 0.35f);
            Theme.Ghost(g, gx, gy, s, 1f, -4f, Mood.Normal, false, 0.35f, 0.4f, true);

            string full = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            // An AM/PM marker is taken out of the short time pattern and drawn separately in a
            // smaller font. Example: "h:mm tt" gives "h:mm" for the large clock and "tt" for the
            // marker.
            bool ampm = full.Contains("tt");
            string time = now.ToString(full.Replace("tt", "").Trim(), System.Globalization.CultureInfo.CurrentCulture);
            string ap = ampm ? now.ToString("tt", System.Globalization.CultureInfo.CurrentCulture) : "";
            float left = rect.X + 98;
            var clock = F("Segoe UI Light", 64);
            using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                g.DrawString(time, clock, shadow, left + 1, rect.Y - 6 + 2);
            using (var face = new SolidBrush(Color.FromArgb(250, 255, 255, 255)))
                g.DrawString(time, clock, face, left, rect.Y - 6);
            if (ap != "")
            {
                // The marker is placed by the typographic width of the clock text, plus 10 px.
                float tw = g.MeasureString(time, clock, PointF.Empty, StringFormat.GenericTypographic).Width;
                using (var bb = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                    g.DrawString(ap, F("Segoe UI Semibold", 16), bb, left + tw + 10, rect.Y + 42);
            }
            string date = now.ToString("dddd d MMMM", System.Globalization.CultureInfo.CurrentCulture);
            using (var db = new SolidBrush(accent))
                g.DrawString(date, F("Segoe UI Semibold", 16), db, left + 4, rect.Y + 80);

            // Without stats, the short height leaves no room for the meter row, so painting stops
            // here.
            if (!showStats) return;        // ghost mode: just the time, the date and the ghost

            float sy = rect.Y + 118, pad = 18;
            // Three equal columns with 12 px gaps. On the standard card, rect.Width is 356, so
            // each column is (356 - 36 - 24) / 3, about 98.7 px.
            float x = rect.X + pad, w = (rect.Width - pad * 2 - 24) / 3f;
            using (var rule = new Pen(Color.FromArgb(22, 255, 255, 255), 1))
                g.DrawLine(rule, rect.X + pad, sy - 8, rect.Right - pad, sy - 8);
            Stat(g, x, sy, w, "CPU", st.Cpu < 0 ? "-" : st.Cpu + "%", st.Cpu, accent);
            Stat(g, x + w + 12, sy, w, "Memory", st.Ram < 0 ? "-" : st.Ram + "%", st.Ram, accent);
            Stat(g, x + (w + 12) * 2, sy, w, st.Drive, st.DiskFree == "" ? "-" : st.DiskFree, st.DiskUsed, accent);
        }

        static void Stat(Graphics g, float x, float y, float w, string label, string value, int pct, Color accent)
        {
            using (var lb = new SolidBrush(Color.FromArgb(170, 205, 212, 225)))
                g.DrawString(label, F("Segoe UI", 12.5f), lb, x - 2, y);
            var f = F("Segoe UI Semibold", 13);
            // The value is right-aligned by measuring it and placing it 4 px in from the column's
            // right edge.
            float vw = g.MeasureString(value, f, PointF.Empty, StringFormat.GenericTypographic).Width;
            using (var vb = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
                g.DrawString(value, f, vb, x + w - vw - 4, y - 0.5f, StringFormat.GenericTypographic);
            var bar = new RectangleF(x, y + 22, w, 4);
            Theme.FillRound(g, Color.FromArgb(34, 255, 255, 255), bar, 2, true, true, true, true);
            if (pct > 0)
            {
                // At 90% or more the bar uses a fixed hex colour, from 75% Theme.Warn, and
                // otherwise the accent.
                var col = pct >= 90 ? Theme.Hex(0xF87171) : pct >= 75 ? Theme.Warn : accent;
                // Percentages are capped at 100 and the fill is never narrower than 4 px. Example:
                // 50% in a 98.7 px column fills about 49.3 px.
                Theme.FillRound(g, col, new RectangleF(bar.X, bar.Y,
                    Math.Max(4, bar.Width * Math.Min(100, pct) / 100f), bar.Height), 2, true, true, true, true);
            }
        }
    }
}
