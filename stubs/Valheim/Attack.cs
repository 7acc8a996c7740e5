// Stand-in for the game's own assemblies: Attack, one attack of a weapon (its cost, duration, a bow's draw and projectile speed) and who makes it.
using System;
using UnityEngine;

[Serializable]
public class Attack
{
    public float m_attackEitr;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_attackDuration = 1f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        return true;
    }

    // False once the attack has lasted its duration.
    internal bool Update(float dt)
    {
        m_time += dt;
        return m_time < m_attackDuration;
    }

    // A bow is drawn over the attack, full as the arrow goes.
    internal float GetDrawPercentage()
    {
        return Mathf.Clamp01(m_time / m_attackDuration);
    }
}
