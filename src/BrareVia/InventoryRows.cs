/*
 * Grows or trims the local player's inventory grid by writing Inventory.m_height through
 * reflection. Apply hooks Player.Load: the prefix adds MaxRows rows before the inventory is read,
 * and the postfix, only when PovBridge.Present, closes one empty run of rows once per character.
 * Tick runs about every half second and reconciles the height with the rows it counts as extra
 * (_added). It moves items up out of those rows when they fit, never shrinks below the lowest
 * occupied row, saves the count under SaveKey and grows the on-screen panel to match. Apply must
 * find m_height before the prefix or Tick do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Adds rows below the backpack's existing ones while Path of Valheiman is
    // absent, and takes empty rows out above its equipment rows when it is
    // present. The rows this run added are persisted in the player's custom data.
    internal static class InventoryRows
    {
        /// <summary>
        /// Reflected Inventory.m_height; while it is null, Tick and the load prefix return at once.
        /// </summary>
        private static FieldInfo _heightField;
        /// <summary>
        /// Inventory.Changed, invoked after each grid or height edit so listeners refresh; a
        /// missing method or a throwing call is ignored.
        /// </summary>
        private static MethodInfo _changed;
        /// <summary>
        /// The inventory the counts below refer to; Tick resets _added and _lastSet when the
        /// player's inventory object changes.
        /// </summary>
        private static Inventory _inv;
        /// <summary>
        /// How many of the current rows are extra, counted from the bottom; the base height is the
        /// height minus this.
        /// </summary>
        private static int _added;
        /// <summary>
        /// Rows of height GrowPanel has already added to _panel, so each call only applies the
        /// difference.
        /// </summary>
        private static int _panelAdded;
        private static RectTransform _panel;
        /// <summary>
        /// Time of the next Tick pass, pushed on by a jittered half second each time.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Earliest time the surplus-rows message may be logged again.
        /// </summary>
        private static float _nextSurplusLog;
        private const string SaveKey = "ed_invrows";
        internal static ConfigEntry<int> RowsWanted;
        private const string TrimKey = "eternal_gap_closed";

        /// <summary>
        /// Returns the stored count, or -1 when custom data is missing, lacks the key or holds a
        /// non-integer, so Tick can tell a character that never saved from one that saved 0.
        /// </summary>
        private static int SavedRows(Player p)
        {
            string key;
            int rows;
            return p.m_customData != null && p.m_customData.TryGetValue(SaveKey, out key) && int.TryParse(key, out rows) ? rows : -1;
        }

        private static void SaveRows(Player p, int n)
        {
            if (p.m_customData == null) return;
            string key = n.ToString();
            string old;
            // Writes only when the text differs, so an unchanged count leaves the dictionary
            // untouched.
            if (!p.m_customData.TryGetValue(SaveKey, out old) || old != key) p.m_customData[SaveKey] = key;
        }

        public static void Apply(Harmony h)
        {
            _heightField = AccessTools.Field(typeof(Inventory), "m_height");
            _changed = AccessTools.Method(typeof(Inventory), "Changed");
            // Without m_height nothing is patched, so neither load hook runs.
            if (_heightField == null)
            {
                BrareViaPlugin.Log.LogWarning("InventoryRows: Inventory.m_height not found; extra rows are off.");
                return;
            }
            // The prefix widens the grid before Load fills it, so items stored in extra rows have
            // room; the postfix is registered with Priority.First.
            MethodInfo load = AccessTools.Method(typeof(Player), "Load");
            if (load != null)
                HarmonyExtensions.SafePatch(h, load, new HarmonyMethod(typeof(InventoryRows).GetMethod("PlayerLoadPrefix")), new HarmonyMethod(typeof(InventoryRows).GetMethod("PlayerLoadPostfix")){priority = Priority.First});
        }

        private static int MaxRows()
        {
            // With PovBridge present the prefix adds no rows.
            if (PovBridge.Present) return 0;
            return 8;
        }

        private static int EarnedRows()
        {
            return 0;
        }

        // Every free slot above the extra rows is tried, lowest rows first.
        private static bool MoveUp(Inventory inv, int baseH)
        {
            bool moved = false;
            int width = inv.GetWidth();
            // Items are copied with ToList before their positions change and ordered by row, so
            // the upper extra rows empty first; each goes to the first free cell scanning row 0
            // left to right, then row 1, and so on.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i => i.m_gridPos.y >= baseH).OrderBy(i => i.m_gridPos.y).ToList())
            {
                bool placed = false;
                for (int row = 0; row < baseH && !placed; row++)
                for (int col = 0; col < width && !placed; col++)
                    if (inv.GetItemAt(col, row) == null)
                    {
                        item.m_gridPos = new Vector2i(col, row);
                        placed = true;
                    }
                // A failed scan means every cell in rows 0 to baseH-1 is taken, so the remaining
                // items cannot fit either.
                if (!placed) break;
                moved = true;
            }
            if (moved) try { _changed?.Invoke(inv, null); } catch { }
            return moved;
        }

        private static bool IsPlayerInv(Inventory inv)
        {
            // True only for the local player's own inventory object.
            Player p = Player.m_localPlayer;
            return inv != null && p != null && inv == p.GetInventory();
        }

        private static void SetHeight(Inventory inv, int h)
        {
            // Writes the field directly, then fires Changed so the new size is seen.
            _heightField.SetValue(inv, h);
            try { _changed?.Invoke(inv, null); } catch { }
        }

        public static void Init(ConfigFile cfg)
        {
            // Default 8, limited to 0 through 40; values below 4 are treated as 4 by the postfix.
            RowsWanted = cfg.Bind("Window", "InventoryRowsWanted", 8,
                new ConfigDescription("With Path of Valheiman: empty rows between your backpack and its equipment rows are taken out (once per character, when it loads) until this many rows are left above the equipment rows. Only empty rows; never the game's first 4. 0 = off.",
                    new AcceptableValueRange<int>(0, 40)));
        }

        private static bool RespawningAfterDeath()
        {
            // Any exception reading m_respawnAfterDeath counts as not respawning.
            try { return Game.instance != null && Fast.Field<bool>(Game.instance, "m_respawnAfterDeath"); }
            catch { return false; }
        }

        // Takes the longest empty run of rows (from row 5 on) out, once per
        // character, so that RowsWanted rows stay above the equipment rows.
        public static void PlayerLoadPostfix(Player __instance)
        {
            try
            {
                if (!PovBridge.Present || RowsWanted == null || RowsWanted.Value <= 0 || __instance == null) return;
                Dictionary<string, string> data = __instance.m_customData;
                // TrimKey marks a character already handled, so later loads skip.
                if (data != null && data.ContainsKey(TrimKey)) return;
                // Skips the load that follows a death, leaving the trim to a regular load.
                if (RespawningAfterDeath()) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                if (all.Count == 0) return;
                int maxY = all.Max(i => i.m_gridPos.y);
                // used[y] marks rows holding at least one item; items with a negative row are
                // ignored.
                bool[] used = new bool[maxY + 1];
                foreach (ItemDrop.ItemData item in all) if (item.m_gridPos.y >= 0) used[item.m_gridPos.y] = true;
                // Longest empty run starting at row 4 - the first 4 rows stay.
                int bestStart = -1, bestLen = 0;
                // Example: items in rows 0-2 and 9, maxY 9: y=4 is empty, the while loop stops at
                // 9, giving start 4 and length 5; the for's y++ then steps past the used row.
                for (int y = 4; y <= maxY; y++)
                {
                    if (used[y]) continue;
                    int start = y;
                    while (y <= maxY && !used[y]) y++;
                    if (y - start > bestLen) { bestLen = y - start; bestStart = start; }
                }
                BrareViaPlugin.Log.LogInfo("InventoryRows: rows with items: " + string.Join(",", Enumerable.Range(0, maxY + 1).Where(y => used[y]).Select(y => (y + 1).ToString())) +
                    (bestLen > 0 ? string.Format("; empty gap: rows {0}-{1}.", bestStart + 1, bestStart + bestLen) : "; no empty gap."));
                if (bestLen == 0) return;
                // Skips when no item sits above the gap, since then nothing is separated from the
                // rows below it.
                if (!all.Any(i => i.m_gridPos.y >= 0 && i.m_gridPos.y < bestStart)) return;
                int equipStart = bestStart + bestLen;
                // Example: gap rows 4-8 (bestStart 4, bestLen 5), equipStart 9, RowsWanted 6:
                // remove = min(5, 9-6) = 3, newBase 6, items from row 9 down shift up by 3,
                // leaving rows 4-5 empty.
                int remove = Mathf.Min(bestLen, equipStart - Mathf.Max(4, RowsWanted.Value));
                // Nothing to take out, but the character is still marked done so the check is not
                // repeated.
                if (remove <= 0) { if (data != null) data[TrimKey] = "1"; return; }
                int newBase = equipStart - remove;
                foreach (ItemDrop.ItemData item in all)
                    if (item.m_gridPos.y >= equipStart) item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y - remove);
                // SaveKey is set to 0 so Tick counts none of the current rows as extra.
                if (data != null) { data[TrimKey] = "1"; data[SaveKey] = "0"; }
                try { _changed?.Invoke(inv, null); } catch { }
                BrareViaPlugin.Log.LogInfo(string.Format("InventoryRows: took out {0} empty row(s) (rows {1}-{2}); the rows below moved up, equipment rows now start at row {3}.", remove, newBase + 1, equipStart, equipStart - remove + 1));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("InventoryRows gap: " + e.Message); }
        }

        /// <summary>
        /// Adds MaxRows rows before Load runs and records them as _added, with _lastSet equal to
        /// the new height, so the first Tick treats them as extra instead of re-reading the saved
        /// count.
        /// </summary>
        public static void PlayerLoadPrefix(Player __instance)
        {
            try
            {
                if (_heightField == null || __instance == null) return;
                int desired = MaxRows();
                if (desired <= 0) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                int height = inv.GetHeight();
                SetHeight(inv, height + desired);
                _inv = inv;
                _added = desired;
                _lastSet = height + desired;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("InventoryRows load: " + e.Message); }
        }

        /// <summary>
        /// Each pass re-derives the base height, moves items up if allowed, picks a target height,
        /// applies it, then saves the count and resizes the panel.
        /// </summary>
        public static void Tick()
        {
            if (_heightField == null || Time.time < _next) return;
            _next = Time.time + Jit.Of(0.5f);
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Inventory inv = p.GetInventory();
                if (inv == null) return;
                // A different inventory object means the old counts no longer apply.
                if (!ReferenceEquals(inv, _inv)) { _inv = inv; _added = 0; _lastSet = -1; }
                int height = inv.GetHeight();
                int saved = SavedRows(p);
                // When the height is not what was last set, _added is taken from the saved count,
                // clamped so at least one base row stays. Example: height 12, saved 8 gives _added
                // 8 and baseH 4.
                if (_lastSet < 0 || height != _lastSet)
                    _added = Mathf.Clamp(_lastSet >= 0 || saved >= 0 ? Mathf.Max(0, saved) : 0, 0, Mathf.Max(0, height - 1));

                int baseH = height - _added;
                // Items are only moved up without PovBridge.
                if (!PovBridge.Present && _added > 0 && MoveUp(inv, baseH)) BrareViaPlugin.Log.LogInfo("InventoryRows: items from the old extra rows moved into free slots of your inventory.");

                // Rows never contract below the last occupied row.
                int maxSeen = 0;
                foreach (ItemDrop.ItemData it in inv.GetAllItems()) maxSeen = Mathf.Max(maxSeen, it.m_gridPos.y + 1);
                // Example: baseH 4, furthest item in row 6 (maxSeen 7): target 7, so the height
                // drops to 7 and _added becomes 3.
                int target = Mathf.Max(baseH + EarnedRows(), maxSeen);
                // With PovBridge the height is never reduced.
                if (PovBridge.Present) target = Mathf.Max(target, height);
                target = Mathf.Max(target, baseH);
                if (target != height)
                {
                    int was = _added;
                    SetHeight(inv, target);
                    _added = target - baseH;
                    if (_added != was) BrareViaPlugin.Log.LogInfo(_added > 0
                        ? string.Format("InventoryRows: {0} old extra row(s) kept until emptied (inventory {1} x {2}).", _added, inv.GetWidth(), target)
                        : string.Format("InventoryRows: the old extra rows are gone (inventory {0} x {1}).", inv.GetWidth(), target));
                }
                else if (_added > EarnedRows() && Time.time >= _nextSurplusLog)
                {
                    _nextSurplusLog = Time.time + Jit.Of(600f);
                    BrareViaPlugin.Log.LogInfo(PovBridge.Present
                        ? string.Format("InventoryRows: {0} old extra row(s) stay: Path of Valheiman saves the inventory's size and keeps its equipment rows below them.", _added)
                        : string.Format("InventoryRows: {0} old extra row(s) stay until their items find room.", _added));
                }
                // Recording the applied height keeps the next pass from re-reading the saved
                // count.
                _lastSet = target;
                SaveRows(p, _added);
                GrowPanel();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("InventoryRows: " + e.Message); }
        }

        /// <summary>
        /// Resizes the player panel by the change in _added times a row height read from the grid's
        /// m_elementSpace, or 70 when that cannot be read.
        /// </summary>
        private static void GrowPanel()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return;
            // A new panel object has none of the added height, so the count restarts.
            if (!ReferenceEquals(gui.m_player, _panel)) { _panel = gui.m_player; _panelAdded = 0; }
            if (_panelAdded == _added) return;
            float rowH = 70f;
            try
            {
                object grid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid")?.GetValue(gui);
                FieldInfo space = grid != null ? AccessTools.Field(grid.GetType(), "m_elementSpace") : null;
                if (space != null) rowH = (float)space.GetValue(grid);
            }
            catch { }
            Vector2 sz = gui.m_player.sizeDelta;
            // Example: _added 3, _panelAdded 0, rowH 70: the panel grows by 210; a later _added of
            // 1 shrinks it by 140.
            gui.m_player.sizeDelta = new Vector2(sz.x, sz.y + (_added - _panelAdded) * rowH);
            _panelAdded = _added;
        }

        /// <summary>
        /// Height last applied by the prefix or Tick; -1 means unknown, which makes Tick fall back
        /// to the saved count.
        /// </summary>
        private static int _lastSet = -1;
    }
}
