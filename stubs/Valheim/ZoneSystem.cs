// Stand-in for the game's own assemblies: ZoneSystem (skeleton).
public class ZoneSystem : UnityEngine.MonoBehaviour
{
}
