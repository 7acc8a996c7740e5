// Stand-in for the game's own assemblies: MonsterAI, the mind of a monster, which may sleep until woken.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval;
    public float m_wakeUpDelayMin;
    public float m_wakeUpDelayMax;
    public bool m_sleeping;

    public override bool UpdateAI(float dt)
    {
        if (m_sleeping) return false;
        return base.UpdateAI(dt);
    }

    public void Wakeup()
    {
        m_sleeping = false;
    }

    public override void SetTarget(Character target)
    {
        base.SetTarget(target);
    }

    public override void SetFollowTarget(GameObject go)
    {
        base.SetFollowTarget(go);
    }
}
