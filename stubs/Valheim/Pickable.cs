// Stand-in for the game's own assemblies: Pickable, something that can be picked (berries, stones) and what it gives.
// Picking it drops what it gives and leaves it picked, with the time, in its data; its growing back is a game rule and is
// not rebuilt.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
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

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetBool("picked"))
        {
            return false;
        }
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
        if (m_itemPrefab != null)
        {
            Instantiate(m_itemPrefab, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = m_amount;
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
