// Stand-in for the game's own assemblies: Chat (skeleton).
public class Chat : UnityEngine.MonoBehaviour
{
}
