// Stand-in for the game's own assemblies: ZDO, the networked state of one object: typed values by name hash, prefab, position, owner.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = new Quaternion { w = 1f };
    private long m_owner;
    private uint m_dataRevision;
    /// <summary>
    /// Every type shares this one table, where the game keeps one table per type. Here, setting a
    /// hash replaces a value of another type, and reading a value as the wrong type gives the
    /// default.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent
    {
        get { return m_persistent; }
        set { m_persistent = value; }
    }

    public uint DataRevision
    {
        get { return m_dataRevision; }
    }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    private void SetValue(int hash, object value)
    {
        m_values[hash] = value;
        // The revision goes up on every set, even when the value is equal. The game leaves an
        // unchanged value and its revision alone.
        m_dataRevision++;
    }

    private T GetValue<T>(int hash, T defaultValue)
    {
        object value;
        return m_values.TryGetValue(hash, out value) && value is T t ? t : defaultValue;
    }

    public void Set(string name, int value) { SetValue(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { SetValue(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { SetValue(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { SetValue(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { SetValue(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { SetValue(name.GetStableHashCode(), value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { SetValue(hash, value); }
    public void Set(int hash, long value) { SetValue(hash, value); }
    public void Set(int hash, float value) { SetValue(hash, value); }
    public void Set(int hash, bool value) { SetValue(hash, value); }
    public void Set(int hash, string value) { SetValue(hash, value); }
    public void Set(int hash, Vector3 value) { SetValue(hash, value); }
    public void Set(int hash, byte[] value) { SetValue(hash, value); }

    public int GetInt(string name, int defaultValue = 0) { return GetValue(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetValue(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetValue(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetValue(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetValue(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetValue(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return GetValue(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return GetValue(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return GetValue(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetValue(hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return GetValue(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return GetValue(hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return GetValue(hash, defaultValue); }
}
