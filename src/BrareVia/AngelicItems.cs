/*
 * Marks equipment as Angelic by writing a marker entry and exactly one intrinsic stone entry into
 * the item's customData, then passes the item to the rarity and affix rollers and decorates its
 * shown name and tooltip. Apply runs once at start-up. It binds the ShowPovNodesInTooltips entry
 * and installs Harmony postfixes on every declared string-returning GetTooltip of ItemData and on
 * GetDecoratedName. Every tooltip postfix goes through AppendAngelicTooltip, which serves a
 * half-second memo or calls BuildAngelicTooltip to prepend a header, stone text, affix blocks and
 * either a short or a long synergy section. IsAngelic and HasIntrinsic read only customData
 * strings, so any item whose customData carries those strings is treated as Angelic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// All state here is static and shared by every item: the tooltip memo, the SimpleTooltip
    /// config entry bound on first read, and the cached reflection lookup for PoV affixes.
    /// </summary>
    internal static class AngelicItems
    {
        /// <summary>
        /// IsAngelic compares both key and value ordinally, so the value must be exactly "1";
        /// "true" or " 1" does not count.
        /// </summary>
        internal const string MarkerKey = "eternal_angelic_item";
        internal const string MarkerValue = "1";
        /// <summary>
        /// Stays null until Apply binds it, so every reader checks for null and treats null as off.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowPovNodes;
        /// <summary>
        /// Not bound in Apply; the SimpleTip getter binds it the first time it is read.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _simpleTip;

        /// <summary>
        /// Must run before any tooltip is shown, because it binds ShowPovNodes, which the tooltip
        /// code reads.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony harmony)
        {
            // Node-name lists are off the tooltip by default.
            ShowPovNodes = BrareViaPlugin.Instance.Config.Bind("Angelic", "ShowPovNodesInTooltips", false, "(not compiled, untested) Angelic item tooltips do not list the nodes (the \"Nodes: ...\" lines under the Eternal and Path of Valheiman skills, and the allocated passives list). The skills and their bonuses are always shown. On = the node lists are shown as before.");

            // These counts only feed the log line at the end; a total of zero switches that line
            // to the "not found" message.
            int patched = 0, patchedStatic = 0;
            // Patch every ItemData tooltip builder (instance and static/item-provider forms).
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                // Any method returning string that looks like the tooltip builder.
                if (m.Name != "GetTooltip" || m.ReturnType != typeof(string)) continue;
                // The item is found by parameter type, not by position, so a static overload
                // qualifies wherever its ItemData parameter sits.
                bool takesItem = m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData));
                // Instance overloads read the item from __instance, but static overloads have to
                // find it among their arguments, so the two kinds take different postfixes.
                if (m.IsStatic)
                {
                    // A static overload with no ItemData parameter gives the postfix nothing to
                    // inspect, so it is left unpatched.
                    if (!takesItem) continue;
                    // Signatures move between client patches, so use an args[] probe for that ItemData slot.
                    harmony.SafePatch(m, postfix: new HarmonyMethod(
                        typeof(AngelicItems),
                        Fast.FirstParamIsItem(m) ? nameof(ItemTooltipStaticPostfix0) : nameof(ItemTooltipStaticPostfix)) { priority = Priority.Last, after = new[] { "prirazo.pathofvalheiman" } });
                    // Counted separately from instance hooks so the log shows both numbers, for
                    // example "instance=1, static=2".
                    patchedStatic++;
                    continue;
                }
                // Priority.Last together with the after list makes this postfix run after the
                // other postfixes, so it sees the tooltip text they have already produced.
                harmony.SafePatch(m, postfix: new HarmonyMethod(typeof(AngelicItems), nameof(ItemTooltipInstancePostfix)) { priority = Priority.Last, after = new[] { "prirazo.pathofvalheiman" } });
                patched++;
            }
            // Also mark the decorated item name so Angelic weapons visibly pop in inventory and on the ground.
            MethodInfo decorated = AccessTools.Method(typeof(ItemDrop.ItemData), "GetDecoratedName");
            // AccessTools.Method returns null when no such method exists; in that case names stay
            // undecorated and the tooltip hooks still work.
            if (decorated != null) harmony.SafePatch(decorated, postfix: new HarmonyMethod(typeof(AngelicItems), nameof(DecoratedNamePostfix)) { priority = Priority.Last, after = new[] { "prirazo.pathofvalheiman" } });
            BrareViaPlugin.Log.LogInfo(
                patched + patchedStatic > 0
                    ? $"AngelicItems: tooltip hooks installed (instance={patched}, static={patchedStatic})."
                    : "AngelicItems: ItemData.GetTooltip was not found; Angelic tooltip lines unavailable.");
        }

        // Clone with its own customData copy, minus the Divine Stone entries. No other mod's keys are touched.
        internal static ItemDrop.ItemData CloneSafe(ItemDrop.ItemData src, GameObject prefab = null)
        {
            // A null source gives a null clone, and every step below checks for that.
            ItemDrop.ItemData clone = src?.Clone();
            // Gives the clone a dictionary of its own, so the stone removals below act only on the
            // clone's dictionary, whether or not Clone shared the source's.
            if (clone != null && clone.m_customData != null)
                clone.m_customData = new Dictionary<string, string>(clone.m_customData);
            // Only Divine Stone keys are removed; MarkerKey stays. A clone of an Angelic item is
            // therefore still Angelic but has no intrinsic stone until ApplyIntrinsicStone runs on
            // it.
            if (clone != null && clone.m_customData != null)
                foreach ((string key, _, _) in DivineStones.Stones) clone.m_customData.Remove(key);
            // The given prefab fills only a missing drop prefab and never replaces one the clone
            // already has.
            if (clone != null && clone.m_dropPrefab == null && prefab != null)
                clone.m_dropPrefab = prefab;
            return clone;
        }

        /// <summary>
        /// Stamps the marker, assigns the slot's stone, then runs the rollers in a fixed order. It
        /// returns whether the stone is still assigned after all of them have run.
        /// </summary>
        internal static bool Mark(ItemDrop.ItemData item)
        {
            // This is the same slot list that IntrinsicStoneKey maps, so any item that passes here
            // is sure to get a non-null stone key.
            if (!SupportsIntrinsicStone(item))
            {
                BrareViaPlugin.Log.LogWarning("Angelic mark rejected: unsupported equipment slot or missing shared item data.");
                return false;
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The marker goes in before the rollers run, because HasIntrinsic and IsAngelic, which
            // they and the final check depend on, require it.
            item.m_customData[MarkerKey] = MarkerValue;
            // The stone is written before the rollers, so every roller sees an item that already
            // holds its single intrinsic stone entry.
            ApplyIntrinsicStone(item);
            AngelicRarity.Roll(item);
            AngelicAffixes.Roll(item);
            AngelicArmorAffixes.Roll(item);
            AngelicShieldAffixes.Roll(item);
            AngelicUtilityAffixes.Roll(item);
            AngelicAffixSlots.Roll(item, null);
            // A false result does not undo anything: the marker and any rolled data written above
            // stay on the item.
            return HasAssignedIntrinsicStone(item);
        }

        /// <summary>
        /// True only when the item is Angelic, its slot maps to a stone key, and that key holds the
        /// intrinsic sentinel value.
        /// </summary>
        internal static bool HasAssignedIntrinsicStone(ItemDrop.ItemData item)
        {
            if (!IsAngelic(item) || item.m_customData == null) return false;
            string key = IntrinsicStoneKey(item);
            return !string.IsNullOrEmpty(key) && HasIntrinsic(item, key);
        }

        /// <summary>
        /// The switch works on the enum's name, so any item type not listed, such as ammo or
        /// consumables, maps to null. For example, Bow maps to eternal_thrudrstone and Shield maps
        /// to eternal_lokistone.
        /// </summary>
        internal static string IntrinsicStoneKey(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Helmet": return "eternal_stonesense";
                case "Shoulder": return "eternal_ravenstone";
                case "Weapon": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow": return "eternal_thrudrstone";
                case "Legs": return "eternal_bifroststone";
                case "Chest": return "eternal_valkyriestone";
                case "Utility": return "eternal_nornstone";
                case "Shield": return "eternal_lokistone";
                default: return null;
            }
        }

        /// <summary>
        /// Uses the same five type names that IntrinsicStoneKey maps to the weapon stone.
        /// </summary>
        internal static bool IsWeaponType(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            string t = item.m_shared.m_itemType.ToString();
            return t == "Weapon" || t == "OneHandedWeapon" || t == "TwoHandedWeapon" || t == "TwoHandedWeaponLeft" || t == "Bow";
        }

        /// <summary>
        /// Lists the same eleven type names that IntrinsicStoneKey maps, so this check and a
        /// non-null key always agree.
        /// </summary>
        internal static bool SupportsIntrinsicStone(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Helmet": case "Weapon": case "Shield": case "Shoulder": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow": case "Legs": case "Chest": case "Utility": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Leaves the item holding at most one Divine Stone entry: every other stone key is
        /// removed, and the slot's own key is set to the sentinel value.
        /// </summary>
        internal static void ApplyIntrinsicStone(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return;
            // The dictionary is created even when the key turns out null below, so callers may
            // find an empty customData afterwards.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            string key = IntrinsicStoneKey(item);
            if (string.IsNullOrEmpty(key)) return;
            // Only keys listed in DivineStones.Stones are removed; other mods' entries stay
            // untouched.
            foreach ((string stoneKey, _, _) in DivineStones.Stones)
                if (!string.Equals(stoneKey, key, StringComparison.Ordinal)) item.m_customData.Remove(stoneKey);
            if (!string.IsNullOrEmpty(key)) item.m_customData[key] = "ANGELIC_INTRINSIC";
        }
        /// <summary>
        /// Requires both the Angelic marker and the exact value "ANGELIC_INTRINSIC". A stone key
        /// holding any other value does not count as intrinsic.
        /// </summary>
        internal static bool HasIntrinsic(ItemDrop.ItemData item, string key)
            => IsAngelic(item) && item.m_customData != null && item.m_customData.TryGetValue(key, out string v) && string.Equals(v, "ANGELIC_INTRINSIC", StringComparison.Ordinal);
        /// <summary>
        /// Treats a null item or a null dictionary as not Angelic, so callers don't need their own
        /// null checks.
        /// </summary>
        internal static bool IsAngelic(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.TryGetValue(MarkerKey, out string v) && string.Equals(v, MarkerValue, StringComparison.Ordinal);

        /// <summary>
        /// Returns true when the caller should block the enchant. Non-Angelic items return false
        /// with no message and no log; a null player still gets the log line, only the on-screen
        /// message is skipped.
        /// </summary>
        internal static bool RejectOdinEnchant(Player player, ItemDrop.ItemData item, string stoneName)
        {
            if (!IsAngelic(item)) return false;
            player?.Message(MessageHud.MessageType.Center, EternalLocalization.T("angelic.odins_protection", "Odin: \"Angelic gear already bears its celestial blessing. I cannot enchant it or move its enchantment.\""));
            BrareViaPlugin.Log.LogInfo($"Angelic protection: blocked Odin's {stoneName} enchantment on '{item.m_shared?.m_name}'.");
            return true;
        }

        /// <summary>
        /// Returns null when no intrinsic stone is assigned; BuildAngelicTooltip then shows
        /// "missing" or the missing-assignment line. The localization key drops the "eternal_"
        /// prefix, so eternal_lokistone looks up stone.name.lokistone and falls back to the name in
        /// the stone table.
        /// </summary>
        private static string IntrinsicStoneName(ItemDrop.ItemData item)
        {
            string key = IntrinsicStoneKey(item);
            if (string.IsNullOrEmpty(key) || !HasIntrinsic(item, key)) return null;
            foreach ((string stoneKey, string name, _) in DivineStones.Stones)
                if (string.Equals(stoneKey, key, StringComparison.Ordinal)) return EternalLocalization.T("stone.name." + key.Replace("eternal_", ""), name);
            return null;
        }

        /// <summary>
        /// Prepends the localized Angelic prefix to the shown name. Any exception is swallowed, so
        /// the name computed by the game stays as it was.
        /// </summary>
        private static void DecoratedNamePostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            try
            {
                // Null or empty names and non-Angelic items pass through unchanged.
                if (__instance == null || string.IsNullOrEmpty(__result) || !IsAngelic(__instance)) return;
                // Checks for the word "Angelic" in any case, so a name that already has it is not
                // prefixed a second time when this runs again on the same text.
                if (__result.IndexOf("Angelic", StringComparison.OrdinalIgnoreCase) >= 0) return;
                __result = EternalLocalization.T("angelic.prefix", "Angelic") + " " + __result;
            }
            catch { }
        }

        [HarmonyPriority(Priority.Last)]
        private static void ItemTooltipInstancePostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            // The instance overload gives the item directly, so this postfix only forwards it.
            AppendAngelicTooltip(__instance, ref __result);
        }

        [HarmonyPriority(Priority.Last)]
        private static void ItemTooltipStaticPostfix(object[] __args, ref string __result)
        {
            // Takes the first ItemData found among the arguments. A null args array or no match
            // passes null, which AppendAngelicTooltip ignores because IsAngelic(null) is false.
            AppendAngelicTooltip(__args == null ? null : Array.Find(__args, a => a is ItemDrop.ItemData) as ItemDrop.ItemData, ref __result);
        }
        [HarmonyPriority(Priority.Last)]
        private static void ItemTooltipStaticPostfix0(ItemDrop.ItemData __0, ref string __result)
        {
            // Used when the item is the first parameter: Harmony binds it by position as __0, so
            // no argument scan is needed.
            AppendAngelicTooltip(__0, ref __result);
        }

        // SimpleTip: short tooltip — Divine Stone name, one skill-tree synergy line, PoV node names.
        // Off: the full long text (all Eternal passives + descriptions).
        private static bool SimpleTip
        {
            // A failed bind leaves _simpleTip null, so the getter returns true for that read,
            // which means the short tooltip, and tries to bind again on the next read.
            get
            {
                try
                {
                    if (_simpleTip == null)
                        _simpleTip = BrareViaPlugin.Instance.Config.Bind(
                            "Angelic",
                            "SimpleTooltip",
                            true,
                            EternalLocalization.T("cfg.angelic.simple_tooltip", "A shorter Angelic tooltip: the Divine Stone's name only, one skill-tree synergy line, and the names of your allocated Eternal / Path of Valheiman nodes. Off: the full long text."));
                    return _simpleTip.Value;
                }
                catch { return true; }
            }
        }

        // First `max` entries of a name list, plus "(+N more)". null when the list is empty.
        private static string Names(List<string> list, int max)
        {
            // Example: ten names with max 8 give the first eight joined by ", " followed by " (+2
            // more)"; exactly eight names give no suffix.
            if (list == null || list.Count == 0) return null;
            string head = string.Join(", ", list.Take(max).ToArray());
            return list.Count <= max ? head : head + " (+" + (list.Count - max) + " more)";
        }
        /// <summary>
        /// At is the unscaled time of the build, In is the tooltip text the build received, and Out
        /// is the text it returned.
        /// </summary>
        private sealed class TipEntry { internal float At; internal string In; internal string Out; }
        /// <summary>
        /// Keyed by the ItemData object itself, so two items with the same data still get separate
        /// entries.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, TipEntry> TipCache = new Dictionary<ItemDrop.ItemData, TipEntry>();
        /// <summary>
        /// Tooltips are rebuilt on every redraw, so this serves the last result while the input is
        /// unchanged and recent, and builds afresh otherwise.
        /// </summary>
        private static void AppendAngelicTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (!IsAngelic(item)) return;
            string baseIn = __result;
            // Unscaled time keeps the half-second window working while game time is paused or
            // slowed.
            float now = Time.unscaledTime;
            // Example: a tooltip built at 10.0 s with unchanged base text is served from the cache
            // at 10.3 s and rebuilt at 10.6 s. Any change in the base text, such as a changed
            // durability line, also forces a rebuild.
            if (TipCache.TryGetValue(item, out TipEntry e) && (now - e.At) < 0.5f && string.Equals(e.In, baseIn, StringComparison.Ordinal))
            {
                __result = e.Out; // unchanged from the last render: serve the memoized tooltip (no string rebuild)
                return;
            }
            BuildAngelicTooltip(item, ref __result);
            // Once the cache holds more than 64 items it is cleared completely before the new
            // entry goes in, so memory stays bounded without tracking age.
            if (TipCache.Count > 64) TipCache.Clear();
            // Stored even when the build returned early or failed; then Out equals In, and the
            // cached value keeps the base text unchanged.
            TipCache[item] = new TipEntry { At = now, In = baseIn, Out = __result };
        }
        private static void BuildAngelicTooltip(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (!IsAngelic(item)) return;
                string stoneName = IntrinsicStoneName(item);
                string desc = IntrinsicStoneDescription(item);
                var sb = new System.Text.StringBuilder();
                string rarityBlock = AngelicRarity.Tooltip(item);
                string rarityTier = AngelicRarity.GetTier(item);
                // Only the tier strings "legendary" and "rare" get their own colour and label; any
                // other value, including null, shows as ORDINARY.
                string rarityColour = rarityTier == "legendary" ? "#c58cff" : (rarityTier == "rare" ? "#e2b84b" : "#c7d0dc");
                string rarityLabel = rarityTier == "legendary" ? EternalLocalization.T("rarity.legendary_upper", "LEGENDARY") : (rarityTier == "rare" ? EternalLocalization.T("rarity.rare_upper", "RARE") : EternalLocalization.T("rarity.ordinary_upper", "ORDINARY"));
                // Translate the item name before adding Angelic's own prefix.
                string itemName = item.m_shared.m_name ?? "Equipment";
                // Localization can fail during early load; the catch keeps the raw name token so
                // the header is still written.
                try { if (Localization.instance != null) itemName = Localization.instance.Localize(itemName); } catch { }
                sb.Append($"<color={rarityColour}><b>{rarityLabel} {EternalLocalization.T("angelic.prefix_upper", "ANGELIC")} {itemName}</b></color>\n");
                if (!string.IsNullOrEmpty(rarityBlock)) sb.Append(rarityBlock).Append("\n");
                bool simple = SimpleTip;
                // The short form shows only the stone's name, while the long form below adds a
                // heading and the stone's description.
                if (simple)
                    // SimpleTip: the Divine Stone name and nothing more.
                    sb.Append("<color=#e8e8df><b>" + EternalLocalization.T("angelic.divine_stone", "Divine Stone") + ": ").Append(stoneName ?? "missing").Append("</b></color>\n");
                else
                {
                    // In the long form, a missing stone is reported as a separate line instead of
                    // showing "missing" after the label.
                    sb.Append("<color=#f4f0dc><b>" + EternalLocalization.T("angelic.powers", "ANGELIC POWERS") + "</b></color>\n");
                    if (stoneName != null)
                        sb.Append("<color=#e8e8df><b>" + EternalLocalization.T("angelic.intrinsic_stone", "Intrinsic Divine Stone") + " — ").Append(stoneName).Append("</b></color>\n")
                          .Append("<color=#e8e8df>").Append(desc).Append("</color>\n");
                    else
                        sb.Append("<color=#e8e8df>" + EternalLocalization.T("angelic.stone_missing", "Intrinsic Divine Stone assignment is missing; report this item for review.") + "</color>\n");
                }
                // Affix blocks, rendered on both paths.
                string affixBlock = AngelicAffixes.Tooltip(item);
                // Every affix block is appended only when its tooltip call returned text, so empty
                // blocks leave no blank lines.
                if (!string.IsNullOrEmpty(affixBlock)) sb.Append(affixBlock).Append("\n");
                string armourBlock = AngelicArmorAffixes.Tooltip(item);
                if (!string.IsNullOrEmpty(armourBlock)) sb.Append(armourBlock).Append("\n");
                string shieldBlock = AngelicShieldAffixes.Tooltip(item);
                if (!string.IsNullOrEmpty(shieldBlock)) sb.Append(shieldBlock).Append("\n");
                string utilityBlock = AngelicUtilityAffixes.Tooltip(item);
                if (!string.IsNullOrEmpty(utilityBlock)) sb.Append(utilityBlock).Append("\n");
                // The skill-synergy block ships with the long tooltip only.
                string synergyBlock = simple ? null : AngelicSkillSynergy.Tooltip(item);
                if (!string.IsNullOrEmpty(synergyBlock)) sb.Append(synergyBlock).Append("\n");
                if (simple)
                {
                    // SimpleTip's pair: one skill-tree synergy line, plus the allocated node names
                    // when ShowPovNodesInTooltips is on.
                    AngelicSkillSynergy.SplitText(item, out string tip1, out string tip2);
                    // Reads as off when Apply has not run yet and ShowPovNodes is still null.
                    bool povNodes = ShowPovNodes != null && ShowPovNodes.Value;
                    // The name list is built only when node lists are switched on, and it is
                    // capped at eight names by Names.
                    string eternalNames = povNodes ? Names(EternalNodeNames(item), 8) : null;
                    // The "Eternal skills" heading is written only when there is a synergy line or
                    // a node list to put under it.
                    if (tip1 != null || eternalNames != null)
                    {
                        sb.Append("<color=#9fd8ff><b>" + EternalLocalization.T("angelic.eternal_skills", "Eternal skills") + "</b>\n");
                        if (tip1 != null) sb.Append("• ").Append(tip1).Append("\n");
                        if (eternalNames != null && povNodes) sb.Append(EternalLocalization.T("angelic.nodes", "• Nodes: ")).Append(eternalNames).Append("\n");
                        sb.Append("</color>");
                    }
                    // The PoV section needs the bridge; without it, tip2 is never shown.
                    if (PovBridge.Present)
                    {
                        PovTreeLookup.LogSummaryOnce(item);
                        string minorDetail = null; // weapon Minor affix node lists are never dumped into the tooltip
                        List<string> povNames = null; int povTotal = 0;
                        // povTotal receives the full count of nodes, while povNames holds at most
                        // eight of them, so the remainder can be reported.
                        if (povNodes && PovTreeLookup.HasFeature("trees")) povNames = PovTreeLookup.NodeNamesForItem(item, 8, out povTotal);
                        bool povNameLine = povNames != null && povNames.Count > 0;
                        if (tip2 != null || povNameLine || !string.IsNullOrEmpty(minorDetail))
                        {
                            sb.Append("<color=#b9d8ff><b>Path of Valheiman skills</b>\n");
                            if (tip2 != null) sb.Append("• ").Append(tip2).Append("\n");
                            // Example: povTotal 11 with eight names shown appends " (+3 more)";
                            // when all nodes fit, nothing is appended.
                            if (povNameLine) sb.Append("• Nodes: ").Append(string.Join(", ", povNames.ToArray())).Append(povTotal > povNames.Count ? " (+" + (povTotal - povNames.Count) + " more)" : "").Append("\n");
                            sb.Append("</color>");
                            if (!string.IsNullOrEmpty(minorDetail)) sb.Append(minorDetail).Append("\n");
                        }
                    }
                }
                else
                {
                    // The full long text.
                    string synergies = EternalSynergies(item);
                    // EternalSynergies returns null when there is no local player, for example on
                    // the main menu, and the heading is then left out.
                    if (!string.IsNullOrEmpty(synergies)) sb.Append("\n<b>Eternal Skill Synergies</b>\n").Append(synergies);
                    // Allocated Path of Valheiman passive names (display only; never the raw extra.* marker keys)
                    if (PovBridge.Present && ShowPovNodes != null && ShowPovNodes.Value)
                    {
                        if (PovTreeLookup.HasFeature("trees"))
                        {
                            // Capped at 24 passives so a fully allocated tree can't make the
                            // tooltip unbounded.
                            List<string> povNodes = PovTreeLookup.NodesForItem(item, 24);
                            if (povNodes != null && povNodes.Count > 0)
                            {
                                sb.Append("\n<b>Path of Valheiman Allocated Passives</b>\n");
                                foreach (string nodeName in povNodes) sb.Append("<color=#b9d8ff>").Append(nodeName).Append("</color>\n");
                            }
                        }
                        else sb.Append("\n<color=#b9d8ff>PoV passive-tree synergy details are unavailable because the loaded API does not expose the trees feature.</color>\n");
                    }
                }
                // A null base tooltip is treated as empty, so the Angelic block is still produced.
                __result = __result ?? string.Empty;
                // If the incoming text already holds the Angelic header together with either the
                // powers heading or the "Divine Stone:" label, it has been decorated before.
                // Returning here keeps nested or repeated tooltip passes from stacking a second
                // block.
                if (__result.IndexOf(EternalLocalization.T("angelic.prefix_upper", "ANGELIC "), StringComparison.OrdinalIgnoreCase) >= 0 && (__result.IndexOf(EternalLocalization.T("angelic.powers", "ANGELIC POWERS"), StringComparison.OrdinalIgnoreCase) >= 0 || __result.IndexOf(EternalLocalization.T("angelic.divine_stone", "Divine Stone") + ":", StringComparison.OrdinalIgnoreCase) >= 0)) return;
                // Prepend the Angelic block; drop the item description when PoV's tooltip already contains it.
                __result = sb.ToString() + (string.IsNullOrEmpty(__result) ? string.Empty : "\n\n" + WithoutDescription(__result, item));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("AngelicItems tooltip: " + e.Message); }
        }

        // Avoid a duplicate description when PoV has already rendered its own tooltip containing it.
        private static string WithoutDescription(string text, ItemDrop.ItemData item)
        {
            try
            {
                // Without the PoV bridge, or without a description, the text is returned
                // unchanged.
                if (!PovBridge.Present || string.IsNullOrEmpty(text) || item?.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_description)) return text;
                string desc = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_description) : item.m_shared.m_description;
                if (string.IsNullOrWhiteSpace(desc)) return text;
                // Only the first ordinal occurrence is removed. Example: "Header\nA sharp
                // blade.\n\nDurability" loses "A sharp blade.\n\n" and becomes
                // "Header\nDurability".
                int i = text.IndexOf(desc, StringComparison.Ordinal);
                if (i < 0) return text;
                int end = i + desc.Length;
                while (end < text.Length && (text[end] == '\n' || text[end] == '\r')) end++;
                return text.Remove(i, end - i);
            }
            catch { return text; }
        }

        /// <summary>
        /// Chooses the text from the slot's stone key, not from what customData holds; a slot with
        /// no key gets the generic default line.
        /// </summary>
        private static string IntrinsicStoneDescription(ItemDrop.ItemData item)
        {
            switch (IntrinsicStoneKey(item))
            {
                case "eternal_stonesense": return EternalLocalization.T("stone.desc.sense", "While equipped, senses the nearest Corrupted Stone of Sveigðir and marks it on the compass within the configured sense distance.");
                case "eternal_ravenstone": return EternalLocalization.T("stone.desc.raven", "While equipped as a cape, enables Raven Stone flight. Flight restrictions and stamina costs still apply.");
                case "eternal_thrudrstone": return EternalLocalization.T("stone.desc.thrudr", "Adds the configured Thrúðr damage to weapon hits through Eternal's weapon-damage calculation.");
                case "eternal_bifroststone": return EternalLocalization.T("stone.desc.bifrost", "While equipped as greaves, allows travel to a selected location through the world map, subject to Bifröst restrictions.");
                case "eternal_valkyriestone": return EternalLocalization.T("stone.desc.valkyrie", "While equipped, creature kills grant souls and boss kills grant the configured boss-soul amount.");
                case "eternal_nornstone": return EternalLocalization.T("stone.desc.norn", "When ready, prevents a killing blow and briefly protects you. Cooldown and restrictions follow Eternal settings.");
                case "eternal_lokistone": return EternalLocalization.T("stone.desc.loki", "While equipped as a shield, bends a portion of outgoing damage toward the creature's damage weakness, according to the configured strength.");
                default: return EternalLocalization.T("stone.desc.default", "The intrinsic Eternal stone is bound to this item.");
            }
        }

        // Matching Eternal skill-tree nodes, using the same magnitudes as the passive tree.
        private static string EternalSynergies(ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer; if (p == null || item?.m_shared == null) return null;
            // Classification works on lower-cased enum names. Any skill containing "bow" counts as
            // a bow, so "crossbow" is already matched by the first test.
            string skill = item.m_shared.m_skillType.ToString().ToLowerInvariant();
            string type = item.m_shared.m_itemType.ToString().ToLowerInvariant();
            bool bow = skill.Contains("bow") || skill.Contains("crossbow");
            bool magic = skill.Contains("magic") || skill.Contains("staff") || skill.Contains("scepter");
            // A shield counts as melee too, unless its skill reads as bow or magic. So melee &&
            // !shield below sends shields to the armour and shield lines, not the damage lines.
            bool melee = !bow && !magic && (type.Contains("weapon") || type.Contains("shield"));
            bool shield = type.Contains("shield"); bool armour = type.Contains("helmet") || type.Contains("chest") || type.Contains("shoulder") || type.Contains("legs") || type.Contains("utility");
            var lines = new List<string>();
            // Values are fractions. A ranger bonus of 0.1 plus pierce perks of 0.05 gives "Pierce
            // damage: +15%".
            if (bow) { float b = EternalSkillTree.RangerBonus(p) + BranchPerks.Total(PerkStat.Pierce); AddPercent(lines, "Pierce damage", b); }
            else if (magic)
            {
                // Eitr capacity is a flat amount, while regeneration and the elemental damages are
                // percentages; each element adds its own branch perk total on top of the shared
                // mage bonus.
                float b = EternalSkillTree.MageBonus(p); AddFlat(lines,"Maximum Eitr",EternalSkillTree.MageMaxEitrBonus(p)+BranchPerks.Total(PerkStat.Eitr)); AddPercent(lines,"Eitr regeneration",EternalSkillTree.MageEitrRegenBonus(p)+BranchPerks.Total(PerkStat.EitrRegen));
                AddPercent(lines, "Fire damage", b + BranchPerks.Total(PerkStat.Fire)); AddPercent(lines, "Frost damage", b + BranchPerks.Total(PerkStat.Frost)); AddPercent(lines, "Lightning damage", b + BranchPerks.Total(PerkStat.Lightning)); AddPercent(lines, "Poison damage", b + BranchPerks.Total(PerkStat.Poison)); AddPercent(lines, "Spirit damage", b + BranchPerks.Total(PerkStat.Spirit));
            }
            else if (melee && !shield)
            { float b = EternalSkillTree.MeleeDamageBonus(p); AddPercent(lines, "Blunt / slash damage", b + BranchPerks.Total(PerkStat.Melee)); if (skill.Contains("spear") || skill.Contains("polearm") || skill.Contains("knife") || skill.Contains("knives")) AddPercent(lines, "Pierce damage", EternalSkillTree.RangerBonus(p) + BranchPerks.Total(PerkStat.Pierce)); }
            // This can run after the weapon branches, because an item can be a shield and not a
            // bow or magic item at the same time.
            if (shield || armour) { AddPercent(lines, "Body armour", BranchPerks.Total(PerkStat.Armor)); AddPercent(lines, "Damage reduction", BranchPerks.Total(PerkStat.Reduction)); AddPercent(lines, "Maximum health", BranchPerks.Total(PerkStat.Health)); if (shield) AddPercent(lines, "Shield block power", BranchPerks.Total(PerkStat.Block)); }

            // Allocated Eternal nodes relevant to this item, each with the perks it grants.
            try
            {
                // Allocated nodes are read from the player's customData as a comma-separated list;
                // spaces around each entry are trimmed before the set is built.
                if (p.m_customData != null && p.m_customData.TryGetValue("eternal_skilltree_nodes", out string raw) && !string.IsNullOrEmpty(raw))
                {
                    var alloc = new HashSet<string>(raw.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
                    var named = new List<string>();
                    // Walks branches 0 to 2, and a node counts as allocated when its
                    // branch-qualified key from TreeDef.KeyOf is in the set.
                    for (int b = 0; b < 3; b++) foreach (TreeNode n in TreeDef.Nodes(b))
                    {
                        if (n == null || n.Perks == null || n.Perks.Length == 0 || !alloc.Contains(TreeDef.KeyOf(b, n.Id))) continue;
                        // Only relevant perks are kept, and their values are scaled by
                        // PovSettings.TreePower so the text matches the magnitudes of the passive
                        // tree.
                        Perk[] relevant = n.Perks.Where(pk => RelevantEternalPerk(pk.Stat, bow, magic, melee, shield, armour)).Select(pk => new Perk(pk.Stat, pk.Value * PovSettings.TreePower)).ToArray();
                        if (relevant.Length > 0) named.Add(n.Name + " — " + BranchPerks.Describe(relevant));
                    }
                    // At most six nodes are listed, in branch order, and each line gets its own
                    // colour tag.
                    foreach (string name in named.Take(6)) lines.Add("<color=#d7c5ff>" + name + "</color>");
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Angelic Eternal synergy lookup: " + ex.Message); }
            // Every line is wrapped in the outer blue colour as well; node lines keep their inner
            // purple tag.
            return lines.Count == 0 ? null : string.Join("\n", lines.Select(x => "<color=#9fd8ff>" + x + "</color>"));
        }

        // Names of Eternal nodes that still grant a synergy with this item (same relevance
        // rules as EternalSynergies), for the allocated-nodes lines in the short tooltip.
        private static List<string> EternalNodeNames(ItemDrop.ItemData item)
        {
            // Returns an empty list, never null, so Names can turn it into a null line.
            var names = new List<string>();
            try
            {
                var p = Player.m_localPlayer; if (p == null || item?.m_shared == null) return names;
                string skill = item.m_shared.m_skillType.ToString().ToLowerInvariant();
                string type = item.m_shared.m_itemType.ToString().ToLowerInvariant();
                bool bow = skill.Contains("bow") || skill.Contains("crossbow");
                bool magic = skill.Contains("magic") || skill.Contains("staff") || skill.Contains("scepter");
                bool melee = !bow && !magic && (type.Contains("weapon") || type.Contains("shield"));
                bool shield = type.Contains("shield");
                bool armour = type.Contains("helmet") || type.Contains("chest") || type.Contains("shoulder") || type.Contains("legs") || type.Contains("utility");
                // Without an allocation record the list stays empty, and the short tooltip leaves
                // out the "Nodes" line.
                if (p.m_customData == null || !p.m_customData.TryGetValue("eternal_skilltree_nodes", out string raw) || string.IsNullOrEmpty(raw)) return names;
                var alloc = new HashSet<string>(raw.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
                for (int b = 0; b < 3; b++) foreach (TreeNode n in TreeDef.Nodes(b))
                {
                    if (n == null || n.Perks == null || n.Perks.Length == 0 || !alloc.Contains(TreeDef.KeyOf(b, n.Id))) continue;
                    // A node is listed once when any of its perks is relevant; perk values are not
                    // needed here.
                    if (n.Perks.Any(pk => RelevantEternalPerk(pk.Stat, bow, magic, melee, shield, armour))) names.Add(n.Name);
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Angelic Eternal node names: " + e.Message); }
            return names;
        }

        // Same per-perk relevance rule as EternalSynergies' named-node lines.
        private static bool RelevantEternalPerk(PerkStat stat, bool bow, bool magic, bool melee, bool shield, bool armour)
        {
            // The flags are checked in a fixed order and the first true one decides. A shield,
            // which is melee and shield at once, gets the melee set, not the shield set.
            if (bow) return stat == PerkStat.Pierce || stat == PerkStat.Stamina || stat == PerkStat.StaminaRegen || stat == PerkStat.RunSpeed;
            if (magic) return stat == PerkStat.Fire || stat == PerkStat.Frost || stat == PerkStat.Lightning || stat == PerkStat.Poison || stat == PerkStat.Spirit || stat == PerkStat.Eitr || stat == PerkStat.EitrRegen;
            if (melee) return stat == PerkStat.Melee || stat == PerkStat.Slash || stat == PerkStat.Blunt || stat == PerkStat.Stamina || stat == PerkStat.StaminaRegen || stat == PerkStat.RunSpeed;
            if (shield) return stat == PerkStat.Block || stat == PerkStat.Reduction || stat == PerkStat.Health || stat == PerkStat.Armor || stat == PerkStat.HealthRegen;
            if (armour) return stat == PerkStat.Health || stat == PerkStat.Reduction || stat == PerkStat.Armor || stat == PerkStat.HealthRegen || stat == PerkStat.StaminaRegen;
            return false;
        }

        private static void AddPercent(List<string> lines, string label, float value)
        {
            // Zero and negative values add no line. Example: 0.1234 prints as "+12.3%", and 0.1
            // prints as "+10%".
            if (value > 0.0001f) lines.Add(label + ": +" + (value * 100f).ToString("0.#") + "%");
        }

        private static void AddFlat(List<string> lines, string label, float value)
        {
            // Prints the raw value with at most one decimal, so 20 gives "+20" and 12.25 gives
            // "+12.2" or "+12.3" depending on rounding.
            if (value > 0.0001f) lines.Add(label + ": +" + value.ToString("0.#"));
        }

        // Compare semantic words ignoring colours, punctuation and translation spacing.
        private static string Flat(string t)
        {
            // Keeps only letters and digits in lower case and drops everything between '<' and
            // '>'. Example: "<color=#fff>Fire +5%</color>" becomes "fire5".
            if (string.IsNullOrEmpty(t)) return "";
            var sb = new System.Text.StringBuilder(t.Length); bool tag = false;
            foreach (char c in t) { if (c == '<') tag = true; else if (c == '>') tag = false; else if (!tag && char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c)); }
            return sb.ToString();
        }
        // PoV exposes its own affix presentation separately from the tooltip body.
        // Only append its text if its semantic payload is not already visible and differs from
        // the item description.
        private static bool _povAffixLooked; private static MethodInfo _povAffixMethod;
        /// <summary>
        /// Returns PoV's affix lines for the item, minus any line already visible in the given
        /// tooltip or matching the item description, or null when nothing is left.
        /// </summary>
        private static string PovItemAffixes(ItemDrop.ItemData item, string existingTooltip)
        {
            try
            {
                // Both the bridge and its "items.details" feature must be present before any
                // reflection happens.
                if (!PovBridge.Present || !PovTreeLookup.HasFeature("items.details")) return null;
                if (!_povAffixLooked)
                {
                    // The flag is set before the lookup, so a failed lookup is not retried;
                    // _povAffixMethod then stays null and every later call returns null.
                    _povAffixLooked = true;
                    _povAffixMethod = AccessTools.TypeByName("Valheiman.Api.Items")?.GetMethod("Affixes", BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(ItemDrop.ItemData)},null);
                }
                MethodInfo mi = _povAffixMethod; if (mi == null) return null;
                // A null result, or a result that is not enumerable, gives no lines.
                if (!(mi.Invoke(null, new object[] { item }) is System.Collections.IEnumerable affixes)) return null;
                var lines = new List<string>();
                foreach (object a in affixes)
                {
                    if (a == null) continue;
                    // Each affix is read through a public "Text" property; affixes without one, or
                    // with blank text, are skipped.
                    PropertyInfo tp = a.GetType().GetProperty("Text", BindingFlags.Public|BindingFlags.Instance);
                    string text = tp?.GetValue(a,null) as string;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // A line is dropped when its text appears in the tooltip, ignoring case, or
                    // when its flattened form appears in the flattened tooltip, which also catches
                    // differences in colour tags and punctuation.
                    if (!string.IsNullOrEmpty(existingTooltip) && existingTooltip.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string flat = Flat(text); if (flat.Length > 0 && Flat(existingTooltip).Contains(flat)) continue;
                    // If the affix matches the item description, PoV merely reformatted it. This
                    // semantic comparison works for translated/substituted descriptions.
                    string desc = item?.m_shared?.m_description;
                    // Containment is checked in both directions, so an affix that is only a part
                    // of the description, or that wraps the description, is dropped.
                    if (!string.IsNullOrEmpty(desc) && flat.Length > 0)
                    {
                        string translated = Flat(Localization.instance != null ? Localization.instance.Localize(desc) : desc);
                        if (translated.Contains(flat) || flat.Contains(translated)) continue;
                    }
                    lines.Add("<color=#b9d8ff>" + text + "</color>");
                }
                // Identical lines from separate affixes are listed once.
                return lines.Count == 0 ? null : string.Join("\n",lines.Distinct().ToArray());
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Angelic PoV affix tooltip lookup: " + e.Message); return null; }
        }
    }
}
