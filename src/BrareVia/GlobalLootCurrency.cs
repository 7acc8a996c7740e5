/*
 * Adds coin and Bloodgold Blessing drops to generated creature loot and generated chest loot
 * through Harmony postfixes. Init binds every config entry, and it must run before the patches
 * that Apply installs can fire, because each postfix reads those entries. Creature extras are
 * appended to the list returned by CharacterDrop.GenerateDropList, and prefabs that
 * IsAnimalOrWildlife flags are skipped. Chest extras go straight into the container inventory
 * after Container.AddDefaultItems. Blessings also need the position's biome to be one of five
 * listed biomes and the configured world key to be set, and a ZNetScene.Awake postfix gives the
 * two idol items their Blessing display names.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Cross-biome drops (v2.0.1).
    ///
    /// Creature coins and generated loot-chest coins remain default ON in every
    /// biome and exclude animal/wildlife species. Bloodgold Blessings drop from
    /// the Mountain onward once the configured boss key is set.
    /// </summary>
    internal static class GlobalLootCurrency
    {
        /// <summary>
        /// Master switch for coin drops only; blessing drops are gated separately by
        /// BlessingDropsEnabled.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Percent chance per eligible creature, compared against UnityEngine.Random.value after
        /// dividing by 100, so 12 means a roll at or below 0.12 succeeds.
        /// </summary>
        internal static ConfigEntry<float> CreatureChance;
        internal static ConfigEntry<float> ChestChance;
        /// <summary>
        /// The min/max pairs are clamped at use: the minimum is raised to at least 1 and the
        /// maximum to at least the minimum, so a max below the min always yields exactly the min.
        /// </summary>
        internal static ConfigEntry<int> CreatureMin;
        internal static ConfigEntry<int> CreatureMax;
        internal static ConfigEntry<int> ChestMin;
        internal static ConfigEntry<int> ChestMax;

        // Optional Bloodgold Blessing drops, default on. These are the same
        // world item prefabs the Bloodgold idols drop, and they feed the
        // Angelic weapon/armor modifier progression.
        internal static ConfigEntry<bool> BlessingDropsEnabled;
        /// <summary>
        /// Global key checked by BlessingKeySet; a blank or whitespace value removes the key
        /// requirement.
        /// </summary>
        internal static ConfigEntry<string> BlessingUnlockKey;
        /// <summary>
        /// These four chances are independent percent rolls, one per blessing type and loot source,
        /// each capped at one item per drop list or chest.
        /// </summary>
        internal static ConfigEntry<float> BattleBlessingCreatureChance;
        internal static ConfigEntry<float> ProtectionBlessingCreatureChance;
        internal static ConfigEntry<float> BattleBlessingChestChance;
        internal static ConfigEntry<float> ProtectionBlessingChestChance;

        /// <summary>
        /// Classifies a creature prefab name as wildlife: an exact, case-insensitive match in the
        /// Animals set or any name starting with "Fish". For example "fish1" is wildlife, while
        /// "Boar_piggy" is not, because only exact set entries match. A null or empty name returns
        /// false.
        /// </summary>
        internal static bool IsAnimalOrWildlife(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            if (Animals.Contains(prefabName)) return true;
            // Every fish species is wildlife, including modded ones.
            return prefabName.StartsWith("Fish", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Binds all loot settings under the "Loot" section. The chance ranges are limited to 0–100
        /// and the coin counts to 1–10000 through AcceptableValueRange.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Loot", "CoinDropsEnabled", true,
                EternalLocalization.ConfigText("DEFAULT ON. Adds coin drops to generated creature loot and generated chest loot in every biome. " +
                           "Excludes animal/wildlife prefabs (including all Fish* species, boars, deer, necks, wolves, hares, hens/chickens, lox, turtles, and serpents). Bloodgold Blessings are separate Ashlands and Deep North drops and are available once Bonemass is defeated (BlessingUnlockKey)."));
            CreatureChance = cfg.Bind("Loot", "CreatureCoinChance", 12f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("Chance (0-100%) for an eligible non-animal creature to drop Eternal coins in any biome."),
                    new AcceptableValueRange<float>(0f, 100f)));
            CreatureMin = cfg.Bind("Loot", "CreatureCoinMin", 1,
                new ConfigDescription(EternalLocalization.ConfigText("Minimum coins in an eligible creature coin drop."), new AcceptableValueRange<int>(1, 10000)));
            CreatureMax = cfg.Bind("Loot", "CreatureCoinMax", 5,
                new ConfigDescription(EternalLocalization.ConfigText("Maximum coins in an eligible creature coin drop."), new AcceptableValueRange<int>(1, 10000)));
            ChestChance = cfg.Bind("Loot", "ChestCoinChance", 20f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("Chance (0-100%) for a generated loot chest in any biome to contain Eternal coins."),
                    new AcceptableValueRange<float>(0f, 100f)));
            ChestMin = cfg.Bind("Loot", "ChestCoinMin", 5,
                new ConfigDescription(EternalLocalization.ConfigText("Minimum coins added to an eligible generated chest."), new AcceptableValueRange<int>(1, 10000)));
            ChestMax = cfg.Bind("Loot", "ChestCoinMax", 20,
                new ConfigDescription(EternalLocalization.ConfigText("Maximum coins added to an eligible generated chest."), new AcceptableValueRange<int>(1, 10000)));

            BlessingDropsEnabled = cfg.Bind("Loot", "BloodgoldBlessingDropsEnabled", true,
                EternalLocalization.ConfigText("DEFAULT ON. Adds the existing vanilla Bloodgold Battle Idol and Bloodgold Protection Idol " +
                           "to eligible non-animal creature and generated chest loot from the Mountain onward, once " +
                           "Bonemass is defeated (BlessingUnlockKey). Eternal renames their displayed " +
                           "names to Bloodgold Battle Blessing and Bloodgold Protection Blessing. " +
                           "These world-found items unlock Angelic modifier improvements; they cannot be crafted."));
            BlessingUnlockKey = cfg.Bind("Loot", "BlessingUnlockKey", "defeated_bonemass",
                EternalLocalization.ConfigText("World key (boss) that must be set before Bloodgold Blessings drop. " +
                           "Default: Bonemass. Together with it the Blessings drop only in the Mountain and every biome after it " +
                           "(Mountain, Plains, Mistlands, Ashlands, Deep North). Empty = no boss needed."));
            BattleBlessingCreatureChance = cfg.Bind("Loot", "BattleBlessingCreatureChance", 1f,
                new ConfigDescription(EternalLocalization.ConfigText("Chance (0-100%) for an eligible non-animal creature in the Mountain or a later biome to drop one Bloodgold Battle Blessing; available once Bonemass is defeated (BlessingUnlockKey)."),
                    new AcceptableValueRange<float>(0f, 100f)));
            ProtectionBlessingCreatureChance = cfg.Bind("Loot", "ProtectionBlessingCreatureChance", 1f,
                new ConfigDescription(EternalLocalization.ConfigText("Chance (0-100%) for an eligible non-animal creature in the Mountain or a later biome to drop one Bloodgold Protection Blessing; available once Bonemass is defeated (BlessingUnlockKey)."),
                    new AcceptableValueRange<float>(0f, 100f)));
            BattleBlessingChestChance = cfg.Bind("Loot", "BattleBlessingChestChance", 4f,
                new ConfigDescription(EternalLocalization.ConfigText("Chance (0-100%) for an eligible generated chest in the Mountain or a later biome to contain one Bloodgold Battle Blessing; available once Bonemass is defeated (BlessingUnlockKey)."),
                    new AcceptableValueRange<float>(0f, 100f)));
            ProtectionBlessingChestChance = cfg.Bind("Loot", "ProtectionBlessingChestChance", 4f,
                new ConfigDescription(EternalLocalization.ConfigText("Chance (0-100%) for an eligible generated chest in the Mountain or a later biome to contain one Bloodgold Protection Blessing; available once Bonemass is defeated (BlessingUnlockKey)."),
                    new AcceptableValueRange<float>(0f, 100f)));
        }

        /// <summary>
        /// Installs three independent postfixes. If a target method cannot be found, only that
        /// feature is skipped with a warning and the others are still patched.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            var awake = AccessTools.Method(typeof(ZNetScene), "Awake");
            if (awake != null)
                harmony.SafePatch(awake, postfix: new HarmonyMethod(
                    typeof(GlobalLootCurrency), nameof(RenameBloodgoldBlessings)));
            else BrareViaPlugin.Log.LogWarning(
                "GlobalLootCurrency: ZNetScene.Awake was not found; vanilla idol names will remain unchanged.");

            // Priority.Last lets this postfix run after other postfixes on the method, so the
            // duplicate checks in CreatureDropsPostfix see any coins or idols they already added.
            var creature = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            if (creature != null)
                harmony.SafePatch(creature, postfix: new HarmonyMethod(
                    typeof(GlobalLootCurrency), nameof(CreatureDropsPostfix))
                { priority = Priority.Last });
            else BrareViaPlugin.Log.LogWarning(
                "GlobalLootCurrency: CharacterDrop.GenerateDropList was not found; creature coin drops are unavailable.");

            // Also patched with Priority.Last, so coins or idols placed by earlier postfixes count
            // toward the already-present checks.
            var chest = AccessTools.Method(typeof(Container), "AddDefaultItems");
            if (chest != null)
                harmony.SafePatch(chest, postfix: new HarmonyMethod(
                    typeof(GlobalLootCurrency), nameof(ChestPostfix))
                { priority = Priority.Last });
            else BrareViaPlugin.Log.LogWarning(
                "GlobalLootCurrency: Container.AddDefaultItems was not found; chest coin drops are unavailable.");
        }

        /// <summary>
        /// Returns null while ZNetScene.instance is absent, and callers then add nothing.
        /// </summary>
        private static GameObject CoinsPrefab()
            => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Coins") : null;

        /// <summary>
        /// Null-safe prefab lookup by name through the live ZNetScene, which is used for both idol
        /// prefabs.
        /// </summary>
        private static GameObject Prefab(string name)
            => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>True once the configured boss world key is set (an empty
        /// configured key counts as set). The key is read through
        /// BiomeLock.Personal.</summary>
        internal static bool BlessingKeySet()
        {
            // Falls back to the default key when Init has not bound the entry yet, so the check
            // still works before configuration.
            string key = BlessingUnlockKey != null
                ? BlessingUnlockKey.Value : "defeated_bonemass";
            // A blank key unlocks blessings without any boss requirement.
            if (string.IsNullOrWhiteSpace(key)) return true;
            ZoneSystem zs = ZoneSystem.instance;
            // Without a ZoneSystem the key cannot be read, so blessings stay locked.
            if (zs == null) return false;
            // The key is trimmed before lookup, so " defeated_bonemass " matches the same key. The
            // lookup itself runs inside BiomeLock.Personal.
            return BiomeLock.Personal(() => zs.GetGlobalKey(key.Trim()));
        }

        internal static bool BlessingBiomeOk(Heightmap.Biome biome)
        {
            // Only these five biomes allow blessings, and every other biome returns false whatever
            // the key state.
            return biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.Plains
                || biome == Heightmap.Biome.Mistlands || biome == Heightmap.Biome.AshLands
                || biome == Heightmap.Biome.DeepNorth;
        }

        internal static bool BlessingEligible(Heightmap.Biome biome)
        {
            // Checks the biome first, so the global-key lookup is skipped for biomes that could
            // never qualify.
            return BlessingBiomeOk(biome) && BlessingKeySet();
        }

        /// <summary>
        /// Picks the biome that counts for a position. Loot sites flagged by EndlessPortal use the
        /// biome reported by LootGate.SiteLootBiome, and all other positions use the world
        /// generator's biome. Any exception counts as ineligible.
        /// </summary>
        private static bool IsAngelicModifierBiome(Vector3 position)
        {
            try
            {
                if (EndlessPortal.IsLootSite(position))
                {
                    Heightmap.Biome siteBiome;
                    // If the site biome cannot be resolved, the position is treated as ineligible
                    // instead of falling back to the world biome.
                    return LootGate.SiteLootBiome(position, out siteBiome)
                        && BlessingEligible(siteBiome);
                }

                if (WorldGenerator.instance == null) return false;
                return BlessingEligible(WorldGenerator.instance.GetBiome(position));
            }
            catch { return false; }
        }

        /// <summary>ZNetScene.Awake postfix: rename the vanilla Bloodgold idols'
        /// displayed names to the Blessing names; no drops added.</summary>
        public static void RenameBloodgoldBlessings()
        {
            // The postfix runs after each ZNetScene.Awake, so the names are reapplied whenever the
            // scene is rebuilt. Failures are only logged at debug level.
            try
            {
                GameObject weaponPrefab = Prefab("Upgrader7Weapon");
                GameObject armorPrefab = Prefab("Upgrader7Armor");
                ItemDrop weapon = weaponPrefab != null ? weaponPrefab.GetComponent<ItemDrop>() : null;
                ItemDrop armor = armorPrefab != null ? armorPrefab.GetComponent<ItemDrop>() : null;
                // Only the display name is changed; the prefab names used for lookups and
                // duplicate checks stay the same.
                if (weapon != null && weapon.m_itemData != null && weapon.m_itemData.m_shared != null)
                    weapon.m_itemData.m_shared.m_name = "Bloodgold Battle Blessing";
                if (armor != null && armor.m_itemData != null && armor.m_itemData.m_shared != null)
                    armor.m_itemData.m_shared.m_name = "Bloodgold Protection Blessing";
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Bloodgold blessing rename: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches by prefab name, ignoring case, and skips null keys. AddCreatureBlessing uses it
        /// to keep the same idol from being added twice.
        /// </summary>
        private static bool HasPrefabDrop(List<KeyValuePair<GameObject, int>> drops, string prefabName)
        {
            if (drops == null) return false;
            foreach (var d in drops)
            {
                if (d.Key != null && string.Equals(Utils.GetPrefabName(d.Key), prefabName,
                    StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void AddCreatureBlessing(List<KeyValuePair<GameObject, int>> drops,
            string prefabName, float chance)
        {
            // The roll happens before the duplicate check. A chance of 0 or less returns early, so
            // it never drops, while 100 always passes because Random.value never exceeds 1.
            if (drops == null || chance <= 0f || UnityEngine.Random.value > chance / 100f
                || HasPrefabDrop(drops, prefabName)) return;
            GameObject prefab = Prefab(prefabName);
            // Blessings are always added as a stack of one.
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, 1));
        }

        private static void AddChestBlessing(Inventory inventory, string prefabName, float chance)
        {
            // Unlike the coin rolls, a non-positive chance returns early here, so the item can
            // never appear.
            if (inventory == null || chance <= 0f || UnityEngine.Random.value > chance / 100f) return;
            GameObject prefab = Prefab(prefabName);
            if (prefab == null) return;
            // Scans the whole inventory for an item whose drop prefab has the same name, and
            // returns without adding if one is found.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && string.Equals(
                    Utils.GetPrefabName(item.m_dropPrefab), prefabName,
                    StringComparison.OrdinalIgnoreCase)) return;
            }
            inventory.AddItem(prefab, 1);
        }

        /// <summary>
        /// Same name match as HasPrefabDrop, fixed to the "Coins" prefab.
        /// </summary>
        private static bool AlreadyHasCoins(List<KeyValuePair<GameObject, int>> drops)
        {
            if (drops == null) return false;
            foreach (var d in drops)
            {
                if (d.Key != null && string.Equals(Utils.GetPrefabName(d.Key), "Coins",
                    StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static void CreatureDropsPostfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                // __result is passed by ref, so entries added here become part of the drop list
                // the game spawns.
                if (__instance == null || __result == null) return;
                string name = Utils.GetPrefabName(__instance.gameObject);
                // Wildlife is filtered before both the coin roll and the blessing rolls, so
                // animals never receive either.
                if (string.IsNullOrEmpty(name) || IsAnimalOrWildlife(name)) return;
                // The coin roll and the blessing rolls are independent, so one kill can yield
                // coins and both blessings.
                if (Enabled.Value && UnityEngine.Random.value <= CreatureChance.Value / 100f
                    && !AlreadyHasCoins(__result))
                {
                    GameObject coins = CoinsPrefab();
                    if (coins != null)
                    {
                        int lo = Mathf.Max(1, CreatureMin.Value);
                        // Random.Range with ints excludes its upper bound, hence hi + 1. For min 1
                        // and max 5 the call is Range(1, 6), which yields 1 to 5 coins.
                        int hi = Mathf.Max(lo, CreatureMax.Value);
                        __result.Add(new KeyValuePair<GameObject, int>(
                            coins, UnityEngine.Random.Range(lo, hi + 1)));
                    }
                }
                // The vanilla Bloodgold Battle Idol and Bloodgold Protection Idol
                // are eligible loot from the Mountain onward, only once the
                // configured boss world key is set (BlessingUnlockKey).
                if (BlessingDropsEnabled.Value
                    && IsAngelicModifierBiome(__instance.transform.position))
                {
                    // Each blessing type gets its own roll, so with both chances at 1 a single
                    // kill can drop both in rare cases.
                    AddCreatureBlessing(__result, "Upgrader7Weapon",
                        BattleBlessingCreatureChance.Value);
                    AddCreatureBlessing(__result, "Upgrader7Armor",
                        ProtectionBlessingCreatureChance.Value);
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Global creature loot: " + ex.Message); }
        }

        public static void ChestPostfix(Container __instance)
        {
            try
            {
                // Unlike creatures, chests have no wildlife filter; every generated chest
                // qualifies.
                if (__instance == null) return;
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return;
                // Skip when the chest already holds coins; never grow stacks.
                if (Enabled.Value && UnityEngine.Random.value <= ChestChance.Value / 100f)
                {
                    // The coin roll happens before the prefab lookup and the inventory scan, so a
                    // failed roll skips that work.
                    GameObject coins = CoinsPrefab();
                    bool already = false;
                    // An existing Coins stack anywhere in the inventory blocks the addition, so a
                    // chest never gets a second coin entry.
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (item != null && item.m_dropPrefab != null &&
                            string.Equals(Utils.GetPrefabName(item.m_dropPrefab), "Coins",
                                StringComparison.OrdinalIgnoreCase)) { already = true; break; }
                    }
                    if (coins != null && !already)
                    {
                        int lo = Mathf.Max(1, ChestMin.Value);
                        int hi = Mathf.Max(lo, ChestMax.Value);
                        // For the default 5–20 range this is Range(5, 21), giving 5 to 20 coins.
                        inventory.AddItem(coins, UnityEngine.Random.Range(lo, hi + 1));
                    }
                }
                // Uses the chest's own position, so the biome check and any loot-site lookup are
                // based on where the container stands.
                if (BlessingDropsEnabled.Value
                    && IsAngelicModifierBiome(__instance.transform.position))
                {
                    AddChestBlessing(inventory, "Upgrader7Weapon",
                        BattleBlessingChestChance.Value);
                    AddChestBlessing(inventory, "Upgrader7Armor",
                        ProtectionBlessingChestChance.Value);
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Global chest loot: " + ex.Message); }
        }

        // The animal/wildlife prefab set (boars, deer, necks, wolves, hares, hens).
        // Applies in every biome — never drop currency from live game animals.
        private static readonly HashSet<string> Animals = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Boar", "Deer", "Neck", "Wolf", "Hare", "Hen", "Chicken", "Chicken_Adult", "Lox", "Turtle", "Serpent"
        };
    }
}
