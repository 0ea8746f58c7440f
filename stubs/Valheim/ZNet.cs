// Stand-in for the game's ZNet: the one peer, server of its world, owner of the network time and of the ZDOs.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;
    private static World s_world;

    private double m_netTime;
    private Vector3 m_referencePosition;
    private long m_uid;
    private ZDOMan m_zdoMan;

    public static ZNet instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        m_uid = Utils.GenerateUID();
        m_zdoMan = new ZDOMan(m_uid);
    }

    private void Update()
    {
        // Net time only counts up from frame time; nothing receives it from a server, unlike a
        // client in the game.
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        m_zdoMan.Shutdown();
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static void SetWorld(World world)
    {
        s_world = world;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }

    public void SetNetTime(double time)
    {
        m_netTime = time;
    }
}
