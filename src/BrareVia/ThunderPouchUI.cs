/*
 * Builds and positions the purse pockets panel, which sits next to whichever window it docks to.
 * Refresh does its work at most once per frame. It decides whether the panel is shown and builds
 * the canvas lazily through Build. When the list of pouch prefabs changes it rebuilds the pouch
 * rows through Rows, and it rewrites count texts only when a value changes. It places the panel in
 * screen pixels, then converts them to canvas units. Two drag paths share the saved offset in
 * ThunderPouch.PanelOffset: a Ctrl + click polled in Drag, and EventSystem drags that PouchDrag
 * forwards to BeginDrag, DragTo and EndDrag. Errors are logged at most every 30 seconds, and a
 * half-built panel is torn down so the next call builds it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia;

/// <summary>
/// The purse pockets panel: the coin purse and one row per pouch, each with
/// Put / withdraw buttons. It sits beside the player inventory, or beside the
/// trader window, the Thor talk window or the skill tree when one of those is open.
/// </summary>
// ─── Its default position is just to the left of the vanilla player panel; dragging it
//     (or Ctrl + drag) moves it, and the offset is saved in the config.
internal sealed class ThunderPouchUI : MonoBehaviour {
    /// <summary>
    /// Row height in canvas units; the coin row and each pouch row take one RowH, stacked downward.
    /// </summary>
    private const float RowH = 34f;
    /// <summary>
    /// Distance from the top of the content box down to the coin row.
    /// </summary>
    private const float Top = 30f;
    private const float Width = 268f;
    /// <summary>
    /// Inset of the content box from every edge of the panel background.
    /// </summary>
    private const float Pad = 16f;

    /// <summary>
    /// Set in Awake, so it holds whichever instance woke last.
    /// </summary>
    internal static ThunderPouchUI Instance;

    private Text _coinCount;
    private Canvas _canvas;
    private CanvasScaler _scaler;
    private RectTransform _panel;
    private RectTransform _box;
    /// <summary>
    /// Comma-joined prefab names of the pouches last laid out; only a change in this string
    /// rebuilds the rows.
    /// </summary>
    private string _layout;
    private List<Pocket> _pockets;
    /// <summary>
    /// Unscaled time at which the pouch list is read again; reset to 0 while hidden, so reopening
    /// reads it at once.
    /// </summary>
    private float _pocketsAt;
    private bool _dragging;
    private Vector2 _from;
    /// <summary>
    /// Offset saved in config when the drag began; _from is the mouse position at that moment and
    /// _now is the live offset, all in unscaled canvas units.
    /// </summary>
    private Vector2 _start;
    private Vector2 _now;
    private float _skinAt;
    /// <summary>
    /// Config entry held during an EventSystem drag from PouchDrag; non-null means that drag is in
    /// progress.
    /// </summary>
    private ConfigEntry<Vector2> _held;

    private readonly List<(Pocket pocket, Text count)> _rows = new List<(Pocket pocket, Text count)>();
    /// <summary>
    /// Last count written to each row's text; Rows clears it, so new rows get their text on the
    /// next pass.
    /// </summary>
    private readonly Dictionary<Pocket, int> _shown = new Dictionary<Pocket, int>();
    private int _lastRefreshFrame = -1;
    /// <summary>
    /// Sentinel, so the first refresh writes the coin text unless the balance is itself
    /// int.MinValue.
    /// </summary>
    private int _shownCoinBalance = int.MinValue;
    /// <summary>
    /// Starts far in the past, so the first error is logged at once.
    /// </summary>
    private float _errAt = -100f;
    /// <summary>
    /// Scale factor from the last Drag call; DragTo divides mouse movement by it.
    /// </summary>
    private float _sf = 1f;

    /// <summary>The world-space corners of the window the panel docks to, refilled on
    /// every refresh: the panel lines up next to it whatever the resolution or scale.</summary>
    private static readonly Vector3[] _anchorCorners = new Vector3[4];
    /// <summary>Corners of the store tabs or quests panel, so the panel is not put over them.</summary>
    private static readonly Vector3[] _extraCorners = new Vector3[4];

    private void Awake() {
        Instance = this;
    }

    internal void Refresh() {
        int frame = Time.frameCount;
        // Guards against a second call in the same frame, which would redo layout and raycast
        // work.
        if (_lastRefreshFrame == frame) {
            return;
        }
        _lastRefreshFrame = frame;
        try {
            // The docking targets are exclusive, in the order trader, then Thor, then skill tree,
            // so at most one of the three is true.
            bool trader = ThunderPouch.TraderWindowOpen;
            bool thor = !trader && ThunderPouch.ThorTalkOpen;
            bool tree = !trader && !thor && ThunderPouch.DockToTree;
            // With StartClosed set and the panel docked to the inventory, a closed inventory marks
            // the panel closed, so the next time the inventory opens it starts without the panel.
            if (!trader && !thor && !tree && ThunderPouch.StartClosed != null && ThunderPouch.StartClosed.Value && !InventoryGui.IsVisible()) {
                ThunderPouch.UserClosed = true;
            }
            // In inventory docking the panel also stays hidden while the store or a chest is open.
            bool show = ThunderPouch.Allowed && !ThunderPouch.UserClosed && Player.m_localPlayer != null
                && (trader || thor || (tree ? EternalSkillTree.IsOpen : InventoryGui.IsVisible() && !StoreGui.IsVisible() && !ThunderPouch.ChestOpen));
            if (!show) {
                if (_canvas != null && _canvas.enabled) {
                    _canvas.enabled = false;
                }
                _pocketsAt = 0f;
                return;
            }

            // Uses unscaled time, so the half-second re-read still runs while the game's time
            // scale is 0.
            if (_pockets == null || Time.unscaledTime >= _pocketsAt) {
                _pocketsAt = Time.unscaledTime + 0.5f;
                _pockets = ThunderPouch.All;
                // For pouches with prefabs A and B this gives "A,B"; count changes leave it equal,
                // and only added, removed or reordered pouches trigger Rows.
                string layout = string.Join(",", _pockets.Select(x => x.Prefab).ToArray());
                if (layout != _layout) {
                    _layout = layout;
                    // Build must come first because Rows writes into _box and resizes _panel.
                    if (_canvas == null) {
                        Build();
                    }
                    Rows(_pockets);
                }
            }
            // With no pouches the whole panel is hidden, coin row included.
            if (_pockets.Count == 0) {
                if (_canvas != null && _canvas.enabled) {
                    _canvas.enabled = false;
                }
                return;
            }
            // Covers a canvas torn down by the error path within the half-second window; its rows
            // return on the next re-read, because that path cleared _layout.
            if (_canvas == null) {
                Build();
            }

            if (_coinCount != null) {
                int balance = CoinPurse.Balance;
                // Writes the text only on change, which avoids a string and a text rebuild every
                // frame; 12345 shows as "12,345 coins / ∞" in an English culture.
                if (_shownCoinBalance != balance) {
                    _shownCoinBalance = balance;
                    _coinCount.text = balance.ToString("N0") + " coins / ∞";
                }
            }
            foreach (var row in _rows) {
                Pocket pocket = row.pocket;
                int count = pocket.Count;
                // Also true for a pocket not yet in _shown, so every fresh row gets its text.
                if (!_shown.TryGetValue(pocket, out int was) || was != count) {
                    _shown[pocket] = count;
                    row.count.text = string.Format("{0:N0} / {1:N0}", count, pocket.Capacity);
                }
            }

            // Picks the window with the same precedence as the flags above.
            RectTransform anchor = trader ? TraderWindow.Window()
                : thor ? ThorTalk.WindowRect
                : tree ? EternalSkillTree.WindowRect
                : InventoryGui.instance != null ? InventoryGui.instance.m_player : null;
            if (anchor == null) {
                _canvas.enabled = false;
                return;
            }
            // Sorting order is 32061 when docked to the skill tree or Thor window and 21000
            // otherwise, the value Build also starts with.
            _canvas.sortingOrder = tree || thor ? 32061 : 21000;

            Vector3[] corners = _anchorCorners;
            // Unity fills the corners in the order bottom-left, top-left, top-right, bottom-right,
            // which is why indices 1, 2 and 0 are read below.
            anchor.GetWorldCorners(corners);
            Canvas anchorCanvas = anchor.GetComponentInParent<Canvas>();
            // A screen-space overlay canvas needs a null camera for WorldToScreenPoint; any other
            // render mode uses the root canvas's camera.
            Camera cam = anchorCanvas != null && anchorCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? anchorCanvas.rootCanvas.worldCamera : null;
            Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            // Guards the division when converting to canvas units below.
            float scale = _canvas.scaleFactor > 0.01f ? _canvas.scaleFactor : 1f;
            Vector2 size = _panel.sizeDelta * scale;
            Vector2 pos;

            // The panel goes left of the trader window with an 8-unit gap. For example, at scale 1
            // with topLeft.x 200 and width 300, x is -108, which is under 4, so it moves right of
            // the rightmost of the window, the store tabs and the quests panel.
            if (trader) {
                pos = new Vector2(topLeft.x - size.x - 8f * scale, topLeft.y);
                if (pos.x < 4f) {
                    float right = topRight.x;
                    RectTransform tabs = ThorStoreTabsUI.Shown;
                    if (tabs != null && tabs.gameObject.activeInHierarchy) {
                        tabs.GetWorldCorners(_extraCorners);
                        Canvas tabsCanvas = tabs.GetComponentInParent<Canvas>();
                        Camera tabsCam = tabsCanvas != null && tabsCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? tabsCanvas.rootCanvas.worldCamera : null;
                        right = Mathf.Max(right, RectTransformUtility.WorldToScreenPoint(tabsCam, _extraCorners[2]).x);
                    }
                    RectTransform quests = ThorQuestsUI.Shown;
                    if (quests != null && quests.gameObject.activeInHierarchy) {
                        quests.GetWorldCorners(_extraCorners);
                        Canvas questsCanvas = quests.GetComponentInParent<Canvas>();
                        Camera questsCam = questsCanvas != null && questsCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? questsCanvas.rootCanvas.worldCamera : null;
                        right = Mathf.Max(right, RectTransformUtility.WorldToScreenPoint(questsCam, _extraCorners[2]).x);
                    }
                    pos = new Vector2(right + 8f * scale, topRight.y);
                }
            }
            else if (thor) {
                // Thor's window and the skill tree try the right side first and fall back to the
                // left when the panel would run past the screen edge.
                pos = new Vector2(topRight.x + 8f * scale, topRight.y);
                if (pos.x + size.x > Screen.width - 4f) {
                    pos = new Vector2(topLeft.x - size.x - 8f * scale, topLeft.y);
                }
            }
            else if (tree) {
                pos = new Vector2(topRight.x + 8f * scale, topRight.y);
                if (pos.x + size.x > Screen.width - 4f) {
                    pos = new Vector2(topLeft.x - size.x - 8f * scale, topLeft.y);
                }
            }
            else if (ThunderPouch.DockBottom) {
                // The pivot is the top-left corner, so the panel hangs 48 units below the
                // inventory's bottom-left corner.
                pos = new Vector2(bottomLeft.x, bottomLeft.y - 48f * scale);
            }
            else {
                // The default is left of the inventory with a 10-unit gap; if that goes off
                // screen, it moves 100 units right of the inventory.
                pos = new Vector2(topLeft.x - size.x - 10f * scale, topLeft.y);
                if (pos.x < 4f) {
                    pos = new Vector2(topRight.x + 100f * scale, topRight.y);
                }
            }

            // Only the inventory and skill-tree docks take the user's drag offset; the trader and
            // Thor positions are fixed.
            if (!trader && !thor) {
                pos += Drag(scale);
            }
            // Because the pivot is at the top, y is the panel's top edge; keeping it at least
            // size.y + 4 keeps the bottom on screen.
            pos.x = Mathf.Clamp(pos.x, 4f, Screen.width - size.x - 4f);
            pos.y = Mathf.Clamp(pos.y, size.y + 4f, Screen.height - 4f);
            // Anchors are at the bottom-left, so screen pixels divided by the scale factor give
            // the canvas position; at scale 1.5, (600, 900) becomes (400, 600).
            _panel.anchoredPosition = pos / scale;

            bool wasHidden = !_canvas.enabled;
            _canvas.enabled = true;
            // Restyles on the first visible frame and then every half second; a styling failure is
            // ignored so it cannot hide the panel.
            if (wasHidden || Time.unscaledTime >= _skinAt) {
                _skinAt = Time.unscaledTime + 0.5f;
                try {
                    InventoryLook.RefreshPanel(_panel);
                }
                catch {
                }
                try {
                    ButtonSkin.Skin(_panel, null, null);
                }
                catch {
                }
            }
        }
        catch (Exception ex) {
            // Hides the panel so a broken layout is not left on screen.
            if (_canvas != null && _canvas.enabled) {
                _canvas.enabled = false;
            }
            if (Time.unscaledTime - _errAt > 30f) {
                _errAt = Time.unscaledTime;
                BrareViaPlugin.Log.LogWarning("Purse pockets panel: " + ex.Message);
            }
            // A panel missing its background or content box cannot be repaired, so the canvas is
            // destroyed and the fields are cleared; the next call builds it again and rebuilds the
            // rows.
            if (_panel == null || _box == null) {
                try {
                    if (_canvas != null) {
                        UnityEngine.Object.Destroy(_canvas.gameObject);
                    }
                }
                catch {
                }
                _canvas = null;
                _panel = null;
                _box = null;
                _layout = null;
            }
        }
    }

    /// <summary>Ctrl + drag on the panel moves it; the offset is saved when the button is let go.</summary>
    private Vector2 Drag(float sf) {
        // Returns the offset in screen pixels; the offset itself is kept in unscaled units. With
        // sf 2, a mouse move of 100 px gives an offset change of 50, which is returned as 100 px.
        _sf = sf;
        Vector2 mouse = Input.mousePosition;
        if (_dragging) {
            // Releasing the button ends a Ctrl drag and saves the last offset to config.
            if (!Input.GetMouseButton(0)) {
                _dragging = false;
                ThunderPouch.PanelOffset.Value = _now;
            }
            else {
                _now = _start + (mouse - _from) / sf;
            }
            return _now * sf;
        }
        // An EventSystem drag is in progress, so its live offset is used instead of the saved one.
        if (_held != null) {
            return _now * sf;
        }
        // A Ctrl drag starts only on a left-button press that lands inside the panel; the null
        // camera matches the overlay canvas.
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(_panel, mouse, null)) {
            _dragging = true;
            _from = mouse;
            _start = _now = ThunderPouch.PanelOffset.Value;
        }
        return ThunderPouch.PanelOffset.Value * sf;
    }

    internal void BeginDrag(Vector2 mouse) {
        // Ignored while a Ctrl drag is running, so the two paths never both drive _now.
        if (_dragging) {
            return;
        }
        _held = ThunderPouch.PanelOffset;
        _from = mouse;
        _start = _now = _held.Value;
    }

    internal void DragTo(Vector2 mouse) {
        if (_held != null) {
            // Uses the scale factor stored by Drag, floored at 0.01 so the division stays finite.
            _now = _start + (mouse - _from) / Mathf.Max(0.01f, _sf);
        }
    }

    internal void EndDrag() {
        if (_held == null) {
            return;
        }
        // Commits the offset to config; clearing _held hands positioning back to the saved value
        // in Drag.
        _held.Value = _now;
        _held = null;
    }

    private void Build() {
        GameObject root = new GameObject("EternalThunderPouch");
        // Kept across scene loads, so the canvas outlives the scene that was active when it was
        // built.
        UnityEngine.Object.DontDestroyOnLoad(root);
        _canvas = root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 21000;
        _scaler = root.AddComponent<CanvasScaler>();
        // The canvas scales from a 1920x1080 reference, weighting width and height equally.
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _scaler.referenceResolution = new Vector2(1920f, 1080f);
        _scaler.matchWidthOrHeight = 0.5f;
        // Needed for the buttons and PouchDrag to receive pointer events.
        root.AddComponent<GraphicRaycaster>();

        GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
        panelGo.transform.SetParent(root.transform, false);
        _panel = (RectTransform)panelGo.transform;
        // Anchors at the bottom-left and pivot at the top-left: Refresh's pixel maths relies on
        // exactly this.
        _panel.anchorMin = _panel.anchorMax = Vector2.zero;
        _panel.pivot = new Vector2(0f, 1f);
        // A placeholder size; Rows sets the real height from the number of pouches.
        _panel.sizeDelta = new Vector2(300f, 192f);
        panelGo.GetComponent<Image>().color = new Color(0.08f, 0.06f, 0.04f, 0.88f);
        panelGo.GetComponent<Image>().raycastTarget = true;
        panelGo.AddComponent<PouchDrag>().Ui = this;

        GameObject content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(_panel, false);
        _box = (RectTransform)content.transform;
        _box.anchorMin = Vector2.zero;
        _box.anchorMax = Vector2.one;
        _box.offsetMin = new Vector2(Pad, Pad);
        _box.offsetMax = new Vector2(-Pad, -Pad);

        Label(_box, "Pouch", 15, new Vector2(10f, -6f), new Vector2(248f, 20f), VikingStyle.Title, TextAnchor.MiddleCenter);

        GameObject coinRow = new GameObject("CoinRow", typeof(RectTransform));
        coinRow.transform.SetParent(_box, false);
        RectTransform row = (RectTransform)coinRow.transform;
        // The coin row takes the first RowH below Top; pouch rows follow it.
        row.pivot = row.anchorMax = row.anchorMin = new Vector2(0f, 1f);
        row.anchoredPosition = new Vector2(0f, -Top);
        row.sizeDelta = new Vector2(Width, RowH);

        Image icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.transform.SetParent(row, false);
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        Sprite sprite = null;
        try {
            // Uses the coin prefab's first icon; any failure leaves the sprite null.
            Sprite[] icons = CoinPurse.CoinPrefab()?.m_itemData?.m_shared?.m_icons;
            if (icons != null && icons.Length != 0) {
                sprite = icons[0];
            }
        }
        catch {
        }
        icon.sprite = sprite;
        if (sprite == null) {
            // With no sprite the image is made fully transparent, so no white square shows.
            icon.color = new Color(1f, 1f, 1f, 0f);
        }
        RectTransform iconRt = icon.rectTransform;
        iconRt.pivot = iconRt.anchorMax = iconRt.anchorMin = new Vector2(0f, 1f);
        iconRt.anchoredPosition = new Vector2(8f, -3f);
        iconRt.sizeDelta = new Vector2(28f, 28f);

        Label(row, "Coins", 11, new Vector2(40f, -1f), new Vector2(104f, 15f), VikingStyle.Dim, TextAnchor.MiddleCenter);
        _coinCount = Label(row, "", 13, new Vector2(40f, -15f), new Vector2(104f, 17f), new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleCenter);

        ButtonAt(row, "Put", new Vector2(146f, -4f), 36f, delegate {
            Player player = Player.m_localPlayer;
            if (player == null) {
                return;
            }
            // Deposits every coin the bag holds and reports the amount, or "Nothing to deposit."
            // when none were moved.
            int deposited = CoinPurse.DepositBag(player, int.MaxValue);
            player.Message(MessageHud.MessageType.Center, deposited > 0 ? string.Format("Deposited {0} coins.", deposited) : "Nothing to deposit.", 0, null, false);
        });
        ButtonAt(row, "100", new Vector2(184f, -4f), 36f, delegate {
            CoinPurse.Withdraw(Player.m_localPlayer, 100);
        });
        ButtonAt(row, "All", new Vector2(222f, -4f), 38f, delegate {
            // The balance is read when the button is clicked, not when the panel is built.
            CoinPurse.Withdraw(Player.m_localPlayer, CoinPurse.Balance);
        });

        try {
            InventoryLook.RegisterForSkinning(_panel, 98);
        }
        catch {
        }
        try {
            InventoryLook.RefreshPanel(_panel);
        }
        catch {
        }
    }

    /// <summary>One row per pouch under the coin row; the panel grows to fit them.</summary>
    private void Rows(List<Pocket> pockets) {
        // Removes only children whose names start with "Row ", which keeps the title and the coin
        // row; the loop runs backwards by index.
        for (int e = _box.childCount - 1; e >= 0; e--) {
            Transform child = _box.GetChild(e);
            if (child.name.StartsWith("Row ")) {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        _rows.Clear();
        _shown.Clear();
        float local = -Top;
        // The first pouch row sits one RowH below the coin row, at -30 - 34 = -64.
        local -= RowH;

        foreach (Pocket v in pockets) {
            GameObject rowGo = new GameObject("Row " + v.Prefab, typeof(RectTransform));
            rowGo.transform.SetParent(_box, false);
            RectTransform row = (RectTransform)rowGo.transform;
            var rowAnchor = row.anchorMax = row.pivot = new Vector2(0f, 1f);
            row.anchorMin = rowAnchor;
            row.anchoredPosition = new Vector2(0f, local);
            row.sizeDelta = new Vector2(Width, RowH);
            Image image = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            image.transform.SetParent(row, false);
            image.sprite = v.Icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            if (image.sprite == null) {
                image.color = new Color(1f, 1f, 1f, 0f);
            }
            RectTransform iconRt = image.rectTransform;
            var iconAnchor = iconRt.anchorMax = iconRt.pivot = new Vector2(0f, 1f);
            iconRt.anchorMin = iconAnchor;
            iconRt.anchoredPosition = new Vector2(8f, -3f);
            iconRt.sizeDelta = new Vector2(28f, 28f);
            Text shownText = Label(row, v.Shown, 11, new Vector2(40f, -1f), new Vector2(104f, 15f), VikingStyle.Dim, TextAnchor.MiddleCenter);
            shownText.horizontalOverflow = HorizontalWrapMode.Wrap;
            shownText.verticalOverflow = VerticalWrapMode.Truncate;
            shownText.resizeTextForBestFit = true;
            shownText.resizeTextMinSize = 8;
            shownText.resizeTextMaxSize = 11;
            Text count = Label(row, "", 13, new Vector2(40f, -15f), new Vector2(104f, 17f), new Color(0.6f, 0.85f, 1f), TextAnchor.MiddleCenter);
            _rows.Add((v, count));
            // Each row's buttons close over their own pouch.
            Pocket pocket = v;
            ButtonAt(row, "Put", new Vector2(146f, -4f), 36f, delegate {
                pocket.Put(Player.m_localPlayer, int.MaxValue, false);
            });
            ButtonAt(row, "10", new Vector2(184f, -4f), 36f, delegate {
                pocket.Withdraw(Player.m_localPlayer, 10, true, false);
            });
            ButtonAt(row, "All", new Vector2(222f, -4f), 38f, delegate {
                // The count is read at click time, so All takes whatever the pouch holds then.
                pocket.Withdraw(Player.m_localPlayer, pocket.Count, true, false);
            });
            local -= RowH;
        }

        // Height covers Top, the coin row plus each pouch row, and 40 more units; for two pouches
        // that is 30 + 3 × 34 + 8 + 32 = 172.
        _panel.sizeDelta = new Vector2(300f, Top + (pockets.Count + 1) * RowH + 8f + 32f);
    }

    /// <summary>Label; centred text in a box at least 100 wide wraps and shrinks to fit.</summary>
    private static Text Label(RectTransform parent, string s, int size, Vector2 pos, Vector2 box, Color col, TextAnchor a) {
        GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        Text text = go.GetComponent<Text>();
        text.font = VikingStyle.Font();
        text.fontSize = size;
        text.color = col;
        text.text = s;
        text.alignment = a;
        text.raycastTarget = false;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        // Only centred text in a box at least 100 wide wraps and shrinks, down to size 7; button
        // labels are 38 or narrower, so they overflow instead.
        if (a == TextAnchor.MiddleCenter && box.x >= 100f) {
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 7;
            text.resizeTextMaxSize = size;
        }

        RectTransform local = text.rectTransform;
        // The text is placed from its parent's top-left corner, like the rows and icons.
        var c = local.pivot = new Vector2(0f, 1f);
        local.anchorMax = (local.anchorMin = c);
        local.anchoredPosition = pos;
        local.sizeDelta = box;
        return text;
    }

    /// <summary>Button in the Viking style; a failing click is logged, not thrown.</summary>
    private static void ButtonAt(RectTransform parent, string label, Vector2 pos, float w, Action click) {
        GameObject gameObject = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        gameObject.transform.SetParent(parent, false);
        RectTransform rectTransform = (RectTransform)gameObject.transform;

        var anchor = new Vector2(0f, 1f);
        rectTransform.pivot = (rectTransform.anchorMax = (rectTransform.anchorMin = anchor));
        rectTransform.anchoredPosition = pos;
        rectTransform.sizeDelta = new Vector2(w, 26f);

        Image image = gameObject.GetComponent<Image>();
        image.color = VikingStyle.ButtonBg;
        Button button = gameObject.GetComponent<Button>();
        button.targetGraphic = image;
        // Wraps the click so an exception is logged with the "Purse pockets:" prefix instead of
        // escaping the UI event.
        button.onClick.AddListener(delegate {
            try {
                click();
            }
            catch (Exception ex) {
                BrareViaPlugin.Log.LogWarning("Purse pockets: " + ex.Message);
            }
        });

        Text text = Label(rectTransform, label, 12, Vector2.zero, new Vector2(w, 26f), VikingStyle.TextCol, TextAnchor.MiddleCenter);

        // The label is stretched to fill the whole button, which replaces the placement Label gave
        // it.
        RectTransform labelRt = text.rectTransform;
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = (labelRt.offsetMax = Vector2.zero);
        try {
            // If styling fails the button keeps its plain background colour and still works.
            VikingStyle.StyleButton(button, text, VikingStyle.ButtonBg, VikingStyle.TextCol, 0, 0, true);
        }
        catch {
        }
    }

    /// <summary>Plain drag on the panel background moves it.</summary>
    internal sealed class PouchDrag : MonoBehaviour, IBeginDragHandler, IEventSystemHandler, IDragHandler, IEndDragHandler {
        /// <summary>
        /// Set by Build; the null-conditional calls below skip forwarding while it is unset.
        /// </summary>
        public ThunderPouchUI Ui;

        public void OnBeginDrag(PointerEventData e) {
            // Only the left button starts a drag. OnDrag and OnEndDrag do not check the button,
            // but DragTo and EndDrag do nothing unless BeginDrag has set _held.
            if (e.button == PointerEventData.InputButton.Left) {
                Ui?.BeginDrag(e.position);
            }
        }

        public void OnDrag(PointerEventData e) {
            Ui?.DragTo(e.position);
        }

        public void OnEndDrag(PointerEventData e) {
            Ui?.EndDrag();
        }
    }
}
