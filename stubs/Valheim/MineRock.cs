// Stand-in for the game's own assemblies: MineRock, a rock or ore deposit mined in one piece and what it drops. Mining is not rebuilt.
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
    }
}
