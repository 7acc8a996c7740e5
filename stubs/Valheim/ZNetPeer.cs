// Stand-in for the game's own assemblies: ZNetPeer, one remote player connected to this machine.
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID;

    public ZNetPeer(ISocket socket, long uid)
    {
        m_socket = socket;
        m_uid = uid;
    }

    public bool IsReady()
    {
        return m_uid != 0L;
    }
}
