using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia;

// Inside the caves, now and then plays one of the game's own creature or atmosphere sounds
// somewhere off in the dark, at a distance. A background thing only.
//
// It borrows sounds instead of shipping any: the game's audio clips are offered to it, it
// keeps the ones whose name mentions such a sound, and replays a random one at a time. If
// the game happens to have none matching, nothing plays and no error. The list of sounds it
// found is logged once, and the words to look for can be changed in the config.
internal static class CaveSounds
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<string> Names;
    internal static ConfigEntry<float> Volume;
    internal static ConfigEntry<float> MinGap;
    internal static ConfigEntry<float> MaxGap;

    // The game's atmosphere and horror sounds. Not footsteps, swings, building or ordinary UI noises.
    private static readonly string[] Wanted = { "surtling", "morgen", "fader", "fenring", "wraith", "ghost", "draugr", "skeleton",
        "gjall", "seeker", "abomination", "whisper", "howl", "scream", "moan", "growl", "roar", "lava", "volcano", "charred",
        "asksvin", "bonemass", "troll" };
    private static readonly string[] Unwanted = { "music", "loop", "footstep", "step", "hit", "swing", "attack", "impact", "wind", "ui_", "build", "sfx_ui" };

    private static readonly List<Object> _clips = new List<Object>();
    private static PropertyInfo _length;
    private static float _next;

    internal static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Cave", "HellSounds", true, EternalLocalization.ConfigText ("Faint sounds of hell (growls, howls, whispers, crackling fire) now and then in the background inside the caves, on top of the cave's own sound."));
        Names = cfg.Bind("Cave", "SoundNames", "", EternalLocalization.ConfigText ("Optional: comma-separated words to look for in the game's sound names (for example: fader,lava,whisper). Empty = the built-in list. The log lists every sound found, so you can pick the ones you like."));
        Volume = cfg.Bind("Cave", "Volume", 0.35f, new ConfigDescription(EternalLocalization.ConfigText ("How loud those sounds are (0 to 1)."), new AcceptableValueRange<float>(0f, 1f)));
        MinGap = cfg.Bind("Cave", "MinSeconds", 8f, new ConfigDescription(EternalLocalization.ConfigText ("Fewest seconds between two of those sounds."), new AcceptableValueRange<float>(2f, 120f)));
        MaxGap = cfg.Bind("Cave", "MaxSeconds", 25f, new ConfigDescription(EternalLocalization.ConfigText ("Most seconds between two of those sounds."), new AcceptableValueRange<float>(2f, 300f)));
    }

    internal static void Consider(Object clip)
    {
        // Any exception while checking a clip drops only that clip.
        try
        {
            // At most 150 clips are kept and the first ones offered win; once full, every later
            // clip is ignored.
            if (clip == null || _clips.Count >= 150) return;
            string n = clip.name ?? "";
            if (n.Length == 0) return;
            bool wanted = false;
            // Wanted words are matched case-insensitively, then any unwanted word rejects the clip
            // even after a match, so a name holding both "troll" and "attack" is dropped.
            foreach (string w in Words())
                if (n.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0) { wanted = true; break; }
            if (!wanted) return;
            foreach (string w in Unwanted)
                if (n.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0) return;
            // The length property is looked up once, on the type of the first clip that gets this
            // far, and reused for all later clips. If that type has no "length", clips are kept
            // without a length check.
            if (_length == null) _length = clip.GetType().GetProperty("length");
            if (_length != null)
            {
                float len = (float)_length.GetValue(clip, null);
                // Only clips from 0.4 to 9 seconds long are kept.
                if (len < 0.4f || len > 9f) return; // a short sharp sound, not a song or a waterfall noise
            }
            _clips.Add(clip);
        }
        catch { }
    }

    private static string[] _words;

    // The words to look for: from the config when it is filled in, otherwise the built-in list.
    private static string[] Words()
    {
        // The word list is built once and cached, so a later edit of SoundNames is not seen by
        // this class.
        if (_words != null) return _words;
        var list = new List<string>();
        // Entries of one character or less after trimming are skipped. If nothing usable is left,
        // the built-in list is used.
        try { if (Names != null && !string.IsNullOrWhiteSpace(Names.Value)) foreach (string w in Names.Value.Split(',')) if (w.Trim().Length > 1) list.Add(w.Trim()); } catch { }
        _words = list.Count > 0 ? list.ToArray() : Wanted;
        return _words;
    }

    internal static void Done()
    {
        BrareViaPlugin.Log.LogInfo(_clips.Count > 0
            ? "Cave sounds of hell: " + _clips.Count + " sound(s) found."  : "Cave sounds of hell: no matching sound found in this game.");
        try
        {
            var names = new List<string>();
            foreach (Object o in _clips) if (o != null) names.Add(o.name);
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            if (names.Count > 0) BrareViaPlugin.Log.LogInfo("Cave sounds of hell, found: " + string.Join(", ", names.ToArray()));
        }
        catch { }
    }

    internal static void Tick(Player p)
    {
        // _next starts at 0, so the first sound can play on the first tick that has clips.
        if (Enabled == null || !Enabled.Value || _clips.Count == 0 || p == null || Time.time < _next) return;
        // A backwards setting still works: MinSeconds 30 with MaxSeconds 10 gives a gap of 10 to
        // 30 seconds.
        float min = Mathf.Min(MinGap.Value, MaxGap.Value), max = Mathf.Max(MinGap.Value, MaxGap.Value);
        // The next time is set before the pick, so a null pick or a failed play still waits a full
        // gap.
        _next = Time.time + Random.Range(min, max);
        Object pick = _clips[Random.Range(0, _clips.Count)];
        if (pick == null) return;
        // A random horizontal direction, 10 to 26 m from the player and 1.5 m up.
        Vector3 spot = p.transform.position + Quaternion.Euler(0, Random.value * 360f, 0) * Vector3.forward * Random.Range(10f, 26f) + Vector3.up * 1.5f;
        // Removing the last clip leaves the list empty, and Tick then stops for good.
        if (!StoneStorm.PlayClip(pick, spot, Volume.Value)) _clips.Remove(pick); // a dead clip, never try it again
    }
}
