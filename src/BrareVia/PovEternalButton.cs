/*
 * Finds an active UI caption reading "Skill tree", clones the button that holds it, and turns the
 * clone into an ETERNAL button that opens EternalSkillTree's window. Update calls Look on a
 * throttled timer, but only while PovBridge reports presence and a local player exists. Look
 * searches legacy Text first and falls back to TMP_Text, which it resolves by name and drives
 * through reflection. Once a clone named EternalPovButton sits beside the source, later scans stop
 * at that check. CloneNativeFor applies the same cloning to any parent and caption and chains the
 * original button's click. EternalLabelHover keeps the cloned label's colour and outline in step
 * with the pointer.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    // Adds an ETERNAL tab to the Path of Valheim character window, cloned from POV's own
    // "Skill tree" top button.
    internal sealed class PovEternalButton : MonoBehaviour
    {
        /// <summary>
        /// Child name given to the clone; Look checks the bar for it, so repeated polls never add a
        /// second button.
        /// </summary>
        private const string Name = "EternalPovButton";
        /// <summary>
        /// Unscaled time before which Update skips work; unscaled time keeps polling even when
        /// timeScale is slowed or zero.
        /// </summary>
        private float _next;

        /// <summary>
        /// Set on the first exception, so a failing scan warns once rather than on every poll.
        /// </summary>
        private bool _logged;

        /// <summary>
        /// Static cache of the TMP_Text type, or null; _tmpLooked limits the name lookup to a
        /// single attempt per process.
        /// </summary>
        private static Type _tmp;
        private static bool _tmpLooked;

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            // The next poll time is set before the presence checks, so the throttle also applies
            // while nothing can be cloned.
            _next = Time.unscaledTime + Jit.Of(0.7f);
            if (!PovBridge.Present || Player.m_localPlayer == null) return;
            try
            {
                Look();
            }
            catch (Exception e)
            {
                if (!_logged) { _logged = true; BrareViaPlugin.Log.LogWarning("PoV Eternal button: " + e.Message); }
            }
        }

        private void Look()
        {
            Transform skillTreeText = null;

            // Only captions in the active hierarchy count, so a copy of the caption inside a
            // hidden window is ignored; the first match wins.
            foreach (Text text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (text != null && text.gameObject.activeInHierarchy && text.text != null
                    && text.text.Trim() == "Skill tree")
                {
                    skillTreeText = text.transform;
                    break;
                }
            }

            if (skillTreeText == null)
            {
                // The TextMeshPro fallback uses reflection because its type is only found by name
                // at runtime.
                if (!_tmpLooked) { _tmpLooked = true; _tmp = AccessTools_TypeByName("TMPro.TMP_Text"); }
                if (_tmp != null)
                {
                    PropertyInfo tp = _tmp.GetProperty("text");
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(_tmp, FindObjectsSortMode.None))
                    {
                        Component c = o as Component;
                        if (c == null || !c.gameObject.activeInHierarchy || tp == null) continue;
                        string v = tp.GetValue(o, null) as string;
                        if (v != null && v.Trim() == "Skill tree") { skillTreeText = c.transform; break; }
                    }
                }
            }

            if (skillTreeText == null) return;

            // The nearest Button above the caption is the unit to clone; without one, the
            // caption's direct parent is cloned instead.
            Button sourceButton = skillTreeText.GetComponentInParent<Button>();
            RectTransform source = (sourceButton != null ? sourceButton.transform : skillTreeText.parent) as RectTransform;
            if (source == null || source.parent == null) return;
            RectTransform bar = (RectTransform)source.parent;
            // An existing clone ends the scan here, which makes Look idempotent across polls.
            if (bar.Find(Name) != null) return;

            // Passing false keeps the copied local RectTransform values rather than preserving the
            // world position under the bar.
            GameObject markerObject = UnityEngine.Object.Instantiate(source.gameObject, bar, false);
            markerObject.name = Name;
            RectTransform marker = markerObject.transform as RectTransform;
            if (marker == null) { UnityEngine.Object.Destroy(markerObject); return; }

            LayoutGroup layout = bar.GetComponent<LayoutGroup>();
            LayoutElement markerLayout = markerObject.GetComponent<LayoutElement>();
            // Under a LayoutGroup the clone takes part in layout; without one it is placed by hand
            // below, so it opts out of any layout.
            if (markerLayout != null) markerLayout.ignoreLayout = layout == null;

            if (layout != null)
            {
                // The clone is appended last, and taking the source's index puts it directly
                // before the source, so the source shifts one place right.
                marker.SetSiblingIndex(source.GetSiblingIndex());
            }
            else
            {
                marker.anchorMin = source.anchorMin;
                marker.anchorMax = source.anchorMax;
                marker.pivot = source.pivot;
                marker.sizeDelta = source.sizeDelta;
                // Same anchors and size, shifted left by the source width plus a 12-unit gap; for
                // example, a 150-wide source gives an x offset of -162.
                marker.anchoredPosition = source.anchoredPosition
                    - new Vector2(source.rect.width + 12f, 0f);
                marker.SetSiblingIndex(source.GetSiblingIndex());
            }

            Button button = markerObject.GetComponent<Button>();
            if (button == null) { UnityEngine.Object.Destroy(markerObject); return; }

            // Only listeners added from code are removed; the new listener opens
            // EternalSkillTree's window.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                EternalSkillTree.OpenWindow();
            });
            // At this point the caption still reads Skill tree, so only the ColorBlock and target
            // graphic tint take effect; the label colour comes from the loop below.
            ApplyEternalPalette(button);

            bool relabelled = false;
            Text labelText = null;
            Component labelComponent = null;
            // Inactive children are searched too, and the match ignores case; every match is
            // relabelled, and the last one becomes the hover label.
            foreach (Text text in markerObject.GetComponentsInChildren<Text>(true))
            {
                if (text == null) continue;
                string value = (text.text ?? "").Trim();
                if (string.Equals(value, "Skill tree", StringComparison.OrdinalIgnoreCase))
                {
                        text.text = "ETERNAL";
                        text.font = VikingStyle.Font();
                        text.color = new Color(0.40f, 0.78f, 1f, 1f);
                        labelText = text;
                        labelComponent = text;
                        text.resizeTextForBestFit = true;
                        // Best fit may shrink the caption to 72% of its size but never below 10;
                        // for example, size 16 gives 11.52, which rounds to a minimum of 12.
                        text.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(text.fontSize * 0.72f));
                        relabelled = true;
                }
            }
            if (!relabelled)
            {
                // The reflective fallback sets the text and a colour; labelComponent is kept only
                // when the TMP object is also a Graphic.
                Type tmp = AccessTools_TypeByName("TMPro.TMP_Text");
                if (tmp != null)
                {
                    PropertyInfo textProperty = tmp.GetProperty("text");
                    foreach (Component component in markerObject.GetComponentsInChildren(tmp, true))
                    {
                        if (component == null || textProperty == null) continue;
                        string value = (textProperty.GetValue(component, null) as string ?? "").Trim();
                        if (!string.Equals(value, "Skill tree", StringComparison.OrdinalIgnoreCase)) continue;
                        textProperty.SetValue(component, "ETERNAL", null);
                        labelComponent = component as Graphic;
                        PropertyInfo colorProperty = tmp.GetProperty("color");
                        if (colorProperty != null && colorProperty.CanWrite)
                            colorProperty.SetValue(component, new Color(0.90f, 0.94f, 1f, 1f), null);
                        relabelled = true;
                    }
                }
            }

            // A clone without a recognisable caption is destroyed, so the bar's Find check fails
            // again and a later poll retries.
            if (!relabelled)
            {
                BrareViaPlugin.Log.LogWarning(
                    "PoV Eternal button: cloned POV button but could not find its Skill tree caption; removing clone.");
                UnityEngine.Object.Destroy(markerObject);
                return;
            }

            // AddComponent runs Awake before these fields are assigned, which is why SetHovered
            // re-caches the label visuals itself; calling it with false applies the resting colour
            // at once.
            if (labelComponent != null)
            {
                EternalLabelHover hover = markerObject.GetComponent<EternalLabelHover>();
                if (hover == null) hover = markerObject.AddComponent<EternalLabelHover>();
                hover.Label = labelText;
                hover.LabelComponent = labelComponent;
                hover.ButtonRect = marker;
                hover.SetHovered(false);
            }

            BrareViaPlugin.Log.LogInfo("PoV Eternal button cloned from POV's native Skill tree button (" + source.name + ").");
        }

        /// <summary>
        /// Overrides the copied button's per-state tint and brightens its target graphic;
        /// ColorBlock is a struct, so it is edited as a copy and assigned back.
        /// </summary>
        private static void ApplyEternalPalette(Button button)
        {
            if (button == null) return;
            ColorBlock colors = button.colors;
            colors.normalColor = new Color(0.72f, 0.79f, 0.86f, 1f);
            colors.highlightedColor = new Color(0.62f, 0.86f, 1f, 1f);
            colors.pressedColor = new Color(1f, 0.62f, 0.30f, 1f);
            colors.selectedColor = new Color(0.88f, 0.73f, 0.48f, 1f);
            colors.disabledColor = new Color(0.38f, 0.42f, 0.46f, 0.72f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.12f;
            button.colors = colors;
            if (button.targetGraphic != null)
                button.targetGraphic.color = new Color(0.88f, 0.94f, 1f, 1f);
            // Only captions already reading ETERNAL, in any case, receive the text tint.
            foreach (Text text in button.GetComponentsInChildren<Text>(true))
            {
                if (text == null) continue;
                string value = (text.text ?? "").Trim();
                if (string.Equals(value, "ETERNAL", StringComparison.OrdinalIgnoreCase))
                    text.color = new Color(0.86f, 0.94f, 1f, 1f);
            }
        }

        /// <summary>
        /// Sprite cache indexed 0 normal, 1 hover and 2 pressed, following the file names chosen in
        /// Plaque; _plaqueTried records each attempt.
        /// </summary>
        private static readonly Sprite[] _plaque = new Sprite[3];
        private static readonly bool[] _plaqueTried = new bool[3];

        // The three title-button pictures are embedded PNGs, loaded once on first use.
        internal static void PreloadPlaques()
        {
            for (int i = 0; i < 3; i++) Plaque(i);
        }

        /// <summary>
        /// Expects i from 0 to 2. A slot is loaded at most once, so a missing resource or a failed
        /// decode leaves it null for good.
        /// </summary>
        private static Sprite Plaque(int i)
        {
            if (_plaque[i] != null || _plaqueTried[i]) return _plaque[i];
            _plaqueTried[i] = true;
            try
            {
                string file = i == 1 ? "pov_eternal_button_hover.png"
                            : i == 0 ? "pov_eternal_button.png"
                            : "pov_eternal_button_pressed.png";
                // Resource names are the file name prefixed with "Eternal.".
                using (Stream s = typeof(PovEternalButton).Assembly
                    .GetManifestResourceStream("Eternal." + file))
                {
                    if (s == null) return null;
                    MemoryStream data = new MemoryStream();
                    s.CopyTo(data);
                    // A placeholder 2x2 texture is filled by InventoryLook.LoadPicture from the
                    // PNG bytes; a false result abandons the slot.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!InventoryLook.LoadPicture(tex, data.ToArray(), false)) return null;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                    // unit.
                    _plaque[i] = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PoV Eternal button picture: " + e.Message); }
            return _plaque[i];
        }

        // The player-card tab uses POV's own tree-button prefab for the identical look; the
        // button runs the caller's action first and then the original button's click.
        internal static GameObject CloneNativeFor(Transform parent, string caption, Action beforeClick)
        {
            // Returns null when the bridge reports absence, the parent is missing, or no Skill
            // tree button or caption is found.
            if (!PovBridge.Present || parent == null) return null;
            Transform source = null;
            // FindObjectsOfTypeAll also returns inactive objects and assets; scene.IsValid keeps
            // only scene instances, and anything under parent or without a parent is skipped.
            foreach (Text t in Resources.FindObjectsOfTypeAll<Text>())
            {
                if (t == null || !t.gameObject.scene.IsValid() || t.transform.parent == null || t.transform.IsChildOf(parent)) continue;
                if ((t.text ?? "").Trim() == "Skill tree") { source = t.transform; break; }
            }
            if (source == null)
            {
                Type tmp = AccessTools_TypeByName("TMPro.TMP_Text");
                PropertyInfo prop = tmp != null ? tmp.GetProperty("text") : null;
                if (tmp != null && prop != null)
                    foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(tmp))
                    {
                        Component c = o as Component; if (c == null || !c.gameObject.scene.IsValid() || c.transform.IsChildOf(parent)) continue;
                        if ((prop.GetValue(o, null) as string ?? "").Trim() == "Skill tree") { source = c.transform; break; }
                    }
            }
            if (source == null) return null;
            // Passing true lets the Button be found even while the window that holds it is
            // inactive.
            Button original = source.GetComponentInParent<Button>(true);
            if (original == null) return null;
            RectTransform source0 = original.transform as RectTransform;
            GameObject go = UnityEngine.Object.Instantiate(original.gameObject, parent, false);
            go.name = "EternalPovTreeButton";
            // The clone is activated even when the source was hidden.
            go.SetActive(true);
            RectTransform rt = (RectTransform)go.transform;
            LayoutElement layout = go.GetComponent<LayoutElement>();
            if (layout != null) layout.ignoreLayout = true;
            // Width falls back from the live rect to the LayoutElement's preferred width, then to
            // 150; for example, width 0 and preferredWidth 0 give 150. Height follows the same
            // chain with 10 and 34.
            float w = source0.rect.width > 20f ? source0.rect.width : layout != null && layout.preferredWidth > 20f ? layout.preferredWidth : 150f;
            float h = source0.rect.height > 10f ? source0.rect.height : layout != null && layout.preferredHeight > 10f ? layout.preferredHeight : 34f;
            // A top-left anchor and pivot let the caller place the clone by anchoredPosition from
            // the parent's top-left corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            Button b = go.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                // The caller's action runs before the original click; an exception from either is
                // logged, and a throw in beforeClick skips the original click.
                try { if (beforeClick != null) beforeClick(); original.onClick.Invoke(); }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("PoV tree button: " + e.Message); }
            });
            // Unlike Look's relabel, this match is exact and case-sensitive, and the caption's
            // colour is left as copied.
            foreach (Text t in go.GetComponentsInChildren<Text>(true))
            {
                if (t == null) continue; string v = (t.text ?? "").Trim();
                if (v == "Skill tree") t.text = caption;
            }
            Type tmpt = AccessTools_TypeByName("TMPro.TMP_Text");
            PropertyInfo tp2 = tmpt != null ? tmpt.GetProperty("text") : null;
            if (tmpt != null && tp2 != null)
                foreach (Component c in go.GetComponentsInChildren(tmpt, true))
                {
                    if (c == null) continue;
                    string v = (tp2.GetValue(c, null) as string ?? "").Trim();
                    if (v == "Skill tree") tp2.SetValue(c, caption, null);
                }
            return go;
        }

        /// <summary>
        /// A throwing lookup is turned into null, which every caller treats as having no TMP
        /// support.
        /// </summary>
        private static Type AccessTools_TypeByName(string n)
        {
            try { return AccessTools.TypeByName(n); } catch { return null; }
        }

        /// <summary>
        /// Selected shows while the eternal tree window is open or the left mouse button is held
        /// over the image, Hover while pointed at, Inactive otherwise. OnDisable clears the pointer
        /// flag, so re-enabling starts unhovered.
        /// </summary>
        private sealed class PlaqueLook : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Image Img;
            public Sprite Inactive, Hover, Selected;
            private bool _over;

            public void OnPointerEnter(PointerEventData e) { _over = true; }
            public void OnPointerExit(PointerEventData e) { _over = false; }
            private void OnDisable() { _over = false; }

            private void Update()
            {
                if (Img == null) return;
                Sprite want = EternalSkillTree.IsOpen || (_over && Input.GetMouseButton(0))
                    ? Selected
                    : _over ? Hover : Inactive;
                if (Img.sprite != want) Img.sprite = want;
            }
        }

        /// <summary>
        /// Besides handling pointer events, this tests the mouse against ButtonRect every frame and
        /// corrects any mismatch with the stored hover state.
        /// </summary>
        private sealed class EternalLabelHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Text Label;
            public Component LabelComponent;
            public RectTransform ButtonRect;
            private bool _hovered;
            private PropertyInfo _colorProperty;
            private Canvas _canvas;
            private Outline _outline;
            private Graphic _labelGraphic;

            private void Awake()
            {
                if (LabelComponent == null) LabelComponent = Label;
                CacheLabelVisuals();
                if (ButtonRect == null) ButtonRect = transform as RectTransform;
                _canvas = GetComponentInParent<Canvas>();
            }

            private void Update()
            {
                if (ButtonRect == null || !ButtonRect.gameObject.activeInHierarchy) return;
                // Overlay canvases need a null camera for the rectangle test; other modes use the
                // canvas camera, falling back to Camera.main.
                Camera camera = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? (_canvas.worldCamera != null ? _canvas.worldCamera : Camera.main)
                    : null;
                bool over = RectTransformUtility.RectangleContainsScreenPoint(
                    ButtonRect, Input.mousePosition, camera);
                if (over != _hovered) SetHovered(over);
            }

            public void OnPointerEnter(PointerEventData e) { SetHovered(true); }
            public void OnPointerExit(PointerEventData e) { SetHovered(false); }

            private void CacheLabelVisuals()
            {
                if (LabelComponent == null) LabelComponent = Label;
                if (LabelComponent != null && _colorProperty == null)
                    _colorProperty = LabelComponent.GetType().GetProperty("color");
                // LabelComponent is preferred when it is a Graphic, otherwise the legacy Text; an
                // existing Outline is reused, or one is added once.
                if (_labelGraphic == null) _labelGraphic = LabelComponent as Graphic ?? Label;
                if (_outline == null && _labelGraphic != null)
                {
                    _outline = _labelGraphic.GetComponent<Outline>();
                    if (_outline == null) _outline = _labelGraphic.gameObject.AddComponent<Outline>();
                    _outline.useGraphicAlpha = true;
                }
            }

            public void SetHovered(bool hovered)
            {
                CacheLabelVisuals();
                _hovered = hovered;
                Color color = hovered
                    ? new Color(0.10f, 0.62f, 1f, 1f)
                    : new Color(0.40f, 0.78f, 1f, 1f);
                // Legacy Text is coloured directly; otherwise the colour goes through the
                // reflected property, and a failing set is ignored.
                if (Label != null) Label.color = color;
                else if (LabelComponent != null && _colorProperty != null && _colorProperty.CanWrite)
                {
                    try { _colorProperty.SetValue(LabelComponent, color, null); }
                    catch { }
                }
                if (_outline != null)
                {
                    _outline.effectColor = hovered
                        ? new Color(0.02f, 0.42f, 1f, 1f)
                        : new Color(0.10f, 0.38f, 0.72f, 0.45f);
                    // Hovering thickens the outline from 1.2 to 3 units and makes it opaque.
                    _outline.effectDistance = hovered
                        ? new Vector2(3f, 3f) : new Vector2(1.2f, 1.2f);
                    _outline.useGraphicAlpha = true;
                }
            }
        }
    }
}
