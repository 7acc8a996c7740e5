// Stand-in for the game's own assemblies: Menu (skeleton).
public class Menu : UnityEngine.MonoBehaviour
{
}
