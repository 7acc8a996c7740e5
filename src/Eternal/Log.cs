using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Eternal
{
    /// <summary>
    /// The breathing and diving part's log: each line is "[Area] text" in Eternal's own log.
    /// Debug lines are written only with [9 - Debug] VerboseLogging on.
    /// </summary>
    internal static class Log
    {
        private static readonly HashSet<string> _once = new HashSet<string>();

        internal static bool Verbose => ConfigManager.VerboseLogging != null && ConfigManager.VerboseLogging.Value;

        private static ManualLogSource Source => BrareVia.BrareViaPlugin.Log;

        internal static void Debug(string area, string text) { if (Verbose) Source?.LogInfo("[" + area + "] " + text); }
        internal static void Info(string area, string text) { Source?.LogInfo("[" + area + "] " + text); }
        internal static void Warning(string area, string text) { Source?.LogWarning("[" + area + "] " + text); }
        internal static void Error(string area, string text) { Source?.LogError("[" + area + "] " + text); }

        /// <summary>An error from one place is written the first time only, so a failing per-frame hook does not flood the log.</summary>
        internal static void ErrorOnce(string area, string where, Exception e)
        {
            if (!_once.Add(area + "|" + where)) return;
            Error(area, where + " failed: " + e);
        }
    }
}
