/*
 * Builds a shop for Thor on top of the game's own trader window, with prices derived from the game
 * data. GameOrigins and Raw work out where each raw material is gathered and how many minutes one
 * piece takes. Build prices every item from that, through recipes and station conversions, and
 * Goods caches the result until the world or a setting changes. Harmony patches on the trader's
 * item list and the Buy button add his goods, take away what is sold out or not yet reachable, and
 * count purchases. Daily stock, per-kind sale tallies and a coin purse are kept on a networked
 * trader's ZDO or else in the local player's custom data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;
using Object = UnityEngine.Object;

namespace BrareVia
{
    /// <summary>
    /// Thor's shop, made out of the game's own.
    /// His Trade button opens the game's trader window on a trader made for him, paid in coins
    /// (a coin purse where one is installed, else coin items).
    /// He prices things himself rather than from a file: the biome a thing comes from (what grows
    /// there, what you chop or mine out of it, what drops there, what it is crafted, cooked, smelted
    /// or fermented from) and how long it takes to gather. A biome is worth
    /// TierCoins x (n+1)^TierPower coins, Meadows being number 0. He only offers goods up to the
    /// biome the player has reached.
    /// What he pays shades down with each piece of a kind sold the same day, and a daily purse can
    /// cap it. His stock of each good comes back overnight.
    /// </summary>
    internal static class ThorMarket
    {
        internal const string Section = "ThorMarket";
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> OwnPrices;
        internal static ConfigEntry<string> NotForSale;
        internal static ConfigEntry<float> TierCoins, TierPower, MaxMinutes;
        internal static ConfigEntry<float> CraftFee, CookFee, BrewFee;
        internal static ConfigEntry<float> LotCoins;
        internal static ConfigEntry<float> MaterialShare, GoodsShare, GlutStep, GlutFloor;
        internal static ConfigEntry<int> DailyPurse;

        /// <summary>
        /// One priced item. Build fills it once per rebuild of Goods, and the list patches and the
        /// sell path only read it.
        /// </summary>
        internal sealed class Good
        {
            /// <summary>
            /// The item's prefab component; AvailablePrefix puts it on the trade entry and Showable
            /// tests it.
            /// </summary>
            public ItemDrop Drop;
            public string Name;
            public int Tier;
            public float Each;       // worth of one, gathered time included
            /// <summary>
            /// Pieces per lot: a lot from the 1/5/10/20/50/100 ladder, an own-price amount capped
            /// at the stack size, or 20 for stackable food.
            /// </summary>
            public int Amount;
            public int Price;        // per lot, what he asks
            public int Stock;        // lots on offer until he runs dry
            /// <summary>
            /// True only for items whose stack size is 1 and which are not materials, consumables
            /// or trophies; such goods always get a stock of one.
            /// </summary>
            public bool Gear;        // sold one at a time
            public bool NoSale;      // on the not-for-sale list
            /// <summary>
            /// Gathering minutes per piece as Cost worked them out, or -1 when unknown.
            /// </summary>
            public float Minutes = -1f;
        }

        /// <summary>
        /// Reflection lookups keyed by type and field name. A field that was not found is cached as
        /// null, so a missing field is never searched for twice.
        /// </summary>
        static readonly Dictionary<(Type, string), FieldInfo> _fields = new Dictionary<(Type, string), FieldInfo>();

        /// <summary>
        /// Walks from the type up through its base types, because DeclaredOnly only sees fields
        /// declared on each level, and stops at the first match.
        /// </summary>
        static FieldInfo FieldOf(Type t, string name)
        {
            if (_fields.TryGetValue((t, name), out var f)) return f;
            for (var x = t; x != null && f == null; x = x.BaseType)
                f = x.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            _fields[(t, name)] = f;
            return f;
        }

        /// <summary>True when an item can be shown in his window: it has a name and an icon
        /// and its tooltip builds. Learned once per prefab; an item that fails is left off
        /// his list.</summary>
        static readonly Dictionary<string, bool> _showable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>While searching for a good that breaks the list: list at most this many
        /// of his goods (-1 = no limit).</summary>
        static int _probeLimit = -1;
        /// <summary>Goods the current search kept on the list, in order.</summary>
        static readonly List<string> _addedNames = new List<string>();
        /// <summary>
        /// Counts the items left off his list, both those Showable rejected and those FindCulprits
        /// banned.
        /// </summary>
        static int _leftOff;
        /// <summary>
        /// _fillWarned keeps the first list failure from being logged more than once; _probing is
        /// true while FindCulprits re-runs the list itself.
        /// </summary>
        static bool _fillWarned, _probing;
        /// <summary>
        /// Goods banned by FindCulprits over the whole session; once it reaches 6, no more are
        /// banned.
        /// </summary>
        static int _bans;
        /// <summary>
        /// The exception that FillFinalizer caught during a probe run, which TryFill reads back.
        /// </summary>
        static Exception _probeError;
        /// <summary>
        /// StoreGui.FillList, found once and reused by FindCulprits and Refill.
        /// </summary>
        static MethodInfo _fill;

        /// <summary>
        /// Caches its answer by prefab name. The tooltip is built only when a local player exists;
        /// without one it returns true and caches nothing, so the full check runs again once a
        /// player is there.
        /// </summary>
        internal static bool Showable(ItemDrop d)
        {
            if (d == null || d.gameObject == null) return false;
            string key = d.gameObject.name;
            if (_showable.TryGetValue(key, out bool known)) return known;
            try
            {
                var data = d.m_itemData;
                var sh = data?.m_shared;
                // Needs a non-empty name and a first icon that is not null; any of these missing
                // fails at once, before the icon or tooltip is built.
                known = sh != null && !string.IsNullOrEmpty(sh.m_name) && sh.m_icons?.Length > 0 && sh.m_icons[0] != null;
                if (known) known = data.GetIcon() != null;
                if (known)
                {
                    // The tooltip code may need the drop prefab, so a missing one is pointed at
                    // this prefab's own object.
                    if (data.m_dropPrefab == null) data.m_dropPrefab = d.gameObject;
                    Localization.instance?.Localize(sh.m_name);
                    // Builds the tooltip only to see whether it throws; the text itself is thrown
                    // away, and any exception lands in the catch and marks the item unshowable.
                    if (Player.m_localPlayer != null) data.GetTooltip();
                    else return true; // no player to build a tooltip for yet
                }
            }
            catch { known = false; }
            // A failure is logged once per prefab, because the result is cached just below.
            if (!known)
            {
                _leftOff++;
                BrareViaPlugin.Log.LogInfo("ThorMarket: " + key + " can't be shown in his window; left off his list.");
            }
            // Both outcomes are cached, so each prefab is checked once per session unless
            // FindCulprits later overwrites the entry with false.
            _showable[key] = known;
            return known;
        }

        /// <summary>When the game's list fails on his window, look for the good that
        /// breaks it and leave that one off.</summary>
        static System.Exception FillFinalizer(StoreGui __instance, Exception __exception)
        {
            // As a Harmony finalizer, returning null swallows the exception and returning
            // __exception rethrows it. During a probe the error is only recorded, so the
            // reflective Invoke in TryFill returns normally and TryFill learns of the failure
            // through _probeError.
            if (_probing)
            {
                if (__exception != null) _probeError = __exception;
                return null; // a search, not the player's own call
            }
            // A failure on any other trader's window is passed on untouched; only his window is
            // searched.
            if (__exception == null) return null;
            try
            {
                if (!IsMarket(Fast.Field<Trader>(__instance, "m_trader"))) return __exception;
                if (!_fillWarned)
                {
                    _fillWarned = true;
                    BrareViaPlugin.Log.LogWarning("ThorMarket: his window failed to list, looking for the cause:\n" + __exception);
                }
                // Success or failure of the search, the player's own call is swallowed here, so
                // his window opens without throwing.
                FindCulprits(__instance);
                return null;
            }
            catch (Exception searchFault)
            {
                BrareViaPlugin.Log.LogWarning("ThorMarket: searching the cause failed: " + searchFault.Message);
                return __exception;
            }
        }

        /// <summary>
        /// Runs FillList once and reports whether it went through. A failure shows up either
        /// through the finalizer setting _probeError or, when it escapes, as the
        /// TargetInvocationException whose inner exception is kept.
        /// </summary>
        static bool TryFill(MethodInfo fill, StoreGui gui)
        {
            _probeError = null;
            // Cleared before each run, because AvailablePostfix writes, in order, the names of the
            // goods it kept during the run.
            _addedNames.Clear();
            try { fill.Invoke(gui, null); }
            catch (Exception e) { _probeError = e.InnerException ?? e; }
            return _probeError == null;
        }

        /// <summary>
        /// Bisects his goods to find which one makes FillList fail. Each round first runs the full
        /// list; if that works, the search ends. Otherwise it notes the kept goods in order, checks
        /// that the window works with none of them, then narrows down the shortest prefix that
        /// fails.
        /// </summary>
        static void FindCulprits(StoreGui gui)
        {
            var fill = _fill ?? (_fill = AccessTools.Method(typeof(StoreGui), "FillList"));
            if (fill == null || gui == null) return;
            _probing = true;
            try
            {
                // Up to 12 rounds, each banning at most one good, so several bad goods can be
                // found in one search, subject to the overall limit of 6 bans.
                for (int round = 0; round < 12; round++)
                {
                    _probeLimit = -1;
                    if (TryFill(fill, gui)) return;
                    var added = new List<string>(_addedNames);
                    var sameError = _probeError;
                    // Limit 0 keeps none of his goods; if the list still fails, the cause is not
                    // among them and nothing is banned.
                    _probeLimit = 0;
                    if (!TryFill(fill, gui))
                    {
                        BrareViaPlugin.Log.LogWarning("ThorMarket: the window fails even without his goods, so something else breaks it:\n" + _probeError);
                        return;
                    }
                    // Invariant: the first `fine` goods list without error and the first `bad`
                    // goods fail. For example, with 10 goods and the 7th at fault, half 5 works
                    // (fine=5), half 7 fails (bad=7), half 6 works (fine=6), the loop stops, and
                    // added[6] is the culprit.
                    int fine = 0, bad = added.Count;
                    while (bad - fine > 1)
                    {
                        int half = (fine + bad) / 2;
                        _probeLimit = half;
                        if (TryFill(fill, gui)) fine = half; else bad = half;
                    }
                    // A bound outside the recorded list means the failure could not be pinned on
                    // one good, so the search ends.
                    if (bad < 1 || bad > added.Count) return;
                    string culprit = added[bad - 1];
                    if (_bans >= 6)
                    {
                        BrareViaPlugin.Log.LogWarning("ThorMarket: " + _bans + " goods were already left off and the list still fails (" + culprit + " next, " +
                            (bad == 1 ? "his first good alone fails" : "it fails with " + bad + " of his goods") + "); not leaving off more.");
                        return;
                    }
                    _bans++;
                    // Marking it unshowable is what keeps it off: AvailablePrefix and
                    // AvailablePostfix both drop goods that Showable reports false for.
                    _showable[culprit] = false;
                    _leftOff++;
                    BrareViaPlugin.Log.LogWarning("ThorMarket: " + culprit + " breaks the game's trader list (" +
                        (bad == 1 ? "his first good alone fails" : "fails with " + bad + " of " + added.Count + " goods") + "); left off his list. " +
                        sameError.GetType().Name + ": " + sameError.Message);
                }
            }
            finally { _probeLimit = -1; try { TryFill(fill, gui); } catch { } _probing = false; }
        }

        /// <summary>
        /// Binds every setting of the section and patches three methods: Trader.GetAvailableItems
        /// (a prefix adds his goods, a low-priority postfix filters them), StoreGui.BuySelectedItem
        /// (a prefix and a finalizer count a purchase) and StoreGui.FillList (a finalizer finds
        /// goods that break it).
        /// </summary>
        public static void Apply(Harmony h)
        {
            var f = BrareViaPlugin.Instance.Config;
            Enabled = f.Bind(Section, "Enabled", true, EternalLocalization.ConfigText("Thor's market: his Trade button opens the game's trader window to buy from him and sell to him."));
            TierCoins = f.Bind(Section, "TierCoins", 2f, EternalLocalization.ConfigText("What the Meadows are worth; a biome is worth TierCoins x (its number + 1)^TierPower."));
            TierPower = f.Bind(Section, "TierPower", 2f, EternalLocalization.ConfigText("How steeply later biomes get dearer (2: 2, 8, 18, 32, 50, 72, 98, 128 coins)."));
            MaxMinutes = f.Bind(Section, "MaxMinutes", 30f, EternalLocalization.ConfigText("Gathering longer than this is priced as this many minutes."));
            CraftFee = f.Bind(Section, "CraftFee", 0.5f, EternalLocalization.ConfigText("Workbench / forge work: this x the biome's worth per craft, added to what goes in."));
            CookFee = f.Bind(Section, "CookFee", 0.15f, EternalLocalization.ConfigText("Cooking and smelting: this x the biome's worth per piece."));
            BrewFee = f.Bind(Section, "BrewFee", 1f, EternalLocalization.ConfigText("Fermenting: this x the biome's worth per batch."));
            LotCoins = f.Bind(Section, "LotCoins", 20f, EternalLocalization.ConfigText("Goods come in lots of 1, 5, 10, 20, 50 or 100: the smallest worth at least this many coins."));
            OwnPrices = f.Bind(Section, "OwnPrices", "", EternalLocalization.ConfigText("Your own prices: Item:amount:price, commas (e.g. Wood:50:40, Bronze:5:250)."));
            NotForSale = f.Bind(Section, "NotForSale", "BellFragment,AncientSeed,WitheredBone,DragonEgg,GoblinTotem,DvergrKeyFragment,CryptKey,Wishbone,YmirRemains,PT_Unique_,PT_Jewel_,PT_GreatRuneOf*,PT_EssenceOf*,PT_Brand*", EternalLocalization.ConfigText("Items he never sells (prefab names, commas; ending in _ or * = every item starting with it). He still buys them."));
            PovMarket.Bind(f);
            ThorTrophies.Bind(f);
            MaterialShare = f.Bind(Section, "MaterialShare", 0.4f, EternalLocalization.ConfigText("What he pays for materials and trophies, as a share of his price."));
            GoodsShare = f.Bind(Section, "GoodsShare", 0.25f, EternalLocalization.ConfigText("What he pays for gear, food and everything else, as a share of his price. Valuables pay their full worth."));
            GlutStep = f.Bind(Section, "GlutStep", 0.015f, EternalLocalization.ConfigText("Each piece of the same item sold today lowers his next offer by this share."));
            GlutFloor = f.Bind(Section, "GlutFloor", 0.2f, EternalLocalization.ConfigText("His offer never drops below this share of the first one."));
            DailyPurse = f.Bind(Section, "DailyPurse", 0, EternalLocalization.ConfigText("Coins he spends on what you sell per in-game day, everyone together (0 = no limit, the default)."));
            // A one-time step: if the flag is not yet set, a purse of exactly 4000 becomes 0 (no
            // limit), and the flag is set so a 4000 the player later chooses is left alone.
            var once = StateFlags.Get(f, Section, "DailyPurseUnlimitedSet", "Set once the old default purse (4000) was changed to no limit. Leave as it is.");
            if (!once.Value)
            {
                if (DailyPurse.Value == 4000) DailyPurse.Value = 0;
                once.Value = true;
            }
            // Each patch is applied only when its method is found; without GetAvailableItems or
            // BuySelectedItem, the warning below is logged.
            var avail = AccessTools.Method(typeof(Trader), "GetAvailableItems");
            if (avail != null)
                h.SafePatch(avail,
                    new HarmonyMethod(typeof(ThorMarket), nameof(AvailablePrefix)),
                    new HarmonyMethod(typeof(ThorMarket), nameof(AvailablePostfix)) { priority = Priority.Low },
                    null, null);
            var buy = AccessTools.Method(typeof(StoreGui), nameof(StoreGui.BuySelectedItem));
            if (buy != null)
                h.SafePatch(buy,
                    new HarmonyMethod(typeof(ThorMarket), nameof(BuyPrefix)),
                    null, null,
                    new HarmonyMethod(typeof(ThorMarket), nameof(BuyFinalizer)));
            // a good the trader list can't show leaves the window empty; find it and leave it off
            var fillList = AccessTools.Method(typeof(StoreGui), "FillList");
            if (fillList != null)
                h.SafePatch(fillList, null, null, null,
                    new HarmonyMethod(typeof(ThorMarket), nameof(FillFinalizer)));
            if (avail == null || buy == null) BrareViaPlugin.Log.LogWarning("ThorMarket: the trader window's methods were not found; his market is off.");
        }

        /// <summary>
        /// The market is his only when the setting is on and the trader is the very object
        /// OpenAtThor opened; the same check gates every patch.
        /// </summary>
        internal static bool IsMarket(Trader t)
        {
            return t != null && Enabled.Value && IsThor(t);
        }

        internal static bool IsThor(Trader t)
        {
            return t != null && ThorTrader != null && ReferenceEquals(t, ThorTrader);
        }

        /// <summary>What a biome is worth apiece, by its place in the progression.</summary>
        internal static float Worth(int tier)
        {
            // With the defaults (2 and 2), Meadows (tier 0) is worth 2 x 1^2 = 2 and tier 3 is
            // worth 2 x 4^2 = 32. Tiers are clamped to 0..12, so a -1 tier counts as 0.
            return TierCoins.Value * Mathf.Pow(Mathf.Clamp(tier, 0, 12) + 1, TierPower.Value);
        }

        /// <summary>Where each raw material comes from: the earliest biome it is gathered
        /// or dropped in, and the minutes one piece takes. From the world's own lists of
        /// what grows where and what drops from what, so modded biomes are covered too.</summary>
        static Dictionary<string, (int tier, float minutes)> _raw;
        /// <summary>
        /// The scene the raw table was built from; a new ZNetScene instance, such as a new world,
        /// makes Raw rebuild.
        /// </summary>
        static ZNetScene _rawFor;

        /// <summary>
        /// Built lazily and cached per scene. A failure partway leaves the materials found so far,
        /// so prices can still be worked out from a part of the table.
        /// </summary>
        static Dictionary<string, (int tier, float minutes)> Raw()
        {
            if (_raw != null && ReferenceEquals(ZNetScene.instance, _rawFor)) return _raw;
            _rawFor = ZNetScene.instance;
            _raw = new Dictionary<string, (int tier, float minutes)>(StringComparer.OrdinalIgnoreCase);
            try { GameOrigins(_raw); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorMarket: reading where things come from failed: " + e.Message); }
            BrareViaPlugin.Log.LogInfo($"ThorMarket: {_raw.Count} raw materials found in the game's world and creatures.");
            return _raw;
        }

        /// <summary>The game's own lists of what grows where and what drops from what:
        /// every scattered thing (trees, logs, rocks, bushes, pickables) at what its drop
        /// table gives, every creature's drops at what it carries times its chance, and
        /// the corrupted-loot materials of each biome.</summary>
        static void GameOrigins(Dictionary<string, (int tier, float minutes)> raw)
        {
            // Biomes count by their place in the player's progression; one outside it counts for nothing.
            int openTier;
            // The returned list orders the biomes, and a biome's index in it is its tier; openTier
            // is not used here.
            var order = LootGate.Progression(out openTier);
            // Biome values are flags, so a spawn or vegetation entry covering several biomes gets
            // the tier of the earliest one that matches; none matching gives -1, which Collect and
            // the callers skip.
            int Tier(Heightmap.Biome b) { for (int i = 0; i < order.Count; i++) if ((b & order[i]) != 0) return i; return -1; }

            // Records one way of getting an item. Only prefabs with an ItemDrop count, and a zero,
            // negative or NaN effort is ignored.
            void Collect(GameObject item, int tier, float minutes)
            {
                if (item == null || tier < 0 || item.GetComponent<ItemDrop>() == null || float.IsNaN(minutes) || minutes <= 0f) return;
                string n = item.name;
                if (raw.TryGetValue(n, out var old))
                {
                    // Tier and minutes are reduced separately, so an item keeps its earliest biome
                    // and its quickest source even when these come from different entries.
                    tier = Math.Min(tier, old.tier);
                    minutes = Math.Min(minutes, old.minutes);
                }

                // Minutes are capped at 600 per piece.
                raw[n] = (tier, Mathf.Min(minutes, 600f));
            }

            // Turns a drop table into minutes per piece: `effort` is the minutes one use of the
            // table takes (felling a tree, breaking a rock), divided by the expected number of
            // that item per use.
            void FromTable(object table, int tier, float effort, HashSet<object> seen = null)
            {
                if (table == null) return;
                var drops = Fast.Field<IList>(table, "m_drops");
                if (drops == null || drops.Count == 0) return;
                // A chance of 0 (or below) is read as a certain drop, so a table with no chance
                // set still counts.
                float chance = Mathf.Clamp01(Fast.Field<float>(table, "m_dropChance")); if (chance <= 0f) chance = 1f;
                // The average roll count; Max(1, count) below keeps at least one roll.
                float count = (Fast.Field<int>(table, "m_dropMin") + Fast.Field<int>(table, "m_dropMax")) / 2f;
                bool one = Fast.Field<bool>(table, "m_oneOfEach");
                float totalW = 0f;
                foreach (var d in drops) totalW += Mathf.Max(0f, Fast.Field<float>(d, "m_weight"));
                foreach (var d in drops)
                {
                    var prefab = Fast.Field<GameObject>(d, "m_item");
                    if (prefab == null) continue;
                    float w = Mathf.Max(0f, Fast.Field<float>(d, "m_weight"));
                    // With one-of-each, every entry drops; otherwise an entry's share is its
                    // weight over the total, or an even share when all weights are 0.
                    float pick = one ? 1f : totalW > 0 ? w / totalW : 1f / drops.Count;
                    float amt = (Fast.Field<int>(d, "m_stackMin") + Fast.Field<int>(d, "m_stackMax")) / 2f;
                    // Example: chance 1, 2 to 4 rolls (3), weights 1 and 3 (pick 0.75), stack 1:
                    // every = 2.25, so a tree at 0.6 minutes prices this drop at 0.6 / 2.25, about
                    // 0.27 minutes a piece.
                    float every = chance * Mathf.Max(1f, count) * pick * Mathf.Max(1f, amt);
                    if (every > 0f) Collect(prefab, tier, effort / every);
                }
            }

            // Reads what a world object yields: pickables, tree and log drops, rocks and things
            // that drop on destruction. Logs are followed into their logs and sub-logs, at most
            // two steps down from the vegetation prefab.
            void Scan(GameObject go, int tier, int depth)
            {
                if (go == null || tier < 0 || depth > 2) return;
                foreach (var p in go.GetComponentsInChildren<Pickable>(true))
                    if (p.m_itemPrefab != null) Collect(p.m_itemPrefab, tier, 0.15f / Mathf.Max(1, p.m_amount));
                var tb = go.GetComponent<TreeBase>();
                if (tb != null)
                {
                    // The efforts 0.6 (tree), 0.3 (log), 1.2 and 0.8 (rocks) and 0.2 (other
                    // destructibles) are the minutes one use of each is priced at.
                    FromTable(Fast.Field<object>(tb, "m_dropWhenDestroyed"), tier, 0.6f);
                    var log = Fast.Field<GameObject>(tb, "m_logPrefab");
                    if (log != null) Scan(log, tier, depth + 1);
                }
                var tl = go.GetComponent<TreeLog>();
                if (tl != null)
                {
                    FromTable(Fast.Field<object>(tl, "m_dropWhenDestroyed"), tier, 0.3f);
                    var sub = Fast.Field<GameObject>(tl, "m_subLogPrefab");
                    if (sub != null) Scan(sub, tier, depth + 1);
                }
                foreach (var r in go.GetComponentsInChildren<MineRock5>(true)) FromTable(Fast.Field<object>(r, "m_dropItems"), tier, 1.2f);
                foreach (var r in go.GetComponentsInChildren<MineRock>(true)) FromTable(Fast.Field<object>(r, "m_dropItems"), tier, 0.8f);
                foreach (var d in go.GetComponentsInChildren<DropOnDestroyed>(true)) FromTable(Fast.Field<object>(d, "m_dropWhenDestroyed"), tier, 0.2f);
            }

            var zs = ZoneSystem.instance;
            var vegs = zs != null ? Fast.Field<IList>(zs, "m_vegetation") : null;
            if (vegs != null)
                foreach (var v in vegs)
                {
                    // Disabled vegetation is skipped; a biome outside the progression gives tier
                    // -1, which Scan ignores.
                    if (v == null || !Fast.Field<bool>(v, "m_enable")) continue;
                    Scan(Fast.Field<GameObject>(v, "m_prefab"), Tier(Fast.Field<Heightmap.Biome>(v, "m_biome")), 0);
                }
            var szNet = ZNetScene.instance;
            var spawnTier = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (szNet != null)
                foreach (var prefab in szNet.m_prefabs)
                {
                    // Spawn lists are read from every scene prefab that carries a SpawnSystem.
                    var ss = prefab != null ? prefab.GetComponent<SpawnSystem>() : null;
                    var sls = ss != null ? Fast.Field<IList>(ss, "m_spawnLists") : null;
                    if (sls == null) continue;
                    foreach (var sl in sls)
                    {
                        var spawners = sl != null ? Fast.Field<IList>(sl, "m_spawners") : null;
                        if (spawners == null) continue;
                        foreach (var sp in spawners)
                        {
                            var cgo = Fast.Field<GameObject>(sp, "m_prefab");
                            if (cgo == null || !Fast.Field<bool>(sp, "m_enabled")) continue;
                            int t = Tier(Fast.Field<Heightmap.Biome>(sp, "m_biome"));
                            if (t < 0) continue;
                            // Each creature keeps the earliest tier any enabled spawner places it
                            // in; that is what its drops are priced at below.
                            if (!spawnTier.TryGetValue(cgo.name, out int best) || t < best) spawnTier[cgo.name] = t;
                            // a spawner that places an item rather than a creature counts as gathering it
                            if (cgo.GetComponent<ItemDrop>() != null) Collect(cgo, t, 3f);
                        }
                    }
                }
            // What each creature drops, at the effort of the kills it takes.
            CreatureTiers = new Dictionary<string, int>(spawnTier, StringComparer.OrdinalIgnoreCase);
            if (szNet != null)
                foreach (var cgo in szNet.m_prefabs)
                {
                    // Only creatures some enabled spawner places are considered; bosses are
                    // skipped further down.
                    if (cgo == null || !spawnTier.TryGetValue(cgo.name, out int tier)) continue;
                    var ch = cgo.GetComponent<Character>();
                    var drop = cgo.GetComponent<CharacterDrop>();
                    if (ch == null || drop?.m_drops == null || ch.IsBoss()) continue;
                    // a kill takes longer the more health the creature has
                    float kills = 0.5f + Mathf.Max(1f, ch.m_health) / 400f;
                    foreach (var dr in drop.m_drops)
                    {
                        if (dr == null || dr.m_prefab == null) continue;
                        float every = Mathf.Clamp01(dr.m_chance) * (dr.m_amountMin + dr.m_amountMax) / 2f;
                        if (every > 0f) Collect(dr.m_prefab, tier, kills / every);
                    }
                }
            if (ObjectDB.instance != null)
                foreach (var cm in CorruptedLoot.MaterialBiomes)
                {
                    string biome = cm.Item1;
                    var mats = cm.Item2;
                    // Biomes are matched by their enum name, without regard to case; one that is
                    // not in the progression is skipped.
                    int bt = order.FindIndex(x => x.ToString().Equals(biome, StringComparison.OrdinalIgnoreCase));
                    if (bt < 0) continue;
                    foreach (var m in mats)
                    {
                        // These only fill gaps: a material already found keeps its origin, and
                        // anything with an enabled recipe is priced as made instead.
                        if (raw.ContainsKey(m)) continue;
                        var it = ObjectDB.instance.GetItemPrefab(m);
                        if (it == null || HasRecipe(m)) continue;
                        Collect(it, bt, GuessMinutes(m));
                    }
                }
        }

        /// <summary>
        /// The set of items with an enabled recipe is built on the first call made while an
        /// ObjectDB exists, then reused.
        /// </summary>
        static bool HasRecipe(string item)
        {
            if (_recipeItems == null && ObjectDB.instance != null)
                _recipeItems = new HashSet<string>(ObjectDB.instance.m_recipes.Where(r => r?.m_item != null && r.m_enabled).Select(r => r.m_item.gameObject.name), StringComparer.OrdinalIgnoreCase);
            return _recipeItems != null && _recipeItems.Contains(item);
        }

        static HashSet<string> _recipeItems;

        /// <summary>
        /// Fixed minutes for a few named prefabs and for anything starting with "Trophy"; any other
        /// name gets 0.1 minutes.
        /// </summary>
        static float GuessMinutes(string prefab)
        {
            if (prefab.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase)) return 4f;
            switch (prefab)
            {
                case "SurtlingCore": return 3f;
                case "BlackCore": return 8f;
                case "FrostCore": case "MoltenCore": return 6f;
                case "GemstoneBlue": case "GemstoneGreen": case "GemstoneRed": return 10f;
                case "Thunderstone": return 6f;
                case "DragonTear": case "HardAntler": case "YagluthDrop": case "CryptKey": return 10f;
                case "Obsidian": case "Crystal": return 1f;
                default: return 0.1f;
            }
        }

        /// <summary>
        /// How an item is made: pieces out, inputs and amounts, the fee rate, whether the fee is
        /// charged per output piece (cooking and smelting) or once (crafting, brewing), and whether
        /// it came from a recipe.
        /// </summary>
        sealed class Made { public float Out = 1; public List<(string item, float amount)> From = new List<(string, float)>(); public float Fee; public bool PerPiece; public bool Recipe; }

        static Dictionary<string, Good> _goods;
        static ObjectDB _builtFor;
        static string _builtFrom;

        /// <summary>Everything he has priced, rebuilt when the world or the settings change.</summary>
        internal static Dictionary<string, Good> Goods()
        {
            var db = ObjectDB.instance;
            // Every setting that affects pricing goes into this key; changing any of them, or
            // getting a new ObjectDB, rebuilds the list on the next call. The sell shares and
            // purse are not part of it, because Build does not use them.
            string from = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}", TierCoins.Value, TierPower.Value, MaxMinutes.Value, CraftFee.Value, CookFee.Value, BrewFee.Value, LotCoins.Value, OwnPrices.Value, NotForSale.Value);
            if (_goods != null && ReferenceEquals(db, _builtFor) && from == _builtFrom) return _goods;
            _goods = new Dictionary<string, Good>(StringComparer.OrdinalIgnoreCase);
            _builtFor = db;
            _builtFrom = from;
            // With no ObjectDB the empty list is still cached under this key until the ObjectDB
            // appears.
            if (db == null) return _goods;
            try { Build(db); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorMarket: building the price list failed: " + e.Message); }
            BrareViaPlugin.Log.LogInfo($"ThorMarket: {_goods.Count} goods priced for the market.");
            return _goods;
        }

        /// <summary>
        /// Gathers how each item is made, parses the own prices and the not-for-sale list, then
        /// prices every item through the recursive Cost and turns the result into a lot, a price
        /// and a stock.
        /// </summary>
        static void Build(ObjectDB db)
        {
            var raw = Raw();
            var made = new Dictionary<string, Made>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in db.m_recipes)
            {
                // Only the first enabled recipe with inputs is used for each item; later ones for
                // the same item are ignored.
                if (r == null || r.m_item == null || !r.m_enabled || r.m_resources == null || r.m_resources.Length == 0) continue;
                string name = r.m_item.gameObject.name;
                if (made.ContainsKey(name)) continue;
                var m = new Made { Out = Mathf.Max(1, r.m_amount), Fee = CraftFee.Value, Recipe = true };
                foreach (var req in r.m_resources)
                    if (req?.m_resItem != null && req.m_amount > 0) m.From.Add((req.m_resItem.gameObject.name, req.m_amount));
                if (m.From.Count > 0) made[name] = m;
            }
            if (ZNetScene.instance != null)
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    // Smelters, cooking stations and fermenters are all read the same way, through
                    // their m_conversion lists.
                    foreach (Component station in new Component[] { prefab.GetComponent<Smelter>(), prefab.GetComponent<CookingStation>(), prefab.GetComponent<Fermenter>() })
                    {
                        if (station == null) continue;
                        bool brew = station is Fermenter;
                        var conversions = AccessTools.Field(station.GetType(), "m_conversion")?.GetValue(station) as IEnumerable;
                        if (conversions == null) continue;
                        foreach (var conv in conversions)
                        {
                            if (conv == null) continue;
                            var ct = conv.GetType();
                            var from = AccessTools.Field(ct, "m_from")?.GetValue(conv) as ItemDrop;
                            var to = AccessTools.Field(ct, "m_to")?.GetValue(conv) as ItemDrop;
                            // A conversion never replaces a recipe or an earlier conversion for
                            // the same output.
                            if (from == null || to == null || made.ContainsKey(to.gameObject.name)) continue;
                            float output = 1f;
                            var produced = FieldOf(ct, "m_producedItems");
                            // A conversion with a produced-items count above 0 yields that many
                            // pieces per input; otherwise one.
                            if (produced != null && produced.GetValue(conv) is int pieces && pieces > 0) output = pieces;
                            var mk = new Made { Out = output, Fee = brew ? BrewFee.Value : CookFee.Value, PerPiece = !brew };
                            mk.From.Add((from.gameObject.name, 1f));
                            made[to.gameObject.name] = mk;
                        }
                    }
                }

            var own = new Dictionary<string, (int amount, int price)>(StringComparer.OrdinalIgnoreCase);
            // Entries are Item:amount:price; one with fewer parts, text that is not a number, or a
            // zero or negative value is skipped, and a later entry for the same item replaces an
            // earlier one.
            foreach (var entry in (OwnPrices.Value ?? "").Split(','))
            {
                var parts = entry.Trim().Split(':');
                if (parts.Length >= 3 && int.TryParse(parts[1], out int amount) && int.TryParse(parts[2], out int price) && amount > 0 && price > 0)
                    own[parts[0].Trim()] = (amount, price);
            }
            // Empty entries are dropped, so a blank setting bars nothing.
            var noSale = (NotForSale.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            var order = LootGate.Progression(out _);
            var memo = new Dictionary<string, (float each, int tier, float minutes)>(StringComparer.OrdinalIgnoreCase);
            var busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // An entry ending in _ or * matches by prefix (any * at the end is trimmed first); any
            // other entry must match the whole name. Case is ignored.
            bool Barred(string n)
            {
                return noSale.Any(x => x.EndsWith("_") || x.EndsWith("*")
                    ? n.StartsWith(x.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : n.Equals(x, StringComparison.OrdinalIgnoreCase));
            }

            (float each, int tier, float minutes) Cost(string n)
            {
                // memo makes each item priced once per build; busy holds the items being priced
                // further up the recursion.
                if (memo.TryGetValue(n, out var done)) return done;
                // An item that comes back into its own chain is read as unknown (-1), which breaks
                // recipe cycles; the items priced on the way keep that result in memo.
                if (!busy.Add(n)) return (-1f, 0, -1f);
                (float each, int tier, float minutes) v = (-1f, 0, -1f);
                (int tier, float minutes) rw;
                // An item that is both gathered and crafted is priced by its recipe first, and
                // falls back to gathering only when the recipe can't be priced.
                bool isRecipe = made.TryGetValue(n, out var rc) && rc.Recipe;
                bool isRaw = raw.TryGetValue(n, out rw);

                (float each, int tier, float minutes) Gathered()
                {
                    float effort = rw.minutes >= 0f ? rw.minutes : GuessMinutes(n);
                    // Worth times (0.2 + the square root of the minutes, capped at MaxMinutes).
                    // Example: a tier 0 material at 0.25 minutes costs 2 x (0.2 + 0.5) = 1.4; a
                    // tier 1 one at 4 minutes costs 8 x (0.2 + 2) = 17.6.
                    return (Worth(rw.tier) * (0.2f + Mathf.Sqrt(Mathf.Clamp(effort, 0f, Mathf.Max(0.1f, MaxMinutes.Value)))), rw.tier, effort);
                }

                if (isRaw && !isRecipe) v = Gathered();
                if (v.Item1 < 0f && made.TryGetValue(n, out var rec))
                {
                    float cost = 0f, spent = 0f; int tier = 0; bool ok = true;
                    var itemPrefab = db.GetItemPrefab(n);
                    var shr0 = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    bool food0 = shr0 != null && shr0.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
                    var foods = new List<(string item, float amount)>(); // no origin of their own: priced off a guess
                    foreach (var ingr in rec.From)
                    {
                        var c = Cost(ingr.item);
                        // An unknown input sinks the whole recipe, except for consumables, which
                        // set such inputs aside to be priced off a guess.
                        if (c.Item1 < 0f) { if (food0) foods.Add(ingr); else { ok = false; break; } }
                        else { cost += c.Item1 * ingr.amount; tier = Math.Max(tier, c.Item2); spent += Mathf.Max(0f, c.Item3) * ingr.amount; }
                    }
                    // Guessed inputs are priced at the highest tier of the inputs known so far,
                    // with at least 0.5 minutes each.
                    if (ok && foods.Count > 0)
                        foreach (var f in foods)
                        {
                            float mins0 = Mathf.Max(0.5f, GuessMinutes(f.item));
                            cost += Worth(tier) * (0.2f + Mathf.Sqrt(Mathf.Clamp(mins0, 0f, Mathf.Max(0.1f, MaxMinutes.Value)))) * f.amount;
                            spent += mins0 * f.amount;
                        }
                    if (ok)
                    {
                        // The fee is on the biome of the dearest input. Example: a craft at tier 1
                        // with a CraftFee of 0.5 adds 8 x 0.5 = 4 coins once; a smelter making 1
                        // piece at a CookFee of 0.15 adds 1.2.
                        float add = Worth(tier) * rec.Fee * (rec.PerPiece ? rec.Out : 1f);
                        // Inputs plus fee are divided by the pieces made, as are the minutes; the
                        // tier is the highest of the inputs.
                        v = ((cost + add) / rec.Out, tier, spent / rec.Out);
                    }
                }
                // A gathered item whose recipe could not be priced falls back to its gathered
                // price.
                if (v.Item1 < 0f & isRaw) v = Gathered();
                // As a last fallback, PovMarket.Origin may supply a tier and minutes, priced like
                // a gathered material.
                if (v.Item1 < 0f && PovMarket.Origin(db.GetItemPrefab(n), order, out int ft, out float fm))
                    v = (Worth(ft) * (0.2f + Mathf.Sqrt(Mathf.Clamp(fm, 0f, Mathf.Max(0.1f, MaxMinutes.Value)))), ft, fm);
                // The result, unknown or not, is cached, and the item leaves the busy set.
                busy.Remove(n); memo[n] = v; return v;
            }

            var unknown = new List<string>();
            int consumables = 0;
            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var sh = drop?.m_itemData?.m_shared;
                // Coins and any item with a value of its own are never on his list; SellEach pays
                // those at their value instead.
                if (sh == null || go.name == "Coins" || sh.m_value > 0) continue;
                var v = Cost(go.name);
                // Items with no price and no own price are skipped; only consumables with food or
                // an effect are named in the log below.
                if (v.each <= 0f && !own.ContainsKey(go.name))
                {
                    if (sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f || sh.m_consumeStatusEffect != null))
                        unknown.Add(go.name);
                    continue;
                }
                if (sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable) consumables++;
                // Anything priced under 0.5 a piece is raised to 0.5.
                var g = new Good { Drop = drop, Name = go.name, Tier = v.tier, Each = Mathf.Max(0.5f, v.each), Minutes = v.minutes, NoSale = Barred(go.name) };
                int max = Mathf.Max(1, sh.m_maxStackSize);
                g.Gear = max == 1 && sh.m_itemType != ItemDrop.ItemData.ItemType.Material && sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable && sh.m_itemType != ItemDrop.ItemData.ItemType.Trophy;
                // An own price replaces the worked-out one: the lot is capped at the stack size,
                // and Each becomes price over amount, which SellEach then works from.
                if (own.TryGetValue(go.name, out var mine))
                {
                    g.Amount = Mathf.Min(mine.amount, max);
                    g.Price = mine.price;
                    g.Each = (float)mine.price / mine.amount;
                }
                else
                {
                    g.Amount = 1;
                    // Lots climb 1, 5, 10, 20, 50, 100, stopping at the first one worth at least
                    // LotCoins or at the stack limit. Example: at 1.4 each and 20 LotCoins, 10
                    // gives 14 and 20 gives 28, so the lot is 20 at a price of 28.
                    if (max > 1)
                        foreach (int lot in new[] { 1, 5, 10, 20, 50, 100 })
                        {
                            if (lot > max) break;
                            g.Amount = lot;
                            if (g.Each * lot >= LotCoins.Value) break;
                        }
                    g.Price = Mathf.Max(1, Mathf.CeilToInt(g.Each * g.Amount));
                }
                // food comes in lots of twenty
                if (max > 1 && sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f))
                {
                    // Stackable food always goes to a lot of min(20, stack size), own prices
                    // included, with the price worked out again from Each.
                    int lot = Mathf.Min(20, max);
                    if (g.Amount != lot)
                    {
                        g.Amount = lot;
                        g.Price = Mathf.Max(1, Mathf.CeilToInt(g.Each * lot));
                    }
                }
                // Stock in lots per refill: one for gear or at a price of 1500 or more, two from
                // 400, three from 60, six below that.
                g.Stock = g.Gear || g.Price >= 1500 ? 1 : g.Price >= 400 ? 2 : g.Price >= 60 ? 3 : 6;
                _goods[go.name] = g;
            }
            BrareViaPlugin.Log.LogInfo(string.Format("ThorMarket: {0} foods, potions and other consumables priced; {1} left out for having no known origin", consumables, unknown.Count)
                + (unknown.Count > 0 ? ": " + string.Join(", ", unknown.Take(60).ToArray()) : "") + ".");
            try
            {
                // Only a log: which priced consumables wait on a biome past the open tier, and
                // which consumables are barred. A failure here is ignored and leaves the built
                // list as it is.
                LootGate.Progression(out int openTier);
                var later = _goods.Values
                    .Where(g => g.Drop != null && g.Drop.m_itemData?.m_shared != null && g.Drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && g.Tier > openTier && !g.NoSale)
                    .OrderBy(g => g.Tier)
                    .Select(g => g.Name + "(" + g.Tier + ")")
                    .ToList();
                var barred = _goods.Values
                    .Where(g => g.NoSale && g.Drop?.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    .Select(g => g.Name)
                    .ToList();
                BrareViaPlugin.Log.LogInfo(string.Format("ThorMarket: open up to tier {0}; {1} foods and potions wait on a later biome", openTier, later.Count)
                    + (later.Count > 0 ? ": " + string.Join(", ", later.Take(80).ToArray()) : "")
                    + string.Format("; {0} are on the not-for-sale list", barred.Count)
                    + (barred.Count > 0 ? ": " + string.Join(", ", barred.Take(40).ToArray()) : "") + ".");
            }
            catch { }
        }

        /// <summary>What he pays for one piece before the daily shading: a fixed trophy
        /// offer, a valuable's own worth, or a share of his price by quality.</summary>
        internal static float SellEach(ItemDrop.ItemData item)
        {
            // The order decides: a fixed trophy offer comes first, then an item's own value, then
            // a share of his price; anything he has not priced gets 0.
            if (item?.m_shared == null) return 0f;
            float fixedOffer = ThorTrophies.Offer(item);
            if (fixedOffer >= 0f) return fixedOffer;
            if (item.m_shared.m_value > 0) return item.m_shared.m_value;
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (name == null || !Goods().TryGetValue(name, out var g)) return 0f;
            // Each quality level past the first adds half. Example: quality 3 gives 1 + 0.5 x 2 =
            // 2.
            float quality = 1f + 0.5f * Mathf.Max(0, item.m_quality - 1);
            var type = item.m_shared.m_itemType;
            float share = type == ItemDrop.ItemData.ItemType.Material || type == ItemDrop.ItemData.ItemType.Trophy ? MaterialShare.Value : GoodsShare.Value;
            // The share is clamped to at most 0.95, so he never pays his full price;
            // ThorQuests.OfferFactor and PovMarket.GearOffer then shape the offer further.
            float offer = g.Each * Mathf.Clamp(share, 0f, 0.95f) * quality * ThorQuests.OfferFactor;
            return PovMarket.GearOffer(item, offer);
        }

        /// <summary>
        /// The material share of his price for one piece, with no quality or daily shading; 0 for
        /// anything he has not priced.
        /// </summary>
        internal static float DustOffer(string prefab)
        {
            if (!Goods().TryGetValue(prefab, out var g)) return 0f;
            return g.Each * Mathf.Clamp(MaterialShare.Value, 0f, 0.95f);
        }

        internal static int Day
        {
            get
            {
                // The day number is world seconds over the day length (never below 60 seconds;
                // 1800 when there is no EnvMan). Any failure, such as no ZNet yet, counts as day
                // 0.
                try { return (int)(ZNet.instance.GetTimeSeconds() / Math.Max(60d, EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d)); }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Keys for the stored values: the day stock was last given back, lots bought from him, the
        /// day of the sale tally, and the sale tally itself.
        /// </summary>
        static readonly int StockDayKey = "ed_wm_stockday".GetStableHashCode();
        static readonly int SoldKey = "ed_wm_out".GetStableHashCode();
        static readonly int DayKey = "ed_wm_sellday".GetStableHashCode();
        static readonly int PaidKey = "ed_wm_glut".GetStableHashCode();

        /// <summary>
        /// True only for a trader with a valid ZNetView; Thor's own trader has none, so his values
        /// take the local path.
        /// </summary>
        static bool Net(Trader t, out ZNetView nv)
        {
            nv = ViewOf(t);
            return nv != null && nv.IsValid();
        }

        /// <summary>A networked trader keeps his tallies on his own object; Thor's are kept
        /// with the local player.</summary>
        static bool Stored(Trader t)
        {
            // When neither store is there, Sold and PaidToday hand back new empty maps, so nothing
            // is counted or limited.
            return Net(t, out _) || IsThor(t) && Player.m_localPlayer != null && Player.m_localPlayer.m_customData != null;
        }

        /// <summary>
        /// The local key is built from the hashed key, so it matches the ZDO key in number.
        /// </summary>
        static string LocalKey(int key) => "eternal_wm_" + key;

        /// <summary>
        /// Missing values read as "", which the callers treat as empty maps or the default number.
        /// </summary>
        static string GetS(Trader t, int key)
        {
            if (Net(t, out var nv)) return nv.GetZDO().GetString(key, "") ?? "";
            var data = Player.m_localPlayer != null ? Player.m_localPlayer.m_customData : null;
            if (data == null || !data.TryGetValue(LocalKey(key), out var s)) return "";
            return s;
        }

        static void SetS(Trader t, int key, string v)
        {
            if (Net(t, out var nv))
            {
                // The ZDO is claimed before writing, so this client's change is the one that is
                // kept.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                nv.GetZDO().Set(key, v);
                return;
            }
            var data = Player.m_localPlayer != null ? Player.m_localPlayer.m_customData : null;
            if (data != null) data[LocalKey(key)] = v;
        }

        /// <summary>
        /// Networked values are stored as ints; local ones as text, so a local value that is not a
        /// number reads as the default.
        /// </summary>
        static int GetI(Trader t, int key, int def)
        {
            if (Net(t, out var nv)) return nv.GetZDO().GetInt(key, def);
            return int.TryParse(GetS(t, key), out int v) ? v : def;
        }

        static void SetI(Trader t, int key, int v)
        {
            if (Net(t, out var nv))
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                nv.GetZDO().Set(key, v);
                return;
            }
            SetS(t, key, v.ToString());
        }

        /// <summary>
        /// Format is name=count separated by ';'. LastIndexOf lets a name contain '=', and parts
        /// with no name or no number are skipped.
        /// </summary>
        static Dictionary<string, int> ReadMap(Trader t, int key)
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (GetS(t, key) ?? "").Split(';'))
            {
                int eq = part.LastIndexOf('=');
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), out int n)) d[part.Substring(0, eq)] = n;
            }
            return d;
        }

        static void WriteMap(Trader t, int key, Dictionary<string, int> d)
        {
            SetS(t, key, string.Join(";", d.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
        }

        /// <summary>
        /// Returns null for a trader without a ZNetView.
        /// </summary>
        static ZNetView ViewOf(Trader t)
        {
            return t != null ? t.GetComponent<ZNetView>() : null;
        }

        /// <summary>
        /// Stops the list-building error from being logged more than once.
        /// </summary>
        static bool _prefixWarned;
        /// <summary>Our own trade entries per trader, plus which entries are ours
        /// (so nothing touches a real item of the same name).</summary>
        static readonly Dictionary<Trader, Dictionary<string, Trader.TradeItem>> _mine = new Dictionary<Trader, Dictionary<string, Trader.TradeItem>>();
        /// <summary>
        /// The entries this code added; AvailablePostfix only ever removes these, and NewItem never
        /// copies one of them.
        /// </summary>
        static readonly HashSet<Trader.TradeItem> _ours = new HashSet<Trader.TradeItem>();
        /// <summary>
        /// MemberwiseClone is protected, so it is reached through reflection; it makes a shallow
        /// copy of a game trade entry.
        /// </summary>
        static readonly MethodInfo _copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The trader made for Thor, shown in the game's store window.</summary>
        internal static Trader ThorTrader;

        /// <summary>A trader made for him under his body (his name, empty lists), for the
        /// game's store window to show.</summary>
        static Trader MakeThorTrader(ThorBody who)
        {
            // The object is made inactive, so the Trader component's Awake and Start do not run;
            // it only has to carry data for the store window.
            var go = new GameObject("Thor"); go.SetActive(false);
            go.transform.SetParent(who.transform, false);
            var t = go.AddComponent<Trader>();
            t.m_name = ThorLines.Name;
            // every list of strings (global keys and the like) starts empty
            foreach (var f in typeof(Trader).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (f.FieldType == typeof(List<string>)) { try { f.SetValue(t, new List<string>()); } catch { } }
            // The window and AvailablePrefix both read m_items, so it must not be null.
            if (t.m_items == null) t.m_items = new List<Trader.TradeItem>();
            return t;
        }

        /// <summary>Opens the game's store window on Thor's trader, made anew when he has
        /// none under this body.</summary>
        internal static void OpenAtThor(ThorBody who)
        {
            // Opening needs a local player, the store window and a body; with the market off, the
            // player gets a message instead.
            var player = Player.m_localPlayer;
            var store = StoreGui.instance;
            if (player == null || store == null || who == null) return;
            if (!Enabled.Value)
            {
                player.Message(MessageHud.MessageType.Center, EternalLocalization.T("trade.thor_empty", "Thor has nothing to trade just now."));
                return;
            }
            try
            {
                // The trader is made again when there is none, when it was destroyed, or when it
                // hangs under another body.
                if (ThorTrader == null || ThorTrader.transform.parent != who.transform)
                    ThorTrader = MakeThorTrader(who);
                store.Show(ThorTrader);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorMarket: Thor's trade window: " + e); }
        }

        /// <summary>A new trade entry built the way the world builds its own: a
        /// copy of one of the game's (so amounts, level scaling and prices
        /// start valid), with our prefab, stock and price put over it.</summary>
        static Trader.TradeItem _template;

        /// <summary>
        /// The first usable entry of the first of the listed game traders is cached and reused from
        /// then on; it stays null if none is found, and NewItem then makes an empty entry.
        /// </summary>
        static Trader.TradeItem Template()
        {
            if (_template != null) return _template;
            try
            {
                foreach (var name in new[] { "BogWitch", "Haldor", "Hildir" })
                {
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                    var who = prefab != null ? prefab.GetComponent<Trader>() : null;
                    var first = who != null && who.m_items != null ? who.m_items.FirstOrDefault(x => x != null && x.m_prefab != null) : null;
                    if (first != null) { _template = first; break; }
                }
            }
            catch { }
            return _template;
        }

        /// <summary>
        /// Copies one of the trader's own entries where it has any, else the template, so the
        /// fields this code does not set keep valid values.
        /// </summary>
        static Trader.TradeItem NewItem(Trader t)
        {
            try
            {
                var src = t.m_items.FirstOrDefault(x => x != null && x.m_prefab != null && !_ours.Contains(x))
                          ?? Template();
                if (src != null && _copy != null) return (Trader.TradeItem)_copy.Invoke(src, null);
            }
            catch { }
            return new Trader.TradeItem();
        }

        /// <summary>Puts each of his priced goods on his trader's list (once), with its
        /// lot and today's price; the trader's own entries stay as they are.</summary>
        static void AvailablePrefix(Trader __instance)
        {
            try
            {
                // Only Thor's trader is changed, and only while a local player exists.
                if (__instance == null || __instance.m_items == null || Player.m_localPlayer == null || !IsMarket(__instance)) return;
                if (!_mine.TryGetValue(__instance, out var mine)) { mine = new Dictionary<string, Trader.TradeItem>(StringComparer.OrdinalIgnoreCase); _mine[__instance] = mine; }
                // Goods the trader already lists itself are left to its own entries.
                var had = new HashSet<string>(__instance.m_items.Where(x => x?.m_prefab != null && !_ours.Contains(x)).Select(x => x.m_prefab.gameObject.name), StringComparer.OrdinalIgnoreCase);
                // Price factor for today, applied to every price below.
                float glut = ThorQuests.PriceFactor;
                // Goods are added in order of tier, then price, which sets their order on the
                // list; entries made earlier keep their place.
                foreach (var g in Goods().Values.OrderBy(x => x.Tier).ThenBy(x => x.Price))
                {
                    // Barred goods get no entry at all, so they are never sold, but SellEach still
                    // pays for them.
                    if (g.NoSale || had.Contains(g.Name)) continue;
                    if (!mine.TryGetValue(g.Name, out var item))
                    {
                        // an item the window can't show stays off his list
                        if (!Showable(g.Drop)) continue;
                        item = NewItem(__instance);
                        mine[g.Name] = item;
                        _ours.Add(item);
                        __instance.m_items.Add(item);
                    }
                    // These four fields are written again on every call, so a rebuilt price list
                    // or a new price factor shows on the next listing.
                    item.m_prefab = g.Drop;
                    item.m_stack = g.Amount;
                    item.m_requiredGlobalKey = "";
                    // The price is rounded and at least 1 before ThorCurrency.Convert turns it
                    // into the currency in use.
                    item.m_price = ThorCurrency.Convert(Mathf.Max(1, Mathf.RoundToInt(g.Price * glut)));
                }
            }
            catch (Exception e) { if (!_prefixWarned) { _prefixWarned = true; BrareViaPlugin.Log.LogWarning("ThorMarket: his list (stock): " + e); } }
        }

        /// <summary>Takes off the list what he doesn't offer right now: goods past the
        /// player's progression, sold out today, not showable, the coin he is paid in,
        /// and what the window's search or filter leaves out.</summary>
        static void AvailablePostfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            try
            {
                // Only Thor's trader is filtered; any error is logged and the list is left as it
                // stands.
                if (__result == null || !IsMarket(__instance)) return;
                // During a probe, the names kept in this run are collected afresh for
                // FindCulprits.
                if (_probing) _addedNames.Clear();
                if (!_mine.TryGetValue(__instance, out var mine) || mine.Count == 0) return;
                // When the result is the trader's own list, it is copied first, so removing
                // entries does not remove them from m_items.
                if (ReferenceEquals(__result, __instance.m_items)) __result = new List<Trader.TradeItem>(__result);
                LootGate.Progression(out int next);
                var sold = Sold(__instance);
                var goods = Goods();
                int kept = 0;
                string cur = ThorCurrency.Picked;
                // The trader's own entries are always kept; his goods go when they are unpriced,
                // barred, past the open tier, unshowable, the coin he is paid in, or sold out.
                __result.RemoveAll(x =>
                {
                    if (x == null || !_ours.Contains(x)) return false;
                    string name = x.m_prefab != null ? x.m_prefab.gameObject.name : null;
                    if (name == null || !goods.TryGetValue(name, out var g) || g.NoSale || g.Tier > next || !Showable(g.Drop)) return true;
                    if (cur != null && name.Equals(cur, StringComparison.OrdinalIgnoreCase)) return true;
                    // What is left is Stock minus lots bought since the last refill. Example: a
                    // stock of 3 with 3 bought leaves 0, and the good is hidden.
                    if (g.Stock - (sold.TryGetValue(name, out int s) ? s : 0) <= 0) return true;
                    // During a probe, only the first _probeLimit of his goods that survive the
                    // other checks are kept; -1 keeps all of them.
                    if (_probing && _probeLimit >= 0 && kept >= _probeLimit) return true;
                    kept++;
                    if (_probing) _addedNames.Add(name);
                    return false;
                });
                // Search and filter apply only to the player's own view, never during a probe.
                if (!_probing && (ThorStoreTabs.Searching || ThorStoreTabs.Filtering))
                    __result.RemoveAll(x => !ThorStoreTabs.Matches(x));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorMarket: his list: " + e.Message); }
        }

        /// <summary>The Buy button sells or buys from the player market in those modes;
        /// otherwise it notes how many of his good the player had before buying.</summary>
        static bool BuyPrefix(out (Trader, string, int, int) __state)
        {
            // In sell and player-market modes, returning false skips the game's buy, so the button
            // does what those modes need.
            __state = default;
            if (ThorStoreTabs.SellMode) { ThorStoreTabs.SellSelected(); return false; }
            if (ThorStoreTabs.PlayersMode) { PlayerMarketUI.BuySelected(); return false; }
            try
            {
                var gui = StoreGui.instance;
                var player = Player.m_localPlayer;
                var trader = gui != null ? Fast.Field<Trader>(gui, "m_trader") : null;
                if (player == null || !IsMarket(trader)) return true;
                var sel = Fast.Field<Trader.TradeItem>(gui, "m_selectedItem");
                if (sel?.m_prefab == null || !Goods().ContainsKey(sel.m_prefab.gameObject.name)) return true;
                // The state keeps the trader, the good, how many of that item the player holds
                // now, and the lot size, for BuyFinalizer to compare.
                __state = (trader, sel.m_prefab.gameObject.name, player.GetInventory().CountItems(sel.m_prefab.m_itemData.m_shared.m_name, -1, true), sel.m_stack);
            }
            catch { }
            return true;
        }

        /// <summary>Counts a lot sold when the player now has more of it, and refreshes
        /// the list once he runs dry.</summary>
        static Exception BuyFinalizer(Exception __exception, (Trader, string, int, int) __state)
        {
            try
            {
                // Empty state means the buy was not his or was not checked; the game's exception,
                // if any, passes through unchanged.
                if (__state.Item1 == null || __state.Item2 == null) return __exception;
                var player = Player.m_localPlayer;
                var g = Goods()[__state.Item2];
                // A purchase counts only if the player now holds more of the item than before, so
                // a refused buy is not counted.
                if (player.GetInventory().CountItems(g.Drop.m_itemData.m_shared.m_name, -1, true) - __state.Item3 <= 0) return __exception;
                var sold = Sold(__state.Item1);
                // Each successful buy counts one lot, whatever the lot size.
                sold[g.Name] = (sold.TryGetValue(g.Name, out int n) ? n : 0) + 1;
                WriteMap(__state.Item1, SoldKey, sold);
                // Once bought out, the window lists again, so the good disappears at once.
                if (sold[g.Name] >= g.Stock) Refill();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorMarket: counting a purchase: " + e.Message); }
            return __exception;
        }

        /// <summary>
        /// Runs FillList on the open store window again; errors are ignored.
        /// </summary>
        internal static void Refill()
        {
            try
            {
                if (_fill == null) _fill = AccessTools.Method(typeof(StoreGui), "FillList");
                if (StoreGui.instance != null) _fill?.Invoke(StoreGui.instance, null);
            }
            catch { }
        }

        /// <summary>Lots of each good bought from him (persisted); each day passed gives
        /// back a third of a good's stock, at least one.</summary>
        internal static Dictionary<string, int> Sold(Trader t)
        {
            // Stock comes back lazily, when the tally is read on a new day, not on a timer.
            if (!Stored(t)) return new Dictionary<string, int>();
            var d = ReadMap(t, SoldKey);
            // A stored day of -1 (never set) gives nothing back; it only records today.
            int day = GetI(t, StockDayKey, -1), now = Day;
            if (day != now)
            {
                int days = day < 0 ? 0 : Math.Max(0, now - day);
                if (days > 0 && d.Count > 0)
                {
                    var goods = Goods();
                    foreach (var n in d.Keys.ToList())
                    {
                        // Each day gives back ceil(Stock / 3) lots, at least one. Example: a stock
                        // of 6 gets 2 a day back, so 6 bought are all back after 3 days; a good no
                        // longer priced counts as a stock of 1.
                        goods.TryGetValue(n, out var g); int back = days * Math.Max(1, Mathf.CeilToInt((g != null ? g.Stock : 1) / 3f));
                        d[n] = Math.Max(0, d[n] - back); if (d[n] == 0) d.Remove(n);
                    }
                    WriteMap(t, SoldKey, d);
                }
                SetI(t, StockDayKey, now);
            }
            return d;
        }

        /// <summary>
        /// Lots he can still sell today, never below zero.
        /// </summary>
        internal static int Left(Trader t, Good g)
        { return Mathf.Max(0, g.Stock - (Sold(t).TryGetValue(g.Name, out int s) ? s : 0)); }

        /// <summary>What Thor paid you for each kind already today (persisted),
        /// and how much of his purse that was.</summary>
        internal static Dictionary<string, int> PaidToday(Trader t)
        {
            if (!Stored(t)) return new Dictionary<string, int>();
            // On a new day, the whole tally, purse spend included, is cleared before it is read.
            if (GetI(t, DayKey, -1) != Day) { SetI(t, DayKey, Day); SetS(t, PaidKey, ""); }
            return ReadMap(t, PaidKey);
        }

        /// <summary>What he pays for the next piece: valuables and fixed trophies pay in
        /// full, everything else less for each piece of the kind already sold today,
        /// down to GlutFloor of the first offer.</summary>
        internal static float PayNow(Trader t, ItemDrop.ItemData item, int soldToday)
        {
            float ea = SellEach(item);
            if (ea <= 0f) return 0f;
            // Valuables and fixed trophies are not shaded by the daily tally.
            if (item.m_shared.m_value > 0 || ThorTrophies.Fixed(item)) return ea;
            // Example: with a step of 0.015 and a floor of 0.2, the 41st piece of a kind (40 sold)
            // pays 1 - 0.6 = 0.4 of the first offer; from the 55th on, the floor of 0.2 holds.
            return ea * Mathf.Max(Mathf.Clamp01(GlutFloor.Value), 1f - Mathf.Max(0f, GlutStep.Value) * soldToday);
        }

        /// <summary>
        /// The "*" entry holds the coins paid out today; a purse of 0 or less means no limit.
        /// </summary>
        internal static int PurseLeft(Dictionary<string, int> today)
        { return DailyPurse.Value > 0 ? Math.Max(0, DailyPurse.Value - (today.TryGetValue("*", out int v) ? v : 0)) : int.MaxValue; }

        /// <summary>What he pays for up to `count` pieces of this stack, piece by piece,
        /// capped by what is left of his purse today.</summary>
        internal static int Quote(Trader t, ItemDrop.ItemData item, int count, out int pieces, out bool purseEmpty)
        {
            pieces = 0; purseEmpty = false;
            if (t == null || item == null) return 0;
            // Reading the tally also resets it on a new day, so the quote starts from today's
            // values.
            var today = PaidToday(t);
            // The tally is keyed by prefab name, or by the shared name when there is no prefab,
            // matching the key Sell writes.
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            int paidYet = today.TryGetValue(name, out int p0) ? p0 : 0;
            // Valuables ignore the purse, so they can sell even when it is spent.
            int purseLeft = item.m_shared.m_value > 0 ? int.MaxValue : PurseLeft(today);
            purseEmpty = purseLeft <= 0;
            float greed = 0f; count = Mathf.Min(count, item.m_stack);
            for (int i = 0; i < count; i++)
            {
                float inc = PayNow(t, item, paidYet + pieces);
                // Stops at the first piece that pays nothing or would go past the purse. Example:
                // 100 left at 30 a piece sells 3 pieces for 90, since a 4th would make 120.
                if (inc <= 0f || greed + inc > purseLeft) break;
                greed += inc; pieces++;
            }
            // Pieces are summed as floats and rounded down once at the end.
            return Mathf.FloorToInt(greed);
        }

        /// <summary>
        /// Takes the quoted pieces out of the inventory, pays for them, and adds them to the daily
        /// tally; returns the coins paid, or 0 when nothing was sold.
        /// </summary>
        internal static int Sell(Trader t, ItemDrop.ItemData item, int count)
        {
            var player = Player.m_localPlayer;
            // Equipped items are refused, whether flagged on the item or found among the
            // inventory's equipped items.
            if (player == null || t == null || item == null || item.m_equipped) return 0;
            if (player.GetInventory().GetEquippedItems().Contains(item)) return 0;
            int greed = Quote(t, item, count, out int pieces, out bool purseEmpty);
            if (pieces == 0 || greed <= 0)
            {
                player.Message(MessageHud.MessageType.Center, purseEmpty
                    ? EternalLocalization.T("trade.coins_spent", "He has spent his coins for today.")
                    : EternalLocalization.T("trade.no_value", "He won't pay anything for that."));
                return 0;
            }
            string kind = "";
            bool saved = ThorStoreTabs.PublicOn && PlayerMarket.Accepts(item, out kind);
            string prefab = PlayerMarket.PrefabOf(item); int quality = item.m_quality, variant = item.m_variant;
            // The pieces are taken before anything is paid or deposited, so a failed removal pays
            // nothing.
            if (!player.GetInventory().RemoveItem(item, pieces)) return 0;
            if (saved) PlayerMarket.Deposit(prefab, quality, variant, kind, pieces, greed);
            // paid in the picked currency where one is active, else in coins
            string payout = ThorCurrency.Active ? ThorCurrency.PayOut(player, greed) : null;
            // Anything but a currency payout goes through Pay; the message then names plain coins.
            if (payout == null) { Pay(player, greed); payout = greed + " coins"; }
            // valuables stay out of the daily tally and his purse
            if (item.m_shared.m_value <= 0)
            {
                // The tally is read again here, so it counts today's sale even if the day turned
                // after the quote.
                var paid = PaidToday(t);
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                paid[name] = (paid.TryGetValue(name, out int o) ? o : 0) + pieces;
                paid["*"] = (paid.TryGetValue("*", out int cap) ? cap : 0) + greed;
                WriteMap(t, PaidKey, paid);
            }
            player.Message(MessageHud.MessageType.Center, "Sold " + pieces + " " + Vault.Localize(item.m_shared.m_name) + " for " + payout + ".");
            return greed;
        }

        internal static void PayCoins(Player p, int coins)
        {
            Pay(p, coins);
        }

        /// <summary>With a coin purse, the coins go to the player's balance. Without one,
        /// coin items go into the inventory, dropped at the player's feet where it is full.</summary>
        static void Pay(Player p, int coins)
        {
            // With a coin purse the coins go to its balance and no items are made.
            if (CoinPurse.TakesCoins) { CoinPurse.AddToBalance(coins); return; }
            var prefab = CoinPurse.CoinPrefab();
            if (prefab == null) return;
            var inv = p.GetInventory();
            // Coins go out in stacks of the coin's stack size. Example: 250 coins with a stack
            // size of 100 give stacks of 100, 100 and 50.
            int max = Math.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            while (coins > 0)
            {
                var it = prefab.m_itemData.Clone();
                it.m_stack = Mathf.Min(max, coins);
                it.m_dropPrefab = prefab.gameObject;
                coins -= it.m_stack;
                // A stack that does not fit is dropped one step in front of the player, a little
                // above the ground.
                if (!inv.CanAddItem(it) || !inv.AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>
        /// Creature name to the earliest tier it spawns in; GameOrigins replaces it each time the
        /// raw table is rebuilt, and until then it is empty.
        /// </summary>
        internal static Dictionary<string, int> CreatureTiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
