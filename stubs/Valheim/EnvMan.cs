// Stand-in for the game's own assemblies: EnvMan (skeleton).
public class EnvMan : UnityEngine.MonoBehaviour
{
}
