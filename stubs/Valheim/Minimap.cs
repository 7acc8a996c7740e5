// Stand-in for the game's own assemblies: Minimap, the small and large map and the pins on it. Pins are kept in a
// list, each with its type's sprite; the map is not drawn, but a point on the screen stands for the place it shows,
// and on the open large map each pin there has its image.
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

    // each pin type's icon
    public List<SpriteData> m_icons = new List<SpriteData>();

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    private MapMode m_mode;

    // The world's middle of the large map; it follows the player until the large map opens. The map's height spans
    // m_largeZoom of the world's width.
    private Vector3 m_mapCenter;
    private const float WorldSize = 20000f;

    private List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        foreach (PinType type in System.Enum.GetValues(typeof(PinType)))
        {
            Texture2D blank = Texture2D.whiteTexture;
            Sprite icon = Sprite.Create(blank, new Rect(0f, 0f, blank.width, blank.height), new Vector2(0.5f, 0.5f));
            icon.name = "mapicon_" + type.ToString().ToLowerInvariant();
            m_icons.Add(new SpriteData { m_name = type, m_icon = icon });
        }
        m_largeRoot = UiParts.Whole("large", UiParts.Canvas(gameObject)).gameObject;
        m_largeRoot.SetActive(false);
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
        if (m_mode != MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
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
        pin.m_icon = GetSprite(type);
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        DestroyPinMarker(pin);
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null)
        {
            Destroy(pin.m_uiElement.gameObject);
        }
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    private Sprite GetSprite(PinType type)
    {
        SpriteData data = m_icons.Find(icon => icon.m_name == type);
        return data != null ? data.m_icon : null;
    }

    // The screen's middle is the map's centre; a pixel away from it is that many pixels of the zoomed world.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float metresPerPixel = m_largeZoom * WorldSize / Screen.height;
        Vector3 world = m_mapCenter + new Vector3(mousePos.x - Screen.width / 2f, 0f, mousePos.y - Screen.height / 2f) * metresPerPixel;
        world.y = 0f;
        return world;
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

    // On the open large map each pin on the screen has its image centred on the point that shows its place; the others have none.
    private void UpdatePins()
    {
        m_pins.RemoveAll(pin => pin == null);
        float pixelsPerMetre = Screen.height / (m_largeZoom * WorldSize);
        foreach (PinData pin in m_pins)
        {
            Vector3 d = (pin.m_pos - m_mapCenter) * pixelsPerMetre;
            Vector2 at = new Vector2(Screen.width / 2f + d.x, Screen.height / 2f + d.z);
            if (m_mode != MapMode.Large || at.x < 0f || at.y < 0f || at.x > Screen.width || at.y > Screen.height)
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = UiParts.Part("pin", m_largeRoot.transform, Vector2.zero, at, new Vector2(32f, 32f), typeof(Image));
                pin.m_uiElement.pivot = new Vector2(0.5f, 0.5f);
                pin.m_iconElement = pin.m_uiElement.GetComponent<Image>();
            }
            pin.m_uiElement.anchoredPosition = at;
            pin.m_iconElement.sprite = pin.m_icon;
        }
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
