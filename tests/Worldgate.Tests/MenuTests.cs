/*
 * End-to-end tests of the portal menu against a simulated game. Each test starts a fresh world,
 * places portals, opens the menu by interacting with one, then finds, reads and presses the
 * screen's objects by their names. The helpers here (Fresh, Screen, Find, Text, Rows, Row, Press,
 * Open, Type) are also used by MenuRuleTests through a static import. Find sees only shown
 * objects, and Press, Open and Type advance the loop, so each assert reads the screen as it stands
 * after the menu has answered. The tests cover listing, search, sorting, linking through the
 * server, renaming, the default destination, sharing and input while the menu is open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldgate;
using Xunit;

namespace Worldgate.Tests
{
    public class MenuTests
    {
        // A fresh world named after the test, so the player's saved choices start empty.
        internal static void Fresh(bool client = false, [CallerMemberName] string world = "")
        {
            // The world and the game world start in the same mode, host or client, and two loop
            // steps run before the test places anything.
            World.Start(client);
            GameWorld.Start(client, world);
            Loop.Step(2);
        }

        /// <summary>
        /// Null when no canvas of that name exists, which is how the tests check that the menu has
        /// closed.
        /// </summary>
        internal static Transform Screen() => Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.name == "WorldgateMenu")?.transform;

        // The shown objects of that name, in the tree's order.
        internal static List<Transform> Find(string name, Transform within = null)
        {
            var found = new List<Transform>();
            void Walk(Transform t)
            {
                // Returning before the children means a hidden panel hides its whole subtree, even
                // where a child is itself active.
                if (!t.gameObject.activeSelf) return;
                if (t.name == name) found.Add(t);
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
            }
            // With no menu open and no subtree given, the result is an empty list rather than an
            // error.
            Transform top = within ?? Screen();
            if (top != null) Walk(top);
            return found;
        }

        /// <summary>
        /// The first match that carries a TMP_Text wins; First throws when none does, so a missing
        /// label fails the test with an exception.
        /// </summary>
        internal static string Text(string name, Transform within = null) =>
            Find(name, within).Select(t => t.GetComponent<TMP_Text>()).First(l => l != null).text;

        /// <summary>
        /// The row names in tree order, which is the order shown on screen.
        /// </summary>
        internal static List<string> Rows() => Find("Row").Select(r => Text("Name", r)).ToList();

        internal static Transform Row(string name) => Find("Row").First(r => Text("Name", r) == name);

        internal static void Press(string button, Transform within = null, int n = 0)
        {
            // Matches without a Button are skipped, and n picks among those that remain, for
            // example the second Person entry.
            Button b = Find(button, within).Select(t => t.GetComponent<Button>()).Where(x => x != null).ElementAt(n);
            // onClick.Invoke would run the listeners even on a disabled button, so this check
            // makes a disabled button fail the test instead.
            Assert.True(b.interactable, button + " can't be pressed");
            b.onClick.Invoke();
            Loop.Step();
        }

        internal static void Open(TeleportWorld tw)
        {
            // One loop step follows so that the menu, or a refusal message, exists before the next
            // assert.
            tw.Interact(Player.m_localPlayer, false);
            Loop.Step();
        }

        // The name box (0) or the search box (1).
        internal static void Type(int box, string text)
        {
            // Only active input fields are counted, so the index refers to the boxes on the open
            // screen; 0.3 seconds of game time then pass before the caller reads the rows.
            Screen().GetComponentsInChildren<TMP_InputField>(false)[box].text = text;
            Loop.Seconds(0.3f);
        }

        [Fact]
        public void MenuOpensListsSearchesSortsAndCloses()
        {
            Fresh();
            // A ward owned by another player id guards this portal, so opening it posts the
            // no-access message and shows no screen.
            TeleportWorld locked = World.Portal("Locked", 500f, 500f);
            GameWorld.Build("guard_stone", new Vector3(500f, 0f, 500f), Quaternion.identity, 424242L);
            Loop.Step();
            Open(locked);
            Assert.Equal(Localization.instance.Localize("$piece_noaccess"), World.Messages.Last());
            Assert.Null(Screen());

            TeleportWorld src = World.Portal("Src", 0f, 0f);
            World.Portal("Home", 0f, 40f);
            World.Portal("home", 0f, 20f);
            TeleportWorld far = World.Portal("Far", 0f, 1500f);
            Open(src);
            // Distances from Src: home 20, Home 40, Locked about 707, Far 1500; same-named twins
            // are numbered by distance, so the nearer one is HOME (1).
            Assert.Equal(new[] { "HOME (1)", "HOME (2)", "LOCKED", "FAR" }, Rows());
            Assert.Equal(Tr.U("unit_m", "20"), Text("Dist", Row("HOME (1)")));
            Assert.Equal(Tr.U("unit_km", "1.5"), Text("Dist", Row("FAR")));

            // The padding spaces and lower case in later searches show that search text is trimmed
            // and matched without regard to case.
            Type(1, " FAR ");
            Assert.Equal(new[] { "FAR" }, Rows());
            string biome = Text("BiomeName", Row("FAR"));
            // The search also matches biome names, so every row left shares that biome.
            Type(1, biome.ToLowerInvariant());
            Assert.Contains("FAR", Rows());
            Assert.All(Find("Row"), r => Assert.Equal(biome, Text("BiomeName", r)));
            Type(1, "");

            // By name the order is FAR, HOME (1), HOME (2), LOCKED; once LOCKED is starred it
            // moves to the top, and its gem turns fully opaque.
            Press("NAME");
            Assert.Equal("FAR", Rows().First());
            Assert.Equal("LOCKED", Rows().Last());
            Press("Star", Row("LOCKED"));
            Assert.Equal("LOCKED", Rows().First());
            Assert.Equal(1f, Find("Gem", Row("LOCKED"))[0].GetComponent<Image>().color.a);
            Assert.True(Find("Gem", Row("FAR"))[0].GetComponent<Image>().color.a < 1f);
            Press("DISTANCE");
            // Favourites stay first under distance sorting too, and the rest keep their distance
            // order.
            Assert.Equal(new[] { "LOCKED", "HOME (1)", "HOME (2)", "FAR" }, Rows());

            // MAP shows that row's portal on the minimap and also closes the menu.
            Press("MAP", Row("FAR"));
            Loop.Seconds(1f);
            Assert.Equal(far.transform.position, Minimap.instance.m_shownPoint);
            Assert.Null(Screen());

            Open(src);
            Press("CLOSE");
            Loop.Seconds(1f);
            Assert.Null(Screen());
            Open(src);
            ZInput.Press(KeyCode.Escape);
            Loop.Seconds(1f);
            Assert.Null(Screen());

            // Without its frame, a menu rebuilt for each new language keeps only its own rails.
            var noFrame = new HarmonyLib.Harmony("wg.tests.menu");
            // The Harmony prefix makes FrameFx.Build return null without running, so no frame is
            // built.
            noFrame.Patch(HarmonyLib.AccessTools.Method(typeof(FrameFx), nameof(FrameFx.Build)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(MenuTests), nameof(NoFrame)));
            try
            {
                foreach (string language in new[] { "German", "English" })
                {
                    Localization.instance.SetLanguage(language);
                    Open(src);
                    ZInput.Press(KeyCode.Escape);
                    Loop.Seconds(1f);
                }
            }
            finally { noFrame.UnpatchAll("wg.tests.menu"); }
            // The rails list is read by reflection from the one Menu; after two rebuilds every
            // entry must still be a live reference.
            var rails = (List<RectTransform>)typeof(Menu).GetField("rails", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(Object.FindObjectsByType<Menu>(FindObjectsSortMode.None)[0]);
            Assert.All(rails, r => Assert.True(r != null));
        }

        /// <summary>
        /// Returning false skips the original method, so its caller receives the null set here.
        /// </summary>
        private static bool NoFrame(ref FrameFx __result)
        {
            __result = null;
            return false;
        }

        [Fact]
        public void ActivateAndEnterLinkThroughTheServer()
        {
            Fresh();
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            TeleportWorld a = World.Portal("Alpha", 0f, 300f);
            TeleportWorld b = World.Portal("Beta", 0f, 100f);
            Open(src);
            // Rows start BETA (100) then ALPHA (300); ACTIVATE asks the server, and after a second
            // the link, the Dest label, the badge and the hover text all show BETA.
            Press("ACTIVATE", Row("BETA"));
            Loop.Seconds(1f);
            Assert.Equal(World.Zdo(b).m_uid, World.Zdo(src).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            Assert.Equal("BETA", Text("Dest"));
            Assert.NotEmpty(Find("ActiveBadge", Row("BETA")));
            Assert.Contains(Tr.T("hover_goes", "Beta"), src.GetHoverText());
            // The linked message is held back while the screen is open and posted only once it
            // closes.
            Assert.DoesNotContain(Tr.T("linked", "Beta"), World.Messages);
            Press("CLOSE");
            Loop.Seconds(1f);
            Assert.Contains(Tr.T("linked", "Beta"), World.Messages);

            Open(src);
            // Down moves from BETA to ALPHA and Return activates it, changing the link without a
            // message, since the open screen already shows it.
            ZInput.Press(KeyCode.DownArrow);
            Loop.Step();
            ZInput.Press(KeyCode.Return);
            Loop.Seconds(2f);
            Assert.Equal("ALPHA", Text("Dest"));
            Assert.DoesNotContain(Tr.T("linked", "Alpha"), World.Messages);   // the open screen shows it
            Assert.Equal(World.Zdo(a).m_uid, World.Zdo(src).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        }

        [Fact]
        public void DisconnectUnlinks()
        {
            Fresh();
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            World.Link(src, World.Portal("Alpha", 0f, 300f));
            Loop.Seconds(1f);   // past the server's one-select-per-half-second
            Open(src);
            Assert.Equal("ALPHA", Text("Dest"));
            Press("DISCONNECT");
            Loop.Seconds(1f);
            Assert.Equal(Tr.U("none"), Text("Dest"));
            // DISCONNECT clears the portal's connection, and the unlinked message again waits
            // until the menu closes.
            Assert.True(World.Zdo(src).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
            Press("CLOSE");
            Loop.Seconds(1f);
            Assert.Contains(Tr.T("unlinked"), World.Messages);
        }

        [Fact]
        public void RenameStripsCapsKeepsTheLinkAndNeedsRights()
        {
            Fresh();
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            TeleportWorld a = World.Portal("Alpha", 0f, 300f);
            World.Link(src, a);
            Open(src);
            // The markup tags are stripped, leaving Hall, and the existing link to Alpha survives
            // the rename.
            Type(0, "<b>Hall</b>");
            Press("RENAME");
            Loop.Seconds(1f);
            Assert.Equal("Hall", src.GetText());
            Assert.Equal(World.Zdo(a).m_uid, World.Zdo(src).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            // A 60-character name set directly is cut to 40 once a loop step has run.
            src.SetText(new string('x', 60));
            Loop.Step();
            Assert.Equal(40, src.GetText().Length);

            // In a client world, a portal owned by another id and already seen refuses the rename;
            // the refusal message is there without waiting.
            Fresh(client: true);
            TeleportWorld theirs = World.Portal("Theirs", 0f, 0f);
            World.Zdo(theirs).Set(Access.OwnerKey, "Steam_9");
            World.Zdo(theirs).Set(Access.SeenKey, 1);
            Open(theirs);
            Type(0, "Mine now");
            Press("RENAME");
            Assert.Equal("Theirs", theirs.GetText());
            Assert.Contains(Tr.T("r_notowner"), World.Messages);
        }

        [Fact]
        public void BackDefaultAndNewPortalGetsTheDefault()
        {
            Fresh();
            TeleportWorld home = World.Portal("Home", 0f, 5f);
            TeleportWorld far = World.Portal("Far", 0f, 1500f);
            World.Link(home, far);
            // Teleporting from Home takes the player to Far; after 15 seconds the player stands
            // within 6 units of it.
            home.Teleport(Player.m_localPlayer);
            Loop.Seconds(15f);
            Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, far.transform.position) < 6f);

            Open(far);
            // BACK links Far to the portal the player came from, Home.
            Press("BACK");
            Loop.Seconds(1f);
            Assert.Equal("HOME", Text("Dest"));
            Assert.Equal(World.Zdo(home).m_uid, World.Zdo(far).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            // The first press turns the default on, and a portal built 10 units away is linked to
            // Home within 4 seconds; the second press clears it, so the next new portal stays
            // unlinked.
            Press("MAKE DEFAULT");
            Assert.Equal(Tr.U("default_on"), Text("Text", Find("MAKE DEFAULT")[0]));
            Press("CLOSE");
            TeleportWorld fresh = World.Portal("New", 0f, 1510f);
            Loop.Seconds(4f);
            Assert.Equal(World.Zdo(home).m_uid, World.Zdo(fresh).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

            Open(far);
            Press("MAKE DEFAULT");
            Assert.Equal(Tr.U("default_set"), Text("Text", Find("MAKE DEFAULT")[0]));
            Press("CLOSE");
            TeleportWorld later = World.Portal("Later", 0f, 1520f);
            Loop.Seconds(4f);
            Assert.True(World.Zdo(later).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
        }

        [Fact]
        public void SharingIsForManagersInAWorldWithOthers()
        {
            Fresh();
            // Old exists a second before Src does, so only Old carries the legacy state used at
            // the end of the test.
            TeleportWorld old = World.Portal("Old", 0f, 10f);   // stamped on the world's first pass: legacy
            Loop.Seconds(1f);
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            Loop.Seconds(6f);
            Open(src);
            // While the player is alone, no sharing buttons appear, and the Access text names the
            // player in upper case.
            Assert.Empty(Find("EVERYONE"));
            Assert.Equal(Tr.U("why_admin", GameWorld.PlayerName.ToUpperInvariant()), Text("Access"));
            Press("CLOSE");
            Loop.Seconds(1f);

            // One player joins in person and a second is known only from the world's player
            // history, so the people panel shows both, the second marked by name.
            GameWorld.Join("Bob", new Vector3(5f, 0f, 0f));
            ZNet.World.m_playerHistory.Add(new ZNet.CrossNetworkUserInfo { m_displayName = "Cy" });
            ZDO z = World.Zdo(src);
            Open(src);
            Assert.Equal(Tr.U("everyone_off"), Text("Text", Find("EVERYONE")[0]));
            Press("EVERYONE");
            Loop.Seconds(1f);
            Assert.True(Access.IsPublic(z));
            Assert.Equal(Tr.U("everyone_on"), Text("Text", Find("EVERYONE")[0]));
            Press("WARD");
            Loop.Seconds(1f);
            Assert.False(Access.WardsAllowed(z));
            Assert.Equal(Tr.U("ward_off"), Text("Text", Find("WARD")[0]));

            Press("SHARE WITH +");
            Assert.Equal(new[] { "BOB", "CY" }, Find("Person").Select(p => Text("Name", p)));
            Assert.Equal(Tr.U("by_name"), Text("State", Find("Person")[1]));
            // The first press shares with the joined player under their id; the second shares with
            // the history-only player by name, with an empty id, giving one id|name line each.
            Press("Person");
            Loop.Seconds(1f);
            Press("Person", null, 1);
            Loop.Seconds(1f);
            string bob = ZNet.World.m_playerHistory.First(u => u.m_displayName == "Bob").m_id.ToString();
            Assert.Equal(new[] { bob + "|Bob", "|Cy" }, z.GetString(Access.ShareKey, "").Split('\n'));
            Assert.Equal(new[] { Tr.U("shared"), Tr.U("shared") }, Find("Person").Select(p => Text("State", p)));
            // Pressing the joined player again removes that share and leaves only the by-name
            // line.
            Press("Person");
            Loop.Seconds(1f);
            Assert.Equal("|Cy", z.GetString(Access.ShareKey, ""));
            Press("CLOSE");
            Loop.Seconds(1f);

            // The legacy portal asks first, showing KEEP SHARED and MAKE PRIVATE; MAKE PRIVATE
            // clears both public and legacy, and the normal EVERYONE button returns.
            Open(old);
            Assert.Equal(Tr.U("legacy_prompt"), Text("Access"));
            Assert.Empty(Find("EVERYONE"));
            Assert.NotEmpty(Find("KEEP SHARED"));
            Press("MAKE PRIVATE");
            Loop.Seconds(1f);
            Assert.False(Access.IsPublic(World.Zdo(old)) || Access.IsLegacy(World.Zdo(old)));
            Assert.NotEmpty(Find("EVERYONE"));
        }

        [Fact]
        public void WhileOpenTheHotbarKeepsStillAndTheGameSeesTextInput()
        {
            Fresh();
            TeleportWorld src = World.Portal("Src", 0f, 0f);
            HotkeyBar bar = Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None)[0];
            Open(src);
            // With the menu open, the hotbar key leaves the selection at -1, and the game reports
            // text input as visible.
            ZInput.PressButton("Hotbar1");
            Loop.Step();
            Assert.Equal(-1, bar.m_selected);
            Assert.True(TextInput.IsVisible());
            ZInput.Press(KeyCode.Escape);
            Loop.Seconds(1f);
            // Once the menu has closed, the same kind of key selects slot index 1 and text input
            // is no longer reported.
            ZInput.PressButton("Hotbar2");
            Loop.Step();
            Assert.Equal(1, bar.m_selected);
            Assert.False(TextInput.IsVisible());
        }
    }
}
