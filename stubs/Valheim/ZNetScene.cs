// Stand-in for the game's own assemblies: ZNetScene (skeleton).
public class ZNetScene : UnityEngine.MonoBehaviour
{
}
