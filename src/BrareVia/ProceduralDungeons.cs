/*
 * Lays out a procedural dungeon as a blueprint of boxes and doorways before anything is spawned.
 * Generate tries a run of derived seeds. Each try starts with an entrance at the site origin. It
 * then grows the layout by picking an open socket, fitting a template whose socket faces back onto
 * it, and rejecting rooms that leave the site box or overlap earlier rooms. After growth, nearby
 * facing sockets may be joined into loops, and the deepest rooms are relabelled as boss and
 * treasure rooms. A socket's RoomIndex and a room's Index point into the blueprint's Rooms list,
 * while a room's SocketIndices point into Sockets. Each try draws all its randomness from one
 * System.Random built from its seed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using BepInEx.Configuration;

namespace BrareVia
{
    /// <summary>
    /// A doorway on a room template, given in the template's unrotated frame.
    /// </summary>
    internal sealed class SocketDefinition
    {
        public string Name;
        /// <summary>
        /// Position relative to the room origin, before the room's yaw is applied.
        /// </summary>
        public Vector3 LocalOffset;
        /// <summary>
        /// Outward facing in degrees; the room's yaw is added to it to get the world facing.
        /// </summary>
        public float LocalYaw;
        /// <summary>
        /// Compared case-insensitively; "default" or a blank tag matches any tag.
        /// </summary>
        public string SocketTag = "default";
    }

    internal sealed class RoomTemplate
    {
        public string Id;
        public string PrefabName;
        public RoomArchetype Archetype;
        /// <summary>
        /// Unrotated box size; X and Z swap or widen as the room is turned.
        /// </summary>
        public Vector3 Size;
        /// <summary>
        /// Offset of the box centre from the room origin, rotated together with the room.
        /// </summary>
        public Vector3 BoundsCenterOffset;
        /// <summary>
        /// With MaxDepth, an inclusive range of depths (steps from the entrance) at which
        /// PickTemplate may choose this template.
        /// </summary>
        public int MinDepth;
        public int MaxDepth = int.MaxValue;
        /// <summary>
        /// Relative chance in PickTemplate's weighted pick; any value below 0.01, including zero or
        /// negative, counts as 0.01, so such a template can still be chosen.
        /// </summary>
        public float Weight = 1f;
        /// <summary>
        /// When false the room stays at yaw 0, and only sockets already facing the required way can
        /// be used to attach it.
        /// </summary>
        public bool AllowRotation = true;
        public readonly List<SocketDefinition> Sockets = new List<SocketDefinition>();
    }

    /// <summary>
    /// A template socket placed in world space; each placed room adds one per template socket to
    /// the blueprint's Sockets list.
    /// </summary>
    internal sealed class PlacedSocket
    {
        /// <summary>
        /// Position of the owning room in the blueprint's Rooms list.
        /// </summary>
        public int RoomIndex;
        public string Tag;
        public Vector3 WorldPosition;
        /// <summary>
        /// World facing in degrees, kept in [0, 360) by NormalizeYaw.
        /// </summary>
        public float OutwardYaw;
        /// <summary>
        /// Set on the parent socket a child attached to, on the child's own incoming socket, or on
        /// both sockets of a stitched loop.
        /// </summary>
        public bool Connected;
        /// <summary>Given up on after too many failed placements, so the generator stops picking it.</summary>
        public bool Dead;
        /// <summary>
        /// Counts rejected placements from this socket; Fail sets Dead once this reaches
        /// MaxSocketAttempts.
        /// </summary>
        public int Failures;
    }

    internal sealed class PlacedRoom
    {
        /// <summary>
        /// Equals the room's position in Rooms; the generator looks up a parent room through this
        /// value.
        /// </summary>
        public int Index;
        /// <summary>
        /// Hash of the rounded origin offset from the site, mixed with Index; Describe reports any
        /// collisions.
        /// </summary>
        public int Id;
        public RoomTemplate Template;
        /// <summary>
        /// Can differ from Template.Archetype: the entrance is always labelled Entrance, and
        /// AssignSpecialRooms later relabels rooms as Boss or Treasure.
        /// </summary>
        public RoomArchetype Archetype;
        /// <summary>
        /// 0 for the entrance, parent depth plus one for each grown room.
        /// </summary>
        public int Depth;
        public Vector3 Origin;
        public float Yaw;
        /// <summary>
        /// Axis-aligned world box after rotation, used for the containment and overlap tests.
        /// </summary>
        public Bounds WorldBounds;
        public readonly List<int> SocketIndices = new List<int>();
        /// <summary>
        /// Ground-plane doorway points, one per connection; the same point is also added to the
        /// room on the other side.
        /// </summary>
        public readonly List<Vector2> DoorPointsXZ = new List<Vector2>();
    }

    internal sealed class ProceduralDungeonBlueprint
    {
        public int Seed;
        public string ThemeKey;
        public Vector3 SiteOrigin;
        public readonly List<PlacedRoom> Rooms = new List<PlacedRoom>();
        public readonly List<PlacedSocket> Sockets = new List<PlacedSocket>();

        /// <summary>
        /// Counts every socket that is not Connected, including sockets marked Dead.
        /// </summary>
        public int OpenSocketCount
        {
            get
            {
                int open = 0;
                for (int i = 0; i < Sockets.Count; i++)
                {
                    if (!Sockets[i].Connected) open++;
                }
                return open;
            }
        }
    }

    internal sealed class ProceduralDungeonSettings
    {
        public int Seed;
        public Vector3 SiteOrigin;

        /// <summary>
        /// MaxRooms is raised to at least MinRooms and at least twice MinRooms, so MinRooms 30 with
        /// MaxRooms 40 gives 30 and 60. The zone is kept at least 300 wide and 128 tall.
        /// </summary>
        public static ProceduralDungeonSettings FromPlugin(int seed, Vector3 site, string themeKey = null)
        {
            var s = new ProceduralDungeonSettings { Seed = seed, SiteOrigin = site };
            if (!string.IsNullOrEmpty(themeKey))
            {
                s.ThemeKey = themeKey;
            }
            // The fallbacks read field initialisers that have already run, so a null config entry
            // keeps the defaults declared below.
            int minRooms = BrareViaPlugin.MinRooms?.Value ?? s.MinRooms;
            int maxRooms = BrareViaPlugin.MaxRooms?.Value ?? s.MaxRooms;
            s.MinRooms = Math.Max(1, minRooms);
            s.MaxRooms = Math.Max(Math.Max(s.MinRooms, maxRooms), s.MinRooms * 2);
            float zoneSize = BrareViaPlugin.ZoneSize?.Value ?? s.HorizontalBounds;
            float zoneHeight = BrareViaPlugin.ZoneHeight?.Value ?? s.VerticalBounds;
            s.HorizontalBounds = Math.Max(zoneSize, 300f);
            s.VerticalBounds = Math.Max(zoneHeight, 128f);
            return s;
        }

        public string ThemeKey = "ProceduralSanctum";
        public int MinRooms = 25;
        public int MaxRooms = 80;
        /// <summary>
        /// Full extents of the site box; TryBuildSingle raises each to at least 64.
        /// </summary>
        public float HorizontalBounds = 600f;
        public float VerticalBounds = 400f;
        /// <summary>
        /// Added to every side of a candidate before the overlap test, so a new room keeps this
        /// clearance from every room except its parent.
        /// </summary>
        public float BoundsPadding = 0.25f;
        /// <summary>0 = depth-first corridors, 1 = fully breadth-first (hub and spokes).</summary>
        public float BranchBreadthBias = 0.35f;
        /// <summary>
        /// Chance, per socket still open after growth, of trying to join it to a nearby facing
        /// socket.
        /// </summary>
        public float LoopChance = 0.12f;
        public float MaxLoopDistance = 14f;
        /// <summary>
        /// BossCount and TreasureCount are upper limits; fewer are assigned when there are too few
        /// eligible rooms.
        /// </summary>
        public int BossCount = 1;
        public int TreasureCount = 3;
        /// <summary>
        /// Number of seeds Generate tries; values below 1 act as 1.
        /// </summary>
        public int MaxSeedRetries = 12;
        public int MaxSocketAttempts = 6;
    }

    /// <summary>
    /// Keeps no state between calls; each Generate call builds its own blueprint from its own
    /// random streams.
    /// </summary>
    internal static class ProceduralDungeonGenerator
    {
        /// <summary>
        /// Gap between the seeds we scan, so retry N starts from a seed that shares nothing with
        /// retry N-1's. Stride 1 only changes a seed's low bits and barely perturbs the stream.
        /// </summary>
        private const int SeedStep = 7919;

        /// <summary>Socket pairs within this many degrees of opposite count as facing each other.</summary>
        private const float FacingToleranceDeg = 5f;

        /// <summary>Knuth's multiplicative-hash constant, reused here to mix an index into an id.</summary>
        private const int HashC = -1640531535;

        /// <summary>One predictable zone per site, but a different layout per site.</summary>
        public static int SeedForSite(Vector3 site, int salt = 0)
        {
            // unchecked lets the products wrap instead of throwing in a checked build. Height is
            // ignored and x and z are rounded, so a site at (10.4, 50, -3.6) hashes as (10, -4).
            unchecked
            {
                int x = Mathf.RoundToInt(site.x);
                int z = Mathf.RoundToInt(site.z);
                // A different salt gives a different seed for the same site; salt 0 leaves only
                // the x and z terms.
                return (x * 73856093) ^ (z * 83492791) ^ (salt * HashC);
            }
        }

        /// <summary>
        /// Build a layout, retrying on successive seeds until one reaches MinRooms. If none does, keep
        /// the largest layout found instead of discarding it, so a site still gets a dungeon. A null
        /// return means not even the entrance could be laid.
        /// </summary>
        public static ProceduralDungeonBlueprint Generate(
            ProceduralDungeonSettings settings,
            IList<RoomTemplate> templates)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (templates == null || templates.Count == 0) throw new ArgumentException("At least one RoomTemplate is required.", "templates");

            int retries = Math.Max(1, settings.MaxSeedRetries);
            ProceduralDungeonBlueprint best = null;

            for (int attempt = 0; attempt < retries; attempt++)
            {
                // With Seed 100 the attempts use 100, 8019, 15938 and so on.
                int seed = settings.Seed + attempt * SeedStep;
                System.Random rng = new System.Random(seed);
                // Each attempt gets a fresh Random, so its layout depends only on its own seed,
                // and the blueprint stores the seed that made it.
                ProceduralDungeonBlueprint plan = TryBuildSingle(settings, templates, rng, seed);
                if (plan == null) continue; // couldn't even fit the entrance this seed

                // Strictly larger, so among layouts of equal size the earliest seed is kept.
                if (best == null || plan.Rooms.Count > best.Rooms.Count) best = plan;
                if (plan.Rooms.Count >= Math.Max(1, settings.MinRooms))
                {
                    LogResult(plan, attempt + 1, settings);
                    return plan;
                }
            }

            if (best != null)
            {
                // Reported as using every retry; LogResult will warn because this layout is short
                // of MinRooms.
                LogResult(best, retries, settings);
            }
            else if (BrareViaPlugin.Log != null)
            {
                // Say *why* the site fell back, so a user can see it's their layout and not the mod.
                BrareViaPlugin.Log.LogWarning(string.Format(
                    "Procedural dungeon '{0}': no attempt could place the entrance (check the entrance template size against the {1}x{2} box).",
                    settings.ThemeKey, settings.HorizontalBounds, settings.VerticalBounds));
            }
            // Null only when no attempt could fit the entrance.
            return best;
        }

        private static ProceduralDungeonBlueprint TryBuildSingle(
            ProceduralDungeonSettings settings,
            IList<RoomTemplate> templates,
            System.Random rng,
            int seed)
        {
            var bp = new ProceduralDungeonBlueprint
            {
                Seed = seed,
                ThemeKey = settings.ThemeKey,
                SiteOrigin = settings.SiteOrigin,
            };

            // Falls back to a depth-0 Combat template; either way the room is recorded as
            // Entrance.
            RoomTemplate entranceTemplate = PickTemplate(templates, RoomArchetype.Entrance, 0, rng)
                                            ?? PickTemplate(templates, RoomArchetype.Combat, 0, rng);
            if (entranceTemplate == null) return null;

            // These values are the box's full extent around the site origin, so a horizontal value
            // of 600 reaches 300 to either side.
            float halfH = Mathf.Max(64f, settings.HorizontalBounds);
            float halfV = Mathf.Max(64f, settings.VerticalBounds);
            Bounds bounds = new Bounds(settings.SiteOrigin, new Vector3(halfH, halfV, halfH));

            // The entrance is turned by 0, 90, 180 or 270 degrees.
            float entranceYaw = entranceTemplate.AllowRotation ? rng.Next(0, 4) * 90f : 0f;
            PlacedRoom entrance = CreatePlacedRoom(bp, entranceTemplate, RoomArchetype.Entrance, 0, settings.SiteOrigin, entranceYaw, 0);
            // Returning null here lets Generate move on to the next seed.
            if (!ContainsCompletely(bounds, entrance.WorldBounds)) return null;

            bp.Rooms.Add(entrance);
            // -1 matches no socket, so every entrance socket starts open.
            RegisterSockets(bp, entrance, -1);

            int target = Math.Max(1, settings.MaxRooms);
            int attemptsPerSocket = Math.Max(1, settings.MaxSocketAttempts);
            // Caps loop passes, failed ones included: MaxRooms 80 allows 960 passes, so growth
            // ends even when sockets keep failing.
            int globalBudget = target * 12;
            int tries = 0;

            var openSocketBuffer = new List<int>();
            var compatibleSockets = new List<int>();

            while (bp.Rooms.Count < target && tries++ < globalBudget)
            {
                int socketIndex = PickOpenSocketIndex(bp.Sockets, openSocketBuffer, rng, settings.BranchBreadthBias);
                // No socket is both open and alive, so the layout cannot grow further.
                if (socketIndex < 0) break;

                PlacedSocket parentSocket = bp.Sockets[socketIndex];
                PlacedRoom parentRoom = bp.Rooms[parentSocket.RoomIndex];
                int depth = parentRoom.Depth + 1;

                // After any non-corridor room the next is a corridor when corridor templates
                // exist, so rooms and corridors alternate; after a corridor PickExpansionArchetype
                // decides.
                RoomArchetype archetype = parentRoom.Archetype != RoomArchetype.Corridor && HasArchetype(templates, RoomArchetype.Corridor)
                    ? RoomArchetype.Corridor
                    : PickExpansionArchetype(templates, rng);

                // The Combat fallback covers archetypes with no template valid at this depth.
                RoomTemplate template = PickTemplate(templates, archetype, depth, rng)
                                        ?? PickTemplate(templates, RoomArchetype.Combat, depth, rng);
                if (template == null || template.Sockets.Count == 0)
                {
                    Fail(parentSocket, attemptsPerSocket);
                    continue;
                }

                // The child's matching socket must face back along the parent socket's outward normal.
                float requiredChildOutward = NormalizeYaw(parentSocket.OutwardYaw + 180f);
                compatibleSockets.Clear();
                for (int i = 0; i < template.Sockets.Count; i++)
                {
                    SocketDefinition s = template.Sockets[i];
                    if (!TagsMatch(s.SocketTag, parentSocket.Tag)) continue;
                    // Non-rotating templates can only offer sockets already within 1 degree of the
                    // required facing.
                    if (!template.AllowRotation && Mathf.Abs(Mathf.DeltaAngle(s.LocalYaw, requiredChildOutward)) > 1f) continue;
                    compatibleSockets.Add(i);
                }
                if (compatibleSockets.Count == 0)
                {
                    Fail(parentSocket, attemptsPerSocket);
                    continue;
                }

                int childSocketLocal = compatibleSockets[rng.Next(0, compatibleSockets.Count)];
                SocketDefinition childSocket = template.Sockets[childSocketLocal];
                // Turns the child so its chosen socket's world facing, yaw plus LocalYaw, equals
                // requiredChildOutward. A parent facing 90 needs 270; a child socket with LocalYaw
                // 180 gives childYaw 90, and 90 + 180 = 270.
                float childYaw = template.AllowRotation
                    ? NormalizeYaw(requiredChildOutward - childSocket.LocalYaw)
                    : 0f;
                // Places the child origin so that its chosen socket lands exactly on the parent
                // socket.
                Vector3 childOrigin = parentSocket.WorldPosition - RotateY(childSocket.LocalOffset, childYaw);

                // The index equals Rooms.Count, which matches the room's position once it is
                // added; a rejected candidate is dropped and the index reused.
                PlacedRoom candidate = CreatePlacedRoom(bp, template, archetype, depth, childOrigin, childYaw, bp.Rooms.Count);
                if (!ContainsCompletely(bounds, candidate.WorldBounds))
                {
                    Fail(parentSocket, attemptsPerSocket);
                    continue;
                }
                // The parent is skipped so the child may touch the room it hangs from; every other
                // room must clear the padding.
                if (OverlapsAny(bp.Rooms, candidate.WorldBounds, settings.BoundsPadding, parentRoom.Index))
                {
                    Fail(parentSocket, attemptsPerSocket);
                    continue;
                }

                // Only an accepted room changes the layout; each rejection above only bumps the
                // socket's failure count.
                parentSocket.Connected = true;
                Vector2 door = new Vector2(parentSocket.WorldPosition.x, parentSocket.WorldPosition.z);
                parentRoom.DoorPointsXZ.Add(door);
                candidate.DoorPointsXZ.Add(door);
                bp.Rooms.Add(candidate);
                // The child's incoming socket is registered already connected, and its other
                // sockets become new open sockets.
                RegisterSockets(bp, candidate, childSocketLocal);
            }

            if (settings.LoopChance > 0f)
            {
                TryStitchLoops(bp, rng, settings.LoopChance, settings.MaxLoopDistance);
            }

            // Special rooms are assigned last so they see final depths and sizes.
            AssignSpecialRooms(bp, settings.TreasureCount, settings.BossCount);
            return bp;
        }

        /// <summary>
        /// With MaxSocketAttempts 6, the sixth failure from a socket marks it Dead.
        /// </summary>
        private static void Fail(PlacedSocket s, int maxAttempts) { if (++s.Failures >= maxAttempts) s.Dead = true; }

        private static bool TagsMatch(string a, string b)
        {
            // A blank or 'default' tag is a universal connector.
            if (IsWildcard(a) || IsWildcard(b)) return true;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWildcard(string t) => string.IsNullOrEmpty(t) || string.Equals(t, "default", StringComparison.OrdinalIgnoreCase);

        private static RoomArchetype PickExpansionArchetype(IList<RoomTemplate> templates, System.Random rng)
        {
            // NextDouble is drawn on every call before the template check, so the random stream
            // advances the same way whether or not Treasure templates exist.
            if (rng.NextDouble() < 0.2 && HasArchetype(templates, RoomArchetype.Treasure)) return RoomArchetype.Treasure;
            return RoomArchetype.Combat;
        }

        private static bool HasArchetype(IList<RoomTemplate> templates, RoomArchetype arch)
        {
            for (int i = 0; i < templates.Count; i++)
            {
                if (templates[i] != null && templates[i].Archetype == arch) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no template of this archetype covers the depth; otherwise picks by
        /// weight. With weights 1 and 3 the total is 4, a draw of 0.5 gives 2, and the second
        /// template is chosen once the running sum reaches 4.
        /// </summary>
        private static RoomTemplate PickTemplate(IList<RoomTemplate> templates, RoomArchetype arch, int depth, System.Random rng)
        {
            float total = 0f;
            var pool = new List<RoomTemplate>();
            for (int i = 0; i < templates.Count; i++)
            {
                RoomTemplate t = templates[i];
                if (t == null || t.Archetype != arch || depth < t.MinDepth || depth > t.MaxDepth) continue;
                total += Mathf.Max(0.01f, t.Weight);
                pool.Add(t);
            }
            if (pool.Count == 0) return null;

            double pick = rng.NextDouble() * total;
            float acc = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                acc += Mathf.Max(0.01f, pool[i].Weight);
                if (pick <= acc) return pool[i];
            }
            // Reached only if float rounding leaves the draw just above the final running sum.
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// Returns an index into sockets, or -1 when every socket is connected or dead; the open
        /// list is a reused buffer refilled on each call.
        /// </summary>
        private static int PickOpenSocketIndex(List<PlacedSocket> sockets, List<int> open, System.Random rng, float breadthBias)
        {
            open.Clear();
            for (int i = 0; i < sockets.Count; i++)
            {
                if (!sockets[i].Connected && !sockets[i].Dead) open.Add(i);
            }
            if (open.Count == 0) return -1;

            // Earlier list entries come from shallower rooms. Biasing toward the end makes later,
            // deeper rooms pop off first (a depth-first corridor crawler); biasing toward the
            // front favours shallow, branching pads instead.
            double weighted = Math.Pow(rng.NextDouble(), Mathf.Lerp(0.4f, 2.2f, Mathf.Clamp01(breadthBias)));
            int pick = (int)(weighted * (open.Count - 1));
            return open[Mathf.Clamp(pick, 0, open.Count - 1)];
        }

        /// <summary>
        /// Adds one world-space socket per template socket, in template order, so the room's
        /// SocketIndices line up with Template.Sockets.
        /// </summary>
        private static void RegisterSockets(ProceduralDungeonBlueprint bp, PlacedRoom room, int incomingSocketLocalIndex)
        {
            List<SocketDefinition> defs = room.Template.Sockets;
            for (int i = 0; i < defs.Count; i++)
            {
                SocketDefinition def = defs[i];
                PlacedSocket ps = new PlacedSocket
                {
                    RoomIndex = room.Index,
                    Tag = def.SocketTag,
                    WorldPosition = room.Origin + RotateY(def.LocalOffset, room.Yaw),
                    OutwardYaw = NormalizeYaw(room.Yaw + def.LocalYaw),
                    Connected = i == incomingSocketLocalIndex,
                };
                bp.Sockets.Add(ps);
                room.SocketIndices.Add(bp.Sockets.Count - 1);
            }
        }

        /// <summary>
        /// Each open socket, with probability loopChance, is paired with the nearest later socket
        /// from another room that matches tags, faces it within FacingToleranceDeg, and lies in
        /// front within maxDist. Only later indices are searched, so each pair is examined once
        /// from its earlier member. Dead sockets can still be paired because only Connected is
        /// checked. No room is added; both rooms get a door point at the midpoint.
        /// </summary>
        private static void TryStitchLoops(ProceduralDungeonBlueprint bp, System.Random rng, float loopChance, float maxDist)
        {
            // Squared so it can be compared with sqrMagnitude: maxDist 14 gives 196.
            float maxDistSq = maxDist * maxDist;
            for (int i = 0; i < bp.Sockets.Count; i++)
            {
                PlacedSocket a = bp.Sockets[i];
                if (a.Connected) continue;
                // The random draw happens only for open sockets, so the number of draws depends on
                // how many remain open.
                if (rng.NextDouble() > loopChance) continue;

                int best = -1;
                float bestD = maxDistSq;
                for (int j = i + 1; j < bp.Sockets.Count; j++)
                {
                    PlacedSocket b = bp.Sockets[j];
                    if (b.Connected || b.RoomIndex == a.RoomIndex) continue;
                    if (!TagsMatch(a.Tag, b.Tag)) continue;
                    // b's facing turned by 180 degrees must be within tolerance of a's, so the two
                    // sockets face each other.
                    if (Mathf.Abs(Mathf.DeltaAngle(a.OutwardYaw, b.OutwardYaw + 180f)) > FacingToleranceDeg) continue;

                    Vector3 toB = b.WorldPosition - a.WorldPosition;
                    if (Vector3.Dot(toB, Forward(a.OutwardYaw)) < -0.01f) continue; // lies behind this socket's face
                    float d = toB.sqrMagnitude;
                    // A later socket at exactly the same distance replaces the earlier choice.
                    if (d > bestD) continue;
                    bestD = d;
                    best = j;
                }
                if (best < 0) continue;

                PlacedSocket b2 = bp.Sockets[best];
                a.Connected = true;
                b2.Connected = true;
                Vector3 mid = (a.WorldPosition + b2.WorldPosition) * 0.5f;
                Vector2 d2 = new Vector2(mid.x, mid.z);
                bp.Rooms[a.RoomIndex].DoorPointsXZ.Add(d2);
                bp.Rooms[b2.RoomIndex].DoorPointsXZ.Add(d2);
            }
        }

        private static void AssignSpecialRooms(ProceduralDungeonBlueprint bp, int treasureCount, int bossCount)
        {
            // With only the entrance there is nothing to relabel.
            if (bp.Rooms.Count <= 1) return;

            // Skip corridors entirely (so a boss can never end up sealing a hallway) and the entrance.
            var candidates = new List<PlacedRoom>();
            for (int i = 1; i < bp.Rooms.Count; i++)
            {
                PlacedRoom r = bp.Rooms[i];
                if (r.Archetype != RoomArchetype.Corridor) candidates.Add(r);
            }
            if (candidates.Count == 0) return;

            // Deepest first, then larger floor area, then lower index, giving a fixed order for a
            // given layout.
            candidates.Sort((a, b) =>
            {
                int depth = b.Depth.CompareTo(a.Depth);
                if (depth != 0) return depth;
                float areaA = a.WorldBounds.size.x * a.WorldBounds.size.z;
                int area = (b.WorldBounds.size.x * b.WorldBounds.size.z).CompareTo(areaA);
                return area != 0 ? area : a.Index.CompareTo(b.Index);
            });

            int assignedBosses = 0;
            // Bosses take the first bossCount candidates, the deepest and largest, whatever
            // archetype they had, Treasure included.
            for (int i = 0; i < candidates.Count && assignedBosses < bossCount; i++, assignedBosses++)
                candidates[i].Archetype = RoomArchetype.Boss;

            int assignedTreasures = 0;
            // Treasure fills from the shallow, small end and converts only Combat rooms, so bosses
            // and rooms already Treasure from growth are skipped and do not count.
            for (int i = candidates.Count - 1; i >= 0 && assignedTreasures < treasureCount; i--)
            {
                PlacedRoom r = candidates[i];
                if (r.Archetype != RoomArchetype.Combat) continue;
                r.Archetype = RoomArchetype.Treasure;
                assignedTreasures++;
            }
        }

        /// <summary>
        /// Builds the room but does not add it to the blueprint; the caller adds it only after the
        /// fit checks pass.
        /// </summary>
        private static PlacedRoom CreatePlacedRoom(
            ProceduralDungeonBlueprint bp,
            RoomTemplate template,
            RoomArchetype archetype,
            int depth,
            Vector3 origin,
            float yaw,
            int index)
        {
            // At yaw 90, a size of (10, 4, 6) becomes (6, 4, 10).
            Vector3 worldSize = RotateAbsSize(template.Size, yaw);
            Vector3 localCenter = RotateY(template.BoundsCenterOffset, yaw);
            Bounds wb = new Bounds(origin + localCenter, worldSize);

            // Uses the offset from the site, rounded to whole units, rather than the world
            // position.
            Vector3 d = origin - bp.SiteOrigin;
            unchecked
            {
                int id = (Mathf.RoundToInt(d.x) * 73856093)
                       ^ (Mathf.RoundToInt(d.y) * 19349663)
                       ^ (Mathf.RoundToInt(d.z) * 83492791)
                       ^ (index * HashC);
                return new PlacedRoom
                {
                    Index = index,
                    Id = id,
                    Template = template,
                    Archetype = archetype,
                    Depth = depth,
                    Origin = origin,
                    Yaw = yaw,
                    WorldBounds = wb,
                };
            }
        }

        private static bool OverlapsAny(List<PlacedRoom> existing, Bounds candidate, float padding, int skipIndex)
        {
            // Negative padding counts as 0; padding 0.25 grows the size by 0.5, which is 0.25 on
            // each side.
            Bounds padded = new Bounds(candidate.center, candidate.size + Vector3.one * (Mathf.Max(0f, padding) * 2f));
            for (int i = 0; i < existing.Count; i++)
            {
                if (existing[i].Index == skipIndex) continue;
                if (existing[i].WorldBounds.Intersects(padded)) return true;
            }
            return false;
        }

        /// <summary>
        /// Inclusive on every face, so a room touching the box wall still counts as inside.
        /// </summary>
        private static bool ContainsCompletely(Bounds outer, Bounds inner)
            => outer.min.x <= inner.min.x && outer.max.x >= inner.max.x
            && outer.min.y <= inner.min.y && outer.max.y >= inner.max.y
            && outer.min.z <= inner.min.z && outer.max.z >= inner.max.z;

        // Unity's Y-axis rotation matches MakeRotationY: x' = x cos + z sin, z' = -x sin + z cos.
        public static Vector3 RotateY(Vector3 v, float yawDegrees)
        {
            // (0, 0, 1) at yaw 90 becomes (1, 0, 0), the same as Forward(90), so rotated socket
            // offsets and facings agree.
            float r = yawDegrees * Mathf.Deg2Rad;
            float s = Mathf.Sin(r);
            float c = Mathf.Cos(r);
            return new Vector3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
        }

        /// <summary>
        /// Unit vector on the ground plane: yaw 0 points along +Z and yaw 90 along +X.
        /// </summary>
        private static Vector3 Forward(float yawDegrees)
        {
            float r = yawDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        /// <summary>
        /// Size of the axis-aligned box around the rotated box: multiples of 90 give an exact swap,
        /// while at 45 degrees a size of (10, 4, 6) grows to about (11.3, 4, 11.3).
        /// </summary>
        private static Vector3 RotateAbsSize(Vector3 size, float yawDegrees)
        {
            float r = yawDegrees * Mathf.Deg2Rad;
            float ax = Mathf.Abs(Mathf.Sin(r));
            float az = Mathf.Abs(Mathf.Cos(r));
            return new Vector3(size.x * az + size.z * ax, size.y, size.x * ax + size.z * az);
        }

        /// <summary>
        /// % keeps the sign, so -90 becomes 270 and 450 becomes 90, giving a result in [0, 360).
        /// </summary>
        private static float NormalizeYaw(float yaw)
        {
            yaw %= 360f;
            if (yaw < 0f) yaw += 360f;
            return yaw;
        }

        /// <summary>A one-line shape report for the log.</summary>
        public static string Describe(ProceduralDungeonBlueprint bp)
        {
            if (bp == null) return "no blueprint";
            var counts = new Dictionary<RoomArchetype, int>();
            var ids = new HashSet<int>();
            int maxDepth = 0;
            int duplicateIds = 0;
            foreach (PlacedRoom r in bp.Rooms)
            {
                counts[r.Archetype] = counts.TryGetValue(r.Archetype, out int c) ? c + 1 : 1;
                // HashSet.Add returns false for an Id already seen, which counts as a duplicate.
                if (!ids.Add(r.Id)) duplicateIds++;
                if (r.Depth > maxDepth) maxDepth = r.Depth;
            }
            int deadSockets = 0;
            foreach (PlacedSocket s in bp.Sockets) { if (s.Dead) deadSockets++; }

            StringBuilder sb = new StringBuilder();
            sb.Append(bp.Rooms.Count).Append(" rooms (");
            bool first = true;
            foreach (KeyValuePair<RoomArchetype, int> kv in counts)
            {
                if (!first) sb.Append(", ");
                sb.Append(kv.Value).Append(' ').Append(kv.Key);
                first = false;
            }
            // The open doorway count comes from OpenSocketCount, so sockets given up on appear in
            // both figures.
            sb.Append("), depth ").Append(maxDepth)
              .Append(", ").Append(bp.OpenSocketCount).Append(" open doorways")
              .Append(" (").Append(deadSockets).Append(" given up on)");
            if (duplicateIds > 0) sb.Append(", ").Append(duplicateIds).Append(" DUPLICATE room ids");
            return sb.ToString();
        }

        private static void LogResult(ProceduralDungeonBlueprint bp, int attempts, ProceduralDungeonSettings settings)
        {
            if (BrareViaPlugin.Log == null) return;

            bool verbose = BrareViaPlugin.LogGeneration != null && BrareViaPlugin.LogGeneration.Value;
            // MinRooms below 1 counts as 1, matching the test in Generate.
            bool short_ = bp.Rooms.Count < Math.Max(1, settings.MinRooms);

            // Quiet by default: every layout is only logged when generation logging is enabled; a layout
            // that misses the MinRooms target is always reported.
            if (!verbose && !short_) return;

            string line = string.Format(
                "Procedural dungeon '{0}' seed {1} (attempt {2}): {3}.",
                bp.ThemeKey, bp.Seed, attempts, Describe(bp));
            if (short_)
            {
                BrareViaPlugin.Log.LogWarning(line + string.Format(
                    " Fewer than the {0} rooms asked for: the templates may be too big for the box, or have too few sockets.",
                    settings.MinRooms));
            }
            else
            {
                BrareViaPlugin.Log.LogInfo(line);
            }
        }
    }

    /// <summary>
    /// A component that keeps a blueprint together with the GameObjects spawned for it.
    /// </summary>
    internal sealed class ProceduralDungeonInstance : MonoBehaviour
    {
        public ProceduralDungeonBlueprint Blueprint { get; set; }
        public readonly List<GameObject> SpawnedObjects = new List<GameObject>();
    }
}
