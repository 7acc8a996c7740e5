/*
 * Computes how much allocated skill-tree nodes raise an Angelic item's affixes, and formats that
 * bonus for tooltips and stat text. Multiplier counts matching nodes in the Eternal tree, read
 * from the player's custom data and TreeDef. When PovBridge and PovTreeLookup report the "trees"
 * feature, it also counts PoV nodes. Each system is capped on its own, and the sum is cached per
 * player, item definition and family. A throttled fingerprint of equipped items and allocated
 * nodes clears the cache when it changes. Tooltip, TooltipShort and SplitText label the families
 * FamiliesForItem finds eligible. PreferredElement and PreferFirstFamily reuse the same counts,
 * capped at 10 per system, to pick whichever option best matches the player's allocations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Allocated tree nodes boost Angelic affixes. The boost is capped per tree
    // system (Eternal and Path of Valheiman each have their own cap).
    internal static class AngelicSkillSynergy
    {
        /// <summary>
        /// Set by Init and null until then; the two properties below fall back to the same defaults
        /// Init binds, so calls made before Init still give 1% per node and a 30% cap.
        /// </summary>
        internal static ConfigEntry<float> PerNodeCfg, CapCfg;
        private static float PerNode => PerNodeCfg != null ? PerNodeCfg.Value : 0.01f;
        private static float PerSystemCap => CapCfg != null ? CapCfg.Value : 0.30f;

        /// <summary>
        /// Must run before the config values take effect. The per-node rate is limited to 0–0.2 and
        /// the cap to 0–2, so with the 0.3 default the two systems add at most +60% together.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            PovTreeLookup.SnapshotMinutes = cfg.Bind("Angelic", "PovTreeSnapshotMinutes", 10,
                new ConfigDescription("How often (minutes) Eternal re-reads Path of Valheiman's skill trees for the Angelic skill bonus and tooltips. Each re-read freezes the game for about 2 s (4.4.18 log), so it is done when an inventory or menu window is open. A bonus from a node you just took shows up that much later. Replaces the old PovTreeSnapshotSeconds (60), which caused a freeze every minute.",
                    new AcceptableValueRange<int>(1, 120)));
            PerNodeCfg = cfg.Bind("Angelic", "SkillSynergyPerNode", 0.01f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.synergy_per_node", "(4.3.1) How much each matching allocated skill node adds to an Angelic affix (0.01 = 1%)."),
                    new AcceptableValueRange<float>(0f, 0.2f)));
            CapCfg = cfg.Bind("Angelic", "SkillSynergyCapPerSystem", 0.3f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.synergy_cap", "(4.3.1) The most the Eternal skill tree adds to an Angelic affix, and the most Path of Valheiman's adds (0.30 = 30% each, so up to 60% together). It was 0.10."),
                    new AcceptableValueRange<float>(0f, 2f)));
        }

        /// <summary>
        /// At is the Time.unscaledTime of creation, used for the 3-second expiry; Eternal and Pov
        /// hold each system's already-capped bonus.
        /// </summary>
        private sealed class CacheEntry { internal float At; internal float Eternal; internal float Pov; }
        /// <summary>
        /// Shared is compared by reference and hashed with RuntimeHelpers.GetHashCode, so two items
        /// with the same shared definition object share one entry, and any override of Equals on
        /// that object is ignored.
        /// </summary>
        private struct CacheKey : IEquatable<CacheKey>
        {
            internal int Player; internal object Shared; internal AngelicAffixFamily Family;
            public bool Equals(CacheKey o) => Player == o.Player && ReferenceEquals(Shared, o.Shared) && Family == o.Family;
            public override bool Equals(object o) => o is CacheKey && Equals((CacheKey)o);
            public override int GetHashCode() => ((Player * 397) ^ (Shared != null ? RuntimeHelpers.GetHashCode(Shared) : 0)) * 397 ^ (int)Family;
        }
        // Effective values are equipment-specific. Cache briefly to avoid
        // recounting skill-tree nodes every frame; the equipped set and the
        // allocated nodes are checked with a cheap fingerprint.
        private static readonly Dictionary<CacheKey, CacheEntry> Cache = new Dictionary<CacheKey, CacheEntry>();
        /// <summary>
        /// Entries older than this are recomputed even if the fingerprints have not changed.
        /// </summary>
        private const float CacheSeconds = 3f;
        /// <summary>
        /// Order-dependent hash of each equipped item's shared data and quality; a change in it
        /// clears Cache.
        /// </summary>
        private static int _equipFingerprint;

        // Remember when the fingerprints were last recomputed, so they are rebuilt
        // at most every 0.25 s instead of on every call.
        private static int _nodeFingerprint;
        /// <summary>
        /// Starts far in the past so the first call with a player computes the fingerprints at
        /// once.
        /// </summary>
        private static float _fingerprintAt = -100f;

        /// <summary>
        /// Recomputes both fingerprints at most every 0.25 s and clears the whole cache when either
        /// differs. A null player returns before the timestamp is touched, so the next call with a
        /// player still runs.
        /// </summary>
        private static void UpdateFingerprints(Player player)
        {
            if (player == null) return;
            float now = Time.unscaledTime;
            if (now - _fingerprintAt < 0.25f) return;
            _fingerprintAt = now;
            int equipped = 0;
            // Any exception while reading the inventory leaves the equipment hash at whatever it
            // had reached.
            try
            {
                var inv = player.GetInventory();
                if (inv != null) foreach (var it in inv.GetEquippedItems())
                        if (it?.m_shared != null)
                            equipped = unchecked(equipped * 397 ^ it.m_shared.GetHashCode() ^ it.m_quality);
            }
            catch { }
            int nodes = 0;
            try
            {
                var data = player.m_customData;
                if (data != null)
                {
                    // The stored node and point strings are hashed as a whole; a change to either
                    // string changes the fingerprint unless the hashes collide.
                    if (data.TryGetValue("eternal_skilltree_nodes", out var v)) nodes = v != null ? v.GetHashCode() : 0;
                    if (data.TryGetValue("eternal_skilltree_points", out var p)) nodes = unchecked(nodes * 397 ^ (p != null ? p.GetHashCode() : 0));
                }

                // Path of Valheiman's trees are included as well, so its
                // allocations also invalidate the cache.
                if (PovTreeLookup.HasFeature("trees"))
                    nodes = unchecked(nodes * 397 ^ PovTreeLookup.Census().GetHashCode());
            }
            catch { }
            // Cache.Clear here drops entries for every item and family, not just the equipped
            // ones.
            if (equipped != _equipFingerprint || nodes != _nodeFingerprint)
            {
                _equipFingerprint = equipped; _nodeFingerprint = nodes; Cache.Clear();
            }
        }

        // Multiplier in effect right now for this item and family (1.04 = +4%).
        // Safe to call for non-Angelic items: returns 1.
        internal static float Multiplier(ItemDrop.ItemData item, AngelicAffixFamily family)
        {
            // Non-Angelic items, and items without shared data, get a neutral 1 and never reach
            // the cache.
            if (!AngelicItems.IsAngelic(item) || item?.m_shared == null) return 1f;
            Player player = Player.m_localPlayer;
            // Without a local player the key uses 0 and only the PoV part can be non-zero.
            int playerKey = player != null ? player.GetInstanceID() : 0;
            UpdateFingerprints(player);
            var key = new CacheKey { Player = playerKey, Shared = item.m_shared, Family = family };
            // A cached hit returns the stored sum; for example Eternal 0.12 plus Pov 0.30 gives
            // 1.42.
            if (Cache.TryGetValue(key, out var cachedEntry) && Time.unscaledTime - cachedEntry.At < CacheSeconds)
                return 1f + cachedEntry.Eternal + cachedEntry.Pov;
            float eternal = 0f;
            CacheEntry entry = new CacheEntry { At = Time.unscaledTime };
            if (player != null)
            {
                // Example with defaults: 12 matching Eternal nodes × 0.01 = 0.12, below the 0.30
                // cap.
                eternal = Mathf.Min(PerSystemCap, CountEternalNodes(item, player, family) * PerNode);
                entry.Eternal = eternal;
            }

            // Path of Valheiman's trees add on top, with their own cap.
            if (PovBridge.Present && PovTreeLookup.HasFeature("trees"))
                try
                {
                    // Example: 40 PoV nodes × 0.01 = 0.40, clipped to 0.30. A failure here is only
                    // logged at debug level and leaves Pov at 0.
                    int nodes = PovTreeLookup.CountAllocatedNodesForItem(item, family);
                    entry.Pov = Mathf.Min(PerSystemCap, nodes * PerNode);
                }
                catch (Exception e) { BrareViaPlugin.Log.LogDebug("Angelic PoV skill synergy read: " + e.Message); }

            // Crude size bound: once more than 128 entries exist, the whole cache is dropped
            // before the new entry is stored.
            if (Cache.Count > 128) Cache.Clear();
            Cache[key] = entry;
            return 1f + eternal + entry.Pov;
        }

        /// <summary>
        /// Formats a base stat with its boosted value. Example: base 10, multiplier 1.04 gives an
        /// effective 10.4 and a gain of 0.4, so one decimal is used: "10.0 → 10.4 (+0.4 from
        /// skills)". With base 1 the gain is 0.04, so two decimals are used: "1.00 → 1.04 (+0.04
        /// …)".
        /// </summary>
        internal static string Show(float baseValue, float multiplier)
        {
            float effective = baseValue * multiplier;
            float gain = effective - baseValue;
            string Format(float v) => v.ToString(gain < 0.1f ? "0.00" : "0.0", CultureInfo.InvariantCulture);
            // A gain under 0.005, including a multiplier at or below 1, shows only the effective
            // value.
            if (gain < 0.005f) return Format(effective);
            return EternalLocalization.F("affix.from_skills", "{0} → {1} (+{2} from skills)",
                Format(baseValue), Format(effective), Format(gain));
        }

        // Allocated-tree synergies shown on Angelic item tooltips, per family.
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            if (!AngelicItems.IsAngelic(item) || item?.m_shared == null) return null;
            var rows = new List<string>();
            // Families with no bonus are skipped. The per-system split comes from
            // GetContributions, which recomputes without the cache, while the total comes from
            // Multiplier.
            foreach (var f in FamiliesForItem(item))
            {
                float multiplier = Multiplier(item, f);
                if (multiplier <= 1f) continue;
                // Independent per network: Eternal and PoV display side by side, so the
                // player can see which system fed which amount.
                float e = 0f, p = 0f;
                GetContributions(item, f, out e, out p);
                bool both = true;
                // Example: a multiplier of 1.42 with e 0.12 and p 0.30 renders "+42% (Eternal
                // +12%, PoV +30%)" after the family label.
                rows.Add(FamilyLabel(f) + " +" + ((multiplier - 1f) * 100f).ToString("0.#") + "%"
                    + (both ? " (Eternal +" + (e * 100f).ToString("0.#") + "%, PoV +" + (p * 100f).ToString("0.#") + "%)" : ""));
            }
            // Null, not an empty string, when no family on the item has a bonus.
            if (rows.Count == 0) return null;
            return "<color=#d7c5ff>" + EternalLocalization.T("angelic.allocated_synergy", "Allocated skill synergy")
                + " — " + string.Join("; ", rows) + "</color>";
        }

        /// <summary>
        /// Families without a case fall back to the enum member name, unlocalized.
        /// </summary>
        private static string FamilyLabel(AngelicAffixFamily f)
        {
            switch (f)
            {
                case AngelicAffixFamily.WeaponDamage:  return EternalLocalization.T("stat.weapon_damage", "Weapon damage");
                case AngelicAffixFamily.ElementalDamage: return EternalLocalization.T("affix.elemental_damage", "elemental damage");
                case AngelicAffixFamily.PhysicalDamage:  return EternalLocalization.T("affix.physical_damage", "physical damage");
                case AngelicAffixFamily.Armor:         return EternalLocalization.T("stat.armor", "Armour");
                case AngelicAffixFamily.Block:         return EternalLocalization.T("stat.block", "Block power");
                case AngelicAffixFamily.Carry:         return EternalLocalization.T("stat.carry", "Carry weight");
                case AngelicAffixFamily.Health:        return EternalLocalization.T("stat.health", "Maximum health");
                case AngelicAffixFamily.Stamina:       return EternalLocalization.T("stat.stamina", "Maximum stamina");
                case AngelicAffixFamily.Eitr:          return EternalLocalization.T("stat.eitr", "Maximum Eitr");
                default: return f.ToString();
            }
        }

        // Eternal and Path of Valheiman, each with its own label and amount.
        // Separated rather than summed, so one network's contribution is not
        // hidden in or blended with the other's.
        internal static void SplitText(ItemDrop.ItemData item, out string eternalText, out string povText)
        {
            // Each out value stays null when its system contributes nothing above 0.0001 to any
            // family, because FormatSplit returns null for an empty list.
            eternalText = povText = null;
            if (!AngelicItems.IsAngelic(item) || item?.m_shared == null) return;
            var eternal = new List<(string, float)>();
            var pov = new List<(string, float)>();
            foreach (var f in FamiliesForItem(item))
            {
                float e, p;
                GetContributions(item, f, out e, out p);
                if (e > 0.0001f) eternal.Add((FamilyLabel(f), e));
                if (p > 0.0001f) pov.Add((FamilyLabel(f), p));
            }
            eternalText = FormatSplit(eternal);
            povText = FormatSplit(pov);
        }

        // Rows with the same amounts render as one label list (`Armour, Block power +4%`);
        // otherwise each label keeps its own amounts.
        internal static string TooltipShort(ItemDrop.ItemData item)
        {
            if (!AngelicItems.IsAngelic(item) || item?.m_shared == null) return null;
            var rows = new List<(string Label, float Add, float E, float P)>();
            foreach (var f in FamiliesForItem(item))
            {
                // Per-source amounts are shown next to the total.
                float multiplier = Multiplier(item, f);
                if (multiplier <= 1f) continue;
                float e, p;
                GetContributions(item, f, out e, out p);
                rows.Add((FamilyLabel(f), multiplier - 1f, e, p));
            }
            if (rows.Count == 0) return null;
            // Uniform only if every row's total, Eternal part and PoV part all match the first
            // row's within 0.0001. Example: Armour and Block power both at +4% (Eternal 4%, PoV
            // 0%) collapse to "Armour, Block power +4% (Eternal 4%, PoV 0%)".
            bool uniform = rows.All(r => Mathf.Abs(r.Add - rows[0].Add) < 0.0001f && Mathf.Abs(r.E - rows[0].E) < 0.0001f && Mathf.Abs(r.P - rows[0].P) < 0.0001f);
            bool withPov = true;
            string body = uniform
                ? string.Join(", ", rows.Select(r => r.Label).ToArray()) + " +" + Pct(rows[0].Add) + (withPov ? " (Eternal " + Pct(rows[0].E) + ", PoV " + Pct(rows[0].P) + ")" : "")
                : string.Join(", ", rows.Select(r => r.Label + " +" + Pct(r.Add) + (withPov ? " (Eternal " + Pct(r.E) + ", PoV " + Pct(r.P) + ")" : "")).ToArray());
            return "<color=#d7c5ff>" + EternalLocalization.T("angelic.skilltree_synergy", "Skill-tree synergy") + ": " + body + "</color>";
        }

        /// <summary>
        /// Same capped per-system formula as Multiplier, but with no cache lookup or store, so
        /// every tooltip call recounts nodes.
        /// </summary>
        private static void GetContributions(ItemDrop.ItemData item, AngelicAffixFamily family,
            out float eternal, out float pov)
        {
            eternal = 0f; pov = 0f;
            Player player = Player.m_localPlayer;
            if (player != null)
                eternal = Mathf.Min(PerSystemCap, CountEternalNodes(item, player, family) * PerNode);
            if (PovBridge.Present && PovTreeLookup.HasFeature("trees"))
                try
                {
                    int nodes = PovTreeLookup.CountAllocatedNodesForItem(item, family);
                    pov = Mathf.Min(PerSystemCap, nodes * PerNode);
                }
                catch (Exception e) { BrareViaPlugin.Log.LogDebug("Angelic PoV tooltip synergy read: " + e.Message); }
        }

        // Only the affix families physically present on this item are eligible.
        private static IEnumerable<AngelicAffixFamily> FamiliesForItem(ItemDrop.ItemData item)
        {
            string kind = item.m_shared.m_itemType.ToString().ToLowerInvariant();
            string skill = item.m_shared.m_skillType.ToString().ToLowerInvariant();
            if (kind.Contains("weapon") || skill.Contains("bow") || skill.Contains("crossbow"))
            {
                yield return AngelicAffixFamily.WeaponDamage;
                if (item.m_customData != null && item.m_customData.TryGetValue("eternal_angelic_affix_id_2", out string id))
                {
                    // The stored second-affix id decides the second weapon family: an id beginning
                    // "elemental_infusion_" means elemental, and any other id means physical.
                    yield return id.StartsWith("elemental_infusion_", StringComparison.Ordinal)
                        ? AngelicAffixFamily.ElementalDamage
                        : AngelicAffixFamily.PhysicalDamage;
                }
            }
            if (kind == "shield")
            {
                yield return AngelicAffixFamily.Block;
                if (item.m_customData != null && item.m_customData.TryGetValue("eternal_angelic_shield_affix_id_2", out string id) && id == "bulwark_plate")
                    yield return AngelicAffixFamily.Armor;
            }
            // Armour pieces always yield Armor, plus Health when the second armour affix is
            // "vitality".
            if (kind.Contains("helmet") || kind.Contains("chest") || kind.Contains("legs") || kind.Contains("shoulder"))
            {
                yield return AngelicAffixFamily.Armor;
                if (item.m_customData != null && item.m_customData.TryGetValue("eternal_angelic_armor_affix_id_2", out string second)
                    && second == "vitality") yield return AngelicAffixFamily.Health;
            }
            if (kind == "utility")
            {
                yield return AngelicAffixFamily.Carry;
                // Utility items yield Carry, plus at most one of Stamina or Eitr, depending on the
                // second utility affix id.
                if (item.m_customData != null && item.m_customData.TryGetValue("eternal_angelic_utility_affix_id_2", out string second))
                {
                    if (second == "stamina_reserve") yield return AngelicAffixFamily.Stamina;
                    if (second == "eitr_reserve") yield return AngelicAffixFamily.Eitr;
                }
            }
        }

        /// <summary>
        /// Counts allocated Eternal nodes across the three branches that have at least one perk
        /// relevant to the family; a node with several relevant perks still counts once. Missing or
        /// empty node data returns 0, and any exception is logged and also returns 0.
        /// </summary>
        private static int CountEternalNodes(ItemDrop.ItemData item, Player player, AngelicAffixFamily family)
        {
            try
            {
                if (player.m_customData == null || !player.m_customData.TryGetValue("eternal_skilltree_nodes", out string raw) || string.IsNullOrEmpty(raw)) return 0;
                // The stored list is comma-separated; entries are trimmed and then matched exactly
                // against TreeDef.KeyOf(branch, id).
                var owned = new HashSet<string>(raw.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
                Categories(item, out bool bow, out bool magic, out bool melee);
                int matches = 0;
                for (int branch = 0; branch < 3; branch++) foreach (var n in TreeDef.Nodes(branch))
                    if (n?.Perks != null && n.Perks.Length > 0 && owned.Contains(TreeDef.KeyOf(branch, n.Id))
                        && n.Perks.Any(p => Relevant(p.Stat, family, bow, magic, melee))) matches++;
                return matches;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Angelic Eternal skill synergy read: " + e.Message); return 0; }
        }

        /// <summary>
        /// For WeaponDamage the item's category decides which perks count, checked in order bow,
        /// then magic, then melee. A bow counts only Pierce even if its skill name also matched a
        /// magic word, and a weapon in none of the three categories counts nothing.
        /// </summary>
        private static bool Relevant(PerkStat stat, AngelicAffixFamily family, bool bow, bool magic, bool melee)
        {
            switch (family)
            {
                case AngelicAffixFamily.WeaponDamage:
                    if (bow) return stat == PerkStat.Pierce;
                    if (magic) return IsElement(stat);
                    if (melee) return stat == PerkStat.Melee || stat == PerkStat.Slash || stat == PerkStat.Blunt || stat == PerkStat.Pierce;
                    return false;
                case AngelicAffixFamily.ElementalDamage: return IsElement(stat);
                case AngelicAffixFamily.PhysicalDamage: return stat == PerkStat.Melee || stat == PerkStat.Slash || stat == PerkStat.Blunt || stat == PerkStat.Pierce;
                case AngelicAffixFamily.Armor: return stat == PerkStat.Armor || stat == PerkStat.Reduction;
                case AngelicAffixFamily.Health: return stat == PerkStat.Health || stat == PerkStat.HealthRegen;
                // Reduction and Armor perks count toward both the Armor and Block families.
                case AngelicAffixFamily.Block: return stat == PerkStat.Block || stat == PerkStat.Reduction || stat == PerkStat.Armor;
                case AngelicAffixFamily.Carry: return stat == PerkStat.Carry;
                case AngelicAffixFamily.Stamina: return stat == PerkStat.Stamina || stat == PerkStat.StaminaRegen;
                case AngelicAffixFamily.Eitr: return stat == PerkStat.Eitr || stat == PerkStat.EitrRegen;
                default: return false;
            }
        }

        // Use the element with the most allocated nodes; ties are broken at
        // random so equal builds don't all converge on the same element.
        internal static string PreferredElement(Player player, ItemDrop.ItemData item)
        {
            // The three arrays are parallel by index; the returned id, the Eternal perk stat and
            // the PoV stat key for each element must stay in the same order.
            string[] ids = { "fire", "frost", "lightning", "poison", "spirit" };
            PerkStat[] stats = { PerkStat.Fire, PerkStat.Frost, PerkStat.Lightning, PerkStat.Poison, PerkStat.Spirit };
            string[] povStats = { "damage.fire", "damage.frost", "damage.lightning", "damage.poison", "damage.spirit" };
            // Starting best at int.MinValue makes the first element always become the leader, so
            // ties is never empty after the loop.
            int best = int.MinValue; var ties = new List<int>();
            for (int i = 0; i < ids.Length; i++)
            {
                // Each system adds at most 10, so a score ranges from 0 to 20. Example: 14 Eternal
                // fire nodes plus 3 PoV fire nodes score 10 + 3 = 13.
                int score = Mathf.Min(10, CountEternalNodesForStat(player, stats[i]));
                if (PovBridge.Present && PovTreeLookup.HasFeature("trees"))
                    try { score += Mathf.Min(10, PovTreeLookup.CountAllocatedNodesForStat(povStats[i])); }
                    catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Angelic PoV element preference: " + ex.Message); }
                if (score > best) { best = score; ties.Clear(); ties.Add(i); }
                else if (score == best) ties.Add(i);
            }
            // Random.Range with int bounds excludes the upper bound, so each tied element is
            // equally likely. Example: fire and frost both at 3, with the rest at 0, gives each a
            // 50% chance.
            int selected = ties.Count == 0 ? 0 : ties[UnityEngine.Random.Range(0, ties.Count)];
            return ids[selected];
        }

        /// <summary>
        /// Returns true when the first family's score is higher, and decides an exact tie with a
        /// coin flip.
        /// </summary>
        internal static bool PreferFirstFamily(Player player, ItemDrop.ItemData item,
            AngelicAffixFamily first, AngelicAffixFamily second)
        {
            int a = FamilyScore(player, item, first), b = FamilyScore(player, item, second);
            if (a == b) return UnityEngine.Random.value < 0.5f;
            return a > b;
        }

        /// <summary>
        /// Example: 14 Eternal nodes plus 2 PoV nodes score 10 + 2 = 12, which beats a family with
        /// 5 + 5 = 10.
        /// </summary>
        private static int FamilyScore(Player player, ItemDrop.ItemData item, AngelicAffixFamily family)
        {
            int eternal = player != null ? CountEternalNodes(item, player, family) : 0;
            int pov = 0;
            if (PovBridge.Present && PovTreeLookup.HasFeature("trees"))
                try { pov = PovTreeLookup.CountAllocatedNodesForItem(item, family); }
                catch (Exception e) { BrareViaPlugin.Log.LogDebug("Angelic PoV family preference: " + e.Message); }
            return Mathf.Min(10, eternal) + Mathf.Min(10, pov);
        }

        /// <summary>
        /// Unlike CountEternalNodes, this ignores the item's category and counts any allocated node
        /// with a perk of exactly this stat. It has no try/catch, so an exception from TreeDef
        /// reaches the caller.
        /// </summary>
        private static int CountEternalNodesForStat(Player player, PerkStat stat)
        {
            if (player?.m_customData == null || !player.m_customData.TryGetValue("eternal_skilltree_nodes", out string raw) || string.IsNullOrEmpty(raw)) return 0;
            var owned = new HashSet<string>(raw.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
            int matches = 0;
            for (int branch = 0; branch < 3; branch++) foreach (var n in TreeDef.Nodes(branch))
                if (n?.Perks != null && owned.Contains(TreeDef.KeyOf(branch, n.Id)) && n.Perks.Any(p => p.Stat == stat)) matches++;
            return matches;
        }

        private static bool IsElement(PerkStat s) => s == PerkStat.Fire || s == PerkStat.Frost || s == PerkStat.Lightning || s == PerkStat.Poison || s == PerkStat.Spirit;
        /// <summary>
        /// A null item or null shared data gives empty strings, so all three flags come out false.
        /// Melee requires a weapon item type and neither of the other two categories.
        /// </summary>
        private static void Categories(ItemDrop.ItemData item, out bool bow, out bool magic, out bool melee)
        {
            string skill = item?.m_shared != null ? item.m_shared.m_skillType.ToString().ToLowerInvariant() : "";
            string kind = item?.m_shared != null ? item.m_shared.m_itemType.ToString().ToLowerInvariant() : "";
            bow = skill.Contains("bow") || skill.Contains("crossbow");
            magic = skill.Contains("magic") || skill.Contains("staff") || skill.Contains("scepter");
            melee = !bow && !magic && kind.Contains("weapon");
        }

        /// <summary>
        /// Labels with the same rounded percentage share one group, in order of first appearance.
        /// Example: Armour 0.04, Block power 0.04 and Maximum health 0.02 become "Armour, Block
        /// power +4%; Maximum health +2%".
        /// </summary>
        internal static string FormatSplit(List<(string Label, float Range)> rows)
        {
            if (rows.Count == 0) return null;
            var parts = new List<string>();
            foreach (var group in rows.GroupBy(r => (r.Range * 100f).ToString("0.#")))
                parts.Add(string.Join(", ", group.Select(r => r.Label).ToArray()) + " +" + group.Key + "%");
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Example: 0.042 becomes "4.2%" and 0.04 becomes "4%"; the number uses the current
        /// culture's format.
        /// </summary>
        internal static string Pct(float value) =>
            (value * 100f).ToString("0.#") + "%";
    }
}
