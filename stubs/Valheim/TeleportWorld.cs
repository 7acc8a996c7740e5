// Stand-in for the game's own assemblies: TeleportWorld, a portal a player builds: its tag (kept in its networked
// state), its look, and the walk-in that sends a player to the portal with the same tag.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Interactable
{
    public GameObject m_target_found;

    public Renderer m_model;

    public Color m_colorTargetfound = Color.white;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdatePortal();
    }

    private void UpdatePortal()
    {
        if (m_target_found != null)
        {
            m_target_found.SetActive(m_nview != null && m_nview.IsValid() && GetText().Length > 0);
        }
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag", "") : "";
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("tag", text ?? "");
        }
    }

    public string GetHoverText()
    {
        string text = GetText();
        return text.Length > 0 ? "Portal \"" + text + "\"" : "Portal";
    }

    // Using the portal is where its tag is typed in; there is no text window here.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        return !hold;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // Finding the portal with the same tag and moving the player is a game rule and is not rebuilt.
    private void Teleport(Player player)
    {
        if (player == null || GetText().Length == 0)
        {
            return;
        }
    }
}
