// Stand-in for the game's own assemblies: WorldGenerator, the loaded world's shape. A plain rule, not the game's: the biome
// goes by rings of distance from the world's centre, and the land rolls gently above the water line; in the mountain ring it
// rises in steep ridges.
using UnityEngine;

public class WorldGenerator
{
    private static WorldGenerator m_instance;

    // the rings from the centre outwards, each this wide
    private static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };
    public const float RingWidth = 1250f;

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
        int ring = Mathf.FloorToInt(new Vector2(wx, wy).magnitude / RingWidth);
        return s_rings[Mathf.Min(ring, s_rings.Length - 1)];
    }

    // 32 to 48 m: always above the water line (30 m); in the mountain ring, ridges up to 60 m higher run north to south, highest
    // in the ring's middle
    public float GetHeight(float wx, float wy)
    {
        float ring = new Vector2(wx, wy).magnitude / RingWidth - 3f;
        float ridges = ring > 0f && ring < 1f ? 60f * Mathf.Sin(ring * Mathf.PI) * Mathf.Abs(Mathf.Sin(wx * 0.05f)) : 0f;
        return 40f + 8f * Mathf.Sin(wx * 0.01f) * Mathf.Sin(wy * 0.01f) + ridges;
    }
}
