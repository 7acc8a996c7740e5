// Stand-in for the game's own assemblies: Teleport (skeleton).
public class Teleport : UnityEngine.MonoBehaviour
{
}
