using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace GhostSetup
{
	// One tile, as the scan describes it.
	internal class Opt
	{
		public string Key = "";
		public string Kind = "tile";
		public string Title = "";
		public string Desc = "";
		public string Icon = "";
		public string Note = "";
		public string DefValue = "";   // pick-kind tiles only
		public bool DefBool;           // flag-kind tiles only
		public string Group = "";
		public string Page = "";
		public string Cat = "";
		public int    Minutes;
		public string[] Values = new string[0];
		// On-screen words. When present they parallel Values index for
		// index - the state files still hold the stable value, the user
		// reads the right-hand words. Empty means "same as the value".
		public string[] Labels = new string[0];
		public string[] Summaries = new string[0];
		// Colours - hex per Value, parallel to it.
		public string[] Colors = new string[0];
		public string[] Details = new string[0];
		// Option keys whose switch ticks each summary line of a level.
		public string[] Ours = new string[0];

		public bool IsPick
		{
			get { return Kind == "wallpaper" || Kind == "taskbar" || Kind == "accent" || Kind == "level" || Kind == "pointer" || Kind == "pointercolor"; }
		}
		// Presets decide these, not the pick tiles.
		public bool IsSwitch
		{
			get { return Kind == "tile" || Kind == "makeover"; }
		}

		public string Label(int i)
		{
			// Index past Labels falls back to the value. i must still be a valid index into
			// Values.
			return i < Labels.Length ? Labels[i] : Values[i];
		}

		public static Opt FromJson(string text)
		{
			Dictionary<string, object> d =
				Json.DeserializeObject(text) as Dictionary<string, object>;
			if (d == null) return null;
			Opt o = new Opt
			{
				Key = Str(d, "key"), Kind = Str(d, "kind"), Title = Str(d, "title"),
				Desc = Str(d, "desc"), Icon = Str(d, "icon"), Note = Str(d, "note"),
				Group = Str(d, "group"), Page = Str(d, "page"), Cat = Str(d, "cat"),
				Values = Arr(d, "values"), Labels = Arr(d, "labels"), Summaries = Arr(d, "summaries"), Colors = Arr(d, "colors"), Details = Arr(d, "details"), Ours = Arr(d, "ours")
			};
			// A missing or non-numeric time leaves Minutes at 0.
			int.TryParse(Str(d, "time"), out o.Minutes);
			object v;
			if (d.TryGetValue("def", out v) && v != null)
			{
				// A bool default goes to DefBool, anything else to DefValue as text, so a numeric
				// default becomes a string.
				if (v is bool) o.DefBool = (bool)v; else o.DefValue = v.ToString();
			}
			// An option with no key is rejected, since everything else looks it up by key.
			return o.Key == "" ? null : o;
		}

		private static string Str(Dictionary<string, object> d, string key)
		{
			object v; return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
		}
		private static string[] Arr(Dictionary<string, object> d, string key)
		{
			object v;
			if (!d.TryGetValue(key, out v) || v == null)
				return new string[0];
			IEnumerable e = v as IEnumerable;
			// A lone scalar becomes a one-item array, so "values":"x" reads like ["x"].
			if (e == null || v is string) return new string[] { v.ToString() };
			List<string> list = new List<string>();
			foreach (object x in e) list.Add(x == null ? "" : x.ToString());
			return list.ToArray();
		}
		private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
			new System.Web.Script.Serialization.JavaScriptSerializer();
	}

	// One program the scan knows about.
	internal class AppEntry
	{
		public string Pattern;   // store-app package wildcard ("*CandyCrush*")
		public string Name;      // "Candy Crush"
		public string Group;     // "Trial games and promos"
		public bool Default;     // ticked when nothing is checked already
		public bool Found;       // installed on this PC
	}

	// One app that can be installed.
	internal class GetApp
	{
		public string Id;
		public string Name;
		public string Group;
		public string Color;     // tile colour, hex
		public string Letters;   // one or two characters for the tile
		public string Desc;      // one plain line on what it is
		public bool Installed;   // already there - shown, never re-offered
	}

	// One store app that can replace a Microsoft built-in.
	internal class SwapApp
	{
		public string Id;
		public string WinName;    // the built-in it replaces, as Windows calls it
		public string WinColor;   // that built-in's own tile colour, hex
		public string WinLetters;
		public string Name;       // the replacement
		public string Color;
		public string Letters;
		public string Why;        // plain reason the built-in is thrown out
		public string Effect;     // plain honest line on what happens
		public bool Installed;    // the replacement is already on this PC
		public bool WinFound;     // the built-in is actually here to take out
		public bool Default;      // ticked when nothing is chosen already
		public bool Removes;      // taking the built-in out loses something
	}

	// One app that starts by itself now.
	internal class StartupItem
	{
		public string Id;
		public string Name;
		public bool Suggested;   // ticked when nothing is off already
	}

	// A named set of switches and choices.
	internal class Preset
	{
		public string Key;
		public string Label;           // "No changes", "Low level"...
		public string[] Tiles;         // which switches are ON
		public readonly Dictionary<string, string> Picks =
			new Dictionary<string, string>();   // choices, by option key
	}

	internal class LiteSaving { public int MB, Programs; }

	// Everything one scan found, and every choice made on top of it.
	internal class Plan
	{
		public readonly List<Opt> Options = new List<Opt>();
		public readonly Dictionary<string, bool> Flags = new Dictionary<string, bool>();
		public readonly Dictionary<string, string> Picks = new Dictionary<string, string>();
		/// <summary>
		/// Matched ignoring case, like the other id sets, so saved ids match whatever case the scan
		/// printed.
		/// </summary>
		public readonly HashSet<string> Apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public readonly List<AppEntry> AppList = new List<AppEntry>();
		public readonly List<string> GroupOrder = new List<string>();
		public readonly Dictionary<string, string> GroupNotes = new Dictionary<string, string>();
		public readonly List<GetApp> GetApps = new List<GetApp>();       // what Get offers
		public readonly HashSet<string> Install = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public readonly List<StartupItem> Startup = new List<StartupItem>();
		public readonly HashSet<string> StartupOff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public readonly List<Preset> Presets = new List<Preset>();
		public readonly List<SwapApp> SwapList = new List<SwapApp>();    // what Swap offers
		public readonly HashSet<string> Swaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, LiteSaving> LiteSavings = new Dictionary<string, LiteSaving>();
		public readonly List<KeyValuePair<string, string>> Hardware = new List<KeyValuePair<string, string>>();
		public readonly List<string> Tips = new List<string>();
		public bool Scanned, ScanFailed;
		public string ScanError = "";
		public int Programs, ServiceHosts;
		public string MemoryGB = "";

		public Opt Find(string key) { return Options.Find(o => o.Key == key); }
		public List<Opt> OfKind(string kind) { return Options.FindAll(o => o.Kind == kind); }

		public bool Get(string key)
		{
			bool v; return Flags.TryGetValue(key, out v) && v;
		}
		public void Set(string key, bool v) { Flags[key] = v; }

		public string Pick(string key)
		{
			string v; return Picks.TryGetValue(key, out v) ? v : "";
		}
		public void SetPick(string key, string v) { Picks[key] = v; }

		// Back to the machine's own values - the state the scan found.
		public void Reset()
		{
			foreach (Opt o in Options)
			{
				// A pick falls back to its first value when no default is given, or to "" when it
				// has no values at all.
				if (o.IsPick) Picks[o.Key] = o.DefValue != "" ? o.DefValue
					: (o.Values.Length > 0 ? o.Values[0] : "");
				else Flags[o.Key] = o.DefBool;
			}
			Apps.Clear();
			foreach (AppEntry a in AppList)
				if (a.Found && a.Default) Apps.Add(a.Pattern);
			StartupOff.Clear();
			foreach (StartupItem s in Startup)
				if (s.Suggested) StartupOff.Add(s.Id);
			Install.Clear();
			// Install is cleared first, so after a reset the install flag is always false when
			// that option exists.
			SyncInstall();
			DefaultSwaps();
		}

		// The install list is the single source of truth for install state,
		// so a non-empty list means the "install" switch is on.
		public void SyncInstall()
		{
			// Only when the scan defined an "install" option. Otherwise no flag is written.
			if (Find("install") != null) Flags["install"] = Install.Count > 0;
		}

		public void ToggleInstall(string id)
		{
			if (!Install.Remove(id)) Install.Add(id);
			SyncInstall();
		}

		// Same single-source-of-truth shape as Install: the checked set is
		// what decides whether the "swap" switch is on.
		public void SyncSwap()
		{
			if (Find("swap") != null) Flags["swap"] = Swaps.Count > 0;
		}

		public void DefaultSwaps()
		{
			Swaps.Clear();
			foreach (SwapApp s in SwapList)
				if (s.Default) Swaps.Add(s.Id);
			SyncSwap();
		}

		public void SetSwap(string id, bool on)
		{
			if (on) Swaps.Add(id); else Swaps.Remove(id);
			SyncSwap();
		}

		// Turning the switch on with nothing ticked would leave nothing
		// to apply - fall back to the default set then.
		public void SetSwapSwitch(bool on)
		{
			if (on && Swaps.Count == 0) DefaultSwaps();
			// This stays false when turning on still leaves nothing ticked, for example when no
			// swap is marked default.
			Flags["swap"] = on && Swaps.Count > 0;
		}

		// On only when the switch is on - what actually gets swapped.
		public List<SwapApp> ChosenSwaps()
		{
			if (!Get("swap")) return new List<SwapApp>();
			return SwapList.FindAll(s => Swaps.Contains(s.Id));
		}

		// Apps this PC has.
		public List<AppEntry> FoundApps()
		{
			return AppList.FindAll(a => a.Found);
		}

		// The found apps that are ticked.
		public List<AppEntry> ChosenApps()
		{
			return AppList.FindAll(a => a.Found && Apps.Contains(a.Pattern));
		}

		public List<StartupItem> ChosenStartup()
		{
			return Startup.FindAll(s => StartupOff.Contains(s.Id));
		}

		public bool IsOn(string key)
		{
			Opt o = Find(key);
			if (o == null) return false;
			// A dial is on whenever it isn't on its keep-as-is setting.
			if (o.IsPick) { string v = Pick(key); return v != "" && v != "keep"; }
			return Get(key);
		}

		public bool AnythingPicked()
		{
			// The restore point doesn't count as a change on its own, nor does the pointer colour,
			// which has no keep-as-is value and only colours a chosen pointer.
			return Options.Exists(o => o.Key != "restorePoint" && o.Kind != "pointercolor" && IsOn(o.Key));
		}

		// The accent and pointer colours are not counted.
		public int PickedCount()
		{
			return Options.FindAll(o => o.Key != "restorePoint"
				&& o.Kind != "accent" && o.Kind != "pointercolor" && IsOn(o.Key)).Count;
		}

		// Fixed colours carry their swatch hex; a blank hex keeps the
		// cursor on the accent colour.
		public Color PointerColour(Color accent)
		{
			Opt o = Find("pointerColor");
			if (o == null) return accent;
			int i = Array.IndexOf(o.Values, Pick("pointerColor"));
			// Out-of-range or unknown picks fall back to the accent colour, as a blank hex does.
			string hex = i >= 0 && i < o.Colors.Length ? o.Colors[i] : "";
			return hex != "" ? Theme.FromHex(hex, accent) : accent;
		}

		public List<Opt> InCat(string cat) { return Options.FindAll(o => o.Cat == cat); }

		public int PickedIn(string cat)
		{
			return Options.FindAll(o => o.Cat == cat && o.Kind != "accent"
				&& o.Kind != "pointercolor" && IsOn(o.Key)).Count;
		}

		// Tiles in the order they appear, grouped.
		public List<KeyValuePair<string, List<Opt>>> TileGroupsIn(string cat)
		{
			List<KeyValuePair<string, List<Opt>>> groups =
				new List<KeyValuePair<string, List<Opt>>>();
			foreach (Opt t in OfKind("tile").FindAll(o => o.Cat == cat))
			{
				int i = groups.FindIndex(g => g.Key == t.Group);
				if (i < 0) groups.Add(new KeyValuePair<string, List<Opt>>(t.Group, new List<Opt>(new Opt[] { t })));
				else groups[i].Value.Add(t);
			}
			return groups;
		}

		public List<KeyValuePair<string, List<Opt>>> TileGroups()
		{
			List<KeyValuePair<string, List<Opt>>> groups =
				new List<KeyValuePair<string, List<Opt>>>();
			foreach (Opt t in OfKind("tile"))
			{
				int i = groups.FindIndex(g => g.Key == t.Group);
				if (i < 0) groups.Add(new KeyValuePair<string, List<Opt>>(t.Group, new List<Opt>(new Opt[] { t })));
				else groups[i].Value.Add(t);
			}
			return groups;
		}

		// The ordinary switches a preset is allowed to decide.
		private List<Opt> PresetSwitches()
		{
			// "install" is left out because its flag follows the Install list through SyncInstall.
			// A preset setting it would clash with that list.
			return Options.FindAll(o => o.IsSwitch && o.Key != "install");
		}

		public string ActivePreset()
		{
			// A preset matches on its switches and its choices both.
			List<Opt> all = PresetSwitches();
			foreach (Preset p in Presets)
			{
				// A switch must be on exactly when the preset lists it, and off otherwise. A
				// preset choice for an option this scan doesn't have is ignored rather than
				// blocking the match.
				if (all.TrueForAll(t => Get(t.Key) == Array.Exists(p.Tiles, x => x == t.Key)) &&
					p.Picks.All(kv => Find(kv.Key) == null || Pick(kv.Key) == kv.Value))
					return p.Key;
			}
			return "";
		}

		public void ApplyPreset(string key)
		{
			Preset p = Presets.Find(x => x.Key == key);
			if (p == null) return;
			// Switch the tiles only - install and app ticks are the user's.
			foreach (Opt o in PresetSwitches())
				if (o.Key == "swap")
					SetSwapSwitch(Array.Exists(p.Tiles, x => x == "swap"));
				else
					Flags[o.Key] = Array.Exists(p.Tiles, x => x == o.Key);
			foreach (KeyValuePair<string, string> kv in p.Picks)
			{
				Opt o = Find(kv.Key);
				// A preset value not among the option's Values is skipped, so the pick keeps its
				// current value.
				if (o != null && Array.Exists(o.Values, x => x == kv.Value)) Picks[kv.Key] = kv.Value;
			}
		}

		// Rounded up to five once it passes that.
		public string Duration()
		{
			// The leading 1 is a base minute, so with nothing on m is 1 and the text reads "about
			// a minute". Each ticked install adds a minute, and each swap not yet installed adds
			// one, or four for "office".
			int m = 1 + Options.FindAll(o => IsOn(o.Key)).Sum(o => o.Minutes)
				+ (Get("install") ? Install.Count : 0)
				+ ChosenSwaps().Sum(s => s.Installed ? 0 : (s.Id == "office" ? 4 : 1));
			if (m <= 1) return "Takes about a minute";
			// Rounds up to the next multiple of five once past five: 6 becomes 10, 11 becomes 15,
			// 15 stays 15.
			if (m > 5) m = (m + 4) / 5 * 5;
			return "Takes about " + m + " minutes";
		}

		/// <summary>Reads a saved picks file back in. Returns the number of choices
		/// it recognised, so the caller can say so instead of guessing.</summary>
		public int ApplyJson(string text)
		{
			Dictionary<string, object> d = null;
			try { d = new System.Web.Script.Serialization.JavaScriptSerializer()
				.DeserializeObject(text) as Dictionary<string, object>; }
			catch (Exception) { d = null; }
			// Bad JSON, and JSON that isn't an object, both end here with the same message.
			if (d == null) throw new FormatException("That isn't a Ghost Setup picks file.");

			int applied = 0;
			foreach (Opt o in Options)
			{
				object v;
				// A key that is absent or null leaves that option as it is. A flag only takes a
				// real bool, so "true" as a string is not counted.
				if (!d.TryGetValue(o.Key, out v) || v == null) continue;
				if (o.IsPick)
				{
					string s = v.ToString();
					if (Array.IndexOf(o.Values, s) >= 0) { Picks[o.Key] = s; applied++; }
				}
				else if (v is bool) { Flags[o.Key] = (bool)v; applied++; }
			}
			// Thrown before the lists below are touched, so a file with no known choices changes
			// no app, startup, install or swap state. Picks and flags are only written when they
			// match, so none change either.
			if (applied == 0)
				throw new FormatException("Nothing in that file fits this version of Ghost Setup.");

			// The app, startup and install lists replace what the scan found -
			// a machine without an app in the list simply doesn't have it.
			if (d.ContainsKey("apps"))
			{
				HashSet<string> want = Strs(d, "apps");
				Apps.Clear();
				foreach (AppEntry a in AppList)
					if (a.Found && want.Contains(a.Pattern)) Apps.Add(a.Pattern);
			}
			if (d.ContainsKey("startupOff"))
			{
				HashSet<string> want = Strs(d, "startupOff");
				StartupOff.Clear();
				foreach (StartupItem s in Startup)
					if (want.Contains(s.Id)) StartupOff.Add(s.Id);
			}
			if (d.ContainsKey("installApps"))
			{
				HashSet<string> want = Strs(d, "installApps");
				Install.Clear();
				foreach (GetApp g in GetApps)
					if (!g.Installed && want.Contains(g.Id)) Install.Add(g.Id);
			}
			if (d.ContainsKey("swapApps"))
			{
				HashSet<string> want = Strs(d, "swapApps");
				Swaps.Clear();
				foreach (SwapApp s in SwapList)
					if (want.Contains(s.Id)) Swaps.Add(s.Id);
			}
			// Runs last so the install and swap flags follow the lists just loaded, overriding any
			// "install" or "swap" bool read above.
			SyncInstall(); SyncSwap();
			return applied;
		}

		private static HashSet<string> Strs(Dictionary<string, object> d, string key)
		{
			HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			object v;
			// A single string is not a list here. It gives an empty set rather than a set of its
			// characters.
			IEnumerable e = d.TryGetValue(key, out v) && !(v is string) ? v as IEnumerable : null;
			if (e != null) foreach (object x in e) if (x != null) s.Add(x.ToString());
			return s;
		}

		public string ToJson()
		{
			StringBuilder sb = new StringBuilder("{");
			foreach (Opt o in Options)
			{
				sb.Append('"').Append(Esc(o.Key)).Append("\":");
				if (o.IsPick) sb.Append('"').Append(Esc(Pick(o.Key))).Append('"');
				else sb.Append(Get(o.Key) ? "true" : "false");
				sb.Append(',');
			}
			// The app and startup lists are saved empty when their switch is off, so a reload of
			// that file clears those ticks.
			List(sb, "apps", Get("clean") ? ChosenApps().Select(a => a.Pattern) : new string[0]);
			sb.Append(',');
			List(sb, "startupOff", Get("startup") ? ChosenStartup().Select(s => s.Id) : new string[0]);
			sb.Append(',');
			List(sb, "installApps", Install.OrderBy(x => x));
			sb.Append(',');
			// ChosenSwaps is empty while the swap switch is off, so then no swap ids are saved.
			List(sb, "swapApps", ChosenSwaps().Select(s => s.Id));
			return sb.Append('}').ToString();
		}

		private static void List(StringBuilder sb, string name, IEnumerable<string> items)
		{
			sb.Append('"').Append(name).Append("\":[")
			  .Append(string.Join(",", items.Select(s => "\"" + Esc(s) + "\"")))
			  .Append(']');
		}

		private static string Esc(string s)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s ?? "")
			{
				// Only quote, backslash and control characters are escaped. Everything else,
				// non-ASCII included, is written as it is.
				if (c == '"' || c == '\\') sb.Append('\\').Append(c);
				else if (c < 32) sb.AppendFormat("\\u{0:x4}", (int)c);
				else sb.Append(c);
			}
			return sb.ToString();
		}

		// ---------- reading the lines the scan printed ----------
		//
		//   @opt  {json}
		//   @app  pattern|name|group|defaultOn|installed
		//   @get  id|name|group|color|letters|desc|installed
		//   @startup id|name|suggested

		private static string[] Split(string s, int parts)
		{
			// The limit puts any extra '|' into the last field, so a trailing free-text field can
			// hold bars. Short lines are padded with nulls, then turned to "", so f[n] never
			// throws and missing fields read as empty.
			string[] f = s.Split(new char[] { '|' }, parts);
			if (f.Length < parts) Array.Resize(ref f, parts);
			for (int i = 0; i < f.Length; i++) f[i] = (f[i] ?? "").Trim();
			return f;
		}

		public void Parse(string line)
		{
			if (line == null || !line.StartsWith("@")) return;
			int cut = line.IndexOf(' ');
			// With no space the whole line after '@' is the tag and rest is empty, so "@scanned"
			// works on its own.
			string tag = cut < 0 ? line.Substring(1) : line.Substring(1, cut - 1);
			string rest = cut < 0 ? "" : line.Substring(cut + 1).Trim();

			switch (tag)
			{
				case "opt":
					// A malformed line is dropped without a trace. The first option with a key
					// wins, and later duplicates are ignored.
					try { Opt o = Opt.FromJson(rest); if (o != null && Find(o.Key) == null) Options.Add(o); }
					catch { }
					break;
				case "app":
				{
					string[] f = Split(rest, 5);
					AppList.Add(new AppEntry { Pattern = f[0], Name = f[1], Group = f[2], Default = f[3] == "1", Found = f[4] == "1" });
					// Groups are listed in the order first seen, whether from an @app or an @group
					// line.
					if (f[2] != "" && !GroupOrder.Contains(f[2])) GroupOrder.Add(f[2]);
					break;
				}
				case "group":
				{
					string[] f = Split(rest, 2);
					if (!GroupOrder.Contains(f[0])) GroupOrder.Add(f[0]);
					GroupNotes[f[0]] = f[1];
					break;
				}
				case "get":
				{
					string[] f = Split(rest, 7);
					if (f[0] == "") break;
					GetApps.Add(new GetApp { Id = f[0], Name = f[1], Group = f[2], Color = f[3], Letters = f[4], Desc = f[5], Installed = f[6] == "1" });
					break;
				}
				case "startup":
				{
					string[] f = Split(rest, 3);
					if (f[0] == "") break;
					Startup.Add(new StartupItem { Id = f[0], Name = f[1], Suggested = f[2] == "1" });
					break;
				}
				case "preset":
				{
					string[] f = Split(rest, 4);
					if (f[0] == "") break;
					Preset p = new Preset { Key = f[0], Label = f[1], Tiles = f[2].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries) };
					foreach (string kv in f[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					{
						int eq = kv.IndexOf('=');
						// Items with no '=', or with '=' first, are skipped. A repeated key keeps
						// its last value.
						if (eq > 0) p.Picks[kv.Substring(0, eq).Trim()] = kv.Substring(eq + 1).Trim();
					}
					Presets.Add(p);
					break;
				}
				case "swap":
				{
					string[] f = Split(rest, 13);
					if (f[0] == "") break;
					SwapList.Add(new SwapApp { Id = f[0], WinName = f[1], WinColor = f[2], WinLetters = f[3], Name = f[4], Color = f[5], Letters = f[6], Why = f[7], Effect = f[8], Installed = f[9] == "1", WinFound = f[10] == "1", Default = f[11] == "1", Removes = f[12] == "1" });
					break;
				}
				case "usage":
				{
					string[] f = Split(rest, 3);
					int.TryParse(f[0], out Programs);
					MemoryGB = f[1];
					int.TryParse(f[2], out ServiceHosts);
					break;
				}
				case "lite":
				{
					string[] f = Split(rest, 3);
					LiteSaving s = new LiteSaving();
					int.TryParse(f[1], out s.MB); int.TryParse(f[2], out s.Programs);
					if (f[0] != "") LiteSavings[f[0]] = s;
					break;
				}
				case "hw":
				{
					if (rest == "") break;
					int bar = rest.IndexOf('|');
					// A bar in first place, or none at all, gives an empty name with the whole
					// text as the value.
					Hardware.Add(bar > 0 ? new KeyValuePair<string, string>(rest.Substring(0, bar), rest.Substring(bar + 1)) : new KeyValuePair<string, string>("", rest));
					break;
				}
				case "note":
				{
					// Per-tile note.
					string[] f = Split(rest, 2);
					Opt o = Find(f[0]);
					// A note for an option not yet read is lost, so @note has to come after its
					// @opt.
					if (o == null) break;
					o.Note = f[1];
					break;
				}
				case "tip":
				{
					if (rest != "") Tips.Add(rest);
					break;
				}
				case "scanned":
					Scanned = true;
					break;
			}
		}

		public void Clear()
		{
			Options.Clear(); Flags.Clear(); Picks.Clear(); Apps.Clear();
			AppList.Clear(); GroupOrder.Clear(); GroupNotes.Clear(); GetApps.Clear();
			Install.Clear(); Startup.Clear(); StartupOff.Clear(); Presets.Clear(); SwapList.Clear(); Swaps.Clear();
			LiteSavings.Clear(); Hardware.Clear(); Tips.Clear();
			Scanned = ScanFailed = false; ScanError = ""; Programs = ServiceHosts = 0; MemoryGB = "";
		}
	}
}
