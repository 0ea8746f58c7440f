// Stand-in for the game's ZDOMan: makes, finds and destroys the ZDOs of the one peer.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    private static ZDOMan s_instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_instance = this;
    }

    public static ZDOMan instance => s_instance;

    public static long GetSessionID()
    {
        return s_instance != null ? s_instance.m_sessionID : 0L;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(uid, position, prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        // The ZDO is dropped on this peer only, unlike the game's ZDOMan, which also records the
        // removal to send to other peers.
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    internal void Shutdown()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}
