/*
 * Makes creatures with stars drop ordinary amounts by patching CharacterDrop.GenerateDropList. The
 * prefix lowers the creature's m_level to 1 for the duration of the call, and the finalizer puts
 * the saved level back, with both passed through __state.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class NormalDrops
    {
        /// <summary>
        /// The FieldRef gives direct read and write access to the private m_level field.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, int> Level =
            AccessTools.FieldRefAccess<Character, int>("m_level");
        internal static ConfigEntry<bool> Enabled;
        public static void Apply(Harmony h)
        {
            Enabled = BrareViaPlugin.Instance.Config.Bind("Loot", "NormalAmounts", true,
                "On: every creature drops the amounts an ordinary one of its kind does, whatever its stars (the items stay the same). " +
                "Off: the game's usual star multiplier.");
            var m = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            if (m == null) { BrareViaPlugin.Log.LogWarning("NormalDrops: CharacterDrop.GenerateDropList not found."); return; }
            // Priority 800 runs this prefix ahead of lower-priority prefixes. A finalizer runs
            // even when the original throws, so the level is put back in that case too.
            h.SafePatch(m,
                prefix: new HarmonyMethod(typeof(NormalDrops), "Prefix") { priority = 800 },
                finalizer: new HarmonyMethod(typeof(NormalDrops), "Finalizer"));
        }
        static void Prefix(CharacterDrop __instance, out ValueTuple<Character, int> __state)
        {
            __state = default(ValueTuple<Character, int>);
            try
            {
                if (!Enabled.Value) return;
                var ch = Fast.Field<Character>(__instance, "m_character") ?? __instance.GetComponent<Character>();
                if (ch == null) return;
                var lvl = Level(ch);
                // Level 1 has no stars, so only higher levels are changed. Example: a two-star
                // creature at level 3 is saved as (ch, 3) and generates its drops as level 1.
                if (lvl <= 1) return;
                __state = new ValueTuple<Character, int>(ch, lvl);
                Level(ch) = 1;
            }
            catch { __state = default(ValueTuple<Character, int>); }
        }
        static Exception Finalizer(Exception __exception, ValueTuple<Character, int> __state)
        {
            try { if (__state.Item1 != null) Level(__state.Item1) = __state.Item2; } catch { }
            // Returning the incoming exception passes any error from the original on unchanged.
            return __exception;
        }
    }

}
