// Stand-in for the game's own assemblies: Destructible, a destructible object (a stone, a box) and what it drops when destroyed. A hit takes its total damage off the health; resistances are not rebuilt.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;

    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
    }
}
