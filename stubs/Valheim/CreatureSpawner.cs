// Stand-in for the game's own assemblies: CreatureSpawner (skeleton).
public class CreatureSpawner : UnityEngine.MonoBehaviour
{
}
