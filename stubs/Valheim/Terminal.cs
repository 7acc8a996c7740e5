// Stand-in for the game's own assemblies: Terminal (skeleton).
public class Terminal : UnityEngine.MonoBehaviour
{
}
