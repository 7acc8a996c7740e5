using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Movable chest window: hold the drag key (the trader window's DragKey, Left Ctrl by default)
    // and drag an open chest window. Where it is dropped is stored as an offset from the game's
    // own placement in the settings file, and reapplied every time the window is laid out.
    internal static class ChestWindow
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Vector2> Offset;
        static RectTransform _rt;
        static bool _dragging, _haveWritten;
        static Vector2 _lastMouse, _lastBase, _lastWritten, _drag;

        // The hint on the right edge of a chest window: "Ctrl + drag to move".
        internal static ConfigEntry<bool> ShowHint;
        static Text _hint;

        // Keep the chest window under the inventory (on by default). While on, dragging is off.
        internal static ConfigEntry<bool> Snap;

        // A "Store in Vault" button on an open chest window, placed under Take all; it runs
        // VaultUI.StoreAllNow.
        internal static ConfigEntry<bool> VaultButton;
        static GameObject _vaultBtn;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Window", "MovableChestWindow", true,
                EternalLocalization.ConfigText("Hold the drag key ([Trader] DragKey, Left Ctrl) and left-drag a chest's window to move it. Your own setting."));
            Snap = cfg.Bind("Window", "ChestUnderInventory", true,
                EternalLocalization.ConfigText("Put a chest window right under the inventory, the two rune borders touching, always on the screen (the inventory and chest get shorter and scroll when needed). Off: you place it with Ctrl + drag."));
            ShowHint = cfg.Bind("Window", "ChestWindowHint", true,
                EternalLocalization.ConfigText("A small line along a chest window's right side: \"Ctrl + drag to move\"."));
            VaultButton = cfg.Bind("Vault", "ChestStoreAllButton", true,
                EternalLocalization.ConfigText("A \"Store in Vault\" button on an open chest window (across from Take all): it does what the Vault window's Store all does, so your inventory goes into the Vault without opening it. Needs the Vault on."));
            Offset = cfg.Bind("Window", "ChestWindowOffset", Vector2.zero,
                EternalLocalization.ConfigText("Where you moved the chest window to, from its usual place under the inventory. 0,0 = the usual place."));
        }

        static RectTransform Window()
        {
            var inv = InventoryGui.instance;
            var rt = (inv != null) ? inv.m_container : null;
            // A different container transform means the remembered base and written position
            // belong to the old one, so they are dropped.
            if (rt != _rt) { _rt = rt; _haveWritten = false; }
            return _rt;
        }

        // The drag hint on a chest window's right edge, shown only while dragging is possible.
        static void Hint()
        {
            var rt = Window();
            if (rt == null) return;
            bool show = ShowHint != null && ShowHint.Value && CanDrag;
            // The hint is created only when it would be shown, and is rebuilt if the container
            // transform changes.
            if (_hint == null || _hint.transform.parent != rt)
            {
                if (!show) return;
                var go = new GameObject("EDChestHint", typeof(RectTransform), typeof(Text), typeof(Shadow));
                go.transform.SetParent(rt, false);
                _hint = go.GetComponent<Text>();
                _hint.font = VikingStyle.Font();
                _hint.fontSize = 14; _hint.alignment = TextAnchor.MiddleCenter;
                _hint.color = new Color(0.92f, 0.86f, 0.72f, 0.9f);
                _hint.raycastTarget = false; _hint.horizontalOverflow = HorizontalWrapMode.Overflow;
                // This turns e.g. LeftControl into "Ctrl". The text is set only when the hint is
                // built.
                string key = (TraderWindow.DragKey != null) ? TraderWindow.DragKey.Value.ToString().Replace("Left", "").Replace("Right", "").Replace("Control", "Ctrl") : "Ctrl";
                _hint.text = key + " + drag to move";
                go.GetComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.9f);
                var rect = _hint.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(220f, 20f);
                // The rotation makes the 220-wide line run up the right edge.
                rect.localEulerAngles = new Vector3(0f, 0f, 90f);
                float ring = InventoryLook.ChestRing ? InventoryLook.Ring : 0f;  // stand up inside the chest window's ring
                rect.anchoredPosition = new Vector2(ring + 12f, 0f);
            }
            if (_hint.gameObject.activeSelf != show) _hint.gameObject.SetActive(show);
        }

        /// <summary>Whether the chest window is kept under the inventory (on when the setting is missing).</summary>
        internal static bool Snaps { get { return Snap == null || Snap.Value; } }

        // Dragging is off while the window is snapped under the inventory.
        static bool CanDrag { get { return Enabled.Value && !Snaps; } }

        // Clones the chest window's "Take all" button into a "Store in Vault" button placed under it:
        // the clone's scripts (except graphics) are removed, a fresh Button is added, the caption is
        // set on both Text and TextMeshPro components, and the click runs VaultUI.StoreAllNow.
        // Shown only with the setting on, the Vault on and a chest window open.
        static bool _vbWarned;
        static void VaultButtonTick()
        {
            try
            {
                var inv = InventoryGui.instance;
                // With no inventory or no readable Take all, the button is hidden.
                var take = (inv != null) ? Fast.Field<Button>(inv, "m_takeAllButton") : null;
                if (take == null)
                {
                    if (_vaultBtn != null && _vaultBtn.activeSelf) _vaultBtn.SetActive(false);
                    return;
                }
                bool show = VaultButton != null && VaultButton.Value && Vault.Enabled != null && Vault.Enabled.Value && Open();
                var parent = take.transform.parent;
                // The clone is rebuilt whenever Take all's parent changes, and the old clone is
                // destroyed first.
                if (_vaultBtn == null || _vaultBtn.transform.parent != parent)
                {
                    if (!show) return;
                    if (_vaultBtn != null) UnityEngine.Object.Destroy(_vaultBtn);
                    _vaultBtn = UnityEngine.Object.Instantiate(take.gameObject, parent, false);
                    _vaultBtn.name = "EDChestVaultBtn";
                    var cloneBtn = _vaultBtn.GetComponent<Button>();
                    // Destroyed immediately so the loop below and AddComponent don't still see it.
                    if (cloneBtn != null) UnityEngine.Object.DestroyImmediate(cloneBtn); // its onClick is Take all's
                    foreach (var script in _vaultBtn.GetComponents<MonoBehaviour>())     // any other script on the clone goes too
                        if (script != null && !(script is Graphic)) UnityEngine.Object.DestroyImmediate(script); // (not its Image - that's the style)
                    var btn = _vaultBtn.AddComponent<Button>();
                    btn.targetGraphic = _vaultBtn.GetComponent<Graphic>();
                    foreach (var t in _vaultBtn.GetComponentsInChildren<Text>(true))    // the caption on plain Text components
                        t.text = EternalLocalization.T("vault.store", "Store Vault");
                    var comps = _vaultBtn.GetComponentsInChildren<Component>(true);      // and on TextMeshPro components, through their text property
                    for (int i = 0; i < comps.Length; i++)
                    {
                        var c = comps[i];
                        if (c == null || !c.GetType().Name.StartsWith("TextMeshPro")) continue;
                        var prop = c.GetType().GetProperty("text");
                        if (prop != null && prop.CanWrite) prop.SetValue(c, EternalLocalization.T("vault.store", "Store Vault"), null);
                    }
                    var rt = (RectTransform)_vaultBtn.transform; var src = (RectTransform)take.transform;
                    rt.anchorMin = src.anchorMin; rt.anchorMax = src.anchorMax; rt.pivot = src.pivot;
                    // Placed one button height plus 8 below Take all. Example: height 40 gives 48
                    // lower.
                    rt.sizeDelta = src.sizeDelta; rt.anchoredPosition = src.anchoredPosition + new Vector2(0f, -(src.rect.height + 8f));
                    btn.onClick.AddListener(VaultUI.StoreAllNow);
                }
                if (_vaultBtn != null && _vaultBtn.activeSelf != show) _vaultBtn.SetActive(show);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a fault that repeats every frame does not
                // flood the log.
                if (!_vbWarned) { _vbWarned = true; BrareViaPlugin.Log.LogWarning("Chest window Vault button: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        // An open chest window: the inventory window is visible and has a container open.
        static bool Open()
        {
            try
            {
                var inv = InventoryGui.instance;
                if (inv == null || !InventoryGui.IsVisible()) return false;
                // Any failure reading the field counts as no chest open.
                return Fast.Field<Container>(inv, "m_currentContainer") != null;
            }
            catch { return false; }
        }
        /// <summary>
        /// Left Ctrl is used when the trader key setting is missing.
        /// </summary>
        static KeyCode Key { get { return (TraderWindow.DragKey != null) ? TraderWindow.DragKey.Value : KeyCode.LeftControl; } }

        /// <summary>Called while the window is open: start/end the drag (mouse held + Ctrl held, over the window).</summary>
        public static void Tick()
        {
            Hint();
            VaultButtonTick();
            // With the feature off, a drag in progress ends without storing its place.
            if (!Enabled.Value) { _dragging = false; return; }
            var rt = Window();
            // If the window closes mid-drag, the place reached so far is still stored.
            if (rt == null || !Open()) { if (_dragging) { _dragging = false; if (Offset.Value != _drag) Offset.Value = _drag; } return; }
            Vector2 mouse = Input.mousePosition;
            if (_dragging)
            {
                if (!(Input.GetMouseButton(0) && Input.GetKey(Key)))
                {   // let go: store the place
                    _dragging = false;
                    // A value is only set when the drag ended somewhere new.
                    if (Offset.Value != _drag) Offset.Value = _drag;
                    return;
                }
                Vector2 dm = mouse - _lastMouse; _lastMouse = mouse;
                if (dm.sqrMagnitude < 0.01f) return;
                // The screen-pixel move is divided into anchored units. Example: 30 pixels at
                // scale 1.5 gives 20 units.
                float s = (rt.parent != null) ? Mathf.Max(0.01f, rt.parent.lossyScale.x) : 1f;
                Canvas c = rt.GetComponentInParent<Canvas>();   // the root canvas's own scale factor when it isn't world space
                if (c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) s = Mathf.Max(0.01f, c.rootCanvas.scaleFactor);
                Vector2 next = _drag + dm / s;                  // the mouse moves in screen pixels
                // A drag that would push the window off the screen just doesn't move it.
                Vector3[] wc = new Vector3[4]; rt.GetWorldCorners(wc);    // order BL, TL, TR, BR
                // This is the window's screen rect moved by this frame's mouse delta. The step is
                // refused once the window would lie wholly within 60 pixels of a screen edge or
                // beyond it. The mouse position was already taken, so the refused motion is not
                // made up later.
                Rect cur = new Rect(wc[0].x + dm.x, wc[0].y + dm.y, wc[2].x - wc[0].x, wc[2].y - wc[0].y);
                if (cur.xMax < 60f || cur.xMin > Screen.width - 60f
                    || cur.yMax < 60f || cur.yMin > Screen.height - 60f) return;
                _drag = next;
                return;
            }
            // A drag only starts on the frame the button goes down, with the key already held and
            // the mouse over the window. It continues from the stored offset.
            if (CanDrag && Input.GetKey(Key) && Input.GetMouseButtonDown(0) && Over(rt, mouse)) { _dragging = true; _lastMouse = mouse; _drag = Offset.Value; }
        }

        /// <summary>Called every frame by the component: hold the window at base + offset once the game has laid it out.</summary>
        public static void Apply()
        {
            var rt = Window();
            if (rt == null || !Open()) return;
            // When snapped or disabled, the stored offset is kept but not applied.
            Vector2 offset = CanDrag ? (_dragging ? _drag : Offset.Value) : Vector2.zero;
            bool zoned = !float.IsNaN(WindowFit.ChestTopPx);
            // Before the first write, a window at its default place with nothing to apply is left
            // untouched. Once written, it keeps being applied even at zero offset, so an earlier
            // shift is taken back.
            if (!_haveWritten && offset == Vector2.zero && !zoned && OnScreenLift(rt, rt.anchoredPosition) <= 0f) return;   // default place and on the screen - leave it alone
            Vector2 a = rt.anchoredPosition;
            // Without this base tracking, offset would be added on top of the last written
            // position every frame. If the position is within 2 units of what was last written,
            // the game hasn't moved it, so the old base is kept. Example: base 100, offset 50,
            // written 150. Next frame it reads 150, so base stays 100 and 150 is written again. If
            // the game resets it to 100, then 100 differs from 150 by more than 2, so 100 becomes
            // the new base.
            Vector2 @base = a;                                  // keep the remembered base only while the window is still where we last put it; any other change passes through
            if (_haveWritten)
            {
                @base.x = Mathf.Abs(a.x - _lastWritten.x) <= 2f ? _lastBase.x : a.x;
                @base.y = Mathf.Abs(a.y - _lastWritten.y) <= 2f ? _lastBase.y : a.y;
            }
            Vector2 want = @base + offset;
            if (zoned)
            {
                // Pin the window's top edge to WindowFit.ChestTopPx.
                Vector3[] wc = new Vector3[4]; rt.GetWorldCorners(wc);    // order BL, TL, TR, BR
                // The new top is predicted by scaling the local y change into world units, and the
                // difference is scaled back. Example: parent scale 2, top 500, ChestTopPx 480, no
                // y change. predTop is 500, and want.y moves by -20 / 2 = -10.
                float scY = (rt.parent != null) ? Mathf.Max(0.0001f, rt.parent.lossyScale.y) : 1f;
                float predTop = Mathf.Max(wc[1].y, wc[2].y) + (want.y - a.y) * scY;
                want.y += (WindowFit.ChestTopPx - predTop) / scY;
            }
            if (!zoned) want.y += OnScreenLift(rt, want);      // the offset never drags it off the screen either
            if ((a - want).sqrMagnitude > 0.0001f) rt.anchoredPosition = want;
            _lastBase = @base; _lastWritten = want; _haveWritten = true;
        }

        static float OnScreenLift(RectTransform rt, Vector2 at)
        {
            Vector3[] wc = new Vector3[4]; rt.GetWorldCorners(wc);
            // This is the bottom edge if the window sat at the given position. The lift keeps it
            // at least 8 pixels above the screen's bottom and is returned in local units. Example:
            // bottom 2, scale 0.5, so lift is 6 and the result is 12.
            float bottom = Mathf.Min(wc[0].y, wc[3].y) + (at.y - rt.anchoredPosition.y) * ((rt.parent != null) ? rt.parent.lossyScale.y : 1f);
            float lift = 8f - bottom;
            if (lift <= 0f) return 0f;
            float s = (rt.parent != null) ? Mathf.Max(0.01f, rt.parent.lossyScale.y) : 1f;
            return lift / s;
        }

        static bool Over(RectTransform rt, Vector2 mouse)
        {
            Vector3[] wc = new Vector3[4]; rt.GetWorldCorners(wc);
            Canvas cv = rt.GetComponentInParent<Canvas>();
            Camera cam = (cv != null && cv.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? cv.rootCanvas.worldCamera : null;
            Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, wc[0]), p2 = RectTransformUtility.WorldToScreenPoint(cam, wc[2]);
            Rect r = Rect.MinMaxRect(Mathf.Min(p0.x, p2.x), Mathf.Min(p0.y, p2.y), Mathf.Max(p0.x, p2.x), Mathf.Max(p0.y, p2.y));
            return r.Contains(mouse);
        }
    }
}
