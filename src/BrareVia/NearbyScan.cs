/*
 * Adds a key-triggered diagnostic to the local player's per-frame update. A Harmony postfix on
 * Player.Update reads the three config entries bound by Init. When the configured key goes down,
 * it runs Scan at the player's position and writes the results to the plugin log. The same postfix
 * also runs ProbeMerchants once, about 40 seconds after it first sees the local player, whatever
 * the scan settings are. Post returns early while Enabled is still null, so the scan stays off
 * until Init has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // F9 (by default) logs the colliders around you, grouped by name with distance, layer, tag and
    // components, then the loaded totem, beam and PoV network objects. Does nothing until pressed.
    internal static class NearbyScan
    {
        static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Key is kept as text and parsed into a KeyCode on every frame, so a change to the entry's
        /// value applies on the next frame.
        /// </summary>
        static ConfigEntry<string> Key;
        static ConfigEntry<float> Radius;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance", "NearbyScan", true,
                EternalLocalization.ConfigText("Press the scan key to log what stands around you (names and component types). Does nothing until pressed."));
            Key = cfg.Bind("Performance", "NearbyScanKey", "F9", EternalLocalization.ConfigText("Key that logs the objects around you."));
            Radius = cfg.Bind("Performance", "NearbyScanRadius", 45f, EternalLocalization.ConfigText("Radius in metres for the scan."));
        }

        internal static void Apply(Harmony h)
        {
            // If Player.Update cannot be found, neither the scan nor the probe is wired up, and
            // Apply returns without logging.
            var pu = AccessTools.Method(typeof(Player), "Update");
            if (pu == null) return;
            h.SafePatch(pu, null, new HarmonyMethod(typeof(NearbyScan), "Post"));
        }

        /// <summary>
        /// _probeAt stays negative until the first local-player frame sets a due time; _probed then
        /// stops any further probing.
        /// </summary>
        static float _probeAt = -1f;
        static bool _probed;

        // Diagnostic: find the merchant classes in the running game and log their members.
        static void ProbeMerchants()
        {
            _probed = true;
            var log = BrareViaPlugin.Log;
            try
            {
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // GetTypes throws for an assembly whose types cannot all be loaded; that
                    // assembly is skipped rather than ending the whole probe.
                    try { types = asm.GetTypes(); } catch { continue; }
                    foreach (var t in types)
                    {
                        var n = t.Name;
                        if (n != "MerchantsUi" && n != "Merchants" && n != "MerchantSale"
                            && n != "OpenMerchant" && n != "TradeMechanics")
                            continue;
                        var sb = new System.Collections.Generic.List<string>();
                        // DeclaredOnly limits the listing to members the class itself declares,
                        // leaving out inherited ones.
                        var bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                 BindingFlags.Static | BindingFlags.DeclaredOnly;
                        foreach (var m in t.GetMethods(bf))
                        {
                            // Property accessors and any name containing '<' are left out of the
                            // list.
                            if (m.Name.StartsWith("get_") || m.Name.StartsWith("set_") || m.Name.Contains("<"))
                                continue;
                            var ps = new System.Collections.Generic.List<string>();
                            foreach (var p in m.GetParameters())
                                ps.Add(p.ParameterType.Name);
                            // Each method is written as return type, name and parameter type
                            // names, e.g. 'Boolean M(Int32,String) static'.
                            sb.Add(m.ReturnType.Name + " " + m.Name + "(" + string.Join(",", ps.ToArray()) + ")" +
                                   (m.IsStatic ? " static" : ""));
                        }
                        foreach (var f in t.GetFields(bf))
                        {
                            if (f.Name.Contains("<")) continue;
                            sb.Add("field " + f.FieldType.Name + " " + f.Name);
                        }
                        log.LogInfo("PovMerchantProbe " + t.FullName + " [" + asm.GetName().Name + "]: " +
                                    string.Join("; ", sb.ToArray()));
                    }
                }
            }
            catch (Exception e) { log.LogWarning("PovMerchantProbe: " + e.Message); }
        }

        static void Post(Player __instance)
        {
            try
            {
                // The first local-player frame sets _probeAt; a later frame past that time runs
                // the probe, which sets _probed so it happens once. Example: a first frame at t=5
                // gives _probeAt 45, and the probe runs on the first frame after t=45.
                if (!_probed && __instance == Player.m_localPlayer)
                {
                    if (_probeAt < 0f) _probeAt = Time.time + 40f; // let the game finish loading
                    else if (Time.time > _probeAt) ProbeMerchants();
                }
                if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer) return;
                KeyCode key;
                // Parsing ignores case, so 'f9' works. A value that is not a KeyCode name makes
                // Parse throw, and the frame is skipped silently.
                try { key = (KeyCode)Enum.Parse(typeof(KeyCode), Key.Value, true); }
                catch { return; }
                // GetKeyDown is true only on the frame the key goes down, so holding the key gives
                // one scan.
                if (!Input.GetKeyDown(key)) return;
                Scan(__instance.transform.position);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("NearbyScan: " + e.Message);
            }
        }

        // Reports the owners of nearby colliders (rigidbody or root object) grouped by name, then
        // every loaded ZNetView whose name hints at a totem, a beam or a PoV object.
        static void Scan(Vector3 at)
        {
            var names = new Dictionary<string, int>();
            var tags = new Dictionary<string, string>();
            // ~0 selects every layer, and QueryTriggerInteraction.Collide includes trigger
            // colliders.
            foreach (var col in Physics.OverlapSphere(at, Radius.Value, ~0, QueryTriggerInteraction.Collide))
            {
                if (col == null) continue;
                // Colliders are attributed to their rigidbody's object, otherwise to the top of
                // their hierarchy. '(Clone)' is stripped so that instances of one prefab share a
                // name.
                var go = col.attachedRigidbody != null ? col.attachedRigidbody.gameObject : col.transform.root.gameObject;
                var name = go.name.Replace("(Clone)", "");
                // The count is per collider, not per object: two 'Rock' roots with three colliders
                // between them log as 'Rock x3'.
                names[name] = names.TryGetValue(name, out var c) ? c + 1 : 1;
                // Details come from the first collider seen for each name, so the logged distance
                // is to that one object only.
                if (!tags.ContainsKey(name))
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var comp in go.GetComponents<Component>())
                        if (comp != null) sb.Append(comp.GetType().Name).Append(' ');
                    tags[name] = string.Format("{0:0.#} m, layer {1}, tag {2}, parts: {3}",
                        Vector3.Distance(at, go.transform.position),
                        LayerMask.LayerToName(go.layer), go.tag, sb);
                }
            }
            var log = BrareViaPlugin.Log;
            log.LogInfo(string.Format("NearbyScan: {0} distinct objects within {1:0} m of ({2:0}, {3:0}, {4:0})",
                names.Count, Radius.Value, at.x, at.y, at.z));
            foreach (var kv in names)
                log.LogInfo("NearbyScan: " + kv.Key + " x" + kv.Value + " - " + tags[kv.Key]);

            // This pass is not limited by Radius: every loaded ZNetView is checked, in no
            // particular order.
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                var n = nv.gameObject.name;
                // 'totem' and 'beam' match anywhere in the name and 'PoV' only at its start, all
                // case-insensitively.
                bool interesting = n.IndexOf("totem", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.StartsWith("PoV", StringComparison.OrdinalIgnoreCase);
                if (!interesting) continue;
                log.LogInfo(string.Format("NearbyScan: znet {0} at {1:0.#} m", n,
                    Vector3.Distance(at, nv.transform.position)));
            }
        }
    }
}
