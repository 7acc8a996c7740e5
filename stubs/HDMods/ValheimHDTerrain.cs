// Stand-in for the other mod ValheimHDTerrain, as if installed: its plug-in Mod, which builds its four terrain texture
// arrays once the game runs (Start) in CreateTerrainArrays, which HDTextureLimit finds by name and patches, and keeps
// them in the static fields HDTextureLimit replaces. Each array holds a few tiles at the mod's size with their mip
// chain; the tiles are blank.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ValheimHDTerrain
{
    [BepInPlugin("ValheimHDTerrain", "ValheimHDTerrain", "1.0.0")]
    public class Mod : BaseUnityPlugin
    {
        public const int Size = 1024, Tiles = 4;
        public static Texture2DArray DiffuseArray, NormalArray, DiffuseArrayLod, NormalArrayLod;

        private void Start() => CreateTerrainArrays();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateTerrainArrays()
        {
            DiffuseArray = Array("DiffuseArray", false);
            NormalArray = Array("NormalArray", true);
            DiffuseArrayLod = Array("DiffuseArrayLod", false);
            NormalArrayLod = Array("NormalArrayLod", true);
        }

        private static Texture2DArray Array(string name, bool linear) =>
            new Texture2DArray(Size, Size, Tiles, TextureFormat.DXT5, true, linear) { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
    }
}
