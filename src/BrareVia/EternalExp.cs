using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Grants Eternal Skill Tree experience when the local player kills a creature. Amount scales with the
    /// victim's max health and level (so a strong creature is worth many weak ones) and the world experience factor.
    /// </summary>
    internal static class EternalExp
    {
        internal static void Apply(Harmony h)
        {
            var onDeath = AccessTools.Method(typeof(Character), "OnDeath");
            if (onDeath == null || LastHit == null)
            {
                BrareViaPlugin.Log.LogWarning("EternalExp: Character.OnDeath or m_lastHit not found; kills give no Eternal experience.");
                return;
            }
            h.Patch(onDeath, prefix: new HarmonyMethod(typeof(EternalExp), nameof(DeathPrefix)));
        }

        private static void DeathPrefix(Character __instance)
        {
            try
            {
                if (!EternalSkillTree.Active || __instance == null || __instance is Player || __instance.IsTamed()) return;
                // A nemesis that recently escaped grants no experience.
                if (EternalNemesisSystem.NemesisFeature.Manager != null &&
                    EternalNemesisSystem.NemesisFeature.Manager.WasRecentlyEscaped(__instance)) return;
                var local = Player.m_localPlayer;
                if (local == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return; // only the owner of the victim counts
                // Read in a prefix, before OnDeath's own body runs.
                var hit = LastHit.GetValue(__instance) as HitData;
                if (hit == null || hit.GetAttacker() != local) return; // killing blow belongs to the local player

                // Falls back to 1 experience per health point when the setting is not bound.
                float per = EternalSkillTree.KillExpPerHealth != null ? EternalSkillTree.KillExpPerHealth.Value : 1.0f;
                // Each level above 1 adds 25%; level 0 or 1 adds nothing. Example: 100 max health,
                // 1.0 per health, level 3 gives 100 × 1.0 × 1.5 = 150 before the world factor.
                float power = __instance.GetMaxHealth() * per * (1f + 0.25f * Mathf.Max(0, __instance.GetLevel() - 1));
                power *= EternalSkillTree.WorldExpFactor();
                EternalSkillTree.AddExp(local, power);
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed so a failed reward never propagates out of the
                // patched OnDeath.
                BrareViaPlugin.Log.LogDebug("EternalExp: " + e.Message);
            }
        }

        private static readonly System.Reflection.FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
    }
}
