// Stand-in for the game's own assemblies: VisEquipment, which items a character shows on its body (by item name hash).
// Nothing is drawn; the hashes and attach points are kept.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;
    public Vector3 m_hairColor = Vector3.one;
    public int m_modelIndex;
    public string m_helmetItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_rightItem = "";
    public string m_leftItem = "";
    public int m_leftItemVariant;
    public string m_shoulderItem = "";
    public int m_shoulderItemVariant;
    public string m_hairItem = "";
    public string m_beardItem = "";

    private GameObject m_helmetItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    private int m_currentHelmetItemHash;
    private int m_currentHairItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentShoulderItemVariant;

    public virtual void Update()
    {
        UpdateEquipmentVisuals();
    }

    public void UpdateEquipmentVisuals()
    {
        if (m_helmetItemInstance == null && m_currentHelmetItemHash == 0) return;
        if (m_currentHelmetItemHash == 0) m_helmetItemInstance = null;
    }

    public bool SetHelmetEquipped(int hash, int hairHash)
    {
        // Only the hashes are kept here; the game also swaps the attached item objects when they
        // change.
        if (m_currentHelmetItemHash == hash && m_currentHairItemHash == hairHash) return false;
        m_currentHelmetItemHash = hash;
        m_currentHairItemHash = hairHash;
        return true;
    }

    public bool SetShoulderEquipped(int hash, int variant)
    {
        if (m_currentShoulderItemHash == hash && m_currentShoulderItemVariant == variant) return false;
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
        return true;
    }

    public void SetModel(int index) { m_modelIndex = index; }
    public void SetHelmetItem(string name) { m_helmetItem = name; }
    public void SetChestItem(string name) { m_chestItem = name; }
    public void SetLegItem(string name) { m_legItem = name; }
    public void SetRightItem(string name) { m_rightItem = name; }
    public void SetHairItem(string name) { m_hairItem = name; }
    public void SetBeardItem(string name) { m_beardItem = name; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name;
        m_leftItemVariant = variant;
    }

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name;
        m_shoulderItemVariant = variant;
    }
}
