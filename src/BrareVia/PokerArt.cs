/*
 * Loads JPEG hand pictures embedded in the assembly under the name "Eternal.poker.<key>.jpg" and
 * decodes them through InventoryLook.LoadPicture into mipmapped RGB24 textures. Textures and the
 * sprites made from them are cached per key in two dictionaries. A missing resource, failed decode
 * or exception returns null and caches nothing, so a later call tries again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Steamworks;

namespace BrareVia {
    // Hand pictures embedded in the assembly, loaded on demand and cached.
    internal static class PokerArt {
        /// <summary>
        /// A cached entry is used only while it is non-null, so a destroyed Unity texture, which
        /// compares equal to null, is loaded again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Tex = new Dictionary<string, Texture2D>();

        internal static Texture2D Texture(string key) {
            Texture2D t;
            if (Tex.TryGetValue(key, out t) && t != null)
                return t;
            try {
                // A key with no matching resource gives a null stream and a null result.
                using (Stream s = typeof(PokerArt).Assembly.GetManifestResourceStream("Eternal.poker." + key + ".jpg")) {
                    if (s == null)
                        return null;
                    var b = new byte[s.Length];
                    // Read may return fewer bytes than asked for, so the loop repeats until the
                    // buffer is full or the stream ends.
                    for (int have = 0; have < b.Length; ) {
                        int n = s.Read(b, have, b.Length - have);
                        if (n <= 0)
                            break;
                        have += n;
                    }
                    t = new Texture2D(2, 2, TextureFormat.RGB24, true);
                    t.filterMode = FilterMode.Bilinear;
                    t.wrapMode = TextureWrapMode.Clamp;
                    // When decoding fails, nothing is cached and the caller gets null.
                    if (!InventoryLook.LoadPicture(t, b, false))
                        return null;
                    Tex[key] = t;
                    return t;
                }
            } catch (Exception e) {
                BrareViaPlugin.Log?.LogWarning("Poker art '" + key + "': " + e.Message);
                return null;
            }
        }

        private static readonly Dictionary<string, Sprite> Spr = new Dictionary<string, Sprite>();

        internal static Sprite Icon(string key) {
            Sprite s;
            if (Spr.TryGetValue(key, out s) && s != null)
                return s;
            Texture2D t = Texture(key);
            if (t == null)
                return null;
            // The sprite covers the whole texture, pivots at its centre and maps 100 pixels to one
            // unit.
            s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s.name = "ED_poker_" + key;
            Spr[key] = s;
            return s;
        }
    }
}
