/*
 * Builds a plan for one cave (a power value and an ordered list of reachable biomes) and uses it
 * to pick biomes and creatures, decide whether creatures fit a room, set up spawned creatures and
 * fill treasure chests. MakePlan runs first, and its Plan is then passed to the pickers, to
 * Prepare and to FillPlain. FillPlain sets the plan's AngelicGiven flag, so only the first chest
 * filled for a plan forces an Angelic item. Spawned creatures are tagged through ZDO keys and held
 * at their level by a coroutine, and flyers get a component that caps their height. Prefab sizes
 * and the Ashlands chest lookup are cached in static fields for the rest of the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    static class CaveLife
    {
        /// <summary>
        /// Power scales creature levels, tuning and loot amounts, and Frontier is the biome used
        /// for boss rooms. In Biomes, later entries get more weight in PickBiome and are the only
        /// ones PickRecent and LootPool use. AngelicGiven turns true once the first chest is filled
        /// from this plan.
        /// </summary>
        internal sealed class Plan
        {
            public float Power;
            public Heightmap.Biome Frontier;
            public List<Heightmap.Biome> Biomes = new List<Heightmap.Biome>();
            public bool AngelicGiven;
        }

        internal static Plan Current;
        /// <summary>
        /// These counters only throttle log output.
        /// </summary>
        static int _levelsSet, _levelsReset;

        /// <summary>
        /// Keyed by prefab name, so prefabs that share a name share one size. Entries are never
        /// removed.
        /// </summary>
        static readonly Dictionary<string, Vector2> _sizes = new Dictionary<string, Vector2>();

        static GameObject _ashChest;
        /// <summary>
        /// Once set, a null _ashChest means the search found nothing, and it is returned without
        /// searching again.
        /// </summary>
        static bool _ashLooked;

        internal static Plan MakePlan()
        {
            var plan = new Plan();
            // If reading the local player's power throws, the configured fallback power is used
            // instead.
            try { plan.Power = Difficulty.PowerOf(Player.m_localPlayer); }
            catch { plan.Power = BrareViaPlugin.FallbackPower.Value; }
            // A pending timed cave boosts power once, capped at 1.5, and clears the flag so the
            // next plan is not boosted. Example: 1.2 with a multiplier of 1.5 gives 1.8, which is
            // capped to 1.5.
            if (TimedCave.Pending)
            {
                float before = plan.Power;
                plan.Power = Mathf.Min(1.5f, plan.Power * TimedCave.PowerMultiplier());
                TimedCave.Pending = false;
                BrareViaPlugin.Log.LogInfo($"Cave: Rift level {TimedCave.Level}, power {before:0.00} -> {plan.Power:0.00}.");
            }
            // If this throws, Biomes keeps the empty list from the field initializer, so the check
            // below returns null.
            try { plan.Biomes = LootGate.ReachableBiomes(out plan.Frontier); }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Cave: could not read the world's boss keys: " + e.Message);
            }
            // Callers get no plan at all when no biome is reachable.
            if (plan.Biomes.Count == 0)
                return null;
            BrareViaPlugin.Log.LogInfo($"Cave: power {plan.Power:0.00} ({Difficulty.LastBreakdown}); biomes from the world's keys: "
                + string.Join(", ", plan.Biomes.Select(b => b.ToString()).ToArray())
                + $"; boss rooms use {plan.Frontier}; chest loot from "
                + string.Join(", ", LootPool(plan).Select(b => b.ToString()).ToArray()) + ".");
            return plan;
        }

        /// <summary>
        /// Picks one of the last two biomes with equal chance, because rng.Next(0, 2) yields 0 or
        /// 1. With three biomes the index is 1 or 2. With one biome or none, Frontier is returned.
        /// </summary>
        internal static Heightmap.Biome PickRecent(Plan plan, System.Random rng)
        {
            int n = plan.Biomes.Count;
            if (n <= 1) return plan.Frontier;
            return plan.Biomes[n - 2 + rng.Next(0, 2)];
        }

        /// <summary>
        /// Biome i gets weight 1 + i × bias, so later biomes come up more often. Example with bias
        /// 0.5 and three biomes: the weights are 1, 1.5 and 2, for a total of 4.5. A roll of 2.0
        /// drops to 1.0 and then to −0.5, so index 1 is chosen.
        /// </summary>
        internal static Heightmap.Biome PickBiome(Plan plan, System.Random rng)
        {
            float bias = BrareViaPlugin.LootNewerBiomeBias.Value;
            float total = 0f;
            for (int i = 0; i < plan.Biomes.Count; i++)
                total += 1f + i * bias;
            float roll = (float)rng.NextDouble() * total;
            for (int i = 0; i < plan.Biomes.Count; i++)
            {
                roll -= 1f + i * bias;
                if (roll <= 0f) return plan.Biomes[i];
            }
            // Reached only if float rounding leaves the roll just above zero after the last
            // subtraction.
            return plan.Biomes[plan.Biomes.Count - 1];
        }

        static bool Exists(string prefab)
        {
            // True only when the scene is loaded and knows the prefab.
            return ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null;
        }

        /// <summary>
        /// For elites, the EndlessBosses comma list is tried first (trimmed, keeping only prefabs
        /// that exist), then the CorruptedStones elite list. Otherwise, or when both are empty, the
        /// normal creature list for this power and biome is used. name is null when nothing was
        /// chosen; it still holds the chosen name when GetPrefab then returns null.
        /// </summary>
        internal static GameObject PickMob(Plan plan, Heightmap.Biome biome, bool elite, System.Random rng, out string name)
        {
            name = null;
            if (ZNetScene.instance == null) return null;

            string[] pool = null;
            if (elite)
            {
                string owned = EndlessBosses.PoolFor(biome.ToString()) ?? "";
                string[] mine = owned.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0 && Exists(s)).ToArray();
                if (mine.Length == 0)
                    mine = CorruptedStones.ListFor(CorruptedStones.Elites, biome);
                if (mine.Length > 0)
                    pool = mine;
            }
            if (pool == null || pool.Length == 0)
                pool = EndlessSpawns.CreaturesFor(plan.Power, biome);
            if (pool.Length == 0) return null;

            name = pool[rng.Next(0, pool.Length)];
            return ZNetScene.instance.GetPrefab(name);
        }

        internal enum Bulk { Normal, Big, Huge }

        /// <summary>
        /// Matches substrings of the lower-cased name. Huge is tested first, so "elakingmole"
        /// counts as Huge even though it also contains the Big key "elaking". Example: "Troll"
        /// becomes "troll", which is Huge.
        /// </summary>
        internal static Bulk BulkOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return Bulk.Normal;
            string n = prefab.ToLowerInvariant();
            foreach (string b in new[] { "abomination", "troll", "stonegolem", "gjall", "lox", "elakingmole",
                "jotunwarrior", "morgen", "serpent", "dragon", "goblinking", "gdking", "bonemass", "moder", "fader" })
                if (n.Contains(b)) return Bulk.Huge;
            foreach (string b in new[] { "bjorn", "bear", "brute", "greydwarf_elite", "draugr_elite", "fenring_cultist",
                "asksvin", "fallenvalkyrie", "elaking", "charred_melee", "blobelite", "growth", "ulv", "drake" })
                if (n.Contains(b)) return Bulk.Big;
            return Bulk.Normal;
        }

        /// <summary>
        /// hugeLeft is a budget shared across calls and drops only when a Huge creature is
        /// accepted. Example: with footprint 30 and height 12, a Huge creature is refused (it needs
        /// 34), a Big one is accepted (it needs 20 and 8), and a Normal one needs only a footprint
        /// of 12.
        /// </summary>
        internal static bool FitsRoom(string prefab, float footprint, float height, ref int hugeLeft)
        {
            Bulk b = BulkOf(prefab);
            if (b == Bulk.Huge)
            {
                if (footprint < 34f || height < 10f || hugeLeft <= 0) return false;
                hugeLeft--;
                return true;
            }
            if (b == Bulk.Big) return footprint >= 20f && height >= 8f;
            return footprint >= 12f;
        }

        /// <summary>
        /// x is the widest horizontal extent and y the tallest height over all non-trigger capsule,
        /// box and sphere colliders, inactive children included, scaled by the absolute lossy
        /// scale. Other collider types are ignored. If an exception stops the loop, the partial
        /// values are still cached.
        /// </summary>
        internal static Vector2 SizeOf(GameObject prefab)
        {
            if (prefab == null) return Vector2.zero;
            if (_sizes.TryGetValue(prefab.name, out Vector2 cached)) return cached;
            float width = 0f, height = 0f;
            try
            {
                foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger) continue;
                    Vector3 s = c.transform.lossyScale;
                    var cap = c as CapsuleCollider;
                    if (cap != null)
                    {
                        width = Mathf.Max(width, cap.radius * 2f * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)));
                        // A capsule is never shorter than its diameter, so the larger of height
                        // and diameter is used.
                        height = Mathf.Max(height, Mathf.Max(cap.height, cap.radius * 2f) * Mathf.Abs(s.y));
                        continue;
                    }
                    var box = c as BoxCollider;
                    if (box != null)
                    {
                        width = Mathf.Max(width, Mathf.Max(box.size.x * Mathf.Abs(s.x), box.size.z * Mathf.Abs(s.z)));
                        height = Mathf.Max(height, box.size.y * Mathf.Abs(s.y));
                        continue;
                    }
                    var sph = c as SphereCollider;
                    if (sph != null)
                    {
                        float d = sph.radius * 2f * Mathf.Max(new[] { Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z) });
                        width = Mathf.Max(width, d);
                        height = Mathf.Max(height, d);
                    }
                }
            }
            catch { }
            var result = new Vector2(width, height);
            _sizes[prefab.name] = result;
            return result;
        }

        /// <summary>
        /// A prefab with no measurable colliders always fits. Otherwise it needs 1.5 of headroom
        /// and a hall three times its width. Example: a size of (2, 3) in a hall 8 wide and 4 high
        /// fails, because 3 + 1.5 = 4.5 is more than 4.
        /// </summary>
        internal static bool FitsBySize(GameObject prefab, float hallWidth, float hallHeight)
        {
            Vector2 size = SizeOf(prefab);
            if (size.x <= 0f && size.y <= 0f) return true;
            return size.y + 1.5f <= hallHeight && size.x * 3f <= hallWidth;
        }

        /// <summary>
        /// Only listed names count as tall, and only in halls lower than 9.
        /// </summary>
        internal static bool IsTall(string prefab, float hallHeight)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string n = prefab.ToLowerInvariant();
            foreach (string b in new[] { "bjorn", "bear", "troll", "golem", "lox", "abomination", "gjall", "serpent",
                "dragon", "seeker", "skeleton_hildir", "gdking", "bonemass", "moder", "fader", "goblinking", "morgen", "jotun", "shaman", "valkyrie" })
                if (n.Contains(b)) return hallHeight < 9f;
            return false;
        }

        /// <summary>
        /// Writes the ed_celite flag only when this peer owns the object's ZDO. Failures are
        /// logged, not thrown.
        /// </summary>
        internal static void MarkElite(GameObject go)
        {
            try
            {
                var nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    nv.GetZDO().Set("ed_celite", true);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Cave elite mark failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs in order: tag as cave mob, set the level, start HoldLevel, tune, apply the health
        /// multiplier, then notify other mods. Any failure is logged and the remaining steps are
        /// skipped.
        /// </summary>
        internal static void Prepare(GameObject go, Plan plan, string name, System.Random rng)
        {
            try
            {
                var ch = go != null ? go.GetComponent<Character>() : null;
                if (ch == null) return;

                try
                {
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && nv.IsOwner())
                        nv.GetZDO().Set("ed_cave_mob", true);
                }
                catch { }

                // The level is drawn from one below the top (at least 1) up to the top. Next's
                // upper bound is exclusive, hence top + 1. Example: top 3 gives level 2 or 3, and
                // top 1 gives 1.
                int top = EndlessSpawns.LevelFor(plan.Power);
                int floor = Mathf.Max(1, top - 1);
                int level = rng.Next(floor, top + 1);
                ch.SetLevel(level);
                _levelsSet++;
                // Logs only the first three levels set and every twentieth after that.
                if (_levelsSet <= 3 || _levelsSet % 20 == 0)
                    BrareViaPlugin.Log.LogInfo($"Cave creature level: {name} set to {level} (power {plan.Power:0.00}, range {floor}-{top}, character level floor {EndlessSpawns.PlayerLevelFloor()}).");
                try { BrareViaPlugin.Instance.StartCoroutine(HoldLevel(ch, level, name)); } catch { }

                // Tunes against the closest player within 300, or the local player if none is
                // near.
                Difficulty.TuneCreature(ch, plan.Power, Player.GetClosestPlayer(go.transform.position, 300f) ?? Player.m_localPlayer);

                try
                {
                    var nv = go.GetComponent<ZNetView>();
                    float mult = CaveSettings.CreatureHealth != null ? CaveSettings.CreatureHealth.Value : 1f;
                    // The ed_cave_hp marker makes the multiplier apply once per ZDO even if
                    // Prepare runs again on the same object, and the 1.001 threshold skips a
                    // multiplier of 1. Example: a multiplier of 2 raises max health from 500 to
                    // 1000 and refills health to full.
                    if (mult > 1.001f && nv != null && nv.IsValid() && nv.IsOwner()
                        && nv.GetZDO().GetInt("ed_cave_hp", 0) == 0)
                    {
                        nv.GetZDO().Set("ed_cave_hp", 1);
                        ch.SetMaxHealth(ch.GetMaxHealth() * mult);
                        ch.SetHealth(ch.GetMaxHealth());
                    }
                }
                catch { }

                ModCompat.Notify(ch, "Creature", plan.Power, name);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Cave creature setup failed: " + e.Message);
            }
        }

        /// <summary>
        /// Checks at 1, 3 and 8 seconds after starting, since the waits add up. It only raises a
        /// level that has dropped below want, never lowers one. It stops when the creature is gone
        /// or dead, or when another peer owns it.
        /// </summary>
        static IEnumerator HoldLevel(Character ch, int want, string name)
        {
            foreach (float wait in new[] { 1f, 2f, 5f })
            {
                yield return new WaitForSeconds(wait);
                if (ch == null || ch.IsDead()) yield break;
                int now;
                try { now = ch.GetLevel(); }
                catch { yield break; }
                if (now >= want) continue;
                try
                {
                    var nv = ((Component)ch).GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && !nv.IsOwner()) yield break;
                    ch.SetLevel(want);
                    _levelsReset++;
                    if (_levelsReset <= 5)
                        BrareViaPlugin.Log.LogInfo($"Cave creature level: {name} was put back to level {now} by something else; set to {want} again.");
                }
                catch { yield break; }
            }
        }

        /// <summary>
        /// Reads the private m_flying field through Harmony's Traverse, first on the Character and
        /// then on its BaseAI. Only flyers get a CaveFlyLimit, whose floor is their height at this
        /// moment.
        /// </summary>
        internal static void LimitFlyer(GameObject go, float roomHeight)
        {
            try
            {
                var ch = go != null ? go.GetComponent<Character>() : null;
                if (ch == null) return;
                bool flying = false;
                try { flying = Traverse.Create(ch).Field("m_flying").GetValue<bool>(); } catch { }
                if (!flying)
                {
                    try
                    {
                        var ai = go.GetComponent<BaseAI>();
                        if (ai != null)
                            flying = Traverse.Create(ai).Field("m_flying").GetValue<bool>();
                    }
                    catch { }
                }
                if (!flying) return;

                var limit = go.AddComponent<CaveFlyLimit>();
                limit.FloorY = go.transform.position.y;
                // MaxUp is min(5, roomHeight − 3) clamped to 2.5–5. Example: a height of 6 gives
                // 3, 4 gives 1 which is raised to 2.5, and 10 gives 5.
                limit.MaxUp = Mathf.Clamp(Mathf.Min(5f, roomHeight - 3f), 2.5f, 5f);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("Cave flyer limit: " + e.Message);
            }
        }

        /// <summary>
        /// Checks five times a second and acts only when this peer owns the object or it has no
        /// network view. Above the ceiling, it moves the rigidbody and zeroes any upward velocity
        /// so the flyer does not keep pushing up. Without a rigidbody it moves the transform.
        /// </summary>
        sealed class CaveFlyLimit : MonoBehaviour
        {
            internal float FloorY;
            internal float MaxUp;
            float _next;
            ZNetView _nv;
            Rigidbody _body;

            void Update()
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.2f;
                if (_nv == null) _nv = GetComponent<ZNetView>();
                if (_nv != null && _nv.IsValid() && !_nv.IsOwner()) return;

                float ceiling = FloorY + MaxUp;
                Vector3 p = transform.position;
                if (p.y <= ceiling) return;
                if (_body == null) _body = GetComponent<Rigidbody>();
                p.y = ceiling;
                if (_body != null)
                {
                    _body.position = p;
                    Vector3 v = _body.linearVelocity;
                    if (v.y > 0f) { v.y = 0f; _body.linearVelocity = v; }
                }
                else
                    transform.position = p;
            }
        }

        internal static GameObject TreasureChest(Heightmap.Biome biome)
        {
            return null;
        }

        /// <summary>
        /// Gives candidate chest prefab names for a biome, in the order they are tried. Biomes not
        /// listed get an empty array.
        /// </summary>
        static string[] TreasureNames(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    return new[] { "TreasureChest_meadows", "TreasureChest_meadows_buried" };
                case Heightmap.Biome.BlackForest:
                    return new[] { "TreasureChest_blackforest", "TreasureChest_forestcrypt", "TreasureChest_trollcave" };
                case Heightmap.Biome.Swamp:
                    return new[] { "TreasureChest_swamp", "TreasureChest_sunkencrypt" };
                case Heightmap.Biome.AshLands:
                    return new[] { "TreasureChest_charredfortress", "TreasureChest_ashlands" };
                case Heightmap.Biome.Mistlands:
                    return new[] { "TreasureChest_dvergrtown", "TreasureChest_dvergrtower", "TreasureChest_dvergr_loot" };
                case Heightmap.Biome.Mountain:
                    return new[] { "TreasureChest_mountaincave", "TreasureChest_mountain" };
                case Heightmap.Biome.Plains:
                    return new[] { "TreasureChest_plains_stone", "TreasureChest_heath" };
            }
            return new string[0];
        }

        /// <summary>
        /// Returns null when turned off in the config, and does not mark the search as done while
        /// the scene is missing, so a later call retries. Named prefabs are tried first, keeping
        /// the first one with a Container. Failing that, every prefab whose name holds "chest" plus
        /// charred, fortress or ashland is scanned, keeping the first with a Container.
        /// </summary>
        internal static GameObject AshlandsChest()
        {
            if (CaveSettings.AshlandsChests == null || !CaveSettings.AshlandsChests.Value) return null;
            if (_ashLooked) return _ashChest;
            if (ZNetScene.instance == null) return null;
            _ashLooked = true;
            try
            {
                foreach (string name in TreasureNames(Heightmap.Biome.AshLands))
                {
                    GameObject go = ZNetScene.instance.GetPrefab(name);
                    if (go != null && go.GetComponent<Container>() != null)
                    {
                        _ashChest = go;
                        break;
                    }
                }

                // Lists only names found by the scan, for the log line below.
                var tried = new List<string>();
                if (_ashChest == null)
                {
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        if (go == null) continue;
                        string name = go.name;
                        string low = name.ToLowerInvariant();
                        if (low.IndexOf("chest", StringComparison.Ordinal) < 0) continue;
                        if (low.IndexOf("charred", StringComparison.Ordinal) < 0
                            && low.IndexOf("fortress", StringComparison.Ordinal) < 0
                            && low.IndexOf("ashland", StringComparison.Ordinal) < 0) continue;
                        tried.Add(name);
                        if (_ashChest == null && go.GetComponent<Container>() != null)
                            _ashChest = go;
                    }
                }
                BrareViaPlugin.Log.LogInfo(_ashChest != null
                    ? "Cave chests: using the Ashlands fortress chest '" + _ashChest.name + "'."
                    : "Cave chests: no Ashlands fortress chest found (looked for names with chest + charred/fortress/ashlands: "
                        + (tried.Count == 0 ? "none" : string.Join(", ", tried.ToArray()))
                        + "); using the black metal chest.");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Cave chests: Ashlands chest lookup failed: " + e.Message);
            }
            return _ashChest;
        }

        /// <summary>
        /// Meadows loot is allowed only before any boss is defeated, and also when the count cannot
        /// be read.
        /// </summary>
        static bool MeadowsLootAllowed()
        {
            try { return Difficulty.BossesDefeated() == 0; }
            catch { return true; }
        }

        /// <summary>
        /// Takes the last two biomes of the plan. Meadows is dropped only when two biomes are in
        /// the pool and a boss has been defeated. Example: [Meadows, BlackForest] after one boss
        /// becomes [BlackForest], but a lone [Meadows] stays.
        /// </summary>
        internal static List<Heightmap.Biome> LootPool(Plan plan)
        {
            var pool = new List<Heightmap.Biome>();
            if (plan == null || plan.Biomes == null || plan.Biomes.Count == 0) return pool;
            int n = plan.Biomes.Count;
            for (int i = Math.Max(0, n - 2); i < n; i++)
                pool.Add(plan.Biomes[i]);
            if (pool.Count > 1 && !MeadowsLootAllowed())
                pool.RemoveAll(b => b == Heightmap.Biome.Meadows);
            return pool;
        }

        /// <summary>
        /// forceAngelic is settled before scheduling, so only the first call per plan forces an
        /// Angelic item, and a null plan never forces one. If the coroutine cannot start, the chest
        /// is filled at once without the ZDO fill check.
        /// </summary>
        internal static void FillPlain(GameObject chest, Heightmap.Biome biome, Plan plan, System.Random rng, bool clearFirst = false)
        {
            bool forceAngelic = false;
            if (plan != null && !plan.AngelicGiven)
            {
                plan.AngelicGiven = true;
                forceAngelic = true;
            }
            try { BrareViaPlugin.Instance.StartCoroutine(FillLater(chest, biome, plan, rng, clearFirst, forceAngelic)); }
            catch { FillNow(chest, biome, plan, rng, clearFirst, forceAngelic); }
        }

        /// <summary>
        /// Waits one frame and then 1.5 seconds. When the chest has a valid network view, only the
        /// owner fills it, and the ed_cave_filled key makes that happen once per chest. Without
        /// one, it fills without that check.
        /// </summary>
        static IEnumerator FillLater(GameObject chest, Heightmap.Biome biome, Plan plan, System.Random rng, bool clearFirst, bool forceAngelic)
        {
            yield return null;
            yield return new WaitForSeconds(1.5f);
            if (chest == null) yield break;
            try
            {
                var nv = chest.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    if (!nv.IsOwner()) yield break;
                    if (nv.GetZDO().GetBool("ed_cave_filled", false)) yield break;
                    nv.GetZDO().Set("ed_cave_filled", true);
                }
                FillNow(chest, biome, plan, rng, clearFirst, forceAngelic);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Cave chest fill failed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds a loot list from each loot biome, shuffles it, and adds up to 12 distinct items.
        /// Coins, one or two gear pieces, extra ores and the Angelic item follow.
        /// </summary>
        static void FillNow(GameObject chest, Heightmap.Biome biome, Plan plan, System.Random rng,
            bool clearFirst = false, bool forceAngelic = false)
        {
            try
            {
                var container = chest != null ? chest.GetComponent<Container>() : null;
                var inv = container != null ? container.GetInventory() : null;
                if (inv == null || ZNetScene.instance == null) return;

                List<Heightmap.Biome> lootBiomes = LootPool(plan);
                // An empty loot pool falls back to the chest's own biome.
                if (lootBiomes.Count == 0) lootBiomes.Add(biome);

                // ToList copies the items first, so removing them does not change the list being
                // looped over.
                if (clearFirst)
                    foreach (var old in inv.GetAllItems().ToList())
                        inv.RemoveItem(old, old.m_stack);

                var pool = new List<(string prefab, int min, int max)>();
                foreach (var b in lootBiomes)
                {
                    var loot = CorruptedLoot.ParseBiomeLoot(b);
                    // DeepNorth has no loot of its own here, so it borrows the AshLands list.
                    if (loot.Count == 0 && b == Heightmap.Biome.DeepNorth)
                        loot = CorruptedLoot.ParseBiomeLoot(Heightmap.Biome.AshLands);
                    pool.AddRange(loot);
                }
                // Fisher–Yates shuffle, so each entry order is equally likely for a given rng.
                for (int i = pool.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(0, i + 1);
                    var t = pool[i]; pool[i] = pool[j]; pool[j] = t;
                }
                var picked = new HashSet<string>();
                float scale = 1.5f + plan.Power * 2f;
                int added = 0;
                foreach (var entry in pool)
                {
                    if (added >= 12) break;
                    // A prefab listed in several biomes is counted once. It is recorded before the
                    // prefab lookup, so a missing prefab is not tried again.
                    if (!picked.Add(entry.prefab)) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(entry.prefab);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null) continue;

                    ItemDrop.ItemData item = AngelicItems.CloneSafe(drop.m_itemData, prefab);
                    // scale = 1.5 + 2 × power. Example: power 0.5 gives a scale of 2.5, so a roll
                    // of 3 gives 3 × 2.5 × 2 = 15, clamped to between 1 and the max stack size.
                    item.m_stack = Mathf.Clamp(Mathf.RoundToInt(rng.Next(entry.min, entry.max + 1) * scale * 2f), 1, item.m_shared.m_maxStackSize);
                    if (inv.AddItem(item)) added++;
                }

                try
                {
                    GameObject coins = ZNetScene.instance.GetPrefab("Coins");
                    var cDrop = coins != null ? coins.GetComponent<ItemDrop>() : null;
                    if (cDrop != null)
                    {
                        ItemDrop.ItemData item = AngelicItems.CloneSafe(cDrop.m_itemData, coins);
                        // Next(60, 220) gives 60 to 219, plus power × 400. Example: power 0.5 adds
                        // 200, for 260 to 419 coins.
                        item.m_stack = rng.Next(60, 220) + Mathf.RoundToInt(plan.Power * 400f);
                        inv.AddItem(item);
                    }
                }
                catch { }

                try
                {
                    var gear = new List<GameObject>();
                    foreach (var b in lootBiomes)
                        gear.AddRange(AngelicDrops.FindCandidates(b.ToString()));

                    // Adds one or two gear pieces, drawn with replacement from the candidates of
                    // all loot biomes.
                    int want = 1 + rng.Next(0, 2);
                    for (int i = 0; i < want && gear.Count > 0; i++)
                    {
                        GameObject gearPrefab = gear[rng.Next(0, gear.Count)];
                        var d = gearPrefab.GetComponent<ItemDrop>();
                        ItemDrop.ItemData item = d != null && d.m_itemData != null
                            ? AngelicItems.CloneSafe(d.m_itemData, d.gameObject) : null;
                        if (item == null) continue;
                        item.m_stack = 1;
                        inv.AddItem(item);
                    }
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogDebug("Cave chest gear skipped: " + e.Message);
                }

                LootGate.TryInjectPovOres(container);

                // Sets the addedDefaultItems key and empties this container's default drop list,
                // so the container's own default loot is not added on top.
                try
                {
                    var nv = chest.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                        nv.GetZDO().Set("addedDefaultItems".GetStableHashCode(), true);
                    if (container.m_defaultItems != null && container.m_defaultItems.m_drops != null)
                        container.m_defaultItems.m_drops.Clear();
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogDebug("Cave chest default-items flag: " + e.Message);
                }

                // A warning is logged only when the forced Angelic item could not be added.
                if (!AngelicDrops.AddToCaveChest(container, lootBiomes, forceAngelic) && forceAngelic)
                    BrareViaPlugin.Log.LogWarning(
                        "Cave chest: the cave's certain Angelic item could not be made (no equipment found for "
                        + string.Join(", ", lootBiomes.Select(x => x.ToString()).ToArray())
                        + ", or Angelic chest drops are off).");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Cave chest fill failed: " + e.Message);
            }
        }
    }
}
