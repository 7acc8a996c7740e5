/*
 * Adjusts damage in a Harmony prefix on Character.RPC_Damage, for hits involving the local player.
 * When a non-player hits the local player and PoV is loaded, owned Ironwall and Rootfire nodes win
 * back part of the armour and resistance penetration that PoV settings give the attacker's biome.
 * When the local player hits a non-player, owned Warpath nodes add damage against armored or
 * warded creatures and stagger against steadfast ones. Node ownership comes from a comma-separated
 * list in the player's custom data, cached in static fields. Modifier flags are cached per
 * instance id for two seconds. Init must bind the config, or the prefix returns early.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Skill tree lanes that answer Path of Valheiman: the Ironwall and Rootfire lanes give
    /// back part of the biome's armour and resistance penetration, and the Warpath lane adds
    /// damage and stagger against Armored, Warded and Steadfast creatures.
    /// </summary>
    internal static class PovCounters
    {
        /// <summary>
        /// Stays null until Init; the prefix then does nothing.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// _raw is the last node string read, _owned holds its trimmed ids, and _rawAt is when the
        /// list was last read.
        /// </summary>
        private static string _raw; private static float _rawAt; private static System.Collections.Generic.HashSet<string> _owned = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Maps instance id to a pair of expiry time and modifier flags.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<float,int>> _modCache = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<float,int>>();

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("SkillTree", "Counters", true, EternalLocalization.ConfigText("The Ironwall, Rootfire and Warpath lanes give back some of what Path of Valheiman's enemies ignore (armour and resistance) and add damage against its Armored and Warded creatures. Off: those lanes give only their ordinary bonuses."));
        }

        internal static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(Character), "RPC_Damage");
            // Priority.Last orders this after other prefixes on the same method.
            if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(PovCounters), "DamagePrefix") { priority = Priority.Last });
        }

        // ------------------------------------------------------- bookkeeping
        private static readonly string[] BiomeKeys = new string[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
        /// <summary>
        /// Counts the nodes of a lane the player owns, matching ids of the form cls + "_" + LaneId,
        /// e.g. "2_" followed by each id of lane 6.
        /// </summary>
        private static int CountOwned(Player p, int cls, int lane)
        {
            // The saved node list is re-read at most once a second and reparsed only when it changes.
            if (Time.unscaledTime - _rawAt > 1f)
            {
                _rawAt = Time.unscaledTime; string s = null;
                try { if (p?.m_customData != null) p.m_customData.TryGetValue("eternal_skilltree_nodes", out s); } catch {}
                // A missing key or missing custom data is treated as an empty list.
                s = s ?? "";
                if (!string.Equals(s, _raw, StringComparison.Ordinal))
                { _raw = s; _owned = new System.Collections.Generic.HashSet<string>(); foreach (var t in s.Split(',')) _owned.Add(t.Trim()); }
            }
            int n = 0; int tc = TreeDef.LaneCount(lane);
            for (int t = 0; t < tc; t++) if (_owned.Contains(cls + "_" + TreeDef.LaneId(lane, t))) n++;
            return n;
        }

        // Path of Valheiman's API reports a creature's modifiers by id.
        private static int ModFlags(Character ch) // 1 armored, 2 steadfast
        {
            if (!PovBridge.Present) return 0;
            int id = ch.GetInstanceID();
            System.Collections.Generic.KeyValuePair<float,int> cached;
            // A cached entry is reused until its expiry time.
            if (_modCache.TryGetValue(id, out cached) && Time.time < cached.Key) return cached.Value;
            // ModifiersOf is looked up only once; if it is missing, _mods stays null and every
            // creature gets flags 0.
            if (!_modsLooked) { _modsLooked = true; var cr = AccessTools.TypeByName("Valheiman.Api.Creatures"); _mods = cr != null ? AccessTools.Method(cr, "ModifiersOf") : null; }
            int f = 0;
            try
            {
                if (_mods != null && _mods.Invoke(null, new object[] { ch }) is System.Collections.IEnumerable list)
                    foreach (var mod in list)
                    {
                        var idp = mod.GetType().GetProperty("Id"); string mid = (Convert.ToString(idp?.GetValue(mod, null)) ?? "").ToLowerInvariant();
                        // Substring match on the lowercased Id, so any id containing "armor" or
                        // "ward" sets bit 1.
                        if (mid.Contains("armor") || mid.Contains("ward")) f |= 1;
                        if (mid.Contains("steadfast")) f |= 2;
                    }
            }
            catch {}
            // The whole cache is dropped once it passes 400 entries, rather than evicting single
            // entries.
            if (_modCache.Count > 400) _modCache.Clear();
            _modCache[id] = new System.Collections.Generic.KeyValuePair<float,int>(Time.time + 2f, f);
            return f;
        }
        private static bool _modsLooked; private static System.Reflection.MethodInfo _mods;

        private static string BiomeName(Vector3 pos)
        {
            // Biome names outside BiomeKeys, e.g. Ocean, return null, so no counter applies there.
            string b = Heightmap.FindBiome(pos).ToString();
            foreach (var k in BiomeKeys) if (string.Equals(k, b, StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        private static float Physical(HitData h)
        {
            // Only the five physical types count; elemental damage is left out.
            return h.m_damage.m_blunt + h.m_damage.m_slash + h.m_damage.m_pierce + h.m_damage.m_chop + h.m_damage.m_pickaxe;
        }

        /// <summary>
        /// Per owned node: 10 armour, 2% resistance, 5% damage, 10% stagger.
        /// </summary>
        internal const float ArmourPerNode = 10f;
        internal const float ResistPerNode = 0.02f;
        internal const float DamagePerNode = 0.05f;
        internal const float StaggerPerNode = 0.1f;

        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || hit == null || __instance == null) return;
                var me = Player.m_localPlayer; if (me == null) return;
                var atk = hit.GetAttacker(); if (atk == null) return;

                if (__instance == me && !(atk is Player))
                {
                    string biome = PovBridge.Present ? BiomeName(atk.transform.position) : null;
                    if (biome == null) return;
                    // The Ironwall: ignore this biome's share of your armour.
                    float pene = CountOwned(me, 2, 6) * ArmourPerNode;
                    // E.g. 3 Ironwall nodes give 30 penetration back, capped at the biome's
                    // configured value.
                    if (pene > 0)
                    {
                        float full = PovSettings.Num(biome + " flat armor penetration", 0);
                        float eff = Mathf.Min(pene, full); // capped at what the admin assigned
                        if (eff > 0 && Physical(hit) > 0.5f)
                        {
                            float armour = me.GetBodyArmor();
                            // ApplyArmor reduces damage BY the armour, so the reduction the player actually
                            // lost is computed by removing the FULL penetration and then putting back ours.
                            HitData weak = hit.Clone(); weak.ApplyArmor(Mathf.Max(0, armour - full));
                            // With armour 50, full 30 and eff 20, the weak hit applies 20 armour
                            // and the fixed hit 40; the ratio of their physical totals scales the
                            // real hit.
                            HitData fixedHit = hit.Clone(); fixedHit.ApplyArmor(Mathf.Max(0, armour - full + eff));
                            float wp = Physical(weak), fp = Physical(fixedHit);
                            // The rescale only applies when it lowers physical damage.
                            if (wp > 0.01f && fp < wp)
                            {
                                float ratio = fp / wp;
                                hit.m_damage.m_blunt *= ratio; hit.m_damage.m_slash *= ratio;
                                hit.m_damage.m_pierce *= ratio; hit.m_damage.m_chop *= ratio; hit.m_damage.m_pickaxe *= ratio;
                            }
                        }
                    }

                    // Rootfire: give back part of this biome's resistance penetration.
                    float resist = CountOwned(me, 0, 7) * ResistPerNode;
                    if (resist > 0)
                    {
                        float full = PovSettings.Num(biome + " resist penetration", 0);
                        float eff = Mathf.Min(resist, full);
                        if (eff > 0)
                        {
                            // E.g. 3 Rootfire nodes give 0.06; against a biome value of 0.10,
                            // elemental damage is cut to 94%.
                            float keep = 1f - eff;
                            hit.m_damage.m_fire *= keep; hit.m_damage.m_frost *= keep; hit.m_damage.m_lightning *= keep;
                            hit.m_damage.m_poison *= keep; hit.m_damage.m_spirit *= keep;
                        }
                    }
                }
                else if (atk == me && __instance != me && !(__instance is Player))
                {
                    // Warpath: extra damage and stagger against modified creatures.
                    int n = CountOwned(me, 2, 7);
                    if (n <= 0) return;
                    // Flags come from ModFlags: bit 1 is armored or warded, bit 2 is steadfast.
                    int flags = ModFlags(__instance);
                    if ((flags & 1) != 0)
                    {
                        // Scales with loot power, up to four times the base at full power.
                        float lvl = Mathf.Clamp(Difficulty.LootPower(me), 0f, 1f), scale = DamagePerNode * (1f + 3f * lvl);
                        // With 2 nodes and power 0.5, scale is 0.05 × 2.5 = 0.125, so damage is
                        // multiplied by 1.25.
                        hit.m_damage.Modify(1f + n * scale);
                    }
                    // E.g. 3 nodes multiply stagger by 1.3.
                    if ((flags & 2) != 0) hit.m_staggerMultiplier *= 1f + n * StaggerPerNode;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("PovCounters: " + e.Message); }
        }
    }
}
