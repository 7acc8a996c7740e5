/*
 * Adds a Vault window on top of the game's inventory screen, lists the items held in the player's
 * chests, and moves items between that list and the inventory. On the first frame the inventory
 * shows, the window builds its own overlay canvas. The canvas holds three buttons under the
 * inventory panel and a movable window with a search box, a kind filter, a pooled and scrolled
 * slot grid, and a footer. Lists come in through OnList, the cache, or TravelStash. SetAll sorts
 * them, Filter narrows them and merges like stacks, Draw sizes the grid, and DrawVisible binds
 * pooled slots to only the rows on screen. Taking runs through Click, TakeStacked and TakeShown
 * into the Vault request methods. Storing runs through a dropped drag, a Harmony prefix on Ctrl +
 * click, and StoreAll. Every static entry point reaches the single live window through _inst.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// The everywhere Vault window: a button and a grid of the items in your personal
    /// chests. Click an entry to take it; Ctrl + click an inventory item to put it in.
    /// </summary>
    internal sealed class VaultUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. Each static callback (OnList, Changed, Hover, Click, Scroll, BarTo, the
        /// Harmony prefix) returns early while this is null.
        /// </summary>
        private static VaultUI _inst;
        /// <summary>
        /// While true, Ask reads the list from TravelStash instead of the server and the mode label
        /// starts with "Worlds:". Shift + click on the mode button flips it. Ask turns it back off
        /// when TravelStash.Allowed is false.
        /// </summary>
        internal static bool TravelMode;

        /// <summary>
        /// _entries is what the grid draws: _all after the kind filter, the search and Group. _all
        /// is the full sorted list that both filters start from.
        /// </summary>
        private List<Vault.Entry> _entries = new List<Vault.Entry>();
        private List<Vault.Entry> _all = new List<Vault.Entry>();
        /// <summary>
        /// _askedAt is the unscaled time of the last server request, or -1 when none is pending;
        /// UpdateInner reports "No answer" 6 s after it. _refreshAt is the time of a delayed re-ask
        /// set by Changed, or -1.
        /// </summary>
        private float _askedAt = -1f;
        private float _refreshAt = -1f;

        // The Vault window covers the game's own window, so its mouse-over tooltips
        // vanished. Each slot now carries the game's item tooltip instead: the same
        // frame, wording and behaviour as hovering an item anywhere else.
        private static UnityEngine.GameObject _tipPrefab;
        /// <summary>
        /// Set only once a lookup has run with the inventory screen present, so a prefab that is
        /// not found is not searched for again on every new slot.
        /// </summary>
        private static bool _tipLooked;
        /// <summary>
        /// Reflection for the grid's CreateItemTooltip and for an instance GetTooltip whose
        /// parameters all have defaults. _tipMethodsLooked keeps both lookups to one attempt, even
        /// when both come back null.
        /// </summary>
        private static System.Reflection.MethodInfo _createTip;
        private static System.Reflection.MethodInfo _getTip;
        private static bool _tipMethodsLooked;

        /// <summary>
        /// The "how many" dialog's overlay and its number field; Typing also checks the field so
        /// keys typed there stay in the dialog. HideAsk destroys the overlay and nulls both fields.
        /// </summary>
        private GameObject _askGo;
        private InputField _askInput;

        // What the game already knows how to make, so Store all leaves it alone.
        private static HashSet<string> _prepared;

        /// <summary>
        /// _cellLooked and _isCell cache PovCell's one reflection lookup. _ghost is the drag icon
        /// that GhostSprite creates lazily under the root; window slots and inventory drags share
        /// it.
        /// </summary>
        private static bool _cellLooked;
        private static System.Reflection.MethodInfo _isCell;
        private static Image _ghost;

        /// <summary>
        /// Label of the mode button, rewritten by UpdateModeText whenever the kind or TravelMode
        /// changes.
        /// </summary>
        private UnityEngine.UI.Text _modeText;
        private GameObject _root;
        private RectTransform _button;
        private RectTransform _storeButton;
        private RectTransform _skinButton;
        private RectTransform _window;
        private RectTransform _content;
        private RectTransform _viewport;
        private UnityEngine.UI.Text _status;
        private UnityEngine.UI.Text _footer;
        private CanvasScaler _scaler;
        /// <summary>
        /// Whether the window itself is up, as opposed to just the buttons. Toggle sets it. Close
        /// clears it, and so does every frame in which the inventory screen is not showing.
        /// </summary>
        private bool _open;
        private InputField _search;
        private RectTransform _track;
        private RectTransform _handle;
        /// <summary>
        /// True while a slot from this window is being dragged, so GameDragGhost leaves the ghost
        /// to the slot instead of drawing the inventory's held item.
        /// </summary>
        private static bool _slotDrag;
        private UITooltip _modeTip;

        /// <summary>
        /// Layout in canvas units: SearchRow is the search box height, Bar the scroll track width,
        /// FooterExtra the footer's extra height. Columns fixes the grid at 10 slots per row, and
        /// Gap is the space between slots.
        /// </summary>
        private const float SearchRow = 30f;
        private const float Bar = 8f;
        private const float FooterExtra = 16f;
        private const int Columns = 10;
        private const float Gap = 4f;
        /// <summary>
        /// FrameBand and FrameInset feed Clear, the padding every window child keeps from the
        /// frame. FrameBand is also the bottom offset of the dialog's buttons.
        /// </summary>
        private const float FrameBand = 12f;
        private const float FrameInset = 5f;
        /// <summary>
        /// Shown in the footer whenever no slot is under the pointer; Hover(null) puts it back.
        /// </summary>
        private const string Hint = "Click = take  ·  Right-click = half  ·  Take all = all shown (search first)\nDrop here or Ctrl+click in inventory = store";

        /// <summary>
        /// Resting outline colour of slots and the search box; SlotView swaps it for a brighter one
        /// on hover and restores it on exit.
        /// </summary>
        private static readonly Color SlotEdge = new Color(0.48f, 0.35f, 0.22f, 0.6f);
        /// <summary>
        /// Static and mutable: SetSlot changes it when a window size mod dictates the window size.
        /// Slot positions, content height, the scroll step and the ghost size are all derived from
        /// it.
        /// </summary>
        private static float Slot = 60f;

        /// <summary>True while the search box has the keyboard; the chat then keeps the letter.</summary>
        internal static bool Typing => _inst != null && _inst._open
            && ((_inst._search != null && _inst._search.isFocused)
                || (_inst._askInput != null && _inst._askInput.isFocused));

        /// <summary>The full sorted list, kept so the window redraws without any server round trip.</summary>
        private void SetAll(List<Vault.Entry> list)
        {
            // The sort reruns only for a different list object, a changed count, or no previous
            // result. Passing Vault.Cache again unchanged reuses _sorted.
            if (!ReferenceEquals(list, _sortedFrom) || list.Count != _sortedCount || _sorted == null)
            {
                // Alphabetical by localized name; among equal names, higher quality first, then
                // larger stacks first.
                _sorted = list.OrderBy(e => Vault.Localize(e.Item.m_shared.m_name))
                              .ThenByDescending(e => e.Item.m_quality)
                              .ThenByDescending(e => e.Item.m_stack).ToList();
                _sortedFrom = list;
                _sortedCount = list.Count;
            }
            // A fresh copy, so a later _all.Clear() never empties the cached _sorted.
            _all = new List<Vault.Entry>(_sorted);
            Filter();
        }

        private static List<Vault.Entry> _sortedFrom;
        private static List<Vault.Entry> _sorted;
        private static int _sortedCount = -1;

        // A few slots made each frame while the inventory is closed, so the first open
        // does not make them all at once.
        private void Prewarm()
        {
            // Nothing to prewarm before Build has made the content or while there is no local
            // player.
            if (_content == null || Player.m_localPlayer == null) return;
            // Target is the rows that fit on screen plus 3 spare, times 10 columns, and at most 6
            // new slots per call. At 1080 px with Slot 60: 669.6 / 64 = 10.46, so 11 + 3 = 14 rows
            // and 140 slots, built over about 24 frames.
            int want = (Mathf.CeilToInt(MaxRows()) + 3) * Columns;
            for (int i = 0; i < 6 && _pool.Count < want; i++)
            {
                SlotParts p = NewSlot();
                // Kept hidden until DrawVisible gives the slot an entry.
                p.Go.SetActive(false);
                _pool.Add(p);
            }
        }

        /// <summary>How many rows the current display height can hold without the window growing off screen.</summary>
        private static float MaxRows()
            => Screen.height * 0.62f / Mathf.Max(1f, (Slot + Gap) * Mathf.Max(1f, Screen.height / 1080f));

        // ── Filter by kind ────────────────────────────────────────────────────

        private static readonly string[] Kinds =
            { "All", "Weapons", "Armor", "Tools", "Food", "Meads",
              "Materials", "Trophies", "Ammo", "Other", "Angelic",
              "PoV items", "PoV rings", "PoV dust", "Magic", "Rare", "Unique", "Legendary" };

        // The mode button lists only what this world can show:
        private static int KindCount => PovBridge.Present ? Kinds.Length : BaseKinds;
        /// <summary>
        /// The first eleven Kinds (All through Angelic) are always offered. The PoV and rarity
        /// kinds after them are offered only when PovBridge.Present.
        /// </summary>
        private const int BaseKinds = 11;
        /// <summary>
        /// Advanced modulo KindCount by the mode button. UpdateModeText resets it to 0 if KindCount
        /// has shrunk below it.
        /// </summary>
        private int _kind;       // index into Kinds; 0 = all

        // The item's rarity, when a rarity mod is installed:
        //   -1 none known, otherwise 0..4 (Common .. Legendary)
        private static bool _rarityLooked;
        /// <summary>
        /// Looked up once by name, so the rarity mod is used only when its type exists at run time.
        /// </summary>
        private static System.Reflection.MethodInfo _povRarity;

        /// <summary>
        /// Returns -1 when the method was not found, the item is null, or the call throws.
        /// _rarityLooked is set before the lookup, so a failed lookup is not retried. KindMatches
        /// maps 1..4 to Magic, Rare, Unique and Legendary.
        /// </summary>
        private static int PovRarity(ItemDrop.ItemData i)
        {
            try
            {
                if (!_rarityLooked)
                {
                    _rarityLooked = true;
                    Type t = AccessTools.TypeByName("Valheiman.Api.Items");
                    _povRarity = t != null
                        ? AccessTools.Method(t, "RarityOf", new[] { typeof(ItemDrop.ItemData) }) : null;
                }
                // Convert.ToInt32 accepts any integral or enum return value of the rarity method.
                return (_povRarity != null && i != null) ? Convert.ToInt32(_povRarity.Invoke(null, new object[] { i })) : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Maps an item to a Kinds label. PT_ prefabs return "PoV", which is not one of the Kinds,
        /// so they match no type-based kind and are reached only through the PoV filters in
        /// KindMatches.
        /// </summary>
        private static string KindOf(ItemDrop.ItemData i)
        {
            // Items without shared data are "Other".
            if (i?.m_shared == null) return "Other";
            string pref = i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
            if (pref.StartsWith("PT_", StringComparison.OrdinalIgnoreCase)) return "PoV";
            // Checked before the type switch, so an item ItemKinds calls a mead is "Meads"
            // whatever its item type says.
            if (ItemKinds.IsMead(i)) return "Meads";
            // Switches on the enum's name; a type name not listed falls to "Other".
            switch (i.m_shared.m_itemType.ToString())
            {
                case "OneHandedWeapon": case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft": case "Bow":
                    return "Weapons";
                case "Helmet": case "Shield": case "Chest": case "Hands":
                case "Legs": case "Shoulder": case "Utility": case "Trinket":
                    return "Armor";
                case "Torch": case "Tool": case "Fish":
                    return "Tools";
                case "Consumable":
                    return "Food";
                case "Material":
                    return "Materials";
                case "Trophy":
                    return "Trophies";
                case "Ammo": case "AmmoNonEquipable":
                    return "Ammo";
                default:
                    return "Other";
            }
        }

        private bool KindMatches(Vault.Entry e)
        {
            // Kind 0 ("All"), or a kind beyond what this world offers, lets every entry through.
            if (_kind <= 0 || _kind >= KindCount) return true;
            string want = Kinds[_kind];
            // No drop prefab gives an empty name, so every prefix test below fails for such an
            // item.
            string pref = e.Item?.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "";
            switch (want)
            {
                case "Angelic":
                    return AngelicItems.IsAngelic(e.Item);
                case "PoV items":
                    return pref.StartsWith("PT_", StringComparison.OrdinalIgnoreCase);
                case "PoV rings":
                    return IsRing(e.Item);
                case "PoV dust":
                    return pref.StartsWith("PT_", StringComparison.OrdinalIgnoreCase)
                           && pref.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0;
                // An item with no known rarity (-1) or rarity 0 matches none of these four.
                case "Magic": return PovRarity(e.Item) == 1;
                case "Rare": return PovRarity(e.Item) == 2;
                case "Unique": return PovRarity(e.Item) == 3;
                case "Legendary": return PovRarity(e.Item) == 4;
                // Weapons through Other compare against KindOf; "All" never reaches here.
                default: return KindOf(e.Item) == want;
            }
        }

        private void UpdateModeText()
        {
            if (_modeText == null) return;
            // KindCount can shrink when PovBridge changes, so an out-of-range kind falls back to
            // All before Kinds is indexed.
            if (_kind >= KindCount) _kind = 0;
            // For example, TravelMode with _kind 2 reads "Worlds: Armor".
            _modeText.text = (TravelMode ? "Worlds: " : "Show: ") + Kinds[_kind];

            if (_modeTip != null)
            {
                // Both strings are blanked on every label change, so the UITooltip added in Build
                // carries no text of its own.
                _modeTip.m_topic = "";
                _modeTip.m_text = "";
            }
        }

        // ── Stacking identical items ──────────────────────────────────────────

        /// <summary>Only things that stack and carry no colour, condition, owner or other
        /// differences of their own; those stay one slot per item.</summary>
        private static bool Groupable(ItemDrop.ItemData i)
            => i?.m_shared != null && i.m_shared.m_maxStackSize > 1
               && (i.m_customData == null || i.m_customData.Count == 0);

        /// <summary>The same item met several times becomes one slot that adds up, with
        /// quality and what it is stored in taken from the first of them.</summary>
        private static List<Vault.Entry> Group(List<Vault.Entry> src)
        {
            // Each kind's pieces, gathered first:
            Dictionary<string, List<Vault.Entry>> bunches = new Dictionary<string, List<Vault.Entry>>();
            // First pass: buckets the groupable entries by raw name and quality. Travel entries,
            // entries that are not groupable, and empty stacks stay out of the buckets.
            foreach (Vault.Entry e in src)
            {
                if (e?.Item == null || e.Travel || !Groupable(e.Item) || e.Item.m_stack <= 0) continue;
                // The same item at quality 1 and quality 2 gives two keys, so those stay separate
                // slots.
                string key = e.Item.m_shared.m_name + "|" + e.Item.m_quality;
                if (!bunches.TryGetValue(key, out List<Vault.Entry> list))
                    bunches[key] = list = new List<Vault.Entry>();
                list.Add(e);
            }

            // Second pass keeps src order; each merged row appears where its bucket's first member
            // stood.
            List<Vault.Entry> outList = new List<Vault.Entry>(src.Count);
            HashSet<string> made = new HashSet<string>();
            foreach (Vault.Entry e in src)
            {
                // Null entries, travel entries and items that are not groupable pass through
                // untouched and keep one slot each.
                if (e?.Item == null || e.Travel || !Groupable(e.Item)) { outList.Add(e); continue; }
                // Empty groupable stacks are dropped here, matching the first pass, which left
                // them out of the buckets.
                if (e.Item.m_stack <= 0) continue;
                string key = e.Item.m_shared.m_name + "|" + e.Item.m_quality;
                List<Vault.Entry> bunch = bunches[key];
                // A bucket of one keeps the real entry with no Members, so Click takes it directly
                // instead of through TakeStacked.
                if (bunch.Count == 1) { outList.Add(e); continue; }
                if (!made.Add(key)) continue; // only the first one makes the slot
                Vault.Entry first = bunch[0];
                // A clone carries the summed stack, so the stored members keep their own counts.
                ItemDrop.ItemData it = first.Item.Clone();
                int total = 0;
                HashSet<ZDOID> places = new HashSet<ZDOID>();
                // For example, 50 in chest A, 30 in chest B and 20 in chest A give a total of 100
                // and places {A, B}, so the row reads "2 chests".
                foreach (Vault.Entry b in bunch) { total += b.Item.m_stack; places.Add(b.Chest); }
                it.m_stack = total;
                // Members lets Expand, ClickStacked and TakeStacked reach the real pieces behind
                // the row.
                outList.Add(new Vault.Entry
                {
                    Chest = first.Chest,
                    ChestName = places.Count == 1 ? first.ChestName : places.Count + " chests",
                    Item = it,
                    Members = bunch
                });
            }
            return outList;
        }

        /// <summary>The stacked rows opened up again into the pieces they stand for.</summary>
        private static List<Vault.Entry> Expand(List<Vault.Entry> rows)
        {
            // Undoes Group: each merged row is replaced by its members, and plain entries pass
            // through. TakeShown uses it so every chest piece is requested on its own.
            List<Vault.Entry> outList = new List<Vault.Entry>();
            foreach (Vault.Entry r in rows)
            {
                if (r?.Members != null) outList.AddRange(r.Members);
                else outList.Add(r);
            }
            return outList;
        }

        private void Filter()
        {
            // No search box yet (before Build) counts as an empty search.
            string q = _search != null ? (_search.text ?? "").Trim() : "";
            // With kind All the list is _all itself, not a copy; Group only reads it.
            List<Vault.Entry> shown = _kind <= 0 ? _all : _all.Where(KindMatches).ToList();
            if (q.Length == 0)
                _entries = Group(shown);
            else
            {
                // Words are separated by spaces and all must appear, case-insensitively. "bronze
                // axe" matches a name holding both words in any order, but not one with only
                // "bronze".
                string[] words = q.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                _entries = Group(shown.Where(e =>
                {
                    // The text searched is the localized name plus the raw token name, so typing
                    // either one finds the item.
                    string n = (Vault.Localize(e.Item.m_shared.m_name) ?? "").ToLowerInvariant()
                               + " " + (e.Item.m_shared.m_name ?? "").ToLowerInvariant();
                    return words.All(w => n.Contains(w));
                }).ToList());
            }
            // A new result starts at the top; OnList puts the old position back afterwards when
            // there is no search.
            if (_content != null) _content.anchoredPosition = Vector2.zero;
            Draw();
        }

        /// <summary>
        /// VikingStyle's frame clearance less 6 units, used as the inner padding for the caption,
        /// status, viewport, track, search box and buttons.
        /// </summary>
        private static float Clear => VikingStyle.Clearance(FrameBand, FrameInset) - 6f;

        private void Awake()
        {
            // Registers the one instance that the static callbacks use.
            _inst = this;
        }

        /// <summary>
        /// Callback for a server answer. A null list means failure: info becomes the status and the
        /// grid is emptied. Otherwise the list replaces _all and the scroll position survives the
        /// redraw.
        /// </summary>
        internal static void OnList(List<Vault.Entry> list, string info)
        {
            if (_inst == null) return;
            // Any answer ends the wait, so the 6 s "No answer" check in UpdateInner stops.
            _inst._askedAt = -1f;
            if (list == null)
            {
                _inst._all.Clear();
                _inst._entries.Clear();
                _inst.SetStatus(info);
                _inst.Draw();
            }
            else
            {
                Vector2 keep = _inst._content != null ? _inst._content.anchoredPosition : Vector2.zero;
                _inst.SetAll(list);
                if (_inst._content != null && (_inst._search == null || string.IsNullOrEmpty(_inst._search.text)))
                    _inst._content.anchoredPosition = keep; // a refresh must not jump, except when searching
                // The count is the raw entries the server sent, before kind, search and Group
                // narrowed them.
                _inst.SetStatus(string.Format("{0} stack(s) in {1}", list.Count, info));
            }
        }

        /// <summary>
        /// Debounce: calls within 0.15 s of each other push the time forward, so a burst of changes
        /// ends in one Ask. Calls while the window is closed do nothing.
        /// </summary>
        internal static void Changed()
        {
            if (_inst != null && _inst._open) _inst._refreshAt = Time.unscaledTime + 0.15f;
        }

        private void Update()
        {
            // The frame's work runs in UpdateInner, passed to Optimizer.Run under this label.
            Optimizer.Run("VaultUI Update", UpdateInner);
        }

        private void UpdateInner()
        {
            try
            {
                // shell means the inventory screen is up and the player exists. chest means a
                // container is also open. The Vault shows only with the setting on, the screen up,
                // and no container open.
                bool shell = Player.m_localPlayer != null && InventoryGui.instance != null
                             && SafeVisible();
                bool chest = shell && Fast.Field<Container>(InventoryGui.instance, "m_currentContainer") != null;
                bool visible = Vault.Enabled.Value && shell && !chest;

                // Warm the slots while no window is up, so the first open never
                // lays the whole pool out in one frame.
                if (!shell) { try { Prewarm(); } catch { } }

                if (!visible)
                {
                    // Hiding the root hides the buttons too. _open is reset, so the next show
                    // starts with the window closed.
                    if (_root != null && _root.activeSelf) _root.SetActive(false);
                    _open = false;
                    HideAsk();
                    return;
                }
                // Built on the first frame it is needed, when the inventory panel exists to
                // measure against.
                if (_root == null) Build();
                // When the root comes back, the window follows _open, so it never reappears on its
                // own.
                if (!_root.activeSelf) { _root.SetActive(true); _window.gameObject.SetActive(_open); }
                // A chest opened while this stays open: close instead of floating over it.
                if (_open && Fast.Field<Container>(InventoryGui.instance, "m_currentContainer") != null)
                { Close(); }
                // Order matters: Place sizes the window, DragWindow updates the offset for the
                // next Place, ScrollBar clamps the scroll, and DrawVisible then lays out the rows
                // for that final scroll.
                Place();
                DragWindow();
                ScrollBar();
                DrawVisible();
                GameDragGhost();
                if (_open)
                {
                    // Fires the Ask that Changed scheduled, once its 0.15 s delay has passed.
                    if (_refreshAt > 0f && Time.unscaledTime >= _refreshAt)
                    { _refreshAt = -1f; Ask(); }
                    // Six seconds without OnList gives up on the request. A client is told the
                    // server may lack the mod, while the host just sees "No answer."
                    if (_askedAt > 0f && Time.unscaledTime - _askedAt > 6f)
                    {
                        _askedAt = -1f;
                        SetStatus(ZNet.instance != null && !ZNet.instance.IsServer()
                            ? "No answer from the server. Is Eternal installed on the server too?"
                            : "No answer.");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the frame is skipped, so the next frame tries again rather
                // than stopping the component.
                BrareViaPlugin.Log.LogWarning("Vault window: " + e.Message);
            }
        }

        /// <summary>InventoryGui.IsVisible asserts Player.m_localPlayer and throws
        /// while the player has not spawned; that must not take the mod's UI down.</summary>
        private static bool SafeVisible()
        {
            // Any exception counts as not visible.
            try { return InventoryGui.IsVisible(); }
            catch { return false; }
        }

        /// <summary>
        /// True when the preference does not exist, so the window opens centred by default.
        /// </summary>
        private static bool Centred => BrareViaPlugin.OpenCentred == null
            || BrareViaPlugin.OpenCentred.Value;

        /// <summary>
        /// Opening picks a data source. Travel mode asks TravelStash. A non-empty cache is shown at
        /// once and refetched only when stale. Otherwise the grid is emptied and the server asked.
        /// </summary>
        private void Toggle()
        {
            if (_open) { Close(); return; }
            _open = true;
            // Centred opening drops any dragged offset and marks it loaded, so DragWindow does not
            // pull the saved offset back in.
            if (Centred) { _offsetLoaded = true; _offset = Vector2.zero; }
            _window.gameObject.SetActive(true);
            if (TravelMode) { Ask(); return; }
            if (Vault.Cache.Count > 0)
            {
                SetAll(Vault.Cache);
                // A cache younger than 300 s is shown as it is. An older one is shown while a
                // fresh list is requested, with _askedAt set so the timeout covers that request.
                if (Time.time - Vault.CacheAt < 300f)
                { SetStatus(string.Format("{0} stack(s)", _entries.Count)); }
                else
                { SetStatus(string.Format("{0} stack(s), updating...", _entries.Count)); _askedAt = Time.unscaledTime; Vault.RequestList(); }
            }
            else { _all.Clear(); Filter(); Ask(); }
        }

        /// <summary>
        /// Besides hiding the window, Close drops the amount dialog, takes focus off the search box
        /// so keys go back to the game, and hides the drag ghost.
        /// </summary>
        private void Close()
        {
            _open = false;
            HideAsk();
            if (_search != null) _search.DeactivateInputField();
            // A null entry hides the ghost.
            Ghost(null, Vector2.zero);
            if (_window != null) _window.gameObject.SetActive(false);
        }

        /// <summary>
        /// Travel mode without permission turns itself off and falls through to the normal chest
        /// request. With permission, the local stash is listed at once.
        /// </summary>
        private void Ask()
        {
            if (TravelMode)
            {
                if (!TravelStash.Allowed)
                {
                    TravelMode = false; UpdateModeText();
                    SetStatus(TravelStash.WhyNot);
                }
                else
                {
                    // The stash is local, so there is no request, no _askedAt and no timeout.
                    SetAll(TravelStash.Entries());
                    SetStatus(string.Format("{0} stack(s) in the {1}",
                        _entries.Count, TravelStash.Info));
                    return;
                }
            }
            SetStatus("Reading your chests...");
            // Starts the 6 s timeout checked in UpdateInner.
            _askedAt = Time.unscaledTime;
            Vault.RequestList();
        }

        /// <summary>
        /// A null message becomes an empty line; before Build there is no label and the call does
        /// nothing.
        /// </summary>
        private void SetStatus(string s) { if (_status != null) _status.text = s ?? ""; }

        // ── Moving the window ─────────────────────────────────────────────────
        // The panel opens centred, or beside the inventory with the preference off.
        // Either way you may move it: hold Ctrl and drag it. Remembered between sessions.

        private bool _dragging;
        /// <summary>
        /// Set once the window has really moved during the current press. Click and DropTarget
        /// ignore the release that ends such a drag, so moving the window never takes or stores an
        /// item.
        /// </summary>
        private bool _moved;
        private Vector2 _dragFrom;
        /// <summary>
        /// _offset is added, in canvas units, to the base position Place computes. _offsetAtStart
        /// freezes it at the press, so the whole drag is measured from one point.
        /// </summary>
        private Vector2 _offset;
        private Vector2 _offsetAtStart;
        /// <summary>
        /// The saved offset is read from config once, on the first DragWindow call, unless Toggle
        /// already set a centred zero.
        /// </summary>
        private bool _offsetLoaded;

        private void DragWindow()
        {
            if (!_offsetLoaded) { _offsetLoaded = true; _offset = Vault.WindowOffset.Value; }
            // Mouse deltas are in screen pixels and the offset is in canvas units. At scale 2, a
            // 100 px drag moves the offset 50 units.
            float sf = _scaler != null && _scaler.scaleFactor > 0.01f ? _scaler.scaleFactor : 1f;
            Vector2 mouse = Input.mousePosition;

            // Keep holding = keep dragging, it does not have to stay on the window.
            if (_dragging)
            {
                // Releasing the button ends the drag anywhere on screen. The offset is written to
                // config and saved once per drag.
                if (!Input.GetMouseButton(0))
                {
                    _dragging = false;
                    if (Vault.WindowOffset.Value != _offset) Vault.WindowOffset.Value = _offset;
                    try { BrareViaPlugin.Instance.Config.Save(); } catch { }
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Vault window: position saved ({0:0}, {1:0}).", _offset.x, _offset.y));
                    return;
                }
                Vector2 want = _offsetAtStart + (mouse - _dragFrom) / sf;
                // Movement under 0.1 unit is ignored, so a press without real motion does not
                // count as a move and the click still works.
                if ((want - _offset).sqrMagnitude > 0.01f) { _offset = want; _moved = true; }
                return;
            }

            // A fresh press is what decides whether there is anything to drag.
            if (Input.GetMouseButtonDown(0)) _moved = false;
            // A drag starts only with Ctrl held and a fresh left press inside the open window;
            // Ctrl keeps it apart from ordinary slot clicks.
            if (_open && CtrlHeld && Input.GetMouseButtonDown(0)
                && _window != null && _window.gameObject.activeSelf
                && RectTransformUtility.RectangleContainsScreenPoint(_window, mouse, null))
            {
                _dragging = true;
                _dragFrom = mouse;
                _offsetAtStart = _offset;
            }
        }

        /// <summary>
        /// Reads the inventory panel's screen rectangle and converts it to canvas units. The three
        /// buttons are lined up under its bottom-right corner, and the open window is sized and
        /// positioned.
        /// </summary>
        private void Place()
        {
            float sf = _scaler != null && _scaler.scaleFactor > 0.01f ? _scaler.scaleFactor : 1f;
            RectTransform inv = InventoryGui.instance != null ? InventoryGui.instance.m_player : null;
            if (inv == null) return;
            Vector3[] c = new Vector3[4];
            inv.GetWorldCorners(c);
            // A null camera means the overlay canvas itself.
            Canvas parentCanvas = inv.GetComponentInParent<Canvas>();
            // World-to-screen needs the UI camera, except on an overlay canvas, where it must be
            // null.
            Camera uiCamera = parentCanvas != null && parentCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? parentCanvas.rootCanvas.worldCamera
                : null;
            Vector2 p0 = RectTransformUtility.WorldToScreenPoint(uiCamera, c[0]);
            Vector2 p2 = RectTransformUtility.WorldToScreenPoint(uiCamera, c[2]);
            // Min and max make the result independent of corner order.
            float left = Mathf.Min(p0.x, p2.x);
            float right = Mathf.Max(p0.x, p2.x);
            float bottom = Mathf.Min(p0.y, p2.y);
            // Ring and pouch widths shift the buttons: Ring when InventoryLook draws its ring, and
            // the pouch button's width plus 8 when MapSettingsUI shows it.
            float ring = InventoryLook.InventoryRing ? InventoryLook.Ring : 0f;
            float pouch = MapSettingsUI.Shown ? 0f + (MapSettingsUI.PouchShown ? MapSettingsUI.PouchButtonWidth + 8f : 0f) : 0f;
            // Top-right pivot: the Vault button's top-right corner sits at the panel's right edge,
            // 6 units below the panel.
            _button.anchoredPosition = new Vector2(right / sf + ring - pouch, bottom / sf - ring - 6f);
            // Store all sits its own width plus 8 units left of Vault, and Settings the same
            // distance left of Store all.
            if (_storeButton != null) _storeButton.anchoredPosition = _button.anchoredPosition - new Vector2(_button.sizeDelta.x + 8f, 0f);
            if (_skinButton != null && _storeButton != null) _skinButton.anchoredPosition = _storeButton.anchoredPosition - new Vector2(_storeButton.sizeDelta.x + 8f, 0f);
            if (_window.gameObject.activeSelf)
            {
                // Top of the window when not centred: 10 units below the button row.
                float fTop = bottom / sf - ring - 6f - _button.sizeDelta.y - 10f;
                // Rows that fit in 62% of the screen height after frame and chrome, clamped to
                // 3..24.
                int maxRows = Mathf.Clamp(Mathf.FloorToInt((Screen.height / sf * 0.62f - Clear * 2f - 52f) / (Slot + Gap)), 3, 24);
                // Uses _all, not _entries, so the window does not shrink and jump while a search
                // narrows the grid.
                int need = Mathf.Max(1, Mathf.CeilToInt(_all.Count / (float)Columns));
                // At least 6 rows even for a short list. 45 entries need 5 rows and get 6; 300
                // need 30 and get maxRows.
                int rowsNow = Mathf.Min(maxRows, Mathf.Max(need, 6));
                // Width is 10 slots and 9 gaps plus the padding on both sides plus 14 for the
                // scroll bar. With Slot 60 that is 636 + 2 × Clear + 14.
                float fW = Columns * (Slot + Gap) - Gap + Clear * 2f + 14f;
                // Height adds 52 for caption and status, the search row, and the footer's extra.
                float fH = rowsNow * (Slot + Gap) - Gap + Clear * 2f + 52f + SearchRow + FooterExtra;
                Vector2 px;
                // With a window size mod active, the window takes the inventory's pixel size and
                // the slot size is fitted to the width. With fW 700 and Clear 10: (700 − 20 − 14 +
                // 4) / 10 − 4 = 63, inside the 30..80 clamp.
                if (ModWindowSize.On && ModWindowSize.InventoryPx(out px))
                {
                    fW = px.x / sf;
                    fH = px.y / sf;
                    float fit = Mathf.Clamp(Mathf.Floor((fW - Clear * 2f - 14f + Gap) / Columns - Gap), 30f, 80f);
                    SetSlot(fit);
                }
                else SetSlot(60f);
                _window.sizeDelta = new Vector2(fW, fH);
                // The position is the window's top-left corner (pivot 0,1): either screen centre
                // or under the panel's left edge, plus the dragged offset.
                Vector2 wp = Centred ? new Vector2((Screen.width / sf - fW) * 0.5f, (Screen.height / sf + fH) * 0.5f) + _offset : new Vector2(left / sf - ring, fTop) + _offset;
                // At least 80 units of the window stay on screen horizontally.
                wp.x = Mathf.Clamp(wp.x, -fW + 80f, Screen.width / sf - 80f);
                // A centred or never-moved window is kept fully above the screen bottom. A moved
                // one only needs its top 80 units up, so it may hang partly off the bottom.
                wp.y = _offset == Vector2.zero || Centred
                    ? Mathf.Clamp(wp.y, Mathf.Min(fH + 8f, Screen.height / sf), Screen.height / sf)
                    : Mathf.Clamp(wp.y, 80f, Screen.height / sf);
                _window.anchoredPosition = wp;
            }
        }

        /// <summary>
        /// Changes under half a unit are ignored, so Place calling this every frame does not
        /// relayout. A real change resizes every pooled slot and forces a full redraw.
        /// </summary>
        private void SetSlot(float slot)
        {
            if (Mathf.Abs(slot - Slot) < 0.5f) return;
            Slot = slot;
            foreach (SlotParts p in _pool)
                if (p.Go != null) ((RectTransform)p.Go.transform).sizeDelta = new Vector2(Slot, Slot);
            // -1 makes DrawVisible relayout even if the scroll row is unchanged.
            _drawnFirst = -1;
            Draw();
        }

        // ── Drawing ───────────────────────────────────────────────────────────

        private void Build()
        {
            // Builds all objects once. The root survives scene loads, and visibility is switched
            // with SetActive instead of rebuilding.
            _root = new GameObject("EndlessVault");
            InventoryLook.ModRoot(0, _root);
            DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above the game's own UI.
            canvas.sortingOrder = 31510;
            _scaler = _root.AddComponent<CanvasScaler>();
            // Constant pixel size with a factor from screen height, never below 0.6: 1440 px gives
            // 1.33, 720 px gives 0.67, and 600 px stops at 0.6.
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            _scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
            _root.AddComponent<GraphicRaycaster>();

            // A button at the inventory's bottom-right edge.
            GameObject bgo = new GameObject("Btn_Vault", typeof(RectTransform), typeof(Image), typeof(Button));
            bgo.transform.SetParent(_root.transform, false);
            _button = (RectTransform)bgo.transform;
            _button.sizeDelta = new Vector2(110f, 30f);
            _button.anchorMin = _button.anchorMax = Vector2.zero;
            _button.pivot = new Vector2(1f, 1f);
            Text t = MakeText(bgo.transform, EternalLocalization.T("vault.title", "Vault"), 14, TextAnchor.MiddleCenter, VikingStyle.Title);
            RectTransform tt = t.rectTransform;
            Stretch(tt);
            Button btn = bgo.GetComponent<Button>();
            btn.targetGraphic = bgo.GetComponent<Image>();
            VikingStyle.StyleButton(btn, t, VikingStyle.ButtonBg, VikingStyle.Title, 1, 27, true);
            // The Vault button opens and closes the window.
            btn.onClick.AddListener(Toggle);
            bgo.AddComponent<TabLook>();

            GameObject sgo = new GameObject("Btn_VaultStoreAll", typeof(RectTransform), typeof(Image), typeof(Button));
            sgo.transform.SetParent(_root.transform, false);
            _storeButton = (RectTransform)sgo.transform;
            _storeButton.sizeDelta = new Vector2(110f, 30f);
            _storeButton.anchorMin = _storeButton.anchorMax = Vector2.zero;
            _storeButton.pivot = new Vector2(1f, 1f);
            Text storeLabel = MakeText(sgo.transform, EternalLocalization.T("vault.store_all", "Store all"), 14, TextAnchor.MiddleCenter, VikingStyle.Title);
            Stretch(storeLabel.rectTransform);
            Button storeBtn = sgo.GetComponent<Button>();
            storeBtn.targetGraphic = sgo.GetComponent<Image>();
            VikingStyle.StyleButton(storeBtn, storeLabel, VikingStyle.ButtonBg, VikingStyle.Title, 1, 29, true);
            // This Store all works even with the window closed; StoreAll then reports by on-screen
            // message instead of the status line.
            storeBtn.onClick.AddListener(StoreAll);
            sgo.AddComponent<TabLook>();

            GameObject kgo = new GameObject("Btn_SkinMap", typeof(RectTransform), typeof(Image), typeof(Button));
            kgo.transform.SetParent(_root.transform, false);
            _skinButton = (RectTransform)kgo.transform;
            _skinButton.sizeDelta = new Vector2(110f, 30f);
            _skinButton.anchorMin = _skinButton.anchorMax = Vector2.zero;
            _skinButton.pivot = new Vector2(1f, 1f);
            Text skinLabel = MakeText(kgo.transform, EternalLocalization.T("common.settings", "Settings"), 14, TextAnchor.MiddleCenter, VikingStyle.Title);
            Stretch(skinLabel.rectTransform);
            Button skinBtn = kgo.GetComponent<Button>();
            skinBtn.targetGraphic = kgo.GetComponent<Image>();
            VikingStyle.StyleButton(skinBtn, skinLabel, VikingStyle.ButtonBg, VikingStyle.Title, 1, 31, true);
            // Opens the settings panel, passing the root so the panel knows this canvas.
            skinBtn.onClick.AddListener(() => TreeSettingsPanel.ToggleSkinMap((RectTransform)_root.transform));
            kgo.AddComponent<TabLook>();

            // DropTarget on the window background takes drops of held items and wheel scrolling
            // outside the slots.
            GameObject wgo = new GameObject("VaultWindow", typeof(RectTransform), typeof(Image), typeof(DropTarget));
            wgo.transform.SetParent(_root.transform, false);

            _window = (RectTransform)wgo.transform;
            _window.anchorMin = _window.anchorMax = Vector2.zero;

            // Top-left pivot matches the top-left position Place computes.
            _window.pivot = new Vector2(0f, 1f);

            InventoryLook.MatchInventory(wgo.GetComponent<Image>(), _window, 9, FrameBand, 5f);
            Text caption = MakeText(wgo.transform, EternalLocalization.T("vault.title", "Vault"), 18, TextAnchor.MiddleLeft, VikingStyle.Title);
            Pin(caption.rectTransform, Clear, -Clear + 2f, new Vector2(120f, 24f));

            _status = MakeText(wgo.transform, "", 13, TextAnchor.MiddleRight, VikingStyle.Dim);
            RectTransform sr = _status.rectTransform;
            // Bottom-right, so the status sits at the window's lower right beside the footer.
            sr.pivot = new Vector2(1f, 0f);
            sr.anchorMin = sr.anchorMax = new Vector2(1f, 0f);
            sr.anchoredPosition = new Vector2(-Clear, Clear - 2f);
            sr.sizeDelta = new Vector2(230f, 20f);
            _status.horizontalOverflow = HorizontalWrapMode.Overflow;
            _status.verticalOverflow = VerticalWrapMode.Truncate;
            // One line always: shrink the text so it fits instead of wrapping under itself.
            _status.resizeTextForBestFit = true; _status.resizeTextMinSize = 8; _status.resizeTextMaxSize = 13;

            VikingStyle.CloseX((RectTransform)wgo.transform, Close, Clear - 4f);

            // RectMask2D clips the slots. The insets leave room for the caption and search row
            // above, the footer below, and the scroll bar on the right.
            GameObject view = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            view.transform.SetParent(wgo.transform, false);
            _viewport = (RectTransform)view.transform;
            _viewport.anchorMin = Vector2.zero; _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = new Vector2(Clear, Clear + 22f + FooterExtra);
            _viewport.offsetMax = new Vector2(-Clear - Bar - 6f, -Clear - 26f - SearchRow);
            view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f); // must be hit-testable
            GameObject cgo = new GameObject("Content", typeof(RectTransform));
            cgo.transform.SetParent(view.transform, false);
            _content = (RectTransform)cgo.transform;
            // Anchored to the viewport's top at full width. Draw sets the height, and scrolling
            // moves anchoredPosition.y, where positive means further down the list.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = new Vector2(0f, 100f);

            // A scroll bar along the right edge: the rows past the ones that fit are
            // reached by dragging it or with the mouse wheel.
            GameObject track = new GameObject("ScrollTrack", typeof(RectTransform), typeof(Image), typeof(BarDrag));
            // The track spans exactly the viewport's height, so handle proportions match the
            // visible share of the content.
            track.transform.SetParent(wgo.transform, false);
            _track = (RectTransform)track.transform;
            _track.anchorMin = new Vector2(1f, 0f); _track.anchorMax = new Vector2(1f, 1f);
            _track.pivot = new Vector2(1f, 0.5f);
            _track.offsetMin = new Vector2(-Clear - Bar, Clear + 22f + FooterExtra);
            _track.offsetMax = new Vector2(-Clear, -Clear - 26f - SearchRow);
            track.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(track.transform, false);
            _handle = (RectTransform)handleGo.transform;
            // Top-anchored: ScrollBar sets the handle's height and its downward offset.
            _handle.anchorMin = new Vector2(0f, 1f); _handle.anchorMax = new Vector2(1f, 1f);
            _handle.pivot = new Vector2(0.5f, 1f);
            Image handle = handleGo.GetComponent<Image>();
            handle.color = new Color(0.62f, 0.45f, 0.26f, 0.95f);
            // The handle takes no pointer hits, so presses on it reach the track's BarDrag too.
            handle.raycastTarget = false;

            // A search box above the slots: blank shows everything. The entries' names
            // are already in memory, so narrowing is instant and costs no round trip.
            GameObject sgo2 = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(InputField));
            // The search field sits between the caption line and the top of the viewport.
            sgo2.transform.SetParent(wgo.transform, false);

            RectTransform sr2 = (RectTransform)sgo2.transform;
            sr2.anchorMin = new Vector2(0f, 1f); sr2.anchorMax = new Vector2(1f, 1f);
            sr2.pivot = new Vector2(0.5f, 1f);
            sr2.offsetMin = new Vector2(Clear, -Clear - 26f - SearchRow + 2f);
            sr2.offsetMax = new Vector2(-Clear, -Clear - 28f);
            Image sbg = sgo2.GetComponent<Image>();
            sbg.color = new Color(0f, 0f, 0f, 0.4f);
            Outline searchFrame = sgo2.AddComponent<Outline>();
            searchFrame.effectColor = SlotEdge; searchFrame.effectDistance = new Vector2(1.5f, -1.5f);

            // The word goes in a child with its own rect so the clear button can sit
            // at the field's right edge without the two overlapping:
            Text stext = MakeText(sgo2.transform, "", 15, TextAnchor.MiddleLeft, VikingStyle.TextCol);
            // Rich text off, so typed angle brackets show as typed instead of being read as
            // markup.
            stext.supportRichText = false;
            stext.horizontalOverflow = HorizontalWrapMode.Wrap;
            Stretch(stext.rectTransform);
            stext.rectTransform.offsetMin = new Vector2(8f, 1f);
            // The 32-unit right inset keeps typed text clear of the X button.
            stext.rectTransform.offsetMax = new Vector2(-32f, -1f);
            Text sph = MakeText(sgo2.transform, EternalLocalization.T("common.search", "Search"), 15, TextAnchor.MiddleLeft, VikingStyle.Dim);
            sph.fontStyle = FontStyle.Italic;
            Stretch(sph.rectTransform);
            sph.rectTransform.offsetMin = new Vector2(8f, 1f);
            sph.rectTransform.offsetMax = new Vector2(-8f, -1f);
            // The italic placeholder shows "Search" only while the field is empty.
            _search = sgo2.GetComponent<InputField>();
            _search.textComponent = stext;
            _search.placeholder = sph;
            _search.targetGraphic = sbg;
            _search.lineType = InputField.LineType.SingleLine;
            _search.caretColor = VikingStyle.Title; _search.selectionColor = new Color(0.62f, 0.45f, 0.26f, 0.5f);

            // "X" clears the search, shown only while there is something to clear:
            GameObject xgo = new GameObject("Clear", typeof(RectTransform), typeof(Image), typeof(Button));
            xgo.transform.SetParent(sgo2.transform, false);
            RectTransform xr = (RectTransform)xgo.transform;
            xr.pivot = new Vector2(1f, 0.5f);
            xr.anchorMin = xr.anchorMax = new Vector2(1f, 0.5f);
            xr.sizeDelta = new Vector2(22f, 22f);
            xr.anchoredPosition = new Vector2(-4f, 0f);
            Image xbg = xgo.GetComponent<Image>();
            xbg.color = new Color(0f, 0f, 0f, 0.01f);
            Text xtext = MakeText(xgo.transform, "X", 16, TextAnchor.MiddleCenter, VikingStyle.Dim);
            xtext.fontStyle = FontStyle.Bold;
            Stretch(xtext.rectTransform);
            Button xbtn = xgo.GetComponent<Button>();
            xbtn.targetGraphic = xbg;
            ColorBlock xcb = xbtn.colors;
            xcb.highlightedColor = new Color(1f, 0.8f, 0.5f, 0.25f);
            xcb.pressedColor = new Color(1f, 0.8f, 0.5f, 0.40f);
            xbtn.colors = xcb;
            // Clears the text, drops keyboard focus and filters again.
            xbtn.onClick.AddListener(() =>
            {
                _search.text = "";
                _search.DeactivateInputField();
                Filter();
            });
            // Hidden until there is text; onValueChanged shows it.
            xgo.SetActive(false);
            // Every keystroke refilters the list held in memory and shows or hides the X.
            _search.onValueChanged.AddListener(v =>
            {
                xgo.SetActive(!string.IsNullOrEmpty(v));
                Filter();
            });

            // Store everything you carry, bar what is worn, the hotbar row, food, tools,
            // coins and thunderstones, as the settings say.
            GameObject q = new GameObject("Btn_StoreAll", typeof(RectTransform), typeof(Image), typeof(Button));
            // The window's own Store all, top right, 32 units in from the edge to clear the close
            // X.
            q.transform.SetParent(wgo.transform, false);
            RectTransform qr = (RectTransform)q.transform;
            qr.pivot = new Vector2(1f, 1f);
            qr.anchorMin = qr.anchorMax = new Vector2(1f, 1f);
            qr.anchoredPosition = new Vector2(-Clear - 32f, -Clear + 4f);
            qr.sizeDelta = new Vector2(104f, 26f);
            Text qt = MakeText(q.transform, EternalLocalization.T("vault.store_all", "Store all"), 14, TextAnchor.MiddleCenter, VikingStyle.TextCol);
            Stretch(qt.rectTransform);
            Button qb = q.GetComponent<Button>();
            qb.targetGraphic = q.GetComponent<Image>();
            VikingStyle.StyleButton(qb, qt, VikingStyle.ButtonBg, VikingStyle.TextCol, 0, 0, true);
            qb.onClick.AddListener(StoreAll);

            // Take all: everything you could carry of what IS shown (so type a
            // search first to keep it to one kind).
            GameObject k = new GameObject("Btn_TakeAll", typeof(RectTransform), typeof(Image), typeof(Button));
            k.transform.SetParent(wgo.transform, false);
            RectTransform kr = (RectTransform)k.transform;
            kr.pivot = new Vector2(1f, 1f);
            kr.anchorMin = kr.anchorMax = new Vector2(1f, 1f);
            // Buttons step 112 units left: Store all, then Take all, then the mode button.
            kr.anchoredPosition = new Vector2(-Clear - 32f - 112f, -Clear + 4f);
            kr.sizeDelta = new Vector2(104f, 26f);
            Text ktxt = MakeText(k.transform, EternalLocalization.T("vault.take_all", "Take all"), 14, TextAnchor.MiddleCenter, VikingStyle.TextCol);
            Stretch(ktxt.rectTransform);
            Button kb = k.GetComponent<Button>();
            kb.targetGraphic = k.GetComponent<Image>();
            VikingStyle.StyleButton(kb, ktxt, VikingStyle.ButtonBg, VikingStyle.TextCol, 0, 0, true);
            // Takes what the current search and kind show.
            kb.onClick.AddListener(TakeShown);

            GameObject bgo2 = new GameObject("Btn_VaultMode", typeof(RectTransform), typeof(Image), typeof(Button));
            bgo2.transform.SetParent(wgo.transform, false);
            RectTransform kr2 = (RectTransform)bgo2.transform;
            kr2.pivot = new Vector2(1f, 1f);
            kr2.anchorMin = kr2.anchorMax = new Vector2(1f, 1f);
            kr2.anchoredPosition = new Vector2(-Clear - 32f - 224f, -Clear + 4f);
            kr2.sizeDelta = new Vector2(124f, 26f);
            _modeText = MakeText(bgo2.transform, EternalLocalization.T("vault.show_all", "Show: All"), 14, TextAnchor.MiddleCenter, VikingStyle.TextCol);
            Stretch(_modeText.rectTransform);
            Button modeBtn = bgo2.GetComponent<Button>();
            modeBtn.targetGraphic = bgo2.GetComponent<Image>();
            VikingStyle.StyleButton(modeBtn, _modeText, VikingStyle.ButtonBg, VikingStyle.TextCol, 0, 0, true);
            // Best-fit shrinks long labels such as "Worlds: Legendary" to fit the 124-unit button.
            _modeText.resizeTextForBestFit = true; _modeText.resizeTextMinSize = 9; _modeText.resizeTextMaxSize = 14;
            GameObject modePrefab = TooltipPrefab();
            // The tooltip component is added only when the game's tooltip prefab was found.
            if (modePrefab != null) { _modeTip = bgo2.AddComponent<UITooltip>(); _modeTip.m_tooltipPrefab = modePrefab; }
            UpdateModeText();
            // Right-click steps back through the kinds:
            bgo2.AddComponent<RightClickBack>().Back = () =>
            {
                // Adding KindCount − 1 steps back without a negative modulo: with 11 kinds, kind 0
                // goes to 10.
                _kind = (_kind + KindCount - 1) % KindCount;
                UpdateModeText();
                Filter();
            };
            modeBtn.onClick.AddListener(() =>
            {
                // Shift + click switches to and from the Worlds:
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    // Entering Worlds needs TravelStash permission, but leaving is always allowed.
                    if (!TravelMode && !TravelStash.Allowed)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, TravelStash.WhyNot);
                        return;
                    }
                    TravelMode = !TravelMode;
                    UpdateModeText();
                    // The old list is dropped at once, so entries from the other source never show
                    // under the new label.
                    _all.Clear(); Filter();
                    Ask();
                    return;
                }
                // A plain click moves to the next kind, wrapping to All.
                _kind = (_kind + 1) % KindCount;
                UpdateModeText();
                Filter();
            });

            // Bottom line of the window: the hint, or the hovered item's details.
            _footer = MakeText(wgo.transform, "", 13, TextAnchor.MiddleLeft, VikingStyle.Dim);
            _footer.rectTransform.anchorMin = new Vector2(0f, 0f); _footer.rectTransform.anchorMax = new Vector2(1f, 0f);
            _footer.rectTransform.pivot = new Vector2(0.5f, 0f);
            _footer.rectTransform.offsetMin = new Vector2(Clear, Clear - 2f);
            _footer.rectTransform.offsetMax = new Vector2(-Clear, Clear + 20f + FooterExtra);
            _footer.text = Hint;

            // Built closed; Toggle opens it.
            _window.gameObject.SetActive(false);
        }

        // One slot cell and its parts; slots are made the first time the list is that
        // long and kept after that, instead of being rebuilt on each draw.
        private sealed class SlotParts
        {
            /// <summary>
            /// The slot object, its icon, the stack and quality labels, its pointer handler, and
            /// the outline that hover lights up.
            /// </summary>
            public GameObject Go;
            public Image Icon;
            public Text Stack;
            public Text Quality;
            public SlotView View;
            public Outline Border;
        }

        /// <summary>
        /// Only grows. Pool slot i shows entry _drawnFirst + i, and slots past the drawn count are
        /// hidden.
        /// </summary>
        private readonly List<SlotParts> _pool = new List<SlotParts>();
        /// <summary>
        /// What DrawVisible last laid out; -1 forces the next call to relayout.
        /// </summary>
        private int _drawnFirst = -1;
        private int _drawnCount = -1;

        /// <summary>
        /// Makes one slot under the content; the icon, counts and entry are filled in later by
        /// DrawVisible.
        /// </summary>
        private SlotParts NewSlot()
        {
            GameObject go = new GameObject("Slot", typeof(RectTransform), typeof(Image), typeof(Outline), typeof(SlotView));
            go.transform.SetParent(_content, false);
            // The slot's item tooltip. Tried here rather than at Build: the very first
            // Vault window can be built before the inventory window has one to copy.
            try
            {
                // TooltipPrefab keeps retrying while the inventory screen does not exist yet. Once
                // it has looked there, a null answer is final.
                UnityEngine.GameObject tipPrefab = TooltipPrefab();
                if (tipPrefab != null)
                {
                    UITooltip ut = go.AddComponent<UITooltip>();
                    ut.m_tooltipPrefab = tipPrefab;
                    go.GetComponent<SlotView>().Tip = ut;
                }
            }
            catch { }
            RectTransform rt = (RectTransform)go.transform;
            // Top-left pivot and anchor, so a slot's position is simply column × cell and −row ×
            // cell.
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(Slot, Slot);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            Outline frame = go.GetComponent<Outline>();
            frame.effectColor = SlotEdge;
            frame.effectDistance = new Vector2(1.5f, -1.5f);
            // The outline keeps its own alpha instead of the slot's dark background alpha.
            frame.useGraphicAlpha = false;

            GameObject ig = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            ig.transform.SetParent(go.transform, false);
            Image icon = ig.GetComponent<Image>();
            icon.preserveAspect = true;
            // The icon takes no hits, so clicks, hover and drags land on the slot's SlotView.
            icon.raycastTarget = false;
            RectTransform ir = icon.rectTransform;
            ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
            ir.offsetMin = new Vector2(6f, 6f); ir.offsetMax = new Vector2(-6f, -6f);
            Text stack = MakeText(go.transform, "", 13, TextAnchor.LowerRight, Color.white);
            // The counts sit over the icon art, so they carry their own shadow.
            stack.gameObject.AddComponent<Outline>().effectColor = Color.black;
            // Both labels fill the slot with a 3-unit margin: the stack anchors bottom-right, the
            // quality top-left.
            Stretch(stack.rectTransform, 3f);
            Text quality = MakeText(go.transform, "", 13, TextAnchor.UpperLeft, new Color(1f, 0.85f, 0.4f));
            quality.gameObject.AddComponent<Outline>().effectColor = Color.black;
            Stretch(quality.rectTransform, 3f);

            // The view gets the outline so hover can restyle it.
            SlotView view = go.GetComponent<SlotView>();
            view.Border = frame;
            return new SlotParts { Go = go, Icon = icon, Stack = stack, Quality = quality, View = view, Border = frame };
        }

        /// <summary>
        /// Sizes the content for the whole list. For example, 25 entries give 3 rows, which is 192
        /// units with Slot 60 and Gap 4. Then it forces a relayout of the visible rows.
        /// </summary>
        private void Draw()
        {
            if (_content == null) return;
            int rows = Mathf.Max(1, Mathf.CeilToInt(_entries.Count / (float)Columns));
            _content.sizeDelta = new Vector2(0f, rows * (Slot + Gap));
            // The list changed, so even the same scroll row must be rebound.
            _drawnFirst = -1; // whatever the new list holds
            DrawVisible();
            // "Your chests are empty." replaces a "0 stack(s)" status only when no request is
            // pending.
            if (_entries.Count == 0 && _askedAt < 0f && _status != null && _status.text.StartsWith("0 stack"))
                SetStatus("Your chests are empty.");
        }

        /// <summary>Draw only the rows the viewport can show at the current scroll
        /// spot, reusing slot cells instead of making and destroying hundreds.</summary>
        private void DrawVisible()
        {
            // Nothing to draw before Build.
            if (_content == null || _viewport == null) return;
            float cell = Slot + Gap;
            float vh = Mathf.Max(cell, _viewport.rect.height);
            // One spare row above the first visible one. A scroll of 200 with a 64-unit cell gives
            // floor(3.1) − 1 = row 2.
            int first = Mathf.Max(0, Mathf.FloorToInt(_content.anchoredPosition.y / cell) - 1);
            // A 400-unit viewport gives ceil(6.25) + 3 = 10 rows, so at most 100 slots.
            int slots = Mathf.CeilToInt(vh / cell) + 3; // partial rows at both edges
            int f = first * Columns;
            // With 150 entries and f = 20: min(100, 130) = 100 slots drawn.
            int count = Mathf.Min(slots * Columns, Mathf.Max(0, _entries.Count - f));
            // Same first index and count means no layout work, so calling this every frame stays
            // cheap.
            if (f == _drawnFirst && count == _drawnCount) return;
            _drawnFirst = f;
            _drawnCount = count;

            while (_pool.Count < count) _pool.Add(NewSlot());
            for (int i = 0; i < _pool.Count; i++)
            {
                SlotParts p = _pool[i];
                // Pool slots are reused in order for entries f, f+1, and so on.
                int idx = f + i;
                if (i >= count)
                {
                    if (p.Go.activeSelf) p.Go.SetActive(false);
                    continue;
                }
                Vault.Entry e = _entries[idx];
                if (!p.Go.activeSelf) p.Go.SetActive(true);
                ((RectTransform)p.Go.transform).anchoredPosition =
                    new Vector2((idx % Columns) * (Slot + Gap), -(idx / Columns) * (Slot + Gap));
                // Icon lookups that throw leave the slot with no sprite instead of stopping the
                // loop.
                try { p.Icon.sprite = e.Item.GetIcon(); }
                catch { p.Icon.sprite = null; }
                // The count shows for anything stackable, or for any stack above 1.
                p.Stack.text = e.Item.m_shared.m_maxStackSize > 1 || e.Item.m_stack > 1 ? e.Item.m_stack.ToString() : "";
                // The quality number shows only for items that can be upgraded.
                p.Quality.text = e.Item.m_shared.m_maxQuality > 1 ? e.Item.m_quality.ToString() : "";
                // Binding the entry is what click, hover, drag and tooltip read.
                p.View.Entry = e;
            }
        }

        // ── Item tooltips ─────────────────────────────────────────────────────

        /// <summary>The item tooltip prefab the game's own inventory grid uses. Looked
        /// for once the inventory window exists; null if none was found.</summary>
        private static GameObject TooltipPrefab()
        {
            // Without the inventory screen it returns null and leaves _tipLooked unset, so a later
            // call searches again.
            if (_tipPrefab != null || _tipLooked) return _tipPrefab;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return null;
            _tipLooked = true;
            // Prefers the tooltip on the player's grid and falls back to any tooltip under the
            // inventory screen.
            InventoryGrid grid = Fast.Field<InventoryGrid>(gui, "m_playerGrid");
            UITooltip tip = grid != null ? grid.GetComponentInChildren<UITooltip>(true) : null;
            if (tip == null) tip = gui.GetComponentInChildren<UITooltip>(true);
            if (tip != null) _tipPrefab = tip.m_tooltipPrefab;
            if (_tipPrefab == null)
                BrareViaPlugin.Log.LogInfo("Vault: no item tooltip found to copy; the line at the bottom names the item.");
            return _tipPrefab;
        }

        /// <summary>A slot's tooltip copies the item tooltip the game's own grid uses when
        /// holding the cursor over that item in the inventory: the same frame, title and
        /// description. Not found means the item's own tooltip text is used.</summary>
        private static void FillTip(UITooltip tip, Vault.Entry e)
        {
            // The reflection lookups run once, on the first hover.
            if (tip == null || e?.Item == null) return;
            try
            {
                if (!_tipMethodsLooked)
                {
                    _tipMethodsLooked = true;
                    _createTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip",
                        new Type[] { typeof(ItemDrop.ItemData), typeof(UITooltip) });
                    // The first declared instance GetTooltip whose parameters all have defaults,
                    // so it can be called with those defaults.
                    _getTip = System.Linq.Enumerable.FirstOrDefault(
                        AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)),
                        m => m.Name == "GetTooltip" && !m.IsStatic
                             && System.Linq.Enumerable.All(m.GetParameters(), p => p.HasDefaultValue));
                }
                InventoryGrid grid = InventoryGui.instance != null
                    ? Fast.Field<InventoryGrid>(InventoryGui.instance, "m_playerGrid") : null;
                // The grid's own builder fills the tooltip exactly as it does for the inventory.
                if (_createTip != null && grid != null)
                    _createTip.Invoke(grid, new object[] { e.Item, tip });
                else
                {
                    // The grid method is the game's own unless a mod patch changed its
                    // shape; then the item's own tooltip builder (defaults filled in).
                    string built = "";
                    if (_getTip != null)
                        built = _getTip.Invoke(e.Item, System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Select(_getTip.GetParameters(), p => p.DefaultValue))) as string;
                    // Titled with the raw name token; an empty body when no builder was found.
                    tip.Set(e.Item.m_shared.m_name, built ?? "");
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Vault: tooltip: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the hovered entry's details in the footer; null puts the hint back.
        /// </summary>
        internal static void Hover(Vault.Entry e)
        {
            if (_inst == null || _inst._footer == null) return;
            if (e == null) { _inst._footer.text = Hint; return; }
            string name = Vault.Localize(e.Item.m_shared.m_name);
            string quality = e.Item.m_shared.m_maxQuality > 1 ? string.Format(" (quality {0})", e.Item.m_quality) : "";
            // When KeyGate blocks the item, its reason is added on a second line in orange.
            string locked = KeyGate.Allowed(e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "", out string why)
                ? "" : "\n<color=#ff8a65>" + why + "</color>";
            // For example, "Wood x100 · in 2 chests" for a merged row.
            _inst._footer.text = string.Format("{0} x{1}{2}  ·  in {3}{4}", name, e.Item.m_stack, quality, e.ChestName, locked);
        }

        /// <summary>
        /// Ctrl belongs to window dragging and Ctrl + click storing, so plain clicks check it.
        /// </summary>
        private static bool CtrlHeld => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        // ── Taking ────────────────────────────────────────────────────────────

        internal static void Click(Vault.Entry e, PointerEventData.InputButton button)
        {
            // Ignored with Ctrl held, or when the press just dragged the window.
            if (_inst == null || CtrlHeld || _inst._moved) return;
            // A slot click while holding an inventory item stores that item instead of taking.
            if (TryStoreDragged()) return;
            if (e == null || Vault.Busy) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!KeyGate.Allowed(e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "", out string why))
            {
                p.Message(MessageHud.MessageType.Center, why);
                return;
            }
            if (e.Members != null) { ClickStacked(e, button, p); return; }
            // Right-click takes half, rounded up and at least 1: 7 gives 4, and 1 gives 1. A left
            // click takes the whole stack.
            int amount = button == PointerEventData.InputButton.Right
                ? Mathf.Max(1, Mathf.CeilToInt(e.Item.m_stack / 2f)) : e.Item.m_stack;
            // A probe copy of the wanted amount checks room first, so a take that cannot fit is
            // never sent.
            ItemDrop.ItemData probe = e.Item.Clone();
            probe.m_stack = amount;
            if (!p.GetInventory().CanAddItem(probe))
            {
                p.Message(MessageHud.MessageType.Center, EternalLocalization.T("inventory.no_room", "No room in your inventory."));
                return;
            }
            _inst.SetStatus("Taking...");
            // The status shows until the Vault answers with a new list.
            Vault.RequestTake(e, amount);
        }

        /// <summary>A stacked row: right-click takes half a stack, a left click asks how many.</summary>
        private static void ClickStacked(Vault.Entry row, PointerEventData.InputButton button, Player p)
        {
            // One full stack is the cap for the defaults offered; the full total is still allowed.
            int max = Mathf.Max(1, row.Item.m_shared.m_maxStackSize);
            if (button == PointerEventData.InputButton.Right)
            {
                // Half of min(total, one stack): 250 stored with stacks of 100 gives 50.
                TakeStacked(row, Mathf.Max(1, Mathf.CeilToInt(Mathf.Min(row.Item.m_stack, max) / 2f)));
                return;
            }
            // The dialog's default is one full stack, and its maximum is everything stored.
            _inst.AskAmount(row, Mathf.Min(row.Item.m_stack, max), row.Item.m_stack);
        }

        /// <summary>Taking with the mouse gives the pile, so it is shared out over the
        /// pieces it stands for, largest first, until none are wanted any more.</summary>
        private static void TakeStacked(Vault.Entry row, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || row?.Members == null || Vault.Busy) return;
            // Keeps the amount between 1 and the row's total.
            amount = Mathf.Clamp(amount, 1, Mathf.Max(1, row.Item.m_stack));
            ItemDrop.ItemData probe = row.Item.Clone();
            probe.m_stack = amount;
            if (!p.GetInventory().CanAddItem(probe))
            {
                p.Message(MessageHud.MessageType.Center, EternalLocalization.T("inventory.no_room", "No room in your inventory."));
                return;
            }
            List<(Vault.Entry, int)> wanted = new List<(Vault.Entry, int)>();
            int left = amount;
            // Largest pieces first. Taking 120 from pieces of 100, 50 and 30 gives 100 from the
            // first and 20 from the second.
            foreach (Vault.Entry m in row.Members.OrderByDescending(x => x.Item.m_stack))
            {
                if (left <= 0) break;
                if (m?.Item == null || m.Item.m_stack <= 0) continue;
                int take = Mathf.Min(left, m.Item.m_stack);
                wanted.Add((m, take));
                left -= take;
            }
            if (wanted.Count == 0) return;
            _inst.SetStatus("Taking...");
            // When TakeMany refuses, the grid is left as it is. Otherwise it is refiltered and a
            // refresh is scheduled through Changed.
            if (!Vault.TakeMany(wanted, null)) return;
            _inst.Filter();
            Changed();
        }

        /// <summary>
        /// Destroys the overlay and its field together; with none open it does nothing.
        /// </summary>
        private void HideAsk()
        {
            if (_askGo != null)
            {
                Destroy(_askGo);
                _askGo = null;
                _askInput = null;
            }
        }

        /// <summary>How many, asked for a stacked row.</summary>
        private void AskAmount(Vault.Entry row, int def, int max)
        {
            // The dialog needs the window to cover.
            if (_window == null) return;
            HideAsk();
            GameObject go = new GameObject("VaultAsk", typeof(RectTransform), typeof(Image));
            // Stretched over the whole window at 50% black, so the slots beneath cannot be clicked
            // until it closes.
            go.transform.SetParent(_window, false);
            _askGo = go;
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);

            // A box of its own, in the mod's look, rather than the game's grey dialogs:
            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
            box.transform.SetParent(go.transform, false);
            RectTransform b = (RectTransform)box.transform;
            b.anchorMin = b.anchorMax = new Vector2(0.5f, 0.5f);
            b.pivot = new Vector2(0.5f, 0.5f);
            b.anchoredPosition = Vector2.zero;
            b.sizeDelta = new Vector2(320f, 150f);
            box.GetComponent<Image>().color = new Color(0.035f, 0.075f, 0.12f, 0.99f);
            Outline frame = box.GetComponent<Outline>();
            frame.effectColor = new Color(0.18f, 0.62f, 1f, 0.90f);
            frame.effectDistance = new Vector2(2f, -2f);
            string name = Vault.Localize(row.Item.m_shared.m_name);
            string tailText = "Take how many " + name + "?\n" + max + " in your chests";
            Text title = MakeText(b, tailText, 14, TextAnchor.MiddleCenter, new Color(0.88f, 0.94f, 1f));
            RectTransform tr = title.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.anchoredPosition = new Vector2(0f, -10f);
            tr.sizeDelta = new Vector2(296f, 42f);

            GameObject fieldGo = new GameObject("Amount", typeof(RectTransform), typeof(Image), typeof(InputField));
            fieldGo.transform.SetParent(box.transform, false);
            RectTransform fr = (RectTransform)fieldGo.transform;
            fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 1f);
            fr.pivot = new Vector2(0.5f, 1f);
            fr.anchoredPosition = new Vector2(0f, -58f);
            fr.sizeDelta = new Vector2(120f, SearchRow);
            Image fbg = fieldGo.GetComponent<Image>();
            fbg.color = new Color(0.020f, 0.045f, 0.080f, 1f);
            Text ftext = MakeText(fr, "", 16, TextAnchor.MiddleCenter, Color.white);
            ftext.supportRichText = false;
            RectTransform tt = ftext.rectTransform;
            tt.anchorMin = Vector2.zero; tt.anchorMax = Vector2.one;
            tt.offsetMin = new Vector2(6f, 2f); tt.offsetMax = new Vector2(-6f, -2f);
            InputField input = fieldGo.GetComponent<InputField>();
            input.textComponent = ftext;
            input.targetGraphic = fbg;
            input.contentType = InputField.ContentType.IntegerNumber;
            // Seven digits, and integers only.
            input.characterLimit = 7;
            // Opens with the default, already clamped to 1..max.
            input.text = Mathf.Clamp(def, 1, max).ToString();
            _askInput = input;

            Action accept = () =>
            {
                // Text that does not parse falls back to the default, and the result is clamped to
                // 1..max.
                if (!int.TryParse(input.text, out int n)) n = def;
                n = Mathf.Clamp(n, 1, max);
                HideAsk();
                TakeStacked(row, n);
            };
            // onEndEdit also fires when focus is lost, so only Enter or keypad Enter accepts.
            input.onEndEdit.AddListener(v =>
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    accept();
            });
            AskButton(b, "Take", new Vector2(-100f, FrameBand), accept);
            // "All" only fills in the maximum; Take still has to be pressed.
            AskButton(b, "All", new Vector2(0f, FrameBand), () => { input.text = max.ToString(); });
            AskButton(b, "Cancel", new Vector2(100f, FrameBand), HideAsk);
            // Focused at once, so the number can be typed without a click.
            input.Select();
            input.ActivateInputField();
        }

        /// <summary>
        /// One of the dialog's buttons, bottom-centred at pos, in the dialog's blue look.
        /// </summary>
        private static void AskButton(RectTransform parent, string label, Vector2 pos, Action click)
        {
            GameObject g = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            g.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)g.transform;
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(88f, 32f);
            Image img = g.GetComponent<Image>();
            img.color = new Color(0.035f, 0.120f, 0.240f, 0.96f);
            Outline frame = g.AddComponent<Outline>();
            frame.effectColor = new Color(0.18f, 0.62f, 1f, 0.98f);
            frame.effectDistance = new Vector2(1.5f, -1.5f);
            Text t = MakeText(rt, label, 14, TextAnchor.MiddleCenter, new Color(0.68f, 0.90f, 1f));
            RectTransform tt = t.rectTransform;
            tt.anchorMin = Vector2.zero; tt.anchorMax = Vector2.one;
            tt.offsetMax = tt.offsetMin = Vector2.zero;
            Button b = g.GetComponent<Button>();
            b.targetGraphic = img;
            ColorBlock cb = b.colors;
            cb.highlightedColor = new Color(0.45f, 0.82f, 1f);
            cb.pressedColor = new Color(0.2f, 0.58f, 1f);
            cb.colorMultiplier = 1.35f;
            b.colors = cb;
            b.onClick.AddListener(() => click());
        }

        // ── Storing ───────────────────────────────────────────────────────────

        /// <summary>Drop everything in your hand (an inventory drag) into the Vault.</summary>
        internal static bool TryStoreDragged()
        {
            // Reads the inventory's drag state. Returns true when the click was handled, even if
            // only by waiting while the Vault is busy. Returns false when nothing from the
            // player's own inventory is held.
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (gui == null || p == null) return false;
            Traverse t = Traverse.Create(gui);
            ItemDrop.ItemData item = t.Field("m_dragItem").GetValue<ItemDrop.ItemData>();
            if (item == null) return false;
            Inventory from = t.Field("m_dragInventory").GetValue<Inventory>();
            // The dragged amount when that field exists, otherwise the whole stack.
            int n = t.Field("m_dragAmount").FieldExists() ? t.Field("m_dragAmount").GetValue<int>() : item.m_stack;
            if (from == null || from != p.GetInventory()) return false;
            // The click is taken, but the item stays in hand until the Vault is free.
            if (Vault.Busy) return true;   // your hand waits
            n = Mathf.Clamp(n, 1, item.m_stack);
            // Unequipped before removal, so the player is not left wearing an item that has been
            // removed.
            if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
            // The clone carries the amount actually sent: a held 20 of a 50 stack sends 20 and
            // leaves 30.
            ItemDrop.ItemData stored = item.Clone();
            stored.m_stack = n;
            // If removal fails nothing is sent, but the click still counts as handled.
            if (!from.RemoveItem(item, n)) return true;
            // Clears the hand through the inventory's SetupDragItem; a failure only leaves the
            // held icon behind.
            try { AccessTools.Method(typeof(InventoryGui), "SetupDragItem")?.Invoke(gui, new object[] { null, null, 1 }); }
            catch { }
            _inst?.SetStatus("Storing...");
            Vault.RequestPut(new List<ItemDrop.ItemData> { stored });
            return true;
        }

        /// <summary>Wrap InventoryGui.OnSelectedItem so Ctrl + click on an item that is
        /// <i>already in the player inventory</i> stores it in the Vault instead of
        /// picking it up. The modifier is required because otherwise every equip / use /
        /// double-click would be hijacked.</summary>
        public static void ApplyPatches(Harmony h)
        {
            // Looked up by name; if it is missing, Ctrl + click storing is off and the rest works.
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
            if (m != null)
                h.SafePatch(m, prefix: new HarmonyMethod(typeof(VaultUI).GetMethod("SelectedItemPrefix")) { priority = Priority.High });
            else
                BrareViaPlugin.Log.LogWarning("Vault: InventoryGui.OnSelectedItem not found; Ctrl + click does not store items.");
        }

        /// <summary>
        /// Runs before the game handles an inventory click. Returning true lets the game continue,
        /// and false swallows the click.
        /// </summary>
        public static bool SelectedItemPrefix(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1)
        {
            InventoryGrid dragGrid = __0;
            ItemDrop.ItemData dragItem = __1;
            try
            {
                // Acts only with the window open, an item clicked and Ctrl held; everything else
                // is the game's usual click.
                if (_inst == null || !_inst._open || dragItem == null || !CtrlHeld) return true;
                Player p = Player.m_localPlayer;
                if (p == null || dragGrid == null || dragGrid.GetInventory() != p.GetInventory())
                    return true; // only our own inventory: containers and crafting output keep working
                // Already holding something? Let the game place it first.
                if (Fast.Field<ItemDrop.ItemData>(__instance, "m_dragItem") != null) return true;
                // While busy, the click is swallowed and nothing moves.
                if (Vault.Busy) return false; // one Ctrl + click at a time

                if (p.IsItemEquiped(dragItem)) p.UnequipItem(dragItem, false);
                Inventory inv = p.GetInventory();
                ItemDrop.ItemData stored = dragItem.Clone(); // the server makes the real item from this
                // Removes the whole stack; the clone taken just before is what gets sent.
                if (!inv.RemoveItem(dragItem)) return false;
                _inst.SetStatus("Storing...");
                Vault.RequestPut(new List<ItemDrop.ItemData> { stored });
                return false;
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Vault: Ctrl + click: " + ex.Message);
                return true;
            }
        }

        /// <summary>Take every shown stack that fits, tried first on a copy of the inventory.</summary>
        private void TakeShown()
        {
            // Takes every shown piece that fits, testing each against a copy of the inventory
            // first.
            Player p = Player.m_localPlayer;
            if (p == null || _entries.Count == 0) return;
            if (Vault.Busy)
            {
                p.Message(MessageHud.MessageType.Center, EternalLocalization.T("vault.busy", "The Vault is busy; try again in a moment."));
                return;
            }
            Inventory inv = p.GetInventory();
            // A same-size scratch inventory filled with clones. Each CanAddItem and AddItem then
            // sees the pieces accepted before it, without touching the real inventory.
            Inventory trial = new Inventory("trial", null, inv.GetWidth(), inv.GetHeight());
            // The scratch list is filled through a private field; if that field cannot be read,
            // Take all reports itself unavailable.
            List<ItemDrop.ItemData> trialItems = Fast.Field<List<ItemDrop.ItemData>>(trial, "m_inventory");
            if (trialItems == null)
            {
                p.Message(MessageHud.MessageType.Center, EternalLocalization.T("vault.take_all_unavailable", "Take all is not available in this game version."));
                return;
            }
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                trialItems.Add(it.Clone());
            List<Vault.Entry> fits = new List<Vault.Entry>();
            // Merged rows are opened up, so each chest piece is tested and requested on its own.
            List<Vault.Entry> pieces = Expand(_entries);
            foreach (Vault.Entry e in pieces)
            {
                // Items KeyGate blocks are skipped and end up in the "did not fit" count.
                if (e?.Item == null || !KeyGate.Allowed(e.Item)) continue;
                ItemDrop.ItemData copy = e.Item.Clone();
                if (trial.CanAddItem(copy))
                {
                    trial.AddItem(copy);
                    fits.Add(e);
                }
            }
            if (fits.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, EternalLocalization.T("inventory.no_room", "No room in your inventory."));
                return;
            }
            // One full-stack request per piece that fit.
            foreach (Vault.Entry e in fits)
                Vault.RequestTake(e, e.Item.m_stack);
            int left = pieces.Count - fits.Count;
            SetStatus(string.Format("Taking {0} stack(s)...", fits.Count));
            p.Message(MessageHud.MessageType.Center, left > 0
                ? string.Format("Taking {0} stack(s); {1} did not fit", fits.Count, left)
                : string.Format("Taking {0} stack(s)", fits.Count));
        }

        /// <summary>
        /// A consumable counts here unless IsRawFood calls it raw.
        /// </summary>
        private static bool IsFoodOrPotion(ItemDrop.ItemData i)
        {
            ItemDrop.ItemData.SharedData s = i.m_shared;
            if (s == null || s.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            return !IsRawFood(i);
        }

        /// <summary>
        /// When Prepared knows made items, anything not made counts as raw. Otherwise the prefab
        /// and item names are checked against the word list.
        /// </summary>
        private static bool IsRawFood(ItemDrop.ItemData i)
        {
            HashSet<string> made = Prepared();
            if (made != null && made.Count > 0) return !made.Contains(i.m_shared.m_name);
            string n = ((i.m_dropPrefab != null ? i.m_dropPrefab.name : "") + " " + i.m_shared.m_name).ToLowerInvariant();
            foreach (string w in new[] { "berr", "mushroom", "carrot", "turnip", "onion", "honey", "raw", "meat", "fish", "egg", "seed" })
                if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>Everything a recipe, a cooking station, a fermenter or a smelter makes.</summary>
        private static HashSet<string> Prepared()
        {
            // Built once and cached. It returns null without caching while ObjectDB or ZNetScene
            // is missing, so a later call tries again.
            if (_prepared != null) return _prepared;
            HashSet<string> made = new HashSet<string>();
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null || ZNetScene.instance == null) return null;
                foreach (Recipe r in db.m_recipes)
                {
                    if (r == null || r.m_item == null) continue;
                    // Everything a recipe produces.
                    if (r.m_item.m_itemData?.m_shared != null) made.Add(r.m_item.m_itemData.m_shared.m_name);
                }
                List<GameObject> prefabs = Fast.Field<List<GameObject>>(ZNetScene.instance, "m_prefabs");
                if (prefabs != null)
                {
                    foreach (GameObject go in prefabs)
                    {
                        if (go == null) continue;
                        // Stations are found by component type name, and their m_conversion
                        // outputs are read by field name.
                        foreach (Component c in go.GetComponentsInChildren<Component>(true))
                        {
                            if (c == null) continue;
                            string type = c.GetType().Name;
                            if (type != "CookingStation" && type != "Fermenter" && type != "Smelter") continue;
                            IEnumerable conversions = Traverse.Create(c).Field("m_conversion").GetValue() as IEnumerable;
                            if (conversions == null) continue;
                            foreach (object conv in conversions)
                            {
                                ItemDrop to = Traverse.Create(conv).Field("m_to").GetValue() as ItemDrop;
                                if (to?.m_itemData?.m_shared != null) made.Add(to.m_itemData.m_shared.m_name);
                            }
                        }
                    }
                }
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Store all: {0} made items known (recipes, cooking, fermenting); raw food goes to the Vault.", made.Count));
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Store all: could not read what the game makes: " + ex.Message);
            }
            // After an exception, whatever was gathered so far is cached.
            _prepared = made;
            return _prepared;
        }

        /// <summary>
        /// Tool or torch type, anything with build pieces, axe or pickaxe skill, or a name
        /// containing "fishingrod".
        /// </summary>
        private static bool IsTool(ItemDrop.ItemData i)
        {
            ItemDrop.ItemData.SharedData s = i.m_shared;
            if (s == null) return false;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Tool || s.m_itemType == ItemDrop.ItemData.ItemType.Torch) return true;
            if (s.m_buildPieces != null) return true;
            if (s.m_skillType == Skills.SkillType.Axes || s.m_skillType == Skills.SkillType.Pickaxes) return true;
            if (s.m_name != null && s.m_name.IndexOf("fishingrod", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Matched by prefab name or by item name token.
        /// </summary>
        private static bool IsCoins(ItemDrop.ItemData i)
        {
            if (i?.m_shared == null) return false;
            if (i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins") return true;
            return i.m_shared.m_name == "$item_coins";
        }

        private static bool IsThunderstone(ItemDrop.ItemData i)
        {
            if (i?.m_shared == null) return false;
            if (i.m_dropPrefab != null && i.m_dropPrefab.name == "Thunderstone") return true;
            return i.m_shared.m_name == "$item_thunderstone";
        }

        /// <summary>
        /// A PT_Ring prefab, a name containing "_ring", or a prefab name starting with "ring".
        /// </summary>
        private static bool IsRing(ItemDrop.ItemData i)
        {
            string pref = i?.m_dropPrefab != null ? i.m_dropPrefab.name : "";
            if (pref.StartsWith("PT_Ring", StringComparison.OrdinalIgnoreCase)) return true;
            string name = i?.m_shared?.m_name ?? "";
            return name.IndexOf("_ring", StringComparison.OrdinalIgnoreCase) >= 0
                   || pref.IndexOf("ring", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>True for an item sitting in one of the rarity mod's equipment cells.</summary>
        private static bool Worn(ItemDrop.ItemData i, HashSet<Vector2i> shown)
        {
            // Only with PovBridge.Present. The rarity mod's own cell answer decides first. Without
            // it, an item outside the cells drawn in the player panel counts as worn, and without
            // those cells a ring does.
            if (i == null) return false;
            if (!PovBridge.Present) return false;
            int cell = PovCell(i);
            if (cell >= 0) return cell == 1;
            if (shown != null) return !shown.Contains(i.m_gridPos);
            return PovBridge.Present && IsRing(i);
        }

        /// <summary>1 if the rarity mod calls the item's place an equipment cell, 0 if not, -1 unknown.</summary>
        private static int PovCell(ItemDrop.ItemData i)
        {
            // The reflection lookup runs once; -1 means no method, no player, or a failed call.
            if (!_cellLooked)
            {
                _cellLooked = true;
                try
                {
                    Type t = AccessTools.TypeByName("Valheiman.Api.Equipment");
                    if (t != null)
                        _isCell = AccessTools.Method(t, "IsCellPosition", new[] { typeof(Player), typeof(Vector2i) });
                }
                catch { }
            }
            Player p = Player.m_localPlayer;
            if (_isCell == null || p == null) return -1;
            try { return (bool)_isCell.Invoke(null, new object[] { p, i.m_gridPos }) ? 1 : 0; }
            catch { return -1; }
        }

        /// <summary>The inventory cells drawn inside the player panel; null when they could not be read.</summary>
        private static HashSet<Vector2i> ShownCells()
        {
            // Collects the grid positions of inventory cells whose centre lies horizontally inside
            // the player panel.
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return null;
                InventoryGrid grid = Fast.Field<InventoryGrid>(gui, "m_playerGrid");
                RectTransform panel = Fast.Field<RectTransform>(gui, "m_player");
                if (grid == null || panel == null || !panel.gameObject.activeInHierarchy) return null;
                IEnumerable elements = Fast.Field<IEnumerable>(grid, "m_elements");
                if (elements == null) return null;
                Vector3[] pc = new Vector3[4];
                panel.GetWorldCorners(pc);
                float left = pc[0].x;
                float right = pc[2].x;
                HashSet<Vector2i> cells = new HashSet<Vector2i>();
                int counted = 0;
                Vector3[] ec = new Vector3[4];
                foreach (object el in elements)
                {
                    if (el == null) continue;
                    GameObject go = Fast.Field<GameObject>(el, "m_go");
                    if (go == null || !go.activeInHierarchy) continue;
                    ((RectTransform)go.transform).GetWorldCorners(ec);
                    float mid = (ec[0].x + ec[2].x) * 0.5f;
                    if (mid < left || mid > right) continue;
                    cells.Add(Fast.Field<Vector2i>(el, "m_pos"));
                    counted++;
                }
                // Duplicate positions make the set smaller than the count, and that case returns
                // null just like a read failure.
                return cells.Count > 0 && cells.Count == counted ? cells : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Entry point from a chest window; errors are logged here instead of reaching the caller.
        /// </summary>
        internal static void StoreAllNow()
        {
            try { _inst?.StoreAll(); }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Vault: Store all from a chest window: " + ex.Message);
            }
        }

        /// <summary>
        /// Pouches are filled first, then every remaining item is tested against the skip rules.
        /// Each item that survives is removed and one put request is sent.
        /// </summary>
        private void StoreAll()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Vault.Busy) return;
            Inventory inv = p.GetInventory();
            bool skipHotbar = Vault.StoreAllSkipHotbar.Value;
            // A setting that does not exist counts as skip.
            bool skipFood = Vault.StoreAllSkipFood == null || Vault.StoreAllSkipFood.Value;
            bool skipTools = Vault.StoreAllSkipTools == null || Vault.StoreAllSkipTools.Value;
            bool skipCoins = Vault.StoreAllSkipCoins == null || Vault.StoreAllSkipCoins.Value;
            bool skipThunder = Vault.StoreAllSkipThunderstone == null || Vault.StoreAllSkipThunderstone.Value;

            // Coins, stones and dust go to their pouches first:
            int pouched = 0;
            try
            {
                // Coins, and below that stones and dust, go to their pouches first, so they are no
                // longer in the inventory when the list is built.
                if (CoinPurse.TakesCoins) pouched += CoinPurse.DepositBag(p, int.MaxValue);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Store all: coins to the pouch: " + ex.Message);
            }
            try
            {
                if (ThunderPouch.Allowed)
                {
                    foreach (Pocket pocket in ThunderPouch.All)
                        if (pocket.Usable && pocket.Bag(p) > 0) pouched += pocket.Put(p, int.MaxValue, true);
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Store all: stones and dust to the pouch: " + ex.Message);
            }
            if (pouched > 0)
                p.Message(MessageHud.MessageType.TopLeft, string.Format("{0:N0} coins, stones and dust into your pouch", pouched));

            HashSet<Vector2i> shown = ShownCells();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            List<ItemDrop.ItemData> take = new List<ItemDrop.ItemData>(all.Count);
            int kept = 0;
            foreach (ItemDrop.ItemData it in all)
            {
                // Equipped items are skipped without counting as kept; kept counts only the worn
                // cells.
                if (it == null || it.m_equipped) continue;
                if (Worn(it, shown)) { kept++; continue; }
                // The hotbar is grid row 0.
                if (skipHotbar && it.m_gridPos.y == 0) continue;
                if (skipFood && IsFoodOrPotion(it)) continue;
                // Tools are held back only on the hotbar row; a tool elsewhere is stored.
                if (skipTools && IsTool(it) && it.m_gridPos.y == 0) continue;
                if (skipCoins && IsCoins(it)) continue;
                if (skipThunder && IsThunderstone(it)) continue;
                take.Add(it);
            }
            BrareViaPlugin.Log.LogInfo(string.Format(
                "Vault Store all: {0} stack(s); kept {1} worn in equipment slots ({2}).",
                take.Count, kept, shown == null ? "cells not read" : shown.Count + " cells shown"));
            if (take.Count == 0)
            {
                if (pouched <= 0)
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("vault.nothing_to_store", "Nothing to store."));
                return;
            }
            List<ItemDrop.ItemData> stored = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in take)
            {
                // Cloned before removal, and only pieces actually removed are sent.
                ItemDrop.ItemData copy = it.Clone();
                if (inv.RemoveItem(it)) stored.Add(copy);
            }
            SetStatus(string.Format("Storing {0} stack(s)...", stored.Count));
            // With the window closed there is no status line, so the count is shown as a centre
            // message.
            if (!_open)
                p.Message(MessageHud.MessageType.Center, string.Format("Storing {0} stack(s) in the Vault", stored.Count));
            Vault.RequestPut(stored);
        }

        // ── Scrolling and dragging ────────────────────────────────────────────

        private void ScrollBar()
        {
            // Shows the bar only when the content is taller than the viewport, and otherwise snaps
            // the scroll back to the top.
            if (!_open || _track == null || _content == null || _viewport == null) return;
            float view = _viewport.rect.height;
            float content = _content.rect.height;
            float track = _track.rect.height;
            bool needed = content > view + 0.5f;
            if (_track.gameObject.activeSelf != needed) _track.gameObject.SetActive(needed);
            if (!needed)
            {
                if (_content.anchoredPosition.y != 0f) _content.anchoredPosition = Vector2.zero;
                return;
            }
            // The handle is proportional, at least 24 units. A 400 track, 400 view and 1000
            // content give 160; a scroll of 300 of 600 sets the handle 120 units down.
            float size = Mathf.Max(24f, track * view / content);
            float range = content - view;
            float at = Mathf.Clamp01(_content.anchoredPosition.y / range);
            _handle.sizeDelta = new Vector2(0f, size);
            _handle.anchoredPosition = new Vector2(0f, -at * (track - size));
        }

        /// <summary>
        /// Moves the scroll so the handle's centre sits under the pointer.
        /// </summary>
        internal static void BarTo(Vector2 screen)
        {
            if (_inst == null || _inst._track == null || _inst._content == null) return;
            RectTransform track = _inst._track;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(track, screen, null, out Vector2 local)) return;
            float th = track.rect.height;
            float view = _inst._viewport.rect.height;
            float content = _inst._content.rect.height;
            if (content <= view) return;
            float size = Mathf.Max(24f, th * view / content);
            // A 400 track with a 160 handle and the pointer 200 from the top gives (200 − 80) /
            // 240 = 0.5, so half the scroll range.
            float at = Mathf.Clamp01((track.rect.yMax - local.y - size * 0.5f) / Mathf.Max(1f, th - size));
            _inst._content.anchoredPosition = new Vector2(0f, at * (content - view));
        }

        // An item held from the inventory is drawn over the window too.
        private void GameDragGhost()
        {
            // Draws the inventory's held item over the window while the pointer is inside it,
            // unless a slot drag owns the ghost.
            if (_slotDrag) return;
            ItemDrop.ItemData held = null;
            try { held = Fast.Field<ItemDrop.ItemData>(InventoryGui.instance, "m_dragItem"); }
            catch { }
            Vector2 mouse = Input.mousePosition;
            bool over = _open && held != null && _window != null
                        && RectTransformUtility.RectangleContainsScreenPoint(_window, mouse, null);
            if (!over)
            {
                if (_ghost != null && _ghost.gameObject.activeSelf) Ghost(null, mouse);
                return;
            }
            GhostSprite(SafeIcon(held), mouse, true);
        }

        private static Sprite SafeIcon(ItemDrop.ItemData item)
        {
            try { return item.GetIcon(); }
            catch { return null; }
        }

        /// <summary>
        /// One row per wheel notch, clamped to 0..max; a positive wheel value scrolls toward the
        /// top.
        /// </summary>
        internal static void Scroll(float wheel)
        {
            if (_inst == null || _inst._content == null || _inst._viewport == null) return;
            float max = Mathf.Max(0f, _inst._content.rect.height - _inst._viewport.rect.height);
            Vector2 pos = _inst._content.anchoredPosition;
            // With a 64-unit cell, one notch down from 100 gives 164, capped at max.
            pos.y = Mathf.Clamp(pos.y - wheel * (Slot + Gap), 0f, max);
            _inst._content.anchoredPosition = pos;
        }

        private static void Ghost(Vault.Entry e, Vector2 at)
        {
            GhostSprite(e != null ? SafeIcon(e.Item) : null, at, e != null);
        }

        private static void GhostSprite(Sprite icon, Vector2 at, bool show = true)
        {
            // Creates the ghost once under the root, then shows it at the pointer or hides it.
            if (_inst == null || _inst._root == null) return;
            if (_ghost == null)
            {
                GameObject go = new GameObject("VaultDrag", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(_inst._root.transform, false);
                _ghost = go.GetComponent<Image>();
                _ghost.raycastTarget = false;
                _ghost.preserveAspect = true;
                RectTransform rt = _ghost.rectTransform;
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                // The ghost is sized from Slot when it is created.
                rt.sizeDelta = new Vector2(Slot, Slot);
            }
            if (!show || icon == null)
            {
                _ghost.gameObject.SetActive(false);
                return;
            }
            _ghost.sprite = icon;
            _ghost.gameObject.SetActive(true);
            // Moved to last sibling, so it draws above the window and the buttons.
            _ghost.transform.SetAsLastSibling();
            float sf = _inst._scaler != null && _inst._scaler.scaleFactor > 0.01f ? _inst._scaler.scaleFactor : 1f;
            // Screen pixels divided by the canvas scale give canvas units.
            _ghost.rectTransform.anchoredPosition = at / sf;
        }

        /// <summary>A slot dragged out of the window and let go over the inventory takes it.</summary>
        private static void Drop(Vault.Entry e, Vector2 at, PointerEventData.InputButton button)
        {
            // The ghost hides on every release. The take happens only when the release is over the
            // inventory panel, using the same rules as a click.
            Ghost(null, at);
            InventoryGui gui = InventoryGui.instance;
            if (e == null || gui == null || gui.m_player == null) return;
            if (!RectTransformUtility.RectangleContainsScreenPoint(gui.m_player, at, null)) return;
            Click(e, button);
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static Text MakeText(Transform parent, string s, int size, TextAnchor anchor, Color col)
        {
            // Labels take no pointer hits, so clicks pass to the button or slot beneath.
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = anchor;
            t.color = col;
            t.text = s;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            return t;
        }

        private static void Stretch(RectTransform rt, float pad = 0f)
        {
            // Fills the parent, inset by pad on all sides.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(pad, pad);
            rt.offsetMax = new Vector2(-pad, -pad);
        }

        private static void Pin(RectTransform rt, float x, float y, Vector2 size)
        {
            // Top-left pivot and anchor; x and y measure from the parent's top-left corner.
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = size;
        }

        // ── Pointer handlers ──────────────────────────────────────────────────

        private sealed class BarDrag : MonoBehaviour, IPointerDownHandler, IDragHandler, IBeginDragHandler, IScrollHandler
        {
            /// <summary>
            /// Ctrl presses are left to window dragging, and plain presses and drags jump the
            /// scroll.
            /// </summary>
            public void OnPointerDown(PointerEventData e)
            {
                if (!CtrlHeld) BarTo(e.position);
            }

            public void OnBeginDrag(PointerEventData e) { }

            public void OnDrag(PointerEventData e)
            {
                if (!CtrlHeld) BarTo(e.position);
            }

            public void OnScroll(PointerEventData e)
            {
                // Wheel over the track scrolls just as it does over the window.
                Scroll(e.scrollDelta.y);
            }
        }

        /// <summary>
        /// Background of the window: a click while holding an inventory item stores it, and the
        /// wheel scrolls.
        /// </summary>
        private sealed class DropTarget : MonoBehaviour, IPointerClickHandler, IScrollHandler
        {
            public void OnPointerClick(PointerEventData e)
            {
                if (CtrlHeld) return;
                // Skipped when the press just moved the window.
                if (_inst == null || !_inst._moved) TryStoreDragged();
            }

            public void OnScroll(PointerEventData e)
            {
                Scroll(e.scrollDelta.y);
            }
        }

        /// <summary>
        /// Pointer handling for one slot, bound to the entry DrawVisible last set.
        /// </summary>
        private sealed class SlotView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler,
            IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public Vault.Entry Entry;
            public Outline Border;
            public UITooltip Tip;
            private bool _drag;

            public void OnPointerClick(PointerEventData e)
            {
                Click(Entry, e.button);
            }

            public void OnBeginDrag(PointerEventData e)
            {
                // With Ctrl held a drag moves the window instead, so no ghost and no drop.
                _drag = !CtrlHeld;
                _slotDrag = _drag;
                if (_drag) Ghost(Entry, e.position);
            }

            public void OnDrag(PointerEventData e)
            {
                if (_drag) Ghost(Entry, e.position);
            }

            public void OnEndDrag(PointerEventData e)
            {
                // Cleared first, so GameDragGhost takes the ghost back even when the drop fails.
                _slotDrag = false;
                if (_drag)
                {
                    _drag = false;
                    Drop(Entry, e.position, e.button);
                }
            }

            public void OnPointerEnter(PointerEventData e)
            {
                // Each hover rebuilds the tooltip for the current entry, because pooled slots
                // change entries as the list scrolls.
                FillTip(Tip, Entry);
                Hover(Entry);
                if (Border != null)
                {
                    Border.effectColor = VikingStyle.BorderLit;
                    Border.effectDistance = new Vector2(3f, -3f);
                }
            }

            public void OnPointerExit(PointerEventData e)
            {
                // Puts the hint back and restores the resting outline.
                Hover(null);
                if (Border != null)
                {
                    Border.effectColor = SlotEdge;
                    Border.effectDistance = new Vector2(1.5f, -1.5f);
                }
            }
        }
    }
}
