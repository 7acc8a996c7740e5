// Stand-in for the game's own assemblies: OfferingBowl (skeleton).
public class OfferingBowl : UnityEngine.MonoBehaviour
{
}
