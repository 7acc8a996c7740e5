// Stand-in for the game's own assemblies: DungeonGenerator, the generator of a dungeon's rooms. Its settings are kept;
// no rooms are laid out.
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm
    {
        Dungeon,
        CampGrid,
        CampRadial
    }

    public Algorithm m_algorithm;

    public int m_minRooms = 3;

    public int m_maxRooms = 3;

    public int m_minRequiredRooms;

    public List<string> m_requiredRooms = new List<string>();

    public Vector3 m_zoneCenter;

    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);

    private static List<Room> m_placedRooms = new List<Room>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.Clear();
        PlaceRooms(mode);
    }

    // Laying out rooms is a game rule and is not rebuilt: the rooms already under the generator count as placed.
    private void PlaceRooms(ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.AddRange(GetComponentsInChildren<Room>(true));
    }
}
