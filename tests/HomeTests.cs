using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GhostSetup;
using Xunit;

namespace GhostSetup.Tests
{
    public class HomeTests
    {
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(done());
        }

        // No PowerShell to start: Home says so, and Try again scans once it can.
        [Fact]
        public void FailedScanOffersTryAgain()
        {
            Theme.Init(1f);
            Store.UseFolder(ProgramTests.TempDir());
            Store.Set("autoCheck", "0");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
            using (var form = new MainForm(new Engine(false), null))
            {
                var plan = (Plan)PingTests.Field(form, "plan");
                object footer = PingTests.Field(form, "footer");
                form.Show();
                Until(() => plan.ScanFailed);
                Assert.StartsWith("Couldn't start PowerShell", plan.ScanError);
                Assert.Equal("Couldn't look at this PC.", PingTests.Field(footer, "note"));
                var buttons = (List<Btn>)PingTests.Field(footer, "buttons");
                Assert.Equal(new[] { "Try again", "Close" }, buttons.Select(b => b.Text));

                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("GHOST_PC", ScanTests.NewFakePc());
                buttons[0].Click();
                Until(() => plan.Scanned);
                Assert.False(plan.ScanFailed);
                Assert.Equal("Start", ((List<Btn>)PingTests.Field(footer, "buttons")).Single().Text);
            }
        }
    }
}
