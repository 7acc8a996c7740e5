// Stand-in for the game's own assemblies: ObjectDB, the item prefabs, recipes and status effects the game knows, found by
// name and by name hash.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the item prefabs, recipes and status effects the game knows. Awake and CopyOtherDB rebuild
/// the lookups by name hash and by shared item data. GetItemPrefab by name hashes the name first.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    public virtual void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        GameObject item;
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect statusEffect in m_StatusEffects)
        {
            if (statusEffect.NameHash() == nameHash) return statusEffect;
        }
        return null;
    }
}
