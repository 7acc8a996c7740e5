/*
 * Loads the skill tree's textures, cuts them into cached sprites, picks a picture for each node,
 * draws textured connector lines and builds the overlay window. All texture loading goes through
 * one shared step enumerator. PreloadArt advances it one step per frame, while LoadArt, which
 * every sprite getter calls first, runs whatever steps remain at once, so each texture is loaded a
 * single time whichever path gets there first. Sprites cut from the icon, art and line sheets are
 * cached by index, so repeated lookups reuse them. BuildWindow builds the canvas once from the
 * loaded sprites and then layers its controls by sibling order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Synchronous path: finishes the shared enumerator from wherever the preload coroutine
        /// left it, then marks art as tried so later calls return at once.
        /// </summary>
        static void LoadArt()
        {
            if (_artTried) return;
            if (_artSteps == null) _artSteps = ArtSteps();
            while (_artSteps.MoveNext()) { }
            _artTried = true;
        }
        internal static IEnumerator PreloadArt()
        {
            // Waits one frame before loading anything.
            yield return null;
            if (_artTried) yield break;
            if (_artSteps == null) _artSteps = ArtSteps();
            // The loop also ends if LoadArt finishes the steps on another path, because that sets
            // _artTried.
            while (!_artTried)
            {
                bool more = false, failed = false;
                try { more = _artSteps.MoveNext(); }
                catch (Exception ex) { failed = true; BrareViaPlugin.Log.LogWarning("Skill tree preload: " + ex.Message); }
                // On an exception the loop stops without setting _artTried, so the next LoadArt
                // call goes on with the same enumerator.
                if (failed) break;
                if (!more) { _artTried = true; break; }
                yield return null;
            }

            // Plaque preloading runs after the tree art, whether or not the art finished, and any
            // error from it is ignored.
            try { PovEternalButton.PreloadPlaques(); } catch { }
        }
        /// <summary>
        /// Each yield marks the end of one preload step, so PreloadArt loads at most one texture
        /// per frame; the steps with no work only add frames.
        /// </summary>
        static IEnumerator<bool> ArtSteps()
        {
            _sheetTex = LoadResource("tree_icons.png"); yield return true;
            _artTex   = LoadResource("tree_art.png");   yield return true;
            _backTex = null; yield return true;
            _linesTex = LoadResource("tree_lines.png"); yield return true;
            _headTex  = LoadResource("tree_head.png");  yield return true;
            _bgTex    = LoadResource("tree_window.png");     yield return true;
            yield return true;
            _compactBannerTex = LoadResource("eternal_compact_banner.png");
            if (_compactBannerTex != null)
                _compactBannerSprite = Sprite.Create(_compactBannerTex, new Rect(0, 0, _compactBannerTex.width, _compactBannerTex.height), new Vector2(0.5f, 0.5f), 100f);
            yield return true;
            yield return true;
            yield return true;
            yield return true;
            // The window sprite is made from the whole texture with a centred pivot.
            if (_bgTex != null)
                _bgSprite = Sprite.Create(_bgTex, new Rect(0, 0, _bgTex.width, _bgTex.height), new Vector2(0.5f, 0.5f), 100f);
            if (_sheetTex == null)
                BrareViaPlugin.Log.LogWarning("Skill tree: the icon sheet was not found; nodes show as plain shapes.");
        }
        static Sprite Art(int glyph)
        {
            LoadArt();
            // Maps a glyph number through ArtOf to a cell of the art sheet; out-of-range glyphs or
            // a missing sheet give null.
            if (_artTex == null || glyph < 0 || glyph >= ArtOf.Length) return null;
            return ArtPicture(ArtOf[glyph]);
        }
        /// <summary>
        /// The art sheet is a 9-column grid of 160-pixel cells with 72 valid indices. Cached
        /// sprites are stored under 1000 + k in the shared _art dictionary.
        /// </summary>
        static Sprite ArtPicture(int k)
        {
            LoadArt();
            if (_artTex == null || k < 0 || k >= 72) return null;
            if (_art.TryGetValue(1000 + k, out Sprite sp) && sp != null) return sp;
            // Rows count from the top while texture rects start at the bottom, so k = 51 gives gx
            // = 6, gy = 5 and the rect (960, height - 960, 160, 160).
            int gx = k % 9, gy = k / 9;
            sp = Sprite.Create(_artTex, new Rect(gx * 160, _artTex.height - (gy + 1) * 160, 160, 160),
                new Vector2(0.5f, 0.5f), 100f);
            _art[1000 + k] = sp;
            return sp;
        }
        internal static Sprite NodePicture(TreeNode n)
        {
            // Any exception while choosing art gives null, so a bad node shows no picture instead
            // of breaking the caller.
            try { return n != null ? ArtFor(n) : null; } catch { return null; }
        }
        /// <summary>
        /// Tries sources in order: a name match for kind 1 or 2 nodes, the hammer glyph, art for
        /// the first perk's weapon or stat, and finally the plain glyph art. Each stage returns
        /// only when it got a sprite.
        /// </summary>
        static Sprite ArtFor(TreeNode n)
        {
            if ((n.Kind == 1 || n.Kind == 2) && !n.Portal)
            {
                string nm = n.Name ?? "";
                // Drops a leading "Greater " or "Swift " so variants share the base name's art,
                // for example "Greater Axe Mastery" looks up "Axe Mastery".
                if (nm.StartsWith("Greater ")) nm = nm.Substring(8);
                else if (nm.StartsWith("Swift ")) nm = nm.Substring(6);
                if (ArtByName.TryGetValue(nm, out int ni))
                {
                    Sprite sp = ArtPicture(ni);
                    if (sp != null) return sp;
                }
                Sprite stat = Art(n.Glyph);
                if (stat != null) return stat;
            }
            // Hammer-glyph nodes always use their glyph art and skip the perk-based choices below.
            if (n.Glyph == TreeDef.G("hammer")) return Art(n.Glyph);
            if (n.Kind != 0 && n.Kind != 3 && !n.Portal && n.Perks != null && n.Perks.Length > 0)
            {
                int stat = (int)n.Perks[0].Stat;
                // Melee art comes from the glyph name (axe 51, hammer 66, fist 58, otherwise 0); a
                // name containing "Spear" overrides all of these with 15.
                if (n.Perks[0].Stat == PerkStat.Melee)
                {
                    string glyphName = n.Glyph >= 0 && n.Glyph < TreeDef.GlyphNames.Length ? TreeDef.GlyphNames[n.Glyph] : "";
                    int weaponArtIndex = 0;
                    if (glyphName == "axe") weaponArtIndex = 51;
                    else if (glyphName == "hammer") weaponArtIndex = 66;
                    else if (glyphName == "fist") weaponArtIndex = 58;
                    if (n.Name != null && n.Name.IndexOf("Spear", StringComparison.OrdinalIgnoreCase) >= 0) weaponArtIndex = 15;
                    Sprite weaponArt = ArtPicture(weaponArtIndex);
                    if (weaponArt != null) return weaponArt;
                }
                else if (n.Perks[0].Stat == PerkStat.Pierce)
                {
                    string glyphName = n.Glyph >= 0 && n.Glyph < TreeDef.GlyphNames.Length ? TreeDef.GlyphNames[n.Glyph] : "";
                    // Pierce art is 44 for the bow glyph, 27 for the crosshair glyph and 15
                    // otherwise.
                    Sprite weaponArt = ArtPicture(glyphName == "bow" ? 44 : glyphName == "crosshair" ? 27 : 15);
                    if (weaponArt != null) return weaponArt;
                }
                // Falls back to the art for the first perk's stat, indexed by its enum value.
                if (stat >= 0 && stat < StatArt.Length)
                {
                    Sprite sp = ArtPicture(StatArt[stat]);
                    if (sp != null) return sp;
                }
            }
            return Art(n.Glyph);
        }
        static void ClassStripLine(Transform parent, Vector2 a, Vector2 b, int cls)
        {
            // Segments shorter than one unit are not drawn.
            if ((b - a).magnitude < 1f) return;
            Sprite st = ClassStrip(cls);
            // Without the line sheet, draws a thin plain line in the class colour, clamping the
            // class to 0..2 for the colour table.
            if (st == null) { Line(parent, a, b, ClassLineColours[Mathf.Clamp(cls, 0, 2)], 2f); return; }
            Line(parent, a, b, Color.white, 4.5f);
            // Takes the parent's last child as the line just added and swaps its Image to the
            // stretched strip sprite; the white colour leaves the strip's own colours as they are.
            Image im = parent.GetChild(parent.childCount - 1).GetComponent<Image>();
            im.sprite = st; im.preserveAspect = false; im.type = Image.Type.Simple;
        }
        /// <summary>
        /// Picks the class that colours the segment from n to o. If the classes match, that class
        /// is used; if only n is a bridge, o's class is used; otherwise n's.
        /// </summary>
        static int PathClass(TreeNode n, TreeNode o)
        {
            if (n.Cls == o.Cls) return n.Cls;
            if (n.Bridge && !o.Bridge) return o.Cls;
            return n.Cls;
        }
        static Sprite ClassStrip(int cls)
        {
            // Any class outside 0..2 is treated as class 2.
            if (cls < 0 || cls >= 3) cls = 2;
            LoadArt();
            if (_linesTex == null) return null;
            if (_classStrips[cls] != null) return _classStrips[cls];
            try
            {
                // Class 2 uses strip 24 unchanged; classes 0 and 1 get a recoloured copy of that
                // same strip.
                if (cls == 2) { _classStrips[cls] = Strip(24); return _classStrips[cls]; }
                // Reads the pixels through a GPU blit into a temporary render texture, so the
                // source texture does not need to be CPU-readable.
                RenderTexture rt = RenderTexture.GetTemporary(_linesTex.width, _linesTex.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                RenderTexture prev = RenderTexture.active;
                Color[] px;
                try
                {
                    Graphics.Blit(_linesTex, rt);
                    RenderTexture.active = rt;
                    Texture2D copy = new Texture2D(512, 80, TextureFormat.RGBA32, false);
                    // The rect starts at height - 2000, which is strip 24's row (height - (24 + 1)
                    // * 80), matching the rect Strip(24) uses.
                    copy.ReadPixels(new Rect(0, _linesTex.height - 2000, 512, 80), 0, 0);
                    px = copy.GetPixels();
                    UnityEngine.Object.Destroy(copy);
                }
                finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
                // Each pixel keeps its alpha but takes a fixed hue for the class, with saturation
                // and value raised by 5% and clamped to 1.
                float target = cls == 0 ? 0.585f : 0.340f;
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    Color.RGBToHSV(c, out float h, out float s, out float v);
                    Color rgb = Color.HSVToRGB(target, Mathf.Clamp01(s * 1.05f), Mathf.Clamp01(v * 1.05f));
                    rgb.a = c.a;
                    px[i] = rgb;
                }
                Texture2D outTex = new Texture2D(512, 80, TextureFormat.RGBA32, false);
                outTex.SetPixels(px);
                outTex.Apply(false, false);
                outTex.wrapMode = _linesTex.wrapMode;
                outTex.filterMode = _linesTex.filterMode;
                _classStrips[cls] = Sprite.Create(outTex, new Rect(0, 0, 512, 80), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex)
            {
                // If recolouring fails, the class falls back to the uncoloured strip 24, which is
                // cached so the attempt is not repeated.
                BrareViaPlugin.Log.LogWarning("Tree line colours: " + ex.Message);
                _classStrips[cls] = Strip(24);
            }
            return _classStrips[cls];
        }
        static int PickStrip(bool gold, int salt)
        {
            int[] pool = gold ? GoldStrips : EmberStrips;
            // Masking off the sign bit keeps the index valid for negative salts: salt -5 becomes
            // 2147483643, and with a pool of 4 that picks index 3.
            return pool[(salt & 0x7fffffff) % pool.Length];
        }
        /// <summary>
        /// The result does not depend on string.GetHashCode, so the same text gives the same value
        /// on every run. Overflow wraps under unchecked and the mask keeps the result non-negative;
        /// "a" gives 17 * 31 + 97 = 624.
        /// </summary>
        static int StableHash(string t) { unchecked { int h = 17; for (int i = 0; i < t.Length; i++) h = h * 31 + t[i]; return h & 0x7fffffff; } }
        /// <summary>
        /// Unlike ClassStripLine, the caller picks the strip and the colour tints the strip sprite.
        /// </summary>
        static void StripLine(Transform parent, Vector2 a, Vector2 b, Color col, int strip)
        {
            Sprite sp = Strip(strip);
            if ((b - a).magnitude < 1f) return;
            if (sp == null) { Line(parent, a, b, col, 2f); return; }
            Line(parent, a, b, col, 4.5f);
            Image im = parent.GetChild(parent.childCount - 1).GetComponent<Image>();
            im.sprite = sp; im.preserveAspect = false; im.type = Image.Type.Simple;
        }
        /// <summary>
        /// The line sheet holds 27 strips of 512 × 80 stacked from the top, so strip i starts at
        /// height - (i + 1) * 80. Sprites are cached in _strips.
        /// </summary>
        static Sprite Strip(int i)
        {
            LoadArt();
            if (_linesTex == null || i < 0 || i >= 27) return null;
            if (_strips.TryGetValue(i, out Sprite sp) && sp != null) return sp;
            sp = Sprite.Create(_linesTex, new Rect(0, _linesTex.height - (i + 1) * 80, 512, 80),
                new Vector2(0.5f, 0.5f), 100f);
            _strips[i] = sp;
            return sp;
        }
        /// <summary>
        /// The icon sheet is an 8-column grid of SheetCell-sized squares, counted from the
        /// top-left, and each cell sprite is cached in _cells.
        /// </summary>
        static Sprite Cell(int index)
        {
            LoadArt();
            if (_sheetTex == null) return null;
            if (_cells.TryGetValue(index, out Sprite sp) && sp != null) return sp;
            int col = index % 8, row = index / 8;
            sp = Sprite.Create(_sheetTex,
                new Rect(col * SheetCell, _sheetTex.height - (row + 1) * SheetCell, SheetCell, SheetCell),
                new Vector2(0.5f, 0.5f), 100f);
            _cells[index] = sp;
            return sp;
        }
        /// <summary>
        /// True while the tree is shown and its search box has focus, or lost focus less than 0.2 s
        /// of unscaled time ago, or while the settings panel reports typing.
        /// </summary>
        internal static bool Typing =>
            (_inst != null && _inst._show && _inst._searchBox != null &&
             (_inst._searchBox.isFocused || Time.unscaledTime - _inst._searchFocusAt < 0.2f))
            || TreeSettingsPanel.Typing;
        /// <summary>
        /// A Y of 0 means no position has been stored yet, so nothing is re-placed.
        /// </summary>
        internal void EnsurePovTreeButtonAgain() { if (_povBtnY != 0f) EnsurePovTreeButton(_povBtnX, _povBtnY); }

        void EnsurePovTreeButton(float x, float y)
        {
            // The position is stored before the checks below, so a later re-call can place the
            // button once the window exists.
            _povBtnX = x; _povBtnY = y;
            if (_window == null || !PovBridge.Present) return;
            if (_povTreeBtn == null)
            {
                // A failed clone is retried at most once every 2 seconds of unscaled time.
                if (Time.unscaledTime < _povBtnTry) return;
                _povBtnTry = Time.unscaledTime + 2f;
                try { _povTreeBtn = PovEternalButton.CloneNativeFor(_window, "POV SKILL TREE", () => SetVisible(false)); }
                catch (Exception ex) { BrareViaPlugin.Log.LogDebug("PoV tree button: " + ex.Message); }
                if (_povTreeBtn == null) return;
                _povTreeBtn.transform.SetAsLastSibling();
            }
            // The button is hidden while a confirmation object exists.
            if (_povTreeBtn.activeSelf != (_confirmGo == null)) _povTreeBtn.SetActive(_confirmGo == null);
            RectTransform brt = (RectTransform)_povTreeBtn.transform;
            // Height is clamped to 22–30 and width scaled to keep the ratio: a 200 × 40 button
            // becomes 150 × 30 and sits at y + 32.
            float h = Mathf.Clamp(brt.sizeDelta.y, 22f, 30f);
            brt.sizeDelta = new Vector2(brt.sizeDelta.x * h / Mathf.Max(1f, brt.sizeDelta.y), h);
            brt.anchoredPosition = new Vector2(x, y + 2f + h);
        }

        void BuildWindow()
        {
            // Builds the window only once; the canvas is left inactive until the window is shown.
            if (_root != null) return;
            _root = new GameObject("EternalSkillTreeCanvas");
            _root.transform.SetParent(transform, false);
            Canvas c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 32060;
            _scaler = _root.AddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // Constant pixel size scaled to the screen height against 1080, with a minimum of 0.6:
            // 720 rows give about 0.67, and 540 rows give 0.6.
            _scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
            _root.AddComponent<GraphicRaycaster>();
            _root.SetActive(false);

            GameObject win = new GameObject("Window", typeof(RectTransform), typeof(Image));
            win.transform.SetParent(_root.transform, false);
            _window = (RectTransform)win.transform;
            _window.anchorMin = Vector2.zero; _window.anchorMax = Vector2.one;
            _window.pivot = new Vector2(0.5f, 0.5f);
            _window.offsetMin = _window.offsetMax = Vector2.zero;
            LoadArt();
            Image winImg = win.GetComponent<Image>();
            winImg.material = null;
            winImg.sprite = null;
            // The window image is fully transparent and ignores raycasts; it only holds the
            // layout.
            winImg.color = new Color(0, 0, 0, 0);
            winImg.raycastTarget = false;
            if (_bgSprite != null)
            {
                GameObject bg = new GameObject("FullScreenSkillTreeBackground", typeof(RectTransform), typeof(Image), typeof(AspectRatioFitter));
                bg.transform.SetParent(_window, false);
                // The background is moved to the first sibling so it draws behind everything else
                // in the window.
                bg.transform.SetAsFirstSibling();
                RectTransform rt = (RectTransform)bg.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                Image img = bg.GetComponent<Image>();
                _bgImgRt = rt;
                _bgImgRef = img;
                img.sprite = _bgSprite;
                img.color = new Color(0.36f, 0.36f, 0.40f, 1f);
                img.type = Image.Type.Simple;
                img.preserveAspect = true;
                img.raycastTarget = false;
                AspectRatioFitter ar = bg.GetComponent<AspectRatioFitter>();
                // EnvelopeParent with the sprite's aspect ratio makes the picture cover the whole
                // window, cropping the edges rather than stretching.
                ar.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                ar.aspectRatio = _bgSprite.rect.width / Mathf.Max(1f, _bgSprite.rect.height);
            }
            if (_compactBannerSprite != null)
            {
                GameObject banner = new GameObject("EternalCompactBanner", typeof(RectTransform), typeof(Image));
                banner.transform.SetParent(_window, false);
                _bannerRt = (RectTransform)banner.transform;
                _bannerImg = banner.GetComponent<Image>();
                _bannerImg.sprite = _compactBannerSprite;
                _bannerImg.preserveAspect = true;
                _bannerImg.raycastTarget = false;
                try
                {
                    // A nested canvas with override sorting two above the host draws the banner
                    // over the rest of the window; any failure here is ignored.
                    Canvas bannerCanvas = banner.AddComponent<Canvas>();
                    Canvas hostCanvas = _root != null ? _root.GetComponent<Canvas>() : null;
                    bannerCanvas.overrideSorting = true;
                    bannerCanvas.sortingOrder = (hostCanvas != null ? hostCanvas.sortingOrder : 0) + 2;
                }
                catch { }
                LayoutBanner();
            }
            if (_backTex != null)
            {
                GameObject back = new GameObject("LegacyArchBackdrop",
                    typeof(RectTransform), typeof(Image));
                back.transform.SetParent(_window, false);
                _backRt = (RectTransform)back.transform;
                _backRt.anchorMin = _backRt.anchorMax = _backRt.pivot = new Vector2(0.5f, 0.5f);
                _backRt.anchoredPosition = Vector2.zero;
                Image bim = back.GetComponent<Image>();
                bim.sprite = Sprite.Create(_backTex, new Rect(0, 0, _backTex.width, _backTex.height),
                    new Vector2(0.5f, 0.5f), 100f);
                bim.raycastTarget = false;
                bim.preserveAspect = false;
            }
            _titleText = MakeText(_window, "", 20, TextAnchor.MiddleCenter, new Color(0.86f, 0.90f, 0.96f));
            _titleText.gameObject.SetActive(false);
            _statusText = MakeText(_window, "", 12, TextAnchor.MiddleCenter, VikingStyle.Dim);
            // Status and points lines are pinned below the frame edge, spanning the inner width.
            Pin(_statusText.rectTransform, new Vector2(0f, -FrameClear - 31f), new Vector2(WindowWidth - FrameClear * 2f, 22f));
            _pointsText = MakeText(_window, "", 14, TextAnchor.MiddleCenter, VikingStyle.Title);
            Pin(_pointsText.rectTransform, new Vector2(0f, -FrameClear - 53f), new Vector2(WindowWidth - FrameClear * 2f, 24f));
            BuildSearch();
            BuildSheet();
            float top = FrameClear + 40f;
            float innerW = WindowWidth - FrameClear * 2f;
            _tabs.Clear();
            GameObject content = new GameObject("SkillNodes", typeof(RectTransform));
            content.transform.SetParent(_window, false);
            _content = (RectTransform)content.transform;
            _content.anchorMin = _content.anchorMax = _content.pivot = new Vector2(0.5f, 1f);
            // This works out to a y of -(FrameClear + 84), since top already includes FrameClear +
            // 40.
            _content.anchoredPosition = new Vector2(0f, -top - 84f + 40f);
            _content.sizeDelta = new Vector2(innerW, 786f);
            FitContent();
            // FitContent runs before RebuildContent, so the nodes are built into the fitted area.
            RebuildContent();
            // The content panel was added after the search and sheet panels, so these calls raise
            // them and the remaining controls back above it; each later SetAsLastSibling draws on
            // top of the earlier ones.
            if (_searchPanel != null) _searchPanel.SetAsLastSibling();
            if (_sheetRt != null) _sheetRt.SetAsLastSibling();
            if (_povNodeLegend != null) _povNodeLegend.transform.SetAsLastSibling();
            if (_bannerRt != null) _bannerRt.SetAsLastSibling();
            RectTransform closeX = VikingStyle.CloseXEternal(_window, () => SetVisible(false), FrameClear - 6f);
            if (closeX != null) closeX.SetAsLastSibling();
            RectTransform gear = TreeSettingsPanel.MakeGear(_window, FrameClear - 6f);
            if (gear != null) gear.SetAsLastSibling();
            RectTransform info = EternalGuide.MakeInfo(_window, FrameClear - 6f);
            if (info != null) info.SetAsLastSibling();
        }
    }
}
