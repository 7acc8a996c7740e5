/*
 * Gates quality upgrades of Angelic gear and shields Angelic items from loss, then rolls and
 * applies the carry, stamina and Eitr affixes of Angelic utility items. When crafting starts,
 * CraftPrefix reads the item being upgraded and asks CanUpgrade. CanUpgrade compares the item's
 * tier with the Plains and Ashlands positions in LootGate's progression, the unlock world key and
 * the station the player is using. An allowed Angelic upgrade arms a four-second guard, during
 * which RemoveItemPrefix refuses to remove that exact item. Affixes live in the item's custom data
 * as invariant-culture strings, and a postfix on GetMaxCarryWeight adds the carry bonus from them.
 * Roll and Tooltip read their config entries directly, so Init must run before them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    // =======================================================================
    // v1.8.3 Mountain Forge upgrade rules.
    // =======================================================================
    internal static class AngelicUpgradeGate
    {
        /// <summary>
        /// When false, CanUpgrade allows every upgrade and RequiredStationPostfix leaves recipes
        /// alone.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read by RemoveItemPrefix, ItemDropPrefix and TrashPrefix; when false, all three let the
        /// original game method run.
        /// </summary>
        internal static ConfigEntry<bool> Protect;
        /// <summary>
        /// Percent from 0 to 100, used by ModifierFails for adding to a modifier.
        /// </summary>
        internal static ConfigEntry<float> ModifierFailPercent;
        /// <summary>
        /// Percent from 0 to 100, used by ModifierFails for rerolls.
        /// </summary>
        internal static ConfigEntry<float> RerollFailPercent;
        /// <summary>
        /// Global key that is trimmed before lookup; a blank value means KeySet always passes.
        /// </summary>
        internal static ConfigEntry<string> UnlockKey;

        /// <summary>
        /// Every rule below checks these entries for null and falls back to the unmodded behaviour,
        /// so patches that run before Init change nothing.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic Upgrade", "Enabled", true,
                EternalLocalization.ConfigText("Forge and Black Forge upgrade Angelic gear quality for the item types they normally upgrade; Ashlands and Deep North gear also needs UnlockKey and is upgraded at the Mountain Forge."));
            UnlockKey = cfg.Bind("Angelic Upgrade", "UnlockKey", "defeated_queen",
                EternalLocalization.ConfigText("World key (boss) that must be set before Angelic gear can be upgraded. Default: the Mistlands boss, the Queen. Empty = no boss needed."));
            // The acceptable-value range keeps both fail chances between 0 and 100, so
            // ModifierFails can compare against them directly.
            ModifierFailPercent = cfg.Bind("Angelic Upgrade", "ModifierFailChancePercent", 25f,
                new ConfigDescription(EternalLocalization.ConfigText("Mountain Forge: chance that adding to a modifier (+1 or unlocking slot 2) does not succeed. The Bloodgold Blessings are spent, the item is never destroyed or changed."), new AcceptableValueRange<float>(0f, 100f)));
            RerollFailPercent = cfg.Bind("Angelic Upgrade", "RerollFailChancePercent", 20f,
                new ConfigDescription(EternalLocalization.ConfigText("Mountain Forge: chance that swapping out (rerolling) a modifier does not succeed. The Bloodgold Blessings are spent, the item is never destroyed or changed."), new AcceptableValueRange<float>(0f, 100f)));
            Protect = cfg.Bind("Angelic Upgrade", "ProtectFromDestruction", true,
                EternalLocalization.ConfigText("Angelic items cannot be destroyed: they never despawn on the ground and cannot be put in the trash slot."));
        }

        /// <summary>
        /// Finds a method by name and attaches the named prefix from this class. With warn false, a
        /// missing target is skipped silently, which suits the trash methods that are only tried as
        /// candidates.
        /// </summary>
        private static void Patch(Harmony h, Type type, string method, string prefix, bool warn)
        {
            MethodInfo m = AccessTools.Method(type, method);
            if (m == null)
            {
                if (warn) BrareViaPlugin.Log.LogWarning("AngelicUpgradeGate: " + type.Name + "." + method + " not found; that rule is off.");
                return;
            }
            // The prefix is looked up by name, so renaming CraftPrefix, ItemDropPrefix or
            // TrashPrefix means changing the strings passed in Apply.
            h.SafePatch(m, new HarmonyMethod(typeof(AngelicUpgradeGate), prefix));
        }

        internal static void Apply(Harmony h)
        {
            // Forge + Black Forge: check Angelic upgrades before crafting.
            Patch(h, typeof(InventoryGui), "OnCraftPressed", "CraftPrefix", true);
            // The same check also runs on DoCrafting, so a craft that reaches crafting by another
            // path is still gated, and the guard is armed again just before the item changes.
            Patch(h, typeof(InventoryGui), "DoCrafting", "CraftPrefix", true);
            // An Ashlands item in an Ashlands-capable forge's list belongs to
            // the Mountain Forge.
            var req = AccessTools.Method(typeof(Recipe), "GetRequiredStation", new Type[] { typeof(int) });
            if (req != null) h.SafePatch(req, postfix: new HarmonyMethod(typeof(AngelicUpgradeGate), "RequiredStationPostfix"));
            else BrareViaPlugin.Log.LogWarning("AngelicUpgradeGate: Recipe.GetRequiredStation not found; the Mountain Forge cannot take over Ashlands upgrades.");
            // A prefix that returns false here skips the despawn timer for Angelic items lying on
            // the ground.
            Patch(h, typeof(ItemDrop), "TimedDestruction", "ItemDropPrefix", false);
            // Each name is tried quietly, and every one that exists on InventoryGui gets the same
            // trash guard.
            foreach (string m in new[] { "OnTrashPressed", "OnDestroyItem", "OnTrash", "TrashItem" })
                Patch(h, typeof(InventoryGui), m, "TrashPrefix", false);
            // Every Inventory.RemoveItem overload that takes an ItemData first
            // and returns bool.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                // Static methods and other names are skipped. The checks that follow keep only
                // overloads that match RemoveItemPrefix's shape: an ItemData first and a bool
                // result it can overwrite.
                if (m.Name != "RemoveItem" || m.IsStatic) continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 0 || p[0].ParameterType != typeof(ItemDrop.ItemData) || m.ReturnType != typeof(bool)) continue;
                h.SafePatch(m, new HarmonyMethod(typeof(AngelicUpgradeGate), "RemoveItemPrefix"));
            }
            BrareViaPlugin.Log.LogInfo("AngelicUpgradeGate: Angelic upgrade rules and destruction protection registered.");
        }

        /// <summary>
        /// Picks the reroll or the modifier chance and rolls against it. Random.value lies in 0 to
        /// 1, so with 25 a roll of 0.2 gives 20 &lt; 25, which is a failure, and 0.3 gives 30,
        /// which is a success. A chance of 0 never fails, and a missing entry never fails.
        /// </summary>
        internal static bool ModifierFails(bool reroll)
        {
            ConfigEntry<float> c = reroll ? RerollFailPercent : ModifierFailPercent;
            return c != null && UnityEngine.Random.value * 100f < c.Value;
        }

        private static int AshlandsIndex()
        {
            // The out count from Progression isn't needed here; only the list order matters.
            int own; List<Heightmap.Biome> prog = LootGate.Progression(out own);
            int i = prog.FindIndex(b => b.ToString().Equals("Ashlands", StringComparison.OrdinalIgnoreCase));
            // Falls back to index 6 when Ashlands is not in the list; items whose tier is at or
            // above this index count as Ashlands-tier.
            return i < 0 ? 6 : i;
        }

        private static int TierOf(ItemDrop.ItemData item)
        {
            // Returns -1 when there is no item or drop prefab. That is below both the Plains and
            // Ashlands thresholds, so such items are never gated.
            return item != null && item.m_dropPrefab != null ? KeyGate.Tier(item.m_dropPrefab.name) : -1;
        }

        internal static bool KeySet()
        {
            // A missing entry or a blank key means no boss is needed.
            string key = UnlockKey?.Value;
            if (string.IsNullOrWhiteSpace(key)) return true;
            ZoneSystem zs = ZoneSystem.instance;
            // Without a ZoneSystem, for example before a world is loaded, the key counts as unset.
            // The lookup itself goes through BiomeLock.Personal.
            return zs != null && BiomeLock.Personal(() => zs.GetGlobalKey(key.Trim()));
        }

        /// <summary>
        /// Matches the station by lowercase substrings of "objectname|displayname". For example,
        /// "piece_upgradestation(Clone)|$piece_x" contains "upgradestation" and counts.
        /// </summary>
        internal static bool IsMountainForge(CraftingStation station)
        {
            if (station == null) return false;
            // One-entry cache: asking again about the same station reuses the last answer without
            // building the string again. This matters because CanUpgrade and
            // RequiredStationPostfix can ask often.
            if (station == _forgeStation) return _forgeResult;
            string id = (station.gameObject.name + "|" + station.m_name).ToLowerInvariant();
            bool r = id.Contains("mountainforge") || id.Contains("forge_mountain") || id.Contains("mountain_forge")
                || id.Contains("potential") || id.Contains("forge_of_potential")
                || id.Contains("upgradestation") || id.Contains("upgrade_station");
            _forgeStation = station; _forgeResult = r;
            return r;
        }
        /// <summary>
        /// The last station tested and its result. Both are replaced on every cache miss.
        /// </summary>
        private static CraftingStation _forgeStation; private static bool _forgeResult;

        private static bool AtMountainForge()
        {
            // With no local player, null is passed and the answer is false.
            return IsMountainForge(Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null);
        }

        // Plains-tier and higher Angelic gear is upgraded only at a Black Forge; Ashlands-tier and
        // higher needs UnlockKey and is upgraded only at the Mountain Forge.
        internal static bool CanUpgrade(ItemDrop.ItemData item, out string why)
        {
            why = null;
            // Disabled rules, or a non-Angelic item, allow the upgrade with no reason text.
            if (Enabled == null || !Enabled.Value || !AngelicItems.IsAngelic(item)) return true;
            // The Ashlands check comes first. Ashlands-tier items are also above Plains tier, and
            // without this order they would be sent to the Black Forge branch instead of the
            // Mountain Forge.
            if (TierOf(item) >= AshlandsIndex())
            {
                // The key is checked before the station, so a player without the boss sees the
                // "not yet" message even while standing at a Mountain Forge.
                if (!KeySet())
                { why = "Ashlands-tier and higher Angelic gear cannot be upgraded yet."; return false; }
                if (!AtMountainForge())
                { why = "Ashlands-tier and higher Angelic gear must be upgraded at the Mountain Forge."; return false; }
            }
            else if (TierOf(item) >= PlainsIndex())
            {
                // Plains-tier items need the current station to be a Black Forge; having no
                // station at all also refuses.
                CraftingStation cur = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
                if (cur == null || !IsBlackForge(cur))
                { why = "Plains-tier and higher Angelic gear must be upgraded at a Black Forge."; return false; }
            }
            return true;
        }

        private static int PlainsIndex()
        {
            int own; List<Heightmap.Biome> prog = LootGate.Progression(out own);
            int i = prog.FindIndex(b => b.ToString().Equals("Plains", StringComparison.OrdinalIgnoreCase));
            // Falls back to index 4 when Plains is not in the list.
            return i < 0 ? 4 : i;
        }

        private static bool IsBlackForge(CraftingStation station)
        {
            // Uses the same name-substring matching as IsMountainForge, but without a cache.
            if (station == null) return false;
            string id = (station.gameObject.name + "|" + station.m_name).ToLowerInvariant();
            return id.Contains("blackforge") || id.Contains("black_forge") || id.Contains("forge_black") || id.Contains("piece_blackforge");
        }

        // ---- 2. Angelic items cannot be destroyed -----------------------
        private static readonly FieldInfo UpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        /// <summary>
        /// The Angelic item whose upgrade is in progress. It is compared by reference, so only that
        /// exact instance is protected.
        /// </summary>
        private static ItemDrop.ItemData _guardItem;
        /// <summary>
        /// Unscaled deadline, so pausing or a changed timescale does not stretch or shrink the
        /// window.
        /// </summary>
        private static float _guardUntil;

        /// <summary>
        /// Blocks removal only of the guarded item and only before the deadline. An expired guard
        /// is cleared here on the next call, not by a timer. Setting __result to false tells the
        /// caller nothing was removed, and returning false skips the real removal. Any exception
        /// lets the original method run.
        /// </summary>
        public static bool RemoveItemPrefix(ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (Protect == null || !Protect.Value || item == null || item != _guardItem) return true;
                if (Time.unscaledTime > _guardUntil) { _guardItem = null; return true; }
                __result = false;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Your Angelic item cannot be destroyed.");
                BrareViaPlugin.Log.LogInfo("AngelicUpgradeGate: blocked removal of Angelic item '" + item.m_shared?.m_name + "' during a refine.");
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Reads the upgrade item from InventoryGui by reflection; null means this craft is not an
        /// upgrade, so it proceeds untouched. A refused upgrade shows the reason and skips
        /// crafting. An exception is logged and crafting proceeds.
        /// </summary>
        public static bool CraftPrefix(InventoryGui __instance)
        {
            try
            {
                ItemDrop.ItemData item = UpgradeItem?.GetValue(__instance) as ItemDrop.ItemData;
                if (item == null) return true;
                string why;
                if (CanUpgrade(item, out why))
                {
                    // The Angelic safeguard covers any refine that reaches crafting.
                    if (AngelicItems.IsAngelic(item)) { _guardItem = item; _guardUntil = Time.unscaledTime + 4f; }
                    return true;
                }
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
                return false;
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("AngelicUpgradeGate craft check skipped: " + ex.Message); return true; }
        }

        /// <summary>
        /// When the player stands at a Mountain Forge and the recipe's item is Ashlands-tier or
        /// higher, the recipe's required station is replaced with the forge the player is using, so
        /// it counts as craftable there. Recipes that need no station keep returning null.
        /// </summary>
        public static void RequiredStationPostfix(Recipe __instance, ref CraftingStation __result)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || __result == null || __instance?.m_item == null) return;
                if (!AtMountainForge()) return;
                // The tier here comes from the recipe's item prefab name, not from an item
                // instance as in TierOf.
                if (KeyGate.Tier(__instance.m_item.name) < AshlandsIndex()) return;
                // AtMountainForge has already confirmed the local player and the station, so this
                // lookup returns the same forge.
                CraftingStation forge = Player.m_localPlayer.GetCurrentCraftingStation();
                if (forge != null) __result = forge;
            }
            catch { }
        }

        public static bool ItemDropPrefix(ItemDrop __instance)
        {
            // Returning false for an Angelic item skips TimedDestruction, so it never despawns.
            // With protection off or absent, the despawn goes ahead.
            try { return Protect == null || !Protect.Value || !AngelicItems.IsAngelic(__instance?.m_itemData); }
            catch { return true; }
        }

        public static bool TrashPrefix(InventoryGui __instance)
        {
            try
            {
                if (Protect == null || !Protect.Value) return true;
                // Only the item being dragged is checked; its field is looked up on each call.
                ItemDrop.ItemData item = AccessTools.Field(typeof(InventoryGui), "m_dragItem")?.GetValue(__instance) as ItemDrop.ItemData;
                if (item == null || !AngelicItems.IsAngelic(item)) return true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Angelic gear cannot be destroyed.");
                return false;
            }
            catch { return true; }
        }
    }

    // v1.8.1: Angelic utility items get a carry-weight affix, with a
    // secondary stamina or Eitr reserve line.
    internal static class AngelicUtilityAffixes
    {
        private const string AffixIdKey = "eternal_angelic_utility_affix_id";
        /// <summary>
        /// Values are stored as strings with one decimal in invariant culture, for example "37.5",
        /// and are parsed back the same way.
        /// </summary>
        private const string AffixValueKey = "eternal_angelic_utility_affix_value";
        /// <summary>
        /// The second affix id: "stamina_reserve", "eitr_reserve" or "burdenless".
        /// </summary>
        private const string SecondAffixIdKey = "eternal_angelic_utility_affix_id_2";
        private const string SecondAffixValueKey = "eternal_angelic_utility_affix_value_2";
        /// <summary>
        /// Unlike AngelicUpgradeGate, most members here read Enabled.Value without a null check.
        /// </summary>
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> MinimumStamina;
        private static ConfigEntry<float> MaximumStamina;
        private static ConfigEntry<float> MinimumEitr;
        private static ConfigEntry<float> MaximumEitr;
        private static ConfigEntry<float> MinimumWeight;
        private static ConfigEntry<float> MaximumWeight;

        internal static bool IsEnabled { get { return Enabled != null && Enabled.Value; } }

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic", "UtilityAffixesEnabled", true, EternalLocalization.ConfigText("DEFAULT ON. Angelic utility equipment receives a native Eternal carry-capacity affix when first marked. Works without Path of Valheiman."));
            MinimumWeight = cfg.Bind("Angelic", "UtilityAffixMinimumCarryWeight", 25f, new ConfigDescription(EternalLocalization.T("cfg.angelic.utility_carry_min", "Minimum Angelic utility carry-weight bonus."), new AcceptableValueRange<float>(0f, 250f)));
            MaximumWeight = cfg.Bind("Angelic", "UtilityAffixMaximumCarryWeight", 50f, new ConfigDescription(EternalLocalization.T("cfg.angelic.utility_carry_max", "Maximum Angelic utility carry-weight bonus."), new AcceptableValueRange<float>(0f, 500f)));
            MinimumStamina = cfg.Bind("Angelic", "UtilitySecondaryMinimumStamina", 5f, new ConfigDescription(EternalLocalization.T("cfg.angelic.utility_stamina_min", "Minimum flat maximum-stamina bonus for the secondary Stamina Reserve affix."), new AcceptableValueRange<float>(0f, 250f)));
            MaximumStamina = cfg.Bind("Angelic", "UtilitySecondaryMaximumStamina", 15f, new ConfigDescription(EternalLocalization.T("cfg.angelic.utility_stamina_max", "Maximum flat maximum-stamina bonus for the secondary Stamina Reserve affix."), new AcceptableValueRange<float>(0f, 500f)));
            MinimumEitr = cfg.Bind("Angelic", "UtilitySecondaryMinimumEitr", 5f, new ConfigDescription(EternalLocalization.T("cfg.angelic.utility_eitr_min", "Minimum flat maximum-Eitr bonus for the secondary Eitr Reserve affix."), new AcceptableValueRange<float>(0f, 250f)));
            MaximumEitr = cfg.Bind("Angelic", "UtilitySecondaryMaximumEitr", 15f, new ConfigDescription(EternalLocalization.T("cfg.angelic.utility_eitr_max", "Maximum flat maximum-Eitr bonus for the secondary Eitr Reserve affix."), new AcceptableValueRange<float>(0f, 500f)));
        }

        internal static void Apply(Harmony harmony)
        {
            // Only carry weight is patched here. Stamina and Eitr bonuses are exposed as the
            // methods StaminaBonus and EitrBonus.
            MethodInfo method = AccessTools.Method(typeof(Player), nameof(Player.GetMaxCarryWeight), Type.EmptyTypes);
            if (method == null)
            {
                BrareViaPlugin.Log.LogWarning("AngelicUtilityAffixes: Player.GetMaxCarryWeight was not found; utility carry bonus unavailable.");
            }
            else
            {
                // Priority.Last makes this postfix add its bonus after other postfixes on the same
                // method.
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(AngelicUtilityAffixes), nameof(CarryWeightPostfix)) { priority = Priority.Last });
            }
            BrareViaPlugin.Log.LogInfo("AngelicUtilityAffixes: native utility stat hooks processed independently (carry weight, stamina, Eitr).");
        }

        /// <summary>
        /// Writes the first Burdenless affix once. An item that already has an affix id keeps its
        /// original roll. Non-utility items are ignored, and Angelic status is not checked here.
        /// </summary>
        internal static void Roll(ItemDrop.ItemData item)
        {
            if (!Enabled.Value || !IsUtility(item)) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (item.m_customData.ContainsKey(AffixIdKey)) return;
            // The bounds are clamped so that low ≥ 0 and high ≥ low. With a minimum of 60 and a
            // maximum of 40, the range becomes 60 to 60, so the roll is always 60.
            float low = Math.Max(0f, MinimumWeight.Value);
            float high = Math.Max(low, MaximumWeight.Value);
            float value = UnityEngine.Random.Range(low, high);
            // v1.9.0: apply the item's visible quality tier to the real bonus.
            value *= AngelicRarity.Multiplier(item);
            item.m_customData[AffixIdKey] = "burdenless";
            item.m_customData[AffixValueKey] = value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // v1.8.16: dedicated utility-track reroll. Utility's first affix is
        // always Burdenless (+carry); only the magnitude rerolls.
        internal static float RerollValue(ItemDrop.ItemData item)
        {
            float low = Math.Max(0f, MinimumWeight.Value);
            float high = Math.Max(low, MaximumWeight.Value);
            return UnityEngine.Random.Range(low, high) * AngelicRarity.Multiplier(item);
        }

        // v1.9.0: the rarity multiplier is applied to the rolled value.
        internal static string RollSecondary(ItemDrop.ItemData item, out float value, Player player = null)
        {
            // Stamina is chosen when skill synergy prefers it over Eitr for the given player, who
            // defaults to the local player; every other case gets Eitr. The id is returned and the
            // value comes through out, and neither is written to the item here.
            if (AngelicSkillSynergy.PreferFirstFamily(player ?? Player.m_localPlayer, item, AngelicAffixFamily.Stamina, AngelicAffixFamily.Eitr))
            {
                float low = Math.Max(0f, MinimumStamina.Value);
                float high = Math.Max(low, MaximumStamina.Value);
                value = UnityEngine.Random.Range(low, high) * AngelicRarity.Multiplier(item);
                return "stamina_reserve";
            }
            float lowEitr = Math.Max(0f, MinimumEitr.Value);
            float highEitr = Math.Max(lowEitr, MaximumEitr.Value);
            value = UnityEngine.Random.Range(lowEitr, highEitr) * AngelicRarity.Multiplier(item);
            return "eitr_reserve";
        }

        internal static string Tooltip(ItemDrop.ItemData item)
        {
            float value;
            if (!TryGet(item, out value)) return null;
            if (!Enabled.Value) return "<color=#d9c5ff>" + EternalLocalization.T("affix.inactive_utility", "Utility affix rolls are stored but inactive (utility affixes disabled in configuration)") + "</color>";
            // Synergy multipliers change only the shown text through Show; the stored values stay
            // unscaled by them.
            float carry = AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Carry);
            string text = "<color=#d9c5ff>" + EternalLocalization.T("affix.burdenless", "Burdenless") + ": +" + AngelicSkillSynergy.Show(value, carry) + " " + EternalLocalization.T("affix.carry_weight", "carry weight") + "</color>";
            string id;
            float value2;
            // A second line appears only when its id is known and its value parses as greater than
            // 0. Anything else adds nothing.
            if (item.m_customData != null && item.m_customData.TryGetValue(SecondAffixIdKey, out id) && id == "stamina_reserve"
                && item.m_customData.TryGetValue(SecondAffixValueKey, out string raw2) && float.TryParse(raw2, NumberStyles.Float, CultureInfo.InvariantCulture, out value2) && value2 > 0f)
                text += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.stamina_reserve", "Stamina Reserve") + ": +" + AngelicSkillSynergy.Show(value2, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Stamina)) + " " + EternalLocalization.T("affix.maximum_stamina", "maximum stamina") + "</color>";
            else if (item.m_customData != null && item.m_customData.TryGetValue(SecondAffixIdKey, out id) && id == "eitr_reserve"
                && item.m_customData.TryGetValue(SecondAffixValueKey, out raw2) && float.TryParse(raw2, NumberStyles.Float, CultureInfo.InvariantCulture, out value2) && value2 > 0f)
                text += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.eitr_reserve", "Eitr Reserve") + ": +" + AngelicSkillSynergy.Show(value2, AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Eitr)) + " " + EternalLocalization.T("affix.maximum_eitr", "maximum Eitr") + "</color>";
            else if (item.m_customData != null && item.m_customData.TryGetValue(SecondAffixIdKey, out id) && id == "burdenless"
                && item.m_customData.TryGetValue(SecondAffixValueKey, out raw2) && float.TryParse(raw2, NumberStyles.Float, CultureInfo.InvariantCulture, out value2) && value2 > 0f)
                text += "\n<color=#d9c5ff>" + EternalLocalization.T("affix.burdenless_ii", "Burdenless II") + ": +" + AngelicSkillSynergy.Show(value2, carry) + " " + EternalLocalization.T("affix.carry_weight", "carry weight") + "</color>";
            // The text is colour-tagged rich text, one affix per line.
            return text;
        }

        private static bool IsUtility(ItemDrop.ItemData item)
        {
            // Compares the item type's enum name, so only the Utility type passes.
            return item?.m_shared != null && item.m_shared.m_itemType.ToString() == "Utility";
        }

        // v1.8.15: the first carry line requires Angelic plus the Utility
        // type; later Burdenless lines add to it.
        private static bool TryGet(ItemDrop.ItemData item, out float amount)
        {
            // Sums every Burdenless line on an Angelic utility item. For example, "40.0" first,
            // second id "burdenless" with "10.0", and "_3" Burdenless "5.0" gives 55. The result
            // is true only when the sum is positive.
            amount = 0f;
            if (!AngelicItems.IsAngelic(item) || !IsUtility(item) || item.m_customData == null) return false;
            if (!item.m_customData.TryGetValue(AffixIdKey, out string id) || id != "burdenless"
                || !item.m_customData.TryGetValue(AffixValueKey, out string raw)) return false;
            // A value that won't parse leaves the first amount at 0, but later lines can still add
            // to it.
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
            // A second value counts as carry when the second id is "burdenless" or missing.
            // Negative second values and extra lines are clamped to 0.
            if ((!item.m_customData.TryGetValue(SecondAffixIdKey, out string id2) || id2 == "burdenless")
                && item.m_customData.TryGetValue(SecondAffixValueKey, out string raw2)
                && float.TryParse(raw2, NumberStyles.Float, CultureInfo.InvariantCulture, out float second))
                amount += Math.Max(0f, second);
            for (int affix = 3; affix <= 4; affix++)
            {
                string suffix = "_" + affix;
                if (item.m_customData.TryGetValue(AffixIdKey + suffix, out id) && id == "burdenless"
                    && item.m_customData.TryGetValue(AffixValueKey + suffix, out raw)
                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float lineValue))
                    amount += Math.Max(0f, lineValue);
            }
            return amount > 0f;
        }

        private static bool TryGetSecond(ItemDrop.ItemData item, out float value)
        {
            value = 0f;
            // Reads the second value whatever its id, and succeeds only for a parsed value above
            // 0.
            return item?.m_customData != null && item.m_customData.TryGetValue(SecondAffixValueKey, out string raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f;
        }

        internal static float StaminaBonus(Player __instance)
        {
            float bonus = 0f;
            try
            {
                // Only the local player gets the bonus, and only while utility affixes are
                // enabled.
                if (__instance == null || __instance != Player.m_localPlayer || !Enabled.Value) return 0f;
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return 0f;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || !item.m_equipped) continue;
                    // The first equipped Angelic utility item with a stamina_reserve second affix
                    // supplies the bonus. A negative value becomes 0, and the synergy multiplier
                    // scales it.
                    if (item != null && item.m_customData != null && AngelicItems.IsAngelic(item) && IsUtility(item) && item.m_customData.TryGetValue(SecondAffixIdKey, out string id) && id == "stamina_reserve"
                        && item.m_customData.TryGetValue(SecondAffixValueKey, out string raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        bonus += Math.Max(0f, value) * AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Stamina);
                        // The break means at most one item counts, even if several equipped items
                        // qualify.
                        break;
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicUtilityAffixes stamina hook: " + e.Message); }
            return bonus;
        }

        internal static float EitrBonus(Player __instance)
        {
            float bonus = 0f;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !Enabled.Value) return 0f;
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return 0f;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || !item.m_equipped) continue;
                    // Works like StaminaBonus, but matches "eitr_reserve" and uses the Eitr
                    // synergy multiplier.
                    if (item != null && item.m_customData != null && AngelicItems.IsAngelic(item) && IsUtility(item) && item.m_customData.TryGetValue(SecondAffixIdKey, out string id) && id == "eitr_reserve"
                        && item.m_customData.TryGetValue(SecondAffixValueKey, out string raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        bonus += Math.Max(0f, value) * AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Eitr);
                        break;
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicUtilityAffixes Eitr hook: " + e.Message); }
            return bonus;
        }

        private static void CarryWeightPostfix(Player __instance, ref float __result)
        {
            try
            {
                // Leaves the carry weight unchanged for remote players, when disabled, or with no
                // inventory.
                if (__instance == null || __instance != Player.m_localPlayer || !Enabled.Value) return;
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || !item.m_equipped || !TryGet(item, out float amount)) continue;
                    // Adds the item's total Burdenless carry times its carry synergy. For example,
                    // 55 × 1.2 adds 66.
                    __result += amount * AngelicSkillSynergy.Multiplier(item, AngelicAffixFamily.Carry);
                    // Only the first equipped item with a positive total counts.
                    break;
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("AngelicUtilityAffixes carry hook: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Plain data holder for a position, an outward yaw, a radius and an arch flag.
    /// </summary>
    internal sealed class CaveDoorSpec { public Vector3 Pos; public float OutYaw; public float Radius; public bool Arch; }
}
