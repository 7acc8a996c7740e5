// Stand-in for the game's own assemblies: PlayerProfile, the saved character: name, id, spawn point and statistics.
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<string, float> m_stats = new Dictionary<string, float>();
    }

    public PlayerStats m_playerStats = new PlayerStats();

    private string m_playerName = "";
    private long m_playerID;
    private Dictionary<string, float> m_enemyStats = new Dictionary<string, float>();
    private Vector3 m_customSpawnPoint;
    private bool m_haveCustomSpawnPoint;

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    /// <summary>
    /// Nothing here sets the spawn point, so this stays false; the game's profile has a setter for
    /// it.
    /// </summary>
    public bool HaveCustomSpawnPoint() { return m_haveCustomSpawnPoint; }
    public Vector3 GetCustomSpawnPoint() { return m_customSpawnPoint; }
}
