// Stand-in for the game's own assemblies: TextInput, the box a player types a name or text into.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_panel != null && instance.m_panel.activeInHierarchy;
    }
}
