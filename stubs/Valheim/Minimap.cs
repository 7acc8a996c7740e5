// Stand-in for the game's own assemblies: Minimap, the small and large map and the pins on it. Pins are kept in a
// list; the map itself is not drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;

    public GameObject m_largeRoot;

    public float m_largeZoom = 0.1f;

    public float m_removeRadius = 128f;

    private MapMode m_mode;

    private List<PinData> m_pins = new List<PinData>();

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
        UpdatePins();
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_mode == MapMode.Large;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null)
        {
            m_smallRoot.SetActive(mode == MapMode.Small);
        }
        if (m_largeRoot != null)
        {
            m_largeRoot.SetActive(mode == MapMode.Large);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData();
        pin.m_pos = pos;
        pin.m_type = type;
        pin.m_name = name;
        pin.m_save = save;
        pin.m_checked = isChecked;
        pin.m_ownerID = ownerID;
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    // The map is not drawn, so a point on the screen stands for no place in the world.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        return Vector3.zero;
    }

    // A click on the large map picks the place under the mouse; nothing is done with it here.
    private void OnMapLeftClick()
    {
        ScreenToWorldPoint(Input.mousePosition);
    }

    private void OnMapRightClick()
    {
        ScreenToWorldPoint(Input.mousePosition);
    }

    private void UpdatePins()
    {
        m_pins.RemoveAll(pin => pin == null);
    }

    // Nothing is explored: the map keeps no fog.
    private void UpdateExplore(float dt, Player player)
    {
        if (player == null)
        {
            return;
        }
    }
}
