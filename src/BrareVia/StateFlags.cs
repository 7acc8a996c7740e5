using System;
using System.Collections;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;

namespace BrareVia
{
    // Small persistent flags and counters kept in their own file rather than in the main
    // config. Values that an older build left in the main config are migrated once, on
    // first read, and removed from there.
    internal static class StateFlags
    {
        static ConfigFile _file;

        // the state file is created on first use and saved on every set.
        static ConfigFile File()
        {
            if (_file == null)
            {
                // The true argument saves on creation, so the file exists even before any set.
                _file = new ConfigFile(Path.Combine(EternalPaths.Dir, "eternal_state.cfg"), true)
                    { SaveOnConfigSet = true };
            }
            return _file;
        }

        // while the flag is still false, an old true value orphaned in the main config
        // switches it on.
        internal static ConfigEntry<bool> Get(ConfigFile main, string section, string key, string note)
        {
            ConfigEntry<bool> e = File().Bind(section, key, false, note);
            if (!e.Value)
            {
                string old = TakeOld(main, section, key);
                // Only a parsed true carries over. A false or unparsable old value leaves the flag
                // false, but TakeOld has already removed it.
                if (old != null && bool.TryParse(old, out bool b) && b) e.Value = true;
            }
            return e;
        }

        // the numbered sibling of Get: takes the higher of the two, so a value already past
        // the old one never steps back to it.
        internal static ConfigEntry<int> GetInt(ConfigFile main, string section, string key, string note)
        {
            ConfigEntry<int> e = File().Bind(section, key, 0, note);
            string old = TakeOld(main, section, key);
            // Example: stored 3 and old 5 gives 5, while stored 7 and old 5 stays 7. The old entry
            // is removed either way.
            if (old != null && int.TryParse(old, out int i) && i > e.Value) e.Value = i;
            return e;
        }

        // read-then-REMOVE an orphaned entry of cfg. OrphanedEntries has no public accessor,
        // hence the Traverse. Leaving the entry there would let it override the migrated
        // value on a later launch.
        internal static string TakeOld(ConfigFile cfg, string section, string key)
        {
            try
            {
                // If the property cannot be read, the catch returns null and migration is simply
                // skipped.
                IDictionary orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;
                ConfigDefinition def = new ConfigDefinition(section, key);
                if (orphans == null || !orphans.Contains(def)) return null;
                string raw = orphans[def] as string;
                // This must happen before Save, because Save writes only what is still held in
                // memory.
                orphans.Remove(def);
                // Save rewrites the file, so the removed line is gone from disk as well.
                cfg.Save();
                return raw;
            }
            catch { return null; }
        }
    }
}
