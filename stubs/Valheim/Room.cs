// Stand-in for the game's own assemblies: Room, one room of a dungeon and its size.
using UnityEngine;

public class Room : MonoBehaviour
{
    public Vector3Int m_size = new Vector3Int(8, 4, 8);
}
