// Stand-in for the game's networked object data (ZDO) and its ids and keys: plain, lets the
// plug-in run; not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

// The id of a networked object: the session that made it and a running number.
public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public static ZDOID None => new ZDOID(0L, 0u);

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.UserID == b.UserID && a.ID == b.ID;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public bool Equals(ZDOID other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && this == other;
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() * 397 ^ ID.GetHashCode();
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

// The data of one networked object: prefab, position, rotation, owner, connections, and
// values of each kind kept by key hash (a string key is hashed with GetStableHashCode).
public class ZDO
{
    public ZDOID m_uid;

    private readonly int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections =
        new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3s = new Dictionary<int, Vector3>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public int GetPrefab() { return m_prefab; }

    public Vector3 GetPosition() { return m_position; }

    /// <summary>
    /// In this stub the position is only stored; the game's ZDO also moves the object into the zone
    /// sector of its new position, which decides which peers receive it.
    /// </summary>
    public void SetPosition(Vector3 pos) { m_position = pos; }

    public Quaternion GetRotation() { return m_rotation; }

    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    public long GetOwner() { return m_owner; }

    public void SetOwner(long uid) { m_owner = uid; }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    }

    // Setting ZDOID.None removes the connection.
    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(connectionType);
        else m_connections[connectionType] = target;
    }

    public int GetInt(int hash, int defaultValue)
    {
        return m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    }

    public int GetInt(string name, int defaultValue) { return GetInt(name.GetStableHashCode(), defaultValue); }

    // A bool is kept as an int, 1 or 0.
    public bool GetBool(int hash, bool defaultValue)
    {
        return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    }

    public long GetLong(int hash, long defaultValue)
    {
        return m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    }

    public long GetLong(string name, long defaultValue) { return GetLong(name.GetStableHashCode(), defaultValue); }

    public float GetFloat(int hash, float defaultValue)
    {
        return m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    }

    public string GetString(int hash, string defaultValue)
    {
        return m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    }

    public string GetString(string name, string defaultValue) { return GetString(name.GetStableHashCode(), defaultValue); }

    public Vector3 GetVec3(string name, Vector3 defaultValue)
    {
        return m_vec3s.TryGetValue(name.GetStableHashCode(), out Vector3 v) ? v : defaultValue;
    }

    // There is no ownership check here: every session keeps its own copy of the data.
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; }

    public void Set(string name, int value) { Set(name.GetStableHashCode(), value, false); }

    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }

    public void Set(int hash, long value) { m_longs[hash] = value; }

    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }

    public void Set(int hash, float value) { m_floats[hash] = value; }

    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; }

    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }

    public void Set(string name, Vector3 value) { m_vec3s[name.GetStableHashCode()] = value; }
}

// The key hashes the game uses for its own ZDO values.
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
}

public static class ZDOExtraData
{
    // The kinds of link between two ZDOs.
    public enum ConnectionType
    {
        None,
        Portal
    }
}
