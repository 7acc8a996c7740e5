// Stand-in for the game's own assemblies: Plant (skeleton).
public class Plant : UnityEngine.MonoBehaviour
{
}
