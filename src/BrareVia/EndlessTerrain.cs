using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Stop TerrainModifiers from changing the ground at dungeon sites; everywhere else
    /// they run as usual.
    /// </summary>
    internal static class EndlessTerrain
    {
        public static void Apply(Harmony h)
        {
            var tm = AccessTools.TypeByName("TerrainModifier");
            if (tm == null)
            {
                BrareViaPlugin.Log.LogWarning("TerrainModifier not found: dungeon entrances may raise the land.");
                return;
            }
            // Patch every instance method a TerrainModifier may apply its change from.
            var names = new[] { "Awake", "OnEnable", "Start" };
            int patched = 0;
            foreach (var name in names)
            {
                var m = AccessTools.Method(tm, name);
                // Static methods are skipped because Skip needs __instance to read the position.
                if (m == null || m.IsStatic) continue;
                h.SafePatch(m, new HarmonyMethod(typeof(EndlessTerrain).GetMethod(nameof(Skip), BindingFlags.Static | BindingFlags.NonPublic)));
                patched++;
            }
            BrareViaPlugin.Log.LogInfo($"Terrain guard: {patched} TerrainModifier method(s) patched.");
        }
        /// <summary>
        /// Harmony prefix rule: true runs the original method and false skips it. A null instance
        /// runs it as usual.
        /// </summary>
        static bool Skip(UnityEngine.Component __instance)
        {
            // On any error the modifier runs as usual rather than being blocked.
            try { return __instance == null || !EndlessPortal.IsSite(__instance.transform.position); }
            catch { return true; }
        }
    }
}
