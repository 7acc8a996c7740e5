// Stand-in for the game's own assemblies: Projectile, something shot or thrown: its owner, velocity and hit.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_gravity;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    public virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        transform.position += m_vel * dt;
    }
}
