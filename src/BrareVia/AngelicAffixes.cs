/*
 * Adds a percentage weapon-damage affix to Angelic weapons and applies it, together with one flat
 * infusion, to outgoing damage. Init binds the configuration that Roll, RerollValue and
 * RollSecondary read, so it must run before any of them. Roll writes the first affix once per
 * item; AngelicAffixSlots calls RollSecondary for slot 2 and copies the first affix into slots 3
 * and 4. Apply registers ApplyWeaponAffix with the shared damage hook, which sums every
 * "celestial_might" slot into one percentage scaled by skill synergy and then adds the slot-2
 * infusion as flat damage. Tooltip reads the same keys to list each stored affix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Angelic weapon affix layer. It only adds values to the item when it is first
    // marked Angelic and changes damage through the shared damage hook.
    internal static class AngelicAffixes
    {
        /// <summary>
        /// Bound in Init. The methods that read .Value directly need Init to have run, while
        /// IsEnabled also tolerates a missing entry.
        /// </summary>
        private static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bounds of the uniform percentage draw before the rarity multiplier; the configuration
        /// clamps them to 0–50 and 0–100.
        /// </summary>
        private static ConfigEntry<float> MinimumPercent;
        private static ConfigEntry<float> MaximumPercent;

        // Dictionary string keys are item-local. This survives inventory storage
        // without depending on any Path of Valheiman internals.
        private const string AffixIdKey = "eternal_angelic_affix_id";
        private const string AffixValueKey = "eternal_angelic_affix_value";
        /// <summary>
        /// Slot-2 keys. The slot code writes the infusion id from RollSecondary here, not the
        /// primary id.
        /// </summary>
        private const string SecondAffixIdKey = "eternal_angelic_affix_id_2";
        private const string SecondAffixValueKey = "eternal_angelic_affix_value_2";
        internal static bool IsEnabled { get { return Enabled != null && Enabled.Value; } }
        internal static void Init(ConfigFile cfg)
        {
            // DEFAULT ON. Angelic class rolls a safe weapon-damage affix when the
            // item first becomes Angelic. No external mod is required.
            Enabled = cfg.Bind("Angelic", "WeaponAffixesEnabled", true,
                EternalLocalization.ConfigText("DEFAULT ON. Angelic weapons receive one native Eternal damage affix when first marked. This works without Path of Valheiman."));
            MinimumPercent = cfg.Bind("Angelic", "WeaponAffixMinimumPercent", 5.0f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.weapon_min", "Minimum rolled Angelic weapon damage bonus (%)."), new AcceptableValueRange<float>(0f, 50f)));
            MaximumPercent = cfg.Bind("Angelic", "WeaponAffixMaximumPercent", 12.0f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.weapon_max", "Maximum rolled Angelic weapon damage bonus (%)."), new AcceptableValueRange<float>(0f, 100f)));
        }
        internal static void Apply(Harmony harmony)
        {
            // Registration only; the per-hit work happens in ApplyWeaponAffix.
            DamageHook.Register(harmony, 2, ApplyWeaponAffix);
            BrareViaPlugin.Log.LogInfo("AngelicAffixes: native Eternal weapon-affix damage layer registered (Path of Valheiman optional).");
        }

        internal static void Roll(ItemDrop.ItemData item)
        {
            // Non-weapon items return without any change.
            if (!Enabled.Value || item == null || item.m_shared == null || !AngelicItems.IsWeaponType(item)) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Never reroll an existing affix on the same item instance.
            if (item.m_customData.ContainsKey(AffixIdKey)) return;
            // Math.Max covers a configured maximum below the minimum: min 8 and max 5 collapse to
            // a fixed 8. With the defaults 5–12 and a rarity multiplier of 1.5, the stored value
            // lands between 7.5 and 18.0.
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            float value = UnityEngine.Random.Range(minimum, maximum);
            value *= AngelicRarity.Multiplier(item);
            item.m_customData[AffixIdKey] = "celestial_might";
            // Stored with one decimal and the invariant culture, so the invariant parse calls
            // elsewhere read it back under any system locale.
            item.m_customData[AffixValueKey] = value.ToString("0.0", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Draws a fresh primary percentage with the same range and rarity scaling as Roll but
        /// writes nothing; the caller decides where the value goes.
        /// </summary>
        internal static float RerollValue(ItemDrop.ItemData item)
        {
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            return UnityEngine.Random.Range(minimum, maximum) * AngelicRarity.Multiplier(item);
        }
        /// <summary>
        /// Returns null unless the summed celestial_might percentage is positive, so an item whose
        /// first slot holds another id shows no weapon lines at all. With the affix disabled it
        /// shows one inactive line instead of the stored values.
        /// </summary>
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            float percent; if (!TryGet(item, out percent)) return null;
            if (!Enabled.Value) return "<color=#f3dca2>" + EternalLocalization.T("affix.inactive_weapon", "Celestial Might: stored roll is inactive (weapon affixes disabled in configuration)") + "</color>";
            var sb = new System.Text.StringBuilder();
            int affixSlots = AngelicAffixSlots.Count(item);
            // Walks slots 1 up to the stored count, never past 4. Slots with a missing id, an
            // unparsable value or a value of zero or less are skipped.
            for (int slot = 1; slot <= Math.Max(1, affixSlots) && slot <= 4; slot++)
            {
                string idKey = slot == 1 ? AffixIdKey : AffixIdKey + "_" + slot.ToString();
                string valueKey = slot == 1 ? AffixValueKey : AffixValueKey + "_" + slot.ToString();
                string id; string raw; float value;
                if (!item.m_customData.TryGetValue(idKey, out id) || string.IsNullOrEmpty(id) ||
                    !item.m_customData.TryGetValue(valueKey, out raw) ||
                    !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                    value <= 0f)
                    continue;

                string line;
                // Each line passes the stored value through AngelicSkillSynergy.Show with the
                // multiplier of its own family. These are the same families ApplyWeaponAffix uses
                // for each slot kind. Unknown ids are left out.
                if (id == "celestial_might")
                    line = "<color=#f3dca2>" + EternalLocalization.T("affix.celestial_might", "Celestial Might") + ": +" + AngelicSkillSynergy.Show(value, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.WeaponDamage)) + "% weapon damage</color>";
                else if (id.StartsWith("physical_infusion_", StringComparison.Ordinal))
                    line = "<color=#9edcff>" + EternalLocalization.T("affix.physical_infusion", "Physical Infusion") + " (" + PhysicalName(id) + "): +" + AngelicSkillSynergy.Show(value, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.PhysicalDamage)) + " " + EternalLocalization.T("affix.physical_damage", "physical damage") + "</color>";
                else if (id.StartsWith("elemental_infusion_", StringComparison.Ordinal))
                    line = "<color=#9edcff>" + EternalLocalization.T("affix.elemental_infusion", "Elemental Infusion") + " (" + ElementName(id) + "): +" + AngelicSkillSynergy.Show(value, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.ElementalDamage)) + " " + EternalLocalization.T("affix.elemental_damage", "elemental damage") + "</color>";
                else continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("• ").Append(line);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }
        /// <summary>
        /// Sums every slot whose id is celestial_might. Slot 1 must hold it, and slots 2 to 4 add
        /// only when they hold the same id and parse: values of 10.0 and 7.2 give 17.2. An
        /// unparsable slot-1 value counts as 0 while later slots still add. Negative later values
        /// are dropped by Math.Max.
        /// </summary>
        private static bool TryGet(ItemDrop.ItemData item, out float percent)
        {
            // Items that are not Angelic never yield a value, even when affix keys are present.
            percent = 0f; if (!AngelicItems.IsAngelic(item) || item == null || item.m_customData == null) return false;
            string id; string raw;
            if (!item.m_customData.TryGetValue(AffixIdKey, out id) || id != "celestial_might") return false;
            if (!item.m_customData.TryGetValue(AffixValueKey, out raw)) return false;
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out percent);

            // Further slots holding the same affix add their stored percentages.
            string id2; string raw2; float percent2;
            if (item.m_customData.TryGetValue(SecondAffixIdKey, out id2) && id2 == "celestial_might" &&
                item.m_customData.TryGetValue(SecondAffixValueKey, out raw2) &&
                float.TryParse(raw2, NumberStyles.Float, CultureInfo.InvariantCulture, out percent2))
                percent += Math.Max(0f, percent2);
            for (int slot = 3; slot <= 4; slot++)
            {
                string suffix = "_" + slot.ToString();
                string otherId; string otherRaw; float otherValue;
                if (item.m_customData.TryGetValue(AffixIdKey + suffix, out otherId) && otherId == "celestial_might" &&
                    item.m_customData.TryGetValue(AffixValueKey + suffix, out otherRaw) &&
                    float.TryParse(otherRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out otherValue))
                    percent += Math.Max(0f, otherValue);
            }

            return percent > 0f;
        }

        /// <summary>
        /// Picks the slot-2 infusion from the lowercased skill type name. It tests magic-like names
        /// first, then ranged and piercing ones, then blunt, then slash; anything else picks blunt
        /// or slash at random, so a sword skill gets physical_infusion_slash. The value uses the
        /// weapon percentage range and rarity multiplier, but ApplyWeaponAffix adds it as flat
        /// damage. Returns false when that value is zero, as with both bounds set to 0.
        /// </summary>
        internal static bool RollSecondary(ItemDrop.ItemData item, out string affixId, out float value, Player player = null)
        {
            string skill = item != null && item.m_shared != null ? item.m_shared.m_skillType.ToString().ToLowerInvariant() : "";
            string[] options;
            if (skill.Contains("magic") || skill.Contains("staff") || skill.Contains("scepter"))
                options = new[] { "elemental_infusion_" + AngelicSkillSynergy.PreferredElement(player ?? Player.m_localPlayer, item) };
            else if (skill.Contains("bow") || skill.Contains("crossbow") || skill.Contains("spear") || skill.Contains("polearm") || skill.Contains("knife") || skill.Contains("knives"))
                options = new[] { "physical_infusion_pierce" };
            else if (skill.Contains("club") || skill.Contains("unarmed"))
                options = new[] { "physical_infusion_blunt" };
            else if (skill.Contains("sword") || skill.Contains("axe"))
                options = new[] { "physical_infusion_slash" };
            else
                options = new[] { "physical_infusion_blunt", "physical_infusion_slash" };
            // The integer Range excludes its upper bound, so every index from 0 to Length - 1 can
            // be drawn.
            affixId = options[UnityEngine.Random.Range(0, options.Length)];
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            value = UnityEngine.Random.Range(minimum, maximum) * AngelicRarity.Multiplier(item);
            return value > 0f;
        }

        /// <summary>
        /// Succeeds only for a slot-2 id starting with elemental_infusion_ and a positive parsed
        /// value.
        /// </summary>
        private static bool TryGetElementalSecond(ItemDrop.ItemData item, out string affixId, out float value)
        {
            affixId = null; value = 0f;
            string raw;
            if (item == null || item.m_customData == null ||
                !item.m_customData.TryGetValue(SecondAffixIdKey, out affixId) ||
                !affixId.StartsWith("elemental_infusion_", StringComparison.Ordinal) ||
                !item.m_customData.TryGetValue(SecondAffixValueKey, out raw) ||
                !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;
            return value > 0f;
        }

        /// <summary>
        /// Succeeds only for a slot-2 id starting with physical_infusion_ and a positive parsed
        /// value.
        /// </summary>
        private static bool TryGetPhysicalSecond(ItemDrop.ItemData item,
            out string affixId, out float value)
        {
            affixId = null; value = 0f;
            string raw;
            if (item == null || item.m_customData == null ||
                !item.m_customData.TryGetValue(SecondAffixIdKey, out affixId) ||
                !affixId.StartsWith("physical_infusion_", StringComparison.Ordinal) ||
                !item.m_customData.TryGetValue(SecondAffixValueKey, out raw) ||
                !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out value))
                return false;
            return value > 0f;
        }

        /// <summary>
        /// Strips the prefix and looks up "damage." plus the rest. The fallback capitalises the
        /// first letter, so physical_infusion_pierce shows as Pierce when no translation exists.
        /// </summary>
        internal static string PhysicalName(string affixId)
        {
            string key = affixId.Substring("physical_infusion_".Length);
            return EternalLocalization.T("damage." + key, char.ToUpperInvariant(key[0]) + key.Substring(1));
        }

        /// <summary>
        /// Same lookup for the elemental prefix; elemental_infusion_frost falls back to Frost.
        /// </summary>
        internal static string ElementName(string affixId)
        {
            string key = affixId.Substring("elemental_infusion_".Length);
            return EternalLocalization.T("damage." + key, char.ToUpperInvariant(key[0]) + key.Substring(1));
        }

        /// <summary>
        /// Does nothing when the affix is disabled or no celestial_might percentage is stored. The
        /// summed percentage is scaled by the weapon-damage synergy and applied to all ten damage
        /// types, chop and pickaxe included. For example, 10% with a synergy of 1.2 becomes 12%, so
        /// every type is multiplied by 1.12.
        /// </summary>
        private static void ApplyWeaponAffix(ItemDrop.ItemData item, ref HitData.DamageTypes damage)
        {
            float percent;
            if (!Enabled.Value || !TryGet(item, out percent)) return;
            float multiplier = AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.WeaponDamage);
            percent *= multiplier;
            float damageMultiplier = 1f + percent / 100f;
            damage.m_blunt *= damageMultiplier;
            damage.m_slash *= damageMultiplier;
            damage.m_pierce *= damageMultiplier;
            damage.m_chop *= damageMultiplier;
            damage.m_pickaxe *= damageMultiplier;
            damage.m_fire *= damageMultiplier;
            damage.m_frost *= damageMultiplier;
            damage.m_lightning *= damageMultiplier;
            damage.m_poison *= damageMultiplier;
            damage.m_spirit *= damageMultiplier;

            // Add one independent second-slot infusion. Resistances are untouched.
            string second; float secondValue;
            // The infusion is added after the percentage scaling, so Celestial Might does not
            // boost it. An elemental slot 2 takes precedence and the physical branch is only
            // checked otherwise. An element name outside the five listed adds nothing.
            if (TryGetElementalSecond(item, out second, out secondValue))
            {
                float elementalMultiplier = AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.ElementalDamage);
                if (second == "elemental_infusion_fire") damage.m_fire += secondValue * elementalMultiplier;
                else if (second == "elemental_infusion_frost") damage.m_frost += secondValue * elementalMultiplier;
                else if (second == "elemental_infusion_lightning") damage.m_lightning += secondValue * elementalMultiplier;
                else if (second == "elemental_infusion_poison") damage.m_poison += secondValue * elementalMultiplier;
                else if (second == "elemental_infusion_spirit") damage.m_spirit += secondValue * elementalMultiplier;
            }
            else
            {
                string physical; float physicalValue;
                if (TryGetPhysicalSecond(item, out physical, out physicalValue))
                {
                    // Scaled by the physical-damage synergy, not the weapon-damage synergy used
                    // above.
                    float physicalMultiplier = AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.PhysicalDamage);
                    if (physical == "physical_infusion_blunt") damage.m_blunt += physicalValue * physicalMultiplier;
                    else if (physical == "physical_infusion_slash") damage.m_slash += physicalValue * physicalMultiplier;
                    else if (physical == "physical_infusion_pierce") damage.m_pierce += physicalValue * physicalMultiplier;
                }
            }
        }
    }
}
