using System;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// Temporary, for one question: a second chest that holds the first's loot.
//
// After the player opens a chest, items that appear near it for a short while are logged with
// the stack of callers that made them, so what put them there can be told from the log alone.
internal static class ChestDropWatch
{
    private static float _until;
    private static Vector3 _at;
    private static int _logged;

    internal static void Apply(Harmony h)
    {
        try
        {
            var interact = AccessTools.Method(typeof(Container), "Interact");
            // Hooked as a prefix, so the window is already open while the chest's own opening code
            // runs. Items made by that code are caught too.
            if (interact != null) h.SafePatch(interact, new HarmonyMethod(typeof(ChestDropWatch), nameof(OpenPost)), null);

            var awake = AccessTools.Method(typeof(ItemDrop), "Awake");
            if (awake != null) h.SafePatch(awake, null, new HarmonyMethod(typeof(ChestDropWatch), nameof(DropPost)));
        }
        catch (Exception ex) { BrareViaPlugin.Log.LogDebug("ChestDropWatch: " + ex.Message); }
    }

    private static void OpenPost(Container __instance, Humanoid character)
    {
        try
        {
            // Only the local player's openings start a window.
            if (__instance == null || character != Player.m_localPlayer) return;
            // Each opening restarts the 25-second window, moves its centre to this chest and
            // resets the line count.
            _until = Time.time + 25f;
            _at = __instance.transform.position;
            _logged = 0;
        }
        catch { }
    }

    // Awake rather than Start: Awake runs while the code that made the item is still on the stack.
    private static void DropPost(ItemDrop __instance)
    {
        // Runs for every item created anywhere, so the cheap time and count checks come first. At
        // most 12 lines per opening.
        if (Time.time >= _until || _logged >= 12) return;
        try
        {
            // 100 is the squared distance, a 10 m radius.
            if (__instance == null || (__instance.transform.position - _at).sqrMagnitude > 100f) return;
            _logged++;
            // The two innermost frames are skipped, and at most 14 are kept. Frames without a
            // method or declaring type are dropped.
            var frames = new StackTrace(2, false).GetFrames();
            string who = frames == null ? "?" :
                string.Join(" < ", frames.Take(14).Select(f => f.GetMethod()).Where(m => m != null && m.DeclaringType != null)
                                          .Select(m => m.DeclaringType!.FullName + "." + m.Name));
            BrareViaPlugin.Log.LogInfo("Chest drop watch: '" + __instance.name + "' appeared " +
                $"{(__instance.transform.position - _at).magnitude:0.0} m from the chest you opened, made by: {who}");
        }
        catch { }
    }
}
