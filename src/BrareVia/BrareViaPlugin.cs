/*
 * Loads the mod under BepInEx and wires its features together. The constructor points Config at
 * Eternal.cfg in EternalPaths.Dir. Awake then moves values the file still holds under section and
 * key names that are no longer bound, binds the shared settings kept in the static ConfigEntry
 * fields, and hands Config to each feature's Init. It also raises stored values through numbered
 * SettingsRevision steps and registers the Harmony patches on one instance. Start adds the UI
 * components, Update and LateUpdate drive the features' ticks and reload Eternal.cfg when it
 * changes on disk, and OnDestroy removes the patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// BepInPlugin registers the class with the chainloader under Guid, Name and Version. The soft
    /// dependency lets this plugin load whether or not the plugin with that GUID is installed; when
    /// it is present, BepInEx loads it before this one.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    public class BrareViaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll(Id) in OnDestroy removes exactly the patches
        /// registered in Awake.
        /// </summary>
        public const string Guid = "Eternal";
        /// <summary>
        /// Start logs an error when a plugin with this GUID is loaded alongside this one. The same
        /// text, with .cfg added, names the settings file that CarryOldConfig copies from in the
        /// BepInEx config folder.
        /// </summary>
        internal const string OldGuid = "com.example.brarevia";
        public const string Name = "Eternal";
        /// <summary>
        /// Written into the load log line and the in-game announcement. Also passed with Guid and
        /// Name as owner metadata to the ConfigFile the constructor creates.
        /// </summary>
        public const string Version = "4.4.39";

        /// <summary>
        /// Assigned at the start of Awake and stays null until then, so static code that could run
        /// before Awake must not rely on it.
        /// </summary>
        internal static BrareViaPlugin Instance;
        /// <summary>
        /// Alias of this plugin's BepInEx logger, set in Awake right after Instance. The config
        /// helpers below write through it, which is why CarryOldConfig and the renames run only
        /// after this assignment.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MinRooms;
        /// <summary>
        /// SettingsRevision step 19 in Awake halves MinRooms and MaxRooms together and keeps
        /// MaxRooms at least twice MinRooms. Both are bound with a range of 1 to 2000.
        /// </summary>
        internal static ConfigEntry<int> MaxRooms;
        internal static ConfigEntry<float> ZoneSize;
        /// <summary>
        /// Bound under the key MostPercentOfVanilla in [Dungeon], not under the field's name. Its
        /// range runs from 100 to 1000, so 100 allows nothing above the game's own size and 125
        /// allows a quarter more.
        /// </summary>
        internal static ConfigEntry<int> VanillaCapPercent;
        internal static ConfigEntry<float> ZoneHeight;
        internal static ConfigEntry<bool> LogGeneration;
        internal static ConfigEntry<bool> BossesEnabled;
        internal static ConfigEntry<int> BossCount;
        internal static ConfigEntry<int> FixedBossCount;
        internal static ConfigEntry<string> FixedTimedDungeons;
        internal static ConfigEntry<string> TrollCaveMistColor;
        internal static ConfigEntry<float> FixedRespawnMinutes;
        internal static ConfigEntry<float> TrollCaveMistDensity;
        internal static ConfigEntry<bool> FixedRefillChests;
        internal static ConfigEntry<bool> TrollCaveMist;
        internal static ConfigEntry<string> FixedWaitMode;
        internal static ConfigEntry<bool> InvRowsScroll;
        internal static ConfigEntry<int> FixedCreaturesPerSpawn;
        internal static ConfigEntry<int> FixedMaxAlive;
        internal static ConfigEntry<bool> MapOverMinimaps;
        internal static ConfigEntry<float> MapOverMinimapScale;
        internal static ConfigEntry<float> MapOverlayOpacity;
        internal static ConfigEntry<float> MapDetailMeters;
        internal static ConfigEntry<float> MapOverlayMargin;
        /// <summary>
        /// Bound through OneOf, so only Always, InDungeons or Off are accepted. A stored value
        /// matching none of them exactly is replaced by Always.
        /// </summary>
        internal static ConfigEntry<string> MapSettingsButton;
        internal static ConfigEntry<string> MapWithPov;
        internal static ConfigEntry<bool> MapVanillaDungeons;
        internal static ConfigEntry<float> FixedBossSpacing;
        internal static ConfigEntry<string> BossList;
        internal static ConfigEntry<float> BossSpacing;
        internal static ConfigEntry<string> BossBlacklist;
        internal static ConfigEntry<bool> BossLargeRooms;
        internal static ConfigEntry<float> BossLargeFraction;
        internal static ConfigEntry<float> BossMinRoomRadius;
        internal static ConfigEntry<bool> NoProgressionDrops;
        internal static ConfigEntry<string> NoDropItems;
        internal static ConfigEntry<bool> BlockBossKeys;
        internal static ConfigEntry<string> BlackForestElites;
        internal static ConfigEntry<string> SwampElites;
        internal static ConfigEntry<string> ElitePools;
        internal static ConfigEntry<float> EliteChance;
        internal static ConfigEntry<int> EliteModifierCount;
        internal static ConfigEntry<string> OtherModsMode;
        internal static ConfigEntry<string> OtherModsAllowed;
        internal static ConfigEntry<bool> LogAllPlugins;
        internal static ConfigEntry<bool> SyncConfig;
        internal static ConfigEntry<float> SkyHeight;
        internal static ConfigEntry<float> VanillaGuard;
        internal static ConfigEntry<string> VanillaGuardNames;
        internal static ConfigEntry<bool> StageMessages;
        internal static ConfigEntry<bool> EntryScreenEnabled;
        internal static ConfigEntry<float> MapViewMeters;
        internal static ConfigEntry<float> MapLargeViewMeters;
        internal static ConfigEntry<float> MapSmallSize;
        internal static ConfigEntry<bool> MapTrail;
        internal static ConfigEntry<int> MapTrailLength;
        internal static ConfigEntry<bool> MapEnabled;
        internal static ConfigEntry<KeyCode> MapKey;
        internal static ConfigEntry<bool> MapRotate;
        internal static ConfigEntry<float> MapExploreRadius;
        internal static ConfigEntry<bool> MapRevealAll;
        internal static ConfigEntry<bool> MapShowCreatures;
        internal static ConfigEntry<bool> MapCoverMinimap;
        internal static ConfigEntry<string> MapPovMode;
        /// <summary>
        /// Bound with 9999,9999, which its description treats as the default position until the map
        /// is dragged. Any code reading it has to handle that pair rather than a real screen point.
        /// </summary>
        internal static ConfigEntry<Vector2> MapPosition;
        internal static ConfigEntry<KeyCode> MapDragKey;
        internal static ConfigEntry<float> MapOpacity;
        internal static ConfigEntry<bool> HuginEnabled;
        internal static ConfigEntry<bool> HuginAlwaysShow;
        internal static ConfigEntry<string> HuginPickupTrigger;
        internal static ConfigEntry<bool> PovModifiers;
        internal static ConfigEntry<string> PovEliteRarity;
        internal static ConfigEntry<bool> PovRarityByPower;
        internal static ConfigEntry<int> BossLevelPerPower;
        internal static ConfigEntry<int> BossMaxLevel;
        internal static ConfigEntry<bool> LootGateEnabled;
        internal static ConfigEntry<bool> LootProgressionEnabled;
        internal static ConfigEntry<string> LootGateKeys;
        internal static ConfigEntry<string> LootBiomeMode;
        internal static ConfigEntry<float> LootNewerBiomeBias;
        internal static ConfigEntry<float> LootNextBiomeSpread;
        internal static ConfigEntry<string> LootThemeBiomes;
        internal static ConfigEntry<float> ArmorRef;
        internal static ConfigEntry<float> WeaponRef;
        internal static ConfigEntry<float> ItemLevelRef;
        internal static ConfigEntry<int> PovMaxLevel;
        internal static ConfigEntry<float> FallbackPower;
        internal static ConfigEntry<float> WorldDifficultyWeight;
        internal static ConfigEntry<bool> FollowWorldDifficulty;
        internal static ConfigEntry<bool> IncludeModDifficulty;
        internal static ConfigEntry<bool> SpawnScaling;
        internal static ConfigEntry<bool> OneBiomePerDungeon;
        internal static ConfigEntry<string> DungeonCreatures;
        internal static ConfigEntry<string> DungeonElites;
        internal static ConfigEntry<bool> RemoveOtherCreatures;
        internal static ConfigEntry<bool> NoCrafting;

        /// <summary>
        /// Format is Location:Prefab,Prefab entries joined by semicolons. Awake writes this back
        /// into DungeonCreatures when the stored text still equals OldDungeonCreatures exactly, and
        /// the text then goes through RemoveBrokenShadowPerson.
        /// </summary>
        private const string DefaultDungeonCreatures = "TrollCave:Troll;Crypt:Skeleton,Skeleton_Poison,Ghost;SunkenCrypt:Draugr,Draugr_Elite,Blob,BlobElite;MountainCave:Fenring,Fenring_Cultist,Ulv,Bat;Mistlands_Dvergr:Seeker,SeekerBrute,SeekerBrood,Tick;MorgenHole:Morgen;PlaceofMystery:Charred_Melee,Charred_Archer,Charred_Mage,Charred_Twitcher;TheHole:Elaking,ElakingLantern,ElakingMole,Skeleton_DeepNorth;MorkBorg:JotunWitch,JotunWarrior,BlobMork,Barka,Skeleton_DeepNorth";
        private const string DefaultDungeonElites = "TrollCave:Troll;Crypt:Skeleton_Poison,Skeleton;SunkenCrypt:Draugr_Elite,BlobElite;MountainCave:Fenring_Cultist,Ulv;Mistlands_Dvergr:SeekerBrute,SeekerBrood;MorgenHole:Morgen;PlaceofMystery:Charred_Melee,Charred_Mage;TheHole:ElakingMole,ElakingLantern;MorkBorg:JotunWarrior,JotunWitch,Barka";
        /// <summary>
        /// Differs from DefaultDungeonCreatures only in the TrollCave entry, which adds three
        /// Greydwarf types, and the SunkenCrypt entry, which adds Leech. Awake uses it only as an
        /// exact-match target.
        /// </summary>
        private const string OldDungeonCreatures = "TrollCave:Troll,Greydwarf,Greydwarf_Elite,Greydwarf_Shaman;Crypt:Skeleton,Skeleton_Poison,Ghost;SunkenCrypt:Draugr,Draugr_Elite,Blob,BlobElite,Leech;MountainCave:Fenring,Fenring_Cultist,Ulv,Bat;Mistlands_Dvergr:Seeker,SeekerBrute,SeekerBrood,Tick;MorgenHole:Morgen;PlaceofMystery:Charred_Melee,Charred_Archer,Charred_Mage,Charred_Twitcher;TheHole:Elaking,ElakingLantern,ElakingMole,Skeleton_DeepNorth;MorkBorg:JotunWitch,JotunWarrior,BlobMork,Barka,Skeleton_DeepNorth";
        private const string OldDungeonElites = "TrollCave:Troll;Crypt:Skeleton_Poison,Skeleton;SunkenCrypt:Draugr_Elite,BlobElite;MountainCave:Fenring_Cultist,Ulv;Mistlands_Dvergr:SeekerBrute,SeekerBrood;MorgenHole:Morgen;PlaceofMystery:Charred_Melee,Charred_Mage;TheHole:ElakingMole,ElakingLantern;MorkBorg:JotunWarrior,JotunWitch,Barka";

        internal static ConfigEntry<bool> BlockOutsideSpawns;
        internal static ConfigEntry<bool> SameFaction;
        internal static ConfigEntry<string> DungeonFactionName;
        internal static ConfigEntry<string> SpawnTiers;
        internal static ConfigEntry<int> CreatureLevelPerPower;
        internal static ConfigEntry<int> MaxCreatureLevel;
        internal static ConfigEntry<bool> ExtraStar;
        internal static ConfigEntry<bool> PortalScreen;
        internal static ConfigEntry<bool> MapRuneFrame;
        internal static ConfigEntry<string> MapPlacement;
        internal static ConfigEntry<float> MapBottomLift;
        internal static ConfigEntry<Vector2> SettingsWindowOffset;
        internal static ConfigEntry<bool> OpenCentred;
        internal static ConfigEntry<float> DifficultyScale;
        internal static ConfigEntry<float> ScalingBudget;
        internal static ConfigEntry<float> EternalLevelWeight;
        internal static ConfigEntry<float> OffenseWeight;
        internal static ConfigEntry<float> DefenseWeight;
        internal static ConfigEntry<float> VitalityWeight;
        internal static ConfigEntry<float> ProgressionWeight;
        internal static ConfigEntry<float> HealthRef;
        internal static ConfigEntry<float> StaminaRef;
        internal static ConfigEntry<float> EitrRef;
        internal static ConfigEntry<bool> AutoMaxLevel;
        internal static ConfigEntry<bool> CapFromKills;
        internal static ConfigEntry<bool> AutoScale;
        internal static ConfigEntry<bool> AutoCaveEliteDamage;
        internal static ConfigEntry<bool> MeasuredDamage;
        internal static ConfigEntry<bool> MeasuredHealth;
        internal static ConfigEntry<bool> DensityFromDanger;
        internal static ConfigEntry<bool> DensityFromPov;
        internal static ConfigEntry<float> RiftScale;
        internal static ConfigEntry<float> AutoScaleMin;
        internal static ConfigEntry<float> AutoScaleMax;
        internal static ConfigEntry<float> CreatureHealthScale;
        internal static ConfigEntry<float> CreatureDamageScale;
        internal static ConfigEntry<float> EliteTimeToDie;
        internal static ConfigEntry<float> HitsToKill;
        internal static ConfigEntry<float> FightSeconds;
        internal static ConfigEntry<float> DensityBudget;
        internal static ConfigEntry<int> DensityMaxPerRoom;
        internal static ConfigEntry<bool> CaveTimer;
        internal static ConfigEntry<float> CaveMinMinutes;
        internal static ConfigEntry<float> CaveMaxMinutes;
        internal static ConfigEntry<float> CaveTimerChance;
        internal static ConfigEntry<float> CaveTargetKills;
        internal static ConfigEntry<float> CaveIdleSeconds;
        internal static ConfigEntry<bool> CaveScaleFromRun;
        internal static ConfigEntry<bool> KallChoice;
        internal static ConfigEntry<bool> RiftLoot;
        internal static ConfigEntry<float> RiftLootRolls;
        internal static ConfigEntry<float> RiftLootMaxRolls;
        internal static ConfigEntry<bool> RiftSmelted;
        internal static ConfigEntry<string> RiftSmeltedMap;
        internal static ConfigEntry<string> KallKeys;
        internal static ConfigEntry<bool> PowerScaling;
        internal static ConfigEntry<bool> CapScaling;
        internal static ConfigEntry<float> PovAddonStep;
        /// <summary>
        /// Holds the highest upgrade step already applied to this file. Each numbered step in Awake
        /// runs while the stored number is below its own, then raises the number to it, so a step
        /// runs at most once per file.
        /// </summary>
        internal static ConfigEntry<int> SettingsRevision;
        internal static ConfigEntry<string> PortalCost;
        internal static ConfigEntry<string> PortalModel;
        internal static ConfigEntry<float> PortalModelScale;
        internal static ConfigEntry<string> PortalStoneLook;
        internal static ConfigEntry<bool> PortalGlow;
        internal static ConfigEntry<KeyCode> PortalKey;
        internal static ConfigEntry<bool> PortalPrompt;
        internal static ConfigEntry<bool> DoorwayRunes;
        internal static ConfigEntry<bool> DoorwayTorches;
        internal static ConfigEntry<bool> ResetNow;
        internal static ConfigEntry<bool> ResetWaitsForPlayers;
        internal static ConfigEntry<string> DungeonLocations;
        internal static ConfigEntry<string> VanillaSizedLocations;
        internal static ConfigEntry<bool> LootScaling;
        internal static ConfigEntry<float> LootRollsPerKey;
        internal static ConfigEntry<float> LootRollsPerPower;
        internal static ConfigEntry<float> LootMaxExtraRolls;
        internal static ConfigEntry<float> LootBiomeStepPerPower;
        internal static ConfigEntry<float> LootModsPerPower;
        internal static ConfigEntry<int> LootMaxAhead;
        internal static ConfigEntry<bool> PovBonusLoot;
        internal static ConfigEntry<float> PovBonusRolls;
        internal static ConfigEntry<float> PovDepthBonusPer100m;
        internal static ConfigEntry<float> PovMaxBonusRolls;
        internal static ConfigEntry<float> PovBossRollMultiplier;
        internal static ConfigEntry<float> PovGemChanceNormal;
        internal static ConfigEntry<float> PovGemChanceElite;
        internal static ConfigEntry<bool> PovChestOres;
        internal static ConfigEntry<string> PovChestOreList;
        internal static ConfigEntry<float> PovChestOreChance;
        internal static ConfigEntry<int> PovChestOreMin;
        internal static ConfigEntry<int> PovChestOreMax;
        internal static ConfigEntry<bool> PovLogRolls;
        internal static ConfigEntry<bool> ShowVersionMessage;

        /// <summary>
        /// Created in Awake and left null if Awake stops before that point, a case OnDestroy allows
        /// for. Start passes the same instance to its own Apply calls, so those patches share the
        /// id that UnpatchAll removes.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Seconds of scaled game time since the last Difficulty.Publish. Update sets it back to
        /// zero rather than subtracting three, so any overshoot past three seconds is dropped.
        /// </summary>
        private float _publishTimer;
        /// <summary>
        /// Set once the announcement step has run, whether or not ShowVersionMessage lets the
        /// message appear. This keeps both the log line and the message to one per session.
        /// </summary>
        private bool _announced;
        /// <summary>
        /// Unscaled time before which WatchConfigFile returns at once. Because it uses unscaled
        /// time, a paused game with timeScale 0 still gets checked.
        /// </summary>
        private float _cfgCheckAt;
        /// <summary>
        /// _cfgStamp is the last write time seen, and default(DateTime) means not read yet.
        /// _cfgSelfWrite marks that a setting changed and saved in game, so the next file change is
        /// the game's own save. _cfgReloading keeps this plugin's own Reload from setting that mark.
        /// </summary>
        private DateTime _cfgStamp;
        /// <summary>
        /// Keeps the SettingChanged handler from being attached more than once. It is set in the
        /// first WatchConfigFile pass that finds the file on disk, not in Awake.
        /// </summary>
        private bool _cfgHooked;
        private bool _cfgSelfWrite;
        private bool _cfgReloading;
        /// <summary>
        /// A value of -1 means no local player has been seen yet. Otherwise it holds the Time.time
        /// of the first frame in which one existed, and it is not reset if the player later goes
        /// away.
        /// </summary>
        private float _playerSeenAt = -1f;
        /// <summary>
        /// Static and true by default. Awake sets it from whether the config file exists after
        /// CarryOldConfig has run, and Start passes it to LocalBackup.Start.
        /// </summary>
        private static bool _hadConfigFile = true;

        /// <summary>
        /// Runs before Awake, so Config already points at Eternal.cfg in EternalPaths.Dir when
        /// Awake binds anything. BaseUnityPlugin offers Config only as a getter, so the file is
        /// swapped in through the auto-property's backing field.
        /// </summary>
        public BrareViaPlugin()
        {
            // Any failure here, whether in the migration, the file access or the reflection, is
            // swallowed. Config then stays the one BaseUnityPlugin created, so the plugin still
            // loads, just with that default file.
            try
            {
                // Migrate runs before EternalPaths.Dir is combined into the file path. Whatever it
                // does to the folder is therefore in place before the ConfigFile reads it.
                EternalPaths.Migrate();
                // saveOnInit is false, so building the ConfigFile does not write the file by
                // itself. The BepInPlugin passed last is the owner metadata BepInEx keeps with the
                // file.
                var config = new ConfigFile(Path.Combine(EternalPaths.Dir, "Eternal.cfg"), false, new BepInPlugin(Guid, Name, Version));
                // Instance together with Public and NonPublic finds the private backing field. A
                // null result means the field was not found, and Config is then left as it was.
                FieldInfo backing = typeof(BaseUnityPlugin).GetField("<Config>k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (backing != null) backing.SetValue(this, config);
            }
            catch { }
        }

        /// <summary>
        /// Attaches an AcceptableValueRange, which BepInEx enforces by clamping the value. For
        /// example, MaxRooms written as 5000 in the file is read as 2000. Range and OneOf send the
        /// description through EternalLocalization.ConfigText; Binds given a plain string or a bare
        /// ConfigDescription skip that.
        /// </summary>
        static ConfigDescription Range(string text, int min, int max)
        {
            return new ConfigDescription(EternalLocalization.ConfigText(text), new AcceptableValueRange<int>(min, max));
        }

        /// <summary>
        /// Float form of the range helper. For example, VanillaDungeonGuard set to 5000 is read as
        /// 3000, and ZoneHeight set to 10 becomes 64.
        /// </summary>
        static ConfigDescription Range(string text, float min, float max)
        {
            return new ConfigDescription(EternalLocalization.ConfigText(text), new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// AcceptableValueList accepts only exact, case-sensitive matches, and BepInEx replaces any
        /// other value with the first listed one. In every OneOf call here but one, that first
        /// value is also the default. PovEliteRarity lists Magic first while its default is Rare.
        /// </summary>
        static ConfigDescription OneOf(string text, params string[] values)
        {
            return new ConfigDescription(EternalLocalization.ConfigText(text), new AcceptableValueList<string>(values));
        }

        /// <summary>
        /// Reads ConfigFile's non-public OrphanedEntries through Traverse. It holds the values read
        /// from the file whose section and key have no bound entry yet. A later Bind of a key takes
        /// its value from this dictionary, so the helpers below must edit it before that key's
        /// Bind. A missing property yields null, and the helpers then do nothing.
        /// </summary>
        IDictionary OrphanedEntries()
        {
            return Traverse.Create(Config).Property("OrphanedEntries").GetValue() as IDictionary;
        }

        /// <summary>
        /// Removes every orphaned entry in one section and saves, so those keys disappear from the
        /// file. Keys already bound are not orphans and stay. Nothing is saved or logged when
        /// nothing matched, and any exception is swallowed without a message.
        /// </summary>
        private void DropOldSection(string section)
        {
            try
            {
                IDictionary orphans = OrphanedEntries();
                if (orphans == null) return;
                // Keys are collected first and removed in a second loop, because removing from a
                // dictionary while enumerating its Keys throws.
                var keys = new List<object>();
                foreach (object key in orphans.Keys)
                    if (key is ConfigDefinition definition && definition.Section == section) keys.Add(key);
                if (keys.Count == 0) return;
                foreach (object key in keys) orphans.Remove(key);
                // Saving writes the file from the bound entries plus the orphans that remain,
                // which is how the removed keys vanish from disk.
                Config.Save();
                Log.LogInfo("Config: the old [" + section + "] section was removed.");
            }
            catch { }
        }

        /// <summary>
        /// Moves every orphaned key from one section to another with the same key name, then saves.
        /// The sections can be merged this way only while neither side's keys are bound yet.
        /// </summary>
        private void RenameSection(string from, string to)
        {
            try
            {
                IDictionary orphans = OrphanedEntries();
                if (orphans == null) return;
                // Matching definitions are gathered before the dictionary is changed, since it
                // cannot be modified during enumeration.
                var moved = new List<ConfigDefinition>();
                foreach (object key in orphans.Keys)
                    if (key is ConfigDefinition definition && definition.Section == from) moved.Add(definition);
                if (moved.Count == 0) return;
                foreach (ConfigDefinition old in moved)
                {
                    var renamed = new ConfigDefinition(to, old.Key);
                    // A value already under the target key wins: the moved value is written only
                    // when the target is absent, and the source key is removed either way. For
                    // example, [Dungeons] MinRooms=10 and [Dungeon] MinRooms=12 leave MinRooms=12
                    // in [Dungeon], and the 10 is lost.
                    if (!orphans.Contains(renamed)) orphans[renamed] = orphans[old];
                    orphans.Remove(old);
                }
                Config.Save();
                // The count is of keys taken out of the source section, including any whose value
                // was dropped because the target already had one.
                Log.LogInfo(string.Format("Config: [{0}] is now [{1}] ({2} setting(s) carried over).", from, to, moved.Count));
            }
            catch (Exception e)
            {
                Log.LogWarning("Config: could not rename [" + from + "] to [" + to + "]: " + e.Message);
            }
        }

        /// <summary>
        /// Copies one orphaned value to a new section and key and leaves the source in place.
        /// Nothing happens if the source is absent or the target already holds an orphaned value.
        /// It does not save, so the copy reaches disk with the next Save, and in memory it is there
        /// for the target's Bind.
        /// </summary>
        private void CopyConfigKey(string fromSection, string fromKey, string toSection, string toKey)
        {
            try
            {
                IDictionary orphans = OrphanedEntries();
                var source = new ConfigDefinition(fromSection, fromKey);
                var target = new ConfigDefinition(toSection, toKey);
                if (orphans == null || !orphans.Contains(source) || orphans.Contains(target)) return;
                orphans[target] = orphans[source];
            }
            catch (Exception e)
            {
                Log.LogWarning("Config: could not copy [" + fromSection + "] " + fromKey + " to [" + toSection + "] " + toKey + ": " + e.Message);
            }
        }

        /// <summary>
        /// Same rule as RenameSection, but for one key inside one section. An existing orphan under
        /// the new name keeps its value, the old key is removed, and the file is saved.
        /// </summary>
        private void RenameKey(string section, string from, string to)
        {
            try
            {
                IDictionary orphans = OrphanedEntries();
                var old = new ConfigDefinition(section, from);
                if (orphans == null || !orphans.Contains(old)) return;
                var renamed = new ConfigDefinition(section, to);
                if (!orphans.Contains(renamed)) orphans[renamed] = orphans[old];
                orphans.Remove(old);
                Config.Save();
                Log.LogInfo("Config: [" + section + "] " + from + " is now " + to + ".");
            }
            catch (Exception e)
            {
                Log.LogWarning("Config: could not rename [" + section + "] " + from + " to " + to + ": " + e.Message);
            }
        }

        /// <summary>
        /// Folds many section names into fewer, with one RenameSection per source. Several sources
        /// can feed one target, and the first value to land in a target key keeps it, so the order
        /// of these calls decides which source survives when two sources share a key name. It runs
        /// after the key renames and CorruptedStones.Init in Awake.
        /// </summary>
        private void OrganizeConfigByFeature()
        {
            RenameSection("ServerInfo", "Multiplayer");
            RenameSection("Diagnostics", "Performance");
            // [Dungeons] is merged before [FixedDungeons], [DungeonRespawn] and [Sites]. Where two
            // of these share a key name, the [Dungeons] value is the one that stays in [Dungeon].
            RenameSection("Dungeons", "Dungeon");
            RenameSection("FixedDungeons", "Dungeon");
            RenameSection("DungeonRespawn", "Dungeon");
            RenameSection("Sites", "Dungeon");
            RenameSection("MapIcons", "DungeonMap");
            RenameSection("Spawns", "Difficulty");
            RenameSection("Creatures", "Difficulty");
            RenameSection("BiomeLock", "Difficulty");
            RenameSection("RunFatigue", "Difficulty");
            RenameSection("Carry Weight", "Difficulty");
            RenameSection("LootFilter", "Loot");
            RenameSection("GlobalLoot", "Loot");
            RenameSection("LootScaling", "Loot");
            RenameSection("LootGate", "Loot");
            RenameSection("LootProgression", "Loot");
            RenameSection("Potions", "Loot");
            // Runs after every section that ends in [Loot] has been merged, so these keys are
            // copied whichever of them they came from. The [Loot] originals stay orphaned
            // alongside the [ChestPeek] copies.
            foreach (string key in new[] { "HoldKey", "ShowEmpty", "IconColumns", "IconRows", "IconSize", "MaxLines", "ItemsPerLine", "TextSizePercent", "HeaderColor", "CountColor" })
                CopyConfigKey("Loot", key, "ChestPeek", key);
            // Same pattern for the two keys copied into [CraftFromChests]. Nothing is saved here;
            // the copies sit in memory until the next Save or the Bind of those keys.
            foreach (string key in new[] { "Range", "ShipsAndCarts" })
                CopyConfigKey("Loot", key, "CraftFromChests", key);
            RenameSection("Menu", "Window");
            RenameSection("Inventory", "Window");
            RenameSection("Slots", "Window");
            RenameSection("StackSizes", "Window");
            RenameSection("ChestSizes", "Window");
            RenameSection("AutoEquip", "Window");
            RenameSection("Compass", "Window");
            RenameSection("PovSupport", "SkillTree");
            RenameSection("PathOfValheiman", "SkillTree");
            RenameSection("Stones", "Thor");
            RenameSection("CorruptedStones", "Thor");
            RenameSection("Odin", "Thor");
            RenameSection("Angelic Rarity", "Angelic");
            RenameSection("Angelic Biome Drops", "Angelic");
            RenameSection("CaveSounds", "Cave");
            RenameSection("CaveTimer", "Cave");
            RenameSection("MountainCaves", "Cave");
            RenameSection("GlobalChat", "Chat");
            RenameSection("ChatHost", "Chat");
            RenameSection("Purse", "Vault");
            RenameSection("PurseServer", "Vault");
            RenameSection("ThunderPouch", "Vault");
            RenameSection("Trader", "Vault");
            RenameSection("Portal", "Portals");
            RenameSection("WorldBosses", "Bosses");
            RenameSection("Echoes", "Factions");
            RenameSection("ArchNemesis", "Factions");
            RenameSection("Hugin", "General");
            RenameSection("Reset", "General");
            RenameSection("OtherMods", "General");
            RenameSection("QuickStart", "General");
            RenameSection("ArcherHoming", "Combat");
        }

        /// <summary>
        /// Removes one orphaned key and saves only when it was actually there. A key already bound
        /// by a feature is not an orphan and is left alone, and failures are swallowed silently.
        /// </summary>
        private void DropOldEntry(string section, string key)
        {
            try
            {
                IDictionary orphans = OrphanedEntries();
                var definition = new ConfigDefinition(section, key);
                if (orphans == null || !orphans.Contains(definition)) return;
                orphans.Remove(definition);
                Config.Save();
            }
            catch { }
        }

        /// <summary>
        /// Runs before anything reads settings, so values copied in are the ones every later Bind
        /// sees. Any exception is logged as a warning, and Awake carries on with whatever file
        /// exists.
        /// </summary>
        private void CarryOldConfig()
        {
            try
            {
                // Paths.ConfigPath is the BepInEx config folder. The copy source and the vault
                // source are looked up there, while the destinations sit under EternalPaths.Dir or
                // at Config's own path.
                string configDir = Paths.ConfigPath;
                string oldFile = Path.Combine(configDir, "com.example.brarevia.cfg");
                string newFile = Config.ConfigFilePath;
                // The copy happens only when the destination is missing or zero bytes long. A
                // non-empty Eternal.cfg is never overwritten. For example, an empty file left by a
                // failed write still counts as missing and gets replaced.
                if (File.Exists(oldFile) && (!File.Exists(newFile) || new FileInfo(newFile).Length == 0L))
                {
                    // overwrite is true because the destination may exist as an empty file.
                    // Without it, File.Copy would throw in exactly the case the condition above
                    // lets through.
                    File.Copy(oldFile, newFile, true);
                    // Renaming the source to .old is best effort. If it fails, the source stays,
                    // but the copy is not repeated next time, because the destination is then no
                    // longer empty.
                    try { File.Move(oldFile, oldFile + ".old"); } catch { }
                    // Reload makes Config take the copied values instead of what it read from the
                    // missing or empty file. This has to happen before any Bind so the Binds see
                    // them.
                    Config.Reload();
                    Log.LogInfo("Settings carried over from com.example.brarevia.cfg to " + Path.GetFileName(newFile) + ".");
                }
                string oldVault = Path.Combine(configDir, "BrareVia_vault");
                string newVault = Path.Combine(EternalPaths.Dir, "vault");
                // The vault folder is moved only when no vault folder exists at the destination,
                // so an existing one is never replaced or merged into.
                if (Directory.Exists(oldVault) && !Directory.Exists(newVault)) Directory.Move(oldVault, newVault);
            }
            catch (Exception e)
            {
                // Only a warning is logged. Settings that were not carried over simply start from
                // their defaults in the Binds below.
                Log.LogWarning("Could not carry the old settings over: " + e.Message);
            }
        }

        /// <summary>
        /// Strips every comma-separated name beginning with ShadowPerson, in any case, from a
        /// Key:Name,Name;... string. Trace for "A:ShadowPerson1, Troll;B:ShadowPerson": the first
        /// entry becomes "A:Troll" and the second "B:", which is kept because it is not blank.
        /// </summary>
        private static string RemoveBrokenShadowPerson(string source)
        {
            // Null or empty input is returned unchanged, so a blank setting stays blank instead of
            // failing on Split.
            if (string.IsNullOrEmpty(source)) return source;
            string[] entries = source.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                // Each colon-separated part is filtered, the part before the colon as well. A key
                // such as ShadowPersonX:Troll would come out as :Troll.
                string[] parts = entries[i].Split(':');
                for (int j = 0; j < parts.Length; j++)
                {
                    // Also trims each name and drops empty ones. For example, " Troll, ,Greydwarf"
                    // becomes "Troll,Greydwarf". Numeric tier keys such as 0.2 pass through
                    // untouched.
                    string[] names = parts[j].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => !x.StartsWith("ShadowPerson", StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    parts[j] = string.Join(",", names);
                }
                entries[i] = string.Join(":", parts);
            }
            // Entries left blank or whitespace-only are dropped, and this also removes the empty
            // piece a trailing semicolon leaves.
            return string.Join(";", entries.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Order is load-bearing throughout. Config moves come before the Binds of the keys they
        /// target, Binds come before the revision steps that read them, feature Init calls come
        /// before steps that touch their entries, and all of it comes before patching. An exception
        /// from an unguarded call ends Awake at that point, leaving later settings unbound and
        /// later patches unapplied. The try blocks confine failures to their own feature.
        /// </summary>
        private void Awake()
        {
            // Records Mono's used heap size in Optimizer.BootManaged as early as possible. A
            // profiler failure is ignored and leaves the field as it was.
            try { Optimizer.BootManaged = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong(); } catch { }
            Instance = this;
            Log = Logger;
            // CarryOldConfig runs before the existence check below, so a file it has just created
            // counts as present when _hadConfigFile is set.
            CarryOldConfig();
            _hadConfigFile = File.Exists(Config.ConfigFilePath);
            // EternalLocalization is initialized before the first Range or OneOf call, because
            // those send every description through EternalLocalization.ConfigText.
            EternalLocalization.Initialize(Config);
            BibleReaderUI.Init(Config);
            BibleItem.Init(Config);
            // These renames run before any Bind of the target keys and before
            // OrganizeConfigByFeature. Keys renamed inside [Stones] here are then bound there by
            // CorruptedStones.
            RenameSection("DrepaTotems", "Stones");
            // This and the following RenameKey calls act on orphans only. Each must come before
            // the Bind of its new key name, wherever in Awake or in a feature's Init that Bind
            // happens.
            RenameKey("EarlyStaffs", "SummoningStaffRecipe", "SkullSummonerRecipe");
            // These renames inside [Stones] run after [DrepaTotems] has been merged into it, so a
            // key coming from either section ends up with the new name.
            RenameKey("Stones", "TotemDrops", "StoneDrops");
            RenameKey("Stones", "PovRollsTotem", "PovRollsStone");
            // DivineStones.Settings supplies from/to key pairs for [Thor]. It is read here, well
            // before DivineStones.Init runs further down.
            foreach (ValueTuple<string, string> setting in DivineStones.Settings) RenameKey("Thor", setting.Item1, setting.Item2);
            // Keys that OrganizeConfigByFeature would merge into a key another feature binds get
            // their own name first.
            RenameKey("RunFatigue", "Enabled", "RunFatigueEnabled");
            // Several merged sections each have a key called Enabled. Renaming them first keeps
            // them from colliding in the target section, where only the first value to arrive
            // would survive.
            RenameKey("LootFilter", "Enabled", "LootFilterEnabled");
            RenameKey("LootScaling", "Enabled", "LootScalingEnabled");
            RenameKey("LootProgression", "Enabled", "LootProgressionEnabled");
            RenameKey("StackSizes", "Mode", "StackSizesMode");
            RenameKey("AutoEquip", "Enabled", "AutoEquipEnabled");
            // Trace: [CaveTimer] Enabled becomes [CaveTimer] CaveTimerEnabled here.
            // OrganizeConfigByFeature then moves it to [Cave] CaveTimerEnabled, which is exactly
            // the key the CaveTimer Bind below reads.
            RenameKey("CaveTimer", "Enabled", "CaveTimerEnabled");
            RenameKey("ThunderPouch", "Enabled", "ThunderPouchEnabled");
            RenameKey("ArchNemesis", "Enabled", "ArchEnabled");
            RenameKey("ArchNemesis", "DelayDays", "ArchDelayDays");
            // CorruptedStones binds [Stones] before OrganizeConfigByFeature, so only the keys it
            // does not claim move on to [Thor]. The SettingsRevision steps below read its values.
            CorruptedStones.Init(Config);
            // After this call, every merged section's values sit as orphans under their new
            // section names, ready for the Binds and Init calls that follow.
            OrganizeConfigByFeature();

            // Each Bind takes the matching orphaned value from the file when there is one, and the
            // default otherwise. Binds with a plain string description create their
            // ConfigDescription directly, without the localization step Range and OneOf add.
            Enabled = Config.Bind("General", "Enabled", true, "Master switch. Must match on server and all clients (dungeon layouts come from a shared seed).");
            MinRooms = Config.Bind("Dungeon", "MinRooms", 12, Range("Rooms the generator MUST reach before it accepts a layout. Keep this modest: if it cannot be reached the game retries a few times and then gives up, which leaves a tiny dead-end dungeon. The dungeon still grows toward MaxRooms on its own. If you already have a config file, edit this line.", 1, 2000));
            MaxRooms = Config.Bind("Dungeon", "MaxRooms", 200, Range("Maximum rooms per endless dungeon.", 1, 2000));
            // The clamp to 100 to 1000 comes from Range. Values in the file below 100 are read as
            // 100.
            VanillaCapPercent = Config.Bind("Dungeon", "MostPercentOfVanilla", 125, Range("(4.4.39) An endless dungeon never gets more rooms or a bigger box than this percent of the game's own dungeon of that kind (125 = at most 25% larger). The room and bounds settings below still apply, but only up to this. Big dungeons (100 rooms, 170 m across) held the game at about 10 fps.", 100, 1000));
            ZoneSize = Config.Bind("Dungeon", "HorizontalBounds", 600f, Range("Width/depth of the box an endless dungeon may grow in (vanilla 64).", 64f, 4000f));
            ZoneHeight = Config.Bind("Dungeon", "VerticalBounds", 400f, Range("Height of that box. Keep it generous: cave dungeons sit well below their entrance, so a short box cuts the dungeon off after a few rooms. It is never made smaller than the game's own box for that dungeon.", 64f, 1500f));
            MapEnabled = Config.Bind("DungeonMap", "Enabled", true, "Show the Eternal dungeon map only in Eternal brarevia and Eternal cave dungeons. Vanilla Valheim and Path of Valheiman dungeons use their own maps and settings.");
            MapCoverMinimap = Config.Bind("DungeonMap", "CoverMinimap", true, "Start the small dungeon map over the vanilla minimap. The vanilla minimap is hidden only while the dungeon map overlaps it.");
            MapPovMode = Config.Bind("DungeonMap", "PathOfValheimanMode", "Auto", OneOf("How the dungeon map starts when Path of Valheiman is installed. Auto/Beside = start in the bottom-right so Path of Valheiman's map and widgets stay. Cover = start over the minimap. Dragging the map over the vanilla minimap still hides it.", "Auto", "Beside", "Cover"));
            MapOverMinimaps = Config.Bind("DungeonMap", "OverMinimaps", true, "Put the small dungeon map over the vanilla minimap and Path of Valheiman's minimap, a little larger than them, and hide those while it is shown. It then stays put (no Ctrl+drag).");
            OpenCentred = Config.Bind("Window", "OpenWindowsCentred", true, "The Vault, Windows and Settings windows open in the middle of the screen every time, made smaller if needed so they fit. Ctrl + drag still moves them while open. Off: they open where you last dragged them.");
            SettingsWindowOffset = Config.Bind("Window", "SettingsWindowOffset", Vector2.zero, "Where you moved the Settings window to (Ctrl + drag). 0,0 = under its button.");
            MapPlacement = Config.Bind("DungeonMap", "Placement", "BottomRight", OneOf("Where the small dungeon map sits. BottomRight = the bottom-right corner, lifted BottomLift off the bottom (the minimap stays). OverMinimap = over the vanilla and Path of Valheiman minimaps (OverMinimaps). Free = where you Ctrl+drag it.", "BottomRight", "OverMinimap", "Free"));
            MapBottomLift = Config.Bind("DungeonMap", "BottomLift", 0.18f, Range("With Placement BottomRight: how far above the bottom of the screen, as a share of the screen height (0.18 = about two inches on a 24 inch screen).", 0f, 0.8f));
            MapOverMinimapScale = Config.Bind("DungeonMap", "OverMinimapScale", 1.15f, Range("How much larger than the minimap the dungeon map is in that mode.", 1f, 2f));
            MapOverlayOpacity = Config.Bind("DungeonMap", "OverlayOpacity", 0.85f, Range("How visible the big overlay map (ToggleKey) is. Also in the Map settings window by the inventory.", 0.1f, 1f));
            MapOverlayMargin = Config.Bind("DungeonMap", "OverlayMargin", 0.1f, Range("Space left round the big overlay map, as a share of the screen's height (0.1 = a tenth on every side). The overlay is a rectangle the shape of the screen.", 0.02f, 0.3f));
            MapDetailMeters = Config.Bind("DungeonMap", "DetailMeters", 90f, Range("Chests appear on both dungeon maps once you zoom in to this many metres across or closer (gold = loot inside, grey = empty).", 20f, 600f));
            MapVanillaDungeons = Config.Bind("DungeonMap", "VanillaDungeons", false, "Legacy compatibility option. Off by default: Eternal shows its map only in Eternal brarevia and Eternal cave dungeons. Vanilla Valheim and Path of Valheiman dungeons keep their own maps and settings.");
            MapWithPov = Config.Bind("DungeonMap", "WithPathOfValheiman", "BrareVia", OneOf("When Path of Valheiman is installed (it has a dungeon map of its own): BrareVia = show this mod's maps and hide Path of Valheiman's minimap while they are shown. PathOfValheiman = hide this mod's maps in dungeons and leave Path of Valheiman's map alone.", "BrareVia", "PathOfValheiman"));
            MapSettingsButton = Config.Bind("DungeonMap", "SettingsButton", "Always", OneOf("Where the 'Map settings' button (below the inventory, at its right) is shown while the inventory is open: Always, InDungeons (only inside brarevia) or Off. Every map setting is also here in the config file.", "Always", "InDungeons", "Off"));
            MapPosition = Config.Bind("DungeonMap", "Position", new Vector2(9999f, 9999f), "Saved small-map position in screen units (9999,9999 = default until you drag it).");
            MapDragKey = Config.Bind("DungeonMap", "DragKey", KeyCode.LeftControl, "Hold this key and left-drag the small dungeon map to move it. Drag the corner grip to resize. Drag the side bar to change how visible it is.");
            MapOpacity = Config.Bind("DungeonMap", "Opacity", 0.92f, Range("How visible the dungeon map is. 1 = solid, lower = more see-through. Saved when you drag the side bar.", 0.05f, 1f));
            MapKey = Config.Bind("DungeonMap", "ToggleKey", KeyCode.N, "Press this inside a dungeon to switch between the small map and a big one.");
            MapRotate = Config.Bind("DungeonMap", "RotateWithCamera", false, "The small dungeon map turns as you turn, so the way you look is always up. Off (default): north is always up. The big map (the toggle key) always keeps north up.");
            MapExploreRadius = Config.Bind("DungeonMap", "ExploreRadius", 14f, Range("How close you must get to a room, in metres, for it to appear on the map.", 3f, 60f));
            MapViewMeters = Config.Bind("DungeonMap", "ViewMeters", 55f, Range("How much of the dungeon the small map shows, in metres across, centred on you. Smaller = more zoomed in. 0 shows the whole dungeon.", 0f, 600f));
            MapLargeViewMeters = Config.Bind("DungeonMap", "LargeViewMeters", 0f, Range("The same for the big map (toggle key). 0 shows the whole dungeon, which is what you want from the big map.", 0f, 600f));
            MapSmallSize = Config.Bind("DungeonMap", "SmallSize", 210f, Range("Pixel size of the small map panel (width and height). Larger = easier to read.", 200f, 700f));
            MapTrail = Config.Bind("DungeonMap", "ShowTrail", true, "Draw a fading trail of where you have walked so you can see the way back.");
            MapTrailLength = Config.Bind("DungeonMap", "TrailLength", 80, Range("How many recent positions the trail keeps.", 10, 300));
            MapRevealAll = Config.Bind("DungeonMap", "RevealAll", false, "Show every room from the start (handy for testing).");
            MapShowCreatures = Config.Bind("DungeonMap", "ShowCreatures", true, "Draw living creatures on the dungeon map. Moving ones are brighter and follow their position.");
            // Bound on a separate ConfigFile whose SaveOnConfigSet is off and whose constructor
            // does not save. The entry exists for code that reads MapRuneFrame, but it never
            // appears in Eternal.cfg, and unused.cfg is written only if something calls Save on
            // that file.
            MapRuneFrame = new ConfigFile(Path.Combine(EternalPaths.Dir, "unused.cfg"), false) { SaveOnConfigSet = false }.Bind("DungeonMap", "RuneFrame", false, "(removed: the rune frame is gone)");
            EntryScreenEnabled = Config.Bind("DungeonMap", "EntryScreen", true, "Fade to black with a short message when Odin or the Stone of Sveigoir sends you into a dungeon (like the vanilla loading screen), until you are standing inside. Your own setting; it is never taken from the host.");
            StageMessages = Config.Bind("Debug", "StageMessages", true, "Show a small message for each step of the trip into an endless dungeon (1/4 ... 4/4), so a failure shows where it stopped.");
            LogGeneration = Config.Bind("Debug", "LogGeneration", false, "Log every endless dungeon generation.");
            BossesEnabled = Config.Bind("Bosses", "Enabled", true, "Place elite brutes in the far rooms of each endless dungeon (no vanilla named bosses by default).");
            BossCount = Config.Bind("Bosses", "Count", 5, Range("How many elite brutes per dungeon.", 0, 20));
            BossList = Config.Bind("Bosses", "List", "@BlackForest,@Swamp,@Mountain,@Plains,@Mistlands,@AshLands", "Weak -> strong order: the nearest elite uses the first entry, deeper ones the next. Entries starting with @ are elite slots filled from ElitePools (no vanilla named bosses). If you already have a config file, edit this line (old defaults stay).");
            BossBlacklist = Config.Bind("Bosses", "Blacklist", "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader", "Prefab ids that never spawn in brarevia. Defaults block vanilla bosses.");
            BossLargeRooms = Config.Bind("Bosses", "LargeRooms", true, "Place elites in the biggest rooms (ranked by floor area) instead of just the farthest ones.");
            BossLargeFraction = Config.Bind("Bosses", "LargeRoomFraction", 0.35f, Range("Only the largest share of rooms (0.35 = the biggest 35%) are considered first.", 0.05f, 1f));
            BossMinRoomRadius = Config.Bind("Bosses", "MinRoomRadius", 5f, Range("A room must have at least this much clear space in every direction around its centre, in metres (checked with raycasts).", 1f, 30f));
            NoProgressionDrops = Config.Bind("Bosses", "NoProgressionDrops", true, "Elites in brarevia don't drop the items listed in NoDropItems and don't set the world's boss-defeated key.");
            NoDropItems = Config.Bind("Bosses", "NoDropItems", "HardAntler,CryptKey,Wishbone,DragonTear,YagluthDrop,QueenDrop,FaderDrop,TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,TrophyFader", "Item prefab ids that endless-dungeon elites never drop.");
            BlockBossKeys = Config.Bind("Bosses", "BlockBossKeys", true, "Killing an endless-dungeon elite does NOT set the world's defeated_* key.");
            ElitePools = Config.Bind("Bosses", "ElitePools", "BlackForest:Troll,Greydwarf_Elite;Swamp:Abomination,Draugr_Elite;Mountain:StoneGolem,Fenring;Plains:GoblinBrute,GoblinShaman;Mistlands:SeekerBrute,Gjall;AshLands:Charred_Melee,Charred_Archer;DeepNorth:ElakingMole,JotunWarrior,JotunWitch,Barka", "Biome:Prefab,Prefab;... used by @Biome slots and by elite chance on normal spawns. Unknown prefabs are skipped.");
            BlackForestElites = Config.Bind("Bosses", "BlackForestElites", "Troll,Greydwarf_Elite", "Legacy elite pool for '@BlackForest' if ElitePools has no BlackForest entry.");
            SwampElites = Config.Bind("Bosses", "SwampElites", "Abomination,Draugr_Elite", "Legacy elite pool for '@Swamp' if ElitePools has no Swamp entry.");
            EliteModifierCount = Config.Bind("Bosses", "EliteModifiers", 2, Range("Built-in modifiers per elite brute (Juggernaut +60% health, Swift +25% speed, Hardened physical resist, Warded elemental resist).", 0, 4));
            OtherModsMode = Config.Bind("General", "Mode", "Defer", OneOf("What to do when an ALLOWED creature-modifier mod is installed. Defer = skip our built-in elite modifiers so it can add its own (we still scale levels to difficulty and tell it the difficulty). Stack = apply ours as well. Ignore = no hand-off at all.", "Defer", "Stack", "Ignore"));
            OtherModsAllowed = Config.Bind("General", "Allowed", "org.bepinex.plugins.creaturelevelcontrol,CreatureLevelControl,MidnightsFX.StarLevelSystem,StarLevelSystem", "Mods designed to add creature modifiers (exact plugin GUID or exact plugin name, comma separated). ONLY these get the difficulty hand-off; every other mod's CreatureSpawned handler is ignored. Path of Valheiman is always allowed. The GUIDs here are my best guesses for Creature Level and Loot Control and Star Level System: turn on [Debug] LogAllPlugins to see the real ones and fix this line.");
            LogAllPlugins = Config.Bind("Debug", "LogAllPlugins", false, "At startup, log every loaded plugin's name and GUID (use this to fill in [OtherMods] Allowed).");
            SyncConfig = Config.Bind("Multiplayer", "SyncConfig", true, "On the host / dedicated server: send these settings to every player, who then uses ONLY the host's values while connected (their own config file is never changed). Settings in [Debug], [Hugin] and [Multiplayer] stay local. Does nothing in single player.");
            SkyHeight = Config.Bind("Dungeon", "SkyHeight", 3500f, Range("How far above the portal the dungeon's front door floats, in metres. It only has to be above anything you can reach and below the interior; 3500 is fine.", 1500f, 4500f));
            VanillaGuard = Config.Bind("Dungeon", "VanillaDungeonGuard", 600f, Range("An Eternal dungeon entrance can't open a sky dungeon closer than this to a vanilla dungeon entrance, so the interiors never overlap.", 0f, 3000f));
            VanillaGuardNames = Config.Bind("Dungeon", "VanillaDungeonNames", "Crypt,Cave,Mine,Tunnel,Barrow,Burial,Hall", "Parts of location names that count as vanilla dungeons for the guard above.");
            HuginEnabled = Config.Bind("General", "Enabled", true, "No longer used: Hugin is silent about this mod; Thor tells it all (his window).");
            HuginPickupTrigger = Config.Bind("General", "PickupTrigger", "Any", OneOf("When Hugin explains the portal after you pick things up: Any = the first time you hold ANY portal material (with the default Meadows cost that is almost immediately, since Wood counts); All = once you hold the full cost; Off = only when you place a portal.", "Any", "All", "Off"));
            HuginAlwaysShow = Config.Bind("General", "AlwaysShow", false, "Show the messages every time instead of once per character (useful for testing).");
            PovModifiers = Config.Bind("Bosses", "PovModifiers", true, "Also give elite brutes Path of Valheiman rarity and modifiers, but only while its Addon difficulty / creature rarity is on.");
            PovEliteRarity = Config.Bind("Bosses", "PovEliteRarity", "Rare", OneOf("Path of Valheiman rarity for elites when PovRarityByPower is off.", "Magic", "Rare", "Unique", "Legendary"));
            PovRarityByPower = Config.Bind("Bosses", "PovRarityByPower", true, "Pick the rarity from the entering player's power: Magic when weak, Rare mid, Unique when strong.");
            CorruptedSeal.Init(Config);
            MountainCaves.Init(Config);
            CaveSettings.Init(Config);
            InvRowsScroll = Config.Bind("Window", "ShortenAndScroll", true, "Keep an open chest on the screen: show 5 chest rows and scroll the rest with the mouse wheel. The inventory itself never scrolls.");
            // Deletes from the file every orphan still under [InventoryRows] at this point. Keys
            // that an Init above has already bound in that section would be kept.
            DropOldSection("InventoryRows");
            // These [Thor] keys are dropped only while still orphaned. Any of them a feature has
            // already bound stays in the file.
            foreach (string key in new[] { "Enabled", "DisplayName", "FirstAfterDays", "StayMinutes", "StayUntilYouLeave", "LeaveDistance", "CooldownMinutes", "TransferCost", "FlightCost", "ValkyrieStoneCost", "LokiStoneCost", "ThrudrStoneCost", "BifrostStoneCost", "NornStoneCost", "EnchantCost" })
                DropOldEntry("Thor", key);
            foreach (string key in new[] { "TransmuteGive", "TransmuteGet", "TransmuteFee", "TransmuteGroups" })
                DropOldEntry("Thor", key);
            DropOldEntry("Thor", "AirRollHoldSeconds");
            DropOldEntry("Succession", "OdinsHeirName");
            DropOldEntry("Difficulty", "CountOdinEnchants");
            foreach (string key in new[] { "BlueDetail", "StyleBackToSheet", "AlwaysOn" })
                DropOldEntry("Portals", key);
            DropOldEntry("Menu", "BeyondTextBelowHotbar");
            DropOldEntry("Menu", "TintPanelsBlue");
            DropOldEntry("Stones", "MapIconModel");
            foreach (string key in new[] { "GearWeight", "SkillWeight", "LevelWeight" })
                DropOldEntry("Difficulty", key);
            foreach (string key in new[] { "InventoryVisibleRows", "ChestVisibleRows", "PanelOpacity", "MenuPanelOpacity", "RuneInventory" })
                DropOldEntry("Menu", key);

            FixedTimedDungeons = Config.Bind("Dungeon", "TimedDungeons", "TrollCave,MorgenHole", "Dungeon types (location name starts with) whose creature spawn points bring their creature back on a timer. TrollCave = Troll Cave, MorgenHole = Putrid Hole, PlaceofMystery = Tomb of Lord Reto. Empty = off.");
            FixedRespawnMinutes = Config.Bind("Dungeon", "RespawnMinutes", 2f, Range("Minutes before creatures come back (see WaitMode for when the clock starts).", 0.5f, 60f));
            FixedWaitMode = Config.Bind("Dungeon", "WaitMode", "Dungeon", OneOf("When creatures come back. Dungeon: the RespawnMinutes timer starts only once EVERY creature in the dungeon (bosses too, then each wave) is dead; then every spawn point spawns at once. PerSpawnPoint: each spawn point waits only for its own creatures to die, then spawns again RespawnMinutes later, whatever is alive elsewhere. Off: every RespawnMinutes regardless.", "Dungeon", "PerSpawnPoint", "Off"));
            // StateFlags.TakeOld gives back the stored text for WaitForClear in [FixedDungeons].
            // Only the text false, in any case, turns WaitMode to Off; any other result leaves the
            // value just bound.
            if (string.Equals(StateFlags.TakeOld(Config, "FixedDungeons", "WaitForClear"), "false", StringComparison.OrdinalIgnoreCase))
                FixedWaitMode.Value = "Off";
            FixedCreaturesPerSpawn = Config.Bind("Dungeon", "CreaturesPerSpawn", 1, Range("How many creatures each spawn point makes every time it spawns, the first time and in every wave.", 1, 10));
            FixedMaxAlive = Config.Bind("Dungeon", "MaxAlive", 20, Range("A wave is skipped while this many creatures are still alive in the dungeon.", 1, 200));
            FixedRefillChests = Config.Bind("Dungeon", "RefillChests", true, "In those dungeons, empty chests are filled again when a creature spawns, at most once every RespawnMinutes.");
            TrollCaveMist = Config.Bind("Dungeon", "TrollCaveMist", false, "No longer used: the Troll Cave mist was removed in 4.1.1.");
            TrollCaveMistColor = Config.Bind("Dungeon", "TrollCaveMistColor", "#1F3D14", "Colour of the Troll Cave mist as #RRGGBB (default dark green).");
            TrollCaveMistDensity = Config.Bind("Dungeon", "TrollCaveMistDensity", 1f, Range("How thick the Troll Cave mist is.", 0.1f, 3f));
            FixedBossCount = Config.Bind("Bosses", "FixedInteriorCount", 2, Range("Bosses in the small fixed-interior dungeons (Troll Cave, Putrid Hole, Tomb of Lord Reto). They have no room list, so each boss takes the place of one of the dungeon's own creature spawn points, the farthest from the entrance.", 0, 10));
            FixedBossSpacing = Config.Bind("Bosses", "FixedInteriorSpacing", 25f, Range("Preferred distance in metres between bosses in fixed-interior dungeons (relaxed automatically if the dungeon is too small).", 5f, 200f));
            BossSpacing = Config.Bind("Bosses", "MinSpacing", 60f, Range("Minimum distance in metres between bosses.", 10f, 500f));
            BossLevelPerPower = Config.Bind("Bosses", "LevelPerPower", 5, Range("Boss level = 1 + floor(power * this). Power ~0 for fresh gear, ~1 for endgame.", 0, 20));
            BossMaxLevel = Config.Bind("Bosses", "MaxLevel", 7, Range("Cap on boss level (2 = one star).", 1, 20));
            // This and the other Loot descriptions built with new ConfigDescription carry no
            // acceptable-value rule and skip EternalLocalization.ConfigText.
            LootGateEnabled = Config.Bind("Loot", "Enabled", true, new ConfigDescription("DEFAULT: ON. Controls Eternal's older boss-key loot steering for Endless Dungeon PoV rolls. The separate Limit loot to current + next biome setting is an additional strict final ceiling for creature and chest gear; turning this switch OFF does not turn that ceiling off. PoV's own source/chance/recipe settings remain independent."));
            LootGateKeys = Config.Bind("Loot", "BiomeKeys", "Meadows:defeated_eikthyr;BlackForest:defeated_gdking;Swamp:defeated_bonemass;Mountain:defeated_dragon;Plains:defeated_goblinking;Mistlands:defeated_queen;AshLands:defeated_fader;DeepNorth:defeated_frozenking", "Biome:globalKey;... in progression order. These keys drive both the two-biome progression limit and legacy LootGate modes. Leave a key empty to make that biome always available (e.g. 'Meadows:'). Check your world's keys with the 'listkeys' console command.");
            LootProgressionEnabled = Config.Bind("Loot", "LootProgressionEnabled", true, new ConfigDescription("DEFAULT: ON. Limits creature drops AND chest contents to equipment/special loot from the highest boss-key biome achieved and the next biome. Earlier-biome crafting materials and trophies remain allowed; required boss keys and progression items are protected. With Path of Valheiman installed, PoV still controls its own loot categories, sources, chances and recipe/visit gates; Eternal adds this separate progression ceiling after PoV's own roll. Without PoV, Eternal applies the ceiling to vanilla creature and chest loot. Conflict note: PoV's own biome/recipe gates may be stricter, so an item allowed by this setting can still be blocked by PoV. Turn OFF to remove only Eternal's two-biome ceiling; it does not disable PoV's own filters."));
            LootBiomeMode = Config.Bind("Loot", "Mode", "NextBiome", OneOf("DEFAULT: NextBiome. Used only when Limit loot to current + next biome is OFF. NextBiome = first biome whose boss is not defeated yet. RandomUnlocked = a random biome whose boss IS defeated. Theme = the dungeon's own biome if its boss is defeated, else RandomUnlocked. The two-biome progression limit overrides these legacy modes while it is ON.", "NextBiome", "RandomUnlocked", "Theme"));
            LootNextBiomeSpread = Config.Bind("Loot", "NextBiomeSpread", 0f, Range("DEFAULT: 0. NextBiome mode only, and only while the separate two-biome progression limit is OFF: chance (0-1) that a roll instead draws from an already-defeated biome. Ignored by the strict two-biome limit.", 0f, 1f));
            LootNewerBiomeBias = Config.Bind("Loot", "NewerBiomeBias", 1f, Range("DEFAULT: 1. Each later biome weighs this much more than the previous one when Eternal chooses a random reachable biome. Used by the legacy RandomUnlocked loot mode and Eternal's cave biome selection. It does not widen the separate two-biome creature/chest gear ceiling.", 0f, 10f));
            LootScaling = Config.Bind("Loot", "LootScalingEnabled", true, new ConfigDescription("DEFAULT: ON. Adds bonus PoV rolls and item modifiers based on boss keys and player power. It does not disable or bypass the separate two-biome progression ceiling: creature and chest gear still cannot come from beyond the next biome while Limit loot to current + next biome is ON. PoV's own loot source/chance/recipe gates remain in control."));
            LootRollsPerKey = Config.Bind("Loot", "RollsPerKey", 0.15f, Range("Extra bonus rolls per kill for each boss key in BiomeKeys that is set (all eight: 8 x this). Fractions are a chance.", 0f, 2f));
            LootRollsPerPower = Config.Bind("Loot", "RollsPerPower", 1f, Range("Extra bonus rolls per kill at power 1.0 (endgame gear); in proportion below that.", 0f, 10f));
            LootMaxExtraRolls = Config.Bind("Loot", "MaxExtraRolls", 4f, Range("Cap on the extra rolls loot scaling adds to one kill (keys and power together).", 0f, 20f));
            LootModsPerPower = Config.Bind("Loot", "ModsPerPower", 0.25f, Range("Added to the share of item modifiers on a kill's loot at power 1.0 (0 to 1 in total), plus a little for each boss key.", 0f, 1f));
            LootBiomeStepPerPower = Config.Bind("Loot", "BiomeStepPerPower", 0.5f, Range("DEFAULT: 0.5. Legacy loot-scaling biome step, used with the older Loot Gate selection. The strict two-biome progression limit still rejects anything outside the current and next biome.", 0f, 1f));
            LootMaxAhead = Config.Bind("Loot", "MaxAhead", 1, Range("DEFAULT: 1. Legacy Loot Scaling look-ahead. The strict two-biome progression limit remains the final ceiling and does not allow loot beyond the next biome.", 0, 3));
            LootThemeBiomes = Config.Bind("Loot", "ThemeBiomes", "TrollCave:BlackForest,ForestCrypt:BlackForest,SunkenCrypt:Swamp,Cave:Mountain,DvergrTown:Mistlands,MorgenHole:AshLands,PlaceofMystery:AshLands,TheHole:DeepNorth,MorkBorg:DeepNorth,Hole:DeepNorth", "Fragment of the dungeon generator's object name (or location name) : biome, used by Theme loot mode and Eternal dungeon theming/OneBiomePerDungeon. Theme loot mode is used only when the strict two-biome progression limit is OFF; dungeon theming still uses this mapping. Generator objects are named like DG_ForestCrypt, DG_SunkenCrypt, DG_Cave. First match wins, so keep TrollCave before Cave. Putrid Hole (MorgenHole) and Tomb of Lord Reto (PlaceofMystery) use AshLands. DeepNorth is used for Winding Tunnels (TheHole01) and Mörkhalla (MorkBorg). If you already have a config file, edit this line.");
            ArmorRef = Config.Bind("Difficulty", "ArmorReference", 120f, Range("Total armour that counts as 'endgame' (1.0).", 1f, 1000f));
            WeaponRef = Config.Bind("Difficulty", "WeaponDamageReference", 120f, Range("Equipped weapon total damage that counts as 'endgame' (1.0).", 1f, 1000f));
            ItemLevelRef = Config.Bind("Difficulty", "PovItemLevelReference", 100f, Range("Path of Valheiman item level that counts as maxed. Tune to your Path of Valheiman settings.", 1f, 1000f));
            PovMaxLevel = Config.Bind("Difficulty", "PovMaxLevel", 100, Range("Path of Valheiman character level that counts as maxed.", 1, 1000));
            OffenseWeight = Config.Bind("Difficulty", "OffenseWeight", 0.3f, Range("Power: how much your damage counts (the equipped weapon's damage with skill-tree damage perks, and your skill with it). ", 0f, 1f));
            DefenseWeight = Config.Bind("Difficulty", "DefenseWeight", 0.25f, Range("Power: how much your armour counts.", 0f, 1f));
            VitalityWeight = Config.Bind("Difficulty", "VitalityWeight", 0.2f, Range("Power: how much your maximum health, stamina and eitr count (food included, smoothed over about a minute).", 0f, 1f));
            CapScaling = Config.Bind("Difficulty", "CapScaling", true, "The automatic scaling (your power, Scale, AutoScale and Eternal level) may only make creatures a little stronger than the world's own difficulty (the game's Combat setting and Path of Valheiman's addon difficulty) already does, by at most ScalingBudget. That caps the stars power can give, the smooth health and damage bonuses and the extra damage a hit gets from your toughness. Off = the old behaviour, with no cap.");
            PovAddonStep = Config.Bind("Difficulty", "PovAddonStep", 0.1f, Range("Path of Valheiman's addon difficulty adds modifiers to creatures: when it is on, this is added to the world factor on top of its preset (0 = nothing).", 0f, 1f));
            ScalingBudget = Config.Bind("Difficulty", "ScalingBudget", 0.12f, Range("CapScaling: the most the automatic scaling adds, as extra total difficulty (0.12 = about 12% harder, shared between the creature's health and its damage so that together they come to 12%). A star is far bigger than this (in the base game +50% damage and +100% health), so with a budget under about 2 power gives no stars at all and works only through these small bonuses. Raise it to allow more.", 0f, 10f));
            EternalLevelWeight = Config.Bind("Difficulty", "EternalLevelWeight", 0.1f, Range("Power: with Path of Valheiman installed, its level fills the level slot and your Eternal level counts as one more part on top, so power keeps rising as you level Eternal. This is the most it can add (0.10 = +0.10 power at the Eternal level set by [EternalSkillTree] DifficultyMaxLevel). It adds on top, so it never lowers your power. 0 = Eternal level does not count with Path of Valheiman. Without Path of Valheiman your Eternal level already counts through ProgressionWeight, so this does nothing there.", 0f, 1f));
            ProgressionWeight = Config.Bind("Difficulty", "ProgressionWeight", 0.25f, Range("Power: how much your level (Path of Valheiman's or Eternal's) and the bosses you have defeated count.", 0f, 1f));
            HealthRef = Config.Bind("Difficulty", "HealthReference", 250f, Range("Maximum health that counts as 'endgame' (1.0).", 10f, 5000f));
            StaminaRef = Config.Bind("Difficulty", "StaminaReference", 200f, Range("Maximum stamina that counts as 'endgame' (1.0).", 10f, 5000f));
            EitrRef = Config.Bind("Difficulty", "EitrReference", 100f, Range("Maximum eitr that counts as 'endgame' (1.0). Not counted while you have none.", 10f, 5000f));
            AutoMaxLevel = Config.Bind("Difficulty", "AutoMaxLevel", true, "The most stars a creature can get follows your power (about 2 + power x 3), and never goes above MaxLevel. Off = only MaxLevel.");
            CapFromKills = Config.Bind("Difficulty", "CapFromKills", true, "The level ceiling's two numbers follow what you have been killing: its starting level is the level you typically kill (the middle of your last 30 real kills) + 1, and its climb with power is steeper the more of those kills you won while healthy (1.5 to 4.5 per point of power). Off = a fixed 2 + power x 3. With no kills yet it is 2 + power x 3.");
            CreatureHealthScale = Config.Bind("Difficulty", "HealthPerOffense", 0.4f, Range("Creatures also get a smooth health bonus from your offense score: +this at offense 1.0 (0.4 = +40%), on top of their stars. 0 = off.", 0f, 2f));
            CreatureDamageScale = Config.Bind("Difficulty", "DamagePerDefense", 0.4f, Range("Creatures also hit harder by your defense score: +this at defense 1.0 (0.4 = +40%). 0 = off.", 0f, 2f));
            AutoScale = Config.Bind("Difficulty", "AutoScale", true, "Scale adjusts itself, per character: a little lower after you die or nearly die, a little higher as you win fights easily. It starts at Scale and stays between AutoScaleMin and AutoScaleMax. Off = Scale is fixed.");
            RiftScale = Config.Bind("Difficulty", "RiftScale", 0.3f, Range("Scale is raised by this much at Rift level 100, in proportion to the highest Rift level you have cleared in a Timed Cave (Rift level 50 = half of it). It comes on top of Scale, also with AutoScale. 0 = off.", 0f, 1f));
            AutoScaleMin = Config.Bind("Difficulty", "AutoScaleMin", 0.4f, Range("The lowest Scale can drift to.", 0.1f, 2f));
            AutoScaleMax = Config.Bind("Difficulty", "AutoScaleMax", 1f, Range("The highest Scale can drift to.", 0.1f, 2f));
            MeasuredDamage = Config.Bind("Difficulty", "MeasuredDamage", true, "A creature's hit on you is judged by what it really does: its damage after your armour against your maximum health. A hit that would kill you in fewer than HitsToKill hits is cut (never below 60%); a hit that would take more than 3 x HitsToKill is raised a little (never above 140%). Replaces the armour-based DamagePerDefense bonus while on.");
            HitsToKill = Config.Bind("Difficulty", "HitsToKill", 8f, Range("MeasuredDamage: about this many hits from a creature should be needed to kill you from full health. Higher = gentler.", 2f, 40f));
            MeasuredHealth = Config.Bind("Difficulty", "MeasuredHealth", true, "A new creature's health follows the damage you really deal: your recent damage per second (last 30 s, at least 5 hits) x FightSeconds (0.8x to 1.6x its normal health). Without recent fights, the HealthPerOffense bonus is used instead.");
            FightSeconds = Config.Bind("Difficulty", "FightSeconds", 12f, Range("MeasuredHealth: a typical creature should take about this many seconds to kill at your recent damage per second.", 3f, 60f));
            DensityFromDanger = Config.Bind("Difficulty", "DensityFromDanger", true, "How many creatures a room holds follows how hard they are: each room has a danger budget (DensityBudget per creature it would normally hold). Weak creatures (Greydwarf, Skeleton) fill it with more of them, a strong one (Troll, an elite) takes most of it alone, so the room holds fewer. Cave dungeon rooms (boss rooms keep their number), and extra copies of weak creatures in timed dungeons. Off = the old fixed numbers.");
            DensityFromPov = Config.Bind("Difficulty", "DensityFromPov", true, "DensityFromDanger: Path of Valheiman's \"Creature density\" ([8. World creatures], 1 = vanilla, its default 1.2) multiplies the room budget and the most creatures per room. The log line 'Density:' shows the value read. Path of Valheiman not installed = no change.");
            CaveTimer = Config.Bind("Cave", "CaveTimerEnabled", true, "Some caves (see Chance) are built with their own random time limit, which starts when you walk in. Warnings at 5 minutes, 1 minute and 10 seconds; when it runs out the cave collapses and you are put back where you went in. Bigger caves (more rooms) get longer limits.");
            CaveTimerChance = Config.Bind("Cave", "Chance", 0.35f, Range("Chance (0 to 1) that a cave has a time limit at all. The rest are untimed. Decided when the cave is built.", 0f, 1f));
            KallChoice = Config.Bind("Thor", "KallChoice", true, "After you have beaten Kall Fimbulbringer (the last boss, in the Deep North), Thor lets you pick the dungeon yourself instead of choosing one at random: every dungeon on the BrareVia list, plus Cave Dungeon and Timed Cave (a cave that always has a time limit). Before that the dungeon is picked at random.");
            KallKeys = Config.Bind("Thor", "KallKeys", "defeated_frozenking,defeated_kall", "The world key(s) set when Kall Fimbulbringer is beaten; any one of them counts. The first is what Path of Valheiman calls its eighth boss key; if your game uses another name, put it here (the game console command listkeys shows the keys your world has).");
            RiftLoot = Config.Bind("SkillTree", "RiftLoot", true, "In a Timed Cave, the higher the Rift level, the better Path of Valheiman's drops: every creature that dies there gets extra Path of Valheiman loot rolls (RiftLootRolls at Rift level 100, in proportion to the level), rolled as if it were a creature of more stars, so unique and legendary gear and gems come more often, with more item modifiers. Needs BonusLoot and Path of Valheiman. Path of Valheiman chooses what an item is, so these are better rolls of its normal loot, not chosen items.");
            RiftSmelted = Config.Bind("SkillTree", "RiftSmelted", true, "In a Timed Cave, Path of Valheiman's ores that drop (from creatures, or mined there) come as the metal they smelt into, 1:1, with no smelter needed. Needs Path of Valheiman.");
            RiftSmeltedMap = Config.Bind("SkillTree", "RiftSmeltedMap", "PT_OreHotIron:PT_AlloyEmberSteel, PT_OreFrostIron:PT_AlloyRimeSteel, PT_OreThunderCopper:PT_AlloyThunderCopper, PT_OreBogScrap:PT_AlloyBogBronze, PT_OreBarrowSilver:PT_AlloyBarrowSilver, PT_OreScarletTin:PT_AlloyWarSteel, PT_OreArrowCopper:PT_AlloyFlyingRune, PT_OreWhisperSilver:PT_AlloyWhisperSilver, PT_OreHeavyTin:PT_AlloyBastion, PT_OreRunebearingCopper:PT_AlloyAncestral, PT_OreWindTin:PT_AlloyWayfarer", "RiftSmelted: ore:metal pairs, comma separated (the pairs are the ones Path of Valheiman's smelter uses). Add or remove pairs as you like.");
            RiftLootRolls = Config.Bind("SkillTree", "RiftLootRolls", 1.5f, Range("RiftLoot: extra rolls per normal creature at Rift level 100 (Rift level 50 = half). Elites get twice as many, bosses the BossRollMultiplier.", 0f, 10f));
            RiftLootMaxRolls = Config.Bind("SkillTree", "RiftLootMaxRolls", 8f, Range("RiftLoot: the most extra rolls one creature can give.", 1f, 30f));
            CaveScaleFromRun = Config.Bind("Cave", "ScaleFromRun", true, "In a cave with a time limit, how you did sets your difficulty Scale when the run ends (time ran out or you left; a death has its own penalty): kills per minute against TargetKillsPerMinute, less the time you stood idle (no hit dealt or taken for IdleSeconds). A fast, busy run makes Scale a little harder (up to +0.06), a slow or idle one easier (down to -0.05). Needs [Difficulty] AutoScale.");
            CaveTargetKills = Config.Bind("Cave", "TargetKillsPerMinute", 1f, Range("ScaleFromRun: kills per minute that count as an average run.", 0.2f, 10f));
            CaveIdleSeconds = Config.Bind("Cave", "IdleSeconds", 8f, Range("ScaleFromRun: a gap of more than this many seconds without a hit dealt or taken counts as idle time (only the part over this).", 2f, 60f));
            CaveMinMinutes = Config.Bind("Cave", "MinMinutes", 10f, Range("Shortest time limit of a cave (for an average-sized one).", 1f, 120f));
            CaveMaxMinutes = Config.Bind("Cave", "MaxMinutes", 25f, Range("Longest time limit of a cave (for an average-sized one).", 1f, 120f));
            DensityBudget = Config.Bind("Difficulty", "DensityBudget", 1f, Range("DensityFromDanger: danger per creature a room would normally hold. A creature's danger is its health (with stars) / 150, so a Greydwarf is about 0.5 and a Troll about 4. Higher = more crowded rooms.", 0.3f, 4f));
            DensityMaxPerRoom = Config.Bind("Difficulty", "DensityMaxPerRoom", 6, Range("DensityFromDanger: the most creatures one room (or one spawn) can hold.", 1, 12));
            AutoCaveEliteDamage = Config.Bind("Difficulty", "AutoCaveEliteDamage", true, "A cave elite's hit on you is cut when it would kill you much faster than you can kill it (see EliteTimeToDie). Never below 40% of the hit, and never raised.");
            EliteTimeToDie = Config.Bind("Difficulty", "EliteTimeToDie", 3f, Range("Cave elites should take about this many times longer to kill you than you take to kill them. Higher = gentler elites.", 1f, 20f));
            PowerScaling = Config.Bind("Difficulty", "PowerScalingOn", false, "ON: enemies scale to YOUR power (gear, skill, Path of Valheiman level and the world's difficulty): the creatures and stars in brarevia, bosses, corrupted stone waves and the creatures of the normal (vanilla) world, which get more stars as you grow stronger. OFF: nothing scales to you. Every one of them uses one fixed difficulty (FallbackPower), whatever you wear, and the vanilla world's creatures are left as the game made them. Also in Dungeon settings (Power scaling).");
            FallbackPower = Config.Bind("Difficulty", "FallbackPower", 0.25f, Range("Power used when a player's gear can't be read, and the fixed power used for everything while PowerScaling is off.", 0f, 1.5f));
            FollowWorldDifficulty = Config.Bind("Difficulty", "FollowWorldDifficulty", true, "Read the world's difficulty first: the vanilla world modifiers (Combat: enemy damage, player damage, enemy level-up rate) and Path of Valheiman's addon difficulty preset. A harder world raises the power score (tougher dungeons), an easier one lowers it. The log shows what was read: 'Difficulty: world ..., Path of Valheiman ...; power x...'.");
            IncludeModDifficulty = Config.Bind("Difficulty", "IncludeModDifficulty", true, "Also read the difficulty setting of Creature Level and Loot Control and Star Level System when they are installed (as Path of Valheiman's addon preset is), and include it in the world factor.");
            WorldDifficultyWeight = Config.Bind("Difficulty", "WorldDifficultyWeight", 1f, Range("How much of the world's difficulty is passed on to the dungeons (1 = all of it, 0.5 = half).", 0f, 1f));
            SameFaction = Config.Bind("Difficulty", "SameFaction", true, "Every creature inside an endless dungeon (room monsters, elites and bosses) joins one faction, so they never fight each other and all treat you and your tamed animals as the enemy. Creatures outside the dungeon are untouched.");
            DungeonFactionName = Config.Bind("Difficulty", "Faction", "Demon", "Which faction they join: Demon, Undead, ForestMonsters, MountainMonsters, PlainsMonsters, MistlandsMonsters, SeaMonsters, AnimalsVeg or Boss. Players and PlayerSpawned are refused (they would be friendly).");
            BlockOutsideSpawns = Config.Bind("Difficulty", "BlockOutsideSpawns", true, "While you are inside an endless dungeon, the game's normal world spawner is paused. The dungeon floats above the portal, so without this it keeps spawning overworld creatures on the ground around the portal, and they are waiting there when you come out.");
            SpawnScaling = Config.Bind("Difficulty", "GearBasedSpawns", true, "Inside brarevia, room spawners produce creatures chosen by the nearest player's gear/skill/level.");
            OneBiomePerDungeon = Config.Bind("Difficulty", "OneBiomePerDungeon", true, "When true, each endless dungeon only spawns creatures that belong to its own theme biome (Forest Crypt → BlackForest, Sunken Crypt → Swamp, Cave → Mountain, etc.). The power-based tier is still used, but only creatures matching that biome are picked from the tier. If a tier has no matching creatures, the full tier is used as fallback. When false, any creature from the tier can appear regardless of the dungeon's theme.");
            DungeonCreatures = Config.Bind("Difficulty", "DungeonCreatures", DefaultDungeonCreatures, "Exactly which creatures each dungeon type has: Location:Prefab,Prefab;... The location is matched by how its name starts (Crypt = Forest Crypt, SunkenCrypt = Sunken Crypt, MountainCave = Frost Cave, Mistlands_Dvergr = Infested Mine, ...). Room spawners and spawner piles only make these, and with RemoveOtherCreatures on, any other creature found inside is removed. Default: Troll Cave = Trolls only; Sunken Crypt = Draugr and Oozers only. A dungeon with no entry falls back to OneBiomePerDungeon.");
            DungeonElites = Config.Bind("Difficulty", "DungeonElites", DefaultDungeonElites, "Elite upgrades on normal spawns AND the bosses in the far rooms, per dungeon type (same format as DungeonCreatures). A dungeon with no entry here uses [Bosses] ElitePools.");
            // The default list is restored only on an exact string match with OldDungeonCreatures.
            // A value that was edited in any way is kept as the user wrote it.
            if (DungeonCreatures.Value == OldDungeonCreatures) DungeonCreatures.Value = DefaultDungeonCreatures;
            // The filter runs on every start, not just once, so a ShadowPerson name added to the
            // setting by hand is removed again at the next launch.
            DungeonCreatures.Value = RemoveBrokenShadowPerson(DungeonCreatures.Value);
            if (DungeonElites.Value == OldDungeonElites) DungeonElites.Value = DefaultDungeonElites;
            DungeonElites.Value = RemoveBrokenShadowPerson(DungeonElites.Value);
            RemoveOtherCreatures = Config.Bind("Difficulty", "RemoveOtherCreatures", true, "Remove any creature inside an endless dungeon that is not on that dungeon's DungeonCreatures or DungeonElites list (the game's own Ghosts, Rats, Leeches, Greydwarfs, ...). Tamed and summoned creatures are never removed.");
            NoCrafting = Config.Bind("Difficulty", "NoCraftingInside", true, "No crafting or upgrading inside an endless dungeon, and no crafting stations can be built there.");
            // Entries are minPower:Prefab,... The filter below also splits on the colon, but a
            // number such as 0.35 never starts with ShadowPerson and is kept.
            SpawnTiers = Config.Bind("Difficulty", "Tiers", "0:Greyling,Greydwarf,Skeleton;0.2:Greydwarf_Elite,Skeleton,Draugr;0.35:Troll,Draugr_Elite,Wolf;0.5:StoneGolem,Wolf,Fenring;0.65:Fenring_Cultist,Ulv,Troll;0.8:Seeker,SeekerBrute,Fenring_Cultist;1.0:Charred_Melee,Charred_Archer,SeekerBrute;1.1:Elaking,ElakingLantern,ElakingMole,Greydwarf_Frozen,JotunWitch,JotunWarrior,BlobMork", "minPower:Prefab,Prefab;minPower:Prefab,... The highest tier at or below the player's power is used. Unknown prefabs are skipped. Deep North creatures are in the 1.1 tier so OneBiomePerDungeon can pick them.");
            SpawnTiers.Value = RemoveBrokenShadowPerson(SpawnTiers.Value);
            CreatureLevelPerPower = Config.Bind("Difficulty", "LevelPerPower", 4, Range("Creature level = 1 + floor(power * this). Higher = more stars.", 0, 20));
            MaxCreatureLevel = Config.Bind("Difficulty", "MaxLevel", 7, Range("Cap on spawned creature level (stars).", 1, 20));
            EliteChance = Config.Bind("Difficulty", "EliteChance", 0.25f, Range("Chance (0–1) that a normal dungeon spawn is upgraded to an elite from ElitePools (same biome) and gets elite modifiers.", 0f, 1f));
            ExtraStar = Config.Bind("Difficulty", "ExtraStar", false, "Give every dungeon creature one more star on top of what the power score gives (this was always on before 3.8.0).");
            DifficultyScale = Config.Bind("Difficulty", "Scale", 0.6f, Range("Overall difficulty: the power score is multiplied by this before it picks creatures, stars, bosses and corrupted stone waves. 1 = as before 3.8.0, lower = easier, higher = harder.", 0.1f, 2f));

            // A one-shot flag kept in the config. Once it is true, the block below never runs
            // again, even if Scale is later set back to 0.8 by hand.
            ConfigEntry<bool> scaleLowered = StateFlags.Get(Config, "Difficulty", "ScaleLoweredOnce", "Set once when Scale 0.8 (the old default) was lowered to 0.6 (3.30.74). Leave it as it is.");
            if (!scaleLowered.Value)
            {
                // Compared within 0.001 because a float read from the file may not equal the
                // literal exactly. Both 0.8 and 0.3 map to 0.6; any other value is left alone.
                if (Mathf.Abs(DifficultyScale.Value - 0.8f) < 0.001f || Mathf.Abs(DifficultyScale.Value - 0.3f) < 0.001f)
                {
                    DifficultyScale.Value = 0.6f;
                    Log.LogInfo("Settings updated: [Difficulty] Scale -> 0.6 (auto difficulty scaled back).");
                }
                // The flag is set whether or not Scale changed, so a custom value is checked once
                // and then never touched.
                scaleLowered.Value = true;
            }
            // Every step from here on compares against this number, so the steps must keep
            // increasing and each must raise it to its own value.
            SettingsRevision = StateFlags.GetInt(Config, "Difficulty", "SettingsRevision", "Used by the mod to update old default values once. Leave it as it is.");
            if (SettingsRevision.Value < 1)
            {
                // Step 1 changes each setting only while it still holds the value the step looks
                // for. Other values, and files already at revision 1, are untouched.
                if (CreatureLevelPerPower.Value == 6) CreatureLevelPerPower.Value = 4;
                if (Mathf.Abs(EliteChance.Value - 0.35f) < 0.001f) EliteChance.Value = 0.25f;
                SettingsRevision.Value = 1;
                Log.LogInfo("Settings updated to 3.8.0 defaults: [Spawns] LevelPerPower 4, EliteChance 0.25 (where they were still at the old default).");
            }
            if (SettingsRevision.Value < 2)
            {
                // Step 2 reads CorruptedStones entries, so it depends on CorruptedStones.Init
                // having bound them earlier in Awake. BiomeLoot is reset to its DefaultValue only
                // on an exact match with the long string.
                if (Mathf.Abs(CorruptedStones.NormalLootChance.Value - 0.5f) < 0.001f) CorruptedStones.NormalLootChance.Value = 0.15f;
                if (CorruptedStones.BiomeLoot.Value == "Meadows:Flint:2-5,Feathers:2-5,LeatherScraps:2-4,DeerHide:1-3,Resin:3-6;BlackForest:CopperOre:2-5,TinOre:2-5,TrollHide:1-2,FineWood:3-6,Thistle:2-4;Swamp:IronScrap:2-5,Guck:1-3,Entrails:2-4,ElderBark:3-6,WitheredBone:1-3;Mountain:SilverOre:2-5,WolfPelt:1-3,Obsidian:2-5,FreezeGland:1-3,Crystal:1-3;Plains:BlackMetalScrap:2-5,Barley:3-6,Flax:3-6,LoxPelt:1-2,Needle:2-5;Mistlands:BlackCore:1-1,Sap:2-5,Carapace:2-5,BlackMarble:2-5,ScaleHide:1-3;AshLands:FlametalOreNew:2-5,CharredBone:2-5,AskHide:1-3,Blackwood:3-6,CelestialFeather:1-2")
                    CorruptedStones.BiomeLoot.Value = (string)CorruptedStones.BiomeLoot.DefaultValue;
                if (Mathf.Abs(CorruptedStones.PovRollsNormal.Value - 1f) < 0.001f) CorruptedStones.PovRollsNormal.Value = 0.35f;
                SettingsRevision.Value = 2;
                Log.LogInfo("Settings updated to 3.8.8 defaults: [Stones] NormalLootChance 0.15, smaller BiomeLoot stacks, PovRollsNormal 0.35 (where they were still at the old default).");
            }

            PortalKey = Config.Bind("Portals", "EnterKey", KeyCode.E, "Key to press while looking at the doorway of a Stone of Sveigoir to touch it and enter. Default E. Your own setting, never taken from the host. Gamepad players can use a joystick button name such as JoystickButton0. (Walking into the doorway no longer enters: the doorway is touched.)");
            PortalPrompt = Config.Bind("Portals", "ShowEnterPrompt", true, "Show the on-screen \"Stone of Sveigoir [E] Touch\" prompt while looking at the doorway. Off: no prompt, but the enter key still works while looking at the doorway. Stones built before this setting existed keep your old value.");
            DoorwayRunes = Config.Bind("Portals", "DoorwayRunes", true, "Glowing runes on the Stone of Sveigoir: the word SVEIGDIR above the doorway and runes down both sides of it. They flare up when the doorway is touched. Takes effect after a game restart.");
            DoorwayTorches = Config.Bind("Portals", "DoorwayTorches", true, "A torch on either side of the Stone of Sveigoir's doorway. Takes effect after a game restart.");
            PortalModel = Config.Bind("Portals", "Model", "sveigdir", "What the Stone of Sveigoir looks like. sveigdir/custom = the custom walkable stone mesh (default) (place StoneOfSveigdir.unity3d or StoneOfSveigdir.obj next to the DLL). auto = a Vegvisir (the game's carved standing stone, Vegvisir_Eikthyr), else a world runestone, else the Ward's stone (default). guard_stone = the Ward's stone. Runestone = a world runestone. Portal = the old wooden portal look. Or the exact prefab name of another object (Vegvisir_Bonemass, Vegvisir_Fader, Runestone_Mountains ...). Only the look is borrowed: the Stone of Sveigoir does not work as a ward. Takes effect after a game restart; Stones already built change too.");
            if (PortalModel.Value == "Runestone") PortalModel.Value = "guard_stone";
            if (PortalModel.Value == "guard_stone") PortalModel.Value = "auto";
            PortalGlow = Config.Bind("Portals", "Glow", false, "Off (default): the Stone of Sveigoir does not glow: no portal swirl, no lights or sparkles from its model. On: the old glow. Takes effect after a game restart.");
            PortalStoneLook = Config.Bind("Portals", "StoneLook", "cliff", "The texture of the Stone of Sveigoir's custom model. cliff (default) = the same rock as the cliff round Thor's Stone, so the Stone and the cliff it is set into look like one rock. auto = a stone material borrowed from the game (a runestone, else a rock). Or the exact prefab name to borrow it from (Rock_3, rock4_forest, highstone, Runestone_Mountains ...). off = a plain colour. Takes effect after a game restart; the log says which material was used.");
            PortalModelScale = Config.Bind("Portals", "ModelScale", 1f, Range("Size of the Stone of Sveigoir's model.", 0.3f, 3f));
            PortalCost = Config.Bind("Portals", "Cost", "Wood:30,Stone:20,Flint:10,Resin:10", "Build cost as PrefabId:Amount,... Default is cheap Meadows materials: Wood, Stone, Flint, Resin. If any id can't be found the portal is NOT added (so it never becomes accidentally cheap). If you already have a config file, edit this line (old defaults stay).");
            ResetNow = Config.Bind("General", "ResetAllNow", false, "Switch this ON (for example in a config manager) to delete every endless dungeon right away (the host/server does it). It switches itself off again afterwards. Useful after changing the dungeon settings.");
            ResetWaitsForPlayers = Config.Bind("General", "WaitForPlayersToLeave", true, "For ResetAllNow: don't delete a dungeon while a player is still inside it; it is deleted as soon as they leave.");
            DungeonLocations = Config.Bind("Portals", "Locations", "MountainCave02,Crypt4,TrollCave02,SunkenCrypt4,Mistlands_DvergrTownEntrance1,Mistlands_DvergrTownEntrance2,MorgenHole1,PlaceofMystery3,TheHole01,MorkBorg", "The Stone of Sveigoir opens these regular BrareVia (and the procedural caves). A dungeon opens once the boss before its biome has fallen (none needed for the Black Forest ones); locked ones are greyed out in the choice menu. This list only ADDS extra, custom regular-dungeon location prefabs. Included by default: MountainCave02 (Frost Cave), Crypt4 (Forest Crypt), TrollCave02 (Troll Cave), SunkenCrypt4 (Sunken Crypt), Mistlands_DvergrTownEntrance1/2 (Infested Mines), MorgenHole1 (Putrid Hole), PlaceofMystery3 (Tomb of Lord Reto), TheHole01 (Winding Tunnels), MorkBorg (Mörkhalla). Separate several with commas.");
            VanillaSizedLocations = Config.Bind("Portals", "VanillaSizedLocations", "TrollCave02,TrollCave,MorgenHole,PlaceofMystery", "Location name fragments that keep vanilla room counts and bounds (no endless MinRooms/MaxRooms scaling). These open at the Stone of Sveigoir and use OneBiomePerDungeon so only theme-appropriate creatures spawn. Troll Cave uses the correct interior prefab TrollCave02 (TrollCave is the older shell). Also: Putrid Hole (MorgenHole), Tomb of Lord Reto (PlaceofMystery).");
            InventoryLook.DropOld(Config, "Portal", new[] { "ChooseLocation" });
            PovBonusLoot = Config.Bind("SkillTree", "BonusLoot", true, "Kills inside an endless dungeon trigger extra Path of Valheiman loot rolls (needs that mod).");
            PovBonusRolls = Config.Bind("SkillTree", "BonusRolls", 1f, Range("Extra loot rolls per kill. Fractions are a chance.", 0f, 20f));
            PovDepthBonusPer100m = Config.Bind("SkillTree", "DepthBonusPer100m", 0.25f, Range("Extra rolls per 100 m from the dungeon's centre.", 0f, 5f));
            PovMaxBonusRolls = Config.Bind("SkillTree", "MaxBonusRolls", 10f, Range("Hard cap on bonus rolls per kill.", 0f, 50f));
            PovBossRollMultiplier = Config.Bind("SkillTree", "BossRollMultiplier", 3f, Range("Bonus rolls are multiplied by this for bosses.", 1f, 20f));
            PovGemChanceNormal = Config.Bind("SkillTree", "GemChanceNormal", 0.25f, Range("Extra chance (0–1) of one additional Path of Valheiman loot roll on a normal (non-elite) kill inside an endless dungeon. PoV's rolls include uncut skill gems, so this raises gem drop rate. Default 0.25 = +25%.", 0f, 1f));
            PovGemChanceElite = Config.Bind("SkillTree", "GemChanceElite", 0.5f, Range("Extra chance (0–1) of one additional Path of Valheiman loot roll on an elite kill (starred or rare+) inside an endless dungeon. Default 0.50 = +50%. Bosses already use BossRollMultiplier and are not given this extra chance.", 0f, 1f));
            PovChestOres = Config.Bind("SkillTree", "ChestOres", true, "When a chest inside an endless dungeon is filled, also roll for Path of Valheiman ores (Azurite, Hot Iron, Frost Iron, ...).");
            PovChestOreList = Config.Bind("SkillTree", "ChestOreList", "PT_Azurite,PT_DivineAzurite,PT_HotIronOre,PT_FrostIronOre", "Comma-separated prefab names of Path of Valheiman ores that may appear in endless dungeon chests. Unknown or missing prefabs are skipped. Edit if your PoV version uses different IDs.");
            PovChestOreChance = Config.Bind("SkillTree", "ChestOreChance", 0.55f, Range("Chance (0–1) that a chest in an endless dungeon receives at least one PoV ore stack.", 0f, 1f));
            PovChestOreMin = Config.Bind("SkillTree", "ChestOreMin", 1, Range("Minimum amount of ore in a successful chest roll.", 1, 50));
            PovChestOreMax = Config.Bind("SkillTree", "ChestOreMax", 6, Range("Maximum amount of ore in a successful chest roll.", 1, 50));
            PovLogRolls = Config.Bind("Debug", "LogBonusRolls", false, "Log every bonus loot roll.");

            ModalInput.Init(Config);
            TraderWindow.Init(Config);
            StoreSkin.Init(Config);
            FpsDisplay.Init(Config);
            EternalXpBar.Init(Config);
            FpsGovernor.Init(Config);
            StutterLog.Init(Config);
            ChestWindow.Init(Config);
            CreatureTuning.Init(Config);
            InventoryLook.Init(Config);
            SlotLook.Init(Config);
            // Steps from 3 on sit after InventoryLook.Init, ChestWindow.Init and the other Init
            // calls above, because they read entries those calls bind.
            if (SettingsRevision.Value < 3)
            {
                // Step 3 turns InventoryLook.Crafting on for any file below revision 3, whatever
                // it held.
                if (!InventoryLook.Crafting.Value) InventoryLook.Crafting.Value = true;
                SettingsRevision.Value = 3;
            }
            if (SettingsRevision.Value < 4)
            {
                // Step 4 uses a 0.5 tolerance for the 600 m circle size, wider than the 0.001 used
                // for the fractional settings.
                if (Mathf.Abs(CorruptedStones.MapCircleMax.Value - 600f) < 0.5f) CorruptedStones.MapCircleMax.Value = 300f;
                SettingsRevision.Value = 4;
            }
            if (SettingsRevision.Value < 5)
            {
                if (Mathf.Abs(MapSmallSize.Value - 420f) < 0.5f) MapSmallSize.Value = 210f;
                SettingsRevision.Value = 5;
            }
            if (SettingsRevision.Value < 6)
            {
                if (Mathf.Abs(CorruptedStones.MapCircleFillAlpha.Value - 0.6f) < 0.001f) CorruptedStones.MapCircleFillAlpha.Value = 0.3f;
                SettingsRevision.Value = 6;
            }
            if (SettingsRevision.Value < 7)
            {
                if (Mathf.Abs(CorruptedStones.MapRuneSpin.Value - 12f) < 0.001f) CorruptedStones.MapRuneSpin.Value = 3f;
                SettingsRevision.Value = 7;
            }
            if (SettingsRevision.Value < 8)
            {
                // Step 8 turns the trail off, but step 22 further down turns it back on
                // unconditionally. A file below revision 8 therefore ends with ShowTrail on.
                if (MapTrail.Value) MapTrail.Value = false;
                SettingsRevision.Value = 8;
            }
            // Steps 9 to 11 only advance the number, so a file at revision 8 moves straight to 11
            // with no values changed.
            if (SettingsRevision.Value < 9) SettingsRevision.Value = 9;
            if (SettingsRevision.Value < 10) SettingsRevision.Value = 10;
            if (SettingsRevision.Value < 11) SettingsRevision.Value = 11;
            if (SettingsRevision.Value < 12)
            {
                // Step 12 resets ChestWindow.Offset to zero for any file below revision 12 that
                // held another value.
                if (ChestWindow.Offset.Value != Vector2.zero) ChestWindow.Offset.Value = Vector2.zero;
                SettingsRevision.Value = 12;
            }

            // This batch of Init calls is unguarded: an exception in any of them ends Awake and
            // leaves the steps and patches below unapplied. Steps 15, 20 and 21 read entries bound
            // here, which is why they come after this batch.
            Vault.Init(Config);
            DevCommands.Init(Config);
            DungeonRespawn.Init(Config);
            VaultCraft.Init(Config);
            PortalMap.Init(Config);
            PortalMenu.Init(Config);
            PortalFrameless.Init(Config);
            PortalSystem.Init(Config);
            MapPins.Init(Config);
            HotbarPlace.Init(Config);
            EnemyBar.Init(Config);
            HudLayout.Init(Config);
            StoneStorm.Init(Config);
            Thor.Init(Config);
            StoneSense.Init(Config);
            Flight.Init(Config);
            LootFilter.Init(Config);
            GlobalLootCurrency.Init(Config);
            AngelicDrops.Init(Config);
            AngelicUpgradeGate.Init(Config);
            EncumberGrace.Init(Config);
            AngelicRarity.Init(Config);
            AngelicAffixes.Init(Config);
            AngelicArmorAffixes.Init(Config);
            AngelicShieldAffixes.Init(Config);
            AngelicUtilityAffixes.Init(Config);
            AngelicSkillSynergy.Init(Config);
            ShadowProbe.Init(Config);
            AngelicGlow.Init(Config);
            AngelicGlow.InitItemGlow(Config);
            ThrudrStone.Init(Config);
            DivineStones.Init(Config);
            Succession.Init(Config);
            ThorBoss.Init(Config);
            BifrostStone.Init(Config);
            ValkyrieStone.Init(Config);
            NornStone.Init(Config);
            LokiStone.Init(Config);
            ButtonSkin.Init(Config);
            ModWindowSize.Init(Config);
            TabLook.Init(Config);
            PortalLook.Init(Config);
            LoadingBar.Init(Config);
            Compass.Init(Config);
            WindowFit.Init(Config);
            InventoryRows.Init(Config);

            // Steps 13 and 14 only advance the number, with no values changed.
            if (SettingsRevision.Value < 13) SettingsRevision.Value = 13;
            if (SettingsRevision.Value < 14) SettingsRevision.Value = 14;
            if (SettingsRevision.Value < 15)
            {
                // Step 15 moves HudLayout.Key from F7 to F8 only when it still holds F7. Any other
                // key is left as set.
                if (HudLayout.Key.Value == KeyCode.F7) HudLayout.Key.Value = KeyCode.F8;
                SettingsRevision.Value = 15;
            }
            if (SettingsRevision.Value < 16)
            {
                // Traced together with step 17: a file below revision 16 with the style Stones
                // goes to Runes and then back to Stones, and one with Runes also ends at Stones.
                // Only the ShrinkFrom change from step 16 remains.
                if (string.Equals(CorruptedStones.MapCircleStyle.Value, "Stones", StringComparison.OrdinalIgnoreCase)) CorruptedStones.MapCircleStyle.Value = "Runes";
                if (Mathf.Abs(CorruptedStones.MapCircleShrinkFrom.Value - 0.1f) < 0.001f) CorruptedStones.MapCircleShrinkFrom.Value = 0.2f;
                SettingsRevision.Value = 16;
            }
            if (SettingsRevision.Value < 17)
            {
                if (string.Equals(CorruptedStones.MapCircleStyle.Value, "Runes", StringComparison.OrdinalIgnoreCase)) CorruptedStones.MapCircleStyle.Value = "Stones";
                SettingsRevision.Value = 17;
            }
            // Bound right before step 18, which needs the entry to exist before it can write to
            // it.
            PortalScreen = Config.Bind("Portals", "DungeonStyleLoading", false, "On: travelling through a portal (or XPortal, or the map) shows the same black screen with a message as entering an endless dungeon. Off (default): the game's own loading screen. Entering an endless dungeon keeps its own screen either way.");
            if (SettingsRevision.Value < 18)
            {
                // Step 18 sets PortalScreen to false for any file below revision 18, whatever
                // value it held.
                PortalScreen.Value = false;
                SettingsRevision.Value = 18;
            }
            if (SettingsRevision.Value < 19)
            {
                // Step 19 halves both counts. For example, MinRooms 12 and MaxRooms 200 become 6
                // and max(12, 100) = 100. MinRooms 1 stays 1, since max(1, 0) = 1. MinRooms 1000
                // with MaxRooms 1000 gives 500 and max(1000, 500) = 1000.
                MinRooms.Value = Mathf.Max(1, MinRooms.Value / 2);
                MaxRooms.Value = Mathf.Max(MinRooms.Value * 2, MaxRooms.Value / 2);
                SettingsRevision.Value = 19;
                Log.LogInfo(string.Format("Settings updated: [Dungeons] MinRooms {0}, MaxRooms {1} (halved).", MinRooms.Value, MaxRooms.Value));
            }
            if (SettingsRevision.Value < 20)
            {
                if (string.Equals(Thor.StandAt.Value, "QueenFader", StringComparison.OrdinalIgnoreCase)) Thor.StandAt.Value = "SveigdirStone";
                // The ?? "" guard lets a null StoneLook pass through Trim. Only the text auto, in
                // any case and with surrounding spaces, becomes cliff.
                if (string.Equals((PortalStoneLook.Value ?? "").Trim(), "auto", StringComparison.OrdinalIgnoreCase)) PortalStoneLook.Value = "cliff";
                SettingsRevision.Value = 20;
                Log.LogInfo("Settings updated: [Thor] Place " + Thor.StandAt.Value + ", [Portal] StoneLook " + PortalStoneLook.Value + ".");
            }
            if (SettingsRevision.Value < 21)
            {
                // Step 21 raises the chest chance from 0.5 to 2 and the creature chance from 0.25
                // to 1, each only while it still holds that exact value within 0.001.
                if (Mathf.Abs(AngelicDrops.BiomeChestChance.Value - 0.5f) < 0.001f) AngelicDrops.BiomeChestChance.Value = 2f;
                if (Mathf.Abs(AngelicDrops.BiomeCreatureChance.Value - 0.25f) < 0.001f) AngelicDrops.BiomeCreatureChance.Value = 1f;
                SettingsRevision.Value = 21;
                Log.LogInfo(string.Format("Settings updated: [Angelic Biome Drops] chest {0}%, creature {1}%.", AngelicDrops.BiomeChestChance.Value, AngelicDrops.BiomeCreatureChance.Value));
            }
            if (SettingsRevision.Value < 22)
            {
                // Step 22 turns the trail on for any file below revision 22, which undoes step 8
                // for files that passed through both.
                MapTrail.Value = true;
                SettingsRevision.Value = 22;
            }

            // One Harmony instance, whose id is the plugin GUID, holds every patch below, so
            // UnpatchAll(Id) removes them together.
            _harmony = new Harmony(Guid);
            // The Apply calls in this block are unguarded, so an exception stops Awake here and
            // skips every later patch and ConfigSync.Init. The calls wrapped in try log the error
            // and carry on.
            VaultCraft.Apply(_harmony);
            VaultUI.ApplyPatches(_harmony);
            PortalMap.Apply(_harmony);
            PortalMenu.Apply(_harmony);
            PortalFrameless.Apply(_harmony);
            StoneSense.Apply(_harmony);
            Flight.Apply(_harmony);
            ThrudrStone.Apply(_harmony);
            BifrostStone.Apply(_harmony);
            ValkyrieStone.Apply(_harmony);
            NornStone.Apply(_harmony);
            LokiStone.Apply(_harmony);
            MapPins.Apply(_harmony);
            EnemyBar.Apply(_harmony);
            PortalLook.Apply(_harmony);
            GlobalChat.Apply(_harmony);
            // ChestPeek and CraftFromChests are isolated: an exception while patching either one
            // is logged as an error, and startup continues with that feature left out.
            try { ChestPeek.Apply(_harmony); }
            catch (Exception e) { Log.LogError("ChestPeek disabled during startup: " + e); }
            try { CraftFromChests.Apply(_harmony); }
            catch (Exception e) { Log.LogError("CraftFromChests disabled during startup: " + e); }
            ChestSizes.Apply(_harmony);
            // StackSizes.Apply takes no Harmony instance, unlike the calls around it.
            StackSizes.Apply();
            CoinPurse.Apply(_harmony);
            BiomeLock.Apply(_harmony);
            TreeFreeze.Apply(_harmony, Config);
            WorldBossLoot.Apply(_harmony);
            EchoBosses.Apply(_harmony, Config);
            ThunderPouch.Apply(_harmony);
            NormalDrops.Apply(_harmony);
            SmartSkills.Apply(_harmony);
            SkillStrength.Apply(_harmony);
            PowerRegen.Apply(_harmony);
            StutterLog.Apply(_harmony);
            BuildCamera.Apply(_harmony);
            SkipIntro.Apply(_harmony);
            InstantLoot.Apply(_harmony);
            AutoEquip.Apply(_harmony);
            LiveObjects.Apply(_harmony);
            // HDTextureLimit binds its settings here, just before its Apply, so the patch runs
            // with its entries already bound. Start calls Apply again with the same instance.
            HDTextureLimit.Init(Config);
            HDTextureLimit.Apply(_harmony);
            Optimizer.Apply(_harmony);
            FastTeleport.Apply(_harmony);
            Timers.Apply(_harmony);
            PlantAnything.Apply(_harmony);
            ThorMarket.Apply(_harmony);
            ThorStoreTabs.Apply(_harmony);
            ThorCurrency.Apply(_harmony);
            ThorQuests.Apply(_harmony);
            LootFilter.Apply(_harmony);
            GlobalLootCurrency.Apply(_harmony);
            AngelicDrops.Apply(_harmony);
            AngelicGlow.Apply(_harmony);
            AngelicItems.Apply(_harmony);
            AngelicForgeStationTabs.Apply(_harmony);
            AngelicUpgradeGate.Apply(_harmony);
            EncumberGrace.Apply(_harmony);
            try { TmpEllipsisFix.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("Ellipsis fix skipped: " + e.Message); }
            try { ThorBoss.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("ThorBoss: " + e.Message); }
            try { PokerItems.Apply(_harmony); }
            catch (Exception e) { Log.LogError("Poker items startup was isolated; the rest of Eternal will continue: " + e); }
            try { BibleItem.Apply(_harmony); }
            catch (Exception e) { Log.LogError("Bible item startup was isolated; the rest of Eternal will continue: " + e); }
            // These feature Init calls take the Harmony instance, the logger and Config together.
            // Each try means a failure in one feature does not stop the ones after it.
            try { Eternal.WorldwalkerCape.WorldwalkerCapeFeature.Init(_harmony, Logger, Config); }
            catch (Exception e) { Log.LogError("WorldwalkerCape startup was isolated; the rest of Eternal will continue: " + e); }
            try { Eternal.EarlyStaffs.EarlyStaffsFeature.Init(_harmony, Logger, Config); }
            catch (Exception e) { Log.LogError("EarlyStaffs startup was isolated; the rest of Eternal will continue: " + e); }
            try { Eternal.ArcheryPlus.ArcheryPlusFeature.Init(_harmony, Logger, Config); }
            catch (Exception e) { Log.LogError("ArcheryPlus startup was isolated; the rest of Eternal will continue: " + e); }
            try { Eternal.ExtraQuality.ExtraQualityFeature.Init(_harmony, Logger, Config); }
            catch (Exception e) { Log.LogError("ExtraQuality startup was isolated; the rest of Eternal will continue: " + e); }
            // Breathing and diving: its settings, its loose assets (optional), its console command,
            // its effects, then the [HarmonyPatch] classes of the assembly (its own and FireplaceFuel).
            try
            {
                Eternal.ConfigManager.Bind(Config);
                Eternal.AssetLoader.Init(Path.GetDirectoryName(typeof(BrareViaPlugin).Assembly.Location));
                Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Eternal.Commands.GiveHelmetCommand());
                // The effects component goes on the plugin's own GameObject, so it lives and is
                // destroyed together with the plugin.
                gameObject.AddComponent<Eternal.EffectsManager>();
                _harmony.PatchAll(typeof(BrareViaPlugin).Assembly);
                Eternal.Log.Info("Breath", "breathing and diving started: settings bound, patches applied, eternal_give registered.");
            }
            catch (Exception e) { Log.LogError("Breathing and diving startup was isolated; the rest of Eternal will continue: " + e); }

            // Priority 800 is Harmony's Priority.First, so this prefix runs before prefixes of
            // lower priority on Generate.
            var generatePrefix = new HarmonyMethod(typeof(GeneratePatch).GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public)) { priority = 800 };
            // Every overload of DungeonGenerator named Generate is patched. Each gets its own try,
            // so a failure on one overload is logged and the rest are still patched.
            foreach (MethodInfo generate in AccessTools.GetDeclaredMethods(typeof(DungeonGenerator)).Where(m => m.Name == "Generate"))
            {
                try { HarmonyExtensions.SafePatch(_harmony, generate, generatePrefix, null, null, null); }
                catch (Exception e) { Log.LogError(string.Format("Failed to patch {0}: {1}", generate, e.Message)); }
            }
            // The same GeneratePatch.Prefix goes on PlaceRooms at priority 0, Harmony's
            // Priority.Last, so there it runs after prefixes with higher priority. A missing
            // method returns null and is skipped.
            MethodInfo placeRooms = AccessTools.Method(typeof(DungeonGenerator), "PlaceRooms");
            if (placeRooms != null)
                HarmonyExtensions.SafePatch(_harmony, placeRooms, new HarmonyMethod(typeof(GeneratePatch).GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public)) { priority = 0 }, null, null, null);
            MethodInfo generatorAwake = AccessTools.Method(typeof(DungeonGenerator), "Awake");
            // AccessTools.Method returns null when a method is not found. Each patch below checks
            // for that and is skipped instead of throwing.
            if (generatorAwake != null)
                HarmonyExtensions.SafePatch(_harmony, generatorAwake, null, new HarmonyMethod(typeof(DungeonRegistry).GetMethod("AwakePostfix")), null, null);
            // Character.Awake is looked up once and reused for four postfixes: EliteMods,
            // DungeonFaction, NewCreatures and, further down, BossRewards.
            MethodInfo characterAwake = AccessTools.Method(typeof(Character), "Awake");
            if (characterAwake != null)
                HarmonyExtensions.SafePatch(_harmony, characterAwake, null, new HarmonyMethod(typeof(EliteMods).GetMethod("AwakePostfix")), null, null);
            if (characterAwake != null)
                HarmonyExtensions.SafePatch(_harmony, characterAwake, null, new HarmonyMethod(typeof(DungeonFaction).GetMethod("AwakePostfix")), null, null);
            if (characterAwake != null)
                HarmonyExtensions.SafePatch(_harmony, characterAwake, null, new HarmonyMethod(typeof(NewCreatures).GetMethod("AwakePostfix")), null, null);
            MethodInfo itemAwake = AccessTools.Method(typeof(ItemDrop), "Awake");
            if (itemAwake != null)
                HarmonyExtensions.SafePatch(_harmony, itemAwake, null, new HarmonyMethod(typeof(RiftOre).GetMethod("AwakePostfix")), null, null);
            // RPC_Damage gets two prefixes: CombatStats.HitPrefix here and
            // DungeonFaction.DamagePrefix below, each patched on its own.
            MethodInfo rpcDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
            if (rpcDamage != null)
                HarmonyExtensions.SafePatch(_harmony, rpcDamage, new HarmonyMethod(typeof(CombatStats).GetMethod("HitPrefix")), null, null, null);
            // The parameter list picks the Damage(HitData) overload, so no other Damage method is
            // patched.
            MethodInfo damage = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
            if (damage != null)
                HarmonyExtensions.SafePatch(_harmony, damage, new HarmonyMethod(typeof(CombatStats).GetMethod("DealtPrefix")), new HarmonyMethod(typeof(CombatStats).GetMethod("DealtPostfix")), null, null);
            MethodInfo playerDeath = AccessTools.Method(typeof(Player), "OnDeath");
            if (playerDeath != null)
                HarmonyExtensions.SafePatch(_harmony, playerDeath, null, new HarmonyMethod(typeof(CombatStats).GetMethod("PlayerDeathPostfix")), null, null);
            MethodInfo factionDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
            if (factionDamage != null)
                HarmonyExtensions.SafePatch(_harmony, factionDamage, new HarmonyMethod(typeof(DungeonFaction).GetMethod("DamagePrefix")), null, null, null);
            // Priority 0 makes BossRewards.DropsPostfix run after any postfixes of higher priority
            // on GenerateDropList.
            MethodInfo dropList = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            if (dropList != null)
                HarmonyExtensions.SafePatch(_harmony, dropList, null, new HarmonyMethod(typeof(BossRewards).GetMethod("DropsPostfix")) { priority = 0 }, null, null);
            if (characterAwake != null)
                HarmonyExtensions.SafePatch(_harmony, characterAwake, null, new HarmonyMethod(typeof(BossRewards).GetMethod("AwakePostfix")), null, null);
            EndlessPortal.Apply(_harmony);
            EndlessHugin.Apply(_harmony);
            EndlessSpawns.Apply(_harmony);
            OutsideSpawnGuard.Apply(_harmony);
            CaveLeakGuard.Apply(_harmony);
            EndlessTerrain.Apply(_harmony);
            MountainCaves.Apply(_harmony);
            // Priority 0 makes PovBridge.DeathPostfix run after postfixes of higher priority on
            // CharacterDrop.OnDeath.
            MethodInfo dropDeath = AccessTools.Method(typeof(CharacterDrop), "OnDeath");
            if (dropDeath != null)
                HarmonyExtensions.SafePatch(_harmony, dropDeath, null, new HarmonyMethod(typeof(PovBridge).GetMethod("DeathPostfix")) { priority = 0 }, null, null);
            ModalInput.ApplyPatches(_harmony);
            MapSettingsUI.Apply(_harmony);
            DungeonRules.Apply(_harmony);
            FixedDungeonLife.Apply(_harmony);
            InventoryRows.Apply(_harmony);
            CorruptedStones.Apply(_harmony);
            CorruptedSeal.Apply(_harmony);
            DungeonFail.Apply(_harmony);
            // This try and the four after it log only a warning with the message, not the whole
            // exception, unlike the isolated features above.
            try { EternalSkillTree.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("EternalSkillTree could not start: " + e.Message); }
            try { AngelicAffixes.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("AngelicAffixes could not start: " + e.Message); }
            try { AngelicArmorAffixes.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("AngelicArmorAffixes could not start: " + e.Message); }
            try { AngelicShieldAffixes.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("AngelicShieldAffixes could not start: " + e.Message); }
            try { AngelicUtilityAffixes.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning("AngelicUtilityAffixes could not start: " + e.Message); }
            // The nemesis feature gets a folder under EternalPaths.Dir (Nemesis/worlds) and the
            // plugin's GameObject. Any failure is logged as an error, and startup goes on.
            try { EternalNemesisSystem.NemesisFeature.Initialize(Logger, Config, _harmony, Path.Combine(EternalPaths.Dir, "Nemesis", "worlds"), gameObject); }
            catch (Exception e) { Log.LogError("Eternal Nemesis feature could not start: " + e); }
            try { ServerInfo.Apply(); }
            catch (Exception e) { Log.LogWarning("ServerInfo could not start: " + e.Message); }
            // ConfigSync.Init comes after every Bind and patch in Awake. An exception in an
            // unguarded call above means it never runs.
            ConfigSync.Init();
            // Bound last, so it stays null if Awake stopped earlier. Update checks for that before
            // reading it.
            ShowVersionMessage = Config.Bind("Window", "ShowVersionMessage", false, "Show \"Eternal vX is running\" at the top left a few seconds after you enter the world. Off by default; the version is still written to the log.");
            Log.LogInfo("Eternal " + Version + " loaded.");
        }

        /// <summary>
        /// Called from Update. It reloads Eternal.cfg when its write time changes, unless the
        /// change came from a save of a setting changed in game.
        /// </summary>
        private void WatchConfigFile()
        {
            // Returns at once until the due time. Jit.Of(1f) sets when the next check is due.
            if (Time.unscaledTime < _cfgCheckAt) return;
            _cfgCheckAt = Time.unscaledTime + Jit.Of(1f);
            try
            {
                string path = Config.ConfigFilePath;
                // With no path or no file, the pass ends and _cfgStamp is left as it was.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                // Write times are compared as UTC, so a local clock change, such as daylight
                // saving, does not read as a file change.
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // The handler is attached once, on the first pass that finds the file. Any
                // SettingChanged that is saved (SaveOnConfigSet on) outside this plugin's own
                // Reload marks the next file change as a save made by the game.
                if (!_cfgHooked)
                {
                    _cfgHooked = true;
                    // SettingChanged fires for any bound entry's change. While SaveOnConfigSet is
                    // on, that change is saved, so the next new write time is the game's own save.
                    Config.SettingChanged += (sender, args) =>
                    {
                        // During this plugin's own Reload the flag stays down, so the values
                        // Reload applies do not cancel the next external edit.
                        if (!_cfgReloading && Config.SaveOnConfigSet) _cfgSelfWrite = true;
                    };
                }
                // default(DateTime) marks the first look. That pass only records the write time,
                // so starting the game never triggers a reload.
                if (_cfgStamp == default(DateTime))
                {
                    _cfgStamp = stamp;
                    return;
                }
                // An unchanged write time means nothing was written since the last pass.
                if (stamp == _cfgStamp) return;
                _cfgStamp = stamp;
                // One mark covers one file change. For example, a slider moved in game saves the
                // file; the next pass sees the new time, clears the mark and skips the reload.
                if (_cfgSelfWrite)
                {
                    _cfgSelfWrite = false;
                    return;
                }
                // The reload is bracketed by _cfgReloading, and the finally clears it even if
                // Reload throws.
                _cfgReloading = true;
                try { Config.Reload(); }
                finally { _cfgReloading = false; }
                // Read again after Reload so that any write during it, such as a save from a
                // change handler, does not cause a second reload on the next pass.
                _cfgStamp = File.GetLastWriteTimeUtc(path);
                // ConfigSync.AfterChange runs only after a real reload, not after writes made by
                // the game itself.
                ConfigSync.AfterChange();
                Log.LogInfo("Settings reloaded from the config file.");
            }
            catch (Exception e)
            {
                // A failed check or reload is logged as a warning and tried again on the next
                // pass.
                Log.LogWarning("Could not reload the config file: " + e.Message);
            }
        }

        /// <summary>
        /// Runs only when BepInEx/patchers/BrareVia exists. Running EDSplash processes are
        /// killed first, with up to 2 s of waiting for each, so their files are no longer in use
        /// when deleted.
        /// </summary>
        private static void RemoveLaunchWindow()
        {
            // Paths.PatcherPluginPath is the BepInEx patchers folder. Without a BrareVia folder
            // inside it, the method does nothing.
            string folder = Path.Combine(Paths.PatcherPluginPath, "BrareVia");
            if (!Directory.Exists(folder)) return;
            try
            {
                // Processes are killed one by one. A process that cannot be killed or waited on is
                // skipped by its own catch, and the outer catch covers a failed process listing.
                foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("EDSplash"))
                {
                    try
                    {
                        process.Kill();
                        // Waits at most 2000 ms for each process to exit before moving on, even if
                        // it is still running.
                        process.WaitForExit(2000);
                    }
                    catch { }
                }
            }
            catch { }
            // Only these two files are handled. Other files and the folder itself are left alone.
            foreach (string name in new[] { "EDSplash.exe", "BrareVia.Preloader.dll" })
            {
                string file = Path.Combine(folder, name);
                if (!File.Exists(file)) continue;
                try
                {
                    File.Delete(file);
                    Log.LogInfo("Removed the old launch window: " + name);
                }
                catch (Exception e)
                {
                    try
                    {
                        // When deletion fails, the file is renamed to .old instead.
                        File.Move(file, file + ".old");
                        Log.LogInfo("Disabled the old launch window: " + name + " -> .old");
                    }
                    catch
                    {
                        // Reached only when both the delete and the rename failed. The warning
                        // quotes the delete error.
                        Log.LogWarning("Could not remove " + file + " (" + e.Message + "). Please delete the folder BepInEx\\patchers\\BrareVia.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs after Awake has returned and before this component's first Update. It adds the UI
        /// components and does the setup that checks for other plugins through the chainloader and
        /// PovBridge.
        /// </summary>
        private void Start()
        {
            // LocalBackup gets the config and whether a config file existed when Awake checked.
            LocalBackup.Start(Config, _hadConfigFile);
            // Chainloader.PluginInfos lists plugins by GUID. Finding OldGuid there means a second
            // copy of this mod is loaded under that id.
            if (Chainloader.PluginInfos.ContainsKey(OldGuid))
            {
                Log.LogError("BrareVia.dll (the old name of this mod) is still in BepInEx/plugins: delete it, or the mod runs twice.");
                // The local player usually does not exist this early, so ?. skips the on-screen
                // message and only the log error remains.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Delete the old BrareVia.dll", 0, null, false);
            }
            // Each AddComponent attaches a MonoBehaviour to the plugin's GameObject, so these UIs
            // get their own Unity callbacks and share its lifetime.
            gameObject.AddComponent<DungeonMapUI>();
            gameObject.AddComponent<MapSettingsUI>();
            gameObject.AddComponent<VaultUI>();
            gameObject.AddComponent<LoadingBar>();
            gameObject.AddComponent<Compass>();
            gameObject.AddComponent<EnemyBar>();
            gameObject.AddComponent<ChestIcons>();
            gameObject.AddComponent<ThunderPouchUI>();
            gameObject.AddComponent<ThorStoreTabsUI>();
            gameObject.AddComponent<ThorQuestsUI>();
            gameObject.AddComponent<StoreSkin>();
            gameObject.AddComponent<FpsDisplay>();
            gameObject.AddComponent<EternalXpBar>();
            gameObject.AddComponent<StutterLog>();
            gameObject.AddComponent<FlightPose>();
            gameObject.AddComponent<AngelicForgeUI>();
            gameObject.AddComponent<AngelicSpawnUI>();
            gameObject.AddComponent<BibleReaderUI>();
            gameObject.AddComponent<PokerUI>();
            gameObject.AddComponent<FaithUI>();
            gameObject.AddComponent<PovEternalButton>();
            gameObject.AddComponent<MultiWorldTicker>();
            // Runs after the components are added, and touches disk only when the
            // patchers/BrareVia folder exists.
            RemoveLaunchWindow();
            ModalInput.Hook();
            InventoryLook.Preload();
            // The coroutine runs on this plugin's component, so it stops if the component or its
            // GameObject is destroyed or deactivated.
            StartCoroutine(EternalSkillTree.PreloadArt());
            PortalSystem.Ready();
            PortalMenu.TakeOverFromXPortal();
            // PovBridge.Init runs before PovBridge.Present is read below, so those checks see its
            // result.
            PovBridge.Init();
            HDTextureLimit.Apply(_harmony);
            CoinPurse.ApplyBeyond(_harmony);
            Difficulty.Init();
            PovMods.Init();
            ModCompat.Init();
            // LootGate.ApplyPov and PovTreeLookup.Apply are applied only when PovBridge reports
            // its target present. Without it, neither patch is made.
            if (PovBridge.Present) LootGate.ApplyPov(_harmony);
            PovTables.Apply(_harmony);
            PovTree.Apply(_harmony);
            SpawnWatch.Apply(_harmony);
            if (PovBridge.Present) PovTreeLookup.Apply(_harmony);
            Flight.ApplyPov(_harmony);
            ChestSizes.ImportFromOtherMod();
        }

        /// <summary>
        /// Drives the per-frame features. Most go through Optimizer.Run under a label, and a few
        /// are called directly. Order among them is fixed here, so a tick that depends on another's
        /// result for the same frame must come after it.
        /// </summary>
        private void Update()
        {
            // The announcement waits for a local player and happens once per session.
            if (!_announced && Player.m_localPlayer != null)
            {
                // The first frame with a player starts the countdown. A player who later
                // disappears does not restart it.
                if (_playerSeenAt < 0f) _playerSeenAt = Time.time;
                // Six seconds of scaled time after the player first appears. For example, if the
                // player appears at Time.time 20, the announcement runs on the first frame past
                // 26.
                if (Time.time - _playerSeenAt > 6f)
                {
                    // Set before the message is shown, so the log line appears once even when
                    // ShowVersionMessage is off.
                    _announced = true;
                    Log.LogInfo("Announcing Eternal " + Version + " in game.");
                    if (ShowVersionMessage != null && ShowVersionMessage.Value)
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Eternal v" + Version + " is running", 0, null, false);
                }
            }
            // Each tick is passed to Optimizer.Run as a lambda with a label.
            Optimizer.Run("GlobalChat", () => GlobalChat.Tick());
            Optimizer.Run("ServerInfo", () => ServerInfo.Tick());
            Optimizer.Run("CaveDevCmds", () => CaveDungeonDevCommands.Tick());
            Optimizer.Run("BibleCheck", () => BibleItem.Tick());
            Optimizer.Run("SlotLook", () => SlotLook.Tick());
            Optimizer.Run("CraftFromChests", () => CraftFromChests.Tick());
            Optimizer.Run("PovTables", () => PovTables.Tick());
            Optimizer.Run("ThorQuests", () => ThorQuests.Tick());
            Optimizer.Run("SharedMarket", () => SharedMarket.Tick());
            Optimizer.Run("BuildCamera", () => BuildCamera.Tick());
            Optimizer.Run("Optimizer", () => Optimizer.Tick());
            // These six are called directly, not through Optimizer.Run, so whatever Optimizer.Run
            // adds does not apply to them.
            FpsGovernor.Tick();
            AirAttackers.Tick();
            Factions.Tick();
            ArchNemesis.Tick();
            Optimizer.Run("StackSizes", () => StackSizes.Tick());
            Optimizer.Run("BiomeLock", () => BiomeLock.Tick());
            Optimizer.Run("DevCommands", () => DevCommands.Tick());
            Optimizer.Run("ThunderPouch", () => ThunderPouch.Tick());
            Optimizer.Run("ServerPurse", () => ServerPurse.Tick());
            Seal.Tick();
            Optimizer.Run("DungeonRespawn", () => DungeonRespawn.Tick());
            // The config watch runs on every frame, but it throttles itself through _cfgCheckAt.
            WatchConfigFile();
            Optimizer.Run("DungeonRules", () => DungeonRules.Tick());
            Optimizer.Run("FixedDungeonLife", () => FixedDungeonLife.Tick());
            Optimizer.Run("InventoryRows", () => InventoryRows.Tick());
            Optimizer.Run("WindowFit", () => WindowFit.Tick());
            Optimizer.Run("TraderWindow", () => TraderWindow.Tick());
            Optimizer.Run("ChestWindow", () => ChestWindow.Tick());
            Optimizer.Run("NewCreatures", () => NewCreatures.Tick());
            Optimizer.Run("ShadowPerson", () => ShadowProbe.Tick());
            Optimizer.Run("InventoryLook", () => InventoryLook.Tick());
            Optimizer.Run("PovPopupFront", () => PovPopupFront.Tick());
            Optimizer.Run("PovDropdownSkin", () => PovDropdownSkin.Tick());
            Optimizer.Run("AutoEquip", () => AutoEquip.Tick());
            Optimizer.Run("Vault", () => Vault.Tick());
            Optimizer.Run("VaultCraft", () => VaultCraft.Tick());
            Optimizer.Run("PortalMap", () => PortalMap.Tick());
            Optimizer.Run("MapPins", () => MapPins.Tick());
            Optimizer.Run("StoneStorm", () => StoneStorm.Tick());
            Optimizer.Run("Thor", () => Thor.Tick());
            Optimizer.Run("StoneSense", () => StoneSense.Tick());
            Optimizer.Run("Flight", () => Flight.Tick());
            Optimizer.Run("DivineStones", () => DivineStones.Tick());
            Optimizer.Run("ThrudrStone", () => ThrudrStone.Tick());
            Optimizer.Run("ValkyrieStone", () => ValkyrieStone.Tick());
            Optimizer.Run("NornStone", () => NornStone.Tick());
            EntryScreen.TickTravel();
            Optimizer.Run("CorruptedStones", () => CorruptedStones.Tick());
            Optimizer.Run("StoneMapCircles", () => StoneMapCircles.Tick());
            // DungeonFail.Watch is called directly, like the other ticks outside Optimizer.Run.
            DungeonFail.Watch();
            // Uses scaled deltaTime, so with timeScale 0 the timer does not advance and nothing is
            // published. At 60 fps it passes 3 after about 180 frames.
            _publishTimer += Time.deltaTime;
            // Everything placed below this return runs only once every three seconds, so new
            // per-frame ticks belong above it.
            if (_publishTimer < 3f) return;
            _publishTimer = 0f;
            // Difficulty.Publish is the only call on the three-second interval.
            Difficulty.Publish();
        }

        /// <summary>
        /// Runs after every Update of the frame. These ticks receive Time.deltaTime as a parameter
        /// instead of reading it themselves.
        /// </summary>
        private void LateUpdate()
        {
            // EndlessReset and ConfigSync tick here rather than in Update, so they see the results
            // of all Update work from the same frame.
            EndlessReset.Tick(Time.deltaTime);
            ConfigSync.Tick(Time.deltaTime);
            EchoBosses.Tick(Time.deltaTime);
            EchoBosses.Frame();
        }

        /// <summary>
        /// Unity may call OnGUI more than once per frame, for layout and for each input event, so
        /// GlobalChat.OnGui can run several times in one frame.
        /// </summary>
        private void OnGUI()
        {
            GlobalChat.OnGui();
        }

        /// <summary>
        /// Both calls are wrapped, so a failure in one does not stop the other. OnDestroy makes the
        /// same two calls again.
        /// </summary>
        private void OnApplicationQuit()
        {
            // ThunderPouch.Shutdown and ServerPurse.Flush can also run a second time from
            // OnDestroy on the same exit.
            try { ThunderPouch.Shutdown(); } catch { }
            try { ServerPurse.Flush(); } catch { }
        }

        /// <summary>
        /// UnpatchAll(Id) removes only patches made under this plugin's Harmony id. The ?. covers an
        /// Awake that stopped before the Harmony instance was created.
        /// </summary>
        private void OnDestroy()
        {
            // Only the first two calls are wrapped. Unpatching is the last step, after the
            // features have shut down and flushed.
            try { ThunderPouch.Shutdown(); } catch { }
            try { EternalNemesisSystem.NemesisFeature.Shutdown(); } catch { }
            ServerPurse.Flush();
            GlobalChat.Shutdown();
            // Passing _harmony.Id limits removal to patches made under this plugin's id. This
            // includes the ones Start added with the same instance.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
