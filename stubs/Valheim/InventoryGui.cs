// Stand-in for the game's own assemblies: InventoryGui, the inventory, container and crafting window. It keeps what
// is open, dragged and selected, shows the player's and the open chest's panels with their grids, redrawn each frame,
// and its crafting panel (CRAFT and UPGRADE tabs) at the player's station, listing the recipes made there (or the bag's
// items they upgrade), a row's click selecting it as the recipe to craft (and the item to upgrade); the craft button
// crafts it, the trash button destroys the dragged item, the skills button opens the skills dialog.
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

    private bool m_upgradeTab;

    private CraftingStation m_listStation;

    private bool m_listDirty;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = UiParts.Whole("Inventory", UiParts.Canvas(gameObject));
        m_player = UiParts.Part("Player", m_inventoryRoot, new Vector2(0.5f, 1f), new Vector2(0f, -80f), new Vector2(600f, 340f), typeof(Image));
        m_playerGrid = Grid(m_player);
        TextButton("Trash", "Trash", m_player, Vector2.right, new Vector2(-20f, 10f)).onClick.AddListener(OnTrashPressed);
        TextButton("Skills", "Skills", m_player, Vector2.one, new Vector2(-20f, -10f)).onClick.AddListener(OnOpenSkills);
        m_container = UiParts.Part("Container", m_inventoryRoot, new Vector2(0.5f, 1f), new Vector2(0f, -440f), new Vector2(600f, 340f), typeof(Image));
        m_containerGrid = Grid(m_container);
        // the crafting panel, left of the player's: its tabs on top, the recipe list below them, the craft button at the foot
        m_crafting = UiParts.Part("Crafting", m_inventoryRoot, new Vector2(0.5f, 1f), new Vector2(-620f, -80f), new Vector2(600f, 700f), typeof(Image));
        m_craftingPanel = m_crafting;
        m_tabCraft = TextButton("TabCraft", "CRAFT", m_crafting, Vector2.up, new Vector2(20f, -10f));
        m_tabCraft.onClick.AddListener(() => SetUpgradeTab(false));
        m_tabUpgrade = TextButton("TabUpgrade", "UPGRADE", m_crafting, Vector2.up, new Vector2(146f, -10f));
        m_tabUpgrade.onClick.AddListener(() => SetUpgradeTab(true));
        m_recipeListRoot = UiParts.Part("RecipeList", m_crafting, Vector2.up, new Vector2(20f, -60f), new Vector2(300f, m_recipeListBaseSize));
        m_craftButton = TextButton("CraftButton", "Craft", m_crafting, Vector2.right, new Vector2(-20f, 20f));
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_crafting.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    // A panel's grid: its rows hang from the panel's top left, under the title.
    private InventoryGrid Grid(RectTransform panel)
    {
        InventoryGrid grid = UiParts.Part("Grid", panel, Vector2.up, new Vector2(20f, -40f), new Vector2(560f, 280f), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        grid.m_onSelected = OnSelectedItem;
        return grid;
    }

    // A button with its label, 120 x 40, its corner at the parent's same corner.
    private static Button TextButton(string name, string label, Transform parent, Vector2 corner, Vector2 at)
    {
        RectTransform button = UiParts.Part(name, parent, corner, at, new Vector2(120f, 40f));
        UiParts.Whole("Text", button, typeof(Text)).GetComponent<Text>().text = label;
        return button.gameObject.AddComponent<Button>();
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
        m_listDirty = true;
    }

    // Closing the window leaves the station and the skills dialog.
    public void Hide()
    {
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
        if (m_skillsDialog != null)
        {
            m_skillsDialog.gameObject.SetActive(false);
        }
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.m_currentStation = null;
        }
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    // The crafting panel shows while the player uses a station, its list made again when the station or tab changes or
    // the window opens or a craft is done; a pressed craft is made once its time is up, and is over whether made or not.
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
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        m_crafting.gameObject.SetActive(station != null);
        if (station != null && (station != m_listStation || m_listDirty))
        {
            m_listStation = station;
            m_listDirty = false;
            UpdateRecipeList(ObjectDB.instance.m_recipes.FindAll(recipe => recipe.m_enabled && recipe.m_item != null && MadeAt(recipe, station)));
        }
        if (m_craftTimer >= 0f && player != null)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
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

    private static bool MadeAt(Recipe recipe, CraftingStation station)
    {
        CraftingStation required = recipe.GetRequiredStation(1);
        return required != null && required.m_name == station.m_name;
    }

    private void SetUpgradeTab(bool upgrade)
    {
        m_upgradeTab = upgrade;
        m_listDirty = true;
    }

    private void OnOpenSkills()
    {
        if (m_skillsDialog != null && Player.m_localPlayer != null)
        {
            m_skillsDialog.Setup(Player.m_localPlayer);
        }
    }

    private void OnCraftPressed()
    {
        if (m_craftRecipe != null)
        {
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
        m_listDirty = true;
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

    // The CRAFT tab lists each recipe, the UPGRADE tab each item in the bag a recipe makes, below its most quality.
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair old in m_availableRecipes)
        {
            Destroy(old.InterfaceElement);
        }
        m_availableRecipes.Clear();
        RecipeDataPair selected = m_selectedRecipe;
        m_selectedRecipe = null;
        Player player = Player.m_localPlayer;
        foreach (Recipe recipe in recipes)
        {
            if (!m_upgradeTab)
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirementItems(recipe, false, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(player, recipe, item, player.HaveRequirementItems(recipe, false, item.m_quality + 1));
                }
            }
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
        SelectRecipe(selected != null ? m_availableRecipes.Find(pair => pair.Recipe == selected.Recipe && pair.ItemData == selected.ItemData) : null);
    }

    // The selected row is the recipe to craft and, on the UPGRADE tab, the item to upgrade.
    private void SelectRecipe(RecipeDataPair pair)
    {
        m_selectedRecipe = pair;
        m_craftRecipe = pair != null ? pair.Recipe : null;
        m_craftUpgradeItem = pair != null ? pair.ItemData : null;
    }

    // A row under the list root: the item's icon and name; its click selects it.
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        RecipeDataPair pair = new RecipeDataPair();
        pair.Recipe = recipe;
        pair.ItemData = item;
        pair.CanCraft = canCraft;
        RectTransform row = UiParts.Part("RecipeElement", m_recipeListRoot, Vector2.up, new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace), new Vector2(300f, m_recipeListSpace), typeof(Button));
        UiParts.Part("icon", row, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(m_recipeListSpace, m_recipeListSpace), typeof(Image)).GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        UiParts.Part("name", row, new Vector2(0f, 0.5f), new Vector2(m_recipeListSpace + 6f, 0f), new Vector2(250f, m_recipeListSpace), typeof(Text)).GetComponent<Text>().text = item != null ? name + " " + (item.m_quality + 1) : name;
        row.GetComponent<Button>().onClick.AddListener(() => SelectRecipe(pair));
        pair.InterfaceElement = row.gameObject;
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
