using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Switches the portal stone's glow objects on or off, following the
    // PortalGlow setting. Without assigned glows, the first child named
    // "_target_found" is used. Where a glow carries an EffectFade component,
    // its SetActive(bool) is called through reflection; otherwise the object
    // itself is switched.
    public sealed class EndlessPortalActivator : MonoBehaviour
    {
        // Several glows, switched together.
        public GameObject[] Glows;

        const float Range = 6f;

        float _next;
        bool _state;
        bool _known;
        bool _logged;

        void Awake()
        {
            if (Glows == null || Glows.Length == 0)
            {
                // Fall back to a child object named _target_found.
                var all = GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                    if (all[i].name == "_target_found") { Glows = new[] { all[i].gameObject }; break; }
            }
        }

        static void SetGlow(GameObject g, bool on)
        {
            try
            {
                // Looked up by type name, so the EffectFade type need not be referenced here.
                var fade = g.GetComponent("EffectFade");
                var active = fade != null ? fade.GetType().GetMethod("SetActive",
                    new[] { typeof(bool) }) : null;
                if (active != null)
                {
                    // The fade only runs on an active object.
                    if (!g.activeSelf) g.SetActive(true);
                    active.Invoke(fade, new object[] { on });
                    return;
                }
            }
            catch (Exception e)
            {
                // Falls back to switching the object itself.
                BrareViaPlugin.Log.LogWarning(
                    "Endless Portal: EffectFade.SetActive failed, switching the object instead: " + e.Message);
            }
            g.SetActive(on);
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Jit.Of(0.5f);           // several of them must not act in step

            // A missing setting counts as glow on.
            if (BrareViaPlugin.PortalGlow != null && !BrareViaPlugin.PortalGlow.Value)
            {
                // _known stays false until glows are first switched, so the first tick always
                // applies the setting.
                if (_known && !_state) return;          // nothing to do
                // Nothing is recorded without glows, so this check repeats on every tick.
                if (Glows == null || Glows.Length == 0) return;
                _known = true; _state = false;
                for (int i = 0; i < Glows.Length; i++)
                    if (Glows[i] != null)
                    {
                        SetGlow(Glows[i], false);
                        // SetGlow may have switched the object on so the fade could run;
                        // deactivating it afterwards hides the glow whatever the fade does.
                        Glows[i].SetActive(false);
                    }
                return;
            }
            if (_known && _state) return;               // nothing to do
            if (Glows == null || Glows.Length == 0) return;

            _known = true; _state = true;
            for (int i = 0; i < Glows.Length; i++)
                if (Glows[i] != null) SetGlow(Glows[i], true);
            if (!_logged)
            {
                _logged = true;
                BrareViaPlugin.Log.LogInfo("Stone of Sveigoir: glow switched on.");
            }
        }
    }

    // Marker component for the portal's trigger object.
    public sealed class EndlessPortalTrigger : MonoBehaviour { }

    // Lets the local player touch the stone: while looking at it, a prompt is
    // shown; pressing the configured key starts a short touch, after which the
    // player enters the portal if still alive and close enough.
    public sealed class EndlessPortalInteract : MonoBehaviour
    {
        const float TouchSeconds = 0.9f;

        bool _touching;

        public string GetHoverName() { return "Stone of Sveigoir"; }
        public string GetHoverText()
        {
            var k = BrareViaPlugin.PortalKey;
            // Without a key setting the prompt shows E, though a key press is then never accepted.
            var tail = k != null ? k.Value.ToString() : "E";
            return "Stone of Sveigoir\n[<color=yellow><b>" + tail + "</b></color>] Touch";
        }

        void Update()
        {
            // Only one touch runs at a time.
            if (_touching) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            if (!LookTarget.Looking(this, "DoorTouch", 5f)) return;

            if (BrareViaPlugin.PortalPrompt != null && BrareViaPlugin.PortalPrompt.Value)
                HoverLabel.Show(GetHoverText());

            {
                var key = BrareViaPlugin.PortalKey;
                if (key == null || !Input.GetKeyDown(key.Value)) return;
            }
            // If TakeInput cannot be called, the exception is ignored and the touch goes ahead.
            try { if (!Traverse.Create(p).Method("TakeInput").GetValue<bool>()) return; } catch { }
            if (EndlessPortal.IsBusy()) return;
            StartCoroutine(Touch(p));
        }

        IEnumerator Touch(Player p)
        {
            _touching = true;
            try
            {
                var glow = GetComponentInChildren<RuneGlow>(true);
                if (glow != null) glow.Touch(TouchSeconds);

                float end = Time.time + TouchSeconds;
                while (Time.time < end)
                {
                    // The touch is dropped if the player is gone or dead, or the portal turns busy
                    // during the wait.
                    if (p == null || p.IsDead() || EndlessPortal.IsBusy()) yield break;
                    yield return null;
                }

                if (p == null || p.IsDead() || EndlessPortal.IsBusy()) yield break;
                // Compared squared to avoid a square root: a reach of 8 m gives 64.
                if ((p.transform.position - transform.position).sqrMagnitude > 8f * 8f) yield break;

                EndlessPortal.EnterFromTrigger(p, gameObject);
            }
            finally
            {
                // Runs on every exit, including yield break, so a later touch can start.
                _touching = false;
            }
        }
    }
}
