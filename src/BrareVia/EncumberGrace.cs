using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Player.IsEncumbered returns false for a short window after this character first reaches the world,
    // while carry bonuses are still loading. Inventory weight itself is not touched.
    internal static class EncumberGrace
    {
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Seconds;

        // the player the window was started for, and when
        private static Player _seen;
        private static float _since;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Difficulty", "SpawnGraceEnabled", true,
                EternalLocalization.ConfigText("Ignore the overweight check for a few seconds after entering the world, while carry bonuses are still loading."));
            Seconds = cfg.Bind("Difficulty", "SpawnGraceSeconds", 20f,
                new ConfigDescription(EternalLocalization.ConfigText("How long after entering the world the overweight check is ignored."),
                    new AcceptableValueRange<float>(0f, 120f)));
        }

        internal static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(Player), "IsEncumbered");
            if (m == null) { BrareViaPlugin.Log.LogWarning("EncumberGrace: Player.IsEncumbered not found; no spawn grace."); return; }
            // Priority.Last runs this after other IsEncumbered postfixes, so its false is the one
            // that stands.
            h.SafePatch(m, null, new HarmonyMethod(typeof(EncumberGrace), nameof(Postfix)) { priority = Priority.Last }, null, null);
            BrareViaPlugin.Log.LogInfo("EncumberGrace: overweight spawn grace registered.");
        }

        // only ever force FALSE, and only for the local player
        private static void Postfix(Player __instance, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // The window restarts whenever the local Player object changes. It is timed from
                // the first IsEncumbered call on that object: with 20 seconds and a first call at
                // t=100, the result is false until t=120.
                if (_seen != __instance) { _seen = __instance; _since = Time.unscaledTime; }
                // The start time is taken before the Enabled check, so switching the option on
                // mid-session does not open a new window.
                if (!__result || Enabled == null || !Enabled.Value) return;
                if (Time.unscaledTime - _since < Seconds.Value) __result = false;
            }
            catch { }
        }
    }
}
