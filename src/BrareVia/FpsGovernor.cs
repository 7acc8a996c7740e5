using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // FpsGovernor -- measures the frame rate continuously and eases graphic
    // settings down so it stays near the target, climbing back when there is
    // headroom. With IsolateSettings on it lowers one setting at a time and
    // keeps only the one that helps. When a level actually changes, frames
    // are measured again: a change that brought no real gain is put back.
    //
    // Levels of the older all-at-once system (factors on the game's values):
    //   1  lodBias x0.9, shadows and grass x0.85
    //   2  lodBias x0.8, shadows and grass x0.7
    //   3  lodBias x0.7, shadows and grass x0.55
    //   4  lodBias x0.6, shadows and grass x0.45
    //   5  lodBias x0.5, shadows and grass x0.35
    // With BalrondCoreOptimizer installed its update rates are lowered too
    // (in memory only). Put back on quit and when switched off.
    internal static class FpsGovernor
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> UseGameSettings;
        internal static ConfigEntry<bool> UseBalrond;
        internal static ConfigEntry<bool> IsolateSettings;
        internal static ConfigEntry<float> ViewDistance;    // player's own detail level (lodBias), 0 = the game's
        internal static ConfigEntry<float> ShadowDistance;  // player's own shadow metres, 0 = the game's
        internal static ConfigEntry<float> GrassDistance;   // player's own grass metres, 0 = the game's
        internal static ConfigEntry<int> FrameCap;          // 0 = no cap
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<string> VSync;          // Game / On / Off -- the player's own setting
        private static float _below;
        private static float _above;
        internal static ConfigEntry<bool> UndoIfNoGain;
        internal static ConfigEntry<int> Confirmations;
        private static int _confirm;
        private static float _fps = 60f;
        private static float _arrivedAt = -1f;
        private static readonly float[] _lvFrames = new float[6];
        private static readonly float[] _lvTime = new float[6];
        internal static int Level { get; private set; }
        /// <summary>
        /// Before MaxLevel is bound, the limit is 3.
        /// </summary>
        private static int Top => MaxLevel != null ? Mathf.Clamp(MaxLevel.Value, 1, 5) : 3;
        private static float _belowFrames;     // frames under target within the current below-period
        private static bool _judging;
        private static float _judgeFrom;
        private static float _judgeAt;
        private static float _judgeFrames;
        private static float _judgeTime;
        private static float _ceilingUntil;    // an undone level is a while off-limits
        private static int _ceiling;
        // Levers applied from the game's own values, which are captured once
        // (while the level is above 0) and kept until the level returns to 0 --
        // never read back from the game, which we have changed.
        private static bool _haveBase;
        private static float _baseLod;
        private static float _baseShadow;
        // Isolation mode: rather than lowering everything at once, lower ONE
        // setting at a time and see whether frames actually improve. Only the
        // settings that help stay lowered; the rest are put back. Each test
        // takes a few seconds and changes a little, so the player never sees a
        // big graphical jump.
        private static bool _probing;
        private static float _probeStart;
        private static float _probeFrames;
        private static float _probeTime;
        private static float _probeBaseFps;
        private static float _nextProbeAllowed;   // cool-down between different tests
        // Order and description of things we know how to lower.
        private static readonly List<(string name, string desc, Action lower, Action back)> _probes =
            new List<(string, string, Action, Action)>();
        private static int _probeIndex = -1;
        private static readonly Dictionary<string, string> _findings = new Dictionary<string, string>();
        private static FieldInfo _grassField;
        private static bool _grassLooked;
        private static float _baseGrass = -1;
        private static int _gameVsync = -1;
        private static float _displayAt;
        private static bool _capSet;
        private static bool _vsyncSet;
        // The values in effect before a test, taken when it starts and put
        // back when the test does not help or is stopped.
        private static float _snapLod;
        private static float _snapShadow;
        private static float _snapGrass;
        private static float _snapShadowM;
        private static float _snapParticleM;
        private static bool _kept;                // a test that helped left a setting lowered

        /// <summary>
        /// The index is the level, and level 0 has factor 1, so level 0 gives back exactly the base
        /// values.
        /// </summary>
        private static readonly float[] Lod = { 1f, 0.9f, 0.8f, 0.7f, 0.6f, 0.5f };
        private static readonly float[] Dist = { 1f, 0.85f, 0.7f, 0.55f, 0.45f, 0.35f };
        private static readonly float[] BalrondRate = { 1f, 0.75f, 0.5f, 0.35f, 0.3f, 0.25f };

        // BalrondCoreOptimizer's config members: rates that control how often
        // it refreshes its work.
        private static readonly (string section, string key)[] BalrondRates =
        {
            ("4 Continuous Presentation", "Smoke Renderer Updates Per Second"),
            ("4 Continuous Presentation", "Light Flicker Mid Updates Per Second"),
            ("4 Continuous Presentation", "Light Flicker Far Updates Per Second"),
            ("4 Continuous Presentation", "Light Flicker Distant Updates Per Second"),
            ("4 Continuous Presentation", "LightLod Distance Checks Per Second")
        };
        private static readonly Dictionary<string, object> _balrondBase = new Dictionary<string, object>();

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance", "FpsGovernor", true, EternalLocalization.ConfigText("Keep the frame rate near TargetFps. With IsolateSettings on, it finds and only lowers the one graphic setting that is actually causing the problem."));
            IsolateSettings = cfg.Bind("Performance", "FpsGovernorIsolateSettings", true,
                EternalLocalization.ConfigText("When frames are low, try one graphic setting at a time (shadows, detail, grass, far lights…). Keep only the one that actually helps; put the others back. Changes stay small while you play. Turn off to use the older all-at-once level system."));
            UseGameSettings = cfg.Bind("Performance", "FpsGovernorGameSettings", true,
                EternalLocalization.ConfigText("The governor may lower the game's level of detail, shadow distance and grass distance (put back exactly when it steps back up)."));
            UseBalrond = cfg.Bind("Performance", "FpsGovernorBalrond", true,
                EternalLocalization.ConfigText("With BalrondCoreOptimizer installed, the governor may lower its smoke and far-light update rates (in memory only)."));
            // Switching off puts back level-system values, undoes a test in progress and lets the
            // player's own values apply again.
            Enabled.SettingChanged += (s, e) => { if (!Enabled.Value) { SetLevel(0, "governor switched off"); StopProbing("governor off"); _kept = false; } };
            MaxLevel = cfg.Bind("Performance", "FpsGovernorMaxLevel", 3,
                new ConfigDescription(EternalLocalization.ConfigText("How far the older level system may go (only used when IsolateSettings is off). Level 3: detail x0.7, shadows and grass x0.55."),
                    new AcceptableValueRange<int>(1, 5)));
            UndoIfNoGain = cfg.Bind("Performance", "FpsGovernorUndoIfNoGain", true,
                EternalLocalization.ConfigText("After each change measure frames for several seconds. If no real improvement, put it back."));
            Confirmations = cfg.Bind("Performance", "FpsGovernorConfirmations", 4,
                new ConfigDescription(EternalLocalization.ConfigText("How many low-fps checks in a row before starting a probe or level step."),
                    new AcceptableValueRange<int>(1, 8)));
            ViewDistance = cfg.Bind("Performance", "ViewDistance", 0f,
                new ConfigDescription(EternalLocalization.ConfigText("Your own level of detail / draw distance (lodBias). 0 = the game's own. The governor can lower from this."),
                    new AcceptableValueRange<float>(0f, 3f)));
            ShadowDistance = cfg.Bind("Performance", "ShadowDistance", 0f,
                new ConfigDescription(EternalLocalization.ConfigText("How far shadows are drawn (metres). 0 = the game's own. The governor can lower from this."),
                    new AcceptableValueRange<float>(0f, 300f)));
            GrassDistance = cfg.Bind("Performance", "GrassDistance", 0f,
                new ConfigDescription(EternalLocalization.ConfigText("How far grass is drawn (metres). 0 = the game's own. The governor can lower from this."),
                    new AcceptableValueRange<float>(0f, 200f)));
            FrameCap = cfg.Bind("Performance", "FrameCap", 0,
                new ConfigDescription(EternalLocalization.ConfigText("Most frames per second the game draws (0 = no cap)."),
                    new AcceptableValueRange<int>(0, 360)));
            VSync = cfg.Bind("Performance", "VSync", "Game",
                new ConfigDescription(EternalLocalization.ConfigText("Game = as the game's settings say. On / Off."),
                    new AcceptableValueList<string>("Game", "On", "Off")));
            ViewDistance.SettingChanged += (s, e) => Rebase();
            ShadowDistance.SettingChanged += (s, e) => Rebase();
            GrassDistance.SettingChanged += (s, e) => Rebase();
            // Zero makes the new cap apply on the next Tick.
            FrameCap.SettingChanged += (s, e) => _displayAt = 0;
            VSync.SettingChanged += (s, e) => _displayAt = 0;
            BuildProbes();
        }

        // Each graphic setting we know how to lower, with a one-line description.
        // The values in effect are taken by Snapshot before a test starts and
        // RestoreSnapshot puts them back.
        private static void BuildProbes()
        {
            _probes.Clear();
            // Each test lowers by a fixed fraction above a floor, so repeated tests shrink values
            // in small steps. For example, 100 m of shadows becomes 75 m, and nothing is lowered
            // at 20 m or less.
            _probes.Add(("shadow distance", "how far shadows are drawn",
                () => { if (QualitySettings.shadowDistance > 20f) QualitySettings.shadowDistance *= 0.75f; },
                () => { }));
            _probes.Add(("detail / view distance", "how far fine details are drawn",
                () => { if (QualitySettings.lodBias > 0.4f) QualitySettings.lodBias *= 0.85f; },
                () => { }));
            _probes.Add(("grass distance", "how far grass is drawn",
                () => { if (_grassField != null && ClutterSystem.instance != null) { float v = (float)_grassField.GetValue(ClutterSystem.instance); if (v > 15f) _grassField.SetValue(ClutterSystem.instance, v * 0.75f); } },
                () => { }));
            _probes.Add(("far light shadows", "shadows from distant lights and fires",
                () => { if (Optimizer.ShadowMetres != null) Optimizer.ShadowMetres.Value = Mathf.Max(15f, Optimizer.ShadowMetres.Value * 0.7f); },
                () => { }));
            _probes.Add(("far particles", "smoke and fire particles far away",
                () => { if (Optimizer.ParticleMetres != null) Optimizer.ParticleMetres.Value = Mathf.Max(20f, Optimizer.ParticleMetres.Value * 0.7f); },
                () => { }));
        }

        internal static string Shown => (Enabled != null && Enabled.Value)
            ? ((IsolateSettings == null || !IsolateSettings.Value)
                ? $"level {Level} (target {Optimizer.TargetFps.Value:0} fps)"
                : $"isolating settings ({_findings.Count} tested)")
            : "off";

        private static void Rebase()
        {
            // Dropping the base makes GameLevers capture the player's new values. At level 0
            // nothing is rewritten until the next step.
            _haveBase = false;
            _kept = false;
            // Zero forces Display to run on the next Tick instead of waiting up to 2 s.
            _displayAt = 0;
            if (Level > 0) GameLevers();
        }

        // Applies the player's own display settings (detail, shadow and grass
        // distances, vsync, frame cap) -- checked once every 2 s. A vsync or
        // frame cap we set is put back when the player returns it to the game's.
        private static void Display()
        {
            if (Time.unscaledTime < _displayAt) return;
            _displayAt = Time.unscaledTime + 2f;
            // Above level 0, GameLevers owns these values, and writing the player's values here
            // would undo the step.
            if (Level == 0)
            {
                // In isolation mode the governor may choose to lower a setting
                // even at full level -- don't fight it to put the player's
                // values back in that case.
                if (IsolateSettings != null && IsolateSettings.Value && (_probing || _kept)) { }
                else
                {
                    // The tolerances keep values that are already close from being written again
                    // every 2 s.
                    if (ViewDistance.Value > 0f && Mathf.Abs(QualitySettings.lodBias - ViewDistance.Value) > 0.01f)
                        QualitySettings.lodBias = ViewDistance.Value;
                    if (ShadowDistance.Value > 0f && Mathf.Abs(QualitySettings.shadowDistance - ShadowDistance.Value) > 0.5f)
                        QualitySettings.shadowDistance = ShadowDistance.Value;
                    if (GrassDistance.Value > 0f)
                    {
                        // The field is looked up once. If it is not found, grass is left alone
                        // everywhere.
                        if (!_grassLooked) { _grassLooked = true; _grassField = AccessTools.Field(typeof(ClutterSystem), "m_distance"); }
                        if (_grassField != null && ClutterSystem.instance != null && Mathf.Abs((float)_grassField.GetValue(ClutterSystem.instance) - GrassDistance.Value) > 0.5f)
                            _grassField.SetValue(ClutterSystem.instance, GrassDistance.Value);
                    }
                }
            }
            string vs = (VSync.Value ?? "Game").Trim();
            if (vs.Equals("On", StringComparison.OrdinalIgnoreCase) || vs.Equals("Off", StringComparison.OrdinalIgnoreCase))
            {
                // The game's vsync is taken only before our first write, so the value put back
                // later is the game's, not ours.
                if (!_vsyncSet) { _gameVsync = QualitySettings.vSyncCount; _vsyncSet = true; }
                int want = vs.Equals("On", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                if (QualitySettings.vSyncCount != want) QualitySettings.vSyncCount = want;
            }
            else if (_vsyncSet)
            {
                if (_gameVsync >= 0) QualitySettings.vSyncCount = _gameVsync;
                _vsyncSet = false;
            }
            if (FrameCap.Value > 0)
            {
                if (Application.targetFrameRate != FrameCap.Value) Application.targetFrameRate = FrameCap.Value;
                _capSet = true;
            }
            else if (_capSet)
            {
                // Only a cap we wrote is taken off.
                Application.targetFrameRate = -1;
                _capSet = false;
            }
        }

        internal static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            // A zero delta would make 1/dt infinite in the smoothing below.
            if (dt <= 0f) return;
            try { Display(); }
            catch (Exception e)
            {
                // After a failure, display settings are retried only after 30 s, not every 2 s.
                _displayAt = Time.unscaledTime + 30f;
                BrareViaPlugin.Log.LogWarning("Performance: display settings: " + e.Message);
            }
            // A full-screen menu naturally drops frame rate; that is not worth
            // springing a step for.
            try { if (InventoryGui.IsVisible() || (Menu.instance != null && Menu.IsVisible())) { _below = 0f; return; } } catch { }
            // Exponential smoothing with weight 0.05. From 60, one 20 fps frame (dt 0.05) moves it
            // only to 58.
            _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);   // smoothed frame rate
            if (Enabled == null || !Enabled.Value || Player.m_localPlayer == null)
            {
                // Leaving the world clears _arrivedAt, so the 20 s wait starts again on the next
                // entry.
                _arrivedAt = -1f;
                _judging = false;
                StopProbing("not in world");
                return;
            }
            float now = Time.unscaledTime;
            if (_arrivedAt < 0f) _arrivedAt = now;
            // Frames and seconds are tallied per level (index 0..5) for FpsReport.
            _lvFrames[Mathf.Clamp(Level, 0, 5)]++;
            _lvTime[Mathf.Clamp(Level, 0, 5)] += dt;

            float target = Optimizer.TargetFps.Value;
            // For the first 20 s after entering the world nothing is measured or changed, and the
            // timers are kept at zero, so loading stalls cannot start a step.
            if (UndoIfNoGain != null && UndoIfNoGain.Value && now - _arrivedAt < 20f)
            {
                _below = _above = 0f; _belowFrames = 0f;
                return;
            }
            if (IsolateSettings != null && IsolateSettings.Value)
            {
                TickIsolation(now, target, dt);
                return;
            }
            // Judge a freshly applied level: accumulate a few seconds
            // of measurements; a level with no real gain is put back once.
            if (_judging && UndoIfNoGain != null && UndoIfNoGain.Value)
            {
                float elapsed = now - _judgeAt;
                // Only frames from 2 s after the step count. Judging ends after 8 s, once at least
                // 1 s of frames is counted, so the division below never uses a near-zero time.
                if (elapsed > 2f) { _judgeFrames++; _judgeTime += dt; }  // ignore the immediate settling frames
                if (elapsed > 8f && _judgeTime > 1f)
                {
                    _judging = false;
                    float measured = _judgeFrames / _judgeTime;
                    // A step must bring at least 5 % more frames to be kept. From 40 fps, anything
                    // under 42 is rolled back.
                    if (Level > 0 && measured < _judgeFrom * 1.05f)
                    {
                        // Roll back and keep that level off-limits for a while,
                        // so the same failing level is not tried again at once.
                        _ceiling = Level - 1;
                        _ceilingUntil = now + 90f;
                        // SetLevel tests for the "no gain" start of this text to keep judging
                        // state and to choose its plain-words line, so keep that wording.
                        SetLevel(Level - 1, $"no gain: {measured:0} fps against {_judgeFrom:0} before the step");
                        _below = 0f; _belowFrames = 0f;
                        return;
                    }
                }
            }
            // The band is asymmetric so the level does not flap. At a target of 60, under 55
            // counts as low, over 70 counts as headroom, and anything between resets both timers.
            if (_fps < target - 5f) { _below += dt; _belowFrames++; _above = 0f; }
            else if (_fps > target + 10f) { _above += dt; _below = 0f; _belowFrames = 0f; }
            else { _below = _above = 0f; _belowFrames = 0f; }
            if (_fps >= target - 5f) _confirm = 0;   // a recovery resets the streak
            int top = now < _ceilingUntil ? Mathf.Min(Top, _ceiling) : Top;
            // Each 3 s spell under target adds one to the streak, and _below is cleared until the
            // streak reaches Confirmations. With the default 4, that is about 12 s of steady low
            // frames before a step.
            if (_below > 3f && Level < top && ++_confirm < Mathf.Clamp(Confirmations != null ? Confirmations.Value : 1, 1, 8)) { _below = 0f; _belowFrames = 0f; }   // one check alone must not lower settings
            if (_below > 3f && Level < top)
            {
                _confirm = 0;
                // The fps to beat is the real average over the low spell, not the smoothed value.
                // For example, 93 frames in 3.1 s gives 30 fps.
                float measured = _below > 0f ? _belowFrames / _below : _fps;
                _below = 0f; _belowFrames = 0f;
                SetLevel(Level + 1, $"{_fps:0} fps, under {target:0}");
                _judging = true; _judgeFrom = measured; _judgeAt = now; _judgeFrames = 0f; _judgeTime = 0f;
            }
            // Stepping up needs 10 s of steady headroom, longer than the 3 s spells that start a
            // step down.
            if (_above > 10f && Level > 0) { _above = 0f; SetLevel(Level - 1, $"{_fps:0} fps, over {target:0}"); }
        }

        // Isolation mode: a probe lowers ONE setting a little and measures.
        // If it helps, that setting stays lowered. If it doesn't, it's put
        // back. The next probe tries a different one. Nothing else changes,
        // so the player isn't subjected to several graphical jumps at once.
        private static void TickIsolation(float now, float target, float dt)
        {
            if (_probing)
            {
                float elapsed = now - _probeStart;
                if (elapsed > 2f) { _probeFrames++; _probeTime += dt; }
                if (elapsed > 8f && _probeTime > 1f)
                    FinishCurrentProbe();
                return;
            }
            if (now < _nextProbeAllowed) return;
            if (_fps < target - 5f) { _below += dt; _above = 0f; }
            else if (_fps > target + 10f) { _above += dt; _below = 0f; }
            else { _below = _above = 0f; }
            if (_fps >= target - 5f) _confirm = 0;
            if (_below > 3f && ++_confirm >= Mathf.Clamp(Confirmations != null ? Confirmations.Value : 4, 1, 8))
            {
                _confirm = 0; _below = 0f;
                StartNextProbe(now);
            }
        }

        private static void Snapshot()
        {
            _snapLod = QualitySettings.lodBias;
            _snapShadow = QualitySettings.shadowDistance;
            if (!_grassLooked) { _grassLooked = true; _grassField = AccessTools.Field(typeof(ClutterSystem), "m_distance"); }
            if (_grassField != null && ClutterSystem.instance != null) _snapGrass = (float)_grassField.GetValue(ClutterSystem.instance);
            if (Optimizer.ShadowMetres != null) _snapShadowM = Optimizer.ShadowMetres.Value;
            if (Optimizer.ParticleMetres != null) _snapParticleM = Optimizer.ParticleMetres.Value;
        }

        private static void RestoreSnapshot()
        {
            QualitySettings.lodBias = _snapLod;
            QualitySettings.shadowDistance = _snapShadow;
            if (_grassField != null && ClutterSystem.instance != null && _snapGrass > 0) _grassField.SetValue(ClutterSystem.instance, _snapGrass);
            if (Optimizer.ShadowMetres != null) Optimizer.ShadowMetres.Value = _snapShadowM;
            if (Optimizer.ParticleMetres != null) Optimizer.ParticleMetres.Value = _snapParticleM;
        }

        private static void StartNextProbe(float now)
        {
            if (_probes.Count == 0) BuildProbes();
            // Tests go round the list in turn and wrap to the first.
            _probeIndex = (_probeIndex + 1) % _probes.Count;
            // Skip past a setting that recently made no difference
            if (_findings.TryGetValue(_probes[_probeIndex].name, out string prev) && prev.StartsWith("no help")
                && now - _nextProbeAllowed < 60f)
                _probeIndex = (_probeIndex + 1) % _probes.Count;

            // The snapshot is taken before lowering, so a failed test puts back all five values as
            // they were.
            Snapshot();
            // The test's baseline is the smoothed frame rate at that moment.
            _probeBaseFps = _fps;
            _probes[_probeIndex].lower();
            _probing = true;
            _probeStart = now;
            _probeFrames = 0f; _probeTime = 0f;
            string msg = $"Performance: trying only '{_probes[_probeIndex].desc}' (lowered a little) to see if it is the cause of low frames.";
            BrareViaPlugin.Log.LogInfo(msg);
            StutterLog.Note(msg);
        }

        private static void FinishCurrentProbe()
        {
            _probing = false;
            // The caller only finishes a test after more than 1 s of counted frames, so this never
            // divides by zero.
            float measured = _probeFrames / _probeTime;
            var p = _probes[_probeIndex];
            string verdict;
            // As with levels, a setting must bring more than 5 % to stay lowered. From 40 fps,
            // that means over 42.
            if (measured > _probeBaseFps * 1.05f)
            {
                verdict = $"helped: frames went from about {_probeBaseFps:0} to {measured:0}";
                _findings[p.name] = verdict;
                string msg = $"Performance: '{p.desc}' is helping. Frames improved from about {_probeBaseFps:0} to {measured:0}. Keeping this one lower. Other settings left alone.";
                BrareViaPlugin.Log.LogInfo(msg);
                StutterLog.Note(msg);
                // Leave it lowered.
                _kept = true;
            }
            else
            {
                verdict = $"no help: {measured:0} fps vs {_probeBaseFps:0} before";
                RestoreSnapshot();
                _findings[p.name] = verdict;
                string msg = $"Performance: lowering '{p.desc}' did not help frames (still about {measured:0}). Put it back. Trying something else next time.";
                BrareViaPlugin.Log.LogInfo(msg);
                StutterLog.Note(msg);
            }
            // Wait 15 s before the next test, whatever the verdict.
            _nextProbeAllowed = Time.unscaledTime + 15f;
        }

        private static void StopProbing(string why)
        {
            // This is called on every tick out of the world, and returns at once when no test is
            // running.
            if (!_probing) return;
            RestoreSnapshot();
            _probing = false;
            StutterLog.Note("Performance: stopped testing settings (" + why + ").");
        }

        // FpsGovernor's contribution to FRAME LOG lines: this period's average per
        // level in plain words, or what isolation has found so far.
        internal static string FpsReport()
        {
            var sb = new StringBuilder();
            if (IsolateSettings != null && IsolateSettings.Value && _findings.Count > 0)
            {
                sb.Append("What the governor found about your graphic settings: ");
                bool first = true;
                foreach (var kv in _findings)
                {
                    if (!first) sb.Append("; ");
                    first = false;
                    sb.Append(kv.Key + " — " + kv.Value);
                }
                sb.Append(". Only settings that actually improved frames stay lowered.");
            }
            else
            {
                // Only levels held for more than 1 s are reported.
                for (int i = 0; i < 6; i++)
                    if (_lvTime[i] > 1f)
                    {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append($"level {i}: {_lvFrames[i] / _lvTime[i]:0} fps over {_lvTime[i]:0} s");
                    }
            }
            // The tallies are cleared on every call, so each report covers only the time since the
            // previous one.
            Array.Clear(_lvFrames, 0, 6);
            Array.Clear(_lvTime, 0, 6);
            // Null means nothing to report for this period.
            return sb.Length == 0 ? null : sb.ToString();
        }

        internal static void SetLevel(int level, string why)
        {
            // Every request is clamped to 0..Top, so a lowered MaxLevel also limits later steps.
            level = Mathf.Clamp(level, 0, Top);
            // Level 0 is applied again even when already there, so game and Balrond values are
            // always put back on restore.
            if (level == Level && level != 0) return; // level 0 is also the restore after an error
            // a deliberate downward move (over-fps relief) cancels a gain-test in flight
            if (!why.StartsWith("no gain") && level < Level) _judging = false;
            int previous = Level;
            Level = level;
            try { GameLevers(); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("FpsGovernor: game settings: " + e.Message); }
            try { BalrondLevers(); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("FpsGovernor: BalrondCoreOptimizer: " + e.Message); }
            if (previous != level)
            {
                string plain = why.Contains("no gain")
                    ? "that change did not help frames, so it was put back"
                    : level > previous ? "frames were low, so several settings were lowered together" : "frames recovered, so settings were raised back";
                string line = $"FpsGovernor: level {previous} -> {level} ({why}). In plain words: {plain}.";
                BrareViaPlugin.Log.LogInfo(line);
                StutterLog.Note(line);
            }
        }

        private static void GameLevers()
        {
            // When UseGameSettings is off, the levers run as level 0 and put back the base values
            // while the level stays up.
            bool on = Level > 0 && UseGameSettings.Value;
            if (!_haveBase)
            {
                // No base is captured at level 0. Nothing is written until a first real step, so
                // the game's values are never touched otherwise.
                if (!on) return;
                // The player's own value, when set, is the base the factors apply to. Otherwise
                // the game's current value is used.
                _baseLod = ViewDistance != null && ViewDistance.Value > 0f ? ViewDistance.Value : QualitySettings.lodBias;
                _baseShadow = ShadowDistance != null && ShadowDistance.Value > 0f ? ShadowDistance.Value : QualitySettings.shadowDistance;
                _baseGrass = -1;
                if (!_grassLooked) { _grassLooked = true; _grassField = AccessTools.Field(typeof(ClutterSystem), "m_distance"); }
                if (_grassField != null && ClutterSystem.instance != null)
                    _baseGrass = GrassDistance != null && GrassDistance.Value > 0f ? GrassDistance.Value : (float)_grassField.GetValue(ClutterSystem.instance);
                _haveBase = true;
            }
            int l = on ? Level : 0;
            // Example: base lodBias 2 at level 3 gives 1.4, and a 100 m shadow base gives 55 m.
            QualitySettings.lodBias = _baseLod * Lod[l];
            QualitySettings.shadowDistance = _baseShadow * Dist[l];
            if (_baseGrass > 0 && _grassField != null && ClutterSystem.instance != null)
                _grassField.SetValue(ClutterSystem.instance, _baseGrass * Dist[l]);
            // The base is dropped at level 0, so the next step captures fresh values, including
            // any the player changed in between.
            if (l == 0) _haveBase = false;
        }

        private static ConfigFile BalrondConfig()
        {
            // Returns null when BalrondCoreOptimizer is not loaded or has no instance, and the
            // Balrond levers then do nothing.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("balrond.astafaraios.BalrondCoreOptimizer", out var info) || info?.Instance == null) return null;
            return info.Instance.Config;
        }

        private static void BalrondLevers()
        {
            var cfg = BalrondConfig();
            if (cfg == null) return;
            int l = UseBalrond.Value ? Level : 0;
            // At level 0 with no stored originals there is nothing to put back.
            if (l == 0 && _balrondBase.Count == 0) return;
            // With saving off, lowered rates stay in memory and never reach BalrondCoreOptimizer's
            // file. The finally block sets saving back even if a write throws.
            bool was = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (var (section, key) in BalrondRates)
                {
                    var def = new ConfigDefinition(section, key);
                    if (!cfg.ContainsKey(def)) continue;
                    var entry = cfg[def];
                    string id = section + "/" + key;
                    // The original is stored only the first time. Every level scales from it,
                    // never from an already lowered value.
                    if (!_balrondBase.ContainsKey(id)) _balrondBase[id] = entry.BoxedValue;
                    object baseVal = _balrondBase[id];
                    if (l == 0) entry.BoxedValue = baseVal;
                    else
                    {
                        // Example: 10 updates per second at level 2 gives 5. Whole-number settings
                        // never drop below 1, and others never below 0.5.
                        float b = Convert.ToSingle(baseVal) * BalrondRate[l];
                        entry.BoxedValue = entry.SettingType == typeof(int) ? (object)Mathf.Max(1, Mathf.RoundToInt(b))
                            : entry.SettingType == typeof(double) ? (object)(double)Mathf.Max(0.5f, b)
                            : (object)Mathf.Max(0.5f, b);
                    }
                }
            }
            finally { cfg.SaveOnConfigSet = was; }
            // Clearing after the restore lets the next lowering capture the current values again.
            if (l == 0) _balrondBase.Clear();
        }

        internal static void Restore()
        {
            // The test is undone first. Level 0 then puts back anything the level system changed,
            // including Balrond rates.
            StopProbing("game closing");
            SetLevel(0, "game closing");
        }
    }
}
