/*
 * Keeps chosen dungeon sites alive after they are cleared: spawners at matching sites get their
 * respawn field pinned, and this class spawns new waves, extra creatures per spawn and chest
 * refills on a configurable timer. A Harmony postfix on CreatureSpawner.Awake and the hooks
 * OnSpawnerSpawning and OnCreatureSpawned feed static state keyed by site and by spawner, and Tick
 * drives the timed work each frame. In Dungeon mode a site must be emptied of hostiles before its
 * next wave countdown starts, Off mode repeats waves on the timer without waiting for a clear, and
 * PerSpawnPoint hands over to per-spawner timers fed by Claim. A particle mist that can follow the
 * player is managed from the same Tick, with its material search and fallback texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BrareVia {
    internal static class FixedDungeonLife {
        /// <summary>
        /// Parsed from the FixedWaitMode setting by WaitMode; Dungeon is the fallback for any
        /// unrecognised text.
        /// </summary>
        internal enum Mode { Dungeon, PerSpawnPoint, Off }
        /// <summary>
        /// Per-site progress: FirstSeen is set once a timed spawner at the site spawns, Cleared
        /// switches between waiting for the site to empty and waiting for NextWave, ClearSince is
        /// -1 until an empty site is first seen, and Spawned holds instance IDs of spawners seen
        /// spawning, used to hold back the first wave.
        /// </summary>
        private sealed class SiteState { public bool FirstSeen, Cleared; public float NextWave; public int WavesDone; public float ClearSince = -1f; public readonly HashSet<int> Spawned = new HashSet<int>(); }
        /// <summary>
        /// One spawner and the creatures it produced; DeadSince is -1 while any of them lives and
        /// otherwise the Time.time at which all were first seen gone.
        /// </summary>
        private sealed class SpawnPoint { public CreatureSpawner Sp; public readonly List<Character> Mine = new List<Character>(); public float DeadSince = -1f; }

        /// <summary>
        /// Time.time of the last chest refill per rounded site key, so refills at one site happen
        /// at most once per respawn interval.
        /// </summary>
        private static readonly Dictionary<Vector2Int, float> _lastRefill = new Dictionary<Vector2Int, float>();
        /// <summary>
        /// Wave state per site, keyed by Key, so sites whose centres round to the same whole x and
        /// z share one entry.
        /// </summary>
        private static readonly Dictionary<Vector2Int, SiteState> _sites = new Dictionary<Vector2Int, SiteState>();
        /// <summary>
        /// Spawn points keyed by CreatureSpawner instance ID, filled by Claim and pruned in
        /// TickSpawnPoints when the spawner is gone.
        /// </summary>
        private static readonly Dictionary<int, SpawnPoint> _points = new Dictionary<int, SpawnPoint>();
        /// <summary>
        /// Handed by reference to Fight.Postpone, which keeps its own value in it between ticks.
        /// </summary>
        private static float _waveDefer = -1f;
        /// <summary>
        /// Reflection handles resolved once by Look; when one stays null, SetTimer, the chest
        /// refill or the waves return early.
        /// </summary>
        private static System.Reflection.FieldInfo _respawnField;
        private static System.Reflection.MethodInfo _addDefaultItems;
        private static int _addedDefaultHash;
        private static bool _looked;
        private static System.Reflection.MethodInfo _spawnMethod;
        /// <summary>
        /// True while SpawnExtras is creating copies, so a call reaching SpawnExtras again in that
        /// time returns at once.
        /// </summary>
        private static bool _extra;
        private static float _nextWaveCheck;
        /// <summary>
        /// The spawner currently spawning, set by OnSpawnerSpawning and read by Claim to attribute
        /// new creatures; TickWaves and TickSpawnPoints reset it to null.
        /// </summary>
        private static CreatureSpawner _spawningNow;
        private static GameObject _mist;
        private static ParticleSystem _ps;
        /// <summary>
        /// Next Time.time at which Tick re-evaluates whether the mist should show.
        /// </summary>
        private static float _nextCheck;
        private static bool _inCave;
        private const bool TrollCaveMistOn = false;

        /// <summary>
        /// Patches CreatureSpawner.Awake with SpawnerAwakePostfix when that method exists, then
        /// resolves the reflection handles and logs each feature that is unavailable.
        /// </summary>
        public static void Apply(Harmony h) {
            MethodInfo awake = AccessTools.Method(typeof(CreatureSpawner), "Awake");
            if (awake != null)
                h.SafePatch(awake, null, new HarmonyMethod(typeof(FixedDungeonLife).GetMethod("SpawnerAwakePostfix")), null, null);
            Look();
            if (_respawnField == null) BrareViaPlugin.Log.LogWarning("FixedDungeons: CreatureSpawner.m_respawnTimeMinuts not found; the game may also respawn creatures by itself.");
            if (_spawnMethod == null) BrareViaPlugin.Log.LogWarning("FixedDungeons: CreatureSpawner.Spawn not found; waves are off.");
            if (_addDefaultItems == null) BrareViaPlugin.Log.LogWarning("FixedDungeons: Container.AddDefaultItems not found; chest refills are off.");
        }

        private static void Look() {
            // The flag is set before the lookups, so a failed lookup is not retried on a later
            // call.
            if (_looked) return;
            _looked = true;
            _respawnField = AccessTools.Field(typeof(CreatureSpawner), "m_respawnTimeMinuts");
            _addDefaultItems = AccessTools.Method(typeof(Container), "AddDefaultItems");
            _spawnMethod = AccessTools.Method(typeof(CreatureSpawner), "Spawn");
            try {
                // The hash key is read from the game's static ZDOVars field when present; any
                // reflection or cast failure is swallowed and leaves it at 0.
                Type zv = AccessTools.TypeByName("ZDOVars");
                FieldInfo f = zv != null ? AccessTools.Field(zv, "s_addedDefaultItems") : null;
                if (f != null) _addedDefaultHash = (int)f.GetValue(null);
            } catch { }
            // Falls back to hashing the key name itself when the field was missing or read as 0.
            if (_addedDefaultHash == 0) _addedDefaultHash = "addedDefaultItems".GetStableHashCode();
        }

        /// <summary>
        /// Compares case-insensitively; a missing config entry counts as Dungeon, as does any
        /// unrecognised value.
        /// </summary>
        internal static Mode WaitMode() {
            string m = BrareViaPlugin.FixedWaitMode != null ? BrareViaPlugin.FixedWaitMode.Value : "Dungeon";
            if (m.Equals("PerSpawnPoint", StringComparison.OrdinalIgnoreCase)) return Mode.PerSpawnPoint;
            if (m.Equals("Off", StringComparison.OrdinalIgnoreCase)) return Mode.Off;
            return Mode.Dungeon;
        }

        /// <summary>
        /// Respawn interval in minutes, never below 0.1, so the shortest interval used elsewhere is
        /// 6 seconds.
        /// </summary>
        private static float Minutes { get { return Mathf.Max(0.1f, BrareViaPlugin.FixedRespawnMinutes.Value); } }

        /// <summary>
        /// A position is timed only when it lies at a site, that site has a location name, and the
        /// name begins, case-insensitively, with one of the comma-separated FixedTimedDungeons
        /// entries. For example, entries "Troll, Crypt" give "Troll" and "Crypt" after trimming, so
        /// a location named "Crypt4" matches, while an empty list matches nothing.
        /// </summary>
        internal static bool IsTimed(Vector3 pos) {
            if (!EndlessPortal.IsSite(pos)) return false;
            string loc = DungeonTheme.LocationOf(pos, null);
            if (string.IsNullOrEmpty(loc)) return false;
            string[] dungeons = (BrareViaPlugin.FixedTimedDungeons.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string d in dungeons)
                if (loc.StartsWith(d.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Harmony postfix on CreatureSpawner.Awake, so each spawner is checked as soon as it
        /// wakes.
        /// </summary>
        public static void SpawnerAwakePostfix(CreatureSpawner __instance) {
            SetTimer(__instance);
        }

        /// <summary>
        /// Pins the spawner's respawn field to 1000000 at timed sites, writing only when the value
        /// differs by more than 0.001; spawners elsewhere keep their own value, and any exception
        /// is swallowed.
        /// </summary>
        internal static void SetTimer(CreatureSpawner sp) {
            try {
                if (sp == null || _respawnField == null || !IsTimed(sp.transform.position)) return;
                if (Mathf.Abs((float)_respawnField.GetValue(sp) - 1000000f) > 0.001f) _respawnField.SetValue(sp, 1000000f);
            } catch { }
        }

        /// <summary>
        /// Rounds the site centre's x and z to whole numbers, so (10.4, y, -3.6) gives (10, -4);
        /// the height is ignored.
        /// </summary>
        private static Vector2Int Key(Vector3 site) { return new Vector2Int(Mathf.RoundToInt(site.x), Mathf.RoundToInt(site.z)); }

        /// <summary>
        /// Returns the existing state for the site or creates and stores a fresh one, so callers
        /// can write to it directly.
        /// </summary>
        private static SiteState StateFor(Vector3 site) {
            Vector2Int key = Key(site);
            SiteState s;
            if (!_sites.TryGetValue(key, out s)) { s = new SiteState(); _sites[key] = s; }
            return s;
        }

        /// <summary>
        /// Attributes a creature to the spawner in _spawningNow; with no spawner tracked, nothing
        /// is recorded. Dead or destroyed entries are dropped first, and adding a creature resets
        /// DeadSince so the point's respawn countdown starts over.
        /// </summary>
        private static void Claim(Character c) {
            if (c == null || _spawningNow == null) return;
            int id = _spawningNow.GetInstanceID();
            SpawnPoint p;
            if (!_points.TryGetValue(id, out p)) { p = new SpawnPoint { Sp = _spawningNow }; _points[id] = p; }
            p.Mine.RemoveAll(x => x == null || x.IsDead());
            p.Mine.Add(c);
            p.DeadSince = -1f;
        }

        internal static void OnSpawnerSpawning(CreatureSpawner sp) {
            // Set before the timed check, so creatures are attributed to this spawner until the
            // next tick clears it.
            _spawningNow = sp;
            if (sp == null || !IsTimed(sp.transform.position)) return;
            Vector3 site;
            if (!EndlessReset.TryGetSiteAt(sp.transform.position, out site)) return;
            SiteState s = StateFor(site);
            // Marks the site as started and records that this spawner has spawned, which TickWaves
            // uses to release the first wave.
            s.FirstSeen = true;
            s.Spawned.Add(sp.GetInstanceID());
        }

        private static void SpawnExtras(ZNetView spawned) {
            // FixedCreaturesPerSpawn counts the spawned creature itself, so a setting of 3 gives 2
            // extras; the setting is clamped to 1..10.
            int extras = Mathf.Clamp(BrareViaPlugin.FixedCreaturesPerSpawn.Value, 1, 10) - 1;
            if (_extra || spawned == null || ZNetScene.instance == null) return;
            Character c = spawned.GetComponent<Character>();
            // The prefab is looked up by the spawned object's prefab name so copies match the
            // original.
            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(spawned.gameObject));
            if (c == null || prefab == null) return;
            // With Density on, the larger of the two extra counts wins.
            if (Density.On) extras = Mathf.Max(extras, Density.Extras(prefab, c.GetLevel()));
            if (extras <= 0) return;
            // Set before instantiating and cleared in finally, even if Instantiate throws.
            _extra = true;
            try {
                int level = c.GetLevel();
                for (int i = 0; i < extras; i++) {
                    // Each copy lands 1.5 to 3 units away in a random horizontal direction, half a
                    // unit up, with a random yaw.
                    Vector2 r = Random.insideUnitCircle.normalized * Random.Range(1.5f, 3f);
                    Vector3 pos = spawned.transform.position + new Vector3(r.x, 0.5f, r.y);
                    GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                    Character ch = go.GetComponent<Character>();
                    // Copies take the original's level when it is above 1.
                    if (ch != null && level > 1) ch.SetLevel(level);
                    // Copies are attributed to the same spawner as the original, so in
                    // PerSpawnPoint mode that point waits for them too.
                    Claim(ch);
                }
            } finally { _extra = false; }
        }

        /// <summary>
        /// Counts as hostile any living, untamed character that isn't a player.
        /// </summary>
        private static bool Hostile(Character c) {
            return c != null && !(c is Player) && !c.IsDead() && !c.IsTamed();
        }

        /// <summary>
        /// At most about once a second, moves the player's current site through its wave cycle:
        /// first waiting until no hostiles remain, then waiting the respawn interval, then calling
        /// Spawn on every spawner of the site.
        /// </summary>
        private static void TickWaves() {
            // Reset on each tick, so attribution from one spawn does not carry over into later
            // frames.
            _spawningNow = null;
            if (Time.time < _nextWaveCheck) return;
            // When Fight.Postpone returns true the tick ends before _nextWaveCheck moves, so the
            // check is made again on the next frame.
            if (Fight.Postpone(ref _waveDefer, 6f)) return;
            _nextWaveCheck = Time.time + Jit.Of(1f);
            if (WaitMode() == Mode.PerSpawnPoint) { TickSpawnPoints(); return; }
            Player p = Player.m_localPlayer;
            Vector3 site;
            if (p == null || p.IsDead() || !IsTimed(p.transform.position) || !EndlessReset.TryGetSiteAt(p.transform.position, out site)) return;
            // A position belongs to the player's site when its own site rounds to the same key.
            bool SameSite(Vector3 pos) { Vector3 m; return EndlessReset.TryGetSiteAt(pos, out m) && Key(m) == Key(site); }
            SiteState st = StateFor(site);
            // Nothing happens until a timed spawner at this site has spawned.
            if (!st.FirstSeen) return;
            CreatureSpawner[] spawners = Object.FindObjectsByType<CreatureSpawner>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            List<CreatureSpawner> dungeon = new List<CreatureSpawner>();
            // Lowest instance ID among the site's spawners; ownership of that spawner decides
            // whether a wave runs here.
            int first = int.MaxValue;
            foreach (CreatureSpawner s in spawners) {
                if (s == null || !SameSite(s.transform.position)) continue;
                dungeon.Add(s);
                int id = s.GetInstanceID();
                if (id < first) first = id;
            }
            List<Character> chars = Character.GetAllCharacters();
            int alive = 0;
            for (int i = 0; i < chars.Count; i++) if (Hostile(chars[i]) && SameSite(chars[i].transform.position)) alive++;
            // For example, FixedRespawnMinutes of 5 gives 300 seconds.
            float interval = Minutes * 60f;

            if (!st.Cleared) {
                // Off mode skips the wait for an empty site and starts the wave timer at once;
                // Cleared then stays true, so later waves follow the timer alone.
                if (WaitMode() == Mode.Off) { st.Cleared = true; st.NextWave = Time.time + interval; return; }
                // Any living hostile restarts the clear timing.
                if (alive > 0) { st.ClearSince = -1f; return; }
                if (st.ClearSince < 0f) st.ClearSince = Time.time;
                // Before the first wave, every spawner has to have spawned once, or a minute has to have passed.
                if (st.WavesDone == 0 && !dungeon.All(s => st.Spawned.Contains(s.GetInstanceID())) && Time.time - st.ClearSince < 60f) return;
                st.Cleared = true;
                st.NextWave = Time.time + interval;
                p.Message(MessageHud.MessageType.Center, "All of them are slain. More will come in " + FormatMinutes() + ".");
                BrareViaPlugin.Log.LogInfo("FixedDungeons: all creatures defeated; next wave in " + FormatMinutes() + ".");
                return;
            }

            if (Time.time < st.NextWave) return;
            // The next time is set before any skip below, so a skipped wave waits a full interval
            // before trying again.
            st.NextWave = Time.time + interval;
            if (dungeon.Count == 0 || _spawnMethod == null) return;
            // With MaxAlive or more hostiles still up, no spawner is called this interval.
            if (alive >= BrareViaPlugin.FixedMaxAlive.Value) {
                BrareViaPlugin.Log.LogInfo("FixedDungeons: wave skipped, " + alive + " creatures still up (MaxAlive " + BrareViaPlugin.FixedMaxAlive.Value + ").");
                return;
            }
            CreatureSpawner asker = null;
            foreach (CreatureSpawner s in dungeon) if (s != null && s.GetInstanceID() == first) { asker = s; break; }
            ZNetView asking = asker != null ? asker.GetComponent<ZNetView>() : null;
            // Only a client owning the lowest-ID spawner runs the wave; others return here.
            if (asking == null || !asking.IsValid() || !asking.IsOwner()) return;

            int skipped = 0;
            foreach (CreatureSpawner sp in dungeon) {
                ZNetView v = sp.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                // Ownership of each spawner is claimed before calling Spawn; an exception from one
                // spawner is swallowed so the rest still run.
                if (!v.IsOwner()) v.ClaimOwnership();
                // skipped counts the Spawn calls that returned a non-null value.
                try { if (_spawnMethod.Invoke(sp, null) != null) skipped++; } catch { }
            }
            st.WavesDone++;
            // Dungeon mode returns the site to waiting for a clear, so the next countdown starts
            // only after this wave is killed; in Off mode Cleared stays true.
            if (WaitMode() == Mode.Dungeon) { st.Cleared = false; st.ClearSince = -1f; }
            p.Message(MessageHud.MessageType.TopLeft, "More of them have come.");
            BrareViaPlugin.Log.LogInfo("FixedDungeons: wave of " + skipped + " spawn point(s) x " + Mathf.Clamp(BrareViaPlugin.FixedCreaturesPerSpawn.Value, 1, 10) + ".");
        }

        /// <summary>
        /// Each spawn point whose own creatures have all been dead for the respawn time spawns again, unless the site already holds MaxAlive hostiles.
        /// </summary>
        private static void TickSpawnPoints() {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !IsTimed(p.transform.position)) return;
            Vector3 site;
            if (!EndlessReset.TryGetSiteAt(p.transform.position, out site)) return;
            bool SameSite(Vector3 pos) { Vector3 m; return EndlessReset.TryGetSiteAt(pos, out m) && Key(m) == Key(site); }
            if (_spawnMethod == null) return;
            float interval = Minutes * 60f;
            int alive = -1;

            // Iterates a copy because entries whose spawner was destroyed are removed from _points
            // inside the loop.
            foreach (KeyValuePair<int, SpawnPoint> kv in _points.ToList()) {
                SpawnPoint sp = kv.Value;
                if (sp.Sp == null) { _points.Remove(kv.Key); continue; }
                if (!SameSite(sp.Sp.transform.position)) continue;
                sp.Mine.RemoveAll(c => c == null || c.IsDead());
                if (sp.Mine.Count > 0) { sp.DeadSince = -1f; continue; }
                // The first tick that finds a point empty only stamps DeadSince; the interval is
                // counted from there.
                if (sp.DeadSince < 0f) { sp.DeadSince = Time.time; continue; }
                if (Time.time - sp.DeadSince < interval) continue;

                ZNetView spv = sp.Sp.GetComponent<ZNetView>();
                // Only the owner of the spawner's ZNetView spawns it.
                if (spv == null || !spv.IsValid() || !spv.IsOwner()) continue;

                // alive starts at -1 and is counted at most once per tick, the first time a point
                // is due.
                if (alive < 0) {
                    alive = 0;
                    List<Character> all = Character.GetAllCharacters();
                    for (int i = 0; i < all.Count; i++) if (Hostile(all[i]) && SameSite(all[i].transform.position)) alive++;
                }
                // At MaxAlive the point is not spawned and DeadSince restarts, so it waits a full
                // further interval.
                if (alive >= BrareViaPlugin.FixedMaxAlive.Value) { sp.DeadSince = Time.time; continue; }

                try { _spawnMethod.Invoke(sp.Sp, null); } catch { }
                // Cleared after the call so creatures reported later aren't attributed to this
                // point.
                _spawningNow = null;
                sp.DeadSince = -1f;
                // Raising alive by the per-spawn count lets several due points in one tick account
                // for one another: with MaxAlive 10, 8 alive and 3 per spawn, the first point
                // spawns and brings alive to 11, and the next due point is held back.
                alive += Mathf.Clamp(BrareViaPlugin.FixedCreaturesPerSpawn.Value, 1, 10);
            }
        }

        /// <summary>
        /// Gives "1 minute" for exactly 1, otherwise at most one decimal, so 1.5 gives "1.5
        /// minutes" and 2 gives "2 minutes".
        /// </summary>
        private static string FormatMinutes() {
            float m = Minutes;
            if (m == 1f) return "1 minute";
            return m.ToString("0.#") + " minutes";
        }

        /// <summary>
        /// Handles each spawned creature at a timed site in two independent steps, each with its
        /// own exception logging: attribution with extra copies, then a throttled refill of empty
        /// chests at the same site.
        /// </summary>
        internal static void OnCreatureSpawned(ZNetView spawned) {
            if (spawned == null) return;
            Vector3 pos = spawned.transform.position;
            try {
                if (IsTimed(pos)) {
                    Claim(spawned.GetComponent<Character>());
                    SpawnExtras(spawned);
                }
            } catch (Exception e) { BrareViaPlugin.Log.LogWarning("FixedDungeons extra spawns: " + e.Message); }
            try {
                if (!BrareViaPlugin.FixedRefillChests.Value || _addDefaultItems == null || !IsTimed(pos)) return;
                Vector3 centre;
                if (!EndlessReset.TryGetSiteAt(pos, out centre)) return;
                Vector2Int key = new Vector2Int(Mathf.RoundToInt(centre.x), Mathf.RoundToInt(centre.z));
                float last;
                // The timestamp is stored before scanning, so the interval runs even when no chest
                // is refilled.
                if (_lastRefill.TryGetValue(key, out last) && Time.time - last < Minutes * 60f) return;
                _lastRefill[key] = Time.time;

                int refilled = 0;
                Container[] chests = Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                foreach (Container c in chests) {
                    // Only chests that have a default drop table are considered.
                    if (c == null || c.m_defaultItems == null || c.m_defaultItems.m_drops == null || c.m_defaultItems.m_drops.Count == 0) continue;
                    Vector3 cp;
                    if (!EndlessReset.TryGetSiteAt(c.transform.position, out cp)) continue;
                    // cp is the chest's site centre, so the 5-unit test is between two site
                    // centres in x and z, not the chest's own position.
                    Vector2 d = new Vector2(cp.x - centre.x, cp.z - centre.z);
                    if (d.magnitude > 5f) continue;
                    Inventory inv = c.GetInventory();
                    // Only chests with no items are refilled, so partly looted chests are left as
                    // they are.
                    if (inv == null || inv.NrOfItems() > 0) continue;

                    ZNetView zv = c.GetComponent<ZNetView>();
                    if (zv == null || !zv.IsValid()) continue;
                    // Ownership is taken before the ZDO write and the AddDefaultItems call, which
                    // then reset the added-default-items value and fill the chest.
                    if (!zv.IsOwner()) zv.ClaimOwnership();
                    zv.GetZDO().Set(_addedDefaultHash, false);
                    _addDefaultItems.Invoke(c, null);
                    refilled++;
                }
                if (refilled > 0) BrareViaPlugin.Log.LogInfo("FixedDungeons: " + refilled + " empty chest(s) refilled.");
            } catch (Exception e) { BrareViaPlugin.Log.LogWarning("FixedDungeons chest refill: " + e.Message); }
        }

        // ---------- the Troll Cave's own mist ----------

        internal static void HideMist() {
            // Marks the player as out of the cave so the next Tick does not move the mist.
            _inCave = false;
            if (_mist != null && _mist.activeSelf) {
                // Particles are cleared before deactivating, so no old particles show when the
                // mist is switched on again.
                if (_ps != null) _ps.Clear(true);
                _mist.SetActive(false);
            }
        }

        /// <summary>
        /// Runs every frame: the wave logic with its own exception logging, then the mist
        /// visibility check whenever _nextCheck has passed, then a visible mist is moved to the
        /// player.
        /// </summary>
        public static void Tick() {
            try { TickWaves(); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("FixedDungeons waves: " + e.Message); }
            Player p = Player.m_localPlayer;
            if (Time.time >= _nextCheck) {
                _nextCheck = Time.time + Jit.Of(1f);
                // _inCave follows TrollCaveMistOn and whether a local player exists.
                _inCave = TrollCaveMistOn && p != null;
                // The mist object is built lazily the first time it is needed.
                if (_inCave && _mist == null) BuildMist();
                if (_mist != null && _mist.activeSelf != _inCave) _mist.SetActive(_inCave);
            }
            // Kept 0.3 units above the player.
            if (_inCave && _mist != null && p != null) _mist.transform.position = p.transform.position + Vector3.up * 0.3f;
        }

        private static void BuildMist() {
            // Density comes from the setting only when TrollCaveMist is on, otherwise 1.
            _mist = CreateMist(null, MistColor(), BrareViaPlugin.TrollCaveMist.Value ? BrareViaPlugin.TrollCaveMistDensity.Value : 1f, new Vector3(40f, 2.5f, 40f), "EndlessTrollCaveMist");
            // On failure the TrollCaveMist setting is switched off.
            if (_mist == null) { BrareViaPlugin.TrollCaveMist.Value = false; return; }
            // DontDestroyOnLoad keeps the mist across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_mist);
            _ps = _mist.GetComponent<ParticleSystem>();
        }

        private static bool _srcLooked;
        private static Material _src;

        /// <summary>
        /// Builds a looping, world-space particle box with the given tint, density and size,
        /// optionally under a parent; on any exception it destroys the partial object and returns
        /// null.
        /// </summary>
        internal static GameObject CreateMist(Transform parent, Color tint, float density, Vector3 box, string name) {
            GameObject go = null;
            try {
                go = new GameObject(name);
                if (parent != null) {
                    // A child of a scaled object is scaled by it, so the parent's scale is taken out again.
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = Vector3.up * 0.5f;
                    Vector3 s = parent.lossyScale;
                    // A parent of lossyScale (2, 2, 2) gives a local scale of 0.5; the 0.01 floor
                    // prevents division by zero.
                    go.transform.localScale = new Vector3(1f / Mathf.Max(0.01f, s.x), 1f / Mathf.Max(0.01f, s.y), 1f / Mathf.Max(0.01f, s.z));
                }
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared before configuring, since Unity does not allow the main
                // module's duration to change while the system plays.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                // Density is clamped to 0.1..3; at density 1 the start alpha is 0.22 and the cap
                // is 500 particles, at 3 it is 0.66 and 1500.
                density = Mathf.Clamp(density, 0.1f, 3f);
                var main = ps.main;
                main.loop = true;
                main.duration = 10f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
                main.startSize = new ParticleSystem.MinMaxCurve(4f, 8f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(0.22f * density));
                // World simulation space keeps emitted particles in place while the object moves
                // with the player.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Mathf.RoundToInt(500f * density);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.005f);
                main.scalingMode = ParticleSystemScalingMode.Local;

                var emission = ps.emission;
                // Emission scales with the box's floor area, so a 40 by 40 box at density 1 gives
                // 28 particles per second; with lifetimes of 9 to 14 seconds that stays below the
                // 500 cap.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(28f * density * (box.x * box.z) / 1600f);

                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = box;

                var col = ps.colorOverLifetime;
                col.enabled = true;
                // Alpha fades in over the first quarter of each particle's life and out after 70
                // percent.
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(g);

                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

                ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.material = MistMaterial(tint);
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                ps.Play();
                return go;
            } catch (Exception e) {
                BrareViaPlugin.Log.LogWarning("Mist '" + name + "' could not be made: " + e.Message);
                if (go != null) UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        private static Color MistColor() {
            Color tint;
            // Uses the TrollCaveMistColor setting when it parses as an HTML colour, otherwise a
            // dark green.
            if (ColorUtility.TryParseHtmlString(BrareViaPlugin.TrollCaveMistColor.Value ?? "", out tint)) return tint;
            return new Color(0.12f, 0.24f, 0.08f);
        }

        /// <summary>
        /// Tries the Putrid Hole material once; if that yields none, searches all loaded materials
        /// for a particle shader whose material name contains smoke, mist or fog and caches the
        /// first hit. If the search finds nothing, _src stays null and the search runs again on the
        /// next call.
        /// </summary>
        private static Material MistSource() {
            if (!_srcLooked) { _srcLooked = true; _src = PutridHoleMistMaterial(); }
            Material mat = _src;
            if (mat == null) mat = _src = SlowLog.Time("mist material search", () => Resources.FindObjectsOfTypeAll<Material>())
                    .FirstOrDefault(m => m != null && m.shader != null && m.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                        && (m.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 || m.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0));
            return mat;
        }

        /// <summary>Runs the material search ahead of time, so it is not done when the mist is first needed.</summary>
        internal static void PrewarmMist() { MistSource(); }

        internal static Material MistMaterial(Color tint) {
            Material mat = MistSource();
            Material m;
            // Copies the source so tinting does not alter the shared material.
            if (mat != null) m = new Material(mat);
            else {
                // Without a source, the first of these shaders that is found is used, with the
                // generated soft puff as texture.
                m = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));
                m.mainTexture = SoftPuff();
            }
            // Only the RGB is replaced; each colour property keeps its own alpha.
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, m.GetColor("_Color").a));
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, m.GetColor("_TintColor").a));
            m.name = "EndlessTrollCaveMist";
            return m;
        }

        /// <summary>
        /// The material of a mist-like particle effect on the Putrid Hole entrance, found by its object's or its material's name.
        /// </summary>
        private static Material PutridHoleMistMaterial() {
            try {
                GameObject p = EndlessPortal.LocationPrefab("MorgenHole1");
                if (p == null) return null;
                ParticleSystemRenderer[] all = p.GetComponentsInChildren<ParticleSystemRenderer>(true);
                // Logs up to 30 distinct effect object names.
                BrareViaPlugin.Log.LogInfo("Putrid Hole particle effects: " + string.Join(", ", all.Select(x => x.gameObject.name).Distinct().Take(30).ToArray()));
                string[] words = { "mist", "fog", "miasma", "smoke", "steam", "cloud", "gas" };
                ParticleSystemRenderer best = null;
                // Object-name matches are tried word by word in this order, so an earlier word
                // wins over a later one across all renderers; material names are tried only when
                // no object name matches.
                foreach (string w in words) {
                    best = all.FirstOrDefault(x => x.sharedMaterial != null && x.gameObject.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (best != null) break;
                }
                if (best == null) best = all.FirstOrDefault(x => x.sharedMaterial != null && words.Any(w => x.sharedMaterial.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
                if (best != null) BrareViaPlugin.Log.LogInfo("Troll Cave mist uses the Putrid Hole's '" + best.gameObject.name + "' look.");
                return best != null ? best.sharedMaterial : null;
            } catch { return null; }
        }

        /// <summary>
        /// Builds a 64 by 64 white texture whose alpha falls off radially: r is 1 minus the
        /// distance from the centre in -1..1 units and alpha is r squared, so a pixel halfway out
        /// has alpha 63 and the corners are 0.
        /// </summary>
        private static Texture2D SoftPuff() {
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // Clamp keeps the transparent edge from wrapping around.
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) {
                for (int x = 0; x < 64; x++) {
                    // Pixel centres map to -1..1, so x 0 gives about -0.98 and x 32 about 0.02.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(r * r * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }
    }
}
