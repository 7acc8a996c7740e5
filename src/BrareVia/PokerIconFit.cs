/*
 * Builds a 256-pixel square RGBA icon sprite from a PokerArt texture. The picture is scaled with
 * its aspect ratio kept into a centred box 90% of the icon's width, and pixels outside it are
 * transparent. Alpha ramps up over the last 1.5 pixels inside the picture's edge. Results are
 * cached per key; a missing texture or an exception returns null, is logged and is not cached.
 */
using System;
using System.IO;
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
    // A hand picture fitted, aspect kept, into a transparent square icon of
    // 256 pixels, with a soft edge around it.
    internal static class PokerIconFit {
        private static readonly Dictionary<string, Sprite> Fit = new Dictionary<string, Sprite>();

        internal static Sprite Of(string key) {
            Sprite s;
            if (Fit.TryGetValue(key, out s) && s != null) return s;
            try {
                Texture2D src = PokerArt.Texture(key);
                if (src == null) return null;
                // The box is 230.4 pixels, which leaves about a 12.8-pixel margin at each side.
                const float box = 256f * 0.90f;
                const int sl = 256;
                // The picture is fitted to the box height first and shrunk to the box width if it
                // is too wide. For a 400×300 picture, rw = 307.2 exceeds 230.4, so rw = 230.4 and
                // rh = 172.8, which gives left = 12.8 and bottom = 41.6.
                float rh = box, rw = rh * src.width / src.height;
                if (rw > box) { rw = box; rh = rw * src.height / src.width; }
                float left = (256f - rw) / 2f, bottom = (256f - rh) / 2f;
                var tex = new Texture2D(sl, sl, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "ED_poker_icon_" + key;
                var data = new Color32[sl * sl];
                for (int y = 0; y < sl; y++)
                    for (int x = 0; x < sl; x++) {
                        // Each pixel centre is mapped into the picture's own 0..1 coordinates, and
                        // these serve directly as the bilinear sample position.
                        float lx = (x + 0.5f - left) / rw, ly = (y + 0.5f - bottom) / rh;
                        if (lx < 0f || lx > 1f || ly < 0f || ly > 1f) {
                            data[y * sl + x] = new Color32(0, 0, 0, 0);
                            continue;
                        }
                        // The alpha is the pixel's distance in icon pixels to the nearest picture
                        // edge, divided by 1.5 and clamped. A pixel 0.75 pixels inside the edge
                        // gets 0.5, and one 1.5 or more pixels inside is opaque.
                        float edge = Mathf.Clamp01(
                            Mathf.Min(Mathf.Min(lx, 1f - lx) * rw, Mathf.Min(ly, 1f - ly) * rh) / 1.5f);
                        Color c = src.GetPixelBilinear(lx, ly);
                        data[y * sl + x] = new Color32(
                            (byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(edge * 255));
                    }
                tex.SetPixels32(data);
                // The mipmaps are rebuilt from the filled pixels, and the texture stays readable.
                tex.Apply(true, false);
                s = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
                s.name = "ED_poker_fit_" + key;
                Fit[key] = s;
                return s;
            } catch (Exception e) {
                BrareViaPlugin.Log?.LogWarning("Poker icon '" + key + "': " + e.Message);
                return null;
            }
        }
    }
}
