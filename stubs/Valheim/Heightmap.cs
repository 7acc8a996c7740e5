// Stand-in for the game's own assemblies: Heightmap, one square of terrain and the biome names. Terrain is not built here;
// a square holds its material and its collider, which meets the physics queries at the world generator's height over the
// square; the ground's height and biome are the world generator's.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Mistlands = 512,
        Ashlands = AshLands
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public Material m_material;

    private Material m_materialInstance;
    private TerrainComp m_terrainCompiler;

    public virtual void Awake()
    {
        if (m_isDistantLod) return;
        s_heightmaps.Add(this);
        gameObject.AddComponent<Ground>().m_half = m_width * m_scale * 0.5f;
    }

    public virtual void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public void Regenerate()
    {
        m_materialInstance = m_material;
    }

    private bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x >= p.x - half && point.x <= p.x + half && point.z >= p.z - half && point.z <= p.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap.IsPointInside(point)) return heightmap;
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    // The ground is the world generator's height; without a world, where the heightmap's square lies.
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap heightmap = FindHeightmap(worldPos);
        WorldGenerator world = WorldGenerator.instance;
        height = world != null ? world.GetHeight(worldPos.x, worldPos.z) : heightmap != null ? heightmap.transform.position.y : 0f;
        return world != null || heightmap != null;
    }

    // The square's ground as the physics queries meet it: the surface at the world generator's height (or the square's own
    // height without a world), solid below. A ray is followed in short steps until it first passes from above to below it.
    internal class Ground : Collider
    {
        internal float m_half;
        private Bounds m_local, m_world;

        private float Height(float x, float z)
        {
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : transform.position.y;
        }

        private Vector3 Normal(float x, float z)
        {
            return new Vector3(Height(x - 0.5f, z) - Height(x + 0.5f, z), 1f, Height(x, z - 0.5f) - Height(x, z + 0.5f)).normalized;
        }

        // the square, as high as its ground reaches (sampled every 2 m, with a metre to spare)
        internal override Bounds LocalBounds
        {
            get
            {
                if (m_local.size != Vector3.zero) return m_local;
                Vector3 p = transform.position;
                float lo = float.MaxValue, hi = float.MinValue;
                for (float x = -m_half; x <= m_half; x += 2f)
                    for (float z = -m_half; z <= m_half; z += 2f)
                    {
                        float h = Height(p.x + x, p.z + z) - p.y;
                        lo = Mathf.Min(lo, h);
                        hi = Mathf.Max(hi, h);
                    }
                return m_local = new Bounds(new Vector3(0f, (lo + hi) / 2f, 0f), new Vector3(m_half * 2f, hi - lo + 2f, m_half * 2f));
            }
        }

        internal override bool Enter(Vector3 origin, Vector3 dir, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            // the stretch of the ray over the square (which stays where it is made)
            if (m_world.size == Vector3.zero) m_world = bounds;
            Bounds b = m_world;
            b.Expand(Vector3.one * radius * 2f);
            float from = 0f, to = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(dir[axis]) < 1e-8f) { if (origin[axis] < b.min[axis] || origin[axis] > b.max[axis]) return false; continue; }
                float t1 = (b.min[axis] - origin[axis]) / dir[axis], t2 = (b.max[axis] - origin[axis]) / dir[axis];
                from = Mathf.Max(from, Mathf.Min(t1, t2));
                to = Mathf.Min(to, Mathf.Max(t1, t2));
            }
            System.Func<float, bool> above = t => { Vector3 at = origin + dir * t; return at.y - radius > Height(at.x, at.z); };
            bool was = above(from);
            for (float t = from; t < to; )
            {
                float next = Mathf.Min(t + 0.25f, to);
                if (was && !above(next))
                {
                    for (int i = 0; i < 8; i++) { float mid = (t + next) / 2f; if (above(mid)) t = mid; else next = mid; }
                    Vector3 at = origin + dir * next;
                    distance = next;
                    normal = Normal(at.x, at.z);
                    return true;
                }
                was = above(next);
                t = next;
            }
            return false;
        }

        // straight below or above the point, on the square; a point under the ground is in it
        internal override Vector3 Nearest(Vector3 point)
        {
            Vector3 p = transform.position;
            float x = Mathf.Clamp(point.x, p.x - m_half, p.x + m_half), z = Mathf.Clamp(point.z, p.z - m_half, p.z + m_half), h = Height(x, z);
            return x == point.x && z == point.z && point.y <= h ? point : new Vector3(x, h, z);
        }

        internal override bool Meets(Bounds box)
        {
            Vector3 p = transform.position;
            if (box.max.x < p.x - m_half || box.min.x > p.x + m_half || box.max.z < p.z - m_half || box.min.z > p.z + m_half) return false;
            return box.min.y <= Nearest(new Vector3(box.center.x, box.min.y, box.center.z)).y;
        }
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler == null) m_terrainCompiler = gameObject.AddComponent<TerrainComp>();
        return m_terrainCompiler;
    }

    public static Color32 GetBiomeColor(Biome biome)
    {
        return new Color32((byte)((int)biome & 255), 0, 0, 0);
    }
}
