// Stand-in for the game's scene of networked objects: plain, lets the plug-in run; not the game.
// Holds the game's prefabs (built here, under an inactive holder so nothing in them wakes) and
// finds the live object of each ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private GameObject m_holder;

    // Zones are squares of this size; those within ActiveArea zones of the player are loaded.
    private const float ZoneSize = 64f;
    private const int ActiveArea = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_holder = new GameObject("_prefabs");
        m_holder.SetActive(false);
        m_holder.transform.SetParent(transform, false);

        m_prefabs.Add(GamePrefabs.Portal(m_holder.transform));
        m_prefabs.Add(GamePrefabs.Ward(m_holder.transform));
        m_prefabs.Add(GamePrefabs.PlayerPrefab(m_holder.transform));
        m_prefabs.Add(GamePrefabs.Companion(m_holder.transform));
        m_prefabs.Add(GamePrefabs.Hammer(m_holder.transform));
        m_prefabs.Add(GamePrefabs.Item(m_holder.transform, "CopperOre", false));
        m_prefabs.Add(GamePrefabs.Item(m_holder.transform, "Wood", true));
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    // Stand-in only: a ZNetView tells the scene which ZDO it shows.
    public void AddInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null) m_instances[zdo] = view;
    }

    public void RemoveInstance(ZDO zdo)
    {
        if (zdo != null) m_instances.Remove(zdo);
    }

    // Loaded when the point's zone lies within the active area around the local player's zone.
    public bool IsAreaReady(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        Vector3 p = player.transform.position;
        int dx = Zone(point.x) - Zone(p.x), dz = Zone(point.z) - Zone(p.z);
        return System.Math.Abs(dx) <= ActiveArea && System.Math.Abs(dz) <= ActiveArea;
    }

    private static int Zone(float f)
    {
        return (int)System.Math.Floor((f + ZoneSize / 2f) / ZoneSize);
    }
}
