// Stand-in for the game's own assemblies: Fireplace, a fire that burns fuel kept in its networked state. A new fire
// starts with its start fuel, and using it adds one of its fuel items from the user's inventory.
using UnityEngine;

public class Fireplace : MonoBehaviour, Interactable, Hoverable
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
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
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
        if (hold || user == null || m_fuelItem == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        float fuel = GetFuel();
        if (fuel + 1f > m_maxFuel || user.GetInventory().CountItems(fuelName) < 1)
        {
            return false;
        }
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
