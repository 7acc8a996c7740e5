// Stand-in for the game's own assemblies: TombStone (skeleton).
public class TombStone : UnityEngine.MonoBehaviour
{
}
