using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Worldgate;
using Xunit;

namespace Worldgate.Tests
{
    public class ServerTests
    {
        // A world whose first pass is over (so later portals are stamped owned and private).
        private static void Start()
        {
            World.Start();
            Loop.Seconds(1f);
        }

        // One re-apply pass (they come every 5 s).
        private static void Pass() => Loop.Seconds(5f);

        // Another player joins; their peer id.
        private static long Join(string name, float x, float z) =>
            World.Zdo(GameWorld.Join(name, new Vector3(x, 0f, z)).GetComponent<ZNetView>()).m_uid.UserID;

        private static string IdOf(long peer) =>
            ZNet.instance.GetPlayerList().Find(p => p.m_characterID.UserID == peer).m_userInfo.m_id.ToString();

        // The server's answers to a peer, by method, oldest first.
        private static List<ZPackage> Sent(long peer, string method) => ZRoutedRpc.instance.Outbox
            .Where(d => d.m_targetPeerID == peer && d.m_method == method)
            .Select(d => new ZPackage(d.m_parameters.GetArray())).ToList();

        private static string LastRefusal(long peer) => Sent(peer, Net.Refused).LastOrDefault()?.ReadString();

        private static void Remove(TeleportWorld tw)
        {
            ZDOMan.instance.DestroyZDO(World.Zdo(tw));
            Object.Destroy(tw.gameObject);
            Loop.Step();
        }
    }
}
