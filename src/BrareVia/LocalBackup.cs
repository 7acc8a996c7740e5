/*
 * Keeps a key=value copy of every setting in ConfigSync.LocalSections in Eternal.yours.cfg. Start
 * reads that copy and compares it with the loaded values. If Eternal.cfg was new, it puts the
 * differing values back and saves; otherwise it only logs them. It then rewrites the copy, and
 * rewrites it again on each setting change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// A copy of the player's own settings is kept beside Eternal.cfg (Eternal.yours.cfg) and written whenever a setting changes.
// When Eternal.cfg was new at start, the settings are put back from that copy; otherwise any difference from the last session
// is logged.
internal static class LocalBackup
{
    /// <summary>
    /// Set in Start; until then Write does nothing.
    /// </summary>
    private static string _file;
    /// <summary>
    /// Stops Write from starting again while it is already running.
    /// </summary>
    private static bool _writing;

    public static void Start(ConfigFile cfg, bool hadFile)
    {
        try
        {
            _file = System.IO.Path.Combine(EternalPaths.Dir, "Eternal.yours.cfg");
            var saved = Read();
            var own = cfg.Keys.Select(k => cfg[k]).Where(e => ConfigSync.LocalSections.Contains(e.Definition.Section)).ToList();
            // With no saved copy, nothing is put back or compared; the copy is only written.
            if (saved.Count > 0)
            {
                int put = 0, diff = 0;
                foreach (var e in own)
                {
                    string key = e.Definition.Section + "." + e.Definition.Key;
                    // Settings missing from the copy are skipped, and saved keys no longer in the
                    // config are ignored.
                    if (!saved.TryGetValue(key, out var was)) continue;
                    string now = e.GetSerializedValue();
                    if (now == was) continue;
                    if (!hadFile)
                    {
                        // Eternal.cfg was new, so the saved setting is put back
                        try { e.SetSerializedValue(was); put++; } catch { }
                    }
                    else
                    {
                        diff++;
                        BrareViaPlugin.Log.LogInfo("Your settings: [" + e.Definition.Section + "] " + e.Definition.Key + " was '" + was + "' last session, now '" + now + "'.");
                    }
                }
                if (!hadFile && put > 0)
                {
                    // Saved once, after all values are put back.
                    cfg.Save();
                    BrareViaPlugin.Log.LogInfo("Your settings: Eternal.cfg was new, so " + put + " of your own setting(s) were put back from Eternal.yours.cfg.");
                }
                else if (diff == 0) BrareViaPlugin.Log.LogInfo("Your settings: the same as last session.");
            }
            // Written after any restore, so the copy holds the values now in effect.
            Write(cfg);
            // Changes made while ConfigSync._applying is set do not rewrite the copy.
            cfg.SettingChanged += (s, a) => { if (!ConfigSync._applying) Write(cfg); };
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning("Your settings: backup: " + e.Message); }
    }

    /// <summary>
    /// Skips lines without '=', lines starting with '=' or '#', and turns "\n" back into newlines.
    /// Keys are trimmed but values are not, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> Read()
    {
        var d = new Dictionary<string, string>();
        if (!System.IO.File.Exists(_file)) return d;
        foreach (string line in System.IO.File.ReadAllLines(_file))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0 || line.StartsWith("#")) continue;
            d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
        }
        return d;
    }

    /// <summary>
    /// Rewrites the whole file, escaping newlines so each value stays on one line for Read; a null
    /// value is written as empty and errors are ignored.
    /// </summary>
    private static void Write(ConfigFile cfg)
    {
        if (_writing || _file == null) return;
        _writing = true;
        try
        {
            var lines = new List<string> { "# Eternal: a copy of your own settings, put back if Eternal.cfg is ever lost. Written by the mod." };
            // Iterates over a snapshot of the keys.
            foreach (var key in cfg.Keys.ToList())
            {
                var e = cfg[key];
                if (!ConfigSync.LocalSections.Contains(e.Definition.Section)) continue;
                lines.Add(e.Definition.Section + "." + e.Definition.Key + "=" + (e.GetSerializedValue() ?? "").Replace("\n", "\\n"));
            }
            System.IO.File.WriteAllLines(_file, lines);
        }
        catch { }
        finally { _writing = false; }
    }
}
