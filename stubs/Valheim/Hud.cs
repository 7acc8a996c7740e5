// Stand-in for the game's own assemblies: Hud (skeleton).
public class Hud : UnityEngine.MonoBehaviour
{
}
