// Stand-in for the game's own assemblies: Humanoid, a character that carries an inventory and equips items in its slots;
// a worn item's equip effect is on the body while it is worn.
using UnityEngine;

/// <summary>
/// Keeps a creature's inventory and the items worn in its slots. EquipItem puts an item in the slot
/// its type names, first taking off whatever held that slot; UnequipItem clears every slot that
/// holds the item and removes the item's equip status effect. In Start, a creature that is not a
/// player adds its default items to the inventory and equips them. HideHandItems parks the hand
/// items and ShowHandItems equips them again. StartAttack clones the current weapon's attack, and
/// Update runs it until it ends.
/// </summary>
public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public string m_beardItem = "";
    public string m_hairItem = "";

    // each body its own bag, not saved with its prefab
    [System.NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public float m_blockTimer = 9999f;
    public bool m_blocking;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    // A creature takes up what its body carries by default: each item goes to its inventory and is equipped, a bow in its hands
    // and arrows as its ammo, so its attacks are the weapon's.
    public override void Start()
    {
        base.Start();
        if (IsPlayer()) return;
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = m_inventory.AddItem(prefab, prefab.GetComponent<ItemDrop>().m_itemData.m_stack);
            if (item != null) EquipItem(item, false);
        }
    }

    // An attack lasts its duration.
    public override void Update()
    {
        base.Update();
        if (m_currentAttack != null && !m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
    }

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }
    public override bool InAttack() { return m_currentAttack != null; }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    // The item goes to the slot its type names; whatever held that slot is taken off first. Its equip effect goes on the body.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.m_statusEffects.Remove(m_seman.GetStatusEffect(item.m_shared.m_equipStatusEffect.NameHash()));
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
    }

    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        UnequipItem(m_rightItem, true);
        UnequipItem(m_leftItem, true);
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, true);
        if (left != null) EquipItem(left, true);
    }

    // Using an item equips it, or takes it off when it is already worn; a consumable is eaten or drunk.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else if (IsItemEquiped(item)) UnequipItem(item, true);
        else EquipItem(item, true);
    }

    // Only a player eats or drinks.
    protected virtual void ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        if (autoequip && drop.m_itemData.m_equipped) EquipItem(drop.m_itemData, true);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        // each attack its own copy of the weapon's, so two bodies with one kind of weapon attack apart
        m_currentAttack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        m_currentAttack.Start(this, weapon);
        return true;
    }

    public bool IsBlocking()
    {
        return m_blocking;
    }

    public bool BlockAttack(HitData hit, Character attacker)
    {
        return IsBlocking() && hit.m_blockable;
    }

    public bool IsDrawingBow()
    {
        return m_currentAttack != null && GetCurrentWeapon() != null && GetCurrentWeapon().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
    }

    public float GetAttackDrawPercentage()
    {
        return IsDrawingBow() ? m_currentAttack.GetDrawPercentage() : 0f;
    }
}
