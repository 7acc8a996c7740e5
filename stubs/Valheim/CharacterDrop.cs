// Stand-in for the game's own assemblies: CharacterDrop (skeleton).
public class CharacterDrop : UnityEngine.MonoBehaviour
{
}
