/*
 * Caps the size of textures loaded by two HD graphics mods, each only while its limit is above 0.
 * Init binds both limits and must run before Apply, because every later step reads them. Apply
 * finds each mod's method by name and patches it once. LoadPrefix reads a texture's compressed
 * bytes through reflection and builds a smaller one from the lower mips. ShrinkTerrain runs once
 * right after patching and again after every terrain build, copying the lower mips on the GPU into
 * smaller arrays. Reflection handles and the saving counters are static and shared by all calls.
 */
using System;
using System.Collections.Generic;
using static System.Math;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrareVia;

// HD graphics packs ship textures far larger than a small video card can hold. With HDValheimTextures, its bundle textures
// are loaded at most TexturesMax across by leaving out the mips above the limit. With ValheimHDTerrain, its terrain arrays
// are replaced with copies at most TerrainMax across.
internal static class HDTextureLimit
{
    /// <summary>
    /// Each holds one of 0, 4096, 2048, 1024 or 512, and 0 turns its part off.
    /// </summary>
    internal static ConfigEntry<int> TexturesMax;
    internal static ConfigEntry<int> TerrainMax;

    /// <summary>
    /// Each is set once its patch call is made, so calling Apply again never patches the same
    /// method twice but still retries a mod that was not found.
    /// </summary>
    private static bool _texturesPatched;
    private static bool _terrainPatched;
    /// <summary>
    /// Count of textures loaded smaller, and bytes of mips left out; only the progress log uses
    /// them.
    /// </summary>
    private static int _cut;
    private static long _saved;
    /// <summary>
    /// Filled from the first item, stream and replacer seen, then reused on every later call.
    /// </summary>
    private static PropertyInfo _w, _h, _lin, _off, _len, _name;
    private static MethodInfo _read;
    private static FieldInfo _dict;

    public static void Init(ConfigFile cfg)
    {
        // The value list limits what the config will accept for both settings.
        AcceptableValueList<int> steps = new AcceptableValueList<int>(new[] { 0, 4096, 2048, 1024, 512 });
        TexturesMax = cfg.Bind("Performance", "HDTexturesMaxSize", 0, new ConfigDescription(EternalLocalization.ConfigText("With HDValheimTextures: its textures load at most this big (4096 / 2048 / 1024 / 512; 0 = as the mod makes them). Each step down uses a quarter of the video memory for those textures. From the next game start."), steps));
        TerrainMax = cfg.Bind("Performance", "HDTerrainMaxSize", 0, new ConfigDescription(EternalLocalization.ConfigText("With ValheimHDTerrain: its terrain tiles at most this big (4096 / 2048 / 1024 / 512; 0 = as the mod makes them). From the next world load."), steps));
    }

    public static void Apply(Harmony h)
    {
        try
        {
            if (!_texturesPatched)
            {
                Type t = AccessTools.TypeByName("NS_HDValheimTextures.TextureReplacer");
                MethodInfo m = t != null ? AccessTools.Method(t, "LoadBundleTexture") : null;
                if (m != null)
                {
                    // Priority.First runs this prefix ahead of other prefixes, so returning false
                    // skips the original load.
                    h.SafePatch(m, prefix: new HarmonyMethod(typeof(HDTextureLimit), nameof(LoadPrefix)) { priority = Priority.First });
                    _texturesPatched = true;
                    BrareViaPlugin.Log.LogInfo("HD textures: HDValheimTextures found; its textures load at most " + Shown(TexturesMax.Value) + ".");
                }
            }
            if (!_terrainPatched)
            {
                Type t2 = AccessTools.TypeByName("ValheimHDTerrain.Mod");
                MethodInfo m2 = t2 != null ? AccessTools.Method(t2, "CreateTerrainArrays") : null;
                if (m2 != null)
                {
                    h.SafePatch(m2, postfix: new HarmonyMethod(typeof(HDTextureLimit), nameof(TerrainPostfix)));
                    _terrainPatched = true;
                    BrareViaPlugin.Log.LogInfo("HD textures: ValheimHDTerrain found; its terrain tiles at most " + Shown(TerrainMax.Value) + ".");
                    // The arrays may already exist before the patch, so they are shrunk now; the
                    // postfix covers later builds.
                    ShrinkTerrain();
                }
            }
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning("HD textures: " + e.Message); }
    }

    private static string Shown(int v) { return v > 0 ? v + " pixels" : "as the mod makes them"; }

    // one S3TC mip of a given size, and a whole mip chain
    private static long DxtSize(int w, int h) { return (long)Max(1, (w + 3) / 4) * Max(1, (h + 3) / 4) * 16; }

    /// <summary>
    /// Adds every mip from the given size down to 1x1, halving each side with a floor of 1.
    /// Example: 8x2 gives 32 + 16 + 16 + 16 = 80 bytes for 8x2, 4x1, 2x1 and 1x1, at 16 bytes per
    /// 4x4 block.
    /// </summary>
    private static long ChainSize(int w, int h)
    {
        long n = 0;
        while (true) { n += DxtSize(w, h); if (w == 1 && h == 1) break; w = Max(1, w / 2); h = Max(1, h / 2); }
        return n;
    }

    // Prefix on TextureReplacer.LoadBundleTexture: a power-of-two texture bigger than TexturesMax whose stored bytes are exactly
    // its whole mip chain is read here, the mips above the limit are left out, a DXT5 texture is built from the rest and put into
    // the replacer's m_Textures, and the original is skipped. Anything else is left to the original. The fourth argument comes as
    // __3, not in __args, since Harmony writes __args back over the by-ref count after the prefix.
    private static bool LoadPrefix(object __instance, object item, object stream, ref int texturesLoaded, object __3)
    {
        try
        {
            int max = TexturesMax.Value;
            // With no limit, or no item or stream, the original loads the texture.
            if (max <= 0 || item == null || stream == null) return true;
            // Only calls whose fourth argument converts to 1 are handled here.
            if (Convert.ToInt32(__3) != 1) return true;

            Type it = item.GetType();
            _w = _w ?? it.GetProperty("Width"); _h = _h ?? it.GetProperty("Height"); _lin = _lin ?? it.GetProperty("Linear");
            _off = _off ?? it.GetProperty("Offset"); _len = _len ?? it.GetProperty("Length"); _name = _name ?? it.GetProperty("Name");
            _read = _read ?? stream.GetType().GetMethod("ReadBytes", new[] { typeof(long), typeof(int) });
            _dict = _dict ?? AccessTools.Field(__instance.GetType(), "m_Textures");
            // If any member cannot be found, the original handles the texture.
            if (_w == null || _h == null || _lin == null || _off == null || _len == null || _name == null || _read == null || _dict == null) return true;

            int w = (int)_w.GetValue(item), h = (int)_h.GetValue(item);
            if (w <= 0 || h <= 0 || (w & (w - 1)) != 0 || (h & (h - 1)) != 0) return true;   // DXT wants power of two
            // Already within the limit: nothing to leave out.
            if (w <= max && h <= max) return true;

            // cut counts the top mips left out. Example: 8192x4096 with max 2048 gives cut 2, a
            // 2048x1024 base, and stored = 32 MB + 8 MB for the two larger mips.
            int cut = 0;
            while ((w >> cut) > max || (h >> cut) > max) cut++;
            int bw = Max(1, w >> cut), bh = Max(1, h >> cut);
            long stored = 0;
            for (int i = 0; i < cut; i++) stored += DxtSize(Max(1, w >> i), Max(1, h >> i));
            long bytes = ChainSize(bw, bh);
            long len = Convert.ToInt64(_len.GetValue(item));
            if (len != stored + bytes) return true;                           // not exactly a whole mip chain
            // The whole record is read at its offset, and the length must match exactly before any
            // bytes are used.
            byte[] all = (byte[])_read.Invoke(stream, new object[] { Convert.ToInt64(_off.GetValue(item)), (int)len });
            if (all == null || all.Length != len) return true;
            // The kept mips are copied from just after the dropped ones, so the record is read as
            // largest mip first.
            byte[] tail = new byte[bytes]; Buffer.BlockCopy(all, (int)stored, tail, 0, (int)bytes);

            bool isLin = (bool)_lin.GetValue(item);
            // The tail is exactly the DXT5 chain of bw x bh with all mips, which is what
            // LoadRawTextureData needs here.
            Texture2D t = new Texture2D(bw, bh, TextureFormat.DXT5, true, isLin);
            t.LoadRawTextureData(tail);
            string name = (string)_name.GetValue(item);
            t.name = name; t.anisoLevel = 16; t.filterMode = FilterMode.Trilinear;
            // The mips come from the file, so they are not rebuilt, and the CPU copy is released.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // If m_Textures is not a string-to-Texture2D dictionary, the new texture is destroyed
            // and the original runs.
            if (!(_dict.GetValue(__instance) is Dictionary<string, Texture2D> d)) { UnityEngine.Object.Destroy(t); return true; }
            // The indexer overwrites an entry already under that name.
            d[name] = t;
            // Counts the texture as the original would, through the by-ref count.
            texturesLoaded += 1;
            _cut++; _saved += stored;
            // Logs on the 1st, 101st, 201st and later textures.
            if (_cut % 100 == 1)
                BrareViaPlugin.Log.LogInfo("HD textures: " + _cut + " texture(s) loaded smaller so far, about " + (_saved >> 20) + " MB of video memory saved.");
            return false;
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning("HD textures: " + e.Message); return true; }
    }

    // After ValheimHDTerrain has built its terrain arrays, each one bigger than TerrainMax is replaced with a copy of its smaller
    // mips, and the old one is destroyed.
    private static void TerrainPostfix()
    {
        ShrinkTerrain();
    }

    private static void ShrinkTerrain()
    {
        int max = TerrainMax.Value;
        if (max <= 0) return;
        Type mod = AccessTools.TypeByName("ValheimHDTerrain.Mod");
        if (mod == null) return;
        // Shrinking depends on Graphics.CopyTexture.
        if (SystemInfo.copyTextureSupport == CopyTextureSupport.None)
        {
            BrareViaPlugin.Log.LogWarning("HD textures: this graphics card cannot copy textures; terrain left as it is.");
            return;
        }
        long saved = 0;
        int done = 0;
        // Each field has its own try, so a failure on one array still lets the others shrink.
        foreach (string name in new[] { "DiffuseArray", "NormalArray", "DiffuseArrayLod", "NormalArrayLod" })
        {
            try
            {
                FieldInfo f = AccessTools.Field(mod, name);
                Texture2DArray arr = f != null ? f.GetValue(null) as Texture2DArray : null;
                if (arr == null || (arr.width <= max && arr.height <= max)) continue;
                int cut = 0;
                while ((arr.width >> cut) > max || (arr.height >> cut) > max) cut++;
                // If the array has no mip small enough, it is left alone. Example: 4096 wide with
                // max 1024 gives cut 2 and needs at least 3 mips.
                if (cut >= arr.mipmapCount) continue;
                int nw = Max(1, arr.width >> cut), nh = Max(1, arr.height >> cut);
                // A mip chain is made only if more than one mip remains; the linear flag is the
                // opposite of isDataSRGB.
                Texture2DArray small = new Texture2DArray(nw, nh, arr.depth, arr.format, arr.mipmapCount - cut > 1, !arr.isDataSRGB) { name = arr.name + " (smaller)" };
                small.wrapMode = arr.wrapMode;
                small.filterMode = arr.filterMode;
                small.anisoLevel = arr.anisoLevel;
                // Keeps the lesser of the source mips left and the mips the new array has.
                int keep = Min(arr.mipmapCount - cut, small.mipmapCount);
                for (int s = 0; s < arr.depth; s++)
                    for (int mip = 0; mip < keep; mip++)
                        Graphics.CopyTexture(arr, s, mip + cut, small, s, mip);
                long before = 0, after = 0;
                // Sizes come from DxtSize's 16-byte blocks for every format, so the saving is an
                // estimate.
                for (int mip = 0; mip < arr.mipmapCount; mip++) before += DxtSize(Max(1, arr.width >> mip), Max(1, arr.height >> mip));
                for (int mip = 0; mip < keep; mip++) after += DxtSize(Max(1, nw >> mip), Max(1, nh >> mip));
                saved += (before - after) * arr.depth;
                // The mod's field points at the new array before the old one is destroyed.
                f.SetValue(null, small);
                UnityEngine.Object.Destroy(arr);
                done++;
                BrareViaPlugin.Log.LogInfo("HD textures: terrain " + name + " " + arr.width + "x" + arr.height + " -> " + nw + "x" + nh + " (" + arr.depth + " tiles).");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("HD textures: terrain " + name + ": " + e.Message); }
        }
        if (done > 0)
            BrareViaPlugin.Log.LogInfo("HD textures: terrain arrays made smaller, about " + (saved >> 20) + " MB of video memory saved.");
    }
}
