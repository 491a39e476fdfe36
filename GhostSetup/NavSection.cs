/*
 * Holds the fixed, ordered table of navigation sections and looks one up by key. Each entry
 * carries a lookup key, a display title, an icon name and a one-line subtitle.
 */
namespace GhostSetup {
  // The sections of the app's navigation, in the order they are listed.
  class NavSection {
    /// <summary>
    /// These are plain public fields, set only by the object initialisers in All. Find compares Key
    /// exactly.
    /// </summary>
    public string Key, Title, Icon, Sub;

    /// <summary>
    /// Index 0 also serves as Find's fallback, so moving "home" away from the front changes what an
    /// unknown key resolves to.
    /// </summary>
    public static readonly NavSection[] All = {
      new NavSection { Key = "home", Title = "Home", Icon = "home", Sub = "Pick what you want, then press Start." },
      new NavSection { Key = "search", Title = "Search", Icon = "search", Sub = "Find any setting or tool by typing part of its name." },
      new NavSection { Key = "apps", Title = "Apps", Icon = "install", Sub = "Remove the junk, install what you like and keep it all up to date." },
      new NavSection { Key = "speed", Title = "Speed", Icon = "bolt", Sub = "Make games, start-up and Windows itself feel quicker." },
      new NavSection { Key = "network", Title = "Network", Icon = "dns", Sub = "A faster, steadier connection, and a quick check of how yours is doing." },
      new NavSection { Key = "privacy", Title = "Privacy", Icon = "privacy", Sub = "Send Microsoft less, and keep more of your PC to yourself." },
      new NavSection { Key = "clean", Title = "Clean up", Icon = "space", Sub = "Clear out the files and caches you'll never miss." },
      new NavSection { Key = "look", Title = "Look", Icon = "palette", Sub = "Dark mode, wallpapers, colours, pointers, sounds and the taskbar." },
      new NavSection { Key = "drivers", Title = "Drivers", Icon = "drivers", Sub = "Keep every part of this PC up to date." },
      new NavSection { Key = "tools", Title = "Tools", Icon = "tools", Sub = "Open Windows' own tools in one click." },
      new NavSection { Key = "settings", Title = "Settings", Icon = "gear", Sub = "Updates, undo and about." },
    };

    // The section with this key, or the first one when none matches.
    public static NavSection Find(string key) {
      // This is an ordinal, case-sensitive comparison. "Home", an empty key or a null key matches
      // nothing and falls through to All[0].
      foreach (var s in All) if (s.Key == key) return s;
      return All[0];
    }
  }
}
