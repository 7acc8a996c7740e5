/*
 * Gives Angelic armour a percentage armour bonus plus one secondary, either flat armour or flat
 * maximum health, all kept as strings in item custom data. Init binds the ranges that Roll,
 * RerollValue and RollSecondary read. Roll writes the first "aegis" slot once, and
 * AngelicAffixSlots adds slot 2 through RollSecondary and copied aegis slots 3 and 4. Apply
 * patches the game's armour getter so GetArmorPostfix scales its result by the summed aegis
 * percentage and then adds Fortified Hide. HealthBonus totals Vitality from the local player's
 * equipped pieces, and Tooltip describes the same stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Native Angelic armour line. Like the weapon line, these values are stored
    // in item custom data and do not need Path of Valheiman.
    internal static class AngelicArmorAffixes
    {
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> MinimumPercent;
        private static ConfigEntry<float> MaximumPercent;
        /// <summary>
        /// Range of the flat Vitality roll in health points, before the rarity multiplier.
        /// </summary>
        private static ConfigEntry<float> MinimumVitality;
        private static ConfigEntry<float> MaximumVitality;
        private const string AffixIdKey = "eternal_angelic_armor_affix_id";
        private const string AffixValueKey = "eternal_angelic_armor_affix_value";
        private const string SecondIdKey = "eternal_angelic_armor_affix_id_2";
        private const string SecondValueKey = "eternal_angelic_armor_affix_value_2";
        internal static bool IsEnabled { get { return Enabled != null && Enabled.Value; } }
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic", "ArmorAffixesEnabled", true,
                EternalLocalization.ConfigText("DEFAULT ON. Angelic armour receives one native Eternal armour affix when first marked. Works without Path of Valheiman."));
            MinimumPercent = cfg.Bind("Angelic", "ArmorAffixMinimumPercent", 5.0f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.armor_min", "Minimum rolled Angelic armour value bonus (%)."), new AcceptableValueRange<float>(0f, 50f)));
            MaximumPercent = cfg.Bind("Angelic", "ArmorAffixMaximumPercent", 12.0f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.armor_max", "Maximum rolled Angelic armour value bonus (%)."), new AcceptableValueRange<float>(0f, 100f)));
            MinimumVitality = cfg.Bind("Angelic", "ArmorSecondaryMinimumVitality", 5.0f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.vitality_min", "Minimum flat maximum-health bonus for the Vitality secondary affix."), new AcceptableValueRange<float>(0f, 250f)));
            MaximumVitality = cfg.Bind("Angelic", "ArmorSecondaryMaximumVitality", 15.0f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.vitality_max", "Maximum flat maximum-health bonus for the Vitality secondary affix."), new AcceptableValueRange<float>(0f, 500f)));
        }

        internal static void Apply(Harmony harmony)
        {
            // Looked up by name, so a missing method only disables the armour effect; rolls,
            // tooltips and HealthBonus do not depend on this patch.
            MethodInfo getArmor = AccessTools.Method(typeof(ItemDrop.ItemData), "GetArmor");
            if (getArmor == null)
            {
                BrareViaPlugin.Log.LogWarning("AngelicArmorAffixes: ItemData.GetArmor was not found; armour affix will not affect armour value.");
                return;
            }
            // Priority.Last places this postfix after postfixes with higher priority, so the
            // percentage scales whatever value they leave.
            harmony.Patch(
                original: getArmor,
                postfix: new HarmonyMethod(typeof(AngelicArmorAffixes), "GetArmorPostfix") {
                    priority = Priority.Last });
            BrareViaPlugin.Log.LogInfo("AngelicArmorAffixes: native armour and Vitality hooks initialized.");

        }

        /// <summary>
        /// Only helmet, chest, legs and shoulder items get an aegis roll, and only once per item
        /// instance. The defaults 5–12 with a multiplier of 2 store 10.0 to 24.0, and an inverted
        /// configuration collapses to the minimum.
        /// </summary>
        internal static void Roll(ItemDrop.ItemData item)
        {
            if (!Enabled.Value || !IsArmor(item)) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Keep an already-marked item's existing stored roll intact.
            if (item.m_customData.ContainsKey(AffixIdKey)) return;
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            float percent = UnityEngine.Random.Range(minimum, maximum);
            percent *= AngelicRarity.Multiplier(item);
            item.m_customData[AffixIdKey] = "aegis";
            item.m_customData[AffixValueKey] = percent.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fresh primary percentage with Roll's range and rarity scaling; nothing is written.
        /// </summary>
        internal static float RerollValue(ItemDrop.ItemData item)
        {
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            return UnityEngine.Random.Range(minimum, maximum) * AngelicRarity.Multiplier(item);
        }

        /// <summary>
        /// Needs a positive summed aegis percentage, and without it the secondary lines are hidden
        /// too. Fortified Hide shares the armour synergy with Aegis while Vitality uses the health
        /// synergy, matching GetArmorPostfix and HealthBonus.
        /// </summary>
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            float percent; if (!TryGet(item, out percent)) return null;
            if (!Enabled.Value) return "<color=#b9d8ff>" + EternalLocalization.T("affix.inactive_armor", "Aegis: stored roll is inactive (armour affixes disabled in configuration)") + "</color>";
            float multiplier = AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Armor);
            string result = "<color=#b9d8ff>" + EternalLocalization.T("affix.aegis", "Aegis") + ": +" + AngelicSkillSynergy.Show(percent, multiplier) + "% " + EternalLocalization.T("affix.armor", "armour") + "</color>";
            float fortified;
            if (TryGetFortified(item, out fortified))
                result += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.fortified_hide", "Fortified Hide") + ": +" + AngelicSkillSynergy.Show(fortified, multiplier) + " " + EternalLocalization.T("affix.flat_armor", "flat armour") + "</color>";
            float vitality;
            if (TryGetVitality(item, out vitality))
                result += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.vitality", "Vitality") + ": +" + AngelicSkillSynergy.Show(vitality, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Health)) + " " + EternalLocalization.T("affix.maximum_health", "maximum health") + "</color>";
            return result;
        }

        private static bool IsArmor(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            string type = item.m_shared.m_itemType.ToString();
            return type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder";
        }

        /// <summary>
        /// Sums slots the same way as the weapon line. Slot 1 must be aegis, and slots 2 to 4 add
        /// only when they also hold aegis: 8.0 in slot 1 and 5.6 in slot 3 give 13.6.
        /// </summary>
        private static bool TryGet(ItemDrop.ItemData item, out float percent)
        {
            percent = 0f; if (!AngelicItems.IsAngelic(item) || !IsArmor(item) || item.m_customData == null) return false;
            string id; string raw;
            if (!item.m_customData.TryGetValue(AffixIdKey, out id) || id != "aegis" ||
                !item.m_customData.TryGetValue(AffixValueKey, out raw)) return false;
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out percent);

            string id2; string raw2; float percent2;
            if (item.m_customData.TryGetValue(SecondIdKey, out id2) && id2 == "aegis" &&
                item.m_customData.TryGetValue(SecondValueKey, out raw2) &&
                float.TryParse(raw2, NumberStyles.Float, CultureInfo.InvariantCulture, out percent2))
                percent += Math.Max(0f, percent2);
            for (int slot = 3; slot <= 4; slot++)
            {
                string suffix = "_" + slot.ToString();
                string otherId; string otherRaw; float otherValue;
                if (item.m_customData.TryGetValue(AffixIdKey + suffix, out otherId) && otherId == "aegis" &&
                    item.m_customData.TryGetValue(AffixValueKey + suffix, out otherRaw) &&
                    float.TryParse(otherRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out otherValue))
                    percent += Math.Max(0f, otherValue);
            }

            return percent > 0f;
        }

        /// <summary>
        /// Picks Vitality when AngelicSkillSynergy.PreferFirstFamily favours health over armour for
        /// the given or local player, and Fortified Hide otherwise. Fortified Hide draws 2 to 8
        /// flat armour and Vitality the configured health range, both times the rarity multiplier.
        /// For example, Vitality 5–15 at a multiplier of 1.5 gives 7.5 to 22.5.
        /// </summary>
        internal static string RollSecondary(ItemDrop.ItemData item, out float value, Player player = null)
        {
            bool vitality = AngelicSkillSynergy.PreferFirstFamily(player ?? Player.m_localPlayer, item, AngelicAffixFamily.Health, AngelicAffixFamily.Armor);
            if (!vitality)
            {
                value = UnityEngine.Random.Range(2f, 8f) * AngelicRarity.Multiplier(item);
                return "fortified_hide";
            }

            float minimum = Math.Max(0f, MinimumVitality.Value);
            float maximum = Math.Max(MinimumVitality.Value, MaximumVitality.Value);
            value = UnityEngine.Random.Range(minimum, maximum) * AngelicRarity.Multiplier(item);
            return "vitality";
        }

        /// <summary>
        /// True only for a slot-2 fortified_hide with a positive parsed value.
        /// </summary>
        private static bool TryGetFortified(ItemDrop.ItemData item, out float value)
        {
            value = 0f;
            string id; string raw;
            return item != null && item.m_customData != null &&
                item.m_customData.TryGetValue(SecondIdKey, out id) && id == "fortified_hide" &&
                item.m_customData.TryGetValue(SecondValueKey, out raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f;
        }

        /// <summary>
        /// Only slot 2 is read, so Vitality never stacks across slots of one item.
        /// </summary>
        private static bool TryGetVitality(ItemDrop.ItemData item, out float value)
        {
            value = 0f;
            string id; string raw;
            return item != null && item.m_customData != null &&
                item.m_customData.TryGetValue(SecondIdKey, out id) && id == "vitality" &&
                item.m_customData.TryGetValue(SecondValueKey, out raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f;
        }

        // Flat maximum-health bonus from the local player's equipped Vitality armour.
        internal static float HealthBonus(Player __instance)
        {
            // Returns 0 for any player other than the local one, or when armour affixes are off.
            // Each equipped Angelic armour piece with Vitality adds its value times its own health
            // synergy: pieces of 10 and 6 with synergy 1 give 16.
            float result = 0f;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !Enabled.Value) return 0f;
                Inventory inventory = __instance.GetInventory(); if (inventory == null) return 0f;
                foreach (ItemDrop.ItemData live in inventory.GetAllItems())
                {
                    float raw;
                    if (live == null || !live.m_equipped || live == null || !AngelicItems.IsAngelic(live) || !IsArmor(live) || !TryGetVitality(live, out raw)) continue;
                    result += raw * AngelicSkillSynergy.Multiplier(live, AngelicAffixFamily.Health);
                }
            }
            catch (Exception e)
            {
                // Any exception is logged at debug level instead of being thrown, and the sum
                // gathered before it is returned.
                BrareViaPlugin.Log.LogDebug("AngelicArmorAffixes Vitality hook: " + e.Message);
            }

            return result;
        }

        // Scales the computed armour value and adds flat Fortified Hide armour.
        private static void GetArmorPostfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Non-Angelic or non-armour items and a disabled configuration leave the game's value
            // untouched.
            if (!Enabled.Value || !AngelicItems.IsAngelic(__instance) || !IsArmor(__instance)) return;
            float multiplier = AngelicSkillSynergy.Multiplier(__instance, AngelicAffixFamily.Armor);
            float percent;
            if (TryGet(__instance, out percent))
                __result = __result * (1.0f + percent * multiplier / 100.0f);
            float fortified;
            // Fortified Hide still applies when no aegis percentage is stored.
            if (TryGetFortified(__instance, out fortified))
                __result = __result + fortified * multiplier;
        }
    }
}
