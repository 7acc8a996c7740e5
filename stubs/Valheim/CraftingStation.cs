// Stand-in for the game's own assemblies: CraftingStation, a workbench, forge or other station, found by name and range.
// Used, it becomes the player's current station and the inventory window opens at it.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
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

    public string GetHoverText()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null)
        {
            return false;
        }
        player.m_currentStation = this;
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(null);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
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

    /// <summary>
    /// In this stub, stations that are gone only leave the list, and the player learns none; in the
    /// game, stations within range become known to the player.
    /// </summary>
    public static void UpdateKnownStationsInRange(Player player)
    {
        if (player == null)
        {
            return;
        }
        s_allStations.RemoveAll(station => station == null);
    }
}
