// Stand-in for the game's own assemblies: PrivateArea, a ward that keeps others out of the area around it. Wards
// are listed; each is owned by the player id in its networked state and covers a radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);
    }

    private bool IsPermitted(long playerID)
    {
        return m_nview.GetZDO().GetLong("creator", 0L) == playerID;
    }

    // True when no enabled ward of another player covers the point.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && area.IsEnabled() && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.IsPermitted(playerID))
            {
                return false;
            }
        }
        return true;
    }
}
