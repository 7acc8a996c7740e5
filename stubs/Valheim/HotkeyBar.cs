// Stand-in for the game's own assemblies: HotkeyBar, the bar of quick slots: one element a slot, the first row of the
// inventory, each with its slot object in a row from the bar's top left.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
    }

    private List<ElementData> m_elements = new List<ElementData>();

    private void Awake()
    {
        for (int i = 0; i < 8; i++)
        {
            RectTransform slot = UiParts.Part("Slot" + i, transform, Vector2.up, new Vector2(i * 70f, 0f), new Vector2(64f, 64f), typeof(Image));
            m_elements.Add(new ElementData { m_go = slot.gameObject });
        }
    }
}
