using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Thor as a hidden boss in the boss rooms of cave dungeons.
    ///
    /// After Kall, a boss room may hold him by chance. He is built from one of the game's bosses,
    /// with a higher level and more health, and BossRewards gives his kill what the other bosses
    /// give. His death sets a global key; unless configured otherwise he then no longer appears.
    /// </summary>
    internal static class ThorBoss
    {
        /// <summary>
        /// Roll reads this global key, and DeathPostfix sets it.
        /// </summary>
        internal const string DefeatedKey = "eternal_thor_defeated";

        // Marks the creature that is Thor, so his death can be recognised.
        private const string ZdoMark = "eternal_thor_boss";

        private static ConfigEntry<float> _chance, _health;
        private static ConfigEntry<int> _stars;
        private static ConfigEntry<bool> _again;

        internal static void Init(ConfigFile cfg)
        {
            try
            {
                // The range keeps the chance between 0 and 1, so Roll compares it directly with
                // NextDouble.
                _chance = cfg.Bind("Succession", "ThorBossChance", 0.35f, new ConfigDescription(
                    "After Kall, the chance that a boss room of a cave dungeon holds Thor, in hiding. " +
                    "0 = never.", new AcceptableValueRange<float>(0f, 1f)));
                _health = cfg.Bind("Succession", "ThorBossHealth", 3f, new ConfigDescription(
                    "Thor's health compared with the creature he is built from (the strongest boss the " +
                    "game has).", new AcceptableValueRange<float>(1f, 20f)));
                _stars = cfg.Bind("Succession", "ThorBossStars", 6, new ConfigDescription(
                    "His level (stars): more means more damage.", new AcceptableValueRange<int>(1, 12)));
                _again = cfg.Bind("Succession", "ThorBossAgain", false,
                    "false: once Thor is beaten he no longer waits in the caves. true: he keeps turning " +
                    "up.");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log?.LogWarning("ThorBoss: config binding failed: " + e.Message);
            }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Character), "OnDeath");
                if (m != null) h.SafePatch(m, postfix: new HarmonyMethod(typeof(ThorBoss), nameof(DeathPostfix)));
            }
            catch (Exception e) { BrareViaPlugin.Log?.LogWarning("ThorBoss: patch failed: " + e.Message); }
        }

        internal static bool Defeated()
        {
            try { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(DefeatedKey); }
            catch { return false; }
        }

        // Does a boss room of this dungeon hold Thor this run.
        internal static bool Roll(System.Random rng)
        {
            // If config binding failed, _chance stays null and Thor never appears.
            if (_chance == null || _chance.Value <= 0f || !Succession.Active) return false;
            // A failed ThorBossAgain binding counts as false, so after his defeat he stays away.
            if (Defeated() && (_again == null || !_again.Value)) return false;
            // NextDouble lies in [0, 1): at 1 he always appears, and at 0.35 about one roll in
            // three.
            return rng.NextDouble() < _chance.Value;
        }

        // Turns the spawned boss into Thor: his name, the mark, his level, his health and his rewards.
        internal static void Prepare(GameObject go)
        {
            try
            {
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null) return;
                c.m_name = "Thor, the Thunder-God";
                try
                {
                    ZNetView view = go.GetComponent<ZNetView>();
                    // DeathPostfix recognises him by this mark alone; his name is not checked.
                    if (view != null && view.IsValid()) view.GetZDO().Set(ZdoMark, true);
                }
                catch
                {
                    // Without the mark he still fights; only his defeat goes unrecorded.
                }
                // The fallbacks match the config defaults, in case binding failed.
                int stars = _stars != null ? _stars.Value : 6;
                c.SetLevel(stars);
                // The multiplier applies to the maximum health after SetLevel, e.g. 10000 × 3 =
                // 30000.
                float health = c.GetMaxHealth() * (_health != null ? _health.Value : 3f);
                c.SetMaxHealth(health);
                // Setting current health as well makes him start the fight at full.
                c.SetHealth(health);
                BossRewards.Apply(c);
                BrareViaPlugin.Log?.LogInfo("ThorBoss: Thor waits in a boss room (" + (go != null ? go.name : "?") +
                    ", " + health.ToString("0") + " health, " + stars + " stars).");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log?.LogWarning("ThorBoss: could not prepare him: " + e.Message);
            }
        }

        private static void DeathPostfix(Character __instance)
        {
            try
            {
                if (__instance == null) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Deaths without the mark return here, before any global key is touched.
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(ZdoMark, false)) return;
                // The key is set only once; later kills with ThorBossAgain on leave it as is.
                if (ZoneSystem.instance != null && !Defeated()) ZoneSystem.instance.SetGlobalKey(DefeatedKey);
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Thor, the Thunder-God, falls.", 0, null, false);
            }
            catch
            {
                // A failed announcement must not disturb the game's own death handling.
            }
        }

        // The bosses Thor may be built from, strongest first.
        internal static readonly string[] Bases = { "Fader", "Dragon", "gd_king", "Bonemass", "Eikthyr" };
    }
}
