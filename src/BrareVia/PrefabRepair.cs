using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Puts a missing drop prefab back on items: dropped items and the items of an inventory about to be saved get
    /// their prefab from ObjectDB, looked up by their shared data or, failing that, by shared.m_name. Items repaired
    /// this way that are not angelic get the FixedKey tag in their custom data. Copies made by ItemData.Clone get a
    /// custom-data dictionary of their own instead of sharing the original's.
    /// </summary>
    internal static class PrefabRepair
    {
        /// <summary>
        /// Marker written into the custom data of non-angelic items whose drop prefab this class
        /// restored.
        /// </summary>
        internal const string FixedKey = "eternal_needs_migrate";
        /// <summary>
        /// Lookup maps built from ObjectDB.m_items by Build; they are null until ObjectDB exists.
        /// </summary>
        private static Dictionary<ItemDrop.ItemData.SharedData, GameObject> _byShared;
        private static Dictionary<string, GameObject> _byName;
        /// <summary>
        /// Starts at -1 so the first Build always runs, since a list count is never negative.
        /// </summary>
        private static int _builtFor = -1;
        /// <summary>
        /// Counts shared dictionaries split off by ClonePost; only the first one is logged.
        /// </summary>
        private static int _sharedSeen;

        internal static void Apply(Harmony h)
        {
            try
            {
                // the first static ItemDrop.DropItem that takes the ItemData as its first parameter gets the repair prefix
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop)))
                {
                    // Instance overloads are skipped; only a static DropItem gets the prefix.
                    if (m.Name != "DropItem" || !m.IsStatic) continue;
                    ParameterInfo[] pa = m.GetParameters();
                    if (pa.Length >= 1 && pa[0].ParameterType == typeof(ItemDrop.ItemData))
                    {
                        h.SafePatch(m, prefix: new HarmonyMethod(typeof(PrefabRepair), nameof(DropPre)));
                        break; // one prefix is enough
                    }
                }
                // copies made by ItemData.Clone can share the custom-data dictionary with the item they were copied
                // from, so changing one changed the other; the copy gets its own dictionary as soon as it is made
                MethodInfo cloneM = AccessTools.Method(typeof(ItemDrop.ItemData), "Clone", Type.EmptyTypes);
                if (cloneM != null)
                    h.SafePatch(cloneM, postfix: new HarmonyMethod(typeof(PrefabRepair), nameof(ClonePost)));
                // the inventory's items are repaired before it saves
                var saveM = AccessTools.Method(typeof(Inventory), "Save", new[] { typeof(ZPackage) });
                if (saveM != null)
                    h.SafePatch(saveM, prefix: new HarmonyMethod(typeof(PrefabRepair), nameof(SavePre)));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("PrefabRepair: " + e.Message); }
        }

        private static void ClonePost(ItemDrop.ItemData __instance, ItemDrop.ItemData __result)
        {
            try
            {
                if (__result == null || __instance == null) return;
                if (__result.m_customData == null) return; // nothing to share
                // Only the same dictionary instance counts; separate dictionaries with equal
                // contents are left alone.
                if (!ReferenceEquals(__result.m_customData, __instance.m_customData)) return; // the copy has its own
                // Keys and values are strings, so this copy leaves nothing shared with the
                // original.
                __result.m_customData = new System.Collections.Generic.Dictionary<string, string>(
                    __result.m_customData);
                if (++_sharedSeen == 1)
                    BrareViaPlugin.Log.LogInfo("Item copies: the game's ItemData.Clone shares the saved-data dictionary between the copy and the original here; every copy now gets its own (this is why an enchant could show up on other items of the same kind).");
            }
            catch { }
        }

        private static void DropPre(ItemDrop.ItemData __0)
        {
            // Exceptions are swallowed so a failed repair never stops the drop itself.
            try { Fix(__0); } catch { }
        }

        private static void SavePre(Inventory __instance)
        {
            try
            {
                var all = __instance?.GetAllItems();
                if (all == null) return;
                // Items that still have a prefab are skipped here, before Fix is called.
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null && all[i].m_dropPrefab == null)
                        Fix(all[i]);
            }
            catch { }
        }

        private static void Build()
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null || odb.m_items == null) return;
            // The item count is the only change check: the maps are rebuilt only when m_items
            // grows or shrinks.
            if (_builtFor == odb.m_items.Count && _byShared != null) return;
            _byShared = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();
            _byName = new Dictionary<string, GameObject>();
            foreach (GameObject go in odb.m_items)
            {
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData sd = id?.m_itemData?.m_shared;
                if (sd == null) continue;
                // When several prefabs share the same data or name, the first one in m_items wins.
                if (!_byShared.ContainsKey(sd)) _byShared[sd] = go;
                if (!string.IsNullOrEmpty(sd.m_name) && !_byName.ContainsKey(sd.m_name)) _byName[sd.m_name] = go;
            }
            _builtFor = odb.m_items.Count;
        }

        internal static bool Fix(ItemDrop.ItemData item)
        {
            // An item that already has a prefab returns false and is not tagged again.
            if (item == null || item.m_dropPrefab != null || item.m_shared == null) return false;
            Build();
            // ObjectDB is not loaded yet, so nothing can be looked up.
            if (_byShared == null) return false;
            GameObject p;
            // Build skips empty names, so an item without a name can only match by its shared
            // data.
            if (!_byShared.TryGetValue(item.m_shared, out p) && !_byName.TryGetValue(item.m_shared.m_name ?? "", out p)) return false;
            item.m_dropPrefab = p;
            // Angelic items get their prefab back but keep their custom data unchanged.
            if (!AngelicItems.IsAngelic(item))
            {
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[FixedKey] = "1";
            }
            return true;
        }
    }
}
