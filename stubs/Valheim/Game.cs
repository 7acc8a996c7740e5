// Stand-in for the game's own assemblies: Game, the running game session: the player's profile, pause, the respawn
// after a death at the spawn point, log-out to the start screen.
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

    // While the local player is dead the game asks for a spawn point each frame; once there is one the player stands
    // there with the health of a new character (its own, before food), and is spawned.
    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.IsDead()) return;
        m_respawnAfterDeath = true;
        Vector3 point;
        bool usedLogoutPoint;
        if (!FindSpawnPoint(out point, out usedLogoutPoint, Time.deltaTime)) return;
        m_respawnAfterDeath = false;
        player.m_dead = false;
        player.SetHealth(player.m_health);
        player.transform.position = point;
        player.OnSpawned(false);
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    // The character is written with the profile; with no save folder here nothing reaches the disk.
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.Save(new ZPackage());
    }

    // The profile's own spawn point (a bed), else the world's: the start temple, on the ground.
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        ZoneSystem.LocationInstance temple;
        if (m_playerProfile.HaveCustomSpawnPoint()) point = m_playerProfile.GetCustomSpawnPoint();
        else if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out temple))
            point = new Vector3(temple.m_position.x, ZoneSystem.instance.GetGroundHeight(temple.m_position), temple.m_position.z);
        else point = Vector3.zero;
        return true;
    }

    // The world is left: the local player goes, and the start screen shows.
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true, true);
        m_shuttingDown = true;
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
        if (changeToStartScene && FejdStartup.instance == null) new GameObject("FejdStartup").AddComponent<FejdStartup>();
    }

    public static bool IsPaused() { return m_paused; }
    public static void Pause() { m_paused = true; }
    public static void Unpause() { m_paused = false; }
}
