// Stand-in for the game's own assemblies: Inventory (skeleton).
public class Inventory
{
}
