using System;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Optional: inside the endless dungeon your creatures take a different
    /// faction and group, so they stop fighting each other (skeleton vs greydwarf).
    /// A hit from one cave creature on another is voided as well.
    /// </summary>
    internal static class DungeonFaction
    {
        private static string _name;
        private static Character.Faction _faction;
        private static bool _valid;
        private const string Group = "EternalDungeon";
        /// <summary>
        /// Counts logged hits so the damage log stops after 25 lines per session.
        /// </summary>
        private static int _told;

        /// <summary>
        /// Harmony postfix on creature spawn. Only creatures that wake inside a dungeon site or a
        /// cave are claimed. Errors are logged and swallowed, so a failure here never breaks the
        /// creature's own startup.
        /// </summary>
        public static void AwakePostfix(Character __instance)
        {
            try
            {
                if (__instance == null || !BrareViaPlugin.SameFaction.Value) return;
                Vector3 pos = __instance.transform.position;
                if (!EndlessPortal.IsSite(pos) && !ScaryCaveSkyDungeon.IsInCave(pos)) return;
                ApplyTo(__instance);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Dungeon faction failed: " + e.Message);
            }
        }

        /// <summary>Claims every creature that is already inside the cave, so none
        /// that arrived before the cave was known is left unclaimed.</summary>
        internal static void Sweep(Bounds cave)
        {
            if (BrareViaPlugin.SameFaction == null || !BrareViaPlugin.SameFaction.Value) return;
            // A little larger than the cave, so creatures on its edges are caught too.
            var box = new Bounds(cave.center, cave.size + new Vector3(12f, 16f, 12f));
            var all = Character.GetAllCharacters();
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || !box.Contains(c.transform.position)) continue;
                // One bad creature must not stop the rest of the sweep.
                try { ApplyTo(c); } catch { }
            }
        }
        internal static void ApplyTo(Character c)
        {
            // Players and tamed creatures keep their own faction and group.
            if (c == null || c.IsPlayer() || c.IsTamed()) return;
            string f = c.m_faction.ToString();
            // A creature already on the player side stays there, whatever the configured faction
            // is.
            if (f == "Players" || f == "PlayerSpawned") return;
            if (!Resolve()) return;
            // Each field is written only when it differs, so a second claim changes nothing.
            if (c.m_faction != _faction) c.m_faction = _faction;
            if (c.m_group != Group) c.m_group = Group;
            CaveLeakGuard.Mark(c);
        }

        /// <summary>Runs before Character.Damage. A hit between a cave creature
        /// and another one of ours is voided, so a skeleton cannot drop the
        /// greydwarf chasing it.</summary>
        public static bool DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return true;
                if (BrareViaPlugin.SameFaction == null || !BrareViaPlugin.SameFaction.Value) return true;
                var attacker = hit.GetAttacker();
                if (attacker == null || attacker == __instance || attacker.IsPlayer() || __instance.IsPlayer()) return true;
                if (attacker.IsTamed() || __instance.IsTamed()) return true;
                bool victimIn = ScaryCaveSkyDungeon.IsInCave(__instance.transform.position);
                bool attackerIn = ScaryCaveSkyDungeon.IsInCave(attacker.transform.position);
                // The decisive fact in the logs: was the attacker in our cave.
                // A hit from outside rightly wakes the cave, it is our own
                // creatures fighting each other that is wrong.
                if (_told < 25)
                {
                    _told++;
                    BrareViaPlugin.Log.LogInfo($"DungeonFaction: {attacker.gameObject.name.Replace("(Clone)", "")} ({attacker.m_faction}/{attacker.m_group}, in cave {attackerIn}) hit {__instance.gameObject.name.Replace("(Clone)", "")} ({__instance.m_faction}/{__instance.m_group}, in cave {victimIn}) -> {(attackerIn && victimIn ? "blocked" : "let through")}");
                }
                // Returning false skips Character.Damage entirely, so the hit never lands. This
                // happens only when both are in the cave; a hit across the cave edge still lands.
                if (victimIn && attackerIn) return false;
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Parses only when the configured name changes. A bad name logs one warning and keeps
        /// returning false until the setting is changed.
        /// </summary>
        private static bool Resolve()
        {
            string want = BrareViaPlugin.DungeonFactionName.Value;
            if (want == _name) return _valid;
            _name = want;
            _valid = false;
            try
            {
                // The parse ignores case, so "undead" and "Undead" give the same faction.
                _faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), want, true);
                string parsed = _faction.ToString();
                // Checked after parsing, so a player faction is refused however it was written.
                if (parsed == "Players" || parsed == "PlayerSpawned")
                {
                    BrareViaPlugin.Log.LogWarning("[Spawns] Faction '" + want + "' would make the creatures friendly to you; not applied.");
                    return false;
                }
                _valid = true;
            }
            catch
            {
                BrareViaPlugin.Log.LogWarning("[Spawns] Faction '" + want + "' is not a faction in this game version; not applied. Try Demon, Undead or Boss.");
            }
            return _valid;
        }
    }
}
