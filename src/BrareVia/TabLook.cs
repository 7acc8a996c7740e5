/*
 * Restyles inventory buttons and tabs from one config choice, and separately draws coloured mist
 * behind the skill tree. Init binds Window/TabSkin and must run before any TabLook acts, since
 * LateUpdate does nothing while Style is null. Each TabLook saves its Image's own look in Awake,
 * then in LateUpdate reapplies a style only when the value differs from the one last shown.
 * Eternal restores that saved look and shows the rune children, Game uses the game's craft-button
 * sprite, and a button-skin name uses the Skins picture. TreeClouds builds one noise sprite shared
 * by every cloud, tints it per class and can add a Drift component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace BrareVia
{
internal sealed class TabLook : MonoBehaviour
{
    internal static ConfigEntry<string> Style;
    static Sprite _game;
    static float _gameLook;
    readonly List<GameObject> _marks = new List<GameObject>();
    Image _img;
    Sprite _sprite;
    Color _color;
    Image.Type _type;
    string _shown;
    public static void Init(ConfigFile cfg)
    {
        // An old Menu/TabSkin value holding a "Button-skin" name becomes "Metal".
        try
        {
            // OrphanedEntries is read by reflection. Any failure here is swallowed, so the setting
            // below is still bound.
            var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;
            var od = new ConfigDefinition("Menu", "TabSkin");
            if (orphans != null && orphans.Contains(od) && orphans[od] is string s &&
                s.Trim().StartsWith("Button-skin", StringComparison.OrdinalIgnoreCase))
                orphans[od] = "Metal";
        }
        catch { }
        Skins.Renumber(cfg, "Menu", "TabSkin", "Button-skin ", "Eternal");
        // The accepted values come from Names(), so the list tracks whatever button skins Skins
        // reports.
        Style = cfg.Bind("Window", "TabSkin", "Eternal",
            new ConfigDescription(EternalLocalization.ConfigText("The mod's buttons under the inventory (Store all, Vault, Pouch, Settings) and the four tabs on its right (Delete, armour, weight): Eternal (dark blue with runes), Game (the game's own button), or Metal (the button skin). Also in Window settings."),
                new AcceptableValueList<string>(Names())));
        // A change only schedules a refresh; each TabLook notices it on its own, because the new
        // value no longer matches _shown.
        Style.SettingChanged += (s, e) => InventoryLook.RefreshSoon();
    }
    /// <summary>
    /// The comparison ignores case, and it is false before Init has bound Style.
    /// </summary>
    internal static bool IsGame => Style != null && string.Equals(Style.Value, "Game", StringComparison.OrdinalIgnoreCase);
    // The chosen button skin's picture, or null when no button skin is chosen.
    internal static Sprite Picture()
    {
        if (Style == null || !Skins.IsButtonName(Style.Value)) return null;
        return Skins.Get(Style.Value, true);
    }
    internal static string[] Names()
    {
        var names = new List<string> { "Eternal", "Game" };
        // A skin named exactly "Game" is dropped so that it is not listed twice; this check is
        // case-sensitive.
        names.AddRange(Skins.ButtonNames().Where(n => n != "Game"));
        return names.ToArray();
    }
    // Sprite of the game's own button on the inventory panel (the craft button's background).
    internal static Sprite GameButton()
    {
        // Once found, the sprite is cached for good. While it is missing, a new search runs only
        // after _gameLook has passed, so a failed lookup is not repeated every frame.
        if (_game != null || Time.unscaledTime < _gameLook) return _game;
        _gameLook = Time.unscaledTime + Jit.Of(5f);
        try
        {
            var gui = InventoryGui.instance;
            // m_craftButton is read through Fast.Field, and the search stops early if there is no
            // inventory yet.
            var craft = gui != null ? Fast.Field<Button>(gui, "m_craftButton") : null;
            // targetGraphic is preferred; failing that, the button's own Image is used.
            var img = craft != null ? (craft.targetGraphic as Image) ?? craft.GetComponent<Image>() : null;
            _game = img != null ? ButtonSkin.FirstSprite(img) : null;
            if (_game == null)
                _game = SlowLog.Time("button sprite search", () => Resources.FindObjectsOfTypeAll<Sprite>()).FirstOrDefault(x => x != null && (x.name == "button" || x.name == "Button"));
        }
        catch { }
        return _game;
    }
    void Awake()
    {
        // The original sprite, colour and type are what Eternal restores later. Without an Image,
        // LateUpdate never does anything.
        _img = GetComponent<Image>();
        if (_img != null)
        {
            _sprite = _img.sprite; _color = _img.color; _type = _img.type;
        }
        // The rune marks are children, hidden by the Game button.
        foreach (Transform c in transform)
            if (c.name == "Runes" || c.name == "Line") _marks.Add(c.gameObject);
    }
    void LateUpdate()
    {
        if (_img == null || Style == null) return;
        var name = Style.Value;
        // _shown starts null, so the first frame always applies a style. The match is exact, so a
        // value that differs only in case is applied again.
        if (name == _shown) return;
        Sprite pic = null;
        bool game = false, eternal = false;
        if (string.Equals(name, "Game", StringComparison.OrdinalIgnoreCase))
        {
            pic = GameButton();
            game = true;
            // The game's button can arrive after this object is built. Wait for it rather than fall through to Eternal.
            if (pic == null) return;
        }
        else if (Skins.IsButtonName(name)) pic = Skins.Get(name, true);
        // Eternal also covers an unknown name and a button skin whose picture is null.
        if (pic == null && !game) eternal = true;
        // This is not reached while Game is waiting, so the check is retried on later frames.
        _shown = name;
        if (eternal)
        {
            _img.sprite = _sprite;
            _img.color = _color;
            _img.type = _type;
            foreach (var m in _marks) if (m != null) m.SetActive(true);
            return;
        }
        _img.sprite = pic;
        // Only the game's sprite, and only when it has borders, is drawn sliced; skin pictures are
        // drawn Simple.
        _img.type = game && pic.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        // White leaves the sprite's own colours untouched.
        _img.color = Color.white;
        // The marks are hidden for Game and shown for a button skin.
        foreach (var m in _marks) if (m != null && m.name == "Runes") m.SetActive(!game);
        foreach (var m in _marks) if (m != null && m.name == "Line") m.SetActive(!game);
    }
}
internal static class TreeClouds
{
    internal static ConfigEntry<bool> Enabled, Drifting;
    internal static ConfigEntry<float> Strength;
    static Sprite _puff;
    /// <summary>
    /// This is indexed by the cls passed to Add, so only 0, 1 and 2 are valid.
    /// </summary>
    internal static readonly Color[] ClassColour =
    {
        new Color(0.25f, 0.55f, 1f),   // Mage: blue
        new Color(0.3f, 0.9f, 0.35f),  // Ranger: green
        new Color(1f, 0.28f, 0.2f)     // Warrior: red
    };
    internal static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("SkillTree", "ClassClouds", true, EternalLocalization.ConfigText("A faint drifting mist over each archetype's part of the skill tree: blue Mage, green Ranger, red Warrior."));
        // Off by default: moving the mist makes the whole skill tree window redraw every frame while it is open.
        Drifting = cfg.Bind("SkillTree", "ClassCloudsDrift", false, EternalLocalization.ConfigText("The mist slowly drifts and turns. Off by default: moving it makes the whole skill tree window redraw every frame, which can drop the frame rate to a few fps."));
        Strength = cfg.Bind("SkillTree", "ClassCloudStrength", 0.12f, new ConfigDescription(EternalLocalization.ConfigText("How strong the mist is (0.05 barely visible, 0.3 plain)."), new AcceptableValueRange<float>(0.02f, 0.5f)));
    }
    static Sprite Puff()
    {
        // The texture is made once and shared by all clouds.
        if (_puff != null) return _puff;
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        // The fixed seed gives the same noise offsets, and so the same puff, on every run.
        var rng = new System.Random(7);
        float ox = (float)rng.NextDouble() * 50, oy = (float)rng.NextDouble() * 50;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Each pixel centre maps to -1..1 and d is its distance from the middle. edge
                // falls from 1 at the middle to 0 at d ≥ 1, so the corners stay clear, and it is
                // then smoothstepped.
                float nx = (x + 0.5f) / 128f * 2 - 1, ny = (y + 0.5f) / 128f * 2 - 1;
                float d = Mathf.Sqrt(nx * nx + ny * ny);
                float edge = Mathf.Clamp01(1f - d);
                edge = edge * edge * (3 - 2 * edge);
                // Two octaves of perlin, so the edge is ragged and the inside patchy rather than a soft circle.
                float n = Mathf.PerlinNoise(ox + x * 0.06f, oy + y * 0.06f) * 0.6f +
                          Mathf.PerlinNoise(ox + x * 0.16f, oy + y * 0.16f) * 0.4f;
                // Noise scales the falloff. With n = 0.5 the factor is 0.35 + 0.55 = 0.9, so a
                // pixel at the centre gets alpha ≈ 0.9.
                float a = Mathf.Clamp01(edge * (0.35f + n * 1.1f));
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        t.Apply();
        // The pivot is centred at 100 pixels per unit, and the size comes from sizeDelta.
        _puff = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        return _puff;
    }
    internal static void Add(Transform layer, int cls, Vector2 centre, float radius)
    {
        var go = new GameObject("ClassCloud" + cls, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(layer, false);
        var img = go.GetComponent<Image>();
        img.sprite = Puff();
        Color c = ClassColour[cls];
        // Strength is read once at creation, so a later change only affects clouds made
        // afterwards.
        img.color = new Color(c.r, c.g, c.b, Strength.Value);
        // The mist never takes a click from the nodes over it.
        img.raycastTarget = false;
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = centre;
        // sizeDelta is the diameter, so the cloud spans radius on each side of centre.
        rt.sizeDelta = new Vector2(radius * 2f, radius * 2f);
        // Drifting is also read only when a cloud is created.
        if (!Drifting.Value) return;
        // Each class drifts a tenth of its radius, out of step with the others, and every other one turns the other way.
        var d = go.AddComponent<Drift>();
        // For example, cls 1 gets phase 2.1 and spin -1.5, while cls 0 and 2 get +1.5.
        d.Home = centre; d.Reach = radius * 0.1f; d.Phase = cls * 2.1f; d.Spin = cls % 2 == 0 ? 1.5f : -1.5f;
    }
    internal sealed class Drift : MonoBehaviour
    {
        internal Vector2 Home;
        internal float Reach, Phase, Spin;
        void Update()
        {
            // Unscaled time keeps the drift going when the time scale is zero. x and y use
            // different rates, so the path does not close into a circle.
            float t = Time.unscaledTime * 0.18f + Phase;
            ((RectTransform)transform).anchoredPosition = Home + new Vector2(Mathf.Sin(t), Mathf.Cos(t * 0.8f)) * Reach;
            // The angle grows by Spin degrees each second.
            transform.localRotation = Quaternion.Euler(0, 0, Time.unscaledTime * Spin);
        }
    }
}
}
