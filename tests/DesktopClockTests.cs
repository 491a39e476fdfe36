/*
 * Main blocks in its message loop until the window closes, so a WinForms Timer on that same loop
 * plays the user every 200 ms.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GhostSetup.Tests
{
    public class DesktopClockTests
    {
        // --widget: the clock opens with its stats, "Show stats" off makes it shorter and on again taller, and Close
        // ends it.
        [Fact]
        public void WidgetHidesAndShowsItsStatsAndCloses()
        {
            var heights = new List<int>();
            string free = null;
            bool leftOpen = false;
            var user = new Timer { Interval = 200 };
            user.Tick += delegate
            {
                DesktopClock clock = Application.OpenForms.OfType<DesktopClock>().FirstOrDefault();
                // Ticks that come before the window is shown do nothing.
                if (clock == null || !clock.Visible) return;
                // A later tick that still finds the clock visible after Close was clicked records
                // that and disposes it, so Main returns instead of waiting forever.
                if (heights.Count > 0) { leftOpen = true; clock.Dispose(); return; }
                // The private stats field holds the figures Measure took when the window was made.
                free = ((WidgetArt.Stats)PingTests.Field(clock, "stats")).DiskFree;
                ToolStripItemCollection menu = clock.ContextMenuStrip.Items;
                heights.Add(clock.ClientSize.Height);
                // Unticking Show stats makes Fit resize the window to WidgetArt.Height(false).
                menu[0].PerformClick();
                heights.Add(clock.ClientSize.Height);
                menu[0].PerformClick();
                heights.Add(clock.ClientSize.Height);
                menu[1].PerformClick();
            };
            user.Start();
            ProgramTests.Main("--scale=1", "--widget");
            user.Stop();
            Assert.EndsWith(" GB free", free);
            Assert.Equal(new[] { (int)WidgetArt.Height(true), (int)WidgetArt.Height(false), (int)WidgetArt.Height(true) }, heights);
            Assert.True(WidgetArt.Height(false) < WidgetArt.Height(true));
            Assert.False(leftOpen);
        }
    }
}
