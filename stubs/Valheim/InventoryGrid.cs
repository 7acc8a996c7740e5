// Stand-in for the game's own assemblies: InventoryGrid (skeleton).
public class InventoryGrid : UnityEngine.MonoBehaviour
{
}
