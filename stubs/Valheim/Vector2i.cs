// Stand-in for the game's own assemblies: Vector2i (skeleton).
public struct Vector2i
{
}
