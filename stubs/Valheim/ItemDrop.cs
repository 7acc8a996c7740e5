// Stand-in for the game's own assemblies: ItemDrop (skeleton).
public class ItemDrop : UnityEngine.MonoBehaviour
{
}
