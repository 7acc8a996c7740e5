// Stand-in for the game's own assemblies: ZDOMan, the table of networked objects on this machine; made by ZNet.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    // With no peers there is nothing to send or receive.
    public void Update(float dt)
    {
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            if (zdo.GetOwner() == 0L) zdo.SetOwner(s_sessionID);
        }
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        // the object goes at the end of the frame, as the engine's Destroy does
        if (view != null) EngineLoop.ScheduleDestroy(view.gameObject, Time.time);
    }

    internal List<ZDO> GetObjects()
    {
        return new List<ZDO>(m_objectsByID.Values);
    }
}
