// Stand-in for the game's own assemblies: Heightmap (skeleton).
public class Heightmap : UnityEngine.MonoBehaviour
{
}
