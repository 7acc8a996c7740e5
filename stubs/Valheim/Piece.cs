// Stand-in for the game's own assemblies: Piece (skeleton).
public class Piece : UnityEngine.MonoBehaviour
{
}
