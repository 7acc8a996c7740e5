/*
 * Draws a compass strip at the top of the screen and keeps it pointed with the game camera. The UI
 * is built once, on the first LateUpdate after the local player exists. After that, each
 * LateUpdate hides the strip or shows it, slides the tick marks and letters by their angle from
 * the camera heading, places pooled icons for minimap pins and for the stone target, and writes a
 * distance label. Init must bind the config entries first, because LateUpdateInner does nothing
 * while Enabled is null. Awake stores the instance in _inst so that the static BottomPx can
 * measure the box.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // A compass bar at the top of the screen: the headings sweep past under a fixed pointer as you
    // turn, and the map's pins (bosses, resources, corrupted stones) appear on it at their bearing.
    internal sealed class Compass : MonoBehaviour
    {
        /// <summary>
        /// These stay null until Init binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowPins;
        internal static ConfigEntry<bool> ShowDistance;
        internal static ConfigEntry<float> Width;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> TopOffset;
        internal static ConfigEntry<float> FieldOfView;

        /// <summary>
        /// Height of the box; it is also the width of each direction letter.
        /// </summary>
        private const float H = 40f;

        private Canvas _canvas;
        private CanvasGroup _group;
        private RectTransform _box;
        private RectTransform _strip;
        /// <summary>
        /// Parallel to _markDeg: _marks[i] stands for heading _markDeg[i], giving 24 entries from 0
        /// to 345 in steps of 15.
        /// </summary>
        private readonly List<RectTransform> _marks = new List<RectTransform>();
        private readonly List<float> _markDeg = new List<float>();
        /// <summary>
        /// Pool of pin images filled by Icon; it never shrinks, and entries past the ones used in a
        /// frame are deactivated.
        /// </summary>
        private readonly List<Image> _icons = new List<Image>();
        private Text _dist;
        private Font _font;
        /// <summary>
        /// Set at the very start of Build, so Build runs at most once even if it throws part way
        /// through.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Unscaled time of the next skin refresh, which happens every 0.5 s.
        /// </summary>
        private float _skinAt;
        /// <summary>
        /// Makes the pin-failure warning log only once per instance.
        /// </summary>
        private bool _told;
        /// <summary>
        /// Logs the hidden message once per hidden stretch; it is cleared each frame the compass is
        /// visible.
        /// </summary>
        private bool _toldHidden;
        /// <summary>
        /// The instance whose Awake ran last; BottomPx reads it.
        /// </summary>
        private static Compass _inst;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Window", "Enabled", true, EternalLocalization.ConfigText("A compass at the top of the screen."));
            ShowPins = cfg.Bind("Window", "ShowMapIcons", true, EternalLocalization.ConfigText("Show the map's pin icons on the compass."));
            ShowDistance = cfg.Bind("Window", "ShowDistance", true, EternalLocalization.ConfigText("Show the distance under the nearest icon you are facing."));
            Width = cfg.Bind("Window", "Width", 720f, new ConfigDescription(EternalLocalization.ConfigText("Width of the compass (at 1920x1080)."), new AcceptableValueRange<float>(300f, 1600f)));
            // 0 removes the distance cut-off and also draws every pin at full size, because near
            // becomes 1.
            Range = cfg.Bind("Window", "IconRange", 1000f, new ConfigDescription(EternalLocalization.ConfigText("Map icons farther than this (metres) are not shown. 0 = any distance."), new AcceptableValueRange<float>(0f, 10000f)));
            TopOffset = cfg.Bind("Window", "TopOffset", 30f, EternalLocalization.ConfigText("Distance from the top of the screen."));
            // Only a stored value of about 14 is rewritten, through the entry's Value setter.
            if (Mathf.Approximately(TopOffset.Value, 14f))
            {
                // An offset of 14 is moved down to 30.
                TopOffset.Value = 30f;
            }
            // LateUpdateInner also floors this at 30, although the accepted range starts at 60.
            FieldOfView = cfg.Bind("Window", "Degrees", 180f, new ConfigDescription(EternalLocalization.ConfigText("How many degrees of the horizon the strip shows."), new AcceptableValueRange<float>(60f, 360f)));
        }

        private void Build()
        {
            _built = true;
            _font = VikingStyle.Font();

            // The root survives scene loads; its sorting settings are re-applied each frame in
            // LateUpdateInner.
            GameObject root = new GameObject("EDCompass");
            DontDestroyOnLoad(root);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = 32760;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With a match of 1 the scale follows screen height only, so at 2560x1440 everything
            // is 1.333 times larger and Width counts in 1080-high units.
            scaler.matchWidthOrHeight = 1f;
            _group = root.AddComponent<CanvasGroup>();
            // The group never takes input; its alpha alone shows or hides the whole compass.
            _group.interactable = false;
            _group.blocksRaycasts = false;

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
            box.transform.SetParent(root.transform, false);
            _box = (RectTransform)box.transform;
            // Top-centre anchor and pivot, so a negative anchoredPosition.y moves the box down
            // from the screen's top edge.
            _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 1f);
            _box.pivot = new Vector2(0.5f, 1f);
            Image bi = box.GetComponent<Image>();
            bi.color = InventoryLook.InventoryBrown();
            bi.raycastTarget = false;
            // Skinning and framing are optional, and a failure in them must not abort Build.
            try { InventoryLook.RegisterForSkinning(_box, 97); } catch { }
            Outline outline = box.GetComponent<Outline>();
            outline.effectColor = new Color(0.16f, 0.09f, 0.04f, 0.95f);
            outline.effectDistance = new Vector2(2f, -2f);
            try { VikingStyle.AddFrame(_box, 7f, 2f, 23, InventoryLook.Carve()); } catch { }

            GameObject strip = new GameObject("Strip", typeof(RectTransform), typeof(RectMask2D));
            strip.transform.SetParent(box.transform, false);
            _strip = (RectTransform)strip.transform;
            _strip.anchorMin = Vector2.zero;
            _strip.anchorMax = Vector2.one;
            // The strip is inset 10 units on each side, which is why LateUpdateInner uses (w - 20)
            // / 2 as the half-width.
            _strip.offsetMin = new Vector2(10f, 3f);
            _strip.offsetMax = new Vector2(-10f, -3f);

            // Ticks every 15 degrees; every 45 degrees a direction letter instead.
            for (int deg = 0; deg < 360; deg += 15)
            {
                RectTransform tick;
                // Multiples of 45 get a letter: names[deg / 45] maps 135 to index 3, "SE".
                // Multiples of 90 are major and drawn at size 20, and 0 ("N") is red.
                if (deg % 45 == 0)
                {
                    string[] names = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                    bool major = deg % 90 == 0;
                    Text t = NewText(_strip, names[deg / 45], major ? 20 : 14,
                        deg == 0 ? new Color(0.85f, 0.12f, 0.08f) : new Color(1f, 0.84f, 0.55f, major ? 1f : 0.8f));
                    tick = t.rectTransform;
                    tick.sizeDelta = new Vector2(H, 24f);
                    tick.anchoredPosition = new Vector2(0f, 3f);
                }
                else
                {
                    // Every other 15-degree step gets a short 2x9 line set 8 units below the
                    // centre.
                    GameObject line = new GameObject("Tick", typeof(RectTransform), typeof(Image));
                    line.transform.SetParent(_strip, false);
                    Image li = line.GetComponent<Image>();
                    li.color = new Color(0.62f, 0.46f, 0.28f, 0.8f);
                    li.raycastTarget = false;
                    tick = li.rectTransform;
                    tick.sizeDelta = new Vector2(2f, 9f);
                    tick.anchoredPosition = new Vector2(0f, -8f);
                }
                // Centre anchors; LateUpdateInner sets x each frame and keeps the y chosen here.
                tick.anchorMin = tick.anchorMax = new Vector2(0.5f, 0.5f);
                _marks.Add(tick);
                _markDeg.Add(deg);
            }

            // The fixed pointer.
            GameObject notch = new GameObject("Notch", typeof(RectTransform), typeof(Image));
            notch.transform.SetParent(box.transform, false);
            Image ni = notch.GetComponent<Image>();
            ni.color = new Color(1f, 0.78f, 0.35f, 1f);
            ni.raycastTarget = false;
            RectTransform nt = ni.rectTransform;
            // The pointer sits at the bottom centre of the box, where an angle offset of zero
            // lands.
            nt.anchorMin = nt.anchorMax = new Vector2(0.5f, 0f);
            nt.pivot = new Vector2(0.5f, 0f);
            nt.sizeDelta = new Vector2(3f, 10f);
            nt.anchoredPosition = new Vector2(0f, 2f);

            // Pivot at top, anchor at bottom: the distance label hangs just below the box.
            _dist = NewText(box.transform, "", 13, new Color(1f, 0.86f, 0.6f, 1f));
            RectTransform dr = _dist.rectTransform;
            dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 0f);
            dr.pivot = new Vector2(0.5f, 1f);
            dr.sizeDelta = new Vector2(120f, 18f);
            dr.anchoredPosition = new Vector2(0f, -3f);
        }

        /// <summary>
        /// This reads _font, so it only gives a font once Build has set it. Overflow on both axes
        /// keeps text from being clipped by its small rect.
        /// </summary>
        private Text NewText(Transform parent, string s, int size, Color c)
        {
            GameObject o = new GameObject("T", typeof(RectTransform), typeof(Text), typeof(Outline));
            o.transform.SetParent(parent, false);
            Text t = o.GetComponent<Text>();
            t.font = _font;
            t.fontSize = size;
            t.text = s;
            t.color = c;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            Outline outline = o.GetComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        private Image Icon(int i)
        {
            // Grows the pool until index i exists; callers pass consecutive indices through
            // used++.
            while (_icons.Count <= i)
            {
                GameObject go = new GameObject("Pin", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(_strip, false);
                Image img = go.GetComponent<Image>();
                img.raycastTarget = false;
                img.preserveAspect = true;
                img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _icons.Add(img);
            }
            return _icons[i];
        }

        private static bool Hidden()
        {
            // Each optional check below is wrapped separately, so a check that throws counts as
            // not hidden and the remaining checks still run.
            if (Player.m_localPlayer == null || GameCamera.instance == null) return true;
            // Hidden while the menu is open.
            try { if (Menu.IsVisible()) return true; } catch { }
            // Hidden while the skill tree is open.
            try { if (EternalSkillTree.IsOpen) return true; } catch { }
            // The big map is full screen, and the HUD may be hidden.
            try
            {
                // The minimap mode is compared by its name, "Large".
                if (Minimap.instance != null && Fast.Field<object>(Minimap.instance, "m_mode")?.ToString() == "Large")
                    return true;
            }
            catch { }
            try
            {
                if (Hud.instance != null && Fast.Field<bool>(Hud.instance, "m_userHidden"))
                    return true;
            }
            catch { }
            // Hidden while the entry screen is shown.
            try { if (EntryScreen.Visible) return true; } catch { }
            return false;
        }

        private static float Delta(float a, float b)
        {
            // Signed shortest angle from b to a, in the range -180 to 180. For example, Delta(10,
            // 350) is 20: a positive result means a lies clockwise, that is to the right, of b.
            return Mathf.DeltaAngle(b, a);
        }

        private void Awake()
        {
            _inst = this;
        }

        // Returns its bottom edge less a small gap, or NaN while it is closed.
        internal static float BottomPx()
        {
            // Below 0.5 alpha the compass counts as closed. On an overlay canvas, world corners
            // are screen pixels; c[0] and c[3] are the bottom-left and bottom-right corners.
            if (_inst == null || _inst._box == null || _inst._group == null || _inst._group.alpha < 0.5f)
                return float.NaN;
            Vector3[] c = new Vector3[4];
            _inst._box.GetWorldCorners(c);
            float gap = 6f;
            return Mathf.Min(c[0].y, c[3].y) - gap;
        }

        private void LateUpdate()
        {
            Optimizer.Run("Compass LateUpdate", LateUpdateInner);
        }

        private void LateUpdateInner()
        {
            // Init has not run yet.
            if (Enabled == null) return;
            if (!Enabled.Value)
            {
                if (_group != null) _group.alpha = 0f;
                return;
            }

            if (!_built)
            {
                // Building waits for a local player; an exception is logged and the frame is
                // skipped.
                if (Player.m_localPlayer == null) return;
                try { Build(); }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Compass: could not be built: " + e); return; }
            }

            // The canvas stays alive while hidden; only alpha drops to 0.
            if (Hidden())
            {
                _group.alpha = 0f;
                if (!_toldHidden)
                {
                    _toldHidden = true;
                    BrareViaPlugin.Log.LogInfo("Compass: hidden (menu, large map, hidden HUD or entry screen is open).");
                }
                return;
            }
            _toldHidden = false;
            if (_canvas != null)
            {
                if (!_canvas.enabled) _canvas.enabled = true;
                // Keep the canvas drawn above the rest of the HUD.
                if (!_canvas.overrideSorting) _canvas.overrideSorting = true;
                if (_canvas.sortingOrder != 32760) _canvas.sortingOrder = 32760;
            }
            _group.alpha = 1f;
            if (Time.unscaledTime >= _skinAt)
            {
                _skinAt = Time.unscaledTime + 0.5f;
                try { InventoryLook.RefreshPanel(_box); } catch { }
            }

            float w = Width.Value;
            float fov = Mathf.Max(30f, FieldOfView.Value);
            _box.sizeDelta = new Vector2(w, H);
            // Registers the box so the HUD layout can supply a user offset, which is added to the
            // top offset. Position is only written when it moves by more than 0.1 units.
            HudLayout.Own["own/compass"] = _box;
            Vector2 target = new Vector2(0f, -TopOffset.Value) + HudLayout.OwnOffset("own/compass", _box);
            if ((_box.anchoredPosition - target).sqrMagnitude > 0.01f) _box.anchoredPosition = target;

            // Half the strip's inner width. With w = 720 this is 350, so with fov 180 a mark 45
            // degrees to the right lands at 45 / 90 * 350 = 175.
            float half = (w - 20f) * 0.5f;
            Vector3 fwd = GameCamera.instance.transform.forward;
            // Atan2(x, z) gives 0 along +z and 90 along +x, growing clockwise seen from above,
            // which matches the tick headings.
            float bearing = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

            for (int i = 0; i < _marks.Count; i++)
            {
                // Marks beyond half the field of view are deactivated rather than clamped.
                float off = Delta(_markDeg[i], bearing);
                bool show = Mathf.Abs(off) <= fov * 0.5f;
                if (_marks[i].gameObject.activeSelf != show) _marks[i].gameObject.SetActive(show);
                if (show) _marks[i].anchoredPosition = new Vector2(off / (fov * 0.5f) * half, _marks[i].anchoredPosition.y);
            }

            int used = 0;
            string nearest = "";
            if (ShowPins.Value && Minimap.instance != null)
            {
                try
                {
                    List<Minimap.PinData> pins = Fast.Field<List<Minimap.PinData>>(Minimap.instance, "m_pins");
                    Vector3 me = Player.m_localPlayer.transform.position;
                    // Only pins within 6 degrees of the pointer can set the distance text, and the
                    // one closest to the centre wins.
                    float bestOffset = 6f;
                    if (pins != null)
                    {
                        foreach (Minimap.PinData p in pins)
                        {
                            // Event-area pins and pins without an icon are skipped.
                            if (p == null || p.m_icon == null || p.m_type == Minimap.PinType.EventArea) continue;
                            Vector3 d = p.m_pos - me;
                            // Only horizontal distance counts; height difference is ignored.
                            d.y = 0f;
                            float dist = d.magnitude;
                            // Pins closer than 3 m are skipped.
                            if (dist < 3f) continue;
                            if (Range.Value > 0f && dist > Range.Value) continue;
                            float brg = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                            float off = Delta(brg, bearing);
                            if (Mathf.Abs(off) > fov * 0.5f) continue;

                            Image img = Icon(used++);
                            if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
                            img.sprite = p.m_icon;
                            // Size grows as pins get nearer: at 250 m with a 1000 m range, near is
                            // 0.75 and the size is 24.
                            float near = Range.Value > 0f ? 1f - Mathf.Clamp01(dist / Range.Value) : 1f;
                            float sz = Mathf.Lerp(18f, 26f, near);
                            img.rectTransform.sizeDelta = new Vector2(sz, sz);
                            img.rectTransform.anchoredPosition = new Vector2(off / (fov * 0.5f) * half, -2f);
                            // Icons fade across the outer 20% of the half-field. With fov 180, a
                            // pin at 81 degrees gives 0.9, then (0.9 - 0.8) / 0.2 = 0.5, so it is
                            // half faded.
                            float fade = 1f - Mathf.Clamp01((Mathf.Abs(off) / (fov * 0.5f) - 0.8f) / 0.2f);
                            // Pins marked checked are drawn at half alpha.
                            img.color = new Color(1f, 1f, 1f, (p.m_checked ? 0.5f : 1f) * fade);

                            if (Mathf.Abs(off) < bestOffset)
                            {
                                bestOffset = Mathf.Abs(off);
                                // Examples: 1234 m shows as "1.2 km" and 987.6 m as "988 m".
                                nearest = dist >= 1000f ? (dist / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(dist) + " m";
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!_told)
                    {
                        _told = true;
                        BrareViaPlugin.Log.LogWarning("Compass: map icons unavailable (" + e.Message + ").");
                    }
                }
            }

            // Sveigðir's stones, pinned red and held at the strip's edge when out of view, naming their distance.
            try
            {
                // Unlike pins, the stone target has no range or field-of-view filter: it is always
                // drawn while set.
                Vector3? tgt = StoneSense.Target;
                if (tgt.HasValue && Player.m_localPlayer != null)
                {
                    Vector3 d = tgt.Value - Player.m_localPlayer.transform.position;
                    d.y = 0f;
                    float dist = d.magnitude;
                    float brg = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    float off = Delta(brg, bearing);
                    // The clamp pins an out-of-view stone to the strip's edge. With fov 180, an
                    // offset of 120 caps to 90, and 90 / 90 * half puts it at the right edge.
                    float cap = Mathf.Clamp(off, -fov * 0.5f, fov * 0.5f);
                    Image ti = Icon(used++);
                    if (!ti.gameObject.activeSelf) ti.gameObject.SetActive(true);
                    // If no stone sprite is available, the icon keeps whatever sprite it already
                    // had.
                    ti.sprite = StoneMapCircles.StoneIconPublic() ?? ti.sprite;
                    // Pulse runs from 0.5 to 1 with a period of about 1.57 s, so the size swings
                    // between about 24.7 and 26.
                    float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f);
                    ti.rectTransform.sizeDelta = new Vector2(26f, 26f) * (0.9f + 0.1f * pulse);
                    ti.rectTransform.anchoredPosition = new Vector2(cap / (fov * 0.5f) * half, -2f);
                    ti.color = new Color(1f, 0.35f + 0.25f * pulse, 0.3f, 1f);
                    // The stone's text replaces the pin distance when the stone is in view or when
                    // no pin set one. When it is off the strip, a "<" or ">" shows which way to
                    // turn.
                    if (Mathf.Abs(off) <= fov * 0.5f || string.IsNullOrEmpty(nearest))
                        nearest = "Corrupted Stones of Sveigðir " + (dist >= 1000f ? (dist / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(dist) + " m")
                            + (Mathf.Abs(off) > fov * 0.5f ? (off < 0f ? "  <" : "  >") : "");
                }
            }
            catch { }

            // Hides the pooled icons left over from frames that showed more pins.
            for (int i = used; i < _icons.Count; i++)
                if (_icons[i].gameObject.activeSelf) _icons[i].gameObject.SetActive(false);

            // The label also shows when ShowDistance is off, as long as a stone target exists.
            _dist.text = (ShowDistance.Value || StoneSense.Target.HasValue) ? nearest : "";
        }
    }
}
