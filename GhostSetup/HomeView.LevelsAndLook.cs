/*
 * Lays out and paints the home view's option tiles, the expandable "What X does" cards, the
 * leveled savings block with its level choices, and the look block with a desktop preview. Layout
 * methods take a Graphics for measuring plus x, y and width, measure their text first, pass each
 * region to Add with a paint callback (and a click action for choices), and return the y where the
 * next content starts. The paint callbacks read the plan when they run, so checks, highlights and
 * the preview follow the plan at paint time. LayoutLevel and LayoutLook record Items.Count before
 * adding anything and pass it to CardAt with their final bounds. Text is drawn with Theme.Under
 * temporarily set to the colour behind it and restored afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace GhostSetup
{
    // Tiles, their details, level cards with their choices,
    // and "How it'll look" with a live preview.
    partial class HomeView : ScrollView
    {
        void PaintTile(Graphics g, Opt t, RectangleF r, bool hot)
        {
            // The animation value for this tile is the blend weight in every Mix below, so fill,
            // border, icon tint and glow all move towards cyan together; lit switches the text
            // colours once it passes the halfway point.
            float a = Anim(t.Key);
            float pad = Canvas.D(TilePad), ic = Canvas.D(TileIcon);
            bool lit = a > .5f;
            // The shadow is the card shape shifted 2 units right and 4 down, drawn before the card
            // so only its offset edge shows.
            if (hot) // soft drop shadow under a hovered card
                Theme.FillRound(g, Theme.A(Color.Black, .35f),
                    new RectangleF(r.X + Canvas.D(2), r.Y + Canvas.D(4), r.Width, r.Height),
                    Canvas.D(TilePad), true, true, true, true);
            // The base fill is the hover or plain card colour, blended by a towards a card colour
            // tinted 9% cyan.
            Color fill = Theme.Mix(hot ? Theme.CardHover : Theme.Card,
                Theme.Mix(Theme.Card, Theme.Cyan, .09f), a);
            // The gradient rectangle reaches one pixel past the card at the top and bottom, and
            // runs at 90 degrees from a fill lifted 3% towards the foreground down to the plain
            // fill.
            using (GraphicsPath p = Theme.Round(r, Canvas.D(TilePad), true, true, true, true))
            using (var b = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
                    Theme.Mix(fill, Theme.Fg, .03f), fill, 90f))
                g.FillPath(b, p);
            // The border widens with the animation, from 1 unit at a = 0 to 1.6 units at a = 1.
            Theme.DrawRound(g, Theme.Mix(Theme.A(Theme.Fg, hot ? .14f : .06f), Theme.A(Theme.Cyan, .75f), a),
                Canvas.D(1) + Canvas.D(.6f) * a, r, Canvas.D(TilePad));
            var icon = new RectangleF(r.X + pad, r.Y + pad, ic, ic);
            // No glow is drawn while the tile is fully off.
            if (a > 0) Theme.GlowFast(g, icon.X + ic / 2, icon.Y + ic / 2, ic * .95f, Theme.Cyan, (float)Math.Round(.22f * a, 2));
            Theme.FillRound(g, Theme.Mix(Theme.A(Theme.Fg, .05f), Theme.A(Theme.Cyan, .16f), a),
                icon, Canvas.D(12), true, true, true, true);
            // The icon is inset 11 units on each side inside its rounded square.
            Theme.DrawIcon(g, t.Icon, RectangleF.Inflate(icon, -Canvas.D(11), -Canvas.D(11)), Theme.Mix(Theme.Dim, Theme.Cyan, a));
            // A 22-unit check sits in the top-right corner, inside the padding.
            Theme.RoundCheck(g, new RectangleF(r.Right - pad - Canvas.D(22), r.Y + pad, Canvas.D(22), Canvas.D(22)), a, hot);
            // Text on this card is drawn against its own (hover) colour.
            var saved = Theme.Under; Theme.Under = fill;
            // Text starts 2 units above the padding so the title lines up with the top of the
            // icon.
            float tx = TileTextX(r), tw = TileTextW(r), y = r.Y + pad - Canvas.D(2);
            float th = Theme.Measure(g, t.Title, Theme.Heading, tw);
            Theme.DrawText(g, t.Title, Theme.Heading, lit ? Theme.Fg : Theme.Sub, new RectangleF(tx, y, tw, th));
            y += th + Canvas.D(3);
            float dh = Theme.Measure(g, t.Desc, Theme.Small, tw);
            Theme.DrawText(g, t.Desc, Theme.Small, lit ? Theme.Sub : Theme.Dim, new RectangleF(tx, y, tw, dh));
            // Note colour: green for the "space" tile or any note starting with "All ", cyan for
            // "startup" and "essentials", otherwise the warning colour; when the tile is not lit
            // it is dimmed.
            if (t.Note != "")
            {
                Color c = t.Key == "space" || t.Note.StartsWith("All ")
                    ? Theme.Good
                    : (t.Key == "startup" || t.Key == "essentials" ? Theme.Cyan : Theme.Warn);
                // The note box is two small lines high, so a longer note is cut off at the second
                // line.
                Theme.DrawText(g, t.Note, Theme.Small, lit ? c : Theme.Dim,
                    new RectangleF(tx, y + dh + Canvas.D(5), tw, smallH * 2));
            }
            Theme.Under = saved;
        }

        // The expandable "What X does" card. It is drawn at x, its notch pointing
        // at notchX (the centre of the block it belongs to).
        float LayoutDetails(Graphics g, Opt t, float x, float y, float w, float notchX)
        {
            // Layout for the details card: every detail is measured once here, and the paint
            // callback reuses those heights, so measuring and drawing cannot disagree.
            float pad = Canvas.D(18), inner = w - pad * 2;
            // Two columns when the card is wide enough.
            int cols = w >= Canvas.D(600) ? 2 : 1; float colGap = Canvas.D(24);
            // Each item's text is 18 units narrower than its column, which leaves room for the
            // bullet dot.
            float colW = (inner - colGap * (cols - 1)) / cols, textW = colW - Canvas.D(18);
            string head = "What " + t.Title + " does";
            float headH = Theme.Measure(g, head, Theme.Heading, inner);
            float[] heights = t.Details.Select(s => Theme.Measure(g, s, Theme.Body, textW)).ToArray();
            // Rounded-up division: for example 5 details in 2 columns give (5 + 1) / 2 = 3 rows,
            // and the last row holds one item.
            int rows = (t.Details.Length + cols - 1) / cols;
            float[] rowH = new float[rows]; float listH = 0;
            for (int r = 0; r < rows; r++)
            {
                // Items fill row by row (index r * cols + c), and a row takes the height of its
                // tallest item.
                for (int c = 0; c < cols; c++) { int i = r * cols + c; if (i < t.Details.Length) rowH[r] = Math.Max(rowH[r], heights[i]); }
                listH += rowH[r] + Canvas.D(8);
            }
            // The card starts 8 units below y, which leaves room for the notch. The trailing "- 8"
            // removes the gap added after the last row. With no details listH is 0 and the card
            // holds only the heading.
            RectangleF card = new RectangleF(x, y + Canvas.D(8), w, pad + headH + Canvas.D(10) + listH + pad - Canvas.D(8));
            // The hit area starts at y rather than at card.Y, so it also covers the notch above
            // the card.
            Add(new RectangleF(x, y, w, card.Bottom - y), (gr, hot) =>
            {
                using (GraphicsPath p = Theme.Round(card, Canvas.D(14), true, true, true, true))
                {
                    // The little pointer towards the block.
                    p.AddPolygon(new[] { new PointF(notchX - Canvas.D(9), card.Y + 1), new PointF(notchX, card.Y - Canvas.D(8)), new PointF(notchX + Canvas.D(9), card.Y + 1) });
                    using (var b = new SolidBrush(Theme.Mix(Theme.Card, Theme.Cyan, .05f))) gr.FillPath(b, p);
                }
                Theme.DrawRound(gr, Theme.A(Theme.Cyan, .3f), 1, card, Canvas.D(14));
                var saved = Theme.Under; Theme.Under = Theme.Mix(Theme.Card, Theme.Cyan, .05f);
                Theme.DrawText(gr, head, Theme.Heading, Theme.Fg, new RectangleF(x + pad, card.Y + pad, inner, headH));
                float iy = card.Y + pad + headH + Canvas.D(10);
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        int i = r * cols + c; if (i >= t.Details.Length) continue;
                        float ix = x + pad + c * (colW + colGap);
                        // The bullet is a 6-unit dot centred on the first text line (lineH / 2),
                        // not on the middle of the item.
                        using (var b = new SolidBrush(Theme.Cyan)) gr.FillEllipse(b, ix + Canvas.D(2), iy + lineH / 2 - Canvas.D(3), Canvas.D(6), Canvas.D(6));
                        Theme.DrawText(gr, t.Details[i], Theme.Body, Theme.Sub, new RectangleF(ix + Canvas.D(18), iy, textW, heights[i]));
                    }
                    iy += rowH[r] + Canvas.D(8);
                }
                Theme.Under = saved;
            });
            return card.Bottom;
        }

        // A leveled block (extra savings): the header, a row of level
        // choices, the summary line, then what each level changes.
        float LayoutLevel(Graphics g, Opt o, float x, float y, float w)
        {
            // Taken before any Add, so CardAt gets the index where this block's items start.
            int cardAt = Items.Count;
            float pad = Canvas.D(20), inner = w - pad * 2;

            // The tile part: header, live status, summaries, level choices.
            float top = y, icon = Canvas.D(TileIcon), tx = x + pad + icon + Canvas.D(14), tw = x + w - pad - tx;
            // Until plan.Programs is above zero, a measuring message is shown in place of the
            // counts.
            string now = plan.Programs > 0 ? string.Format("Right now: {0} programs running, {1} GB of memory in use",
                plan.Programs, plan.MemoryGB) : "Measuring what's running...";
            float titleH = Theme.Measure(g, o.Title, Theme.Heading, tw);
            float descH = Theme.Measure(g, o.Desc, Theme.Small, tw);
            // The header is at least as tall as the icon. It also reserves one small line for the
            // live status under the title and description.
            float headH = Math.Max(icon, titleH + Canvas.D(3) + descH + Canvas.D(8) + smallH);
            float hy = y + pad;
            Add(new RectangleF(x, hy, w, headH), (gr, hot) =>
            {
                Theme.DrawIcon(gr, o.Icon, new RectangleF(x + pad, hy, icon, icon),
                    hot ? Theme.Cyan : Theme.Dim);
                Theme.DrawText(gr, o.Title, Theme.Heading, Theme.Fg, tx, hy - Canvas.D(1));
                Theme.DrawText(gr, o.Desc, Theme.Small, Theme.Dim, tx,
                    hy + titleH + Canvas.D(3));
                Theme.DrawText(gr, now, Theme.Small, Theme.Cyan, tx,
                    hy + titleH + Canvas.D(3) + descH + Canvas.D(8));
            });
            y = hy + headH + Canvas.D(16);

            // Level choices: all in one row when wide, else one per row so
            // every choice gets its full width.
            int n = Math.Max(1, o.Values.Length);
            // Example: with 3 levels they sit side by side once the inner width reaches
            // Canvas.D(540). Below that perRow is 1 and each level is a full-width row. n is at
            // least 1, so the divisions here never divide by zero.
            int perRow = inner >= Canvas.D(540) ? n : 1;
            float gap = Canvas.D(12), cw = (inner - gap * (perRow - 1)) / perRow;
            float hh = Theme.Measure(g, "Ag", Theme.Heading, 1000);
            // These heights must match the layout in PaintLevelChoice. The wide form adds 14
            // padding, a 36-unit meter and a 12 gap before the heading. The compact form has no
            // meter and starts the heading 12 units down.
            float ch = perRow == 1
                ? Canvas.D(12) + hh + Canvas.D(3) + smallH * 2 + Canvas.D(14)
                : Canvas.D(14) + Canvas.D(36) + Canvas.D(12) + hh + Canvas.D(3) + smallH * 2 + Canvas.D(16);
            for (int i = 0; i < o.Values.Length; i++)
            {
                // The loop values are copied into locals so each click and paint closure keeps its
                // own level.
                string v = o.Values[i]; int level = i; string label = o.Label(i);
                var r = new RectangleF(x + pad + (i % perRow) * (cw + gap), y + (i / perRow) * (ch + gap), cw, ch);
                Add(r, (gr, hot) => PaintLevelChoice(gr, o, v, label, level, r, hot, perRow == 1), () => ChooseValue(o.Key, v));
            }
            // Example: 3 levels with perRow 1 take 3 rows, that is 3 * ch + 2 * gap, and then a
            // 14-unit gap follows.
            y += (float)Math.Ceiling((float)n / perRow) * (ch + gap) - gap + Canvas.D(14);

            // Summary lines, each with a check that shows whether it is on.
            float sumH = o.Summaries.Select(s => Theme.Measure(g, s, Theme.Heading, inner)).DefaultIfEmpty(0).Max();
            // One row of that height for each entry of Ours, one under the other.
            float sy = y, rowsH = o.Ours.Length * (sumH + Canvas.D(6));
            Add(new RectangleF(x + pad, sy, inner, rowsH), (gr, hot) =>
            {
                // Each entry of Ours reads o.Summaries[i], so Summaries must have at least as many
                // entries as Ours.
                for (int i = 0; i < o.Ours.Length; i++)
                {
                    // The check is read from the plan at paint time, so it changes when the level
                    // choice changes, without a new layout.
                    bool on = plan.Get(o.Ours[i]);
                    float ry = sy + i * (sumH + Canvas.D(6));
                    RectangleF row = new RectangleF(x + pad, ry, inner, sumH);
                    RectangleF cr = new RectangleF(row.X, ry + (sumH - Canvas.D(18)) / 2, Canvas.D(18), Canvas.D(18));
                    if (on) Theme.RoundCheck(gr, cr, 1, false);
                    else using (Pen p = new Pen(Theme.Off, Canvas.D(1.3f))) gr.DrawEllipse(p, RectangleF.Inflate(cr, -Canvas.D(1), -Canvas.D(1)));
                    Color c = Theme.Under; Theme.Under = Theme.Card;
                    Theme.DrawText(gr, o.Summaries[i], Theme.Heading, on ? Theme.Fg : Theme.Dim, row.X + Canvas.D(24), ry);
                    Theme.Under = c;
                }
            });
            y += rowsH;

            if (o.Details.Length > 0)
            {
                bool open = expanded == o.Key;
                string link = open ? "Hide details  ▴" : "Exactly what changes  ▾";
                // The width is always measured from the longer "Exactly what changes" text, so the
                // link area keeps the same size when its text changes to "Hide details".
                var lr = new RectangleF(x + pad - Canvas.D(8), y, Theme.Width(g, "Exactly what changes  ▾", Theme.Small) + Canvas.D(16), Canvas.D(24));
                Add(lr, (gr, hot) => Theme.DrawLine(gr, link, Theme.Small, hot ? Theme.Fg : Theme.Sub, lr),
                    () => { ToggleDetails(o); ScrollTo(lr.Y - Canvas.D(40), false); });
                y += Canvas.D(24);

                // The level details are laid out only while this option is the one expanded.
                if (open) y = LayoutLevelDetails(g, o, x + pad, y + Canvas.D(8), inner);
            }
            y += pad - Canvas.D(6);
            // The final y, including bottom padding, closes the card that started at top.
            CardAt(cardAt, x, top, w, y);
            return y;
        }

        // Each detail may be prefixed "light|" or "ultra|" to mark the level
        // that includes it. Unmarked details belong to every level.
        static int DetailLevel(string d) { return d.StartsWith("light|") ? 1 : d.StartsWith("ultra|") ? 2 : 0; }
        /// <summary>
        /// Returns the text after the first '|'; text with no '|' is returned unchanged.
        /// </summary>
        static string DetailText(string d) { int i = d.IndexOf('|'); return i >= 0 ? d.Substring(i + 1) : d; }

        // Columns of checks, each ticked when the chosen level includes it,
        // then the notes that hold at every level.
        float LayoutLevelDetails(Graphics g, Opt o, float x, float y, float w)
        {
            // Two columns once the width reaches Canvas.D(560). Marked details ("savers") fill the
            // columns, and unmarked notes follow in one full-width column.
            int cols = w >= Canvas.D(560) ? 2 : 1;
            float colGap = Canvas.D(24), colW = (w - colGap * (cols - 1)) / cols;
            float textW = colW - Canvas.D(26);
            var savers = o.Details.Where(d => DetailLevel(d) > 0).ToList();
            var notes = o.Details.Where(d => DetailLevel(d) == 0).ToList();
            int rows = (savers.Count + cols - 1) / cols;
            for (int r = 0; r < rows; r++)
            {
                float rh = 0;
                for (int c = 0; c < cols; c++)
                {
                    // Level-2 items are measured with "  (Lightest)" appended even though that
                    // suffix only shows while they are off, so the row height fits both states.
                    int i = r * cols + c; if (i < savers.Count) rh = Math.Max(rh, Theme.Measure(g,
                        DetailText(savers[i]) + (DetailLevel(savers[i]) == 2 ? "  (Lightest)" : ""), Theme.Small, textW));
                }
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c; if (i >= savers.Count) continue;
                    string item = savers[i]; float ix = x + c * (colW + colGap), iy = y, ih = rh;
                    Add(new RectangleF(ix, iy, colW, ih), (gr, hot) =>
                    {
                        // A detail is ticked when the chosen value's index is at least the
                        // detail's level. Example: Values at index 1 ticks "light|" items but not
                        // "ultra|" items. If the current pick is not in Values, idx is -1 and
                        // nothing is ticked.
                        int idx = Array.IndexOf(o.Values, plan.Pick(o.Key));
                        bool on = idx >= DetailLevel(item);
                        // The 14-unit check is centred on the first small text line.
                        var cr = new RectangleF(ix, iy + (smallH - Canvas.D(14)) / 2, Canvas.D(14), Canvas.D(14));
                        if (on) Theme.RoundCheck(gr, cr, 1, false);
                        else using (Pen p = new Pen(Theme.Off, Canvas.D(1.3f))) gr.DrawEllipse(p, RectangleF.Inflate(cr, -Canvas.D(1), -Canvas.D(1)));
                        Color c2 = Theme.Under; Theme.Under = Theme.Card;
                        string text = DetailText(item) + (DetailLevel(item) == 2 && !on ? "  (Lightest)" : "");
                        Theme.DrawText(gr, text, Theme.Small, on ? Theme.Sub : Theme.Dim, new RectangleF(ix + Canvas.D(24), iy, textW, ih));
                        Theme.Under = c2;
                    });
                }
                y += rh + Canvas.D(8);
            }
            foreach (string s in notes)
            {
                string text = DetailText(s);
                // Each note is at least 16 units tall, so the icon still fits beside a short line.
                float rh = Math.Max(Theme.Measure(g, text, Theme.Small, w - Canvas.D(26)), Canvas.D(16));
                float iy = y + Canvas.D(4);
                Add(new RectangleF(x, iy, w, rh), (gr, hot) =>
                {
                    Theme.DrawIcon(gr, "privacy", new RectangleF(x, iy + (smallH - Canvas.D(15)) / 2, Canvas.D(15), Canvas.D(15)), Theme.Good);
                    Color c = Theme.Under; Theme.Under = Theme.Card;
                    Theme.DrawText(gr, text, Theme.Small, Theme.Good, new RectangleF(x + Canvas.D(24), iy, w - Canvas.D(26), rh));
                    Theme.Under = c;
                });
                // Each note gets 4 units above and below it.
                y = iy + rh + Canvas.D(4);
            }
            return y;
        }

        void PaintLevelChoice(Graphics g, Opt o, string value, string label, int level, RectangleF r, bool hot, bool compact)
        {
            // A choice is "on" only when the plan's pick for this option equals this exact value.
            bool on = plan.Pick(o.Key) == value;
            Color fill = on ? Theme.Mix(Theme.Card, Theme.Cyan, .09f) : (hot ? Theme.CardHover : Theme.Mix(Theme.Card, Theme.Bg, .45f));
            if (on) Theme.GlowFast(g, r.X + r.Width / 2, r.Y + r.Height / 2, r.Width * .6f, Theme.Cyan, .08f);
            Theme.FillRound(g, fill, r, Canvas.D(14), true, true, true, true);
            Theme.DrawRound(g, on ? Theme.A(Theme.Cyan, .8f) : (hot ? Theme.Off : Theme.Line), on ? Canvas.D(1.6f) : 1, r, Canvas.D(14));

            float pad = Canvas.D(14), x = r.X + pad, inner = r.Width - pad * 2, y = r.Y + pad;
            if (!compact)
            {
                // The meter: fewer lit bars for the lighter levels.
                int bars = MeterBars.Length, lit = level == 0 ? 13 : level == 1 ? 8 : 4;
                float sw = inner / bars, full = Canvas.D(36);
                for (int i = 0; i < bars; i++)
                {
                    // Each bar is at least 4 units tall, scaled from the 36-unit meter height, and
                    // bottom-aligned to the meter.
                    float bh = Math.Max(Canvas.D(4), full * MeterBars[i]);
                    // Each bar fills the middle 64% of its slot, leaving 18% on each side.
                    var br = new RectangleF(x + i * sw + sw * .18f, y + full - bh, sw * .64f, bh);
                    // Unlit bars are faint. Lit bars use the warning colour for level 0 and cyan
                    // for other levels, brighter when the choice is selected.
                    Color c = i >= lit ? Theme.A(Theme.Fg, .07f) : (level == 0 ? Theme.A(Theme.Warn, .75f) : Theme.A(Theme.Cyan, on ? .95f : .6f));
                    Theme.FillRound(g, c, br, Math.Min(br.Width / 2, Canvas.D(2)), true, true, true, true);
                }
                y += full + Canvas.D(12);
            }
            else y = r.Y + Canvas.D(12);
            var saved = Theme.Under; Theme.Under = fill;
            float hh = Theme.Measure(g, "Ag", Theme.Heading, 1000);
            // The label leaves 30 units on the right so it does not run under the check.
            Theme.DrawLine(g, label, Theme.Heading, on ? Theme.Cyan : Theme.Fg, new RectangleF(x, y, inner - Canvas.D(30), hh + Canvas.D(2)));
            y += hh + Canvas.D(3);
            string first, second;
            LevelNotes(value, out first, out second);
            Theme.DrawLine(g, first, Theme.Small, level == 0 ? Theme.Dim : (on ? Theme.Good : Theme.Sub), new RectangleF(x, y, inner, smallH + Canvas.D(2)));
            Theme.DrawLine(g, second, Theme.Small, Theme.Dim, new RectangleF(x, y + smallH + Canvas.D(1), inner, smallH + Canvas.D(2)));
            Theme.Under = saved;
            // The check's y uses the same 12 or 14 + 36 + 12 offsets as the heading, so it lines
            // up with the label.
            Theme.RoundCheck(g, new RectangleF(r.Right - pad - Canvas.D(20),
                compact ? r.Y + Canvas.D(12) : r.Y + Canvas.D(14) + Canvas.D(36) + Canvas.D(12), Canvas.D(20), Canvas.D(20)), on ? 1 : 0, hot);
        }

        // The two lines under a level choice: what it frees now, as measured,
        // and what else it does.
        void LevelNotes(string value, out string first, out string second)
        {
            // "keep" never looks up a measured saving.
            if (value == "keep") { first = "No change"; second = "Everything keeps running as now"; return; }
            LiteSaving s;
            // With no measurement for this value yet, the first line says it is still measuring.
            if (!plan.LiteSavings.TryGetValue(value, out s)) { first = "Measuring..."; second = ""; }
            else if (s.MB >= 15) first = string.Format("Frees about {0} MB now", s.MB);
            else first = value == "light" ? "Already lean here" : "Frees a little now";
            // The second line depends only on the value and the service host count, not on whether
            // a saving was measured.
            second = value == "light"
                ? "Stops Edge and Widgets creeping back"
                : (plan.ServiceHosts > 0 ? string.Format("Plus {0} service processes grouped", plan.ServiceHosts) : "Plus fewer service processes");
        }

        // The "How it'll look" block: a live preview beside the wallpaper
        // and accent choices.
        float LayoutLook(Graphics g, float x, float y, float w)
        {
            // Either option may be missing. The title falls back to "Look", and the wallpaper or
            // accent section is skipped when its option is not there.
            Opt wall = plan.Find("wallpaper"), acc = plan.Find("accentColor");
            int cardAt = Items.Count;
            float pad = Canvas.D(20), inner = w - pad * 2;
            string title = wall != null ? wall.Title : "Look", desc = wall != null ? wall.Desc : "";
            float titleH = Theme.Measure(g, title, Theme.Heading, inner);
            float descH = Theme.Measure(g, desc, Theme.Small, inner);
            float top = y;
            Add(new RectangleF(x + pad, y + pad, inner, titleH + Canvas.D(4) + descH), (gr, hot) =>
            {
                Theme.DrawText(gr, title, Theme.Heading, Theme.Fg, x + pad, top + pad);
                Theme.DrawText(gr, desc, Theme.Small, Theme.Dim, x + pad, top + pad + titleH + Canvas.D(4));
            });
            bool side = inner >= Canvas.D(640);
            // Side by side when the inner width reaches Canvas.D(640). Then the preview takes 46%
            // of it (floored); otherwise it is at most Canvas.D(520) wide. The height is 16:9 of
            // the width: for example a width of 368 gives floor(207) = 207.
            float pw = side ? (float)Math.Floor(inner * .46f) : Math.Min(inner, Canvas.D(520));
            float ph = (float)Math.Floor(pw * 9 / 16f);
            float px = x + pad, py = y + pad + titleH + Canvas.D(4) + descH + Canvas.D(18);
            var pr = new RectangleF(px, py, pw, ph);
            // The preview's area also covers the summary line painted 8 units under the picture.
            Add(new RectangleF(pr.X, pr.Y, pr.Width, pr.Height + Canvas.D(8) + smallH), (gr, hot) => PaintPreview(gr, pr));

            // Choices: to the right of the preview when there is room.
            float cx = side ? px + pw + Canvas.D(24) : px;
            float cw = side ? inner - pw - Canvas.D(24) : inner;
            // When stacked, the choices start below the preview's caption line plus an 18-unit
            // gap.
            float cy = side ? py - Canvas.D(2) : py + ph + Canvas.D(8) + smallH + Canvas.D(18);
            if (wall != null)
            {
            cy = SubHeading(g, "WALLPAPER", cx, cy, cw);
            // Four wallpaper thumbnails per row when the column is at least Canvas.D(300) wide,
            // otherwise three. Each thumbnail is 16:9, with a label line below it.
            int n = cw >= Canvas.D(300) ? 4 : 3;
            float gap = Canvas.D(10), tw = (cw - gap * (n - 1)) / n, th = (float)Math.Floor(tw * 9 / 16f);
            float rowH = th + Canvas.D(5) + smallH + Canvas.D(8);
            for (int i = 0; i < wall.Values.Length; i++)
            {
                string v = wall.Values[i]; string label = wall.Label(i);
                var r = new RectangleF(cx + (i % n) * (tw + gap), cy + (i / n) * rowH, tw, th);
                Add(new RectangleF(r.X, r.Y, r.Width, r.Height + Canvas.D(5) + smallH),
                    (gr, hot) =>
                    {
                        PaintWallpaperPick(gr, v, label, r, hot);
                    }, () => ChooseValue("wallpaper", v));
            }
            // Rounded-up row count: for example 5 wallpapers at 4 per row take 2 rows.
            cy += (float)Math.Ceiling((float)wall.Values.Length / n) * rowH + Canvas.D(6);
            }
            if (acc != null)
            {
                cy = SubHeading(g, "WINDOW ACCENT", cx, cy, cw);
                float swatch = Canvas.D(30), gap = Canvas.D(10), swatchX = cx;
                for (int i = 0; i < acc.Values.Length; i++)
                {
                    string v = acc.Values[i];
                    // A value with no matching entry in Colors gets an empty hex string.
                    Color c = Theme.FromHex(i < acc.Colors.Length ? acc.Colors[i] : "", Color.Empty);
                    // Swatches wrap to a new row when the next one would pass the right edge of
                    // the column.
                    if (swatchX + swatch > cx + cw) { swatchX = cx; cy += swatch + gap; }
                    var r = new RectangleF(swatchX, cy, swatch, swatch);
                    // The hit area reaches 3 units beyond each swatch, which makes the small
                    // circle easier to click.
                    Add(RectangleF.Inflate(r, Canvas.D(3), Canvas.D(3)), (gr, hot) =>
                    {
                        using (var b = new SolidBrush(c)) gr.FillEllipse(b, r);
                        Theme.DrawRound(gr, plan.Pick("accentColor") == v ? Theme.Cyan : Theme.A(Theme.Fg, .2f), 1.2f, r, r.Width / 2);
                    }, () => ChooseValue("accentColor", v));
                    swatchX += swatch + gap;
                }
                cy += swatch;
            }
            // The block ends below whichever is lower: the preview with its caption, or the last
            // choice.
            float bottom = Math.Max(py + ph + Canvas.D(8) + smallH, cy) + pad;
            CardAt(cardAt, x, top, w, bottom);
            return bottom;
        }

        // A quiet caption above a group inside a block.
        float SubHeading(Graphics g, string text, float x, float y, float w)
        {
            Add(new RectangleF(x, y, w, Canvas.D(16)), (gr, hot) => Theme.DrawText(gr, text, Theme.Section, Theme.Dim, x + Canvas.D(2), y));
            // Returns the y for the content below: the 16-unit caption plus a 10-unit gap.
            return y + Canvas.D(16) + Canvas.D(10);
        }

        string LabelOf(string key, string value)
        {
            // Falls back to the raw value when the option is missing or the value is not one of
            // its Values.
            Opt o = plan.Find(key); if (o == null) return value;
            int i = Array.IndexOf(o.Values, value); return i < 0 ? value : o.Label(i);
        }

        void PaintPreview(Graphics g, RectangleF pr)
        {
            string wp = plan.Pick("wallpaper"), style = plan.Pick("taskbarStyle");
            // The key puts together every input PaintDesktop's picture depends on: wallpaper,
            // taskbar style, the widget and icon toggles, pointer and pointer colour, and the
            // accent colour. A change to any of them therefore gives a different key.
            string key = "desk-" + wp + "-" + style + "-" + (plan.Get("widget") ? "w" : "") +
                (plan.Get("hideIcons") ? "" : "i") + plan.Pick("pointer") + plan.PointerColour(Theme.Cyan).ToArgb() +
                "-" + Theme.Cyan.ToArgb();
            // The callback passes the wallpaper and style picked here, so the picture matches the
            // key it is stored under.
            Bitmap shot = Picture(key, pr, (pg, r) => PaintDesktop(pg, r, wp, style));
            Theme.Glow(g, pr.X + pr.Width / 2, pr.Y + pr.Height / 2, pr.Width * .7f, Theme.Cyan, .06f);
            DrawPicture(g, shot, pr, Canvas.D(12));
            Theme.DrawRound(g, Theme.A(Theme.Fg, .12f), 1, pr, Canvas.D(12));
            // The caption under the preview lists the labels shown for the current wallpaper,
            // accent and taskbar style.
            string summary = "Preview:  " + LabelOf("wallpaper", wp) + "  ·  " +
                LabelOf("accentColor", plan.Pick("accentColor")) + "  ·  " + LabelOf("taskbarStyle", style) + " taskbar";
            var saved = Theme.Under; Theme.Under = Theme.Card;
            Theme.DrawLine(g, summary, Theme.Small, Theme.Dim, new RectangleF(pr.X + Canvas.D(2), pr.Bottom + Canvas.D(8), pr.Width, smallH + Canvas.D(2)));
            Theme.Under = saved;
        }
    }
}
