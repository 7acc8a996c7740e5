// Stand-in for the game's own assemblies: Container (skeleton).
public class Container : UnityEngine.MonoBehaviour
{
}
