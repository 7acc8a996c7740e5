// Stand-in for the game's own assemblies: Sign, a sign whose text is kept in its networked state.
using UnityEngine;

public class Sign : MonoBehaviour
{
    public string m_defaultText = "";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("text", m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("text", text ?? "");
        }
        else
        {
            m_defaultText = text ?? "";
        }
    }
}
