/*
 * Builds a flat ground mesh for one cave room at a time and gives it a material chosen by the
 * floor settings. Apply is the entry point: it picks a material from one of four paths, copies the
 * room's share of the cave floor triangles into a double-sided sheet, and hangs it under the
 * cave's rock root. The paths are the copied terrain material tinted through BiomeColour;
 * GameMaterial or StoneMaterial, both fed by GameLayers, which itself needs Terrain; or
 * GroundMaterial, which paints a texture from Palette, Tile, Hash and Detail. Every material,
 * texture and reflection lookup is cached in static fields and shared by all rooms. Lookups that
 * find no terrain at all are retried on a later call, while ones that ran to an answer are not.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Paints the cave floor in the biome the room stands in, as a landmark.
    ///
    /// The result is a flat sheet of ground pieces along every rock floor the cave
    /// actually has. These are the same triangles the collider is built from, lifted a
    /// touch and drawn double-sided. The sheet's material comes from one of three
    /// places, depending on the setting:
    /// - a texture of tiled noise in the biome's colours (generated),
    /// - the game's own terrain material tinted with the biome's colour (Terrain),
    /// - one of the game's ground texture layers (GameTexture).
    /// When biome floors are off, a plain stone floor from one of the game's ground
    /// layers can be laid instead.
    /// </summary>
    internal static class CaveFloor
    {
        /// <summary>
        /// One shader shared by the generated, game-layer and stone materials. It is looked up at
        /// most once, guarded by _shaderDone, so a failed lookup stays null for the rest of the
        /// run.
        /// </summary>
        private static Shader _shader;
        private static bool _shaderDone;
        /// <summary>
        /// Counts Apply's log lines, shared by the no-floor and success messages; once the two
        /// together reach 60, Apply writes no more of them.
        /// </summary>
        private static int _told;

        /// <summary>Mid/dark/light colours, per biome, for the tiling.</summary>
        private static void Palette(Heightmap.Biome b, out Color mid, out Color dark, out Color light)
        {
            // Meadows has no case of its own and, with any biome not listed, takes the default
            // green palette. GameLayers also matches layer averages against the mid colour.
            switch (b)
            {
                case Heightmap.Biome.DeepNorth: mid = new Color(0.66f, 0.74f, 0.84f); dark = new Color(0.44f, 0.54f, 0.68f); light = new Color(0.90f, 0.95f, 1f); break; // snow
                case Heightmap.Biome.Mountain: mid = new Color(0.58f, 0.64f, 0.70f); dark = new Color(0.36f, 0.41f, 0.48f); light = new Color(0.82f, 0.88f, 0.94f); break; // pale slate
                case Heightmap.Biome.AshLands: mid = new Color(0.30f, 0.26f, 0.24f); dark = new Color(0.15f, 0.12f, 0.11f); light = new Color(0.52f, 0.40f, 0.34f); break;
                case Heightmap.Biome.Plains: mid = new Color(0.58f, 0.48f, 0.26f); dark = new Color(0.40f, 0.32f, 0.17f); light = new Color(0.72f, 0.62f, 0.34f); break;
                case Heightmap.Biome.Mistlands: mid = new Color(0.30f, 0.24f, 0.38f); dark = new Color(0.16f, 0.12f, 0.22f); light = new Color(0.50f, 0.42f, 0.62f); break;
                case Heightmap.Biome.Swamp: mid = new Color(0.22f, 0.26f, 0.13f); dark = new Color(0.10f, 0.14f, 0.07f); light = new Color(0.34f, 0.36f, 0.18f); break; // mossy dark
                case Heightmap.Biome.BlackForest: mid = new Color(0.26f, 0.22f, 0.14f); dark = new Color(0.14f, 0.11f, 0.07f); light = new Color(0.36f, 0.36f, 0.20f); break;
                default: mid = new Color(0.28f, 0.46f, 0.18f); dark = new Color(0.16f, 0.30f, 0.10f); light = new Color(0.40f, 0.58f, 0.24f); break; // meadow
            }
        }

        /// <summary>
        /// Hashes a cell and seed to a value in [0,1]. The products overflow and wrap, since C# int
        /// arithmetic is unchecked by default, and the shifts and xors mix the bits. The low 16
        /// bits divided by 65535 give the result, so equal inputs always give equal outputs.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            int n = x * 374761393 + y * 668265263 + seed * 1442695041;
            n = (n ^ (n >> 13)) * 1274126177;
            return ((n ^ (n >> 16)) & 0xFFFF) / 65535f;
        }

        /// <summary>Tiling value noise: the same value at u and u+1. period: cells across
        /// the texture (smaller = bigger patches).</summary>
        private static float Tile(float u, float v, int period, int seed)
        {
            // Scales u and v to cell coordinates, so u from 0 up to 1 spans period cells.
            float fu = u * period, fv = v * period;
            int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
            float tx = fu - x0, ty = fv - y0;
            // Smoothstep easing (3t²−2t³) hides the creases at cell edges; t = 0.6 becomes 0.36 ×
            // 1.8 = 0.648.
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            // Cell indices wrap modulo period, and the +period step keeps negatives positive. The
            // right and upper neighbours wrap too. With period 4 and u = 0.9, fu = 3.6, so the
            // cell is 3 and its right neighbour is 0, the same corner u = 0 starts from. That is
            // what makes the texture seamless.
            int ix = ((x0 % period) + period) % period, iy = ((y0 % period) + period) % period;
            int ix2 = (ix + 1) % period, iy2 = (iy + 1) % period;
            float a = Hash(ix, iy, seed), b = Hash(ix2, iy, seed), c = Hash(ix, iy2, seed), d = Hash(ix2, iy2, seed);
            // A bilinear blend of the four corner hashes, which stays in [0,1] because every
            // corner does.
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        /// <summary>
        /// Generated materials per biome. A null is cached when building failed, so each biome is
        /// generated at most once.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, Material> _mats = new Dictionary<Heightmap.Biome, Material>();

        /// <summary>Per biome: the material made from one of the game's ground layers.</summary>
        private static readonly Dictionary<Heightmap.Biome, Material> _gameMats = new Dictionary<Heightmap.Biome, Material>();

        /// <summary>Per biome: which of the game's ground layers it was given.</summary>
        private static readonly Dictionary<Heightmap.Biome, int> _picked = new Dictionary<Heightmap.Biome, int>();

        /// <summary>The material the world's ground is actually drawn with, found once.
        /// Terrain chunks drawn as distant level of detail are skipped.</summary>
        private static Material _terrain;
        /// <summary>
        /// _terrainDone is set only once some terrain chunk exists, so calls made before terrain
        /// loads try again later. _colourDone and _biomeColour make the GetBiomeColor lookup happen
        /// once.
        /// </summary>
        private static bool _terrainDone;
        private static bool _colourDone;
        private static MethodInfo _biomeColour;

        /// <summary>
        /// These hold the results of GameLayers and StoneMaterial. _layerTex keeps every copied
        /// layer, so the stone floor can use a layer that no biome was given.
        /// </summary>
        private static bool _gameDone;
        private static Texture2D[] _layerTex;
        private static Material _stoneMat;
        private static bool _stoneDone;

        private static Material Terrain()
        {
            if (_terrainDone) return _terrain;
            try
            {
                // Only active Heightmaps are searched. With none, the method returns null without
                // marking itself done.
                Heightmap[] all = UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                if (all == null || all.Length == 0) return null;
                _terrainDone = true;

                FieldInfo fInst = AccessTools.Field(typeof(Heightmap), "m_materialInstance");
                FieldInfo fMat = AccessTools.Field(typeof(Heightmap), "m_material");
                // The fields are read by reflection, and any that is missing is simply not
                // consulted.
                FieldInfo fLod = AccessTools.Field(typeof(Heightmap), "m_isDistantLod");
                Material src = null;
                int offSkipped = 0;
                // Takes the first near chunk that yields a material, preferring its per-instance
                // material over the shared one. Distant chunks are only counted for the log.
                foreach (Heightmap hm in all)
                {
                    if (hm == null) continue;
                    bool distant = false;
                    if (fLod != null) { object lo = fLod.GetValue(hm); if (lo is bool) distant = (bool)lo; }
                    if (distant) { offSkipped++; continue; }
                    if (fInst != null) src = fInst.GetValue(hm) as Material;
                    if (src == null && fMat != null) src = fMat.GetValue(hm) as Material;
                    if (src != null) break;
                }
                if (src == null)
                {
                    BrareViaPlugin.Log.LogWarning("CaveFloor: no near-terrain material found (" + all.Length + " terrain chunks, " + offSkipped + " distant ones skipped); rooms keep the rock floor.");
                    return null;
                }
                // Unity's Material copy constructor makes a new material, so the settings changed
                // below stay off the source material.
                _terrain = new Material(src) { name = "EternalCaveGround" };
                // _Cull 0 turns back-face culling off where the shader has that property; errors
                // here are ignored.
                try { if (_terrain.HasProperty("_Cull")) _terrain.SetInt("_Cull", 0); } catch { }
                // Log a few of the material's settings, then make it draw as near terrain.
                System.Text.StringBuilder props = new System.Text.StringBuilder();
                string[] names = { "_IsDistantLod", "_LodHideModifier", "_UVScale", "_WaterLevel" };
                foreach (string n in names)
                {
                    if (_terrain.HasProperty(n)) props.Append(n).Append('=').Append(_terrain.GetFloat(n)).Append(' ');
                }
                // Forcing _IsDistantLod to 0 keeps the floor in its near form even if the source
                // chunk's material had the flag set.
                if (_terrain.HasProperty("_IsDistantLod")) _terrain.SetFloat("_IsDistantLod", 0f);
                BrareViaPlugin.Log.LogInfo("CaveFloor: terrain material '" + src.name + "' (shader '" + (src.shader != null ? src.shader.name : "none") + "'), from " + all.Length + " chunks (" + offSkipped + " distant skipped); " + props);
            }
            catch (Exception e)
            {
                // An exception also marks the lookup done, so every later call returns whatever
                // _terrain holds without searching again.
                _terrainDone = true;
                BrareViaPlugin.Log.LogWarning("CaveFloor: terrain material: " + e.Message);
            }
            return _terrain;
        }

        /// <summary>The colour terrain has for this biome, from Heightmap's own method
        /// (GetBiomeColor).</summary>
        private static bool BiomeColour(Heightmap.Biome b, out Color32 c)
        {
            c = default(Color32);
            try
            {
                if (!_colourDone)
                {
                    _colourDone = true;
                    // The lookup runs once and asks for the static overload that takes a Biome;
                    // passing null as the target in Invoke below makes it a static call.
                    _biomeColour = AccessTools.Method(typeof(Heightmap), "GetBiomeColor", new Type[] { typeof(Heightmap.Biome) });
                    if (_biomeColour == null) BrareViaPlugin.Log.LogWarning("CaveFloor: Heightmap.GetBiomeColor not found.");
                }
                if (_biomeColour == null) return false;
                object o = _biomeColour.Invoke(null, new object[] { b });
                if (o is Color32) { c = (Color32)o; return true; }
                // Either return type is accepted, and a Color is converted to Color32 (0–1 floats
                // to 0–255 bytes). Any other result or an exception gives false, which makes Apply
                // drop the terrain style for that room.
                if (o is Color) { c = (Color)(Color)o; return true; }
            }
            catch { }
            return false;
        }

        /// <summary>Adds grit to the ground: larger-scale patches, and occasional tiny
        /// bright specks, for the given biome. Acts on the colour the tiling gave.</summary>
        private static Color Detail(Heightmap.Biome b, int x, int y, float u, float v, int seed,
            Color c, Color mid, Color dark, Color light, int N)
        {
            // h1 is constant over 2×6-pixel blocks, giving short upright streaks. h2 keys on x+y,
            // which gives diagonal bands. Masking with N−1 works as modulo only because N is a
            // power of two (256).
            float h1 = Hash(x / 2, y / 6, seed + 9);
            float h2 = Hash(((x + y) & (N - 1)) / 2, (x & (N - 1)) / 8, seed + 10);
            // Within each case, steps run in order and a later one can overwrite an earlier one.
            // Specks assign c outright rather than blending it.
            switch (b)
            {
                case Heightmap.Biome.Meadows:
                    if (h1 > 0.72f) c = Color.Lerp(c, new Color(0.46f, 0.68f, 0.24f), 0.55f);
                    else if (h1 < 0.22f) c = Color.Lerp(c, new Color(0.10f, 0.22f, 0.06f), 0.55f);
                    // A period-7 tile above 0.70 lays brown patches over the streaks. Then p,
                    // hashed on 3×3 blocks, sets rare flecks: above 0.9975 off-white, from 0.9955
                    // to 0.9975 yellow, below 0.0015 pink.
                    if (Tile(u, v, 7, seed + 20) > 0.70f) c = Color.Lerp(c, new Color(0.30f, 0.22f, 0.12f), 0.55f);
                    float p = Hash(x / 3, y / 3, seed + 21);
                    if (p > 0.9975f) c = new Color(0.96f, 0.95f, 0.85f);
                    else if (p > 0.9955f) c = new Color(0.95f, 0.80f, 0.2f);
                    else if (p < 0.0015f) c = new Color(0.85f, 0.3f, 0.45f);
                    break;
                case Heightmap.Biome.BlackForest:
                    if (h2 > 0.7f) c = Color.Lerp(c, new Color(0.42f, 0.30f, 0.14f), 0.55f);
                    else if (h2 < 0.2f) c = Color.Lerp(c, new Color(0.08f, 0.07f, 0.04f), 0.55f);
                    if (Tile(u, v, 6, seed + 22) > 0.66f) c = Color.Lerp(c, new Color(0.16f, 0.30f, 0.10f), 0.6f);
                    // Tile values within 0.018 of 0.5 trace thin lines along the noise's middle
                    // contour, drawn dark here. Plains, Ash Lands, Mistlands and the default case
                    // use the same test with other widths.
                    if (Mathf.Abs(Tile(u, v, 5, seed + 23) - 0.5f) < 0.018f) c = Color.Lerp(c, new Color(0.18f, 0.12f, 0.06f), 0.8f);
                    break;
                case Heightmap.Biome.Plains:
                    if (h1 > 0.7f) c = Color.Lerp(c, new Color(0.82f, 0.72f, 0.38f), 0.55f);
                    else if (h1 < 0.2f) c = Color.Lerp(c, new Color(0.34f, 0.26f, 0.12f), 0.5f);
                    if (Mathf.Abs(Tile(u, v, 6, seed + 24) - 0.5f) < 0.014f) c = Color.Lerp(c, new Color(0.22f, 0.16f, 0.08f), 0.85f);
                    break;
                case Heightmap.Biome.Swamp:
                    // t is kept so the green patch step below is skipped wherever the dark patch
                    // (t > 0.64) was drawn.
                    float t = Tile(u, v, 6, seed + 25);
                    if (t > 0.64f) c = Color.Lerp(c, new Color(0.08f, 0.16f, 0.14f), 0.75f);
                    else if (h1 > 0.78f) c = Color.Lerp(c, new Color(0.30f, 0.40f, 0.14f), 0.5f);
                    if (Tile(u, v, 9, seed + 26) > 0.70f && t <= 0.64f) c = Color.Lerp(c, new Color(0.20f, 0.34f, 0.10f), 0.6f);
                    break;
                case Heightmap.Biome.AshLands:
                    // m1 below 0.012 sets a bright orange core and up to 0.030 a dimmer orange rim
                    // around it. Only away from those lines does h1 lighten the ground.
                    float m1 = Mathf.Abs(Tile(u, v, 5, seed + 27) - 0.5f);
                    if (m1 < 0.012f) c = new Color(1f, 0.45f, 0.10f);
                    else if (m1 < 0.030f) c = Color.Lerp(c, new Color(0.45f, 0.16f, 0.06f), 0.6f);
                    else if (h1 > 0.8f) c = Color.Lerp(c, light, 0.4f);
                    break;
                case Heightmap.Biome.Mistlands:
                    if (Mathf.Abs(Tile(u, v, 7, seed + 28) - 0.5f) < 0.012f) c = Color.Lerp(c, new Color(0.72f, 0.64f, 0.86f), 0.7f);
                    if (Hash(x, y, seed + 29) > 0.992f) c = new Color(0.80f, 0.72f, 0.95f);
                    break;
                // Covers Deep North, Mountain and any biome without a case above, since Meadows
                // has its own.
                default: // the rest: pale glowing veins
                    if (Mathf.Abs(Tile(u, v, 6, seed + 30) - 0.5f) < 0.010f) c = Color.Lerp(c, new Color(0.45f, 0.62f, 0.85f), 0.6f);
                    if (Hash(x, y, seed + 31) > 0.990f) c = Color.white;
                    break;
            }
            return c;
        }

        /// <summary>Copies the game's ground texture layers out of the terrain material
        /// once, and gives each biome the layer set in the config or, failing that, the
        /// unused layer whose average colour is nearest the biome's palette.</summary>
        private static void GameLayers()
        {
            // _gameDone is set only after Terrain succeeds, so calls made before terrain exists
            // retry. Once it is set, later calls return at once, even when this run found no
            // texture array and left _layerTex null.
            if (_gameDone) return;
            Material terrain = Terrain();
            if (terrain == null) return;
            _gameDone = true;
            try
            {
                // This is the same single shader lookup GroundMaterial makes, guarded by the same
                // flag.
                if (_shader == null && !_shaderDone)
                {
                    _shaderDone = true;
                    _shader = Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Diffuse");
                }
                Texture2DArray array = terrain.HasProperty("_DiffuseArrayTex") ? terrain.GetTexture("_DiffuseArrayTex") as Texture2DArray : null;
                if (array == null || _shader == null)
                {
                    BrareViaPlugin.Log.LogWarning("CaveFloor: GameTexture: no ground texture array (" + (array == null ? "no _DiffuseArrayTex" : "no shader") + "); rooms use the generated ground.");
                    return;
                }

                // At most 24 layers are copied and matched.
                int count = Mathf.Min(array.depth, 24);
                Texture2D[] layers = new Texture2D[count];
                Color[] average = new Color[count];
                _layerTex = layers;
                // One 32×32 render target and one reader are reused for every layer and released
                // after the loop.
                RenderTexture small = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Texture2D reader = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                System.Text.StringBuilder report = new System.Text.StringBuilder();
                for (int n = 0; n < count; n++)
                {
                    try
                    {
                        Texture2D layer = new Texture2D(array.width, array.height, array.format, false) { name = "EternalGameGround_" + n, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
                        // Copies slice n, mip 0, on the GPU into a texture of the same size and
                        // format. CopyTexture needs matching formats, hence array.format.
                        Graphics.CopyTexture(array, n, 0, layer, 0, 0);
                        layers[n] = layer;

                        // Shrink the layer to read its average colour.
                        RenderTexture before = RenderTexture.active;
                        // Blit scales the layer down to 32×32, and ReadPixels reads from whatever
                        // target is active. The previous active target is put back afterwards.
                        Graphics.Blit(layer, small);
                        RenderTexture.active = small;
                        reader.ReadPixels(new Rect(0f, 0f, 32f, 32f), 0, 0);
                        reader.Apply(false);
                        RenderTexture.active = before;
                        Color[] px = reader.GetPixels();
                        float sr = 0f, sg = 0f, sb = 0f;
                        foreach (Color pc in px) { sr += pc.r; sg += pc.g; sb += pc.b; }
                        // This is the mean of the 1024 read pixels. A layer reading (0.4,0.3,0.2)
                        // everywhere averages to exactly that.
                        average[n] = new Color(sr / px.Length, sg / px.Length, sb / px.Length);
                        report.Append(n).Append('=').Append(average[n].r.ToString("F2")).Append(',').Append(average[n].g.ToString("F2")).Append(',').Append(average[n].b.ToString("F2")).Append("  ");
                    }
                    catch (Exception e)
                    {
                        // A failed layer stays null, so both the config check and the automatic
                        // match pass over it.
                        layers[n] = null;
                        report.Append(n).Append("=failed(").Append(e.Message).Append(")  ");
                    }
                }
                RenderTexture.ReleaseTemporary(small);
                UnityEngine.Object.Destroy(reader);
                BrareViaPlugin.Log.LogInfo("CaveFloor: GameTexture: " + array.depth + " ground layers, " + array.width + "x" + array.height + " " + array.format + ". Average colours: " + report);

                // Biomes pick in this order, so Deep North gets first choice of the unused layers
                // and Meadows last. Mountain is not listed and copies Deep North's choice
                // afterwards.
                Heightmap.Biome[] order =
                {
                    Heightmap.Biome.DeepNorth, Heightmap.Biome.AshLands, Heightmap.Biome.Mistlands, Heightmap.Biome.Plains,
                    Heightmap.Biome.Swamp, Heightmap.Biome.BlackForest, Heightmap.Biome.Meadows
                };
                HashSet<int> taken = new HashSet<int>();
                Dictionary<Heightmap.Biome, int> fromConfig = new Dictionary<Heightmap.Biome, int>();
                try
                {
                    // The setting is a comma-separated list of biome=index pairs. Biome names
                    // match case-insensitively, malformed entries are ignored, and a later pair
                    // for the same biome replaces an earlier one.
                    string cfg = CaveSettings.GameTextureLayers != null ? CaveSettings.GameTextureLayers.Value : "";
                    if (cfg == null) cfg = "";
                    foreach (string entry in cfg.Split(','))
                    {
                        string[] pair = entry.Split('=');
                        Heightmap.Biome cb;
                        int cl;
                        if (pair.Length == 2 && Enum.TryParse(pair[0].Trim(), true, out cb) && int.TryParse(pair[1].Trim(), out cl)) fromConfig[cb] = cl;
                    }
                }
                catch { }

                foreach (Heightmap.Biome biome in order)
                {
                    int set;
                    // A configured biome skips the automatic match, and its layer is not added to
                    // taken, so an automatic pick may still reuse that layer. An index out of
                    // range, or one that names a failed layer, leaves the biome with no game
                    // material, and GameMaterial returns null for it.
                    if (fromConfig.TryGetValue(biome, out set))
                    {
                        if (set >= 0 && set < count && layers[set] != null)
                        {
                            _picked[biome] = set;
                            _gameMats[biome] = new Material(_shader) { name = "EternalGameGround_" + biome, mainTexture = layers[set] };
                            BrareViaPlugin.Log.LogInfo("CaveFloor: GameTexture: " + biome + " uses layer " + set + " (set in the config)");
                        }
                        else
                        {
                            BrareViaPlugin.Log.LogInfo("CaveFloor: GameTexture: " + biome + " uses the generated ground (set in the config)");
                        }
                        continue;
                    }

                    Color mid, dark, light;
                    Palette(biome, out mid, out dark, out light);
                    int best = -1;
                    // Picks the nearest unused layer by squared RGB distance from its average to
                    // the palette's mid colour. The strict < keeps the lowest index on a tie. Mid
                    // (0.58,0.48,0.26) against an average of (0.60,0.50,0.30) gives
                    // 0.0004+0.0004+0.0016 = 0.0024.
                    float bestDist = 1e9f;
                    for (int n = 0; n < count; n++)
                    {
                        if (layers[n] == null || taken.Contains(n)) continue;
                        float dr = average[n].r - mid.r, dg = average[n].g - mid.g, db = average[n].b - mid.b;
                        float dist = dr * dr + dg * dg + db * db;
                        if (dist < bestDist) { bestDist = dist; best = n; }
                    }
                    // When every layer is taken or failed, best stays -1 and the biome gets no
                    // game material.
                    if (best >= 0)
                    {
                        taken.Add(best);
                        _picked[biome] = best;
                        _gameMats[biome] = new Material(_shader) { name = "EternalGameGround_" + biome, mainTexture = layers[best] };
                        BrareViaPlugin.Log.LogInfo("CaveFloor: GameTexture: " + biome + " uses layer " + best);
                    }
                }

                int snow;
                Material snowMat;
                // Mountain shares Deep North's material object, not a copy, whether that layer
                // came from the config or the automatic match.
                if (_picked.TryGetValue(Heightmap.Biome.DeepNorth, out snow) && _gameMats.TryGetValue(Heightmap.Biome.DeepNorth, out snowMat))
                {
                    _picked[Heightmap.Biome.Mountain] = snow;
                    _gameMats[Heightmap.Biome.Mountain] = snowMat;
                    BrareViaPlugin.Log.LogInfo("CaveFloor: GameTexture: Mountain uses layer " + snow + " (Deep North's snow)");
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("CaveFloor: GameTexture: " + e.Message);
            }
        }

        /// <summary>The plain stone floor: the game's ground layer set in the config.</summary>
        private static Material StoneMaterial()
        {
            if (_stoneDone) return _stoneMat;
            // Builds the layers first. If they are not ready, _stoneDone stays false and a later
            // call tries again.
            GameLayers();
            if (!_gameDone || _layerTex == null) return null;
            _stoneDone = true;
            try
            {
                // Layer 4 is used only when the setting object itself is absent.
                int layer = CaveSettings.StoneFloorLayer != null ? CaveSettings.StoneFloorLayer.Value : 4;
                // _stoneDone is already set here, so a missing layer, a missing shader or an
                // exception gives null on every later call too.
                if (layer < 0 || layer >= _layerTex.Length || _layerTex[layer] == null || _shader == null)
                {
                    BrareViaPlugin.Log.LogWarning("CaveFloor: stone floor: ground layer " + layer + " is not there; rooms keep the rock floor.");
                    return null;
                }
                _stoneMat = new Material(_shader) { name = "EternalStoneFloor", mainTexture = _layerTex[layer] };
                BrareViaPlugin.Log.LogInfo("CaveFloor: stone floor uses ground layer " + layer + ".");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("CaveFloor: stone floor: " + e.Message);
            }
            return _stoneMat;
        }

        /// <summary>The material made from the game's ground layer for a biome, if any.</summary>
        private static Material GameMaterial(Heightmap.Biome biome)
        {
            GameLayers();
            Material m;
            // Biomes that were given no layer, such as any biome absent from the pick order, get
            // null here.
            if (!_gameMats.TryGetValue(biome, out m)) return null;
            return m;
        }

        /// <summary>The material for a biome: a tiling noise texture in the biome's
        /// colours, on a simple built-in shader.</summary>
        private static Material GroundMaterial(Heightmap.Biome biome)
        {
            Material m;
            if (_mats.TryGetValue(biome, out m)) return m;
            Material made = null;
            try
            {
                if (!_shaderDone)
                {
                    _shaderDone = true;
                    _shader = Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Diffuse");
                    if (_shader == null) BrareViaPlugin.Log.LogWarning("CaveFloor: no usable shader; rooms keep the rock floor.");
                }
                if (_shader != null)
                {
                    Color mid, dark, light;
                    Palette(biome, out mid, out dark, out light);
                    // N must stay a power of two, because Detail masks coordinates with N−1.
                    const int N = 256;
                    Texture2D tex = new Texture2D(N, N, TextureFormat.RGB24, true) { name = "EternalGround_" + biome, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
                    Color32[] px = new Color32[N * N];
                    // The seed depends only on the biome, so a biome always gets the same texture;
                    // an enum value of 2 gives 2×7919+13 = 15851.
                    int seed = (int)biome * 7919 + 13;
                    for (int yy = 0; yy < N; yy++)
                    {
                        for (int xx = 0; xx < N; xx++)
                        {
                            float u = xx / (float)N, v = yy / (float)N;
                            // Three octaves at periods 4, 12 and 40 use weights that sum to 1, so
                            // n stays in [0,1]. Each octave tiles on its own, so their sum tiles
                            // too.
                            float n = Tile(u, v, 4, seed) * 0.45f + Tile(u, v, 12, seed + 1) * 0.35f + Tile(u, v, 40, seed + 2) * 0.20f;
                            // n below 0.5 runs from dark to mid and above 0.5 from mid to light. n
                            // = 0.3 gives Lerp(dark, mid, 0.6), and n = 0.8 gives Lerp(mid, light,
                            // 0.6).
                            Color c = n < 0.5f ? Color.Lerp(dark, mid, n * 2f) : Color.Lerp(mid, light, (n - 0.5f) * 2f);
                            float speck = Hash(xx, yy, seed + 3);
                            // About 1.5% of pixels each way are pulled toward light or dark, as
                            // single-pixel specks.
                            if (speck > 0.985f) c = Color.Lerp(c, light, 0.6f);
                            else if (speck < 0.015f) c = Color.Lerp(c, dark, 0.6f);
                            c = Detail(biome, xx, yy, u, v, seed, c, mid, dark, light, N);
                            // Darkens the whole result by 10% before the implicit conversion to
                            // Color32; the RGB24 format drops alpha.
                            c *= 0.90f;
                            px[yy * N + xx] = c;
                        }
                    }
                    tex.SetPixels32(px);
                    // Builds the mipmaps and frees the CPU copy of the pixels, which leaves the
                    // texture unreadable from script.
                    tex.Apply(true, true);
                    made = new Material(_shader) { name = "EternalGround_" + biome, mainTexture = tex };
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("CaveFloor: ground material: " + e.Message);
            }
            // A null is stored too, so a biome whose build failed is not rebuilt on every room.
            _mats[biome] = made;
            return made;
        }

        /// <summary>Paints one room's ground. Only the room, and it lies a touch above the rock floor.</summary>
        internal static void Apply(CaveRoomNode room, ScaryCaveDungeonInstance inst)
        {
            try
            {
                // Biome floors take precedence; the stone floor is considered only when they are
                // off.
                bool biomeFloor = CaveSettings.BiomeFloor != null && CaveSettings.BiomeFloor.Value;
                bool stone = !biomeFloor && CaveSettings.RoomStoneFloor != null && CaveSettings.RoomStoneFloor.Value;
                if (!biomeFloor && !stone) return;
                // Needs the cave's floor triangles (FloorV) and the rock root they are expressed
                // under.
                if (room == null || inst == null || inst.RockRoot == null || inst.FloorV.Count == 0) return;
                // Only rooms with a biome get a biome floor, while the stone floor applies to any
                // room.
                if (biomeFloor && !room.HasBiome) return;
                // Style names compare case-insensitively. Anything other than Terrain or
                // GameTexture, including a missing setting, means the generated texture.
                string style = CaveSettings.BiomeFloorStyle == null ? "Generated" : CaveSettings.BiomeFloorStyle.Value;
                bool fromTerrain = string.Equals(style, "Terrain", StringComparison.OrdinalIgnoreCase);
                bool fromGame = string.Equals(style, "GameTexture", StringComparison.OrdinalIgnoreCase);
                Color32 tint = new Color32(255, 255, 255, 255);
                Material mat = null;
                bool gameLayer = false;
                if (fromTerrain)
                {
                    // The game's own ground material, tiled in world space, with the
                    // biome's colour on top. If the material or the biome's colour
                    // cannot be found, fall back to the generated ground rather than
                    // leaving a rock floor.
                    mat = Terrain();
                    // Only this path gives tint the biome colour; every other path keeps it white
                    // or resets it to white.
                    if (mat != null && !BiomeColour(room.Biome, out tint)) mat = null;
                }
                if (fromGame)
                {
                    mat = GameMaterial(room.Biome);
                    if (mat != null) gameLayer = true;
                }
                // The stone path overrides any style result. When no stone material exists, the
                // room keeps its rock floor rather than falling back to generated ground.
                if (stone)
                {
                    fromTerrain = false;
                    mat = StoneMaterial();
                    if (mat == null) return;
                    gameLayer = false;
                }
                else if (mat == null)
                {
                    fromTerrain = false;
                    tint = new Color32(255, 255, 255, 255);
                    mat = GroundMaterial(room.Biome);
                }
                // mat is still null here only when the generated material failed too, for example
                // because no shader was found.
                if (mat == null) return;

                Bounds b = room.WorldBounds;
                // The room bounds are widened by 0.3 on each side. The height window runs from 1
                // below the room's bottom to 3 above it, so floor triangles higher up in the room
                // are left out.
                float x0 = b.min.x - 0.3f, x1 = b.max.x + 0.3f, z0 = b.min.z - 0.3f, z1 = b.max.z + 0.3f;
                float ymin = b.min.y - 1f, ymax = b.min.y + 3f;
                Transform root = inst.RockRoot;

                // Triangles whose middle (in world space) is inside the room, shifted
                // up a little, so the ground is not cut through.
                List<Vector3> verts = new List<Vector3>();
                List<int> tris = new List<int>();
                List<Vector3> src = inst.FloorV;
                // FloorV is read as consecutive triples, one triple per triangle, and a trailing
                // incomplete triple is ignored. Vertices stay in RockRoot's local space, which
                // matches the child object made below; only the inclusion test uses world space.
                for (int i = 0; i + 2 < src.Count; i += 3)
                {
                    Vector3 a = src[i], c = src[i + 1], e = src[i + 2];
                    Vector3 wp = root.TransformPoint((a + c + e) / 3f);
                    if (wp.x < x0 || wp.x > x1 || wp.z < z0 || wp.z > z1 || wp.y < ymin || wp.y > ymax) continue;
                    if (InHall(inst, wp)) continue; // do not change how a tunnel floor looks
                    int n = verts.Count;
                    // The 0.05 lift is added in the root's local space and keeps the sheet from
                    // flickering against the rock surface it copies.
                    Vector3 up = new Vector3(0f, 0.05f, 0f);
                    verts.Add(a + up); verts.Add(c + up); verts.Add(e + up);
                    tris.Add(n); tris.Add(n + 1); tris.Add(n + 2);
                }
                if (tris.Count == 0)
                {
                    if (_told++ < 60) BrareViaPlugin.Log.LogInfo("CaveFloor: room " + room.Id + " (" + room.Biome + "): no rock floor found inside its bounds " + b.center.ToString("F0") + " size " + b.size.ToString("F0") + " (" + (src.Count / 3) + " floor triangles in the cave).");
                    return;
                }
                // Duplicates every vertex and adds each triangle again with its second and third
                // indices swapped, which reverses the winding so the back face is drawn too. With
                // half = 3, the triangle (0,1,2) gains (3,5,4).
                int half = verts.Count, idx = tris.Count;
                for (int i = 0; i < half; i++) verts.Add(verts[i]);
                for (int i = 0; i < idx; i += 3)
                {
                    tris.Add(tris[i] + half);
                    tris.Add(tris[i + 2] + half);
                    tris.Add(tris[i + 1] + half);
                }

                Vector2[] uv = new Vector2[verts.Count];
                Color32[] col = new Color32[verts.Count];
                Vector3[] nrm = new Vector3[verts.Count];
                for (int i = 0; i < verts.Count; i++)
                {
                    Vector3 wp = root.TransformPoint(verts[i]);
                    // Terrain ground is tiled in world space, like the game's own;
                    // the other styles repeat every five metres.
                    uv[i] = fromTerrain ? new Vector2(wp.x / 64f, wp.z / 64f) : new Vector2(wp.x * 0.2f, wp.z * 0.2f);
                    // Every vertex gets the same tint and an upward normal, so the whole sheet is
                    // shaded alike.
                    col[i] = tint;
                    nrm[i] = new Vector3(0f, 1f, 0f);
                }
                Mesh mesh = new Mesh { name = "EternalCaveGround" };
                // 32-bit indices allow more than 65535 vertices, which a large room's doubled
                // sheet may need.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts);
                mesh.uv = uv;
                mesh.colors32 = col;
                mesh.normals = nrm;
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                if (fromTerrain)
                {
                    // The terrain shader lights with the normal map, so it needs tangents.
                    try { mesh.RecalculateTangents(); } catch { }
                }

                GameObject go = new GameObject("CaveGround_" + room.Id);
                // The mesh is parented with its local coordinates kept, so the local-space
                // vertices land on the rock they were copied from.
                go.transform.SetParent(root, false);
                if (fromTerrain)
                {
                    // Put it on the terrain layer, as the game's ground is.
                    int layer = LayerMask.NameToLayer("terrain");
                    if (layer >= 0) go.layer = layer;
                }
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                // Shadows are off so the thin sheet casts none onto the rock just beneath it.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The mesh is added to the instance's mesh list along with the cave's other
                // meshes.
                inst.Meshes.Add(mesh);
                // tris.Count/6 gives the number of source triangles, since each has three indices
                // on each of two sides: 10 triangles give 60 indices. A game-layer room always has
                // a _picked entry, because GameLayers fills _picked and _gameMats together.
                if (_told++ < 60) BrareViaPlugin.Log.LogInfo("CaveFloor: room " + room.Id + " ground " + room.Biome + ", " + (tris.Count / 6) + " triangles (" + (stone ? "stone floor" : fromTerrain ? "terrain" : gameLayer ? "game texture layer " + _picked[room.Biome] : "generated") + ", drawn double-sided).");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("CaveFloor: " + e.Message);
            }
        }

        /// <summary>True if the point is in the middle of a connecting tunnel (its
        /// floor is tuned to where the walls are, and must not be floated over).</summary>
        private static bool InHall(ScaryCaveDungeonInstance inst, Vector3 p)
        {
            // A point counts when any tunnel room's bounds hold it in x and z, and in y from 1
            // below the tunnel's bottom up to its top. Every room is scanned for each candidate
            // triangle, so the cost grows with triangles times rooms.
            List<CaveRoomNode> rs = inst.Rooms;
            for (int i = 0; i < rs.Count; i++)
            {
                CaveRoomNode r = rs[i];
                if (r.Type != CaveRoomType.Tunnel) continue;
                Bounds tb = r.WorldBounds;
                if (p.x >= tb.min.x && p.x <= tb.max.x && p.z >= tb.min.z && p.z <= tb.max.z && p.y >= tb.min.y - 1f && p.y <= tb.max.y) return true;
            }
            return false;
        }
    }
}
