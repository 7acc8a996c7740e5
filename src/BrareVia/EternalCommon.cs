/*
 * Keeps all of the mod's files in one folder under the BepInEx config path, moves files left at
 * older locations into it, and draws a small HUD overlay with the frame rate and the slowest
 * recent frame. Dir works out the folder path on first use and makes sure the folder exists on
 * each read. Migrate runs once and sends every move through MoveFile or MoveDir, which never
 * overwrite an existing target and ignore their own errors. FpsDisplay samples each frame in
 * LateUpdate, builds its canvas on the first visible frame, registers its box with HudLayout while
 * shown and refreshes the text about every half second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BrareVia;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// Where Eternal's files live: all of them under BepInEx/config/Eternal -
    /// the settings file, the vault and the stutter logs - instead of spread
    /// over the BepInEx folder. Migrate moves the files an older version left
    /// at the top level, so nobody has to touch them.
    /// </summary>
    internal static class EternalPaths
    {
        /// <summary>
        /// Cached folder path, set on the first read of Dir.
        /// </summary>
        private static string _dir;
        /// <summary>
        /// Set before any file work, so Migrate runs at most once per process even if it throws
        /// partway.
        /// </summary>
        private static bool _migrated;

        internal static string Dir
        {
            get
            {
                if (_dir == null) _dir = Path.Combine(Paths.ConfigPath, "Eternal");
                // Runs on every read, not only the first; failures are ignored so callers still
                // get the path.
                try { Directory.CreateDirectory(_dir); } catch { }
                return _dir;
            }
        }

        /// <summary>
        /// Files at the config top level with one of the listed names or the "Eternal_" prefix keep
        /// their names inside Dir, both older vault folders end up in Dir/vault, and the two
        /// stutter logs come from the BepInEx root. An exception outside the per-file guards stops
        /// the remaining moves and is logged as a warning.
        /// </summary>
        internal static void Migrate()
        {
            if (_migrated) return;
            _migrated = true;
            try
            {
                string target = Dir;
                string oldCfg = Paths.ConfigPath;
                foreach (string file in Directory.GetFiles(oldCfg))
                {
                    string name = Path.GetFileName(file);
                    if (name == "Eternal.cfg" || name == "Eternal.cfg.old" ||
                        name == "Eternal.yours.cfg" || name.StartsWith("Eternal_", StringComparison.Ordinal))
                        MoveFile(file, Path.Combine(target, name));
                }
                MoveDir(Path.Combine(oldCfg, "Eternal_vault"), Path.Combine(target, "vault"));
                // If Eternal_vault was moved just before, vault now exists, so this folder is
                // merged file by file and any name already present stays behind.
                MoveDir(Path.Combine(oldCfg, "BrareVia_vault"), Path.Combine(target, "vault"));
                string root = Paths.BepInExRootPath;
                foreach (string log in new[] { "Eternal_stutters.log", "Eternal_stutters.prev.log" })
                    MoveFile(Path.Combine(root, log), Path.Combine(target, log));
            }
            catch (Exception e)
            {
                // The inner try keeps a failure while logging from escaping Migrate.
                try { BrareViaPlugin.Log?.LogWarning("Could not move the old Eternal files into config/Eternal: " + e.Message); }
                catch { }
            }
        }

        private static void MoveFile(string from, string to)
        {
            // A file whose target already exists is left in place, so a copy already in Dir is
            // never replaced.
            try { if (File.Exists(from) && !File.Exists(to)) File.Move(from, to); } catch { }
        }

        private static void MoveDir(string from, string to)
        {
            try
            {
                if (!Directory.Exists(from)) return;
                // A missing target is filled by moving the whole folder; otherwise only the files
                // directly inside from are merged, each through MoveFile.
                if (!Directory.Exists(to)) { Directory.Move(from, to); return; }
                foreach (string file in Directory.GetFiles(from))
                    MoveFile(file, Path.Combine(to, Path.GetFileName(file)));
            }
            catch { }
        }
    }

    /// <summary>
    /// The frame rate and the slowest recent frame, for the stuttering hunt.
    /// On by default, and invisible while the large map is open or the vanilla
    /// HUD is hidden (F6).
    /// </summary>
    internal sealed class FpsDisplay : MonoBehaviour
    {
        /// <summary>
        /// Bound by Init; LateUpdate reads its Value every frame, so Init must run before the
        /// component updates.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal const string Key = "own/fps";
        private static readonly Color Smooth = new Color(0.85f, 0.79f, 0.66f);
        private static readonly Color Slow = new Color(0.82f, 0.62f, 0.3f);
        private static readonly Color Bad = new Color(0.72f, 0.3f, 0.26f);

        private CanvasGroup _group;
        private RectTransform _box;
        private Text _text;
        /// <summary>
        /// _frames, _since and _worst collect the current sampling window; _worstShown is the worst
        /// time on screen in ms and _worstUntil when a smaller value may replace it.
        /// </summary>
        private int _frames;
        private float _since;
        private float _worst;
        private float _worstShown;
        private float _worstUntil;
        /// <summary>
        /// Limits the warning to the first exception, so a repeating error does not flood the log.
        /// </summary>
        private bool _told;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Window", "FpsDisplay", true,
                EternalLocalization.ConfigText("Show the frame rate (and the slowest recent frame) on the HUD. Move it with the HUD layout key (F8)."));
        }

        /// <summary>
        /// Canvas group settings plus raycastTarget off on the image and text let clicks pass
        /// through the overlay.
        /// </summary>
        private void Build()
        {
            GameObject root = new GameObject("EDFpsDisplay");
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
            _group = root.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(root.transform, false);
            _box = (RectTransform)box.transform;
            _box.anchorMin = _box.anchorMax = new Vector2(0f, 1f);
            _box.pivot = new Vector2(0f, 1f);
            _box.sizeDelta = new Vector2(176f, 26f);
            Image image = box.GetComponent<Image>();
            image.color = new Color(0.06f, 0.05f, 0.04f, 0.55f);
            image.raycastTarget = false;
            GameObject textObj = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
            textObj.transform.SetParent(_box, false);
            _text = textObj.GetComponent<Text>();
            _text.font = VikingStyle.Font();
            _text.fontSize = 15;
            _text.alignment = TextAnchor.MiddleLeft;
            _text.color = Smooth;
            _text.raycastTarget = false;
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            Outline outline = textObj.GetComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.8f);
            outline.effectDistance = new Vector2(1f, -1f);
            RectTransform text = _text.rectTransform;
            text.anchorMin = Vector2.zero;
            text.anchorMax = Vector2.one;
            text.offsetMin = new Vector2(8f, 0f);
            text.offsetMax = new Vector2(-6f, 0f);
        }

        private void LateUpdate()
        {
            try
            {
                // Unscaled time, so a changed time scale does not distort the readings.
                float dt = Time.unscaledDeltaTime;
                _frames++;
                _since += dt;
                if (dt > _worst) _worst = dt;
                // Sampling above continues while hidden, so the first window after reappearing
                // still counts the hidden frames.
                if (!Enabled.Value || Player.m_localPlayer == null || Hidden())
                {
                    if (_group != null) _group.alpha = 0f;
                    HudLayout.Own.Remove(Key);
                    return;
                }
                if (_group == null) Build();
                _group.alpha = 1f;
                HudLayout.Own[Key] = _box;
                Vector2 offset = HudLayout.OwnOffsetPx(Key);
                Vector2 want = new Vector2(12f + offset.x, -12f + offset.y);
                // The position is only written when it is off by more than 0.5 px (squared
                // distance 0.25).
                if ((_box.anchoredPosition - want).sqrMagnitude > 0.25f) _box.anchoredPosition = want;
                if (_since < 0.5f) return;
                // For example, 31 frames over 0.52 s gives about 60 fps; the Max guards against
                // dividing by zero.
                float fps = _frames / Mathf.Max(0.0001f, _since);
                // Holds a spike: a 120 ms worst stays shown while later windows report 20 ms,
                // until 2 s have passed or a window reaches at least 120 ms.
                if (_worst * 1000f >= _worstShown || Time.unscaledTime >= _worstUntil)
                {
                    _worstShown = _worst * 1000f;
                    _worstUntil = Time.unscaledTime + 2f;
                }
                _frames = 0;
                _since = 0f;
                _worst = 0f;
                _text.text = string.Format("{0:0} fps   worst {1:0} ms", fps, _worstShown);
                // For example, 50 fps with a 40 ms worst is Slow, because 40 exceeds 33 even
                // though 50 is above 45.
                _text.color = (fps < 25f || _worstShown > 100f) ? Bad :
                    (fps < 45f || _worstShown > 33f) ? Slow : Smooth;
            }
            catch (Exception e)
            {
                if (!_told)
                {
                    _told = true;
                    BrareViaPlugin.Log.LogWarning("Fps display: " + e.Message);
                }
            }
        }

        private static bool Hidden()
        {
            // A failed check counts as not hidden, so an error here leaves the display showing.
            try { if (Hud.instance != null && Fast.Field<bool>(Hud.instance, "m_userHidden")) return true; }
            catch { }
            try
            {
                if (Minimap.instance != null)
                {
                    object mode = Fast.Field<object>(Minimap.instance, "m_mode");
                    // The minimap mode is compared by its name, so only the mode named "Large"
                    // hides the display.
                    if (mode != null && mode.ToString() == "Large") return true;
                }
            }
            catch { }
            return false;
        }
    }
}
