/*
 * Clones one helmet found in the game's item database into a single prefab, and Harmony postfixes
 * register it and a forge recipe into every ObjectDB and into ZNetScene. The clone is made on the
 * first Register that succeeds. Every later database gets the same object, and it is added only
 * where it is missing. ApplyStats writes the config values onto shared item data. When the config
 * reports changed item settings, the Glow component on the local player applies them again to the
 * prefab, the recipe and any helmets the player carries. Glow then turns a point light on or off
 * from BreathSystem's worn and submerged flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Eternal
{
    /// <summary>
    /// The Eternal helmet (HelmetEternal): a copy of the game's iron-age helmet with the stats of
    /// [5 - Helmet], crafted at the forge from [6 - Helmet recipe]. Worn, it lets its wearer
    /// breathe underwater (BreathSystem asks IsWorn) and its runes glow aqua, brighter underwater
    /// ([7 - Effects] RuneGlow). Helmet or recipe settings changed (or synced from the server)
    /// are applied to the item and the recipe at once.
    /// </summary>
    internal static class EternalHelmet
    {
        /// <summary>
        /// IsHelmet compares each item's drop prefab name with this name, and the lookup tables key
        /// the prefab by this name's stable hash, so changing it changes which items count as this
        /// helmet.
        /// </summary>
        internal const string PrefabName = "HelmetEternal";
        /// <summary>
        /// Register and Glow look the recipe up by this name, and the lookup in Register keeps one
        /// database from getting the recipe twice.
        /// </summary>
        private const string RecipeName = "Recipe_HelmetEternal";
        private static readonly Color RuneColour = new Color(0.35f, 1f, 0.95f, 1f);
        /// <summary>
        /// Inactive parent of the clone: a child of an inactive object stays inactive, so the
        /// template does not act in the scene, and DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Stays null until Build succeeds, then is shared by every ObjectDB, ZNetScene and Glow;
        /// the ZNetScene patch and Glow check it for null.
        /// </summary>
        private static GameObject _prefab;

        internal static void ApplyStats(ItemDrop.ItemData.SharedData s)
        {
            // A null Armor entry means the config is not bound yet; nothing is written then, and
            // the copied helmet keeps its source's stats.
            if (s == null || ConfigManager.Armor == null) return;
            s.m_armor = ConfigManager.Armor.Value;
            s.m_armorPerLevel = ConfigManager.ArmorPerLevel.Value;
            s.m_maxQuality = ConfigManager.MaxQuality.Value;
            s.m_weight = ConfigManager.Weight.Value;
            s.m_maxDurability = ConfigManager.Durability.Value;
            s.m_durabilityPerLevel = ConfigManager.DurabilityPerLevel.Value;
            // Stored as a negative modifier: a penalty setting of 0.05 becomes -0.05.
            s.m_movementModifier = -ConfigManager.MovementSpeedPenalty.Value;
            // The game's modifier adds to the cost: 0.8 of the cost is -0.2.
            s.m_swimStaminaModifier = ConfigManager.SwimEffortMultiplier.Value - 1f;
        }

        internal static bool IsWorn(Player player)
        {
            if (player == null || player.GetInventory() == null) return false;
            // Any equipped item whose drop prefab carries this helmet's name counts as worn.
            return player.GetInventory().GetEquippedItems().Any(IsHelmet);
        }

        /// <summary>Brings every Eternal helmet the player carries up to the settings, and the glow to what is worn.</summary>
        internal static void SyncInventory(Player player)
        {
            if (player == null || player.GetInventory() == null) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (IsHelmet(item)) ApplyStats(item.m_shared);
            // Only the local player gets Glow, and only once; that component's Update repeats this
            // sync whenever the item settings change.
            if (player == Player.m_localPlayer && player.GetComponent<Glow>() == null) player.gameObject.AddComponent<Glow>();
        }

        private static bool IsHelmet(ItemDrop.ItemData item)
        {
            // Items match by drop prefab name, not by reference, so any drop prefab with this name
            // counts.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;
        }

        /// <summary>
        /// Both Awake and CopyOtherDB end in Register, and its checks turn the call into a no-op
        /// for a database that already holds the helmet and recipe.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyPatch
        {
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Returns early if no ObjectDB has built the prefab yet.
                if (_prefab == null || __instance == null) return;
                // The prefab goes into both the list and the private name-hash table; the table is
                // reached by reflection and is skipped when that field is not found.
                if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab);
                if (AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(__instance) is Dictionary<int, GameObject> byHash)
                    byHash[PrefabName.GetStableHashCode()] = _prefab;
            }
        }

        /// <summary>The helmet and its recipe into this database, once each.</summary>
        private static void Register(ObjectDB db)
        {
            try
            {
                // Nothing is built before the config is bound, because Build copies the config
                // stats into the clone.
                if (db == null || db.m_items == null || ConfigManager.Armor == null) return;
                // Built once; each later database reuses the same clone.
                if (_prefab == null) _prefab = Build(db);
                // When no helmet was found to copy, this database is left without the item, and
                // the next call tries Build again.
                if (_prefab == null) return;
                if (!db.m_items.Contains(_prefab)) db.m_items.Add(_prefab);
                if (AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) is Dictionary<int, GameObject> byHash)
                    byHash[PrefabName.GetStableHashCode()] = _prefab;
                // The recipe is added only when this database has none with RecipeName, so
                // repeated Awake and CopyOtherDB calls leave exactly one.
                if (db.m_recipes != null && !db.m_recipes.Any(r => r != null && r.name == RecipeName))
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = RecipeName;
                    recipe.m_item = _prefab.GetComponent<ItemDrop>();
                    recipe.m_amount = 1;
                    recipe.m_enabled = true;
                    // The crafting station and materials come from the config; Glow calls
                    // FillRecipe again on the existing recipe after a change.
                    FillRecipe(db, recipe);
                    db.m_recipes.Add(recipe);
                }
            }
            catch (Exception e) { Log.Error("Helmet", "registration failed: " + e.Message); }
        }

        /// <summary>A copy of an iron helmet of the game (else any helmet), renamed and given the settings' stats.</summary>
        private static GameObject Build(ObjectDB db)
        {
            // The candidates are every helmet-type item except the clone itself, which a database
            // copied from another may already hold.
            List<ItemDrop> helmets = db.m_items.Where(p => p != null && p.name != PrefabName)
                .Select(p => p.GetComponent<ItemDrop>())
                .Where(d => d != null && d.m_itemData != null && d.m_itemData.m_shared != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                .ToList();
            // Takes the first helmet whose name contains "iron" in any case, else the first helmet
            // in database order.
            ItemDrop source = helmets.FirstOrDefault(d => d.name.IndexOf("iron", StringComparison.OrdinalIgnoreCase) >= 0) ?? helmets.FirstOrDefault();
            // Returning null leaves _prefab null, so Register tries again with the next database.
            if (source == null) { Log.Warning("Helmet", "no helmet of the game found to copy; the Eternal helmet is not added"); return null; }
            if (_holder == null)
            {
                _holder = new GameObject("Eternal_Helmet_Holder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // Because the clone is made under the inactive holder, it is inactive from the start.
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, _holder.transform);
            clone.name = PrefabName;
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            // The drop prefab must point at the clone so items made from it pass IsHelmet and drop
            // as this helmet instead of the source.
            drop.m_itemData.m_dropPrefab = clone;
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "Eternal helmet";
            s.m_description = "A sealed diving helmet carved with runes. Worn, you breathe underwater.";
            ApplyStats(s);
            Log.Info("Helmet", "registered, copied from " + source.name);
            return clone;
        }

        private static void FillRecipe(ObjectDB db, Recipe recipe)
        {
            recipe.m_minStationLevel = ConfigManager.MinStationLevel.Value;
            // The forge is the piece named "forge" among the Hammer's build pieces. If any step of
            // that chain is missing, the recipe keeps the station it already had.
            CraftingStation forge = (db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces
                ?.FirstOrDefault(p => p != null && p.name == "forge"))?.GetComponent<CraftingStation>();
            if (forge != null) recipe.m_craftingStation = forge;
            var mats = new List<Piece.Requirement>();
            void Add(string item, int amount, int per)
            {
                ItemDrop res = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                // A material missing from the database, or one whose amount and per-level amount
                // are both 0, is left out; Bronze set to 0 and 0 gives no Bronze row.
                if (res != null && (amount > 0 || per > 0)) mats.Add(new Piece.Requirement { m_resItem = res, m_amount = amount, m_amountPerLevel = per, m_recover = true });
            }
            Add("Iron", ConfigManager.IronAmount.Value, ConfigManager.IronPerLevel.Value);
            Add("Bronze", ConfigManager.BronzeAmount.Value, ConfigManager.BronzePerLevel.Value);
            Add("Chain", ConfigManager.ChainAmount.Value, ConfigManager.ChainPerLevel.Value);
            Add("Obsidian", ConfigManager.ObsidianAmount.Value, ConfigManager.ObsidianPerLevel.Value);
            // The whole array is replaced, so a material set to zero disappears from an existing
            // recipe when Glow reapplies the settings.
            recipe.m_resources = mats.ToArray();
        }

        /// <summary>
        /// On the local player: applies changed helmet and recipe settings, and lights the runes
        /// while the helmet is worn.
        /// </summary>
        private sealed class Glow : MonoBehaviour
        {
            private Light _light;

            private void Update()
            {
                // Reapplies the settings to the prefab, to the recipe in the current ObjectDB and
                // to the carried helmets, but only in a frame where the config reports a change.
                if (ConfigManager.ConsumeItemSettingsDirty() && _prefab != null)
                {
                    ApplyStats(_prefab.GetComponent<ItemDrop>().m_itemData.m_shared);
                    Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == RecipeName) : null;
                    if (recipe != null) FillRecipe(ObjectDB.instance, recipe);
                    SyncInventory(GetComponent<Player>());
                }
                // The light needs the RuneGlow setting on and BreathSystem's worn flag. Its object
                // is created the first time it is needed and is afterwards only enabled or
                // disabled.
                bool on = ConfigManager.RuneGlow != null && ConfigManager.RuneGlow.Value && BreathSystem.HelmetWorn;
                if (on && _light == null)
                {
                    var go = new GameObject("EternalHelmetRunes");
                    go.transform.SetParent(transform, false);
                    // Position relative to the player: 1.85 up and 0.15 forward.
                    go.transform.localPosition = new Vector3(0f, 1.85f, 0.15f);
                    _light = go.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.color = RuneColour;
                    _light.range = 3f;
                    _light.shadows = LightShadows.None;
                }
                // Until the glow has been on once there is no light to switch.
                if (_light == null) return;
                _light.enabled = on;
                // Each frame the intensity is set from one of the two settings, chosen by
                // BreathSystem.Submerged.
                if (on) _light.intensity = BreathSystem.Submerged ? ConfigManager.RuneGlowSubmerged.Value : ConfigManager.RuneGlowIdle.Value;
            }
        }
    }
}
