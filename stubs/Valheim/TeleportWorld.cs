// Stand-in for the game's own assemblies: TeleportWorld (skeleton).
public class TeleportWorld : UnityEngine.MonoBehaviour
{
}
