/*
 * Adds the name of a portal's chosen destination to its hover text, but only for portals whose
 * destination was picked in the screen; the stored target position is resolved back to a portal
 * name.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class HoverShowsDestination
    {
        private static readonly System.Reflection.FieldInfo NView = AccessTools.Field(typeof(TeleportWorld), "m_nview");

        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            ZDO z = (NView?.GetValue(__instance) as ZNetView)?.GetZDO();
            if (z == null) return;
            if (z.GetInt(Plugin.SelKey, 0) != 1) return;
            Vector3 dest = z.GetVec3(Net.TargetPos, Vector3.zero);
            // Vector3.zero is the default returned when no target position was stored, so nothing
            // is added.
            if (dest == Vector3.zero) return;
            string name = Net.NameAt(dest);
            if (name == null) return;  // gone; hover falls back to vanilla
            __result = __result + "\n" + Tr.T("hover_goes", name.Length == 0 ? Tr.T("unnamed") : name.RemoveRichTextTags());
        }
    }
}
