using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GhostSetup.Tests
{
    public class HomeTests
    {
        internal static void Until(Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(done());
        }

        // The engine as Program.Main makes it: its setup files unpacked into the temp folder.
        internal static Engine Unpacked(bool demo)
        {
            var engine = new Engine(demo);
            engine.Unpack();
            return engine;
        }

        // The window as the program makes it, on a new fake PC, before it is shown.
        internal static MainForm New(bool demo, string shot)
        {
            Theme.Init(1f);
            Store.UseFolder(ProgramTests.TempDir());
            Store.Set("autoCheck", "0");
            ScanTests.UseFakePc(ScanTests.NewFakePc());
            return new MainForm(Unpacked(demo), shot);
        }

        // The window as the program opens it on a new fake PC, once its scan is in.
        internal static MainForm Open(bool demo, out Plan plan, out HomeView home)
        {
            var form = New(demo, null);
            Plan scanned = plan = (Plan)PingTests.Field(form, "plan");
            home = (HomeView)PingTests.Field(form, "home");
            form.Show();
            Until(() => scanned.Scanned);
            return form;
        }

        internal static string Footer(MainForm form) { return (string)PingTests.Field(PingTests.Field(form, "footer"), "note"); }

        // What the page lays out now: each item's click with the texts its painter holds.
        static List<KeyValuePair<string, Action>> Shown(HomeView home)
        {
            home.RenderFull(900).Dispose();
            var shown = new List<KeyValuePair<string, Action>>();
            foreach (object item in (IEnumerable)PingTests.Field(home, "Items"))
                foreach (string text in Texts(((Delegate)PingTests.Field(item, "Paint")).Target, 0))
                    shown.Add(new KeyValuePair<string, Action>(text, (Action)PingTests.Field(item, "Click")));
            return shown;
        }

        static IEnumerable<string> Texts(object closure, int depth)
        {
            if (closure == null || closure is Control || depth > 2) yield break;
            foreach (FieldInfo f in closure.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object v = f.GetValue(closure);
                if (v is string) yield return (string)v;
                else if (v == null || v is Control || f.FieldType.Namespace != "GhostSetup") continue;
                else if (f.FieldType.Name.StartsWith("<>")) foreach (string s in Texts(v, depth + 1)) yield return s;
                else
                {
                    FieldInfo name = new[] { "Title", "Label", "Name" }.Select(n => f.FieldType.GetField(n)).FirstOrDefault(n => n != null);
                    if (name != null) yield return (string)name.GetValue(v);
                }
            }
        }

        // Clicks the first thing on the page that shows this text, as the pointer would.
        internal static void Click(HomeView home, string text)
        {
            Shown(home).First(s => s.Key == text && s.Value != null).Value();
        }

        // No PowerShell to start: Home says so, and Try again scans once it can.
        [Fact]
        public void FailedScanOffersTryAgain()
        {
            using (var form = New(false, null))
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
                var plan = (Plan)PingTests.Field(form, "plan");
                object footer = PingTests.Field(form, "footer");
                form.Show();
                Until(() => plan.ScanFailed);
                Assert.StartsWith("Couldn't start PowerShell", plan.ScanError);
                Assert.Equal("Couldn't look at this PC.", Footer(form));
                var buttons = (List<Btn>)PingTests.Field(footer, "buttons");
                Assert.Equal(new[] { "Try again", "Close" }, buttons.Select(b => b.Text));

                Environment.SetEnvironmentVariable("PATH", path);
                buttons[0].Click();
                Until(() => plan.Scanned);
                Assert.False(plan.ScanFailed);
                Assert.Equal("Start", ((List<Btn>)PingTests.Field(footer, "buttons")).Single().Text);
            }
        }

        // A section's tile and a level picked on its page, then a quick pick from Home: the plan and the footer follow.
        [Fact]
        public void TilesLevelsAndQuickPicksChangeThePlanAndTheCount()
        {
            Plan plan; HomeView home;
            using (var form = Open(false, out plan, out home))
            {
                int count = plan.PickedCount();
                home.Section = "speed";
                Click(home, plan.Find("games").Title);
                Assert.True(plan.Get("games"));
                Assert.StartsWith(count + 1 + " things to do", Footer(form));
                home.Section = "network";
                Click(home, "Quad9");
                Assert.Equal("quad9", plan.Pick("dnsServer"));
                Assert.StartsWith(count + 2 + " things to do", Footer(form));

                home.Section = "home";
                Click(home, "Ghost's picks");
                Assert.Equal("ghost", plan.ActivePreset());
                Assert.StartsWith(plan.PickedCount() + " things to do", Footer(form));
            }
        }

        // Apps › remove: the footer counts the ticked apps, and one more tick counts one more.
        [Fact]
        public void RemovePageCountsTheTickedApps()
        {
            Plan plan; HomeView home;
            using (var form = Open(false, out plan, out home))
            {
                home.Section = "apps";
                home.Page = "remove";
                int n = plan.ChosenApps().Count;
                Assert.Equal(n + " apps ticked to remove", Footer(form));
                Click(home, plan.FoundApps().First(a => !plan.Apps.Contains(a.Pattern)).Name);
                Assert.Equal(n + 1 + " apps ticked to remove", Footer(form));
            }
        }

        // Typing finds a tweak that lives on another page once, as a card that opens its page; a word with no match says so; Escape clears.
        [Fact]
        public void SearchFindsTypedWordsAndOpensOtherPages()
        {
            Plan plan; HomeView home;
            using (var form = Open(false, out plan, out home))
            {
                home.Section = "search";
                foreach (char c in "swap") home.TypeChar(c);
                Assert.Equal("swap", home.Query);
                string title = plan.Find("swap").Title;
                var shown = Shown(home);
                int other = shown.FindIndex(s => s.Key == "ON OTHER PAGES");
                Assert.DoesNotContain(shown.Take(other), s => s.Key == title);
                shown.Skip(other).First(s => s.Key == title && s.Value != null).Value();
                Assert.Equal("apps", home.Section);
                Assert.Equal("swap", home.Page);
                Assert.StartsWith(plan.Swaps.Count + " app", Footer(form));
                Assert.EndsWith(" to swap for Ghost's pick", Footer(form));

                home.Section = "search";
                home.Query = "";
                foreach (char c in "zzqx") home.TypeChar(c);
                Assert.Contains("Nothing matches \"zzqx\". Try another word, like dns, game or cache.", Shown(home).Select(s => s.Key));
                home.TypeChar((char)27);
                Assert.Equal("", home.Query);
            }
        }

        // Tools › Flush DNS now runs ipconfig.exe on the fake PC, whose DNS cache is then empty; DNS back to automatic
        // counts only the connections that netsh took.
        [Fact]
        public void FlushDnsCardEmptiesTheCache()
        {
            Theme.Init(1f);
            string pc = ScanTests.UseFakePc(ScanTests.NewFakePc());
            using (var home = new HomeView(new Plan()))
            {
                home.CreateControl();
                home.Section = "tools";
                Click(home, "Flush DNS now");
                Until(() => (string)PingTests.Field(home, "toast") == "DNS cache cleared.");
                Assert.Contains("ipconfig.exe /flushdns", File.ReadAllLines(Path.Combine(pc, "calls.log")));
                Assert.Equal("", File.ReadAllText(Path.Combine(pc, "dnscache.txt")));

                // The fake PC's netsh knows none of this machine's connections, so none counts as changed.
                Click(home, "DNS back to automatic");
                Until(() => (string)PingTests.Field(home, "toast") == "No connection to change was found. Are you online?");
            }
        }

        // Settings › Undo an earlier run opens System Restore; Open the last log opens the Desktop's log in a new start.
        [Fact]
        public void SettingsOpensSystemRestoreAndTheLastLog()
        {
            using (var form = New(false, null))
            {
                string pc = Environment.GetEnvironmentVariable("GHOST_PC"), log = Path.Combine(pc, "Desktop", "GhostSetup-log.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                File.WriteAllText(log, "Ghost Windows Setup");
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetDirectoryName(log));
                var home = (HomeView)PingTests.Field(form, "home");
                home.Section = "settings";
                Click(home, "Undo an earlier run");
                Click(home, "Open the last log");
                string calls = Path.Combine(pc, "calls.log");
                Until(() => File.Exists(calls) && File.ReadAllLines(calls).Length == 2);
                Assert.Equal(new[] { "notepad.exe " + log, "rstrui.exe " }, File.ReadAllLines(calls).OrderBy(l => l));
            }
        }
    }
}
