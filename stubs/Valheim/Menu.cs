// Stand-in for the game's own assemblies: Menu, the in-game Esc menu.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;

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

    // Esc opens and closes the menu.
    private void Update()
    {
        if (m_root != null && Input.GetKeyDown(KeyCode.Escape))
        {
            m_root.SetActive(!m_root.activeSelf);
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_root != null && instance.m_root.activeInHierarchy;
    }
}
