// Stand-in for the game's own assemblies: Interactable, what a player can use (the use key, or an item on it).
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
