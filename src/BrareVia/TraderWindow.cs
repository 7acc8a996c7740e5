using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia;

// Lets the player move the trader window: hold DragKey and left-drag it. The
// offset is saved to the config and applied to the window each frame through
// Apply, after the game has placed the window.
internal static class TraderWindow
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<KeyCode> DragKey;
    internal static ConfigEntry<Vector2> Offset;
    internal static ConfigEntry<bool> CenterAtThor;

    private static bool _wasOpen;
    private static bool _atThor;
    private static Vector2 _center; // displacement that centres Thor's window, summed over the steps
    private static int _centerSteps; // frames left to refine the centring after the window opens
    private static RectTransform _rt;
    private static bool _dragging;
    private static bool _haveWritten;
    private static Vector2 _lastMouse;
    private static Vector2 _lastBase;
    private static Vector2 _lastWritten;
    private static Vector2 _drag;

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Vault", "MovableWindow", true,
            EternalLocalization.ConfigText("Hold DragKey and left-drag the trader window to move it (all traders)."));
        DragKey = cfg.Bind("Vault", "DragKey", KeyCode.LeftShift,
            EternalLocalization.ConfigText("Key to hold while dragging the trader window."));
        Offset = cfg.Bind("Vault", "WindowOffset", Vector2.zero,
            EternalLocalization.ConfigText("Where the trader window has been moved to, from its usual place. 0,0 = the usual place."));
        CenterAtThor = cfg.Bind("Vault", "CenterAtThor", true,
            EternalLocalization.ConfigText("Thor's shop opens in the middle of the screen (his window with his Buy / Sell tabs and quests panel, taken together), whatever WindowOffset says; the pouch snaps to its right. Off: his shop opens where the other traders' window does (WindowOffset)."));
    }

    // The root panel of the store, or, when that panel covers (nearly) the
    // whole canvas, its first child with an Image that is larger than
    // 200x200 on both axes: the actual window background.
    internal static RectTransform Window()
    {
        StoreGui s = StoreGui.instance;
        if (s == null || s.m_rootPanel == null) return null;
        // The cache holds while _rt is the root panel or one of its direct children; a new root
        // panel triggers a fresh search.
        if (_rt != null && (_rt.gameObject == s.m_rootPanel || (_rt.parent != null && _rt.parent.gameObject == s.m_rootPanel))) return _rt;
        _rt = s.m_rootPanel.transform as RectTransform;
        // The written and base positions belong to the previous transform, so the next Apply
        // starts from the window's current position.
        _haveWritten = false;
        if (_rt != null && _rt.rect.width > 0f)
        {
            Canvas c = _rt.GetComponentInParent<Canvas>();
            RectTransform canvas = c != null ? c.rootCanvas.transform as RectTransform : null;
            if (canvas != null && _rt.rect.width >= canvas.rect.width * 0.9f && _rt.rect.height >= canvas.rect.height * 0.9f)
            {
                foreach (Transform child in _rt)
                {
                    RectTransform t = child as RectTransform;
                    if (t == null || t.GetComponent<Image>() == null) continue;
                    if (t.rect.width > 200f && t.rect.height > 200f) { _rt = t; break; }
                }
            }
            BrareViaPlugin.Log.LogInfo($"Trader window: moving '{_rt.name}' ({_rt.rect.width:0}x{_rt.rect.height:0}).");
        }
        return _rt;
    }

    private static bool Open()
    {
        // Any exception counts as the window being closed.
        try { return StoreGui.IsVisible(); } catch { return false; }
    }

    public static void Tick()
    {
        if (!Enabled.Value) { _dragging = false; return; }
        // No dragging while Thor's window is being centred.
        if (CenteringThor) { _dragging = false; return; }
        RectTransform rt = Window();
        if (rt == null || !Open())
        {
            // If the window closes mid-drag, the drag is still saved.
            if (_dragging) { _dragging = false; if (Offset.Value != _drag) Offset.Value = _drag; }
            return;
        }

        Vector2 mouse = Input.mousePosition;
        if (_dragging)
        {
            if (!Input.GetMouseButton(0) || !Input.GetKey(DragKey.Value))
            {
                _dragging = false;
                // The config is written only when the drag ends, not every frame.
                if (Offset.Value != _drag) Offset.Value = _drag;
                return;
            }
            Vector2 d = mouse - _lastMouse;
            _lastMouse = mouse;
            // Tiny mouse movements are skipped.
            if (d.sqrMagnitude < 0.01f) return;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            // Mouse deltas are in screen pixels and anchoredPosition is in canvas units. Example:
            // a 10-pixel move at scale 2 shifts the window by 5.
            float scale = canvas != null && canvas.rootCanvas.scaleFactor > 0.01f ? canvas.rootCanvas.scaleFactor : 1f;
            Vector2 drag = _drag + d / scale;

            // Keep the window on the screen: at least 60 pixels of it must
            // stay visible after this step, or the step is ignored.
            Vector3[] world = new Vector3[4];
            rt.GetWorldCorners(world);
            // The window's corners shifted by this step's mouse delta.
            Rect screen = new Rect(world[0].x + d.x, world[0].y + d.y, world[2].x - world[0].x, world[2].y - world[0].y);
            if (screen.xMax < 60f || screen.xMin > Screen.width - 60f || screen.yMax < 60f || screen.yMin > Screen.height - 60f)
                return;
            _drag = drag;
            return;
        }

        if (!Input.GetKey(DragKey.Value)) return;
        if (!Input.GetMouseButtonDown(0)) return;
        if (!Over(rt, mouse)) return;
        _dragging = true;
        _lastMouse = mouse;
        // A new drag continues from the saved offset.
        _drag = Offset.Value;
    }

    // Thor's shop is open and should be centred: Apply then uses the
    // centring displacement instead of WindowOffset, and dragging is off.
    private static bool CenteringThor => _atThor && CenterAtThor != null && CenterAtThor.Value;

    public static void Apply()
    {
        if (!Enabled.Value) return;
        RectTransform rt = Window();
        bool open = rt != null && Open();
        if (open && !_wasOpen)
        {
            try
            {
                StoreGui s = StoreGui.instance;
                _atThor = s != null && ThorMarket.IsThor(Fast.Field<Trader>(s, "m_trader"));
            }
            catch { _atThor = false; }
            _center = Vector2.zero;
            // Thor is detected once per opening; the centring is then measured and corrected over
            // five frames.
            _centerSteps = 5;
        }
        _wasOpen = open;
        if (!open) return;

        // Over the first frames after the window opens, move the combined
        // screen rect of the window, the tab strip and the quests panel
        // towards the middle of the screen.
        if (CenteringThor && _centerSteps > 0)
        {
            _centerSteps--;
            try
            {
                Rect r = ScreenRectOf(rt);
                foreach (RectTransform part in new RectTransform[] { ThorStoreTabsUI.Shown, ThorQuestsUI.Shown })
                {
                    if (part == null || !part.gameObject.activeInHierarchy) continue;
                    Rect q = ScreenRectOf(part);
                    r = Rect.MinMaxRect(Mathf.Min(r.xMin, q.xMin), Mathf.Min(r.yMin, q.yMin), Mathf.Max(r.xMax, q.xMax), Mathf.Max(r.yMax, q.yMax));
                }
                Canvas canvas = rt.GetComponentInParent<Canvas>();
                float s = canvas != null && canvas.rootCanvas.scaleFactor > 0.01f ? canvas.rootCanvas.scaleFactor : 1f;
                // Each step adds what remains between the combined rect's centre and the screen's
                // middle, converted to canvas units. Example: centre x 700 on a 1920-wide screen
                // at scale 2 adds 130.
                _center += new Vector2(Screen.width * 0.5f - r.center.x, Screen.height * 0.5f - r.center.y) / s;
            }
            catch { _centerSteps = 0; }
        }
        // Centring for Thor wins over a live drag, which wins over the saved offset.
        Vector2 displacement = CenteringThor ? _center : _dragging ? _drag : Offset.Value;

        // Nothing to write: no displacement, and nothing written before.
        if (!_haveWritten && displacement == Vector2.zero) return;

        Vector2 current = rt.anchoredPosition;
        Vector2 baseV = current;
        if (_haveWritten)
        {
            // An axis that moved more than 2 units from what was written last was placed again by
            // the game, so the new position becomes the base; otherwise the old base is kept and
            // the displacement is not added twice. Example: base 100, offset 50, written 150; the
            // next frame reads 150 and writes 150 again, but if the game resets it to 100, then
            // 100 becomes the base.
            baseV.x = Mathf.Abs(current.x - _lastWritten.x) > 2f ? current.x : _lastBase.x;
            baseV.y = Mathf.Abs(current.y - _lastWritten.y) > 2f ? current.y : _lastBase.y;
        }
        Vector2 target = baseV + displacement;
        // The position is written only when it actually changes.
        if ((current - target).sqrMagnitude > 0.0001f) rt.anchoredPosition = target;
        _lastBase = baseV;
        _lastWritten = target;
        _haveWritten = true;
    }

    private static Rect ScreenRectOf(RectTransform rt)
    {
        Vector3[] world = new Vector3[4];
        rt.GetWorldCorners(world);
        Canvas canvas = rt.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases map with a null camera.
        Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
        Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, world[0]);
        Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, world[2]);
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    private static bool Over(RectTransform rt, Vector2 mouse)
    {
        Vector3[] world = new Vector3[4];
        rt.GetWorldCorners(world);
        Canvas canvas = rt.GetComponentInParent<Canvas>();
        Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
        Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, world[0]);
        Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, world[2]);
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)).Contains(mouse);
    }
}
