/*
 * Exercises the custom portal piece inside a simulated world, where World.Start builds a fresh
 * game, Loop advances game time, and World.Portal and World.Link place and pair portals. The tests
 * check that the piece is registered with the scene, the hammer's build list, the game's portal
 * hash list and localization. They check that its vortex reacts to the local player's distance
 * with mist, sounds and a cached destination picture. They check that stepping in waits for the
 * server's approval and obeys the travel-closed global key, and that a translation file overrides
 * strings until the language changes.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Worldgate;
using Xunit;

namespace Worldgate.Tests
{
    public class PieceTests
    {
        [Fact]
        public void WorldStartBuildsThePieceFromTheGamesPortalAndTheBundle()
        {
            World.Start();
            GameObject p = ZNetScene.instance.GetPrefab(HousingPiece.PrefabName);
            Assert.Contains(p, ZNetScene.instance.m_prefabs);
            Assert.NotNull(p.GetComponent<TeleportWorld>());
            // The portal component and the mesh named WG_Visual at the child path New/small_portal
            // must both sit on the same prefab.
            Assert.Equal("WG_Visual", p.transform.Find("New/small_portal").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.NotNull(p.GetComponentInChildren<Vortex>(true));
            Assert.Contains(p, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Contains(HousingPiece.Hash, Game.instance.PortalPrefabHash);
            Assert.Equal("Worldgate Portal", Localization.instance.Localize(p.GetComponent<Piece>().m_name));
        }

        [Fact]
        public void VortexShowsTheFarSideMistsAndSounds()
        {
            World.Start();
            TeleportWorld a = World.Portal("a", 0f, 30f), b = World.Portal("b", 310f, -40f);
            // A cached day picture of the destination.
            string pic = Path.Combine(Preview.Dir(), Preview.Key(b.transform.position) + "_" + Preview.Day + ".dxt");
            Directory.CreateDirectory(Preview.Dir());
            // The file holds only zeros. What matters is its name and that it has the length of
            // one whole picture.
            File.WriteAllBytes(pic, new byte[720896]);
            World.Link(a, b);
            Vortex vx = a.GetComponentInChildren<Vortex>(true);
            Material mat = vx.GetComponent<Renderer>().sharedMaterial;
            Loop.Seconds(1.5f);
            // With the player still away from the portal after 1.5 s, the vortex emits no mist.
            Assert.Equal(0f, vx.Mist.emission.rateOverTime.constant);

            // With MistAmount at 0.25 the expected emission rate is 10. The setting is put back to
            // 0.5 at the end, because the config value outlives this test.
            Plugin.MistAmount.Value = 0.25f;
            // This spot is 5 m from portal a at (0, 30), close enough to open the vortex.
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 25f);
            Loop.Seconds(0.2f);
            Assert.True(Playing(a, "portal_open.wav"));
            Assert.Equal(10f, vx.Mist.emission.rateOverTime.constant);
            Loop.Seconds(1.5f);
            Assert.NotNull(mat.GetTexture("_DayTex"));
            Assert.Equal(1f, mat.GetFloat("_Window"));
            Assert.True(Playing(a, "portal_loop.wav"));
            // While the vortex loop plays, the game's own SFX under _target_found_red stays muted.
            Assert.True(a.transform.Find("_target_found_red/SFX").GetComponent<AudioSource>().mute);

            // At the origin the player is 30 m from the portal, so the vortex closes again.
            Player.m_localPlayer.transform.position = Vector3.zero;
            Loop.Seconds(0.2f);
            Assert.True(Playing(a, "portal_close.wav"));
            Assert.Equal(0f, vx.Mist.emission.rateOverTime.constant);
            Plugin.MistAmount.Value = 0.5f;
            File.Delete(pic);
        }

        /// <summary>
        /// Looks through every child AudioSource, inactive ones included, for one that is playing
        /// the named clip.
        /// </summary>
        private static bool Playing(TeleportWorld tw, string clip) =>
            tw.GetComponentsInChildren<AudioSource>(true).Any(s => s.clip != null && s.clip.name == clip && s.isPlaying);

        [Fact]
        public void SteppingInJumpsAfterApprovalUnlessTravelIsClosed()
        {
            World.Start();
            TeleportWorld a = World.Portal("a", 0f, 5f), b = World.Portal("b", 200f, 0f);
            World.Link(a, b);
            Player me = Player.m_localPlayer;
            me.transform.position = a.transform.position;
            Loop.Step();
            Assert.False(me.IsTeleporting());   // held for the server's answer
            // The 12 s cover both the wait for the server's approval and the jump. Arrival counts
            // when the player is within 3 m of b.
            Loop.Seconds(12f);
            Assert.True(Vector3.Distance(me.transform.position, b.transform.position) < 3f);

            // A second World.Start gives a fresh world, so the portals and the player reference
            // are all fetched again.
            World.Start();
            a = World.Portal("a", 0f, 5f); b = World.Portal("b", 200f, 0f);
            World.Link(a, b);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.PortalCantTravel.ToString());
            me = Player.m_localPlayer;
            me.transform.position = a.transform.position;
            Loop.Seconds(12f);
            // With PortalCantTravel set, the player has not moved at all, and the refusal text
            // appears among World.Messages.
            Assert.Equal(a.transform.position, me.transform.position);
            Assert.Contains("Portal travel is closed in this world", World.Messages);
        }

        [Fact]
        public void TranslationFileReplacesKeysAndReloadsOnLanguageSwitch()
        {
            World.Start();
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Translations");
            string file = Path.Combine(dir, "German.txt");
            Directory.CreateDirectory(dir);
            try
            {
                // Only the key "piece" is overridden. $wg_piece_desc still resolves to its English
                // text, so keys missing from the file keep their default.
                File.WriteAllText(file, "# German\npiece = Netzportal\n");
                Localization.instance.SetLanguage("German");
                Assert.Equal("Netzportal: A portal you can point at any other network portal you may use.",
                    Localization.instance.Localize("$wg_piece: $wg_piece_desc"));
                // Switching back to English reloads the strings and drops the German override.
                Localization.instance.SetLanguage("English");
                Assert.Equal("Worldgate Portal", Localization.instance.Localize("$wg_piece"));
            }
            finally
            {
                File.Delete(file);
                // The directory is removed only when it is empty, so other translation files
                // survive.
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
        }
    }
}
