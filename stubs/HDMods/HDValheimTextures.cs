// Stand-in for the other mod HDValheimTextures, as if installed: its plug-in, which loads its bundle's textures once the
// game runs (Start), and its texture loader TextureReplacer, whose LoadBundleTexture HDTextureLimit finds by name and
// patches. The bundle holds two DXT5 textures, each stored as its whole mip chain; its bytes are blank.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace NS_HDValheimTextures
{
    [BepInPlugin("HDValheimTextures", "HDValheimTextures", "1.0.0")]
    public class HDValheimTexturesPlugin : BaseUnityPlugin
    {
        private void Start()
        {
            var replacer = new TextureReplacer();
            int loaded = replacer.LoadBundle(new TextureReplacer.Bundle());
            Logger.LogInfo(loaded + " textures loaded: " + string.Join(", ", replacer.m_Textures.Values.Select(t => t.name + " " + t.width + "x" + t.height)) + ".");
        }
    }

    // Loads a bundle's textures at their full size and counts them.
    public class TextureReplacer
    {
        public class Item { public string Name { get; set; } public int Width { get; set; } public int Height { get; set; } public bool Linear { get; set; } public long Offset { get; set; } public long Length { get; set; } }

        public class Bundle
        {
            public readonly List<Item> Items = new List<Item>();

            public Bundle()
            {
                long at = 0;
                foreach ((string name, int size) in new[] { ("big", 1024), ("small", 256) })
                {
                    // 16 bytes a 4x4 block, each mip down to 1x1
                    long length = 0;
                    for (int s = size; s >= 1; s /= 2) length += Math.Max(1, s / 4) * Math.Max(1, s / 4) * 16L;
                    Items.Add(new Item { Name = name, Width = size, Height = size, Offset = at, Length = length });
                    at += length;
                }
            }

            public byte[] ReadBytes(long offset, int count) => new byte[count];
        }

        public Dictionary<string, Texture2D> m_Textures = new Dictionary<string, Texture2D>();

        /// <summary>Loads each texture of the bundle; returns how many were loaded.</summary>
        public int LoadBundle(Bundle bundle)
        {
            int loaded = 0;
            foreach (Item item in bundle.Items) LoadBundleTexture(item, bundle, ref loaded, 1);
            return loaded;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadBundleTexture(Item item, Bundle stream, ref int texturesLoaded, int pass)
        {
            var t = new Texture2D(item.Width, item.Height, TextureFormat.DXT5, true, !item.Linear) { name = item.Name };
            t.LoadRawTextureData(stream.ReadBytes(item.Offset, (int)item.Length));
            m_Textures[item.Name] = t;
            texturesLoaded++;
        }
    }
}
