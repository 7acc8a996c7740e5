/*
 * Shows a small HUD box with up to two progress rows, and LateUpdate drives everything. Every half
 * second of real time Read checks the local player, builds the canvas on first need, fills the
 * Eternal and Path of Valheiman rows through Set, and has Layout resize the box. Each frame
 * LateUpdate then shows the box at its layout offset or hides it. Path of Valheiman's experience
 * is read by reflection, looked up once and cached in static fields. _show, _box, _rows and
 * _lastLevel carry state from one read to the next.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// An experience bar on the HUD: the Eternal level and its progress, and, when it is installed,
    /// Path of Valheiman's character level and progress. It can be shown or hidden from the settings
    /// and moved with the HUD layout key. It is purely informational and takes no input.
    /// </summary>
    internal sealed class EternalXpBar : MonoBehaviour
    {
        /// <summary>ON by default. Show the bar at all.</summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>ON by default. Also show Path of Valheiman's level and experience, when it is there.</summary>
        internal static ConfigEntry<bool> ShowPov;
        /// <summary>ON by default. A short message when the Eternal level goes up.</summary>
        internal static ConfigEntry<bool> LevelUpMessage;

        /// <summary>
        /// Binds the three settings. LateUpdate treats an unbound Enabled as off, so the bar stays
        /// hidden until this has run.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Window", "XpBar", true, EternalLocalization.ConfigText(
                "Show an experience bar on the HUD with your Eternal level and experience (and Path of Valheiman's, if it is installed). Move it with the HUD layout key (F8)."));
            ShowPov = cfg.Bind("Window", "XpBarShowPov", true, EternalLocalization.ConfigText(
                "Also show Path of Valheiman's level and experience on the bar (only when Path of Valheiman is installed)."));
            LevelUpMessage = cfg.Bind("Window", "EternalLevelUpMessage", true, EternalLocalization.ConfigText(
                "Show a message in the middle of the screen when your Eternal level goes up."));
        }

        /// <summary>The HUD window registry key.</summary>
        internal const string Key = "own/xp";

        CanvasGroup _group;
        RectTransform _box;
        Row _eternal, _pov;
        /// <summary>
        /// Unscaled time at which the next Read is due. It starts at zero, so the first enabled
        /// frame reads at once.
        /// </summary>
        float _nextRead;
        /// <summary>
        /// _show is set by Read and gates display between reads; _told makes sure only the first
        /// exception is logged.
        /// </summary>
        bool _show, _told;
        /// <summary>
        /// Switching characters resets _lastLevel, so the new character's current level is taken as
        /// a baseline rather than announced as a level-up.
        /// </summary>
        Player _lastPlayer;

        /// <summary>
        /// The whole implementation is guarded: any failure is logged once and the bar carries on.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                if (Enabled == null || !Enabled.Value) { Hide(); return; }
                // Unscaled time keeps reads going when the game's time scale changes. A read at t
                // = 10.2 schedules the next one for t = 10.7.
                if (Time.unscaledTime >= _nextRead)
                {
                    _nextRead = Time.unscaledTime + 0.5f;
                    Read();
                }
                // _show is false when there is no live player, the HUD is hidden, or neither row
                // applies.
                if (!_show || _box == null) { Hide(); return; }

                _group.alpha = 1f;
                // The box is registered with the HUD layout on every shown frame, and Hide takes
                // it out again.
                HudLayout.Own[Key] = _box;
                Vector2 o = HudLayout.OwnOffsetPx(Key);
                Vector2 pos = new Vector2(12f + o.x, -46f + o.y);
                // Writes the position only when it has moved more than half a pixel (squared
                // distance 0.25), so an unchanged box is not dirtied each frame.
                if ((_box.anchoredPosition - pos).sqrMagnitude > 0.25f) _box.anchoredPosition = pos;
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Later ones are swallowed, so a repeating error
                // cannot flood the log.
                if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning("Experience bar: " + e.Message); }
            }
        }

        void Hide()
        {
            // Hides by alpha rather than deactivating, so rows and cached state survive until the
            // bar shows again.
            if (_group != null && _group.alpha != 0f) _group.alpha = 0f;
            if (HudLayout.Own.Count > 0) HudLayout.Own.Remove(Key);
        }

        // --- model --------------------------------------------------------

        /// <summary>
        /// Stone-coloured text, warm gold for the Eternal side and cool blue for Path of Valheiman's.
        /// </summary>
        static readonly Color Text0 = new Color(0.85f, 0.79f, 0.66f);
        /// <summary>
        /// Label colour for the Eternal row while its experience is gated behind a PoV level.
        /// </summary>
        static readonly Color Waiting = new Color(0.82f, 0.62f, 0.30f);
        static readonly Color EternalFill = new Color(0.93f, 0.76f, 0.34f, 0.95f);
        static readonly Color PovFill = new Color(0.32f, 0.62f, 0.78f, 0.95f);

        /// <summary>
        /// Box height is Pad + RowH × rows: 30 px for one row, 54 px for two.
        /// </summary>
        const float RowH = 24f, Pad = 6f, Width = 236f;

        /// <summary>
        /// Caches the last text, fill and active state so Set and Place skip UI writes that would
        /// change nothing. Frac starts at -1 so the first Set always writes the fill.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root, FillRt;
            public Text Label;
            public Image Fill;
            public string Shown;
            public bool On;
            public float Frac = -1f;
        }

        Row MakeRow(string name, Color fill)
        {
            Row r = new Row();
            GameObject row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(_box, false);
            r.Root = row.transform as RectTransform;
            r.Root.anchorMin = new Vector2(0f, 1f);
            r.Root.anchorMax = new Vector2(1f, 1f);
            r.Root.pivot = new Vector2(0.5f, 1f);
            // With stretched horizontal anchors and a centred pivot, -16 makes the row 16 px
            // narrower than the box, leaving an 8 px margin on each side.
            r.Root.sizeDelta = new Vector2(-16f, 22f);

            GameObject t = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
            t.transform.SetParent(r.Root, false);
            r.Label = t.GetComponent<Text>();
            r.Label.font = VikingStyle.Font();
            r.Label.fontSize = 13;
            r.Label.alignment = TextAnchor.MiddleLeft;
            r.Label.color = Text0;
            r.Label.raycastTarget = false;
            r.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Outline o = t.GetComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.8f);
            o.effectDistance = new Vector2(1f, -1f);
            RectTransform rt = r.Label.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The label's bottom is raised 6 px, leaving room for the 4 px bar that sits 1 px
            // above the row's bottom edge.
            rt.offsetMin = new Vector2(0f, 6f);
            rt.offsetMax = Vector2.zero;

            // the progress bar
            GameObject back = new GameObject("Back", typeof(RectTransform), typeof(Image));
            back.transform.SetParent(r.Root, false);
            RectTransform bt = back.transform as RectTransform;
            bt.anchorMin = new Vector2(0f, 0f);
            bt.anchorMax = new Vector2(1f, 0f);
            bt.pivot = new Vector2(0.5f, 0f);
            bt.sizeDelta = new Vector2(0f, 4f);
            bt.anchoredPosition = new Vector2(0f, 1f);
            Image bi = back.GetComponent<Image>();
            bi.color = new Color(0f, 0f, 0f, 0.55f);
            bi.raycastTarget = false;
            GameObject fg = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fg.transform.SetParent(bt, false);
            r.FillRt = fg.transform as RectTransform;
            r.FillRt.anchorMin = Vector2.zero;
            // The fill's right anchor is its progress fraction. With zero offsets, a fraction of
            // 0.25 covers a quarter of the dark track.
            r.FillRt.anchorMax = new Vector2(0f, 1f);
            r.FillRt.offsetMin = r.FillRt.offsetMax = Vector2.zero;
            r.Fill = fg.GetComponent<Image>();
            r.Fill.color = fill;
            r.Fill.raycastTarget = false;
            return r;
        }

        /// <summary>
        /// Uses its own overlay canvas that persists across scene loads. The non-interactive
        /// CanvasGroup means the bar never takes clicks, and its alpha is the show/hide switch.
        /// </summary>
        void Build()
        {
            GameObject go = new GameObject("EDEternalXpBar");
            DontDestroyOnLoad(go);
            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 5;
            _group = go.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(go.transform, false);
            _box = box.transform as RectTransform;
            // Anchored at the top-left corner; LateUpdate places it 12 px right and 46 px down,
            // plus the layout offset.
            _box.anchorMin = _box.anchorMax = new Vector2(0f, 1f);
            _box.pivot = new Vector2(0f, 1f);
            _box.sizeDelta = new Vector2(Width, RowH + Pad);
            Image bg = box.GetComponent<Image>();
            bg.color = new Color(0.06f, 0.05f, 0.04f, 0.55f);
            bg.raycastTarget = false;

            _eternal = MakeRow("Eternal", EternalFill);
            _pov = MakeRow("PoV", PovFill);
        }

        /// <summary>
        /// _rows at -1 forces the first Layout to run. _lastLevel at -1 means there is no baseline
        /// yet, so the first reading never triggers a level-up message.
        /// </summary>
        int _rows = -1, _lastLevel = -1;

        /// <summary>True while the user has hidden the HUD or the large map is open.</summary>
        static bool Hidden()
        {
            // Each check has its own try, so a field that cannot be read counts as not hidden
            // instead of hiding the bar.
            try { if (Hud.instance != null && Fast.Field<bool>(Hud.instance, "m_userHidden")) return true; } catch { }
            // The map counts only when its mode's name is "Large".
            try { if (Minimap.instance != null) { var mode = Fast.Field<object>(Minimap.instance, "m_mode"); if (mode != null && mode.ToString() == "Large") return true; } } catch { }
            return false;
        }

        // --- Path of Valheiman, the placed way -----------------------------

        /// <summary>
        /// <c>Valheiman.Api.Progression.Xp</c> / <c>XpToNextLevel</c>, once, cached and optional: a
        /// future PoV build that moved them costs the PoV row nothing else.
        /// </summary>
        static bool _povTried;
        static Type _prog;
        static MemberInfo _xpM, _needM;

        /// <summary>A property or a field by name, whichever the build has.</summary>
        static MemberInfo Member(string name)
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            // A property is tried first and a field second; the result is null if neither exists.
            return (MemberInfo)_prog.GetProperty(name, F) ?? _prog.GetField(name, F);
        }

        /// <summary>
        /// A null member fails both casts and returns false, as does a null value or a failed
        /// conversion. Convert.ToSingle accepts any numeric type the member uses.
        /// </summary>
        static bool ReadNum(MemberInfo m, out float v)
        {
            v = 0f;
            try
            {
                object o = (m as PropertyInfo) != null ? ((PropertyInfo)m).GetValue(null, null)
                         : (m as FieldInfo) != null ? ((FieldInfo)m).GetValue(null) : null;
                if (o == null) return false;
                v = Convert.ToSingle(o);
                return true;
            }
            catch { return false; }
        }

        static void BindPov()
        {
            // Set before the lookup, so a missing type or a throwing lookup is not retried on
            // every read.
            _povTried = true;
            try
            {
                _prog = AccessTools.TypeByName("Valheiman.Api.Progression");
                if (_prog == null) return;
                _xpM = Member("Xp");
                _needM = Member("XpToNextLevel");
            }
            catch { }
        }

        // --- read (twice a second) ---------------------------------------

        void Read()
        {
            Player p = Player.m_localPlayer;
            if (p != _lastPlayer) { _lastPlayer = p; _lastLevel = -1; }
            _show = false;
            // Every early return leaves _show false, and LateUpdate then hides the bar.
            if (p == null || p.IsDead() || Hidden()) return;

            bool eternal = EternalSkillTree.Active;
            // -1 means no PoV row: the setting is off, the bridge is absent, or PovCharacterLevel
            // gave a negative level.
            int pov = ShowPov != null && ShowPov.Value && PovBridge.Present ? EternalSkillTree.PovCharacterLevel() : -1;
            bool povRow = pov >= 0;
            if (!eternal && !povRow) return;

            // The UI is created only once there is something to show.
            if (_box == null) Build();

            if (eternal)
            {
                int lvl; float into, need;
                EternalSkillTree.LevelProgress(EternalSkillTree.Exp(p), out lvl, out into, out need);
                bool open = EternalSkillTree.ExpOpen();
                // Level 3 with 1234.6 of 2000 gives "Eternal 3   1,234 / 2,000", using the current
                // culture's digit grouping and a fill of about 0.62. A need of zero or less reads
                // as the highest level.
                string text = !open
                    ? "Eternal " + lvl + "   waits for PoV level " + EternalSkillTree.PovGateLevel()
                    : need > 0f
                        ? "Eternal " + lvl + "   " + Mathf.FloorToInt(into).ToString("N0") + " / " + Mathf.CeilToInt(need).ToString("N0")
                        : "Eternal " + lvl + "   highest level";
                // A need of zero or less shows a full bar. The waiting flag only recolours the
                // text.
                Set(_eternal, text, need > 0f ? Mathf.Clamp01(into / need) : 1f, !open);
                // The gain is the jump since the last read, so going from 3 to 5 between reads
                // gives one message for 2 levels.
                if (_lastLevel >= 0 && lvl > _lastLevel && LevelUpMessage != null && LevelUpMessage.Value) LevelUp(p, lvl, lvl - _lastLevel);
                _lastLevel = lvl;
            }

            if (povRow)
            {
                if (!_povTried) BindPov();
                string text = "PoV " + pov;
                float frac = 0f;
                float x, x2;
                // Numbers and fill appear only when both values read and the requirement is
                // positive. Otherwise the row shows just "PoV n" with an empty bar.
                if (ReadNum(_xpM, out x) && ReadNum(_needM, out x2) && x2 > 0f)
                {
                    text += "   " + Mathf.FloorToInt(x).ToString("N0") + " / " + Mathf.CeilToInt(x2).ToString("N0");
                    frac = Mathf.Clamp01(x / x2);
                }
                Set(_pov, text, frac, false);
            }

            Layout(eternal, povRow);
            _show = true;
        }

        /// <summary>The bar sizes to the rows it holds; a row appearing or going away repositions the other.</summary>
        void Layout(bool eternalOn, bool povOn)
        {
            // Eternal counts 1 and PoV counts 2, so each of the three visible combinations has its
            // own code and rows move only when it changes.
            int want = (eternalOn ? 1 : 0) + (povOn ? 2 : 0);
            if (want == _rows) return;
            _rows = want;
            int shown = 0;
            Place(_eternal, eternalOn, ref shown);
            Place(_pov, povOn, ref shown);
            // Never sized below one row.
            _box.sizeDelta = new Vector2(Width, Pad + RowH * Mathf.Max(1, shown));
        }

        static void Place(Row r, bool on, ref int index)
        {
            if (r.On != on) { r.On = on; r.Root.gameObject.SetActive(on); }
            if (!on) return;
            // The first visible row sits 3 px below the top and the second 27 px below.
            r.Root.anchoredPosition = new Vector2(0f, -(Pad * 0.5f + RowH * index));
            index++;
        }

        static void Set(Row r, string text, float frac, bool waiting)
        {
            if (r.Shown != text) { r.Shown = text; r.Label.text = text; }
            Color tc = waiting ? Waiting : Text0;
            if (r.Label.color != tc) r.Label.color = tc;
            // Fill changes of 0.002 or less are ignored to avoid needless rebuilds.
            if (Mathf.Abs(r.Frac - frac) > 0.002f) { r.Frac = frac; r.FillRt.anchorMax = new Vector2(frac, 1f); }
        }

        /// <summary>A message in the middle of the screen. A failure is ignored - it is only a message.</summary>
        static void LevelUp(Player p, int level, int gained)
        {
            try
            {
                // Defaults to 5 when the setting is unbound, and a negative value becomes 0, which
                // drops the bonus text. With 5 per level and 2 levels gained, the message adds
                // "+10 tree points".
                int per = EternalSkillTree.PointsPerEternalLevel != null ? Math.Max(0, EternalSkillTree.PointsPerEternalLevel.Value) : 5;
                string bonus = per > 0 ? "   +" + per * gained + " tree points" : "";
                p.Message(MessageHud.MessageType.Center, "Eternal level " + level + bonus);
            }
            catch { }
        }
    }
}
