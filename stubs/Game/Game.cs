// Stand-in for the game's session object: plain, lets the plug-in run; not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // The prefabs that count as portals: the game's pairing and portal list look here.
    public List<int> PortalPrefabHash = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        int wood = "portal_wood".GetStableHashCode();
        if (!PortalPrefabHash.Contains(wood)) PortalPrefabHash.Add(wood);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The first pairing run of the session comes on the next network update.
        if (ZDOMan.instance != null) ZDOMan.instance.SetDirtyPortals();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
