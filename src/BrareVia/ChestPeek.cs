/*
 * Adds a summary of a container's inventory to its hover text, and draws a separate icon grid
 * above that text. Apply binds the settings and puts two postfixes on Container.GetHoverText.
 * First records the text vanilla built for the hovered container in this frame. Last splices a
 * text block into the final result and records Hovered and HoveredFrame for the icons. Get caches
 * one Contents per container for a quarter second, so the text block and ChestIcons share the same
 * object and rebuild their output only when that reference changes. Gather returns null when
 * CanSee refuses, so neither output shows anything then.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // The hover text that says which container you are looking at (for example "Large chest") can also list
    // what is inside it, so you do not have to open every chest to remember where the steel is. The list is
    // added underneath the vanilla text, only for containers, and only the container you are actually
    // hovering.
    //
    // Only a player who may open the container sees inside it: its own access rule, and no one but the owner
    // inside someone else's private area. For everyone else nothing is added.
    internal static class ChestPeek
    {
        // Azumatt's AzuCraftyBoxes also postfixes Container.GetHoverText; ours go around it.
        private const string OtherCraftGuid = "Azumatt.AzuCraftyBoxes";

        /// <summary>
        /// Every static entry below stays null until Apply has bound it, and Last and
        /// ChestIcons.Refresh read them directly. Last sets Enabled to false after any exception,
        /// which turns off both the text and the icons.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowEmpty;
        /// <summary>
        /// Icons makes Last return right after recording the hover, so no text is added. Text makes
        /// Refresh hide the icon panel. Both lets each path run.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<ShowMode> Mode;
        internal static BepInEx.Configuration.ConfigEntry<int> MaxLines;
        internal static BepInEx.Configuration.ConfigEntry<int> PerLine;
        internal static BepInEx.Configuration.ConfigEntry<int> TextSize;
        internal static BepInEx.Configuration.ConfigEntry<int> IconColumns;
        internal static BepInEx.Configuration.ConfigEntry<int> IconRows;
        internal static BepInEx.Configuration.ConfigEntry<int> IconSize;
        /// <summary>
        /// KeyCode.None means no key is needed; any other key must be held in the frame the hover
        /// text is built.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> HoldKey;
        /// <summary>
        /// Both colour strings are inserted as they are into rich-text color tags.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> HeaderColor;
        internal static BepInEx.Configuration.ConfigEntry<string> CountColor;

        /// <summary>
        /// The explicit numbers are the values the config file stores for each mode.
        /// </summary>
        internal enum ShowMode
        {
            Icons = 0,
            Text = 1,
            Both = 2
        }

        /// <summary>
        /// Apply must run before any hover, because Last and Refresh dereference the entries it
        /// binds. If the method lookup fails, the settings still exist but no patch is installed,
        /// so Hovered stays null and the icons never appear.
        /// </summary>
        public static void Apply(Harmony h)
        {
            ConfigFile cf = BrareViaPlugin.Instance.Config;
            Enabled = cf.Bind("ChestPeek", "Enabled", true, EternalLocalization.ConfigText("Show what is inside a chest when you look at it."));
            Mode = cf.Bind("ChestPeek", "Mode", ShowMode.Icons, EternalLocalization.ConfigText("Icons: item pictures above the hover text. Text: a list inside the hover text. Both."));
            HoldKey = cf.Bind("ChestPeek", "HoldKey", KeyCode.None, EternalLocalization.ConfigText("Only show the contents while this key is held. None: always show."));
            ShowEmpty = cf.Bind("ChestPeek", "ShowEmpty", true, EternalLocalization.ConfigText("Show 'Empty' for an empty chest."));
            IconColumns = cf.Bind("ChestPeek", "IconColumns", 8, EternalLocalization.ConfigText("Icons per row."));
            IconRows = cf.Bind("ChestPeek", "IconRows", 3, EternalLocalization.ConfigText("Most rows of icons; the rest are summed up as '+N'."));
            IconSize = cf.Bind("ChestPeek", "IconSize", 40, EternalLocalization.ConfigText("Icon cell size in pixels at 1080p (scales with screen height)."));
            MaxLines = cf.Bind("ChestPeek", "MaxLines", 8, EternalLocalization.ConfigText("Text mode: most lines of items; the rest are summed up as '+N more'."));
            PerLine = cf.Bind("ChestPeek", "ItemsPerLine", 2, EternalLocalization.ConfigText("Text mode: items side by side on one line (1-4)."));
            TextSize = cf.Bind("ChestPeek", "TextSizePercent", 85, EternalLocalization.ConfigText("Text mode: size of the list compared with the rest of the hover text."));
            HeaderColor = cf.Bind("ChestPeek", "HeaderColor", "#c8b48c", EternalLocalization.ConfigText("Colour of the 'Contents' title (HTML colour)."));
            CountColor = cf.Bind("ChestPeek", "CountColor", "#ffd966", EternalLocalization.ConfigText("Colour of the item amounts in text mode (HTML colour)."));

            var miGet = AccessTools.Method(typeof(Container), nameof(Container.GetHoverText));
            if (miGet == null) {
                BrareViaPlugin.Log.LogWarning("ChestPeek: Container.GetHoverText not found, chest contents are off.");
                return;
            }

            // The two postfixes bracket the other mod's postfix. First runs early and ordered
            // before it, so it sees vanilla's text. Last runs late and ordered after it, so it
            // sees the finished text.
            h.SafePatch(miGet,
                postfix: new HarmonyMethod(typeof(ChestPeek), nameof(First)) { priority = Priority.First, before = new[] { OtherCraftGuid } });
            h.SafePatch(miGet,
                postfix: new HarmonyMethod(typeof(ChestPeek), nameof(Last)) { priority = Priority.Last, after = new[] { OtherCraftGuid } });
        }

        #region Contents

        /// <summary>
        /// One row per item name and quality. Item is the first stack found for that group, and it
        /// supplies the icon and the quality shown.
        /// </summary>
        internal sealed class Entry
        {
            public string Name;
            public int Count;
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// Used is the number of stacks the inventory reports and Slots is its width times its
        /// height, for example 8x4 gives 32.
        /// </summary>
        internal sealed class Contents
        {
            public List<Entry> Items = new List<Entry>();
            public int Used;
            public int Slots;
        }

        // Read at most four times a second for the same container; the text block and the icons share it.
        internal static Contents Get(Container c)
        {
            // Containers are compared by identity. Moving to another container reads again at
            // once, and a null result is cached the same way as a real one.
            if (c == _cacheFor && Time.unscaledTime < _cacheUntil) {
                return _cache;
            }
            // The cache lasts 0.25 s of unscaled time. For example, a read at 10.0 serves every
            // frame until 10.25; a read at 10.3 makes a new Contents object even if nothing
            // changed, which makes the text block and the icon grid rebuild.
            _cacheFor = c;
            _cacheUntil = Time.unscaledTime + 0.25f;
            _cache = Gather(c);
            return _cache;
        }

        // Who is allowed to see inside: the container's own access check for the local player, and the
        // private area rule at the container's position. When the lookup itself fails, the contents are shown.
        private static bool CanSee(Container c)
        {
            try {
                // With no profile, the container's own check is skipped and only the private area
                // rule applies.
                var player = Game.instance?.GetPlayerProfile();
                if (player != null && !CraftFromChests.ChestAccess(c, player.GetPlayerID())) {
                    return false;
                }
                // The private area rule is checked at the container's exact position.
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) {
                    return false;
                }
            } catch {
                // Lookup failed - fall back to the old behaviour (always show) rather than hide on an error.
            }
            // Also reached after an exception in either check, so a failing lookup shows the
            // contents.
            return true;
        }

        private static Container _cacheFor;
        private static Contents _cache;
        private static float _cacheUntil;
        /// <summary>
        /// Compared by reference with Get's result, so the text is rebuilt once per read and not
        /// every frame.
        /// </summary>
        private static Contents _blockFor;          // the contents the cached text block was built from
        private static string _block;               // its Contents rendered as text (the same every frame while the cache holds)

        /// <summary>
        /// Returns null for no access, no inventory, or an empty container while ShowEmpty is off;
        /// all three mean nothing is shown.
        /// </summary>
        private static Contents Gather(Container c)
        {
            if (c == null || !CanSee(c)) {
                return null;                         // no access: nothing is listed
            }
            var inv = c.GetInventory();
            if (inv == null) {
                return null;
            }
            var all = inv.GetAllItems();
            var data = new Contents { Used = all.Count, Slots = inv.GetWidth() * inv.GetHeight() };
            var byKey = new Dictionary<string, Entry>();
            foreach (var item in all) {
                if (item?.m_shared == null) {
                    continue;
                }
                // Stacks are grouped by the item's name token and quality. Two stacks of 50 of the
                // same item merge into one entry with 100, while quality 2 and quality 3 of one
                // item stay as separate entries.
                string key = item.m_shared.m_name + "|" + item.m_quality;
                if (!byKey.TryGetValue(key, out var e)) {
                    e = byKey[key] = new Entry { Name = Name(item), Item = item };
                }
                // A stack value below 1 still counts as one item.
                e.Count += Math.Max(1, item.m_stack);
            }
            data.Items.AddRange(byKey.Values);
            // most of the same first, name as the tie-break so the order does not shimmer while looking
            data.Items.Sort((a, b) => b.Count != a.Count ? b.Count.CompareTo(a.Count) : string.CompareOrdinal(a.Name, b.Name));
            // Checked after grouping, so an inventory whose slots hold only null items also counts
            // as empty.
            if (data.Items.Count == 0 && !ShowEmpty.Value) {
                return null;
            }
            return data;
        }

        private static string Name(ItemDrop.ItemData item)
        {
            // The name token is localized. " Q" and the level are appended only for items that
            // have more than one quality level and sit above level 1.
            string n = Localization.instance.Localize(item.m_shared.m_name);
            if (item.m_shared.m_maxQuality > 1 && item.m_quality > 1) {
                n += " Q" + item.m_quality;
            }
            return n;
        }

        /// <summary>
        /// The block starts with a newline and is wrapped in one size tag, so it always begins on
        /// its own line under the text before it.
        /// </summary>
        private static string TextBlock(Contents c)
        {
            if (c == null) {
                return null;
            }
            var sb = new StringBuilder();
            // The size percent is held between 40 and 150.
            sb.Append('\n').Append($"<size={Mathf.Clamp(TextSize.Value, 40, 150)}%>")
              .Append("<color=").Append(HeaderColor.Value).Append($">Contents ({c.Used}/{c.Slots})</color>");
            if (c.Items.Count == 0) {
                return sb.Append("\n<color=#999999>Empty</color></size>").ToString();
            }
            var items = c.Items;
            // Items per line are held between 1 and 4.
            int per = Mathf.Clamp(PerLine.Value, 1, 4);
            // at least one line of items
            int lines = Mathf.Max(1, MaxLines.Value);
            // Example: 2 per line and 8 lines give 16 places. With 20 items, 15 are listed and the
            // sixteenth place reads "+5 more". With exactly 16 items, all 16 are listed.
            int show = Math.Min(items.Count, per * lines);
            // when not all fit, the last place is taken by the "+N more" summary
            if (show < items.Count && show > 0) {
                show -= 1;
            }
            for (int i = 0; i < show; i++) {
                // A newline starts every group of per items, and four spaces separate items on the
                // same line.
                sb.Append(i % per == 0 ? "\n" : "    ");
                sb.Append(items[i].Name).Append(" <color=").Append(CountColor.Value).Append('>').Append(items[i].Count).Append("</color>");
            }
            if (show < items.Count) {
                // The summary continues the current line or starts a new one by the same rule as
                // the items. In the 15-of-20 case, index 15 is odd, so it shares the last line.
                sb.Append(show % per == 0 ? "\n" : "    ");
                sb.Append("<color=#999999>+").Append(items.Count - show).Append(" more</color>");
            }
            return sb.Append("</size>").ToString();
        }

        #endregion

        #region Patches

        // First postfix: which container is being hovered, and vanilla's finished text
        private static void First(Container __instance, string __result)
        {
            // Kept only for the frame it was recorded in. Last uses it only when the container and
            // the frame match.
            _vanillaFor = __instance;
            _vanillaText = __result;
            _vanillaFrame = Time.frameCount;
        }

        // Last postfix: the text block. Other mods may have appended their own lines by now, so the block
        // goes in right behind vanilla's own text when that text is still at the start.
        private static void Last(Container __instance, ref string __result)
        {
            try {
                // A null result gets nothing added.
                if (!Enabled.Value || __result == null) {
                    return;
                }
                if (HoldKey.Value != KeyCode.None && !Input.GetKey(HoldKey.Value)) {
                    return;
                }
                // While the inventory screen is open, Hovered is not refreshed. HoveredFrame then
                // goes stale and Refresh hides the icons.
                if (InventoryGui.IsVisible()) {
                    return;
                }
                // Recorded before the mode check so the icon panel learns about the hover in Icons
                // mode too. A released hold key or an open inventory stops these updates, and the
                // icons disappear within a frame.
                Hovered = __instance;
                HoveredFrame = Time.frameCount;
                if (Mode.Value == ShowMode.Icons) {
                    return;
                }
                // In Icons mode this read is skipped and ChestIcons makes it instead; the cache
                // keeps the two from reading twice.
                var now = Get(__instance);
                if (now != _blockFor) {
                    // this runs every hover frame - build the text once per read of the contents
                    _blockFor = now;
                    _block = TextBlock(now);
                }
                string block = _block;
                if (string.IsNullOrEmpty(block)) {
                    return;
                }
                // The splice is used only when vanilla's recorded text for this container and
                // frame is still the prefix of the result. Otherwise a mod has rewritten the text
                // and the block goes at the end.
                if (_vanillaFor == __instance && _vanillaFrame == Time.frameCount && !string.IsNullOrEmpty(_vanillaText)
                    && __result.StartsWith(_vanillaText, StringComparison.Ordinal)) {
                    // ours right after vanilla's text, before what other mods added
                    var tail = __result.Substring(_vanillaText.Length);
                    // Example: vanilla "Chest\n[E] Open" plus another mod's "\nX" gives tail
                    // "\nX", and the result is vanilla, then the block, then "\nX". A tail that
                    // does not start with a newline gets one, so it still starts on its own line
                    // after the block.
                    __result = _vanillaText.TrimEnd('\n') + block + (tail.Length > 0 && tail[0] != '\n' ? "\n" : "") + tail;
                } else {
                    // Trailing newlines are removed because the block brings its own leading
                    // newline.
                    __result = __result.TrimEnd('\n') + block;
                }
            } catch (Exception e) {
                BrareViaPlugin.Log.LogWarning("ChestPeek: " + e.Message);
                // Turning the setting off stops both the text and the icons until it is turned
                // back on.
                Enabled.Value = false;
            }
        }

        // the frame in which Hovered was last hovered, for the icons panel
        internal static int HoveredFrame = -1;

        #endregion

        // the hovered container and the hover text vanilla built for it this frame
        private static Container _vanillaFor;
        private static string _vanillaText;
        /// <summary>
        /// -1 keeps the prefix splice from matching before First has ever run.
        /// </summary>
        private static int _vanillaFrame = -1;
        internal static Container Hovered;
    }

    // Item pictures above the hover text of a container. The hover panel is one text, so this is a small
    // panel of its own: a title and a grid of item sprites, placed at the top left of the hover text.
    internal sealed class ChestIcons : MonoBehaviour
    {
        private Canvas _canvas;
        private RectTransform _panel;
        private Text _title;

        /// <summary>
        /// A pool that only grows; cells beyond what the current contents need are deactivated, not
        /// destroyed.
        /// </summary>
        private readonly List<Cell> _cells = new List<Cell>();
        private ChestPeek.Contents _shown;          // the contents the cells currently show
        /// <summary>
        /// The settings the grid was laid out with; a change in any of them forces a new layout for
        /// the same contents.
        /// </summary>
        private int _shownCols, _shownRows, _shownSize;

        private sealed class Cell
        {
            public GameObject Go;
            public Image Icon;
            public Text Count;          // corner: stack size (and quality)
            public Text More;           // centre: '+N' for the catch-all, or the item name over a missing icon
        }

        /// <summary>
        /// Looked up once in Start; null keeps the panel hidden for the rest of the session.
        /// </summary>
        private static System.Reflection.FieldInfo _hoverName;

        private void Start()
        {
            _hoverName = AccessTools.Field(typeof(Hud), "m_hoverName");
            if (_hoverName == null) {
                BrareViaPlugin.Log.LogWarning("ChestPeek: Hud.m_hoverName not found, chest icons are off.");
            }
        }

        private void LateUpdate()
        {
            Optimizer.Run("ChestPeek LateUpdate", LateUpdateInner);
        }

        private void LateUpdateInner()
        {
            // An error hides the panel and disables this component, which stops its LateUpdate.
            // The text mode is not affected.
            try {
                Refresh();
            } catch (Exception e) {
                BrareViaPlugin.Log.LogWarning("ChestPeek icons: " + e.Message);
                Hide();
                enabled = false;
            }
        }

        private void Refresh()
        {
            var hovered = ChestPeek.Hovered;
            // The hover may come from this frame or the previous one; anything older means no
            // container is being hovered now. The reflected field value must be a Component for
            // the panel to be placed.
            var hover = ChestPeek.Enabled.Value && ChestPeek.Mode.Value != ChestPeek.ShowMode.Text
                        && _hoverName != null && hovered != null && Time.frameCount - ChestPeek.HoveredFrame <= 1
                        && Hud.instance != null && !InventoryGui.IsVisible()
                ? _hoverName.GetValue(Hud.instance) as Component : null;
            // An inactive hover text object means vanilla is not showing a hover, so the panel
            // hides as well.
            if (hover == null || !hover.gameObject.activeInHierarchy) {
                Hide();
                return;
            }
            // The same cached object the text mode uses; null here covers no access and the
            // empty-with-ShowEmpty-off case.
            var data = ChestPeek.Get(hovered);
            if (data == null) {
                Hide();
                return;
            }
            if (_canvas == null) {
                Build();
            }
            // Example at 1440 lines: scale 1.333, so IconSize 40 becomes 53 px. The setting is
            // first held between 20 and 96.
            float scale = Screen.height / 1080f;
            int size = Mathf.RoundToInt(Mathf.Clamp(ChestPeek.IconSize.Value, 20, 96) * scale);
            int cols = Mathf.Clamp(ChestPeek.IconColumns.Value, 1, 16);
            int rows = Mathf.Clamp(ChestPeek.IconRows.Value, 1, 8);
            // The grid is rebuilt only for a new Contents object or changed settings. Otherwise
            // only the position is updated.
            if (data != _shown || cols != _shownCols || rows != _shownRows || size != _shownSize) {
                Fill(data, cols, rows, size, scale);
            }
            var pos = TopLeft(hover);
            float pad = 6f * scale;
            // The panel's bottom sits pad pixels above the text's top, but never so high that its
            // top leaves the screen. Example: screen 1080, panel 200 tall, text top at 950 gives
            // min(956, 880) = 880, which overlaps the text.
            float bottom = Mathf.Min(pos.y + pad, Screen.height - _panel.sizeDelta.y);
            // The left edge is kept between 0 and the last position where the whole panel still
            // fits on the screen.
            float left = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, Screen.width - _panel.sizeDelta.x));
            _panel.anchoredPosition = new Vector2(left, bottom);
            _canvas.enabled = true;
        }

        // Top left of the hover text in screen pixels: from the text's own bounds when the component has a
        // usable textBounds property, otherwise from the corners of its rect.
        private static Component _canvasFor;
        /// <summary>
        /// Cached per hover component, so the parent search runs only when the component changes.
        /// </summary>
        private static Canvas _hoverCanvas;

        private static Vector2 TopLeft(Component hover)
        {
            var rect = (RectTransform)hover.transform;
            if (hover != _canvasFor) {
                _canvasFor = hover;
                _hoverCanvas = hover.GetComponentInParent<Canvas>();
            }
            var canvas = _hoverCanvas;
            // A screen-space overlay canvas needs a null camera for WorldToScreenPoint; other
            // render modes use the canvas's camera.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector3 screenPoint;
            try {
                // The property is looked up on the first hover component's type. If that type has
                // none, it stays null, GetValue throws, and the corner fallback is used on every
                // call.
                if (_textBounds == null) {
                    _textBounds = hover.GetType().GetProperty("textBounds");
                }
                var b = (Bounds)_textBounds.GetValue(hover, null);
                // Zero-sized bounds, such as empty text, count as a failure and fall back to the
                // rect.
                if (b.size.x <= 0f || b.size.y <= 0f) {
                    throw new Exception("empty");
                }
                // The bounds' minimum x and maximum y give the top-left corner in the text's local
                // space.
                screenPoint = rect.TransformPoint(new Vector3(b.min.x, b.max.y, 0f));
            } catch {
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1
                // is the top-left.
                screenPoint = corners[1];
            }
            return RectTransformUtility.WorldToScreenPoint(cam, screenPoint);
        }

        private static System.Reflection.PropertyInfo _textBounds;

        private void Hide()
        {
            if (_canvas != null && _canvas.enabled) {
                _canvas.enabled = false;
            }
            // Clearing _shown makes the next show lay the grid out again, even for the same
            // Contents object.
            _shown = null;
        }

        private void Build()
        {
            // Built lazily on the first show and kept across scene loads. The high sorting order
            // draws it above overlay canvases with a lower order.
            var go = new GameObject("EternalChestIcons");
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 20000;
            var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(go.transform, false);
            _panel = (RectTransform)panelGo.transform;
            // Anchors and pivot at the bottom left, on a canvas with no scaler, make
            // anchoredPosition the panel's bottom-left corner in screen pixels, as Refresh
            // computes it.
            _panel.anchorMin = _panel.anchorMax = Vector2.zero;
            _panel.pivot = Vector2.zero;
            var image = panelGo.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.55f);
            image.raycastTarget = false;
            // The title's font size is only a starting value; Fill sets the scaled size.
            _title = MakeText(_panel, "Title", 14, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Text is neither wrapped nor clipped, and a dark outline keeps it readable over any
        /// background.
        /// </summary>
        private static Text MakeText(Transform parent, string name, int size, TextAnchor anchor)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = anchor;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = Color.white;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        /// <summary>
        /// Cells are anchored at the panel's top left. The icon is inset 3 px on each side, the
        /// count sits in the lower right corner, and the centre text fills the cell.
        /// </summary>
        private Cell MakeCell()
        {
            var go = new GameObject("Cell", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_panel, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            var image = go.GetComponent<Image>();
            image.color = new Color(1f, 1f, 1f, 0.08f);
            image.raycastTarget = false;
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            var icon = (RectTransform)iconGo.transform;
            icon.anchorMin = Vector2.zero; icon.anchorMax = Vector2.one;
            icon.offsetMin = new Vector2(3f, 3f);
            icon.offsetMax = new Vector2(-3f, -3f);
            var img = iconGo.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            var count = MakeText(go.transform, "Count", 12, TextAnchor.LowerRight);
            var countRect = count.rectTransform;
            countRect.anchorMin = Vector2.zero; countRect.anchorMax = Vector2.one;
            countRect.offsetMin = new Vector2(2f, 1f);
            countRect.offsetMax = new Vector2(-3f, -2f);
            var more = MakeText(go.transform, "More", 14, TextAnchor.MiddleCenter);
            var moreRect = more.rectTransform;
            moreRect.anchorMin = Vector2.zero; moreRect.anchorMax = Vector2.one;
            moreRect.offsetMin = moreRect.offsetMax = Vector2.zero;
            return new Cell { Go = go, Icon = img, Count = count, More = more };
        }

        /// <summary>
        /// Example: 8 columns and 3 rows give 24 places. With 30 entries, 23 icons are shown and
        /// the last cell reads "+7". At scale 1 and size 40, the width is max(8*40 + 7*2, 150) + 8
        /// = 342 and the height is 20 + 3*40 + 2*2 + 8 = 152.
        /// </summary>
        private void Fill(ChestPeek.Contents data, int cols, int rowsMax, int size, float scale)
        {
            _shown = data;
            _shownCols = cols;
            _shownRows = rowsMax;
            _shownSize = size;
            int pad = Mathf.RoundToInt(4f * scale);
            int gap = Mathf.RoundToInt(2f * scale);
            int titleH = Mathf.RoundToInt(20f * scale);
            _title.fontSize = Mathf.RoundToInt(14f * scale);
            _title.text = $"<color={ChestPeek.HeaderColor.Value}>Contents</color> <color=#bbbbbb>{data.Used}/{data.Slots}</color>"
                          + (data.Items.Count == 0 ? "   <color=#999999>Empty</color>" : "");
            int total = data.Items.Count;
            int most = cols * rowsMax;
            bool overflow = total > most;
            int shown = overflow ? most - 1 : total;            // last cell is the '+N' one
            int cells = overflow ? most : total;
            // With fewer cells than columns the row shrinks to the cell count, but it never drops
            // below 150 px wide. An empty container gives 0 rows and a panel with only its title.
            int perRow = Mathf.Max(1, Mathf.Min(cols, cells));
            int rowCount = cells == 0 ? 0 : (cells + cols - 1) / cols;
            float gridW = Mathf.Max(perRow * size + (perRow - 1) * gap, 150f * scale);
            float width = gridW + pad * 2;
            float height = titleH + rowCount * size + Mathf.Max(0, rowCount - 1) * gap + pad * 2;
            _panel.sizeDelta = new Vector2(width, height);
            var trt = _title.rectTransform;
            trt.anchorMin = new Vector2(0f, 1f);
            trt.anchorMax = new Vector2(1f, 1f);
            trt.pivot = new Vector2(0f, 1f);
            trt.offsetMin = new Vector2(pad + 2f, -pad - titleH);
            trt.offsetMax = new Vector2(-pad, -pad);

            // Cells are created only when more are needed than have ever existed.
            while (_cells.Count < cells) {
                _cells.Add(MakeCell());
            }
            int cSize = Mathf.RoundToInt(12f * scale);
            for (int i = 0; i < _cells.Count; i++) {
                var cell = _cells[i];
                if (i >= cells) {
                    cell.Go.SetActive(false);
                    continue;
                }
                cell.Go.SetActive(true);
                var rect = (RectTransform)cell.Go.transform;
                rect.sizeDelta = new Vector2(size, size);
                // Example at scale 1, size 40 and 8 per row: cell 9 is column 1, row 1, at x = 4 +
                // 42 = 46 and y = -(4 + 20 + 42) = -66.
                rect.anchoredPosition = new Vector2(pad + (i % perRow) * (size + gap), -(pad + titleH + (i / perRow) * (size + gap)));
                cell.Count.fontSize = cSize;
                cell.More.fontSize = Mathf.RoundToInt(14f * scale);
                if (i < shown) {
                    var entry = data.Items[i];
                    Sprite sprite = null;
                    try {
                        // An item whose icon lookup throws shows its name in the centre of the
                        // cell.
                        sprite = entry.Item.GetIcon();
                    } catch {
                        // item without an icon - show the name instead
                    }
                    cell.Icon.sprite = sprite;
                    cell.Icon.enabled = sprite != null;
                    string q = entry.Item.m_shared.m_maxQuality > 1 && entry.Item.m_quality > 1 ? $"<color=#ffb74d>Q{entry.Item.m_quality}</color> " : "";
                    // The amount appears when more than one is held or the item can stack; a
                    // single unstackable item shows only its quality, if any.
                    cell.Count.text = q + (entry.Count > 1 || entry.Item.m_shared.m_maxStackSize > 1 ? Short(entry.Count) : "");
                    cell.More.text = sprite == null ? entry.Name : "";
                } else {
                    cell.Icon.enabled = false;
                    cell.Count.text = "";
                    // The catch-all cell counts the entries left out, for example 30 - 23 = 7.
                    cell.More.text = "+" + (total - shown);
                }
            }
        }

        /// <summary>
        /// Amounts from 10000 up are cut to whole thousands: 12345 gives "12k", while 9999 stays
        /// "9999".
        /// </summary>
        private static string Short(int n) => n >= 10000 ? (n / 1000) + "k" : n.ToString();
    }
}
