// Stand-in for the game's own assemblies: Game (skeleton).
public class Game : UnityEngine.MonoBehaviour
{
}
