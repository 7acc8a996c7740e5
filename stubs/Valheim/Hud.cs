// Stand-in for the game's own assemblies: Hud, the in-game HUD: its root object, hover text and loading screen.
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;

    public Text m_hoverName;

    public CanvasGroup m_loadingScreen;

    public bool m_userHidden;

    public bool m_pieceSelectionVisible;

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

    private void Update()
    {
        if (m_rootObject != null)
        {
            m_rootObject.SetActive(!m_userHidden);
        }
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionVisible;
    }
}
