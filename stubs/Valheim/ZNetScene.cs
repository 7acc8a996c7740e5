// Stand-in for the game's own assemblies: ZNetScene, the prefabs the world can spawn (by name and by name hash) and the
// networked objects alive in the scene, made from their ZDOs near the player.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_hadInstance = new HashSet<ZDO>();
    private const float CreateDistance = 128f;

    public virtual void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        CreateObjects();
        RemoveObjects();
    }

    // A ZDO near the player that never had an object here gets one, made from its prefab; objects go only as callers destroy them.
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        Vector3 near = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
            : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        foreach (ZDO zdo in ZDOMan.instance.GetObjects())
        {
            if (m_hadInstance.Contains(zdo) || Vector3.Distance(zdo.GetPosition(), near) > CreateDistance) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.m_initZDO = null; }
        }
    }

    public void RemoveObjects()
    {
        foreach (ZDO zdo in new List<ZDO>(m_instances.Keys))
        {
            if (m_instances[zdo] == null) m_instances.Remove(zdo);
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    public GameObject SpawnObject(Vector3 pos, Quaternion rot, GameObject prefab)
    {
        return Instantiate(prefab, pos, rot);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        ZNetView view;
        return zdo != null && m_instances.TryGetValue(zdo, out view) ? view : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
        m_hadInstance.Add(zdo);
    }

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>
    /// Always true in this stub; the game's own check waits until the zones around the point are
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point)
    {
        return true;
    }
}
