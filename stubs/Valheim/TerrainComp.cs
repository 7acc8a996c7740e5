// Stand-in for the game's own assemblies: TerrainComp (skeleton).
public class TerrainComp : UnityEngine.MonoBehaviour
{
}
