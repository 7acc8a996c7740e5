// Stand-in for the game's own assemblies: Beacon, what a wishbone or similar finds.
using UnityEngine;

public class Beacon : MonoBehaviour
{
    public float m_range = 20f;
}
