/*
 * Handles the eternal_angelic console command for testing Angelic equipment. Run reads the second
 * argument as an action and sends it to a helper. The helpers search loaded ObjectDB item prefabs,
 * spawn or drop marked clones, audit the Angelic data stored on inventory items, and use
 * reflection to probe the optional Path of Valheiman API. The mark and clear actions share
 * per-item m_customData: Snapshot saves each Divine Stone key before AngelicItems.Mark runs, and
 * Restore later puts those keys back. All output goes to a Terminal that may be null, so every
 * write uses a null-conditional call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class AngelicTestCommands
    {
        /// <summary>
        /// Snapshot and Restore build backup keys in m_customData as this prefix plus a stone key;
        /// each such key holds the stone key's value from before marking.
        /// </summary>
        private const string BackupPrefix = "eternal_angelic_test_prev_";
        /// <summary>
        /// Prefix for the flag key stored next to each backup: "1" if the stone key existed before
        /// marking, "0" if it did not. Restore uses it to choose between writing the value back and
        /// removing the key.
        /// </summary>
        private const string HadPrefix = "eternal_angelic_test_had_";

        /// <summary>
        /// Entry point for the console command. Each action is checked in turn and returns when it
        /// is done; mark, clear and upgrade share the inventory lookup at the end. Any exception
        /// thrown on the way is logged in full and reported as one generic console line, so a
        /// broken action cannot escape into the terminal.
        /// </summary>
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal context = args != null ? args.Context : null;
            try
            {
                // Every action except the error path needs the local player, so the check comes
                // before the action is parsed; on a dedicated server or in the main menu the
                // command stops here.
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    context?.AddString("Eternal: no local player found.");
                    return;
                }

                // Args[0] is the command name itself, so the action is Args[1]. It is lower-cased
                // so that "SPAWN" and "spawn" are the same action; with no action the command
                // prints help.
                string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "help";
                if (action == "help")
                {
                    context?.AddString("Usage: eternal_angelic list [search] | spawn <item prefab or name> | drop <item prefab or name> | audit | audititems | status | migrate [yes] | mark <inventory item> | clear <inventory item> | upgrade <inventory item> | forge | povapi | deepnorth | biomes");
                    context?.AddString("Spawn creates a test Angelic item in your inventory; drop creates one in the world for pickup/replication testing. Example: eternal_angelic list sword, then eternal_angelic spawn SwordIron (use an exact prefab name printed by list). Path of Valheiman is optional: Eternal intrinsic stone powers work without it; PoV affixes are an optional future layer.");
                    context?.AddString("Use list to find supported equipment; audit checks loaded prefab coverage by intrinsic stone; audititems checks stored Angelic item data; povapi checks supported PoV read and custom-affix registration APIs without changing items.");
                    return;
                }

                if (action == "nemesis")
                {
                    Character nearest = null;
                    // Distances are compared squared to avoid a square root: 40 m becomes 1600. A
                    // creature 30 m away (900) becomes the candidate, and one 45 m away (2025) is
                    // never considered.
                    float best = 40f * 40f;
                    foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
                    {
                        // Skips null entries, the local player, any other player and dead
                        // characters, so only living creatures can be promoted.
                        if (c == null || c == player || c.IsPlayer() || c.IsDead()) continue;
                        float dist = (c.transform.position - player.transform.position).sqrMagnitude;
                        if (dist < best) { best = dist; nearest = c; }
                    }
                    if (nearest == null)
                    {
                        context?.AddString("Eternal: no creature within 40 m. Walk up to one and try again.");
                        return;
                    }
                    // When the manager is null the && stops before TryPromote, and a false result
                    // from either side prints the same failure message.
                    bool promoted = EternalNemesisSystem.NemesisFeature.Manager != null
                                    && EternalNemesisSystem.NemesisFeature.Manager.TryPromote(nearest);
                    context?.AddString(promoted
                        ? "Eternal: " + nearest.m_name + " is now a Nemesis."
                        : "Eternal: could not make it a Nemesis (the Nemesis feature may be off, or the limit is reached).");
                    return;
                }

                if (action == "forge")
                {
                    AngelicForgeUI.Open();
                    context?.AddString("Opening the Angelic Forge window (F7 also opens it).");
                    return;
                }

                if (action == "list")
                {
                    // Every word after the action is joined back together with spaces, so a search
                    // such as "iron sword" stays one query; with no search text, an empty string
                    // lists all supported items.
                    string search = args.Args.Length > 2 ? string.Join(" ", args.Args.Skip(2)).Trim() : "";
                    ListSupportedItems(context, search);
                    return;
                }

                if (action == "spawn" || action == "drop")
                {
                    // With only the command and the action typed there is no item name, so the
                    // picker window is opened instead of an exact-name spawn.
                    if (args.Args.Length < 3)
                    {
                        // No name typed: open the picker window.
                        if (action == "drop")
                            AngelicSpawnUI.OpenForDrop();
                        else
                            AngelicSpawnUI.OpenForSpawn();
                        return;
                    }
                    // The same joining as list, but SpawnAngelic needs an exact, case-insensitive
                    // match on the prefab name or display name, not a substring.
                    string itemQuery = string.Join(" ", args.Args.Skip(2)).Trim();
                    SpawnAngelic(context, itemQuery, action == "drop");
                    return;
                }

                if (action == "audit")
                {
                    AuditCatalog(context);
                    return;
                }

                if (action == "audititems")
                {
                    AuditMarkedItems(context, player);
                    return;
                }

                if (action == "povapi")
                {
                    InspectPovItemAffixApi(context);
                    return;
                }

                if (action == "biomes")
                {
                    // The biome names are fixed here, and FindCandidates is called once for each
                    // to count the loaded equipment it returns for that biome.
                    foreach (string biome in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" })
                    { context?.AddString(biome + " Angelic equipment candidates: " +
                        AngelicDrops.FindCandidates(biome).Count); }
                    context?.AddString("Only equipment matched to the defeated creature/chest biome is eligible; no unrelated-biome fallback is used.");
                    context?.AddString("Nemeses guarantee top-grade Legendary Angelic equipment from the biome where they are defeated; elite creatures have a configurable chance to roll Nemesis-grade gear.");
                    return;
                }

                if (action == "deepnorth")
                {
                    // Uses the overload with no biome argument. Only the first 80 candidates are
                    // printed, but the count line shows the full total.
                    var candidates = AngelicDrops.FindCandidates();
                    context?.AddString("Deep North Angelic loot candidates: " + candidates.Count +
                        (candidates.Count == 0 ? " [NONE — natural drops cannot occur until supported equipment is loaded]" : " [ready]"));
                    foreach (var prefab in candidates.Take(80))
                    {
                        // A candidate prefab without an ItemDrop gives null item data; the display
                        // then falls back to the prefab name and ExpectedStone gets null.
                        var item = prefab.GetComponent<ItemDrop>()?.m_itemData;
                        context?.AddString("  " + (item?.m_shared?.m_name ?? prefab.name) +
                            " [" + prefab.name + "] — " + ExpectedStone(item));
                    }
                    context?.AddString("Biome chest drops: " + (AngelicDrops.BiomeChestEnabled.Value ? "enabled" : "disabled") +
                        "; chance " + AngelicDrops.BiomeChestChance.Value.ToString("0.###") + "%.");
                    context?.AddString("Biome creature drops: " + (AngelicDrops.BiomeCreatureEnabled.Value ? "enabled" : "disabled") +
                        "; chance " + AngelicDrops.BiomeCreatureChance.Value.ToString("0.###") + "%.");
                    context?.AddString("No generic cross-biome fallback is used. Use eternal_angelic biomes to inspect every biome pool.");
                    return;
                }

                if (action == "status")
                {
                    context?.AddString("Biome Angelic drops: enabled for supported biome gear; use eternal_angelic biomes to audit loaded candidates.");
                    context?.AddString("Base quality upgrades use normal crafting stations; Angelic modifier upgrades, rerolls and extra slots require Ashlands Bloodgold Blessings.");
                    context?.AddString("Path of Valheiman: " + (PovBridge.Present
                        ? "detected (optional)" : "not installed (optional)"));
                    context?.AddString("Eternal creature API bridge: " + (PovBridge.ApiReady ? "bound" : "not bound"));
                    context?.AddString("Angelic intrinsic Eternal stones: available independently of PoV.");
                    context?.AddString("PoV tooltip integration: reads available item affixes and relevant allocated tree-node text when supported API features are present; it does not create PoV affixes.");
                    foreach (string biome in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" })
                    { context?.AddString(biome + " Angelic loot candidates: " + AngelicDrops.FindCandidates(biome).Count); }
                    // Player is cast to Humanoid to reach GetInventory; the list holds only items
                    // that AngelicItems.IsAngelic accepts.
                    var items = ((Humanoid)player).GetInventory().GetAllItems().Where(AngelicItems.IsAngelic).ToList();
                    context?.AddString($"Angelic items in inventory: {items.Count}");
                    // Each item gets one tag, checked in order: an unsupported slot comes before a
                    // missing intrinsic mark, and only items that pass both show [OK].
                    foreach (var item in items) context?.AddString("  " + DisplayName(item) + " — " + IntrinsicName(item) +
                        (!AngelicItems.SupportsIntrinsicStone(item)
                            ? " [UNSUPPORTED SLOT]"
                            : !AngelicItems.HasAssignedIntrinsicStone(item) ? " [MISSING INTRINSIC MARK]" : " [OK]"));
                    return;
                }

                if (action == "migrate")
                {
                    // Without a literal "yes" (any case) as the third argument, migrate only lists
                    // what it would change.
                    bool apply = args.Args.Length > 2 && string.Equals(args.Args[2], "yes", StringComparison.OrdinalIgnoreCase);
                    var targets = new List<ItemDrop.ItemData>();
                    foreach (var item in ((Humanoid)player).GetInventory().GetAllItems())
                    {
                        // Items already Angelic, items whose slot has no intrinsic stone, and
                        // equipped items are never targets; anything in a chest is outside the
                        // inventory being scanned.
                        if (item == null || item.m_shared == null || AngelicItems.IsAngelic(item)) continue;
                        if (!AngelicItems.SupportsIntrinsicStone(item)) continue;
                        if (item.m_equipped) continue; // unequip first; don't rip an item out from under itself
                        // A non-Angelic item is a target if any one of four flags below is true:
                        // no drop prefab, an explicit migrate marker, its own stone key holding
                        // the Angelic intrinsic value, or the thrudrstone key holding some other
                        // non-empty value.
                        string key = AngelicItems.IntrinsicStoneKey(item);
                        bool noPrefab = item.m_dropPrefab == null;
                        bool needsMigrate = item.m_customData != null && item.m_customData.ContainsKey("eternal_needs_migrate");
                        // IntrinsicStoneKey can return null, and the && stops before TryGetValue
                        // in that case, so an item without a stone key never sets this flag.
                        bool wrongStone = item.m_customData != null && key != null
                                          && item.m_customData.TryGetValue(key, out string cur) && cur == "ANGELIC_INTRINSIC";
                        bool crossToken = item.m_customData != null && item.m_customData.TryGetValue("eternal_thrudrstone", out var tok)
                                          && !string.IsNullOrEmpty(tok) && tok != "ANGELIC_INTRINSIC";
                        // The flags are combined with non-short-circuit |; all four are already
                        // computed above, so the result is the same as with ||.
                        if (noPrefab | needsMigrate | wrongStone | crossToken)
                            targets.Add(item);
                    }
                    if (targets.Count == 0)
                    {
                        context?.AddString("Nothing to migrate: no unequipped inventory item without a prefab or with a stray Angelic stone mark. (Unequip an item first; items in chests are not touched: take them out.)");
                        return;
                    }
                    // Dry run: shows the count and at most 30 names so a large inventory does not
                    // flood the console.
                    if (!apply)
                    {
                        context?.AddString("Would turn " + targets.Count + " item(s) into Angelic items (run eternal_angelic migrate yes to do it):");
                        foreach (var item in targets.Take(30)) context?.AddString("  " + DisplayName(item));
                        return;
                    }
                    int done = 0;
                    // For each target, PrefabRepair.Fix runs first, then the migrate marker is
                    // removed, then Mark. The count only includes items Mark reports as marked, so
                    // "Migrated 3 of 5" means two Mark calls returned false after the earlier
                    // steps had already run.
                    foreach (var item in targets)
                    {
                        PrefabRepair.Fix(item);
                        if (item.m_customData != null) item.m_customData.Remove("eternal_needs_migrate");
                        if (AngelicItems.Mark(item)) done++;
                    }
                    context?.AddString("Migrated " + done + " of " + targets.Count + " item(s) into Angelic items. Hover them to check.");
                    return;
                }

                // Every other action has returned by this point; only mark, clear and upgrade use
                // the single-inventory-item lookup below.
                if (action != "mark" && action != "clear" && action != "upgrade")
                {
                    context?.AddString("Unknown action. Use eternal_angelic help.");
                    return;
                }

                if (args.Args.Length < 3)
                {
                    context?.AddString("Usage: eternal_angelic " + action + " <item name or prefab>");
                    return;
                }

                string query = string.Join(" ", args.Args.Skip(2)).Trim();
                // Matches accepts a case-insensitive substring of either the prefab or the display
                // name. The command acts only when exactly one item matches, so a query that hits
                // two swords lists up to 8 of them and does nothing.
                var matches = player.GetInventory().GetAllItems().Where(i => Matches(i, query)).ToList();
                if (matches.Count == 0)
                {
                    context?.AddString("No inventory item matched '" + query + "'.");
                    return;
                }
                if (matches.Count > 1)
                {
                    context?.AddString($"'{query}' matched {matches.Count} items. Use a more specific name:");
                    foreach (var item in matches.Take(8)) context?.AddString("  " + DisplayName(item));
                    return;
                }

                var found = matches[0];
                if (action == "upgrade")
                {
                    AngelicForge.Upgrade(player, found, context);
                    return;
                }

                if (action == "mark")
                {
                    // Marking is refused for items that are already Angelic, so a second Snapshot
                    // cannot overwrite the backup taken before the first mark.
                    if (AngelicItems.IsAngelic(found))
                    {
                        context?.AddString(DisplayName(found) + " is already marked Angelic.");
                        return;
                    }
                    if (!AngelicItems.SupportsIntrinsicStone(found))
                    {
                        context?.AddString(DisplayName(found) + " cannot be marked Angelic: this equipment slot has no assigned intrinsic Divine Stone.");
                        return;
                    }
                    // Snapshot must run before Mark: it saves each stone key's current value and
                    // presence, which lets Restore undo whatever Mark wrote if Mark fails, and
                    // lets clear undo it later.
                    Snapshot(found);
                    if (!AngelicItems.Mark(found))
                    {
                        Restore(found);
                        context?.AddString("Could not mark " + DisplayName(found) + " Angelic: its intrinsic stone could not be assigned.");
                        return;
                    }
                    context?.AddString("Marked " + DisplayName(found) + " as Angelic. Intrinsic stone: " + IntrinsicName(found) + ".");
                }
                else
                {
                    // Only Angelic items can be cleared. Restore then puts back any stone keys
                    // that were saved and removes the Angelic item flag.
                    if (!AngelicItems.IsAngelic(found))
                    {
                        context?.AddString(DisplayName(found) + " is not marked Angelic.");
                        return;
                    }
                    Restore(found);
                    context?.AddString("Cleared the Angelic test mark from " + DisplayName(found) + ". Previous stone mark restored where available.");
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the BepInEx log while the console only gets a short
                // failure line.
                BrareViaPlugin.Log.LogWarning("[AngelicTest] " + ex);
                context?.AddString("Eternal: Angelic test command failed. Check the log.");
            }
        }

        /// <summary>
        /// Checks the stored Angelic data on each inventory item without changing anything. For
        /// each Angelic item it collects a list of problems: slot and intrinsic mark, rarity tier,
        /// a primary affix matched to the item type, and an optional secondary affix pair. Items
        /// with no problems print PASS with rarity and stone; the rest print CHECK with the
        /// problems joined by "; ". Both counts are summed at the end.
        /// </summary>
        private static void AuditMarkedItems(Terminal context, Player player)
        {
            Inventory inventory = player != null ? ((Humanoid)player).GetInventory() : null;
            if (inventory == null)
            {
                context?.AddString("Angelic item audit: player inventory is unavailable.");
                return;
            }

            List<ItemDrop.ItemData> angelicItems = inventory.GetAllItems().Where(AngelicItems.IsAngelic).ToList();
            context?.AddString("Angelic item-data audit (inventory/equipped items; read-only): " + angelicItems.Count + " marked item(s).");
            if (angelicItems.Count == 0)
            {
                context?.AddString("No Angelic items found. Use eternal_angelic spawn <prefab> or drop <prefab> to create a test item.");
                return;
            }

            int passed = 0;
            int reviewNeeded = 0;

            foreach (ItemDrop.ItemData item in angelicItems)
            {
                List<string> problems = new List<string>();
                var data = item.m_customData;
                if (!AngelicItems.SupportsIntrinsicStone(item))
                    problems.Add("unsupported equipment slot");
                else if (!AngelicItems.HasAssignedIntrinsicStone(item))
                    problems.Add("missing or incorrect intrinsic Divine Stone mark");
                // A missing dictionary or missing key leaves rarity null, which fails the tier
                // check below.
                string tier;
                string rarity = data != null && data.TryGetValue("eternal_angelic_rarity_tier", out tier) ? tier : null;

                // Valid are the three tiers AngelicRarity stores and the two legacy names it still
                // reads. A missing key gives null, which is reported.
                if (rarity != "ordinary" && rarity != "rare" && rarity != "legendary" && rarity != "exalted" && rarity != "mythic")
                    problems.Add("missing or invalid rarity tier");

                // The item type enum is turned into its name and compared as a string. A null item
                // or null shared data gives "", which matches no group and is reported as having
                // no affix schema.
                string itemType = item?.m_shared?.m_itemType.ToString() ?? "";
                string affixKey = null, valueKey = null, expectedAffix = null;
                string secondaryKey = null, secondaryValueKey = null;
                string[] allowed = Array.Empty<string>();
                bool affixEnabled = true;
                string affixNote = null;
                // Bow and all weapon hand layouts share one affix schema: primary key
                // eternal_angelic_affix_id, value eternal_angelic_affix_value, required primary id
                // celestial_might.
                if (itemType == "Weapon" || itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft" || itemType == "Bow")
                {
                    affixKey = "eternal_angelic_affix_id";
                    valueKey = "eternal_angelic_affix_value";
                    expectedAffix = "celestial_might";
                    affixEnabled = AngelicAffixes.IsEnabled;
                    // Secondary keys are the primary keys with "_2" added, e.g.
                    // eternal_angelic_affix_id_2 and eternal_angelic_affix_value_2; the secondary
                    // id must be one of the allowed list below.
                    secondaryKey = affixKey + "_2"; secondaryValueKey = valueKey + "_2";
                    allowed = new[] { "celestial_might", "elemental_infusion_fire", "elemental_infusion_frost", "elemental_infusion_lightning", "elemental_infusion_poison", "elemental_infusion_spirit", "physical_infusion_blunt", "physical_infusion_slash", "physical_infusion_pierce" };
                }
                else if (itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder")
                {
                    affixKey = "eternal_angelic_armor_affix_id";
                    valueKey = "eternal_angelic_armor_affix_value";
                    expectedAffix = "aegis";
                    affixEnabled = AngelicArmorAffixes.IsEnabled;
                    secondaryKey = affixKey + "_2"; secondaryValueKey = valueKey + "_2";
                    // Armor and shield primaries must be exactly aegis and aegis_guard; the other
                    // ids here are accepted only in the secondary slot.
                    allowed = new[] { "fortified_hide", "vitality", "aegis" };
                }
                else if (itemType == "Shield")
                {
                    affixKey = "eternal_angelic_shield_affix_id";
                    valueKey = "eternal_angelic_shield_affix_value";
                    expectedAffix = "aegis_guard";
                    affixEnabled = AngelicShieldAffixes.IsEnabled;
                    secondaryKey = affixKey + "_2"; secondaryValueKey = valueKey + "_2";
                    allowed = new[] { "bulwark_plate", "aegis_ward", "aegis_guard" };
                }
                else if (itemType == "Utility")
                {
                    affixKey = "eternal_angelic_utility_affix_id";
                    valueKey = "eternal_angelic_utility_affix_value";
                    expectedAffix = "burdenless";
                    affixEnabled = AngelicUtilityAffixes.IsEnabled;
                    secondaryKey = affixKey + "_2"; secondaryValueKey = valueKey + "_2";
                    allowed = new[] { "stamina_reserve", "eitr_reserve", "burdenless" };
                }

                // Item types outside the four groups keep affixKey null, and that is itself
                // reported as a problem.
                if (affixKey == null)
                {
                    problems.Add("no Angelic affix schema for this equipment type");
                }
                else
                {
                    string printedAffix;
                    // The primary affix passes only if its stored id equals the one expected id
                    // for the group; an armor piece whose primary holds vitality is flagged even
                    // though vitality is an allowed secondary.
                    bool affixMatches = data != null && data.TryGetValue(affixKey, out printedAffix) && printedAffix == expectedAffix;
                    // A mismatch counts as a problem only while that affix family is enabled; when
                    // it is disabled the item can still PASS, with a note explaining the missing
                    // affix.
                    if (!affixMatches && affixEnabled)
                        problems.Add("missing or unexpected primary affix ID");
                    // The value is only checked when the id matched, so a wrong id gives one
                    // problem, not two.
                    if (affixMatches && !HasFinitePositive(data, valueKey))
                        problems.Add("primary affix value is missing, non-finite, or non-positive");
                    if (!affixEnabled && !affixMatches)
                        affixNote = "primary affix disabled by configuration";
                }

                if (secondaryKey != null)
                {
                    string secondaryAffix = null;
                    bool hasSecondaryAffix = data != null && data.TryGetValue(secondaryKey, out secondaryAffix);
                    bool hasSecondaryValue = data != null && data.ContainsKey(secondaryValueKey);
                    // ID and value must be present together: an id without a value, or a value
                    // without an id, is one problem. With neither, the secondary check passes.
                    if (hasSecondaryAffix != hasSecondaryValue)
                        problems.Add("secondary affix ID/value pair is incomplete");
                    else if (hasSecondaryAffix)
                    {
                        // A secondary pair can give up to two problems, one for an id not in the
                        // group's allowed list and one for a value that is not positive.
                        if (!allowed.Contains(secondaryAffix))
                            problems.Add("unsupported secondary affix ID");
                        if (!HasFinitePositive(data, secondaryValueKey))
                            problems.Add("secondary affix value is invalid");
                    }
                }

                string name = DisplayName(item);
                if (problems.Count == 0)
                {
                    passed++;
                    context?.AddString("  PASS — " + name + " — " + rarity + ", " + IntrinsicName(item) + (affixNote == null ? "" : " (" + affixNote + ")"));
                }
                else
                {
                    reviewNeeded++;
                    context?.AddString("  CHECK — " + name + " — " + string.Join("; ", problems));
                }
            }

            context?.AddString("Audit result: " + passed + " passed, " + reviewNeeded + " need review. No item data was changed.");
            context?.AddString("Repeat after world drop/pickup and after save/reload to compare persistence. This command validates stored data, not live stat-hook behavior.");
        }

        /// <summary>
        /// Reads a stored number with the invariant culture, so "1.5" parses while "1,5" does not
        /// (thousands separators are not allowed by NumberStyles.Float). A missing dictionary,
        /// missing key or unparsable text gives false.
        /// </summary>
        private static bool HasFinitePositive(Dictionary<string, string> data, string key)
        {
            if (data == null || !data.TryGetValue(key, out string raw)
                || !float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                return false;
            // Zero and negatives fail, and so do "NaN" and "Infinity", which parse as floats but
            // are rejected here.
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Read-only probe of the optional Path of Valheiman API. It finds the plugin through
        /// BepInEx's Chainloader by its GUID, looks up the API types by full name through
        /// reflection, and asks Pov.Has for four feature flags. Each method is reported available
        /// only if it was found and its feature flag is true. The same two conditions decide
        /// whether the per-item affix queries run. The probe reads affixes and registers nothing.
        /// </summary>
        private static void InspectPovItemAffixApi(Terminal context)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PovBridge.PovGuid, out BepInEx.PluginInfo povInfo) || povInfo?.Instance == null)
            {
                context?.AddString("Path of Valheiman is not installed. Angelic intrinsic Eternal stones remain available.");
                return;
            }

            Assembly povAssembly = povInfo.Instance.GetType().Assembly;
            context?.AddString("PoV assembly: " + povAssembly.GetName().Name + " " + povAssembly.GetName().Version);
            // GetType with throwOnError false returns null for a missing type instead of throwing.
            // Pov, Items and AffixCatalog are required; Attributes, CustomAttribute and
            // CustomAffix are only used when present.
            Type pov = povAssembly.GetType("Valheiman.Api.Pov", false);
            Type items = povAssembly.GetType("Valheiman.Api.Items", false);
            Type affixes = povAssembly.GetType("Valheiman.Api.AffixCatalog", false);
            Type attributes = povAssembly.GetType("Valheiman.Api.Attributes", false);
            Type customAttribute = povAssembly.GetType("Valheiman.Api.CustomAttribute", false);
            Type customAffix = povAssembly.GetType("Valheiman.Api.CustomAffix", false);
            if (pov == null || items == null || affixes == null)
            {
                context?.AddString("The supported Valheiman.Api item/affix surface was not found. No undocumented PassiveTree internals will be used.");
                BrareViaPlugin.Log.LogWarning("Angelic PoV API: documented Valheiman.Api types missing from loaded assembly.");
                return;
            }

            // Looks for a public static Has(string). If it is missing, ReadFeature returns false
            // for every feature and every later method shows as unavailable.
            MethodInfo has = pov.GetMethod("Has", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            PropertyInfo versionProperty = pov.GetProperty("Version", BindingFlags.Public | BindingFlags.Static);
            if (versionProperty != null)
                context?.AddString("PoV API version: " + Convert.ToString(versionProperty.GetValue(null, null)));

            bool detailsReady = ReadFeature(has, "items.details");
            bool catalogReady = ReadFeature(has, "affixes.catalog");
            bool customReady = ReadFeature(has, "affixes.custom");
            bool attributesReady = ReadFeature(has, "attributes");
            context?.AddString("PoV feature items.details: " + (detailsReady ? "available" : "unavailable"));
            context?.AddString("PoV feature affixes.catalog: " + (catalogReady ? "available" : "unavailable"));
            context?.AddString("PoV feature affixes.custom: " + (customReady ? "available" : "unavailable"));
            context?.AddString("PoV feature attributes: " + (attributesReady ? "available" : "unavailable"));

            // When the CustomAttribute type was not found, the lookup uses Type.EmptyTypes and so
            // searches for a parameterless Register instead. A null Attributes type leaves both
            // register and addAffix null.
            MethodInfo register = attributes?.GetMethod(
                "Register",
                BindingFlags.Public | BindingFlags.Static,
                null,
                customAttribute == null ? Type.EmptyTypes : new[] { customAttribute },
                null);
            MethodInfo addAffix = attributes?.GetMethod(
                "AddAffix",
                BindingFlags.Public | BindingFlags.Static,
                null,
                customAffix == null ? Type.EmptyTypes : new[] { customAffix },
                null);
            context?.AddString(
                "Attributes.Register(CustomAttribute): "
                + ((register != null && attributesReady) ? "available" : "unavailable"));
            context?.AddString(
                "Attributes.AddAffix(CustomAffix): "
                + ((addAffix != null && customReady) ? "available" : "unavailable"));

            // Matched by exact signature (string, ItemData); an overload with other parameter
            // types is not found and is reported unavailable.
            MethodInfo canRollOn = affixes.GetMethod(
                "CanRollOn",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(ItemDrop.ItemData) },
                null);
            context?.AddString("AffixCatalog.CanRollOn(string, ItemData): "
                + ((canRollOn != null && catalogReady) ? "available" : "unavailable"));

            MethodInfo affixesForItem = items.GetMethod("Affixes", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
            MethodInfo rollableOnItem = affixes.GetMethod("RollableOn", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
            context?.AddString("Items.Affixes(ItemData): "
                + ((affixesForItem != null && detailsReady) ? "available" : "unavailable"));
            context?.AddString("AffixCatalog.RollableOn(ItemData): "
                + ((rollableOnItem != null && catalogReady) ? "available" : "unavailable"));

            // Lists only Angelic items from the local inventory, at most 20, and nothing when
            // there is no player or inventory.
            Player player = Player.m_localPlayer;
            var angelicItems = player != null && player.GetInventory() != null
                ? player.GetInventory().GetAllItems().Where(AngelicItems.IsAngelic).ToList()
                : new List<ItemDrop.ItemData>();
            context?.AddString("Angelic inventory items inspected: " + angelicItems.Count);
            foreach (ItemDrop.ItemData item in angelicItems.Take(20))
            {
                string name = item?.m_shared?.m_name ?? "Unknown item";
                context?.AddString("  " + name);
                if (affixesForItem != null && detailsReady)
                {
                    try
                    {
                        // The result is read as a plain IEnumerable; any other return type gives
                        // null and a count of zero. Each affix's Id, Tier, Value and Text are read
                        // by name, because the affix type is only known at runtime.
                        System.Collections.IEnumerable current = affixesForItem.Invoke(null, new object[] { item }) as System.Collections.IEnumerable;
                        int shown = 0;
                        if (current != null)
                        {
                            foreach (object affix in current)
                            {
                                if (affix == null) continue;
                                Type affixType = affix.GetType();
                                string id = ReadMember(affixType, affix, "Id");
                                string tier = ReadMember(affixType, affix, "Tier");
                                string value = ReadMember(affixType, affix, "Value");
                                string text = ReadMember(affixType, affix, "Text");
                                context?.AddString("    affix " + id + " " + tier + " " + value + (string.IsNullOrEmpty(text) ? "" : " — " + text));
                                shown++;
                            }
                        }
                        context?.AddString("    rolled PoV affixes: " + shown);
                    }
                    catch (Exception ex)
                    {
                        // MethodInfo.Invoke wraps exceptions from the called method in
                        // TargetInvocationException; GetBaseException unwraps it so the console
                        // shows the inner exception's type. A failure on one item does not stop
                        // the loop.
                        context?.AddString("    affix read failed: " + ex.GetBaseException().GetType().Name);
                        BrareViaPlugin.Log.LogWarning("[Angelic PoV API] Items.Affixes failed: " + ex);
                    }
                }
                if (rollableOnItem != null && catalogReady)
                {
                    try
                    {
                        System.Collections.IEnumerable eligible = rollableOnItem.Invoke(null, new object[] { item }) as System.Collections.IEnumerable;
                        int shown = 0;
                        if (eligible != null)
                        {
                            foreach (object affix in eligible)
                            {
                                if (affix == null) continue;
                                context?.AddString("    eligible: " + ReadMember(affix.GetType(), affix, "Id"));
                                shown++;
                                // Stops after 12 eligible entries, so the "(display capped)" note
                                // also appears when there were exactly 12.
                                if (shown >= 12) break;
                            }
                        }
                        context?.AddString("    eligible catalogue entries shown: " + shown + (shown >= 12 ? " (display capped)" : ""));
                    }
                    catch (Exception ex)
                    {
                        context?.AddString("    catalogue query failed: " + ex.GetBaseException().GetType().Name);
                        BrareViaPlugin.Log.LogWarning("[Angelic PoV API] AffixCatalog.RollableOn failed: " + ex);
                    }
                }
            }

            context?.AddString("PoV supports custom attributes and affix-pool registration, but those entries use general item-tag/category rules.");
            context?.AddString("The documented API does not expose an Angelic-item-only roll/attach call. Registering broad slot affixes now could also affect ordinary gear, so Eternal does not register them yet.");
            context?.AddString("Angelic spawn remains standalone: intrinsic Eternal stone powers work without PoV. No fake or globally leaking PoV affixes are added.");
            BrareViaPlugin.Log.LogInfo(
                "Angelic PoV public API diagnostic completed. items.details=" + detailsReady +
                ", affixes.catalog=" + catalogReady + ", affixes.custom=" + customReady +
                ", attributes=" + attributesReady + ", register=" + (register != null) +
                ", addAffix=" + (addAffix != null) + ", Angelic items=" + angelicItems.Count);
        }

        /// <summary>
        /// Calls Pov.Has(feature) and turns the result into a bool; a null result is false under
        /// Convert.ToBoolean. An exception is logged with its inner message and also counts as
        /// false, so one broken flag only marks that feature unavailable.
        /// </summary>
        private static bool ReadFeature(MethodInfo hasMethod, string feature)
        {
            if (hasMethod == null) return false;

            try
            {
                return Convert.ToBoolean(hasMethod.Invoke(null, new object[] { feature }));
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("[Angelic PoV API] Pov.Has(" + feature + ") failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Reads a public instance property first and falls back to a public field of the same
        /// name. A missing member, a null value or any exception gives "", so a partly unknown
        /// affix object still prints a line.
        /// </summary>
        private static string ReadMember(Type type, object instance, string name)
        {
            try
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null)
                    return Convert.ToString(property.GetValue(instance, null));

                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                return field != null ? Convert.ToString(field.GetValue(instance)) : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Groups every supported loaded item prefab by the Divine Stone its slot expects, then
        /// prints each group's count and up to 5 sorted sample names. Only ObjectDB data is
        /// checked, not whether the stone's power works.
        /// </summary>
        private static void AuditCatalog(Terminal context)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                context?.AddString("Eternal: item database is not ready yet.");
                return;
            }

            // The Valkyrie key ends with a space; the same string is used again below as the
            // lookup key, and the output trims it off.
            var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal)
            {
                ["Stone Sense (helmet)"] = new List<string>(),
                ["Raven Stone (cape)"] = new List<string>(),
                ["Thrudr Stone (weapon/bow)"] = new List<string>(),
                ["Bifrost Stone (greaves)"] = new List<string>(),
                ["Valkyrie Stone (chest) "] = new List<string>(),
                ["Norn Stone (utility/belt)"] = new List<string>(),
                ["Loki Stone (shield)"] = new List<string>(),
            };

            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item?.m_shared == null || !AngelicItems.SupportsIntrinsicStone(item)) continue;
                string stone = ExpectedStone(item);
                // Items whose stone key has no matching DivineStones entry are skipped rather than
                // grouped.
                if (stone == "unknown") continue;
                // Maps each stone display name to its group key by exact string comparison. Any
                // name that matches none of the first six, including one with different spelling
                // or accents, falls through to the Loki group.
                string key = stone == "Stone sense (helmet)" ? "Stone Sense (helmet)" : stone == "Raven Stone" ? "Raven Stone (cape)" : stone == "Thrúðr Stone" ? "Thrudr Stone (weapon/bow)" : stone == "Bifröst Stone" ? "Bifrost Stone (greaves)" : stone == "Valkyrie Stone" ? "Valkyrie Stone (chest) " : stone == "Norn Stone" ? "Norn Stone (utility/belt)" : "Loki Stone (shield)";
                groups[key].Add((item.m_shared.m_name ?? prefab.name) + " [" + prefab.name + "]");
            }

            context?.AddString("Angelic equipment catalog audit (loaded ObjectDB only; does not test stone activation):");
            foreach (var pair in groups)
            {
                // Each group is sorted case-insensitively in place, so the five samples shown are
                // the first five alphabetically.
                pair.Value.Sort(StringComparer.OrdinalIgnoreCase);
                context?.AddString("  " + pair.Key.Trim() + ": " + pair.Value.Count + " prefab(s)");
                foreach (string item in pair.Value.Take(5)) context?.AddString("    " + item);
                if (pair.Value.Count > 5) context?.AddString("    ... and " + (pair.Value.Count - 5) + " more; use list to search.");
            }
            context?.AddString("Next: spawn one item from each non-empty group, equip it, and verify the power in-game.");
        }

        /// <summary>
        /// Prints supported item prefabs whose prefab name or display name contains the query,
        /// ignoring case. An empty query matches every supported item. Each line shows the display
        /// name, the prefab name in brackets and the expected stone, which is the format the spawn
        /// hint refers to.
        /// </summary>
        private static void ListSupportedItems(Terminal context, string query)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                context?.AddString("Eternal: item database is not ready yet.");
                return;
            }

            var matches = new List<string>();
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item?.m_shared == null || !AngelicItems.SupportsIntrinsicStone(item)) continue;
                string prefabName = prefab.name ?? "";
                string displayName = item.m_shared.m_name ?? prefabName;
                if (!string.IsNullOrEmpty(query) && prefabName.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                    && displayName.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                matches.Add(displayName + " [" + prefabName + "] — " + ExpectedStone(item));
            }

            // Identical lines are merged first, then the list is sorted case-insensitively and cut
            // to 60, so the 60 shown are the first alphabetically, not the first found.
            matches = matches.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(60).ToList();
            context?.AddString(matches.Count == 0
                ? "No supported equipment matched. Try a shorter search."
                : "Supported equipment (up to 60 matches):");
            foreach (string match in matches) context?.AddString("  " + match);
            context?.AddString("Spawn syntax: eternal_angelic spawn <prefab name> (inventory) or eternal_angelic drop <prefab name> (world drop); use the name inside brackets.");
        }

        /// <summary>
        /// Finds exactly one supported prefab whose prefab name or display name equals the query,
        /// ignoring case. It marks a clone of that prefab's item data Angelic, then either drops it
        /// in front of the player or adds it to the inventory. Nothing is created if there are no
        /// matches, several matches, no item data, a failed Mark, no player, or a failed drop or
        /// add.
        /// </summary>
        private static void SpawnAngelic(Terminal context, string query, bool worldDrop)
        {
            if (ObjectDB.instance == null)
            {
                context?.AddString("Eternal: item database is not ready yet.");
                return;
            }

            List<GameObject> matches = new List<GameObject>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item?.m_shared == null || !AngelicItems.SupportsIntrinsicStone(item)) continue;
                string prefabName = prefab.name ?? "";
                string displayName = item.m_shared.m_name ?? prefabName;
                if (string.Equals(prefabName, query, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(displayName, query, StringComparison.OrdinalIgnoreCase))
                    matches.Add(prefab);
            }

            if (matches.Count == 0)
            {
                context?.AddString("No supported equipment exactly matched '" + query + "'. Run eternal_angelic list [search].");
                return;
            }
            // Two prefabs can share a display name, so a display-name query can hit several; only
            // the prefab names are listed, because those are unique enough to retry with.
            if (matches.Count > 1)
            {
                context?.AddString("That name matches multiple items. Spawn by exact prefab name:");
                foreach (GameObject prefab in matches.Take(10)) context?.AddString("  " + prefab.name);
                return;
            }

            // Works on a clone of the prefab's item data rather than on the prefab's own instance;
            // a missing ItemDrop or item data gives null.
            ItemDrop.ItemData clone = matches[0].GetComponent<ItemDrop>()?.m_itemData?.Clone();
            if (clone == null)
            {
                context?.AddString("Eternal: that prefab has no usable item data.");
                return;
            }
            // Mark runs before anything is placed in the world or inventory, so a failed stone
            // assignment leaves nothing behind.
            if (!AngelicItems.Mark(clone))
            {
                context?.AddString("Eternal: could not assign an intrinsic stone to that item; nothing was spawned.");
                return;
            }
            // Setting the drop prefab lets Matches and DisplayName find the item later by prefab
            // name and show it as "name [prefab]".
            clone.m_dropPrefab = matches[0];

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                context?.AddString("Eternal: no local player found; no item was spawned.");
                return;
            }

            string spawnedName = clone.m_shared?.m_name ?? matches[0].name;
            if (worldDrop)
            {
                // The drop point is 1.5 m along the player's facing direction and 0.35 m up, so
                // the item lands in view instead of inside the player.
                Vector3 position = player.transform.position + player.transform.forward * 1.5f + Vector3.up * 0.35f;
                if (ItemDrop.DropItem(clone, clone.m_stack, position, Quaternion.identity) == null)
                {
                    context?.AddString("Eternal: world item creation failed; nothing was dropped.");
                    return;
                }
                context?.AddString("Dropped Angelic " + spawnedName + " into the world. Pick it up to test item-data persistence. Intrinsic stone: " + IntrinsicName(clone) + ".");
                return;
            }

            // AddItem returning false means the clone was not placed, so nothing reaches the
            // player.
            if (!player.GetInventory().AddItem(clone))
            {
                context?.AddString("Your inventory is full; no item was spawned. Make room and try again.");
                return;
            }

            context?.AddString("Spawned Angelic " + spawnedName + " in your inventory. Intrinsic stone: " + IntrinsicName(clone) + ".");
        }

        /// <summary>
        /// Lets callers outside this class run the same exact-match spawn or drop, with its checks
        /// and console messages.
        /// </summary>
        internal static void SpawnAngelicPublic(Terminal context, string prefabName, bool worldDrop)
        {
            SpawnAngelic(context, prefabName, worldDrop);
        }

        /// <summary>
        /// Exposes the expected-stone lookup to callers outside this class.
        /// </summary>
        internal static string ExpectedStonePublic(ItemDrop.ItemData item)
        {
            return ExpectedStone(item);
        }
        /// <summary>
        /// Finds the stone an item's slot should carry: its IntrinsicStoneKey is compared ordinally
        /// with each DivineStones key, and the matching stone's Name is returned. An empty key, or
        /// a key no stone uses, gives "unknown". This reads the slot's expectation, not what is
        /// stored on the item.
        /// </summary>
        private static string ExpectedStone(ItemDrop.ItemData item)
        {
            string key = AngelicItems.IntrinsicStoneKey(item);
            if (string.IsNullOrEmpty(key)) return "unknown";
            foreach (var stone in DivineStones.Stones) if (string.Equals(stone.Key, key, StringComparison.Ordinal)) return stone.Name;
            return "unknown";
        }

        /// <summary>
        /// Case-insensitive substring match on the drop prefab name or the display name; a missing
        /// prefab or shared data is treated as "". An empty query matches every non-null item,
        /// because IndexOf("") is 0.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string query)
        {
            if (item == null) return false;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            string display = item.m_shared != null ? item.m_shared.m_name : "";
            return prefab.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || display.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns "display name [prefab]", or just the display name when there is no drop prefab;
        /// "Unknown item" stands in for missing shared data.
        /// </summary>
        private static string DisplayName(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name ?? "Unknown item";
            return name + (item?.m_dropPrefab != null ? " [" + item.m_dropPrefab.name + "]" : "");
        }

        /// <summary>
        /// Unlike ExpectedStone, this reports the stone the item actually carries, by asking
        /// HasIntrinsic for each stone in DivineStones order; the first match wins, and "none
        /// assigned" is returned when none match.
        /// </summary>
        private static string IntrinsicName(ItemDrop.ItemData item)
        {
            foreach (var stone in DivineStones.Stones) if (AngelicItems.HasIntrinsic(item, stone.Key)) return stone.Name;
            return "none assigned";
        }

        /// <summary>
        /// Saves every stone key before marking. For a stone whose key holds a value, its had flag
        /// is set to "1" and the value is copied into its backup key. For a stone without one, the
        /// flag is "0" and no backup is written. Creates the dictionary if the item has none, so
        /// Restore can always find the flags.
        /// </summary>
        private static void Snapshot(ItemDrop.ItemData item)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            foreach (var stone in DivineStones.Stones)
            {
                string backup = BackupPrefix + stone.Key, had = HadPrefix + stone.Key;
                bool existed = item.m_customData.TryGetValue(stone.Key, out string previous);
                item.m_customData[had] = existed ? "1" : "0";
                if (existed) item.m_customData[backup] = previous;
            }
        }

        /// <summary>
        /// Undoes Snapshot for each stone. With flag "1" and a backup, the old value is written
        /// back. With flag "0", or a missing backup, the stone key is removed. With no flag at all,
        /// the stone key is left as it is, so an item marked by spawn or migrate only loses its
        /// Angelic flag. The backup and flag keys are always deleted.
        /// </summary>
        private static void Restore(ItemDrop.ItemData item)
        {
            foreach (var stone in DivineStones.Stones)
            {
                string backup = BackupPrefix + stone.Key, had = HadPrefix + stone.Key;
                if (item.m_customData.TryGetValue(had, out string existed))
                {
                    if (existed == "1" && item.m_customData.TryGetValue(backup, out string previous)) item.m_customData[stone.Key] = previous;
                    else item.m_customData.Remove(stone.Key);
                }
                item.m_customData.Remove(backup);
                item.m_customData.Remove(had);
            }
            // Removing this key is what IsAngelic's result changes on in the clear path; the stone
            // keys were already handled in the loop above.
            item.m_customData.Remove("eternal_angelic_item");
        }
    }
}
