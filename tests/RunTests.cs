using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Xunit;

namespace GhostSetup.Tests
{
    public class RunTests
    {
        // A run of the picks through Engine, its lines read by MainForm's own handler; the fake PC
        // refuses dark mode (a locked registry value), which comes back as one skipped change.
        [Fact]
        public void RunMakesThePicksAndCountsALockedSettingAsSkipped()
        {
            string pc = ScanTests.NewFakePc();
            Plan plan = ScanTests.Scan(pc);
            File.WriteAllText(Path.Combine(pc, "locked.txt"), @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize|AppsUseLightTheme" + "\n");
            plan.Set("clean", true);
            plan.SetPick("wallpaper", "aurora");
            plan.SetPick("dnsServer", "quad9");
            plan.ToggleInstall("VideoLAN.VLC");
            var lines = new List<string>();
            var done = new ManualResetEvent(false);
            HomeTests.Unpacked(false).Run(plan, l => { lock (lines) lines.Add(l); }, code => done.Set());
            Assert.True(done.WaitOne(120000));

            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            GC.SuppressFinalize(form);
            var run = new RunView();
            var log = new List<string>();
            BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(MainForm).GetField("run", own).SetValue(form, run);
            typeof(MainForm).GetField("fullLog", own).SetValue(form, log);
            foreach (string l in lines) typeof(MainForm).GetMethod("OnLine", own).Invoke(form, new object[] { l });

            // Restore point, junk apps, the look, ads, DNS, installing apps, finishing up.
            Assert.Equal(7, run.StepCount);
            Assert.Equal(7, run.StepNo);
            Assert.Equal(plan.ChosenApps().Count, run.Removed);
            Assert.Equal(1, run.Installed);
            Assert.Equal(1, run.Skipped);
            Assert.Contains("  ! Skipped: Dark mode on. Requested registry access is not allowed.", log);
            Assert.Contains("Ethernet|Up|9.9.9.9,149.112.112.112|2620:fe::fe,2620:fe::9", File.ReadAllLines(Path.Combine(pc, "adapters.txt")));

            // Set up more: the next scan sees what the run did.
            Plan after = ScanTests.Scan(pc);
            Assert.DoesNotContain(after.FoundApps(), a => plan.Apps.Contains(a.Pattern));
            Assert.True(after.GetApps.Single(a => a.Id == "VideoLAN.VLC").Installed);
        }

        // --demo: the preview goes through its steps to the done screen with the results its lines say, and the PC is
        // left as it was.
        [Fact]
        public void DemoRunsToDoneAndChangesNothing()
        {
            Plan plan; HomeView home;
            using (var form = HomeTests.Open(true, out plan, out home))
            {
                string pc = Environment.GetEnvironmentVariable("GHOST_PC");
                string before = State(pc);
                plan.Set("clean", true);
                plan.SetPick("dnsServer", "quad9");
                typeof(MainForm).GetMethod("Go", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                HomeTests.Until(() => !(bool)PingTests.Field(form, "running"));
                var run = (RunView)PingTests.Field(form, "run");
                var log = (List<string>)PingTests.Field(form, "fullLog");
                Assert.Equal(RunView.State.Done, run.Mode);
                Assert.Equal(log.Count(l => l.StartsWith("== ")), run.StepCount);
                Assert.Equal(run.StepCount, run.StepNo);
                Assert.Contains("== Faster DNS", log);
                Assert.Equal(plan.ChosenApps().Count, run.Removed);
                Assert.Equal(plan.ChosenApps().Select(a => "    removed " + a.Name), log.Where(l => l.StartsWith("    removed ")));
                Assert.Equal("Demo log saved", HomeTests.Footer(form));
                Assert.Equal(before, State(pc));
            }
        }

        // Every file of the fake PC but the record of calls.
        static string State(string pc)
        {
            return string.Join("\n", Directory.GetFiles(pc, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("calls.log"))
                .OrderBy(f => f).Select(f => f + "\n" + File.ReadAllText(f)));
        }

        // --shot=DIR: every page as a picture and checks.txt with every check ok, then the done screen and the preview run's log.
        [Fact]
        public void ShotsSaveEveryPageAndOkChecks()
        {
            string dir = Path.Combine(ProgramTests.TempDir(), "shots");
            var form = HomeTests.New(true, dir);
            form.Show();
            HomeTests.Until(() => form.IsDisposed);
            Assert.False(File.Exists(Path.Combine(dir, "error.txt")));
            foreach (NavSection s in NavSection.All) Assert.True(File.Exists(Path.Combine(dir, "page-" + s.Key + ".png")));
            string[] checks = File.ReadAllLines(Path.Combine(dir, "checks.txt"));
            Assert.Equal(6, checks.Length);
            Assert.All(checks, l => Assert.Matches(": ok( |$)", l));
            Assert.True(File.Exists(Path.Combine(dir, "4-done.png")));
            Assert.Contains("== Finishing up", File.ReadAllLines(Path.Combine(dir, "5-log.txt")));
        }
    }
}
