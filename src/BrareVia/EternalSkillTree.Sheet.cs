/*
 * Builds and sizes a collapsible character-sheet panel inside the skill-tree window. BuildSheet
 * creates, once, a header that toggles the sheet on click, a masked vertical scroll view whose
 * body holds a portrait, text fields, two level boxes, three bars, a rule, and pre-made pools of
 * bands and section texts. It then clears cached values (_sheetPicShown, _sheetAt, _sheetSig,
 * _lastSheetW) so the sheet counts as not yet laid out. ToggleSheet flips _sheetOpen, shows or
 * hides the view and resizes through LayoutSheetSize. LayoutSheet places the panel and sets its
 * width. The layout methods return early until BuildSheet has set _sheetRt.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Counts unlocked keys that begin with the class number and an underscore, using ordinal
        /// comparison. For cls 3 the prefix is "3_", so "3_a" counts but "31_a" does not. An empty
        /// _unlocked gives 0.
        /// </summary>
        int OwnedIn(int cls)
        {
            int n = 0; string p = cls + "_";
            foreach (var s in _unlocked) if (s.StartsWith(p, StringComparison.Ordinal)) n++;
            return n;
        }

        void BuildSheet()
        {
            // Dark panel with a light rim.
            var go = new GameObject("CharacterSheet",
                typeof(RectTransform), typeof(Image));
            // Passing false keeps local values, so the anchors set below are measured in the
            // window's space.
            go.transform.SetParent(_window, false);
            _sheetRt = (RectTransform)go.transform;
            // The panel becomes a nested canvas, and a canvas needs its own GraphicRaycaster
            // before its graphics, such as the header button and the scroll view, can receive
            // pointer events.
            go.AddComponent<Canvas>();
            go.AddComponent<GraphicRaycaster>();
            var img = go.GetComponent<Image>();
            // The backing does not take raycasts, so clicks are handled only by the header button
            // and the scroll view's image.
            img.color = new Color(0.025f, 0.035f, 0.06f, 0.92f); img.raycastTarget = false;
            var ol = go.AddComponent<Outline>();
            ol.effectColor = new Color(0.62f, 0.67f, 0.74f, 0.9f); ol.effectDistance = new Vector2(1.5f, -1.5f);

            // Header doubles as the [TAB] toggle.
            var hdr = new GameObject("SheetHeader",
                typeof(RectTransform), typeof(Image), typeof(Button));
            hdr.transform.SetParent(_sheetRt, false);
            var hdrRt = (RectTransform)hdr.transform;
            // Stretched across the top edge at a fixed 24 px. LayoutSheetSize and the view's −24
            // offset use the same height.
            hdrRt.anchorMin = new Vector2(0f, 1f);
            hdrRt.anchorMax = new Vector2(1f, 1f);
            hdrRt.pivot = new Vector2(0.5f, 1f);
            hdrRt.anchoredPosition = Vector2.zero;
            hdrRt.sizeDelta = new Vector2(0f, 24f);
            hdr.GetComponent<Image>().color = new Color(0.07f, 0.08f, 0.1f, 0.95f);
            var hb = hdr.GetComponent<Button>();
            hb.interactable = true;
            hb.onClick.AddListener(ToggleSheet);
            // The heading starts empty and is inset 8 px on each side inside the header.
            _sheetHead = MakeText(hdrRt, "", 13, TextAnchor.MiddleLeft,
                new Color(0.86f, 0.9f, 0.96f));
            _sheetHead.rectTransform.anchorMin = Vector2.zero;
            _sheetHead.rectTransform.anchorMax = Vector2.one;
            _sheetHead.rectTransform.offsetMin = new Vector2(8f, 0f);
            _sheetHead.rectTransform.offsetMax = new Vector2(-8f, 0f);
            _sheetHead.raycastTarget = false;
            // The legend covers the same rect as the heading. Only its right alignment keeps the
            // two texts apart, so a long heading can run into it.
            _sheetLegend = MakeText(hdrRt,
                "<color=#6ec8ff>■</color> Eternal   <color=#8ce678>■</color> Path of Valheiman   " +
                "<color=#e1d7c3>■</color> Valheim   <color=#f0cf73>■</color> Combined",
                10, TextAnchor.MiddleRight, VikingStyle.TextCol);
            // The color tags in the legend need rich text. With raycasts off, clicks on the text
            // still reach the header button.
            _sheetLegend.supportRichText = true; _sheetLegend.raycastTarget = false;
            _sheetLegend.rectTransform.anchorMin = Vector2.zero;
            _sheetLegend.rectTransform.anchorMax = Vector2.one;
            _sheetLegend.rectTransform.offsetMin = new Vector2(8f, 0f);
            _sheetLegend.rectTransform.offsetMax = new Vector2(-8f, 0f);

            var vgo = new GameObject("SheetView",
                typeof(RectTransform), typeof(RectMask2D), typeof(Image),
                typeof(ScrollRect));
            vgo.transform.SetParent(_sheetRt, false);
            _sheetView = (RectTransform)vgo.transform;
            // Hangs just under the header. Its width is the panel's minus 14, which leaves space
            // for the 8 px scrollbar at the right edge.
            _sheetView.anchorMin = new Vector2(0f, 1f);
            _sheetView.anchorMax = new Vector2(1f, 1f);
            _sheetView.pivot = new Vector2(0f, 1f);
            _sheetView.anchoredPosition = new Vector2(0f, -24f);
            _sheetView.sizeDelta = new Vector2(-14f, 300f);
            var vimg = vgo.GetComponent<Image>();
            // The image exists only to catch input for the ScrollRect.
            vimg.color = new Color(0f, 0f, 0f, 0f);   // mask only - no paint
            vimg.raycastTarget = true;               // wheel/drag reaches the scroller

            // The scroll CONTENT (SheetBody) stays anchored to the view's
            // TOP-LEFT at its natural height; the view masks the overflow.
            var bgo = new GameObject("SheetBody", typeof(RectTransform));
            bgo.transform.SetParent(_sheetView, false);
            _sheetBody = (RectTransform)bgo.transform;
            // Anchored top-left with a top pivot, so scroll offsets move it vertically from the
            // view's top edge.
            _sheetBody.anchorMin = new Vector2(0f, 1f);
            _sheetBody.anchorMax = new Vector2(1f, 1f);
            _sheetBody.pivot = new Vector2(0f, 1f);
            _sheetBody.anchoredPosition = Vector2.zero;
            // The starting height of 560 is greater than the view's 300, so the content begins in
            // the overflowing, scrollable state.
            _sheetBody.sizeDelta = new Vector2(0f, 560f);

            // A thin scrollbar, pinned to the sheet's right edge,
            // auto-hidden unless the content overflows.
            var sbgo = new GameObject("SheetScroll",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            sbgo.transform.SetParent(_sheetRt, false);
            var sbRt = (RectTransform)sbgo.transform;
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 1f);
            sbRt.pivot = new Vector2(1f, 1f);
            // The scrollbar spans x −10 to −2, which is 8 px wide, and runs from 2 px above the
            // bottom to 26 px below the top, clearing the 24 px header.
            sbRt.offsetMin = new Vector2(-10f, 2f);
            sbRt.offsetMax = new Vector2(-2f, -26f);
            sbgo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            var hgo = new GameObject("Handle",
                typeof(RectTransform), typeof(Image));
            hgo.transform.SetParent(sbRt, false);
            var hRt = (RectTransform)hgo.transform;
            hRt.anchorMin = Vector2.zero; hRt.anchorMax = Vector2.one;
            hRt.offsetMin = hRt.offsetMax = Vector2.zero;
            var himg = hgo.GetComponent<Image>();
            himg.color = new Color(0.62f, 0.67f, 0.74f, 0.9f);
            var sbar = sbgo.GetComponent<Scrollbar>();
            sbar.handleRect = hRt; sbar.targetGraphic = himg;
            // Bottom-to-top means value 1 is the top, which matches the ScrollRect's vertical
            // normalized position.
            sbar.direction = Scrollbar.Direction.BottomToTop;

            var sr = vgo.GetComponent<ScrollRect>();
            sr.content = _sheetBody; sr.viewport = _sheetView;
            sr.horizontal = false; sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            // Each wheel notch moves the content by this amount.
            sr.scrollSensitivity = 100f;
            sr.inertia = false;                       // predictable per-notch step
            sr.verticalScrollbar = sbar;
            // The bar is hidden while the body fits inside the view.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Body visibility mirrors the toggle state.
            vgo.SetActive(_sheetOpen);

            // Portrait: square, pinned to the content's top-left.
            var pgo = new GameObject("Portrait",
                typeof(RectTransform), typeof(Image), typeof(Outline));
            // The portrait is only anchored here. Its size and position are not set in this
            // method.
            pgo.transform.SetParent(_sheetBody, false);
            _sheetPic = pgo.GetComponent<Image>();
            _sheetPic.raycastTarget = false;
            // The sprite keeps its own aspect ratio inside whatever rect the portrait is given.
            _sheetPic.preserveAspect = true;
            var prt = _sheetPic.rectTransform;
            prt.pivot = new Vector2(0f, 1f);
            prt.anchorMin = prt.anchorMax = new Vector2(0f, 1f);
            pgo.GetComponent<Outline>().effectDistance = new Vector2(1.5f, -1.5f);
            _sheetCaption = SheetText(_sheetBody, 11, TextAnchor.MiddleCenter,
                VikingStyle.TextCol, true);

            // Left column: identity + counts + meta.
            _shTitle = SheetText(_sheetBody, 20, TextAnchor.MiddleLeft,
                new Color(0.80f, 0.85f, 0.92f), true);
            _shCounts = SheetText(_sheetBody, 11, TextAnchor.MiddleLeft, EtCol, true);
            _shAttr = SheetText(_sheetBody, 12, TextAnchor.MiddleLeft, PoCol, true);
            _shMeta = SheetText(_sheetBody, 10, TextAnchor.MiddleLeft,
                new Color(0.55f, 0.6f, 0.68f), true);

            // Right column: two level boxes + three bars.
            for (int b = 0; b < 2; b++)
            {
                // There are two boxes. Index 0 is tinted EtCol and index 1 is tinted PoCol, and
                // _shBoxHead, _shBoxBig and _shBoxSub share that index.
                var box = new GameObject("LevelBox" + b,
                    typeof(RectTransform), typeof(Image), typeof(Outline));
                box.transform.SetParent(_sheetBody, false);
                _shBox[b] = (RectTransform)box.transform;
                _shBox[b].pivot = new Vector2(0f, 1f);
                _shBox[b].anchorMin = _shBox[b].anchorMax = new Vector2(0f, 1f);
                box.GetComponent<Image>().color =
                    new Color(0.055f, 0.063f, 0.094f, 1f);
                box.GetComponent<Image>().raycastTarget = false;
                box.GetComponent<Outline>().effectColor = new Color(0.62f, 0.67f, 0.74f, 0.9f);
                box.GetComponent<Outline>().effectDistance =
                    new Vector2(1f, -1f);
                _shBoxHead[b] = SheetText(_shBox[b], 10, TextAnchor.UpperLeft,
                    b == 0 ? EtCol : PoCol, true);
                _shBoxBig[b] = SheetText(_shBox[b], 16, TextAnchor.UpperLeft,
                    b == 0 ? EtCol : PoCol, true);
                _shBoxSub[b] = SheetText(_shBox[b], 10, TextAnchor.UpperLeft,
                    new Color(0.55f, 0.6f, 0.68f), true);
                // Sub-text wraps at the box width and spills past the box bottom instead of being
                // cut off.
                _shBoxSub[b].horizontalOverflow = HorizontalWrapMode.Wrap;
                _shBoxSub[b].verticalOverflow = VerticalWrapMode.Overflow;
            }
            // This order fixes bar indices: 0 is health, 1 is stamina and 2 is eitr. The four
            // per-bar arrays are all filled at the same k.
            var barCols = new[] { BarHealth, BarStamina, BarEitr };
            for (int k = 0; k < 3; k++)
            {
                var bar = new GameObject("Bar" + k,
                    typeof(RectTransform), typeof(Image), typeof(Outline));
                bar.transform.SetParent(_sheetBody, false);
                _shBarBg[k] = (RectTransform)bar.transform;
                _shBarBg[k].pivot = new Vector2(0f, 1f);
                _shBarBg[k].anchorMin = _shBarBg[k].anchorMax = new Vector2(0f, 1f);
                bar.GetComponent<Image>().color =
                    new Color(0.10f, 0.10f, 0.12f, 1f);
                bar.GetComponent<Image>().raycastTarget = false;
                bar.GetComponent<Outline>().effectColor = new Color(0.62f, 0.67f, 0.74f, 0.9f);
                bar.GetComponent<Outline>().effectDistance =
                    new Vector2(1f, -1f);
                var fill = new GameObject("Fill",
                    typeof(RectTransform), typeof(Image));
                fill.transform.SetParent(_shBarBg[k], false);
                _shBarFill[k] = (RectTransform)fill.transform;
                // The fill has zero-width anchors at the left edge and a left pivot, so its width
                // comes from sizeDelta.x alone and it grows rightward. At this point nothing has
                // set that width.
                _shBarFill[k].anchorMin = new Vector2(0f, 0f);
                _shBarFill[k].anchorMax = new Vector2(0f, 1f);
                _shBarFill[k].pivot = new Vector2(0f, 0.5f);
                fill.GetComponent<Image>().color = barCols[k];
                fill.GetComponent<Image>().raycastTarget = false;
                // The name and value labels are children of the body, not of the bar, so they are
                // placed separately from it.
                _shBarName[k] = SheetText(_sheetBody, 11, TextAnchor.MiddleLeft,
                    VikingStyle.TextCol, true);
                _shBarVal[k] = SheetText(_sheetBody, 11, TextAnchor.MiddleRight,
                    VikingStyle.TextCol, true);
            }

            var rule = new GameObject("SheetRule",
                typeof(RectTransform), typeof(Image));
            rule.transform.SetParent(_sheetBody, false);
            _sheetRule = (RectTransform)rule.transform;
            _sheetRule.pivot = new Vector2(0f, 1f);
            _sheetRule.anchorMin = _sheetRule.anchorMax = new Vector2(0f, 1f);
            rule.GetComponent<Image>().color = new Color(0.62f, 0.67f, 0.74f, 0.9f);
            rule.GetComponent<Image>().raycastTarget = false;

            // Stat sections + structural backings: pre-created, reused in place.
            for (int i = 0; i < MaxBands; i++)
            {
                // Bands start inactive, so any unused ones stay hidden.
                var go2 = new GameObject("Band" + i,
                    typeof(RectTransform), typeof(Image));
                go2.transform.SetParent(_sheetBody, false);
                var brt = (RectTransform)go2.transform;
                brt.pivot = new Vector2(0f, 1f);
                brt.anchorMin = brt.anchorMax = new Vector2(0f, 1f);
                _bands[i] = go2.GetComponent<Image>();
                _bands[i].raycastTarget = false;
                go2.SetActive(false);
            }
            // The loop fills 24 slots, so _secTitle, _secL and _secV must each hold at least 24
            // entries.
            for (int i = 0; i < 24; i++)
            {
                _secTitle[i] = SheetText(_sheetBody, 11, TextAnchor.UpperLeft,
                    new Color(0.80f, 0.85f, 0.92f), true);
                _secL[i] = SheetText(_sheetBody, 11, TextAnchor.UpperLeft,
                    VikingStyle.TextCol, true);
                _secV[i] = SheetText(_sheetBody, 11, TextAnchor.UpperRight,
                    VikingStyle.TextCol, true);
                // Labels and values share a line spacing so their rows stay aligned.
                _secL[i].lineSpacing = _secV[i].lineSpacing = 1.1f;
            }
            // A width of −1 can never match a real search width, so the next LayoutSheet treats
            // the size as changed.
            _sheetPicShown = -2;  // forces the portrait to be re-rendered
            _sheetAt = 0f;
            _sheetSig = null; _lastSheetW = -1f;
        }

        void ToggleSheet()
        {
            // This runs as the header's click listener and also clears _sheetAt.
            _sheetOpen = !_sheetOpen;
            _sheetAt = 0f;
            // The guard covers a call made before BuildSheet has created the view.
            if (_sheetView != null) _sheetView.gameObject.SetActive(_sheetOpen);
            // The panel shrinks to the header when closed and grows back when opened.
            LayoutSheetSize();
        }

        // True while the open sheet is under the mouse pointer.
        bool PointerOverSheet()
        {
            // Returns false while the sheet is closed, not yet built, or inactive.
            if (!_sheetOpen || _sheetRt == null || !_sheetRt.gameObject.activeInHierarchy) return false;
            // The lookup starts at the sheet itself, so it can find the canvas added in
            // BuildSheet.
            var canvas = _sheetRt.GetComponentInParent<Canvas>();
            // RectangleContainsScreenPoint expects a null camera for overlay canvases and the
            // canvas's worldCamera otherwise.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(_sheetRt, Input.mousePosition, cam);
        }

        void LayoutSheet(float searchW, float searchH)
        {
            if (_sheetRt == null) return;
            // At least 640 wide.
            _sheetW = Mathf.Max(searchW, 640f);
            _sheetRt.anchorMin = _sheetRt.anchorMax = new Vector2(0f, 1f);
            _sheetRt.pivot = new Vector2(0f, 1f);
            // The panel is placed 32 px right of and 68 px below the parent's top-left corner.
            _sheetRt.anchoredPosition = new Vector2(32f, -68f);
            // This compares the raw search size, not the clamped width. Going from 500 to 600
            // counts as a change even though _sheetW stays 640.
            if ((!Mathf.Approximately(_lastSheetW, searchW)
                 || !Mathf.Approximately(_lastSheetH, searchH)))
            {
                _lastSheetW = searchW; _lastSheetH = searchH;
                _sheetAt = 0f;
                // _sheetAt is also reset when the size changes.
                _sheetSig = null;                  // forces section layout
            }
            LayoutSheetSize();
        }

        // Header height plus, while open, the body height.
        void LayoutSheetSize()
        {
            if (_sheetRt == null) return;
            // For example, an open sheet with _sheetBodyH of 300 is 324 px tall, and a closed
            // sheet is 24 px.
            _sheetRt.sizeDelta = new Vector2(_sheetW, 24f + (_sheetOpen ? _sheetBodyH : 0f));
        }
        /// <summary>
        /// Wraps s in a color tag without escaping it. Rich("5", "#f0cf73") gives
        /// "&lt;color=#f0cf73&gt;5&lt;/color&gt;", which only renders as a color on Text with
        /// supportRichText enabled.
        /// </summary>
        private static string Rich(string s, string col)
        { return "<color=" + col + ">" + s + "</color>"; }
    }
}
