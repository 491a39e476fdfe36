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
            new Engine(false).Run(plan, l => { lock (lines) lines.Add(l); }, code => done.Set());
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
    }
}
