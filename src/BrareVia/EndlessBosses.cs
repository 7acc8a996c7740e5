using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BrareVia
{
    // Boss / elite placement for brarevia.
    //
    // Bosses go deep into the dungeon, never into the entrance chamber:
    //
    //   1. a fixed-interior dungeon (no generator) uses its own creature spawn points, deepest
    //      first, up to `FixedBossCount`;
    //   2. a generated dungeon uses its rooms (optionally the largest ones first), picked so each
    //      boss has its own space, sitting on the floor.
    internal static class EndlessBosses
    {
        private static System.Type _roomType;
        private static bool _roomTypeLooked;

        private const string DoneKey = "ed_bosses";

        // Waits for the room count to settle, then reports how big the dungeon came out.
        public static IEnumerator WaitForGeneration(Vector3 site, float maxSeconds)
        {
            var gen = DungeonRegistry.Find(site, 300f);
            var roomsField = AccessTools.Field(typeof(DungeonGenerator), "m_placedRooms");
            if (gen == null) yield break;
            int last = -1;
            float stable = 0f;
            for (float t = 0f; t < maxSeconds; t += 0.5f)
            {
                // The generator may be destroyed while waiting, so it is looked up again by site.
                if (gen == null)
                {
                    gen = DungeonRegistry.Find(site, 300f);
                    if (gen == null) yield break;
                }
                int now = RoomCount(gen, roomsField);
                // A zero count never counts as stable. Stability needs seven equal readings in a
                // row, about three seconds unchanged: the first only sets `last`, and each later
                // match adds 0.5 up to 3. Otherwise the loop runs until maxSeconds.
                stable = now > 0 && now == last ? stable + 0.5f : 0f;
                last = now;
                if (stable >= 3f) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (gen == null) yield break;
            BrareViaPlugin.Log.LogInfo(
                $"Endless dungeon '{gen.name}' came out with {last} room(s) (settings: min {gen.m_minRooms}, max {gen.m_maxRooms}).");
            // `last` stays -1 when the loop never ran (maxSeconds <= 0), so no warning then; fewer
            // than 8 rooms triggers it.
            if (last >= 0 && last < 8)
                BrareViaPlugin.Log.LogWarning(
                    "That is a very small dungeon: the generator stopped early. Look at the game's " +
                    "own 'Generating ... Bounds diff' and 'Placed N rooms' lines just above: a box " +
                    "that does not contain the entrance level (too short vertically) is the usual " +
                    "cause; then MinRooms.");
        }

        // Once the layout has had a moment to settle (waiting for the room count to stop changing
        // keeps it the same on every machine, and a dungeon that never grows anyway just proceeds
        // after the timeout).
        public static IEnumerator Populate(Player player, Vector3 site, Vector3 entry, ZNetView portal)
        {
            if (!BrareViaPlugin.BossesEnabled.Value) yield break;
            if (portal == null || !portal.IsValid()) yield break;
            var zdo = portal.GetZDO();
            // Already populated: the flag is kept on the portal's ZDO, so every client sees it.
            if (zdo.GetBool(DoneKey)) yield break;

            var gen = DungeonRegistry.Find(site, 300f);
            var roomsField = AccessTools.Field(typeof(DungeonGenerator), "m_placedRooms");

            if (gen == null)
            {
                // A fixed-interior dungeon: its own creature spawn points become the boss spots.
                var spots = new List<Vector3>();
                var spawners = new List<GameObject>();
                yield return CollectSpawnPoints(site, entry, spots, spawners);

                if (spots.Count == 0)
                {
                    BrareViaPlugin.Log.LogWarning(
                        "Bosses: fixed-interior dungeon with no usable creature spawn points; no bosses placed.");
                    yield break;
                }

                yield return PlaceBosses(player, site, entry, portal, zdo, null, spots, spawners);
                yield break;
            }

            int last = -1;
            float stable = 0f;
            for (float t = 0f; t < 60f; t += 0.5f)
            {
                if (gen == null)
                {
                    gen = DungeonRegistry.Find(site, 300f);
                    if (gen == null) yield break; // destroyed or turned back out: nothing to do
                }
                int now = RoomCount(gen, roomsField);
                // Same rule as WaitForGeneration: seven equal non-zero readings, or the 60 s
                // timeout.
                stable = now > 0 && now == last ? stable + 0.5f : 0f;
                last = now;
                if (stable >= 3f) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (gen == null) yield break;

            var all = RoomPoints(gen, roomsField);
            if (all.Count == 0) yield break;

            // Optional: prefer the dungeon's large rooms for the bosses. Off means they come from
            // every room of the dungeon, so a dungeon built from small pieces still gets them.
            var pool = all;
            // With no room size read (all areas zero), ordering by area would mean nothing, so
            // every room stays in the pool.
            if (BrareViaPlugin.BossLargeRooms.Value && all.Any(r => r.Area > 0))
            {
                // Example: BossCount 3, 40 rooms and BossLargeFraction 0.25 give max(6, 10) = 10
                // largest rooms. The pool is always at least twice the boss count, so spacing
                // still leaves choices.
                int want = Mathf.Max(BrareViaPlugin.BossCount.Value * 2,
                                    Mathf.CeilToInt(all.Count * BrareViaPlugin.BossLargeFraction.Value));
                pool = all.OrderByDescending(r => r.Area).Take(want).ToList();
            }

            var picks = PickRooms(pool, all, entry,
                                  BrareViaPlugin.BossCount.Value,
                                  BrareViaPlugin.BossSpacing.Value,
                                  BrareViaPlugin.BossMinRoomRadius.Value);
            if (picks.Count == 0) yield break;
            yield return PlaceBosses(player, site, entry, portal, zdo, gen, picks, null);
        }

        // For a fixed-interior dungeon: the creature spawners inside the site. `spawners` runs
        // alongside `spots`; an entry left null keeps its spawner in place.
        private static IEnumerator CollectSpawnPoints(Vector3 site, Vector3 entry,
                                                      List<Vector3> spots, List<GameObject> spawners)
        {
            List<CreatureSpawner> found = new List<CreatureSpawner>();
            int last = -1;
            float stable = 0f;
            for (float t = 0f; t < 15f; t += 0.5f)
            {
                found = Object.FindObjectsByType<CreatureSpawner>(
                            FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                        .Where(sp => sp != null && InSite(sp.transform.position, site))
                        .ToList();
                // Here five equal non-zero readings (2 s unchanged) are enough. With no spawners
                // at all the loop runs the full 15 s.
                stable = found.Count > 0 && found.Count == last ? stable + 0.5f : 0f;
                last = found.Count;
                if (stable >= 2f) break;
                yield return new WaitForSeconds(0.5f);
            }

            int wanted = BrareViaPlugin.FixedBossCount.Value;
            if (wanted <= 0 || found.Count == 0) yield break;

            // Deepest first (far from the entrance), so a boss sits in the core rather than at
            // the door; spawn points are kept apart by the spacing.
            var deep = found.OrderByDescending(sp => (sp.transform.position - entry).sqrMagnitude).ToList();
            bool FarEnough(IEnumerable<Vector3> taken, Vector3 p, float need)
                => !taken.Any(q => (q - p).magnitude < need);

            // Each pass starts over with a smaller spacing until enough points are found; a
            // spawn point within 15 m of the entrance is never taken.
            float[] spacings = { BrareViaPlugin.FixedBossSpacing.Value,
                                 BrareViaPlugin.FixedBossSpacing.Value * 0.5f, 8f };
            foreach (float spacing in spacings)
            {
                // Each pass starts empty, so a wider pass's picks do not constrain a narrower one.
                spots.Clear();
                spawners.Clear();
                foreach (var sp in deep)
                {
                    Vector3 pos = sp.transform.position;
                    // The 15 m exclusion holds in every pass, whatever the spacing.
                    if ((pos - entry).magnitude < 15f) continue;
                    if (FarEnough(spots, pos, spacing))
                    {
                        spots.Add(pos);
                        spawners.Add(sp.gameObject);
                        if (spots.Count >= wanted) break;
                    }
                }

                if (spots.Count >= wanted) break;
            }

            // Fewer than two spawn points would be left over, so none are given up. Example: four
            // found and three chosen leaves one, so all four stay.
            bool everywhere = found.Count - spots.Count < 2;
            if (everywhere)
                for (int k = 0; k < spawners.Count; k++) spawners[k] = null;
            BrareViaPlugin.Log.LogInfo(
                $"Bosses: fixed interior, {found.Count} creature spawn point(s); {spots.Count} chosen for bosses"
                + (everywhere ? " (kept as spawn points too: there are too few to give up)." : "."));
        }

        // 300 m is the site circle; a spawn point past it belongs to whichever dungeon is there.
        private static bool InSite(Vector3 p, Vector3 site)
        {
            // Dungeon interiors sit high above the world: anything below 1000 m is not one.
            // A position that belongs to a known site must be this site.
            if (p.y < 1000f) return false;
            // A point claimed by another known site is rejected even when it lies within 300 m of
            // this one. The 5 m tolerance covers small differences in the stored centre.
            if (EndlessReset.TryGetSiteAt(p, out var home))
                return new Vector2(home.x - site.x, home.z - site.z).magnitude < 5f;
            return new Vector2(p.x - site.x, p.z - site.z).magnitude < 300f;
        }

        // Shared by both sources (room bounds and spawn points). `spawners` runs in parallel to
        // `picks` when the source is spawn points: each is destroyed at placement.
        private static IEnumerator PlaceBosses(Player player, Vector3 site, Vector3 entry,
                                               ZNetView portal, ZDO zdo, DungeonGenerator gen,
                                               List<Vector3> picks, List<GameObject> spawners)
        {
            // Names match without regard to case. PickElite applies the same set to every elite
            // pool entry.
            var banned = new HashSet<string>(BrareViaPlugin.BossBlacklist.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                .Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
            var slots = BrareViaPlugin.BossList.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim())
                            // an "@" slot names no prefab, so the blacklist does not apply to it
                            .Where(x => x.StartsWith("@", StringComparison.Ordinal) || !banned.Contains(x))
                            .ToList();
            if (slots.Count == 0 || picks.Count == 0) yield break;

            // A dungeon with its own elite list: every slot not on that list becomes "@Dungeon",
            // which picks from the list.
            var ownElites = DungeonTheme.RuleFor(BrareViaPlugin.DungeonElites.Value, site, gen);
            var elitePool = ownElites != null ? string.Join(",", ownElites) : null;

            if (elitePool != null)
                slots = slots.Select(x => ownElites.Contains(x, StringComparer.OrdinalIgnoreCase) ? x : "@Dungeon").ToList();
            else if (BrareViaPlugin.OneBiomePerDungeon.Value)
            {
                if (DungeonTheme.TryGet(site, gen, out var secretTheme))
                {
                    // One biome per dungeon: a creature not known to belong to this biome is
                    // replaced by an elite of the biome.
                    var secretSlot = "@" + secretTheme;
                    // Existing "@" slots are redirected to this biome too, and a creature with no
                    // known biome counts as foreign.
                    slots = slots.Select(x => x.StartsWith("@", StringComparison.Ordinal) ? secretSlot
                        : EndlessSpawns.CreatureBiome.TryGetValue(x, out var cb) && cb == secretTheme ? x : secretSlot).ToList();
                }
                else
                {
                    BrareViaPlugin.Log.LogWarning(
                        "Bosses: could not tell the biome of '" + (gen != null ? gen.name : "this dungeon")
                        + "'; no bosses placed so none come from the wrong biome.");
                    yield break;
                }
            }

            // Nearest room to the entrance gets the first slot.
            var order = Enumerable.Range(0, picks.Count).OrderBy(k => (picks[k] - entry).sqrMagnitude).ToList();
            picks = order.Select(k => picks[k]).ToList();
            // Reordered with the same index list so each spawner stays paired with its spot.
            if (spawners != null) spawners = order.Select(k => spawners[k]).ToList();

            // Ownership is taken first so this client is the one writing the flag to the portal's
            // ZDO.
            if (!portal.IsOwner()) portal.ClaimOwnership();
            // The done flag is written before any creature spawns, so a dungeon whose placements
            // all fail is not tried again. The early exits above leave it unset, so those cases
            // run again on the next call.
            zdo.Set(DoneKey, true);

            foreach (var rp in picks) EndlessReset.RegisterBossRoom(rp);

            float power = Difficulty.PowerOf(player);
            int maxSlot = slots.Count - 1;
            // the highest-power creature goes to the farthest room
            int start = Mathf.Clamp(Mathf.RoundToInt(power * maxSlot), 0, maxSlot);
            // Rounded power picks the top slot, then start moves back by one less than the room
            // count so the farthest room lands on it. Example: six slots and power 0.8 give 4;
            // three rooms give start 2, so slots 2, 3 and 4 go from nearest to farthest.
            start = Mathf.Max(0, start - (picks.Count - 1));
            // Example: power 0.8 with BossLevelPerPower 3 gives 1 + 2 = level 3, then clamped to
            // 1..BossMaxLevel.
            int level = Mathf.Clamp(1 + Mathf.FloorToInt(power * BrareViaPlugin.BossLevelPerPower.Value), 1,
                                    BrareViaPlugin.BossMaxLevel.Value);
            int placed = 0;

            for (int i = 0; i < picks.Count; i++)
            {
                // Min keeps the index in range when more rooms remain than slots from start
                // onward; the extra rooms reuse the last slot.
                string slot = slots[Mathf.Min(maxSlot, start + i)];
                bool isElite = slot.StartsWith("@", StringComparison.Ordinal);
                string prefab = isElite ? PickElite(slot, banned, elitePool) : slot;
                if (prefab == null)
                {
                    BrareViaPlugin.Log.LogWarning($"Bosses: no usable prefab for slot '{slot}', skipped.");
                    continue;
                }
                var pfab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (pfab == null)
                {
                    BrareViaPlugin.Log.LogWarning($"Bosses: prefab '{prefab}' not found, skipped.");
                    continue;
                }

                // The spawn point gives way to the boss.
                if (spawners != null && i < spawners.Count && spawners[i] != null)
                {
                    // A networked spawner is removed through ZNetScene after taking ownership. One
                    // without a valid ZNetView is destroyed only locally.
                    var nv = spawners[i].GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(spawners[i]);
                    }
                    else Object.Destroy(spawners[i]);
                }

                var p = picks[i];
                // A spawn point that stays: the boss stands three metres off it.
                if (spawners != null && i < spawners.Count && spawners[i] == null)
                {
                    // A normalized unit-circle direction makes the offset exactly 3 m in a random
                    // horizontal direction.
                    var inCore = UnityEngine.Random.insideUnitCircle.normalized * 3f;
                    p += new Vector3(inCore.x, 0f, inCore.y);
                }
                // onto the floor, not the ceiling
                if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var gh, 12f, ~0, QueryTriggerInteraction.Ignore))
                    p = gh.point;
                // Spawned half a metre above the floor hit so the body does not start inside the
                // floor.
                var go = Object.Instantiate(pfab, p + Vector3.up * 0.5f,
                                            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var ch = go.GetComponent<Character>();
                string mods = "";
                bool modded = isElite && ch != null && EliteMods.ApplyElite(ch, power, out mods);
                // The fixed level is applied only when no elite mods took effect.
                if (ch != null && !modded && level > 1) ch.SetLevel(level);
                if (ch != null) ModCompat.Notify(ch, isElite ? "Elite" : "Boss", power, prefab);
                if (ch != null) BossRewards.Apply(ch);
                if (ch != null) WorldBossLoot.MarkDungeonElite(ch);  // bosses and elites alike
                placed++;
                BrareViaPlugin.Log.LogInfo(
                    $"{(isElite ? "Elite" : "Boss")} '{prefab}' lvl {level}{(mods.Length > 0 ? " mods " + mods : "")} placed {(p - entry).magnitude:F0} m from the entrance{(spawners != null ? " on a spawn point" : "")} (power {power:F2}).");
            }

            if (placed > 0 && player != null)
                player.Message(MessageHud.MessageType.Center,
                    placed == 1 ? "Something stirs in the depths..." : $"{placed} presences stir in the depths...");
        }

        // "@Swamp" -> a random creature from the Swamp entry of `ElitePools`, with the older
        // per-biome settings as a fallback for Swamp and BlackForest; blacklisted ones are skipped.
        //
        // `poolOverride` is the same list as text, for one dungeon's own elites (`DungeonElites`).
        private static string PickElite(string slot, HashSet<string> banned, string poolOverride = null)
        {
            string biome = slot.TrimStart('@');
            // The dungeon's own list overrides the slot's biome. The older Swamp and BlackForest
            // settings are read only when ElitePools gives nothing for them.
            var raw = !string.IsNullOrEmpty(poolOverride) ? poolOverride : PoolFor(biome);
            if (string.IsNullOrEmpty(raw) && slot.Equals("@Swamp", StringComparison.OrdinalIgnoreCase))
                raw = BrareViaPlugin.SwampElites.Value;
            if (string.IsNullOrEmpty(raw) && slot.Equals("@BlackForest", StringComparison.OrdinalIgnoreCase))
                raw = BrareViaPlugin.BlackForestElites.Value;
            var pool = (raw ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0 && !banned.Contains(x)).ToList();
            // Null when every entry is empty or blacklisted; the caller logs and skips the slot.
            return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;
        }

        // ElitePools: "Meadows:Boar,Neck;BlackForest:Greydwarf_Elite,GreydwarfBrute,Greydwarf;...".
        internal static string PoolFor(string biome)
        {
            if (string.IsNullOrEmpty(biome) || BrareViaPlugin.ElitePools == null) return "";
            foreach (var entry in BrareViaPlugin.ElitePools.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Split at the first colon only. The first matching biome entry wins, and its
                // value comes back untrimmed because callers trim each name.
                var kv = entry.Split(new[] { ':' }, 2);
                if (kv.Length == 2 && kv[0].Trim().Equals(biome, StringComparison.OrdinalIgnoreCase)) return kv[1];
            }
            return "";
        }

        // Short ray up for the ceiling height; rays out at chest height for the floor area.
        private static void Measure(Vector3 floor, out float ceiling, out float radius)
        {
            // A miss reads as 30 m.
            ceiling = Physics.Raycast(floor + Vector3.up * 0.3f, Vector3.up, out var up, 30f, ~0, QueryTriggerInteraction.Ignore)
                ? up.distance : 30f;
            radius = 20f;
            for (int i = 0; i < 8; i++)
            {
                // Rays start 1.5 m above the floor at 45° steps; a miss counts as 20 m.
                float d = Physics.Raycast(floor + Vector3.up * 1.5f, Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, out var h, 20f, ~0, QueryTriggerInteraction.Ignore)
                    ? h.distance : 20f;
                radius = Mathf.Min(radius, d);
            }
        }

        // A dungeon's rooms: the Room components under the generator, looked up by type name;
        // empty when there are none or the lookup fails.
        internal static Component[] RoomsOf(DungeonGenerator gen)
        {
            if (gen == null) return Array.Empty<Component>();
            // The type lookup runs once; a missing type is remembered as null and not looked up
            // again.
            if (!_roomTypeLooked)
            {
                _roomTypeLooked = true;
                _roomType = AccessTools.TypeByName("Room");
            }
            try
            {
                // Inactive rooms are included.
                return _roomType != null
                    ? gen.GetComponentsInChildren(_roomType, true)
                    : Array.Empty<Component>();
            }
            catch (Exception) { return Array.Empty<Component>(); }
        }

        private static int RoomCount(DungeonGenerator gen, System.Reflection.FieldInfo f)
        {
            if (gen == null) return 0;
            int n = RoomsOf(gen).Length;
            if (n > 0) return n;
            // Falls back to the generator's m_placedRooms, read statically or per instance as the
            // field declares; anything that is not a collection counts as zero.
            return (f != null ? f.IsStatic ? f.GetValue(null) : f.GetValue(gen) : null)
                is System.Collections.ICollection col ? col.Count : 0;
        }

        // Position and floor area per room.
        private struct RoomInfo { public Vector3 Pos; public float Area; }

        private static List<RoomInfo> RoomPoints(DungeonGenerator gen, System.Reflection.FieldInfo f)
        {
            var list = new List<RoomInfo>();
            System.Collections.IEnumerable src = RoomsOf(gen);
            if (RoomsOf(gen).Length == 0 && f != null)
                src = (f.IsStatic ? f.GetValue(null) : f.GetValue(gen)) as System.Collections.IEnumerable
                    ?? new object[0];
            foreach (var o in src)
            {
                if (o is not Component r || r == null) continue;
                float area = 0f;
                // Area is the size's x times z. A failed read leaves 0, which sorts such rooms
                // last under the large-room preference.
                try { var s = Fast.Field<Vector3Int>(r, "m_size"); area = s.x * s.z; } catch { }
                list.Add(new RoomInfo { Pos = r.transform.position, Area = area });
            }
            return list;
        }

        // Where a boss may stand in a room: on the floor - the ground beneath the room's middle
        // (the pieces are about two metres high, so this is the floor, not the ceiling).
        private static Vector3 FloorOf(Vector3 p)
        {
            // The ray starts 3 m up and reaches 12 m, so it finds a surface from 3 m above to 9 m
            // below the point; with no hit the point is kept.
            if (!Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var h, 12f, ~0, QueryTriggerInteraction.Ignore))
                return p;
            return h.point;
        }

        private static List<Vector3> PickRooms(List<RoomInfo> pool, List<RoomInfo> all, Vector3 entry,
                                               int count, float spacing, float minRadius)
        {
            var picks = new List<Vector3>();

            void Take(IEnumerable<RoomInfo> source, bool needSpace)
            {
                // Farthest first, so the deepest qualifying rooms are taken before nearer ones.
                foreach (var r in source.OrderByDescending(x => (x.Pos - entry).sqrMagnitude))
                {
                    if (picks.Count >= count) return;
                    if ((r.Pos - entry).magnitude < 40f) continue;                 // entrance chamber
                    if (picks.Any(p => (p - r.Pos).magnitude < spacing)) continue; // too close to another
                    if (needSpace)
                    {
                        // Only the radius is used: the shortest of eight horizontal rays, at most
                        // 20 m.
                        Measure(FloorOf(r.Pos), out _, out float radius);
                        if (radius < minRadius) continue;                          // dead end / crevice
                    }
                    picks.Add(r.Pos);
                }
            }

            // Picks carry over between passes: a later pass only adds rooms, still kept apart from
            // the earlier ones. The 40 m entrance rule holds in every pass, so fewer than `count`
            // rooms, even none, may come back.
            Take(pool, true);
            if (picks.Count < count) Take(all, true);      // big rooms exhausted: any room
            if (picks.Count < count) Take(all, false);     // last resort: ignore the size filter
            return picks;
        }
    }

    // Marker on portals this mod places, tracking the loaded ones. An Odin portal-storage proxy
    // (ZDO key `ed_odin_proxy`) is flagged and hidden once its ZDO shows it.
    //
    // Awake removes any TeleportWorld on it, so a placed portal never keeps a native one.
    public sealed class EndlessPortalTag : MonoBehaviour
    {
        private bool _odinProxy;
        private float _proxyCheck;

        internal bool IsOdinProxy
        {
            get
            {
                if (_odinProxy) return true;
                var nv = GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool("ed_odin_proxy"))
                {
                    return true;     // the flag is set by Update, which also hides the proxy
                }
                return false;
            }
        }

        // The caller hid the object itself (`EndlessPortal.HideOdinProxy`, straight after the ZNetView
        // was added): skip the first ZDO comparison.
        internal void MarkOdinProxy() => _odinProxy = true;

        internal static readonly HashSet<EndlessPortalTag> Loaded = new HashSet<EndlessPortalTag>();

        /// <summary>
        /// Disabled portals leave the set, so the lists only see active ones.
        /// </summary>
        private void OnEnable() { Loaded.Add(this); }
        private void OnDisable() { Loaded.Remove(this); }

        // The placed portals themselves, already-destroyed ones swept out.
        // `AllIncludingOdinProxies` also returns the Odin proxies.
        internal static List<EndlessPortalTag> All()
        {
            // Destroyed objects compare equal to null under Unity's rules, so they are swept out
            // here.
            Loaded.RemoveWhere(t => t == null);
            // A copy is returned, so callers can iterate it while portals enable or disable.
            return Loaded.Where(t => !t.IsOdinProxy).ToList();
        }

        internal static List<EndlessPortalTag> AllIncludingOdinProxies()
        {
            Loaded.RemoveWhere(t => t == null);
            return new List<EndlessPortalTag>(Loaded);
        }

        private void Update()
        {
            // Polls the ZDO every half second until the flag appears. After that the proxy is
            // hidden once and polling stops.
            if (_odinProxy || Time.time < _proxyCheck) return;
            _proxyCheck = Time.time + 0.5f;
            var nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            if (!nv.GetZDO().GetBool("ed_odin_proxy")) return;
            _odinProxy = true;
            EndlessPortal.HideOdinProxy(gameObject);
        }

        private void Awake()
        {
            // A placed portal must not work as a native teleporter.
            foreach (var tw in GetComponentsInChildren<TeleportWorld>(true))
            {
                BrareViaPlugin.Log.LogWarning("Endless Portal: removed a leftover TeleportWorld from a placed portal.");
                Destroy(tw);
            }
        }

    }
}
