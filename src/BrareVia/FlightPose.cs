using System;
using UnityEngine;
using HarmonyLib;

namespace BrareVia
{
    /// <summary>
    /// Cosmetic flight pose: while the flight power turns the local player head-first, the visual
    /// model is eased into a prone pose about the pelvis, with wind streaks and expanding rings
    /// along the body axis. Touches no game logic and reads only the Flight statics.
    /// </summary>
    internal sealed class FlightPose : MonoBehaviour
    {
        /// <summary>
        /// The model the captured base pose belongs to; any other transform in m_visual triggers a
        /// fresh capture.
        /// </summary>
        private Transform _visual;
        private Vector3 _basePos;
        private Quaternion _baseRot;
        private bool _have;
        /// <summary>
        /// 0 = upright, 1 = full pose; always eased toward 0 or 1, so it stays within that range.
        /// </summary>
        internal static float Tilt { get; private set; }

        /// <summary>Resets the shared tilt to upright.</summary>
        internal static void SnapUpright() => Tilt = 0f;

        private void LateUpdate()
        {
            Optimizer.Run("FlightPose LateUpdate", LateUpdateInner);
        }

        private void LateUpdateInner()
        {
            try
            {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // No local player (logout): back to upright and forget the captured model.
                Tilt = 0f;
                _visual = null;
                _have = false;
                return;
            }
            // Unity's overloaded null check also treats a destroyed GameObject as missing.
            Transform v = Fast.Field<GameObject>(p, "m_visual") is GameObject vg && vg != null ? vg.transform : null;
            if (v == null) return;
            if (v != _visual)
            {
                // First sight of this player's model, or its model was replaced: capture upright
                // FIRST, then ease.
                _visual = v;
                _basePos = v.localPosition;
                _baseRot = v.localRotation;
                _have = true;
                Tilt = 0f;
            }
            float target = Flight.HeadFirstNow(p) ? 1f : 0f;
            // Rates are per second: a full ease in takes about 0.45 s, a full settle back about
            // 0.29 s.
            float rate = target > Tilt ? 2.2f : 3.5f;   // ease in, settle back a bit faster
            Tilt = Mathf.MoveTowards(Tilt, target, Time.deltaTime * rate);
            // SmoothStep softens both ends: with 75° configured, Tilt 0.25 gives about 11.7° and
            // Tilt 0.5 gives 37.5°.
            float deg = (Flight.TiltDegrees != null ? Flight.TiltDegrees.Value : 75f) * Mathf.SmoothStep(0f, 1f, Tilt);
            // Called before the upright return so the wind emission is switched off when the pose
            // ends.
            Wind(p, Tilt, deg);
            if (Tilt <= 0.0001f)
            {
                // Fully upright: restore the captured base pose if it was changed.
                if (_have && (v.localRotation != _baseRot || v.localPosition != _basePos))
                {
                    v.localRotation = _baseRot;
                    v.localPosition = _basePos;
                }
                return;
            }
            // Prone about a level axis through the pelvis (y=0.9 local): feet go back and down.
            Quaternion pitch = Quaternion.Euler(deg, 0f, 0f);
            Vector3 pivot = new Vector3(0f, 0.9f, 0f);
            v.localRotation = _baseRot * pitch;
            // The offset keeps the pelvis point fixed while rotating: at 90° pitch*pivot is
            // (0,0,0.9), so the shift is (0,0.9,-0.9).
            v.localPosition = _basePos + pivot - pitch * pivot;
            }
            catch (Exception e)
            {
                // A failed pose logs once and disables the component.
                BrareViaPlugin.Log.LogWarning($"Flight pose: {e.Message}");
                enabled = false;
            }
        }

        // ---- Wind streaks + rings ---------------------------------------------------------------
        // Cosmetic, local-only, created on first use. Material uses a built-in shader; if none is
        // found or creation fails, the effect is switched off for good.
        private const float Middle = 0.9f;   // pelvis height: pivot of the pose and base of the effects

        private ParticleSystem _wind, _rings;
        private bool _windFailed;            // creation failed: never retried
        private Mesh _ringMesh;
        private Material _windMat;

        /// <summary>
        /// 84 vertices are three circles of 28; 28 segments × 4 triangles × 3 indices give the 336
        /// indices below.
        /// </summary>
        private static Mesh MakeRingMesh()
        {
            // Flat ring of three 28-vertex circles (radius 0.5, 0.44, 0.36): opaque middle circle,
            // transparent inner and outer edges.
            Vector3[] v = new Vector3[84];
            Color[] c = new Color[84];
            Vector2[] u = new Vector2[84];
            for (int k = 0; k < 28; k++)
            {
                float a = k * Mathf.PI * 2f / 28f;
                float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                v[k] = new Vector3(cs * 0.5f, sn * 0.5f, 0f);
                c[k] = new Color(1f, 1f, 1f, 0f);
                v[28 + k] = new Vector3(cs * 0.44f, sn * 0.44f, 0f);
                c[28 + k] = new Color(1f, 1f, 1f, 1f);
                v[56 + k] = new Vector3(cs * 0.36f, sn * 0.36f, 0f);
                c[56 + k] = new Color(1f, 1f, 1f, 0f);
                // Every UV is the texture centre, so the mesh samples one texel; shape and fade
                // come from geometry and vertex alpha.
                u[k] = u[28 + k] = u[56 + k] = new Vector2(0.5f, 0.5f);
            }
            int[] t = new int[28 * 12];
            int q = 0;
            for (int j = 0; j < 28; j++)
            {
                // Wraps the last segment back to vertex 0 to close the ring.
                int j1 = (j + 1) % 28;
                // The first triangle pair spans the outer to the middle circle, the second pair
                // the middle to the inner.
                t[q++] = j;  t[q++] = j1;  t[q++] = 28 + j;
                t[q++] = j1; t[q++] = 28 + j1; t[q++] = 28 + j;
                t[q++] = 28 + j;  t[q++] = 28 + j1;  t[q++] = 56 + j;
                t[q++] = 28 + j1; t[q++] = 56 + j1;  t[q++] = 56 + j;
            }
            Mesh m = new Mesh { name = "EternalFlightRing", vertices = v, colors = c, uv = u, triangles = t };
            m.RecalculateBounds();
            return m;
        }

        private void Wind(Player p, float tilt, float deg)
        {
            if (_windFailed) return;
            // Below tilt 0.35 nothing is emitted; with 75° configured that is roughly 21° of lean.
            bool on = tilt > 0.35f && Flight.Wind != null && Flight.Wind.Value && p != null;
            if (_wind == null)
            {
                // Nothing is built until the effect is first needed.
                if (!on) return;
                try
                {
                    // Shader FIRST: no shader -> disable permanently and spawn NOTHING.
                    Shader sh = Shader.Find("Sprites/Default")
                        ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply")
                        ?? Shader.Find("Particles/Standard Unlit");
                    if (sh == null) { _windFailed = true; return; }
                    _windMat = new Material(sh);
                    Gradient fade = new Gradient();
                    // Alpha 0 at birth, 1 at 15% of life, 0 at death, for both streaks and rings.
                    fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });

                    // --- wind stream: stretched streaks from the edge of a cone
                    GameObject wg = new GameObject("EternalFlightWind");
                    wg.transform.SetParent(transform, false);
                    _wind = wg.AddComponent<ParticleSystem>();
                    var wm = _wind.main;
                    wm.loop = true; wm.playOnAwake = false;
                    // Local space keeps live particles with the emitter, so they follow the player
                    // instead of trailing behind in the world.
                    wm.simulationSpace = ParticleSystemSimulationSpace.Local;
                    wm.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.32f);
                    wm.startSpeed = new ParticleSystem.MinMaxCurve(4.5f, 6.5f);
                    wm.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
                    wm.startColor = new Color(0.88f, 0.95f, 1f, 0.35f);
                    wm.maxParticles = 150;                       // bounded
                    var wemi = _wind.emission; wemi.rateOverTime = 0;   // rate set per frame below
                    var wsh = _wind.shape;
                    wsh.enabled = true; wsh.shapeType = ParticleSystemShapeType.Cone;
                    wsh.angle = 32f;
                    wsh.radius = 0.28f; wsh.radiusThickness = 0f;   // edge only: nothing on the forward axis
                    var wcol = _wind.colorOverLifetime;
                    wcol.enabled = true; wcol.color = new ParticleSystem.MinMaxGradient(fade);
                    var wr = wg.GetComponent<ParticleSystemRenderer>();
                    wr.renderMode = ParticleSystemRenderMode.Stretch;
                    wr.lengthScale = 5f; wr.velocityScale = 0.05f;
                    wr.sharedMaterial = _windMat;
                    wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    wr.receiveShadows = false;
                    _wind.Play();

                    // --- rings: expanding ring meshes thrown along the same axis
                    GameObject rg = new GameObject("EternalFlightRings");
                    rg.transform.SetParent(transform, false);
                    _rings = rg.AddComponent<ParticleSystem>();
                    var rm = _rings.main;
                    rm.loop = true; rm.playOnAwake = false;
                    rm.simulationSpace = ParticleSystemSimulationSpace.Local;
                    // A ring lives 0.5 s at 2.6 m/s and travels 1.3 m; with the 0.5-radius mesh
                    // its outer diameter grows from 0.6 to about 1.58.
                    rm.startLifetime = new ParticleSystem.MinMaxCurve(0.5f);
                    rm.startSpeed = new ParticleSystem.MinMaxCurve(2.6f);
                    rm.startSize = new ParticleSystem.MinMaxCurve(0.75f);
                    rm.startColor = new Color(0.85f, 0.94f, 1f, 0.45f);
                    rm.maxParticles = 16;                        // bounded
                    var rmi = _rings.emission; rmi.rateOverTime = 0;      // rate set per frame below
                    var rsh = _rings.shape;
                    rsh.enabled = true; rsh.shapeType = ParticleSystemShapeType.Cone;
                    // Zero angle and a tiny radius launch every ring from one point straight along
                    // the axis.
                    rsh.angle = 0f; rsh.radius = 0.01f;
                    var rsz = _rings.sizeOverLifetime;
                    rsz.enabled = true;
                    rsz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                        new Keyframe(0f, 0.8f), new Keyframe(1f, 2.1f)));        // scale keys 0.8 -> 2.1
                    var rcol = _rings.colorOverLifetime;
                    rcol.enabled = true; rcol.color = new ParticleSystem.MinMaxGradient(fade);
                    var rr = rg.GetComponent<ParticleSystemRenderer>();
                    _ringMesh = MakeRingMesh();
                    rr.renderMode = ParticleSystemRenderMode.Mesh;
                    rr.mesh = _ringMesh;
                    rr.alignment = ParticleSystemRenderSpace.Local;   // rings lie in the emitter's own plane
                    rr.sharedMaterial = _windMat;
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rr.receiveShadows = false;
                    _rings.Play();
                }
                catch (Exception ex)
                {
                    _windFailed = true;
                    BrareViaPlugin.Log.LogWarning($"Flight wind: {ex.Message}");
                    // With _windFailed set, the rate code below never runs on a partly built pair.
                    return;
                }
            }
            // At full tilt this is 45 streaks and 9 rings per second: at most about 14 and 4.5
            // alive at once, under the 150 and 16 caps.
            var emi = _wind.emission; emi.rateOverTime = on ? 45f * tilt : 0f;
            var remi = _rings.emission; remi.rateOverTime = on ? 9f * tilt : 0f;
            // Switched off, the emitters stay where they are and the existing particles finish.
            if (!on) return;
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;     // straight up/down: no flat heading
            fwd.Normalize();
            float r = deg * Mathf.Deg2Rad;                           // tilted body axis
            // The axis is straight up at 0° and the flat heading at 90°; at 75° it is about 0.97
            // forward and 0.26 up.
            Vector3 axis = (fwd * Mathf.Sin(r) + Vector3.up * Mathf.Cos(r)).normalized;
            // 0.8 along the axis from the pelvis, toward the head.
            Vector3 pos = p.transform.position + Vector3.up * Middle + axis * 0.8f;
            // Cone/ring run back along the body axis: rotation = look back down it.
            Quaternion rot = Quaternion.LookRotation(-axis);
            _wind.transform.SetPositionAndRotation(pos, rot);
            _rings.transform.SetPositionAndRotation(pos, rot);
        }
    }
}
