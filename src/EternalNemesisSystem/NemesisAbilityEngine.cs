/*
 * Decides whether a record's signature ability may fire now, and with what damage and reach, then
 * marks a use. TryChoose only reads the distance, the health fraction and the last-use ticks, and
 * changes nothing. The cool-down starts only when CommitExecution is called. An empty ability
 * name, or an unknown one, is treated as RelentlessPursuit.
 */
using System;
using UnityEngine;

namespace EternalNemesisSystem
{
    /// <summary>
    /// When a Nemesis uses its signature ability: each has a reach and a cool-down (shorter with
    /// rank), IronResolve waits until it is hurt. The damage grows with level and rank
    /// ([Nemesis - Combat] SignatureAbilityBaseDamage and ...PerLevel).
    /// </summary>
    internal static class NemesisAbilityEngine
    {
        internal struct AbilityDecision
        {
            public string Ability;
            public float Damage;
            public float Reach;
        }

        /// <summary>
        /// nowTicks is subtracted from LastSignatureAbilityUtcTicks as TimeSpan ticks, so both must
        /// come from the same clock.
        /// </summary>
        internal static bool TryChoose(NemesisRecord record, float healthFraction, float distance, long nowTicks, out AbilityDecision decision)
        {
            decision = default(AbilityDecision);
            if (record == null) return false;
            string ability = string.IsNullOrEmpty(record.SignatureAbility) ? "RelentlessPursuit" : record.SignatureAbility;
            float cooldown, reach, share;
            bool ready;
            switch (ability)
            {
                case "Ambush": cooldown = 20f; reach = 12f; share = 1.2f; ready = distance <= reach; break;
                case "SunderingStrike": cooldown = 14f; reach = 4f; share = 1.4f; ready = distance <= reach; break;
                case "DisruptingHowl": cooldown = 25f; reach = 10f; share = 0.6f; ready = distance <= reach; break;
                // IronResolve ignores distance and is ready only at half health or less.
                case "IronResolve": cooldown = 40f; reach = 0f; share = 0f; ready = healthFraction <= 0.5f; break;
                case "BloodFrenzy": cooldown = 30f; reach = 4f; share = 1f; ready = distance <= reach; break;
                // RelentlessPursuit is the only ability with a minimum distance: it is ready
                // between 8 and 30 inclusive.
                default: ability = "RelentlessPursuit"; cooldown = 18f; reach = 30f; share = 0.8f; ready = distance >= 8f && distance <= reach; break;
            }
            if (!ready) return false;
            // 5 % shorter per rank above the first, at most 30 %.
            cooldown *= 1f - Mathf.Min(0.3f, 0.05f * Mathf.Max(0, record.Rank - 1));
            // Ambush at rank 4 waits 20 × (1 − 0.15) = 17 s after its last use.
            if (nowTicks - record.LastSignatureAbilityUtcTicks < TimeSpan.FromSeconds(cooldown).Ticks) return false;
            // The built-in numbers are used while the config entries are unbound.
            float baseDamage = NemesisFeature.AbilityDamageBase != null ? NemesisFeature.AbilityDamageBase.Value : 16f;
            float perLevel = NemesisFeature.AbilityDamagePerLevel != null ? NemesisFeature.AbilityDamagePerLevel.Value : 1.6f;
            // Damage is (base + perLevel × level) × (1 + 0.1 per rank above 1) × share. With
            // defaults 16 and 1.6, level 5, rank 3 and SunderingStrike this gives (16 + 8) × 1.2 ×
            // 1.4 = 40.32. A level below 1 counts as 1.
            decision = new AbilityDecision
            {
                Ability = ability,
                Reach = reach,
                Damage = (baseDamage + perLevel * Mathf.Max(1, record.Level)) * (1f + 0.1f * Mathf.Max(0, record.Rank - 1)) * share
            };
            return true;
        }

        internal static void CommitExecution(NemesisRecord record, AbilityDecision decision, long nowTicks)
        {
            if (record == null) return;
            // Counts the use and starts the cool-down; the decision argument is not read.
            record.SignatureAbilityUses++;
            record.LastSignatureAbilityUtcTicks = nowTicks;
        }
    }
}
