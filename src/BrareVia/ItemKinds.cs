/*
 * Sorts items into named kinds for filtering and steers new loot away from the top inventory row.
 * ItemKinds.Matches maps a kind index into Kinds. Indices from BaseKinds on count only while
 * PovBridge.Present, and some kinds test prefab names, a reflected rarity lookup or AngelicItems.
 * LootAwayFromHotbar patches Inventory.FindEmptySlot so that a slot found in row 0 of the local
 * player's inventory is swapped for the first free slot in a lower row. It also patches the
 * AddItem overloads to log, at most 30 times, the callers that still put an item in row 0.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class ItemKinds
    {
        // Kinds available without Path of Valheiman; the rest of the list is
        // offered only while it is installed.
        private const int BaseKinds = 11;
        /// <summary>
        /// Cached RarityOf method; _rarityLooked makes the lookup run once even when nothing is
        /// found.
        /// </summary>
        private static MethodInfo _povRarity;
        private static bool _rarityLooked;

        /// <summary>
        /// Indices at or past Count match every item in Matches.
        /// </summary>
        internal static int Count => PovBridge.Present ? Kinds.Length : BaseKinds;

        // Valheiman API: Items.RarityOf(item) - 0 normal, 1 magic, 2 rare,
        // 3 unique, 4 legendary. -1 when no value is available.
        private static int PovRarity(ItemDrop.ItemData i)
        {
            try
            {
                // The type is searched once; when missing, later calls return -1 without
                // searching.
                if (!_rarityLooked)
                {
                    _rarityLooked = true;
                    Type t = AccessTools.TypeByName("Valheiman.Api.Items");
                    _povRarity = t != null ? AccessTools.Method(t, "RarityOf", new Type[] { typeof(ItemDrop.ItemData) }) : null;
                }
                // The result is converted with Convert.ToInt32; a null item, a missing method or
                // any exception gives -1.
                return _povRarity != null && i != null ? Convert.ToInt32(_povRarity.Invoke(null, new object[] { i })) : -1;
            }
            catch { return -1; }
        }

        private static bool IsRing(ItemDrop.ItemData i)
        {
            // Detection is by the prefab name or the item's shared name.
            string nm = i != null && i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
            if (nm.StartsWith("PT_Ring", StringComparison.OrdinalIgnoreCase)) return true;
            string pretty = i?.m_shared?.m_name ?? "";
            // A match is a prefab starting with PT_Ring, a shared name containing _ring, or a
            // prefab name starting with ring, all ignoring case.
            return pretty.IndexOf("_ring", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("ring", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// A consumable with a status effect and no food, stamina or eitr value; anything with a
        /// food value falls through to Food.
        /// </summary>
        internal static bool IsMead(ItemDrop.ItemData i)
        {
            ItemDrop.ItemData.SharedData s = i?.m_shared;
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && s.m_consumeStatusEffect != null && s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f;
        }

        private static string KindOf(ItemDrop.ItemData i)
        {
            if (i?.m_shared == null) return "Other";
            // Checked before the type switch because meads are also Consumable.
            if (IsMead(i)) return "Meads";
            // Matches on the enum's name as text; any type not listed ends up as Other.
            switch (i.m_shared.m_itemType.ToString())
            {
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow": return "Weapons";
                case "Helmet":
                case "Shield":
                case "Chest":
                case "Hands":
                case "Legs":
                case "Shoulder":
                case "Utility":
                case "Trinket": return "Armor";
                case "Torch":
                case "Tool":
                case "Fish": return "Tools";
                case "Consumable": return "Food";
                case "Material": return "Materials";
                case "Trophy": return "Trophies";
                case "Ammo":
                case "AmmoNonEquipable": return "Ammo";
                default: return "Other";
            }
        }

        internal static bool Matches(ItemDrop.ItemData item, int kind)
        {
            // Kind 0 (All), negative kinds and kinds not offered right now match everything, even
            // null. Example: without PovBridge, Count is 11, so kind 14 (Magic) matches all.
            if (kind <= 0 || kind >= Count) return true;
            if (item == null) return false;
            string label = Kinds[kind];
            // Items named PT_* have their own kinds; no vanilla kind takes them.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            switch (label)
            {
                case "Angelic": return AngelicItems.IsAngelic(item);
                case "PoV items": return prefab.StartsWith("PT_", StringComparison.OrdinalIgnoreCase);
                case "PoV rings": return IsRing(item);
                case "PoV dust": return prefab.StartsWith("PT_", StringComparison.OrdinalIgnoreCase) && prefab.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0;
                // The rarity kinds map Magic to 1, Rare to 2, Unique to 3 and Legendary to 4; -1
                // matches none of them.
                case "Magic": return PovRarity(item) == 1;
                case "Rare": return PovRarity(item) == 2;
                case "Unique": return PovRarity(item) == 3;
                case "Legendary": return PovRarity(item) == 4;
            }
            if (prefab.StartsWith("PT_", StringComparison.OrdinalIgnoreCase)) return false;
            return KindOf(item) == label;
        }

        /// <summary>
        /// Matches indexes this array by kind, so the first 11 entries (All through Angelic) must
        /// stay aligned with BaseKinds.
        /// </summary>
        internal static readonly string[] Kinds = { "All", "Weapons", "Armor", "Tools", "Food", "Meads", "Materials", "Trophies", "Ammo", "Other", "Angelic", "PoV items", "PoV rings", "PoV dust", "Magic", "Rare", "Unique", "Legendary" };
    }
    // New loot lands below the hotbar row (y=0) first; the hotbar row is the
    // last resort.
    internal static class LootAwayFromHotbar
    {
        private static ConfigEntry<bool> Enabled;
        internal static void Init(ConfigFile cfg)
        {
            // On by default; read by both postfixes, which do nothing when it is off.
            Enabled = cfg.Bind("Window", "LootSkipsHotbar", true, EternalLocalization.ConfigText(
                "New items go into the backpack rows first and only into the hotbar (top row) when everything else is full. " +
                "Items you move yourself and stacks that add to an existing stack are not affected."));
        }

        internal static void Apply(Harmony h)
        {
            MethodInfo m = AccessTools.Method(typeof(Inventory), "FindEmptySlot");
            // Without FindEmptySlot neither patch is installed.
            if (m == null) { BrareViaPlugin.Log.LogWarning("LootAwayFromHotbar: Inventory.FindEmptySlot not found; loot can still land in the hotbar."); return; }
            HarmonyExtensions.SafePatch(h, m, null, new HarmonyMethod(typeof(LootAwayFromHotbar), "Postfix"), null);
            // Log items that land in the hotbar row through AddItem.
            foreach (MethodInfo am in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(x=>x.Name=="AddItem"&&!x.IsAbstract&&x.DeclaringType==typeof(Inventory)))
                HarmonyExtensions.SafePatch(h, am, null, new HarmonyMethod(typeof(LootAwayFromHotbar), "AddPostfix"), null);
        }

        // Which call added an item to the hotbar row; items arriving during a
        // load are not reported.
        private static int _told;
        /// <summary>
        /// Takes the first ItemData among the call's arguments as the added item and reports only a
        /// local-player item left in row 0; after 30 reports it returns at once.
        /// </summary>
        private static void AddPostfix(Inventory __instance, object[] __args)
        {
            try
            {
                if (_told >= 30 || Enabled == null || !Enabled.Value) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.GetInventory() != __instance) return;
                ItemDrop.ItemData added = null;
                if (__args != null) foreach (var a in __args) { ItemDrop.ItemData d = a as ItemDrop.ItemData; if (d != null) { added = d; break; } }
                if (added == null || added.m_gridPos.y != 0) return;
                // Frame capture starts two frames out, skipping the innermost frames.
                var st = new System.Diagnostics.StackTrace(2, false);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < st.FrameCount && i < 6; i++)
                {
                    string n = st.GetFrame(i)?.GetMethod()?.Name;
                    // A load method among the six nearest frames means the item is being restored,
                    // so nothing is reported.
                    if (n == "Load" || (n != null && (n.EndsWith("::Load>") || n.StartsWith("LoadPlayer")))) return;
                }
                // Up to four frames are joined as Type.Method, innermost first.
                for (int i = 0; i < st.FrameCount && i < 4; i++)
                {
                    System.Reflection.MethodBase m = st.GetFrame(i)?.GetMethod();
                    if (m == null) continue;
                    if (sb.Length > 0) sb.Append(" <- ");
                    sb.Append(m.DeclaringType?.FullName ?? "?");
                    sb.Append("."); sb.Append(m.Name);
                }
                _told++;
                BrareViaPlugin.Log.LogInfo(string.Format("LootAwayFromHotbar: '{0}' went into the hotbar row at ({1},{2}); added by {3}",
                    added.m_shared?.m_name, added.m_gridPos.x, added.m_gridPos.y, sb));
            }
            catch { }
        }

        /// <summary>
        /// Only a result in row 0 of the local player's inventory is replaced; results in any other
        /// row are left alone.
        /// </summary>
        private static void Postfix(Inventory __instance, ref Vector2i __result)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || __result.y != 0) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.GetInventory() != __instance) return;
                int baseH = __instance.GetHeight();
                // With PovBridge the scan stops at max(4, RowsWanted), or at 8 when it is unset,
                // so rows below that stay free. Example: height 10, RowsWanted 6 scans rows 1-5.
                if (PovBridge.Present)
                    baseH = Mathf.Min(baseH, InventoryRows.RowsWanted != null ? Mathf.Max(4, InventoryRows.RowsWanted.Value) : 8);
                int w = __instance.GetWidth();
                // Row 1 is scanned first, left to right, then each lower row; the first empty cell
                // wins.
                for (int y = 1; y < baseH; y++)
                    for (int x = 0; x < w; x++)
                        if (__instance.GetItemAt(x, y) == null) { __result = new Vector2i(x, y); return; }
                // every row below the hotbar full: let the hotbar row take it
            }
            catch { }
        }
    }
}
