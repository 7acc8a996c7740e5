using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    public static class DungeonRegistry
    {
        // True while our code spawns a dungeon: a generator registering then is tagged as endless in its ZDO.
        public static bool Spawning;
        public static string SpawningLocation;

        // A generator is endless when it is being spawned by us, stands at a site, or carries the endless tag.
        public static bool IsEndlessGenerator(DungeonGenerator g)
        {
            if (g == null) return false;
            // While spawning, the generator is tagged, so it is still recognised after Spawning is
            // cleared or the world loads again.
            if (Spawning) { Tag(g); return true; }
            // the site gate: an instance sitting in our site zone
            if (EndlessReset.IsAtSite(g.transform.position, 60f)) return true;
            // the tag stored in the generator's ZDO
            ZNetView nv = g.GetComponent<ZNetView>();
            // Without a valid ZNetView the tag cannot be read, so the generator does not count.
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool("ed_endless", false);
        }
        private static void Tag(DungeonGenerator g)
        {
            ZNetView nv = g.GetComponent<ZNetView>();
            // The location is stored only when one is set.
            if (nv != null && nv.IsValid()) { nv.GetZDO().Set("ed_endless", true); if (!string.IsNullOrEmpty(SpawningLocation)) nv.GetZDO().Set("ed_loc", SpawningLocation); }
        }

        // Live instances of endless generators, registered from DungeonGenerator.Awake; destroyed ones are swept out on use.
        static readonly System.Collections.Generic.List<DungeonGenerator> Gens = new System.Collections.Generic.List<DungeonGenerator>();
        public static void AwakePostfix(DungeonGenerator __instance)
        {
            // The Contains check keeps a generator that awakes twice from being listed twice.
            if (IsEndlessGenerator(__instance) && !Gens.Contains(__instance)) Gens.Add(__instance);
        }

        // the live generator nearest to a site's center, if one is within radius (measured horizontally).
        public static DungeonGenerator Find(Vector3 site, float radius = 300f)
        {
            // Destroyed Unity objects compare equal to null, so this drops generators that are
            // gone.
            Gens.RemoveAll(g => g == null);
            DungeonGenerator best = null; float bestD = radius;
            foreach (DungeonGenerator g in Gens)
            {
                float h = new Vector2(g.transform.position.x - site.x, g.transform.position.z - site.z).magnitude;
                // A generator matches only strictly inside the radius. Height is ignored, so one
                // above or below the site still matches.
                if (h < bestD) { bestD = h; best = g; }
            }
            return best;
        }

        // Whether the point lies in the zone box of a live endless generator (camp instances are skipped); the
        // horizontal distance to that generator is returned.
        public static bool TryFind(Vector3 p, out float horizontalDistance)
        {
            horizontalDistance = 0f;
            Gens.RemoveAll(g => g == null);
            foreach (DungeonGenerator g in Gens)
            {
                if (GeneratePatch.IsCamp(g)) continue;
                Vector3 inst = g.transform.position;
                // The box is centred on the generator's position plus m_zoneCenter and reaches
                // half of m_zoneSize each way; its edges count as inside.
                Vector3 c = inst + Fast.Field<Vector3>(g, "m_zoneCenter");
                Vector3 h = g.m_zoneSize * 0.5f;
                if (Mathf.Abs(p.x - c.x) <= h.x && Mathf.Abs(p.y - c.y) <= h.y && Mathf.Abs(p.z - c.z) <= h.z)
                {
                    // The first matching generator wins, not the nearest. The distance is to the
                    // generator's position, not to the box centre.
                    horizontalDistance = new Vector2(p.x - inst.x, p.z - inst.z).magnitude;
                    return true;
                }
            }
            return false;
        }
    }
}
