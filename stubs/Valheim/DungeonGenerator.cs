// Stand-in for the game's own assemblies: DungeonGenerator (skeleton).
public class DungeonGenerator : UnityEngine.MonoBehaviour
{
}
