// Stand-in for the game's own assemblies: Beehive, a hive whose honey is kept in its networked state.
using UnityEngine;

public class Beehive : MonoBehaviour
{
    public string m_name = "Beehive";

    public int m_maxHoney = 4;

    public float m_secPerUnit = 1200f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private int GetHoneyLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 0) : 0;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetHoneyLevel() + "/" + m_maxHoney + ")";
    }
}
