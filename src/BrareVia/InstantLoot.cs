using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Loot on death: the owner's client spawns a dead creature's loot as soon as its body starts instead of
    /// when the body fades away, and the game's later spawn for that body is skipped. Nothing while
    /// TrueInstantLootDrop is installed. With DeathPoof off, the body's remove effect is emptied before it is
    /// destroyed, so no smoke puff is shown.</summary>
    internal static class InstantLoot
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> DeathPoof;
        internal const string OriginalGuid = "LootAuthor.TrueInstantLootDrop";
        internal static bool On { get { return Enabled.Value && !Chainloader.PluginInfos.ContainsKey(OriginalGuid); } }

        private static MethodInfo _spawnLoot;
        private static MethodInfo _bodyPos;
        private static FieldInfo _nview;
        private static FieldInfo _lootJoint;
        private static FieldInfo _removeEffect;
        /// <summary>
        /// True only around our own SpawnLoot call, so the prefix lets that call through; the
        /// finally resets it even if the call throws.
        /// </summary>
        private static bool _ours;
        // instance ids of bodies whose loot was already spawned here, so the game's own later spawn for them is
        // skipped; cleared when it grows beyond 2000
        private static readonly HashSet<int> Dropped = new HashSet<int>();

        public static void Apply(Harmony h)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            Enabled = cfg.Bind("General", "InstantLoot", true,
                EternalLocalization.ConfigText("Creatures drop their loot the moment they die, not when the body fades away."));
            DeathPoof = cfg.Bind("General", "DeathPoof", true,
                EternalLocalization.ConfigText("The smoke puff when a dead body fades away. Off: no puff."));
            _spawnLoot = AccessTools.Method(typeof(Ragdoll), "SpawnLoot", new[] { typeof(Vector3) });
            _bodyPos = AccessTools.Method(typeof(Ragdoll), "GetAverageBodyPosition");
            _nview = AccessTools.Field(typeof(Ragdoll), "m_nview");
            _lootJoint = AccessTools.Field(typeof(Ragdoll), "m_lootSpawnJoint");
            _removeEffect = AccessTools.Field(typeof(Ragdoll), "m_removeEffect");
            if (_spawnLoot == null) { BrareViaPlugin.Log.LogWarning("InstantLoot: Ragdoll.SpawnLoot not found; loot drops as usual."); return; }
            // the loot is spawned right after the body's Start
            var start = AccessTools.Method(typeof(Ragdoll), "Start");
            if (start != null) h.SafePatch(start, postfix: new HarmonyMethod(typeof(InstantLoot), nameof(StartPostfix)));
            // the game's own spawn for a body dropped here is canceled; our own call goes through
            h.SafePatch(_spawnLoot, prefix: new HarmonyMethod(typeof(InstantLoot), nameof(SpawnLootPrefix)));
            // the body's smoke goes when DeathPoof is off
            var destroy = AccessTools.Method(typeof(Ragdoll), "DestroyNow");
            if (destroy != null) h.SafePatch(destroy, prefix: new HarmonyMethod(typeof(InstantLoot), nameof(DestroyPrefix)));
        }

        private static void StartPostfix(Ragdoll __instance)
        {
            try
            {
                if (!On || __instance == null) return;
                var nview = _nview?.GetValue(__instance) as ZNetView;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return; // the owner's client lets the loot fall
                // Average body position if that method exists, otherwise the transform; the loot
                // joint overrides both when set.
                Vector3 pos = _bodyPos != null ? (Vector3)_bodyPos.Invoke(__instance, null) : __instance.transform.position;
                var joint = _lootJoint?.GetValue(__instance) as GameObject;
                if (joint != null) pos = joint.transform.position;
                _ours = true;
                // If SpawnLoot throws, the outer catch logs it and the body is never added to
                // Dropped, so the game's later spawn still happens.
                try { _spawnLoot.Invoke(__instance, new object[] { pos }); }
                finally { _ours = false; }
                Dropped.Add(__instance.GetInstanceID());
                // Bounds the set's size; it is cleared all at once, not trimmed.
                if (Dropped.Count > 2000) Dropped.Clear();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("InstantLoot: " + e.Message); }
        }

        private static bool SpawnLootPrefix(Ragdoll __instance)
        {
            // Remove also consumes the entry, so only the first later spawn for each body is
            // skipped.
            return _ours || __instance == null || !Dropped.Remove(__instance.GetInstanceID());
        }

        private static void DestroyPrefix(Ragdoll __instance)
        {
            try
            {
                // Only while the feature is on and DeathPoof is off.
                if (!On || DeathPoof.Value || __instance == null || _removeEffect == null) return;
                // The empty list replaces the body's remove effect, so nothing plays when it is
                // destroyed.
                _removeEffect.SetValue(__instance, new EffectList());
            }
            catch { }
        }
    }
}
