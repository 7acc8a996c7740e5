// Stand-in for the game's own assemblies: Skills (skeleton).
public class Skills : UnityEngine.MonoBehaviour
{
}
