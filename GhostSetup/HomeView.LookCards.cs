/*
 * Lays out and paints parts of a scrolling setup view: pointer preview pictures, a strip of
 * makeover tiles, value pickers with taskbar previews, a foot line of check pills with an Undo
 * button, and a page for choosing apps to remove. Each Layout method takes a top y, registers
 * rectangles through Add with a paint delegate and an optional click delegate, and returns the y
 * where the next section starts. Sections that sit on a card record Items.Count first, then call
 * CardAt with that index once their height is known. Paint delegates read plan at paint time, so a
 * click followed by a repaint shows the new choice without a new layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace GhostSetup
{
    internal partial class HomeView : ScrollView
    {
        /// <summary>
        /// Paints a dark desk with a faint grid, then pointer samples chosen by style: "windows"
        /// draws WindowsPointer plus a partial ring, "small" draws a single centred arrow, and
        /// every other style draws arrow, link and busy shapes in three slots across the width.
        /// </summary>
        private void PaintPointerPicture(Graphics g, RectangleF r, string style,
            Color c)
        {
            // The gradient rectangle reaches one pixel past r above and below, so the first and
            // last rows of r fall inside the gradient and do not pick up the colour GDI+ wraps
            // around at the brush edge; the 90 degree angle runs the gradient top to bottom.
            using (LinearGradientBrush desk = new LinearGradientBrush(
                new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
                Theme.Hex(0x1B2030), Theme.Hex(0x0A0C12), 90f))
            {
                g.FillRectangle(desk, r);
            }

            using (Pen grid = new Pen(Theme.A(Color.White, 0.035f), 1f))
            {
                // Grid spacing is a sixth of the height but never under 6 px, and the first line
                // sits half a step in; for a height of 60 the step is 10 and lines start at X+5
                // and Y+5.
                float step = Math.Max(6f, r.Height / 6f);
                for (float x = r.X + step / 2; x < r.Right; x += step)
                    g.DrawLine(grid, x, r.Y, x, r.Bottom);
                for (float y = r.Y + step / 2; y < r.Bottom; y += step)
                    g.DrawLine(grid, r.X, y, r.Right, y);
            }

            // The arrow size is limited by both height and width so the three slots never overlap;
            // for a 200x90 rect len = min(55.8, 68) = 55.8 and link = 31.2.
            float len = Math.Min(r.Height * 0.62f, r.Width * 0.34f);
            float link = len * 0.56f;
            // Slot centres sit at 25%, 60% and 84% of the width, all on the vertical middle.
            float arrowX = r.X + r.Width * 0.25f;
            float midY = r.Y + r.Height / 2f;
            float linkX = r.X + r.Width * 0.6f;
            float busyX = r.X + r.Width * 0.84f;

            if (style == "windows")
            {
                WindowsPointer(g, arrowX - len * 0.22f, midY - len * 0.4f,
                    len * 0.8f);
                // The ring radius is 30% of the link size; the arc starts at the top (-90 degrees)
                // and sweeps 250 degrees, leaving a gap, with a pen at least 1.5 px wide and round
                // ends.
                float ringR = link * 0.3f;
                using (Pen ring = new Pen(Theme.Hex(0x4CC2FF),
                    Math.Max(1.5f, link * 0.07f))
                { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(ring, busyX - ringR, midY - ringR, ringR * 2,
                        ringR * 2, -90f, 250f);
                // Returning here keeps the windows style from drawing the glow and the CursorArt
                // shapes below.
                return;
            }
            if (style == "small")
            {
                float cx = r.X + r.Width / 2f;
                // The small style uses a fixed red glow rather than c, and draws only the arrow,
                // centred in the whole rect.
                Theme.Glow(g, cx, midY, len * 0.7f, CursorArt.SmallRed, 0.10f);
                CursorArt.Draw(g, style, "arrow", cx - len / 2, midY - len / 2,
                    len, c);
                return;
            }

            // One glow behind the arrow slot, shared by both branches below.
            Theme.Glow(g, arrowX, midY, len * 0.8f, c, 0.12f);
            // Styles for which IsSight holds are drawn centred in their slots; the rest are
            // shifted up and left by fixed fractions of their size.
            if (CursorArt.IsSight(style))
            {
                CursorArt.Draw(g, style, "arrow", arrowX - len / 2, midY - len / 2,
                    len, c);
                CursorArt.Draw(g, style, "link", linkX - link / 2, midY - link / 2,
                    link, c);
                CursorArt.Draw(g, style, "busy", busyX - link / 2, midY - link / 2,
                    link, c, 5);
            }
            else
            {
                // The arrow is moved left by 30% and up by 48% of len from the slot centre, and
                // the link by 35% and 50% of its size.
                CursorArt.Draw(g, style, "arrow", arrowX - len * 0.3f,
                    midY - len * 0.48f, len, c);
                CursorArt.Draw(g, style, "link", linkX - link * 0.35f,
                    midY - link * 0.5f, link, c);
                CursorArt.Draw(g, style, "busy", busyX - link / 2, midY - link / 2,
                    link, c, 5);
            }
        }

        // The makeover strip: a heading, then the makeover options as big
        // tiles, each with a preview.
        private float LayoutMakeover(Graphics g, float x, float y, float w)
        {
            // Only options of kind "makeover" become tiles; index marks the first item added here
            // so CardAt can paint the card behind exactly these items.
            List<Opt> opts = plan.OfKind("makeover");
            int index = Items.Count;

            float pad = Canvas.D(20f);
            float inner = w - pad * 2;
            float cardTop = y;

            // Title and description are measured at the inner width, so a wrapped heading still
            // gets its full height reserved.
            float titleH = Theme.Measure(g, MakeoverTitle, Theme.Heading, inner);
            float descH = Theme.Measure(g, MakeoverDesc, Theme.Small, inner);
            // The header delegate uses cardTop, not y, because y is advanced below and the closure
            // captures the variable itself. Reading y at paint time would place the text one
            // section too low.
            Add(new RectangleF(x + pad, y + pad, inner, titleH + Canvas.D(4f) + descH),
                delegate(Graphics pg, bool hot)
                {
                    Theme.DrawText(pg, MakeoverTitle, Theme.Heading, Theme.Fg,
                        new RectangleF(x + pad, pad + cardTop, inner, titleH));
                    float descY = pad + cardTop + titleH + Canvas.D(4f);
                    Theme.DrawText(pg, MakeoverDesc, Theme.Small, Theme.Sub,
                        new RectangleF(x + pad, descY, inner, descH));
                }, null);
            // The tile grid starts below the heading: pad, title, 4 of space, description and 18
            // of space.
            y += pad + titleH + Canvas.D(4f) + descH + Canvas.D(18f);

            // Four columns on a wide strip, two otherwise, never more than there are options and
            // never fewer than one, which keeps the width division below from dividing by zero on
            // an empty list; with 3 options and inner 800 there are 3 columns.
            int cols = Math.Max(1, Math.Min(opts.Count, inner >= Canvas.D(700f) ? 4 : 2));
            float gap = Canvas.D(12f);
            // With unscaled values, inner 800, gap 12 and 3 columns give cw = (800 - 24) / 3 =
            // 258.67.
            float cw = (inner - gap * (cols - 1)) / cols;
            // The preview is 56% as tall as it is wide (tile width less 16 of inset), floored to
            // whole pixels; for cw 258.67 that is floor(242.67 * 0.56) = 135.
            float preview = (float)Math.Floor((cw - Canvas.D(16f)) * 0.56f);
            // The text width leaves 28 on each side, which keeps titles clear of the check circle
            // PaintMakeover draws at the right edge.
            float textW = cw - Canvas.D(28f) - Canvas.D(28f);
            // One heading line height, measured on "Ag" at a wide width so it never wraps and
            // covers both tall and descending letters.
            float titleBand = Theme.Measure(g, "Ag", Theme.Heading, 1000f);
            // The band fits the tallest description, so every tile shares one height and rows line
            // up; DefaultIfEmpty(0) keeps Max from throwing on an empty list.
            float descBand = opts.Select(delegate(Opt opt)
            {
                return Theme.Measure(g, opt.Desc, Theme.Small, textW);
            }).DefaultIfEmpty(0).Max();
            float tileH = Canvas.D(8f) + preview + Canvas.D(12f) + titleBand +
                Canvas.D(4f) + descBand + Canvas.D(14f);

            for (int i = 0; i < opts.Count; i++)
            {
                Opt o = opts[i];
                // Tiles fill row by row: column is i % cols and row is i / cols, so with 2 columns
                // the fifth tile (i = 4) opens row 2 at column 0.
                RectangleF r = new RectangleF(x + pad + (i % cols) * (cw + gap),
                    y + (i / cols) * (tileH + gap), cw, tileH);
                RectangleF pr = new RectangleF(r.X + Canvas.D(8f), r.Y + Canvas.D(8f),
                    r.Width - Canvas.D(16f), preview);
                // o, r and pr are declared inside the loop, so each closure keeps its own tile,
                // unlike y above.
                Add(r, delegate(Graphics pg, bool hot)
                {
                    PaintMakeover(pg, o, r, pr, hot, textW);
                }, delegate { ToggleTile(o); });

                // The Sounds tile gets its own Play item, registered after the tile and centred on
                // its preview, no larger than 44 or half the preview height.
                if (o.Key == "sounds")
                {
                    float s = Math.Min(Canvas.D(44f), preview * 0.5f);
                    RectangleF playR = new RectangleF(pr.X + (pr.Width - s) / 2,
                        pr.Y + (pr.Height - s) / 2, s, s);
                    Add(playR, delegate(Graphics pg, bool hot)
                    {
                        PaintPlay(pg, playR, hot);
                    }, delegate { SoundArt.Play(SoundArt.Names[0]); });
                }
            }
            // Rows are count / cols rounded up; the last gap is taken back and the bottom padding
            // added, so 5 options in 2 columns advance y by 3 rows.
            y += (float)Math.Ceiling((float)opts.Count / cols) * (tileH + gap) -
                gap + pad;

            // Draws the card from the strip's original top (cardTop) to its new bottom behind all
            // items added since index.
            CardAt(index, x, cardTop, w, y);
            return y;
        }

        /// <summary>
        /// Paints one makeover tile; tv from Anim is the blend weight between the off look at 0 and
        /// the on look at 1, used for colours, border width, preview dimming and the check.
        /// </summary>
        private void PaintMakeover(Graphics g, Opt o, RectangleF r, RectangleF pr,
            bool hot, float textW)
        {
            float tv = Anim(o.Key);
            // The hover shadow is drawn first, offset 2 right and 4 down, so the tile body covers
            // all but its lower right edge.
            if (hot)
                Theme.FillRound(g, Theme.A(Color.Black, 0.3f),
                    new RectangleF(r.X + Canvas.D(2f), r.Y + Canvas.D(4f),
                        r.Width, r.Height),
                    Canvas.D(14f), true, true, true, true);
            // At tv = 0 the body is the card mixed towards the page background (or CardHover when
            // hot); at tv = 1 it is the card with 9% cyan.
            Color back = Theme.Mix(hot ? Theme.CardHover :
                Theme.Mix(Theme.Card, Theme.Bg, 0.45f),
                Theme.Mix(Theme.Card, Theme.Cyan, 0.09f), tv);
            Theme.FillRound(g, back, r, Canvas.D(14f), true, true, true, true);
            // The border fades from a faint foreground line to 75% cyan and thickens from 1 to 1.6
            // as tv rises.
            Theme.DrawRound(g,
                Theme.Mix(Theme.A(Theme.Fg, hot ? 0.14f : 0.06f),
                    Theme.A(Theme.Cyan, 0.75f), tv),
                Canvas.D(1f) + Canvas.D(0.6f) * tv, r, Canvas.D(14f));

            // the preview mirrors the wallpaper the user is about to get
            string wp = plan.Pick("wallpaper");
            // Empty, "keep" and "shuffle" do not name one wallpaper, so the preview falls back to
            // "aurora".
            if (wp == "" || wp == "keep" || wp == "shuffle") wp = "aurora";
            // The key carries the tile key and the accent colour, and the wallpaper only for
            // widget and hideIcons, the two pictures that paint it; a change in any of these
            // yields a different key.
            Bitmap pv = Picture("mk-" + o.Key + "-" + Theme.Cyan.ToArgb() +
                (o.Key == "widget" || o.Key == "hideIcons" ? "-" + wp : ""), pr,
                delegate(Graphics pg, RectangleF rr) { PaintMakeoverPicture(pg, o.Key, rr, wp); });
            DrawPicture(g, pv, pr, Canvas.D(10f));
            // switching a makeover on or off fades
            if (tv < 1f)
                using (SolidBrush dim = new SolidBrush(
                    Theme.A(Theme.Bg, 0.35f * (1f - tv))))
                using (GraphicsPath rounded = Theme.Round(pr, Canvas.D(10f),
                    true, true, true, true))
                    g.FillPath(dim, rounded);
            Theme.DrawRound(g, Theme.A(Theme.Fg, 0.08f), 1f, pr, Canvas.D(10f));

            // Theme.Under is set to this tile's body colour only while the title and description
            // are drawn, then restored, so later painting sees the earlier value.
            Color save = Theme.Under;
            Theme.Under = back;
            float tx = r.X + Canvas.D(14f);
            float fy = pr.Bottom + Canvas.D(12f);
            float titleBand = Theme.Measure(g, "Ag", Theme.Heading, 1000f);
            // Title and description switch to brighter colours once tv passes 0.5.
            Theme.DrawLine(g, o.Title, Theme.Heading,
                tv > 0.5f ? Theme.Fg : Theme.Sub,
                new RectangleF(tx, fy, textW, titleBand + Canvas.D(2f)));
            Theme.DrawText(g, o.Desc, Theme.Small,
                tv > 0.5f ? Theme.Sub : Theme.Dim,
                new RectangleF(tx, fy + titleBand + Canvas.D(4f),
                    r.Width - Canvas.D(28f), r.Bottom - fy - titleBand));
            Theme.Under = save;

            // A 20 px check circle sits 14 from the right edge, centred vertically on the title
            // line, and is driven by the same tv.
            Theme.RoundCheck(g, new RectangleF(
                r.Right - Canvas.D(14f) - Canvas.D(20f),
                fy + (titleBand - Canvas.D(20f)) / 2, Canvas.D(20f), Canvas.D(20f)),
                tv, hot);
        }

        // The Play button in the Sounds preview.
        private void PaintPlay(Graphics g, RectangleF r, bool hot)
        {
            // The glow and the disc both brighten when hot; the play icon is inset 28% on each
            // side of the disc.
            Theme.GlowFast(g, r.X + r.Width / 2, r.Y + r.Height / 2,
                r.Width, Theme.Cyan, hot ? 0.35f : 0.18f);
            using (SolidBrush disc = new SolidBrush(hot ?
                Theme.Mix(Theme.Cyan, Color.White, 0.25f) : Theme.Cyan))
                g.FillEllipse(disc, r);
            Theme.DrawIcon(g, "play", RectangleF.Inflate(r, -r.Width * 0.28f,
                -r.Height * 0.28f), Theme.Eye);
        }

        // What each makeover tile looks like once applied.
        private void PaintMakeoverPicture(Graphics g, string key, RectangleF r,
            string wp)
        {
            // Keys without a case here paint nothing into the preview.
            switch (key)
            {
                case "sounds":
                {
                    // the sound, drawn as bars
                    using (LinearGradientBrush dusk = new LinearGradientBrush(
                        new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
                        Theme.SkyTop, Theme.Hex(0x0C0E14), 90f))
                        g.FillRectangle(dusk, r);
                    Theme.Glow(g, r.X + r.Width / 2, r.Y + r.Height / 2,
                        r.Width * 0.45f, Theme.Cyan, 0.16f);
                    // 29 bars span 84% of the width from an 8% margin; bars / 2 is 14 in integer
                    // division, so dist runs from 0 at the middle bar to 1 at both ends.
                    int bars = 29;
                    float pitch = r.Width * 0.84f / bars;
                    float bx = r.X + r.Width * 0.08f;
                    float my = r.Y + r.Height / 2f;
                    for (int i = 0; i < bars; i++)
                    {
                        // A fixed sin/cos product gives each bar a height factor between 0.25 and
                        // 1 that is the same on every paint; bar 0 gets exactly 0.25.
                        float speak = 0.25f + 0.75f * (float)Math.Abs(
                            Math.Sin(i * 1.7) * Math.Cos(i * 0.6));
                        float dist = (float)Math.Abs(i - bars / 2) / (bars / 2);
                        // dist < 0.2 means |i - 14| < 2.8, so bars 12 to 16 are skipped.
                        if (dist < 0.2f) continue;   // the middle stays clear for the Play button
                        // Bars shrink towards the ends, to 45% at the edges, and fade with
                        // distance through the alpha below.
                        float half = speak * (1f - dist * 0.55f) *
                            r.Height * 0.34f;
                        // Opacity runs from 0.85 at the middle to 0.35 at the ends; each bar is
                        // 60% of its pitch wide, centred in it, with a corner radius of half its
                        // width, which makes it a pill.
                        Theme.FillRound(g, Theme.A(Theme.Cyan,
                                0.35f + 0.5f * (1f - dist)),
                            new RectangleF(bx + i * pitch + pitch * 0.2f,
                                my - half, pitch * 0.6f, half * 2),
                            pitch * 0.3f, true, true, true, true);
                    }
                    break;
                }
                case "widget":
                    PaintWallpaper(g, r, wp);
                    // The widget is placed from the right edge inward, 5% from the right and 8%
                    // from the top, 62% of the preview wide.
                    MiniWidget(g, r.Right - r.Width * 0.05f,
                        r.Y + r.Height * 0.08f, r.Width * 0.62f);
                    break;
                case "hideIcons":
                {
                    PaintWallpaper(g, r, wp);
                    // The icons are shifted right by 2 units of a 160-wide scale and drawn at a
                    // 200-wide scale.
                    float sx = r.Width / 160f;
                    DesktopIcons(g, new RectangleF(r.X + 2 * sx, r.Y,
                        r.Width, r.Height), r.Width / 200f, 0.3f);
                    // The eye sits at 55% of the width, vertically centred, 30% of the height in
                    // size, on a dark disc grown by a quarter of that size on every side.
                    float eyeSize = r.Height * 0.3f;
                    RectangleF eyeR = new RectangleF(r.X + r.Width * 0.55f - eyeSize / 2,
                        r.Y + (r.Height - eyeSize) / 2, eyeSize, eyeSize);
                    using (SolidBrush shade = new SolidBrush(Theme.A(
                        Theme.Hex(0x0B0E15), 0.6f)))
                        g.FillEllipse(shade, RectangleF.Inflate(eyeR, eyeSize * 0.25f,
                            eyeSize * 0.25f));
                    using (Pen pen = new Pen(Color.White,
                        Math.Max(1.5f, eyeSize * 0.08f))
                    { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        using (GraphicsPath eye = new GraphicsPath())
                        {
                            // Two Béziers trace the upper and lower lids between the left and
                            // right middle points; a small circle then forms the pupil and a
                            // diagonal from bottom left to top right crosses the eye out.
                            eye.AddBezier(eyeR.X, eyeR.Y + eyeSize / 2,
                                eyeR.X + eyeSize * 0.3f, eyeR.Y + eyeSize * 0.1f,
                                eyeR.Right - eyeSize * 0.3f, eyeR.Y + eyeSize * 0.1f, eyeR.Right,
                                eyeR.Y + eyeSize / 2);
                            eye.AddBezier(eyeR.Right, eyeR.Y + eyeSize / 2,
                                eyeR.Right - eyeSize * 0.3f, eyeR.Bottom - eyeSize * 0.1f,
                                eyeR.X + eyeSize * 0.3f, eyeR.Bottom - eyeSize * 0.1f, eyeR.X,
                                eyeR.Y + eyeSize / 2);
                            g.DrawPath(pen, eye);
                        }
                        g.DrawEllipse(pen, eyeR.X + eyeSize * 0.38f, eyeR.Y + eyeSize * 0.38f,
                            eyeSize * 0.24f, eyeSize * 0.24f);
                        g.DrawLine(pen, eyeR.X + eyeSize * 0.05f,
                            eyeR.Bottom - eyeSize * 0.05f, eyeR.Right - eyeSize * 0.05f,
                            eyeR.Y + eyeSize * 0.05f);
                    }
                    break;
                }
            }
        }

        // A picker as tiles that wrap into rows.
        private float LayoutPicker(Graphics g, Opt o, float x, float y, float w)
        {
            float gap = Canvas.D(12f);
            float pad = Canvas.D(20f);
            float inner = w - pad * 2;
            int n = Math.Max(1, o.Values.Length);
            // All values fit in one row when inner is at least 560; otherwise up to 3 per row.
            int cols = inner >= Canvas.D(560f) ? n : Math.Min(n, 3);
            // Tiles are at most 172 wide and 16:9; with 4 values and inner 500 there are 3
            // columns, tw = min(172, 476 / 3) = 158.67, th = 89.25 and 2 rows.
            float tw = Math.Min(Canvas.D(172f), (inner - gap * (cols - 1)) / cols);
            float th = tw * 9f / 16f;
            float titleH = Theme.Measure(g, o.Title, Theme.Heading, inner);
            float descH = Theme.Measure(
                g, o.Desc,
                Theme.Small, inner);
            // descH grows to the tallest summary as well as the description, so the reserved band
            // fits the tallest of them.
            foreach (string summary in o.Summaries)
                descH = Math.Max(descH, Theme.Measure(
                    g, summary,
                    Theme.Small, inner));
            float py = y + pad;
            float ty = py + titleH + Canvas.D(4f) + descH + Canvas.D(16f);
            int rows = (n + cols - 1) / cols;
            // Each row holds the tile, 8 of space, one label line and 10 of space.
            float pitch = th + Canvas.D(8f) + lineH + Canvas.D(10f);
            // Card height runs from y to the first tile row, then all rows, the bottom padding,
            // less 12 to offset the trailing space of the last row.
            float ch = ty - y + rows * pitch + pad - Canvas.D(12f);

            RectangleF card = new RectangleF(x, y, w, ch);
            // The card item is registered first, before the tiles, and paints the heading through
            // PaintTaskbarHeading; it takes no clicks.
            Add(card, delegate(Graphics pg, bool hot)
            {
                PaintTaskbarHeading(pg, o, card, x + pad, py, inner, titleH, descH);
            }, null);

            for (int i = 0; i < o.Values.Length; i++)
            {
                string value = o.Values[i];
                string label = o.Label(i);
                RectangleF tr = new RectangleF(
                    x + pad + (i % cols) * (tw + gap),
                    ty + (i / cols) * pitch,
                    tw, th);
                // The hit area also covers the label under the tile.
                Add(new RectangleF(tr.X, tr.Y, tr.Width, tr.Height + Canvas.D(8f) +
                        lineH),
                    delegate(Graphics pg, bool hot)
                    {
                        // Taskbar options go to PaintTaskbarPick; other kinds run the same steps
                        // inline below.
                        if (o.Kind == "taskbar")
                        {
                            // a bar preview: the wallpaper with the bar at the foot
                            PaintTaskbarPick(pg, o, value, label, tr, hot);
                            return;
                        }
                        // The selection is read from plan at paint time, so a click followed by
                        // Invalidate repaints with the new choice.
                        bool sel = plan.Pick(o.Key) == value;
                        RectangleF sh = tr;
                        Color save = Theme.Under;
                        Theme.Under = Theme.Card;
                        if (sel) Theme.GlowFast(pg,
                            tr.X + tr.Width / 2, tr.Y + tr.Height / 2,
                            tr.Width * 0.75f, Theme.Cyan, 0.14f);
                        using (GraphicsPath p = Theme.Round(sh, Canvas.D(10f), true, true, true, true))
                        {
                            // "keep" gets a plain dark fill, a dashed edge and "No change" in
                            // place of a picture.
                            if (value == "keep")
                            {
                                using (SolidBrush fill = new SolidBrush(
                                    Theme.Hex(0x12121A)))
                                    pg.FillPath(fill, p);
                                using (Pen edge = new Pen(hot ? Theme.Sub : Theme.Off,
                                    Canvas.D(1.2f)) { DashStyle = DashStyle.Dash })
                                    pg.DrawPath(edge, p);
                                Theme.DrawCentered(pg, "No change", Theme.Small,
                                    hot ? Theme.Sub : Theme.Dim, tr);
                            }
                            else
                            {
                                string wp = plan.Pick("wallpaper");
                                if (wp == "" || wp == "keep" || wp == "shuffle")
                                    wp = "aurora";
                                // The key holds the value, the effective wallpaper and the accent
                                // colour; it has the same form as the one in PaintTaskbarPick.
                                Bitmap pv = Picture(
                                    "tb-" + value + "-" + wp + "-" +
                                    Theme.Cyan.ToArgb(), tr,
                                    delegate(Graphics pg2, RectangleF pr)
                                    { PaintTaskbarPicture(pg2, pr, value, wp); });
                                DrawPicture(pg, pv, sh, Canvas.D(10f));
                                // The white hover tint is skipped on the selected tile, whose cyan
                                // ring already marks it.
                                if (hot && !sel)
                                    using (SolidBrush tint = new SolidBrush(
                                        Theme.A(Color.White, 0.06f)))
                                        pg.FillPath(tint, p);
                            }
                        }
                        // Selected: a cyan ring 3 outside the tile and a check at the top right;
                        // else hover: a brighter outline; else a faint outline, except on "keep",
                        // which already has its dashed edge.
                        if (sel)
                        {
                            Theme.DrawRound(pg, Theme.Cyan, Canvas.D(2.5f),
                                RectangleF.Inflate(sh, Canvas.D(3f), Canvas.D(3f)),
                                Canvas.D(12f));
                            Theme.RoundCheck(pg,
                                new RectangleF(sh.Right - Canvas.D(26f), sh.Y + Canvas.D(6f),
                                    Canvas.D(20f), Canvas.D(20f)), 1f, false);
                        }
                        else if (hot) Theme.DrawRound(pg, Theme.A(Theme.Fg, 0.45f),
                            Canvas.D(1.5f), sh, Canvas.D(10f));
                        else if (value != "keep") Theme.DrawRound(pg,
                            Theme.A(Theme.Fg, 0.08f), 1f, sh, Canvas.D(10f));
                        // the chosen label lights cyan
                        Theme.DrawCentered(pg, label, Theme.Body,
                            sel ? Theme.Cyan : hot ? Theme.Fg : Theme.Sub,
                            new RectangleF(tr.X - Canvas.D(10f), tr.Bottom + Canvas.D(7f),
                                tr.Width + Canvas.D(20f), lineH + Canvas.D(2f)));
                        Theme.Under = save;
                    },
                    delegate
                    {
                        // A tile picks its value directly and repaints.
                        ChooseValue(o.Key, value);
                        // The repaint makes the paint delegates read the new choice from plan.
                        Invalidate();
                    });
            }
            return y + ch;
        }

        // One taskbar preview: the wallpaper, the bar drawn at its foot the way
        // it will sit.
        private void PaintTaskbarPick(Graphics g, Opt o, string value,
            string label, RectangleF tr, bool hot)
        {
            // Same rules as the picker tiles in LayoutPicker: selection read from plan, "keep"
            // drawn as a dashed "No change" box, other values as a wallpaper with the bar.
            bool sel = plan.Pick(o.Key) == value;
            Color save = Theme.Under;
            Theme.Under = Theme.Card;       // the label sits on the card body

            if (sel) Theme.GlowFast(g,
                tr.X + tr.Width / 2, tr.Y + tr.Height / 2,
                tr.Width * 0.75f, Theme.Cyan, 0.14f);

            using (GraphicsPath p = Theme.Round(tr, Canvas.D(10f), true, true, true, true))
            {
                if (value == "keep")
                {
                    using (SolidBrush fill = new SolidBrush(Theme.Hex(0x12121A)))
                        g.FillPath(fill, p);
                    using (Pen edge = new Pen(hot ? Theme.Sub : Theme.Off,
                        Canvas.D(1.2f)) { DashStyle = DashStyle.Dash })
                        g.DrawPath(edge, p);
                    Theme.DrawCentered(g, "No change", Theme.Small,
                        hot ? Theme.Sub : Theme.Dim, tr);

                }
                else
                {
                    // The same wallpaper fallback as the makeover previews, so both pictures show
                    // the same background.
                    string wp = plan.Pick("wallpaper");
                    if (wp == "" || wp == "keep" || wp == "shuffle")
                        wp = "aurora";

                    Bitmap bar = Picture("tb-" + value + "-" + wp + "-" + Theme.Cyan.ToArgb(),
                        tr,
                        delegate(Graphics pg, RectangleF pr)
                        {
                            PaintTaskbarPicture(pg, pr, value, wp);
                        });
                    DrawPicture(g, bar, tr, Canvas.D(10f));

                    if (hot && !sel)
                        using (SolidBrush tint = new SolidBrush(Theme.A(Color.White, 0.06f)))
                            g.FillPath(tint, p);
                }
            }

            if (sel)
            {
                Theme.DrawRound(g, Theme.Cyan, Canvas.D(2.5f),
                    RectangleF.Inflate(tr, Canvas.D(3f), Canvas.D(3f)), Canvas.D(12f));
                Theme.RoundCheck(g, new RectangleF(tr.Right - Canvas.D(26f), tr.Y + Canvas.D(6f),
                        Canvas.D(20f), Canvas.D(20f)), 1f, false);

            }
            else if (hot)
                Theme.DrawRound(g, Theme.A(Theme.Fg, 0.45f), Canvas.D(1.5f), tr, Canvas.D(10f));
            else if (value != "keep")
                Theme.DrawRound(g, Theme.A(Theme.Fg, 0.08f), 1f, tr, Canvas.D(10f));

            // The label lights cyan when selected and goes to the foreground colour on hover.
            Theme.DrawCentered(g, label, Theme.Body,
                sel ? Theme.Cyan : hot ? Theme.Fg : Theme.Sub,
                new RectangleF(tr.X - Canvas.D(10f), tr.Bottom + Canvas.D(7f),
                    tr.Width + Canvas.D(20f), lineH + Canvas.D(2f)), false);

            Theme.Under = save;
        }

        /// <summary>
        /// Draws the lower middle of the wallpaper thumbnail, then the taskbar of the given style
        /// over the bottom 24% of r; if Thumb returns null only the bar is drawn.
        /// </summary>
        private void PaintTaskbarPicture(Graphics g, RectangleF r, string style,
            string wallpaper)
        {
            Image shot = Thumb(wallpaper);
            if (shot != null)
            {
                // The source crop is the thumbnail size divided by 1.7, centred horizontally and
                // aligned to the bottom; a 340x190 thumbnail gives a 200x111.76 crop starting at
                // (70, 78.24), stretched to fill r.
                float sw = shot.Width / 1.7f;
                float sh = shot.Height / 1.7f;
                g.DrawImage(shot, r, new RectangleF((shot.Width - sw) / 2f,
                    shot.Height - sh, sw, sh), GraphicsUnit.Pixel);
            }
            float barH = r.Height * 0.24f;
            DrawTaskbar(g, new RectangleF(r.X, r.Bottom - barH, r.Width, barH), style, r);
        }

        // The foot line: the check options and the Undo button.
        private float LayoutBottom(Graphics g, float x, float y, float w)
        {
            // Row height is the larger of 22 and one text line, plus 12.
            float h = Math.Max(Canvas.D(22f), lineH) + Canvas.D(12f);
            // The Undo button width is its text width plus 44.
            float bw = Theme.Width(g, "Undo an earlier run", Theme.Small) +
                Canvas.D(44f);

            // Each check pill sits 12 px after the one before it.
            float px = x;
            foreach (Opt o in plan.OfKind("check"))
            {
                // When Undo is set, room for the button and a 12 gap is kept free at the right,
                // and each pill shrinks to fit what is left before that room.
                float undoRoom = Undo != null ? bw + Canvas.D(12f) : 0f;
                // A pill's natural width is its title plus 52: 44 for the check and text inset and
                // 8 on the right.
                RectangleF r = new RectangleF(px, y, Math.Min(x + w - undoRoom - px,
                    Theme.Width(g, o.Title, Theme.Body) + Canvas.D(52f)), h);
                px = r.Right + Canvas.D(12f);
                Add(r, delegate(Graphics pg, bool hot)
                {
                    Theme.FillRound(pg, Theme.Card, r, Canvas.D(10f), true, true,
                        true, true);
                    Theme.DrawRound(pg, Theme.Cyan, Canvas.D(1.5f), r, Canvas.D(10f));
                    // The tick reflects plan.Get at paint time and the click toggles the option
                    // through ToggleOption.
                    Theme.Check(pg, new RectangleF(
                        r.X + Canvas.D(13f), r.Y + (r.Height - Canvas.D(22f)) / 2,
                        Canvas.D(22f), Canvas.D(22f)), plan.Get(o.Key), true, hot);
                    Theme.DrawLine(pg, o.Title, Theme.Body,
                        plan.Get(o.Key) ? Theme.Fg : Theme.Off,
                        new RectangleF(r.X + Canvas.D(44f), r.Y,
                            r.Width - Canvas.D(52f), r.Height));
                }, delegate { ToggleOption(o); });
            }
            if (Undo != null)
            {
                // The Undo button is right aligned and 28 tall, centred vertically in the row.
                RectangleF r = new RectangleF(x + w - bw, y +
                    (h - Canvas.D(28f)) / 2,
                    bw, Canvas.D(28f));
                Add(r, delegate(Graphics pg, bool hot)
                {
                    PaintUndoButton(pg, r, hot);
                }, delegate { Undo(); });
            }
            return y + h;
        }

        // The secondary page header: back link, title, description.
        private float LayoutPageHeader(Graphics g, string title, string desc,
            float x, float y, float w)
        {
            // The back link clears Page when clicked.
            AddLink(g, "‹  Back", x - Canvas.D(6f), y, delegate { Page = ""; },
                false);
            // The title starts 36 below the link, and AddText returns the bottom y of each block
            // it adds.
            y += Canvas.D(26f) + Canvas.D(10f);
            y = AddText(g, title, Theme.Big, Theme.Fg, x + Canvas.D(2f), y, w) +
                Canvas.D(6f);
            y = AddText(g, desc, Theme.Body, Theme.Sub, x + Canvas.D(2f), y, w) +
                Canvas.D(16f);
            return y;
        }

        // The remove page: found apps grouped, with ticks to choose.
        private float LayoutRemove(Graphics g, float x, float y, float w)
        {
            // The header comes before index and top are taken, so it sits above the card rather
            // than on it.
            y = LayoutPageHeader(g, "Choose apps to remove",
                "Ticked apps are removed when Clean up runs. Any of them can be " +
                "put back from the Microsoft Store.", x, y, w);

            List<AppEntry> found = plan.FoundApps();
            int index = Items.Count;
            float top = y;
            float pad = Canvas.D(18f);
            // Three app columns when the width is at least 600, two otherwise.
            int cols = w >= Canvas.D(600f) ? 3 : 2;
            float colW = (w - pad * 2) / cols;
            float rowH = Canvas.D(36f);

            y += Canvas.D(4f);
            // Groups in GroupOrder come first, then any others the found apps name, each once;
            // groups with no found app are dropped, so every list below is non-empty. With
            // GroupOrder A, B, C and found groups C and D the order is C, D.
            foreach (string group in plan.GroupOrder.Concat(found.Select(delegate(AppEntry e)
            {
                return e.Group;
            })).Distinct().Where(delegate(string s)
            {
                return found.Any(delegate(AppEntry e)
                {
                    return e.Group == s;
                });
            }).ToList())
            {
                List<AppEntry> list = found.Where(delegate(AppEntry e)
                {
                    return e.Group == group;
                }).ToList();
                string note;
                // TryGetValue leaves note null when the group has no entry.
                plan.GroupNotes.TryGetValue(group, out note);
                float gy = y + Canvas.D(12f);

                float noneW = Theme.Width(g, "None", Theme.Small) + Canvas.D(18f);
                float allW = Theme.Width(g, "All", Theme.Small) + Canvas.D(18f);
                // "None" is right aligned, "All" sits 4 to its left; both start 3 above the group
                // line and are 24 tall.
                RectangleF noneR = new RectangleF(x + w - pad - noneW,
                    gy - Canvas.D(3f), noneW, Canvas.D(24f));
                RectangleF allR = new RectangleF(noneR.X - allW - Canvas.D(4f),
                    gy - Canvas.D(3f), allW, Canvas.D(24f));

                float nameW = Theme.Width(g, group, Theme.Heading);
                Add(new RectangleF(x + pad, gy, w - pad * 2, Canvas.D(20f)),
                    delegate(Graphics pg, bool hot)
                    {
                        PaintAppGroupHeader(pg, group, note, x + pad, gy, nameW, allR);
                    }, null);

                Add(allR, delegate(Graphics pg, bool hot)
                {
                    // The All button shows CardHover while every app of the group is ticked.
                    Theme.FillRound(pg, list.All(delegate(AppEntry e)
                        {
                            return plan.Apps.Contains(e.Pattern);
                        }) ? Theme.CardHover : Theme.Card, allR, Canvas.D(6f), true,
                        true, true, true);
                    Theme.DrawCentered(pg, "All", Theme.Small, Theme.Sub, allR);
                }, delegate
                {
                    // Clicking All clears the group when all its apps are already ticked,
                    // otherwise ticks them all.
                    bool allOn = list.All(delegate(AppEntry e)
                    {
                        return plan.Apps.Contains(e.Pattern);
                    });
                    if (allOn) SelectNoApps(list); else SelectAllApps(list);
                });
                Add(noneR, delegate(Graphics pg, bool hot)
                {
                    Theme.FillRound(pg, Theme.Card, noneR, Canvas.D(6f), true, true,
                        true, true);
                    Theme.DrawCentered(pg, "None", Theme.Small, Theme.Sub, noneR);
                }, delegate
                {
                    SelectNoApps(list);
                });

                // App rows start 30 below the group line.
                y = gy + Canvas.D(30f);

                for (int i = 0; i < list.Count; i++)
                {
                    AppEntry app = list[i];
                    // Apps fill row by row; each cell is 8 narrower and 4 shorter than its slot,
                    // which leaves the gaps between cells.
                    RectangleF cr = new RectangleF(x + pad + (i % cols) * colW,
                        y + (i / cols) * rowH, colW - Canvas.D(8f),
                        rowH - Canvas.D(4f));
                    Add(cr, delegate(Graphics pg, bool hot)
                    {
                        PaintAppRow(pg, app, cr, hot);
                    }, delegate { ToggleApp(app); });
                }
                // The next group starts after count / cols rows, rounded up.
                y += (float)Math.Ceiling((float)list.Count / cols) * rowH;
            }

            // With no found apps the group loop adds nothing and only this message goes on the
            // card.
            if (found.Count == 0)
                y = AddText(g, "Nothing left to remove: this PC is already clean."
                    , Theme.Body, Theme.Sub, x + pad, y + Canvas.D(12f), w -
                    pad * 2) + Canvas.D(6f);

            y += Canvas.D(12f);
            // The card spans from top, below the page header, to 12 past the last row, behind
            // every item added since index.
            CardAt(index, x, top, w, y);
            return y + Canvas.D(24f);
        }
    }
}
