using System;
using System.Drawing;
using System.Windows.Forms;

using GhostSetup;
using GhostSetup.Macros;

namespace GhostSetup
{
	internal partial class HomeView : ScrollView
	{
		protected override void PaintBody(Graphics g, float bottom)
		{
			// The replacement column starts 45% across the inner width: with width 1000 and pad 20
			// it sits 432 past left.
			float pad = Canvas.D(Theme.PadX);
			float width = Width;
			float left = Theme.BodyLeft(pad);
			float ghostX0 = left + (width - 2f * pad) * 0.45f;

			float y = Theme.PadTop;
			y = Canvas.Header(g, y, left, Width - pad, "Let a stock app do it for me?", "GhostSetup offers to WRITE and FIX these for you — you just choose. A stock app here is never removed unasked, and swapping never ruins anything: the real one is waiting under RESTORE if you ever change your mind. Skip this to DO it yourself with that app; the IT GUY reads what THEY did.");
			y += Canvas.D(36f);

			int index = 0;
			// Each pass declares its own s, i and rr, so the paint and click delegates below keep
			// this row's values rather than the last row's.
			foreach (SwapApp s in Catalog.Swaps) {
				int i = index++;
				// Rows switch to a two-column layout only at 640 scaled units or more; narrower
				// rows stack the Windows app line above the replacement and grow taller.
				bool wide = width >= Canvas.D(640f);
				float badge = Canvas.D(34f);
				float gx = wide ? ghostX0 : left + Canvas.D(12f);
				float gtx = gx + badge + Canvas.D(10f);
				float gtw = left + width - 2f * pad - Canvas.D(12f) - gtx;
				float headingH = Canvas.D(22f);
				float narrowTop = wide ? 0f : smallH + Canvas.D(6f);
				float whyH = wide ? Canvas.D(18f) : Canvas.D(36f);
				float effH = wide ? Canvas.D(18f) : Canvas.D(36f);
				float rowH = wide ? Canvas.D(80f) : Canvas.D(136f);
				// The row height may grow from its base value depending on the Tiny and Small
				// fonts.
				Theme.StretchHeight(g, ref rowH, rowH, 0f, true, 0f, true, Theme.Tiny, Theme.Small);
				float slotH = Canvas.D(26f) + rowH + Canvas.D(6f);
				RectangleF rr = new RectangleF(left, y, width - 2f * pad, rowH);
				ActionRow(i, rr, s.Name, s.Why, s, delegate(Graphics gr, bool hot) {
					bool swapping = plan.Swaps.Contains(s.Id);
					Color cardBg = swapping ? Theme.Mix(Theme.Card, Theme.Cyan, 0.06f) : Theme.Card;
					if (swapping) Theme.FillRound(gr, cardBg, rr, Canvas.D(12f), true, true, true, true);
					else if (hot) Theme.FillRound(gr, Theme.A(Theme.Fg, 0.035f), rr, Canvas.D(12f), true, true, true, true);
					// Badges and text read Theme.Under as the colour beneath them; it is set to
					// this card's fill and restored at the end, so later rows don't inherit a
					// tinted background.
					Color savedUnder = Theme.Under;
					Theme.Under = cardBg;
					if (wide) {
						float winBadge = Canvas.D(34f);
						float by = rr.Y + (rowH - winBadge) / 2f;
						Theme.AppBadge(gr, new RectangleF(rr.X + Canvas.D(12f), by, winBadge, winBadge), s.WinColor, s.WinLetters, swapping ? 0.4f : 0.9f);
						float nameX = rr.X + Canvas.D(12f) + winBadge + Canvas.D(10f);
						float winW = ghostX0 - Canvas.D(34f) - nameX;
						float nameY = rr.Y + (rowH - lineH - smallH - Canvas.D(1f)) / 2f;
						string toRemove = s.WinName;
						Theme.DrawLine(gr, toRemove, Theme.Body, swapping ? Theme.Dim : Theme.Fg, new RectangleF(nameX, nameY, winW, lineH + Canvas.D(3f)));
						// A missing Windows app is reported first, whatever the swap state; only a
						// swapped, present app distinguishes removal from being left in place.
						string note = !s.WinFound ? "Not on this PC" : !swapping ? "Windows' app" : s.Removes ? "Swapped out" : "Still there if needed";
						Theme.DrawLine(gr, note, Theme.Small, Theme.Dim, new RectangleF(nameX, nameY + lineH + Canvas.D(1f), winW, smallH + Canvas.D(2f)));
						Arrow(gr, ghostX0 - Canvas.D(24f), rr.Y + rowH / 2f, Canvas.D(TilePad), swapping ? Theme.Cyan : Theme.Off);
					} else {
						string line = s.WinName + (s.WinFound ? "" : " (not on this PC)") + "  →";
						Theme.DrawLine(gr, line, Theme.Small, Theme.Dim, new RectangleF(gtx, rr.Y + Canvas.D(12f), gtw, smallH + Canvas.D(2f)));
					}
					float nt = rr.Y + Canvas.D(12f) + narrowTop;
					Theme.AppBadge(gr, new RectangleF(gx, rr.Y + (rowH - badge) / 2f + (wide ? 0f : narrowTop / 2f), badge, badge), s.Color, s.Letters, swapping ? 1f : 0.7f);
					float nameW = Theme.Width(gr, s.Name, Theme.Heading);
					Theme.DrawLine(gr, s.Name, Theme.Heading, swapping ? Theme.Fg : Theme.Sub, new RectangleF(gtx, nt, gtw, headingH + Canvas.D(2f)));
					// The Installed tag appears only when the name leaves at least 90 scaled units
					// of room, so it never overlaps the name.
					if (s.Installed && nameW + Canvas.D(90f) < gtw) {
						string tag = "Installed";
						RectangleF ig = new RectangleF(gtx + nameW + Canvas.D(10f), nt + (headingH - Canvas.D(20f)) / 2f, Theme.Width(gr, tag, Theme.Tiny) + Canvas.D(TilePad), Canvas.D(20f));
						Theme.FillRound(gr, Theme.A(Theme.Good, 0.14f), ig, Canvas.D(10f), true, true, true, true);
						Theme.DrawCentered(gr, tag, Theme.Tiny, Theme.Good, ig, false);
					}
					Theme.DrawText(gr, s.Why, Theme.Small, swapping ? Theme.Sub : Theme.Dim, new RectangleF(gtx, nt + headingH + Canvas.D(2f), gtw, whyH));
					Theme.DrawText(gr, s.Effect, Theme.Small, swapping ? Theme.Cyan : Theme.Dim, new RectangleF(gtx, nt + headingH + Canvas.D(2f) + whyH + Canvas.D(3f), gtw, effH));
					Theme.Under = savedUnder;
				}, (Action)delegate { plan.SetSwap(s.Id, !plan.Swaps.Contains(s.Id)); OnChanged(); });
				float segY = y + Canvas.D(26f) + rowH + Canvas.D(5f);
				RectangleF seg = new RectangleF(left, segY, width - 2f * pad, Canvas.D(30f));
				RectangleF keepR = new RectangleF(seg.X, seg.Y, seg.Width / 2f, seg.Height);
				RectangleF swapR = new RectangleF(seg.X + seg.Width / 2f, seg.Y, seg.Width / 2f, seg.Height);
				// This one painter draws the whole segment, including hover for both halves, so
				// the swap half's element paints nothing.
				ElementList.Add(delegate(Graphics gr, bool hot) {
					PaintSegment(gr, seg, plan.Swaps.Contains(s.Id), keepR.Contains(ContentMouse), swapR.Contains(ContentMouse));
				}, (Action)delegate { plan.SetSwap(s.Id, false); OnChanged(); }, keepR, "Bloatware · leave it", null);
				ElementList.Add(delegate { }, (Action)delegate { plan.SetSwap(s.Id, true); OnChanged(); }, swapR, s.Name, null);
				y += slotH;
			}
			Contents(y, Canvas.D(Theme.PadBottom));
		}
	}
}
