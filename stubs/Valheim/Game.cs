// Stand-in for the game's own assemblies: Game, the running game session: the player's profile, pause, spawn point, log-out.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_staminaRegenRate = 1f;

    private static bool m_hasStartedOnce;
    private static bool m_paused;

    public bool m_respawnAfterDeath;

    private PlayerProfile m_playerProfile = new PlayerProfile("Viking", 1L);
    private bool m_shuttingDown;

    public virtual void Awake()
    {
        instance = this;
        m_hasStartedOnce = true;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    // The character is written with the profile; with no save folder here nothing reaches the disk.
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.Save(new ZPackage());
    }

    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : Vector3.zero;
        return true;
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true, true);
        m_shuttingDown = true;
    }

    public static bool IsPaused() { return m_paused; }
    public static void Pause() { m_paused = true; }
    public static void Unpause() { m_paused = false; }
}
