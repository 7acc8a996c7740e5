// Stand-in for the game's own assemblies: Ragdoll, the body a creature leaves; it takes the creature's drops, spawns them
// when it goes away, and plays its remove effect.
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();
    public GameObject m_lootSpawnJoint;

    private ZNetView m_nview;
    private readonly List<KeyValuePair<GameObject, int>> m_drops = new List<KeyValuePair<GameObject, int>>();

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private float m_timer;

    public virtual void Start()
    {
        m_timer = 0f;
    }

    public virtual void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_ttl) DestroyNow();
    }

    // The dead creature's drops come with the body, not on the ground where it fell.
    public void Setup(CharacterDrop characterDrop)
    {
        m_drops.AddRange(characterDrop.GenerateDropList());
        characterDrop.SetDropsEnabled(false);
    }

    public Vector3 GetAverageBodyPosition()
    {
        return m_lootSpawnJoint != null ? m_lootSpawnJoint.transform.position : transform.position;
    }

    public void DestroyNow()
    {
        Vector3 center = GetAverageBodyPosition();
        m_removeEffect.Create(center, Quaternion.identity);
        SpawnLoot(center);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void SpawnLoot(Vector3 center)
    {
        foreach (KeyValuePair<GameObject, int> drop in m_drops)
        {
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, center, Quaternion.identity);
        }
        m_drops.Clear();
    }
}
