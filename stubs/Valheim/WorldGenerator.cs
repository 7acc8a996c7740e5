// Stand-in for the game's own assemblies: WorldGenerator, the loaded world's shape. A plain rule, not the game's: the biome
// goes by rings of distance from the world's centre, and the land rolls gently above the water line but for one small lake
// near the start; in the mountain ring it rises in steep ridges.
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

    // the lake south-east of the start: its middle, and how far out its bowl reaches
    private static readonly Vector2 s_lake = new Vector2(50f, -50f);
    private const float LakeRadius = 12f;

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

    // 32 to 48 m: above the water line (30 m) but in the lake, whose bowl sinks 16 m at its middle, about 8 m under the water;
    // in the mountain ring, ridges up to 60 m higher run north to south, highest in the ring's middle
    public float GetHeight(float wx, float wy)
    {
        float ring = new Vector2(wx, wy).magnitude / RingWidth - 3f;
        float ridges = ring > 0f && ring < 1f ? 60f * Mathf.Sin(ring * Mathf.PI) * Mathf.Abs(Mathf.Sin(wx * 0.05f)) : 0f;
        float lake = 16f * Mathf.Max(0f, 1f - (new Vector2(wx, wy) - s_lake).sqrMagnitude / (LakeRadius * LakeRadius));
        return 40f + 8f * Mathf.Sin(wx * 0.01f) * Mathf.Sin(wy * 0.01f) + ridges - lake;
    }
}
