/*
 * Builds and runs a settings panel that sits inside a given window and opens from a gear button
 * made by MakeGear or from ToggleSkinMap. The panel has a left list of group headers and section
 * buttons that a search box filters, and a right pane for the rows of the chosen section. Select
 * builds each section's rows through MapSettingsUI.Sec the first time it is chosen and caches them
 * in _tabs. All state is static, so there is one panel at a time, and Toggle rebuilds it when it
 * is asked for under a different window or mode. Tick reads the current mouse wheel delta and
 * scrolls the list or pane, so it needs a caller that runs it while the panel is open. PointerOver
 * and Typing tell callers when the pointer or the keyboard is taken by the panel.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrareVia
{
    internal static class TreeSettingsPanel
    {
        /// <summary>
        /// Used for the title, group headers, rules and the text of the selected section button.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.85f, 0.45f, 1f);
        /// <summary>
        /// Width of each rows container; the pane is 28 wider to leave a margin.
        /// </summary>
        private const float RowsW = 324f;

        /// <summary>
        /// _list is the masked viewport on the left and _listContent is the child that moves inside
        /// it when scrolled; _pane is the masked viewport on the right.
        /// </summary>
        private static RectTransform _panel, _pane, _list, _listContent;
        /// <summary>
        /// Indexed by section index, matching MapSettingsUI.SecNames; an entry stays null until
        /// Select first builds that section.
        /// </summary>
        private static RectTransform[] _tabs;
        /// <summary>
        /// Same indexing as _tabs; entries for sections left out in skin-map mode stay null.
        /// </summary>
        private static Text[] _btnTexts;
        /// <summary>
        /// -1 means no section has been selected since the last Build.
        /// </summary>
        private static int _cur = -1;
        private static readonly List<GroupView> _groups = new List<GroupView>();
        /// <summary>
        /// Mode the current panel was built in; Toggle compares it to decide whether to rebuild.
        /// </summary>
        private static bool _skinMap;
        private static Sprite _gearSprite;
        private static InputField _search;

        /// <summary>
        /// In normal mode every group passes; in skin-map mode only groups 1, 2 and 4 are listed.
        /// </summary>
        private static bool InSkinMap(int group)
        {
            return !_skinMap || group == 1 || group == 2 || group == 4;
        }

        /// <summary>
        /// True only while the panel is open and the mouse is inside its rectangle.
        /// </summary>
        internal static bool PointerOver()
        {
            if (!IsOpen) return false;
            Camera eventCamera = null;
            var canvas = _panel.GetComponentInParent<Canvas>();
            // Screen Space Overlay canvases take a null camera for the screen point test, so a
            // camera is only looked up for the other render modes.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) eventCamera = canvas.worldCamera;
            return RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition, eventCamera);
        }

        internal static bool IsOpen => _panel != null && _panel.gameObject.activeInHierarchy;
        /// <summary>
        /// Lets callers tell when keystrokes are going into the search box rather than elsewhere.
        /// </summary>
        internal static bool Typing => IsOpen && _search != null && _search.isActiveAndEnabled
            && _search.gameObject.activeInHierarchy && _search.isFocused;

        private static void SetPanelVisible(bool visible)
        {
            if (_panel == null) return;
            if (!visible)
            {
                // On hide, focus is taken off the search field and the event system selection is
                // cleared, so a hidden field does not keep the keyboard; failures are ignored so
                // the panel still hides.
                try { if (_search != null) _search.DeactivateInputField(); } catch { }
                try
                {
                    if (UnityEngine.EventSystems.EventSystem.current != null)
                        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                }
                catch { }
            }
            _panel.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Adds a 26x26 gear button to the top-right corner of the window, inset from the edge and
        /// 32 further down; clicking it toggles the normal settings panel for that window.
        /// </summary>
        internal static RectTransform MakeGear(RectTransform window, float inset)
        {
            var go = new GameObject("EternalSettingsGear", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(window, false);
            var rt = (RectTransform)go.transform;
            // Top-right pivot and anchors, so the negative position moves the button in from that
            // corner.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-inset, -inset - 32f);
            rt.sizeDelta = new Vector2(26f, 26f);
            var img = go.GetComponent<Image>();
            img.color = new Color(0.035f, 0.12f, 0.24f, 0.96f);
            var outline = go.AddComponent<Outline>(); outline.effectColor = new Color(0.18f, 0.62f, 1f, 0.98f); outline.effectDistance = new Vector2(1.8f, -1.8f);
            var iconGo = new GameObject("Gear", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            var icon = iconGo.GetComponent<Image>();
            icon.sprite = GearSprite();
            icon.color = new Color(0.68f, 0.9f, 1f, 1f);
            // The icon ignores raycasts so clicks land on the button's own image, which is its
            // target graphic.
            icon.raycastTarget = false;
            var irt = icon.rectTransform;
            irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
            irt.offsetMin = new Vector2(3f, 3f); irt.offsetMax = new Vector2(-3f, -3f);
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.45f, 0.82f, 1f, 1f);
            colors.pressedColor = new Color(0.2f, 0.58f, 1f, 1f);
            // A multiplier above 1 brightens the highlight and press tints.
            colors.colorMultiplier = 1.35f;
            colors.fadeDuration = 0.12f;
            btn.colors = colors;
            btn.onClick.AddListener(() => Toggle(window));
            return rt;
        }

        internal static void ToggleSkinMap(RectTransform parent)
        {
            Toggle(parent, true);
        }

        /// <summary>
        /// Rebuilds when there is no panel, the panel belongs to another window, or the mode
        /// differs, and then flips visibility. Because Build leaves the panel inactive, the first
        /// click after a rebuild opens it. Errors are logged as warnings and not rethrown.
        /// </summary>
        private static void Toggle(RectTransform window, bool skinMap = false)
        {
            try
            {
            if (_panel == null || _panel.parent != window || _skinMap != skinMap)
            {
                // Hidden before it is destroyed so the search field and event system let go of
                // focus first.
                if (_panel != null) { SetPanelVisible(false); UnityEngine.Object.Destroy(_panel.gameObject); }
                _panel = null;
                _skinMap = skinMap;
                Build(window);
            }
            // Build leaves _panel null when MapSettingsUI.Inst is not available yet.
            if (_panel == null) return;
            bool show = !_panel.gameObject.activeSelf;
            SetPanelVisible(show);
            if (show)
            {
                _panel.SetAsLastSibling();
                // On first open the normal panel shows section 0, while skin-map mode starts at
                // the first section of group 1, which is one of its listed groups.
                if (_cur < 0) Select(skinMap ? MapSettingsUI.SecGroupStart[1] : 0);
            }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Tree settings: " + e.Message);
            }
        }

        internal static void Hide() { SetPanelVisible(false); }

        /// <summary>
        /// Resets all state, then creates the panel hidden with a title, search box, list and pane.
        /// Width is 2*pad + 176 + 10 + 352, so with pad 20 the panel is 578 wide and 600 high.
        /// </summary>
        private static void Build(RectTransform window)
        {
            // Cached rows and button texts belonged to the destroyed panel, so they are dropped
            // before rebuilding.
            _cur = -1; _search = null;
            _pane = null; _list = null; _listContent = null; _tabs = null; _btnTexts = null;
            _groups.Clear();
            var ui = MapSettingsUI.Inst;
            if (ui == null) { BrareViaPlugin.Log.LogWarning("Tree settings: the settings rows are not ready yet."); return; }
            ui.EnsureFont();
            float pad = MapSettingsUI.PanelClear;
            float listW = 176f;
            float gap = 10f;
            float paneW = RowsW + 28f;
            float w = pad * 2f + listW + gap + paneW;
            float h = 600f;
            // The search box starts at contentTop, below the title and its rule; the list starts
            // 34 lower to clear the 27-high search box.
            float contentTop = pad + 34f;

            var pgo = new GameObject("EternalSettingsPanel", typeof(RectTransform), typeof(Image));
            // Built hidden, so the click that builds the panel is the one that opens it.
            pgo.SetActive(false);
            pgo.transform.SetParent(window, false);
            _panel = (RectTransform)pgo.transform;
            _panel.pivot = _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;
            _panel.sizeDelta = new Vector2(w, h);
            var bg = pgo.GetComponent<Image>();
            bg.raycastTarget = true;
            ui.SkinWindow(bg, _panel);

            // Title and group rail.
            Place(Label(_panel, _skinMap ? "Skin-Map" : "Settings", 20, TextAnchor.MiddleLeft, Gold, true).rectTransform, pad + 4f, -pad, 300f, 28f);
            Bar(_panel, pad, -(pad + 30f), w - pad * 2f, 2f, new Color(Gold.r, Gold.g, Gold.b, 0.55f));
            var lgo = new GameObject("List", typeof(RectTransform), typeof(RectMask2D));
            lgo.transform.SetParent(_panel, false);
            _list = (RectTransform)lgo.transform;
            Place(_list, pad, -contentTop - 34f, listW, h - contentTop - pad - 34f);
            var lc = new GameObject("ListContent", typeof(RectTransform));
            lc.transform.SetParent(_list, false);
            _listContent = (RectTransform)lc.transform;
            // Starting height only; FilterGroups sets the real height once the buttons are laid
            // out.
            Place(_listContent, 0f, 0f, listW, 10f);
            BuildSearch(_panel, pad, contentTop, listW);

            // Group headers and section buttons in the list.
            int secN = MapSettingsUI.SecNames.Length;
            // Sized by the full section count so indices match SecNames even when skin-map mode
            // lists only some groups.
            _btnTexts = new Text[secN]; _tabs = new RectTransform[secN];
            _groups.Clear();
            for (int g = 0; g < MapSettingsUI.SecGroupNames.Length; g++)
            {
                if (!InSkinMap(g)) continue;
                var group = new GroupView { Name = MapSettingsUI.SecGroupNames[g] };
                var groupText = Label(_listContent, group.Name, 15, TextAnchor.MiddleLeft, Gold, true);
                group.Header = groupText.gameObject;
                var ruleGo = new GameObject("GroupRule", typeof(RectTransform), typeof(Image));
                ruleGo.transform.SetParent(_listContent, false);
                var rule = ruleGo.GetComponent<Image>();
                rule.color = new Color(Gold.r, Gold.g, Gold.b, 0.40f);
                rule.raycastTarget = false;
                group.Rule = ruleGo;
                int start = MapSettingsUI.SecGroupStart[g];
                int count = MapSettingsUI.SecGroupCount[g];
                for (int j = 0; j < count; j++)
                {
                    int idx = start + j;
                    // idx is declared inside the loop, so each button's lambda captures its own
                    // section index.
                    var b = ui.SkinButton(_listContent, MapSettingsUI.SecNames[idx], new Vector2(listW - 10f, 26f), () => Select(idx), 40 + idx);
                    _btnTexts[idx] = b.GetComponentInChildren<Text>();
                    if (_btnTexts[idx] != null)
                    {
                        // Caps the size at 13 and lets best fit shrink long section names down to
                        // 9.
                        _btnTexts[idx].fontSize = Mathf.Min(_btnTexts[idx].fontSize, 13);
                        _btnTexts[idx].resizeTextForBestFit = true;
                        _btnTexts[idx].resizeTextMinSize = 9;
                        _btnTexts[idx].resizeTextMaxSize = 13;
                    }
                    group.Buttons.Add(Tuple.Create(idx, b.gameObject));
                }
                _groups.Add(group);
            }
            // Lays out the list; _pane is still null here, so this call does not select anything.
            FilterGroups();

            // Divider and independent rows pane.
            Bar(_panel, pad + listW + gap / 2f - 0.75f, -contentTop, 1.5f, h - contentTop - pad, new Color(Gold.r, Gold.g, Gold.b, 0.35f));
            var pnGo = new GameObject("Pane", typeof(RectTransform), typeof(RectMask2D));
            pnGo.transform.SetParent(_panel, false);
            _pane = (RectTransform)pnGo.transform;
            Place(_pane, pad + listW + gap, -contentTop, paneW, h - contentTop - pad);

            // Close.
            var close = VikingStyle.CloseX(_panel, () => SetPanelVisible(false), pad - 6f);
            // Moved last so the close button draws above the other children.
            if (close != null) close.SetAsLastSibling();
        }

        /// <summary>
        /// Builds an input field with its own text and placeholder children; every change to its
        /// text re-runs FilterGroups.
        /// </summary>
        private static void BuildSearch(RectTransform parent, float x, float top, float width)
        {
            var go = new GameObject("SettingsSearch", typeof(RectTransform), typeof(Image), typeof(InputField));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, x, -top, width, 27f);
            var img = go.GetComponent<Image>();
            img.color = new Color(0.035f, 0.075f, 0.12f, 0.96f);
            var outline = go.AddComponent<Outline>(); outline.effectColor = new Color(0.18f, 0.62f, 1f, 0.85f); outline.effectDistance = new Vector2(1f, -1f);
            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(go.transform, false);
            var text = textGo.GetComponent<Text>(); text.font = VikingStyle.Font(); text.fontSize = 13; text.color = new Color(0.88f, 0.94f, 1f, 1f);
            // Rich text is off, so typed angle brackets show as plain characters.
            text.alignment = TextAnchor.MiddleLeft; text.supportRichText = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
            Place(text.rectTransform, 8f, -2f, width - 16f, 25f);
            var phGo = new GameObject("Placeholder", typeof(RectTransform), typeof(Text));
            phGo.transform.SetParent(go.transform, false);
            var placeholder = phGo.GetComponent<Text>(); placeholder.font = VikingStyle.Font(); placeholder.fontSize = 13; placeholder.color = new Color(0.55f, 0.68f, 0.8f, 0.85f); placeholder.text = EternalLocalization.T("settings.search", "Search settings...");
            placeholder.alignment = TextAnchor.MiddleLeft;
            Place(placeholder.rectTransform, 8f, -2f, width - 16f, 25f);
            _search = go.GetComponent<InputField>();
            _search.textComponent = text;
            _search.placeholder = placeholder;
            _search.targetGraphic = img;
            _search.onValueChanged.AddListener(_ => FilterGroups());
        }

        /// <summary>
        /// Shows or hides every section button for the current query and stacks what is visible
        /// from y = -6. A header takes 22 and its rule 5, and each button 29, so a group with three
        /// buttons ends at y = -6 - 22 - 5 - 87 = -120 and the content height becomes 128.
        /// </summary>
        private static void FilterGroups()
        {
            if (_listContent == null) return;
            // Trimmed, so a query of only spaces counts as empty and shows everything.
            string query = _search != null ? _search.text.Trim() : "";
            float y = -6f; int firstMatch = -1;
            foreach (var group in _groups)
            {
                // A query that matches the group name shows all of that group's buttons.
                bool groupMatch = query.Length == 0 || group.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                var visibleButtons = new List<GameObject>();
                foreach (var item in group.Buttons)
                {
                    // SearchSection is only reached with a non-empty query, because an empty one
                    // makes groupMatch true first.
                    bool match = groupMatch || query.Length == 0 || SearchSection(item.Item1, query);
                    item.Item2.SetActive(match);
                    if (match)
                    {
                        visibleButtons.Add(item.Item2);
                        if (firstMatch < 0) firstMatch = item.Item1;
                    }
                }
                // A group with no matching buttons hides its header and rule and takes no space.
                bool groupVisible = visibleButtons.Count > 0;
                group.Header.SetActive(groupVisible);
                group.Rule.SetActive(groupVisible);
                if (groupVisible)
                {
                    Place(group.Header.GetComponent<RectTransform>(), 4f, y, 158f, 22f); y -= 22f;
                    Place(group.Rule.GetComponent<RectTransform>(), 2f, y, 164f, 1.5f); y -= 5f;
                    foreach (var go in visibleButtons)
                    {
                        Place(go.GetComponent<RectTransform>(), 2f, y, 166f, 26f);
                        y -= 29f;
                    }
                }
            }
            // Height grows with the stacked items, and the scroll returns to the top because the
            // old offset may be past the new end.
            _listContent.sizeDelta = new Vector2(_listContent.sizeDelta.x, -y + 8f); _listContent.anchoredPosition = Vector2.zero;
            // If the selected section no longer matches, the first visible match is selected; with
            // no match the selection stays.
            if (_pane != null && query.Length > 0 && _cur >= 0 && _cur < MapSettingsUI.SecNames.Length && !SearchSection(_cur, query) && firstMatch >= 0) Select(firstMatch);
            // Selects section 0 when nothing is selected, the pane exists and the query is empty.
            if (_pane != null && query.Length == 0 && _cur < 0) Select(0);
        }

        /// <summary>
        /// Case-insensitive substring test against the section name, then against a fixed alias
        /// string for a few indices. Other indices get an empty alias string, which a non-empty
        /// query never matches.
        /// </summary>
        private static bool SearchSection(int index, string query)
        {
            if (index < 0 || index >= MapSettingsUI.SecNames.Length) return false;
            if (MapSettingsUI.SecNames[index].IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string aliases = index == 11 ? "progression biome current next two-biome creature drops chest loot pov path of valheiman category weapons armor materials trophies keys"
                : index == 12 ? "window settings inventory skin torn edges button skin tab buttons colour color"
                : index == 13 ? "slot borders slot border frame opacity"
                : index == 14 ? "window opacity transparency alpha"
                : index == 15 ? "bepinex log console log window"
                : index == 16 ? "chest contents peek preview contents tooltip"
                : index == 17 ? "pouch thunderstone currency"
                : index == 32 ? "totem protection assault guardian" : "";
            return aliases.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ignores indices outside _tabs and does nothing when the panel has not been built.
        /// </summary>
        private static void Select(int i)
        {
            if (_panel == null || _tabs == null || i < 0 || i >= _tabs.Length) return;
            var ui = MapSettingsUI.Inst;
            if (_tabs[i] == null)
            {
                var go = new GameObject("Rows" + i, typeof(RectTransform));
                go.transform.SetParent(_pane, false);
                var r = (RectTransform)go.transform;
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.anchoredPosition = new Vector2(4f, 0f);
                float y = -6f;
                // Sec adds the rows under the container and returns the y below the last one; if
                // it throws, the warning is logged and whatever rows were added are kept.
                if (ui != null) { ui.EnsureFont(); try { y = ui.Sec(i, go.transform, y); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("Tree settings section " + i + ": " + e.Message); } }
                // Height from the returned y, so a return of -400 gives a container 412 high.
                r.sizeDelta = new Vector2(RowsW, -y + 12f);
                _tabs[i] = r;
            }
            for (int j = 0; j < _tabs.Length; j++)
            {
                if (_tabs[j] != null) _tabs[j].gameObject.SetActive(j == i);
                // Only the selected section stays active and its button text turns gold; the
                // others go back to the plain text colour.
                if (_btnTexts[j] != null) _btnTexts[j].color = (j == i) ? Gold : new Color(0.97f, 0.93f, 0.82f, 1f);
            }
            // Each selection starts the section scrolled to its top.
            _tabs[i].anchoredPosition = new Vector2(4f, 0f);
            _cur = i;
        }

        // Scrolls the list (left side) or the row pane (right side) on mouse wheel.
        internal static void Tick()
        {
            // Does nothing until a section has been selected and built.
            if (_pane == null || _list == null || _cur < 0 || _tabs == null || _tabs[_cur] == null) return;
            float d = Input.mouseScrollDelta.y;
            if (Mathf.Abs(d) < 0.01f) return;
            Camera eventCamera = null;
            var canvas = _panel.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) eventCamera = canvas.worldCamera;
            RectTransform target = null, viewport = null;
            // The list is tested first, so the wheel scrolls whichever side holds the pointer;
            // outside both it does nothing.
            if (RectTransformUtility.RectangleContainsScreenPoint(_list, Input.mousePosition, eventCamera))
            {
                target = _listContent; viewport = _list;
            }
            else if (RectTransformUtility.RectangleContainsScreenPoint(_pane, Input.mousePosition, eventCamera))
            {
                target = _tabs[_cur]; viewport = _pane;
            }
            if (target == null) return;
            // Scroll range is content height minus viewport height, and never below zero. Content
            // 900 high in a 500 viewport gives 0 to 400; content shorter than the viewport cannot
            // scroll.
            float maxY = Mathf.Max(0f, target.sizeDelta.y - viewport.rect.height);
            var pos = target.anchoredPosition;
            // Each wheel step moves 144 units, and a positive delta lowers y, which moves the
            // content back toward its top.
            pos.y = Mathf.Clamp(pos.y - d * 144f, 0f, maxY);
            target.anchoredPosition = pos;
        }

        // ---------- UI ----------

        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// A flat coloured rectangle used for rules and dividers; it ignores raycasts so it never
        /// blocks clicks.
        /// </summary>
        private static void Bar(Transform parent, float x, float y, float w, float h, Color c)
        {
            var go = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            Place(img.rectTransform, x, y, w, h);
        }

        /// <summary>
        /// Overflow on both axes so text is never clipped by the label's rect; raycasts are off so
        /// labels do not block clicks.
        /// </summary>
        private static Text Label(Transform parent, string s, int size, TextAnchor a, Color c, bool bold)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = a;
            t.color = c;
            t.text = s;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Draws the gear once into a 64x64 texture and caches the sprite. Pixels map to -1..1
        /// around the centre; a pixel is opaque between radius 0.30 and 0.70, and out to 0.95 where
        /// cos(8θ) is positive, which gives eight teeth.
        /// </summary>
        private static Sprite GearSprite()
        {
            if (_gearSprite != null) return _gearSprite;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false); tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float rr = Mathf.Sqrt(dx * dx + dy * dy);
                    float th = Mathf.Atan2(dy, dx);
                    float wave = Mathf.Cos(th * 8f);
                    float outer = 0.70f + (wave > 0f ? 0.25f : 0f);
                    bool inside = rr < outer && rr > 0.30f;
                    tex.SetPixel(x, y, inside ? Color.white : new Color(1, 1, 1, 0f));
                }
            tex.Apply();
            _gearSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            return _gearSprite;
        }

        /// <summary>
        /// One group in the list: its name for search, its header and rule objects, and each button
        /// paired with its section index.
        /// </summary>
        private sealed class GroupView
        {
            internal string Name;
            internal GameObject Header, Rule;
            internal List<Tuple<int, GameObject>> Buttons = new List<Tuple<int, GameObject>>();
        }
    }
}
