/*
 * Extends the Cultivator's build list so it can plant some wild pickables and newly made saplings
 * for trees. Apply binds the settings and hooks ZNetScene.Awake, ObjectDB.Awake and CopyOtherDB,
 * Plant.Awake and Piece.DropResources. The scene pass gives each configured pickable prefab a
 * Piece that costs its own drop, and clones a stock sapling for each configured tree. It then
 * widens the biome and ground rules on scene prefabs, sets _prepared and adds everything to the
 * Cultivator's piece table. The ObjectDB postfix adds them again after the recipe list is rebuilt,
 * but only once _prepared is set. _ours is read again when a piece is removed, so a wild one gives
 * back no cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The Cultivator can plant berry bushes, mushrooms, thistles and so on, and grow
    // trees - a sapling for each of them, paid for in their own wood - and every crop
    // and sapling grows in every biome.
    internal static class PlantAnything
    {
        internal static ConfigEntry<bool> Enabled, AnyBiome, NoCultivatedGround;
        internal static ConfigEntry<string> Pickables, Saplings;
        internal static ConfigEntry<int> BushCost, OtherCost;

        /// <summary>
        /// _made holds sapling clones and outlives scene reloads, so a later pass reuses a clone by
        /// name instead of making another. _ours holds the existing pickable prefabs that were
        /// given a Piece.
        /// </summary>
        private static readonly List<GameObject> _made = new List<GameObject>();
        private static readonly HashSet<GameObject> _ours = new HashSet<GameObject>();
        /// <summary>
        /// Names every clone, and lets the "already has a sapling" scan skip our own clones.
        /// </summary>
        private const string SaplingPrefix = "ED_Sapling_";
        /// <summary>
        /// Kept inactive and kept across loads, so clones parented under it sit inactive in the
        /// hierarchy and are never live scene objects.
        /// </summary>
        private static GameObject _container;
        private static bool _prepared;   // set once the scene has built ours; the DB pass adds them after

        public static void Apply(Harmony h)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            Enabled = cfg.Bind("PlantAnything", "Enabled", true,
                EternalLocalization.ConfigText("The cultivator also plants wild bushes, mushrooms and flowers, and saplings for every tree."));
            AnyBiome = cfg.Bind("PlantAnything", "AnyBiome", true,
                EternalLocalization.ConfigText("Every plant, crop and sapling grows in every biome."));
            NoCultivatedGround = cfg.Bind("PlantAnything", "NoCultivatedGround", false,
                EternalLocalization.ConfigText("Crops also grow on ground that was not hoed."));
            Pickables = cfg.Bind("PlantAnything", "Pickables",
                "RaspberryBush, BlueberryBush, CloudberryBush, Pickable_Mushroom, Pickable_Mushroom_yellow, Pickable_Mushroom_blue, Pickable_Thistle, Pickable_Dandelion, Pickable_Fiddlehead, Pickable_SmokePuff, Pickable_Mushroom_Magecap, Pickable_Mushroom_JotunPuffs, Pickable_VineberryBush",
                EternalLocalization.ConfigText("Wild things the cultivator can plant (prefab names, commas). Paid with what they give."));
            BushCost = cfg.Bind("PlantAnything", "BushCost", 5,
                EternalLocalization.ConfigText("What a berry bush costs, in its own berries."));
            OtherCost = cfg.Bind("PlantAnything", "OtherCost", 3,
                EternalLocalization.ConfigText("What other wild plants cost, in what they give."));
            Saplings = cfg.Bind("PlantAnything", "Saplings",
                "SwampTree1=ElderBark:2, Birch1_aut=Wood:2, Birch2_aut=Wood:2, YggaShoot1=YggdrasilWood:2, YggaShoot2=YggdrasilWood:2, YggaShoot3=YggdrasilWood:2, AshlandsTree1=Blackwood:2, AshlandsTree2=Blackwood:2, AshlandsTree3=Blackwood:2, AshlandsTree4=Blackwood:2, AshlandsTree5=Blackwood:2, AshlandsTree6=Blackwood:2",
                EternalLocalization.ConfigText("Trees that get a sapling (if the game has none for them): Tree=Item:Amount, commas."));

            MethodInfo awake = AccessTools.Method(typeof(ZNetScene), "Awake");
            // Low priority makes this postfix run after postfixes of normal priority on the same
            // method.
            if (awake != null) HarmonyExtensions.SafePatch(h, awake, null, new HarmonyMethod(typeof(PlantAnything), nameof(SceneAwakePostfix)) { priority = Priority.Low }, null, null);

            // Adding things to the cultivator has to happen after its recipe (built in ObjectDB.Awake) exists.
            foreach (var name in new[] { "Awake", "CopyOtherDB" })
            {
                MethodInfo m = AccessTools.Method(typeof(ObjectDB), name);
                if (m != null) HarmonyExtensions.SafePatch(h, m, null, new HarmonyMethod(typeof(PlantAnything), nameof(ObjectDbPostfix)) { priority = Priority.Low }, null, null);
            }

            MethodInfo pa = AccessTools.Method(typeof(Plant), "Awake");
            if (pa != null) HarmonyExtensions.SafePatch(h, pa, new HarmonyMethod(typeof(PlantAnything), nameof(PlantAwakePrefix)), null, null, null);

            // Removing a wild one of OUR plants would hand back a build cost nobody paid;
            // only the ones a player planted give their cost back.
            MethodInfo drop = AccessTools.Method(typeof(Piece), "DropResources");
            if (drop != null) HarmonyExtensions.SafePatch(h, drop, new HarmonyMethod(typeof(PlantAnything), nameof(DropResourcesPrefix)), null, null, null);
        }

        /// <summary>
        /// ORs every enum value together; with values 1, 2 and 4 the result is 7, so any biome flag
        /// test against it passes.
        /// </summary>
        private static Heightmap.Biome AllBiomes()
        {
            int all = 0;
            foreach (var b in Enum.GetValues(typeof(Heightmap.Biome))) all |= (int)b;
            return (Heightmap.Biome)all;
        }

        private static void SceneAwakePostfix(ZNetScene __instance)
        {
            try
            {
                if (__instance == null || !Enabled.Value) return;
                // Prefab lookup keyed by stable name hash; MakeSaplings writes clones into it so
                // lookups by hash find them.
                var named = Fast.Field<Dictionary<int, GameObject>>(__instance, "m_namedPrefabs");

                MakePickablesPlantable(__instance);
                MakeSaplings(__instance, named);
                foreach (var go in __instance.m_prefabs) Relax(go);
                // If ObjectDB woke before the scene, its postfix found _prepared false and added
                // nothing, so the call below adds the pieces here instead.
                _prepared = true;   // from now on anything the DB pass adds is ours

                AddToCultivator();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("PlantAnything: " + e.Message); }
        }

        // ObjectDB.Awake / CopyOtherDB run when the game fills the recipe again; new pieces have to be put into the new list.
        private static void ObjectDbPostfix()
        {
            // Failures are swallowed so the game's own DB setup still goes on.
            try { if (Enabled.Value && _prepared) AddToCultivator(); } catch { }
        }

        private static Sprite IconOf(ItemDrop d)
        {
            // First icon of the item, or null when it has none or lookup fails.
            try { var icons = d?.m_itemData?.m_shared?.m_icons; return icons != null && icons.Length > 0 ? icons[0] : null; }
            catch { return null; }
        }

        // ---- existing wild things: make them plantable
        private static void MakePickablesPlantable(ZNetScene scene)
        {
            // A null setting counts as empty; blank entries from stray commas are skipped.
            foreach (var name in (Pickables.Value ?? "").Split(','))
            {
                string prefab = name.Trim();
                if (prefab.Length == 0) continue;
                GameObject go = scene.GetPrefab(prefab);
                var pickable = go != null ? go.GetComponent<Pickable>() : null;
                // Only a prefab missing altogether is logged; one without a Pickable or item is
                // skipped quietly.
                if (pickable == null || pickable.m_itemPrefab == null)
                {
                    if (go == null) BrareViaPlugin.Log.LogInfo("PlantAnything: no '" + prefab + "' in this game; skipped.");
                    continue;
                }
                var item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                if (item == null) continue;

                var piece = go.GetComponent<Piece>();
                if (piece == null) piece = go.AddComponent<Piece>();
                // Case-insensitive name test: "Pickable_VineberryBush" counts as a bush and costs
                // BushCost.
                bool bush = prefab.IndexOf("Bush", StringComparison.OrdinalIgnoreCase) >= 0;
                string over = Fast.Field<string>(pickable, "m_overrideName");
                // The pickable's override name wins over the item's name.
                piece.m_name = string.IsNullOrEmpty(over) ? item.m_itemData.m_shared.m_name : over;
                piece.m_description = bush ? EternalLocalization.T("plant.bush_description", "A bush that grows back its berries.") : EternalLocalization.T("plant.regrow_description", "Grows back like it does in the wild.");
                piece.m_icon = IconOf(item);
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_groundOnly = true;
                // No hoed soil needed for these.
                piece.m_cultivatedGroundOnly = false;
                piece.m_canBeRemoved = true;
                piece.m_resources = new[] { new Piece.Requirement {
                    // Cost is at least 1 even if the setting is 0 or negative. m_recover lets
                    // removal refund it, which DropResourcesPrefix limits to player-placed ones.
                    m_resItem = item, m_amount = Mathf.Max(1, bush ? BushCost.Value : OtherCost.Value), m_recover = true } };
                _ours.Add(go);
            }
        }

        // ---- one sapling per tree that has none
        private static void MakeSaplings(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            // Beech is tried first, Birch second; the clone takes its Plant and other components.
            GameObject model = scene.GetPrefab("Beech_Sapling") ?? scene.GetPrefab("Birch_Sapling");
            if (model == null || model.GetComponent<Plant>() == null)
            {
                BrareViaPlugin.Log.LogWarning("PlantAnything: no sapling to copy; no new saplings.");
                return;
            }

            // which trees can come out of a sapling already
            var has = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var go in scene.m_prefabs)
            {
                var p = go != null ? go.GetComponent<Plant>() : null;
                // Our own clones are skipped, so a tree whose only sapling is ours is handled
                // again and its clone reused.
                if (p?.m_grownPrefabs == null || go.name.StartsWith(SaplingPrefix)) continue;
                foreach (var g in p.m_grownPrefabs) if (g != null) has.Add(g.name);
            }

            if (_container == null)
            {
                _container = new GameObject("EternalSaplings");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            foreach (var entry in (Saplings.Value ?? "").Split(','))
            {
                string[] pair = entry.Split('=');
                // Entries without exactly one '=' are ignored.
                if (pair.Length != 2) continue;
                string tree = pair[0].Trim();
                GameObject grown = scene.GetPrefab(tree);
                if (grown == null || has.Contains(tree)) continue;      // an absent tree, or one that already has its own sapling

                string[] cost = pair[1].Split(':');
                // The item is looked up in ObjectDB first, then among scene prefabs; a tree whose
                // cost item is in neither is skipped.
                var wood = (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(cost[0].Trim())?.GetComponent<ItemDrop>() : null);
                if (wood == null)
                {
                    GameObject g = scene.GetPrefab(cost[0].Trim());
                    wood = g != null ? g.GetComponent<ItemDrop>() : null;
                }
                if (wood == null) continue;
                // "Wood:2" gives 2. "Wood", "Wood:x" and "Wood:0" all give 1.
                int amount = cost.Length > 1 && int.TryParse(cost[1].Trim(), out int n) ? Math.Max(1, n) : 1;

                string name = SaplingPrefix + tree;
                GameObject go2;
                // A sapling made for this tree before is reused, so each tree has one.
                go2 = _made.FirstOrDefault(x => x != null && x.name == name);
                if (go2 == null)
                {
                    go2 = UnityEngine.Object.Instantiate(model, _container.transform);
                    go2.name = name;
                    _made.Add(go2);
                }
                var plant = go2.GetComponent<Plant>();
                // Reassigned on every pass, so a reused clone follows the current settings.
                plant.m_grownPrefabs = new[] { grown };
                plant.m_name = "Sapling (" + Pretty(tree) + ")";
                var piece = go2.GetComponent<Piece>() ?? go2.AddComponent<Piece>();
                piece.m_name = plant.m_name;
                piece.m_description = EternalLocalization.F("plant.sapling_description", "Grows into {0}.", Pretty(tree));
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = amount, m_recover = true } };
                piece.m_canBeRemoved = true;
                // Registers the clone under its name's stable hash, so the scene can find it by
                // hash.
                if (named != null) named[StringExtensionMethods.GetStableHashCode(name)] = go2;
                // The Contains check stops a reused clone from being listed twice.
                if (!scene.m_prefabs.Contains(go2)) scene.m_prefabs.Add(go2);
            }
        }

        /// <summary>
        /// "Birch2_aut" gives "autumn birch"; names matching no rule come back unchanged.
        /// </summary>
        private static string Pretty(string tree)
        {
            if (tree.StartsWith("SwampTree")) return "swamp tree";
            if (tree.StartsWith("Birch") && tree.EndsWith("_aut")) return "autumn birch";
            if (tree.StartsWith("YggaShoot")) return "Yggdrasil shoot";
            if (tree.StartsWith("AshlandsTree")) return "Ashlands tree";
            return tree;
        }

        // ---- grow anywhere
        private static void Relax(GameObject go)
        {
            // Turning a setting off leaves the values as they are; nothing is restored here.
            if (go == null) return;
            var plant = go.GetComponent<Plant>();
            if (plant != null)
            {
                if (AnyBiome.Value) plant.m_biome = AllBiomes();
                if (NoCultivatedGround.Value) plant.m_needCultivatedGround = false;
            }
            var piece = go.GetComponent<Piece>();
            // The piece rules change only on prefabs that also carry a Plant, so the pickable
            // pieces keep their own piece settings.
            if (piece != null && plant != null)
            {
                if (AnyBiome.Value) piece.m_onlyInBiome = 0;
                if (NoCultivatedGround.Value) piece.m_cultivatedGroundOnly = false;
            }
        }

        // Every grow check starts here, whatever made the plant.
        private static void PlantAwakePrefix(Plant __instance)
        {
            try
            {
                // Runs before Plant.Awake, so every plant instance, ours or the game's, sees the
                // widened values during its own Awake.
                if (!Enabled.Value || __instance == null) return;
                if (AnyBiome.Value) __instance.m_biome = AllBiomes();
                if (NoCultivatedGround.Value) __instance.m_needCultivatedGround = false;
            }
            catch { }
        }

        // ---- the cultivator's own seed list
        private static void AddToCultivator()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject tool = db != null ? db.GetItemPrefab("Cultivator") : null;
            // Any missing link (no ObjectDB, no Cultivator, no item data) leaves the table null
            // and nothing is added.
            PieceTable table = tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null) return;
            int added = 0;
            foreach (var go in _ours.Concat(_made))
                if (go != null && !table.m_pieces.Contains(go)) { table.m_pieces.Add(go); added++; }
            // Relaxes every piece in the table, the game's own seeds included.
            foreach (var p in table.m_pieces) Relax(p);
            if (added > 0) BrareViaPlugin.Log.LogInfo($"PlantAnything: {added} more things to plant with the cultivator.");
        }

        // ---- removing one of our plants gives its cost back only if a player planted it
        private static bool DropResourcesPrefix(Piece __instance)
        {
            try
            {
                // Pieces without a Pickable, such as saplings and buildings, keep the normal drop.
                if (__instance == null || __instance.GetComponent<Pickable>() == null) return true;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                // Instances are matched to our prefabs by prefab name, since each is a clone with
                // its own object.
                if (!_ours.Any(g => g != null && g.name == prefab)) return true;
                // Returning false skips the original DropResources, so removing a wild one drops
                // nothing.
                return __instance.IsPlacedByPlayer();         // a wild one drops nothing
            }
            catch { return true; }
        }
    }
}
