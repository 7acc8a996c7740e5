/*
 * Builds a Unity uGUI popup that lists every ObjectDB item accepted by
 * AngelicItems.SupportsIntrinsicStone, narrowed by a search box, and passes the chosen prefab name
 * to AngelicTestCommands.SpawnAngelicPublic. The static openers reach the component through the
 * instance saved in Awake, and do nothing until one has awoken. Show records the mode, builds the
 * canvas once, then forces Rebuild. Rebuild destroys and recreates all row objects each time the
 * filter text changes or a row is clicked. The selection lives in _selected. It is cleared by
 * Close or when the filter hides it, and DoSpawn needs it plus a local player before spawning and
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// Full-screen popup listing items that support an intrinsic stone.
    /// Pick one by search and spawn it into the inventory or drop it at your feet.
    /// </summary>
    internal sealed class AngelicSpawnUI : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recently awoken component, so a second AngelicSpawnUI replaces the first.
        /// IsOpen, OpenForSpawn and OpenForDrop all read it.
        /// </summary>
        private static AngelicSpawnUI _instance;

        /// <summary>
        /// Visibility flag kept apart from _root's active state. Update ignores Escape while it is
        /// false.
        /// </summary>
        private bool   _open;
        private bool   _worldDrop;    // true = drop at feet, false = add to inventory
        private GameObject   _root;
        private RectTransform _listContent;
        private InputField   _searchField;
        private Text         _modeLabel;
        private Text         _statusText;
        /// <summary>
        /// Filter text the rows were last built for. It starts null, so even an empty search
        /// differs on the first non-forced Rebuild.
        /// </summary>
        private string       _lastFilter;
        /// <summary>
        /// Prefab name of the clicked row, or null when nothing is picked.
        /// </summary>
        private string       _selected;

        /// <summary>
        /// Row objects made by the last Rebuild, destroyed at the start of the next one.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();

        /// <summary>
        /// Reports false when no instance has awoken yet.
        /// </summary>
        internal static bool IsOpen => _instance != null && _instance._open;

        internal static void OpenForSpawn()
        {
            if (_instance != null) _instance.Show(false);
        }

        internal static void OpenForDrop()
        {
            if (_instance != null) _instance.Show(true);
        }

        private void Awake() => _instance = this;

        private void Update()
        {
            if (!_open) return;

            // Escape closes the popup without spawning, the same as CANCEL.
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        // ------------------------------------------------------------------ //
        //  UI control
        // ------------------------------------------------------------------ //

        private void Show(bool worldDrop)
        {
            // Stored before Build so both DoSpawn and the label below use the new mode.
            _worldDrop = worldDrop;
            // The canvas is created lazily on the first Show. Build leaves it inactive, so it is
            // activated next.
            if (_root == null) Build();

            _open = true;
            _root.SetActive(true);

            // Build always writes the inventory text, so the label is rewritten here for each
            // mode.
            if (_modeLabel != null)
                _modeLabel.text = worldDrop ? EternalLocalization.T("spawner.drop_world", "DROP IN WORLD") : EternalLocalization.T("spawner.inventory", "SPAWN IN INVENTORY");

            // Forced so the list is rebuilt even when the search text is unchanged, for example
            // after an earlier build found ObjectDB not ready.
            Rebuild(force: true);
        }

        private void Close()
        {
            _open = false;
            // Reopening starts with no selection, but the search text is kept.
            _selected = null;
            if (_root != null) _root.SetActive(false);
        }

        private void Rebuild(bool force = false)
        {
            // A missing search field counts as an empty filter, which lists every supported item.
            string filter = _searchField != null ? _searchField.text : "";
            // Non-forced calls come from the search field's onValueChanged and are skipped when
            // the text has not changed.
            if (!force && filter == _lastFilter) return;
            _lastFilter = filter;

            // Old rows are removed before anything else, so an early return below leaves the list
            // empty.
            foreach (var r in _rows) if (r != null) UnityEngine.Object.Destroy(r);
            _rows.Clear();

            // _lastFilter is already updated here, so while the database is missing, only a forced
            // rebuild or new text tries again.
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                SetStatus("Item database not ready yet.");
                return;
            }

            var entries = new List<(string prefab, string loc, string stones)>();
            foreach (var go in db.m_items)
            {
                // Entries without an ItemDrop or shared data are skipped instead of throwing.
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var item = drop?.m_itemData;
                if (item?.m_shared == null) continue;

                if (!AngelicItems.SupportsIntrinsicStone(item)) continue;

                string prefab = go.name ?? "";
                // Without a Localization instance, the raw shared name is shown, or the prefab
                // name if that is null.
                string loc    = Localization.instance != null
                    ? Localization.instance.Localize(item.m_shared.m_name ?? prefab)
                    : (item.m_shared.m_name ?? prefab);

                // Case-insensitive substring match on either name, e.g. "sword" matches a prefab
                // named "SwordIron".
                if (!string.IsNullOrEmpty(filter))
                {
                    bool match = prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                              || loc.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!match) continue;
                }

                // Stone text returned for the item, shown as the third, blue part of the row
                // label.
                var stones = AngelicTestCommands.ExpectedStonePublic(item);
                entries.Add((prefab, loc, stones));
            }

            // dedupe by prefab, then sort by friendly name (case-insensitive)
            var sorted = entries
                .GroupBy(e => e.prefab)
                .Select(g => g.First())
                .OrderBy(e => e.loc, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With an empty filter and no supported items, this shows the message with empty
            // quotes.
            if (sorted.Count == 0)
            {
                SetStatus("No items matched \"" + filter + "\". Try a shorter search.");
                return;
            }

            SetStatus(sorted.Count + " item(s). Click one, then press Spawn.");

            // Drops a selection the current filter hides, so DoSpawn cannot act on an item that is
            // not listed.
            if (_selected != null && !sorted.Any(e => e.prefab == _selected))
                _selected = null;

            foreach (var entry in sorted)
            {
                // Local copy that each click listener closes over, so every row selects its own
                // prefab.
                var capture = entry;
                bool isSelected = capture.prefab == _selected;

                // Height comes from the LayoutElement because the layout group controls only
                // width.
                var row = new GameObject("Row_" + capture.prefab, typeof(RectTransform), typeof(LayoutElement));
                row.transform.SetParent(_listContent, false);
                row.GetComponent<LayoutElement>().preferredHeight = 48f;

                var rowBg = row.AddComponent<Image>();
                // The selected row gets the lighter blue-grey background. The button's normal
                // colour below repeats it so the tint holds.
                rowBg.color = isSelected
                    ? new Color(0.26f, 0.33f, 0.42f)
                    : new Color(0.12f, 0.14f, 0.18f);

                var btn = row.AddComponent<Button>();
                btn.targetGraphic = rowBg;
                var rowCol = btn.colors;
                rowCol.normalColor      = isSelected ? new Color(0.26f, 0.33f, 0.42f) : new Color(0.12f, 0.14f, 0.18f);
                rowCol.highlightedColor = new Color(0.32f, 0.40f, 0.50f);
                rowCol.pressedColor     = new Color(0.20f, 0.26f, 0.34f);
                btn.colors = rowCol;
                // Clicking stores the prefab and forces a rebuild, which recreates every row, this
                // one included, with the new highlight.
                btn.onClick.AddListener(() => { _selected = capture.prefab; Rebuild(true); });

                var labelGo   = new GameObject("Label", typeof(RectTransform), typeof(Text));
                labelGo.transform.SetParent(row.transform, false);
                var lrt       = labelGo.GetComponent<RectTransform>();
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                lrt.offsetMin = new Vector2(8, 2);
                lrt.offsetMax = new Vector2(-8, -2);
                var lt        = labelGo.GetComponent<Text>();
                lt.font       = VikingStyle.Font();
                lt.fontSize   = 14;
                lt.color      = isSelected ? Color.white : new Color(0.8f, 0.85f, 0.92f);
                lt.alignment  = TextAnchor.MiddleLeft;
                // Rich text: friendly name, then the prefab name in grey, then the stone text in
                // light blue.
                lt.text       = capture.loc + "  <color=#888>" + capture.prefab + "</color>  <color=#aad4ff>" + capture.stones + "</color>";
                lt.supportRichText = true;

                _rows.Add(row);
            }
        }

        private void SetStatus(string msg)
        {
            if (_statusText != null) _statusText.text = msg;
        }

        private void DoSpawn()
        {
            // Guards against SPAWN being pressed before any row is clicked.
            if (string.IsNullOrEmpty(_selected))
            {
                SetStatus("Select an item from the list first.");
                return;
            }

            var player = Player.m_localPlayer;
            // The player is only checked here, not passed on. The spawn call receives null, the
            // prefab name and the drop mode.
            if (player == null)
            {
                SetStatus("No local player found.");
                return;
            }

            // Reuse the existing spawn path
            AngelicTestCommands.SpawnAngelicPublic(null, _selected, _worldDrop);
            // Closes right after the call, whatever the spawn did.
            Close();
        }

        // ------------------------------------------------------------------ //
        //  Build uGUI
        // ------------------------------------------------------------------ //

        private void Build()
        {
            var font = VikingStyle.Font();

            _root = new GameObject("EternalAngelicSpawnCanvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parented under this component, so the canvas lives and dies with its host object.
            _root.transform.SetParent(transform, false);

            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode  = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 32200;

            var scaler = _root.GetComponent<CanvasScaler>();
            // Scales against 1920x1080. A match of 0.5 weights width and height equally.
            scaler.uiScaleMode          = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution  = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight   = 0.5f;

            // Dim overlay
            var overlay = MakePanel(_root.transform, new Color(0f, 0f, 0f, 0.72f));
            // The dim layer fills the whole screen behind the card.
            Stretch(overlay.GetComponent<RectTransform>());

            // Card panel
            var card = MakePanel(overlay.transform, new Color(0.055f, 0.065f, 0.085f, 0.98f));
            var cardRt = card.GetComponent<RectTransform>();
            cardRt.pivot        = cardRt.anchorMax = cardRt.anchorMin = new Vector2(0.5f, 0.5f);
            cardRt.anchoredPosition = Vector2.zero;
            // A centred 700x680 card. Child positions are offsets from its centre, so the title at
            // y 302 sits just under the top edge at y 340.
            cardRt.sizeDelta    = new Vector2(700, 680);

            // Title
            MakeText(card.transform, EternalLocalization.T("spawner.title", "ANGELIC ITEM SPAWNER"), font, 26, new Vector2(0, 302), new Vector2(640, 44),
                new Color(0.82f, 0.91f, 1f), TextAnchor.MiddleCenter);

            // Mode label
            _modeLabel = MakeText(card.transform, EternalLocalization.T("spawner.inventory", "SPAWN IN INVENTORY"), font, 15, new Vector2(0, 268), new Vector2(640, 26),
                new Color(0.6f, 0.8f, 0.65f), TextAnchor.MiddleCenter);

            // Search field
            var searchGo = new GameObject("SearchField", typeof(RectTransform), typeof(Image));
            searchGo.transform.SetParent(card.transform, false);
            var srt = searchGo.GetComponent<RectTransform>();
            srt.pivot           = srt.anchorMax = srt.anchorMin = new Vector2(0.5f, 0.5f);
            // Shifted left by 10 so the 540-wide field (x -280..260) leaves room for the clear
            // button at x 278..322.
            srt.anchoredPosition = new Vector2(-10, 228);
            srt.sizeDelta        = new Vector2(540, 32);
            searchGo.GetComponent<Image>().color = new Color(0.14f, 0.16f, 0.21f);
            _searchField = searchGo.AddComponent<InputField>();

            var placeholder       = new GameObject("Placeholder", typeof(RectTransform), typeof(Text));
            placeholder.transform.SetParent(searchGo.transform, false);
            Stretch(placeholder.GetComponent<RectTransform>());
            var pt   = placeholder.GetComponent<Text>();
            pt.font  = font;
            pt.fontSize = 14;
            pt.fontStyle = FontStyle.Italic;
            pt.color = new Color(0.45f, 0.50f, 0.58f);
            pt.text  = EternalLocalization.T("common.search", "Search");
            pt.alignment = TextAnchor.MiddleLeft;
            var ptrt = placeholder.GetComponent<RectTransform>();
            ptrt.offsetMin = new Vector2(8, 0);
            ptrt.offsetMax = new Vector2(-8, 0);

            var textGo  = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(searchGo.transform, false);
            Stretch(textGo.GetComponent<RectTransform>());
            var tt      = textGo.GetComponent<Text>();
            tt.font     = font;
            tt.fontSize = 14;
            tt.color    = Color.white;
            tt.alignment = TextAnchor.MiddleLeft;
            var ttrt    = textGo.GetComponent<RectTransform>();
            ttrt.offsetMin = new Vector2(8, 0);
            ttrt.offsetMax = new Vector2(-8, 0);

            _searchField.textComponent = tt;
            _searchField.placeholder   = pt;
            // The passed value is ignored. Rebuild reads the field text itself and skips when it
            // is unchanged.
            _searchField.onValueChanged.AddListener(_ => Rebuild());

            // Clear button for search
            MakeButton(card.transform, "✕", font, new Vector2(300, 228), new Vector2(44, 32),
                new Color(0.22f, 0.24f, 0.28f), () => { if (_searchField != null) _searchField.text = ""; });

            // Scroll list
            var listBg = MakePanel(card.transform, new Color(0.09f, 0.105f, 0.135f, 1f));
            var listRt = listBg.GetComponent<RectTransform>();
            listRt.pivot        = listRt.anchorMax = listRt.anchorMin = new Vector2(0.5f, 0.5f);
            listRt.anchoredPosition = new Vector2(0, 15);
            // The list spans y -190..220 inside the card, leaving room for the status line at y
            // -208 and the buttons at y -267.
            listRt.sizeDelta        = new Vector2(640, 410);

            var viewport    = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            viewport.transform.SetParent(listBg.transform, false);
            Stretch(viewport.GetComponent<RectTransform>());
            // Mask needs a graphic to clip against. It is almost transparent and hidden by
            // showMaskGraphic anyway.
            viewport.GetComponent<Image>().color = new Color(1, 1, 1, 0.01f);
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            var content   = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            _listContent  = content.GetComponent<RectTransform>();
            // Anchored and pivoted to the top so the content grows downward. ContentSizeFitter
            // sets its height to the rows' preferred total, which ScrollRect then scrolls.
            _listContent.anchorMin = new Vector2(0f, 1f);
            _listContent.anchorMax = new Vector2(1f, 1f);
            _listContent.pivot     = new Vector2(0.5f, 1f);
            _listContent.anchoredPosition = Vector2.zero;
            _listContent.sizeDelta = Vector2.zero;

            var vlg = content.GetComponent<VerticalLayoutGroup>();
            vlg.padding            = new RectOffset(6, 6, 6, 6);
            vlg.spacing            = 4f;
            // Rows stretch to full width but keep their own 48-unit height.
            vlg.childControlHeight = false;
            vlg.childControlWidth  = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth  = true;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect             = listBg.AddComponent<ScrollRect>();
            scrollRect.viewport        = viewport.GetComponent<RectTransform>();
            scrollRect.content         = _listContent;
            scrollRect.horizontal      = false;
            scrollRect.vertical        = true;
            // Larger than the ScrollRect default of 1, so each mouse-wheel step moves the list
            // further.
            scrollRect.scrollSensitivity = 30f;

            // Status text
            _statusText = MakeText(card.transform, "", font, 13, new Vector2(0, -208), new Vector2(600, 28),
                new Color(0.65f, 0.72f, 0.8f), TextAnchor.MiddleCenter);

            // Buttons
            MakeButton(card.transform, "SPAWN",  font, new Vector2(-110, -267), new Vector2(220, 46),
                new Color(0.18f, 0.28f, 0.18f), DoSpawn);
            // CANCEL calls Close directly, the same as Escape.
            MakeButton(card.transform, "CANCEL", font, new Vector2( 130, -267), new Vector2(160, 46),
                new Color(0.22f, 0.24f, 0.28f), Close);

            // Stays hidden until Show activates it.
            _root.SetActive(false);
        }

        /// <summary>
        /// Creates a bare coloured Image under parent. Callers set its size and anchors.
        /// </summary>
        private static GameObject MakePanel(Transform parent, Color col)
        {
            var go  = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = col;
            return go;
        }

        /// <summary>
        /// Anchors and pivots at the parent's centre, so pos is an offset from that centre. Rich
        /// text is enabled on every label.
        /// </summary>
        private static Text MakeText(Transform parent, string text, Font font, int size, Vector2 pos,
            Vector2 sizeDelta, Color col, TextAnchor anchor)
        {
            var go   = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt   = go.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta        = sizeDelta;
            var t    = go.GetComponent<Text>();
            t.font   = font;
            t.fontSize = size;
            t.color  = col;
            t.alignment = anchor;
            t.text   = text;
            t.supportRichText = true;
            return t;
        }

        /// <summary>
        /// Highlight adds 0.12 to each channel, capped at 1, and pressed scales each by 0.75.
        /// SPAWN's (0.18, 0.28, 0.18) gives (0.30, 0.40, 0.30) and (0.135, 0.21, 0.135).
        /// </summary>
        private static void MakeButton(Transform parent, string label, Font font, Vector2 pos,
            Vector2 size, Color bg, UnityAction onClick)
        {
            var go    = new GameObject("Btn_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt    = go.GetComponent<RectTransform>();
            rt.pivot  = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta        = size;

            var img = go.GetComponent<Image>();
            img.color = bg;

            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            var cols = btn.colors;
            cols.normalColor      = bg;
            cols.highlightedColor = new Color(
                Mathf.Min(bg.r + 0.12f, 1f), Mathf.Min(bg.g + 0.12f, 1f), Mathf.Min(bg.b + 0.12f, 1f));
            cols.pressedColor     = new Color(bg.r * 0.75f, bg.g * 0.75f, bg.b * 0.75f);
            btn.colors = cols;
            btn.onClick.AddListener(onClick);

            var txt       = new GameObject("Text", typeof(RectTransform), typeof(Text));
            txt.transform.SetParent(go.transform, false);
            Stretch(txt.GetComponent<RectTransform>());
            var t         = txt.GetComponent<Text>();
            t.font        = font;
            t.fontSize    = 15;
            t.color       = Color.white;
            t.alignment   = TextAnchor.MiddleCenter;
            t.text        = label;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, with zero insets.
        /// </summary>
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }
    }
}
