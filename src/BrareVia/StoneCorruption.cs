using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // StoneCorruption -- what a Corrupted Stone sends (its waves, marked dt_id, and a Nemesis
    // risen from them, marked ed_corrupt) is set apart: it belongs to no biome side and is never
    // made a Nemesis anew. It reads "Corrupted ..." and wears a violet film and a faint glow.
    internal static class StoneCorruption
    {
        private static readonly Color Violet = new Color(0.55f, 0.25f, 0.85f, 1f);
        private static readonly Dictionary<int, bool> _apart = new Dictionary<int, bool>();

        internal static void Apply(Harmony h)
        {
            try
            {
                var hover = AccessTools.Method(typeof(Character), "GetHoverName");
                // HoverPost rewrites a ref string __result, so it is only attached when the method
                // returns a string.
                if (hover != null && hover.ReturnType == typeof(string))
                    HarmonyExtensions.SafePatch(h, hover, null, new HarmonyMethod(typeof(StoneCorruption), nameof(HoverPost)), null, null);
                // Start comes a frame after the stone marks what it made, so the mark is there.
                var start = AccessTools.Method(typeof(Character), "Start");
                if (start != null)
                    HarmonyExtensions.SafePatch(h, start, null, new HarmonyMethod(typeof(StoneCorruption), nameof(StartPost)), null, null);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("StoneCorruption patch failed: " + e.Message); }
        }

        /// <summary>True for a creature a Corrupted Stone sent or raised. Cached per instance once marked.</summary>
        internal static bool IsApart(Character c)
        {
            if (c == null || c is Player) return false;
            int key = c.GetInstanceID();
            if (_apart.TryGetValue(key, out bool v)) return v;
            try
            {
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return false;
                ZDO z = nv.GetZDO();
                v = z.GetString("dt_id", "").Length > 0 || z.GetBool("ed_corrupt", false);
            }
            catch { return false; }
            // Only a mark is cached: an unmarked creature may be marked a moment after it wakes.
            if (v) { if (_apart.Count > 2000) _apart.Clear(); _apart[key] = true; }
            return v;
        }

        private static void HoverPost(Character __instance, ref string __result)
        {
            try
            {
                if (IsApart(__instance) && !__result.StartsWith("Corrupted ", StringComparison.Ordinal)) __result = "Corrupted " + __result;
            }
            catch { }
        }

        private static void StartPost(Character __instance)
        {
            try
            {
                if (!IsApart(__instance)) return;
                foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    // .materials makes this creature's own copies, so other creatures keep their colours.
                    foreach (Material m in r.materials)
                    {
                        if (m == null) continue;
                        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), Violet, 0.35f));
                        if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Violet * 0.15f); m.EnableKeyword("_EMISSION"); }
                    }
                }
            }
            catch { }
        }
    }
}
