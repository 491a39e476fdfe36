/*
 * Paints the home view's cards, tiles, preset pills, headings, colour notes and app, install and
 * start-up rows, and handles the clicks on them. The painters only read state: they ask plan which
 * option, preset, app or start-up item is on and draw accordingly. The click handlers change plan,
 * the open page or the expanded key, then call OnChanged, or Relayout when only the details state
 * moved. Many painters swap Theme.Under for the colour they draw on and put the saved value back
 * at the end, so text painted after them sees the caller's colour again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace GhostSetup
{
    partial class HomeView : ScrollView
    {
        // A card while a scan is on -- the same footprint as a tile, so the
        // two columns line up while it lasts. A faint shimmer bar per
        // caption.
        void PaintScanTile(Graphics g, RectangleF r)
        {
            // The card's corner radius is the same TilePad value used as the inner margin, so the
            // placeholder keeps a tile's rounded outline.
            Theme.FillRound(g, Theme.Card, r, Canvas.D(TilePad), true, true, true, true);
            // The first bar stands where the tile icon goes, a TileIcon square inset by TilePad,
            // and T is passed to every bar alike so they all shimmer in step.
            Theme.Shimmer(g, new RectangleF(
                r.X + Canvas.D(TilePad), r.Y + Canvas.D(TilePad), Canvas.D(TileIcon), Canvas.D(TileIcon)), Canvas.D(12f), T);
            // The three caption bars start at the same x offset (72) and get shorter in turn, 35%,
            // full width less 110, then 45%, mimicking a title, a caption and a status line.
            Theme.Shimmer(g, new RectangleF(
                r.X + Canvas.D(72f), r.Y + Canvas.D(18f), r.Width * 0.35f, Canvas.D(14f)), Canvas.D(7f), T);
            Theme.Shimmer(g, new RectangleF(
                r.X + Canvas.D(72f), r.Y + Canvas.D(44f), r.Width - Canvas.D(110f), Canvas.D(10f)), Canvas.D(5f), T);
            Theme.Shimmer(g, new RectangleF(
                r.X + Canvas.D(72f), r.Y + Canvas.D(62f), r.Width * 0.45f, Canvas.D(10f)), Canvas.D(5f), T);
        }

        void PaintQuickPicksLabel(Graphics g, float x, float ly, float h, float sh)
        {
            // The label is centred vertically in the row: with a row height h of 40 and a section
            // text height sh of 14 it starts 13 below ly.
            Theme.DrawText(g, "QUICK PICKS", Theme.Section,
                Theme.Dim, x + Canvas.D(2f), ly + (h - sh) / 2f);
        }

        // One preset pill: tinted and ticked while it is the active preset.
        void PaintPresetPill(Graphics gr, Preset p, RectangleF ch, float h, bool hot)
        {
            // A pill counts as active only when its key equals the plan's active preset, so at
            // most one pill is ticked at a time.
            bool a = plan.ActivePreset() == p.Key;

            // The active state wins over hover: a hovered active pill keeps its cyan tint rather
            // than the hover colour.
            Color bg = a ? Theme.Mix(Theme.Card, Theme.Cyan, 0.16f)
                         : hot ? Theme.CardHover : Theme.Card;

            // A radius of half the height gives the pill fully round ends.
            Theme.FillRound(gr, bg, ch, h / 2f, true, true, true, true);
            // Only the active pill gets the thicker cyan border; hover uses Off, and the plain
            // border stays at one pixel.
            Theme.DrawRound(gr, a ? Theme.A(Theme.Cyan, 0.8f)
                : hot ? Theme.Off : Theme.Line, a ? Canvas.D(1.4f) : 1f, ch, h / 2f);

            // The label sits on the pill's own colour.
            var under = Theme.Under;
            // Set after the fill so the label reads against bg, which may be the tint, the hover
            // colour or the card.
            Theme.Under = bg;

            // The tick sits at the pill's left and the label is centred in the rest of the pill,
            // shifted 20 right, so tick and text don't overlap.
            if (a)
            {
                // Round caps and joins keep the three-point tick from showing square corners at
                // its bend.
                using (Pen pen = new Pen(Theme.Cyan, Canvas.D(1.8f))
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                })
                    gr.DrawLines(pen, new PointF[]
                    {
                        new PointF(ch.X + Canvas.D(15f), ch.Y + h * 0.52f),
                        new PointF(ch.X + Canvas.D(19f), ch.Y + h * 0.64f),
                        new PointF(ch.X + Canvas.D(26f), ch.Y + h * 0.38f),
                    });

                Theme.DrawCentered(gr, p.Label, Theme.Body, Theme.Cyan,
                    new RectangleF(ch.X + Canvas.D(20f), ch.Y, ch.Width - Canvas.D(20f), ch.Height), false);
            }
            else
            {
                Theme.DrawCentered(gr, p.Label, Theme.Body,
                    hot ? Theme.Fg : Theme.Sub, ch, false);
            }

            // Restores the caller's value so painting after this pill doesn't inherit the pill's
            // colour.
            Theme.Under = under;
        }

        void PickPreset(Preset p)
        {
            // The plan applies the preset's settings; OnChanged then lets the view react to the
            // new plan.
            plan.ApplyPreset(p.Key);
            OnChanged();
        }

        // Clicking a tile: an install tile opens its page, the swap tile
        // goes through the plan's swap switch, every other tile toggles.
        void ToggleTile(Opt t)
        {
            // This check comes first, so an install tile never toggles its own key, whatever that
            // key is.
            if (t.Page == "install")
            {
                // Only the page changes here, so OnChanged is not called.
                Page = "install";
                return;
            }
            // The swap key goes through SetSwapSwitch rather than Set, flipping from its current
            // value the same way.
            if (t.Key == "swap")
                plan.SetSwapSwitch(!plan.Get(t.Key));
            else
                plan.Set(t.Key, !plan.Get(t.Key));
            OnChanged();
        }

        /// <summary>
        /// Only switches the visible page; the plan is left as it is.
        /// </summary>
        void OpenTilePage(Opt t)
        {
            Page = t.Page;
        }

        void ToggleDetails(Opt t)
        {
            // Clicking the tile that is open closes it by clearing expanded; clicking any other
            // tile opens that one, so only one tile is expanded at a time.
            expanded = expanded == t.Key ? "" : t.Key;
            // Relayout is needed because showing or hiding details changes the tile's height.
            Relayout();
        }

        void ToggleDetails(Opt o, bool open)
        {
            // Here the caller says whether the panel is open now: true closes it, false opens it
            // for this option.
            expanded = open ? "" : o.Key;
            Relayout();
        }

        void PaintTilePageLink(Graphics gr, Opt t, RectangleF lr, bool hot)
        {
            // The link is drawn in its active style while the option is on, and always for install
            // tiles, which have no on/off state.
            PaintLink(gr, lr, PageLinkText(t), hot, plan.Get(t.Key) || t.Page == "install", false);
        }

        void PaintTileDetailsLink(Graphics gr, Opt t, RectangleF dr, bool hot)
        {
            // The wording and arrow follow whether this tile is the expanded one.
            PaintLink(gr, dr, expanded == t.Key ? "Hide details  ▴" : "What changes?  ▾", hot, true, true);
        }

        // A tile's icon, title, caption and the line that says what turning
        // the option on does.
        void PaintTileBody(Graphics g, Opt o, float left, float hy, float icon,
            float tx, float tw, float titleH, float descH, string now)
        {
            // The icon is a square of side icon with its top-left at left, hy; the glow is centred
            // on it.
            RectangleF iconR = new RectangleF(left, hy, icon, icon);

            // A cyan glow behind the tile's icon.
            Theme.GlowFast(g, iconR.X + icon / 2f, iconR.Y + icon / 2f,
                icon * 0.95f, Theme.Cyan, 0.22f);
            Theme.FillRound(g, Theme.A(Theme.Cyan, 0.16f), iconR, Canvas.D(12f),
                true, true, true, true);
            Theme.DrawIcon(g, o.Icon,
                RectangleF.Inflate(iconR, -Canvas.D(11f), -Canvas.D(11f)), Theme.Cyan);

            // Inside the tile, so every line here sits on the CARD.
            Color under = Theme.Under;
            Theme.Under = Theme.Card;

            Theme.DrawText(g, o.Title, Theme.Heading, Theme.Fg,
                new RectangleF(tx, hy - Canvas.D(2f), tw, titleH));

            Theme.DrawText(g, o.Desc, Theme.Small, Theme.Sub,
                new RectangleF(tx, hy - Canvas.D(2f) + titleH + Canvas.D(3f), tw, descH));

            Theme.DrawLine(g, now, Theme.Small, Theme.Dim,
                new RectangleF(tx, hy - Canvas.D(2f) + titleH + Canvas.D(3f) + descH + Canvas.D(8f), tw,
                    smallH + Canvas.D(2f)));

            Theme.Under = under;
        }

        float MeasureBody(Graphics g, string s, float width)
        {
            return Theme.Measure(g, s, Theme.Body, width);
        }

        float MeasureSmall(Graphics g, string s, float width)
        {
            return Theme.Measure(g, s, Theme.Small, width);
        }

        float MeasureMakeoverDesc(Graphics g, Opt o, float cw)
        {
            // The caption is measured 28 narrower than the card, so the measured height matches
            // text laid out inside the card's margins.
            return Theme.Measure(g, o.Desc, Theme.Small, cw - Canvas.D(28f));
        }

        // The summary of the value an option has now; empty when it has none.
        string CurrentSummary(Opt o)
        {
            // IndexOf gives -1 when the current pick is not among the option's values.
            int i = Array.IndexOf(o.Values, plan.Pick(o.Key));
            // Both bounds are checked: with three values and only two summaries, a pick of the
            // third value gives index 2, which is past the summaries and yields an empty string,
            // as does a pick not found.
            return i >= 0 && i < o.Summaries.Length ? o.Summaries[i] : "";
        }

        void PaintChoiceSummary(Graphics g, Opt o, RectangleF r)
        {
            string summary = CurrentSummary(o);
            Color under = Theme.Under;
            Theme.Under = Theme.Card;
            Theme.DrawText(g, summary, Theme.Body, Theme.Sub, r);
            Theme.Under = under;
        }

        void ChooseValue(string key, string value)
        {
            // SetPick stores the chosen value for the key; OnChanged follows so the view reflects
            // the new choice.
            plan.SetPick(key, value);
            OnChanged();
        }

        // A card's title and the caption under it, both on the card.
        void PaintCardHeading(Graphics g, string title, string desc,
            float left, float top, float width, float titleH, float descH)
        {
            Color under = Theme.Under;
            Theme.Under = Theme.Card;
            Theme.DrawText(g, title, Theme.Heading, Theme.Fg,
                new RectangleF(left, top, width, titleH));
            // The caption starts 4 below the title's box, whatever the title's real text height
            // is.
            Theme.DrawText(g, desc, Theme.Small, Theme.Sub,
                new RectangleF(left, top + titleH + Canvas.D(4f), width, descH));
            Theme.Under = under;
        }

        void PaintChoiceHeading(Graphics g, Opt o, float left, float top,
            float width, float titleH, float descH)
        {
            // A choice card's caption is the summary of its current value, so it changes as the
            // user picks.
            PaintCardHeading(g, o.Title, CurrentSummary(o), left, top, width, titleH, descH);
        }

        void PaintMakeoverHeading(Graphics g, float left, float top,
            float width, float titleH, float descH)
        {
            PaintCardHeading(g, MakeoverTitle, MakeoverDesc, left, top, width, titleH, descH);
        }

        // The taskbar card: its own card, its title, and its caption -- or
        // the chosen value's summary where it has no caption.
        void PaintTaskbarHeading(Graphics g, Opt o, RectangleF card, float left,
            float top, float width, float titleH, float descH)
        {
            // The card gets a faint outline at 5% of the foreground colour on top of its fill,
            // both with radius 14.
            Theme.FillRound(g, Theme.Card, card, Canvas.D(14f), true, true, true, true);
            Theme.DrawRound(g, Theme.A(Theme.Fg, 0.05f), 1f, card, Canvas.D(14f));

            string desc = o.Desc;
            // Only an exactly empty caption falls back to the summary.
            if (desc == "")
                desc = CurrentSummary(o);

            PaintCardHeading(g, o.Title, desc, left, top, width, titleH, descH);
        }

        // A section label with the chosen value's name beside it.
        void PaintSectionNote(Graphics g, string heading, string note, float left, float top)
        {
            Theme.DrawText(g, heading, Theme.Section, Theme.Dim,
                left + Canvas.D(2f), top);
            // The heading's width places the note after it: the note starts 8 past the heading's
            // end.
            float hw = Theme.Width(g, heading, Theme.Section);

            Color under = Theme.Under;
            Theme.Under = Theme.Card;
            // The note is drawn 1 above the heading's top to line up with the heading text.
            Theme.DrawText(g, "·  " + note, Theme.Small, Theme.Sub,
                left + Canvas.D(2f) + hw + Canvas.D(8f), top - Canvas.D(1f));
            Theme.Under = under;
        }

        void PaintAccentLabel(Graphics g, Opt acc, float cx, float hy)
        {
            // An accent value not in the list leaves the note empty rather than failing.
            int i = Array.IndexOf(acc.Values, plan.Pick("accentColor"));
            string name = i >= 0 ? acc.Label(i) : "";
            PaintSectionNote(g, "COLOUR", name, cx, hy);
        }

        void PaintPointerColourLabel(Graphics g, Opt colours, Opt o, float left, float hy)
        {
            int i = Array.IndexOf(colours.Values, plan.Pick(colours.Key));
            string style = plan.Pick(o.Key);
            // The suffix depends on the pointer style: small adds a note that it is always red, a
            // style in CursorArt.Styles adds nothing, and any other style says the colour is for
            // the gaming and Ghost styles.
            string cnote = (i >= 0 ? colours.Label(i) : "")
                + (style == "small" ? "   (the small crosshair is always red)"
                    : CursorArt.Styles.Contains(style) ? "" : "   (for the gaming and Ghost styles)");
            PaintSectionNote(g, "POINTER COLOUR", cnote, left, hy);
        }

        void PaintColourSwatch(Graphics g, string key, RectangleF sr, string value, string hex, bool hot)
        {
            // An empty hex string gives cyan directly without calling FromHex.
            PaintSwatch(g, key, sr, value, hex == "" ? Theme.Cyan : Theme.FromHex(hex, Theme.Cyan), hot);
        }

        void ToggleOption(Opt o)
        {
            // Flips the stored on/off value for the option and then reports the change.
            plan.Set(o.Key, !plan.Get(o.Key));
            OnChanged();
        }

        // One ticked row: a check at the left, the option's title after it.
        void PaintKeyboardOption(Graphics g, Opt o, RectangleF cb, float h, bool hot)
        {
            if (hot) Theme.FillRound(g, Theme.A(Theme.Fg, 0.04f), cb, Canvas.D(8f), true, true, true, true);
            // The 20-square check box sits 8 in from the row's left and centred vertically; the
            // title starts 12 after the box.
            RectangleF box = new RectangleF(cb.X + Canvas.D(8f), cb.Y + (h - Canvas.D(20f)) / 2f, Canvas.D(20f), Canvas.D(20f));
            // The box is ticked from the plan, so it shows the option's stored state rather than
            // anything kept by the row.
            Theme.Check(g, box, plan.Get(o.Key), true, hot);
            Theme.DrawLine(g, o.Title, Theme.Body, hot ? Theme.Fg : Theme.Sub, new RectangleF(box.Right + Canvas.D(12f), cb.Y + (h - lineH) / 2f, cb.Right - box.Right - Canvas.D(TilePad), lineH + Canvas.D(4f)));
        }

        void PaintUndoButton(Graphics g, RectangleF undoLink, bool hot)
        {
            if (hot) Theme.FillRound(g, Theme.A(Theme.Cyan, 0.13f), undoLink, Canvas.D(8f), true, true, true, true);
            // The 14-square icon sits 10 in from the left and the text starts 30 in, leaving a 6
            // gap after the icon; both turn cyan on hover.
            Theme.DrawIcon(g, "undo", new RectangleF(undoLink.X + Canvas.D(10f), undoLink.Y + (undoLink.Height - Canvas.D(14f)) / 2f, Canvas.D(14f), Canvas.D(14f)), hot ? Theme.Cyan : Theme.Sub);
            Theme.DrawText(g, "Undo an earlier run", Theme.Small, hot ? Theme.Cyan : Theme.Sub,
                undoLink.X + Canvas.D(30f), undoLink.Y + (undoLink.Height - smallH) / 2f);
        }

        // A group's name, with its note after it up to the All link.
        void PaintAppGroupHeader(Graphics g, string name, string note,
            float left, float gy, float nameW, RectangleF allR)
        {
            Color under = Theme.Under;
            Theme.Under = Theme.Card;

            Theme.DrawText(g, name, Theme.Heading, Theme.Fg,
                left + Canvas.D(2f), gy);
            // With no note, only the name is drawn.
            if (!string.IsNullOrEmpty(note))
                Theme.DrawLine(g, "—  " + note, Theme.Small, Theme.Dim,
                    new RectangleF(left + nameW + Canvas.D(12f), gy + Canvas.D(3f),
                        allR.X - (left + nameW + Canvas.D(20f)), smallH + Canvas.D(2f)));

            Theme.Under = under;
        }

        void SelectAllApps(List<AppEntry> list)
        {
            // Each pattern is added for every app in the group, so a group that is partly selected
            // becomes fully selected.
            foreach (AppEntry a in list)
                plan.Apps.Add(a.Pattern);
            OnChanged();
        }

        void SelectNoApps(List<AppEntry> list)
        {
            // Removing a pattern that isn't selected has no effect, so this also works when the
            // group is partly selected.
            foreach (AppEntry a in list)
                plan.Apps.Remove(a.Pattern);
            OnChanged();
        }

        void PaintAppRow(Graphics g, AppEntry entry, RectangleF cr, bool hot)
        {
            if (hot) Theme.FillRound(g, Theme.A(Theme.Fg, 0.045f), cr, Canvas.D(8f), true, true, true, true);
            RectangleF box = new RectangleF(cr.X + Canvas.D(8f), cr.Y + (cr.Height - Canvas.D(18f)) / 2f, Canvas.D(18f), Canvas.D(18f));

            // An app shows ticked exactly when its pattern is in plan.Apps.
            Theme.Check(g, box, plan.Apps.Contains(entry.Pattern), true, hot);

            Color under = Theme.Under;
            Theme.Under = Theme.Card;
            Theme.DrawLine(g, entry.Name, Theme.Body, Theme.Fg,
                new RectangleF(box.Right + Canvas.D(10f), cr.Y + (cr.Height - lineH) / 2f,
                    cr.Right - box.Right - Canvas.D(14f), lineH + Canvas.D(4f)));
            Theme.Under = under;
        }

        void ToggleApp(AppEntry entry)
        {
            // When Remove finds nothing to take out, the pattern is added instead, so one call
            // flips the app's state.
            if (!plan.Apps.Remove(entry.Pattern)) plan.Apps.Add(entry.Pattern);
            OnChanged();
        }

        void PaintInstallGroupHeader(Graphics g, string name, float left, float gy)
        {
            Color under = Theme.Under;
            Theme.Under = Theme.Card;
            Theme.DrawText(g, name, Theme.Heading, Theme.Fg, left + Canvas.D(2f), gy);
            Theme.Under = under;
        }

        void ToggleInstallApp(GetApp app)
        {
            // The plan owns the install choice; this only flips it by the app's Id and reports the
            // change.
            plan.ToggleInstall(app.Id);
            OnChanged();
        }

        // A start-up program: a check that keeps it from opening at
        // start-up, its name, what it will do, and a badge where turning it
        // off is suggested.
        void PaintStartupRow(Graphics g, StartupItem it, RectangleF rr, bool hot)
        {
            // Here a ticked box means the item is kept off at start-up, so the tick is the stored
            // off state, not on.
            bool off = plan.StartupOff.Contains(it.Id);
            if (hot) Theme.FillRound(g, Theme.A(Theme.Fg, 0.045f), rr, Canvas.D(10f), true, true, true, true);

            RectangleF box = new RectangleF(rr.X + Canvas.D(12f), rr.Y + (rr.Height - Canvas.D(20f)) / 2f, Canvas.D(20f), Canvas.D(20f));
            Theme.Check(g, box, off, true, hot);

            Color under = Theme.Under;
            Theme.Under = Theme.Card;

            // The badge width is the text width plus 20 of padding, or zero when there is no
            // badge.
            float badgeW = it.Suggested ? Theme.Width(g, "Suggested", Theme.Small) + Canvas.D(20f) : 0f;
            // The name's width leaves room at the right for the badge and the state text: it is
            // the row's width after the box, less 30, the badge width and a fixed 90.
            Theme.DrawLine(g, it.Name, Theme.Body, Theme.Fg,
                new RectangleF(box.Right + Canvas.D(14f), rr.Y + (rr.Height - lineH) / 2f,
                    rr.Right - box.Right - Canvas.D(30f) - badgeW - Canvas.D(90f), lineH + Canvas.D(4f)));

            string state = off ? "Won't open at start-up" : "Opens at start-up";
            // The state text is right-aligned, ending 14 from the row's right edge.
            float stateW = Theme.Width(g, state, Theme.Small);
            Theme.DrawText(g, state, Theme.Small, off ? Theme.Cyan : Theme.Dim,
                rr.Right - Canvas.D(14f) - stateW, rr.Y + (rr.Height - smallH) / 2f);

            if (it.Suggested)
            {
                // The badge sits 12 left of the state text, so its right edge follows the state
                // text's width.
                RectangleF badge = new RectangleF(rr.Right - Canvas.D(14f) - stateW - Canvas.D(12f) - badgeW,
                    rr.Y + (rr.Height - Canvas.D(22f)) / 2f, badgeW, Canvas.D(22f));
                Theme.FillRound(g, Theme.A(Theme.Cyan, 0.14f), badge, Canvas.D(11f), true, true, true, true);
                Theme.DrawCentered(g, "Suggested", Theme.Small, Theme.Cyan, badge, false);
            }

            Theme.Under = under;
        }

        void ToggleStartup(StartupItem it)
        {
            // Same flip pattern as ToggleApp: not found to remove means it is added to the off
            // set.
            if (!plan.StartupOff.Remove(it.Id)) plan.StartupOff.Add(it.Id);
            OnChanged();
        }

        void PaintSwapHeadings(Graphics g, string colHead, float left, float ly, float ghostX0, bool wide)
        {
            // An empty column heading is skipped, leaving only Ghost's heading.
            if (colHead != "")
                Theme.DrawText(g, colHead, Theme.Section, Theme.Dim, left + Canvas.D(12f), ly + Canvas.D(2f));
            // Ghost's heading is indented 10 from its column when wide is set and 12 otherwise.
            Theme.DrawText(g, "GHOST'S PICK", Theme.Section, Theme.Dim,
                ghostX0 + (wide ? Canvas.D(10f) : Canvas.D(12f)), ly + Canvas.D(2f));
        }
    }
}
