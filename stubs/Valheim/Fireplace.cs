// Stand-in for the game's own assemblies: Fireplace, a fire that burns fuel kept in its networked state.
using UnityEngine;

public class Fireplace : MonoBehaviour, Interactable
{
    public string m_name = "Fire";

    public float m_startFuel = 3f;

    public float m_maxFuel = 10f;

    public float m_secPerFuel = 3f;

    public ItemDrop m_fuelItem;

    public bool m_infiniteFuel;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateFireplace();
    }

    // Burning the fuel down over time is a game rule and is not rebuilt.
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
    }

    public float GetFuel()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return 0f;
        }
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    }

    public bool IsBurning()
    {
        return GetFuel() > 0f;
    }

    public string GetHoverText()
    {
        return m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + ")";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
