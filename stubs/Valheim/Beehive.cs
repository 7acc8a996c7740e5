// Stand-in for the game's own assemblies: Beehive (skeleton).
public class Beehive : UnityEngine.MonoBehaviour
{
}
