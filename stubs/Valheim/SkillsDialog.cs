// Stand-in for the game's own assemblies: SkillsDialog, the window that lists a player's skills.
using System.Collections.Generic;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
    }
}
