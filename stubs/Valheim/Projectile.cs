// Stand-in for the game's own assemblies: Projectile (skeleton).
public class Projectile : UnityEngine.MonoBehaviour
{
}
