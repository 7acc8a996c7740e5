using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia {
  // Thor's stand can charge, or pay out, in items from a configured list instead of coins.
  // Each entry is an item prefab name, optionally with a fixed worth in coins; without one the
  // worth is Haldor's price for it plus CurrencyMarkup. An empty list means coins only.
  internal static class ThorCurrency {
    // one list per tab: Buy and Sell
    internal static ConfigEntry<string> Currencies;
    internal static ConfigEntry<string> SellCurrencies;
    internal static ConfigEntry<float> Markup;
    // each tab keeps its own selection: 0 = coins, then down that tab's list
    private static int _buyIndex, _sellIndex;

    private static int Index {
      get => ThorStoreTabs.SellTab ? _sellIndex : _buyIndex;
      set {
        if (ThorStoreTabs.SellTab) _sellIndex = value;
        else _buyIndex = value;
      }
    }

    public static void Apply(Harmony h) {
      ConfigFile cfg = BrareViaPlugin.Instance.Config;
      Currencies = cfg.Bind("ThorMarket", "Currencies", "Thunderstone",
        EternalLocalization.ConfigText("Buy tab: other things you can pay Thor with besides coins (item prefab names, commas; Name:coins sets a fixed worth). Empty = coins only."));
      SellCurrencies = cfg.Bind("ThorMarket", "SellCurrencies",
        "PT_AzuriteDust:0.5, PT_DivineAzuriteDust:10, PT_CorruptedAzuriteDust:100",
        EternalLocalization.ConfigText("Sell tab: other things Thor can pay you in besides coins (Name:coins = fixed worth of one, e.g. PT_AzuriteDust:0.5 = Path of Valheiman's magic Azurite dust at half a coin (2 dust per coin), PT_DivineAzuriteDust:10 = Divine Azurite dust (from its Azurite Kiln) at 10 coins, PT_CorruptedAzuriteDust:100 = Corrupted Azurite dust at 100; a name alone = Haldor's price plus CurrencyMarkup). Items not in the game are skipped. Empty = coins only."));
      // The config file value wins over the default, so earlier default lists are reset by hand
      // to pick the new default up
      if (SellCurrencies.Value == "PT_DivineAzurite:10" || SellCurrencies.Value == "PT_DivineAzurite:10, PT_CorruptedAzurite:100")
        SellCurrencies.Value = (string)SellCurrencies.DefaultValue;
      // Reset for the other earlier default as well.
      if (SellCurrencies.Value == "PT_DivineAzuriteDust:10, PT_CorruptedAzuriteDust:100")
        SellCurrencies.Value = (string)SellCurrencies.DefaultValue;
      Markup = cfg.Bind("ThorMarket", "CurrencyMarkup", 3f,
        EternalLocalization.ConfigText("What one of a currency is worth: Haldor's price for it plus this share (3 = +300%: a 50-coin Thunderstone is worth 200 coins)."));
      // Positions in the list can shift, so the tab goes back to coins; cached worths are dropped
      // so they are worked out again.
      Currencies.SettingChanged += (s, e) => { _buyIndex = 0; _worth.Clear(); };
      SellCurrencies.SettingChanged += (s, e) => { _sellIndex = 0; _worth.Clear(); };
      Markup.SettingChanged += (s, e) => _worth.Clear();

      // The counter reads the player's amount of the picked thing
      MethodInfo count = AccessTools.Method(typeof(StoreGui), "GetPlayerCoins");
      // Running last lets this count replace whatever earlier postfixes returned.
      if (count != null) h.SafePatch(count, null, new HarmonyMethod(typeof(ThorCurrency), nameof(CoinsPostfix)) { priority = Priority.Last }, null, null);

      // A purchase runs at a price of zero and is then paid in the picked thing
      MethodInfo buy = AccessTools.Method(typeof(StoreGui), "BuySelectedItem");
      // The prefix runs first so other prefixes already see the zeroed price; the finalizer runs
      // even when the purchase throws, so the price is always put back.
      if (buy != null) h.SafePatch(buy,
        new HarmonyMethod(typeof(ThorCurrency), nameof(BuyPrefix)) { priority = Priority.First },
        null,
        null,
        new HarmonyMethod(typeof(ThorCurrency), nameof(BuyFinalizer)));

      // Every row shows its price in the other currencies, in its tooltip and under its price
      MethodInfo fill = AccessTools.Method(typeof(StoreGui), "FillList");
      if (fill != null) h.SafePatch(fill, null, new HarmonyMethod(typeof(ThorCurrency), nameof(FillPostfix)) { priority = Priority.Last }, null, null);
    }

    // "NAME" / "NAME:coins"; unknown names are skipped
    private static List<(string name, float fixedWorth)> Entries() => Entries(ThorStoreTabs.SellTab ? SellCurrencies : Currencies);

    private static List<(string name, float fixedWorth)> Entries(ConfigEntry<string> source) {
      List<(string, float)> result = new List<(string, float)>();
      if (source == null) return result;
      foreach (string raw in (source.Value ?? "").Split(',')) {
        string[] parts = raw.Trim().Split(':');
        string prefab = parts[0].Trim();
        // Names the game does not know are skipped, so list positions depend on ObjectDB being
        // loaded.
        if (prefab.Length == 0 || Drop(prefab) == null) continue;
        float fixedWorth = 0f;
        // A missing or unparsable worth leaves 0, and so does a negative one in effect, since only
        // a worth above 0 counts as fixed. The invariant culture keeps "0.5" valid in every
        // locale.
        if (parts.Length > 1) float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out fixedWorth); // 0 = worth from the prices
        result.Add((prefab, fixedWorth));
      }
      return result;
    }

    /// <summary>
    /// Index n picks entry n - 1 of this list.
    /// </summary>
    internal static List<string> List() => Entries().Select(e => e.name).ToList();

    // the localized name of a currency, or its prefab name
    private static string CurrencyLabel(string prefab) {
      // Falls back to the prefab name when the item cannot be resolved.
      try { return Vault.Localize(Drop(prefab).m_itemData.m_shared.m_name); }
      catch { return prefab; }
    }

    // A coin price in every buy currency (rounded up, at least one)
    internal static string AllBuyPriceText(int coins) {
      if (coins <= 0) return "";
      List<string> parts = new List<string> { $"Coins: {coins}" };
      foreach (var (name, _) in Entries(Currencies))
        parts.Add($"{CurrencyLabel(name)}: {Mathf.Max(1, Mathf.CeilToInt(coins / Worth(name, false)))}");
      return "Thor price in all currencies:\n" + string.Join("\n", parts);
    }

    // Every currency listed on either tab, without repeats; names not in the game are skipped
    internal static List<string> AllCurrencies() {
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      List<string> result = new List<string>();
      foreach (ConfigEntry<string> source in new[] { Currencies, SellCurrencies }) {
        if (source == null) continue;
        foreach (string raw in (source.Value ?? "").Split(',')) {
          string prefab = raw.Trim().Split(':')[0].Trim();
          if (prefab.Length == 0 || seen.Contains(prefab) || Drop(prefab) == null) continue;
          seen.Add(prefab);
          result.Add(prefab);
        }
      }
      return result;
    }

    /// <summary>
    /// Null when ObjectDB is not there yet, the name is unknown or the lookup throws.
    /// </summary>
    internal static ItemDrop Drop(string prefab) {
      try { return ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>(); }
      catch { return null; }
    }

    internal static string Picked {
      get {
        int i = Index;
        if (i <= 0) return null;
        List<string> names = List();
        // A selection beyond the list, after the list shrank or an item stopped resolving, falls
        // back to coins.
        if (i > names.Count) { Index = 0; return null; }
        return names[i - 1];
      }
    }

    internal static string PickedName => Picked == null ? "Coins" : Vault.Localize(Drop(Picked).m_itemData.m_shared.m_name);

    internal static void Next() {
      int n = List().Count;
      // With two currencies the selection cycles 0, 1, 2, 0.
      Index = n == 0 ? 0 : (Index + 1) % (n + 1);   // 0 = coins, then down the list
      // the offers are recharged whenever the currency changes
      ThorMarket.Refill();
    }

    internal static bool Active =>
      Picked != null && StoreGui.instance is var gui && gui != null && StoreGui.IsVisible()
      && ThorMarket.IsThor(Fast.Field<Trader>(gui, "m_trader"));

    // What one of a currency is worth in coins: a fixed worth from the list, or else Haldor's
    // price for it (Thor's own price if Haldor has none, 50 if nobody sells it) plus
    // CurrencyMarkup. Cached until the config changes, but only once the scene is there.
    private static readonly Dictionary<string, float> _worth = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    internal static float Worth(string prefab) => Worth(prefab, ThorStoreTabs.SellTab);

    internal static float Worth(string prefab, bool selling) {
      (string, float fixedWorth) listed = Entries(selling ? SellCurrencies : Currencies).FirstOrDefault(e => e.name.Equals(prefab, StringComparison.OrdinalIgnoreCase));
      // A fixed worth skips the cache, the markup and the floor of one, so it can be below a coin,
      // e.g. 0.5 for two pieces per coin.
      if (listed.fixedWorth > 0) return listed.fixedWorth;    // "Name:coins" sets a fixed value
      // The cache is keyed by name only, which holds because only fixed worths differ per tab and
      // those return above.
      if (_worth.TryGetValue(prefab, out float cached)) return cached;
      float buy = 0f;
      string source = "";
      try {
        Trader.TradeItem buyBack = ZNetScene.instance?.GetPrefab("Haldor")?.GetComponent<Trader>()?.m_items?.
          FirstOrDefault(x => x?.m_prefab != null && x.m_prefab.gameObject.name.Equals(prefab, StringComparison.OrdinalIgnoreCase));
        // Per-piece price: a price of 50 for a stack of 5 gives 10.
        if (buyBack != null && buyBack.m_price > 0) { buy = (float)buyBack.m_price / Mathf.Max(1, buyBack.m_stack); source = "Haldor's price"; }
        if (buy <= 0 && ThorMarket.Goods().TryGetValue(prefab, out ThorMarket.Good g) && g.Amount > 0) {
          buy = (float)g.Price / g.Amount;
          source = "Thor's own price";
        }
      } catch { }
      if (buy <= 0) { buy = 50f; source = "a guess (nobody sells it)"; }
      // A negative markup counts as zero and the worth is at least one coin, e.g. 50 * (1 + 3) =
      // 200.
      cached = Mathf.Max(1f, buy * (1f + Mathf.Max(0f, Markup.Value)));
      // Before the scene exists Haldor cannot be looked up, so the fallback of 50 is returned but
      // not stored.
      if (ZNetScene.instance != null) {  // never cache before we actually looked
        _worth[prefab] = cached;
        BrareViaPlugin.Log.LogInfo($"ThorCurrency: one {prefab} is worth {cached:0.#} coins at Thor ({source} {buy:0.#} + {Markup.Value:P0}).");
      }
      return cached;
    }

    internal static int Convert(int coins) {
      string prefab = Picked;
      if (prefab == null) return coins;
      // Example: 250 coins at a worth of 200 is 1.25, charged as 2.
      return Mathf.Max(1, Mathf.CeilToInt(coins / Worth(prefab)));  // round up: a shortcut is never given
    }

    // How many of the picked thing the player has, inventory plus pouch
    internal static int Have() {
      string prefab = Picked;
      Player player = Player.m_localPlayer;
      if (prefab == null || player == null) return 0;
      int n = 0;
      // An unknown item leaves the inventory count at 0; the pouch is still counted.
      try { n = player.GetInventory().CountItems(Drop(prefab).m_itemData.m_shared.m_name); } catch { }
      return n + ThunderPouch.SpendableOf(prefab);
    }

    // Takes the charge, pouch first, then loose pieces from the inventory
    private static bool Take(int n) {
      string prefab = Picked;
      Player player = Player.m_localPlayer;
      // Asking for nothing succeeds; with no picked thing or no player any real charge fails.
      if (prefab == null || player == null || n <= 0) return n <= 0;
      // The whole amount is checked first so the pouch is never drained for a charge that cannot
      // be met.
      if (Have() < n) return false;
      // PayOf returns how many it took from the pouch; the inventory covers what is left.
      n -= ThunderPouch.PayOf(prefab, n);
      if (n > 0) player.GetInventory().RemoveItem(Drop(prefab).m_itemData.m_shared.m_name, n);
      return true;
    }

    // what a figure of coins is in the picked thing
    internal static float InCurrency(int coins) => Picked != null ? coins / Worth(Picked) : coins;

    // A sum of coins as whole pieces of the picked thing plus the coins left under one piece
    internal static void Split(int coins, out int pieces, out int rest) {
      pieces = 0; rest = coins;
      string prefab = Picked;
      if (prefab == null || coins <= 0) return;
      float worth = Worth(prefab);
      pieces = Mathf.FloorToInt(coins / worth);
      // Example: 25 coins at a worth of 10 give 2 pieces and 5 coins. The rest is measured from
      // the rounded-up value of the pieces, so it never goes below zero.
      rest = Mathf.Max(0, coins - Mathf.CeilToInt(pieces * worth));
    }

    // Pays a sum out in the picked thing: pouch first, then loose pieces into the inventory
    // (dropped at the player's feet when they do not fit), then the coins left under a piece
    internal static string PayOut(Player p, int coins) {
      string prefab = Picked;
      if (prefab == null || p == null || coins <= 0) return null;
      Split(coins, out int pieces, out int rest);
      int left = pieces;
      left -= ThunderPouch.GiveOf(prefab, left);
      ItemDrop drop = Drop(prefab);
      if (left > 0 && drop != null) {
        Inventory inv = p.GetInventory();
        // A stack size of at least one keeps the loop moving.
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (left > 0) {
          ItemDrop.ItemData piece = drop.m_itemData.Clone();
          piece.m_stack = Mathf.Min(max, left);
          piece.m_dropPrefab = drop.gameObject;
          // The pieces count as paid whether they fit or are dropped.
          left -= piece.m_stack;
          if (inv.CanAddItem(piece) && inv.AddItem(piece)) continue;
          // What does not fit is dropped a step in front of the player and a little above the
          // ground.
          ItemDrop.DropItem(piece, piece.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }
      }
      // the part under one piece is paid in coins
      if (rest > 0) ThorMarket.PayCoins(p, rest);
      string name = PickedName;
      return pieces <= 0 ? $"{rest} coins (less than one {name})"
        : rest <= 0 ? $"{pieces} {name}"
        : $"{pieces} {name} and {rest} coins";
    }

    // The counter shows how many of the picked thing the player has
    private static void CoinsPostfix(ref int __result) {
      // On any error the game's own coin count stays.
      try { if (Active) __result = Have(); } catch { }
    }

    // The selected offer's price is parked at zero while the game buys it, and the amount the
    // player has of the bought item is noted to see whether the purchase went through
    private static bool BuyPrefix(out (Trader.TradeItem item, int price, string name, int had) __state) {
      __state = default;
      try {
        if (!Active) return true;
        StoreGui gui = StoreGui.instance;
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = Fast.Field<Trader.TradeItem>(gui, "m_selectedItem");
        if (item?.m_prefab == null || player == null) return true;
        int price = item.m_price;
        // The price is compared and later taken as a count of the picked thing, not as coins.
        if (Have() < price) {
          player.Message(MessageHud.MessageType.Center, $"You need {price} {PickedName}.");
          // Returning false skips the game's purchase; the state stays default, so the finalizer
          // does nothing.
          return false;
        }
        string name = item.m_prefab.m_itemData.m_shared.m_name;
        __state = (item, price, name, player.GetInventory().CountItems(name));
        // With a zero price the game's own coin charge takes nothing, so the only charge is the
        // one the finalizer takes in the picked thing.
        item.m_price = 0;
      } catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorCurrency: buying: " + e.Message); }
      return true;
    }

    // Puts the price back and, when the item arrived, takes the price in the picked thing
    private static Exception BuyFinalizer(Exception __exception, (Trader.TradeItem item, int price, string name, int had) __state) {
      // A default state means the prefix did not zero a price, so there is nothing to restore or
      // charge.
      if (__state.item == null) return __exception;
      try {
        // The price is restored before anything else that could throw, so the offer never stays at
        // zero.
        __state.item.m_price = __state.price;
        Player player = Player.m_localPlayer;
        // The charge is taken only when the count of the bought item rose, so a purchase the game
        // refused costs nothing.
        if (player != null && player.GetInventory().CountItems(__state.name) > __state.had && !Take(__state.price))
          BrareViaPlugin.Log.LogWarning($"ThorCurrency: could not take {__state.price} {Picked} after a purchase.");
        ThorMarket.Refill();
      } catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorCurrency: paying: " + e.Message); }
      // Returning the incoming exception passes the game's own error on unchanged, or none.
      return __exception;
    }

    // On the market's buy list: the picked thing's icon on every row, and each known offer's
    // price in all currencies in its tooltip and under its price
    private static void FillPostfix(StoreGui __instance) {
      try {
        // Only the market's buy list gets this, not the sell or players views.
        if (!ThorMarket.IsMarket(__instance != null ? Fast.Field<Trader>(__instance, "m_trader") : null) || ThorStoreTabs.SellMode || ThorStoreTabs.PlayersMode) return;
        List<GameObject> rows = Fast.Field<List<GameObject>>(__instance, "m_itemList");
        if (rows == null) return;
        if (Active) {
          Sprite icon = null;
          try { icon = Drop(Picked).m_itemData.GetIcon(); } catch { }
          if (icon != null) {
            foreach (GameObject row in rows) {
              Image coin = row != null ? RowCoinIcon(row.transform) : null;
              if (coin != null) { coin.sprite = icon; coin.preserveAspect = true; }
            }
          }
        }
        Dictionary<string, ThorMarket.Good> goods = ThorMarket.Goods();
        float factor = ThorQuests.PriceFactor;
        foreach (GameObject row in rows) {
          if (row == null) continue;
          UITooltip tip = row.GetComponent<UITooltip>() ?? row.GetComponentInChildren<UITooltip>(true);
          string shown = ThorStoreTabs.GetText(ThorStoreTabs.Find(row.transform, "name"));
          string topic = tip != null ? tip.m_topic : null;
          if (string.IsNullOrEmpty(shown) && string.IsNullOrEmpty(topic)) continue;
          ThorMarket.Good good = goods.Values.FirstOrDefault(g => {
            if (g?.Drop == null) return false;
            string token = g.Drop.m_itemData.m_shared.m_name;
            string local = Vault.Localize(token);
            return string.Equals(topic, token, StringComparison.OrdinalIgnoreCase)
              || string.Equals(topic, local, StringComparison.OrdinalIgnoreCase)
              || string.Equals(shown, local, StringComparison.OrdinalIgnoreCase)
              || !string.IsNullOrEmpty(shown) && shown.StartsWith(local + " x", StringComparison.OrdinalIgnoreCase);
          });
          if (good == null || tip == null) continue;
          string text = tip.m_text ?? "";
          // The block from an earlier fill is cut off first so repeated fills do not stack it.
          int cut = text.IndexOf("\n\nThor price in all currencies:", StringComparison.Ordinal);
          if (cut >= 0) text = text.Substring(0, cut);
          // Example: a price of 40 at a factor of 1.25 shows as 50; never below one.
          int price = Mathf.Max(1, Mathf.RoundToInt(good.Price * factor));
          // Skip(1) drops the header AllBuyPriceText adds, since the same header is written just
          // before.
          tip.m_text = text + "\n\nThor price in all currencies:\n" + string.Join("\n", AllBuyPriceText(price).Split('\n').Skip(1));
          SetRowAlt(row.transform, BuyAltText(price));
        }
      } catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorCurrency: showing all item prices: " + e.Message); }
    }

    // A coin offer in every sell currency: whole pieces plus the coins left under one
    internal static string AllSellPriceText(int coins) {
      if (coins <= 0) return "";
      List<string> parts = new List<string> { $"Coins: {coins}" };
      foreach (var (name, _) in Entries(SellCurrencies)) {
        float worth = Worth(name, true);
        int pieces = Mathf.FloorToInt(coins / worth);
        int rest = Mathf.Max(0, coins - Mathf.CeilToInt(pieces * worth));
        parts.Add(rest > 0 ? $"{CurrencyLabel(name)}: {pieces} + {rest} coins" : $"{CurrencyLabel(name)}: {pieces}");
      }
      return "Thor's offer in all currencies:\n" + string.Join("\n", parts);
    }

    private static bool IsPicked(string prefab) => Picked != null && string.Equals(Picked, prefab, StringComparison.OrdinalIgnoreCase);

    // The same coin price in coins and every other buy currency but the picked one
    internal static string BuyAltText(int coins) {
      if (coins <= 0) return "";
      List<string> alts = new List<string>();
      // Coins are listed only when something else is picked, since otherwise the main price is
      // already in coins.
      if (Picked != null) alts.Add($"{coins} Coins");
      foreach (var (name, _) in Entries(Currencies))
        if (!IsPicked(name)) alts.Add($"{Mathf.Max(1, Mathf.CeilToInt(coins / Worth(name, false)))} {CurrencyLabel(name)}");
      return string.Join("   ", alts.ToArray());
    }

    internal static string SellAltText(int coins) {
      if (coins <= 0) return "";
      List<string> alts = new List<string>();
      if (Picked != null) alts.Add($"{coins} Coins");
      foreach (var (name, _) in Entries(SellCurrencies))
        if (!IsPicked(name)) {
          float worth = Worth(name, true);
          int pieces = Mathf.FloorToInt(coins / worth);
          // Currencies worth more than the whole sum are left out.
          if (pieces > 0) alts.Add($"{pieces} {CurrencyLabel(name)}");
        }
      return string.Join("   ", alts.ToArray());
    }

    // Sets a public property by name where the component has a writable one
    private static void SetMember(Component c, string name, Func<Type, object> value) {
      try {
        // Works on whichever component the copy carries; members that are missing, read-only or of
        // another type are left alone.
        PropertyInfo p = c.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (p == null || !p.CanWrite) return;
        object v = value(p.PropertyType);
        if (v != null) p.SetValue(c, v, null);
      } catch { }
    }

    // An extra small line under the row's price: a copy of the price box holding the text,
    // hidden when there is no text
    internal static void SetRowAlt(Transform row, string text) {
      try {
        Transform price = ThorStoreTabs.Find(row, "price");
        if (price == null) return;
        Transform alt = ThorStoreTabs.Find(row, "EternalAltPrice");
        if (string.IsNullOrEmpty(text)) {
          if (alt != null) alt.gameObject.SetActive(false);
          return;
        }
        if (alt == null) {
          // The line is created once per row and found by name afterwards, so the price moves up
          // only once instead of creeping on every fill.
          GameObject copy = UnityEngine.Object.Instantiate(price.gameObject, price.parent);
          copy.name = "EternalAltPrice";
          copy.SetActive(true);
          alt = copy.transform;
          if (alt is RectTransform ra && price is RectTransform rp) {
            ra.anchoredPosition = rp.anchoredPosition + new Vector2(0, -17);
            // the price itself moves up a little to make room
            rp.anchoredPosition += new Vector2(0, 6);
          }
          foreach (Component c in copy.GetComponents<Component>()) {
            if (c == null) continue;
            SetMember(c, "fontSize", t => t == typeof(int) ? 12 : t == typeof(float) ? 12f : null);
            SetMember(c, "horizontalOverflow", t => t.IsEnum ? Enum.ToObject(t, 1) : null);      // Overflow
            // word wrapping off
            SetMember(c, "enableWordWrapping", t => t == typeof(bool) ? (object)false : null);
            SetMember(c, "raycastTarget", t => t == typeof(bool) ? (object)false : null);
          }
        }
        alt.gameObject.SetActive(true);
        ThorStoreTabs.SetText(alt, text, new Color(0.85f, 0.85f, 0.85f));
      } catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorCurrency: the extra price line: " + e.Message); }
    }

    // The coin icon on a row: the image nearest to the middle of the price box's left edge that
    // is not the row's background, not part of its item icon or selection frame, not one of ours
    // and not as large as the row
    internal static Image RowCoinIcon(Transform row) {
      if (row == null) return null;
      RectTransform price = ThorStoreTabs.Find(row, "price") as RectTransform;
      if (price == null) return null;
      Vector3[] pc = new Vector3[4];
      price.GetWorldCorners(pc);
      // Corners 0 and 1 are the bottom-left and top-left, so this is the middle of the left edge.
      Vector3 anchor = (pc[0] + pc[1]) * 0.5f;
      Image ownBg = row.GetComponent<Image>();
      Transform frame = ThorStoreTabs.Find(row, "selected"), owner = ThorStoreTabs.Find(row, "icon");
      float rowWidth = 0f;
      if (row is RectTransform rowRect) { Vector3[] rc = new Vector3[4]; rowRect.GetWorldCorners(rc); rowWidth = Vector3.Distance(rc[0], rc[1]); }
      Image best = null;
      float bestDist = float.MaxValue;
      foreach (Image im in row.GetComponentsInChildren<Image>(true)) {
        // Images named with "eternal_" are the mod's own and are never taken for the coin.
        if (im == ownBg || im.name.StartsWith("eternal_", StringComparison.Ordinal)) continue;
        if (owner != null && im.transform.IsChildOf(owner)) continue;
        if (frame != null && im.transform.IsChildOf(frame)) continue;
        Vector3[] c = new Vector3[4];
        im.rectTransform.GetWorldCorners(c);
        Vector3 spot = (c[0] + c[2]) * 0.5f;
        float width = Vector3.Distance(c[0], c[3]), height = Vector3.Distance(c[0], c[1]);
        if (rowWidth > 0 && (height > rowWidth * 0.7f || width > rowWidth)) continue;
        float dist = Vector3.Distance(spot, anchor);
        if (dist < bestDist) { bestDist = dist; best = im; }
      }
      return best;
    }

    /// <summary>
    /// With coins picked one coin is worth one coin.
    /// </summary>
    internal static float WorthOfPicked() => Picked != null ? Worth(Picked) : 1f;

    internal static void SetRowIcon(Transform row, bool currency) {
      try {
        Image icon = RowCoinIcon(row);
        if (icon == null) return;
        Sprite sprite = currency ? Drop(Picked)?.m_itemData.GetIcon() : CoinSprite();
        if (sprite != null) { icon.sprite = sprite; icon.preserveAspect = true; }
      } catch { }
    }

    private static Sprite CoinSprite() {
      try { return StoreGui.instance?.m_coinPrefab?.m_itemData?.GetIcon(); } catch { return null; }
    }

    private static readonly List<Image> _swapped = new List<Image>();

    internal static void Swap(Transform root, bool on) {
      Sprite coin = CoinSprite();
      if (root == null || coin == null) return;
      Sprite currency = null;
      try { currency = Picked != null ? Drop(Picked).m_itemData.GetIcon() : null; } catch { }
      foreach (Image img in root.GetComponentsInChildren<Image>(true)) {
        if (img.name == "eternal_coin_icon") continue;
        // Once swapped, an image no longer shows the coin, so the list finds it again and a newly
        // picked currency replaces the old one.
        if (on && currency != null && (img.sprite == coin || _swapped.Contains(img))) { img.sprite = currency; img.preserveAspect = true; if (!_swapped.Contains(img)) _swapped.Add(img); }
        else if (!on && _swapped.Contains(img)) { img.sprite = coin; _swapped.Remove(img); }
      }
    }

    // The coin icon next to the counter shows the picked thing while it is in use, and the
    // coin again when it is not
    internal static void UpdateCounter(StoreGui gui) {
      // The second check catches a destroyed Unity object that is not yet a plain null.
      Transform holder = Fast.Field<Component>(gui, "m_coinText") is { } t && t != null ? t.transform.parent : null;
      if (holder == null) return;
      bool active = Active;
      // Destroyed Unity images compare equal to null.
      _swapped.RemoveAll(x => x == null);   // images that were destroyed
      bool already = _swapped.Any(x => x.transform.IsChildOf(holder));
      if (active && !already) Swap(holder, true);
      else if (!active && already) Swap(holder, false);
      else if (active) Swap(holder, true);  // re-swap after the game rewrote the icon
    }
  }
}
