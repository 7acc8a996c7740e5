// Stand-in for the game's own assemblies: TreeBase, a standing tree and what it drops when destroyed. A hit takes its total damage off the health; resistances are not rebuilt.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 10f;

    public DropTable m_dropWhenDestroyed = new DropTable();

    public GameObject m_logPrefab;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
    }
}
