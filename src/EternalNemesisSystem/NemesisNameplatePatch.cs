using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EternalNemesisSystem
{
    /// <summary>
    /// A Nemesis shows its own name on its name plate and hover text (both read
    /// Character.GetHoverName). With Path of Valheiman renaming creatures its reading is kept,
    /// given the Nemesis suffix, and the saved record follows it.
    /// </summary>
    internal static class NemesisNameplatePatch
    {
        private static readonly Dictionary<int, float> _syncedAt = new Dictionary<int, float>();

        internal static void Apply(Harmony harmony)
        {
            MethodInfo hover = AccessTools.Method(typeof(Character), "GetHoverName");
            if (hover == null || hover.ReturnType != typeof(string))
            {
                NemesisFeature.Logger?.LogWarning("Nemesis: Character.GetHoverName was not found; Nemeses keep their creature names.");
                return;
            }
            // Last, so a renamer that runs before it (Path of Valheiman) is read, not overwritten.
            harmony.Patch(hover, postfix: new HarmonyMethod(typeof(NemesisNameplatePatch), nameof(Postfix)) { priority = Priority.Last });
        }

        private static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                if (NemesisFeature.Manager == null || NemesisFeature.Enabled == null || !NemesisFeature.Enabled.Value) return;
                if (__instance == null || __instance is Player) return;
                string networked = NemesisManager.NetworkName(__instance);
                if (networked == null) return;
                if (NemesisHoverNamePatch.HasPoV && !NemesisHoverNamePatch.IsPlainVanillaName(__instance, __result))
                {
                    // At most every 2 s per creature, as the plate reads this each frame.
                    int id = __instance.GetInstanceID();
                    if (!_syncedAt.TryGetValue(id, out float at) || Time.time - at > 2f)
                    {
                        if (_syncedAt.Count > 500) _syncedAt.Clear();
                        _syncedAt[id] = Time.time;
                        NemesisFeature.Manager.SyncExternalName(__instance, __result);
                    }
                    __result = NemesisManager.WithNemesisSuffix(__result);
                    return;
                }
                // An Arch Nemesis keeps the prefix ArchNemesis.HoverPost put before the creature name.
                __result = __result != null && __result.StartsWith("Arch Nemesis ", StringComparison.Ordinal) ? "Arch Nemesis " + networked : networked;
            }
            catch { }
        }
    }
}
