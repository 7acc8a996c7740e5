using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Make the creatures that spawners at dungeon sites produce match the nearby player's
    /// gear power: the spawner's prefab is retargeted to a creature of the power tier (limited
    /// to the dungeon's biome, or a dungeon rule), sometimes an elite, and its levels become
    /// the level for that power.
    /// </summary>
    internal static class EndlessSpawns
    {
        /// <summary>
        /// Set by SpawnPrefix and read once by SpawnPostfix for the same Spawn call, so only a
        /// spawn that passed the site checks is handed on, with the power it was scaled for.
        /// </summary>
        static bool _lastWasSite;
        static float _lastPower;

        // --- Power-tier creatures ("SpawnTiers" setting) ----------------------------------
        private struct Tier { public float Min; public string[] Names; }
        /// <summary>
        /// Cache of parsed tiers, valid while the SpawnTiers text equals _tiersSource.
        /// </summary>
        static List<Tier> _tiers;
        static string _tiersSource;
        static ConfigEntry<int> _lvlPer;
        static float _nextPowerLog;
        /// <summary>Minimum creature level from the player's character level (the higher of a
        /// Path of Valheiman level and the Eternal character level): one extra level per
        /// LevelPerPlayerLevels levels, 0 = off.</summary>
        internal static int PlayerLevelFloor()
        {
            try
            {
                // Bound lazily on first use, so the setting appears in the config file once any
                // creature level is asked for.
                if (_lvlPer == null) _lvlPer = BrareViaPlugin.Instance.Config.Bind("Dungeon", "LevelPerPlayerLevels", 40,
                    new ConfigDescription("Creatures in cave and brarevia get one more level for every this many levels of your character (the higher of your Path of Valheiman and Eternal levels): 40 = level 250 meets level 7. 0 = off.",
                    new AcceptableValueRange<int>(0, 500)));
                // 0 turns the floor off; 1 is the lowest level and never raises anything.
                if (_lvlPer.Value <= 0) return 1;
                int pl = Difficulty.PlayerLevel();
                // Example: 40 levels per step and player level 250 give 1 + 250 / 40 = 1 + 6 = 7.
                // The result is capped at MaxCreatureLevel.
                return Mathf.Clamp(1 + pl / _lvlPer.Value, 1, BrareViaPlugin.MaxCreatureLevel.Value);
            }
            catch { return 1; }
        }
        /// <summary>The level a creature spawns at: the base level for the power, never below
        /// the player-level floor.</summary>
        internal static int LevelFor(float power)
        {
            int lvl = Difficulty.BaseLevel(power, true);
            lvl = Mathf.Max(lvl, PlayerLevelFloor());
            // ExtraStar adds one level but never goes past MaxCreatureLevel.
            if (BrareViaPlugin.ExtraStar.Value) lvl = Mathf.Min(BrareViaPlugin.MaxCreatureLevel.Value, lvl + 1);
            return lvl;
        }
        // The home biome of each creature, used to keep a dungeon's creatures to its own biome.
        internal static readonly Dictionary<string, Heightmap.Biome> CreatureBiome = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase)
        {
            {"Greyling",Heightmap.Biome.Meadows},{"Neck",Heightmap.Biome.Meadows},{"Boar",Heightmap.Biome.Meadows},{"Deer",Heightmap.Biome.Meadows},
            {"Greydwarf",Heightmap.Biome.BlackForest},{"Greydwarf_Elite",Heightmap.Biome.BlackForest},{"Greydwarf_Shaman",Heightmap.Biome.BlackForest},{"Troll",Heightmap.Biome.BlackForest},{"Skeleton",Heightmap.Biome.BlackForest},{"Ghost",Heightmap.Biome.BlackForest},
            {"Draugr",Heightmap.Biome.Swamp},{"Draugr_Elite",Heightmap.Biome.Swamp},{"Blob",Heightmap.Biome.Swamp},{"BlobElite",Heightmap.Biome.Swamp},{"Leech",Heightmap.Biome.Swamp},{"Abomination",Heightmap.Biome.Swamp},{"Surtling",Heightmap.Biome.Swamp},
            {"Wolf",Heightmap.Biome.Mountain},{"Fenring",Heightmap.Biome.Mountain},{"Fenring_Cultist",Heightmap.Biome.Mountain},{"StoneGolem",Heightmap.Biome.Mountain},{"Drake",Heightmap.Biome.Mountain},{"Ulv",Heightmap.Biome.Mountain},{"Bat",Heightmap.Biome.Mountain},
            {"Deathsquito",Heightmap.Biome.Plains},{"Goblin",Heightmap.Biome.Plains},{"GoblinBrute",Heightmap.Biome.Plains},{"GoblinShaman",Heightmap.Biome.Plains},{"Lox",Heightmap.Biome.Plains},{"Growth",Heightmap.Biome.Plains},
            {"Seeker",Heightmap.Biome.Mistlands},{"SeekerBrute",Heightmap.Biome.Mistlands},{"SeekerBrood",Heightmap.Biome.Mistlands},{"Gjall",Heightmap.Biome.Mistlands},{"Tick",Heightmap.Biome.Mistlands},{"Dverger",Heightmap.Biome.Mistlands},{"DvergerMage",Heightmap.Biome.Mistlands},{"DvergerArbalest",Heightmap.Biome.Mistlands},
            {"Charred_Melee",Heightmap.Biome.AshLands},{"Charred_Archer",Heightmap.Biome.AshLands},{"Charred_Mage",Heightmap.Biome.AshLands},{"Charred_Twitcher",Heightmap.Biome.AshLands},{"Asksvin",Heightmap.Biome.AshLands},{"FallenValkyrie",Heightmap.Biome.AshLands},{"Morgen",Heightmap.Biome.AshLands},
            {"Elaking",Heightmap.Biome.DeepNorth},{"ElakingLantern",Heightmap.Biome.DeepNorth},{"ElakingMole",Heightmap.Biome.DeepNorth},{"Greydwarf_Frozen",Heightmap.Biome.DeepNorth},{"Greydwarf_Shaman_Frozen",Heightmap.Biome.DeepNorth},
            {"Skeleton_DeepNorth",Heightmap.Biome.DeepNorth},{"JotunWitch",Heightmap.Biome.DeepNorth},{"JotunWarrior",Heightmap.Biome.DeepNorth},{"JotunWarriorDualWield",Heightmap.Biome.DeepNorth},{"BlobMork",Heightmap.Biome.DeepNorth},{"BlobMorkMini",Heightmap.Biome.DeepNorth},{"Barka",Heightmap.Biome.DeepNorth},
        };
        /// <summary>Parse the SpawnTiers setting ("min:name,name;..."), sorted by minimum
        /// power; it is parsed again only when the setting changes.</summary>
        private static List<Tier> Tiers()
        {
            var src = BrareViaPlugin.SpawnTiers.Value;
            // A changed setting is parsed again on the next call, with no restart needed.
            if (_tiers != null && src == _tiersSource) return _tiers;
            _tiersSource = src;
            _tiers = new List<Tier>();
            foreach (var part in src.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first colon only. Entries with no colon or an unreadable minimum
                // are skipped, and tiers with no names are dropped.
                var kv = part.Split(new[] { ':' }, 2);
                if (kv.Length != 2) continue;
                // The invariant culture makes "12.5" parse the same on every system locale.
                if (!float.TryParse(kv[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var min)) continue;
                var names = kv[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                if (names.Length > 0) _tiers.Add(new Tier { Min = min, Names = names });
            }
            // OrderBy is stable, so tiers with the same minimum keep their setting order. The pick
            // loops then take the later of them.
            _tiers = _tiers.OrderBy(t => t.Min).ToList();
            return _tiers;
        }

        public static void Apply(Harmony h)
        {
            var spawn = AccessTools.Method(typeof(CreatureSpawner), "Spawn");
            if (spawn == null)
            {
                BrareViaPlugin.Log.LogError("CreatureSpawner.Spawn not found; gear-based spawns disabled.");
                return;
            }
            h.SafePatch(spawn, new HarmonyMethod(typeof(EndlessSpawns).GetMethod(nameof(SpawnPrefix), BindingFlags.Static | BindingFlags.NonPublic)));
            // Hand the spawned creature to other modifier mods; a missing postfix is only a warning.
            try { h.SafePatch(spawn, null, new HarmonyMethod(typeof(EndlessSpawns).GetMethod(nameof(SpawnPostfix), BindingFlags.Static | BindingFlags.NonPublic))); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Spawn hand-off to other modifier mods unavailable: " + e.Message); }
        }

        /// <summary>The creatures of a biome for this power's tier; falls back to any creature
        /// of the biome except deer and boar, and keeps only prefabs the game knows.</summary>
        internal static string[] CreaturesFor(float power, Heightmap.Biome biome)
        {
            string[] names = new string[0];
            var tiers = Tiers();
            if (tiers.Count > 0)
            {
                // A power below every minimum still gets the lowest tier. Example: minimums 0, 20
                // and 40 with power 25 pick the 20 tier.
                Tier pick = tiers[0];
                foreach (var t in tiers) if (t.Min <= power) pick = t;
                names = pick.Names;
            }
            // Names missing from CreatureBiome never pass this filter.
            var byBiome = names.Where(n => CreatureBiome.TryGetValue(n, out var b) && b == biome).ToArray();
            if (byBiome.Length == 0)
                byBiome = CreatureBiome.Where(kv => kv.Value == biome && kv.Key != "Deer" && kv.Key != "Boar").Select(kv => kv.Key).ToArray();
            // With no ZNetScene yet, this always returns an empty array.
            return byBiome.Where(n => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(n) != null).ToArray();
        }

        static void SpawnPostfix(object __result)
        {
            try
            {
                // Cleared before use so a later Spawn without a site prefix cannot reuse this
                // power.
                if (!_lastWasSite) return;
                _lastWasSite = false;
                var netView = __result as ZNetView;
                var go = netView != null ? netView.GetComponent<Character>() : null;
                if (go != null) ModCompat.Notify(go, "Creature", _lastPower, Utils.GetPrefabName(go.gameObject));
                if (netView != null) FixedDungeonLife.OnCreatureSpawned(netView);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Spawn hand-off failed: " + e.Message); }
        }

        static float _nextNoThemeWarn;

        static void SpawnPrefix(CreatureSpawner __instance)
        {
            try
            {
                // Reset first so that every early return leaves the postfix with nothing to do.
                _lastWasSite = false;
                if (__instance == null) return;

                // A spawner still pointing at a ShadowPerson prefab is redirected to a skeleton.
                if (__instance.m_creaturePrefab != null && __instance.m_creaturePrefab.name.StartsWith("ShadowPerson", StringComparison.OrdinalIgnoreCase))
                {
                    var safe = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Skeleton_DeepNorth") : null;
                    if (safe == null && ZNetScene.instance != null) safe = ZNetScene.instance.GetPrefab("Skeleton");
                    if (safe != null) __instance.m_creaturePrefab = safe;
                    else
                    {
                        BrareViaPlugin.Log.LogWarning("Blocked broken ShadowPerson spawn; no safe skeleton fallback prefab was available.");
                        return;
                    }
                }

                if (!BrareViaPlugin.SpawnScaling.Value) return;

                var loc = __instance.transform.position;
                if (!EndlessPortal.IsSite(loc)) return;
                // Dungeon life timers are set before scaling, so they apply even when the tier
                // steps below pick nothing.
                FixedDungeonLife.SetTimer(__instance);
                FixedDungeonLife.OnSpawnerSpawning(__instance);

                var power = Difficulty.PowerOf(Player.GetClosestPlayer(loc, 80f));
                // Set before the tier steps, so the postfix still hands on the creature if a later
                // step throws.
                _lastWasSite = true; _lastPower = power;

                var tiers = Tiers();
                if (tiers.Count > 0 && ZNetScene.instance != null)
                {
                    // The highest tier the power reaches.
                    Tier pick = tiers[0];
                    foreach (var t in tiers) if (t.Min <= power) pick = t;
                    var names = pick.Names;

                    var lootDungeon = DungeonRegistry.Find(loc, 300f);
                    Heightmap.Biome lootBiome;
                    bool lootThemeKnown = DungeonTheme.TryGet(loc, lootDungeon, out lootBiome);

                    // Dungeon rules: SpawnCreatures overrides the creature pool, SpawnElites the elite pool.
                    var dunCreatures = DungeonTheme.RuleFor(BrareViaPlugin.DungeonCreatures.Value, loc, lootDungeon);
                    var dunElites    = DungeonTheme.RuleFor(BrareViaPlugin.DungeonElites.Value, loc, lootDungeon);

                    if (dunCreatures != null)
                    {
                        // Intersect the rule with the tier for this power, or use the rule as it is.
                        var hit = dunCreatures.Where(n => pick.Names.Contains(n, StringComparer.OrdinalIgnoreCase)).ToArray();
                        // If the rule shares no name with this tier, the whole rule is used
                        // whatever the power.
                        names = hit.Length > 0 ? hit : dunCreatures;
                    }
                    else if (BrareViaPlugin.OneBiomePerDungeon.Value)
                    {
                        // Key off the dungeon's themed biome; if it is unknown, keep the rooms' own creatures.
                        if (!lootThemeKnown)
                        {
                            // Warn at most about twice a minute.
                            if (Time.time >= _nextNoThemeWarn)
                            {
                                _nextNoThemeWarn = Time.time + Jit.Of(30f);
                                BrareViaPlugin.Log.LogWarning("Spawns: could not tell the biome of dungeon '" + (lootDungeon != null ? lootDungeon.name : "?") + "'; keeping the rooms' own creatures.");
                            }
                            // No names means no normal pick, so the room's prefab stays unless an
                            // elite replaces it.
                            names = new string[0];
                        }
                        else
                        {
                            // Unlike CreaturesFor, this fallback keeps Deer and Boar and is not
                            // limited to known prefabs. An unknown name is caught by the prefab
                            // lookup below.
                            var byBiome = pick.Names.Where(n => CreatureBiome.TryGetValue(n, out var b) && b == lootBiome).ToArray();
                            if (byBiome.Length == 0)
                                byBiome = CreatureBiome.Where(kv => kv.Value == lootBiome).Select(kv => kv.Key).ToArray();
                            names = byBiome;
                        }
                    }

                    // Range(int, int) excludes its upper bound, so every index is valid.
                    var prefabName = names.Length > 0 ? names[UnityEngine.Random.Range(0, names.Length)] : null;

                    // Elite overlay: with EliteChance, replace the pick with one from the elite pool.
                    GameObject elitePrefab = null;
                    // A rule list is joined here and split again below, so both sources go through
                    // one parser.
                    var elitePool = dunElites != null ? string.Join(",", dunElites)
                        : lootThemeKnown ? EndlessBosses.PoolFor(lootBiome.ToString())
                        : null;
                    // An explicit elite pool applies even when the dungeon's biome is unknown.
                    if ((dunElites != null || lootThemeKnown) && BrareViaPlugin.EliteChance.Value > 0f
                        && UnityEngine.Random.value < BrareViaPlugin.EliteChance.Value)
                    {
                        var poolNames = (elitePool ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                        if (poolNames.Length > 0)
                        {
                            var en = poolNames[UnityEngine.Random.Range(0, poolNames.Length)];
                            var ep = ZNetScene.instance.GetPrefab(en);
                            // An elite name with no prefab leaves the normal pick in place.
                            if (ep != null) { prefabName = en; elitePrefab = ep; }
                        }
                    }
                    if (elitePrefab == null && prefabName != null) elitePrefab = ZNetScene.instance.GetPrefab(prefabName);

                    // If no prefab is found, the spawner keeps its own prefab.
                    if (elitePrefab != null) __instance.m_creaturePrefab = elitePrefab;
                    else if (prefabName != null) BrareViaPlugin.Log.LogWarning("Spawn tier prefab '" + prefabName + "' not found; keeping the room's default.");
                }

                // The level for the power, never below the player-level floor.
                var maxLevel = Mathf.Max(Difficulty.BaseLevel(power, true), PlayerLevelFloor());
                // The same level as LevelFor, worked out inline.
                if (BrareViaPlugin.ExtraStar.Value) maxLevel = Mathf.Min(BrareViaPlugin.MaxCreatureLevel.Value, maxLevel + 1);

                // The log is limited to about once a minute, with jitter.
                if (Time.time >= _nextPowerLog)
                {
                    _nextPowerLog = Time.time + Jit.Of(60f);
                    // Stars are level minus one. Example: maxLevel 5 logs levels 4-5 and stars
                    // 3-4.
                    BrareViaPlugin.Log.LogInfo(
                        string.Format("Spawns: power {0:0.00} ({1}) -> creature level {2}-{3}",
                            power, Difficulty.LastBreakdown, Mathf.Max(1, maxLevel - 1), maxLevel) +
                        string.Format(" (stars {0}-{1}), '{2}'.",
                            Mathf.Max(1, maxLevel - 1) - 1, maxLevel - 1,
                            __instance.m_creaturePrefab != null ? __instance.m_creaturePrefab.name : "?"));
                }

                // Spawn at one level below the target up to the target.
                var trav = HarmonyLib.Traverse.Create(__instance);
                // Example: maxLevel 1 gives 1-1, since the minimum never goes below 1.
                trav.Field("m_minLevel").SetValue(Mathf.Max(1, maxLevel - 1));
                trav.Field("m_maxLevel").SetValue(maxLevel);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Gear-based spawn failed: " + e.Message); }
        }
    }
}
