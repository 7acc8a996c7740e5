// Stand-in for the game's own assemblies: Fermenter (skeleton).
public class Fermenter : UnityEngine.MonoBehaviour
{
}
