using System;
using System.IO;

namespace BrareVia;

/// <summary>
/// The account's rune points: one wallet for every character, stored sealed.
/// </summary>
internal static class RunePoints {
    private const string SealKind = "runepoints";

    /// <summary>
    /// Cached after the first Load. Later edits to the file are not read this session.
    /// </summary>
    private static int _saved;
    private static bool _loaded;

    /// <summary>Whole rune points in the wallet.</summary>
    internal static int Count {
        get {
            Load();
            return _saved;
        }
    }

    /// <summary>The wallet file, shared by all characters.</summary>
    private static string FilePath => Path.Combine(EternalPaths.Dir, "Eternal_runepoints.txt");

    internal static int Spendable => Count;

    /// <summary>Reads the wallet once; an old-format copy is written back sealed.</summary>
    private static void Load() {
        if (_loaded) {
            return;
        }
        // Set before reading; cleared again if the read throws, so the read is retried.
        _loaded = true;
        try {
            if (!File.Exists(FilePath)) {
                _saved = 0;
            }
            else if (!Seal.Read(SealKind, FilePath, "count", out var value, out var legacy)) {
                _saved = 0;
            }
            else {
                // Clamps the stored value into 0..int.MaxValue.
                _saved = (int)Math.Max(0L, Math.Min(2147483647L, value));
                if (legacy) {
                    Write(_saved);
                }
            }
        }
        catch (Exception ex) {
            BrareViaPlugin.Log.LogWarning("RunePoints: load failed: " + ex.Message);
            _saved = 0;
            _loaded = false;
        }
    }

    /// <summary>Writes the wallet sealed, through a temporary file.</summary>
    private static bool Write(int value) {
        try {
            string path = FilePath + ".tmp";
            string text = Seal.Lines(SealKind, "count", value, out var written);
            File.WriteAllText(path, "# Eternal rune points (E). Shared by all characters. Sealed: changed by hand, it is refused.\n" + text);
            // The temp file is written first. The old file is deleted because File.Move here fails
            // when the target exists.
            if (File.Exists(FilePath)) {
                File.Delete(FilePath);
            }
            File.Move(path, FilePath);
            Seal.Saved(SealKind, written);
            // Updated only after the move succeeds. A failed write leaves the cached count
            // unchanged.
            _saved = value;
            return true;
        }
        catch (Exception ex) {
            BrareViaPlugin.Log.LogWarning("RunePoints: write failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Takes up to <paramref name="n"/> rune points, only what the wallet holds;
    /// returns what was taken (0 if the wallet could not be written).</summary>
    internal static int Pay(int n) {
        if (n <= 0) {
            return 0;
        }
        Load();
        // Takes only what is held, e.g. Pay(50) with 30 held takes 30.
        int num = Math.Min(n, _saved);
        if (num <= 0) {
            return 0;
        }
        return Write(_saved - num) ? num : 0;
    }

    /// <summary>Adds rune points, capped at int.MaxValue; returns <paramref name="n"/>,
    /// or 0 if the wallet could not be written.</summary>
    internal static int Give(int n) {
        if (n <= 0) {
            return 0;
        }
        Load();
        if (!_loaded) {
            return 0;
        }
        // The sum is done in long to avoid overflow. When capped, n is still returned, e.g.
        // MaxValue − 5 plus 10 stores MaxValue and returns 10.
        long num = (long)_saved + (long)n;
        if (num > 2147483647L) {
            num = int.MaxValue;
        }
        return Write((int)num) ? n : 0;
    }
}
