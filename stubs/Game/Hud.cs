// Stand-ins for the game's on-screen parts: the HUD with its loading screen, and the centre
// messages. Plain, lets the plug-in run; not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress;
    public GameObject m_teleportingProgress;

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot", typeof(RectTransform));
            m_rootObject.transform.SetParent(transform, false);
        }
        if (m_loadingScreen == null)
        {
            GameObject black = new GameObject("LoadingBlack", typeof(RectTransform));
            black.transform.SetParent(transform, false);
            m_loadingScreen = black.AddComponent<CanvasGroup>();
            m_loadingScreen.alpha = 1f;
            m_loadingProgress = new GameObject("LoadingProgress", typeof(RectTransform));
            m_loadingProgress.transform.SetParent(black.transform, false);
            m_teleportingProgress = new GameObject("TeleportingProgress", typeof(RectTransform));
            m_teleportingProgress.transform.SetParent(black.transform, false);
            m_teleportingProgress.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    }

    // The loading screen: black while there is no player yet or while the local player
    // teleports, clear otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        bool noPlayer = player == null || player.IsDead();
        bool teleporting = player != null && player.IsTeleporting();
        if (noPlayer || teleporting)
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 1f, dt / 0.5f);
        else
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, dt / 1f);
        m_loadingProgress.SetActive(noPlayer);
        m_teleportingProgress.SetActive(teleporting && m_loadingScreen.alpha >= 1f);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    // Stand-in only: the centre messages shown, localized, in order, and an event for each.
    public List<string> m_shown = new List<string>();
    public static event Action<string> Shown;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void ShowMessage(MessageType type, string text, int amount, Sprite icon)
    {
        string shown = Localization.instance.Localize(text ?? "");
        if (amount > 1) shown += " x" + amount;
        // Messages of any type other than centre are dropped here, while the game also shows
        // top-left messages.
        if (type != MessageType.Center) return;
        m_shown.Add(shown);
        Shown?.Invoke(shown);
    }
}
