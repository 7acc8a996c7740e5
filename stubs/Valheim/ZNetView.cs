// Stand-in for the game's own assemblies: ZNetView, the link between a scene object and its networked state (ZDO).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    public bool m_persistent;

    private ZDO m_zdo;

    public virtual void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // an object the scene makes for a ZDO takes that ZDO
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.m_persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public virtual void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null) m_zdo.Set("scale", scale);
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}
