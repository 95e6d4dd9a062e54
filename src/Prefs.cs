/*
 * Keeps per-player position lists in memory as tab-separated rows of five fields (owner key, kind,
 * x, y, z). The rows are loaded lazily from one file on first use and the whole file is rewritten
 * after every change. Each public call reads one kind's list with Of, edits it, and writes it back
 * with Put. Positions match when they lie within a metre, so a place stored at one decimal still
 * matches its exact position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Worldgate
{
    // Per-player choices kept between sessions: favourites, the last places travelled to, the
    // last place come from, and a default destination. One file, keyed by world and player name.
    internal static class Prefs
    {
        private static readonly string FilePath =
            Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".player.txt");
        private static readonly List<string[]> lines = new List<string[]>();
        private const float Same = 1f;      // within a metre is the same place
        private const int MaxRecent = 8;

        /// <summary>
        /// This returns null until both a local player and a network instance exist; then Of yields
        /// an empty list and Put writes nothing. Tabs are replaced so a name cannot add fields to a
        /// row.
        /// </summary>
        private static string Who()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return null;
            return (ZNet.instance.GetWorldName() + "|" + p.GetPlayerName()).Replace('\t', ' ');
        }

        private static void Load()
        {
            // The flag is set before reading, so a read that fails is not tried again this
            // session.
            if (loaded) return;
            loaded = true;
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string[] f = line.Split('\t');
                        // Rows with any other field count are dropped here, and they are gone from
                        // the file after the next Save.
                        if (f.Length == 5) lines.Add(f);
                    }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network: could not read " + FilePath + ": " + e.Message);
            }
        }

        private static void Save()
        {
            try
            {
                var all = new List<string>();
                foreach (string[] f in lines) all.Add(string.Join("\t", f));
                File.WriteAllLines(FilePath, all.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network: could not write " + FilePath + ": " + e.Message);
            }
        }

        /// <summary>
        /// One decimal in invariant culture, so At parses it back the same way in any locale. A
        /// rounding error of at most 0.05 per axis stays far inside Same.
        /// </summary>
        private static string N(float v) =>
            v.ToString("0.0", CultureInfo.InvariantCulture);

        private static Vector3 At(string[] f) => new Vector3(
            float.Parse(f[2], CultureInfo.InvariantCulture),
            float.Parse(f[3], CultureInfo.InvariantCulture),
            float.Parse(f[4], CultureInfo.InvariantCulture));

        private static bool loaded;

        private static List<Vector3> Of(string kind)
        {
            Load();
            var list = new List<Vector3>();
            string who = Who();
            if (who == null) return list;
            // Rows whose numbers fail to parse are skipped but still kept in the file.
            foreach (string[] f in lines)
                if (f[0] == who && f[1] == kind)
                    try { list.Add(At(f)); } catch (FormatException) { }
            return list;
        }

        private static int Find(List<Vector3> list, Vector3 p) =>
            list.FindIndex(v => (v - p).sqrMagnitude < Same * Same);

        private static void Put(string kind, List<Vector3> list)
        {
            Load();
            string who = Who();
            if (who == null) return;
            // Removing and then appending moves this kind's rows to the end of the file but keeps
            // their list order, which RecentRank depends on.
            lines.RemoveAll(f => f[0] == who && f[1] == kind);
            foreach (Vector3 v in list) lines.Add(new[] { who, kind, N(v.x), N(v.y), N(v.z) });
            Save();
        }

        public static bool IsFavourite(Vector3 p) => Find(Of("fav"), p) >= 0;

        public static void ToggleFavourite(Vector3 p)
        {
            List<Vector3> l = Of("fav");
            int i = Find(l, p);
            if (i >= 0) l.RemoveAt(i); else l.Add(p);
            Put("fav", l);
        }

        // 0 is the most recent, -1 not among them
        public static int RecentRank(Vector3 p) => Find(Of("recent"), p);

        // where they have been to moves to the front, and what falls off the end is gone
        public static void Jumped(Vector3 from, Vector3 to)
        {
            List<Vector3> l = Of("recent");
            // With eight entries, a new place goes in at 0 and the ninth, the oldest, is cut. A
            // place already at index 3 moves to 0 and the count stays eight.
            int old = Find(l, to);
            if (old >= 0) l.RemoveAt(old);
            l.Insert(0, to);
            if (l.Count > MaxRecent) l.RemoveRange(MaxRecent, l.Count - MaxRecent);
            Put("recent", l);
            // The from list is replaced on each jump, so it never holds more than one place.
            Put("from", new List<Vector3> { from });
        }

        // ... and where they have just come from
        public static bool LastFrom(out Vector3 p)
        {
            List<Vector3> l = Of("from");
            p = l.Count > 0 ? l[0] : Vector3.zero;
            return l.Count > 0;
        }

        // the player's default destination
        public static bool IsDefault(Vector3 p)
        {
            List<Vector3> l = Of("default");
            return l.Count > 0 && Find(l, p) >= 0;
        }

        public static bool GetDefault(out Vector3 p)
        {
            List<Vector3> l = Of("default");
            p = l.Count > 0 ? l[0] : Vector3.zero;
            return l.Count > 0;
        }

        /// <summary>
        /// Null clears the default, leaving no rows of that kind.
        /// </summary>
        public static void SetDefault(Vector3? p) =>
            Put("default", p.HasValue ? new List<Vector3> { p.Value } : new List<Vector3>());
    }
}
