// Stand-in for the game's own assemblies: HotkeyBar (skeleton).
public class HotkeyBar : UnityEngine.MonoBehaviour
{
}
