/*
 * Adds Buy and Sell tabs, plus a player-market source, to the game's StoreGui trade window at the
 * trader that ThorMarket.IsMarket recognises, all through Harmony patches registered in Apply.
 * Each Show resets the shared static tab and filter state. On the Sell tab FillList is replaced by
 * FillSell, which builds rows from the bag and vault piles that Sellable groups. In player-market
 * mode PlayerMarketUI.Fill builds the list instead, and on the Buy tab a postfix writes prices
 * back onto the game's own rows. Row clicks reach Pick, which stores the choice that SellSelected
 * sells: from the bag at once, and from the vault once Vault.TakeMany calls back into
 * AfterVaultTake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// Thor's shop window, with a Buy tab and a Sell tab on top of it.
    ///
    /// This is not a second window. It is his window and his list: on the Sell tab the list holds
    /// what he buys from the bag and the vault, and his Buy button reads Sell. On Thor's Buy tab
    /// his list is his own, and only the prices are put back on his rows when something else
    /// cleared them.
    /// </summary>
    internal static class ThorStoreTabs
    {
        // ===== the two switches =====

        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<bool> OneWindow = null!;
        /// <summary>
        /// Bound only inside the MerchantsUi reflection block in Apply, so it stays null if that
        /// block throws first; AtThor treats null as off.
        /// </summary>
        internal static ConfigEntry<bool> StopPov;
        /// <summary>
        /// Bound in Apply, and bound again lazily in SelectPostfix if it is still null when a row
        /// is clicked.
        /// </summary>
        static ConfigEntry<bool> _dbl;

        /// <summary>False: Thor's Buy tab (and every non-Thor trader) is his own frame. True: Thor's Sell tab.</summary>
        internal static bool SellTab;
        /// <summary>
        /// Sell-tab behaviour needs all of these: the Sell tab chosen, the feature switched on, and
        /// the store visible at the market trader. A SellTab left true therefore changes nothing at
        /// other traders.
        /// </summary>
        internal static bool SellMode
        {
            get
            {
                if (!SellTab || Enabled == null || !Enabled.Value) return false;
                StoreGui gui = StoreGui.instance;
                return gui != null && StoreGui.IsVisible() && ThorMarket.IsMarket(Fast.Field<Trader>(gui, "m_trader"));
            }
        }

        /// <summary>
        /// The picked Sell row. It is one of the objects in _shown, which is either a real pile or
        /// a clone that stands for several piles.
        /// </summary>
        static ItemDrop.ItemData _sel;
        /// <summary>
        /// The picked row's group key, used to find the row again after a refill. Keys starting
        /// with "#" are per-refill counters, so FillSell never looks them up.
        /// </summary>
        static string _selKey;
        /// <summary>
        /// Set just before Vault.TakeMany and cleared in its callback or on failure. VaultWaiting
        /// also lets it lapse after ten seconds.
        /// </summary>
        static bool _vaultBusy;
        static float _vaultBusyAt;
        /// <summary>
        /// Makes FillBuyPrices log the first row's structure only once per opening; ShowPrefix
        /// resets it.
        /// </summary>
        static bool _rowDumped;
        /// <summary>
        /// Time of the last left-button release on a row. SelectPostfix compares it with the next
        /// release to spot a double-click.
        /// </summary>
        static float _lastClickAt;
        /// <summary>
        /// Row index of the last single click, or -1 after a completed double-click, so a third
        /// quick click starts a new pair.
        /// </summary>
        static int _lastRow = -1;
        /// <summary>
        /// Starts far in the past so the first ButtonPostfix check runs at once.
        /// </summary>
        static float _priceCheckAt = -100f;
        /// <summary>
        /// Reflection handles looked up on first use and then cached.
        /// </summary>
        static MethodInfo _getAvailableItems;
        static MethodInfo _coins;
        /// <summary>
        /// FillSell keeps only this many of the sorted rows, so the lowest-ranked piles are the
        /// ones left out.
        /// </summary>
        const int MaxSellRows = 120;
        /// <summary>
        /// The Sell list in row order. A row's index here is the index that Pick receives.
        /// </summary>
        static readonly List<ItemDrop.ItemData> _shown = new List<ItemDrop.ItemData>();

        /// <summary>Switches between the Buy tab (0) and the Sell tab (1) and refills the list.</summary>
        internal static void SetTab(int tab)
        {
            // Tab 1 means Sell and every other value means Buy.
            bool sell = tab == 1;
            // Choosing the tab already shown keeps the current pick and skips the refill.
            if (SellTab == sell) return;
            SellTab = sell;
            _sel = null;
            _selKey = null;
            // the game's own selection would point into the other tab's list
            try { AccessTools.Field(typeof(StoreGui), "m_selectedItem")?.SetValue(StoreGui.instance, null); } catch { /* safety net */ }
            // Runs only after SellTab has changed, so the rebuilt list follows the new mode.
            ThorMarket.Refill();
        }

        // ===== public market tab =====
        //
        // A third source for the Sell tab: only what the player market accepts is offered.

        /// <summary>The third source in the Sell tab's list.</summary>
        internal const int PublicSource = 3;
        /// <summary>
        /// Index into SourceNames: 0 bag, 1 vault, 2 both, 3 public. Sellable reads it to pick
        /// where piles come from.
        /// </summary>
        internal static int Source;
        /// <summary>
        /// Kind 0 means no kind filter (Filtering is false). Other values go to ItemKinds.Matches.
        /// </summary>
        internal static int Kind;
        /// <summary>
        /// Index into AmountNames, read by AmountFor.
        /// </summary>
        internal static int AmountMode;
        internal static string Query = "";
        internal static readonly string[] SourceNames = { "Bag", "Vault", "Both", "Public" };
        internal static readonly string[] AmountNames = { "All", "Half", "10", "1" };
        internal static bool Searching
        {
            // A query made only of spaces, or a null query, counts as no search.
            get { return !string.IsNullOrEmpty((Query ?? "").Trim()); }
        }
        internal static bool Filtering
        {
            get { return Kind > 0; }
        }

        /// <summary>True while a vault answer is still out; one that never comes is given up after ten seconds.</summary>
        static bool VaultWaiting
        {
            get
            {
                // Unscaled time is used, so a changed time scale does not stretch the ten seconds.
                // Once the time is up, only Vault.Busy can keep this true.
                if (_vaultBusy && Time.unscaledTime - _vaultBusyAt > 10f) _vaultBusy = false;
                return _vaultBusy || Vault.Busy;
            }
        }

        /// <summary>
        /// An empty or blank query matches everything. Otherwise the query matches, ignoring case,
        /// as a substring of either the localized name or the prefab name. For example, "wood"
        /// matches a prefab named "RoundLog"'s localized text only if that text contains it, but
        /// always matches a prefab named "Wood". If localizing throws, only the prefab name can
        /// match.
        /// </summary>
        internal static bool Matches(string sharedName, string prefab)
        {
            string q = (Query ?? "").Trim();
            if (q.Length == 0) return true;
            string loc = ""; 
            try { loc = Vault.Localize(sharedName ?? ""); } catch { /* needs the game's languages */ }
            return loc.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || (prefab ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>True when a trader's good matches the search and the chosen kind.</summary>
        internal static bool Matches(Trader.TradeItem x)
        {
            // A trade item with no prefab never matches. Otherwise both the text search and the
            // chosen kind must pass.
            return x?.m_prefab != null && Matches(x.m_prefab.m_itemData.m_shared.m_name, x.m_prefab.gameObject.name)
                   && ItemKinds.Matches(x.m_prefab.m_itemData, Kind);
        }
        /// <summary>
        /// Needs both the Public source and the market being on. With Public chosen but the market
        /// off, Sellable lists bag piles only, with no acceptance check.
        /// </summary>
        internal static bool PublicOn { get { return Source == PublicSource && PlayerMarket.On; } }
        internal static bool PlayersTab { get { return PublicOn; } }

        /// <summary>Showing the player market instead of Thor's goods.</summary>
        internal static bool PlayersMode
        {
            get
            {
                // The player market replaces only the Buy tab (SellTab must be false). On the Sell
                // tab, the Public source instead filters rows through PlayerMarket.Accepts.
                if (!PlayersTab || SellTab || Enabled == null || !Enabled.Value || !PlayerMarket.On) return false;
                StoreGui gui = StoreGui.instance;
                return gui != null && StoreGui.IsVisible() && ThorMarket.IsMarket(Fast.Field<Trader>(gui, "m_trader"));
            }
        }
        /// <summary>How many of a pile of total to sell under the chosen amount. Shift means one.</summary>
        internal static int AmountFor(int total, bool shift)
        {
            // The shift key overrides every mode.
            if (shift) return 1;
            switch (AmountMode)
            {
                // Examples: a total of 7 gives 3, and a total of 1 gives 1 rather than 0.
                case 1: return Mathf.Max(1, total / 2);       // Half
                // Never more than the pile: a total of 7 gives 7.
                case 2: return Mathf.Min(10, total);          // 10
                case 3: return 1;                              // 1
                // A total of 0 gives 0 here; SellSelected clamps the result to between 1 and the
                // group total.
                default: return total;                         // All
            }
        }

        // ===== grouping the piles =====

        static bool Groupable(ItemDrop.ItemData i) =>
            i?.m_shared != null && i.m_shared.m_maxStackSize > 1 &&
            (i.m_customData == null || i.m_customData.Count == 0); // custom data keeps each copy its own row

        /// <summary>
        /// Together these three values form the cache key: the vault cache's timestamp, its entry
        /// count and its summed stack sizes. The stack sum catches merges and partial takes that
        /// leave the count unchanged.
        /// </summary>
        static int _chestCandStacks = -1;
        static List<Vault.Entry> _chestCand = new List<Vault.Entry>();
        static float _chestCandAt = -1f;
        static int _chestCandCount = -1;

        /// <summary>Chest entries Thor would buy, rebuilt only when the vault cache changes.</summary>
        static List<Vault.Entry> ChestCandidates()
        {
            List<Vault.Entry> all = Vault.Cache;
            int total = 0;                                     // counts merges, which the cache length can't tell us
            foreach (Vault.Entry e in all)
            {
                if (e?.Item != null) total += e.Item.m_stack;
            }
            // The cached list is reused only when all three values still match.
            if (_chestCandAt == Vault.CacheAt && _chestCandCount == all.Count && _chestCandStacks == total)
            {
                return _chestCand;
            }
            _chestCandAt = Vault.CacheAt;
            _chestCandCount = all.Count;
            _chestCandStacks = total;
            // Keeps only entries that are not in travel, have a positive stack, are allowed by
            // KeyGate and have a positive sell value. Search and kind filters are left to
            // Sellable's Fits, because they change without the vault cache changing.
            _chestCand = all.Where(e => e?.Item?.m_shared != null && !e.Travel && e.Item.m_stack > 0
                && KeyGate.Allowed(e.Item) && ThorMarket.SellEach(e.Item) > 0f).ToList();
            return _chestCand;
        }

        /// <summary>
        /// Maps each row object (a real pile or a clone) to its group. It is cleared at the start
        /// of every Sellable call, so it describes only the latest list; Pick and SellSelected
        /// depend on that list being the one shown.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, SellGroup> _groupOf = new Dictionary<ItemDrop.ItemData, SellGroup>();

        /// <summary>
        /// Everything Thor pays for, from the player's bag and, by the chosen source, the vault.
        /// Equipped and hotbar items stay out. Piles of the same item and quality are one row.
        /// </summary>
        internal static List<ItemDrop.ItemData> Sellable()
        {
            Player p = Player.m_localPlayer;
            _groupOf.Clear();
            // With no local player the list is empty, and _groupOf has already been cleared.
            if (p == null) return new List<ItemDrop.ItemData>();
            // The currency Thor pays in is kept out of the list by name, compared with the drop
            // prefab in Fits.
            string cur = ThorCurrency.Active ? ThorCurrency.Picked : null; // payments are not trade goods

            // Equipped items are caught both by their own flag and by the inventory's equipped
            // list.
            HashSet<ItemDrop.ItemData> equipped = new HashSet<ItemDrop.ItemData>(p.GetInventory().GetEquippedItems());
            Dictionary<string, SellGroup> groups = new Dictionary<string, SellGroup>();
            // Counter for items that cannot be grouped. It gives them keys "#0", "#1" and so on,
            // which are unique only within this call.
            int solo = 0;
            SellGroup For(ItemDrop.ItemData it)
            {
                // Groupable piles share a key of shared name and quality, for example
                // "$item_wood|1". Items that cannot stack, or that carry custom data, each get a
                // fresh "#n" key and a row of their own.
                string key = Groupable(it) ? it.m_shared.m_name + "|" + it.m_quality : "#" + solo++;
                if (!groups.TryGetValue(key, out SellGroup g)) groups[key] = g = new SellGroup { Key = key };
                return g;
            }
            // Search and kind both, and never the currency Thor pays in.

            bool Fits(ItemDrop.ItemData i) =>
                Matches(i.m_shared.m_name, i.m_dropPrefab != null ? i.m_dropPrefab.name : null)
                && ItemKinds.Matches(i, Kind) && (cur == null || i.m_dropPrefab == null || !i.m_dropPrefab.name.Equals(cur, StringComparison.OrdinalIgnoreCase));

            // Captured once, so the whole list uses a single acceptance rule.
            bool market = PublicOn;
            // Every source except Vault-only reads the bag.
            if (Source != 1)
            {
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                {
                    // Items in grid row 0 (the hotbar row), equipped items, items in equipment
                    // cells, items Thor pays nothing for, and items failing the search, kind or
                    // currency rules are all skipped.
                    if (i == null || i.m_equipped || equipped.Contains(i) || IsPovEquipped(i) || i.m_gridPos.y == 0 || ThorMarket.SellEach(i) <= 0f || !Fits(i)) continue;
                    if (market && !PlayerMarket.Accepts(i)) continue;
                    SellGroup g = For(i);
                    g.Bag.Add(i);
                    g.Total += i.m_stack;
                }
            }

            // The vault is read for Vault, Both, or Public with the market on. Public with the
            // market off stays bag-only.
            if (Source == 1 || Source == 2 || PublicOn)
            {
                if (Vault.Enabled != null && Vault.Enabled.Value)
                {
                    try
                    {
                        // Runs before ChestCandidates, which rebuilds only when the vault cache's
                        // timestamp, count or stack total has changed.
                        Vault.RefreshIfOld(10f);
                        foreach (Vault.Entry c in ChestCandidates())
                        {
                            // Filters are checked on every call because the candidate list is
                            // cached and the search or kind may have changed since.
                            if (c.Item.m_stack <= 0 || !Fits(c.Item)) continue;
                            if (market && !PlayerMarket.Accepts(c.Item)) continue;
                            SellGroup g = For(c.Item);
                            g.Chest.Add(c);
                            g.Total += c.Item.m_stack;
                        }
                    }
                    catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorStoreTabs: vault items: " + e.Message); }
                }
            }

            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            foreach (SellGroup g in groups.Values)
            {
                // A single pile is its own row; several piles show as one clone sized by their total.
                ItemDrop.ItemData first = g.Bag.Count > 0 ? g.Bag[0] : g.Chest[0].Item;
                // A single pile is shown as the real item, so selecting its row selects that very
                // object.
                if (g.Bag.Count + g.Chest.Count == 1) { g.Rep = first; }
                else
                {
                    // Several piles become one clone whose stack is the group total. For example,
                    // 30 wood in the bag and 50 in the vault show as one row of 80. The drop
                    // prefab is set explicitly on the clone.
                    g.Rep = first.Clone();
                    g.Rep.m_stack = g.Total;
                    g.Rep.m_dropPrefab = first.m_dropPrefab;
                }
                // Registers the row object so clicks and sales can find its piles.
                _groupOf[g.Rep] = g;
                list.Add(g.Rep);
            }
            // Items with a positive base value come first, then rows are ordered by total sell
            // value. For example, 80 wood at 1 coin each (80) comes before 2 amber at 30 each
            // (60).
            return list.OrderByDescending(i => i.m_shared.m_value > 0).ThenByDescending(i => ThorMarket.SellEach(i) * i.m_stack).ToList();
        }

        /// <summary>
        /// Path of Valheiman's own equipment cells, found by reflection. When its helper cannot be
        /// found, no item counts as one and the player inventory is used as-is.
        /// </summary>
        static bool _povLooked;
        /// <summary>
        /// The reflected Equipment.IsCellPosition(Player, Vector2i), or null when it cannot be
        /// found.
        /// </summary>
        static MethodInfo _povIsCell;

        static bool IsPovEquipped(ItemDrop.ItemData i)
        {
            // Without PovBridge.Present no item counts as sitting in an equipment cell.
            if (i == null || !PovBridge.Present) return false;
            // The lookup is tried only once; _povLooked is set first, so a failed lookup is not
            // repeated.
            if (!_povLooked)
            {
                _povLooked = true;
                try
                {
                    Type t = AccessTools.TypeByName("Valheiman.Api.Equipment");
                    if (t != null) _povIsCell = AccessTools.Method(t, "IsCellPosition", new[] { typeof(Player), typeof(Vector2i) });
                }
                catch { /* no mapping */ }
            }
            if (_povIsCell == null) return false;  // unreflectable => no PoV slot mapping
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            // Asks whether the item's grid position is one of the equipment cells. If the call
            // throws, the item counts as not equipped.
            try { return (bool)_povIsCell.Invoke(null, new object[] { p, i.m_gridPos }); }
            catch { return false; }
        }

        /// <summary>
        /// Binds the config switches and registers the patches. A patch is registered only when its
        /// target method is found, so a missing StoreGui method removes just that one feature.
        /// </summary>
        public static void Apply(HarmonyLib.Harmony h)
        {
            PlayerMarket.Apply();
            Enabled = BrareViaPlugin.Instance.Config.Bind("ThorMarket", "SellTab", true,
                "Buy / Sell tabs on top of Thor's trade window: the Sell tab lists what he buys from your bag in the game's own list.");
            OneWindow = BrareViaPlugin.Instance.Config.Bind("Vault", "ThorOneWindow", true,
                "Thor's goods, his Buy / Sell / Pay tabs and his quests in one window, wearing your inventory skin (Window settings). Off: his quests in a panel of their own beside the window, the tabs down its side.");
            _dbl = BrareViaPlugin.Instance.Config.Bind("ThorMarket", "DoubleClick", true,
                "(4.4.39) Double-click a row in the trade window to buy or sell it, as if you had pressed the button.");

            MethodInfo show = AccessTools.Method(typeof(StoreGui), "Show");
            // The prefix resets state and sets up the reveal guard before the window shows. The
            // postfix runs last so it checks the guard after every other postfix.
            if (show != null) HarmonyExtensions.SafePatch(h, show,
                prefix: new HarmonyMethod(typeof(ThorStoreTabs), "ShowPrefix"),
                postfix: new HarmonyMethod(typeof(ThorStoreTabs), "ShowPostfix") { priority = Priority.Last });

            MethodInfo fill = AccessTools.Method(typeof(StoreGui), "FillList");
            // High priority lets the prefix decide early whether the game's FillList runs. The
            // price postfix runs last, so prices go on after other mods have touched the rows.
            if (fill != null) HarmonyExtensions.SafePatch(h, fill,
                prefix: new HarmonyMethod(typeof(ThorStoreTabs), "FillPrefix") { priority = Priority.High },
                postfix: new HarmonyMethod(typeof(ThorStoreTabs), "FillBuyPrices") { priority = Priority.Last });

            // Patches every declared SelectItem overload whose first parameter is an int row
            // index.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(StoreGui)))
            {
                if (m.Name != "SelectItem" || m.GetParameters().Length < 1 || m.GetParameters()[0].ParameterType != typeof(int)) continue;
                HarmonyExtensions.SafePatch(h, m,
                    prefix: new HarmonyMethod(typeof(ThorStoreTabs), "SelectPrefix"),
                    postfix: new HarmonyMethod(typeof(ThorStoreTabs), "SelectPostfix") { priority = Priority.Last });
            }

            // The prefix can skip StoreGui.Update entirely while a text field is typing.
            MethodInfo update = AccessTools.Method(typeof(StoreGui), "Update");
            if (update != null) HarmonyExtensions.SafePatch(h, update,
                prefix: new HarmonyMethod(typeof(ThorStoreTabs), "StoreUpdatePrefix"));

            MethodInfo bb = AccessTools.Method(typeof(StoreGui), "UpdateBuyButton");
            // Runs after the game has set the button's state, so the Sell text and enabled flag
            // win.
            if (bb != null) HarmonyExtensions.SafePatch(h, bb,
                postfix: new HarmonyMethod(typeof(ThorStoreTabs), "ButtonPostfix"));

            // Without FillList neither the Sell list nor the Buy prices can be hooked, but the
            // other patches stay.
            if (fill == null) BrareViaPlugin.Log.LogWarning("ThorStoreTabs: StoreGui.FillList not found; no Sell tab.");

            // Path of Valheiman rebuilds trader windows itself and moves the prices out of the
            // list. At Thor that rebuild is skipped, and after any rebuild elsewhere the prices
            // are put back on his rows. All by reflection: when PoV is absent or reshaped,
            // nothing is hooked.
            try
            {
                // Everything here is found by type and method name. If a name is absent the result
                // is null and that hook is skipped.
                Type ui = AccessTools.TypeByName("PassiveTree.Encounters.MerchantsUi");
                MethodInfo rebuild = ui != null ? AccessTools.Method(ui, "Rebuild", new[] { typeof(StoreGui) }) : null;
                MethodInfo povFill = ui != null ? AccessTools.Method(ui, "Fill", new[] { typeof(StoreGui) }) : null;
                if (rebuild != null)
                {
                    // Postfix: once the rebuild is done, prices go back onto the rows.
                    HarmonyExtensions.SafePatch(h, rebuild, postfix: new HarmonyMethod(typeof(ThorStoreTabs), "AfterPovRebuild"));
                    BrareViaPlugin.Log.LogInfo("ThorStoreTabs: hooked PoV MerchantsUi.Rebuild for price re-apply.");
                }
                if (povFill != null)
                {
                    HarmonyExtensions.SafePatch(h, povFill, postfix: new HarmonyMethod(typeof(ThorStoreTabs), "AfterPovRebuild"));
                    BrareViaPlugin.Log.LogInfo("ThorStoreTabs: hooked PoV MerchantsUi.Fill for price re-apply.");
                }
                StopPov = BrareViaPlugin.Instance.Config.Bind("ThorMarket", "StopPovPricesAtThor", true,
                    "Path of Valheiman rebuilds trader windows and moves the prices out of the list (into the description only). With this on, that is not done in Thor's window, so his list keeps every price on its row. Other traders are not touched.");
                if (rebuild != null)
                {
                    // Priority First runs this prefix ahead of the others. Returning false at Thor
                    // skips the rebuild, and its postfix then re-applies the prices.
                    HarmonyExtensions.SafePatch(h, rebuild, prefix: new HarmonyMethod(typeof(ThorStoreTabs), "PovGuiPrefix") { priority = Priority.First });
                }
                if (povFill != null)
                {
                    HarmonyExtensions.SafePatch(h, povFill, prefix: new HarmonyMethod(typeof(ThorStoreTabs), "PovGuiPrefix") { priority = Priority.First });
                }
                MethodInfo povRefresh = ui != null ? AccessTools.Method(ui, "Refresh", Type.EmptyTypes) : null;
                if (povRefresh != null)
                {
                    // Refresh has no StoreGui parameter, so PovRefreshPrefix checks
                    // StoreGui.instance instead.
                    HarmonyExtensions.SafePatch(h, povRefresh, prefix: new HarmonyMethod(typeof(ThorStoreTabs), "PovRefreshPrefix") { priority = Priority.First });
                }
                // The same parameterless Refresh also gets a postfix that re-applies prices after
                // it runs.
                MethodInfo povRefresh2 = ui != null ? AccessTools.Method(ui, "Refresh", Type.EmptyTypes) : null;
                if (povRefresh2 != null)
                {
                    HarmonyExtensions.SafePatch(h, povRefresh2, postfix: new HarmonyMethod(typeof(ThorStoreTabs), "AfterPovRefresh"));
                    BrareViaPlugin.Log.LogInfo("ThorStoreTabs: hooked PoV MerchantsUi.Refresh for price re-apply.");
                }
            }
            catch { /* PoV absent or reshaped: nothing to guard, which is correct. */ }
        }

        /// <summary>
        /// True only for a Sell-tab pick; player-market picks are tracked by
        /// PlayerMarketUI.HasPick.
        /// </summary>
        internal static bool HasPick { get { return _sel != null; } }

        /// <summary>True while Thor's window is open and PoV's rebuild is to be held off there.</summary>
        static bool AtThor(StoreGui gui)
        {
            // Any exception counts as not at Thor, which lets the MerchantsUi method run as usual.
            try { return StopPov != null && StopPov.Value && gui != null && ThorMarket.IsMarket(Fast.Field<Trader>(gui, "m_trader")); }
            catch { return false; }
        }

        /// <summary>PoV's rebuild, off while Thor is open - and only off. Any other trader (or an exception reading the field) leaves his behavior exactly as it was.</summary>
        static bool PovGuiPrefix(StoreGui __0) => !AtThor(__0);
        /// <summary>
        /// Harmony skips the original method when a prefix returns false, so this only lets Refresh
        /// run outside Thor's window.
        /// </summary>
        static bool PovRefreshPrefix() => !AtThor(StoreGui.instance);

        /// <summary>Puts the prices back on the rows after PoV rebuilt the window.</summary>
        static void AfterPovRebuild(StoreGui __0)
        {
            // Marked even when the window argument is null, so the reveal logic knows a rebuild
            // happened.
            ThorTradeReveal.PovTouched = true;
            try { if (__0 != null) FillBuyPrices(__0); }
            catch { /* names stay as PoV left them at worst */ }
        }

        static void AfterPovRefresh()
        {
            ThorTradeReveal.PovTouched = true;
            try
            {
                StoreGui gui = StoreGui.instance;
                if (gui != null) FillBuyPrices(gui);
            }
            catch { /* names stay as PoV left them at worst */ }
        }

        /// <summary>
        /// The trade window's own Buy/Sell button. On Thor's Sell tab it reads Sell and is enabled
        /// once a row is picked; on the player market it follows that pick. Otherwise it checks,
        /// at most five times a second, that the rows still carry their prices.
        /// </summary>
        static void ButtonPostfix(StoreGui __instance)
        {
            try
            {
                // Without a button there is nothing to relabel or check.
                if (__instance.m_buyButton == null) return;
                if (SellMode)
                {
                    // The Sell button is enabled only while a Sell row is picked. The text is set
                    // on the button and on its first child that has a text property, whichever one
                    // holds the label.
                    __instance.m_buyButton.interactable = _sel != null;
                    SetText(__instance.m_buyButton.transform, "Sell", null);
                    foreach (Transform t in __instance.m_buyButton.transform)
                    {
                        if (GetText(t) != null) { SetText(t, "Sell", null); break; }
                    }
                    return;
                }
                if (PlayersMode)
                {
                    // In player-market mode the button follows PlayerMarketUI's pick, and no price
                    // check runs.
                    __instance.m_buyButton.interactable = PlayerMarketUI.HasPick;
                    return;
                }
                // Game time, so the five-per-second check pauses along with the game.
                float now = Time.time;
                if (now - _priceCheckAt > 0.2f)
                {
                    _priceCheckAt = now;
                    List<GameObject> rows = Fast.Field<List<GameObject>>(__instance, "m_itemList");
                    // Only row 0 is inspected: an empty price text there is taken to mean the
                    // prices were cleared, and the whole list is filled again.
                    if (rows != null && rows.Count > 0 && rows[0] != null
                        && string.IsNullOrEmpty(GetText(Find(rows[0].transform, "price"))))
                    {
                        FillBuyPrices(__instance);
                    }
                }
            }
            catch { /* the real Buy button is the worst case */ }
        }

        /// <summary>Set while another window is typing, so the store does not read the keys.</summary>
        internal static bool Typing;

        /// <summary>True when a text field or text area holds the keyboard, found by an
        /// isFocused property on the selected object's components, without a compile-time
        /// reference.</summary>
        static bool AnyInputFocused()
        {
            // With no event system, or nothing selected, the keyboard is free.
            EventSystem es = EventSystem.current;
            if (es == null || es.currentSelectedGameObject == null) return false;
            // The first component that exposes a readable bool isFocused decides; components whose
            // read throws are skipped.
            foreach (Component c in es.currentSelectedGameObject.GetComponents<Component>())
            {
                if (c == null) continue;
                PropertyInfo p = c.GetType().GetProperty("isFocused", BindingFlags.Public | BindingFlags.Instance);
                if (p == null || p.PropertyType != typeof(bool)) continue;
                try { return (bool)p.GetValue(c, null); }
                catch { continue; }
            }
            return false;
        }

        /// <summary>
        /// StoreGui.Update reads the keyboard every frame. While a text field holds it, the store
        /// does not run its update, so typed keys go to the field and nowhere else.
        /// </summary>
        static bool StoreUpdatePrefix() { return !Typing && !AnyInputFocused(); }

        // ===== opening =====

        /// <summary>
        /// Every opening starts on the Buy tab with the filters reset. At Thor, his window's
        /// reveal guard is set up before it shows.
        /// </summary>
        static void ShowPrefix(object[] __args)
        {
            // Reset at every trader's opening, not only Thor's, so his window always opens on the
            // Buy tab with the bag source and no filters.
            SellTab = false;
            PlayerMarketUI.Reset();
            _sel = null;
            _rowDumped = false;
            Kind = 0;
            Source = 0;
            AmountMode = 0;
            _selKey = null;
            _vaultBusy = false;

            try
            {
                // The trader is found by type among Show's arguments, so it does not depend on
                // their order.
                Trader t = __args?.OfType<Trader>().FirstOrDefault();
                // Other traders get no reveal guard.
                if (t == null || !ThorMarket.IsMarket(t)) return;

                StoreGui gui = StoreGui.instance;
                if (gui == null || gui.m_rootPanel == null) return;
                // Set up before the game shows the window, so the panel is already guarded when it
                // appears.
                ThorTradeReveal.Begin(gui.m_rootPanel);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorStoreTabs: could not hide the trader root before Thor opens: " + e.Message);
            }
        }

        /// <summary>Logs when Thor's window opened without its reveal guard.</summary>
        static void ShowPostfix(StoreGui __instance)
        {
            try
            {
                if (__instance == null || !ThorMarket.IsMarket(Fast.Field<Trader>(__instance, "m_trader"))) return;
                // Only a warning is logged; the window stays open either way.
                if (__instance.m_rootPanel != null && __instance.m_rootPanel.GetComponent<ThorTradeReveal>() == null)
                    BrareViaPlugin.Log.LogWarning("ThorStoreTabs: Thor opened without the pre-show reveal guard.");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorStoreTabs: post-show verification failed: " + e.Message);
            }
        }

        // ===== the list =====

        /// <summary>The player market or the Sell tab replaces the game's list; the Buy tab is his own.</summary>
        static bool FillPrefix(StoreGui __instance)
        {
            // Returning false skips the game's FillList. PlayersMode and SellMode cannot both be
            // true, because PlayersMode needs SellTab to be false.
            if (PlayersMode)
            {
                try { PlayerMarketUI.Fill(__instance); }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorStoreTabs: players list: " + e.Message); }
                return false;
            }
            // Buy tab or another trader: the game builds its own list.
            if (!SellMode) return true;
            try { FillSell(__instance); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorStoreTabs: sell list: " + e.Message); }
            // Even if FillSell throws, the game's list is not built, so a failure leaves the Sell
            // list empty or partly built.
            return false;
        }

        /// <summary>Writes each good's price on its row of the Buy list, with the row's own font.</summary>
        static void FillBuyPrices(StoreGui __instance)
        {
            try
            {
                if (__instance == null)
                {
                    BrareViaPlugin.Log.LogInfo("ThorStoreTabs prices: __instance null");
                    return;
                }
                // The Sell list writes its own prices in FillSell.
                if (SellMode)
                {
                    BrareViaPlugin.Log.LogInfo("ThorStoreTabs prices: SellMode=true, skipping");
                    return;
                }
                // The player-market list is built by PlayerMarketUI and is left alone here.
                if (PlayersMode) return;
                Trader trader = Fast.Field<Trader>(__instance, "m_trader");
                // Records whether this is Thor's window, so only his rows get the currency-aware
                // coin icon; other traders still get their prices back.
                bool thor = ThorMarket.IsMarket(trader);
                if (trader == null) return;
                List<GameObject> rows = Fast.Field<List<GameObject>>(__instance, "m_itemList");
                if (rows == null || rows.Count == 0)
                {
                    BrareViaPlugin.Log.LogInfo("ThorStoreTabs prices: rows null or empty (count=" + (rows != null ? rows.Count : -1) + ")");
                    return;
                }
                // Looked up once and reused.
                if (_getAvailableItems == null) _getAvailableItems = AccessTools.Method(typeof(Trader), "GetAvailableItems");
                List<Trader.TradeItem> goods = _getAvailableItems != null ? _getAvailableItems.Invoke(trader, null) as List<Trader.TradeItem> : null;
                if (goods == null) return;
                // Rows and goods are paired by index, in GetAvailableItems order. When the counts
                // differ, the extra rows or goods are left untouched.
                int count = Math.Min(rows.Count, goods.Count);
                BrareViaPlugin.Log.LogInfo(string.Format("ThorStoreTabs: FillBuyPrices goods={0} rows={1} applying={2}", goods.Count, rows.Count, count));

                // The first row's hierarchy, with active flags and text values, is logged once per
                // opening.
                if (!_rowDumped && rows[0] != null)
                {
                    _rowDumped = true;
                    StringBuilder sb = new StringBuilder("ThorStoreTabs row[0] structure: ");
                    void Dump(Transform w, int depth)
                    {
                        sb.Append('\n').Append(' ', depth * 2).Append(w.name).Append(w.gameObject.activeSelf ? "" : " [INACTIVE]");
                        foreach (Component c in w.GetComponents<Component>())
                        {
                            if (c == null) continue;
                            PropertyInfo tp = c.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                            if (tp != null && tp.PropertyType == typeof(string))
                                sb.Append(" text='" + tp.GetValue(c, null) + "'");
                        }
                        foreach (Transform child in w) Dump(child, depth + 1);
                    }
                    Dump(rows[0].transform, 0);
                    BrareViaPlugin.Log.LogInfo(sb.ToString());
                }

                // The font is taken from the first component on row 0's "name" child that has a
                // non-null font property. It is later given to price components whose own font is
                // null.
                object font = null;
                Transform nameT = rows[0] != null ? Find(rows[0].transform, "name") : null;
                if (nameT != null)
                {
                    foreach (Component c in nameT.GetComponents<Component>())
                    {
                        if (c == null) continue;
                        PropertyInfo fp = c.GetType().GetProperty("font", BindingFlags.Public | BindingFlags.Instance);
                        if (fp == null) continue;
                        object v = fp.GetValue(c, null);
                        if (v != null) { font = v; break; }
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    GameObject row = rows[i];
                    Trader.TradeItem good = goods[i];
                    if (row == null || good == null) continue;
                    Transform price = Find(row.transform, "price");
                    if (price == null) continue;
                    // The price object, its parent and every component with a writable enabled
                    // flag are switched back on, undoing anything that hid the price.
                    if (!price.gameObject.activeSelf) price.gameObject.SetActive(true);
                    Transform parent = price.parent;
                    if (parent != null && !parent.gameObject.activeSelf) parent.gameObject.SetActive(true);
                    foreach (Component c in price.GetComponents<Component>())
                    {
                        if (c == null) continue;
                        Type type = c.GetType();
                        PropertyInfo en = type.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);
                        if (en != null && en.PropertyType == typeof(bool) && en.CanWrite)
                        {
                            try { en.SetValue(c, true, null); } catch { }
                        }
                        if (font != null)
                        {
                            PropertyInfo fp = type.GetProperty("font", BindingFlags.Public | BindingFlags.Instance);
                            if (fp != null && fp.CanWrite)
                            {
                                // Only a missing font is filled in; an existing font is kept.
                                try { if (fp.GetValue(c, null) == null) fp.SetValue(c, font, null); } catch { }
                            }
                        }
                    }
                    // The goods' own price, written as plain text.
                    SetText(price, good.m_price.ToString(), null);
                    if (thor) ThorCurrency.SetRowIcon(row.transform, false);
                    // Only the first three rows are logged.
                    if (i < 3)
                        BrareViaPlugin.Log.LogInfo(string.Format("ThorStoreTabs: row[{0}] item={1} price={2}", i, good.m_prefab?.name, good.m_price));
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorStoreTabs: buy prices: " + e.Message);
            }
        }

        /// <summary>Builds the Sell list out of the game's own row template.</summary>
        static void FillSell(StoreGui gui)
        {
            Trader trader = Fast.Field<Trader>(gui, "m_trader");
            RectTransform listRoot = Fast.Field<RectTransform>(gui, "m_listRoot");
            GameObject element = Fast.Field<GameObject>(gui, "m_listElement");
            List<GameObject> rows = Fast.Field<List<GameObject>>(gui, "m_itemList");
            float spacing = Fast.Field<float>(gui, "m_itemSpacing");
            float baseSize = Fast.Field<float>(gui, "m_itemlistBaseSize");
            // Without the list root, template or row list there is nothing to build on, and the
            // old rows are kept.
            if (listRoot == null || element == null || rows == null) return;
            // Falls back to 64 units of row spacing when the field reads zero or less.
            if (spacing <= 0f) spacing = 64f;

            // The game's rows and the previous Sell rows are destroyed. Unity destroys them at the
            // end of the frame.
            foreach (GameObject old in rows)
            {
                if (old != null) UnityEngine.Object.Destroy(old);
            }
            rows.Clear();
            _shown.Clear();
            // Sellable also rebuilds _groupOf, which the label and the pick lookups below rely on.
            _shown.AddRange(Sellable());
            if (_shown.Count > MaxSellRows) _shown.RemoveRange(MaxSellRows, _shown.Count - MaxSellRows);
            // Grouped rows are new clones on every refill, so the pick is found again through its
            // key instead of by object identity.
            if (_selKey != null && !_selKey.StartsWith("#", StringComparison.Ordinal))
                _sel = _shown.FirstOrDefault(x => _groupOf.TryGetValue(x, out SellGroup g) && g.Key == _selKey);
            // A pick held without a lasting key (single piles are their own real object) is
            // dropped once its object is no longer among the rows.
            if (_sel != null && !_shown.Contains(_sel)) _sel = null;

            // The content height is the larger of the base size and rows times spacing; for
            // example, 10 rows at 64 give 640.
            listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, _shown.Count * spacing));
            for (int i = 0; i < _shown.Count; i++)
            {
                ItemDrop.ItemData item = _shown[i];
                GameObject row = UnityEngine.Object.Instantiate(element, listRoot);
                row.SetActive(true);
                RectTransform rt = row.transform as RectTransform;
                // Each row sits one spacing lower than the last, counting down from 0.
                if (rt != null) rt.anchoredPosition = new Vector2(0f, i * -spacing);

                // Quote returns the coin value and, in takes, how many Thor accepts today. A row
                // counts as priced only when both are positive.
                int coins = ThorMarket.Quote(trader, item, item.m_stack, out int takes, out bool _);
                bool priced = coins > 0 && takes > 0;

                Image icon = Find(row.transform, "icon")?.GetComponent<Image>();
                if (icon != null)
                {
                    try { icon.sprite = item.GetIcon(); } catch { }
                    icon.color = Color.white;
                }

                // Example label: "Wood x80  (bag + vault)". The quality suffix appears only above
                // quality 1, and the count only for stacks above 1.
                string label = Vault.Localize(item.m_shared.m_name)
                    + (item.m_quality > 1 ? " Q" + item.m_quality : "")
                    + (item.m_stack > 1 ? " x" + item.m_stack : "")
                    + (_groupOf.TryGetValue(item, out SellGroup group) && group.Chest.Count > 0
                        ? (group.Bag.Count > 0 ? "  (bag + vault)" : "  (vault)") : "");
                SetText(Find(row.transform, "name"), label, priced ? Color.white : Color.grey);

                Transform price = Find(row.transform, "price");
                // With an active currency the value is split into whole units of the picked
                // currency and leftover coins. If not even one unit fits, the coins alone are
                // shown with the coin icon.
                if (priced && ThorCurrency.Active)
                {
                    ThorCurrency.Split(coins, out int picked, out int rest);
                    if (picked > 0)
                    {
                        SetText(price, picked.ToString(), null);
                        // Leftover coins get a price clone and an icon of their own beside the
                        // main price.
                        if (rest > 0) CoinsBeside(row.transform, price, rest);
                        ThorCurrency.SetRowIcon(row.transform, true);
                    }
                    else
                    {
                        SetText(price, rest.ToString(), null);
                        ThorCurrency.SetRowIcon(row.transform, false);
                    }
                }
                else
                {
                    // An unpriced row shows a grey dash.
                    SetText(price, priced ? coins.ToString() : "-", priced ? (Color?)null : Color.grey);
                    ThorCurrency.SetRowIcon(row.transform, false);
                }
                ThorCurrency.SetRowAlt(row.transform, priced ? ThorCurrency.SellAltText(coins) : "");

                UITooltip tip = row.GetComponent<UITooltip>();
                if (tip != null)
                {
                    tip.m_topic = item.m_shared.m_name;
                    // Notes a partial purchase, for example "He takes 20 of 80 today."
                    string extra = priced && takes < item.m_stack ? string.Format("\nHe takes {0} of {1} today.", takes, item.m_stack) : "";
                    if (priced && ThorCurrency.Active)
                    {
                        ThorCurrency.Split(coins, out int tipPicked, out int tipRest);
                        extra += tipPicked > 0
                            ? string.Format("\nWorth {0} coins: you get {1} {2}", coins, tipPicked, ThorCurrency.PickedName) + (tipRest > 0 ? string.Format(" and {0} coins.", tipRest) : ".")
                            : string.Format("\nWorth {0} coins: under one {1} (it takes {2:0.#} coins), so he pays coins.", coins, ThorCurrency.PickedName, ThorCurrency.WorthOfPicked());
                    }
                    if (priced)
                    {
                        string all = ThorCurrency.AllSellPriceText(coins);
                        if (!string.IsNullOrEmpty(all)) extra = extra + "\n\n" + all;
                    }
                    // If the item's own tooltip throws, only the extra lines are shown.
                    try { tip.m_text = item.GetTooltip(-1) + extra; }
                    catch { tip.m_text = extra; }
                }

                Button button = row.GetComponent<Button>();
                if (button != null)
                {
                    // Copied so that each listener gets its own row index instead of the loop
                    // variable shared by all iterations.
                    int idx = i;
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() => Pick(idx));
                }

                Transform selected = Find(row.transform, "selected");
                // The selection mark follows the pick restored above.
                if (selected != null) selected.gameObject.SetActive(item == _sel);
                rows.Add(row);
            }
            // The purse line is refreshed along with the list.
            UpdateCoins(gui);
        }

        /// <summary>Picks a row of the Sell list and marks it.</summary>
        static void Pick(int index)
        {
            StoreGui gui = StoreGui.instance;
            List<GameObject> rows = gui != null ? Fast.Field<List<GameObject>>(gui, "m_itemList") : null;
            // Without the window's row list the pick is left as it was.
            if (rows == null) return;
            // An index outside the list clears the pick; with -1 no row is marked.
            _sel = index >= 0 && index < _shown.Count ? _shown[index] : null;
            // The key is saved so the pick survives the next refill.
            _selKey = _sel != null && _groupOf.TryGetValue(_sel, out SellGroup g) ? g.Key : null;
            for (int i = 0; i < rows.Count; i++)
            {
                Transform mark = rows[i] != null ? Find(rows[i].transform, "selected") : null;
                if (mark != null) mark.gameObject.SetActive(i == index);
            }
        }

        /// <summary>A second click on the same row within 0.4 s presses the trade button.</summary>
        static void SelectPostfix(StoreGui __instance, object[] __args)
        {
            try
            {
                if (_dbl == null)
                    _dbl = BrareViaPlugin.Instance.Config.Bind("ThorMarket", "DoubleClick", true,
                        "(4.4.39) Double-click a row in the trade window to buy or sell it, as if you had pressed the button.");
                // Only a left mouse release counts, so selections made another way never trigger a
                // trade.
                if (!_dbl.Value || !Input.GetMouseButtonUp(0)) return;
                int row = __args != null && __args.Length > 0 && __args[0] is int r ? r : -1;
                if (row < 0)
                {
                    _lastRow = -1;
                    return;
                }
                float now = Time.unscaledTime;
                // Example: row 3 clicked at 10.0 s and again at 10.3 s is a double-click. _lastRow
                // then goes to -1, so a third click at 10.5 s starts a new pair.
                bool twice = row == _lastRow && now - _lastClickAt < 0.4f;
                _lastRow = twice ? -1 : row;
                _lastClickAt = now;
                // The button is pressed only when it is enabled, so a double-click can do nothing
                // the button itself could not.
                if (!twice || __instance == null || __instance.m_buyButton == null || !__instance.m_buyButton.interactable) return;
                __instance.m_buyButton.onClick.Invoke();
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("Trade double-click: " + e.Message);
            }
        }

        /// <summary>On the player market and the Sell tab, a row click is ours, not the game's.</summary>
        static bool SelectPrefix(object[] __args)
        {
            if (PlayersMode)
            {
                // Returning false keeps the game from selecting its own row in either mode.
                try { PlayerMarketUI.Pick(__args != null && __args.Length > 0 && __args[0] is int r ? r : -1); }
                catch { }
                return false;
            }
            if (!SellMode) return true;
            try { Pick(__args != null && __args.Length > 0 && __args[0] is int r ? r : -1); }
            catch { }
            return false;
        }

        /// <summary>
        /// Sells the picked row: from the bag first, and what is still missing is taken out of the
        /// vault's smallest piles and sold once it has arrived.
        /// </summary>
        internal static void SellSelected()
        {
            try
            {
                StoreGui gui = StoreGui.instance;
                Player p = Player.m_localPlayer;
                Trader t = gui != null ? Fast.Field<Trader>(gui, "m_trader") : null;
                if (p == null || t == null) return;
                // Without a pick that is still in the current grouping, nothing is sold.
                if (_sel == null || !_groupOf.TryGetValue(_sel, out SellGroup g))
                {
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("trade.pick_item", "Pick something to sell."));
                    return;
                }
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Example: a group of 80 in Half mode gives 40. The clamp keeps a zero total at 1
                // and never goes above the group total.
                int amount = Mathf.Clamp(AmountFor(g.Total, shift), 1, g.Total);
                // The quote is for the requested amount; takes then limits how many are actually
                // sold.
                if (ThorMarket.Quote(t, _sel, amount, out int takes, out bool _) <= 0 || takes <= 0)
                {
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("trade.no_value", "He won't pay anything for that."));
                    return;
                }
                amount = Mathf.Min(amount, takes);
                // The row position is remembered so the same slot can be picked again after the
                // list refills.
                int at = _shown.IndexOf(_sel);
                int left = amount;
                // Bag piles are sold first. Each pile is checked against the inventory because the
                // group was built at the last refill, and the pile may have moved since.
                foreach (ItemDrop.ItemData it in g.Bag.ToList())
                {
                    if (left <= 0) break;
                    if (!p.GetInventory().ContainsItem(it)) continue;
                    int n = Mathf.Min(left, it.m_stack);
                    ThorMarket.Sell(t, it, n);
                    left -= n;
                }
                // The vault is asked only for what the bag could not cover.
                if (left > 0 && g.Chest.Count > 0)
                {
                    // While an earlier vault request is still out no new one is sent; any bag part
                    // is already sold, and the message says which case applies.
                    if (VaultWaiting)
                    {
                        p.Message(MessageHud.MessageType.Center, left == amount
                            ? "The vault is still answering. Try again in a moment."
                            : "Sold what was in your bag. The vault is still answering for the rest.");
                        _sel = null;
                        _selKey = null;
                        ThorMarket.Refill();
                        return;
                    }
                    string name = _sel.m_shared.m_name;
                    int quality = _sel.m_quality;
                    List<(Vault.Entry, int)> take = new List<(Vault.Entry, int)>();
                    int need = left;
                    // Smallest piles first. Example: needing 25 from piles of 5, 10 and 40 takes
                    // 5, 10 and then 10.
                    foreach (Vault.Entry entry in g.Chest.OrderBy(x => x.Item.m_stack))
                    {
                        if (need <= 0) break;
                        int n = Mathf.Min(need, entry.Item.m_stack);
                        take.Add((entry, n));
                        need -= n;
                    }
                    // The bag contents and count are captured before the take, so AfterVaultTake
                    // can measure what actually arrived.
                    HashSet<ItemDrop.ItemData> preBag = new HashSet<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
                    int before = CountInBag(p, name, quality);
                    int ask = take.Sum(x => x.Item2);
                    _vaultBusy = true;
                    _vaultBusyAt = Time.unscaledTime;
                    // The callback runs once the vault answers. A false return means the request
                    // was not made, so the busy flag is cleared at once.
                    if (!Vault.TakeMany(take, () =>
                    {
                        _vaultBusy = false;
                        AfterVaultTake(t, name, quality, before, ask, preBag);
                    }))
                    {
                        _vaultBusy = false;
                        p.Message(MessageHud.MessageType.Center, EternalLocalization.T("trade.chest_failed", "The chest would not give it up."));
                    }
                }
                // The pick is cleared and the list refilled. A neighbouring row is picked again
                // only when no vault take is pending, with the index clamped to the last row.
                _sel = null;
                _selKey = null;
                ThorMarket.Refill();
                if (_shown.Count > 0 && !_vaultBusy) Pick(Mathf.Clamp(at, 0, _shown.Count - 1));
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorStoreTabs: selling: " + e.Message);
            }
        }

        /// <summary>
        /// Counts every pile of that name and quality, equipped ones included; the before and after
        /// counts in AfterVaultTake use the same rule.
        /// </summary>
        static int CountInBag(Player p, string sharedName, int quality)
        {
            int total = 0;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
            {
                if (i != null && i.m_shared.m_name == sharedName && i.m_quality == quality) total += i.m_stack;
            }
            return total;
        }

        /// <summary>Sells what came out of the vault, the newly arrived piles first, never more than was asked for.</summary>
        static void AfterVaultTake(Trader t, string name, int quality, int before, int wanted, HashSet<ItemDrop.ItemData> preBag = null)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || t == null) return;
                // Example: 30 before the take, 25 asked for and 55 now gives 25. Anything extra is
                // capped at the amount asked for.
                int arrived = Mathf.Min(wanted, CountInBag(p, name, quality) - before);
                if (arrived <= 0)
                {
                    // Nothing is sold, and the list is refilled to show the vault's current state.
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("trade.nothing_sold", "Nothing came out of the chest, so nothing was sold."));
                    ThorMarket.Refill();
                    return;
                }
                HashSet<ItemDrop.ItemData> equipped = new HashSet<ItemDrop.ItemData>(p.GetInventory().GetEquippedItems());
                // Equipped piles and piles in equipment cells are skipped. Piles that were not in
                // the bag before the take sort first; without preBag, all piles rank equally.
                List<ItemDrop.ItemData> piles = p.GetInventory().GetAllItems()
                    .Where(i => i != null && i.m_shared.m_name == name && i.m_quality == quality && !i.m_equipped && !equipped.Contains(i) && !IsPovEquipped(i))
                    .OrderBy(i => preBag != null && preBag.Contains(i) ? 1 : 0)
                    .ToList();
                // Older piles may also be sold, but together never more than the arrived count.
                foreach (ItemDrop.ItemData it in piles)
                {
                    if (arrived <= 0) break;
                    int n = Mathf.Min(arrived, it.m_stack);
                    ThorMarket.Sell(t, it, n);
                    arrived -= n;
                }
                ThorMarket.Refill();
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorStoreTabs: selling from the vault: " + e.Message);
            }
        }

        /// <summary>Shows the player's coins in the window's purse line.</summary>
        internal static void UpdateCoins(StoreGui gui)
        {
            try
            {
                // GetPlayerCoins is looked up once. The coin text and its parent are reactivated
                // in case they were hidden.
                if (_coins == null) _coins = AccessTools.Method(typeof(StoreGui), "GetPlayerCoins");
                Component coinText = Fast.Field<Component>(gui, "m_coinText");
                if (coinText != null && !coinText.gameObject.activeSelf) coinText.gameObject.SetActive(true);
                if (_coins != null && coinText != null)
                {
                    int coins = (int)_coins.Invoke(gui, null);
                    SetText(coinText.transform, coins.ToString(), null);
                    Transform parent = coinText.transform.parent;
                    if (parent != null && !parent.gameObject.activeSelf) parent.gameObject.SetActive(true);
                }
            }
            catch { }
        }

        /// <summary>The leftover coins beside the price, with a copy of the row's coin icon.</summary>
        static void CoinsBeside(Transform row, Transform priceT, int coins)
        {
            RectTransform rt = priceT as RectTransform;
            if (row == null || priceT == null || rt == null) return;
            // The coin icon is copied from the row, so it matches the row's style.
            Image coinIcon = ThorCurrency.RowCoinIcon(row);
            Sprite sprite = coinIcon != null ? coinIcon.sprite : null;
            float width = PreferredWidth(priceT);
            Transform parent = rt.parent;
            // The anchor is the left edge of the price text plus its width plus 8, vertically
            // centred, converted to world space.
            Vector3 at = rt.TransformPoint(new Vector3(rt.rect.xMin + width + 8f, rt.rect.center.y, 0f));
            float shift = 0f;
            if (coinIcon != null)
            {
                GameObject icon = UnityEngine.Object.Instantiate(coinIcon.gameObject, parent);
                icon.name = "eternal_coin_icon";
                RectTransform iconRt = (RectTransform)icon.transform;
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.position = at;
                icon.GetComponent<Image>().sprite = sprite;
                // The coin text is moved past the icon by its width plus 2.
                shift = iconRt.rect.width + 2f;
            }
            GameObject price = UnityEngine.Object.Instantiate(priceT.gameObject, parent);
            price.name = "eternal_coin_price";
            RectTransform priceRt = (RectTransform)price.transform;
            priceRt.pivot = new Vector2(0f, 0.5f);
            // The price clone is placed at the anchor, shifted right past the icon.
            priceRt.position = rt.TransformPoint(rt.InverseTransformPoint(at) + new Vector3(shift, 0f, 0f));
            SetText(price.transform, coins.ToString(), null);
        }

        /// <summary>
        /// Returns the first readable float preferredWidth among the components, or 30 when none
        /// can be read.
        /// </summary>
        static float PreferredWidth(Transform t)
        {
            foreach (Component c in t.GetComponents<Component>())
            {
                PropertyInfo p = c?.GetType().GetProperty("preferredWidth", BindingFlags.Public | BindingFlags.Instance);
                if (p == null || p.PropertyType != typeof(float)) continue;
                try { return (float)p.GetValue(c, null); }
                catch { continue; }
            }
            return 30f;
        }

        // ===== text by reflection (Text or TextMeshPro alike) =====

        static readonly Dictionary<Type, (PropertyInfo Text, PropertyInfo Tint)> _textProps = new Dictionary<Type, (PropertyInfo Text, PropertyInfo Tint)>();

        /// <summary>
        /// Searches depth-first, the transform itself included, and returns the first object with
        /// that exact name.
        /// </summary>
        internal static Transform Find(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                Transform hit = Find(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// The text and colour properties are cached per component type. The first component with a
        /// writable string text receives the text. The colour is applied only when given and when
        /// the type has a writable Color property.
        /// </summary>
        internal static void SetText(Transform t, string text, Color? color = null)
        {
            if (t == null) return;
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                Type type = c.GetType();
                if (!_textProps.TryGetValue(type, out (PropertyInfo Text, PropertyInfo Tint) props))
                {
                    PropertyInfo tp = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                    PropertyInfo cp = type.GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                    props = (tp != null && tp.PropertyType == typeof(string) && tp.CanWrite ? tp : null,
                             cp != null && cp.PropertyType == typeof(Color) && cp.CanWrite ? cp : null);
                    _textProps[type] = props;
                }
                if (props.Text == null) continue;
                props.Text.SetValue(c, text, null);
                if (color.HasValue && props.Tint != null) props.Tint.SetValue(c, color.Value, null);
                return;
            }
        }

        /// <summary>
        /// Returns the text of the first component that has a string text property, or null when
        /// there is none.
        /// </summary>
        internal static string GetText(Transform t)
        {
            if (t == null) return null;
            foreach (Component c in t.GetComponents<Component>())
            {
                PropertyInfo p = c?.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.PropertyType == typeof(string)) return p.GetValue(c, null) as string;
            }
            return null;
        }

        /// <summary>One row of the Sell list: the piles it stands for, in the bag and in the vault.</summary>
        sealed class SellGroup
        {
            /// <summary>
            /// The bag-and-quality key, or "#n" for a pile that cannot be grouped.
            /// </summary>
            public string Key;
            /// <summary>
            /// The row object: the single pile itself, or a clone holding the total.
            /// </summary>
            public ItemDrop.ItemData Rep;
            /// <summary>
            /// Stack total over every bag pile and vault entry in the group.
            /// </summary>
            public int Total;
            /// <summary>
            /// The bag piles behind the row, sold first by SellSelected.
            /// </summary>
            public readonly List<ItemDrop.ItemData> Bag = new List<ItemDrop.ItemData>();
            /// <summary>
            /// The vault entries behind the row, taken smallest first once the bag runs short.
            /// </summary>
            public readonly List<Vault.Entry> Chest = new List<Vault.Entry>();
        }
    }
}
