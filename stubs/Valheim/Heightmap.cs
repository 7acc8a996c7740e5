// Stand-in for the game's own assemblies: Heightmap, one square of terrain and the biome names. Terrain is not built here;
// a square holds its material; the ground's height and biome are the world generator's.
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
        if (!m_isDistantLod) s_heightmaps.Add(this);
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
