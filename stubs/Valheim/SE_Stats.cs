// Stand-in for the game's own assemblies: SE_Stats, a status effect that changes a character's stats while it lasts.
using System.Collections.Generic;

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }
}
