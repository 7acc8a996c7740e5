/*
 * Assigns each Angelic item a quality tier, stores it in the item's custom data, and turns that
 * tier into an affix-value multiplier and a tooltip line. Init must run first, because Roll and
 * Multiplier read the static config entries it binds. Roll writes a tier only when none is stored,
 * while ForceTier overwrites it. GetTier reads the tier back, mapping "mythic" and "exalted" to
 * "legendary" and "rare" and any other value to "ordinary". Multiplier and Tooltip both go through
 * GetTier, so they agree on the tier.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    internal static class AngelicRarity
    {
        /// <summary>
        /// Key under which the tier string lives in m_customData; renaming it would leave tiers
        /// already stored on items unread.
        /// </summary>
        private const string TierKey = "eternal_angelic_rarity_tier";
        private static ConfigEntry<bool> Enabled;
        /// <summary>
        /// The two chances are percentages from 0 to 100, and the two multipliers scale affix
        /// values.
        /// </summary>
        private static ConfigEntry<float> RareChance, LegendaryChance, RareMultiplier, LegendaryMultiplier;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic", "EnableRarityTiers", true, EternalLocalization.ConfigText("DEFAULT ON. Angelic items roll a persistent quality tier that scales their native Eternal affix."));
            RareChance = cfg.Bind("Angelic", "ExaltedChancePercent", 25f, new ConfigDescription(EternalLocalization.T("cfg.angelic.rare_chance", "Chance for a Rare Angelic item. Legacy config key name retained for existing installations."), new AcceptableValueRange<float>(0f, 100f)));
            LegendaryChance = cfg.Bind("Angelic", "MythicChancePercent", 5f, new ConfigDescription(EternalLocalization.T("cfg.angelic.legendary_chance", "Chance for a Legendary Angelic item. Legacy config key name retained; Legendary chance takes priority over Rare."), new AcceptableValueRange<float>(0f, 100f)));
            RareMultiplier = cfg.Bind("Angelic", "ExaltedAffixMultiplier", 1.25f, new ConfigDescription(EternalLocalization.T("cfg.angelic.rare_multiplier", "Multiplier applied to the rolled affix value on Rare items. Legacy config key name retained."), new AcceptableValueRange<float>(1f, 3f)));
            LegendaryMultiplier = cfg.Bind("Angelic", "MythicAffixMultiplier", 1.5f, new ConfigDescription(EternalLocalization.T("cfg.angelic.legendary_multiplier", "Multiplier applied to the rolled affix value on Legendary items. Legacy config key name retained."), new AcceptableValueRange<float>(1f, 5f)));
        }

        /// <summary>Rolls a persistent quality tier unless one is already stored.</summary>
        internal static void Roll(ItemDrop.ItemData item)
        {
            // Items without shared data get no tier at all.
            if (item?.m_shared == null)
                return;
            if (item.m_customData == null)
                item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            // Any stored tier, "ordinary" included, is kept, so each item rolls at most once.
            if (item.m_customData.ContainsKey(TierKey))
                return;
            if (!Enabled.Value)
            {
                // When tiers are off the item is still marked "ordinary", so turning the option on
                // later will not roll this item.
                item.m_customData[TierKey] = "ordinary";
                return;
            }

            // Both chances are clamped again here, so out-of-range values written by hand into the
            // config still give a valid split.
            float legendaryTarget = Math.Max(0f, Math.Min(100f, LegendaryChance.Value));
            float rareTarget = Math.Max(0f, Math.Min(100f, RareChance.Value));
            float roll = UnityEngine.Random.Range(0f, 100f);
            // Legendary takes [0, L) and rare the next R points, capped at 100. With L=5 and R=25,
            // a roll of 3 is legendary, 20 is rare and 30 is ordinary. If L+R exceeds 100, rare
            // only gets 100-L.
            string tier = roll < legendaryTarget ? "legendary" :
                roll < Math.Min(100f, legendaryTarget + rareTarget) ? "rare" : "ordinary";
            item.m_customData[TierKey] = tier;
        }

        /// <summary>Stores the requested tier, accepting the legacy tier names.</summary>
        internal static void ForceTier(ItemDrop.ItemData item, string tier)
        {
            // Unlike Roll, this does not create the dictionary, so an item without custom data is
            // left unchanged.
            if (item?.m_customData == null)
                return;
            // Matching ignores case, and any other input, null included, is stored as "ordinary".
            string normalized = string.Equals(tier, "legendary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tier, "mythic", StringComparison.OrdinalIgnoreCase) ? "legendary"
                : string.Equals(tier, "rare", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(tier, "exalted", StringComparison.OrdinalIgnoreCase) ? "rare" : "ordinary";
            item.m_customData[TierKey] = normalized;
        }

        /// <summary>
        /// The Max(1f, ...) clamp means a tier never shrinks an affix; ordinary items get exactly
        /// 1.
        /// </summary>
        internal static float Multiplier(ItemDrop.ItemData item)
        {
            string tier = GetTier(item);
            if (tier == "legendary" || tier == "mythic")
                return Math.Max(1f, LegendaryMultiplier.Value);
            return tier == "rare" || tier == "exalted" ? Math.Max(1f, RareMultiplier.Value) : 1f;
        }

        internal static string GetTier(ItemDrop.ItemData item)
        {
            // Missing data or a missing key both read as "ordinary".
            if (item?.m_customData == null || !item.m_customData.TryGetValue(TierKey, out string value))
                return "ordinary";
            if (value == "mythic")
                return "legendary";
            if (value == "exalted")
                return "rare";
            return value == "rare" || value == "legendary" ? value : "ordinary";
        }

        /// <summary>
        /// Returns null for non-Angelic items, so the caller adds no line.
        /// </summary>
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            if (!AngelicItems.IsAngelic(item))
                return null;
            string tier = GetTier(item);
            // Gold marks legendary, green marks rare and purple marks ordinary.
            string color = tier == "legendary" || tier == "mythic" ? "#ffd24a" : tier == "rare" || tier == "exalted" ? "#5fe36a" : "#a66bff";
            float multiplier = Multiplier(item);
            int slots = AngelicAffixSlots.Count(item);
            // Text is singular only when the slot count is exactly 1. The multiplier uses "0.##"
            // in invariant culture, so 1.25 shows as "x1.25", 1.5 as "x1.5" and 1 as "x1".
            return "<color=" + color + ">" + slots + " " + EternalLocalization.T(slots == 1 ? "rarity.native_affix" : "rarity.native_affixes", slots == 1 ? "native affix" : "native affixes") + " · " + EternalLocalization.T("rarity.affix_power", "Affix power") + " x" + multiplier.ToString("0.##", CultureInfo.InvariantCulture) + "</color>";
        }
    }
}
