// Stand-in for the game's own assemblies: Fireplace (skeleton).
public class Fireplace : UnityEngine.MonoBehaviour
{
}
