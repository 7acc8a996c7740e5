// Stand-in for the game's SteamManager (global namespace), which tells whether Steam started and runs Steam's callbacks
// (SteamAPI.RunCallbacks) every frame. The Steam stand-in always starts, so Initialized is true; the first ask for it
// makes the component on its own object, as the game has it from its start.
public class SteamManager : UnityEngine.MonoBehaviour
{
    private static SteamManager s_instance;

    public static bool Initialized
    {
        get
        {
            if (s_instance == null)
            {
                var go = new UnityEngine.GameObject("SteamManager");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<SteamManager>();
            }
            return true;
        }
    }

    private void Update()
    {
        Steamworks.SteamAPI.RunCallbacks();
    }
}
