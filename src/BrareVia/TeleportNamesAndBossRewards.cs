using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Makes the game's own "next one is almost loaded" wait start sooner.
    ///
    ///    A teleport keeps the player standing still for about 2 seconds and then asks the
    ///    game to load the other end. The wait is correct because the destination is not
    ///    always ready at once. This does not skip it or guess: the game still checks the
    ///    real state every frame and moves the player only when the destination can take it.
    ///    Only the time before it starts looking is shortened.
    ///
    /// The default shortens the wait from about 2 seconds to about 0.4 seconds.
    /// This changes only how long the game's pause is: it still waits until the destination is
    /// ready, and it cannot start a teleport early.</summary>
    static class FastTeleport
    {
        static ConfigEntry<bool> _on;
        static ConfigEntry<float> _skip;
        static bool _said;

        internal static void Apply(Harmony h)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            _on = cfg.Bind("Teleport", "Faster", true,
                EternalLocalization.ConfigText("Start checking that the destination is loaded sooner after a teleport (the game's fixed wait is about 2 seconds)."));
            // The allowed range stops at 1.9 so that some of the roughly 2-second wait always
            // remains. The default 1.6 leaves about 0.4 s.
            _skip = cfg.Bind("Teleport", "SkipSeconds", 1.6f,
                new ConfigDescription(EternalLocalization.ConfigText("How many seconds of the game's fixed teleport wait to skip. The game still waits until the destination is ready."), new AcceptableValueRange<float>(0f, 1.9f)));

            try
            {
                var m = AccessTools.Method(typeof(Player), nameof(Player.TeleportTo));
                if (m != null)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(FastTeleport), nameof(Post)));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("FastTeleport: could not patch: " + e.Message); }
        }

        // After the game has accepted the teleport, cut its fixed waiting time short.
        // The game still waits until the destination is ready and still shows its own effects;
        // only the time before it starts looking is removed.
        static void Post(Player __instance, bool __result)
        {
            // A false result means the game refused the teleport, so there is no wait to shorten.
            if (!__result || _on == null || !_on.Value || __instance == null) return;
            try
            {
                var t = Traverse.Create(__instance).Field("m_teleportTimer");
                // The timer is looked up by name. If the game has no such field, the teleport
                // keeps its full wait.
                if (!t.FieldExists()) return;
                // The timer is only ever moved forward. If it is already past the skip point, it
                // is left alone rather than pushed back.
                if (t.GetValue<float>() < _skip.Value)
                    t.SetValue(_skip.Value);
                // Logged only for the first shortened teleport in a session.
                if (!_said) { _said = true; BrareViaPlugin.Log.LogInfo($"FastTeleport: the teleport wait starts {_skip.Value:0.0} s in."); }
            }
            catch { }
        }
    }

    /// <summary>Show a creature's level above its name (4.4.39).
    ///
    /// Every creature spawned by the dungeons carries its level, so the name above its head
    /// can simply carry it too: "Draugr Lv 3" and, for an elite, its modifiers as well.
    ///
    /// Only in cave dungeons and the Endless Dungeon - the rest of the world is not touched.
    /// Turn it off with ShowLevelInName = false.</summary>
    static class DungeonNames
    {
        static ConfigEntry<bool> _on, _mods;
        static float _clean;

        internal static void Init(ConfigFile cfg)
        {
            _on = cfg.Bind("Dungeon", "ShowLevelInName", true, "(4.4.39) In cave dungeons and brarevia, the creature's level is added to its name above its head (\"Draugr Lv 3\").");
            _mods = cfg.Bind("Dungeon", "ShowModifiersInName", true, "(4.4.39) ... and its elite modifiers too (\"Draugr Lv 3 [Juggernaut, Swift]\"). Needs ShowLevelInName.");
        }

        internal static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(Character), nameof(Character.GetHoverName));
            if (m != null && m.ReturnType == typeof(string))
                h.SafePatch(m, null, new HarmonyMethod(typeof(DungeonNames), nameof(HoverPost)) { priority = Priority.Last }, null, null);
        }

        static void HoverPost(Character __instance, ref string __result)
        {
            try
            {
                if (_on == null || !_on.Value || __instance == null || __instance is Player || string.IsNullOrEmpty(__result)) return;
                var pos = __instance.transform.position;
                // Positions at height 1000 or above skip the cave test. Below that, the creature
                // must be inside a cave, and it must also be on a loot site.
                if (pos.y < 1000f && !ScaryCaveSkyDungeon.IsInCave(pos)) return;
                // Only the mod's own dungeons - level titles elsewhere in the world are left alone.
                if (!EndlessPortal.IsLootSite(pos)) return;

                int id = __instance.GetInstanceID();
                int level = __instance.GetLevel();
                string mods = "";
                if (_mods != null && _mods.Value)
                {
                    var nv = __instance.GetComponent<ZNetView>();
                    // The modifiers come from the creature's networked object data as a
                    // comma-separated list. Without a valid view they stay empty.
                    if (nv != null && nv.IsValid()) mods = nv.GetZDO().GetString("ed_mods", "");
                }

                Shown prev;
                // A cached name is reused only when the level, the modifiers and the incoming name
                // all still match. A renamed creature or a level change gets its name rebuilt.
                if (_cache.TryGetValue(id, out prev) && prev.Level == level && prev.Mods == mods && prev.Base == __result)
                {
                    __result = prev.Result;
                    return;
                }
                // Example: "Draugr", level 3 and "Juggernaut,Swift" give "Draugr Lv 3 [Juggernaut,
                // Swift]".
                string shown = __result + " Lv " + level + (mods.Length > 0 ? " [" + mods.Replace(",", ", ") + "]" : "");
                // The whole cache is dropped at most once a minute, so entries for destroyed
                // creatures do not pile up. The current entry is stored after the clear.
                if (Time.unscaledTime > _clean) { _clean = Time.unscaledTime + 60f; _cache.Clear(); }
                _cache[id] = new Shown { Base = __result, Level = level, Mods = mods, Result = shown };
                __result = shown;
            }
            catch { }
        }

        // Per creature: the last name built, so the same text is not rebuilt every frame.
        static readonly Dictionary<int, Shown> _cache = new Dictionary<int, Shown>();
        struct Shown { public string Base; public int Level; public string Mods; public string Result; }
    }

    static class BossRewards
    {
        static HashSet<string> _banned;
        static string _bannedSrc;   // the joined config string
        /// <summary>
        /// The set is rebuilt only when the config string changes. Blank entries and surrounding
        /// spaces are dropped, and matching ignores case: " a, ,B" gives {a, B}.
        /// </summary>
        static HashSet<string> Banned()
        {
            string src = BrareViaPlugin.NoDropItems.Value;
            if (_banned != null && src == _bannedSrc) return _banned;
            _bannedSrc = src;
            _banned = new HashSet<string>(
                src.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(x => x.Trim())
                       .Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            return _banned;
        }

        const string Key = "ed_nodrop";

        /// <summary>Flag a boss instance so its progression drops and its key are suppressed.</summary>
        public static void Apply(Character ch)
        {
            if (ch == null || !BrareViaPlugin.NoProgressionDrops.Value) return;
            var nv = ch.GetComponent<ZNetView>();
            // The flag goes into the networked object data so that later Awake and drop calls on
            // this instance can find it.
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(Key, true);
            // The key is cleared even when the view is not valid and no flag could be stored.
            ClearBossKey(ch);
        }

        /// <summary>Key-giving bosses must not set their global key when defeated.</summary>
        static void ClearBossKey(Character ch)
        {
            if (BrareViaPlugin.BlockBossKeys.Value && !string.IsNullOrEmpty(ch.m_defeatSetGlobalKey))
                ch.m_defeatSetGlobalKey = "";
        }

        static bool Flagged(Component c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(Key);
        }

        public static void AwakePostfix(Character __instance)
        {
            // Keep the boss key suppression: the creature's own init code can write the key
            // again. Reapplied whenever it spawns inside an endless dungeon.
            if (__instance == null || !EndlessPortal.IsLootSite(__instance.transform.position)) return;
            // Needs both the stored flag and the loot-site position. Bosses outside these sites
            // keep their key.
            try { if (BrareViaPlugin.NoProgressionDrops.Value && Flagged(__instance)) ClearBossKey(__instance); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Boss key reapply failed: " + e.Message); }
        }

        public static void DropsPostfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__result == null || __instance == null || !EndlessPortal.IsLootSite(__instance.transform.position)) return;

                // Flagged bosses never drop the items listed in NoDropItems. Config-gated.
                if (!BrareViaPlugin.NoProgressionDrops.Value) return;
                if (!Flagged(__instance)) return;
                var banned = Banned();
                // Drops are matched by prefab name against the banned set. Entries with no object
                // are kept. The list is edited in place.
                __result.RemoveAll(kv => kv.Key != null && banned.Contains(Utils.GetPrefabName(kv.Key)));
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Boss drop filter failed: " + e.Message);
            }
        }
    }
}
