// Stand-in for the game's own assemblies: Inventory, a grid of item stacks (a player's bag or a chest). Items are kept in a
// list with their grid positions; whoever listens to m_onChanged hears of every change.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private string m_name = "";
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;

    /// <summary>
    /// The background sprite is dropped here, while the game's inventory keeps it for its grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    // Room left for this item: free space on stacks of the same item and quality, and free slots.
    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int space = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality) space += other.m_shared.m_maxStackSize - other.m_stack;
        }
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return FreeStackSpace(item) >= (stack < 0 ? item.m_stack : stack);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left == 0) break;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int moved = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, left);
            if (moved <= 0) continue;
            other.m_stack += moved;
            left -= moved;
        }
        // What is left goes in free slots, the item itself first.
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    /// <summary>
    /// The pickedUp and fromWorld flags are ignored here, and no world level is set on the new
    /// item, unlike in the game.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool fromWorld = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    /// <summary>
    /// The worldLevelBased flag is ignored here, so stacks match on name and quality alone; the
    /// game can also match the item's world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>
    /// The matchWorldLevel flag is ignored here; the game's count can also require the item's world
    /// level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        }
        return count;
    }

    public void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }

    /// <summary>
    /// No version number is written ahead of the item count, unlike the game's save, so Load here
    /// reads a layout of its own.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // An item whose prefab ObjectDB does not know is dropped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int dataCount = pkg.ReadInt();
            for (int j = 0; j < dataCount; j++)
            {
                string key = pkg.ReadString();
                customData[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed();
    }
}
