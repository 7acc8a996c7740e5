using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Keeps track of endless dungeon sites. Every endless site puts a global key on the world.
    /// The server keeps those keys, puts them in the save, and gives all of them to anyone
    /// who joins, so the list is world wide and loading it is nothing but a read.
    ///
    /// The reset is a sweep over the ZDO table. When a reset is requested, everything saved
    /// inside a site's bounds is deleted for everyone, its keys are removed, and its rifts
    /// are cleared, so the next portal chosen creates a new dungeon.
    /// </summary>
    internal static class EndlessReset
    {
        private const string KeyPrefix = "endlessdungeon_";
        private static float _timer;
        private static bool _warnedAllZdos;
        private const string LocPrefix = "endlessloc_";
        private const string SkyPrefix = "endlesssky_";
        private const string RoomPrefix = "endlessroom_";
        private static bool _legacyChecked;
        private static float _migrateTimer;
        private static int _migrated;
        private static MethodInfo _setPrefab;
        private static bool _setPrefabLooked;
        private const string RpcFail = "ED_FailSite";
        private const string RpcLeave = "ED_LeaveSite";
        private static float _deferredTimer;
        private static ZRoutedRpc _rpcFor;

        /// <summary>The calendar day recorded when an endless dungeon entered. Stored as a key.</summary>
        public static int Today()
        {
            ZNet znet = ZNet.instance;
            if (znet == null) { return 0; }
            double t = znet.GetTimeSeconds();
            // Without EnvMan, a day is counted as 1800 s; for example, t = 5400 gives day 3.
            // Without ZNet the day is 0.
            return EnvMan.instance != null ? EnvMan.instance.GetDay(t) : (int)(t / 1800.0);
        }

        /// <summary>A player has been inside this site. Keeps the ledger current.</summary>
        public static void Register(Vector3 site, int enteredDay)
        {
            var xz = new Vector2(site.x, site.z);
            // A pending site within 5 m horizontally of an existing one is not added again.
            if (!Pending.Any(p => (p - xz).magnitude < 5f))   // also fresh, may have no key yet
            {
                Pending.Add(xz);
            }
            // The site cache and key cache are marked stale, so the next query includes this site.
            _siteCacheAt = -99f;
            InvalidateKeyCache();
            // The coordinates are rounded to whole metres. Day 12 at (1234.6, y, -87.2) becomes
            // "endlessdungeon_12_1235_-87". Every later match uses a 5 m tolerance because of this
            // rounding.
            SetKey(KeyPrefix + enteredDay + "_" + Mathf.RoundToInt(site.x) + "_" + Mathf.RoundToInt(site.z));
        }

        /// <summary>
        /// True if the position is inside one of the endless dungeon sites, or on a site
        /// whose key has not been sent to this client yet.
        /// </summary>
        public static bool IsAtSite(Vector3 p, float radius)
        {
            // Sites lie only above y 1000. Any lower point is never at a site.
            if (p.y < 1000f) { return false; }
            // Keep the key cache warm. FixedUpdate calls this and the cache refreshes every few seconds.
            IsNearSite(new Vector3(0f, 2000f, 0f));
            // Unlike IsNearSite, this uses the caller's radius, not DungeonRadius.
            float r2 = radius * radius;
            foreach (var s in _siteCache)
            {
                float dx = p.x - s.x;
                float dz = p.z - s.y;
                if (dx * dx + dz * dz <= r2) { return true; }
            }
            return false;
        }

        /// <summary>True if the point is within a site's radius, whether or not anyone is standing at it.</summary>
        public static bool IsNearSite(Vector3 p)
        {
            if (p.y < 1000f) { return false; }
            // This is asked every FixedUpdate, so the site list is cached for five seconds
            // and holds no reference to any game object, only two floats per site.
            if (Time.time - _siteCacheAt > 5f)
            {
                _siteCacheAt = Time.time;
                var list = new List<Vector2>(Pending);
                foreach (var rec in Ledger()) { list.Add(new Vector2(rec.Site.x, rec.Site.z)); }
                _siteCache = list;
            }
            float r = DungeonRadius;
            float r2 = r * r;
            foreach (var s in _siteCache)
            {
                float dx = p.x - s.x;
                float dz = p.z - s.y;
                if (dx * dx + dz * dz <= r2) { return true; }
            }
            return false;
        }

        /// <summary>
        /// True if a sky dungeon that is not an endless one lies within the horizontal radius
        /// of this position: another mod's sky dungeon, a live DungeonGenerator above the
        /// surface, or a saved object whose prefab carries a DungeonGenerator.
        /// </summary>
        public static bool ForeignDungeonNear(Vector3 candidate, float radius)
        {
            try
            {
                if (ScaryCaveSkyDungeon.HasNearbyDungeon(candidate, radius)) { return true; }

                // The scan runs at most once per frame; every caller in that frame shares it.
                if (_foreignSkyScanFrame != Time.frameCount)
                {
                    _foreignSkyScanFrame = Time.frameCount;
                    _foreignSkyGenerators.Clear();
                    var scene = ZNetScene.instance;
                    // Without ZNetScene the frame is already marked as scanned and the list is
                    // empty. Every other call in the same frame therefore also reports no foreign
                    // dungeon.
                    if (scene == null) { return false; }
                    foreach (var gen in UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
                    {
                        if (gen == null || gen.transform.position.y < 1000f) { continue; }
                        var view = gen.GetComponent<ZNetView>();
                        if (view != null && view.IsValid())
                        {
                            var zdo = view.GetZDO();
                            // Generators tagged as endless, or carrying a location name, belong to
                            // this mod and are not counted as foreign.
                            if (zdo.GetBool("ed_endless", false) || !string.IsNullOrEmpty(zdo.GetString("ed_loc", ""))) { continue; }
                        }
                        _foreignSkyGenerators.Add(gen.transform.position);
                    }
                    foreach (var z in AllZdos())
                    {
                        if (z == null) { continue; }
                        var pos = z.GetPosition();
                        if (pos.y < 1000f || z.GetBool("ed_endless", false) || !string.IsNullOrEmpty(z.GetString("ed_loc", ""))
                            || EndlessPortal.IsRiftHash(z.GetPrefab()) || z.GetPrefab() == "Player".GetStableHashCode()) { continue; }
                        var prefab = scene.GetPrefab(z.GetPrefab());
                        if (prefab == null || prefab.GetComponent<DungeonGenerator>() == null) { continue; }
                        // A saved object within 5 m (squared distance 25) of a listed generator is
                        // the same dungeon, so it is not added twice.
                        if (_foreignSkyGenerators.Any(p => (p - pos).sqrMagnitude < 25f)) { continue; }
                        _foreignSkyGenerators.Add(pos);
                    }
                }
                float r2 = radius * radius;
                foreach (var g in _foreignSkyGenerators)
                {
                    // Only horizontal distance counts. The height of the candidate is ignored.
                    if (new Vector2(g.x - candidate.x, g.z - candidate.z).sqrMagnitude <= r2) { return true; }
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning(
                    "Dungeon spacing: could not check foreign sky generators: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Diagnostic detail for a spacing rejection. Forces a fresh scan and lists the
        /// nearest foreign generators.
        /// </summary>
        public static string DescribeForeign(Vector3 near)
        {
            try
            {
                // Setting the frame to -1 forces a fresh scan. The position and radius passed
                // below only serve to trigger that scan, and the result is ignored.
                _foreignSkyScanFrame = -1;
                ForeignDungeonNear(near + Vector3.up * 5000f, 1f);
                var sb = new System.Text.StringBuilder();
                int n = 0;
                foreach (var p in _foreignSkyGenerators.OrderBy(
                    p => new Vector2(p.x - near.x, p.z - near.z).sqrMagnitude))
                {
                    // At most the six nearest generators are listed.
                    if (n++ >= 6) { break; }
                    sb.Append("(").Append(p.x.ToString("F0")).Append(", ")
                      .Append(p.y.ToString("F0")).Append(", ")
                      .Append(p.z.ToString("F0")).Append(") ");
                }

                return _foreignSkyGenerators.Count + " in all; nearest: " + sb;
            }
            catch (Exception ex)
            {
                return "unknown (" + ex.Message + ")";
            }
        }

        /// <summary>The site an object at this position belongs to, registered or still pending.</summary>
        public static bool TryFindSiteNear(Vector3 pos, float radius, out Vector3 site)
        {
            foreach (var r in Ledger())
            {
                if (Flat(r.Site, pos) <= radius) { site = r.Site; return true; }
            }
            var xz = new Vector2(pos.x, pos.z);
            foreach (var p in Pending)
            {
                if ((p - xz).magnitude <= radius)
                {
                    site = new Vector3(p.x, 0f, p.y);
                    return true;
                }
            }
            site = default;
            return false;
        }

        /// <summary>Called when someone enters, so the clock restarts from their arrival rather than from creation.</summary>
        public static void MarkEntered(Vector3 site, int today)
        {
            // Ledger() is read before Register writes the new key. Any older key for this site is
            // removed, leaving only today's.
            foreach (var r in Ledger().Where(r => Flat(r.Site, site) < 5f))
            {
                RemoveKey(r.Key);
            }
            Register(site, today);
        }

        // --- keys -----------------------------------------------------------------------

        private struct Rec { public int Day; public Vector3 Site; public string Key; }

        private static List<Rec> Ledger()
        {
            var list = new List<Rec>();
            foreach (var k in Keys())
            {
                if (!k.StartsWith(KeyPrefix, StringComparison.Ordinal)) { continue; }
                // A ledger key must split into exactly three parts: day, x, z. Negative
                // coordinates use '-', not '_', so they still parse. For example,
                // "endlessdungeon_12_1235_-87" gives day 12 at (1235, 0, -87).
                var rest = k.Substring(KeyPrefix.Length).Split('_');
                if (rest.Length == 3
                    && int.TryParse(rest[0], out int d)
                    && int.TryParse(rest[1], out int x)
                    && int.TryParse(rest[2], out int z))
                {
                    list.Add(new Rec { Day = d, Site = new Vector3(x, 0f, z), Key = k });
                }
            }
            return list;
        }

        /// <summary>
        /// The global keys on the world, cached for five seconds.
        /// Old builds stored them as a List&lt;string&gt; and new ones as a Dictionary.
        /// </summary>
        private static List<string> _keyCache = new List<string>();  // reassigned on refresh
        private static float _keyCacheAt = -99f;

        private static List<string> Keys()
        {
            // The cache is only reused when it holds something. An empty key list is read again
            // through reflection on every call.
            if (Time.time - _keyCacheAt < 5f && _keyCache.Count > 0) return _keyCache;
            _keyCacheAt = Time.time;
            var zs = ZoneSystem.instance;
            var f = zs != null ? HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_globalKeys") : null;
            var raw = f != null ? f.GetValue(zs) : null;
            var keys = new List<string>();
            // The dictionary check must come before the IEnumerable branch. A dictionary is also
            // IEnumerable and would yield key/value pairs instead of key strings.
            var dict = raw as System.Collections.IDictionary;
            if (dict != null)
            {
                foreach (object k in dict.Keys) { keys.Add(k.ToString()); }
            }
            else if (raw is System.Collections.IEnumerable e)
            {
                foreach (object k in e) { keys.Add(k.ToString()); }
            }
            _keyCache = keys;
            return keys;
        }

        internal static void InvalidateKeyCache() { _keyCacheAt = -99f; }

        private static void SetKey(string key)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) { return; }
            var one = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "SetGlobalKey", new[] { typeof(string) });
            if (one != null) { one.Invoke(zs, new object[] { key }); return; }
            var two = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "SetGlobalKey", new[] { typeof(string), typeof(string) });
            if (two != null) { two.Invoke(zs, new object[] { key, "" }); return; }
            BrareViaPlugin.Log.LogWarning("Could not record dungeon site: ZoneSystem.SetGlobalKey not found.");
        }

        private static void RemoveKey(string key)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) { return; }
            var remove = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "RemoveGlobalKey", new[] { typeof(string) });
            if (remove != null) { remove.Invoke(zs, new object[] { key }); }
            InvalidateKeyCache();
        }

        // --- location names --------------------------------------------------------------

        /// <summary>
        /// The location name of an endless dungeon is kept with its site.
        /// The site and the name travel as one global key, "endlessloc_x_z_name", so the
        /// name can always be found from the position.
        /// </summary>
        public static void SetSiteLoc(Vector3 site, string loc)
        {
            if (string.IsNullOrEmpty(loc)) { return; }
            // Older name keys within 5 m are removed first, so a site carries a single name.
            RemoveLocKeys(site);
            SetKey(LocPrefix + Mathf.RoundToInt(site.x) + "_" + Mathf.RoundToInt(site.z) + "_" + loc);
            InvalidateKeyCache();
        }

        public static string SiteLoc(Vector3 site)
        {
            foreach (var k in Keys())
            {
                if (ParseLocKey(k, out Vector3 at, out string loc) && Flat(at, site) < 5f) { return loc; }
            }
            return null;
        }

        private static bool ParseLocKey(string k, out Vector3 at, out string loc)
        {
            at = default;
            loc = null;
            // This prefix match ignores case, unlike the ordinal matches used for the other
            // prefixes.
            if (!k.StartsWith(LocPrefix, StringComparison.OrdinalIgnoreCase)) { return false; }
            // The split is capped at three parts, so the name itself may contain '_'.
            // "endlessloc_100_-40_Crypt_2" gives x 100, z -40 and name "Crypt_2".
            var rest = k.Substring(LocPrefix.Length).Split(new[] { '_' }, 3);
            if (rest.Length != 3 || !int.TryParse(rest[0], out int x) || !int.TryParse(rest[1], out int z)
                || rest[2].Length == 0) { return false; }
            at = new Vector3(x, 0f, z);
            // Only the text before the first space is kept as the name.
            loc = rest[2].Split(' ')[0];   // tolerate a stray trailing value in an old key
            return true;
        }

        private static void RemoveLocKeys(Vector3 site)
        {
            foreach (var k in Keys().ToList())
            {
                if (ParseLocKey(k, out Vector3 at, out _) && Flat(at, site) <= 5f) { RemoveKey(k); }
            }
        }

        /// <summary>
        /// The location name another rift linked to this site carries, skipping the rift at
        /// <paramref name="except"/>. A name that is found is recorded for the site.
        /// </summary>
        public static string LinkedPortalLoc(Vector3 site, Vector3 except, out bool anyLinked)
        {
            anyLinked = false;
            string loc = null;
            foreach (var z in AllZdos())
            {
                if (z == null || !EndlessPortal.IsRiftHash(z.GetPrefab())) { continue; }
                // The rift within 1 m of except is skipped.
                if ((z.GetPosition() - except).sqrMagnitude < 1f) { continue; }
                var s = z.GetVec3("ed_site", Vector3.zero);
                if (s == Vector3.zero || Flat(s, site) >= 5f) { continue; }
                anyLinked = true;
                var l = z.GetString("ed_loc", "");
                if (!string.IsNullOrEmpty(l)) { loc = l; break; }
            }
            // A name found on a linked rift is written back as the site's name key.
            if (loc != null) { SetSiteLoc(site, loc); }
            return loc;
        }

        private static string SkyKeyFor(Vector3 site)
        {
            return SkyPrefix + Mathf.RoundToInt(site.x) + "_" + Mathf.RoundToInt(site.z);
        }

        public static bool IsSkySite(Vector3 site)
        {
            // This is an exact key match. The site must round to the same integers it had when the
            // sky key was written.
            return Keys().Contains(SkyKeyFor(site));
        }

        private static void RemoveSkyKeys(Vector3 site)
        {
            foreach (var k in Keys().ToList())
            {
                if (!k.StartsWith(SkyPrefix, StringComparison.Ordinal)) { continue; }
                var rest = k.Substring(SkyPrefix.Length).Split('_');
                // Sky keys are removed anywhere within DungeonRadius, not only within the 5 m used
                // for ledger and name keys.
                if (rest.Length == 2
                    && int.TryParse(rest[0], out int x) && int.TryParse(rest[1], out int z)
                    && Flat(new Vector3(x, 0f, z), site) <= DungeonRadius)
                { RemoveKey(k); }
            }
        }

        // --- boss rooms --------------------------------------------------------------

        /// <summary>
        /// A marker for a boss room. It is a global key, and like every key it reaches
        /// every client, including one that joins later.
        /// </summary>
        public static void RegisterBossRoom(Vector3 pos)
        {
            // Boss room keys include height. (10.4, 1520.7, -3) becomes "endlessroom_10_1521_-3".
            SetKey(RoomPrefix + Mathf.RoundToInt(pos.x) + "_" + Mathf.RoundToInt(pos.y) + "_" + Mathf.RoundToInt(pos.z));
        }

        private static bool TryParseRoom(string key, out Vector3 pos)
        {
            pos = default;
            if (!key.StartsWith(RoomPrefix, StringComparison.Ordinal)) { return false; }
            var rest = key.Substring(RoomPrefix.Length).Split('_');
            if (rest.Length != 3
                || !int.TryParse(rest[0], out int x)
                || !int.TryParse(rest[1], out int y)
                || !int.TryParse(rest[2], out int z)) { return false; }
            pos = new Vector3(x, y, z);
            return true;
        }

        private static List<Vector3> _rooms = new List<Vector3>();
        private static float _roomsAt = -99f;

        /// <summary>True when the point is inside a registered boss room.</summary>
        public static bool IsInBossRoom(Vector3 p)
        {
            // Room positions are parsed again at most every 2 seconds.
            if (Time.time - _roomsAt > 2f)
            {
                _roomsAt = Time.time;
                _rooms = Keys()
                    .Select(k => TryParseRoom(k, out var r) ? (Vector3?)r : null)
                    .Where(r => r.HasValue)
                    .Select(r => r.Value)
                    .ToList();
            }
            foreach (var r in _rooms)
            {
                // A boss room reaches 25 m horizontally and 12 m vertically from its key position.
                if (Flat(r, p) <= 25f
                    && Mathf.Abs(r.y - p.y) <= 12f)
                {
                    return true;
                }
            }
            return false;
        }

        private static void RemoveRoomKeys(Vector3 site)
        {
            foreach (var k in Keys().ToList())
            {
                if (!TryParseRoom(k, out Vector3 r)) { continue; }
                if (Flat(r, site) > DungeonRadius) { continue; }
                RemoveKey(k);
            }
        }

        // --- the sweep ------------------------------------------------------------------

        /// <summary>Called regularly. Carries its own timers so it can be moved without rework.</summary>
        public static void Tick(float dt)
        {
            // Requests from clients, sites waiting for their last player, and rifts saved under the old id.
            RegisterRpc();
            CheckDeferred(dt);
            MigrateLegacyRifts(dt);
            // The sweep runs every 30 s. RPC registration, deferred leaves and migration run on
            // every tick, on their own timers.
            _timer += dt;
            if (_timer < 30f) { return; }
            _timer = 0f;

            if (!BrareViaPlugin.ResetNow.Value) { return; }
            var znet = ZNet.instance;
            // Sweeps run only on the server, and only once ZDOMan and ZoneSystem exist.
            if (znet == null || ZDOMan.instance == null || ZoneSystem.instance == null || !znet.IsServer())
            {
                return;
            }
            try { Sweep(); }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Dungeon reset sweep failed: " + ex.Message);
            }
        }

        private static void Sweep()
        {
            int today = Today();
            var recorded = Ledger();

            // Two expeditions on the same site: keep the most recent and sweep the other. Without
            // this, every portal in the second expedition finds a registered site on arrival and
            // is repaired onto it, so it fills the site both expeditions share instead of
            // building its own.
            foreach (var rec in recorded.Where(r => r.Key != null).ToList())
            {
                // Only a strictly later day replaces a key. Two keys on the same site with the
                // same day are both kept.
                if (recorded.Any(o => o.Key != null && o.Key != rec.Key && Flat(o.Site, rec.Site) < 5f && o.Day > rec.Day))
                {
                    RemoveKey(rec.Key);
                    recorded.RemoveAll(x => x.Key == rec.Key);
                }
            }

            bool all = BrareViaPlugin.ResetNow.Value;

            var due = recorded.Where(r => r.Key != null && all).ToList();
            // If nothing is due and the one-time backfill has already run, the manual reset has no
            // work left, so the flag is cleared here.
            if (all && due.Count == 0 && _legacyChecked)
            {
                BrareViaPlugin.ResetNow.Value = false;
                return;
            }
            if (_legacyChecked && due.Count == 0) { return; }

            var zdos = AllZdos();
            var portals = zdos.Where(z => EndlessPortal.IsRiftHash(z.GetPrefab())).ToList();

            // One-time backfill for sites created before they took a timestamp.
            if (!_legacyChecked)
            {
                // The backfill runs once per process, on the first sweep that gets past the early
                // returns.
                _legacyChecked = true;
                foreach (var z in portals)
                {
                    var site = z.GetVec3("ed_site", Vector3.zero);
                    if (site == Vector3.zero) { continue; }
                    if (recorded.Any(r => Flat(r.Site, site) < 5f)) { continue; }
                    int entered = z.GetInt("ed_entered", -1);
                    if (entered < 0)
                    {
                        entered = today;
                        // The server takes ownership of the ZDO before writing to it.
                        z.SetOwner(ServerId());
                        z.Set("ed_entered", entered);
                    }
                    Register(site, entered);
                    var backfilled = new Rec { Day = entered, Site = site, Key = KeyPrefix + entered + "_" + Mathf.RoundToInt(site.x) + "_" + Mathf.RoundToInt(site.z) };
                    recorded.Add(backfilled);
                    if (all) { due.Add(backfilled); }
                }
            }

            // Sites whose reset is waiting, and had someone standing in them.
            // They are retried on a later sweep until the last player has left.
            bool held = false;

            foreach (var rec in due)
            {
                // With ResetWaitsForPlayers, a site with a player inside is skipped. The held flag
                // keeps ResetNow set so a later sweep retries it.
                if (BrareViaPlugin.ResetWaitsForPlayers.Value && SomeoneInside(rec.Site, zdos))
                {
                    held = true;
                    continue;
                }
                int wiped = WipeAround(rec.Site, zdos);
                // WipeAround returns 0 when a foreign sky dungeon is in range. In that case the
                // site keeps its keys and stays in the ledger. Held stays false, so a manual reset
                // flag is still cleared at the end.
                if (wiped == 0 && ForeignDungeonNear(rec.Site, DungeonRadius)) { continue; }

                RemoveKey(rec.Key);
                RemoveRoomKeys(rec.Site);
                RemoveSkyKeys(rec.Site);     // sky seeds follow the site so they can rebuild

                RemoveLocKeys(rec.Site);
                // Every rift linked within 5 m of the site is returned to an unlinked state, and
                // its reset count goes up by one.
                foreach (var z in portals.Where(p => Flat(p.GetVec3("ed_site", Vector3.zero), rec.Site) < 5f))
                {
                    z.SetOwner(ServerId());
                    z.Set("ed_site", Vector3.zero);
                    z.Set("ed_loc", "");
                    z.Set("ed_bosses", false); // so a visit to the fresh dungeon gets its own boss-room keys
                    z.Set("ed_entered", -1);
                    z.Set("ed_resets", z.GetInt("ed_resets", 0) + 1);
                }
                BrareViaPlugin.Log.LogInfo(
                    $"Endless dungeon at ({rec.Site.x:F0}, {rec.Site.z:F0}) entered on day {rec.Day} has expired; {wiped} saved objects deleted.");
            }

            // One manual reset clears the flag. A reset that had to wait for players
            // to leave keeps the flag and is retried on a later sweep instead.
            if (all && !held) { BrareViaPlugin.ResetNow.Value = false; }
        }

        /// <summary>
        /// True if a site is already registered within 2 x DungeonRadius of the candidate.
        /// DungeonRadius is derived from BrareViaPlugin.ZoneSize.Value.
        /// </summary>
        public static bool NearExistingSite(Vector3 candidate)
        {
            // Only ledger sites count here, not pending ones.
            float min = DungeonRadius * 2f;
            return Ledger().Any(r => Flat(r.Site, candidate) < min);
        }

        /// <summary>
        /// Gives up on an endless dungeon and makes the world behave as though it had
        /// never been built: the ledger entry is removed, every object of that dungeon
        /// is deleted, the rift beacons are cleared to start over, and the site stops
        /// counting against the spacing checks.
        ///
        /// On the server this happens at once; a client asks the server to do it.
        /// </summary>
        public static void FailSite(Vector3 site, string reason)
        {
            try
            {
                var znet = ZNet.instance;
                if (znet == null || ZDOMan.instance == null) { return; }
                Rec? found = null;
                foreach (var r in Ledger())
                {
                    if (Flat(r.Site, site) < 5f) { found = r; break; }
                }
                // The wipe centres on the ledger site when one lies within 5 m, and on the given
                // position otherwise.
                Vector3 wipeAt = found.HasValue ? found.Value.Site : site;
                if (znet.IsServer())
                {
                    var zdos = AllZdos();
                    int wiped = WipeAround(wipeAt, zdos);
                    DungeonTheme.Forget(wipeAt);
                    if (found.HasValue) { RemoveKey(found.Value.Key); }
                    RemoveRoomKeys(wipeAt);
                    RemoveSkyKeys(wipeAt);
                    RemoveLocKeys(wipeAt);
                    foreach (var z in zdos.Where(p => EndlessPortal.IsRiftHash(p.GetPrefab())))
                    {
                        if (Flat(z.GetVec3("ed_site", Vector3.zero), wipeAt) >= 5f) { continue; }
                        z.SetOwner(ServerId());
                        z.Set("ed_site", Vector3.zero);
                        z.Set("ed_loc", "");
                        z.Set("ed_bosses", false);
                        z.Set("ed_entered", -1);
                        z.Set("ed_resets", z.GetInt("ed_resets", 0) + 1);
                        // Only a failed site marks its rifts with ed_failed; a normal sweep does
                        // not.
                        z.Set("ed_failed", true);
                    }
                    BrareViaPlugin.Log.LogInfo(
                        $"Endless dungeon failed ({reason}) at ({wipeAt.x:F0}, {wipeAt.z:F0}); {wiped} objects deleted, portal(s) cleared.");
                }
                else
                {
                    // A client deletes nothing itself. It still clears its own pending entry
                    // below.
                    AskServerToFail(wipeAt, reason);
                }
                // A pending entry for this site is cleared whether the wipe ran here or was
                // requested from the server.
                Pending.RemoveAll(p => (p - new Vector2(wipeAt.x, wipeAt.z)).magnitude < 5f);
                _siteCacheAt = -99f;
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("FailSite failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rifts saved under the old id are moved to the current one. Only objects that are
        /// not instantiated right now are touched, and only on the server.
        /// </summary>
        private static void MigrateLegacyRifts(float dt)
        {
            _migrateTimer += dt;
            if (_migrateTimer < 20f) { return; }
            _migrateTimer = 0f;
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || ZDOMan.instance == null) { return; }
            // The reflection lookup runs once; if SetPrefab is absent, migration stays off.
            if (!_setPrefabLooked)
            {
                _setPrefabLooked = true;
                _setPrefab = HarmonyLib.AccessTools.Method(typeof(ZDO), "SetPrefab", new[] { typeof(int) });
            }
            if (_setPrefab == null) { return; }
            int moved = 0;
            foreach (var z in AllZdos())
            {
                if (z == null || !EndlessPortal.IsLegacyHash(z.GetPrefab())) { continue; }
                // Only saved objects with no live instance are changed. A failure on one object is
                // ignored, and the loop goes on.
                if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(z) != null) { continue; }
                try
                {
                    _setPrefab.Invoke(z, new object[] { EndlessPortal.Hash });
                    moved++;
                }
                catch { }
            }
            if (moved > 0)
            {
                _migrated += moved;
                BrareViaPlugin.Log.LogInfo(
                    $"Stone of Sveigoir: {moved} saved Stone(s) moved to the new id 'stonerift' ({_migrated} so far).");
            }
        }

        /// <summary>
        /// For example, a ZoneSize of 600 gives a DungeonRadius of 300 + 200 = 500 m and a minimum
        /// spacing of 1000 m.
        /// </summary>
        public static float MinSpacing { get { return DungeonRadius * 2f; } }

        /// <summary>
        /// A player gave up on a dungeon. It is deleted once nobody else is inside;
        /// a client passes the request on to the server.
        /// </summary>
        internal static void LeaveSite(Vector3 site, string reason)
        {
            var znet = ZNet.instance;
            if (znet == null) { return; }
            if (znet.IsServer())
            {
                // On the server the leaver is this process's own session, so the local player is
                // not counted as still inside.
                Leave(site, reason, ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
                return;
            }
            RegisterRpc();
            var peers = znet.GetPeers();
            // The first peer is taken as the server. With no peer or no routed RPC, FailSite runs
            // instead. On a client that again only asks the server, logs when there is none, and
            // clears the pending entry.
            long server = peers != null && peers.Count > 0 ? peers[0].m_uid : 0L;
            if (ZRoutedRpc.instance == null || server == 0L)
            {
                FailSite(site, reason);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcLeave, site, reason);
        }

        private static void Leave(Vector3 site, string reason, long leaver)
        {
            if (OthersInside(site, leaver, out int others))
            {
                // Entries are keyed by the rounded x and z. A second leave on the same site only
                // replaces the stored reason.
                Deferred[new Vector2(Mathf.Round(site.x), Mathf.Round(site.z))] = reason;
                BrareViaPlugin.Log.LogInfo(
                    $"Endless dungeon at ({site.x:F0}, {site.z:F0}): a player left ({reason}); {others} still inside, so it stays until the last one leaves.");
                return;
            }
            FailSite(site, reason);
        }

        private static bool OthersInside(Vector3 site, long leaver, out int count)
        {
            count = 0;
            float r = DungeonRadius;
            // A player counts as inside when above y 1000 and within DungeonRadius horizontally.
            bool In(Vector3 at) { return at.y > 1000f && Flat(at, site) < r; }
            try
            {
                var znet = ZNet.instance;
                if (znet != null)
                {
                    foreach (var peer in znet.GetPeers())
                    {
                        // For peers, m_refPos is used as their position. The leaving peer is
                        // excluded.
                        if (peer != null && peer.m_uid != leaver && In(peer.m_refPos)) { count++; }
                    }
                }
                var local = Player.m_localPlayer;
                long me = ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L;
                // The local player counts unless dead or the leaver. If anything throws, the count
                // gathered so far is kept.
                if (local != null && me != leaver && !local.IsDead() && In(local.transform.position)) { count++; }
            }
            catch { }
            return count > 0;
        }

        private static void CheckDeferred(float dt)
        {
            if (Deferred.Count == 0) { return; }
            _deferredTimer += dt;
            if (_deferredTimer < 5f) { return; }
            _deferredTimer = 0f;
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) { return; }
            foreach (var entry in Deferred.ToList())
            {
                Vector3 site = Vector3.zero;
                bool found = false;
                foreach (var r in Ledger())
                {
                    if (Flat(r.Site, new Vector3(entry.Key.x, 0f, entry.Key.y)) < 5f)
                    {
                        site = r.Site;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // A site no longer in the ledger was already removed another way, so its entry
                    // is dropped without a wipe.
                    Deferred.Remove(entry.Key);
                    continue;
                }
                // Passing 0 as the leaver means every player found inside counts.
                if (OthersInside(site, 0L, out _)) { continue; }
                Deferred.Remove(entry.Key);
                BrareViaPlugin.Log.LogInfo(
                    $"Endless dungeon at ({site.x:F0}, {site.z:F0}): the last player has left; deleting it.");
                FailSite(site, entry.Value);
            }
        }

        internal static void RegisterRpc()
        {
            var rpc = ZRoutedRpc.instance;
            // Handlers are registered once per ZRoutedRpc instance. A new instance, such as one
            // from a new session, registers them again.
            if (rpc == null || rpc == _rpcFor) { return; }
            try
            {
                rpc.Register<Vector3, string>(RpcFail, (sender, site, reason) =>
                {
                    // A request is acted on only on the server, and only for a site in the ledger
                    // or linked from a rift.
                    if (ZNet.instance != null && ZNet.instance.IsServer() && IsKnownSite(site)) { FailSite(site, reason); }
                });
                rpc.Register<Vector3, string>(RpcLeave, (sender, site, reason) =>
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer() && IsKnownSite(site)) { Leave(site, reason, sender); }
                });
                _rpcFor = rpc;
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Could not register the dungeon wipe request: " + ex.Message);
            }
        }

        /// <summary>True if the position is a site in the ledger or one that a rift is linked to.</summary>
        private static bool IsKnownSite(Vector3 site)
        {
            // The key cache is dropped so the check reads the keys as they are now.
            InvalidateKeyCache();
            if (Ledger().Any(r => Flat(r.Site, site) < 5f)) { return true; }
            foreach (var z in AllZdos())
            {
                if (z == null || !EndlessPortal.IsRiftHash(z.GetPrefab())) { continue; }
                var s = z.GetVec3("ed_site", Vector3.zero);
                if (s != Vector3.zero && Flat(s, site) < 5f) { return true; }
            }
            BrareViaPlugin.Log.LogWarning(
                $"Endless dungeon: ignored a wipe request for ({site.x:F0}, {site.z:F0}), which is not a known site.");
            return false;
        }

        private static void AskServerToFail(Vector3 site, string reason)
        {
            RegisterRpc();
            var peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
            long server = peers != null && peers.Count > 0 ? peers[0].m_uid : 0L;
            if (ZRoutedRpc.instance == null || server == 0L)
            {
                BrareViaPlugin.Log.LogWarning("Endless dungeon: no server to ask for the wipe.");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcFail, site, reason);
            BrareViaPlugin.Log.LogInfo("Endless dungeon (" + reason + "): asked the server to delete it.");
        }

        /// <summary>The site an endless dungeon was built at, taken from its rifts. False if there are none.</summary>
        public static bool SiteFromPortals(Vector3 pos, out Vector3 site)
        {
            site = default;
            // The nearest linked site wins, and it must lie strictly within DungeonRadius. Rifts
            // with no link (zero) are skipped.
            float best = DungeonRadius;
            foreach (var z in AllZdos())
            {
                if (z == null || !EndlessPortal.IsRiftHash(z.GetPrefab())) { continue; }
                var s = z.GetVec3("ed_site", Vector3.zero);
                if (s == Vector3.zero) { continue; }
                float d = Flat(s, pos);
                if (d < best) { best = d; site = s; }
            }
            // This returns false when no rift qualified and site is still default.
            return site != default(Vector3);
        }

        /// <summary>True while the site is in the ledger or still pending.</summary>
        public static bool SiteAlive(Vector3 site)
        {
            if (Ledger().Any(r => Flat(r.Site, site) < 5f)) { return true; }
            var xz = new Vector2(site.x, site.z);
            return Pending.Any(p => (p - xz).magnitude < 5f);
        }

        /// <summary>The nearest registered or pending site within the dungeon radius.</summary>
        public static bool TryGetSiteAt(Vector3 pos, out Vector3 site)
        {
            site = default;
            if (!IsNearSite(pos)) { return false; }

            // Ledger sites come first. Pending sites are checked only when no ledger site is
            // within the radius, and one wins only by being closer.
            float best = float.MaxValue;
            foreach (var r in Ledger())
            {
                float d = Flat(r.Site, pos);
                if (d < best) { best = d; site = r.Site; }
            }
            // Without this return, a closer pending site could replace a ledger site inside the
            // radius.
            if (best < DungeonRadius) { return true; }

            foreach (var p in Pending)
            {
                float d = new Vector2(pos.x - p.x, pos.z - p.y).magnitude;
                if (d < best) { best = d; site = new Vector3(p.x, 0f, p.y); }
            }
            return best < DungeonRadius;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>Horizontal reach of a site: half the configured zone size plus 200 metres.</summary>
        private static float DungeonRadius { get { return BrareViaPlugin.ZoneSize.Value * 0.5f + 200f; } }

        // --- failure: give up on a dungeon and put the place back the way the world left it ---------

        private static bool SomeoneInside(Vector3 site, List<ZDO> zdos)
        {
            int playerPrefab = "Player".GetStableHashCode();
            foreach (var z in zdos)
            {
                if (z.GetPrefab() != playerPrefab) { continue; }
                // A player ZDO counts when above y 1000 and within DungeonRadius of the site.
                if (z.GetPosition().y > 1000f && Flat(z.GetPosition(), site) < DungeonRadius) { return true; }
            }
            return false;
        }

        private static int WipeAround(Vector3 site, List<ZDO> zdos)
        {
            // Never wipe over another mod's sky dungeon.
            if (ForeignDungeonNear(site, DungeonRadius))
            { BrareViaPlugin.Log.LogWarning(
                $"Reset: skipped the wipe at ({site.x:F0}, {site.z:F0}) because a foreign sky dungeon generator is inside the cleanup area. This protects another mod's dungeon; inspect the area before retrying.");
            return 0; }

            // Stop a later visit to this site from repairing it onto the site it was just wiped from.
            ForgetLocation(site);
            // MarkAnchorUsed runs before the delete loop and even when DestroyZDO is missing, as
            // do ForgetLocation and the pending cleanup.
            EndlessPortal.MarkAnchorUsed(site);

            // A site that is being wiped is by definition no longer pending.
            Pending.RemoveAll(p => (p - new Vector2(site.x, site.z)).magnitude < 5f);

            _siteCacheAt = -99f;
            // Deletion goes through ZDOMan.DestroyZDO via reflection. Without it, nothing is
            // deleted and 0 is reported.
            var destroy = HarmonyLib.AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
            if (destroy == null)
            {
                BrareViaPlugin.Log.LogWarning("ZDOMan.DestroyZDO not found; old dungeon objects left in the world.");
                return 0;
            }

            int playerPrefab = "Player".GetStableHashCode();
            int tombPrefab = "Player_tombstone".GetStableHashCode();
            long server = ServerId();
            int wiped = 0;
            int rescued = 0;
            bool haveHome = false;
            Vector3 home = default;
            foreach (var z in zdos)
            {
                int prefab = z.GetPrefab();
                // Players and rifts are never deleted by a wipe; rifts are reset separately.
                if (prefab == playerPrefab || EndlessPortal.IsRiftHash(prefab)) { continue; }
                var p = z.GetPosition();
                // Only objects above y 1000 and within DungeonRadius are deleted, so the surface
                // below is left alone.
                if (p.y < 1000f) { continue; }
                if (Flat(p, site) > DungeonRadius) { continue; }
                if (prefab == tombPrefab)
                {
                    // A death in the dungeon leaves its body behind. Deleting it would lose the
                    // player's corpse. Carry it out to the entrance instead, so the run still
                    // has somewhere to recover from.
                    if (!haveHome) { HomeFor(site, zdos, out home); haveHome = true; }
                    // The tombstone is placed 0.2 m above the home point. Home is found once, for
                    // the first tombstone, and shared by the rest.
                    RescueTombstone(z, home + Vector3.up * 0.2f, server);
                    rescued++;
                    continue;
                }
                // The server takes ownership before the ZDO is destroyed.
                z.SetOwner(server);
                destroy.Invoke(ZDOMan.instance, new object[] { z });
                wiped++;
            }
            if (rescued > 0)
            {
                BrareViaPlugin.Log.LogInfo(
                    $"{rescued} tombstone(s) carried out of the dungeon to the entrance.");
            }
            return wiped;
        }

        /// <summary>
        /// Moves a tombstone out of the site before the rest of it is deleted, and gives it
        /// a valid recovery position. The position is held in the ZDO as well as on the
        /// component: if the tombstone is unloaded before a client comes near it, the next
        /// instance is built from the ZDO and would otherwise be wherever it died.
        /// </summary>
        private static void RescueTombstone(ZDO z, Vector3 pos, long owner)
        {
            z.SetOwner(owner);
            // The ZDO position is set before the spawn point, so an instance rebuilt from the ZDO
            // appears at the rescue point.
            z.SetPosition(pos);
            DungeonFail.SetTombSpawnPoint(z, pos);
            try
            {
                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                var ts = view != null ? view.GetComponent<TombStone>() : null;
                if (ts != null) { DungeonFail.RelocateTombStone(ts, pos); }
            }
            catch { }
        }

        /// <summary>
        /// Where a tombstone carried out of a wiped site goes. Prefers the portal chamber, which
        /// is where a death mid-run is trying to get back to; falls back to the site itself.
        /// </summary>
        private static bool HomeFor(Vector3 site, List<ZDO> zdos, out Vector3 home)
        {
            ZDO entrance = null;
            ZDO any = null;
            float best = float.MaxValue;
            // A rift linked to the site is preferred at any distance. Otherwise the nearest rift
            // within 3000 m of the site is used.
            float bestAny = 3000f;
            foreach (var z in zdos)
            {
                if (z == null || !EndlessPortal.IsRiftHash(z.GetPrefab())) { continue; }
                float d = Flat(z.GetPosition(), site);
                var s = z.GetVec3("ed_site", Vector3.zero);
                if (s != Vector3.zero && Flat(s, site) < 5f && d < best) { best = d; entrance = z; }
                if (d < bestAny) { bestAny = d; any = z; }
            }
            var r = entrance ?? any;
            if (r != null)
            {
                // Home is 3 m in front of the rift along its facing and 0.5 m up.
                home = r.GetPosition() + r.GetRotation() * Vector3.forward * 3f + Vector3.up * 0.5f;
                return true;
            }
            // With no rift at all, home is the terrain at the site, or height 30 when there is no
            // WorldGenerator.
            float g = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(site.x, site.z) : 30f;
            home = new Vector3(site.x, g + 0.5f, site.z);
            return false;
        }

        /// <summary>
        /// The chamber of the nearest site that has a rift. For a tombstone whose recorded
        /// position is itself being removed.
        /// </summary>
        public static bool RiftHomeNear(Vector3 pos, out Vector3 home)
        {
            home = default;
            if (!SiteFromPortals(pos, out Vector3 site)) { return false; }
            return HomeFor(site, AllZdos(), out home);
        }
        /// <summary>
        /// Every object the save holds for this world that is loaded right now, read from
        /// ZDOMan's private object table, which is found by type rather than by name.
        /// </summary>
        internal static List<ZDO> AllZdosPublic() { return AllZdos(); }

        // Entry points for tests and the dev reset.
        internal static void SetKeyPublic(string key) { SetKey(key); InvalidateKeyCache(); }
        internal static void ClearKeyPublic(string key) { RemoveKey(key); InvalidateKeyCache(); }
        /// <summary>
        /// Unlike ClearKeyPublic, this relies only on the invalidation inside RemoveKey.
        /// </summary>
        internal static void RemoveKeyPublic(string key) { RemoveKey(key); }
        internal static List<string> KeysPublic() { InvalidateKeyCache(); return Keys(); }

        private static List<ZDO> AllZdos()
        {
            var m = ZDOMan.instance;
            // ZDOMan's object table is found by its type, not its name. This takes the first
            // instance field of type Dictionary<ZDOID, ZDO>. When there is none, every caller gets
            // an empty list: sweeps and fails then delete nothing, and the warning is logged only
            // once.
            var f = typeof(ZDOMan).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(fi => fi.FieldType == typeof(Dictionary<ZDOID, ZDO>));
            if (f == null)
            {
                if (!_warnedAllZdos)
                {
                    _warnedAllZdos = true;
                    BrareViaPlugin.Log.LogWarning(
                        "Reset: ZDOMan object table not found; world-wide reset disabled.");
                }
                return new List<ZDO>();
            }
            // ToList takes a snapshot of the values. Callers can then destroy ZDOs while they
            // loop, and the loop never enumerates the dictionary that the destroy changes.
            return ((Dictionary<ZDOID, ZDO>)f.GetValue(m)).Values.ToList();
        }

        private static void ForgetLocation(Vector3 site)
        {
            try
            {
                var table = HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_locationInstances")
                    ?.GetValue(ZoneSystem.instance) as System.Collections.IDictionary;
                // The location table is keyed by zone. The whole zone of the site is removed from
                // it.
                object d = ZoneSystem.GetZone(site);
                if (table != null && table.Contains(d)) { table.Remove(d); }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Could not remove the dungeon from the location table: " + ex.Message);
            }
        }

        private static long ServerId()
        {
            // GetSessionID is tried first, then GetMyID, each static or instance. If neither
            // exists the result is 0.
            var m = HarmonyLib.AccessTools.Method(typeof(ZDOMan), "GetSessionID")
                 ?? HarmonyLib.AccessTools.Method(typeof(ZDOMan), "GetMyID");
            if (m == null) { return 0L; }
            return Convert.ToInt64(m.Invoke(m.IsStatic ? null : ZDOMan.instance, null));
        }
        private static int _foreignSkyScanFrame = -1;
        private static readonly List<Vector3> _foreignSkyGenerators = new List<Vector3>();

        private static readonly List<Vector2> Pending = new List<Vector2>();   // sites registered here, whose key may not have arrived yet

        // Site positions from the ledger and the pending list, refreshed every five seconds.
        private static List<Vector2> _siteCache = new List<Vector2>();
        private static float _siteCacheAt = -99f;

        // Per site. If a player left while someone was still inside, the site is left
        // standing until the last player leaves.
        private static readonly System.Collections.Generic.Dictionary<Vector2, string> Deferred
            = new System.Collections.Generic.Dictionary<Vector2, string>();
    }
}
