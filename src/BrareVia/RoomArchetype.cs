/*
 * Enumerates five room kinds with explicit integer values zero to four.
 */
namespace BrareVia
{
    internal enum RoomArchetype
    {
        Entrance = 0,
        Corridor = 1,
        Combat = 2,
        Treasure = 3,
        Boss = 4,
    }
}
