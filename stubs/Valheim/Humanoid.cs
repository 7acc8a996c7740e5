// Stand-in for the game's own assemblies: Humanoid (skeleton).
public class Humanoid : Character
{
}
