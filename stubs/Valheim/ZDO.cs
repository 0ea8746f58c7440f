// Stand-in for the game's ZDO: the synced data of one networked object, kept as values by key hash.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    /// <summary>
    /// Values sit in plain per-type maps with no data revision, so a change is never marked for
    /// syncing as it is in the game's ZDO.
    /// </summary>
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    /// <summary>
    /// Vector3 values can be set but not read back, because this stub has no GetVec3 as the game's
    /// ZDO does.
    /// </summary>
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
}
