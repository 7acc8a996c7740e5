// Stand-in for the game's own assemblies: SpawnSystem, what may spawn in a zone, read from its spawn lists.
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
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private void Update()
    {
        UpdateSpawning();
    }

    // When and where creatures spawn in the world is a game rule and is not rebuilt: nothing spawns on its own.
    private void UpdateSpawning()
    {
        m_spawnLists.RemoveAll(list => list == null);
    }

    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter != null && critter.m_prefab != null)
        {
            UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        }
    }
}
