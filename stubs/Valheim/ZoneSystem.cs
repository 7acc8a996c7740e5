// Stand-in for the game's own assemblies: ZoneSystem, the world's zones, the locations placed in them and the global keys.
// A zone loaded around the player gets its terrain square (the zone prefab it is given) until the player leaves it well behind;
// it keeps the locations and keys it is given, and a spawned location, networked at its root, builds its dungeons.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public GameObject m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public GameObject m_zonePrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private HashSet<string> m_globalKeys = new HashSet<string>();
    private Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly Dictionary<Vector2i, GameObject> m_loadedZones = new Dictionary<Vector2i, GameObject>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        CreateLocalZones(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
    }

    public bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2i zone = GetZone(refPoint);
        bool spawned = false;
        for (int x = -m_activeArea; x <= m_activeArea; x++)
            for (int y = -m_activeArea; y <= m_activeArea; y++)
                if (!IsZoneLoaded(new Vector2i(zone.x + x, zone.y + y))) spawned |= SpawnZone(new Vector2i(zone.x + x, zone.y + y), SpawnMode.Full, out GameObject root);
        // zones left well behind are unloaded with their terrain
        if (spawned)
            foreach (Vector2i far in new List<Vector2i>(m_loadedZones.Keys))
                if (Mathf.Abs(far.x - zone.x) > m_activeArea + 1 || Mathf.Abs(far.y - zone.y) > m_activeArea + 1)
                {
                    if (m_loadedZones[far] != null) Destroy(m_loadedZones[far]);
                    m_loadedZones.Remove(far);
                }
        return spawned;
    }

    // A zone counts as there once asked for; its terrain square is made at its centre, no vegetation.
    public bool SpawnZone(Vector2i zoneID, SpawnMode mode, out GameObject root)
    {
        root = null;
        if (IsZoneLoaded(zoneID)) return false;
        if (m_zonePrefab != null) root = Instantiate(m_zonePrefab, new Vector3(zoneID.x * m_zoneSize, 0f, zoneID.y * m_zoneSize), Quaternion.identity);
        m_loadedZones[zoneID] = root;
        return true;
    }

    public bool IsZoneLoaded(Vector2i zoneID)
    {
        return m_loadedZones.ContainsKey(zoneID);
    }

    public static Vector2i GetZone(Vector3 point)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector2i(Mathf.FloorToInt((point.x + size / 2f) / size), Mathf.FloorToInt((point.z + size / 2f) / size));
    }

    public float GetGroundHeight(Vector3 p)
    {
        float height;
        if (Heightmap.GetHeight(p, out height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public ZoneLocation GetLocation(string name)
    {
        return m_locations.Find(location => location.m_prefabName == name);
    }

    public void SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        if (location.m_prefab != null)
        {
            // the placed location is networked at its root, so destroying its ZDO takes it away with all it holds;
            // the game then builds the dungeons the location holds
            GameObject placed = Instantiate(location.m_prefab, pos, rot);
            if (placed.GetComponent<ZNetView>() == null) placed.AddComponent<ZNetView>();
            foreach (DungeonGenerator generator in placed.GetComponentsInChildren<DungeonGenerator>()) generator.Generate(mode);
        }
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = true };
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        float best = float.MaxValue;
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            float distance = Vector3.Distance(location.m_position, point);
            if (location.m_location.m_prefabName != name || distance >= best) continue;
            best = distance;
            closest = location;
        }
        return best < float.MaxValue;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_placed) icons[location.m_position] = location.m_location.m_prefabName;
        }
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name); }
}
