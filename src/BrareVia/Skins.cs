/*
 * Supplies replacement sprites for the inventory background and the buttons, loaded from pictures
 * embedded in the mod assembly, and makes copies of sprites with torn, darkened edges. A stored or
 * typed name is first turned into a picture number by Number, which Load uses to pick and decode
 * the resource. Torn and TornPlain then pass pixels through Bake, which uses TearThreshold and its
 * noise helpers. Loaded pictures stay in _sprites for the whole session. Torn results share the
 * _torn dictionary, which is emptied and destroyed as a whole once it holds 32 entries, along with
 * the one-entry fast caches in front of it.
 */
using System;

using System.Collections;

using System.Collections.Generic;

using System.IO;

using System.Text.RegularExpressions;

using BepInEx.Configuration;

using HarmonyLib;

using UnityEngine;



namespace BrareVia
{

    /// <summary>

    /// Alternative pictures for the inventory and the buttons, read from the mod's resources, and torn edges for pictures.

    /// </summary>

    internal static class Skins

    {

        internal const string InvPrefix = "Inventory-skin ", BtnPrefix = "Button-skin ", ColourName = "Colour";

        /// <summary>
        /// Pixels per unit for the sliced pictures, twice the 100 used for the other pictures, so
        /// their borders draw at half the size.
        /// </summary>
        private const float SlicedPpu = 200f;

        /// <summary>
        /// One-entry cache for Torn: the last source, its level and its result, checked before the
        /// dictionary lookup.
        /// </summary>
        private static Sprite _lastSrc;

        private static Sprite _lastOut;

        private static Sprite _lastPlainOut;

        private static string _lastPlainName;



        /// <summary>
        /// Picture number n maps to entry n-1, so "Inventory-skin 1" is the first entry and the
        /// valid range is 1 to 10.
        /// </summary>
        private static readonly string[] InvResources = new[]

        {

            "Eternal.inventory_1.jpg", "Eternal.inventory_2.jpg", "Eternal.inventory_4.jpg",

            "Eternal.inventory_5.jpg", "Eternal.inventory_6.jpg", "Eternal.inventory_7.jpg",

            "Eternal.inventory_8.jpg", "Eternal.inventory_9.jpg",

            "Eternal.inventory_10.png",

            "Eternal.inventory_11.png",
        };

        private static readonly string[] BtnResources = new[] { "Eternal.button_1.jpg", "Eternal.button_2.jpg", "Eternal.button_3.jpg", "Eternal.button_4.jpg", "Eternal.button_5.jpg", "Eternal.button_6.jpg", "Eternal.button_7.jpg" };

        /// <summary>
        /// Kept in step with BtnResources: name i is picture i+1, so "Copper" is button number 3.
        /// </summary>
        private static readonly string[] BtnNames = new[] { "Metal", "Bronze", "Copper", "Oxidized", "Steel", "Gunmetal", "AgedSteel" };

        // Sliced pictures: name -> border size, pixels.

        private static readonly Dictionary<string, int> SlicedPics = new Dictionary<string, int> { { "Eternal.inventory_10.png", 62 }, { "Eternal.inventory_11.png", 98 } };

        /// <summary>
        /// Loaded sprites keyed by resource name, including null for pictures that failed, so a
        /// failure is not retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Index 0 is for the inventory and index 1 is for buttons; Get checks these before calling
        /// Load.
        /// </summary>
        private static readonly string[] _lastName = new string[2];

        private static readonly Sprite[] _lastSprite = new Sprite[2];

        private static readonly Dictionary<string, Sprite> _torn = new Dictionary<string, Sprite>();

        /// <summary>
        /// A value of -1 means nothing is cached, because a level at or below 0 never reaches the
        /// caching code.
        /// </summary>
        private static int _lastLevel = -1;

        private static int _lastPlainLevel = -1;

        /// <summary>
        /// A button name is one Number resolves to a button picture that does not carry the
        /// inventory prefix, so "3" or "Steel" qualify but "Inventory-skin 3" does not.
        /// </summary>
        internal static bool IsButtonName(string v) { return !string.IsNullOrEmpty(v) && Number(v, true) > 0 && !v.StartsWith(InvPrefix, StringComparison.OrdinalIgnoreCase); }

        // The dropdown lists read from here, without building the picture.

        internal static string[] InventoryNames()

        {

            // The dropdown shows the three special choices first, then "Inventory-skin 1" to
            // "Inventory-skin 10".
            List<string> l = new List<string> { "Game", "Plain", ColourName };

            for (int n = 1; n <= InvResources.Length; n++) l.Add(InvPrefix + n);

            return l.ToArray();

        }

        internal static string[] ButtonNames()

        {

            List<string> l = new List<string>();

            l.AddRange(BtnNames);

            l.Add("Game");

            return l.ToArray();

        }

        /// <summary>
        /// Drops spaces, hyphens and underscores and lowercases, so "Inventory-skin 3",
        /// "inventory_skin3" and "InventorySkin 3" all become "inventoryskin3".
        /// </summary>
        private static string Norm(string n) { return (n ?? "").Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant(); }

        /// <summary>The number of the picture the name gives, 0 for none. "Inventory-skin 1", "Inventory-skin1", "2" - any of them. A button is also found by its own name ("Bronze", etc.).</summary>

        internal static int Number(string name, bool button)

        {

            string nname = Norm(name);

            // Button names are tried before any digits, so "AgedSteel" gives 7 without regex work.
            if (button) for (int i = 0; i < BtnNames.Length; i++) if (Norm(BtnNames[i]) == nname) return i + 1;

            // A trailing "skin" plus digits is tried first, then a bare number; "inventoryskin12"
            // gives 12, which then fails the range check below.
            Match m = Regex.Match(nname, @"skin(\d+)$"); if (!m.Success) m = Regex.Match(nname, @"^(\d+)$");

            int max = button ? BtnResources.Length : InvResources.Length;

            // Out-of-range or unparsable numbers give 0, the value Load treats as no picture.
            int n2; return m.Success && int.TryParse(m.Groups[1].Value, out n2) && n2 >= 1 && n2 <= max ? n2 : 0;

        }

        /// <summary>Cleans up a stored choice that is not bound yet: a known number is written back in its proper form, an unknown one goes back to the first picture.</summary>

        internal static void Renumber(ConfigFile cfg, string section, string key, string prefix, string keepAsIs)

        {

            try

            {

                // ConfigFile keeps values read from disk that are not yet bound in
                // OrphanedEntries; it is read through reflection, and any failure ends in the
                // empty catch, leaving the setting untouched.
                IDictionary orph = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;

                ConfigDefinition d = new ConfigDefinition(section, key);

                if (orph == null || !orph.Contains(d)) return;

                string v = orph[d] as string;

                // Values that already have a meaning are left alone: the caller's keepAsIs value,
                // "Game", and for the inventory also "Colour".
                if (v == null || string.Equals(v.Trim(), keepAsIs, StringComparison.OrdinalIgnoreCase) || string.Equals(v.Trim(), "Game", StringComparison.OrdinalIgnoreCase) || (prefix == InvPrefix && string.Equals(v.Trim(), ColourName, StringComparison.OrdinalIgnoreCase)))

                    return;

                // Any prefix other than BtnPrefix is treated as an inventory setting.
                bool button = prefix == BtnPrefix;

                int num = Number(v, button);

                // Examples: a button value of "3" becomes "Copper", an inventory value of "skin2"
                // becomes "Inventory-skin 2", and "skin99" falls back to the first picture.
                if (num > 0) orph[d] = button ? BtnNames[num - 1] : prefix + num;

                else orph[d] = button ? (BtnNames.Length != 0 ? BtnNames[0] : "Game") : "Inventory-skin 1";

            }

            catch { }

        }

        /// <summary>The sprite for the name. Cached. null when the name has no picture or the picture could not be loaded.</summary>

        internal static Sprite Get(string name, bool button)

        {

            int kind = button ? 1 : 0;

            // The fast path compares references rather than text, so an equal but separate string
            // goes to Load, where the _sprites lookup still avoids decoding again.
            if (_lastName[kind] != null && ReferenceEquals(_lastName[kind], name)) return _lastSprite[kind];

            Sprite s = Load(name, button);

            _lastName[kind] = name; _lastSprite[kind] = s;

            return s;

        }

        private static Sprite Load(string name, bool button)

        {

            // Number 0 covers null, empty and unknown names, and such names are not stored in
            // _sprites.
            int num = Number(name, button);

            if (num == 0) return null;

            string res = (button ? BtnResources : InvResources)[num - 1];

            Sprite s;

            if (_sprites.TryGetValue(res, out s)) return s;

            try

            {

                using (Stream st = typeof(Skins).Assembly.GetManifestResourceStream(res))

                {

                    if (st == null)

                    {

                        BrareViaPlugin.Log.LogWarning("Skins: " + res + " is not in the mod.");

                        _sprites[res] = null;

                        return null;

                    }

                    // Read loops until the buffer is full or the stream ends, because one Read
                    // call may return fewer bytes than asked.
                    byte[] data = new byte[st.Length];

                    int read = 0;

                    while (read < data.Length)

                    {

                        int r = st.Read(data, read, data.Length - read);

                        if (r <= 0) break;

                        read += r;

                    }

                    int border;

                    // The sliced pictures keep alpha, clamp at the edges and get a nine-slice
                    // border such as 62 pixels, so the frame keeps its size when stretched.
                    if (SlicedPics.TryGetValue(res, out border))

                    {

                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);

                        tex.wrapMode = TextureWrapMode.Clamp;

                        tex.filterMode = FilterMode.Bilinear;

                        if (InventoryLook.LoadPicture(tex, data, false))

                        {

                            s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), SlicedPpu, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));

                            s.name = "ED_skin_" + res;

                        }

                    }

                    else

                    {

                        // The other pictures have no alpha and use Repeat wrapping, so they can
                        // tile.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, true);

                        tex.wrapMode = TextureWrapMode.Repeat;

                        tex.filterMode = FilterMode.Bilinear;

                        if (InventoryLook.LoadPicture(tex, data, false))

                        {

                            s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);

                            s.name = "ED_skin_" + res;

                        }

                    }

                }

            }

            catch (Exception e)

            {

                BrareViaPlugin.Log.LogWarning("Skins: " + res + ": " + e.Message);

            }

            // A null s, whether from a failed decode or an exception, is stored as well.
            _sprites[res] = s;

            return s;

        }

        internal static bool IsOne(Sprite s)

        {

            // Tells sprites made here, including torn copies named "ED_skin_torn...", apart from
            // the game's own; the two extra exact names are only compared against.
            return s != null && (s.name.StartsWith("ED_skin_", StringComparison.Ordinal) || s.name == "ED_leather" || s.name == "ED_gunmetal");

        }

        /// <summary>The torn picture of the given level. A sliced picture is left as it is.</summary>

        internal static Sprite Torn(Sprite src, int level)

        {

            if (src == null || level <= 0) return src;

            // Any sprite with a border is returned unchanged, including torn results, since Bake
            // gives them a border; a torn picture is therefore never torn again.
            if (src.border != Vector4.zero) return src;

            // The fast path needs a non-null result because ClearTorn resets it to null.
            if (_lastLevel == level && ReferenceEquals(_lastSrc, src) && _lastOut != null) return _lastOut;

            string key0 = src.name + "|" + level;

            Sprite s;

            if (!_torn.TryGetValue(key0, out s))

            {

                // At 32 entries every cached torn sprite and its texture is destroyed, so callers
                // must fetch again rather than keep an old result.
                if (_torn.Count >= 32) ClearTorn();

                s = Bake(src.texture, level, "ED_skin_torn" + level + "_" + src.name);

                _torn[key0] = s;

            }

            _lastSrc = src;

            _lastLevel = level;

            // When Bake fails, null is cached under the key and the untorn source is returned
            // instead.
            _lastOut = s ?? src;

            return _lastOut;

        }

        /// <summary>A plain white picture, torn to the given level. null when the level is 0 or less.</summary>

        internal static Sprite TornPlain(int level, string name)

        {

            if (level <= 0) return null;

            if (_lastPlainLevel == level && _lastPlainName == name && _lastPlainOut != null) return _lastPlainOut;

            string key0 = "plain|" + name + "|" + level;

            Sprite s;

            if (!_torn.TryGetValue(key0, out s))

            {

                if (_torn.Count >= 32) ClearTorn();

                // An empty name gives a generated sprite name, for example "ED_skin_plaintorn2"
                // for level 2.
                s = Bake(null, level, string.IsNullOrEmpty(name) ? "ED_skin_plaintorn" + level : name);

                _torn[key0] = s;

            }

            _lastPlainLevel = level;

            _lastPlainName = name;

            _lastPlainOut = s;

            return s;

        }

        private static void ClearTorn()

        {

            // Textures are destroyed with their sprites because each torn sprite owns the new
            // texture Bake made for it.
            foreach (KeyValuePair<string, Sprite> kv in _torn)

            {

                if (kv.Value != null)

                {

                    if (kv.Value.texture != null) UnityEngine.Object.Destroy(kv.Value.texture);

                    UnityEngine.Object.Destroy(kv.Value);

                }

            }

            _torn.Clear();

            _lastPlainOut = null;

            _lastOut = null;

            _lastSrc = null;

            _lastLevel = _lastPlainLevel = -1;

            _lastPlainName = null;

        }

        private static Sprite Bake(Texture2D from, int level, string name)

        {

            try

            {

                int w, h;

                Color32[] px;

                if (from != null)

                {

                    // GetPixels32 needs a CPU-readable texture, so a non-readable source gives
                    // null and the caller falls back.
                    if (!from.isReadable) return null;

                    w = from.width;

                    h = from.height;

                    px = from.GetPixels32();

                }

                else

                {

                    // With no source, a 64 by 64 opaque white square is torn.
                    w = h = 64;

                    px = new Color32[w * h];

                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);

                }

                // Level 1 gives depth 3.5 and edge 13, and higher levels give depth 8 and edge 17,
                // so the picture must be at least 34 or 42 pixels on each side.
                float depth = level == 1 ? 3.5f : 8f;

                int edge = Mathf.CeilToInt(depth) + 9;

                if (w < edge * 2 + 8 || h < edge * 2 + 8) return null;

                for (int y = 0; y < h; y++)

                {

                    // dy is the distance to the nearer of the top and bottom rows.
                    int dy = Mathf.Min(y, h - 1 - y);

                    for (int x = 0; x < w; x++)

                    {

                        // Rows away from top and bottom jump from column edge to w-edge, so only
                        // the edge band is processed.
                        if (dy >= edge && x == edge) x = w - edge;

                        int dist = Mathf.Min(Mathf.Min(x, w - 1 - x), dy);

                        if (dist >= edge) continue;

                        // over is how far the pixel lies inside the tear line: at or below -0.5 it
                        // is cut away, and above that it fades in over one pixel.
                        float over = dist - TearThreshold(x, y, depth, level);

                        Color32 c = px[y * w + x];

                        if (over <= -0.5f) c.a = 0;

                        else

                        {

                            float alpha = Mathf.Clamp01(over + 0.5f);

                            if (over < 3f)

                            {

                                // Within 3 pixels of the line, colours are darkened from 0.66 up
                                // to 1; for example dist 2 against a threshold of 2.2 gives over
                                // -0.2, alpha 0.3 and darkening 0.66.
                                float dark = 0.66f + 0.34f * Mathf.Clamp01(over / 3f);

                                c.r = (byte)(c.r * dark);

                                c.g = (byte)(c.g * dark);

                                c.b = (byte)(c.b * dark);

                            }

                            c.a = (byte)(c.a * alpha);

                        }

                        px[y * w + x] = c;

                    }

                }

                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);

                tex.wrapMode = TextureWrapMode.Clamp;

                tex.filterMode = FilterMode.Bilinear;

                tex.SetPixels32(px);

                tex.Apply(true, false);

                // The border equals edge, so when the sprite is sliced the torn band keeps its
                // pixel size.
                Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(edge, edge, edge, edge));

                sprite.name = name;

                return sprite;

            }

            catch (Exception e)

            {

                BrareViaPlugin.Log.LogWarning("Skins: torn edges could not be made: " + e.Message);

                return null;

            }

        }

        private static float TearThreshold(int x, int y, float depth, int level)

        {

            float coarse = Noise2(x * 0.055f, y * 0.055f, 31);

            float fine = Noise2(x * 0.22f, y * 0.22f, 77);

            // With noise in 0 to 1, the line lies between 0.15 and 1.0 times depth from the edge;
            // depth 8 with both noises at 0.5 gives 4.6 pixels.
            float t = depth * (0.15f + 0.55f * coarse + 0.3f * fine);

            if (level >= 2)

            {

                float bite = Noise2(x * 0.03f + 9f, y * 0.03f + 9f, 5);

                // At level 2 and above, rare high noise adds deeper bites of up to about 0.53
                // times depth.
                if (bite > 0.78f) t += depth * (bite - 0.78f) * 2.4f;

            }

            return t;

        }

        private static float Hash2(int x, int y, int s)

        {

            // Integer overflow wraps here, since C# is unchecked by default, so the same
            // coordinates and seed always give the same value and the tears are reproducible.
            int h = x * 374761393 + y * 668265263 + s * 1274126177;

            h = (h ^ (h >> 13)) * 1274126177;

            // Keeps the low 16 bits and scales them to 0 to 1.
            return ((h ^ (h >> 16)) & 65535) / 65535f;

        }

        private static float Noise2(float x, float y, int s)

        {

            int ix = Mathf.FloorToInt(x);

            int iy = Mathf.FloorToInt(y);

            float fx = x - ix;

            float fy = y - iy;

            // Smoothstep easing avoids visible creases along the grid lines between hashed
            // corners.
            fx = fx * fx * (3f - 2f * fx);

            fy = fy * fy * (3f - 2f * fy);

            float bottom = Mathf.Lerp(Hash2(ix, iy, s), Hash2(ix + 1, iy, s), fx);

            float top = Mathf.Lerp(Hash2(ix, iy + 1, s), Hash2(ix + 1, iy + 1, s), fx);

            return Mathf.Lerp(bottom, top, fy);

        }

    }

}
