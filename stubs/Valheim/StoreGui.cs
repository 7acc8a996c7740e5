// Stand-in for the game's own assemblies: StoreGui (skeleton).
public class StoreGui : UnityEngine.MonoBehaviour
{
}
