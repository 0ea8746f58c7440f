// Stand-in helper for the game's RPC method wrappers: holds one registered handler and calls it with converted arguments.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

internal class RpcMethod
{
    private readonly Delegate m_action;
    private readonly ParameterInfo[] m_parameters;

    public RpcMethod(Delegate action)
    {
        m_action = action;
        m_parameters = action.Method.GetParameters();
    }

    public void Invoke(long sender, object[] args)
    {
        object[] call = new object[m_parameters.Length];
        call[0] = sender;
        for (int i = 1; i < m_parameters.Length; i++)
        {
            object arg = args != null && i - 1 < args.Length ? args[i - 1] : null;
            Type type = m_parameters[i].ParameterType;
            if (arg == null)
            {
                call[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            else if (type.IsInstanceOfType(arg))
            {
                call[i] = arg;
            }
            else
            {
                call[i] = Convert.ChangeType(arg, type);
            }
        }
        try
        {
            m_action.DynamicInvoke(call);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
