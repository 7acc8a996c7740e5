// Stand-in for the game's own assemblies: Smelter (skeleton).
public class Smelter : UnityEngine.MonoBehaviour
{
}
