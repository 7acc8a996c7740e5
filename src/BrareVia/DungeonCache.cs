using System.Collections.Generic;
using UnityEngine;

namespace BrareVia;

// Remembers the cave maps of recent sites, so going back to the same site finds the same
// cave again instead of a brand new one.
//
// Four are kept at most, the least recently used goes, and nothing is saved to disk.
internal static class DungeonCache
{
    private const int MaxEntries = 4;

    internal sealed class Entry
    {
        public string Key;
        public float MinX, MinZ, Size;
        public float LastUsed;
        public List<DungeonMapUI.CachedRoom> Rooms = new List<DungeonMapUI.CachedRoom>();
        public HashSet<int> Explored = new HashSet<int>();
    }

    private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

    // One spot in the world, so the same site always finds its own cave again. 1 m is enough.
    public static string KeyFor(Vector3 site)
    {
        // Rounded to whole metres, so sites closer than that can share one key. For example (12.4,
        // y, 7.6) gives "12_8"; y is ignored.
        return Mathf.RoundToInt(site.x) + "_" + Mathf.RoundToInt(site.z);
    }

    public static bool TryGet(Vector3 site, out Entry entry)
    {
        string key = KeyFor(site);
        // A hit refreshes LastUsed, so reading a cave counts as use for Trim.
        if (_entries.TryGetValue(key, out entry)) { entry.LastUsed = Time.time; return true; }
        entry = null;
        return false;
    }

    public static Entry Store(Vector3 site, float minX, float minZ, float size, List<DungeonMapUI.CachedRoom> rooms)
    {
        string key = KeyFor(site);
        Entry e;
        if (!_entries.TryGetValue(key, out e))
        {
            e = new Entry { Key = key, LastUsed = Time.time };
            _entries[key] = e;
            Trim();
        }
        e.MinX = minX; e.MinZ = minZ; e.Size = size;
        // The caller's list itself is stored, so later changes to it show in the entry.
        e.Rooms = rooms;
        e.LastUsed = Time.time;
        return e;
    }

    // Notes a room of the site's cave as explored, when that cave is remembered.
    public static void MarkExplored(Vector3 site, int roomId)
    {
        Entry e;
        // A room is only recorded when the site already has an entry. TryGet also refreshes its
        // LastUsed.
        if (TryGet(site, out e)) e.Explored.Add(roomId);
    }

    // Every remembered cave goes.
    public static void Clear()
    {
        _entries.Clear();
    }

    // One site only: the cave of that spot is thrown away, the other sites keep theirs. Used
    // when a fresh cave is wanted for one place without giving up the rest.
    public static void ClearSite(Vector3 site)
    {
        string key = KeyFor(site);
        if (_entries.Remove(key)) BrareViaPlugin.Log.LogInfo("Dungeon cache cleared for site " + key + ".");
    }

    /// <summary>
    /// Drops the entry with the smallest LastUsed, one at a time, until at most MaxEntries remain.
    /// </summary>
    private static void Trim()
    {
        while (_entries.Count > MaxEntries)
        {
            string oldest = null;
            float when = float.MaxValue;
            foreach (KeyValuePair<string, Entry> kv in _entries)
            {
                if (kv.Value.LastUsed < when) { when = kv.Value.LastUsed; oldest = kv.Key; }
            }
            // Stops instead of looping forever when no entry is below float.MaxValue.
            if (oldest == null) break;
            _entries.Remove(oldest);
        }
    }
}
