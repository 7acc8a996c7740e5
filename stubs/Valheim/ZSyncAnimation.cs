// Stand-in for the game's own assemblies: ZSyncAnimation, which sends a character's animation triggers over the network.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }
}
