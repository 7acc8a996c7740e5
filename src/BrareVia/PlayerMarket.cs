using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    // <summary>
    // The Players list in Thor's trade window (Source: Public): what players sold to him, kept in a stock with
    // its price and state (durability, quality, variant, modifiers, gems, crafter), and sold again, to anyone who
    // walks in.
    // </summary>
    internal static class PlayerMarket
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Markup;
        internal static ConfigEntry<int> MaxPerItem;
        internal static ConfigEntry<int> MaxRows;

        /// <summary>
        /// Prefab names sit between '|' in the saved lines. Limiting their characters keeps the
        /// fields separable.
        /// </summary>
        private static readonly Regex NameOk = new Regex(@"^[A-Za-z0-9_]{1,64}$", RegexOptions.Compiled);
        // what a sold piece carries: durability, maker's name and id, and the modifiers the other mods put on it
        private static readonly Regex ExtraOk = new Regex(@"^[A-Za-z0-9+/=:,~._-]{0,1600}$", RegexOptions.Compiled);
        private const string Kind = "playermarket";

        private static List<PlayerListing> _list = new List<PlayerListing>();
        private static bool _loaded;
        private const int MaxExtra = 1500;   // the biggest one encoded piece

        internal static bool On => Enabled != null && Enabled.Value;
        private static string FilePath => Path.Combine(EternalPaths.Dir, "Eternal_playermarket.txt");

        internal static void Apply()
        {
            var c = BrareViaPlugin.Instance.Config;
            Enabled = c.Bind("ThorMarket", "PlayersTabEnabled", false,
                EternalLocalization.ConfigText("The Players list in Thor's trade window (Source: Public): items that players sell to him are kept in a stock, " +
                "whole with their durability, maker and modifiers, and he sells them again there. Off: no Public choice, and nothing is added to the stock."));
            Markup = c.Bind("ThorMarket", "PlayersTabMarkup", 1.5f,
                new ConfigDescription(EternalLocalization.ConfigText("The Players tab: Thor sells a piece for what he paid for it times this. 1 = what he paid (never lower)."), new AcceptableValueRange<float>(1.0f, 10.0f)));
            MaxPerItem = c.Bind("ThorMarket", "PlayersTabMaxPerItem", 500,
                new ConfigDescription(EternalLocalization.ConfigText("The Players tab: the most pieces of one kind of item kept in stock. Anything over is not added."), new AcceptableValueRange<int>(1, 100000)));
            MaxRows = c.Bind("ThorMarket", "PlayersTabMaxRows", 300,
                new ConfigDescription(EternalLocalization.ConfigText("The Players tab: the most different kinds of item kept in stock."), new AcceptableValueRange<int>(10, 2000)));
            SharedMarket.Apply();   // the shared market: one player's sale is everyone's
        }

        internal static string PrefabOf(ItemDrop.ItemData i) =>
            i != null && i.m_dropPrefab != null ? i.m_dropPrefab.name : null;

        // the state a piece carries beyond its prefab, quality and variant: durability, maker and custom data.
        private static string B64(string x) => Convert.ToBase64String(Encoding.UTF8.GetBytes(x ?? ""));
        /// <summary>
        /// Bad base64 becomes "". ApplyExtra then skips an empty custom-data key.
        /// </summary>
        private static string UnB64(string x) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(x ?? "")); } catch { return ""; } }

        internal static string EncodeExtra(ItemDrop.ItemData i)
        {
            var parts = new List<string>();
            // Round-trip format in the invariant culture, so the durability reads back exactly on
            // any locale.
            if (i.m_shared.m_useDurability) parts.Add("d=" + i.m_durability.ToString("R", CultureInfo.InvariantCulture));
            // A zero id is not written, so the restored copy keeps the prefab's own value.
            if (i.m_crafterID != 0) parts.Add("ci=" + i.m_crafterID.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(i.m_crafterName)) parts.Add("cn=" + B64(i.m_crafterName));

            // The dungeon's own gem marks are in the custom data too; they are left out of the sale.
            var cd = i.m_customData == null ? null : i.m_customData.Where(kv => !IsOdinMark(kv.Key, kv.Value)).ToList();
            if (cd != null && cd.Count > 0)
                parts.Add("cd=" + string.Join(",", cd.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => B64(kv.Key) + ":" + B64(kv.Value))));
            return string.Join("~", parts);
        }

        internal static bool IsOdinMark(string key, string value)
        {
            // An empty key is never a mark. An entry with value "ANGELIC_INTRINSIC" is kept even
            // when its key names a stone or mark.
            if (string.IsNullOrEmpty(key) || string.Equals(value, "ANGELIC_INTRINSIC", StringComparison.Ordinal)) return false;
            foreach (var s in DivineStones.Stones) if (string.Equals(s.Item1, key, StringComparison.Ordinal)) return true;
            foreach (var m in DivineStones.Marks) if (string.Equals(m.Item1, key, StringComparison.Ordinal)) return true;
            return false;
        }

        // puts the saved state back on a fresh copy; durability is held within the item's own maximum
        private static void ApplyExtra(ItemDrop.ItemData it, string extra)
        {
            // Always starts from an empty dictionary, so no custom data from the prefab's copy
            // survives, even when extra is empty.
            it.m_customData = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(extra)) return;
            foreach (var part in extra.Split('~'))
            {
                // Only the first '=' separates key from value, because base64 values can end in
                // '=' padding.
                int eq = part.IndexOf('='); if (eq < 1) continue;
                string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                switch (k)
                {
                    case "d":
                        // The maximum is read after MakeItem has set quality, so the quality must
                        // stay assigned before ApplyExtra is called.
                        if (it.m_shared.m_useDurability && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                            it.m_durability = Mathf.Clamp(d, 0f, Mathf.Max(0f, it.GetMaxDurability()));
                        break;
                    case "ci": if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cid)) it.m_crafterID = cid; break;
                    case "cn": it.m_crafterName = UnB64(v); break;
                    case "cd":
                        foreach (var kv in v.Split(','))
                        {
                            // Base64 never contains ':' or ',', so these splits cannot cut inside
                            // a key or value.
                            var p2 = kv.Split(':');
                            // At most 64 custom entries are put back.
                            if (p2.Length == 2 && it.m_customData.Count < 64)
                            {
                                var key = UnB64(p2[0]); var val = UnB64(p2[1]);
                                // an old list entry may still carry the dungeon's gem marks: they are not put back
                                if (!IsOdinMark(key, val) && key.Length > 0) it.m_customData[key] = val;
                            }
                        }
                        break;
                }
            }
        }

        // whether Thor takes this piece for his stock, and what state is kept.
        internal static bool Accepts(ItemDrop.ItemData i, out string extra)
        {
            extra = "";
            if (!On || i == null || i.m_shared == null) return false;
            if (i.m_shared.m_questItem) return false;
            var prefab = PrefabOf(i);
            if (prefab == null || !NameOk.IsMatch(prefab)) return false;
            if (i.m_shared.m_name == CoinPurse.CoinName) return false;   // that's currency, it has its own sell
            try { extra = EncodeExtra(i); } catch { return false; }
            // MaxExtra stays under the 1600 that ExtraOk allows on load, so whatever is accepted
            // here also reads back.
            return extra.Length <= MaxExtra;   // a piece too heavy to deal with is not taken
        }

        internal static bool Accepts(ItemDrop.ItemData i) => Accepts(i, out _);

        // <summary>Asks that the whole world's market takes the sale (async when connected); where it doesn't,
        // takes it here. Sold pieces are for sale again whichever way.</summary>
        internal static void Deposit(string prefab, int quality, int variant, string extra, int pieces, int coinsPaid)
        {
            try
            {
                if (!On || pieces <= 0 || prefab == null || !NameOk.IsMatch(prefab)) return;
                // what Thor paid on the way in times the markup, at least a coin each, and no more than the cap.
                int each = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(1f, (float)coinsPaid / pieces) * Mathf.Max(1f, Markup.Value)), 1, MaxStack);
                extra = extra ?? "";
                // When the shared market takes the sale, no local row is made.
                if (SharedMarket.TryDeposit(prefab, quality, variant, extra, pieces, each)) return;
                DepositLocal(prefab, quality, variant, extra, pieces, each);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarket: adding to the stock: " + e.Message); }
        }

        // The upper cap on one piece's price.
        private const int MaxStack = 10_000_000;

        // <summary>The piece is added to the stock; a later sale of the same piece (same everything, crafter included)
        // adds its pieces to the row rather than making a second one.</summary>
        internal static void DepositLocal(string prefab, int quality, int variant, string extra, int pieces, int eachPrice)
        {
            try
            {
                if (!On || pieces <= 0 || prefab == null || !NameOk.IsMatch(prefab)) return;
                Load();
                extra = extra ?? "";
                var key = PlayerListing.KeyOf(prefab, Mathf.Max(1, quality), Mathf.Max(0, variant), extra);
                // Only local rows (no LotId) are merged. Any difference in the encoded state, such
                // as durability or crafter, makes a separate row.
                var row = _list.FirstOrDefault(x => x.LotId == null && x.Key == key);
                if (row == null)
                {
                    // When the stock is full, a new kind is not added. Existing rows can still
                    // grow.
                    if (_list.Count >= MaxRows.Value) return;
                    row = new PlayerListing { Prefab = prefab, Quality = Mathf.Max(1, quality), Variant = Mathf.Max(0, variant), Extra = extra, Stack = 0, Each = eachPrice };
                    _list.Add(row);
                }
                // Pieces beyond MaxPerItem are not added to the row.
                int room = Mathf.Max(0, MaxPerItem.Value - row.Stack);
                int add = Mathf.Min(pieces, room);
                if (add <= 0) return;
                // The sum is in long because a price up to MaxStack times a stack up to 100000
                // exceeds an int.
                long total = (long)row.Each * row.Stack + (long)eachPrice * add;   // as long as two stacks at a time
                row.Stack += add;
                // The stored price is the rounded-up average over all pieces in the row. For
                // example, 3 in stock at 10 plus 1 more at 13 gives a total of 43 over 4 pieces,
                // so each becomes (43 + 3) / 4 = 11. Stack is at least add here, so the division
                // never meets zero.
                row.Each = Mathf.Clamp((int)((total + row.Stack - 1) / row.Stack), 1, MaxStack);   // the average of what was paid, at least a coin
                Save();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarket: adding to the stock: " + e.Message); }
        }

        internal static List<PlayerListing> Snapshot()
        {
            Load();   // copies of the stock on disc, then the world's market lots
            // These are copies, so the list view cannot change the stored rows.
            var kept = _list.Select(x => new PlayerListing { Prefab = x.Prefab, Quality = x.Quality, Variant = x.Variant, Stack = x.Stack, Each = x.Each, Extra = x.Extra }).ToList();
            kept.AddRange(SharedMarket.Lots());
            return kept;
        }

        // <summary>Takes up to <paramref name="want"/> of a row's pieces for a buyer, and says what each cost.</summary>
        internal static int Take(string key, int want, out int each)
        {
            each = 0;
            try
            {
                Load();
                var row = _list.FirstOrDefault(x => x.Key == key);
                if (row == null || want <= 0) return 0;
                int got = Mathf.Min(want, row.Stack);
                each = row.Each;
                row.Stack -= got;
                // An empty row is dropped, so it no longer counts toward MaxRows.
                if (row.Stack <= 0) _list.Remove(row);
                Save();
                return got;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarket: taking from the stock: " + e.Message); return 0; }
        }

        // after a cancel: what had been taken is back in the stock
        internal static void PutBack(PlayerListing l, int pieces)
        {
            try
            {
                if (l == null || pieces <= 0) return;
                Load();
                var row = _list.FirstOrDefault(x => x.Key == l.Key);
                // The row may have been removed when Take emptied it, so it is rebuilt from the
                // listing's own fields.
                if (row == null) { row = new PlayerListing { Prefab = l.Prefab, Quality = l.Quality, Variant = l.Variant, Extra = l.Extra ?? "", Stack = 0, Each = Mathf.Max(1, l.Each) }; _list.Add(row); }
                row.Stack += pieces;
                Save();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarket: putting back: " + e.Message); }
        }

        // the coins a lot costs: the purse first, then the coins carried
        internal static bool CanPay(Player p, long coins)
        {
            // Charge works in int, so larger sums are refused here rather than overflowing.
            if (p == null || coins <= 0 || coins > int.MaxValue) return false;
            return (long)CoinPurse.Spendable(p) + CoinPurse.BagCoins(p) >= coins;
        }

        internal static bool Charge(Player p, long coins)
        {
            if (p == null || coins <= 0 || coins > int.MaxValue) return false;
            int need = (int)coins;
            // Both sources are checked together before anything is removed.
            if ((long)CoinPurse.Spendable(p) + CoinPurse.BagCoins(p) < need) return false;
            // The purse may cover less than needed. What it paid is given back below if the
            // carried coins cannot make up the rest.
            int fromPurse = CoinPurse.PayFromPurse(p, need);
            int rest = need - fromPurse;
            if (rest > 0)
            {
                // the rest out of what is carried: nothing is removed until the whole amount is there
                if (CoinPurse.BagCoins(p) < rest) { if (fromPurse > 0) ThorMarket.PayCoins(p, fromPurse); return false; }
                p.GetInventory().RemoveItem(CoinPurse.CoinName, rest, -1, true);
            }
            return true;
        }

        // the stocked piece, almost the same as when it was sold: quality, variant, durability and maker, and what
        // the other mods put on it, as far as they carried them
        internal static ItemDrop.ItemData MakeItem(PlayerListing l, int stack)
        {
            try
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(l.Prefab) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) return null;
                var it = drop.m_itemData.Clone();
                it.m_stack = Mathf.Max(1, stack);
                it.m_quality = Mathf.Max(1, l.Quality);
                it.m_variant = Mathf.Max(0, l.Variant);
                it.m_dropPrefab = prefab;
                ApplyExtra(it, l.Extra);
                return it;
            }
            catch { return null; }
        }

        private static void Load()
        {
            if (_loaded) return;
            // This is set before reading, so a missing, refused or unreadable file leaves an empty
            // stock for the session and is not read again. The next Save writes a new file from
            // memory.
            _loaded = true;
            _list = new List<PlayerListing>();
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return;
                var nameLines = new List<string>();   // signed with "seal=" as the last line
                string sealValue = null;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var s = raw.Trim();
                    if (s.StartsWith("item=", StringComparison.Ordinal)) nameLines.Add(s);
                    else if (s.StartsWith("seal=", StringComparison.Ordinal)) sealValue = s.Substring(5).Trim();
                }
                // The seal is checked over the trimmed item lines joined by "\n", the same text
                // Save signs as its body. A change to the line format on one side must be matched
                // on the other. The header comment and blank lines are not signed.
                string named = string.Join("\n", nameLines);
                if (sealValue == null || !Seal.FixedEquals(sealValue, Seal.SignText(Kind, named)))
                { Seal.SetAside(path, sealValue == null ? "it has no seal" : "it was changed by hand"); return; }
                foreach (var s in nameLines)
                {
                    // item=prefab|quality|variant|stack|price|state   or   item=prefab|quality|variant|stack|price
                    var f = s.Substring(5).Split('|');
                    if (f.Length != 5 && f.Length != 6) continue;
                    if (!NameOk.IsMatch(f[0])) continue;
                    // out-of-range numbers are turned away
                    if (!int.TryParse(f[1], out var q) || !int.TryParse(f[2], out var v) ||
                        !int.TryParse(f[3], out var n) || !int.TryParse(f[4], out var e) ||
                        q < 1 || q > 20 || v < 0 || v > 100 || n < 1 || n > 100000 || e < 1 || e > MaxStack) continue;
                    string extra = f.Length == 6 ? f[5] : "";
                    if (!ExtraOk.IsMatch(extra)) continue;   // a hand-edited state is not trusted
                    // The same 2000 as the highest MaxRows setting.
                    if (_list.Count >= 2000) break;
                    _list.Add(new PlayerListing { Prefab = f[0], Quality = q, Variant = v, Stack = n, Each = e, Extra = extra });
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarket: reading the stock: " + e.Message); }
        }

        private static void Save()
        {
            try
            {
                var lines = _list.Select(x => "item=" + x.Prefab + "|" + x.Quality + "|" + x.Variant + "|" + x.Stack + "|" + x.Each + "|" + x.Extra).ToList();
                string body = string.Join("\n", lines);
                string full = "# Eternal: what players sold to Thor (the Players tab). Sealed: changed by hand, it is refused.\n"
                            + body + (lines.Count > 0 ? "\n" : "") + "seal=" + Seal.SignText(Kind, body) + "\n";
                string path = FilePath, tmp = path + ".tmp";
                // The full text is written to a side file first, so a failure mid-write leaves the
                // previous stock file whole.
                File.WriteAllText(tmp, full);
                File.Copy(tmp, path, true);   // not Move: that one cannot overwrite on this runtime
                File.Delete(tmp);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarket: saving the stock: " + e.Message); }
        }
    }

    // <summary>Puts the stock into Thor's store under the Players choice.</summary>
    internal static class PlayerMarketUI
    {
        private const int MaxRows = 120;
        private static readonly List<PlayerListing> _shown = new List<PlayerListing>();
        private static string _selKey;

        internal static bool HasPick => _selKey != null && _shown.Any(x => x.Key == _selKey);

        internal static void Reset() { _selKey = null; _shown.Clear(); }

        internal static void Fill(StoreGui gui)
        {
            var root = Fast.Field<RectTransform>(gui, "m_listRoot");
            var template = Fast.Field<GameObject>(gui, "m_listElement");
            var items = Fast.Field<List<GameObject>>(gui, "m_itemList");
            float spacing = Fast.Field<float>(gui, "m_itemSpacing");
            float baseSize = Fast.Field<float>(gui, "m_itemlistBaseSize");
            if (root == null || template == null || items == null) return;
            if (spacing <= 0f) spacing = 64f;
            foreach (var old in items) if (old != null) UnityEngine.Object.Destroy(old);
            items.Clear();
            _shown.Clear();
            foreach (var l in PlayerMarket.Snapshot())
            {
                // A single-piece copy is enough to test name and kind. Rows whose prefab no longer
                // exists are skipped.
                var it = PlayerMarket.MakeItem(l, 1);
                if (it == null || it.m_shared == null) continue;
                if (!ThorStoreTabs.Matches(it.m_shared.m_name, l.Prefab)) continue;
                if (ThorStoreTabs.Filtering && !ItemKinds.Matches(it, ThorStoreTabs.Kind)) continue;
                _shown.Add(l);
                if (_shown.Count >= MaxRows) break;
            }
            // The selection is cleared when its row is filtered out or gone, so HasPick and
            // BuySelected never act on a hidden row.
            if (_selKey != null && !_shown.Any(x => x.Key == _selKey)) _selKey = null;
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, _shown.Count * spacing));
            for (int i = 0; i < _shown.Count; i++)
            {
                var l = _shown[i];
                var it = PlayerMarket.MakeItem(l, l.Stack);
                var go = UnityEngine.Object.Instantiate(template, root);
                go.SetActive(true);
                if (go.transform is RectTransform r) r.anchoredPosition = new Vector2(0f, i * -spacing);
                long lotCost = (long)l.Each * l.Stack;   // long: stack times a per-piece price outgrows an int at several thousand coins up
                var icon = ThorStoreTabs.Find(go.transform, "icon")?.GetComponent<UnityEngine.UI.Image>();
                if (icon != null) { try { icon.sprite = it.GetIcon(); } catch { } icon.color = Color.white; }
                string line = Vault.Localize(it.m_shared.m_name) + (l.Quality > 1 ? " Q" + l.Quality : "")
                              + (l.Stack > 1 ? " x" + l.Stack : "");
                ThorStoreTabs.SetText(ThorStoreTabs.Find(go.transform, "name"), line, Color.white);
                ThorStoreTabs.SetText(ThorStoreTabs.Find(go.transform, "price"), lotCost > 99_999_999 ? "99999999+" : lotCost.ToString());
                ThorCurrency.SetRowIcon(go.transform, false);
                var tip = go.GetComponent<UITooltip>();
                if (tip != null)
                {
                    tip.m_topic = it.m_shared.m_name;
                    string note = string.Format("\n\nFrom a player. {0} coins each, {1} in stock." + "\nClick: buy by the amount button (Shift: one).", l.Each, l.Stack);
                    try { tip.m_text = it.GetTooltip(-1) + note; } catch { tip.m_text = note; }
                }
                var btn = go.GetComponent<UnityEngine.UI.Button>();
                // The index is copied so each button's closure keeps its own row.
                if (btn != null) { int idx = i; btn.onClick.RemoveAllListeners(); btn.onClick.AddListener(() => Pick(idx)); }
                var sel = ThorStoreTabs.Find(go.transform, "selected");
                if (sel != null) sel.gameObject.SetActive(l.Key == _selKey);
                items.Add(go);
            }
            ThorStoreTabs.UpdateCoins(gui);
        }

        internal static void Pick(int index)
        {
            var gui = StoreGui.instance;
            var items = gui != null ? Fast.Field<List<GameObject>>(gui, "m_itemList") : null;
            if (items == null) return;
            // An index outside the shown rows clears the selection.
            _selKey = index >= 0 && index < _shown.Count ? _shown[index].Key : null;
            for (int i = 0; i < items.Count; i++)
            {
                var sel = items[i] != null ? ThorStoreTabs.Find(items[i].transform, "selected") : null;
                if (sel != null) sel.gameObject.SetActive(i == index && _selKey != null);
            }
        }

        // <summary>Buys the selected lot: the amount button's count, capped at what is in stock; pieces short of
        // that are cancelled and the coins back. The lot is remade from the stored state, so what was bought is
        // what was sold on.</summary>
        internal static void BuySelected()
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null) return;
                var l = _selKey != null ? _shown.FirstOrDefault(x => x.Key == _selKey) : null;
                if (l == null) { p.Message(MessageHud.MessageType.Center, "Pick something to buy."); return; }
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                int want = Mathf.Clamp(ThorStoreTabs.AmountFor(l.Stack, shift), 1, l.Stack);
                // the chosen amount cannot cost more than an int holds, or the cost could not be charged
                if ((long)l.Each * want > int.MaxValue) want = Mathf.Max(1, int.MaxValue / l.Each);
                string key = l.Key;   // taken above: the stock may have changed since the row was drawn
                var proto = PlayerMarket.MakeItem(l, 1);
                if (proto == null || proto.m_shared == null) { p.Message(MessageHud.MessageType.Center, "That item is not in this game any more."); return; }
                if (l.LotId != null)   // a shared lot: settle with the world's market
                {
                    if (SharedMarket.Busy) { p.Message(MessageHud.MessageType.Center, "One moment, the market is busy."); return; }
                    long cost = (long)l.Each * want;
                    if (!PlayerMarket.CanPay(p, cost)) { p.Message(MessageHud.MessageType.Center, "You need " + cost + " coins."); return; }
                    // The coins are taken before the claim is sent. The callback must return them
                    // in full or in part, depending on how many pieces the market actually gave.
                    if (!PlayerMarket.Charge(p, cost)) { p.Message(MessageHud.MessageType.Center, "You need " + cost + " coins."); return; }  // its purse/bag mix
                    var lot = l; int wanted = want;
                    p.Message(MessageHud.MessageType.Center, "Buying...");
                    SharedMarket.Claim(lot, wanted, (n, msg) =>
                    {
                        // The callback may run later, so the player is fetched again rather than
                        // using p.
                        var pp = Player.m_localPlayer;
                        if (n <= 0) { if (pp != null) { ThorMarket.PayCoins(pp, (int)cost); pp.Message(MessageHud.MessageType.Center, msg ?? "It was just sold."); } return; }
                        if (pp == null) { BrareViaPlugin.Log.LogWarning("PlayerMarketUI: bought a shared lot but the player is gone."); return; }
                        // For example, 10 wanted at 50 each costs 500. If 7 are claimed, 500 - 350
                        // = 150 comes back.
                        if (n < wanted) ThorMarket.PayCoins(pp, (int)(cost - (long)lot.Each * n));   // what was not bought, back
                        Give(pp, lot, n, proto);
                        pp.Message(MessageHud.MessageType.Center, "Bought " + n + " " + Vault.Localize(proto.m_shared.m_name) + " for " + ((long)lot.Each * n) + " coins.");
                        Refresh();
                    });
                    return;
                }
                // how much of this row is still in the stock NOW (take it all, at once)
                int got = PlayerMarket.Take(key, want, out int each);
                if (got <= 0) { p.Message(MessageHud.MessageType.Center, "It was just sold."); Refresh(); return; }
                long total = (long)each * got;
                if (!PlayerMarket.Charge(p, total)) { PlayerMarket.PutBack(l, got); p.Message(MessageHud.MessageType.Center, "You need " + total + " coins."); Refresh(); return; }
                Give(p, l, got, proto);
                string name = Vault.Localize(proto.m_shared.m_name);
                p.Message(MessageHud.MessageType.Center, "Bought " + got + " " + name + " for " + total + " coins.");
                Refresh();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlayerMarketUI: buying: " + e); }
        }

        private static void Give(Player p, PlayerListing l, int got, ItemDrop.ItemData proto)
        {
            var inv = p.GetInventory();
            int rem = got, maxStack = Mathf.Max(1, proto.m_shared.m_maxStackSize);
            while (rem > 0)
            {
                var it = PlayerMarket.MakeItem(l, Mathf.Min(maxStack, rem));
                if (it == null) break;
                // MakeItem always gives a stack of at least 1, so the loop always ends.
                rem -= it.m_stack;
                // Whatever does not fit in the inventory is dropped in front of the player.
                if (!inv.CanAddItem(it, -1) || !inv.AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
        }

        private static void Refresh()
        {
            string keep = _selKey;
            ThorMarket.Refill();   // the list may have gone out: the selection must not outlive its row
            // The selection is kept only if its row was drawn again.
            _selKey = keep != null && _shown.Any(x => x.Key == keep) ? keep : null;
        }
    }
}
