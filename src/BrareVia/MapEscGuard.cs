using System;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// Running in front of every other ESC: a mod with a higher priority (for example
// Mannequin, SafeAvatar, LightToggle) may call openMenu from its ESC handling and open the
// game menu, and the panels are rarely closed by ESC. Where the mod itself has used ESC
// (a frame with an open panel or a fresh close), ESC is taken away from the map first.
internal static class MapEscGuard
{
    /// <summary>
    /// -1 never equals Time.frameCount, so nothing is blocked until a close stores its frame here.
    /// </summary>
    internal static int EscUsedFrame = -1;

    internal static void Apply(Harmony h)
    {
        try
        {
            var m = AccessTools.Method(typeof(global::Menu), "Update");
            if (m != null)
                h.SafePatch(m, new HarmonyMethod(typeof(MapEscGuard), nameof(Pre)) { priority = Priority.First });
        }
        catch (Exception e) { BrareViaPlugin.Log.LogDebug($"MapEscGuard: {e.Message}"); }
    }

    private static bool Pre()
    {
        try
        {
            // Only the frame ESC goes down is judged; every other Menu.Update runs unchanged.
            if (!Input.GetKeyDown(KeyCode.Escape)) return true;
            // Returning false skips the original Menu.Update for this frame, so it cannot open the
            // game menu.
            return !DungeonMapUI.LargeOpen && !EternalSkillTree.IsOpen
                                           && !BibleReaderUI.IsOpen && !PokerUI.IsOpen
                                           && !(EscUsedFrame == Time.frameCount);  // after closing a map, ESC alone stays closed
        }
        catch { return true; }
    }
}
