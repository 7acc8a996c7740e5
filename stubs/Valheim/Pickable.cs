// Stand-in for the game's own assemblies: Pickable, something that can be picked (berries, stones) and what it gives.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;

    public int m_amount = 1;

    public string m_overrideName = "";

    public float m_respawnTimeMinutes;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        return m_itemPrefab != null ? m_itemPrefab.name : "";
    }
}
