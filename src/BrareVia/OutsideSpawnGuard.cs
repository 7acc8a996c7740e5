/*
 * Pauses SpawnSystem.UpdateSpawning with a Harmony prefix while the local player is at or above
 * height 1000, which the log message treats as being inside an endless dungeon. The pause lasts
 * until 15 seconds after they drop below that height.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class OutsideSpawnGuard
    {
        static bool _told;
        public static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(SpawnSystem), "UpdateSpawning");
            if (m == null)
            {
                BrareViaPlugin.Log.LogWarning(
                    "SpawnSystem.UpdateSpawning not found; creatures can still spawn outside while you are in a dungeon.");
                return;
            }
            h.SafePatch(m,
                prefix: new HarmonyMethod(typeof(OutsideSpawnGuard), "Prefix"));
        }

        /// <summary>
        /// Starts far in the past, so spawning runs normally until the player is first seen at or
        /// above 1000.
        /// </summary>
        static float _lastIn = -999f;
        const float AfterSeconds = 15f;

        static bool Prefix()
        {
            try
            {
                if (BrareViaPlugin.BlockOutsideSpawns == null ||
                    !BrareViaPlugin.BlockOutsideSpawns.Value)
                    return true;
                var p = Player.m_localPlayer;
                if (p == null) return true;
                // Example: if the player was last seen high at t=100, spawning stays off at t=110
                // and resumes after t=115.
                if (p.transform.position.y >= 1000f) _lastIn = Time.time;
                else if (Time.time - _lastIn > AfterSeconds) return true;
                if (!_told)
                {
                    _told = true;
                    BrareViaPlugin.Log.LogInfo(
                        "Overworld creature spawning is paused while you are inside an endless dungeon.");
                }
                // Returning false makes Harmony skip the original, so this spawn update does
                // nothing.
                return false;
            }
            catch (System.Exception)
            {
                return true;
            }
        }
    }
}
