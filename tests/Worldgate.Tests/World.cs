using System.IO;
using System.Text;
using UnityEngine;
using Worldgate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Worldgate.Tests
{
    // The host's part, shared by every test: the plug-in is loaded once per process (Harmony's
    // patches are process-wide), and each test starts a fresh world.
    internal static class World
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "wg-tests-" + System.Environment.ProcessId);
        public static readonly StringBuilder Log = new StringBuilder();
        public static Plugin Plugin;

        private static void Load()
        {
            if (Plugin != null) return;
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            BepInEx.Paths.SetGameFolder(Folder);
            // Settings written before the load, as a player would: one in range, one beyond it.
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"),
                "[Portal]\nSoundVolume = 0.3\n\n[Menu animation]\nSpeed = 9\n");
            System.Console.SetOut(new Tee(System.Console.Out, Log));
            // As BepInEx does: a manager object that lives across scenes, the plug-in added to it.
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
        }

        // A fresh world as a listen host (or as a client of a server peer).
        public static void Start(bool asClient = false)
        {
            Load();
            GameWorld.Stop();
            GameWorld.Start(asClient);
            Loop.Step(2);
        }

        // A portal piece built by the local player at (x, z), named as a player names it.
        public static TeleportWorld Portal(string name, float x, float z, string prefab = HousingPiece.PrefabName)
        {
            TeleportWorld tw = GameWorld.Build(prefab, new Vector3(x, 0f, z), Quaternion.identity).GetComponent<TeleportWorld>();
            if (name != null) tw.SetText(name);
            Loop.Step();
            return tw;
        }

        public static ZDO Zdo(TeleportWorld tw) => tw.GetComponent<ZNetView>().GetZDO();

        // The local player's request to the server to link a portal to another, as the menu sends it.
        public static void Link(TeleportWorld from, TeleportWorld to)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Select, Zdo(from).m_uid, to == null ? ZDOID.None : Zdo(to).m_uid);
            Loop.Step();
        }

        // The centre messages shown to the local player so far.
        public static System.Collections.Generic.List<string> Messages => MessageHud.instance.m_shown;

        private sealed class Tee : StringWriter
        {
            private readonly TextWriter first;
            private readonly StringBuilder copy;
            public Tee(TextWriter first, StringBuilder copy) { this.first = first; this.copy = copy; }
            public override void Write(char value) { first.Write(value); lock (copy) copy.Append(value); }
            public override void Write(string value) { first.Write(value); lock (copy) copy.Append(value); }
            public override void WriteLine(string value) { Write(value + "\n"); }
        }
    }
}
