// Stand-in for the game's input layer: plain, lets the plug-in run; not the game.
// Keys and buttons are pressed by the host or a test: down during the next frame only.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_pendingKeys = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_pendingButtons = new HashSet<string>();
    private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_buttons = new HashSet<string>();
    private static bool s_gamepad;

    static ZInput()
    {
        Loop.FrameStart += OnFrameStart;
        Loop.FrameEnd += OnFrameEnd;
    }

    // What was pressed before this frame is down during it.
    private static void OnFrameStart()
    {
        s_keys.UnionWith(s_pendingKeys);
        s_buttons.UnionWith(s_pendingButtons);
        s_pendingKeys.Clear();
        s_pendingButtons.Clear();
    }

    private static void OnFrameEnd()
    {
        s_keys.Clear();
        s_buttons.Clear();
    }

    // Stand-in only: the key is down during the next frame.
    public static void Press(KeyCode key)
    {
        s_pendingKeys.Add(key);
    }

    // Stand-in only: the named button is down during the next frame.
    public static void PressButton(string name)
    {
        s_pendingButtons.Add(name);
    }

    // Stand-in only: whether the player is on a gamepad.
    public static void SetGamepad(bool active)
    {
        s_gamepad = active;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning)
    {
        return s_keys.Contains(key);
    }

    public static bool GetButtonDown(string name)
    {
        return s_buttons.Contains(name);
    }

    // A press lasts one frame, so a button is held while it is down.
    public static bool GetButton(string name)
    {
        return s_buttons.Contains(name);
    }

    public static bool IsGamepadActive()
    {
        return s_gamepad;
    }
}
