// Stand-in for the game's own assemblies: EnemyHud, the name plates and health bars over creatures. Its canvas holds a
// boss's plate (its bar at the top of the screen) while the boss is alive within show distance of the local player, and
// the plate of the creature the local player looks at while it does; each plate's name is its creature's hover name.
// Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public Text m_name;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    public float m_maxShowDistance = 30f;

    private RectTransform m_hudRoot;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        m_hudRoot = UiParts.Canvas(gameObject);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    // A boss near the player, and the creature the player looks at, get their plate; plates of creatures that are gone, dead,
    // far or (but for bosses) no longer looked at are dropped. The plates shown take their creature's name.
    private void UpdateHuds(Player player, float dt)
    {
        Character hovered = player != null ? player.GetHoverCreature() : null;
        if (player != null)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != null && character.IsBoss() && !m_huds.ContainsKey(character) && Near(player, character))
                {
                    Add(character, UiParts.Part("BossHud", m_hudRoot, new Vector2(0.5f, 1f), new Vector2(0f, -60f), new Vector2(600f, 40f), typeof(Image)).gameObject);
                }
            }
            if (hovered != null && !m_huds.ContainsKey(hovered) && Near(player, hovered))
            {
                Add(hovered, UiParts.Part("EnemyHud", m_hudRoot, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f), new Vector2(200f, 30f), typeof(Image)).gameObject);
            }
        }
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> hud in m_huds)
        {
            if (hud.Key == null || player == null || !Near(player, hud.Key) || !hud.Key.IsBoss() && hud.Key != hovered)
            {
                gone.Add(hud.Key);
            }
        }
        foreach (Character character in gone)
        {
            Destroy(m_huds[character].m_gui);
            m_huds.Remove(character);
        }
        foreach (HudData hud in m_huds.Values)
        {
            hud.m_name.text = hud.m_character.GetHoverName();
        }
    }

    private void Add(Character character, GameObject gui)
    {
        m_huds.Add(character, new HudData { m_character = character, m_gui = gui, m_name = UiParts.Whole("Name", gui.transform, typeof(Text)).GetComponent<Text>() });
    }

    private bool Near(Player player, Character character)
    {
        return !character.IsDead() && (character.transform.position - player.transform.position).sqrMagnitude <= m_maxShowDistance * m_maxShowDistance;
    }
}
