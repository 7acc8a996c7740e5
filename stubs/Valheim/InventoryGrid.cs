// Stand-in for the game's own assemblies: InventoryGrid, the grid of slots that shows an inventory: a slot object
// for each cell under its root, whose click tells the window what lies there; nothing is drawn in them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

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

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    public float m_elementSpace = 70f;

    private Inventory m_inventory;

    private List<Element> m_elements = new List<Element>();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    private void Awake()
    {
        m_gridRoot = UiParts.Part("Root", transform, Vector2.up, Vector2.zero, Vector2.zero);
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One slot element per cell of the inventory, in rows from the root's top left; made again when the inventory's size changes.
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory != null ? m_inventory.GetWidth() : 0;
        int height = m_inventory != null ? m_inventory.GetHeight() : 0;
        if (m_elements.Count == width * height && (width == 0 || m_elements[m_elements.Count - 1].m_pos == new Vector2i(width - 1, height - 1)))
        {
            return;
        }
        foreach (Element old in m_elements)
        {
            Destroy(old.m_go);
        }
        m_elements.Clear();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Element element = new Element();
                element.m_pos = new Vector2i(x, y);
                element.m_go = UiParts.Part("Slot", m_gridRoot, Vector2.up, new Vector2(x, -y) * m_elementSpace, new Vector2(64f, 64f), typeof(Image), typeof(Button)).gameObject;
                element.m_go.GetComponent<Button>().onClick.AddListener(() => OnLeftClick(element.m_pos));
                m_elements.Add(element);
            }
        }
        m_gridRoot.sizeDelta = new Vector2(width, height) * m_elementSpace;
    }

    // A slot's click selects what lies in it.
    private void OnLeftClick(Vector2i pos)
    {
        if (m_onSelected != null)
        {
            m_onSelected(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
        }
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.m_shared.m_name);
    }
}
