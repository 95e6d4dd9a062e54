using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    // A portal network piece built by the local player is handed that player's default
    // destination shortly after it is placed.
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class NewPortalGetsDefault
    {
        private static void Postfix(Piece __instance, long uid)
        {
            var local = Player.m_localPlayer;
            // Only pieces whose creator is the local player go on; pieces credited to anyone else
            // keep their own destination.
            if (local == null || uid != local.GetPlayerID()) return;
            if (!__instance.name.StartsWith(HousingPiece.PrefabName)) return;

            // A piece without a network object has no id to name in the request, so it is left
            // alone.
            ZDOID id = __instance.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
            if (id.IsNone()) return;
            if (!Prefs.GetDefault(out Vector3 dest)) return;

            Plugin.Instance.StartCoroutine(Later(id, dest));
        }

        private static IEnumerator Later(ZDOID id, Vector3 dest)
        {
            // Wait a moment so the server knows the new portal before it is asked to select.
            yield return new WaitForSeconds(3f);
            // The player or the network may be gone after the wait, so both are checked again
            // before sending.
            if (ZRoutedRpc.instance != null && Player.m_localPlayer != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.SelectAt, new object[] { id, dest });
        }
    }
}
