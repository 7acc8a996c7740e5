// Stand-in for the game's own assemblies: CookingStation, a cooking rack or oven: slots whose item and cook time are
// kept in its networked state.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "CookingStation";

    public bool m_requireFire = true;

    public bool m_canOvercookItems = true;

    public Transform[] m_slots = new Transform[0];

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // A fire is not looked for: a station that needs one counts as lit.
    private bool IsFireLit()
    {
        return true;
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        itemName = "";
        cookedTime = 0f;
        status = Status.NotDone;
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    public string GetHoverText()
    {
        return m_name;
    }
}
