/*
 * Moves compressed portal pictures of a fixed size between clients and the server over routed
 * RPCs, in 16384-byte parts. Each picture is named by a three-integer key and slot 0 or 1. A
 * client's Offer sends parts with WG_PicUp, and OnUpload rate-limits them, checks the portal, the
 * sender's distance and access, rebuilds the picture in Assemble and writes it with Store. A
 * client's Want sends WG_PicAsk; OnAsk checks access and the stored file and queues the picture
 * for that sender. Drain then sends it back with WG_PicPart, and OnPart rebuilds it for Preview.I.
 * Register must run before these RPCs arrive, and Reset drops all per-session state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Worldgate
{
    internal static class PictureSync
    {
        private const string Up = "WG_PicUp";
        private const string Ask = "WG_PicAsk";
        private const string Part = "WG_PicPart";
        private const int PartBytes = 16384;
        /// <summary>
        /// Every stored or accepted picture must be exactly this many bytes: 720896 / 16384 gives
        /// 44 full parts, under the MaxParts limit of 48.
        /// </summary>
        internal const int Dxt1Bytes = 720896;
        private const int MaxParts = 48;
        private const float PartGap = 0.1f;
        private const float AskAgain = 120f;
        private const float OfferAgain = 60f;
        private const float NearToUpload = 25f;
        private const int MaxAsksPerMinute = 6;
        private const int MaxPartsPerTenSeconds = 60;

        /// <summary>
        /// Partly received pictures, keyed by a transfer id; an entry is removed only when all its
        /// parts arrive or on Reset.
        /// </summary>
        private static readonly Dictionary<string, List<byte[]>> incoming = new Dictionary<string, List<byte[]>>();
        /// <summary>
        /// Last time, per key and slot, that this process asked for or offered a picture; used to
        /// throttle repeats.
        /// </summary>
        private static readonly Dictionary<string, float> asked = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> offered = new Dictionary<string, float>();
        /// <summary>
        /// Per-sender timestamps for the server's sliding-window limits, and per-sender queues of
        /// pictures waiting to be sent back.
        /// </summary>
        private static readonly Dictionary<long, List<float>> asks = new Dictionary<long, List<float>>();
        private static readonly Dictionary<long, List<float>> partTimes = new Dictionary<long, List<float>>();
        private static readonly Dictionary<long, Queue<string>> sendQueue = new Dictionary<long, Queue<string>>();

        public static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Up, OnUpload);
            ZRoutedRpc.instance.Register<string, int>(Ask, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(Part, OnPart);
        }

        public static void Reset()
        {
            incoming.Clear();
            asked.Clear();
            offered.Clear();
            asks.Clear();
            partTimes.Clear();
            sendQueue.Clear();
        }

        private static string ServerDir()
        {
            return Path.Combine(Preview.Dir(), "shared");
        }

        private static string ServerFile(string key, int slot)
        {
            // Example: key 5_-2_7 with slot 1 gives the file 5_-2_7_1.dxt in the shared folder.
            return Path.Combine(ServerDir(), key + "_" + slot + ".dxt");
        }

        private static bool IsKey(string key)
        {
            // Accepts only keys that split on underscores into exactly three parts, each of which
            // parses as an int. For example, 5_-2_7 passes, while 5_2 and 5_x_7 fail.
            var parts = key.Split('_');
            if (parts.Length != 3)
                return false;
            foreach (var part in parts)
                if (!int.TryParse(part, out _))
                    return false;
            return true;
        }

        public static byte[] ReadServerFile(string key, int slot)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsKey(key))
                return null;
            var path = ServerFile(key, slot);
            // Server only; a file of any length other than Dxt1Bytes is treated as absent.
            if (!File.Exists(path) || new FileInfo(path).Length != Dxt1Bytes)
                return null;
            return File.ReadAllBytes(path);
        }

        public static void Want(string key, int slot)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || !IsKey(key))
                return;
            var id = key + "_" + slot;
            // This process asks for each key and slot at most once per 120 seconds.
            if (asked.TryGetValue(id, out var last) && Time.time - last < AskAgain)
                return;
            asked[id] = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(Ask, key, slot);
        }

        public static void Offer(string key, int slot, byte[] bytes)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || !IsKey(key))
                return;
            var id = key + "_" + slot;
            // The time is recorded before the size check, so an offer of the wrong size is also
            // not retried for 60 seconds.
            if (offered.TryGetValue(id, out var last) && Time.time - last < OfferAgain)
                return;
            offered[id] = Time.time;
            if (bytes.Length != Dxt1Bytes)
            {
                Plugin.Log.LogWarning("Portal Network: picture not shared, compressed size " + bytes.Length + " is not " + Dxt1Bytes);
                return;
            }
            // On the server the picture is written directly; a client sends it in parts, with
            // target 0 choosing the untargeted InvokeRoutedRPC overload.
            if (ZNet.instance.IsServer())
            {
                Store(key, slot, bytes);
                return;
            }
            Plugin.Instance.StartCoroutine(SendParts(0L, Up, key, slot, bytes));
            Plugin.Log.LogInfo("Portal Network picture " + key + " slot " + slot + " queued for the server");
        }

        private static IEnumerator SendParts(long to, string rpc, string key, int slot, byte[] bytes)
        {
            // Ceiling division: 720896 bytes give (720896 + 16383) / 16384 = 44 parts.
            int count = (bytes.Length + PartBytes - 1) / PartBytes;
            for (int i = 0; i < count; i++)
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null)
                    yield break;
                // Stops once a targeted peer has left, unless the target is this process's own
                // session.
                if (to != 0L && ZNet.instance.GetPeer(to) == null && to != ZDOMan.GetSessionID())
                    yield break;
                var data = new byte[Math.Min(PartBytes, bytes.Length - i * PartBytes)];
                Array.Copy(bytes, i * PartBytes, data, 0, data.Length);
                var pkg = new ZPackage();
                pkg.Write(key);
                pkg.Write(slot);
                pkg.Write(i);
                pkg.Write(count);
                pkg.Write(data);
                if (to == 0L)
                    ZRoutedRpc.instance.InvokeRoutedRPC(rpc, pkg);
                else
                    ZRoutedRpc.instance.InvokeRoutedRPC(to, rpc, pkg);
                // Real-time gap between parts, so a picture of 44 parts takes about 4.4 seconds to
                // send.
                yield return new WaitForSecondsRealtime(PartGap);
            }
        }

        private static byte[] Assemble(string id, string key, int slot, int index, int count, byte[] data)
        {
            // Counts above MaxParts and out-of-range indexes are rejected before any buffer is
            // made.
            if (count < 1 || count > MaxParts || index < 0 || index >= count || data == null || data.Length > PartBytes)
                return null;
            // A count that differs from the buffered one starts the transfer over with a fresh
            // list of nulls.
            if (!incoming.TryGetValue(id, out var parts) || parts.Count != count)
            {
                parts = new List<byte[]>(new byte[count][]);
                incoming[id] = parts;
            }
            // A repeated index overwrites the earlier part.
            parts[index] = data;
            foreach (var part in parts)
                if (part == null)
                    return null;
            incoming.Remove(id);
            var all = new List<byte>();
            foreach (var part in parts)
                all.AddRange(part);
            // A complete set of parts that does not add up to Dxt1Bytes is dropped; its buffer has
            // already been removed.
            if (all.Count != Dxt1Bytes)
                return null;
            return all.ToArray();
        }

        private static bool Allowed(List<float> times, int limit, float window)
        {
            float now = Time.realtimeSinceStartup;
            // Sliding window: times older than the window are removed first. A rejected call is
            // not recorded, so it does not extend the block.
            times.RemoveAll(t => now - t > window);
            if (times.Count >= limit)
                return false;
            times.Add(now);
            return true;
        }

        private static ZDO PortalAt(string key)
        {
            // Linear scan comparing each portal's position key; the first match wins.
            foreach (var zdo in Net.AllPortals())
                if (Preview.Key(zdo.GetPosition()) == key)
                    return zdo;
            return null;
        }

        private static void OnUpload(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;
            if (!partTimes.TryGetValue(sender, out var times))
                partTimes[sender] = times = new List<float>();
            // Every part from this sender counts against 60 per 10 seconds, readable or not,
            // before the package is read.
            if (!Allowed(times, MaxPartsPerTenSeconds, 10f))
                return;
            try
            {
                var key = pkg.ReadString();
                int slot = pkg.ReadInt();
                int index = pkg.ReadInt();
                int count = pkg.ReadInt();
                var data = pkg.ReadByteArray();
                // Since && binds tighter than ||, this rejects any slot that is neither 0 nor 1.
                if (!IsKey(key) || slot != 0 && slot != 1)
                    return;
                var portal = PortalAt(key);
                if (portal == null)
                    return;
                // The host's own uploads skip the distance check; any other sender's reference
                // position must be within 25 m of the portal.
                if (sender != ZDOMan.GetSessionID())
                {
                    var peer = ZNet.instance.GetPeer(sender);
                    if (peer == null || Vector3.Distance(peer.m_refPos, portal.GetPosition()) > NearToUpload)
                        return;
                }
                if (!Access.CanUse(portal, Access.WhoIs(sender)))
                    return;
                // The transfer id includes the sender, so parts of the same picture from two
                // uploaders are buffered apart.
                var bytes = Assemble(sender + "|" + key + "|" + slot, key, slot, index, count, data);
                if (bytes != null)
                    Store(key, slot, bytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network: a picture upload was not readable: " + e.Message);
            }
        }

        private static void Store(string key, int slot, byte[] bytes)
        {
            Directory.CreateDirectory(ServerDir());
            File.WriteAllBytes(ServerFile(key, slot), bytes);
        }

        private static void OnAsk(long sender, string key, int slot)
        {
            if (!ZNet.instance.IsServer() || !IsKey(key) || slot != 0 && slot != 1)
                return;
            if (!asks.TryGetValue(sender, out var times))
                asks[sender] = times = new List<float>();
            if (!Allowed(times, MaxAsksPerMinute, 60f))
                return;
            var portal = PortalAt(key);
            if (portal == null || !Access.CanUse(portal, Access.WhoIs(sender)))
                return;
            // Nothing is queued when the server holds no valid file for this picture.
            if (ReadServerFile(key, slot) == null)
                return;
            if (!sendQueue.TryGetValue(sender, out var queue))
                sendQueue[sender] = queue = new Queue<string>();
            queue.Enqueue(key + "|" + slot);
            // Drain starts only when the queue goes from empty to one item. Drain dequeues after
            // sending, so the queue stays non-empty while it works and later asks simply join it.
            if (queue.Count == 1)
                Plugin.Instance.StartCoroutine(Drain(sender, queue));
        }

        private static IEnumerator Drain(long sender, Queue<string> queue)
        {
            while (queue.Count > 0)
            {
                var item = queue.Peek().Split('|');
                // The file is read again at send time, so the newest stored upload goes out, and
                // an item whose file is gone is skipped.
                var bytes = ReadServerFile(item[0], int.Parse(item[1]));
                if (bytes != null)
                    yield return Plugin.Instance.StartCoroutine(SendParts(sender, Part, item[0], int.Parse(item[1]), bytes));
                queue.Dequeue();
            }
        }

        private static void OnPart(long sender, ZPackage pkg)
        {
            // Parts are accepted only from the server and only on clients.
            if (!Menu.FromServer(sender) || ZNet.instance.IsServer())
                return;
            try
            {
                var key = pkg.ReadString();
                int slot = pkg.ReadInt();
                int index = pkg.ReadInt();
                int count = pkg.ReadInt();
                var data = pkg.ReadByteArray();
                if (!IsKey(key) || slot != 0 && slot != 1)
                    return;
                // The id has no sender, since every part comes from the server.
                var bytes = Assemble(key + "|" + slot, key, slot, index, count, data);
                if (bytes != null)
                    Preview.I?.Receive(key, slot, bytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network: a picture from the server was not readable: " + e.Message);
            }
        }
    }
}
