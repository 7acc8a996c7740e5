/*
 * Adds a settings window and a pouch tab beside the player's own inventory screen, built entirely
 * in code on its own overlay canvas. Each frame Update decides whether the tabs should show,
 * builds the canvas on first need, places the tabs against the inventory panel, and places the
 * window either centred or under the tabs. It then runs the registered refreshers and the hover
 * tooltip. The page builders Sec and WinSec lay rows top to bottom with a running y and register
 * one refresher per row in _refreshers, so labels, On/Off buttons, greyed arrows and gated groups
 * follow their config entries live. A Harmony postfix on the game's scroll-wheel read returns zero
 * while any of a fixed set of mod windows is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// One instance is kept in Inst by Awake, and all page-building methods are instance methods
    /// because they use _font, _band, _tips and _refreshers. The static Shown and PouchShown flags
    /// let other code read whether the tabs are up without holding the instance.
    /// </summary>
    internal sealed class MapSettingsUI : MonoBehaviour
    {
        /// <summary>
        /// Overlay canvas object that owns the tabs, the window and the tooltip; null until Build
        /// runs, and switched off instead of destroyed when the tabs should not show.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Settings tab; its anchoredPosition is the point the window hangs from in PlaceWindow,
        /// and its height sets the gap below it.
        /// </summary>
        private RectTransform _button;
        /// <summary>
        /// The settings window; it starts hidden and is opened or closed by the settings tab. Every
        /// placement helper returns early while it is inactive.
        /// </summary>
        private RectTransform _window;
        /// <summary>
        /// Pouch tab; its visibility is recomputed from ThunderPouch settings on every Place call.
        /// </summary>
        private RectTransform _pButton;
        /// <summary>
        /// Font given to every Text built here; a null font means Build or EnsureFont has not run
        /// yet, which is what Ready reports.
        /// </summary>
        private Font _font;
        /// <summary>
        /// Scaler on the root canvas; its scaleFactor (sf below) converts between screen pixels and
        /// canvas units in every placement sum.
        /// </summary>
        private CanvasScaler _scaler;
        /// <summary>
        /// Written each frame by Update (Shown) and Place (PouchShown), so they describe the
        /// previous or current frame's decision.
        /// </summary>
        internal static bool Shown, PouchShown;

        // The old "Settings" button is hidden: its one job (the settings window)
        // moved to the Inventory shortcut bar. Set false to bring it back.
        internal const bool ButtonHidden = true;

        /// <summary>
        /// Width of the skin's edge band and how far the frame is inset; the same pair goes to
        /// MatchInventory and to VikingStyle.Clearance, so content spacing matches the drawn frame.
        /// </summary>
        private const float FrameBand = 12f, FrameInset = 5f;

        /// <summary>
        /// Size handed to ModWindowSize.Size for the settings window; set to 10 x 10 in Build.
        /// </summary>
        private Vector2 _sOwn;
        /// <summary>
        /// Content holder under the window, pinned to the top-left corner and pushed in by Clear in
        /// both directions.
        /// </summary>
        private RectTransform _sContent;
        /// <summary>
        /// One action per built row or gate; each reads its config entry and updates text, colours
        /// or interactability. Rows add to it as they are built and nothing here removes them, so
        /// the list grows with every page built.
        /// </summary>
        private readonly List<Action> _refreshers = new List<Action>();
        /// <summary>
        /// True right after the window is opened; the next centred placement uses it to drop any
        /// stale drag state and offset so the window opens in the middle again.
        /// </summary>
        private bool _openedS = true;
        /// <summary>
        /// Offset from centre in canvas units while in centred mode; kept only in memory, so it
        /// resets whenever the window is reopened.
        /// </summary>
        private Vector2 _sOff;
        /// <summary>
        /// Ctrl-drag state shared by both placement modes; only one window uses it here.
        /// </summary>
        private DragState _dragS;
        internal static MapSettingsUI Inst;

        /// <summary>
        /// The tooltip box, its text rect and its Text are built lazily by ShowTip the first time a
        /// tip is needed.
        /// </summary>
        private RectTransform _tipBox;
        private RectTransform _tipTextRt;
        private Text _tipText;
        /// <summary>
        /// Hover zones registered by AddTip, one per row that has a config entry or explicit tip
        /// text; UpdateTip scans them in the order they were added.
        /// </summary>
        private readonly List<TipZone> _tips = new List<TipZone>();
        /// <summary>
        /// Zone under the mouse on the last frame, and the unscaled time it became so; together
        /// they give the 0.3 s delay before a tip shows.
        /// </summary>
        private TipZone _tipOver;
        private float _tipSince;

        /// <summary>
        /// Row counter for the alternating dark bands; headings and notes reset it to 0 so each
        /// block starts with an unbanded row.
        /// </summary>
        private int _band;
        /// <summary>
        /// Saturation and top brightness of every colour the hue and shade strips produce; a shade
        /// of 1 maps to brightness 0.62, so picked colours stay dark and muted.
        /// </summary>
        private const float MatteSat = 0.42f, MatteTop = 0.62f;

        public static void Apply(Harmony h)
        {
            // AccessTools looks the method up by name on the game's input class; the return type
            // check guards against a differently shaped method of the same name.
            var m = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel", null, null);
            if (m != null && m.ReturnType == typeof(float))
            {
                // Registered as a postfix, so WheelPostfix sees and can overwrite the float the
                // game's method already computed for every caller.
                h.SafePatch(m, null, new HarmonyMethod(typeof(MapSettingsUI).GetMethod(nameof(WheelPostfix))));
            }
            else BrareViaPlugin.Log.LogWarning("MapSettingsUI: ZInput.GetMouseScrollWheel not found; the wheel zooms the camera as well as the overlay.");
        }

        /// <summary>
        /// Runs after each wheel read. When any listed window is open the wheel value becomes 0, so
        /// scrolling there cannot also move the game's own zoom.
        /// </summary>
        public static void WheelPostfix(ref float __result)
        {
            // Any one open flag is enough; with all of them closed the game's value passes through
            // unchanged.
            if (DungeonMapUI.OverlayOpen || PortalMenu.IsOpen || ThorTalk.IsOpen || MultiWorldUI.IsOpen || DungeonChoiceUI.IsOpen
                || HudLayout.Editing || EternalSkillTree.IsOpen || BibleReaderUI.IsOpen || PokerUI.IsOpen)
            {
                __result = 0f;
            }
        }

        private const float RowLeft = 22f, RightEdge = 312f, NoteWidth = 290f;

        /// <summary>
        /// Stores the component so static callers can reach the one instance; a second instance
        /// would replace the first.
        /// </summary>
        private void Awake() { Inst = this; }

        /// <summary>
        /// Per-frame driver. Order matters: the tree panel is refreshed and ticked before the
        /// visibility check so it keeps updating even when the tabs are hidden, and Place must run
        /// before the refreshers so the window is positioned before its rows are refreshed.
        /// </summary>
        private void Update()
        {
            // Any exception inside the frame is caught and logged as a warning with its message,
            // so one failing row or lookup stops the rest of that frame but not later frames.
            try
            {
                bool want = WantButton();
                Shown = want;
                // Runs every refresher itself (each one guarded) while the tree panel is open,
                // which is why the window's own refresh below is skipped in that case, so rows are
                // not refreshed twice in one frame.
                if (TreeSettingsPanel.IsOpen) { RunRefreshers(); TreeSettingsPanel.Tick(); }
                if (!want)
                {
                    // Hides the whole canvas, tooltip included, rather than destroying it, so the
                    // next visible frame reuses the built objects.
                    if (_root != null && _root.activeSelf) _root.SetActive(false);
                    return;
                }
                // Build runs at most once per root; the second null check covers a Build that
                // failed to create the root.
                if (_root == null) Build();
                if (_root == null) return;
                // When the root comes back after being hidden, the window is forced closed, so
                // reopening the inventory always shows just the tabs.
                if (!_root.activeSelf)
                {
                    _root.SetActive(true);
                    _window.gameObject.SetActive(false);
                }
                Place();
                if (_window.gameObject.activeSelf && !TreeSettingsPanel.IsOpen)
                {
                    // Unguarded loop: if one refresher throws, the remaining ones are skipped this
                    // frame and the outer catch logs the message.
                    foreach (var r in _refreshers) r();
                }
                UpdateTip();
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Map settings: " + e.Message);
            }
        }

        /// <summary>
        /// Decides whether the tabs show: a local player must exist, the inventory must be visible,
        /// no chest may be open, and the MapSettingsButton setting must allow it.
        /// </summary>
        private static bool WantButton()
        {
            // Without a local player or inventory GUI (main menu, loading) there is nothing to
            // attach to.
            Player p = Player.m_localPlayer;
            if (p == null || InventoryGui.instance == null) return false;
            bool vis;
            // If the visibility call itself throws, the tabs are treated as not wanted.
            try { vis = InventoryGui.IsVisible(); } catch { return false; }
            if (!vis) return false;
            // Chests have their own window; the settings panel is for the player's own inventory.
            var container = Fast.Field<Container>(InventoryGui.instance, "m_currentContainer");
            // While a container is open the inventory screen belongs to the chest, so the tabs
            // stay hidden.
            if (container != null) return false;
            // A missing config entry behaves like "Always"; any value other than Off or
            // InDungeons, compared without case, also counts as always.
            string when = BrareViaPlugin.MapSettingsButton != null ? BrareViaPlugin.MapSettingsButton.Value : "Always";
            if (when.Equals("Off", StringComparison.OrdinalIgnoreCase)) return false;
            if (when.Equals("InDungeons", StringComparison.OrdinalIgnoreCase))
                return EndlessPortal.IsSite(p.transform.position) || p.transform.position.y > 1000f;
            return true;
        }

        /// <summary>
        /// Content inset from the window corner, in canvas units: the frame clearance for the band
        /// and inset, less 6. Build uses it for both the x and y of the content offset.
        /// </summary>
        private static float Clear
        {
            get
            {
                // The content starts a little in from the panel's edge band, so the buttons
                // sit the same distance from the panel's corner in both directions.
                return VikingStyle.Clearance(FrameBand, FrameInset) - 6f;
            }
        }

        /// <summary>
        /// Positions both tabs and the window each frame. Screen positions are worked out in
        /// pixels, then divided by sf because the canvas scales every anchoredPosition by that
        /// factor.
        /// </summary>
        private void Place()
        {
            // A missing scaler or a near-zero factor falls back to 1 so the divisions below stay
            // finite.
            float sf = _scaler != null && _scaler.scaleFactor > 0.01f ? _scaler.scaleFactor : 1f;

            // Our shortcut bar to the right of the inventory, just under its top edge.
            RectTransform invPanel = InventoryGui.instance != null ? InventoryGui.instance.m_player : null;
            Vector2 place;
            if (invPanel != null)
            {
                // World corners come back in the order bottom-left, top-left, top-right,
                // bottom-right, so index 0 and 2 are opposite corners of the inventory panel.
                Vector3[] invC = new Vector3[4];
                invPanel.GetWorldCorners(invC);
                Canvas invCanvas = invPanel.GetComponentInParent<Canvas>();
                // Overlay canvases map world to screen with no camera; for camera or world
                // canvases the root canvas's camera is needed, or the screen points come out
                // wrong.
                Camera invCam = invCanvas != null && invCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? invCanvas.rootCanvas.worldCamera : null;
                Vector2 invLeft = RectTransformUtility.WorldToScreenPoint(invCam, invC[0]);
                Vector2 invRight = RectTransformUtility.WorldToScreenPoint(invCam, invC[2]);
                // When the ring look is on, the ring's width pushes the tabs out by the same
                // amount, scaled by sf like every other pixel offset.
                float over = InventoryLook.InventoryRing ? InventoryLook.Ring : 0f;
                // Right edge of the inventory plus the ring, and the lower of the two corner
                // heights minus a gap (6 with the tab hidden, else 33) plus the ring. Example:
                // right edge 1200, lower corner at 500, no ring, sf 1, tab hidden gives the point
                // (1200, 494).
                place = new Vector2(Mathf.Max(invLeft.x, invRight.x) + over * sf,
                    Mathf.Min(invLeft.y, invRight.y) - ((ButtonHidden ? 6f : 33f) + over) * sf);
            }
            else place = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // anchoredPosition is in canvas units (the canvas scales by sf)
            _button.anchoredPosition = place / sf;

            // The pouch has its own tab beside this one.
            PouchShown = ThunderPouch.Allowed && !ThunderPouch.DockToTree;
            // Only toggles the tab when the wanted state differs, so SetActive is not called every
            // frame.
            if (_pButton.gameObject.activeSelf != PouchShown) _pButton.gameObject.SetActive(PouchShown);
            // With the settings tab hidden the pouch tab takes its spot; otherwise it sits 114
            // pixels (tab width plus a 4 gap) further left, both before dividing by sf.
            _pButton.anchoredPosition = new Vector2(place.x - (ButtonHidden ? 0f : 110f + 4f), place.y) / sf;

            // Size of the window is set before placement because Fit and the clamps below read
            // sizeDelta.
            ModWindowSize.Size(_window, _sOwn, sf);
            // Centred mode is the default when the OpenCentred entry is missing.
            if (Centred)
            {
                // An old drag start would throw from somewhere far off the screen.
                if (_openedS) { _openedS = false; _dragS = default(DragState); _sOff = Vector2.zero; }
                // Centre is given the live drag offset while dragging so the window follows the
                // mouse, and the kept offset once released.
                DragFree(_window, ref _dragS, ref _sOff, sf);
                Centre(_window, sf, _dragS.Active ? _dragS.Off : _sOff);
            }
            else
            {
                // Anchored mode: shrink if needed, then handle a Ctrl drag whose result goes into
                // SettingsWindowOffset, then place under the tabs with the live or saved offset.
                Fit(_window, sf);
                Drag(_window, BrareViaPlugin.SettingsWindowOffset, ref _dragS, sf);
                PlaceWindow(_window, place, sf, _dragS.Active ? _dragS.Off : BrareViaPlugin.SettingsWindowOffset.Value);
            }
        }

        /// <summary>
        /// Reads the setting fresh every call, so switching it takes effect on the next frame.
        /// </summary>
        private static bool Centred => BrareViaPlugin.OpenCentred == null || BrareViaPlugin.OpenCentred.Value;

        // Shrink a window that is taller or wider than the screen, so its closing bar is
        // always reachable (never bigger than 1, so the settings window keeps its size).
        private static float Fit(RectTransform window, float sf)
        {
            // Returns the uniform scale k that makes the window fit the screen less a 60 pixel
            // margin in each direction, never above 1. Example: sizeDelta height 800 with sf 1.5
            // is 1200 pixels; on a 1080 screen (1080 - 60) / 1200 gives k = 0.85. Max(1) keeps an
            // empty size from dividing by zero.
            if (window == null) return 1f;
            float h = window.sizeDelta.y * sf, w = window.sizeDelta.x * sf;
            float k = Mathf.Min(1f, (Screen.height - 60f) / Mathf.Max(1f, h),
                (Screen.width - 60f) / Mathf.Max(1f, w));
            // Writes the scale only when it changes by more than 0.001, so a steady window is not
            // dirtied every frame.
            if (Mathf.Abs(window.localScale.x - k) > 0.001f) window.localScale = new Vector3(k, k, 1f);
            return k;
        }

        // Open in the middle of the screen, nudged by the given offset.
        private static void Centre(RectTransform window, float sf, Vector2 offset)
        {
            // Places the window so its middle sits at the screen's middle, plus an offset in
            // canvas units. The pivot is the top-right corner, so the position given is that
            // corner.
            if (window == null || !window.gameObject.activeSelf) return;
            float k = Fit(window, sf);
            // Size in screen pixels after the fit scale, since the scale shrinks the window around
            // its pivot.
            Vector2 size = window.sizeDelta * sf * k;

            // Keep the closing bar on screen.
            Vector2 p = new Vector2((Screen.width + size.x) * 0.5f, (Screen.height + size.y) * 0.5f) + offset * sf;
            // The top edge stays between 80 pixels from the bottom and 4 below the screen's top,
            // which keeps the closing bar reachable.
            p.y = Mathf.Clamp(p.y, 80f, Screen.height - 4f);
            // The right edge stays at least 80 pixels in from the left, and the left edge (right
            // edge minus width) at least 80 pixels in from the right, so some of the window always
            // shows.
            p.x = Mathf.Clamp(p.x, 80f, Screen.width + size.x - 80f);
            window.anchoredPosition = p / sf;
        }

        // Drag the window anywhere with a Ctrl key held; the spot is not saved.
        private static void DragFree(RectTransform window, ref DragState d, ref Vector2 off, float sf)
        {
            // Closing the window cancels any drag in progress.
            if (window == null || !window.gameObject.activeSelf) { d.Active = false; return; }
            Vector2 m = Input.mousePosition;
            if (d.Active)
            {
                // Releasing the left button ends the drag and keeps the last offset in memory
                // only.
                if (!Input.GetMouseButton(0)) { d.Active = false; off = d.Off; return; }
                // Mouse travel is divided by sf to get canvas units. Example: moving 150 pixels
                // right with sf 1.5 adds 100 to the offset.
                d.Off = d.Start + (m - d.From) / sf;
                return;
            }
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // A drag starts only on the frame the left button goes down, with either Ctrl key held
            // and the mouse over the window; the null camera fits the overlay canvas.
            if (ctrl && Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(window, m, null))
            {
                d.Active = true; d.From = m; d.Start = off; d.Off = off;
            }
        }

        // Hold a Ctrl key and drag the window to move it; the position is remembered.
        private static void Drag(RectTransform window, ConfigEntry<Vector2> saved, ref DragState d, float sf)
        {
            // Same drag as DragFree, but the offset comes from and goes back to a config entry, so
            // the window returns to that spot next time.
            if (window == null || !window.gameObject.activeSelf) { d.Active = false; return; }
            Vector2 m = Input.mousePosition;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (d.Active)
            {
                if (!Input.GetMouseButton(0))
                {
                    d.Active = false;
                    // Writes the entry only if the offset changed; the config file is saved on
                    // every release anyway, and any save failure is ignored.
                    if (saved.Value != d.Off) saved.Value = d.Off;
                    try { BrareViaPlugin.Instance.Config.Save(); } catch { }
                    // Logged with the entry's key and the rounded offset so the saved position can
                    // be found in the log.
                    BrareViaPlugin.Log.LogInfo($"{saved.Definition.Key}: position saved ({d.Off.x:0}, {d.Off.y:0}).");
                    return;
                }
                d.Off = d.Start + (m - d.From) / sf;
                return;
            }
            if (ctrl && Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(window, m, null))
            {
                // The drag starts from the saved value, not from where the window was last drawn.
                d.Active = true; d.From = m; d.Start = saved.Value; d.Off = saved.Value;
            }
        }

        // Below the shortcut bar and left-aligned with it, clamped to the screen.
        private void PlaceWindow(RectTransform window, Vector2 buttonTopRight, float sf, Vector2 offset)
        {
            // Hangs the window from the tab point given: top-right corner under the tab with a 4
            // pixel gap, then shifted by the offset. Size here ignores any Fit scale.
            if (window == null || !window.gameObject.activeSelf) return;
            Vector2 size = window.sizeDelta * sf;
            // anchoredPosition, in canvas units; needs a screen point, so convert.
            Vector2 p = buttonTopRight - new Vector2(0f, _button.sizeDelta.y * sf + 4f * sf) + offset * sf;
            // With no offset, a window that would reach within 4 pixels of the bottom is flipped
            // to sit above the tab point instead.
            if (offset == Vector2.zero && p.y - size.y < 4f) p.y = buttonTopRight.y + size.y + 4f * sf;
            // A saved offset may move the window; it may not push its closing bar off screen.
            if (offset == Vector2.zero)
                p.y = Mathf.Clamp(p.y, Mathf.Min(size.y + 4f, Screen.height - 4f), Screen.height - 4f);
            else p.y = Mathf.Clamp(p.y, 80f, Screen.height - 4f);
            // The left edge stays 4 pixels in from the left and the right edge 4 in from the
            // right.
            p.x = Mathf.Clamp(p.x, size.x + 4f, Screen.width - 4f);
            window.anchoredPosition = p / sf;
        }

        /// <summary>
        /// True once a font has been loaded, meaning text-building calls from outside can run.
        /// </summary>
        internal bool Ready { get { return _font != null; } }
        /// <summary>
        /// Gives any window the same skinned frame as the settings window, with the same band and
        /// inset.
        /// </summary>
        internal void SkinWindow(Image img, RectTransform rt) { InventoryLook.MatchInventory(img, rt, 3, FrameBand, FrameInset); }
        /// <summary>
        /// Exposes the content inset for other panels that lay out rows the same way.
        /// </summary>
        internal static float PanelClear { get { return Clear; } }
        /// <summary>
        /// Builds a button with this window's look for other code; the font is loaded first because
        /// MakeButton gives the label _font.
        /// </summary>
        internal RectTransform SkinButton(Transform parent, string label, Vector2 size, Action onClick, int seed)
        {
            EnsureFont();
            return MakeButton(parent, label, size, VikingStyle.ButtonBg, onClick, 1, seed);
        }

        internal void EnsureFont()
        {
            // Loads the font once; later calls do nothing.
            if (_font == null) _font = VikingStyle.Font();
        }

        internal void RunRefreshers()
        {
            // Each refresher runs in its own try, so one failing row leaves the others updated;
            // used while the tree panel drives the rows.
            foreach (var r in _refreshers) { try { r(); } catch { } }
        }

        // The window-look pages.
        internal float WinSec(int i, Transform w, float y)
        {
            // Builds one window-look page into w starting at height y and returns the new y below
            // the last row. Indexes 0 to 5 match WinSecNames; any other index adds nothing and
            // returns y unchanged.
            switch (i)
            {
                case 0:
                    Section(w, "Window look", ref y);
                    var items = Skins.InventoryNames();
                    // The same list serves as stored values and shown labels, so the skin names
                    // are written to the config as they appear.
                    Choice(w, "Inventory skin", ref y, InventoryLook.WindowSkin, items, items);
                    // The torn-edge row is built every time but dims and stops taking clicks while
                    // the current skin cannot tear.
                    Gate(w, () => InventoryLook.TornPossible, () =>
                    {
                        string[] tVals = { "Off", "Subtle", "Torn" };
                        Choice(w, "Torn edges", ref y, InventoryLook.TornEdges, tVals, tVals);
                    });

                    var bs = Skins.ButtonNames();
                    Choice(w, "Button skin", ref y, ButtonSkin.Style, bs, bs);

                    var ts = TabLook.Names();
                    Choice(w, "Tab buttons", ref y, TabLook.Style, ts, ts);

                    // The colour row only responds while the Colour skin is in use.
                    Gate(w, () => InventoryLook.ColourLook, () => ColourRow(w, "Skin colour (skin: Colour)", ref y, InventoryLook.SkinCol));
                    return y;

                case 1:
                    Section(w, "Slot borders", ref y);
                    var ss = SlotLook.Names();
                    Choice(w, "Slot border", ref y, SlotLook.Style, ss, ss);
                    // Opacity only matters for a non-game border, so it is gated off while the
                    // style is "Game", compared without case.
                    Gate(w, () => !string.Equals(SlotLook.Style.Value, "Game", StringComparison.OrdinalIgnoreCase),
                        () => Opacity(w, "Slot border opacity", ref y, SlotLook.Opacity));
                    return y;

                case 2:
                    Section(w, "Window opacity", ref y);

                    // Steps go through InventoryLook.StepOpacity; the arrows grey out at the ends
                    // (below 0.001 and above 0.999), and hold = true makes them repeat while
                    // pressed.
                    Number(w, "All windows", ref y, () => Pct(InventoryLook.Opacity),
                        d => InventoryLook.StepOpacity(d),
                        d => d < 0 ? InventoryLook.Opacity > 0.001f : InventoryLook.Opacity < 0.999f,
                        InventoryLook.WindowOpacity, null, true);
                    return y;

                case 3:
                    Section(w, "BepInEx log window", ref y);

                    // No allowed check, so both arrows always flip the launch setting; - and + do
                    // the same thing here.
                    Number(w, "Show on launch", ref y,
                        () => BepInExConsole.Get() ? "On" : "Off",
                        d => BepInExConsole.Set(!BepInExConsole.Get()),
                        null, null, "Show the BepInEx log window when the game starts. Takes effect on the next launch.");
                    Note(w, "Takes effect next time you launch the game.", ref y);

                    // Shows Off when the log window is both disabled and closed, else Open or
                    // Closed. + opens and - closes, and only while the log window setting is on; -
                    // is also allowed to close an open window after the setting was switched off.
                    Number(w, "Log window now", ref y,
                        () => !BepInExConsole.Get() && !BepInExConsoleWindow.IsOpen() ? "Off" :
                            BepInExConsoleWindow.IsOpen() ? "Open" : "Closed",
                        d => { if (d > 0) BepInExConsoleWindow.Open(); else BepInExConsoleWindow.Close(); },
                        d => BepInExConsole.Get() || (d < 0 && BepInExConsoleWindow.IsOpen()),
                        null, "Open (+) or close (-) the BepInEx log window right now. Greyed out while the log window is off.");
                    Note(w, "+ opens it, - closes it. Greyed out while the BepInEx window is off.", ref y);
                    return y;

                case 4:
                    Section(w, "Chest contents (look at a chest)", ref y);

                    Toggle(w, "Show chest contents", ref y, ChestPeek.Enabled);

                    // All chest-peek rows below are in one gate on the Enabled entry; the two
                    // inner gates then hide the icon or text rows by display mode, so a gate
                    // inside a gate still works.
                    Gate(w, () => ChestPeek.Enabled.Value, () =>
                    {
                    Number(w, "Only while holding", ref y,
                        () => KeyName(ChestPeek.HoldKey.Value),
                        d => ChestPeek.HoldKey.Value = StepKey(ChestPeek.HoldKey.Value, d, HoldKeys),
                        null, ChestPeek.HoldKey);
                    Number(w, "Show as", ref y,
                        () => ChestPeek.Mode.Value.ToString(),
                        d => ChestPeek.Mode.Value = (ChestPeek.ShowMode)(((int)ChestPeek.Mode.Value + d + 3) % 3),
                        null, ChestPeek.Mode);
                    // Icon rows apply to every mode except plain text.
                    Gate(w, () => ChestPeek.Mode.Value != ChestPeek.ShowMode.Text, () =>
                    {
                        Number(w, "Icons per row", ref y, () => ChestPeek.IconColumns.Value.ToString(),
                            d => ChestPeek.IconColumns.Value = Mathf.Clamp(ChestPeek.IconColumns.Value + d, 1, 16), null, ChestPeek.IconColumns);
                        Number(w, "Icon rows", ref y, () => ChestPeek.IconRows.Value.ToString(),
                            d => ChestPeek.IconRows.Value = Mathf.Clamp(ChestPeek.IconRows.Value + d, 1, 8), null, ChestPeek.IconRows);
                        Number(w, "Icon size", ref y, () => ChestPeek.IconSize.Value + " px",
                            d => ChestPeek.IconSize.Value = Mathf.Clamp(ChestPeek.IconSize.Value + d * 4, 20, 96), null, ChestPeek.IconSize);
                    });
                    // Text rows apply to every mode except icons only.
                    Gate(w, () => ChestPeek.Mode.Value != ChestPeek.ShowMode.Icons, () =>
                    {
                        Number(w, "Text lines", ref y, () => ChestPeek.MaxLines.Value.ToString(),
                            d => ChestPeek.MaxLines.Value = Mathf.Clamp(ChestPeek.MaxLines.Value + d, 1, 20), null, ChestPeek.MaxLines);
                        Number(w, "Text items per line", ref y, () => ChestPeek.PerLine.Value.ToString(),
                            d => ChestPeek.PerLine.Value = Mathf.Clamp(ChestPeek.PerLine.Value + d, 1, 4), null, ChestPeek.PerLine);
                    });
                    Toggle(w, "Show empty chests", ref y, ChestPeek.ShowEmpty);
                    });
                    return y;

                case 5:
                    Section(w, "Pouch", ref y);
                    Toggle(w, "Pouch on", ref y, ThunderPouch.Enabled);

                    Gate(w, () => ThunderPouch.Enabled.Value, () =>
                    {
                        string[] dockVals = { "InventoryBottom", "Inventory", "SkillTree" };
                        Choice(w, "Pouch shows", ref y, ThunderPouch.Dock, dockVals,
                            new[] { "Under inventory", "By inventory", "By skill tree" });
                        Toggle(w, "Pouch beside traders and Thor", ref y, ThunderPouch.AtTraders);
                        Number(w, "Thunderstone it holds", ref y, () => ThunderPouch.Capacity.Value.ToString(),
                            d => ThunderPouch.Capacity.Value = Mathf.Clamp(ThunderPouch.Capacity.Value + d * 100, 100, 5000), null, ThunderPouch.Capacity);
                        Number(w, "Each dust it holds", ref y, () => ThunderPouch.PocketCapacity.Value.ToString("N0"),
                            d => ThunderPouch.PocketCapacity.Value = Mathf.Clamp(ThunderPouch.PocketCapacity.Value + d * 1000, 1000, 100000), null, ThunderPouch.PocketCapacity);
                        Toggle(w, "Thunderstone to pouch by itself", ref y, ThunderPouch.AutoCollect);
                        Toggle(w, "Dust to pouch by itself", ref y, ThunderPouch.DustAutoCollect);
                        Toggle(w, "Crafting uses the pouch", ref y, ThunderPouch.Crafting);
                        Toggle(w, "Stones and dust on this server", ref y, ThunderPouch.OnServers);
                    });

                    Number(w, "Coins in the pouch", ref y, () => CoinPurse.PurseShown,
                        d => CoinPurse.Mode.Value = (AutoMode)(((int)CoinPurse.Mode.Value + d + 3) % 3),
                        null, CoinPurse.Mode);
                    // Coin pouch options dim whenever the purse is not in use, whatever the reason
                    // PurseOn gives.
                    Gate(w, () => CoinPurse.PurseOn, () =>
                    {
                        Toggle(w, "Picked-up coins to pouch", ref y, CoinPurse.AutoDeposit);
                        Toggle(w, "Traders take from the pouch", ref y, CoinPurse.Traders);
                        Toggle(w, "Sales go to the pouch", ref y, CoinPurse.SellToPurse);
                    });
                    Toggle(w, "Players bring their own pouch here", ref y, CoinPurse.PcPurseOnServers);
                    Note(w, "One pouch for all your characters. Coins Auto: a character with Path of Valheiman's Magic Purse keeps its coins there instead. Ctrl + drag moves the pouch (beside a trader it follows the window).", ref y);
                    Note(w, "The Pouch tab under the inventory opens and closes the pouch window.", ref y);
                    return y;
            }
            return y;
        }

        // All settings pages, by index into SecNames.
        internal float Sec(int i, Transform w, float y)
        {
            // Builds settings page i into w from y and returns the y below it. The index follows
            // SecNames, so case numbers must match that array; the cases need not be in order (30
            // to 34 are not). 12 to 17 forward to WinSec pages 0 to 5, and an unknown index adds
            // nothing.
            switch (i)
            {
                case 0:
                    // A 300 x 30 button instead of a setting row; clicking it hides the tree panel
                    // before opening the world picker, so the two do not show at once.
                    Row(MakeButton(w, "Multiworld", new Vector2(300f, 30f), VikingStyle.ButtonBg, () =>
                    {
                        TreeSettingsPanel.Hide();
                        MultiWorldUI.Toggle();
                    }, 1, 25), 12f, ref y, 300f, 30f);
                    Note(w, "Travel to another world: your saved worlds, a check of the mods each one runs, and Add a world.", ref y);
                    return y;

                case 1:
                    Section(w, "Difficulty", ref y);
                    Toggle(w, "Power scaling", ref y, BrareViaPlugin.PowerScaling);
                    Note(w, "ON: enemies grow with your power (gear, skill, level, world difficulty) - in brarevia, bosses, corrupted stones AND the normal world, where creatures gain stars as you get stronger.", ref y);
                    Note(w, "OFF: nothing scales to you. All of it uses one fixed difficulty, whatever you wear, and the normal world's creatures stay as the game made them.", ref y);
                    Toggle(w, "Loot scaling", ref y, BrareViaPlugin.LootScaling);
                    Note(w, "ON: loot gets better everywhere (the whole world and dungeons) with the boss keys the world has and with your power: more bonus rolls, better item modifiers, and a chance of loot from the next biome up. Works even while Power scaling is off.", ref y);
                    Toggle(w, "Boss echoes", ref y, EchoBosses.Enabled);
                    Note(w, "ON: until you have beaten every boss, a boss you beat reforms as an echo, one at a time. Its trophy whispers, its biome sends more and more Nemesis creatures at you, and raising it at its altar brings \"Echo of ...\" (the same boss and loot). Beat the echo to end it.", ref y);
                    Section(w, "Double jump (air roll)", ref y);
                    Toggle(w, "Air roll", ref y, Flight.AirRoll);
                    Gate(w, () => Flight.AirRoll.Value, () =>
                    {
                        Number(w, "Lift (m/s)", ref y, () => Flight.AirRollLift.Value.ToString("0.0"),
                            d => Flight.AirRollLift.Value = Mathf.Clamp(Mathf.Round((Flight.AirRollLift.Value + d * 0.5f) * 10f) / 10f, 0f, 12f), null, Flight.AirRollLift);
                        Number(w, "Jump multiplier", ref y, () => Flight.AirRollJump.Value.ToString("0.00"),
                            d => Flight.AirRollJump.Value = Mathf.Clamp(Mathf.Round((Flight.AirRollJump.Value + d * 0.1f) * 100f) / 100f, 0.5f, 3f), null, Flight.AirRollJump);
                        Number(w, "Full push for (share of the roll)", ref y, () => Flight.AirRollRise.Value.ToString("0.00"),
                            d => Flight.AirRollRise.Value = Mathf.Clamp(Mathf.Round((Flight.AirRollRise.Value + d * 0.05f) * 100f) / 100f, 0f, 1f), null, Flight.AirRollRise);
                        Number(w, "Roll speed sideways (m/s)", ref y, () => Flight.AirRollSpeed.Value.ToString("0.0"),
                            d => Flight.AirRollSpeed.Value = Mathf.Clamp(Mathf.Round((Flight.AirRollSpeed.Value + d * 0.5f) * 10f) / 10f, 2f, 20f), null, Flight.AirRollSpeed);
                        Note(w, "Press Jump again in the air. Upward speed = Lift x Jump multiplier; it stays at full strength for the share of the roll set above, then fades. All apply at once.", ref y);
                    });
                    // Left click moves to the next drop level and right click back, wrapping at
                    // both ends as Choice does.
                    Choice(w, "Angelic drops", ref y, AngelicDrops.DropLevel, AngelicDrops.DropLevels, AngelicDrops.DropLevelNames);
                    Note(w, "How often Angelic items drop from chests and creatures. Normal is the default; each click goes one step higher, up to Power creep at 50% (handy for testing). Right click goes back.", ref y);
                    return y;

                case 2:
                    Section(w, "Combat and time", ref y);
                    Toggle(w, "Real shield combat", ref y, ShieldCombat.Enabled);
                    Note(w, "A raised shield takes a share off physical hits, a parry throws the attacker's weapon arm off, tap a direction to bash, and a normal attack with the shield up is a thrust. A weapon in each hand also blocks.", ref y);
                    Toggle(w, "Weapons act like weapons", ref y, WeaponStyles.Enabled);
                    Note(w, "Axes chop shields, hammers and clubs stagger and break bones, spears hit charging enemies harder, magic skill raises spell damage and eitr regeneration.", ref y);
                    Toggle(w, "Lunge on each swing", ref y, WeaponStyles.Lunge);
                    Toggle(w, "Faction standing", ref y, Factions.Enabled);
                    Note(w, "Each biome has two rival sides of creatures. Make an offering in the biome (press J) to be at peace with a side; killing its creatures breaks it. Trusted and Allied ranks need a pledge to one side. A hostile side sends its Nemesis after you.", ref y);
                    Toggle(w, "Running tires you", ref y, RunFatigue.Enabled);
                    Note(w, "The longer you run without stopping, the more stamina each second costs, up to three times the normal drain after 400 m (RunFatigue settings in the config). A pause of a couple of seconds starts it over.", ref y);
                    Toggle(w, "Longer days", ref y, WorldTime.LongDays);
                    Note(w, "A game day lasts the hours set in the config (WorldTime, DayLengthHours: 24 = real time). Sleeping still skips the night. Everyone on a server should use the same.", ref y);
                    Toggle(w, "Long-lasting food", ref y, Hunger.LongFood);
                    Toggle(w, "Hunger", ref y, Hunger.HungerOn);
                    Note(w, "With no food active you grow hungry: slower stamina regeneration and movement, less damage. It never kills you.", ref y);
                    return y;

                case 3:
                    Section(w, "Dungeon map", ref y);
                    Toggle(w, "Dungeon map on", ref y, BrareViaPlugin.MapEnabled);
                    Gate(w, () => BrareViaPlugin.MapEnabled.Value, () =>
                    {
                        Toggle(w, "Turn with the camera", ref y, BrareViaPlugin.MapRotate);
                        Toggle(w, "In the game's dungeons", ref y, BrareViaPlugin.MapVanillaDungeons);
                        // The map choice only appears when the bridge reports the other mod
                        // present; without it the row is not built at all.
                        if (PovBridge.Present)
                            Choice(w, "Map to use", ref y, BrareViaPlugin.MapWithPov,
                                new[] { "BrareVia", "PathOfValheiman" }, new[] { "Endless", "Path of Val." });
                    });
                    return y;

                case 4:
                    Section(w, "Minimap", ref y);
                    Gate(w, () => BrareViaPlugin.MapEnabled.Value, () =>
                    {
                        Number(w, "Visibility", ref y, () => Pct(BrareViaPlugin.MapOpacity.Value),
                            d => BrareViaPlugin.MapOpacity.Value = Mathf.Clamp(BrareViaPlugin.MapOpacity.Value + d * 0.1f, 0.1f, 1f), null, BrareViaPlugin.MapOpacity);
                        // Zoom walks ZoomSteps through StepZoom; a value of 0 or less reads as
                        // "whole".
                        Number(w, "Zoom", ref y, () => Meters(BrareViaPlugin.MapViewMeters.Value),
                            d => BrareViaPlugin.MapViewMeters.Value = StepZoom(BrareViaPlugin.MapViewMeters.Value, d), null, BrareViaPlugin.MapViewMeters);
                        // One row edits two entries: the scale over the minimaps (1 to 2 in 0.05
                        // steps) when that mode is on, otherwise the small map size (200 to 700 in
                        // 20s). Its tooltip always comes from MapSmallSize.
                        Number(w, "Size", ref y,
                            () => BrareViaPlugin.MapOverMinimaps.Value
                                ? $"x{BrareViaPlugin.MapOverMinimapScale.Value:0.00}"
                                : $"{BrareViaPlugin.MapSmallSize.Value:0}",
                            d =>
                            {
                                if (BrareViaPlugin.MapOverMinimaps.Value)
                                    BrareViaPlugin.MapOverMinimapScale.Value = Mathf.Clamp(BrareViaPlugin.MapOverMinimapScale.Value + d * 0.05f, 1f, 2f);
                                else
                                    BrareViaPlugin.MapSmallSize.Value = Mathf.Clamp(BrareViaPlugin.MapSmallSize.Value + d * 20f, 200f, 700f);
                            }, null, BrareViaPlugin.MapSmallSize);
                        Toggle(w, "Over the minimaps", ref y, BrareViaPlugin.MapOverMinimaps);
                    });
                    return y;

                case 5:
                    Section(w, "Overlay map", ref y);
                    Gate(w, () => BrareViaPlugin.MapEnabled.Value, () =>
                    {
                        Number(w, "Visibility", ref y, () => Pct(BrareViaPlugin.MapOverlayOpacity.Value),
                            d => BrareViaPlugin.MapOverlayOpacity.Value = Mathf.Clamp(BrareViaPlugin.MapOverlayOpacity.Value + d * 0.1f, 0.1f, 1f), null, BrareViaPlugin.MapOverlayOpacity);
                        Number(w, "Zoom", ref y, () => Meters(BrareViaPlugin.MapLargeViewMeters.Value),
                            d => BrareViaPlugin.MapLargeViewMeters.Value = StepZoom(BrareViaPlugin.MapLargeViewMeters.Value, d), null, BrareViaPlugin.MapLargeViewMeters);
                        // Margin is a fraction shown as a percent: 0.02 to 0.3 in steps of 0.02,
                        // so 2% to 30%.
                        Number(w, "Space round it", ref y, () => Mathf.RoundToInt(BrareViaPlugin.MapOverlayMargin.Value * 100f) + "%",
                            d => BrareViaPlugin.MapOverlayMargin.Value = Mathf.Clamp(BrareViaPlugin.MapOverlayMargin.Value + d * 0.02f, 0.02f, 0.3f), null, BrareViaPlugin.MapOverlayMargin);
                    });
                    return y;

                case 6:
                    Section(w, "Both maps", ref y);
                    Gate(w, () => BrareViaPlugin.MapEnabled.Value, () =>
                    {
                        Number(w, "Chests from zoom", ref y, () => $"{BrareViaPlugin.MapDetailMeters.Value:0} m",
                            d => BrareViaPlugin.MapDetailMeters.Value = Mathf.Clamp(BrareViaPlugin.MapDetailMeters.Value + d * 10f, 20f, 600f), null, BrareViaPlugin.MapDetailMeters);
                        Toggle(w, "Show creatures", ref y, BrareViaPlugin.MapShowCreatures);
                        Toggle(w, "Show your trail", ref y, BrareViaPlugin.MapTrail);
                    });
                    return y;

                case 7:
                    Section(w, "Game dungeons", ref y);
                    Toggle(w, "Respawn everything inside", ref y, DungeonRespawn.Enabled);
                    Gate(w, () => DungeonRespawn.Enabled.Value, () =>
                    {
                        Number(w, "Empty this long first", ref y, () => DungeonRespawn.EmptyDays.Value.ToString("0.#") + " day(s)",
                            d => DungeonRespawn.EmptyDays.Value = Mathf.Clamp(Mathf.Round((DungeonRespawn.EmptyDays.Value + d * 0.5f) * 2f) / 2f, 0.5f, 30f), null, DungeonRespawn.EmptyDays);
                    });
                    return y;

                case 8:
                    Section(w, "Vault", ref y);
                    Choice(w, "Chests", ref y, Vault.Chests, new[] { "Both", "NearBed", "Built" }, new[] { "Built or bed", "Near bed", "Built by you" });
                    // The bed radius only matters when bed-based chests count, so it is gated off
                    // for "Built".
                    Gate(w, () => !string.Equals(Vault.Chests.Value, "Built", StringComparison.OrdinalIgnoreCase), () =>
                    {
                        Number(w, "Around the bed", ref y, () => $"{Vault.BedRadius.Value:0} m",
                            d => Vault.BedRadius.Value = Mathf.Clamp(Vault.BedRadius.Value + d * 10f, 10f, 500f), null, Vault.BedRadius);
                    });
                    Toggle(w, "Shared by my characters", ref y, Vault.ShareCharacters);
                    Toggle(w, "Expand chests when full", ref y, Vault.ExpandChests);
                    Gate(w, () => Vault.ExpandChests.Value, () =>
                    {
                        Number(w, "Most rows added per chest", ref y, () => Vault.ExpandMaxRows.Value.ToString(),
                            d => Vault.ExpandMaxRows.Value = Mathf.Clamp(Vault.ExpandMaxRows.Value + d, 1, 30), null, Vault.ExpandMaxRows);
                    });
                    Toggle(w, "Limit by world keys", ref y, Vault.KeyLimit);
                    Gate(w, () => Vault.KeyLimit.Value, () =>
                    {
                        Number(w, "Biomes ahead allowed", ref y,
                            () => Vault.KeyBiomesAhead.Value != 0 ? "next +" + Vault.KeyBiomesAhead.Value : "next only",
                            d => Vault.KeyBiomesAhead.Value = Mathf.Clamp(Vault.KeyBiomesAhead.Value + d, 0, 8), null, Vault.KeyBiomesAhead);
                    });
                    Toggle(w, "Travel stash", ref y, Vault.TravelStash);
                    Gate(w, () => Vault.TravelStash.Value, () =>
                    {
                        Toggle(w, "Travel stash on server", ref y, Vault.TravelOnServers);
                    });
                    return y;

                case 9:
                    Section(w, "Biome lock (private boss keys)", ref y);
                    Toggle(w, "Biome lock", ref y, BiomeLock.Enabled);
                    // Read-only row: the change does nothing and allowed always returns false, so
                    // both arrows stay greyed and the label and value are dimmed by the refresher.
                    Number(w, "Your bosses", ref y, () =>
                    {
                        // Counts the keys every refresh, even while the lock is off and "lock off"
                        // is shown.
                        int n = BiomeLock.MyKeys.Count();
                        return !BiomeLock.On ? "lock off" : n + " key(s)";
                    }, d => { }, d => false,
                        null, "How many boss keys you hold. A dungeon of the next biome opens only once you have beaten that biome's boss.");
                    Toggle(w, "Dev commands in single player", ref y, DevCommands.SinglePlayer);
                    Note(w, "On: only players who damaged a boss get its key, the world gets none, and every boss key check uses your own keys.", ref y);
                    return y;

                case 10:
                    Section(w, "Portals", ref y);
                    Choice(w, "Portal system", ref y, PortalSystem.Mode, new[] { "Auto", "On", "Off" }, new[] { "Auto", "On", "Off" });
                    Toggle(w, "Walking in opens the list", ref y, PortalMenu.WalkIn);
                    Note(w, "ON: walking into a portal makes it shudder and opens the list of destinations (E still works). OFF: walking in travels to the portal's pair, as the game does.", ref y);
                    Choice(w, "Portal look", ref y, PortalFrameless.Style, new[] { "Sheet", "Swirl", "Red Swirl", "Vanilla" },
                        new[] { "Sheet (blue sheet)", "Swirl (ice blue)", "Red Swirl (no frame)", "Vanilla (with frame)" });
                    Note(w, "Sheet: a flat rippling sheet you walk into (it shudders before the list opens). Swirl: the game's own portal in ice blue. Red Swirl: the game's own red swirl, with the frame hidden as set below. Vanilla: the game's own portal as it comes, with its wooden frame. Looks apply at once, and Vanilla and Red Swirl bring back the game's own colours, frame and solid body with no restart.", ref y);
                    // Sheet options are live for the Sheet look, and also when the style entry is
                    // missing.
                    Gate(w, () => PortalFrameless.Style == null || string.Equals(PortalFrameless.Style.Value, "Sheet", StringComparison.OrdinalIgnoreCase), () =>
                    {
                        Choice(w, "Sheet colour", ref y, PortalFrameless.SheetColour, PortalHexes, PortalNames);
                        Note(w, "Applies at once. It does not change your own picture if you added portal_sheet.png to the config folder. Size: 1 = a Stone Portal, 0.4 = about a door.", ref y);
                        Number(w, "Sheet size", ref y, () => PortalFrameless.SheetScale.Value.ToString("0.00"),
                            d => PortalFrameless.SheetScale.Value = Mathf.Clamp(Mathf.Round((PortalFrameless.SheetScale.Value + d * 0.05f) * 100f) / 100f, 0.3f, 1.5f), null, PortalFrameless.SheetScale);
                    });
                    // Swirl options need the entry to exist and read "Swirl", compared without
                    // case.
                    Gate(w, () => PortalFrameless.Style != null && string.Equals(PortalFrameless.Style.Value, "Swirl", StringComparison.OrdinalIgnoreCase), () =>
                    {
                        Toggle(w, "Ice-blue swirl", ref y, PortalLook.Enabled);
                        Choice(w, "Swirl colour", ref y, PortalLook.Colour, PortalHexes, PortalNames);
                        Number(w, "Swirl strength", ref y, () => PortalLook.Strength.Value.ToString("0.0"),
                            d => PortalLook.Strength.Value = Mathf.Clamp(Mathf.Round((PortalLook.Strength.Value + d * 0.2f) * 10f) / 10f, 1f, 3f), null, PortalLook.Strength);
                        Note(w, "How strong the Swirl colour is: 1 soft, 3 very strong. Applies at once.", ref y);
                        Number(w, "Swirl glow", ref y, () => PortalLook.Glow.Value.ToString("0.00"),
                            d => PortalLook.Glow.Value = Mathf.Clamp(Mathf.Round((PortalLook.Glow.Value + d * 0.1f) * 100f) / 100f, 0.2f, 2f), null, PortalLook.Glow);
                        Number(w, "Swirl centre", ref y, () => PortalLook.Centre.Value.ToString("0.00"),
                            d => PortalLook.Centre.Value = Mathf.Clamp(Mathf.Round((PortalLook.Centre.Value + d * 0.1f) * 100f) / 100f, 0f, 2f), null, PortalLook.Centre);
                        Note(w, "Glow: how bright the flames and ring are (1 normal). Centre: how big the dark cloud in the middle is (0 none, 1 normal, 2 double). Both apply at once.", ref y);
                    });
                    // The effects colour applies to Sheet and Swirl (or a missing entry) and is
                    // dimmed for the other looks.
                    Gate(w, () => PortalFrameless.Style == null
                        || string.Equals(PortalFrameless.Style.Value, "Sheet", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(PortalFrameless.Style.Value, "Swirl", StringComparison.OrdinalIgnoreCase), () =>
                    {
                        // PortalFxHexes has one more entry than PortalHexes, "Same", at position
                        // 0, matched by "Same as portal" in PortalFxNames.
                        Choice(w, "Effects colour", ref y, PortalLook.FrontColour, PortalFxHexes, PortalFxNames);
                        Note(w, "The sparks and particles in front of the portal. Same as portal = the Sheet colour or Swirl colour. Applies at once.", ref y);
                    });
                    Toggle(w, "Hide the wooden frame", ref y, PortalFrameless.HideFrame);
                    Toggle(w, "Walk through portals", ref y, PortalFrameless.WalkThrough);
                    Toggle(w, "Blue travel screen", ref y, PortalFrameless.BlueTravel);
                    Note(w, "Look, colours, size, frame and walk-through apply to portals loaded after a restart.", ref y);
                    return y;

                case 11:
                    Section(w, "Loot filter", ref y);
                    Toggle(w, "Limit loot to current + next biome", ref y, BrareViaPlugin.LootProgressionEnabled);
                    Note(w, "DEFAULT ON. Creature drops and every supported chest use the same two-biome ceiling. Earlier-biome materials and trophies remain allowed; required keys and progression items are protected. PoV's own loot settings still apply and can be stricter. Turn this off to remove only Eternal's progression ceiling.", ref y);
                    Toggle(w, "Category filter on", ref y, LootFilter.Enabled);
                    Gate(w, () => LootFilter.Enabled.Value, () =>
                    {
                        Toggle(w, "  Weapons", ref y, LootFilter.Weapons);
                        Toggle(w, "  Shields", ref y, LootFilter.Shields);
                        Toggle(w, "  Armor", ref y, LootFilter.Armor);
                        Toggle(w, "  Tools", ref y, LootFilter.Tools);
                        Toggle(w, "  Food and potions", ref y, LootFilter.Food);
                        Toggle(w, "  Materials", ref y, LootFilter.Materials);
                        Toggle(w, "  Trophies", ref y, LootFilter.Trophies);
                        Toggle(w, "  Ammo and arrows", ref y, LootFilter.Ammo);
                        Toggle(w, "  Misc (coins, runes)", ref y, LootFilter.Misc);
                        // This note appears only inside the gated group and only if the bridge
                        // reports the other mod.
                        if (PovBridge.Present)
                            Note(w, "Path of Valheiman's own Loot and Drops settings control its item groups, sources, chances and recipe/visit gates. Eternal does not override those settings; it only applies the separate two-biome progression limit.", ref y);
                        Number(w, "  Randomness (slip-through)", ref y, () => Mathf.RoundToInt(LootFilter.Randomness.Value) + "%",
                            d => LootFilter.Randomness.Value = Mathf.Clamp(LootFilter.Randomness.Value + d * 5f, 0f, 100f), null, LootFilter.Randomness);
                    });
                    Note(w, "CATEGORY FILTER DEFAULT: OFF with PoV, ON without PoV (new configs). This filters vanilla drop categories only. PoV controls its own categories/sources/chances. The two-biome progression limit is separate, defaults ON, and applies to both vanilla and PoV loot. PoV's own gates may further restrict what drops.", ref y);
                    Note(w, "Dungeon settings are also in the config file: [DungeonMap].", ref y);
                    return y;

                case 12: return WinSec(0, w, y);
                case 13: return WinSec(1, w, y);
                case 14: return WinSec(2, w, y);
                case 15: return WinSec(3, w, y);
                case 16: return WinSec(4, w, y);
                case 17: return WinSec(5, w, y);

                case 18:
                    Section(w, "Chests: crafting and size", ref y);
                    // Three-way AutoMode cycle; the label is CraftFromChests.Shown and the rows
                    // below depend on Active, not on the mode value itself.
                    Number(w, "Craft from chests", ref y, () => CraftFromChests.Shown,
                        d => CraftFromChests.Mode.Value = (AutoMode)(((int)CraftFromChests.Mode.Value + d + 3) % 3), null, CraftFromChests.Mode);
                    Gate(w, () => CraftFromChests.Active, () =>
                    {
                        if (PovBridge.Present)
                            Toggle(w, "Path of Valheiman tables use chests", ref y, PovTables.Enabled);
                        Number(w, "Chest range", ref y, () => Mathf.RoundToInt(CraftFromChests.Range.Value) + " m",
                            d => CraftFromChests.Range.Value = Mathf.Clamp(Mathf.Round(CraftFromChests.Range.Value / 5f) * 5f + d * 5f, 5f, 100f), null, CraftFromChests.Range);
                        Toggle(w, "Use ships and carts", ref y, CraftFromChests.ShipsAndCarts);
                    });
                    Number(w, "Bigger chests", ref y, () => ChestSizes.Shown,
                        d => ChestSizes.Mode.Value = (AutoMode)(((int)ChestSizes.Mode.Value + d + 3) % 3), null, ChestSizes.Mode);
                    return y;

                case 19:
                    Section(w, "Loot and death", ref y);
                    Toggle(w, "Normal loot amounts (any stars)", ref y, NormalDrops.Enabled);
                    Toggle(w, "Instant loot on death", ref y, InstantLoot.Enabled);
                    Toggle(w, "Death smoke puff", ref y, InstantLoot.DeathPoof);
                    Toggle(w, "Gear goes back on by itself", ref y, AutoEquip.Enabled);
                    return y;

                case 20:
                    Section(w, "Building (build camera)", ref y);
                    // The label takes the toggle key's current name once, when the row is built; a
                    // later key change shows only after the page is rebuilt.
                    Number(w, "Build camera (building tool + " + BuildCamera.ToggleKey.Value + ")", ref y, () => BuildCamera.Shown,
                        d => BuildCamera.Mode.Value = (AutoMode)(((int)BuildCamera.Mode.Value + d + 3) % 3), null, BuildCamera.Mode);
                    Gate(w, () => BuildCamera.Active, () =>
                    {
                        Number(w, "Build camera speed", ref y, () => BuildCamera.MoveSpeed.Value.ToString("0.#") + " m/s",
                            d => BuildCamera.MoveSpeed.Value = Mathf.Clamp(BuildCamera.MoveSpeed.Value + d, 1f, 40f), null, BuildCamera.MoveSpeed);
                        Number(w, "Build camera max distance", ref y,
                            () => BuildCamera.MaxDistance.Value <= 0 ? "No limit" : BuildCamera.MaxDistance.Value.ToString("0") + " m",
                            d => BuildCamera.MaxDistance.Value = Mathf.Clamp(BuildCamera.MaxDistance.Value + d * 10f, 0f, 300f), null, BuildCamera.MaxDistance);
                        Toggle(w, "Build camera picks up building materials", ref y, BuildCamera.Pickup);
                        Toggle(w, "Build camera lantern", ref y, BuildCamera.CameraLight);
                        Toggle(w, "Build camera stays above ground", ref y, BuildCamera.StayAboveGround);
                    });
                    return y;

                case 21:
                    Section(w, "Planting", ref y);
                    Toggle(w, "Plant anything (needs restart)", ref y, PlantAnything.Enabled);
                    Gate(w, () => PlantAnything.Enabled.Value, () =>
                    {
                        Toggle(w, "  Plants grow in any biome", ref y, PlantAnything.AnyBiome);
                        Toggle(w, "  Crops need no hoed ground", ref y, PlantAnything.NoCultivatedGround);
                    });
                    return y;

                case 22:
                    Section(w, "Timers on hover", ref y);
                    Toggle(w, "Timers on hover", ref y, Timers.Enabled);
                    Gate(w, () => Timers.Enabled.Value, () =>
                    {
                        Toggle(w, "  Plant / regrow timers", ref y, Timers.Plants);
                        Toggle(w, "  Berry bush regrow", ref y, Timers.Pickables);
                        Toggle(w, "  Smelter / kiln timers", ref y, Timers.Smelters);
                        Toggle(w, "  Fire / torch fuel", ref y, Timers.Fires);
                        Toggle(w, "  Fermenter (meads, potions)", ref y, Timers.Fermenters);
                        Toggle(w, "  Cooking timers", ref y, Timers.Cooking);
                        Toggle(w, "  Beehive / sap", ref y, Timers.Hives);
                    });
                    return y;

                case 23:
                    Section(w, "Skills", ref y);
                    Toggle(w, "Smart skills", ref y, SmartSkills.Enabled);
                    Gate(w, () => SmartSkills.Enabled.Value, () =>
                    {
                        Number(w, "Catch-up per 10 levels behind", ref y, () => "+" + SmartSkills.CatchUpPer10.Value.ToString("0.0#") + "x",
                            d => SmartSkills.CatchUpPer10.Value = Mathf.Clamp(Mathf.Round(SmartSkills.CatchUpPer10.Value * 10f + d) / 10f, 0f, 5f), null, SmartSkills.CatchUpPer10);
                        Number(w, "Most catch-up speed", ref y, () => "x" + SmartSkills.MaxCatchUp.Value.ToString("0"),
                            d => SmartSkills.MaxCatchUp.Value = Mathf.Clamp(SmartSkills.MaxCatchUp.Value + d, 1f, 20f), null, SmartSkills.MaxCatchUp);
                        Number(w, "Body skills speed (run, jump...)", ref y, () => "x" + SmartSkills.BodyMultiplier.Value.ToString("0"),
                            d => SmartSkills.BodyMultiplier.Value = Mathf.Clamp(SmartSkills.BodyMultiplier.Value + d, 1f, 20f), null, SmartSkills.BodyMultiplier);
                    });
                    Gate(w, () => SkillStrength.Active, () =>
                    {
                        Number(w, "Skill mastery (full effect at level)", ref y,
                            () => (100f / (1f + SkillStrength.Mastery.Value)).ToString("0"),
                            d => SkillStrength.Mastery.Value = Mathf.Clamp(SkillStrength.Mastery.Value + d * 0.1f, 0f, 4f), null, SkillStrength.Mastery);
                        Number(w, "Skill damage at level 100", ref y,
                            () => "+" + (SkillStrength.DamageAt100.Value * 100f).ToString("0") + "%",
                            d => SkillStrength.DamageAt100.Value = Mathf.Clamp(SkillStrength.DamageAt100.Value + d * 0.05f, 0f, 2f), null, SkillStrength.DamageAt100);
                    });
                    return y;

                case 24:
                    Section(w, "Regen from power", ref y);
                    Toggle(w, "Regen grows with power", ref y, PowerRegen.Enabled);
                    Gate(w, () => PowerRegen.Enabled.Value, () =>
                    {
                        Number(w, "Health regen at power 1", ref y, () => "+" + (PowerRegen.HealthPerPower.Value * 100f).ToString("0") + "%",
                            d => PowerRegen.HealthPerPower.Value = Mathf.Clamp(PowerRegen.HealthPerPower.Value + d * 0.1f, 0f, 5f), null, PowerRegen.HealthPerPower);
                        Number(w, "Stamina regen at power 1", ref y, () => "+" + (PowerRegen.StaminaPerPower.Value * 100f).ToString("0") + "%",
                            d => PowerRegen.StaminaPerPower.Value = Mathf.Clamp(PowerRegen.StaminaPerPower.Value + d * 0.1f, 0f, 5f), null, PowerRegen.StaminaPerPower);
                        Number(w, "Eitr regen at power 1", ref y, () => "+" + (PowerRegen.EitrPerPower.Value * 100f).ToString("0") + "%",
                            d => PowerRegen.EitrPerPower.Value = Mathf.Clamp(PowerRegen.EitrPerPower.Value + d * 0.1f, 0f, 5f), null, PowerRegen.EitrPerPower);
                    });
                    return y;

                case 25:
                    Section(w, "Thor's market", ref y);
                    Toggle(w, "Thor's market", ref y, ThorMarket.Enabled);
                    Gate(w, () => ThorMarket.Enabled.Value, () =>
                    {
                        Toggle(w, "Thor's Buy / Sell tabs", ref y, ThorStoreTabs.Enabled);
                    });
                    Toggle(w, "Thor's quests", ref y, ThorQuests.Enabled);
                    Gate(w, () => ThorQuests.Enabled.Value, () =>
                    {
                        Number(w, "Quest reward (x worth)", ref y, () => "x" + ThorQuests.RewardMultiplier.Value.ToString("0.#"),
                            d => ThorQuests.RewardMultiplier.Value = Mathf.Clamp(ThorQuests.RewardMultiplier.Value + d * 0.5f, 0.5f, 10f), null, ThorQuests.RewardMultiplier);
                    });
                    Gate(w, () => ThorMarket.Enabled.Value, () =>
                    {
                        Number(w, "Market: biome worth (Meadows)", ref y, () => ThorMarket.TierCoins.Value.ToString("0.#") + " coins",
                            d => ThorMarket.TierCoins.Value = Mathf.Clamp(ThorMarket.TierCoins.Value + d * 0.5f, 0.5f, 20f), null, ThorMarket.TierCoins);
                        Number(w, "Thor pays for materials", ref y, () => Mathf.RoundToInt(ThorMarket.MaterialShare.Value * 100f) + "%",
                            d => ThorMarket.MaterialShare.Value = Mathf.Clamp(Mathf.Round(ThorMarket.MaterialShare.Value * 20f + d) / 20f, 0.05f, 0.95f), null, ThorMarket.MaterialShare);
                        Number(w, "Thor pays for other goods", ref y, () => Mathf.RoundToInt(ThorMarket.GoodsShare.Value * 100f) + "%",
                            d => ThorMarket.GoodsShare.Value = Mathf.Clamp(Mathf.Round(ThorMarket.GoodsShare.Value * 20f + d) / 20f, 0.05f, 0.95f), null, ThorMarket.GoodsShare);
                        Number(w, "Thor's coins for your sales (a day)", ref y,
                            () => ThorMarket.DailyPurse.Value == 0 ? "No limit" : ThorMarket.DailyPurse.Value.ToString(),
                            d => ThorMarket.DailyPurse.Value = Mathf.Clamp(ThorMarket.DailyPurse.Value + d * 500, 0, 50000),
                            null, ThorMarket.DailyPurse);
                    });
                    return y;

                case 26:
                {
                    // This case has its own braces because it declares locals (vsVals, texSizes
                    // and the local function Step) that would otherwise share scope with the other
                    // cases.
                    Section(w, "Performance and startup", ref y);
                    Toggle(w, "Performance (Eternal's own)", ref y, Optimizer.Enabled);
                    Gate(w, () => Optimizer.Enabled.Value, () =>
                    {
                        Number(w, "Performance mode", ref y, () => Optimizer.Shown,
                            d => Optimizer.Mode.Value = (Optimizer.PerfMode)(((int)Optimizer.Mode.Value + d + 4) % 4), null, Optimizer.Mode);
                        Toggle(w, "Performance: safe parts only", ref y, Optimizer.Conservative);
                    });
                    Toggle(w, "Hold a target frame rate", ref y, FpsGovernor.Enabled);
                    // The target frame rate is used by the governor or the optimizer, so either
                    // one enables the row.
                    Gate(w, () => FpsGovernor.Enabled.Value || Optimizer.Enabled.Value, () =>
                    {
                        Number(w, "Target frame rate", ref y, () => Optimizer.TargetFps.Value.ToString("0") + " fps",
                            d => Optimizer.TargetFps.Value = Mathf.Clamp(Optimizer.TargetFps.Value + d * 5f, 20f, 240f), null, Optimizer.TargetFps);
                    });
                    Gate(w, () => FpsGovernor.Enabled.Value, () =>
                    {
                        Number(w, "Governor may lower up to", ref y, () => "level " + FpsGovernor.MaxLevel.Value,
                            d => FpsGovernor.MaxLevel.Value = Mathf.Clamp(FpsGovernor.MaxLevel.Value + d, 1, 5), null, FpsGovernor.MaxLevel);
                    });
                    Number(w, "View distance (detail)", ref y,
                        () => FpsGovernor.ViewDistance.Value <= 0f ? "game's" : FpsGovernor.ViewDistance.Value.ToString("0.0#"),
                        d => FpsGovernor.ViewDistance.Value = StepIn(ViewSteps, FpsGovernor.ViewDistance.Value, d), null, FpsGovernor.ViewDistance);
                    Number(w, "Shadow distance", ref y,
                        () => FpsGovernor.ShadowDistance.Value <= 0 ? "game's" : FpsGovernor.ShadowDistance.Value.ToString("0") + " m",
                        d => FpsGovernor.ShadowDistance.Value = StepIn(ShadowSteps, FpsGovernor.ShadowDistance.Value, d), null, FpsGovernor.ShadowDistance);
                    Number(w, "Grass distance", ref y,
                        () => FpsGovernor.GrassDistance.Value <= 0 ? "game's" : FpsGovernor.GrassDistance.Value.ToString("0") + " m",
                        d => FpsGovernor.GrassDistance.Value = StepIn(GrassSteps, FpsGovernor.GrassDistance.Value, d), null, FpsGovernor.GrassDistance);
                    string[] vsVals = { "Game", "On", "Off" };
                    Choice(w, "VSync", ref y, FpsGovernor.VSync, vsVals, new[] { "Game's", "On", "Off" });
                    // A frame cap is only offered while VSync is not forced On.
                    Gate(w, () => !string.Equals(FpsGovernor.VSync.Value, "On", StringComparison.OrdinalIgnoreCase), () =>
                    {
                        Number(w, "Frame cap", ref y,
                            () => FpsGovernor.FrameCap.Value <= 0 ? "none" : FpsGovernor.FrameCap.Value + " fps",
                            d => FpsGovernor.FrameCap.Value = Mathf.RoundToInt(StepIn(FrameCaps, FpsGovernor.FrameCap.Value, d)), null, FpsGovernor.FrameCap);
                    });
                    // Allowed texture limits in order, with 0 (shown "full") last, so + from 4096
                    // reaches full and - from full returns to 4096.
                    var texSizes = new[] { 512, 1024, 2048, 4096, 0 };
                    Number(w, "HD textures at most (restart)", ref y, () => TexShown(HDTextureLimit.TexturesMax.Value),
                        d => HDTextureLimit.TexturesMax.Value = Step(HDTextureLimit.TexturesMax.Value, d), null, HDTextureLimit.TexturesMax);
                    Number(w, "HD terrain at most (next world)", ref y, () => TexShown(HDTextureLimit.TerrainMax.Value),
                        d => HDTextureLimit.TerrainMax.Value = Step(HDTextureLimit.TerrainMax.Value, d), null, HDTextureLimit.TerrainMax);
                    Toggle(w, "Stutter log (BepInEx folder)", ref y, StutterLog.Enabled);
                    Toggle(w, "Skip intro cinematic", ref y, SkipIntro.Enabled);
                    // Local function over texSizes. An unknown value is treated as the last entry,
                    // full. Example: 3000 with d = -1 gives index 4 - 1 = 3, so 4096.
                    int Step(int v, int d)
                    {
                        int at = System.Array.IndexOf(texSizes, v); if (at < 0) at = texSizes.Length - 1;
                        return texSizes[Mathf.Clamp(at + d, 0, texSizes.Length - 1)];
                    }
                    return y;
                }

                case 27:
                    Section(w, "Stack sizes", ref y);
                    Number(w, "Bigger stacks", ref y, () => StackSizes.Shown,
                        d => StackSizes.Mode.Value = (AutoMode)(((int)StackSizes.Mode.Value + d + 3) % 3), null, StackSizes.Mode);
                    Gate(w, () => StackSizes.Active, () =>
                    {
                        Number(w, "Stack multiplier", ref y,
                            () => "x" + StackSizes.Multiplier.Value.ToString("0.##"),
                            d => StackSizes.Multiplier.Value = StepIn(StackMults, StackSizes.Multiplier.Value, d), null, StackSizes.Multiplier);
                        Number(w, "Largest stack", ref y, () => StackSizes.MaxStack.Value.ToString(),
                            d => StackSizes.MaxStack.Value = Mathf.RoundToInt(StepIn(StackCaps, StackSizes.MaxStack.Value, d)), null, StackSizes.MaxStack);
                        Number(w, "Coin stack", ref y,
                            () => StackSizes.CoinStack.Value <= 0 ? "others'" : StackSizes.CoinStack.Value.ToString(),
                            d => StackSizes.CoinStack.Value = Mathf.RoundToInt(StepIn(CoinSteps, StackSizes.CoinStack.Value, d)), null, StackSizes.CoinStack);
                        Number(w, "Arrow stack", ref y,
                            () => StackSizes.ArrowStack.Value <= 0 ? "as others" : StackSizes.ArrowStack.Value.ToString(),
                            d => StackSizes.ArrowStack.Value = Mathf.RoundToInt(StepIn(ArrowSteps, StackSizes.ArrowStack.Value, d)), null, StackSizes.ArrowStack);
                        Number(w, "Arrow weight", ref y,
                            () => StackSizes.ArrowWeight.Value.ToString("0.###"),
                            d => StackSizes.ArrowWeight.Value = StepIn(ArrowWeights, StackSizes.ArrowWeight.Value, d), null, StackSizes.ArrowWeight);
                    });
                    Note(w, "Auto = off when another stack-size mod is installed. Exact sizes per item and exclusions: config [StackSizes].", ref y);
                    return y;

                case 28:
                    Section(w, "Chest sizes (columns x rows)", ref y);
                    // One size row per default container, built from its tuple; the whole block
                    // dims while ChestSizes is inactive.
                    Gate(w, () => ChestSizes.Active, () =>
                    {
                        foreach (var f in ChestSizes.Defaults)
                            SizeRow(w, f.Item3, ref y, f.Item1);
                    });

                    Note(w, "Auto = off when another mod for it is installed. Grey = the game's size. Chests resize the next time they load. Other containers: config [ChestSizes] Custom.", ref y);
                    return y;

                case 29:
                    Section(w, "Chat", ref y);
                    // What the server has allowed.
                    Toggle(w, "Server allows global chat", ref y, GlobalChat.HostGlobal);
                    Toggle(w, "Server allows group chat", ref y, GlobalChat.HostGroups);
                    Toggle(w, "Global chat", ref y, GlobalChat.Enabled);
                    Gate(w, () => GlobalChat.Enabled.Value, () =>
                    {
                        Toggle(w, "Connect at main menu", ref y, GlobalChat.ConnectAtStartup);
                        Toggle(w, "Group chat", ref y, GlobalChat.GroupsEnabled);
                        Gate(w, () => GlobalChat.GroupsEnabled.Value, () =>
                        {
                            Number(w, "My group", ref y, () =>
                            {
                                // Shows "none" for an empty room, "main" for the shared one,
                                // otherwise the name, cut to 8 characters plus "~" when longer
                                // than 9.
                                string r = GlobalChat.Room.Value ?? "";
                                if (r.Length == 0) return "none";
                                if (r == "main") return "main";
                                return r.Length <= 9 ? r : r.Substring(0, 8) + "~";
                            }, d =>
                            {
                                string r = GlobalChat.Room.Value ?? "";
                                // Maps the room to a position: empty is -1, "main" is 0, a
                                // positive number is itself, and any other name counts as 0.
                                // Stepping from there never goes below -1. Example: room "3" with
                                // d = -1 becomes "2"; "main" with d = -1 becomes empty.
                                int at = r.Length == 0 ? -1 : r == "main" ? 0
                                    : (int.TryParse(r, out var id) && id > 0 ? id : 0);
                                at = Mathf.Max(-1, at + d);
                                GlobalChat.Room.Value = at < 0 ? ""
                                    : at == 0 ? "main" : at.ToString();
                            },
                                null, null, "The chat group you are in. - and + step through the groups; the main group is shared by everyone.");
                        });
                        // Three local chat types, cycled with wrap as the other modes are.
                        Number(w, "Local chat as", ref y, () => GlobalChat.DefaultLocal.Value.ToString(),
                            d => GlobalChat.DefaultLocal.Value = (GlobalChat.LocalType)(((int)GlobalChat.DefaultLocal.Value + d + 3) % 3),
                            null, GlobalChat.DefaultLocal);
                        Toggle(w, "Shouts in capitals", ref y, GlobalChat.ShoutCaps);
                        Toggle(w, "Tab key switches tabs", ref y, GlobalChat.TabToggle);
                        Number(w, "Tab switch key", ref y, () => KeyName(GlobalChat.ToggleKey.Value),
                            d => GlobalChat.ToggleKey.Value = StepKey(GlobalChat.ToggleKey.Value, d, TabKeys), null, GlobalChat.ToggleKey);
                        Number(w, "Global message limit", ref y, () => GlobalChat.MaxLength.Value.ToString(),
                            d => GlobalChat.MaxLength.Value = Mathf.Clamp(GlobalChat.MaxLength.Value + d * 25, 50, 500), null, GlobalChat.MaxLength);
                    });
                    Note(w, "Server rows: the host's. Channel and main group: built in, the same for everyone. /mute name hides a player.", ref y);
                    return y;

                case 33:
                    Section(w, "Path of Valheiman support", ref y);
                    Toggle(w, "Follow PoV's Tree power", ref y, PovSettings.FollowTreePower);
                    Toggle(w, "Pay refunds from the pouch", ref y, PovSettings.RefundFromPouch);
                    Toggle(w, "Counter PoV's enemies (Ironwall, Rootfire, Warpath)", ref y, PovCounters.Enabled);
                    Note(w, "Tree power: Eternal's tree bonuses are multiplied by PoV's own Tree power setting. Refunds: with PoV's tree open, pouch coins cover its refund cost. Counters: the Ironwall, Rootfire and Warpath branches win back armour and resistance PoV's enemies ignore, and add damage against its Armored and Warded creatures.", ref y);
                    return y;

                case 34:
                    Section(w, "Eternal levels and points", ref y);
                    Number(w, "Highest level", ref y, () => EternalSkillTree.MaxEternalLevel.Value.ToString(),
                        d => EternalSkillTree.MaxEternalLevel.Value = Mathf.Clamp(EternalSkillTree.MaxEternalLevel.Value + d * 5, 2, 1000), null, EternalSkillTree.MaxEternalLevel);
                    Number(w, "Experience for level 2", ref y, () => EternalSkillTree.FirstLevelExp.Value.ToString("0"),
                        d => EternalSkillTree.FirstLevelExp.Value = Mathf.Clamp(EternalSkillTree.FirstLevelExp.Value + d * 25f, 1f, 1000000f), null, EternalSkillTree.FirstLevelExp);
                    Number(w, "More each level (%)", ref y, () => ((EternalSkillTree.LevelExpGrowth.Value - 1f) * 100f).ToString("0.#") + "%",
                        d => EternalSkillTree.LevelExpGrowth.Value = Mathf.Clamp(EternalSkillTree.LevelExpGrowth.Value + d * 0.005f, 1f, 1.5f), null, EternalSkillTree.LevelExpGrowth);
                    Number(w, "Tree points per level", ref y, () => EternalSkillTree.PointsPerEternalLevel.Value.ToString(),
                        d => EternalSkillTree.PointsPerEternalLevel.Value = Mathf.Clamp(EternalSkillTree.PointsPerEternalLevel.Value + d, 0, 50), null, EternalSkillTree.PointsPerEternalLevel);
                    Number(w, "Experience per kill (x health)", ref y, () => EternalSkillTree.KillExpPerHealth.Value.ToString("0.##"),
                        d => EternalSkillTree.KillExpPerHealth.Value = Mathf.Clamp(EternalSkillTree.KillExpPerHealth.Value + d * 0.25f, 0f, 100f), null, EternalSkillTree.KillExpPerHealth);
                    Toggle(w, "Experience grows with world progress", ref y, EternalSkillTree.ScaleExpWithWorld);
                    Gate(w, () => EternalSkillTree.ScaleExpWithWorld.Value, () =>
                    {
                        Number(w, "Extra per defeated boss (x)", ref y, () => "+" + EternalSkillTree.WorldExpPerKey.Value.ToString("0.##"),
                            d => EternalSkillTree.WorldExpPerKey.Value = Mathf.Clamp(EternalSkillTree.WorldExpPerKey.Value + d * 0.25f, 0f, 10f), null, EternalSkillTree.WorldExpPerKey);
                    });
                    Toggle(w, "With Path of Valheiman: need its max level to progress", ref y, EternalSkillTree.WaitForPovMaxLevel);
                    Note(w, "Eternal experience comes from your own kills, worth more as the world's bosses fall (not by biome). With Path of Valheiman installed you earn it only once your PoV level reaches PoV's Maximum level (from its config); until then you keep the levels you have. Switch the wait off to earn at any PoV level. Without Path of Valheiman there is no wait.", ref y);
                    return y;

                case 32:
                    Section(w, "Guardian totems", ref y);
                    Toggle(w, "Guardian totems", ref y, GuardianTotems.Enabled);
                    Gate(w, () => GuardianTotems.Enabled.Value, () =>
                    {
                        Number(w, "Totems", ref y, () => GuardianTotems.Count.Value.ToString(),
                            d => GuardianTotems.Count.Value = Mathf.Clamp(GuardianTotems.Count.Value + d, 1, 8), null, GuardianTotems.Count);
                        Number(w, "Appear when an enemy is within (m)", ref y, () => GuardianTotems.Range.Value.ToString("0"),
                            d => GuardianTotems.Range.Value = Mathf.Clamp(GuardianTotems.Range.Value + d * 5f, 5f, 80f), null, GuardianTotems.Range);
                        Number(w, "Stay after the last enemy (s)", ref y, () => GuardianTotems.Linger.Value.ToString("0"),
                            d => GuardianTotems.Linger.Value = Mathf.Clamp(GuardianTotems.Linger.Value + d, 0f, 60f), null, GuardianTotems.Linger);
                        Number(w, "Protection: return after (s)", ref y, () => GuardianTotems.Cooldown.Value.ToString("0"),
                            d => GuardianTotems.Cooldown.Value = Mathf.Clamp(GuardianTotems.Cooldown.Value + d * 5f, 3f, 300f), null, GuardianTotems.Cooldown);
                        Number(w, "Protection: most one soaks (% health)", ref y, () => (GuardianTotems.MaxAbsorb.Value * 100f).ToString("0") + "%",
                            d => GuardianTotems.MaxAbsorb.Value = Mathf.Clamp(GuardianTotems.MaxAbsorb.Value + d * 0.05f, 0.02f, 1.00f), null, GuardianTotems.MaxAbsorb);
                        Number(w, "Assault: seconds between shots", ref y, () => GuardianTotems.AssaultEvery.Value.ToString("0.0"),
                            d => GuardianTotems.AssaultEvery.Value = Mathf.Clamp(GuardianTotems.AssaultEvery.Value + d * 0.2f, 0.3f, 10f), null, GuardianTotems.AssaultEvery);
                        Number(w, "Assault: shot damage (% health)", ref y, () => (GuardianTotems.AssaultShare.Value * 100f).ToString("0.#") + "%",
                            d => GuardianTotems.AssaultShare.Value = Mathf.Clamp(GuardianTotems.AssaultShare.Value + d * 0.01f, 0.005f, 1.00f), null, GuardianTotems.AssaultShare);
                    });
                    Note(w, "Take the Mage's Spirit Tide node, then choose Protection or Assault. Everyone nearby sees the totems.", ref y);
                    return y;

                case 30:
                    Section(w, "Community", ref y);
                    Note(w, "Bugs or questions? Write to: feedback@modding.example", ref y);
                    return y;

                case 31:
                    Section(w, "World", ref y);
                    Number(w, "Clear ground clutter", ref y, () => "Press +",
                        d => { if (d > 0) { int n = WorldClutter.ClearNow(); if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, n > 0 ? $"Cleared {n} items from the ground." : "No loose items to clear."); } },
                        d => d > 0,
                        null, "Removes loose items lying on the ground in the loaded area. Items in chests are not affected.");
                    Note(w, "Removes all loose items lying on the ground in the loaded area. Items in chests are not affected.", ref y);
                    Note(w, "Ctrl + drag moves chest, trader and Vault windows and this one. Also in the config file: [Menu].", ref y);
                    return y;
            }
            return y;
        }

        // ----- Build
        private void Build()
        {
            // Creates the root canvas, the settings tab, the window with its content holder and
            // the pouch tab. Everything starts hidden; Update turns the root on and Place
            // positions it.
            _font = VikingStyle.Font();

            _root = new GameObject("EndlessMapSettings");
            InventoryLook.ModRoot(1, _root);
            // Kept across scene loads so the built UI is not lost when the game changes scene.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this canvas above overlay canvases with a lower order.
            canvas.sortingOrder = 31500;
            _scaler = _root.AddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // Constant pixel size with a factor of the screen height over 1080, floored at 0.6.
            // Example: 1440 gives 1.33, 600 gives 0.6 instead of 0.56.
            _scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
            _root.AddComponent<GraphicRaycaster>();

            _button = MakeButton(_root.transform, "Settings", new Vector2(ButtonWidth, 30f), VikingStyle.ButtonBg, () =>
            {
                // Toggles the window; opening sets _openedS so centred placement starts from the
                // middle.
                bool opening = !_window.gameObject.activeSelf;
                _window.gameObject.SetActive(opening);
                if (opening) _openedS = true;
            }, 1, 21);
            _button.gameObject.AddComponent<TabLook>();
            // Anchors at the bottom-left with a top-right pivot, so anchoredPosition values from
            // Place are the tab's top-right corner in canvas units from the screen's bottom-left.
            _button.anchorMin = _button.anchorMax = Vector2.zero;
            _button.pivot = new Vector2(1f, 1f);

            var go = new GameObject("Window", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_root.transform, false);
            _window = go.GetComponent<RectTransform>();
            // The window frame uses the inventory's look with the same band and inset as Clear, so
            // content and frame line up.
            InventoryLook.MatchInventory(go.GetComponent<Image>(), _window, 3, FrameBand, FrameInset);
            _window.anchorMin = _window.anchorMax = Vector2.zero;
            _window.pivot = new Vector2(1f, 1f);

            var cgo = new GameObject("Content", typeof(RectTransform));
            cgo.transform.SetParent(go.transform, false);
            _sContent = cgo.GetComponent<RectTransform>();
            // Top-left anchor and pivot for the content, so rows placed with negative y go
            // downward from its top.
            _sContent.anchorMin = _sContent.anchorMax = _sContent.pivot = new Vector2(0f, 1f);
            _sContent.anchoredPosition = new Vector2(Clear, -Clear);
            _sContent.sizeDelta = new Vector2(324f, 10f);
            // Both the window's size and _sOwn start at 10 x 10.
            _window.sizeDelta = _sOwn = new Vector2(10f, 10f);

            // The settings tab is built but switched off here; with ButtonHidden it is never
            // shown, yet Place still uses its position and size.
            _button.gameObject.SetActive(false);
            _window.gameObject.SetActive(false);
            BuildPouchTab();
        }

        // The pouch gets its own tab beside the inventory.
        private void BuildPouchTab()
        {
            // Clicking only flips ThunderPouch.UserClosed; the pouch window itself responds to
            // that flag.
            _pButton = SkinButton(_root.transform, "Pouch", new Vector2(PouchButtonWidth, 30f), () =>
            {
                ThunderPouch.UserClosed = !ThunderPouch.UserClosed;
            }, 23);
            _pButton.gameObject.AddComponent<TabLook>();
            // Same anchoring as the settings tab so both are placed from the same point.
            _pButton.anchorMin = _pButton.anchorMax = Vector2.zero;
            _pButton.pivot = new Vector2(1f, 1f);
        }

        // The listed step nearest to the current value.
        private static int StepIndex(float[] steps, float current)
        {
            // Index of the list entry closest to current; on a tie the earlier entry wins because
            // only a strictly smaller distance replaces it. StepIn moves from that index by d and
            // clamps to the ends. Example with ViewSteps: 0.9 is nearest 0.85 (index 3), so +
            // gives 1.0 and - gives 0.7.
            int at = 0; float near = float.MaxValue;
            for (int k = 0; k < steps.Length; k++)
            {
                float d = Mathf.Abs(steps[k] - current);
                if (d < near) { near = d; at = k; }
            }
            return at;
        }

        // Step to the next listed value; between two listed values this goes through
        // the nearest one, so an arrow click can never stall on a missing entry.
        private static float StepIn(float[] steps, float current, int d) => steps[Mathf.Clamp(StepIndex(steps, current) + d, 0, steps.Length - 1)];

        private static KeyCode StepKey(KeyCode current, int d, KeyCode[] keys)
        {
            // A key not in the list (for example one set in the config) resets to the first entry
            // rather than stepping.
            int i = Array.IndexOf(keys, current);
            if (i < 0) return keys[0];
            // Adding keys.Length keeps the index positive when stepping back from 0.
            return keys[(i + d + keys.Length) % keys.Length];
        }

        /// <summary>
        /// None is shown as "always" because the hold key list uses it for no key. Unity counts
        /// mouse buttons from 0, so Mouse3 and Mouse4 are shown as Mouse 4 and Mouse 5.
        /// </summary>
        private static string KeyName(KeyCode k) => k == KeyCode.None ? "always" : k == KeyCode.LeftAlt ? "Left Alt"
            : k == KeyCode.LeftShift ? "Left Shift" : k == KeyCode.LeftControl ? "Left Ctrl" : k == KeyCode.BackQuote ? "`"
            : k == KeyCode.Mouse3 ? "Mouse 4" : k == KeyCode.Mouse4 ? "Mouse 5" : k.ToString();

        // The four chest width/height entries as one row, with the two numbers drawn
        // brighter: in a wall of -/+ rows they were the only thing worth reading.
        private void SizeRow(Transform parent, string label, ref float y, string prefab)
        {
            // One row of columns and rows for a container: label, then - value + x - value +, each
            // pinned at fixed x positions. The numbers are refreshed from ChestSizes every frame
            // through one refresher.
            float top = y;
            Band(parent, top);
            // The label is 110 wide so the first - at 136 clears it; the row height is 26, so y
            // moves down 28.
            Row(MakeText(parent, label, 14, TextAnchor.MiddleLeft, LabelCol).rectTransform, RowLeft, ref y, 110f, 26f);
            // Buttons sit one pixel above the row top so the 24 pixel buttons centre in the 26
            // pixel band.
            Pin(MakeButton(parent, "-", new Vector2(24f, 24f), VikingStyle.ButtonBg, () => ChestSizes.Step(prefab, true, -1)), 136f, top - 1f);
            var cVal = MakeText(parent, ChestSizes.SizeShown(prefab, true), 14, TextAnchor.MiddleCenter, ValueCol);
            Pin(cVal.rectTransform, 160f, top);
            cVal.rectTransform.sizeDelta = new Vector2(30f, 26f);
            Pin(MakeButton(parent, "+", new Vector2(24f, 24f), VikingStyle.ButtonBg, () => ChestSizes.Step(prefab, true, 1)), 190f, top - 1f);
            var cx = MakeText(parent, "x", 14, TextAnchor.MiddleCenter, VikingStyle.Dim);
            Pin(cx.rectTransform, 214f, top);
            cx.rectTransform.sizeDelta = new Vector2(16f, 26f);
            Pin(MakeButton(parent, "-", new Vector2(24f, 24f), VikingStyle.ButtonBg, () => ChestSizes.Step(prefab, false, -1)), 230f, top - 1f);
            var rVal = MakeText(parent, ChestSizes.SizeShown(prefab, false), 14, TextAnchor.MiddleCenter, ValueCol);
            Pin(rVal.rectTransform, 254f, top);
            rVal.rectTransform.sizeDelta = new Vector2(30f, 26f);
            Pin(MakeButton(parent, "+", new Vector2(24f, 24f), VikingStyle.ButtonBg, () => ChestSizes.Step(prefab, false, 1)), 284f, top - 1f);
            // Rich text is on because the size text from ChestSizes may carry markup, such as the
            // grey for a game size.
            cVal.supportRichText = rVal.supportRichText = true;
            _refreshers.Add(() =>
            {
                cVal.text = ChestSizes.SizeShown(prefab, true);
                rVal.text = ChestSizes.SizeShown(prefab, false);
            });
        }

        private void Opacity(Transform parent, string label, ref float y, ConfigEntry<float> entry)
        {
            // Five percent steps, snapped by rounding value x 20: 0.43 + 0.05 = 0.48, times 20 is
            // 9.6, rounded 10, so 0.5. Buttons repeat while held.
            Number(parent, label, ref y, () => Pct(entry.Value),
                d => entry.Value = Mathf.Clamp(Mathf.Round((entry.Value + d * 0.05f) * 20f) / 20f, 0f, 1f),
                null, entry, null, true);
        }

        // ----- Tooltips
        private void AddTip(Transform parent, float rowY, ConfigEntryBase cfg, string text)
        {
            // No zone without something to show. The zone covers the same strip as a band (8 in,
            // RightEdge wide, 27 tall) and has no image, so it takes no clicks; UpdateTip tests it
            // by rectangle.
            if (cfg == null && string.IsNullOrEmpty(text)) return;
            var go = new GameObject("TipZone", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Pin(rt, 8f, rowY + 1f);
            rt.sizeDelta = new Vector2(RightEdge, 27f);
            _tips.Add(new TipZone { Rt = rt, Cfg = cfg, Text = text });
        }

        private static string TipString(TipZone z)
        {
            // Explicit tip text wins over the config description.
            if (!string.IsNullOrEmpty(z.Text)) return z.Text;
            try
            {
                string desc = z.Cfg != null && z.Cfg.Description != null ? z.Cfg.Description.Description : null;
                if (string.IsNullOrEmpty(desc)) return null;
                // Removes a sentence "Also in Window settings." with an optional bracketed part
                // and any spaces before it, since the reader is already in that window.
                desc = Regex.Replace(desc, @"\s*Also in Window settings( \([^)]*\))?\.", "");
                return desc.Trim();
            }
            catch { return null; }
        }

        private void HideTip()
        {
            if (_tipBox != null && _tipBox.gameObject.activeSelf) _tipBox.gameObject.SetActive(false);
        }

        /// <summary>
        /// Finds the zone under the mouse, waits 0.3 s of unscaled time on the same zone, then
        /// shows its tip. Any change of zone restarts the wait and hides the current tip.
        /// </summary>
        private void UpdateTip()
        {
            bool open = _window != null && _window.gameObject.activeInHierarchy;
            TipZone over = null;
            // Zones are only tested while the mouse is inside the open window.
            if (open && RectTransformUtility.RectangleContainsScreenPoint(_window, Input.mousePosition, null))
            {
                Vector2 m = Input.mousePosition;
                foreach (var z in _tips)
                {
                    if (z.Rt == null || !z.Rt.gameObject.activeInHierarchy) continue;
                    var mask = z.Rt.GetComponentInParent<RectMask2D>();
                    // A zone scrolled outside its nearest RectMask2D is skipped, so hidden rows
                    // cannot show tips; the first zone in list order that contains the mouse wins.
                    if (mask != null && !RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, m, null)) continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(z.Rt, m, null)) { over = z; break; }
                }
            }
            if (over != _tipOver)
            {
                _tipOver = over;
                _tipSince = Time.unscaledTime;
                HideTip();
                return;
            }
            if (over == null) { HideTip(); return; }
            // Unscaled time keeps the delay working while the game is paused or slowed.
            if (Time.unscaledTime - _tipSince < 0.3f) return;
            string text = TipString(over);
            if (string.IsNullOrEmpty(text)) { HideTip(); return; }
            ShowTip(text);
        }

        /// <summary>
        /// Builds the tooltip once, sizes it to the wrapped text, and places it near the mouse
        /// while keeping it on screen.
        /// </summary>
        private void ShowTip(string text)
        {
            if (_tipBox == null)
            {
                // Parented to the root, not the window, so the window's fit scale does not shrink
                // it.
                var go = new GameObject("Tooltip", typeof(RectTransform), typeof(Image), typeof(Outline));
                go.transform.SetParent(_root.transform, false);
                _tipBox = (RectTransform)go.transform;
                _tipBox.anchorMin = _tipBox.anchorMax = Vector2.zero;
                // Bottom-left anchor and pivot, so the anchoredPosition below is the box's
                // bottom-left corner.
                _tipBox.pivot = new Vector2(0f, 0f);
                var bg = go.GetComponent<Image>();
                bg.color = new Color(0.06f, 0.045f, 0.035f, 0.97f);
                bg.raycastTarget = false;
                var outline = go.GetComponent<Outline>();
                outline.effectColor = new Color(GoldCol.r, GoldCol.g, GoldCol.b, 0.85f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                _tipText = MakeText(go.transform, "", 13, TextAnchor.UpperLeft, ValueCol);
                _tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
                _tipText.verticalOverflow = VerticalWrapMode.Overflow;
                _tipTextRt = _tipText.rectTransform;
                _tipTextRt.anchorMin = _tipTextRt.anchorMax = _tipTextRt.pivot = new Vector2(0f, 1f);
            }
            _tipText.text = text;
            float h = 18f;
            try
            {
                // Preferred height at a width of 270, divided by pixelsPerUnit to get canvas
                // units; if measuring throws, the 18 default stays.
                h = _tipText.cachedTextGeneratorForLayout.GetPreferredHeight(text, _tipText.GetGenerationSettings(new Vector2(270f, 0f)))
                    / Mathf.Max(0.01f, _tipText.pixelsPerUnit);
            }
            catch { }
            h = Mathf.Max(18f, Mathf.Ceil(h));
            _tipTextRt.sizeDelta = new Vector2(270f, h);
            _tipTextRt.anchoredPosition = new Vector2(8f, -8f);
            // 8 pixels of padding each side: 270 + 16 = 286 wide, and text height + 16 tall.
            Vector2 size = new Vector2(286f, h + 16f);
            _tipBox.sizeDelta = size;

            float sf = _scaler != null && _scaler.scaleFactor > 0.01f ? _scaler.scaleFactor : 1f;
            Vector2 m = Input.mousePosition;
            // Box to the right of and below the mouse. Example: mouse at (100, 50), sf 1, height
            // 60 gives py = 50 - 20 - 60 = -30, which is under 4, so it flips to 70 above the
            // mouse.
            float x = m.x + 16f * sf;
            float py = m.y - 20f * sf - size.y * sf;
            if (py < 4f) py = m.y + 20f * sf;
            // If the right edge would pass 4 from the screen edge, the box goes to the left of the
            // mouse instead; then both axes are clamped.
            if (x + size.x * sf > Screen.width - 4f) x = m.x - 16f * sf - size.x * sf;
            x = Mathf.Max(4f, x);
            py = Mathf.Min(py, Screen.height - size.y * sf - 4f);
            _tipBox.anchoredPosition = new Vector2(x, py) / sf;
            // Last sibling so the tip draws above the window.
            _tipBox.SetAsLastSibling();
            if (!_tipBox.gameObject.activeSelf) _tipBox.gameObject.SetActive(true);
        }

        // ----- Row helpers
        private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";

        /// <summary>
        /// 0 or less means the whole map; other values are whole metres.
        /// </summary>
        private static string Meters(float v) => v <= 0f ? "whole" : Mathf.RoundToInt(v) + " m";

        /// <summary>
        /// Nearest zoom step to current, then one step in dir, clamped to the list. ZoomSteps
        /// starts with 0 (whole) and then falls, so + goes from whole to 400 m and on to closer
        /// views. Example: 250 is nearest 220, so + gives 160.
        /// </summary>
        private static float StepZoom(float current, int dir)
        {
            int at = 0; float near = float.MaxValue;
            for (int k = 0; k < ZoomSteps.Length; k++)
            {
                float d = Mathf.Abs(ZoomSteps[k] - current);
                if (d < near) { near = d; at = k; }
            }
            return ZoomSteps[Mathf.Clamp(at + dir, 0, ZoomSteps.Length - 1)];
        }

        // Every other row gets a faint dark band behind it.
        private void Band(Transform parent, float rowY)
        {
            // The count is bumped before the test, so after a reset to 0 the first row gets no
            // band and the second does.
            _band++;
            if ((_band & 1) != 0) return;
            var go = new GameObject("Band", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.22f);
            img.raycastTarget = false;
            Pin(img.rectTransform, 8f, rowY + 1f);
            img.rectTransform.sizeDelta = new Vector2(RightEdge, 27f);
        }

        /// <summary>
        /// Flat line for headings; with diamond a 10 x 10 square rotated 45 degrees is laid over
        /// its middle, 0.3 more opaque than the line.
        /// </summary>
        private static void Rule(Transform parent, float x, float y, float w, float h, Color c, bool diamond = false)
        {
            var go = new GameObject("Rule", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            Pin(img.rectTransform, x, y);
            img.rectTransform.sizeDelta = new Vector2(w, h);
            if (!diamond) return;

            var dgo = new GameObject("Diamond", typeof(RectTransform), typeof(Image));
            dgo.transform.SetParent(parent, false);
            var dimg = dgo.GetComponent<Image>();
            dimg.color = new Color(c.r, c.g, c.b, Mathf.Min(1f, c.a + 0.3f));
            dimg.raycastTarget = false;
            var drt = dimg.rectTransform;
            // x + w / 2 - 5 centres the 10 wide square on the line; y + 4 lifts it to sit across
            // it.
            Pin(drt, x + w * 0.5f - 5f, y + 4f);
            drt.sizeDelta = new Vector2(10f, 10f);
            drt.localRotation = Quaternion.Euler(0f, 0f, 45f);
        }

        /// <summary>
        /// Rune decoration from VikingStyle's glyph set; it never takes clicks.
        /// </summary>
        private static Image Glyph(Transform parent, int index, float x, float y, float size, Color c)
        {
            var go = new GameObject("Rune", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = VikingStyle.Glyph(index);
            img.color = c;
            img.raycastTarget = false;
            Pin(img.rectTransform, x, y);
            img.rectTransform.sizeDelta = new Vector2(size, size);
            return img;
        }

        private void Header(Transform parent, string text, ref float y)
        {
            // Large centred title with a rune at each end and a gold rule with a diamond under it.
            // After it y is moved 14 more and the band counter restarts.
            float top = y;
            var t = MakeText(parent, text, 21, TextAnchor.MiddleCenter, GoldCol);
            t.fontStyle = FontStyle.Bold;
            Row(t.rectTransform, 12f, ref y, 300f, 30f);
            Glyph(parent, 14, 16f, top - 6f, 20f, GoldCol);
            Glyph(parent, 14, 292f, top - 6f, 20f, GoldCol);
            Rule(parent, 10f, y - 2f, 304f, 2f, new Color(GoldCol.r, GoldCol.g, GoldCol.b, 0.65f), true);
            y -= 14f;
            _band = 0;
        }

        private void Section(Transform parent, string text, ref float y)
        {
            // Each section starts 12 below the previous row; the title row is 24 tall, so with
            // gaps a section header uses 12 + 26 + 8 = 46 of height.
            y -= 12f;
            float top = y;
            var t = MakeText(parent, text, 16, TextAnchor.MiddleLeft, GoldCol);
            t.fontStyle = FontStyle.Bold;
            Row(t.rectTransform, 32f, ref y, 280f, 24f);
            Glyph(parent, 14, 10f, top - 4f, 17f, GoldCol);
            Rule(parent, 10f, y, 304f, 1.5f, new Color(GoldCol.r, GoldCol.g, GoldCol.b, 0.4f));
            y -= 8f;
            _band = 0;
        }

        private void Group(Transform parent, string text, string sub, ref float y)
        {
            // A bigger break than Section: 18 space, a thick rule with a diamond, 10 more, the
            // title, an optional smaller line under it, then 4.
            y -= 18f;
            Rule(parent, 10f, y, 304f, 3f, new Color(GoldCol.r, GoldCol.g, GoldCol.b, 0.85f), true);
            y -= 10f;
            float top = y;
            var t = MakeText(parent, text, 20, TextAnchor.MiddleCenter, GoldCol);
            t.fontStyle = FontStyle.Bold;
            Row(t.rectTransform, 12f, ref y, 300f, 28f);
            Glyph(parent, 14, 16f, top - 5f, 20f, GoldCol);
            Glyph(parent, 14, 292f, top - 5f, 20f, GoldCol);
            if (!string.IsNullOrEmpty(sub))
                Row(MakeText(parent, sub, 12, TextAnchor.MiddleCenter, NoteCol).rectTransform, 12f, ref y, 300f, 16f);
            y -= 4f;
            _band = 0;
        }

        /// <summary>
        /// Wrapped note text at NoteWidth. Its row height is the measured height rounded up plus 2,
        /// at least 16, so long notes push later rows down by what they need.
        /// </summary>
        private void Note(Transform parent, string text, ref float y)
        {
            var t = MakeText(parent, text, 12, TextAnchor.UpperLeft, NoteCol);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.rectTransform.sizeDelta = new Vector2(NoteWidth, 20f);
            float h = 18f;
            try
            {
                // Measured at the full note width with no height limit; if measuring fails the 18
                // default is used.
                h = t.cachedTextGeneratorForLayout.GetPreferredHeight(text, t.GetGenerationSettings(new Vector2(NoteWidth, 0f)))
                    / Mathf.Max(0.01f, t.pixelsPerUnit);
            }
            catch { }
            y -= 2f;
            Row(t.rectTransform, RowLeft, ref y, NoteWidth, Mathf.Max(16f, Mathf.Ceil(h) + 2f));
            y -= 4f;
            _band = 0;
        }

        // A label with - value + buttons. allowed greys out a direction; hold makes the
        // buttons repeat while pressed.
        private void Number(Transform parent, string label, ref float y, Func<string> value, Action<int> change,
            Func<int, bool> allowed = null, ConfigEntryBase cfg = null, string tip = null, bool hold = false)
        {
            // Builds a - value + row. Clicks pass -1 or +1 to change only when allowed allows that
            // direction, and the registered refresher updates the value text and, when allowed is
            // given, greys the blocked arrows.
            float top = y;
            Band(parent, top);
            AddTip(parent, top, cfg, tip);
            var l = MakeText(parent, label, 14, TextAnchor.MiddleLeft, LabelCol);
            Row(l.rectTransform, RowLeft, ref y, 150f, 26f);
            // The same guard wraps both click and hold paths, so a greyed direction cannot step
            // even through a repeat already in progress.
            Action down = () => { if (allowed == null || allowed(-1)) change(-1); };
            Action up = () => { if (allowed == null || allowed(1)) change(1); };
            Action vRefresh = null;
            // With hold, the button's normal click does nothing and HoldRepeat makes every step,
            // so one press is not counted twice.
            var minus = MakeButton(parent, "-", new Vector2(28f, 24f), VikingStyle.ButtonBg, hold ? () => { } : down);
            Pin(minus, 176f, top - 1f);
            var v = MakeText(parent, value(), 14, TextAnchor.MiddleCenter, ValueCol);
            Pin(v.rectTransform, 206f, top);
            v.rectTransform.sizeDelta = new Vector2(76f, 26f);
            var plus = MakeButton(parent, "+", new Vector2(28f, 24f), VikingStyle.ButtonBg, hold ? () => { } : up);
            Pin(plus, 284f, top - 1f);
            if (hold)
            {
                // After each held step the value text is updated at once instead of waiting for
                // the next refresh.
                vRefresh = () => v.text = value();
                minus.gameObject.AddComponent<HoldRepeat>().Step = () => { down(); vRefresh(); };
                plus.gameObject.AddComponent<HoldRepeat>().Step = () => { up(); vRefresh(); };
            }
            var minusBtn = minus.GetComponent<Button>();
            var plusBtn = plus.GetComponent<Button>();
            // CanvasGroups on the buttons carry the faded alpha of a blocked direction.
            var minusCg = minus.gameObject.AddComponent<CanvasGroup>();
            var plusCg = plus.gameObject.AddComponent<CanvasGroup>();
            Color lc = l.color;
            Color vc = v.color;
            _refreshers.Add(() =>
            {
                v.text = value();
                // Without allowed the refresher only updates the text; both buttons stay live.
                if (allowed == null) return;
                bool canDown = allowed(-1);
                bool canUp = allowed(1);
                minusBtn.interactable = canDown;
                minusCg.alpha = canDown ? 1f : 0.35f;
                plusBtn.interactable = canUp;
                plusCg.alpha = canUp ? 1f : 0.35f;
                // When both directions are blocked the label and value drop to 0.4 alpha, built
                // from the colours captured at build time.
                bool any = canDown | canUp;
                l.color = any ? lc : new Color(lc.r, lc.g, lc.b, 0.4f);
                v.color = any ? vc : new Color(vc.r, vc.g, vc.b, 0.4f);
            });
        }

        /// <summary>
        /// On/Off row bound to a bool entry: clicking flips the entry, and the refresher sets the
        /// text and colours the button blue for On and dark red for Off.
        /// </summary>
        private void Toggle(Transform parent, string label, ref float y, ConfigEntry<bool> entry)
        {
            float top = y;
            Band(parent, top);
            AddTip(parent, top, entry, null);
            Row(MakeText(parent, label, 14, TextAnchor.MiddleLeft, LabelCol).rectTransform, RowLeft, ref y, 200f, 26f);
            // The first label comes from the entry at build time; the refresher keeps it current
            // after that.
            var btn = MakeButton(parent, entry.Value ? "On" : "Off", new Vector2(76f, 24f), VikingStyle.ButtonBg, () => entry.Value = !entry.Value);
            Pin(btn, 236f, top - 1f);
            var state = btn.GetComponentInChildren<Text>();
            var img = btn.GetComponent<Image>();
            _refreshers.Add(() =>
            {
                if (state != null) state.text = entry.Value ? "On" : "Off";
                if (img != null) img.color = entry.Value ? new Color(0.1f, 0.32f, 0.52f, 1f) : new Color(0.2f, 0.07f, 0.1f, 1f);
            });
        }

        // Builds the rows, then moves them into one group that dims and stops taking
        // clicks while on() is false.
        private void Gate(Transform parent, Func<bool> on, Action rows)
        {
            // Children added after this count are the rows built by rows(), including any nested
            // gates.
            int first = parent.childCount;
            rows();
            var go = new GameObject("Gated", typeof(RectTransform), typeof(CanvasGroup));
            var rt = (RectTransform)go.transform;
            // The container fills the parent exactly with a top-left pivot, so rows moved into it
            // keep the positions they were pinned to.
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var moved = new List<Transform>();
            for (int k = first; k < parent.childCount; k++)
            {
                // Every child from first onward is collected before moving, since moving changes
                // the parent's child indexes.
                if (parent.GetChild(k) != rt) moved.Add(parent.GetChild(k));
            }
            foreach (var t in moved) t.SetParent(rt, false);
            // Put back where the first gated row was so drawing order stays the same.
            rt.SetSiblingIndex(first);
            var cg = go.GetComponent<CanvasGroup>();
            bool? was = null;
            _refreshers.Add(() =>
            {
                bool open;
                // A condition that throws counts as open, so a broken check leaves the rows
                // usable.
                try { open = on(); } catch { open = true; }
                // was is null at first, so the first refresh always applies; after that the group
                // is only touched when the result changes.
                if (was == open) return;
                was = open;
                cg.alpha = open ? 1f : 0.38f;
                cg.interactable = open;
            });
        }

        // A button that cycles through the values; right click goes back.
        private void Choice(Transform parent, string label, ref float y, ConfigEntry<string> entry, string[] values, string[] shown)
        {
            // Cycling button over parallel values and shown arrays. The current index is found
            // without case; an unknown stored value counts as position 0, so the first click moves
            // to position 1.
            float top = y;
            Band(parent, top);
            AddTip(parent, top, entry, null);
            Row(MakeText(parent, label, 14, TextAnchor.MiddleLeft, LabelCol).rectTransform, RowLeft, ref y, 150f, 26f);
            Func<int> at = () =>
            {
                for (int k = 0; k < values.Length; k++)
                    if (values[k].Equals(entry.Value, StringComparison.OrdinalIgnoreCase)) return k;
                return 0;
            };
            var btn = MakeButton(parent, shown[at()], new Vector2(136f, 24f), VikingStyle.ButtonBg,
                () => entry.Value = values[(at() + 1) % values.Length]);
            Pin(btn, 176f, top - 1f);
            // Right click goes back, with length added so position 0 wraps to the last.
            btn.gameObject.AddComponent<RightClick>().OnRightClick = () => entry.Value = values[(at() - 1 + values.Length) % values.Length];
            var t = btn.GetComponentInChildren<Text>();
            _refreshers.Add(() => { if (t != null) t.text = shown[at()]; });
        }

        // A colour entry: the current colour, a row of swatches, and hue and shade strips.
        private void ColourRow(Transform parent, string label, ref float y, ConfigEntry<string> entry)
        {
            // Builds a colour editor for a hex colour entry: a swatch of the current value, a row
            // of eight preset swatches, and hue and shade strips.
            var labelText = MakeText(parent, label, 14, TextAnchor.MiddleLeft, LabelCol);
            float top = y;
            Band(parent, top);
            AddTip(parent, top, entry, null);
            Row(labelText.rectTransform, RowLeft, ref y, 160f, 26f);

            var cur = new GameObject("Current", typeof(RectTransform), typeof(Image), typeof(Outline));
            cur.transform.SetParent(parent, false);
            var curImg = cur.GetComponent<Image>();
            var curOutline = cur.GetComponent<Outline>();
            curOutline.effectColor = new Color(1f, 0.85f, 0.5f, 0.9f);
            curOutline.effectDistance = new Vector2(1.5f, -1.5f);
            var curRt = (RectTransform)cur.transform;
            Pin(curRt, 236f, top - 1f);
            curRt.sizeDelta = new Vector2(76f, 24f);

            // A value that does not parse as an HTML colour shows as black.
            Func<Color> parsed = () => ColorUtility.TryParseHtmlString(entry.Value ?? "", out Color pc) ? pc : Color.black;
            _refreshers.Add(() =>
            {
                Color c = parsed();
                c.a = 1f;
                curImg.color = c;
            });

            float x = RowLeft;
            // Presets are 30 wide, 36 apart, from RowLeft; a click writes the preset's hex
            // straight to the entry.
            foreach (var sw in Swatches)
            {
                var go = new GameObject("Swatch", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
                go.transform.SetParent(parent, false);
                var rt = (RectTransform)go.transform;
                Pin(rt, x, y - 2f);
                rt.sizeDelta = new Vector2(30f, 22f);
                ColorUtility.TryParseHtmlString(sw.hex, out Color col);
                var img = go.GetComponent<Image>();
                img.color = col;
                var outline = go.GetComponent<Outline>();
                outline.effectColor = new Color(0.6f, 0.45f, 0.28f, 0.9f);
                outline.effectDistance = new Vector2(1f, -1f);
                var btn = go.GetComponent<Button>();
                btn.targetGraphic = img;
                // Copied into a local so each listener writes its own swatch's hex.
                string hex = sw.hex;
                btn.onClick.AddListener(() => entry.Value = hex);
                x += 36f;
            }
            y -= 28f;

            float hue = 0.08f, shade = 0.3f;
            // Starting hue and shade come from the current value; shade is brightness over
            // MatteTop, clamped. Example: brightness 0.31 gives shade 0.5.
            Color.RGBToHSV(parsed(), out hue, out float sat0, out float val0);
            shade = Mathf.Clamp01(val0 / MatteTop);
            // Every pick writes a colour with the fixed saturation and brightness shade x
            // MatteTop, so strip picks stay muted.
            Func<string> matteHex = () => "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(hue, MatteSat, shade * MatteTop));
            RectTransform hueMark, shadeMark;
            // Each strip updates its local and writes the new hex; the refresher then moves the
            // marks.
            RawImage hueStrip = Strip(parent, ref y, t => { hue = t; entry.Value = matteHex(); }, out hueMark);
            RawImage shadeStrip = Strip(parent, ref y, t => { shade = t; entry.Value = matteHex(); }, out shadeMark);

            var hueTex = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            hueTex.wrapMode = TextureWrapMode.Clamp;
            // 64 hues across the strip at the fixed saturation and top brightness.
            for (int p = 0; p < 64; p++)
                hueTex.SetPixel(p, 0, Color.HSVToRGB(p / 63f, MatteSat, MatteTop));
            hueTex.Apply();
            hueStrip.texture = hueTex;

            var shadeTex = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            shadeTex.wrapMode = TextureWrapMode.Clamp;
            // Shade strip pixels depend on the hue, so they are drawn by the refresher rather than
            // here.
            shadeStrip.texture = shadeTex;

            float drawnHue = -1f;
            string seenHex = entry.Value;
            _refreshers.Add(() =>
            {
                // Reacts only when the stored string changes, whether from a swatch, a strip or
                // another source.
                if (entry.Value != seenHex)
                {
                    seenHex = entry.Value;
                    Color c = parsed();
                    // A value typed elsewhere moves the marks; our own picks leave them be.
                    if (matteHex() != seenHex)
                    {
                        Color.RGBToHSV(c, out float h, out float s, out float v);
                        // Near-grey colours keep the old hue, since the hue of a grey carries no
                        // meaning.
                        if (s > 0.01f) hue = h;
                        shade = Mathf.Clamp01(v / MatteTop);
                    }
                }
                // Redraws the shade strip only when the hue moved, not every frame.
                if (Mathf.Abs(drawnHue - hue) > 0.001f)
                {
                    drawnHue = hue;
                    for (int p = 0; p < 64; p++)
                        shadeTex.SetPixel(p, 0, Color.HSVToRGB(hue, MatteSat, p / 63f * MatteTop));
                    shadeTex.Apply();
                }
                // Marks use anchors set from 0 to 1 along the strip, so they sit at the current
                // hue and shade.
                hueMark.anchorMin = hueMark.anchorMax = new Vector2(hue, 0.5f);
                shadeMark.anchorMin = shadeMark.anchorMax = new Vector2(shade, 0.5f);
            });
        }

        /// <summary>
        /// Builds one clickable 290 x 14 strip with a white mark, hooks pick to its PickStrip and
        /// moves y down 22.
        /// </summary>
        private RawImage Strip(Transform parent, ref float y, Action<float> pick, out RectTransform mark)
        {
            var go = new GameObject("Strip", typeof(RectTransform), typeof(RawImage), typeof(PickStrip), typeof(Outline));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Pin(rt, RowLeft, y - 2f);
            rt.sizeDelta = new Vector2(NoteWidth, 14f);
            var outline = go.GetComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            go.GetComponent<PickStrip>().OnPick = pick;

            var mgo = new GameObject("Mark", typeof(RectTransform), typeof(Image), typeof(Outline));
            mgo.transform.SetParent(go.transform, false);
            mark = (RectTransform)mgo.transform;
            mark.sizeDelta = new Vector2(4f, 20f);
            var mImg = mgo.GetComponent<Image>();
            mImg.color = Color.white;
            mImg.raycastTarget = false;
            var mOutline = mgo.GetComponent<Outline>();
            mOutline.effectColor = Color.black;
            mOutline.effectDistance = new Vector2(1f, -1f);
            y -= 22f;
            return go.GetComponent<RawImage>();
        }

        /// <summary>
        /// Pins rt at x,y with size w,h and moves y past it plus a 2 pixel gap; every row helper
        /// advances y through this.
        /// </summary>
        private static void Row(RectTransform rt, float x, ref float y, float w, float h)
        {
            Pin(rt, x, y);
            rt.sizeDelta = new Vector2(w, h);
            y -= h + 2f;
        }

        /// <summary>
        /// Anchor, pivot and position all at the top-left, so x grows right and negative y goes
        /// down from the parent's top.
        /// </summary>
        private static void Pin(RectTransform rt, float x, float y)
        {
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
        }

        private Text MakeText(Transform parent, string s, int size, TextAnchor anchor, Color col)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = _font;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = col;
            t.text = s;
            // Text takes no clicks, so labels over buttons or tip zones do not block them.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Button with a stretched centred label; runes above 0 give the label the Title colour and
        /// pass runes and seed to VikingStyle.StyleButton.
        /// </summary>
        private RectTransform MakeButton(Transform parent, string label, Vector2 size, Color col, Action onClick, int runes = 0, int seed = 0)
        {
            var go = new GameObject("Btn_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = col;
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = size;
            var t = MakeText(go.transform, label, 14, TextAnchor.MiddleCenter, VikingStyle.TextCol);
            var trt = t.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = trt.offsetMax = Vector2.zero;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            VikingStyle.StyleButton(btn, t, col, runes > 0 ? VikingStyle.Title : VikingStyle.TextCol, runes, seed, true);
            // Wrapped in a lambda so the listener calls the given action.
            btn.onClick.AddListener(() => onClick());
            return rt;
        }

        // ----- Data
        private static readonly float[] ZoomSteps = { 0f, 400f, 300f, 220f, 160f, 120f, 90f, 70f, 55f, 40f, 30f, 20f };
        /// <summary>
        /// Tab widths in canvas units, static and writable so other code can change them.
        /// </summary>
        internal static float PouchButtonWidth = 116f;
        internal static float ButtonWidth = 116f;

        /// <summary>
        /// Names of the six WinSec pages, in the same order as its switch.
        /// </summary>
        internal static readonly string[] WinSecNames = { "Window look", "Slot borders", "Window opacity", "BepInEx log window", "Chest contents", "Pouch" };
        /// <summary>
        /// One name per Sec page, 35 in all; position k must match case k in Sec.
        /// </summary>
        internal static readonly string[] SecNames =
        {
            "Multiworld", "Difficulty", "Combat and time", "Dungeon map", "Minimap", "Overlay map", "Both maps", "Game dungeons",
            "Vault", "Biome lock", "Portals", "Loot filter", "Window look", "Slot borders", "Window opacity", "BepInEx log window",
            "Chest contents", "Pouch", "Chests: crafting and size", "Loot and death", "Building (build camera)", "Planting",
            "Timers on hover", "Skills", "Regen from power", "Thor's market", "Performance and startup", "Stack sizes",
            "Chest sizes (columns x rows)", "Chat", "Community", "World", "Guardian totems", "Path of Valheiman support",
            "Eternal levels and points"
        };
        /// <summary>
        /// Group names for the page list; each group covers SecGroupCount pages starting at
        /// SecGroupStart. Together they cover 0 to 34 once each: 0, 1-9, 10, 11, 12-17, 18-29,
        /// 30-31 and 32-34.
        /// </summary>
        internal static readonly string[] SecGroupNames = { "General", "Dungeon", "Portals", "Loot", "Window", "Game", "Community and World", "Skill tree" };
        internal static readonly int[] SecGroupStart = { 0, 1, 10, 11, 12, 18, 30, 32 };
        internal static readonly int[] SecGroupCount = { 1, 9, 1, 1, 6, 12, 2, 3 };

        /// <summary>
        /// PortalHexes and PortalNames are parallel lists of ten; the Fx pair adds "Same" at the
        /// front of both.
        /// </summary>
        private static readonly string[] PortalHexes = { "#59A6FF", "#8FD0FF", "#3CE6D2", "#5CFF8A", "#FFD24A", "#FF9A3C", "#FF4040", "#FF6EC7", "#B060FF", "#FFFFFF" };
        private static readonly string[] PortalFxHexes = { "Same", "#59A6FF", "#8FD0FF", "#3CE6D2", "#5CFF8A", "#FFD24A", "#FF9A3C", "#FF4040", "#FF6EC7", "#B060FF", "#FFFFFF" };
        private static readonly string[] PortalFxNames = { "Same as portal", "Blue", "Ice blue", "Teal", "Green", "Gold", "Orange", "Red", "Pink", "Purple", "White" };
        private static readonly string[] PortalNames = { "Blue", "Ice blue", "Teal", "Green", "Gold", "Orange", "Red", "Pink", "Purple", "White" };

        /// <summary>
        /// Keys offered for the chest peek hold key; None first means no key is needed.
        /// </summary>
        private static readonly KeyCode[] HoldKeys =
        {
            KeyCode.None, KeyCode.LeftAlt, KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V,
            KeyCode.Mouse3, KeyCode.Mouse4
        };
        /// <summary>
        /// Keys offered for switching chat tabs.
        /// </summary>
        private static readonly KeyCode[] TabKeys =
        {
            KeyCode.Tab, KeyCode.BackQuote, KeyCode.F1, KeyCode.F3, KeyCode.Insert, KeyCode.PageUp, KeyCode.PageDown
        };

        /// <summary>
        /// Step lists for StepIn, each in ascending order; a 0 at the start of a list stands for
        /// that setting's off or game value.
        /// </summary>
        private static readonly float[] StackMults = { 1f, 1.5f, 2f, 3f, 4f, 5f, 10f, 20f };
        private static readonly float[] FrameCaps = { 0f, 30f, 45f, 60f, 72f, 90f, 100f, 120f, 144f, 165f, 240f };
        private static readonly float[] ViewSteps = { 0f, 0.5f, 0.7f, 0.85f, 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f };
        private static readonly float[] ShadowSteps = { 0f, 20f, 30f, 40f, 60f, 80f, 100f, 120f, 150f, 200f, 250f, 300f };
        private static readonly float[] GrassSteps = { 0f, 20f, 30f, 40f, 60f, 80f, 100f, 120f, 150f, 200f };
        private static readonly float[] ArrowSteps = { 0f, 100f, 200f, 300f, 500f, 1000f, 2000f };
        private static readonly float[] ArrowWeights = { 0.005f, 0.01f, 0.02f, 0.05f, 0.1f };
        private static readonly float[] CoinSteps = { 0f, 999f, 5000f, 10000f, 20000f, 50000f, 100000f };
        private static readonly float[] StackCaps = { 100f, 250f, 500f, 999f, 1000f, 2500f, 5000f, 9999f, 99999f };

        /// <summary>
        /// Colours for titles, labels, notes and values; the first two come from VikingStyle so
        /// they match the rest of the mod's look.
        /// </summary>
        private static readonly Color GoldCol = VikingStyle.RusticGold;
        private static readonly Color LabelCol = VikingStyle.RusticText;
        private static readonly Color NoteCol = new Color(0.7f, 0.63f, 0.5f);
        private static readonly Color ValueCol = new Color(0.97f, 0.9f, 0.66f);

        /// <summary>
        /// Preset dark colours for the skin colour row, as hex with a display name; only the hex is
        /// used here.
        /// </summary>
        private static readonly (string hex, string name)[] Swatches =
        {
            ("#151210", "Soot"), ("#2A1F16", "Dark leather"), ("#4A3524", "Walnut"), ("#1F262E", "Slate"),
            ("#3A1D18", "Oxblood"), ("#252B1E", "Moss"), ("#36332F", "Ash"), ("#5E5034", "Old brass")
        };

        /// <summary>
        /// 0 or less shows as "full", meaning no limit on texture size.
        /// </summary>
        internal static string TexShown(int v) => v > 0 ? v.ToString() : "full";

        // ----- Nested types
        private sealed class TipZone
        {
            /// <summary>
            /// Hover area for one row, with its config entry and optional fixed text; TipString
            /// prefers the text.
            /// </summary>
            public RectTransform Rt;
            public ConfigEntryBase Cfg;
            public string Text;
        }

        private sealed class RightClick : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Called on right clicks only; Choice uses it to step backward.
            /// </summary>
            public Action OnRightClick;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Right) OnRightClick?.Invoke();
            }
        }

        // Repeats Step while the button is held: first after 0.4 s, then faster.
        private sealed class HoldRepeat : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            /// <summary>
            /// Step is called once at press and then repeatedly while held. Timing: first repeat
            /// 0.4 s after the press, then every 0.09 s, and every 0.04 s once held over 1.5 s, all
            /// in unscaled time.
            /// </summary>
            public Action Step;
            private bool _held;
            private float _next;
            private float _since;
            private Button _btn;

            /// <summary>
            /// A missing Button counts as live; otherwise the button's interactable state decides,
            /// so a greyed button stops repeating.
            /// </summary>
            private bool Live
            {
                get
                {
                    if (_btn == null) _btn = GetComponent<Button>();
                    return _btn == null || _btn.interactable;
                }
            }

            public void OnPointerDown(PointerEventData e)
            {
                // Only left presses on a live button start a hold.
                if (e.button != PointerEventData.InputButton.Left || !Live) return;
                _held = true;
                _since = Time.unscaledTime;
                _next = _since + 0.4f;
                Do();
            }

            public void OnPointerUp(PointerEventData e) { _held = false; }

            /// <summary>
            /// Moving off the button ends the hold, as do button release and disabling.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { _held = false; }

            private void OnDisable() { _held = false; }

            private void Update()
            {
                if (!_held) return;
                // Also stops if the mouse button is released without an up event reaching this
                // object, or if the button became greyed.
                if (!Input.GetMouseButton(0) || !Live) { _held = false; return; }
                if (Time.unscaledTime < _next) return;
                // The next time is counted from now, not from the last step, so a slow frame does
                // not cause a burst of catch-up steps.
                _next = Time.unscaledTime + (Time.unscaledTime - _since > 1.5f ? 0.04f : 0.09f);
                Do();
            }

            private void Do()
            {
                // A failing step is logged and the hold continues.
                try { Step?.Invoke(); }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Window settings: " + e.Message); }
            }
        }

        // Reports where along its width the strip was clicked or dragged, 0 to 1.
        private sealed class PickStrip : MonoBehaviour, IPointerDownHandler, IDragHandler, IBeginDragHandler
        {
            /// <summary>
            /// Receives the click or drag position as a fraction of the strip's width, 0 at the
            /// left and 1 at the right.
            /// </summary>
            public Action<float> OnPick;

            private void At(PointerEventData e)
            {
                var rt = (RectTransform)transform;
                // Points that cannot be mapped into the rectangle are ignored.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out Vector2 local)) return;
                // Width is floored at 1 to avoid dividing by zero. Example: 145 from the left edge
                // of a 290 wide strip gives 0.5.
                OnPick?.Invoke(Mathf.Clamp01((local.x - rt.rect.xMin) / Mathf.Max(1f, rt.rect.width)));
            }

            public void OnPointerDown(PointerEventData e) { At(e); }

            public void OnBeginDrag(PointerEventData e) { }

            public void OnDrag(PointerEventData e) { At(e); }
        }

        private struct DragState
        {
            /// <summary>
            /// Active while dragging; From is the mouse point at the start, Start the offset then,
            /// and Off the live offset in canvas units.
            /// </summary>
            public bool Active;
            public Vector2 From;
            public Vector2 Start;
            public Vector2 Off;
        }
    }
}
