// Stand-in for the game's ZRoutedRpc: RPCs by name that, with one peer, reach the handlers registered here at once.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    private static ZRoutedRpc s_instance;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    public ZRoutedRpc()
    {
        s_instance = this;
    }

    public static ZRoutedRpc instance => s_instance;

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RpcMethod rpc))
        {
            rpc.Invoke(ZDOMan.GetSessionID(), parameters);
        }
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    internal void Shutdown()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}
