/*
 * Lays out and paints the home view inside a scroll view. DoLayout picks either one of the named
 * task pages or the section page, and each layout method registers rectangles through Add: every
 * rectangle carries a paint delegate and, where it can be clicked, an action. Shared state
 * includes the open page, the open drawer, the switch animation values and the cached thumbnails
 * and pictures. The Page and Expanded setters, Recolour and LoadPicks change that state and then
 * call Relayout so the rectangles are rebuilt. Tick eases the animation values towards the plan's
 * current ticks and repaints the hero, loading and search areas on a frame schedule.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GhostSetup
{
    partial class HomeView : ScrollView
    {
        public event Action Changed { add { changed += value; } remove { changed -= value; } }
        public event Action PageChanged { add { pageChanged += value; } remove { pageChanged -= value; } }
        /// <summary>
        /// Backing delegates for the two events. They are fired only after a null check, so raising
        /// one with no subscriber does nothing.
        /// </summary>
        Action changed, pageChanged;

        string section = "home";
        float fade = 1;
        string toast = "";
        int updStamp = -1;

        string query = "";
        List<PingRow> pings = new List<PingRow>();
        /// <summary>
        /// Thumbnails keyed by path and filled by Thumb. Recolour does not clear this cache.
        /// </summary>
        Dictionary<string, Image> thumbs = new Dictionary<string, Image>();
        // The Look page's pictures are drawn once and reused until
        // the colour mode changes.
        Dictionary<string, Bitmap> pictures = new Dictionary<string, Bitmap>();

        /// <summary>
        /// One eased value per plan key, from 0 (off) to 1 (on). Anim seeds these values and Tick
        /// moves them towards plan.Get.
        /// </summary>
        Dictionary<string, float> anim = new Dictionary<string, float>();

        // Which second page is open: "" for the section's own page, otherwise
        // the name of the task whose own page is showing.
        string page = "";
        public string Page
        {
            get { return page; }
            set
            {
                // The equality test runs before null is turned into "", so assigning null while
                // the page is already "" still relayouts and raises PageChanged.
                if (page == value) return;
                page = value ?? "";
                // The layout is rebuilt before the scroll, so the new page's rectangles are in
                // place when the view goes back to the top.
                Relayout();
                ScrollTo(0, true);
                if (pageChanged != null) pageChanged();
            }
        }

        // Which tile's "what changes?" drawer is open. Only one at a time.
        string expanded = "";
        /// <summary>
        /// There is no equality check, so every assignment relayouts. A key that matches no tile
        /// leaves every drawer closed, because LayoutGroup opens a drawer only where t.Key equals
        /// this value.
        /// </summary>
        public string Expanded
        {
            get { return expanded; }
            set { expanded = value ?? ""; Relayout(); }
        }

        public HomeView(Plan plan) { this.plan = plan; }

        /// <summary>
        /// Listeners are told first, then the control repaints.
        /// </summary>
        void OnChanged() { if (changed != null) changed(); Invalidate(); }

        /// <summary>
        /// The first read of a key seeds it from the plan's current value, so a switch appears
        /// already in place instead of sliding in from off.
        /// </summary>
        float Anim(string key)
        {
            float v; if (!anim.TryGetValue(key, out v)) { v = plan.Get(key) ? 1 : 0; anim[key] = v; } return v;
        }
        /// <summary>
        /// Clearing makes the next Anim read re-seed from the plan, so switches jump to their new
        /// values instead of easing. LoadPicks relies on this.
        /// </summary>
        public void SyncAnim() { anim.Clear(); }

        /// <summary>
        /// The cached pictures and the hero picture were drawn with the old colours. They are
        /// disposed and dropped so that Picture redraws them on the next layout.
        /// </summary>
        public void Recolour()
        {
            foreach (Bitmap b in pictures.Values) b.Dispose();
            pictures.Clear();
            if (heroPic != null) { heroPic.Dispose(); heroPic = null; }
            Relayout();
        }

        // Returns true while something on screen is still moving, so drawing goes on.
        public override bool Tick()
        {
            // The non-short-circuit | makes TickMore run even when base.Tick already reports
            // movement.
            bool moving = base.Tick() | TickMore();
            T += 1f / 60;
            frame++;
            // The keys are copied to a list so the loop can write back into anim while it walks
            // them.
            var keys = anim.Keys.ToList();
            foreach (string k in keys)
            {
                float target = plan.Get(k) ? 1 : 0, v = anim[k];
                if (v != target)
                {
                    // Each tick closes 30% of the remaining gap. From 0 towards 1 the value goes
                    // 0.3, 0.51, 0.657 and so on. It snaps to the target once the gap drops under
                    // 0.01, which happens on the 13th tick because 0.7^13 is about 0.0097.
                    v += (target - v) * 0.3f;
                    if (Math.Abs(v - target) < 0.01f) v = target;
                    anim[k] = v; moving = true;
                }
            }
            // While anything is moving the whole view is being redrawn, so the timed partial
            // repaints below are skipped.
            if (moving) return true;

            // Every 15th frame the search area is repainted, and every 2nd frame the hero area is
            // repainted, both only on a section's own page. These repaints return false because
            // they do not count as movement.
            if (frame % 15 == 0 && page == "" && section == "search") InvalidateContent(searchR);
            if (frame % 2 == 0 && page == "" && section == "home")
            {
                InvalidateContent(heroR);
                // The loading placeholders are repainted only while the scan has neither finished
                // nor failed.
                if (!plan.Scanned && !plan.ScanFailed) InvalidateContent(loadingR);
            }
            return false;
        }

        Image Thumb(string p)
        {
            Image im;
            // Whatever Engine.Thumb returns is stored, including null, so each path is asked for
            // only once.
            if (!thumbs.TryGetValue(p, out im)) { im = Engine.Thumb(p); thumbs[p] = im; }
            return im;
        }

        // A picture that is drawn once and reused until the colour changes.
        Bitmap Picture(string key, RectangleF r, Action<Graphics, RectangleF> draw)
        {
            // The size is rounded up and kept at least 1 pixel, so a 120.3 by 0 rectangle gives a
            // 121 by 1 bitmap and never a zero-sized one.
            int w = Math.Max(1, (int)Math.Ceiling(r.Width)), h = Math.Max(1, (int)Math.Ceiling(r.Height));
            // The size is part of the key, so the same picture at another size is drawn and cached
            // separately. Earlier sizes stay in the cache until Recolour.
            string k = key + "@" + w + "x" + h;
            Bitmap bmp;
            if (!pictures.TryGetValue(k, out bmp))
            {
                bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                // The draw delegate receives a rectangle at the origin, not at r's position,
                // because it paints into the bitmap.
                using (var g = Graphics.FromImage(bmp)) { Theme.Smooth(g); draw(g, new RectangleF(0, 0, w, h)); }
                pictures[k] = bmp;
            }
            return bmp;
        }

        /// <summary>
        /// Clips to a rounded rectangle and draws the bitmap at its own pixel size, unscaled, at
        /// r's corner. Saving and restoring the graphics state keeps the clip from affecting later
        /// drawing.
        /// </summary>
        void DrawPicture(Graphics g, Bitmap pic, RectangleF r, float radius)
        {
            using (GraphicsPath p = Theme.Round(r, radius, true, true, true, true))
            {
                GraphicsState s = g.Save();
                g.SetClip(p, CombineMode.Intersect);
                g.DrawImage(pic, r.X, r.Y, pic.Width, pic.Height);
                g.Restore(s);
            }
        }

        // The settings page: updates, undo and the log, saved picks, and about.
        float LayoutSettings(Graphics g, float x, float y, float w)
        {
            float pad = Canvas.D(20), inner = w - pad * 2;
            // Each Card callback receives the card's inner y and returns the y below its last row.
            y = Card(x, y, w, cy =>
            {
                cy = CardHeading(g, "Ghost Setup " + Updater.Current, x + pad, cy, inner) + Canvas.D(4);
                // The height is measured once at layout, but the paint delegate calls UpdateText
                // again, so the text can change between layouts while its box keeps this height.
                float uh = Theme.Measure(g, UpdateText(), Theme.Body, inner), uy = cy;
                Add(new RectangleF(x + pad, uy, inner, uh), (gr, hot) =>
                {
                    // Theme.Under is shared state. It is set to the card colour only while this
                    // text draws and is then put back for other drawing.
                    Color under = Theme.Under;
                    Theme.Under = Theme.Card;
                    Theme.DrawText(gr, UpdateText(), Theme.Body, Theme.Sub, new RectangleF(x + pad, uy, inner, uh));
                    Theme.Under = under;
                }, null);
                cy += uh + Canvas.D(14);
                UpdateStatus st = Updater.Status;
                float bx = x + pad;
                // && binds tighter than ||, so Available always gets the button, while Failed gets
                // it only when a URL is known.
                if (st == UpdateStatus.Available || st == UpdateStatus.Failed && Updater.Url != "")
                    bx = AddButton(g, "Update now", bx, cy, true, () => { if (InstallUpdate != null) InstallUpdate(); }, true).Right + Canvas.D(10);
                else if (st == UpdateStatus.Ready)
                    bx = AddButton(g, "Restart and update", bx, cy, true, () => { if (InstallUpdate != null) InstallUpdate(); }, true).Right + Canvas.D(10);
                // The final argument is false while a check or a download is running.
                AddButton(g, st == UpdateStatus.Checking ? "Checking..." : "Check now", bx, cy, false, () => { if (CheckUpdates != null) CheckUpdates(); },
                    st != UpdateStatus.Checking && st != UpdateStatus.Downloading);
                cy += Canvas.D(36) + Canvas.D(14);
                // These switches read and write Store keys autoCheck (default on) and autoInstall
                // (default off).
                cy = AddSwitchRow(g, "Check for updates automatically", "When Ghost Setup opens, once every 12 hours. It only asks for one small public file.", "autoCheck", true, x, cy, w, pad);
                return AddSwitchRow(g, "Install updates automatically", "Download and install a new version without asking. Off: you press Update now.", "autoInstall", false, x, cy, w, pad);
            });
            y = Card(x, y + Canvas.D(18), w, cy =>
            {
                cy = CardHeading(g, "Undo and log", x + pad, cy, inner) + Canvas.D(6);
                cy = AddText(g, "Every run makes a restore point first (the tick below), so System Restore can take Windows back. Each run saves a log to your Desktop.", Theme.Small, Theme.Sub, x + pad, cy, inner) + Canvas.D(14);
                float bx = x + pad;
                // The undo button appears only when an Undo handler is set, and the log button
                // then moves along after it.
                if (Undo != null) bx = AddButton(g, "Undo an earlier run", bx, cy, false, () => Undo(), true).Right + Canvas.D(10);
                AddButton(g, "Open the last log", bx, cy, false, () => { if (OpenLog != null) OpenLog(); }, true);
                return cy + Canvas.D(36);
            });
            // The section from LayoutBottom sits between the undo card and the picks card.
            y = LayoutBottom(g, x, y + Canvas.D(14), w);
            y = Card(x, y + Canvas.D(18), w, cy =>
            {
                cy = CardHeading(g, "Your picks", x + pad, cy, inner) + Canvas.D(6);
                cy = AddText(g, "Save what you have ticked and picked to a file, and load it again later or on another PC. Nothing is changed by saving or loading: you still press Start.", Theme.Small, Theme.Sub, x + pad, cy, inner) + Canvas.D(14);
                float bx = AddButton(g, "Save my picks...", x + pad, cy, false, SavePicks, true).Right + Canvas.D(10);
                AddButton(g, "Load saved picks...", bx, cy, false, LoadPicks, true);
                return cy + Canvas.D(36);
            });
            y = Card(x, y + Canvas.D(18), w, cy =>
            {
                cy = CardHeading(g, "About", x + pad, cy, inner) + Canvas.D(6);
                cy = AddText(g, "Ghost Setup is made by Renvinor. It never turns off Windows Update, Defender, the firewall or parental controls, and it only reaches the internet to download the apps and drivers you pick, and to look for its own updates. Every setting it changes is listed on our website.", Theme.Small, Theme.Sub, x + pad, cy, inner) + Canvas.D(14);
                float bx = AddButton(g, "See everything it changes", x + pad, cy, false, () => Open("https://renvinor.example/ghost-setup-changes"), true).Right + Canvas.D(10);
                AddButton(g, "renvinor.example", bx, cy, false, () => Open("https://renvinor.example"), true);
                return cy + Canvas.D(36);
            });
            return y;
        }

        void SavePicks()
        {
            // In demo mode, or before the scan has finished, nothing is written and only a message
            // is shown.
            if (Demo) { Say("Demo: this would save your picks to a file."); return; }
            if (!plan.Scanned) { Say("Wait until Ghost Setup has looked at this PC."); return; }
            try
            {
                using (var d = new SaveFileDialog { Title = "Save my picks", Filter = "Ghost Setup picks (*.json)|*.json", FileName = "my-ghost-setup-picks.json", DefaultExt = "json", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                {
                    if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                    // The file is written as UTF-8 without a byte order mark. Any failure,
                    // including one from the dialog, is reported through Say.
                    File.WriteAllText(d.FileName, plan.ToJson(), new UTF8Encoding(false));
                    Say("Saved your picks.");
                }
            }
            catch (Exception ex) { Say("Couldn't save: " + ex.Message); }
        }

        void LoadPicks()
        {
            if (Demo) { Say("Demo: this would load your picks from a file."); return; }
            if (!plan.Scanned) { Say("Wait until Ghost Setup has looked at this PC."); return; }
            try
            {
                using (var d = new OpenFileDialog { Title = "Load saved picks", Filter = "Ghost Setup picks (*.json)|*.json|All files|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                {
                    if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                    // Anything over 1,048,576 bytes (1 MiB) is refused before it is read.
                    if (new FileInfo(d.FileName).Length > 1048576L) { Say("That file is too big to be a picks file."); return; }
                    // ApplyJson returns how many picks it applied. A FormatException from it is
                    // shown as its own message, and any other exception gets a prefix.
                    int n = plan.ApplyJson(File.ReadAllText(d.FileName, Encoding.UTF8));
                    // The order matters: switches re-seed from the loaded plan, the layout is
                    // rebuilt for the new counts, and then listeners are notified.
                    SyncAnim();
                    Relayout();
                    OnChanged();
                    Say("Loaded " + n + " of your picks. Nothing has changed yet: press Start when you're ready.");
                }
            }
            catch (FormatException ex) { Say(ex.Message); }
            catch (Exception ex) { Say("Couldn't load that: " + ex.Message); }
        }

        // A setting with a title, a line under it and a switch at the right.
        // Returns the new y.
        float AddSwitchRow(Graphics g, string title, string desc, string key, bool def, float x, float y, float w, float pad)
        {
            // The switch is 44 units wide, and the text column gives up that width plus TilePad.
            float inner = w - pad * 2, sw = Canvas.D(44), tw = inner - sw - Canvas.D(TilePad);
            float th = Theme.Measure(g, title, Theme.Body, tw), dh = Theme.Measure(g, desc, Theme.Small, tw);
            // A row is at least 40 units tall, even when its title and description are short.
            float h = Math.Max(Canvas.D(40), th + Canvas.D(2) + dh + Canvas.D(10)), ry = y;
            // The hover area reaches 8 units left of the text so its rounded highlight has room
            // around it.
            RectangleF r = new RectangleF(x + pad - Canvas.D(8), ry, inner + Canvas.D(TilePad), h);
            Add(r, (gr, hot) =>
            {
                // The stored value is read at paint time, and the switch is drawn fully on or off,
                // without the anim easing.
                bool on = Store.Bool(key, def);
                if (hot) Theme.FillRound(gr, Theme.A(Theme.Fg, 0.04f), r, Canvas.D(10), true, true, true, true);
                Color under = Theme.Under;
                Theme.Under = hot ? Theme.Mix(Theme.Card, Theme.Fg, 0.04f) : Theme.Card;
                Theme.DrawText(gr, title, Theme.Body, Theme.Fg, new RectangleF(x + pad, ry + Canvas.D(4), tw, th));
                Theme.DrawText(gr, desc, Theme.Small, Theme.Dim, new RectangleF(x + pad, ry + Canvas.D(4) + th + Canvas.D(2), tw, dh));
                Theme.Under = under;
                Theme.Toggle(gr, new RectangleF(x + pad + inner - sw, ry + (h - Canvas.D(24)) / 2, sw, Canvas.D(24)), on ? 1 : 0, true, hot);
            }, () => { Store.Set(key, !Store.Bool(key, def)); Relayout(); });
            return y + h;
        }

    }

    // The layout: the loading cards, the problem and tip lines, the quick picks, and the tiles with their page links and "what changes?" drawers.
    partial class HomeView
    {
    protected override float DoLayout(Graphics g, float width)
        {
            // Measuring "Ag" at a wide width gives the height of one line in each font. Other
            // layout methods use these heights to centre badges and icons on a line.
            lineH = Theme.Measure(g, "Ag", Theme.Body, 1000f);
            smallH = Theme.Measure(g, "Ag", Theme.Small, 1000f);
            // The column is at most 860 units wide and keeps 24 units of margin on each side,
            // centred. At a width of 1000 units that gives col 860 and x 70.
            float col = Math.Min(width - Canvas.D(48), Canvas.D(860));
            float x = (width - col) / 2;
            // These rectangles are cleared so that Tick repaints nothing stale unless the section
            // page sets them again.
            heroR = loadingR = searchR = RectangleF.Empty;

            // Any page name other than these four, including "", lays out the section's own page.
            if (page == "remove") return LayoutRemove(g, x, Canvas.D(16), col);
            if (page == "install") return LayoutInstall(g, x, Canvas.D(16), col);
            if (page == "startup") return LayoutStartup(g, x, Canvas.D(16), col);
            if (page == "swap") return LayoutSwap(g, x, Canvas.D(16), col);
            return LayoutSectionPage(g, width, x, col);
        }
        void PaintChip(Graphics g, RectangleF r, string kind, string text)
        {
            // A radius of half the height gives fully round ends. An empty kind falls back to the
            // "cpu" icon.
            Theme.FillRound(g, Theme.A(Theme.Hex(0x0B0E15), 0.55f), r, r.Height / 2, true, true, true, true);
            Theme.DrawRound(g, Theme.A(Theme.Fg, 0.10f), 1, r, r.Height / 2);
            float ic = Canvas.D(14);
            Theme.DrawIcon(g, kind == "" ? "cpu" : kind, new RectangleF(r.X + Canvas.D(11), r.Y + (r.Height - ic) / 2, ic, ic), Theme.Cyan);
            Theme.DrawLine(g, text, Theme.Small, Theme.Fg, new RectangleF(r.X + Canvas.D(31), r.Y + (r.Height - smallH) / 2, r.Width - Canvas.D(40), smallH + Canvas.D(2)));
        }

        float LayoutLoading(float x, float y, float w)
        {
            // Six placeholder cards are drawn, two across when the width is at least 600 units.
            int cols = w >= Canvas.D(600) ? 2 : 1;
            float gap = Canvas.D(12), cw = (w - gap * (cols - 1)) / cols, ch = Canvas.D(118);
            float start = y;
            y += Canvas.D(40);
            for (int i = 0; i < 6; i++)
            {
                int r = i / cols, c = i % cols;
                RectangleF rr = new RectangleF(x + c * (cw + gap), y + r * (ch + gap), cw, ch);
                Add(rr, (gr, hot) =>
                {
                    Theme.FillRound(gr, Theme.A(Theme.Fg, 0.05f), rr, Canvas.D(14), true, true, true, true);
                    float ic = Canvas.D(42);
                    Theme.FillRound(gr, Theme.A(Theme.Fg, 0.07f), new RectangleF(rr.X + Canvas.D(16), rr.Y + Canvas.D(16), ic, ic), ic / 2, true, true, true, true);
                    Theme.FillRound(gr, Theme.A(Theme.Fg, 0.05f), new RectangleF(rr.X + Canvas.D(16), rr.Bottom - Canvas.D(52), Canvas.D(140), Canvas.D(9)), Canvas.D(3), true, true, true, true);
                    Theme.FillRound(gr, Theme.A(Theme.Fg, 0.04f), new RectangleF(rr.X + Canvas.D(16), rr.Bottom - Canvas.D(34), Canvas.D(190), Canvas.D(9)), Canvas.D(3), true, true, true, true);
                });
            }
            // The number of rows is 6 divided by the column count, rounded up: 3 rows for two
            // columns and 6 rows for one.
            y += (float)Math.Ceiling((double)6 / cols) * (ch + gap);
            // This covers the 40-unit lead-in and all the cards, and Tick repaints it while the
            // scan is pending.
            loadingR = new RectangleF(x, start, w, y - start);
            return y + Canvas.D(24);
        }

        // A problem and a caution both carry the '!' badge, so they read as
        // such without making the screen shout.
        float LayoutProblem(Graphics g, float x, float y, float w)
        {
            string msg = "Couldn't look at this PC. " + plan.ScanError;
            // The height is at least one line, so the 20-unit badge centred on the first line
            // always fits.
            float tw = w - Canvas.D(36), h = Math.Max(Theme.Measure(g, msg, Theme.Body, tw), lineH);
            Add(new RectangleF(x, y, w, h), (gr, hot) =>
            {
                Theme.Badge(gr, new RectangleF(x, y + (lineH - Canvas.D(20)) / 2, Canvas.D(20), Canvas.D(20)), '!');
                Theme.DrawText(gr, msg, Theme.Body, Theme.Fg, new RectangleF(x + Canvas.D(34), y, tw, h));
            }, null);
            return y + h + Canvas.D(24);
        }

        float LayoutTip(Graphics g, string text, float x, float y, float w)
        {
            // The text starts 30 units after the padding (an 18-unit badge plus a 12-unit gap), so
            // its width gives those 30 units up as well.
            float pad = Canvas.D(14), tw = w - pad * 2 - Canvas.D(30);
            float h = Math.Max(Theme.Measure(g, text, Theme.Body, tw), lineH) + pad * 2;
            RectangleF r = new RectangleF(x, y, w, h);
            Add(r, (gr, hot) =>
            {
                Theme.FillRound(gr, Theme.A(Theme.Warn, 0.08f), r, Canvas.D(12), true, true, true, true);
                Theme.DrawRound(gr, Theme.A(Theme.Warn, 0.25f), 1, r, Canvas.D(12));
                Theme.Badge(gr, new RectangleF(r.X + pad, r.Y + pad + (lineH - Canvas.D(18)) / 2, Canvas.D(18), Canvas.D(18)), '!');
                Theme.DrawText(gr, text, Theme.Body, Theme.Warn, new RectangleF(r.X + pad + Canvas.D(30), r.Y + pad, tw, h - pad * 2));
            }, null);
            return y + h;
        }

        // The quick picks: one button a preset, wrapping onto more rows as
        // needed. Returns the new y for whatever follows.
        float LayoutPresets(Graphics g, float x, float y, float w)
        {
            // With no presets, nothing is added and no space is taken.
            if (plan.Presets.Count == 0) return y;
            float h = Canvas.D(34), labelW = Theme.Width(g, "QUICK PICKS", Theme.Section) + Canvas.D(16), px = x + labelW, py = y;
            float labelH = Theme.Measure(g, "QUICK PICKS", Theme.Section, 1000f), lyp = y;
            Add(new RectangleF(x, lyp, labelW, h), delegate(Graphics gr, bool hot)
            {
                PaintQuickPicksLabel(gr, x, lyp, h, labelH);
            });
            foreach (Preset p in plan.Presets)
            {
                float pw = Theme.Width(g, p.Label, Theme.Body) + Canvas.D(56);
                // A pill wraps only when it overflows and is not already first on its row, so a
                // pill wider than the space stays on a row of its own. Wrapped rows start at the
                // label's right edge, not at x.
                if (px + pw > x + w && px > x + labelW) { px = x + labelW; py += h + Canvas.D(8); }
                RectangleF r = new RectangleF(px, py, pw, h);
                Add(r, delegate(Graphics gr, bool hot)
                {
                    PaintPresetPill(gr, p, r, h, hot);
                }, delegate { PickPreset(p); });
                px += pw + Canvas.D(8);
            }
            // The returned y is the bottom of the last row, with no gap after it.
            return py + h;
        }

        // Where a tile's text starts and how wide it is, in one place for the
        // layout and the draw, since they both have to agree exactly.
        float TileTextX(RectangleF r) { return r.X + Canvas.D(TilePad) + Canvas.D(TileIcon) + Canvas.D(14); }
        /// <summary>
        /// 30 units are kept free at the tile's right edge.
        /// </summary>
        float TileTextW(RectangleF r) { return r.Right - Canvas.D(TilePad) - Canvas.D(30) - TileTextX(r); }

        // True when a tile links to a page of its own that has something on it
        // to pick. Read by TileHeight and AddTile, so the two never disagree
        // about how tall a tile needs to be to fit its link.
        bool HasPageLink(Opt t)
        {
            // Page names other than these four never get a link.
            if (t.Page == "remove") return plan.FoundApps().Count > 0;
            if (t.Page == "startup") return plan.Startup.Count > 0;
            if (t.Page == "swap") return plan.SwapList.Count > 0;
            if (t.Page == "install") return plan.GetApps.Count > 0;
            return false;
        }

        float TileHeight(Graphics g, Opt t, float width)
        {
            // Only the width matters to TileTextW, so a rectangle at the origin stands in for the
            // tile.
            RectangleF probe = new RectangleF(0, 0, width, 0);
            float tw = TileTextW(probe);
            float h = Canvas.D(TilePad) + Theme.Measure(g, t.Title, Theme.Heading, tw) + Canvas.D(3) + Theme.Measure(g, t.Desc, Theme.Small, tw);
            if (t.Note != "") h += Canvas.D(5) + Theme.Measure(g, t.Note, Theme.Small, tw);
            // The link row adds 8 units of space plus a 24-unit row whenever there is a page link
            // or a drawer.
            if (HasPageLink(t) || t.Details.Length > 0) h += Canvas.D(8) + Canvas.D(24);
            // A tile is never shorter than its icon plus padding above and below.
            return Math.Max(h + Canvas.D(TilePad) - Canvas.D(2), Canvas.D(TilePad) * 2 + Canvas.D(TileIcon));
        }

        // A group's tiles, one to a row or two across, all of a row's cards the
        // same height so they line up. Returns the new y.
        float LayoutGroup(Graphics g, string name, List<Opt> tiles, float x, float y, float w)
        {
            string cap = name.ToUpperInvariant();
            // An empty group name gets no caption and no space for one.
            if (cap != "")
            {
                float gy = y;
                Add(new RectangleF(x, gy, w, Canvas.D(16)), (gr, hot) => { Theme.DrawText(gr, cap, Theme.Section, Theme.Dim, x + Canvas.D(2), gy); });
                y += Canvas.D(16) + Canvas.D(10);
            }

            int cols = w >= Canvas.D(700) ? 2 : 1;
            float gap = Canvas.D(12), tw = (w - gap * (cols - 1)) / cols;
            for (int i = 0; i < tiles.Count; i += cols)
            {
                var row = tiles.Skip(i).Take(cols).ToList();
                // Every tile in a row takes the tallest one's height.
                float rh = row.Max(t => TileHeight(g, t, tw));
                for (int j = 0; j < row.Count; j++) AddTile(g, row[j], new RectangleF(x + j * (tw + gap), y, tw, rh));
                y += rh;
                // The row's open drawer, if any, goes under it across the full width.
                var open = row.FirstOrDefault(t => t.Key == expanded);
                // The last argument is the x of the open tile's icon centre, which the drawer
                // lines up with.
                if (open != null) y = LayoutDetails(g, open, x, y + Canvas.D(8), w, x + row.IndexOf(open) * (tw + gap) + Canvas.D(TilePad) + Canvas.D(TileIcon) / 2);
                y += gap;
            }
            // The gap added after the last row is taken back.
            return y - gap;
        }

        void AddTile(Graphics g, Opt t, RectangleF r)
        {
            Add(r, delegate(Graphics gr, bool hot) { PaintTile(gr, t, r, hot); }, delegate { ToggleTile(t); });
            // The link row along the bottom of the tile: the page link first,
            // then the drawer's.
            float linkX = TileTextX(r) - Canvas.D(8);
            // The link row sits at the tile's bottom, inside the padding that TileHeight reserved
            // for it.
            float by = r.Bottom - Canvas.D(TilePad) - Canvas.D(24) + Canvas.D(4);
            if (HasPageLink(t))
            {
                // Sized for the widest its text can get, so it does not jump
                // as things are ticked.
                string widest = t.Page == "install" ? "Pick apps (99 picked)  ›" : t.Page == "swap" ? "Choose apps (99 to swap)  ›" : "Choose apps (99 ticked)  ›";
                RectangleF pr = new RectangleF(linkX, by, Theme.Width(g, widest, Theme.Small) + Canvas.D(16), Canvas.D(24));
                // Opening a task page also scrolls back to the top.
                Add(pr, delegate(Graphics gr, bool hot) { PaintTilePageLink(gr, t, pr, hot); }, delegate { OpenTilePage(t); ScrollTo(0, true); });
                // The drawer link follows the page link, or starts at linkX when there is no page
                // link.
                linkX = pr.Right + Canvas.D(4);
            }
            if (t.Details.Length > 0)
            {
                RectangleF dr = new RectangleF(linkX, by, Theme.Width(g, "What changes?  ▾", Theme.Small) + Canvas.D(16), Canvas.D(24));
                Add(dr, delegate(Graphics gr, bool hot) { PaintTileDetailsLink(gr, t, dr, hot); }, delegate { ToggleDetails(t); });
            }
        }

        // Which onward link belongs on a task's row beside the drawer one: the
        // four that have a page of their own, whether or not something is ticked
        // yet, so a new person sees where the choice is made.
        string PageLinkText(Opt t)
        {
            // Install and swap drop the count when it is zero, while startup and remove always
            // show their count.
            if (t.Page == "install") return plan.Install.Count > 0 ? "Pick apps (" + plan.Install.Count + " picked)  ›" : "Pick apps  ›";
            if (t.Page == "startup") return "Choose (" + plan.ChosenStartup().Count + " ticked)  ›";
            if (t.Page == "swap") return plan.Swaps.Count > 0 ? "Choose apps (" + plan.Swaps.Count + " to swap)  ›" : "Choose apps  ›";
            // Every page not matched above, remove included, gets this text.
            return "Choose apps (" + plan.ChosenApps().Count + " ticked)  ›"; //remove
        }

        // A pill's own chrome: filled when hot, faintly filled when lit unless
        // it is a quiet one.
        void PaintLink(Graphics g, RectangleF r, string text, bool hot, bool lit, bool quiet = false)
        {
            // The text is Dim when the link is not lit. When lit it is Sub for a quiet link that
            // is not hot, and Cyan otherwise.
            if (hot) Theme.FillRound(g, Theme.A(Theme.Cyan, 0.14f), r, Canvas.D(7), true, true, true, true);
            else if (!quiet && lit) Theme.FillRound(g, Theme.A(Theme.Cyan, 0.07f), r, Canvas.D(7), true, true, true, true);
            Theme.DrawCentered(g, text, Theme.Small, lit ? (quiet && !hot ? Theme.Sub : Theme.Cyan) : Theme.Dim, r, false);
        }
    }
}
