using System.IO;
using System.Linq;
using UnityEngine;
using Worldgate;
using Xunit;
using Xunit.Abstractions;

namespace Worldgate.Tests
{
    public class PreviewTests
    {
        private readonly ITestOutputHelper o;
        public PreviewTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void Explore()
        {
            World.Start();
            EnvMan.instance.SetDayFraction(0.5f);
            Camera cam = Camera.main;
            cam.transform.SetPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(10, 20, 0));
            var tw = World.Portal("A", 0, 5);
            Loop.Seconds(3);
            o.WriteLine(Preview.Dir());
            foreach (var f in Directory.GetFiles(Preview.Dir(), "*", SearchOption.AllDirectories)) o.WriteLine(f + " " + new FileInfo(f).Length);
            o.WriteLine(cam.transform.position + " " + cam.fieldOfView + " " + cam.aspect + " " + cam.cullingMask + " " + (cam.targetTexture == null));
            o.WriteLine(string.Join("\n", World.Log.ToString().Split('\n').Where(l => l.Contains("Portal Network"))));
        }

        [Fact]
        public void Explore2()
        {
            World.Start(asClient: true);
            EnvMan.instance.SetDayFraction(0.5f);
            var tw = World.Portal("A", 0, 5);
            var far = World.Portal("B", 100, 0);
            Loop.Seconds(8);
            var ob = ZRoutedRpc.instance.Outbox;
            o.WriteLine(string.Join(",", ob.GroupBy(d => d.m_method + ">" + d.m_targetPeerID).Select(g => g.Key + "x" + g.Count())));
            o.WriteLine((Preview.I.Get(far.transform.position, 0) == null) + "");
            o.WriteLine(string.Join(",", ob.GroupBy(d => d.m_method + ">" + d.m_targetPeerID).Select(g => g.Key + "x" + g.Count())));
        }

        [Fact]
        public void Explore3()
        {
            World.Start();
            var peer = GameWorld.Join("Bob", new Vector3(50, 0, 0));
            long uid = peer.GetComponent<ZNetView>().GetZDO().GetOwner();
            var tw = GameWorld.Build(HousingPiece.PrefabName, new Vector3(55, 0, 0), Quaternion.identity, GameWorld.PlayerIdOf(uid));
            Loop.Seconds(3);
            var bytes = new byte[720896];
            bytes[5] = 7;
            for (int i = 0; i < 44; i++)
            {
                var pkg = new ZPackage(); pkg.Write("55_0_0"); pkg.Write(0); pkg.Write(i); pkg.Write(44);
                pkg.Write(bytes.Skip(i * 16384).Take(16384).ToArray());
                ZRoutedRpc.instance.Deliver(uid, "WG_PicUp", pkg);
            }
            foreach (var f in Directory.GetFiles(Preview.Dir(), "*", SearchOption.AllDirectories)) o.WriteLine(f + " " + new FileInfo(f).Length);
            ZRoutedRpc.instance.Deliver(uid, "WG_PicAsk", "55_0_0", 0);
            Loop.Seconds(6);
            var ob = ZRoutedRpc.instance.Outbox;
            o.WriteLine(uid + " " + string.Join(",", ob.GroupBy(d => d.m_method + ">" + d.m_targetPeerID).Select(g => g.Key + "x" + g.Count())));
        }
    }
}
