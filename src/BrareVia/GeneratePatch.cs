using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // ---------------------------------------------------------------- generation

    public static class GeneratePatch
    {
        private static bool _warnedFloor;

        // Camp caves (the infested ladder-camp caves and their challenger versions) are left completely to
        // vanilla.
        internal static bool IsCamp(DungeonGenerator g)
        {
            // Matched on the name of the algorithm value, case-insensitive, so every algorithm
            // whose name contains "Camp" is skipped.
            return g.m_algorithm.ToString()
                       .IndexOf("Camp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Locations whose AUTHORED size is part of the content instead of a number to stretch. The
        // VanillaSizedLocations setting lists them.
        //
        // It is judged on the dungeon's name, on the spawning location and on the location stored in
        // the zdo.
        internal static bool IsVanillaSized(DungeonGenerator g)
        {
            // With no setting bound, no dungeon is kept at its original size.
            if (g == null || BrareViaPlugin.VanillaSizedLocations == null) return false;
            string[] list = BrareViaPlugin.VanillaSizedLocations.Value
                                               .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (list.Length == 0) return false;

            // Matching is by substring over the dungeon name, the spawning location and the zdo
            // location joined with spaces, so an entry can hit any of the three.
            string name = g.name ?? "";
            if (!string.IsNullOrEmpty(DungeonRegistry.SpawningLocation)) name += " " + DungeonRegistry.SpawningLocation;
            // The location this dungeon belongs to may also be stored in the zdo, which is matched as well.
            try
            {
                ZNetView view = g.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // If the zdo cannot be read, the stored location simply takes no part in the
                    // match.
                    string fromZdo = view.GetZDO().GetString("ed_loc", "");
                    if (!string.IsNullOrEmpty(fromZdo)) name += " " + fromZdo;
                }
            }
            catch
            {
            }
            foreach (string item in list)
            {
                string t = item.Trim();
                // An entry is matched anywhere in the text, ignoring case, so a short entry can
                // match several locations. Entries that are blank after trimming are skipped.
                if (t.Length > 0 && name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Instance ids already logged, so each dungeon logs its sizing line only once however
        /// often it generates.
        /// </summary>
        private static readonly HashSet<int> Sized = new HashSet<int>();

        // The game's own room count and zone box for each dungeon, remembered the first time a generation
        // is seen. Rebasing off the value already stretched would compound the stretch on every run.
        // The remembered values let the cap always apply to the game's own size.
        private static readonly Dictionary<int, (int min, int max, Vector3 zone)> _vanillaSeen =
            new Dictionary<int, (int, int, Vector3)>();

        /// <summary>
        /// The game may run Generate() more than once for the same dungeon. The resize must therefore be
        /// repeatable: it always starts from the game's own values, remembered the first time this dungeon
        /// is seen, and never compounds the resize on itself.
        /// </summary>
        public static void Prefix(DungeonGenerator __instance)
        {
            if (!BrareViaPlugin.Enabled.Value || __instance == null) return;
            // Camp caves are left to vanilla.
            if (IsCamp(__instance)) return;
            if (!DungeonRegistry.IsEndlessGenerator(__instance)) return;

            // Setting to keep a dungeon at vanilla size instead of sizing it to the cap.
            if (IsVanillaSized(__instance))
            {
                if (Sized.Add(__instance.GetInstanceID()))
                    BrareViaPlugin.Log.LogInfo("Endless dungeon '" + __instance.name +
                                                      "': vanilla size kept (listed in VanillaSizedLocations).");
                return;
            }

            int id = __instance.GetInstanceID();
            // Only the first sighting is stored, so later runs read the game's values and not the
            // stretched ones written below.
            if (!_vanillaSeen.TryGetValue(id, out var vanilla))
                _vanillaSeen[id] = vanilla = (__instance.m_minRooms, __instance.m_maxRooms, __instance.m_zoneSize);

            // For example, a setting of 125 gives 1.25. With no setting bound the default is also
            // 1.25.
            float cap = BrareViaPlugin.VanillaCapPercent != null
                            ? BrareViaPlugin.VanillaCapPercent.Value / 100f
                            : 1.25f;
            // The Max keeps a cap below 100% from shrinking the dungeon. For example, a game max
            // of 20 with cap 1.25 gives ceil(25) = 25.
            int cappedMax = Mathf.Max(vanilla.max, Mathf.CeilToInt(vanilla.max * cap));
            // The minimum never exceeds the game's own minimum, MinRooms or the capped max. If the
            // game's minimum is 0 or below, MinRooms stands in. For example, MinRooms 30 and a
            // game minimum of 15 give 15.
            int minRooms = Math.Min(Math.Min(BrareViaPlugin.MinRooms.Value, vanilla.min > 0 ? vanilla.min : BrareViaPlugin.MinRooms.Value),
                                    cappedMax);
            // The max is the largest of min, MaxRooms and twice min, clipped to the capped max.
            // For example, min 15, MaxRooms 80 and cap 25 give max(15, 80, 30) = 80, clipped to
            // 25.
            int maxRooms = Math.Min(
                Math.Min(Math.Max(Math.Max(minRooms, BrareViaPlugin.MaxRooms.Value), minRooms * 2), cappedMax), cappedMax);
            // Keeps the range ordered for the generator.
            if (maxRooms < minRooms)
                maxRooms = minRooms;
            __instance.m_minRooms = minRooms;
            __instance.m_maxRooms = maxRooms;

            // Never require more rooms than the required-room list holds.
            try
            {
                // Read through reflection, so a build without these fields only logs a warning.
                var t = Traverse.Create(__instance);
                var required = t.Field("m_requiredRooms").GetValue() as ICollection;
                int placed = required?.Count ?? 0;
                Traverse minReq = t.Field("m_minRequiredRooms");
                // A null list counts as 0, so the minimum of required rooms becomes 0.
                if (minReq.FieldExists()) minReq.SetValue(Mathf.Min(minReq.GetValue<int>(), placed));
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Could not adjust required rooms: " + e.Message);
            }

            // Size the zone bounds to match, same cap.
            Vector3 zone = vanilla.zone;
            // Both horizontal sides use the larger of x and z. For example, a 64x64 box with cap
            // 1.25 and ZoneSize 500 gives min(500, 80) = 80.
            float horizontal = Math.Min(Math.Max(BrareViaPlugin.ZoneSize.Value, 300f),
                                         Math.Max(Math.Max(zone.x, zone.z) * cap, Math.Max(zone.x, zone.z)));
            // Never below the game's own box.
            horizontal = Math.Max(horizontal, Math.Max(zone.x, zone.z));
            // The same rule applies with a floor of 128. For example, a height of 40 with cap 1.25
            // and ZoneHeight 128 gives min(128, 50) = 50.
            float height = Math.Min(Math.Max(BrareViaPlugin.ZoneHeight.Value, 128f), Math.Max(zone.y * cap, zone.y));
            // Never below the game's own height either.
            height = Math.Max(height, zone.y);
            // A result can exceed the user's settings only when the game's own box is already
            // larger. This notice is logged once per process.
            if (!_warnedFloor && (horizontal > BrareViaPlugin.ZoneSize.Value || height > BrareViaPlugin.ZoneHeight.Value))
            {
                _warnedFloor = true;
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Dungeon bounds: your settings are {0}/{1}, the game's own box is {2}x{3}x{4}; using {5}x{6}x{7} (never smaller than the game's).",
                    BrareViaPlugin.ZoneSize.Value, BrareViaPlugin.ZoneHeight.Value, zone.x, zone.y, zone.z,
                    horizontal, height, horizontal));
            }
            // The box is square in x and z.
            __instance.m_zoneSize = new Vector3(horizontal, height, horizontal);

            if (Sized.Add(__instance.GetInstanceID()))
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Endless dungeon '{0}' (location {1}): sizing applied, rooms {2}-{3} (the game's own {4}-{5}, cap {6}), bounds {7} (the game's own {8}).",
                    __instance.name, string.IsNullOrEmpty(DungeonRegistry.SpawningLocation) ? "unknown" : DungeonRegistry.SpawningLocation,
                    minRooms, maxRooms, vanilla.min, vanilla.max, cappedMax,
                    __instance.m_zoneSize, vanilla.zone));
        }

    }
}
