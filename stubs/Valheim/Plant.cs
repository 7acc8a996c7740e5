// Stand-in for the game's own assemblies: Plant, a sapling or seedling and what it grows into; it notes the network time it is planted at.
using System;
using UnityEngine;

/// <summary>
/// Stores the planting time once on wake; m_status is never set, so GetStatus gives Healthy, while
/// the game's Plant works it out.
/// </summary>
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome
    }

    public string m_name = "Plant";

    public float m_growTime = 10f;

    public GameObject[] m_grownPrefabs = new GameObject[0];

    public bool m_needCultivatedGround;

    public Heightmap.Biome m_biome;

    private ZNetView m_nview;

    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L)
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }

    private Status GetStatus()
    {
        return m_status;
    }

    private float GetGrowTime()
    {
        return m_growTime;
    }

    private double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return 0.0;
        }
        long planted = m_nview.GetZDO().GetLong("plantTime", 0L);
        return planted == 0L ? 0.0 : (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    public string GetHoverText()
    {
        return m_name;
    }
}
