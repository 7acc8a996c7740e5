// Stand-in for the game's own assemblies: Tameable (skeleton).
public class Tameable : UnityEngine.MonoBehaviour
{
}
