// Stand-in for the game's own assemblies: CraftingStation, a workbench, forge or other station, found by name and range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";

    public float m_rangeBuild = 20f;

    private void Awake()
    {
        s_allStations.Add(this);
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
        {
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }

    public static void UpdateKnownStationsInRange(Player player)
    {
        if (player == null)
        {
            return;
        }
        s_allStations.RemoveAll(station => station == null);
    }
}
