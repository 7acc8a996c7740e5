// Stand-in for the game's own assemblies: StatusEffect, a timed effect on a character (name, icon, tooltip, time to live).
using UnityEngine;

/// <summary>
/// Adds each update's time to the elapsed total, and an effect with a positive time to live is done
/// once that time is passed.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public int m_nameHash;
    public Character m_character;
    public float m_time;

    internal int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    internal void ResetTime()
    {
        m_time = 0f;
    }

    internal bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }
}
