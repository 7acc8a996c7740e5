// Stand-in for the game's own assemblies: EnvZone, an area (its collider) that has its own environment.
using UnityEngine;

public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
}
