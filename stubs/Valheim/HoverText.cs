// Stand-in for the game's own assemblies: HoverText (skeleton).
public class HoverText : UnityEngine.MonoBehaviour
{
}
