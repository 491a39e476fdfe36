/*
 * Provides base controls that paint themselves and scroll smoothly. Canvas sets up double-buffered
 * user painting and offers a Tick hook for an animation timer to call. ScrollView asks a subclass
 * to lay out a list of Items in content coordinates, then paints, hit-tests and scrolls them.
 * Layout is lazy: Relayout and resizing only mark it dirty, and the next paint rebuilds the list
 * through DoLayout. Wheel, keys and ScrollTo without instant move only Target, so ScrollY catches
 * up only while something keeps calling Tick and it returns true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace GhostSetup
{
    // A control that paints itself and can be ticked by an animation timer.
    internal abstract class Canvas : Control
    {
        protected Canvas()
        {
            // The styles route all drawing through OnPaint into an off-screen buffer, and
            // ResizeRedraw repaints the whole control on any size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
        }

        // Returns true while there is still something to animate.
        public virtual bool Tick() { return false; }

        /// <summary>
        /// Every size in these controls passes through Theme.D, so constants written as D(...) are
        /// all scaled by one rule.
        /// </summary>
        protected static float D(float px) { return Theme.D(px); }
    }

    // A scrolling canvas made of laid-out items, each with its own painter
    // and an optional click.
    internal abstract class ScrollView : Canvas
    {
        /// <summary>
        /// ScrollY is the offset painted now and Target the offset being eased toward. Each write
        /// in this class goes through Clamp or eases between clamped values, so both stay between 0
        /// and MaxScroll.
        /// </summary>
        public float ScrollY;
        public float Target;
        public float ContentH;
        /// <summary>
        /// During a thumb drag, dragY and dragScroll hold the mouse Y and the ScrollY from when the
        /// drag began, and later moves are measured from that anchor.
        /// </summary>
        private bool dragging;
        private float dragY;
        private float dragScroll;

        /// <summary>
        /// Rebuilt from empty on each layout. List order is paint order, so later items paint on
        /// top and win hit tests.
        /// </summary>
        protected readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// (-1, -1) marks the mouse as outside the control.
        /// </summary>
        protected Point Mouse = new Point(-1, -1);
        private bool layoutDirty = true;

        /// <summary>
        /// R is in content coordinates, before the scroll offset is applied. Add sets Hover only
        /// for clickable items, so only those get a hot state.
        /// </summary>
        protected class Item
        {
            public RectangleF R;
            public Action<Graphics, bool> Paint;
            public Action Click;
            public bool Hover;
        }

        // Lays out the content and returns its height.
        protected abstract float DoLayout(Graphics g, float width);
        protected virtual void AfterLayout() { }
        protected virtual void PaintOverlay(Graphics g) { }

        protected Item Add(RectangleF r, Action<Graphics, bool> paint, Action click = null)
        {
            Item it = new Item { R = r, Paint = paint, Click = click, Hover = click != null };
            Items.Add(it);
            return it;
        }

        public void Relayout()
        {
            layoutDirty = true;
            Invalidate();
        }

        /// <summary>
        /// Example: ContentH 1000 and Height 400 give 600. Content shorter than the control gives
        /// 0, which turns scrolling and the thumb off.
        /// </summary>
        protected float MaxScroll { get { return Math.Max(0f, ContentH - Height); } }

        protected PointF ContentMouse
        {
            get
            {
                // The far-off sentinel keeps every item unhovered and unhit while the mouse is
                // away.
                if (Mouse.X >= 0) return new PointF(Mouse.X, Mouse.Y + ScrollY);
                return new PointF(-9999f, -9999f);
            }
        }

        private float Clamp(float v) { return Math.Max(0f, Math.Min(MaxScroll, v)); }

        public void ScrollTo(float y, bool instant)
        {
            Target = Clamp(y);
            if (instant) ScrollY = Target;
            Invalidate();
        }

        /// <summary>
        /// Reads Target rather than ScrollY, so a scroll already heading for the end counts, with
        /// D(6f) of slack.
        /// </summary>
        public bool AtBottom { get { return Target >= MaxScroll - D(6f); } }

        protected void InvalidateContent(RectangleF r)
        {
            // Shifts content coordinates into the view and widens the rect slightly. Rects wholly
            // above or below the view are skipped.
            RectangleF v = new RectangleF(r.X, r.Y - ScrollY, r.Width, r.Height);
            v.Inflate(D(2f), D(2f));
            if (v.Bottom < 0f || v.Y > Height) return;
            Invalidate(Rectangle.Round(v));
        }

        protected bool Scrolling { get { return Math.Abs(Target - ScrollY) > 0.5f; } }

        public override bool Tick()
        {
            if (Math.Abs(Target - ScrollY) > 0.5f)
            {
                // Each call closes 28% of the remaining gap. From 0 toward 100 this gives 28, then
                // 48.16, then about 62.7. The offset snaps to Target once within half a pixel, so
                // it ends exactly there.
                ScrollY += (Target - ScrollY) * 0.28f;
                if (Math.Abs(Target - ScrollY) <= 0.5f) ScrollY = Target;
                return true;
            }
            return false;
        }

        private void EnsureLayout(Graphics g)
        {
            if (!layoutDirty) return;
            layoutDirty = false;
            Items.Clear();
            // The width leaves D(12f) on the right for the scroll thumb. Both offsets are
            // re-clamped afterwards because new content may be shorter than before.
            ContentH = DoLayout(g, Width - D(12f));
            Target = Clamp(Target);
            ScrollY = Clamp(ScrollY);
            AfterLayout();
        }

        protected override void OnResize(EventArgs e)
        {
            // Only marks the layout dirty. The ResizeRedraw repaint then rebuilds it.
            layoutDirty = true;
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            g.Clear(Theme.Bg);
            // Read before EnsureLayout clears the flag.
            bool fresh = layoutDirty;
            EnsureLayout(g);
            // After a new layout everything has moved, so all of it is painted.
            Rectangle clip = fresh ? ClientRectangle : e.ClipRectangle;
            GraphicsState state = g.Save();
            g.TranslateTransform(0f, -ScrollY);
            // The clip is shifted into content coordinates to match the translated Graphics and
            // the item rects.
            PaintItems(g, ContentMouse, new RectangleF(clip.X, clip.Y + ScrollY, clip.Width, clip.Height));
            g.Restore(state);
            // Once scrolled more than a pixel, a fade over the top D(14f) shows that content lies
            // above.
            if (ScrollY > 1f)
            {
                using (LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(0f, 0f, Width, D(14f)), Theme.Bg, Theme.A(Theme.Bg, 0f), 90f))
                    g.FillRectangle(fade, 0f, 0f, Width, D(14f) - 1f);
            }
            // The thumb is drawn in view coordinates after Restore. It brightens while dragged or
            // under the mouse.
            if (MaxScroll > 0f)
            {
                RectangleF thumb = ThumbRect();
                bool hot = dragging || thumb.Contains(Mouse);
                Theme.FillRound(g, Theme.A(Theme.Fg, hot ? 0.35f : 0.14f), thumb, thumb.Width / 2f, true, true, true, true);
            }
            // The overlay paints last, untranslated, on top of items and thumb.
            PaintOverlay(g);
        }

        private void PaintItems(Graphics g, PointF mouse, RectangleF clip)
        {
            // Items whose height is not positive (zero, negative or NaN) skip the intersection
            // test and always paint. Others paint only when they meet the clip widened by D(4f).
            clip.Inflate(D(4f), D(4f));
            foreach (Item it in Items)
                if (!(it.R.Height > 0f) || it.R.IntersectsWith(clip))
                    it.Paint(g, it.Hover && it.R.Contains(mouse));
        }

        // The whole content as one picture, at the given width.
        public Bitmap RenderFull(int width)
        {
            // Measures on a throwaway 1×1 bitmap's Graphics, so no window is needed. Items now
            // hold positions for the given width rather than the control's.
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                Theme.Smooth(g);
                Items.Clear();
                ContentH = DoLayout(g, width);
            }
            // Height is at least one pixel, so empty content still gives a valid bitmap. Every
            // item paints unhovered, with no clip culling. The caller owns the returned bitmap.
            Bitmap bmp = new Bitmap(width, Math.Max(1, (int)Math.Ceiling(ContentH)), PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Theme.Smooth(g);
                g.Clear(Theme.Bg);
                foreach (Item it in Items) it.Paint(g, false);
            }
            // Items fit the render width now, so the next paint must lay out again at the
            // control's own width.
            layoutDirty = true;
            return bmp;
        }

        private RectangleF ThumbRect()
        {
            // Thumb height is the visible share of the control, at least D(40f). Height 400 over
            // ContentH 1000 gives 160, and its top then travels the remaining 240 pixels in
            // proportion to ScrollY over MaxScroll. This lets it follow the eased offset.
            float h = Math.Max(D(40f), Height * Height / Math.Max(1f, ContentH));
            float y = (Height - h) * (ScrollY / Math.Max(1f, MaxScroll));
            return new RectangleF(Width - D(9f), y, D(5f), h);
        }

        private Item HitItem(PointF p)
        {
            // Walks backwards so the last-added item, painted on top, wins. Items without a click
            // are ignored.
            for (int i = Items.Count - 1; i >= 0; i--)
                if (Items[i].Click != null && Items[i].R.Contains(p)) return Items[i];
            return null;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // A positive Delta lowers Target. A standard 120 notch moves it by 120 × D(0.9f).
            Target = Clamp(Target - e.Delta * D(0.9f));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                float track = Height - ThumbRect().Height;
                // Mouse travel along the free track maps linearly onto the scroll range and sets
                // both offsets, so dragging has no easing. Example: a track of 240 and MaxScroll
                // 600 turn a 24-pixel move into 60.
                ScrollY = Target = Clamp(dragScroll + (e.Y - dragY) * MaxScroll / Math.Max(1f, track));
            }
            Mouse = e.Location;
            // Shows a hand only over clickable items and never during a drag. The whole control is
            // invalidated so hover states repaint.
            Cursor = !dragging && HitItem(ContentMouse) != null ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Mouse = new Point(-1, -1);
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Takes focus so arrow and page keys reach OnKeyDown.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            RectangleF thumb = ThumbRect();
            // The rightmost D(16f) pixels act as the scrollbar only when there is something to
            // scroll.
            if (MaxScroll > 0f && e.X >= Width - D(16f))
            {
                // A click on the track pages; then the thumb follows the mouse.
                if (!thumb.Contains(e.Location))
                    ScrollY = Target = Clamp(ScrollY + (e.Y < thumb.Y ? -Height : Height) * 0.9f);
                dragging = true;
                dragY = e.Y;
                // Anchored after any paging, so the drag continues from the new position.
                dragScroll = ScrollY;
                Invalidate();
                return;
            }
            Item hit = HitItem(ContentMouse);
            if (hit != null)
            {
                hit.Click();
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends a drag.
            dragging = false;
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                // Without this, Up and Down are treated as navigation keys and never reach
                // OnKeyDown.
                case Keys.Up:
                case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            float by = 0f;
            if (e.KeyCode == Keys.Down) by = D(60f);
            else if (e.KeyCode == Keys.Up) by = -D(60f);
            else if (e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Space) by = Height * 0.9f;
            else if (e.KeyCode == Keys.PageUp) by = -Height * 0.9f;
            else if (e.KeyCode == Keys.Home) by = -ContentH;
            else if (e.KeyCode == Keys.End) by = ContentH;
            if (by != 0f)
            {
                // Keys move Target, so Tick animates the scroll. Home and End move by the whole
                // content height, which Clamp turns into top or bottom.
                Target = Clamp(Target + by);
                Invalidate();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        // A card behind items already laid out, inserted so it paints first.
        protected void CardAt(int index, float x, float top, float w, float bottom)
        {
            RectangleF r = new RectangleF(x, top, w, bottom - top);
            // Inserted at index, so it paints under the items that were at that position or later.
            // It has no click, so it never hovers or takes hits.
            Items.Insert(index, new Item
            {
                R = r,
                Paint = delegate(Graphics g, bool h)
                {
                    Theme.FillRound(g, Theme.Card, r, D(14f), true, true, true, true);
                    Theme.DrawRound(g, Theme.A(Theme.Fg, 0.05f), 1f, r, D(14f));
                }
            });
        }

        protected float AddText(Graphics g, string s, Font f, Color c, float x, float y, float w)
        {
            // Measured with the layout's Graphics at width w. Returns the bottom edge, the y for
            // whatever comes next.
            float h = Theme.Measure(g, s, f, w);
            Add(new RectangleF(x, y, w, h), delegate(Graphics gr, bool hov)
            {
                Theme.DrawText(gr, s, f, c, new RectangleF(x, y, w, h));
            }, null);
            return y + h;
        }

        protected float AddCentered(Graphics g, string s, Font f, Color c, float x, float y, float w)
        {
            float h = Theme.Measure(g, s, f, w);
            Add(new RectangleF(x, y, w, h), delegate(Graphics gr, bool hot)
            {
                Theme.DrawTextCentered(gr, s, f, c, new RectangleF(x, y, w, h));
            }, null);
            return y + h;
        }

        protected RectangleF AddLink(Graphics g, string text, float x, float y, Action click, bool centred = false, float w = 0f)
        {
            // The box is the text width plus D(20f) of padding and D(26f) tall. It is centred in w
            // only when centred is set; otherwise w is unused.
            float lw = Theme.Width(g, text, Theme.Small) + D(20f);
            float lh = D(26f);
            RectangleF lr = new RectangleF(centred ? x + (w - lw) / 2f : x, y, lw, lh);
            Add(lr, delegate(Graphics gr, bool hot)
            {
                if (hot) Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.13f), lr, D(8f), true, true, true, true);
                Theme.DrawCentered(gr, text, Theme.Small, Theme.Cyan, lr, false);
            }, click);
            return lr;
        }
    }
}
