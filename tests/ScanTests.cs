/*
 * Sets up a fake PC for Engine: stubs/ goes on PATH and GHOST_PC names a temp folder. Engine's
 * real unpack and scan then run, and every printed line is fed to Plan.Parse. RunTests shares
 * NewFakePc and Scan. The test checks the options, apps, swaps, startup items and hardware the
 * stubs report.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GhostSetup.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// This only builds a path; nothing is created here.
        /// </summary>
        internal static string NewFakePc() { return Path.Combine(Path.GetTempPath(), "ghost-pc-" + Guid.NewGuid().ToString("N")); }

        // stubs/ on PATH and the fake PC named, as the start command has them.
        internal static string UseFakePc(string pc)
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // stubs/ goes first so its commands win over real ones with the same name.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("GHOST_PC", pc);
            return pc;
        }

        // Engine's own unpack and scan on the fake PC.
        internal static Plan Scan(string pc)
        {
            UseFakePc(pc);
            var engine = HomeTests.Unpacked(false);
            var plan = new Plan();
            var done = new ManualResetEvent(false);
            // Each line goes to plan.Parse, and the exit callback releases the wait, which gives
            // up after a minute.
            engine.Scan(plan.Parse, code => done.Set());
            Assert.True(done.WaitOne(60000));
            // As in PlanTests, Reset follows the parse so the defaults are picked.
            plan.Reset();
            return plan;
        }

        [Fact]
        public void ScanReadsThePcIntoThePlan()
        {
            Plan plan = Scan(NewFakePc());
            Assert.True(plan.Scanned);
            Assert.Equal("level", plan.Find("lite").Kind);
            Assert.Contains("quad9", plan.Find("dnsServer").Values);
            Assert.Contains("Widgets", plan.FoundApps().Select(a => a.Name));
            Assert.False(plan.GetApps.Single(a => a.Id == "Discord.Discord").Installed);
            Assert.True(plan.GetApps.Single(a => a.Id == "Valve.Steam").Installed);
            Assert.Contains(plan.SwapList, s => s.Id == "snip" && s.WinFound);
            Assert.Contains(plan.Startup, s => s.Id == "Steam" && s.Suggested);
            Assert.Equal(new[] { "cpu", "gpu", "ram", "disk", "windows" }, plan.Hardware.Select(h => h.Key));
            plan.ApplyPreset("ghost");
            Assert.Equal("ghost", plan.ActivePreset());
        }
    }
}
