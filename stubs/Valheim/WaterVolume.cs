// Stand-in for the game's own assemblies: WaterVolume, a body of water and the collider that bounds it.
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public Collider m_collider;
}
