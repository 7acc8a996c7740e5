using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Hunger weakens you, and food can last longer. Both are OFF by default.
    //
    //   * Hunger is driven from a Player.Update postfix, gated on the local player, and only writes
    //     local player fields.
    //   * LongFood never changes what you EAT, only how long the food lasts: scaled once per item
    //     at ObjectDB.Awake, touching nothing but ItemDrop.m_itemData.m_shared.m_foodBurnTime.
    //   * Penalty: stamina regen, movement speed, outgoing damage. No stamina costs, no max
    //     reductions, never kills, fully reversible once food is active.
    internal static class Hunger
    {
        private const string S = "Hunger";

        internal static ConfigEntry<bool> LongFood;
        internal static ConfigEntry<bool> HungerOn;
        internal static ConfigEntry<float> FoodMultiplier;
        internal static ConfigEntry<float> HungerMinutes;
        internal static ConfigEntry<float> MaxPenalty;

        // ---- state (client-side, local player only, no sync) ---------------------------------------
        internal static float Level;     // 0 = well fed, 1 = starving
        /// <summary>
        /// Unpenalised base stats, captured once; Put always scales from these, so penalties never
        /// compound.
        /// </summary>
        private static float _regen, _walk, _run;
        private static bool _saved;
        /// <summary>
        /// Set while hunger runs, so turning it off restores the base stats once instead of every
        /// frame.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Highest stage already announced; a message shows only when the stage rises.
        /// </summary>
        private static int _msgStage;

        internal static void Init(ConfigFile cfg)
        {
            LongFood = cfg.Bind(S, "LongFood", false, EternalLocalization.ConfigText("Food lasts FoodMultiplier times as long (the tooltip shows the new time)."));
            FoodMultiplier = cfg.Bind(S, "FoodMultiplier", 6f, new ConfigDescription(EternalLocalization.ConfigText("How many times longer food lasts (6 turns 20 minutes into 2 hours)."),
                new AcceptableValueRange<float>(1f, 48f)));
            HungerOn = cfg.Bind(S, S, false, EternalLocalization.ConfigText("With no food active you grow hungry and weaker: slower stamina regeneration, slower movement, less damage."));
            HungerMinutes = cfg.Bind(S, "MinutesToStarving", 20f, new ConfigDescription(EternalLocalization.ConfigText("Minutes without any food until the hunger is at its worst."),
                new AcceptableValueRange<float>(1f, 600f)));
            MaxPenalty = cfg.Bind(S, "MaxPenalty", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("How much weaker at the worst (0.5 = half stamina regeneration, 10% slower, 15% less damage)."),
                new AcceptableValueRange<float>(0f, 0.9f)));
        }

        // Client only. Two postfixes: one drives the hunger meter, one scales food at catalog build
        // (guarded so each item is scaled once).
        internal static void Apply(Harmony h)
        {
            try
            {
                System.Reflection.MethodInfo upd = AccessTools.Method(typeof(Player), "Update");
                if (upd != null) h.Patch(upd, postfix: new HarmonyMethod(typeof(Hunger), nameof(UpdatePostfix)));
                System.Reflection.MethodInfo create = AccessTools.Method(typeof(ObjectDB), "Awake");
                if (create != null) h.Patch(create, postfix: new HarmonyMethod(typeof(Hunger), nameof(ObjectDbPostfix)));
            }
            catch (System.Exception e) { BrareViaPlugin.Log.LogWarning($"Hunger: {e.Message}"); }
        }

        // Damage factor the meter would apply right now (1.0 when hunger is off or fed).
        internal static float DamageFactor() => HungerOn == null || !HungerOn.Value ? 1f : 1f - MaxPenalty.Value * 0.3f * Level;

        // A shared SharedData is scaled at most once.
        private static readonly HashSet<ItemDrop.ItemData.SharedData> Scaled = new HashSet<ItemDrop.ItemData.SharedData>();

        private static void ObjectDbPostfix(ObjectDB __instance)
        {
            try
            {
                if (!LongFood.Value || __instance == null || __instance.m_items == null) return;
                foreach (var go in __instance.m_items)
                {
                    ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData s = d != null ? d.m_itemData.m_shared : null;
                    if (s == null || s.m_foodBurnTime <= 0f) continue;
                    // Once per SharedData per process (clones share this reference).
                    if (!Scaled.Add(s)) continue;
                    // The multiplier is read once per item; a later change leaves items already
                    // scaled as they are.
                    s.m_foodBurnTime *= FoodMultiplier.Value;
                }
            }
            catch (System.Exception e) { BrareViaPlugin.Log.LogDebug($"Long food skipped: {e.Message}"); }
        }

        private static void UpdatePostfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // Captured before Put ever writes to these fields.
                if (!_saved)
                {
                    _saved = true;
                    _regen = __instance.m_staminaRegen;
                    _walk = __instance.m_walkSpeed;
                    _run = __instance.m_runSpeed;
                }
                if (HungerOn == null || !HungerOn.Value)
                {
                    Level = 0f; _msgStage = 0;
                    if (_applied) { _applied = false; Put(__instance, 0f); }
                    return;
                }
                _applied = true;
                bool fed = __instance.GetFoods().Count > 0;
                float d = Time.deltaTime;
                // Fed, the meter drops 1/60 per second (full to empty in a minute); unfed with 20
                // minutes set, it rises 1/1200 per second.
                Level = Mathf.Clamp01(fed ? Level - d / 60f : Level + d / (HungerMinutes.Value * 60f));
                Put(__instance, Level);
                // Thresholds 0.05, 0.33 and 0.66 split the meter into stages 0 to 3.
                int stage = Level > 0.66f ? 3 : Level > 0.33f ? 2 : Level > 0.05f ? 1 : 0;
                if (stage > _msgStage) __instance.Message(MessageHud.MessageType.Center, stage == 3 ? "You are starving. You feel very weak." : stage == 2 ? "You are hungry. You feel weaker." : "You are getting peckish.");
                // Lowered silently when the meter falls, so crossing a threshold again repeats its
                // message.
                _msgStage = stage;
            }
            catch { }
        }

        private static void Put(Player p, float level)
        {
            // MaxPenalty 0.5 at Level 1: regen ×0.5, walk and run ×0.9; DamageFactor then gives
            // 0.85.
            float k = MaxPenalty.Value * level;
            // MaxPenalty is capped at 0.9, so regen keeps at least 10% and speed at least 82%.
            p.m_staminaRegen = _regen * (1f - k);
            p.m_walkSpeed = _walk * (1f - k * 0.2f);
            p.m_runSpeed = _run * (1f - k * 0.2f);
        }
    }
}
