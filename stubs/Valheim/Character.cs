// Stand-in for the game's own assemblies: Character, every living creature and the player. Holds its state in fields; a creature's
// body turns toward where it looks, a grounded body's flat velocity goes toward its move direction times its speed at its
// acceleration (a push on it dies out), a hit's damage of each type is scaled by the body's modifier for it (Weak 1.5,
// VeryWeak 2, Resistant 0.5, VeryResistant 0.25, Immune and Ignore 0), and its maximum health is its base health times its
// level (a whole creature stays whole); no other movement, combat or animation rule of the game is rebuilt.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;
    public Transform m_head;

    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_flyTurnSpeed = 12f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 2f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;

    public ZNetView m_nview;
    public SEMan m_seman;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Rigidbody m_body;
    public BaseAI m_baseAI;
    public HitData m_lastHit;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;
    public bool m_run;
    public bool m_groundContact;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude = -10000f;
    public float m_waterLevel = -10000f;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_dead;
    public float m_radius = 0.5f;
    public bool m_flying;

    // not a number until set: a dead character's health is below 0
    private float m_currentHealth = float.NaN;
    private float m_maxHealth = -1f;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        // the eye turns on its own; a creature's body follows its look, which starts where the body faces
        if (m_eye == null) (m_eye = new GameObject("EyePos").transform).SetParent(transform, false);
        if (m_head == null) m_head = transform;
        if (!IsPlayer()) m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
    }

    public virtual void Start()
    {
        if (m_maxHealth < 0f) SetMaxHealth(m_health);
        if (float.IsNaN(m_currentHealth)) m_currentHealth = GetMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        // on the ground while something solid is just under the feet; a falling body looks as far as it would fall this step
        float fall = m_body != null && !m_body.isKinematic && m_body.linearVelocity.y < 0f ? 0.1f - m_body.linearVelocity.y * dt : 0f;
        bool below = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit ground, Mathf.Max(0.3f, fall), -1, QueryTriggerInteraction.Ignore);
        m_groundContact = below && ground.distance <= 0.3f;
        // a falling body stands on the ground it would pass this step
        if (fall > 0f && below && ground.distance <= fall)
        {
            m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
            transform.position = new Vector3(transform.position.x, ground.point.y, transform.position.z);
            m_groundContact = true;
        }
        // a grounded body's flat velocity goes toward its move direction times its speed (its run speed when running), gaining or losing
        // at most its speed times its acceleration each second: a push on it, such as a lunge, dies out
        if (m_groundContact && m_body != null && !m_body.isKinematic)
        {
            float speed = m_run ? m_runSpeed : m_speed;
            Vector3 v = m_body.linearVelocity, flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), m_moveDir * speed, speed * m_acceleration * dt);
            m_body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
        }
        m_waterLevel = Floating.GetLiquidLevel(transform.position);
        if (InWater()) UpdateSwimming(dt);
        // a creature's body turns toward its look at its turn speed
        if (!IsPlayer()) transform.rotation = Quaternion.RotateTowards(transform.rotation, m_lookYaw, m_turnSpeed * dt);
        UpdateEyeRotation();
    }

    public virtual void UpdateSwimming(float dt)
    {
        m_currentVel = m_moveDir * m_swimSpeed;
    }

    public virtual void UpdateDebugFly(float dt)
    {
        m_currentVel = m_moveDir * (m_run ? m_flyFastSpeed : m_flySlowSpeed);
    }

    public virtual void UpdateEyeRotation()
    {
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public virtual bool IsPlayer() { return false; }
    public virtual bool IsBoss() { return m_boss; }
    public virtual bool IsDead() { return m_dead; }
    public Faction GetFaction() { return m_faction; }
    public BaseAI GetBaseAI() { return m_baseAI; }
    public SEMan GetSEMan() { return m_seman; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public bool IsOwner() { return m_nview != null && m_nview.IsValid() && m_nview.IsOwner(); }
    public virtual bool InAttack() { return false; }
    public bool InWater() { return m_waterLevel > transform.position.y; }
    public bool IsSwimming() { return InWater() && m_waterLevel - transform.position.y > m_swimDepth; }
    public bool IsOnGround() { return m_groundContact; }
    public bool IsRunning() { return m_run; }
    public Vector3 GetVelocity() { return m_currentVel; }
    public Vector3 GetLookDir() { return m_eye.rotation * Vector3.forward; }
    public Vector3 GetEyePoint() { return m_eye.position; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }

    public void SetLookDir(Vector3 dir)
    {
        m_lookYaw = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
        m_lookPitch = -System.MathF.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public int GetLevel() { return m_level; }
    public float GetRadius() { return m_radius; }
    public long GetOwner() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L; }

    // A creature's maximum health goes with its level, keeping what scaled it before; a whole creature stays whole.
    public virtual void SetLevel(int level)
    {
        float max = GetMaxHealth();
        if (!IsPlayer() && level != m_level) SetMaxHealth(max * level / m_level);
        if (m_currentHealth >= max) m_currentHealth = GetMaxHealth();
        m_level = level;
    }

    public bool IsTamed() { return m_tamed; }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    // Before Start the character is whole: its health is its maximum, and that is m_health until set.
    public float GetHealth() { return float.IsNaN(m_currentHealth) ? GetMaxHealth() : m_currentHealth; }

    public virtual void SetHealth(float health)
    {
        m_currentHealth = Mathf.Min(health, GetMaxHealth());
    }

    public float GetMaxHealth() { return m_maxHealth < 0f ? m_health : m_maxHealth; }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
    }

    public float GetHealthPercentage()
    {
        return GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        SetHealth(GetHealth() + hp);
    }

    public virtual float GetMaxEitr() { return 0f; }
    public virtual float GetStealthFactor() { return 1f; }
    public float GetNoiseRange() { return 0f; }

    public HitData.DamageModifier GetDamageModifier(HitData.DamageType type)
    {
        switch (type)
        {
            case HitData.DamageType.Blunt: return m_damageModifiers.m_blunt;
            case HitData.DamageType.Slash: return m_damageModifiers.m_slash;
            case HitData.DamageType.Pierce: return m_damageModifiers.m_pierce;
            case HitData.DamageType.Chop: return m_damageModifiers.m_chop;
            case HitData.DamageType.Pickaxe: return m_damageModifiers.m_pickaxe;
            case HitData.DamageType.Fire: return m_damageModifiers.m_fire;
            case HitData.DamageType.Frost: return m_damageModifiers.m_frost;
            case HitData.DamageType.Lightning: return m_damageModifiers.m_lightning;
            case HitData.DamageType.Poison: return m_damageModifiers.m_poison;
            case HitData.DamageType.Spirit: return m_damageModifiers.m_spirit;
            default: return HitData.DamageModifier.Normal;
        }
    }

    public virtual void Damage(HitData hit)
    {
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        // after the patches that change the hit or the body's modifiers, each type is scaled by its modifier
        HitData.DamageModifiers m = m_damageModifiers;
        ref HitData.DamageTypes d = ref hit.m_damage;
        d.m_blunt *= Factor(m.m_blunt); d.m_slash *= Factor(m.m_slash); d.m_pierce *= Factor(m.m_pierce); d.m_chop *= Factor(m.m_chop);
        d.m_pickaxe *= Factor(m.m_pickaxe); d.m_fire *= Factor(m.m_fire); d.m_frost *= Factor(m.m_frost);
        d.m_lightning *= Factor(m.m_lightning); d.m_poison *= Factor(m.m_poison); d.m_spirit *= Factor(m.m_spirit);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    // by the modifier's place: Normal 1, Resistant 0.5, Weak 1.5, VeryWeak 2, VeryResistant 0.25, Immune 0, Ignore 0
    static readonly float[] s_factors = { 1f, 0.5f, 1.5f, 2f, 0.25f, 0f, 0f };
    static float Factor(HitData.DamageModifier mod) { return s_factors[(int)mod]; }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        SetHealth(GetHealth() - hit.GetTotalDamage());
        OnDamaged(hit);
        // OnDeath marks the death itself, so a patch that skips it leaves the character alive
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public virtual void OnDamaged(HitData hit)
    {
        m_lastHit = hit;
    }

    // A creature drops its loot and is gone; a player stays to be spawned again.
    public virtual void OnDeath()
    {
        m_dead = true;
        GameObject[] made = m_deathEffects.Create(transform.position, transform.rotation);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        // a body among the death effects takes the drops
        Ragdoll body = System.Array.Find(made, go => go.GetComponent<Ragdoll>() != null)?.GetComponent<Ragdoll>();
        if (drop != null && body != null) body.Setup(drop);
        if (drop != null) drop.OnDeath();
        // a boss's fall is the world's: its key is set
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (IsPlayer()) return;
        // like the engine's Destroy, the creature goes at the end of the frame: OnDeath's patches still see it
        if (m_nview != null && m_nview.IsValid() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
        EngineLoop.ScheduleDestroy(gameObject, Time.time);
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_currentVel = forceDirection;
    }

    // Only the local player's messages reach the screen.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool important = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public virtual string GetHoverText() { return Localization.instance.Localize(m_name); }
    public virtual string GetHoverName() { return Localization.instance.Localize(m_name); }
}
