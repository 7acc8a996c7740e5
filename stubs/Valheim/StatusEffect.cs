// Stand-in for the game's own assemblies: StatusEffect (skeleton).
public class StatusEffect : UnityEngine.ScriptableObject
{
}
