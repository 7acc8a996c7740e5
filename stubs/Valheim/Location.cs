// Stand-in for the game's own assemblies: Location, the root of a placed location (a temple, a dungeon entrance).
using UnityEngine;

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
}
