// Stand-in for the game's own assemblies: GameCamera (skeleton).
public class GameCamera : UnityEngine.MonoBehaviour
{
}
