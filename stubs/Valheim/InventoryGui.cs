// Stand-in for the game's own assemblies: InventoryGui, the inventory, container and crafting window. It keeps what
// is open, dragged and selected, shows the player's and the open chest's panels with their grids, redrawn each frame,
// and its crafting panel (CRAFT and UPGRADE tabs) at a station, crafts the pressed recipe and trashes the dragged item.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    // A row of the crafting list: the recipe and, when upgrading, the item it upgrades.
    public class RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
        public GameObject InterfaceElement { get; set; }
        public bool CanCraft { get; set; }
    }

    public static InventoryGui instance;

    public RectTransform m_player;

    public RectTransform m_container;

    public RectTransform m_crafting;

    public RectTransform m_inventoryRoot;

    public RectTransform m_craftingPanel;

    public RectTransform m_recipeListRoot;

    public float m_recipeListBaseSize = 400f;

    public float m_recipeListSpace = 30f;

    public Text m_playerName;

    public Button m_takeAllButton;

    public Button m_craftButton;

    public Button m_tabCraft;

    public Button m_tabUpgrade;

    public GameObject m_trophiesPanel;

    public SkillsDialog m_skillsDialog;

    private InventoryGrid m_playerGrid;

    private InventoryGrid m_containerGrid;

    private Container m_currentContainer;

    private ItemDrop.ItemData m_dragItem;

    private Inventory m_dragInventory;

    private int m_dragAmount = 1;

    private Recipe m_craftRecipe;

    private ItemDrop.ItemData m_craftUpgradeItem;

    private float m_craftTimer = -1f;

    public float m_craftDuration = 1f;

    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private RecipeDataPair m_selectedRecipe;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = UiParts.Whole("Inventory", UiParts.Canvas(gameObject));
        m_player = UiParts.Part("Player", m_inventoryRoot, new Vector2(0.5f, 1f), new Vector2(0f, -80f), new Vector2(600f, 340f), typeof(Image));
        m_playerGrid = Grid(m_player);
        m_container = UiParts.Part("Container", m_inventoryRoot, new Vector2(0.5f, 1f), new Vector2(0f, -440f), new Vector2(600f, 340f), typeof(Image));
        m_containerGrid = Grid(m_container);
        m_inventoryRoot.gameObject.SetActive(false);
        m_craftingPanel = new GameObject("Crafting", typeof(RectTransform)).GetComponent<RectTransform>();
        m_craftingPanel.SetParent(transform, false);
        m_tabCraft = Tab("TabCraft", "CRAFT");
        m_tabUpgrade = Tab("TabUpgrade", "UPGRADE");
        m_craftingPanel.gameObject.SetActive(false);
    }

    // A panel's grid: its rows hang from the panel's top left, under the title.
    private static InventoryGrid Grid(RectTransform panel)
    {
        return UiParts.Part("Grid", panel, Vector2.up, new Vector2(20f, -40f), new Vector2(560f, 280f), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
    }

    private Button Tab(string name, string label)
    {
        GameObject tab = new GameObject(name, typeof(RectTransform));
        tab.transform.SetParent(m_craftingPanel, false);
        GameObject text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(tab.transform, false);
        text.AddComponent<Text>().text = label;
        return tab.AddComponent<Button>();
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
        return instance != null && instance.m_visible;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
        m_craftingPanel.gameObject.SetActive(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    // The crafting panel shows while the player uses a station; a pressed craft is made once its time is up.
    private void Update()
    {
        if (!m_visible)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        m_container.gameObject.SetActive(m_currentContainer != null);
        if (player != null)
        {
            m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        }
        if (m_currentContainer != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
        }
        m_craftingPanel.gameObject.SetActive(player != null && player.GetCurrentCraftingStation() != null);
        if (m_craftTimer >= 0f && player != null)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer >= m_craftDuration)
            {
                DoCrafting(player);
            }
        }
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null && item != null)
        {
            SetupDragItem(item, grid != null ? grid.GetInventory() : null, item.m_stack);
            return;
        }
        SetupDragItem(null, null, 1);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void OnCraftPressed()
    {
        if (m_selectedRecipe != null)
        {
            m_craftRecipe = m_selectedRecipe.Recipe;
            m_craftUpgradeItem = m_selectedRecipe.ItemData;
            m_craftTimer = 0f;
        }
    }

    // The dragged item is destroyed.
    private void OnTrashPressed()
    {
        if (m_dragItem != null && m_dragInventory != null)
        {
            m_dragInventory.RemoveItem(m_dragItem);
        }
        SetupDragItem(null, null, 1);
    }

    // With the resources in the bag they are taken and the item is made, or the upgraded item goes up a quality.
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        if (recipe == null || recipe.m_item == null)
        {
            return;
        }
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (!player.HaveRequirementItems(recipe, false, quality))
        {
            return;
        }
        player.ConsumeResources(recipe.m_resources, quality);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
        }
        else
        {
            player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        }
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            AddRecipeToList(Player.m_localPlayer, recipe, null, true);
        }
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        RecipeDataPair pair = new RecipeDataPair();
        pair.Recipe = recipe;
        pair.ItemData = item;
        pair.CanCraft = canCraft;
        m_availableRecipes.Add(pair);
    }

    // A requirement row shows what the bag holds against what is needed; false for a requirement with nothing needed.
    private bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        int amount = req != null && req.m_resItem != null ? req.GetAmount(quality) : 0;
        if (amount <= 0)
        {
            return false;
        }
        Text text = elementRoot != null ? elementRoot.GetComponentInChildren<Text>() : null;
        if (text != null)
        {
            text.text = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" + amount;
        }
        return true;
    }
}
