// Stand-in for the game's own assemblies: SapCollector (skeleton).
public class SapCollector : UnityEngine.MonoBehaviour
{
}
