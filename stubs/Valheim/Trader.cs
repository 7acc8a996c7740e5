// Stand-in for the game's own assemblies: Trader, a trader and the items it sells; talked to, its store opens.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "";

    public List<TradeItem> m_items = new List<TradeItem>();

    public string GetHoverText()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null)
        {
            return false;
        }
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // Every item is offered: global keys are world state the stand-in does not check.
    public List<TradeItem> GetAvailableItems()
    {
        return new List<TradeItem>(m_items);
    }
}
