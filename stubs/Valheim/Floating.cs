// Stand-in for the game's own assemblies: Floating, what floats on a liquid, and where the liquid surface is. There is one
// sea here, at the zone system's water level.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        if (type != LiquidType.Water) return -10000f;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        return GetLiquidLevel(p, 1f, LiquidType.Water);
    }
}
