/*
 * Paints the home view's miniature desktop preview and the picker tiles for wallpaper, swatches
 * and pointer style. PaintDesktop builds one scene in layers: wallpaper, icons, optional widget, a
 * mock settings window with a pointer sample on its button, and the taskbar. PaintWallpaper is
 * shared by the desktop and by each wallpaper tile, which paints it through Picture, so tile and
 * desktop show the same art. LayoutPointer registers each area with Add as a rectangle plus paint
 * and click callbacks, then wraps everything added since its start in one card. The two tile
 * painters swap Theme.Under to Theme.Card while drawing and put the old value back before
 * returning.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace GhostSetup
{
    internal partial class HomeView : ScrollView
    {
        // ------------------ desktop preview ------------------

        // Miniature desktop over the selected wallpaper: desktop icons (unless hidden), the widget
        // when enabled, a settings window showing the chosen pointer, and the taskbar in the chosen style.
        private void PaintDesktop(Graphics g, RectangleF r, string wp, string style)
        {
            // The wallpaper goes first because every later call paints over it.
            PaintWallpaper(g, r, wp);
            // Every offset is written for a desktop 400 units wide, and u converts one unit to
            // pixels. For example, r.Width 800 gives u = 2, so a 9*u corner radius is 18 px.
            float u = r.Width / 400f;
            if (!plan.Get("hideIcons")) DesktopIcons(g, r, u, 1f);

            // The widget's right edge sits 3.5% of the width in from the desktop's right side and
            // 5% down, and it is 30% as wide as the desktop. MiniWidget works out the left edge
            // itself.
            if (plan.Get("widget"))
                MiniWidget(g, r.Right - r.Width * 0.035f, r.Y + r.Height * 0.05f, r.Width * 0.3f);

            // The mock settings window is inset 8% across and 9% down, and it covers 56% by 62% of
            // the desktop.
            var snap = new RectangleF(r.X + r.Width * .08f, r.Y + r.Height * .09f,
                r.Width * .56f, r.Height * .62f);
            // The shadow is painted before the window, shifted 3u right and 6u down with a
            // slightly larger radius, so only its lower-right fringe stays visible.
            Theme.FillRound(g, Theme.A(Color.Black, .35f), new RectangleF(snap.X + 3 * u,
                snap.Y + 6 * u, snap.Width, snap.Height), 9 * u);
            Theme.FillRound(g, Color.FromArgb(245, 32, 33, 38), snap, 8 * u);
            using (var pen = new Pen(Theme.A(Color.White, .08f), 1f))
            using (var gp = Theme.Round(snap, 8 * u)) g.DrawPath(pen, gp);
            // The header band is 12% of the window height. hdr/2 is its vertical centre, which the
            // accent badge, the title bar and the caption glyphs all line up on.
            float hdr = snap.Height * .12f;
            Theme.FillRound(g, Theme.Cyan, new RectangleF(snap.X + 9 * u, snap.Y + hdr / 2 - 4 * u, 8 * u, 8 * u), 2 * u);
            Theme.FillRound(g, Theme.A(Color.White, .5f), new RectangleF(
                snap.X + 22 * u, snap.Y + hdr / 2 - 2 * u, 46 * u, 4 * u), 2 * u);

            // The caption glyphs are placed right to left, 16u apart: i = 0 is the close cross 12u
            // from the edge, i = 1 the maximise square at 28u, and i = 2 the minimise dash at 44u.
            // The pen stays at least 1 px wide at small scales.
            for (int i = 0; i < 3; i++)
            using (var ic = new Pen(Theme.A(Color.White, .55f), Math.Max(1, 1.2f * u)))
            {
                float bx = snap.Right - (12 + i * 16) * u;
                if (i == 0) { g.DrawLine(ic, bx - 3 * u, snap.Y + hdr / 2 - 3 * u, bx + 3 * u, snap.Y + hdr / 2 + 3 * u); g.DrawLine(ic, bx + 3 * u, snap.Y + hdr / 2 - 3 * u, bx - 3 * u, snap.Y + hdr / 2 + 3 * u); }
                else if (i == 1) g.DrawRectangle(ic, bx - 3 * u, snap.Y + hdr / 2 - 3 * u, 6 * u, 6 * u);
                else g.DrawLine(ic, bx - 3 * u, snap.Y + hdr / 2, bx + 3 * u, snap.Y + hdr / 2);
            }

            // The sidebar has five rows 15u apart, each 11u tall, in a column 30% of the window
            // width.
            float gx = snap.X + 8 * u, gy = snap.Y + hdr + 6 * u;
            float pw = snap.Width * .3f;
            for (int i = 0; i < 5; i++)
            {
                var item = new RectangleF(gx, gy + i * 15 * u, pw, 11 * u);
                // Row 0 is drawn as the selected entry, with a tinted fill and an accent bar on
                // its left edge.
                if (i == 0)
                {
                    Theme.FillRound(g, Theme.A(Theme.Cyan, .2f), item, 3 * u);
                    Theme.FillRound(g, Theme.Cyan, new RectangleF(item.X, item.Y + 2.5f * u, 2.5f * u, 6 * u), 1.2f * u);
                }
                // Label lengths cycle with i % 3 through 45%, 53% and 61% of pw, so row 3 repeats
                // row 0's length.
                Theme.FillRound(g, Theme.A(Color.White, i == 0 ? .8f : .35f), new RectangleF(
                    item.X + 8 * u, item.Y + 4 * u, pw * (.45f + .08f * (i % 3)), 3 * u), 1.5f * u);
            }
            // The content pane starts 12u right of the sidebar. ccw is its width, ending 12u
            // before the window's right edge.
            float px = gx + pw + 12 * u, py = gy + 2 * u;
            float ccw = snap.Right - 12 * u - px;
            Theme.FillRound(g, Theme.A(Color.White, .85f), new RectangleF(px, py, ccw * .5f, 6 * u), 3 * u);
            // The three text lines sit 16u, 25u and 34u below py and shrink to 95%, 75% and 55% of
            // ccw.
            for (int s = 0; s < 3; s++)
                Theme.FillRound(g, Theme.A(Color.White, .25f), new RectangleF(px, py + (16 + s * 9) * u,
                    ccw * (.95f - s * .2f), 3.5f * u), 1.7f * u);
            // The toggle sits 50u down. Its radius is half its height, which makes a pill, and the
            // knob is at the right end, so the toggle reads as switched on.
            var tg = new RectangleF(px, py + 50 * u, 22 * u, 11 * u);
            Theme.FillRound(g, Theme.Cyan, tg, tg.Height / 2);
            using (var knob = new SolidBrush(Theme.Hex(0x14171E)))
                g.FillEllipse(knob, tg.Right - 9.5f * u, tg.Y + 1.5f * u, 8 * u, 8 * u);
            Theme.FillRound(g, Theme.A(Color.White, .3f), new RectangleF(
                tg.Right + 8 * u, tg.Y + 4 * u, ccw * .35f, 3 * u), 1.5f * u);

            // The button sits 70u down, below the toggle, and carries a short label bar.
            var button = new RectangleF(px, py + 70 * u, 44 * u, 14 * u);
            Theme.FillRound(g, Theme.Cyan, button, 4 * u);
            Theme.FillRound(g, Theme.A(Theme.Eye, .8f), new RectangleF(
                button.X + 10 * u, button.Y + 5.5f * u, 24 * u, 3 * u), 1.5f * u);

            // The pointer sample is drawn on the button, so it shows the chosen pointer
            // hovering over a control. Sight styles are centred on the point 34u across and 7u
            // down and drawn at twice cur. Other styles in CursorArt.Styles put their tip at 30u
            // and are drawn at 1.35 times cur. Any other value falls back to the plain Windows
            // arrow.
            float cur = 13 * u;
            string pointer = plan.Pick("pointer");
            if (CursorArt.IsSight(pointer))
                CursorArt.Draw(g, pointer, "arrow", button.X + 34 * u - cur, button.Y + 7 * u - cur, cur * 2, plan.PointerColour(Theme.Cyan));
            else if (CursorArt.Styles.Contains(pointer))
                CursorArt.Draw(g, pointer, "arrow", button.X + 30 * u, button.Y + 7 * u, cur * 1.35f, plan.PointerColour(Theme.Cyan));
            else
                WindowsPointer(g, button.X + 30 * u + 1.5f * u, button.Y + 7 * u, cur);
            // The taskbar is 8.5% of the desktop height along the bottom edge. It is drawn last so
            // it covers the window and the wallpaper.
            float b = r.Height * .085f;
            DrawTaskbar(g, new RectangleF(r.X, r.Bottom - b, r.Width, b), style, r);
        }

        /// <summary>
        /// Draws the classic arrow outline, defined on a 16-unit grid with its tip at (0,0), which
        /// maps to (x, y). k scales the grid so that s = 16 gives 1:1. It fills white, then strokes
        /// black with rounded joins and a pen at least 1 px wide.
        /// </summary>
        private static void WindowsPointer(Graphics g, float x, float y, float s)
        {
            float k = s / 16f;
            var pts = new PointF[]
            {
                new PointF(0, 0), new PointF(0, 15), new PointF(3.6f, 11.6f),
                new PointF(6, 16.6f), new PointF(8.2f, 15.6f), new PointF(5.9f, 10.8f),
                new PointF(10.8f, 10.8f)
            }.Select(p => new PointF(x + p.X * k, y + p.Y * k)).ToArray();
            using (var fill = new SolidBrush(Color.White)) g.FillPolygon(fill, pts);
            using (var line = new Pen(Color.Black, Math.Max(1f, .9f * k)) { LineJoin = LineJoin.Round })
                g.DrawPolygon(line, pts);
        }

        /// <summary>
        /// Draws four icons in a column 7u from the left, starting 10u down and 27u apart, each
        /// with a label bar under it. alpha scales both opacities; for example, alpha 0.5 gives an
        /// icon at 0.45 and a label at 0.375.
        /// </summary>
        private static void DesktopIcons(Graphics g, RectangleF r, float u, float alpha)
        {
            var colors = new[] { Theme.Hex(0x4F8EF7), Theme.Hex(0xF7C872), Theme.Hex(0x7BE0A6), Theme.Hex(0xB4BCCB) };
            for (int i = 0; i < colors.Length; i++)
            {
                var ic = new RectangleF(r.X + 7 * u, r.Y + (10 + i * 27) * u, 14 * u, 14 * u);
                Theme.FillRound(g, Theme.A(colors[i], .9f * alpha), ic, 3 * u);
                Theme.FillRound(g, Theme.A(Color.White, .75f * alpha), new RectangleF(
                    ic.X - 1 * u, ic.Bottom + 3 * u, ic.Width + 2 * u, 2.2f * u), 1.1f * u);
            }
        }

        // The status widget card with sample stats, scaled to sit in the desktop corner.
        private void MiniWidget(Graphics g, float right, float top, float w)
        {
            // WidgetArt paints at a native width of 372, so the whole card is scaled by w/372. For
            // example, w = 120 gives u ≈ 0.32.
            float u = w / 372f;
            // Takes the first hardware entry with key "disk", or "" when there is none. An empty
            // disk value makes DiskUsed -1, while CPU, RAM and disk use are fixed sample figures.
            string disk = plan.Hardware.Where(h => h.Key == "disk")
                .Select(h => h.Value).FirstOrDefault() ?? "";
            // Save and Restore bracket the translate and scale, so drawing after MiniWidget
            // returns is neither shifted nor scaled. Theme.Smooth is applied once the state is
            // restored.
            var st = g.Save();
            g.TranslateTransform(right - w, top);
            g.ScaleTransform(u, u);
            WidgetArt.Paint(g, DateTime.Now, new WidgetArt.Stats
            {
                Cpu = 6, Ram = 38, DiskFree = disk, DiskUsed = disk == "" ? -1 : 60,
            }, Theme.Cyan, true);
            g.Restore(st);
            Theme.Smooth(g);
        }

        // ----------------- shared renders -----------------

        private void PaintWallpaper(Graphics g, RectangleF r, string wp)
        {
            // "shuffle" paints vertical strips from up to five wallpapers, leaving out "shuffle"
            // and "keep". Strip i covers the i-th fifth (or nth) of the width and shows the
            // matching slice of its own thumbnail. With n = 4 and a width of 200, strip 2 starts
            // at r.X + 100 and is 51 px wide. The extra pixel overlaps the next strip so rounding
            // leaves no seam.
            if (wp == "shuffle")
            {
                var pool = plan.Find("wallpaper").Values.Where(v => v != "shuffle" && v != "keep").ToList();
                int n = Math.Min(pool.Count, 5);
                for (int i = 0; i < n; i++)
                {
                    var preview = Thumb(pool[i]);
                    // A wallpaper without a thumbnail leaves its strip unpainted, and an empty
                    // pool paints nothing at all.
                    if (preview == null) continue;
                    float x = r.X + r.Width * i / n, w = r.Width / n + 1, sw = (float)preview.Width / n;
                    g.DrawImage(preview, new RectangleF(x, r.Y, w, r.Height),
                        new RectangleF(preview.Width * i / (float)n, 0, sw, preview.Height), GraphicsUnit.Pixel);
                }
            }
            else
            {
                // "keep", an empty value and a missing thumbnail all fall back to a dark vertical
                // gradient with a blue glow.
                var thumb = wp == "keep" || wp == "" ? null : Thumb(wp);
                if (thumb != null) g.DrawImage(thumb, r);
                else
                {
                    // The brush rectangle reaches 1 px past the top and bottom, so the tiled
                    // gradient does not wrap colour onto the first or last row.
                    using (var bg = new LinearGradientBrush(new RectangleF(
                        r.X, r.Y - 1, r.Width, r.Height + 2), Theme.Hex(0x223457), Theme.Hex(0x0E1526), 90))
                        g.FillRectangle(bg, r);
                    Theme.Glow(g, r.X + r.Width * .7f, r.Y + r.Height * .4f, r.Width * .5f, Theme.Hex(0x4F8EF7), .25f);
                }
            }
        }

        private void DrawTaskbar(Graphics g, RectangleF bar, string style, RectangleF screen)
        {
            float h = bar.Height;
            // "hide" draws only a thin strip at the bottom (12% of the bar height, at least 2 px)
            // and an upward chevron at the centre, then returns before any icons.
            if (style == "hide")
            {
                using (var shade = new SolidBrush(Color.FromArgb(200, 26, 29, 36)))
                    g.FillRectangle(shade, bar.X, bar.Bottom - Math.Max(2, h * .12f), bar.Width, Math.Max(2, h * .12f));
                float cx = bar.X + bar.Width / 2, cy = bar.Y + h * .3f, s = h * .32f;
                using (var pen = new Pen(Theme.A(Color.White, .85f), Math.Max(1.5f, h * .1f))
                { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(cx - s, cy + s * .5f), new PointF(cx, cy - s * .5f), new PointF(cx + s, cy + s * .5f) });
                return;
            }
            // "clear" keeps icons and clock but skips the filled bar and its top hairline. Every
            // other style gets both.
            if (style != "clear")
            {
                using (var flat = new SolidBrush(Color.FromArgb(235, 26, 29, 36))) g.FillRectangle(flat, bar);
                using (var pen = new Pen(Theme.A(Theme.Fg, .1f))) g.DrawLine(pen, bar.X, bar.Y, bar.Right, bar.Y);
            }
            // Icons are half the bar height, with gaps of 45% of an icon. iconY centres them
            // vertically in the bar.
            float d = h * .5f, gap = d * .45f;
            float iconY = bar.Y + (h - d) / 2;
            var colors = new[] { Theme.Hex(0x4F8EF7), Theme.Warn, Theme.Violet, Theme.Good };
            if (style == "left")
            {
                // Start sits against the left edge, followed by three labelled app buttons.
                float x = bar.X + h * .3f;
                Theme.WindowsLogo(g, x, iconY, d, Theme.Cyan);
                x += d + gap * 1.4f;
                for (int i = 0; i < 3; i++)
                {
                    Theme.FillRound(g, colors[i], new RectangleF(x, iconY, d, d), d * .25f);
                    Theme.FillRound(g, Theme.A(Theme.Fg, .55f), new RectangleF(x + d * 1.25f, iconY + d * .36f, d * 1.5f, d * .28f), d * .14f);
                    x += d * 3.2f;
                }
            }
            else
            {
                // In the centred layout the logo and four app tiles make five icons with four
                // gaps. For example, d = 10 gives gap = 4.5 and a group 68 px wide, starting at
                // (bar.Width - 68) / 2.
                float startW = 5 * d + 4 * gap;
                float x = bar.X + (bar.Width - startW) / 2;
                Theme.WindowsLogo(g, x, iconY, d, Theme.Cyan);
                for (int i = 0; i < 4; i++)
                    Theme.FillRound(g, colors[i], new RectangleF(x + (i + 1) * (d + gap), iconY, d, d), d * .25f);
            }
            // Two stacked bars stand in for the clock and date, 1.3d wide and 0.35h in from the
            // right edge, in every style that reaches this point.
            float cw = d * 1.3f, ctx = bar.Right - h * .35f - cw;
            Theme.FillRound(g, Theme.A(Theme.Fg, .75f), new RectangleF(ctx, iconY + d * .1f, cw, d * .26f), d * .13f);
            Theme.FillRound(g, Theme.A(Theme.Fg, .4f), new RectangleF(
                ctx + cw * .15f, iconY + d * .6f, cw * .7f, d * .22f), d * .11f);
        }

        // Wallpaper tile: a rendered picture (or a dashed "No change" plate) with its label underneath.
        private void PaintWallpaperPick(Graphics g, string value, string label, RectangleF tr, bool hot)
        {
            // A tile counts as chosen when the plan's wallpaper pick equals its value. Theme.Under
            // is set to Card for the duration and restored at the end, so later painting sees the
            // old value.
            bool chosen = plan.Pick("wallpaper") == value;
            var under = Theme.Under;
            Theme.Under = Theme.Card;
            if (value == "keep")
            {
                using (var gp = Theme.Round(tr, Canvas.D(8)))
                {
                    using (var plate = new SolidBrush(Theme.Hex(0x12151C))) g.FillPath(plate, gp);
                    using (var pen = new Pen(hot ? Theme.Sub : Theme.Off, Canvas.D(1.2f))
                    { DashStyle = DashStyle.Dash }) g.DrawPath(pen, gp);
                }
                Theme.DrawCentered(g, "No change", Theme.Tiny, hot ? Theme.Sub : Theme.Dim, tr, false);
            }
            else
            {
                // The tile art comes from PaintWallpaper under the name "wp-" plus the value, so a
                // shuffle tile shows the same strips as the desktop.
                var image = Picture("wp-" + value, tr, (pg, pr) => PaintWallpaper(pg, pr, value));
                DrawPicture(g, image, tr, Canvas.D(8));
                if (value == "shuffle")
                {
                    // The shuffle badge is 55% of the tile height, capped at D(26), and centred.
                    // Its dark disc extends 3 units past the badge, and the icon is inset 12%
                    // inside it.
                    float bs = Math.Min(tr.Height * .55f, Canvas.D(26));
                    var badge = new RectangleF(tr.X + (tr.Width - bs) / 2, tr.Y + (tr.Height - bs) / 2, bs, bs);
                    using (var badgeFill = new SolidBrush(Theme.A(Theme.Hex(0x0B0E15), .75f)))
                        g.FillEllipse(badgeFill, RectangleF.Inflate(badge, Canvas.D(3), Canvas.D(3)));
                    Theme.DrawIcon(g, "shuffle", RectangleF.Inflate(badge, -bs * .12f, -bs * .12f), Color.White);
                }
                // The hover wash is skipped on the chosen tile, which gets the ring instead.
                if (hot && !chosen)
                    using (var hover = new SolidBrush(Theme.A(Color.White, .08f)))
                    using (var gp = Theme.Round(tr, Canvas.D(8)))
                        g.FillPath(hover, gp);
            }
            if (chosen)
            {
                // The selection ring sits 2.5 units outside the tile, and a check mark goes in its
                // top-right corner.
                Theme.DrawRound(g, Theme.Cyan, Canvas.D(2.2f), RectangleF.Inflate(tr, Canvas.D(2.5f), Canvas.D(2.5f)), Canvas.D(10));
                Theme.RoundCheck(g, new RectangleF(tr.Right - Canvas.D(19), tr.Y + Canvas.D(4), Canvas.D(15), Canvas.D(15)), 1, false);
            }
            else if (hot) Theme.DrawRound(g, Theme.A(Theme.Fg, .45f), Canvas.D(1.5f), tr, Canvas.D(8));
            // Label colour goes by priority: chosen is cyan, hovered is Fg, otherwise Sub. The
            // text box is 6 units wider on each side than the tile, so longer names are not
            // clipped to its width.
            Theme.DrawCentered(g, label, Theme.Small, chosen ? Theme.Cyan : hot ? Theme.Fg : Theme.Sub,
                new RectangleF(tr.X - Canvas.D(6), tr.Bottom + Canvas.D(5), tr.Width + Canvas.D(12), smallH + Canvas.D(2)), false);
            Theme.Under = under;
        }

        // Round colour swatch; chosen = ring + on-it tick, keep = hollow circle with a slash.
        private void PaintSwatch(Graphics g, string key, RectangleF r, string value, Color c, bool hot)
        {
            bool chosen = plan.Pick(key) == value;
            // "keep" is drawn as a hollow circle inset 2 units, with a slash from the lower left
            // to the upper right instead of a fill.
            if (value == "keep")
            {
                using (var pen = new Pen(hot ? Theme.Sub : Theme.Dim, Canvas.D(1.5f)))
                {
                    g.DrawEllipse(pen, RectangleF.Inflate(r, -Canvas.D(2), -Canvas.D(2)));
                    g.DrawLine(pen, r.X + r.Width * .25f, r.Bottom - r.Height * .25f,
                        r.Right - r.Width * .25f, r.Y + r.Height * .25f);
                }
            }
            else
            {
                // The glow is painted before the fill so it shows only as a halo around the
                // swatch. The fill runs from the colour mixed 25% toward white at the top to the
                // plain colour at the bottom.
                if (chosen) Theme.GlowFast(g, r.X + r.Width / 2, r.Y + r.Height / 2, r.Width * 1.1f, c, .35f);
                using (var fill = new LinearGradientBrush(new RectangleF(
                    r.X, r.Y - 1, r.Width, r.Height + 2), Theme.Mix(c, Color.White, .25f), c, 90))
                    g.FillEllipse(fill, r);
            }
            if (chosen)
            {
                using (var pen = new Pen(Theme.Fg, Canvas.D(2))) g.DrawEllipse(pen, RectangleF.Inflate(r, Canvas.D(3), Canvas.D(3)));
                // Only colour swatches get the tick on top. "keep" already carries its slash, so
                // it shows just the ring.
                if (value != "keep")
                    using (var tick = new Pen(Theme.Eye, Canvas.D(2.2f))
                    { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(tick, new[]
                        {
                            new PointF(r.X + r.Width * .3f, r.Y + r.Height * .52f),
                            new PointF(r.X + r.Width * .45f, r.Y + r.Height * .66f),
                            new PointF(r.X + r.Width * .72f, r.Y + r.Height * .36f),
                        });
            }
            else if (hot)
                using (var pen = new Pen(Theme.A(Theme.Fg, .5f), Canvas.D(1.5f))) g.DrawEllipse(pen, RectangleF.Inflate(r, Canvas.D(3), Canvas.D(3)));
        }

        // ------------------ pointer styles + colour swatches ------------------

        // Pointer card: title and summary, a grid of pointer-style tiles, then an optional row of
        // colour swatches.
        private float LayoutPointer(Graphics g, Opt o, float x, float y, float w)
        {
            // Items.Count is recorded so that CardAt can enclose exactly the items this call adds.
            // The method returns the card's bottom edge, bottom padding included.
            int wasItems = Items.Count;
            float pad = Canvas.D(20), gap = Canvas.D(12);
            float inner = w - pad * 2, cardTop = y;
            float titleH = Theme.Measure(g, o.Title, Theme.Heading, inner);
            // The summary block is sized for the tallest summary, so its height does not change
            // when CurrentSummary switches text. No summaries gives 0.
            float descH = o.Summaries.Select(s => Theme.Measure(g, s, Theme.Tiny, inner)).DefaultIfEmpty(0).Max();
            float py = y + pad;
            // py is a local copy, so the paint callback keeps this position even after y is
            // reassigned below.
            Add(new RectangleF(x + pad, py, inner, titleH + Canvas.D(4) + descH), (gg, hot) =>
            {
                Theme.DrawText(gg, o.Title, Theme.Heading, Theme.Fg, new RectangleF(x + pad, py, inner, titleH));
                Theme.DrawText(gg, CurrentSummary(o),
                    Theme.Tiny, Theme.Dim, new RectangleF(x + pad, py + titleH + Canvas.D(4), inner, descH));
            });
            y = py + titleH + Canvas.D(4) + descH + Canvas.D(16);
            // Four columns are used when the inner width is at least D(600), otherwise three. For
            // example, an inner width of 600 and a gap of 12 give tiles (600 − 36)/4 = 141 wide
            // and 78 tall.
            int count = o.Values.Length, cols = inner >= Canvas.D(600) ? 4 : 3;
            float tileW = (inner - gap * (cols - 1)) / cols;
            // Taller cells than the wallpaper picker: a pointer render plus a fuller label need the
            // room, so the wrapped rows below can never touch.
            float ph = (float)Math.Floor(tileW * .56f), th = ph + Canvas.D(8) + lineH + Canvas.D(10);
            for (int i = 0; i < count; i++)
            {
                string value = o.Values[i], label = o.Label(i);
                // Index i maps to column i % cols and row i / cols, with rows th apart. With three
                // columns, i = 5 is column 2, row 1.
                var tr = new RectangleF(x + pad + i % cols * (tileW + gap), y + i / cols * th, tileW, ph);
                // The hit area covers the tile plus the label below it. value, label and tr are
                // declared inside the loop, so each callback keeps its own copies.
                Add(new RectangleF(tr.X, tr.Y, tr.Width, tr.Height + Canvas.D(8) + lineH), (gg, hot) =>
                    PaintPointerPick(gg, o, value, label, tr, hot),
                    () => ChooseValue(o.Key, value));
            }
            // The row count is rounded up; for example, seven values in three columns take three
            // rows.
            y += (float)Math.Ceiling(count / (float)cols) * th + Canvas.D(4);

            // Colour swatches, wrapped to the card width; the chosen one is ringed.
            Opt colours = plan.Find("pointerColor");
            // The swatch row appears only when the plan has a pointerColor option.
            if (colours != null)
            {
                // hy freezes this y for the label callback, because y keeps moving as swatches
                // wrap.
                float hy = y;
                Add(new RectangleF(x + pad, hy, inner, Canvas.D(16)), (gg, hot) =>
                    PaintPointerColourLabel(gg, colours, o, x + pad, hy));
                y += Canvas.D(16) + Canvas.D(10);
                float cell = Canvas.D(30), cgap = Canvas.D(10);
                float cx = x + pad;
                for (int i = 0; i < colours.Values.Length; i++)
                {
                    string value = colours.Values[i];
                    // When Colors is shorter than Values, the swatch gets an empty colour string.
                    string hex = i < colours.Colors.Length ? colours.Colors[i] : "";
                    // A swatch wraps to a new row when it would pass the right edge. With an inner
                    // width of 200, cells of 30 and gaps of 10, five fit (the last ends at 190);
                    // the sixth would end at 230 and wraps.
                    if (cx + cell > x + pad + inner) { cx = x + pad; y += cell + cgap; }
                    var sr = new RectangleF(cx, y, cell, cell);
                    // The hit area is inflated 3 units to match the ring drawn 3 units outside the
                    // swatch.
                    Add(RectangleF.Inflate(sr, Canvas.D(3), Canvas.D(3)), (gg, hot) =>
                        PaintColourSwatch(gg, colours.Key, sr, value, hex, hot),
                        () => ChooseValue(colours.Key, value));
                    cx += cell + cgap;
                }
                // Only the cell height is added after the last row, with no trailing gap, before
                // the bottom padding.
                y += cell;
            }
            y += pad;
            CardAt(wasItems, x, cardTop, w, y);
            return y;
        }

        // One pointer-style tile: the cursor rendered on a dark surface in the current pointer
        // colour, a ring and tick when chosen, and the name underneath.
        private void PaintPointerPick(Graphics g, Opt o, string value, string label, RectangleF tr, bool hot)
        {
            // The glow for the chosen tile is painted first, so the tile plate covers its centre.
            bool chosen = plan.Pick(o.Key) == value;
            var under = Theme.Under;
            Theme.Under = Theme.Card;
            if (chosen)
                Theme.GlowFast(g, tr.X + tr.Width / 2, tr.Y + tr.Height / 2, tr.Width * .75f, Theme.Cyan, .14f);
            using (var gp = Theme.Round(tr, Canvas.D(10)))
            {
                if (value == "keep")
                {
                    using (var plate = new SolidBrush(Theme.Hex(0x12151C))) g.FillPath(plate, gp);
                    using (var pen = new Pen(hot ? Theme.Sub : Theme.Off, Canvas.D(1.2f))
                    { DashStyle = DashStyle.Dash }) g.DrawPath(pen, gp);
                    Theme.DrawCentered(g, "No change", Theme.Small, hot ? Theme.Sub : Theme.Dim, tr, false);
                }
                else
                {
                    // The tint is the plan's pointer colour, defaulting to cyan. Its ARGB value is
                    // part of the picture name, so each colour gets its own rendered image.
                    var tint = plan.PointerColour(Theme.Cyan);
                    var image = Picture("ptr-" + value + "-" + tint.ToArgb(), tr,
                        (pg, pr) => PaintPointerPicture(pg, pr, value, tint));
                    DrawPicture(g, image, tr, Canvas.D(10));
                    if (hot && !chosen)
                        using (var hover = new SolidBrush(Theme.A(Color.White, .06f))) g.FillPath(hover, gp);
                }
            }
            // Chosen tiles get a cyan ring and check, hovered tiles a stronger outline, and other
            // non-"keep" tiles a faint border. "keep" already has its dashed edge.
            if (chosen)
            {
                Theme.DrawRound(g, Theme.Cyan, Canvas.D(2.5f), RectangleF.Inflate(tr, Canvas.D(3), Canvas.D(3)), Canvas.D(12));
                Theme.RoundCheck(g, new RectangleF(tr.Right - Canvas.D(26), tr.Y + Canvas.D(6), Canvas.D(20), Canvas.D(20)), 1, false);
            }
            else if (hot) Theme.DrawRound(g, Theme.A(Theme.Fg, .45f), Canvas.D(1.5f), tr, Canvas.D(10));
            else if (value != "keep") Theme.DrawRound(g, Theme.A(Theme.Fg, .08f), 1f, tr, Canvas.D(10));
            // The label uses Body text in a lineH-high box, matching the room th reserves under
            // each tile so wrapped rows do not overlap.
            Theme.DrawCentered(g, label, Theme.Body, chosen ? Theme.Cyan : hot ? Theme.Fg : Theme.Sub,
                new RectangleF(tr.X - Canvas.D(10), tr.Bottom + Canvas.D(7), tr.Width + Canvas.D(20), lineH + Canvas.D(2)), false);
            Theme.Under = under;
        }
    }
}
