// Stand-in for the game's own assemblies: ZNetView (skeleton).
public class ZNetView : UnityEngine.MonoBehaviour
{
}
