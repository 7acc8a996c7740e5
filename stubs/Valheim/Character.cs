// Stand-in for the game's own assemblies: Character (skeleton).
public class Character : UnityEngine.MonoBehaviour
{
}
