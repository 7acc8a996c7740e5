// Stand-in for the game's own assemblies: Container, a chest and the inventory it holds.
using UnityEngine;

public class Container : MonoBehaviour, Interactable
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
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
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

    // What the chest is filled with is a game rule; the stand-in's default list is kept and nothing is rolled.
    private void AddDefaultItems()
    {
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
