// Stand-in for the game's own assemblies: MonsterAI, the mind of a monster, which may sleep until woken and takes up the weapons
// its body carries.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval;
    public float m_wakeUpDelayMin;
    public float m_wakeUpDelayMax;
    public bool m_sleeping;

    // A monster takes up what its body carries by default: each item goes to its inventory and is equipped, a bow in its hands
    // and arrows as its ammo, so its attacks are the weapon's.
    public virtual void Start()
    {
        if (!(m_character is Humanoid body)) return;
        foreach (GameObject prefab in body.m_defaultItems)
        {
            ItemDrop.ItemData item = body.GetInventory().AddItem(prefab, prefab.GetComponent<ItemDrop>().m_itemData.m_stack);
            if (item != null) body.EquipItem(item, false);
        }
    }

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
