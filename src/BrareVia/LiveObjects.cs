/*
 * Keeps three sets of live fireplaces, smelters and dungeon generators so callers need not scan
 * the scene. A postfix on ZNetView.Awake, installed by Apply, adds each object as its network view
 * wakes, and Seed sweeps the scene once for objects that woke before the patch. Readers go through
 * Alive, which seeds on first use and drops destroyed entries before handing back the set. Parts
 * separately caches each owner's child particle systems and lights, inactive ones included.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    /// <summary>LiveObjects - incremental sets replace FindObjectsByType scans. The sets track fires,
    /// smelters and dungeon generators as their network views wake.</summary>
    internal static class LiveObjects
    {
        internal static readonly HashSet<Fireplace> Fires = new HashSet<Fireplace>();
        internal static readonly HashSet<Smelter> Smelters = new HashSet<Smelter>();
        internal static readonly HashSet<DungeonGenerator> Dungeons = new HashSet<DungeonGenerator>();
        /// <summary>
        /// Makes Seed run its scene sweep at most once; objects that appear after it are added only
        /// by the postfix.
        /// </summary>
        private static bool _seeded;

        public static void Apply(Harmony h)
        {
            var awake = global::HarmonyLib.AccessTools.Method(typeof(ZNetView), "Awake");
            if (awake != null)
                h.SafePatch(awake, null, new global::HarmonyLib.HarmonyMethod(typeof(LiveObjects), nameof(AwakePostfix)));
            else BrareViaPlugin.Log.LogWarning("LiveObjects: ZNetView.Awake not found; the optimizer and dungeon respawn look through the scene instead.");
        }

        /// <summary>
        /// Runs after every ZNetView wakes; an object carrying several of these components lands in
        /// each matching set. Exceptions are swallowed so a failure here cannot break the game's
        /// own Awake.
        /// </summary>
        private static void AwakePostfix(ZNetView __instance)
        {
            try
            {
                if (__instance == null) return;
                var fp = __instance.GetComponent<Fireplace>(); if (fp != null) Fires.Add(fp);
                var sm = __instance.GetComponent<Smelter>(); if (sm != null) Smelters.Add(sm);
                var dg = __instance.GetComponent<DungeonGenerator>(); if (dg != null) Dungeons.Add(dg);
            }
            catch { }
        }

        /// <summary>Objects that existed before the first postfix are swept once.</summary>
        internal static void Seed()
        {
            // The flag is set before the sweep, so a throw partway through is not retried on the
            // next call.
            if (_seeded) return; _seeded = true;
            try
            {
                foreach (var fp in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)) Fires.Add(fp);
                foreach (var sm in Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None)) Smelters.Add(sm);
                foreach (var dg in Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None)) Dungeons.Add(dg);
            }
            catch { }
        }

        /// <summary>Alive members only; prunes destroyed ones in place.</summary>
        internal static IEnumerable<T> Alive<T>(HashSet<T> set) where T : Component
        {
            Seed();
            // Unity's overloaded == reports destroyed components as null, so this drops them; the
            // caller gets the same HashSet back, not a copy.
            set.RemoveWhere(x => x == null);
            return set;
        }

        // GetComponentsInChildren result cache per effect owner; destroyed owners are pruned
        // once the cache grows large.
        private static readonly Dictionary<Component, (ParticleSystem[] ps, Light[] ls)> _parts =
            new Dictionary<Component, (ParticleSystem[], Light[])>();

        internal static (ParticleSystem[] ps, Light[] ls) Parts(Component owner)
        {
            // A hit never queries again, so children added to the owner after its first lookup are
            // not picked up.
            if (_parts.TryGetValue(owner, out var hit)) return hit;
            hit = (owner.GetComponentsInChildren<ParticleSystem>(true),
                   owner.GetComponentsInChildren<Light>(true));
            _parts[owner] = hit;
            // Pruning happens only on a miss once more than 4000 owners are cached; if that many
            // owners are still alive, each later miss scans every key and removes nothing.
            if (_parts.Count > 4000)    // only destroyed owners leave dead keys behind - clear rarely
            {
                var dead = new List<Component>();
                foreach (var k in _parts.Keys) if (k == null) dead.Add(k);
                foreach (var k in dead) _parts.Remove(k);
            }
            return hit;
        }
    }
}
