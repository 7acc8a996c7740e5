// Stand-in for the game's own assemblies: HotkeyBar, the bar of quick slots.
using System.Collections.Generic;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
    }

    private List<ElementData> m_elements = new List<ElementData>();
}
