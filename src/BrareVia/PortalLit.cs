using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Cosmetic per-portal behaviour: recolours or restores the swirl, builds the sheet,
    /// and keeps the remote destination effect awake.
    ///
    /// PORTAL - the remote destination is `m_target_found`. It is activated again, together
    /// with whatever sits under it, on every tick.
    /// </summary>
    internal sealed class PortalLit : MonoBehaviour
    {
        bool _sheetTried;
        bool _iced;
        bool _restored;
        string _lastStyle;
        string _lastFx;
        float _next;
        /// <summary>
        /// Static, so one diagnostic runs per process: the first portal to reach its 4 s mark logs,
        /// and the others skip it.
        /// </summary>
        static bool _diagDone;
        TeleportWorld _tw;
        static FieldInfo _targetField;
        /// <summary>
        /// Static, so the field lookup happens once for all portals. If the field is absent, the
        /// target stays null and every portal falls back to the name scan.
        /// </summary>
        static bool _targetLooked;
        float _diagAt = -1f;   // set on the first tick; the check runs 4 s later
        void Diag()
        {
            // Set before the log is built, so a throw inside Diag still counts as done and is
            // never retried.
            _diagDone = true;
            var sb = new StringBuilder("Portals: swirl check (4 s after load):");
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                var psr = ps.GetComponent<ParticleSystemRenderer>();
                string mat = psr != null && psr.sharedMaterial != null
                    ? psr.sharedMaterial.name + " / " + (psr.sharedMaterial.shader != null ? psr.sharedMaterial.shader.name : "?")
                    : "no material";
                sb.Append("\n   ").Append(ps.name)
                  .Append(": active=").Append(ps.gameObject.activeInHierarchy)
                  .Append(" playing=").Append(ps.isPlaying)
                  .Append(" particles=").Append(ps.particleCount)
                  .Append(" renderer=").Append(psr != null && psr.enabled)
                  .Append(" material=").Append(mat)
                  .Append(" emission=").Append(ps.emission.enabled)
                  .Append(" rate=").Append(ps.emission.rateOverTime.constant.ToString("0.#"))
                  .Append(" dist=").Append(ps.emission.rateOverDistance.constant.ToString("0.#"))
                  .Append(" loop=").Append(ps.main.loop)
                  .Append(" max=").Append(ps.main.maxParticles)
                  .Append(" size=").Append(ps.main.startSize.constant.ToString("0.##"))
                  .Append(" life=").Append(ps.main.startLifetime.constant.ToString("0.##"));
            }
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
                sb.Append("\n   mesh ").Append(mr.name)
                  .Append(": enabled=").Append(mr.enabled)
                  .Append(" visible=").Append(mr.isVisible);
            BrareViaPlugin.Log.LogInfo(sb.ToString());
        }
        void Update()
        {
            if (!_diagDone)
            {
                if (_diagAt < 0f) { _diagAt = Time.time + 4f; }
                else if (Time.time >= _diagAt) { try { Diag(); } catch { } }
            }
            // Idle cost scales with the portal count. Portals get a slower pass once their
            // sheet has been tried and they are more than 80 m from the player;
            // within 80 m every portal keeps the responsive 0.5 s rate.
            if (Time.time < _next) return;
            Player lp = Player.m_localPlayer;
            bool idle = lp != null &&
                (lp.transform.position - transform.position).sqrMagnitude > 6400f;  // 80 m
            // The slow 3 s rate needs both distance and a tried sheet. With no local player, idle
            // is false and the rate stays 0.5 s.
            _next = Time.time + (idle && _sheetTried ? 3f : 0.5f);
            try
            {
                // The next check time is already set, so vanilla portals still come back here
                // every 0.5 or 3 s.
                if (!PortalMenu.On) return;                                        // a vanilla portal: untouched
                if (_tw == null) _tw = GetComponent<TeleportWorld>();
                string style = PortalFrameless.Style?.Value ?? "Sheet";
                bool onPlacement = _lastStyle == null || string.Equals(_lastStyle, style, StringComparison.Ordinal);
                // The style differs from the last tick's style. The first tick, with no last
                // style, is not treated as a change.
                if (_lastStyle != null && !onPlacement)
                {
                    _iced = false;                               // restore everything touched so far …
                    var s = GetComponentInChildren<PortalSheet>(true);
                    if (s != null) s.gameObject.SetActive(PortalSheet.On);
                    _sheetTried = false;                         // … and re-evaluate the placement
                    PortalFrameless.ApplyFrameLive(_tw);
                }
                _lastStyle = style;
                string fxKey = PortalLook.FxKey;                 // a changed FX list recolours the swirl afresh
                // On the first tick there is no previous FX key, so no recolour is forced.
                if (_lastFx != null && _lastFx != fxKey) _iced = false;
                _lastFx = fxKey;
                if (PortalLook.Active)
                {
                    _restored = false;
                    // Recolours once. It runs again only after a style change, an FX change or a
                    // return from vanilla.
                    if (!_iced) { _iced = true; PortalLook.RecolourLive(gameObject); }
                }
                else
                {
                    _iced = false;
                    // Back on vanilla: put the vanilla prefabs back and restore this portal's look once.
                    if (!_restored)
                    {
                        _restored = true;
                        PortalLook.EnsureVanillaPrefabs();
                        PortalLook.Restore(gameObject);
                    }
                }
                if (PortalSheet.On && !_sheetTried) { _sheetTried = true; PortalSheet.Build(_tw); }
                if (_targetField == null && !_targetLooked)
                {
                    _targetLooked = true;
                    _targetField = AccessTools.Field(typeof(TeleportWorld), "m_target_found");
                }
                var target = _tw != null && _targetField != null ? _targetField.GetValue(_tw) : null;
                // the field may hold a GameObject or a component on it
                GameObject t = target as GameObject ?? (target as Component)?.gameObject;
                if (t != null)
                {
                    WakeCached(t);
                    ApplyCentre();
                }
                else
                {
                    // No target found: wake every child that looks like a portal effect.
                    // Re-scans about every 0.5 s.
                    foreach (var tr in GetComponentsInChildren<Transform>(true))
                    {
                        string n = tr.name.ToLowerInvariant();
                        if (n.Contains("target") || n.Contains("swirl") || n.Contains("effect") || n.Contains("portal"))
                            Wake(tr.gameObject);
                    }
                }
            }
            catch { }    // a client-side cosmetic - never worth an exception
        }
        // The swirl's centre is its own particle system ("black_suck"). The centre setting
        // scales its start size on top of its own base size: near 0 hides the centre, higher makes it bigger.
        // Remote target effects are cosmetic; the destination still teleports.
        readonly Dictionary<ParticleSystem, float> _centreBase = new Dictionary<ParticleSystem, float>();
        float _centreWas = -1f;
        bool _centreOn;
        void ApplyCentre()
        {
            bool want = !PortalSheet.On && PortalLook.Active;
            // A missing setting means 1. Values are clamped to 0..2.
            float c = PortalLook.Centre != null ? Mathf.Clamp(PortalLook.Centre.Value, 0f, 2f) : 1f;
            // When the centre is not wanted, it resets to 1 so the stored base sizes come back
            // once. After that, this returns early.
            if (!want) { c = 1f; if (!_centreOn) return; }
            // Skips when the value is unchanged, but only after at least one base size has been
            // captured.
            if (Mathf.Approximately(c, _centreWas) && _centreBase.Count > 0) return;
            _centreWas = c; _centreOn = want;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                // Exact name match, ignoring case.
                if (ps == null || ps.name.ToLowerInvariant() != "black_suck") continue;
                float b;
                // The base is captured the first time each system is seen, so repeated settings
                // never compound. Example: base 0.8 with centre 1.5 gives 1.2; centre 0 gives
                // 0.0008.
                if (!_centreBase.TryGetValue(ps, out b)) { b = ps.main.startSizeMultiplier; _centreBase[ps] = b; }
                var mm = ps.main; mm.startSizeMultiplier = b * Mathf.Max(c, 0.001f);   // kept just above 0
            }
        }
        // The wake set is cached per target and sheet state, so each tick only re-checks it.
        GameObject _wakeGo;
        bool _wakeSheet;
        ParticleSystem[] _wakePs;
        Light[] _wakeLights;
        Renderer[] _wakeRenderers;
        void WakeCached(GameObject go)
        {
            bool sheet = PortalSheet.On;      // don't keep re-lighting the swirl under the sheet
            // Rebuilds the cache when the target or the sheet state changes, or before the first
            // build.
            if (go != _wakeGo || sheet != _wakeSheet || _wakePs == null)
            {
                _wakeGo = go; _wakeSheet = sheet;
                var ps = new List<ParticleSystem>();
                foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    string n = p.name.ToLowerInvariant();
                    // While the sheet is on, these two are switched off and kept out of the wake
                    // set.
                    if (sheet && (n == "black_suck" || n == "blue flames")) { if (p.gameObject.activeSelf) p.gameObject.SetActive(false); continue; }
                    ps.Add(p);
                }
                _wakePs = ps.ToArray();
                _wakeLights = go.GetComponentsInChildren<Light>(true);
                _wakeRenderers = go.GetComponentsInChildren<Renderer>(true);
            }
            if (!go.activeSelf) go.SetActive(true);
            foreach (var ps in _wakePs)
            {
                if (ps == null) continue;
                if (!ps.gameObject.activeSelf) ps.gameObject.SetActive(true);
                var em = ps.emission;
                if (!em.enabled) em.enabled = true;                         // a dormant prefab closes it outright
                // Forces the rate of 12 only when the system has no time rate, no distance rate
                // and no bursts.
                if (em.rateOverTime.constant <= 0.01f && em.rateOverDistance.constant <= 0.01f && em.burstCount == 0)
                    em.rateOverTime = 12f;                                  // a zero rate emits nothing even while playing
                var main = ps.main;
                if (!main.loop) main.loop = true;
                if (!ps.isPlaying) ps.Play();
            }
            foreach (var l in _wakeLights) if (l != null && !l.enabled) l.enabled = true;
            foreach (var r in _wakeRenderers) if (r != null && !r.enabled) r.enabled = true;
        }
        /// <summary>
        /// Uncached fallback that runs on every tick. Under the sheet it leaves the two centre
        /// systems untouched rather than switching them off.
        /// </summary>
        static void Wake(GameObject go)
        {
            if (!go.activeSelf) go.SetActive(true);
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (PortalSheet.On && (p.name.ToLowerInvariant() == "black_suck" || p.name.ToLowerInvariant() == "blue flames")) continue;   // under the sheet the centre sphere and blue flames are left as they are
                if (!p.gameObject.activeSelf) p.gameObject.SetActive(true);
                var em = p.emission;
                if (!em.enabled) em.enabled = true;                         // a dormant prefab closes it outright
                if (em.rateOverTime.constant <= 0.01f && em.rateOverDistance.constant <= 0.01f && em.burstCount == 0)
                    em.rateOverTime = 12f;                                  // a zero rate emits nothing even while playing
                var main = p.main;
                if (!main.loop) main.loop = true;
                if (!p.isPlaying) p.Play();
            }
            // Lights and renderers are enabled without exception, including those under the
            // skipped systems.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = true;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }
    }
}
