// Stand-in for the game's own assemblies: TombStone, the grave a dead player's items are left in.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public string m_text = "";

    private ZNetView m_nview;

    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }
}
