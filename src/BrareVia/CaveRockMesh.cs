using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Turns the scary cave's assembled rooms and passages into a piece of CONTINUOUS rock
    /// whose inside is hollow, instead of a cloud of separate cubes.
    ///
    /// The rooms' shapes are never combined as geometry: the rock is the INVERSE of the union
    /// of those shapes. A grid of signed distances over the zone's box starts as solid rock,
    /// is lowered by every room's rounded, noise-swollen box and every doorway's capsule, and
    /// the rock is then extracted as its surface (one vertex per crossed cube, one quad per
    /// crossed grid edge).
    ///
    /// The shapes are deliberately ROUNDED, not crisply faceted: rounding the room box removes
    /// the hard planes, a noise field breaks up the rest, and a flipped twin of every triangle
    /// gives the rock real geometry on both sides.
    /// The grid size is bounded: the cell grows until the node count fits.
    /// </summary>
    internal static class CaveRockMesh
    {
        const float Rock = 8f;                     // signed distance that reads as solid rock
        const float Margin = 7f;
        const int ChunkCells = 32;
        const long MaxNodes = 8000000L;            // cell grows until the grid fits

        /// <summary>
        /// cube corner order: corner c is at offset (c&amp;1, (c&gt;&gt;1)&amp;1, (c&gt;&gt;2)&amp;1) cells
        /// </summary>
        static readonly int[,] Edges = new int[,]
        {
            {0,1},{2,3},{4,5},{6,7},
            {0,2},{1,3},{4,6},{5,7},
            {0,4},{1,5},{2,6},{3,7},
        };

        /// <summary>
        /// Created at most once and reused by later builds; it is not destroyed here.
        /// </summary>
        static Material _fallback;

        /// <summary>
        /// Builds one rock surface per render chunk from the signed-distance field.
        /// Returns the number of rock surfaces built.
        /// </summary>
        internal static int Build(List<CaveRoomNode> rooms, Transform root, Vector3 origin,
                                  int seed, ScaryCaveDungeonInstance inst)
        {
            // Nothing is built or logged for a missing or empty room list.
            if (rooms == null || rooms.Count == 0)
                return 0;
            Stopwatch sw = Stopwatch.StartNew();

            // Bounds is a struct, so Encapsulate grows this local copy and leaves
            // rooms[0].WorldBounds unchanged.
            Bounds world = rooms[0].WorldBounds;
            for (int i = 1; i < rooms.Count; i++)
                world.Encapsulate(rooms[i].WorldBounds);
            Vector3 min = world.min - Vector3.one * Margin;
            Vector3 size = (world.max + Vector3.one * Margin) - min;

            float cell = 1f;
            // The casts truncate, so this estimate can differ from the Nx*Ny*Nz below by a node
            // per axis. Example: a 400x100x400 m box needs 16,483,608 nodes at 1 m and 8,502,088
            // at 1.25 m, so the cell settles at 1.5 m with 4,884,032.
            while ((long)(size.x / cell + 2) * (long)(size.y / cell + 2) *
                   (long)(size.z / cell + 2) > MaxNodes)
                cell += 0.25f;

            Grid g = new Grid { Min = min, Cell = cell,
                Nx = Mathf.CeilToInt(size.x / cell) + 1,
                Ny = Mathf.CeilToInt(size.y / cell) + 1,
                Nz = Mathf.CeilToInt(size.z / cell) + 1 };
            g.F = new float[g.Nx * g.Ny * g.Nz];
            // Positive is rock, negative is air. Starting every node at 8, above the 4 m carve
            // cutoff, keeps unvisited nodes solid.
            for (int i = 0; i < g.F.Length; i++)
                g.F[i] = Rock;

            for (int i = 0; i < rooms.Count; i++)
                CarveRoom(g, rooms[i], seed);
            int doors = CarveDoors(g, rooms);
            Dictionary<int, Chunk> chunks = Surface(g);

            Material material = RockMaterial();
            // NameToLayer returns -1 for an unknown layer; the object then keeps the default
            // layer.
            int rockLayer = LayerMask.NameToLayer("static_solid");
            int builtSurfaces = 0, totalVerts = 0, totalTris = 0;
            foreach (KeyValuePair<int, Chunk> kv in chunks)
            {
                Chunk ch = kv.Value;
                // A chunk whose quads were all skipped or degenerate builds no object.
                if (ch.T.Count == 0)
                    continue;
                Vector3[] verts = new Vector3[ch.V.Count];
                for (int i = 0; i < verts.Length; i++)
                    verts[i] = ch.V[i] - origin;
                Mesh m = new Mesh { name = "EternalCaveRock_" + kv.Key };
                // Every triangle adds three unshared vertices, so a chunk can exceed the 65535
                // vertices a 16-bit index allows.
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.vertices = verts;
                m.normals = ch.N.ToArray();
                m.uv = ch.UV.ToArray();
                m.triangles = ch.T.ToArray();
                m.RecalculateBounds();
                // If tangents cannot be computed the mesh keeps none, and DoubleSided then leaves
                // tangents off its copy.
                try { m.RecalculateTangents(); } catch { }

                GameObject mesh = new GameObject("CaveRock_" + kv.Key);
                mesh.transform.SetParent(root, false);
                if (rockLayer >= 0)
                    mesh.layer = rockLayer;
                Mesh seenSide = DoubleSided(m);
                MeshFilter mf = mesh.AddComponent<MeshFilter>();
                mf.sharedMesh = seenSide;
                MeshRenderer mr = mesh.AddComponent<MeshRenderer>();
                mr.sharedMaterial = material;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                MeshCollider col = mesh.AddComponent<MeshCollider>();
                // The collider gets the one-sided mesh; only the render mesh carries the flipped
                // twins.
                col.sharedMesh = m;
                if (inst != null)
                {
                    inst.Meshes.Add(m);     // both meshes are destroyed with the zone
                    inst.Meshes.Add(seenSide);
                    inst.RockRoot = root;
                    for (int i = 0; i + 2 < ch.T.Count; i += 3)
                    {
                        Vector3 a = verts[ch.T[i]], b = verts[ch.T[i + 1]], cc = verts[ch.T[i + 2]];
                        Vector3 n = Vector3.Cross(b - a, cc - a);
                        // Uses the wound normal, which faces the air, so ceilings (facing down)
                        // are never recorded. 0.75 keeps slopes under about 41 degrees; FloorV
                        // holds origin-relative positions.
                        if (n.sqrMagnitude > 1e-10f && n.normalized.y > 0.75f)
                        {
                            inst.FloorV.Add(a);
                            inst.FloorV.Add(b);
                            inst.FloorV.Add(cc);
                        }
                    }
                }
                builtSurfaces++;
                totalVerts += verts.Length;
                totalTris += ch.T.Count / 3;
            }
            BrareViaPlugin.Log.LogInfo(string.Format(
                "CaveRockMesh: {0} rooms + {1} passages carved into {2} rock chunk(s), {3} vertices, {4} triangles " +
                "(grid {5}x{6}x{7}, cell {8:0.##} m) in {9} ms.",
                rooms.Count, doors, builtSurfaces,
                totalVerts, totalTris, g.Nx, g.Ny, g.Nz, cell, sw.ElapsedMilliseconds));
            return builtSurfaces;
        }

        /// <summary>
        /// The mesh plus, per triangle, a second copy flipped so the triangle faces the other
        /// way, so both sides of the rock get real lit geometry.
        /// </summary>
        static Mesh DoubleSided(Mesh src)
        {
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            Vector2[] uv = src.uv;
            Vector4[] tan = src.tangents;
            int[] tris = src.triangles;
            int c = v.Length;
            Vector3[] v2 = new Vector3[c * 2], n2 = new Vector3[c * 2];
            Vector2[] uv2 = new Vector2[c * 2];
            // A channel whose length does not match the vertex count is left off the copy rather
            // than misaligned.
            bool hasN = n != null && n.Length == c, hasU = uv != null && uv.Length == c;
            bool hasT = tan != null && tan.Length == c;
            Vector4[] t2 = hasT ? new Vector4[c * 2] : null;
            for (int i = 0; i < c; i++)
            {
                v2[i] = v2[i + c] = v[i];
                if (hasN) { n2[i] = n[i]; n2[i + c] = -n[i]; }
                if (hasU) { uv2[i] = uv2[i + c] = uv[i]; }
                if (hasT)
                {
                    t2[i] = tan[i];
                    // flipping the triangle mirrors the surface: flip w so the map stays right
                    t2[i + c] = new Vector4(tan[i].x, tan[i].y, tan[i].z, -tan[i].w);
                }
            }
            // Twins reuse the triangle's indices shifted by c with the last two swapped. Example:
            // with c = 3, triangle (0,1,2) gets twin (3,5,4).
            int[] t = new int[tris.Length * 2];
            for (int i = 0; i < tris.Length; i += 3)
            {
                t[i] = tris[i]; t[i + 1] = tris[i + 1]; t[i + 2] = tris[i + 2];
                t[tris.Length + i] = tris[i] + c;
                t[tris.Length + i + 1] = tris[i + 2] + c;
                t[tris.Length + i + 2] = tris[i + 1] + c;
            }
            Mesh m = new Mesh { name = src.name + "_Seen",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.vertices = v2;
            if (hasN) m.normals = n2;
            if (hasU) m.uv = uv2;
            m.triangles = t;
            if (hasT) m.tangents = t2;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>The game's own rock material, or a plain grey fallback if none is found.
        /// The game's material is never destroyed: it belongs to the game.</summary>
        static Material RockMaterial()
        {
            try
            {
                Material m = EndlessPortal.RockMaterial(ZNetScene.instance);
                if (m != null)
                {
                    BrareViaPlugin.Log.LogInfo("CaveRockMesh: rock material '" + m.name + "' (shader '" +
                        (m.shader != null ? m.shader.name : "none") + "').");
                    return m;
                }
            }
            catch { }
            if (_fallback == null)
            {
                Shader s = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
                if (s != null)
                {
                    _fallback = new Material(s);
                    _fallback.color = new Color(0.34f, 0.32f, 0.30f, 1f);
                    _fallback.name = "EternalCaveRockFallback";
                }
                BrareViaPlugin.Log.LogWarning("CaveRockMesh: no game rock material found; a plain grey one is used.");
            }
            return _fallback;
        }

        static void Span(float lo, float hi, float gridMin, float cell, int n, out int a, out int b)
        {
            // Floor and ceiling keep every node the range touches; a range wholly outside the grid
            // gives a > b, so loops over it do nothing.
            a = Mathf.Max(0, Mathf.FloorToInt((lo - gridMin) / cell));
            b = Mathf.Min(n - 1, Mathf.CeilToInt((hi - gridMin) / cell));
        }

        /// <summary>
        /// Signed distance to a box whose edges are ROUNDED (a box shrunk by r, swollen back
        /// by r): rounding the rooms' corners and edges is what makes the cave read as cave
        /// rock rather than blocks.
        /// </summary>
        static float RoundBox(float qx, float qy, float qz, float bx, float by, float bz, float r)
        {
            // Half-extents are shrunk by r and the result lowered by r, so the surface stays at
            // the full extents. Example: bx 5, r 2, point (5, 0, 0) gives dx 2, result 0.
            float dx = Mathf.Abs(qx) - (bx - r), dy = Mathf.Abs(qy) - (by - r), dz = Mathf.Abs(qz) - (bz - r);
            float ox = Mathf.Max(dx, 0f), oy = Mathf.Max(dy, 0f), oz = Mathf.Max(dz, 0f);
            float outside = Mathf.Sqrt(ox * ox + oy * oy + oz * oz);
            float inside = Mathf.Min(Mathf.Max(dx, Mathf.Max(dy, dz)), 0f);
            return outside + inside - r;
        }

        /// <summary>
        /// Carves a room's own swollen rounded-box shape into the field (min as union of
        /// hollows). Only nodes whose box reaches the shape do work.
        /// </summary>
        static void CarveRoom(Grid g, CaveRoomNode r, int seed)
        {
            bool tunnel = r.Type == CaveRoomType.Tunnel;
            // the rounding radius, and how strongly the noise moves the walls (tunnels only a
            // little: they are short links between two doorways and must stay clear of them)
            float round = tunnel ? 0.8f : 1.5f;
            float sw = tunnel ? 0.3f : 1f;
            float hx = Mathf.Max(1.2f, r.Size.x * 0.5f - round);
            float hz = Mathf.Max(1.2f, r.Size.z * 0.5f - round);
            float hy = Mathf.Max(1.8f, (r.Size.y - 0.4f) * 0.5f);
            float rr = Mathf.Min(Mathf.Min(hx, hz), hy) * 0.5f;
            float floor = r.Center.y;
            // Center.y is the room's floor, so the box's centre sits hy above it and its bottom
            // lands on the floor. Example: Size (10, 6, 8), not a tunnel: hx 3.5, hz 2.5, hy 2.8,
            // rr 1.25.
            float cy = floor + hy;
            int i0, i1, j0, j1, k0, k1;
            // The 4 m pad matches the d > 4 cutoff below, so every node that can change is
            // visited.
            Span(r.Center.x - hx - 4f, r.Center.x + hx + 4f, g.Min.x, g.Cell, g.Nx, out i0, out i1);
            Span(floor - 4f, floor + hy * 2f + 4f, g.Min.y, g.Cell, g.Ny, out j0, out j1);
            Span(r.Center.z - hz - 4f, r.Center.z + hz + 4f, g.Min.z, g.Cell, g.Nz, out k0, out k1);

            for (int k = k0; k <= k1; k++)
            {
                float z = g.Min.z + k * g.Cell;
                for (int j = j0; j <= j1; j++)
                {
                    float y = g.Min.y + j * g.Cell;
                    // the floor barely moves, the walls and vault higher up more
                    float bump = Mathf.Clamp01((y - floor - 0.3f) / 3f);
                    float amp = Mathf.SmoothStep(0.2f, 1.5f, bump) * sw;
                    for (int i = i0; i <= i1; i++)
                    {
                        float x = g.Min.x + i * g.Cell;
                        float d = RoundBox(x - r.Center.x, y - cy, z - r.Center.z, hx, hy, hz, rr);
                        // Noise can lower d by at most 1.5 (amp never exceeds 1.5 and Fbm stays
                        // within -1..1), so a node farther than 4 m stays positive and skipping it
                        // cannot turn it into air.
                        if (d > 4f)
                            continue;
                        // hollows push out fully, bulges only half as far
                        float n = Fbm(x, y, z, seed);
                        d -= (n > 0f ? n * 0.5f : n) * amp;
                        int at = g.Idx(i, j, k);
                        // Taking the minimum makes overlapping rooms and passages one shared
                        // hollow, whatever the order they are carved in.
                        if (d < g.F[at])
                            g.F[at] = d;
                    }
                }
            }
        }

        /// <summary>A pseudo-random lattice value in roughly -1..1.</summary>
        static float Hash(int x, int y, int z, int seed)
        {
            // Integer overflow wraps here (unchecked by default), which is what mixes the bits.
            int h = seed + x * 374761393 + y * 668265263 + z * 1274126177;
            h = (h ^ (h >> 13)) * 1274126177;
            // Masking to 31 bits gives 0..2^31-1; dividing by 2^30 and subtracting 1 maps that to
            // -1 up to just under 1.
            return ((h ^ (h >> 16)) & 0x7fffffff) / (float)0x40000000 - 1f;
        }

        /// <summary>Smooth value noise: lattice values blended with a smoothstep.</summary>
        static float Noise(float x, float y, float z, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y), zi = Mathf.FloorToInt(z);
            float fx = x - xi, fy = y - yi, fz = z - zi;
            // The fade 3t^2 - 2t^3 has zero slope at each lattice point, so the blend has no
            // creases there.
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy); fz = fz * fz * (3f - 2f * fz);
            float c000 = Hash(xi, yi, zi, seed), c100 = Hash(xi + 1, yi, zi, seed);
            float c010 = Hash(xi, yi + 1, zi, seed), c110 = Hash(xi + 1, yi + 1, zi, seed);
            float c001 = Hash(xi, yi, zi + 1, seed), c101 = Hash(xi + 1, yi, zi + 1, seed);
            float c011 = Hash(xi, yi + 1, zi + 1, seed), c111 = Hash(xi + 1, yi + 1, zi + 1, seed);
            float x00 = Mathf.Lerp(c000, c100, fx), x10 = Mathf.Lerp(c010, c110, fx);
            float x01 = Mathf.Lerp(c001, c101, fx), x11 = Mathf.Lerp(c011, c111, fx);
            float y0 = Mathf.Lerp(x00, x10, fy), y1 = Mathf.Lerp(x01, x11, fy);
            return Mathf.Lerp(y0, y1, fz);
        }

        static float Fbm(float x, float y, float z, int seed)
        {
            // Weights 1, 0.5 and 0.25 sum to 1.75, so the division keeps the result within -1..1.
            // The first octave is scaled more in y, so its features are shorter vertically than
            // across.
            return (Noise(x * 0.16f, y * 0.22f, z * 0.16f, seed)
                  + 0.5f * Noise(x * 0.37f, y * 0.37f, z * 0.37f, seed + 101)
                  + 0.25f * Noise(x * 0.83f, y * 0.83f, z * 0.83f, seed + 202)) / 1.75f;
        }

        /// <summary>
        /// Joins the disjoint rooms: door points are grouped on a 0.25 m key, and each door
        /// gets a capsule between points 2.5 m inside the rooms that share it, at door height.
        /// Capsules poking past their room are harmless: the field takes a minimum.
        /// </summary>
        static int CarveDoors(Grid g, List<CaveRoomNode> rooms)
        {
            Dictionary<long, List<CaveRoomNode>> doors = new Dictionary<long, List<CaveRoomNode>>();
            Dictionary<long, Vector2> doorPoint = new Dictionary<long, Vector2>();
            for (int i = 0; i < rooms.Count; i++)
            {
                CaveRoomNode r = rooms[i];
                for (int d = 0; d < r.DoorPointsXZ.Count; d++)
                {
                    Vector2 p = r.DoorPointsXZ[d];
                    // The low half is cast to uint so a negative z rounds into the low 32 bits
                    // without sign-extending over the x half. Example: (1.30, -2.10) gives 5 and
                    // -8, key (5 << 32) ^ 0xFFFFFFF8; points within about 0.125 m of each other
                    // share a key.
                    long key = ((long)Mathf.RoundToInt(p.x * 4f) << 32) ^ (uint)Mathf.RoundToInt(p.y * 4f);
                    List<CaveRoomNode> owners;
                    if (!doors.TryGetValue(key, out owners))
                    {
                        owners = new List<CaveRoomNode>(2);
                        doors[key] = owners;
                        doorPoint[key] = p;
                    }
                    // A room listing the same door twice must not end up as both ends of the
                    // passage.
                    if (!owners.Contains(r))
                        owners.Add(r);
                }
            }

            int made = 0;
            foreach (KeyValuePair<long, List<CaveRoomNode>> kv in doors)
            {
                List<CaveRoomNode> owners = kv.Value;
                Vector2 p = doorPoint[kv.Key];
                CaveRoomNode a = owners[0];
                // Only the first two owners are joined. A door with a single owner gets a capsule
                // from inside that room to the door point itself.
                CaveRoomNode b = owners.Count > 1 ? owners[1] : owners[0];
                float rad = DoorRadius(a, b);
                Vector3 ea = EndPoint(p, a, 2.5f, rad);
                Vector3 eb = owners.Count > 1 ? EndPoint(p, b, 2.5f, rad) : new Vector3(p.x, a.Center.y + rad, p.y);
                float pad = rad + 1.5f;
                int i0, i1, j0, j1, k0, k1;
                Span(Mathf.Min(ea.x, eb.x) - pad, Mathf.Max(ea.x, eb.x) + pad, g.Min.x, g.Cell, g.Nx, out i0, out i1);
                Span(Mathf.Min(ea.y, eb.y) - pad, Mathf.Max(ea.y, eb.y) + pad, g.Min.y, g.Cell, g.Ny, out j0, out j1);
                Span(Mathf.Min(ea.z, eb.z) - pad, Mathf.Max(ea.z, eb.z) + pad, g.Min.z, g.Cell, g.Nz, out k0, out k1);
                Vector3 d = eb - ea;
                // When both ends coincide, the guard avoids dividing by zero: t stays 0 and the
                // capsule becomes a sphere.
                float len2 = Mathf.Max(0.0001f, d.sqrMagnitude);
                for (int k = k0; k <= k1; k++)
                {
                    float z = g.Min.z + k * g.Cell;
                    for (int j = j0; j <= j1; j++)
                    {
                        float y = g.Min.y + j * g.Cell;
                        for (int i = i0; i <= i1; i++)
                        {
                            Vector3 q = new Vector3(g.Min.x + i * g.Cell, y, z) - ea;
                            float t = Mathf.Clamp01(Vector3.Dot(q, d) / len2);
                            float dist = (q - d * t).magnitude - rad;
                            int at = g.Idx(i, j, k);
                            if (dist < g.F[at])
                                g.F[at] = dist;
                        }
                    }
                }
                made++;
            }
            return made;
        }

        /// <summary>Passage radius: never wider than the lower room's ceiling allows,
        /// held to 1.8..3.2 m.</summary>
        internal static float DoorRadius(CaveRoomNode a, CaveRoomNode b)
        {
            bool aRoom = a != null && a.Type != CaveRoomType.Tunnel;
            bool bRoom = b != null && b.Type != CaveRoomType.Tunnel;
            float want = (aRoom || bRoom) ? 2.6f : 3.0f;
            float h = Mathf.Min(a != null ? a.Size.y : 99f, b != null ? b.Size.y : 99f);
            // Example: a room 5 m high and a tunnel 4 m high want 2.6, the ceiling allows 1.68,
            // the clamp gives 1.8. A null room counts as 99 m high.
            return Mathf.Clamp(Mathf.Min(want, h * 0.42f), 1.8f, 3.2f);
        }

        /// <summary>The end of a doorway axis, 'reach' metres from the door point
        /// toward the room's centre, at door height.</summary>
        static Vector3 EndPoint(Vector2 door, CaveRoomNode room, float reach, float radius)
        {
            Vector2 dir = new Vector2(room.Center.x - door.x, room.Center.z - door.y);
            // A door at the room's centre has no direction; +z is used so Normalize gets a nonzero
            // vector.
            if (dir.sqrMagnitude < 0.0001f)
                dir = Vector2.up;
            dir.Normalize();
            // Center.y is the floor, so a capsule of this radius has its lowest point on the
            // room's floor.
            return new Vector3(door.x + dir.x * reach, room.Center.y + radius, door.y + dir.y * reach);
        }

        sealed class Grid
        {
            public float[] F;
            public int Nx, Ny, Nz;
            public Vector3 Min;
            public float Cell;
            /// <summary>
            /// x varies fastest, then y, then z; the carve loops run k, j, i to walk F in order.
            /// </summary>
            public int Idx(int i, int j, int k) { return i + Nx * (j + Ny * k); }
        }

        /// <summary>One render chunk's surface. The triangle's orientation determines which
        /// two axes its UVs project onto, so every TRIANGLE sits on one planar map.</summary>
        sealed class Chunk
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public void AddTriangle(Vector3 pa, Vector3 pb, Vector3 pc,
                                    Vector3 na, Vector3 nb, Vector3 nc, Vector3 faceNormal)
            {
                // The field normal chooses the dominant projection (favouring the floor map);
                // the face normal is only the fallback for a degenerate accumulated normal.
                Vector3 sum = na + nb + nc;
                if (sum.sqrMagnitude < 1e-6f)
                    sum = faceNormal;
                // The 1.25 weight lets the floor map win moderate slopes. Example: summed normal
                // (0.7, 0.6, 0) gives ay 0.75 >= 0.7, so the floor map is used.
                float ax = Mathf.Abs(sum.x), ay = Mathf.Abs(sum.y) * 1.25f, az = Mathf.Abs(sum.z);
                int axis = ay >= ax && ay >= az ? 1 : (ax >= az ? 0 : 2); // 0 X,1 Y,2 Z
                // Vertices are never shared, so each triangle keeps its own projection and no seam
                // stretches across it.
                int vi = V.Count;
                V.Add(pa); V.Add(pb); V.Add(pc);
                N.Add(na); N.Add(nb); N.Add(nc);
                UV.Add(Project(pa, axis));
                UV.Add(Project(pb, axis));
                UV.Add(Project(pc, axis));
                T.Add(vi); T.Add(vi + 1); T.Add(vi + 2);
            }

            static Vector2 Project(Vector3 p, int axis)
            {
                // one texture repeat every 4 m
                Vector2 pl = axis == 1 ? new Vector2(p.x, p.z)
                           : axis == 0 ? new Vector2(p.z, p.y)
                           :             new Vector2(p.x, p.y);
                return pl * 0.25f;
            }
        }

        static void AddTri(Chunk ch, List<Vector3> gv, List<Vector3> gn,
                           int a, int b, int c, Vector3 toAir)
        {
            Vector3 n = Vector3.Cross(gv[b] - gv[a], gv[c] - gv[a]);
            // Zero-area triangles are dropped; their cross product gives no direction to orient
            // by.
            if (n.sqrMagnitude < 1e-10f)
                return;
            // orient outward: the meaningful normal points away from the solid side
            Vector3 meaningful = gn[a] + gn[b] + gn[c];
            // Summed gradients can cancel on thin rock; the edge's air direction decides then.
            if (meaningful.sqrMagnitude < 1e-6f)
                meaningful = toAir;
            if (Vector3.Dot(n, meaningful) < 0f)
            {
                int t = b; b = c; c = t;
                n = -n;
            }
            ch.AddTriangle(gv[a], gv[b], gv[c], gn[a], gn[b], gn[c], n);
        }

        /// <summary>
        /// Extracts the surface: a cube whose 8 corners straddle the surface (some solid,
        /// some air) gets one vertex, the mean of the crossings on its edges, with the cube's
        /// mean gradient as its normal. Every grid edge whose ends straddle the surface then
        /// joins the four cubes sharing it into a quad, which goes to the chunk of the edge's
        /// lower corner.
        /// </summary>
        static Dictionary<int, Chunk> Surface(Grid g)
        {
            int nx1 = g.Nx - 1, ny1 = g.Ny - 1, nz1 = g.Nz - 1;
            // per-cube shared vertex index into gv/gn (-1 when the cube has no crossing)
            int[] cubeVert = new int[nx1 * ny1 * nz1];
            for (int i = 0; i < cubeVert.Length; i++)
                cubeVert[i] = -1;
            List<Vector3> gv = new List<Vector3>(65536), gn = new List<Vector3>(65536);
            float[] c = new float[8];
            for (int k = 0; k < nz1; k++)
                for (int j = 0; j < ny1; j++)
                    for (int i = 0; i < nx1; i++)
                    {
                        int inside = 0;
                        for (int corner = 0; corner < 8; corner++)
                        {
                            c[corner] = g.F[g.Idx(i + (corner & 1), j + ((corner >> 1) & 1), k + ((corner >> 2) & 1))];
                            if (c[corner] < 0f) inside++;
                        }
                        if (inside == 0 || inside == 8)
                            continue;
                        Vector3 sum = Vector3.zero;
                        int crossings = 0;
                        for (int e = 0; e < 12; e++)
                        {
                            int a = Edges[e, 0], b = Edges[e, 1];
                            float va = c[a], vb = c[b];
                            if ((va < 0f) == (vb < 0f))
                                continue;
                            // The ends have opposite signs, so va - vb is never zero and t lies in
                            // 0..1, the point where the linear field crosses zero.
                            float t = va / (va - vb);
                            Vector3 pa = CornerPos(g, i, j, k, a);
                            Vector3 pb = CornerPos(g, i, j, k, b);
                            sum += pa + (pb - pa) * t;
                            crossings++;
                        }
                        // A cube with 1 to 7 solid corners always has at least one straddling
                        // edge, so crossings is never zero here.
                        Vector3 p = sum / crossings;
                        // gradient: points solid -> air, the cube's normal direction
                        float gx = (c[1] - c[0] + c[3] - c[2] + c[5] - c[4] + c[7] - c[6]) * 0.25f;
                        float gy = (c[2] - c[0] + c[3] - c[1] + c[6] - c[4] + c[7] - c[5]) * 0.25f;
                        float gz = (c[4] - c[0] + c[5] - c[1] + c[6] - c[2] + c[7] - c[3]) * 0.25f;
                        Vector3 grad = new Vector3(-gx, -gy, -gz);
                        // A cube with no net change along any axis gets an upward normal instead
                        // of a zero vector.
                        grad = grad.sqrMagnitude > 1e-12f ? grad.normalized : Vector3.up;
                        // Cube index uses the node layout with nx1 and ny1 in place of Nx and Ny.
                        cubeVert[i + nx1 * (j + ny1 * k)] = gv.Count;
                        gv.Add(p);
                        gn.Add(grad);
                    }

            Dictionary<int, Chunk> chunks = new Dictionary<int, Chunk>();
            // One chunk column per ChunkCells nodes in x, plus one for the remainder.
            int cwPerRow = g.Nx / ChunkCells + 1;
            // quads: for each interior grid edge, the four cubes sharing it
            for (int k = 0; k < g.Nz - 1; k++)
                for (int j = 0; j < g.Ny - 1; j++)
                    for (int i = 0; i < g.Nx - 1; i++)
                    {
                        bool inside = g.F[g.Idx(i, j, k)] < 0f;
                        // Chunks are columns spanning the full height. Example: Nx = 100 gives 4
                        // chunks per row, so node (70, *, 40) goes to chunk 2 + 4 * 1 = 6.
                        int chunkId = (i / ChunkCells) + cwPerRow * (k / ChunkCells);
                        // X-parallel edge (i -> i+1) at (i, j, k)
                        if (i < g.Nx - 1 && j >= 1 && k >= 1 && j < ny1 && k < nz1)
                        {
                            float next = g.F[g.Idx(i + 1, j, k)];
                            if (inside != next < 0f)
                                Quad(chunks, chunkId, gv, gn,
                                    cubeVert[i + nx1 * (j - 1 + ny1 * (k - 1))],
                                    cubeVert[i + nx1 * (j + ny1 * (k - 1))],
                                    cubeVert[i + nx1 * (j + ny1 * k)],
                                    cubeVert[i + nx1 * (j - 1 + ny1 * k)],
                                    (inside ? Vector3.left : Vector3.right));
                        }
                        if (i >= 1 && j < g.Ny - 1 && k >= 1 && i < nx1 && k < nz1)
                        {
                            float next = g.F[g.Idx(i, j + 1, k)];
                            if (inside != next < 0f)
                                Quad(chunks, chunkId, gv, gn,
                                    cubeVert[i - 1 + nx1 * (j + ny1 * (k - 1))],
                                    cubeVert[i + nx1 * (j + ny1 * (k - 1))],
                                    cubeVert[i + nx1 * (j + ny1 * k)],
                                    cubeVert[i - 1 + nx1 * (j + ny1 * k)],
                                    (inside ? Vector3.down : Vector3.up));
                        }
                        if (i >= 1 && j >= 1 && k < g.Nz - 1 && i < nx1 && j < ny1)
                        {
                            float next = g.F[g.Idx(i, j, k + 1)];
                            if (inside != next < 0f)
                                Quad(chunks, chunkId, gv, gn,
                                    cubeVert[i - 1 + nx1 * (j - 1 + ny1 * k)],
                                    cubeVert[i + nx1 * (j - 1 + ny1 * k)],
                                    cubeVert[i + nx1 * (j + ny1 * k)],
                                    cubeVert[i - 1 + nx1 * (j + ny1 * k)],
                                    (inside ? Vector3.back : Vector3.forward));
                        }
                    }
            return chunks;
        }

        static Vector3 CornerPos(Grid g, int i, int j, int k, int corner)
        {
            return g.Min + new Vector3(i + (corner & 1), j + ((corner >> 1) & 1), k + ((corner >> 2) & 1)) * g.Cell;
        }

        static void Quad(Dictionary<int, Chunk> chunks, int chunkId, List<Vector3> gv, List<Vector3> gn,
                         int a, int b, int c, int d, Vector3 toAir)
        {
            // A -1 index means that cube has no vertex, so no quad can be formed.
            if (a < 0 || b < 0 || c < 0 || d < 0)
                return; // a neighbouring cube has no crossing: skip
            Chunk ch;
            if (!chunks.TryGetValue(chunkId, out ch))
            {
                ch = new Chunk();
                chunks[chunkId] = ch;
            }
            AddTri(ch, gv, gn, a, b, c, toAir);
            AddTri(ch, gv, gn, a, c, d, toAir);
        }
    }
}
