/*
 * Tests Plan, the model that the scan lines fill. Scanned gives each test a fresh plan: it parses
 * a fixed list that has at least one line of each kind and then calls Reset. The tests cover
 * parsing, the defaults Reset takes, presets, the install and swap switches that follow their
 * lists, the duration estimate, saving picks as JSON and loading them back, and MainForm's
 * shortcut map.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GhostSetup.Tests
{
    public class PlanTests
    {
        // A small scan, in the lines the script prints.
        internal static Plan Scanned()
        {
            var plan = new Plan();
            // Each line goes through Parse as the scan would print it. The preset pairs "bad" and
            // "=x" have no value and no key, so only dnsServer=quad9 stays among the ghost
            // preset's picks.
            foreach (var line in new[]
            {
                "@opt {\"key\":\"restorePoint\",\"kind\":\"check\",\"title\":\"Restore point\",\"def\":true}",
                "@opt {\"key\":\"clean\",\"kind\":\"tile\",\"cat\":\"apps\",\"page\":\"remove\",\"time\":2}",
                "@opt {\"key\":\"install\",\"kind\":\"tile\",\"cat\":\"apps\",\"page\":\"install\"}",
                "@opt {\"key\":\"swap\",\"kind\":\"tile\",\"cat\":\"apps\",\"page\":\"swap\"}",
                "@opt {\"key\":\"games\",\"kind\":\"tile\",\"cat\":\"speed\",\"time\":3}",
                "@opt {\"key\":\"dnsServer\",\"kind\":\"level\",\"cat\":\"network\",\"def\":\"keep\",\"values\":[\"keep\",\"auto\",\"quad9\"],\"labels\":[\"Keep\",\"Automatic\",\"Quad9\"],\"ours\":\"netfresh\"}",
                "@opt {\"key\":\"pointerColor\",\"kind\":\"pointercolor\",\"values\":[\"accent\",\"green\"],\"colors\":[\"\",\"3DFF7A\"]}",
                "@note games|Good for shooters",
                "@note nothere|lost",
                "@app WINWORD*|Word|Office|1|1",
                "@app Teams*|Teams|Chat|1|0",
                "@group Chat|Talking apps",
                "@get VideoLAN.VLC|VLC|Media|FF8800|V|Plays anything|0",
                "@get Discord.Discord|Discord|Chat|5865F2|D|Voice chat|1",
                "@swap snip|Snipping Tool|0078D4|ST|ShareX|2E7D32|SX|Clunky|Better shots|0|1|1|0",
                "@swap office|Office|D83B01|O|LibreOffice|18A303|LO|Paid|Free|0|1|0|1",
                "@startup OneDrive|OneDrive|1",
                "@startup Steam|Steam|0",
                "@preset ghost|Ghost|games,clean|dnsServer=quad9,bad,=x",
                "@preset odd|Odd||dnsServer=nowhere",
                "@usage 123|7.5|66",
                "@lite light|300|4",
                "@hw cpu|Ryzen 5",
                "@hw just text",
                "@tip Your disk is nearly full",
                "@scanned"
            }) plan.Parse(line);
            // Reset runs once every line is parsed. It turns the scan's defaults into picks, which
            // ResetTakesTheScansDefaults checks.
            plan.Reset();
            return plan;
        }

        [Fact]
        public void ParseReadsEveryKindOfLine()
        {
            var plan = Scanned();
            Assert.True(plan.Scanned);
            // There are seven @opt lines and all seven are kept as options.
            Assert.Equal(7, plan.Options.Count);
            var dns = plan.Find("dnsServer");
            Assert.Equal(new[] { "keep", "auto", "quad9" }, dns.Values);
            // Label takes an index into values, and labels sit at the same positions, so index 2
            // is quad9 and its label is "Quad9".
            Assert.Equal("Quad9", dns.Label(2));
            Assert.Equal(new[] { "netfresh" }, dns.Ours);
            Assert.Equal("Good for shooters", plan.Find("games").Note);
            Assert.Equal(2, plan.Find("clean").Minutes);
            // Groups appear in the order the apps first name them: Office from the Word line, then
            // Chat from Teams. The later @group line gives Chat its note.
            Assert.Equal(new[] { "Office", "Chat" }, plan.GroupOrder);
            Assert.Equal("Talking apps", plan.GroupNotes["Chat"]);
            // GetApps[1] is the Discord line, whose last field is 1.
            Assert.True(plan.GetApps[1].Installed);
            Assert.True(plan.SwapList[1].Removes);
            Assert.Equal("quad9", plan.Presets[0].Picks["dnsServer"]);
            Assert.Single(plan.Presets[0].Picks);
            // The @usage fields give Programs the number 123, but MemoryGB keeps "7.5" as text.
            Assert.Equal(123, plan.Programs);
            Assert.Equal("7.5", plan.MemoryGB);
            Assert.Equal(300, plan.LiteSavings["light"].MB);
            Assert.Equal("cpu", plan.Hardware[0].Key);
            // "@hw just text" has no '|', so its key is empty.
            Assert.Equal("", plan.Hardware[1].Key);
            Assert.Single(plan.Tips);
            // A malformed option and a repeated key are dropped.
            plan.Parse("@opt {not json");
            plan.Parse("@opt {\"key\":\"games\",\"kind\":\"level\"}");
            // games is still a tile, so its first definition wins over the repeated key.
            Assert.Equal("tile", plan.Find("games").Kind);
        }

        [Fact]
        public void ResetTakesTheScansDefaults()
        {
            var plan = Scanned();
            // restorePoint has def true and dnsServer has def "keep", so Reset gives these picks.
            Assert.True(plan.Get("restorePoint"));
            Assert.Equal("keep", plan.Pick("dnsServer"));
            // Only found apps marked default are ticked.
            Assert.Equal(new[] { "WINWORD*" }, plan.Apps.ToArray());
            // OneDrive's startup line ends in 1 and Steam's in 0, and only OneDrive is turned off.
            Assert.Equal(new[] { "OneDrive" }, plan.StartupOff.ToArray());
            Assert.Equal(new[] { "snip" }, plan.Swaps.ToArray());
            // A ticked default swap turns the swap switch on. No @get app is ticked, so install
            // stays off.
            Assert.True(plan.Get("swap"));
            Assert.False(plan.Get("install"));
            // Neither the restore point nor the pointer colour is a change on its own.
            plan.SetSwap("snip", false);
            Assert.False(plan.AnythingPicked());
        }

        [Fact]
        public void PresetsSetSwitchesAndKnownPicksOnly()
        {
            var plan = Scanned();
            // ghost lists games and clean. swap is not in that list and ends up off.
            plan.ApplyPreset("ghost");
            Assert.True(plan.Get("games") && plan.Get("clean"));
            Assert.False(plan.Get("swap"));
            Assert.Equal("quad9", plan.Pick("dnsServer"));
            // ActivePreset names a preset only while the picks still match it. Turning games off
            // breaks the match, so it returns "".
            Assert.Equal("ghost", plan.ActivePreset());
            plan.Set("games", false);
            Assert.Equal("", plan.ActivePreset());
            // A value the option doesn't have leaves the pick as it was.
            plan.ApplyPreset("odd");
            Assert.Equal("quad9", plan.Pick("dnsServer"));
        }

        [Fact]
        public void InstallAndSwapSwitchesFollowTheirLists()
        {
            var plan = Scanned();
            // The install switch follows the install list: adding VLC turns it on, and removing
            // VLC again turns it off.
            plan.ToggleInstall("VideoLAN.VLC");
            Assert.True(plan.Get("install"));
            plan.ToggleInstall("VideoLAN.VLC");
            Assert.False(plan.Get("install"));
            plan.SetSwap("snip", false);
            Assert.False(plan.Get("swap"));
            Assert.Empty(plan.ChosenSwaps());
            // Turning the switch on with nothing ticked takes the default set.
            plan.SetSwapSwitch(true);
            Assert.Equal(new[] { "snip" }, plan.ChosenSwaps().Select(s => s.Id).ToArray());
        }

        [Fact]
        public void DurationRoundsUpToFives()
        {
            // With snip off, nothing is picked and the estimate is still one minute.
            var plan = Scanned();
            plan.SetSwap("snip", false);
            Assert.Equal("Takes about a minute", plan.Duration());
            // clean's time of 2 plus that minute gives 3. A figure below five is not rounded.
            plan.Set("clean", true);
            Assert.Equal("Takes about 3 minutes", plan.Duration());
            // games adds 3 more, which makes 6, and that rounds up to 10.
            plan.Set("games", true);
            Assert.Equal("Takes about 10 minutes", plan.Duration());
            // Office counts four minutes on top when not installed: 10 still, and one more minute makes 15.
            plan.SetSwap("office", true);
            Assert.Equal("Takes about 10 minutes", plan.Duration());
            plan.ToggleInstall("VideoLAN.VLC");
            Assert.Equal("Takes about 15 minutes", plan.Duration());
        }

        [Fact]
        public void PicksSaveAndLoadBack()
        {
            var plan = Scanned();
            plan.ApplyPreset("ghost");
            plan.ToggleInstall("VideoLAN.VLC");
            // The other plan comes from the same scan. Its JSON after ApplyJson matches the saved
            // text, so every pick came back.
            string saved = plan.ToJson();
            var other = Scanned();
            Assert.Equal(7, other.ApplyJson(saved));
            Assert.Equal(saved, other.ToJson());
            Assert.True(other.Get("install"));
            Assert.Equal("quad9", other.Pick("dnsServer"));
        }

        [Fact]
        public void LoadRefusesWhatIsNotAPicksFile()
        {
            var plan = Scanned();
            string before = plan.ToJson();
            // Neither text changes the plan. The first is not JSON, and the second is a JSON
            // object none of whose entries fit.
            var bad = Assert.Throws<FormatException>(() => plan.ApplyJson("not json at all"));
            Assert.Equal("That isn't a Ghost Setup picks file.", bad.Message);
            var none = Assert.Throws<FormatException>(() => plan.ApplyJson("{\"other\":true,\"games\":\"yes\",\"apps\":[]}"));
            Assert.Equal("Nothing in that file fits this version of Ghost Setup.", none.Message);
            Assert.Equal(before, plan.ToJson());
        }

        [Fact]
        public void ShortcutMapFollowsTheNav()
        {
            // Ctrl plus a digit picks a nav section: 3 gives apps and 0 gives tools. Ctrl+Tab
            // wraps from settings to home, Ctrl+Shift+Tab wraps from home to settings, and Ctrl+F
            // opens search. A bare digit, Ctrl+Alt, or an unmapped letter each give "".
            Assert.Equal("apps", MainForm.KeyTarget(Keys.Control | Keys.D3, "home"));
            Assert.Equal("tools", MainForm.KeyTarget(Keys.Control | Keys.D0, "home"));
            Assert.Equal("home", MainForm.KeyTarget(Keys.Control | Keys.Tab, "settings"));
            Assert.Equal("settings", MainForm.KeyTarget(Keys.Control | Keys.Shift | Keys.Tab, "home"));
            Assert.Equal("search", MainForm.KeyTarget(Keys.Control | Keys.F, "speed"));
            Assert.Equal("", MainForm.KeyTarget(Keys.D3, "home"));
            Assert.Equal("", MainForm.KeyTarget(Keys.Control | Keys.Alt | Keys.D3, "home"));
            Assert.Equal("", MainForm.KeyTarget(Keys.Control | Keys.A, "home"));
        }
    }
}
