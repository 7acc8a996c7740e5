// Stand-in for the game's own assemblies: WaterVolume (skeleton).
public class WaterVolume : UnityEngine.MonoBehaviour
{
}
