/*
 * Raises the max stack size of items in the game's item database by a multiplier, with per-item
 * overrides, an exclusion list and a cap, and gives coins and arrows fixed stack sizes of their
 * own. Apply binds the settings, and any change in the Window section marks the state dirty. Tick
 * runs the coin check on its own timer and reapplies all items when dirty, when the database
 * object changes or when its item count moves. The first size and weight seen for each item are
 * kept, so turning a feature off writes those values back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    // Bigger item stacks without a second mod: the ObjectDB's stack sizes are times a factor,
    // with exact overrides and a list to leave alone. With StackIt installed the mod steps back
    // (Auto), so the two cannot fight over one number. Coins and arrows get their own stack
    // sizes whatever the mode.
    internal static class StackSizes
    {
        internal const string OtherStackGuid = "wubarrk.stackit";

        private static bool? _otherThere;
        /// <summary>
        /// Checked against the loaded plugins on first use and cached, so a plugin that appears
        /// after that is not noticed.
        /// </summary>
        internal static bool OtherModThere => _otherThere ??= Chainloader.PluginInfos.ContainsKey(OtherStackGuid);

        // Arrows get their own stack size and a lighter weight whatever the mode; the game's
        // weight is put back when ArrowStack is 0.
        private static bool _arrowsApplied;
        internal static ConfigEntry<AutoMode> Mode;
        internal static ConfigEntry<float> Multiplier;
        internal static ConfigEntry<int> MaxStack;
        internal static ConfigEntry<int> CoinStack;
        internal static ConfigEntry<int> ArrowStack;
        internal static ConfigEntry<float> ArrowWeight;
        internal static ConfigEntry<string> Overrides;
        internal static ConfigEntry<string> Excluded;

        /// <summary>
        /// On applies; Auto applies only when the plugin with OtherStackGuid is absent; any other
        /// mode does not apply.
        /// </summary>
        internal static bool Active => Mode.Value == AutoMode.On || (Mode.Value == AutoMode.Auto && !OtherModThere);

        internal static string Shown
        {
            get
            {
                // A mode other than Auto shows its enum name; Auto also tells whether it ended up
                // active.
                if (Mode.Value != AutoMode.Auto) return Mode.Value.ToString();
                return Active ? "Auto (on)" : "Auto (off)";
            }
        }

        // The game's own stack sizes and weights, by prefab name. Coins get their own stack size
        // whatever else is installed; if another mod sets it back, it is set again on the next check.
        private static readonly Dictionary<string, int> Vanilla = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> VanillaWeight = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Together with _dirty starting true, this makes the first Tick run a full pass.
        /// </summary>
        private static int _dbCount = -1;
        private static bool _dirty = true;
        /// <summary>
        /// The last coin size logged, so the info line appears once per new value and not on every
        /// re-set.
        /// </summary>
        private static int _coinsTold = -1;

        /// <summary>
        /// Records the first coin size seen before writing anything, so CoinStack 0 can restore it;
        /// restoring also marks dirty, so ApplyAll then gives coins the multiplied size.
        /// </summary>
        private static void Coins(ObjectDB db)
        {
            GameObject go = db.GetItemPrefab("Coins");
            var s = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (s == null) return;
            if (!Vanilla.ContainsKey(go.name)) Vanilla[go.name] = s.m_maxStackSize;
            int n = CoinStack.Value;
            if (n <= 0)
            {
                if (_coinsSet)
                {
                    s.m_maxStackSize = Vanilla[go.name];
                    _coinsSet = false;
                    _dirty = true;
                }
                return;
            }
            // Already at the wanted size, for example after an earlier pass: nothing to write or
            // log.
            if (s.m_maxStackSize == n) return;
            s.m_maxStackSize = n;
            _coinsSet = true;
            if (_coinsTold != n)
            {
                _coinsTold = n;
                BrareViaPlugin.Log.LogInfo($"Stack sizes: coins stack to {n}.");
            }
        }
        /// <summary>
        /// True while the current coin size is one this class wrote from CoinStack.
        /// </summary>
        private static bool _coinsSet;

        public static void Apply()
        {
            var cfg = BrareViaPlugin.Instance.Config;
            Mode = cfg.Bind("Window", "StackSizesMode", AutoMode.Auto,
                EternalLocalization.ConfigText("Bigger item stacks. Auto: on, unless another stack-size mod is installed (it does the same job)."));
            Multiplier = cfg.Bind("Window", "Multiplier", 2f,
                EternalLocalization.ConfigText("Multiplies the game's stack size of every item that already stacks (wood 50 -> 100 at 2)."));
            MaxStack = cfg.Bind("Window", "MaxStack", 9999,
                EternalLocalization.ConfigText("No stack is made bigger than this (after the multiplier and overrides)."));
            Overrides = cfg.Bind("Window", "Overrides", "",
                EternalLocalization.ConfigText("Exact stack sizes that ignore the multiplier, prefab:size separated by commas. Example: Wood:500, Stone:500, Coins:9999"));
            CoinStack = cfg.Bind("Window", "CoinStack", 20000,
                new ConfigDescription(EternalLocalization.ConfigText("Stack size of coins, whatever else is installed (other stack mods, Path of Valheiman: its purse then holds this many per stack). Kept: if another mod sets coins back, this is put back within a few seconds. 0 = leave coins to the other settings."),
                    new AcceptableValueRange<int>(0, 1000000)));
            ArrowStack = cfg.Bind("Window", "ArrowStack", 500,
                new ConfigDescription(EternalLocalization.ConfigText("Stack size of arrows (every arrow type), whatever the multiplier says, so a Ranger's quiver is not full after a few shots. 0 = arrows follow the other stack settings."),
                    new AcceptableValueRange<int>(0, 5000)));
            ArrowWeight = cfg.Bind("Window", "ArrowWeight", 0.02f,
                new ConfigDescription(EternalLocalization.ConfigText("Weight of one arrow while ArrowStack is on, so a stack of 500 weighs about 10. An arrow that is already lighter keeps its own weight."),
                    new AcceptableValueRange<float>(0f, 1f)));
            Excluded = cfg.Bind("Window", "Excluded", "",
                EternalLocalization.ConfigText("Items left at the game's stack size, prefab names separated by commas. Example: Coins, SurtlingCore"));
            BrareViaPlugin.Instance.Config.SettingChanged += delegate(object s, BepInEx.Configuration.SettingChangedEventArgs e)
            {
                // Any Window setting marks dirty, including ones bound elsewhere, so the next Tick
                // runs ApplyAll.
                if (e?.ChangedSetting?.Definition.Section == "Window") _dirty = true;
            };
        }

        private static float _nextCheck;
        private static float _nextCoins;

        public static void Tick()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return;
            if (Time.unscaledTime >= _nextCoins)
            {
                _nextCoins = Time.unscaledTime + Jit.Of(2f);
                // Errors here are dropped so that the item pass below still runs.
                try { Coins(db); } catch { }          // coins first, before the early-outs below
            }
            // Re-applied when the config changes, when the ObjectDB is a different one (a scene
            // change), and when the item count moved.
            if (!_dirty && db == _db && Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + Jit.Of(2f);
            // While clean and on the same database, a full pass after the timer happens only if
            // items were added or removed.
            if (!_dirty && db == _db && db.m_items.Count == _dbCount) return;
            _db = db;
            _dbCount = db.m_items.Count;
            _dirty = false;
            try { ApplyAll(db); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("StackSizes: " + e.Message); }
        }

        private static ObjectDB _db;
        private static bool _applied;

        private static void ApplyAll(ObjectDB db)
        {
            bool on = Active;
            bool arrows = ArrowStack.Value > 0;
            // When nothing of ours is active now or was applied before, the items are left
            // untouched; if something was applied before, the pass runs to put the game's values
            // back.
            if (!on && !_applied && !arrows && !_arrowsApplied) return;            // nothing of ours in the DB
            var over = ParseOverrides(Overrides.Value);
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Excluded names are trimmed, empty entries are dropped, and matching ignores case.
            foreach (string s in (Excluded.Value ?? "").Split(','))
            { string t = s.Trim(); if (t.Length > 0) skip.Add(t); }
            // The multiplier is clamped to 0.1..1000, and the cap is at least 1, so a MaxStack of
            // 0 or below still allows stacks of 1.
            float mult = Mathf.Clamp(Multiplier.Value, 0.1f, 1000f);
            int cap = Mathf.Max(1, MaxStack.Value);
            int changed = 0;
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                // While CoinStack is set, coins are left to Coins().
                if (CoinStack.Value > 0 && go.name == "Coins") continue;
                var s = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (s == null) continue;
                // Every pass starts from the first size seen, so the multiplier never compounds:
                // wood at 50 with x2 stays at 100 on every pass.
                if (!Vanilla.TryGetValue(go.name, out int vanilla)) Vanilla[go.name] = vanilla = s.m_maxStackSize;
                int want = vanilla;
                // Only already-stackable items are touched.
                if (on && vanilla > 1 && !skip.Contains(go.name))
                {
                    // An override wins over the multiplier, then the cap applies to both: Wood:500
                    // with MaxStack 300 gives 300, and with no override a size of 50 at x1.5 gives
                    // 75.
                    want = over.TryGetValue(go.name, out int o) ? o : Mathf.RoundToInt(vanilla * mult);
                    want = Mathf.Clamp(want, 1, cap);
                }
                // An item counts as an arrow when its prefab name starts with Arrow or its ammo
                // type contains arrow, ignoring case; it must also already stack and not be
                // excluded.
                if (vanilla > 1 && (go.name.StartsWith("Arrow", StringComparison.OrdinalIgnoreCase)
                    || (s.m_ammoType != null && s.m_ammoType.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0))
                    && !skip.Contains(go.name))
                {
                    // The first weight seen is kept so that ArrowStack 0 can restore it.
                    if (!VanillaWeight.TryGetValue(go.name, out float w0)) VanillaWeight[go.name] = w0 = s.m_weight;
                    if (arrows)
                    {
                        // ArrowStack replaces the multiplied or overridden size and is not limited
                        // by the cap; the weight becomes the lower of the original and
                        // ArrowWeight, so 0.1 with ArrowWeight 0.02 gives 0.02.
                        want = Mathf.Max(1, ArrowStack.Value);
                        s.m_weight = Mathf.Min(w0, ArrowWeight.Value);
                    }
                    else s.m_weight = w0;
                }
                // Only real changes count toward the logged number.
                if (s.m_maxStackSize != want) { s.m_maxStackSize = want; changed++; }
            }
            // Remembered so that a later pass knows it must undo these changes.
            _arrowsApplied = arrows;
            _applied = on;
            BrareViaPlugin.Log.LogInfo(on
                ? $"Stack sizes: x{mult:0.##} (max {cap}), {changed} items changed."
                : $"Stack sizes: off, {changed} items back to the game's size.");
        }

        /// <summary>
        /// Reads comma-separated Name:size pairs; an entry with no colon, a leading colon, a
        /// non-integer or a size below 1 is skipped, and a repeated name keeps the last value:
        /// "Wood:500, Stone:x, Wood:200" gives Wood 200 and no Stone.
        /// </summary>
        private static Dictionary<string, int> ParseOverrides(string s)
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (s ?? "").Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon <= 0) continue;
                string name = part.Substring(0, colon).Trim();
                if (int.TryParse(part.Substring(colon + 1).Trim(), out int n) && n >= 1) d[name] = n;
            }
            return d;
        }
    }
}
