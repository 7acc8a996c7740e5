// Stand-in for the game's own assemblies: BaseAI, a creature's mind: its target, whom it follows, whether it is alerted.
// No decision rule of the game is rebuilt; it holds what it is told.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;

    protected Character m_character;
    protected Character m_targetCreature;
    protected GameObject m_follow;
    protected bool m_alerted;
    protected bool m_huntPlayer;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public virtual void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        return true;
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        if (a.IsTamed() && b.GetFaction() == Character.Faction.Players) return false;
        if (b.IsTamed() && a.GetFaction() == Character.Faction.Players) return false;
        return a.GetFaction() != b.GetFaction();
    }

    public Character GetTargetCreature() { return m_targetCreature; }
    public bool IsAlerted() { return m_alerted; }

    public void Alert()
    {
        m_alerted = true;
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    public virtual void SetTarget(Character target)
    {
        m_targetCreature = target;
    }

    public virtual void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }
}
