using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Mod windows can take the size of the game's inventory window on the current screen; content taller than
    // that scrolls inside a clipped view. With the option off every window keeps its own size.
    internal static class ModWindowSize
    {
        internal static ConfigEntry<bool> Same;

        // Last game inventory size measured, kept for when the inventory window cannot be read right now.
        private static Vector2 _last;

        public static void Init(ConfigFile cfg)
        {
            Same = cfg.Bind("Window", "ModWindowsInventorySize", true, EternalLocalization.ConfigText("The Vault and Settings windows are the same size as the inventory window (what does not fit scrolls). Off: each its own size. Also in Window settings."));
        }

        internal static bool On
        {
            get
            {
                // Before Init has run, the option counts as on.
                return Same == null || Same.Value;
            }
        }

        // Game inventory size in screen pixels. True once a valid measurement (this time or earlier) exists.
        internal static bool InventoryPx(out Vector2 px)
        {
            px = _last;
            RectTransform pl = InventoryGui.instance != null ? InventoryGui.instance.m_player : null;
            if (pl != null && pl.gameObject.activeInHierarchy)
            {
                Vector3[] c = new Vector3[4];
                pl.GetWorldCorners(c);
                Canvas root = pl.GetComponentInParent<Canvas>();
                // WorldToScreenPoint needs a null camera for overlay canvases and the canvas
                // camera otherwise.
                Camera cam = root != null && root.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? root.rootCanvas.worldCamera : null;
                // Corner 0 is bottom-left and corner 2 is top-right. Abs keeps the size positive
                // whatever the orientation.
                Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
                Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
                Vector2 d = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
                // Sizes of 100 px or less are treated as not laid out yet and never replace the
                // stored size.
                if (d.x > 100f && d.y > 100f)
                {
                    _last = d;
                }
                px = _last;
            }
            // False until a size over 100 x 100 has been seen. px then holds the stored size,
            // which starts at zero.
            return px.x > 100f && px.y > 100f;
        }

        // Moves the content into a clipping viewport that scrolls with the mouse wheel, with a scrollbar on the
        // right edge of the window.
        internal static void MakeScrollable(RectTransform window, RectTransform content, float contentH, float clear)
        {
            GameObject g = new GameObject("View", new System.Type[] { typeof(RectTransform), typeof(Image), typeof(RectMask2D) });
            g.transform.SetParent(window, false);
            // The view takes the content's place among the window's children, keeping their draw
            // order.
            g.transform.SetSiblingIndex(content.GetSiblingIndex());
            RectTransform view = (RectTransform)g.transform;
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            // Inset by clear on every side and 4 px taller at both ends. The right edge is pulled
            // in 12 px more to clear the scrollbar.
            view.offsetMin = new Vector2(clear, clear - 4f);
            view.offsetMax = new Vector2(-clear - 12f, -clear + 4f);
            // A nearly invisible image gives the view a raycast target, so the wheel scrolls even
            // over empty areas.
            g.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            content.SetParent(view, false);
            // Pinned to the top centre so scrolling starts at the top. contentH is the height the
            // scroll range is measured against.
            content.pivot = new Vector2(0.5f, 1f);
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 1f);
            content.anchoredPosition = new Vector2(6f, 0f);
            content.sizeDelta = new Vector2(content.sizeDelta.x, contentH);

            WheelScroll sr = g.AddComponent<WheelScroll>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = false;
            sr.scrollSensitivity = 110f;

            GameObject sg = new GameObject("ScrollBar", new System.Type[] { typeof(RectTransform), typeof(Image), typeof(Scrollbar) });
            sg.transform.SetParent(window, false);
            RectTransform brt = (RectTransform)sg.transform;
            brt.anchorMin = new Vector2(1f, 0f);
            brt.anchorMax = new Vector2(1f, 1f);
            brt.pivot = new Vector2(1f, 0.5f);
            brt.offsetMin = new Vector2(-clear - 8f, clear);
            brt.offsetMax = new Vector2(-clear, -clear - 20f);
            sg.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            GameObject hg = new GameObject("Handle", new System.Type[] { typeof(RectTransform), typeof(Image) });
            hg.transform.SetParent(brt, false);
            RectTransform hrt = (RectTransform)hg.transform;
            hrt.offsetMin = hrt.offsetMax = Vector2.zero;
            Image hi = hg.GetComponent<Image>();
            hi.color = new Color(0.55f, 0.4f, 0.25f, 0.95f);
            Scrollbar sb = sg.GetComponent<Scrollbar>();
            sb.handleRect = hrt;
            sb.targetGraphic = hi;
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            // The scrollbar hides itself when the content fits.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // The window becomes the game inventory size (converted through the window's own canvas scale) when the
        // option is on, otherwise its own size.
        internal static void Size(RectTransform window, Vector2 own, float sf)
        {
            if (window == null)
            {
                return;
            }
            Vector2 want = own;
            Vector2 px;
            if (On && InventoryPx(out px))
            {
                // Screen pixels are turned into window units. Example: an inventory of 900 x 700
                // px at scale 1.5 gives 600 x 466.7.
                want = px / Mathf.Max(0.01f, sf);
            }
            // Written only when it changes by more than 0.5 units (0.25 squared), so an unchanged
            // size does not mark the layout dirty every frame.
            if ((window.sizeDelta - want).sqrMagnitude > 0.25f)
            {
                window.sizeDelta = want;
            }
        }

        internal sealed class WheelScroll : ScrollRect
        {
            // Drags are ignored so that clicks on the buttons inside the content always land; the content scrolls
            // only with the mouse wheel and the scrollbar.
            public override void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
            {
            }

            public override void OnDrag(UnityEngine.EventSystems.PointerEventData e)
            {
            }

            public override void OnEndDrag(UnityEngine.EventSystems.PointerEventData e)
            {
            }
        }
    }
}
