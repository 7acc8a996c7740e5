// Stand-in for the game's own assemblies: StoreGui, a trader's store window. It keeps the open trader, its list
// rows and the selected item; buying and selling move the coins and the item.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;

    public Button m_buyButton;

    public Button m_sellButton;

    public RectTransform m_listRoot;

    public GameObject m_listElement;

    public Text m_coinText;

    public ItemDrop m_coinPrefab;

    public float m_itemSpacing = 64f;

    public float m_itemlistBaseSize = 400f;

    private List<GameObject> m_itemList = new List<GameObject>();

    private Trader m_trader;

    private Trader.TradeItem m_selectedItem;

    private void Awake()
    {
        instance = this;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_trader != null;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(true);
        }
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(false);
        }
    }

    private void Update()
    {
        if (m_trader == null)
        {
            return;
        }
        UpdateBuyButton();
    }

    // One row per item the trader offers; rows are plain objects under the list root.
    private void FillList()
    {
        foreach (GameObject row in m_itemList)
        {
            Object.Destroy(row);
        }
        m_itemList.Clear();
        if (m_trader == null)
        {
            return;
        }
        foreach (Trader.TradeItem item in m_trader.GetAvailableItems())
        {
            GameObject row = new GameObject(item.m_prefab != null ? item.m_prefab.name : "item");
            if (m_listRoot != null)
            {
                row.transform.SetParent(m_listRoot, false);
            }
            m_itemList.Add(row);
        }
    }

    private void SelectItem(int index, bool center)
    {
        List<Trader.TradeItem> items = m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
        UpdateBuyButton();
    }

    private void UpdateBuyButton()
    {
        if (m_buyButton != null)
        {
            m_buyButton.interactable = m_selectedItem != null && m_selectedItem.m_price <= GetPlayerCoins();
        }
    }

    // The selected item comes into the bag for its price in coins.
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem != null && m_selectedItem.m_prefab != null && player != null && m_coinPrefab != null
            && m_selectedItem.m_price <= GetPlayerCoins() && player.GetInventory().CanAddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack))
        {
            player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
            player.GetInventory().AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack);
        }
        UpdateBuyButton();
    }

    // The first item in the bag that has a value goes to the trader for that many coins a piece.
    private void SellItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player != null && m_coinPrefab != null ? player.GetInventory().GetAllItems().Find(i => i.m_shared.m_value > 0) : null;
        if (item != null)
        {
            player.GetInventory().RemoveItem(item);
            player.GetInventory().AddItem(m_coinPrefab.gameObject, item.m_shared.m_value * item.m_stack);
        }
        UpdateBuyButton();
    }

    private int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_coinPrefab == null)
        {
            return 0;
        }
        return player.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }
}
