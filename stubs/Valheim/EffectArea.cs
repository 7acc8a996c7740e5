// Stand-in for the game's own assemblies: EffectArea, a sphere around something (a fire, a workbench) with a kind, such as
// the player's base.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 1
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;
    public float m_radius = 10f;

    public virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius) return area;
        }
        return null;
    }
}
