// Stand-ins for small pieces of the game's interface (GUI scale, hotbar, text filter): plain, lets
// the plug-in run; not the game.
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class GuiScaler : MonoBehaviour
{
    // The game's large-GUI setting, read by the plug-in by reflection.
    public static float m_largeGuiScale = 1f;
}

public class HotkeyBar : MonoBehaviour
{
    // Stand-in only: the slot last picked with the buttons "Hotbar1".."Hotbar8" (-1: none).
    public int m_selected = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        for (int i = 1; i <= 8; i++)
        {
            if (ZInput.GetButtonDown("Hotbar" + i)) m_selected = i - 1;
        }
    }
}

public enum UGCType
{
    Text,
}

public static class CensorShittyWords
{
    // The words the filter blanks out in player-made text.
    private static readonly string[] s_blocked = { "darn", "heck" };

    public static string FilterUGC(string text, UGCType type, PlatformUserID author, long playerId)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string result = text;
        foreach (string word in s_blocked)
        {
            int at = result.IndexOf(word, System.StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                result = result.Substring(0, at) + new string('*', word.Length) + result.Substring(at + word.Length);
                at = result.IndexOf(word, at + word.Length, System.StringComparison.OrdinalIgnoreCase);
            }
        }
        return result;
    }
}
