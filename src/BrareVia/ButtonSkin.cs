/*
 * Re-skins the pop-up windows' buttons, tick boxes and text boxes with a generated look and can
 * undo all of it. Skin walks the active selectables under a root, drops those it must not touch,
 * records each one's original state in _done (and an image's pre-mod look in _first), then puts
 * the chosen picture on the image, adds a frame sprite built from the picture's average colour,
 * and adds hover and label colouring through Dress and SkinHover. RestoreAll undoes everything
 * recorded and empties _done and _imgs; both settings call it on change, so the next Skin call
 * applies the new choice. Init binds the settings Skin reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrareVia
{
    // The buttons, tick boxes and text boxes of the windows that pop up are re-skinned with
    // the chosen button picture (or left the game's when the style is "Game"). A button with
    // nothing on it (round buttons, the close X) is left alone. A labelled button wears the
    // picture; a border made from the picture's colours goes on a separate frame over it.
    // Everything is put back when a setting changes.
    internal static class ButtonSkin
    {
        /// <summary>
        /// The chosen skin name; the value "Game" in any letter case turns skinning off through On.
        /// </summary>
        internal static ConfigEntry<string> Style;

        // The thin border laid over it, same colour as the picture's ring.
        internal static ConfigEntry<bool> Border;

        /// <summary>
        /// Unscaled time after which _never is next cleared of destroyed selectables; each clearing
        /// moves it 30 seconds ahead.
        /// </summary>
        private static float _neverPruneAt;

        /// <summary>
        /// True unless Style is "Game", ignoring case; before Init binds Style it counts as on.
        /// </summary>
        internal static bool On
        {
            get { return Style == null || !string.Equals(Style.Value, "Game", StringComparison.OrdinalIgnoreCase); }
        }

        // The picture while the skinning is on, else null.
        internal static Sprite Picture()
        {
            if (!On) return null;
            return Skins.Get(Style != null ? Style.Value : "Game", true);
        }

        /// <summary>
        /// Everything needed to put one selectable back: its image's look, its transition, colour
        /// block, sprite state and target graphic, plus what was added (destroyed on restore) and
        /// each label's earlier colour. For a second button sharing an already-skinned image, Img
        /// stays null and only the selectable's own settings are kept.
        /// </summary>
        private sealed class Orig
        {
            public Image Img;
            public Sprite Sprite;
            public Image.Type Type;
            public Color Color;
            public Material Material;
            public Selectable.Transition Transition;
            public ColorBlock Colors;
            public SpriteState Sprites;
            public Graphic Target;
            public List<Image> Hidden;          // decoration turned off, for picture pieces
            public GameObject Added;            // a new Image drawn over a finished picture
            public Mask AddedMask;              // a mask added under it (for a tick circle)
            public GameObject Frame;            // the square's border, over the picture
            /// <summary>
            /// Components and objects added by Dress (SkinHover, Outline, line objects, Shadow);
            /// RestoreAll destroys each one.
            /// </summary>
            public List<UnityEngine.Object> Extra = new List<UnityEngine.Object>();
            public List<KeyValuePair<Graphic, Color>> Texts = new List<KeyValuePair<Graphic, Color>>();
        }

        /// <summary>
        /// Each selectable handled so far, keyed to its saved state; Skin skips any already here,
        /// so calling Skin again on the same root adds nothing twice.
        /// </summary>
        private static readonly Dictionary<Selectable, Orig> _done = new Dictionary<Selectable, Orig>();

        // Buttons looked at once and left the game's own picture, for good.
        private static readonly HashSet<Selectable> _never = new HashSet<Selectable>();

        // Corner readings, reused (no garbage).
        private static readonly Vector3[] _c4 = new Vector3[4];

        // An image already skinned (two buttons may share one).
        private static readonly HashSet<Image> _imgs = new HashSet<Image>();

        // What a picture's own image looked like before it got ours (the border's colour is
        // worked out from it, and a picture shared by two buttons counts as having one
        // border -- no second, inset border under the same ring).
        private struct First
        {
            public Sprite Sprite;
            public Image.Type Type;
            public Color Color;
            public Material Material;
        }
        /// <summary>
        /// Holds only images whose sprite was not one of the mod's when first seen, and RestoreAll
        /// keeps it (dropping only destroyed keys), so a later restore still reaches the game's own
        /// look rather than a leftover mod sprite.
        /// </summary>
        private static readonly Dictionary<Image, First> _first = new Dictionary<Image, First>();

        // Names of the inventory's tabs and buttons that are left alone.
        private static readonly Regex TabName = new Regex(
            "armor|armour|weight|purse|trash|delete|coin|gold", RegexOptions.IgnoreCase);
        /// <summary>
        /// Binds the two Window settings, folds in the older Menu option once, and hooks both
        /// settings' changes to RestoreAll. The Style default is the first name from
        /// Skins.ButtonNames, and only those names are accepted.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Skins.Renumber(cfg, "Menu", "ButtonSkin", "Button-skin ", "Game");
            Style = cfg.Bind("Window", "ButtonSkin", Skins.ButtonNames()[0],
                new ConfigDescription(EternalLocalization.ConfigText(
                    "What the buttons in the windows that pop up wear (the inventory, the pause menu and its windows, the game's settings, the start screen's windows, the mod's windows; not the main menu): Metal (scratched steel), or Game (their own look). Also in Window settings."),
                    new AcceptableValueList<string>(Skins.ButtonNames())));
            // The old option (present only in an installed config file) -- honoured once.
            try
            {
                // The orphaned-entry table is read by reflection through Traverse; any exception
                // in this block is swallowed, so if it cannot be read the old option is simply
                // ignored.
                var old = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary;
                var oldKey = new ConfigDefinition("Menu", "GunmetalButtons");
                if (old != null && old.Contains(oldKey))
                {
                    // Only a stored "false" switches to Game; any other stored value keeps the
                    // bound value. Either way the old key is removed and the file saved, so this
                    // runs once.
                    if (string.Equals(old[oldKey] as string, "false", StringComparison.OrdinalIgnoreCase))
                        Style.Value = "Game";
                    old.Remove(oldKey);
                    cfg.Save();
                }
            }
            catch { }
            Border = cfg.Bind("Window", "ButtonBorder", true,
                EternalLocalization.ConfigText("A thin border around skinned buttons, tick circles and text boxes, in the colours of the button skin. Also in Window settings."));
            // Restoring only unskins; the new border choice shows on the next Skin call.
            Border.SettingChanged += delegate { RestoreAll(); };
            Style.SettingChanged += delegate { RestoreAll(); InventoryLook.RefreshSoon(); };
        }

        // A button with nothing on it (no label, no icon)... the round buttons and the close X.
        private static bool IconOnly(Selectable sel, Image img)
        {
            // True when the image is a borderless sprite of near-square shape (width over height
            // between 0.70 and 1.45; a 40x32 image gives 1.25), or when no other graphic under the
            // button is text or a visible sprite image (alpha above 0.05).
            Rect r = img.rectTransform.rect;
            if (img.sprite != null && img.sprite.border == Vector4.zero
                && r.height > 0f)
            {
                float a = r.width / r.height;
                if (a > 0.70f && a < 1.45f) return true;
            }
            foreach (Graphic g in sel.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null || g == img) continue;
                if (IsText(g)) return false;
                Image im = g as Image;
                if (im != null && im.enabled && im.sprite != null && im.color.a > 0.05f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A near-square sprite button holding a visible sprite image smaller than 90% of its own
        /// area: a 40x40 frame (1600) with a 32x32 icon (1024, under 1440) counts. Skin then skins
        /// it even though IconOnly or SquareWithoutLabel would have left it.
        /// </summary>
        private static bool FramedIcon(Selectable sel, Image img)
        {
            Rect r = img.rectTransform.rect;
            if (r.height <= 0f || img.sprite == null) return false;
            float a = r.width / r.height;
            if (a < 0.70f || a > 1.45f) return false;
            float all = r.width * r.height;
            foreach (Image o in sel.GetComponentsInChildren<Image>(false))
            {
                if (o == null || o == img || !o.enabled || o.sprite == null || o.color.a < 0.05f) continue;
                Rect r2 = o.rectTransform.rect;
                if (r2.width * r2.height < all * 0.9f) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by the type's or its direct base type's name containing "InputField", so the
        /// TextMeshPro field counts without a reference to that library.
        /// </summary>
        private static bool IsInput(Selectable sel)
        {
            return sel is InputField
                || sel.GetType().Name.IndexOf("InputField", StringComparison.Ordinal) >= 0
                || (sel.GetType().BaseType != null && sel.GetType().BaseType.Name.IndexOf("InputField", StringComparison.Ordinal) >= 0);
        }

        // The text box's placeholder, if it has one.
        private static Graphic Placeholder(Selectable sel)
        {
            InputField field = sel as InputField;
            if (field != null) return field.placeholder;
            try { return sel.GetType().GetProperty("placeholder")?.GetValue(sel, null) as Graphic; }
            catch { return null; }
        }

        // A TextMeshPro label drawn in its plain colour: no vertex gradient, colour tags
        // overridden, a white face.
        internal static void Plain(Graphic g)
        {
            // A UI Text is left as it is. Each property is found by reflection and set only when
            // it differs; the face colour keeps its own alpha. A missing property is skipped, and
            // any exception is swallowed.
            if (g == null || g is Text) return;
            try
            {
                Type type = g.GetType();
                object v;
                PropertyInfo gradient = type.GetProperty("enableVertexGradient");
                if (gradient != null && (v = gradient.GetValue(g, null)) is bool && (bool)v)
                    gradient.SetValue(g, false, null);
                PropertyInfo tags = type.GetProperty("overrideColorTags");
                if (tags != null && (v = tags.GetValue(g, null)) is bool && !(bool)v)
                    tags.SetValue(g, true, null);
                PropertyInfo face = type.GetProperty("faceColor");
                if (face != null && (v = face.GetValue(g, null)) is Color32)
                {
                    Color32 f = (Color32)v;
                    if (f.r != 255 || f.g != 255 || f.b != 255)
                        face.SetValue(g, new Color32(255, 255, 255, f.a), null);
                }
            }
            catch { }
        }

        // A button inside this character's inventory (not a storage's) whose name, or a
        // parent's, names one of its tabs.
        private static bool IsInventoryTab(Selectable sel)
        {
            // Walks up from the selectable itself to the inventory's root, testing each name
            // against TabName, so a match anywhere on that path counts.
            InventoryGui inv = InventoryGui.instance;
            if (inv == null || !sel.transform.IsChildOf(inv.transform)) return false;
            if (inv.m_container != null && sel.transform.IsChildOf(inv.m_container)) return false;   // the storage's, not this character's
            for (Transform t = sel.transform; t != null && t != inv.transform; t = t.parent)
                if (TabName.IsMatch(t.name)) return true;
            return false;
        }

        /// <summary>
        /// Adds the hover behaviour and label colouring to a skinned selectable. A selectable with
        /// RuneHover gets none of this, not even the label recolouring. A toggle's hover tints its
        /// frame ring; any other gets an Outline on its image and, when the image is at least 20
        /// tall, lines from VikingStyle.Lines. Every added object goes to o.Extra and every label's
        /// earlier colour to o.Texts, so RestoreAll can undo them.
        /// </summary>
        private static void Dress(Selectable sel, Image img, Orig o)
        {
            if (sel.GetComponent<RuneHover>() != null) return;       // it has its own hover
            SkinHover hover = sel.gameObject.AddComponent<SkinHover>();
            o.Extra.Add(hover);
            if (sel is Toggle)
            {
                hover.Ring = o.Frame != null ? o.Frame.GetComponent<Image>() : null;   // the border's colour
            }
            else
            {
                Outline border = img.gameObject.AddComponent<Outline>();
                border.effectColor = VikingStyle.BorderIdle;
                border.effectDistance = new Vector2(1.5f, -1.5f);
                border.useGraphicAlpha = false;
                o.Extra.Add(border);
                hover.Border = border;
                if (img.rectTransform.rect.height >= 20f)
                {
                    List<GameObject> lines = new List<GameObject>();
                    VikingStyle.Lines(img.transform, Border == null || Border.Value ? 6f : 3f,
                        new Color(0.35f, 0.6f, 1f, 0.3f), 1f, lines);
                    foreach (GameObject l in lines)
                    {
                        Image li = l.GetComponent<Image>();
                        // The lines lie over the button, so they must not catch the pointer meant
                        // for it.
                        if (li != null) li.raycastTarget = false;
                        o.Extra.Add(l);
                    }
                }
            }
            List<Graphic> labels = new List<Graphic>();
            List<Color> idle = new List<Color>();
            foreach (Graphic g in sel.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null || !IsText(g)) continue;
                o.Texts.Add(new KeyValuePair<Graphic, Color>(g, g.color));
                bool prompt = Placeholder(sel) == g;
                // The placeholder is dimmed to alpha 0.55; other labels keep their own alpha with
                // the LabelIdle colour.
                Color fit = LabelIdle; fit.a = prompt ? 0.55f : g.color.a;
                g.color = fit; Plain(g);
                labels.Add(g); idle.Add(fit);
                // A shadow is added only to a UI Text that has none; an existing one is left and
                // not recorded.
                if (g is Text && g.GetComponent<Shadow>() == null)
                {
                    Shadow shadow = g.gameObject.AddComponent<Shadow>();
                    shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
                    o.Extra.Add(shadow);
                }
            }
            hover.Labels = labels.ToArray(); hover.LabelIdle = idle.ToArray();
        }

        /// <summary>
        /// The sprite the image wore before the mod's, when recorded; otherwise its current sprite,
        /// or null if that is one of the mod's.
        /// </summary>
        internal static Sprite FirstSprite(Image img)
        {
            if (img == null) return null;
            First f;
            if (_first.TryGetValue(img, out f)) return f.Sprite;
            return Ours(img.sprite) ? null : img.sprite;
        }

        /// <summary>
        /// Returns the recorded first look, or the current one. The current look is stored only
        /// when its sprite is not the mod's, so a mod sprite never becomes the remembered original.
        /// </summary>
        private static First FirstLook(Image img)
        {
            First f;
            if (_first.TryGetValue(img, out f)) return f;
            f = new First { Sprite = img.sprite, Type = img.type, Color = img.color, Material = img.material };
            if (!Ours(img.sprite))
            {
                _first[img] = f;
            }
            return f;
        }
        /// <summary>
        /// Buttons under skip and any selectable under leave are passed over. Nothing happens when
        /// skinning is off or Skins.Get gives no picture.
        /// </summary>
        internal static void Skin(Transform root, Transform skip = null, Transform leave = null)
        {
            if (root == null || !On) return;
            Sprite pic = Skins.Get(Style != null ? Style.Value : "Game", true);
            if (pic == null) return;
            // Destroyed selectables compare equal to null in Unity, so every 30 seconds of
            // unscaled time those are dropped from _never.
            if (Time.unscaledTime >= _neverPruneAt) { _neverPruneAt = Time.unscaledTime + 30f;
                _never.RemoveWhere(delegate (Selectable x) { return x == null; }); }
            // Inactive selectables are not collected; they are picked up by a later call once
            // active.
            foreach (Selectable sel in root.GetComponentsInChildren<Selectable>(false))
            {
                if (sel == null || _done.ContainsKey(sel) || _never.Contains(sel)) continue;
                if (!(sel is Button) && !(sel is Toggle) && !IsInput(sel)) continue;
                if (skip != null && sel is Button && sel.transform.IsChildOf(skip)) continue;
                if (leave != null && sel.transform.IsChildOf(leave)) continue;
                if (sel.name.IndexOf("Swatch", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // These three kinds go into _never and are passed over on every later call too.
                if (sel.GetComponent<TabLook>() != null) { _never.Add(sel); continue; }
                if (IsInventoryTab(sel)) { _never.Add(sel); continue; }
                if (sel.GetComponentInParent<InventoryGrid>() != null) { _never.Add(sel); continue; }
                Image img = sel.targetGraphic as Image ?? sel.GetComponent<Image>();
                if (img == null) continue;
                Toggle tog = sel as Toggle;
                // The toggle's tick graphic is its target, not the box, so there is no box to
                // skin.
                if (tog != null && img == tog.graphic) continue;                                    // the tick circle is not the box
                if (img.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                bool roundIcon = sel is Button && FramedIcon(sel, img)
                    && sel.GetComponentInParent<InventoryGui>() == null;                             // the inventory's equipment slots and panes keep art
                if (!roundIcon && sel is Button && IconOnly(sel, img)) continue;                     // a button with nothing on it (round, close X)... no border, no hover
                if (!roundIcon && sel is Button && SquareWithoutLabel(sel, img)) continue;           // a square button that only holds its picture (a pane close X)
                Rect r = img.rectTransform.rect;
                bool box = sel is Toggle;
                // Toggles need at least 8x8; other controls at least 18 wide and 14 high, in the
                // image's own rect units.
                if (r.width < (box ? 8f : 18f)) continue;
                if (r.height < (box ? 8f : 14f)) continue;
                if (img.color.a < 0.05f || !img.enabled) continue;
                // Corner 0 is bottom left and corner 2 top right. On a 1920x1080 screen, a span
                // over 672 wide or 378 high is passed over.
                Vector3[] c4 = _c4; img.rectTransform.GetWorldCorners(c4);
                float wWorld = Mathf.Abs(c4[2].x - c4[0].x), hWorld = Mathf.Abs(c4[2].y - c4[0].y);
                if (wWorld > Screen.width * 0.35f || hWorld > Screen.height * 0.35f) continue;       // too big for a button (a background's border box etc)
                // Two buttons can share one picture: it is skinned once, the second button
                // only keeps its own settings to be put back.
                if (_imgs.Contains(img))
                {
                    // Neither the image nor Dress is applied here, so this button keeps its own
                    // transition and colours; only its settings are recorded for RestoreAll.
                    _done[sel] = new Orig { Img = null, Transition = sel.transition, Colors = sel.colors, Sprites = sel.spriteState, Target = sel.targetGraphic };
                    continue;
                }
                _imgs.Add(img);
                First saved = FirstLook(img);
                // The image fields come from the first look, so a restore brings back the earlier
                // look even if the image wore a mod sprite now.
                Orig o = new Orig { Img = img, Sprite = saved.Sprite, Type = saved.Type, Color = saved.Color, Material = saved.Material,
                    Transition = sel.transition, Colors = sel.colors, Sprites = sel.spriteState, Target = sel.targetGraphic };
                _done[sel] = o;
                Graphic tint = img;
                if (sel is Toggle)
                {
                    // The tick box: its own graphic is hidden behind a mask and the picture
                    // goes in a child, clipped to the box.
                    img.color = Color.white;
                    img.material = null;
                    // A mask is added only when missing and recorded in AddedMask, so RestoreAll
                    // removes only the one added here.
                    Mask msk = img.GetComponent<Mask>();
                    if (msk == null) { msk = img.gameObject.AddComponent<Mask>(); o.AddedMask = msk; }
                    msk.showMaskGraphic = false;
                    GameObject pic2 = new GameObject("ED_skin", typeof(RectTransform), typeof(Image));
                    pic2.transform.SetParent(img.transform, false);
                    // First sibling keeps the tick and other children drawn above the picture.
                    pic2.transform.SetAsFirstSibling();
                    RectTransform prt = (RectTransform)pic2.transform;
                    prt.anchorMin = Vector2.zero; prt.anchorMax = Vector2.one; prt.offsetMin = prt.offsetMax = Vector2.zero;
                    Image timg = pic2.GetComponent<Image>();
                    timg.sprite = pic; timg.type = Image.Type.Simple; timg.raycastTarget = false; timg.color = Color.white;
                    o.Added = pic2;
                    // Sibling index 1 puts the ring just after the picture child, under the rest.
                    if (Border == null || Border.Value) o.Frame = AddFrame(img.transform, FrameSprite(pic, true), Image.Type.Simple, 1);
                    tint = timg;
                    // The tint now goes to the picture child, since the box graphic itself is
                    // hidden by the mask.
                    sel.targetGraphic = timg;
                }
                else
                {
                    // Other large framed images on the button are turned off, so the picture
                    // shows through alone.
                    foreach (Image other in sel.GetComponentsInChildren<Image>(false))
                    {
                        // Skipped: tick, hidden or faint images, icons, scrollbar parts, highlight
                        // and state images, and sprites with no slice border.
                        if (other == null || other == img || other == (tog != null ? tog.graphic : null) || !other.enabled
                            || other.color.a < 0.05f || other.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0
                            || other.GetComponentInParent<Scrollbar>() != null
                            || Regex.IsMatch(other.name, "select|highlight|focus|hover|chosen|active", RegexOptions.IgnoreCase)
                            || other.sprite == null || other.sprite.border == Vector4.zero) continue;
                        Rect ro = other.rectTransform.rect;
                        // Only images covering at least half the main image's area are turned off;
                        // for a 100x30 main image, anything under 1500 stays.
                        if (ro.width * ro.height < r.width * r.height * 0.5f) continue;
                        other.enabled = false;
                        (o.Hidden ?? (o.Hidden = new List<Image>())).Add(other);
                    }
                    img.sprite = pic; img.type = Image.Type.Simple; img.material = null; img.color = Color.white;
                    // The frame is sliced with its centre left empty, and goes last so it draws
                    // over the labels.
                    if (Border == null || Border.Value) o.Frame = AddFrame(img.transform, FrameSprite(pic, false), Image.Type.Sliced, -1);   // over the picture
                }
                Dress(sel, img, o);
                // The selectable is switched to colour tint on the picture (or, for a toggle, the
                // picture child), whatever transition it used before.
                sel.transition = Selectable.Transition.ColorTint;
                ColorBlock cb = sel.colors;
                cb.normalColor = new Color(0.90f, 0.90f, 0.92f, 1f);
                cb.highlightedColor = new Color(1.25f, 1.20f, 1.10f, 1f);
                cb.selectedColor = cb.normalColor;                           // a held button goes back to normal
                cb.pressedColor = new Color(0.65f, 0.65f, 0.68f, 1f);
                cb.disabledColor = new Color(0.50f, 0.50f, 0.52f, 1f);
                cb.colorMultiplier = 1f;
                cb.fadeDuration = 0.08f;
                sel.colors = cb;
                // Zero duration applies the normal tint at once, instead of on the next state
                // change.
                if (tint != null) tint.CrossFadeColor(cb.normalColor, 0f, true, true);   // the colours apply now
            }
        }

        // A sprite that is one of the mod's pictures or frames.
        private static bool Ours(Sprite pic)
        {
            return pic != null && (Skins.IsOne(pic) || pic.name.StartsWith("ED_frame_", StringComparison.Ordinal));
        }

        // A squarish button with no visible text on it.
        private static bool SquareWithoutLabel(Selectable sel, Image img)
        {
            Rect r = img.rectTransform.rect;
            if (r.height <= 0f) return false;
            float a = r.width / r.height;
            if (a < 0.70f || a > 1.45f) return false;
            foreach (Graphic g in sel.GetComponentsInChildren<Graphic>(false))
            {
                if (g == null || !IsText(g) || !g.enabled || g.color.a < 0.1f) continue;
                string text = (g as Text) != null ? (g as Text).text : null;
                if (text == null)
                {
                    try { text = g.GetType().GetProperty("text")?.GetValue(g, null) as string; } catch { }
                }
                if (!string.IsNullOrWhiteSpace(text)) return false;
            }
            return true;
        }

        // A frame the size of the button, stretched over its picture, at the given sibling
        // place (-1: last, over the labels).
        private static GameObject AddFrame(Transform parent, Sprite sp, Image.Type type, int sibling)
        {
            if (sp == null) return null;
            GameObject f = new GameObject("ED_frame", typeof(RectTransform), typeof(Image));
            f.transform.SetParent(parent, false);
            if (sibling < 0) f.transform.SetAsLastSibling(); else f.transform.SetSiblingIndex(Mathf.Min(sibling, parent.childCount - 1));
            RectTransform rt = (RectTransform)f.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image fi = f.GetComponent<Image>();
            fi.sprite = sp; fi.type = type; fi.raycastTarget = false; fi.color = Color.white;
            if (type == Image.Type.Sliced) fi.fillCenter = false;
            return f;
        }

        // The picture's average colour, from a coarse mip. If the texture is not readable
        // the metal's own tone is used.
        private static Color Average(Sprite pic)
        {
            try
            {
                Texture2D tex = pic.texture;
                Color32[] cs = tex.GetPixels32(Mathf.Min(4, tex.mipmapCount - 1));
                double r = 0, g = 0, b = 0;
                foreach (Color32 c in cs) { r += c.r; g += c.g; b += c.b; }
                int n = Mathf.Max(1, cs.Length);
                return new Color((float)(r / n / 255), (float)(g / n / 255), (float)(b / n / 255), 1f);
            }
            catch { return new Color(0.55f, 0.55f, 0.57f, 1f); }  // Metal's own mid tone
        }
        /// <summary>
        /// Frames cached by picture name plus "_ring" or "_box"; an entry is rebuilt only if its
        /// sprite was destroyed.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _frames = new Dictionary<string, Sprite>();

        // The border's own look, in shades of the picture's colour: a sliced square band
        // (dark rim, light edge, darker edge, a faint shadow) or a round ring of the same.
        private static Sprite FrameSprite(Sprite pic, bool ring)
        {
            string key = pic.name + (ring ? "_ring" : "_box");
            Sprite s;
            if (_frames.TryGetValue(key, out s) && s != null) return s;
            Color a = Average(pic);
            Color rim = Color.Lerp(a, Color.black, 0.80f); rim.a = 1f;
            Color hi = Color.Lerp(a, Color.white, 0.55f); hi.a = 1f;
            Color lo = Color.Lerp(a, Color.black, 0.35f); lo.a = 1f;
            Color clear = new Color(0f, 0f, 0f, 0f);
            if (!ring)
            {
                Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        // Distance to the nearest edge: 0-1 rim, 2 light, 3 dark, 4 faint shadow,
                        // and clear further in. A 5-pixel slice border keeps this band at fixed
                        // size while the clear middle stretches.
                        int ring_ = Mathf.Min(Mathf.Min(x, y), Mathf.Min(15 - x, 15 - y));
                        Color c;
                        if (ring_ <= 1) c = rim;
                        else if (ring_ == 2) c = hi;
                        else if (ring_ == 3) c = lo;
                        else if (ring_ == 4) c = new Color(0f, 0f, 0f, 0.35f);
                        else c = clear;
                        // On the light band, pixels in the bottom wedge or the right wedge
                        // (texture y runs upward) take the half shade, so the band reads lit at
                        // the top and left. For (7,2): distance min(7,2,8,13) = 2, and y = 2 is
                        // under 8 and within both limits, so it gets the half shade.
                        if (ring_ == 2 && (y < 8 && y <= x && y <= 15 - x
                                || x > 8 && 15 - x <= y && 15 - x <= 15 - y))
                            c = Color.Lerp(hi, lo, 0.5f);
                        tex.SetPixel(x, y, c);
                    }
                }
                tex.Apply();
                s = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0u,
                    SpriteMeshType.FullRect, new Vector4(5f, 5f, 5f, 5f));
            }
            else
            {
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // d is the distance inward from a circle of radius 31.5 around the centre.
                        // For pixel (31,60) the distance is about 28.5, so d is about 3.0, in the
                        // rim band; the upper half of the light band is full light, the lower half
                        // the half shade.
                        float d = 31.5f - Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f));
                        Color c;
                        if (d < 0f) c = clear;
                        else if (d < 4f) c = rim;
                        else if (d < 7f) c = (y > 31.5f) ? hi : Color.Lerp(hi, lo, 0.5f);
                        else if (d < 9f) c = lo;
                        else if (d < 11f) c = new Color(0f, 0f, 0f, 0.25f);
                        else c = clear;
                        // The outermost pixel fades by its d, softening the ring's edge.
                        if (d >= 0f && d < 1f) c.a *= d;
                        tex.SetPixel(x, y, c);
                    }
                }
                tex.Apply();
                s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            }
            // The prefix is what Ours checks to recognise a frame.
            s.name = "ED_frame_" + key;
            _frames[key] = s;
            return s;
        }
        // Bring everything back (on the mod changing a setting).
        private static void RestoreAll()
        {
            foreach (KeyValuePair<Selectable, Orig> kv in _done)
            {
                Selectable sel = kv.Key; Orig o = kv.Value;
                if (sel == null) continue;
                if (o.Added != null) UnityEngine.Object.Destroy(o.Added);
                if (o.Frame != null) UnityEngine.Object.Destroy(o.Frame);
                // Each SkinHover is disabled first: its OnDisable paints labels to idle at once,
                // and the next line then sets their saved colours, so the hover's colours do not
                // stay.
                foreach (UnityEngine.Object x in o.Extra) if (x != null) { SkinHover hv = x as SkinHover; if (hv != null) hv.enabled = false; UnityEngine.Object.Destroy(x); }
                foreach (KeyValuePair<Graphic, Color> t in o.Texts) if (t.Key != null) t.Key.color = t.Value;
                if (o.AddedMask != null) UnityEngine.Object.Destroy(o.AddedMask);
                Image img = o.Img;
                if (img != null)
                {
                    First first;
                    if (_first.TryGetValue(img, out first))
                    {
                        o.Sprite = first.Sprite; o.Type = first.Type; o.Color = first.Color; o.Material = first.Material;
                    }
                    img.sprite = o.Sprite; img.type = o.Type; img.color = o.Color; img.material = o.Material;
                    // The tint the original colour block would show: normal (or disabled, for a
                    // non-interactable selectable) times the multiplier, or white when it did not
                    // tint by colour.
                    Color cur = o.Transition == Selectable.Transition.ColorTint ? o.Colors.normalColor * o.Colors.colorMultiplier : Color.white;
                    if (sel != null && !sel.interactable && o.Transition == Selectable.Transition.ColorTint)
                        cur = o.Colors.disabledColor * o.Colors.colorMultiplier;
                    img.CrossFadeColor(cur, 0f, true, true);
                }
                sel.targetGraphic = o.Target; sel.transition = o.Transition; sel.colors = o.Colors; sel.spriteState = o.Sprites;
                if (o.Hidden != null) foreach (Image h in o.Hidden) if (h != null) h.enabled = true;
            }
            _done.Clear(); _imgs.Clear();
            // A copy is walked, so destroyed keys can be removed from _first during the loop.
            foreach (KeyValuePair<Image, First> r in _first.ToList())
            {
                if (r.Key == null) _first.Remove(r.Key);
                else if (Ours(r.Key.sprite))
                {
                    r.Key.sprite = r.Value.Sprite; r.Key.type = r.Value.Type; r.Key.color = r.Value.Color; r.Key.material = r.Value.Material;
                }
            }
        }

        /// <summary>
        /// Every skinned label's idle colour; LabelLit is where the hover takes it.
        /// </summary>
        internal static readonly Color LabelIdle = VikingStyle.TextCol;        // the shared metal lettering
        internal static readonly Color LabelLit = new Color(0.72f, 0.92f, 1f);      // a little above it

        // A UI Text or a TextMeshPro label.
        private static bool IsText(Graphic g)
        {
            // TextMeshPro is matched by type name, so no reference to that library is needed.
            return g is Text || g.GetType().Name.IndexOf("TextMeshPro", StringComparison.Ordinal) >= 0;
        }

        // The hover look of a skinned button: its border, ring and label colours. It runs
        // late, so a label colour set by something else is put back.
        [DefaultExecutionOrder(32000)]
        internal sealed class SkinHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private static readonly Color RingIdle = new Color(0.78f, 0.90f, 1f, 1f);
            private static readonly Color RingLit = new Color(0.55f, 0.85f, 1.2f, 1f);

            public Outline Border;
            public Image Ring;
            public Graphic[] Labels;
            public Color[] LabelIdle;
            private bool _over;
            /// <summary>
            /// -1 never equals the target, so the first Update paints; OnEnable resets it so a
            /// re-enabled button repaints.
            /// </summary>
            private float _t = -1f;   // -1: not painted yet

            public void OnPointerEnter(PointerEventData e) { _over = true; }
            public void OnPointerExit(PointerEventData e) { _over = false; }

            private void OnEnable() { _t = -1f; }
            /// <summary>
            /// Paints the idle look at once, so a disabled button does not stay lit.
            /// </summary>
            private void OnDisable() { _over = false; _t = 0f; Paint(); }

            // Set once something else changed a label's colour.
            private bool _contested;

            private float _check;   // when a quiet button's labels are looked at next
            private void Update()
            {
                float target = _over ? 1f : 0f;
                if (_t >= 0f && Mathf.Approximately(_t, target))
                {
                    if (Time.unscaledTime < _check) return;
                    _check = Time.unscaledTime + 0.2f;
                    if (Labels != null) for (int i = 0; i < Labels.Length; i++)
                    {
                        Graphic g = Labels[i]; if (g == null) continue;
                        // A settled _t above 0.5 means fully lit, so the lit colour with the
                        // label's own alpha is expected.
                        Color want = LabelIdle[i]; if (_t > 0.5f) { want = LabelLit; want.a = LabelIdle[i].a; }
                        if (g.color != want) { g.color = want; _contested = true; }
                        Plain(g);
                    }
                    return; }
                // Max lifts -1 to 0 before stepping: at 60 fps each step is about 0.133, so a full
                // change takes about 8 frames.
                _t = Mathf.MoveTowards(Mathf.Max(0f, _t), target, Time.unscaledDeltaTime * 8f);
                Paint();
            }

            private void LateUpdate()
            {
                if (!_contested || Labels == null) return;
                float t = Mathf.Max(0f, _t);
                for (int i = 0; i < Labels.Length; i++)
                {
                    Graphic g = Labels[i]; if (g == null) continue;
                    // Despite its name, idle here holds the lit colour with the label's alpha; the
                    // label is held at the blend for the current _t.
                    Color idle = ButtonSkin.LabelLit; idle.a = LabelIdle[i].a;
                    Color want = Color.Lerp(LabelIdle[i], idle, t);
                    if (g.color != want) g.color = want;
                    Plain(g);
                }
            }

            private void Paint()
            {
                float t = Mathf.Max(0f, _t);
                if (Border != null)
                {
                    Border.effectColor = Color.Lerp(VikingStyle.BorderIdle, VikingStyle.BorderLit, t);
                    // The outline's offset grows from 1.5 to 3.5 as the button lights up, with its
                    // colour moving from idle to lit.
                    Border.effectDistance = Vector2.Lerp(new Vector2(1.5f, -1.5f), new Vector2(3.5f, -3.5f), t);
                }
                if (Ring != null) Ring.color = Color.Lerp(RingIdle, RingLit, t);                  // the picture's ring
                if (Labels != null) for (int i = 0; i < Labels.Length; i++) if (Labels[i] != null)
                {
                    Color cold = Color.Lerp(LabelIdle[i], LabelLit, t);
                    cold.a = LabelIdle[i].a;
                    Labels[i].color = cold;
                }
            }
        }
    }
}
