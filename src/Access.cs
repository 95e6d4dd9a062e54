using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Worldgate
{
    /// <summary>Who may name a portal, choose where it goes, share, and travel.
    /// The owner is a platform id; the name beside it is remembered because a
    /// LAN id comes back empty once its account has closed. Share rows carry ids
    /// too, because names cannot be checked across platforms and two players may
    /// share one: a name-only entry is matched against those whose id could not
    /// be read.</summary>
    internal static class Access
    {
        /// <summary>
        /// These keys are stored in saved portal data; renaming one makes existing portals read the
        /// default instead.
        /// </summary>
        public const string OwnerKey = "wg_owner";
        public const string OwnerNameKey = "wg_owner_name";
        public const string PublicKey = "wg_public";
        public const string WardKey = "wg_ward";
        public const string ShareKey = "wg_share";
        public const string LegacyKey = "wg_legacy";
        public const string SeenKey = "wg_seen";
        public const string InitKey = "wg_init";

        private const string WardPrefab = "guard_stone";
        /// <summary>
        /// Apply refuses a new share once a portal holds 64 rows, and Cut trims every incoming
        /// field to 80 characters.
        /// </summary>
        private const int MaxShares = 64;
        private const int MaxFieldLength = 80;

        /// <summary>
        /// These are sent as plain numbers; Apply changes nothing for any other value.
        /// </summary>
        public const int OpPublic = 1, OpWard = 2, OpAddShare = 3, OpRemoveShare = 4, OpLegacy = 5;

        public sealed class Who
        {
            public string Id = "";       // empty when unknown (LAN client)
            public string Name = "";
            public long PlayerId;   // vanilla creator matching
            public bool Admin;
        }

        /// <summary>Who sent a request, read on the server from the connection
        /// so it cannot be faked; the host is itself.</summary>
        public static Who WhoIs(long sender)
        {
            // A sender found neither as the host nor in the player list gets this empty record: no
            // id, no name, player id 0 and not admin.
            Who w = new Who();
            if (sender == ZDOMan.GetSessionID())
            {
                var user = PlatformManager.DistributionPlatform?.LocalUser;
                if (user != null) w.Id = user.PlatformUserID.ToString();
                w.Name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
                w.PlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                // IsServer holds on the server, so the server's own requests always count as
                // admin.
                w.Admin = ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost();
                return w;
            }
            foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList())
            {
                if (peer.m_characterID.UserID != sender) continue;
                // An invalid id leaves Id empty, and an empty Id never matches an owner or an id
                // share row.
                w.Id = Clean(peer.m_userInfo.m_id);
                w.Name = peer.m_name ?? "";
                // This is 0 when the character object is not loaded here, and 0 rules out creator
                // and ward matches.
                w.PlayerId = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                // Validity is checked first, so an invalid id is never looked up in the admin
                // list.
                w.Admin = peer.m_userInfo.m_id.IsValid && ZNet.instance.IsAdmin(peer.m_userInfo.m_id.ToString());
                break;
            }
            return w;
        }

        private static string Clean(PlatformUserID id) { return id.IsValid ? id.ToString() : ""; }

        /// <summary>The object is claimed before writing and handed back after.</summary>
        public static void Write(ZDO z, Action<ZDO> change)
        {
            long was = z.GetOwner();
            long me = ZDOMan.GetSessionID();
            z.SetOwner(me);
            change(z);
            ZDOMan.instance.ForceSendZDO(z.m_uid);
            // Ownership goes back only to another peer that held it; an object nobody owned stays
            // with this one.
            if (was != 0L && was != me) z.SetOwner(was);
        }

        public static string OwnerId(ZDO z) { return z.GetString(OwnerKey, ""); }
        public static string OwnerName(ZDO z) { return z.GetString(OwnerNameKey, ""); }

        public static bool IsPublic(ZDO z) { return z.GetInt(PublicKey, 0) == 1; }
        /// <summary>
        /// A portal without the key lets wards grant access, while public and legacy default to
        /// off.
        /// </summary>
        public static bool WardsAllowed(ZDO z) { return z.GetInt(WardKey, 1) != 0; }
        public static bool IsLegacy(ZDO z) { return z.GetInt(LegacyKey, 0) == 1; }

        /// <summary>Immutable id on the left, current name on the right; rows
        /// written before ids existed have only the name.</summary>
        public static List<KeyValuePair<string, string>> Shares(ZDO z)
        {
            var list = new List<KeyValuePair<string, string>>();
            // The value holds one "id|name" row per line. A row without '|' is name-only and blank
            // rows are skipped, so an empty value gives an empty list. Only the first '|' splits.
            foreach (string row in z.GetString(ShareKey, "").Split('\n'))
            {
                if (row.Length == 0) continue;
                int bar = row.IndexOf('|');
                list.Add(bar < 0
                    ? new KeyValuePair<string, string>("", row)
                    : new KeyValuePair<string, string>(row.Substring(0, bar), row.Substring(bar + 1)));
            }
            return list;
        }

        private static void SaveShares(ZDO z, List<KeyValuePair<string, string>> list)
        {
            // A name-only entry is saved with an empty id: ("", "Bob") becomes "|Bob", which
            // parses back to ("", "Bob").
            z.Set(ShareKey, string.Join("\n", list.Select(e => e.Key + "|" + e.Value)));
        }

        public static bool CanManage(ZDO z, Who w)
        {
            // An empty id never matches, so a client without a readable id can manage a portal
            // only as an admin.
            return w.Admin || (w.Id.Length > 0 && OwnerId(z) == w.Id);
        }

        /// <summary>A portal nobody owns may be renamed by anyone who can use
        /// it; an owned one only by its owner and admins.</summary>
        public static bool CanRename(ZDO z, Who w)
        {
            return CanManage(z, w) || (OwnerId(z).Length == 0 && CanUse(z, w));
        }

        public enum Reason { None, Mine, Public, Shared, Ward, Admin, Legacy }

        /// <summary>A portal not yet stamped belongs to its vanilla creator;
        /// after that owner, public flag, shares and wards decide in turn. A LAN
        /// client arrives with no id and falls to name matching.</summary>
        public static Reason Why(ZDO z, Who w)
        {
            if (w.Admin) return Reason.Admin;
            // Until a portal is stamped, only admins and its creator, matched by player id, get
            // through; owner, public flag, shares and wards are not read.
            if (z.GetInt(SeenKey, 0) != 1)
                return w.PlayerId != 0L && z.GetLong(ZDOVars.s_creator, 0L) == w.PlayerId ? Reason.Mine : Reason.None;
            if (w.Id.Length > 0 && OwnerId(z) == w.Id) return Reason.Mine;
            // The owner check comes before the public check, so an owner always sees Mine. Legacy
            // is reported only for a public portal.
            if (IsPublic(z)) return IsLegacy(z) ? Reason.Legacy : Reason.Public;
            foreach (var e in Shares(z))
            {
                // An id row must match the id exactly. A name-only row matches the name ignoring
                // case, and only when the requester has a name and no id.
                if ((e.Key.Length > 0 && e.Key == w.Id)
                    || (e.Key.Length == 0 && w.Id.Length == 0 && w.Name.Length > 0 && string.Equals(e.Value, w.Name, StringComparison.OrdinalIgnoreCase)))
                    return Reason.Shared;
            }
            if (WardsAllowed(z) && InWardOf(z.GetPosition(), w.PlayerId)) return Reason.Ward;
            return Reason.None;
        }

        public static bool CanUse(ZDO z, Who w) { return Why(z, w) != Reason.None; }

        private static float wardsAt = -10f;
        private static float wardRadius = -1f;
        private static List<ZDO> wards = new List<ZDO>();

        private static void RefreshWards()
        {
            // The scan runs at most every 2 s of real time; wardsAt starts at -10, so the first
            // call always scans.
            if (Time.realtimeSinceStartup - wardsAt < 2f) return;
            wardsAt = Time.realtimeSinceStartup;
            var found = new List<ZDO>();
            int state = 0;
            // The iterative call returns true once the whole set has been walked, and this loop
            // runs it to completion in one call.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(WardPrefab, found, ref state)) { }
            wards = found;
            if (wardRadius < 0f)
            {
                GameObject g = ZNetScene.instance.GetPrefab(WardPrefab);
                var area = g != null ? g.GetComponent<PrivateArea>() : null;
                // The radius is read once and kept; it is 10 m when the prefab or its PrivateArea
                // is missing.
                wardRadius = area != null ? area.m_radius : 10f;
            }
        }

        /// <summary>Vanilla's rule read in place: the ward's creator or anyone
        /// on its permitted list. Wards are already on the client, so no RPC is
        /// needed.</summary>
        private static bool InWardOf(Vector3 at, long playerId)
        {
            // A player id of 0 never counts as creator or permitted.
            if (playerId == 0L) return false;
            RefreshWards();
            foreach (ZDO ward in wards)
            {
                if (!ward.GetBool(ZDOVars.s_enabled, false)) continue;
                Vector3 p = ward.GetPosition();
                // Distance is horizontal only and must be strictly inside the radius: at radius
                // 10, a ward exactly 10 m away does not count.
                if (new Vector2(p.x - at.x, p.z - at.z).magnitude >= wardRadius) continue;
                if (ward.GetLong(ZDOVars.s_creator, 0L) == playerId) return true;
                // Permitted players are stored as pu_id0 through pu_id(n-1), with n read from
                // s_permitted.
                int permitted = ward.GetInt(ZDOVars.s_permitted, 0);
                for (int j = 0; j < permitted; j++)
                {
                    if (ward.GetLong("pu_id" + j, 0L) == playerId) return true;
                }
            }
            return false;
        }

        /// <summary>The vanilla creator, with the name they had at the time.</summary>
        private static string Owner(ZDO z, out string name)
        {
            name = "";
            if (z.GetLong(ZDOVars.s_creator, 0L) == 0L) return "";
            int index = z.GetInt(ZDOVars.s_creatorIndex, -1);
            List<ZNet.CrossNetworkUserInfo> hist = ZNet.World?.m_playerHistory;
            // The creator index points into the world's player history; a missing history or an
            // out-of-range index gives no owner.
            if (hist == null || index < 0 || index >= hist.Count) return "";
            name = hist[index].m_displayName ?? "";
            // When the stored id is invalid the owner comes back empty, even if a name was found,
            // and Stamp then writes neither.
            return Clean(hist[index].m_id);
        }

        /// <summary>First sighting only: the vanilla creator becomes the owner.
        /// On the world's first pass every portal is marked legacy and left
        /// public; after that only a portal with no known creator is public.</summary>
        public static void Stamp(List<ZDO> all)
        {
            // This is read once before the loop and set after it, so every portal stamped in this
            // pass is legacy and none stamped later is.
            bool first = !ZoneSystem.instance.GetGlobalKey(InitKey);
            foreach (ZDO z in all)
            {
                // Stamped portals are skipped, so owner and public choice are fixed at first
                // sighting.
                if (z.GetInt(SeenKey, 0) == 1) continue;
                string owner = Owner(z, out string name);
                Write(z, w =>
                {
                    if (owner.Length > 0) { w.Set(OwnerKey, owner); w.Set(OwnerNameKey, name); }
                    if (first) w.Set(LegacyKey, 1);
                    // A portal with no known creator is made public in every pass.
                    w.Set(PublicKey, first || owner.Length == 0 ? 1 : 0);
                    w.Set(SeenKey, 1);
                });
            }
            if (first) ZoneSystem.instance.SetGlobalKey(InitKey);
        }

        /// <summary>Rows written before ids existed are matched once, and only
        /// when exactly one account of this world carries that name.</summary>
        public static void UpgradeNameShares(List<ZDO> all)
        {
            // Only entries in the current player list count, and only those with a valid id and a
            // name.
            var named = ZNet.instance.GetPlayerList()
                .Where(p => p.m_userInfo.m_id.IsValid && !string.IsNullOrEmpty(p.m_name)).ToList();
            if (named.Count == 0) return;
            foreach (ZDO z in all)
            {
                var shares = Shares(z);
                bool changed = false;
                for (int i = 0; i < shares.Count; i++)
                {
                    if (shares[i].Key.Length > 0) continue;
                    var hit = named.FindAll(p => string.Equals(p.m_name, shares[i].Value, StringComparison.OrdinalIgnoreCase));
                    // When there is no match, or several players share the name, the row stays
                    // name-only and is tried again on a later call.
                    if (hit.Count != 1) continue;
                    shares[i] = new KeyValuePair<string, string>(hit[0].m_userInfo.m_id.ToString(), shares[i].Value);
                    changed = true;
                }
                // The portal is written only when a row gained an id.
                if (changed) Write(z, w => SaveShares(w, shares));
            }
        }

        /// <summary>Applies one manage operation; false when it changes nothing.</summary>
        public static bool Apply(ZDO z, int op, string a, string b)
        {
            a = Cut(a);
            b = Cut(b);
            switch (op)
            {
                // Setting public also clears legacy, so the portal stops reporting Legacy.
                case OpPublic: z.Set(PublicKey, a == "1" ? 1 : 0); z.Set(LegacyKey, 0); break;
                case OpWard: z.Set(WardKey, a == "1" ? 1 : 0); break;
                case OpLegacy:
                    if (!IsLegacy(z)) return false;
                    // "private" turns public off, and any other value keeps it public; both end
                    // legacy.
                    if (a == "private") z.Set(PublicKey, 0);
                    z.Set(LegacyKey, 0);
                    break;
                case OpAddShare:
                    var shares = Shares(z);
                    // An entry needs an id or a name.
                    if (shares.Count >= MaxShares || (a.Length == 0 && b.Length == 0)) return false;
                    // With an id given, a duplicate is a row with that id; otherwise it is a
                    // name-only row with that name, ignoring case.
                    if (shares.Any(e => a.Length > 0 ? e.Key == a : (e.Key.Length == 0 && string.Equals(e.Value, b, StringComparison.OrdinalIgnoreCase)))) return false;
                    // Newlines and '|' in the name become spaces so the row format holds.
                    shares.Add(new KeyValuePair<string, string>(a, b.Replace('\n', ' ').Replace('|', ' ')));
                    SaveShares(z, shares);
                    break;
                case OpRemoveShare:
                    var cut = Shares(z);
                    // Removal uses the same matching as the duplicate check; when nothing matches,
                    // nothing changes.
                    if (cut.RemoveAll(e => a.Length > 0 ? e.Key == a : (e.Key.Length == 0 && string.Equals(e.Value, b, StringComparison.OrdinalIgnoreCase))) == 0) return false;
                    SaveShares(z, cut);
                    break;
                default: return false;
            }
            Write(z, _ => ZDOMan.instance.SetDirtyPortals());
            return true;
        }

        private static string Cut(string s)
        {
            // Null becomes "", and a 100-character value keeps its first 80 characters.
            return string.IsNullOrEmpty(s) ? "" : (s.Length <= MaxFieldLength ? s : s.Substring(0, MaxFieldLength));
        }

        /// <summary>Everyone this world has ever seen, as id/name pairs, for the
        /// manage list. The id is what later survives a renaming, so the list
        /// offers it rather than the typed name.</summary>
        public static List<KeyValuePair<string, string>> Roster(Who except)
        {
            var list = new List<KeyValuePair<string, string>>();
            List<ZNet.CrossNetworkUserInfo> hist = ZNet.World?.m_playerHistory;
            if (hist == null) return list;
            foreach (ZNet.CrossNetworkUserInfo p in hist)
            {
                string id = Clean(p.m_id);
                // The requester is left out by id only, so entries without a readable id always
                // stay and produce name-only shares.
                if (id.Length > 0 && id == except.Id) continue;
                // The server-assigned name is the fallback, and entries with neither name are
                // dropped.
                string name = string.IsNullOrEmpty(p.m_displayName) ? p.m_serverAssignedDisplayName : p.m_displayName;
                if (!string.IsNullOrEmpty(name)) list.Add(new KeyValuePair<string, string>(id, Cut(name)));
            }
            return list;
        }
    }

    /// <summary>Console commands for admins: the client sends the words to the
    /// server, which checks that the sender is an admin, runs them and sends
    /// the text back to be printed in the client's console.</summary>
    internal static class Admin
    {
        /// <summary>
        /// Client and server register the same names, so these must agree on both ends.
        /// </summary>
        public const string Ask = "WG_Admin";
        public const string Say = "WG_AdminText";

        // one request per second per sender
        private static readonly Dictionary<long, float> last = new Dictionary<long, float>();

        public static void Register()
        {
            ZRoutedRpc.instance.Register<string>(Ask, OnAsk);
            ZRoutedRpc.instance.Register<string>(Say, OnSay);
        }

        public static void Reset() { last.Clear(); }

        private static void Send(string cmd)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                Print("Not in a world.");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(Ask, cmd);
        }

        private static void Print(string text)
        {
            Console c = Console.instance;
            if (c == null) return;
            foreach (string line in text.Split('\n')) c.Print(line);
        }

        private static void OnSay(long sender, string text)
        {
            // Text is printed only when it came from the server.
            if (!Menu.FromServer(sender)) return;
            Print(text);
        }

        private static void Reply(long to, string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(to, Say, text);
        }

        // ---- server ------------------------------------------------------

        private static void OnAsk(long sender, string cmd)
        {
            // Clients ignore requests; only the server answers.
            if (!ZNet.instance.IsServer()) return;
            float now = Time.realtimeSinceStartup;
            // This runs before the admin test, so non-admins are throttled too. A dropped request
            // does not reset the timer, and entries stay until Reset.
            if (last.TryGetValue(sender, out float was) && now - was < 1f) return;
            last[sender] = now;

            if (!Access.WhoIs(sender).Admin)
            {
                Reply(sender, "Portal Network: only an admin can use wg_ commands.");
                return;
            }

            cmd = (cmd ?? "").Trim();
            // The first word is the verb and the rest is the argument: "unlink Home Base" gives
            // verb "unlink" and arg "Home Base".
            int cut = cmd.IndexOf(' ');
            string verb = cut < 0 ? cmd : cmd.Substring(0, cut);
            string arg = cut < 0 ? "" : cmd.Substring(cut + 1).Trim();
            List<ZDO> all = Net.AllPortals();
            var sb = new System.Text.StringBuilder();
            switch (verb)
            {
                case "list": List(all, sb); break;
                case "status": Status(all, sb); break;
                case "unlink": Unlink(all, arg, sb); break;
                default: sb.Append("Portal Network: wg_list, wg_status, wg_unlink <portal name>"); break;
            }
            // Print splits on newlines, so a trailing one would print an empty line.
            Reply(sender, sb.ToString().TrimEnd('\n'));
        }

        private static string NameOf(ZDO z)
        {
            // "-" marks no portal, such as a missing destination, and "(unnamed)" marks an empty
            // tag.
            return z == null ? "-" : (string.IsNullOrEmpty(z.GetString(ZDOVars.s_tag, "")) ? "(unnamed)" : z.GetString(ZDOVars.s_tag, ""));
        }

        private static ZDO Dest(ZDO z)
        {
            return ZDOMan.instance.GetZDO(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        }

        private static void List(List<ZDO> all, System.Text.StringBuilder sb)
        {
            sb.Append("Portal Network: ").Append(all.Count).Append(" portals\n");
            int n = 0;
            // Numbering follows this name order, not stored order.
            foreach (ZDO z in all.OrderBy(x => NameOf(x), StringComparer.OrdinalIgnoreCase))
            {
                Vector3 p = z.GetPosition();
                ZDO to = Dest(z);
                sb.Append(++n).Append(". ").Append(NameOf(z))
                  .Append("  at ").Append(Mathf.RoundToInt(p.x)).Append(',').Append(Mathf.RoundToInt(p.z))
                  .Append("  owner ").Append(Access.OwnerName(z).Length == 0 ? "-" : Access.OwnerName(z))
                  .Append("  ").Append(Access.IsPublic(z) ? "everyone" : "private")
                  .Append(Access.WardsAllowed(z) ? "" : ", wards off")
                  .Append("  -> ").Append(z.GetInt(Plugin.SelKey, 0) == 1 ? "" : "(vanilla pairing) ").Append(NameOf(to))
                  .Append('\n');
            }
        }

        private static void Status(List<ZDO> all, System.Text.StringBuilder sb)
        {
            int picked = all.Count(z => z.GetInt(Plugin.SelKey, 0) == 1);
            int linked = all.Count(z => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None);
            sb.Append("Portal Network ").Append(Plugin.Version).Append(", protocol ").Append(Net.Proto).Append('\n')
              .Append(all.Count).Append(" portals, ").Append(linked).Append(" linked, ").Append(picked).Append(" with a destination chosen in the screen\n")
              .Append("travel check ").Append(Rules.ServerTravelCheck ? "on" : "off")
              .Append(", ").Append(ZNet.instance.GetPeerConnections()).Append(" peers connected");
        }

        // One name may stand for several portals, so this takes them all.
        private static void Unlink(List<ZDO> all, string name, System.Text.StringBuilder sb)
        {
            if (name.Length == 0)
            {
                sb.Append("Portal Network: wg_unlink <portal name>");
                return;
            }
            // The whole name must match, ignoring case; no hits still replies with a count of 0.
            var hit = all.FindAll(z => string.Equals(z.GetString(ZDOVars.s_tag, ""), name, StringComparison.OrdinalIgnoreCase));
            foreach (ZDO z in hit) Net.Unlink(z);
            sb.Append("Portal Network: ").Append(hit.Count).Append(" portal(s) named \"").Append(name).Append("\" unlinked");
        }

        // ---- client ------------------------------------------------------

        public static void AddCommands()
        {
            new Terminal.ConsoleCommand("wg_list", "Portal Network (admin): every portal with its owner, sharing and destination",
                a => Send("list"));
            new Terminal.ConsoleCommand("wg_status", "Portal Network (admin): version, protocol and counts",
                a => Send("status"));
            new Terminal.ConsoleCommand("wg_unlink", "Portal Network (admin): wg_unlink <portal name> removes the destination of every portal with that name",
                a => Send("unlink " + string.Join(" ", a.Args.Skip(1))));
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class AddAdminCommands
    {
        private static void Postfix()
        {
            Admin.AddCommands();
        }
    }
}
