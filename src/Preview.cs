using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Worldgate
{
    // A snapshot of the view in front of each of our Portals, taken when the local player stands
    // close. It is kept compressed in a cache folder of this world's own and offered to the server,
    // so others who have never been close can see it as well.
    internal class Preview : MonoBehaviour
    {
        public static Preview I;
        private const int W = 1024;
        /// <summary>
        /// DXT1 stores 4 bits per pixel: 1024 × 1408 / 2 = 720896. Both sides must stay multiples
        /// of 4.
        /// </summary>
        private const int H = 1408;            // DXT1 at this size is a fixed 720896 bytes

        private const float NearRange = 12f;   // close enough to take a snapshot
        private const float Retake = 600f;     // the same place and time of day is taken again after ten minutes at most once
        private const float Tick = 2f;
        private const float MissRecheck = 5f;
        private readonly Dictionary<string, Texture2D> mem = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, float> taken = new Dictionary<string, float>();
        private readonly Dictionary<string, float> missUntil = new Dictionary<string, float>();
        private float next;

        // Two pictures per portal, chosen by the time of day (EnvMan), so everyone sees the one of
        // right now: around midday the day one, around midnight the night one.
        public const int Day = 0, Night = 1;
        public static float Dayness()
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return 1f;
            // At day fraction 0.5 this is 0.5 + 0.9 = 1.4, clamped to 1. At 0 or 1 it is -0.4,
            // clamped to 0. It is at least 0.5 between fractions 0.25 and 0.75. Without EnvMan it
            // counts as full day.
            return Mathf.Clamp01(0.5f + 0.9f * Mathf.Cos((env.GetDayFraction() - 0.5f) * 2f * Mathf.PI));
        }
        private static int SlotNow() => Dayness() >= 0.5f ? Day : Night;
        public void Reset()
        {
            // Textures are engine objects and must be destroyed explicitly, not just dropped from
            // the dictionary.
            foreach (Texture2D t in mem.Values) Destroy(t);
            mem.Clear();
            taken.Clear();
            missUntil.Clear();
        }
        private void Awake() => I = this;

        // the key of a Portal (the rounded place it stands); with the slot it is also the file's name
        internal static string Key(Vector3 p) =>
            Mathf.RoundToInt(p.x) + "_" + Mathf.RoundToInt(p.y) + "_" + Mathf.RoundToInt(p.z);
        internal static string Dir() => Path.Combine(BepInEx.Paths.CachePath, "Worldgate",
            ZNet.instance == null ? "world" : ZNet.instance.GetWorldName());

        // the picture to show: from memory, the cache file, or the server's copy; otherwise
        // nothing, and it is asked for
        public Texture2D Get(Vector3 pos, int slot)
        {
            string key = Key(pos) + "_" + slot;
            if (mem.TryGetValue(key, out Texture2D t)) return t;
            float miss;
            if (missUntil.TryGetValue(key, out miss) && Time.time < miss) return null;  // do not hit the disk on every frame
            string file = Path.Combine(Dir(), key + ".dxt");
            // A file of any other length is treated as absent, because LoadRawTextureData needs
            // exactly this many bytes.
            byte[] bytes = File.Exists(file) && new FileInfo(file).Length == PictureSync.Dxt1Bytes
                ? File.ReadAllBytes(file)
                : PictureSync.ReadServerFile(key.Substring(0, key.LastIndexOf('_')), slot);
            // Held in memory so later frames do not touch the disk or the server again.
            if (bytes != null) return mem[key] = FromDxt(bytes);
            missUntil[key] = Time.time + MissRecheck;                 // try again in a few seconds, keep the cost low
            PictureSync.Want(key.Substring(0, key.LastIndexOf('_')), slot);
            return null;
        }
        private static Texture2D FromDxt(byte[] bytes)
        {
            var t = new Texture2D(W, H, TextureFormat.DXT1, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.LoadRawTextureData(bytes);
            t.Apply(false);
            return t;
        }
        // One that came through the network: it replaces what was shown, and it is kept.
        public void Receive(string key, int slot, byte[] bytes)
        {
            key += "_" + slot;
            Texture2D t = FromDxt(bytes);
            if (mem.TryGetValue(key, out Texture2D old) && old != null) Destroy(old, 2f);
            mem[key] = t;
            Directory.CreateDirectory(Dir());
            File.WriteAllBytes(Path.Combine(Dir(), key + ".dxt"), bytes);
        }

        // a snapshot of the first of our Portals close by that has not had one for some time
        private void Update()
        {
            // Scans only every Tick seconds, not every frame.
            if (Time.time < next) return;
            next = Time.time + Tick;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || Camera.main == null) return;
            foreach (TeleportWorld tw in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                if (!tw.name.StartsWith(HousingPiece.PrefabName)) continue;
                if (tw.GetComponent<ZNetView>()?.GetZDO() == null) continue;
                if (Vector3.Distance(tw.transform.position, player.transform.position) > NearRange) continue;
                // one snapshot per place and time of day; lingering retakes it only after Retake
                string key = Key(tw.transform.position) + "_" + SlotNow();
                if (taken.TryGetValue(key, out float at) && Time.time - at < Retake) continue;
                // Marked before capturing, so a capture that throws is not retried on every tick
                // until Retake has passed.
                taken[key] = Time.time;
                Capture(tw, key);
                // At most one capture per scan.
                return;
            }
        }

        private void Capture(TeleportWorld tw, string key)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // 24-bit depth buffer, so the scene renders with correct occlusion.
            RenderTexture target = RenderTexture.GetTemporary(W, H, 24);
            Camera cam = Camera.main;
            Vector3 pos = cam.transform.position;
            Quaternion rot = cam.transform.rotation;
            float fov = cam.fieldOfView;
            float aspect = cam.aspect;
            int mask = cam.cullingMask;
            RenderTexture oldTarget = cam.targetTexture;
            try
            {
                // a little in front of the Portal and above, looking away from it, without characters
                Vector3 f = tw.transform.forward;
                cam.targetTexture = target;
                cam.aspect = (float)W / H;
                cam.fieldOfView = 75f;
                // Character layers are culled so players and creatures do not appear in the
                // picture.
                cam.cullingMask &= ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "ghost");
                cam.transform.SetPositionAndRotation(tw.transform.position + f * 1.2f + Vector3.up * 1.7f,
                    Quaternion.LookRotation(f, Vector3.up));
                cam.Render();
                // The camera is restored right after rendering, before the readback. The finally
                // block repeats this in case Render threw.
                cam.targetTexture = oldTarget;
                cam.transform.SetPositionAndRotation(pos, rot);
                cam.fieldOfView = fov;
                cam.aspect = aspect;
                cam.cullingMask = mask;
                // ReadPixels reads from the active render texture. The previous one is put back
                // afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = target;
                var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                tex.Apply(false);
                RenderTexture.active = prev;
                // An RGB24 texture compresses to DXT1. The texture stays readable so its raw bytes
                // can be taken.
                tex.Compress(true);
                tex.Apply(false, false);
                // the compressed bytes are what the cache and the network hold
                byte[] bytes = tex.GetRawTextureData();
                if (mem.TryGetValue(key, out Texture2D old) && old != null) Destroy(old, 2f);
                mem[key] = tex;
                Directory.CreateDirectory(Dir());
                File.WriteAllBytes(Path.Combine(Dir(), key + ".dxt"), bytes);
                PictureSync.Offer(key.Substring(0, key.LastIndexOf('_')),
                    int.Parse(key.Substring(key.LastIndexOf('_') + 1)), bytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network preview capture failed: " + e.Message);
            }
            finally
            {
                cam.targetTexture = oldTarget;
                cam.transform.SetPositionAndRotation(pos, rot);
                cam.fieldOfView = fov;
                cam.aspect = aspect;
                cam.cullingMask = mask;
                RenderTexture.ReleaseTemporary(target);
                Plugin.Log.LogInfo("Portal Network snapshot " + key + " took " + sw.ElapsedMilliseconds + " ms");
            }
        }
    }
}
