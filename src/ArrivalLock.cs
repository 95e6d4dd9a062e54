using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    /// <summary>
    /// After a jump the arrival portal's effect stays shut while the traveller
    /// stands in it, so it does not flare open around them. A hold lapses when
    /// they walk away, after ArrivalClosedSeconds, or when they never show up
    /// near the portal; anyone else near it keeps the effect open.
    /// </summary>
    internal sealed class ArrivalLock : MonoBehaviour
    {
        /// <summary>
        /// ArrivalClosedFeet is in feet, and multiplying by this gives metres: 10 ft is 3.048 m.
        /// </summary>
        private const float Feet = 0.3048f;
        /// <summary>
        /// This is how many seconds past the preview a hold waits for the traveller to come within
        /// OpenRange.
        /// </summary>
        private const float WaitForTraveller = 25f;
        private static ArrivalLock inst;
        private sealed class Hold
        {
            public ZDOID Portal;
            public Vector3 Pos;
            public long Traveller;
            public float OpenUntil;
            public float Appeared = -1f;
        }
        private static readonly List<Hold> holds = new List<Hold>();
        private static float lastNotice;

        private void Awake() { inst = this; }

        private bool jumping;
        private float searchUntil;
        private Vector3 jumpFrom;
        private Vector3 jumpPortal;

        /// <summary>Teleport() on the local player: remember where they stood
        /// and which portal they used, so the arrival portal can be found once
        /// the jump ends.</summary>
        public static void Jumped(Player p, TeleportWorld from)
        {
            if (inst == null) return;
            inst.jumping = true;
            inst.jumpFrom = p.transform.position;
            inst.jumpPortal = from.transform.position;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Without a local player, as after leaving a world, all jump and hold state is
            // dropped.
            if (p == null)
            {
                jumping = false;
                searchUntil = 0f;
                holds.Clear();
                return;
            }
            // Walking backwards keeps RemoveAt from skipping the next hold.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                if (!Alive(holds[i])) holds.RemoveAt(i);
            }
            if (jumping && !p.IsTeleporting())
            {
                jumping = false;
                // a jump that left them where they stood went nowhere
                if ((p.transform.position - jumpFrom).sqrMagnitude >= 9f) searchUntil = Time.time + 6f;
            }
            if (searchUntil <= 0f) return;
            if (Time.time >= searchUntil)
            {
                searchUntil = 0f;
                return;
            }
            TeleportWorld near = Nearest(p.transform.position);
            if (near == null) return;
            // The search is cleared on the first hit, so one jump sets at most one hold.
            searchUntil = 0f;
            Prefs.Jumped(jumpPortal, near.transform.position);
            // A preview of 0 holds the portal shut from now on.
            Expect(near.GetComponent<ZNetView>().GetZDO().m_uid, p.GetPlayerID(), 0f);
        }

        /// <summary>The closest networked portal within 6 m.</summary>
        private static TeleportWorld Nearest(Vector3 pos)
        {
            TeleportWorld best = null;
            // 36 is 6 m squared. Portals without a network object are skipped, because a hold is
            // keyed by its id.
            float bestSq = 36f;
            foreach (TeleportWorld tw in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                if (tw.GetComponent<ZNetView>()?.GetZDO() == null) continue;
                float sq = (tw.transform.position - pos).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = tw;
                }
            }
            return best;
        }

        /// <summary>A traveller is on the way to this portal; it stays open for
        /// previewSeconds, then shut while they arrive.</summary>
        public static void Expect(ZDOID portal, long traveller, float previewSeconds)
        {
            // A setting of 0 or less turns holds off entirely.
            if (Plugin.ArrivalClosedSeconds.Value <= 0f) return;
            ZDO z = ZDOMan.instance.GetZDO(portal);
            if (z == null) return;
            // Each portal has one hold, so a new traveller replaces the previous one.
            holds.RemoveAll(h => h.Portal == portal);
            holds.Add(new Hold { Portal = portal, Pos = z.GetPosition(), Traveller = traveller, OpenUntil = Time.time + previewSeconds });
        }

        private static Player Find(long id)
        {
            if (id == 0L) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p.GetPlayerID() == id) return p;
            }
            return null;
        }

        private static bool Alive(Hold h)
        {
            if (Time.time < h.OpenUntil) return true;
            Player p = Find(h.Traveller);
            // Until the traveller comes within OpenRange, the hold lives up to 25 s past the
            // preview.
            if (h.Appeared < 0f)
            {
                if (p != null && (p.transform.position - h.Pos).magnitude <= Plugin.OpenRange.Value) h.Appeared = Time.time;
                return Time.time <= h.OpenUntil + WaitForTraveller;
            }
            // After the traveller appears, the hold lasts while ArrivalClosedSeconds have not run
            // out and they stay within ArrivalClosedFeet. A traveller who can no longer be found
            // ends it.
            if (Time.time - h.Appeared < Plugin.ArrivalClosedSeconds.Value && p != null)
                return (p.transform.position - h.Pos).magnitude <= Plugin.ArrivalClosedFeet.Value * Feet;
            return false;
        }

        private static Hold Running(TeleportWorld tw)
        {
            if (holds.Count == 0) return null;
            ZDOID id = tw.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
            return holds.Find(h => h.Portal == id);
        }

        /// <summary>Shut while a hold is past its open time and nobody but the
        /// traveller stands near the portal.</summary>
        private static bool Shut(TeleportWorld tw)
        {
            Hold h = tw == null ? null : Running(tw);
            if (h == null || Time.time < h.OpenUntil) return false;
            foreach (Player p in Player.GetAllPlayers())
            {
                // The traveller never reopens the portal, but anyone else within OpenRange does.
                if (p.GetPlayerID() == h.Traveller) continue;
                if ((p.transform.position - tw.transform.position).magnitude <= Plugin.OpenRange.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// While this matches, EffectFade.SetActive(true) is refused outright.
        /// </summary>
        public static bool Holds(EffectFade fade)
        {
            return Shut(fade.GetComponentInParent<TeleportWorld>());
        }

        /// <summary>The traveller cannot jump straight back out of the portal
        /// they arrived at while it is held; they are told so now and then.</summary>
        public static bool Blocks(TeleportWorld portal)
        {
            Player me = Player.m_localPlayer;
            Hold h = portal == null || me == null ? null : Running(portal);
            // Only the traveller is stopped, and not during the preview; the message shows at most
            // once every 3 s.
            if (h == null || h.Traveller != me.GetPlayerID() || Time.time < h.OpenUntil) return false;
            if (Time.time - lastNotice > 3f)
            {
                lastNotice = Time.time;
                me.Message(MessageHud.MessageType.Center, Tr.T("t_locked"));
            }
            return true;
        }

        public static void Release(TeleportWorld portal)
        {
            Player me = Player.m_localPlayer;
            ZDOID id = portal == null ? ZDOID.None : (portal.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None);
            // Only the local player's hold on this portal is dropped.
            if (me != null) holds.RemoveAll(h => h.Portal == id && h.Traveller == me.GetPlayerID());
        }
    }

    [HarmonyPatch(typeof(EffectFade), nameof(EffectFade.SetActive))]
    internal static class KeepArrivalShut
    {
        private static void Prefix(EffectFade __instance, ref bool active)
        {
            // Only activation is refused; turning the effect off always passes.
            if (active && ArrivalLock.Holds(__instance)) active = false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class NoteJump
    {
        private static void Postfix(TeleportWorld __instance, Player player)
        {
            // This fires only for the local player, and only when the teleport actually started.
            if (player != null && player == Player.m_localPlayer && player.IsTeleporting()) ArrivalLock.Jumped(player, __instance);
        }
    }
}
