// Stand-in for the game's ZNetView: ties a GameObject to its ZDO and delivers its RPCs to the handlers registered on it.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake creates a fresh ZDO and hands it to ZNetScene when there is one, whereas the game's
/// ZNetView takes over an existing ZDO when ZNetScene builds the object for one. InvokeRPC runs the
/// local handler at once instead of routing the call over the network.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_syncInitialScale;

    [NonSerialized]
    private ZDO m_zdo;
    [NonSerialized]
    private Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    private void Awake()
    {
        if (m_forceDisableInit || ZNet.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Set("persistent", m_persistent);
        if (m_syncInitialScale)
        {
            m_zdo.Set("scale", transform.localScale);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        // One peer: whether aimed at everybody or at a peer id, the call reaches this peer's handler.
        if (m_functions.TryGetValue(method.GetStableHashCode(), out RpcMethod rpc))
        {
            rpc.Invoke(ZDOMan.GetSessionID(), parameters);
        }
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }
}
