// Stand-in for the game's own assemblies: ObjectDB (skeleton).
public class ObjectDB : UnityEngine.MonoBehaviour
{
}
