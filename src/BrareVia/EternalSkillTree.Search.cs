/*
 * Builds and lays out the skill tree's search bar: a panel holding a magnifier icon drawn in code,
 * a single-line input field and a clear button, plus a match-count label and a colour legend.
 * BuildSearch creates these objects and stores them in shared fields, so it must run after _window
 * exists and before LayoutSearch positions them. Typing stores a normalised query in _query and a
 * time in _searchAt. ClearSearch resets that state and rebuilds the content. LayoutBanner,
 * SheetText and Place are sizing and placement helpers.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// The clear button object xGo is captured by the value-changed listener below, so the
        /// button's visibility follows the query without another field.
        /// </summary>
        private void BuildSearch()
        {
            var pGo = new GameObject("SearchPanel", typeof(RectTransform), typeof(Image));
            pGo.transform.SetParent(_window, false);
            _searchPanel = (RectTransform)pGo.transform;
            // The panel background ignores raycasts, so only its child controls take clicks.
            var pImg = pGo.GetComponent<Image>(); pImg.raycastTarget = false; pImg.color = new Color(0.025f, 0.035f, 0.060f, 0.95f);
            var pOl = pGo.AddComponent<Outline>(); pOl.effectColor = new Color(0.62f, 0.67f, 0.74f, 0.95f); pOl.effectDistance = new Vector2(1.5f, -1.5f);

            var mgGo = new GameObject("Magnifier", typeof(RectTransform), typeof(Image));
            mgGo.transform.SetParent(_searchPanel, false);
            var mgRt = (RectTransform)mgGo.transform;
            // Anchors with zero offsets make the icon scale with the panel, filling 2.5%–11.5% of
            // its width.
            mgRt.anchorMin = new Vector2(0.025f, 0.18f); mgRt.anchorMax = new Vector2(0.115f, 0.82f); mgRt.offsetMin = mgRt.offsetMax = Vector2.zero;
            var mgImg = mgGo.GetComponent<Image>();
            mgImg.sprite = MagnifierSprite(); mgImg.preserveAspect = true; mgImg.raycastTarget = false;
            mgImg.color = new Color(0.86f, 0.90f, 0.96f, 1f);

            // RectMask2D clips any text that overflows the field.
            var inGo = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(InputField), typeof(RectMask2D));
            inGo.transform.SetParent(_searchPanel, false);
            var inRt = (RectTransform)inGo.transform;
            inRt.anchorMin = new Vector2(0.13f, 0.14f); inRt.anchorMax = new Vector2(0.86f, 0.86f); inRt.offsetMin = inRt.offsetMax = Vector2.zero;
            // The alpha is nearly zero, so the background is all but invisible, yet it still acts
            // as the field's target graphic.
            var bg = inGo.GetComponent<Image>(); bg.color = new Color(0f, 0f, 0f, 0.003f);
            var textGo = MakeText(inGo.transform, "", 12, TextAnchor.MiddleLeft, VikingStyle.TextCol);
            var phGo = MakeText(inGo.transform, "Search...", 11, TextAnchor.MiddleLeft, new Color(0.62f, 0.68f, 0.76f, 0.85f));
            phGo.fontStyle = FontStyle.Italic;
            // Text and placeholder both fill the field with a 3-unit inset, wrap, and shrink
            // between 9 and 12 points rather than spilling out.
            foreach (var t in new[] { textGo, phGo })
            {
                var trt = t.rectTransform; trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.offsetMin = new Vector2(3f, 0f); trt.offsetMax = new Vector2(-3f, 0f);
                t.alignment = TextAnchor.MiddleLeft; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate;
                t.resizeTextForBestFit = true; t.resizeTextMinSize = 9; t.resizeTextMaxSize = 12;
            }
            _searchBox = inGo.GetComponent<InputField>();
            _searchBox.targetGraphic = bg;
            textGo.raycastTarget = false; phGo.raycastTarget = false;
            _searchBox.textComponent = textGo; _searchBox.placeholder = phGo;
            _searchBox.lineType = InputField.LineType.SingleLine; _searchBox.characterLimit = 64;
            // With navigation off, arrow keys stay in the field instead of moving selection to
            // other controls.
            _searchBox.navigation = new Navigation { mode = Navigation.Mode.None };
            // The text is restored from _query before the listener is added, so this assignment
            // does not run that listener.
            _searchBox.text = _query;

            var xGo = new GameObject("SearchClear", typeof(RectTransform), typeof(Image), typeof(Button));
            xGo.transform.SetParent(_searchPanel, false);
            var xRt = (RectTransform)xGo.transform;
            xRt.anchorMin = new Vector2(0.885f, 0.18f); xRt.anchorMax = new Vector2(0.975f, 0.82f); xRt.offsetMin = xRt.offsetMax = Vector2.zero;
            var xIm = xGo.GetComponent<Image>(); xIm.color = new Color(0.070f, 0.080f, 0.100f, 0.90f); xIm.raycastTarget = true;
            var xTx = MakeText(xGo.transform, "X", 15, TextAnchor.MiddleCenter, new Color(0.86f, 0.90f, 0.96f, 1f));
            xTx.fontStyle = FontStyle.Bold; xTx.raycastTarget = false;
            xTx.rectTransform.anchorMin = Vector2.zero; xTx.rectTransform.anchorMax = Vector2.one; xTx.rectTransform.offsetMin = xTx.rectTransform.offsetMax = Vector2.zero;
            var xB = xGo.GetComponent<Button>(); xB.targetGraphic = xIm; xB.transition = Selectable.Transition.None; xB.interactable = true;
            xB.onClick.AddListener(ClearSearch);
            xGo.transform.SetAsLastSibling();
            // The button starts visible only when the restored query is non-empty.
            xGo.SetActive(!string.IsNullOrEmpty(_query));
            // Null becomes empty, then the value is trimmed and lower-cased, so "  Axe " becomes
            // "axe". Unscaled time keeps the 0.25-second offset in real seconds even while the
            // time scale is zero.
            _searchBox.onValueChanged.AddListener(v => { _query = (v ?? "").Trim().ToLowerInvariant(); _searchAt = Time.unscaledTime + 0.25f; xGo.SetActive(!string.IsNullOrEmpty(_query)); });

            // These three texts start with placeholder "0" values. LayoutSearch hides them on
            // every layout.
            _searchLevelText = MakeText(_searchPanel, EternalLocalization.T("skilltree.level", "LEVEL") + " 0", 13, TextAnchor.MiddleCenter, VikingStyle.Title);
            _searchPointsText = MakeText(_searchPanel, EternalLocalization.T("skilltree.points", "SKILL POINTS") + ": 0", 12, TextAnchor.MiddleLeft, VikingStyle.TextCol);
            _searchPathsText = MakeText(_searchPanel, EternalLocalization.T("skilltree.paths", "PATHS") + ": " + EternalLocalization.T("skilltree.melee", "MELEE").ToUpperInvariant() + "  •  " + EternalLocalization.T("skilltree.archery", "ARCHERY").ToUpperInvariant() + "  •  " + EternalLocalization.T("skilltree.magic", "MAGIC").ToUpperInvariant(), 11, TextAnchor.MiddleLeft, VikingStyle.Dim);
            foreach (var tx in new[] { _searchLevelText, _searchPointsText, _searchPathsText }) tx.raycastTarget = false;

            // The count label is parented to the window rather than the panel, so LayoutSearch
            // places it in window coordinates.
            _searchCount = MakeText(_window, "", 12, TextAnchor.MiddleLeft, VikingStyle.Dim);

            // Rich-text colour tags mark each term. The gate colour comes from
            // TreeDef.PortalColour as an RGB hex string without alpha.
            _povNodeLegend = MakeText(_window, "<color=#F2F0E8>White</color> = available   <color=#929292>Grey</color> = not available   <color=#8fd8ff>Ctrl</color> = node tip   <color=#9fe08a>Shift</color> = Path of Valheiman   <color=#" + ColorUtility.ToHtmlStringRGB(TreeDef.PortalColour) + ">Bifrost Gate</color> = open another archetype (" + 3 + " points)", 11, TextAnchor.MiddleLeft, new Color(0.86f, 0.90f, 0.96f));
            _povNodeLegend.supportRichText = true;
            _povNodeLegend.raycastTarget = false;
        }

        /// <summary>
        /// The 64×64 texture is drawn once and cached in the static _magSprite. Every later call
        /// returns the cached sprite.
        /// </summary>
        private static Sprite MagnifierSprite()
        {
            if (_magSprite != null) return _magSprite;
            const int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = UnityEngine.FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            var c = new Vector2(0.4f, 0.6f);
            var p0 = new Vector2(0.58f, 0.42f);
            var p1 = new Vector2(0.88f, 0.12f);
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Pixel centres are normalised to 0..1; for example, x = 0 maps to 0.5/64 ≈
                    // 0.0078.
                    var p = new Vector2((x + 0.5f) / s, (y + 0.5f) / s);
                    float d = (p - c).magnitude;
                    // The ring is the band between radius 0.2 and 0.31 around (0.4, 0.6). Texture
                    // y runs upward, so the ring sits upper-left.
                    bool ring = d > 0.2f && d < 0.31f;
                    Vector2 ab = p1 - p0;
                    // Projecting onto the segment and clamping t to 0..1 measures distance to its
                    // nearest point, so the handle is a capsule of radius 0.055. Its start p0 lies
                    // about 0.255 from the centre, inside the ring band, so the handle joins the
                    // ring.
                    float t = Mathf.Clamp01(Vector2.Dot(p - p0, ab) / ab.sqrMagnitude);
                    bool handle = (p - (p0 + ab * t)).magnitude < 0.055f;
                    // Every shape pixel is white and every other pixel transparent, so the Image
                    // colour tints the icon.
                    tex.SetPixel(x, y, (ring || handle) ? Color.white : new Color(1, 1, 1, 0));
                }
            }
            tex.Apply();
            _magSprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            return _magSprite;
        }

        /// <summary>
        /// The field is deactivated and emptied without notification. _searchAt and _matches are
        /// then reset directly, and the content is rebuilt with the empty query.
        /// </summary>
        private void ClearSearch()
        {
            if (_searchBox != null) { _searchBox.DeactivateInputField(); _searchBox.SetTextWithoutNotify(string.Empty); _searchBox.text = string.Empty; _searchBox.ForceLabelUpdate(); }
            _query = string.Empty; _searchAt = -1f; _matches = 0;
            RebuildContent();
            if (_searchCount != null) _searchCount.text = string.Empty;
            // The clear button is found by its name, "SearchClear", so renaming it in BuildSearch
            // would stop it from being hidden here.
            if (_searchPanel != null) { var xx = _searchPanel.Find("SearchClear"); if (xx != null) xx.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Width is screen width in canvas units times 0.2731, clamped to 364–586. The scale factor
        /// is floored at 0.1 to avoid dividing by zero. At 1920 px and scale 1 the width is about
        /// 524.4, and the 2700:640 ratio gives a height of about 124.3.
        /// </summary>
        private void LayoutBanner()
        {
            if (_bannerRt == null || _scaler == null) return;
            float w = Mathf.Clamp(Screen.width / Mathf.Max(0.1f, _scaler.scaleFactor) * 0.2731f, 364f, 586f);
            float h = w * 640f / 2700f;
            _bannerRt.anchorMin = _bannerRt.anchorMax = _bannerRt.pivot = new Vector2(0.5f, 1f);
            _bannerRt.anchoredPosition = new Vector2(0f, -5f);
            _bannerRt.sizeDelta = new Vector2(w, h);
            // The banner is re-parented to the end only when needed, so it draws above its
            // siblings.
            if (_bannerRt.GetSiblingIndex() != _bannerRt.parent.childCount - 1) _bannerRt.SetAsLastSibling();
        }

        private void LayoutSearch(float cw, float ch)
        {
            if (_searchPanel == null) return;
            // The clamp never exceeds 520, so Max with 640 always yields 640. bh is then
            // Clamp(67.4, 44, 60) = 60, giving a 640×60 bar placed 32 right and 92 down from the
            // top-left.
            float pw = Mathf.Max(Mathf.Clamp(cw * 0.28f, 350f, 520f), 640f);
            float pad = 32f;
            float top = 92f;
            float bh = Mathf.Clamp(pw / 9.5f, 44f, 60f);
            _searchPanel.anchorMin = _searchPanel.anchorMax = _searchPanel.pivot = new Vector2(0f, 1f);
            _searchPanel.anchoredPosition = new Vector2(pad, -top);
            _searchPanel.sizeDelta = new Vector2(pw, bh);

            if (_searchLevelText != null) _searchLevelText.gameObject.SetActive(false);
            if (_searchPointsText != null) _searchPointsText.gameObject.SetActive(false);
            if (_searchPathsText != null) _searchPathsText.gameObject.SetActive(false);

            if (_searchCount != null)
            {
                var rt = _searchCount.rectTransform;
                rt.pivot = new Vector2(0f, 1f); rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                // The label is vertically centred on the bar. With bh = 60 its y is -92 - 21 =
                // -113. Its 140-wide box is right-aligned and starts InfoPanelH in from the bar's
                // right edge.
                rt.anchoredPosition = new Vector2(pad + pw - InfoPanelH, -top - (bh - 18f) * 0.5f);
                rt.sizeDelta = new Vector2(140f, 18f);
                _searchCount.alignment = TextAnchor.MiddleRight;
                _searchCount.fontSize = 12;
            }

            EnsurePovTreeButton(pad, -30f);

            if (_povNodeLegend != null)
            {
                var rt = _povNodeLegend.rectTransform;
                rt.pivot = new Vector2(0f, 1f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(pad, -30f);
                rt.sizeDelta = new Vector2(pw, 18f);
                _povNodeLegend.fontSize = 11;
                _povNodeLegend.alignment = TextAnchor.MiddleLeft;
                _povNodeLegend.resizeTextForBestFit = true;
                _povNodeLegend.resizeTextMinSize = 9;
                _povNodeLegend.resizeTextMaxSize = 11;
            }

            // The sheet is laid out from the final bar width and height.
            LayoutSheet(pw, bh);
        }

        /// <summary>
        /// Creates a non-raycast, unclipped text with a top-left pivot and anchor and its shadow
        /// disabled, ready for Place to position.
        /// </summary>
        private Text SheetText(Transform parent, int size, TextAnchor anchor, Color col, bool rich = true)
        {
            var t = MakeText(parent, "", size, anchor, col);
            t.supportRichText = rich;
            t.raycastTarget = false;
            var sh = t.GetComponent<Shadow>(); if (sh != null) sh.enabled = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            var rt = t.rectTransform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            return t;
        }

        /// <summary>
        /// y is given as a distance down from the top-left anchor and is negated, because
        /// anchoredPosition y points upward.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }
    }
}
