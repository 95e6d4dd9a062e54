/*
 * Tests the menu's finer rules: how twin names are numbered and rows sorted, what the empty list
 * says while a client waits for the server's portal list, that broken or stray lists change
 * nothing, how the player's saved choices are written and read back, and how Access.Apply edits a
 * portal's flags and share list. It drives the screen with MenuTests' helpers through the static
 * import. List builds a server package and FromServer delivers it as an RPC, then steps the loop
 * so the menu can redraw.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Worldgate;
using Xunit;
using static Worldgate.Tests.MenuTests;

namespace Worldgate.Tests
{
    public class MenuRuleTests
    {
        // A portal list as the server sends it; a record is (id, name, position, target, flags).
        private static ZPackage List(int proto, (ZDOID id, string name, float z, ZDOID to, int flags)[] recs, params string[] people)
        {
            // Wire layout: protocol number, version, record count, then each record as its own
            // byte array (id, name, an empty string, a position on z, target, flags, two empty
            // strings), then the roster.
            var pkg = new ZPackage();
            pkg.Write(proto);
            pkg.Write("0.1.0");
            pkg.Write(recs.Length);
            foreach (var r in recs)
            {
                var one = new ZPackage();
                one.Write(r.id); one.Write(r.name); one.Write(""); one.Write(new Vector3(0f, 0f, r.z));
                one.Write(r.to); one.Write(r.flags); one.Write(""); one.Write("");
                pkg.Write(one.GetArray());
            }
            pkg.Write(people.Length);
            // Each roster entry is an id formed by prefixing the name with Steam_, followed by the
            // display name.
            foreach (string p in people) { pkg.Write("Steam_" + p); pkg.Write(p); }
            return pkg;
        }

        /// <summary>
        /// The sender defaults to the server's peer id; the stray-list test passes 77 to send from
        /// a peer that is not the server.
        /// </summary>
        private static void FromServer(ZPackage pkg, long sender = ZNet.ServerPeerID)
        {
            ZRoutedRpc.instance.Deliver(sender, Net.List, pkg);
            Loop.Step(2);
        }

        /// <summary>
        /// These ids belong to portals that exist only in server lists, not in the local world.
        /// </summary>
        private static readonly ZDOID A = new ZDOID(1L, 901u), B = new ZDOID(1L, 902u);

        [Fact]
        public void TwinsNumberByDistanceAndSortsKeepFavouritesFirst()
        {
            Fresh();
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            TeleportWorld alpha = World.Portal("Alpha", 0f, 300f);
            World.Portal("beta", 0f, 100f);
            TeleportWorld beta2 = World.Portal("BETA", 0f, 200f);
            World.Portal(null, 0f, 70f);
            World.Portal(null, 0f, 50f);
            TeleportWorld gamma = World.Portal("Gamma", 0f, 400f);
            World.Link(src, beta2);
            Open(src);
            string un = Tr.U("unnamed");
            // Distances from Src: unnamed 50 and 70, beta 100, BETA 200, Alpha 300, Gamma 400.
            // beta and BETA count as twins regardless of case, so they become BETA (1) and BETA
            // (2), and Dest names the linked one at 200.
            Assert.Equal(new[] { un + " (1)", un + " (2)", "BETA (1)", "BETA (2)", "ALPHA", "GAMMA" }, Rows());
            Assert.Equal("BETA (2)", Text("Dest"));
            // The number suffix is not searchable, while part of a name matches both twins.
            Type(1, "(2)");
            Assert.Empty(Rows());
            Type(1, "bet");
            Assert.Equal(new[] { "BETA (1)", "BETA (2)" }, Rows());
            Type(1, "");

            Press("NAME");
            List<string> byName = Rows();
            // The Replace accepts either unnamed twin at index 4, since the test does not fix
            // which of the two sorts first by name.
            Assert.Equal(new[] { "ALPHA", "GAMMA", un + " (1)" }, new[] { byName[0], byName[3], byName[4].Replace("(2)", "(1)") });

            Prefs.Jumped(new Vector3(999f, 0f, 999f), alpha.transform.position);
            Prefs.Jumped(new Vector3(999f, 0f, 999f), gamma.transform.position);
            Press("Star", Row("BETA (2)"));
            Press("RECENT");
            // Favourites come first (BETA (2)), then recent jumps newest first (GAMMA, then
            // ALPHA), then the rest in distance order.
            Assert.Equal(new[] { "BETA (2)", "GAMMA", "ALPHA", un + " (1)", un + " (2)", "BETA (1)" }, Rows());
        }

        [Fact]
        public void EmptyListSaysWhyInOrder()
        {
            // On a client the list comes from the server, so the empty text moves through asking,
            // then no_server once the wait has passed.
            Fresh(client: true);
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            ZDOID me = World.Zdo(src).m_uid;
            Open(src);
            Assert.Equal(Tr.U("asking"), Text("Empty"));
            Assert.Contains(ZRoutedRpc.instance.Outbox, d => d.m_method == Net.RequestList);
            Loop.Seconds(3.2f);
            Assert.Equal(Tr.U("no_server"), Text("Empty"));
            // A list without this portal's record means no access, and the Access line says the
            // portal isn't shared.
            FromServer(List(1, new[] { (A, "A", 10f, ZDOID.None, 0) }));
            Assert.Equal(Tr.U("no_access"), Text("Empty"));
            Assert.Equal(Tr.U("not_shared"), Text("Access"));
            // A list holding only this portal's own record leaves nothing to show, so the text
            // becomes no_others.
            FromServer(List(1, new[] { (me, "Src", 0f, ZDOID.None, 16) }));
            Assert.Equal(Tr.U("no_others"), Text("Empty"));

            // A package carrying only protocol 2 ends there; its message takes ? and 0.1.0 and is
            // still shown at the start of the text after the menu is reopened.
            var other = new ZPackage();
            other.Write(2);
            FromServer(other);
            Assert.Equal(Tr.U("proto_differs", "?", "0.1.0"), Text("Empty"));
            Press("CLOSE");
            Loop.Seconds(1f);
            Open(src);
            Assert.StartsWith(Tr.U("proto_differs", "?", "0.1.0"), Text("Empty"));
            // A good list replaces that message with rows, and the target in this portal's record
            // becomes Dest.
            FromServer(List(1, new[] { (me, "Src", 0f, A, 16), (A, "A", 10f, ZDOID.None, 0) }));
            Assert.Equal(new[] { "A" }, Rows());
            Assert.Equal("A", Text("Dest"));
        }

        [Fact]
        public void BrokenOrStrayListLeavesTheScreenAsItWas()
        {
            Fresh(client: true);
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            ZDOID me = World.Zdo(src).m_uid;
            Open(src);
            // The first list holds A and B as targets and a roster of one person; pressing SHARE
            // WITH + opens the people panel on it.
            FromServer(List(1, new[] { (me, "Src", 0f, A, 1 | 16), (A, "A", 10f, ZDOID.None, 0), (B, "B", 20f, ZDOID.None, 0) }, "Bob"));
            Press("SHARE WITH +");
            Assert.Equal(new[] { "A", "B" }, Rows());

            // Neither this package from peer 77 nor the two broken ones may change the rows, Dest
            // or the roster.
            FromServer(List(1, new[] { (B, "B", 20f, ZDOID.None, 0) }), 77L);   // not the server
            byte[] whole = List(1, new[] { (me, "Src", 0f, ZDOID.None, 1), (B, "B", 20f, ZDOID.None, 0) }, "Eve").GetArray();
            // Dropping the last two bytes cuts the roster short; the whole package also sets no
            // target, which would have cleared Dest had it been taken.
            var lost = new ZPackage(whole.Take(whole.Length - 2).ToArray());   // the roster ends early
            var cut = new ZPackage();   // a record too short
            // The record holds only an id and a name, and the roster count after it is zero, so
            // the record alone is what is wrong.
            cut.Write(1); cut.Write("0.1.0"); cut.Write(1);
            var rec = new ZPackage(); rec.Write(me); rec.Write("Src");
            cut.Write(rec.GetArray());
            cut.Write(0);
            foreach (ZPackage broken in new[] { lost, cut })
                FromServer(broken);
            Assert.Equal(new[] { "A", "B" }, Rows());
            Assert.Equal("A", Text("Dest"));
            Press("SHARE WITH +");
            Press("SHARE WITH +");
            // Only the roster from the first list appears, so the name from the truncated package
            // was never taken.
            Assert.Equal(new[] { "BOB" }, Find("Person").Select(p => Text("Name", p)));
        }

        [Fact]
        public void PrefsReadBackFromTheFileAndKeepEightRecent()
        {
            // The world name holds a tab and the culture writes decimal commas, so the saved file
            // must still come out in its own format.
            Fresh(world: "Tab\tWorld");
            var old = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Prefs.SetDefault(new Vector3(12.34f, 1f, -5.06f));
                Prefs.ToggleFavourite(new Vector3(7f, 0f, 7f));
                for (int i = 0; i < 9; i++) Prefs.Jumped(new Vector3(i, 0f, 1f), new Vector3(i * 10f, 0f, 0f));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = old; }
            // Nine jumps with room for eight: the first, to the origin, is dropped (-1), and the
            // jump to (10, 0, 0) is now the oldest, rank 7.
            Assert.Equal(-1, Prefs.RecentRank(Vector3.zero));
            Assert.Equal(7, Prefs.RecentRank(new Vector3(10f, 0f, 0f)));
            // A repeat of the jump to 40 moves it to rank 0 instead of adding a copy, so the jump
            // to 10 keeps rank 7.
            Prefs.Jumped(new Vector3(4f, 0f, 1f), new Vector3(40f, 0f, 0f));
            Assert.Equal(0, Prefs.RecentRank(new Vector3(40f, 0f, 0f)));
            Assert.Equal(7, Prefs.RecentRank(new Vector3(10f, 0f, 0f)));

            string file = Path.Combine(BepInEx.Paths.ConfigPath, "com.lanrorio.portalnetwork.player.txt");
            // The tab in the world name is written as a space, and the numbers use a point with
            // one decimal despite the culture, so 12.34 becomes 12.3 and -5.06 becomes -5.1.
            Assert.Contains("Tab World|Ada\tdefault\t12.3\t1.0\t-5.1", File.ReadAllLines(file));
            // The malformed line must be skipped when the file is read again.
            File.AppendAllText(file, "a line\tof the wrong shape\n");
            // As in a new session: what was read is forgotten and the file read again.
            typeof(Prefs).GetField("loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            ((List<string[]>)typeof(Prefs).GetField("lines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            // After the reset everything comes back from the file: the default, the favourite (a
            // point 0.4 away still matches), both recent ranks, and the origin of the last jump,
            // (4, 0, 1).
            Prefs.SetDefault(new Vector3(12.3f, 1f, -5.1f));
            Assert.True(Prefs.GetDefault(out Vector3 d));
            Assert.True(Vector3.Distance(d, new Vector3(12.3f, 1f, -5.1f)) < 0.01f);
            Assert.True(Prefs.IsFavourite(new Vector3(7f, 0f, 7.4f)));
            Assert.Equal(0, Prefs.RecentRank(new Vector3(40f, 0f, 0f)));
            Assert.Equal(7, Prefs.RecentRank(new Vector3(10f, 0f, 0f)));
            Assert.True(Prefs.LastFrom(out Vector3 from) && from == new Vector3(4f, 0f, 1f));
        }

        [Fact]
        public void AccessApplyChangesOnlyWhatItShouldAndShareRowsReadBack()
        {
            Fresh();
            ZDO z = World.Zdo(World.Portal("P", 0f, 0f));
            // A legacy portal made public stops being legacy, and OpWard with 0 turns wards off.
            z.Set(Access.LegacyKey, 1);
            Assert.True(Access.Apply(z, Access.OpPublic, "1", ""));
            Assert.True(Access.IsPublic(z) && !Access.IsLegacy(z));
            Assert.True(Access.Apply(z, Access.OpWard, "0", ""));
            Assert.False(Access.WardsAllowed(z));
            // With the legacy flag clear, the legacy answer is refused; with it set, keep makes
            // the portal public and private makes it neither.
            Assert.False(Access.Apply(z, Access.OpLegacy, "private", ""));
            z.Set(Access.LegacyKey, 1);
            Assert.True(Access.Apply(z, Access.OpLegacy, "keep", ""));
            Assert.True(Access.IsPublic(z) && !Access.IsLegacy(z));
            z.Set(Access.LegacyKey, 1);
            Assert.True(Access.Apply(z, Access.OpLegacy, "private", ""));
            Assert.False(Access.IsPublic(z) || Access.IsLegacy(z));
            // An unknown operation number is refused.
            Assert.False(Access.Apply(z, 9, "1", ""));

            // A | or a newline in a name becomes a space. A second name under the same id is
            // refused, names without an id are compared ignoring case, an empty id with an empty
            // name is refused, and a long name is cut to 80 characters.
            Assert.True(Access.Apply(z, Access.OpAddShare, "Steam_5", "Bo|b\nX"));
            Assert.False(Access.Apply(z, Access.OpAddShare, "Steam_5", "Other"));
            Assert.True(Access.Apply(z, Access.OpAddShare, "", "cy"));
            Assert.False(Access.Apply(z, Access.OpAddShare, "", "CY"));
            Assert.False(Access.Apply(z, Access.OpAddShare, "", ""));
            Assert.True(Access.Apply(z, Access.OpAddShare, "", new string('n', 100)));
            // Entries are stored as id|name, one per line, in the order they were added.
            Assert.Equal("Steam_5|Bo b X\n|cy\n|" + new string('n', 80), z.GetString(Access.ShareKey, ""));
            // An entry with an id is removed only by that id, not by its name; a name-only entry
            // is removed by its name, ignoring case.
            Assert.True(Access.Apply(z, Access.OpRemoveShare, "", "CY"));
            Assert.False(Access.Apply(z, Access.OpRemoveShare, "", "Bo b X"));
            Assert.True(Access.Apply(z, Access.OpRemoveShare, "Steam_5", ""));
            Assert.Equal("|" + new string('n', 80), z.GetString(Access.ShareKey, ""));
            for (int i = 0; i < 70; i++) Access.Apply(z, Access.OpAddShare, "id" + i, "p");
            // Seventy more adds stop at 64 entries in all.
            Assert.Equal(64, Access.Shares(z).Count);

            z.Set(Access.ShareKey, "Steam_5|Bo\n|cy\n\nold name\nid|na|me");
            // Reading skips the empty line, takes a line without | as a name with an empty id, and
            // splits only at the first |, so na|me stays whole.
            Assert.Equal(new[] { ("Steam_5", "Bo"), ("", "cy"), ("", "old name"), ("id", "na|me") },
                Access.Shares(z).Select(e => (e.Key, e.Value)));
        }
    }
}
