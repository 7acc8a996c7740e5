/*
 * Spends Bloodgold Blessing items from the player's inventory to change an Angelic item's stored
 * affixes or its quality. Affixes live as string pairs in the item's m_customData: an id key and a
 * value key per slot, and slot N of 2 or more uses the slot-1 keys plus "_N". GetAffixSlotInfo
 * maps the item type to those keys, the blessing prefab, a label, a roll function and a cap. The
 * affix operations share one order: validate the item and stored value, work out or roll the new
 * value, resolve the blessing by prefab name through ZNetScene, consume the cost, and then ask
 * AngelicUpgradeGate.ModifierFails whether the attempt is lost. A lost attempt still returns true
 * because the Blessings are gone, while every earlier rejection returns false with nothing
 * consumed. SlotCount, SlotSummary, Describe and the Blessing helpers only read the same keys for
 * display.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Endgame refinement of Angelic items. Only the Ashlands blessings change the item.</summary>
    internal static class AngelicForge
    {
        /// <summary>
        /// Per-item counter of successful slot-1 upgrades made by TryUpgrade; slot upgrades through
        /// TryUpgradeSlot for slot 2 and above do not touch it.
        /// </summary>
        private const string UpgradeCountKey = "eternal_angelic_forge_upgrade_count";
        /// <summary>
        /// Step and cap for percentage affixes, which is every supported type except Utility. Each
        /// upgrade adds 1 and never goes past 30, so 29.5 becomes 30.0, not 30.5.
        /// </summary>
        private const float PercentStep = 1f;
        private const float PercentCap = 30f;
        /// <summary>
        /// Step and cap for the Utility carry-weight affix. Other code compares cap against
        /// CarryCap to choose between the " carry weight" and "%" suffixes in messages.
        /// </summary>
        private const float CarryStep = 5f;
        private const float CarryCap = 150f;

        /// <summary>
        /// Slot 1 uses the plain keys and slots 2 to MaxSlots add "_2", "_3" and "_4". SlotCount,
        /// SlotSummary and TryUnlockNextSlot loop up to this bound.
        /// </summary>
        internal const int MaxSlots = 4;

        /// <summary>
        /// Wrapper for a console: it runs TryUpgrade, prints the message to the terminal when one
        /// is given, and returns TryUpgrade's result. That result is also true when the blessing
        /// was spent on a lost attempt.
        /// </summary>
        internal static bool Upgrade(Player player, ItemDrop.ItemData item, Terminal context)
        {
            string message;
            bool changed = TryUpgrade(player, item, out message);
            context?.AddString(message);
            return changed;
        }

        internal static bool TryUpgrade(Player player, ItemDrop.ItemData item, out string message)
        {
            // Affix changes are blocked until the gate key is set, and at this point nothing has
            // been read or consumed.
            if (!AngelicUpgradeGate.KeySet())
            {
                message = "Modifiers can only be changed after the Queen has fallen.";
                return false;
            }
            // Default message for the early return just below, which covers a null player or item,
            // missing shared data and non-Angelic items.
            message = "Forge: select an Angelic item in your inventory.";
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item)) return false;
            var data = item.m_customData;
            if (data == null) { message = "Forge: this Angelic item has no native Eternal affix to upgrade."; return false; }

            string idKey, valueKey, currencyPrefab, label;
            float step, cap;
            // The item type name picks the key pair, the blessing prefab, the localized label, the
            // step and the cap. Weapons use the Weapon blessing and all other types use the Armor
            // one. This is the same table as GetAffixSlotInfo, with a step added.
            switch (item.m_shared.m_itemType.ToString())
            {
                // The five weapon type names share one affix; Bow counts as a weapon here and in
                // every other type check in this class.
                case "Weapon": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow":
                    idKey = "eternal_angelic_affix_id"; valueKey = "eternal_angelic_affix_value"; currencyPrefab = "Upgrader7Weapon"; label = EternalLocalization.T("affix.celestial_might", "Celestial Might"); step = PercentStep; cap = PercentCap; break;
                case "Helmet": case "Chest": case "Legs": case "Shoulder":
                    idKey = "eternal_angelic_armor_affix_id"; valueKey = "eternal_angelic_armor_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.aegis", "Aegis"); step = PercentStep; cap = PercentCap; break;
                case "Shield":
                    idKey = "eternal_angelic_shield_affix_id"; valueKey = "eternal_angelic_shield_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.aegis_guard", "Aegis Guard"); step = PercentStep; cap = PercentCap; break;
                case "Utility":
                    idKey = "eternal_angelic_utility_affix_id"; valueKey = "eternal_angelic_utility_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.burdenless", "Burdenless"); step = CarryStep; cap = CarryCap; break;
                default:
                    message = "Forge: this equipment slot is not supported."; return false;
            }

            float currentValue;
            // The item must already carry the native primary affix for its type, with a value that
            // parses under the invariant culture and is positive. A string such as "12,5" fails
            // here rather than being misread under a local culture.
            if (!data.ContainsKey(idKey) || !data.ContainsKey(valueKey) || !HasExpectedPrimaryAffix(item, idKey) || !float.TryParse(data[valueKey], NumberStyles.Float, CultureInfo.InvariantCulture, out currentValue) || !IsFinitePositive(currentValue))
            {
                message = "Forge: the stored affix is missing or invalid. No currency was consumed."; return false;
            }
            // The 0.0001 tolerance treats a value stored as "30.0", or parsed to just under 30, as
            // capped. No blessing is charged for an upgrade that cannot raise it.
            if (currentValue >= cap - 0.0001f) { message = "Forge: " + label + " is already at its cap (" + cap.ToString("0.#", CultureInfo.InvariantCulture) + ")."; return false; }
            // Clamped add: Aegis 12.0 gives 13.0, and Burdenless 148.0 gives min(150, 153) =
            // 150.0.
            float nextValue = Math.Min(cap, currentValue + step);
            // Guards against a clamped result that does not actually rise, so no blessing is taken
            // for an upgrade that changes nothing.
            if (!IsFinitePositive(nextValue) || nextValue <= currentValue) { message = "Forge: the upgrade value is invalid. No currency was consumed."; return false; }

            // Every check that can fail without cost runs before the inventory is touched.
            Inventory inventory = player.GetInventory();
            if (inventory == null) { message = "Forge: player inventory is unavailable. No currency was consumed."; return false; }
            // The blessing is looked up by prefab name, then matched in the inventory by its
            // shared m_name, which is the name CountItems and RemoveItem compare against.
            var currency = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(currencyPrefab) : null;
            var currencyData = currency != null ? currency.GetComponent<ItemDrop>() : null;
            if (currencyData == null || currencyData.m_itemData == null || currencyData.m_itemData.m_shared == null) { message = "Forge: required Bloodgold Blessing is not loaded (" + currencyPrefab + ")."; return false; }
            string currencyName = currencyData.m_itemData.m_shared.m_name;
            // TryConsume checks the count first, so a player without a blessing loses nothing.
            if (!TryConsume(inventory, currencyName, 1)) { message = "Forge: requires 1 Ashlands " + (currencyPrefab == "Upgrader7Weapon" ? "Bloodgold Battle Blessing" : "Bloodgold Protection Blessing") + ". No item was changed."; return false; }
            // The gate roll happens only after payment; upgrades and unlocks pass false and
            // rerolls pass true. Returning true tells the caller the inventory changed even though
            // the item did not.
            if (AngelicUpgradeGate.ModifierFails(false))
            {
                message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed.";
                return true;
            }

            // The value is stored with one decimal. The counter is read leniently: a missing or
            // unparseable entry counts as 0, so the first success writes "1".
            data[valueKey] = nextValue.ToString("0.0", CultureInfo.InvariantCulture);
            int upgrades = 0; string priorUpgrades;
            if (data.TryGetValue(UpgradeCountKey, out priorUpgrades)) int.TryParse(priorUpgrades, out upgrades);
            data[UpgradeCountKey] = (upgrades + 1).ToString(CultureInfo.InvariantCulture);
            // The suffix follows the step: a step of 1 marks a percentage affix, and the carry
            // step of 5 reads as carry weight.
            message = "Forge success: " + label + " increased from " + currentValue.ToString("0.0", CultureInfo.InvariantCulture) + " to " + nextValue.ToString("0.0", CultureInfo.InvariantCulture) + (step == 1f ? "%" : " carry weight") + ". Consumed 1 Ashlands " + (currencyPrefab == "Upgrader7Weapon" ? "Bloodgold Battle Blessing" : "Bloodgold Protection Blessing") + ".";
            return true;
        }

        /// <summary>
        /// Consumes one blessing to raise the item's quality by one level while
        /// preserving the Divine Stone marker and every affix.
        /// </summary>
        internal static bool TryUpgradeQuality(Player player, ItemDrop.ItemData item, out string message)
        {
            // Unlike the affix operations, this path has no gate-key check and no ModifierFails
            // roll, so once a blessing is consumed the quality always rises by one.
            message = "Quality upgrade: select an Angelic item.";
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item)) return false;
            // m_quality is one field on the ItemData, so raising it on a stack would raise every
            // item in that stack.
            if (item.m_stack != 1) { message = "Quality upgrade: split the Angelic item into a single-item stack first. Nothing was changed."; return false; }

            // Both values are floored at 1. An item with m_quality 0 is treated as quality 1 and
            // becomes 2; with m_maxQuality 4 and quality 4 the upgrade is refused.
            int max = Math.Max(1, item.m_shared.m_maxQuality), current = Math.Max(1, item.m_quality);
            if (current >= max) { message = "Quality upgrade: already at maximum quality (" + current + ")."; return false; }
            string itemType = item.m_shared.m_itemType.ToString();
            // Shields count as armour here. Utility items match neither list and are refused,
            // unlike in the affix paths.
            bool weapon = itemType == "Weapon" || itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" ||
                          itemType == "TwoHandedWeaponLeft" || itemType == "Bow";
            bool armor = itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" ||
                         itemType == "Shoulder" || itemType == "Shield";
            if (!weapon && !armor)
            {
                message = "Quality upgrade: this Angelic equipment type is not supported.";
                return false;
            }

            // Weapons pay with the Weapon blessing, and armour and shields pay with the Armor
            // blessing.
            string currencyPrefab = weapon ? "Upgrader7Weapon" : "Upgrader7Armor";
            Inventory inventory = player.GetInventory();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(currencyPrefab) : null;
            var currencyDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A null inventory and an unloaded blessing prefab share one message here.
            if (inventory == null || currencyDrop?.m_itemData?.m_shared == null)
            {
                message = "Quality upgrade: required Bloodgold Blessing is not loaded. No item or currency was changed.";
                return false;
            }
            string currencyName = currencyDrop.m_itemData.m_shared.m_name;
            // This separate count check gives a message that names the blessing; TryConsume then
            // repeats the count before removing anything.
            if (inventory.CountItems(currencyName) < 1)
            {
                message = "Quality upgrade: requires 1 " + (weapon ? "Bloodgold Battle Blessing" : "Bloodgold Protection Blessing") + ". No item was changed.";
                return false;
            }
            if (!TryConsume(inventory, currencyName, 1))
            {
                message = "Quality upgrade: currency could not be consumed. No item was changed.";
                return false;
            }

            // Only m_quality changes, and m_customData, which holds the affixes, is left as it
            // was.
            item.m_quality = current + 1;
            message = "Angelic quality upgraded: " + current + " → " + item.m_quality +
                ". Consumed 1 " + (weapon ? "Bloodgold Battle Blessing" : "Bloodgold Protection Blessing") +
                ". Angelic rarity, Divine Stone, and affixes were preserved.";
            return true;
        }

        /// <summary>
        /// Replaces the slot-1 value of the native affix with a fresh roll from the type's
        /// RerollValue function, clamped to the cap, for 3 blessings. The new value can be lower
        /// than the old one.
        /// </summary>
        internal static bool TryReroll(Player player, ItemDrop.ItemData item, out string message)
        {
            if (!AngelicUpgradeGate.KeySet())
            {
                message = "Modifiers can only be changed after the Queen has fallen.";
                return false;
            }
            message = "Forge: select an Angelic item to reroll.";
            // Here a null m_customData falls into the generic message instead of getting a
            // dedicated one.
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item) || item.m_customData == null) return false;
            string idKey, valueKey, currencyPrefab, label;
            // roll is the per-type value generator; cap is 30 for percentage affixes and 150 for
            // Burdenless.
            Func<ItemDrop.ItemData, float> roll;
            float cap;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Weapon": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow":
                    idKey = "eternal_angelic_affix_id"; valueKey = "eternal_angelic_affix_value"; currencyPrefab = "Upgrader7Weapon"; label = EternalLocalization.T("affix.celestial_might", "Celestial Might"); roll = AngelicAffixes.RerollValue; cap = PercentCap; break;
                case "Helmet": case "Chest": case "Legs": case "Shoulder":
                    idKey = "eternal_angelic_armor_affix_id"; valueKey = "eternal_angelic_armor_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.aegis", "Aegis"); roll = AngelicArmorAffixes.RerollValue; cap = PercentCap; break;
                case "Shield":
                    idKey = "eternal_angelic_shield_affix_id"; valueKey = "eternal_angelic_shield_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.aegis_guard", "Aegis Guard"); roll = AngelicShieldAffixes.RerollValue; cap = PercentCap; break;
                case "Utility":
                    idKey = "eternal_angelic_utility_affix_id"; valueKey = "eternal_angelic_utility_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.burdenless", "Burdenless"); roll = AngelicUtilityAffixes.RerollValue; cap = CarryCap; break;
                default:
                    message = "Forge: this equipment slot is not supported."; return false;
            }
            // Both keys must exist and the stored id must be the native primary id for this type;
            // a slot-1 id holding anything else is not rerolled.
            if (!item.m_customData.ContainsKey(idKey) || !item.m_customData.ContainsKey(valueKey) || !HasExpectedPrimaryAffix(item, idKey)) { message = "Forge: no compatible native Eternal affix was found on this item."; return false; }
            float currentValue;
            if (!float.TryParse(item.m_customData[valueKey], NumberStyles.Float, CultureInfo.InvariantCulture, out currentValue) || !IsFinitePositive(currentValue)) { message = "Forge: the stored affix value is invalid. No currency was consumed."; return false; }
            // The currency is resolved and the value rolled before any payment, so a bad roll or a
            // missing prefab costs nothing.
            var currency = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(currencyPrefab) : null;
            var currencyData = currency != null ? currency.GetComponent<ItemDrop>() : null;
            if (currencyData == null || currencyData.m_itemData == null || currencyData.m_itemData.m_shared == null) { message = "Forge: required Bloodgold Blessing is not loaded (" + currencyPrefab + ")."; return false; }
            string currencyName = currencyData.m_itemData.m_shared.m_name;
            float rolled = roll(item);
            if (!IsFinitePositive(rolled)) { message = "Forge: the affix roll was invalid. No currency was consumed."; return false; }
            // Clamp, then check again: a roll of 34.0 for Aegis is stored as 30.0.
            float nextValue = Math.Min(cap, rolled);
            if (!IsFinitePositive(nextValue)) { message = "Forge: the affix roll was invalid. No currency was consumed."; return false; }
            Inventory inventory = player.GetInventory();
            if (inventory == null) { message = "Forge: player inventory is unavailable. No currency was consumed."; return false; }
            // A reroll costs three blessings of the same kind as an upgrade; holding fewer than
            // three leaves the inventory unchanged.
            if (!TryConsume(inventory, currencyName, 3)) { message = "Forge: reroll requires 3 Ashlands " + (currencyPrefab == "Upgrader7Weapon" ? "Bloodgold Battle Blessings" : "Bloodgold Protection Blessings") + ". No item was changed."; return false; }
            // Rerolls pass true to the gate roll, unlike upgrades and unlocks.
            if (AngelicUpgradeGate.ModifierFails(true))
            {
                message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed.";
                return true;
            }
            item.m_customData[valueKey] = nextValue.ToString("0.0", CultureInfo.InvariantCulture);
            // This reroll counter is shared with TryRerollSlot, and an unparseable prior value
            // restarts it at 1.
            int count = 0; string priorCount;
            if (item.m_customData.TryGetValue("eternal_angelic_forge_reroll_count", out priorCount)) int.TryParse(priorCount, out count);
            item.m_customData["eternal_angelic_forge_reroll_count"] = (count + 1).ToString(CultureInfo.InvariantCulture);
            // The suffix is chosen by cap, so only Utility, with cap 150, reads "carry weight".
            message = "Reroll complete: " + label + " changed from " + currentValue.ToString("0.0", CultureInfo.InvariantCulture) + " to " + nextValue.ToString("0.0", CultureInfo.InvariantCulture) + (cap == CarryCap ? " carry weight" : "%") + ". Consumed 3 Ashlands " + (currencyPrefab == "Upgrader7Weapon" ? "Bloodgold Battle Blessings" : "Bloodgold Protection Blessings") + ".";
            return true;
        }

        /// <summary>Shared slot rules for each supported equipment type.</summary>
        private static bool GetAffixSlotInfo(ItemDrop.ItemData item, out string idKey, out string valueKey, out string currencyPrefab, out string label, out Func<ItemDrop.ItemData, float> roller, out float cap)
        {
            // The outs are set before any return so callers may read them after a false result,
            // with cap defaulting to PercentCap. The method returns false for a null item, missing
            // shared data, or any type outside the weapon, armour, shield and utility groups.
            idKey = valueKey = currencyPrefab = label = null;
            roller = null;
            cap = PercentCap;
            if (item == null || item.m_shared == null) return false;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Weapon":
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                    idKey = "eternal_angelic_affix_id"; valueKey = "eternal_angelic_affix_value"; currencyPrefab = "Upgrader7Weapon"; label = EternalLocalization.T("affix.celestial_might", "Celestial Might"); roller = AngelicAffixes.RerollValue; cap = PercentCap; return true;
                case "Helmet":
                case "Chest":
                case "Legs":
                case "Shoulder":
                    idKey = "eternal_angelic_armor_affix_id"; valueKey = "eternal_angelic_armor_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.aegis", "Aegis"); roller = AngelicArmorAffixes.RerollValue; cap = PercentCap; return true;
                case "Shield":
                    idKey = "eternal_angelic_shield_affix_id"; valueKey = "eternal_angelic_shield_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.aegis_guard", "Aegis Guard"); roller = AngelicShieldAffixes.RerollValue; cap = PercentCap; return true;
                case "Utility":
                    idKey = "eternal_angelic_utility_affix_id"; valueKey = "eternal_angelic_utility_affix_value"; currencyPrefab = "Upgrader7Armor"; label = EternalLocalization.T("affix.burdenless", "Burdenless"); roller = AngelicUtilityAffixes.RerollValue; cap = CarryCap; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Adds slot 2 to an item whose slot 1 holds a valid native affix. A type-specific
        /// secondary id and value are generated first, then 5 blessings are spent, and then the
        /// gate roll decides whether the keys are written.
        /// </summary>
        internal static bool TryUnlockSecondSlot(Player player, ItemDrop.ItemData item, out string message)
        {
            if (!AngelicUpgradeGate.KeySet())
            {
                message = "Modifiers can only be changed after the Queen has fallen.";
                return false;
            }
            message = "Forge: select an Angelic item.";
            string idKey, valueKey, currencyPrefab, label;
            Func<ItemDrop.ItemData, float> roller;
            float cap;
            // A false result from GetAffixSlotInfo also lands on the generic message, so
            // unsupported types and non-Angelic items read the same.
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item) || item.m_customData == null || !GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return false;
            float currentValue;
            if (!item.m_customData.ContainsKey(idKey) || !item.m_customData.ContainsKey(valueKey) || !HasExpectedPrimaryAffix(item, idKey) || !float.TryParse(item.m_customData[valueKey], NumberStyles.Float, CultureInfo.InvariantCulture, out currentValue) || !IsFinitePositive(currentValue)) { message = "Forge: this item has no valid native affix to expand. No currency was consumed."; return false; }
            // The slot-2 keys are the slot-1 keys plus "_2", the same as SlotSuffix(2) gives.
            string secondId = idKey + "_2", secondValue = valueKey + "_2";
            // Either key alone counts as unlocked, so a slot 2 with only one key blocks this path
            // rather than being overwritten.
            if (item.m_customData.ContainsKey(secondId) || item.m_customData.ContainsKey(secondValue)) { message = "Forge: the second affix slot is already unlocked."; return false; }
            string itemType = item.m_shared.m_itemType.ToString();
            string generatedId; float generatedValue; string generatedLabel; string generatedSuffix;
            if (itemType == "Weapon" || itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft" || itemType == "Bow")
            {
                // Weapon secondaries come from a roll that returns a bool, and the id prefix
                // decides between a physical and an elemental label.
                if (!AngelicAffixes.RollSecondary(item, out generatedId, out generatedValue, player)) { message = "Forge: could not generate a valid secondary affix. No currency was consumed."; return false; }
                generatedLabel = generatedId.StartsWith("physical_infusion_", StringComparison.Ordinal) ? "Physical Infusion (" + AngelicAffixes.PhysicalName(generatedId) + ")" : "Elemental Infusion (" + AngelicAffixes.ElementName(generatedId) + ")";
                generatedSuffix = " damage";
            }
            else if (itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder")
            {
                // The armour, shield and utility rollers return the id directly. Each label is a
                // two-way choice on one id, so any id other than the named one gets the other
                // label.
                generatedId = AngelicArmorAffixes.RollSecondary(item, out generatedValue, player);
                generatedLabel = generatedId == "vitality" ? "Vitality" : "Fortified Hide";
                generatedSuffix = generatedId == "vitality" ? " maximum health" : " flat armour";
            }
            else if (itemType == "Shield")
            {
                generatedId = AngelicShieldAffixes.RollSecondary(item, out generatedValue, player);
                generatedLabel = generatedId == "bulwark_plate" ? "Bulwark Plate" : "Aegis Ward";
                generatedSuffix = generatedId == "bulwark_plate" ? " shield armour" : " flat block power";
            }
            else if (itemType == "Utility")
            {
                generatedId = AngelicUtilityAffixes.RollSecondary(item, out generatedValue, player);
                generatedLabel = generatedId == "eitr_reserve" ? "Eitr Reserve" : "Stamina Reserve";
                generatedSuffix = generatedId == "eitr_reserve" ? " maximum Eitr" : " maximum stamina";
            }
            else
            {
                // Fallback for types without a dedicated slot-two generator.
                generatedId = item.m_customData[idKey];
                generatedValue = Math.Min(cap, Math.Max(0f, roller(item)));
                generatedLabel = label + " II";
                generatedSuffix = label == "Burdenless" ? " carry weight" : "%";
            }
            // Catches an empty id and a NaN, infinite, zero or negative value from any roller
            // before the currency is touched.
            if (string.IsNullOrEmpty(generatedId) || float.IsNaN(generatedValue) || float.IsInfinity(generatedValue) || generatedValue <= 0f) { message = "Forge: the secondary affix roll was invalid. No currency was consumed."; return false; }
            var currency = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(currencyPrefab) : null;
            var currencyData = currency != null ? currency.GetComponent<ItemDrop>() : null;
            if (currencyData == null || currencyData.m_itemData == null || currencyData.m_itemData.m_shared == null) { message = "Forge: required Bloodgold Blessing is not loaded (" + currencyPrefab + ")."; return false; }
            string currencyName = currencyData.m_itemData.m_shared.m_name;
            Inventory inventory = player.GetInventory();
            if (inventory == null) { message = "Forge: player inventory is unavailable. No currency was consumed."; return false; }
            // The cost of 5 matches UnlockCost(2).
            if (!TryConsume(inventory, currencyName, 5)) { message = "Forge: unlocking slot 2 requires 5 matching Bloodgold Blessings. No item was changed."; return false; }
            if (AngelicUpgradeGate.ModifierFails(false))
            {
                message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed.";
                return true;
            }
            // The id and value are written only after a successful gate roll, and slot 1 stays
            // untouched.
            item.m_customData[secondId] = generatedId;
            item.m_customData[secondValue] = generatedValue.ToString("0.0", CultureInfo.InvariantCulture);
            message = "Second slot unlocked: " + generatedLabel + " +" + generatedValue.ToString("0.0", CultureInfo.InvariantCulture) + generatedSuffix + ". Your original affix was preserved. Consumed 5 matching Ashlands Bloodgold Blessings.";

            return true;
        }

        /// <summary>
        /// With keepFirst true, slot 2 is rerolled and slot 1 is left alone; with false, slot 1 is
        /// rerolled and any slot 2 is left alone. It costs 3 blessings and uses the reroll gate
        /// roll.
        /// </summary>
        internal static bool TryRerollSlot(Player player, ItemDrop.ItemData item, bool keepFirst, out string message)
        {
            if (!AngelicUpgradeGate.KeySet())
            {
                message = "Modifiers can only be changed after the Queen has fallen.";
                return false;
            }
            message = "Forge: select an Angelic item.";
            string idKey, valueKey, currencyPrefab, label;
            Func<ItemDrop.ItemData, float> roller;
            float cap;
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item) || item.m_customData == null || !GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return false;
            // Slot-2 keys are the slot-1 keys plus "_2".
            string targetId = keepFirst ? idKey + "_2" : idKey;
            string targetValue = keepFirst ? valueKey + "_2" : valueKey;
            // Slot 2 is checked against the type's list of accepted secondary ids, while slot 1
            // must hold the native primary id.
            if (!item.m_customData.ContainsKey(targetId) || !item.m_customData.ContainsKey(targetValue) || (keepFirst ? !HasExpectedSecondaryAffix(item, item.m_customData[targetId]) : !HasExpectedPrimaryAffix(item, idKey))) { message = keepFirst ? "Forge: slot 2 is missing or has an unsupported affix." : "Forge: no valid original affix is available to reroll."; return false; }
            float currentValue;
            if (!float.TryParse(item.m_customData[targetValue], NumberStyles.Float, CultureInfo.InvariantCulture, out currentValue) || !IsFinitePositive(currentValue)) { message = "Forge: the stored affix value is invalid. No currency was consumed."; return false; }
            // These flags can be true only for slot 2, and at most one is set because the type
            // tests do not overlap. For slot 2 a new id is rolled along with the value, so the
            // affix kind can change, for example from Vitality to Fortified Hide.
            bool weaponSecondary = keepFirst && (item.m_shared.m_itemType.ToString() == "Weapon" || item.m_shared.m_itemType.ToString() == "OneHandedWeapon" || item.m_shared.m_itemType.ToString() == "TwoHandedWeapon" || item.m_shared.m_itemType.ToString() == "TwoHandedWeaponLeft" || item.m_shared.m_itemType.ToString() == "Bow");
            bool armorSecondary = keepFirst && (item.m_shared.m_itemType.ToString() == "Helmet" || item.m_shared.m_itemType.ToString() == "Chest" || item.m_shared.m_itemType.ToString() == "Legs" || item.m_shared.m_itemType.ToString() == "Shoulder");
            bool shieldSecondary = keepFirst && item.m_shared.m_itemType.ToString() == "Shield";
            bool utilitySecondary = keepFirst && item.m_shared.m_itemType.ToString() == "Utility";
            float rolled;
            string generatedId = null;
            if (weaponSecondary)
            {
                // For weapons a false roll result stops the reroll before any payment.
                if (!AngelicAffixes.RollSecondary(item, out generatedId, out rolled, player)) { message = "Forge: could not generate a valid elemental/physical affix. No currency was consumed."; return false; }
            }
            else if (armorSecondary)
            {
                generatedId = AngelicArmorAffixes.RollSecondary(item, out rolled, player);
            }
            else if (shieldSecondary)
            {
                generatedId = AngelicShieldAffixes.RollSecondary(item, out rolled, player);
            }
            else if (utilitySecondary)
            {
                generatedId = AngelicUtilityAffixes.RollSecondary(item, out rolled, player);
            }
            else rolled = Math.Min(cap, Math.Max(0f, roller(item)));
            // Only slot-2 rerolls have to produce an id.
            if ((weaponSecondary || armorSecondary || shieldSecondary || utilitySecondary) && string.IsNullOrEmpty(generatedId)) { message = "Forge: could not generate a valid secondary affix. No currency was consumed."; return false; }
            if (!IsFinitePositive(rolled)) { message = "Forge: the affix roll was invalid. No currency was consumed."; return false; }
            var currency = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(currencyPrefab) : null;
            var currencyData = currency != null ? currency.GetComponent<ItemDrop>() : null;
            if (currencyData == null || currencyData.m_itemData == null || currencyData.m_itemData.m_shared == null) { message = "Forge: required Bloodgold Blessing is not loaded (" + currencyPrefab + ")."; return false; }
            string currencyName = currencyData.m_itemData.m_shared.m_name;
            Inventory inventory = player.GetInventory();
            if (inventory == null) { message = "Forge: player inventory is unavailable. No currency was consumed."; return false; }
            // Both the currency lookup and the payment come after the roll, so nothing is spent on
            // a roll that was rejected.
            if (!TryConsume(inventory, currencyName, 3)) { message = "Forge: reroll requires 3 matching Bloodgold Blessings. No item was changed."; return false; }
            if (AngelicUpgradeGate.ModifierFails(true))
            {
                message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed.";
                return true;
            }
            // In a slot-1 reroll the id stays and only the value is replaced.
            if (weaponSecondary || armorSecondary || shieldSecondary || utilitySecondary) item.m_customData[targetId] = generatedId;
            item.m_customData[targetValue] = rolled.ToString("0.0", CultureInfo.InvariantCulture);
            // This is the same shared reroll counter that TryReroll increments.
            int count = 0; string priorCount; if (item.m_customData.TryGetValue("eternal_angelic_forge_reroll_count", out priorCount)) int.TryParse(priorCount, out count);
            item.m_customData["eternal_angelic_forge_reroll_count"] = (count + 1).ToString(CultureInfo.InvariantCulture);
            string suffix = cap == CarryCap ? " carry weight" : "%";
            // For slot 2 the label and suffix repeat the choices in TryUnlockSecondSlot. For slot
            // 1 they fall back to the slot-1 label and to the carry or "%" suffix picked by cap.
            string generatedLabel = weaponSecondary ? generatedId.StartsWith("physical_infusion_", StringComparison.Ordinal) ? "Physical Infusion (" + AngelicAffixes.PhysicalName(generatedId) + ")" : "Elemental Infusion (" + AngelicAffixes.ElementName(generatedId) + ")" : armorSecondary ? (generatedId == "vitality" ? "Vitality" : "Fortified Hide") : shieldSecondary ? (generatedId == "bulwark_plate" ? "Bulwark Plate" : "Aegis Ward") : utilitySecondary ? (generatedId == "eitr_reserve" ? "Eitr Reserve" : "Stamina Reserve") : label;
            string generatedSuffix = weaponSecondary ? " damage" : armorSecondary ? (generatedId == "vitality" ? " maximum health" : " flat armour") : shieldSecondary ? (generatedId == "bulwark_plate" ? " shield armour" : " flat block power") : utilitySecondary ? (generatedId == "eitr_reserve" ? " maximum Eitr" : " maximum stamina") : suffix;
            message = "Rerolled " + (keepFirst ? "slot 2" : "slot 1") + " (" + generatedLabel + "): " + currentValue.ToString("0.0", CultureInfo.InvariantCulture) + " → " + rolled.ToString("0.0", CultureInfo.InvariantCulture) + generatedSuffix + (keepFirst ? ". Slot 1 was kept." : ". Slot 2, if unlocked, was kept.") + " Consumed 3 matching Ashlands Bloodgold Blessings.";
            return true;
        }

        /// <summary>
        /// Turns a stored affix id into display text. For "physical_infusion_slash", the prefix
        /// swap gives "physical infusion (slash" and a ")" is appended. Each space-separated word
        /// is then capitalized, which leaves "(slash)" as it was since '(' has no upper case, and
        /// the final replace gives "Physical Infusion (Slash)". "celestial_might" simply becomes
        /// "Celestial Might".
        /// </summary>
        internal static string NiceName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string text = id.Replace("physical_infusion_", "physical infusion (").Replace("elemental_infusion_", "elemental infusion (");
            // The closing parenthesis is added only when one of the two infusion prefixes was
            // replaced.
            if (text != id) text += ")";
            string[] parts = text.Replace('_', ' ').Split(' ');
            for (int i = 0; i < parts.Length; i++) if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            // Only slash, blunt and pierce get a capital letter after the parenthesis.
            return string.Join(" ", parts).Replace("(slash", "(Slash").Replace("(blunt", "(Blunt").Replace("(pierce", "(Pierce");
        }

        /// <summary>
        /// Slot 1, and any lower number, maps to the unsuffixed keys; slot 3 maps to "_3".
        /// </summary>
        private static string SlotSuffix(int slot) { return slot <= 1 ? "" : "_" + slot; }

        /// <summary>
        /// Returns 0 when the item has no custom data, has an unsupported type, or lacks a slot-1
        /// id. Otherwise it returns the highest slot from 2 to MaxSlots whose id and value keys
        /// both exist, or 1 if there is none.
        /// </summary>
        internal static int SlotCount(ItemDrop.ItemData item)
        {
            string idKey, valueKey, currencyPrefab, label;
            Func<ItemDrop.ItemData, float> roller;
            float cap;
            if (item?.m_customData == null || !GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap) || !item.m_customData.ContainsKey(idKey)) return 0;
            int count = 1;
            // A gap is not detected: keys for slots 1 and 3 alone give 3, and keys for slots 2 and
            // 4 give 4.
            for (int slot = 2; slot <= MaxSlots; slot++) if (item.m_customData.ContainsKey(idKey + SlotSuffix(slot)) && item.m_customData.ContainsKey(valueKey + SlotSuffix(slot))) count = slot;
            return count;
        }

        /// <summary>
        /// Builds one line per slot from 1 to MaxSlots, holding either the nice name and the stored
        /// value or the word "locked". A slot needs both its id and value keys to be shown, and
        /// unsupported items give "".
        /// </summary>
        internal static string SlotSummary(ItemDrop.ItemData item)
        {
            string idKey, valueKey, currencyPrefab, label;
            Func<ItemDrop.ItemData, float> roller;
            float cap;
            if (item?.m_customData == null || !GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return "";
            var summary = new StringBuilder();
            for (int slot = 1; slot <= MaxSlots; slot++)
            {
                string suffix = SlotSuffix(slot);
                string id, value;
                // The value is appended as the stored text, such as "12.0", without reformatting.
                if (item.m_customData.TryGetValue(idKey + suffix, out id) && item.m_customData.TryGetValue(valueKey + suffix, out value)) summary.Append("Slot ").Append(slot).Append(": ").Append(NiceName(id)).Append("  +").Append(value).Append('\n');
                else summary.Append("Slot ").Append(slot).Append(": locked\n");
            }
            return summary.ToString();
        }

        /// <summary>
        /// Weapon types give "Battle Blessing", the other supported types give "Protection
        /// Blessing", and anything else gives the generic "Blessing".
        /// </summary>
        internal static string BlessingNameFor(ItemDrop.ItemData item)
        {
            string idKey, valueKey, currencyPrefab, label; Func<ItemDrop.ItemData, float> roller; float cap;
            return GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap) ? currencyPrefab == "Upgrader7Weapon" ? "Battle Blessing" : "Protection Blessing" : "Blessing";
        }

        /// <summary>
        /// Counts the blessings that match the item's currency in the player's inventory. An
        /// unsupported item, a missing inventory or an unloaded prefab gives 0, and any exception
        /// also gives 0.
        /// </summary>
        internal static int BlessingsHeld(Player player, ItemDrop.ItemData item)
        {
            try
            {
                string idKey, valueKey, currencyPrefab, label; Func<ItemDrop.ItemData, float> roller; float cap;
                if (!GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return 0;
                Inventory inv; string name, msg;
                if (!Currency(player, currencyPrefab, 1, out inv, out name, out msg)) return 0;
                return inv.CountItems(name, -1, true);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Lookup shared by the slot paths: it resolves the player's inventory and the blessing's
        /// shared m_name from the prefab. A null player yields a null inventory and the inventory
        /// message, and message stays null on success.
        /// </summary>
        private static bool Currency(Player player, string currencyPrefab, int cost, out Inventory inventory, out string currencyName, out string message)
        {
            message = null; currencyName = null; inventory = player?.GetInventory();
            if (inventory == null) { message = "Forge: player inventory is unavailable. No currency was consumed."; return false; }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(currencyPrefab) : null;
            var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d == null || d.m_itemData?.m_shared == null) { message = "Forge: required Bloodgold Blessing is not loaded (" + currencyPrefab + ")."; return false; }
            currencyName = d.m_itemData.m_shared.m_name; return true;
        }

        /// <summary>
        /// Slot 1 goes through TryUpgrade. Higher slots raise only the stored value by the type's
        /// step, clamped to the cap, for 1 blessing, and leave the id and the upgrade counter
        /// alone.
        /// </summary>
        internal static bool TryUpgradeSlot(Player player, ItemDrop.ItemData item, int slot, out string message)
        {
            if (slot <= 1) return TryUpgrade(player, item, out message);
            message = "Forge: select an Angelic item.";
            string idKey, valueKey, currencyPrefab, label; Func<ItemDrop.ItemData, float> roller; float cap;
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item) || item.m_customData == null || !GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return false;
            string key = valueKey + SlotSuffix(slot), current;
            float value;
            // Only the value key decides whether the slot is open; a missing, unparseable or
            // non-positive value reads as locked, and a slot past MaxSlots has no key and reads
            // the same way.
            if (!item.m_customData.TryGetValue(key, out current) || !float.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !IsFinitePositive(value)) { message = "Forge: slot " + slot + " is locked. No currency was consumed."; return false; }
            // The step follows the cap: Burdenless in slot 3 at 147.0 goes to 150.0, and Aegis in
            // slot 2 at 8.0 goes to 9.0.
            float step = cap == CarryCap ? CarryStep : PercentStep;
            // Same tolerance as TryUpgrade, so a value stored at the cap is refused before any
            // payment.
            if (value >= cap - 0.0001f) { message = "Forge: slot " + slot + " is already at its cap."; return false; }
            float next = Math.Min(cap, value + step);
            Inventory inv; string name;
            if (!Currency(player, currencyPrefab, 1, out inv, out name, out message)) return false;
            if (!TryConsume(inv, name, 1)) { message = "Forge: requires 1 matching Bloodgold Blessing. No item was changed."; return false; }
            // A lost roll keeps the spent blessing and returns true, just as in TryUpgrade.
            if (AngelicUpgradeGate.ModifierFails(false)) { message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed."; return true; }
            item.m_customData[key] = next.ToString("0.0", CultureInfo.InvariantCulture);
            message = "Forge success: slot " + slot + " increased from " + value.ToString("0.0", CultureInfo.InvariantCulture) + " to " + next.ToString("0.0", CultureInfo.InvariantCulture) + ". Consumed 1 Blessing.";
            return true;
        }

        /// <summary>
        /// Slots 1 and 2 are handed to TryRerollSlot. Slots 3 and up need both keys and a parseable
        /// value, then get a fresh value from AngelicAffixSlots.RollExtraValue, clamped to the cap,
        /// for 3 blessings.
        /// </summary>
        internal static bool TryRerollSlotN(Player player, ItemDrop.ItemData item, int slot, out string message)
        {
            if (slot <= 1) return TryRerollSlot(player, item, false, out message);
            if (slot == 2) return TryRerollSlot(player, item, true, out message);
            message = "Forge: select an Angelic item.";
            string idKey, valueKey, currencyPrefab, label; Func<ItemDrop.ItemData, float> roller; float cap;
            if (player == null || item == null || item.m_shared == null || !AngelicItems.IsAngelic(item) || item.m_customData == null || !GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return false;
            string key = valueKey + SlotSuffix(slot), current;
            // The old value only has to parse, because it is used only in the message.
            if (!item.m_customData.ContainsKey(idKey + SlotSuffix(slot)) || !item.m_customData.TryGetValue(key, out current) || !float.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out float old)) { message = "Forge: slot " + slot + " is locked. No currency was consumed."; return false; }
            // The roll takes the slot number, and only the value key is rewritten below, so the
            // slot keeps its id.
            float rolled = Math.Min(cap, AngelicAffixSlots.RollExtraValue(item, slot));
            if (!IsFinitePositive(rolled)) { message = "Forge: the affix roll was invalid. No currency was consumed."; return false; }
            Inventory inv; string name;
            if (!Currency(player, currencyPrefab, 3, out inv, out name, out message)) return false;
            if (!TryConsume(inv, name, 3)) { message = "Forge: reroll requires 3 matching Bloodgold Blessings. No item was changed."; return false; }
            if (AngelicUpgradeGate.ModifierFails(true)) { message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed."; return true; }
            item.m_customData[key] = rolled.ToString("0.0", CultureInfo.InvariantCulture);
            message = "Rerolled slot " + slot + ": " + old.ToString("0.0", CultureInfo.InvariantCulture) + " → " + rolled.ToString("0.0", CultureInfo.InvariantCulture) + ". Consumed 3 Blessings.";
            return true;
        }

        /// <summary>
        /// Slots 2 and 3 cost 5 blessings, and slot 4 costs 7.
        /// </summary>
        internal static int UnlockCost(int slot) { return slot < 4 ? 5 : 7; }

        /// <summary>
        /// Opens the slot after the highest one SlotCount finds. A count of 1 is handed to
        /// TryUnlockSecondSlot; a count of 2 or 3 opens slot 3 or 4 with a rolled value at
        /// UnlockCost, so a count of 3 opens slot 4 for 7 blessings.
        /// </summary>
        internal static bool TryUnlockNextSlot(Player player, ItemDrop.ItemData item, out string message)
        {
            message = "Forge: select an Angelic item.";
            int count = SlotCount(item);
            // A missing slot-1 id or an unsupported type leaves the default message.
            if (count == 0) return false;
            if (count >= MaxSlots) { message = "Forge: all four modifier slots are already unlocked."; return false; }
            if (count == 1) return TryUnlockSecondSlot(player, item, out message);
            int slot = count + 1;
            string idKey, valueKey, currencyPrefab, label; Func<ItemDrop.ItemData, float> roller; float cap;
            if (!GetAffixSlotInfo(item, out idKey, out valueKey, out currencyPrefab, out label, out roller, out cap)) return false;
            // The value is rolled and checked before the currency is looked up, so an invalid roll
            // costs nothing.
            float rolled = Math.Min(cap, AngelicAffixSlots.RollExtraValue(item, slot));
            if (!IsFinitePositive(rolled)) { message = "Forge: the affix roll was invalid. No currency was consumed."; return false; }
            int cost = UnlockCost(slot);
            Inventory inv; string name;
            if (!Currency(player, currencyPrefab, cost, out inv, out name, out message)) return false;
            if (!TryConsume(inv, name, cost)) { message = "Forge: unlocking slot " + slot + " requires " + cost + " matching Bloodgold Blessings. No item was changed."; return false; }
            if (AngelicUpgradeGate.ModifierFails(false)) { message = "Forge: the attempt did not succeed. The Blessings were spent; your item was not changed or destroyed."; return true; }
            // Slots 3 and 4 copy the slot-1 id, so they carry the same affix kind as slot 1 with
            // their own value.
            item.m_customData[idKey + SlotSuffix(slot)] = item.m_customData[idKey];
            item.m_customData[valueKey + SlotSuffix(slot)] = rolled.ToString("0.0", CultureInfo.InvariantCulture);
            // Records the new slot number under its own key after each successful unlock of slot 3
            // or 4.
            item.m_customData["eternal_angelic_affix_count"] = slot.ToString(CultureInfo.InvariantCulture);
            message = "Slot " + slot + " unlocked (+" + rolled.ToString("0.0", CultureInfo.InvariantCulture) + "). Consumed " + cost + " matching Blessings.";
            return true;
        }

        /// <summary>
        /// True only when the stored id under idKey is the native affix for the item's type and
        /// idKey is that type's own key. The native affixes are celestial_might for weapons, aegis
        /// for armour, aegis_guard for shields and burdenless for utility.
        /// </summary>
        private static bool HasExpectedPrimaryAffix(ItemDrop.ItemData item, string idKey)
        {
            string id;
            if (item?.m_shared == null || item.m_customData == null || !item.m_customData.TryGetValue(idKey, out id)) return false;
            string itemType = item.m_shared.m_itemType.ToString();
            if (itemType == "Weapon" || itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft" || itemType == "Bow") return idKey == "eternal_angelic_affix_id" && id == "celestial_might";
            if (itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder") return idKey == "eternal_angelic_armor_affix_id" && id == "aegis";
            if (itemType == "Shield") return idKey == "eternal_angelic_shield_affix_id" && id == "aegis_guard";
            return itemType == "Utility" && idKey == "eternal_angelic_utility_affix_id" && id == "burdenless";
        }

        /// <summary>
        /// Lists the ids accepted in slot 2 for each type, and each list also accepts that type's
        /// primary id.
        /// </summary>
        private static bool HasExpectedSecondaryAffix(ItemDrop.ItemData item, string id)
        {
            if (item?.m_shared == null || string.IsNullOrEmpty(id)) return false;
            string itemType = item.m_shared.m_itemType.ToString();
            if (itemType == "Weapon" || itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft" || itemType == "Bow") return id == "celestial_might" || id == "elemental_infusion_fire" || id == "elemental_infusion_frost" || id == "elemental_infusion_lightning" || id == "elemental_infusion_poison" || id == "elemental_infusion_spirit" || id == "physical_infusion_blunt" || id == "physical_infusion_slash" || id == "physical_infusion_pierce";
            if (itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder") return id == "fortified_hide" || id == "vitality" || id == "aegis";
            if (itemType == "Shield") return id == "bulwark_plate" || id == "aegis_ward" || id == "aegis_guard";
            return itemType == "Utility" && (id == "stamina_reserve" || id == "eitr_reserve" || id == "burdenless");
        }

        /// <summary>
        /// Removal happens only once the count covers the full amount, so a short inventory loses
        /// nothing. An amount of zero or less, an empty name or a null inventory is refused.
        /// </summary>
        private static bool TryConsume(Inventory inventory, string itemName, int amount)
        {
            if (inventory == null || string.IsNullOrEmpty(itemName) || amount <= 0) return false;
            if (inventory.CountItems(itemName) < amount) return false;
            inventory.RemoveItem(itemName, amount);
            return true;
        }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negative values.
        /// </summary>
        private static bool IsFinitePositive(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f; }

        /// <summary>
        /// Builds a one-line forge summary for slots 1 and 2: the slot-1 label and value, the base
        /// quality, the slot-2 text and fixed cost text. It returns "Unknown item" without shared
        /// data, and null for unsupported types or a missing or unparseable slot-1 value.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return "Unknown item";
            string valueKey, label;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Weapon":
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                    valueKey = "eternal_angelic_affix_value"; label = EternalLocalization.T("affix.celestial_might", "Celestial Might"); break;
                case "Helmet":
                case "Chest":
                case "Legs":
                case "Shoulder":
                    valueKey = "eternal_angelic_armor_affix_value"; label = EternalLocalization.T("affix.aegis", "Aegis"); break;
                case "Shield":
                    valueKey = "eternal_angelic_shield_affix_value"; label = EternalLocalization.T("affix.aegis_guard", "Aegis Guard"); break;
                case "Utility":
                    valueKey = "eternal_angelic_utility_affix_value"; label = EternalLocalization.T("affix.burdenless", "Burdenless"); break;
                default:
                    return null;
            }
            string value;
            float amount;
            if (item.m_customData == null || !item.m_customData.TryGetValue(valueKey, out value) ||
                !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                return null;
            // Utility reads " carry", and every other type reads "%".
            string suffix = item.m_shared.m_itemType.ToString() == "Utility" ? " carry" : "%";
            string slotTwo;
            string secondary;
            float secondaryValue;
            // Slot 2 is shown when its value parses; its id comes from the type's "_2" id key, and
            // a missing id becomes "".
            if (item.m_customData.TryGetValue(valueKey + "_2", out secondary) &&
                float.TryParse(secondary, NumberStyles.Float, CultureInfo.InvariantCulture, out secondaryValue))
            {
                // Weapons, Utility and Shield have their own id keys, and every other type that
                // reaches this point falls to the armour key.
                string secondId = item.m_shared.m_itemType.ToString() == "Weapon" || item.m_shared.m_itemType.ToString() == "OneHandedWeapon" || item.m_shared.m_itemType.ToString() == "TwoHandedWeapon" || item.m_shared.m_itemType.ToString() == "TwoHandedWeaponLeft" || item.m_shared.m_itemType.ToString() == "Bow"
                    ? "eternal_angelic_affix_id_2"
                    : item.m_shared.m_itemType.ToString() == "Utility" ? "eternal_angelic_utility_affix_id_2" : item.m_shared.m_itemType.ToString() == "Shield" ? "eternal_angelic_shield_affix_id_2" : "eternal_angelic_armor_affix_id_2";
                string rawId;
                string upgradedId = item.m_customData.TryGetValue(secondId, out rawId) ? rawId : "";
                // Known secondary ids get their localized names. Any other id, including "" or a
                // copied primary id, shows as the slot-1 label plus " II", so "celestial_might" in
                // slot 2 reads "Celestial Might II".
                string secondName = upgradedId.StartsWith("elemental_infusion_", StringComparison.Ordinal)
                    ? EternalLocalization.T("affix.elemental_infusion", "Elemental Infusion") + " (" + AngelicAffixes.ElementName(upgradedId) + ")"
                    : upgradedId.StartsWith("physical_infusion_", StringComparison.Ordinal)
                        ? EternalLocalization.T("affix.physical_infusion", "Physical Infusion") + " (" + AngelicAffixes.PhysicalName(upgradedId) + ")" : upgradedId == "fortified_hide" ? EternalLocalization.T("affix.fortified_hide", "Fortified Hide") : upgradedId == "vitality" ? EternalLocalization.T("affix.vitality", "Vitality") : upgradedId == "aegis_ward" ? EternalLocalization.T("affix.aegis_ward", "Aegis Ward") : upgradedId == "bulwark_plate" ? EternalLocalization.T("affix.bulwark_plate", "Bulwark Plate") : upgradedId == "stamina_reserve" ? EternalLocalization.T("affix.stamina_reserve", "Stamina Reserve") : upgradedId == "eitr_reserve" ? EternalLocalization.T("affix.eitr_reserve", "Eitr Reserve") : label + " II";
                string secondSuffix = upgradedId.StartsWith("elemental_infusion_", StringComparison.Ordinal) || upgradedId.StartsWith("physical_infusion_", StringComparison.Ordinal) ? " damage" : upgradedId == "fortified_hide" ? " flat armour" : upgradedId == "vitality" ? " maximum health" : upgradedId == "aegis_ward" ? " flat block power" : upgradedId == "bulwark_plate" ? " shield armour" : upgradedId == "stamina_reserve" ? " maximum stamina" : upgradedId == "eitr_reserve" ? " maximum Eitr" : suffix;
                // The "0.#" format drops a trailing zero, so 12.0 shows as "12" and 12.5 as
                // "12.5".
                slotTwo = "  |  Slot 2: " + secondName + " +" + secondaryValue.ToString("0.#", CultureInfo.InvariantCulture) + secondSuffix;
            }
            else slotTwo = "  |  Slot 2: locked (5 Blessings)";
            // The placeholders are {0} label, {1} value, {2} suffix, {3} and {4} for quality and
            // max quality, and {5} for the slot-2 text.
            return EternalLocalization.F("forge.slot_summary", "{0}: {1}{2}  |  Base quality: {3}/{4}{5}  |  Modifier upgrade: 1 Ashlands Blessing  |  Reroll: 3 matching Ashlands Blessings", label, amount.ToString("0.#", CultureInfo.InvariantCulture), suffix, item.m_quality, item.m_shared.m_maxQuality, slotTwo);
        }
    }
}
