/*
 * Draws the left navigation rail and animates it: Tick advances a clock, re-runs Measure, eases
 * the selection highlight toward the current row and each row's hover glow toward the hot row, and
 * returns whether anything is still moving. OnPaint runs Measure again, draws every row, and
 * rebuilds the hit rectangles that the mouse handlers test against, so hits always follow the last
 * paint. Badge counts and the footer text are read from caller-supplied delegates on each paint,
 * and clicks are reported through Selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GhostSetup
{
    // the left navigation rail — one row per section, the active one picks up a
    // soft glow and a little accent bar. in compact mode it shrinks to an icon strip.
    internal class SideNav : Canvas
    {
        /// <summary>
        /// the defaults draw a bare rail until callers wire these in; Counts is asked once per
        /// section on every paint, and anything above 0 shows a number pill, or just a dot in
        /// compact mode.
        /// </summary>
        public Func<string, int> Counts = delegate { return 0; };   // live badge numbers
        /// <summary>
        /// an empty string hides the footer entirely; Measure then gives its space to the rows.
        /// </summary>
        public Func<string> Note = delegate { return ""; };         // the small footer line
        public Func<bool> NoteHot = delegate { return false; };     // ...and whether it's highlighted

        private string current = "home";
        /// <summary>
        /// -1 means the highlight hasn't been placed yet, so the first Tick snaps it to its row
        /// instead of sliding it down from the top.
        /// </summary>
        private float selY = -1, selTarget;
        /// <summary>
        /// glow strength from 0 to 1 per section key; a key that isn't stored yet reads as 0
        /// through TryGetValue.
        /// </summary>
        private readonly Dictionary<string, float> hover = new Dictionary<string, float>();
        /// <summary>
        /// the hovered section key, "" for none, or "~note" for the footer, which matches no
        /// section, so no row glows while the footer is hovered.
        /// </summary>
        private string hot = "";
        private bool compact;
        /// <summary>
        /// filled during OnPaint, so before the first paint every hit test finds nothing.
        /// </summary>
        private readonly List<KeyValuePair<string, RectangleF>> rects = new List<KeyValuePair<string, RectangleF>>();
        /// <summary>
        /// Empty whenever the footer is hidden, which makes the mouse handlers skip it.
        /// </summary>
        private RectangleF noteR;
        private float T;
        private float rowH = 42, gap = 3, top = 86;
        private bool squeezed, showNote;
        public event Action<string> Selected;

        public SideNav()
        {
            BackColor = Theme.Bar;
            Width = (int)D(214);
        }

        public string Current
        {
            get { return this.current; }
            // the highlight glides to the new row because Tick eases selY toward it rather than
            // jumping.
            set { if (current == value) return; current = value; Invalidate(); }
        }

        public bool Compact
        {
            get { return this.compact; }
            // compact mode also drops the footer, through the showNote check in Measure.
            set { if (compact == value) return; compact = value; Width = (int)D(value ? 64 : 214); Invalidate(); }
        }

        private float RowH { get { return this.rowH; } }

        // squeeze the header, then drop the footer, only if the section list would spill off the
        // bottom — so a cramped window still shows all entries instead of clipping them.
        private void Measure()
        {
            int n = NavSection.All.Length;
            gap = D(3);
            showNote = !compact && Note() != "";
            top = D(compact ? 64 : 86);
            squeezed = false;
            // fit() splits what's left below the header and above the footer (70dp with the note,
            // 10dp without) among n rows after n-1 gaps. For example, a 600px height with no
            // scaling, 11 sections and the note gives (600 - 86 - 70 - 30) / 11 ≈ 37.6, under the
            // 42 cap.
            Func<float> fit = delegate { return (Height - top - (showNote ? D(70) : D(10)) - (n - 1) * gap) / n; };
            rowH = Math.Min(D(42), fit());
            // shrinking the header also sets squeezed, which OnPaint uses to draw a smaller,
            // higher ghost.
            if (rowH < D(34)) { top = D(compact ? 50 : 62); squeezed = true; rowH = Math.Min(D(42), fit()); }
            // e.g. a 500px height, 11 sections and the note gives 314/11 ≈ 28.5, then 338/11 ≈
            // 30.7 with the short header, and after the note is dropped 398/11 ≈ 36.2.
            if (rowH < D(32) && showNote) { showNote = false; rowH = Math.Min(D(42), fit()); }
            // a hard floor; once it applies, nothing checks the height again, so the list can run
            // past the bottom.
            if (rowH < D(28)) { rowH = D(28); gap = D(1); }
        }

        /// <summary>
        /// e.g. row 2 with top 86, rowH 42 and gap 3 starts at 86 + 2 × 45 = 176.
        /// </summary>
        private float RowTop(int i) { return this.top + i * (this.rowH + this.gap); }

        public override bool Tick()
        {
            bool animating = false;
            // assumes 60 ticks a second; only the ghost's bob and tilt read this clock.
            T += 1f / 60;
            Measure();

            int idx = Array.FindIndex(NavSection.All, delegate (NavSection s) { return s.Key == this.current; });
            // FindIndex gives -1 when current matches no section, and the clamp then parks the
            // highlight on the first row.
            this.selTarget = RowTop(Math.Max(0, idx));
            if (this.selY < 0) { this.selY = this.selTarget; animating = true; }
            if (Math.Abs(this.selY - this.selTarget) > 0.4f)
            {
                // moves 30% of the remaining gap per tick, e.g. 90px away leaves 63px, then
                // 44.1px; it snaps once within 0.4px so the animation stops.
                this.selY += (this.selTarget - this.selY) * 0.30f; animating = true;
            }
            else if (this.selY != this.selTarget) { this.selY = this.selTarget; animating = true; }

            float v;
            foreach (NavSection s in NavSection.All)
            {
                this.hover.TryGetValue(s.Key, out v);
                float tgt = this.hot == s.Key ? 1 : 0;
                // the same 30% easing toward 1 for the hot row and toward 0 for the rest, with a
                // snap under 0.01.
                if (Math.Abs(v - tgt) > 0.01f) { this.hover[s.Key] = v + (tgt - v) * 0.30f; animating = true; }
                else if (v != tgt) this.hover[s.Key] = tgt;
            }
            return animating;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Smooth(g); g.Clear(Theme.Bar);

            // measured again here so a resize that is painted before the next Tick still lays out
            // correctly.
            Measure();
            // restored at the end of the paint, so only this rail's shapes see the changed value.
            Color prevUnder = Theme.Under; Theme.Under = Theme.Bar;   // the rail is a solid slab — square the bevel against it

            using (Pen edge = new Pen(Theme.Line))
                g.DrawLine(edge, Width - 1, 0, Width - 1, Height);

            this.rects.Clear();
            float r = D(compact ? (squeezed ? 12 : 15) : (squeezed ? 14 : 17));
            float cx = compact ? Width / 2f : D(40);
            float cy = D(squeezed ? 29 : 40);

            // the little ghost sits above the nav, gently floating
            Theme.GlowFast(g, cx, cy, r * 2.4f, Theme.Cyan, 0.16f);
            // bobs ±1.5dp and tilts ±3 on two different sine speeds, so the movement doesn't
            // repeat in lockstep.
            Theme.Ghost(g, cx, cy + (float)Math.Sin(T * 1.8) * D(1.5f), r, 1, (float)Math.Sin(T * 1.1) * 3, Mood.Normal, false, 0.05f, T, false);
            if (!compact)
            {
                Theme.DrawText(g, "Ghost Setup", Theme.Heading, Theme.Fg, D(68), cy - D(17));
                Theme.DrawText(g, "version " + Updater.Current, Theme.Tiny, Theme.Dim, D(68), cy + D(3));
            }

            float inset = D(compact ? 8 : 10);
            // no highlight is drawn until the first Tick has placed it.
            if (this.selY >= 0)
            {
                // built from selY rather than RowTop, so it is drawn between rows while sliding.
                RectangleF sel = new RectangleF(inset, this.selY, Width - inset * 2 - 1, RowH);
                Theme.FillRound(g, Theme.A(Theme.Cyan, 0.13f), sel, D(11), true, true, true, true);
                Theme.DrawRound(g, Theme.A(Theme.Cyan, 0.32f), 1, sel, D(11));
                using (SolidBrush bar = new SolidBrush(Theme.Cyan))
                using (GraphicsPath bp = Theme.Round(new RectangleF(sel.X - D(1), sel.Y + RowH * 0.24f, D(3.5f), RowH * 0.52f), D(2), true, true, true, true))
                    g.FillPath(bar, bp);
            }

            for (int i = 0; i < NavSection.All.Length; i++)
            {
                NavSection sec = NavSection.All[i];
                RectangleF row = new RectangleF(inset, RowTop(i), Width - inset * 2 - 1, RowH);
                this.rects.Add(new KeyValuePair<string, RectangleF>(sec.Key, row));

                float h;
                this.hover.TryGetValue(sec.Key, out h);
                bool on = sec.Key == this.current;
                // the current row skips the hover wash because the highlight already covers it.
                if (!on && h > 0.02f)
                    Theme.FillRound(g, Theme.A(Theme.Fg, 0.06f * h), row, D(11), true, true, true, true);

                // in compact mode the icon is centred and the words are dropped
                float iconSize = D(20);
                // hover blends an idle icon up to 70% of the way from Dim toward Fg.
                Color c = on ? Theme.Cyan : Theme.Mix(Theme.Dim, Theme.Fg, h * 0.7f);
                RectangleF ic = new RectangleF(compact ? row.X + (row.Width - iconSize) / 2 : row.X + D(14), row.Y + (row.Height - iconSize) / 2, iconSize, iconSize);
                Theme.DrawIcon(g, sec.Icon, ic, c);

                int count = this.Counts(sec.Key);
                if (!compact)
                {
                    // measures the height of one line of text so the title can be centred
                    // vertically.
                    float th = Theme.Measure(g, "Ag", Theme.Body, 1000);
                    // word area ends 44dp before the right edge, leaving the badge's own space
                    Theme.DrawLine(g, sec.Title, Theme.Body, on ? Theme.Fg : Theme.Mix(Theme.Sub, Theme.Fg, h),
                        new RectangleF(row.X + D(46), row.Y + (row.Height - th) / 2, row.Width - D(90), th + D(3)));
                    if (count > 0)
                    {
                        string n = count.ToString();
                        // a pill at least 22dp wide, otherwise the text plus 14dp padding; its
                        // corner radius of bh/2 rounds the ends fully.
                        float bw = Math.Max(D(22), Theme.Width(g, n, Theme.Tiny) + D(14)), bh = D(20);
                        RectangleF bub = new RectangleF(row.Right - bw - D(10), row.Y + (row.Height - bh) / 2, bw, bh);
                        Theme.FillRound(g, Theme.A(Theme.Cyan, on ? 0.28f : 0.18f), bub, bh / 2, true, true, true, true);
                        Theme.DrawCentered(g, n, Theme.Tiny, Theme.Cyan, bub, false);
                    }
                }
                else if (count > 0)
                {
                    using (SolidBrush dot = new SolidBrush(Theme.Cyan))
                        g.FillEllipse(dot, row.Right - D(14), row.Y + D(8), D(8), D(8));
                }
            }

            // the footer line — tells you where you are in the setup, or nudges when there's news
            string note = Note();
            // cleared every paint so a hidden footer can't keep catching clicks.
            this.noteR = RectangleF.Empty;
            if (showNote && note != "")
            {
                bool noteHot = NoteHot();
                // measured at the same width as the text box below, so wrapped lines fit the
                // panel.
                float nh = Theme.Measure(g, note, Theme.Small, Width - D(56));
                // sits 24dp above the bottom, with 20dp of padding split 10 above and 10 below the
                // text.
                noteR = new RectangleF(inset, Height - D(24) - nh - D(20), Width - inset * 2 - 1, nh + D(20));
                if (noteHot)
                {
                    Theme.FillRound(g, Theme.A(Theme.Cyan, 0.10f), noteR, D(11), true, true, true, true);
                    Theme.DrawRound(g, Theme.A(Theme.Cyan, 0.30f), 1, noteR, D(11));
                }
                Theme.DrawIcon(g, noteHot ? "download" : "info", new RectangleF(this.noteR.X + D(12), this.noteR.Y + (this.noteR.Height - D(16)) / 2, D(16), D(16)), noteHot ? Theme.Cyan : Theme.Dim);
                Theme.DrawText(g, note, Theme.Small, noteHot ? Theme.Cyan : Theme.Dim, new RectangleF(this.noteR.X + D(36), this.noteR.Y + D(10), Width - D(56), nh));
            }
            Theme.Under = prevUnder;
        }

        /// <summary>
        /// the first rectangle containing the point wins; "" means the point is outside every row.
        /// </summary>
        private string HitKey(Point p)
        {
            foreach (KeyValuePair<string, RectangleF> kv in this.rects)
                if (kv.Value.Contains(p)) return kv.Key;
            return "";
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            string k = HitKey(e.Location);
            // the footer counts as hovered only when no row is under the cursor.
            if (k == "" && !noteR.IsEmpty && noteR.Contains(e.Location)) k = "~note";
            // repaints only when the hovered target changes, not on every mouse move.
            if (k != this.hot) { this.hot = k; Cursor = k != "" ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // clearing hot lets Tick fade every row's glow back to 0.
            this.hot = ""; Invalidate(); base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            string k = HitKey(e.Location);
            // the footer line opens settings
            if (k == "" && !noteR.IsEmpty && noteR.Contains(e.Location)) k = "settings";
            // the rail never changes Current itself; a subscriber has to set it for the highlight
            // to move.
            if (k != "" && this.Selected != null) this.Selected(k);
            base.OnMouseClick(e);
        }

        /// <summary>
        /// reports no key as an input key, so arrow and Tab keys keep their normal dialog handling.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return false; }
    }
}
