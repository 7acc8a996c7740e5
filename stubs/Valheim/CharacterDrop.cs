// Stand-in for the game's own assemblies: CharacterDrop, what a creature drops when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;

    private bool m_dropsEnabled = true;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    // Each drop comes with its chance, in an amount between its minimum and maximum, times the creature's level.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }

    // On the ground where the creature fell, unless its body took them.
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}
