// Stand-in for the game's own assemblies: Container, a chest and the inventory it holds, saved into its ZDO's "items" on
// each change.
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";

    public Sprite m_bkg;

    public int m_width = 3;

    public int m_height = 2;

    public PrivacySetting m_privacy = PrivacySetting.Public;

    public DropTable m_defaultItems = new DropTable();

    private ZNetView m_nview;

    private Piece m_piece;

    private Inventory m_inventory;

    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    // The chest's contents are kept in its ZDO as the inventory's saved bytes, in base64.
    private void OnContainerChanged()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZPackage pkg = new ZPackage();
            m_inventory.Save(pkg);
            m_nview.GetZDO().Set("items", pkg.GetBase64());
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    // The default list is rolled: with its chance, between its least and most picks, each pick by weight (each entry
    // once with m_oneOfEach), a stack between the entry's least and most.
    private void AddDefaultItems()
    {
        DropTable table = m_defaultItems;
        List<DropTable.DropData> left = new List<DropTable.DropData>(table.m_drops);
        int picks = Random.value <= table.m_dropChance ? Random.Range(table.m_dropMin, table.m_dropMax + 1) : 0;
        for (int i = 0; i < picks && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropTable.DropData data in left) total += data.m_weight;
            float roll = Random.value * total;
            int index = 0;
            while (index < left.Count - 1 && roll > left[index].m_weight)
            {
                roll -= left[index].m_weight;
                index++;
            }
            DropTable.DropData drop = left[index];
            if (table.m_oneOfEach) left.RemoveAt(index);
            if (drop.m_item != null) m_inventory.AddItem(drop.m_item, Mathf.Max(1, Random.Range(drop.m_stackMin, drop.m_stackMax + 1)));
        }
        m_inventory.Changed();
    }

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private)
        {
            return true;
        }
        return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
        m_inUse = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
