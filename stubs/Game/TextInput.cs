// Stand-in for the game's text entry box (the portal's tag editor): plain, lets the plug-in run;
// not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;

    private bool m_visible;
    private TeleportWorld m_receiver;
    private string m_topic = "";
    private int m_charLimit;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }

    // Opens the box for a portal's tag.
    internal void RequestText(TeleportWorld receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    internal static TextInput Instance => s_instance;

    private void Update()
    {
        if (!m_visible) return;
        // Escape or Enter closes the box; nothing can be typed into it here.
        if (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetKeyDown(KeyCode.Return, false))
        {
            m_visible = false;
            m_receiver = null;
        }
    }
}
