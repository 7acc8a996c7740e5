/*
 * Lets upgradable weapons, armor, shields and capes be upgraded past their vanilla top quality, up
 * to a configured maximum. Init binds two config entries and patches ObjectDB.Awake,
 * ObjectDB.CopyOtherDB and Recipe.GetRequiredStationLevel. The ObjectDB postfix records each
 * qualifying item's vanilla top in _vanilla and then raises its m_maxQuality. The recipe postfix
 * reads that record so that qualities above the vanilla top never require a higher station level
 * than the vanilla top did. Nothing is raised or capped until an ObjectDB postfix has run with the
 * feature enabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Eternal.ExtraQuality
{
    internal static class ExtraQualityFeature
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _max;
        /// <summary>
        /// Keyed by the shared item data instance. Only the first value seen is stored, so a later
        /// pass over the same item (CopyOtherDB after Awake) does not record the already raised
        /// m_maxQuality as the vanilla top.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> _vanilla =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>
        /// Returns 1 for null, the recorded vanilla top for registered items, and otherwise the
        /// item's current m_maxQuality.
        /// </summary>
        internal static int VanillaMax(ItemDrop.ItemData.SharedData sh)
        {
            if (sh == null) return 1;
            int v;
            return _vanilla.TryGetValue(sh, out v) ? v : sh.m_maxQuality;
        }

        internal static void Init(Harmony harmony, ManualLogSource log, ConfigFile cfg)
        {
            _log = log;
            _enabled = cfg.Bind("EquipmentQuality", "Enabled", true,
                "Weapons, armor, shields and capes that can be upgraded can go past their vanilla top quality, up to MaxQuality, with the item's own materials at the same station level as its vanilla top.");
            _max = cfg.Bind("EquipmentQuality", "MaxQuality", 10,
                new ConfigDescription("The highest quality an upgradable weapon, armor piece, shield or cape can reach. Items keep their own damage, armor and durability steps per quality.",
                    new AcceptableValueRange<int>(4, 20)));
            try
            {
                // Both ObjectDB hooks share one postfix, and Priority.Last makes it run after
                // other postfixes on the same method.
                MethodInfo objectDbAwake = AccessTools.Method(typeof(ObjectDB), "Awake");
                if (objectDbAwake != null)
                    harmony.Patch(objectDbAwake, postfix: new HarmonyMethod(typeof(ExtraQualityFeature), nameof(OnObjectDB)) { priority = Priority.Last });
                MethodInfo objectDbCopy = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                if (objectDbCopy != null)
                    harmony.Patch(objectDbCopy, postfix: new HarmonyMethod(typeof(ExtraQualityFeature), nameof(OnObjectDB)) { priority = Priority.Last });

                // The hook is looked up by its single int parameter. If it is missing, item maxima
                // are still raised but station levels are not capped.
                MethodInfo recipeMax = AccessTools.Method(typeof(Recipe), "GetRequiredStationLevel", new Type[] { typeof(int) });
                if (recipeMax != null)
                {
                    harmony.Patch(recipeMax,
                        postfix: new HarmonyMethod(typeof(ExtraQualityFeature), nameof(StationLevelPostfix)));
                }
                else
                {
                    _log?.LogWarning("ExtraQuality: Recipe.GetRequiredStationLevel was not found; upgrades past the vanilla top may ask for a station level that does not exist.");
                }
            }
            catch (Exception e)
            {
                _log?.LogError("ExtraQuality: hooks failed: " + e);
            }
        }

        /// <summary>
        /// Matches on the enum's name string. Tools, consumables and every type not listed return
        /// false.
        /// </summary>
        private static bool IsGear(ItemDrop.ItemData.ItemType t)
        {
            switch (t.ToString())
            {
                case "Weapon":
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                case "Shield":
                case "Helmet":
                case "Chest":
                case "Legs":
                case "Shoulder":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs after each ObjectDB load or copy and walks every registered item prefab.
        /// </summary>
        private static void OnObjectDB(ObjectDB __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null || __instance.m_items == null)
                {
                    return;
                }

                int max = _max.Value;
                int count = 0;
                foreach (GameObject go in __instance.m_items)
                {
                    var id = go != null ? go.GetComponent<ItemDrop>() : null;
                    var sh = id != null && id.m_itemData != null ? id.m_itemData.m_shared : null;
                    // Entries without an ItemDrop or shared data are skipped, along with any
                    // non-gear type.
                    if (sh == null || !IsGear(sh.m_itemType))
                    {
                        continue;
                    }

                    int vanilla;
                    if (!_vanilla.TryGetValue(sh, out vanilla))
                    {
                        // This one item name is recorded with a vanilla top of 4 regardless of its
                        // own m_maxQuality. Every other item uses its current value.
                        vanilla = go.name == "Eternal_StaffFire" ? 4 : sh.m_maxQuality;
                        // Items with a top of 1 or less are never stored, so VanillaMax falls back
                        // to their m_maxQuality.
                        if (vanilla <= 1)
                        {
                            continue;   // no per-quality recipes: nothing to expand and nothing to save
                        }
                        _vanilla[sh] = vanilla;
                    }

                    // Only raises the maximum. An item already at or above the configured maximum
                    // keeps its value and is not counted.
                    if (sh.m_maxQuality < max)
                    {
                        sh.m_maxQuality = max;
                        count++;
                    }
                }
                _log?.LogInfo("ExtraQuality: " + count + " item(s) can now reach quality " + max + ".");
            }
            catch (Exception e)
            {
                _log?.LogError("ExtraQuality: registration failed: " + e);
            }
        }

        /// <summary>
        /// Leaves the vanilla result for unrecorded items and for qualities at or below the vanilla
        /// top.
        /// </summary>
        private static void StationLevelPostfix(Recipe __instance, int quality, ref int __result)
        {
            try
            {
                if (__instance == null || __instance.m_item == null || __instance.m_item.m_itemData == null)
                {
                    return;
                }
                int vanilla;
                if (!_vanilla.TryGetValue(__instance.m_item.m_itemData.m_shared, out vanilla) || quality <= vanilla)
                {
                    return;
                }
                // This is the level the vanilla top required. Example: m_minStationLevel 1 and a
                // vanilla top of 4 give lvl 4, so quality 7 asks for at most level 4. Max keeps
                // the cap at 1 or higher, and Min never raises the vanilla result.
                int lvl = __instance.m_minStationLevel + vanilla - 1;
                __result = Mathf.Min(__result, Mathf.Max(1, lvl));
            }
            catch
            {
            }
        }
    }
}
