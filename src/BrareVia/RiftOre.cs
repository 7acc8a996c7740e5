using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // RiftOre -- in a Timed Cave, Path of Valheiman's ores that drop (from creatures, or mined
    // there) come as the metal they smelt into, 1:1 ([SkillTree] RiftSmelted, RiftSmeltedMap).
    internal static class RiftOre
    {
        private static string _mapText;
        private static readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The ore:metal pairs of RiftSmeltedMap, read again when the setting changes.</summary>
        private static Dictionary<string, string> Map()
        {
            string text = BrareViaPlugin.RiftSmeltedMap.Value ?? "";
            if (text == _mapText) return _map;
            _mapText = text;
            _map.Clear();
            foreach (string pair in text.Split(','))
            {
                string[] f = pair.Split(':');
                if (f.Length == 2 && f[0].Trim().Length > 0 && f[1].Trim().Length > 0) _map[f[0].Trim()] = f[1].Trim();
            }
            return _map;
        }

        public static void AwakePostfix(ItemDrop __instance)
        {
            try
            {
                if (__instance == null || BrareViaPlugin.RiftSmelted == null || !BrareViaPlugin.RiftSmelted.Value || !PovBridge.Present) return;
                if (!Map().ContainsKey(Utils.GetPrefabName(__instance.gameObject))) return;
                // A frame later, so the drop has its stack and its network owner.
                BrareViaPlugin.Instance.StartCoroutine(Smelt(__instance));
            }
            catch { }
        }

        private static IEnumerator Smelt(ItemDrop drop)
        {
            yield return null;
            if (drop == null || drop.m_itemData == null) yield break;
            try
            {
                ZNetView nv = drop.GetComponent<ZNetView>();
                // Only the owner swaps it, so one peer makes the metal.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNetScene.instance == null || ObjectDB.instance == null) yield break;
                Vector3 pos = drop.transform.position;
                if (ScaryCaveSkyDungeon.TimedLevelAt(pos) <= 0) yield break;
                string ore = Utils.GetPrefabName(drop.gameObject);
                if (!Map().TryGetValue(ore, out string metalName)) yield break;
                GameObject metal = ObjectDB.instance.GetItemPrefab(metalName);
                ItemDrop metalDrop = metal != null ? metal.GetComponent<ItemDrop>() : null;
                if (metalDrop == null) { BrareViaPlugin.Log.LogDebug("RiftOre: no item " + metalName + " for " + ore + "."); yield break; }
                int stack = Mathf.Max(1, drop.m_itemData.m_stack);
                ItemDrop.ItemData data = metalDrop.m_itemData.Clone();
                data.m_dropPrefab = metal;
                ItemDrop.DropItem(data, stack, pos, drop.transform.rotation);
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("RiftOre: " + e.Message); }
        }
    }
}
