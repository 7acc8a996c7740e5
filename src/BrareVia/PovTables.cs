using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Path of Valheiman's runic anvil and enchanting ask NearDust / TakeNearDust for a named dust prefab.
    // These hooks add what nearby chests hold, then what Eternal's pouch can spend, to that answer, and
    // take what is still short from them when the dust is paid.
    //
    // Its salvage / disenchant tab lists only the pieces in the bag: pieces in nearby chests are listed
    // too, and crafting one brings it from its chest into the bag first.
    internal static class PovTables
    {
        internal static ConfigEntry<bool> Enabled;

        internal static void Bind()
        {
            Enabled = BrareViaPlugin.Instance.Config.Bind("Loot", "PovTables", true,
                "Path of Valheiman: its tables, enchanting dust and the salvage / disenchant tab also use nearby chests.");
        }

        // Path of Valheiman's types and members are looked up through PovLegacyCompat, never typeof,
        // so a version without them is skipped with a log line instead of failing to load.
        internal static bool Ready;
        private static MethodInfo _isDust, _atTable, _anvilIs, _runeChestIs, _chestsNow, _salvaging,
            _runecarver, _inUse, _canDisenchant, _listRecipe, _allowed, _recipeOf, _atStation, _rowTip, _rowHue;
        private static FieldInfo _crafting;
        private static MethodInfo _addRow;

        internal static void Apply(Harmony h)
        {
            Type T(string n) { return PovLegacyCompat.FindType(n); }
            if (!PovBridge.Present) return;
            try
            {
                var anvil = T("PassiveTree.RunicCraft.Anvil");
                var runeChest = T("PassiveTree.RuneChest");
                var craftAttrs = T("PassiveTree.CraftAttributes");
                var crafting = T("PassiveTree.Crafting");
                var salvage = T("PassiveTree.CraftSalvage");
                var dis = T("PassiveTree.Loot.Disenchant");
                if (anvil == null || salvage == null) { BrareViaPlugin.Log.LogWarning("PovTables: this Path of Valheiman has no runic anvil / salvage tab that Eternal knows; skipped."); return; }

                _isDust = PovLegacyCompat.Method(anvil, "IsDust", typeof(string));
                _atTable = PovLegacyCompat.Method(anvil, "AtTable", typeof(Player));
                _anvilIs = PovLegacyCompat.Method(anvil, "Is", typeof(Container));
                _runeChestIs = runeChest != null ? PovLegacyCompat.Method(runeChest, "Is", typeof(Container)) : null;
                _chestsNow = craftAttrs != null ? PovLegacyCompat.Method(craftAttrs, "ChestsNow", typeof(Player), typeof(bool?)) : null;
                _crafting = crafting != null ? PovLegacyCompat.Field(crafting, "crafting") : null;
                _salvaging = PovLegacyCompat.PropertyGetter(salvage, "Salvaging");
                _runecarver = PovLegacyCompat.Method(salvage, "Runecarver", typeof(Player));
                _inUse = PovLegacyCompat.Method(salvage, "InUse", typeof(Player), typeof(ItemDrop.ItemData));
                _canDisenchant = dis != null ? PovLegacyCompat.Method(dis, "Can", typeof(ItemDrop.ItemData)) : null;
                _listRecipe = PovLegacyCompat.Method(salvage, "ListRecipe", typeof(ItemDrop.ItemData));
                _allowed = PovLegacyCompat.Method(salvage, "Allowed", typeof(ItemDrop.ItemData));
                _recipeOf = PovLegacyCompat.Method(salvage, "RecipeOf", typeof(ItemDrop.ItemData));
                _atStation = PovLegacyCompat.Method(salvage, "AtStation", typeof(Player), typeof(Recipe));
                _rowTip = PovLegacyCompat.Method(salvage, "RowTip", typeof(GameObject), typeof(ItemDrop.ItemData));
                _rowHue = PovLegacyCompat.Method(salvage, "RowHue", typeof(GameObject), typeof(ItemDrop.ItemData));
                _addRow = AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");

                int probes = 0;
                // Dust: anvil rune cost, weapon enchanting, what the tab lists and what salvage pours out.
                MethodInfo nearDust = PovLegacyCompat.Method(anvil, "NearDust", typeof(Player), typeof(string));
                if (nearDust != null) { h.SafePatch(nearDust, postfix: new HarmonyMethod(typeof(PovTables), nameof(NearDustPostfix))); probes++; }
                MethodInfo take = PovLegacyCompat.Method(anvil, "TakeNearDust", typeof(Player), typeof(string), typeof(int));
                if (take != null) { h.SafePatch(take, postfix: new HarmonyMethod(typeof(PovTables), nameof(TakeNearDustPostfix))); probes++; }
                // The pouch: its dust is counted and paid after the chests.
                if (nearDust != null) { h.SafePatch(nearDust, postfix: new HarmonyMethod(typeof(PovTables), nameof(PouchNearPostfix)) { priority = Priority.Low }); probes++; }
                if (take != null) { h.SafePatch(take, postfix: new HarmonyMethod(typeof(PovTables), nameof(PouchTakePostfix)) { priority = Priority.Low }); probes++; }
                // The salvage / disenchant tab: pieces in nearby chests become rows, craft borrows them.
                MethodInfo list = AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList");
                if (list != null && _salvaging != null && _addRow != null) { h.SafePatch(list, postfix: new HarmonyMethod(typeof(PovTables), nameof(ListPostfix)) { priority = Priority.Low }); probes++; }
                MethodInfo craft = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
                // Priority.First moves the piece into the bag before any other prefix or the
                // game's own craft code looks at the bag.
                if (craft != null) { h.SafePatch(craft, prefix: new HarmonyMethod(typeof(PovTables), nameof(CraftPressedPrefix)) { priority = Priority.First }); probes++; }

                // Ready is set even when some hooks were not found. Each hook checks its own
                // MethodInfo, and Call treats a missing one as false.
                Ready = true;
                BrareViaPlugin.Log.LogInfo("PovTables: Path of Valheiman's tables use nearby chests (" + probes + " hooks).");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PovTables: " + e.Message); }
        }

        internal static bool On { get { return Ready && Enabled.Value && CraftFromChests.Active; } }

        private static bool Call(MethodInfo m, params object[] a)
        {
            if (m == null) return false;
            // Anything other than a bool true counts as false, including a missing method, a
            // thrown exception or a null return. All targets are static, so the instance is null.
            try { object o = m.Invoke(null, a); return o is bool && (bool)o; } catch { return false; }
        }

        // The anvil and the rune chest themselves, which are not chests to take pieces from.
        internal static bool Special(Container c)
        {
            return Ready && c != null && (Call(_anvilIs, c) || Call(_runeChestIs, c));
        }

        // Whether Path of Valheiman already crafts from chests itself; asked once per frame.
        private static int _chestsFrame = -1;
        private static bool _chestsNowCache;
        internal static bool PovCraftsFromChests(Player p)
        {
            if (!Ready || p == null || _chestsNow == null) return false;
            // _chestsFrame starts at -1, so the first call in any frame always asks; later calls
            // in the same frame reuse the answer.
            if (_chestsFrame == Time.frameCount) return _chestsNowCache;
            _chestsFrame = Time.frameCount;
            // The null is passed for the bool? parameter.
            _chestsNowCache = Call(_chestsNow, p, null);
            return _chestsNowCache;
        }

        // Path of Valheiman's own crafting switch, at its tables and only for dust.
        internal static bool PovPaysMissingDust(Player p, string prefab)
        {
            if (!Ready || p == null) return false;
            bool on = false;
            // The static field is read with a null target. A missing field or a value that is not
            // a bool leaves the switch off.
            try { on = _crafting != null && (bool)_crafting.GetValue(null); } catch { }
            return on && Call(_atTable, p) && Call(_isDust, prefab);
        }

        private static string NameOf(string prefab)
        {
            // Returns null when ObjectDB is not up yet or the prefab is unknown. The shared m_name
            // is what the chest count and take helpers are given.
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (prefabObject == null) return null;
            ItemDrop dropComponent = prefabObject.GetComponent<ItemDrop>();
            return dropComponent?.m_itemData?.m_shared?.m_name;
        }

        // NearDust counts: what the chests hold is ADDED to the answer so far.
        private static void NearDustPostfix(Player p, string id, ref int __result)
        {
            try
            {
                // Nothing is added while CraftFromChests.Counting is set or for anyone but the
                // local player.
                if (!On || CraftFromChests.Counting || p == null || p != Player.m_localPlayer) return;
                // When Path of Valheiman already crafts from chests, its answer includes them, and
                // adding them again would count them twice.
                if (PovCraftsFromChests(p)) return;
                if (!Call(_isDust, id) || !Call(_atTable, p)) return;
                string name = NameOf(id);
                if (name == null) return;
                // The sum is taken in long and clamped. For example, 2,000,000,000 from the table
                // plus 500,000,000 from chests gives int.MaxValue.
                long have = __result + (long)CraftFromChests.CountInChests(name, -1);
                __result = (int)Math.Min(int.MaxValue, have);
            }
            catch { /* a count must never break crafting */ }
        }

        // TakeNearDust pays: the chests only fill up what is still short of n.
        private static void TakeNearDustPostfix(Player p, string id, int n, ref int __result)
        {
            try
            {
                // When the original already paid n or more, nothing is short and the chests are
                // left untouched.
                if (!On || p == null || p != Player.m_localPlayer || __result >= n) return;
                if (PovCraftsFromChests(p)) return;
                if (!Call(_isDust, id) || !Call(_atTable, p)) return;
                string name = NameOf(id);
                if (name == null) return;
                // Asks only for the shortfall: with n = 10 and 6 already paid, the chests are
                // asked for 4.
                __result += CraftFromChests.TakeFromChests(name, -1, n - __result);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PovTables dust: " + e.Message); }
        }

        // ---- Eternal's pouch: dust from the pouch, after the chests ----

        private static bool _pouchBusy;

        private static bool PouchOn(Player p, string id)
        {
            // The reference null check guards the pouch config entry, which may not be bound.
            return Ready && p != null && p == Player.m_localPlayer && ThunderPouch.Crafting != null
                && ThunderPouch.Crafting.Value && ThunderPouch.Allowed && Call(_isDust, id);
        }

        // NearDust: ADDS the pouch's spendable stock to what NearDust and the chests already said.
        private static void PouchNearPostfix(Player p, string id, ref int __result)
        {
            try
            {
                // During the pouch's own payment, counts leave the pouch out so its stock is not
                // added on top of itself.
                if (_pouchBusy || !PouchOn(p, id)) return;
                int spendable = ThunderPouch.SpendableOf(id);
                if (spendable > 0) __result = (int)Math.Min(int.MaxValue, (long)__result + spendable);
            }
            catch { /* a count must never break crafting */ }
        }

        // Pays only what is left of n, so whatever the chests paid is not asked twice.
        // _pouchBusy keeps the pouch's own payment from running this again.
        private static void PouchTakePostfix(Player p, string id, int n, ref int __result)
        {
            try
            {
                // This runs after the chests postfix, so __result already includes what the chests
                // paid.
                if (_pouchBusy || __result >= n || !PouchOn(p, id)) return;
                // The flag is set before PayOf and cleared in finally, so it is cleared even when
                // PayOf throws.
                _pouchBusy = true;
                try { __result += ThunderPouch.PayOf(id, n - __result); }
                finally { _pouchBusy = false; }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PovTables pouch dust: " + e.Message); }
        }

        // ---------------------------------------------------------------
        // Salvage / disenchant tab: pieces in nearby chests are offered too.
        // Their rows are appended after the list is built, and pressing craft on
        // one brings the piece from its chest into the bag first.
        // ---------------------------------------------------------------

        // FromChest is rebuilt on every listing.
        private static void ListPostfix(InventoryGui __instance)
        {
            // The map is cleared before any early return, so rows from an earlier listing never
            // lead to a borrow.
            FromChest.Clear();
            try
            {
                if (!On || __instance == null || !Call(_salvaging)) return;
                Player p = Player.m_localPlayer;
                if (p == null) return;
                // At a runecarver, pieces go through the disenchant check and ListRecipe;
                // elsewhere they go through Allowed, RecipeOf and the station check.
                bool runecarver = Call(_runecarver, p);
                IList list = Fast.Field<IList>(__instance, "m_availableRecipes");
                if (list == null) return;
                // Only rows appended after this index get the tip, the hue and the chest marker.
                int before = list.Count;
                var chests = CraftFromChests.Nearby();
                foreach (Container chest in chests)
                {
                    if (Special(chest)) continue;   // an anvil and a rune chest are not pieces to break
                    // Items are copied to a list before the loop over the chest's inventory.
                    List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems().ToList();
                    foreach (ItemDrop.ItemData item in items)
                    {
                        // Only pieces that cannot stack, meaning a maximum stack size of 1, are
                        // offered.
                        if (item == null || item.m_shared.m_maxStackSize > 1) continue;
                        Recipe recipe;
                        if (runecarver)
                        {
                            if (!Call(_canDisenchant, item)) continue;
                            try { recipe = _listRecipe?.Invoke(null, new object[] { item }) as Recipe; }
                            catch { continue; }
                        }
                        else
                        {
                            if (!Call(_allowed, item)) continue;
                            recipe = null;
                            try { recipe = _recipeOf?.Invoke(null, new object[] { item }) as Recipe; }
                            catch { }
                            // Only a recipe the station allows here.
                            if (recipe != null && !Call(_atStation, p, recipe)) recipe = null;
                        }
                        if (recipe == null) continue;
                        _addRow.Invoke(__instance, new object[] { p, recipe, item, true });
                        // Items are keyed by instance. The craft prefix finds the chest through
                        // the selected row's ItemData.
                        FromChest[item] = chest;
                    }
                }
                // When no chest rows were added, the list keeps the layout the game gave it.
                if (list.Count == before) return;

                for (int i = before; i < list.Count; i++)
                {
                    var row = list[i];
                    // Row fields are read by property name from whatever type the list holds.
                    GameObject go = AccessTools.Property(row.GetType(), "InterfaceElement")?.GetValue(row) as GameObject;
                    ItemDrop.ItemData item = AccessTools.Property(row.GetType(), "ItemData")?.GetValue(row) as ItemDrop.ItemData;
                    if (go == null || item == null) continue;
                    try { _rowTip?.Invoke(null, new object[] { go, item }); } catch { }
                    try { _rowHue?.Invoke(null, new object[] { go, item }); } catch { }
                    MarkChest(go);
                }
                RectTransform root = Fast.Field<RectTransform>(__instance, "m_recipeListRoot");
                float baseSize = Fast.Field<float>(__instance, "m_recipeListBaseSize"), space = Fast.Field<float>(__instance, "m_recipeListSpace");
                // The list height must fit every row. For example, 12 rows with a spacing of 32
                // give 384, unless the base size is larger.
                if (root != null) root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, list.Count * space));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PovTables list: " + e.Message); }
        }

        // Rows added from chests, by item, with the chest each came from.
        private static readonly Dictionary<ItemDrop.ItemData, Container> FromChest = new Dictionary<ItemDrop.ItemData, Container>();

        // Tags the row's name text as coming from a chest.
        private static void MarkChest(GameObject row)
        {
            Transform nameTransform = row.transform.Find("name");
            if (nameTransform == null) return;
            // The first component with a public string "text" property is the one changed,
            // whatever text type it is.
            foreach (Component comp in nameTransform.GetComponents<Component>())
            {
                var prop = comp != null ? comp.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance) : null;
                if (prop == null || prop.PropertyType != typeof(string)) continue;
                string text = prop.GetValue(comp, null) as string ?? "";
                if (!text.EndsWith(" (chest)"))
                    prop.SetValue(comp, text + " <color=#9ad0ff>(chest)</color>", null);
                return;
            }
        }

        private static bool CraftPressedPrefix(InventoryGui __instance)
        {
            try
            {
                if (!On || __instance == null || !Call(_salvaging)) return true;
                Player p = Player.m_localPlayer;
                var sel = Fast.Field<object>(__instance, "m_selectedRecipe");
                ItemDrop.ItemData item = sel != null ? AccessTools.Property(sel.GetType(), "ItemData")?.GetValue(sel) as ItemDrop.ItemData : null;
                // A recipe that did not come from a chest row goes through the game's craft
                // untouched.
                if (p == null || item == null || !FromChest.TryGetValue(item, out Container chest) || chest == null) return true;
                Inventory source = chest.GetInventory(), bag = p.GetInventory();
                // The chest may have changed since the list was built; returning false cancels the
                // craft.
                if (!source.ContainsItem(item)) { p.Message(MessageHud.MessageType.Center, "That piece is no longer in the chest."); return false; }
                if (!bag.HaveEmptySlot()) { p.Message(MessageHud.MessageType.Center, "Make room in your bag: the piece is brought from the chest."); return false; }
                // Only one borrowed piece is tracked, so any earlier one goes back before this one
                // is taken.
                ReturnBorrowed();
                ZNetView net = chest.GetComponentInParent<ZNetView>();
                // The chest's network object is claimed first, so this client's change to its
                // inventory is the one kept.
                if (net != null && !net.IsOwner()) net.ClaimOwnership();
                source.RemoveItem(item);
                // When the bag refuses the piece, it goes back into the chest and the craft is
                // cancelled.
                if (!bag.AddItem(item)) { source.AddItem(item); p.Message(MessageHud.MessageType.Center, "Could not bring the piece from the chest."); return false; }
                // Resetting the idle time makes Tick wait for this craft to finish.
                _borrowed = item; _borrowedFrom = chest; _idleSince = -1f;
                // Removing it means the same piece cannot be borrowed twice.
                FromChest.Remove(item);   // no longer offered from the chest
                return true;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PovTables borrow: " + e.Message); return true; }
        }

        internal static void Tick()
        {
            // Called repeatedly. The piece goes back once the craft timer has been below zero, or
            // the window has been closed, for 0.5 seconds in a row.
            if (_borrowed == null) return;
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && InventoryGui.IsVisible() && Fast.Field<float>(gui, "m_craftTimer") >= 0f) { _idleSince = -1f; return; }
                if (_idleSince < 0f) { _idleSince = Time.time; return; }
                if (Time.time - _idleSince < 0.5f) return;
                ReturnBorrowed();
            }
            catch { _borrowed = null; _borrowedFrom = null; }
        }

        private static ItemDrop.ItemData _borrowed;
        private static Container _borrowedFrom;
        private static float _idleSince = -1f;

        // Once the craft is over, a borrowed piece still in the bag goes back to its own chest.
        private static void ReturnBorrowed()
        {
            ItemDrop.ItemData item = _borrowed;
            Container chest = _borrowedFrom;
            // Tracking is cleared before the checks, so a return is tried only once; every early
            // exit leaves the piece in the bag.
            _borrowed = null;
            _borrowedFrom = null;
            Player p = Player.m_localPlayer;
            if (item == null || p == null) return;
            Inventory bag = p.GetInventory();
            // A piece the craft used up, or one the player has equipped, is not taken back.
            if (!bag.ContainsItem(item) || item.m_equipped) return;
            // Squared distances are compared: a chest more than 40 m away (1600 squared) keeps
            // nothing.
            if (chest == null || chest.GetInventory() == null || (chest.transform.position - p.transform.position).sqrMagnitude > 40f * 40f) return;
            Inventory into = chest.GetInventory();
            if (!into.HaveEmptySlot()) { p.Message(MessageHud.MessageType.TopLeft, "The chest is full: the piece stays in your bag."); return; }
            ZNetView net = chest.GetComponentInParent<ZNetView>();
            if (net != null && !net.IsOwner()) net.ClaimOwnership();
            bag.RemoveItem(item);
            // When the chest refuses the piece, it goes back into the bag so it is not lost.
            if (!into.AddItem(item)) bag.AddItem(item);
        }
    }
}
