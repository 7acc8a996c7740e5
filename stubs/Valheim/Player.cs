// Stand-in for the game's own assemblies: Player (skeleton).
public class Player : Humanoid
{
}
