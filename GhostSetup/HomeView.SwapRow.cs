/*
 * Paints one swap row: a card background, Windows' app and its status, then Ghost's replacement
 * with its badge, name, optional Installed tag, reason and effect text. Whether the app is in the
 * plan's swaps sets the fill, dimming and accent colors throughout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GhostSetup
{
	internal partial class HomeView : ScrollView
	{
		// One swap row: Windows' app on the left (wide) or above (narrow), Ghost's pick beside it.
		void PaintSwapRow(Graphics gr, SwapApp s, RectangleF seg, float rowH, float segW, float narrowTop, bool wide, float gx, float badge, float gtx, float gtw, float whyH, float effH, float headingH, bool hot, RectangleF rr, float ghostX0)
		{
			bool swapping = plan.Swaps.Contains(s.Id);
			// A swapped row's card is tinted 6% toward cyan; the hover fill is only drawn when the
			// row is not swapped.
			Color cardBg = swapping ? Theme.Mix(Theme.Card, Theme.Cyan, 0.06f) : Theme.Card;
			if (swapping) Theme.FillRound(gr, cardBg, rr, Canvas.D(12f), true, true, true, true);
			else if (hot) Theme.FillRound(gr, Theme.A(Theme.Fg, 0.035f), rr, Canvas.D(12f), true, true, true, true);
			// Theme.Under is shared state, set to this card's color while the row draws and put
			// back at the end.
			Color savedUnder = Theme.Under;
			Theme.Under = cardBg;
			if (wide) {
				float winBadge = Canvas.D(34f);
				// Centres the 34-unit badge vertically in the row.
				float by = rr.Y + (rowH - winBadge) / 2f;
				Theme.AppBadge(gr, new RectangleF(rr.X + Canvas.D(12f), by, winBadge, winBadge), s.WinColor, s.WinLetters, swapping ? 0.4f : 0.9f);
				float nameX = rr.X + Canvas.D(12f) + winBadge + Canvas.D(10f);
				// Stops the name column 34 units before Ghost's column, leaving room for the arrow
				// drawn at ghostX0 minus 24.
				float winW = ghostX0 - Canvas.D(34f) - nameX;
				float nameY = rr.Y + (rowH - lineH - smallH - Canvas.D(1f)) / 2f;
				string toRemove = s.WinName;
				Theme.DrawLine(gr, toRemove, Theme.Body, swapping ? Theme.Dim : Theme.Fg, new RectangleF(nameX, nameY, winW, lineH + Canvas.D(3f)));
				// The checks run in order, so a missing app reads "Not on this PC" even when it is
				// swapped.
				string note = !s.WinFound ? "Not on this PC" : !swapping ? "Windows' app" : s.Removes ? "Swapped out" : "Still there if needed";
				Theme.DrawLine(gr, note, Theme.Small, Theme.Dim, new RectangleF(nameX, nameY + lineH + Canvas.D(1f), winW, smallH + Canvas.D(2f)));
				Arrow(gr, ghostX0 - Canvas.D(24f), rr.Y + rowH / 2f, Canvas.D(TilePad), swapping ? Theme.Cyan : Theme.Off);
			} else {
				string line = s.WinName + (s.WinFound ? "" : " (not on this PC)") + "  →";
				Theme.DrawLine(gr, line, Theme.Small, Theme.Dim, new RectangleF(gtx, rr.Y + Canvas.D(12f), gtw, smallH + Canvas.D(2f)));
			}
			// narrowTop pushes Ghost's text below the one-line Windows label drawn above it.
			float textTop = rr.Y + Canvas.D(12f) + narrowTop;
			Theme.AppBadge(gr, new RectangleF(gx, rr.Y + (rowH - badge) / 2f + (wide ? 0f : narrowTop / 2f), badge, badge), s.Color, s.Letters, swapping ? 1f : 0.7f);
			float nameW = Theme.Width(gr, s.Name, Theme.Heading);
			Theme.DrawLine(gr, s.Name, Theme.Heading, swapping ? Theme.Fg : Theme.Sub, new RectangleF(gtx, textTop, gtw, headingH + Canvas.D(2f)));
			// The tag is drawn only if it fits: a 120-wide name in a 200-wide column gives 210, so
			// no tag is drawn.
			if (s.Installed && nameW + Canvas.D(90f) < gtw) {
				string tag = "Installed";
				RectangleF tagR = new RectangleF(gtx + nameW + Canvas.D(10f), textTop + (headingH - Canvas.D(20f)) / 2f, Theme.Width(gr, tag, Theme.Tiny) + Canvas.D(TilePad), Canvas.D(20f));
				Theme.FillRound(gr, Theme.A(Theme.Good, 0.14f), tagR, Canvas.D(10f), true, true, true, true);
				Theme.DrawCentered(gr, tag, Theme.Tiny, Theme.Good, tagR, false);
			}
			Theme.DrawText(gr, s.Why, Theme.Small, swapping ? Theme.Sub : Theme.Dim, new RectangleF(gtx, textTop + headingH + Canvas.D(2f), gtw, whyH));
			Theme.DrawText(gr, s.Effect, Theme.Small, swapping ? Theme.Cyan : Theme.Dim, new RectangleF(gtx, textTop + headingH + Canvas.D(2f) + whyH + Canvas.D(3f), gtw, effH));
			Theme.Under = savedUnder;
		}
	}
}
