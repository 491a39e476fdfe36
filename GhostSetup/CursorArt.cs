using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GhostSetup
{
    // The program's own pointer styles, drawn in code on a 32-unit grid and written
    // as Windows cursor files rather than shipped, as SoundArt does the sounds: three
    // gaming sights (small, crosshair, dot) and two Ghost arrows (ghost, neon).
    internal static class CursorArt
    {
        public static readonly string[] Styles = { "small", "crosshair", "dot", "ghost", "neon" };
        // The scheme roles written: Arrow, Hand, Wait and IBeam in Windows' names.
        public static readonly string[] Kinds = { "arrow", "link", "busy", "text" };
        public static readonly Color SmallRed = Theme.Hex(0xFF3030);
        static readonly Color Rim = Theme.Hex(0x0B0D12);
        static readonly int[] Sizes = { 32, 48, 64 };
        const int Frames = 8, Jiffies = 6;                       // 8 frames a tenth of a second apart

        public static bool IsSight(string style) { return style == "small" || style == "crosshair" || style == "dot"; }

        // Sights, the spinner and the I-beam point with their middle; the rest with the tip
        // at the top left.
        static bool Centred(string style, string kind) { return IsSight(style) || kind == "busy" || kind == "text"; }

        static string FileName(string kind) { return kind + (kind == "busy" ? ".ani" : ".cur"); }

        public static void Draw(Graphics g, string style, string kind, float x, float y, float size, Color colour, int frame = 0)
        {
            if (style == "small") colour = SmallRed;
            GraphicsState saved = g.Save();
            g.TranslateTransform(x, y);
            g.ScaleTransform(size / 32, size / 32);
            using (var p = new GraphicsPath())
            using (var fill = new SolidBrush(colour))
            {
                if (kind == "text")
                {
                    Line(p, 12.5f, 4.5f, 19.5f, 4.5f); Line(p, 16, 4.5f, 16, 27.5f); Line(p, 12.5f, 27.5f, 19.5f, 27.5f);
                    Stroke(g, p, colour, 2.2f);
                }
                else if (IsSight(style))
                {
                    if (style == "small") { g.TranslateTransform(8, 8); g.ScaleTransform(.5f, .5f); }   // the crosshair at half size
                    if (style == "dot") p.AddEllipse(7, 7, 18, 18);
                    else { Line(p, 16, 3, 16, 11); Line(p, 16, 21, 16, 29); Line(p, 3, 16, 11, 16); Line(p, 21, 16, 29, 16); }
                    // The link sight locks on with four corner brackets.
                    if (kind == "link")
                        for (int sx = -1; sx <= 1; sx += 2)
                            for (int sy = -1; sy <= 1; sy += 2)
                            {
                                p.StartFigure();
                                p.AddLines(new[] { new PointF(16 + sx * 13, 16 + sy * 8), new PointF(16 + sx * 13, 16 + sy * 13), new PointF(16 + sx * 8, 16 + sy * 13) });
                            }
                    Stroke(g, p, colour, 2.4f);
                    p.Reset();
                    float d = style == "dot" ? 5.2f : 3.4f;
                    p.AddEllipse(16 - d / 2, 16 - d / 2, d, d);
                    Fill(g, p, fill);
                    if (kind == "busy") Spin(g, colour, frame, 1.5f);
                }
                else if (kind == "busy")
                {
                    Spin(g, colour, frame, 5);
                    // The Ghost's own shape in the ring, its hem rolling frame by frame.
                    if (style == "ghost")
                        using (var ghost = Theme.GhostPath(16, 15, 5.5f, frame * .8f))
                        using (var white = new SolidBrush(Theme.Hex(0xF8FCFE)))
                        {
                            Fill(g, ghost, white);
                            g.FillEllipse(Brushes.Black, 13.4f, 13.5f, 1.8f, 2.4f);
                            g.FillEllipse(Brushes.Black, 16.8f, 13.5f, 1.8f, 2.4f);
                        }
                }
                else
                {
                    if (kind == "link")
                    {
                        p.AddArc(7, 1, 5, 5, 180, 180);                         // the pointing finger
                        p.AddArc(12, 10, 4.5f, 4.5f, 180, 180);                 // the knuckles of the folded three
                        p.AddArc(16.5f, 11.5f, 4.5f, 4.5f, 180, 180);
                        p.AddArc(21, 13, 4, 4, 180, 180);
                        p.AddLines(new[] { new PointF(25, 22), new PointF(22.5f, 29.5f), new PointF(11, 29.5f), new PointF(7.5f, 25) });
                        p.AddArc(1.4f, 16.4f, 4.4f, 4.4f, 135, 180);            // the thumb
                        p.AddLine(7, 19, 7, 19);
                    }
                    else p.AddLines(new[] { new PointF(1, 1), new PointF(1, 27.25f), new PointF(7.3f, 21.3f), new PointF(11.5f, 30), new PointF(15.35f, 28.3f), new PointF(11.3f, 19.9f), new PointF(19.9f, 19.9f) });
                    p.CloseFigure();
                    if (style == "neon")
                    {
                        // A dark body inside a glowing tube of the colour.
                        using (var glow = new Pen(Theme.A(colour, .35f), 5) { LineJoin = LineJoin.Round }) g.DrawPath(glow, p);
                        using (var dark = new SolidBrush(Theme.A(Rim, .9f))) g.FillPath(dark, p);
                        using (var tube = new Pen(colour, 2) { LineJoin = LineJoin.Round }) g.DrawPath(tube, p);
                    }
                    else using (var lit = new LinearGradientBrush(new RectangleF(0, -1, 32, 34), Theme.Mix(colour, Color.White, .45f), colour, 90f))
                        Fill(g, p, lit);
                    if (kind == "link")
                        using (var gaps = new Pen(style == "neon" ? colour : Rim, 1.2f))
                        {
                            g.DrawLine(gaps, 12, 12.25f, 12, 17);
                            g.DrawLine(gaps, 16.5f, 13.75f, 16.5f, 18);
                            g.DrawLine(gaps, 21, 15, 21, 19);
                        }
                }
            }
            g.Restore(saved);
        }

        static void Line(GraphicsPath p, float x1, float y1, float x2, float y2)
        {
            p.StartFigure();
            p.AddLine(x1, y1, x2, y2);
        }

        // A dark rim under every shape keeps the pointer readable on light and dark ground.
        static void Stroke(Graphics g, GraphicsPath p, Color c, float width)
        {
            using (var rim = new Pen(Rim, width + 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawPath(rim, p);
            using (var pen = new Pen(c, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawPath(pen, p);
        }

        static void Fill(Graphics g, GraphicsPath p, Brush b)
        {
            using (var rim = new Pen(Rim, 2.4f) { LineJoin = LineJoin.Round }) g.DrawPath(rim, p);
            g.FillPath(b, p);
        }

        // The busy ring: a faint track and an arc a frame moves on by an eighth of a turn.
        static void Spin(Graphics g, Color c, int frame, float inset)
        {
            using (var p = new GraphicsPath())
            {
                var r = new RectangleF(inset, inset, 32 - inset * 2, 32 - inset * 2);
                p.AddEllipse(r);
                using (var track = new Pen(Theme.A(c, .3f), 3)) g.DrawPath(track, p);
                p.Reset();
                p.AddArc(r, frame * 45 - 90, 110);
                Stroke(g, p, c, 3);
            }
        }

        // Every kind of the style into dir at each size, the busy one animated.
        public static void WriteAll(string dir, string style, Color colour)
        {
            Directory.CreateDirectory(dir);
            foreach (string kind in Kinds)
                File.WriteAllBytes(Path.Combine(dir, FileName(kind)), kind == "busy" ? Ani(style, colour) : Cur(style, kind, colour, 0));
        }

        // An ICONDIR of type 2: each entry holds the hotspot where an icon has its planes and bit
        // count, then the images follow in entry order.
        static byte[] Cur(string style, string kind, Color colour, int frame)
        {
            bool centred = Centred(style, kind);
            // In grid units; the picture fills three quarters of the image so it matches
            // Windows' own pointers at each size.
            PointF hot = centred ? new PointF(16, 16) : kind == "link" ? new PointF(9.5f, 1) : new PointF(1, 1);
            var images = Sizes.Select(n => Dib(style, kind, colour, frame, n, centred ? n / 8 : 0)).ToList();
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write((ushort)0); w.Write((ushort)2); w.Write((ushort)Sizes.Length);
                int offset = 6 + 16 * Sizes.Length;
                for (int i = 0; i < Sizes.Length; i++)
                {
                    int n = Sizes[i], at = centred ? n / 8 : 0;
                    w.Write((byte)n); w.Write((byte)n); w.Write((ushort)0);
                    w.Write((ushort)(at + hot.X * n * 3 / 128)); w.Write((ushort)(at + hot.Y * n * 3 / 128));
                    w.Write(images[i].Length); w.Write(offset);
                    offset += images[i].Length;
                }
                foreach (var im in images) w.Write(im);
                return ms.ToArray();
            }
        }

        static byte[] Dib(string style, string kind, Color colour, int frame, int n, float at)
        {
            var px = new byte[n * n * 4];
            using (var bmp = new Bitmap(n, n, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    Theme.Smooth(g);
                    Draw(g, style, kind, at, at, n * .75f, colour, frame);
                }
                var data = bmp.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                bmp.UnlockBits(data);
            }
            int maskRow = (n + 31) / 32 * 4;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // BITMAPINFOHEADER, its height counting the AND mask's rows too.
                w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(n * (n * 4 + maskRow)); w.Write(0L); w.Write(0L);
                // Rows bottom-up, BGRA with straight alpha, as LockBits hands them over.
                for (int y = n - 1; y >= 0; y--) w.Write(px, y * n * 4, n * 4);
                // The AND mask marks the clear pixels for anything that ignores alpha.
                for (int y = n - 1; y >= 0; y--)
                {
                    var row = new byte[maskRow];
                    for (int x = 0; x < n; x++)
                        if (px[(y * n + x) * 4 + 3] == 0) row[x / 8] |= (byte)(0x80 >> x % 8);
                    w.Write(row);
                }
                return ms.ToArray();
            }
        }

        static byte[] Id(string s) { return Encoding.ASCII.GetBytes(s); }

        // RIFF 'ACON': the 'anih' header, then a LIST 'fram' of 'icon' chunks, each a whole .cur.
        static byte[] Ani(string style, Color colour)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Id("RIFF")); w.Write(0); w.Write(Id("ACONanih"));
                // Header size, frames, steps, then width, height, bits and planes left 0 (each
                // frame has its own), the rate and flag 1: the frames are cursors.
                w.Write(36); w.Write(36); w.Write(Frames); w.Write(Frames); w.Write(0L); w.Write(0L); w.Write(Jiffies); w.Write(1);
                w.Write(Id("LIST")); w.Write(0); w.Write(Id("fram"));
                long list = ms.Position - 8;
                for (int f = 0; f < Frames; f++)
                {
                    byte[] cur = Cur(style, "busy", colour, f);
                    w.Write(Id("icon")); w.Write(cur.Length); w.Write(cur);
                    if (cur.Length % 2 == 1) w.Write((byte)0);
                }
                // The two sizes are known only now.
                ms.Position = list; w.Write((int)(ms.Length - list - 4));
                ms.Position = 4; w.Write((int)(ms.Length - 8));
                return ms.ToArray();
            }
        }

        // Reads each kind's file back as Windows would, one line each; a broken file says so
        // rather than throwing. What was read is drawn into png on light and dark rows, the
        // hotspots ringed in magenta.
        public static string Check(string folder, string png)
        {
            var sb = new StringBuilder();
            var rows = new List<List<Tuple<Bitmap, Point>>>();
            foreach (string kind in Kinds)
            {
                string name = FileName(kind);
                var read = new List<Tuple<Bitmap, Point>>();
                try
                {
                    byte[] b = File.ReadAllBytes(Path.Combine(folder, name));
                    sb.AppendLine(name + "  ok: " + (name.EndsWith(".ani") ? ReadAni(b, read) : ReadCur(b, read)));
                }
                catch (Exception ex) { sb.AppendLine(name + "  broken: " + ex.Message); }
                rows.Add(read);
            }
            const int cell = 72;
            using (var sheet = new Bitmap(cell * Math.Max(1, rows.Max(r => r.Count)), cell * 2 * rows.Count, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(sheet))
            using (var dark = new SolidBrush(Theme.Hex(0x14171E)))
            using (var mark = new Pen(Color.Magenta))
            {
                g.Clear(Theme.Hex(0xF3F5F8));
                for (int row = 0; row < rows.Count; row++)
                {
                    g.FillRectangle(dark, 0, (row * 2 + 1) * cell, sheet.Width, cell);
                    for (int i = 0; i < rows[row].Count; i++)
                        for (int half = 0; half < 2; half++)
                        {
                            Bitmap im = rows[row][i].Item1;
                            Point hot = rows[row][i].Item2;
                            int x = i * cell + 4, y = (row * 2 + half) * cell + 4;
                            g.DrawImage(im, x, y, im.Width, im.Height);
                            if (half == 1) g.DrawEllipse(mark, x + hot.X - 2, y + hot.Y - 2, 5, 5);
                        }
                }
                sheet.Save(png, ImageFormat.Png);
            }
            foreach (var im in rows.SelectMany(r => r)) im.Item1.Dispose();
            return sb.ToString();
        }

        static string ReadCur(byte[] b, List<Tuple<Bitmap, Point>> into)
        {
            var r = new BinaryReader(new MemoryStream(b));
            if (r.ReadUInt16() != 0 || r.ReadUInt16() != 2) throw new InvalidDataException("not a cursor header");
            int count = r.ReadUInt16();
            if (count == 0) throw new InvalidDataException("no images");
            var about = new List<string>();
            for (int i = 0; i < count; i++)
            {
                r.BaseStream.Position = 6 + 16 * i;
                int w = r.ReadByte(), h = r.ReadByte();
                r.ReadUInt16();
                var hot = new Point(r.ReadUInt16(), r.ReadUInt16());
                int size = r.ReadInt32(), at = r.ReadInt32();
                if (at < 0 || size < 40 + h * (w * 4 + (w + 31) / 32 * 4) || at + size > b.Length)
                    throw new InvalidDataException("the " + w + "px image is cut short");
                r.BaseStream.Position = at;
                if (r.ReadInt32() != 40 || r.ReadInt32() != w || r.ReadInt32() != h * 2 || r.ReadInt16() != 1 || r.ReadInt16() != 32)
                    throw new InvalidDataException("the " + w + "px image is not the 32-bit bitmap its entry says");
                if (hot.X >= w || hot.Y >= h) throw new InvalidDataException("hotspot outside the " + w + "px image");
                r.BaseStream.Position = at + 40;
                var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = h - 1; y >= 0; y--) Marshal.Copy(r.ReadBytes(w * 4), 0, data.Scan0 + y * data.Stride, w * 4);
                bmp.UnlockBits(data);
                into.Add(Tuple.Create(bmp, hot));
                about.Add(w + "px hotspot " + hot.X + "," + hot.Y);
            }
            return string.Join(", ", about);
        }

        static string Id(BinaryReader r) { return Encoding.ASCII.GetString(r.ReadBytes(4)); }

        // Every frame is read whole; the first gives all its sizes to the picture, the others
        // their first.
        static string ReadAni(byte[] b, List<Tuple<Bitmap, Point>> into)
        {
            var r = new BinaryReader(new MemoryStream(b));
            if (Id(r) != "RIFF" || r.ReadInt32() != b.Length - 8 || Id(r) != "ACON")
                throw new InvalidDataException("not a whole RIFF ACON file");
            int frames = 0, rate = 0, found = 0;
            string about = "";
            while (r.BaseStream.Position < b.Length)
            {
                string id = Id(r);
                int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + size % 2;
                if (id == "anih") { r.ReadInt32(); frames = r.ReadInt32(); r.ReadBytes(20); rate = r.ReadInt32(); }
                else if (id == "LIST" && Id(r) == "fram")
                    while (r.BaseStream.Position < next)
                    {
                        if (Id(r) != "icon") throw new InvalidDataException("frame " + (found + 1) + " is not an icon chunk");
                        int length = r.ReadInt32();
                        byte[] cur = r.ReadBytes(length);
                        if (cur.Length < length) throw new InvalidDataException("frame " + (found + 1) + " is cut short");
                        var one = new List<Tuple<Bitmap, Point>>();
                        about = ReadCur(cur, one);
                        if (found++ > 0) { foreach (var t in one.Skip(1)) t.Item1.Dispose(); one.RemoveRange(1, one.Count - 1); }
                        into.AddRange(one);
                        r.BaseStream.Position += length % 2;
                    }
                r.BaseStream.Position = next;
            }
            if (frames < 1 || found != frames) throw new InvalidDataException(found + " frames where the header says " + frames);
            return frames + " frames " + rate * 1000 / 60 + " ms apart, each " + about;
        }
    }
}
