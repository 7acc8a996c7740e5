/*
 * While the trader window is visible, this component restyles the window's background each
 * LateUpdate with the inventory skin's panel colour and rune frame. When the skin is off, it puts
 * back the sprite, colour, material and type it captured from that background. Refresh drives
 * everything: it finds the background image, captures its originals, hides the coin strip through
 * CoinBar, and applies the look. When the tabs strip is shown in one-window mode, it also builds a
 * frame child through OneFrame, hides the store's big images and retitles the window. The _state
 * string holds the last applied look, so frame and outline work is redone only when it changes.
 * The scanning helpers throttle themselves on unscaled time, and an exception escaping Refresh
 * logs a warning and disables the component.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia {
// Puts the trader window into the dark-leather-and-runes look of the
// inventory, overriding the game's background sprite and transparent panels.
// Off, or skin Game: the game's own art, untouched.
internal sealed class StoreSkin : MonoBehaviour {

    /// <summary>
    /// Read in Refresh without a null check, so Init must bind it before the component first
    /// updates.
    /// </summary>
    internal static ConfigEntry<bool> Skinned;

    /// <summary>
    /// Key of the look last applied. An empty string forces a redo, "game" and "game1" mark the two
    /// restored looks, and anything else is the borders|ring|carve string built at the end of
    /// Refresh.
    /// </summary>
    private string _state = "";
    /// <summary>
    /// The background image in use; _sprite, _color, _mat and _type hold its values from before any
    /// skinning, and _kept false means they are captured on the next Refresh.
    /// </summary>
    private Image _img;
    private Sprite _sprite;
    private Color _color;
    private Material _mat;
    private Image.Type _type;
    private bool _kept;

    // the skin covers every transparent panel inside the trader window too (Beyond's trader window, its list
    // area and bank box, and other mods' panels in the store): the one visible sheet
    internal static ConfigEntry<bool> SkinInner;
    /// <summary>
    /// Unscaled time before which InnerPanels only repaints the panels it already knows, instead of
    /// rescanning.
    /// </summary>
    private float _innerAt;

    // the place above the window, where the quest sheet lives
    internal static bool FrameShown;
    /// <summary>
    /// Published copy of _frame for other code, set by OneFrame and set back to null by Refresh
    /// when the frame is off.
    /// </summary>
    internal static RectTransform FrameRt;
    private RectTransform _frame;
    private Image _back;
    private float _woodCheckAt;
    /// <summary>
    /// Cached title transform, and the text it had before it was set to "Thor", so it can be put
    /// back.
    /// </summary>
    private Transform _titleT;
    private string _titleWas;

    // the trader window's own coin strip at the bottom: your coin chip and the bank box already show your
    // coins, so the strip is the extra thing
    internal static ConfigEntry<bool> HideCoinBar;
    /// <summary>
    /// Objects this component deactivated; they are reactivated and the list is emptied when
    /// HideCoinBar is turned off.
    /// </summary>
    private readonly List<GameObject> _coinHidden = new List<GameObject>();
    /// <summary>
    /// Instance IDs of purse texts already given their own canvas, so the Canvas is added and set
    /// up once per text.
    /// </summary>
    private readonly HashSet<int> _purseDone = new HashSet<int>();
    private readonly List<Graphic> _belowHidden = new List<Graphic>();
    /// <summary>
    /// Unscaled time before which CoinBar does nothing; _coinLogged makes the hiding list print
    /// once per component.
    /// </summary>
    private float _coinAt;
    private bool _coinLogged;

    internal static float OpacityValue
    {
        get { return InventoryLook.Opacity; }
    }

    /// <summary>
    /// Binds the three entries under the Vault section; the skin code reads Skinned and SkinInner,
    /// so this must run first.
    /// </summary>
    internal static void Init(ConfigFile cfg) {
        Skinned = cfg.Bind("Vault", "Skinned", true, EternalLocalization.ConfigText(
            "The trader window wears your inventory skin (Window settings: Inventory skin). Off, or skin Game: the game's own look."));
        HideCoinBar = cfg.Bind("Vault", "HideCoinBar", true, EternalLocalization.ConfigText(
            "Hide the coin strip at the bottom of trader windows (your coin icon and count, and the bank box with the gold coin): the pouch beside the window already shows your coins. The merchant's own purse line stays. Needs a restart of the trader window (close and open it)."));
        SkinInner = cfg.Bind("Vault", "SkinInnerPanels", true, EternalLocalization.ConfigText(
            "Every big panel inside the trader window wears your skin too (Beyond's trader window, its list area and bank box, other mods' panels in the store). Off: only the window's own background."));
    }

    // the merchant's purse words stay readable: drawn unwrapped, above the art beneath them
    void PurseLine(RectTransform win) {
        // Only active texts are scanned, and a text qualifies when its shown words contain "purse"
        // in any letter case.
        foreach (Text t in win.GetComponentsInChildren<Text>(false)) {
            if (t == null || t.text == null || t.text.IndexOf("purse", StringComparison.OrdinalIgnoreCase) < 0) {
                continue;
            }
            // HashSet.Add returns false for an ID already handled, which skips texts set up on an
            // earlier pass.
            if (!_purseDone.Add(t.GetInstanceID())) {
                continue;
            }
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // The text gets its own canvas sorted 20 above its parent canvas, so with a parent at
            // order 5 it draws at 25, above the art around it; SetAsLastSibling also puts it last
            // among its siblings.
            Canvas parent = t.GetComponentInParent<Canvas>();
            Canvas own = t.GetComponent<Canvas>() ?? t.gameObject.AddComponent<Canvas>();
            own.overrideSorting = true;
            own.sortingOrder = (parent != null ? parent.sortingOrder : 0) + 20;
            t.transform.SetAsLastSibling();
        }
    }

    // the small graphics below the buy line are hidden; the kept parts, the purse words, the frame and the
    // backdrop of the window stay
    void BelowBuy(StoreGui gui, RectTransform win, List<Transform> keep, bool hide) {
        // The undo path: every graphic this method disabled is re-enabled and forgotten. The keep
        // list is never read here, which is why CoinBar can pass null.
        if (!hide || gui.m_buyButton == null) {
            foreach (Graphic g in _belowHidden) {
                if (g != null) {
                    g.enabled = true;
                }
            }
            _belowHidden.Clear();
            return;
        }
        Vector3[] fc = new Vector3[4];
        ((RectTransform)gui.m_buyButton.transform).GetWorldCorners(fc);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so this is the
        // bottom edge of the buy button in world space.
        float buyY = fc[0].y;
        Vector3[] wc = new Vector3[4];
        win.GetWorldCorners(wc);
        // World width of the window, from the bottom-left x to the top-right x.
        float winW = wc[2].x - wc[0].x;
        Vector3[] fc2 = new Vector3[4];
        foreach (Graphic g in gui.GetComponentsInChildren<Graphic>(false)) {
            // Disabled graphics, the window itself and any ancestor of the window are skipped, so
            // the backdrop the window sits on stays.
            if (g == null || !g.enabled || g.transform == win || win.IsChildOf(g.transform)) {
                continue;
            }
            Transform tr = g.transform;
            bool part = false;
            for (int i = 0; i < keep.Count; i++) {
                // IsChildOf is also true for the transform itself, so a kept part and everything
                // under it stay.
                if (keep[i] != null && (tr == keep[i] || tr.IsChildOf(keep[i]))) {
                    part = true;
                    break;
                }
            }
            if (part) {
                continue;
            }
            Text txt = g as Text;
            if (txt != null && txt.text != null && txt.text.IndexOf("purse", StringComparison.OrdinalIgnoreCase) >= 0) {
                continue;
            }
            if (tr.GetComponentInParent<RuneFrame>() != null) {
                continue;
            }
            string nm = tr.name.ToLowerInvariant();
            if (nm.Contains("frame") || nm.Contains("border") || nm.Contains("rune") || nm.Contains("skin")
                || nm.Contains("corner") || nm.Contains("bkg") || nm.Contains("background") || nm.Contains("back")) {
                continue;
            }
            g.rectTransform.GetWorldCorners(fc2);
            // Graphics whose vertical centre is above the bottom of the buy button stay. With buyY
            // at 110, a graphic spanning 100 to 140 has its centre at 120 and is kept.
            if ((fc2[0].y + fc2[1].y) * 0.5f > buyY) {
                continue;
            }
            // Wide strips stay: in a window 500 units wide, anything wider than 400 is kept.
            if (fc2[2].x - fc2[0].x > winW * 0.8f) {
                continue;
            }
            // Disabled rather than deactivated, and recorded so the undo path can enable it again.
            g.enabled = false;
            _belowHidden.Add(g);
        }
    }

    void CoinBar(StoreGui gui, RectTransform win) {
        float t0 = Time.unscaledTime;
        // Throttle: the scan below runs at most once every 0.4 seconds of unscaled time.
        if (t0 < _coinAt) {
            return;
        }
        _coinAt = t0 + 0.4f;
        // A failure in PurseLine is swallowed so the coin strip is still handled.
        try {
            PurseLine(win);
        } catch {
        }
        bool hideBar = HideCoinBar != null && HideCoinBar.Value;
        // With the option off, everything hidden before is shown again, and BelowBuy undoes its
        // own hiding.
        if (!hideBar) {
            foreach (GameObject g in _coinHidden) {
                if (g != null) {
                    g.SetActive(true);
                }
            }
            _coinHidden.Clear();
            BelowBuy(gui, win, null, false);
            return;
        }
        // what must stay whole: the buy line, the list of items, the tabs strip and the quest strip of the
        // same window
        List<Transform> keep = new List<Transform>();
        if (gui.m_buyButton != null) {
            keep.Add(gui.m_buyButton.transform);
        }
        if (gui.m_listRoot != null) {
            keep.Add(gui.m_listRoot);
        }
        RectTransform tabs = ThorStoreTabsUI.Shown;
        if (tabs != null) {
            keep.Add(tabs);
        }
        RectTransform quests = ThorQuestsUI.Shown;
        if (quests != null) {
            keep.Add(quests);
        }
        // The game's coin text is read by its field name and always hidden.
        Component purse = Fast.Field<Component>(gui, "m_coinText");
        List<Transform> hide = new List<Transform>();
        if (purse != null) {
            hide.Add(purse.transform);
        }
        // Only active transforms are checked. A name with coin, bank or gold is hidden unless it
        // also says purse or trader, so "BankGold" goes while "TraderPurse" stays.
        foreach (Transform tr in win.GetComponentsInChildren<Transform>(false)) {
            if (tr == win || tr == null) {
                continue;
            }
            string nm = tr.name.ToLowerInvariant();
            if ((nm.Contains("coin") || nm.Contains("bank") || nm.Contains("gold")) && !nm.Contains("purse") && !nm.Contains("trader")) {
                hide.Add(tr);
            }
        }
        try {
            BelowBuy(gui, win, keep, hideBar);
        } catch {
        }
        // The names are logged only on the first pass after the component starts.
        if (!_coinLogged) {
            _coinLogged = true;
            StringBuilder sb = new StringBuilder("Trader coin strip, hiding:");
            foreach (Transform tr in hide) {
                sb.Append(' ').Append(tr.name);
            }
            BrareViaPlugin.Log.LogInfo(sb.ToString());
        }
        foreach (Transform tr in hide) {
            // Objects already inactive are skipped, so something hidden by other code is never
            // recorded here and never reactivated by the undo path.
            if (tr == null || !tr.gameObject.activeSelf) {
                continue;
            }
            bool partKeep = false;
            for (int i = 0; i < keep.Count; i++) {
                // When a kept part lies inside this transform, or is the transform itself, hiding
                // it would hide the kept part too, so it is left alone.
                if (keep[i] != null && keep[i].IsChildOf(tr)) {
                    partKeep = true;
                    break;
                }
            }
            if (partKeep) {
                continue;
            }
            tr.gameObject.SetActive(false);
            _coinHidden.Add(tr.gameObject);
        }
    }

    // every transparent panel inside the window wears the same frame of the skin as the window itself
    void InnerPanels(StoreGui gui, Image main) {
        float t = Time.unscaledTime;
        // Between scans, the known panels are only repainted, so a colour or opacity change still
        // shows every frame.
        if (t < _innerAt) {
            Repaint();
            return;
        }
        // A full scan runs at most once a second.
        _innerAt = t + 1f;
        Transform root = gui.transform;
        List<Image> found = new List<Image>();
        foreach (Image img in root.GetComponentsInChildren<Image>(false)) {
            if (img == null || img == main || !img.enabled) {
                continue;
            }
            if (gui.m_listRoot != null && img.transform.IsChildOf(gui.m_listRoot)) {
                continue; // list rows belong to the game
            }
            if (img.GetComponent<Button>() != null || img.GetComponentInParent<Button>() != null) {
                continue; // prices and buttons keep their own colours
            }
            if (img.GetComponentInParent<Scrollbar>() != null) {
                continue;
            }
            // Only an image actually named RuneFrame under a RuneFrame is skipped; other images
            // under one can still be picked.
            if (img.GetComponentInParent<RuneFrame>() != null && img.transform.name == "RuneFrame") {
                continue;
            }
            Rect r0 = img.rectTransform.rect;
            // The sizes are local rect units, so a 140 by 300 image is left as it is.
            if (r0.width < 150f || r0.height < 120f) {
                continue; // pips and arrows
            }
            // Nearly invisible images, below 5% alpha, are left alone.
            if (img.color.a < 0.05f) {
                continue;
            }
            found.Add(img);
        }
        foreach (Image img in found) {
            // The original is captured only the first time an image is found, so later scans never
            // overwrite it with the skinned values.
            if (!_inner.ContainsKey(img)) {
                _inner[img] = new Kept { S = img.sprite, C = img.color, M = img.material, T = img.type };
            }
        }
        Repaint();
    }

    // the same frame on every panel, a notch darker where it is small (the trader's buy line, the rows)
    void Repaint() {
        if (_inner.Count == 0) {
            return;
        }
        // The largest panel area is found first, because panels are darkened relative to it.
        float biggest = 0f;
        foreach (KeyValuePair<Image, Kept> kv in _inner) {
            if (kv.Key != null) {
                Rect r = kv.Key.rectTransform.rect;
                biggest = Mathf.Max(biggest, r.width * r.height);
            }
        }
        foreach (KeyValuePair<Image, Kept> kv in _inner) {
            Image img = kv.Key;
            if (img == null) {
                continue;
            }
            Rect r = img.rectTransform.rect;
            Color c = InventoryLook.PanelAt(OpacityValue);
            // Panels under 90% of the largest area are darkened to 72%. With the largest at
            // 600×400 = 240000, a 300×400 panel (120000) is below 216000, so a channel of 0.5
            // becomes 0.36.
            if (r.width * r.height < biggest * 0.9f) {
                c.r *= 0.72f;
                c.g *= 0.72f;
                c.b *= 0.72f;
            }
            // A custom material would override the skin's look, so anything but the default
            // material is dropped.
            if (img.material != null && img.material != img.defaultMaterial) {
                img.material = null;
            }
            if (InventoryLook.SkinActive) {
                InventoryLook.Skin(img, c);
            } else {
                // Without a skin sprite the panel becomes a flat colour. Each property is written
                // only when it differs, so unchanged panels are not touched every frame.
                if (img.sprite != null) {
                    img.sprite = null;
                }
                if (img.type != Image.Type.Simple) {
                    img.type = Image.Type.Simple;
                }
                if (img.color != c) {
                    img.color = c;
                }
            }
        }
    }

    /// <summary>
    /// Puts back each panel's captured sprite, colour, material and type. Clearing the map lets a
    /// later scan capture fresh originals.
    /// </summary>
    void RestoreInner() {
        if (_inner.Count == 0) {
            return;
        }
        foreach (KeyValuePair<Image, Kept> kv in _inner) {
            if (kv.Key != null) {
                kv.Key.sprite = kv.Value.S;
                kv.Key.color = kv.Value.C;
                kv.Key.material = kv.Value.M;
                kv.Key.type = kv.Value.T;
            }
        }
        _inner.Clear();
    }

    private readonly Dictionary<Image, Kept> _inner = new Dictionary<Image, Kept>();

    // the game's own wood behind the window, hidden while the frame above is shown
    private readonly List<Image> _hiddenWood = new List<Image>();

    /// <summary>
    /// Throttled to once a second. Each pass adds only images still enabled, so an image already
    /// hidden is not listed twice.
    /// </summary>
    void HideStoreWood(StoreGui gui, RectTransform win, RectTransform frame) {
        float t0 = Time.unscaledTime;
        if (t0 < _woodCheckAt) {
            return;
        }
        _woodCheckAt = t0 + 1f;
        RectTransform tabs0 = ThorStoreTabsUI.Shown;
        foreach (Image img in win.GetComponentsInChildren<Image>(false)) {
            // Only active images under the window are checked, and the frame's own images are
            // skipped.
            if (img == null || !img.enabled || img.transform.IsChildOf(frame)) {
                continue;
            }
            if (gui.m_listRoot != null && img.transform.IsChildOf(gui.m_listRoot)) {
                continue; // the list rows stay
            }
            if (tabs0 != null && img.transform.IsChildOf(tabs0)) {
                continue; // the tabs strip is its own sheet
            }
            if (gui.m_buyButton != null && img.transform.IsChildOf(gui.m_buyButton.transform)) {
                continue; // the buy button is its own
            }
            if (img.GetComponent<Button>() != null && img.GetComponentInParent<Button>() != null) {
                continue;
            }
            if (img.GetComponentInParent<Scrollbar>() != null) {
                continue;
            }
            Rect r = img.rectTransform.rect;
            // Both sides must be at least 150 units for an image to count as a big panel and be
            // hidden.
            if (r.width < 150f || r.height < 150f) {
                continue; // pips and icons
            }
            img.enabled = false;
            _hiddenWood.Add(img);
        }
    }

    /// <summary>
    /// Re-enables every image HideStoreWood hid, then forgets them.
    /// </summary>
    void ShowStoreWood() {
        if (_hiddenWood.Count == 0) {
            return;
        }
        foreach (Image img in _hiddenWood) {
            if (img != null) {
                img.enabled = true;
            }
        }
        _hiddenWood.Clear();
    }

    // the title shows "Thor" while the tabs strip is above the window, and goes back when it is gone
    void Title(RectTransform win, bool thor) {
        try {
            // The title is searched for again when none is cached or the cached one left the
            // window. Inactive transforms are included, and the first one named topic or title
            // that carries text is used.
            if (_titleT == null || !_titleT.IsChildOf(win)) {
                _titleT = null;
                foreach (Transform tr in win.GetComponentsInChildren<Transform>(true)) {
                    string nm = tr.name;
                    if (nm.IndexOf("topic", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0) {
                        if (ThorStoreTabs.GetText(tr) != null) {
                            _titleT = tr;
                            break;
                        }
                    }
                }
                if (_titleT == null) {
                    return;
                }
            }
            string cur = ThorStoreTabs.GetText(_titleT);
            if (thor) {
                // The old text is saved only when the title is not already "Thor", so repeated
                // calls never overwrite the saved text with "Thor".
                if (cur != "Thor") {
                    _titleWas = cur;
                    ThorStoreTabs.SetText(_titleT, "Thor", null);
                }
            } else if (cur == "Thor" && _titleWas != null) {
                ThorStoreTabs.SetText(_titleT, _titleWas, null);
            }
        } catch {
        }
    }

    // the merged place above the window (the tabs and the sheet make one piece): a transparent frame holding
    // a dark backing and a skin panel
    RectTransform OneFrame(RectTransform win, Image bg) {
        // The frame is rebuilt when it is missing or no longer parented to this window, and the
        // old one is destroyed first.
        if (_frame == null || _frame.parent != win) {
            if (_frame != null) {
                UnityEngine.Object.Destroy(_frame.gameObject);
            }
            GameObject go = new GameObject("EternalThorFrame", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(win, false);
            // As the first sibling, the frame draws behind the window's other children.
            go.transform.SetAsFirstSibling();
            _frame = (RectTransform)go.transform;
            // Anchored to the window's left edge over its full height. With offsetMin at zero and
            // offsetMax at (width, 76), it spans from the window's bottom to 76 units above its
            // top.
            _frame.anchorMin = new Vector2(0f, 0f);
            _frame.anchorMax = new Vector2(0f, 1f);
            _frame.pivot = new Vector2(0f, 0.5f);
            Image clear = go.GetComponent<Image>();
            clear.raycastTarget = false;
            GameObject back = new GameObject("Backing", typeof(RectTransform), typeof(Image));
            back.transform.SetParent(go.transform, false);
            // The backing is put first, so the Skin image added after it draws on top.
            back.transform.SetAsFirstSibling();
            RectTransform bt = (RectTransform)back.transform;
            bt.anchorMin = Vector2.zero;
            bt.anchorMax = Vector2.one;
            bt.offsetMin = bt.offsetMax = Vector2.zero;
            _back = back.GetComponent<Image>();
            _back.raycastTarget = false;
            GameObject skinGo = new GameObject("Skin", typeof(RectTransform), typeof(Image));
            skinGo.transform.SetParent(go.transform, false);
            RectTransform sk = (RectTransform)skinGo.transform;
            sk.anchorMin = Vector2.zero;
            sk.anchorMax = Vector2.one;
            sk.offsetMin = sk.offsetMax = Vector2.zero;
            Image sim = skinGo.GetComponent<Image>();
            sim.raycastTarget = false;
            // The frame's own image is fully transparent; only the backing and the Skin child
            // show.
            clear.color = new Color(0f, 0f, 0f, 0f);
            // A new Skin image needs the outline and rune frame applied again, so the cached look
            // is cleared.
            _state = "";
        }
        float width = win.rect.width;
        // extended over the quest sheet (the same parchment, one piece): the sheet's right edge, read through
        // the camera that draws the window
        RectTransform quest = ThorQuestsUI.Shown;
        if (quest != null && quest.gameObject.activeInHierarchy) {
            Vector3[] wc = new Vector3[4];
            quest.GetWorldCorners(wc);
            Canvas c = win.GetComponentInParent<Canvas>();
            // RectTransformUtility expects a null camera for a screen-space overlay canvas, and
            // the canvas camera otherwise.
            Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            Vector2 lp;
            // The quest sheet's top-right corner is taken into window space, and the frame reaches
            // 12 units past it. With xMin at -300, a width of 600 and the corner at x 420, the
            // width becomes 420 + 300 + 12 = 732.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(win, RectTransformUtility.WorldToScreenPoint(cam, wc[2]), cam, out lp)) {
                width = Mathf.Max(width, lp.x - win.rect.xMin + 12f);
            }
        }
        // the frame covers the window and reaches 76 units above its top
        Vector2 size = new Vector2(width, 76f);
        if (_frame.offsetMin != Vector2.zero) {
            _frame.offsetMin = Vector2.zero;
        }
        // only the right edge follows the tabs: the left one does not move with them
        Vector2 d = _frame.offsetMax - size;
        // The size is written only when it moved more than half a unit (sqrMagnitude 0.25), which
        // avoids layout work every frame.
        if (d.sqrMagnitude > 0.25f) {
            _frame.offsetMax = size;
        }
        FrameRt = _frame;
        return _frame;
    }

    void LateUpdate() {
        Optimizer.Run("StoreSkin LateUpdate", LateUpdateInner);
    }

    void LateUpdateInner() {
        try {
            Refresh();
        } catch (Exception ex) {
            BrareViaPlugin.Log.LogWarning("StoreSkin: " + ex.Message);
            enabled = false;
        }
    }

    void Refresh() {
        StoreGui gui = StoreGui.instance;
        // Nothing is done while the store is closed.
        if (gui == null || !StoreGui.IsVisible()) {
            return;
        }
        RectTransform win = TraderWindow.Window();
        if (win == null) {
            return;
        }
        // the window's background: its Bkg or Background child, else the window itself
        Transform bg0 = win.Find("Bkg") ?? win.Find("bkg") ?? win.Find("Background");
        Image bgImg = bg0 != null ? bg0.GetComponent<Image>() : null;
        if (bgImg == null) {
            bgImg = win.GetComponent<Image>(); // Beyond's trader window is the panel itself
        }
        if (bgImg == null) {
            return;
        }
        // A different background image means new originals must be captured and the look applied
        // afresh.
        if (bgImg != _img) {
            _img = bgImg;
            _kept = false;
            _state = "";
        }
        // Capture happens before any skinning of this image, so _sprite and the others hold the
        // game's values.
        if (!_kept) {
            _sprite = bgImg.sprite;
            _color = bgImg.color;
            _mat = bgImg.material;
            _type = bgImg.type;
            _kept = true;
        }
        // A failure in the coin strip code is swallowed so the skin is still applied.
        try {
            CoinBar(gui, win);
        } catch {
        }
        // wood means the skin is wanted: the option is on, the skin is brown, and the game look is
        // not chosen.
        bool wood = Skinned.Value && InventoryLook.Brown.Value && !InventoryLook.GameLook;
        bool frame = ThorStoreTabsUI.OneWindow && ThorStoreTabsUI.Shown != null
            && ThorStoreTabsUI.Shown.gameObject.activeInHierarchy;
        RectTransform target = win;
        Image shown = bgImg;
        if (frame) {
            RectTransform frameRt = OneFrame(win, bgImg);
            if (frameRt != null) {
                target = frameRt;
                Transform fr = frameRt.Find("Skin");
                // The Skin child carries the look in frame mode; the window's own background is
                // hidden behind it.
                shown = fr != null ? fr.GetComponent<Image>() : frameRt.GetComponent<Image>();
                if (bgImg.enabled) {
                    bgImg.enabled = false;
                }
                // A rune frame on the window would double the one drawn on the frame, so it is
                // removed and the look re-applied.
                if (win.GetComponent<RuneFrame>() != null) {
                    VikingStyle.RemoveFrame(win);
                    _state = "";
                }
                // the store's own big panels would show through the frame: they are hidden
                HideStoreWood(gui, win, frameRt);
                Title(win, true);
                // the backing is a darker shade of the panel colour
                if (_back != null) {
                    // The backing gets the panel colour at 60% brightness, so a channel of 0.5
                    // becomes 0.3.
                    Color c = InventoryLook.PanelAt(OpacityValue);
                    c.r *= 0.6f;
                    c.g *= 0.6f;
                    c.b *= 0.6f;
                    if (_back.color != c) {
                        _back.color = c;
                    }
                }
            }
        } else {
            // Leaving frame mode destroys the frame and brings back the wood, the title and the
            // background.
            if (_frame != null) {
                UnityEngine.Object.Destroy(_frame.gameObject);
                _frame = null;
                _back = null;
                _state = "";
            }
            FrameRt = null;
            ShowStoreWood();
            Title(win, false);
            if (!bgImg.enabled) {
                bgImg.enabled = true;
            }
        }
        FrameShown = frame && _frame != null;
        // In frame mode without the skin, the Skin image gets the captured originals on every
        // frame, and the rune frame is removed once, marked by "game1".
        if (!wood && FrameShown) {
            // without the skin, the panel above the window wears the game's own art
            shown.sprite = _sprite;
            shown.color = _color;
            shown.material = _mat;
            shown.type = _type;
            if (_state != "game1") {
                VikingStyle.RemoveFrame(target);
                _state = "game1";
            }
            return;
        }
        // From here on, the Skin image and the frame stand in for the background and the window,
        // so the code below styles the frame.
        if (FrameShown) {
            bgImg = shown;
            win = target;
        }
        // Without the skin, the originals go back once, marked by "game". The outline is made
        // transparent instead of being removed.
        if (!wood) {
            RestoreInner();
            if (_state != "game") {
                bgImg.sprite = _sprite;
                bgImg.color = _color;
                bgImg.material = _mat;
                bgImg.type = _type;
                VikingStyle.RemoveFrame(win);
                Outline oc = bgImg.GetComponent<Outline>();
                if (oc != null) {
                    oc.effectColor = new Color(0, 0, 0, 0);
                }
                _state = "game";
            }
            return;
        }
        // Inner panels are skinned only without the frame; in frame mode any skinned panels are
        // restored.
        if (!FrameShown && SkinInner != null && SkinInner.Value) {
            InnerPanels(gui, bgImg);
        } else {
            RestoreInner();
        }
        // the background wears the skin's panel colour
        Color c0 = InventoryLook.PanelAt(OpacityValue);
        if (bgImg.material != null && bgImg.material != bgImg.defaultMaterial) {
            bgImg.material = null;
        }
        if (InventoryLook.SkinActive) {
            InventoryLook.Skin(bgImg, c0);
        } else {
            if (bgImg.sprite != null) {
                bgImg.sprite = null;
            }
            if (bgImg.type != Image.Type.Simple) {
                bgImg.type = Image.Type.Simple;
            }
            if (bgImg.color != c0) {
                bgImg.color = c0;
            }
        }
        // Borders count as on when their entry is not bound.
        bool borders = InventoryLook.Borders == null || InventoryLook.Borders.Value;
        string st = string.Format("{0}|{1}|{2}", borders, InventoryLook.RingCol.Value, InventoryLook.CarveCol.Value);
        // The outline and rune frame are redone only when borders, ring colour or carve colour
        // change.
        if (st == _state) {
            return;
        }
        _state = st;
        // An existing Outline is reused, so repeated passes never stack outlines.
        Outline o = bgImg.GetComponent<Outline>() ?? bgImg.gameObject.AddComponent<Outline>();
        if (!borders) {
            VikingStyle.RemoveFrame(win);
            o.effectColor = new Color(0, 0, 0, 0);
            return;
        }
        Color ring = InventoryLook.RingBrown();
        ring.a = 1f;
        // The outline takes the ring colour at 45% brightness, fully opaque, offset 2 units right
        // and 2 down.
        o.effectColor = new Color(ring.r * 0.45f, ring.g * 0.45f, ring.b * 0.45f, 1f);
        o.effectDistance = new Vector2(2f, -2f);
        VikingStyle.AddFrame(win, 12f, 5f, 4711, InventoryLook.Carve());
    }

    /// <summary>
    /// The values of one inner panel from before skinning, written back by RestoreInner.
    /// </summary>
    private struct Kept {
        public Sprite S;
        public Color C;
        public Material M;
        public Image.Type T;
    }
}

}
