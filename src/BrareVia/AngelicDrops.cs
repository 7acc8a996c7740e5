/*
 * Places biome-matched Angelic equipment into generated loot chests, cave chests and creature
 * deaths, and creates the rewards for corrupted stones and Nemesis kills. Apply adds postfixes to
 * Container.AddDefaultItems and CharacterDrop.OnDeath. Each path first resolves a biome key and
 * gets candidates from BuildCandidates, which scans ObjectDB once per biome and caches the result,
 * then filtered by each item's stone gate. It then clones one candidate, marks it Angelic, scales
 * Eternal staff quality and sometimes promotes it to Nemesis grade. Drop chances come from
 * ChestPct and CreaturePct, which depend on the DropLevel preset. Flags in a ZDO, written only by
 * its owner, keep a chest or creature from being rolled twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// All members are static, so the config entries, the candidate cache and the guaranteed-chest
    /// timestamps are shared by every chest, creature and stone path.
    /// </summary>
    internal static class AngelicDrops
    {
        // DEFAULT ON: biome chest drops. Supported biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth.
        internal static ConfigEntry<bool> Enabled, DeepNorthCreatureDropsEnabled;
        internal static ConfigEntry<float> DeepNorthChestChance, DeepNorthCreatureChance;
        internal static ConfigEntry<string> PrefabNameTokens;
        internal static ConfigEntry<bool> GenericEquipmentFallback;
        /// <summary>
        /// These are percentages from 0 to 100. The two biome chances apply only while DropLevel is
        /// Normal. EliteTopTierChance is divided by 100 and clamped to 0..1 before the elite roll.
        /// </summary>
        internal static ConfigEntry<float> BiomeChestChance, BiomeCreatureChance, EliteTopTierChance;
        /// <summary>
        /// The value is limited to the DropLevels strings by its AcceptableValueList, but Level()
        /// still matches it case-insensitively and falls back to Normal.
        /// </summary>
        internal static ConfigEntry<string> DropLevel;
        internal static ConfigEntry<bool> BiomeChestEnabled, BiomeCreatureEnabled;
        // The four presets (power creep = 50/50), fixed percentages so saved configs keep their meaning.
        internal static readonly string[] DropLevels = { "Normal", "More", "Lots", "PowerCreep" };
        /// <summary>
        /// These labels share their index with DropLevels, so the two arrays must keep the same
        /// order and length.
        /// </summary>
        internal static readonly string[] DropLevelNames = {
            "Normal (2% chest, 1% creature)", "More (10% chest, 5% creature)",
            "Lots (25% chest, 15% creature)", "Power creep (50% both)" };
        /// <summary>
        /// Returns the index of the configured preset in DropLevels. If the entry is unbound or
        /// holds an unknown string, the result is 0 (Normal). For example, "lots" returns 2.
        /// </summary>
        private static int Level()
        {
            for (int i = 0; i < DropLevels.Length; i++)
                if (DropLevels[i].Equals(DropLevel?.Value, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }
        // The effective chest/creature percentages: preset levels win; Normal uses the biome sliders.
        internal static float ChestPct()
        {
            // Index 3 (PowerCreep) falls through to 50. For Normal, an unbound slider yields 0,
            // which turns chest drops off in every caller.
            switch (Level()) { case 2: return 25f; case 1: return 10f; case 0: return BiomeChestChance?.Value ?? 0f; }
            return 50f;
        }
        internal static float CreaturePct()
        {
            // Uses the same mapping as ChestPct, with the creature slider for Normal and 50 for
            // PowerCreep.
            switch (Level()) { case 2: return 15f; case 1: return 5f; case 0: return BiomeCreatureChance?.Value ?? 0f; }
            return 50f;
        }
        /// <summary>
        /// Tokens are matched as case-insensitive substrings of ObjectDB prefab names, except
        /// "Bow", which must match exactly. Each list also contains its own biome name and both
        /// Eternal_ tokens, so those Eternal items can be candidates in every biome. A token may
        /// appear under two biomes, as SpearCarapace does for Plains and Mistlands.
        /// </summary>
        static readonly Dictionary<string, string[]> BiomeTokens = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Meadows"] = new[] { "ArmorRags","ArmorLeather","HelmetLeather","ShieldWood","Bow","KnifeFlint","AxeFlint","SpearFlint","Eternal_SkullSummoner","Eternal_StaffFire","Meadows" },
            ["BlackForest"] = new[] { "ArmorTroll","ArmorBronze","HelmetBronze","ShieldBronze","AtgeirBronze","AxeBronze","MaceBronze","SpearBronze","SwordBronze","BowFineWood","Eternal_SkullSummoner","Eternal_StaffFire","BlackForest" },
            ["Swamp"] = new[] { "ArmorRoot","HelmetRoot","ArmorIron","HelmetIron","ShieldIron","AtgeirIron","AxeIron","MaceIron","SpearElderbark","SwordIron","BowHuntsman","Swamp","Eternal_SkullSummoner","Eternal_StaffFire" },
            ["Mountain"] = new[] { "ArmorWolf","HelmetDrake","CapeWolf","ShieldSilver","AtgeirSilver","AxeSilver","MaceSilver","SpearWolfFang","SwordSilver","BowDraugrFang","Mountain","Eternal_SkullSummoner","Eternal_StaffFire" },
            ["Plains"] = new[] { "ArmorPadded","HelmetPadded","CapeLox","ShieldBlackmetal","AtgeirBlackmetal","AxeBlackMetal","MaceNeedle","SpearCarapace","SwordBlackmetal","BowSpineSnap","Plains","Eternal_SkullSummoner","Eternal_StaffFire" },
            ["Mistlands"] = new[] { "ArmorCarapace","HelmetCarapace","CapeFeather","Eternal_WorldwalkerCape","ShieldCarapace","AtgeirHimminAfl","AxeJotunBane","MaceDemolisher","SpearCarapace","SwordMistwalker","CrossbowArbalest","StaffFireball","StaffIceShards","StaffShield","StaffHeal","Mistlands","Eternal_SkullSummoner","Eternal_StaffFire" },
            ["Ashlands"] = new[] { "ArmorFlametal","HelmetFlametal","CapeAsh","ShieldFlametal","AxeBerzerkr","SwordNiedhogg","BowAshlands","StaffRedTroll","Ashlands","Eternal_SkullSummoner","Eternal_StaffFire" },
            ["DeepNorth"] = new[] { "DeepNorth","Deep_North","Frozen","Mork","Eternal_SkullSummoner","Eternal_StaffFire" }
        };
        /// <summary>
        /// Names are compared whole and case-insensitively, so "Boar" is excluded but a prefab
        /// named "Boar_piggy" is not. Fish are handled separately by a prefix check.
        /// </summary>
        static readonly HashSet<string> AnimalPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Boar","Deer","Neck","Wolf","Hare","Hen","Chicken","Chicken_Adult","Lox","Turtle","Serpent","Crow","Gull" };
        /// <summary>
        /// All entries go in the "Angelic" section. The readers elsewhere in this class fall back
        /// with ?. and ??, so a drop path that runs before Init sees defaults, not a null
        /// reference.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic", "DeepNorthChestDropsEnabled", true, EternalLocalization.ConfigText("Legacy compatibility setting. Enables biome-based Angelic chest drops when true."));
            DeepNorthChestChance = cfg.Bind("Angelic", "DeepNorthChestDropChance", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Legacy compatibility chance; the new BiomeChestDropChance setting is authoritative."), new AcceptableValueRange<float>(0f, 100f)));
            DeepNorthCreatureDropsEnabled = cfg.Bind("Angelic", "DeepNorthCreatureDropsEnabled", true, EternalLocalization.ConfigText("Legacy compatibility setting. Enables biome-based Angelic creature drops when true."));
            DeepNorthCreatureChance = cfg.Bind("Angelic", "DeepNorthCreatureDropChance", 0.25f, new ConfigDescription(EternalLocalization.ConfigText("Legacy compatibility chance; the new BiomeCreatureDropChance setting is authoritative."), new AcceptableValueRange<float>(0f, 100f)));
            PrefabNameTokens = cfg.Bind("Angelic", "DeepNorthEquipmentPrefabTokens", "DeepNorth,Deep_North", EternalLocalization.ConfigText("Legacy Deep North naming tokens; biome gear is now selected from each biome's equipment family."));
            GenericEquipmentFallback = cfg.Bind("Angelic", "DeepNorthUseGenericEquipmentIfNoMatch", false, EternalLocalization.ConfigText("Legacy setting retained for compatibility. Cross-biome generic equipment fallback is disabled."));
            BiomeChestEnabled = cfg.Bind("Angelic", "EnableBiomeChestDrops", true, EternalLocalization.ConfigText("DEFAULT ON. Generated loot chests in supported biomes can rarely contain Angelic equipment appropriate to that biome."));
            BiomeChestChance = cfg.Bind("Angelic", "BiomeChestDropChancePercent", 2f, new ConfigDescription(EternalLocalization.T("cfg.angelic.chest_chance", "Chance for an eligible generated loot chest to receive one biome-appropriate Angelic item."), new AcceptableValueRange<float>(0f, 100f)));
            BiomeCreatureEnabled = cfg.Bind("Angelic", "EnableBiomeCreatureDrops", true, EternalLocalization.ConfigText("DEFAULT ON. Creatures in supported biomes can rarely drop Angelic equipment appropriate to that biome."));
            BiomeCreatureChance = cfg.Bind("Angelic", "BiomeCreatureDropChancePercent", 1f, new ConfigDescription(EternalLocalization.T("cfg.angelic.creature_chance", "Chance for an eligible creature to drop one biome-appropriate Angelic item."), new AcceptableValueRange<float>(0f, 100f)));
            DropLevel = cfg.Bind("Angelic", "DropLevel", "Normal", new ConfigDescription(EternalLocalization.ConfigText("How often Angelic items drop. Normal = the two chances below (default 2% chest, 1% creature). More = 10% / 5%. Lots = 25% / 15%. PowerCreep = 50% for both (power creep, for testing). Also in the settings window under Difficulty."), new AcceptableValueList<string>(DropLevels)));
            EliteTopTierChance = cfg.Bind("Angelic", "EliteTopTierChancePercent", 15f, new ConfigDescription(EternalLocalization.T("cfg.angelic.elite_chance", "Chance for an eligible elite creature Angelic drop to be promoted to Nemesis-grade quality."), new AcceptableValueRange<float>(0f, 100f)));
        }
        /// <summary>
        /// Both postfixes use Priority.Last so they run after other postfixes on the same method,
        /// once the chest's default contents are filled. A method that cannot be found leaves only
        /// that drop path inactive.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            var add = AccessTools.Method(typeof(Container), "AddDefaultItems");
            if (add != null) harmony.SafePatch(add, postfix: new HarmonyMethod(typeof(AngelicDrops), nameof(ChestPostfix)) { priority = Priority.Last });
            else BrareViaPlugin.Log.LogWarning("AngelicDrops: Container.AddDefaultItems not found; biome chest drops unavailable.");
            // Creature drops hook CharacterDrop.OnDeath; animals and fish are filtered out in the postfix.
            var death = AccessTools.Method(typeof(CharacterDrop), "OnDeath");
            if (death != null) harmony.SafePatch(death, postfix: new HarmonyMethod(typeof(AngelicDrops), nameof(CreatureDeathPostfix)) { priority = Priority.Last });
            else BrareViaPlugin.Log.LogWarning("AngelicDrops: CharacterDrop.OnDeath not found; biome creature drops unavailable.");
            BrareViaPlugin.Log.LogInfo("AngelicDrops: biome-aware chest and non-animal creature loot enabled; Nemeses guarantee top-grade biome Angelic gear; elites have a configurable chance to match Nemesis grade; PoV remains optional.");
        }
        // Which biome a position lies in, by its generated biome name fragment.
        static string BiomeAt(Vector3 position)
        {
            // Any exception from world generation or the enum name gives null, and callers treat
            // null as "no supported biome".
            try
            {
                if (WorldGenerator.instance == null) return null;
                // Underscores and spaces are removed before matching, so an enum name such as
                // "Black_Forest" would still hit the "BlackForest" check.
                string name = WorldGenerator.instance.GetBiome(position).ToString()
                    .Replace("_", "").Replace(" ", "");
                // Fragments are tested in this fixed order, so a name containing several fragments
                // resolves to the first one listed. A name with none of them, such as an ocean
                // biome, returns null.
                if (name.IndexOf("Meadow", StringComparison.OrdinalIgnoreCase) >= 0) return "Meadows";
                if (name.IndexOf("BlackForest", StringComparison.OrdinalIgnoreCase) >= 0) return "BlackForest";
                if (name.IndexOf("Swamp", StringComparison.OrdinalIgnoreCase) >= 0) return "Swamp";
                if (name.IndexOf("Mountain", StringComparison.OrdinalIgnoreCase) >= 0) return "Mountain";
                if (name.IndexOf("Plains", StringComparison.OrdinalIgnoreCase) >= 0) return "Plains";
                if (name.IndexOf("Mistland", StringComparison.OrdinalIgnoreCase) >= 0) return "Mistlands";
                if (name.IndexOf("Ashland", StringComparison.OrdinalIgnoreCase) >= 0) return "Ashlands";
                if (name.IndexOf("DeepNorth", StringComparison.OrdinalIgnoreCase) >= 0) return "DeepNorth";
            }
            catch { }
            return null;
        }
        // An Eternal staff's quality follows the biome's place in the loot progression,
        // clamped to the staff's own maximum quality.
        static void ScaleEarlyStaff(ItemDrop.ItemData item, string biome)
        {
            try
            {
                // Exits before the staff checks on any missing data or biome, so an unusable item
                // keeps the quality it already has.
                if (item == null || item.m_dropPrefab == null || item.m_shared == null || string.IsNullOrEmpty(biome)) return;
                if (!item.m_dropPrefab.name.StartsWith("Eternal_Staff", StringComparison.Ordinal)) return;
                // A staff that cannot go above quality 1 has nothing to scale.
                if (item.m_shared.m_maxQuality <= 1) return;
                List<Heightmap.Biome> ladder = LootGate.Progression(out int _);
                // Compares the enum names from the ladder with the biome key string, so the key
                // must spell the enum name. If the biome is not on the ladder, the item keeps its
                // quality.
                int found = ladder.FindIndex(b => b.ToString().Equals(biome, StringComparison.OrdinalIgnoreCase));
                if (found < 0) return;
                // The rung index plus one becomes the quality. For example, index 3 gives quality
                // 4, which a staff with m_maxQuality 3 clamps down to 3.
                item.m_quality = Mathf.Clamp(found + 1, 1, item.m_shared.m_maxQuality);
            }
            catch { }
        }

        // Equipment candidates per biome, matched by internal prefab names against the biome's tokens
        // and cached for the current ObjectDB.
        static readonly Dictionary<string, List<GameObject>> CandidateCache = new Dictionary<string, List<GameObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records which ObjectDB instance filled CandidateCache. When ObjectDB.instance changes,
        /// the whole cache is discarded.
        /// </summary>
        static ObjectDB _candidateCacheDb;

        /// <summary>
        /// Returns a fresh copy every time, so callers can filter or change their list without
        /// touching the cached one. An unknown biome or a missing ObjectDB returns an empty list,
        /// and that result is not cached.
        /// </summary>
        static List<GameObject> BuildCandidates(string biome)
        {
            if (string.IsNullOrEmpty(biome) || !BiomeTokens.TryGetValue(biome, out var tokens)) return new List<GameObject>();
            ObjectDB db = ObjectDB.instance; if (db == null || db.m_items == null) return new List<GameObject>();
            // Clears the cache before the lookup, so items from an earlier ObjectDB instance can
            // never be returned.
            if (_candidateCacheDb != db) { CandidateCache.Clear(); _candidateCacheDb = db; }
            if (CandidateCache.TryGetValue(biome, out List<GameObject> cached)) return new List<GameObject>(cached);
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                ItemDrop itemDrop = go.GetComponent<ItemDrop>(); if (itemDrop?.m_itemData?.m_shared == null) continue;
                // A candidate must support an intrinsic Angelic stone. Otherwise Mark and the
                // stone gate checks later in the path would have nothing to work with.
                if (!AngelicItems.SupportsIntrinsicStone(itemDrop.m_itemData)) continue; // no Angelic stone available for this item; nothing to roll
                string n = go.name ?? string.Empty;
                var icons = itemDrop.m_itemData.m_shared.m_icons;
                // Prefabs without a first icon are skipped as well, so an Angelic item always has
                // something to show.
                if (icons == null || icons.Length == 0 || icons[0] == null) continue;
                // Skips prefabs whose names contain attack-like fragments (case-insensitive
                // substrings). A real item whose name contains, for instance, "claw" is excluded
                // too.
                if (n.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("_hit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("claw", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("bite", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("stomp", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("slam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("spit", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("_tail", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // "Bow" is matched exactly because as a substring it would also match BowFineWood,
                // BowHuntsman and every other bow in all biomes. Every other token is a substring
                // test, so "AxeIron" also picks up any longer name that contains it.
                if (tokens.Any(t => string.Equals(t, "Bow", StringComparison.OrdinalIgnoreCase)
                    ? string.Equals(n, "Bow", StringComparison.OrdinalIgnoreCase)
                    : n.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) found.Add(go);
            }
            // Distinct removes prefabs listed more than once in ObjectDB. Sorting by name keeps
            // the index order the same from one scan to the next.
            found = found.Distinct().OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase).ToList();
            // An empty result is cached too, so the warning below is logged only once per biome
            // for each ObjectDB instance.
            CandidateCache[biome] = found;
            BrareViaPlugin.Log.LogInfo("AngelicDrops: " + biome + " candidate scan found " + found.Count + " biome-appropriate equipment prefab(s).");
            if (found.Count == 0) BrareViaPlugin.Log.LogWarning("AngelicDrops: no " + biome + " equipment candidates matched. No unrelated-biome gear will be substituted; add that biome's prefab-name token if using custom gear.");
            return new List<GameObject>(found);
        }

        /// <summary>
        /// Returns the unfiltered Deep North list straight from BuildCandidates, without the stone
        /// gate check that the biome overload applies.
        /// </summary>
        internal static List<GameObject> FindCandidates() => BuildCandidates("DeepNorth");
        /// <summary>
        /// The gate filter runs on every call rather than being cached, so a change to a stone's
        /// gate setting takes effect on the next roll. Null entries and prefabs without an ItemDrop
        /// are dropped.
        /// </summary>
        internal static List<GameObject> FindCandidates(string biome) => BuildCandidates(biome).Where(c =>
        {
            ItemDrop idrop = c != null ? c.GetComponent<ItemDrop>() : null;
            return idrop != null && StoneOpenFor(idrop.m_itemData); }).ToList();

        // A corrupted stone's Angelic drop: the progression window's two biomes in random order first
        // (when loot progression is on), then the stone's own biome. True once one of them dropped an item.
        internal static bool DropForStone(Vector3 position, Heightmap.Biome stoneBiome)
        {
            try
            {
                List<string> attempts = new List<string>();
                if ((BrareViaPlugin.LootProgressionEnabled?.Value ?? false)
                    && LootGate.ProgressionWindow(out int wLower, out int wUpper))
                {
                    var ladder = LootGate.Progression(out _);
                    // Both window indices must be valid rungs on the current ladder. Otherwise
                    // only the stone's own biome is tried.
                    if (wLower >= 0 && wLower < ladder.Count && wUpper >= 0 && wUpper < ladder.Count)
                    {
                        // A coin flip picks which window biome goes first, and the other goes
                        // second. If wLower equals wUpper, the same biome is simply tried twice.
                        var first = UnityEngine.Random.value < 0.5f ? wLower : wUpper;
                        attempts.Add(ladder[first].ToString());
                        attempts.Add(ladder[first == wLower ? wUpper : wLower].ToString());
                    }
                }
                // The stone's own biome is always the last attempt, so it is still used when the
                // window biomes have no open candidates.
                attempts.Add(stoneBiome.ToString());
                foreach (string attempt in attempts)
                    if (TryCreateAngelicDrop(attempt, position + Vector3.up * 0.6f, "Corrupted Stone"))
                        return true;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicDrops stone: " + e.Message); }
            return false;
        }

        // True when the item's intrinsic Angelic rune's own stone gate allows it to be generated.
        internal static bool StoneOpenFor(ItemDrop.ItemData item)
        {
            // Keys outside the seven cases, or an unbound gate entry, leave gate null. The result
            // is then whatever StoneSense.Open returns for null.
            string gate = null, key = AngelicItems.IntrinsicStoneKey(item);
            switch (key)
            {
                case "eternal_stonesense": gate = StoneSense.Gate?.Value; break;
                case "eternal_ravenstone": gate = Flight.Gate?.Value; break;
                case "eternal_thrudrstone": gate = ThrudrStone.Gate?.Value; break;
                case "eternal_bifroststone": gate = BifrostStone.Gate?.Value; break;
                case "eternal_valkyriestone": gate = ValkyrieStone.Gate?.Value; break;
                case "eternal_nornstone": gate = NornStone.Gate?.Value; break;
                case "eternal_lokistone": gate = LokiStone.Gate?.Value; break;
            }
            return StoneSense.Open(gate, out _);
        }

        // Rolls one Angelic item from the biome's candidates and drops it at the position.
        static bool TryCreateAngelicDrop(string biome, Vector3 position, string sourceLabel, bool topTier = false)
        {
            // Uses the gate-filtered list, so items whose stone is closed are never picked.
            List<GameObject> candidates = FindCandidates(biome);
            if (candidates.Count == 0) return false;
            // Random.Range with int bounds excludes the upper bound, so each candidate has an
            // equal chance, from index 0 to Count - 1.
            GameObject chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            ItemDrop.ItemData item = AngelicItems.CloneSafe(chosen.GetComponent<ItemDrop>()?.m_itemData, chosen);
            // The clone must be successfully marked Angelic. Otherwise nothing is dropped and the
            // caller may try another biome.
            if (item == null || !AngelicItems.Mark(item)) return false;
            // Staff scaling runs before promotion, so for a top-tier roll the promoted vanilla
            // maximum quality replaces the biome-scaled quality.
            ScaleEarlyStaff(item, biome);
            if (topTier) PromoteToNemesisGrade(item);
            item.m_stack = 1;
            // A null result from DropItem counts as failure, so callers such as
            // CreatureDeathPostfix do not record the roll.
            if (ItemDrop.DropItem(item, 1, position, Quaternion.identity) == null) return false;
            BrareViaPlugin.Log.LogInfo("AngelicDrops: " + biome + " " + sourceLabel + " dropped Angelic " + chosen.name + " (" + AngelicItems.IntrinsicStoneKey(item) + ").");
            return true;
        }

        /// <summary>
        /// This reward has no chance roll. It always tries to drop promoted gear for the biome
        /// where the Nemesis died, 0.8 units above its position. It returns false if the biome is
        /// unsupported or no open candidate exists.
        /// </summary>
        internal static bool TryDropNemesisReward(Character defeated, string nemesisName, float chance)
        {
            try
            {
                if (defeated == null) return false;
                string biome = BiomeAt(defeated.transform.position);
                if (string.IsNullOrEmpty(biome)) return false;
                List<GameObject> candidates = FindCandidates(biome);
                if (candidates.Count == 0) return false;
                GameObject chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                ItemDrop.ItemData item = AngelicItems.CloneSafe(chosen.GetComponent<ItemDrop>()?.m_itemData, chosen);
                if (item == null || !AngelicItems.Mark(item)) return false;
                ScaleEarlyStaff(item, biome);
                PromoteToNemesisGrade(item);
                item.m_stack = 1;
                // The item gets a custom data dictionary if it has none, so the two Nemesis tags
                // below can always be written.
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[NemesisMarkerKey] = "1";
                // An empty name is recorded as "a Nemesis", so the source tag is never blank.
                item.m_customData[NemesisSourceKey] = string.IsNullOrEmpty(nemesisName) ? "a Nemesis" : nemesisName;
                if (ItemDrop.DropItem(item, 1, defeated.transform.position + Vector3.up * 0.8f, Quaternion.identity) == null) return false;
                BrareViaPlugin.Log.LogInfo("AngelicDrops: Nemesis " + nemesisName + " guaranteed top-grade Legendary " + biome + " Angelic gear " + chosen.name + ".");
                return true;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("AngelicDrops Nemesis reward skipped safely: " + e.Message); return false; }
        }

        /// <summary>
        /// Custom data keys written on Nemesis rewards: one holds the source name, the other is set
        /// to "1" as a marker.
        /// </summary>
        const string NemesisSourceKey = "eternal_nemesis_source";
        const string NemesisMarkerKey = "eternal_nemesis_legendary";

        static bool IsAnimalOrWildlife(string prefabName)
        {
            // An empty name is not treated as an animal, so such a creature remains eligible for
            // drops.
            if (string.IsNullOrEmpty(prefabName)) return false;
            if (AnimalPrefabs.Contains(prefabName)) return true;
            // Any prefab starting with "Fish", such as "Fish1" or "Fish_Pike", counts as wildlife.
            return prefabName.StartsWith("Fish", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A creature counts as elite when its ZDO has the "dt_elite" bool set or a non-empty
        /// "ed_mods" string. A missing or invalid net view, or any exception, counts as not elite.
        /// </summary>
        static bool IsEliteCreature(CharacterDrop drop)
        {
            try
            {
                ZNetView view = drop != null ? drop.GetComponent<ZNetView>() : null;
                // If the CharacterDrop object has no ZNetView of its own, the search falls back to
                // its parents.
                if (view == null && drop != null) view = drop.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) return false;
                ZDO zdo = view.GetZDO();
                if (zdo == null) return false;
                return zdo.GetBool("dt_elite", false) || !string.IsNullOrEmpty(zdo.GetString("ed_mods", ""));
            }
            catch { return false; }
        }

        /// <summary>
        /// Promotion needs existing custom data. On an item without it, this returns without
        /// changing quality, tier or affixes.
        /// </summary>
        static void PromoteToNemesisGrade(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_customData == null) return;
            // Top vanilla quality, the Legendary tier and a fresh affix roll.
            item.m_quality = Math.Max(1, Eternal.ExtraQuality.ExtraQualityFeature.VanillaMax(item.m_shared));
            AngelicRarity.ForceTier(item, "legendary");
            // The affix reroll happens before the value override below, so the override applies to
            // whatever affix the fresh roll leaves.
            AngelicAffixSlots.ResetCountAndRoll(item);
            // An existing affix value is raised to 30%, or 150% for utility items.
            string type = item.m_shared.m_itemType.ToString();
            string valueKey = null;
            float gradePercent = 30f;
            switch (type)
            {
                case "Weapon": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow":
                    valueKey = "eternal_angelic_affix_value"; break;
                case "Helmet": case "Chest": case "Legs": case "Shoulder":
                    valueKey = "eternal_angelic_armor_affix_value"; break;
                case "Shield":
                    valueKey = "eternal_angelic_shield_affix_value"; break;
                case "Utility":
                    valueKey = "eternal_angelic_utility_affix_value"; gradePercent = 150f; break;
            }
            // The value is written only when the key already exists, so promotion never adds an
            // affix value the roll did not produce. It is stored with invariant culture as, for
            // example, "30.0" or "150.0".
            if (!string.IsNullOrEmpty(valueKey) && item.m_customData.ContainsKey(valueKey))
                item.m_customData[valueKey] = gradePercent.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Each creature rolls once per biome; the marker is stored on its ZDO by the owner.
        const string CreatureRollPrefix = "eternal_angelic_biome_creature_";
        /// <summary>
        /// The full stamp is the prefix, the biome and the suffix, for example
        /// "eternal_angelic_biome_creature_Swamp_rolled".
        /// </summary>
        const string CreatureRollSuffix = "_rolled";

        /// <summary>
        /// Runs after every CharacterDrop.OnDeath call. It rolls CreaturePct for non-animal
        /// creatures in a supported biome and marks the creature's ZDO so the same creature is not
        /// rolled again for that biome.
        /// </summary>
        static void CreatureDeathPostfix(CharacterDrop __instance)
        {
            try
            {
                // An unbound enable entry counts as on. A percentage of 0 or less turns creature
                // drops off entirely.
                if (!(BiomeCreatureEnabled?.Value ?? true) || CreaturePct() <= 0f || __instance == null) return;
                if (IsAnimalOrWildlife(Utils.GetPrefabName(__instance.gameObject))) return;
                string biome = BiomeAt(__instance.transform.position);
                if (string.IsNullOrEmpty(biome)) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) view = __instance.GetComponentInParent<ZNetView>();
                // Only the owner of the creature's ZDO may roll. This keeps several peers from
                // each dropping an item for the same death, and only the owner can write the
                // stamp.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO(); if (zdo == null) return;
                string stamp = CreatureRollPrefix + biome + CreatureRollSuffix;
                if (zdo.GetBool(stamp, false)) return;
                // If the biome has no open candidates, the stamp is not set, so a later call can
                // still roll once candidates become available.
                if (FindCandidates(biome).Count == 0) return;
                // A failed roll still sets the stamp. For example, at 5% the threshold is 0.05,
                // and a Random.value of 0.3 stamps the creature with no drop.
                if (UnityEngine.Random.value > CreaturePct() / 100f) { zdo.Set(stamp, true); return; }
                // A second, independent roll applies only to elites. At the default 15, a value of
                // 0.15 or lower promotes the drop to Nemesis grade.
                bool topTier = IsEliteCreature(__instance) && UnityEngine.Random.value <= Mathf.Clamp01((EliteTopTierChance?.Value ?? 15f) / 100f);
                // The stamp is set only when the drop actually happens, so a failed clone, mark or
                // drop leaves the creature able to roll again.
                if (TryCreateAngelicDrop(biome, __instance.transform.position + Vector3.up * 0.6f, topTier ? "elite creature" : "creature", topTier)) zdo.Set(stamp, true);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicDrops creature: " + e); }
        }

        // A single random Angelic item for a cave reward chest's biome (chance permitting).
        internal static void AddToCaveChest(Container c, Heightmap.Biome biomeEnum)
        {
            try
            {
                // This single-biome overload sets no ZDO flag, so each call is a new roll at
                // ChestPct.
                if (c == null || c.GetInventory() == null || !(BiomeChestEnabled?.Value ?? true) || ChestPct() <= 0f) return;
                string biome = biomeEnum.ToString();
                List<GameObject> cand = FindCandidates(biome);
                // Candidates are checked before the chance roll, so a biome with no open
                // candidates never uses up a roll.
                if (cand == null || cand.Count == 0) return;
                if (UnityEngine.Random.value > ChestPct() / 100f) return;
                GameObject chosen = cand[UnityEngine.Random.Range(0, cand.Count)];
                ItemDrop.ItemData item = AngelicItems.CloneSafe(chosen.GetComponent<ItemDrop>()?.m_itemData, chosen);
                if (item == null || !AngelicItems.Mark(item)) return;
                ScaleEarlyStaff(item, biome);
                item.m_stack = 1;
                // The item goes straight into the chest's inventory instead of into the world, and
                // there is no displacement if the chest is full.
                c.GetInventory().AddItem(item);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicDrops cave chest: " + e); }
        }

        // A cave chest's Angelic reward: rolled at ChestPct() unless forced, starting at a random one of
        // the cave's biomes and falling back across the cave's own biomes only. A rolled item displaces
        // a non-Angelic one when the chest is full.
        internal static bool AddToCaveChest(Container c, System.Collections.Generic.IList<Heightmap.Biome> biomes, bool force)
        {
            try
            {
                if (c == null || c.GetInventory() == null || biomes == null || biomes.Count == 0
                    || !(BiomeChestEnabled?.Value ?? true)) return false;
                // force skips the enable-percentage check and the chance roll, so a forced chest
                // gets an item even when ChestPct is 0. Biome chest drops must still be enabled.
                if (!force && (ChestPct() <= 0f || UnityEngine.Random.value > ChestPct() / 100f)) return false;
                // The search starts at a random biome and wraps around. For example, with three
                // biomes and start 2, it tries indices 2, 0, then 1.
                int start = UnityEngine.Random.Range(0, biomes.Count);
                for (int k = 0; k < biomes.Count; k++)
                {
                    string biome = biomes[(start + k) % biomes.Count].ToString();
                    List<GameObject> cand = FindCandidates(biome);
                    if (cand == null || cand.Count == 0) continue;
                    GameObject chosen = cand[UnityEngine.Random.Range(0, cand.Count)];
                    ItemDrop.ItemData item = AngelicItems.CloneSafe(chosen.GetComponent<ItemDrop>()?.m_itemData, chosen);
                    // A failed clone or mark moves on to the cave's next biome instead of giving
                    // up.
                    if (item == null || !AngelicItems.Mark(item)) continue;
                    ScaleEarlyStaff(item, biome);
                    item.m_stack = 1;
                    Inventory inv = c.GetInventory();
                    if (!inv.AddItem(item))
                    {
                        // The chest is full: displace the last non-Angelic item.
                        ItemDrop.ItemData displace = null;
                        var contents = inv.GetAllItems();
                        // Scans from the end of the inventory, so the most recently listed
                        // non-Angelic item is removed first. Angelic items are never displaced.
                        for (int i = contents.Count - 1; i >= 0; i--)
                            if (contents[i] != null && !AngelicItems.IsAngelic(contents[i])) { displace = contents[i]; break; }
                        // If no slot can be freed or re-adding fails, this biome's item is dropped
                        // and the next biome gets a fresh pick.
                        if (displace == null || !inv.RemoveItem(displace) || !inv.AddItem(item)) continue;
                    }
                    BrareViaPlugin.Log.LogInfo(
                        $"AngelicDrops: cave chest got {biome} Angelic {chosen.name}{(force ? " (the cave's certain one)." : ".")}");
                    // Returns as soon as one item is placed, so a cave chest receives at most one
                    // Angelic item per call.
                    return true;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicDrops cave chest: " + e); }
            return false;
        }

        // Generated loot chests outside caves get one roll each at ChestPct(). A chest at a portal site
        // takes its biome from the player's progression when enabled, and the first such chest per
        // 300m cell, then at most one every 10 minutes, gets a certain Angelic item.
        static void ChestPostfix(Container __instance)
        {
            try
            {
                // Only chests with a non-empty default drop table are considered, which limits
                // this to generated loot chests.
                if (!(BiomeChestEnabled?.Value ?? true) || __instance == null || __instance.GetInventory() == null
                    || __instance.m_defaultItems == null || __instance.m_defaultItems.m_drops == null
                    || __instance.m_defaultItems.m_drops.Count == 0 || ChestPct() <= 0f) return;
                Vector3 p = __instance.transform.position;
                if (ScaryCaveSkyDungeon.IsInCave(p)) return; // caves have their own dedicated chest
                // Portal-site chests are handled differently: their biome can come from loot
                // progression, they share one ZDO key across biomes, and they are eligible for the
                // guaranteed item.
                bool site = EndlessPortal.IsSite(p);
                string biome = null;
                if (site)
                {
                    if ((BrareViaPlugin.LootProgressionEnabled?.Value ?? false)
                        && LootGate.TryPickProgressionBiome(out var picked))
                        biome = picked.ToString();
                }
                // If no progression biome was picked, or the chest is not at a portal site, the
                // chest's actual position decides the biome.
                if (string.IsNullOrEmpty(biome)) biome = BiomeAt(p);
                if (string.IsNullOrEmpty(biome)) return;
                // Returns before the ZDO is stamped, so a biome with no open candidates does not
                // use up this chest's roll.
                if (FindCandidates(biome).Count == 0) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the ZDO owner rolls and writes the flag, so one peer decides each chest.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO(); if (zdo == null) return;
                // Site chests use a single key, so one roll covers them whatever biome progression
                // picks next time. Other chests get one roll per biome key.
                string key = site
                    ? "eternal_angelic_biome_chest_window_rolled"
                    : "eternal_angelic_biome_chest_" + biome + "_rolled";
                if (zdo.GetBool(key, false)) return;
                bool guaranteed = false;
                // Packs the 300 m cell's x index into the high 32 bits and XORs in the z index as
                // an unsigned low word. For example, p = (650, y, -10) gives x cell 2 and z cell
                // -1, so the key is (2 << 32) ^ 0xFFFFFFFF = 0x2FFFFFFFF.
                long cell = (long)Mathf.Floor(p.x / 300f) << 32 ^ (uint)(int)Mathf.Floor(p.z / 300f);
                if (site)
                {
                    // A cell qualifies the first time it is seen, or once more than 600 seconds of
                    // Time.time have passed since its last guaranteed chest.
                    if (!_guaranteed.TryGetValue(cell, out float last) || (UnityEngine.Time.time - last) > 600f)
                    {
                        // The timestamp is claimed before placement, so other chests in the same
                        // cell do not also get a guaranteed item while this one is being filled.
                        _guaranteed[cell] = UnityEngine.Time.time;
                        guaranteed = true;
                    }
                }
                // An unguaranteed chest that misses its roll is still stamped, so it can never
                // roll again.
                if (!guaranteed && UnityEngine.Random.value > ChestPct() / 100f) { zdo.Set(key, true); return; }
                // Asks for the gate-filtered list again just before the pick instead of reusing
                // the earlier count check.
                var cand = FindCandidates(biome);
                GameObject chosen = cand[UnityEngine.Random.Range(0, cand.Count)];
                ItemDrop.ItemData item = AngelicItems.CloneSafe(chosen.GetComponent<ItemDrop>()?.m_itemData, chosen);
                if (item == null || !AngelicItems.Mark(item)) return;
                ScaleEarlyStaff(item, biome);
                item.m_stack = 1;
                // A full chest is not stamped, so a later AddDefaultItems call on it can roll
                // again.
                if (!__instance.GetInventory().AddItem(item))
                {
                    if (guaranteed) _guaranteed.Remove(cell); // full chest: retry promptly
                    return;
                }
                // The stamp is written only after the item is in the inventory, which makes a
                // chest that actually received its item final.
                zdo.Set(key, true);
                BrareViaPlugin.Log.LogInfo(
                    $"AngelicDrops: added {biome} Angelic {chosen.name}{(guaranteed ? " to generated chest (the dungeon's certain one)." : " to generated chest.")}");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicDrops chest: " + e); }
        }

        /// <summary>
        /// Maps the packed 300 m cell key to the Time.time of its last guaranteed site chest. Being
        /// a static in-memory dictionary, it is kept per process, is not shared between peers, and
        /// starts empty on each launch.
        /// </summary>
        static readonly Dictionary<long, float> _guaranteed = new Dictionary<long, float>();
    }
}
