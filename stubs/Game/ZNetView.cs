// Stand-in for the game's network view (the link between an object and its ZDO): plain, lets
// the plug-in run; not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Gives its object a ZDO when it wakes and registers it with the ZNetScene; routes the calls
// made to its ZDO to the handlers registered here.
public class ZNetView : MonoBehaviour
{
    // Stand-in only: the call target meaning every peer.
    public const long Everybody = 0L;

    // Stand-in only: a ZDO for the next ZNetView that wakes to take (cleared when taken).
    public static ZDO m_initZDO;

    // The handlers of each view, kept outside the component so a copied object never shares them.
    private static readonly ConditionalWeakTable<ZNetView, Dictionary<int, Delegate>> s_functions =
        new ConditionalWeakTable<ZNetView, Dictionary<int, Delegate>>();

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null) return;
            string prefab = gameObject.name.Replace("(Clone)", "").Trim();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        }
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() { return m_zdo; }

    // True while the view has a ZDO that the world still holds.
    public bool IsValid()
    {
        return m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    }

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // Stand-in only: handlers for calls made to this view's ZDO, keyed by the name's stable hash.
    public void Register(string name, Action<long> f) { Handlers()[name.GetStableHashCode()] = f; }

    public void Register<T>(string name, Action<long, T> f) { Handlers()[name.GetStableHashCode()] = f; }

    public void Register<T, U>(string name, Action<long, T, U> f) { Handlers()[name.GetStableHashCode()] = f; }

    // Stand-in only: a call to this view's handler on that peer (Everybody: on all).
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, args);
    }

    // Stand-in only: a call to this view's handler on the peer that owns the ZDO.
    public void InvokeRPC(string method, params object[] args)
    {
        if (m_zdo == null) return;
        InvokeRPC(m_zdo.GetOwner(), method, args);
    }

    // A routed call for this view's ZDO reaches its handler here.
    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (Handlers().TryGetValue(data.m_methodHash, out Delegate f)) ZRoutedRpc.Call(f, data);
    }

    private Dictionary<int, Delegate> Handlers()
    {
        return s_functions.GetValue(this, v => new Dictionary<int, Delegate>());
    }
}
