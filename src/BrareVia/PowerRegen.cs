using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Health, stamina and eitr regenerate faster the more Power you carry. Postfixes on SEMan's
    /// ModifyXRegen methods, local player only, at last priority.
    /// </summary>
    internal static class PowerRegen
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> HealthPerPower;
        internal static ConfigEntry<float> StaminaPerPower;
        internal static ConfigEntry<float> EitrPerPower;

        public static void Apply(Harmony h)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            Enabled = cfg.Bind("PowerRegen", "Enabled", true, EternalLocalization.ConfigText("Health, stamina and eitr regenerate faster the more power you have (your gear, skill and level)."));
            HealthPerPower = cfg.Bind("PowerRegen", "HealthPerPower", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Health regen: +this share per 1 power (0.5 = +50% at power 1, +75% at 1.5)."), new AcceptableValueRange<float>(0f, 5f)));
            StaminaPerPower = cfg.Bind("PowerRegen", "StaminaPerPower", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Stamina regen: +this share per 1 power."), new AcceptableValueRange<float>(0f, 5f)));
            EitrPerPower = cfg.Bind("PowerRegen", "EitrPerPower", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Eitr regen: +this share per 1 power (0 = as in the game)."), new AcceptableValueRange<float>(0f, 5f)));
            // eitr DEFAULT CHANGE (one-shot): an older default was 0. 0.5 applies once, and only
            // while the flag is still unset -- after the flag, 0 is a deliberate player choice and stays.
            ConfigEntry<bool> eitrSet = StateFlags.Get(cfg, "PowerRegen", "EitrDefaultSet", "Set once 3.29.90's eitr default (0) was changed to 0.5. Leave as it is.");
            // One-shot: once the flag is set, a 0 chosen by the player is kept.
            if (!eitrSet.Value)
            {
                // Only an exact 0 is raised; any other value stays.
                if (EitrPerPower.Value == 0f) EitrPerPower.Value = 0.5f;
                eitrSet.Value = true;
            }

            // Probe the SEMan methods and skip cleanly when one is missing.
            int found = 0;
            found += Hook(h, "ModifyHealthRegen", nameof(HealthPostfix));
            found += Hook(h, "ModifyStaminaRegen", nameof(StaminaPostfix));
            found += Hook(h, "ModifyEitrRegen", nameof(EitrPostfix));
            MethodInfo topUp = AccessTools.Method(typeof(Player), "Update") ?? AccessTools.Method(typeof(Character), "Update");
            if (topUp != null) h.SafePatch(topUp, postfix: new HarmonyMethod(typeof(PowerRegen), nameof(HealthTopUpPostfix)));
            BrareViaPlugin.Log.LogInfo($"PowerRegen: {found} of 3 regen hooks found (health, stamina, eitr).");
        }

        private static int Hook(Harmony h, string name, string postfix)
        {
            MethodInfo m = AccessTools.Method(typeof(SEMan), name);
            // The postfixes take ref float __0, so only methods whose first parameter is by
            // reference are patched; others count as not found.
            if (m == null || m.GetParameters().Length < 1 || !m.GetParameters()[0].ParameterType.IsByRef) return 0;
            // Last priority: runs after other postfixes on the same method and scales whatever
            // they left.
            h.SafePatch(m, postfix: new HarmonyMethod(typeof(PowerRegen), postfix) { priority = Priority.Last });
            return 1;
        }

        // --- per-tick multipliers (own character only, shared by the three postfixes) --------
        internal static float Factor(ConfigEntry<float> perPower)
        {
            // Neutral 1 when disabled or when the per-power share is 0.
            if (Enabled == null || !Enabled.Value || perPower == null || perPower.Value <= 0f) return 1f;
            float power;
            // A failure while reading power also falls back to 1.
            try { power = Difficulty.PowerOf(Player.m_localPlayer); } catch { return 1f; }
            // Power is clamped to 0..1.5: a share of 0.5 gives 1.5 at power 1 and at most 1.75,
            // however high the power.
            return 1f + Mathf.Max(0f, perPower.Value) * Mathf.Clamp(power, 0f, 1.5f);
        }

        // Own character only: compare with the local player's SEMan; when that is null, fall back
        // to the SEMan's private m_character field.
        private static bool Mine(SEMan seman)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            SEMan own = p.GetSEMan();
            // The local player's own SEMan decides; the private field is read only when GetSEMan
            // returns null.
            if (own != null) return own == seman;
            return Fast.Field<Character>(seman, "m_character") == p;
        }

        // Health regen: per-power factor times branch perks and node effects.
        private static void HealthPostfix(SEMan __instance, ref float __0)
        {
            // The three factors multiply: 1.5 × 1.2 × 1.0 turns 10 regen into 18. A throw leaves
            // the game's value unchanged.
            try { if (Mine(__instance)) __0 *= Factor(HealthPerPower) * (1f + BranchPerks.Total(PerkStat.HealthRegen)) * NodeEffects.HealthRegenFactor(Player.m_localPlayer); } catch { }
        }

        // Tops the local player's health up toward max by at most 2 per second.
        private static void HealthTopUpPostfix(Character __instance)
        {
            try
            {
                var p = __instance as Player;
                if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
                float cap = p.GetMaxHealth();
                float cur = p.GetHealth();
                float missing = cap - cur;
                // Less than 0.5 missing counts as full.
                if (missing < 0.5f) return;
                // At most 2 health per second and never past max: at 60 fps about 0.033 per frame.
                float give = Mathf.Min(missing, 2f * Time.deltaTime);
                if (give > 0.01f) p.SetHealth(Mathf.Min(cur + give, cap));
            }
            catch { }
        }

        private static void StaminaPostfix(SEMan __instance, ref float __0)
        {
            try { if (Mine(__instance)) __0 *= Factor(StaminaPerPower) * (1f + BranchPerks.Total(PerkStat.StaminaRegen)) * NodeEffects.StaminaRegenFactor(Player.m_localPlayer); } catch { }
        }

        // Eitr: scaled, then raised to the node floor; paused eitr regen is zero.
        private static void EitrPostfix(SEMan __instance, ref float __0)
        {
            // The floor applies after scaling, so it wins over a lower scaled rate; the pause
            // check runs last and overrides both.
            try { if (Mine(__instance)) __0 = Mathf.Max(__0 * Factor(EitrPerPower) * NodeEffects.EitrRegenFactor(Player.m_localPlayer), NodeEffects.EitrFloor(Player.m_localPlayer)); if (NodeEffects.EitrPaused()) __0 = 0f; } catch { }
        }
    }
}
