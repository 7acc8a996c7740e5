// Stand-in for the game's own assemblies: EffectList, the prefabs a character or object spawns for an effect (sound, particles).
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Effects are seen and heard only; nothing is spawned here.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return new GameObject[0];
    }
}
