// Stand-in for the game's own assemblies: ZNet (skeleton).
public class ZNet : UnityEngine.MonoBehaviour
{
}
