using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // CaveDecor -- mineable decor in the cave rooms: the ore veins of the room's biome, cave
    // rock and rubble, set along the walls clear of the doors. The same seed gives the same
    // decor. The entrance and the boss room stay bare.
    internal static class CaveDecor
    {
        private static readonly string[] Rocks = { "rock1_mountain", "rock4_forest", "Rock_3" };

        private static string[] VeinsOf(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return new[] { "rock4_copper", "MineRock_Tin" };
                case Heightmap.Biome.Swamp: return new[] { "mudpile" };
                case Heightmap.Biome.Mountain: return new[] { "silvervein", "MineRock_Obsidian" };
                default: return new string[0];
            }
        }

        internal static void Decorate(CaveRoomNode room, Transform parent, ScaryCaveDungeonInstance inst, GameObject rubble,
            Func<GameObject, Vector3, Quaternion, GameObject> spawn, int seed)
        {
            if (room == null || spawn == null || ZNetScene.instance == null) return;
            if (room.Type == CaveRoomType.Entrance || room.Type == CaveRoomType.AbyssBoss) return;
            var rng = new System.Random(seed * 31 + room.Id);
            float hx = room.Size.x * 0.5f, hz = room.Size.z * 0.5f;
            if (hx < 3f || hz < 3f) return;
            // One piece per 120 m² of floor, at most six; a hall gets one at most.
            int count = Mathf.Clamp((int)(room.Size.x * room.Size.z / 120f), 1, room.Type == CaveRoomType.Tunnel ? 1 : 6);
            string[] veins = room.HasBiome ? VeinsOf(room.Biome) : new string[0];
            var used = new List<Vector3>();
            for (int i = 0; i < count; i++)
            {
                // Every other piece is a vein where the biome has one; now and then rubble.
                GameObject prefab;
                if (veins.Length > 0 && i % 2 == 0) prefab = ZNetScene.instance.GetPrefab(veins[rng.Next(veins.Length)]);
                else if (rubble != null && rng.NextDouble() < 0.25) prefab = rubble;
                else prefab = ZNetScene.instance.GetPrefab(Rocks[rng.Next(Rocks.Length)]);
                if (prefab == null) continue;
                for (int tries = 0; tries < 6; tries++)
                {
                    // Near a wall: one side of the room, 1.5 m in from it.
                    bool alongX = rng.Next(2) == 0;
                    float s = rng.Next(2) == 0 ? -1f : 1f;
                    float a = (float)(rng.NextDouble() * 2.0 - 1.0);
                    Vector3 off = alongX ? new Vector3(a * (hx - 1.5f), 0f, s * (hz - 1.5f)) : new Vector3(s * (hx - 1.5f), 0f, a * (hz - 1.5f));
                    Vector3 pos = room.Center + off;
                    if (NearDoor(room, pos) || used.Exists(u => (u - pos).sqrMagnitude < 9f)) continue;
                    used.Add(pos);
                    spawn(prefab, pos, Quaternion.Euler(0f, (float)(rng.NextDouble() * 360.0), 0f));
                    break;
                }
            }
        }

        private static bool NearDoor(CaveRoomNode room, Vector3 pos)
        {
            foreach (Vector2 d in room.DoorPointsXZ)
                if ((new Vector2(pos.x, pos.z) - d).sqrMagnitude < 16f) return true;
            return false;
        }
    }
}
