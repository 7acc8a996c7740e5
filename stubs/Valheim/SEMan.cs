// Stand-in for the game's own assemblies: SEMan (skeleton).
public class SEMan
{
}
