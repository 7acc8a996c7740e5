/*
 * Rolls a random set of the four built-in modifiers onto an elite creature and replays them when
 * that creature is loaded again. ApplyElite rolls the built-in set unless ModCompat defers it,
 * then may add a PovMods rarity tier, and builds a summary. RollBuiltIn writes the chosen names,
 * comma-joined, into the creature's network record under Key, and AwakePostfix reads them back.
 * Apply marks which effects run only on the first roll and which run on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class EliteMods
    {
        private const string Key = "ed_mods";

        public static bool ApplyElite(Character ch, float power, out string summary, int count = -1)
        {
            var builtIn = ModCompat.DeferBuiltIn ? new List<string>() : RollBuiltIn(ch, count);
            string povTier = null;
            bool pov = BrareViaPlugin.PovModifiers.Value && PovMods.TryApply(ch, power, out povTier);
            // Example: a roll of Swift and Warded gives "Swift+Warded", and a successful PoV roll
            // appends "; PoV rarity " plus its tier.
            summary = (builtIn.Count > 0 ? string.Join("+", builtIn) : (ModCompat.DeferBuiltIn ? "deferred to other mods" : "no built-in mods")) + (pov ? "; PoV rarity " + povTier : "");
            // The result reports only whether the PoV modifier took hold; built-in mods do not
            // change it.
            return pov;
        }

        private static List<string> RollBuiltIn(Character ch, int wanted = -1)
        {
            // A negative wanted falls back to the configured count, and the result is clamped to
            // 0..4, so a setting of 7 yields 4.
            int count = Mathf.Clamp(wanted >= 0 ? wanted : BrareViaPlugin.EliteModifierCount.Value, 0, All.Length);
            // Shuffling by a random key and taking the first count means no modifier is picked
            // twice.
            var chosen = All.OrderBy(_ => UnityEngine.Random.value).Take(count).ToList();
            if (!chosen.Any()) { return chosen; }
            var zdo = ch.GetComponent<ZNetView>();
            if (zdo != null && zdo.IsValid())
            {
                // The list is stored before any effect runs so a later load can replay it; with no
                // valid network view nothing is stored and no replay happens.
                zdo.GetZDO().Set(Key, string.Join(",", chosen));
            }
            foreach (string id in chosen)
            {
                Apply(ch, id, true);
            }
            return chosen;
        }

        public static void AwakePostfix(Character __instance)
        {
            try
            {
                if (__instance == null) { return; }
                var zdo = __instance.GetComponent<ZNetView>();
                if (zdo == null || !zdo.IsValid()) { return; }
                // Replay happens only at a loot site or for a record flagged "dt_elite"; other
                // characters are skipped even if they carry a stored list.
                if (!EndlessPortal.IsLootSite(__instance.transform.position) && !zdo.GetZDO().GetBool("dt_elite", false)) { return; }
                string list = zdo.GetZDO().GetString(Key, "");
                if (string.IsNullOrEmpty(list)) { return; }
                foreach (string id in list.Split(','))
                {
                    Apply(__instance, id, false);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Elite modifier reapply failed: " + e.Message);
            }
        }

        private static readonly string[] All = { "Juggernaut", "Swift", "Hardened", "Warded" };

        private static void Apply(Character ch, string id, bool firstTime)
        {
            switch (id)
            {
                case "Juggernaut":
                    if (firstTime)
                    {
                        // Raises max health by 60% and heals to full, for example 200 to 320. On
                        // replay this is skipped, so the multiplier is not applied again.
                        ch.SetMaxHealth(ch.GetMaxHealth() * 1.6f);
                        ch.SetHealth(ch.GetMaxHealth());
                    }
                    break;
                case "Swift":
                    // Unlike Juggernaut, the 25% speed boost is applied on replays too, for
                    // example 4 to 5.
                    ch.m_speed *= 1.25f;
                    ch.m_walkSpeed *= 1.25f;
                    ch.m_runSpeed *= 1.25f;
                    break;
                case "Hardened":
                  {
                      // The modifiers are read into a local, changed, and then written back to the
                      // character.
                      var m = ch.m_damageModifiers;
                      m.m_pierce = m.m_slash = m.m_blunt = HitData.DamageModifier.Resistant;
                      ch.m_damageModifiers = m;
                      break;
                  }
                case "Warded":
                  {
                      var m = ch.m_damageModifiers;
                      m.m_fire = m.m_frost = m.m_lightning = m.m_poison = m.m_spirit = HitData.DamageModifier.Resistant;
                      ch.m_damageModifiers = m;
                      break;
                  }
            }
        }
    }
}
