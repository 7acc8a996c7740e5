using System;
using System.Diagnostics;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Lookups that take long enough to be felt as stutter are written to the log, tagged.</summary>
    internal static class SlowLog
    {
        internal static T Time<T>(string what, Func<T> work)
        {
            var sw = Stopwatch.StartNew();
            var result = work();
            sw.Stop();
            // Calls of 15 ms or more are logged; if work throws, the exception propagates and
            // nothing is logged.
            if (sw.ElapsedMilliseconds >= 15)
                BrareViaPlugin.Log.LogInfo("Slow lookup: " + what + " took " + sw.ElapsedMilliseconds + " ms (frame " +
                    UnityEngine.Time.frameCount + ", real time " + UnityEngine.Time.realtimeSinceStartup.ToString("0.0") + " s).");
            return result;
        }
    }
}
