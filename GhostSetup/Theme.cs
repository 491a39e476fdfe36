/*
 * Static drawing toolkit for a Windows Forms UI: it holds the palette, scale-dependent fonts and
 * helpers that paint rounded shapes, text, glows, a star sky, an animated ghost character, line
 * icons and small controls onto a Graphics the caller supplies. Init must run before any font is
 * read, and it sets S, which D and the fonts use to scale design pixels. The GDI text helpers pass
 * colours through Solid, so a translucent colour becomes an opaque blend over Under. Expensive
 * rasters such as the sky backdrop and halos are drawn once into a shared, bounded bitmap cache
 * keyed by their inputs and size, and SetAccent empties that cache when the accent changes.
 * Animated pieces take a time value t and derive their motion from it, so the same t draws the
 * same frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GhostSetup
{
    // ─── Design tokens & drawing primitives ──────────────────────────────

    static class Theme
    {
        /// <summary>
        /// Fixed palette. Hex forces alpha to 255, so each entry is opaque, and translucency is
        /// added where it is used through A, for example A(Fg, 0.05f) for the shimmer wash.
        /// </summary>
        public static readonly Color Bg = Hex(0x0F1116), Bar = Hex(0x14171E), Card = Hex(0x1A1E26),
            CardHover = Hex(0x212632), Line = Hex(0x2A303B), Fg = Hex(0xEEF1F5),
            Sub = Hex(0x9AA3B2), Dim = Hex(0x646D7E),
            Violet = Hex(0x8B7CF6), Warn = Hex(0xF7C872),
            Off = Hex(0x3A4150), Eye = Hex(0x14203A), Mint = Hex(0xB9E9F7),
            Good = Hex(0x7BE0A6), Blush = Hex(0xFF9EC0), SkyTop = Hex(0x1A1F33);
        /// <summary>
        /// Accent colour, left writable because SetAccent replaces it at run time. The toggle
        /// track, checkbox fill, ghost rim and aura read it on every call and pick up a new accent
        /// on the next paint; cached rasters depend on it too, which is why SetAccent empties the
        /// cache.
        /// </summary>
        public static Color Cyan = Hex(0x72E2F7);
        /// <summary>
        /// Backdrop that Solid folds translucent text colours into. It starts as Bg; when text is
        /// drawn over a surface of another colour, set this to that surface first, or a colour like
        /// A(Fg, 0.5f) becomes a blend with the wrong background.
        /// </summary>
        public static Color Under = Bg;

        /// <summary>
        /// Returns false and keeps the cache when the new colour has the same ARGB value. Otherwise
        /// it stores the colour, drops every cached raster so the sky and halos are rebuilt in the
        /// new tint, and returns true to signal that the accent changed.
        /// </summary>
        public static bool SetAccent(Color c)
        {
            // ToArgb compares only the packed channel values. Color's own equality also checks
            // whether the value is a named colour, so a known colour and an identical FromArgb
            // value would count as different.
            if (c.ToArgb() == Cyan.ToArgb()) return false;
            Cyan = c;
            // Clearing forces every cached raster to be drawn again the next time it is requested.
            cache.Clear();
            return true;
        }

        /// <summary>
        /// Parses bare hex digits; null, empty or unparsable text returns fallback.
        /// NumberStyles.HexNumber accepts no leading '#' or '0x', so "#FF8800" falls back while
        /// "FF8800" gives R 255, G 136, B 0. Any alpha byte in eight-digit input is dropped by the
        /// masking in Hex.
        /// </summary>
        public static Color FromHex(string hex, Color fallback)
        {
            int v;
            return !string.IsNullOrEmpty(hex)
                && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out v)
                ? Hex(v) : fallback;
        }
        /// <summary>
        /// Layout scale set by Init. D and the font factory multiply design sizes by it, so 1 uses
        /// sizes as written.
        /// </summary>
        public static float S = 1;

        // Fonts follow the active layout scale so everything stays proportional.
        public static Font Title, Big, Heading, Body, Small, Section, ButtonFont, Tiny;

        /// <summary>
        /// Must run before any font field is read, since those fields stay null until then. Calling
        /// it again rebuilds every font at the new scale.
        /// </summary>
        public static void Init(float scale)
        {
            S = scale;
            Title = F("Segoe UI Semibold", 19);
            Big = F("Segoe UI Semibold", 15);
            Heading = F("Segoe UI Semibold", 11);
            Body = F("Segoe UI", 9.5f);
            Small = F("Segoe UI", 8.5f);
            Tiny = F("Segoe UI", 7.5f);
            Section = F("Segoe UI Semibold", 8.5f);
            ButtonFont = F("Segoe UI Semibold", 10.5f);
        }

        /// <summary>
        /// Converts a point size to pixels at 96 per inch, then scales it by S. Building the font
        /// in GraphicsUnit.Pixel keeps its size independent of the DPI of the Graphics it is drawn
        /// on. Example: Body at 9.5 pt with S = 1.5 gives 9.5 × 96 / 72 × 1.5 = 19 px.
        /// </summary>
        static Font F(string family, float points) { return new Font(family, points * 96f / 72f * S, GraphicsUnit.Pixel); }
        /// <summary>
        /// Scales a design-pixel length by S, so D(4) at S = 1.25 is 5. Most margins, radii and
        /// stroke widths here pass through it.
        /// </summary>
        public static float D(float px) { return px * S; }

        /// <summary>
        /// Unpacks 0xRRGGBB into its channels and forces full opacity; bits above the low 24 are
        /// masked away. Example: Hex(0x102030) gives R 16, G 32, B 48.
        /// </summary>
        public static Color Hex(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }
        /// <summary>
        /// Scales the colour's existing alpha rather than replacing it, so nested calls multiply.
        /// An opaque colour with alpha 0.4 gives 102, and A(A(c, 0.5f), 0.5f) on an opaque colour
        /// gives (int)(0.5 × 127) = 63.
        /// </summary>
        public static Color A(Color c, float alpha)
        {
            // Clamp keeps factors above 1 or below 0 from producing an out-of-range alpha, which
            // Color.FromArgb rejects with an exception.
            return Color.FromArgb(Clamp((int)(alpha * c.A), 0, 255), c.R, c.G, c.B);
        }
        /// <summary>
        /// Linear blend of all four channels: t = 0 gives a and t = 1 gives b. Each channel is
        /// truncated, so Mix(black, white, 0.5f) yields 127, not 128.
        /// </summary>
        public static Color Mix(Color a, Color b, float t)
        {
            // Clamping t keeps every channel inside 0..255, so callers can pass raw animation
            // values without checking their range.
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
        /// <summary>
        /// Bounds are inclusive: Clamp(300, 0, 255) is 255 and Clamp(-4, 0, 255) is 0.
        /// </summary>
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Quality settings for antialiased shapes, smooth image scaling and ClearType text. Cached
        /// applies them to each new raster before its drawing callback runs.
        /// </summary>
        public static void Smooth(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        }

        // Rounded rect; per-corner control so joined shapes stay seamless.
        public static GraphicsPath Round(RectangleF r, float rad,
            bool tl = true, bool tr = true, bool br = true, bool bl = true)
        {
            // Corner diameter is twice the radius but never more than the shorter side, so an
            // oversized radius turns into full semicircular ends. Example: a 100 × 20 rect with
            // rad 16 gives d = min(32, 20) = 20, a pill shape.
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(rad * 2, Math.Min(r.Width, r.Height));
            // A zero radius or an empty rect falls back to a plain rectangle instead of adding
            // zero-sized arcs.
            if (d <= 0) { p.AddRectangle(r); return p; }
            // Corners are added clockwise from the top-left, and GraphicsPath joins each segment
            // to the next with a straight edge. A square corner adds a zero-length line at the
            // exact corner point, so the edges run straight into it and a shape flat on one side
            // can butt against a neighbour without a gap.
            if (tl) p.AddArc(r.X, r.Y, d, d, 180, 90); else p.AddLine(r.X, r.Y, r.X, r.Y);
            if (tr) p.AddArc(r.Right - d, r.Y, d, d, 270, 90); else p.AddLine(r.Right, r.Y, r.Right, r.Y);
            if (br) p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); else p.AddLine(r.Right, r.Bottom, r.Right, r.Bottom);
            if (bl) p.AddArc(r.X, r.Bottom - d, d, d, 90, 90); else p.AddLine(r.X, r.Bottom, r.X, r.Bottom);
            // CloseFigure supplies the left edge, from the bottom-left corner back to the start.
            p.CloseFigure();
            return p;
        }

        public static void FillRound(Graphics g, Color c, RectangleF r, float rad,
            bool tl = true, bool tr = true, bool br = true, bool bl = true)
        {
            // Builds the path with the same per-corner flags and disposes both path and brush
            // after filling.
            using (GraphicsPath p = Round(r, rad, tl, tr, br, bl))
            using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p);
        }

        public static void DrawRound(Graphics g, Color c, float width, RectangleF r, float rad)
        {
            // All four corners are rounded here. The pen is centred on the outline, so half of
            // width falls outside r.
            using (GraphicsPath p = Round(r, rad)) using (Pen pen = new Pen(c, width)) g.DrawPath(pen, p);
        }

        // an X in the middle third of r, so it sits inside a round button
        public static void DrawCross(Graphics g, RectangleF r, Color c, float width)
        {
            // Inflating by −32% on each side keeps the central 36% of the box, so a 30 px button
            // gets a cross about 10.8 px across.
            r = RectangleF.Inflate(r, -r.Width * 0.32f, -r.Height * 0.32f);
            using (Pen pen = new Pen(c, width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, r.X, r.Y, r.Right, r.Bottom);
                g.DrawLine(pen, r.Right, r.Y, r.X, r.Bottom);
            }
        }

        // cached rasters keyed by the inputs that fully determine them
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        // LCD subpixel text composites against a known backdrop rather than
        // compositing glyph edges correctly over translucent paint. Text always
        // resolves to an OPAQUE colour: an alpha below 255 is folded into
        // straight RGB over the active theme's Under, then drawn solid.
        static Color Solid(Color c)
        {
            // An opaque colour comes back unchanged. At alpha 0 the result is exactly Under, and
            // at alpha 128 it lies about halfway between Under and the colour's RGB. The blend is
            // taken each time a string is drawn, so changing Under affects only text drawn later.
            return c.A == 255 ? c : Mix(Under, Color.FromArgb(255, c.R, c.G, c.B), c.A / 255f);
        }

        // flags shared by the GDI (TextRenderer) text helpers
        const TextFormatFlags Base = TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping
            | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding;

        /// <summary>
        /// TextRenderer takes integer coordinates, so the position is rounded to the nearest pixel.
        /// The Base flags keep the Graphics clip and translation in force, but they do not carry
        /// rotation or scaling.
        /// </summary>
        public static void DrawText(Graphics g, string s, Font f, Color c, float x, float y)
        {
            TextRenderer.DrawText(g, s ?? "", f, new Point((int)Math.Round(x), (int)Math.Round(y)), Solid(c), Base);
        }
        public static void DrawText(Graphics g, string s, Font f, Color c, RectangleF r)
        {
            // Word-wrapped text inside r. The width is rounded up and the height gets D(4) extra,
            // so a last line whose glyphs reach a little below the rect is not clipped.
            Rectangle box = new Rectangle((int)Math.Round(r.X), (int)Math.Round(r.Y),
                (int)Math.Ceiling(r.Width), (int)Math.Ceiling(r.Height + D(4)));
            TextRenderer.DrawText(g, s ?? "", f, box, Solid(c),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping
                | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding);
        }
        // single line with end ellipsis; width is floored and height is not
        // padded so the ellipsis lands inside the rect
        public static void DrawLine(Graphics g, string s, Font f, Color c, RectangleF r)
        {
            // Example: a 100.7 px wide rect becomes a 100 px box, so the ellipsis is placed within
            // the visible width rather than in the fractional pixel beyond it.
            Rectangle box = new Rectangle((int)Math.Round(r.X), (int)Math.Round(r.Y),
                (int)Math.Floor(r.Width), (int)Math.Ceiling(r.Height));
            TextRenderer.DrawText(g, s ?? "", f, box, Solid(c),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding);
        }
        // onLight draws through GDI+ with grayscale antialiasing instead of
        // GDI, so the text blends with whatever is already painted beneath it
        public static void DrawCentered(Graphics g, string s, Font f, Color c, RectangleF r, bool onLight = false)
        {
            // Default path: GDI text with ClearType, centred both ways in the rounded rect, with
            // the colour made opaque through Solid.
            if (!onLight) { TextRenderer.DrawText(g, s ?? "", f, Rectangle.Round(r), Solid(c),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping
                | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding); return; }
            // The Graphics belongs to the caller, so its text hint is saved here and restored
            // after drawing.
            var mode = g.TextRenderingHint;
            // Grayscale antialiasing blends glyph edges with the pixels already underneath, so
            // this branch uses c as given, alpha included, with no fold into Under.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The layout rect is moved down by D(0.5), and NoWrap keeps the text on one line,
            // centred in both directions.
            using (SolidBrush b = new SolidBrush(c))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(s ?? "", f, b, new RectangleF(r.X, r.Y + D(0.5f), r.Width, r.Height), sf);
            g.TextRenderingHint = mode;
        }
        // horizontally centred, word-wrapped; height is padded so the last
        // line never clips
        public static void DrawTextCentered(Graphics g, string s, Font f, Color c, RectangleF r)
        {
            // Same box padding and flags as the wrapping DrawText apart from HorizontalCenter, so
            // both produce the same line breaks.
            Rectangle box = new Rectangle((int)Math.Round(r.X), (int)Math.Round(r.Y),
                (int)Math.Ceiling(r.Width), (int)Math.Ceiling(r.Height + D(4)));
            TextRenderer.DrawText(g, s ?? "", f, box, Solid(c),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak
                | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Returns the wrapped height for the given width, using the same flags as the wrapping
        /// DrawText, so a caller can size a rect that DrawText then fills. The drawn box adds D(4)
        /// on top of this height. Null or empty text measures 0 without calling TextRenderer.
        /// </summary>
        public static float Measure(Graphics g, string s, Font f, float width)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // An int.MaxValue height leaves the height unbounded, so only the width forces line
            // breaks.
            return TextRenderer.MeasureText(g, s, f, new Size((int)Math.Ceiling(width), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping
                | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding).Height;
        }
        /// <summary>
        /// Single-line width with no wrapping; both proposed dimensions are unbounded.
        /// </summary>
        public static float Width(Graphics g, string s, Font f)
        {
            return TextRenderer.MeasureText(g, s ?? "", f, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping
                | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding).Width;
        }

        // centre color → transparent
        public static void Glow(Graphics g, float cx, float cy, float radius, Color c, float alpha)
        {
            // Radii under one pixel and alpha at or below zero are skipped before any GDI+ object
            // is created.
            if (radius < 1 || alpha <= 0) return;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(cx - radius, cy - radius, radius * 2, radius * 2);
                using (PathGradientBrush b = new PathGradientBrush(path))
                {
                    // The centre gets alpha times c's own alpha and the rim is fully transparent,
                    // so the halo fades to nothing at the circle's edge.
                    b.CenterColor = A(c, alpha);
                    b.SurroundColors = new[] { A(c, 0) };
                    // hold the centre tone through the middle rather than a
                    // straight cone: the halo stops reading as a disc edge
                    Blend bl = new Blend(3);
                    // For a PathGradientBrush, position 0 is the outline and 1 is the centre, and
                    // each factor is the share of the centre colour. That gives transparent at the
                    // edge, 35% of the centre tone 55% of the way in, and full strength only at
                    // the centre.
                    bl.Factors = new[] { 0f, 0.35f, 1f };
                    bl.Positions = new[] { 0f, 0.55f, 1f };
                    b.Blend = bl;
                    g.FillPath(b, path);
                }
            }
        }

        public static void Oval(Graphics g, RectangleF r, Color c, float alpha)
        {
            // Same guards as Glow. With no Blend, the fade runs straight from the centre to the
            // ellipse outline. The ellipse can have any proportions, which GhostShadow and the
            // ghost's blush use for flat soft spots.
            if (r.Width < 1 || r.Height < 1 || alpha <= 0) return;
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(r);
                using (PathGradientBrush b = new PathGradientBrush(p))
                {
                    b.CenterColor = A(c, alpha); b.SurroundColors = new[] { A(c, 0) };
                    g.FillPath(b, p);
                }
            }
        }

        // Renders a raster once per key and size, then reuses the bitmap.
        static Bitmap Cached(string key, int w, int h, Action<Graphics> draw)
        {
            // The key joins the caller's name with the pixel size, so a resize gets its own entry
            // instead of a stretched bitmap. Callers must fold every other input, such as colour
            // or alpha, into key themselves, as Sky and GlowFast do.
            string k = key + "@" + w + "x" + h;
            Bitmap b;
            // A hit returns the same Bitmap instance each time; it is shared and stays owned by
            // the cache.
            if (cache.TryGetValue(k, out b)) return b;
            // premultiplied ARGB for fast compositing
            b = new Bitmap(Math.Max(1, w), Math.Max(1, h), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Smooth is applied before the callback so the raster is antialiased, and the Graphics
            // is disposed before the bitmap is stored or returned.
            using (Graphics g = Graphics.FromImage(b)) { Smooth(g); draw(g); }
            // Every caller draws the bitmap it gets at once, so the dropped ones can be disposed.
            if (cache.Count > 40)   // bounded: start over past 40 entries
            {
                // Eviction runs before the new entry is inserted, so the freshly drawn bitmap
                // survives and the cache restarts with one entry. The count can reach 41 before
                // the next reset.
                foreach (Bitmap old in cache.Values) old.Dispose();
                cache.Clear();
            }
            cache[k] = b;
            return b;
        }

        public static void Blit(Graphics g, Bitmap bmp, float x, float y)
        {
            // pixel-aligned copy at native size; the previous interpolation
            // mode is restored afterwards
            var saved = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Rounding the position and passing the size explicitly gives a 1:1 copy.
            // DrawImage(image, x, y) without a size would scale by the bitmap's stored resolution.
            g.DrawImage(bmp, (float)Math.Round(x), (float)Math.Round(y), bmp.Width, bmp.Height);
            g.InterpolationMode = saved;
        }

        // static backdrop: vertical gradient + violet/cyan washes, fading
        // into Bg towards the bottom
        public static void SkyBackground(Graphics g, int w, int h)
        {
            // The brush rect overhangs the fill by a pixel at each end, so the first and last rows
            // get the end colours rather than the brush's wrapped tiling.
            using (LinearGradientBrush b = new LinearGradientBrush(
                new RectangleF(0, -1, w, h + 2), SkyTop, Bg, 90f))
                g.FillRectangle(b, 0, 0, w, h);
            // two soft colour washes
            Glow(g, w * 0.85f, h * 0.05f, D(320), Violet, 0.16f);
            // Wash radii go through D, so they grow with the layout scale, while their centres
            // follow the canvas size. The lower wash uses the accent, which is why Sky keys its
            // cache by Cyan.
            Glow(g, w * 0.12f, h * 0.85f, D(260), Cyan, 0.07f);
            // The fade covers the lower 45% of the height plus one pixel, from transparent Bg to
            // solid Bg. For h = 400 it starts at y = 220 and is 181 px tall.
            RectangleF r = new RectangleF(0, h * 0.55f, w, h * 0.45f + 1);
            using (LinearGradientBrush b = new LinearGradientBrush(
                new RectangleF(0, r.Y - 1, w, r.Height + 2), A(Bg, 0), Bg, 90f))
                g.FillRectangle(b, r);
        }

        // sky for the ghost: cached backdrop (per accent colour) plus twinkling stars
        public static void Sky(Graphics g, RectangleF r, float t)
        {
            // Fractional sizes are rounded up so the bitmap covers the whole rect.
            int w = (int)Math.Ceiling(r.Width), h = (int)Math.Ceiling(r.Height);
            // Only the static backdrop is cached. The stars change with t and are drawn fresh on
            // every call.
            Bitmap bmp = Cached("sky" + Cyan.ToArgb(), w, h, g2 => SkyBackground(g2, w, h));
            Blit(g, bmp, r.X, r.Y);
            // An empty avoid rect contains no point, so no star is skipped.
            Stars(g, r, t, RectangleF.Empty);
        }

        // Twinkling star field for the ghost canvas — deterministic from a
        // fixed seed and fading out towards the lower sky.
        public static void Stars(Graphics g, RectangleF r, float t, RectangleF avoid)
        {
            // The star table is built on first use and shared by every caller. The fixed seed 11
            // gives the same 70 positions, phases and sizes on every run. Coordinates are stored
            // normalised to 0..1 and mapped onto r on each call, so one table serves canvases of
            // any size.
            if (stars == null)
            {
                Random rnd = new Random(11);
                stars = new PointF[70];
                starPhase = new float[stars.Length];
                starSize = new float[stars.Length];
                for (int i = 0; i < stars.Length; i++)
                {
                    // Raising the random Y to the power 1.4 pulls stars toward the top; 0.5
                    // becomes about 0.38.
                    stars[i] = new PointF((float)rnd.NextDouble(), (float)Math.Pow(rnd.NextDouble(), 1.4));
                    // Independent phases keep the stars from pulsing in step.
                    starPhase[i] = (float)(rnd.NextDouble() * Math.PI * 2);
                    // Star diameters range from 0.8 to 2.3 design pixels before D scales them.
                    starSize[i] = 0.8f + (float)rnd.NextDouble() * 1.5f;
                }
            }
            for (int i = 0; i < stars.Length; i++)
            {
                // Stars occupy the top 90% of r.
                float ny = stars[i].Y * 0.9f;
                // Stars are at full brightness in the upper half, then fade linearly to zero at ny
                // = 0.9: ny = 0.7 gives 1 − 0.2 / 0.4 = 0.5.
                float fade = ny < 0.5f ? 1 : Math.Max(0, 1 - (ny - 0.5f) / 0.4f);
                // Brightness swings between 0.16 and 0.76 on a sine whose speed, picked by i % 5,
                // ranges from 0.8 to 1.8 radians per unit of t. It then dims with depth by 1 − 0.6
                // × ny and by the fade. Example: a star at ny = 0.2 at its peak gives 0.76 × 0.88
                // ≈ 0.67.
                float tw = (0.16f + 0.6f * (0.5f + 0.5f * (float)Math.Sin(
                    t * (0.8f + (i % 5) * 0.25f) + starPhase[i]))) * (1f - ny * 0.6f) * fade;
                // Stars at 0.02 or below are skipped instead of drawn nearly invisible. Where fade
                // is 0, this drops the whole lowest band.
                if (tw <= 0.02f) continue;
                float sx = r.X + stars[i].X * r.Width, sy = r.Y + ny * r.Height;
                // A star whose centre lies inside avoid is left out entirely.
                if (avoid.Contains(sx, sy)) continue;
                float s = D(starSize[i]);
                // Every eleventh star (indices 0, 11 … 66, seven in all) becomes a four-point
                // sparkle in Mint, 2.6 times its dot size. The rest are plain Fg dots.
                if (i % 11 == 0)
                    Sparkle(g, sx, sy, s * 2.6f, Mint, tw);
                else using (SolidBrush b = new SolidBrush(A(Fg, tw)))
                        g.FillEllipse(b, sx - s / 2, sy - s / 2, s, s);
            }
        }

        /// <summary>
        /// Parallel tables indexed together: normalised position here, phase and size below. All
        /// three stay null until the first Stars call fills them.
        /// </summary>
        static PointF[] stars;
        static float[] starPhase, starSize;

        // cached halo bitmap, blitted centred on (cx, cy)
        public static void GlowFast(Graphics g, float cx, float cy, float radius, Color c, float alpha)
        {
            // The bitmap is the halo's bounding square, with the diameter rounded up. Its key
            // holds colour, alpha to three decimals and size, so each distinct rounded alpha or
            // radius takes a separate slot in the shared cache.
            int d = (int)Math.Ceiling(radius * 2);
            Bitmap bmp = Cached("glow" + c.ToArgb() + "/" + alpha.ToString("0.000"), d, d,
                g2 => Glow(g2, d / 2f, d / 2f, radius, c, alpha));
            // Offsetting by half the diameter centres the halo on (cx, cy), since Glow drew it at
            // the bitmap's centre.
            Blit(g, bmp, cx - d / 2f, cy - d / 2f);
        }

        // ─── Ghost geometry ─────────────────────────────────────────────

        // dome on top, a little overhang at the sides/base, then the wavy
        // hem. One closed figure — fill as a unit.
        // t drives a gentle breathe so the hem rolls instead of sitting still.
        public static GraphicsPath GhostPath(float cx, float cy, float r, float t = 0)
        {
            // The hem baseline sits 1.12 r below the centre; the top of the dome is r above it.
            float hemY = cy + r * 1.12f;
            GraphicsPath p = new GraphicsPath();
            // Upper semicircle, starting at the left edge and sweeping over the top to the right.
            p.AddArc(cx - r, cy - r, 2 * r, 2 * r, 180, 180);
            // The right flank flares from the dome's edge out to cx + 1.12 r. Its end gets Wave(t,
            // 0), the same offset as the first hem point, so the flank and the hem meet exactly.
            p.AddBezier(cx + r, cy, cx + r * 1.01f, cy + r * 0.45f, cx + r * 1.08f, hemY - r * 0.3f, cx + r * 1.12f, hemY + Wave(t, 0) * r);
            // An odd count puts apexes (even indices) at both ends and one at each of indices 2
            // and 4, with troughs at 1, 3 and 5.
            const int N = 7;
            PointF[] pts = new PointF[N];
            for (int i = 0; i < N; i++)
            {
                // Hem points run right to left in steps of 2.24 / 6 ≈ 0.373 r: i = 0 is at +1.12
                // r, i = 3 at the centre line and i = 6 at −1.12 r.
                float fx = 1.12f - i * (2.24f / (N - 1));
                bool apex = i % 2 == 0, end = i == 0 || i == N - 1;
                // End points get no sideways sway so they stay on the flank curves; inner points
                // drift by up to 0.035 r.
                float wx = end ? 0 : (float)Math.Sin(t * 2.1f + i * 0.8f) * 0.035f;
                // Apexes hang at the hem line with the full wave. Troughs sit 0.2 r higher with
                // half the wave, which forms the scallops.
                float wy = apex ? hemY + Wave(t, i) * r : hemY - r * 0.2f + Wave(t, i) * r * 0.5f;
                pts[i] = new PointF(cx + (fx + wx) * r, wy);
            }
            // Cardinal spline through the seven points; a tension of 0.55 rounds the scallops.
            p.AddCurve(pts, 0.55f);
            // The left flank mirrors the right. It runs from the last hem point back up to the
            // dome's start at (cx − r, cy), so CloseFigure has no gap to bridge.
            p.AddBezier(pts[N - 1].X, pts[N - 1].Y, cx - r * 1.08f, hemY - r * 0.3f, cx - r * 1.01f, cy + r * 0.45f, cx - r, cy);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Vertical wobble of ±0.045 r. The 1.25-radian step per index offsets each point's phase,
        /// so the ripple travels along the hem.
        /// </summary>
        static float Wave(float t, int i) { return (float)Math.Sin(t * 3.1f + i * 1.25f) * 0.045f; }

        // grounded shadow — soft arc on the floor, shrinking as the ghost lifts
        public static void GhostShadow(Graphics g, float cx, float floorY, float r, float lift)
        {
            // lift is expected in 0..1 but is not clamped. Across that range the width shrinks
            // from 1.5 r to 1.25 r and the opacity from 0.55 to 0.35. At lift 2.75 or more the
            // opacity reaches zero and Oval draws nothing.
            float sw = r * (1.50f - 0.25f * lift), sh = r * 0.26f;
            Oval(g, new RectangleF(cx - sw, floorY - sh, sw * 2, sh * 2), Hex(0x05070B), 0.55f - 0.2f * lift);
        }

        // Ghost at (cx,cy) radius r. tiltDeg rotates body + face together.
        // glow adds a soft accent-coloured aura for emphasis states.
        public static void Ghost(Graphics g, float cx, float cy, float r, float alpha, float tiltDeg, Mood mood, bool glow, float look = 0.1f, float t = 0, bool detail = true)
        {
            // The aura is drawn before the tilt transform, centred 0.3 r below the body centre
            // with radius 2.8 r, and it fades with alpha; it comes from the shared cache.
            if (glow) GlowFast(g, cx, cy + r * 0.3f, r * 2.8f, Cyan, 0.30f * alpha);

            // Later steps rotate and clip the Graphics. This state is restored at the very end, so
            // the caller's transform and clip come back unchanged.
            GraphicsState saved = g.Save();
            // Rotates about the ghost's centre rather than the origin.
            g.TranslateTransform(cx, cy); g.RotateTransform(tiltDeg); g.TranslateTransform(-cx, -cy);

            // Light and shaded body tones, both scaled by the overall alpha; the arms and the body
            // share them.
            Color hi = A(Hex(0xF8FCFE), alpha), lo = A(Hex(0xCBE0EC), alpha);

            // arms first so the body overlaps their top
            for (int s = -1; s <= 1; s += 2)
            {
                // Arm raise by mood: Worried is −0.25. Happy waves between 0.35 and 0.75 at 7
                // radians per unit of t, with the two arms out of phase. Any other mood sways
                // gently within ±0.08.
                float raise = mood == Mood.Worried ? -0.25f : (mood == Mood.Happy ? 0.55f + 0.2f * (float)Math.Sin(t * 7 + (s > 0 ? 0 : 1.6f)) : 0.08f * (float)Math.Sin(t * 2 + s));
                GraphicsState armSave = g.Save();
                // Each arm pivots at a shoulder 0.98 r out to the side and 0.42 r below the
                // centre.
                g.TranslateTransform(cx + s * r * 0.98f, cy + r * 0.42f);
                // The angle is s × (20 − 70 × raise), mirrored per side: raise 0 gives 20°, Happy
                // at 0.55 gives −18.5° and Worried gives 37.5°.
                g.RotateTransform(s * (20 - raise * 70));
                // The ellipse is offset outward from the pivot, from −0.1 r to 0.3 r on the right
                // and from −0.3 r to 0.1 r on the left. Each arm's transform is undone before the
                // next arm is drawn.
                using (LinearGradientBrush b = new LinearGradientBrush(
                    new RectangleF(-r * 0.2f, -r * 0.2f, r * 0.4f, r * 0.4f), hi, lo, 90f))
                    g.FillEllipse(b, s > 0 ? -r * 0.1f : -r * 0.3f, -r * 0.12f, r * 0.4f, r * 0.24f);
                g.Restore(armSave);
            }

            // body — vertical gradient (light top → soft bottom)
            using (GraphicsPath body = GhostPath(cx, cy, r, t))
            {
                // The gradient rect starts a pixel above the dome and is 2.4 r tall, reaching past
                // the hem at about 1.12 r below the centre, so the whole body falls inside one
                // light-to-shade ramp.
                using (LinearGradientBrush b = new LinearGradientBrush(
                    new RectangleF(cx - r, cy - r - 1, 2 * r, r * 2.4f), hi, lo, 90f))
                    g.FillPath(b, body);

                // soft tint towards the edges, clear around a top-left centre
                using (PathGradientBrush sp = new PathGradientBrush(body))
                {
                    // The focus sits up and left of the middle, which leaves that area clear while
                    // the edges pick up the tint.
                    sp.CenterPoint = new PointF(cx - r * 0.25f, cy - r * 0.3f);
                    sp.CenterColor = A(Color.White, 0f);
                    sp.SurroundColors = new[] { A(Hex(0x8FB7CC), 0.4f * alpha) };
                    Blend bl = new Blend(3);
                    // The outline is position 0: full tint there, 75% tint 35% of the way in, and
                    // fully clear only at the focus.
                    bl.Factors = new[] { 0f, 0.25f, 1f }; bl.Positions = new[] { 0f, 0.35f, 1f };
                    sp.Blend = bl;
                    g.FillPath(sp, body);
                }

                // detail controls the rim, shine, blush, second eye highlight and mouth; the eyes
                // are drawn either way.
                if (detail)
                {
                    // rim shading: the body minus a slightly offset inner copy
                    using (GraphicsPath inner = GhostPath(cx - r * 0.09f, cy - r * 0.04f, r * 0.99f, t))
                    {
                        // The inner copy is shifted left and up and scaled to 0.99, so subtracting
                        // it from the body leaves a crescent mostly along the right and lower
                        // edges. That crescent is filled with the accent at 0.45 of alpha.
                        using (Region shade = new Region(body))
                        {
                            shade.Exclude(inner);
                            using (SolidBrush edge = new SolidBrush(A(Cyan, 0.45f * alpha)))
                                g.FillRegion(edge, shade);
                        }
                    }
                }
            }

            if (detail)
            {
                // glance shine + highlight
                GraphicsState s2 = g.Save();
                // The shine is an ellipse up and to the left, rotated −38° inside its own saved
                // state; the body-wide tilt is resumed afterwards.
                g.TranslateTransform(cx - r * 0.48f, cy - r * 0.55f); g.RotateTransform(-38);
                Oval(g, new RectangleF(-r * 0.24f, -r * 0.12f, r * 0.48f, r * 0.24f), Color.White, 0.9f * alpha);
                g.Restore(s2);
                // A small highlight dot 0.08 r across, near the top of the dome.
                using (SolidBrush h = new SolidBrush(A(Color.White, 0.8f * alpha)))
                    g.FillEllipse(h, cx - r * 0.2f, cy - r * 0.84f, r * 0.08f, r * 0.08f);
            }

            // ── face ──
            float fx = cx + look * r, fy = cy + r * 0.02f;   // face riding high on the dome

            // blush
            if (detail)
            {
                // Blush strength by mood: 0.75 for Happy, 0.3 for Worried and 0.5 otherwise. The
                // face centre fx is offset by look × r, so look moves cheeks, eyes and mouth
                // sideways together; the default 0.1 moves them slightly right.
                float blushAlpha = mood == Mood.Happy ? 0.75f : (mood == Mood.Worried ? 0.3f : 0.5f);
                // Cheeks sit 0.5 r to either side of the face centre and start 0.2 r below it.
                for (int s = -1; s <= 1; s += 2)
                    Oval(g, new RectangleF(fx + s * r * 0.5f - r * 0.15f, fy + r * 0.2f, r * 0.30f, r * 0.17f), Blush, blushAlpha * alpha);
            }

            // eyes
            for (int s = -1; s <= 1; s += 2)
            {
                // Eyes sit 0.3 r to either side of the face centre.
                float ex = fx + s * r * 0.30f;
                // GDI+ angles run clockwise from the right. Happy eyes are arcs from 200° to 340°
                // across the top of their circle, forming raised crescents. Blink uses the lower
                // span from 20° to 160°.
                if (mood == Mood.Happy)
                    using (Pen p = new Pen(A(Eye, alpha), r * 0.09f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(p, ex - r * 0.12f, fy - r * 0.08f, r * 0.24f, r * 0.24f, 200, 140);
                else if (mood == Mood.Blink)
                    using (Pen p = new Pen(A(Eye, alpha), r * 0.08f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(p, ex - r * 0.12f, fy - r * 0.1f, r * 0.24f, r * 0.16f, 20, 140);
                else
                {   // round eyes carry the look
                    // Round eyes are 0.25 r wide and 0.36 r tall, or 0.30 r tall when Worried.
                    float ew = r * 0.25f, eh = r * (mood == Mood.Worried ? 0.30f : 0.36f);
                    RectangleF eyeR = new RectangleF(ex - ew / 2, fy - eh / 2, ew, eh);
                    // Vertical gradient from Eye at the top to a second tone at the bottom, with
                    // the same one-pixel overhang on the brush rect as elsewhere.
                    using (LinearGradientBrush ge = new LinearGradientBrush(
                        new RectangleF(eyeR.X, eyeR.Y - 1, eyeR.Width, eyeR.Height + 2),
                        A(Eye, alpha), A(Hex(0x2C4474), alpha), 90f))
                        g.FillEllipse(ge, eyeR);
                    using (SolidBrush h = new SolidBrush(A(Color.White, 0.95f * alpha)))
                    {
                        float hd = r * 0.1f;
                        // The main catch-light sits in the upper right of the eye. A half-size
                        // second one sits lower left, drawn only with detail.
                        g.FillEllipse(h, eyeR.X + ew * 0.5f, eyeR.Y + eh * 0.14f, hd, hd);
                        if (detail) g.FillEllipse(h, eyeR.X + ew * 0.18f, eyeR.Y + eh * 0.62f, hd * 0.5f, hd * 0.5f);
                    }
                    if (mood == Mood.Worried)
                    {
                        // Each worried eye gets a short slanted brow above it, mirrored by s.
                        using (Pen p = new Pen(A(Eye, alpha), r * 0.055f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawLine(p, ex - s * r * 0.14f, fy - r * 0.3f, ex + s * r * 0.08f, fy - r * 0.38f);
                    }
                }
            }

            // mouth
            if (detail)
            {
            // The mouth sits 0.3 r below the face centre.
            float mouthY = fy + r * 0.3f;
            if (mood == Mood.Happy)
            {
                using (GraphicsPath m = new GraphicsPath())
                {
                    // The lower half of an ellipse, closed along its top, forms an open smile
                    // filled with Eye.
                    m.AddArc(fx - r * 0.13f, mouthY - r * 0.1f, r * 0.26f, r * 0.24f, 0, 180); m.CloseFigure();
                    using (SolidBrush b = new SolidBrush(A(Eye, alpha))) g.FillPath(b, m);
                    GraphicsState sc = g.Save();
                    // Clipping to the mouth keeps the tongue oval inside it; restoring the state
                    // removes the clip again.
                    g.SetClip(m, CombineMode.Intersect);
                    using (SolidBrush tongue = new SolidBrush(A(Hex(0xF27BA0), alpha)))
                        g.FillEllipse(tongue, fx - r * 0.08f, mouthY + r * 0.04f, r * 0.16f, r * 0.14f);
                    g.Restore(sc);
                }
            }
            else if (mood == Mood.Worried)
            {
                // Worried mouth: a small filled oval.
                using (SolidBrush b = new SolidBrush(A(Eye, alpha))) g.FillEllipse(b, fx - r * 0.05f, mouthY - r * 0.02f, r * 0.10f, r * 0.12f);
            }
            else
            {
                // Every other mood gets a thin smile arc over the lower span.
                using (Pen p = new Pen(A(Eye, alpha), r * 0.055f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(p, fx - r * 0.09f, mouthY - r * 0.07f, r * 0.18f, r * 0.12f, 20, 140);
            }
            }   // detail

            // Restores the transform and clip saved before the tilt.
            g.Restore(saved);
        }

        // four-point star sparkle at (x,y) with size s
        public static void Sparkle(Graphics g, float x, float y, float s, Color c, float alpha)
        {
            // Skipped when size or alpha is zero or below.
            if (alpha <= 0 || s <= 0) return;
            using (GraphicsPath p = new GraphicsPath())
            {
                // pinched curves between the points
                PointF[] q = { new PointF(x, y - s), new PointF(x + s, y), new PointF(x, y + s), new PointF(x - s, y) };
                // Four tips at distance s above, right, below and left. Each side is a Bézier
                // whose control points lie two thirds of the way from its tips toward the centre,
                // which pinches the sides inward. With s = 9, the top tip's control point is 3 px
                // above the centre.
                for (int i = 0; i < 4; i++)
                {
                    PointF a = q[i], b = q[(i + 1) % 4];
                    p.AddBezier(a, new PointF(a.X + (x - a.X) * 2f / 3, a.Y + (y - a.Y) * 2f / 3),
                                  new PointF(b.X + (x - b.X) * 2f / 3, b.Y + (y - b.Y) * 2f / 3), b);
                }
                p.CloseFigure();
                using (SolidBrush b = new SolidBrush(A(c, alpha))) g.FillPath(b, p);
            }
        }

        // ─── Line icons (rounded strokes, one brush color) ──────────────

        static Pen IconPen(Color c, float s)
        {
            // Stroke width is 8.5% of the icon size with a 1.2 px floor: 24 px gives 2.04 and 12
            // px gives 1.2.
            return new Pen(c, Math.Max(1.2f, s * 0.085f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        }

        public static void DrawIcon(Graphics g, string name, RectangleF r, Color c)
        {
            // Icon coordinates are fractions of r.Width on both axes, so the icons assume a square
            // r; only cy uses the height. A name that matches no case draws nothing.
            float s = r.Width;
            float cx = r.X + s / 2, cy = r.Y + r.Height / 2;
            // P maps unit coordinates (u, v) to pixels inside r; P(0.5f, 0.5f) is the centre of a
            // square r.
            Func<float, float, PointF> P = (u, v) => new PointF(r.X + u * s, r.Y + v * s);
            switch (name)
            {
                case "clean":  // sparkles
                    Sparkle(g, cx - s * 0.1f, cy + s * 0.06f, s * 0.32f, c, 1f);
                    Sparkle(g, cx + s * 0.25f, cy - s * 0.22f, s * 0.15f, c, 1f);
                    Sparkle(g, cx + s * 0.24f, cy + s * 0.28f, s * 0.09f, c, 0.9f);
                    break;
                case "games":  // lightning
                    {
                        // Six x, y pairs form the lightning polygon, the same list as the "bolt"
                        // case.
                        float[] b = { 0.62f, 0.05f, 0.24f, 0.55f, 0.48f, 0.55f, 0.4f, 0.95f, 0.78f, 0.43f, 0.54f, 0.43f };
                        PointF[] pts = new PointF[b.Length / 2];
                        for (int i = 0; i < pts.Length; i++) pts[i] = P(b[i * 2], b[i * 2 + 1]);
                        using (SolidBrush fill = new SolidBrush(c)) g.FillPolygon(fill, pts);
                    }
                    break;
                case "drivers":  // down-arrow into tray
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawLine(p, P(0.5f, 0.12f), P(0.5f, 0.6f));
                        g.DrawLines(p, new PointF[] { P(0.3f, 0.41f), P(0.5f, 0.61f), P(0.7f, 0.41f) });
                        g.DrawLines(p, new PointF[] { P(0.16f, 0.7f), P(0.16f, 0.86f), P(0.84f, 0.86f), P(0.84f, 0.7f) });
                    }
                    break;
                case "privacy":  // shield with check
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath sh = new GraphicsPath())
                        {
                            sh.AddBezier(P(0.5f, 0.08f), P(0.62f, 0.16f), P(0.76f, 0.19f), P(0.86f, 0.20f));
                            sh.AddBezier(P(0.86f, 0.20f), P(0.87f, 0.55f), P(0.76f, 0.78f), P(0.50f, 0.93f));
                            sh.AddBezier(P(0.50f, 0.93f), P(0.24f, 0.78f), P(0.13f, 0.55f), P(0.14f, 0.20f));
                            sh.AddBezier(P(0.14f, 0.20f), P(0.24f, 0.19f), P(0.38f, 0.16f), P(0.50f, 0.08f));
                            sh.CloseFigure();
                            g.DrawPath(p, sh);
                        }
                        g.DrawLines(p, new PointF[] { P(0.35f, 0.5f), P(0.46f, 0.61f), P(0.66f, 0.39f) });
                    }
                    break;
                case "space":  // trash can
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawLine(p, P(0.14f, 0.24f), P(0.86f, 0.24f));
                        g.DrawLines(p, new PointF[] { P(0.38f, 0.24f), P(0.4f, 0.1f), P(0.6f, 0.1f), P(0.62f, 0.24f) });
                        g.DrawLines(p, new PointF[] { P(0.22f, 0.3f), P(0.28f, 0.9f), P(0.72f, 0.9f), P(0.78f, 0.3f) });
                        g.DrawLine(p, P(0.42f, 0.42f), P(0.43f, 0.76f));
                        g.DrawLine(p, P(0.58f, 0.42f), P(0.57f, 0.76f));
                    }
                    break;
                case "updates":  // circular refresh
                    using (Pen p = IconPen(c, s))
                    {
                        // The arc box has radius 0.34 s, the same radius the arrowheads use. The
                        // arcs run from −60° to 90° and from 120° to 270°, leaving two gaps, and
                        // the arrowheads sit at the 90° and 270° ends.
                        RectangleF arc = new RectangleF(r.X + s * 0.16f, r.Y + s * 0.16f, s * 0.68f, s * 0.68f);
                        g.DrawArc(p, arc, -60, 150); g.DrawArc(p, arc, 120, 150);
                        DrawArrowHead(g, c, cx, cy, s * 0.34f, 90, s);
                        DrawArrowHead(g, c, cx, cy, s * 0.34f, 270, s);
                    }
                    break;
                case "cpu":  // processor chip
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawRectangle(p, r.X + s * 0.24f, r.Y + s * 0.24f, s * 0.52f, s * 0.52f);
                        using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, r.X + s * 0.4f, r.Y + s * 0.4f, s * 0.2f, s * 0.2f);
                        for (int i = 0; i < 3; i++)
                        {
                            // Three pins per side, at 0.34, 0.50 and 0.66 of the icon.
                            float o = 0.34f + i * 0.16f;
                            g.DrawLine(p, P(o, 0.08f), P(o, 0.2f)); g.DrawLine(p, P(o, 0.8f), P(o, 0.92f));
                            g.DrawLine(p, P(0.08f, o), P(0.2f, o)); g.DrawLine(p, P(0.8f, o), P(0.92f, o));
                        }
                    }
                    break;
                case "gpu":  // graphics card
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawRectangle(p, r.X + s * 0.08f, r.Y + s * 0.26f, s * 0.84f, s * 0.46f);
                        g.DrawEllipse(p, r.X + s * 0.22f, r.Y + s * 0.34f, s * 0.3f, s * 0.3f);
                        g.DrawLine(p, P(0.64f, 0.4f), P(0.8f, 0.4f));
                        g.DrawLine(p, P(0.64f, 0.56f), P(0.8f, 0.56f));
                        g.DrawLine(p, P(0.2f, 0.72f), P(0.2f, 0.86f));
                    }
                    break;
                case "ram":  // memory stick
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawRectangle(p, r.X + s * 0.08f, r.Y + s * 0.30f, s * 0.84f, s * 0.34f);
                        // Four chips in steps of 0.18 s, then six contact lines below the stick in
                        // steps of 0.136 s from 0.16 to 0.84.
                        for (int i = 0; i < 4; i++) g.DrawRectangle(p, r.X + s * (0.17f + i * 0.18f), r.Y + s * 0.39f, s * 0.1f, s * 0.14f);
                        for (int i = 0; i < 6; i++) g.DrawLine(p, P(0.16f + i * 0.136f, 0.66f), P(0.16f + i * 0.136f, 0.76f));
                    }
                    break;
                case "windows":
                    // The logo is inset 14% on each side and fills the middle 72%.
                    WindowsLogo(g, r.X + s * 0.14f, r.Y + s * 0.14f, s * 0.72f, c);
                    break;
                case "clock":
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawEllipse(p, r.X + s * 0.1f, r.Y + s * 0.1f, s * 0.8f, s * 0.8f);
                        g.DrawLines(p, new PointF[] { P(0.5f, 0.26f), P(0.5f, 0.5f), P(0.66f, 0.62f) });
                    }
                    break;
                case "startup":  // rocket
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath sh = new GraphicsPath())
                        {
                            sh.AddBezier(P(0.5f, 0.06f), P(0.72f, 0.2f), P(0.7f, 0.5f), P(0.64f, 0.68f));
                            sh.AddLine(P(0.64f, 0.68f), P(0.36f, 0.68f));
                            sh.AddBezier(P(0.36f, 0.68f), P(0.3f, 0.5f), P(0.28f, 0.2f), P(0.5f, 0.06f));
                            sh.CloseFigure();
                            g.DrawPath(p, sh);
                        }
                        g.DrawEllipse(p, r.X + s * 0.43f, r.Y + s * 0.30f, s * 0.14f, s * 0.14f);
                        g.DrawLines(p, new PointF[] { P(0.34f, 0.5f), P(0.2f, 0.66f), P(0.36f, 0.68f) });
                        g.DrawLines(p, new PointF[] { P(0.66f, 0.5f), P(0.8f, 0.66f), P(0.64f, 0.68f) });
                        g.DrawLine(p, P(0.5f, 0.78f), P(0.5f, 0.94f));
                        g.DrawLine(p, P(0.41f, 0.78f), P(0.39f, 0.88f));
                        g.DrawLine(p, P(0.59f, 0.78f), P(0.61f, 0.88f));
                    }
                    break;
                case "essentials":  // package box
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawPolygon(p, new PointF[] { P(0.5f, 0.08f), P(0.88f, 0.28f), P(0.88f, 0.72f), P(0.5f, 0.92f), P(0.12f, 0.72f), P(0.12f, 0.28f) });
                        g.DrawLines(p, new PointF[] { P(0.12f, 0.28f), P(0.5f, 0.48f), P(0.88f, 0.28f) });
                        g.DrawLine(p, P(0.5f, 0.48f), P(0.5f, 0.92f));
                        g.DrawLine(p, P(0.31f, 0.18f), P(0.69f, 0.38f));
                    }
                    break;
                case "dns":  // globe
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawEllipse(p, r.X + s * 0.1f, r.Y + s * 0.1f, s * 0.8f, s * 0.8f);
                        g.DrawEllipse(p, r.X + s * 0.32f, r.Y + s * 0.1f, s * 0.36f, s * 0.8f);
                        g.DrawLine(p, P(0.1f, 0.5f), P(0.9f, 0.5f));
                        g.DrawLine(p, P(0.17f, 0.3f), P(0.83f, 0.3f));
                        g.DrawLine(p, P(0.17f, 0.7f), P(0.83f, 0.7f));
                    }
                    break;
                case "install":  // three tiles and a plus
                    using (Pen p = IconPen(c, s))
                    {
                        // Rounded tiles sit at top-left, top-right and bottom-left; the plus fills
                        // the bottom-right slot.
                        foreach (PointF q in new[] { P(0.1f, 0.10f), P(0.56f, 0.1f), P(0.10f, 0.56f) })
                            using (GraphicsPath sq = Round(new RectangleF(q.X, q.Y, s * 0.34f, s * 0.34f), s * 0.08f))
                                g.DrawPath(p, sq);
                        g.DrawLine(p, P(0.73f, 0.58f), P(0.73f, 0.88f));
                        g.DrawLine(p, P(0.58f, 0.73f), P(0.88f, 0.73f));
                    }
                    break;
                case "disk":  // drive tray
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath body = Round(new RectangleF(r.X + s * 0.08f, r.Y + s * 0.26f, s * 0.84f, s * 0.48f), s * 0.1f))
                            g.DrawPath(p, body);
                        g.DrawLine(p, P(0.22f, 0.5f), P(0.5f, 0.5f));
                        using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r.X + s * 0.66f, r.Y + s * 0.44f, s * 0.12f, s * 0.12f);
                    }
                    break;
                case "shuffle":  // crossing arrows
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawBezier(p, P(0.1f, 0.30f), P(0.45f, 0.30f), P(0.50f, 0.70f), P(0.84f, 0.70f));
                        g.DrawBezier(p, P(0.10f, 0.70f), P(0.45f, 0.70f), P(0.50f, 0.30f), P(0.84f, 0.30f));
                        g.DrawLines(p, new PointF[] { P(0.72f, 0.18f), P(0.86f, 0.30f), P(0.72f, 0.42f) });
                        g.DrawLines(p, new PointF[] { P(0.72f, 0.58f), P(0.86f, 0.70f), P(0.72f, 0.82f) });
                    }
                    break;
                case "undo":
                    using (Pen p = IconPen(c, s))
                    {
                        // A 260° arc starting at −150°, with a hooked arrowhead at the upper left.
                        g.DrawArc(p, r.X + s * 0.2f, r.Y + s * 0.22f, s * 0.64f, s * 0.60f, -150, 260);
                        g.DrawLines(p, new PointF[] { P(0.12f, 0.2f), P(0.2f, 0.4f), P(0.4f, 0.32f) });
                    }
                    break;
                case "swap":
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawLine(p, P(0.14f, 0.32f), P(0.84f, 0.32f));
                        g.DrawLines(p, new PointF[] { P(0.66f, 0.14f), P(0.85f, 0.32f), P(0.66f, 0.50f) });
                        g.DrawLine(p, P(0.86f, 0.68f), P(0.16f, 0.68f));
                        g.DrawLines(p, new PointF[] { P(0.34f, 0.5f), P(0.15f, 0.68f), P(0.34f, 0.86f) });
                    }
                    break;
                case "lite":  // leaf
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath leaf = new GraphicsPath())
                        {
                            leaf.AddBezier(P(0.20f, 0.84f), P(0.22f, 0.40f), P(0.50f, 0.12f), P(0.86f, 0.12f));
                            leaf.AddBezier(P(0.86f, 0.12f), P(0.86f, 0.50f), P(0.60f, 0.78f), P(0.20f, 0.84f));
                            leaf.CloseFigure();
                            g.DrawPath(p, leaf);
                        }
                        g.DrawLine(p, P(0.12f, 0.92f), P(0.66f, 0.34f));
                    }
                    break;
                case "cursor":  // custom cursor arrow
                    using (Pen p = IconPen(c, s))
                        g.DrawPolygon(p, new PointF[] { P(0.24f, 0.10f), P(0.24f, 0.80f), P(0.42f, 0.63f), P(0.55f, 0.90f), P(0.66f, 0.85f), P(0.53f, 0.58f), P(0.76f, 0.58f) });
                    break;
                case "sound":  // speaker with waves
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawPolygon(p, new PointF[] { P(0.10f, 0.38f), P(0.26f, 0.38f), P(0.48f, 0.18f), P(0.48f, 0.82f), P(0.26f, 0.62f), P(0.10f, 0.62f) });
                        g.DrawArc(p, r.X + s * 0.46f, r.Y + s * 0.34f, s * 0.20f, s * 0.32f, -60, 120);
                        g.DrawArc(p, r.X + s * 0.46f, r.Y + s * 0.20f, s * 0.40f, s * 0.60f, -60, 120);
                    }
                    break;
                case "widget":  // monitor with clock
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath m = Round(new RectangleF(r.X + s * 0.08f, r.Y + s * 0.16f, s * 0.84f, s * 0.60f), s * 0.08f))
                            g.DrawPath(p, m);
                        g.DrawLine(p, P(0.36f, 0.9f), P(0.64f, 0.9f));
                        g.DrawEllipse(p, r.X + s * 0.36f, r.Y + s * 0.28f, s * 0.28f, s * 0.28f);
                        g.DrawLines(p, new PointF[] { P(0.5f, 0.34f), P(0.5f, 0.42f), P(0.56f, 0.45f) });
                    }
                    break;
                case "desktop":  // monitor
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath m = Round(new RectangleF(r.X + s * 0.08f, r.Y + s * 0.16f, s * 0.84f, s * 0.60f), s * 0.08f))
                            g.DrawPath(p, m);
                        g.DrawLine(p, P(0.36f, 0.9f), P(0.64f, 0.9f));
                        using (SolidBrush b = new SolidBrush(c))
                            for (int i = 0; i < 2; i++) g.FillRectangle(b, r.X + s * 0.18f, r.Y + s * (0.26f + i * 0.2f), s * 0.12f, s * 0.12f);
                    }
                    break;
                case "play":  // triangle
                    using (SolidBrush b = new SolidBrush(c)) g.FillPolygon(b, new PointF[] { P(0.3f, 0.18f), P(0.84f, 0.5f), P(0.3f, 0.82f) });
                    break;
                case "home":  // house
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawLines(p, new PointF[] { P(0.1f, 0.5f), P(0.5f, 0.14f), P(0.9f, 0.5f) });
                        g.DrawLines(p, new PointF[] { P(0.2f, 0.42f), P(0.2f, 0.86f), P(0.8f, 0.86f), P(0.8f, 0.42f) });
                        g.DrawLines(p, new PointF[] { P(0.42f, 0.86f), P(0.42f, 0.6f), P(0.58f, 0.6f), P(0.58f, 0.86f) });
                    }
                    break;
                case "palette":  // paint palette
                    using (Pen p = IconPen(c, s))
                    {
                        using (GraphicsPath blob = new GraphicsPath())
                        {
                            blob.AddBezier(P(0.5f, 0.1f), P(0.14f, 0.1f), P(0.08f, 0.62f), P(0.34f, 0.84f));
                            blob.AddBezier(P(0.34f, 0.84f), P(0.46f, 0.92f), P(0.54f, 0.78f), P(0.60f, 0.70f));
                            blob.AddBezier(P(0.60f, 0.70f), P(0.68f, 0.60f), P(0.96f, 0.76f), P(0.92f, 0.46f));
                            blob.AddBezier(P(0.92f, 0.46f), P(0.88f, 0.22f), P(0.72f, 0.1f), P(0.5f, 0.1f));
                            g.DrawPath(p, blob);
                            using (SolidBrush b = new SolidBrush(c))
                            {
                                g.FillEllipse(b, r.X + s * 0.26f, r.Y + s * 0.34f, s * 0.10f, s * 0.10f);
                                g.FillEllipse(b, r.X + s * 0.44f, r.Y + s * 0.22f, s * 0.10f, s * 0.10f);
                                g.FillEllipse(b, r.X + s * 0.62f, r.Y + s * 0.30f, s * 0.10f, s * 0.10f);
                            }
                        }
                    }
                    break;
                case "tools":  // wrench
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawLine(p, P(0.14f, 0.86f), P(0.54f, 0.46f));
                        g.DrawArc(p, r.X + s * 0.42f, r.Y + s * 0.1f, s * 0.46f, s * 0.46f, 130, 280);
                        g.DrawLines(p, new PointF[] { P(0.62f, 0.20f), P(0.70f, 0.30f), P(0.80f, 0.38f) });
                    }
                    break;
                case "gear":   // control panel / settings
                    using (Pen p = IconPen(c, s))
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight spokes every 45°, from 0.3 to 0.4 of s out from the centre,
                            // form the teeth around the two rings.
                            double ang = i * Math.PI / 4;
                            g.DrawLine(p, P(0.5f + (float)Math.Cos(ang) * 0.3f, 0.5f + (float)Math.Sin(ang) * 0.3f),
                                          P(0.5f + (float)Math.Cos(ang) * 0.4f, 0.5f + (float)Math.Sin(ang) * 0.4f));
                        }
                        g.DrawEllipse(p, r.X + s * 0.22f, r.Y + s * 0.22f, s * 0.56f, s * 0.56f);
                        g.DrawEllipse(p, r.X + s * 0.38f, r.Y + s * 0.38f, s * 0.24f, s * 0.24f);
                    }
                    break;
                case "info":
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawEllipse(p, r.X + s * 0.1f, r.Y + s * 0.1f, s * 0.8f, s * 0.8f);
                        g.DrawLine(p, P(0.5f, 0.44f), P(0.5f, 0.7f));
                        using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r.X + s * 0.45f, r.Y + s * 0.27f, s * 0.10f, s * 0.10f);
                    }
                    break;
                case "wifi":   // wifi arcs
                    using (Pen p = IconPen(c, s))
                    {
                        // Both arcs span −135° to −45°, the top quarter of their circles, above a
                        // filled dot.
                        g.DrawArc(p, r.X + s * 0.08f, r.Y + s * 0.2f, s * 0.84f, s * 0.84f, -135, 90);
                        g.DrawArc(p, r.X + s * 0.24f, r.Y + s * 0.36f, s * 0.52f, s * 0.52f, -135, 90);
                        using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r.X + s * 0.43f, r.Y + s * 0.68f, s * 0.14f, s * 0.14f);
                    }
                    break;
                case "download":
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawLine(p, P(0.5f, 0.1f), P(0.5f, 0.64f));
                        g.DrawLines(p, new PointF[] { P(0.3f, 0.46f), P(0.5f, 0.66f), P(0.7f, 0.46f) });
                        g.DrawLines(p, new PointF[] { P(0.14f, 0.7f), P(0.14f, 0.88f), P(0.86f, 0.88f), P(0.86f, 0.7f) });
                    }
                    break;
                case "forward":  // chevron pointing on
                    using (Pen p = IconPen(c, s))
                        g.DrawLines(p, new PointF[] { P(0.38f, 0.2f), P(0.66f, 0.5f), P(0.38f, 0.8f) });
                    break;
                case "image":  // picture: frame, sun and hill
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawRectangle(p, r.X + s * 0.12f, r.Y + s * 0.2f, s * 0.76f, s * 0.6f);
                        g.DrawEllipse(p, r.X + s * 0.28f, r.Y + s * 0.32f, s * 0.14f, s * 0.14f);
                        g.DrawLines(p, new PointF[] { P(0.14f, 0.74f), P(0.42f, 0.5f), P(0.62f, 0.66f), P(0.72f, 0.58f), P(0.86f, 0.72f) });
                    }
                    break;
                case "search":
                    using (Pen p = IconPen(c, s))
                    {
                        g.DrawEllipse(p, r.X + s * 0.13f, r.Y + s * 0.13f, s * 0.54f, s * 0.54f);
                        g.DrawLine(p, P(0.6f, 0.6f), P(0.87f, 0.87f));
                    }
                    break;
                case "bolt":
                    {
                        // Same vertex list as the "games" case.
                        float[] b = { 0.62f, 0.05f, 0.24f, 0.55f, 0.48f, 0.55f, 0.4f, 0.95f, 0.78f, 0.43f, 0.54f, 0.43f };
                        PointF[] pts = new PointF[b.Length / 2];
                        for (int i = 0; i < pts.Length; i++) pts[i] = P(b[i * 2], b[i * 2 + 1]);
                        using (SolidBrush fill = new SolidBrush(c)) g.FillPolygon(fill, pts);
                    }
                    break;
            }
        }

        // ─── Project app badges: tiny gradient tile + letter, tinted per app ──

        public static void AppBadge(Graphics g, RectangleF r, string hex, string letters, float alpha = 1f)
        {
            // Empty or unparsable hex falls back to Off.
            Color tint = FromHex(hex, Off);
            // The corner radius is 26% of the tile width.
            using (GraphicsPath p = Round(r, r.Width * 0.26f))
            {
                // The top colour is the tint mixed 18% toward white and the bottom is the plain
                // tint; both scale with alpha.
                using (LinearGradientBrush b = new LinearGradientBrush(
                    new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
                    A(Mix(tint, Color.White, 0.18f), alpha), A(tint, alpha), 90f))
                    g.FillPath(b, p);
                using (Pen rim = new Pen(A(Color.White, 0.12f * alpha), 1)) g.DrawPath(rim, p);
            }
            // Letter size is 36% of the tile height in pixels, at least 6: a 28 px tile uses
            // round(10.08) = 10.
            int fs = Math.Max(6, (int)Math.Round(r.Height * 0.36f));
            Font f;
            // Fonts are kept per pixel size for the life of the process, so each size is created
            // once.
            if (!badgeFonts.TryGetValue(fs, out f))
                badgeFonts[fs] = f = new Font("Segoe UI Semibold", fs, GraphicsUnit.Pixel);
            // onLight draws through GDI+, so the white letters blend over the gradient tile
            // instead of being resolved against Under.
            DrawCentered(g, letters, f, A(Color.White, alpha), r, true);
        }
        static readonly Dictionary<int, Font> badgeFonts = new Dictionary<int, Font>();

        static void DrawArrowHead(Graphics g, Color c, float cx, float cy, float rad, float deg, float s)
        {
            // Converts the angle to radians; (tx, ty) is the point on the circle at that angle.
            double a = deg * Math.PI / 180;
            float tx = cx + (float)Math.Cos(a) * rad, ty = cy + (float)Math.Sin(a) * rad;
            // n is the tangent direction and u the radial one. The triangle's apex sits aw along
            // the tangent, and its base spans 0.9 aw each way along the radius. At 90° the point
            // is straight below the centre and n = (−1, 0), so the head points left.
            float nx = -(float)Math.Sin(a), ny = (float)Math.Cos(a);
            float ux = (float)Math.Cos(a), uy = (float)Math.Sin(a);
            // The head size is 14% of the icon size.
            float aw = s * 0.14f;
            using (SolidBrush b = new SolidBrush(c))
                g.FillPolygon(b, new PointF[] { new PointF(tx + nx * aw, ty + ny * aw), new PointF(tx - ux * aw * 0.9f, ty - uy * aw * 0.9f), new PointF(tx + ux * aw * 0.9f, ty + uy * aw * 0.9f) });
        }

        public static void WindowsLogo(Graphics g, float x, float y, float s, Color c)
        {
            // Two tiles of 46% plus an 8% gap add up to exactly s on each axis.
            float t = s * 0.46f, gap = s * 0.08f;
            using (SolidBrush b = new SolidBrush(c))
            {
                g.FillRectangle(b, x, y, t, t);
                g.FillRectangle(b, x + t + gap, y, t, t);
                g.FillRectangle(b, x, y + t + gap, t, t);
                g.FillRectangle(b, x + t + gap, y + t + gap, t, t);
            }
        }

        // ─── Modern navigation chrome ───────────────────────────────────

        // a diagonal highlight sweeps the rect on a slow cycle (t = seconds)
        public static void Shimmer(Graphics g, RectangleF r, float rad, float t)
        {
            // A faint 5% Fg wash covers the rect before the moving band is drawn.
            FillRound(g, A(Fg, 0.05f), r, rad, true, true, true, true);
            GraphicsState s = g.Save();
            using (GraphicsPath clip = Round(r, rad, true, true, true, true))
            {
                // The band is clipped to the rounded shape, and the state saved just before lets
                // Restore lift the clip.
                g.SetClip(clip, CombineMode.Intersect);
                // the sweep starts and ends just outside the rect
                float p = (t * 0.6f) % 1.6f - 0.3f;   // -0.3..1.3
                // p cycles from −0.3 to 1.3 every 1.6 / 0.6 ≈ 2.67 s of t, so the band starts and
                // ends off the rect. Example: t = 1 gives p = 0.3, which centres the band 30% of
                // the way across.
                float x = r.X + p * r.Width;
                // The band is 160 design pixels wide around x. The brush's two end colours are
                // replaced by the three-stop blend set below.
                using (LinearGradientBrush gb = new LinearGradientBrush(
                    new RectangleF(x - D(80), r.Y, D(160), r.Height + 1), A(Fg, 0), A(Fg, 0), 0f))
                {
                    // Transparent edges with a 7% Fg peak in the middle of the band.
                    ColorBlend cb = new ColorBlend(3);
                    cb.Colors = new[] { A(Fg, 0f), A(Fg, 0.07f), A(Fg, 0f) };
                    cb.Positions = new[] { 0f, 0.5f, 1f };
                    gb.InterpolationColors = cb;
                    g.FillRectangle(gb, x - D(80), r.Y, D(160), r.Height);
                }
            }
            g.Restore(s);
        }

        // gliding switch; t is 0..1 knob position
        public static void Toggle(Graphics g, RectangleF r, float t, bool enabled, bool hover)
        {
            // The track colour slides from Off to the accent as t goes from 0 to 1. Hover lightens
            // it 10% toward Fg, and a disabled switch drops to 40% opacity.
            Color track = Mix(Off, Cyan, t);
            if (hover) track = Mix(track, Fg, 0.1f);
            if (!enabled) track = A(track, 0.4f);
            FillRound(g, track, r, r.Height / 2, true, true, true, true);
            // The knob diameter is the track height minus a 4 design-pixel margin on each side.
            float d = r.Height - D(8);
            // The knob's left edge runs from the left margin to the point where the knob touches
            // the right margin. Example at S = 1 with a 44 × 24 track: d = 16 and travel = 44 − 16
            // − 8 = 20, so t = 0.5 puts it 14 px from the left edge.
            float x = r.X + D(4) + (r.Width - d - D(8)) * t;
            // An enabled knob blends from Sub toward Bg as it slides on; a disabled one stays Sub
            // at 40%.
            using (SolidBrush k = new SolidBrush(enabled ? Mix(Sub, Bg, t) : A(Sub, 0.4f)))
                g.FillEllipse(k, x, r.Y + D(4), d, d);
        }

        // rounded-square checkbox, ticked when on
        public static void Check(Graphics g, RectangleF r, bool on, bool enabled, bool hover)
        {
            if (on)
            {
                // Checked fill is the accent, 20% toward Fg on hover and 40% opacity when
                // disabled; the tick is drawn in Eye in every state.
                FillRound(g, enabled ? (hover ? Mix(Cyan, Fg, 0.2f) : Cyan) : A(Cyan, 0.4f), r, D(4), true, true, true, true);
                // Tick width is 12% of the box with a D(1.6) floor, so small boxes keep a visible
                // stroke.
                using (Pen p = new Pen(Eye, Math.Max(D(1.6f), r.Width * 0.12f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] {
                        new PointF(r.X + r.Width * 0.26f, r.Y + r.Height * 0.52f),
                        new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.70f),
                        new PointF(r.X + r.Width * 0.76f, r.Y + r.Height * 0.32f) });
            }
            else
            {
                // An unchecked box shows only an outline, with a faint fill and a lighter stroke
                // on hover.
                if (hover) FillRound(g, A(Fg, 0.06f), r, D(4), true, true, true, true);
                DrawRound(g, hover ? Sub : Dim, D(1.5f), r, D(4));
            }
        }

        /// <summary>
        /// on is a 0..1 fade: the filled circle and tick fade in with on, while the outline fades
        /// out with 1 − on. Between 0.01 and 0.99 both are drawn, giving a crossfade.
        /// </summary>
        public static void RoundCheck(Graphics g, RectangleF r, float on, bool hover)
        {
            if (on > 0.01f)
            {
                using (SolidBrush b = new SolidBrush(A(Cyan, on))) g.FillEllipse(b, r);
                using (Pen p = new Pen(A(Eye, on), r.Width * 0.12f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] {
                        new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.52f),
                        new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.67f),
                        new PointF(r.X + r.Width * 0.73f, r.Y + r.Height * 0.36f) });
            }
            if (on < 0.99f)
                using (Pen p = new Pen(A(hover ? Sub : Off, 1 - on), D(1.6f))) g.DrawEllipse(p, r);
        }

        // row-status badges: 'i' note, '!' warning, '+' success
        public static void Badge(Graphics g, RectangleF r, char kind)
        {
            // 'i' maps to Violet and '!' to Warn; any other character gets Good and a tick. The
            // disc behind is the same colour at 18%.
            Color c = kind == 'i' ? Violet : kind == '!' ? Warn : Good;
            using (SolidBrush b = new SolidBrush(A(c, 0.18f))) g.FillEllipse(b, r);
            if (kind == '!' || kind == 'i')
            {
                using (SolidBrush dot = new SolidBrush(c))
                {
                    float w = r.Width * 0.14f, x = r.X + r.Width / 2;
                    // '!' is a bar with a dot below it; 'i' puts the dot above and the bar below.
                    if (kind == '!')
                    {
                        g.FillRectangle(dot, x - w / 2, r.Y + r.Height * 0.24f, w, r.Height * 0.34f);
                        g.FillEllipse(dot, x - w * 0.6f, r.Y + r.Height * 0.66f, w * 1.2f, w * 1.2f);
                    }
                    else
                    {
                        g.FillEllipse(dot, x - w * 0.6f, r.Y + r.Height * 0.22f, w * 1.2f, w * 1.2f);
                        g.FillRectangle(dot, x - w / 2, r.Y + r.Height * 0.42f, w, r.Height * 0.36f);
                    }
                }
            }
            else using (Pen p = new Pen(c, r.Width * 0.12f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] { new PointF(r.X + r.Width * 0.3f, r.Y + r.Height * 0.52f),
                        new PointF(r.X + r.Width * 0.45f, r.Y + r.Height * 0.66f),
                        new PointF(r.X + r.Width * 0.72f, r.Y + r.Height * 0.36f) });
        }

        // indeterminate busy arc
        public static void Spinner(Graphics g, RectangleF r, float t, Color c)
        {
            // The track is the full circle at 20% opacity. Both strokes are 14% of the width and
            // are centred on the outline of r.
            using (Pen track = new Pen(A(c, 0.2f), r.Width * 0.14f)) g.DrawEllipse(track, r);
            // A 100° arc starts at t × 360 degrees, so each whole unit of t is one clockwise turn.
            using (Pen p = new Pen(c, r.Width * 0.14f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(p, r, (t * 360) % 360, 100);
        }
    }
}
