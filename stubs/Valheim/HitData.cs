// Stand-in for the game's own assemblies: HitData (skeleton).
public class HitData
{
}
