// Stand-in for the game's own assemblies: CookingStation (skeleton).
public class CookingStation : UnityEngine.MonoBehaviour
{
}
