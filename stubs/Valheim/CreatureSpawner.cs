// Stand-in for the game's own assemblies: CreatureSpawner, a point that spawns one creature and respawns it after a time.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public float m_respawnTimeMinuts = 20f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Makes the creature at this point; how often and where a creature is allowed is a game rule and is not checked.
    private ZNetView Spawn()
    {
        if (m_creaturePrefab == null)
        {
            return null;
        }
        GameObject creature = Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return creature.GetComponent<ZNetView>();
    }
}
