/*
 * A Player.Update postfix tracks how far the local player has run horizontally without a break and
 * charges extra stamina in proportion to that distance and the player's run drain. Static fields
 * carry the distance, rest timer and last position from frame to frame. Init binds the entries the
 * postfix reads, and until Enabled is bound the postfix does nothing.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // RunFatigue: while you keep running, running drains more stamina the further the run goes.
    // When you stop running (walking, swimming, attacking, standing) the distance decays after half
    // a second and resets after 2 s. Local player only; writes no synced state.
    //
    // It is additional stamina use on your own character, not movement speed or a max reduction.
    internal static class RunFatigue
    {
        /// <summary>
        /// Read by reflection each running frame; when the field is not found, a drain of 10 is
        /// assumed.
        /// </summary>
        private static readonly FieldInfo Drain = AccessTools.Field(typeof(Player), "m_runStaminaDrain");

        private static float _dist, _restFor;
        private static Vector3 _last;
        private static bool _hasLast;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Meters;
        internal static ConfigEntry<float> MaxExtra;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Difficulty", "RunFatigueEnabled", true,
                EternalLocalization.ConfigText("The further you run without stopping, the more stamina running costs."));
            Meters = cfg.Bind("Difficulty", "MetersToFullFatigue", 400f, new ConfigDescription(EternalLocalization.ConfigText("Distance run without a pause at which the extra cost reaches its limit."),
                new AcceptableValueRange<float>(50f, 5000f)));
            MaxExtra = cfg.Bind("Difficulty", "MaxExtraDrain", 2f, new ConfigDescription(EternalLocalization.ConfigText("Extra drain at the limit, as a multiple of the normal run drain (2 = running then costs three times as much as it did at the start)."),
                new AcceptableValueRange<float>(0f, 10f)));
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo upd = AccessTools.Method(typeof(Player), "Update");
                if (upd != null)
                    h.Patch(upd, postfix: new HarmonyMethod(typeof(RunFatigue), nameof(UpdatePostfix)));
            }
            catch (System.Exception e) { BrareViaPlugin.Log.LogWarning($"RunFatigue patch failed: {e.Message}"); }
        }

        private static void UpdatePostfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || Enabled == null || !Enabled.Value) return;
                float dt = Time.deltaTime;
                Vector3 p = __instance.transform.position;
                if (__instance.IsRunning() && !__instance.IsSwimming() && !__instance.InAttack())
                {
                    _restFor = 0f;
                    // Only horizontal movement counts, so climbing or falling adds nothing; the
                    // first frame has no previous position and adds nothing.
                    if (_hasLast) _dist += Vector3.Distance(new Vector3(p.x, 0, p.z), new Vector3(_last.x, 0, _last.z));
                    float baseDrain = Drain != null ? (float)Drain.GetValue(__instance) : 10f;
                    float f = Mathf.Clamp01(_dist / Mathf.Max(1f, Meters.Value));
                    // Example: drain 10, MaxExtra 2, 200 of 400 m run gives f = 0.5 and 10 extra
                    // stamina per second, so 0.2 in a 0.02 s frame.
                    float extra = baseDrain * MaxExtra.Value * f * dt;
                    if (extra > 0f) __instance.UseStamina(extra);
                }
                else
                {
                    // After 0.5 s of rest the distance shrinks by 40 m per second, so at most
                    // about 60 m is lost before the full reset at 2 s.
                    _restFor += dt;
                    if (_restFor > 2f) _dist = 0f;
                    else if (_restFor > 0.5f) _dist = Mathf.Max(0f, _dist - 40f * dt);
                }
                // Updated every frame, resting ones too, so walking between runs never counts as
                // run distance.
                _last = p; _hasLast = true;
            }
            catch { }
        }
    }
}
