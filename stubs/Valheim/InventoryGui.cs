// Stand-in for the game's own assemblies: InventoryGui (skeleton).
public class InventoryGui : UnityEngine.MonoBehaviour
{
}
