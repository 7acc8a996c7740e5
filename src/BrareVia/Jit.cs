using UnityEngine;

namespace BrareVia;

// Spreads a delay by a random factor between 0.8 and 1.25.
internal static class Jit
{
    /// <summary>
    /// Example: 10 seconds becomes between 8 and 12.5 seconds.
    /// </summary>
    internal static float Of(float seconds) { return seconds * Random.Range(0.8f, 1.25f); }
}
