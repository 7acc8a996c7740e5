/*
 * Carries out a chosen ability: it moves or heals the creature and hands a built HitData to
 * Player.Damage. Health is read and written through NemesisManager helpers that look members up by
 * name. TryExecute returns false for null input, a dead target or any exception, which is logged
 * at debug level. Otherwise it returns true, except when IronResolve cannot set health or
 * DisruptingHowl finds no player in reach.
 */
using System;
using UnityEngine;

namespace EternalNemesisSystem
{
    /// <summary>
    /// Carries out a signature ability chosen by NemesisAbilityEngine, on the creature's owner.
    /// Ambush and RelentlessPursuit close in on the target and strike, SunderingStrike cannot be
    /// blocked, DisruptingHowl hurts and throws back every player in reach, BloodFrenzy heals by
    /// half the blow and IronResolve heals a quarter of its health. The creature's elemental
    /// affinity takes half of the damage.
    /// </summary>
    internal static class NemesisCombatExecutor
    {
        internal static bool TryExecute(Character character, Player target, Player[] players, NemesisRecord record, NemesisAbilityEngine.AbilityDecision decision)
        {
            if (character == null || target == null || record == null || target.IsDead()) return false;
            try
            {
                // Max health is looked up by several member names in turn.
                float max = NemesisManager.ReadFloat(character, "GetMaxHealth", "m_maxHealth", "m_maxHealthBase");
                float health = NemesisManager.ReadFloat(character, "GetHealth", "m_health");
                switch (decision.Ability)
                {
                    case "IronResolve":
                        // Heals a quarter of max health, capped at max: max 200 and health 60 give
                        // 110. Nothing happens when max reads 0 or less.
                        return max > 0f && NemesisManager.TrySetHealth(character, Mathf.Min(max, health + max * 0.25f));
                    case "DisruptingHowl":
                    {
                        bool any = false;
                        // Every living player within reach takes the blow, not only the target.
                        foreach (Player p in players)
                            if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, character.transform.position) <= decision.Reach)
                            { Strike(character, p, record, decision.Damage, 40f, true); any = true; }
                        return any;
                    }
                    case "Ambush":
                    case "RelentlessPursuit":
                    {
                        // Behind the target for an ambush, in front of it for a pursuit.
                        Vector3 side = decision.Ability == "Ambush" ? -target.transform.forward : (character.transform.position - target.transform.position);
                        side.y = 0f;
                        // When the direction is nearly zero, a fixed world back vector is used so
                        // normalizing does not fail.
                        if (side.sqrMagnitude < 0.01f) side = Vector3.back;
                        // Teleports the creature to 2 from the target on that side and turns it to
                        // face the target.
                        character.transform.position = target.transform.position + side.normalized * 2f;
                        character.transform.rotation = Quaternion.LookRotation(-side.normalized);
                        Strike(character, target, record, decision.Damage, 10f, true);
                        return true;
                    }
                    case "BloodFrenzy":
                        Strike(character, target, record, decision.Damage, 10f, true);
                        // The heal is half the ability damage, not the damage dealt after the
                        // target's defences; 20 damage heals 10, capped at max health.
                        if (max > 0f) NemesisManager.TrySetHealth(character, Mathf.Min(max, health + decision.Damage * 0.5f));
                        return true;
                    default: // SunderingStrike
                        // The only branch that builds an unblockable hit; any ability name not
                        // matched above also ends here.
                        Strike(character, target, record, decision.Damage, 25f, false);
                        return true;
                }
            }
            catch (Exception e) { NemesisFeature.Logger?.LogDebug("Nemesis ability " + decision.Ability + " failed: " + e.Message); return false; }
        }

        private static void Strike(Character from, Player to, NemesisRecord record, float damage, float push, bool blockable)
        {
            HitData hit = new HitData();
            float elemental = 0f;
            // An affinity other than these five, or none, leaves the whole damage blunt.
            switch (record.ElementalAffinity)
            {
                // Damage 30 with Fire gives 15 fire and, below, 15 blunt.
                case "Fire": elemental = damage * 0.5f; hit.m_damage.m_fire = elemental; break;
                case "Frost": elemental = damage * 0.5f; hit.m_damage.m_frost = elemental; break;
                case "Lightning": elemental = damage * 0.5f; hit.m_damage.m_lightning = elemental; break;
                case "Poison": elemental = damage * 0.5f; hit.m_damage.m_poison = elemental; break;
                case "Spirit": elemental = damage * 0.5f; hit.m_damage.m_spirit = elemental; break;
            }
            hit.m_damage.m_blunt = damage - elemental;
            hit.m_point = to.transform.position + Vector3.up;
            hit.m_dir = (to.transform.position - from.transform.position).normalized;
            hit.m_pushForce = push;
            hit.m_blockable = blockable;
            // Sets the creature's ZDOID as the attacker of the hit.
            hit.m_attacker = from.GetZDOID();
            to.Damage(hit);
        }
    }
}
