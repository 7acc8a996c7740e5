// Stand-in for the game's own assemblies: SpawnSystem, what may spawn in a zone, read from its spawn lists. While the
// local player is in its zone, each enabled entry spawns its creature at the zone's centre once every spawn interval,
// unless one of that creature is in the zone already.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public float m_spawnInterval = 300f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private readonly Dictionary<SpawnData, float> m_lastSpawnTime = new Dictionary<SpawnData, float>();

    private float m_startTime;

    private void Awake()
    {
        m_startTime = Time.time;
    }

    private void Update()
    {
        UpdateSpawning();
    }

    // Biomes, time of day, distances from players and group sizes are game rules and are not rebuilt.
    private void UpdateSpawning()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZoneSystem.GetZone(player.transform.position) != ZoneSystem.GetZone(transform.position))
        {
            return;
        }
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list == null)
            {
                continue;
            }
            foreach (SpawnData critter in list.m_spawners)
            {
                if (critter == null || !critter.m_enabled || critter.m_prefab == null)
                {
                    continue;
                }
                float last;
                if (!m_lastSpawnTime.TryGetValue(critter, out last))
                {
                    last = m_startTime;
                }
                if (Time.time - last < critter.m_spawnInterval)
                {
                    continue;
                }
                m_lastSpawnTime[critter] = Time.time;
                if (!InZone(critter.m_prefab.name))
                {
                    Vector3 centre = transform.position;
                    centre.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(centre) : centre.y;
                    Spawn(critter, centre, false);
                }
            }
        }
    }

    private bool InZone(string prefabName)
    {
        Vector2i zone = ZoneSystem.GetZone(transform.position);
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && Utils.GetPrefabName(character.gameObject) == prefabName && ZoneSystem.GetZone(character.transform.position) == zone)
            {
                return true;
            }
        }
        return false;
    }

    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter != null && critter.m_prefab != null)
        {
            UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        }
    }
}
