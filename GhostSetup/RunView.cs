/*
 * Drives the progress screen for a run of changes, and stores simple key/value settings. RunView
 * is fed through Reset, then PlanStep for each upcoming step, then BeginStep for each step along
 * with Add for its log lines, and finally Finish, optionally followed by Celebrate. Every change
 * calls Relayout, which rebuilds the drawable items through DoLayout. Tick advances the clock T by
 * 1/60 s per call, eases the bar toward Progress, and invalidates only the hero, bar and spinner
 * rectangles recorded by the last layout. Store loads an INI-style file into a case-insensitive
 * dictionary on first use and rewrites the whole file on each Set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GhostSetup {
  // The progress screen shown while the chosen changes run: a checklist of the steps, a progress bar, and the full
  // log underneath for anyone who wants to see it.
  class RunView : ScrollView {
    /// <summary>
    /// The mode stays Running until Finish picks Done or Failed. It switches the title, the
    /// subtitle, the ghost's mood and whether the bar or the stats are laid out.
    /// </summary>
    public enum State { Running, Done, Failed }
    public State Mode = State.Running;
    public string StepText = "Getting ready";
    /// <summary>
    /// StepNo is 1-based. The counters are shown only on the done screen by LayoutStats.
    /// </summary>
    public int StepNo, StepCount, Removed, Changed, Skipped, Installed, Swapped;
    public int FreedMB;
    public float SubProgress;            // 0..1 inside the current step
    /// <summary>
    /// On the done screen this chooses which restart message the subtitle shows.
    /// </summary>
    public bool NeedsRestart;
    // Offered on the done screen: send the new apps' documents to them (Windows Settings' Default apps page).
    public Action OpenDefaults;
    /// <summary>
    /// Stage is 0 for not started, 1 for running, 2 for finished and 3 for failed. Warned is set
    /// when a '!' line arrives while the row is running. Last holds the most recent non-heading log
    /// text.
    /// </summary>
    class Row { public int Stage; public bool Warned; public string Name = "", Last = ""; }
    readonly List<Row> rows = new List<Row>();
    /// <summary>
    /// The kind char is '=' for a heading, '!' for a warning, and anything else for an ordinary
    /// line.
    /// </summary>
    readonly List<KeyValuePair<char, string>> log = new List<KeyValuePair<char, string>>();

    public float Progress {
      get {
        if (Mode == State.Done) return 1;
        if (StepCount <= 0) return 0;
        // Finished steps count whole and the current one counts by SubProgress. For step 3 of 4 at
        // 0.5, (2 + 0.5) / 4 = 0.625. Max(0, …) keeps StepNo 0, before any BeginStep, from going
        // negative.
        return Math.Min(1f, (Math.Max(0, StepNo - 1) + SubProgress) / StepCount);
      }
    }
    /// <summary>
    /// shown is the eased value PaintBar draws. It trails Progress until Tick closes the gap.
    /// </summary>
    float shown;
    /// <summary>
    /// T is the animation clock in seconds, advanced only by Tick. lineH and smallH are the
    /// one-line text heights measured in DoLayout.
    /// </summary>
    float T, lineH, smallH;

    public void Reset() {
      // Zeroing shown as well stops the bar easing down from the previous run's value. Setting
      // doneAt to -1 switches the confetti off.
      Mode = State.Running; StepText = "Getting ready"; StepNo = StepCount = Removed = Changed = Skipped = Installed = Swapped = FreedMB = 0; SubProgress = shown = 0;
      NeedsRestart = false; doneAt = -1;
      rows.Clear(); log.Clear();
      follow = details = false;
      Relayout();
    }
    // Jump the bar straight to the current progress instead of easing up to it.
    public void ShowProgressNow() { shown = Progress; }
    // Back to the top and nothing to follow, so the checklist lands at the top instead of whatever was last running.
    public void ScrollHome() { follow = false; ScrollTo(0, false); }
    // A step drawn before it has started yet, so the whole run is on the screen from the off. Filled in properly
    // (count, description) when the step actually begins.
    public void PlanStep(string name) { rows.Add(new Row { Name = name }); Relayout(); }
    public void BeginStep(int n, int count, string name) {
      StepNo = n; StepCount = count; StepText = name; SubProgress = 0;
      while (rows.Count < n) rows.Add(new Row { Name = rows.Count == n - 1 ? name : "" });
      // Rows before n are finished, row n-1 runs, and later rows wait. For example, n = 3 marks
      // rows 0 and 1 with 2, row 2 with 1, and the rest with 0.
      for (int i = 0; i < rows.Count; i++) rows[i].Stage = i < n - 1 ? 2 : (i == n - 1 ? 1 : 0);
      Relayout();
    }
    public void Add(char kind, string text) {
      // With the log open and the view already at its bottom, the next layout scrolls to the end,
      // so new lines stay in view. Once the view is scrolled up, this stops following.
      if (details && AtBottom) follow = true;
      log.Add(new KeyValuePair<char, string>(kind, text));
      // A line is attached to the running row, if one exists. '=' headings never become a row's
      // Last.
      var cur = rows.FirstOrDefault(r => r.Stage == 1);
      if (cur != null && kind != '=') { cur.Last = text; if (kind == '!') cur.Warned = true; }
      Relayout();
    }
    public void Finish(bool ok) {
      Mode = ok ? State.Done : State.Failed;
      // On failure the running row becomes 3, and rows that never started stay at 0.
      foreach (var r in rows) if (r.Stage == 1) r.Stage = ok ? 2 : 3;
      // On success every row is marked finished, including rows that were planned but never begun.
      if (ok) foreach (var r in rows) r.Stage = 2;
      Relayout();
    }
    /// <summary>
    /// follow is a one-shot request to scroll to the end, consumed in AfterLayout. details decides
    /// whether the log is laid out.
    /// </summary>
    bool follow, details;
    public bool Details { get { return details; } set { details = value; Relayout(); } }

    protected override void AfterLayout() {
      // Expanding the details drops them in view rather than leaving them off-screen.
      if (follow) { ScrollTo(ContentH, false); follow = false; }
    }

    // ---- confetti (done screen) ------------------------------------------------------------------
    class Piece { public float X, Y, VX, VY, Rot, VR, W, H, Phase; public Color C; }
    /// <summary>
    /// confetti stays null until Celebrate. doneAt holds T at that moment, and -1 means there is no
    /// celebration.
    /// </summary>
    Piece[] confetti;
    float doneAt = -1;

    public void Celebrate() {
      // doneAt is stored in T's units, so Tick and PaintOverlay can both measure elapsed seconds
      // from it.
      doneAt = T;
      var r = new Random();
      Color[] palette = { Theme.Cyan, Theme.Violet, Theme.Warn, Theme.Mint, Theme.Good, Theme.Blush };
      confetti = new Piece[110];
      // Pieces start above the top edge, up to 60% of the height plus 20 units. They fall at 150
      // to 320 scaled units per second, drift by up to ±20 sideways, and spin at up to ±250
      // degrees per second.
      for (int i = 0; i < confetti.Length; i++)
        confetti[i] = new Piece { X = (float)r.NextDouble() * Width, Y = -(float)r.NextDouble() * Height * 0.6f - Canvas.D(20),
          VX = ((float)r.NextDouble() - 0.5f) * Canvas.D(40), VY = Canvas.D(150) + (float)r.NextDouble() * Canvas.D(170),
          Rot = (float)r.NextDouble() * 360, VR = ((float)r.NextDouble() - 0.5f) * 500, W = Canvas.D(5) + (float)r.NextDouble() * Canvas.D(4), H = Canvas.D(8) + (float)r.NextDouble() * Canvas.D(6),
          Phase = (float)r.NextDouble() * 6.28f, C = palette[r.Next(palette.Length)] };
    }

    // ---- animation ---------------------------------------------------------------------------------
    // Only what is actually on screen is repainted, and the ghost/spinner/bar only repaint every other frame.
    public override bool Tick() {
      // When base.Tick reports work, true is returned and the partial invalidations below are
      // skipped.
      bool work = base.Tick(); T += 1f / 60f;
      frame++;
      float target = Progress;
      // Each tick closes 8% of the remaining gap. A gap of 0.5 becomes 0.46 on the next tick, and
      // easing stops once the gap is under 0.0005.
      if (Math.Abs(target - shown) > 0.0005f) { shown += (target - shown) * 0.08f; InvalidateContent(barR); }
      // For 6.2 s after Celebrate the result stays true, covering the 6 s of confetti and its
      // fade-out.
      if (doneAt >= 0 && T - doneAt < 6.2f) work = true;
      if (work) return true;
      if (frame % 2 == 0) {
        InvalidateContent(heroR);
        if (Mode == State.Running) { InvalidateContent(barR); InvalidateContent(spinR); }
      }
      return false;
    }

    /// <summary>
    /// frame's parity gates the half-rate repaints in Tick.
    /// </summary>
    int frame;
    /// <summary>
    /// These rectangles are recorded by DoLayout for Tick to invalidate. barR and spinR are Empty
    /// when there is no bar or no running row.
    /// </summary>
    RectangleF heroR, barR, spinR;

    // ---- layout ------------------------------------------------------------------------------------
    protected override float DoLayout(Graphics g, float width) {
      // Measuring "Ag" at width 1000 gives the height of one unwrapped line, for both the
      // checklist and the log.
      lineH = Theme.Measure(g, "Ag", Theme.Body, 1000);
      smallH = Theme.Measure(g, "Ag", Theme.Small, 1000);
      // The column is at most 640 scaled units wide, with at least 24 on each side, and is
      // centred. At width 800 and scale 1, w = 640 and x = 80.
      float w = Math.Min(width - Canvas.D(48), Canvas.D(640)), x = (width - w) / 2;
      var hero = new RectangleF(0, 0, width + Canvas.D(12), Canvas.D(180));
      // Both rectangles are cleared on every layout, so Tick never invalidates a stale bar or
      // spinner position.
      heroR = hero; barR = spinR = RectangleF.Empty;
      float gx = width / 2, gy = Canvas.D(86), ghostR = Canvas.D(46);
      Add(hero, (gr, _) => {
        Theme.Sky(gr, hero, T);
        bool working = Mode == State.Running;
        // While running, the ghost bobs at twice the idle rate.
        float bob = (float)Math.Sin(T * (working ? 3.2 : 1.6)) * Canvas.D(5);
        Theme.GhostShadow(gr, gx, gy + ghostR * 1.58f, ghostR, 0.5f + 0.5f * (float)Math.Sin(T * (working ? 3.2 : 1.6)));
        // The ghost blinks for 0.13 s out of every 4.3 s cycle.
        Mood mood = Mode == State.Done ? Mood.Happy : Mode == State.Failed ? Mood.Worried : (T % 4.3f < 0.13f ? Mood.Blink : Mood.Normal);
        Theme.Ghost(gr, gx, gy + bob, ghostR, 1f, (float)Math.Sin(T * (working ? 2.2 : 1.1)) * 5, mood, true,
          (float)Math.Sin(T * 0.7) * 0.15f, T * (working ? 1.6f : 1f), true);
        // The done screen shows 8 sparkles and the running screen 3. A failed run shows none.
        int orbit = Mode == State.Done ? 8 : (working ? 3 : 0);
        for (int i = 0; i < orbit; i++) {
          // Sparkles are evenly spaced around the ghost. The 0.55 vertical factor below flattens
          // their orbit into an ellipse.
          double a = T * (working ? 1.6 : 0.8) + i * Math.PI * 2 / orbit;
          float rr = ghostR * (Mode == State.Done ? 2f + 0.15f * (float)Math.Sin(T * 3 + i) : 1.75f);
          Theme.Sparkle(gr, gx + (float)Math.Cos(a) * rr, gy + bob + (float)Math.Sin(a) * rr * 0.55f,
            Canvas.D((i % 2 == 0) ? 6 : 4), (i % 3 == 0) ? Theme.Mint : Theme.Cyan, 0.45f + 0.45f * (float)Math.Sin(T * 3 + i * 1.7));
        }
      });
      float y = Canvas.D(186);
      string title = Mode == State.Done ? "All done!" : Mode == State.Failed ? "Setup stopped early" : StepText;
      string sub = Mode == State.Done ? (NeedsRestart ? "Restart your PC to finish: the new drivers need it."
                                                      : "Restart your PC when you can, to finish the colours, mouse and GPU changes.")
        : Mode == State.Failed ? "The details below (and the log on your Desktop) say why."
        : (StepCount > 0 ? string.Format("Step {0} of {1}  ·  you can use your PC while this runs", StepNo, StepCount) : "Starting up...");
      y = AddCentered(g, title, Theme.Big, Mode == State.Failed ? Theme.Warn : Theme.Fg, x, y, w) + Canvas.D(6);
      y = AddCentered(g, sub, Theme.Body, Theme.Sub, x, y, w) + Canvas.D(18);

      // The finished screen swaps the progress bar for stat cards, plus the defaults card when
      // apps were swapped.
      if (Mode == State.Done) {
        y = LayoutStats(g, x, y, w) + Canvas.D(20);
        if (Swapped > 0 && OpenDefaults != null) y = LayoutDefaults(g, x, y, w) + Canvas.D(14);
      } else {
        float bw = Math.Min(w, Canvas.D(480));
        var bar = new RectangleF(x + (w - bw) / 2, y, bw, Canvas.D(10));
        // barR extends past the bar to cover the percentage label on the right and the glow around
        // the fill.
        barR = new RectangleF(bar.X - Canvas.D(12), bar.Y - Canvas.D(8), bar.Width + Canvas.D(70), bar.Height + Canvas.D(16));
        Add(new RectangleF(bar.X, bar.Y, bar.Width + Canvas.D(60), bar.Height), (gr, _) => PaintBar(gr, bar));
        y += Canvas.D(10) + Canvas.D(24);
      }
      y = LayoutChecklist(g, x, y, w) + Canvas.D(12);
      string dl = details ? "Hide details  ▴" : "Show everything it did  ▾";
      // Turning details on sets follow, so AfterLayout scrolls down to the newly laid-out log.
      y = AddLink(g, dl, x, y, delegate { Details = !details; if (details) follow = true; }, true, w).Bottom;
      return details ? LayoutLog(g, x, y + Canvas.D(10), w) : y + Canvas.D(24);
    }

    // Asks the user to make the new apps the defaults, with one button that opens Windows' own Default apps page.
    float LayoutDefaults(Graphics g, float x, float y, float w) {
      var card = new RectangleF(x, y, w, 0);
      float pad = Canvas.D(18), btnW = Theme.Width(g, "Open Default apps  ›", Theme.ButtonFont) + Canvas.D(36), btnH = Canvas.D(38);
      // From 560 scaled units up, the button sits to the right of the text; below that, it sits
      // beneath the text.
      bool side = w >= Canvas.D(560);
      // The text width leaves room for the padding, the 34-unit icon column and, in the side
      // layout, the button.
      float textW = w - pad * 2 - Canvas.D(34) - (side ? btnW + Canvas.D(16) : 0);
      float titleH = Theme.Measure(g, "One last thing: make your new apps the defaults", Theme.Heading, textW);
      float textH = Theme.Measure(g, "Windows lets only you choose which app opens your files. Open Default apps, pick each new app, and press Set default. Anything whose old app was removed will ask you the next time it opens.", Theme.Small, textW);
      float h = pad + titleH + Canvas.D(4) + textH + pad + (side ? 0 : btnH + Canvas.D(12));
      // In the side layout, the card is kept at least tall enough to fit the button plus padding.
      h = Math.Max(h, side ? btnH + pad * 2 : 0);
      card = new RectangleF(x, y, w, h);
      Add(card, delegate(Graphics gr, bool hot) {
        Theme.FillRound(gr, Theme.Mix(Theme.Card, Theme.Cyan, 0.06f), card, Canvas.D(14), true, true, true, true);
        Theme.DrawRound(gr, Theme.A(Theme.Cyan, 0.35f), 1, card, Canvas.D(14));
        Theme.DrawIcon(gr, "swap", new RectangleF(x + pad, y + pad + Canvas.D(2), Canvas.D(20), Canvas.D(20)), Theme.Cyan);
        // Theme.Under is switched to the card's tint while its text is drawn, and restored
        // afterwards.
        var u = Theme.Under; Theme.Under = Theme.Mix(Theme.Card, Theme.Cyan, 0.06f);
        Theme.DrawText(gr, "One last thing: make your new apps the defaults", Theme.Heading, Theme.Fg, new RectangleF(x + pad + Canvas.D(34), y + pad, textW, titleH));
        Theme.DrawText(gr, "Windows lets only you choose which app opens your files. Open Default apps, pick each new app, and press Set default. Anything whose old app was removed will ask you the next time it opens.",
          Theme.Small, Theme.Sub, new RectangleF(x + pad + Canvas.D(34), y + pad + titleH + Canvas.D(4), textW, textH));
        Theme.Under = u;
      });
      var btn = side ? new RectangleF(x + w - pad - btnW, y + (h - btnH) / 2, btnW, btnH)
                     : new RectangleF(x + pad + Canvas.D(34), y + h - pad - btnH, btnW, btnH);
      Add(btn, delegate(Graphics gr, bool hot) {
        var col = hot ? Theme.Mix(Theme.Cyan, Theme.Fg, 0.25f) : Theme.Cyan;
        Theme.FillRound(gr, col, btn, btnH / 2, true, true, true, true);
        Theme.DrawCentered(gr, "Open Default apps  ›", Theme.ButtonFont, Theme.Eye, btn, true);
      }, delegate { OpenDefaults(); });
      return y + h;
    }

    float LayoutStats(Graphics g, float x, float y, float w) {
      var stats = new List<KeyValuePair<string, string>>();
      if (Removed > 0) stats.Add(new KeyValuePair<string, string>(Removed.ToString(), Removed == 1 ? "app removed" : "apps removed"));
      // Sizes of 1024 MB and above are shown in GB with one decimal, so 1536 gives "1.5 GB" and
      // 900 gives "900 MB".
      if (FreedMB > 0) stats.Add(new KeyValuePair<string, string>(FreedMB >= 1024 ? (FreedMB / 1024f).ToString("0.0") + " GB" : FreedMB + " MB", "space freed"));
      // "settings changed" is always added, so stats is never empty and the divisions below never
      // see a zero count.
      stats.Add(new KeyValuePair<string, string>(Changed.ToString(), "settings changed"));
      if (Installed > 0) stats.Add(new KeyValuePair<string, string>(Installed.ToString(), Installed == 1 ? "thing installed" : "things installed"));
      if (Swapped > 0) stats.Add(new KeyValuePair<string, string>(Swapped.ToString(), Swapped == 1 ? "app swapped" : "apps swapped"));
      // Cards are up to 150 units wide and shrink to fit. Five stats in w = 640 give (640 − 48) /
      // 5 = 118.4.
      float gap = Canvas.D(12), cw = Math.Min(Canvas.D(150), (w - gap * (stats.Count - 1)) / stats.Count), ch = Canvas.D(78);
      // The starting x centres the whole row of cards and gaps in the column.
      float sx0 = x + (w - (cw * stats.Count + gap * (stats.Count - 1))) / 2;
      for (int i = 0; i < stats.Count; i++) {
        var s = stats[i]; var r = new RectangleF(sx0 + i * (cw + gap), y, cw, ch);
        Add(r, delegate(Graphics gr, bool hot) {
          Theme.FillRound(gr, Theme.Card, r, Canvas.D(14), true, true, true, true);
          Theme.DrawRound(gr, Theme.A(Theme.Cyan, 0.25f), 1, r, Canvas.D(14));
          var u = Theme.Under; Theme.Under = Theme.Card;
          Theme.DrawCentered(gr, s.Key, Theme.Title, Theme.Cyan, new RectangleF(r.X, r.Y + Canvas.D(10), r.Width, Canvas.D(34)), false);
          Theme.DrawCentered(gr, s.Value, Theme.Small, Theme.Sub, new RectangleF(r.X, r.Y + Canvas.D(46), r.Width, Canvas.D(20)), false);
          Theme.Under = u;
        });
      }
      // When a skipped-settings note is added, the returned bottom is the note's rather than the
      // cards'.
      if (Skipped > 0) return AddCentered(g, string.Format("{0} setting{1} couldn't be changed (Windows locks some); the details say which.", Skipped, Skipped == 1 ? "" : "s"),
        Theme.Small, Theme.Dim, x, y + ch + Canvas.D(12), w);
      return y + ch;
    }

    float LayoutChecklist(Graphics g, float x, float y, float w) {
      if (rows.Count == 0) return y;
      // cardSlot and cardTop are taken before any row is added. CardAt then gets that item index
      // together with the span the rows cover.
      int cardSlot = Items.Count; float cardTop = y;
      float pad = Canvas.D(18), icon = Canvas.D(20), tx = x + pad + icon + Canvas.D(14), tw = w - (tx - x) - pad;
      y += Canvas.D(10);
      foreach (var row in rows) {
        // Rows with an empty Name are the fillers from BeginStep, and take no space.
        if (row.Name == "") continue;
        // Rows that have not started never show a last line.
        bool showLast = row.Last != "" && row.Stage != 0;
        float rh = Canvas.D(12) + lineH + (showLast ? Canvas.D(2) + smallH : 0) + Canvas.D(12);
        float ry = y;
        // The running row's icon rectangle is recorded so Tick can repaint the spinner alone.
        if (row.Stage == 1) spinR = new RectangleF(x + pad, ry + Canvas.D(12) + (lineH - icon) / 2, icon, icon);
        Add(new RectangleF(x, ry, w, rh), delegate(Graphics gr, bool hot) {
          // Everything drawn on a card uses the card colour, so it is set per item - this one sits inside its own slot -
          // and every path that leaves this callback puts it back.
          var saved = Theme.Under; Theme.Under = Theme.Card;
          var st = new RectangleF(x + pad, ry + Canvas.D(12) + (lineH - icon) / 2, icon, icon);
          if (row.Stage == 1) Theme.Spinner(gr, RectangleF.Inflate(st, -Canvas.D(2), -Canvas.D(2)), T * 1.3f, Theme.Cyan);
          else if (row.Stage == 2) Theme.Badge(gr, st, row.Warned ? '!' : 'v');
          else if (row.Stage == 3) Theme.Badge(gr, st, '!');
          else using (var pen = new Pen(Theme.Off, Canvas.D(1.5f))) gr.DrawEllipse(pen, RectangleF.Inflate(st, -Canvas.D(3), -Canvas.D(3)));
          // Text is brightest for the running row, dim for rows still waiting, and muted for
          // finished or failed rows.
          var tc = row.Stage == 1 ? Theme.Fg : (row.Stage == 0 ? Theme.Dim : Theme.Sub);
          Theme.DrawLine(gr, row.Name, row.Stage == 1 ? Theme.Heading : Theme.Body, tc, new RectangleF(tx, ry + Canvas.D(12), tw, lineH + Canvas.D(4)));
          if (showLast) {
            // The warning colour is used only once the warned row is no longer running.
            Theme.DrawLine(gr, row.Last, Theme.Small, row.Warned && row.Stage != 1 ? Theme.Warn : Theme.Dim, new RectangleF(tx, ry + Canvas.D(14) + lineH, tw, smallH + Canvas.D(2)));
          }
          Theme.Under = saved;
        });
        y += rh;
      }
      y += Canvas.D(10);
      CardAt(cardSlot, x, cardTop, w, y);
      return y;
    }

    float LayoutLog(Graphics g, float x, float y, float w) {
      int cardSlot = Items.Count; float cardTop = y;
      float pad = Canvas.D(18);
      y += Canvas.D(12);
      // An empty log shows a placeholder line instead.
      if (log.Count == 0) y = AddText(g, "Starting up...", Theme.Body, Theme.Dim, x + pad, y, w - pad * 2) + Canvas.D(6);
      foreach (var entry in log) {
        // Headings are plain text with no badge or item of their own.
        if (entry.Key == '=') { y = AddText(g, entry.Value, Theme.Heading, Theme.Fg, x + pad, y + Canvas.D(6), w - pad * 2) + Canvas.D(6); continue; }
        // Each entry is at least one line tall, so its badge, centred on the first line, fits.
        float tw = w - pad * 2 - Canvas.D(28), h = Math.Max(Theme.Measure(g, entry.Value, Theme.Body, tw), lineH), ly = y;
        Add(new RectangleF(x, ly, w, h), delegate(Graphics gr, bool hot) {
          var saved = Theme.Under; Theme.Under = Theme.Card;
          Theme.Badge(gr, new RectangleF(x + pad, ly + (lineH - Canvas.D(16)) / 2, Canvas.D(16), Canvas.D(16)), entry.Key == '!' ? '!' : 'v');
          Theme.DrawText(gr, entry.Value, Theme.Body, entry.Key == '!' ? Theme.Fg : Theme.Sub, new RectangleF(x + pad + Canvas.D(28), ly, tw, h));
          Theme.Under = saved;
        });
        y += h + Canvas.D(6);
      }
      y += Canvas.D(10);
      CardAt(cardSlot, x, cardTop, w, y);
      return y + Canvas.D(24);
    }

    void PaintBar(Graphics g, RectangleF bar) {
      Theme.FillRound(g, Theme.Line, bar, bar.Height / 2, true, true, true, true);
      // The label uses shown rather than Progress, so the number moves together with the eased
      // fill.
      string pct = ((int)Math.Round(Math.Min(1f, shown) * 100)) + "%";
      Theme.DrawText(g, pct, Theme.Small, Theme.Sub, bar.Right + Canvas.D(12), bar.Y + (bar.Height - smallH) / 2 - Canvas.D(1));
      // Below 0.2%, only the track and the label are drawn.
      if (shown <= 0.002f) return;
      // The fill is never narrower than it is tall, so its rounded ends always form at least a
      // circle.
      var fill = new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * Math.Min(1f, shown)), bar.Height);
      using (var p = Theme.Round(fill, fill.Height / 2, true, true, true, true)) {
        // The gradient spans the whole track, so the colour at the fill's end reflects how far
        // along it is.
        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(bar.X - 1, bar.Y, bar.Width + 2, bar.Height), Theme.Cyan, Theme.Violet, 0f))
          g.FillPath(b, p);
        if (Mode == State.Running) {   // the shimmer sweeping along the filled part
          var st = g.Save(); g.SetClip(p, System.Drawing.Drawing2D.CombineMode.Intersect);
          // The sweep runs from −0.15 to 1.15 of the fill width every 1.3 / 0.45 ≈ 2.9 s, so the
          // glow enters and leaves past the edges.
          float sweep = ((T * 0.45f) % 1.3f - 0.15f) * fill.Width + fill.X;
          Theme.GlowFast(g, sweep, fill.Y + fill.Height / 2, Canvas.D(46), Color.White, 0.45f);
          g.Restore(st);
        }
      }
      // A violet glow marks the leading edge of the fill.
      Theme.GlowFast(g, fill.Right - fill.Height / 2, fill.Y + fill.Height / 2, Canvas.D(14), Theme.Violet, 0.5f);
    }

    protected override void PaintOverlay(Graphics g) {
      if (doneAt < 0 || confetti == null) return;
      float elapsed = T - doneAt;
      if (elapsed > 6f) return;     // the celebration runs once, it isn't a screensaver
      // Confetti fades linearly over the last 1.5 s. At elapsed 5.25, fade = 0.75 / 1.5 = 0.5.
      float fade = elapsed > 4.5f ? Math.Max(0, (6 - elapsed) / 1.5f) : 1;
      foreach (var p in confetti) {
        float x = p.X + p.VX * elapsed + (float)Math.Sin(elapsed * 3 + p.Phase) * Canvas.D(14), y = p.Y + p.VY * elapsed;
        // Pieces more than 20 units off the top or bottom are not drawn.
        if (y < -Canvas.D(20) || y > Height + Canvas.D(20)) continue;
        var st = g.Save(); g.TranslateTransform(x, y); g.RotateTransform(p.Rot + p.VR * elapsed);
        // Squashing the height by |cos|, never below 0.15, makes each piece look like it is
        // flipping.
        g.ScaleTransform(1, Math.Max(0.15f, Math.Abs((float)Math.Cos(elapsed * 5 + p.Phase))));   // pretend to tumble
        using (var b = new SolidBrush(Theme.A(p.C, fade))) g.FillRectangle(b, -p.W / 2, -p.H / 2, p.W, p.H);
        g.Restore(st);
      }
    }
  }

  // Where things are saved, so the program remembers between runs.
  static class Store {
    /// <summary>
    /// Defaults to a GhostSetup folder under the user's local application data.
    /// </summary>
    static string Dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GhostSetup");
    public static string Folder { get { return Dir; } }
    // Points the settings at another folder.
    internal static void UseFolder(string dir) { Dir = dir; data = null; unread = false; }
    static string FilePath { get { return System.IO.Path.Combine(Dir, "settings.ini"); } }
    static Dictionary<string, string> data;
    static bool unread;   // the file is there but couldn't be read, so Set leaves it as it is

    /// <summary>
    /// Loads only once per folder. Keys are matched case-insensitively, and a missing file leaves
    /// an empty dictionary.
    /// </summary>
    static void Load() {
      if (data != null) return;
      data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      try {
        if (!System.IO.File.Exists(FilePath)) return;
        foreach (var line in System.IO.File.ReadAllLines(FilePath, System.Text.Encoding.UTF8)) {
          int eq = line.IndexOf('=');
          // Lines with no '=', or starting with it, are ignored. Keys and values are trimmed, and
          // a later duplicate key overwrites an earlier one.
          if (eq > 0) data[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
      } catch { unread = true; }
    }

    public static string Get(string key, string def) { Load(); string v; return data.TryGetValue(key, out v) ? v : def; }
    /// <summary>
    /// Only "1" or any-case "true" reads as true. The default is passed through as "1" or "0", so
    /// it survives the check.
    /// </summary>
    public static bool Bool(string key, bool def) { var v = Get(key, def ? "1" : "0"); return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// A missing key yields "", which fails to parse and returns def. So does a value that is not a
    /// number.
    /// </summary>
    public static long Long(string key, long def) { long v; return long.TryParse(Get(key, ""), out v) ? v : def; }
    public static void Set(string key, string value) {
      // The whole file is rewritten on every Set, unless it couldn't be read. A failed write is
      // ignored, but the value stays in memory for this run.
      Load(); data[key] = value;
      // Skipping the write here keeps an unreadable file from being replaced by the few values
      // held in memory.
      if (unread) return;
      try {
        System.IO.Directory.CreateDirectory(Dir);
        var lines = new List<string>();
        foreach (var kv in data) lines.Add(kv.Key + "=" + kv.Value);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        System.IO.File.WriteAllLines(FilePath, lines.ToArray(), new System.Text.UTF8Encoding(false));
      } catch { }
    }
    /// <summary>
    /// Stored as "1" or "0", which Bool reads back.
    /// </summary>
    public static void Set(string key, bool value) { Set(key, value ? "1" : "0"); }
  }
}
