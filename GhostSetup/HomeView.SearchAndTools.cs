/*
 * Lays out the home view's connection check, This PC, search and tools blocks as positioned items,
 * each with a paint delegate and an optional click action, added through Add and framed by card
 * backgrounds with CardAt. Each layout method takes a Graphics for measuring, plus an x, a y and a
 * width, and returns the y where the next block starts, so callers stack the blocks top to bottom.
 * The shared query string drives search: typing, pasting, the clear button and the quick picks
 * change it, which relayouts and scrolls to the top, and LayoutSearch then filters plan options
 * and the tool list by the same word match. Tools open Windows screens through the shell or run
 * small commands on the thread pool, and report back through Say on the UI thread; in Demo mode
 * they only say what they would do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace GhostSetup
{
    // The connection check and This PC cards, search, and the Tools cards.
    internal partial class HomeView : ScrollView
    {
        // Connection check: how quickly the router and three big services answer.
        private float LayoutPingCard(Graphics g, float x, float y, float w)
        {
            // Remembers how many items existed before this card, so CardAt can draw the card
            // behind every item added after this point.
            int mark = Items.Count;
            float pad = Canvas.D(20f);
            float inner = w - pad * 2f;
            float top = y;

            float icon = Canvas.D(TileIcon);
            float tx = x + pad + icon + Canvas.D(14f);
            float headY = y + pad;
            // The text follows pingState: 1 while a test runs, 2 once results are in, anything
            // else before the first test.
            string desc = pingState == 1 ? "Testing... this takes a few seconds."
                : pingState == 2 ? "Lower is better. Under 30 ms is great for games."
                : "See how quickly your connection answers, to your router and to three big services.";
            // The button's width is its text plus D(40) of padding, and textW is what remains
            // between the icon and the button, less a D(12) gap, so the title and description wrap
            // before reaching the button.
            float bw = Theme.Width(g, "Test now", Theme.Body) + Canvas.D(40f);
            float textW = x + w - pad - tx - bw - Canvas.D(12f);
            float titleH = Theme.Measure(g, "Connection check", Theme.Heading, textW);
            float descH = Theme.Measure(g, desc, Theme.Small, textW);
            // The header is as tall as the icon or the two text blocks plus their D(3) gap,
            // whichever is taller, so the icon and button can be centred on it.
            float head = Math.Max(icon, titleH + Canvas.D(3f) + descH);
            Add(new RectangleF(x, headY, w, head), delegate(Graphics gr, bool hot)
            {
                RectangleF ic = new RectangleF(x + pad, headY, icon, icon);
                // A soft glow behind the icon.
                Theme.GlowFast(gr, ic.X + icon / 2f, ic.Y + icon / 2f, icon * 0.95f, Theme.Cyan, 0.22f);
                Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.16f), ic, Canvas.D(12f));
                Theme.DrawIcon(gr, "wifi", RectangleF.Inflate(ic, -Canvas.D(11f), -Canvas.D(11f)), Theme.Cyan);

                // The text helpers read Theme.Under as the colour behind the text, so each painter
                // sets it to the card colour and puts the previous value back afterwards, so later
                // painters don't inherit it.
                Color under = Theme.Under;
                Theme.Under = Theme.Card;
                Theme.DrawText(gr, "Connection check", Theme.Heading, Theme.Fg,
                    new RectangleF(tx, headY - Canvas.D(2f), textW, titleH));
                Theme.DrawText(gr, desc, Theme.Small, Theme.Sub,
                    new RectangleF(tx, headY - Canvas.D(2f) + titleH + Canvas.D(3f), textW, descH));
                Theme.Under = under;
            }, null);
            // Centres a D(36) tall slot in the header. The last argument is false while a test is
            // running (pingState 1).
            AddButton(g, "Test now", x + w - pad - bw, headY + (head - Canvas.D(36f)) / 2f, false, StartPing, pingState != 1);
            y = headY + head + Canvas.D(14f);

            // One row per entry in pings, each D(34) tall, stacked directly below the header.
            foreach (PingRow pr in pings)
            {
                // One line per target: its name, a bar and the time.
                float rowH = Canvas.D(34f);
                // ry is a fresh local on each pass, so each row's paint delegate keeps its own top
                // even though y moves on.
                float ry = y;
                Add(new RectangleF(x + pad, ry, inner, rowH), delegate(Graphics gr, bool hot)
                {
                    Color under = Theme.Under;
                    Theme.Under = Theme.Card;
                    Theme.DrawLine(gr, pr.Name, Theme.Body, Theme.Fg,
                        new RectangleF(x + pad, ry + (rowH - lineH) / 2f, Canvas.D(120f), lineH + Canvas.D(3f)));

                    float barX = x + pad + Canvas.D(130f);
                    // The bar sits between a D(130) name column on the left and a D(130) time
                    // column on the right. It never gets narrower than D(40) on a small window.
                    float barW = inner - Canvas.D(130f) - Canvas.D(130f);
                    RectangleF track = new RectangleF(barX, ry + (rowH - Canvas.D(8f)) / 2f, Math.Max(Canvas.D(40f), barW), Canvas.D(8f));
                    Theme.FillRound(gr, Theme.A(Theme.Fg, 0.07f), track, Canvas.D(4f));

                    string t;
                    // Got counts answers received; with none, there is no average to draw yet.
                    if (pr.Got > 0)
                    {
                        double ms = pr.Avg;
                        // Under 30 ms is drawn in the good colour, under 80 ms in cyan, and
                        // anything slower as a warning.
                        Color c = ms < 30 ? Theme.Good : ms < 80 ? Theme.Cyan : Theme.Warn;
                        // The bar fills in proportion to ms/150, capped at full width and never
                        // below D(8). For example, 45 ms fills 0.3 of the track, and 200 ms fills
                        // all of it.
                        Theme.FillRound(gr, c, new RectangleF(track.X, track.Y,
                            Math.Max(Canvas.D(8f), (float)Math.Min(1d, ms / 150d) * track.Width), track.Height), Canvas.D(4f));
                        // Loss is the share of sent pings that got no answer, rounded. For
                        // example, Sent 4 and Got 3 gives 25, shown as "45 ms   25% lost". No loss
                        // text is shown at 0, and none is computed when nothing was sent.
                        int lost = pr.Sent > 0 ? (int)Math.Round(100d * (pr.Sent - pr.Got) / pr.Sent) : 0;
                        t = ((int)Math.Round(ms)) + " ms" + (lost > 0 ? "   " + lost + "% lost" : "");
                        Theme.DrawLine(gr, t, Theme.Body, c,
                            new RectangleF(track.Right + Canvas.D(14f), ry + (rowH - lineH) / 2f, Canvas.D(116f), lineH + Canvas.D(3f)));
                    }
                    else
                    {
                        // With no answers, Done tells a finished target with no reply apart from
                        // one still waiting.
                        t = pr.Done ? "no answer" : "...";
                        Theme.DrawLine(gr, t, Theme.Body, pr.Done ? Theme.Warn : Theme.Dim,
                            new RectangleF(track.Right + Canvas.D(14f), ry + (rowH - lineH) / 2f, Canvas.D(116f), lineH + Canvas.D(3f)));
                    }
                    Theme.Under = under;
                }, null);
                y = ry + rowH;
            }
            // Bottom padding is pad less D(6), because the last row already carries some space
            // below its text.
            y += pad - Canvas.D(6f);
            CardAt(mark, x, top, w, y);
            return y;
        }

        // This PC: one line per piece of hardware, in one card.
        private float LayoutThisPc(Graphics g, float x, float y, float w)
        {
            // The same mark-then-CardAt pattern as the connection card: the card spans from top to
            // the final y.
            int mark = Items.Count;
            float pad = Canvas.D(20f);
            float top = y;
            y += pad;

            float h = Theme.Measure(g, "This PC", Theme.Heading, w);
            float y0 = y;
            Add(new RectangleF(x + pad, y0, w - pad * 2f, h), delegate(Graphics gr, bool hot)
            {
                Color under = Theme.Under;
                Theme.Under = Theme.Card;
                Theme.DrawText(gr, "This PC", Theme.Heading, Theme.Fg, x + pad, y0);
                Theme.Under = under;
            }, null);
            y += h + Canvas.D(10f);

            // One D(32) row per hardware entry. The key picks the icon, and the value is the text
            // shown.
            foreach (KeyValuePair<string, string> item in plan.Hardware)
            {
                float rh = Canvas.D(32f);
                float ry = y;
                Add(new RectangleF(x + pad, ry, w - pad * 2f, rh), delegate(Graphics gr, bool hot)
                {
                    // An empty key falls back to the "cpu" icon. The icon is a square of TilePad
                    // on each side, centred in the row.
                    Theme.DrawIcon(gr, item.Key == "" ? "cpu" : item.Key, new RectangleF(x + pad, ry + (rh - Canvas.D(TilePad)) / 2f, Canvas.D(TilePad), Canvas.D(TilePad)), Theme.Cyan);
                    Color under = Theme.Under;
                    Theme.Under = Theme.Card;
                    Theme.DrawLine(gr, item.Value, Theme.Body, Theme.Sub,
                        new RectangleF(x + pad + Canvas.D(28f), ry + (rh - lineH) / 2f, w - pad * 2f - Canvas.D(30f), lineH + Canvas.D(3f)));
                    Theme.Under = under;
                }, null);
                y = ry + rh;
            }

            // The same bottom padding rule as the connection card.
            y += pad - Canvas.D(6f);
            CardAt(mark, x, top, w, y);
            return y;
        }

        // ---- Search ---------------------------------------------------------------
        public string Query
        {
            get { return query; }
            // A null value is stored as "", so the rest of the code can compare query with ""
            // without null checks. Each set relayouts the page and jumps back to the top, because
            // the results change.
            set { query = value ?? ""; Relayout(); ScrollTo(0f, true); }
        }

        // A key arrived from the window (WM_CHAR): add it to the search box.
        public bool TypeChar(char c)
        {
            // Returns false, leaving the key for the caller to handle, unless the search section
            // is showing with no option page open.
            if (section != "search" || page != "") return false;
            string before = query;
            // Backspace drops the last character and Esc (27) clears everything. Enter is
            // swallowed with no change. Printable characters are added until the query reaches 40
            // characters, and other control characters are not handled.
            if (c == '\b') { if (query.Length > 0) query = query.Substring(0, query.Length - 1); }
            else if (c == 27) query = "";
            else if (c == '\r' || c == '\n') return true;
            else if (!char.IsControl(c)) { if (query.Length < 40) query += c; }
            else return false;
            // Relayouts only when the text really changed, so, for example, a backspace in an
            // empty box costs nothing. It still returns true, because the key was used.
            if (query != before) { Relayout(); ScrollTo(0f, true); }
            return true;
        }

        // Ctrl+V into the search box.
        public void PasteQuery()
        {
            // Pastes only while the search section is showing. Line breaks become spaces, so the
            // query stays on one line.
            if (section != "search") return;
            try
            {
                string text = (Clipboard.GetText() ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                // The same 40-character limit as typing. A paste that trims to nothing leaves the
                // current query alone, and clipboard errors are ignored.
                if (text.Length > 40) text = text.Substring(0, 40);
                if (text != "") Query = text;
            }
            catch { }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // In search, Space, Home and End are kept from the base ScrollView key handling, so a
            // space typed into the box (arriving through TypeChar) doesn't also scroll the page.
            if (section == "search" && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)) return;
            base.OnKeyDown(e);
        }

        /// <summary>
        /// A match needs every space-separated word of q to appear somewhere in the joined texts,
        /// case-insensitively and in any order. For example, "bar game" matches "Game Bar" and also
        /// "toolbar games", since words match inside longer words. A query with no words matches
        /// everything.
        /// </summary>
        private static bool Fits(string q, params string[] texts)
        {
            string all = string.Join(" ", texts).ToLowerInvariant();
            foreach (string word in q.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (all.IndexOf(word, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        private bool OptFits(string q, Opt o)
        {
            // Also searches the title of the option's category, so a query naming a section finds
            // every option in it.
            string cat = o.Cat != "" ? NavSection.Find(o.Cat).Title : "";
            // Details and Labels are flattened into single strings, so each word of q is checked
            // against all fields together.
            return Fits(q, o.Title, o.Desc, string.Join(" ", o.Details), string.Join(" ", o.Labels), o.Group, cat);
        }

        private void PaintSearchBox(Graphics g, RectangleF r)
        {
            Theme.FillRound(g, Theme.Card, r, Canvas.D(16f));
            Theme.DrawRound(g, Theme.A(Theme.Cyan, 0.6f), Canvas.D(1.4f), r, Canvas.D(16f));
            // The search icon is D(22) square, D(18) in from the left edge and centred vertically.
            float iconH = Canvas.D(22f);
            Theme.DrawIcon(g, "search", new RectangleF(r.X + Canvas.D(18f), r.Y + (r.Height - iconH) / 2f, iconH, iconH), Theme.Cyan);

            Color underWas = Theme.Under;
            Theme.Under = Theme.Card;
            float tx = r.X + Canvas.D(54f);
            // Measuring "Ag" gives one line's height with ascenders and descenders, whatever the
            // query holds, so the text and cursor don't jump as letters change.
            float textH = Theme.Measure(g, "Ag", Theme.Heading, 1000f);
            float ty = r.Y + (r.Height - textH) / 2f;
            // The text area starts after the icon (D(54)) and leaves D(52) on the right for the
            // clear button.
            float tw = r.Width - Canvas.D(54f) - Canvas.D(52f);
            if (query == "")
                Theme.DrawLine(g, "Type to search, like dns, game bar or cache", Theme.Heading, Theme.Dim,
                    new RectangleF(tx, ty, tw, textH + Canvas.D(4f)));
            else
                Theme.DrawLine(g, query, Theme.Heading, Theme.Fg,
                    new RectangleF(tx, ty, tw, textH + Canvas.D(4f)));

            // The type cursor, on for half a second at a time
            if ((int)(T * 2f) % 2 == 0)
            {
                // The cursor sits just after the typed text. Over the placeholder it sits at the
                // start, since the placeholder is not real text. With T in seconds, T=1.3 gives 2
                // (even, shown) and T=1.6 gives 3 (hidden).
                float cx = tx + (query == "" ? 0f : Theme.Width(g, query, Theme.Heading)) + Canvas.D(1f);
                using (Pen pen = new Pen(Theme.Cyan, Canvas.D(1.6f)))
                    g.DrawLine(pen, cx, ty + Canvas.D(2f), cx, ty + textH - Canvas.D(2f));
            }
            Theme.Under = underWas;
        }

        private float LayoutSearch(Graphics g, float x, float y, float w)
        {
            RectangleF box = new RectangleF(x, y, w, Canvas.D(52f));
            // searchR keeps the box's rectangle for use outside this layout pass.
            searchR = box;
            Add(box, delegate(Graphics gr, bool hot) { PaintSearchBox(gr, box); }, null);
            // The clear cross, D(28) across and D(14) in from the right edge, appears only when
            // there is something to clear. Clicking it goes through the Query setter, so the page
            // relayouts.
            if (query != "")
            {
                float cs = Canvas.D(28f);
                RectangleF cr = new RectangleF(box.Right - Canvas.D(14f) - cs, box.Y + (box.Height - cs) / 2f, cs, cs);
                Add(cr, delegate(Graphics gr, bool hot)
                {
                    Theme.FillRound(gr, hot ? Theme.A(Theme.Fg, 0.10f) : Color.Transparent, cr, Canvas.D(14f));
                    Theme.DrawCross(gr, cr, Theme.Dim, Canvas.D(2f));
                }, delegate { Query = ""; });
            }
            y = box.Bottom + Canvas.D(24f);

            // Matching uses the trimmed query, so a query of only spaces shows the quick picks
            // rather than every option.
            string q = query.Trim();
            if (q == "")
            {
                // Nothing typed: a few quick picks, to show what kind of thing works.
                y = SubHeading(g, "TRY", x, y, w);
                float bx = x;
                float by = y;
                foreach (string pick in new[] { "dns", "game", "privacy", "cache", "taskbar", "start-up", "wallpaper", "power", "wi-fi", "sound", "update" })
                {
                    float bw = Theme.Width(g, pick, Theme.Body) + Canvas.D(40f);
                    // Wraps to a new row, D(46) lower, when the next pick would pass the right
                    // edge. The bx > x test keeps a pick that is wider than the whole row from
                    // being pushed onto an empty row.
                    if (bx + bw > x + w && bx > x) { bx = x; by += Canvas.D(46f); }
                    // The loop variable pick is captured per pass, so each button sets its own
                    // word.
                    AddButton(g, pick, bx, by, false, delegate { Query = pick; }, true);
                    bx += bw + Canvas.D(10f);
                }
                // D(36) matches the height of the last row of buttons.
                return by + Canvas.D(36f);
            }

            // Options are sorted by title and capped at 24, so a short query such as one letter
            // can't build a huge page.
            List<Opt> opts = plan.Options.Where(o => OptFits(q, o)).OrderBy(o => o.Title).Take(24).ToList();
            // Tools, each one a card you click
            List<ToolItem> tools = Tools().Where(delegate(ToolItem t)
            {
                return Fits(q, t.Title, t.Desc);
            }).ToList();

            // Shows a single message when neither options nor tools match, and skips all the
            // headings.
            if (opts.Count == 0 && tools.Count == 0)
                return AddText(g, "Nothing matches \"" + q + "\". Try another word, like dns, game or cache.",
                    Theme.Body, Theme.Sub, x + Canvas.D(2f), y, w);

            // first tracks whether anything has been laid out yet, so the first block gets no
            // extra gap above it.
            bool first = true;

            // Tweaks that live on another page: a card that opens that page
            List<Opt> others = opts.Where(o => o.Page != "" && o.Group != "Switches").ToList();

            // The tweaks: the "Switches" group first, then each other match. The ones on another
            // page are left to the cards below, so each shows once.
            List<Opt> inlineOpts = opts.Except(others).ToList();
            // The inline matches that are switches are gathered into one "Switches" group instead
            // of each taking a full block.
            List<Opt> switches = inlineOpts.Where(o => o.IsSwitch).ToList();
            if (switches.Count > 0)
            {
                y = LayoutGroup(g, "Switches", switches, x, y, w);
                first = false;
            }

            // Each remaining inline match gets its own block, with D(20) between blocks.
            foreach (Opt o in inlineOpts.Where(o => !o.IsSwitch))
            {
                y = LayoutAnyLevel(g, o, x, first ? y : y + Canvas.D(20f), w);
                first = false;
            }

            if (others.Count > 0)
            {
                y = SubHeading(g, "ON OTHER PAGES", x, first ? y : y + Canvas.D(26f), w);
                first = false;
                // Each off-page option becomes a card that navigates to its section and opens its
                // page.
                y = LayoutCards(g, x, y, w, others.Select(delegate(Opt o)
                {
                    ToolItem t = new ToolItem { Icon = o.Icon, Title = o.Title, Desc = o.Desc };
                    return new KeyValuePair<ToolItem, Action>(t, delegate { OpenOption(o.Page, o.Cat, o.Group); });
                }).ToList());
            }

            if (tools.Count > 0)
            {
                y = SubHeading(g, "TOOLS", x, first ? y : y + Canvas.D(26f), w);
                y = LayoutCards(g, x, y, w, tools.Select(delegate(ToolItem t)
                {
                    // Tool cards run the tool directly.
                    return new KeyValuePair<ToolItem, Action>(t, t.Run);
                }).ToList());
            }

            return y;
        }

        // Goes to the option's section, so the nav follows, and opens its own page there.
        private void OpenOption(string page, string cat, string group)
        {
            // The category is sent out first, so the section and nav change before the page is set
            // inside it.
            if (Navigate != null) Navigate(cat);
            Page = page;
        }

        // ---- The same card as everywhere else -------------------------------------
        // Two columns when there is room, one when the window is narrow.
        private float LayoutCards(Graphics g, float x, float y, float w, List<KeyValuePair<ToolItem, Action>> cards)
        {
            // Example: at a scaled width of D(700) there are two columns, and each card is (w -
            // D(12)) / 2 wide.
            int cols = w >= Canvas.D(600f) ? 2 : 1;
            float gap = Canvas.D(12f);
            float cw = (w - gap * (cols - 1)) / cols;
            float h = Canvas.D(82f);
            for (int i = 0; i < cards.Count; i++)
            {
                ToolItem t = cards[i].Key;
                Action run = cards[i].Value;
                // Card i goes in column i % cols and row i / cols. With two columns, card 3 sits
                // in row 1, column 1.
                RectangleF r = new RectangleF(x + i % cols * (cw + gap), y + i / cols * (h + gap), cw, h);
                Add(r, delegate(Graphics gr, bool hot)
                {
                    Color under = Theme.Under;
                    Color card = hot ? Theme.CardHover : Theme.Card;
                    Theme.Under = card;

                    float pad = Canvas.D(16f), iconBox = Canvas.D(36f), arrowW = Canvas.D(34f);
                    float tx = r.X + pad + iconBox + Canvas.D(14f);
                    // The text is kept at least D(60) wide, and a D(34) slot is reserved for the
                    // arrow when the tool has a Run action.
                    float textW = Math.Max(Canvas.D(60f), r.Right - pad - tx - (t.Run != null ? arrowW : 0f));
                    float tileCardH = h;
                    Font titleFont = Theme.Heading;
                    Font descFont = Theme.Small;
                    float titleLH = Theme.Measure(gr, "Ag", titleFont, 1000f);
                    float descLH = Theme.Measure(gr, "Ag", descFont, 1000f);
                    float lineGap = Canvas.D(3f);
                    float textH = titleLH + lineGap + descLH;
                    // The title and description are centred as a pair in the D(82) card, using
                    // "Ag" line heights, so every card lines up the same way.
                    RectangleF textR = new RectangleF(r.X, r.Y + (tileCardH - textH) / 2f, r.Width, textH);

                    Theme.FillRound(gr, card, r, Canvas.D(16f));
                    Theme.DrawRound(gr, Theme.A(Theme.Fg, hot ? 0.14f : 0.06f), Canvas.D(1.2f), r, Canvas.D(16f));

                    string icon = t.Icon ?? "";
                    if (icon != "")
                    {
                        RectangleF box = new RectangleF(r.X + pad, r.Y + (tileCardH - iconBox) / 2f, iconBox, iconBox);
                        Theme.FillRound(gr, Theme.A(Theme.Cyan, 0.16f), box, Canvas.D(12f));
                        Theme.DrawIcon(gr, icon, RectangleF.Inflate(box, -Canvas.D(10f), -Canvas.D(10f)), Theme.Cyan);
                    }

                    float titleY = textR.Y;
                    float descY = titleY + titleLH + lineGap;
                    Theme.DrawLine(gr, t.Title, titleFont, Theme.Fg, new RectangleF(tx, titleY, textW, titleLH + Canvas.D(3f)));
                    // The description line is drawn only when the text is non-empty.
                    if (t.Desc != "")
                        Theme.DrawLine(gr, t.Desc, descFont, Theme.Sub, new RectangleF(tx, descY, textW, descLH + Canvas.D(3f)));
                    if (run != null)
                    {
                        float aH = Canvas.D(22f);
                        RectangleF aR = new RectangleF(r.Right - pad - aH, r.Y + (tileCardH - aH) / 2f, aH, aH);
                        // Under is the plain card colour unless the card is hovered, so the arrow
                        // is dimmer at rest and brighter on hover.
                        Theme.DrawIcon(gr, "forward", aR, Theme.Under == Theme.Card ? Theme.Dim : Theme.Sub);
                    }
                    Theme.Under = under;
                }, run);
            }
            // Height is whole rows times the row step, less the trailing gap. For example, 5 cards
            // in 2 columns make 3 rows: 3 × (82 + 12) − 12 = 270 before scaling.
            return y + (float)Math.Ceiling(cards.Count / (float)cols) * (h + gap) - gap;
        }

        // ---- Tools ----------------------------------------------------------------
        // Each tool takes you to the Windows screen that does the job, or does a small job.
        private void Open(string what)
        {
            if (Demo) { Say("Demo: this would open " + what); return; }
            // Shell execute lets Windows resolve the target, whether a program name, an
            // ms-settings: or windowsdefender: URI, or a .msc or .cpl file. Failures are reported,
            // not thrown.
            try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
            catch (Exception ex) { Say("Couldn't open that: " + ex.Message); }
        }

        private void Quiet(string exe, string args, string done)
        {
            if (Demo) { Say("Demo: " + done); return; }
            // Runs on the thread pool so the window stays responsive while the command works.
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                    {
                        // Reading all output before waiting keeps the child from stalling on a
                        // full output pipe. The wait is then capped at 15 seconds.
                        p.StandardOutput.ReadToEnd();
                        p.WaitForExit(15000);
                    }
                    // The message goes through BeginInvoke to reach the UI thread. A failed
                    // BeginInvoke is ignored.
                    try { BeginInvoke(new Action(delegate { Say(done); })); } catch { }
                }
                catch (Exception e) { try { BeginInvoke(new Action(delegate { Say("That didn't work: " + e.Message); })); } catch { } }
            });
        }

        private string PcSummary()
        {
            // The first line names the app with its current version. Then come the hardware lines
            // and a memory line, joined with CRLF for pasting on Windows.
            List<string> lines = new List<string> { "Ghost Setup " + Updater.Current };
            foreach (KeyValuePair<string, string> kv in plan.Hardware) lines.Add(kv.Value);
            lines.Add("Memory in use: " + plan.MemoryGB + " GB, " + plan.Programs + " programs running");
            return string.Join("\r\n", lines.ToArray());
        }

        private List<ToolItem> Tools()
        {
            // The list is built fresh on each call and is shared by the Tools page and search, so
            // both show the same titles, descriptions and actions.
            return new List<ToolItem>
            {
                new ToolItem { Title = "Task Manager", Desc = "See what's using your CPU, memory and disk.", Icon = "cpu",
                    Run = delegate { Open("taskmgr"); } },
                new ToolItem { Title = "Start-up apps", Desc = "Choose what opens when Windows starts.", Icon = "startup",
                    Run = delegate { Open("ms-settings:startupapps"); } },
                new ToolItem { Title = "Storage", Desc = "See what's filling your drive, and turn on Storage Sense.", Icon = "disk",
                    Run = delegate { Open("ms-settings:storagesense"); } },
                new ToolItem { Title = "Windows Update", Desc = "Check for updates and see your update history.", Icon = "updates",
                    Run = delegate { Open("ms-settings:windowsupdate"); } },
                new ToolItem { Title = "Default apps", Desc = "Pick the app that opens each kind of file.", Icon = "swap",
                    Run = delegate { Open("ms-settings:defaultapps"); } },
                new ToolItem { Title = "Device Manager", Desc = "See every part of this PC and its driver.", Icon = "drivers",
                    Run = delegate { Open("devmgmt.msc"); } },
                new ToolItem { Title = "Resource Monitor", Desc = "A closer look at disk and network use, app by app.", Icon = "gpu",
                    Run = delegate { Open("resmon"); } },
                new ToolItem { Title = "Network connections", Desc = "Your adapters, and where to set DNS by hand.", Icon = "dns",
                    Run = delegate { Open("ncpa.cpl"); } },
                new ToolItem { Title = "System Restore", Desc = "Go back to how Windows was before a change.", Icon = "undo",
                    Run = delegate { Open("rstrui.exe"); } },
                new ToolItem { Title = "Windows Security", Desc = "Virus protection, firewall and device health.", Icon = "privacy",
                    Run = delegate { Open("windowsdefender:"); } },
                // Small jobs, done here without a settings window.
                new ToolItem { Title = "Flush DNS now", Desc = "Clears website addresses your PC remembered. Fixes sites that won't load.", Icon = "dns",
                    Run = delegate { Quiet("ipconfig.exe", "/flushdns", "DNS cache cleared."); } },
                // Restarts Explorer without logging off; starts it again if Windows doesn't.
                new ToolItem { Title = "Restart File Explorer", Desc = "Reloads the taskbar and desktop if they get stuck.", Icon = "desktop",
                    Run = delegate
                    {
                        // Each running explorer process is ended. A process that can't be ended is
                        // skipped.
                        if (Demo) { Say("Demo: File Explorer would restart."); return; }
                        try
                        {
                            foreach (Process p in Process.GetProcessesByName("explorer"))
                                try { p.Kill(); } catch { }
                            // In the background, checks up to 10 times, 500 ms apart (about 5
                            // seconds), whether Windows started Explorer again, and starts it only
                            // if none is running by then.
                            ThreadPool.QueueUserWorkItem(delegate
                            {
                                for (int tries = 0; tries < 10 && Process.GetProcessesByName("explorer").Length == 0; tries++) Thread.Sleep(500);
                                if (Process.GetProcessesByName("explorer").Length == 0)
                                    try { Process.Start("explorer.exe"); } catch { }
                            });
                            // This is said right away, before the restart is confirmed.
                            Say("File Explorer is restarting.");
                        }
                        catch (Exception ex) { Say("That didn't work: " + ex.Message); }
                    } },
                new ToolItem { Title = "DNS back to automatic", Desc = "Undoes a DNS choice from Network: your router's own DNS is used again.", Icon = "dns",
                    Run = ResetDns },
                new ToolItem { Title = "Balanced power plan", Desc = "Undoes Max performance: Windows goes back to its everyday power plan.", Icon = "bolt",
                    Run = delegate { Quiet("powercfg.exe", "/setactive SCHEME_BALANCED", "Back on the Balanced power plan."); } },
                new ToolItem { Title = "Copy PC details", Desc = "Puts your processor, graphics card, memory and Windows version on the clipboard.", Icon = "clean",
                    Run = delegate
                    {
                        // Clipboard errors are reported instead of thrown.
                        try { Clipboard.SetText(PcSummary()); Say("Copied. Paste it anywhere."); }
                        catch (Exception ex) { Say("Couldn't copy: " + ex.Message); }
                    } }
            };
        }

        private float LayoutTools(Graphics g, float x, float y, float w)
        {
            return LayoutCards(g, x, y, w, Tools().Select(delegate(ToolItem t)
            {
                // Each card's action calls the tool's own Run.
                return new KeyValuePair<ToolItem, Action>(t, delegate { t.Run(); });
            }).ToList());
        }

        // Puts DNS back on "get it automatically" for every connection that is up
        // and has a gateway, then flushes the DNS cache.
        private void ResetDns()
        {
            if (Demo) { Say("Demo: DNS would go back to automatic."); return; }
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string said;
                int done = 0;
                try
                {
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        try
                        {
                            // Skips connections that are down. It also skips names containing a
                            // double quote, because the name is put inside quotes in the netsh
                            // arguments.
                            if (n.OperationalStatus != OperationalStatus.Up || n.Name.Contains("\"")) continue;
                            // Loopback, tunnel, PPP and SLIP interfaces are not ordinary adapters,
                            // so they are left alone.
                            switch (n.NetworkInterfaceType)
                            {
                                case NetworkInterfaceType.Loopback:
                                case NetworkInterfaceType.Tunnel:
                                case NetworkInterfaceType.Ppp:
                                case NetworkInterfaceType.Slip:
                                    continue;
                            }
                            if (n.GetIPProperties().GatewayAddresses.Count == 0) continue; // not a real connection
                            // "ip" resets IPv4 and "ipv6" resets IPv6, one netsh call each, both
                            // back to DHCP.
                            foreach (string fam in new[] { "ip", "ipv6" })
                            {
                                ProcessStartInfo si = new ProcessStartInfo("netsh.exe", "interface " + fam + " set dnsservers name=\"" + n.Name + "\" source=dhcp");
                                si.UseShellExecute = false; si.CreateNoWindow = true; si.RedirectStandardOutput = true;
                                using (Process p = Process.Start(si))
                                {
                                    p.StandardOutput.ReadToEnd();
                                    // Waits up to 10 seconds per call, after draining output so
                                    // netsh can't stall on the pipe.
                                    p.WaitForExit(10000);
                                    // netsh refuses (no such connection, no admin rights) with a
                                    // non-zero exit code.
                                    if (p.ExitCode != 0) throw new InvalidOperationException();
                                }
                            }
                            // Counted only after both commands ran and netsh took them. A
                            // failure on one connection is skipped and the others still run.
                            done++;
                        }
                        catch { }
                    }
                    // The cache is flushed only when at least one connection changed, so stale
                    // answers from the old servers are dropped.
                    if (done > 0)
                    {
                        using (Process p = Process.Start(new ProcessStartInfo("ipconfig.exe", "/flushdns") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                        {
                            p.StandardOutput.ReadToEnd();
                            p.WaitForExit(10000);
                        }
                    }
                    // done = 1 gives "on 1 connection.", and done = 3 gives "on 3 connections.".
                    // Zero means nothing was both eligible and accepted.
                    said = done > 0 ? "DNS is back to automatic on " + done + " connection" + (done == 1 ? "." : "s.") : "No connection to change was found. Are you online?";
                }
                catch (Exception ex) { said = "That didn't work: " + ex.Message; }
                // said is set on every path, by the try or the catch, before it is handed to the
                // UI thread.
                try { BeginInvoke(new Action(delegate { Say(said); })); } catch { }
            });
        }

        private string UpdateText()
        {
            // Turns the updater's status into one line of text. Any status not listed reads "Not
            // checked yet.".
            switch (Updater.Status)
            {
                case UpdateStatus.Checking: return "Looking for a newer version...";
                case UpdateStatus.UpToDate: return "You have the newest version.";
                // The size is in bytes, shown in MB with one decimal. For example, 5,767,168 bytes
                // shows "about 5.5 MB". A size of 0 or less leaves the size out.
                case UpdateStatus.Available: return "Version " + Updater.Latest + " is available" + (Updater.Size > 0 ? " (about " + (Updater.Size / 1048576.0).ToString("0.#") + " MB)." : ".");
                // Progress is a fraction, and it is truncated. For example, 0.427 shows 42%.
                case UpdateStatus.Downloading: return "Downloading version " + Updater.Latest + "... " + (int)(Updater.Progress * 100) + "%";
                case UpdateStatus.Ready: return "Version " + Updater.Latest + " is downloaded and checked. Restart Ghost Setup to use it.";
                case UpdateStatus.Failed: return Updater.Message;
                default: return "Not checked yet.";
            }
        }

        /// <summary>
        /// Wraps whatever body lays out in a card. body starts D(20) below the top and returns its
        /// own bottom, and D(14) of padding is added under it.
        /// </summary>
        private float Card(float x, float y, float w, Func<float, float> body)
        {
            int mark = Items.Count;
            float end = body(y + Canvas.D(20f)) + Canvas.D(14f);
            CardAt(mark, x, y, w, end);
            return end;
        }

        private float CardHeading(Graphics g, string text, float x, float y, float w)
        {
            // Measures the heading wrapped to w, so a long heading takes more lines and the
            // returned y moves down to match.
            float h = Theme.Measure(g, text, Theme.Heading, w);
            Add(new RectangleF(x, y, w, h), delegate(Graphics gr, bool hot)
            {
                Color under = Theme.Under;
                Theme.Under = Theme.Card;
                Theme.DrawText(gr, text, Theme.Heading, Theme.Fg, new RectangleF(x, y, w, h));
                Theme.Under = under;
            }, null);
            return y + h;
        }
    }
}
