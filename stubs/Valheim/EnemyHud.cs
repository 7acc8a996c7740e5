// Stand-in for the game's own assemblies: EnemyHud, the name plates and health bars over creatures.
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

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

    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    // Plates of creatures that are gone are dropped; no plate is drawn.
    private void UpdateHuds(Player player, float dt)
    {
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> hud in m_huds)
        {
            if (hud.Key == null)
            {
                gone.Add(hud.Key);
            }
        }
        foreach (Character character in gone)
        {
            m_huds.Remove(character);
        }
    }
}
