/*
 * Tests destination pictures. A portal near the player is photographed with the main camera and
 * saved as a DXT1 cache file per time-of-day slot, both locally and in a shared folder. Pictures
 * move between client and server in 44 parts over routed RPCs: WG_PicUp uploads, WG_PicAsk
 * requests and WG_PicPart replies. ZRoutedRpc.Deliver injects a call as if a peer had sent it,
 * Outbox records what was sent, and Loop advances time. This is how the tests reach the retake
 * interval, the ask interval and the per-peer rate windows. Key validation and part assembly are
 * also covered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Worldgate.Tests
{
    public class PreviewTests
    {
        /// <summary>
        /// A picture is 1024 × 1408 pixels at DXT1's half byte per pixel, 1441792 / 2 = 720896
        /// bytes. That is exactly 44 parts of 16384 bytes.
        /// </summary>
        private const int Size = 720896, PartSize = 16384;
        private const string Up = "WG_PicUp", Ask = "WG_PicAsk", Part = "WG_PicPart";

        [Fact]
        public void NearPortalIsSnappedCachedPerTimeOfDayAndServed()
        {
            Fresh();
            // Day fraction 0.5 gives the slot Preview.Day, which the file name ends with as _0.
            // Fraction 0 gives _1.
            EnvMan.instance.SetDayFraction(0.5f);
            Camera cam = Camera.main;
            // Disabling GameCamera keeps the pose set here in place, so the camera's state can be
            // compared before and after the snapshot.
            cam.GetComponent<GameCamera>().enabled = false;
            cam.transform.SetPositionAndRotation(new Vector3(1f, 2f, 3f), Quaternion.Euler(10f, 20f, 0f));
            var before = (cam.transform.position, cam.transform.rotation, cam.fieldOfView, cam.aspect, cam.cullingMask);
            Vector3 at = new Vector3(0f, 0f, 5f);
            GameWorld.Build(HousingPiece.PrefabName, at, Quaternion.Euler(0f, 90f, 0f));
            var h = new Harmony("wg.tests.preview");
            // A Harmony postfix on Camera.Render writes each render's pose, target size and mask
            // into seen. It is removed in finally so later tests render normally.
            h.Patch(AccessTools.Method(typeof(Camera), nameof(Camera.Render)), postfix: new HarmonyMethod(typeof(PreviewTests), nameof(Seen)));
            try { Loop.Seconds(3); }
            finally { h.UnpatchAll("wg.tests.preview"); }

            // the view in front of the portal, without characters, then the camera as it was
            Assert.True(Vector3.Distance(at + new Vector3(1.2f, 1.7f, 0f), seen.pos) < 0.01f);
            // The portal is turned 90° about Y, so its front faces +X. The snapshot camera stands
            // 1.2 m in front of it and 1.7 m up, looking along +X.
            Assert.True(Vector3.Distance(Vector3.right, seen.fwd) < 0.01f);
            // The mask ANDed with the character layer must be 0, so characters are left out of the
            // picture.
            Assert.Equal((1024, 1408, 0), (seen.w, seen.h, seen.mask & LayerMask.GetMask("character")));
            // Every camera property captured earlier is restored, and the target texture is
            // cleared.
            Assert.Equal(before, (cam.transform.position, cam.transform.rotation, cam.fieldOfView, cam.aspect, cam.cullingMask));
            Assert.Null(cam.targetTexture);
            // The name is the position key "x_y_z" followed by the slot, so (0, 0, 5) in the day
            // slot gives 0_0_5_0.dxt. The shared folder holds an identical copy.
            string day = Path.Combine(Preview.Dir(), "0_0_5_0.dxt"), shared = Path.Combine(Preview.Dir(), "shared", "0_0_5_0.dxt");
            byte[] pic = File.ReadAllBytes(day);
            Assert.Equal(Size, pic.Length);
            Assert.Equal(pic, File.ReadAllBytes(shared));
            Texture2D t = Preview.I.Get(at, Preview.Day);
            Assert.Equal(TextureFormat.DXT1, t.format);
            Assert.Equal(pic, t.GetRawTextureData());

            // Night is a separate slot and gets its own file.
            EnvMan.instance.SetDayFraction(0f);
            Loop.Seconds(2.5f);
            Assert.True(File.Exists(Path.Combine(Preview.Dir(), "0_0_5_1.dxt")));
            // taken again only after ten minutes
            File.Delete(day);
            // Counted from the first snapshot, the first check comes about 2.5 + 290 + 3 ≈ 298 s
            // later and the second about 606 s later. These fall on either side of the ten-minute
            // retake limit.
            Loop.Seconds(290);
            EnvMan.instance.SetDayFraction(0.5f);
            Loop.Seconds(3);
            Assert.False(File.Exists(day));
            Loop.Seconds(305);
            EnvMan.instance.SetDayFraction(0.5f);
            Loop.Seconds(3);
            Assert.True(File.Exists(day));

            // a new session: the cache file, then the server's copy, else nothing and no disk read for a while
            pic = File.ReadAllBytes(day);
            // Each World.Start begins a session with nothing in memory, so Get has to read from
            // disk.
            World.Start();
            Assert.Equal(pic, Preview.I.Get(at, Preview.Day).GetRawTextureData());
            World.Start();
            // With the local file gone, the shared copy that this server holds is used.
            File.Delete(day);
            Assert.Equal(pic, Preview.I.Get(at, Preview.Day).GetRawTextureData());
            World.Start();
            File.Delete(shared);
            // With both copies gone, Get returns null and remembers the miss. A file written back
            // is not read after 3 s but is read after 6 s.
            Assert.Null(Preview.I.Get(at, Preview.Day));
            File.WriteAllBytes(day, pic);
            Loop.Seconds(3);
            Assert.Null(Preview.I.Get(at, Preview.Day));
            Loop.Seconds(3);
            Assert.NotNull(Preview.I.Get(at, Preview.Day));
        }

        /// <summary>
        /// Static because the Harmony postfix that fills it is static. It holds the last render
        /// seen.
        /// </summary>
        private static (Vector3 pos, Vector3 fwd, int w, int h, int mask) seen;
        private static void Seen(Camera __instance) =>
            seen = (__instance.transform.position, __instance.transform.forward, __instance.targetTexture.width, __instance.targetTexture.height, __instance.cullingMask);

        /// <summary>
        /// The upload interval allowed to one uploader is not shown here, so the 11-second waits
        /// between attempts are only spacing between them.
        /// </summary>
        [Fact]
        public void PicturesTravelInPartsBetweenClientAndServer()
        {
            // a client: its snapshot goes up in 44 parts; a missing picture is asked for every two minutes at most
            Fresh(asClient: true);
            EnvMan.instance.SetDayFraction(0.5f);
            // The client's portal near the player is snapped within 8 s, and its picture is sent
            // to the server peer.
            World.Portal("A", 0f, 5f);
            Loop.Seconds(8);
            var up = Sent(Up, ZNet.ServerPeerID);
            Assert.Equal(44, up.Count);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Preview.Dir(), "0_0_5_0.dxt")), up.SelectMany(p => p.data).ToArray());
            // Every part carries the same key, slot 0 and count 44, and together they rebuild the
            // local file byte for byte.
            Assert.All(up, p => Assert.Equal(("0_0_5", 0, 44), (p.key, p.slot, p.count)));
            Vector3 far = new Vector3(100f, 0f, 0f);
            // The first Get for a picture the client lacks sends one ask. Ten seconds later
            // nothing more is asked, but after 125 s in total, more than two minutes, a second ask
            // goes out.
            Assert.Null(Preview.I.Get(far, Preview.Day));
            Loop.Seconds(10);
            Assert.Null(Preview.I.Get(far, Preview.Day));
            Assert.Single(Asks());
            Loop.Seconds(115);
            Preview.I.Get(far, Preview.Day);
            Assert.Equal(2, Asks().Count);
            byte[] pic = Pic(3);
            // Once all 44 reply parts have arrived, the picture is served from memory and written
            // under 100_0_0_0.dxt.
            Send(ZNet.ServerPeerID, Part, "100_0_0", 0, pic);
            Assert.Equal(pic, Preview.I.Get(far, Preview.Day).GetRawTextureData());
            Assert.Equal(pic, File.ReadAllBytes(Path.Combine(Preview.Dir(), "100_0_0_0.dxt")));

            // the server: kept from a near player who may use the portal; refused or broken uploads change nothing
            Fresh();
            long bob = Join("Bob", 50f);
            // The portal is built by the joined player 5 m from where they stand, so they are its
            // owner.
            GameWorld.Build(HousingPiece.PrefabName, new Vector3(55f, 0f, 0f), Quaternion.identity, GameWorld.PlayerIdOf(bob));
            Loop.Step();
            Send(bob, Up, "55_0_0", 0, pic);
            string file = Path.Combine(Preview.Dir(), "shared", "55_0_0_0.dxt");
            Assert.Equal(pic, File.ReadAllBytes(file));
            // One newcomer stands 1 m from the portal but has no right to it. The other is an
            // admin but 150 m away. Neither upload replaces the stored picture.
            long eve = Join("Eve", 56f), dan = Join("Dan", 200f);
            ZNet.instance.m_adminList.Add("Steam_" + (1000 + dan));
            Send(eve, Up, "55_0_0", 0, Pic(5));
            Send(dan, Up, "55_0_0", 0, Pic(5));
            Loop.Seconds(11);
            // An upload 8 bytes short, and one made of only 43 of the 44 parts, both leave the
            // stored file as it was.
            Send(bob, Up, "55_0_0", 0, Pic(5).Take(Size - 8).ToArray());
            Loop.Seconds(11);
            Send(bob, Up, "55_0_0", 0, Pic(5), 0, 43);
            Assert.Equal(pic, File.ReadAllBytes(file));

            // sent back in parts, one picture at a time per asker
            Loop.Seconds(11);
            Send(bob, Up, "55_0_0", 1, Pic(7));
            ZRoutedRpc.instance.Deliver(bob, Ask, "55_0_0", 0);
            ZRoutedRpc.instance.Deliver(bob, Ask, "55_0_0", 1);
            ZRoutedRpc.instance.Deliver(eve, Ask, "55_0_0", 0);
            Loop.Seconds(10);
            var back = Sent(Part, bob);
            // 44 parts for each of the owner's two slots. The first 44 make up slot 0 entirely, so
            // one picture is finished before the next is started. The asker without access gets
            // nothing.
            Assert.Equal(88, back.Count);
            Assert.Equal(pic, back.Take(44).SelectMany(p => p.data).ToArray());
            Assert.Equal(Pic(7), back.Skip(44).SelectMany(p => p.data).ToArray());
            Assert.Empty(Sent(Part, eve));
        }

        [Fact]
        public void OnlyKeysOfThreeIntegersAreTaken()
        {
            Fresh(asClient: true);
            // Counts every file under the cache path, so any write at all would show.
            int Files() => Directory.GetFiles(BepInEx.Paths.CachePath, "*", SearchOption.AllDirectories).Length;
            int before = Files();
            // The cases are two numbers, four numbers, a non-integer, a key with ../ segments and
            // an empty key. None of them may create a file.
            foreach (string key in new[] { "1_2", "1_2_3_4", "a_0_0", "0_0_../../../x", "" })
                Send(ZNet.ServerPeerID, Part, key, 0, Pic(1));
            Assert.Equal(before, Files());
            // Negative integers still form a valid key.
            Send(ZNet.ServerPeerID, Part, "-3_0_7", 0, Pic(1));
            Assert.Equal(before + 1, Files());
        }

        [Fact]
        public void PartsAssembleOnlyIntoOneWholePictureFromOneUploader()
        {
            Fresh();
            long bob = Join("Bob", 50f), cy = Join("Cy", 52f);
            ZNet.instance.m_adminList.Add("Steam_" + (1000 + cy));
            GameWorld.Build(HousingPiece.PrefabName, new Vector3(55f, 0f, 0f), Quaternion.identity, GameWorld.PlayerIdOf(bob));
            Loop.Step();
            string file = Path.Combine(Preview.Dir(), "shared", "55_0_0_0.dxt");
            byte[] a = Pic(2), b = Pic(9);
            // a part that tells another count starts over
            Send(bob, Up, "55_0_0", 0, a, 0, 43);
            // The last part claims 45 parts instead of 44, so assembly starts over and no file
            // appears.
            Send(bob, Up, "55_0_0", 0, a, 43, 44, count: 45);
            // indices outside the count
            Send(cy, Up, "55_0_0", 0, a, 0, 44, count: 43);
            ZRoutedRpc.instance.Deliver(cy, Up, Pkg("55_0_0", 0, -1, 44, new byte[8]));
            Assert.False(File.Exists(file));
            Loop.Seconds(11);
            // two uploaders' parts never mix
            Send(bob, Up, "55_0_0", 0, a, 0, 22);
            Send(cy, Up, "55_0_0", 0, b, 22, 44);
            Assert.False(File.Exists(file));
            Send(bob, Up, "55_0_0", 0, a, 22, 44);
            Assert.Equal(a, File.ReadAllBytes(file));
            Loop.Seconds(11);
            // a part over the size, even with the total right
            ZRoutedRpc.instance.Deliver(bob, Up, Pkg("55_0_0", 1, 0, 44, a.Take(PartSize + 1).ToArray()));
            for (int i = 1; i < 44; i++)
                ZRoutedRpc.instance.Deliver(bob, Up, Pkg("55_0_0", 1, i, 44, a.Skip(PartSize + 1 + (i - 1) * PartSize).Take(PartSize).ToArray()));
            Assert.False(File.Exists(Path.Combine(Preview.Dir(), "shared", "55_0_0_1.dxt")));
        }

        [Fact]
        public void UploadsAndAsksKeepToSlidingWindows()
        {
            Fresh();
            long bob = Join("Bob", 50f);
            GameWorld.Build(HousingPiece.PrefabName, new Vector3(55f, 0f, 0f), Quaternion.identity, GameWorld.PlayerIdOf(bob));
            Loop.Step();
            string file = Path.Combine(Preview.Dir(), "shared", "55_0_0_0.dxt");
            byte[] pic = Pic(4);
            // 60 parts per 10 s: 30 at 0 s and 30 at 6 s leave room for 30 at 10.5 s
            for (int i = 0; i < 60; i++)
            {
                // The 60 parts under key 9_9_9 are empty and lead to no picture, yet they fill
                // this peer's window.
                if (i == 30) Loop.Seconds(6);
                ZRoutedRpc.instance.Deliver(bob, Up, Pkg("9_9_9", 0, 0, 44, new byte[0]));
            }
            // At 10.5 s the 30 parts from 0 s have left the window, so only the first 30 of the 44
            // parts fit.
            Loop.Seconds(4.5f);
            Send(bob, Up, "55_0_0", 0, pic);
            Assert.False(File.Exists(file));
            Loop.Seconds(6);
            // At 16.5 s the 30 parts sent at 6 s have left the window. Parts 31 to 43 arrive, but
            // nothing is written until the missing part 30 completes the picture together with the
            // parts already held.
            Send(bob, Up, "55_0_0", 0, pic, 31, 44);
            Assert.False(File.Exists(file));
            Send(bob, Up, "55_0_0", 0, pic, 30, 31);
            Assert.Equal(pic, File.ReadAllBytes(file));

            // six asks a minute
            for (int i = 0; i < 6; i++) ZRoutedRpc.instance.Deliver(bob, Ask, "9_9_9", 0);
            ZRoutedRpc.instance.Deliver(bob, Ask, "55_0_0", 0);
            Loop.Seconds(10);
            Assert.Empty(Sent(Part, bob));
            Loop.Seconds(51);
            // 61 s after the first asks the window has passed, and the picture goes out in 44
            // parts.
            ZRoutedRpc.instance.Deliver(bob, Ask, "55_0_0", 0);
            Loop.Seconds(10);
            Assert.Equal(44, Sent(Part, bob).Count);
        }

        private static void Fresh(bool asClient = false)
        {
            World.Start(asClient);
            Directory.CreateDirectory(BepInEx.Paths.CachePath);
            string root = Path.GetDirectoryName(Preview.Dir());
            // Deletes the parent of Preview.Dir, the whole preview cache root, so no picture from
            // an earlier test can be found.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Loop.Seconds(1);    // past the world's first stamping, which leaves every portal public
        }

        /// <summary>
        /// The owner of the joined player's ZDO is used as that peer's id in Deliver and Outbox.
        /// </summary>
        private static long Join(string name, float x) =>
            GameWorld.Join(name, new Vector3(x, 0f, 0f)).GetComponent<ZNetView>().GetZDO().GetOwner();

        /// <summary>
        /// Byte i is i × seed mod 251, so pictures with different seeds differ and are the same on
        /// every run.
        /// </summary>
        private static byte[] Pic(int seed) => Enumerable.Range(0, Size).Select(i => (byte)(i * seed % 251)).ToArray();

        /// <summary>
        /// Writes the part layout the tests rely on: key, slot, index, count, then data.
        /// </summary>
        private static ZPackage Pkg(string key, int slot, int index, int count, byte[] data)
        {
            var p = new ZPackage();
            p.Write(key); p.Write(slot); p.Write(index); p.Write(count); p.Write(data);
            return p;
        }

        // Parts [first, end) of a picture, delivered from a peer.
        private static void Send(long from, string rpc, string key, int slot, byte[] pic, int first = 0, int end = 44, int count = 44)
        {
            // Part i is bytes i × 16384 onward, up to 16384 of them. A short array yields short or
            // empty trailing parts, while count stays whatever the caller passes.
            for (int i = first; i < end; i++)
                ZRoutedRpc.instance.Deliver(from, rpc, Pkg(key, slot, i, count, pic.Skip(i * PartSize).Take(PartSize).ToArray()));
        }

        /// <summary>
        /// Each Outbox entry's parameters hold a nested package, which is unwrapped and read in the
        /// same order Pkg writes.
        /// </summary>
        private static List<(string key, int slot, int index, int count, byte[] data)> Sent(string rpc, long to) =>
            ZRoutedRpc.instance.Outbox.Where(d => d.m_method == rpc && d.m_targetPeerID == to).Select(d =>
            {
                ZPackage p = new ZPackage(d.m_parameters.GetArray()).ReadPackage();
                return (p.ReadString(), p.ReadInt(), p.ReadInt(), p.ReadInt(), p.ReadByteArray());
            }).ToList();

        /// <summary>
        /// Collects every ask sent, whatever its target.
        /// </summary>
        private static List<ZRoutedRpc.RoutedRPCData> Asks() => ZRoutedRpc.instance.Outbox.FindAll(d => d.m_method == Ask);
    }
}
