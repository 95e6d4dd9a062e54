using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    /// RPC transport for the portal menu: the server answers list, select and share
    /// requests and keeps marked portals linked to their chosen targets.
    internal static class Net
    {
        public const string RequestList = "WG_RequestList";
        public const string List = "WG_List";
        public const string Select = "WG_Select";
        public const string SelectAt = "WG_SelectAt";
        public const string Share = "WG_Share";
        public const string Refused = "WG_Refused";
        public const int Proto = 1;
        internal const string TargetPos = "wg_target_pos";

        // The share operations and the reasons a peer may use a portal, as Access numbers them.
        public enum Op { SetEveryone = Access.OpPublic, SetWard = Access.OpWard, Share = Access.OpAddShare, Remove = Access.OpRemoveShare, Absorb = Access.OpLegacy }
        public const int WhyMine = (int)Access.Reason.Mine, WhyOpen = (int)Access.Reason.Public, WhyHasYou = (int)Access.Reason.Shared,
            WhyWarded = (int)Access.Reason.Ward, WhyAdmin = (int)Access.Reason.Admin, WhyLegacy = (int)Access.Reason.Legacy;

        // True while AllPortals reads the list, so the marked portals are not filtered out.
        public static bool Unfiltered;

        /// <summary>
        /// Unfiltered tells the GetPortalList postfix to keep marked portals in the result. The
        /// finally clears it even if the call throws; otherwise vanilla pairing would keep seeing
        /// marked portals.
        /// </summary>
        internal static List<ZDO> AllPortals()
        {
            Unfiltered = true;
            try { return ZDOMan.instance.GetPortalList(); }
            finally { Unfiltered = false; }
        }

        public static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(List, Menu.OnList);
            ZRoutedRpc.instance.Register(RequestList, OnRequestList);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(Select, OnSelect);
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(SelectAt, OnSelectAt);
            ZRoutedRpc.instance.Register<ZDOID, int, string, string>(Share, OnShare);
            ZRoutedRpc.instance.Register<string>(Refused, OnRefused);
            Travel.Register();
            Rules.Register();
            PictureSync.Register();
            Admin.Register();
        }

        readonly static Dictionary<long, float> lastList = new Dictionary<long, float>();

        private static void OnRequestList(long sender)
        {
            if (!ZNet.instance.IsServer()) return; // Server-authoritative: only it may answer.

            // One list per peer every 0.5 s.
            float now = Time.realtimeSinceStartup;
            // A repeat within 0.5 s is dropped silently, with no refusal sent back. Unlike a
            // select, the timestamp is only moved when a list is actually built.
            if (lastList.TryGetValue(sender, out float prev) && now - prev < 0.5f) return;
            lastList[sender] = now;

            var pkg = new ZPackage();
            var who = Access.WhoIs(sender);
            // Only live portals with a known prefab that this player may use.
            var mine = AllPortals().FindAll(z => ZDOMan.instance.GetZDO(z.m_uid) == z
                && ZNetScene.instance.GetPrefab(z.GetPrefab()) != null && Access.CanUse(z, who));
            // Reply layout: protocol, version string, record count, one nested byte array per
            // record, then roster count and key/value pairs. The menu must read it in this order.
            pkg.Write(Proto);
            pkg.Write(Plugin.Version);
            pkg.Write(mine.Count);
            foreach (var z in mine)
            {
                bool manage = Access.CanManage(z, who);
                // Bits: 1 manage, 2 public, 4 wards not allowed, 8 legacy, 16 rename; Why sits
                // from bit 8 up. Example: a manager of a public portal with Why 3 gets 1 | 2 | (3
                // << 8) = 771.
                int flags = (manage ? 1 : 0) | (Access.IsPublic(z) ? 2 : 0)
                    | (Access.WardsAllowed(z) ? 0 : 4) | (Access.IsLegacy(z) ? 8 : 0)
                    | (Access.CanRename(z, who) ? 16 : 0) | ((int)Access.Why(z, who) << 8);
                var rec = new ZPackage();
                rec.Write(z.m_uid);
                rec.Write(z.GetString(ZDOVars.s_tag, ""));
                rec.Write(z.GetString(ZDOVars.s_tagauthor, ""));
                rec.Write(z.GetPosition());
                rec.Write(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                rec.Write(flags);
                rec.Write(Access.OwnerName(z));
                rec.Write(manage ? z.GetString(Access.ShareKey, "") : ""); // Share list only for those who may manage.
                pkg.Write(rec.GetArray());
            }
            var roster = Access.Roster(who);
            pkg.Write(roster.Count);
            foreach (var kv in roster) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, List, pkg);
        }

        // ---------------------------------------------------------------------------
        // Selection. The executing client never guesses: the server writes the pair.

        /// A new log in is a new session: every throttle and miss counter left over from
        /// the last one is dropped.
        public static void ResetState()
        {
            lastSelect.Clear();
            misses.Clear();
            lastList.Clear();
            lastShare.Clear();
            Admin.Reset();
            names.Clear();
            namesAt = askedAt = -100f;
        }

        readonly static Dictionary<long, float> lastShare = new Dictionary<long, float>();
        readonly static Dictionary<long, float> lastSelect = new Dictionary<long, float>();

        /// Consecutive re-apply passes in which a marked portal's target was not found.
        readonly static Dictionary<ZDOID, int> misses = new Dictionary<ZDOID, int>();

        private static bool Marked(ZDO z) => z.GetInt(Plugin.SelKey, 0) == 1;

        /// <summary>
        /// Only the connection changes here; the mark and the stored target position stay, so
        /// re-apply can restore a pair without redefining it.
        /// </summary>
        private static void Connect(ZDO s, ZDOID dst) => Access.Write(s,
            z => { z.SetConnection(ZDOExtraData.ConnectionType.Portal, dst); ZDOMan.instance.SetDirtyPortals(); });

        /// The portal forgets where it pointed.
        internal static void Unlink(ZDO s) => Link(s, null);
        /// <summary>
        /// Mark, target position and connection are written together, and any miss count is
        /// cleared. A null target gives mark 0, a zero position and no connection; re-apply treats
        /// a zero position as no target.
        /// </summary>
        private static void Link(ZDO s, ZDO dst)
        {
            misses.Remove(s.m_uid);
            Access.Write(s, z =>
            {
                z.Set(Plugin.SelKey, dst != null ? 1 : 0, false);
                z.Set(TargetPos, dst == null ? Vector3.zero : dst.GetPosition());
                z.SetConnection(ZDOExtraData.ConnectionType.Portal,
                    dst == null ? ZDOID.None : dst.m_uid);
                ZDOMan.instance.SetDirtyPortals();
            });
        }

        // How close the requester must be to the portal.
        const float MaxSelectRange = 20f;

        private static bool Near(long sender, ZDO z)
        {
            // The host's own requests pass without a distance check.
            if (sender == ZDOMan.GetSessionID()) return true;
            var p = ZNet.instance.GetPeer(sender);
            // An unknown peer fails. A known one is measured from its reference position.
            return p != null && Vector3.Distance(p.m_refPos, z.GetPosition()) <= MaxSelectRange;
        }

        private static void OnSelect(long sender, ZDOID src, ZDOID dst)
        {
            if (!ZNet.instance.IsServer()) return;
            float now = Time.realtimeSinceStartup;
            if (lastSelect.TryGetValue(sender, out float prev) && now - prev < 0.5f)
            { Refuse(sender, "r_busy"); return; } // Throttle before reading the portal list.
            // Stamped before any check, so a refused request still counts toward the throttle.
            lastSelect[sender] = now;
            var all = AllPortals();
            var s = all.Find(z => z.m_uid == src);
            var who = Access.WhoIs(sender);
            if (s == null) { Refuse(sender, "r_gone"); return; } // Removed from the world.
            if (!Near(sender, s)) { Refuse(sender, "r_far"); return; }
            if (!Access.CanUse(s, who)) { Refuse(sender, "r_noaccess"); return; }
            // A None destination unlinks, but only after the requester passed the range and use
            // checks on the source.
            if (dst == ZDOID.None) { Link(s, null); return; }
            var d = all.Find(z => z.m_uid == dst);
            // Pairing a portal with itself is refused the same way as a missing one.
            if (d == null || src == dst) { Refuse(sender, "r_gone"); return; }
            if (!Access.CanUse(d, who)) { Refuse(sender, "r_noaccess"); return; }
            Link(s, d);
        }

        // The destination identified by its position instead of its id.
        private static void OnSelectAt(long sender, ZDOID src, Vector3 pos)
        {
            if (!ZNet.instance.IsServer()) return;
            // A match within 1 unit of the given position; the first portal in list order wins.
            // Throttling happens inside OnSelect.
            var d = AllPortals().Find(z => (z.GetPosition() - pos).sqrMagnitude < 1f);
            if (d == null) { Refuse(sender, "r_gone"); return; }
            OnSelect(sender, src, d.m_uid); // same checks and one throttle
        }

        // ---------------------------------------------------------------------------
        // Narration names, taken from the server's portal list and cached.

        readonly static List<KeyValuePair<Vector3, string>> names = new List<KeyValuePair<Vector3, string>>();
        /// <summary>
        /// Starting at -100 makes the first NameAt ask for a list at once.
        /// </summary>
        static float namesAt = -100f, askedAt = -100f;

        /// Replaced wholesale: a portal the server no longer lists — renamed or deleted
        /// — must stop being narrated from a previous list.
        public static void SetNames(IEnumerable<KeyValuePair<Vector3, string>> fresh)
        { names.Clear(); names.AddRange(fresh); namesAt = Time.realtimeSinceStartup; }

        // Distance within which a portal counts as the stored target.
        const float SamePortal = 0.05f;

        /// The name of the listed portal at this position; the list is requested again
        /// when it is older than a minute.
        public static string NameAt(Vector3 pos)
        {
            float now = Time.realtimeSinceStartup;
            // While the names are older than 60 s, a new list is asked for at most every 10 s. The
            // cached names are returned in the meantime.
            if (now - namesAt > 60f && now - askedAt > 10f && ZRoutedRpc.instance != null)
            { askedAt = now; ZRoutedRpc.instance.InvokeRoutedRPC(RequestList); }
            foreach (var kv in names)
                if ((kv.Key - pos).sqrMagnitude < 1f) return kv.Value;
            return null;
        }

        /// <summary>
        /// The key is a translation key; the receiver shows Tr.T(key).
        /// </summary>
        internal static void Refuse(long sender, string key) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused, key);

        private static void OnRefused(long sender, string key)
        {
            // A refusal is only shown when it comes from the server.
            if (!Menu.FromServer(sender) || Player.m_localPlayer == null) return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Tr.T(key), 0, null);
        }

        // ---------------------------------------------------------------------------
        // Share: the owner names the static claimants; empty clears.

        private static void OnShare(long sender, ZDOID id, int op, string a, string b)
        {
            if (!ZNet.instance.IsServer()) return;
            float now = Time.realtimeSinceStartup;
            if (lastShare.TryGetValue(sender, out float prev) && now - prev < 0.3f)
            { Refuse(sender, "r_busy"); return; }
            lastShare[sender] = now;
            var z = AllPortals().Find(x => x.m_uid == id);
            if (z == null) { Refuse(sender, "r_gone"); return; }
            if (!Near(sender, z)) { Refuse(sender, "r_far"); return; }
            // Checks run in this order: exists, in range, may manage. A refusal names the first
            // one that failed.
            if (!Access.CanManage(z, Access.WhoIs(sender))) { Refuse(sender, "r_notowner"); return; }
            Access.Apply(z, op, a, b);
        }

        // ---------------------------------------------------------------------------
        // Re-apply. A slow backstop that keeps every marked portal connected to its
        // stored target.

        public static System.Collections.IEnumerator Reapply()
        {
            // The first pass runs shortly after start, then every 5 s.
            float delay = 0.5f;
            while (true)
            {
                // Waits before the first pass. C# forbids a yield inside a try that has a catch,
                // so only the pass body is guarded.
                yield return new WaitForSeconds(delay);
                delay = 5f;
                // A failed pass is logged and the loop goes on to the next one.
                try
                {
                    var all = AllPortals();
                    Access.Stamp(all);
                    Access.UpgradeNameShares(all);
                    var pairs = new Dictionary<ZDOID, ZDOID>();
                    // Match by where the enter portal sends the player rather than by
                    // nearest neighbour: two pairs side by side must not cross over.
                    foreach (var s in all.FindAll(Marked))
                    {
                        Vector3 target = s.GetVec3(TargetPos, Vector3.zero);
                        ZDO d = null;
                        // Only portals within SamePortal of the stored target count, the portal
                        // itself excluded. The closest wins; on an exact tie the later one does.
                        float best = SamePortal;
                        if (target != Vector3.zero)
                            foreach (var z in all)
                            {
                                float dist = Vector3.Distance(z.GetPosition(), target);
                                if (z != s && dist <= best) { best = dist; d = z; }
                            }
                        if (d == null)
                        {
                            // A target missing for three passes unmarks the portal.
                            misses.TryGetValue(s.m_uid, out int missed);
                            // Counts consecutive misses; at 5 s per pass the third miss unlinks
                            // after about 10 to 15 s.
                            misses[s.m_uid] = ++missed;
                            if (missed >= 3) { Link(s, null); misses.Remove(s.m_uid); }
                            continue;
                        }
                        misses.Remove(s.m_uid);
                        pairs[s.m_uid] = d.m_uid;
                        // Written only when the connection differs, so the portal list is not
                        // dirtied every pass.
                        if (s.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != d.m_uid)
                            Connect(s, d.m_uid);
                    }
                    // An unmarked portal pointing at a marked one is disconnected.
                    foreach (var s in all)
                        if (!Marked(s))
                        {
                            // pairs holds only marked portals whose target was found this pass. A
                            // portal pointing at a marked one with a missing target is left alone.
                            var conn = s.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                            if (conn != ZDOID.None && pairs.ContainsKey(conn))
                                Connect(s, ZDOID.None);
                        }
                }
                catch (Exception e)
                { Plugin.Log.LogWarning("Portal Network re-apply failed: " + e); }
            }
        }
    }

    /// Registers the RPCs and resets the session state when a game starts; the server
    /// also runs the re-apply loop.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class RegisterRpcs
    {
        static Coroutine loop;
        static void Postfix()
        {
            Net.Register();
            Net.ResetState(); // Session-scoped state belongs to one world and must not leak across a log-out/in.
            Travel.Reset();
            Rules.NewSession();
            PictureSync.Reset();
            Preview.I?.Reset();
            ClashLog.Run();
            // Stopping the old loop keeps a second game start from running two loops. On clients
            // it stays null.
            if (loop != null) Plugin.Instance.StopCoroutine(loop);
            loop = ZNet.instance.IsServer() ? Plugin.Instance.StartCoroutine(Net.Reapply()) : null;
        }
    }

    /// Marked portals are a mechanism, not a place: vanilla's pairing list must never
    /// see them. The menu reads the unfiltered list and is therefore unaffected.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.GetPortalList))]
    internal static class HideMarkedFromVanillaPairing
    {
        /// <summary>
        /// Filters the returned list in place.
        /// </summary>
        static void Postfix(List<ZDO> __result)
        { if (!Net.Unfiltered) __result.RemoveAll(z => z.GetInt(Plugin.SelKey, 0) == 1); }
    }

    /// Renaming a marked portal sets its tag directly instead of going through vanilla,
    /// so its connection stays as it is. The renaming client checks its rights first.
    [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
    internal static class RenameKeepsDestination
    {
        static readonly System.Reflection.FieldInfo NView =
            AccessTools.Field(typeof(TeleportWorld), "m_nview");
        static bool Prefix(TeleportWorld __instance, long sender, ref string tag, string authorId)
        {
            // The local check runs only on a client renaming by itself. Peers are checked on the
            // server by RenameNeedsRights. Returning false skips the rename entirely.
            if (sender == ZDOMan.GetSessionID() && !ZNet.instance.IsServer())
            {
                var zdo = (NView?.GetValue(__instance) as ZNetView)?.GetZDO();
                if (zdo != null && !Access.CanRename(zdo, Access.WhoIs(sender)))
                {
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Tr.T("r_notowner"),
                            0, null);
                    return false;
                }
            }

            // Rich text is stripped and the tag is capped at 40 characters.
            tag = (tag ?? "").RemoveRichTextTags();
            if (tag.Length > 40)
                tag = tag.Substring(0, 40);

            var view = NView?.GetValue(__instance) as ZNetView;
            // Without a valid view, vanilla is skipped too.
            if (view == null || !view.IsValid())
                return false;
            var z = view.GetZDO();
            // Unmarked portals go on to vanilla, with the tag already cleaned and capped.
            if (z.GetInt(Plugin.SelKey, 0) != 1) return true;
            // Only the ZDO owner writes the tag. Elsewhere the call is swallowed.
            if (view.IsOwner())
            {
                z.Set(ZDOVars.s_tag, tag);
                z.Set(ZDOVars.s_tagauthor, authorId);
                ZDOMan.instance.SetDirtyPortals();
            }
            return false;
        }
    }

    /// On the server, a routed rename from a peer without rename rights is dropped and
    /// the peer is told once per message.
    [HarmonyPatch]
    internal static class RenameNeedsRights
    {
        static readonly int SetTag = "RPC_SetTag".GetStableHashCode();
        static long lastMessage;

        /// <summary>
        /// Both the forwarding and the handling path are patched, so the server sees a rename
        /// whether it routes it or runs it.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC");
            yield return AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC");
        }

        static bool Prefix(object[] __args)
        {
            var r = __args[0] as ZRoutedRpc.RoutedRPCData;
            if (r == null || r.m_methodHash != SetTag || ZNet.instance == null || !ZNet.instance.IsServer())
                return true;
            if (r.m_senderPeerID == ZDOMan.GetSessionID()) return true;
            var z = ZDOMan.instance.GetZDO(r.m_targetZDO);
            // A target the server does not know passes through unchanged.
            if (z == null || Access.CanRename(z, Access.WhoIs(r.m_senderPeerID))) return true;
            // Both patched methods can see the same message. Remembering its ID sends one refusal
            // for it.
            if (lastMessage != r.m_msgID)
            { lastMessage = r.m_msgID; Net.Refuse(r.m_senderPeerID, "r_notowner"); }
            return false; // Answered once, not once per re-sent copy.
        }
    }
}
