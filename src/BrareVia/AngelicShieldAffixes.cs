/*
 * Gives Angelic shields a stored "aegis_guard" block-power percentage plus optional extra affixes,
 * and applies them through Harmony postfixes on ItemData.GetBlockPower and GetArmor. Init binds
 * the config and Apply installs the patches. Roll writes the primary affix once per shield, scaled
 * by AngelicRarity's multiplier; RollSecondary and RerollValue only compute values and leave
 * storing them to the caller. At runtime the postfixes and Tooltip read affixes back from
 * m_customData, scale them by AngelicSkillSynergy's per-family multiplier, and change the game's
 * result or describe it. Values are written and parsed as invariant-culture strings, so saves read
 * the same under any locale.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class AngelicShieldAffixes
    {
        /// <summary>
        /// Base keys for the primary slot; further slots append "_2" to "_4" to both keys.
        /// </summary>
        private const string AffixIdKey = "eternal_angelic_shield_affix_id";
        private const string AffixValueKey = "eternal_angelic_shield_affix_value";
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> MinimumPercent, MaximumPercent;

        /// <summary>
        /// The null check lets callers ask before Init has run; Roll, Tooltip and the postfixes
        /// read Enabled directly and need Init first.
        /// </summary>
        internal static bool IsEnabled => Enabled != null && Enabled.Value;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic", "ShieldAffixesEnabled", true, EternalLocalization.ConfigText("DEFAULT ON. Angelic shields receive one native Eternal block-power affix when first marked. Works without Path of Valheiman."));
            MinimumPercent = cfg.Bind("Angelic", "ShieldAffixMinimumPercent", 5f, new ConfigDescription(EternalLocalization.T("cfg.angelic.shield_min", "Minimum rolled Angelic shield block-power bonus (%)."), new AcceptableValueRange<float>(0f, 50f)));
            // The maximum's range allows a value below the minimum; Roll and RerollValue raise it
            // to the minimum.
            MaximumPercent = cfg.Bind("Angelic", "ShieldAffixMaximumPercent", 12f, new ConfigDescription(EternalLocalization.T("cfg.angelic.shield_max", "Maximum rolled Angelic shield block-power bonus (%)."), new AcceptableValueRange<float>(0f, 100f)));
        }

        internal static void Apply(Harmony harmony)
        {
            int patched = 0;
            // Every instance overload named GetBlockPower that returns float is patched, so the
            // hook works whatever the signature. A failure on one overload is logged and the rest
            // are still tried.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (method.Name != "GetBlockPower" || method.IsStatic || method.ReturnType != typeof(float))
                    continue;
                try
                {
                    // Priority 0 is below Harmony's normal priority, so this postfix runs after
                    // normal-priority postfixes on the same method.
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(AngelicShieldAffixes), nameof(GetBlockPowerPostfix)) { priority = 0 });
                    patched++;
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogWarning("AngelicShieldAffixes: " + method + ": " + e.Message);
                }
            }

            // AccessTools.Method returns null when the method is absent; then only the Bulwark
            // Plate armour bonus is lost.
            MethodInfo armorMethod = AccessTools.Method(typeof(ItemDrop.ItemData), "GetArmor");
            if (armorMethod != null)
            {
                harmony.Patch(armorMethod, postfix: new HarmonyMethod(typeof(AngelicShieldAffixes), nameof(GetArmorPostfix)) { priority = 0 });
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("AngelicShieldAffixes: ItemData.GetArmor was not found; Bulwark Plate will not affect shield armour.");
            }
            BrareViaPlugin.Log.LogInfo("AngelicShieldAffixes: " + patched + " GetBlockPower overload(s) hooked.");
            // Zero hooks is only logged: the plugin keeps running, and stored affixes still show
            // in tooltips but change nothing.
            if (patched == 0)
                BrareViaPlugin.Log.LogWarning("AngelicShieldAffixes: GetBlockPower was not found; shield affix will not affect block power until this Valheim API is adapted.");
        }

        internal static void Roll(ItemDrop.ItemData item)
        {
            // Non-shields and disabled configs get no affix key, so a later call can still roll
            // one.
            if (!Enabled.Value || !IsShield(item))
                return;
            if (item.m_customData == null)
                item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            // An existing primary affix is never rerolled here.
            if (item.m_customData.ContainsKey(AffixIdKey))
                return;
            // The minimum is floored at 0 and the maximum is raised to at least the minimum. With
            // min 5, max 12 and a legendary ×1.5, a draw of 7.83 becomes 11.745 and is stored as
            // "11.7". With max 3 and min 5, every roll is 5.
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            float value = UnityEngine.Random.Range(minimum, maximum);
            value *= AngelicRarity.Multiplier(item);
            item.m_customData[AffixIdKey] = "aegis_guard";
            item.m_customData[AffixValueKey] = value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same formula as Roll but nothing is written; the caller decides where the value goes.
        /// </summary>
        internal static float RerollValue(ItemDrop.ItemData item)
        {
            float minimum = Math.Max(0f, MinimumPercent.Value);
            float maximum = Math.Max(minimum, MaximumPercent.Value);
            return UnityEngine.Random.Range(minimum, maximum) * AngelicRarity.Multiplier(item);
        }

        internal static string Tooltip(ItemDrop.ItemData item)
        {
            // With no positive primary value there is no tooltip, even if slot 2 holds a ward or
            // plate.
            if (!TryGet(item, out float value))
                return null;
            // The stored roll is kept but shown as inactive, because the postfixes also stop
            // applying it.
            if (!Enabled.Value)
                return "<color=#b9d8ff>" + EternalLocalization.T("affix.inactive_shield", "Aegis Guard: stored roll is inactive (shield affixes disabled in configuration)") + "</color>";
            float multiplier = AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Block);
            string text = "<color=#b9d8ff>" + EternalLocalization.T("affix.aegis_guard", "Aegis Guard") + ": +" + AngelicSkillSynergy.Show(value, multiplier) + "% " + EternalLocalization.T("affix.block_power", "block power") + "</color>";
            if (TryGetWard(item, out float ward))
                text += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.aegis_ward", "Aegis Ward") + ": +" + AngelicSkillSynergy.Show(ward, multiplier) + " " + EternalLocalization.T("affix.flat_block_power", "flat block power") + "</color>";
            if (TryGetBulwark(item, out float armor))
                text += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.bulwark_plate", "Bulwark Plate") + ": +" + AngelicSkillSynergy.Show(armor, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Armor)) + " " + EternalLocalization.T("affix.shield_armor", "shield armour") + "</color>";
            return text;
        }

        private static bool IsShield(ItemDrop.ItemData item)
        {
            // Compares the enum's name as a string.
            return item?.m_shared != null && item.m_shared.m_itemType.ToString() == "Shield";
        }

        private static bool TryGet(ItemDrop.ItemData item, out float percent)
        {
            percent = 0f;
            // Needs an Angelic shield whose primary id is "aegis_guard" and a stored value.
            if (!AngelicItems.IsAngelic(item) || !IsShield(item)
                || item?.m_customData == null
                || !item.m_customData.TryGetValue(AffixIdKey, out string id) || id != "aegis_guard"
                || !item.m_customData.TryGetValue(AffixValueKey, out string value))
                return false;
            // A string that does not parse leaves percent at 0, which the final check then
            // rejects.
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out percent);
            // Slots 2 to 4 that also hold "aegis_guard" add to the primary, with negative extras
            // counted as 0. A primary of 8 plus a slot-2 value of 4 gives 12.
            if (item.m_customData.TryGetValue(AffixIdKey + "_2", out string id2) && id2 == "aegis_guard"
                && item.m_customData.TryGetValue(AffixValueKey + "_2", out string value2)
                && float.TryParse(value2, NumberStyles.Float, CultureInfo.InvariantCulture, out var extra))
                percent += Math.Max(0f, extra);
            for (int slot = 3; slot <= 4; slot++)
            {
                string suffix = "_" + slot;
                if (item.m_customData.TryGetValue(AffixIdKey + suffix, out string id3) && id3 == "aegis_guard"
                    && item.m_customData.TryGetValue(AffixValueKey + suffix, out string value3)
                    && float.TryParse(value3, NumberStyles.Float, CultureInfo.InvariantCulture, out var extra3))
                    percent += Math.Max(0f, extra3);
            }
            // False for a total of zero or less, so the postfix skips the multiply.
            return percent > 0f;
        }

        /// <summary>
        /// Returns the affix id and value without storing them. When PreferFirstFamily favours
        /// Block it rolls an Aegis Ward of 5 to 15 flat; otherwise a Bulwark Plate of 2 to 8
        /// armour. Both are scaled by the rarity multiplier.
        /// </summary>
        internal static string RollSecondary(ItemDrop.ItemData item, out float value, Player player = null)
        {
            if (AngelicSkillSynergy.PreferFirstFamily(player ?? Player.m_localPlayer, item, AngelicAffixFamily.Block, AngelicAffixFamily.Armor))
            {
                value = UnityEngine.Random.Range(5f, 15f) * AngelicRarity.Multiplier(item);
                return "aegis_ward";
            }
            value = UnityEngine.Random.Range(2f, 8f) * AngelicRarity.Multiplier(item);
            return "bulwark_plate";
        }

        /// <summary>
        /// Only slot 2 is checked for a plate; a value of zero or less reads as absent.
        /// </summary>
        private static bool TryGetBulwark(ItemDrop.ItemData item, out float value)
        {
            value = 0f;
            return item?.m_customData != null && item.m_customData.TryGetValue(AffixIdKey + "_2", out string id)
                && id == "bulwark_plate"
                && item.m_customData.TryGetValue(AffixValueKey + "_2", out string text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && value > 0f;
        }

        /// <summary>
        /// Same slot-2 lookup as TryGetBulwark, but for "aegis_ward".
        /// </summary>
        private static bool TryGetWard(ItemDrop.ItemData item, out float value)
        {
            value = 0f;
            return item?.m_customData != null && item.m_customData.TryGetValue(AffixIdKey + "_2", out string id)
                && id == "aegis_ward"
                && item.m_customData.TryGetValue(AffixValueKey + "_2", out string text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && value > 0f;
        }

        private static void GetArmorPostfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Adds plate armour only to enabled Angelic shields, scaled by the Armor synergy
            // family.
            if (!Enabled.Value || !AngelicItems.IsAngelic(__instance) || !IsShield(__instance))
                return;
            if (TryGetBulwark(__instance, out float value))
                __result += value * AngelicSkillSynergy.Multiplier(__instance, AngelicAffixFamily.Armor);
        }

        /// <summary>
        /// Both block bonuses use the same Block synergy multiplier, so it is worked out once.
        /// </summary>
        private static void GetBlockPowerPostfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!Enabled.Value || !AngelicItems.IsAngelic(__instance))
                return;
            if (IsShield(__instance))
            {
                float multiplier = AngelicSkillSynergy.Multiplier(__instance, AngelicAffixFamily.Block);
                // The percentage is applied before the flat ward. A base of 40 with 10% gives 44,
                // and a ward of 6 gives 50; adding the ward first would give 50.6.
                if (TryGet(__instance, out float percent))
                    __result *= 1f + (percent * multiplier) / 100f;
                if (TryGetWard(__instance, out float ward))
                    __result += ward * multiplier;
            }
        }
    }
}
