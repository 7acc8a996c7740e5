// Stand-in for the game's own assemblies: Attack, one attack of a weapon (its cost, duration, a bow's draw and projectile speed) and who makes it.
// A ranged attack lets its projectile go as it ends.
using System;
using UnityEngine;

[Serializable]
public class Attack
{
    public float m_attackEitr;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_attackDuration = 1f;
    public GameObject m_attackProjectile;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;

    internal Attack Clone() { return (Attack)MemberwiseClone(); }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        return true;
    }

    // False once the attack has lasted its duration; then its projectile, if it has one, flies.
    internal bool Update(float dt)
    {
        m_time += dt;
        if (m_time < m_attackDuration) return true;
        FireProjectile();
        return false;
    }

    // A bow is drawn over the attack, full as the arrow goes.
    internal float GetDrawPercentage()
    {
        return Mathf.Clamp01(m_time / m_attackDuration);
    }

    // The ammo's projectile when the weapon shoots the ammo worn, else the attack's own; it goes from the attacker's eye
    // along its look at the draw's speed.
    private void FireProjectile()
    {
        ItemDrop.ItemData ammo = m_character.GetAmmoItem();
        if (ammo != null && (m_weapon.m_shared.m_ammoType == "" || ammo.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType)) ammo = null;
        GameObject prefab = ammo != null ? ammo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        HitData hit = new HitData();
        hit.SetAttacker(m_character);
        Vector3 dir = m_character.GetLookDir();
        GameObject shot = UnityEngine.Object.Instantiate(prefab, m_character.GetEyePoint(), Quaternion.LookRotation(dir));
        shot.GetComponent<Projectile>().Setup(m_character, dir * Mathf.Lerp(m_projectileVelMin, m_projectileVel, GetDrawPercentage()), 0f, hit, m_weapon, ammo);
    }
}
