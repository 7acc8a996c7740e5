/*
 * Limits how many registered cave lights are lit and gives each room's biome its own set of decor
 * colours. NearLight and FlickerLight register their Light with CaveLightBudget in Start, then
 * each asks Allowed on its own timer and switches the light to match. Allowed rebuilds the shared
 * lit set lazily, at most about every half second, so every caller in between reads the same _on
 * set. FlickerLight also varies intensity while lit. CaveTheme.For maps a room to a colour and
 * scale set, falling back to the shared Plain one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // Caps how many cave lights are actually lit at once. Registered lights past the
    // limit are switched off, and the closest ones are kept.
    internal static class CaveLightBudget
    {
        /// <summary>
        /// Deadline in unscaled time for the next rebuild of _on, shared by every light.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Compared squared in Sort: only lights within 45 units (2025 squared) can be lit, even
        /// when fewer than the cap are near.
        /// </summary>
        private const float Range = 45f;

        internal static void Add(Light l)
        {
            // Null lights are dropped here so Sort never reads a missing transform.
            if (l != null) _all.Add(l);
        }

        // True when this light should be On. Re-decided on a timer, not every frame.
        internal static bool Allowed(Light l)
        {
            // A light that was never added is never in _on, so it gets false.
            if (Time.unscaledTime >= _next) Sort();
            return _on.Contains(l);
        }

        private static void Sort()
        {
            // The cap counts fire nearby, not the whole route.
            _next = Time.unscaledTime + Jit.Of(0.5f);
            // Destroyed lights compare equal to null in Unity and are pruned before distances are
            // taken.
            _all.RemoveAll(x => x == null);
            _on.Clear();
            _near.Clear();
            var player = Player.m_localPlayer;
            // Falls back to 12 when the setting is not bound; a cap of zero or less lights
            // nothing.
            int cap = CaveSettings.LightBudget != null ? CaveSettings.LightBudget.Value : 12;
            if (player == null)
            {
                // With no local player there is no distance to rank by, so the first cap lights in
                // registration order stay lit.
                for (int i = 0; i < _all.Count && i < cap; i++) _on.Add(_all[i]);
                return;
            }
            Vector3 p = player.transform.position;
            foreach (var l in _all)
            {
                float d2 = (l.transform.position - p).sqrMagnitude;
                if (d2 < Range * Range) _near.Add((d2, l));
            }
            // Nearest first: with 20 lights in range and cap 12, the 12 closest are lit and the
            // other 8 are switched off.
            _near.Sort((x, y) => x.d2.CompareTo(y.d2));
            for (int i = 0; i < _near.Count && i < cap; i++) _on.Add(_near[i].Item2);
        }

        private static readonly List<Light> _all = new List<Light>();
        private static readonly HashSet<Light> _on = new HashSet<Light>();
        /// <summary>
        /// Scratch list reused each rebuild to avoid allocating; holds squared distance with its
        /// light.
        /// </summary>
        private static readonly List<(float d2, Light l)> _near = new List<(float, Light)>();
    }

    /// <summary>
    /// Keeps a plain light in line with the budget without changing its intensity.
    /// </summary>
    internal sealed class NearLight : MonoBehaviour
    {
        private Light _l;
        private float _next;

        private void Start()
        {
            _l = GetComponent<Light>();
            CaveLightBudget.Add(_l);
        }

        private void Update()
        {
            if (_l == null || Time.time < _next) return;
            _next = Time.time + Jit.Of(0.5f);
            bool want = CaveLightBudget.Allowed(_l);
            // Writes only on a change, so a light already in the wanted state is left alone.
            if (_l.enabled != want) _l.enabled = want;
        }
    }

    // Makes a torch look like one instead of a static glowing ball.
    internal sealed class FlickerLight : MonoBehaviour
    {
        private Light _l;
        private float _base;
        private float _next;
        private float _seed;

        private void Start()
        {
            _l = GetComponent<Light>();
            // The authored intensity is kept as the centre of the flicker; it is not read again
            // later.
            if (_l != null) _base = _l.intensity;
            // Random offset into the noise field so nearby torches do not flicker in step.
            _seed = Random.value * 50f;
            CaveLightBudget.Add(_l);
        }

        private void Update()
        {
            if (_l == null) return;
            if (Time.time >= _next)
            {
                _next = Time.time + 0.4f;
                // If the budget switched this lamp off, leave it off until it is allowed back.
                bool want = CaveLightBudget.Allowed(_l);
                if (_l.enabled != want) _l.enabled = want;
            }
            // A budget-disabled torch skips the intensity write until it is allowed back on.
            if (!_l.enabled) return;
            // Perlin noise gives about 0 to 1, so intensity swings between roughly 0.80 and 1.20
            // times the base.
            _l.intensity = _base * (0.80f + 0.40f * Mathf.PerlinNoise(Time.time * 2.5f, _seed));
        }
    }

    // What a room's whole set of decorations and lighting looks like. One of these gets
    // picked per biome, so a meadow cave is not built out of the same grey rock as an
    // ashlands one.
    internal sealed class CaveTheme
    {
        public Color Rock = new Color(0.55f, 0.52f, 0.49f);
        public Color Dark = new Color(0.30f, 0.28f, 0.27f);
        public Color Iron = new Color(0.14f, 0.13f, 0.13f);
        public Color Flame = new Color(1.0f, 0.55f, 0.18f);
        public Color FireLight = new Color(1.0f, 0.62f, 0.30f);
        public float StalagmiteScale = 1f;
        public int ExtraBones = 0;

        /// <summary>
        /// One shared instance: changing its fields would change it for every room that falls back
        /// to it.
        /// </summary>
        internal static readonly CaveTheme Plain = new CaveTheme();

        internal static CaveTheme For(CaveRoomNode room)
        {
            // Plain is used when the room is missing, has no biome, or the biome decor setting is
            // absent or off.
            if (room == null || !room.HasBiome || CaveSettings.BiomeDecor == null
                || !CaveSettings.BiomeDecor.Value) return Plain;
            // Each matched biome gets a new instance, overriding only the fields it names; the
            // rest keep the defaults above.
            switch (room.Biome)
            {
                case Heightmap.Biome.Meadows:
                    return new CaveTheme { Rock = new Color(0.52f, 0.55f, 0.44f), Dark = new Color(0.30f, 0.36f, 0.24f),
                        StalagmiteScale = 0.70f };
                case Heightmap.Biome.BlackForest:
                    return new CaveTheme { Rock = new Color(0.40f, 0.43f, 0.40f), Dark = new Color(0.22f, 0.25f, 0.22f) };
                case Heightmap.Biome.Swamp:
                    return new CaveTheme { Rock = new Color(0.36f, 0.38f, 0.30f), Dark = new Color(0.20f, 0.22f, 0.16f),
                        Flame = new Color(0.72f, 0.92f, 0.32f), FireLight = new Color(0.62f, 0.86f, 0.38f),
                        StalagmiteScale = 0.60f, ExtraBones = 2 };
                case Heightmap.Biome.Mountain:         // tall pale spires
                    return new CaveTheme { Rock = new Color(0.70f, 0.74f, 0.80f), Dark = new Color(0.48f, 0.52f, 0.60f),
                        StalagmiteScale = 1.20f };
                case Heightmap.Biome.Plains:
                    return new CaveTheme { Rock = new Color(0.66f, 0.56f, 0.40f), Dark = new Color(0.45f, 0.36f, 0.24f),
                        Iron = new Color(0.30f, 0.20f, 0.12f), StalagmiteScale = 0.60f, ExtraBones = 1 };
                case Heightmap.Biome.Mistlands:
                    return new CaveTheme { Rock = new Color(0.28f, 0.25f, 0.32f), Dark = new Color(0.15f, 0.13f, 0.18f),
                        Iron = new Color(0.08f, 0.08f, 0.10f), Flame = new Color(0.45f, 0.72f, 1f), FireLight = new Color(0.45f, 0.70f, 1.0f) };
                case Heightmap.Biome.AshLands:         // ash and lava light
                    return new CaveTheme { Rock = new Color(0.20f, 0.17f, 0.16f), Dark = new Color(0.10f, 0.08f, 0.08f),
                        Flame = new Color(1.0f, 0.36f, 0.10f), FireLight = new Color(1.0f, 0.42f, 0.18f), StalagmiteScale = 1.2f };
                case Heightmap.Biome.DeepNorth:
                    return new CaveTheme { Rock = new Color(0.78f, 0.84f, 0.90f), Dark = new Color(0.56f, 0.62f, 0.72f),
                        StalagmiteScale = 1.3f, Flame = new Color(0.70f, 0.88f, 1f), FireLight = new Color(0.62f, 0.82f, 1f) };
            }
            // Biomes without a case, such as Ocean, use the default look.
            return Plain;
        }
    }
}
