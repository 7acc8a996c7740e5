// Stand-in for the game's own assemblies: ZNet, the network session. This machine is the server of a local world with one
// player and no remote peers; it makes the networked-object table (ZDOMan) and the remote-call router (ZRoutedRpc).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;

    private static long s_uid;
    private static ConnectionStatus s_connectionStatus = ConnectionStatus.None;

    public bool m_openServer;
    public bool m_dedicated;
    // False makes this machine a client of the world (a test plays one); a client's server is its first peer.
    public bool m_isServer = true;
    public string m_worldName = "World";
    public long m_worldUID;
    public double m_netTime;
    public double m_lastSaveTime;
    public List<string> m_adminList = new List<string>();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private Vector3 m_referencePosition;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        s_uid = NewID();
        m_worldUID = NewID();
        m_zdoMan = new ZDOMan(s_uid);
        m_routedRpc = new ZRoutedRpc(s_uid);
        s_connectionStatus = ConnectionStatus.Connected;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
    }

    // The world lives in memory only; saving notes the time it was asked for.
    public void Save(bool sync)
    {
        m_lastSaveTime = m_netTime;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        s_connectionStatus = ConnectionStatus.None;
    }

    private static long NewID()
    {
        long id = 0L;
        System.Random random = new System.Random();
        while (id == 0L) id = random.NextInt64(1L, long.MaxValue);
        return id;
    }

    public static long GetUID() { return s_uid; }
    public static ConnectionStatus GetConnectionStatus() { return s_connectionStatus; }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_dedicated; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public int GetPeerConnections() { return m_peers.Count; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid) return peer;
        }
        return null;
    }

    public List<PlayerInfo> GetPlayerList()
    {
        m_players.Clear();
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            m_players.Add(new PlayerInfo { m_name = player.GetPlayerName(), m_host = "", m_characterID = player.GetZDOID(), m_position = player.transform.position });
        }
        return m_players;
    }

    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    public string GetWorldName() { return m_worldName; }
    public long GetWorldUID() { return m_worldUID; }
    public double GetTimeSeconds() { return m_netTime; }
    public DateTime GetTime() { return new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks); }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
}
