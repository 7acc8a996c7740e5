// Stand-in for the game's own assemblies: ZRoutedRpc, remote calls by name. With no network every call is delivered to the
// handler registered on this machine, which is the server.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    private long m_id;

    public ZRoutedRpc(long id)
    {
        instance = this;
        m_id = id;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Action<long, object[]> f;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out f)) f(m_id, parameters ?? new object[0]);
    }

    // A package arrives as a fresh copy read from its start, as one sent over the wire would.
    private static T Arg<T>(object[] args, int index)
    {
        object value = index < args.Length ? args[index] : null;
        if (value is ZPackage pkg) value = new ZPackage(pkg.GetArray());
        return value == null ? default(T) : (T)value;
    }
}
