/*
 * Removes blocked items from vanilla creature drop lists and from chests filled with default
 * contents, and with Path of Valheiman (PoV) present, destroys unwanted items spawned during its
 * LootDrops.Grant calls. Init binds the config switches and Apply installs the Harmony patches.
 * Each patch combines two tests: the optional category test in Passes, and the progression test in
 * LootProgressionFilter, which is gated by BrareViaPlugin.LootProgressionEnabled. Grant drops
 * cannot be filtered through a list, so GrantPrefix and GrantFinalizer keep a time-and-position
 * window in static fields. ItemAwakePostfix uses that window to pick new ItemDrops, and CheckDrop
 * destroys them one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Filters what enemies and chests drop.
    internal static class LootFilter
    {
        /// <summary>
        /// Master switch for the category test; the progression test can still run in every patch
        /// while this is off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Per-ItemType switches that CategoryAllowed reads; each defaults to allowing its
        /// category.
        /// </summary>
        internal static ConfigEntry<bool> Weapons, Shields, Armor, Tools, Food, Materials, Trophies, Ammo, Misc;
        /// <summary>
        /// Sub-kind switches picked by PovKind from a "PT_" prefab name. They stay null unless PoV
        /// is present, and PovKind then returns null, so no PoV veto applies.
        /// </summary>
        internal static ConfigEntry<bool> PovGems, PovSigils, PovGlyphs, PovRunes, PovJewels, PovRingsBelts, PovDust, PovChisels, PovOresAlloys, PovUniqueGear;
        /// <summary>
        /// Rarity switches for PoV gear, indexed by Difficulty.ItemRarity values 1 to 4. They are
        /// bound only with PoV present, which is why PovAllowed checks PovBridge.Present before
        /// reading them.
        /// </summary>
        internal static ConfigEntry<bool> RarityMagic, RarityRare, RarityUnique, RarityLegendary;
        /// <summary>
        /// Percentage from 0 to 100 that lets an item blocked by category still drop; it does not
        /// apply to the progression test.
        /// </summary>
        internal static ConfigEntry<float> Randomness;

        /// <summary>
        /// True from GrantPrefix until GrantFinalizer runs. While it is set, every waking ItemDrop
        /// is checked whatever its position.
        /// </summary>
        private static bool _granting;
        /// <summary>
        /// Time.time deadline 1.5 seconds after Grant started. Until then, drops near _grantPos are
        /// still checked after Grant has returned.
        /// </summary>
        private static float _grantUntil;
        /// <summary>
        /// Drop position taken from Grant's third argument, or Vector3.zero when that argument is
        /// missing or not a Vector3.
        /// </summary>
        private static Vector3 _grantPos;

        /// <summary>
        /// Must run before Apply and before any patch fires, because the patches read these entries
        /// without binding them.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            // The default only matters when the config file has no saved value, since Bind keeps
            // an existing one. It is off when PoV is present and on otherwise.
            Enabled = cfg.Bind("Loot", "LootFilterEnabled", !PovBridge.Present,
                new ConfigDescription("DEFAULT: OFF when Path of Valheiman is installed; ON without PoV (for a new config). Filters vanilla creature drops and vanilla chest contents by the category switches below. It does not replace PoV's Loot and Drops settings. With PoV installed, leave OFF to avoid two category filters competing; PoV controls its own categories and drop sources. The separate Eternal two-biome progression limit is independent and remains active even while this category filter is OFF. Existing saved values are preserved."));

            Weapons   = cfg.Bind("Loot", "Weapons",   true, EternalLocalization.ConfigText("DEFAULT ON. Allow weapons (swords, axes, bows, hammers, ...) from vanilla drops/chests when Eternal category filtering is enabled."));
            Shields   = cfg.Bind("Loot", "Shields",   true, EternalLocalization.ConfigText("DEFAULT ON. Allow shields from vanilla drops/chests when Eternal category filtering is enabled."));
            Armor     = cfg.Bind("Loot", "Armor",     true, EternalLocalization.ConfigText("DEFAULT ON. Allow armour (helmet, chest, legs, shoulder, utility) from vanilla drops/chests when Eternal category filtering is enabled."));
            Tools     = cfg.Bind("Loot", "Tools",     true, EternalLocalization.ConfigText("DEFAULT ON. Allow tools (pickaxe, cultivator, ...) from vanilla drops/chests when Eternal category filtering is enabled."));
            Food      = cfg.Bind("Loot", "Food",      true, EternalLocalization.ConfigText("DEFAULT ON. Allow food and potions (consumables) from vanilla drops/chests when Eternal category filtering is enabled."));
            Materials = cfg.Bind("Loot", "Materials", true, EternalLocalization.ConfigText("DEFAULT ON. Allow crafting materials from vanilla drops/chests when Eternal category filtering is enabled. The progression filter separately exempts materials."));
            Trophies  = cfg.Bind("Loot", "Trophies",  true, EternalLocalization.ConfigText("DEFAULT ON. Allow trophies from vanilla drops/chests when Eternal category filtering is enabled."));
            Ammo      = cfg.Bind("Loot", "Ammo",      true, EternalLocalization.ConfigText("DEFAULT ON. Allow arrows, bolts and other ammo from vanilla drops/chests when Eternal category filtering is enabled."));
            Misc      = cfg.Bind("Loot", "Misc",      true, EternalLocalization.ConfigText("DEFAULT ON. Allow miscellaneous items (coins, runes, ...) from vanilla drops/chests when Eternal category filtering is enabled."));

            // PT_ categories are compatibility switches and are only bound when PoV is present.
            if (PovBridge.Present)
            {
                PovGems      = cfg.Bind("Loot", "PovGems",      true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PT_ skill gems if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovSigils    = cfg.Bind("Loot", "PovSigils",    true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV sigils if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovGlyphs    = cfg.Bind("Loot", "PovGlyphs",    true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV glyphs if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovRunes     = cfg.Bind("Loot", "PovRunes",     true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV runes/runestones if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovJewels    = cfg.Bind("Loot", "PovJewels",    true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV jewels if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovRingsBelts= cfg.Bind("Loot", "PovRingsBelts",true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV rings/belts if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovDust      = cfg.Bind("Loot", "PovDust",      true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV azurite/dust if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovChisels   = cfg.Bind("Loot", "PovChisels",   true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV chisels/whetstones if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovOresAlloys= cfg.Bind("Loot", "PovOresAlloys",true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV ores/alloys if they enter Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                PovUniqueGear= cfg.Bind("Loot", "PovUniqueGear",true, EternalLocalization.ConfigText("DEFAULT ON. Eternal compatibility category for PoV named unique gear if it enters Eternal's vanilla item-filter path. PoV-generated loot is controlled by PoV's own Loot and Drops settings."));
                RarityMagic    = cfg.Bind("Loot", "RarityMagic",     true, EternalLocalization.ConfigText("DEFAULT ON. Allow Magic PoV gear rarity if it enters Eternal's vanilla item-filter path; PoV-generated gear rarity remains controlled by PoV."));
                RarityRare     = cfg.Bind("Loot", "RarityRare",      true, EternalLocalization.ConfigText("DEFAULT ON. Allow Rare PoV gear rarity if it enters Eternal's vanilla item-filter path; PoV-generated gear rarity remains controlled by PoV."));
                RarityUnique   = cfg.Bind("Loot", "RarityUnique",    true, EternalLocalization.ConfigText("DEFAULT ON. Allow Unique PoV gear rarity if it enters Eternal's vanilla item-filter path; PoV-generated gear rarity remains controlled by PoV."));
                RarityLegendary= cfg.Bind("Loot", "RarityLegendary", true, EternalLocalization.ConfigText("DEFAULT ON. Allow Legendary PoV gear rarity if it enters Eternal's vanilla item-filter path; PoV-generated gear rarity remains controlled by PoV."));
            }

            // AcceptableValueRange keeps the stored percentage within 0 to 100, matching the 0–100
            // scale of the roll in Passes.
            Randomness = cfg.Bind("Loot", "Randomness", 0f, new ConfigDescription(
                EternalLocalization.ConfigText("DEFAULT: 0%. Chance that an item blocked by Eternal category filtering still drops anyway. Applies only to the optional category filter, never to the strict two-biome progression ceiling."),
                new AcceptableValueRange<float>(0f, 100f)));
        }

        /// <summary>
        /// Adds the PoV-specific patches first when PoV is detected. The vanilla container and
        /// drop-list patches are added in every case.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (PovBridge.Present) ApplyPov(h);
            ApplyBase(h);
        }

        // Path of Valheiman loot: LootDrops.Grant opens a short grant window, and every ItemDrop
        // that wakes up inside it is checked once it is fully set up.
        private static void ApplyPov(Harmony h)
        {
            // Grant is found by a string name through PovLegacyCompat. If that lookup returns
            // null, no grant window ever opens, and ItemAwakePostfix returns early for every item.
            var grant = PovLegacyCompat.Method("PassiveTree.Loot.LootDrops:Grant");
            // The finalizer runs even when Grant throws, so _granting cannot stay stuck at true
            // after a failed grant.
            if (grant != null)
                h.SafePatch(grant,
                    new HarmonyMethod(typeof(LootFilter), nameof(GrantPrefix)),
                    finalizer: new HarmonyMethod(typeof(LootFilter), nameof(GrantFinalizer)));

            // Patching ItemDrop.Awake catches every spawned item. Because it runs for all of them,
            // ItemAwakePostfix must reject anything outside the grant window cheaply.
            var awake = AccessTools.Method(typeof(ItemDrop), "Awake");
            if (awake != null)
                h.SafePatch(awake, postfix: new HarmonyMethod(typeof(LootFilter), nameof(ItemAwakePostfix)));
        }

        /// <summary>
        /// Priority.Last makes both postfixes run after other postfixes on the same methods, so
        /// they filter the final list or inventory.
        /// </summary>
        private static void ApplyBase(Harmony h)
        {
            // Container default items and CharacterDrop.GenerateDropList's result are filtered after all other patches.
            var def = AccessTools.Method(typeof(Container), "AddDefaultItems");
            if (def != null)
                h.SafePatch(def, postfix: new HarmonyMethod(typeof(LootFilter), nameof(ContainerPostfix)) { priority = Priority.Last });

            var drop = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            if (drop != null)
                h.SafePatch(drop, postfix: new HarmonyMethod(typeof(LootFilter), nameof(DropListPostfix)) { priority = Priority.Last });
        }

        /// <summary>
        /// Runs after a chest's default items are added and removes each item that fails the
        /// category test (when Enabled) or the progression test.
        /// </summary>
        public static void ContainerPostfix(Container __instance)
        {
            if (__instance == null) return;
            // Returns early only when both filters are off. If either is on, the predicate below
            // decides per item which tests apply.
            if (!Enabled.Value && BrareViaPlugin.LootProgressionEnabled?.Value != true) return; // whole filter off
            try
            {
                var inv = __instance.GetInventory();
                if (inv == null) return;
                var items = inv.GetAllItems();
                if (items == null || items.Count == 0) return;
                // The blocked items are copied into a list before removal, because removing from
                // the inventory while the Where query is still enumerating it would change the
                // collection mid-loop.
                var blocked = items.Where(item =>
                    item != null && ((Enabled.Value && !Passes(item)) || !LootProgressionFilter.Allowed(item))
                ).ToList();
                foreach (var item in blocked)
                    inv.RemoveItem(item);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("LootFilter (chest): " + e.Message); }
        }

        /// <summary>
        /// Replaces the drop list with a filtered copy. Entries whose prefab has no ItemDrop or no
        /// item data are kept, because there is nothing to classify.
        /// </summary>
        public static void DropListPostfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Enabled is null-checked here, so this patch does nothing harmful if it fires before
            // Init has bound the entry.
            bool categoryFilter = Enabled != null && Enabled.Value;
            bool progressionFilter = BrareViaPlugin.LootProgressionEnabled?.Value == true;
            if ((!categoryFilter && !progressionFilter) || __result == null || __result.Count == 0) return;
            try
            {
                __result = __result.Where(kv =>
                {
                    if (kv.Key == null) return true;
                    var id = kv.Key.GetComponent<ItemDrop>();
                    if (id == null || id.m_itemData == null) return true;
                    // The prefab name from the list key is passed on, because a prefab's item data
                    // may not yet name its drop prefab.
                    string prefabName = Utils.GetPrefabName(kv.Key);
                    return (!categoryFilter || Passes(id.m_itemData, prefabName)) &&
                        LootProgressionFilter.Allowed(id.m_itemData, prefabName);
                }).ToList();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("LootFilter (drops): " + e.Message); }
        }

        /// <summary>
        /// Used by the chest path, where no prefab name is known; Passes then derives the name from
        /// m_dropPrefab.
        /// </summary>
        private static bool Passes(ItemDrop.ItemData item)
        {
            return Passes(item, null);
        }

        /// <summary>
        /// Returns true when both the ItemType switch and the PoV veto allow the item. Otherwise it
        /// rolls Randomness. For example, at 25 a blocked item survives when Random.value * 100
        /// falls below 25, roughly one time in four. At 0 the roll is skipped, so the item is
        /// always blocked.
        /// </summary>
        private static bool Passes(ItemDrop.ItemData item, string prefabName)
        {
            // An item without shared data cannot be classified, so it passes and is left alone.
            if (item?.m_shared == null) return true; // don't touch ambiguous items
            if (string.IsNullOrEmpty(prefabName) && item.m_dropPrefab != null)
                prefabName = Utils.GetPrefabName(item.m_dropPrefab);
            bool categoryAllowed = CategoryAllowed(item.m_shared.m_itemType) && PovAllowed(item, prefabName);
            if (categoryAllowed) return true;
            return Randomness.Value > 0f && UnityEngine.Random.value * 100f < Randomness.Value;
        }

        // The PoV add-on prefixes every one of its items with "PT_".
        private static ConfigEntry<bool> PovKind(string n)
        {
            if (string.IsNullOrEmpty(n) || !n.StartsWith("PT_", StringComparison.Ordinal)) return null;
            if (n.StartsWith("PT_Unique_", StringComparison.Ordinal)) return PovUniqueGear;       // named unique gear
            if (n.StartsWith("PT_Gem", StringComparison.Ordinal)) return PovGems;
            if (n.StartsWith("PT_Sigil", StringComparison.Ordinal)) return PovSigils;
            if (n.StartsWith("PT_Glyph", StringComparison.Ordinal)) return PovGlyphs;
            // These substrings are matched anywhere in the name, not only right after "PT_".
            if (n.IndexOf("RuneOf", StringComparison.Ordinal) >= 0 || n.IndexOf("Runestone", StringComparison.Ordinal) >= 0 ||
                n.StartsWith("PT_ResurrectionRune", StringComparison.Ordinal) || n.StartsWith("PT_SpentRuneFragment", StringComparison.Ordinal))
                return PovRunes;
            if (n.StartsWith("PT_Jewel", StringComparison.Ordinal) || n.StartsWith("PT_CarriedJewel", StringComparison.Ordinal)) return PovJewels;
            if (n.EndsWith("Ring", StringComparison.Ordinal) || n.StartsWith("PT_Ring", StringComparison.Ordinal) || n.StartsWith("PT_Belt", StringComparison.Ordinal)) return PovRingsBelts;
            if (n.EndsWith("Dust", StringComparison.Ordinal) || n.StartsWith("PT_Azurite", StringComparison.Ordinal) ||
                n.StartsWith("PT_CorruptedAzurite", StringComparison.Ordinal) || n.StartsWith("PT_DivineAzurite", StringComparison.Ordinal))
                return PovDust;
            if (n.EndsWith("Chisel", StringComparison.Ordinal) || n.StartsWith("PT_Whetstone", StringComparison.Ordinal)) return PovChisels;
            if (n.StartsWith("PT_Ore", StringComparison.Ordinal) || n.StartsWith("PT_Alloy", StringComparison.Ordinal)) return PovOresAlloys;
            return null;
        }

        // Extra veto for PoV gear: by its sub-kind (gems/sigils/jewels/unique gear/...) and by rarity.
        private static bool PovAllowed(ItemDrop.ItemData item, string prefabName)
        {
            try
            {
                var kind = PovKind(prefabName);
                if (kind != null && !kind.Value) return false;
                var t = item.m_shared.m_itemType;
                // Rarity is checked only for the weapon, shield and armour types listed here.
                // Torches, tools and other types skip the rarity switches.
                bool isGear = t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow
                           || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                           || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Utility;
                if (isGear && PovBridge.Present) switch (Difficulty.ItemRarity(item))
                {
                    case 1: return RarityMagic.Value;
                    case 2: return RarityRare.Value;
                    case 3: return RarityUnique.Value;
                    case 4: return RarityLegendary.Value;
                }
            }
            catch { }
            return true;
        }

        // ---- Path of Valheiman loot -------
        // LootDrops.Grant receives the drop position as its third argument. The prefix remembers it and opens
        // a short grant window; the finalizer closes the window when Grant returns.
        public static void GrantPrefix(object[] __args)
        {
            try
            {
                if (!Enabled.Value && BrareViaPlugin.LootProgressionEnabled?.Value != true) return;
                Vector3 at = __args != null && __args.Length > 2 && __args[2] is Vector3 v ? v : Vector3.zero;
                _grantPos = at;
                _granting = true;
                _grantUntil = Time.time + 1.5f;
            }
            catch { }
        }

        public static void GrantFinalizer() { _granting = false; }

        /// <summary>
        /// Schedules CheckDrop for items that wake while Grant is running. After Grant returns, it
        /// also schedules items that wake before _grantUntil within 25 units of _grantPos. For
        /// example, an item 20 units away gives a squared distance of 400, within 625, and is
        /// checked; one 30 units away gives 900 and is ignored.
        /// </summary>
        public static void ItemAwakePostfix(ItemDrop __instance)
        {
            try
            {
                if (__instance == null || (!Enabled.Value && BrareViaPlugin.LootProgressionEnabled?.Value != true)) return;
                // Only drops created inside the grant window are checked.
                if (!_granting && Time.time > _grantUntil) return; // ordinary pick-ups/crafting/fishing
                // After Grant returned, only drops near the grant position still count.
                if (!_granting && (__instance.transform.position - _grantPos).sqrMagnitude > 25f * 25f) return;
                // The check is deferred through the plugin's coroutine, because at Awake the item
                // data and prefab name may not yet be set.
                BrareViaPlugin.Instance.StartCoroutine(CheckDrop(__instance));
            }
            catch { }
        }

        /// <summary>
        /// One frame after Awake, destroys the drop if it fails the active tests. Angelic items and
        /// items whose network view is invalid or owned by another peer are left alone, so only the
        /// owner destroys the object.
        /// </summary>
        private static IEnumerator CheckDrop(ItemDrop drop)
        {
            // Deferred so the object is fully identifiable.
            yield return null;
            if (drop == null || drop.m_itemData == null) yield break;
            if (AngelicItems.IsAngelic(drop.m_itemData)) yield break;
            try
            {
                var nv = drop.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNetScene.instance == null) yield break;
                string name = Utils.GetPrefabName(drop.gameObject);
                // With PoV present the category test is skipped here, so grant drops are judged
                // only by the progression test.
                bool categoryAllowed = PovBridge.Present || !Enabled.Value || Passes(drop.m_itemData, name);
                // LootGate.PovGrantFilterReady is passed as a third argument; this overload is
                // used only for drops from the grant path.
                bool progressionAllowed = LootProgressionFilter.Allowed(
                    drop.m_itemData, name, LootGate.PovGrantFilterReady);
                if (categoryAllowed && progressionAllowed) yield break;
                BrareViaPlugin.Log.LogInfo("LootFilter: removed a dropped " + name
                    + " (prefab hash " + StringExtensionMethods.GetStableHashCode(name)
                    + ") that failed the active category or progression loot filter.");
                // ZNetScene.Destroy removes the object through the network scene rather than only
                // locally, which is why the ownership check above is needed.
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("LootFilter (Path of Valheiman drop): " + e.Message); }
        }

        /// <summary>
        /// Maps an ItemType to its switch. Torches count as weapons, both ammo types share Ammo,
        /// and any type not listed falls through to Misc.
        /// </summary>
        private static bool CategoryAllowed(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                    return Weapons.Value;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Shields.Value;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return Armor.Value;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Tools.Value;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Food.Value;
                case ItemDrop.ItemData.ItemType.Material:
                    return Materials.Value;
                case ItemDrop.ItemData.ItemType.Trophie:
                    return Trophies.Value;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Ammo.Value;
                default:
                    return Misc.Value;
            }
        }
    }
}
