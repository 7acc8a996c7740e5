// Stand-in for the game's own assemblies: HoverText, a fixed hover text on an object.
using UnityEngine;

public class HoverText : MonoBehaviour
{
    public string m_text = "";

    public string GetHoverText()
    {
        return m_text;
    }
}
