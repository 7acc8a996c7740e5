/*
 * Keeps a per-player rift ladder in the player's custom data: the highest cleared level under one
 * key and up to five recent kill rates under another. Begin picks the next level and sets Pending,
 * which turns on the band-based boost in PowerMultiplier. LimitSeconds sizes the run's clock from
 * config, room count, power, band and the stored rates. Finish records the rate and, on a clear,
 * raises the stored level, refreshes the cache and calls Difficulty.Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BrareVia
{
    internal static class TimedCave
    {
        private const string LevelKey = "eternal_tcave_level";
        private const string RatesKey = "eternal_tcave_rates";
        internal const int MaxLevel = 100;

        /// <summary>
        /// Begin sets these; PowerMultiplier and LimitSeconds read them.
        /// </summary>
        internal static bool Pending;
        internal static int Level;

        /// <summary>
        /// The cache is keyed by player reference, and Finish overwrites it after saving a new
        /// level so ClearedCached does not return a stale value.
        /// </summary>
        private static Player _cachedFor;
        private static int _cached;

        internal static int Cleared(Player p)
        {
            try
            {
                string raw;
                int v;
                // A null player, missing key or unparseable value yields 0; a stored value outside
                // 0..100 is clamped, so "250" reads as 100.
                if (p != null && p.m_customData != null && p.m_customData.TryGetValue(LevelKey, out raw) &&
                    int.TryParse(raw, out v))
                    return Mathf.Clamp(v, 0, MaxLevel);
            }
            catch { }
            return 0;
        }

        internal static int ClearedCached()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            // A fresh read happens only when the local player instance changes; writes made
            // outside Finish are not seen until then.
            if (!ReferenceEquals(_cachedFor, p)) { _cachedFor = p; _cached = Cleared(p); }
            return _cached;
        }

        // Ten-level bands: 1-10, 11-20, ... 91-100
        internal static int Band(int level)
        {
            // Level 1 and level 10 give band 0, level 11 gives 1, level 100 gives 9; levels of 0
            // or below clamp to band 0.
            return Mathf.Clamp((level - 1) / 10, 0, 9);
        }

        internal static string BandText(int level)
        {
            int b = Band(level);
            // Band 2 yields "21-30".
            return (b * 10 + 1) + "-" + (b * 10 + 10);
        }

        internal static void Begin(Player p)
        {
            // Once 100 is cleared, the next level stays at 100.
            Level = Mathf.Clamp(Cleared(p) + 1, 1, MaxLevel);
            Pending = true;
            try
            {
                if (p != null)
                    p.Message(MessageHud.MessageType.Center, "Rift level " + Level + " (Rifts " + BandText(Level) + ")", 0, null);
            }
            catch { }
        }

        // A pending run gets harder with each band of the rift ladder.
        internal static float PowerMultiplier()
        {
            if (!Pending) return 1f;
            // Band 9 (levels 91-100) gives 1.72.
            return 1f + 0.08f * Band(Level);
        }

        private static List<float> Rates(Player p)
        {
            var list = new List<float>();
            try
            {
                string raw;
                // Rates are semicolon-separated invariant-culture floats; pieces that fail to
                // parse are skipped instead of discarding the whole list.
                if (p != null && p.m_customData != null && p.m_customData.TryGetValue(RatesKey, out raw) && !string.IsNullOrEmpty(raw))
                    foreach (string piece in raw.Split(';'))
                    {
                        float f;
                        if (float.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                            list.Add(f);
                    }
            }
            catch { }
            return list;
        }

        internal static float LimitSeconds(int rooms, float power)
        {
            // Taking min and max tolerates the two config values being swapped.
            float lo = Mathf.Min(BrareViaPlugin.CaveMinMinutes.Value, BrareViaPlugin.CaveMaxMinutes.Value);
            float hi = Mathf.Max(BrareViaPlugin.CaveMinMinutes.Value, BrareViaPlugin.CaveMaxMinutes.Value);
            // Fourteen rooms is the baseline; 7 rooms gives 0.5, clamped to 0.6, and 28 gives 2,
            // clamped to 1.5.
            float sizeF = Mathf.Clamp(rooms / 14f, 0.6f, 1.5f);

            float paceF = 1f;                                   // a fast player gets a shorter clock
            List<float> rates = Rates(Player.m_localPlayer);
            if (rates.Count > 0)
            {
                float ave = 0f;
                foreach (float r in rates) ave += r;
                // The floor of 0.05 avoids dividing by zero; with target 10 and an average of 20,
                // the factor is 0.5, clamped to 0.7.
                ave = Mathf.Max(0.05f, ave / rates.Count);
                paceF = Mathf.Clamp(BrareViaPlugin.CaveTargetKills.Value / ave, 0.7f, 1.3f);
            }

            // Power 0 gives 1.2 and power 1 gives 0.9; power of about 1.34 or more hits the 0.8
            // floor.
            float powerF = Mathf.Clamp(1.2f - 0.3f * power, 0.8f, 1.2f);   // hard mix -> tighter window
            // Band 9 gives 0.82, so the 0.8 floor is not reached within bands 0-9.
            float bandF = Mathf.Max(0.8f, 1f - 0.02f * Band(Level));       // later bands nudge the window in

            float seconds = UnityEngine.Random.Range(lo, hi) * 60f * sizeF * paceF * powerF * bandF;
            BrareViaPlugin.Log.LogInfo(string.Format(
                "Rift level {0}: {1:0.0} min (size x{2:0.00}, your pace x{3:0.00}, power x{4:0.00}, band x{5:0.00}).",
                Level, seconds / 60f, sizeF, paceF, powerF, bandF));
            // The two-minute floor is applied after logging, so the logged minutes can be lower
            // than the returned time.
            return Mathf.Max(120f, seconds);
        }

        internal static void Finish(int level, bool died, bool timedOut, int kills, float rate)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.m_customData == null) return;

                // Runs with no kills record no rate; the list keeps the latest five, dropping the
                // oldest first.
                if (kills > 0)
                {
                    List<float> rates = Rates(p);
                    rates.Add(rate);
                    while (rates.Count > 5) rates.RemoveAt(0);
                    string[] parts = new string[rates.Count];
                    for (int i = 0; i < rates.Count; i++)
                        parts[i] = rates[i].ToString("0.00", CultureInfo.InvariantCulture);
                    p.m_customData[RatesKey] = string.Join(";", parts);
                }

                // A clear needs the player to survive, beat the clock and get at least three
                // kills.
                bool cleared = !died && !timedOut && kills >= 3;
                if (cleared)
                {
                    // Max keeps the stored level from dropping when a lower level is replayed.
                    int newLevel = Mathf.Max(Cleared(p), level);
                    p.m_customData[LevelKey] = newLevel.ToString();
                    _cachedFor = p;
                    _cached = newLevel;
                    Difficulty.Invalidate();
                    int next = Mathf.Min(MaxLevel, newLevel + 1);
                    p.Message(MessageHud.MessageType.Center,
                        newLevel >= MaxLevel ? "Rift level 100 cleared. The ladder is complete!" :
                        "Rift level " + level + " cleared! Next: Rift level " + next + " (Rifts " + BandText(next) + ").", 0, null);
                }
                else if (!died)
                {
                    // Deaths get no message here, only the log line below.
                    p.Message(MessageHud.MessageType.Center, "Rift level " + level + " not cleared. Try it again.", 0, null);
                }
                BrareViaPlugin.Log.LogInfo("Rift level " + level + ": " + (cleared ? "cleared" : died ? "died" : timedOut ? "time ran out" : "left with too few kills")
                    + " (" + kills + " kill(s), " + rate.ToString("0.0") + "/min).");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Timed Cave result failed: " + e.Message);
            }
        }
    }
}
