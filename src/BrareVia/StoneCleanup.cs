using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // StoneCleanup -- the Stones of Sveigoir as the world holds them (every ZDO, loaded or not;
    // Odin's hidden proxies are left out). eternal_stones lists them; 'eternal_stones dedupe'
    // keeps the one nearest the world's spawn and removes the rest. Thor adopts a Stone that
    // already stands near the spawn instead of building a second one.
    internal static class StoneCleanup
    {
        private static List<ZDO> Stones()
        {
            int hash = EndlessPortal.PrefabName.GetStableHashCode();
            return EndlessReset.AllZdosPublic()
                .Where(z => z != null && z.GetPrefab() == hash && !z.GetBool("ed_odin_proxy", false)).ToList();
        }

        private static Vector3 Spawn()
        {
            return Thor.FindSpawn(out Vector3 at) ? at : Vector3.zero;
        }

        /// <summary>
        /// True when Thor needs no new Stone: one already carries his flag (perhaps not loaded),
        /// or the Stone nearest the spawn, within DuplicateSafeRadius, is flagged his now.
        /// </summary>
        internal static bool AdoptExistingStoneAsThor()
        {
            if (ZDOMan.instance == null) return false;
            List<ZDO> all = Stones();
            if (all.Any(z => z.GetBool("ed_thor", false))) return true;
            Vector3 spawn = Spawn();
            float radius = Thor.DuplicateSafeRadius != null ? Thor.DuplicateSafeRadius.Value : 300f;
            ZDO best = all.Where(z => Flat(z.GetPosition() - spawn) <= radius)
                .OrderBy(z => Flat(z.GetPosition() - spawn)).FirstOrDefault();
            if (best == null) return false;
            best.SetOwner(ZDOMan.GetSessionID());
            best.Set("ed_thor", true);
            Vector3 p = best.GetPosition();
            BrareViaPlugin.Log.LogInfo($"Thor: the Stone of Sveigoir at ({p.x:0}, {p.z:0}) is his now; no second one is built.");
            return true;
        }

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args.Context;
            if (ZDOMan.instance == null) { term.AddString("Eternal: no world is loaded."); return; }
            Vector3 spawn = Spawn();
            List<ZDO> all = Stones().OrderBy(z => Flat(z.GetPosition() - spawn)).ToList();
            term.AddString($"Stones of Sveigoir in the world: {all.Count} (spawn at {spawn.x:0}, {spawn.z:0}).");
            foreach (ZDO z in all)
            {
                Vector3 p = z.GetPosition();
                term.AddString($"  ({p.x:0}, {p.y:0}, {p.z:0})  {Flat(p - spawn):0} m from the spawn"
                    + (z.GetBool("ed_thor", false) ? "  Thor's" : "") + (z.GetBool("ed_cliff", false) ? "  on a cliff" : ""));
            }
            if (args.Length < 2 || !string.Equals(args[1], "dedupe", StringComparison.OrdinalIgnoreCase)) return;
            if (all.Count < 2) { term.AddString("Nothing to remove."); return; }
            var destroyZdo = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
            int removed = 0;
            // The list is sorted by distance, so the first one, nearest the spawn, stays.
            foreach (ZDO z in all.Skip(1))
            {
                try
                {
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                    if (destroyZdo != null && ZDOMan.instance.GetZDO(z.m_uid) != null) destroyZdo.Invoke(ZDOMan.instance, new object[] { z });
                    removed++;
                }
                catch (Exception e) { term.AddString("Could not remove one: " + e.Message); }
            }
            // The kept one becomes Thor's, so he does not build another.
            all[0].SetOwner(ZDOMan.GetSessionID());
            all[0].Set("ed_thor", true);
            term.AddString($"Removed {removed}; the one nearest the spawn stays.");
            BrareViaPlugin.Log.LogInfo($"eternal_stones dedupe: {removed} Stone(s) of Sveigoir removed.");
        }

        private static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
    }
}
