using System;
using System.Collections;
using UnityEngine;

namespace Worldgate
{
    // The passage settings: whether all items may be carried, whether followers come along,
    // whether short nearby jumps are used, and whether the server checks each jump. A client uses
    // its own settings until the server has sent its own, which then count for this session.
    internal static class Rules
    {
        private const string Request = "WG_RequestRules";
        private const string Answer = "WG_Rules";
        /// <summary>
        /// Null means the server has not answered this session.
        /// </summary>
        private static bool? allItems, followers, shortJump, travelCheck;

        // the server's settings once it has answered, this client's own before that
        public static bool AllowAllItems => allItems ?? Plugin.AllowAllItems.Value;
        public static bool TakeFollowers => followers ?? Plugin.TakeFollowers.Value;
        public static bool ShortNearbyJump => shortJump ?? Plugin.ShortNearbyJump.Value;
        public static bool ServerTravelCheck => travelCheck ?? Plugin.ServerTravelCheck.Value;

        public static void Register()
        {
            ZRoutedRpc.instance.Register(Request, (Action<long>)OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(Answer, (Action<long, ZPackage>)OnAnswer);
        }

        // a new session forgets the last server's settings; a client asks this server for its own
        public static void NewSession()
        {
            // Cleared so a previous server's settings never carry into this session.
            allItems = followers = shortJump = travelCheck = null;
            if (!ZNet.instance.IsServer())
                Plugin.Instance.StartCoroutine(AskUntilAnswered());
        }

        // The server may not be listening yet when the session starts, so the question goes out
        // again a few times until an answer has arrived.
        private static IEnumerator AskUntilAnswered()
        {
            // Waits of 0, 3, 5, 10 and 20 seconds give up to five asks over 38 seconds.
            foreach (float wait in new[] { 0f, 3f, 5f, 10f, 20f })
            {
                yield return new WaitForSecondsRealtime(wait);
                // All four values are set together, so allItems alone shows whether an answer
                // came. It also stops once the session is gone.
                if (allItems != null || ZNet.instance == null || ZRoutedRpc.instance == null) yield break;
                ZRoutedRpc.instance.InvokeRoutedRPC(Request);
            }
        }

        private static void OnRequest(long sender)
        {
            // Only the server answers, so a request reaching a client is ignored.
            if (!ZNet.instance.IsServer()) return;
            var pkg = new ZPackage();
            // The write order must match the read order in OnAnswer.
            pkg.Write(Plugin.AllowAllItems.Value);
            pkg.Write(Plugin.TakeFollowers.Value);
            pkg.Write(Plugin.ShortNearbyJump.Value);
            pkg.Write(Plugin.ServerTravelCheck.Value);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, pkg);
        }

        // only an answer from the server itself counts
        private static void OnAnswer(long sender, ZPackage pkg)
        {
            if (!Menu.FromServer(sender)) return;
            try
            {
                allItems  = pkg.ReadBool();
                followers = pkg.ReadBool();
                shortJump = pkg.ReadBool();
                travelCheck = pkg.ReadBool();
                Plugin.Log.LogInfo("Portal Network: using the server's passage settings");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network: server settings not readable: " + e.Message);
                // A partial read is discarded whole. The client falls back to its own settings and
                // keeps asking, because allItems is null again.
                allItems = followers = shortJump = travelCheck = null;
            }
        }
    }
}
