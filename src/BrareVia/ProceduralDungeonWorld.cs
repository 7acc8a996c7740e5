using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Static utilities for the procedural dungeon system. Builds a ready-to-spawn
    /// <see cref="ProceduralDungeonSettings"/> from a site origin and seed,
    /// supplies a small demonstration template library, and caches the resulting
    /// blueprint for the minimap.
    /// </summary>
    internal static class ProceduralDungeonWorld
    {
        /// <summary>
        /// Demonstration templates built on the vanilla sunken crypt room prefabs.
        ///
        /// Every room has at least one socket. Doorway bearings are declared explicitly
        /// where the exit isn't the room &ldquo;facing&rdquo; side.
        /// </summary>
        public static System.Collections.Generic.List<RoomTemplate> DefaultTemplates()
        {
            var list = new System.Collections.Generic.List<RoomTemplate>();

            // Entrance &mdash; wide hall with three doorways.
            var entrance = new RoomTemplate
            {
                Id = "proc_entrance",
                PrefabName = "sunken_crypt_room_spawn",
                Archetype = RoomArchetype.Entrance,
                Size = new Vector3(16f, 8f, 16f),
                BoundsCenterOffset = new Vector3(0f, 4f, 0f),
                AllowRotation = false,
            };
            // LocalYaw gives the doorway bearing: 0 faces +Z, 90 faces +X, 180 faces -Z and 270
            // faces -X. The entrance is centred on its origin, so each socket sits at half the 16m
            // size.
            entrance.Sockets.Add(new SocketDefinition
            {
                Name = "north", LocalOffset = new Vector3(0f, 0f, 8f), LocalYaw = 0f
            });
            entrance.Sockets.Add(new SocketDefinition
            {
                Name = "east", LocalOffset = new Vector3(8f, 0f, 0f), LocalYaw = 90f
            });
            entrance.Sockets.Add(new SocketDefinition
            {
                Name = "west", LocalOffset = new Vector3(-8f, 0f, 0f), LocalYaw = 270f
            });
            list.Add(entrance);

            // Corridor &mdash; 6 x 8 with exits at both ends.
            var corridor = new RoomTemplate
            {
                Id = "proc_corridor_8",
                PrefabName = "sunken_crypt_corridor_4way",
                Archetype = RoomArchetype.Corridor,
                Size = new Vector3(6f, 6f, 8f),
                BoundsCenterOffset = new Vector3(0f, 3f, 4f),
                Weight = 1.4f,
            };
            // The corridor origin is the "in" doorway, and the bounds centre sits at z=4, half the
            // 8m length.
            corridor.Sockets.Add(new SocketDefinition
            {
                Name = "in", LocalOffset = Vector3.zero, LocalYaw = 180f
            });
            corridor.Sockets.Add(new SocketDefinition
            {
                Name = "out", LocalOffset = new Vector3(0f, 0f, 8f), LocalYaw = 0f
            });
            list.Add(corridor);

            // Combat &mdash; 14 x 14 with one entry and three optional exits.
            var combat = new RoomTemplate
            {
                Id = "proc_combat_14",
                PrefabName = "sunken_crypt_room_lob",
                Archetype = RoomArchetype.Combat,
                Size = new Vector3(14f, 8f, 14f),
                BoundsCenterOffset = new Vector3(0f, 4f, 7f),
                Weight = 1.2f,
            };
            combat.Sockets.Add(new SocketDefinition
            {
                Name = "south", LocalOffset = Vector3.zero, LocalYaw = 180f
            });
            // The combat room origin is its south doorway. The north doorway is at the full 14m
            // depth, and the east and west doorways sit mid-wall at z=7.
            combat.Sockets.Add(new SocketDefinition
            {
                Name = "north", LocalOffset = new Vector3(0f, 0f, 14f), LocalYaw = 0f
            });
            combat.Sockets.Add(new SocketDefinition
            {
                Name = "east", LocalOffset = new Vector3(7f, 0f, 7f), LocalYaw = 90f
            });
            combat.Sockets.Add(new SocketDefinition
            {
                Name = "west", LocalOffset = new Vector3(-7f, 0f, 7f), LocalYaw = 270f
            });
            list.Add(combat);

            // Treasure &mdash; 10 x 10; always a leaf.
            var treasure = new RoomTemplate
            {
                Id = "proc_treasure_10",
                PrefabName = "sunken_crypt_room_end",
                Archetype = RoomArchetype.Treasure,
                Size = new Vector3(10f, 7f, 10f),
                BoundsCenterOffset = new Vector3(0f, 3.5f, 5f),
                MinDepth = 2,
                Weight = 0.8f,
            };
            // A single socket leaves no exit, which is what makes this room a leaf. The boss room
            // below works the same way.
            treasure.Sockets.Add(new SocketDefinition
            {
                Name = "south", LocalOffset = Vector3.zero, LocalYaw = 180f
            });
            list.Add(treasure);

            // Boss &mdash; 22 x 22 with one entry.
            var boss = new RoomTemplate
            {
                Id = "proc_boss_22",
                PrefabName = "sunken_crypt_room_treasure",
                Archetype = RoomArchetype.Boss,
                Size = new Vector3(22f, 10f, 22f),
                BoundsCenterOffset = new Vector3(0f, 5f, 11f),
                MinDepth = 4,
                Weight = 0.7f,
            };
            boss.Sockets.Add(new SocketDefinition
            {
                Name = "south", LocalOffset = Vector3.zero, LocalYaw = 180f
            });
            list.Add(boss);

            return list;
        }

        /// <summary>Build settings from plugin config for a spawn site.</summary>
        public static ProceduralDungeonSettings BuildSettingsFromPlugin(
            Vector3 siteOrigin,
            int seed,
            string themeKey = "Crypt4")
        {
            var s = ProceduralDungeonSettings.FromPlugin(seed, siteOrigin, themeKey);

            // Boss count comes from its own config entry, clamped to 0..6.
            int bossConfig = BrareViaPlugin.BossCount?.Value ?? 1;
            s.BossCount = Mathf.Clamp(bossConfig, 0, 6);

            // This fixed value replaces whatever FromPlugin set.
            s.TreasureCount = 3;
            return s;
        }

        /// <summary>
        /// Generate a blueprint from the given template library and instantiate it
        /// in the world, populating combat and boss rooms with creatures.
        /// </summary>
        public static ProceduralDungeonInstance Spawn(
            ProceduralDungeonSettings settings,
            System.Collections.Generic.IList<RoomTemplate> templates,
            string[] creaturePrefabs = null,
            string[] elitePrefabs = null)
        {
            if (ZNetScene.instance == null)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ProceduralDungeonWorld: ZNetScene.instance is null.");
                return null;
            }

            var blueprint = ProceduralDungeonGenerator.Generate(settings, templates);
            // Returning here, before the container is created, leaves no empty GameObject in the
            // scene.
            if (blueprint == null || blueprint.Rooms.Count == 0)
            {
                BrareViaPlugin.Log.LogWarning(
                    "ProceduralDungeonWorld: generator failed to produce any rooms.");
                return null;
            }

            // Container GameObject. Owns spawned room geometry and creatures.
            var go = new GameObject($"Eternal_ProcDungeon_{DungeonCache.KeyFor(settings.SiteOrigin)}");
            go.transform.position = settings.SiteOrigin;

            var inst = go.AddComponent<ProceduralDungeonInstance>();
            inst.Blueprint = blueprint;

            // Tag the container with its theme key under the "ed_loc" ZDO key when
            // this client owns a valid view.
            var cview_proc = go.GetComponent<ZNetView>();
            if (cview_proc != null && cview_proc.IsValid()
                                   && cview_proc.IsOwner()
                                   && !string.IsNullOrEmpty(settings.ThemeKey))
            {
                cview_proc.GetZDO().Set("ed_loc", settings.ThemeKey);
            }

            // Fallback room prefab used when a template's prefab can't be resolved.
            var fallbackEnd = ZNetScene.instance.GetPrefab("sunken_crypt_room_end")
                              ?? ZNetScene.instance.GetPrefab("Crypt_room_end");

            int missingCount = 0;

            foreach (var room in blueprint.Rooms)
            {
                var prefab = ZNetScene.instance.GetPrefab(room.Template.PrefabName)
                             ?? fallbackEnd;
                // This is reached only when both the template prefab and the fallbacks are absent.
                // The room then gets no geometry and no creatures.
                if (prefab == null)
                {
                    missingCount++;
                    continue;
                }

                var rot = Quaternion.Euler(0f, room.Yaw, 0f);
                // Parenting to the container ties each room's geometry to it. The world position
                // and rotation are kept.
                var geom = Object.Instantiate(prefab, room.Origin, rot, go.transform);
                inst.SpawnedObjects.Add(geom);

                // Encounter population — only for combat and boss rooms.
                if (room.Archetype == RoomArchetype.Combat || room.Archetype == RoomArchetype.Boss)
                {
                    // Creatures are parented to the room geometry, not the container.
                    PopulateRoomEncounter(room, geom.transform, inst, creaturePrefabs, elitePrefabs);
                }
            }

            if (missingCount > 0)
            {
                BrareViaPlugin.Log.LogWarning(
                    $"ProceduralDungeonWorld: {missingCount} of {blueprint.Rooms.Count} " +
                    "rooms were skipped because their prefab is not in ZNetScene (check " +
                    "the template PrefabName entries).");
            }

            // Every blueprint room is cached, including rooms skipped for a missing prefab, so the
            // map can show rooms that were never placed.
            CacheForDungeonMap(blueprint);

            // A missing config entry counts as off.
            if (BrareViaPlugin.LogGeneration?.Value == true)
            {
                BrareViaPlugin.Log.LogInfo(
                    $"ProceduralDungeonWorld: spawned {blueprint.Rooms.Count - missingCount} " +
                    $"of {blueprint.Rooms.Count} rooms (seed {blueprint.Seed}) at " +
                    $"{settings.SiteOrigin}.");
            }
            return inst;
        }

        /// <summary>
        /// Spawn creature(s) inside a combat or boss room.
        /// Combat rooms get one creature; boss rooms get two, drawn from the elite
        /// pool when one is given. Missing prefabs are skipped.
        /// </summary>
        private static void PopulateRoomEncounter(
            PlacedRoom room,
            UnityEngine.Transform parent,
            ProceduralDungeonInstance inst,
            string[] creaturePrefabs,
            string[] elitePrefabs)
        {
            if (ZNetScene.instance == null) return;

            // A boss room falls back to the regular pool when no elite pool is given.
            string[] pool = room.Archetype == RoomArchetype.Boss
                            && elitePrefabs != null && elitePrefabs.Length > 0
                            ? elitePrefabs
                            : creaturePrefabs;

            // Both pools default to null, so rooms get no creatures unless prefabs are passed in.
            if (pool == null || pool.Length == 0) return;

            // Combat rooms get one creature and boss rooms get two.
            int count = room.Archetype == RoomArchetype.Boss ? 2 : 1;

            for (int i = 0; i < count; i++)
            {
                // Rotating the pick by room index spreads creature types across rooms. For a pool
                // of 3, a boss room with Index 4 takes entries 1 and 2, and a combat room with
                // Index 3 takes entry 0. The result depends only on the blueprint, so the same
                // seed gives the same creatures.
                var prefabName = pool[(room.Index + i) % pool.Length];
                var prefab     = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null) continue;

                // Offset slightly from room centre so multiple creatures don't stack,
                // and clamp Y to the floor so they don't spawn in the air.
                var centre    = room.WorldBounds.center;
                // Half a metre above the bottom of the room bounds, not the bounds centre. With a
                // floor at y=0 and a 10m-tall boss room, creatures appear at y=0.5 rather than
                // y=5.
                var floor     = room.WorldBounds.min.y + 0.5f;
                // Each creature moves 2m further along the room's own X axis, turned by the room's
                // yaw. The first stays at the centre and the second stands 2m to the side,
                // whatever the rotation.
                var offset    = UnityEngine.Quaternion.Euler(0f, room.Yaw, 0f)
                                * new UnityEngine.Vector3(i * 2f, 0f, 0f);
                var spawnPos  = new UnityEngine.Vector3(centre.x, floor, centre.z) + offset;
                var creature  = UnityEngine.Object.Instantiate(
                    prefab, spawnPos,
                    UnityEngine.Quaternion.Euler(0f, room.Yaw, 0f), parent);
                inst.SpawnedObjects.Add(creature);
            }
        }

        // ------------------------------------------------------------------
        // Minimap-layout cache bridge
        // ------------------------------------------------------------------

        /// <summary>
        /// Convert a procedural blueprint's PlacedRooms into a <see cref="DungeonMapUI.CachedRoom"/>
        /// list and register it with <see cref="DungeonCache"/>.
        /// </summary>
        private static void CacheForDungeonMap(ProceduralDungeonBlueprint bp)
        {
            // Without rooms, the min and max values would stay at float.MaxValue and
            // float.MinValue and give a meaningless rect. This guard also keeps Rooms[0] below
            // from throwing.
            if (bp.Rooms.Count == 0) return;

            // Compute layout bounds in world XZ.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            var cachedRooms = new System.Collections.Generic.List<DungeonMapUI.CachedRoom>(bp.Rooms.Count);

            foreach (var room in bp.Rooms)
            {
                if (room.WorldBounds.min.x < minX) minX = room.WorldBounds.min.x;
                if (room.WorldBounds.max.x > maxX) maxX = room.WorldBounds.max.x;
                if (room.WorldBounds.min.z < minZ) minZ = room.WorldBounds.min.z;
                if (room.WorldBounds.max.z > maxZ) maxZ = room.WorldBounds.max.z;

                cachedRooms.Add(new DungeonMapUI.CachedRoom
                {
                    Id = room.Id,
                    Center = room.WorldBounds.center,
                    Extents = room.WorldBounds.extents,
                    Entrance = room.Archetype == RoomArchetype.Entrance,
                    Boss = room.Archetype == RoomArchetype.Boss,
                    Corridor = room.Archetype == RoomArchetype.Corridor,
                    Doors = room.DoorPointsXZ.ToArray()
                });
            }

            // Square-pad the layout so the minimap fits the cached (x,z,size) rect.
            float width = maxX - minX;
            float depth = maxZ - minZ;
            // Example: a layout 30m wide and 50m deep gives a size of 70. The shorter side is
            // centred inside the square.
            float size = Mathf.Max(width, depth) + 20f; // 10m padding on each side
            // x and z are the minimum corner of a square centred on the layout. For minX=0 and
            // maxX=30 with size 70, x is 15 - 35 = -20.
            float x = (minX + maxX) * 0.5f - size * 0.5f;
            float z = (minZ + maxZ) * 0.5f - size * 0.5f;

            var info = DungeonCache.Store(bp.SiteOrigin, x, z, size, cachedRooms);
            info.Explored.Add(bp.Rooms[0].Id); // The first room always starts explored.
        }
    }
}
