// Stand-in for the game's own assemblies: Recipe (skeleton).
public class Recipe : UnityEngine.ScriptableObject
{
}
