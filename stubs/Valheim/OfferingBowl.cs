// Stand-in for the game's own assemblies: OfferingBowl, a boss altar: the item and count it takes and the boss it calls.
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Interactable
{
    public string m_name = "Altar";

    public ItemDrop m_bossItem;

    public int m_bossItems = 1;

    public GameObject m_bossPrefab;

    public string GetHoverText()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    // The boss item, as many as the altar asks, is taken and the boss comes beside the altar.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || m_bossPrefab == null || item == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name
            || user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems)
        {
            return false;
        }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        Object.Instantiate(m_bossPrefab, transform.position + transform.forward * 5f, transform.rotation);
        return true;
    }
}
