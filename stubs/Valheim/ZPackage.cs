// Stand-in for the game's own assemblies: ZPackage (skeleton).
public class ZPackage
{
}
