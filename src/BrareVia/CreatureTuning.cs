using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Inside brarevia and for creatures the mod spawned, the game's pauses
    /// before and between a creature's attacks, and the pause when it wakes up, are made
    /// shorter.
    ///
    /// The minimum attack interval, the wake-up delays and the attack interval of each item
    /// the creature carries are multiplied by AttackDelayScale. The item data is copied per
    /// creature, so the shared prefab data stays untouched. With WakeAtOnce, creatures that
    /// are placed asleep are woken as soon as they are handled.</summary>
    static class CreatureTuning
    {
        internal static ConfigEntry<float> AttackDelayScale;
        internal static ConfigEntry<bool> WakeAtOnce;
        static int _logged;

        public static void Init(ConfigFile cfg)
        {
            AttackDelayScale = cfg.Bind("Difficulty", "AttackDelayScale", 0.5f,
                new ConfigDescription(EternalLocalization.ConfigText("Inside brarevia and at Corrupted Stones of Sveigðir, the pause a creature takes before and between attacks (and after waking up) is multiplied by this. 1 = the game's own pauses, 0.5 = half as long."),
                    new AcceptableValueRange<float>(0.1f, 1f)));
            WakeAtOnce = cfg.Bind("Difficulty", "WakeAtOnce", true,
                EternalLocalization.ConfigText("Creatures that are placed asleep (Draugr, Skeletons in crypts, ...) are awake inside brarevia, so you cannot stand next to them unnoticed."));
        }

        // Returning true means this creature is now covered (or nothing is to do).
        // Returning false means it is not settled yet, so come back later.
        sealed class Tuned : MonoBehaviour { }
        /// <summary>
        /// MemberwiseClone is protected on object, so it is fetched by reflection. The copy is
        /// shallow: reference fields stay shared with the original, and only m_aiAttackInterval is
        /// replaced.
        /// </summary>
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The player passed in must not be null, because its position is read. Dead, tamed and
        /// player characters count as settled and are never retried.
        /// </summary>
        internal static bool Handle(Character ch, Player me)
        {
            if (ch == null || ch is Player || ch.IsDead() || ch.IsTamed()) return true;

            // Too far from the player: come back later.
            if (Vector3.Distance(ch.transform.position, me.transform.position) > 120f) return false;

            var nv = ch.GetComponent<ZNetView>();
            // Only the owning client changes the creature. Others return false, so the creature is
            // tried again later.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;

            if (!InScope(ch)) return true;   // a vanilla creature in an overworld zone: untouched

            try { Apply(ch); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Creature tuning failed: " + e.Message); }
            return true;
        }

        // A dungeon room's site zone, or a creature the mod spawned (its spawn data goes in
        // "dt_id").
        static bool InScope(Character ch)
        {
            if (EndlessPortal.IsLootSite(ch.transform.position)) return true;
            var nv = ch.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() &&
                   !string.IsNullOrEmpty(nv.GetZDO().GetString("dt_id", ""));
        }

        static void Apply(Character ch)
        {
            // The marker makes the tuning run once per creature object. Without it, every call
            // would scale again (0.5, then 0.25, ...). It is added before the MonsterAI check, so
            // a creature without MonsterAI is also marked and never revisited.
            if (ch.GetComponent<Tuned>() != null) return;
            ch.gameObject.AddComponent<Tuned>();

            // Example: 0.5 turns a 4 s minimum interval into 2 s. The clamp keeps the scale
            // between 0.1 and 1, so pauses are only ever shortened.
            float s = Mathf.Clamp(AttackDelayScale.Value, 0.1f, 1f);
            var ai = ch.GetComponent<MonsterAI>();
            if (ai == null) return;

            // Creatures: the pause between attacks, and the pause after waking up.
            var tr = Traverse.Create(ai);
            string did = "";
            // A scale of about 1 skips all scaling and copying. Waking below still applies.
            if (s < 0.999f)
            {
                var fMin = tr.Field("m_minAttackInterval");
                if (fMin.FieldExists())
                {
                    float before = fMin.GetValue<float>();
                    fMin.SetValue(before * s);
                    did += $"min {before:0.#}->{before * s:0.#} s";
                }

                // The delay before a woken creature starts acting.
                foreach (var name in new[] { "m_wakeUpDelayMin", "m_wakeUpDelayMax" })
                {
                    var fw = tr.Field(name);
                    if (fw.FieldExists()) fw.SetValue(fw.GetValue<float>() * s);
                }

                // The attack interval of each item the creature carries. The numbers live in
                // the shared item data, so each creature gets its own copy (MemberwiseClone)
                // and the prefab's data stays untouched.
                var inv = (ch as Humanoid) != null ? (ch as Humanoid).GetInventory() : null;
                if (inv != null)
                    foreach (var it in inv.GetAllItems())
                    {
                        if (it == null || it.m_shared == null) continue;
                        if (it.m_shared.m_aiAttackInterval <= 0f) continue;   // 0 = no interval to scale
                        float before = it.m_shared.m_aiAttackInterval;
                        // Example: a 6 s interval at scale 0.5 becomes 3 s for this creature only.
                        var copy = (ItemDrop.ItemData.SharedData)Clone.Invoke(it.m_shared, null);
                        copy.m_aiAttackInterval = before * s;
                        it.m_shared = copy;
                        did += $", {copy.m_name} {before:0.#}->{copy.m_aiAttackInterval:0.#} s";
                    }
            }

            // Woken at once instead of sitting on a sleeping animation - only creatures
            // that are placed asleep need it.
            if (WakeAtOnce.Value)
            {
                var fs = tr.Field("m_sleeping");
                if (fs.FieldExists() && fs.GetValue<bool>())
                {
                    // Try MonsterAI's own wakeup path first; only clear m_sleeping when it is missing.
                    var mi = AccessTools.Method(typeof(MonsterAI), "Wakeup");
                    // Only a parameterless Wakeup is used. Any other signature falls back to
                    // clearing the flag directly.
                    if (mi != null && mi.GetParameters().Length == 0) mi.Invoke(ai, null);
                    else fs.SetValue(false);
                    did += ", woken";
                }
            }

            // At most six creatures are logged per session.
            if (_logged < 6 && did.Length > 0)
            {
                _logged++;
                BrareViaPlugin.Log.LogInfo("Creature tuning: " + Utils.GetPrefabName(ch.gameObject) + ": " + did.TrimStart(',', ' ') + ".");
            }
        }
    }
}
