using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    // Whether a jump through one of our Portals may happen is decided by the server, which knows
    // where every peer is. The answer goes back to the one who asked, and on their machine the
    // jump is then carried out. Peers near the destination are told that someone is arriving.
    //
    // ownership  a Portal at either end that the traveller may not use: refused
    // range      the server's idea of where the peer is must be at the Portal
    // closed     the world's global key that closes portal travel: refused
    //
    // A server that does not answer in time is taken not to run this check: from then on travel
    // goes on as usual without asking.
    internal static class Travel
    {
        public const string Ask = "WG_Travel", Answer = "WG_TravelResult", Arriving = "WG_Arriving";
        private const float AnswerTimeout = 1.5f;
        private const float ApprovalLife = 3f;
        /// <summary>
        /// Portal ID mapped to the Time.time until which its approval is fresh.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> approved = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Portals asked about with no answer yet, each with the number of its ask; at most one ask
        /// per portal is in flight.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> pending = new Dictionary<ZDOID, int>();
        private static int asks;
        // a jump already under way, not to be asked about again before it happens
        private static readonly HashSet<ZDOID> leading = new HashSet<ZDOID>();
        private static readonly FieldInfo NView = AccessTools.Field(typeof(TeleportWorld), "m_nview");
        // against flooding: a second ask from the same player inside a second is answered with a no
        private static readonly Dictionary<long, float> lastAsk = new Dictionary<long, float>();
        private const float ServerRange = 15f;
        private const float Lead = 1f;
        private const float LeadNoDive = 0.6f;
        private const float ArrivalRange = 120f;
        private const float PreviewSeconds = 3.2f;
        private static bool serverSilent;

        public static void Register()
        {
            ZRoutedRpc.instance.Register<ZDOID>(Ask, OnAsk);
            ZRoutedRpc.instance.Register<ZDOID, bool, string>(Answer, OnAnswer);
            ZRoutedRpc.instance.Register<ZDOID, Vector3, long>(Arriving, OnArriving);
        }

        public static void Reset()
        {
            approved.Clear();
            pending.Clear();
            leading.Clear();
            lastAsk.Clear();
            serverSilent = false;
        }

        // on the server: the verdict for the asking peer, and on approval the arrival announced
        private static void OnAsk(long sender, ZDOID portal)
        {
            if (!ZNet.instance.IsServer()) return;
            float now = Time.realtimeSinceStartup;
            // Answered with an empty reason, so the client shows no message. Only accepted asks
            // restart the one-second window.
            if (lastAsk.TryGetValue(sender, out float last) && now - last < 1f)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, portal, false, "");
                return;
            }
            lastAsk[sender] = now;
            string why = Verdict(sender, portal);
            if (why != null)
                Plugin.Log.LogInfo("Portal Network refused a jump from peer " + sender + ": " + why);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, portal, why == null, why ?? "");
            // Arrivals are announced only for approved jumps.
            if (why == null) Announce(sender, portal);
        }

        // every other peer near the destination is told who is arriving and from where
        private static void Announce(long traveller, ZDOID srcId)
        {
            ZDO src = ZDOMan.instance.GetZDO(srcId);
            ZDO dest = src == null ? null : ZDOMan.instance.GetZDO(
                src.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (dest == null) return;
            long who = Access.WhoIs(traveller).PlayerId;
            // Nearby peers are measured against the destination Portal's position.
            Vector3 from = dest.GetPosition();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_uid == traveller || Vector3.Distance(p.m_refPos, from) > ArrivalRange) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, Arriving, dest.m_uid, src.GetPosition(), who);
            }
            // a listen server's own player is not among the peers
            if (ZNet.instance.IsDedicated() || traveller == ZDOMan.GetSessionID()) return;
            Player near = Player.m_localPlayer;
            if (near != null && Vector3.Distance(near.transform.position, from) <= ArrivalRange)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), Arriving, dest.m_uid, src.GetPosition(), who);
        }

        // the other side of Announce: the destination's vortex opens for the arrival, and the
        // Portal is held for the traveller for a moment
        private static void OnArriving(long sender, ZDOID dest, Vector3 from, long traveller)
        {
            // Only announcements from the server count. A destination not loaded on this machine
            // is left alone.
            if (!Menu.FromServer(sender) || ZNetScene.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(dest);
            ZNetView v = z == null ? null : ZNetScene.instance.FindInstance(z);
            TeleportWorld tw = v == null ? null : v.GetComponent<TeleportWorld>();
            Vortex vx = tw == null ? null : tw.GetComponentInChildren<Vortex>(true);
            if (vx == null) return;
            vx.OpenForArrival(from, PreviewSeconds);
            ArrivalLock.Expect(dest, traveller, PreviewSeconds);
        }

        private static string Verdict(long sender, ZDOID portal)
        {
            ZDO d = ZDOMan.instance.GetZDO(portal);
            if (d == null) return "t_gone";
            // The host's own player is not a peer, so its position is not checked here.
            if (sender != ZDOMan.GetSessionID())
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || Vector3.Distance(peer.m_refPos, d.GetPosition()) > ServerRange)
                    return "t_not_at";
            }
            Access.Who who = Access.WhoIs(sender);
            if (!Access.CanUse(d, who)) return "t_not_shared";
            ZDOID pairId = d.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (pairId == ZDOID.None) return "t_no_dest";
            ZDO dest = ZDOMan.instance.GetZDO(pairId);
            if (dest == null) return "t_dest_gone";
            if (!Access.CanUse(dest, who)) return "t_dest_private";
            // The world-wide closure is checked last, after every per-Portal reason.
            return ZoneSystem.instance.GetGlobalKey(GlobalKeys.PortalCantTravel) ? "t_closed" : null;
        }

        // Whether the game's own jump may go ahead now. With the server check on, a jump goes
        // ahead only on a fresh approval; otherwise the server is asked and the jump waits.
        public static bool BeforeJump(TeleportWorld portal, Player player)
        {
            if (ArrivalLock.Blocks(portal)) return false;
            // With the check off, after the server has gone silent, or without a network, the
            // game's jump goes ahead unasked.
            if (!Rules.ServerTravelCheck || serverSilent || ZNet.instance == null) return true;
            ZDO z = (NView?.GetValue(portal) as ZNetView)?.GetZDO();
            if (z == null) return true;
            ZDOID id = z.m_uid;
            if (approved.TryGetValue(id, out float until))
            {
                // An approval is used up whether fresh or stale. A stale one falls through to a
                // new ask.
                approved.Remove(id);
                if (Time.time < until) return true;     // a fresh answer: exactly one jump
            }
            // A jump already scheduled by TeleportAfter is not asked about again.
            if (leading.Contains(id)) return false;
            if (pending.ContainsKey(id)) return false;
            pending[id] = ++asks;
            ZRoutedRpc.instance.InvokeRoutedRPC(Ask, id);
            Plugin.Instance.StartCoroutine(Timeout(portal, player, id, asks));
            // The game's jump is held back here. OnAnswer or Timeout starts it again later.
            return false;
        }

        // an answer that never came is not a refusal: the jump happens, this client stops asking
        private static IEnumerator Timeout(TeleportWorld portal, Player player, ZDOID id, int ask)
        {
            yield return new WaitForSeconds(AnswerTimeout);
            // OnAnswer removes the entry, so a missing entry, or one of a later ask, means the
            // answer came first.
            if (!pending.TryGetValue(id, out int current) || current != ask) yield break;      // it was answered
            pending.Remove(id);
            serverSilent = true;
            Plugin.Log.LogInfo("Portal Network: no answer from the server about travel; using vanilla travel from here on.");
            if (portal != null && player != null)
            {
                approved[id] = Time.time + ApprovalLife;
                portal.Teleport(player);
            }
        }

        private static void OnAnswer(long sender, ZDOID portal, bool ok, string reason)
        {
            // only the server's answer counts
            if (!(ZNet.instance.IsServer() ? sender == ZDOMan.GetSessionID()
                    : ZNet.instance.GetServerPeer() is ZNetPeer sp && sp.m_uid == sender)) return;
            // An answer arriving after the timeout is ignored.
            if (!pending.Remove(portal)) return;        // nothing asked for it: already timed out
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!ok)
            {
                if (reason.Length > 0) player.Message(MessageHud.MessageType.Center, Tr.T(reason));
                return;
            }
            ZDO z = ZDOMan.instance.GetZDO(portal);
            ZNetView v = z == null ? null : ZNetScene.instance.FindInstance(z);
            TeleportWorld tw = v == null ? null : v.GetComponent<TeleportWorld>();
            if (tw == null) return;
            // Fresh for ApprovalLife plus Lead, 3 + 1 = 4 seconds. It is still valid when
            // TeleportAfter jumps after at most Lead seconds.
            approved[portal] = Time.time + ApprovalLife + Lead;
            // with a dive under way the jump waits for it, otherwise only a short moment
            bool dived = Dive.Begin(tw, player, true);
            // Marks the jump as under way, so BeforeJump does not ask again during the wait.
            leading.Add(portal);
            Plugin.Instance.StartCoroutine(TeleportAfter(tw, player, portal, dived ? Lead : LeadNoDive));
        }

        // the jump itself, a moment after the approval; if it can no longer happen the dive stops
        private static IEnumerator TeleportAfter(TeleportWorld tw, Player player, ZDOID portal, float lead)
        {
            yield return new WaitForSeconds(lead);
            // Cleared whether or not the jump can still happen.
            leading.Remove(portal);
            if (tw != null && player != null && !player.IsDead()) tw.Teleport(player);
            else Dive.Abort();
        }
    }

    // The game's jump asks the travel check first.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class CheckBeforeJump
    {
        private static bool Prefix(TeleportWorld __instance, Player player) => Travel.BeforeJump(__instance, player);
    }
}
