/*
 * Draws map markers around each Corrupted Stone spot that the player is close enough to and that
 * have been revealed or found. Tick runs at most about every half second, skipping any call made
 * before _next. It keeps, per spot key, a circle pin whose world size follows a shrinking radius,
 * and a stone icon pin once the player has stood near the stone. It also forgets the biome, shrink
 * state and pins of spots that are no longer near or listed. Repaint re-tints each circle pin and
 * builds or animates its decoration, either rings of runes or a cloud-and-rune mark, chosen by
 * StonesStyle. Every sprite (ring, blank, clouds, rune glyphs) is generated in code from pixel
 * math and cached in static fields, so all state here is shared across calls and keyed by the spot
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Circles on the map around the Corrupted Stones: either a filled circle ringed with turning
    // runes, or the stone's own mark of drifting clouds and runes. The runes spell the configured
    // words (SVEIGDIR when none of their letters can be drawn) and are drawn from stroke lists.
    internal static class StoneMapCircles
    {
        // circle pins, stone pins, stones found, and each spot's cloud mark
        private static readonly Dictionary<string, Minimap.PinData> _pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Stone icon pins by spot key; an entry is added only after the spot's key is in _found.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> _icons = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Keys of spots the player has come within MapIconWithin of; kept when the spot is merely
        /// out of range, dropped only when Spots() no longer lists it.
        /// </summary>
        private static readonly HashSet<string> _found = new HashSet<string>();
        /// <summary>
        /// The built cloud-and-rune mark for each spot, reused while its root stays parented to the
        /// pin's current image.
        /// </summary>
        private static readonly Dictionary<string, StoneRing> _stoneRings = new Dictionary<string, StoneRing>();

        /// <summary>
        /// UI objects of one stone mark: the root under the pin image, two cloud layers with their
        /// images, and an optional rune ring.
        /// </summary>
        private sealed class StoneRing
        {
            public RectTransform Root, Cloud1, Cloud2, Runes;
            public Image C1, C2;
            public Image[] RuneImgs;
        }

        /// <summary>
        /// Rune colour used in the stones style, where RuneTint is not consulted.
        /// </summary>
        private static readonly Color DarkGrey = new Color(0.23f, 0.23f, 0.24f, 1f);
        private static readonly Dictionary<string, Rings> _rings = new Dictionary<string, Rings>();
        /// <summary>
        /// One spot's rune rings plus the settings they were built with, so Decorate can tell when
        /// a rebuild is needed.
        /// </summary>
        private sealed class Rings
        {
            public RectTransform Outer, Inner;
            public Image[] OuterRunes, InnerRunes;
            public string Word, InnerWord;
            public bool InnerOn;
        }

        // the biome each spot's stone is in, remembered once it has been seen close (which is the
        // only time the world can be asked), so far-away circles keep the ring they were drawn with
        private static readonly Dictionary<string, string> _biomes = new Dictionary<string, string>();

        // the drawn rune sprites, one per letter
        private static readonly Dictionary<char, Sprite> _glyphs = new Dictionary<char, Sprite>();
        /// <summary>
        /// Last parsed rune colour and the text it came from, so the hex string is parsed again
        /// only when it changes.
        /// </summary>
        private static Color _runeCol = Color.black;
        private static string _runeColText;

        /// <summary>
        /// Lookup from a biome's ToString name to the hex colour its runes take when
        /// MapBiomeColours is on; the match ignores case.
        /// </summary>
        private static readonly Dictionary<string, string> BiomeHex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Meadows", "#8BD65A" }, { "BlackForest", "#3FA85C" }, { "Swamp", "#A070C8" },
            { "Mountain", "#8FD0FF" }, { "Plains", "#E8C050" }, { "Mistlands", "#6FE0D6" },
            { "AshLands", "#FF6A2A" }, { "DeepNorth", "#D8F0FF" },
        };

        // stroke lists of the runes not kept in Runes: x, y pairs, two points to a line
        private static readonly float[] Ansuz = { 0f, 0f, 0f, 1f, 0f, 1f, 0.4f, 0.75f, 0f, 0.7f, 0.4f, 0.45f };
        /// <summary>
        /// Each array here is read four floats at a time as one line segment (x0, y0, x1, y1) by
        /// GlyphSprite.
        /// </summary>
        private static readonly float[] Kenaz = { 0.35f, 0.85f, -0.1f, 0.5f, -0.1f, 0.5f, 0.35f, 0.15f };
        private static readonly float[] Wunjo = { 0f, 0f, 0f, 1f, 0f, 1f, 0.4f, 0.75f, 0.4f, 0.75f, 0f, 0.5f };
        private static readonly float[] Ehwaz = { -0.35f, 0f, -0.35f, 1f, 0.35f, 0f, 0.35f, 1f, -0.35f, 1f, 0f, 0.6f, 0f, 0.6f, 0.35f, 1f };
        private static readonly float[] Mannaz = { -0.35f, 0f, -0.35f, 1f, 0.35f, 0f, 0.35f, 1f, -0.35f, 1f, 0.35f, 0.5f, 0.35f, 1f, -0.35f, 0.5f };
        private static readonly float[] Jera = { -0.3f, 0.85f, 0.05f, 0.6f, 0.05f, 0.6f, -0.3f, 0.35f, 0.3f, 0.65f, -0.05f, 0.4f, -0.05f, 0.4f, 0.3f, 0.15f };

        // the stone's circle only appears once you are within MapRevealDistance of its edge,
        // and shrinks as you approach
        private sealed class Shrink
        {
            /// <summary>
            /// Current circle radius in world units; clamped on every Tick to the
            /// MapCircleMin..MapCircleMax range.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Radius at the moment shrinking began; the base for the proportional shrink.
            /// </summary>
            public float StartRadius;
            /// <summary>
            /// Distance at which shrinking began; -1 means it has not started, and once set it is
            /// at least 1.
            /// </summary>
            public float StartDist = -1f;
            /// <summary>
            /// Set once the player comes within MapRevealDistance of the circle's edge, and never
            /// cleared while the state is kept.
            /// </summary>
            public bool Revealed;
        }
        private static readonly Dictionary<string, Shrink> _state = new Dictionary<string, Shrink>();

        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Makes Repaint log only the first decoration error.
        /// </summary>
        private static bool _toldRunes;

        private static Sprite _ring, _blank;
        private static Sprite _cloud1, _cloud2, _stoneIcon;
        private static bool _stoneLooked;
        /// <summary>
        /// The Minimap.AddPin overload found by reflection; _looked records that the search ran,
        /// even when it found nothing.
        /// </summary>
        private static MethodInfo _addPin;
        private static bool _looked;
        private static string _ringKey;
        /// <summary>
        /// Cached FieldInfo of PinData.m_iconElement used by Repaint.
        /// </summary>
        private static FieldInfo _iconField;

        /// <summary>
        /// Places, resizes, reveals and removes pins for every listed spot. Any disabled setting, a
        /// missing map or player, or a missing helmet sense when one is required removes all pins
        /// via Clear.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            // The next run is scheduled from Jit.Of(0.5f) rather than a fixed 0.5 s.
            _next = Time.time + Jit.Of(0.5f);
            try
            {
                Minimap mm = Minimap.instance;
                Player pl = Player.m_localPlayer;
                if (!CorruptedStones.Enabled.Value || !CorruptedStones.MapCircles.Value || mm == null || pl == null || (NeedsHelmet && !StoneSense.Active(pl)))
                {
                    Clear();
                    return;
                }
                Vector3 playerPos = pl.transform.position;
                // Being at a portal site or more than 1000 units up also hides every mark.
                if (EndlessPortal.IsSite(playerPos) || playerPos.y > 1000f) { Clear(); return; } // portal site world / sky

                // A MapCircleWithin of zero or less means no range limit; otherwise spots farther
                // away are skipped and cleaned up below as unseen.
                float within = CorruptedStones.MapCircleWithin.Value;
                HashSet<string> seen = new HashSet<string>();
                foreach (var spot in CorruptedStones.Spots())
                {
                    string key = spot.key;
                    Vector3 pos = spot.pos;
                    // Distance is measured on the ground plane only (x and z), so height
                    // differences do not count.
                    float dist = new Vector2(pos.x - playerPos.x, pos.z - playerPos.z).magnitude;
                    if (within > 0f && dist > within) continue;
                    seen.Add(key);

                    // The biome is recorded once per key; with no WorldGenerator an empty name is
                    // stored, which later finds no entry in BiomeHex.
                    if (!_biomes.ContainsKey(key)) _biomes[key] = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos).ToString() : "";
                    float max = CorruptedStones.MapCircleMax.Value;
                    // Capping min at max keeps the clamp range valid even when the settings are
                    // inverted.
                    float min = Mathf.Min(CorruptedStones.MapCircleMin.Value, max);
                    if (!_state.TryGetValue(key, out Shrink st)) { st = new Shrink { Radius = max }; _state[key] = st; }
                    // keep the circle within the current settings' bounds
                    st.Radius = Mathf.Clamp(st.Radius, min, max);

                    // once you are far enough inside, the circle shrinks in step with your
                    // distance (to no smaller than the minimum)
                    float frac = (st.Radius - dist) / st.Radius;
                    bool rune = StonesStyle; // stones get a mark of their own instead
                    // Shrinking starts the first time frac reaches MapCircleShrinkFrom. For
                    // example, with a setting of 0.5, radius 100 and distance 40, StartDist is 40
                    // and StartRadius is 100.
                    if (st.StartDist < 0f && frac >= CorruptedStones.MapCircleShrinkFrom.Value)
                    {
                        // Flooring at 1 keeps StartDist positive, so the check below sees
                        // shrinking as started and the later division never divides by zero.
                        st.StartDist = Mathf.Max(dist, 1f);
                        st.StartRadius = st.Radius;
                    }
                    if (st.StartDist > 0f)
                        st.Radius = Mathf.Clamp(Mathf.Min(st.Radius, st.StartRadius * dist / st.StartDist), min, max);
                    float r = st.Radius;
                    // it stays where the stone is; only how near you are decides when it is marked
                    Vector3 center = pos;

                    // frac * Radius equals Radius - dist, so the circle is revealed once dist <=
                    // Radius + MapRevealDistance. For example, radius 100 with a reveal distance
                    // of 50 shows at 150 units.
                    if (!st.Revealed && frac * st.Radius >= -CorruptedStones.MapRevealDistance.Value) st.Revealed = true;
                    // A spot that is neither revealed nor found loses its circle pin, but its key
                    // was already added to seen, so its shrink state and biome are kept.
                    if (!st.Revealed && !_found.Contains(key))
                    {
                        if (_pins.TryGetValue(key, out Minimap.PinData old) && old != null) mm.RemovePin(old);
                        _pins.Remove(key);
                        continue;
                    }

                    if (!_pins.TryGetValue(key, out Minimap.PinData pin) || pin == null)
                    {
                        // The pin gets an empty name; a failed AddPin skips this spot until the
                        // next Tick.
                        pin = AddPin(mm, center, Minimap.PinType.EventArea, "");
                        if (pin == null) continue;
                        _pins[key] = pin;
                    }
                    pin.m_pos = center;
                    // The pin's world size is the circle's diameter.
                    pin.m_worldSize = r * 2f;
                    // no ball on the map for a stone: just the stone's own mark
                    UseSprite(pin, rune ? Blank() : Ring());
                    // Paint runs after UseSprite, so the image that gets untinted is the one that
                    // now holds the circle sprite.
                    Paint(pin);
                    // within a few paces the stone is marked, and stays marked
                    if (dist <= CorruptedStones.MapIconWithin.Value) _found.Add(key);
                    if (_found.Contains(key) && !_icons.ContainsKey(key))
                    {
                        // The stone icon pin is created only once per key; if the Stone sprite is
                        // unavailable, the pin keeps the sprite AddPin gave it.
                        Minimap.PinData stone = AddPin(mm, pos, Minimap.PinType.Icon3, "Corrupted Stones of Sveigðir");
                        if (stone != null)
                        {
                            _icons[key] = stone;
                            Sprite st2 = StoneIcon();
                            if (st2 != null) UseSprite(stone, st2);
                        }
                    }
                }
                // drop marks of spots no longer loaded
                foreach (string key in _pins.Keys.Where(k => !seen.Contains(k)).ToList()) Remove(mm, key);
                foreach (string key in _biomes.Keys.Where(k => !seen.Contains(k)).ToList()) _biomes.Remove(key);
                foreach (string key in _state.Keys.Where(k => !seen.Contains(k)).ToList()) _state.Remove(key);
                // and stone marks of spots no longer loaded
                HashSet<string> now = new HashSet<string>(CorruptedStones.Spots().Select(x => x.key));
                foreach (string key in _icons.Keys.Where(k => !seen.Contains(k)).ToList())
                {
                    if (_icons[key] != null) mm.RemovePin(_icons[key]);
                    _icons.Remove(key);
                    if (!now.Contains(key)) _found.Remove(key);
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Corrupted Stone map circles: " + ex.Message);
                // After an error, the next attempt waits on Jit.Of(10f) instead of the usual half
                // second.
                _next = Time.time + Jit.Of(10f);
            }
        }

        /// <summary>
        /// True only when the MapNeedsHelmet setting exists and is on.
        /// </summary>
        internal static bool NeedsHelmet => CorruptedStones.MapNeedsHelmet != null && CorruptedStones.MapNeedsHelmet.Value;

        /// <summary>
        /// Builds the player-facing description of how stones are found, with distances from the
        /// settings rounded to whole paces. The wording depends on whether the helmet is required
        /// and whether map circles are on.
        /// </summary>
        internal static string FindText()
        {
            string reveal = CorruptedStones.MapRevealDistance.Value.ToString("0");
            string icon = CorruptedStones.MapIconWithin.Value.ToString("0");
            string sense = StoneSense.SenseDistance.Value.ToString("0");
            string circles = CorruptedStones.MapCircles.Value
                ? "a circle of runes shows on your map and minimap once you are within " + reveal + " paces of its edge, and it narrows as you draw near; within " + icon + " paces the stones themselves are marked"
                : "";
            if (NeedsHelmet)
                return "They hide from you until Odin has enchanted a helmet for you: without it nothing of them shows on your map or your compass, and you can only come upon them by chance. Wear the enchanted helmet and the nearest stones within " + sense + " paces show on your compass with how far they are" + (circles.Length > 0 ? ", and " + circles : "") + ".";
            if (circles.Length > 0)
                return "On your map: " + circles + ". Let Odin enchant your helmet and the nearest stones within " + sense + " paces also show on your compass.";
            return "Let Odin enchant your helmet and the nearest stones within " + sense + " paces show on your compass with how far they are.";
        }

        // the strokes of the rune drawn for a letter, or null when there is none
        internal static float[] GlyphFor(char c)
        {
            // C and K share Kenaz, J and Y share Jera, and V and W share Wunjo; any other letter,
            // such as P, Q or X, returns null, and Letters then leaves it out.
            switch (c)
            {
                case 'A': return Ansuz;
                case 'B': return Runes[11]; case 'C': case 'K': return Kenaz; case 'D': return Runes[12];
                case 'E': return Ehwaz; case 'F': return Runes[0]; case 'G': return Runes[4];
                case 'H': return Runes[7]; case 'I': return Runes[9]; case 'J': case 'Y': return Jera;
                case 'L': return Runes[13]; case 'M': return Mannaz; case 'N': return Runes[8];
                case 'O': return Runes[14];
                case 'R': return Runes[3]; case 'S': return Runes[10]; case 'T': return Runes[6];
                case 'U': return Runes[1]; case 'V': case 'W': return Wunjo; case 'Z': return Runes[5];
                default: return null;
            }
        }

        /// <summary>
        /// Calls Minimap.AddPin through reflection, picking the first declared overload that
        /// returns PinData and whose first five parameters are Vector3, PinType, string, bool,
        /// bool. Returns null when no such overload exists.
        /// </summary>
        private static Minimap.PinData AddPin(Minimap mm, Vector3 pos, Minimap.PinType type, string name)
        {
            if (!_looked)
            {
                _looked = true;
                // The search runs once; if it fails, the warning is logged once and every later
                // call returns null.
                _addPin = AccessTools.GetDeclaredMethods(typeof(Minimap)).Where(m => m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData))
                    .FirstOrDefault(m => { var x = m.GetParameters(); return x.Length >= 5 && x[0].ParameterType == typeof(Vector3) && x[1].ParameterType == typeof(Minimap.PinType) && x[2].ParameterType == typeof(string) && x[3].ParameterType == typeof(bool) && x[4].ParameterType == typeof(bool); });
                if (_addPin == null) BrareViaPlugin.Log.LogWarning("Corrupted Stone map circles: Minimap.AddPin not found; no circles on the map.");
            }
            if (_addPin == null) return null;
            var ps = _addPin.GetParameters();
            var args = new object[ps.Length];
            args[0] = pos;
            args[1] = type;
            args[2] = name;
            args[3] = false; // save
            args[4] = false; // is checked
            // Parameters after the fifth take their declared default, or default(T) for value
            // types and null for reference types, so the call matches whatever extra parameters
            // the overload has.
            for (int i = 5; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
            return _addPin.Invoke(mm, args) as Minimap.PinData;
        }

        // a circle's pin has no animation and its image is left untinted (white)
        private static void Paint(Minimap.PinData pin)
        {
            // Traverse reaches the pin's m_animate and m_iconElement fields by name; m_animate is
            // set only when the field exists.
            Traverse t = Traverse.Create(pin);
            if (t.Field("m_animate").FieldExists()) t.Field("m_animate").SetValue(false);
            Image img = t.Field("m_iconElement").GetValue<Image>();
            if (img != null && img.color != Color.white) img.color = Color.white;
        }

        // keep painting every marked stone's circle, so a change to the colours (or to the icon's
        // own alpha) never leaves one stuck with its old face
        internal static void Repaint()
        {
            if (_pins.Count == 0) return;
            foreach (KeyValuePair<string, Minimap.PinData> pair in _pins)
            {
                Minimap.PinData pin = pair.Value;
                if (pin == null) continue;
                if (_iconField == null) _iconField = AccessTools.Field(typeof(Minimap.PinData), "m_iconElement");
                Image img = _iconField != null ? _iconField.GetValue(pin) as Image : null;
                if (img == null) continue;
                if (img.color != Color.white) img.color = Color.white;
                // A failing decoration is caught per pin so the rest still update; only the first
                // message is logged.
                try { Decorate(pair.Key, img); }
                catch (Exception ex)
                {
                    if (!_toldRunes) { _toldRunes = true; BrareViaPlugin.Log.LogWarning("Corrupted Stone map runes: " + ex.Message); }
                }
            }
        }

        // 'Runes' draws the filled circle with a ring of runes around it; otherwise the circle is
        // blank and the stone's own cloud-and-runes mark is drawn in its place.
        // Switching one off puts the other back.
        internal static bool StonesStyle =>
            CorruptedStones.MapCircleStyle == null ||
            !string.Equals(CorruptedStones.MapCircleStyle.Value, "Runes", StringComparison.OrdinalIgnoreCase);

        // no ball on the map: the stone's mark is the circle
        private static Sprite Blank()
        {
            // A 4x4 texture of default Color32 values, all zero, so fully transparent; created
            // once and reused.
            if (_blank != null) return _blank;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new UnityEngine.Color32[16];
            tex.SetPixels32(px); tex.Apply();
            return _blank = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Integer hash of a lattice point and seed with wrap-around arithmetic; the low 16 bits
        /// are scaled into 0..1.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 2147483647;
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0xffff) / 65535f;
            }
        }

        /// <summary>
        /// Value noise: hashes the four lattice corners around (x, y) and blends them with the
        /// smoothstep weights 3t² - 2t³, so values join smoothly across cells.
        /// </summary>
        private static float Noise(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            float u = xf * xf * (3f - 2f * xf), v = yf * yf * (3f - 2f * yf);
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        // one of the two trailing clouds inside each circle
        private static Sprite CloudSprite(int seed)
        {
            // Fills a 192-pixel disc with four octaves of noise, starting at four cycles across
            // the sprite; amplitude halves and frequency doubles each octave.
            const int size = 192;
            var px = new UnityEngine.Color32[size * size];
            float mid = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / mid;
                    // Pixels at or outside the disc edge stay transparent.
                    if (d >= 1f) continue;
                    float n = 0f, amp = 0.55f, freq = 4f / size;
                    for (int o = 0; o < 4; o++) { n += Noise(x * freq, y * freq, seed + o * 31) * amp; amp *= 0.5f; freq *= 2f; }
                    // Alpha fades to zero over the outer 30% of the radius: at d = 0.85, keep is
                    // 0.5.
                    float keep = Mathf.Clamp01((1f - d) / 0.3f);
                    // Noise under 0.18 gives no cloud; above that, opacity rises steeply, and the
                    // colour runs from dark to brighter red as the noise grows.
                    float a = Mathf.Clamp01((n - 0.18f) * 1.7f) * keep;
                    Color c = Color.Lerp(new Color(0.16f, 0.01f, 0.02f), new Color(0.48f, 0.04f, 0.04f), n);
                    px[y * size + x] = new Color(c.r, c.g, c.b, a * 0.85f);
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Makes a UI child on the parent's layer that stretches over the parent, less inset of its
        /// size on each side: 0.1 covers 10% to 90%.
        /// </summary>
        private static RectTransform Child(Transform parent, string name, float inset)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.one * inset; rt.anchorMax = Vector2.one * (1f - inset);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }
        private static Image Fill(RectTransform rt, Sprite s)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            // The image ignores raycasts so the mark does not catch clicks meant for the map.
            img.sprite = s; img.raycastTarget = false; img.preserveAspect = true;
            return img;
        }

        // the stone's mark: an icon of runes over a pair of trailing clouds, turning
        private static void DecorateStones(string key, Image img)
        {
            // Builds the mark when there is none or when its root is no longer under this image,
            // as happens after the pin's image is replaced. Otherwise it only animates.
            _stoneRings.TryGetValue(key, out StoneRing g);
            string runeWord = CorruptedStones.MapRuneWord.Value ?? "";
            if (g == null || g.Root == null || g.Root.parent != img.transform)
            {
                if (g?.Root != null) UnityEngine.Object.Destroy(g.Root.gameObject);
                // Both cloud sprites are generated once, with fixed seeds, and shared by every
                // stone.
                if (_cloud1 == null) { _cloud1 = CloudSprite(17); _cloud2 = CloudSprite(91); }
                g = new StoneRing();
                g.Root = Child(img.transform, "EDStoneCircle", 0f);
                // the clouds sit a little inside the circle's edge
                g.Cloud1 = Child(g.Root, "Cloud1", 0.1f);
                g.C1 = Fill(g.Cloud1, _cloud1);
                g.Cloud2 = Child(g.Root, "Cloud2", 0.13f);
                g.C2 = Fill(g.Cloud2, _cloud2);
                // MapRunes and the word are read only while building the mark, so the rune ring
                // reflects the settings at that moment.
                if (CorruptedStones.MapRunes.Value) g.Runes = MakeRing(g.Root, "EDStoneRunes", runeWord, 24, 0.38f, 0.07f, out g.RuneImgs);
                _stoneRings[key] = g;
            }

            float t = Time.unscaledTime;
            float spin = CorruptedStones.MapRuneSpin.Value;
            if (g.Runes != null)
            {
                // A negative angle turns the runes clockwise at MapRuneSpin degrees per second.
                g.Runes.localRotation = Quaternion.Euler(0f, 0f, -t * spin % 360f);
                LightUp(g.RuneImgs, DarkGrey, CorruptedStones.MapPulse.Value, t * CorruptedStones.MapPulseSpeed.Value);
            }
            // A per-stone phase of 0 to 25.5 from the key's stable hash, so neighbouring marks do
            // not move in step.
            float seed = (key.GetStableHashCode() & 255) * 0.1f;
            g.Cloud1.localRotation = Quaternion.Euler(0f, 0f, (t * 4f + seed * 20f) % 360f);
            g.Cloud2.localRotation = Quaternion.Euler(0f, 0f, -t * 6f % 360f);
            Vector2 size = g.Root.rect.size;
            // Each cloud drifts in a small loop: 2% and 2.5% of the mark's width.
            g.Cloud1.anchoredPosition = new Vector2(Mathf.Cos(t * 0.35f + seed), Mathf.Sin(t * 0.45f + seed)) * size.x * 0.02f;
            g.Cloud2.anchoredPosition = new Vector2(Mathf.Sin(t * 0.3f), Mathf.Cos(t * 0.4f)) * size.x * 0.025f;
            float scale = 1f + 0.04f * Mathf.Sin(t * 0.8f + seed);
            g.Cloud1.localScale = new Vector3(scale, scale, 1f);
            // Cloud2 scales by 2 - scale, so as one cloud swells by up to 4% the other shrinks by
            // the same amount.
            g.Cloud2.localScale = new Vector3(2f - scale, 2f - scale, 1f);
            g.C1.color = new Color(1f, 1f, 1f, 0.8f + 0.15f * Mathf.Sin(t * 0.6f));
            g.C2.color = new Color(1f, 1f, 1f, 0.7f + 0.15f * Mathf.Cos(t * 0.5f));
        }

        /// <summary>
        /// Lets outside code get the same cached Stone sprite.
        /// </summary>
        internal static Sprite StoneIconPublic() { return StoneIcon(); }

        // the game's Stone item's own icon, for the stone's mark
        private static Sprite StoneIcon()
        {
            // Once a lookup has run, its result is returned even if null; when ObjectDB is not
            // ready yet, nothing is recorded and a later call tries again.
            if (_stoneIcon != null || _stoneLooked) return _stoneIcon;
            if (ObjectDB.instance == null) return null;
            _stoneLooked = true;

            ItemDrop item = ObjectDB.instance.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
            Sprite[] icons = item?.m_itemData?.m_shared?.m_icons;
            if (icons != null && icons.Length > 0) _stoneIcon = icons[0];
            if (_stoneIcon == null) BrareViaPlugin.Log.LogInfo("Corrupted Stones: no Stone picture found; the game's pin icon is used.");
            return _stoneIcon;
        }

        // the colour the circle's runes take: the stone's own biome's colour if asked, else the set colour
        private static Color RuneTint(string key)
        {
            // The biome colour applies only when MapBiomeColours is on and the stored biome name
            // is in BiomeHex; otherwise MapRuneColor is used, or black if that is null.
            string hex = null;
            if (CorruptedStones.MapBiomeColours.Value && _biomes.TryGetValue(key, out string biome) && biome != null)
                BiomeHex.TryGetValue(biome, out hex);
            if (hex == null) hex = CorruptedStones.MapRuneColor.Value ?? "#000000";
            if (hex != _runeColText)
                if (!ColorUtility.TryParseHtmlString(_runeColText = hex, out _runeCol)) _runeCol = Color.black;
            return _runeCol;
        }

        // a circle's runes: the stone's mark in the stones style, else a ring of runes around the
        // circle (and an inner ring turning the other way, if asked)
        private static void Decorate(string key, Image img)
        {
            // Switching style destroys the other style's objects for this key, so only one
            // decoration lives under a pin at a time.
            if (StonesStyle)
            {
                if (_rings.TryGetValue(key, out Rings old)) { DestroyRings(old); _rings.Remove(key); }
                DecorateStones(key, img);
                return;
            }
            if (_stoneRings.TryGetValue(key, out StoneRing g))
            {
                if (g?.Root != null) UnityEngine.Object.Destroy(g.Root.gameObject);
                _stoneRings.Remove(key);
            }
            _rings.TryGetValue(key, out Rings r);
            // With runes turned off, any existing rings are destroyed and the pin is left bare.
            if (!CorruptedStones.MapRunes.Value)
            {
                if (r != null) { DestroyRings(r); _rings.Remove(key); }
                return;
            }
            string word = CorruptedStones.MapRuneWord.Value ?? "";
            string innerWord = CorruptedStones.MapInnerWord.Value ?? "";
            bool innerOn = CorruptedStones.MapInnerRing.Value;
            // Rings are rebuilt whenever the image changed or any of the word, inner word or
            // inner-ring setting differs from what they were built with.
            if (r == null || r.Outer == null || r.Outer.parent != img.transform || r.Word != word || r.InnerWord != innerWord || r.InnerOn != innerOn)
            {
                DestroyRings(r);
                r = new Rings { Word = word, InnerWord = innerWord, InnerOn = innerOn };
                r.Outer = MakeRing(img.transform, "EDRuneOuter", word, 24, 0.42f, 0.095f, out r.OuterRunes);
                // The inner ring has about half the runes, sits nearer the middle and uses
                // slightly smaller glyphs.
                r.Inner = innerOn ? MakeRing(img.transform, "EDRuneInner", innerWord, 12, 0.26f, 0.085f, out r.InnerRunes) : null;
                _rings[key] = r;
            }

            float t = Time.unscaledTime;
            float spin = CorruptedStones.MapRuneSpin.Value;
            r.Outer.localRotation = Quaternion.Euler(0f, 0f, -t * spin % 360f);
            // The inner ring turns the opposite way at 1.5 times the speed.
            if (r.Inner != null) r.Inner.localRotation = Quaternion.Euler(0f, 0f, t * spin * 1.5f % 360f);
            Color tint = RuneTint(key);
            bool pulse = CorruptedStones.MapPulse.Value;
            float speed = CorruptedStones.MapPulseSpeed.Value;
            LightUp(r.OuterRunes, tint, pulse, t * speed);
            // The inner band runs with a negated head, so it travels the other way round.
            if (r.Inner != null) LightUp(r.InnerRunes, tint, pulse, -t * speed);
        }

        // tint a ring's runes; with pulse on, a bright band trails round the ring behind 'head'
        private static void LightUp(Image[] runes, Color tint, bool pulse, float head)
        {
            // Runes are indexed round the ring; head counts in rune steps, and its wrapped value
            // at marks the brightest rune.
            if (runes == null || runes.Length == 0) return;
            int n = runes.Length;
            // The band covers 35% of the ring, but at least two runes: 24 runes give a band of
            // 8.4.
            float band = Mathf.Max(2f, n * 0.35f);
            float at = (head % n + n) % n;
            for (int i = 0; i < n; i++)
            {
                Image img = runes[i];
                if (img == null) continue;
                float alpha = 1f;
                if (pulse)
                {
                    // behind is how many steps rune i lies behind the head, counted backward with
                    // wrap. For example, with n = 24 and head 30, at is 6; rune 2 is 4 behind and
                    // gets alpha 0.3 + 0.7 * (1 - 4/8.4) ≈ 0.67, while rune 7 is 23 behind and
                    // gets the base 0.3.
                    float behind = ((at - i) % n + n) % n;
                    alpha = Mathf.Lerp(0.3f, 1f, behind < band ? 1f - behind / band : 0f);
                }
                Color c = new Color(tint.r, tint.g, tint.b, alpha);
                // Each colour is assigned only when it differs from the current one.
                if (img.color != c) img.color = c;
            }
        }

        /// <summary>
        /// Destroys a set of rings' GameObjects; a null set or a missing inner ring is ignored.
        /// </summary>
        private static void DestroyRings(Rings r)
        {
            if (r == null) return;
            if (r.Outer != null) UnityEngine.Object.Destroy(r.Outer.gameObject);
            if (r.Inner != null) UnityEngine.Object.Destroy(r.Inner.gameObject);
        }

        // a ring of the word's runes, repeated to about 'target' runes, each 'side' wide and
        // standing at 'radius' from the middle (both as parts of the parent's size)
        private static RectTransform MakeRing(Transform parent, string name, string word, int target, float radius, float side, out Image[] runes)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // The ring stretches over its parent with a centred pivot, so rotating it turns the
            // runes about the circle's middle.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            List<char> letters = Letters(word);
            // When none of the word's letters can be drawn, the runes fall back to SVEIGDIR.
            if (letters.Count == 0) letters = Letters("SVEIGDIR");
            // The count is a whole number of repeats of the word nearest to target, with at least
            // one: four letters and a target of 24 give 24 runes, five give 25, and thirty give
            // 30.
            int count = letters.Count * Mathf.Max(1, Mathf.RoundToInt((float)target / letters.Count));
            runes = new Image[count];
            for (int i = 0; i < count; i++)
            {
                float angle = (float)i / count * Mathf.PI * 2f;
                // Runes go counterclockwise from the right-hand side, placed in anchor space where
                // 0.5 is the middle.
                Vector2 at = new Vector2(0.5f + Mathf.Cos(angle) * radius, 0.5f + Mathf.Sin(angle) * radius);
                var runeGo = new GameObject("r" + i, typeof(RectTransform), typeof(Image));
                runeGo.layer = go.layer;
                var runeRt = (RectTransform)runeGo.transform;
                runeRt.SetParent(rt, false);
                runeRt.anchorMin = at - Vector2.one * (side * 0.5f);
                runeRt.anchorMax = at + Vector2.one * (side * 0.5f);
                runeRt.offsetMin = runeRt.offsetMax = Vector2.zero;
                // Turning by the angle minus 90 degrees points each rune's top outward from the
                // centre.
                runeRt.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg - 90f);
                Image img = runeGo.GetComponent<Image>();
                // The word repeats round the ring by taking letters modulo its length.
                img.sprite = GlyphSprite(letters[i % letters.Count]);
                img.preserveAspect = true;
                img.raycastTarget = false;
                runes[i] = img;
            }
            return rt;
        }

        // the word's letters that have a rune, upper-cased; eth is written as D
        private static List<char> Letters(string word)
        {
            // Both forms of eth are mapped to D before upper-casing, so Sveigðir yields S V E I G
            // D I R.
            var letters = new List<char>();
            string text = word ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                char up = char.ToUpperInvariant(ch == '\u00F0' || ch == '\u00D0' ? 'D' : ch);
                // Letters with no glyph are skipped rather than drawn blank.
                if (GlyphFor(up) != null) letters.Add(up);
            }
            return letters;
        }

        // stroke lists of the other runes: x, y pairs, two points to a line, x about the middle
        // and y from the foot (0) to the top (1)
        internal static readonly float[][] Runes;

        /// <summary>
        /// Fills Runes with sixteen stroke lists in the order of the trailing notes; GlyphFor reads
        /// them by index.
        /// </summary>
        static StoneMapCircles()
        {
            Runes = new[]
            {
                new float[]{0,0, 0,1, 0,0.65f, .5f,.95f, 0,.35f, .5f,.65f},                 // F
                new float[]{0,0, 0,1, 0,1, .5f,.7f, .5f,.7f, .5f,0},                         // U
                new float[]{0,0, 0,1, 0,.75f, .45f,.5f, .45f,.5f, 0,.25f},                   // Th
                new float[]{0,0, 0,1, 0,1, .45f,.75f, .45f,.75f, 0,.5f, 0,.5f, .45f,0},      // R
                new float[]{-.4f,0, .4f,1, -.4f,1, .4f,0},                                  // G
                new float[]{0,0, 0,1, -.4f,1, 0,.6f, .4f,1, 0,.6f},                         // Z
                new float[]{0,0, 0,1, -.4f,.7f, 0,1, .4f,.7f, 0,1},                         // T
                new float[]{-.3f,0, -.3f,1, .3f,0, .3f,1, -.3f,.65f, .3f,.35f},             // H
                new float[]{0,0, 0,1, -.35f,.65f, .35f,.35f},                               // N
                new float[]{0,0, 0,1},                                                       // I (a straight stave)
                new float[]{-.3f,1, .3f,.6f, .3f,.6f, -.3f,.4f, -.3f,.4f, .3f,0},           // S
                new float[]{0,0, 0,1, 0,1, .4f,.75f, .4f,.75f, 0,.5f, 0,.5f, .4f,.25f, .4f,.25f, 0,0}, // B
                new float[]{-.35f,0, -.35f,1, .35f,0, .35f,1, -.35f,1, .35f,0, -.35f,0, .35f,1},  // D
                new float[]{0,0, 0,1, 0,1, .4f,.7f},                                        // L
                new float[]{-.35f,0, .35f,.6f, .35f,.6f, 0,1, 0,1, -.35f,.6f, -.35f,.6f, .35f,0}, // O
                new float[]{0,1, .4f,.6f, .4f,.6f, 0,.2f, 0,.2f, -.4f,.6f, -.4f,.6f, 0,1},   // Ng
            };
        }

        /// <summary>
        /// Rasterises a letter's strokes into a 48x64 sprite, caching one per character; a letter
        /// with no rune returns null.
        /// </summary>
        private static Sprite GlyphSprite(char ch)
        {
            if (_glyphs.TryGetValue(ch, out Sprite made) && made != null) return made;
            float[] w = GlyphFor(ch);
            if (w == null) return null;
            const int gw = 48, gh = 64;
            float[] cov = new float[gw * gh], fill = new float[gw * gh];
            // Strokes are read four floats at a time; leftover values that do not make a full
            // segment are ignored.
            for (int i = 0; i + 3 < w.Length; i += 4)
            {
                // Stroke x is scaled by 34 about the centre column, and y maps 0..1 onto rows
                // 8..56, leaving a margin top and bottom.
                Vector2 a = new Vector2(gw / 2f + w[i] * 34f, gh * 0.125f + w[i + 1] * 48f);
                Vector2 b = new Vector2(gw / 2f + w[i + 2] * 34f, gh * 0.125f + w[i + 3] * 48f);
                Stroke(cov, gw, gh, a, b, 4.8f);   // the ink's edge
                Stroke(fill, gw, gh, a, b, 2.3f);  // and its middle, whiter
            }
            var px2 = new Color32[gw * gh];
            for (int i = 0; i < px2.Length; i++)
            {
                // the ink's own edge: dark, with a whiter crease through its middle
                Color d = new Color(0, 0, 0, cov[i] * 0.85f);
                // The dark edge has alpha up to 0.85, and the narrow white fill is laid over it,
                // so lines read as pale strokes with dark outlines.
                d = Over(d, Color.white, fill[i]);
                px2[i] = d;
            }
            var tex = new Texture2D(gw, gh, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px2); tex.Apply(false);
            Sprite s = Sprite.Create(tex, new Rect(0, 0, gw, gh), new Vector2(0.5f, 0.5f), 100f);
            s.name = "StoneRune_" + ch;
            _glyphs[ch] = s;
            return s;
        }

        /// <summary>
        /// Removes a spot's circle pin and forgets its rings entry; the stone icon, found flag and
        /// shrink state are left alone.
        /// </summary>
        private static void Remove(Minimap mm, string key)
        {
            if (_pins.TryGetValue(key, out Minimap.PinData p) && p != null && mm != null) mm.RemovePin(p);
            _pins.Remove(key);
            _rings.Remove(key);
        }
        private static void Clear()
        {
            // Removes every circle and icon pin but keeps _found, _state and _biomes, so found
            // stones get their icon back when the marks are allowed again.
            Minimap mm = Minimap.instance;
            foreach (string k in _pins.Keys.ToList()) Remove(mm, k);
            foreach (KeyValuePair<string, Minimap.PinData> icon in _icons.ToList())
                if (icon.Value != null && mm != null) mm.RemovePin(icon.Value);
            _icons.Clear();
        }

        // set the pin's sprite and its image's, where they differ
        private static void UseSprite(Minimap.PinData pin, Sprite sprite)
        {
            // A null sprite leaves the pin as it is.
            if (sprite == null) return;
            if (pin.m_icon != sprite) pin.m_icon = sprite;
            // Both the pin's stored icon and its live UI image are kept in step, each written only
            // when different.
            Image img = Fast.Field<Image>(pin, "m_iconElement");
            if (img != null && img.sprite != sprite) img.sprite = sprite;
        }

        private static Sprite Ring()
        {
            // The cached sprite is reused while the fill colour text and the alpha, to two
            // decimals, stay the same; any change rebuilds it.
            string ringKey = CorruptedStones.MapCircleFill.Value + "|" + CorruptedStones.MapCircleFillAlpha.Value.ToString("0.00");
            if (_ring != null && ringKey == _ringKey) return _ring;
            _ringKey = ringKey;
            const int size = 512;
            Color tint;
            // An unparsable fill colour falls back to a dark red.
            if (!ColorUtility.TryParseHtmlString(CorruptedStones.MapCircleFill.Value ?? "", out tint)) tint = new Color(0.54f, 0.01f, 0.01f);
            float alpha = Mathf.Clamp01(CorruptedStones.MapCircleFillAlpha.Value);
            float mid = (size - 1) / 2f;
            float[] mask = new float[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / mid;
                    // The disc is solid to d = 0.973 and fades to nothing at 0.985, a soft edge
                    // about three pixels wide: d = 0.979 gives 0.5.
                    mask[y * size + x] = Mathf.Clamp01((0.985f - d) / 0.012f);
                }
            var px = new UnityEngine.Color32[size * size];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(tint.r, tint.g, tint.b, alpha * mask[i]);
            // The previous texture and sprite are destroyed before the replacement is built.
            if (_ring != null) { UnityEngine.Object.Destroy(_ring.texture); UnityEngine.Object.Destroy(_ring); }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px); tex.Apply(false);
            _ring = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            _ring.name = "StoneRuneRing";
            return _ring;
        }

        /// <summary>
        /// Composites top with coverage k over under, returning straight (not premultiplied)
        /// colour. For example, k = 0.5 of white over black at alpha 0.85 gives alpha 0.925 and a
        /// grey of about 0.54.
        /// </summary>
        private static Color Over(Color under, Color top, float k)
        {
            k = Mathf.Clamp01(k);
            if (k <= 0f) return under;
            float a = k + under.a * (1f - k);
            // Fully transparent results return clear black rather than dividing by almost zero.
            if (a <= 0.0001f) return new Color(0, 0, 0, 0);
            Color c = (top * k + under * under.a * (1f - k)) / a;
            return new Color(c.r, c.g, c.b, a);
        }

        // one rune's ink, written onto a square: max of coverage
        internal static void Stroke(float[] a, int n, Vector2 p0, Vector2 p1, float w) { Stroke(a, n, n, p0, p1, w); }
        /// <summary>
        /// Writes the coverage of a segment of half-width w into an n-wide, h-tall array, keeping
        /// the larger value per pixel so crossing strokes do not add up.
        /// </summary>
        internal static void Stroke(float[] a, int n, int h, Vector2 p0, Vector2 p1, float w)
        {
            // Only the segment's bounding box, padded by w + 1 and clipped to the image, is
            // visited.
            int x0 = Mathf.FloorToInt(Mathf.Min(p0.x, p1.x) - w - 1), x1 = Mathf.CeilToInt(Mathf.Max(p0.x, p1.x) + w + 1);
            int y0 = Mathf.FloorToInt(Mathf.Min(p0.y, p1.y) - w - 1), y1 = Mathf.CeilToInt(Mathf.Max(p0.y, p1.y) + w + 1);
            // Flooring the squared length lets zero-length segments draw a round dot instead of
            // dividing by zero.
            Vector2 d = p1 - p0; float len2 = Mathf.Max(0.0001f, d.sqrMagnitude);
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(h - 1, y1); y++)
                for (int x = Mathf.Max(0, x0); x <= Mathf.Min(n - 1, x1); x++)
                {
                    Vector2 p = new Vector2(x, y);
                    // t is clamped to the segment's ends, so distance is to the nearest point on
                    // the segment and the ends come out rounded.
                    float t = Mathf.Clamp01(Vector2.Dot(p - p0, d) / len2);
                    float dist = (p - (p0 + d * t)).magnitude;
                    // Coverage falls from 1 to 0 over one pixel around the edge: a pixel exactly w
                    // away gets 0.5.
                    float cov = Mathf.Clamp01(w - dist + 0.5f);
                    if (cov > a[y * n + x]) a[y * n + x] = cov;
                }
        }
    }
}
