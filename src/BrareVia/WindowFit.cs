/*
 * Shrinks the inventory panel so its content sits above a bottom screen margin, and, when a
 * container window is open and ChestWindow.Snaps is set, the chest panel stacked beneath it,
 * masking the rows that no longer fit. Apply reads each panel's natural height, works out in
 * screen pixels how much each must lose, and then writes the new sizes and positions.
 * ApplyChestGrid writes the chest grid's mask and scroll separately and logs the layout. Each
 * window's state lives in a Fit that remembers its natural size and what it last wrote, so a value
 * written by other code becomes the new natural size, and Release puts back only values that still
 * match its own. Tick feeds mouse-wheel input into a scroll offset that the next WriteGrid clamps
 * and applies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// Keeps the inventory and chest windows on the screen by taking rows off their panels
    /// and letting their grids scroll instead.
    internal static class WindowFit
    {
        /// <summary>
        /// Screen pixels kept free below the lowest window edge; both clip amounts aim to lift
        /// their window's bottom to this height.
        /// </summary>
        const float Margin = 8f;

        internal const int InvVisibleRows = 7;
        /// <summary>
        /// Rows a self-scrolling chest grid keeps visible, so a chest of 8 rows loses 3 rows of
        /// height up front.
        /// </summary>
        internal const int ChestVisibleRows = 5;

        /// <summary>
        /// Next unscaled time at which Fail may log again.
        /// </summary>
        static float _nextWarn;

        /// <summary>
        /// Logs a layout error as a warning at most once per interval from Jit.Of(30f); errors in
        /// between are dropped.
        /// </summary>
        internal static void Fail(Exception e)
        {
            if (Time.unscaledTime < _nextWarn)
            {
                return;
            }
            _nextWarn = Time.unscaledTime + Jit.Of(30f);
            BrareViaPlugin.Log.LogWarning($"Window fit: {e.Message}");
        }

        /// <summary>
        /// Counts Report calls while a newly opened container waits to be logged; Report resets it
        /// after logging.
        /// </summary>
        static int _reportFrames;
        /// <summary>
        /// Values from the last chest layout, kept only for the Report log line.
        /// </summary>
        static float LastOverhang;
        static float LastFixed;

        /// Once a frame.
        public static void Tick()
        {
            // Wheel input only changes Scroll; the grid moves when WriteGrid next runs.
            _inv.Wheel();
            _chest.Wheel();
        }

        /// <summary>
        /// IsInventory makes Bind turn off own scrolling and makes OverhangPx measure slot
        /// positions.
        /// </summary>
        static readonly Fit _inv = new Fit { IsInventory = true };
        static readonly Fit _chest = new Fit();

        /// <summary>
        /// A missing config entry counts as on.
        /// </summary>
        static bool Enabled =>
            BrareViaPlugin.InvRowsScroll == null || BrareViaPlugin.InvRowsScroll.Value;

        /// Every measure is taken over the natural heights before anything is written.
        public static void Apply()
        {
            // Cleared first so a closed or chest-less GUI leaves no stale chest target; only the
            // chest branch below sets it again.
            ChestTopPx = float.NaN;
            InventoryGui gui = InventoryGui.instance;
            bool open = false;
            // An exception from the visibility check counts as closed.
            try { open = gui != null && InventoryGui.IsVisible(); } catch { }
            Player player = Player.m_localPlayer;
            // Releasing restores the panels to their natural size whenever fitting does not apply.
            if (!open || player == null || !Enabled)
            {
                _inv.Release();
                _chest.Release();
                return;
            }

            Traverse t = Traverse.Create(gui);
            // Binding the same panel and grid again is a no-op, so natural sizes measured earlier
            // survive between calls.
            _inv.Bind(gui.m_player, Fast.Field<object>(gui, "m_playerGrid") as Component, true);
            _inv.Rows = player.GetInventory().GetHeight();
            _inv.Measure();
            Container open2 = Fast.Field<Container>(gui, "m_currentContainer");
            // The container panel counts only while active in the hierarchy; otherwise its fit is
            // released.
            bool chest = open2 != null && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy;
            if (chest)
            {
                _chest.Bind(gui.m_container, Fast.Field<object>(gui, "m_containerGrid") as Component, false);
                // A container without an inventory is treated as one row.
                _chest.Rows = open2.GetInventory() != null ? open2.GetInventory().GetHeight() : 1;
                _chest.Measure();
            }
            else
            {
                _chest.Release();
            }

            float panelScale = _inv.ScaleY;
            float gridScale = _inv.GridScaleY;
            float topPx = _inv.TopPx();
            float overhang = _inv.OverhangPx();
            // Screen y of the inventory's lowest content: the natural panel bottom, lowered by
            // rows hanging beneath it. E.g. top 900, natural height 850 and overhang 20 give a
            // bottom of 30.
            float bottom = topPx - _inv.NatHeightPx() - overhang;
            float occupiedBottom = OtherGridsBottom(gui, t);
            float rowPx = _inv.Space * gridScale;
            int invShown = InvVisibleRows;
            // The inventory never loses more than all but three rows; 5 rows of 70 px allow at
            // most 140 px.
            float invMax = Mathf.Max(0f, (_inv.Rows - 3) * rowPx);
            // Bind clears OwnScroll for the inventory, so this term is zero here and the cut comes
            // from the margin alone.
            float invClip = invShown > 0 && _inv.OwnScroll
                ? Mathf.Clamp((_inv.Rows - invShown) * rowPx, 0f, invMax)
                : 0f;
            // Raises the bottom to Margin: with a bottom of 30 nothing is cut, with -40 the cut is
            // 48 px, still capped at invMax.
            invClip = Mathf.Clamp(Mathf.Max(invClip, Margin - bottom), 0f, invMax);
            float chestClip = 0f;
            if (chest && ChestWindow.Snaps)
            {
                float chestScale = _chest.ScaleY;
                float chestRow = _chest.Space * _chest.GridScaleY;
                int chestShown = ChestVisibleRows;
                if (chestShown > 0 && _chest.OwnScroll)
                {
                    chestClip = Mathf.Max(0f, (_chest.Rows - chestShown) * chestRow);
                }
                float chestWanted = _chest.NatHeightPx() - chestClip;
                // Vertical gap between the two windows: each side adds InventoryLook.Ring scaled
                // by its panel when its ring is shown, else 2 px.
                float chestRing = (InventoryLook.InventoryRing ? InventoryLook.Ring : 2f) * panelScale
                                + (InventoryLook.ChestRing ? InventoryLook.Ring * chestScale : 2f);
                // The chest hangs below whichever is lower, the raised inventory bottom or the
                // bottom of the other grids, minus the gap and the chest's remaining height.
                float chestBottom = Mathf.Min(bottom + invClip, occupiedBottom) - chestRing - chestWanted;
                // Pixels by which the chest bottom falls short of Margin.
                float chestDeficit = Margin - chestBottom;
                if (chestDeficit > 0f)
                {
                    // The deficit is paid first by cutting more inventory rows, as far as invMax
                    // allows.
                    float inv = Mathf.Min(chestDeficit, invMax - invClip);
                    if (!float.IsInfinity(occupiedBottom))
                    {
                        // Raising the inventory above another grid's bottom does not lift the
                        // chest, which hangs from the lower of the two, so the extra inventory cut
                        // stops there.
                        inv = Mathf.Min(inv, Mathf.Max(0f, occupiedBottom - (bottom + invClip)));
                    }
                    inv = Mathf.Max(0f, inv);
                    invClip += inv;
                    float ceiling = Mathf.Max(0f, (_chest.Rows - 2) * chestRow);
                    // The rest comes off the chest, which keeps at least two rows. E.g. a deficit
                    // of 100 with 60 px of inventory left: the inventory loses 60 more, the chest
                    // 40.
                    chestClip = Mathf.Clamp(chestClip + (chestDeficit - inv), 0f, ceiling);
                }
                // Screen y where the chest top should sit; Report logs it.
                ChestTopPx = Mathf.Min(bottom + invClip, occupiedBottom) - chestRing;
                LastOverhang = overhang;
                LastFixed = occupiedBottom;
            }
            // Rows already hanging below the panel need no panel cut, so the panel shrinks only by
            // the part of the clip beyond the overhang; both amounts are turned from screen pixels
            // into panel units.
            _inv.PanelClip = Mathf.Max(0f, invClip - overhang) / panelScale;
            _inv.Clip = invClip / panelScale;
            _inv.WritePanel();
            _inv.WriteGrid();
            if (chest)
            {
                // The chest grid is not written here; ApplyChestGrid applies this Clip later.
                _chest.Clip = chestClip / _chest.ScaleY;
                _chest.PanelClip = Mathf.Max(0f, chestClip - _chest.OverhangPx()) / _chest.ScaleY;
                _chest.WritePanel();
            }
        }
        internal static float ChestTopPx = float.NaN;

        public static void Init(ConfigFile cfg)
        {
        }

        static readonly List<InventoryGrid> _others = new List<InventoryGrid>();
        static float _othersAt;

        /// The bottom of an inventory grid of a window other than ours, in screen pixels, or
        /// infinity where there is none.
        static float OtherGridsBottom(InventoryGui gui, Traverse t)
        {
            // Stays infinite when no other grid qualifies, which Apply treats as no limit.
            float bottom = float.PositiveInfinity;
            // Any exception ends the scan and returns the lowest bottom found so far.
            try
            {
                Component own = Fast.Field<object>(gui, "m_playerGrid") as Component;
                Component other = Fast.Field<object>(gui, "m_containerGrid") as Component;
                // The grid list is gathered again only after the interval from Jit.Of(0.5f); in
                // between the cached list is reused, and null entries are skipped below.
                if (Time.unscaledTime >= _othersAt)
                {
                    _othersAt = Time.unscaledTime + Jit.Of(0.5f);
                    _others.Clear();
                    _others.AddRange(gui.m_player.GetComponentsInChildren<InventoryGrid>(false));
                }
                foreach (InventoryGrid grid in _others)
                {
                    if (grid == null || grid == own || grid == other)
                    {
                        continue;
                    }
                    // Grids under the container panel belong to the chest window and are skipped
                    // too.
                    if (gui.m_container != null && grid.transform.IsChildOf(gui.m_container))
                    {
                        continue;
                    }
                    // Measures the grid's m_gridRoot where set, else its own rect.
                    RectTransform rt = grid.m_gridRoot != null ? grid.m_gridRoot : (RectTransform)grid.transform;
                    Vector3[] c = new Vector3[4];
                    rt.GetWorldCorners(c);
                    // A grid without width or height has not been built.
                    if (c[2].x - c[0].x < 1f || c[1].y - c[0].y < 1f)
                    {
                        continue;
                    }
                    // Takes the lower of both bottom corners, so the result holds for a flipped or
                    // rotated rect.
                    bottom = Mathf.Min(bottom, Mathf.Min(c[0].y, c[3].y));
                }
            }
            catch
            {
            }
            return bottom;
        }

        /// <summary>
        /// Writes the chest grid only once Apply has bound and measured the chest, then lets Report
        /// count toward its log.
        /// </summary>
        public static void ApplyChestGrid() { if (_chest.Panel != null && _chest.HaveNat) { _chest.WriteGrid(); } Report(); }

        /// <summary>
        /// Container already logged; cleared while no container is open, so reopening the same one
        /// logs again.
        /// </summary>
        static Container _reported;

        /// Logs the layout once for each opened chest, after it has settled.
        static void Report()
        {
            InventoryGui gui = InventoryGui.instance;
            Container open = gui != null ? Fast.Field<Container>(gui, "m_currentContainer") : null;
            if (open == null)
            {
                _reported = null;
                return;
            }
            if (open == _reported || _inv.Panel == null || _chest.Panel == null)
            {
                return;
            }
            // Logging waits for the tenth call on a new container, letting the layout settle.
            if (++_reportFrames < 10)
            {
                return;
            }
            _reportFrames = 0;
            _reported = open;
            Vector3[] ic = new Vector3[4];
            Vector3[] cc = new Vector3[4];
            _inv.Panel.GetWorldCorners(ic);
            _chest.Panel.GetWorldCorners(cc);
            BrareViaPlugin.Log.LogInfo(
                $"Window fit: screen {Screen.width}x{Screen.height}; inventory {ic[0].y:0}..{ic[1].y:0} px " +
                $"({_inv.Rows} rows, cut {_inv.Clip:0}); " +
                $"chest '{_chest.Panel.name}' {cc[0].y:0}..{cc[1].y:0} px ({_chest.Rows} rows, cut {_chest.Clip:0}, " +
                $"natural height {_chest.NatHeightPx():0} px, under '{_chest.Panel.parent?.name}'); " +
                $"chest top wanted at {ChestTopPx:0}; rows below the window {LastOverhang:0} px; " +
                $"other grids down to {(float.IsInfinity(LastFixed) ? "none" : LastFixed.ToString("0"))}; " +
                $"snap {ChestWindow.Snaps}.");
        }

        /// A window whose panel is cut shorter and whose grid then scrolls.
        sealed class Fit
        {
            public RectTransform Panel;
            public RectTransform Grid;
            public RectTransform Root;
            public Component GridComp;
            public RectMask2D Mask;
            public RectTransform Bar;
            public int Rows;
            /// <summary>
            /// Row pitch in grid units; Bind replaces it with the grid's m_elementSpace where that
            /// field exists.
            /// </summary>
            public float Space = 70f;
            public bool KeepTop;
            public bool OwnScroll = true;
            public bool IsInventory;

            /// <summary>
            /// Natural panel size and position; the Written values hold what WritePanel last set,
            /// to tell our writes from others'.
            /// </summary>
            public Vector2 NatSize;
            public Vector2 WrittenSize;
            public Vector2 NatPos;
            public Vector2 WrittenPos;
            /// <summary>
            /// Grid root position without scroll, and the last position written to it.
            /// </summary>
            public Vector2 RootBase;
            public Vector2 RootWritten;
            public bool HaveNat;
            public bool HaveRoot;
            /// <summary>
            /// Height cut from the grid's rows, in panel units; PanelClip is the part cut from the
            /// panel itself.
            /// </summary>
            public float Clip;
            public float PanelClip;
            /// <summary>
            /// Scroll offset in grid units, moved one Space per wheel notch and clamped to whole
            /// rows in WriteGrid.
            /// </summary>
            public float Scroll;

            public void Bind(RectTransform panel, Component grid, bool keepTop)
            {
                // The same panel and grid keep all measured and written state.
                if (Panel == panel && Grid == (grid != null ? grid.transform as RectTransform : null))
                {
                    return;
                }
                // Restores the previous binding before taking the new one.
                Release();
                Panel = panel;
                KeepTop = keepTop;
                HaveNat = false;
                HaveRoot = false;
                Clip = 0f;
                PanelClip = 0f;
                Scroll = 0f;
                Grid = grid != null ? grid.transform as RectTransform : null;
                GridComp = grid;
                // Root and spacing are read by reflection from the grid component, if its type has
                // those fields.
                Root = grid != null ? AccessTools.Field(grid.GetType(), "m_gridRoot")?.GetValue(grid) as RectTransform : null;
                FieldInfo fs = grid != null ? AccessTools.Field(grid.GetType(), "m_elementSpace") : null;
                if (fs != null)
                {
                    Space = (float)fs.GetValue(grid);
                }
                // A grid under a ScrollRect is left to that ScrollRect; the inventory never
                // scrolls itself here.
                OwnScroll = Grid == null || Grid.GetComponentInParent<ScrollRect>() == null;
                if (IsInventory)
                {
                    OwnScroll = false;
                }
            }

            /// The size of the panel before anything has been changed, taken again whenever
            /// something else has written to it.
            public void Measure()
            {
                if (Panel == null)
                {
                    return;
                }
                // A size more than 0.5 units from the last written one was set by other code and
                // becomes the new natural size; otherwise the stored size stays, since the current
                // one is our own cut.
                if (!HaveNat || (Panel.sizeDelta - WrittenSize).sqrMagnitude > 0.25f)
                {
                    NatSize = Panel.sizeDelta;
                }
                // Position is tracked only when the top edge must be held.
                if (KeepTop && (!HaveNat || (Panel.anchoredPosition - WrittenPos).sqrMagnitude > 0.25f))
                {
                    NatPos = Panel.anchoredPosition;
                }
                HaveNat = true;
            }

            /// <summary>
            /// Clamped above zero because panel units are found by dividing by it.
            /// </summary>
            public float ScaleY => Panel != null ? Mathf.Max(0.0001f, Panel.lossyScale.y) : 1f;
            public float GridScaleY => Grid != null ? Mathf.Max(0.0001f, Grid.lossyScale.y) : ScaleY;

            public float TopPx()
            {
                Vector3[] c = new Vector3[4];
                Panel.GetWorldCorners(c);
                return Mathf.Max(c[1].y, c[2].y);
            }

            public float NatHeightPx()
            {
                // Adds back what WritePanel took off sizeDelta, so the natural height comes out
                // even while cut. E.g. rect 500 at sizeDelta 500, NatSize 600 and scale 1.5 give
                // 900 px.
                return (Panel.rect.height + (NatSize.y - Panel.sizeDelta.y)) * ScaleY;
            }

            public float BottomPx()
            {
                Vector3[] c = new Vector3[4];
                Panel.GetWorldCorners(c);
                return Mathf.Min(c[0].y, c[3].y);
            }

            public float GridTopPx()
            {
                Vector3[] c = new Vector3[4];
                (Grid ?? Panel).GetWorldCorners(c);
                return Mathf.Max(c[1].y, c[2].y);
            }

            public float RowsBottomPx()
            {
                // Bottom of all rows, assuming each row is Space tall below the grid top.
                return GridTopPx() - Rows * Space * GridScaleY;
            }

            /// The lowest bottom edge of the active slots whose centre lies at or above the limit,
            /// or NaN where there is none.
            public float SlotsBottomPx(float limit)
            {
                // Any failure while reading the slot fields yields NaN, and OverhangPx then counts
                // rows instead.
                try
                {
                    if (GridComp == null)
                    {
                        return float.NaN;
                    }
                    System.Collections.IEnumerable elements = Fast.Field<System.Collections.IEnumerable>(GridComp, "m_elements");
                    if (elements == null)
                    {
                        return float.NaN;
                    }
                    float bottom = float.PositiveInfinity;
                    Vector3[] c = new Vector3[4];
                    foreach (object e in elements)
                    {
                        if (e == null)
                        {
                            continue;
                        }
                        GameObject go = Fast.Field<GameObject>(e, "m_go");
                        if (go == null || !go.activeInHierarchy)
                        {
                            continue;
                        }
                        ((RectTransform)go.transform).GetWorldCorners(c);
                        float lower = Mathf.Min(c[0].y, c[3].y);
                        // Slots whose centre lies below the limit are left out, so only rows
                        // mostly inside the panel count.
                        if ((Mathf.Max(c[1].y, c[2].y) + lower) * 0.5f < limit)
                        {
                            continue;
                        }
                        if (lower < bottom)
                        {
                            bottom = lower;
                        }
                    }
                    return float.IsInfinity(bottom) ? float.NaN : bottom;
                }
                catch
                {
                    return float.NaN;
                }
            }

            /// How far the rows of the grid hang below the natural bottom edge of the panel.
            public float OverhangPx()
            {
                if (Panel == null || Grid == null)
                {
                    return 0f;
                }
                // A chest grid under a ScrollRect reports no overhang.
                if (!OwnScroll)
                {
                    if (!IsInventory)
                    {
                        return 0f;
                    }
                    float panelBottom = TopPx() - NatHeightPx();
                    // Slot positions are preferred; if none can be read, rows are counted from the
                    // grid top.
                    float slotsBottom = SlotsBottomPx(panelBottom);
                    if (!float.IsNaN(slotsBottom))
                    {
                        return Mathf.Max(0f, panelBottom - slotsBottom);
                    }
                    float rowPx = Space * GridScaleY;
                    float gridTop = GridTopPx();
                    int row = 0;
                    // Counts rows whose centre is at or above the panel bottom. E.g. grid top 500,
                    // rows of 70, panel bottom 200: centres 465 to 255 pass and 185 fails, so 4
                    // rows end at 220 and the overhang is 0.
                    while (row < Rows && gridTop - (row + 0.5f) * rowPx >= panelBottom)
                    {
                        row++;
                    }
                    return Mathf.Max(0f, panelBottom - (gridTop - row * rowPx));
                }
                // For a self-scrolling grid, the overhang is how far all its rows reach below the
                // natural panel bottom.
                return Mathf.Max(0f, TopPx() - NatHeightPx() - RowsBottomPx());
            }

            public void WritePanel()
            {
                if (Panel == null)
                {
                    return;
                }
                // The panel keeps its natural width and never goes below 40 units tall.
                Vector2 height = new Vector2(NatSize.x, Mathf.Max(40f, NatSize.y - PanelClip));
                // Writes only on a real change, so an unchanged layout is not touched.
                if ((Panel.sizeDelta - height).sqrMagnitude > 0.0001f)
                {
                    Panel.sizeDelta = height;
                }
                WrittenSize = height;
                // Only the inventory holds its top: the panel moves up by the share of the cut
                // above its pivot, so with pivot 0.5 and a 100 unit cut it moves up 50.
                if (KeepTop)
                {
                    // Keeps the top edge where it was, whatever the pivot.
                    Vector2 target = NatPos + new Vector2(0f, (1f - Panel.pivot.y) * (NatSize.y - height.y));
                    if ((Panel.anchoredPosition - target).sqrMagnitude > 0.0001f)
                    {
                        Panel.anchoredPosition = target;
                    }
                    WrittenPos = target;
                }
            }

            public void WriteGrid()
            {
                if (Grid == null)
                {
                    return;
                }
                // Converts the panel-unit cut into grid units, since the two may scale
                // differently.
                float clip = Clip * ScaleY / GridScaleY;
                bool scrolling = clip > 0.5f;
                // A cut under half a unit counts as none.
                if (clip > 0.5f)
                {
                    if (Mask == null)
                    {
                        // Reuses a RectMask2D already on the grid before adding one.
                        Mask = Grid.GetComponent<RectMask2D>()
                            ?? Grid.gameObject.AddComponent<RectMask2D>();
                    }
                    Mask.enabled = true;
                    {
                        float visible = Rows * Space - clip;
                        // RectMask2D padding y is the bottom inset, so the cut rows are hidden at
                        // the bottom. E.g. 7 rows of 70 with clip 140 leave 350 visible; on a 490
                        // tall grid the lowest 140 are masked.
                        Mask.padding = new Vector4(0f, Grid.rect.height - visible, 0f, 0f);
                    }
                }
                else if (Mask != null && Mask.enabled)
                {
                    Mask.enabled = false;
                }

                // Scrolling reaches at most the cut rounded up to whole rows: a 100 unit cut on 70
                // unit rows allows 140.
                float ceiling = scrolling ? Mathf.Ceil(clip / Space) * Space : 0f;
                Scroll = Mathf.Clamp(Scroll, 0f, ceiling);

                if (Root != null && OwnScroll)
                {
                    Vector2 current = Root.anchoredPosition;
                    // A root moved by other code becomes the new unscrolled base.
                    if (!HaveRoot || (current - RootWritten).sqrMagnitude > 0.25f)
                    {
                        RootBase = current;
                        HaveRoot = true;
                    }
                    // Positive Scroll lifts the content so lower rows enter the visible area.
                    Vector2 want = RootBase + new Vector2(0f, Scroll);
                    if ((current - want).sqrMagnitude > 0.0001f)
                    {
                        Root.anchoredPosition = want;
                    }
                    RootWritten = want;
                }

                if (scrolling && OwnScroll)
                {
                    if (Bar == null)
                    {
                        // The bar is created once as a child of the grid and afterwards only shown
                        // or hidden.
                        GameObject go = new GameObject("EDScrollBar", typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(Grid, false);
                        Image icon = go.GetComponent<Image>();
                        icon.color = new Color(0.85f, 0.7f, 0.45f, 0.8f);
                        icon.raycastTarget = false;
                        Bar = (RectTransform)go.transform;
                        // Anchored and pivoted at the grid's top-right corner.
                        Bar.anchorMin = Bar.anchorMax = Bar.pivot = new Vector2(1f, 1f);
                    }
                    {
                        float visible = Rows * Space - clip;
                        // Thumb length is the visible share of the content height, at least 16:
                        // 350 visible of 490 gives 250.
                        float thumb = Mathf.Max(16f, visible * visible / Mathf.Max(1f, Rows * Space));
                        float fraction = ceiling > 0f ? Scroll / ceiling : 0f;
                        if (!Bar.gameObject.activeSelf)
                        {
                            Bar.gameObject.SetActive(true);
                        }
                        Bar.sizeDelta = new Vector2(4f, thumb);
                        // Moves the thumb down by its free travel times the scroll fraction: half
                        // scrolled with 100 units free puts it 50 down.
                        Bar.anchoredPosition = new Vector2(3f, -(visible - thumb) * fraction);
                    }
                }
                else if (Bar != null && Bar.gameObject.activeSelf)
                {
                    Bar.gameObject.SetActive(false);
                }
            }

            public void Wheel()
            {
                // The wheel only acts on grids that are cut and scroll themselves.
                if (Grid == null || Clip <= 0.5f || !OwnScroll)
                {
                    return;
                }
                // A null camera tests the point as on a screen-space overlay canvas.
                if (!RectTransformUtility.RectangleContainsScreenPoint(Grid, Input.mousePosition, null))
                {
                    return;
                }
                float y = Input.mouseScrollDelta.y;
                if (Mathf.Abs(y) > 0.01f)
                {
                    // Each notch moves one row whatever the delta's size, and wheel up lowers
                    // Scroll toward the top; WriteGrid clamps it later.
                    Scroll -= Mathf.Sign(y) * Space;
                }
            }

            public void Release()
            {
                if (Panel != null && HaveNat)
                {
                    // Size and position are put back only if they still hold what was written;
                    // values changed since by other code are left alone.
                    if ((Panel.sizeDelta - WrittenSize).sqrMagnitude <= 0.25f)
                    {
                        Panel.sizeDelta = NatSize;
                    }
                    if (KeepTop && (Panel.anchoredPosition - WrittenPos).sqrMagnitude <= 0.25f)
                    {
                        Panel.anchoredPosition = NatPos;
                    }
                }
                if (Mask != null)
                {
                    Mask.enabled = false;
                }
                if (Root != null && HaveRoot)
                {
                    Root.anchoredPosition = RootBase;
                }
                if (Bar != null)
                {
                    Bar.gameObject.SetActive(false);
                }
                // Clears cut and scroll and forgets the natural size, so the next Measure reads it
                // afresh.
                Clip = 0f;
                PanelClip = 0f;
                Scroll = 0f;
                HaveNat = false;
                HaveRoot = false;
            }
        }
    }
}
