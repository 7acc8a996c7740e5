// Stand-in for the game's own assemblies: Attack, one attack of a weapon (its cost and projectile speed) and who makes it.
using System;

[Serializable]
public class Attack
{
    public float m_attackEitr;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_drawPercentage;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_drawPercentage = 0f;
        return true;
    }

    internal float GetDrawPercentage()
    {
        return m_drawPercentage;
    }
}
