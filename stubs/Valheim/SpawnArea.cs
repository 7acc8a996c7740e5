// Stand-in for the game's own assemblies: SpawnArea, a spawner pile (a bone pile, a nest) and the creatures it can make.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();

    public float m_spawnRadius = 2f;

    // Makes the first listed creature next to the pile; choosing by weight and limits is a game rule and is not rebuilt.
    private bool SpawnOne()
    {
        foreach (SpawnData data in m_prefabs)
        {
            if (data != null && data.m_prefab != null)
            {
                UnityEngine.Object.Instantiate(data.m_prefab, transform.position + Vector3.forward * m_spawnRadius, Quaternion.identity);
                return true;
            }
        }
        return false;
    }
}
