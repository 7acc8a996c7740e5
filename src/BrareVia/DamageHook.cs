/*
 * Hooks every instance GetDamage overload on ItemData that returns DamageTypes, and runs the
 * registered changes in ascending order on the damage it returns. A call-depth counter is shared
 * by the prefix, postfix and finalizer, so only the outermost GetDamage call is changed. The hook
 * is installed on the first Register call.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrareVia
{
    /// <summary>One shared hook on a weapon's damage: every registered change runs, in its
    /// order, on the result of ItemData.GetDamage. Nested calls between the overloads are
    /// changed only once, at the outermost call.</summary>
    static class DamageHook
    {
        internal delegate void Change(ItemDrop.ItemData item, ref HitData.DamageTypes damage);

        /// <summary>
        /// Re-sorted by order key on each Register. Changes with equal keys have no fixed order,
        /// because List.Sort is not stable.
        /// </summary>
        static readonly List<KeyValuePair<int, Change>> _changes = new List<KeyValuePair<int, Change>>();
        static bool _installed;
        static int _depth;

        internal static void Register(Harmony h, int order, Change change)
        {
            _changes.Add(new KeyValuePair<int, Change>(order, change));
            _changes.Sort((a, b) => a.Key.CompareTo(b.Key));
            // Patching happens only on the first registration; later calls only add to the list.
            if (_installed) return;
            _installed = true;

            int hooked = 0;
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                         .Where(x => x.Name == "GetDamage" && !x.IsStatic && x.ReturnType == typeof(HitData.DamageTypes)))
            {
                try
                {
                    h.Patch(m,
                        prefix: new HarmonyMethod(typeof(DamageHook), nameof(Pre)) { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(DamageHook), nameof(Post)) { priority = Priority.Last },
                        finalizer: new HarmonyMethod(typeof(DamageHook), nameof(Fin)));
                    hooked++;
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("DamageHook: " + m?.ToString() + ": " + e.Message); }
            }
            BrareViaPlugin.Log.LogInfo("Weapon damage: " + hooked + " GetDamage overload(s) hooked.");
            if (hooked == 0)
                BrareViaPlugin.Log.LogWarning("DamageHook: ItemData.GetDamage was not found; the enchantment and the skill tree add no weapon damage.");
        }

        static void Pre()
        {
            _depth++;
        }

        static void Post(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Worked case: the outer Pre sets depth 1 and the inner Pre sets 2. The inner Post
            // sees 2 and skips, and the inner Fin drops depth to 1. The outer Post then applies
            // each change once.
            if (_depth != 1 || __instance == null) return;
            foreach (var c in _changes)
            {
                // A change that throws is logged, and the later changes still run.
                try { c.Value(__instance, ref __result); }
                catch (Exception e) { BrareViaPlugin.Log.LogDebug("DamageHook: " + e.Message); }
            }
        }

        static Exception Fin(Exception __exception)
        {
            // The finalizer also runs when GetDamage throws, so the depth always unwinds.
            // Returning the exception unchanged lets it propagate.
            if (_depth > 0) _depth--;
            return __exception;
        }
    }
}
