// Stand-in for the game's own assemblies: UITooltip, the tooltip a UI element shows on hover.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;

    public GameObject m_tooltipPrefab;

    public string m_topic = "";

    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}
