using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia {
    // Makes archer and magic-bolt projectiles that are flying towards a player turn in mid-air — so an archer
    // still hits when the player jumps around or stands far away, and hits far more often in general. A
    // steering component on the flying projectile rotates its velocity direction towards the target every
    // physics step. Bolts that have passed the player by don't turn back.
    internal static class ArcherHoming {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> MagicEnabled;
        internal static ConfigEntry<float> TurnRate;     // degrees per second, arrows
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> MagicTurnRate; // degrees per second, magic bolts
        private static FieldInfo _vel;

        internal static void Init(ConfigFile cfg) {
            Enabled = cfg.Bind("Combat", "Enabled", true, EternalLocalization.ConfigText("Arrows shot by enemies steer towards the player, so archers hit more often, also when you fly high or stand far away."));
            TurnRate = cfg.Bind("Combat", "TurnDegreesPerSecond", 140f, new ConfigDescription(EternalLocalization.ConfigText("How fast an arrow can turn towards you, in degrees per second. Higher hits more often."), new AcceptableValueRange<float>(20f, 720f)));
            MagicEnabled = cfg.Bind("Combat", "MagicEnabled", true, EternalLocalization.ConfigText("The bolts and fireballs of magic-using enemies (shamans, mages, cultists, surtlings) steer towards the player the same way."));
            MagicTurnRate = cfg.Bind("Combat", "MagicTurnDegreesPerSecond", 100f, new ConfigDescription(EternalLocalization.ConfigText("How fast a magic bolt can turn towards you, in degrees per second."), new AcceptableValueRange<float>(20f, 720f)));
            Range = cfg.Bind("Combat", "Range", 90f, new ConfigDescription(EternalLocalization.ConfigText("Arrows only steer towards a player closer than this (metres) to the archer."), new AcceptableValueRange<float>(20f, 200f)));
        }

        internal static void Apply(Harmony h) {
            try {
                _vel = AccessTools.Field(typeof(Projectile), "m_vel");
                // Every overload named Setup gets the same postfix.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Projectile)))
                    if (m.Name == "Setup")
                        h.SafePatch(m, null, new HarmonyMethod(typeof(ArcherHoming), nameof(SetupPostfix)));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ArcherHoming could not patch: " + e.Message); }
        }

        // Substrings that mark a projectile as another enemy's MAGIC bolt (fireball, ice bolt, spirit, …)
        // rather than a melee throw/bomb — so magic-using enemies (shamans, mages, cultists, surtlings)
        // also get arrow-like homing on their bolts.
        private static readonly string[] MagicWords = { "fireball", "bolt", "spirit", "magic", "frost", "ice", "lightning", "shaman", "mage", "cultist", "staff", "orb", "surtling", "flame" };

        private static void SetupPostfix(Projectile __instance, Character owner) {
            try {
                if (Enabled == null || !Enabled.Value || _vel == null || __instance == null || owner == null) return;
                if (owner.IsPlayer() || owner.IsTamed()) return;            // only enemy projectiles
                if (owner.GetFaction() == Character.Faction.Players) return; // (and not another player's)
                string pn = __instance.name != null ? __instance.name.ToLowerInvariant() : "";
                bool isArrow = pn.Contains("arrow");
                bool isMagic = false;
                if (!isArrow && MagicEnabled != null && MagicEnabled.Value) {
                    string on = owner.name != null ? owner.name.ToLowerInvariant() : "";
                    foreach (string w in MagicWords) if (pn.Contains(w) || on.Contains(w)) { isMagic = true; break; }
                    // This runs after the word match and overrides it, so a name with both "ice"
                    // and "bomb" is not steered.
                    if (pn.Contains("rock") || pn.Contains("spear") || pn.Contains("axe") || pn.Contains("bomb")) isMagic = false; // exclude plain throwables
                }
                if (!isArrow && !isMagic) return;
                // Squared distances are compared to avoid a square root: the default 90 m range
                // gives 8100. Distance is measured from the owner, not the projectile, and a
                // player exactly at the range is not chosen.
                Player best = null; float bestD = Range.Value * Range.Value;
                foreach (Player p in Player.GetAllPlayers()) {
                    if (p == null || p.IsDead()) continue;
                    float d = (p.transform.position - owner.transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
                if (best == null) return;
                Steer s = __instance.gameObject.AddComponent<Steer>();
                // Rates are read once here, so config changes do not affect projectiles already in
                // flight.
                s.Target = best; s.Rate = isArrow ? TurnRate.Value : MagicTurnRate.Value; s.Field = _vel; s.Proj = __instance;
            }
            catch { }
        }

        private sealed class Steer : MonoBehaviour {
            internal Player Target; internal float Rate; internal FieldInfo Field; internal Projectile Proj;
            private float _age;
            private void FixedUpdate() {
                _age += Time.fixedDeltaTime;
                // Steering lasts at most 6 seconds of physics time. After that, or once the target
                // or projectile is gone, the component removes itself and the projectile flies
                // straight.
                if (_age > 6f || Target == null || Proj == null || Target.IsDead()) { Destroy(this); return; }
                try {
                    Vector3 vel = (Vector3)Field.GetValue(Proj);
                    float speed = vel.magnitude;
                    // Very slow projectiles are left as they are but keep the component.
                    if (speed < 0.5f) return;
                    Vector3 to = Target.GetCenterPoint() - transform.position;
                    if (to.magnitude < 0.8f) { Destroy(this); return; }       // (nearly) reached it
                    // A negative dot product means the target lies behind the flight direction.
                    // Steering is removed for good, so the projectile never turns back.
                    if (Vector3.Dot(vel, to) < 0f) { Destroy(this); return; }  // it's past the target — let it pass
                    // RotateTowards turns the unit direction by at most Rate in radians per
                    // physics step, and the result is scaled back by the old speed, so only the
                    // heading changes. At 140°/s and a 0.02 s step that is 2.8° per step.
                    Vector3 newVel = Vector3.RotateTowards(vel.normalized, to.normalized, Rate * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f) * speed;
                    Field.SetValue(Proj, newVel);
                    transform.rotation = Quaternion.LookRotation(newVel);
                }
                catch { Destroy(this); }
            }
        }
    }
}
