// Stand-in for the game's own assemblies: SpawnSystemList, one list of what a spawn system may spawn.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
