/*
 * Lays out and paints the Install, start-up and Swap pages of the home view. Each of the three
 * Layout methods takes a Graphics, a left edge, a top y and a width. It registers hit rectangles
 * with Add, each with a paint delegate and an optional click action, then wraps what it added in a
 * card through CardAt, and returns the y below the card plus a D(24) gap. Clicks change plan
 * through ToggleInstallApp, ToggleStartup or SetSwap, and every SetSwap here is followed by
 * OnChanged. Painters read plan again each time they draw, so ticks and highlights follow the
 * current choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GhostSetup
{
    // The app pages: choosing what to install, open at start-up or swap over.
    internal partial class HomeView : ScrollView
    {
        static readonly float[] MeterBars = { 0.55f, 0.82f, 0.45f, 0.95f, 0.62f, 0.76f, 0.4f, 0.88f, 0.5f, 0.7f, 0.92f, 0.46f, 0.66f, 0.8f };

        /// <summary>
        /// Everything behind the Install tab: the apps Ghost can put on the PC,
        /// grouped by what they're for, all wrapped in one card.
        /// </summary>
        float LayoutInstall(Graphics g, float x, float y, float w)
        {
            y = LayoutPageHeader(g, "Install apps",
                "Tick the apps you'd like. They're installed quietly, straight from their " +
                "makers, and anything you already have is skipped.", x, y, w);

            // Recording the item count before adding anything lets CardAt wrap only the items this
            // page adds.
            int first = Items.Count;
            float cardTop = y;
            // Three columns from a width of D(680) up, otherwise two; at scale 1 with w = 700 that
            // gives colW = (700 - 36) / 3 ≈ 221.3.
            int cols = w >= Canvas.D(680f) ? 3 : 2;
            float px = Canvas.D(18), colW = (w - px * 2f) / cols, rowH = Canvas.D(60);
            // Groups keep the order in which they first appear in GetApps, so that list's order
            // decides the page order.
            List<string> groups = plan.GetApps.Select(a => a.Group).Distinct().ToList();

            // a little breathing room under the heading before the first group
            y += Canvas.D(6);
            foreach (var group in groups)
            {
                float gy = y + Canvas.D(12);
                Add(new RectangleF(x + px, gy, w - px * 2, Canvas.D(20)),
                    delegate(Graphics gr, bool hot) { PaintInstallGroupHeader(gr, group, x + px, gy); }, null);
                y = gy + Canvas.D(30);

                var row = plan.GetApps.Where(a => a.Group == group).ToList();
                for (int n = 0; n < row.Count; n++)
                {
                    GetApp app = row[n];
                    // Cells fill across and then down. With 3 columns, n = 4 lands in column 1,
                    // row 1; trimming D(8) and D(6) leaves gaps between neighbours.
                    RectangleF cr = new RectangleF(x + px + n % cols * colW, y + n / cols * rowH, colW - Canvas.D(8), rowH - Canvas.D(6));
                    // Already-installed apps get a null action, so clicking them does nothing and
                    // they can't be put in the plan.
                    Add(cr, delegate(Graphics gr, bool hot) { PaintInstallCell(gr, app, cr, hot); },
                        app.Installed ? null : new Action(delegate { ToggleInstallApp(app); }));
                }
                // Rows are rounded up, so 5 apps in 3 columns take ceil(1.67) = 2 rows of rowH
                // before the next group.
                y += (float)Math.Ceiling(row.Count / (float)cols) * rowH;
            }
            y += Canvas.D(12);
            CardAt(first, x, cardTop, w, y);
            return y + Canvas.D(24);
        }

        void PaintInstallCell(Graphics g, GetApp app, RectangleF cr, bool hot)
        {
            // The ticked state comes from plan.Install at paint time, not from when the layout
            // ran.
            bool on = plan.Install.Contains(app.Id);
            if (on)
                Theme.FillRound(g, Theme.A(Theme.Cyan, 0.08f), cr, Canvas.D(10), true, true, true, true);
            else if (hot)
                Theme.FillRound(g, Theme.A(Theme.Fg, 0.045f), cr, Canvas.D(10), true, true, true, true);
            if (on) Theme.DrawRound(g, Theme.A(Theme.Cyan, 0.45f), 1f, cr, Canvas.D(10));

            // The badge is a D(36) square centred vertically, drawn at 0.45 strength for installed
            // apps so they look dimmed.
            float bd = Canvas.D(36);
            Theme.AppBadge(g, new RectangleF(cr.X + Canvas.D(8), cr.Y + (cr.Height - bd) / 2f, bd, bd), app.Color, app.Letters, app.Installed ? 0.45f : 1f);
            float tx = cr.X + Canvas.D(8) + bd + Canvas.D(12);
            // The text stops D(38) short of the right edge, which leaves room for the D(20) tick
            // box placed D(30) in from that edge.
            float mr = cr.Right - Canvas.D(38);
            float tw = mr - tx;

            // Theme.Under is shared state. It is set to match this cell's background, tinted when
            // ticked, for the two text lines and then restored, so later painters see their
            // previous value.
            Color saved = Theme.Under;
            Theme.Under = on ? Theme.Mix(Theme.Card, Theme.Cyan, 0.08f) : Theme.Card;
            // Centres the name line and the small line, plus D(1) between them, inside the cell
            // height.
            float ty = cr.Y + (cr.Height - lineH - smallH - Canvas.D(1)) / 2f;
            Theme.DrawLine(g, app.Name, Theme.Body, app.Installed ? Theme.Sub : Theme.Fg, new RectangleF(tx, ty, tw, lineH + Canvas.D(3)));
            Theme.DrawLine(g, app.Installed ? "Already installed" : app.Desc, Theme.Small,
                app.Installed ? Theme.Good : Theme.Dim, new RectangleF(tx, ty + lineH + Canvas.D(1), tw, smallH + Canvas.D(2)));
            Theme.Under = saved;

            RectangleF b = new RectangleF(cr.Right - Canvas.D(30), cr.Y + (cr.Height - Canvas.D(20)) / 2f, Canvas.D(20), Canvas.D(20));
            // Installed apps show a fixed 'v' badge instead of a tick box, which matches their
            // lack of a click action.
            if (app.Installed) Theme.Badge(g, b, 'v');
            else Theme.Check(g, b, on, true, hot);
        }

        float LayoutStartup(Graphics g, float x, float y, float w)
        {
            // what starts with Windows, each one ticked on (the tick means it stops)
            y = LayoutPageHeader(g, "Faster start-up",
                "Tick the apps that shouldn't open by themselves when Windows starts. " +
                "They still open normally when you click them, and Task Manager > Startup " +
                "apps can switch them back on.", x, y, w);

            int first = Items.Count;
            float cardTop = y;
            float px = Canvas.D(18), cell = Canvas.D(48);

            y += Canvas.D(8);
            // With nothing in plan.Startup only this message is shown; the loop below then adds no
            // rows and the card still closes around the text.
            if (plan.Startup.Count == 0)
                y = AddText(g, "Nothing extra opens when Windows starts. Nice!", Theme.Body, Theme.Sub, x + px, y + Canvas.D(8), w - px * 2f) + Canvas.D(8);

            foreach (var item in plan.Startup)
            {
                // Each row is inset D(8) on both sides and is D(4) shorter than its step, so rows
                // have a gap between them.
                RectangleF rr = new RectangleF(x + Canvas.D(8), y, w - Canvas.D(16f), cell - Canvas.D(4));
                // Clicking anywhere on the row toggles that item; per the header text, a tick
                // means it will stop opening at start-up.
                Add(rr, delegate(Graphics g2, bool hot) { PaintStartupRow(g2, item, rr, hot); },
                    delegate { ToggleStartup(item); });
                y += cell;
            }
            y += Canvas.D(8);
            CardAt(first, x, cardTop, w, y);
            return y + Canvas.D(24);
        }

        /// <summary>The Swap tab: Windows' own app on one side, the lighter one on the other.</summary>
        float LayoutSwap(Graphics g, float x, float y, float w)
        {
            y = LayoutPageHeader(g, "Swap Windows apps",
                "Keep Windows' own app, or swap it for Ghost's pick: lighter, faster and " +
                "free. Ghost's picks come straight from their makers, and Windows' app is " +
                "only removed once its replacement is in (the Microsoft Store can always " +
                "put it back).", x, y, w);
            int first = Items.Count;
            float cardTop = y;
            float px = Canvas.D(18), minRowH = Canvas.D(64);
            // The wide layout gives Windows' app its own D(210) column and pushes Ghost's pick
            // right by the same amount. Narrow layout drops the column heading.
            bool wide = w >= Canvas.D(640f);

            float headY = y + Canvas.D(14);
            float ghostX0 = x + px + (wide ? Canvas.D(210) : 0);
            float swapAllW = Theme.Width(g, "Swap all", Theme.Small) + Canvas.D(18);
            float keepAllW = Theme.Width(g, "Keep all", Theme.Small) + Canvas.D(18);
            // Keep all is right-aligned and Swap all sits D(4) to its left. Each width is its text
            // width plus D(18) of padding.
            RectangleF keepAllR = new RectangleF(x + w - px - keepAllW, headY - Canvas.D(3), keepAllW, Canvas.D(24));
            RectangleF swapAllR = new RectangleF(keepAllR.X - swapAllW - Canvas.D(4), headY - Canvas.D(3), swapAllW, Canvas.D(24));
            string colHead = wide ? "WINDOWS' APP" : "";
            Add(new RectangleF(x + px, headY, w - px * 2, Canvas.D(18)),
                delegate(Graphics gr, bool hot) { PaintSwapHeadings(gr, colHead, x + Canvas.D(8), headY, ghostX0, wide); }, null);
            // The bulk links set every entry in SwapList to one value, then call OnChanged once.
            Add(swapAllR, delegate(Graphics gr, bool hot) { PaintLink(gr, swapAllR, "Swap all", hot, true); }, delegate { foreach (SwapApp s in plan.SwapList) plan.SetSwap(s.Id, true); OnChanged(); });
            Add(keepAllR, delegate(Graphics gr, bool hot) { PaintLink(gr, keepAllR, "Keep all", hot, true, true); }, delegate { foreach (SwapApp s in plan.SwapList) plan.SetSwap(s.Id, false); OnChanged(); });
            y = headY + Canvas.D(30);

            float segW = Canvas.D(136), segH = Canvas.D(32);
            foreach (SwapApp swapApp in plan.SwapList)
            {
                float badge = Canvas.D(40);
                float gx = wide ? ghostX0 + Canvas.D(10) : x + px + Canvas.D(12);
                float gtx = gx + badge + Canvas.D(12);
                // The text width runs from after the badge to D(16) before the segment control,
                // which is itself D(12) in from the row's right edge.
                float gtw = x + w - px - Canvas.D(12) - segW - Canvas.D(16f) - gtx;
                float whyH = Theme.Measure(g, swapApp.Why, Theme.Small, gtw);
                float effH = Theme.Measure(g, swapApp.Effect, Theme.Small, gtw);
    
                // Measuring "Ag" at a width of 1000 gives a single heading line's height, used to
                // size rows before painting.
                float headingH = Theme.Measure(g, "Ag", Theme.Heading, 1000);
                // In narrow layout a small line's height is reserved above the heading, since
                // Windows' app has no column of its own.
                float narrowTop = wide ? 0 : smallH + Canvas.D(6);
                // The row grows with its wrapped text but is never below minRowH. At scale 1, with
                // headingH 20, whyH 16 and effH 16 in wide layout, that is 12+0+20+2+16+3+16+12 =
                // 81.
                float rowH = Math.Max(minRowH, Canvas.D(12) + narrowTop + headingH + Canvas.D(2) + whyH + Canvas.D(3) + effH + Canvas.D(12));

                RectangleF rr = new RectangleF(x + Canvas.D(8), y, w - Canvas.D(16f), rowH);
                // The Keep/Swap chip is centred vertically and sits D(12) from the row's right
                // edge.
                RectangleF seg = new RectangleF(rr.Right - Canvas.D(12) - segW, rr.Y + (rowH - segH) / 2f, segW, segH);
                // Clicking the row itself flips this app between keep and swap.
                Add(rr, delegate(Graphics g2, bool hot) { PaintSwapRow(g2, swapApp, seg, rowH, segW, narrowTop, wide, gx, badge, gtx, gtw, whyH, effH, headingH, hot, rr, ghostX0); }, delegate { plan.SetSwap(swapApp.Id, !plan.Swaps.Contains(swapApp.Id)); OnChanged(); });
                RectangleF keepR = new RectangleF(seg.X, seg.Y, seg.Width / 2f, seg.Height);
                RectangleF swapR = new RectangleF(seg.X + seg.Width / 2f, seg.Y, seg.Width / 2f, seg.Height);
                // The chip is painted with both hover flags false, so its halves show no hover
                // highlight.
                Add(seg, delegate(Graphics gr, bool hot) { PaintSegment(gr, seg, plan.Swaps.Contains(swapApp.Id), false, false); }, null);
                // The two half-rectangles paint nothing. They only carry clicks that set, rather
                // than flip, the choice for their side.
                Add(keepR, delegate(Graphics gr, bool hot) { }, delegate { plan.SetSwap(swapApp.Id, false); OnChanged(); });
                Add(swapR, delegate(Graphics gr, bool hot) { }, delegate { plan.SetSwap(swapApp.Id, true); OnChanged(); });
                y += rowH + Canvas.D(4);
            }
            y += Canvas.D(8);
            CardAt(first, x, cardTop, w, y);
            return y + Canvas.D(24);
        }

        /// <summary>A small right-pointing arrow with rounded ends.</summary>
        static void Arrow(Graphics g, float x, float cy, float len, Color c)
        {
            using (Pen p = new Pen(c, Canvas.D(1.8f)))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;
                g.DrawLine(p, x, cy, x + len, cy);
                // The arrowhead is two strokes meeting at the tip, each reaching D(5) back and
                // D(5) up or down.
                g.DrawLines(p, new[] { new PointF(x + len - Canvas.D(5), cy - Canvas.D(5)), new PointF(x + len, cy), new PointF(x + len - Canvas.D(5), cy + Canvas.D(5)) });
            }
        }

        /// <summary>One app's pair of controls: a neat chip with Keep on the
        /// left and Swap on the right, the chosen side filled.</summary>
        void PaintSegment(Graphics g, RectangleF r, bool swap, bool hotKeep, bool hotSwap)
        {
            // A corner radius of half the height makes the chip fully rounded at the ends.
            Theme.FillRound(g, Theme.Mix(Theme.Card, Theme.Bg, 0.55f), r, r.Height / 2f, true, true, true, true);
            Theme.DrawRound(g, Theme.Line, 1f, r, r.Height / 2f);

            // Both halves are inset D(3) from the chip: Keep starts at the left edge, Swap at the
            // centre, and each is half the width minus D(3).
            RectangleF keep = new RectangleF(r.X + Canvas.D(3), r.Y + Canvas.D(3), r.Width / 2f - Canvas.D(3), r.Height - Canvas.D(6));
            RectangleF swapR = new RectangleF(r.X + r.Width / 2f, r.Y + Canvas.D(3), r.Width / 2f - Canvas.D(3), r.Height - Canvas.D(6));

            // The chosen half gets a solid fill. The other half gets only a faint tint, and only
            // while hot.
            if (!swap)
                Theme.FillRound(g, hotKeep ? Theme.Mix(Theme.CardHover, Theme.Fg, 0.06f) : Theme.CardHover, keep, keep.Height / 2f, true, true, true, true);
            else if (hotKeep)
                Theme.FillRound(g, Theme.A(Theme.Fg, 0.05f), keep, keep.Height / 2f, true, true, true, true);
            if (swap)
            {
                Theme.GlowFast(g, swapR.X + swapR.Width / 2f, swapR.Y + swapR.Height / 2f, swapR.Width * 0.7f, Theme.Cyan, 0.16f);
                Theme.FillRound(g, hotSwap ? Theme.Mix(Theme.Cyan, Color.White, 0.2f) : Theme.Cyan, swapR, swapR.Height / 2f, true, true, true, true);
            }
            else if (hotSwap)
                Theme.FillRound(g, Theme.A(Theme.Cyan, 0.14f), swapR, swapR.Height / 2f, true, true, true, true);

            Color saved = Theme.Under;
            // Under is set to the fill behind the Keep label, which is the chip colour when Swap
            // is chosen and CardHover otherwise.
            Theme.Under = swap ? Theme.Mix(Theme.Card, Theme.Bg, 0.55f) : Theme.CardHover;
            Theme.DrawCentered(g, "Keep", Theme.Body, swap ? (hotKeep ? Theme.Sub : Theme.Dim) : Theme.Fg, keep, false);
            Theme.Under = Theme.Mix(Theme.Card, Theme.Bg, 0.55f);
            if (swap) Theme.DrawCentered(g, "Swap", Theme.ButtonFont, Theme.Eye, swapR, true);

            else Theme.DrawCentered(g, "Swap", Theme.Body, hotSwap ? Theme.Cyan : Theme.Dim, swapR, false);
            Theme.Under = saved;
        }

        /// <summary>
        /// Holds one target's running counts. Min starts at long.MaxValue so the first recorded
        /// value can only lower it.
        /// </summary>
        class PingRow
        {
            public string Name = "";
            public string Target = "";
            public int Sent;
            public int Got;
            public long Sum;
            public long Min = long.MaxValue;
            public long Max;
            public bool Done;

            public double Avg
            {
                // Returns 0 when nothing has been received, avoiding a divide by zero; Sum 90 with
                // Got 3 gives 30.
                get { return Got <= 0 ? 0d : (double)Sum / Got; }
            }
        }

        /// <summary>
        /// One entry with a title, description, icon text and the action to run.
        /// </summary>
        class ToolItem
        {
            public string Title;
            public string Desc;
            public string Icon;
            public Action Run;
        }
    }
}
