/*
 * Adds two bow tweaks for the local player, set up by Init, which binds config entries and
 * installs Harmony postfixes. A postfix on the game camera's update blends the field of view
 * toward a zoomed value while the zoom key is held during a bow draw. It remembers the last value
 * it wrote so it can tell the game's own FOV apart from its own. A postfix on each declared
 * Projectile method named Setup scales gravity and, through reflected fields, velocity of bow
 * arrows the local player shoots. Both postfixes swallow exceptions, so a failure leaves the
 * game's own values in place.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Eternal.ArcheryPlus
{
    // Archery+: aim like a pro. (1) Hold a zoom key while drawing a bow to zoom the camera in
    // for a steady view of your aim. (2) Your own bow arrows fly a touch flatter and quicker,
    // and hold their gravity a little longer, so they land near where you aimed.
    internal static class ArcheryPlusFeature
    {
        private static ManualLogSource _log;

        // ---- config ----
        private static ConfigEntry<bool> _zoomOn, _physicsOn;
        private static ConfigEntry<KeyCode> _zoomKey;
        private static ConfigEntry<float> _zoomFactor, _gravity, _speed;

        // ---- zoom state ----
        private static float _t;        // 0..1 blend
        /// <summary>
        /// Holds the FOV this code last set, or -1 when not zooming; -1 never matches a real FOV,
        /// so the next frame takes the game's value as _base.
        /// </summary>
        private static float _written = -1f;
        /// <summary>
        /// The game's unzoomed FOV, which the zoom divides.
        /// </summary>
        private static float _base;

        // ---- reflected arrow fields (tolerant of name differences across versions) ----
        private static FieldInfo _velField, _ownerField;

        /// <summary>
        /// Must run before the patches fire, since both postfixes read the config entries and
        /// reflected fields set here.
        /// </summary>
        internal static void Init(Harmony harmony, ManualLogSource log, ConfigFile cfg)
        {
            _log = log;

            _zoomOn    = cfg.Bind("Archery", "Zoom", true,
                "Hold the zoom key while drawing a bow to zoom the camera in.");
            _zoomKey   = cfg.Bind("Archery", "ZoomKey", KeyCode.Mouse1, "Key held to zoom while drawing a bow (default: right mouse button).");
            _zoomFactor = cfg.Bind("Archery", "ZoomFactor", 2.5f,
                new ConfigDescription("How much the zoom magnifies (2.5 = 2.5 times closer).", new AcceptableValueRange<float>(1.1f, 6f)));

            _physicsOn = cfg.Bind("Archery", "FlatterArrows", true,
                "Your own bow arrows fall more slowly and fly a little faster, so shots land closer to where you aim.");
            _gravity   = cfg.Bind("Archery", "ArrowGravity", 0.6f,
                new ConfigDescription("Multiplies how fast your arrows drop (1 = the game's drop, lower = flatter).", new AcceptableValueRange<float>(0f, 1.5f)));
            _speed     = cfg.Bind("Archery", "ArrowSpeed", 1.15f,
                new ConfigDescription("Multiplies the speed of your bow arrows (1 = the game's speed).", new AcceptableValueRange<float>(0.5f, 3f)));

            try
            {
                var cam = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
                if (cam != null)
                    harmony.Patch(cam, postfix: new HarmonyMethod(typeof(ArcheryPlusFeature), nameof(CameraPostfix)));

                // resolve arrow velocity / owner fields (names vary across Valheim versions)
                _velField = AccessTools.Field(typeof(Projectile), "m_vel") ?? AccessTools.Field(typeof(Projectile), "m_velocity");
                _ownerField = AccessTools.Field(typeof(Projectile), "m_owner");
                // Every declared overload named Setup gets the same postfix.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(Projectile)))
                    if (m.Name == "Setup")
                    {
                        var hm = new HarmonyMethod(typeof(ArcheryPlusFeature), nameof(SetupPostfix)) { priority = Priority.First };
                        harmony.Patch(m, postfix: hm);
                    }
            }
            catch (Exception e) { _log?.LogError("ArcheryPlus: hooks failed: " + e); }
        }

        private static bool Drawing(Player p)
        {
            try
            {
                var w = p.GetCurrentWeapon();
                // Counts as drawing only with a bow equipped and the draw above 1%; any exception
                // reads as not drawing.
                return w != null && w.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Bows
                       && p.GetAttackDrawPercentage() > 0.01f;   // mid-draw
            }
            catch { return false; }
        }

        private static void CameraPostfix()
        {
            try
            {
                var cam = Camera.main;
                var p = Player.m_localPlayer;
                if (cam == null) return;

                bool want = _zoomOn.Value && p != null && Input.GetKey(_zoomKey.Value) && Drawing(p);
                // The blend moves in at 5 units per second (full zoom in 0.2 s) and out at 4 (0.25
                // s).
                _t = Mathf.MoveTowards(_t, want ? 1f : 0f, Time.deltaTime * (want ? 5f : 4f));

                float cur = cam.fieldOfView;
                // If the FOV differs from what was written last frame, the game changed it, so
                // that becomes the new base.
                if (!Mathf.Approximately(cur, _written)) _base = cur;   // the game's own FOV

                // Once fully blended out, writing stops and the game's FOV stands.
                if (_t <= 0.001f) { _written = -1f; return; }
                // Example: base 65, factor 2.5, _t 0.5 gives SmoothStep 0.5, divisor 1.75, FOV
                // about 37.1; at _t 1 it is 26. The factor is clamped to at least 1.1.
                float target = _base / Mathf.Lerp(1f, Mathf.Max(1.1f, _zoomFactor.Value), Mathf.SmoothStep(0f, 1f, _t));
                cam.fieldOfView = target;
                _written = cam.fieldOfView;
            }
            catch { }
        }

        private static void SetupPostfix(Projectile __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (__instance == null || !_physicsOn.Value || Player.m_localPlayer == null) return;
                if (item == null || item.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Bows) return;  // your bow arrows only
                // If the owner field was not found, or the owner is anyone else, the arrow is left
                // alone.
                if (_ownerField == null || !(_ownerField.GetValue(__instance) is Character owner) || owner != Player.m_localPlayer) return;

                // The default 0.6 leaves 60% of the arrow's gravity.
                __instance.m_gravity *= _gravity.Value;                       // holds longer, drops less
                // Speeds within 0.01 of 1 skip the reflection write.
                if (_velField != null && Mathf.Abs(_speed.Value - 1f) > 0.01f)
                {
                    var v = _velField.GetValue(__instance);
                    // Vector3 is a struct, so the scaled copy must be written back with SetValue.
                    if (v is Vector3 vel) _velField.SetValue(__instance, vel * _speed.Value);
                }
            }
            catch { }
        }
    }
}
