// Stand-in for the game's own assemblies: SpawnArea (skeleton).
public class SpawnArea : UnityEngine.MonoBehaviour
{
}
