// Stand-in for the game's own assemblies: FejdStartup (skeleton).
public class FejdStartup : UnityEngine.MonoBehaviour
{
}
