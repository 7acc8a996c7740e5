// Stand-in for the game's own assemblies: Minimap (skeleton).
public class Minimap : UnityEngine.MonoBehaviour
{
}
