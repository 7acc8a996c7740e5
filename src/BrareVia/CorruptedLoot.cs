/*
 * Chooses and spawns Corrupted Stones loot: elite weapons and armor, biome materials on ordinary
 * kills, and configured stack lists. On the owning client, Publish periodically writes the
 * player's equipped gear into ZDO keys ("dt_wskill", "dt_wname", "dt_wq", "dt_armor"), and
 * ChooseFor later reads those keys from a nearby player to pick an elite drop. Elite candidates
 * come from Catalog, which lists craftable gear, and are filtered by TierOf, which ranks items by
 * their ingredients' biomes in LootGate.Progression. DropNormal caches parsed per-biome lists
 * until the config string changes. Every drop goes through Spawn, which clamps quality and stack
 * size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eternal.ExtraQuality;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Corrupted Stones loot. Elite gear is matched to a nearby player's equipment
    /// and kept within the tiers the world's progression allows. Ordinary kills can drop
    /// biome materials, and configured drop lists are spawned as stacks.</summary>
    internal static partial class CorruptedLoot
    {
        /// <summary>
        /// Time.time before which Publish returns at once; it starts at 0, so the first call
        /// publishes, and each publish pushes it forward by Jit.Of(3f).
        /// </summary>
        private static float _nextPublish;

        /// <summary>Writes the local player's equipped gear (weapon skill, weapon and worn
        /// armor pieces) onto their own ZDO, at most every few seconds. Ownership is respected.</summary>
        public static void Publish()
        {
            if (Time.time < _nextPublish)
            {
                return;
            }
            _nextPublish = Time.time + Jit.Of(3f);
            Player p = Player.m_localPlayer;
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the owner of the player's ZNetView writes the ZDO, so the gear keys are only
            // ever set by the client controlling that player.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            try
            {
                ZDO z = nv.GetZDO();
                ItemDrop.ItemData weapon = p.GetCurrentWeapon();
                // Unarmed attacks and items without a drop prefab count as no weapon: the skill
                // then comes from BestWeaponSkill, the name is empty and the quality is 1.
                bool hasWeapon = weapon != null && weapon.m_dropPrefab != null && weapon.m_shared.m_skillType != Skills.SkillType.Unarmed;
                Skills.SkillType heldSkill = hasWeapon ? weapon.m_shared.m_skillType : BestWeaponSkill(p);
                z.Set("dt_wskill", (int)heldSkill);
                z.Set("dt_wname", hasWeapon ? weapon.m_dropPrefab.name : "");
                z.Set("dt_wq", hasWeapon ? weapon.m_quality : 1);
                // Each worn armor piece becomes "<itemType as int>:<prefab name>:<quality>", and
                // the pieces are joined with ';'; ChooseFor splits on the same separators and
                // keeps entries with exactly three fields.
                IEnumerable<string> worn = from i in p.GetInventory().GetEquippedItems()
                                           where i != null && i.m_dropPrefab != null && IsArmor(i.m_shared.m_itemType)
                                           select (int)i.m_shared.m_itemType + ":" + i.m_dropPrefab.name + ":" + i.m_quality;
                z.Set("dt_armor", string.Join(";", worn.ToArray()));
            }
            catch
            {
            }
        }

        private static bool IsArmor(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        private static bool IsWeapon(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>Weapons and armor that have an enabled recipe in this world - built once
        /// and rebuilt while it is still empty.</summary>
        private static List<ItemDrop> _catalog;

        private static List<ItemDrop> Catalog()
        {
            // Only a non-empty cache is reused, so a list built before ObjectDB was ready, and
            // therefore empty, is rebuilt on a later call.
            if (_catalog != null && _catalog.Count > 0)
            {
                return _catalog;
            }
            _catalog = new List<ItemDrop>();
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return _catalog;
            }
            // Craftability is matched by GameObject name, so an item with only disabled recipes
            // never enters the catalog.
            HashSet<string> craftable = new HashSet<string>(from r in db.m_recipes where r != null && r.m_item != null && r.m_enabled select r.m_item.gameObject.name);
            foreach (GameObject obj in db.m_items)
            {
                ItemDrop d = obj != null ? obj.GetComponent<ItemDrop>() : null;
                if (d == null || !craftable.Contains(obj.name))
                {
                    continue;
                }
                ItemDrop.ItemData.ItemType type = d.m_itemData.m_shared.m_itemType;
                if (IsWeapon(type) || IsArmor(type))
                {
                    _catalog.Add(d);
                }
            }
            return _catalog;
        }

        private static Dictionary<string, int> _itemTier;

        /// <summary>The tier (biome index in the progression) an item is unlocked at:
        /// the highest tier among its recipe's ingredients, as listed in
        /// <see cref="MaterialBiomes"/>; -1 for items with no known tier.
        /// The tiers are computed once per world.</summary>
        internal static int TierOf(GameObject item)
        {
            // Rebuilt when never built, or when it came out empty and ObjectDB now exists; a
            // non-empty table is kept from then on.
            if (_itemTier == null || (_itemTier.Count == 0 && ObjectDB.instance != null))
            {
                _itemTier = new Dictionary<string, int>();
                List<Heightmap.Biome> order = LootGate.Progression(out _);
                Dictionary<string, int> matTier = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Maps each material to its biome's index in the progression; biomes missing from
                // the progression are skipped, and a material listed under two biomes keeps the
                // later one.
                foreach ((string biome, string[] mats) in MaterialBiomes)
                {
                    int t = order.FindIndex(x => x.ToString().Equals(biome, StringComparison.OrdinalIgnoreCase));
                    if (t >= 0)
                    {
                        foreach (string mat in mats)
                        {
                            matTier[mat] = t;
                        }
                    }
                }
                ObjectDB db = ObjectDB.instance;
                if (db != null)
                {
                    foreach (Recipe r in db.m_recipes)
                    {
                        if (r == null || r.m_item == null || r.m_resources == null)
                        {
                            continue;
                        }
                        // An item's tier is its highest-tier ingredient; for example, with Meadows
                        // at 0 and Swamp at 2, a recipe using Wood and Iron gets 2, and a recipe
                        // with no listed ingredient stays -1.
                        int tier = -1;
                        foreach (Piece.Requirement req in r.m_resources)
                        {
                            if (req != null && req.m_resItem != null && matTier.TryGetValue(req.m_resItem.gameObject.name, out int t))
                            {
                                tier = Mathf.Max(tier, t);
                            }
                        }
                        string itemName = r.m_item.gameObject.name;
                        // When several recipes make the same item, the highest tier among them
                        // wins.
                        if (!_itemTier.TryGetValue(itemName, out int prior) || tier > prior)
                        {
                            _itemTier[itemName] = tier;
                        }
                    }
                }
            }
            // Lookup is by prefab name; a null item or one with no recipe gives -1.
            return item != null && _itemTier.TryGetValue(item.name, out int v) ? v : -1;
        }

        /// <summary>Raw materials tier by the biomes that introduce them. An item's tier is
        /// read off these (the ingredient rule, above).</summary>
        internal static readonly (string biome, string[] mats)[] MaterialBiomes =
        {
            ("Meadows", new[] { "Wood", "Stone", "Flint", "LeatherScraps", "DeerHide", "Resin", "Feathers", "RawMeat", "NeckTail" }),
            ("BlackForest", new[] { "Bronze", "Copper", "Tin", "TrollHide", "FineWood", "RoundLog", "CoreWood", "AncientSeed", "GreydwarfEye", "BoneFragments", "SurtlingCore", "BronzeNails" }),
            ("Swamp", new[] { "Iron", "IronNails", "ElderBark", "Chain", "Guck", "WitheredBone", "Root", "Ooze", "Bloodbag", "Entrails" }),
            ("Mountain", new[] { "Silver", "WolfPelt", "WolfFang", "Obsidian", "FreezeGland", "Crystal", "DragonTear", "WolfHairBundle", "FenrisHair", "FenrisClaw" }),
            ("Plains", new[] { "BlackMetal", "LinenThread", "Flax", "Barley", "Needle", "LoxPelt", "Tar", "GoblinTotem" }),
            ("Mistlands", new[] { "Eitr", "BlackCore", "Carapace", "Mandible", "YggdrasilWood", "BlackMarble", "ScaleHide", "JuteRed", "Wisp", "Sap", "Bilebag", "RoyalJelly", "Softtissue" }),
            ("AshLands", new[] { "FlametalNew", "Flametal", "AskHide", "CharredBone", "Blackwood", "CelestialFeather", "MoltenCore", "GemstoneRed", "GemstoneGreen", "GemstoneBlue", "AskBladder", "BellFragment", "MorgenSinew", "MorgenHeart" }),
        };

        /// <summary>The highest biome index the elite loot is allowed to climb to: the
        /// earned tier plus a configured lookahead. Unbounded when the loot does not
        /// follow the keys.</summary>
        private static int MaxTier()
        {
            if (!CorruptedStones.LootFollowsKeys.Value)
            {
                return int.MaxValue;
            }
            int earned;
            List<Heightmap.Biome> order = LootGate.Progression(out earned);
            // Capped at the last progression index; for example, earned 2 with a lookahead of 1
            // over seven biomes gives min(6, 3) = 3.
            return Mathf.Min(order.Count - 1, earned + CorruptedStones.GearBiomesAhead.Value);
        }

        /// <summary>Which biome's materials a Corrupted Stone drops: the earned biome, or
        /// with <see cref="CorruptedStones.MaterialUpChance"/> the next one up. Falls back
        /// to the stone's own biome when the loot does not follow the keys or the
        /// progression is empty.</summary>
        internal static Heightmap.Biome MaterialBiome(Heightmap.Biome stoneBiome)
        {
            if (!CorruptedStones.LootFollowsKeys.Value)
            {
                return stoneBiome;
            }
            int earned;
            List<Heightmap.Biome> order = LootGate.Progression(out earned);
            if (order.Count == 0)
            {
                return stoneBiome;
            }
            int tier = earned;
            // The step up is clamped below, so at the last biome (earned 6 of 7) a roll of 7 still
            // returns biome 6.
            if (UnityEngine.Random.value < CorruptedStones.MaterialUpChance.Value)
            {
                tier++;
            }
            return order[Mathf.Clamp(tier, 0, order.Count - 1)];
        }

        /// <summary>Comparable strength of a weapon or armor piece at the given quality.</summary>
        private static float Stat(ItemDrop.ItemData.SharedData s, int q)
        {
            // Quality below 1 counts as 1; armor scales by armor per level and anything else by
            // total damage per level, e.g. armor 10, +2 per level at quality 3 gives 10 + 2*2 =
            // 14.
            q = Mathf.Max(1, q);
            return IsArmor(s.m_itemType)
                ? s.m_armor + s.m_armorPerLevel * (q - 1)
                : s.m_damages.GetTotalDamage() + s.m_damagesPerLevel.GetTotalDamage() * (q - 1);
        }

        /// <summary>Drops elite gear at the position, each piece chosen for a random
        /// player nearby.</summary>
        public static void DropElite(Vector3 pos)
        {
            DropElite(pos, CorruptedStones.EliteDrops.Value);
        }

        public static void DropElite(Vector3 pos, int n)
        {
            if (n <= 0)
            {
                return;
            }
            // Players within 80 units, compared by squared distance; each of the n drops picks its
            // own random player, and with nobody near ChooseFor gets null and uses default gear
            // values.
            List<Player> near = (from p in Player.GetAllPlayers() where p != null && (p.transform.position - pos).sqrMagnitude < 80f * 80f select p).ToList();
            for (int k = 0; k < n; k++)
            {
                (GameObject prefab, int quality) = ChooseFor(near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : null);
                if (prefab != null)
                {
                    Spawn(prefab, 1, quality, pos);
                }
            }
        }

        /// <summary>Picks an elite item and its quality for a player from the gear they
        /// published: a weapon of their skill, or a piece for one of their armor slots,
        /// within the allowed tiers and at least as strong as what they wear.</summary>
        private static (GameObject, int) ChooseFor(Player p)
        {
            List<ItemDrop> all = Catalog();
            if (all.Count == 0)
            {
                return (null, 1);
            }
            ZDO z = p != null ? p.GetComponent<ZNetView>()?.GetZDO() : null;
            // Without a ZDO the skill defaults to 1, the weapon name is empty, the quality is 1
            // and there is no armor.
            Skills.SkillType skill = (Skills.SkillType)(z != null ? z.GetInt("dt_wskill", 1) : 1);
            string weaponName = z != null ? z.GetString("dt_wname", "") : "";
            int weaponQuality = z != null ? z.GetInt("dt_wq", 1) : 1;
            List<string[]> armor = (z != null ? z.GetString("dt_armor", "") : "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split(':'))
                .Where(a => a.Length == 3)
                .ToList();
            List<ItemDrop> pool;
            string curName;
            int curQ;
            // A player with no published armor always gets a weapon; otherwise a weapon is chosen
            // 60% of the time and one of their armor slots the rest.
            if (armor.Count == 0 || UnityEngine.Random.value < 0.6f)
            {
                pool = all.Where(i => IsWeapon(i.m_itemData.m_shared.m_itemType) && i.m_itemData.m_shared.m_skillType == skill).ToList();
                curName = weaponName;
                curQ = weaponQuality;
            }
            else
            {
                string[] piece = armor[UnityEngine.Random.Range(0, armor.Count)];
                // The first field is the ItemType integer that Publish wrote, so the pool is gear
                // for that same slot.
                ItemDrop.ItemData.ItemType slot = (ItemDrop.ItemData.ItemType)int.Parse(piece[0]);
                pool = all.Where(i => i.m_itemData.m_shared.m_itemType == slot).ToList();
                curName = piece[1];
                // A failed parse leaves curQ at 0, which Stat and qualityOf both raise to 1.
                int.TryParse(piece[2], out curQ);
            }
            // No catalog item matches the skill or slot, so any catalog gear becomes a candidate.
            if (pool.Count == 0)
            {
                pool = all;
            }
            // With the progression option on and LootGate.ProgressionWindow returning true, the
            // window sets both bounds; otherwise the bounds are 0 to MaxTier().
            bool strictWindow = BrareViaPlugin.LootProgressionEnabled != null && BrareViaPlugin.LootProgressionEnabled.Value;
            int minTier = 0;
            int maxTier;
            if (strictWindow && LootGate.ProgressionWindow(out int windowMin, out int windowMax))
            {
                minTier = windowMin;
                maxTier = windowMax;
            }
            else
            {
                maxTier = MaxTier();
            }
            int last = LootGate.Progression(out _).Count - 1;
            List<ItemDrop> inTier = pool.Where(i =>
            {
                int t = TierOf(i.gameObject);
                // Items with no known tier pass only outside the strict window and only when
                // maxTier reaches the last progression index, e.g. when MaxTier returns
                // int.MaxValue; tiered items must lie within [minTier, maxTier].
                return t < 0 ? !strictWindow && maxTier >= last : t >= minTier && t <= maxTier;
            }).ToList();
            List<ItemDrop> unfiltered = pool;
            // In the strict window an empty tier filter means no drop at all; otherwise the
            // untiered-by-window pool is kept when nothing falls in range.
            if (strictWindow)
            {
                if (inTier.Count == 0)
                {
                    return (null, 1);
                }
                pool = inTier;
            }
            else if (inTier.Count > 0)
            {
                pool = inTier;
            }
            // The worn item is sought in the pool before tier filtering, then in the whole
            // catalog, so gear outside the window still sets the baseline; an unknown item gives a
            // baseline of 0.
            ItemDrop current = unfiltered.FirstOrDefault(i => i.gameObject.name == curName) ?? all.FirstOrDefault(i => i.gameObject.name == curName);
            float curStat = current != null ? Stat(current.m_itemData.m_shared, curQ) : 0f;
            // With "Max" every candidate is judged at its vanilla max quality; otherwise at the
            // player's quality clamped to the candidate's max, e.g. quality 3 stays 3 against a
            // max of 4 and becomes 2 against a max of 2.
            bool max = CorruptedStones.EliteLootQuality.Value.Equals("Max", StringComparison.OrdinalIgnoreCase);
            Func<ItemDrop, int> qualityOf = i => max
                ? ExtraQualityFeature.VanillaMax(i.m_itemData.m_shared)
                : Mathf.Clamp(Mathf.Max(1, curQ), 1, ExtraQualityFeature.VanillaMax(i.m_itemData.m_shared));
            List<ItemDrop> better = pool.Where(i => Stat(i.m_itemData.m_shared, qualityOf(i)) >= curStat).ToList();
            // Nothing in range matches the current item: the strict window drops nothing, while
            // otherwise the player's own item comes back at its vanilla max quality.
            if (better.Count == 0 && current != null)
            {
                if (strictWindow)
                {
                    return (null, 1);
                }
                return (current.gameObject, ExtraQualityFeature.VanillaMax(current.m_itemData.m_shared));
            }
            if (better.Count == 0)
            {
                better = pool;
            }
            // "Highest" takes the strongest candidate at vanilla max quality, the first one among
            // ties; any other setting picks uniformly at random, and either way the returned
            // quality comes from qualityOf.
            ItemDrop pick = CorruptedStones.EliteLoot.Value.Equals("Highest", StringComparison.OrdinalIgnoreCase)
                ? better.OrderByDescending(i => Stat(i.m_itemData.m_shared, ExtraQualityFeature.VanillaMax(i.m_itemData.m_shared))).First()
                : better[UnityEngine.Random.Range(0, better.Count)];
            return (pick.gameObject, qualityOf(pick));
        }

        /// <summary>Normal kills occasionally drop materials from their own biome only.
        /// A biome with nothing configured drops nothing.</summary>
        public static bool DropNormal(Vector3 pos, Heightmap.Biome biome)
        {
            // The drop chance is the product of the two settings, e.g. 0.2 * 0.5 gives a 10%
            // chance per kill.
            if (UnityEngine.Random.value >= CorruptedStones.NormalLootChance.Value * CorruptedStones.MaterialShare.Value)
            {
                return false;
            }
            string list = CorruptedStones.BiomeLoot.Value ?? "";
            // A changed config string clears every cached biome list so they are parsed again from
            // the new text.
            if (list != _lootFrom)
            {
                _lootFrom = list;
                _lootFor.Clear();
            }
            // Each biome is parsed once per config string, and an empty result is cached too.
            if (!_lootFor.TryGetValue(biome, out List<(string prefab, int min, int max)> pool))
            {
                pool = ParseBiomeLoot(biome);
                _lootFor[biome] = pool;
            }
            if (pool.Count == 0)
            {
                return false;
            }
            (string prefab, int min, int max) = pool[UnityEngine.Random.Range(0, pool.Count)];
            // Integer Random.Range excludes its upper bound, so max + 1 makes the configured
            // maximum reachable.
            Spawn(ZNetScene.instance.GetPrefab(prefab), UnityEngine.Random.Range(min, max + 1), 1, pos);
            return true;
        }

        /// <summary>
        /// The config string the cached lists in _lootFor were parsed from.
        /// </summary>
        private static string _lootFrom;
        private static readonly Dictionary<Heightmap.Biome, List<(string prefab, int min, int max)>> _lootFor = new Dictionary<Heightmap.Biome, List<(string prefab, int min, int max)>>();

        /// <summary>Normal-kill loot for one biome from the config string
        /// (Biome:Item[:min[-max]],...;Biome:...), with valid items only.</summary>
        internal static List<(string prefab, int min, int max)> ParseBiomeLoot(Heightmap.Biome biome)
        {
            List<(string, int, int)> result = new List<(string, int, int)>();
            foreach (string part in (CorruptedStones.BiomeLoot.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two parts keeps the item list whole, e.g.
                // "Swamp:Guck:1-3,Iron" gives "Swamp" and "Guck:1-3,Iron".
                string[] bi = part.Split(new[] { ':' }, 2);
                if (bi.Length != 2 || !bi[0].Trim().Equals(biome.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (string item in bi[1].Split(','))
                {
                    string[] parts = item.Split(':');
                    if (parts.Length < 1 || parts[0].Trim().Length == 0)
                    {
                        continue;
                    }
                    int lo = 1;
                    int hi = 1;
                    // "Guck:2-4" gives 2 to 4, "Guck:3" gives 3 to 3 and a bare "Guck" gives 1 to
                    // 1; a failed number parses as 0 and the minimum is then raised to 1.
                    if (parts.Length > 1)
                    {
                        string[] range = parts[1].Split('-');
                        int.TryParse(range[0], out lo);
                        hi = lo;
                        if (range.Length > 1)
                        {
                            int.TryParse(range[1], out hi);
                        }
                    }
                    result.Add((parts[0].Trim(), Mathf.Max(1, lo), Mathf.Max(lo, hi)));
                }
            }
            // Names without a prefab in ZNetScene are dropped; with no ZNetScene the list comes
            // out empty.
            return result.Where(e => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(e.Item1) != null).ToList();
        }

        /// <summary>Corrupted Stone loot: stacks dropped at the stone
        /// (Prefab:Amount[-Max][@pct],...).</summary>
        public static void DropAll(Vector3 pos, string list)
        {
            if (string.IsNullOrWhiteSpace(list) || ZNetScene.instance == null)
            {
                return;
            }
            // Each entry reads like "Coins:10-20@50": the prefab, an amount range, and a percent
            // chance that defaults to 100.
            foreach (string part in list.Split(','))
            {
                string[] parts = part.Trim().Split(':');
                if (parts.Length == 0 || parts[0].Trim().Length == 0)
                {
                    continue;
                }
                int lo = 1;
                int hi = 1;
                float chance = 100f;
                if (parts.Length > 1)
                {
                    string val = parts[1];
                    // Optional drop chance: Item:min-max@pct (50 = 50% chance).
                    int a = val.IndexOf('@');
                    if (a >= 0)
                    {
                        // Parsed with the invariant culture, so '.' is the decimal mark, and a
                        // trailing '%' is allowed; a failed parse sets the chance to 0.
                        float.TryParse(val.Substring(a + 1).Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out chance);
                        val = val.Substring(0, a);
                    }
                    string[] range = val.Split('-');
                    int.TryParse(range[0].Trim(), out lo);
                    hi = lo;
                    if (range.Length > 1)
                    {
                        int.TryParse(range[1].Trim(), out hi);
                    }
                }
                // A chance of 50 keeps the entry on about half of the rolls.
                if (UnityEngine.Random.value * 100f >= chance)
                {
                    continue;
                }
                lo = Mathf.Max(1, lo);
                hi = Mathf.Max(lo, hi);
                GameObject prefab = ZNetScene.instance.GetPrefab(parts[0].Trim());
                // Names that are missing or are not items are logged and skipped, and the rest of
                // the list still drops.
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                {
                    BrareViaPlugin.Log.LogWarning("Corrupted Stones: loot item '" + parts[0].Trim() + "' not found, skipped.");
                    continue;
                }
                int amount = UnityEngine.Random.Range(lo, hi + 1);
                int stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                // The amount is spawned in stacks no larger than the item's max stack, e.g. 120
                // with a max of 50 gives 50, 50 and 20.
                while (amount > 0)
                {
                    int take = Mathf.Min(stack, amount);
                    Spawn(prefab, take, 1, pos);
                    amount -= take;
                }
            }
        }

        private static void Spawn(GameObject prefab, int amount, int quality, Vector3 pos)
        {
            // Each drop appears 0.8 units above the position, offset at random within a 0.4-unit
            // sphere, so several drops spread apart.
            ItemDrop drop = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop == null)
            {
                return;
            }
            // The quality is clamped to the item's max quality and the stack to its max stack
            // size, each treated as at least 1.
            drop.m_itemData.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality));
            drop.m_itemData.m_stack = Mathf.Clamp(amount, 1, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
            drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
            // The Save method is looked up by name and invoked when found; a missing method or any
            // exception is ignored.
            try { AccessTools.Method(typeof(ItemDrop), "Save")?.Invoke(drop, null); } catch { }
        }
    }
}
