// Stand-in only: starts and ends a world the way the game does, for the host example and the
// tests. Plain, lets the plug-in run; not the game.
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameWorld
{
    // The local player's name.
    public const string PlayerName = "Ada";

    private static bool s_running;
    private static long s_nextPeer = 100L;

    // A player's id (as kept in its ZDO), from its session's id.
    public static long PlayerIdOf(long sessionID) => 100000L + sessionID;

    // Creates the world in the game's order, with the local player at the origin. A client
    // world has a server peer; a listen host is the server itself.
    public static void Start(bool asClient = false, string worldName = "Test")
    {
        if (s_running) Stop();
        s_running = true;
        s_nextPeer = 100L;

        ZNet.StartAsClient = asClient;
        ZNet.SetWorld(worldName);
        GameObject net = new GameObject("_NetSceneRoot");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();

        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        Localization.instance.SetupLanguage();
        main.AddComponent<EnvMan>();
        new WorldGenerator();
        main.AddComponent<ZoneSystem>();

        GameObject gui = new GameObject("_GUI", typeof(RectTransform));
        gui.AddComponent<GuiScaler>();
        Child(gui, "Minimap").AddComponent<Minimap>();
        GameObject hud = Child(gui, "Hud");
        hud.AddComponent<Hud>();
        Child(hud, "HotKeyBar").AddComponent<HotkeyBar>();
        Child(gui, "MessageHud").AddComponent<MessageHud>();
        Child(gui, "TextInput").AddComponent<TextInput>();

        GameObject cam = new GameObject("_GameCamera");
        cam.tag = "MainCamera";
        Camera camera = cam.AddComponent<Camera>();
        camera.fieldOfView = 65f;
        GameObject skyObject = Child(cam, "SkyCamera");
        Camera sky = skyObject.AddComponent<Camera>();
        sky.fieldOfView = 65f;
        cam.AddComponent<GameCamera>().m_skyCamera = sky;

        Child(gui, "Console").AddComponent<Console>();

        // The first frame: every Start runs (the game's among them), then the player spawns.
        Loop.Step();
        SpawnLocalPlayer();
        Loop.Step();
    }

    // Ends the world: the scene is unloaded and the game's static instances reset.
    public static void Stop()
    {
        s_running = false;
        Loop.UnloadScene();
        Player.m_localPlayer = null;
        Character.GetAllCharacters().Clear();
        Player.GetAllPlayers().Clear();
        Game.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        EnvMan.instance = null;
        ZoneSystem.instance = null;
        Minimap.instance = null;
        Hud.instance = null;
        MessageHud.instance = null;
        WorldGenerator.ResetInstance();
        Localization.ResetInstance();
        ZInput.SetGamepad(false);
        ZNet.StartAsClient = false;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void SpawnLocalPlayer()
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetIdentity(PlayerIdOf(ZDOMan.GetSessionID()), PlayerName);
        Player.m_localPlayer = player;
        ZNet.instance.SetLocalPlayer(go.GetComponent<ZNetView>().GetZDO().m_uid, PlayerName,
            PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
    }

    // Another player joins: a peer, and its player object with its own ZDO.
    public static Player Join(string name, Vector3 pos)
    {
        long uid = s_nextPeer++;
        PlatformUserID id = new PlatformUserID("Steam_" + (1000L + uid));
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, "Player".GetStableHashCode(), uid);
        zdo.Set(ZDOVars.s_playerID, PlayerIdOf(uid));
        zdo.Set("playerName", name);
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity);
        ZNet.instance.AddPeer(uid, name, id, pos, zdo.m_uid);
        return go.GetComponent<Player>();
    }

    // Places a piece as a player would: built, then credited to its creator (the local player
    // unless another id is given). A ward is switched on by its creator at once.
    public static GameObject Build(string prefabName, Vector3 pos, Quaternion rot, long creatorID = 0L)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null) throw new ArgumentException("No prefab named " + prefabName);
        GameObject go = Object.Instantiate(prefab, pos, rot);
        long creator = creatorID != 0L ? creatorID : Player.m_localPlayer.GetPlayerID();
        Piece piece = go.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(creator);
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && go.GetComponent<PrivateArea>() != null) zdo.Set(ZDOVars.s_enabled, true);
        return go;
    }

    // A tamed creature that follows the local player, standing at the spot.
    public static Character AddFollower(Vector3 pos)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Companion"), pos, Quaternion.identity);
        Character character = go.GetComponent<Character>();
        character.SetTamed(true);
        go.GetComponent<MonsterAI>().SetFollowTarget(Player.m_localPlayer.gameObject);
        return character;
    }

    // Puts an item (by prefab name, e.g. "CopperOre") into the local player's inventory.
    public static void GiveItem(string itemName)
    {
        Player.m_localPlayer.m_inventory.Add(itemName);
    }

    // Where the player with this id stands in the world's player history (-1 if not there).
    internal static int PlayerHistoryIndex(long playerID)
    {
        List<ZNet.CrossNetworkUserInfo> history = ZNet.World?.m_playerHistory;
        if (history == null) return -1;
        string platformID = null;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null || p.GetPlayerID() != playerID) continue;
            if (p == Player.m_localPlayer)
            {
                platformID = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
                break;
            }
            ZDOID character = p.GetComponent<ZNetView>().GetZDO().m_uid;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID == character) platformID = info.m_userInfo.m_id.ToString();
            }
            break;
        }
        if (platformID == null) return -1;
        for (int i = 0; i < history.Count; i++)
        {
            if (history[i].m_id.ToString() == platformID) return i;
        }
        return -1;
    }
}
