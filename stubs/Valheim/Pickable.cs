// Stand-in for the game's own assemblies: Pickable (skeleton).
public class Pickable : UnityEngine.MonoBehaviour
{
}
