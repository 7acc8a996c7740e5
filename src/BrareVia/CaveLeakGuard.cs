using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    // Creatures from the caves up in the sky layer (y >= 1000) can end up saved up
    // there or can come down onto the ground. This class tags them and cleans
    // them up around the local player.
    internal static class CaveLeakGuard
    {
        internal const string Key = "EternalCaveCreature";

        // Next time the sweep in Postfix may run; it runs at most every five seconds.
        static float _next;
        static MethodInfo _destroyZdo;

        internal static void Apply(Harmony h)
        {
            MethodInfo update = AccessTools.Method(typeof(Player), "Update");
            if (update != null)
                HarmonyExtensions.SafePatch(h, update, postfix: new HarmonyMethod(typeof(CaveLeakGuard).GetMethod(
                    nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        // Tags a creature in the sky layer, so that it can be recognised once it is
        // found on the ground.
        internal static void Mark(Character c)
        {
            try
            {
                // Only untamed non-players at or above 1000 are tagged, and the tag is never
                // cleared here, so a creature keeps it after it comes down.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.transform.position.y < 1000f) return;
                var nv = c.GetComponent<ZNetView>();
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Only the owner writes the tag, and only while it is unset, so repeat calls write
                // nothing.
                if (z != null && z.IsOwner() && z.GetInt(Key, 0) == 0)
                    z.Set(Key, 1);
            }
            catch { }
        }

        // Removes the saved records of untamed creatures in the sky layer within
        // the given horizontal radius, loaded or not.
        internal static int ClearSkyCreatures(Vector3 centre, float radius)
        {
            int n = 0;
            try
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
                // Cached after the first lookup. If it is not found, records with no loaded
                // instance are skipped and left uncounted.
                if (_destroyZdo == null)
                    _destroyZdo = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });

                long session = ZDOMan.GetSessionID();
                foreach (ZDO z in EndlessReset.AllZdosPublic())
                {
                    if (z == null) continue;
                    Vector3 p = z.GetPosition();
                    if (p.y < 1000f) continue;
                    float dx = p.x - centre.x;
                    float dz = p.z - centre.z;
                    // Horizontal distance only, compared squared. With radius 100, a record 80
                    // across and 70 deep gives 11300, which is over 10000, so it stays.
                    if (dx * dx + dz * dz > radius * radius) continue;

                    GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (prefab == null || prefab.GetComponent<Character>() == null
                        || prefab.GetComponent<Player>() != null || z.GetBool("tamed", false)) continue;

                    // A failure here skips only this record, and that record is not counted.
                    try
                    {
                        ZNetView nv = ZNetScene.instance.FindInstance(z);
                        if (nv != null)
                        {
                            // The record is claimed for this session before it is destroyed, so
                            // the removal is done as its owner.
                            z.SetOwner(session);
                            ZNetScene.instance.Destroy(nv.gameObject);
                        }
                        else if (_destroyZdo != null)
                        {
                            z.SetOwner(session);
                            _destroyZdo.Invoke(ZDOMan.instance, new object[] { z });
                        }
                        else
                            continue;
                        n++;
                    }
                    catch { }
                }

                if (n > 0)
                    BrareViaPlugin.Log.LogInfo("CaveLeakGuard: removed " + n + " creature(s) that earlier caves left saved in the sky here.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("CaveLeakGuard sweep: " + e.Message); }
            return n;
        }

        // Console command: removes creatures on the ground within 250 m of the local
        // player that stand in a biome other than their own.
        internal static void ClearStrays(Terminal.ConsoleEventArgs args)
        {
            int n = 0;
            try
            {
                Player me = Player.m_localPlayer;
                var all = Character.GetAllCharacters();
                if (me != null && all != null)
                    for (int i = all.Count - 1; i >= 0; i--)
                    {
                        Character c = all[i];
                        if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss()) continue;
                        Vector3 p = c.transform.position;
                        if (p.y >= 1000f) continue;
                        if ((p - me.transform.position).sqrMagnitude > 250f * 250f) continue;
                        // Only creatures with a known home biome are judged.
                        string key = c.name.Replace("(Clone)", "").Trim();
                        Heightmap.Biome own;
                        if (!EndlessSpawns.CreatureBiome.TryGetValue(key, out own)) continue;
                        Heightmap.Biome standing = Heightmap.FindBiome(p);
                        // A standing biome of 0 is never treated as a mismatch.
                        if (standing == own || (int)standing == 0) continue;
                        ScaryCaveSkyDungeon.DestroyPiece(c.gameObject);
                        n++;
                    }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("eternal_clearstrays: " + e.Message); }

            string msg = "Removed " + n + " creature(s) standing in a biome that is not theirs within 250 m.";
            BrareViaPlugin.Log.LogInfo("CaveLeakGuard: " + msg);
            // The message is reported even after an exception, with the count reached so far.
            if (args != null && args.Context != null) args.Context.AddString(msg);
        }

        // Looked up by name in Apply. Runs for the local player at most every five
        // seconds while the player is on the ground.
        static int _removed;
        static void Postfix(Player __instance)
        {
            // _next is moved before the sweep, so a sweep that throws still waits five seconds.
            if (__instance != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 5f;
            try
            {
                // While the player is in the sky layer, nothing is swept.
                if (__instance.transform.position.y >= 1000f) return; // our own arena

                Vector3 here = __instance.transform.position;
                var all = Character.GetAllCharacters();
                if (all == null) return;
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    Character c = all[i];
                    if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                    Vector3 p = c.transform.position;
                    // Horizontal distance, so the sky layer above the player is in reach.
                    float dx = p.x - here.x, dz = p.z - here.z;
                    if (dx * dx + dz * dz > 250f * 250f) continue;

                    if (p.y >= 1000f)
                    {
                        // Never the altar's own reward, never a boss.
                        if (EndlessPortal.IsLootSite(p) || c.IsBoss()) continue;
                        // The counter is static and never reset, so only the first ten removals of
                        // the session are logged; later ones are still removed.
                        if (_removed++ < 10)
                            BrareViaPlugin.Log.LogInfo("CaveLeakGuard: removed " + c.name.Replace("(Clone)", "").Trim() + " left in the sky at " + p.ToString("F0") + " by an earlier cave.");
                        ScaryCaveSkyDungeon.DestroyPiece(c.gameObject);
                    }
                    else
                    {
                        // On the ground: only one that was tagged in a cave.
                        var nv = c.GetComponent<ZNetView>();
                        var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                        // Only creatures tagged by Mark are removed on the ground; untagged ones
                        // there are left alone.
                        if (z == null || z.GetInt(Key, 0) != 1) continue;
                        if (_removed++ < 10)
                            BrareViaPlugin.Log.LogInfo("CaveLeakGuard: removed " + c.name.Replace("(Clone)", "").Trim() + " that came out of a cave onto the ground at " + p.ToString("F0") + ".");
                        ScaryCaveSkyDungeon.DestroyPiece(c.gameObject);
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("CaveLeakGuard: " + e.Message); }
        }
    }
}
