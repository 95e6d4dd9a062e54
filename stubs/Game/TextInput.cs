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
        // Escape closes the box; Enter hands the portal its own text back (nothing was typed).
        if (ZInput.GetKeyDown(KeyCode.Escape, false))
        {
            m_visible = false;
            m_receiver = null;
        }
        else if (ZInput.GetKeyDown(KeyCode.Return, false))
        {
            m_visible = false;
            if (m_receiver != null)
            {
                string text = m_receiver.GetText();
                if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
                m_receiver.SetText(text);
            }
            m_receiver = null;
        }
    }
}
