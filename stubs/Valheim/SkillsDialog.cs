// Stand-in for the game's own assemblies: SkillsDialog (skeleton).
public class SkillsDialog : UnityEngine.MonoBehaviour
{
}
