// Stand-in for the game's own assemblies: Trader (skeleton).
public class Trader : UnityEngine.MonoBehaviour
{
}
