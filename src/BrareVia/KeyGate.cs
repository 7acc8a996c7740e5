using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Gear of a biome is held back until the boss before it has fallen. The client answers
    /// "is this allowed"; the verdicts are cached for a second and per context.
    /// </summary>
    internal static class KeyGate
    {
        // material prefab -> index of its biome in the progression
        private static Dictionary<string, int> _raw;
        private static string _rawFor;     // the BiomeKeys text whose progression _raw was built from

        // the client-side verdict, cached briefly
        private static readonly Dictionary<string, (bool ok, string why)> _answers =
            new Dictionary<string, (bool, string)>();

        private static float _answersUntil;
        private static long _answersFor = long.MinValue;    // the context the cached verdicts were got under

        internal static int Tier(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return -1;
            GameObject it = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            int set = it != null ? CorruptedLoot.TierOf(it) : -1;
            if (set >= 0) return set;               // a set names its own biome
            // Built on first use and rebuilt whenever the BiomeKeys text, which alone gives the
            // progression's order, changes, so the biome indices follow the progression in use.
            string keys = BrareViaPlugin.LootGateKeys.Value;
            if (_raw == null || keys != _rawFor)
            {
                _raw = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _rawFor = keys;
                List<Heightmap.Biome> progression = LootGate.Progression(out _);
                foreach (var (biome, items) in CorruptedLoot.MaterialBiomes)
                {
                    int idx = progression.FindIndex(x =>
                        x.ToString().Equals(biome, StringComparison.OrdinalIgnoreCase));
                    if (idx < 0) continue;          // that biome's tier doesn't exist in this world
                    foreach (var prefabName in items)
                        _raw[prefabName] = idx;
                }
            }
            return _raw.TryGetValue(prefab, out int t) ? t : -1;
        }

        /// <summary>What this viewer may take on sight, answered once per second per context.</summary>
        internal static bool Allowed(string prefab, out string why)
        {
            why = null;
            if (Vault.KeyLimit == null || !Vault.KeyLimit.Value || string.IsNullOrEmpty(prefab)) return true;
            long context = BiomeLock.Context;
            // The cache is dropped after one second of unscaled time, so pausing does not stretch
            // it, or at once when BiomeLock.Context changes. A verdict never outlives the context
            // it was got under.
            if (Time.unscaledTime > _answersUntil || context != _answersFor)
            {
                _answers.Clear();
                _answersUntil = Time.unscaledTime + 1f;
                _answersFor = context;
            }
            if (_answers.TryGetValue(prefab, out var cached))
            {
                why = cached.why;
                return cached.ok;
            }
            string w = null;
            // Check runs inside BiomeLock.Personal. w is set by the lambda, so it is read only
            // after that call returns.
            bool ok = BiomeLock.Personal(() => Check(prefab, out w));
            _answers[prefab] = (ok, w);
            why = w;
            return ok;
        }

        private static bool Check(string prefab, out string why)
        {
            why = null;
            if (Vault.KeyLimit == null || !Vault.KeyLimit.Value) return true;
            int biomeIdx = Tier(prefab);
            if (biomeIdx < 0) return true;              // nothing gates that item

            List<Heightmap.Biome> progression = LootGate.Progression(out int reached);
            int ahead = Mathf.Max(0, Vault.KeyBiomesAhead.Value);
            // Example: reached 2 and ahead 1 give open 3. Biome indices 0 to 3 pass, and index 4
            // is refused.
            int open = reached + ahead;                 // gear up to this biome needs nothing
            if (biomeIdx <= open) return true;

            // With index 4 and ahead 1, the key at index 2 is named. The clamp keeps a small index
            // or an empty ahead inside the progression.
            string boss = StoneSense.BossName(LootGate.KeyAt(Mathf.Clamp(biomeIdx - 1 - ahead, 0, progression.Count - 1)));   // the stone that keeps this biome shut
            // An index past the end of the progression reads "later".
            string biome = biomeIdx < progression.Count ? progression[biomeIdx].ToString() : "later";
            why = "Not yet " + (BiomeLock.On ? "for you" : "in this world") + ": " + biome
                + " items unlock when " + (string.IsNullOrEmpty(boss) ? "more bosses have" : boss + " has")
                + " fallen.";
            return false;
        }

        /// <summary>True while the viewer may hold this item.</summary>
        internal static bool Allowed(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // An item with no drop prefab is always allowed.
            return prefab == null || Allowed(prefab, out _);
        }
    }
}
