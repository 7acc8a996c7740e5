// Stand-in for the game's own assemblies: Ragdoll (skeleton).
public class Ragdoll : UnityEngine.MonoBehaviour
{
}
