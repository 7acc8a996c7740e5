// Stand-in for the game's own assemblies: Player, the player character: stamina, eitr, foods, known things, placement, what it
// looks at, teleports and the custom data saved with the character. The first player made on this machine is the local one.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegen = 5f;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public EffectList m_drownEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public ParticleSystem m_breathParticles;
    public GameObject m_placementGhost;
    public GameObject m_visual;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public long m_playerID;
    public string m_playerName = "";
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_staminaRegenTimer;
    public float m_foodRegen;
    public bool m_debugFly;
    public bool m_teleporting;
    public float m_teleportTimer;
    public bool m_placeMode;
    public bool m_inDodge;
    public bool m_crouchToggled;
    public bool m_attached;
    public bool m_intro;
    public Vector3 m_lookDir = Vector3.forward;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public Ship m_standingOnShip;
    public CraftingStation m_currentStation;
    public readonly List<Food> m_foods = new List<Food>();
    public readonly HashSet<string> m_trophies = new HashSet<string>();
    public readonly List<string> m_knownRecipes = new List<string>();
    public readonly List<string> m_knownMaterial = new List<string>();
    public readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public readonly List<Heightmap.Biome> m_knownBiome = new List<Heightmap.Biome>();
    public readonly List<string> m_uniques = new List<string>();
    public readonly HashSet<string> m_shownTutorials = new HashSet<string>();

    // The player's own health before food: m_health as the player wakes. The mod writes m_health itself later.
    private float m_baseHealth;

    public override void Awake()
    {
        base.Awake();
        m_baseHealth = m_health;
        s_players.Add(this);
        m_faction = Faction.Players;
        if (GetComponent<Skills>() == null) gameObject.AddComponent<Skills>();
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null)
            {
                m_playerID = profile.GetPlayerID();
                m_playerName = profile.GetName();
            }
        }
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void Update()
    {
        base.Update();
        // the world loads around the living local player
        if (this == m_localPlayer && !IsDead() && ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
        if (this == m_localPlayer && TakeInput()) UpdatePlacement(false, Time.deltaTime);
        if (this == m_localPlayer) UpdateHover();
        UpdateTeleport(Time.deltaTime);
        UpdateFood();
        UpdateStats(Time.deltaTime);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_debugFly) UpdateDebugFly(Time.fixedDeltaTime);
    }

    public void LateUpdate()
    {
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public Skills GetSkills() { return GetComponent<Skills>(); }
    public float GetSkillFactor(Skills.SkillType skill) { return GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f; }
    public float GetSkillLevel(Skills.SkillType skill) { return GetSkills() != null ? GetSkills().GetSkillLevel(skill) : 0f; }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (GetSkills() != null) GetSkills().RaiseSkill(skill, value);
    }

    public List<Food> GetFoods() { return m_foods; }
    public GameObject GetHoverObject() { return m_hovering; }
    public Character GetHoverCreature() { return m_hoveringCreature; }
    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public bool InPlaceMode() { return m_placeMode; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InDodge() { return m_inDodge; }
    public bool IsSneaking() { return m_crouchToggled; }
    public bool IsAttached() { return m_attached; }
    public bool InIntro() { return m_intro; }
    public bool IsDebugFlying() { return m_debugFly; }
    public bool InInterior() { return transform.position.y > 3000f; }
    public bool HaveSeenTutorial(string name) { return m_shownTutorials.Contains(name); }
    public List<string> GetTrophies() { return new List<string>(m_trophies); }

    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public bool HaveStamina(float amount = 0f) { return m_stamina > amount; }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
    }

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    }

    public float GetEitr() { return m_eitr; }
    public override float GetMaxEitr() { return m_maxEitr; }

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);
    }

    // Each meal's time runs down, and the meal is gone at 0; the maximum health is the player's own plus what its foods give.
    public void UpdateFood()
    {
        float health = m_baseHealth;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= Time.deltaTime;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
            else health += m_foods[i].m_health;
        }
        SetMaxHealth(health);
    }

    // Stamina comes back after the regen delay, eitr and health (m_foodRegen a tick of ten seconds) all the time; the
    // status effects scale each.
    public void UpdateStats(float dt)
    {
        float staminaMultiplier = 1f, eitrMultiplier = 1f, healthMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        m_seman.ModifyHealthRegen(ref healthMultiplier);
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) AddStamina(m_staminaRegen * staminaMultiplier * dt);
        AddEitr(m_eitrRegen * eitrMultiplier * dt);
        if (!m_dead && m_foodRegen > 0f) Heal(m_foodRegen / 10f * healthMultiplier * dt, false);
    }

    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    public bool IsEncumbered() { return m_inventory.GetTotalWeight() > GetMaxCarryWeight(); }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null) armor += item.GetArmor();
        }
        return armor;
    }

    public override float GetStealthFactor() { return IsSneaking() ? 0.5f : 1f; }

    public void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) m_trophies.Add(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            if (!m_knownMaterial.Contains(item.m_shared.m_name)) m_knownMaterial.Add(item.m_shared.m_name);
        }
    }

    public bool TakeInput()
    {
        return !m_intro && !m_teleporting;
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_blocking = blockHold;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
        if (dodge) Dodge(movedir);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    public void Dodge(Vector3 dodgeDir)
    {
        if (!HaveStamina(m_dodgeStaminaUsage)) return;
        UseStamina(m_dodgeStaminaUsage);
        m_zanim.SetTrigger("dodge");
    }

    // The player is moved at once; a distant teleport is under way until the wait is over (below).
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        m_teleporting = distantTeleport;
        return true;
    }

    // A distant teleport lasts the fixed wait of two seconds and until the zone the player came to is loaded; the wait then starts
    // over from 0.
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f || ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(transform.position))) return;
        m_teleporting = false;
        m_teleportTimer = 0f;
    }

    // What the player looks at: the nearest collider on the camera's ray, other than the player's own, within reach of its eye, and
    // the creature it belongs to.
    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        if (camera == null) return;
        Transform view = camera.transform;
        Vector3 eye = m_eye != null ? m_eye.position : transform.position;
        RaycastHit nearest = default;
        float range = Vector3.Distance(view.position, eye) + m_maxInteractDistance;
        foreach (RaycastHit hit in Physics.RaycastAll(view.position, view.forward, range, -1, QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider.transform.IsChildOf(transform) && (nearest.collider == null || hit.distance < nearest.distance)) nearest = hit;
        }
        if (nearest.collider == null || Vector3.Distance(nearest.point, eye) > m_maxInteractDistance) return;
        m_hovering = nearest.collider.gameObject;
        m_hoveringCreature = nearest.collider.GetComponentInParent<Character>();
    }

    // Holding a tool with build pieces the player is in place mode: the ghost of the piece chosen from its table stands where that
    // piece would be built, and whether the bag can pay for it is asked each frame.
    public void UpdatePlacement(bool takeInput, float dt)
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        m_placeMode = table != null;
        GameObject selected = m_placeMode && table.m_pieces.Count > 0 ? table.m_pieces[Mathf.Clamp(table.m_selectedPiece, 0, table.m_pieces.Count - 1)] : null;
        if (m_placementGhost != null && (selected == null || m_placementGhost.name != selected.name))
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (selected == null) return;
        if (m_placementGhost == null) m_placementGhost = new GameObject(selected.name);
        m_placementGhost.transform.position = PlacePoint();
        m_placementGhost.transform.rotation = PlaceRotation();
        HaveRequirements(selected.GetComponent<Piece>(), RequirementMode.CanBuild);
    }

    private Vector3 PlacePoint() { return transform.position + m_lookDir * m_maxPlaceDistance; }
    private Quaternion PlaceRotation() { return Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z)); }

    // A piece the bag can pay for is built where the player looks, by this player, and its resources are taken from the bag.
    public bool PlacePiece(Piece piece)
    {
        if (piece == null || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        ZNetView built = Instantiate(piece.gameObject, PlacePoint(), PlaceRotation()).GetComponent<ZNetView>();
        if (built != null && built.IsValid()) built.GetZDO().Set("creator", m_playerID);
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    // CanBuild: the bag holds every resource; otherwise the player knows every resource.
    public bool HaveRequirements(Piece piece, Player.RequirementMode mode)
    {
        if (piece == null) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanBuild ? m_inventory.CountItems(name) < requirement.GetAmount(1) : !m_knownMaterial.Contains(name)) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // The bag holds every resource of the recipe at this quality (any one of them for a one-ingredient recipe); to
    // discover a recipe the player need only know its resources.
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel)
    {
        if (piece == null) return false;
        bool any = false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            bool have = discover ? m_knownMaterial.Contains(name) : m_inventory.CountItems(name) >= requirement.GetAmount(qualityLevel);
            if (have) any = true;
            else if (!piece.m_requireOnlyOneIngredient) return false;
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    // A consumable is refused while the effect it gives is still on.
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        return effect == null || m_seman.GetStatusEffect(effect.NameHash()) == null;
    }

    // What the player may take gives its meal (anew, if that food is still on) or its effect, and one goes from the stack.
    protected override void ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!CanConsumeItem(item)) return;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : shared.m_name;
            m_foods.RemoveAll(food => food.m_name == name);
            m_foods.Add(new Food { m_name = name, m_item = item, m_time = shared.m_foodBurnTime, m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr });
        }
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
    }

    // The first resource of the recipe the inventory holds enough of, and that amount.
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount)
    {
        extraAmount = 0;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            amount = requirement.GetAmount(qualityLevel);
            if (inventory.CountItems(name) < amount) continue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == name) return item;
            }
        }
        amount = 0;
        return null;
    }

    public override void OnDeath()
    {
        base.OnDeath();
        CreateTombStone();
    }

    // The inventory stays with the body; no tombstone object is made.
    public void CreateTombStone()
    {
        UnequipAllItems();
    }

    // The character has just come into the world, made new by the game; its pools are left as they are.
    public void OnSpawned(bool spawnValkyrie)
    {
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_maxStamina);
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        SetMaxHealth(pkg.ReadSingle());
        SetHealth(pkg.ReadSingle());
        m_maxStamina = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }
}
