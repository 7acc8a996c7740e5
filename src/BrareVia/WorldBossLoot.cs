/*
 * Adds extra items to a creature's drop list after CharacterDrop.GenerateDropList builds it,
 * choosing one loot string per creature. Inside an endless dungeon's loot site, only creatures
 * marked by MarkDungeonElite get DungeonEliteLoot. Elsewhere a Corrupted Stone elite gets
 * StoneEliteLoot when one roll succeeds, and any other creature gets Loot if its prefab is in
 * Bosses. The chosen string is parsed entry by entry, each with its own chance roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // World bosses drop extra loot on top of their own. Elites an endless dungeon places in its far
    // rooms drop DungeonEliteLoot, and elites sent by a Corrupted Stone drop StoneEliteLoot by chance
    // (StoneEliteChance). Entries are prefab:amount or prefab:min-max, with an optional @chance.
    internal static class WorldBossLoot
    {
        internal static ConfigEntry<string> Bosses, Loot, DungeonEliteLoot, StoneEliteLoot;
        internal static ConfigEntry<float> StoneEliteChance;
        private static string _bossSrc;
        private static HashSet<string> _bosses;
        /// <summary>
        /// Key for the dungeon-elite mark, stored in the creature's ZDO so the mark travels with
        /// its network data.
        /// </summary>
        private static readonly int EliteKey = "ed_dungeon_elite".GetStableHashCode();

        // Marks an elite as one of a dungeon's far-room guards, so it drops DungeonEliteLoot.
        internal static void MarkDungeonElite(Character ch)
        {
            try
            {
                // A null creature or a missing or invalid view leaves nothing marked, and
                // exceptions are swallowed.
                ZNetView nv = ch != null ? ch.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(EliteKey, true);
            }
            catch { }
        }

        /// <summary>
        /// Reads a flag stored elsewhere under dt_elite; a missing or invalid view means not an
        /// elite.
        /// </summary>
        private static bool IsStoneElite(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool("dt_elite", false);
        }

        private static bool IsDungeonElite(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(EliteKey, false);
        }

        public static void Apply(Harmony h)
        {
            ConfigFile cfg = BrareViaPlugin.Instance.Config;
            Bosses = cfg.Bind("Bosses", "Bosses",
                "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader",
                EternalLocalization.ConfigText("The world bosses that drop the extra loot (creature prefab names, separated by commas). Empty = none."));
            Loot = cfg.Bind("Bosses", "Loot",
                "Thunderstone:3-6@70, Coins:200-500",
                EternalLocalization.ConfigText("Dropped by those bosses, every entry, on top of their own loot: item prefab:amount or prefab:min-max, separated by commas, with an optional @chance after it (e.g. Thunderstone:3-6@70, Coins:200-500: Thunderstone about 7 times in 10, 3 to 6 at a time; no @ = always). Empty = none."));
            // Stored text exactly matching one of these strings is rewritten to the current
            // default; any other text is kept.
            if (Loot.Value == "Thunderstone:3-6") Loot.Value = "Thunderstone:3-6@70, Coins:200-500";   // earlier default (always, no Coins): lower the rate + add coins, once
            if (Loot.Value == "Thunderstone:3-6, Coins:200-500") Loot.Value = "Thunderstone:3-6@70, Coins:200-500";
            DungeonEliteLoot = cfg.Bind("Bosses", "DungeonEliteLoot",
                "Thunderstone:1-3@50, Coins:50-150",
                EternalLocalization.ConfigText("Always dropped by the elites (and bosses) an endless dungeon places in its far rooms, every entry, on top of their own loot: item prefab:amount or prefab:min-max, separated by commas. Empty = none."));
            StoneEliteChance = cfg.Bind("Bosses", "StoneEliteChance", 0.35f, new ConfigDescription(
                EternalLocalization.ConfigText("Chance (0-1) that an elite sent by a Corrupted Stone drops StoneEliteLoot (0.35 = about one in three)."),
                new AcceptableValueRange<float>(0f, 1f)));
            StoneEliteLoot = cfg.Bind("Bosses", "StoneEliteLoot",
                "Thunderstone:1-2, Coins:25-75",
                EternalLocalization.ConfigText("What a Corrupted Stone's elite drops when the chance comes up, on top of its own loot: item prefab:amount or prefab:min-max, separated by commas. Empty = none."));
            // These run in order, so a stored 'Thunderstone:1-3' first gains coins here, then gets
            // the @50 rate from the check below.
            if (DungeonEliteLoot.Value == "Thunderstone:1-3") DungeonEliteLoot.Value = "Thunderstone:1-3, Coins:50-150";   // earlier default (no coins): add coins, once
            if (StoneEliteLoot.Value == "Thunderstone:1-2") StoneEliteLoot.Value = "Thunderstone:1-2, Coins:25-75";         // earlier default (no coins): add coins, once
            if (DungeonEliteLoot.Value == "Thunderstone:1-3, Coins:50-150") DungeonEliteLoot.Value = "Thunderstone:1-3@50, Coins:50-150";   // earlier default (always): lower the rate, once
            MethodInfo m = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            // Low priority runs this postfix after higher-priority postfixes on the same method,
            // so it appends to their list.
            if (m != null) h.SafePatch(m, null, new HarmonyMethod(typeof(WorldBossLoot), nameof(DropsPostfix)) { priority = Priority.Low }, null, null);
            else BrareViaPlugin.Log.LogWarning("WorldBossLoot: CharacterDrop.GenerateDropList not found, bosses drop no Thunderstone.");
        }

        // Is this one of the configured world bosses (by prefab name).
        private static bool IsWorldBoss(Component c)
        {
            // The parsed set is rebuilt only when the Bosses string changes. Names are trimmed,
            // empty ones dropped, and matching ignores case.
            if (_bossSrc != Bosses.Value)
            {
                _bossSrc = Bosses.Value;
                _bosses = new HashSet<string>((Bosses.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            }
            return _bosses.Count > 0 && _bosses.Contains(Utils.GetPrefabName(c.gameObject));
        }

        private static void DropsPostfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__instance == null || __result == null || ZNetScene.instance == null) return;
                string cfg;
                // Inside a loot site the boss list and stone roll are never consulted, so an
                // unmarked creature there gets nothing. A stone elite's single roll decides the
                // whole list before any per-entry chance.
                if (EndlessPortal.IsLootSite(__instance.transform.position)) cfg = IsDungeonElite(__instance) ? DungeonEliteLoot.Value : null;
                else if (IsStoneElite(__instance)) cfg = UnityEngine.Random.value < StoneEliteChance.Value ? StoneEliteLoot.Value : null;
                else cfg = IsWorldBoss(__instance) ? Loot.Value : null;
                if (string.IsNullOrWhiteSpace(cfg)) return;
                foreach (string part in cfg.Split(','))
                {
                    // 'Thunderstone:3-6@70' gives chance 70, min 3 and max 6. An entry with no
                    // colon always drops one, and empty names, as from a trailing comma, are
                    // skipped.
                    string[] kv = part.Trim().Split(':');
                    if (kv[0].Trim().Length == 0) continue;
                    int min = 1, max = 1; float chance = 100f;
                    if (kv.Length > 1)
                    {
                        string rng = kv[1]; int at = rng.IndexOf('@');
                        // A trailing % is trimmed; a chance that fails to parse becomes 0, and the
                        // entry never drops.
                        if (at >= 0) { float.TryParse(rng.Substring(at + 1).Trim().TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out chance); rng = rng.Substring(0, at); }
                        string[] mm = rng.Split('-');
                        // A failed parse gives 0, which the clamp below lifts to 1 for min and to
                        // min for max.
                        int.TryParse(mm[0].Trim(), out min); max = min;
                        if (mm.Length > 1) int.TryParse(mm[1].Trim(), out max);
                    }
                    if (UnityEngine.Random.value * 100f >= chance) continue;
                    min = UnityEngine.Mathf.Max(1, min); max = UnityEngine.Mathf.Max(min, max);
                    GameObject prefab = ZNetScene.instance.GetPrefab(kv[0].Trim());
                    // Unknown or non-item prefabs are logged and skipped without stopping the
                    // other entries.
                    if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                    {
                        BrareViaPlugin.Log.LogWarning("Boss / elite loot: item '" + kv[0].Trim() + "' not found, skipped."); continue;
                    }
                    // Random.Range with ints excludes the upper bound, hence max + 1: 3-6 yields
                    // 3, 4, 5 or 6.
                    __result.Add(new KeyValuePair<GameObject, int>(prefab, UnityEngine.Random.Range(min, max + 1)));
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("World boss loot: " + e.Message); }
        }
    }
}
