/*
 * Builds the mod's UI look in code: colour constants, font choice, and helpers that restyle Unity
 * UI panels, buttons and close buttons. StyleButton is the main path. It flattens the button
 * image, adds an outline, inner border lines and two generated rune strips, pads the label clear
 * of them, and hands the rune images and colours to a RuneHover component for hover changes.
 * RuneStrip and Glyph draw line segments from StoneMapCircles.Runes into an alpha buffer, and
 * ToSprite turns that buffer into a white sprite that Image.color then tints. Fonts, strips and
 * glyphs are cached in static fields that are not synchronised.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace BrareVia
{
    // Native game style: a flat palette so our windows sit on top of vanilla instead
    // of next to it. The only decorative art is the generated rune strip below.
    internal static class VikingStyle
    {
        internal static readonly Color Panel = new Color(0.008f, 0.020f, 0.050f, 0.97f);
        internal static readonly Color ButtonBg = new Color(0.020f, 0.045f, 0.100f, 0.97f);
        internal static readonly Color Edge = new Color(0.35f, 0.62f, 1.00f, 0.80f);
        internal static readonly Color Title = new Color(0.78f, 0.90f, 1.00f);
        internal static readonly Color TextCol = new Color(0.90f, 0.95f, 1.00f);
        internal static readonly Color Section = new Color(0.55f, 0.80f, 1.00f);
        internal static readonly Color Dim = new Color(0.6f, 0.7f, 0.82f);
        internal static readonly Color RuneIdle = new Color(0.35f, 0.55f, 0.85f, 0.55f);
        internal static readonly Color RuneLit = new Color(0.65f, 0.92f, 1.00f, 1f);
        internal static readonly Color RuneLocked = new Color(0.4f, 0.45f, 0.5f, 0.22f);
        internal static readonly Color BorderIdle = new Color(0.25f, 0.5f, 0.9f, 0.45f);
        internal static readonly Color BorderLit = new Color(0f, 0f, 0f, 1f);
        // Brown palette for the leaderboard panel only
        internal static readonly Color RusticButton = new Color(0.17f, 0.13f, 0.09f, 0.96f);
        internal static readonly Color RusticOn = new Color(0.36f, 0.27f, 0.15f, 0.97f);
        internal static readonly Color RusticText = new Color(0.85f, 0.79f, 0.66f);
        internal static readonly Color RusticGold = new Color(0.76f, 0.64f, 0.38f);
        internal static readonly Color RusticPanel = new Color(0.10f, 0.085f, 0.065f, 0.93f);
        /// <summary>
        /// Strip cache keyed by rune count in the high 32 bits and seed in the low 32, so each
        /// (count, seed) pair builds its texture only once.
        /// </summary>
        private static readonly Dictionary<long, Sprite> _strips = new Dictionary<long, Sprite>();
        /// <summary>
        /// Single-rune cache keyed by the raw index passed to Glyph, so -1 and 1 get separate
        /// entries even though both pick the same rune.
        /// </summary>
        private static readonly Dictionary<int, Sprite> _glyphs = new Dictionary<int, Sprite>();
        /// <summary>
        /// Font cached for the language in _fontLang; a language change forces a new lookup.
        /// </summary>
        private static Font _font;
        private static string _fontLang;
        /// <summary>
        /// OS font used when no game font qualifies. It is created on the first miss and reused for
        /// every later miss.
        /// </summary>
        private static Font _stopgap;
        /// <summary>
        /// Unscaled time before which Font() won't search again while it is falling back to
        /// _stopgap, which throttles lookups to one every two seconds.
        /// </summary>
        private static float _nextLookup;

        // When set, styled buttons use brown runes and ember hover colours.
        internal static bool BrownRunes;

        /// <summary>
        /// Dulls a colour in HSV space while keeping hue and alpha. With the defaults, pure red
        /// (1,0,0) has s=1 and v=1, which become 0.55 and 0.85, giving roughly (0.85, 0.38, 0.38).
        /// </summary>
        internal static Color Matte(Color c, float sat = 0.55f, float val = 0.85f)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            Color o = Color.HSVToRGB(h, s * sat, v * val);
            o.a = c.a;
            return o;
        }

        // The game's serif handwriting face, looked up among the loaded fonts. Never
        // *named* "Valheim". Rebuilt when the language changes because Cyrillic and
        // CJK need DIFFERENT fonts.
        internal static Font Font()
        {
            string lang = null;
            // The language lookup is guarded, so an exception leaves lang null. A null language
            // still matches a font cached under null.
            try { lang = EternalLocalization.CurrentLanguage; } catch { }

            if (_font != null && _fontLang == lang) return _font;

            // Vanilla's serif has no CJK or Cyrillic glyphs, so using it as-is in
            // those languages paints tofu.
            if (_stopgap != null && Time.unscaledTime < _nextLookup) return _stopgap;
            _nextLookup = Time.unscaledTime + 2f;

            // Only these two language codes take the HUD-font path. Every other language searches
            // by serif name, and if the HUD font is missing for a wide language, the serif search
            // is skipped too.
            bool wide = lang == "ru" || lang == "zh-cn";
            Font f = wide ? GameHudFont() : null;
            if (f == null && !wide)
            {
                try
                {
                    Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                    // The bold name is tried first, so it wins whenever both faces are loaded.
                    // Matching is a case-insensitive prefix test, so suffixed asset names also
                    // match.
                    foreach (string want in new[] { "AveriaSerifLibre-Bold", "AveriaSerifLibre" })
                    {
                        foreach (Font c in all)
                            if (c != null && c.name.StartsWith(want, StringComparison.OrdinalIgnoreCase))
                            { f = c; break; }
                        if (f != null) break;
                    }
                }
                catch { }
            }

            // Only a game font found here is cached against the language. Fallback results are
            // never stored in _font, so the lookup is retried later.
            if (f != null)
            {
                _font = f; _fontLang = lang;
                return f;
            }

            // No game font choosable for this language: an OS font is the last resort.
            if (_stopgap == null)
                _stopgap = UnityEngine.Font.CreateDynamicFontFromOSFont(
                    wide ? new[] { "Microsoft YaHei", "Segoe UI", "Arial" } : new[] { "Arial" }, 16);
            // The fallback list is picked by whichever language first caused the miss, and the
            // same font object is then returned for later misses.
            return _stopgap;
        }

        // The game's OWN UI font, lifted from a Text component under the HUD or the
        // inventory, skipping Arial, LegacyRuntime and Norse faces.
        private static Font GameHudFont()
        {
            try
            {
                // Real Hud.instance / InventoryGui.instance references, never a scene-wide
                // name walk.
                var sources = new List<Component>();
                if (Hud.instance != null) sources.Add(Hud.instance);
                if (InventoryGui.instance != null) sources.Add(InventoryGui.instance);

                foreach (Component root in sources)
                {
                    // Passing true includes inactive children, so fonts on closed panels count.
                    // The first Text whose font survives the name filters wins, searching the HUD
                    // before the inventory.
                    Text[] texts = root.GetComponentsInChildren<Text>(true);
                    foreach (Text t in texts)
                    {
                        Font f = t != null ? t.font : null;
                        if (f == null || string.IsNullOrEmpty(f.name)) continue;
                        if (f.name.StartsWith("Arial", StringComparison.OrdinalIgnoreCase)) continue;
                        if (f.name.StartsWith("LegacyRuntime", StringComparison.OrdinalIgnoreCase)) continue;
                        if (f.name.StartsWith("Norse", StringComparison.OrdinalIgnoreCase)) continue;
                        return f;
                    }
                }
            }
            catch { }
            // Reached when neither instance exists, no font passes the filters, or the walk
            // throws.
            return null;
        }

        // ---------------- panels ----------------

        // Image only, never a Canvas: adding a Canvas made the dimmed overlay swallow
        // every click and freeze the UI.
        internal static void StylePanel(Image img)
        {
            if (img == null) return;
            // Clearing sprite and material makes the image a flat fill in exactly the Panel
            // colour.
            img.sprite = null;
            img.material = null;
            img.type = Image.Type.Simple;
            img.color = Panel;
            // An Outline already on the object is reused, so restyling the same panel does not
            // stack outlines.
            var ol = img.GetComponent<Outline>() ?? img.gameObject.AddComponent<Outline>();
            ol.effectColor = Edge;
            ol.effectDistance = new Vector2(2f, -2f);
            // With useGraphicAlpha the outline's alpha is multiplied by the panel's 0.97 alpha.
            ol.useGraphicAlpha = true;
        }

        internal static RuneFrame AddFrame(RectTransform target, float band, float inset, int seed, Color? tint = null)
        {
            // Any existing frame is stripped, and null is returned, so callers get no frame object
            // back.
            RemoveFrame(target);
            // Runes added to panels that are already asking for vertical space pushed
            // title and text out of the window, so these targets are no longer decorated.
            return null;
        }

        internal static void RemoveFrame(RectTransform target)
        {
            RuneFrame f = target != null ? target.GetComponent<RuneFrame>() : null;
            // Only targets carrying a RuneFrame component are touched. The child named "RuneFrame"
            // and the component are then both destroyed, and Destroy completes at the end of the
            // frame.
            if (f == null) return;
            Transform child = target.Find("RuneFrame");
            if (child != null) UnityEngine.Object.Destroy(child.gameObject);
            UnityEngine.Object.Destroy(f);
        }

        // Where to keep the frame and the rings well clear of the strips.
        internal static float Clearance(float band, float inset)
        {
            // For example, band 10 and inset 8 give 30 px of clearance from the edge.
            return inset + band + 12f;
        }

        // 26px close button in the window's top-right corner.
        internal static RectTransform CloseX(RectTransform window, Action onClick, float inset)
        {
            var go = new GameObject("CloseX", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(window, false);
            var rt = (RectTransform)go.transform;
            // Anchoring and pivoting at the top-right corner means the anchored position (-inset,
            // -inset) puts the button's corner inset pixels in from the window's corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-inset, -inset);
            rt.sizeDelta = new Vector2(26f, 26f);

            Image img = go.GetComponent<Image>();
            img.color = new Color(0.10f, 0.06f, 0.03f, 0.85f);

            // thin ember border
            var ol = go.AddComponent<Outline>();
            ol.effectColor = new Color(0.48f, 0.35f, 0.22f, 0.9f);
            ol.effectDistance = new Vector2(1.5f, -1.5f);

            // The X itself: the game's own serif, in light ember.
            var tg = new GameObject("X", typeof(RectTransform), typeof(Text));
            tg.transform.SetParent(go.transform, false);
            Text lbl = tg.GetComponent<Text>();
            // The label uses the same cached font lookup as styled buttons, so it follows the
            // current language.
            lbl.font = Font();
            lbl.fontSize = 17;
            lbl.fontStyle = FontStyle.Bold;
            lbl.text = "X";
            lbl.alignment = TextAnchor.MiddleCenter;
            lbl.color = new Color(1f, 0.84f, 0.55f, 1f);
            // Raycasts are off on the label so clicks reach the button's Image, which is the
            // button's target graphic.
            lbl.raycastTarget = false;
            var trt = lbl.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            // Zero offsets with full anchors stretch the label over the whole 26 px square, and
            // MiddleCenter then centres the X.
            trt.offsetMax = trt.offsetMin = Vector2.zero;

            Button b = go.GetComponent<Button>();
            b.targetGraphic = img;
            ColorBlock cb = b.colors;
            cb.normalColor = Color.white;
            // Tints above 1, further scaled by colorMultiplier 2, brighten the dark fill towards
            // ember on hover and press. Normal stays white, so the authored fill shows at rest.
            cb.highlightedColor = new Color(1.600f, 1.100f, 0.700f, 1f);
            cb.pressedColor = new Color(2.000f, 1.400f, 0.800f, 1f);
            cb.colorMultiplier = 2f;
            b.colors = cb;
            // The delegate invokes onClick on every click, so onClick must be non-null when the
            // button is used.
            b.onClick.AddListener(delegate { onClick.Invoke(); });
            return rt;
        }
        internal static RectTransform CloseXEternal(RectTransform window, Action onClick, float inset)
        {
            // Blue variant of the close button.
            var close = CloseX(window, onClick, inset);
            if (close == null) return null;
            var img = close.GetComponent<Image>();
            if (img != null) img.color = new Color(0.035f, 0.120f, 0.240f, .96f);
            var ol = close.GetComponent<Outline>();
            if (ol != null) { ol.effectColor = new Color(.18f, .62f, 1f, .98f); ol.effectDistance = new Vector2(1.8f, -1.8f); }
            var label = close.Find("X") != null ? close.Find("X").GetComponent<Text>() : null;
            // The button is found by its child name "X", as created in CloseX, and it keeps
            // ColorTint with a shorter 0.12 s fade.
            if (label != null) label.color = new Color(.68f, .90f, 1f, 1f); var b = close.GetComponent<Button>(); if (b != null) { var colors = b.colors; colors.normalColor = Color.white; colors.highlightedColor = new Color(.45f, .82f, 1f, 1f); colors.pressedColor = new Color(.20f, .58f, 1f, 1f); colors.selectedColor = new Color(.35f, .72f, 1f, 1f); colors.colorMultiplier = 1.35f; colors.fadeDuration = .12f; b.colors = colors; b.transition = Selectable.Transition.ColorTint; } return close;
        }

        // Four thin lines along the sides of the parent, inset from its edges.
        internal static void Lines(Transform parent, float inset, Color c, float thick, List<GameObject> keep)
        {
            // i=0 is the top edge, 1 the bottom, 2 the left and 3 the right. Each line is thick
            // pixels wide and sits inset pixels in from the parent's edges, and the horizontal and
            // vertical lines meet at the corners.
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject("Line", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(parent, false);
                Image img = go.GetComponent<Image>();
                img.color = c;
                img.raycastTarget = false;
                RectTransform r = (RectTransform)img.rectTransform;
                switch (i)
                {
                    case 0: r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
                        r.offsetMin = new Vector2(inset, -inset - thick); r.offsetMax = new Vector2(-inset, -inset); break;
                    case 1: r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(1, 0);
                        r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, inset + thick); break;
                    case 2: r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(0, 1);
                        r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(inset + thick, -inset); break;
                    default: r.anchorMin = new Vector2(1, 0); r.anchorMax = new Vector2(1, 1);
                        r.offsetMin = new Vector2(-inset - thick, inset); r.offsetMax = new Vector2(-inset, -inset); break;
                }
                // keep may be null when callers don't need to track or later destroy the lines.
                keep?.Add(go);
            }
        }

        internal static void StyleButton(
            Button btn, Text label, Color bg, Color fg, int runesPerSide, int seed, bool live = true)
        {
            // Idle rune colour, lit rune colour and idle border colour are picked once here from
            // BrownRunes. They are used for the initial look and passed on to RuneHover.
            Color runeCol = BrownRunes
                ? new Color(0.48f, 0.35f, 0.22f, 0.7f)
                : RuneIdle;
            Color runeCol1 = BrownRunes
                ? new Color(1f, 0.78f, 0.42f, 1f)
                : RuneLit;
            Color outlineCol = BrownRunes
                ? new Color(0.48f, 0.35f, 0.22f, 0.5f)
                : BorderIdle;

            GameObject go = btn.gameObject;
            Image img = go.GetComponent<Image>();
            if (img != null)
            {
                // Flat fill; no sprite, so the EXACT authored colour is shown and the
                // game's nine-sliced white sprite can't albino it.
                img.sprite = null;
                img.material = null;
                img.type = Image.Type.Simple;
                img.color = bg;
            }
            RectTransform vert = (RectTransform)go.transform;

            // Outline, Shadow and RuneHover are reused when present. Lines and Runes children are
            // created fresh on every call, so restyling the same button adds more of them.
            var outline = go.GetComponent<Outline>() ?? go.AddComponent<Outline>();
            outline.effectColor = outlineCol;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            // Without useGraphicAlpha the border keeps its own alpha whatever the fill's alpha is.
            outline.useGraphicAlpha = false;

            float touchH = vert.sizeDelta.y;
            // Buttons shorter than 22 px get no inner lines. From 40 px up the lines sit 4 px in
            // instead of 3.
            if (touchH >= 22f)
            {
                // Locked/unavailable controls get dimmer lines than live ones, so they
                // stay visually sober.
                Lines(go.transform, touchH >= 40f ? 4f : 3f, live ? new Color(.35f,.6f,1f,.28f) : new Color(.4f,.45f,.5f,.12f), 1f, null);
            }

            var runes = new List<Image>();
            if (runesPerSide > 0)
            {
                // Rune height follows the button height, less 16 px and clamped to 8 to 26: a 30
                // px button gives 14, 50 gives 26 (clamped from 34), and 20 gives 8.
                float rh = Mathf.Clamp(touchH - 16f, 8f, 26f);
                float gap = touchH >= 40f ? 12f : 7f;
                float outer = 0f;
                // side takes the values -1 (left) and +1 (right). The right strip uses seed+1, so
                // the two sides show different runes.
                for (int side = -1; side <= 1; side += 2)
                {
                    Sprite s = RuneStrip(runesPerSide, seed + (side > 0 ? 1 : 0));
                    var rgo = new GameObject("Runes", typeof(RectTransform), typeof(Image), typeof(Outline));
                    rgo.transform.SetParent(go.transform, false);
                    Image ri = rgo.GetComponent<Image>();
                    ri.sprite = s;
                    ri.raycastTarget = false;
                    // Idle (no mouse over): the thin runes; locked buttons get the
                    // dim locked colour.
                    ri.color = live ? runeCol : RuneLocked;
                    var rrt = (RectTransform)ri.rectTransform;
                    // Each strip is anchored to the vertical middle of its own side edge.
                    rrt.anchorMin = rrt.anchorMax = new Vector2(side < 0 ? 0f : 1f, .5f);
                    // Width keeps the sprite's aspect ratio. Two runes make a 92x64 sprite, so a
                    // 14 px height gives a width of about 20.1.
                    float w = rh * s.rect.width / s.rect.height;
                    rrt.sizeDelta = new Vector2(w, rh);
                    // inner edge sits `gap` clear of the button, growing outward
                    rrt.anchoredPosition = new Vector2(side * -(w * .5f + gap), 0f);

                    var ro = rgo.GetComponent<Outline>();
                    // Cyan halo with alpha 0, so it doesn't show at rest.
                    ro.effectColor = new Color(0.3f, 0.75f, 1f, 0f);
                    ro.effectDistance = new Vector2(1.5f, -1.5f);
                    ro.useGraphicAlpha = false;

                    runes.Add(ri);
                    // Both sides share the same w and gap, so the last value holds for either end.
                    // In the example it is 29.1 px.
                    outer = w + gap + 2f;
                }
                // Keep the label clear of the strips at BOTH ends, so the centred
                // text doesn't run behind the runes.
                if (label != null)
                {
                    RectTransform lrt = label.rectTransform;
                    // Max and Min only ever shrink the label's area, so padding that is already
                    // larger is kept.
                    lrt.offsetMin = new Vector2(Mathf.Max(lrt.offsetMin.x, outer), lrt.offsetMin.y);
                    lrt.offsetMax = new Vector2(Mathf.Min(lrt.offsetMax.x, -outer), lrt.offsetMax.y);
                }
            }

            if (label != null)
            {
                // A drop Shadow instead of an Outline.
                label.font = VikingStyle.Font();
                label.color = fg;
                var sh = label.GetComponent<Shadow>() ?? label.gameObject.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, .8f);
            }

            ColorBlock cb = btn.colors;
            // Tints multiply the flat fill. Normal, selected and disabled stay white, so only
            // hover and press brighten the button.
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.350f, 1.350f, 1.450f, 1f);
            cb.pressedColor = new Color(1.600f, 1.600f, 1.700f, 1f);
            cb.selectedColor = Color.white;
            cb.disabledColor = Color.white;
            cb.colorMultiplier = 1f;
            cb.fadeDuration = .08f;
            btn.colors = cb;

            // Locked buttons get no RuneHover, so their runes keep the RuneLocked colour.
            if (!live) return;
            var hover = go.GetComponent<RuneHover>() ?? go.AddComponent<RuneHover>();
            hover.Runes = runes.ToArray();
            hover.Idle = runeCol;
            hover.Lit = runeCol1;
            hover.EdgeIdle = outlineCol;
            hover.Border = outline;
            hover.Label = label;
            hover.LabelIdle = fg;
            // Only the brown scheme sets LabelLit, Glow and EdgeLit here. In the blue scheme those
            // fields keep whatever RuneHover already holds.
            if (BrownRunes)
            {
                hover.LabelLit = new Color(1f, 0.86f, 0.6f);
                hover.Glow = new Color(1f, 0.6f, 0.2f, 1f);
                hover.EdgeLit = new Color(0.95f, 0.7f, 0.35f, 0.95f);
            }
        }

        // ---------------- the rune strip ----------------

        internal static Sprite RuneStrip(int count, int seed)
        {
            // Bounded so a runaway count can never commit a huge amount of texture
            // memory.
            count = Mathf.Clamp(count, 1, 400);

            // The seed is cast to uint so a negative value doesn't sign-extend over the count
            // bits. For example, count 3 with seed -1 gives 0x00000003_FFFFFFFF.
            long key = ((long)count << 32) | (uint)seed;
            Sprite cached;
            // The null check also catches a cached sprite that Unity has destroyed, which is then
            // rebuilt and replaced.
            if (_strips.TryGetValue(key, out cached) && cached != null) return cached;

            // Each rune gets a 46 px cell and is drawn at 46 px scale. The strip is 64 px tall, so
            // yBase is 9.
            const int CELL = 46, GLYPH = 46, H = 64;
            int w = count * CELL;
            float[] alpha = new float[w * H];

            float[][] circles = StoneMapCircles.Runes;
            float scale = GLYPH;
            float yBase = (H - scale) * .5f;

            for (int n = 0; n < count; n++)
            {
                // The rune for position n is |seed*7 + n*5| modulo the table size. With seed 2,
                // runes 0 and 1 use indices 14 and 19, wrapped by the table length.
                float[] seg = circles[Mathf.Abs(seed * 7 + n * 5) % circles.Length];

                float lo = float.MaxValue, hi = float.MinValue;
                // Entries come in x,y pairs, so stepping by 2 scans only x values to find the
                // rune's horizontal extent.
                for (int k = 0; k < seg.Length; k += 2)
                {
                    lo = Mathf.Min(lo, seg[k]);
                    hi = Mathf.Max(hi, seg[k]);
                }
                // The rune's horizontal midpoint is shifted onto the cell centre. With lo=-0.3 and
                // hi=0.5, the midpoint 0.1 scales to 4.6 px, so in cell 0 xBase = 23 - 4.6 = 18.4.
                float xBase = n * CELL + .5f * CELL - (lo + hi) * .5f * scale;

                // Every four floats form one segment from (x1,y1) to (x2,y2). Leftover floats that
                // don't complete a segment are ignored.
                for (int k = 0; k + 3 < seg.Length; k += 4)
                {
                    var p = new Vector2(xBase + seg[k] * scale, yBase + seg[k + 1] * scale);
                    var q = new Vector2(xBase + seg[k + 2] * scale, yBase + seg[k + 3] * scale);
                    StoneMapCircles.Stroke(alpha, w, H, p, q, 2.6f);
                }

                if (n > 0)
                {
                    // The start and end points are equal, so this strokes a dot on the boundary
                    // between cells, mid-height, joining neighbouring runes.
                    var joint = new Vector2(n * CELL, H / 2f);
                    StoneMapCircles.Stroke(alpha, w, H, joint, joint, 2.4f);
                }
            }

            Sprite s = ToSprite(alpha, w, H, "RuneStrip");
            _strips[key] = s;
            return s;
        }

        // One rune, for the leaderboard's per-tier strip.
        internal static Sprite Glyph(int index)
        {
            Sprite cached;
            if (_glyphs.TryGetValue(index, out cached) && cached != null) return cached;

            const int N = 64;
            var alpha = new float[N * N];
            // Negative indices are made positive before wrapping, so every int maps to a rune.
            float[] circles = StoneMapCircles.Runes[Mathf.Abs(index) % StoneMapCircles.Runes.Length];
            float scale = N - 18;
            float yBase = (N - scale) * .5f;
            // Unlike RuneStrip, x=0 in the rune data maps to the glyph's centre with no
            // extent-based centring. Vertically, scale 46 leaves 9 px above and below.
            float xBase = N * .5f;
            for (int k = 0; k + 3 < circles.Length; k += 4)
                StoneMapCircles.Stroke(alpha, N, N,
                    new Vector2(xBase + circles[k] * scale, yBase + circles[k + 1] * scale),
                    new Vector2(xBase + circles[k + 2] * scale, yBase + circles[k + 3] * scale), 3f);

            Sprite s = ToSprite(alpha, N, N, "RuneGlyph");
            _glyphs[index] = s;
            return s;
        }

        private static Sprite ToSprite(float[] a, int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a[i]) * 255f));
            tex.SetPixels32(px);
            // Mipmaps are off to match the texture created without them.
            tex.Apply(false);
            // DontUnloadUnusedAsset keeps the texture and sprite alive through unused-asset
            // unloads, so entries in the static caches stay valid.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // The pivot is centred at 100 pixels per unit, and the rect covers the whole texture,
            // so s.rect gives the strip's pixel size used for aspect ratios.
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f);
            s.name = name;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }
    }
}
