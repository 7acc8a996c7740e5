// Stand-in for the game's own assemblies: StoreGui, a trader's store window. It has its list root, its row template
// (icon, name, coin icon, price, selection mark), Buy and Sell buttons and coin line; it keeps the open trader, fills a
// row from the template for each item offered and keeps the selected one; buying and selling move the coins and the
// item; nothing is drawn. The window stands in the middle of a canvas the size of the screen.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs a trader's store window. When no panel is assigned, Awake builds a canvas, the panel, a
/// hidden row template, and the Buy and Sell buttons. Show keeps the trader and copies the template
/// once for each offered item, and clicking a row selects its index. While a trader is open, each
/// frame enables Buy only when a row is selected and its price is no more than the coins in the
/// local player's inventory. Buying removes that many coins and adds the item's stack if it fits.
/// Selling swaps the first item that has a value for value times stack coins.
/// </summary>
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
        if (m_rootPanel == null)
        {
            RectTransform canvas = (RectTransform)Part("Canvas", transform).transform;
            canvas.gameObject.AddComponent<Canvas>();
            m_rootPanel = Part("Store", canvas);
            ((RectTransform)m_rootPanel.transform).sizeDelta = new Vector2(600f, 600f);
            m_listRoot = (RectTransform)Part("ItemList", m_rootPanel.transform).transform;
            m_listElement = Part("ItemElement", m_rootPanel.transform);
            m_listElement.SetActive(false);
            m_listElement.AddComponent<Button>();
            m_listElement.AddComponent<UITooltip>();
            Part("icon", m_listElement.transform).AddComponent<Image>();
            Part("name", m_listElement.transform).AddComponent<Text>();
            Part("coin icon", m_listElement.transform).AddComponent<Image>();
            Part("price", m_listElement.transform).AddComponent<Text>();
            Part("selected", m_listElement.transform).AddComponent<Image>();
            m_buyButton = TextButton("BuyButton", "Buy");
            m_buyButton.onClick.AddListener(BuySelectedItem);
            m_sellButton = TextButton("SellButton", "Sell");
            m_sellButton.onClick.AddListener(SellItem);
            m_coinText = Part("coins", Part("Coins", m_rootPanel.transform).transform).AddComponent<Text>();
        }
        m_rootPanel.SetActive(false);
    }

    private GameObject Part(string name, Transform parent)
    {
        GameObject part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent, false);
        return part;
    }

    private Button TextButton(string name, string label)
    {
        GameObject button = Part(name, m_rootPanel.transform);
        Part("Text", button.transform).AddComponent<Text>().text = label;
        return button.AddComponent<Button>();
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
        m_coinText.text = GetPlayerCoins().ToString();
    }

    // One row per item the trader offers, made from the row template under the list root; a row's button selects it.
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
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_itemlistBaseSize, items.Count * m_itemSpacing));
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem item = items[i];
            GameObject row = Object.Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, i * -m_itemSpacing);
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            row.transform.Find("icon").GetComponent<Image>().sprite = item.m_prefab.m_itemData.GetIcon();
            row.transform.Find("name").GetComponent<Text>().text = item.m_stack > 1 ? name + " x" + item.m_stack : name;
            row.transform.Find("price").GetComponent<Text>().text = item.m_price.ToString();
            if (m_coinPrefab != null)
            {
                row.transform.Find("coin icon").GetComponent<Image>().sprite = m_coinPrefab.m_itemData.GetIcon();
            }
            row.GetComponent<UITooltip>().Set(item.m_prefab.m_itemData.m_shared.m_name, item.m_prefab.m_itemData.GetTooltip());
            int index = i;
            row.GetComponent<Button>().onClick.AddListener(() => SelectItem(index, false));
            row.transform.Find("selected").gameObject.SetActive(item == m_selectedItem);
            m_itemList.Add(row);
        }
    }

    private void SelectItem(int index, bool center)
    {
        List<Trader.TradeItem> items = m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
        for (int i = 0; i < m_itemList.Count; i++)
        {
            m_itemList[i].transform.Find("selected").gameObject.SetActive(i == index && m_selectedItem != null);
        }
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
