// ============================================================================
//  ETERNAL NEMESIS SYSTEM
// ----------------------------------------------------------------------------
//  Eligible creatures can be promoted to Nemeses: named, persistent enemies
//  with ranks, territories and scars. Nemeses can survive lethal blows,
//  retreat and become more dangerous.
//
//  This module is embedded in the main Eternal plugin. It reuses Eternal's
//  logger, config file and save folder. Disable the whole thing with
//  [Nemesis - General] Enabled.
// ============================================================================
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BrareVia;
using HarmonyLib;
using UnityEngine;

namespace EternalNemesisSystem
{
    /// <summary>
    /// Holds the saved state of one Nemesis. Every field is public and mutable. All times are
    /// stored as UTC ticks in a long, so a tick field that has never been set reads 0. The list
    /// initializers give a newly constructed record empty collections, so calls such as History.Add
    /// in TryDropReward need no null check on such a record.
    /// </summary>
    [Serializable]
    public sealed class NemesisRecord
    {
        public string Id;
        public string Name;
        public string Prefab;
        public string WorldId;
        public string TerritoryId;
        public int Level;
        public int Rank;
        public int Kills;
        public int PlayerEncounters;
        public int PlayerKills;
        public int Escapes;
        public int EscapeAttempts;
        public long LastEscapeUtcTicks;
        public int TimesDefeated;
        public string Personality;
        public string CombatTrait;
        public string ElementalAffinity;
        public string Weakness;
        public string SignatureAbility;
        public string CombatDoctrine;
        public string RankTitle;
        public int SignatureAbilityUses;
        public long LastSignatureAbilityUtcTicks;
        public string CreatureIdentity;
        public int MeleePressure;
        public int RangedPressure;
        public int MagicPressure;
        public int BlockPressure;
        public float BaseMaxHealth;
        public float LastAppliedMaxHealth;
        /// <summary>
        /// A new record starts at 100 percent health, alive and roaming. These initializers run
        /// only when the object is constructed; any other field left unset keeps its type default
        /// (0, false or null).
        /// </summary>
        public int LastKnownHealthPercent = 100;
        public bool IsAlive = true;
        public bool IsRoaming = true;
        public long ReturnAfterUtcTicks;
        public bool HasEscaped;
        public long CreatedUtcTicks;
        public long LastSeenUtcTicks;
        public long LastMutationUtcTicks;
        public string LastAttackerPlayerId;
        public string LastAttackerPlayerName;
        /// <summary>
        /// The last attacker's position is stored as three separate floats. It sits next to the
        /// attacker's id, name and LastAttackerUtcTicks, which together describe the most recent
        /// hit.
        /// </summary>
        public float LastAttackerX;
        public float LastAttackerY;
        public float LastAttackerZ;
        public long LastAttackerUtcTicks;
        /// <summary>
        /// The revenge target is kept apart from the last attacker. It has its own id, name and
        /// position, and RevengeActive flags whether it is in use.
        /// </summary>
        public string RevengePlayerId;
        public string RevengePlayerName;
        public float RevengeX;
        public float RevengeY;
        public float RevengeZ;
        public bool RevengeActive;
        public long LastRevengeOrderUtcTicks;
        public long LastWarbandOrderUtcTicks;
        public int WarbandRecruitments;
        /// <summary>
        /// History is a free-text log. TryDropReward appends a line here only when a reward was
        /// actually generated.
        /// </summary>
        public List<string> History = new List<string>();
        public List<string> LearnedCounters = new List<string>();
        public List<string> Mutations = new List<string>();
        public List<string> Scars = new List<string>();
        public List<string> WarbandMembers = new List<string>();
    }

    /// <summary>
    /// Holds the saved state of one territory. It refers to Nemeses only by their string Id values
    /// (OverlordNemesisId, WarlordIds, ChampionIds) and never holds object references, so the links
    /// stay intact through serialization.
    /// </summary>
    [Serializable]
    public sealed class TerritoryRecord
    {
        public string Id;
        public string Name;
        public string Biome;
        public string OverlordNemesisId;
        public long LastUpdatedUtcTicks;
        public string StrongholdName;
        public float StrongholdX;
        public float StrongholdY;
        public float StrongholdZ;
        public int StrongholdLevel;
        public int AssaultCount;
        public long LastAssaultUtcTicks;
        public bool IsCaptured;
        public string CapturedByPlayerId;
        public string CapturedByName;
        public long CapturedUtcTicks;
        public bool IsDefeated;
        public long RegenerateAfterUtcTicks;
        public bool ReplacementSpawned;
        public List<string> WarlordIds = new List<string>();
        public List<string> ChampionIds = new List<string>();
        public List<string> FortressPrefabNames = new List<string>();
    }

    /// <summary>
    /// The unit saved for one world. It holds that world's Nemesis and territory lists side by
    /// side.
    /// </summary>
    [Serializable]
    public sealed class WorldNemesisSave
    {
        public string WorldId;
        /// <summary>
        /// A newly constructed save is stamped with schema 5. A value read from an existing file
        /// replaces this default.
        /// </summary>
        public int SchemaVersion = 5;
        public List<NemesisRecord> Nemeses = new List<NemesisRecord>();
        public List<TerritoryRecord> Territories = new List<TerritoryRecord>();
    }

    /// <summary>
    /// Entry point of the Nemesis system inside Eternal. It shares Eternal's
    /// logger, its config file and its save folder.
    /// </summary>
    internal static class NemesisFeature
    {
        /// <summary>
        /// Logger may be null. Every use of it in this document goes through the ?. operator, so a
        /// missing logger only silences messages.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// Created in Initialize and set back to null in Shutdown. NemesisRuntimeBehaviour checks
        /// it on every tick, so the loops do nothing while it is null.
        /// </summary>
        internal static NemesisManager Manager;

        /// <summary>
        /// Each entry stays null until BindConfiguration runs. That is why Start, the update loops
        /// and TryDropReward test for null before reading .Value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> PromotionChance;
        internal static ConfigEntry<bool> AnnounceArrival;
        internal static ConfigEntry<float> AnnounceRange;
        internal static ConfigEntry<float> ScanInterval;
        internal static ConfigEntry<int> MaxActiveNemeses;
        internal static ConfigEntry<int> StartingLevel;
        internal static ConfigEntry<float> HealthPerLevel;
        internal static ConfigEntry<bool> AllowBosses;
        internal static ConfigEntry<bool> EnableTerritories;
        internal static ConfigEntry<bool> EnableRoaming;
        internal static ConfigEntry<bool> EnableEscapes;
        internal static ConfigEntry<float> EscapeChance;
        internal static ConfigEntry<int> MaxEscapes;
        internal static ConfigEntry<float> EscapeHealthFraction;
        internal static ConfigEntry<int> LevelsPerEscape;
        internal static ConfigEntry<bool> EnableSignatureAttacks;
        internal static ConfigEntry<float> AbilityDamagePerLevel;
        internal static ConfigEntry<bool> EnableMutations;
        internal static ConfigEntry<float> MutationChanceOnEscape;
        internal static ConfigEntry<int> MaxMutationsPerNemesis;
        internal static ConfigEntry<bool> EnableMutationVisuals;
        internal static ConfigEntry<float> MutationHealthBonusPerStack;
        internal static ConfigEntry<float> AbilityDamageBase;
        internal static ConfigEntry<bool> EnableRevengeHunting;
        internal static ConfigEntry<float> RevengePursuitRange;
        internal static ConfigEntry<float> HuntRange;
        internal static ConfigEntry<bool> MapPins;
        internal static ConfigEntry<bool> EnableWarbands;
        internal static ConfigEntry<int> WarbandSize;
        internal static ConfigEntry<float> StrongholdRegenerationDelayMinutes;
        internal static ConfigEntry<bool> EnableLegendaryRewards;
        internal static ConfigEntry<float> LegendaryRewardChance;

        /// <summary>
        /// Guards Initialize so that config binding, legacy migration and the Harmony patches
        /// happen once per Initialize/Shutdown cycle.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// The order matters. Config is bound first because the later steps and the runtime loops
        /// read it. Legacy saves are copied into saveRoot before the manager is built on that
        /// folder. The hooks are installed next, and the component that starts the loops is added
        /// last. Each hook has its own try/catch, so one failed patch disables only its own feature
        /// and not the rest.
        /// </summary>
        internal static void Initialize(ManualLogSource logger, ConfigFile config, Harmony harmony, string saveRoot, GameObject host)
        {
            // A repeated call returns at once, so nothing is bound or patched a second time.
            if (_initialized) return;
            // Only config, harmony and host are checked here. A null logger is tolerated through
            // the ?. calls.
            if (config == null || harmony == null || host == null)
                throw new ArgumentNullException("Nemesis feature requires Eternal config, Harmony and host objects.");

            Logger = logger;
            BindConfiguration(config);
            MigrateLegacySaves(saveRoot);
            Manager = new NemesisManager(logger, saveRoot);

            // AccessTools.Method returns null when no such method exists. That case is logged as a
            // warning instead of being passed to Patch.
            MethodInfo deathMethod = AccessTools.Method(typeof(Character), "OnDeath");
            try
            {
                // Priority.First makes this prefix run ahead of other prefixes on OnDeath that
                // have lower priority. The prefix and the postfix are installed together in one
                // Patch call.
                if (deathMethod != null)
                    harmony.Patch(deathMethod,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(CharacterPatches), nameof(CharacterPatches.Prefix))) { priority = Priority.First },
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(CharacterPatches), nameof(CharacterPatches.Postfix))));
                else
                    Logger?.LogWarning("Nemesis: Character.OnDeath was not found; escape/death tracking is disabled.");
            }
            catch (Exception e) { Logger?.LogWarning("Nemesis death hook could not be installed: " + e.Message); }

            // Only a postfix is attached here, so the damage has already been handled when
            // CharacterDamagePatches.Postfix runs.
            MethodInfo damageMethod = AccessTools.Method(typeof(Character), "OnDamaged");
            try
            {
                if (damageMethod != null)
                    harmony.Patch(damageMethod,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(CharacterDamagePatches), nameof(CharacterDamagePatches.Postfix))));
                else
                    Logger?.LogWarning("Nemesis: Character.OnDamaged was not found; combat learning is disabled.");
            }
            catch (Exception e) { Logger?.LogWarning("Nemesis damage-observation hook could not be installed: " + e.Message); }

            // The name plate and tooltip hooks are optional extras. If either throws,
            // initialization still goes on to add the runtime component.
            try { NemesisNameplatePatch.Apply(harmony); }
            catch (Exception e) { Logger?.LogWarning("Nemesis name plate hook was skipped: " + e.Message); }
            try { NemesisLegendaryItems.Apply(harmony); }
            catch (Exception e) { Logger?.LogWarning("Nemesis legendary tooltip hook was skipped: " + e.Message); }

            // _initialized is set only after every step above has finished. If an exception
            // escapes earlier, for example from BindConfiguration, the flag stays false and a
            // later call starts over.
            host.AddComponent<NemesisRuntimeBehaviour>();
            _initialized = true;
            Logger?.LogInfo("Eternal Nemesis feature initialized. It is running inside Eternal; no separate Nemesis plugin is required.");
        }

        /// <summary>Flushes every world save.</summary>
        internal static void Shutdown()
        {
            // A failed save is logged and does not stop the shutdown. Manager is still cleared,
            // and resetting _initialized lets Initialize run again afterwards.
            try { Manager?.SaveAll(); }
            catch (Exception e) { Logger?.LogWarning("Nemesis save during Eternal shutdown failed: " + e.Message); }
            Manager = null;
            _initialized = false;
        }

        /// <summary>Copies Nemesis saves from the old standalone plugin folder into Eternal's folder once.</summary>
        private static void MigrateLegacySaves(string saveRoot)
        {
            try
            {
                // The old standalone location sits under BepInEx's config path. If that folder
                // does not exist, there is nothing to migrate and the method returns before
                // creating saveRoot.
                string legacy = Path.Combine(Paths.ConfigPath, "EternalNemesisSystem", "worlds");
                if (!Directory.Exists(legacy)) return;
                Directory.CreateDirectory(saveRoot);
                int moved = 0;
                // The pattern "*.json*" matches names that contain ".json" followed by anything.
                // That covers both "world.json" and a name like "world.json.bak".
                foreach (string file in Directory.GetFiles(legacy, "*.json*"))
                {
                    string target = Path.Combine(saveRoot, Path.GetFileName(file));
                    // A file that already exists in Eternal's folder is skipped, so existing saves
                    // are never overwritten. The legacy folder is left in place, so later startups
                    // scan it again but copy only files that are still missing.
                    if (File.Exists(target)) continue;
                    File.Copy(file, target, overwrite: false);
                    moved++;
                }
                if (moved > 0)
                    Logger?.LogInfo("Migrated " + moved + " existing Nemesis world-save file(s) into Eternal/Nemesis/worlds.");
            }
            catch (Exception e) { Logger?.LogWarning("Nemesis legacy-save migration was skipped safely: " + e.Message); }
        }

        /// <summary>
        /// Bind returns any value already stored in Eternal's config file and uses the defaults
        /// here only for new keys. Only entries built with AcceptableValueRange have enforced
        /// limits. The others, for example EscapeChance, take whatever the file contains.
        /// </summary>
        private static void BindConfiguration(ConfigFile config)
        {
            Enabled = config.Bind("Nemesis - General", "Enabled", true, "Master switch for Eternal's Nemesis system.");
            AnnounceArrival = config.Bind("Nemesis - General", "AnnounceArrival", true, "Show a message in the middle of the screen when a Nemesis has come (\"X Nemesis has come!\").");
            // The description defines 0 as "show regardless of distance". The range caps the
            // setting at 2000 metres.
            AnnounceRange = config.Bind("Nemesis - General", "AnnounceRange", 300f, new ConfigDescription(EternalLocalization.ConfigText("The message shows only when the new Nemesis appears within this many metres of you. 0 = always, wherever it is."), new AcceptableValueRange<float>(0f, 2000f)));
            PromotionChance = config.Bind("Nemesis - Generation", "PromotionChancePerScan", 0.0015f, "Chance for any eligible creature to become a Nemesis during each scan.");
            ScanInterval = config.Bind("Nemesis - Generation", "ScanIntervalSeconds", 20f, "How often loaded creatures are evaluated.");
            MaxActiveNemeses = config.Bind("Nemesis - Generation", "MaxActiveNemeses", 24, "Maximum active Nemesis records in one world.");
            StartingLevel = config.Bind("Nemesis - Progression", "StartingLevel", 3, "Starting level for a newly promoted Nemesis.");
            HealthPerLevel = config.Bind("Nemesis - Progression", "HealthBonusPerLevel", 0.12f, "Maximum-health multiplier added per Nemesis level.");
            AllowBosses = config.Bind("Nemesis - Generation", "AllowBosses", true, "Allow existing boss creatures to become Nemeses.");
            EnableTerritories = config.Bind("Nemesis - World", "EnableTerritories", true, "Record territory ownership and hierarchy data.");
            EnableRoaming = config.Bind("Nemesis - World", "EnableRoamingNemeses", true, "Mark generated Nemeses as roaming enemies.");
            EnableEscapes = config.Bind("Nemesis - Survival", "EnableNearDeathEscapes", true, "Allow a Nemesis to survive a lethal blow and retreat.");
            EscapeChance = config.Bind("Nemesis - Survival", "EscapeChance", 0.35f, "Chance to escape a lethal blow, from 0 to 1.");
            MaxEscapes = config.Bind("Nemesis - Survival", "MaxEscapesPerNemesis", 3, "Maximum successful escapes for one Nemesis.");
            EscapeHealthFraction = config.Bind("Nemesis - Survival", "EscapeHealthFraction", 0.2f, "Health fraction restored after a successful escape.");
            LevelsPerEscape = config.Bind("Nemesis - Survival", "LevelsGainedPerEscape", 2, "Levels gained after each successful escape.");
            EnableSignatureAttacks = config.Bind("Nemesis - Combat", "EnableSignatureAttacks", true, "Allow Nemeses to use their signature abilities against nearby players.");
            AbilityDamageBase = config.Bind("Nemesis - Combat", "SignatureAbilityBaseDamage", 16f, "Base signature-attack damage before rank and level scaling.");
            AbilityDamagePerLevel = config.Bind("Nemesis - Combat", "SignatureAbilityDamagePerLevel", 1.6f, "Additional signature-attack damage per Nemesis level.");
            EnableMutations = config.Bind("Nemesis - Evolution", "EnablePermanentMutations", true, "Allow surviving Nemeses to develop permanent mutations.");
            MutationChanceOnEscape = config.Bind("Nemesis - Evolution", "MutationChanceOnEscape", 0.8f, "Chance to gain a new mutation after escaping.");
            MaxMutationsPerNemesis = config.Bind("Nemesis - Evolution", "MaxMutationsPerNemesis", 4, "Maximum distinct permanent mutations per Nemesis.");
            EnableMutationVisuals = config.Bind("Nemesis - Evolution", "EnableMutationTint", true, "Apply a subtle renderer tint for mutations when supported by the creature shader.");
            MutationHealthBonusPerStack = config.Bind("Nemesis - Evolution", "MutationHealthBonusPerStack", 0.08f, "Additional maximum-health multiplier for the Ironhide mutation.");
            EnableRevengeHunting = config.Bind("Nemesis - World Systems", "EnableRevengeHunting", true, "Escaped Nemeses remember the player who last wounded them and pursue that player when encountered again.");
            // A value of 0 turns hunting off, per the description. Otherwise the range is 0 to 400
            // metres.
            HuntRange = config.Bind("Nemesis - World Systems", "HuntRange", 120f, new ConfigDescription(EternalLocalization.ConfigText("A loaded Nemesis within this many metres of you comes for you and keeps hunting you. 0 = Nemeses keep their usual behaviour."), new AcceptableValueRange<float>(0f, 400f)));
            MapPins = config.Bind("Nemesis - General", "MapPins", true, "A pin on the map and the minimap (and the compass) for every Nemesis that is loaded near you.");
            RevengePursuitRange = config.Bind("Nemesis - World Systems", "RevengePursuitRange", 80f, new ConfigDescription(EternalLocalization.ConfigText("Maximum range for a loaded revenge target, in metres."), new AcceptableValueRange<float>(20f, 250f)));
            EnableWarbands = config.Bind("Nemesis - World Systems", "EnableWarbands", true, "Nearby same-faction creatures can be rallied into a Nemesis warband during an encounter.");
            WarbandSize = config.Bind("Nemesis - World Systems", "WarbandSize", 3, new ConfigDescription(EternalLocalization.ConfigText("Maximum nearby creatures rallied by one Nemesis."), new AcceptableValueRange<int>(0, 8)));
            StrongholdRegenerationDelayMinutes = config.Bind("Nemesis - World Systems", "StrongholdRegenerationDelayMinutes", 10f, new ConfigDescription(EternalLocalization.ConfigText("Delay after a Nemesis is defeated before it returns as a new roaming Nemesis at a different location."), new AcceptableValueRange<float>(1f, 1440f)));
            EnableLegendaryRewards = config.Bind("Nemesis - Rewards", "EnableLegendaryRewards", true, "DEFAULT ON. Every defeated Nemesis guarantees top-grade Mythic Angelic equipment appropriate to its biome. PoV is optional.");
            LegendaryRewardChance = config.Bind("Nemesis - Rewards", "AngelicRewardChance", 1f, new ConfigDescription(EternalLocalization.ConfigText("Legacy compatibility setting. Nemesis Angelic rewards are now guaranteed when enabled."), new AcceptableValueRange<float>(0f, 1f)));
        }
    }

    /// <summary>Drives the Nemesis scan and combat loops from Eternal's host.</summary>
    internal sealed class NemesisRuntimeBehaviour : MonoBehaviour
    {
        private void Start()
        {
            // Without bound configuration no loop is scheduled at all, and this component stays
            // idle for good.
            if (NemesisFeature.ScanInterval == null) return;
            // The interval is read once, here, so later config changes do not alter the repeat
            // rate. It has a floor of 5 seconds: a setting of 2 still scans every 5 s, while 20
            // scans every 20 s. The first scan comes after 10 s. Combat runs every second from 6 s
            // on.
            InvokeRepeating(nameof(UpdateSystem), 10f, Mathf.Max(5f, NemesisFeature.ScanInterval.Value));
            InvokeRepeating(nameof(UpdateCombat), 6f, 1f);
        }

        private void UpdateSystem()
        {
            // Enabled is checked on every tick instead of cancelling the InvokeRepeating. Turning
            // the master switch off pauses the work, and turning it back on resumes it without a
            // restart.
            if (NemesisFeature.Manager == null || NemesisFeature.Enabled == null || !NemesisFeature.Enabled.Value) return;
            try
            {
                // Both steps run in order inside one Optimizer.Run call labelled "NemesisScan".
                // The creature scan comes before the stronghold regeneration check.
                Optimizer.Run("NemesisScan", delegate
                {
                    NemesisFeature.Manager.ScanLoadedCreatures();
                    NemesisFeature.Manager.ProcessStrongholdRegeneration();
                });
            }
            catch (Exception e) { NemesisFeature.Logger?.LogError("Nemesis scan failed: " + e); }
        }

        private void UpdateCombat()
        {
            if (NemesisFeature.Manager == null || NemesisFeature.Enabled == null || !NemesisFeature.Enabled.Value) return;
            // The manager's UpdateCombat is passed as a method group to Optimizer.Run under the
            // "NemesisCombat" label. As in the scan, any exception is caught and logged.
            try { Optimizer.Run("NemesisCombat", NemesisFeature.Manager.UpdateCombat); }
            catch (Exception e) { NemesisFeature.Logger?.LogError("Nemesis combat update failed: " + e); }
        }
    }

    /// <summary>
    /// Angelic reward when a Nemesis is defeated, and the tooltip marker for
    /// items claimed that way.
    /// </summary>
    internal static class NemesisLegendaryItems
    {
        /// <summary>
        /// An item counts as a Nemesis relic only when its m_customData holds this key with the
        /// exact value "1". Any other value is ignored by the tooltip postfix.
        /// </summary>
        internal const string LegendaryKey = "eternal_nemesis_legendary";
        private const string SourceKey = "eternal_nemesis_source";

        /// <summary>
        /// Patches every static GetTooltip overload on ItemDrop.ItemData that returns string and
        /// takes an ItemData somewhere in its parameters. TooltipPostfix0 reads the item from the
        /// first argument through __0, and TooltipPostfix searches the whole argument array. Which
        /// one each overload gets depends on what Fast.FirstParamIsItem reports for that method.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (harmony == null) return;
            int patched = 0;
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (method.Name != "GetTooltip" || !method.IsStatic || method.ReturnType != typeof(string)) continue;
                if (!method.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(NemesisLegendaryItems),
                    Fast.FirstParamIsItem(method) ? nameof(TooltipPostfix0) : nameof(TooltipPostfix)));
                patched++;
            }
            // If no overload matched, this is logged at info level only. The count tells how many
            // overloads received a postfix.
            NemesisFeature.Logger?.LogInfo(patched > 0
                ? "Nemesis legendary item tooltip hook installed (" + patched + " overloads)."
                : "Nemesis legendary item tooltip hook unavailable; reward drops still work.");
        }

        /// <summary>
        /// Returns quietly when either argument is null or rewards are switched off. The chance is
        /// clamped to the range 0 to 1, so 1.5 becomes 1 and -0.2 becomes 0. If the config entry is
        /// missing, 1 is used. A history line is added only when AngelicDrops reports success, and
        /// any exception becomes a warning, so a reward failure never leaves this method.
        /// </summary>
        internal static void TryDropReward(Character defeated, NemesisRecord record)
        {
            try
            {
                if (defeated == null || record == null) return;
                if (NemesisFeature.EnableLegendaryRewards == null || !NemesisFeature.EnableLegendaryRewards.Value) return;
                float chance = NemesisFeature.LegendaryRewardChance != null ? Mathf.Clamp01(NemesisFeature.LegendaryRewardChance.Value) : 1f;
                if (AngelicDrops.TryDropNemesisReward(defeated, record.Name, chance))
                    record.History.Add("Left biome-appropriate Angelic equipment as a Nemesis reward.");
                else
                    NemesisFeature.Logger?.LogDebug("Nemesis Angelic reward was not generated; no supported equipment candidate or no reward roll for this biome.");
            }
            catch (Exception e) { NemesisFeature.Logger?.LogWarning("Nemesis Angelic reward was skipped safely: " + e.Message); }
        }

        /// <summary>
        /// __args is Harmony's array of all the patched method's arguments. The first ItemData
        /// found in it is used, or null when there is none.
        /// </summary>
        public static void TooltipPostfix(object[] __args, ref string __result)
        {
            TooltipPostfixFor(__args != null ? __args.OfType<ItemDrop.ItemData>().FirstOrDefault() : null, ref __result);
        }

        public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result)
        {
            TooltipPostfixFor(__0, ref __result);
        }

        /// <summary>
        /// The tooltip text changes only for items that carry the legendary marker. The assignment
        /// to __result is the last step, so if anything throws before it, the empty catch leaves
        /// the original tooltip unchanged.
        /// </summary>
        private static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (item == null || item.m_customData == null) return;
                if (!item.m_customData.TryGetValue(LegendaryKey, out string marker) || marker != "1") return;
                string source;
                // A missing SourceKey gives the default "a Nemesis". The following line also
                // replaces a stored null with that default.
                source = item.m_customData.TryGetValue(SourceKey, out source) ? source : "a Nemesis";
                // Angle brackets are removed so that a stored name cannot open or close rich-text
                // tags in the tooltip. For example, "<b>Grim</b>" is shown as "bGrim/b".
                source = (source ?? "a Nemesis").Replace("<", "").Replace(">", "");
                // Appends two coloured lines after the existing tooltip text, each on its own line
                // because of the leading newline.
                __result = __result + "\n<color=#e8c66a>Legendary Nemesis Relic</color>\n<color=#c9b78a>Claimed from " + source + "</color>";
            }
            catch { }
        }
    }
}
