// Stand-in for the game's own assemblies: BaseAI (skeleton).
public class BaseAI : UnityEngine.MonoBehaviour
{
}
