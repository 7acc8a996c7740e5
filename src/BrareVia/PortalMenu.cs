/*
 * Replaces using a portal with a destination window. Harmony prefixes on TeleportWorld.Interact
 * and TeleportWorld.Teleport(Player) call Show. The first Show builds a single overlay canvas that
 * persists across scenes. Each Show then refills it from PortalMap.All, as does every
 * PortalMap.Updated event while it is open. Picking a row by click or number key checks the
 * inventory against the game's teleport rule and hands the portal to PortalMap.Travel. A rename
 * box writes the portal in use through the game's SetText and other portals through
 * PortalMap.Rename. Init must bind the config entries before the first Show, because Go and Fill
 * read CheckItems and SortByName without a null check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    // Using a portal opens a list of every known portal to pick where to go, nearest
    // first (or by name) with the distance. Click a row or press its number; Esc closes.
    // TeleportWorld.Interact and TeleportWorld.Teleport(Player) are intercepted by
    // prefixes. Shift + E and the alternative use keep the game's own portal window.
    // With DestinationMenu = Game, or the portal system off, the game's behaviour stays.
    // With XPortal installed, its Interact patches are removed the first time the menu opens.
    internal sealed class PortalMenu : MonoBehaviour
    {
        /// <summary>
        /// Compared case-insensitively with "Game" by On; any other value, including the default,
        /// keeps the menu on.
        /// </summary>
        internal static ConfigEntry<string> Mode;
        /// <summary>
        /// Read by Go without a null check, so Init has to have run before a row is picked.
        /// </summary>
        internal static ConfigEntry<bool> CheckItems;
        internal static ConfigEntry<bool> SortByName;
        internal static ConfigEntry<bool> WalkIn;

        /// <summary>
        /// The one component instance, created by the first Show and kept across scene loads.
        /// Static entry points reach the window through it, and Hide returns at once while it is
        /// null.
        /// </summary>
        static PortalMenu _inst;
        /// <summary>
        /// Lets exactly one call to Interact reach the game untouched; InteractPrefix clears it as
        /// it passes that call through.
        /// </summary>
        static bool _bypass;
        /// <summary>
        /// _xpDone keeps TakeOverFromXPortal to one pass. _xpLate makes the first Show reset
        /// _xpDone and run the takeover again, so an earlier pass, or one skipped because the menu
        /// was off, gets one more chance.
        /// </summary>
        static bool _xpDone, _xpLate;
        /// <summary>
        /// The Time.time before which handled walk-ins do nothing. Each handled walk-in sets it 1.5
        /// seconds ahead.
        /// </summary>
        static float _walkCool;

        internal static bool IsOpen => _inst != null && _inst._open;

        // Only while the portal system is active and the menu is not set to the game's own portal
        internal static bool On =>
            PortalSystem.Active && !string.Equals(Mode == null ? null : Mode.Value, "Game", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True only while the window is open and the rename field holds keyboard focus.
        /// </summary>
        internal static bool Typing => _inst != null && _inst._open && _inst._nameField != null && _inst._nameField.isFocused;

        public static void Init(ConfigFile cfg)
        {
            // AcceptableValueList limits the entry to the two listed values; it defaults to the
            // list menu.
            Mode = cfg.Bind("Portals", "DestinationMenu", "Eternal", new ConfigDescription(EternalLocalization.ConfigText(
                "Using a portal (E): Eternal = a list of every portal in the world to pick where to go (with Map and Rename buttons; Shift + E renames). " +
                "Game = the game's own portal. With XPortal installed Eternal steps aside and XPortal's menu is used (unless " +
                "[Portals] PortalSystem = On)."),
                new AcceptableValueList<string>("Eternal", "Game")));

            CheckItems = cfg.Bind("Portals", "MenuChecksItems", true, EternalLocalization.ConfigText(
                "The portal menu follows the game's rule: no travelling with ore, metal and other things portals do not take. Off: anything goes (as a click on the map)."));
            WalkIn = cfg.Bind("Portals", "WalkInOpensMenu", true, EternalLocalization.ConfigText(
                "Walking into a portal shudders it and opens the destination list, instead of travelling straight to its pair. Off: walking in travels as the game does; E still opens the list."));
            SortByName = cfg.Bind("Portals", "MenuSortByName", false, EternalLocalization.ConfigText(
                "The portal menu lists portals by name. Off: nearest first."));
        }

        public static void Apply(Harmony h)
        {
            // If Interact is missing the method returns here, so the walk-in and hover patches are
            // not applied either.
            MethodInfo interact = AccessTools.Method(typeof(TeleportWorld), "Interact");
            if (interact == null)
            {
                BrareViaPlugin.Log.LogWarning("Portals: TeleportWorld.Interact not found; no portal menu.");
                return;
            }
            // Priority 800 orders this prefix before prefixes of lower priority on the same
            // method.
            HarmonyExtensions.SafePatch(h, interact, new HarmonyMethod(typeof(PortalMenu).GetMethod(nameof(InteractPrefix))) { priority = 800 }, null, null, null);

            // Only the overload taking a single Player is patched; without it, walking in keeps
            // the game's behaviour.
            MethodInfo teleport = AccessTools.Method(typeof(TeleportWorld), "Teleport", new[] { typeof(Player) });
            if (teleport != null)
                HarmonyExtensions.SafePatch(h, teleport, new HarmonyMethod(typeof(PortalMenu).GetMethod(nameof(WalkInPrefix))) { priority = 800 }, null, null, null);
            else
                BrareViaPlugin.Log.LogInfo("Portals: TeleportWorld.Teleport(Player) not found; walking in keeps the game's behaviour (E opens the list).");

            MethodInfo hover = AccessTools.Method(typeof(TeleportWorld), "GetHoverText");
            // Patched only when GetHoverText returns string, because the postfix takes its result
            // as ref string.
            if (hover != null && hover.ReturnType == typeof(string))
                HarmonyExtensions.SafePatch(h, hover, null, new HarmonyMethod(typeof(PortalMenu).GetMethod(nameof(HoverPostfix))), null, null);
        }

        /// <summary>
        /// Replaces any non-empty hover text with a single Travel prompt while the menu is on;
        /// empty hover text stays empty. The prompt goes through the game's Localize, with a plain
        /// "[E] Travel" when no Localization instance exists. Exceptions are swallowed so hover
        /// text can never throw from here.
        /// </summary>
        public static void HoverPostfix(ref string __result)
        {
            try
            {
                if (!On || string.IsNullOrEmpty(__result)) return;
                __result = Localization.instance != null
                    ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Travel")
                    : "[E] Travel";
            }
            catch { }
        }

        // Removes XPortal's patches on TeleportWorld.Interact so its window does not open alongside
        internal static void TakeOverFromXPortal()
        {
            // While On is false, _xpDone stays unset, so a later call can still act.
            if (_xpDone || !On) return;
            _xpDone = true;
            try
            {
                MethodInfo interact = AccessTools.Method(typeof(TeleportWorld), "Interact");
                // With no patches on Interact, GetPatchInfo gives null and there is nothing to
                // remove.
                Patches info = interact != null ? Harmony.GetPatchInfo(interact) : null;
                if (info == null) return;
                // Owner ids are matched by a case-insensitive substring, and ToList collects every
                // match before the first Unpatch runs.
                foreach (string owner in info.Owners.Where(o => o.IndexOf("xportal", StringComparison.OrdinalIgnoreCase) >= 0).ToList())
                {
                    // A Harmony object made with the owner's id removes that owner's patches of
                    // every kind from Interact and leaves other owners' patches in place.
                    new Harmony(owner).Unpatch(interact, HarmonyPatchType.All, owner);
                    BrareViaPlugin.Log.LogInfo("Portals: XPortal's portal window ('" + owner + "') set aside; Eternal's portal menu is used ([Portals] DestinationMenu = Game gives it back after a restart).");
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: could not set XPortal's window aside: " + e.Message); }
        }

        /// <summary>
        /// Returning true lets the game teleport as usual: while bypassed, off, WalkIn unbound or
        /// disabled, or for any player but the local one. For the local player it always returns
        /// false. While the window is open or the cooldown runs, nothing happens. Otherwise the
        /// cooldown starts, PortalSheet.Shudder is tried, and Show runs only when Shudder returns
        /// false. Example: a walk-in handled at Time.time 10.0 sets _walkCool to 11.5, so walk-ins
        /// before 11.5 do nothing.
        /// </summary>
        public static bool WalkInPrefix(TeleportWorld __instance, Player __0)
        {
            try
            {
                if (_bypass || !On || WalkIn == null || !WalkIn.Value || __0 == null || __0 != Player.m_localPlayer) return true;
                if (IsOpen || Time.time < _walkCool) return false;
                _walkCool = Time.time + 1.5f;
                if (!PortalSheet.Shudder(__instance, 0.7f, true)) Show(__instance);
                return false;
            }
            catch (Exception e)
            {
                // On an exception the game's own teleport goes ahead.
                BrareViaPlugin.Log.LogWarning("Portals: walk in: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Skipping the original and reporting it handled opens the menu instead of the game's
        /// window. Anything the menu does not handle passes through with true.
        /// </summary>
        public static bool InteractPrefix(TeleportWorld __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        {
            try
            {
                // The bypass is consumed here, so exactly one Interact gets through.
                if (_bypass)
                {
                    _bypass = false;
                    return true;
                }
                // A true __1 always goes to the game, as does every use while the menu is off.
                if (!On || __1) return true;
                // Shift + E (or the alternative use) keeps the game's own rename
                if (__2 || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return true;
                // Uses by any other Humanoid go to the game.
                if (__0 != Player.m_localPlayer) return true;
                Show(__instance);
                // __result true tells the caller the use was handled even though the original is
                // skipped.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Portals: menu: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Does nothing while closed. Closes the window when the local player is gone or dead, the
        /// portal object is gone, or the player is more than 6 units from the portal, measured in
        /// 3D.
        /// </summary>
        void Update()
        {
            if (!_open) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || _from == null || Vector3.Distance(p.transform.position, _from.transform.position) > 6f)
            {
                Hide();
                return;
            }

            bool renaming = _edit != null && _edit.activeSelf;
            // With the rename box up, Esc closes only the box; a second Esc closes the window.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (renaming) { EndRename(); return; }
                Hide();
                return;
            }
            // Number keys are ignored while renaming, so digits typed into the name never start a
            // journey.
            if (!renaming)
            {
                foreach ((KeyCode k, PortalMap.Portal to) in _keys)
                    if (Input.GetKeyDown(k)) { Go(to); return; }
            }

            // Keep the scaler in step with the screen height
            float f = Mathf.Max(0.6f, Screen.height / 1080f);
            // Written only on a real change, so an unchanged screen costs no canvas rescale.
            if (_scaler != null && Mathf.Abs(_scaler.scaleFactor - f) > 0.001f) _scaler.scaleFactor = f;
        }

        /// <summary>
        /// On a refused check the window stays open and the game's no-teleport message shows, so
        /// the player can drop items and pick again. Otherwise the window closes before
        /// PortalMap.Travel is called.
        /// </summary>
        void Go(PortalMap.Portal to)
        {
            Player p = Player.m_localPlayer;
            if (p == null || to == null) return;
            if (CheckItems.Value && !ItemsAllowed(p))
            {
                p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            Hide();
            PortalMap.Travel(to);
        }

        // True when everything on the player may go through a portal: the global key
        // teleportall lets everything through; else the game's Player.IsTeleportable;
        // else every inventory item's m_teleportable.
        internal static bool ItemsAllowed(Player p)
        {
            // Each stage is looked up by reflection inside its own catch. A missing member or an
            // exception falls through to the next stage, and if every stage fails the answer is
            // true.
            try
            {
                var zs = ZoneSystem.instance;
                // GetGlobalKey(string) is looked up on each call, and both spellings of the key
                // are tried.
                MethodInfo mi = zs != null ? AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(string) }) : null;
                if (mi != null)
                    foreach (string k in new[] { "teleportall", "TeleportAll" })
                    {
                        object v = mi.Invoke(zs, new object[] { k });
                        // Only a boolean true result counts; any other return type is ignored.
                        if (v is bool b && b) return true;
                    }
            }
            catch { }
            try
            {
                MethodInfo m = AccessTools.Method(p.GetType(), "IsTeleportable", Type.EmptyTypes);
                // When IsTeleportable exists and returns bool, its answer is final in both
                // directions. The inventory scan runs only when it is missing or throws.
                if (m != null && m.ReturnType == typeof(bool)) return (bool)m.Invoke(p, null);
            }
            catch { }
            try
            {
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (it != null && it.m_shared != null && !it.m_shared.m_teleportable) return false;
            }
            catch { }
            return true;
        }

        // ===== window =====
        const float W = 520f, H = 600f, Row = 44f;

        TeleportWorld _from;
        /// <summary>
        /// The open portal's ZDO id. It leaves that portal out of the list and tells whether a
        /// rename targets it; it is ZDOID.None when the portal has no ZDO.
        /// </summary>
        ZDOID _fromId;
        bool _open;
        /// <summary>
        /// Rebuilt by each Fill: Alpha1 to Alpha9 bound to the first nine rows in display order.
        /// </summary>
        readonly List<(KeyCode, PortalMap.Portal)> _keys = new List<(KeyCode, PortalMap.Portal)>();

        // The window frame's band and inset; rows, title and toolbar keep clear of them
        const float FrameBand = 12f, FrameInset = 5f;
        /// <summary>
        /// Recomputed from VikingStyle.Clearance on every read; the same inset is used for the
        /// view, scrollbar, title and bottom buttons.
        /// </summary>
        static float Clear => VikingStyle.Clearance(FrameBand, FrameInset) - 6f; // rows left/right, title, toolbar
        GameObject _root;
        CanvasScaler _scaler;
        RectTransform _window, _list;
        Text _title, _status, _editTitle;
        GameObject _edit;
        InputField _nameField;
        /// <summary>
        /// The list portal being renamed; null together with _renamingHere means the portal in use.
        /// </summary>
        PortalMap.Portal _renaming;
        bool _renamingHere;

        /// <summary>
        /// Also works while the window is already open: it retargets to the new portal, retitles
        /// and refills.
        /// </summary>
        internal static void Show(TeleportWorld from)
        {
            if (!_xpLate) { _xpLate = true; _xpDone = false; TakeOverFromXPortal(); } // once: set XPortal's portal window aside
            if (_inst == null)
            {
                var go = new GameObject("EternalPortalMenu");
                InventoryLook.ModRoot(2, go);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<PortalMenu>();
                _inst.Build();
                // Refill the list when the portal map updates, while the window is open
                PortalMap.Updated += () => { if (IsOpen) _inst.Fill(); };
            }
            _inst._from = from;
            ZDO fz = from != null ? from.GetComponent<ZNetView>()?.GetZDO() : null;
            _inst._fromId = fz != null ? fz.m_uid : ZDOID.None;
            // The title comes from the ZDO's "tag" string. It falls back to plain "Portal" when
            // the tag is empty or unreadable.
            string t = ""; try { t = fz != null ? fz.GetString("tag", "") : ""; } catch { }
            _inst._title.text = string.IsNullOrEmpty(t) ? "Portal" : "Portal: " + t;
            _inst._open = true;
            _inst._root.SetActive(true);
            // Fill shows what PortalMap already knows; RequestNow then asks for fresh data, and
            // the resulting Updated event refills the list.
            _inst.Fill();
            PortalMap.RequestNow();
            // An EventSystem for the window's clicks, only when none is up
            if (EventSystem.current == null)
            {
                var ev = new GameObject("EternalPortalEventSystem");
                ev.AddComponent<EventSystem>();
                ev.AddComponent<StandaloneInputModule>();
                DontDestroyOnLoad(ev);
            }
        }

        internal static void Hide()
        {
            // Does nothing before the first Show. Clearing _from makes Update stop measuring
            // distance and CommitRename stop using SetText.
            if (_inst == null) return;
            _inst._open = false;
            if (_inst._edit != null) _inst._edit.SetActive(false);
            if (_inst._root != null) _inst._root.SetActive(false);
            _inst._from = null;
        }

        /// <summary>
        /// Destroys every row and rebuilds from PortalMap.All, leaving out the portal in use.
        /// Sorting is by name and then distance, or by squared distance alone, which gives the same
        /// order as distance without a square root. The status line shows the count, or a searching
        /// text while none are known.
        /// </summary>
        void Fill()
        {
            for (int i = _list.childCount - 1; i >= 0; i--) Destroy(_list.GetChild(i).gameObject);
            _keys.Clear();
            Player p = Player.m_localPlayer;
            Vector3 me = p != null ? p.transform.position : Vector3.zero;
            var list = PortalMap.All.Where(x => x.Id != _fromId).ToList();
            list = SortByName.Value
                ? list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => (x.Pos - me).sqrMagnitude).ToList()
                : list.OrderBy(x => (x.Pos - me).sqrMagnitude).ToList();
            _status.text = list.Count == 0
                ? "Looking for portals..."
                : $"{list.Count} portal(s) - click one, or press its number";
            float y = 0f;
            int n = 0;
            foreach (PortalMap.Portal to in list)
            {
                n++;
                PortalMap.Portal target = to;
                // The shown distance ignores height: the player at (0, 50, 0) and a portal at
                // (300, 0, 400) gives "500 m", and 1500 units shows as "1.5 km". The sort uses 3D
                // distance, so close values can appear in a slightly different order from the
                // labels.
                float dist = Vector3.Distance(new Vector3(me.x, 0, me.z), new Vector3(to.Pos.x, 0, to.Pos.z));
                string num = n <= 9 ? $"<color=#ffc66b>{n}</color>   " : "";
                // Alpha1 to Alpha9 are consecutive KeyCodes, so row 3 maps to Alpha1 + 2, which is
                // Alpha3. Rows from the tenth on have no key and no number label.
                if (n <= 9) _keys.Add(((KeyCode)((int)KeyCode.Alpha1 + (n - 1)), target));
                // Each lambda captures its own row's target, so every button travels to or renames
                // the portal on its row.
                RectTransform row = MakeButton(_list, num + to.Name, new Vector2(W - Clear * 2 - 14f, 38f),
                    () => Go(target), 300 + n, TextAnchor.MiddleLeft);
                row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 1f);
                row.anchoredPosition = new Vector2(0f, y);
                Text dt = MakeText(row, (dist >= 1000f ? $"{dist / 1000f:0.0} km" : $"{dist:0} m"), 14, TextAnchor.MiddleRight, VikingStyle.Dim);
                dt.rectTransform.anchorMin = Vector2.zero; dt.rectTransform.anchorMax = Vector2.one;
                // The 96 px right inset keeps the distance clear of the Rename button, which is 72
                // px wide and sits 8 px from the row's right edge.
                dt.rectTransform.offsetMin = new Vector2(10f, 0f); dt.rectTransform.offsetMax = new Vector2(-96f, 0f);
                // A Rename button on each row
                RectTransform rb = MakeButton(row, "Rename", new Vector2(72f, 28f), () => BeginRename(target), 700 + n, TextAnchor.MiddleCenter);
                rb.anchorMin = rb.anchorMax = rb.pivot = new Vector2(1f, 0.5f);
                rb.anchoredPosition = new Vector2(-8f, 0f);
                y -= Row;
            }
            // The list height becomes rows × 44, so 5 rows give 220, and the scroll view can reach
            // the last row. The scroll position resets to the top on each fill.
            _list.sizeDelta = new Vector2(_list.sizeDelta.x, -y);
            _list.anchoredPosition = new Vector2(_list.anchoredPosition.x, 0f);
        }

        /// <summary>
        /// Builds the whole hierarchy once under this component's object. It is left inactive until
        /// Show turns it on.
        /// </summary>
        void Build()
        {
            _root = new GameObject("EternalPortalMenuCanvas");
            _root.transform.SetParent(transform, false);
            var c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay draws above overlay canvases with a lower sortingOrder.
            c.sortingOrder = 32070;
            _scaler = _root.AddComponent<CanvasScaler>();
            // ConstantPixelSize with a manual scaleFactor lets Update rescale the window from the
            // screen height alone.
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            _scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
            _root.AddComponent<GraphicRaycaster>();

            var w = new GameObject("Window", typeof(RectTransform), typeof(Image));
            w.transform.SetParent(_root.transform, false);
            _window = (RectTransform)w.transform;
            _window.anchorMin = _window.anchorMax = _window.pivot = new Vector2(0.5f, 0.5f);
            _window.sizeDelta = new Vector2(W, H);
            // The inventory's window look, with the frame's band and inset
            InventoryLook.MatchInventory(w.GetComponent<Image>(), _window, 13, FrameBand, FrameInset);

            // The close X at the corner
            VikingStyle.CloseX(_window, Hide, Clear - 6);
            _title = MakeText(_window, "Portal", 22, TextAnchor.MiddleCenter, VikingStyle.Title);
            // Pin puts the title's top centre Clear below the window top; the status line sits 30
            // px under it.
            Pin(_title.rectTransform, new Vector2(0f, -Clear), new Vector2(W - Clear * 2, 30f));
            _status = MakeText(_window, "", 13, TextAnchor.MiddleCenter, VikingStyle.Dim);
            Pin(_status.rectTransform, new Vector2(0f, -Clear - 30f), new Vector2(W - Clear * 2, 20f));

            // A scrolling list: a masked view, the mouse wheel and a scrollbar
            GameObject viewGo = new GameObject("View", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewGo.transform.SetParent(_window, false);
            RectTransform view = (RectTransform)viewGo.transform;
            view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
            // The view leaves 50 px at the bottom for the button row and 58 px at the top for the
            // title and status lines.
            view.offsetMin = new Vector2(Clear, Clear + 50f);
            view.offsetMax = new Vector2(-Clear, -Clear - 58f);
            viewGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f); // a near-invisible raycast target

            GameObject content = new GameObject("List", typeof(RectTransform));
            content.transform.SetParent(view, false);
            _list = (RectTransform)content.transform;
            // The list is pinned at its top-left and grows downward; Fill places rows at zero and
            // negative y.
            _list.anchorMin = _list.anchorMax = _list.pivot = new Vector2(0f, 1f);
            _list.anchoredPosition = Vector2.zero;
            _list.sizeDelta = new Vector2(W - Clear * 2, 10f);
            ModWindowSize.WheelScroll scroll = viewGo.AddComponent<ModWindowSize.WheelScroll>();
            scroll.content = _list; scroll.viewport = view; scroll.horizontal = false; scroll.vertical = true;
            // Clamped movement with no inertia stops scrolling at the ends; each wheel step moves
            // 110 units.
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.inertia = false; scroll.scrollSensitivity = 110f;
            // The scrollbar: a thin dark well at the window's right side
            GameObject barGo = new GameObject("ScrollBar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barGo.transform.SetParent(_window, false);
            RectTransform bar = (RectTransform)barGo.transform;
            bar.anchorMin = new Vector2(1f, 0f); bar.anchorMax = new Vector2(1f, 1f); bar.pivot = new Vector2(1f, 0.5f);
            // The bar is 8 px wide, 1 px in from the clearance, and spans the same height as the
            // view.
            bar.offsetMin = new Vector2(-Clear - 9f, Clear + 50f); bar.offsetMax = new Vector2(-Clear - 1f, -Clear - 58f);
            barGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            // The handle the player can drag
            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(bar, false);
            RectTransform handle = (RectTransform)handleGo.transform;
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            Image hi = handleGo.GetComponent<Image>(); hi.color = new Color(0.55f, 0.4f, 0.25f, 0.95f);
            Scrollbar sb = barGo.GetComponent<Scrollbar>();
            sb.handleRect = handle; sb.targetGraphic = hi;
            sb.direction = Scrollbar.Direction.BottomToTop;
            // AutoHide hides the scrollbar whenever the whole list fits in the view.
            scroll.verticalScrollbar = sb; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Map, Rename and Close along the bottom of the window
            float bw = (W - Clear * 2 - 16f) / 3f;
            RectTransform mb = MakeButton(_window, "Map", new Vector2(bw, 34f), OpenMap, 41, TextAnchor.MiddleCenter);
            Bottom(mb, 0, bw);
            // A null target means the portal the window was opened from.
            RectTransform rb = MakeButton(_window, "Rename", new Vector2(bw, 34f), () => BeginRename(null), 43, TextAnchor.MiddleCenter);
            Bottom(rb, 1, bw);
            RectTransform cb = MakeButton(_window, "Close  <size=12>(Esc)</size>", new Vector2(bw, 34f), Hide, 47, TextAnchor.MiddleCenter);
            Bottom(cb, 2, bw);

            // The rename box, shown over the window while it is used
            _edit = new GameObject("RenameBox", typeof(RectTransform), typeof(Image));
            _edit.transform.SetParent(_window, false);
            var er = (RectTransform)_edit.transform;
            er.anchorMin = Vector2.zero; er.anchorMax = Vector2.one; er.offsetMin = er.offsetMax = Vector2.zero;
            _edit.GetComponent<Image>().color = new Color(0, 0, 0, 0.6f);
            var box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
            box.transform.SetParent(_edit.transform, false);
            var br = (RectTransform)box.transform;
            br.pivot = br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(380f, 150f);
            box.GetComponent<Image>().color = new Color(0.16f, 0.10f, 0.06f, 0.98f);
            var bo = box.GetComponent<Outline>(); bo.effectColor = new Color(0.62f, 0.45f, 0.26f, 0.9f); bo.effectDistance = new Vector2(1.5f, -1.5f);
            _editTitle = MakeText(box.transform, "Rename portal", 18, TextAnchor.MiddleCenter, VikingStyle.Title);
            Pin(_editTitle.rectTransform, new Vector2(0f, -12f), new Vector2(360f, 26f));
            GameObject nameGo = new GameObject("Name", typeof(RectTransform), typeof(Image), typeof(InputField));
            nameGo.transform.SetParent(box.transform, false);
            RectTransform nr = (RectTransform)nameGo.transform;
            nr.pivot = nr.anchorMin = nr.anchorMax = new Vector2(0.5f, 1f);
            nr.anchoredPosition = new Vector2(0f, -50f);
            nr.sizeDelta = new Vector2(340f, 32f);
            Image fim = nameGo.GetComponent<Image>(); fim.color = new Color(0f, 0f, 0f, 0.45f);
            Outline fol = nameGo.AddComponent<Outline>(); fol.effectColor = new Color(0.62f, 0.45f, 0.26f, 0.9f); fol.effectDistance = new Vector2(1.5f, -1.5f);
            Text it = MakeText(nameGo.transform, "", 16, TextAnchor.MiddleLeft, VikingStyle.TextCol);
            // Rich text is off so typed tags show literally instead of styling the name.
            it.supportRichText = false;
            it.horizontalOverflow = HorizontalWrapMode.Wrap;
            it.rectTransform.anchorMin = Vector2.zero; it.rectTransform.anchorMax = Vector2.one;
            it.rectTransform.offsetMin = new Vector2(8f, 1f); it.rectTransform.offsetMax = new Vector2(-8f, -1f);
            Text ph = MakeText(nameGo.transform, "Name", 16, TextAnchor.MiddleLeft, VikingStyle.Dim);
            ph.fontStyle = FontStyle.Italic;
            ph.rectTransform.anchorMin = Vector2.zero; ph.rectTransform.anchorMax = Vector2.one;
            ph.rectTransform.offsetMin = new Vector2(8f, 1f); ph.rectTransform.offsetMax = new Vector2(-8f, -1f);
            _nameField = nameGo.GetComponent<InputField>();
            _nameField.textComponent = it;
            _nameField.placeholder = ph;
            _nameField.targetGraphic = fim;
            _nameField.lineType = InputField.LineType.SingleLine;
            _nameField.characterLimit = 24;
            _nameField.caretColor = VikingStyle.Title;
            _nameField.selectionColor = new Color(0.62f, 0.45f, 0.26f, 0.5f);
            // onEndEdit also fires when focus is lost. The Enter check makes only Return or keypad
            // Enter commit, so clicking away leaves the box open.
            _nameField.onEndEdit.AddListener((_) => { if (_edit.activeSelf && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) CommitRename(); });
            RectTransform okb = MakeButton(box.transform, "OK", new Vector2(120f, 34f), CommitRename, 61, TextAnchor.MiddleCenter);
            okb.pivot = okb.anchorMin = okb.anchorMax = new Vector2(0.5f, 0f);
            okb.anchoredPosition = new Vector2(-66f, 14f);
            RectTransform cab = MakeButton(box.transform, "Cancel  <size=12>(Esc)</size>", new Vector2(120f, 34f), EndRename, 67, TextAnchor.MiddleCenter);
            cab.pivot = cab.anchorMin = cab.anchorMax = new Vector2(0.5f, 0f);
            cab.anchoredPosition = new Vector2(66f, 14f);
            _edit.SetActive(false);
            // The window starts hidden; Show activates it.
            _root.SetActive(false);
        }

        // A button in slot i of the bottom row, each slot bw wide
        void Bottom(RectTransform b, int i, float bw)
        {
            b.anchorMin = b.anchorMax = b.pivot = new Vector2(0f, 0f);
            b.anchoredPosition = new Vector2(Clear + i * (bw + 8f), Clear + 4f);
        }

        /// <summary>
        /// A list portal prefills with the name the list shows; a null target prefills with the
        /// open portal's ZDO tag. A name of exactly "Portal" starts empty. The field then gets
        /// focus with the caret at the end of the text.
        /// </summary>
        void BeginRename(PortalMap.Portal to)
        {
            string cur = "";
            if (to != null) cur = to.Name ?? ""; // the name the list shows
            else
            {
                try
                {
                    ZDO z = _from != null ? _from.GetComponent<ZNetView>()?.GetZDO() : null;
                    cur = z != null ? z.GetString("tag", "") : "";
                }
                catch { }
            }
            if (cur == "Portal") cur = "";
            _renaming = to;
            _renamingHere = to == null;
            _editTitle.text = to == null ? "Rename this portal" : "Rename portal";
            _edit.SetActive(true);
            _nameField.text = cur;
            _nameField.Select();
            _nameField.ActivateInputField();
            _nameField.MoveTextEnd(false);
        }

        void EndRename()
        {
            if (_nameField != null) _nameField.DeactivateInputField();
            if (_edit != null) _edit.SetActive(false);
            _renaming = null;
            _renamingHere = false;
        }

        /// <summary>
        /// The box closes before anything is written, so it is shut even if a write throws. An
        /// empty trimmed name is still written, and a target whose id is ZDOID.None stops here.
        /// </summary>
        void CommitRename()
        {
            if (_edit == null || !_edit.activeSelf) return;
            string name = (_nameField.text ?? "").Trim();
            PortalMap.Portal target = _renaming;
            bool here = _renamingHere;
            EndRename();
            ZDOID id = here ? _fromId : (target != null ? target.Id : ZDOID.None);
            if (id == ZDOID.None) return;

            // This very portal goes through the game's own SetText; any other through the portal map
            bool done = false;
            // For the open portal, the game's SetText is called through Traverse. If that call
            // throws or _from is gone, the rename goes through PortalMap.Rename instead.
            if (_from != null && id == _fromId)
            {
                try
                {
                    Traverse.Create(_from).Method("SetText", new[] { typeof(string) }, new object[] { name }).GetValue();
                    done = true;
                }
                catch { }
            }
            if (!done) PortalMap.Rename(id, name);

            // Retitles at once so the header matches the new name before fresh data arrives.
            if (id == _fromId) _title.text = string.IsNullOrEmpty(name) ? "Portal" : "Portal: " + name;
            // Ask for fresh portal data now and again a second later
            PortalMap.RequestNow();
            StartCoroutine(RefreshLater());
        }

        /// <summary>
        /// WaitForSecondsRealtime is not slowed by Time.timeScale. The second request is made only
        /// if the window is still open.
        /// </summary>
        IEnumerator RefreshLater()
        {
            yield return new WaitForSecondsRealtime(1f);
            if (_open) PortalMap.RequestNow();
        }

        /// <summary>
        /// Closes the menu, then switches the minimap to large mode by reflection. The player is
        /// warned when either portal map option is off.
        /// </summary>
        void OpenMap()
        {
            Hide();
            try
            {
                Minimap m = Minimap.instance;
                if (m != null)
                    AccessTools.Method(typeof(Minimap), "SetMapMode")?.Invoke(m, new object[] { Minimap.MapMode.Large });
                Player pp = Player.m_localPlayer;
                if (pp != null && (!PortalMap.Show.Value || !PortalMap.Teleport.Value))
                    pp.Message(MessageHud.MessageType.Center, "Portal icons on the map are off ([Portals] ShowOnMap / ClickToTeleport).");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning($"Portals: map: {e.Message}"); }
        }

        void Rename()
        {
            TeleportWorld w = _from;
            Hide();
            Player p = Player.m_localPlayer;
            if (w == null || p == null) return;
            _bypass = true;
            try { w.Interact(p, false, false); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning($"Portals: rename: {e.Message}"); }
            finally { _bypass = false; }
        }

        static void Pin(RectTransform rt, Vector2 topCentre, Vector2 size)
        {
            // Top-centre anchor and pivot: a negative y moves the element down from the parent's
            // top edge.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = topCentre;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Labels take no raycasts, so clicks pass through to the button beneath. Overflow lets one
        /// line run past its rect instead of wrapping.
        /// </summary>
        static Text MakeText(Transform parent, string s, int size, TextAnchor anchor, Color col)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Shadow));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = anchor;
            t.color = col;
            t.text = s;
            t.supportRichText = true;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            go.GetComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
            return t;
        }

        /// <summary>
        /// The label fills the button, with a 14 px left inset for left-aligned rows and 4 px
        /// otherwise. The seed and the alignment choice go to VikingStyle.StyleButton.
        /// </summary>
        static RectTransform MakeButton(Transform parent, string label, Vector2 size, Action onClick, int seed, TextAnchor anchor)
        {
            GameObject go = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            Text t = MakeText(go.transform, label, 16, anchor, VikingStyle.TextCol);
            t.rectTransform.anchorMin = Vector2.zero; t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = new Vector2(anchor == TextAnchor.MiddleLeft ? 14f : 4f, 0f); t.rectTransform.offsetMax = new Vector2(-4f, 0f);
            Button b = go.GetComponent<Button>();
            b.targetGraphic = go.GetComponent<Image>();
            VikingStyle.StyleButton(b, t, VikingStyle.ButtonBg, VikingStyle.TextCol, anchor == TextAnchor.MiddleLeft ? 0 : 1, seed, true);
            b.onClick.AddListener(() => onClick());
            return rt;
        }
    }
}
