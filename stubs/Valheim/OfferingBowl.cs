// Stand-in for the game's own assemblies: OfferingBowl, a boss altar: the item and count it takes and the boss it calls.
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Interactable
{
    public string m_name = "Altar";

    public ItemDrop m_bossItem;

    public int m_bossItems = 1;

    public GameObject m_bossPrefab;

    public string GetHoverText()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    // Calling the boss is a game rule and is not rebuilt: an offering is not taken.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
