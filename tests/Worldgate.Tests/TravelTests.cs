/*
 * Drives portal travel through whole scenarios in a stepped game loop. Each test starts a host or
 * client world, places and links portals, walks the local player in, and advances time with Loop
 * to watch jumps, server asks and answers, arrival holds and the camera dive. Checks read state by
 * polling: the routed RPC outbox counts what was sent, World.Messages holds shown texts, and scene
 * objects are found by name. Server replies are faked by delivering RPCs as if from the server
 * peer, so a test connects, steps in, then answers. Settings are swapped through With and put back
 * on dispose.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Worldgate;
using Xunit;
using Object = UnityEngine.Object;

namespace Worldgate.Tests
{
    public class TravelTests
    {
        /// <summary>
        /// Read on each use, so it follows whichever local player the latest World.Start set up.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        // Walks the local player there, until there, jumping, or held by the dive.
        private static void Walk(Vector3 to)
        {
            Me.WalkTo(to);
            // The 600-step cap keeps a blocked walk from hanging the test. Stopping as soon as a
            // jump starts or the dive takes input lets the caller see that moment.
            for (int i = 0; i < 600 && Me.IsWalking() && !Me.IsTeleporting() && !Dive.HoldingInput; i++) Loop.Step();
        }

        // Steps onto the portal from its side, as a player walks in.
        private static void StepIn(TeleportWorld tw)
        {
            // Going first to a point 2 units to the side and then to the centre makes the player
            // cross into the portal, rather than starting inside it.
            Walk(tw.transform.position + Vector3.right * 2f);
            Walk(tw.transform.position);
        }

        // Waits up to 3 s for a jump to start, then until it ends; whether one happened.
        private static bool Jump()
        {
            // If no jump begins within 90 steps it returns false at once. Otherwise it steps until
            // IsTeleporting clears, with no upper bound.
            for (int i = 0; i < 90 && !Me.IsTeleporting(); i++) Loop.Step();
            if (!Me.IsTeleporting()) return false;
            while (Me.IsTeleporting()) Loop.Step();
            return true;
        }

        /// <summary>
        /// Passing true also finds a Vortex on an inactive child.
        /// </summary>
        private static bool Open(TeleportWorld tw) => tw.GetComponentInChildren<Vortex>(true).Open;
        private static bool Near(Vector3 a, Vector3 b, float m) => Vector3.Distance(a, b) < m;
        /// <summary>
        /// Counts every matching message queued so far, so tests compare running totals, e.g. 2
        /// after a second ask.
        /// </summary>
        private static int Sent(string method) => ZRoutedRpc.instance.Outbox.Count(d => d.m_method == method);
        /// <summary>
        /// Matches the exact name across all transforms and gives null when none exists, which
        /// tests use to check that an effect is gone.
        /// </summary>
        private static GameObject Obj(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;

        // On a client, the link the server's ZDO sync would bring.
        private static void Connect(TeleportWorld from, TeleportWorld to) =>
            World.Zdo(from).SetConnection(ZDOExtraData.ConnectionType.Portal, World.Zdo(to).m_uid);

        /// <summary>
        /// Fakes the server's verdict on an ask for this portal: from the server peer, with the
        /// portal's ZDO id, the verdict and a reason key.
        /// </summary>
        private static void Answer(TeleportWorld tw, bool ok, string why = "") =>
            ZRoutedRpc.instance.Deliver(ZNet.ServerPeerID, Travel.Answer, World.Zdo(tw).m_uid, ok, why);

        /// <summary>
        /// Fakes the server's notice that this player is heading to the portal. The vector is the
        /// place they leave from, here far off at z 900.
        /// </summary>
        private static void Arriving(TeleportWorld tw, Player traveller) =>
            ZRoutedRpc.instance.Deliver(ZNet.ServerPeerID, Travel.Arriving, World.Zdo(tw).m_uid, new Vector3(0f, 0f, 900f), traveller.GetPlayerID());

        // A setting changed for the test, put back when disposed.
        private static IDisposable With<T>(ConfigEntry<T> e, T v)
        {
            // The old value is captured before writing, so nested With calls unwind in reverse
            // order under using and each restores what it found.
            T was = e.Value;
            e.Value = v;
            return new Back(() => e.Value = was);
        }

        /// <summary>
        /// Runs its action on every Dispose call.
        /// </summary>
        private sealed class Back : IDisposable
        {
            private readonly Action undo;
            public Back(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        [Fact]
        public void JumpWaitsForTheServerWhichRefusesWithAReasonOrApproves_AndAnArrivalOpensTheFarPortal()
        {
            World.Start(asClient: true);
            // A links to B and C links to A. C, 60 units away, serves the arrival part.
            TeleportWorld a = World.Portal("A", 0, 4), b = World.Portal("B", 300, 0), c = World.Portal("C", 0, -60);
            Connect(a, b);
            Connect(c, a);
            StepIn(a);
            // Time of the first ask. The later wait runs to 1.7 s after it.
            float asked = Time.time;
            Assert.Equal(1, Sent(Travel.Ask));
            Answer(a, false, "t_closed");
            Assert.Equal(Tr.T("t_closed"), World.Messages.Last());

            // Asked again before the first ask's wait is up: that wait leaves the new ask alone.
            Loop.Seconds(0.5f);
            a.Teleport(Me);
            Assert.Equal(2, Sent(Travel.Ask));
            // The second ask came about 0.5 s after the first, so this waits about 1.2 s more.
            // That is past the first ask's wait but not the second's, and no jump may start.
            Loop.Seconds(asked + 1.7f - Time.time);
            Assert.False(Me.IsTeleporting());
            Answer(a, true);
            Assert.True(Jump());
            Assert.True(Near(Me.transform.position, b.transform.position, 2f));
            // Still two: the approval was used without a third ask.
            Assert.Equal(2, Sent(Travel.Ask));

            // Bob is on the way to C: it opens for him with nobody near, then is held for him.
            Player bob = GameWorld.Join("Bob", new Vector3(0f, 0f, -200f));
            Arriving(c, bob);
            Loop.Seconds(1f);
            Assert.True(Open(c));
            Loop.Seconds(3f);
            // Once the expected traveller is 1.5 units off C, it shuts for them. The local player
            // coming within 4 units then reopens it, so the hold applies to that traveller only.
            bob.transform.position = c.transform.position + Vector3.forward * 1.5f;
            Loop.Seconds(1f);
            Assert.False(Open(c));
            Me.transform.position = c.transform.position + Vector3.left * 4f;
            Loop.Step(2);
            Assert.True(Open(c));
        }

        [Fact]
        public void AClientsOwnPassageRulesLetOreAndFollowersThroughAShortJumpWithoutAsking()
        {
            World.Start(asClient: true);
            // The client's own settings allow all items, followers and short jumps, and the server
            // check is off. Stepping in therefore starts the jump at once with no ask.
            using (With(Plugin.AllowAllItems, true))
            using (With(Plugin.TakeFollowers, true))
            using (With(Plugin.ShortNearbyJump, true))
            using (With(Plugin.ServerTravelCheck, false))
            {
                TeleportWorld a = World.Portal("A", 0, 4), b = World.Portal("B", 100, 0);
                Connect(a, b);
                GameWorld.GiveItem("CopperOre");
                // This follower is 3 units away and should come along. The one at 60 units should
                // not, which the count of one nearby non-player checks.
                Character pet = GameWorld.AddFollower(new Vector3(-3f, 0f, 0f));
                GameWorld.AddFollower(new Vector3(-60f, 0f, 0f));
                StepIn(a);
                Assert.True(Me.IsTeleporting());
                Assert.Equal(0, Sent(Travel.Ask));
                float start = Time.time;
                Jump();
                // The short jump to a portal 100 units away must take between 1 and 3 s.
                Assert.InRange(Time.time - start, 1f, 3f);
                Assert.True(Near(Me.transform.position, b.transform.position, 2f));
                Loop.Seconds(0.7f);
                Assert.True(Near(pet.transform.position, Me.transform.position, 3f));
                Assert.Equal(1, Character.GetAllCharacters().Count(ch => !ch.IsPlayer() && Near(ch.transform.position, Me.transform.position, 10f)));
            }
        }

        [Fact]
        public void TheArrivalPortalStaysShutForTheTravellerWhoCannotStepStraightBack()
        {
            World.Start();
            using var hold = With(Plugin.ArrivalClosedSeconds, 60f);
            TeleportWorld a = World.Portal("A", 0, 4), b = World.Portal("B", 300, 0);
            // The links are made one way at a time, 0.6 s apart. After the jump, the saved
            // departure point must be A and B must rank first among recent places.
            World.Link(a, b);
            Loop.Seconds(0.6f);
            World.Link(b, a);
            StepIn(a);
            Assert.True(Jump());
            Loop.Seconds(0.5f);
            Assert.True(Prefs.LastFrom(out Vector3 from) && Near(from, a.transform.position, 1f));
            Assert.Equal(0, Prefs.RecentRank(b.transform.position));
            // B stays shut for the traveller who just came out of it, for the 60 s set above.
            Assert.False(Open(b));

            // In and out again within ArrivalClosedFeet: told once, then again after 3 s.
            int Locked() => World.Messages.Count(m => m == Tr.T("t_locked"));
            // Counts are taken relative to this, so earlier messages don't matter.
            int was = Locked();
            // 1.3 units from the centre: out of the portal, yet close enough to count as stepping
            // straight back.
            Vector3 edge = b.transform.position + Vector3.forward * 1.3f;
            Walk(b.transform.position);
            Walk(edge);
            Walk(b.transform.position);
            Assert.Equal(was + 1, Locked());
            // The second try falls past the 3 s gap, so the message shows again while the jump
            // still does not start.
            Loop.Seconds(2.5f);
            Walk(edge);
            Walk(b.transform.position);
            Assert.False(Me.IsTeleporting());
            Assert.Equal(was + 2, Locked());

            // Another player 4 units from B opens it, and it shuts once they go.
            Player bob = GameWorld.Join("Bob", b.transform.position + Vector3.right * 4f);
            Loop.Step(2);
            Assert.True(Open(b));
            bob.transform.position = new Vector3(0f, 0f, 500f);
            Loop.Step(2);
            Assert.False(Open(b));

            // Coming in from 3 units out, rather than 1.3, lets the jump back to A go through.
            Walk(b.transform.position + Vector3.forward * 3f);
            Walk(b.transform.position);
            Assert.True(Jump());
            Assert.True(Near(Me.transform.position, a.transform.position, 2f));

            // Held again at A, until the traveller opens its menu.
            Loop.Seconds(0.5f);
            // Just arrived at A, the player is held there too. Opening A's menu with Interact and
            // closing it with Escape lifts the hold, so the next step-in jumps.
            Walk(a.transform.position);
            Assert.False(Jump());
            a.Interact(Me, false);
            Loop.Step();
            ZInput.Press(KeyCode.Escape);
            Loop.Seconds(1f);
            Walk(a.transform.position + Vector3.forward * 1.3f);
            Walk(a.transform.position);
            Assert.True(Jump());
        }

        [Fact]
        public void TheDiveFliesIntoThePortalCoversTheLoadAndEndsAtTheNormalView()
        {
            // Each step sets flags that must all end true. The player keeps still while
            // Dive.Awaiting. The camera moves closer and widens past 80 degrees. During the jump,
            // a copy camera sits above the main one, the loading screen stays hidden and the hum
            // plays. The loop ends once the effects were seen, the jump is over and the cover is
            // gone.
            World.Start();
            TeleportWorld a = World.Portal("A", 0, 4), b = World.Portal("B", 300, 0);
            World.Link(a, b);
            Camera cam = Camera.main;
            StepIn(a);
            Vector3 stood = Me.transform.position;
            float natural = Vector3.Distance(cam.transform.position, a.transform.position);
            // A walk order given during the dive. The held flag checks that it does not move the
            // player while awaiting.
            Me.WalkTo(new Vector3(-20f, 0f, 0f));
            bool closer = false, zoomed = false, held = true, clear = true, covered = false, hum = false, burst = false;
            for (int i = 0; i < 600 && !(burst && !Me.IsTeleporting() && Obj("WorldgateCover") == null); i++)
            {
                Loop.Step();
                if (Dive.Awaiting) held &= Me.transform.position == stood;
                closer |= Vector3.Distance(cam.transform.position, a.transform.position) < natural - 1.5f;
                zoomed |= cam.fieldOfView > 80f;
                if (Me.IsTeleporting())
                {
                    Camera copy = Obj("CopyCamera")?.GetComponent<Camera>();
                    covered |= copy != null && copy.depth > cam.depth;
                    clear &= Hud.instance.m_loadingScreen.alpha == 0f;
                    hum |= Obj("WorldgateHum")?.GetComponent<AudioSource>() is AudioSource s && s.isPlaying && s.volume > 0f;
                }
                burst |= Obj("WG_Burst") != null && Obj("WG_ArrivalSwirl") != null;
            }
            // A single tuple comparison shows in a failure which flag is false.
            Assert.Equal((true, true, true, true, true, true, true), (closer, zoomed, held, clear, covered, hum, burst));
            Loop.Seconds(3f);
            Transform p = Me.transform;
            Vector3 head = p.position + Vector3.up * 1.7f;
            // The camera is back at the normal spot: 4 units behind and 0.6 above a head point 1.7
            // above the feet. Field of view is 65, the HUD fully shown, audio unpaused and sparks
            // gone.
            Assert.True(Near(cam.transform.position, head - p.forward * 4f + Vector3.up * 0.6f, 0.01f));
            Assert.Equal(65f, cam.fieldOfView);
            Assert.Equal(1f, Hud.instance.m_rootObject.GetComponent<CanvasGroup>()?.alpha ?? 1f);
            Assert.False(AudioListener.pause);
            Assert.Null(Obj("WG_Sparks"));
            // Walking 10 units from B confirms control came back.
            Walk(new Vector3(300f, 0f, 10f));
            Assert.True(Near(p.position, new Vector3(300f, 0f, 10f), 0.2f));
        }

        [Fact]
        public void TheDiveIsShortInFirstPersonCalmWithoutAnimationAndGivesControlBackWhenNoJumpComes()
        {
            World.Start();
            TeleportWorld a = World.Portal("A", 0, 4), b = World.Portal("B", 300, 0);
            World.Link(a, b);
            Camera cam = Camera.main;
            // Distance 0 puts the camera in first person. There the HUD is back within 0.35 s of
            // landing and no arrival swirl appears.
            cam.GetComponent<GameCamera>().m_distance = 0f;
            StepIn(a);
            Assert.True(Jump());
            Loop.Seconds(0.35f);
            Assert.Equal(1f, Hud.instance.m_rootObject.GetComponent<CanvasGroup>()?.alpha ?? 1f);
            Assert.Null(Obj("WG_ArrivalSwirl"));

            using (With(Plugin.UiAnimations, false))
            {
                World.Start();
                a = World.Portal("A", 0, 4);
                b = World.Portal("B", 300, 0);
                World.Link(a, b);
                cam = Camera.main;
                StepIn(a);
                Vector3 start = cam.transform.position, stood = Me.transform.position;
                bool still = true, covered = false, burst = false;
                // Runs at least 60 steps, then on while teleporting, up to 400. While the player
                // is within 1 unit of where they stood, the camera must not move or change field
                // of view.
                for (int i = 0; i < 400 && (Me.IsTeleporting() || i < 60); i++)
                {
                    Loop.Step();
                    if (Near(Me.transform.position, stood, 1f)) still &= cam.transform.position == start && cam.fieldOfView == 65f;
                    covered |= Obj("CopyCamera") != null;
                    burst |= Obj("WG_ArrivalSwirl") != null || Obj("WG_Burst") != null;
                }
                Loop.Seconds(1f);
                // With animations off the copy camera still appears, but no burst or swirl does.
                Assert.Equal((true, true, false), (still, covered, burst));
            }

            World.Start();
            a = World.Portal("A", 0, 4);
            World.Link(a, World.Portal("B", 300, 0));
            StepIn(a);
            // The ore given next makes the player unable to travel, so no jump comes. After 6 s
            // the HUD is back and the player can walk 5 units.
            Assert.True(Dive.HoldingInput);
            GameWorld.GiveItem("CopperOre");
            Loop.Seconds(6f);
            Assert.False(Me.IsTeleporting());
            Assert.Equal(1f, Hud.instance.m_rootObject.GetComponent<CanvasGroup>()?.alpha ?? 1f);
            Walk(new Vector3(5f, 0f, 0f));
            Assert.True(Near(Me.transform.position, new Vector3(5f, 0f, 0f), 0.2f));
        }

        [Fact]
        public void TheServerRefusesInVerdictOrderAndTellsOnlyPlayersNearTheDestination()
        {
            World.Start();
            // As the host, the server answers asks sent as if from a joined player. The test
            // checks each refusal reason in turn and that only players near the destination are
            // told of an arrival.
            Loop.Seconds(0.6f);     // past the world's first pass, which leaves every portal public
            Player bob = GameWorld.Join("Bob", new Vector3(0f, 0f, 100f));
            Player carl = GameWorld.Join("Carl", new Vector3(300f, 0f, 60f)), dan = GameWorld.Join("Dan", new Vector3(600f, 0f, 0f));
            // A player's peer id, taken from the user id on their ZDO. It names the asker and
            // matches the notice's target.
            long Uid(Player pl) => pl.GetComponent<ZNetView>().GetZDO().m_uid.UserID;
            TeleportWorld Bobs(float x, float z)
            {
                var tw = GameWorld.Build(HousingPiece.PrefabName, new Vector3(x, 0f, z), Quaternion.identity, bob.GetPlayerID()).GetComponent<TeleportWorld>();
                Loop.Step();
                return tw;
            }
            // Waits first, 1.1 s by default; an ask made after only 0.1 s gets an empty reason. It
            // then reads the latest answer, checks its id and returns ok or the reason key.
            string Ask(ZDOID id, float wait = 1.1f)
            {
                Loop.Seconds(wait);
                ZRoutedRpc.instance.Deliver(Uid(bob), Travel.Ask, id);
                var answer = new ZPackage(ZRoutedRpc.instance.Outbox.Last(d => d.m_method == Travel.Answer).m_parameters.GetArray());
                Assert.Equal(id, answer.ReadZDOID());
                return answer.ReadBool() ? "ok" : answer.ReadString();
            }
            // p and q are the joined player's own portals near him, and d is his at x 300. x and
            // far are unowned, at z 110 and 130. Only p is linked, to d.
            TeleportWorld p = Bobs(0, 102), d = Bobs(300, 0), q = Bobs(0, 95);
            TeleportWorld x = World.Portal(null, 0, 110), far = World.Portal(null, 0, 130);
            World.Link(p, d);
            // 40 units from d, so the host's own player is near it too.
            Me.transform.position = new Vector3(300f, 0f, -40f);
            Assert.Equal("ok", Ask(World.Zdo(p).m_uid));
            Loop.Step();
            Assert.True(Open(d));   // the host's own player is near it too
            var told = ZRoutedRpc.instance.Outbox.Where(o => o.m_method == Travel.Arriving).ToList();
            // Only the player 60 units from d is told. The one 300 units away and the asker are
            // not.
            Assert.Equal(new[] { Uid(carl) }, told.Select(o => o.m_targetPeerID));
            var news = new ZPackage(told[0].m_parameters.GetArray());
            Assert.Equal(World.Zdo(d).m_uid, news.ReadZDOID());
            // The notice carries d's id, the place the traveller leaves from and their player id,
            // in that order.
            Assert.True(Near(news.ReadVector3(), p.transform.position, 0.1f));
            Assert.Equal(bob.GetPlayerID(), news.ReadLong());
            Assert.Equal("", Ask(World.Zdo(p).m_uid, 0.1f));

            ZoneSystem.instance.SetGlobalKey(GlobalKeys.PortalCantTravel.ToString());
            // From here each ask fails on a different rule: an unknown id, a portal he is not at,
            // one not his, one with no link, a link to a portal not his, a destroyed one, and last
            // t_closed.
            Assert.Equal("t_gone", Ask(new ZDOID(Uid(bob), 9999)));
            Assert.Equal("t_not_at", Ask(World.Zdo(far).m_uid));
            Assert.Equal("t_not_shared", Ask(World.Zdo(x).m_uid));
            Assert.Equal("t_no_dest", Ask(World.Zdo(q).m_uid));
            World.Link(p, far);
            Assert.Equal("t_dest_private", Ask(World.Zdo(p).m_uid));
            Loop.Seconds(1.1f);
            World.Link(p, q);
            // The ZDO is destroyed while the game object stays, so the link points at an id with
            // no data.
            ZDOMan.instance.DestroyZDO(World.Zdo(q));
            Assert.Equal("t_dest_gone", Ask(World.Zdo(p).m_uid, 0f));
            Object.Destroy(q.gameObject);
            Loop.Seconds(0.6f);
            World.Link(p, d);
            Assert.Equal("t_closed", Ask(World.Zdo(p).m_uid));
        }

        [Fact]
        public void AnApprovalServesOneJumpAndGoesStale_SilenceMeansPlainTravelAndALateAnswerIsIgnored()
        {
            World.Start(asClient: true);
            TeleportWorld a = World.Portal("A", 0, 4), b = World.Portal("B", 100, 0);
            Connect(a, b);
            StepIn(a);
            Answer(a, true);
            // Held shut for us when the approved jump comes due, so the approval stays unused.
            ArrivalLock.Expect(World.Zdo(a).m_uid, Me.GetPlayerID(), 0f);
            Loop.Seconds(1.2f);
            ArrivalLock.Release(a);
            Loop.Seconds(3f);
            a.Teleport(Me);
            Assert.False(Me.IsTeleporting());
            Assert.Equal(2, Sent(Travel.Ask));

            // A short jump, over before the approval would go stale: the next asks again.
            Answer(a, true);
            Assert.True(Jump());
            // Right after a jump, Teleport sends a third ask instead of travelling, so the
            // approval was spent.
            a.Teleport(Me);
            Assert.False(Me.IsTeleporting());
            Assert.Equal(3, Sent(Travel.Ask));

            // No answer in time: the jump goes on, and the late answer counts for nothing.
            Loop.Seconds(1.6f);
            // 1.6 s with no answer lets the jump start anyway. The refusal that then arrives shows
            // nothing, and a later Teleport travels without asking.
            Assert.True(Me.IsTeleporting());
            int shown = World.Messages.Count;
            Answer(a, false, "t_closed");
            Assert.Equal(shown, World.Messages.Count);
            Jump();
            a.Teleport(Me);
            Assert.True(Me.IsTeleporting());
            Assert.Equal(3, Sent(Travel.Ask));
        }

        [Fact]
        public void AClientTakesTheServersPassageRulesForTheSessionButNotAPartOfThemOrAStrangersOnes()
        {
            World.Start(asClient: true);
            using var own = With(Plugin.AllowAllItems, true);
            GameWorld.GiveItem("CopperOre");
            // Writes the booleans in order; four make a full rule set here.
            ZPackage Rules(params bool[] v)
            {
                var pkg = new ZPackage();
                foreach (bool b in v) pkg.Write(b);
                return pkg;
            }
            Assert.Equal(1, Sent("WG_RequestRules"));
            // A two-value reply from the server and a reply from another peer are both ignored, so
            // the client's own allow-all still lets ore through.
            ZRoutedRpc.instance.Deliver(ZNet.ServerPeerID, "WG_Rules", Rules(false, false));
            ZRoutedRpc.instance.Deliver(GameWorld.Join("Bob", Vector3.zero).GetComponent<ZNetView>().GetZDO().m_uid.UserID,
                "WG_Rules", Rules(false, false, false, false));
            Assert.True(Me.IsTeleportable(false));
            Loop.Seconds(3.1f);
            // After 3.1 s the client asks again. A full server reply then forbids the ore, and no
            // further request comes in the next 5 s.
            Assert.Equal(2, Sent("WG_RequestRules"));
            ZRoutedRpc.instance.Deliver(ZNet.ServerPeerID, "WG_Rules", Rules(false, false, false, false));
            Assert.False(Me.IsTeleportable(false));
            Loop.Seconds(5f);
            Assert.Equal(2, Sent("WG_RequestRules"));

            // A new session starts over with the client's own settings.
            World.Start(asClient: true);
            GameWorld.GiveItem("CopperOre");
            Assert.True(Me.IsTeleportable(false));
        }

        [Fact]
        public void AnArrivalHoldLapsesWhenTheTravellerNeverComesOrItsTimeIsUp()
        {
            World.Start(asClient: true);
            // The hold is set to 2 s. This traveller never comes during the hold: they stand at C
            // 28.7 s later and find it open.
            using var time = With(Plugin.ArrivalClosedSeconds, 2f);
            TeleportWorld c = World.Portal("C", 0, -60);
            Connect(c, World.Portal("A", 0, 4));
            Player bob = GameWorld.Join("Bob", new Vector3(0f, 0f, -200f));
            Vector3 atC = c.transform.position + Vector3.forward * 1.5f;
            Arriving(c, bob);
            Loop.Seconds(3.2f + 25.5f);
            bob.transform.position = atC;
            Loop.Step(2);
            Assert.True(Open(c));

            bob.transform.position = new Vector3(0f, 0f, -200f);
            // Notice at t, arrival at t+3.5 s, still shut at t+4.5 s, open at t+6 s. The hold ran
            // out 2 s after they came.
            Arriving(c, bob);
            Loop.Seconds(3.5f);
            bob.transform.position = atC;
            Loop.Seconds(1f);
            Assert.False(Open(c));
            Loop.Seconds(1.5f);
            Assert.True(Open(c));
        }
    }
}
