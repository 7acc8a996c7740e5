// Stand-in for the game's own assemblies: Interactable (skeleton).
public interface Interactable
{
}
