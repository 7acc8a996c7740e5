// Stand-in for the game's own assemblies: Hud, the in-game HUD. Its canvas holds what its prefab holds and the mod reads:
// the root object with the health panel, the hotkey bar and the hover text (set each frame from what the player looks
// at), and the loading screen, shown while there is no local player or it is teleporting.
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
        Transform root = UiParts.Whole("hudroot", UiParts.Canvas(gameObject));
        m_rootObject = root.gameObject;
        UiParts.Part("HealthPanel", root, Vector2.zero, new Vector2(40f, 40f), new Vector2(160f, 160f), typeof(Image));
        UiParts.Part("HotKeyBar", root, Vector2.up, new Vector2(40f, -40f), new Vector2(560f, 70f), typeof(HotkeyBar));
        m_hoverName = UiParts.Part("HoverName", root, new Vector2(0.5f, 0.5f), new Vector2(0f, -80f), new Vector2(400f, 100f), typeof(Text)).GetComponent<Text>();
        m_loadingScreen = UiParts.Whole("LoadingScreen", transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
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
        m_rootObject.SetActive(!m_userHidden);
        Player player = Player.m_localPlayer;
        m_loadingScreen.alpha = player == null || player.IsTeleporting() ? 1f : 0f;
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionVisible;
    }
}
