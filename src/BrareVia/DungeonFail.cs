/*
 * Ends an endless-dungeon run when the player dies there or leaves, then brings the player and
 * their tombstone back to the dungeon entrance. Harmony patches on Player.OnDeath,
 * Player.CreateTombStone, TombStone.Awake and Game.FindSpawnPoint share static state.
 * OnDeathPostfix stores a one-shot respawn target and a tombstone home, FindSpawnPointPrefix
 * consumes the target, and the two tombstone postfixes move the grave to that home. Watch spots a
 * player who walks out of a site without the exit door, and it only works when called repeatedly
 * because it measures time between calls. Every failure path ends in Fail, which clears the site
 * and the player's custom-data link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Death and exit rules. Die in the dungeon or leave it: the run is over,
    /// the site is cleared, you respawn at your dungeon entrance and your
    /// tombstone is moved there.
    /// </summary>
    internal static class DungeonFail
    {
        /// <summary>
        /// One-shot respawn target set by OnDeathPostfix; cleared once FindSpawnPointPrefix uses
        /// it, after it is 300 s old, or on an exception.
        /// </summary>
        private static Vector3? _respawnAt;
        private static float _respawnSetAt;
        /// <summary>
        /// -1 means no wait for the area to load has begun yet.
        /// </summary>
        private static float _respawnWaitStart = -1f;
        /// <summary>
        /// -1 means the player is not currently counted as outside the site.
        /// </summary>
        private static float _outsideSince = -1f;
        /// <summary>
        /// Earliest time the next forced-environment check in AfterLeaving may run.
        /// </summary>
        private static float _envCheckAt;
        /// <summary>
        /// Last fail time per player user ID, used to ignore a second death report within 10 s.
        /// </summary>
        private static readonly Dictionary<long, float> _lastFail = new Dictionary<long, float>();

        // After a death in a dungeon, respawn at its entrance instead of the game's own spawn point.
        public static bool FindSpawnPointPrefix(Game __instance, ref Vector3 __0, ref bool __1, ref bool __result)
        {
            // Returning false skips the game's own search, so __0 and __result become its outputs;
            // returning true leaves the normal spawn point in place.
            try
            {
                if (!_respawnAt.HasValue) return true;
                // A stale target is dropped. For example, a target set at t=100 is discarded by a
                // call at t=401.
                if (Time.time - _respawnSetAt > 300f) { _respawnAt = null; return true; }
                bool allowed = true;
                // If the field cannot be read, allowed stays true.
                try { allowed = Fast.Field<bool>(__instance, "m_respawnAfterDeath"); } catch { }
                if (!allowed) return true;

                Vector3 target = _respawnAt.Value;
                __1 = false;
                // Moving the reference position toward the entrance makes the game load the zones
                // around it while the death screen waits.
                if (ZNet.instance != null) ZNet.instance.SetReferencePosition(target);

                // Hold the death screen open until the area around the entrance is ready.
                if (_respawnWaitStart < 0f) _respawnWaitStart = Time.time;
                float waited = Time.time - _respawnWaitStart;
                // The wait lasts at least 1.5 s and at most 20 s. At 0.8 s the prefix reports no
                // spawn point, so the game asks again later; at 2 s it goes on if AreaReady
                // agrees; at 20 s it goes on regardless.
                if (waited < 20f && !(waited > 1.5f && AreaReady(target)))
                {
                    __0 = Vector3.zero;
                    __result = false;
                    return false;
                }

                try
                {
                    // Without ZoneSystem the ground is taken as target.y, so the check below
                    // always raises the target by 0.3.
                    float gh = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(target) : target.y;
                    // Keeps the player above the ground. For example, ground at 32.0 and a target
                    // at 31.5 give 32.3.
                    if (target.y < gh + 0.3f) target.y = gh + 0.3f;
                }
                catch { }

                __0 = target;
                __result = true;
                // Consumes the target and resets the wait, so a later death starts fresh.
                _respawnAt = null;
                _respawnWaitStart = -1f;
                BrareViaPlugin.Log.LogInfo("Respawning at your dungeon entrance.");
                BrareViaPlugin.Instance.StartCoroutine(FadeBackMessage());
                return false;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Dungeon entrance respawn failed, using the game's own spawn point: " + e.Message);
                _respawnAt = null;
                return true;
            }
        }

        /// <summary>
        /// Checks every 0.5 s for up to 30 s until the local player is alive, then waits 1.5 s more
        /// and shows one centre message. The text depends on Thor.HandlesDungeons.
        /// </summary>
        private static IEnumerator FadeBackMessage()
        {
            for (float t = 0f; t < 30f; t += 0.5f)
            {
                var player = Player.m_localPlayer;
                if (player != null && !player.IsDead())
                {
                    yield return new WaitForSeconds(1.5f);
                    player = Player.m_localPlayer;
                    if (player != null)
                        player.Message(MessageHud.MessageType.Center,
                            Thor.HandlesDungeons ? "You fade back to Thor." : "You return to your dungeon entrance.",
                            0, null);
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        private static MethodInfo _areaReady;
        private static bool _areaReadyLooked;
        /// <summary>
        /// Looks up ZNetScene.IsAreaReady once by reflection and caches the result. A missing
        /// method, a missing scene or a failed call all count as ready, so the respawn then goes
        /// ahead after the 1.5 s minimum.
        /// </summary>
        private static bool AreaReady(Vector3 pos)
        {
            if (!_areaReadyLooked)
            {
                _areaReadyLooked = true;
                _areaReady = AccessTools.Method(typeof(ZNetScene), "IsAreaReady", new System.Type[] { typeof(Vector3) });
            }
            if (_areaReady == null || ZNetScene.instance == null) return true;
            try { return (bool)_areaReady.Invoke(ZNetScene.instance, new object[] { pos }); }
            catch { return true; }
        }

        /// <summary>
        /// Registers the four patches; each missing target is skipped.
        /// </summary>
        public static void Apply(Harmony h)
        {
            var die = AccessTools.Method(typeof(Player), "OnDeath");
            if (die != null) h.SafePatch(die,
                postfix: new HarmonyMethod(typeof(DungeonFail).GetMethod("OnDeathPostfix")));
            else BrareViaPlugin.Log.LogWarning("DungeonFail: Player.OnDeath not found.");

            var tomb = AccessTools.Method(typeof(Player), "CreateTombStone");
            if (tomb != null) h.SafePatch(tomb,
                postfix: new HarmonyMethod(typeof(DungeonFail).GetMethod("CreateTombStonePostfix")));
            var tombAwake = AccessTools.Method(typeof(TombStone), "Awake");
            if (tombAwake != null) h.SafePatch(tombAwake,
                postfix: new HarmonyMethod(typeof(DungeonFail).GetMethod("TombStoneAwakePostfix")));

            // FindSpawnPoint is matched by shape (bool return, first two parameters ref Vector3
            // and ref bool), so an overload with extra trailing parameters still matches.
            var findSpawn = AccessTools.GetDeclaredMethods(typeof(Game))
                .FirstOrDefault(m =>
                {
                    if (m.Name != "FindSpawnPoint" || m.ReturnType != typeof(bool)) return false;
                    var ps = m.GetParameters();
                    return ps.Length >= 2
                        && ps[0].ParameterType == typeof(Vector3).MakeByRefType()
                        && ps[1].ParameterType == typeof(bool).MakeByRefType();
                });
            // Priority.First puts this prefix ahead of other prefixes, so it can skip the original
            // before they decide.
            if (findSpawn != null) h.SafePatch(findSpawn,
                prefix: new HarmonyMethod(typeof(DungeonFail).GetMethod("FindSpawnPointPrefix")) { priority = Priority.First });
            else BrareViaPlugin.Log.LogWarning("DungeonFail: Game.FindSpawnPoint not found; after dying in a dungeon you respawn at your bed.");
            BrareViaPlugin.Log.LogInfo("DungeonFail: death and exit fail rules active.");
        }

        // The portal already said goodbye and sent you home; when you get there,
        // that is the end of the run either way.
        public static void OnPlayerExit(Player p)
        {
            // Called when the exit portal sends the player home.
            if (p == null) return;
            // _inside is cleared before ResolveSite runs, so that lookup cannot fall back on it.
            // The 15 s quiet window keeps Watch from failing the same run a second time.
            _inside = null;
            _outsideSince = -1f;
            _quietUntil = Time.time + 15f;
            if (!ResolveSite(p, p.transform.position, out var site))
            {
                BrareViaPlugin.Log.LogWarning("Endless dungeon exit: could not tell which dungeon you left; nothing deleted.");
                return;
            }
            DungeonCache.ClearSite(site);
            Fail(p, site, "exit");
            p.Message(MessageHud.MessageType.Center, "You leave the endless dungeon. Your run is over.");
        }

        // Leaving the dungeon area any other way than through the exit counts
        // as leaving too, once you have been outside for a moment.
        private static Vector3? _inside;
        /// <summary>
        /// Time of the local player's last dungeon death; Watch ignores leaving for 60 s after it.
        /// </summary>
        private static float _lastDeathAt = -999f;
        /// <summary>
        /// Until this time Watch tracks nothing.
        /// </summary>
        private static float _quietUntil = -999f;
        /// <summary>
        /// Last time AfterLeaving saw the player inside a site or above y 1000.
        /// </summary>
        private static float _wasInsideAt = -999f;
        /// <summary>
        /// Steps: skip dead players, clean up the environment, honour the quiet window, refresh
        /// _inside while the player is in a site, and otherwise fail the run once the player has
        /// been outside long enough.
        /// </summary>
        public static void Watch()
        {
            var p = Player.m_localPlayer;
            if (p == null) { _inside = null; _outsideSince = -1f; return; }
            if (p.IsDead()) return;
            AfterLeaving(p);
            // AfterLeaving has already run, so environment cleanup still happens during the quiet
            // window.
            if (Time.time < _quietUntil) { _inside = null; _outsideSince = -1f; return; }
            Vector3 pos = p.transform.position;
            if (EndlessPortal.IsSite(pos))
            {
                // If both lookups fail, _inside keeps its earlier value.
                if (EndlessReset.TryGetSiteAt(pos, out var st) || TrySiteFromCustomData(p, out st))
                    _inside = st;
                _outsideSince = -1f;
                return;
            }
            if (_inside == null) return;
            // A death is handled by OnDeathPostfix, so respawning away from the site must not also
            // count as an exit.
            if (Time.time - _lastDeathAt < 60f) { _inside = null; return; }
            // A teleport in progress is not leaving.
            if (p.IsTeleporting()) return;
            // A short moment outside does not count yet.
            if (_outsideSince < 0f) { _outsideSince = Time.time; return; }
            // For example, the first call outside at t=50 stamps _outsideSince, calls before t=52
            // return early, and the call at t=52 fails the run.
            if (Time.time - _outsideSince < 2f) return;
            Vector3 gone = _inside.Value;
            _inside = null; _outsideSince = -1f;
            BrareViaPlugin.Log.LogInfo("Left the endless dungeon without its exit door: deleting it.");
            DungeonCache.ClearSite(gone);
            Fail(p, gone, "exit");
            p.Message(MessageHud.MessageType.Center, "You leave the endless dungeon. Your run is over.");
        }

        /// <summary>
        /// Case-insensitive substring test against a fixed word list. For example, "Crypt2" matches
        /// "crypt".
        /// </summary>
        private static bool DungeonEnv(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            foreach (var w in new[] { "crypt", "cave", "mine", "dungeon", "interior", "hole", "tunnel", "morkh", "mörk", "frostcave", "sunken" })
                if (n.Contains(w)) return true;
            return false;
        }
        /// <summary>
        /// Anywhere in a site or above y 1000 counts as inside. Elsewhere the check is throttled by
        /// _envCheckAt.
        /// </summary>
        private static void AfterLeaving(Player p)
        {
            Vector3 pos = p.transform.position;
            if (EndlessPortal.IsSite(pos) || pos.y > 1000f) { _wasInsideAt = Time.time; return; }
            if (p.IsTeleporting()) return;
            if (Time.time < _envCheckAt) return;
            _envCheckAt = Time.time + Jit.Of(1f);
            // For 20 s after last being inside, any forced environment is cleared. After that,
            // only a dungeon-like one is cleared, and only when the player is not within a
            // matching EnvZone.
            bool leftADungeon = (Time.time - _wasInsideAt) <= 20f;
            try
            {
                var env = EnvMan.instance;
                if (env != null)
                {
                    string forced = Fast.Field<string>(env, "m_forceEnv");
                    if (!string.IsNullOrEmpty(forced) && (leftADungeon || (DungeonEnv(forced) && !InZoneOf(pos, forced))))
                    {
                        // Calls SetForceEnvironment by reflection; if the method is not found,
                        // nothing is called.
                        AccessTools.Method(typeof(EnvMan), "SetForceEnvironment", new Type[] { typeof(string) })?.Invoke(env, new object[] { "" });
                        BrareViaPlugin.Log.LogInfo("Left the dungeon: its environment '" + forced + "' (sky, fog, sound) is cleared.");
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Could not clear the dungeon environment: " + e.Message); }
            if (leftADungeon) FixedDungeonLife.HideMist();
        }
        /// <summary>
        /// True when pos lies in the collider bounds of an active EnvZone whose environment name
        /// matches, ignoring case. An exception also gives true, so the caller leaves the
        /// environment alone.
        /// </summary>
        private static bool InZoneOf(Vector3 pos, string env)
        {
            try
            {
                foreach (var z in UnityEngine.Object.FindObjectsByType<EnvZone>(FindObjectsSortMode.None))
                {
                    if (z == null || !z.isActiveAndEnabled) continue;
                    if (!string.Equals(z.m_environment, env, StringComparison.OrdinalIgnoreCase)) continue;
                    var col = z.GetComponent<Collider>();
                    if (col != null && col.bounds.Contains(pos)) return true;
                }
            }
            // When unsure, do not touch the environment.
            catch { return true; }
            return false;
        }

        /// <summary>
        /// Tries four sources in order: the reset registry at pos, the ed_site custom data
        /// (rejected if it is the zero vector), the tracked _inside, and then nearby portals.
        /// </summary>
        private static bool ResolveSite(Player p, Vector3 pos, out Vector3 site)
        {
            if (EndlessReset.TryGetSiteAt(pos, out site)) return true;
            if (TrySiteFromCustomData(p, out site) && site != Vector3.zero)
                return true;
            if (_inside != null)
            {
                site = _inside.Value;
                return true;
            }
            return EndlessReset.SiteFromPortals(pos, out site);
        }

        /// <summary>
        /// Handles only the local player or a player this client owns.
        /// </summary>
        public static void OnDeathPostfix(Player __instance)
        {
            try
            {
                if (__instance == null) return;
                if (__instance != Player.m_localPlayer && !__instance.IsOwner()) return;
                Vector3 pos = __instance.transform.position;

                // A sky cave with a return point sends the player back where they went in and
                // records the tombstone home. It returns early, so no site is cleared and no fail
                // is recorded.
                if (__instance == Player.m_localPlayer && ScaryCaveSkyDungeon.TryCaveAt(pos, out var cave) && cave.HasReturn)
                {
                    _respawnAt = cave.ReturnPos;
                    _respawnSetAt = Time.time; _respawnWaitStart = -1f;
                    _lastTombHome = cave.ReturnPos;
                    _lastTombHomeAt = Time.time;
                    BrareViaPlugin.Log.LogInfo($"Died in a cave: you will respawn where you went in ({cave.ReturnPos.x:F0}, {cave.ReturnPos.y:F0}, {cave.ReturnPos.z:F0}).");
                    __instance.Message(MessageHud.MessageType.Center, "You fell in this cave. Your run is over.");
                    return;
                }

                // Counts as in a dungeon if the player is in a site, near one, or is tracked
                // inside and above y 1000.
                bool inCache = EndlessPortal.IsSite(pos) || EndlessReset.IsNearSite(pos) || (_inside != null && pos.y > 1000f);
                if (!inCache) return;

                Vector3 home;
                if (__instance == Player.m_localPlayer)
                {
                    // Only the local player gets a respawn target, taken from ed_return or else
                    // from a rift home near the death.
                    if (TryReturnPos(__instance, out home) || EndlessReset.RiftHomeNear(pos, out home))
                    {
                        _respawnAt = home;
                        _respawnSetAt = Time.time; _respawnWaitStart = -1f;
                        BrareViaPlugin.Log.LogInfo($"Died in an endless dungeon: you will respawn at your dungeon entrance ({home.x:F0}, {home.y:F0}, {home.z:F0}).");
                    }
                }

                long id = __instance.GetZDOID().UserID;
                // For example, a death at t=200 followed by another report at t=205 is ignored
                // from here on. The respawn target above was still set.
                if (_lastFail.TryGetValue(id, out float last) && Time.time - last < 10f) return;
                _lastFail[id] = Time.time;

                // Runs before _inside is cleared below, so the tracked site can still serve as a
                // fallback.
                bool known = ResolveSite(__instance, pos, out var siteToDelete);
                if (__instance == Player.m_localPlayer)
                {
                    _lastDeathAt = Time.time;
                    _inside = null;
                    _outsideSince = -1f;
                }
                __instance.Message(MessageHud.MessageType.Center, "You fell in this dungeon. Your run is over.");
                __instance.Message(MessageHud.MessageType.TopLeft, "Your belongings wait by your dungeon entrance.");

                // Even when the site is unknown, the custom-data link is cleared so the player is
                // no longer tied to a run.
                if (!known)
                {
                    BrareViaPlugin.Log.LogWarning("Died in an endless dungeon but could not tell which one; nothing deleted.");
                    ClearLink(__instance);
                }
                else
                {
                    Fail(__instance, siteToDelete, "death");
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("DungeonFail OnDeath: " + e.Message); }
        }

        /// <summary>
        /// Home recorded at death or tombstone creation; TombStoneAwakePostfix reuses it for 120 s.
        /// </summary>
        private static Vector3? _lastTombHome;
        private static float _lastTombHomeAt;
        /// <summary>
        /// Moves the tombstone nearest the player, if one is closer than 30 m, to the return point
        /// raised by 0.2. The sky-cave case is tried before the endless-site case.
        /// </summary>
        public static void CreateTombStonePostfix(Player __instance)
        {
            try
            {
                if (__instance == null) return;
                if (ScaryCaveSkyDungeon.TryCaveAt(__instance.transform.position, out var cave) && cave.HasReturn)
                {
                    _lastTombHome = cave.ReturnPos;
                    _lastTombHomeAt = Time.time;
                    TombStone nearestCave = null;
                    float bestDist = 30f;
                    foreach (var ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        if (ts == null) continue;
                        float d = Vector3.Distance(ts.transform.position, __instance.transform.position);
                        if (d >= bestDist) continue;
                        bestDist = d; nearestCave = ts;
                    }
                    if (nearestCave != null)
                        RelocateTombStone(nearestCave, cave.ReturnPos + Vector3.up * 0.2f);
                    return;
                }

                if (!(EndlessPortal.IsSite(__instance.transform.position) || EndlessReset.IsNearSite(__instance.transform.position))) return;
                if (!TryReturnPos(__instance, out var home) && !EndlessReset.RiftHomeNear(__instance.transform.position, out home)) return;
                _lastTombHome = home;
                _lastTombHomeAt = Time.time;
                home += Vector3.up * 0.2f;

                TombStone nearest = null;
                float best = 30f;
                foreach (var ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (ts == null) continue;
                    float d = Vector3.Distance(ts.transform.position, __instance.transform.position);
                    if (d >= best) continue;
                    best = d; nearest = ts;
                }
                if (nearest == null) return;
                RelocateTombStone(nearest, home);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("DungeonFail CreateTombStone: " + e.Message); }
        }

        /// <summary>
        /// Catches tombstones that wake inside a site, for example after the zone reloads. The home
        /// is chosen before the height check, and a tombstone below y 500 is left where it is.
        /// </summary>
        public static void TombStoneAwakePostfix(TombStone __instance)
        {
            try
            {
                if (__instance == null) return;
                Vector3 p = __instance.transform.position;
                if (p.y > 1000f && ScaryCaveSkyDungeon.TryCaveAt(p, out var cave) && cave.HasReturn)
                {
                    RelocateTombStone(__instance, cave.ReturnPos + Vector3.up * 0.2f);
                    return;
                }
                if (!(EndlessPortal.IsSite(p) || EndlessReset.IsNearSite(p))) return;
                var local = Player.m_localPlayer;
                Vector3 home;
                if (_lastTombHome.HasValue && Time.time - _lastTombHomeAt < 120f)
                    home = _lastTombHome.Value;
                else if (!(local != null && TryReturnPos(local, out home))
                    && !EndlessReset.RiftHomeNear(p, out home))
                    return;
                if (p.y < 500f) return;
                home += Vector3.up * 0.2f;
                RelocateTombStone(__instance, home);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("DungeonFail TombStoneAwake: " + e.Message); }
        }

        /// <summary>
        /// Key for the tombstone's stored spawn point, read once from ZDOVars.s_spawnPoint; 0 means
        /// it was not found.
        /// </summary>
        private static int _spawnPointHash;
        private static bool _spawnPointLooked;
        internal static void SetTombSpawnPoint(ZDO zdo, Vector3 pos)
        {
            if (!_spawnPointLooked)
            {
                _spawnPointLooked = true;
                try
                {
                    var tHash = AccessTools.TypeByName("ZDOVars");
                    var fField = tHash != null ? AccessTools.Field(tHash, "s_spawnPoint") : null;
                    if (fField != null) _spawnPointHash = (int)fField.GetValue(null);
                }
                catch { }
                if (_spawnPointHash == 0)
                    BrareViaPlugin.Log.LogWarning("Tombstone: ZDOVars.s_spawnPoint not found; trying the usual names.");
            }
            if (_spawnPointHash != 0) zdo.Set(_spawnPointHash, pos);
            else
            {
                // With no known key, the position is written under both spellings.
                zdo.Set(StringExtensionMethods.GetStableHashCode("spawnpoint"), pos);
                zdo.Set(StringExtensionMethods.GetStableHashCode("SpawnPoint"), pos);
            }
        }

        /// <summary>
        /// Updates the networked record first: taking ownership, then position and spawn point. It
        /// then moves the local transform and rigidbody, zeroes the velocity, and syncs physics so
        /// the move takes effect at once. With an invalid view, only the local object moves.
        /// </summary>
        internal static void RelocateTombStone(TombStone ts, Vector3 worldPos)
        {
            var view = ts.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                var zdo = view.GetZDO();
                if (zdo != null)
                {
                    zdo.SetOwner(ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
                    zdo.SetPosition(worldPos);
                    SetTombSpawnPoint(zdo, worldPos);
                }
            }
            ts.transform.position = worldPos;
            var rb = ts.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = worldPos; rb.linearVelocity = Vector3.zero; }
            Physics.SyncTransforms();
            BrareViaPlugin.Log.LogInfo($"Tombstone moved to entrance portal at ({worldPos.x:F0}, {worldPos.y:F0}, {worldPos.z:F0}).");
        }

        /// <summary>
        /// A zero site skips all site cleanup, and DungeonTheme.Forget runs only when this instance
        /// is not the server. The link is cleared in every case.
        /// </summary>
        private static void Fail(Player p, Vector3 site, string reason)
        {
            if (site != Vector3.zero)
            {
                DungeonCache.ClearSite(site);
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    DungeonTheme.Forget(site);
                EndlessReset.LeaveSite(site, reason);
            }
            ClearLink(p);
        }

        /// <summary>
        /// The current run ID is copied to ed_out before the ed_ keys are removed, so the last run
        /// stays known after the link is gone.
        /// </summary>
        private static void ClearLink(Player p)
        {
            if (p == null || p.m_customData == null) return;
            if (p.m_customData.TryGetValue("ed_run", out string run) && !string.IsNullOrEmpty(run))
                p.m_customData["ed_out"] = run;
            p.m_customData.Remove("ed_run");
            p.m_customData.Remove("ed_return");
            p.m_customData.Remove("ed_site");
            p.m_customData.Remove("ed_loc");
            p.m_customData.Remove("ed_return_odin");
        }

        /// <summary>
        /// Parses an "x,y,z" string with the invariant culture. For example, "10.5,32,-7" gives
        /// (10.5, 32, -7), while "1,2" has two parts and fails.
        /// </summary>
        private static bool TryReturnPos(Player p, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (p == null || p.m_customData == null) return false;
            if (!p.m_customData.TryGetValue("ed_return", out string r) && !p.m_customData.TryGetValue("ed_return", out r)) return false;
            var parts = r.Split(',');
            if (parts.Length != 3) return false;
            return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.z);
        }

        /// <summary>
        /// Same format as ed_return, but read from ed_site. A zero vector passes here; ResolveSite
        /// rejects it.
        /// </summary>
        private static bool TrySiteFromCustomData(Player p, out Vector3 site)
        {
            site = default;
            if (p == null || p.m_customData == null) return false;
            if (!p.m_customData.TryGetValue("ed_site", out string r)) return false;
            var parts = r.Split(',');
            if (parts.Length != 3) return false;
            return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out site.x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out site.y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out site.z);
        }
    }
}
