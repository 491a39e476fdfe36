/*
 * FooterView is a footer strip that draws a short note with an optional icon on the left and a row
 * of pill buttons on the right, and turns mouse moves and clicks into calls to those buttons'
 * actions. Set replaces the note and the button list; each OnPaint then lays the buttons out right
 * to left and stores each one's rectangle in Btn.R. The hover, cursor and click handlers all
 * hit-test against those stored rectangles, so a button can't be hovered or clicked until it has
 * been painted once. Tick drives a slow pulsing glow behind the first enabled primary button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Drawing.Drawing2D;

namespace GhostSetup
{
    class Btn
    {
        public string Text;
        public bool Primary;
        public Action Click;
        /// <summary>
        /// Hit-test rectangle written by FooterView.OnPaint on every paint; it stays empty until
        /// the first paint.
        /// </summary>
        public RectangleF R;
        public bool Enabled = true;
        public static Btn Make(string text, bool primary, Action click, bool enabled = true)
        { return new Btn { Text = text, Primary = primary, Click = click, Enabled = enabled }; }
    }

    // The bottom strip: a one-line note, then the two or three things you can do.
    class FooterView : Canvas
    {
        List<Btn> buttons = new List<Btn>();
        string note = "", icon = "";
        /// <summary>
        /// (-1, -1) means the pointer is outside the control, so no button reads as hovered.
        /// </summary>
        Point mouse = new Point(-1, -1);
        /// <summary>
        /// Seconds of glow animation, advanced by 1/60 on each Tick and fed to the sine in OnPaint.
        /// </summary>
        float glowT;

        public FooterView()
        {
            Height = (int)D(72);
        }

        public void Set(string text, string noteIcon, params Btn[] b)
        {
            note = text ?? "";
            icon = noteIcon ?? "";
            // Copies the array, so later changes to the caller's array don't reach the footer.
            buttons = b.ToList();
            Invalidate();
        }

        // The primary button's glow edges up over a few seconds, then back down, forever.
        public override bool Tick()
        {
            var p = buttons.FirstOrDefault(x => x.Primary && x.Enabled);
            // No glow without an enabled primary button, or before a paint has given it a
            // rectangle.
            if (p == null || p.R.Width <= 0) return false;
            glowT += 1f / 60f;
            // Repaints on roughly one tick in four. Only the glow area around the button is
            // invalidated, clipped to the control below the top divider line.
            if ((int)(glowT * 60) % 4 != 0) return false;
            var area = RectangleF.Inflate(p.R, p.R.Width * 0.3f, D(14));
            Invalidate(Rectangle.Round(RectangleF.Intersect(area,
                new RectangleF(0, D(1), Width, Height))));
            return false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            g.Clear(Theme.Bar);
            // Theme.Under is switched to the bar colour only while this paints and restored at the
            // end, so the change doesn't carry over into later painting.
            var prevUnder = Theme.Under; Theme.Under = Theme.Bar;
            using (var line = new Pen(Theme.Line, 1)) g.DrawLine(line, 0, 0, Width, 0);

            float x = Width - D(20);
            float bh = D(42), by = (Height - bh) / 2f;
            // Walks backwards so the last button sits at the right edge and each earlier one goes
            // to its left. Example: text 80 wide on a primary button gives 80 + D(56) of width,
            // then a gap of D(10).
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                var b = buttons[i];
                float bw = Theme.Width(g, b.Text, Theme.ButtonFont) + D(b.Primary ? 56 : 36);
                b.R = new RectangleF(x - bw, by, bw, bh);
                x -= bw + D(10);
                bool over = b.Enabled && b.R.Contains(mouse);
                if (b.Primary)
                {
                    var fill = b.Enabled
                        ? (over ? Theme.Mix(Theme.Cyan, Theme.Fg, 0.25f) : Theme.Cyan)
                        : Theme.A(Theme.Cyan, 0.25f);
                    if (b.Enabled)
                    {
                        // pulse swings between 0 and 1. The glow alpha therefore runs from 0.08 to
                        // 0.15, or from 0.2 to 0.27 while hovered, and is rounded to two decimals.
                        float pulse = 0.5f + 0.5f * (float)Math.Sin(glowT * 2.4);
                        float a = (float)Math.Round((over ? 0.2f : 0.08f) + 0.07f * pulse, 2);
                        Theme.GlowFast(g, b.R.X + b.R.Width / 2, b.R.Y + b.R.Height / 2,
                            b.R.Width * 0.75f, Theme.Cyan, a);
                    }
                    using (var p = Theme.Round(b.R, bh / 2, true, true, true, true))
                    using (var fb = new LinearGradientBrush(
                        new RectangleF(b.R.X, b.R.Y - 1, b.R.Width, b.R.Height + 2),
                        Theme.Mix(fill, Color.White, 0.18f), fill, 90f))
                        g.FillPath(fb, p);
                    Theme.DrawCentered(g, b.Text, Theme.ButtonFont,
                        b.Enabled ? Theme.Eye : Theme.A(Theme.Eye, 0.6f), b.R, true);
                }
                else
                {
                    Theme.FillRound(g, over ? Theme.CardHover : Theme.Card, b.R, bh / 2,
                        true, true, true, true);
                    Theme.DrawRound(g, over ? Theme.Off : Theme.Line, 1, b.R, bh / 2);
                    Theme.DrawCentered(g, b.Text, Theme.ButtonFont,
                        b.Enabled ? Theme.Fg : Theme.Dim, b.R, false);
                }
            }

            // x now sits just left of the leftmost button. The note gets the space from D(24) up
            // to there, less the icon's width and gap when an icon is set.
            float noteLeft = D(24), noteWidth = x - D(24);
            if (icon != "")
            {
                float iw = D(18);
                Theme.DrawIcon(g, icon, new RectangleF(noteLeft, (Height - iw) / 2, iw, iw), Theme.Sub);
                noteLeft += iw + D(10); noteWidth -= iw + D(10);
            }
            // If the buttons leave D(40) or less, the note is skipped entirely rather than
            // squeezed.
            if (noteWidth > D(40))
            {
                // Measures "Ag" to get one line's height, so the note is centred vertically
                // whatever its text.
                float nh = Theme.Measure(g, "Ag", Theme.Body, 1000f);
                Theme.DrawLine(g, note, Theme.Body, Theme.Sub,
                    new RectangleF(noteLeft, (Height - nh) / 2f, noteWidth, nh + D(4)));
            }
            Theme.Under = prevUnder;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = e.Location;
            Cursor = buttons.Any(b => b.Enabled && b.R.Contains(mouse)) ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Resetting to (-1, -1) clears any hover highlight once the pointer leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { mouse = new Point(-1, -1); Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Uses the rectangles from the last paint; disabled buttons ignore clicks, and a
            // button with no Click action does nothing.
            var b = buttons.FirstOrDefault(x => x.Enabled && x.R.Contains(e.Location));
            if (b != null && b.Click != null) b.Click();
        }
    }
}
