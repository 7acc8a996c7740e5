// Stand-in for the game's own assemblies: ItemDrop, an item lying in the world until its time is up, and ItemData, one stack of an item
// (stack, quality, durability, custom data, and the data all items of that kind share).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps one item lying in the world. Each drop adds itself to a shared list on Awake and leaves it
/// when destroyed. When no drop prefab is set, it looks its prefab up in ObjectDB by its own
/// object's name. It is destroyed once its despawn time has passed. DropItem spawns a drop from the
/// item's prefab, gives it a clone of the item stack with the amount applied, and writes that stack
/// to the networked object through Save.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Shoulder,
            Utility,
            Tool,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trophie = Trophy
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public int m_toolTier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public string m_ammoType = "";
            public float m_aiAttackInterval = 2f;
            public float m_movementModifier;
            public float m_swimStaminaModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos = Vector2i.zero;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        internal float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damages = m_shared.m_damages;
            if (m_quality > 1) damages.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damages;
        }

        public string GetDecoratedName(string colorOverride = null)
        {
            string name = Localization.instance.Localize(m_shared.m_name);
            return colorOverride != null ? "<color=" + colorOverride + ">" + name + "</color>" : name;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, stackOverride);
        }

        // The description; a food's adds the health and stamina (and eitr) it gives and how long it lasts.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int stackOverride = -1)
        {
            // Only the description and the food values are given here; the game's own tooltip also
            // lists values such as weight and durability.
            string text = Localization.instance.Localize(item.m_shared.m_description);
            SharedData shared = item.m_shared;
            if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return text;
            text += (text.Length > 0 ? "\n" : "") + "Health: " + Mathf.RoundToInt(shared.m_food) + "\nStamina: " + Mathf.RoundToInt(shared.m_foodStamina);
            if (shared.m_foodEitr > 0f) text += "\nEitr: " + Mathf.RoundToInt(shared.m_foodEitr);
            return text + "\nDuration: " + Mathf.CeilToInt(shared.m_foodBurnTime / 60f) + "m";
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    public float m_despawnTime = 3600f;

    public float m_spawnTime;

    private ZNetView m_nview;

    public virtual void Awake()
    {
        s_instances.Add(this);
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    public virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public virtual void Update()
    {
        if (Time.time - m_spawnTime > m_despawnTime) TimedDestruction();
    }

    // A drop that has lain in the world past its time is destroyed.
    public void TimedDestruction()
    {
        // This stub destroys a drop once its time is up, with no other check; the game's own
        // ItemDrop keeps drops that lie inside a base or near a player.
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // The item's stack, quality and custom data go to its networked object.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int index = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_" + index, pair.Key);
            zdo.Set("data__" + index, pair.Value);
            index++;
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }
}
