// Stand-in for the game's own assemblies: FejdStartup, the start screen (main menu, character select, loading).
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;

    public GameObject m_characterSelectScreen;

    public GameObject m_loading;

    private void Awake()
    {
        instance = this;
        SetupObjectDB();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Makes the ObjectDB the start screen shows items from, once.
    private void SetupObjectDB()
    {
        if (ObjectDB.instance == null)
        {
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        }
    }

    private void PlayIntroCinematic()
    {
        if (m_mainMenu != null)
        {
            m_mainMenu.SetActive(true);
        }
    }
}
