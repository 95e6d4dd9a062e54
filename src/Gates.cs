/*
 * Harmony patches that change portal travel, each gated by a flag on Rules. AllowEverything forces
 * Humanoid.IsTeleportable to allow all items. FollowersThroughPortal runs after
 * TeleportWorld.Teleport, collects the player's tamed followers and moves them beside the linked
 * portal once the player's own jump has ended. MarkPortalJump raises InPortal only while Teleport
 * runs. ShortenNearbyJump reads that flag, so only a Player.TeleportTo reached inside that call,
 * with a destination that is already loaded, becomes a short jump.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
    internal static class AllowEverything
    {
        /// <summary>
        /// Only ever sets the argument to true, so with the rule off the caller's own value stands.
        /// </summary>
        private static void Prefix(ref bool allowAllItems)
        {
            if (Rules.AllowAllItems)
                allowAllItems = true;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class FollowersThroughPortal
    {
        private const float FollowRange = 30f;

        /// <summary>
        /// Null if the field is missing; the null-conditional chain below then leaves zdo null and
        /// the postfix returns.
        /// </summary>
        private static readonly FieldInfo NView = AccessTools.Field(typeof(TeleportWorld), "m_nview");

        private static void Postfix(TeleportWorld __instance, Player player)
        {
            // IsTeleporting filters out calls where Teleport did not start a jump for this player.
            if (!Rules.TakeFollowers || player == null || !player.IsTeleporting())
                return;
            var zdo = (NView?.GetValue(__instance) as ZNetView)?.GetZDO();
            // The destination is the ZDO joined to this portal's ZDO by a Portal connection; an
            // unlinked portal or a missing target gives null.
            var target = zdo == null
                ? null
                : ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (target == null)
                return;

            var ids = new List<ZDOID>();
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || !character.IsTamed())
                    continue;
                var ai = character.GetComponent<MonsterAI>();
                var follower = character.GetComponent<ZNetView>()?.GetZDO();
                if (ai == null || follower == null || ai.GetFollowTarget() != player.gameObject)
                    continue;
                if (Vector3.Distance(character.transform.position, player.transform.position) > FollowRange)
                    continue;
                // Writes the player's name into the follower's ZDO follow value, alongside the AI
                // follow target that is set again on arrival.
                follower.Set(ZDOVars.s_follow, player.GetPlayerName());
                ids.Add(follower.m_uid);
            }
            if (ids.Count == 0)
                return;

            var rot = target.GetRotation();
            // The arrival point is m_exitDistance in front of the destination portal, along its
            // rotated forward axis.
            var arrival = target.GetPosition() + rot * Vector3.forward * __instance.m_exitDistance;
            Plugin.Instance.StartCoroutine(Bring(player, ids, arrival, rot));
        }

        private static IEnumerator Bring(Player player, List<ZDOID> ids, Vector3 arrival, Quaternion rot)
        {
            float waited = 0f;
            // Waits for the jump to end, but at most 60 seconds; after that the followers are
            // moved anyway.
            while (player != null && player.IsTeleporting() && waited < 60f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (player == null)
                yield break;
            yield return new WaitForSeconds(0.5f);

            for (int i = 0; i < ids.Count; i++)
            {
                var zdo = ZDOMan.instance.GetZDO(ids[i]);
                if (zdo == null)
                    continue;
                // Alternates sides and moves every second follower further out: i = 0 gives +1.2,
                // i = 1 gives -1.2, i = 2 gives +2.0 and i = 3 gives -2.0 metres sideways.
                float side = (i % 2 == 0 ? 1f : -1f) * (1.2f + 0.8f * (i / 2));
                var pos = arrival + rot * (Vector3.right * side + Vector3.forward * 0.5f);
                pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.3f;
                var view = ZNetScene.instance.FindInstance(zdo);
                if (view != null)
                {
                    // A loaded instance is claimed and then moved; with no loaded instance, only
                    // the ZDO's owner and position are changed.
                    view.ClaimOwnership();
                    view.transform.position = pos;
                    view.GetComponent<MonsterAI>()?.SetFollowTarget(player.gameObject);
                }
                else
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.SetPosition(pos);
                }
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class MarkPortalJump
    {
        public static bool InPortal;

        private static void Prefix()
        {
            InPortal = true;
        }

        /// <summary>
        /// A finalizer runs even when Teleport throws, so InPortal cannot stay set after a failed
        /// call.
        /// </summary>
        private static void Finalizer()
        {
            InPortal = false;
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class ShortenNearbyJump
    {
        private static void Prefix(Vector3 pos, ref bool distantTeleport)
        {
            if (Rules.ShortNearbyJump && MarkPortalJump.InPortal && distantTeleport &&
                ZNetScene.instance.IsAreaReady(pos))
                distantTeleport = false;
        }
    }
}
