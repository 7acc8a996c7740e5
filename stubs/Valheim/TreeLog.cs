// Stand-in for the game's own assemblies: TreeLog, a felled log and what it drops when destroyed. A hit takes its total damage off the health; resistances are not rebuilt.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 10f;

    public DropTable m_dropWhenDestroyed = new DropTable();

    public GameObject m_subLogPrefab;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
    }
}
