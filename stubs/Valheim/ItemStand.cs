// Stand-in for the game's own assemblies: ItemStand, a stand that shows an item kept in its networked state.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();

    private ZNetView m_nview;

    private string m_visualName = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The shown item follows the item name in the networked state; no model is made.
    private void UpdateVisual()
    {
        m_visualName = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("item", "") : "";
    }
}
