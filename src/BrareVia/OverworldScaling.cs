/*
 * Queues each non-player creature on Awake. Once its short delay has passed, each queued creature
 * is handed repeatedly to CreatureTuning and OverworldScaling until both report done.
 * OverworldScaling raises a normal-world creature's level to the value Difficulty derives from the
 * closest player's power. It marks each creature with a ZDO flag so the change is made once, and
 * it acts only on creatures this client owns within 80 m of the local player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    internal static class NewCreatures
    {
        static readonly List<Entry> Pending = new List<Entry>();
        static float _next;

        sealed class Entry
        {
            public Character Ch;
            public float Due;
            public bool TuneDone;
            public bool ScaleDone;
        }

        public static void AwakePostfix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                // The random delay of 1 to 2.5 s spreads out the handling of creatures that wake
                // together.
                Pending.Add(new Entry { Ch = __instance, Due = Time.time + Random.Range(1f, 2.5f) });
            }
            catch { }
        }

        public static void Tick()
        {
            // Tick returns at once before _next, so the queue is walked at most once per
            // Jit.Of(0.5f) interval, however often Tick is called.
            if (Pending.Count == 0 || Time.time < _next) return;
            _next = Time.time + Jit.Of(0.5f);
            var me = Player.m_localPlayer;
            if (me == null) return;
            // Walking backwards keeps indices valid while entries are removed. A destroyed
            // creature compares equal to null and is dropped.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var e = Pending[i];
                if (e.Ch == null) { Pending.RemoveAt(i); continue; }
                if (Time.time < e.Due) continue;
                // The ZDO owner may not exist yet at Awake time; keep trying until it does.
                if (!e.TuneDone) e.TuneDone = CreatureTuning.Handle(e.Ch, me);
                // Each flag is kept separately, so a handler that has finished is not run again
                // while the other keeps retrying.
                if (!e.ScaleDone) e.ScaleDone = OverworldScaling.Handle(e.Ch, me);
                if (e.TuneDone && e.ScaleDone) Pending.RemoveAt(i);
                else e.Due = Time.time + Jit.Of(4f); // several seconds later, not at the tick rate
            }
        }
    }

    internal static class OverworldScaling
    {
        internal const string TagKey = "ed_pscaled";
        static int _logged;

        // Returns true once the creature needs no further attention, false to try again later.
        internal static bool Handle(Character ch, Player me)
        {
            if (BrareViaPlugin.PowerScaling == null || !BrareViaPlugin.PowerScaling.Value) return true;
            if (ch == null || ch is Player || ch.IsDead() || ch.IsTamed() || ch.IsBoss()) return true;
            // Far creatures and ones this client does not own return false and stay queued. A
            // failure inside Apply still returns true, so that creature is not retried.
            if (Vector3.Distance(ch.transform.position, me.transform.position) > 80f) return false;
            var nv = ch.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            try { Apply(ch, nv); }
            catch (System.Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Overworld scaling failed: " + e.Message);
            }
            return true;
        }

        static void Apply(Character ch, ZNetView nv)
        {
            var zdo = nv.GetZDO();
            // The flag is written before any change is made, so a later owner or a retry finds it
            // and leaves the creature alone.
            if (zdo.GetInt(TagKey, 0) == 1) return;
            // Creatures without MonsterAI or AnimalAI, those at a loot site and those with a
            // non-empty dt_id value are left as they are.
            if (ch.GetComponent<MonsterAI>() == null && ch.GetComponent<AnimalAI>() == null) return;
            var pos = ch.transform.position;
            if (EndlessPortal.IsLootSite(pos)) return;
            if (!string.IsNullOrEmpty(zdo.GetString("dt_id", ""))) return;
            zdo.Set(TagKey, 1);
            var closest = Player.GetClosestPlayer(pos, 80f);
            float power = Difficulty.PowerOf(closest);
            int level = Difficulty.BaseLevel(power, false);
            // The level is only raised, never lowered, while TuneCreature runs in either case.
            // Only raises are logged, and only the first six.
            bool raised = level > ch.GetLevel();
            if (raised) ch.SetLevel(level);
            Difficulty.TuneCreature(ch, power, closest);
            if (!raised) return;
            if (_logged < 6)
            {
                _logged++;
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Power scaling: {0} in the normal world raised to level {1} (stars {2}) by power {3:0.00}.",
                    Utils.GetPrefabName(ch.gameObject), level, level - 1, power));
            }
        }
    }
}
