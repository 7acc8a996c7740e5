/*
 * Grows an Angelic item's affixes from one seed to as many as four, storing everything as strings
 * in the item's custom data. Roll draws and saves a slot count from the rarity tier, then fills
 * slot 2 through the matching type's secondary roller and slots 3 and 4 with weaker copies of the
 * first affix. It only adds slots once a per-type roller has written the first id and value keys.
 * Count reads the saved count back, and the key helpers map an item type to the id and value key
 * prefixes that every slot suffix extends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BrareVia
{
    // Extends an Angelic item up to four native affix seeds. Seeds stay
    // invariant; skill synergy is applied live later.
    internal static class AngelicAffixSlots
    {
        // Rolled affix count, stored once per item.
        private const string CountKey = "eternal_angelic_affix_count";
        /// <summary>
        /// Returns the saved count clamped to 1–4, so a saved "7" gives 4 and "0" gives 1. Without
        /// a parsable saved count it falls back to the highest slot suffix whose id key exists,
        /// scanning 4 down to 2, so an item with only "_2" reports 2. Null items, missing custom
        /// data and items with no extra slots report 1.
        /// </summary>
        internal static int Count(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return 1;
            string raw; int count;
            if (item.m_customData.TryGetValue(CountKey, out raw) && int.TryParse(raw, out count)) return Math.Max(1, Math.Min(4, count));
            string id = IdKey(item);
            if (!string.IsNullOrEmpty(id))
                for (int check = 4; check >= 2; check--)
                    if (item.m_customData.ContainsKey(id + "_" + check.ToString())) return check;
            return 1;
        }
        internal static void ResetCountAndRoll(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return;
            // Dropping the stored count makes Roll draw a fresh one from the tier. Slot entries
            // already on the item are kept, and Roll skips any slot whose keys already exist.
            item.m_customData.Remove(CountKey); Roll(item);
        }
        internal static void Roll(ItemDrop.ItemData item, Player player = null)
        {
            if (!AngelicItems.IsAngelic(item) || item == null || item.m_shared == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            string rawCount; int count;
            if (!item.m_customData.TryGetValue(CountKey, out rawCount) ||
                !int.TryParse(rawCount, out count))
            {
                // Higher rarities raise the roll bracket; each bracket spans
                // two possible counts.
                string tier = AngelicRarity.GetTier(item);
                int minimum = tier == "legendary" || tier == "mythic" ? 3 : tier == "rare" || tier == "exalted" ? 2 : 1;
                int maximum = minimum + 1;
                // The integer Range excludes its upper bound, hence maximum + 1: a rare item calls
                // Range(2, 4) and gets 2 or 3.
                count = UnityEngine.Random.Range(minimum, maximum + 1);
                item.m_customData[CountKey] = count.ToString(CultureInfo.InvariantCulture);
            }
            // Clamps both fresh and stored counts, so a hand-edited stored 9 is used as 4.
            count = Math.Max(1, Math.Min(4, count));
            string idKey; string valueKey;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Weapon": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow":
                    idKey = "eternal_angelic_affix_id"; valueKey = "eternal_angelic_affix_value"; break;
                case "Helmet": case "Chest": case "Legs": case "Shoulder":
                    idKey = "eternal_angelic_armor_affix_id"; valueKey = "eternal_angelic_armor_affix_value"; break;
                case "Shield":
                    idKey = "eternal_angelic_shield_affix_id"; valueKey = "eternal_angelic_shield_affix_value"; break;
                case "Utility":
                    idKey = "eternal_angelic_utility_affix_id"; valueKey = "eternal_angelic_utility_affix_value"; break;
                default: return;
            }
            // Extra slots are built from the first affix, so an item without both primary keys
            // gets only the stored count and no new slots.
            if (!item.m_customData.ContainsKey(idKey) || !item.m_customData.ContainsKey(valueKey)) return;

            // Slot 2 is filled only once. The result is stored only when the roller returned an id
            // and a finite positive value; otherwise the slot stays empty and a later Roll tries
            // again.
            if (count >= 2 && !item.m_customData.ContainsKey(idKey + "_2"))
            {
                string secondId = null; float secondValue = 0f;
                if (idKey == "eternal_angelic_affix_id") AngelicAffixes.RollSecondary(item, out secondId, out secondValue, player);
                else if (idKey == "eternal_angelic_armor_affix_id") secondId = AngelicArmorAffixes.RollSecondary(item, out secondValue, player);
                else if (idKey == "eternal_angelic_shield_affix_id") secondId = AngelicShieldAffixes.RollSecondary(item, out secondValue, player);
                else if (idKey == "eternal_angelic_utility_affix_id") secondId = AngelicUtilityAffixes.RollSecondary(item, out secondValue, player);
                if (!string.IsNullOrEmpty(secondId) && IsValid(secondValue))
                {
                    item.m_customData[idKey + "_2"] = secondId;
                    item.m_customData[valueKey + "_2"] = secondValue.ToString("0.0", CultureInfo.InvariantCulture);
                }
            }

            // Runs only for counts of 3 or 4. Filled slots are skipped, so repeated calls do not
            // change earlier rolls.
            for (int slot = 3; slot <= count; slot++)
            {
                string suffix = "_" + slot.ToString();
                if (item.m_customData.ContainsKey(idKey + suffix) && item.m_customData.ContainsKey(valueKey + suffix)) continue;
                // Copy the first affix as a weaker extra seed. Armour adds its
                // numeric values cumulatively in their existing hooks.
                float primary;
                if (float.TryParse(item.m_customData[valueKey], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out primary) && IsValid(primary))
                {
                    // The float Range includes both ends, so a primary of 10.0 yields 5.5 to 8.5,
                    // saved with one decimal such as "7.2".
                    float extraValue = primary * UnityEngine.Random.Range(0.55f, 0.85f);
                    item.m_customData[idKey + suffix] = item.m_customData[idKey];
                    item.m_customData[valueKey + suffix] = extraValue.ToString("0.0", CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Draws a fresh 55–85% share of the stored primary value, the same factor Roll uses for
        /// extra slots; the slot argument does not affect the result. Returns 0 when the type has
        /// no affix keys or the primary value is missing, unparsable or not positive.
        /// </summary>
        internal static float RollExtraValue(ItemDrop.ItemData item, int slot)
        {
            string valueKey = item != null && item.m_shared != null ? ValueKey(item.m_shared.m_itemType.ToString()) : null;
            string raw; float primary;
            if (string.IsNullOrEmpty(valueKey) || item.m_customData == null ||
                !item.m_customData.TryGetValue(valueKey, out raw) ||
                !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out primary) ||
                !IsValid(primary))
                return 0f;
            return primary * UnityEngine.Random.Range(0.55f, 0.85f);
        }

        internal static string IdKey(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null ? IdKey(item.m_shared.m_itemType.ToString()) : null;
        }

        internal static string ValueKey(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null ? ValueKey(item.m_shared.m_itemType.ToString()) : null;
        }

        private static string IdKey(string type)
        {
            if (type == "Weapon" || type == "OneHandedWeapon" || type == "TwoHandedWeapon" || type == "TwoHandedWeaponLeft" || type == "Bow") return "eternal_angelic_affix_id";
            if (type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder") return "eternal_angelic_armor_affix_id";
            if (type == "Shield") return "eternal_angelic_shield_affix_id";
            if (type == "Utility") return "eternal_angelic_utility_affix_id";
            return null;
        }

        /// <summary>
        /// Derives the value key from the id key, turning "eternal_angelic_shield_affix_id" into
        /// "eternal_angelic_shield_affix_value"; unknown types give null.
        /// </summary>
        private static string ValueKey(string type)
        {
            string id = IdKey(type);
            return id != null ? id.Replace("_id", "_value") : null;
        }

        /// <summary>
        /// Accepts only finite values above zero, so a rolled 0 never becomes a stored slot.
        /// </summary>
        private static bool IsValid(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }
    }
}
