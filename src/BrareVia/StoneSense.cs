using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BrareVia {
  // Odin's Stone Sense enchantment. He casts it onto the helmet you wear: with that helmet on, the nearest
  // Corrupted Stone of Sveigðir within SenseDistance is sensed and shown on the compass.
  //  The price sits in StoneSense.Cost (`<prefab>:<amount>,...`); by default it is free.
  internal static class StoneSense {
    internal static FixedText Cost;
    internal static ConfigEntry<string> Gate;
    internal static ConfigEntry<float> SenseDistance;
    const string Key = "eternal_stonesense";

    public static void Init(ConfigFile cfg) {
      Cost = new FixedText("");
      // the old default of one hundred coins and two Thunderstones is cleared
      if (Cost.Value == "Coins:100,Thunderstone:2") Cost.Value = "";
      Gate = cfg.Bind("Thor", "HelmetGate", "", EternalLocalization.ConfigText("Angelic helmets drop with Stone Sense (sensing the Corrupted Stones) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
      SenseDistance = cfg.Bind("Thor", "SenseDistance", 400f, new ConfigDescription(EternalLocalization.ConfigText("How far (metres) an enchanted helmet senses the nearest Corrupted Stones of Sveigðir: they show on the compass."), new AcceptableValueRange<float>(50f, 3000f)));
      // The retired PingDistance entry is dropped from the orphaned entries.
      try { (Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary)?.Remove(new ConfigDefinition("Thor", "PingDistance")); } catch { }
    }

    public static void Apply(Harmony h) {
      // Every static GetTooltip on ItemDrop.ItemData that returns a string and takes the item gets the notice.
      int patched = 0;
      foreach (MethodInfo tooltip in HarmonyLib.AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))) {
        if (tooltip.Name != "GetTooltip" || !tooltip.IsStatic || tooltip.ReturnType != typeof(string)) continue;
        if (!tooltip.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
        // TooltipPostfix0 binds the item directly where Fast.FirstParamIsItem holds. Other
        // overloads search their arguments for it.
        h.SafePatch(tooltip, null, new HarmonyMethod(typeof(StoneSense).GetMethod(Fast.FirstParamIsItem(tooltip) ? "TooltipPostfix0" : "TooltipPostfix")));
        patched++;
      }
      if (patched == 0) BrareViaPlugin.Log.LogWarning("Thor's enchantment: ItemData.GetTooltip not found; enchanted helmets do not say so.");
    }

    public static void TooltipPostfix(object[] __args, ref string __result) {
      // When several arguments are items, the first one is used.
      TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result);
    }

    // A GetTooltip whose first parameter is the item.
    public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result) {
      TooltipPostfixFor(__0, ref __result);
    }

    static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result) {
      // A postfix must not throw into the game's tooltip, so any failure leaves the tooltip
      // unchanged.
      try {
        if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out string mark) || string.IsNullOrEmpty(mark)) return;
        // A helmet that carries Stone Sense intrinsically gets no notice.
        if (AngelicItems.HasIntrinsic(item, Key)) return;
        Player p = Player.m_localPlayer;
        // Each enchantment gets a fresh id on both helmet and player. A helmet whose mark no
        // longer matches the player's shows the grey line instead.
        bool mine = p != null && p.m_customData != null && p.m_customData.TryGetValue(Key, out string their) && their == mark;
        __result += mine ? "\n<color=#7fd0ff>Enchanted by Odin: senses the Corrupted Stones of Sveigðir"
            + ((StoneMapCircles.NeedsHelmet && CorruptedStones.MapCircles.Value) ? " and shows them on your map" : "") + "</color>"
          : "\n<color=#8a8a8a>Odin's enchantment has passed to another helmet</color>";
      } catch { }
    }

    static List<(string prefab, int amount)> Price() => PriceOf(Cost.Value);

    internal static List<(string prefab, int amount)> PriceOf(string cost) {
      var list = new List<(string, int)>();
      foreach (string part in (cost ?? "").Split(',')) {
        string[] bits = part.Split(':');
        // Only entries with exactly one colon and a whole amount above zero are kept; others are
        // skipped. "Coins:100, Thunderstone:2,x,Wood:0" gives (Coins,100) and (Thunderstone,2).
        // Null or empty gives an empty list, which PriceText shows as "free".
        if (bits.Length == 2 && int.TryParse(bits[1].Trim(), out int n) && n > 0) list.Add((bits[0].Trim(), n));
      }
      return list;
    }

    // the name a player sees for a prefab: the ingredient's own name.
    static string Shown(string prefab) {
      var shared = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
      return shared == null ? prefab : (Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name);
    }

    internal static string PriceText() => PriceTextOf(Cost.Value);
    internal static string PriceTextOf(string cost) {
      var p = PriceOf(cost);
      return p.Count == 0 ? "free" : string.Join(", ", p.Select(x => x.amount + " " + Shown(x.prefab)).ToArray());
    }

    // Removes the materials. True when the caller may carry on, false (with the gentle refusal said) when short.
    internal static bool TryPay(Player p, string cost) {
      var inv = p.GetInventory();
      var price = PriceOf(cost);
      foreach (var (prefab, amount) in price) {
        // Inventory counts go by the shared item name, not the prefab. An unknown prefab is
        // counted under its own string.
        string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? prefab;
        int have = inv.CountItems(name, -1);
        // Max keeps the count from dropping below what the inventory holds when Spendable reports
        // less than zero.
        if (IsCoinPrefab(prefab)) have = Mathf.Max(have, have + CoinPurse.Spendable(p));
        have += ThunderPouch.SpendableOf(prefab);
        // Every entry is checked before anything is taken, so a refusal never removes part of the
        // price. The message names the whole price, not only what is short.
        if (have < amount) { p.Message(MessageHud.MessageType.Center, "Odin: \"Bring me " + PriceTextOf(cost) + ".\""); return false; }
      }
      // This loop is reached only when each entry was covered on its own. A prefab listed twice
      // stays two entries and is paid twice.
      foreach (var (prefab, amount) in price) {
        string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? prefab;
        int left = amount;
        // Coins leave the purse's balance first, then the purses in the equipment bag.
        if (IsCoinPrefab(prefab)) {
          // Coins are paid in this order: the purse balance, then Path of Valheiman's purse
          // stacks, then the Thunder Pouch, then the inventory.
          if (CoinPurse.PurseOn) left -= CoinPurse.TakeFromBalance(left);
          // PayFromPurse returns what is still owed, so its result replaces left instead of being
          // subtracted from it.
          if (left > 0 && CoinPurse.PovPurseOpen) left = PayFromPurse(p, inv, left);
        }
        // Then the Thunder Pouch, and the rest from the inventory.
        left -= ThunderPouch.PayOf(prefab, left);
        // ToList takes a snapshot, so RemoveItem does not change the list being walked.
        foreach (var item in inv.GetAllItems().Where(x => x != null && x.m_shared.m_name == name).ToList()) {
          if (left <= 0) break;
          int take = Mathf.Min(left, item.m_stack);
          // left only drops when the removal succeeds.
          if (inv.RemoveItem(item, take)) left -= take;
        }
      }
      // Changed is called once, after all removals. If it is missing or throws, the payment still
      // stands.
      try { AccessTools.Method(typeof(Inventory), "Changed")?.Invoke(inv, null); } catch { }
      return true;
    }

    // Whether the price could be paid, without taking anything.
    internal static bool CanAfford(Player p, string cost) {
      var inv = p.GetInventory();
      foreach (var (prefab, amount) in PriceOf(cost)) {
        string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? prefab;
        int have = inv.CountItems(name, -1);
        if (IsCoinPrefab(prefab)) have += CoinPurse.Spendable(p);
        have += ThunderPouch.SpendableOf(prefab);
        if (have < amount) return false;
      }
      return true;
    }

    // True when an item in the inventory carries this mark.
    static bool CarriesMark(Player p, string key) {
      try {
        var inv = p.GetInventory();
        if (inv == null) return false;
        foreach (var item in inv.GetAllItems()) {
          if (item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out string mark) && !string.IsNullOrEmpty(mark)) return true;
        }
      } catch { }
      return false;
    }

    // The enchantments whose gate is open and that the player neither owns nor carries.
    internal static List<string> OpenUnowned(Player p) {
      var list = new List<string>();
      if (p == null || p.m_customData == null) return list;
      var stones = new (string key, string gate)[] {
        (Key, Gate.Value),
        ("eternal_ravenstone", Flight.Gate.Value),
        ("eternal_thrudrstone", ThrudrStone.Gate.Value),
        ("eternal_bifroststone", BifrostStone.Gate.Value),
        ("eternal_valkyriestone", ValkyrieStone.Gate.Value),
        ("eternal_nornstone", NornStone.Gate.Value),
        ("eternal_lokistone", LokiStone.Gate.Value),
      };
      foreach (var (key, gate) in stones) {
        if (p.m_customData.TryGetValue(key, out string mark) && !string.IsNullOrEmpty(mark)) continue;
        // An enchantment counts as owned when the player's data holds its mark or any carried item
        // does.
        if (!CarriesMark(p, key) && Open(gate, out _)) list.Add(key);
      }
      return list;
    }

    // The first enchantment the player does not own, whose gate is open and whose price he can pay; its key in LastOffer.
    internal static bool CanAffordAny(Player p) {
      // LastOffer is reset on every call, so it stays "" when nothing is offered.
      LastOffer = "";
      if (p == null || p.m_customData == null) return false;
      // Array order decides which enchantment becomes LastOffer: the first that passes all checks.
      var stones = new (string key, string cost, string gate)[] {
        (Key, Cost.Value, Gate.Value),
        ("eternal_ravenstone", Flight.Cost.Value, Flight.Gate.Value),
        ("eternal_thrudrstone", ThrudrStone.Cost.Value, ThrudrStone.Gate.Value),
        ("eternal_bifroststone", BifrostStone.Cost.Value, BifrostStone.Gate.Value),
        ("eternal_valkyriestone", ValkyrieStone.Cost.Value, ValkyrieStone.Gate.Value),
        ("eternal_nornstone", NornStone.Cost.Value, NornStone.Gate.Value),
        ("eternal_lokistone", LokiStone.Cost.Value, LokiStone.Gate.Value),
      };
      foreach (var (key, cost, gate) in stones) {
        if (p.m_customData.TryGetValue(key, out string mark) && !string.IsNullOrEmpty(mark)) continue;
        if (!CarriesMark(p, key) && Open(gate, out _) && CanAfford(p, cost)) {
          LastOffer = key;
          return true;
        }
      }
      return false;
    }

    // True when every world key is set; otherwise `need` names the bosses still standing.
    internal static bool Open(string keys, out string need) {
      need = "";
      var missing = new List<string>();
      foreach (string part in (keys ?? "").Split(',')) {
        string k = part.Trim();
        // Blank parts are skipped, so "" or "," is open from the start.
        if (k.Length == 0) continue;
        bool set = false;
        // A key that cannot be read, or no ZoneSystem, counts as not set.
        try { set = ZoneSystem.instance != null && BiomeLock.Personal<bool>(() => ZoneSystem.instance.GetGlobalKey(k)); } catch { }
        if (!set) missing.Add(BossName(k));
      }
      if (missing.Count == 0) return true;
      // With eikthyr set and gdking and bonemass missing: "the Elder and Bonemass have fallen".
      // With three missing: "Eikthyr, the Elder and Bonemass have fallen".
      need = missing.Count == 1 ? missing[0] + " has fallen"
        : string.Join(", ", missing.Take(missing.Count - 1).ToArray()) + " and " + missing[missing.Count - 1] + " have fallen";
      return false;
    }

    // The bosses still standing before the gate opens, "" when it is open.
    internal static string Waiting(string keys) {
      if (Open(keys, out string need)) return "";
      return need.Replace(" has fallen", "").Replace(" have fallen", "");
    }

    internal static string BossName(string key) {
      // Matching ignores case and surrounding spaces. An unknown key is returned exactly as given.
      switch ((key ?? "").Trim().ToLowerInvariant()) {
        case "defeated_eikthyr": return "Eikthyr";
        case "defeated_gdking": return "the Elder";
        case "defeated_bonemass": return "Bonemass";
        case "defeated_dragon": return "Moder";
        case "defeated_goblinking": return "Yagluth";
        case "defeated_queen": return "the Queen";
        case "defeated_fader": return "Fader";
        default: return key;
      }
    }

    static bool IsCoinPrefab(string prefab) => string.Equals(prefab, "Coins", StringComparison.OrdinalIgnoreCase);

    // Path of Valheiman's equipment bag is reached through its API (Valheiman.Api.Equipment), by reflection and
    // at the last minute so there is no compile- or load-time dependency on it.
    static MethodInfo _cells, _itemIn, _takeOut;
    static PropertyInfo _on;
    static bool _povLooked;

    static void PovLook() {
      if (_povLooked) return;
      // The lookup runs once, even when it fails, so the result is not retried.
      _povLooked = true;
      try {
        Type api = AccessTools.TypeByName("Valheiman.Api.Equipment");
        if (api == null) return;
        _cells = AccessTools.PropertyGetter(api, "Cells");
        _on = AccessTools.Property(api, "On");
        _itemIn = AccessTools.Method(api, "ItemIn", new[] { typeof(Player), typeof(string) });
        _takeOut = AccessTools.Method(api, "TakeOut", new[] { typeof(Player), typeof(string) });
        BrareViaPlugin.Log.LogInfo("Thor: Path of Valheiman's purse " + (_cells != null && _itemIn != null ? "found: his price can be paid from it" : "not found in its API: coins are taken from the bag") + ".");
      } catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor: Path of Valheiman's purse: " + e.Message); }
    }

    // The bag's Purse cells with their Id and the non-empty item each holds.
    static List<(string id, ItemDrop.ItemData item)> PurseStacks(Player p) {
      var list = new List<(string, ItemDrop.ItemData)>();
      PovLook();
      // Cells and ItemIn are required; On and TakeOut are optional.
      if (_cells == null || _itemIn == null || p == null) return list;
      try {
        // When On exists and reads false, no purse stacks are offered.
        if (_on != null && !(bool)_on.GetValue(null, null)) return list;
        var cells = _cells.Invoke(null, null) as System.Collections.IEnumerable;
        if (cells == null) return list;
        foreach (object cell in cells) {
          if (cell == null) continue;
          var t = Traverse.Create(cell);
          string kind = t.Property("Kind").GetValue()?.ToString();
          if (kind != "Purse") continue;
          string id = t.Property("Id").GetValue() as string;
          if (string.IsNullOrEmpty(id)) continue;
          var item = _itemIn.Invoke(null, new object[] { p, id }) as ItemDrop.ItemData;
          if (item != null && item.m_shared != null && item.m_stack > 0) list.Add((id, item));
        }
      } catch { }
      return list;
    }

    // Counts the purse stacks kept outside the backpack.
    static int PurseOutside(Player p) {
      var inv = p.GetInventory();
      int total = 0;
      // Stacks already in the inventory are left out of this count.
      foreach (var (_, item) in PurseStacks(p)) if (!inv.ContainsItem(item)) total += item.m_stack;
      return total;
    }

    internal static int PurseOutsideOf(Player p) => p == null ? 0 : PurseOutside(p);

    // Pays coins out of PurseStacks, in order, until `left` is reached; with `outsideOnly` the stacks inside
    // the backpack are skipped. Returns what is still owed.
    internal static int PayFromPurseOf(Player p, int left, bool outsideOnly) {
      if (p == null) return left;
      var inv = p.GetInventory();
      foreach (var (id, item) in PurseStacks(p)) {
        if (left <= 0) break;
        bool carried = inv.ContainsItem(item);
        if (outsideOnly && carried) continue;
        int take = Mathf.Min(left, item.m_stack);
        if (carried) {
          if (inv.RemoveItem(item, take)) left -= take;
        } else {
          // Stacks outside the inventory are reduced in place. An emptied one goes to TakeOut; if
          // that fails, a zero stack stays in the cell.
          item.m_stack -= take;
          left -= take;
          if (item.m_stack <= 0) { try { _takeOut?.Invoke(null, new object[] { p, id }); } catch { } }
        }
      }
      return left;
    }

    // Pays coins out of PurseStacks, in order, until `left` is reached. Returns what is still owed.
    static int PayFromPurse(Player p, Inventory inv, int left) {
      foreach (var (id, item) in PurseStacks(p)) {
        if (left <= 0) break;
        int take = Mathf.Min(left, item.m_stack);
        if (inv.ContainsItem(item)) {
          if (inv.RemoveItem(item, take)) left -= take;
        } else {
          item.m_stack -= take;
          left -= take;
          if (item.m_stack <= 0) { try { _takeOut?.Invoke(null, new object[] { p, id }); } catch { } }
        }
      }
      return left;
    }

    static ItemDrop.ItemData Helmet(Player p) => Fast.Field<ItemDrop.ItemData>(p, "m_helmetItem");

    // The ritual: Odin at his shrine enchants the helmet worn. You must be wearing it and pay the price;
    // the helmet and the player get the same mark.
    internal static void Enchant() {
      Player p = Player.m_localPlayer;
      if (p == null) return;
      ItemDrop.ItemData helm = Helmet(p);
      if (AngelicItems.RejectOdinEnchant(p, helm, "Stone Sense")) return;
      if (!Open(Gate.Value, out string need)) { p.Message(MessageHud.MessageType.Center, "Odin: \"Not yet. Come back when " + need + ".\""); return; }
      if (helm == null) { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.sense.wear_helmet", "Odin: \"Put on the helmet you want me to enchant.\"")); return; }
      // Active reads this dictionary, and the mark is written to it below.
      if (helm.m_customData == null) helm.m_customData = new Dictionary<string, string>();
      // This also refuses helmets that carry Stone Sense intrinsically.
      if (Active(p)) { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.sense.already", "Odin: \"That helmet already carries my mark.\"")); return; }
      // Payment comes after every refusal, so a refused ritual never costs anything.
      if (!TryPay(p, Cost.Value)) return;
      string id = Guid.NewGuid().ToString("N");
      MarkProbe.Own(helm);
      helm.m_customData[Key] = id;
      // The same id goes to both. Enchanting another helmet later overwrites the player's mark,
      // and the earlier helmet stops matching.
      p.m_customData[Key] = id;
      string shown = Localization.instance != null ? Localization.instance.Localize(helm.m_shared.m_name) : helm.m_shared.m_name;
      p.Message(MessageHud.MessageType.Center, "Odin enchants your " + shown + ". It will lead you to the Corrupted Stones of Sveigðir" + ((StoneMapCircles.NeedsHelmet && CorruptedStones.MapCircles.Value) ? ", and their circles now show on your map." : "."));
      BrareViaPlugin.Log.LogInfo("Thor's enchantment: on '" + helm.m_shared.m_name + "'.");
    }

    // True when the worn helmet carries Stone Sense intrinsically, or carries the mark that matches the player's.
    internal static bool Active(Player p) {
      ItemDrop.ItemData helm = Helmet(p);
      // Intrinsic sense works even when the player has no mark.
      if (AngelicItems.HasIntrinsic(helm, Key)) return true;
      if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out string mine) || string.IsNullOrEmpty(mine)) return false;
      return helm != null && helm.m_customData != null && helm.m_customData.TryGetValue(Key, out string theirs) && theirs == mine;
    }

    static float _next;
    internal static Vector3? Target;
    internal static float TargetDistance;

    // Every half second: the nearest Corrupted Stone within SenseDistance.
    public static void Tick() {
      var p = Player.m_localPlayer;
      if (Time.time < _next) return;
      _next = Time.time + Jit.Of(0.5f);
      // Target is cleared on every run, so it is null while inactive. TargetDistance keeps its
      // last value then.
      Target = null;
      if (p == null || !CorruptedStones.Enabled.Value || !Active(p)) return;
      Vector3 me = p.transform.position;
      // Only stones strictly closer than SenseDistance count, measured on the ground plane without
      // height. With SenseDistance 400 and stones at 350 and 120, Target is the one at 120 and
      // TargetDistance is 120. With none in range, TargetDistance is 400.
      float best = SenseDistance.Value;
      foreach (var (_, pos) in CorruptedStones.Spots()) {
        float d = new Vector2(pos.x - me.x, pos.z - me.z).magnitude;
        if (d < best) { best = d; Target = pos; }
      }
      TargetDistance = best;
    }

    internal static string LastOffer = "";
  }
}
