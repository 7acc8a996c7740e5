using HarmonyLib;
using System;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Rides a thrown rock: it carries the blow and destroys itself on the first thing it meets.
    /// </summary>
    internal sealed class TotemRockProjectile : MonoBehaviour
    {
        // who gets hit, and how hard
        private Player _owner;
        private float _damage;
        private bool _spent;

        /// <summary>
        /// visualOnly: the rock is thrown for show and hits nothing.
        /// </summary>
        private bool _visualOnly;

        internal void Setup(Player owner, float damage, bool visualOnly)
        {
            _owner = owner;
            _damage = damage;
            _visualOnly = visualOnly;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (_spent || collision == null) return;
            // Marked spent before anything can throw, so a second contact cannot hit again, and
            // the rock is destroyed even when the hit fails, because the catch swallows the
            // exception.
            _spent = true;
            try
            {
                Character hit = collision.collider != null
                    ? collision.collider.GetComponentInParent<Character>() : null;
                // Only a living enemy of the owner takes the blow, never the owner. A visual-only
                // rock still vanishes on its first contact.
                if (!_visualOnly && hit != null && _owner != null && hit != _owner && !hit.IsDead()
                    && BaseAI.IsEnemy(_owner, hit))
                {
                    HitData data = new HitData();
                    data.m_damage.m_blunt = _damage;
                    data.m_attacker = _owner.GetZDOID();
                    data.m_point = collision.GetContact(0).point;
                    // Without a Rigidbody the blow points along the rock's facing.
                    data.m_dir = GetComponent<Rigidbody>() != null
                        ? GetComponent<Rigidbody>().linearVelocity.normalized : transform.forward;
                    data.m_dodgeable = false;
                    data.m_blockable = false;
                    hit.Damage(data);
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Totem rock collision: " + ex.Message); }
            Destroy(gameObject);
        }
    }
}
