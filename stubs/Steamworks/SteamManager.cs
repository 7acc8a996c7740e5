// Stand-in for the game's SteamManager (global namespace), which tells whether Steam started. There is no Steam
// client here, so it reports false unless a caller (a test) sets it.
public class SteamManager : UnityEngine.MonoBehaviour
{
    public static bool Initialized { get; set; }
}
