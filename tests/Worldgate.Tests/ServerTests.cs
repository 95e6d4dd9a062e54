/*
 * Tests the server side of the portal network. This covers the access rules in Access (Why,
 * CanManage, CanRename, WhoIs) and the peer RPCs in Net for list, select, select-at and share,
 * each with its refusal reason. It also covers the periodic re-apply pass that keeps chosen links
 * against the game's tag pairing, first-sight stamping of owners, rename protection, the admin
 * console commands, the Harmony clash warning and per-peer throttles. Peers come from
 * GameWorld.Join, their calls are injected with ZRoutedRpc.Deliver and the server's answers are
 * read from Outbox. Loop moves time past the throttles and the five-second passes.
 */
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
            // Portals built after this second are stamped as owned and private instead of public.
            Loop.Seconds(1f);
        }

        // One re-apply pass (they come every 5 s).
        private static void Pass() => Loop.Seconds(5f);

        // Another player joins; their peer id.
        private static long Join(string name, float x, float z) =>
            GameWorld.Join(name, new Vector3(x, 0f, z)).GetComponent<ZNetView>().GetZDO().m_uid.UserID;

        /// <summary>
        /// The host's platform user id as a string, the same form Access keeps as owner ids.
        /// </summary>
        private static string HostId() => Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();

        /// <summary>
        /// Finds the peer in the player list by character user id. The result is the id string that
        /// share rows and the admin list use.
        /// </summary>
        private static string IdOf(long peer) =>
            ZNet.instance.GetPlayerList().Find(p => p.m_characterID.UserID == peer).m_userInfo.m_id.ToString();

        // The server's answers to a peer, by method, oldest first.
        private static List<ZPackage> Sent(long peer, string method) => ZRoutedRpc.instance.Outbox
            .Where(d => d.m_targetPeerID == peer && d.m_method == method)
            .Select(d => new ZPackage(d.m_parameters.GetArray())).ToList();

        /// <summary>
        /// The reason string of the newest refusal, or null when none was sent.
        /// </summary>
        private static string LastRefusal(long peer) => Sent(peer, Net.Refused).LastOrDefault()?.ReadString();

        // Each record of the last list the server sent to the peer: id, name, flags, share rows.
        private static List<(ZDOID id, string name, int flags, string shares)> ListFor(long peer)
        {
            // Asks for a fresh list and reads the latest reply. The reply holds the protocol
            // number, a string, a record count, then each record as a byte array. The unread
            // fields are skipped only to reach flags and shares.
            ZRoutedRpc.instance.Deliver(peer, Net.RequestList);
            var pkg = Sent(peer, Net.List).Last().ReadPackage();
            Assert.Equal(Net.Proto, pkg.ReadInt());
            pkg.ReadString();
            var list = new List<(ZDOID, string, int, string)>();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                var r = new ZPackage(pkg.ReadByteArray());
                ZDOID id = r.ReadZDOID(); string name = r.ReadString(); r.ReadString(); r.ReadVector3(); r.ReadZDOID();
                int flags = r.ReadInt(); r.ReadString();
                list.Add((id, name, flags, r.ReadString()));
            }
            return list;
        }

        [Fact]
        public void PeerListHoldsOnlyWhatItMayUseWithFlagsAndSharesForAManager()
        {
            Start();
            var a = World.Portal("Alpha", 0, 5);
            World.Portal("Beta", 0, -5);
            Pass();
            long bob = Join("Bob", 0, 8);
            // The portals are private to the host, so the newcomer's list is empty.
            Assert.Empty(ListFor(bob));
            // The host shares a by id and name, which is stored as the row "id|name".
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Share, World.Zdo(a).m_uid, Access.OpAddShare, IdOf(bob), "Bob");
            Loop.Seconds(1f);
            var only = Assert.Single(ListFor(bob));
            // The reason sits from bit 8 up and the low bits are 0. A peer who cannot manage gets
            // an empty share text.
            Assert.Equal(("Alpha", (int)Access.Reason.Shared << 8, ""), (only.name, only.flags, only.shares));
            ZNet.instance.m_adminList.Add(IdOf(bob));
            Loop.Seconds(1f);
            var all = ListFor(bob);
            Assert.Equal(2, all.Count);
            // As an admin the peer sees both portals. Reason Admin comes with low bits 1 and 16,
            // and a's share rows become visible.
            Assert.Equal((1 | 16 | (int)Access.Reason.Admin << 8, IdOf(bob) + "|Bob"), (all[0].flags, all[0].shares));
        }

        [Fact]
        public void PeerSelectSelectAtAndShareAreRefusedWithTheReason()
        {
            Start();
            var a = World.Portal("Alpha", 0, 5);
            var b = World.Portal("Beta", 0, -5);
            Pass();
            long bob = Join("Bob", 0, 8);
            ZDOID ia = World.Zdo(a).m_uid, ib = World.Zdo(b).m_uid;
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Share, ia, Access.OpAddShare, IdOf(bob), "Bob");
            // Waits a second to clear the throttle and sends the call. It returns the newest
            // refusal reason only if a new one arrived, otherwise null.
            string Ask(string method, params object[] args)
            {
                Loop.Seconds(1f);
                int before = Sent(bob, Net.Refused).Count;
                ZRoutedRpc.instance.Deliver(bob, method, args);
                return Sent(bob, Net.Refused).Count > before ? LastRefusal(bob) : null;
            }
            // Only a is shared, so pairing in either direction gets r_noaccess. An unknown id, a
            // portal pointing at itself, or a point with no portal gets r_gone. Share ops by a
            // non-owner get r_notowner.
            Assert.Equal("r_noaccess", Ask(Net.Select, ia, ib));
            Assert.Equal("r_noaccess", Ask(Net.Select, ib, ia));
            Assert.Equal("r_gone", Ask(Net.Select, new ZDOID(7, 777), ia));
            Assert.Equal("r_gone", Ask(Net.Select, ia, ia));
            Assert.Equal("r_gone", Ask(Net.SelectAt, ia, new Vector3(50, 0, 50)));
            Assert.Equal("r_noaccess", Ask(Net.SelectAt, ia, World.Zdo(b).GetPosition()));
            Assert.Equal("r_notowner", Ask(Net.Share, ia, Access.OpPublic, "1", ""));
            // Once b is shared as well, the select passes and a's portal connection points at b.
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Share, ib, Access.OpAddShare, IdOf(bob), "Bob");
            Assert.Null(Ask(Net.Select, ia, ib));
            Assert.Equal(ib, World.Zdo(a).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            // The peer is now 25 m from a. Select and share both get r_far, where the share was
            // refused as r_notowner before, so distance is checked ahead of ownership.
            Player.GetAllPlayers().Find(p => p.GetPlayerName() == "Bob").transform.position = new Vector3(0, 0, 30);
            Assert.Equal("r_far", Ask(Net.Select, ia, ZDOID.None));
            Assert.Equal("r_far", Ask(Net.Share, ia, Access.OpPublic, "1", ""));
            Assert.False(Access.IsPublic(World.Zdo(a)));
        }

        private static ZDOID Target(TeleportWorld tw) => World.Zdo(tw).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        [Fact]
        public void ReapplyKeepsChosenPairsCutsPlainOnesAndHidesThemFromTheGamesPairing()
        {
            Start();
            var a = World.Portal("Home", 0, 5);
            var b = World.Portal("Home", 0, -5);
            var c = World.Portal("Far", 40, 0);
            Loop.Seconds(3f);
            // a and b share the tag Home, so within 3 s the game pairs them.
            Assert.Equal(World.Zdo(b).m_uid, Target(a)); // the game pairs equal tags
            World.Link(a, c);
            Pass();
            Loop.Seconds(3f);
            Assert.Equal(World.Zdo(c).m_uid, Target(a));
            Assert.Equal(ZDOID.None, Target(b)); // a plain portal pointing at a chosen one is cut
            // a's connection is forced back to b, and c is replaced by a new portal at the same
            // spot. The pass points a at whichever portal now stands at the stored target.
            World.Zdo(a).SetConnection(ZDOExtraData.ConnectionType.Portal, World.Zdo(b).m_uid);
            Remove(c);
            var c2 = World.Portal("Far", 40, 0);
            Pass();
            Assert.Equal(World.Zdo(c2).m_uid, Target(a)); // the portal now at the stored target
            Remove(c2);
            Pass();
            Pass();
            // With the target gone, the selection lasts through two passes and is dropped on the
            // third. Until then b stays cut.
            Assert.Equal(1, World.Zdo(a).GetInt(Plugin.SelKey, 0));
            Assert.Equal(ZDOID.None, Target(b)); // the game's pairing never saw the chosen one lose its target
            Pass();
            Assert.Equal(0, World.Zdo(a).GetInt(Plugin.SelKey, 0));
            Assert.Equal(World.Zdo(b).m_uid, Target(a)); // unlinked, so the game's pairing has it again
        }

        [Fact]
        public void FirstSightStampsOwnersAndNameSharesGetAnIdOnceTheNameIsKnown()
        {
            // No one-second wait here, so this portal exists before the first pass. It is stamped
            // with the host as owner, public and legacy.
            World.Start();
            var old = World.Portal("Old", 0, 5);
            Loop.Seconds(1f);
            var z = World.Zdo(old);
            Assert.Equal((HostId(), GameWorld.PlayerName, true, true),
                (Access.OwnerId(z), Access.OwnerName(z), Access.IsPublic(z), Access.IsLegacy(z)));
            long bob = Join("Bob", 0, 8);
            Join("Cy", 0, 9);
            // Two joined players whose names differ only in case.
            Join("cy", 0, 10);
            var bobs = World.Zdo(GameWorld.Build(HousingPiece.PrefabName, new Vector3(5, 0, 5), Quaternion.identity,
                GameWorld.PlayerIdOf(bob)).GetComponent<TeleportWorld>());
            // Builder id 424242 belongs to no joined player.
            var stray = World.Zdo(GameWorld.Build(HousingPiece.PrefabName, new Vector3(9, 0, 5), Quaternion.identity,
                424242L).GetComponent<TeleportWorld>());
            var mine = World.Zdo(World.Portal("Mine", -5, 5));
            foreach (string name in new[] { "BOB", "Cy", "Dee" })
            {
                // Shares added with a name and no id. After the pass, "BOB" picks up the id of the
                // player named Bob. "Cy" matches both case-variant players and stays without an
                // id. "Dee" has not joined and also stays without one.
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Share, mine.m_uid, Access.OpAddShare, "", name);
                Loop.Seconds(0.5f);
            }
            Pass();
            Assert.Equal((IdOf(bob), "Bob", false, false),
                (Access.OwnerId(bobs), Access.OwnerName(bobs), Access.IsPublic(bobs), Access.IsLegacy(bobs)));
            // A portal with an unknown builder gets an empty owner id, stays public and is not
            // legacy.
            Assert.Equal(("", true, false), (Access.OwnerId(stray), Access.IsPublic(stray), Access.IsLegacy(stray)));
            Assert.False(Access.IsPublic(mine));
            Assert.Equal(IdOf(bob) + "|BOB\n|Cy\n|Dee", mine.GetString(Access.ShareKey, ""));
            Assert.Equal(Access.Reason.Mine, Access.Why(bobs, Access.WhoIs(bob)));
        }

        // A peer renames a portal; sent to everybody, the server routes the call on and runs it.
        private static void PeerRename(long peer, TeleportWorld tw, string tag)
        {
            // The parameters are the new tag and the peer's id.
            var args = new ZPackage();
            args.Write(tag);
            args.Write(IdOf(peer));
            var d = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = tag.GetStableHashCode(), m_senderPeerID = peer, m_targetZDO = World.Zdo(tw).m_uid,
                m_methodHash = "RPC_SetTag".GetStableHashCode(), m_method = "RPC_SetTag", m_parameters = new ZPackage(args.GetArray())
            };
            // The private RouteRPC and HandleRoutedRPC are called through reflection, so one call
            // goes through both the routing and the local handling of a peer's rename.
            foreach (string m in new[] { "RouteRPC", "HandleRoutedRPC" })
                AccessTools.Method(typeof(ZRoutedRpc), m).Invoke(ZRoutedRpc.instance, new object[] { d });
        }

        [Fact]
        public void PeerWithoutRenameRightsCannotRenameAnOwnedPortalAndIsToldOnce()
        {
            Start();
            var owned = World.Portal("Owned", 0, 5);
            var open = GameWorld.Build(HousingPiece.PrefabName, new Vector3(0, 0, -5), Quaternion.identity, 424242L)
                .GetComponent<TeleportWorld>(); // no known builder: unowned and public
            Pass();
            long bob = Join("Bob", 0, 8);
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Share, World.Zdo(owned).m_uid, Access.OpAddShare, IdOf(bob), "Bob");
            PeerRename(bob, owned, "Bobville");
            Assert.Equal("Owned", owned.GetText());
            // A share without ownership does not allow renaming. Each attempt yields exactly one
            // refusal, even though the call passes both routing and handling.
            Assert.Equal(new[] { "r_notowner" }, Sent(bob, Net.Refused).Select(p => p.ReadString()));
            PeerRename(bob, owned, "Bobtown");
            Assert.Equal(2, Sent(bob, Net.Refused).Count);
            // The unowned, public portal is renamed freely and nothing is refused.
            PeerRename(bob, open, "Bobs");
            Assert.Equal("Bobs", open.GetText());
            Assert.Equal(2, Sent(bob, Net.Refused).Count);
        }

        [Fact]
        public void AdminCommandsListStatusAndUnlinkAndRefuseOthers()
        {
            Start();
            var a = World.Portal("home", 0, 5);
            var b = World.Portal("Base", 0, -5);
            World.Portal("Home", 9, 0);
            World.Link(a, b);
            Pass();
            long bob = Join("Bob", 0, 8);
            var output = Console.instance.m_output;
            // Waits a second so the command throttle lets the line through, and returns only the
            // console lines it added.
            List<string> Run(string line)
            {
                Loop.Seconds(1f);
                int from = output.Count;
                Console.instance.TryRunCommand(line);
                return output.Skip(from).ToList();
            }
            var list = Run("wg_list");
            Assert.Equal("Portal Network: 3 portals", list[0]);
            // The unlinked portal shows "(vanilla pairing)" as its target, and the chosen link
            // shows the target's name.
            Assert.Matches(@"^1\. Base  at 0,-5  owner Ada  private  -> \(vanilla pairing\) -$", list[1]);
            Assert.StartsWith("2. home  at 0,5  owner Ada  private  -> Base", list[2]);
            Assert.StartsWith("3. Home  at 9,0", list[3]);
            var status = Run("wg_status");
            Assert.Equal(new[] { "Portal Network 0.1.0, protocol 1", "3 portals, 1 linked, 1 with a destination chosen in the screen" },
                status.Take(2));
            Assert.EndsWith(", 1 peers connected", status[2]);
            // Matching the name ignores case, so both home and Home are unlinked.
            Assert.Equal(new[] { "Portal Network: 2 portal(s) named \"HOME\" unlinked" }, Run("wg_unlink HOME"));
            Assert.Equal(ZDOID.None, Target(a));
            Assert.Equal(3, Run("wg_status").Count);
            Console.instance.TryRunCommand("wg_list"); // within the second: dropped
            // The wg_list sent within the second after wg_status added nothing, so the output
            // still ends with status's three lines.
            Assert.Equal(3, output.Count - output.LastIndexOf("Portal Network 0.1.0, protocol 1"));
            ZRoutedRpc.instance.Deliver(bob, Admin.Ask, "list");
            ZRoutedRpc.instance.Deliver(bob, Admin.Ask, "list");
            // Two asks from a non-admin peer produce a single refusal message.
            Assert.Equal(new[] { "Portal Network: only an admin can use wg_ commands." },
                Sent(bob, Admin.Say).Select(p => p.ReadString()));
        }

        /// <summary>
        /// An empty postfix. Only its presence under another Harmony id matters.
        /// </summary>
        private static void Nothing() { }

        [Fact]
        public void ClashLogWarnsOnceNamingTheMethodAndTheOtherOwner()
        {
            // Resets the static flag through reflection, so the warning can be raised in this test
            // whatever ran earlier.
            AccessTools.Field(typeof(ClashLog), "done").SetValue(null, false);
            var other = new Harmony("test.other.mod");
            other.Patch(AccessTools.Method(typeof(TeleportWorld), "GetHoverText"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ServerTests), nameof(Nothing))));
            try
            {
                int from = World.Log.Length;
                World.Start();
                World.Start();
                string log = World.Log.ToString().Substring(from);
                // Two World.Start calls log a single warning. The warning names the patched method
                // and the other Harmony id.
                Assert.Single(log.Split('\n'), l => l.Contains("[Warning") && l.Contains("other mods also patch portal code")
                    && l.Contains("TeleportWorld.GetHoverText (test.other.mod)"));
            }
            finally { other.UnpatchAll("test.other.mod"); }
        }

        [Fact]
        public void WhyAsksAdminCreatorOwnerPublicSharesThenWardsInThatOrder()
        {
            World.Start();
            var z = World.Zdo(World.Portal("P", 0, 0));
            Access.Reason Why(string id = "", string name = "", long player = 0L, bool admin = false) =>
                Access.Why(z, new Access.Who { Id = id, Name = name, PlayerId = player, Admin = admin });
            // Not yet stamped: the creator matched by player id is Mine, PublicKey is ignored, and
            // an admin is Admin.
            z.Set(Access.PublicKey, 1);
            Assert.Equal(Access.Reason.Mine, Why(player: GameWorld.PlayerIdOf(ZDOMan.GetSessionID())));
            Assert.Equal(Access.Reason.None, Why("Steam_9", "Eve", 9L)); // unstamped: public is not read yet
            Assert.Equal(Access.Reason.Admin, Why(admin: true));
            z.Set(Access.SeenKey, 1);
            z.Set(Access.OwnerKey, "Steam_5");
            z.Set(Access.LegacyKey, 1);
            // Once stamped, the owner id gives Mine. A stranger gets Legacy while the portal is
            // both public and legacy.
            Assert.Equal(Access.Reason.Mine, Why("Steam_5"));
            Assert.Equal(Access.Reason.Legacy, Why("Steam_9"));
            z.Set(Access.PublicKey, 0);
            Assert.Equal(Access.Reason.None, Why("Steam_9", "Eve", 9L));
            // An id row matches on the id whatever name is given. The name row "|dee" matches
            // ignoring case, but only for an asker with no id.
            z.Set(Access.ShareKey, "Steam_9|Eve\n|dee");
            Assert.Equal(Access.Reason.Shared, Why("Steam_9", "Other"));
            Assert.Equal(Access.Reason.None, Why("Steam_8", "Eve"));
            Assert.Equal(Access.Reason.Shared, Why("", "DEE"));
            Assert.Equal(Access.Reason.None, Why("Steam_7", "Dee")); // name rows are for players without an id
            Assert.Equal(Access.Reason.None, Why("", ""));
            z.Set(Access.OwnerKey, "");
            // An empty owner id never matches an empty asker id.
            Assert.Equal(Access.Reason.None, Why()); // no id never matches no owner
            GameWorld.Build("guard_stone", new Vector3(0, 100, 20), Quaternion.identity, 77L);
            GameWorld.Build("guard_stone", new Vector3(32, 0, 0), Quaternion.identity, 99L);
            var ward = GameWorld.Build("guard_stone", new Vector3(-20, 0, 0), Quaternion.identity, 66L).GetComponent<ZNetView>().GetZDO();
            ward.Set(ZDOVars.s_permitted, 1);
            ward.Set("pu_id0", 88L);
            Loop.Seconds(2.5f); // the server looks for wards every 2 s
            // Player 77's ward is 100 m up and 20 m away on the ground, so it counts. Player 88 is
            // listed on the ward at -20 as permitted. Player 99's ward is exactly 32 m away and
            // does not count.
            Assert.Equal(Access.Reason.Ward, Why(player: 77L)); // within 32 m on the ground, whatever the height
            Assert.Equal(Access.Reason.Ward, Why(player: 88L));
            Assert.Equal(Access.Reason.None, Why(player: 99L)); // exactly at the radius
            // Clearing WardKey removes the ward reason, so the server's scan stores its result on
            // the portal's ZDO.
            z.Set(Access.WardKey, 0);
            Assert.Equal(Access.Reason.None, Why(player: 77L));
        }

        [Fact]
        public void ManageNeedsAdminOrOwnerAndRenameAnUnownedPortalOneMayUse()
        {
            World.Start();
            var z = World.Zdo(World.Portal("P", 0, 0));
            z.Set(Access.SeenKey, 1);
            var owner = new Access.Who { Id = "Steam_5" };
            var friend = new Access.Who { Id = "Steam_6" };
            var nobody = new Access.Who();
            z.Set(Access.OwnerKey, "Steam_5");
            z.Set(Access.ShareKey, "Steam_6|Fay");
            Assert.True(Access.CanManage(z, owner) && Access.CanRename(z, owner));
            Assert.True(Access.CanManage(z, new Access.Who { Admin = true }));
            // A share grants neither managing nor renaming while the portal has an owner.
            Assert.False(Access.CanManage(z, friend) || Access.CanRename(z, friend));
            z.Set(Access.OwnerKey, "");
            Assert.False(Access.CanManage(z, nobody) || Access.CanRename(z, nobody));
            // Without an owner, anyone who may use the portal can rename it. The friend may use it
            // through the share, and anybody may once the portal is public.
            Assert.True(Access.CanRename(z, friend));
            z.Set(Access.PublicKey, 1);
            Assert.True(Access.CanRename(z, nobody));
        }

        [Fact]
        public void WhoIsReadsTheHostAndPeersFromTheSession()
        {
            Start();
            var host = Access.WhoIs(ZDOMan.GetSessionID());
            Assert.Equal((HostId(), GameWorld.PlayerName, GameWorld.PlayerIdOf(ZDOMan.GetSessionID()), true),
                (host.Id, host.Name, host.PlayerId, host.Admin));
            long bob = Join("Bob", 0, 8);
            var peer = Access.WhoIs(bob);
            Assert.Equal((IdOf(bob), "Bob", GameWorld.PlayerIdOf(bob), false), (peer.Id, peer.Name, peer.PlayerId, peer.Admin));
            ZNet.instance.m_adminList.Add(IdOf(bob));
            Assert.True(Access.WhoIs(bob).Admin);
            var stranger = Access.WhoIs(999L);
            // An unknown peer id yields an empty Who.
            Assert.Equal(("", "", 0L, false), (stranger.Id, stranger.Name, stranger.PlayerId, stranger.Admin));
            World.Start(asClient: true);
            // In a client session the local player is not an admin.
            Assert.False(Access.WhoIs(ZDOMan.GetSessionID()).Admin);
        }

        [Fact]
        public void ThrottlesArePerPeerCountRefusedRequestsAndEndWithTheSession()
        {
            World.Start();
            var a = World.Portal("Open", 0, 5);
            // The portal is built before the first pass ends, so it is stamped public. That lets
            // the peers use it but not manage it.
            Loop.Seconds(1f);
            ZDOID ia = World.Zdo(a).m_uid;
            long bob = Join("Bob", 0, 8), cy = Join("Cy", 0, 9);
            ZRoutedRpc.instance.Deliver(bob, Net.RequestList);
            // The second immediate list request is dropped, the other peer's request is counted on
            // its own, and after 0.5 s a request is answered again.
            ZRoutedRpc.instance.Deliver(bob, Net.RequestList);
            ZRoutedRpc.instance.Deliver(cy, Net.RequestList);
            Assert.Equal((1, 1), (Sent(bob, Net.List).Count, Sent(cy, Net.List).Count));
            Loop.Seconds(0.5f);
            ZRoutedRpc.instance.Deliver(bob, Net.RequestList);
            Assert.Equal(2, Sent(bob, Net.List).Count);
            ZRoutedRpc.instance.Deliver(bob, Net.Select, new ZDOID(7, 777), ZDOID.None);
            // Select and select-at share one throttle. The select-at right after the refused
            // select gets r_busy.
            ZRoutedRpc.instance.Deliver(bob, Net.SelectAt, ia, World.Zdo(a).GetPosition());
            ZRoutedRpc.instance.Deliver(cy, Net.Select, ia, ZDOID.None);
            Assert.Equal(new[] { "r_gone", "r_busy" }, Sent(bob, Net.Refused).Select(p => p.ReadString()));
            Assert.Empty(Sent(cy, Net.Refused));
            Loop.Seconds(0.5f);
            ZRoutedRpc.instance.Deliver(bob, Net.Share, ia, Access.OpPublic, "0", "");
            Loop.Seconds(0.2f);
            // The second share, 0.2 s after the first, gets r_busy. The third, 0.4 s after the
            // first, is judged again. Refused requests therefore count toward the window too.
            ZRoutedRpc.instance.Deliver(bob, Net.Share, ia, Access.OpPublic, "0", "");
            Loop.Seconds(0.2f);
            ZRoutedRpc.instance.Deliver(bob, Net.Share, ia, Access.OpPublic, "0", "");
            Assert.Equal(new[] { "r_notowner", "r_busy", "r_notowner" }, Sent(bob, Net.Refused).Skip(2).Select(p => p.ReadString()));
            ZRoutedRpc.instance.Deliver(bob, Net.Select, ia, ZDOID.None);
            World.Start();
            bob = Join("Bob", 0, 8);
            // This select comes right after one from the previous session and is still judged with
            // r_gone, so throttles do not carry over between sessions.
            ZRoutedRpc.instance.Deliver(bob, Net.Select, new ZDOID(7, 777), ZDOID.None);
            Assert.Equal("r_gone", LastRefusal(bob)); // a new session forgets the last one's requests
        }

        private static void Remove(TeleportWorld tw)
        {
            // Destroys both the ZDO and the game object, then steps a frame so the removal takes
            // effect before the next pass.
            ZDOMan.instance.DestroyZDO(World.Zdo(tw));
            Object.Destroy(tw.gameObject);
            Loop.Step();
        }
    }
}
