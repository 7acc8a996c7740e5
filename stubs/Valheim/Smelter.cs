// Stand-in for the game's own assemblies: Smelter, a smelter, kiln or windmill: what it turns into what, fuel and queue
// kept in its networked state.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";

    public ItemDrop m_fuelItem;

    public int m_fuelPerProduct = 4;

    public float m_secPerProduct = 10f;

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public Windmill m_windmill;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateSmelter();
    }

    // Smelting over time is a game rule and is not rebuilt.
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
    }

    private int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("queued", 0) : 0;
    }

    private float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    private float GetBakeTimer()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("bakeTimer", 0f) : 0f;
    }

    private string OnHoverAddOre()
    {
        return m_name + " (" + GetQueueSize() + ")";
    }

    private string OnHoverAddFuel()
    {
        return m_name + " (" + Mathf.CeilToInt(GetFuel()) + ")";
    }
}
