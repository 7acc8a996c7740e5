/*
 * Keeps the hotbar's RectTransform at a computed anchored position each time Apply runs. It finds
 * the bar, remembers its first anchoredPosition as a base, and measures the bar in screen pixels.
 * It then moves the bar so its centre lines up with the screen centre and its top sits just under
 * the compass, adding the saved or in-progress drag offset and the shared HUD layout offset. Drag,
 * called from Apply, follows a Ctrl + left-button drag and writes the final offset to the config
 * on release. BottomPx and MidPx report the bar's current screen edge and centre to other layout
 * code.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    // The hotbar = the row of numbered item icons. It is placed centred under the compass,
    // and can be moved with Ctrl + drag.
    internal static class HotbarPlace
    {
        internal static ConfigEntry<bool> UnderCompass;
        internal static ConfigEntry<Vector2> Offset;

        private static RectTransform _bar;
        private static Vector2 _base;
        private static bool _haveBase;
        /// <summary>
        /// Unscaled time before which no new search for the bar is made, so the scene is searched
        /// at most once every 2 seconds while no bar is known.
        /// </summary>
        private static float _look;

        private static bool _dragging;
        private static Vector2 _from;
        private static Vector2 _startOff;
        /// <summary>
        /// The offset shown while dragging; it is copied into Offset only on release, so the config
        /// changes once per drag.
        /// </summary>
        private static Vector2 _dragOff;

        public static void Init(ConfigFile cfg)
        {
            UnderCompass = cfg.Bind("Window", "HotbarUnderCompass", true,
                EternalLocalization.ConfigText("The hotbar sits at the top of the screen, centred just under the compass. Off: the game's place. Your own setting."));
            Offset = cfg.Bind("Window", "HotbarOffset", Vector2.zero,
                EternalLocalization.ConfigText("Where you moved the hotbar to with Ctrl + drag (screen pixels, from its place). 0,0 = not moved."));
        }

        // the bar named HotKeyBar first, then one that sits directly under the HUD root, else any
        internal static HotkeyBar TheHotbar()
        {
            var all = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None);
            HotkeyBar fallback = null;
            foreach (var bar in all)
            {
                if (bar == null) continue;
                if (bar.name.Equals("HotKeyBar", StringComparison.OrdinalIgnoreCase)) return bar;
                if (fallback == null && Hud.instance != null
                    && bar.transform.parent == Hud.instance.m_rootObject?.transform) fallback = bar;
            }
            // With no name match and no child of the HUD root, the first bar found is used; the
            // result is null only when none exists.
            return fallback ?? (all.Length > 0 ? all[0] : null);
        }

        internal static RectTransform Bar { get { return _bar; } }

        private static bool Ctrl { get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); } }

        public static void Apply()
        {
            // the icons get added when the world starts, and can be swapped while you play: keep looking
            if (_bar == null)
            {
                _haveBase = false;              // a new icon set → take a fresh base
                if (Time.unscaledTime < _look) return;
                _look = Time.unscaledTime + 2f;
                var hb = TheHotbar();
                if (hb == null) return;
                _bar = hb.transform as RectTransform;
                if (_bar == null) return;
                HudLayout.Own["own/hotbar"] = _bar;
            }
            // All offsets are measured from the bar's anchoredPosition as first seen, before this
            // code moved it.
            if (!_haveBase) { _base = _bar.anchoredPosition; _haveBase = true; }
            if (!_bar.gameObject.activeInHierarchy) return;

            Drag();

            // screen positions come from the rect itself: whatever the canvas scaler did to the numbers,
            // the corners are where the icons are on this screen
            var s = _bar.lossyScale;
            // Clamped so that the pixel-to-anchored division below never divides by zero on a
            // collapsed scale.
            float sx = Mathf.Max(0.0001f, s.x), sy = Mathf.Max(0.0001f, s.y);
            var c = new Vector3[4];
            _bar.GetWorldCorners(c);
            // Corners run bottom-left, top-left, top-right, bottom-right. Subtracting the offset
            // already applied gives the edges as they would be at the base, so the current
            // position does not feed back into the target.
            var off = _bar.anchoredPosition - _base;
            float barBottom = Mathf.Max(c[1].y, c[2].y) - off.y * sy;
            float barMid = (Mathf.Min(c[0].x, c[1].x) + Mathf.Max(c[2].x, c[3].x)) * 0.5f - off.x * sx;

            Vector2 want = Vector2.zero;
            if (UnderCompass.Value)
            {
                float cb = Compass.BottomPx();
                float top = float.IsNaN(cb) ? Screen.height - 30f : cb - 20f;
                // Example: on a screen 1920 wide with the bar's centre at 700 px at base, want.x =
                // 960 - 700 = 260 px. With a lossy scale of 2, the bar ends up 130 anchored units
                // right of base.
                want = new Vector2(Screen.width * 0.5f - barMid, top - barBottom);
            }
            var keep = _dragging ? _dragOff : Offset.Value;
            want += keep + HudLayout.OwnOffsetPx("own/hotbar");

            var target = _base + new Vector2(want.x / sx, want.y / sy);
            // Writes only when the target is more than half a pixel away, so a settled bar is not
            // rewritten every frame.
            if ((target - _bar.anchoredPosition).sqrMagnitude > 0.25f) _bar.anchoredPosition = target;
        }

        internal static float BottomPx()
        {
            // NaN means there is no usable bar, the same signal Apply checks for from
            // Compass.BottomPx.
            if (_bar == null || !_bar.gameObject.activeInHierarchy) return float.NaN;
            var c = new Vector3[4]; _bar.GetWorldCorners(c);
            return Mathf.Min(c[0].y, c[3].y);
        }

        internal static float MidPx()
        {
            if (_bar == null) return Screen.width * 0.5f;
            var c = new Vector3[4]; _bar.GetWorldCorners(c);
            return (Mathf.Min(c[0].x, c[1].x) + Mathf.Max(c[2].x, c[3].x)) * 0.5f;
        }

        private static void Drag()
        {
            var m = (Vector2)Input.mousePosition;
            if (_dragging)
            {
                if (!Input.GetMouseButton(0))
                {
                    _dragging = false;
                    Offset.Value = _dragOff;
                    try { BrareViaPlugin.Instance.Config.Save(); } catch { }
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Hotbar: moved ({0:0}, {1:0}) and saved.", _dragOff.x, _dragOff.y));
                    return;
                }
                _dragOff = _startOff + (m - _from);
                // Keeps the offset within one screen width and height in either direction.
                _dragOff.x = Mathf.Clamp(_dragOff.x, -Screen.width, Screen.width);
                _dragOff.y = Mathf.Clamp(_dragOff.y, -Screen.height, Screen.height);
                return;
            }
            // A drag starts only with a free cursor, Ctrl held, and the left button pressed this
            // frame.
            if (Cursor.lockState == CursorLockMode.Locked || !Ctrl || !Input.GetMouseButtonDown(0)) return;
            var canvas = _bar.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the hit test; other render modes use the
            // root canvas camera.
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_bar, m, cam)) return;
            _dragging = true;
            _from = m;
            _startOff = Offset.Value;
            _dragOff = _startOff;
        }
    }
}
