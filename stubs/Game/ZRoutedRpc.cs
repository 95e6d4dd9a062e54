// Stand-in for the game's routed remote calls: plain, lets the plug-in run; not the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

// Remote calls by name between sessions. The arguments are serialized into a ZPackage; a call
// for this process is routed and handled here, a call for another peer waits in the Outbox.
public class ZRoutedRpc
{
    // One call on its way.
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
        // Stand-in only: the method's name, for reading the Outbox.
        public string m_method;
    }

    public static ZRoutedRpc instance { get; private set; }

    // Stand-in only: the calls sent to other peers, oldest first.
    public readonly List<RoutedRPCData> Outbox = new List<RoutedRPCData>();

    private const long Everybody = 0L;

    private readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private static long s_msgCounter;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) { Add(name, f); }

    public void Register<T>(string name, Action<long, T> f) { Add(name, f); }

    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f); }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f); }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { Add(name, f); }

    private void Add(string name, Delegate f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    // To the server: handled here when this process is the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(m_server ? ZDOMan.GetSessionID() : ZNet.ServerPeerID, ZDOID.None, methodName, parameters);
    }

    // To a peer: 0 is everybody (here and every peer), this session's id is here.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    // Stand-in only: to the handler that a ZNetView registered for that ZDO.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = NextMsgID(ZDOMan.GetSessionID()),
            m_senderPeerID = ZDOMan.GetSessionID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_method = methodName,
            m_parameters = Serialize(parameters ?? new object[0])
        };
        RouteRPC(data);
    }

    // Stand-in only: a call from that peer to this process arrives.
    public void Deliver(long sender, string method, params object[] args)
    {
        var data = new RoutedRPCData
        {
            m_msgID = NextMsgID(sender),
            m_senderPeerID = sender,
            m_targetPeerID = ZDOMan.GetSessionID(),
            m_targetZDO = ZDOID.None,
            m_methodHash = method.GetStableHashCode(),
            m_method = method,
            m_parameters = Serialize(args ?? new object[0])
        };
        HandleRoutedRPC(data);
    }

    // Sends a call on: to the Outbox for the other peers, and to HandleRoutedRPC for this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData data)
    {
        long self = ZDOMan.GetSessionID();
        if (data.m_targetPeerID != self) Outbox.Add(data);
        if (data.m_targetPeerID == self || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    // Runs a call here: the arguments are read back by the handler's parameter types, and the
    // handler is called with the sender's id first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Delegate f)) Call(f, data);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null || ZNetScene.instance == null) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }

    private static long NextMsgID(long sender)
    {
        return (sender << 32) + ++s_msgCounter;
    }

    // Calls a handler with the sender's id and the arguments read from a fresh copy of the package.
    internal static void Call(Delegate f, RoutedRPCData data)
    {
        ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
        var pkg = new ZPackage(data.m_parameters.GetArray());
        var args = new object[ps.Length];
        args[0] = data.m_senderPeerID;
        for (int i = 1; i < ps.Length; i++) args[i] = Read(pkg, ps[i].ParameterType);
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    // A package to read, holding the arguments in order.
    private static ZPackage Serialize(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case null: throw new ArgumentException("a routed call cannot carry null");
                default: throw new ArgumentException("a routed call cannot carry a " + p.GetType().Name);
            }
        }
        return new ZPackage(pkg.GetArray());
    }

    private static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException("a routed call cannot carry a " + type.Name);
    }

    // ZNet's OnDestroy ends the session's calls.
    internal static void ShutDown()
    {
        instance = null;
    }
}
