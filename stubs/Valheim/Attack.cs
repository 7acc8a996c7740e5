// Stand-in for the game's own assemblies: Attack (skeleton).
public class Attack : UnityEngine.MonoBehaviour
{
}
