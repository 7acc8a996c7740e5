using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Builds the sky caves and keeps the registry of those standing. All state is static and
    /// shared by every cave while the plugin is loaded.
    /// </summary>
    internal static class ScaryCaveSkyDungeon
    {
        /// <summary>
        /// NaN means the hall floor tile has not been measured yet.
        /// </summary>
        private static float _hallTop = float.NaN;
        /// <summary>
        /// Every cave GenerateAndSpawn has built. Destroyed entries are pruned as TryCaveAt and
        /// HasNearbyDungeon walk the list, and Destroy removes its own cave.
        /// </summary>
        private static readonly List<ScaryCaveDungeonInstance> _live =
            new List<ScaryCaveDungeonInstance>();
        /// <summary>
        /// Keyed by prefab instance ID. True means a missing script, so the prefab is never
        /// spawned; false means it was checked and is fine. Each prefab is scanned only once.
        /// </summary>
        private static readonly Dictionary<int, bool> _broken =
            new Dictionary<int, bool>();

        /// <summary>
        /// One-shot flags: the next GenerateAndSpawn reads both and clears them. ForceTimer wins
        /// when both are set.
        /// </summary>
        internal static bool ForceTimer;
        internal static bool NoTimer;

        /// <summary>
        /// A side passage planned before it is laid out, so its size can reserve trunk length.
        /// </summary>
        private struct SidePlan
        {
            public bool DeadEnd;
            public CaveRoomType Type;
            public Vector3 Size;
        }

        /// <summary>
        /// Returns null when the scene is not ready or another dungeon is within the protected
        /// radius. The layout is finished as plain data first: bosses, rest stops and doors are
        /// planned, then the exit, rock shell, rooms and doors are built, with doors last so they
        /// sit on the finished shell. Layout and fill rolls come from rng, so the order of rooms
        /// and draws fixes the result for a seed. The timer roll uses UnityEngine.Random and does
        /// not follow the seed.
        /// </summary>
        public static ScaryCaveDungeonInstance GenerateAndSpawn(
            Vector3 skyAnchor,
            int seed,
            string themeKey = "MountainCave02",
            ScaryCavePieceSet pieces = null)
        {
            if (ZNetScene.instance == null)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: ZNetScene.instance is null.");
                return null;
            }
            // The protected radius is half the zone plus 200 m, never below 500 m. A zone of 600
            // gives 500 m and a zone of 800 gives 600 m.
            float _fr = BrareViaPlugin.ZoneSize != null
                ? Mathf.Max(BrareViaPlugin.ZoneSize.Value * 0.5f + 200f, 500f) : 500f;
            if (EndlessReset.ForeignDungeonNear(skyAnchor, _fr))
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: refused cave generation at (" +
                    skyAnchor.x.ToString("F0") + ", " + skyAnchor.y.ToString("F0") + ", " +
                    skyAnchor.z.ToString("F0") + "); another dungeon occupies the protected area.");
                return null;
            }
            pieces = pieces ?? new ScaryCavePieceSet();
            var rng = new System.Random(seed);
            // MinRooms is floored at 8, and maxRooms never drops below it. CaveSettings.MaxRooms
            // can only lower the maximum: 140 with a setting of 60 gives 60, and with a setting of
            // 20 gives minRooms.
            int minRooms = BrareViaPlugin.MinRooms != null
                ? Mathf.Max(8, BrareViaPlugin.MinRooms.Value) : 40;
            int maxRooms = BrareViaPlugin.MaxRooms != null
                ? Mathf.Max(minRooms, BrareViaPlugin.MaxRooms.Value) : 140;
            if (CaveSettings.MaxRooms != null)
            {
                maxRooms = Mathf.Max(minRooms,
                    Mathf.Min(maxRooms, CaveSettings.MaxRooms.Value));
            }
            // The floors apply before the caps below, so the final width always lies between 200
            // and 300 m. The final height is always 120 m, because it is floored at 140 and then
            // capped at 120.
            float zoneSize = BrareViaPlugin.ZoneSize != null
                ? Mathf.Max(200f, BrareViaPlugin.ZoneSize.Value) : 600f;
            float zoneHeight = BrareViaPlugin.ZoneHeight != null
                ? Mathf.Max(140f, BrareViaPlugin.ZoneHeight.Value) : 400f;
            // Caves do not share the wide-open shapes of the sky halls, so the
            // whole complex stays compact: the whole thing fits in a 300 m square
            // and no more than 120 m of air above its entrance.
            zoneSize = Mathf.Min(zoneSize, 300f);
            zoneHeight = Mathf.Min(zoneHeight, 120f);
            // The box is centred on the anchor, so the cave may reach 60 m below and 60 m above
            // it. Room centres are floor centres, so the entrance floor sits at the anchor's
            // height.
            var outerBox = new Bounds(skyAnchor,
                new Vector3(zoneSize, zoneHeight, zoneSize));

            var rooms = new List<CaveRoomNode>();
            var links = new List<CaveLink>();
            // Linear mode (the default): a straight chain, entrance hall to exit
            // door, nothing else open until a room has been cleared. Off, the
            // whole complex is open at once, as before.
            bool _linear = CaveSettings.LinearPath == null || CaveSettings.LinearPath.Value;
            // The way in starts square onto one of four headings.
            float _inYaw0 = rng.Next(0, 4) * 90f;
            // The entrance is a small square hall; linear caves size it like a
            // tunnel running along the way in.
            CaveRoomType _entranceType =  CaveRoomType.Entrance;
            // This is 20×8×20 before scaling. Linear caves swap it for a tunnel size whose long
            // side follows the way in, X for 90° and 270°.
            Vector3 _entranceSize = Scaled(new Vector3(20f, 8f, 20f));
            if (_linear)
            {
                _entranceSize = SizeForType(CaveRoomType.Tunnel, rng,
                    Mathf.Abs(YawForward(_inYaw0).x) > 0.5f);
            }
            CaveRoomNode entrance = MakeRoom(
                0,
                _entranceType,
                0, 0,
                skyAnchor,
                _entranceSize);
            // Open caves: the way in is one hall whose exits point both ways
            // along one heading, and the cave branches from there.
            entrance.InYaw = _inYaw0;
            // _linear is false here, so AddEntranceExits gives the entrance two exits on opposite
            // sides.
            if (!_linear) AddEntranceExits(entrance, rng, _linear);
            rooms.Add(entrance);

            // Growth attempts are bounded so the cave always finishes.
            int budget = maxRooms * 28;
            // spins counts every attempt, including failed placements, so open growth ends after
            // maxRooms × 28 tries even if rooms keep colliding. For 140 rooms that is 3920 tries.
            int spins = 0;
            // Linear caves start by building the corridor that the entrance points
            // at, and the rest of the chain grows out of it in front.
            if (_linear)
            {
                GrowSpine(entrance, _inYaw0, rooms, links, outerBox, rng, maxRooms);
            }
            while (!_linear && rooms.Count < maxRooms && spins++ < budget)
            {
                // Pick a parent, but keep this loose: a pure stack is too tall and
                // too thin, a pure branch is flat forever. Favour the newest rooms,
                // with an occasional look back at older ones for the forks.
                CaveRoomNode parent = PickParent(rooms, rng);
                // PickParent returns null only when no room has an open door, and the loop then
                // spends its remaining attempts.
                if (parent == null || parent.OpenDoors.Count == 0)
                {
                    continue;
                }

                // Mostly branch from the newest hub: square caves fan out from a
                // small central hub instead of snaking down one tunnel.
                bool _fromNewest = parent.Index != 0 && rng.NextDouble() < 0.8;
                if (_linear && parent.Index != 0)
                {
                    // A detached corridor stays a plain passage for good, so every
                    // one of them ends at a door.
                    _fromNewest = parent.BranchLeft >= 0 || rng.NextDouble() < 0.92;
                }
                int _di = _fromNewest ? 0 : rng.Next(0, parent.OpenDoors.Count);
                Vector3 outerDoor = parent.OpenDoors[_di];
                float outerYaw = parent.OpenYaws[_di];
                Vector3 dir = YawForward(outerYaw);

                // A tunnel keeps extending while its chain lasts.
                CaveRoomType nextType;
                int nextChain = 0;
                // A chain counts down. A tunnel started with 3 is followed by tunnels carrying 2,
                // 1 and 0, four in a row. The tunnel at 0 forks, and what comes after it is a
                // rolled room.
                if (parent.Type == CaveRoomType.Tunnel && parent.TunnelChainRemaining > 0)
                {
                    nextType = CaveRoomType.Tunnel;
                    nextChain = parent.TunnelChainRemaining - 1;
                }
                else
                {
                    // From a room, open caves start a tunnel 75% of the time. A tunnel whose chain
                    // has run out always leads into a rolled room.
                    if (parent.Type != CaveRoomType.Tunnel &&
                        rng.NextDouble() < (_linear ? 1.0 : 0.75))
                    {
                        // A short passage between two rooms in the chain, so the
                        // line reads long and narrow instead of all-squares.
                        nextType = CaveRoomType.Tunnel;
                        nextChain = rng.Next(1, 4);
                    }
                    else
                    {
                        nextType = RollRoomSize(rng);
                    }
                }

                // Linear caves sometimes start a detached corridor off a room or
                // off the side door of a finished passage.
                bool _detached = false;
                if (_linear && parent.BranchLeft < 0 && parent.SpineUsed &&
                    parent.Index != 0 && parent.Type != CaveRoomType.Tunnel &&
                    rng.NextDouble() < 0.5)
                {
                    nextType = CaveRoomType.Tunnel;
                    nextChain = rng.Next(2, 5);
                    _detached = true;
                }
                else if (_linear && parent.BranchLeft < 0 && parent.SpineUsed &&
                         parent.Index != 0 && parent.Type == CaveRoomType.Tunnel &&
                         parent.TunnelChainRemaining == 0 && _di > 0 &&
                         rng.NextDouble() < 0.3)
                {
                    nextType = CaveRoomType.Tunnel;
                    nextChain = rng.Next(2, 5);
                    _detached = true;
                }

                Vector3 size = SizeForType(nextType, rng,
                    Mathf.Abs(dir.x) > 0.5f);
                // About a quarter of passages step up or down by a couple of metres
                // instead of staying dead level.
                float _step = rng.NextDouble() < 0.25 ? rng.Next(-1, 2) * 2f : 0f;
                // This is the distance from the door to the child's centre along the heading, so
                // the child's near wall lands on the door. A 24 m room heading east has its centre
                // 12 m past the door.
                float _half = (Mathf.Abs(dir.x) > 0.5f ? size.x : size.z) * 0.5f;
                Vector3 center = outerDoor + dir * _half + new Vector3(0f, _step, 0f);

                CaveRoomNode child = MakeRoom(
                    rooms.Count,
                    nextType,
                    parent.Depth + 1,
                    nextChain,
                    center,
                    size);

                // The parent is skipped because the child touches it at the door, and a stepped
                // child also overlaps it in height. Any other room within 0.4 m counts as a hit.
                if (!Inside(outerBox, child.WorldBounds) ||
                    Collides(rooms, child.WorldBounds, 0.4f, parent))
                {
                    // Blocked counts failures across all of this room's doors together. At 6 or
                    // more failures, every further failure closes the door just tried, so a
                    // boxed-in room stops being offered. The entrance (index 0) never loses a door
                    // this way.
                    parent.Blocked++;
                    if (_linear && parent.BranchLeft < 0 && !parent.Turned &&
                        parent.Blocked >= 2)
                    {
                        // The passage has run into walls twice here, so it turns:
                        // a new door is cut to whichever side faces the middle of
                        // the zone, and that door is tried first.
                        parent.Turned = true;
                        // _tc is the flat direction from this room to the zone centre. The side
                        // whose heading has the larger dot product faces the middle more, and a
                        // tie goes to the +90° side.
                        float _ty1 = NormYaw(outerYaw + 90f);
                        float _ty2 = NormYaw(outerYaw - 90f);
                        Vector3 _tc = outerBox.center - parent.Center;
                        _tc.y = 0f;
                        float _pick = Vector3.Dot(YawForward(_ty1), _tc) >=
                                      Vector3.Dot(YawForward(_ty2), _tc)
                            ? _ty1 : _ty2;
                        // AddExit appends, so the new door is last. Swapping it with slot 0 in
                        // both lists makes it the door the 80% branch picks next. With a single
                        // door it is already first.
                        AddExit(parent, _pick, ExtentAlong(parent.Size, _pick));
                        int _last = parent.OpenDoors.Count - 1;
                        if (_last > 0)
                        {
                            Vector3 _tdp = parent.OpenDoors[0];
                            parent.OpenDoors[0] = parent.OpenDoors[_last];
                            parent.OpenDoors[_last] = _tdp;
                            float _tdy = parent.OpenYaws[0];
                            parent.OpenYaws[0] = parent.OpenYaws[_last];
                            parent.OpenYaws[_last] = _tdy;
                        }
                    }
                    if (parent.Blocked >= 6 && parent.Index != 0)
                    {
                        // OpenDoors and OpenYaws are parallel lists. Every add, remove and swap
                        // must touch both at the same index, or a door ends up paired with the
                        // wrong heading.
                        parent.OpenDoors.RemoveAt(_di);
                        parent.OpenYaws.RemoveAt(_di);
                    }
                    continue;
                }

                // The outer wall gets one hole exactly the size of the door of the
                // new cave; the far wall of the new cave keeps no hole at all.
                parent.OpenDoors.RemoveAt(_di);
                parent.OpenYaws.RemoveAt(_di);
                // HasChild marks that something was built off this room. A hall without a child
                // and with TunnelRun of 2 or more gets a dead-end chest.
                parent.HasChild = true;

                child.InYaw = outerYaw;
                // TunnelRun counts the consecutive tunnels ending at this one. Room, tunnel,
                // tunnel, tunnel gives 1, 2, 3, and rooms carry 0. The dead-end chest needs a run
                // of 2 or more.
                child.TunnelRun = nextType == CaveRoomType.Tunnel
                    ? (parent.Type == CaveRoomType.Tunnel ? parent.TunnelRun + 1 : 1)
                    : 0;

                Vector2 doorPoint = new Vector2(outerDoor.x, outerDoor.z);
                // A link always points from parent (A) to child (B), and Yaw is the heading from A
                // into B. PlaceDoors and PlaceExit depend on that direction.
                links.Add(new CaveLink
                {
                    A = parent,
                    B = child,
                    Point = doorPoint,
                    Yaw = outerYaw,
                });
                // The new room's outer wall is exactly where the entrance is cut.
                parent.DoorPointsXZ.Add(doorPoint);
                // Both rooms record the same point. TryWall leaves the hole on both sides of the
                // wall, and PickSpot keeps creatures back from it on both sides.
                child.DoorPointsXZ.Add(doorPoint);

                float reverse = NormYaw(outerYaw + 180f);
                if (nextType == CaveRoomType.Tunnel)
                {
                    // Corridors continue the way they came, and fork at the end
                    // of their chain (now and then also midway).
                    AddExit(child, outerYaw, ExtentAlong(size, outerYaw));
                    // A chain's last tunnel always forks to one random side, and a tunnel
                    // mid-chain forks 8% of the time (30% in linear).
                    if (nextChain == 0 ||
                        rng.NextDouble() < (_linear ? 0.3 : 0.08))
                    {
                        float _ex = NormYaw(outerYaw + (rng.NextDouble() < 0.5 ? 90f : -90f));
                        AddExit(child, _ex, ExtentAlong(size, _ex));
                        if (_linear && nextChain == 0 && rng.NextDouble() < 0.6)
                        {
                            // And occasionally the fork goes both ways.
                            float _opp = NormYaw(_ex + 180f);
                            AddExit(child, _opp, ExtentAlong(size, _opp));
                        }
                    }
                }
                else
                {
                    AddExit(child, outerYaw, ExtentAlong(size, outerYaw));
                    // Large rooms try both sides and other rooms only the +90° side. Each side
                    // door is kept 25% of the time (70% in linear), so a room may end up with only
                    // its forward door.
                    int _side = (nextType == CaveRoomType.LargeRoom) ? 2 : 1;
                    for (int s = 0; s < _side; s++)
                    {
                        float _a = NormYaw(outerYaw + (s == 0 ? 90f : -90f));
                        float _h = ExtentAlong(size, _a);
                        if (rng.NextDouble() < (_linear ? 0.7 : 0.25))
                        {
                            AddExit(child, _a, _h);
                        }
                    }
                }
                // Any door within 15° of the heading back into the parent is dropped.
                RemoveExitNearYaw(child, reverse);

                // Linear bookkeeping: each room knows how many halls still hang
                // off it, so only some of them have exits until the chain reaches
                // the end of the trunk.
                if (_linear)
                {
                    // BranchLeft -1 marks the trunk. A value of 0 or more counts the halls still
                    // left in a branch; such halls keep only their first door, and none at 0.
                    if (parent.BranchLeft >= 0)
                    {
                        child.BranchLeft = parent.BranchLeft - 1;
                    }
                    else if (!parent.SpineUsed)
                    {
                        // The first room the spine reaches gets the long trunk.
                        parent.SpineUsed = true;
                        child.BranchLeft = -1;
                    }
                    else
                    {
                        child.BranchLeft = rng.Next(2, 6);
                    }
                    if (_detached) child.BranchLeft = nextChain;
                    if (child.BranchLeft >= 0)
                    {
                        // Removing from the end keeps door 0, the straight-on door.
                        while (child.OpenDoors.Count > 1)
                        {
                            child.OpenDoors.RemoveAt(child.OpenDoors.Count - 1);
                            child.OpenYaws.RemoveAt(child.OpenYaws.Count - 1);
                        }
                        // The last hall of a branch keeps no way on.
                        if (child.BranchLeft == 0)
                        {
                            child.OpenDoors.Clear();
                            child.OpenYaws.Clear();
                        }
                    }
                }

                rooms.Add(child);
            }

            // Deep boss rooms go at the far end of the cave.
            int bossCount = BrareViaPlugin.BossCount != null
                ? Mathf.Clamp(BrareViaPlugin.BossCount.Value, 0, 6) : 2;
            // Boss types must be set before the ceiling pass and the exit placement, because both
            // read the type. 0 means no boss rooms, and more than 6 is clamped.
            MarkDeepBosses(rooms, bossCount);
            // The layout is complete here, so the overlap check sees every room.
            RaiseBossCeilings(rooms, outerBox);
            // Rest stops: some halls get a small fire and a sign pointing at it.
            try { MarkRestStops(rooms); }
            catch (Exception _re)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: rest stops: " + _re.Message);
            }

            // The matching doors are planned now, but they are only built once
            // the whole cave is closed in.
            PlaceDoors(links);

            GameObject caveRoot = new GameObject(
                "Eternal_CaveSky_" + DungeonCache.KeyFor(skyAnchor));
            caveRoot.transform.position = skyAnchor;
            var inst = caveRoot.AddComponent<ScaryCaveDungeonInstance>();
            inst.Seed = seed;
            inst.ThemeKey = themeKey;
            inst.SiteOrigin = skyAnchor;
            inst.Rooms.AddRange(rooms);

            // rooms always holds the entrance, so rooms[0] exists. The union is read by TryCaveAt,
            // HasNearbyDungeon and Destroy.
            var totalBounds = rooms[0].WorldBounds;
            for (int i = 1; i < rooms.Count; i++)
            {
                totalBounds.Encapsulate(rooms[i].WorldBounds);
            }
            inst.TotalBounds = totalBounds;
            // Clear creatures left in the sky over the whole footprint, plus a
            // little margin around it.
            CaveLeakGuard.ClearSkyCreatures(totalBounds.center,
                Mathf.Max(totalBounds.extents.x, totalBounds.extents.z) + 60f);
            // Registered as soon as TotalBounds is set, since the registry queries read it.
            _live.Add(inst);
            BrareViaPlugin.Log.LogInfo(
                "ScaryCaveSkyDungeon: cave built at " + totalBounds.center.ToString("F0") +
                ", size " + totalBounds.size.ToString("F0") +
                "; " + _live.Count + " cave(s) stand now.");

            // Decide where the way out hangs before the cave stone is carved.
            Transform _exitParent = caveRoot.transform;
            try
            {
                // The exit is placed before the rock is carved. A failure is logged and the cave
                // is still built.
                PlaceExit(rooms, links, _exitParent, inst);
            }
            catch (Exception _eo)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: could not place the exit: " + _eo.Message);
            }

            var _atmo0 = caveRoot.AddComponent<ScaryCaveAtmosphere>();
            _atmo0.DungeonBounds = totalBounds;
            // Per-complex mist.
            _atmo0.ForceEnvironment = pieces.ForceEnvironment;
            _atmo0.MistTint = pieces.MistColor;
            _atmo0.MistDensity = pieces.MistDensity;
            // Some caves are timed: a random number of minutes, longer for a
            // bigger cave, once you are in.
            bool _forced0 = ForceTimer;
            bool _untimed = NoTimer;
            // Both flags are cleared right after reading, whichever branch runs.
            ForceTimer = false;
            NoTimer = false;
            if (_forced0)
            {
                _atmo0.TimeLimit = TimedCave.LimitSeconds(rooms.Count, Difficulty.PowerOf(Player.m_localPlayer));
                _atmo0.TimedLevel = TimedCave.Level;
            }
            else if (_untimed)
            {
                // Chosen untimed: nothing waiting for the entrance to arm later.
                TimedCave.Pending = false;
                BrareViaPlugin.Log.LogInfo(
                    "ScaryCaveSkyDungeon: this cave was chosen untimed.");
            }
            else if (BrareViaPlugin.CaveTimer != null &&
                     BrareViaPlugin.CaveTimer.Value)
            {
                float _roll = UnityEngine.Random.value;
                // Random.value lies in [0, 1], so a chance of 0.3 times about 30% of caves.
                if (_roll >= BrareViaPlugin.CaveTimerChance.Value)
                {
                    BrareViaPlugin.Log.LogInfo(
                        "ScaryCaveSkyDungeon: this cave has no time limit.");
                }
                else
                {
                    float _minMin = Mathf.Min(BrareViaPlugin.CaveMinMinutes.Value,
                        BrareViaPlugin.CaveMaxMinutes.Value);
                    float _maxMin = Mathf.Max(BrareViaPlugin.CaveMinMinutes.Value,
                        BrareViaPlugin.CaveMaxMinutes.Value);
                    // The room count over 14 is clamped to 0.6–1.5: 7 rooms give 0.6, 14 give 1.0
                    // and 40 give 1.5. A 15-minute roll in a 40-room cave gives 1350 s. The min
                    // and max settings are swapped if configured backwards.
                    float _scale = Mathf.Clamp(rooms.Count / 14f, 0.6f, 1.5f);
                    _atmo0.TimeLimit = UnityEngine.Random.Range(_minMin, _maxMin) * 60f * _scale;
                    BrareViaPlugin.Log.LogInfo(
                        "ScaryCaveSkyDungeon: " + rooms.Count +
                        " cave nodes, time limit " + (_atmo0.TimeLimit / 60f).ToString("0.0") +
                        " minutes once you are in.");
                }
            }
            // Remember which theme the cave uses.
            var _nz0 = caveRoot.GetComponent<ZNetView>();
            // The ZDO is written only through a valid ZNetView this client owns. Without one the
            // theme is not stored.
            if (_nz0 != null && _nz0.IsValid() && _nz0.IsOwner() &&
                !string.IsNullOrEmpty(themeKey))
            {
                _nz0.GetZDO().Set("ed_loc", themeKey);
            }

            // One carved stone shell for the whole cave, built as a single mesh:
            // real walls and floors with a hole exactly where every door goes.
            int _faces = 0;
            try
            {
                // Build returns a face count. Zero, or an exception, means no carved shell, and
                // the rooms then build floors, ceilings, pillars and walls from pieces.
                _faces = CaveRockMesh.Build(rooms, caveRoot.transform, skyAnchor, seed, inst);
            }
            catch (Exception _e1)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: carved rock failed, using pieces instead: " + _e1);
            }
            bool _piecesWalls = (_faces == 0);

            // This pushes the new colliders into physics so the hall floor raycasts during room
            // building hit the carved floor.
            Physics.SyncTransforms();

            // One plan is shared by all rooms of this cave, and the finally clears it even if the
            // loop itself throws.
            CaveLife.Current = CaveLife.MakePlan();
            try
            {
                foreach (CaveRoomNode room in rooms)
                {
                    try
                    {
                        // Each room is caught on its own, so a failing room does not stop the
                        // rest. Its skipped draws shift the rolls of every later room.
                        BuildEnclosedCaveRoom(room, caveRoot.transform, inst, pieces, rng, _piecesWalls);
                    }
                    catch (Exception _e2)
                    {
                        BrareViaPlugin.Log.LogWarning(
                            "ScaryCaveSkyDungeon: room " + room.Id +
                            " (" + room.Type + ") failed halfway: " + _e2);
                    }
                }
            }
            finally
            {
                // Each cave fills itself in; nothing may carry over to the next one.
                CaveLife.Current = null;
            }
            // With all the cave meshes in place, put the doors in.
            BuildDoors(rooms, caveRoot.transform, inst);
            // Clear trees or pickables poking into the doorways and halls.
            try
            {
                // The coroutine runs on the plugin and keeps these lists. A start failure is
                // ignored.
                BrareViaPlugin.Instance.StartCoroutine(ClearDoorways(links, rooms));
            }
            catch
            {
            }

            // The map painter reads a static grid; cache this cave by site so
            // opening the map later is a lookup.
            CacheForMap(skyAnchor, rooms);

            // A second sync so the doors and everything spawned since the first one are in physics
            // before the caller uses the cave.
            Physics.SyncTransforms();

            if (BrareViaPlugin.LogGeneration != null &&
                BrareViaPlugin.LogGeneration.Value)
            {
                BrareViaPlugin.Log.LogInfo($"ScaryCaveSkyDungeon: built {rooms.Count} cave nodes " +
                    $"(seed {seed}) at {skyAnchor}.");
            }

            return inst;
        }

        // ------------------------------------------------------------------ sizes

        private static CaveRoomType RollRoomSize(System.Random rng)
        {
            // The split is 35% small, 43% medium and 22% large.
            double r = rng.NextDouble();
            if (r < 0.35) return CaveRoomType.SmallRoom;
            if (r < 0.78) return CaveRoomType.MediumRoom;
            return CaveRoomType.LargeRoom;
        }

        // Sizes are squarer and have more overlap on Y per type than the sky halls:
        // caves want large open footprints, not extreme corridors.
        private static Vector3 SizeForType(CaveRoomType type, System.Random rng, bool alongX)
        {
            Vector3 raw;
            switch (type)
            {
                case CaveRoomType.Tunnel:
                    // Tunnels are 10 m long, 8 m wide and 10 m high, with the long side along the
                    // heading.
                    raw = alongX ? new Vector3(10f, 10f, 8f) : new Vector3(8f, 10f, 10f);
                    break;
                case CaveRoomType.SmallRoom:
                    raw = rng.NextDouble() < 0.5
                        ? new Vector3(16f, 8f, 16f)
                        : new Vector3(18f, 8f, 16f);
                    break;
                case CaveRoomType.MediumRoom:
                    raw = rng.NextDouble() < 0.5
                        ? new Vector3(24f, 9f, 24f)
                        : new Vector3(26f, 10f, 26f);
                    break;
                case CaveRoomType.LargeRoom:
                case CaveRoomType.AbyssBoss:
                    raw = rng.NextDouble() < 0.5
                        ? new Vector3(36f, 12f, 36f)
                        : new Vector3(40f, 13f, 40f);
                    break;
                default:
                    raw = new Vector3(20f, 8f, 20f);
                    break;
            }
            // With the shared room height on, small and medium rooms are raised
            // to 12.5 m; large and boss rooms keep their own heights.
            if (type == CaveRoomType.SmallRoom || type == CaveRoomType.MediumRoom)
            {
                if (CaveSettings.AllRoomsLargeHeight != null &&
                    CaveSettings.AllRoomsLargeHeight.Value)
                {
                    raw.y = 12.5f;
                }
            }
            // Scale applies first and the room multipliers after it. A 24×9 medium room at scale
            // 1.5 becomes 36×11.25, and a width multiplier of 1.2 then gives 43.2.
            raw = Scaled(raw);
            // Rooms (not halls) take the configured size multipliers.
            if (type != CaveRoomType.Tunnel)
            {
                raw = new Vector3(raw.x * CaveSettings.RoomW,
                                  raw.y * CaveSettings.RoomH,
                                  raw.z * CaveSettings.RoomW);
            }
            return raw;
        }

        // Whole-cave size. Horizontal sizes scale fully, heights only halfway
        // towards the scale, never below 5 m.
        private static Vector3 Scaled(Vector3 v)
        {
            // Widths take the full scale and heights half of it. At scale 2 widths double and
            // heights grow 1.5 times; at 0.4, an 8 m height becomes 5.6 m, and anything lower
            // stops at 5 m.
            float s = CaveSettings.Scale;
            if (Mathf.Approximately(s, 1f)) return v;
            return new Vector3(v.x * s,
                Mathf.Max(5f, v.y * Mathf.Lerp(1f, s, 0.5f)),
                v.z * s);
        }


        /// <summary>
        /// Half the room's length along a heading: X for 90° and 270°, Z for 0° and 180°. It is
        /// only meant for square headings.
        /// </summary>
        private static float ExtentAlong(Vector3 size, float yaw)
        {
            return (Mathf.Abs(YawForward(yaw).x) > 0.5f ? size.x : size.z) * 0.5f;
        }

        // Rooms (not halls) meet halls through real doors.
        private static bool HasDoor(CaveRoomNode r)
        {
            return r.Type == CaveRoomType.SmallRoom ||
                   r.Type == CaveRoomType.MediumRoom ||
                   r.Type == CaveRoomType.LargeRoom ||
                   r.Type == CaveRoomType.AbyssBoss;
        }

        // Every hole in a shared wall next to a room gets a door, owned by the
        // room. A link made entirely out of halls gets an arch instead.
        private static void PlaceDoors(List<CaveLink> links)
        {
            // With doors off, no specs are made, and the holes stay open.
            if (CaveSettings.Doors == null || !CaveSettings.Doors.Value) return;
            for (int i = 0; i < links.Count; i++)
            {
                CaveLink lk = links[i];
                CaveRoomNode target;
                float outYaw;
                // A child room takes the door, facing back toward its parent. Otherwise the parent
                // room takes it, facing along the link.
                if (HasDoor(lk.B))
                {
                    target = lk.B;
                    outYaw = NormYaw(lk.Yaw + 180f);
                }
                else if (HasDoor(lk.A))
                {
                    target = lk.A;
                    outYaw = lk.Yaw;
                }
                else
                {
                    // Linear caves keep doorways between halls down to a minimum:
                    // roughly every sixth one gets an arch, the rest stay open.
                    if ((CaveSettings.LinearPath == null || CaveSettings.LinearPath.Value) &&
                        lk.A.Type != CaveRoomType.Entrance && lk.B.Index % 6 != 0)
                    {
                        continue;
                    }
                    // In open caves this is reached by every link made only of halls. In linear
                    // caves it is reached only for links out of the entrance or into a hall whose
                    // Index is a multiple of 6, such as 6, 12 or 18.
                    lk.B.Doors.Add(new CaveDoorSpec
                    {
                        Pos = new Vector3(lk.Point.x, (lk.A.Center.y + lk.B.Center.y) * 0.5f, lk.Point.y),
                        OutYaw = lk.Yaw,
                        Radius = CaveRockMesh.DoorRadius(lk.A, lk.B),
                        Arch = true,
                    });
                    continue;
                }
                CaveRoomNode other = ReferenceEquals(target, lk.B) ? lk.A : lk.B;
                // The door height is the mean of both floors, so a 2 m step puts the door 1 m
                // above the lower floor.
                target.Doors.Add(new CaveDoorSpec
                {
                    Pos = new Vector3(lk.Point.x, (target.Center.y + other.Center.y) * 0.5f, lk.Point.y),
                    OutYaw = outYaw,
                    Radius = CaveRockMesh.DoorRadius(lk.A, lk.B),
                });
            }
        }

        // Halls get stone floor tiles on a 2 m grid, laid at the corridor's own
        // floor height.
        private static void HallFloor(CaveRoomNode room, Transform parent, ScaryCaveDungeonInstance inst)
        {
            // The plain stone floor first, falling back to the 2x2 and 1x1 tiles.
            GameObject _floor = Resolve("stone_floor", "stone_floor_2x2", "stone_floor_1x1");
            if (_floor == null)
            {
                if (!_hallFloorTold)
                {
                    _hallFloorTold = true;
                    BrareViaPlugin.Log.LogWarning(
                        "ScaryCaveSkyDungeon: no stone floor block found for the halls (tried stone_floor, stone_floor_2x2).");
                }
                return;
            }
            float _hx = room.Size.x * 0.5f, _hz = room.Size.z * 0.5f;
            // Lay the tiles on the stone floor beneath this hall instead of
            // trusting the room's nominal height: the average of the hits on a
            // 2 m grid, kept within 0.4 m of the room's floor.
            float _flat = room.Center.y;
            float _floorSum = 0f; int _floorN = 0; bool _hadFloor = false;
            try
            {
                int _m = LayerMask.GetMask("static_solid");
                if (_m != 0)
                {
                    // The grid runs 1 m in from each side in 2 m steps, and the 0.01 absorbs float
                    // error at the last slot. An 8 m hall gets tiles at -3, -1, 1 and 3.
                    for (float _s = -_hx + 1f; _s <= _hx - 1f + 0.01f; _s += 2f)
                    for (float _q = -_hz + 1f; _q <= _hz - 1f + 0.01f; _q += 2f)
                    {
                        // Rays start 3 m above the nominal floor and run 7 m, so they find a floor
                        // from 3 m above it to 4 m below it, on static_solid only.
                        if (Physics.Raycast(room.Center + new Vector3(_s, 3f, _q), Vector3.down,
                            out RaycastHit _hf, 7f, _m, QueryTriggerInteraction.Ignore))
                        {
                            _floorSum += _hf.point.y; _floorN++; _hadFloor = true;
                        }
                    }
                }
            }
            catch
            {
            }
            if (_hadFloor && _floorN > 0)
            {
                // 6 cm is added to the mean hit height, then kept within 0.4 m of the nominal
                // floor. A mean 0.5 m below nominal gives -0.44, which is clamped to -0.40.
                _flat = Mathf.Clamp(_floorSum / _floorN + 0.06f,
                    room.Center.y - 0.40f, room.Center.y + 0.40f);
            }
            for (float x = -_hx + 1f; x <= _hx - 1f + 0.01f; x += 2f)
            for (float z = -_hz + 1f; z <= _hz - 1f + 0.01f; z += 2f)
            {
                Vector3 _tp = new Vector3(room.Center.x + x, _flat, room.Center.z + z);
                // _hallTop is measured from the first tile ever placed and reused for every hall
                // in every cave after that.
                if (float.IsNaN(_hallTop))
                {
                    GameObject _tg = SpawnStructure(_floor, _tp, Quaternion.identity, parent, inst);
                    // If the very first tile cannot be spawned, _hallTop stays NaN and the next
                    // hall tries to measure again.
                    if (_tg == null) return;
                    Renderer[] _tr = _tg.GetComponentsInChildren<Renderer>(true);
                    if (_tr.Length == 0)
                    {
                        _hallTop = 0.10f;
                    }
                    else
                    {
                        Bounds _tb = _tr[0].bounds;
                        for (int _ti = 1; _ti < _tr.Length; _ti++) _tb.Encapsulate(_tr[_ti].bounds);
                        // This is the distance from the tile's pivot to the top of its renderers.
                        // Moving the pivot by 0.02 minus this puts the top 2 cm above _flat.
                        _hallTop = _tb.max.y - _tg.transform.position.y;
                    }
                    // The top of the tile sits 2 cm above `_flat`.
                    _tg.transform.position = _tp + Vector3.up * (0.02f - _hallTop);
                }
                else
                {
                    SpawnStructure(_floor, _tp + Vector3.up * (0.02f - _hallTop),
                        Quaternion.identity, parent, inst);
                }
            }
            Physics.SyncTransforms();
        }

        private static bool _hallFloorTold = false;

        private static void BuildEnclosedCaveRoom(
            CaveRoomNode room,
            Transform parent,
            ScaryCaveDungeonInstance inst,
            ScaryCavePieceSet pieces,
            System.Random rng,
            bool structure = true)
        {
            GameObject floorPrefab   = Resolve(pieces.FloorPrefab,   "wood_floor_2x2",    "stone_floor_2x2");
            // The ceiling falls back to the floor prefab and is laid flipped 180° at topY.
            GameObject ceilPrefab    = Resolve(pieces.CeilingPrefab, pieces.FloorPrefab, "wood_floor_2x2", "stone_floor_2x2");
            GameObject wallPrefab    = Resolve(pieces.WallPrefab,    "wood_wall",         "stone_wall_2x1");
            GameObject pillarPrefab  = Resolve(pieces.PillarPrefab,  "wood_pole2",        "stone_pillar");
            // Where the cave walls are the carved mountain itself, there is no
            // structure work to do per room.
            if (!structure)
            {
                pillarPrefab = null; wallPrefab = null; ceilPrefab = null; floorPrefab = null;
            }
            GameObject dimLightPrefab = Resolve(pieces.DimLightPrefab,   "piece_brazierfloor01", "wall_torch");
            // The blackmetal chest comes first, and the theme's chest only when it is missing.
            GameObject chestPrefab   = Resolve("piece_chest_blackmetal",
                                               pieces.ChestPrefab,
                                               "piece_chest_wood", "piece_chest");
            // One shared Ashlands chest pick for the whole room.
            GameObject ashChest = CaveLife.AshlandsChest();
            GameObject spookyProp    = Resolve(pieces.SpookyPropPrefab, "skeleton_pile", "bone_pile");

            // The same value is the pole height and the wall tier height. The 0.5 m floor keeps
            // both stacking loops advancing.
            float pillarWx = Mathf.Max(0.5f, pieces.WallSegmentHeight); // pole height

            float extentX = room.Size.x * 0.5f;
            float extentZ = room.Size.z * 0.5f;
            // Center is the floor centre, so the floor plus the room height is the ceiling.
            float topY    = room.Center.y + room.Size.y;

            // FLOOR + CEILING ---------------------------------------------------
            // A 2 m grid of floor plates, and ceiling plates turned upside down.
            for (float x = -extentX + 1f; x <= extentX - 1f + 0.01f; x += 2f)
            {
                for (float z = -extentZ + 1f; z <= extentZ - 1f + 0.01f; z += 2f)
                {
                    if (floorPrefab != null)
                    {
                        SpawnStructure(floorPrefab,
                            room.Center + new Vector3(x, 0f, z),
                            Quaternion.identity, parent, inst);
                    }
                    if (ceilPrefab != null)
                    {
                        SpawnStructure(ceilPrefab,
                            new Vector3(room.Center.x + x, topY, room.Center.z + z),
                            Quaternion.Euler(180f, 0f, 0f), parent, inst);
                    }
                }
            }

            // COLUMNS (square corners and extra supports in halls) ---------------
            if (pillarPrefab != null && room.Type != CaveRoomType.Tunnel)
            {
                List<Vector3> columnBases = new List<Vector3>
                {
                    room.Center + new Vector3(-extentX, 0f, -extentZ),
                    room.Center + new Vector3(extentX, 0f, -extentZ),
                    room.Center + new Vector3(extentX, 0f, extentZ),
                    room.Center + new Vector3(-extentX, 0f, extentZ),
                };

                if (room.Type == CaveRoomType.LargeRoom || room.Type == CaveRoomType.AbyssBoss)
                {
                    float innerX = extentX * 0.5f;
                    float innerZ = extentZ * 0.5f;
                    columnBases.Add(room.Center + new Vector3(-innerX, 0f, -innerZ));
                    columnBases.Add(room.Center + new Vector3(innerX, 0f, -innerZ));
                    columnBases.Add(room.Center + new Vector3(innerX, 0f, innerZ));
                    columnBases.Add(room.Center + new Vector3(-innerX, 0f, innerZ));
                }

                for (int i = 0; i < columnBases.Count; i++)
                {
                    float yy = 0f;
                    // Segments stack until the room height is reached, and the last one is pulled
                    // down to end flush. For 9 m with 2 m poles the bases are 0, 2, 4, 6 and 7.
                    while (yy < room.Size.y - 0.01f)
                    {
                        float useY = Mathf.Min(yy, Mathf.Max(0f, room.Size.y - pillarWx));
                        SpawnStructure(pillarPrefab, columnBases[i] + new Vector3(0f, useY, 0f),
                            Quaternion.identity, parent, inst);
                        yy += pillarWx;
                    }
                }
            }

            // WALLS (single-thick, gaps only at door nodes) ----------------------
            if (wallPrefab != null)
            {
                Quaternion rotSideX = Quaternion.Euler(0f, 90f, 0f); // along ±X walls
                // There are ceil(height / pole) tiers. A 9 m room with 2 m pieces gets tiers at 0,
                // 2, 4 and 6, and the fifth tier, at 8, is pulled down to 7 so it ends at the
                // ceiling.
                int tiers = Mathf.Max(1, Mathf.CeilToInt(room.Size.y / pillarWx));

                for (int t = 0; t < tiers; t++)
                {
                    float wy = t * pillarWx;
                    if (wy + pillarWx > room.Size.y && t > 0)
                    {
                        // Slight trim on rounded top rooms so nothing floats above.
                        wy = Mathf.Max(0f, room.Size.y - pillarWx);
                    }

                    // Tiers that start at or above DoorwayClearHeight ignore door points, so they
                    // close over each hole as its lintel.
                    bool lintelTier = wy >= pieces.DoorwayClearHeight;

                    // Far / near walls along X (slots every 2 m for square 2x1 walls)
                    for (float x = -extentX + 1f; x <= extentX - 1f + 0.01f; x += 2f)
                    {
                        TryWall(wallPrefab,
                            room.Center + new Vector3(x, wy, -extentZ),
                            Quaternion.identity, room.DoorPointsXZ, lintelTier, parent, inst);
                        TryWall(wallPrefab,
                            room.Center + new Vector3(x, wy, extentZ),
                            Quaternion.identity, room.DoorPointsXZ, lintelTier, parent, inst);
                    }
                    // Left / right walls along Z
                    for (float z = -extentZ + 1f; z <= extentZ - 1f + 0.01f; z += 2f)
                    {
                        TryWall(wallPrefab,
                            room.Center + new Vector3(-extentX, wy, z),
                            rotSideX, room.DoorPointsXZ, lintelTier, parent, inst);
                        TryWall(wallPrefab,
                            room.Center + new Vector3(extentX, wy, z),
                            rotSideX, room.DoorPointsXZ, lintelTier, parent, inst);
                    }
                }
            }

            // Halls get stone floor tiles.
            if (room.Type == CaveRoomType.Tunnel && CaveSettings.HallFloor != null && CaveSettings.HallFloor.Value)
            {
                try { HallFloor(room, parent, inst); }
                catch (Exception _hf)
                {
                    BrareViaPlugin.Log.LogWarning(
                        "ScaryCaveSkyDungeon: hall floor failed in room " + room.Id + ": " + _hf.Message);
                }
            }
            // ILLUMINATION (sparse dim brazier in a few rooms) -------------------
            if (dimLightPrefab != null &&
                room.Type != CaveRoomType.Tunnel &&
                rng.NextDouble() < 0.28)
            {
                // About 28% of non-hall rooms get a light at the floor centre.
                Vector3 lp = room.Center + Vector3.up * 0.1f;
                Spawn(dimLightPrefab, lp, Quaternion.identity, parent, inst);
            }

            // Designated rest stop: a small fire and a sign.
            if (room.IsRest)
            {
                try { BuildRestStop(room, dimLightPrefab, parent, inst); }
                catch (Exception _rs)
                {
                    BrareViaPlugin.Log.LogWarning(
                        "ScaryCaveSkyDungeon: rest stop: " + _rs.Message);
                }
            }

            // SPOOKY PROP EDGE CLUSTERS ------------------------------------------
            if (spookyProp != null &&
                room.Type != CaveRoomType.Tunnel &&
                rng.NextDouble() < 0.55)
            {
                Vector3 off = new Vector3(
                    rng.NextDouble() < 0.5 ? -extentX + 1.5f : extentX - 1.5f,
                    0.1f,
                    rng.NextDouble() < 0.5 ? -extentZ + 1.5f : extentZ - 1.5f);
                Spawn(spookyProp, room.Center + off,
                    Quaternion.Euler(0, rng.Next(0, 360), 0), parent, inst);
            }

            // Loot: each room takes a biome from the cave's plan (boss rooms the
            // frontier), and its chest matches that biome.
            CaveLife.Plan _plan = CaveLife.Current;
            bool _boss = room.Type == CaveRoomType.AbyssBoss;
            bool _spawnsLoot = room.Type != CaveRoomType.Tunnel && room.Type != CaveRoomType.Entrance;
            // A biome is chosen only when there is a plan, and boss rooms always use the frontier
            // biome.
            if (_spawnsLoot && _plan != null)
            {
                room.Biome = _boss ? _plan.Frontier
                    : (CaveSettings.NewestKeyOnly != null && CaveSettings.NewestKeyOnly.Value)
                        ? CaveLife.PickRecent(_plan, rng) : CaveLife.PickBiome(_plan, rng);
                room.HasBiome = true;
                CaveFloor.Apply(room, inst);
            }
            // The chest roll draws from rng even at a chance of 0, so every room uses the same
            // number of draws here whatever its type.
            double chestChance = _boss ? 1.0 :
                (room.Type == CaveRoomType.LargeRoom ? 0.8 :
                 room.Type == CaveRoomType.MediumRoom ? 0.6 :
                 room.Type == CaveRoomType.SmallRoom ? 0.2 : 0.0);
            if (rng.NextDouble() < chestChance)
            {
                // The biome's reward chest, or a plain chest filled for the biome.
                Heightmap.Biome _bm = _plan != null
                    ? (room.HasBiome ? room.Biome
                        : (_boss ? _plan.Frontier : CaveLife.PickBiome(_plan, rng)))
                    : Heightmap.Biome.Meadows;
                GameObject _bc = _plan != null ? CaveLife.TreasureChest(_bm) : null;
                // The biome's treasure chest is preferred, then the Ashlands chest, then the
                // generic one. Only non-treasure chests are filled, and the last argument is true
                // exactly when the Ashlands chest was the one spawned.
                GameObject cp = Spawn(_bc ?? ashChest ?? chestPrefab,
                    room.Center + new Vector3(1.2f, 0.1f, 1.2f),
                    Quaternion.Euler(0, rng.Next(0, 4) * 90f, 0), parent, inst);
                if (cp != null && _bc == null && _plan != null)
                {
                    CaveLife.FillPlain(cp, _bm, _plan, rng,
                        _bc == null && ashChest != null);
                }
            }

            // A moderate chest at the end of every dead-end passage, so an
            // exploring trip pays off even down there.
            if (room.Type == CaveRoomType.Tunnel && !room.HasChild && room.TunnelRun >= 2)
            {
                try
                {
                    Heightmap.Biome _tb = _plan != null ? CaveLife.PickBiome(_plan, rng)
                        : Heightmap.Biome.Meadows;
                    GameObject _tc = _plan != null ? CaveLife.TreasureChest(_tb) : null;
                    // InYaw is the heading the hall was entered along, so the chest sits 1.8 m
                    // short of the far end and faces back toward the way in.
                    Vector3 _dir = YawForward(room.InYaw);
                    float _h = ExtentAlong(room.Size, room.InYaw);
                    GameObject cp = Spawn(_tc ?? ashChest ?? chestPrefab,
                        room.Center + _dir * (_h - 1.8f) + new Vector3(0f, 0.1f, 0f),
                        Quaternion.LookRotation(-_dir), parent, inst);
                    if (cp != null && _tc == null && _plan != null)
                    {
                        CaveLife.FillPlain(cp, _tb, _plan, rng,
                            _tc == null && ashChest != null);
                    }
                }
                catch (Exception _dce)
                {
                    BrareViaPlugin.Log.LogWarning("ScaryCaveSkyDungeon: the dead-end chest of hall " +
                        room.Id + ": " + _dce.Message);
                }
            }

            // Mineable decor: ore veins, rubble, cave rock and stone piles.
            try
            {
                CaveDecor.Decorate(room, parent, inst, spookyProp,
                    (pf, pos, rot) => Spawn(pf, pos, rot, parent, inst), inst.Seed);
            }
            catch (Exception _de)
            {
                BrareViaPlugin.Log.LogWarning(
                    "Cave decoration failed in room " + room.Id + ": " + _de.Message);
            }

            // MONSTERS ----------------------------------------------------------
            // Rooms get hostile life inside, counted by room size and the
            // current tier.
            if (_spawnsLoot)
            {
                // Worked case: a 26×26 medium room at power 0.5 starts at 1, goes to 2, and stays
                // at the floor of 2. With 100 m² per creature it adds floor(376/100) = 3, giving
                // 5, and its minimum is max(2, 4) = 4. A 40×40 boss room gets 3 + min(3, 13) = 6
                // with a minimum of 1.
                int maxSpawns = _boss ? 3 :
                    (room.Type == CaveRoomType.LargeRoom ? 2 :
                     room.Type == CaveRoomType.MediumRoom ? 1 :
                     room.Type == CaveRoomType.SmallRoom ? 1 : 0);
                if (_plan != null && _plan.Power >= 0.5f)
                {
                    // Later in the game medium and large rooms carry one more.
                    if (room.Type == CaveRoomType.MediumRoom ||
                        room.Type == CaveRoomType.LargeRoom) maxSpawns += 1;
                }
                // Ordinary rooms hold at least two creatures.
                if (!_boss && maxSpawns < 2) maxSpawns = 2;
                // Big chambers get extra crowds by area.
                if (CaveSettings.BigRoomAreaPerCreature != null &&
                    CaveSettings.BigRoomAreaPerCreature.Value > 0f)
                {
                    float _area = room.Size.x * room.Size.z;
                    maxSpawns += Mathf.Min(_boss ? 3 : 5,
                        Mathf.FloorToInt(Mathf.Max(0f, _area - 300f) / CaveSettings.BigRoomAreaPerCreature.Value));
                }
                // Rooms over 300 m² must stand one fewer than planned (at least 2). Smaller rooms
                // need 2, and boss rooms need 1.
                int _minLoad = _boss ? 1 :
                    (room.Size.x * room.Size.z > 300f ? Mathf.Max(2, maxSpawns - 1) : 2);
                float _elite = BrareViaPlugin.EliteChance != null
                    ? BrareViaPlugin.EliteChance.Value : 0f;
                // Every pick is checked against the room it is picked for
                // (FitsRoom below).
                float _smallestSide = Mathf.Min(room.Size.x, room.Size.z);
                // Only FitsRoom changes _capUsed, through ref. _final below becomes true once it
                // drops under its starting value _cap.
                int _cap = _boss ? 2 : 1;
                int _capUsed = _boss ? 2 : 1;
                List<Vector3> posList = new List<Vector3>();
                List<string> _names = new List<string>();
                // Density never applies in boss rooms or when there is no plan.
                bool _density = Density.On && _plan != null && !_boss;
                // With density on, up to Density.MaxCount slots are tried, never fewer than
                // maxSpawns. The danger budget then decides where the loop stops once _minLoad
                // creatures stand.
                int _placeLimit = _density ? Mathf.Max(Density.MaxCount(maxSpawns), maxSpawns) : maxSpawns;
                float _budget = Density.Budget(maxSpawns);
                float _spent = 0f;
                int _diff = _plan != null ? Difficulty.BaseLevel(_plan.Power, false) : 1;
                // The break checks come before picking, so a finished budget costs no rng draws
                // for this slot.
                for (int k = 0; k < _placeLimit; k++)
                {
                    // The committed count is a floor, but the danger budget
                    // decides how far past it a boosted room goes.
                    if (_density && posList.Count >= _minLoad && _spent >= _budget)
                    {
                        break;
                    }
                    GameObject creaturePrefab = null;
                    string _creatureName = null;
                    // Creatures that do not fit the room are skipped; if any was
                    // skipped, the theme's fallback lists are not tried.
                    bool _blocked = false;
                    bool _eliteHere = false;
                    if (_plan != null)
                    {
                        Heightmap.Biome _bm = room.HasBiome ? room.Biome : _plan.Frontier;
                        bool _wantElite = _boss || rng.NextDouble() < _elite;
                        // Up to eight picks are made. The first five may be elite and the last
                        // three are plain, so a room whose elite picks never fit can still get a
                        // creature.
                        for (int _try = 0; _try < 8 && creaturePrefab == null; _try++)
                        {
                            string _pickName;
                            GameObject _pick = CaveLife.PickMob(_plan, _bm,
                                _wantElite && _try < 5, rng, out _pickName);
                            if (_pick == null) continue;
                            if (!CaveLife.FitsRoom(_pickName, _smallestSide,
                                    room.Size.y, ref _capUsed))
                            {
                                // A rejection for size sets _blocked, which skips the theme lists
                                // below, so this slot may stay empty.
                                _blocked = true;
                                continue;
                            }
                            creaturePrefab = _pick;
                            _creatureName = _pickName;
                            _eliteHere = _wantElite && _try < 5;
                        }
                    }
                    if (creaturePrefab == null && !_blocked)
                    {
                        // Fall back to the theme's creature list (its elite list
                        // in a boss room).
                        string[] list = _boss && pieces.ElitePrefabs != null && pieces.ElitePrefabs.Length > 0
                            ? pieces.ElitePrefabs
                            : pieces.CreaturePrefabs;
                        if (list != null && list.Length > 0)
                        {
                            for (int t = 0; t < list.Length && creaturePrefab == null; t++)
                            {
                                // Offsetting by room index and slot spreads the theme list over
                                // rooms and slots. With 3 names, room 4 and slot 1, the scan
                                // starts at name 2.
                                string _nm = list[(room.Index + k + t) % list.Length];
                                if (!CaveLife.FitsRoom(_nm, _smallestSide,
                                        room.Size.y, ref _capUsed))
                                {
                                    continue;
                                }
                                GameObject _prefab = Resolve(_nm);
                                if (_prefab != null) { creaturePrefab = _prefab; _creatureName = _nm; _eliteHere = _boss; }
                            }
                        }
                    }
                    // An empty slot is not retried: k still advances, so the room ends up with
                    // fewer creatures.
                    if (creaturePrefab == null) continue;
                    if (_density)
                    {
                        float _w = Density.Weight(creaturePrefab, _diff);
                        // Before _minLoad creatures stand, an over-budget creature is placed
                        // anyway, and its weight is still added to _spent.
                        if (!Density.Fits(_spent, _w, _budget, posList.Count) &&
                            posList.Count >= _minLoad)
                        {
                            break;
                        }
                        _spent += _w;
                    }

                    // PickSpot sees posList, so each creature is spaced from those already placed.
                    Vector3 spot = PickSpot(room, rng, posList);
                    posList.Add(spot);
                    _names.Add(_creatureName);
                    GameObject creature = Spawn(creaturePrefab,
                        spot, Quaternion.Euler(0, rng.Next(0, 360), 0), parent, inst);
                    if (creature != null && _plan != null)
                    {
                        CaveLife.Prepare(creature, _plan, _creatureName, rng);
                    }
                    if (creature != null)
                    {
                        CaveLife.LimitFlyer(creature, room.Size.y);
                    }
                    if (creature != null && _eliteHere)
                    {
                        CaveLife.MarkElite(creature);
                    }
                    // The first creature of a boss or large room may be promoted
                    // to a nemesis; a boss room stops once its headline creatures
                    // stand.
                    if (creature != null)
                    {
                        bool _final = _capUsed < _cap;
                        // Promotion is tried only for the first slot and only while _final is
                        // false. A promoted creature ends a boss room's loop.
                        if (!_final && k == 0 && (_boss || room.Type == CaveRoomType.LargeRoom) &&
                            rng.NextDouble() < 0.35)
                        {
                            try
                            {
                                Character _bch = creature.GetComponent<Character>();
                                var nemesis = EternalNemesisSystem.NemesisFeature.Manager;
                                if (_bch != null && nemesis != null && nemesis.TryPromote(_bch))
                                {
                                    _final = true;
                                }
                            }
                            catch (Exception _ne)
                            {
                                BrareViaPlugin.Log.LogDebug("Cave nemesis boss: " + _ne.Message);
                            }
                        }
                        if (_final && _boss)
                        {
                            break; // Boss room has its headline creatures; stop early.
                        }
                    }
                }

                // Now and then a boss room also holds Thor.
                if (_boss && ThorBoss.Roll(rng))
                {
                    try
                    {
                        GameObject _tb = null;
                        foreach (string _tn in ThorBoss.Bases)
                        {
                            _tb = Resolve(_tn);
                            if (_tb != null) break;
                        }
                        if (_tb != null)
                        {
                            // The empty list means Thor's spot ignores the creatures already in
                            // the room.
                            var _tg = Spawn(_tb, PickSpot(room, rng, new List<Vector3>()),
                                Quaternion.Euler(0, rng.Next(0, 360), 0), parent, inst);
                            if (_tg != null) ThorBoss.Prepare(_tg);
                        }
                    }
                    catch (Exception _te)
                    {
                        BrareViaPlugin.Log.LogWarning("Thor boss: " + _te.Message);
                    }
                }

                // One debug line per room: what the table rolled, how far the
                // danger budget let it spend a big room, and what came out.
                try
                {
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Cave creatures: room {0} {1} {2:0}x{3:0}x{4:0} m, biome {5}: planned {6} (up to {7}), minimum {8}, placed {9} [{10}], danger budget used {11:0.0}/{12:0.0}.",
                        room.Id, room.Type, room.Size.x, room.Size.z, room.Size.y,
                        room.HasBiome ? room.Biome.ToString() : "-",
                        maxSpawns, _placeLimit, _minLoad, posList.Count,
                        string.Join(", ", _names.ToArray()), _spent, _budget));
                }
                catch
                {
                }
            }
            // Every now and then a hallway holds one roamer of the current tier.
            // Only creatures that are neither bulky nor tall and fit the hall
            // are chosen.
            if (room.Type == CaveRoomType.Tunnel && !room.IsRest &&
                !room.IsExitHall && room.Index >= 3 && _plan != null &&
                CaveSettings.HallCreatureChance != null &&
                rng.NextDouble() < CaveSettings.HallCreatureChance.Value)
            {
                try
                {
                    // Up to six picks, each from a freshly rolled biome. If none passes, the hall
                    // stays empty.
                    int _none = 0;
                    GameObject _hp = null;
                    string _hname = null;
                    float _hs = Mathf.Min(room.Size.x, room.Size.z);
                    float _hh = room.Size.y;
                    for (int _ht = 0; _ht < 6 && _hp == null; _ht++)
                    {
                        Heightmap.Biome _bio = (CaveSettings.NewestKeyOnly != null && CaveSettings.NewestKeyOnly.Value)
                            ? CaveLife.PickRecent(_plan, rng) : CaveLife.PickBiome(_plan, rng);
                        GameObject _pick = CaveLife.PickMob(_plan, _bio, false, rng, out string _pn);
                        // A hall roamer must not be bulky, must not be tall for the hall, must fit
                        // by size, and must fit a room at least 12 m wide and at most 8 m high.
                        // _none only collects FitsRoom's cap count.
                        if (_pick == null || CaveLife.BulkOf(_pn) != CaveLife.Bulk.Normal ||
                            CaveLife.IsTall(_pn, _hh) ||
                            !CaveLife.FitsBySize(_pick, _hs, _hh) ||
                            !CaveLife.FitsRoom(_pn, Mathf.Max(_hs, 12f), Mathf.Min(_hh, 8f), ref _none))
                        {
                            continue;
                        }
                        _hp = _pick;
                        _hname = _pn;
                    }
                    if (_hp != null)
                    {
                        Vector3 spot = PickSpot(room, rng, new List<Vector3>());
                        GameObject mob = Spawn(_hp, spot,
                            Quaternion.Euler(0, rng.Next(0, 360), 0), parent, inst);
                        if (mob != null)
                        {
                            CaveLife.Prepare(mob, _plan, _hname, rng);
                            CaveLife.LimitFlyer(mob, room.Size.y);
                        }
                    }
                }
                catch (Exception _hce)
                {
                    BrareViaPlugin.Log.LogWarning(
                        "ScaryCaveSkyDungeon: hall creature: " + _hce.Message);
                }
            }
        }

        // ----------------------------------------------------------------- doors

        // A few passes over the first half minute: trees, logs, plants and rocks
        // standing in a doorway or inside a hall are removed once their
        // colliders have streamed in.
        private static IEnumerator ClearDoorways(List<CaveLink> links, List<CaveRoomNode> rooms)
        {
            var spots = new List<Vector3>();
            foreach (CaveLink lk in links)
            {
                // Each doorway is probed 1.5 m above the lower of its two floors.
                spots.Add(new Vector3(lk.Point.x,
                    Mathf.Min(lk.A.Center.y, lk.B.Center.y) + 1.5f, lk.Point.y));
            }
            for (int pass = 0; pass < 4; pass++)
            {
                // The delays of 2, 6, 15 and 30 s put the passes at 2, 8, 23 and 53 s after the
                // start.
                yield return new WaitForSeconds(pass == 0 ? 2f : (pass == 1 ? 6f : (pass == 2 ? 15f : 30f)));
                int removed = 0;
                var hits = new List<Collider[]>();
                foreach (Vector3 s in spots)
                {
                    try
                    {
                        // Mask -1 covers every layer, triggers are ignored, and the radius is 3.5
                        // m around each doorway.
                        hits.Add(Physics.OverlapSphere(s, 3.5f, -1, QueryTriggerInteraction.Ignore));
                    }
                    catch
                    {
                    }
                }
                if (rooms != null)
                {
                    foreach (CaveRoomNode r in rooms)
                    {
                        if (r == null || r.Type != CaveRoomType.Tunnel) continue;
                        try
                        {
                            hits.Add(Physics.OverlapBox(r.Center + Vector3.up * (r.Size.y * 0.5f),
                                new Vector3(r.Size.x * 0.5f, r.Size.y * 0.5f, r.Size.z * 0.5f),
                                Quaternion.identity, -1, QueryTriggerInteraction.Ignore));
                        }
                        catch
                        {
                        }
                    }
                }
                foreach (Collider[] set in hits)
                {
                    foreach (Collider col in set)
                    {
                        if (col == null) continue;
                        try
                        {
                            // The rigidbody's owner stands for compound objects, so a collider is
                            // judged by the whole object.
                            GameObject go = col.attachedRigidbody != null
                                ? col.attachedRigidbody.gameObject : col.gameObject;
                            // Characters, players and anything under a cave instance are never
                            // removed, so the cave's own pieces survive the sweep.
                            if (go.GetComponentInParent<Character>() != null ||
                                go.GetComponentInParent<Player>() != null) continue;
                            if (go.GetComponentInParent<ScaryCaveDungeonInstance>() != null) continue;
                            Component target = go.GetComponentInParent<TreeBase>();
                            if (target == null) target = go.GetComponentInParent<TreeLog>();
                            if (target == null) target = go.GetComponentInParent<Pickable>();
                            if (target == null) target = go.GetComponentInParent<MineRock5>();
                            if (target == null) target = go.GetComponentInParent<MineRock>();
                            if (target == null) target = go.GetComponentInParent<Destructible>();
                            // A networked object with "root" in its name counts as well, even
                            // without any of the components above.
                            if (target == null && go.GetComponentInParent<ZNetView>() != null &&
                                go.name.IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                target = go.GetComponentInParent<ZNetView>();
                            }
                            if (target == null) continue;
                            GameObject victim = target.gameObject;
                            ZNetView nv = victim.GetComponent<ZNetView>();
                            if (nv != null && nv.IsValid() && ZNetScene.instance != null)
                            {
                                // Ownership is taken before the networked removal, as DestroyPiece
                                // does.
                                if (!nv.IsOwner()) nv.ClaimOwnership();
                                ZNetScene.instance.Destroy(victim);
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(victim);
                            }
                            removed++;
                        }
                        catch
                        {
                        }
                    }
                }
                if (removed > 0)
                {
                    BrareViaPlugin.Log.LogInfo(
                        $"ScaryCaveSkyDungeon: removed {removed} tree(s)/plant(s) standing in doorways.");
                }
            }
        }

        // Builds the doors planned for every room.
        private static void BuildDoors(
            List<CaveRoomNode> rooms,
            Transform parent,
            ScaryCaveDungeonInstance inst)
        {
            int built = 0;
            int failed = 0;
            foreach (CaveRoomNode r in rooms)
            {
                for (int i = 0; i < r.Doors.Count; i++)
                {
                    try
                    {
                        if (CaveDoor.Build(r.Doors[i], r.HasBiome, r.Biome, parent, inst) != null)
                        {
                            built++;
                        }
                        else
                        {
                            failed++;
                        }
                    }
                    catch (Exception e)
                    {
                        failed++;
                        BrareViaPlugin.Log.LogWarning(
                            "ScaryCaveSkyDungeon: the door of room " + r.Id + " could not be built: " + e.Message);
                    }
                }
            }
            if (failed > 0 || (BrareViaPlugin.LogGeneration != null && BrareViaPlugin.LogGeneration.Value))
            {
                BrareViaPlugin.Log.LogInfo($"ScaryCaveSkyDungeon: {built} stone door(s) built" +
                    (failed > 0 ? $", {failed} failed." : "."));
            }
        }

        private static Vector3 PickSpot(CaveRoomNode room, System.Random rng, List<Vector3> placed)
        {
            // Creatures stand well inside their own room, never at its outer wall.
            float hx = Mathf.Max(1f, room.Size.x * 0.5f - 5f);
            // Candidates stay 5 m in from every wall, or 1 m either side of the centre when the
            // room is too narrow. A 16 m room gives ±3 m and an 8 m hall gives ±1 m.
            float hz = Mathf.Max(1f, room.Size.z * 0.5f - 5f);

            // The centre is only a starting value. The first candidate always scores at least 0,
            // which beats -1, so it replaces the centre.
            Vector3 best = room.Center + Vector3.up * 0.5f;
            float bestSc = -1f;
            for (int i = 0; i < 24; i++)
            {
                Vector3 c = room.Center + new Vector3(
                    (float)(rng.NextDouble() * 2.0 - 1.0) * hx,
                    0.5f,
                    (float)(rng.NextDouble() * 2.0 - 1.0) * hz);
                float dDoor = float.MaxValue;
                for (int d = 0; d < room.DoorPointsXZ.Count; d++)
                {
                    float a = c.x - room.DoorPointsXZ[d].x;
                    float b = c.z - room.DoorPointsXZ[d].y;
                    dDoor = Mathf.Min(dDoor, Mathf.Sqrt(a * a + b * b));
                }
                float dOther = float.MaxValue;
                for (int i2 = 0; i2 < placed.Count; i2++)
                    dOther = Mathf.Min(dOther, Vector2.Distance(
                        new Vector2(c.x, c.z), new Vector2(placed[i2].x, placed[i2].z)));

                // Door distance counts up to 9 m and neighbour distance up to 8 m. A candidate
                // meeting both is taken at once; otherwise the best of 24 wins. With no doors or
                // no neighbours that distance is MaxValue and always met.
                float sc = Mathf.Min(dDoor, 9f) + Mathf.Min(dOther, 8f);
                if (dDoor >= 9f && dOther >= 8f) return c;
                if (sc > bestSc) { bestSc = sc; best = c; }
            }
            return best;
        }

        // ---------------------------------------------------------------- helpers

        private static void TryWall(GameObject wall, Vector3 pos, Quaternion rot,
            List<Vector2> doorsXZ, bool isUpperLintelTier, Transform parent, ScaryCaveDungeonInstance inst)
        {
            if (!isUpperLintelTier)
            {
                for (int i = 0; i < doorsXZ.Count; i++)
                {
                    float dx = pos.x - doorsXZ[i].x, dz = pos.z - doorsXZ[i].y;
                    // 4.84 is 2.2². Below the lintel, a slot within 2.2 m of a door point is
                    // skipped. With slots 1 m either side of a door, both are left out and the
                    // slots at ±3 m stay.
                    if (dx * dx + dz * dz < 4.84f) return;
                }
            }
            SpawnStructure(wall, pos, rot, parent, inst);
        }

        /// <summary>
        /// Builds a fixed shell piece. ZNetView initialisation is off while it is instantiated and
        /// restored afterwards, even on an exception.
        /// </summary>
        private static GameObject SpawnStructure(GameObject prefab, Vector3 pos, Quaternion rot,
            Transform parent, ScaryCaveDungeonInstance inst)
        {
            if (prefab == null || BrokenPrefab(prefab)) return null;

            GameObject go;
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, pos, rot, parent);
            }
            finally
            {
                ZNetView.m_forceDisableInit = prev;
            }

            // Instantiate() copies the prefab's dynamic state, so every body is
            // stopped and pinned in place.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.useGravity = false;
                rb.isKinematic = true;
                rb.constraints = RigidbodyConstraints.FreezeAll;
                // Left detectable so characters still collide with the piece.
                rb.detectCollisions = true;
            }
            // Nobody repairs these pieces, so their WearNTear components go.
            foreach (WearNTear wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (wnt != null) UnityEngine.Object.Destroy(wnt);
            }
            inst.Spawned.Add(go);
            return go;
        }

        // A cave is not a structure: nothing in it ever gets repaired, so the
        // WearNTear components of what it spawns are removed.
        private static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot,
            Transform parent, ScaryCaveDungeonInstance inst)
        {
            if (prefab == null || BrokenPrefab(prefab)) return null;
            // Unlike SpawnStructure, network views initialise here, so creatures, chests and props
            // are networked objects.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot, parent);
            foreach (WearNTear wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (wnt != null) UnityEngine.Object.Destroy(wnt);
            }
            // Cave creatures share one faction when that option is on.
            try
            {
                if (BrareViaPlugin.SameFaction != null &&
                    BrareViaPlugin.SameFaction.Value)
                {
                    foreach (Character _sf in go.GetComponentsInChildren<Character>(true))
                    {
                        DungeonFaction.ApplyTo(_sf);
                    }
                }
            }
            catch
            {
            }
            // Tag every cave creature.
            try
            {
                foreach (Character _ms in go.GetComponentsInChildren<Character>(true))
                {
                    var _mv = _ms != null ? _ms.GetComponent<ZNetView>() : null;
                    if (_mv != null && _mv.IsValid() && _mv.IsOwner())
                    {
                        // The tag is written only where this client owns the ZDO.
                        _mv.GetZDO().Set("ed_cave_mob", true);
                    }
                }
            }
            catch
            {
            }
            inst.Spawned.Add(go);
            return go;
        }

        // -------------------------------------------------- zone visibility helpers

        // True when the point lies inside one of the live threat caves.
        internal static bool IsInCave(Vector3 p)
        {
            ScaryCaveDungeonInstance _c;
            return TryCaveAt(p, out _c);
        }

        // Level of the timed challenge of the cave that the point lies in, or 0
        // anywhere else.
        internal static int TimedLevelAt(Vector3 p)
        {
            try
            {
                ScaryCaveDungeonInstance _c;
                if (!TryCaveAt(p, out _c) || _c == null) return 0;
                var _a = _c.GetComponent<ScaryCaveAtmosphere>();
                return _a != null ? _a.TimedLevel : 0;
            }
            catch
            {
                return 0;
            }
        }

        // Finds the live cave whose bounds (with a margin) hold the point.
        internal static bool TryCaveAt(Vector3 p, out ScaryCaveDungeonInstance cave)
        {
            cave = null;
            // Caves stand only at y of 1000 or more, so a lower point returns at once. Newer caves
            // are checked first.
            if (p.y < 1000f) return false;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                ScaryCaveDungeonInstance c = _live[i];
                if (c == null) { _live.RemoveAt(i); continue; }
                // Bounds.Expand grows the size, not each side, so the margin is 6 m on each side
                // horizontally and 8 m above and below.
                Bounds b = c.TotalBounds;
                b.Expand(new Vector3(12f, 16f, 12f));
                if (b.Contains(p))
                {
                    cave = c;
                    return true;
                }
            }
            return false;
        }

        // True if any cave footprint sits within `radius` of `candidate`.
        internal static bool HasNearbyDungeon(Vector3 candidate, float radius)
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var inst = _live[i];
                if (inst == null)
                {
                    _live.RemoveAt(i);
                    continue;
                }
                Bounds tb = inst.TotalBounds;
                // This is the distance from the candidate to the cave's footprint in XZ, zero
                // inside it, with height ignored. A candidate 130 m east of the centre of a
                // footprint 100 m in half-width is 30 m away.
                float dx = Mathf.Max(0f,
                    Mathf.Abs(candidate.x - tb.center.x) - tb.extents.x);
                float dz = Mathf.Max(0f,
                    Mathf.Abs(candidate.z - tb.center.z) - tb.extents.z);
                if (dx * dx + dz * dz <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Also clears the map cache for the site. Untamed creatures in the enlarged footprint are
        /// removed even if this cave did not spawn them.
        /// </summary>
        internal static void Destroy(ScaryCaveDungeonInstance inst)
        {
            if (inst == null) return;
            // Removed from the registry first, so the position queries stop seeing it.
            _live.Remove(inst);
            try { DungeonCache.ClearSite(inst.SiteOrigin); }
            catch { }
            for (int i = 0; i < inst.Spawned.Count; i++)
            {
                DestroyPiece(inst.Spawned[i]);
            }
            inst.Spawned.Clear();
            // A second pass removes untamed creatures still standing in the
            // footprint.
            try
            {
                // Size grows by 24, 32 and 24 m, so the margin is 12 m on each side and 16 m above
                // and below, twice the one TryCaveAt uses.
                Bounds tb = new Bounds(inst.TotalBounds.center, inst.TotalBounds.size + new Vector3(24f, 32f, 24f));
                List<Character> all = Character.GetAllCharacters();
                if (all != null)
                {
                    for (int i = all.Count - 1; i >= 0; i--)
                    {
                        Character c = all[i];
                        if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                        if (!tb.Contains(c.transform.position)) continue;
                        DestroyPiece(c.gameObject);
                    }
                }
            }
            catch { }
            UnityEngine.Object.Destroy(inst.gameObject);
        }

        internal static void DestroyAll()
        {
            // A copy, because Destroy removes entries from _live during the loop.
            foreach (ScaryCaveDungeonInstance inst in _live.ToArray())
            {
                Destroy(inst);
            }
            _live.Clear();
        }

        internal static void DestroyPiece(GameObject go)
        {
            if (go == null) return;
            try
            {
                ZNetView nz = go.GetComponent<ZNetView>();
                ZDO zdo = nz != null ? nz.GetZDO() : null;
                if (zdo != null && ZNetScene.instance != null)
                {
                    // This session takes ownership, then the networked object is destroyed. Any
                    // failure falls back to a local Destroy.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZNetScene.instance.Destroy(go);
                    return;
                }
            }
            catch
            {
            }
            UnityEngine.Object.Destroy(go);
        }

        // A prefab with a missing script is reported once and left out of
        // every room.
        private static bool BrokenPrefab(GameObject prefab)
        {
            int id = prefab.GetInstanceID();
            if (_broken.TryGetValue(id, out bool bad)) return bad;
            bad = false;
            try
            {
                // Missing scripts come back as null entries, so one null marks the prefab as
                // broken.
                foreach (var comps in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (comps != null) continue;
                    bad = true;
                    break;
                }
                if (bad)
                {
                    // Name the first object that owns a missing script.
                    string _owner = "";
                    foreach (Transform _t in prefab.GetComponentsInChildren<Transform>(true))
                    {
                        bool _gap = false;
                        foreach (MonoBehaviour _c in _t.GetComponents<MonoBehaviour>())
                        {
                            if (_c != null) continue;
                            _gap = true;
                            break;
                        }
                        if (!_gap) continue;
                        _owner = _t.name;
                        if (_t != prefab.transform) _owner = prefab.name + "/" + _owner;
                        break;
                    }
                    BrareViaPlugin.Log.LogWarning("ScaryCaveSkyDungeon: prefab '" +
                        prefab.name + "' has a missing script on '" + _owner +
                        "'; the cave leaves it out.");
                }
            }
            catch
            {
            }
            // The result is cached even if the scan threw. In that case it stays false unless a
            // null was already found.
            _broken[id] = bad;
            return bad;
        }

        // -------------------------------------------------- rest stops

        // Some halls get a small fire and a sign: halls that are not the exit
        // hall and not among the first few, spread out evenly through the cave.
        private static void MarkRestStops(List<CaveRoomNode> rooms)
        {
            if (CaveSettings.RestStops != null && !CaveSettings.RestStops.Value) return;
            var _cands = new List<CaveRoomNode>();
            foreach (CaveRoomNode _r in rooms)
            {
                if (_r.Type != CaveRoomType.Tunnel) continue;
                if (_r.BranchLeft >= 0) continue; // trunk only, not detached corridors
                if (_r.IsExitHall || _r.Index < 3) continue;
                _cands.Add(_r);
            }
            if (_cands.Count == 0)
            {
                // Without a trunk any mid hall counts.
                foreach (CaveRoomNode _r in rooms)
                {
                    if (_r.Type == CaveRoomType.Tunnel && !_r.IsExitHall && _r.Index >= 3)
                        _cands.Add(_r);
                }
            }
            if (_cands.Count == 0) return;
            int _every = CaveSettings.RestEvery != null ? CaveSettings.RestEvery.Value : 12;
            // Rest stops number count over RestEvery, rounded, at least one. 40 candidates with
            // RestEvery 12 give 3.
            int _want = Mathf.Max(1, Mathf.RoundToInt(_cands.Count / (float)_every));
            for (int i = 1; i <= _want; i++)
            {
                // They are evenly spaced. For 40 candidates and 3 stops the picks are 10, 20 and
                // 30.
                int _idx = Mathf.Clamp(Mathf.RoundToInt(_cands.Count * i / (float)(_want + 1)),
                    0, _cands.Count - 1);
                _cands[_idx].IsRest = true;
            }
            BrareViaPlugin.Log.LogInfo(
                "ScaryCaveSkyDungeon: " + _want + " rest stop(s) among " + _cands.Count + " halls.");
        }

        // A small fire plus a sign beside it.
        private static void BuildRestStop(CaveRoomNode room, GameObject light,
            Transform parent, ScaryCaveDungeonInstance inst)
        {
            // Centred in the hall so the flames do not lick the outer wall.
            if (light != null)
            {
                Spawn(light, room.Center + Vector3.up * 0.1f, Quaternion.identity, parent, inst);
            }

            GameObject signPrefab = Resolve("sign", "sign_notext");
            if (signPrefab == null)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: no sign prefab found for the rest stop.");
                return;
            }
            // Off to one side of the fire, facing back down the hall so the words
            // read as you walk in.
            Vector3 side = Quaternion.Euler(0f, room.InYaw + 90f, 0f) * Vector3.forward;
            // 1.4 m to the side of the fire, across the hall.
            Vector3 _spot = room.Center + side * 1.4f + Vector3.up * 0.1f;
            // Sit the sign on the highest static floor beside the spot, never
            // more than 2.5 m above it.
            try
            {
                int _ms = LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small");
                var floorHits = Physics.RaycastAll(_spot + Vector3.up * 3f, Vector3.down, 8f, _ms,
                    QueryTriggerInteraction.Ignore);
                float floorY = float.NegativeInfinity;
                foreach (var _sh in floorHits)
                {
                    if (_sh.collider == null) continue;
                    if (_sh.collider.GetComponentInParent<Character>() != null) continue;
                    // Rays start 3 m above the spot and reach 5 m below it. The highest hit at
                    // most 2.5 m above the spot wins.
                    if (_sh.point.y > floorY && _sh.point.y <= _spot.y + 2.5f) floorY = _sh.point.y;
                }
                if (!float.IsNegativeInfinity(floorY)) _spot.y = floorY + 0.05f;
            }
            catch
            {
            }
            GameObject go = Spawn(signPrefab, _spot,
                Quaternion.Euler(0f, room.InYaw + 180f, 0f), parent, inst);
            if (go == null) return;
            // Settle the sign onto the floor again once the colliders have
            // streamed in.
            try
            {
                BrareViaPlugin.Instance.StartCoroutine(ReseatOnFloor(go, _spot));
            }
            catch
            {
            }
            try
            {
                Sign sign = go.GetComponentInChildren<Sign>(true);
                if (sign != null)
                {
                    sign.SetText(EternalLocalization.T("cave.rest_sign", "Rest, take a break"));
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ScaryCaveSkyDungeon: rest stop sign text: " + e.Message);
            }
        }

        // A few passes over the first seconds after the post spawns, so the
        // physics colliders have streamed in by the time the floor is probed.
        private static IEnumerator ReseatOnFloor(GameObject go, Vector3 at)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small");
            for (int pass = 0; pass < 3; pass++)
            {
                yield return new WaitForSeconds(pass == 0 ? 2.5f : (pass == 1 ? 6f : 15f));
                if (go == null) yield break;
                float _best = float.NegativeInfinity;
                foreach (var _sh in Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down,
                    8f, mask, QueryTriggerInteraction.Ignore))
                {
                    if (_sh.collider == null) continue;
                    // The sign's own colliders are skipped.
                    if (_sh.collider.transform.IsChildOf(go.transform)) continue; // never our own post
                    if (_sh.collider.GetComponentInParent<Character>() != null) continue;
                    if (_sh.point.y > _best && _sh.point.y <= at.y + 2.5f) _best = _sh.point.y;
                }
                if (float.IsNegativeInfinity(_best)) continue;
                Vector3 _cur = go.transform.position;
                float _target = _best + 0.05f;
                // A sign already within 5 cm of the floor is left alone.
                if (Mathf.Abs(_cur.y - _target) < 0.05f) continue;
                _cur.y = _target;
                go.transform.position = _cur;
                try
                {
                    var _z = go.GetComponent<ZNetView>();
                    if (_z != null && _z.IsValid() && _z.IsOwner())
                    {
                        // Only the owner writes the new position to the ZDO.
                        _z.GetZDO().SetPosition(_cur);
                    }
                }
                catch
                {
                }
            }
        }

        private static GameObject Resolve(params string[] names)
        {
            // The first name that resolves wins. Blank names are skipped and names are trimmed.
            if (ZNetScene.instance == null || names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(names[i])) continue;
                GameObject p = ZNetScene.instance.GetPrefab(names[i].Trim());
                if (p != null) return p;
            }
            return null;
        }

        private static CaveRoomNode MakeRoom(
            int index,
            CaveRoomType type,
            int depth,
            int chainRemaining,
            Vector3 center,
            Vector3 size)
        {
            Vector3 bottom = center;
            Bounds wb = new Bounds(center + Vector3.up * (size.y * 0.5f), size);
            // Center is the floor centre. WorldBounds is lifted by half the height, so the box
            // spans from floor to ceiling. Collides, Inside and the map all use that box.
            return new CaveRoomNode
            {
                Index = index,
                Id = Mathf.RoundToInt(bottom.x) * 73856093
                   ^ Mathf.RoundToInt(bottom.y) * 19349663
                   ^ Mathf.RoundToInt(bottom.z) * 83492791
                   ^ (index * 53),
                Type = type,
                Depth = depth,
                TunnelChainRemaining = chainRemaining,
                Center = bottom,
                Size = size,
                WorldBounds = wb,
            };
        }

        // ---------------------------------------------------------- linear caves

        // One side passage: what it holds, and a rough size until it is
        // actually laid out.
        private static SidePlan RollSide(System.Random rng, int largeLeft)
        {
            var s = new SidePlan();
            double r = rng.NextDouble();
            if (r < 0.15)
            {
                // Dead-end hallway holding a chest.
                s.DeadEnd = true;
                s.Type = CaveRoomType.Tunnel;
                s.Size = new Vector3(8f, 10f, 8f);
            }
            else
            {
                // 15% of sides are dead ends. Of the rest, r below 0.65 gives a large room while
                // the quota allows (50%), below 0.88 a medium room, and the remainder a small one.
                // With no large rooms left, medium covers everything from 0.15 to 0.88.
                s.Type = r < 0.65 && largeLeft > 0 ? CaveRoomType.LargeRoom
                       : r < 0.88 ? CaveRoomType.MediumRoom
                       : CaveRoomType.SmallRoom;
                s.Size = SizeForType(s.Type, rng, true);
            }
            return s;
        }

        /// <summary>
        /// Metres from p to the box wall the heading points at.
        /// </summary>
        private static float Remaining(Bounds box, Vector3 p, float yaw)
        {
            Vector3 dir = YawForward(yaw);
            if (Mathf.Abs(dir.x) > 0.5f)
            {
                return dir.x > 0f ? box.max.x - p.x : p.x - box.min.x;
            }
            return dir.z > 0f ? box.max.z - p.z : p.z - box.min.z;
        }

        // Makes one link between already-placed rooms: a child touching its
        // parent's outer wall through a real doorway.
        private static CaveRoomNode LinkNode(CaveRoomNode parent, Vector3 doorPos,
            float outYaw, CaveRoomType type, Vector3 size, List<CaveRoomNode> rooms,
            List<CaveLink> links, Bounds box)
        {
            Vector3 dir = YawForward(outYaw);
            // As in open growth, but with no vertical step and only a 0.2 m margin.
            Vector3 c = doorPos + dir * ExtentAlong(size, outYaw);
            var child = MakeRoom(rooms.Count, type, parent.Depth + 1, 0, c, size);
            if (!Inside(box, child.WorldBounds) || Collides(rooms, child.WorldBounds, 0.2f, parent))
            {
                return null;
            }
            child.InYaw = outYaw;
            child.TunnelRun = type == CaveRoomType.Tunnel
                ? (parent.Type == CaveRoomType.Tunnel ? parent.TunnelRun + 1 : 1) : 0;
            parent.HasChild = true;
            Vector2 dp = new Vector2(doorPos.x, doorPos.z);
            links.Add(new CaveLink { A = parent, B = child, Point = dp, Yaw = outYaw });
            parent.DoorPointsXZ.Add(dp);
            child.DoorPointsXZ.Add(dp);
            rooms.Add(child);
            return child;
        }

        // Adds one hall in the given direction.
        private static CaveRoomNode NewHall(CaveRoomNode parent, Vector3 doorPos, float yaw,
            List<CaveRoomNode> rooms, List<CaveLink> links, Bounds box, System.Random rng)
        {
            return LinkNode(parent, doorPos, yaw, CaveRoomType.Tunnel,
                SizeForType(CaveRoomType.Tunnel, rng, Mathf.Abs(YawForward(yaw).x) > 0.5f),
                rooms, links, box);
        }

        // Builds one side passage off a hub: a short hall out to the side and the
        // room (or a longer dead-end hall) at the end. A room that does not
        // fit is retried one room type smaller; returning false means nothing
        // at all changed.
        private static bool BuildSide(CaveRoomNode hub, float sideYaw, SidePlan plan,
            List<CaveRoomNode> rooms, List<CaveLink> links, Bounds box, System.Random rng,
            ref int large)
        {
            // These counts let UndoSide roll everything back. Only the hub's door points need
            // trimming, because every room and link this side adds is discarded whole.
            int r0 = rooms.Count, l0 = links.Count, d0 = hub.DoorPointsXZ.Count;
            CaveRoomNode prev = hub;
            Vector3 doorPos = hub.Center + YawForward(sideYaw) * ExtentAlong(hub.Size, sideYaw);
            // A dead end gets 3 to 5 halls, and a room gets 1 or 2 approach halls before it.
            int starts = plan.DeadEnd ? rng.Next(3, 6) : rng.Next(1, 3);
            for (int s = 0; s < starts; s++)
            {
                CaveRoomNode hall = NewHall(prev, doorPos, sideYaw, rooms, links, box, rng);
                if (hall == null)
                {
                    // A dead end that already has two halls is kept when the next one is blocked.
                    // Anything shorter, or any room approach, is rolled back.
                    if (!plan.DeadEnd || s < 2) return UndoSide(hub, rooms, links, r0, l0, d0);
                    return true; // A long enough approach is all it needed.
                }
                prev = hall;
                doorPos = hall.Center + YawForward(sideYaw) * ExtentAlong(hall.Size, sideYaw);
            }
            if (plan.DeadEnd)
            {
                // A dead end is only its halls.
                return true;
            }
            var type = plan.Type;
            Vector3 size = plan.Size;
            for (int k = 0; k < 3; k++)
            {
                if (LinkNode(prev, doorPos, sideYaw, type, size, rooms, links, box) != null)
                {
                    if (type == CaveRoomType.LargeRoom) large++;
                    return true;
                }
                // Large steps down to medium, and medium or small tries small, for three attempts
                // in all.
                type = type == CaveRoomType.LargeRoom ? CaveRoomType.MediumRoom : CaveRoomType.SmallRoom;
                size = SizeForType(type, rng, true);
            }
            return UndoSide(hub, rooms, links, r0, l0, d0);
        }

        // Takes back everything a failed side passage added.
        private static bool UndoSide(CaveRoomNode hub, List<CaveRoomNode> rooms, List<CaveLink> links,
            int r0, int l0, int d0)
        {
            // Everything this side added sits at the ends of the lists, so cutting back to the
            // saved counts removes exactly that.
            rooms.RemoveRange(r0, rooms.Count - r0);
            links.RemoveRange(l0, links.Count - l0);
            if (hub.DoorPointsXZ.Count > d0)
            {
                hub.DoorPointsXZ.RemoveRange(d0, hub.DoorPointsXZ.Count - d0);
            }
            return false;
        }

        // Grows the trunk forward: hall after hall, and after enough length plus
        // the desired gap a side passage either side, until the cave stops and
        // its way out hangs off the last hall.
        private static void GrowSpine(CaveRoomNode start, float yaw, List<CaveRoomNode> rooms,
            List<CaveLink> links, Bounds box, System.Random rng, int maxRooms)
        {
            int maxLarge = CaveSettings.MaxLargeRooms != null ? CaveSettings.MaxLargeRooms.Value : 20;
            float _gap = CaveSettings.SideBranchGap != null ? CaveSettings.SideBranchGap.Value : 6f;
            int large = 0;
            int spins = 0;
            var cur = start;
            float sciBank = 0f, sciNext = 0f;
            // Side passages come in left/right pairs. A side that fails is undone
            // on its own, so nothing is ever left standing with no way in.
            var planL = RollSide(rng, maxLarge - large);
            var planR = RollSide(rng, maxLarge - large);
            // The loop stops 14 rooms short of maxRooms, when the large-room quota is used up,
            // after 100 trunk halls, or when no hall fits.
            while (rooms.Count < maxRooms - 14 && large < maxLarge && spins < 100)
            {
                CaveRoomNode farthest = null;
                bool turned = false;
                // The trunk goes straight on only with at least 45 m left to the wall. Otherwise
                // it tries both turns, more open side first, and then straight on again if 12 m
                // remain.
                if (Remaining(box, cur.Center, yaw) >= 45f)
                {
                    farthest = NewHall(cur, cur.Center + YawForward(yaw) * ExtentAlong(cur.Size, yaw),
                        yaw, rooms, links, box, rng);
                }
                if (farthest == null)
                {
                    // Nothing ahead: try to turn, towards whichever way it is
                    // wide open, and go on from there.
                    float yl = NormYaw(yaw + 90f), yr = NormYaw(yaw - 90f);
                    Vector3 d2 = box.center - cur.Center;
                    d2.y = 0f;
                    float[] turns = Vector3.Dot(YawForward(yl), d2) >= Vector3.Dot(YawForward(yr), d2)
                        ? new[] { yl, yr } : new[] { yr, yl };
                    foreach (float ty in turns)
                    {
                        farthest = NewHall(cur, cur.Center + YawForward(ty) * ExtentAlong(cur.Size, ty),
                            ty, rooms, links, box, rng);
                        if (farthest != null) { yaw = ty; turned = true; break; }
                    }
                    if (farthest == null && Remaining(box, cur.Center, yaw) >= 12f)
                    {
                        farthest = NewHall(cur, cur.Center + YawForward(yaw) * ExtentAlong(cur.Size, yaw),
                            yaw, rooms, links, box, rng);
                    }
                }
                if (farthest == null) break;
                cur = farthest;
                spins++;
                // sciBank sums the length of the trunk since the last pair of side passages, and a
                // 10 m hall adds 10. At scale 1 with a gap of 6, a previous need of 12 (a medium
                // room) and a current need of 18 (a large room), the next pair waits for 36 m,
                // which is four halls.
                sciBank += ExtentAlong(cur.Size, yaw) * 2f;
                float _need = Mathf.Max(planL.DeadEnd ? 5f : ExtentAlong(planL.Size, yaw),
                    planR.DeadEnd ? 5f : ExtentAlong(planR.Size, yaw));
                // No sides are built on a hall the trunk has just turned into. If both sides fail,
                // the bank keeps growing and the same plans are tried at the next hall.
                if (!turned && sciBank >= sciNext + _need + _gap)
                {
                    float yL = NormYaw(yaw - 90f), yR = NormYaw(yaw + 90f);
                    bool _l = BuildSide(cur, yL, planL, rooms, links, box, rng, ref large);
                    bool _r = BuildSide(cur, yR, planR, rooms, links, box, rng, ref large);
                    if (_l || _r)
                    {
                        sciBank = 0f;
                        sciNext = _need;
                        planL = RollSide(rng, maxLarge - large);
                        planR = RollSide(rng, maxLarge - large);
                    }
                }
            }
            // The last hall reached becomes the only exit hall. If not a single hall fit, cur is
            // still the entrance.
            cur.IsExitHall = true;
            BrareViaPlugin.Log.LogInfo(
                $"ScaryCaveSkyDungeon: linear layout: {rooms.Count} rooms and halls, " +
                $"{spins} halls on the main path, {large} large rooms.");
        }

        // One exit on each of the four sides.
        private static void AddCardinalExits(CaveRoomNode r)
        {
            float x = r.Size.x * 0.5f, z = r.Size.z * 0.5f;
            AddExitRaw(r, r.Center + new Vector3(0f, 0f, z), 0f);
            AddExitRaw(r, r.Center + new Vector3(x, 0f, 0f), 90f);
            AddExitRaw(r, r.Center + new Vector3(0f, 0f, -z), 180f);
            AddExitRaw(r, r.Center + new Vector3(-x, 0f, 0f), 270f);
        }

        private static void AddExit(CaveRoomNode r, float yaw, float halfExtent)
        {
            AddExitRaw(r, r.Center + YawForward(yaw) * halfExtent, yaw);
        }

        /// <summary>
        /// Yaws are stored normalised, which RemoveExitNearYaw relies on.
        /// </summary>
        private static void AddExitRaw(CaveRoomNode r, Vector3 pos, float yaw)
        {
            r.OpenDoors.Add(pos);
            r.OpenYaws.Add(NormYaw(yaw));
        }

        private static void RemoveExitNearYaw(CaveRoomNode r, float yaw)
        {
            for (int i = r.OpenYaws.Count - 1; i >= 0; i--)
            {
                // DeltaAngle wraps, so 355° and 5° are 10° apart.
                if (Mathf.Abs(Mathf.DeltaAngle(r.OpenYaws[i], yaw)) < 15f)
                {
                    r.OpenDoors.RemoveAt(i);
                    r.OpenYaws.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns null only when no room has an open door.
        /// </summary>
        private static CaveRoomNode PickParent(List<CaveRoomNode> rooms, System.Random rng)
        {
            // Most growth happens at the newest room with an open door, but now
            // and then an older hub is retried so the cave does not grow into
            // one straight tube.
            if (rng.NextDouble() < 0.9)
            {
                for (int i = rooms.Count - 1; i >= 0; i--)
                {
                    if (rooms[i].OpenDoors.Count > 0) return rooms[i];
                }
            }
            // Twelve random samples, then the newest room with a door.
            for (int t = 0; t < 12; t++)
            {
                CaveRoomNode r = rooms[rng.Next(0, rooms.Count)];
                if (r.OpenDoors.Count > 0) return r;
            }
            for (int i = rooms.Count - 1; i >= 0; i--)
            {
                if (rooms[i].OpenDoors.Count > 0) return rooms[i];
            }
            return null;
        }

        // Places the ways out: past the last hall in a linear cave, otherwise in
        // every boss room, every branch end and the deepest room.
        private static void PlaceExit(List<CaveRoomNode> rooms, List<CaveLink> links,
            Transform parent, ScaryCaveDungeonInstance inst)
        {
            CaveRoomNode fallback = null;
            foreach (CaveRoomNode r in rooms)
            {
                if (r.Type == CaveRoomType.Entrance) continue;
                // Ties on depth go to the later room.
                if (fallback == null || r.Depth >= fallback.Depth) fallback = r;
            }
            if (fallback == null) return;

            var hasChild = new HashSet<CaveRoomNode>();
            // Any room that appears as A in a link has a child.
            foreach (CaveLink lk in links) hasChild.Add(lk.A);

            int placed = 0;
            foreach (CaveRoomNode r in rooms)
            {
                if (r.Type == CaveRoomType.Entrance) continue;
                bool boss = r.Type == CaveRoomType.AbyssBoss;
                bool branchEnd = r.Type != CaveRoomType.Tunnel && !hasChild.Contains(r);
                // Linear caves have exactly one way out, past the last hall.
                if (CaveSettings.LinearPath == null || CaveSettings.LinearPath.Value)
                {
                    if (!r.IsExitHall) continue;
                }
                else if (!boss && !branchEnd && r != fallback) continue;
                // The exit sits at the far end of the way the room was entered.
                float exitYaw = 0f;
                // This is the heading of the link into the room. A room with no incoming link uses
                // 0°.
                foreach (CaveLink _l in links)
                {
                    if (_l.B == r) { exitYaw = _l.Yaw; break; }
                }
                {
                    // The exit sits 1.8 m in from the far wall, at least 2 m from the centre,
                    // facing back the way in. A 10 m hall puts it 3.2 m out.
                    float exitHalf = ExtentAlong(r.Size, exitYaw);
                    CaveDoor.BuildExit(r.Center + YawForward(exitYaw) * Mathf.Max(2f, exitHalf - 1.8f),
                        NormYaw(exitYaw + 180f), parent, inst);
                    placed++;
                }
            }
            BrareViaPlugin.Log.LogInfo(
                $"ScaryCaveSkyDungeon: {placed} way(s) out placed (boss rooms, branch ends, the deepest room).");
        }

        /// <summary>
        /// With linear on there is one exit on a random side. Otherwise there are two on opposite
        /// sides.
        /// </summary>
        private static void AddEntranceExits(CaveRoomNode r, System.Random rng, bool linear)
        {
            float x = r.Size.x * 0.5f, z = r.Size.z * 0.5f;
            bool alongX = rng.NextDouble() < 0.5;
            if (linear)
            {
                // Linear caves: a single exit, on one of the four sides.
                if (alongX)
                {
                    if (rng.NextDouble() < 0.5) AddExitRaw(r, r.Center + new Vector3(0f, 0f, z), 0f);
                    else AddExitRaw(r, r.Center + new Vector3(0f, 0f, -z), 180f);
                }
                else
                {
                    if (rng.NextDouble() < 0.5) AddExitRaw(r, r.Center + new Vector3(x, 0f, 0f), 90f);
                    else AddExitRaw(r, r.Center + new Vector3(-x, 0f, 0f), 270f);
                }
                return;
            }
            // Cross exits: one heading, both ends.
            if (alongX)
            {
                AddExitRaw(r, r.Center + new Vector3(0f, 0f, z), 0f);
                AddExitRaw(r, r.Center + new Vector3(0f, 0f, -z), 180f);
            }
            else
            {
                AddExitRaw(r, r.Center + new Vector3(x, 0f, 0f), 90f);
                AddExitRaw(r, r.Center + new Vector3(-x, 0f, 0f), 270f);
            }
        }

        // Picks the deepest large rooms and upgrades them into boss rooms; if there
        // are not enough large rooms, it also promotes some medium ones.
        private static void MarkDeepBosses(List<CaveRoomNode> rooms, int bossCount)
        {
            // There must be at least one room besides the entrance.
            if (bossCount <= 0 || rooms.Count <= 1) return;

            var largeRooms = new List<CaveRoomNode>();
            for (int i = 1; i < rooms.Count; i++) // skip entrance
            {
                if (rooms[i].Type == CaveRoomType.LargeRoom) largeRooms.Add(rooms[i]);
            }
            // Deepest rooms first.
            largeRooms.Sort((a, b) => b.Depth.CompareTo(a.Depth));

            if (largeRooms.Count < bossCount)
            {
                var mediumRooms = new List<CaveRoomNode>();
                for (int i = 1; i < rooms.Count; i++)
                {
                    if (rooms[i].Type == CaveRoomType.MediumRoom) mediumRooms.Add(rooms[i]);
                }
                mediumRooms.Sort((a, b) => b.Depth.CompareTo(a.Depth));
                largeRooms.AddRange(mediumRooms);
            }

            // Medium rooms follow all the large ones, so they only fill the slots the large rooms
            // leave. Only the type changes: a promoted room keeps its width.
            for (int i = 0; i < largeRooms.Count && i < bossCount; i++)
            {
                largeRooms[i].Type = CaveRoomType.AbyssBoss;
            }
        }

        // Boss rooms rise to the configured height, but stop 3 m below any room
        // right above them and inside the zone. A boss room is never lowered.
        private static void RaiseBossCeilings(List<CaveRoomNode> rooms, Bounds box)
        {
            float need = CaveSettings.BossRoomHeight != null
                ? CaveSettings.BossRoomHeight.Value : 20f;
            // The boss height scales like other room heights, by half the scale: 20 m at scale 1
            // and 25 m at 1.5, never below 5 m.
            need = Mathf.Max(5f, need * Mathf.Lerp(1f, CaveSettings.Scale, 0.5f));
            foreach (CaveRoomNode b in rooms)
            {
                if (b.Type != CaveRoomType.AbyssBoss) continue;
                if (b.Size.y >= need) continue;
                // The ceiling is capped 1 m below the zone top, and 3 m under any room that
                // overlaps the footprint (0.2 m inset) and sits at or above the current ceiling.
                // With a floor at 0, height 12, need 20 and a room above at 18, the height becomes
                // 15.
                float ceiling = Mathf.Min(b.Center.y + need, box.max.y - 1f);
                float ex = b.Size.x * 0.5f, ez = b.Size.z * 0.5f;
                foreach (CaveRoomNode o in rooms)
                {
                    if (o == b) continue;
                    Bounds ob = o.WorldBounds;
                    bool overlapsRoom =
                        (ob.max.x > b.Center.x - ex + 0.2f && ob.min.x < b.Center.x + ex - 0.2f &&
                         ob.max.z > b.Center.z - ez + 0.2f && ob.min.z < b.Center.z + ez - 0.2f &&
                         ob.min.y >= b.Center.y + b.Size.y - 0.01f);
                    if (overlapsRoom) ceiling = Mathf.Min(ceiling, ob.min.y - 3f);
                }
                float newSy = ceiling - b.Center.y;
                if (newSy <= b.Size.y) continue;
                float old = b.Size.y;
                b.Size = new Vector3(b.Size.x, newSy, b.Size.z);
                // WorldBounds is rebuilt so later overlap checks and the cave's TotalBounds
                // include the taller room.
                b.WorldBounds = new Bounds(b.Center + Vector3.up * (newSy * 0.5f), b.Size);
                BrareViaPlugin.Log.LogInfo(
                    $"ScaryCaveSkyDungeon: boss room {b.Id} ceiling raised {old:0} -> {newSy:0} m.");
            }
        }

        /// <summary>
        /// The margin applies on each side of the candidate.
        /// </summary>
        private static bool Collides(List<CaveRoomNode> rooms, Bounds candidate, float margin,
            CaveRoomNode skip = null)
        {
            var tight = new Bounds(candidate.center,
                candidate.size + Vector3.one * (margin * 2f));
            for (int i = 0; i < rooms.Count; i++)
            {
                if (ReferenceEquals(rooms[i], skip)) continue;
                if (rooms[i].WorldBounds.Intersects(tight)) return true;
            }
            return false;
        }

        private static bool Inside(Bounds outer, Bounds inner)
        {
            // Inclusive: a room that only touches the box still counts as inside.
            return outer.min.x <= inner.min.x && outer.max.x >= inner.max.x &&
                   outer.min.y <= inner.min.y && outer.max.y >= inner.max.y &&
                   outer.min.z <= inner.min.z && outer.max.z >= inner.max.z;
        }

        // Game yaw convention: forward = (sin(yaw), 0, cos(yaw)).
        private static Vector3 YawForward(float yaw)
        {
            float r = yaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        private static float NormYaw(float yaw)
        {
            // C# % keeps the sign, so -90 becomes 270 only after the add. 450 becomes 90.
            yaw %= 360f;
            if (yaw < 0f) yaw += 360f;
            return yaw;
        }

        // Precompute the painter's grid for this cave site so the map opens
        // instantly (the painter prefers the cached pixels).
        private static void CacheForMap(Vector3 site, List<CaveRoomNode> rooms)
        {
            if (rooms.Count == 0) return;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            var cached = new List<DungeonMapUI.CachedRoom>(rooms.Count);
            foreach (CaveRoomNode n in rooms)
            {
                if (n.WorldBounds.min.x < minX) minX = n.WorldBounds.min.x;
                if (n.WorldBounds.max.x > maxX) maxX = n.WorldBounds.max.x;
                if (n.WorldBounds.min.z < minZ) minZ = n.WorldBounds.min.z;
                if (n.WorldBounds.max.z > maxZ) maxZ = n.WorldBounds.max.z;
                cached.Add(new DungeonMapUI.CachedRoom
                {
                    Id = n.Id,
                    Center = n.WorldBounds.center,
                    Extents = n.WorldBounds.extents,
                    Entrance = n.Type == CaveRoomType.Entrance,
                    Boss = n.Type == CaveRoomType.AbyssBoss,
                    Corridor = n.Type == CaveRoomType.Tunnel,
                    Doors = n.DoorPointsXZ.ToArray(),
                });
            }
            // A square span of the larger side plus 20 m, centred on the footprint. A 180×120 m
            // footprint gives a 200 m square starting 100 m before its centre.
            float span = Mathf.Max(maxX - minX, maxZ - minZ) + 20f;
            float tlx = (minX + maxX) * 0.5f - span * 0.5f;
            float tlz = (minZ + maxZ) * 0.5f - span * 0.5f;
            var val = DungeonCache.Store(site, tlx, tlz, span, cached);
            // rooms[0] is always the entrance.
            val.Explored.Add(rooms[0].Id); // the entrance hall is always known
        }

        /// <summary>
        /// One doorway between parent A and child B.
        /// </summary>
        private sealed class CaveLink
        {
            public CaveRoomNode A;
            public CaveRoomNode B;
            /// <summary>
            /// Door point in XZ: y holds world z.
            /// </summary>
            public Vector2 Point;
            public float Yaw; // horizontal direction, degrees, pointing A -> B
        }
    }
}
