// Stand-in for the game's own assemblies: InventoryGui, the inventory, container and crafting window. It keeps what
// is open, dragged and selected; nothing is drawn and no craft is made.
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

    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private RecipeDataPair m_selectedRecipe;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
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
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    private void Update()
    {
        if (!m_visible)
        {
            return;
        }
        if (m_currentContainer == null)
        {
            m_containerGrid = null;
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

    // Crafting is a game rule and is not rebuilt: the pressed craft is ended.
    private void DoCrafting(Player player)
    {
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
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

    private bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        return req != null && req.m_resItem != null;
    }
}
