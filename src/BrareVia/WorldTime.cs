using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The length of the game day. It sets EnvMan.m_dayLengthSec once EnvMan wakes (a postfix on
    // EnvMan.Awake) and again whenever one of the settings changes.
    internal static class WorldTime
    {
        private const string S = "WorldTime";
        internal static ConfigEntry<bool> LongDays;
        internal static ConfigEntry<float> DayHours;
        // The game's own day length, remembered once and restored when the dial is set back.
        private static long _vanilla = 1800L;
        private static bool _vanillaKnown;   // _vanilla holds the game's own length, not a guess

        internal static void Init(ConfigFile cfg)
        {
            LongDays = cfg.Bind(S, "LongDays", false, EternalLocalization.ConfigText("A game day lasts DayLengthHours instead of the game's 30 minutes. Off = the game's own day length."));
            DayHours = cfg.Bind(S, "DayLengthHours", 8f, new ConfigDescription(EternalLocalization.ConfigText("Real hours in one game day when LongDays is on (24 = real time, 8 = an eight hour day)."), new AcceptableValueRange<float>(0.5f, 48f)));
            LongDays.SettingChanged += (s, e) => Set();
            DayHours.SettingChanged += (s, e) => Set();
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                var awake = AccessTools.Method(typeof(EnvMan), "Awake");
                if (awake != null) h.Patch(awake, postfix: new HarmonyMethod(typeof(WorldTime), nameof(AwakePostfix)));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("WorldTime: " + e.Message); }
        }

        private static void AwakePostfix(EnvMan __instance)
        {
            try
            {
                // The game's length is captured once, so values this class writes are never taken
                // for the game's own later.
                if (!_vanillaKnown) { _vanilla = __instance.m_dayLengthSec; _vanillaKnown = true; }
                Set();
            }
            catch { }
        }

        internal static void Set()
        {
            try
            {
                EnvMan em = EnvMan.instance;
                if (em == null) return;
                // Covers a settings change that arrives before the Awake postfix has run.
                if (!_vanillaKnown) { _vanilla = em.m_dayLengthSec; _vanillaKnown = true; }
                // Hours become seconds, so 8 hours gives 28800. With LongDays off, the remembered
                // game length is restored.
                em.m_dayLengthSec = LongDays.Value ? (long)(DayHours.Value * 3600f) : _vanilla;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Day length skipped: " + e.Message); }
        }
    }
}
