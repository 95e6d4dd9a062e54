// Stand-ins for the game's buildable pieces, items and wards: plain, lets the plug-in run; not
// the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The player who built it, kept in the piece's ZDO with their place in the world's player
    // history.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_creator, uid);
        int index = GameWorld.PlayerHistoryIndex(uid);
        if (index >= 0) zdo.Set(ZDOVars.s_creatorIndex, index, false);
    }
}

public class PieceTable : MonoBehaviour
{
    // What the tool can build.
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    // Fragments made from the model when the piece breaks, and the objects they come from.
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots = new GameObject[0];
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            // The build table of a tool.
            public PieceTable m_buildPieces;
            // Stand-in only (a field the game's items have): false for what may not pass through
            // a portal.
            public bool m_teleportable = true;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    // The item prefabs, found among the scene's prefabs.
    private readonly List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_items.Clear();
        if (ZNetScene.instance == null) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab != null && prefab.GetComponent<ItemDrop>() != null) m_items.Add(prefab);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name) return item;
        }
        return null;
    }
}

public class PrivateArea : MonoBehaviour
{
    // How far the ward's protection reaches, on the ground.
    public float m_radius = 32f;

    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    private ZNetView m_nview;
    private float m_flashUntil;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private bool IsEnabled()
    {
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        return zdo != null && zdo.GetBool(ZDOVars.s_enabled, false);
    }

    // The creator and the players on the permitted list have access.
    private bool HaveLocalAccess()
    {
        Player local = Player.m_localPlayer;
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (local == null || zdo == null) return false;
        long id = local.GetPlayerID();
        if (zdo.GetLong(ZDOVars.s_creator, 0L) == id) return true;
        int permitted = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < permitted; i++)
        {
            if (zdo.GetLong("pu_id" + i, 0L) == id) return true;
        }
        return false;
    }

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 p = transform.position;
        float dx = p.x - point.x, dz = p.z - point.z;
        float reach = m_radius + radius;
        return dx * dx + dz * dz < reach * reach;
    }

    // False when the point lies inside an enabled ward that does not let the local player in;
    // with flash, that ward's shield flashes.
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        bool ok = true;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.HaveLocalAccess()) continue;
            ok = false;
            if (flash) area.m_flashUntil = Time.time + 1f;
        }
        return ok;
    }
}
