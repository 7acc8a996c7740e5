// Stand-in for the game's own assemblies: FejdStartup, the start screen (main menu, character select, loading).
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;

    public GameObject m_characterSelectScreen;

    public GameObject m_loading;

    // The join-by-address box of the start screen.
    public InputField m_joinIPAddress;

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

    // Joins the server typed in the join-by-address box: there is no network here, so the start screen only shows its
    // loading screen while the game would connect.
    public void OnJoinIPConnect()
    {
        if (m_joinIPAddress == null || string.IsNullOrEmpty(m_joinIPAddress.text)) return;
        if (m_mainMenu != null) m_mainMenu.SetActive(false);
        if (m_loading != null) m_loading.SetActive(true);
    }

    private void PlayIntroCinematic()
    {
        if (m_mainMenu != null)
        {
            m_mainMenu.SetActive(true);
        }
    }
}
