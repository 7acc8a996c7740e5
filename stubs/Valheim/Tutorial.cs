// Stand-in for the game's own assemblies: Tutorial (skeleton).
public class Tutorial : UnityEngine.MonoBehaviour
{
}
