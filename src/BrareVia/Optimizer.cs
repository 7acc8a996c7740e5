using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Optimizer -- Eternal's own performance work. Run times each labelled piece of per-frame
    // work for the stutter log. Tick switches off the shadows of the lights of fires and smelters
    // farther than ShadowMetres from the camera and stops their particles farther than
    // ParticleMetres, and puts both back when they come near again. Mode scales the two
    // distances; Auto does the work only while frames are under TargetFps. With Conservative on
    // only the shadows are touched (nothing the player sees goes missing). Otherwise managed
    // memory grown far past the start-up baseline is collected once after leaving a world.
    internal static class Optimizer
    {
        internal enum PerfMode { Auto, Quality, Balanced, Speed }

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<PerfMode> Mode;
        internal static ConfigEntry<bool> Conservative;
        internal static ConfigEntry<float> TargetFps;
        internal static ConfigEntry<float> ShadowMetres;
        internal static ConfigEntry<float> ParticleMetres;
        internal static long BootManaged;

        private static readonly Dictionary<Light, LightShadows> _shadowsOff = new Dictionary<Light, LightShadows>();
        private static readonly HashSet<ParticleSystem> _stopped = new HashSet<ParticleSystem>();
        private static float _fps = 60f;
        private static float _next;
        private static bool _wasInWorld;

        internal static string Shown => Enabled != null && Enabled.Value
            ? Mode.Value + (Conservative.Value ? ", safe parts only" : "")
            : "off";

        internal static void Apply(Harmony h)
        {
            ConfigFile cfg = BrareViaPlugin.Instance.Config;
            Enabled = cfg.Bind("Performance", "Optimizer", true,
                EternalLocalization.ConfigText("Eternal's own performance work: far fires and smelters drop their light shadows and particles."));
            Mode = cfg.Bind("Performance", "OptimizerMode", PerfMode.Auto,
                EternalLocalization.ConfigText("Auto = only while frames are under TargetFps. Quality / Balanced / Speed = always, from 1.5x / 1x / 0.6x the distances below."));
            Conservative = cfg.Bind("Performance", "OptimizerSafeOnly", false,
                EternalLocalization.ConfigText("Only switch off far light shadows; leave particles and memory alone."));
            TargetFps = cfg.Bind("Performance", "TargetFps", 60f,
                new ConfigDescription(EternalLocalization.ConfigText("Frame rate the optimizer (Auto) and the FpsGovernor aim for."), new AcceptableValueRange<float>(20f, 240f)));
            ShadowMetres = cfg.Bind("Performance", "OptimizerShadowMetres", 40f,
                new ConfigDescription(EternalLocalization.ConfigText("Lights of fires and smelters farther than this (metres) cast no shadows."), new AcceptableValueRange<float>(10f, 300f)));
            ParticleMetres = cfg.Bind("Performance", "OptimizerParticleMetres", 60f,
                new ConfigDescription(EternalLocalization.ConfigText("Smoke and fire particles farther than this (metres) are stopped."), new AcceptableValueRange<float>(10f, 300f)));
            // Any change puts everything back; the next Tick applies the new settings.
            Enabled.SettingChanged += (s, e) => Restore();
            Mode.SettingChanged += (s, e) => Restore();
            Conservative.SettingChanged += (s, e) => Restore();
        }

        /// <summary>Times one labelled piece of work for the stutter log. Errors go on to the caller.</summary>
        internal static void Run(string name, Action work)
        {
            long start = Stopwatch.GetTimestamp();
            try { work(); }
            finally { StutterLog.Add(name, (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency); }
        }

        internal static void Tick()
        {
            if (Enabled == null) return;
            float dt = Time.unscaledDeltaTime;
            if (dt > 0f) _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);
            Player p = Player.m_localPlayer;
            if (!Enabled.Value || p == null)
            {
                if (_wasInWorld && p == null) { _wasInWorld = false; Restore(); TrimMemory(); }
                return;
            }
            _wasInWorld = true;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            if (Mode.Value == PerfMode.Auto && _fps >= TargetFps.Value)
            {
                // Put back only with clear headroom, so the work does not flap at the target.
                if (_fps > TargetFps.Value + 10f) Restore();
                return;
            }
            float scale = Mode.Value == PerfMode.Quality ? 1.5f : Mode.Value == PerfMode.Speed ? 0.6f : 1f;
            Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : p.transform.position;
            float shadowM = ShadowMetres.Value * scale;
            float particleM = ParticleMetres.Value * scale;
            foreach (Fireplace f in LiveObjects.Alive(LiveObjects.Fires)) Cull(f, eye, shadowM, particleM);
            foreach (Smelter s in LiveObjects.Alive(LiveObjects.Smelters)) Cull(s, eye, shadowM, particleM);
        }

        private static void Cull(Component owner, Vector3 eye, float shadowM, float particleM)
        {
            float d = Vector3.Distance(eye, owner.transform.position);
            var parts = LiveObjects.Parts(owner);
            foreach (Light l in parts.ls)
            {
                if (l == null) continue;
                if (d > shadowM)
                {
                    if (l.shadows != LightShadows.None && !_shadowsOff.ContainsKey(l)) { _shadowsOff[l] = l.shadows; l.shadows = LightShadows.None; }
                }
                else if (_shadowsOff.TryGetValue(l, out LightShadows was)) { l.shadows = was; _shadowsOff.Remove(l); }
            }
            if (Conservative.Value) return;
            foreach (ParticleSystem ps in parts.ps)
            {
                if (ps == null) continue;
                if (d > particleM)
                {
                    if (ps.isPlaying && _stopped.Add(ps)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                else if (_stopped.Remove(ps)) ps.Play();
            }
        }

        /// <summary>Puts back every shadow and particle this class changed.</summary>
        private static void Restore()
        {
            foreach (KeyValuePair<Light, LightShadows> kv in _shadowsOff) if (kv.Key != null) kv.Key.shadows = kv.Value;
            _shadowsOff.Clear();
            foreach (ParticleSystem ps in _stopped) if (ps != null) ps.Play();
            _stopped.Clear();
        }

        /// <summary>After leaving a world, managed memory more than 1 GB over the start-up baseline is collected once.</summary>
        private static void TrimMemory()
        {
            if (!Enabled.Value || Conservative.Value || BootManaged <= 0) return;
            long now = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
            if (now - BootManaged < (1L << 30)) return;
            GC.Collect();
            BrareViaPlugin.Log.LogInfo("Optimizer: managed memory " + (now >> 20) + " MB (start " + (BootManaged >> 20) + " MB) collected after leaving the world.");
        }
    }
}
