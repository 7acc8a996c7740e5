// Stand-in for the game's own assemblies: SE_Demister, the status effect that clears mist around its wearer.
public class SE_Demister : StatusEffect
{
}
