// Stand-in for the game's own assemblies: SapCollector, a tap whose sap is kept in its networked state.
using UnityEngine;

public class SapCollector : MonoBehaviour
{
    public string m_name = "SapCollector";

    public int m_maxLevel = 10;

    public float m_secPerUnit = 60f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 0) : 0;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetLevel() + "/" + m_maxLevel + ")";
    }
}
