// Stand-in for the game's own assemblies: WorldGenerator. No world is generated: it answers with the one biome and ground
// height it holds.
using UnityEngine;

public class WorldGenerator
{
    private static WorldGenerator m_instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_height = 30f;

    public static WorldGenerator instance { get { return m_instance; } }

    public WorldGenerator()
    {
        m_instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        return m_biome;
    }

    public float GetHeight(float wx, float wy)
    {
        return m_height;
    }
}
