/*
 * Builds and paints the main scrolling view by laying out each page from top to bottom. Every
 * Layout method takes a y position, registers rectangles through Add with a paint delegate and an
 * optional click action, and returns the y just below what it placed, which the next step starts
 * from. The Section setter resets the page, the expanded state and the fade, then relays out.
 * TickMore advances the fade-in and toast timers and relays out when the updater's stamp moves,
 * while PaintOverlay draws the fade cover and the toast over everything. Paint delegates read live
 * state such as the current pick, download progress and T, so they can change what they show
 * without a new layout; ping probes run on thread-pool workers that fill shared rows and hand
 * relayouts back to the UI thread through PostRelayout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace GhostSetup {
    /// <summary>
    /// The main view: the home page and every section page.
    /// </summary>
    partial class HomeView : ScrollView {
        /// <summary>Raised with a section key when the user presses a navigation control.</summary>
        public event Action<string> Navigate;
        public bool Demo;
        public Action CheckUpdates;
        /// <summary>
        /// Invoked by the update banner's button; when it is null the button does nothing.
        /// </summary>
        public Action InstallUpdate;
        public Action OpenLog;

        /// <summary>
        /// Serves both as the corner radius of cards and as the vertical gap between stacked cards,
        /// passed through Canvas.D at each use.
        /// </summary>
        const float TilePad = 16f;
        const float TileIcon = 42f;
        const string MakeoverTitle = "Ghost makeover";
        const string MakeoverDesc = "Go further than a wallpaper: Ghost's own sounds and a desktop clock, so your PC stops feeling like plain Windows.";

        /// <summary>
        /// Counts down from 3.2 by 1/60 per TickMore call, so a toast lasts 192 calls.
        /// PaintOverlay's alpha is toastLeft times 3 capped at 1, so only the last third fades: 0.2
        /// left gives 0.6.
        /// </summary>
        float toastLeft;
        RectangleF searchR;
        /// <summary>0 not started, 1 running, 2 finished.</summary>
        int pingState;
        /// <summary>
        /// Supplies scan state, options, current picks, tips and hardware entries to the layouts.
        /// </summary>
        readonly Plan plan;
        float T;
        float lineH;
        float smallH;
        int frame;

        RectangleF heroR;
        RectangleF loadingR;
        /// <summary>
        /// Cached hero backdrop with the greeting and chips already drawn into it; rebuilt only
        /// when heroPicKey no longer matches the layout's key.
        /// </summary>
        Bitmap heroPic;
        string heroPicKey = "";
        Action pendingAction;
        /// <summary>
        /// Called at the end of each real section change, after the relayout and the scroll to the
        /// top.
        /// </summary>
        Action sectionChanged;
        public Action Undo;
        public string Section {
            get { return section; }
            // Null or empty means home. Setting the current section again is ignored only when no
            // sub-page is open, so doing it from a sub-page returns to the section's root. Fade
            // drops to 0 so TickMore replays the fade-in, and expanded is cleared so no detail
            // list stays open.
            set { value = string.IsNullOrEmpty(value) ? "home" : value;
                if (section == value && page == "") return;
                section = value; page = ""; expanded = ""; fade = 0f; Relayout(); ScrollTo(0, true); if (sectionChanged != null) sectionChanged(); }
        }
        /// <summary>
        /// A new message replaces any toast already showing and restarts the full 3.2 countdown.
        /// </summary>
        public void Say(string text) { toast = text; toastLeft = 3.2f; Invalidate(); }
        int playCount;

        /// <summary>
        /// Returns true while anything still animates. Fade climbs 0.085 per call, so from 0 it
        /// reaches 1 on the 12th call (12 × 0.085 = 1.02, clamped).
        /// </summary>
        bool TickMore() {
            bool moving = false;
            if (fade < 1f) { fade = Math.Min(1f, fade + 0.085f); moving = true; }
            if (toastLeft > 0) { toastLeft -= 1f / 60f; moving = true; }
            // The stamp is recorded on every section, but only home and settings relayout when it
            // changes. Other sections pick up the current updater state because the Section setter
            // relays out on the way back.
            if (updStamp != Updater.Stamp) { updStamp = Updater.Stamp;
                if (section == "home" || section == "settings") { Relayout(); moving = true; } }
            return moving;
        }

        protected override void PaintOverlay(Graphics g) {
            if (fade < 1f) {
                // The cover's strength is the square of what is left of the fade, so it clears
                // fast at first: at fade 0.5 it is 0.25, and at 0.8 it is 0.04.
                float k = 1f - fade;
                using (SolidBrush b = new SolidBrush(Theme.A(Theme.Bg, k * k))) g.FillRectangle(b, ClientRectangle);
            }
            if (toastLeft > 0 && toast != "") {
                float a = Math.Min(toastLeft * 3f, 1f);
                // The pill is the text width plus 40 wide and 40 tall, centred horizontally and
                // raised 22 from the bottom. A radius of half its height gives it fully round
                // ends.
                float w = Theme.Width(g, toast, Theme.Body) + Canvas.D(40f), th = Canvas.D(40f);
                RectangleF r = new RectangleF((Width - w) / 2f, Height - th - Canvas.D(22f), w, th);
                Theme.FillRound(g, Theme.A(Theme.Hex(0x232A38), a), r, th / 2f);
                Theme.DrawRound(g, Theme.A(Theme.Cyan, 0.5f * a), 1f, r, th / 2f);
                // Theme.Under is switched to the pill's fill for the text and put back afterwards;
                // each such swap in this class is undone the same way, so later drawing sees the
                // value it had before.
                Color u = Theme.Under; Theme.Under = Theme.Hex(0x232A38);
                Theme.DrawCentered(g, toast, Theme.Body, Theme.A(Theme.Fg, a), r, false);
                Theme.Under = u;
            }
        }

        float LayoutSectionPage(Graphics g, float width, float x, float w) {
            // Tools and settings lay out before the scan checks, so they work while a scan runs or
            // after it has failed. Every other section shows the problem or loading card until
            // results exist.
            if (section == "home") return LayoutHome(g, width, x, w);
            NavSection info = NavSection.Find(section);
            float y = LayoutSectionHeader(g, info, x, Canvas.D(24f), w);
            if (section == "tools") return LayoutTools(g, x, y, w) + Canvas.D(28f);
            if (section == "settings") return LayoutSettings(g, x, y, w) + Canvas.D(28f);
            if (plan.ScanFailed) return LayoutProblem(g, x, y, w);
            if (!plan.Scanned) return LayoutLoading(x, y, w);
            if (section == "search") return LayoutSearch(g, x, y, w) + Canvas.D(28f);
            // Look stacks its own picker, then one card per pointer option, the makeover card if
            // any makeover option exists, and one picker per taskbar option, each TilePad below
            // the last.
            if (section == "look") {
                y = LayoutLook(g, x, y, w);
                foreach (Opt o in plan.OfKind("pointer")) y = LayoutPointer(g, o, x, y + Canvas.D(TilePad), w);
                if (plan.OfKind("makeover").Count > 0) y = LayoutMakeover(g, x, y + Canvas.D(TilePad), w);
                foreach (Opt o in plan.OfKind("taskbar")) y = LayoutPicker(g, o, x, y + Canvas.D(TilePad), w);
                return y + Canvas.D(28f);
            }
            // Network and drivers get an extra card above the ordinary tiles, and every section
            // reaching this point ends in LayoutTiles for its key.
            if (section == "network") y = LayoutPingCard(g, x, y, w) + Canvas.D(24f);
            if (section == "drivers") y = LayoutThisPc(g, x, y, w) + Canvas.D(24f);
            y = LayoutTiles(g, section, x, y, w);
            return y + Canvas.D(28f);
        }

        float LayoutSectionHeader(Graphics g, NavSection sec, float x, float y, float w) {
            float icon = Canvas.D(46f), tx = x + icon + Canvas.D(TilePad), tw = w - icon - Canvas.D(TilePad);
            float th = Theme.Measure(g, sec.Title, Theme.Title, tw);
            float sh = Theme.Measure(g, sec.Sub, Theme.Body, tw);
            // The header block is as tall as the icon or as the title-plus-subtitle stack,
            // whichever is larger.
            float h = Math.Max(icon, th + Canvas.D(3f) + sh);
            RectangleF ir = new RectangleF(x, y, icon, icon);
            float top = y;
            Add(new RectangleF(x, y, w, h), delegate(Graphics gr, bool hot) {
                Theme.GlowFast(gr, ir.X + icon / 2f, ir.Y + icon / 2f, icon * 0.9f, Theme.Cyan, 0.20f);
                Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.16f), ir, Canvas.D(14f));
                Theme.DrawIcon(gr, sec.Icon, RectangleF.Inflate(ir, -Canvas.D(12f), -Canvas.D(12f)), Theme.Cyan);
                Theme.DrawText(gr, sec.Title, Theme.Title, Theme.Fg, new RectangleF(tx, top - Canvas.D(3f), tw, th));
                Theme.DrawText(gr, sec.Sub, Theme.Body, Theme.Sub, new RectangleF(tx, top - Canvas.D(3f) + th + Canvas.D(3f), tw, sh));
            });
            // 26 of spacing follows the header before the section body starts.
            return y + h + Canvas.D(26f);
        }

        float LayoutTiles(Graphics g, string cat, float x, float y, float w) {
            var groups = plan.TileGroupsIn(cat);
            // Level options belong to the section by their Cat, and each one is placed right after
            // the tile group whose key matches its Group.
            List<Opt> levels = plan.OfKind("level").Where(delegate(Opt o) { return o.Cat == cat; }).ToList();
            bool first = true;
            foreach (var group in groups) {
                // Only the first group skips the 26 gap, so it sits directly under the header's
                // own spacing.
                y = LayoutGroup(g, group.Key, group.Value, x, first ? y : y + Canvas.D(26f), w);
                first = false;
                foreach (Opt level in levels.Where(delegate(Opt o) { return o.Group == group.Key; }))
                    y = LayoutAnyLevel(g, level, x, y + Canvas.D(TilePad), w);
            }
            // Levels naming a group that has no tiles in this section are still shown, after all
            // the groups.
            foreach (Opt level in levels.Where(delegate(Opt o) { return o.Group != "" && !groups.Any(delegate(KeyValuePair<string, List<Opt>> kv) { return kv.Key == o.Group; }); }))
                y = LayoutAnyLevel(g, level, x, first ? y : y + Canvas.D(26f), w);
            // The empty message appears only when the category has neither groups nor levels.
            if (groups.Count == 0 && levels.Count == 0) y = AddText(g, "Nothing here for this PC right now.", Theme.Body, Theme.Sub, x + Canvas.D(2f), y, w);
            return y;
        }

        float LayoutAnyLevel(Graphics g, Opt level, float x, float y, float w) {
            // The option keyed lite uses LayoutLevel; every other key uses the chip picker below.
            return level.Key == "lite" ? LayoutLevel(g, level, x, y, w) : LayoutChoiceLevel(g, level, x, y, w);
        }

        RectangleF AddButton(Graphics g, string text, float x, float y, bool primary, Action click, bool enabled = true) {
            // Width is the text width plus 40, leaving 20 on either side of the label. Height is
            // fixed at 36, and a radius of half of it makes full pill ends.
            float bw = Theme.Width(g, text, Theme.Body) + Canvas.D(40f), bh = Canvas.D(36f);
            RectangleF r = new RectangleF(x, y, bw, bh);
            Add(r, delegate(Graphics gr, bool hot) {
                // A disabled button never shows hover, and it is registered with no click action.
                hot = hot && enabled;
                if (primary) {
                    Color fill = enabled ? (hot ? Theme.Mix(Theme.Cyan, Theme.Fg, 0.25f) : Theme.Cyan) : Theme.A(Theme.Cyan, 0.30f);
                    // The gradient rectangle reaches one pixel past the path at the top and
                    // bottom, so the edge rows stay inside the gradient and don't meet its tiled
                    // repeat.
                    using (GraphicsPath p = Theme.Round(r, bh / 2f)) using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f),
                        Theme.Mix(fill, Color.White, 0.16f), fill, 90f)) gr.FillPath(b, p);
                    Theme.DrawCentered(gr, text, Theme.Body, Theme.Eye, r, true);
                } else {
                    Theme.FillRound(gr, hot ? Theme.CardHover : Theme.Card, r, bh / 2f);
                    Theme.DrawRound(gr, hot ? Theme.Off : Theme.Line, 1f, r, bh / 2f);
                    Theme.DrawCentered(gr, text, Theme.Body, enabled ? Theme.Fg : Theme.Dim, r, false);
                }
            }, enabled ? click : null);
            // The rectangle is returned so callers can place other content beside it.
            return r;
        }

        void PaintCard(Graphics g, RectangleF r, bool hot, string icon, string title, string text, string chip, bool lit) {
            float pad = Canvas.D(14f), iconSz = Canvas.D(40f);
            // On hover, a translucent black copy offset 2 right and 4 down sits behind the card as
            // a drop shadow.
            if (hot) Theme.FillRound(g, Theme.A(Color.Black, 0.35f), new RectangleF(r.X + Canvas.D(2f), r.Y + Canvas.D(4f), r.Width, r.Height), Canvas.D(TilePad));
            Color fill = hot ? Theme.CardHover : Theme.Card;
            using (GraphicsPath p = Theme.Round(r, Canvas.D(TilePad)))
            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f), Theme.Mix(fill, Theme.Fg, 0.03f), fill, 90f)) g.FillPath(b, p);
            Theme.DrawRound(g, Theme.A(Theme.Fg, hot ? 0.14f : 0.06f), 1f, r, Canvas.D(TilePad));
            // The icon is centred vertically, whatever the card's height.
            RectangleF iconR = new RectangleF(r.X + pad, r.Y + (r.Height - iconSz) / 2f, iconSz, iconSz);
            Theme.FillRound(g, Theme.A(Theme.Cyan, lit ? 0.16f : 0.08f), iconR, Canvas.D(12f));
            Theme.DrawIcon(g, icon, RectangleF.Inflate(iconR, -Canvas.D(10f), -Canvas.D(10f)), lit ? Theme.Cyan : Theme.Sub);
            Color saved = Theme.Under; Theme.Under = fill;
            float chipW = 0f;
            // An empty chip string draws no chip and leaves the title at full width.
            if (chip != "") {
                chipW = Theme.Width(g, chip, Theme.Small) + Canvas.D(20f);
                RectangleF cr = new RectangleF(r.Right - pad - chipW, r.Y + pad, chipW, Canvas.D(22f));
                Theme.FillRound(g, Theme.A(Theme.Cyan, 0.16f), cr, Canvas.D(11f));
                Theme.DrawCentered(g, chip, Theme.Small, Theme.Cyan, cr, false);
            }
            // The title narrows by the chip's width plus 8 so it can't run under the chip; the
            // description drawn below is not narrowed.
            float tx = iconR.Right + Canvas.D(14f), tw = r.Right - pad - tx - (chipW > 0 ? chipW + Canvas.D(8f) : 0);
            float th = Theme.Measure(g, title, Theme.Heading, tw);
            Theme.DrawText(g, title, Theme.Heading, Theme.Fg, new RectangleF(tx, r.Y + pad - Canvas.D(2f), tw, th));
            Theme.DrawText(g, text, Theme.Small, Theme.Sub, new RectangleF(tx, r.Y + pad - Canvas.D(2f) + th + Canvas.D(2f), r.Right - pad - tx, r.Height - pad - th - Canvas.D(4f)));
            Theme.Under = saved;
        }

        float LayoutHome(Graphics g, float width, float x, float w) {
            // The hero is laid out in every state, so the greeting shows while the scan is pending
            // or after it has failed.
            float y = LayoutHero(g, width, x, w);
            if (plan.ScanFailed) return LayoutProblem(g, x, y + Canvas.D(6f), w);
            if (!plan.Scanned) return LayoutLoading(x, y + Canvas.D(6f), w);
            // When there is nothing to show, the banner returns y minus 12, which cancels the gap
            // added here.
            y = LayoutUpdateBanner(g, x, y + Canvas.D(12f), w);
            y = LayoutPresets(g, x, y + Canvas.D(10f), w);
            foreach (string tip in plan.Tips) y = LayoutTip(g, tip, x, y + Canvas.D(12f), w);
            y = LayoutOverview(g, x, y + Canvas.D(26f), w);
            y = LayoutBottom(g, x, y + Canvas.D(18f), w);
            return y + Canvas.D(28f);
        }

        /// <summary>A map of the app, one tappable card per section.</summary>
        float LayoutOverview(Graphics g, float x, float y, float w) {
            y = SubHeading(g, "WHAT'S ON EACH PAGE", x, y, w);
            List<NavSection> pages = NavSection.All.Where(delegate(NavSection s) { return s.Key != "home"; }).ToList();
            // Two columns are used from 600 of width up, otherwise one. Each card's width splits
            // what is left after the gaps, so with w at 612 and a gap of 12, two cards of 300 each
            // sit 12 apart.
            int cols = w >= Canvas.D(600f) ? 2 : 1;
            float gap = Canvas.D(12f), cw = (w - gap * (cols - 1)) / cols, ch = Canvas.D(82f);
            for (int i = 0; i < pages.Count; i++) {
                NavSection sec = pages[i];
                // r and sec are declared inside the loop body, so each card's delegates capture
                // their own values. The for counter i is shared by all iterations and would read
                // pages.Count in every delegate.
                RectangleF r = new RectangleF(x + (i % cols) * (cw + gap), y + (i / cols) * (ch + gap), cw, ch);
                Add(r, delegate(Graphics gr, bool hot) { PaintCard(gr, r, hot, sec.Icon, sec.Title, sec.Sub, "", false); },
                    delegate { if (Navigate != null) Navigate(sec.Key); });
            }
            // The row count is pages divided by columns, rounded up, and each row is ch plus gap
            // tall, minus the trailing gap: 7 pages in 2 columns give 4 rows.
            return y + (float)Math.Ceiling((float)pages.Count / cols) * (ch + gap) - gap;
        }

        /// <summary>Shows a newer version, a download in progress, or one already on disk waiting for a restart.</summary>
        float LayoutUpdateBanner(Graphics g, float x, float y, float w) {
            UpdateStatus st = Updater.Status;
            // Any other status draws nothing and returns y minus 12, undoing the gap LayoutHome
            // added before this call.
            if (st != UpdateStatus.Available && st != UpdateStatus.Downloading && st != UpdateStatus.Ready)
                return y - Canvas.D(12f);
            string head = st == UpdateStatus.Available ? "Ghost Setup " + Updater.Latest + " is ready"
                : st == UpdateStatus.Downloading ? "Downloading Ghost Setup " + Updater.Latest + "..."
                : "Ghost Setup " + Updater.Latest + " is ready to install";
            string text = st == UpdateStatus.Available
                ? (Updater.Notes != "" ? Updater.Notes : "A newer version is waiting. You are on " + Updater.Current + ".")
                : st == UpdateStatus.Downloading ? string.Format("{0}% done. It's checked against its checksum before it's used.", (int)(Updater.Progress * 100f))
                : "Ghost Setup will close, swap itself for the new version and open again.";
            float pad = Canvas.D(18f), bw = Canvas.D(150f);
            // The text width leaves room for the 150-wide button column plus 12 of spacing; while
            // downloading, the progress bar takes that slot.
            float tw = w - pad * 2f - bw - Canvas.D(12f), hh = Theme.Measure(g, head, Theme.Heading, tw), th = Theme.Measure(g, text, Theme.Small, tw);
            // The banner is at least 70 tall, even for short text.
            float h = Math.Max(Canvas.D(70f), pad * 2f + hh + Canvas.D(3f) + th);
            RectangleF r = new RectangleF(x, y, w, h);
            Add(r, delegate(Graphics gr, bool hot) {
                Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.08f), r, Canvas.D(TilePad));
                Theme.DrawRound(gr, Theme.A(Theme.Cyan, 0.40f), 1f, r, Canvas.D(TilePad));
                Theme.DrawIcon(gr, "download", new RectangleF(r.X + pad, r.Y + (h - Canvas.D(24f)) / 2f, Canvas.D(24f), Canvas.D(24f)), Theme.Cyan);
                Color u = Theme.Under; Theme.Under = Theme.Mix(Theme.Bg, Theme.Cyan, 0.08f);
                Theme.DrawText(gr, head, Theme.Heading, Theme.Fg, new RectangleF(r.X + pad + Canvas.D(38f), r.Y + pad - Canvas.D(2f), tw - Canvas.D(38f), hh));
                Theme.DrawText(gr, text, Theme.Small, Theme.Sub, new RectangleF(r.X + pad + Canvas.D(38f), r.Y + pad + hh + Canvas.D(1f), tw - Canvas.D(38f), th));
                if (st == UpdateStatus.Downloading) {
                    RectangleF q = new RectangleF(r.Right - pad - bw, r.Y + (h - Canvas.D(8f)) / 2f, bw, Canvas.D(8f));
                    Theme.FillRound(gr, Theme.A(Theme.Fg, 0.10f), q, Canvas.D(4f));
                    // The fill is at least 8 wide, the bar's height, so at zero progress it still
                    // shows a round dot.
                    Theme.FillRound(gr, Theme.Cyan, new RectangleF(q.X, q.Y, Math.Max(Canvas.D(8f), q.Width * Updater.Progress), q.Height), Canvas.D(4f));
                }
                Theme.Under = u;
            });
            // No button is shown while downloading. Ready offers a restart into the new version
            // and Available starts the update, both through InstallUpdate.
            if (st != UpdateStatus.Downloading)
                AddButton(g, st == UpdateStatus.Ready ? "Restart and update" : "Update now", r.Right - pad - bw, r.Y + (h - Canvas.D(36f)) / 2f, true, delegate { if (InstallUpdate != null) InstallUpdate(); });
            return y + h;
        }
        /// <summary>
        /// The home page's top: the sky, the ghost floating over its shadow, the greeting and, once
        /// scanned, this PC's parts as chips. The backdrop, text and chips are drawn once into
        /// heroPic; the stars, the ghost and its sparkles are drawn live on top.
        /// </summary>
        float LayoutHero(Graphics g, float width, float x, float w) {
            const string hello = "Hi! Let's tune up your PC";
            string sub = NavSection.Find("home").Sub;
            // The ghost's centre sits 1.3 radii in from the left, and the text column starts at
            // 3.4 radii and takes the rest of the width.
            float ghostR = Canvas.D(40f), gx = x + ghostR * 1.3f, tx = x + ghostR * 3.4f, tw = x + w - tx;
            float th = Theme.Measure(g, hello, Theme.Title, tw), sh = Theme.Measure(g, sub, Theme.Body, tw);
            // Chip rows start 16 below the subtitle, in the same column as the greeting text.
            float chipH = Canvas.D(28f), gap = Canvas.D(8f), cx = tx, cy = Canvas.D(40f) + th + Canvas.D(4f) + sh + Canvas.D(16f);
            List<RectangleF> chips = new List<RectangleF>();
            foreach (KeyValuePair<string, string> kv in plan.Hardware) {
                // A chip is its label's width plus 44, but never wider than the column, so one
                // long label still fits on a row by itself.
                float cw = Math.Min(tw, Theme.Width(g, kv.Value, Theme.Small) + Canvas.D(44f));
                // A chip that would overflow starts a new row, unless it is the row's first.
                if (cx + cw > tx + tw && cx > tx) { cx = tx; cy += chipH + gap; }
                chips.Add(new RectangleF(cx, cy, cw, chipH));
                cx += cw + gap;
            }
            // The hero is at least 186 tall, or the last chip row's bottom plus 24 if that is
            // taller; with no chips, cy marks where the first row would have been.
            float h = Math.Max(Canvas.D(186f), (chips.Count > 0 ? cy + chipH : cy) + Canvas.D(24f));
            RectangleF hero = new RectangleF(0, 0, width, h), text = new RectangleF(tx, Canvas.D(36f), tw, h - Canvas.D(36f));
            heroR = hero;
            float gy = Canvas.D(86f);
            // The key joins the width, the height and every hardware value, so a resize or new
            // scan data forces the bitmap to be redrawn, since the chip positions depend on all of
            // them.
            string key = width + "x" + h + "|" + string.Join("|", plan.Hardware.Select(delegate(KeyValuePair<string, string> kv) { return kv.Value; }).ToArray());
            Add(hero, delegate(Graphics g2, bool hot) {
                if (heroPic == null || heroPicKey != key) {
                    if (heroPic != null) heroPic.Dispose();
                    // Each side is rounded up and kept at 1 or more, because a Bitmap can't be
                    // created with a zero side.
                    heroPic = new Bitmap(Math.Max(1, (int)Math.Ceiling(width)), Math.Max(1, (int)Math.Ceiling(h)), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    heroPicKey = key;
                    using (Graphics pg = Graphics.FromImage(heroPic)) {
                        Theme.Smooth(pg);
                        Theme.SkyBackground(pg, heroPic.Width, heroPic.Height);
                        Color u = Theme.Under; Theme.Under = Theme.SkyTop;
                        Theme.DrawText(pg, hello, Theme.Title, Theme.Fg, new RectangleF(tx, Canvas.D(36f), tw, th));
                        Theme.DrawText(pg, sub, Theme.Body, Theme.Sub, new RectangleF(tx, Canvas.D(40f) + th, tw, sh));
                        // Chips and plan.Hardware share indexes, because the chip list was built
                        // from that list in the same order.
                        for (int i = 0; i < chips.Count; i++) PaintChip(pg, chips[i], plan.Hardware[i].Key, plan.Hardware[i].Value);
                        Theme.Under = u;
                    }
                }
                Theme.Blit(g2, heroPic, hero.X, hero.Y);
                Theme.Stars(g2, hero, T, text);
                // The bob and the shadow share the 1.6 frequency, so the shadow is strongest when
                // the bob puts the ghost lowest, nearest to it.
                float bob = (float)Math.Sin(T * 1.6) * Canvas.D(5f);
                Theme.GhostShadow(g2, gx, gy + ghostR * 1.58f, ghostR, 0.5f + 0.5f * (float)Math.Sin(T * 1.6));
                // The ghost blinks while T modulo 4.3 is under 0.13, a short window once per
                // cycle.
                Theme.Ghost(g2, gx, gy + bob, ghostR, 1f, (float)Math.Sin(T * 1.1) * 5, T % 4.3f < 0.13f ? Mood.Blink : Mood.Normal, true,
                    (float)Math.Sin(T * 0.7) * 0.15f, T, true);
                for (int i = 0; i < 3; i++) {
                    // Three sparkles sit 120 degrees apart on an ellipse 1.6 radii wide and 0.9
                    // radii high, and they follow the bob. The first is larger and mint, and each
                    // twinkles on its own phase.
                    double a = T * 0.8 + i * Math.PI * 2 / 3;
                    Theme.Sparkle(g2, gx + (float)Math.Cos(a) * ghostR * 1.6f, gy + bob + (float)Math.Sin(a) * ghostR * 0.9f,
                        Canvas.D(i == 0 ? 6f : 4f), i == 0 ? Theme.Mint : Theme.Cyan, 0.45f + 0.45f * (float)Math.Sin(T * 3 + i * 1.7));
                }
            });
            return h;
        }

        // The index of the option's current pick in its Values, or -1.
        int ChoiceAt(string key) {
            Opt o = plan.Find(key);
            // Gives -1 when the option is missing or when its current pick is not among its
            // Values.
            return o == null ? -1 : Array.IndexOf(o.Values, plan.Pick(key));
        }

        // The thumbnail that ships for that choice, else "".
        string ScreenshotFor(string key, string value) {
            // A non-empty result depends only on Thumb having an image for that value.
            return Thumb(value) != null ? "thumb-" + value + ".jpg" : "";
        }

        float LayoutChoiceLevel(Graphics g, Opt o, float x, float y, float w) {
            // The items added from here on make up this card. The count from before them goes to
            // CardAt at the end, along with the card's top and bottom.
            int starting = Items.Count;
            float pad = Canvas.D(20f), inner = w - pad * 2f;
            float top = y;
            // Header
            float icon = Canvas.D(TileIcon), tx = x + pad + icon + Canvas.D(14f), tw = x + w - pad - tx;
            float titleH = Theme.Measure(g, o.Title, Theme.Heading, tw);
            float descH = Theme.Measure(g, o.Desc, Theme.Small, tw);
            // The header is as tall as the icon or as the title-plus-description stack, whichever
            // is larger.
            float headerH = Math.Max(icon, titleH + Canvas.D(3f) + descH);
            float hy = y + pad;
            Add(new RectangleF(x, hy, w, headerH), delegate(Graphics gr, bool hot) {
                Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.16f), new RectangleF(x + pad, hy + (headerH - icon) / 2f, icon, icon), Canvas.D(12f));
                Theme.DrawIcon(gr, o.Icon, new RectangleF(x + pad + Canvas.D(10f), hy + (headerH - icon) / 2f + Canvas.D(10f), icon - Canvas.D(20f), icon - Canvas.D(20f)), Theme.Cyan);
                Theme.DrawText(gr, o.Title, Theme.Heading, Theme.Fg, new RectangleF(tx, hy - Canvas.D(2f), tw, titleH + Canvas.D(4f)));
                Theme.DrawText(gr, o.Desc, Theme.Small, Theme.Sub, new RectangleF(tx, hy - Canvas.D(2f) + titleH + Canvas.D(3f), tw, descH + Canvas.D(4f)));
            });
            y = hy + headerH + Canvas.D(TilePad);
            // Choices
            float cx = x + pad, cy = y;
            float chipH = Canvas.D(38f), gapC = Canvas.D(8f);
            for (int i = 0; i < o.Values.Length; i++) {
                string v = o.Values[i], label = o.Label(i);
                float cw = Theme.Width(g, label, Theme.Body) + Canvas.D(40f);
                // Chips wrap to a new row once they would pass the inner right edge, except the
                // first chip of a row, the same rule the hero chips use.
                if (cx + cw > x + pad + inner && cx > x + pad) { cx = x + pad; cy += chipH + gapC; }
                RectangleF r = new RectangleF(cx, cy, cw, chipH);
                Add(r, delegate(Graphics gr, bool hot) {
                    // Which chip is lit is decided at paint time from the current pick, so
                    // choosing a value can move the highlight without a new layout.
                    bool lit = ChoiceAt(o.Key) == Array.IndexOf(o.Values, v), shot = ScreenshotFor(o.Key, v) != "";
                    Theme.FillRound(gr, lit ? Theme.Mix(Theme.Cyan, Theme.Fg, 0.20f) : (hot ? Theme.CardHover : Theme.Card), r, chipH / 2f);
                    Theme.DrawRound(gr, lit ? Theme.Cyan : Theme.Line, lit ? 1.5f : 1f, r, chipH / 2f);
                    Theme.DrawCentered(gr, label, Theme.Body, Theme.Fg, r, false);
                    if (shot) {
                        float bx = r.Right - Canvas.D(26f), by = r.Y + Canvas.D(9f);
                        Color u = Theme.Under; Theme.Under = lit ? Theme.Mix(Theme.Cyan, Theme.Fg, 0.20f) : (hot ? Theme.CardHover : Theme.Card);
                        Theme.DrawIcon(gr, "image", new RectangleF(bx, by, Canvas.D(20f), Canvas.D(20f)), lit ? Theme.Eye : Theme.Sub);
                        Theme.Under = u;
                    }
                }, delegate { ChooseValue(o.Key, v); });
                cx += cw + gapC;
            }
            y = cy + chipH + Canvas.D(14f);
            // Summaries for the selected choice
            float sumH = o.Summaries.Select(delegate(string s) { return Theme.Measure(g, s, Theme.Small, inner - Canvas.D(20f)) + Canvas.D(14f); }).DefaultIfEmpty(0f).Max();
            float sy = y;
            Add(new RectangleF(x + pad, sy, inner, sumH), delegate(Graphics gr, bool hot) {
                int i = ChoiceAt(o.Key);
                // An index outside Summaries, including -1 when nothing is picked, shows an empty
                // box.
                string s = i >= 0 && i < o.Summaries.Length ? o.Summaries[i] : "";
                RectangleF rr = new RectangleF(x + pad, sy, inner, sumH - Canvas.D(4f));
                Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.07f), rr, Canvas.D(12f));
                Theme.DrawRound(gr, Theme.A(Theme.Cyan, 0.35f), 1f, rr, Canvas.D(12f));
                Theme.DrawText(gr, s, Theme.Small, Theme.Cyan, new RectangleF(x + pad + Canvas.D(10f), sy + Canvas.D(7f), inner - Canvas.D(20f), sumH - Canvas.D(14f)));
            });
            y += sumH + Canvas.D(6f);
            // Detail expander
            if (o.Details.Length > 0) {
                bool open = expanded == o.Key;
                string link = open ? "Hide details  ▴" : "Exactly what changes  ▾";
                // The link's hit area is sized from the closed label in both states, so it keeps
                // one size when toggled.
                RectangleF lr = new RectangleF(x + pad - Canvas.D(8f), y, Theme.Width(g, "Exactly what changes  ▾", Theme.Small) + Canvas.D(16f), Canvas.D(24f));
                // expanded holds a single key, so opening one option's details closes any other.
                // Fade is set to 1 so this relayout doesn't replay the fade-in cover.
                Add(lr, delegate(Graphics gr, bool hot) { Theme.DrawText(gr, link, Theme.Small, hot ? Theme.Cyan : Theme.Sub, new RectangleF(lr.X + Canvas.D(8f), lr.Y + Canvas.D(5f), lr.Width, lr.Height)); }, delegate { expanded = open ? "" : o.Key; fade = 1f; Relayout(); });
                y += Canvas.D(24f);
                if (open) {
                    y += Canvas.D(6f);
                    foreach (string d in o.Details) {
                        string text = DetailText(d);
                        // Each detail line gets at least 16 of height, even when its text measures
                        // shorter.
                        float dh = Math.Max(Theme.Measure(g, text, Theme.Small, inner - Canvas.D(20f)), Canvas.D(16f));
                        float dy = y;
                        Add(new RectangleF(x + pad, dy, inner, dh), delegate(Graphics gr, bool hot) { Theme.DrawText(gr, "– " + text, Theme.Small, Theme.Sub, new RectangleF(x + pad + Canvas.D(10f), dy, inner - Canvas.D(20f), dh)); });
                        y += dh + Canvas.D(6f);
                    }
                }
            }
            y += pad - Canvas.D(6f);
            // This y is both the card's bottom edge for CardAt and the value returned, so callers
            // place the next card below it.
            CardAt(starting, x, top, w, y);
            return y;
        }
        /// <summary>
        /// Returns the first IPv4 gateway found on an interface that is up and not loopback,
        /// skipping 0.0.0.0. If there is no match or any exception occurs, it returns an empty
        /// string.
        /// </summary>
        static string Gateway() {
            try {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (GatewayIPAddressInformation gw in n.GetIPProperties().GatewayAddresses)
                        if (gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any)) return gw.Address.ToString();
                }
            } catch { }
            return "";
        }

        void StartPing() {
            // Only a running probe blocks a new one. Once it has finished (state 2), the rows are
            // cleared and measured again.
            if (pingState == 1) return;
            pingState = 1; pings.Clear();
            List<PingRow> rows = new List<PingRow>();
            string gw = Gateway();
            // The router row appears only when a gateway was found.
            if (gw != "") rows.Add(new PingRow { Name = "Your router", Target = gw });
            rows.Add(new PingRow { Name = "Cloudflare", Target = "1.1.1.1" });
            rows.Add(new PingRow { Name = "Google", Target = "8.8.8.8" });
            rows.Add(new PingRow { Name = "Quad9", Target = "9.9.9.9" });
            // The pingTarget setting points every row at one address of its own instead.
            string only = Store.Get("pingTarget", "");
            if (only != "") foreach (PingRow r in rows) r.Target = only;
            // The rows go into pings before any worker starts, so the card can show them empty
            // straight away.
            pings.AddRange(rows);
            // Each worker decrements this shared count with Interlocked, and whichever finishes
            // last sets pingState to 2.
            int remaining = rows.Count;
            foreach (PingRow pr in rows) {
                ThreadPool.QueueUserWorkItem(delegate {
                    try {
                        using (Ping p = new Ping()) {
                            // Each target gets eight probes, each with a 1.5 second timeout and a
                            // 120 ms pause, so one row takes at most 8 × 1.62 = 12.96 seconds. The
                            // rows run side by side.
                            for (int j = 0; j < 8; j++) {
                                // Sent counts every attempt, whether it failed or threw; Got, Sum,
                                // Min and Max count only successful replies, in milliseconds.
                                try { PingReply r = p.Send(pr.Target, 1500); pr.Sent++;
                                      if (r.Status == IPStatus.Success) { pr.Got++; pr.Sum += r.RoundtripTime; pr.Min = Math.Min(pr.Min, r.RoundtripTime); pr.Max = Math.Max(pr.Max, r.RoundtripTime); }
                                } catch { pr.Sent++; }
                                // A relayout is posted after every second probe, four times per
                                // row, plus once when the row ends.
                                if (j % 2 == 1) PostRelayout();
                                Thread.Sleep(120);
                            }
                        }
                    } catch { }
                    // A failure creating or running the Ping still marks the row done and counts
                    // it down, so pingState can still reach 2.
                    pr.Done = true;
                    if (Interlocked.Decrement(ref remaining) == 0) pingState = 2;
                    PostRelayout();
                });
            }
            Relayout();
        }
        /// <summary>
        /// Hands Relayout to the UI thread without waiting for it. It is skipped before the window
        /// handle exists, and any exception from BeginInvoke is dropped.
        /// </summary>
        void PostRelayout() { try { if (IsHandleCreated) BeginInvoke((Action)Relayout); } catch { } }


        /// <summary>Fills the ping card with fixed sample results.</summary>
        public void DemoPing() {
            pings.Clear();
            // Sum totals the successful round trips, so Quad9's row below averages 469 / 7 = 67
            // ms, with one lost probe.
            pings.Add(new PingRow { Name = "Your router", Target = "192.168.1.1", Sent = 8, Got = 8, Sum = 16, Min = 1, Max = 4, Done = true });
            pings.Add(new PingRow { Name = "Cloudflare", Target = "1.1.1.1", Sent = 8, Got = 8, Sum = 112, Min = 12, Max = 19, Done = true });
            pings.Add(new PingRow { Name = "Google", Target = "8.8.8.8", Sent = 8, Got = 8, Sum = 168, Min = 18, Max = 30, Done = true });
            pings.Add(new PingRow { Name = "Quad9", Target = "9.9.9.9", Sent = 8, Got = 7, Sum = 469, Min = 40, Max = 130, Done = true });
            // State 2 counts as finished, so a later StartPing replaces these rows.
            pingState = 2;
            Relayout();
        }
    }
}
