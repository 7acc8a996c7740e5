// Stand-in for the game's own assemblies: ZDOID (skeleton).
public struct ZDOID
{
}
