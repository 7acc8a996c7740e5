// Stand-in for the game's own assemblies: DungeonGenerator, the generator of a dungeon's rooms: its settings are kept,
// and it lays copies of its location's room prefabs out in plain lines running in from the entrance.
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

    // Not the game's layout: copies of the room prefabs the location holds (inactive rooms outside the generator), between
    // m_minRooms and m_maxRooms of them, one after another in lines running forward from the generator's place as far as
    // half its zone, line beside line within it; rooms already under the generator count as placed.
    private void PlaceRooms(ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.AddRange(GetComponentsInChildren<Room>(true));
        Transform holder = GetComponentInParent<Location>() != null ? GetComponentInParent<Location>().transform : transform.root;
        List<Room> prefabs = new List<Room>(holder.GetComponentsInChildren<Room>(true));
        prefabs.RemoveAll(room => room.gameObject.activeInHierarchy || room.transform.IsChildOf(transform));
        if (prefabs.Count == 0) return;
        int count = Random.Range(m_minRooms, m_maxRooms + 1);
        Vector3Int size = prefabs[0].m_size;
        int perLine = Mathf.FloorToInt(m_zoneSize.z * 0.5f / size.z) + 1;
        for (int i = 0; i < count && i / perLine * size.x <= m_zoneSize.x * 0.5f; i++)
        {
            Room room = Instantiate(prefabs[i % prefabs.Count], transform);
            room.transform.localPosition = new Vector3(i / perLine * size.x, 0f, i % perLine * size.z);
            room.gameObject.SetActive(true);
            m_placedRooms.Add(room);
        }
    }
}
