using System;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BrareVia
{
    /// <summary>How many creatures a room gets: scaled by how strong the creatures are
    /// (4.2.46), with a safety cap.
    ///
    /// A creature's weight is its health over 150, with a further step per level above 1.
    /// The room's budget and its maximum count are also scaled by Path of Valheiman's
    /// density setting when that mod is installed: it is read from its own config at run
    /// time (found by a keyword scan), nothing is pinned at compile time. Any number of 10
    /// or more is taken as a percent. Kill switch: the DensityFromPov setting.</summary>
    static class Density
    {
        static bool _povLogged;
        static float _pov = 1f, _povAt = -999f;
        internal static bool On => BrareViaPlugin.DensityFromDanger != null && BrareViaPlugin.DensityFromDanger.Value;

        internal static float Weight(GameObject prefab, int level)
        {
            try
            {
                var ch = prefab != null ? prefab.GetComponent<Character>() : null;
                float hp = ch != null ? ch.m_health : 100f;
                float danger = Mathf.Max(0, level - 1);
                // Example: 300 health at level 3 gives 300/150 × 1.5 = 3. A prefab without a
                // Character counts as 100 health, which gives about 0.67 at level 1.
                return Mathf.Clamp(hp / 150f * (1f + 0.25f * danger), 0.3f, 6f);
            }
            catch { return 1f; }
        }

        internal static float Budget(int baseCount)
        {
            // A base count of zero or less is treated as 1.
            return Mathf.Max(1, baseCount) * BrareViaPlugin.DensityBudget.Value * PovMultiplier();
        }
        internal static int MaxCount(int baseCount)
        {
            // Example: base 3 gives max(6, 5) = 6, and a multiplier of 1.5 makes that 9, capped by
            // DensityMaxPerRoom. The result is never below 1.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(baseCount * 2, baseCount + 2) * PovMultiplier()),
                               1, BrareViaPlugin.DensityMaxPerRoom.Value);
        }
        // The first creature of a spot always goes in; after that a creature only goes in
        // while the room's budget has room for it.
        internal static bool Fits(float used, float weight, float budget, int placed)
        {
            // The budget may be overshot by up to 30%: a budget of 4 admits weight up to 5.2.
            return placed == 0 || used + weight <= budget * 1.3f;
        }

        internal static float PovMultiplier()
        {
            if (BrareViaPlugin.DensityFromPov == null || !BrareViaPlugin.DensityFromPov.Value) return 1f;
            // The other mod's setting is re-read at most every 30 s of game time. The start value
            // -999 forces a read on the first call.
            if (Time.time - _povAt < 30f) return _pov;
            // Reset before the scan, so a setting that has gone missing falls back to 1.
            _povAt = Time.time; _pov = 1f;
            string note = "Path of Valheiman not installed";
            try
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out info) && info.Instance != null)
                {
                    note = "no density setting found in Path of Valheiman's config";
                    foreach (var key in info.Instance.Config.Keys)
                    {
                        string name = (key.Section + " " + key.Key).ToLowerInvariant();
                        if (name.IndexOf("density", StringComparison.Ordinal) < 0) continue;
                        var v = info.Instance.Config[key].BoxedValue;
                        if (v is bool) continue;
                        float d = -1f;
                        if (v is float || v is double || v is int)
                        {
                            float f = Convert.ToSingle(v, CultureInfo.InvariantCulture);
                            d = f >= 10f ? f / 100f : f;   // 150 and 1.5 both mean one and a half
                            // Zero or negative values are ignored, and the scan moves on to the
                            // next key.
                            if (d <= 0f) d = -1f;
                        }
                        else
                        {
                            string s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim().ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
                            // "very low" and "very high" are tested before "low" and "high", which
                            // they contain. Underscores and hyphens were turned into spaces, so
                            // "very_low" matches too.
                            if (s.Contains("very low") || s.Contains("verylow")) d = 0.5f;
                            else if (s.Contains("low") || s.Contains("few") || s.Contains("sparse")) d = 0.75f;
                            else if (s.Contains("normal") || s.Contains("default") || s.Contains("medium") || s.Contains("vanilla")) d = 1f;
                            else if (s.Contains("very high") || s.Contains("veryhigh") || s.Contains("swarm")) d = 1.75f;
                            else if (s.Contains("high") || s.Contains("many") || s.Contains("dense")) d = 1.3f;
                        }
                        // The first density key that gives a usable value wins. Unrecognised text
                        // keeps the scan going.
                        if (d > 0f)
                        {
                            _pov = Mathf.Clamp(d, 0.25f, 3f);
                            note = $"[{key.Section}] {key.Key} = {v} -> x{_pov:0.##}";
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { note = "could not read: " + e.Message; _pov = 1f; }
            // Only the first reading is logged. Later re-reads are silent even if the value
            // changes.
            if (!_povLogged) { _povLogged = true; BrareViaPlugin.Log.LogInfo("Density: " + note); }
            return _pov;
        }

        internal static int Extras(GameObject prefab, int level)
        {
            // How many more creatures of this weight fit beside the first one, capped by the
            // per-room maximum.
            float weight = Weight(prefab, level);
            // Example: budget 4, multiplier 1 and weight 1.5 give floor(2.67) − 1 = 1 extra. The
            // result is never negative and never above DensityMaxPerRoom − 1.
            return Mathf.Clamp(Mathf.FloorToInt(BrareViaPlugin.DensityBudget.Value * PovMultiplier() / weight) - 1, 0, BrareViaPlugin.DensityMaxPerRoom.Value - 1);
        }
    }

}
