// Stand-in for the game's own assemblies: UITooltip (skeleton).
public class UITooltip : UnityEngine.MonoBehaviour
{
}
