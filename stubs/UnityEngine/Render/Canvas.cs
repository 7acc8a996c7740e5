// Stand-in for the Unity engine: Canvas, CanvasGroup, CanvasRenderer, Font and the wrap and render-mode enums. They keep the values set on them
// (a root canvas on the screen sets its RectTransform to cover it); nothing is laid out or drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    // A canvas lays out RectTransforms, so its object gets one, as in the engine.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        [SerializeField] private RenderMode m_renderMode;
        [SerializeField] private int m_sortingOrder;
        [SerializeField] private bool m_overrideSorting;
        [SerializeField] private Camera m_worldCamera;
        [SerializeField] private float m_scaleFactor = 1f;

        public RenderMode renderMode { get => m_renderMode; set { m_renderMode = value; Drive(); } }
        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }
        public bool overrideSorting { get => m_overrideSorting; set => m_overrideSorting = value; }
        public Camera worldCamera { get => m_worldCamera; set => m_worldCamera = value; }
        public float scaleFactor { get => m_scaleFactor; set { m_scaleFactor = value; Drive(); } }

        // The topmost canvas at or above this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public bool isRootCanvas => rootCanvas == this;

        // A root canvas not in world space covers the screen, as the engine drives it when it is added or its mode or scale changes:
        // the screen's size over the scale factor, scaled by it, centred on the screen (world space is screen pixels).
        internal void Drive()
        {
            if (m_renderMode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height) / m_scaleFactor;
            rt.localScale = Vector3.one * m_scaleFactor;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        // Raises willRenderCanvases, as the engine does once a frame before drawing the UI.
        internal static void SendWillRenderCanvases() => willRenderCanvases?.Invoke();
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_alpha = 1f;
        [SerializeField] private bool m_interactable = true;
        [SerializeField] private bool m_blocksRaycasts = true;
        [SerializeField] private bool m_ignoreParentGroups;

        public float alpha { get => m_alpha; set => m_alpha = Math.Clamp(value, 0f, 1f); }
        public bool interactable { get => m_interactable; set => m_interactable = value; }
        public bool blocksRaycasts { get => m_blocksRaycasts; set => m_blocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_ignoreParentGroups; set => m_ignoreParentGroups = value; }
    }

    public sealed class CanvasRenderer : Component
    {
        [SerializeField] private Color m_color = new Color(1f, 1f, 1f, 1f);

        public void SetColor(Color color) => m_color = color;
        public Color GetColor() => m_color;
    }

    public struct CharacterInfo
    {
        public int index;
        public int advance;
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }

        public Font(string name) { this.name = name; }

        // The font is named after the first name asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            if (fontnames == null || fontnames.Length == 0) return null;
            return new Font(fontnames[0]) { material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" } };
        }

        public void RequestCharactersInTexture(string characters, int size) { }

        // No glyphs are rendered, so no character has glyph data.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = default;
            return false;
        }
    }
}
