// Stand-in for the game's own assemblies: SE_Stats (skeleton).
public class SE_Stats : StatusEffect
{
}
