// Stand-in for the game's own assemblies: ZDO (skeleton).
public class ZDO
{
}
