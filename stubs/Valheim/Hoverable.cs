// Stand-in for the game's own assemblies: Hoverable, what shows a hover text while the player looks at it.
public interface Hoverable
{
    string GetHoverText();
}
