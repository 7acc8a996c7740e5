// Stand-in for the game's own assemblies: CreatureSpawner, a point that spawns one creature and respawns it after a time.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public float m_respawnTimeMinuts = 20f;

    public int m_minLevel = 1;

    public int m_maxLevel = 1;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Makes the creature at this point, at a level between the spawner's least and most; how often and where a
    // creature is allowed is a game rule and is not checked.
    private ZNetView Spawn()
    {
        if (m_creaturePrefab == null)
        {
            return null;
        }
        GameObject creature = Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        Character character = creature.GetComponent<Character>();
        if (character != null)
        {
            character.SetLevel(Random.Range(m_minLevel, m_maxLevel + 1));
        }
        return creature.GetComponent<ZNetView>();
    }
}
