// Stand-in for the game's own assemblies: InventoryGrid, the grid of slots that shows an inventory.
using System.Collections.Generic;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    public RectTransform m_gridRoot;

    public float m_elementSpace = 70f;

    private Inventory m_inventory;

    private List<Element> m_elements = new List<Element>();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // No slots are drawn: the grid keeps one element per cell of its inventory.
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        m_elements.Clear();
        if (m_inventory == null)
        {
            return;
        }
        for (int y = 0; y < m_inventory.GetHeight(); y++)
        {
            for (int x = 0; x < m_inventory.GetWidth(); x++)
            {
                Element element = new Element();
                element.m_pos = new Vector2i(x, y);
                m_elements.Add(element);
            }
        }
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.m_shared.m_name);
    }
}
