/*
 * Destroys creatures whose object name starts with "ShadowPerson" when this client owns them: at
 * most one per sweep, with sweeps at least five seconds of unscaled time apart. Separately, a
 * prefix on Character.Damage and a prefix/postfix pair on RPC_Damage log hits on non-players whose
 * name contains "Shadow". All three share one line counter that ends the probe logging after 40
 * lines. Init binds the setting, Tick is polled, and Apply installs the patches.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object=UnityEngine.Object;

namespace BrareVia
{
    /// <summary>Removes the Deep North mod's "ShadowPerson" creatures this client owns (one per sweep, at most every
    /// five seconds), and logs how hits on creatures named "Shadow" are taken (up to 40 lines).</summary>
    internal static class ShadowProbe
    {
        internal static ConfigEntry<bool> Remove;
        /// <summary>
        /// The unscaledTime from which the next sweep may run.
        /// </summary>
        private static float _nextClean;
        /// <summary>
        /// Counts removals; only the first three are logged.
        /// </summary>
        private static int _removed;
        /// <summary>
        /// Shared by DamagePre and RpcPost; Wanted turns false once it reaches 40.
        /// </summary>
        private static int _lines;
        /// <summary>
        /// Resistances are logged once, on the first logged hit.
        /// </summary>
        private static bool _statsTold;

        internal static void Init(ConfigFile cfg)
        {
            Remove = cfg.Bind("Difficulty", "RemoveShadowPerson", true, new ConfigDescription(
                "(4.3.2) Removes the Deep North mod's \"ShadowPerson\" creature wherever it appears (it has a broken material, shows odd red shapes, spams shader errors and cannot be damaged). Only creatures this client owns are removed."));
        }

        internal static void Tick()
        {
            if (Remove == null || !Remove.Value || Time.unscaledTime < _nextClean) return;
            // Set before the try, so a sweep that throws still waits five seconds.
            _nextClean = Time.unscaledTime + 5f;
            try
            {
                if (ZNetScene.instance == null) return;
                // Matched by name prefix with case ignored, so a name such as
                // "ShadowPerson(Clone)" counts.
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c != null && !(c is Player) && c.gameObject != null &&
                        c.gameObject.name.StartsWith("ShadowPerson", StringComparison.OrdinalIgnoreCase))
                    {
                        var nview = c.GetComponent<ZNetView>();
                        // Creatures owned by another peer are left alone.
                        if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                        ZNetScene.instance.Destroy(c.gameObject);
                        // Both paths break, so each sweep removes at most one creature. The
                        // counter only limits logging: removals one to three are logged, and later
                        // ones are silent.
                        if (++_removed > 3) break;
                        BrareViaPlugin.Log.LogInfo("ShadowPerson removed (Deep North mod's figure, broken material, cannot be damaged).");
                        break;
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("ShadowPerson clean-up: " + e.Message); }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                var dmg = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (dmg != null) h.SafePatch(dmg, prefix: new HarmonyMethod(typeof(ShadowProbe), nameof(DamagePre)));
                var rpc = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (rpc != null) h.SafePatch(rpc, prefix: new HarmonyMethod(typeof(ShadowProbe), nameof(RpcPre)),
                    postfix: new HarmonyMethod(typeof(ShadowProbe), nameof(RpcPost)));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("ShadowProbe: " + e.Message); }
        }

        /// <summary>
        /// Broader than Tick's match, since any name containing "Shadow" counts. Returns false
        /// after 40 lines, which silences every probe log.
        /// </summary>
        private static bool Wanted(Character c)
        {
            return c != null && !(c is Player) && _lines < 40 &&
                c.gameObject != null && c.gameObject.name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Who(HitData hit)
        {
            try
            {
                var a = hit.GetAttacker();
                return a != null ? a.name : "nobody";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Logs the attacker, the total damage and health before the damage is applied.
        /// </summary>
        private static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                if (!Wanted(__instance) || hit == null) return;
                _lines++;
                BrareViaPlugin.Log.LogInfo(string.Format("Shadow probe: a hit reached {0} from {1}: {2:0} damage, its health {3:0}/{4:0}, faction {5}.",
                    __instance.gameObject.name, Who(hit), hit.GetTotalDamage(), __instance.GetHealth(), __instance.GetMaxHealth(), __instance.m_faction));
                if (!_statsTold)
                {
                    _statsTold = true;
                    var m = __instance.m_damageModifiers;
                    BrareViaPlugin.Log.LogInfo(string.Format("Shadow probe: resists blunt {0}, slash {1}, pierce {2}, chop {3}, pickaxe {4}, fire {5}, frost {6}, lightning {7}, poison {8}, spirit {9}.",
                        m.m_blunt, m.m_slash, m.m_pierce, m.m_chop, m.m_pickaxe, m.m_fire, m.m_frost, m.m_lightning, m.m_poison, m.m_spirit));
                }
            }
            catch { }
        }

        /// <summary>
        /// Harmony hands __state from this prefix to RpcPost; 0 means the creature is not wanted.
        /// </summary>
        private static void RpcPre(Character __instance, out float __state)
        {
            __state = 0f;
            try { if (Wanted(__instance)) __state = __instance.GetHealth(); } catch { }
        }

        private static void RpcPost(Character __instance, float __state)
        {
            try
            {
                // A state of 0 also skips a creature that already had no health. For example, 120
                // before and 95 after logs "health 120 -> 95".
                if (!Wanted(__instance) || __state <= 0f) return;
                _lines++;
                BrareViaPlugin.Log.LogInfo(string.Format("Shadow probe: damage applied to {0}: health {1:0} -> {2:0}.",
                    __instance.gameObject.name, __state, __instance.GetHealth()));
            }
            catch { }
        }
    }
}
