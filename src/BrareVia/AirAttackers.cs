/*
 * While the local player is flying, Tick runs a scan at most every half second. It picks hostile
 * creatures that are within Range and at least 4 m below the player, and gives each one a
 * cooldown. KindOf maps each creature to a kind of throw. Launch builds a physics body aimed at
 * the player and hands it to a Missile component. That component deals the damage on the first
 * contact and then destroys the body. Between scans, the only shared state is the per-creature
 * cooldown table and the next scan time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // AirAttackers -- while you fly out of reach, enemies on the ground answer from below: trolls
    // and other giants throw rocks, armed creatures shoot arrows, casters throw fire and spirits
    // throw spirit bolts. Each creature throws at most once per Seconds. The throws are this
    // mod's own: a small body that flies at you and hurts only you.
    internal static class AirAttackers
    {
        /// <summary>
        /// These entries are bound in Init, and Tick checks Enabled for null, so nothing is thrown
        /// before Init has run.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> Seconds;
        internal static ConfigEntry<float> Damage;

        private enum Throw { None, Rock, Arrow, Fire, Spirit }
        private static readonly string[] Giants = { "troll", "golem", "jotun", "gdking", "abomination" };
        private static readonly string[] Casters = { "shaman", "mage", "cultist", "surtling", "dverger", "charred_mage", "fenring_cultist" };
        private static readonly string[] Spirits = { "ghost", "wraith", "spirit" };
        /// <summary>
        /// Maps a creature's Unity instance ID to the Time.time before which it may not throw
        /// again.
        /// </summary>
        private static readonly Dictionary<int, float> _next = new Dictionary<int, float>();
        /// <summary>
        /// Time.time of the next scan, which spaces scans half a second apart however often Tick is
        /// called.
        /// </summary>
        private static float _scanAt;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("AirAttackers", "Enabled", true,
                EternalLocalization.ConfigText("While you fly out of their reach, enemies answer from the ground: trolls throw rocks, armed creatures shoot arrows, casters throw fire or spirit bolts."));
            Range = cfg.Bind("AirAttackers", "Range", 45f, new ConfigDescription(
                EternalLocalization.ConfigText("Enemies closer than this (metres) answer."), new AcceptableValueRange<float>(10f, 120f)));
            Seconds = cfg.Bind("AirAttackers", "Seconds", 4f, new ConfigDescription(
                EternalLocalization.ConfigText("Seconds between two throws of one creature."), new AcceptableValueRange<float>(1f, 30f)));
            Damage = cfg.Bind("AirAttackers", "Damage", 20f, new ConfigDescription(
                EternalLocalization.ConfigText("Damage of one throw; a rock does 1.5 times this."), new AcceptableValueRange<float>(0f, 200f)));
        }

        // The throws come from Tick, so there is nothing of the game's to patch.
        internal static void Apply(Harmony h) { }

        internal static void Tick()
        {
            if (Enabled == null || !Enabled.Value || !Flight.Flying) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Time.time < _scanAt) return;
            _scanAt = Time.time + 0.5f;
            Vector3 me = p.transform.position;
            float r2 = Range.Value * Range.Value;
            // Entries for creatures that have despawned are never removed one by one, so the whole
            // table is dropped once it passes 500 entries; the only cost is that those creatures
            // may throw early once.
            if (_next.Count > 500) _next.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead() || c.IsTamed()) continue;
                Vector3 at = c.transform.position;
                // Only what stands well below you and cannot climb to you answers.
                if ((at - me).sqrMagnitude > r2 || me.y - at.y < 4f || !BaseAI.IsEnemy(c, p)) continue;
                Throw kind = KindOf(c);
                if (kind == Throw.None) continue;
                int id = c.GetInstanceID();
                if (_next.TryGetValue(id, out float when) && Time.time < when) continue;
                // The cooldown is jittered by 0.8 to 1.2, so with Seconds at 4 a creature waits
                // between 3.2 and 4.8 s. It is set before Launch, so a launch that throws an
                // exception still counts as a throw.
                _next[id] = Time.time + Seconds.Value * UnityEngine.Random.Range(0.8f, 1.2f);
                Launch(c, p, kind);
            }
        }

        /// <summary>
        /// The prefab name is matched against the lists in order: giants, then spirits, then
        /// casters. The first substring that matches decides the kind, so a name that fits two
        /// lists takes the earlier one.
        /// </summary>
        private static Throw KindOf(Character c)
        {
            string n = Utils.GetPrefabName(c.gameObject).ToLowerInvariant();
            foreach (string w in Giants) if (n.Contains(w)) return Throw.Rock;
            foreach (string w in Spirits) if (n.Contains(w)) return Throw.Spirit;
            foreach (string w in Casters) if (n.Contains(w)) return Throw.Fire;
            // Anything that holds weapons shoots arrows; beasts do not.
            return c is Humanoid ? Throw.Arrow : Throw.None;
        }

        private static void Launch(Character from, Player to, Throw kind)
        {
            try
            {
                // The throw leaves from 1.6 m above the creature's feet and aims 1 m above the
                // player's feet.
                Vector3 start = from.transform.position + Vector3.up * 1.6f;
                Vector3 aim = to.transform.position + Vector3.up * 1f;
                bool falls = kind == Throw.Rock || kind == Throw.Arrow;
                float speed = kind == Throw.Rock ? 28f : kind == Throw.Arrow ? 45f : 22f;
                Vector3 d = aim - start;
                // Flight time at a constant speed. For example, a rock (28 m/s) aimed at a point
                // 56 m away gives t = 2 s.
                float t = d.magnitude / speed;
                // A falling throw is aimed higher by the drop it will make on the way.
                Vector3 vel = d / t + (falls ? Vector3.up * (0.5f * 9.81f * t) : Vector3.zero);
                // The Rigidbody and SphereCollider make Unity send collision events to the Missile
                // on this same object.
                var go = new GameObject("EternalAirThrow", typeof(Rigidbody), typeof(SphereCollider), typeof(Missile));
                go.transform.position = start;
                go.transform.rotation = Quaternion.LookRotation(vel.normalized);
                var look = GameObject.CreatePrimitive(kind == Throw.Rock ? PrimitiveType.Sphere : kind == Throw.Arrow ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
                CaveDoor.StripCollider(look);
                look.transform.SetParent(go.transform, false);
                // A Unity cylinder primitive is 2 units tall along y, so the arrow is 1 m long.
                // The next line turns it onto the forward axis, which LookRotation has aligned
                // with the velocity.
                look.transform.localScale = kind == Throw.Rock ? Vector3.one * 0.6f : kind == Throw.Arrow ? new Vector3(0.05f, 0.5f, 0.05f) : Vector3.one * 0.35f;
                if (kind == Throw.Arrow) look.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                if (kind == Throw.Fire || kind == Throw.Spirit)
                {
                    Color glow = kind == Throw.Fire ? new Color(1f, 0.45f, 0.1f) : new Color(0.6f, 0.9f, 1f);
                    Material m = CaveDoor.GlowMaterial(glow);
                    // When no glow material is returned, the primitive keeps its default material;
                    // the light below is added either way.
                    if (m != null) look.GetComponent<Renderer>().sharedMaterial = m;
                    Light l = go.AddComponent<Light>();
                    l.color = glow; l.range = 4f; l.intensity = 1.5f; l.shadows = LightShadows.None;
                }
                var col = go.GetComponent<SphereCollider>();
                col.radius = kind == Throw.Rock ? 0.35f : 0.15f;
                // The thrower's own colliders are ignored; otherwise the throw, spawned inside or
                // next to the thrower, would spend itself on its first contact with it.
                foreach (Collider own in from.GetComponentsInChildren<Collider>())
                    if (own != null) Physics.IgnoreCollision(col, own, true);
                var body = go.GetComponent<Rigidbody>();
                body.useGravity = falls;
                // Continuous detection keeps a fast body (arrows fly at 45 m/s) from passing
                // through thin colliders between physics steps.
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.linearVelocity = vel;
                // With Damage at 20, a rock deals 30 and every other kind deals 20.
                float dmg = Damage.Value * (kind == Throw.Rock ? 1.5f : 1f);
                go.GetComponent<Missile>().Setup(from, to, kind, dmg);
                // A throw that touches nothing is removed after 8 s.
                UnityEngine.Object.Destroy(go, 8f);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AirAttackers: " + e.Message); }
        }

        // Rides one throw: it hurts the player it was thrown at and vanishes on its first contact.
        private sealed class Missile : MonoBehaviour
        {
            private Character _from;
            private Player _to;
            private Throw _kind;
            private float _damage;
            /// <summary>
            /// Set on the first collision so that any further contacts are ignored; Destroy takes
            /// effect only at the end of the frame.
            /// </summary>
            private bool _spent;

            internal void Setup(Character from, Player to, Throw kind, float damage)
            {
                _from = from; _to = to; _kind = kind; _damage = damage;
            }

            private void OnCollisionEnter(Collision collision)
            {
                if (_spent || collision == null) return;
                _spent = true;
                try
                {
                    // The search goes up the parents because the collider touched may sit on a
                    // child object of the player.
                    Player hit = collision.collider != null ? collision.collider.GetComponentInParent<Player>() : null;
                    // Only the intended target is hurt. Any other contact, such as the ground or
                    // another player, still spends the throw.
                    if (hit != null && hit == _to && !hit.IsDead())
                    {
                        HitData data = new HitData();
                        // The damage type follows the kind: rock is blunt, arrow is pierce, fire
                        // is fire, and spirit is spirit.
                        if (_kind == Throw.Rock) data.m_damage.m_blunt = _damage;
                        else if (_kind == Throw.Arrow) data.m_damage.m_pierce = _damage;
                        else if (_kind == Throw.Fire) data.m_damage.m_fire = _damage;
                        else data.m_damage.m_spirit = _damage;
                        // The attacker is recorded only while the thrower still exists; a thrower
                        // that has since been destroyed leaves it unset.
                        if (_from != null) data.m_attacker = _from.GetZDOID();
                        data.m_point = collision.GetContact(0).point;
                        data.m_dir = GetComponent<Rigidbody>().linearVelocity.normalized;
                        hit.Damage(data);
                    }
                }
                catch (Exception ex) { BrareViaPlugin.Log.LogDebug("AirAttackers hit: " + ex.Message); }
                // Runs after a hit, a miss or an exception, so every contact ends the throw.
                Destroy(gameObject);
            }
        }
    }
}
