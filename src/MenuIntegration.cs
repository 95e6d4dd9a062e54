using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace Worldgate
{
    /// Interacting with a portal opens the portal menu instead of the vanilla tag editor.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class OpenMenu
    {
        static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, ref bool __result)
        {
            // A held interaction does nothing and reports it was not handled.
            if (hold) { __result = false; return false; }
            // Without ward access, the message is shown and the interaction is reported handled,
            // so vanilla does not run.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
            {
                human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                __result = true;
                return false;
            }
            if (!Menu.Open(__instance)) return true; // damaged/building: vanilla shows a message
            __result = true;
            return false;
        }
    }

    /// While the menu is open the hotbar does not react to its keys.
    [HarmonyPatch(typeof(HotkeyBar), "Update")]
    internal static class HotbarStaysPutInMenu
    {
        /// <summary>
        /// Returning false skips HotkeyBar.Update entirely while the menu is open.
        /// </summary>
        static bool Prefix() => !Menu.IsOpen;
    }

    /// While the menu is open the game treats it as text input.
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class MenuCountsAsTextInput
    {
        /// <summary>
        /// ORed in, so a real text input stays visible.
        /// </summary>
        static void Postfix(ref bool __result) => __result |= Menu.IsOpen;
    }
}
