/*
 * Builds and runs an in-game panel for spending blessings on Angelic items: raising a modifier
 * slot, unlocking the next slot, or rerolling a slot. The panel is built on its first show. It is
 * then mounted either on its own screen-space overlay canvas (F7 at the Mountain Forge, or Open)
 * or inside a tab content transform of the crafting window (OpenFromStationTab), where it copies
 * the host's background. RefreshItems rebuilds one button row per eligible inventory item and
 * keeps a selection. UpdateDetails rewrites labels, costs and affordability tints from the
 * selected item and slot, and Update re-runs it once a second while the panel is open. Close puts
 * the panel back under the backdrop and this component, so the next show starts from the layout
 * Build made.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// The static entry points route through the one _instance set in Awake, and do nothing before
    /// a component has woken up. The layout under _root is built once and reused across opens. Only
    /// the item rows and the copied background are recreated.
    /// </summary>
    internal sealed class AngelicForgeUI : MonoBehaviour
    {
        /// <summary>
        /// The component that last ran Awake; IsOpen, Open, OpenFromStationTab and CloseEmbedded
        /// all go through it.
        /// </summary>
        private static AngelicForgeUI _instance;
        private bool _open;
        /// <summary>
        /// True while mounted in a crafting window tab. Update closes the panel when the inventory
        /// window hides, and Close resets the flag.
        /// </summary>
        private bool _stationTabMode;
        private Transform _embeddedHost;
        /// <summary>
        /// Full-screen dimmer that parents ForgePanel in overlay mode. It is hidden and bypassed
        /// while the panel is embedded.
        /// </summary>
        private GameObject _backdrop;
        private GameObject _root;
        private RectTransform _list;
        private Text _selectedText;
        private Text _costText;
        private Text _messageText;
        private GameObject _unlockButton;
        private GameObject _modButton;
        private GameObject _rerollButton;
        /// <summary>
        /// One-based slot chosen with the slot buttons, always 1 to 4. It may be higher than the
        /// item's unlocked slot count, and UpdateDetails then treats it as not usable.
        /// </summary>
        private int _slot = 1;
        /// <summary>
        /// Index i holds the button for slot i + 1.
        /// </summary>
        private readonly GameObject[] _slotButtons = new GameObject[4];
        /// <summary>
        /// Caption tints that Style applies to affordable and unaffordable actions.
        /// </summary>
        private static readonly Color Afford = new Color(0.90f, 0.95f, 1.0f);
        private static readonly Color NoAfford = new Color(0.55f, 0.55f, 0.58f);
        /// <summary>
        /// Unscaled time at or after which Update next refreshes the details.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Item from the local player's inventory. Close clears it, and so does RefreshItems once
        /// the item drops out of the eligible list.
        /// </summary>
        private ItemDrop.ItemData _selected;
        private Font _font;
        /// <summary>
        /// Item row buttons; each RefreshItems destroys and recreates them.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();

        internal static bool IsOpen { get { return _instance != null && _instance._open; } }

        private void Awake() { _instance = this; }

        private void Update()
        {
            if (Player.m_localPlayer == null) return;
            // F7 is ignored while the console, a text input or ModalInput typing is active, so
            // typing the key into a field does not toggle the panel.
            if (Input.GetKeyDown(KeyCode.F7) && !Console.IsVisible() && !TextInput.IsVisible() && !ModalInput.Typing)
            {
                // Away from the Mountain Forge the key only shows a centre message; the panel does
                // not open.
                if (IsAtMountainForge()) Toggle();
                else Player.m_localPlayer.Message(MessageHud.MessageType.Center, EternalLocalization.T("forge.mountain_only", "Angelic modifiers and rerolls are only available at the Mountain Forge. Open the ANGELIC tab in its crafting window; use the Upgrade tab for item quality."));
            }
            // Embedded mode follows the crafting window: once InventoryGui is hidden, the panel
            // closes and returns under this component.
            if (_open && _stationTabMode && !InventoryGui.IsVisible()) Close();
            if (_open && Input.GetKeyDown(KeyCode.Escape)) Close();
            // Unscaled time keeps the one-second refresh running while the game's time scale is
            // zero. Blessing counts therefore stay current when the inventory changes outside this
            // panel.
            if (_open && Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1.0f;
                // Any exception in a periodic refresh is dropped so Update keeps running on later
                // frames.
                try { UpdateDetails(); } catch { }
            }
        }

        internal static void CloseEmbedded()
        {
            // Only an embedded panel is closed here; an overlay opened with F7 stays open.
            if (_instance != null && _instance._open && _instance._stationTabMode) _instance.Close();
        }

        internal static void Open() { if (_instance != null) _instance.Show(false); }

        internal static void OpenFromStationTab(Transform contentHost)
        {
            if (_instance != null) _instance.ShowEmbedded(contentHost);
        }

        // Mount into a tab of the Mountain Forge inventory window: the panel re-parents into the tab
        // content, with the window's own background copied behind it.
        private void ShowEmbedded(Transform contentHost)
        {
            // Without a host, the panel falls back to the overlay mode.
            if (contentHost == null) { Show(false); return; }
            if (_root == null) Build();
            _stationTabMode = true;
            _embeddedHost = contentHost;

            // Build places ForgePanel under Backdrop. It is lifted to a direct child of _root so
            // it stays visible once the backdrop is deactivated.
            Transform panel = _root.transform.Find("Backdrop/ForgePanel");
            if (panel != null) panel.SetParent(_root.transform, false);
            if (_backdrop != null) _backdrop.SetActive(false);

            // The root is stretched to fill the host's rect.
            _root.transform.SetParent(contentHost, false);
            RectTransform rootRt = _root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero; rootRt.offsetMax = Vector2.zero;

            Transform forgePanel = _root.transform.Find("ForgePanel");
            if (forgePanel != null)
            {
                RectTransform hostRt = contentHost as RectTransform;
                RectTransform panelRt = forgePanel.GetComponent<RectTransform>();
                panelRt.pivot = panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
                panelRt.anchoredPosition = Vector2.zero;
                // The panel keeps its 850x720 design size and is scaled to fit the host.
                panelRt.sizeDelta = new Vector2(850, 720);
                float scale = 1.0f;
                if (hostRt != null)
                {
                    float w = hostRt.rect.width, h = hostRt.rect.height;
                    // For a 700x600 host: min((700-12)/850, (600-12)/720) = min(0.809, 0.817) =
                    // 0.809. The 12 units leave a margin, and the clamp keeps the scale between
                    // 0.5 and 1. A host side of 1 unit or less, as before layout, keeps scale 1.
                    if (w > 1f && h > 1f) scale = Mathf.Clamp(Mathf.Min((w - 12f) / 850f, (h - 12f) / 720f), 0.50f, 1f);
                }
                forgePanel.localScale = new Vector3(scale, scale, 1f);
            }

            // The skin is copied before activation so the first visible frame already has the
            // background.
            ApplyHostSkin(contentHost);
            _open = true;
            _root.SetActive(true);
            // Rebuilds the rows and picks the first item when nothing is selected.
            RefreshItems();
        }

        // Copy the host window's largest background (an Image or RawImage) behind our panel.
        private void ApplyHostSkin(Transform host)
        {
            // A failure anywhere below only logs a warning. The panel then stays plain and the
            // show continues.
            try
            {
                Transform forgePanel = _root != null ? _root.transform.Find("ForgePanel") : null;
                if (forgePanel == null || host == null) return;
                Transform oldSkin = forgePanel.Find("SkinBg");
                // A background from an earlier mount is removed so repeated opens do not stack
                // copies. Destroy takes effect at frame end, so the old copy is still found by the
                // searches below. The IsChildOf(_root) checks keep it, and the panel's own images,
                // out of the candidates.
                if (oldSkin != null) Destroy(oldSkin.gameObject);

                // Walk up at most three levels, stopping below a root canvas.
                Transform searchRoot = host;
                // Example: host -> tab -> window -> top-level Canvas climbs to the window, then
                // stops because the next parent is a Canvas with no parent. A Canvas that has a
                // parent does not stop the climb.
                for (int i = 0; i < 3 && searchRoot.parent != null && (searchRoot.parent.GetComponent<Canvas>() == null || searchRoot.parent.parent != null); i++)
                    searchRoot = searchRoot.parent;

                RectTransform hostRt = host as RectTransform;
                // The area is floored at 1. A host that is not a RectTransform gives 1, so any
                // sprite-bearing image passes the size test.
                float hostArea = hostRt != null ? Mathf.Max(1f, hostRt.rect.width * hostRt.rect.height) : 1f;
                Image bestImage = null; RawImage bestRaw = null; float bestArea = 0f; int logged = 0;
                foreach (Image img in searchRoot.GetComponentsInChildren<Image>(false))
                {
                    if (img == null || img.sprite == null || img.transform.IsChildOf(_root.transform)) continue;
                    Rect r = img.rectTransform.rect; float area = r.width * r.height;
                    // The log counter is shared: the first six Images are logged, then RawImages
                    // while the running count stays under ten.
                    if (logged++ < 6) BrareViaPlugin.Log.LogInfo("AngelicForgeUI: skin candidate Image '" + img.gameObject.name + "' sprite='" + img.sprite.name + "' area=" + (int)area);
                    // A candidate must cover at least 35% of the host's area, and the largest one
                    // wins. For an 800x600 host (480000), the bar is 168000: a 500x400 image
                    // (200000) qualifies and a 400x400 one (160000) does not.
                    if (area >= hostArea * 0.35f && area > bestArea) { bestArea = area; bestImage = img; bestRaw = null; }
                }
                foreach (RawImage raw in searchRoot.GetComponentsInChildren<RawImage>(false))
                {
                    if (raw == null || raw.texture == null || raw.transform.IsChildOf(_root.transform)) continue;
                    Rect r = raw.rectTransform.rect; float area = r.width * r.height;
                    if (logged++ < 10) BrareViaPlugin.Log.LogInfo("AngelicForgeUI: skin candidate RawImage '" + raw.gameObject.name + "' texture='" + raw.texture.name + "' area=" + (int)area);
                    // RawImages compete against the same best area. A larger one replaces a chosen
                    // Image, and each winner clears the other kind, so at most one of bestImage
                    // and bestRaw is set.
                    if (area >= hostArea * 0.35f && area > bestArea) { bestArea = area; bestRaw = raw; bestImage = null; }
                }
                if (bestImage == null && bestRaw == null) { BrareViaPlugin.Log.LogWarning("AngelicForgeUI: no window background found to copy; the panel stays plain."); return; }

                GameObject skin = new GameObject("SkinBg", typeof(RectTransform));
                skin.transform.SetParent(forgePanel, false);
                // As first child, SkinBg draws behind everything else in ForgePanel.
                skin.transform.SetAsFirstSibling();
                RectTransform r2 = skin.GetComponent<RectTransform>();
                Stretch(r2);
                if (bestImage != null)
                {
                    Image img = skin.AddComponent<Image>();
                    img.sprite = bestImage.sprite; img.type = bestImage.type;
                    // White shows the sprite untinted. Turning raycastTarget off keeps the
                    // background from taking clicks meant for the buttons above it.
                    img.color = Color.white; img.pixelsPerUnitMultiplier = bestImage.pixelsPerUnitMultiplier;
                    img.raycastTarget = false;
                }
                else
                {
                    RawImage raw = skin.AddComponent<RawImage>();
                    raw.texture = bestRaw.texture; raw.uvRect = bestRaw.uvRect;
                    raw.color = Color.white; raw.raycastTarget = false;
                }
                BrareViaPlugin.Log.LogInfo("AngelicForgeUI: panel background copied from '" + (bestImage != null ? bestImage.gameObject.name : bestRaw.gameObject.name) + "'.");
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("AngelicForgeUI: could not copy the window skin: " + ex.Message); }
        }

        private static bool IsAtMountainForge()
        {
            // With no local player, null is passed and AngelicUpgradeGate decides.
            return AngelicUpgradeGate.IsMountainForge(Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null);
        }

        private void Toggle() { if (_open) Close(); else Show(false); }
        private void Show(bool stationTabMode)
        {
            // Build runs only on the first show; later shows reuse the hierarchy.
            if (_root == null) Build(); _stationTabMode = stationTabMode;
            if (!stationTabMode)
            {
                // The overlay canvas is created once as a child of this component and found by
                // name afterwards. Sort order 32100 puts it above overlay canvases with lower
                // orders. It scales against 1920x1080, weighing width and height equally.
                Transform canvas = transform.Find("EternalAngelicForgeDiagnosticCanvas");
                if (canvas == null)
                {
                    GameObject canvasGo = new GameObject("EternalAngelicForgeDiagnosticCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                    canvasGo.transform.SetParent(transform, false); Canvas c = canvasGo.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 32100; CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920,1080); scaler.matchWidthOrHeight = 0.5f; canvas = canvasGo.transform;
                }
                _root.transform.SetParent(canvas, false); RectTransform rootRectTransform = _root.GetComponent<RectTransform>(); rootRectTransform.anchorMin = Vector2.zero; rootRectTransform.anchorMax = Vector2.one; rootRectTransform.offsetMin = rootRectTransform.offsetMax = Vector2.zero;
            }
            // The dimming backdrop appears only in overlay mode.
            if (_backdrop != null) _backdrop.SetActive(!stationTabMode);
            // After Close, the panel sits under Backdrop again, so this path finds it. The
            // station-tab branch uses a 700x620 panel shifted 430 units right and 10 down; the
            // other branch restores the 850x720 centred layout.
            Transform panel = _root.transform.Find("Backdrop/ForgePanel"); if (panel != null) { RectTransform panelRectTransform = panel.GetComponent<RectTransform>(); if (stationTabMode) { panelRectTransform.anchorMin = panelRectTransform.anchorMax = new Vector2(0.5f, 0.5f); panelRectTransform.pivot = new Vector2(0.5f, 0.5f); panelRectTransform.anchoredPosition = new Vector2(430, -10); panelRectTransform.sizeDelta = new Vector2(700, 620); } else { panelRectTransform.anchorMin = panelRectTransform.anchorMax = new Vector2(0.5f, 0.5f); panelRectTransform.pivot = new Vector2(0.5f, 0.5f); panelRectTransform.anchoredPosition = Vector2.zero; panelRectTransform.sizeDelta = new Vector2(850, 720); } }
            _open = true; _root.SetActive(true); RefreshItems();
        }
        private void Close()
        {
            // Both flags are cleared first, so IsOpen is false even when _root was never built.
            _open = false;
            _stationTabMode = false;
            if (_root != null)
            {
                Transform panel = _root.transform.Find("ForgePanel");
                // Returning ForgePanel under the backdrop restores the hierarchy Build made, so
                // Show's "Backdrop/ForgePanel" lookup works on the next open.
                if (panel != null && _backdrop != null) panel.SetParent(_backdrop.transform, false);
                _root.SetActive(false);
                // Parenting _root back to this component takes it out of the host window, so it is
                // not left in the host or destroyed along with it.
                _root.transform.SetParent(transform, false);
            }
            _embeddedHost = null;
            // With the selection cleared, the next open starts on the first eligible item.
            _selected = null;
        }

        private void Build()
        {
            // The hierarchy is _root > Backdrop > ForgePanel, with a title, a hint, a scrolling
            // item list on the left and a details column on the right. Positions are centred
            // offsets in the panel's 850x720 design units.
            _font = VikingStyle.Font();
            _root = new GameObject("EternalAngelicForgeEmbeddedPanel", typeof(RectTransform));
            _root.transform.SetParent(transform, false);
            _backdrop = Panel(_root.transform, "Backdrop", new Color(0f, 0f, 0f, 0.72f));
            Stretch(_backdrop.GetComponent<RectTransform>());
            GameObject panel = Panel(_backdrop.transform, "ForgePanel", new Color(0.055f, 0.065f, 0.085f, 1f));
            RectTransform panelRectTransform = panel.GetComponent<RectTransform>(); panelRectTransform.pivot = panelRectTransform.anchorMin = panelRectTransform.anchorMax = new Vector2(0.5f,0.5f); panelRectTransform.anchoredPosition = Vector2.zero; panelRectTransform.sizeDelta = new Vector2(850,720);
            TextAt(panel.transform, EternalLocalization.T("forge.modifiers_title", "ANGELIC MODIFIERS"), 28, new Vector2(0,285), new Vector2(760,44), new Color(0.82f,0.91f,1f), TextAnchor.MiddleCenter);
            TextAt(panel.transform, EternalLocalization.T("forge.modifiers_hint", "Pick a slot, then raise it, unlock the next slot, or reroll it. Item quality is on the Upgrade tab."), 15, new Vector2(0,262), new Vector2(760,30), new Color(0.72f,0.77f,0.84f), TextAnchor.MiddleCenter);
            GameObject listFrame = Panel(panel.transform, "ItemListFrame", new Color(0.06f,0.07f,0.09f,0.72f));
            RectTransform listFrameRectTransform = listFrame.GetComponent<RectTransform>();
            listFrameRectTransform.pivot = listFrameRectTransform.anchorMin = listFrameRectTransform.anchorMax = new Vector2(0.5f,0.5f); listFrameRectTransform.anchoredPosition = new Vector2(-190,-15); listFrameRectTransform.sizeDelta = new Vector2(390,460);
            // The Mask needs a Graphic to clip by. The nearly transparent Image supplies it, and
            // showMaskGraphic false keeps it from being drawn.
            GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            viewportGo.transform.SetParent(listFrame.transform, false);
            RectTransform viewport = viewportGo.GetComponent<RectTransform>();
            Stretch(viewport);
            viewportGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.015f);
            viewportGo.GetComponent<Mask>().showMaskGraphic = false;
            GameObject listGo = new GameObject("Items", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            listGo.transform.SetParent(viewport, false);
            // Items is anchored to the top and grows downward. The layout group sets row widths
            // but leaves row heights alone. The ContentSizeFitter sizes the content to its rows so
            // the ScrollRect knows how far to scroll.
            _list = listGo.GetComponent<RectTransform>(); _list.anchorMin = new Vector2(0,1); _list.anchorMax = new Vector2(1,1); _list.pivot = new Vector2(0.5f,1); _list.anchoredPosition = Vector2.zero; _list.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = listGo.GetComponent<VerticalLayoutGroup>(); layout.padding = new RectOffset(8,8,8,8); layout.spacing = 6; layout.childControlHeight = false; layout.childControlWidth = true; layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;
            listGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scroll = listFrame.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = _list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30f;
            GameObject details = Panel(panel.transform, "Details", new Color(0.06f,0.07f,0.09f,0.72f));
            RectTransform detailsRectTransform = details.GetComponent<RectTransform>();
            detailsRectTransform.pivot = detailsRectTransform.anchorMin = detailsRectTransform.anchorMax = new Vector2(0.5f,0.5f); detailsRectTransform.anchoredPosition = new Vector2(235,-15); detailsRectTransform.sizeDelta = new Vector2(390,460);
            _selectedText = TextAt(details.transform, EternalLocalization.T("forge.no_selection", "No item selected"), 19, new Vector2(0,145), new Vector2(350,90), Color.white, TextAnchor.MiddleCenter);
            _costText = TextAt(details.transform, EternalLocalization.T("forge.cost_pending", "Upgrade cost will appear here"), 15, new Vector2(0,45), new Vector2(350,100), new Color(0.78f,0.83f,0.9f), TextAnchor.MiddleCenter);
            // These captions are overwritten by Style in UpdateDetails, which runs on every show.
            _modButton = MakeButton(details.transform, "MODIFIER +1 (SELECTED SLOT)  •  1 BLESSING", new Vector2(0,-95), new Vector2(300,48), new Color(0.24f,0.29f,0.38f), UpgradeSelected);
            _unlockButton = MakeButton(details.transform, "UNLOCK SLOT 2  •  5 BLESSINGS", new Vector2(0,-148), new Vector2(300,42), new Color(0.25f,0.20f,0.32f), UnlockSecondSlot);
            for (int i = 1; i <= 4; i++)
            {
                // slotNo copies the loop variable so each delegate keeps its own slot. Buttons sit
                // 70 units apart, from slot 1 at x = -105 to slot 4 at x = 105.
                int slotNo = i;
                _slotButtons[i-1] = MakeButton(details.transform, EternalLocalization.F("forge.slot_button", "SLOT {0}", i), new Vector2(-105 + (i-1) * 70, -36), new Vector2(64,36), new Color(0.18f,0.22f,0.28f), delegate { _slot = slotNo; UpdateDetails(); });
            }
            GameObject rerollButton = MakeButton(details.transform, "REROLL SELECTED SLOT  •  3 BLESSINGS", new Vector2(0,-196), new Vector2(300,42), new Color(0.20f,0.27f,0.34f), RerollSelected);
            _rerollButton = rerollButton;
            _messageText = TextAt(details.transform, "", 13, new Vector2(0,-240), new Vector2(350,58), new Color(0.72f,0.88f,0.78f), TextAnchor.MiddleCenter);
            MakeButton(panel.transform, EternalLocalization.T("forge.close", "CLOSE"), new Vector2(0,-330), new Vector2(180,42), new Color(0.22f,0.24f,0.28f), Close);
            // Built inactive; Show or ShowEmbedded activates it.
            _root.SetActive(false);
        }

        private void RefreshItems()
        {
            // Destroyed rows disappear at frame end, but they leave _rows at once so the rebuild
            // starts empty.
            foreach (GameObject row in _rows) if (row != null) Destroy(row);
            _rows.Clear();
            Player player = Player.m_localPlayer;
            if (player == null || _list == null) return;
            // Only Angelic items that AngelicForge.Describe returns a description for get a row.
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems().Where(i => AngelicItems.IsAngelic(i) && AngelicForge.Describe(i) != null).ToList();
            // A selected item that is no longer in the eligible list is cleared.
            if (_selected != null && !items.Contains(_selected)) _selected = null;
            foreach (ItemDrop.ItemData item in items)
            {
                ItemDrop.ItemData captured = item;
                // The selected item's row is highlighted by reference identity. Clicking a row
                // selects its captured item.
                GameObject row = MakeButton(_list, "Angelic " + Loc(item.m_shared.m_name ?? "Item") + "  •  " + TypeName(item), Vector2.zero, new Vector2(350,54), ReferenceEquals(item, _selected) ? new Color(0.24f,0.30f,0.38f) : new Color(0.15f,0.17f,0.21f), delegate { Select(captured); });
                row.GetComponent<LayoutElement>().preferredHeight = 54;
                _rows.Add(row);
            }
            // This message stays until Select or an action result replaces it.
            if (items.Count == 0) _messageText.text = EternalLocalization.T("forge.no_items", "No upgradeable Angelic items in your inventory. Find or spawn an Angelic item first.");
            // Without a valid selection, the first listed item is chosen, so the details column
            // always describes an item while the list is non-empty.
            if (_selected == null && items.Count > 0) _selected = items[0];
            UpdateDetails();
        }
        private static string TypeName(ItemDrop.ItemData i)
        {
            // Item types whose name contains Weapon, plus Bow, read as Weapon. Helmet, Chest, Legs
            // and Shoulder read as Armor. Any other type shows its enum name, and a missing item
            // or missing shared data gives an empty string.
            string s = i != null && i.m_shared != null ? i.m_shared.m_itemType.ToString() : ""; if (s.Contains("Weapon") || s == "Bow") return "Weapon"; if (s == "Helmet" || s == "Chest" || s == "Legs" || s == "Shoulder") return "Armor"; return s;
        }
        /// <summary>
        /// The name is returned unchanged when there is no Localization instance or localizing
        /// throws.
        /// </summary>
        private static string Loc(string s) { try { return Localization.instance != null ? Localization.instance.Localize(s) : s; } catch { return s; } }
        /// <summary>
        /// Selecting clears the old result message and rebuilds the rows so the highlight moves.
        /// </summary>
        private void Select(ItemDrop.ItemData item) { _selected = item; _messageText.text = ""; RefreshItems(); }
        private void UpdateDetails()
        {
            // With nothing selected, both texts explain that, and the buttons keep their last
            // captions.
            if (_selected == null) { _selectedText.text = EternalLocalization.T("forge.no_selection", "No item selected"); _costText.text = EternalLocalization.T("forge.place_item", "Place an Angelic item in your inventory."); return; }
            _selectedText.text = EternalLocalization.F("forge.selected_item", "Angelic {0}\n{1}\nSelected: slot {2}", Loc(_selected.m_shared.m_name), TypeName(_selected), _slot);
            int slotCount = AngelicForge.SlotCount(_selected);
            _costText.text = AngelicForge.SlotSummary(_selected) + QualityGateNote();
            string blessingName = AngelicForge.BlessingNameFor(_selected);
            int held = AngelicForge.BlessingsHeld(Player.m_localPlayer, _selected);
            // Fail percentages come from configuration, rounded to whole numbers, and read 0 when
            // the entry is missing.
            int modFail = Mathf.RoundToInt(AngelicUpgradeGate.ModifierFailPercent != null ? AngelicUpgradeGate.ModifierFailPercent.Value : 0f);
            int rerollFail = Mathf.RoundToInt(AngelicUpgradeGate.RerollFailPercent != null ? AngelicUpgradeGate.RerollFailPercent.Value : 0f);
            // The chosen slot must already be unlocked. Example: _slot 3 on an item with 2 slots
            // dims both the modifier and the reroll buttons.
            bool slotValid = _slot <= slotCount;
            // The unlock cost is for slot slotCount + 1. At 4 slots nothing is left to unlock.
            int unlock = slotCount >= 4 ? 0 : AngelicForge.UnlockCost(slotCount + 1);
            // Buttons are never disabled. Style only dims them when the held blessings fall short
            // of 1 for a modifier, 3 for a reroll, or the unlock cost. Clicks still reach the
            // handlers, which pass the request to AngelicForge and show its message.
            Style(_modButton, EternalLocalization.F("forge.modifier_upgrade", "MODIFIER +1 (SLOT {0})", _slot), "1 " + blessingName + "  •  you have " + held + "  •  " + modFail + "% fail", slotValid && held >= 1);
            Style(_rerollButton, EternalLocalization.F("forge.reroll_slot", "REROLL SLOT {0}", _slot), "3 " + blessingName + "s  •  you have " + held + "  •  " + rerollFail + "% fail", slotValid && held >= 3);
            if (slotCount >= 4) Style(_unlockButton, EternalLocalization.T("forge.all_slots_unlocked", "ALL SLOTS UNLOCKED"), "", false);
            else Style(_unlockButton, EternalLocalization.F("forge.unlock_slot", "UNLOCK SLOT {0}", slotCount + 1), unlock + " " + blessingName + "s  •  you have " + held + "  •  " + modFail + "% fail", held >= unlock);
            // Slot buttons show gold for the chosen slot, blue-grey for unlocked slots and dark
            // grey for locked ones.
            for (int i = 0; i < 4; i++) if (_slotButtons[i] != null) _slotButtons[i].GetComponent<Image>().color = (i + 1) == _slot ? new Color(0.75f, 0.62f, 0.2f) : ((i + 1) <= slotCount ? new Color(0.18f,0.22f,0.28f) : new Color(0.12f,0.13f,0.16f));
        }

        private static void Style(GameObject button, string line1, string line2, bool can)
        {
            if (button == null) return;
            Text t = button.GetComponentInChildren<Text>();
            // The second line is appended only when it is non-empty. can picks the caption tint.
            if (t != null) { t.fontSize = 13; t.text = string.IsNullOrEmpty(line2) ? line1 : (line1 + "\n" + line2); t.color = can ? Afford : NoAfford; }
            Image image = button.GetComponent<Image>();
            // Keeps the button's RGB and changes only its alpha: 1 when affordable, 0.55
            // otherwise.
            if (image != null) image.color = new Color(image.color.r, image.color.g, image.color.b, can ? 1f : 0.55f);
        }

        private string QualityGateNote()
        {
            try
            {
                string ignored;
                // A note is added only when CanUpgrade refuses with a non-empty reason; the reason
                // text itself is not shown. Any exception yields no note.
                if (_selected != null && !AngelicUpgradeGate.CanUpgrade(_selected, out ignored) && !string.IsNullOrEmpty(ignored))
                    return "\nQuality upgrades: the Queen must fall first.";
            }
            catch { }
            return "";
        }
        private void RerollSelected()
        {
            if (_selected == null) { _messageText.text = EternalLocalization.T("forge.select_first", "Select an item first."); return; }
            // The message turns green on success and salmon on failure. RefreshItems then rebuilds
            // the rows and details so counts and slot states show the result.
            bool ok = AngelicForge.TryRerollSlotN(Player.m_localPlayer, _selected, _slot, out string message); _messageText.text = message; _messageText.color = ok ? new Color(0.55f,0.95f,0.68f) : new Color(1f,0.72f,0.58f); RefreshItems();
        }
        private void UnlockSecondSlot()
        {
            if (_selected == null) { _messageText.text = EternalLocalization.T("forge.select_first", "Select an item first."); return; }
            // Requests whatever slot comes next for the selected item, then shows the result and
            // rebuilds the list.
            bool ok = AngelicForge.TryUnlockNextSlot(Player.m_localPlayer, _selected, out string message); _messageText.text = message; _messageText.color = ok ? new Color(0.55f, 0.95f, 0.68f) : new Color(1f, 0.72f, 0.58f); RefreshItems();
        }
        private void UpgradeQualitySelected()
        {
            if (_selected == null) { _messageText.text = EternalLocalization.T("forge.select_first", "Select an item first."); return; }
            bool ok = AngelicForge.TryUpgradeQuality(Player.m_localPlayer, _selected, out string message); _messageText.text = message; _messageText.color = ok ? new Color(0.55f, 0.95f, 0.68f) : new Color(1f, 0.72f, 0.58f); RefreshItems();
        }
        private void UpgradeSelected()
        {
            if (_selected == null) { _messageText.text = EternalLocalization.T("forge.select_first", "Select an item first."); return; }
            // Raises the selected slot by one through AngelicForge, then shows the result and
            // rebuilds the list.
            bool ok = AngelicForge.TryUpgradeSlot(Player.m_localPlayer, _selected, _slot, out string message); _messageText.text = message; _messageText.color = ok ? new Color(0.55f,0.95f,0.68f) : new Color(1f,0.72f,0.58f); RefreshItems();
        }
        private GameObject Panel(Transform parent, string name, Color color)
        {
            // A plain coloured Image used as the background for each section.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false); go.GetComponent<Image>().color = color; return go;
        }
        private Text TextAt(Transform parent, string value, int size, Vector2 pos, Vector2 dimensions, Color color, TextAnchor anchor)
        {
            // The text is centred on the parent, and pos is an offset from that centre. It wraps
            // horizontally and overflows vertically, so long messages are not cut off.
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text)); go.transform.SetParent(parent, false); RectTransform rectTransform = go.GetComponent<RectTransform>(); rectTransform.pivot = rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(0.5f,0.5f); rectTransform.anchoredPosition = pos; rectTransform.sizeDelta = dimensions; Text text = go.GetComponent<Text>(); text.font = _font; text.fontSize = size; text.text = value; text.color = color; text.alignment = anchor; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Overflow; return text;
        }
        private GameObject MakeButton(Transform parent, string caption, Vector2 pos, Vector2 size, Color color, System.Action click)
        {
            // Item rows are anchored by VerticalLayoutGroup; other buttons are centered.
            GameObject go = new GameObject("Button_" + caption, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            RectTransform rectTransform = go.GetComponent<RectTransform>();
            rectTransform.sizeDelta = size;
            // Rows under _list stretch across the top. pos is ignored there because the layout
            // group places them.
            if (parent == _list)
            {
                rectTransform.anchorMin = new Vector2(0, 1);
                rectTransform.anchorMax = new Vector2(1, 1);
                rectTransform.pivot = new Vector2(0.5f, 1);
            }
            else
            {
                rectTransform.pivot = rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                rectTransform.anchoredPosition = pos;
            }
            // The Image is the button's target graphic, so the Button's colour transitions act on
            // it.
            Image image = go.GetComponent<Image>(); image.color = color; Button button = go.GetComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(delegate { click(); });
            // The caption does not take raycasts, so clicks land on the button's Image.
            Text text = TextAt(go.transform, caption, 15, Vector2.zero, size, new Color(0.90f,0.93f,0.97f), TextAnchor.MiddleCenter); text.fontStyle = FontStyle.Bold; text.raycastTarget = false; return go;
        }
        /// <summary>
        /// Fills the parent rect exactly, with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }
    }
}
