// Plain stand-in for Path of Valheiman's own types (PassiveTree namespace) that Eternal reaches by name from version
// 6.0.16: the tree's payment, creature and item rarity, loot grants (which drop the items they hand out), chests, the
// runic anvil and salvage, merchants and Levitation. Each answers from plain state (settings, custom data, the bag, the
// scene) and counts or logs what it is handed; the methods Eternal patches are kept out of line. No rule of that mod is
// rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PathOfValheiman;
using UnityEngine;
using Valheiman.Api;

namespace PassiveTree
{
    public enum ItemRarity { Normal, Magic, Rare, Unique, Legendary }

    public static class RarityRoll
    {
        /// <summary>The share of mod rewards a creature gives: its ZDO's pt.modshare.</summary>
        public static float ModRewardShare(Character c) => c != null && c.m_nview != null && c.m_nview.GetZDO() != null ? c.m_nview.GetZDO().GetFloat("pt.modshare") : 0f;
    }

    /// <summary>A character's tree: it pays in coins from that character's bag.</summary>
    public class Progress
    {
        private readonly Player player;

        public Progress(Player player) { this.player = player; }

        public static string PayName() => "$item_coins";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Have(string name) => player != null ? player.GetInventory().CountItems(name) : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPay(int cost) => Have(PayName()) >= cost;
    }

    public static class CreatureRarity
    {
        public static bool Working => PathOfValheimanPlugin.Instance != null && PathOfValheimanPlugin.Instance.CreatureRarity.Value;

        /// <summary>Marks a creature with a rarity (its ZDO's pt.rarity), which Creatures.RarityOf then reports.</summary>
        public static bool MarkOne(Character c, ItemRarity rarity)
        {
            ZDO zdo = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            if (zdo == null) return false;
            zdo.Set("pt.rarity", (int)rarity);
            return true;
        }
    }

    public static class CraftItems
    {
        public static int TierOf(ItemDrop.ItemData item) => Items.Int(item, "pt.tier");
    }

    public static class WorldChests
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Heightmap.Biome BiomeOf(Container c) => Heightmap.FindBiome(c.transform.position);
    }

    public static class RuneChest
    {
        public static bool Is(Container c) => c != null && c.name.StartsWith("PT_RuneChest");
    }

    public static class CraftAttributes
    {
        public static bool ChestsNow(Player p, bool? force) => force ?? false;
    }

    public static class Crafting
    {
        /// <summary>Its own switch for paying missing dust from chests.</summary>
        public static bool crafting;
    }

    /// <summary>The salvage / disenchant tab.</summary>
    public static class CraftSalvage
    {
        public static bool Salvaging { get; set; }

        public static bool Runecarver(Player p) => false;

        public static bool InUse(Player p, ItemDrop.ItemData item) => item != null && item.m_equipped;

        public static Recipe ListRecipe(ItemDrop.ItemData item) => RecipeOf(item);

        public static bool Allowed(ItemDrop.ItemData item) => item != null && item.m_shared.m_maxStackSize == 1;

        public static Recipe RecipeOf(ItemDrop.ItemData item) =>
            item == null || ObjectDB.instance == null ? null
                : ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

        public static bool AtStation(Player p, Recipe recipe) => recipe != null;

        public static void RowTip(GameObject row, ItemDrop.ItemData item) { }

        public static void RowHue(GameObject row, ItemDrop.ItemData item) { }
    }

    public static class Levitate
    {
        /// <summary>Whether its key is held.</summary>
        public static bool Holding;
        public static int Stops;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Held() => Holding;

        public static void Stop() { Holding = false; Stops++; }

        public static class Player_FixedUpdate_Levitate
        {
            public static int Steps;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance) { if (Held()) Steps++; }
        }
    }
}

namespace PassiveTree.Loot
{
    public static class ItemAscension
    {
        /// <summary>The biome an item comes from: its custom data pt.biome.</summary>
        public static Heightmap.Biome BiomeOf(ItemDrop.ItemData item) =>
            Enum.TryParse(Items.Data(item, "pt.biome"), out Heightmap.Biome b) ? b : Heightmap.Biome.None;
    }

    public static class Disenchant
    {
        public static bool Can(ItemDrop.ItemData item) => Items.RarityOf(item) > 0;

        /// <summary>The dust disenchanting gives back: its custom data pt.returns, "azurite,divine".</summary>
        public static void Returns(ItemDrop.ItemData item, out int azurite, out int divine)
        {
            string[] f = (Items.Data(item, "pt.returns") ?? "").Split(',');
            azurite = f.Length > 0 && int.TryParse(f[0], out int a) ? a : 0;
            divine = f.Length > 1 && int.TryParse(f[1], out int d) ? d : 0;
        }
    }

    /// <summary>Loot it hands out: each grant and chest fill is counted and logged; a grant drops its items at its spot.</summary>
    public static class LootDrops
    {
        public static int Grants, Chests;
        /// <summary>The item prefabs a grant hands out, one of each (none until set).</summary>
        public static readonly List<string> Items = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Grant(string kind, string asPrefab, Vector3 at, int level)
        {
            Grants++;
            foreach (string name in Items)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (prefab != null) ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, at + Vector3.up, Quaternion.identity);
            }
            Debug.Log("[Path of Valheiman] loot granted: " + kind + " as '" + asPrefab + "' (lvl " + level + ") at " + at + ".");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Chest(Container c) { Chests++; }
    }
}

namespace PassiveTree.RunicCraft
{
    /// <summary>The runic anvil: a container named PT_RunicAnvil; dust is counted and taken from the bag.</summary>
    public static class Anvil
    {
        public static bool IsDust(string id) => id != null && id.EndsWith("Dust");

        public static bool Is(Container c) => c != null && c.name.StartsWith("PT_RunicAnvil");

        public static bool AtTable(Player p) =>
            p != null && UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Any(c => Is(c) && Vector3.Distance(c.transform.position, p.transform.position) < 5f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int NearDust(Player p, string id) => p == null ? 0 : p.GetInventory().GetAllItems().Where(i => Named(i, id)).Sum(i => i.m_stack);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int TakeNearDust(Player p, string id, int n)
        {
            int taken = 0;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().Where(i => Named(i, id)).ToList())
            {
                int take = Math.Min(n - taken, i.m_stack);
                p.GetInventory().RemoveItem(i, take);
                taken += take;
            }
            return taken;
        }

        static bool Named(ItemDrop.ItemData i, string id) => i.m_dropPrefab != null && i.m_dropPrefab.name == id;
    }
}

namespace PassiveTree.Encounters
{
    /// <summary>Its travelling merchants: they count the coins in the bag and take a price from it.</summary>
    public static class Merchants
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Coins(Player p) => p != null ? p.GetInventory().CountItems(Progress.PayName()) : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Buy(Player p, int price)
        {
            if (Coins(p) < price) return false;
            p.GetInventory().RemoveItem(Progress.PayName(), price);
            return true;
        }
    }

    /// <summary>Its rebuild of a trader's window; each rebuild is counted.</summary>
    public static class MerchantsUi
    {
        public static int Rebuilds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Rebuild(StoreGui gui) { Rebuilds++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fill(StoreGui gui) { Rebuilds++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Refresh() { Rebuilds++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnAnswer(int choice) { }
    }
}
