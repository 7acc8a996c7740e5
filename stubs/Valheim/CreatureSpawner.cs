// Stand-in for the game's own assemblies: CreatureSpawner, a point that spawns one creature and respawns it after a time.
// It spawns its creature when the local player comes within its trigger distance and none of its own lives, and again
// once its respawn time has passed since its last one was gone.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public float m_respawnTimeMinuts = 20f;

    public float m_triggerDistance = 20f;

    public int m_minLevel = 1;

    public int m_maxLevel = 1;

    private ZNetView m_nview;

    private Character m_spawned;

    private bool m_spawnedOnce;

    private float m_goneTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateSpawner();
    }

    private void UpdateSpawner()
    {
        if (m_spawned != null && !m_spawned.IsDead())
        {
            return;
        }
        if (m_spawnedOnce && m_goneTime < 0f)
        {
            m_goneTime = Time.time;
        }
        Player player = Player.m_localPlayer;
        if (player == null || (player.transform.position - transform.position).sqrMagnitude > m_triggerDistance * m_triggerDistance)
        {
            return;
        }
        if (m_spawnedOnce && Time.time - m_goneTime < m_respawnTimeMinuts * 60f)
        {
            return;
        }
        ZNetView made = Spawn();
        m_spawned = made != null ? made.GetComponent<Character>() : null;
        m_spawnedOnce = true;
        m_goneTime = m_spawned != null ? -1f : Time.time;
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
