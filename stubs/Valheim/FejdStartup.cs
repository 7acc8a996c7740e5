// Stand-in for the game's own assemblies: FejdStartup, the start screen (main menu, character select, loading). On
// the first start it plays the intro cinematic, and shows the main menu when there is none or it has ended.
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;

    public GameObject m_characterSelectScreen;

    public GameObject m_loading;

    public Animator m_menuAnimator;

    // The join-by-address box of the start screen.
    public InputField m_joinIPAddress;

    private void Awake()
    {
        instance = this;
        SetupObjectDB();
        if (m_mainMenu == null)
        {
            m_mainMenu = Part("MainMenu");
            m_loading = Part("Loading");
            m_joinIPAddress = Part("JoinIP").AddComponent<InputField>();
            m_menuAnimator = gameObject.AddComponent<Animator>();
        }
        m_mainMenu.SetActive(false);
        m_menuAnimator.SetBool("FirstStartup", CinematicsManager.s_instance != null && CinematicsManager.s_instance.m_introOnStartup);
    }

    private GameObject Part(string name)
    {
        GameObject part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(transform, false);
        return part;
    }

    private void Start()
    {
        // the start screen is up: its loading screen goes until a join shows it
        m_loading.SetActive(false);
        if (CinematicsManager.s_instance != null && CinematicsManager.s_instance.m_introOnStartup)
        {
            PlayIntroCinematic();
        }
        else
        {
            m_mainMenu.SetActive(true);
        }
    }

    private void Update()
    {
        if (!m_mainMenu.activeSelf && !m_loading.activeSelf && (CinematicsManager.s_instance == null || !CinematicsManager.s_instance.IsPlaying()))
        {
            m_mainMenu.SetActive(true);
        }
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
        if (CinematicsManager.s_instance == null || !CinematicsManager.s_instance.Play(CinematicsManager.CinematicType.Intro, gameObject))
        {
            m_mainMenu.SetActive(true);
        }
    }
}
