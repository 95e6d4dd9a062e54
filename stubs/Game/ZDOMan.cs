// Stand-in for the game's networked object manager: plain, lets the plug-in run; not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Keeps this session's ZDOs by id, lists the portals and, on the server, pairs unconnected
// portals of equal tag now and then, as the game does.
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    // The local session id; ZNet sets it when it wakes.
    internal static long s_sessionID = ZNet.HostSessionID;

    // How often the portals are paired when nothing asks for it sooner.
    private const float PortalInterval = 2f;
    // How many ZDOs one GetAllZDOsWithPrefabIterative call walks.
    private const int IterativeChunk = 64;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_objects = new List<ZDO>();
    private uint m_nextUid = 1;
    private bool m_portalsDirty;
    private float m_lastPortalPass = float.MinValue;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    // Stand-in only: a new ZDO for a prefab at a spot, made and owned by this session (or by the
    // given peer, for another player's objects).
    public ZDO CreateNewZDO(Vector3 position, int prefabHash, long owner = 0L)
    {
        long user = owner != 0L ? owner : s_sessionID;
        var zdo = new ZDO(new ZDOID(user, m_nextUid++), prefabHash, position, user);
        m_objectsByID[zdo.m_uid] = zdo;
        m_objects.Add(zdo);
        return zdo;
    }

    // Stand-in only: the ZDO is gone from the world.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_objects.Remove(zdo);
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Every ZDO whose prefab is one of the game's portals, in the order they were made.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        if (Game.instance == null) return list;
        foreach (ZDO zdo in m_objects)
        {
            if (Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) list.Add(zdo);
        }
        return list;
    }

    // Walks a part of the ZDOs per call, adding those of that prefab; true once all are walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = System.Math.Min(index + IterativeChunk, m_objects.Count);
        for (; index < end; index++)
        {
            if (m_objects[index].GetPrefab() == hash) zdos.Add(m_objects[index]);
        }
        return index >= m_objects.Count;
    }

    // There is no wire here: every ZDO already sits in this one process.
    public void ForceSendZDO(ZDOID id)
    {
    }

    // The portals are paired again on the next frame.
    public void SetDirtyPortals()
    {
        m_portalsDirty = true;
    }

    // Called from ZNet.Update: the server pairs the portals every 2 s, or at once when dirty.
    internal void Update()
    {
        if (!m_portalsDirty && Time.time - m_lastPortalPass < PortalInterval) return;
        m_portalsDirty = false;
        m_lastPortalPass = Time.time;
        if (ZNet.instance != null && ZNet.instance.IsServer()) ConnectPortals();
    }

    // The game's own pairing: a connection to a ZDO that is gone is cleared, then two unconnected
    // portals with the same non-empty tag are connected to each other. The list comes from
    // GetPortalList, so whatever filters it decides which portals take part.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConnectPortals()
    {
        List<ZDO> portals = GetPortalList();
        long me = GetSessionID();
        foreach (ZDO zdo in portals)
        {
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (target.IsNone() || GetZDO(target) != null) continue;
            zdo.SetOwner(me);
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            ForceSendZDO(zdo.m_uid);
        }
        foreach (ZDO zdo in portals)
        {
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            if (tag.Length == 0) continue;
            foreach (ZDO other in portals)
            {
                if (other == zdo || other.GetString(ZDOVars.s_tag, "") != tag) continue;
                if (!other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
                zdo.SetOwner(me);
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
                other.SetOwner(me);
                other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
                ForceSendZDO(zdo.m_uid);
                ForceSendZDO(other.m_uid);
                break;
            }
        }
    }

    // ZNet's OnDestroy ends the session's manager.
    internal static void ShutDown()
    {
        instance = null;
    }
}
