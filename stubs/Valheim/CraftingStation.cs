// Stand-in for the game's own assemblies: CraftingStation (skeleton).
public class CraftingStation : UnityEngine.MonoBehaviour
{
}
