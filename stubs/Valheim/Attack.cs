// Stand-in for the game's own assemblies: Attack, one attack of a weapon (its cost, duration and projectile speed) and who makes it.
using System;

[Serializable]
public class Attack
{
    public float m_attackEitr;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_attackDuration = 1f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_drawPercentage;
    private float m_time;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_drawPercentage = 0f;
        m_time = 0f;
        return true;
    }

    // False once the attack has lasted its duration.
    internal bool Update(float dt)
    {
        m_time += dt;
        return m_time < m_attackDuration;
    }

    internal float GetDrawPercentage()
    {
        return m_drawPercentage;
    }
}
