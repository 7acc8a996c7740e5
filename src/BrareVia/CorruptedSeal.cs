using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // While a Corrupted Stone is awake, its circle is SEALED: you cannot walk, run, fly or
    // teleport out of it. The circle follows the stone, and the seal lifts once the stone
    // sleeps or its failsafe has expired.
    internal static class CorruptedSeal
    {
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Radius;

        private static CorruptedStone _held;   // the stone holding the local player, if any
        /// <summary>
        /// Time of the last message, so it shows at most once every 4 seconds.
        /// </summary>
        private static float _toldAt;

        // The body that actually moves Valheim's players, found once. A position change
        // written on the transform alone is carried away by the next physics step.
        private static FieldInfo _body;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Thor", "SealZone", true,
                EternalLocalization.ConfigText("While a Corrupted Stone's fight is on, you cannot leave its circle (walking, running, flying or teleporting) until the fight is over."));
            Radius = cfg.Bind("Thor", "SealRadius", 40f,
                new ConfigDescription(EternalLocalization.ConfigText("Radius of that circle in metres. Keep it under FailDistance."), new AcceptableValueRange<float>(10f, 120f)));
        }

        internal static void Apply(Harmony h)
        {
            MethodInfo fixedUpdate = AccessTools.Method(typeof(Player), "FixedUpdate");
            // As a postfix this runs after the game's own movement each physics step, so the
            // pull-back has the last word. A method that isn't found is skipped rather than
            // stopping the other patch.
            if (fixedUpdate != null) h.SafePatch(fixedUpdate, null, new HarmonyMethod(typeof(CorruptedSeal), nameof(Post)));

            MethodInfo teleport = AccessTools.Method(typeof(Player), "TeleportTo");
            if (teleport != null) h.SafePatch(teleport, new HarmonyMethod(typeof(CorruptedSeal), nameof(NoTeleport)), null);

            _body = AccessTools.Field(typeof(Character), "m_body");
        }

        // the circle, kept inside the failure radius
        private static float R()
        {
            float wanted = Radius.Value;
            float failDistance = CorruptedStones.FailDistance != null ? CorruptedStones.FailDistance.Value : 60f;
            // Kept 5 m under FailDistance, which is 60 when not set: SealRadius 40 with
            // FailDistance 40 gives 35.
            return Mathf.Min(wanted, failDistance - 5f);
        }

        private static void Tell()
        {
            if (Time.time - _toldAt < 4f) return;
            _toldAt = Time.time;
            try { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The stone's circle holds you until the fight is over."); }
            catch { }
        }

        private static void Post(Player __instance)
        {
            try
            {
                // Only the local player is held; other players pass through untouched.
                if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer) return;
                // Dying releases the hold.
                if (__instance.IsDead()) { _held = null; return; }

                Vector3 pos = __instance.transform.position;

                // who is holding you? the stone you were already in has the first word,
                // otherwise any awake stone whose circle covers you
                if (_held != null)
                {
                    if (!_held.isActiveAndEnabled || !_held.IsAwake || _held.SealFailsafeExpired) _held = null;
                }
                if (_held == null)
                {
                    foreach (CorruptedStone s in CorruptedStone.Loaded)
                    {
                        if (s == null || !s.IsAwake) continue;
                        Vector3 d = pos - s.transform.position; d.y = 0f;
                        // The first awake stone in the loaded list whose flat distance is under R
                        // takes the player.
                        if (d.magnitude < R()) { _held = s; break; }
                    }
                    if (_held == null) return;
                }

                Vector3 centre = _held.transform.position;
                Vector3 from = pos - centre; from.y = 0f;
                float max = R();
                float dist = from.magnitude;
                // Distance is horizontal only, so climbing or falling never triggers the seal.
                if (dist <= max) return;

                // pull the player back to the edge, and stop the velocity that was taking
                // them out of it
                Vector3 inside = centre + from / dist * (max - 0.3f);
                inside.y = pos.y;
                __instance.transform.position = inside;

                Rigidbody rb = _body != null ? _body.GetValue(__instance) as Rigidbody : null;
                if (rb != null)
                {
                    rb.position = inside;
                    Vector3 v = rb.linearVelocity;
                    Vector3 outward = from / dist;
                    float along = Vector3.Dot(new Vector3(v.x, 0f, v.z), outward);
                    // Only the outward horizontal part is removed, so walking along the edge and
                    // falling still work.
                    if (along > 0f) rb.linearVelocity = v - outward * along;
                }
                Tell();
            }
            catch { }
        }

        private static bool NoTeleport(Player __instance, ref bool __result)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer ||
                    _held == null || !_held.IsAwake || _held.SealFailsafeExpired)
                {
                    // An expired failsafe also clears the hold here, not only in the physics step.
                    if (_held != null && _held.SealFailsafeExpired) _held = null;
                    return true;
                }
                Tell();
                // Returning false skips the teleport, and the caller sees false as its result.
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }
}
