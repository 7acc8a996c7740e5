// Stand-in for the game's own assemblies: SEMan, the status effects a character has; they run out when their time is up.
using System.Collections.Generic;

/// <summary>
/// Keeps copies of status effects for one character. Adding an effect whose name hash is already
/// held only resets that effect's time when asked. Update advances each effect and drops those that
/// are done. Each Modify method multiplies the given factor by the matching multiplier of every
/// stats effect held.
/// </summary>
public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    private Character m_character;
    private ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = UnityEngine.Object.Instantiate(statusEffect);
        clone.Setup(m_character);
        m_statusEffects.Add(clone);
        return clone;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect statusEffect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return statusEffect != null ? AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            if (statusEffect.NameHash() == nameHash) return statusEffect;
        }
        return null;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToArray())
        {
            statusEffect.UpdateStatusEffect(dt);
            if (statusEffect.IsDone()) m_statusEffects.Remove(statusEffect);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            if (statusEffect is SE_Stats stats) regenMultiplier *= stats.m_healthRegenMultiplier;
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            if (statusEffect is SE_Stats stats) staminaMultiplier *= stats.m_staminaRegenMultiplier;
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            if (statusEffect is SE_Stats stats) eitrMultiplier *= stats.m_eitrRegenMultiplier;
        }
    }
}
