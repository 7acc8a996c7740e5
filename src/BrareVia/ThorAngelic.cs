using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// <para>
    /// Thor's Angelic mark: an Envoy of one of your Allied sides offers to mark a piece of gear Angelic at
    /// the rarity you pick, for coins. It goes through EternalLoot's public lever for this,
    /// AngelicRarity.ForceTier, so the set marking, the tagged attack and the Angelic glint and
    /// vocabulary all stay EternalLoot's.
    /// </para>
    /// </summary>
    internal static class ThorAngelic
    {
        /// <summary>Off = Thor and the Envoys do not offer Angelic marks.</summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>Base Angelic mark price; Rare adds 5000 coins to it and Legendary 10000.</summary>
        internal static ConfigEntry<int> CostPerLevel;

        /// <summary>The mark options, in EternalLoot's tier vocabulary.</summary>
        internal static readonly string[] Tiers = { "ordinary", "rare", "legendary" };
        /// <summary>
        /// Tiers, TierNames and TierColors are read by the same tier index (0, 1, 2), and Cost uses
        /// that index too; keep the three arrays in step.
        /// </summary>
        internal static readonly string[] TierNames =
        {
            EternalLocalization.T("rarity.ordinary", "Ordinary"),
            EternalLocalization.T("rarity.rare", "Rare"), EternalLocalization.T("rarity.legendary", "Legendary"),
        };
        internal static readonly string[] TierColors = { "#a66bff", "#5fe36a", "#ffd24a" };

        internal static void Apply(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Thor", "MarkAngelic", true, EternalLocalization.ConfigText(
                "Envoys of a side you are Allied with offer to mark your gear Angelic at the rarity you pick "
                + "(Ordinary, Rare or Legendary), for coins. Off = they do not offer it."));
            CostPerLevel = cfg.Bind("Thor", "MarkAngelicCostPerLevel", 10000, new ConfigDescription(
                EternalLocalization.ConfigText("Base coins for Ordinary. Rare is base + 5000, Legendary is base + 10000."), new AcceptableValueRange<int>(0, 10000000)));
        }

        /// <summary>
        /// Negative values count as 0. With the default base of 10000, Ordinary costs 10000, Rare
        /// 15000 and Legendary 20000.
        /// </summary>
        internal static int Cost(int tier) => Math.Max(0, CostPerLevel.Value) + Math.Max(0, tier) * 5000;

        /// <summary>A player's gear that EternalLoot would mark at all and that is not Angelic yet, equipped
        /// items first. An empty list if there is no player or no inventory.</summary>
        internal static List<ItemDrop.ItemData> Gear(Player p)
        {
            var list = new List<ItemDrop.ItemData>();
            try
            {
                if (p == null) return list;
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                {
                    if (i == null || i.m_shared == null || i.m_shared.m_questItem) continue;
                    if (!AngelicItems.SupportsIntrinsicStone(i)) continue;
                    if (AngelicItems.IsAngelic(i)) continue;
                    list.Add(i);
                }
            }
            catch { /* no inventory */ }
            // false sorts before true, so the descending order puts equipped items first, then the
            // rest by name.
            return list.OrderByDescending(i => i.m_equipped).ThenBy(i => i.m_shared.m_name).ToList();
        }

        /// <summary>Buys the Angelic mark for one item. Returns null on success, else the reason offered,
        /// and charges nothing unless the mark lands.</summary>
        internal static string Mark(Player p, ItemDrop.ItemData item, int tier)
        {
            try
            {
                if (p == null || item == null || item.m_shared == null) return "That item is gone.";
                if (tier < 0 || tier >= Tiers.Length) return "Pick a rarity.";
                // The list the player picked from may be stale, so the item must still be in the
                // inventory.
                if (!p.GetInventory().GetAllItems().Contains(item)) return "That item is not on you any more.";
                if (AngelicItems.IsAngelic(item)) return "It is Angelic already.";
                if (!AngelicItems.SupportsIntrinsicStone(item)) return "I cannot mark that kind of gear.";
                int cost = Cost(tier);
                // Payment is checked before marking, so a short purse never touches the item. A
                // cost of 0 skips both payment calls.
                if (cost > 0 && !PlayerMarket.CanPay(p, cost)) return "That costs " + cost + " coins.";
                // Mark through EternalLoot's public lever, with the rarity forced rather than rolled,
                // and roll the item's data back if the mark is then refused or cannot be paid for.
                Dictionary<string, string> before = item.m_customData != null
                    ? new Dictionary<string, string>(item.m_customData) : null;
                // before is a copy, so restoring it undoes whatever ForceTier and Mark wrote. An
                // item that had no data gets an empty dictionary back, not null.
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                // The forced tier has to be set before Mark runs.
                AngelicRarity.ForceTier(item, Tiers[tier]);
                if (!AngelicItems.Mark(item))
                {
                    item.m_customData = before ?? new Dictionary<string, string>();
                    return "The mark would not take on that item.";
                }
                // The charge comes only after the mark took, and a failed charge rolls the item
                // data back.
                if (cost > 0 && !PlayerMarket.Charge(p, cost))
                {
                    item.m_customData = before ?? new Dictionary<string, string>();
                    return "That costs " + cost + " coins.";
                }
                // Refresh the inventory so the gear re-reads at once.
                try
                {
                    // The method is looked up by name at run time, and ?. skips the call if it is
                    // absent. Its own catch stops a paid mark from being reported as a failure.
                    AccessTools.Method(typeof(Inventory), "Changed")?.Invoke(p.GetInventory(), null);
                }
                catch { }
                return null;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorAngelic: " + e.Message);
                return "Something went wrong; you were not charged.";
            }
        }
    }
}
