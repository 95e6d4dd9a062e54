// Stand-in for the game's network session (ZNet), its peers and its world record: plain, lets
// the plug-in run; not the game.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

// The session: a listen host (the server, with a local player) by default, or a client with a
// server peer. Its Awake makes the session's ZDOMan and ZRoutedRpc, as the game's does.
public class ZNet : MonoBehaviour
{
    // A player in the session.
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    // A player's platform id and names.
    public struct CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
        public string m_displayName;
        public string m_serverAssignedDisplayName;
    }

    // Stand-in only: the session ids this stand-in uses.
    public const long HostSessionID = 1L;
    public const long ServerPeerID = 1L;
    public const long ClientSessionID = 2L;

    // Stand-in only: read in Awake; true makes this process a client of a server peer.
    public static bool StartAsClient;

    public static ZNet instance { get; private set; }

    public static WorldInfo World { get; private set; }

    // Stand-in only: the platform ids of the admins.
    public List<string> m_adminList = new List<string>();

    private bool m_isServer;
    private List<ZNetPeer> m_peers;
    private Dictionary<long, PlayerInfo> m_peerPlayers;
    private bool m_hasLocalPlayer;
    private PlayerInfo m_localPlayer;

    // Stand-in only: the world being played, with a fresh player history.
    public static void SetWorld(string name)
    {
        World = new WorldInfo(name);
    }

    private void Awake()
    {
        instance = this;
        m_isServer = !StartAsClient;
        m_peers = new List<ZNetPeer>();
        m_peerPlayers = new Dictionary<long, PlayerInfo>();
        m_hasLocalPlayer = false;
        if (World == null) SetWorld("World");
        ZDOMan.s_sessionID = m_isServer ? HostSessionID : ClientSessionID;
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
        if (!m_isServer) m_peers.Add(new ZNetPeer(ServerPeerID, Vector3.zero));
    }

    private void Update()
    {
        ZDOMan.instance?.Update();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.ShutDown();
        ZRoutedRpc.ShutDown();
    }

    public bool IsServer() { return m_isServer; }

    // A listen host or a client runs a local player, so this process is never a dedicated server.
    public bool IsDedicated() { return false; }

    public string GetWorldName() { return World?.m_name; }

    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    public bool LocalPlayerIsAdminOrHost()
    {
        return IsServer() || IsAdmin(PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
    }

    public List<ZNetPeer> GetPeers() { return new List<ZNetPeer>(m_peers); }

    public int GetPeerConnections() { return m_peers.Count; }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    // The peer that is the server; none on the server itself.
    public ZNetPeer GetServerPeer()
    {
        return m_isServer ? null : GetPeer(ServerPeerID);
    }

    // The local player first, then the players of the peers.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (m_hasLocalPlayer) list.Add(m_localPlayer);
        foreach (ZNetPeer peer in m_peers)
        {
            if (m_peerPlayers.TryGetValue(peer.m_uid, out PlayerInfo info)) list.Add(info);
        }
        return list;
    }

    // Stand-in only: the local player's character is in the world.
    public void SetLocalPlayer(ZDOID characterID, string name, PlatformUserID id)
    {
        m_localPlayer = MakePlayer(characterID, name, id);
        m_hasLocalPlayer = true;
        Remember(m_localPlayer.m_userInfo);
    }

    // Stand-in only: another player joins (or, with a known uid, their record is brought up to date).
    public ZNetPeer AddPeer(long uid, string name, PlatformUserID id, Vector3 refPos, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null)
        {
            peer = new ZNetPeer(uid, refPos);
            m_peers.Add(peer);
        }
        peer.m_refPos = refPos;
        PlayerInfo info = MakePlayer(characterID, name, id);
        m_peerPlayers[uid] = info;
        Remember(info.m_userInfo);
        return peer;
    }

    private static PlayerInfo MakePlayer(ZDOID characterID, string name, PlatformUserID id)
    {
        return new PlayerInfo
        {
            m_name = name,
            m_characterID = characterID,
            m_userInfo = new CrossNetworkUserInfo { m_id = id, m_displayName = name, m_serverAssignedDisplayName = name }
        };
    }

    // The world's player history holds everyone who has played in it, once per platform id.
    private static void Remember(CrossNetworkUserInfo user)
    {
        if (World == null) return;
        int at = World.m_playerHistory.FindIndex(u => u.m_id.ToString() == user.m_id.ToString());
        if (at >= 0) World.m_playerHistory[at] = user;
        else World.m_playerHistory.Add(user);
    }
}

// A connected peer: its session id and where it is.
public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;

    internal ZNetPeer(long uid, Vector3 refPos)
    {
        m_uid = uid;
        m_refPos = refPos;
    }
}

// A world: its name and everyone who has played in it.
public class WorldInfo
{
    public string m_name;
    public readonly List<ZNet.CrossNetworkUserInfo> m_playerHistory = new List<ZNet.CrossNetworkUserInfo>();

    internal WorldInfo(string name)
    {
        m_name = name;
    }
}
