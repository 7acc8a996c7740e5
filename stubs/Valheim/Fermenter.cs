// Stand-in for the game's own assemblies: Fermenter, a barrel that turns one item into another over time.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reports a barrel's state from its networked content and start time: Empty without content, Ready
/// once elapsed seconds exceed the duration, else Fermenting; Exposed is never returned here.
/// </summary>
public class Fermenter : MonoBehaviour
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermenter";

    public float m_fermentationDuration = 2400f;

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private string GetContent()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("Content", "") : "";
    }

    private double GetFermentationTime()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return -1.0;
        }
        long start = m_nview.GetZDO().GetLong("StartTime", 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    private Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent()))
        {
            return Status.Empty;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetStatus() + ")";
    }
}
