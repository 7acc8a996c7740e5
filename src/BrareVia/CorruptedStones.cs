/*
 * Turns the game's guard_stone prefab into a networked, saved stone and, on the server, keeps a
 * layout of claimed stone spots as world keys. A stone object is only created at a spot once the
 * local player or a peer comes within 200 m of it. Tick drives the server work in this order: a 30
 * s wait once the server is ready, the move of old-prefab saves, one duplicate sweep, then either
 * removing everything while AppearAfterKey is unset or placing and topping up spots. Spots()
 * caches the parsed key list for 2 s, and SpotsChanged clears that cache after each key edit.
 * OnDeathPrefix pays loot, Thor credit and Nemesis rolls for creatures whose ZDO carries the stone
 * id tag.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrareVia
{
    /// <summary>The Corrupted Stones of Sveigðir: a guard_stone made into a large black stone,
    /// placed evenly across the world's land biomes. Walk near one and it awakens; for a while its
    /// creatures (by biome) keep arriving, with elites among them. Beat it for gear and materials;
    /// a defeated stone rises again elsewhere.</summary>
    static class CorruptedStones
    {
        /// <summary>
        /// Both names are hashed below, and ZNetAwakePostfix registers the one prefab under each
        /// hash, so a saved ZDO with either id loads as the current stone.
        /// </summary>
        public const string PrefabName = "corruptedstone";
        public const string OldPrefabName = "drepatotem";
        /// <summary>
        /// ZDO string key set on creatures a stone sends; OnDeathPrefix ignores any creature whose
        /// value is empty or absent, and uses the value to count material drops per stone.
        /// </summary>
        internal const string TagId = "dt_id";
        /// <summary>
        /// ZDO bool key; when true, a dying stone creature takes the elite loot path and the higher
        /// Nemesis chance.
        /// </summary>
        internal const string TagElite = "dt_elite";
        /// <summary>
        /// Global key written by Finish once a placement pass ends; Tick treats either this key or
        /// OldPlacedKey as "the world has been placed".
        /// </summary>
        const string PlacedKey = "corruptedstones_placed";
        const string OldPlacedKey = "drepatotems_placed";
        /// <summary>
        /// GetStableHashCode gives the same number in every session, so the prefab id stored in
        /// saved ZDOs still matches after a restart.
        /// </summary>
        public static readonly int Hash = PrefabName.GetStableHashCode();
        // the name the stones took in 3.2; existing worlds still hold these
        public static readonly int OldHash = OldPrefabName.GetStableHashCode();

        /// <summary>
        /// Inactive parent kept across scene loads with DontDestroyOnLoad; a copy instantiated
        /// under it stays inactive, so the cloned prefab's own components do not start running.
        /// </summary>
        static GameObject _container;
        /// <summary>
        /// Built once per process; ZNetAwakePostfix only calls BuildPrefab while this is null and
        /// otherwise re-registers the same object.
        /// </summary>
        static GameObject _prefab;

        // config
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read by WinRuleText and WakeMessageRule to pick which rule text players see.
        /// </summary>
        internal static ConfigEntry<bool> RequireClear;   // 3.5: off = surviving the time wins it (its wave dies)
        /// <summary>
        /// A one-shot switch: Tick resets it to false as soon as it starts a placement, and also
        /// while the world is still locked.
        /// </summary>
        internal static ConfigEntry<bool> PlaceMissingNow;
        /// <summary>
        /// Target number of claimed spots; Tick compares Spots().Count with it, so the count is of
        /// spots, not of standing stones.
        /// </summary>
        internal static ConfigEntry<int> Count;
        // 3.11: each wave is topped up rather than re-started: new creatures only come once fewer than
        // MaxAlive of its creatures are alive, and a wave puts WaveSize more there (scaled per extra area
        // player). Keeps the screen filled without being continuously refilled.
        internal static ConfigEntry<int> WaveSize;
        /// <summary>
        /// Added per nearby player beyond the first on top of WaveSize, within MaxAlive.
        /// </summary>
        internal static ConfigEntry<int> PerExtraPlayer;
        internal static ConfigEntry<int> MaxAlive;
        internal static ConfigEntry<int> EliteCount;
        internal static ConfigEntry<int> EliteLevel;
        internal static ConfigEntry<int> EliteModifiers;
        internal static ConfigEntry<int> EliteDrops;
        // 4.2.1: a fallen stone creature or elite has a chance to make a Nemesis rise beside it: a new one of
        // its kind, at its level, promoted with its Nemesis mutators. Uses the Nemesis System feature (off =
        // nothing).
        internal static ConfigEntry<float> NemesisChance;
        internal static ConfigEntry<float> NemesisEliteChance;
        // 4.2.1: the reward of a defeated stone, and how it follows how fast it was beaten.
        internal static ConfigEntry<float> SpeedMaxRolls;  // the multiplier for a perfect, fast win
        internal static ConfigEntry<bool> SpeedLoot;       // off: every kill gives PovRollsStone extra rolls
        internal static ConfigEntry<bool> ProgressLoot;    // 4.2.1: scale up to a further 2x with the world progress
        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<float> Scale;
        /// <summary>
        /// Used squared (metres²) by Place and Relocate, so a 300 m spacing becomes a 90000
        /// threshold on squared distance.
        /// </summary>
        internal static ConfigEntry<float> MinSpacing;
        internal static ConfigEntry<float> WaveMinutes;
        internal static ConfigEntry<float> WaveSeconds;
        internal static ConfigEntry<float> FailDistance;
        internal static ConfigEntry<float> WakeDistance;
        internal static ConfigEntry<float> NormalLootChance;
        /// <summary>
        /// Relocate rejects every candidate closer than this, measured flat on x and z, to the
        /// defeated stone's position.
        /// </summary>
        internal static ConfigEntry<float> RelocateDistance;
        internal static ConfigEntry<float> PovRollsStone;
        internal static ConfigEntry<int> StoneDrops;
        internal static ConfigEntry<string> StoneLoot;        // prefab:amount[-max][@chance,]: the defeat's drops
        internal static ConfigEntry<string> AppearAfterKey;
        internal static ConfigEntry<string> Model;
        // 4.5: each stone marks its map area: a blood-red circle.
        internal static ConfigEntry<bool> MapCircles, MapRunes, MapNeedsHelmet, MapInnerRing, MapPulse, MapBiomeColours;
        internal static ConfigEntry<string> MapCircleStyle, MapRuneWord, MapInnerWord;
        internal static ConfigEntry<float> MapPulseSpeed;
        internal static ConfigEntry<float> MapIconWithin;
        internal static ConfigEntry<string> MapCircleFill, MapRuneColor;
        internal static ConfigEntry<float> MapRevealDistance, MapCircleWithin, MapCircleShrinkFrom, MapCircleMin, MapCircleMax, MapCircleFillAlpha, MapRuneSpin;
        // 3.27: stone loot follows the world progress
        internal static ConfigEntry<bool> LootFollowsKeys;
        internal static ConfigEntry<int> GearBiomesAhead;
        internal static ConfigEntry<float> MaterialUpChance;
        // 3.35: at most so many material stacks per stone fight
        internal static ConfigEntry<int> MaxMaterialDrops;
        // 3.34: the reward of a defeat. Off by default; turn ExtraBossRolls on to get
        // the old extra loot rolls back without changing their sizes.
        internal static ConfigEntry<bool> ExtraBossRolls;
        // 3.32: how much of a stone's loot is boss-tier
        internal static ConfigEntry<float> MaterialShare;
        internal static ConfigEntry<bool> StoneAngelic;
        internal static ConfigEntry<bool> StoneUpgradeMats;
        internal static ConfigEntry<string> StoneUpgradeList;
        // 3.32: the biome tables no longer reach outside their own biome, so the old defaults are retired.
        internal const string OldBiomeLoot =
            "Meadows:Flint:2-5,Feathers:2-5,LeatherScraps:2-4,DeerHide:1-3,Resin:3-6;" +
            "BlackForest:CopperOre:2-5,TinOre:2-5,TrollHide:1-2,FineWood:3-6,Thistle:2-4;" +
            "Swamp:IronScrap:2-5,Guck:1-3,Entrails:2-4,ElderBark:3-6,WitheredBone:1-3;" +
            "Mountain:SilverOre:2-5,WolfPelt:1-3,Obsidian:2-5,FreezeGland:1-3,Crystal:1-3;" +
            "Plains:BlackMetalScrap:2-5,Barley:3-6,Flax:3-6,LoxPelt:1-2,Needle:2-5;" +
            "Mistlands:BlackCore:1-1,Sap:2-5,Carapace:2-5,BlackMarble:2-5,ScaleHide:1-3;" +
            "AshLands:FlametalOreNew:2-5,CharredBone:2-5,AskHide:1-3,Blackwood:3-6,CelestialFeather:1-2";
        // The current defaults are at vanilla drop levels.
        internal static ConfigEntry<string> Explosion;
        /// <summary>
        /// Each entry is read with ListFor, in the form Biome:Prefab,Prefab;Biome:...
        /// </summary>
        internal static ConfigEntry<string> Creatures, Elites, BiomeLoot, EliteLoot, EliteLootQuality;
        // 3.0: a red mist hangs around each stone until it is defeated
        internal static ConfigEntry<bool> Mist;
        internal static ConfigEntry<bool> PovEliteAsBoss;
        internal static ConfigEntry<string> MistColor;
        internal static ConfigEntry<float> MistDensity;
        internal static ConfigEntry<float> PovRollsNormal;
        internal static ConfigEntry<float> PovRollsElite;
        internal static ConfigEntry<float> PovModShare;
        internal static ConfigEntry<int> PovTopStars;

        /// <summary>
        /// True while the Place coroutine runs, so Tick does not start a second one; Finish sets it
        /// back.
        /// </summary>
        static bool _placing;
        /// <summary>
        /// Time of the next full Tick pass; Tick reschedules it with Jit.Of(5f) before any other
        /// check.
        /// </summary>
        static float _nextPlaceCheck;
        /// <summary>
        /// Makes RemoveAll run at least once while the world is locked, even when no placed key
        /// exists; after that it runs again only while a placed key is present.
        /// </summary>
        static bool _cleared;
        /// <summary>
        /// Stones saved under the old prefab id count as stones everywhere this check is used:
        /// materializing, removing, deduplicating.
        /// </summary>
        internal static bool IsStoneHash(int h) => h == Hash || h == OldHash;
        /// <summary>
        /// Set before RemoveDuplicates runs, so a failing sweep is not retried.
        /// </summary>
        static bool _deduped; // one cleanup pass per session (a reload while a ZDO is unloaded can hide a duplicate)
        /// <summary>
        /// Keeps the "could not be marked to be saved" warning to a single log line.
        /// </summary>
        static bool _warnedPersist;
        // the server waits 30 s after it is ready before placing anything
        private static float _readyAt = -1f;
        /// <summary>
        /// Spot keys Materialize has already handled in this process; RemoveSpot removes single
        /// keys and RemoveAll clears the whole set.
        /// </summary>
        static readonly HashSet<string> _made = new HashSet<string>();
        // 4.6.15: saved stones that still carry the old prefab id, kept until none is left
        static float _nextMigrate;
        /// <summary>
        /// Running total across sweeps, used only in the log line.
        /// </summary>
        static int _migrated;
        /// <summary>
        /// Reflection handle for ZDO.SetPrefab(int); _setPrefabLooked makes the lookup happen once,
        /// even when it finds nothing.
        /// </summary>
        static System.Reflection.MethodInfo _setPrefab;
        static bool _setPrefabLooked;
        /// <summary>
        /// Compared with the current ZNet.instance, so a new ZNet object (a new session) triggers a
        /// fresh sweep.
        /// </summary>
        static ZNet _migratedFor;     // the session the last sweep ran for
        static bool _migrateSkipped;  // that sweep left a loaded one behind to retry
        /// <summary>
        /// Time of the next "fewer spots than Count" check in Tick.
        /// </summary>
        static float _nextCountCheck;
        /// <summary>
        /// Starting far in the past makes the first Spots() call parse the keys, since Time.time -
        /// (-99) is already over 2.
        /// </summary>
        private static float _spotsAt = -99f;

        // The claim spots live in the world key list (see Spots), so they travel with a
        // transferred world and any server honours the same layout (4.3.3).
        const string SpotPrefix = "dtspot_";
        /// <summary>
        /// Time of the next Materialize pass; passes are about 2 s apart.
        /// </summary>
        static float _nextMaterialize;
        /// <summary>
        /// Shared cached list; Spots() hands out this same instance until the cache expires or
        /// SpotsChanged is called.
        /// </summary>
        private static List<(string key, Vector3 pos)> _spots;
        /// <summary>
        /// Reflection handle for ZDOMan.CreateNewZDO(Vector3, int), looked up on first use by
        /// CreateZdo.
        /// </summary>
        static System.Reflection.MethodInfo _createZdo;
        /// <summary>
        /// -1: not armed; a positive time: show the page then; float.MaxValue: already shown.
        /// </summary>
        static float _tellAt = -1f;

        /// <summary>
        /// The order here is the order of the round-robin in Place, and its length sets the
        /// per-biome quota; a sampled point whose biome is not listed (sea, for example) is skipped
        /// by Place and Relocate.
        /// </summary>
        static readonly Heightmap.Biome[] LandBiomes = new[] {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };

        /// <summary>
        /// Looked up by BossFor when Explosion is "Biome"; a biome missing from this table falls
        /// back to Eikthyr.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, string> BiomeBoss = new Dictionary<Heightmap.Biome, string>
        {
            { Heightmap.Biome.Meadows, "Eikthyr" },
            { Heightmap.Biome.BlackForest, "gd_king" },
            { Heightmap.Biome.Swamp, "Bonemass" },
            { Heightmap.Biome.Mountain, "Dragon" },
            { Heightmap.Biome.Plains, "GoblinKing" },
            { Heightmap.Biome.Mistlands, "SeekerQueen" },
            { Heightmap.Biome.AshLands, "Fader" },
            { Heightmap.Biome.DeepNorth, "Fader" }
        };

        /// <summary>
        /// Binds every stone setting to the Stones section of the config file; a few known old
        /// default values are rewritten to the current ones so existing config files move along.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Stones", "Enabled", true, EternalLocalization.ConfigText("Corrupted Stones of Sveigðir: large black stones in the world that start waves of creatures when awakened."));
            // Right after binding, an AppearAfterKey still holding the old default
            // defeated_bonemass is cleared, which makes stones appear from the start.
            AppearAfterKey = cfg.Bind("Stones", "AppearAfterKey", "", EternalLocalization.ConfigText(
                "The corrupted stones appear all over the world the moment this world key is set (for example defeated_bonemass). Empty (the default since 3.22) = from the start, as Thor's enchantment is. Until then there are none."));
            // The old default was a boss the world may not have reached yet; empty is the 3.22 rule.
            if (string.Equals(AppearAfterKey.Value, "defeated_bonemass", StringComparison.OrdinalIgnoreCase))
                AppearAfterKey.Value = "";
            // Count 0 makes Place claim nothing, but spots already in the world are left as they
            // are.
            Count = cfg.Bind("Stones", "Count", 100, new ConfigDescription(EternalLocalization.ConfigText("How many stones a world gets, spread evenly over its biomes. Placed once by the server, when AppearAfterKey is set."),
                new AcceptableValueRange<int>(0, 1000)));
            // Range 50-3000 m; the same value spaces both first placement and relocation.
            MinSpacing = cfg.Bind("Stones", "MinSpacing", 300f, new ConfigDescription(EternalLocalization.ConfigText("Least distance between two stones, in metres."), new AcceptableValueRange<float>(50f, 3000f)));
            PlaceMissingNow = cfg.Bind("Stones", "PlaceMissingNow", false, EternalLocalization.ConfigText(
                "Switch on to place stones up to Count again (for example after raising Count). Switches itself off."));
            // 3.21: Corrupted (the default) uses the jagged monolith mesh; a different prefab or location name
            // can be entered to use another look.
            Model = cfg.Bind("Stones", "Model", "Corrupted", EternalLocalization.ConfigText(
                "What the Corrupted Stones of Sveigðir look like. Corrupted (the default) uses Eternal's jagged monolith mesh with the " +
                "vanilla Black Marble material. A different prefab or location name can still be entered to use another look."));
            ModelScale = cfg.Bind("Stones", "ModelScale", 1f, new ConfigDescription(EternalLocalization.ConfigText("Size of that look (1 = as the game makes it)."), new AcceptableValueRange<float>(0.2f, 5f)));
            // Applied only inside BuildPrefab, which runs once per process, hence the restart
            // note.
            Scale = cfg.Bind("Stones", "Scale", 2f, new ConfigDescription(EternalLocalization.ConfigText("Size of a stone compared with a Ward (game restart)."), new AcceptableValueRange<float>(0.5f, 5f)));
            // WaveMinutes and WaveSeconds are bound here; their clamps (1-30 minutes, 5-300
            // seconds) keep the timing in range.
            WaveMinutes = cfg.Bind("Stones", "WaveMinutes", 5f, new ConfigDescription(EternalLocalization.ConfigText("How long the waves last after a stone is awakened."), new AcceptableValueRange<float>(1f, 30f)));
            WaveSeconds = cfg.Bind("Stones", "WaveSeconds", 30f, new ConfigDescription(EternalLocalization.ConfigText("Seconds between waves."), new AcceptableValueRange<float>(5f, 300f)));
            WaveSize = cfg.Bind("Stones", "WaveSize", 6, new ConfigDescription(EternalLocalization.ConfigText("Creatures per wave for one player."), new AcceptableValueRange<int>(1, 50)));
            PerExtraPlayer = cfg.Bind("Stones", "PerExtraPlayer", 3, new ConfigDescription(EternalLocalization.ConfigText("Extra creatures per wave for each other player nearby."), new AcceptableValueRange<int>(0, 20)));
            // Range 1-200; at least one creature can always be alive.
            MaxAlive = cfg.Bind("Stones", "MaxAlive", 40, new ConfigDescription(EternalLocalization.ConfigText("A wave only tops the fight up to this many living creatures."), new AcceptableValueRange<int>(1, 200)));
            RequireClear = cfg.Bind("Stones", "RequireClear", true, EternalLocalization.ConfigText("On: after the time runs out, every creature the stone sent must also be killed. Off: surviving the time is enough (its creatures then vanish)."));
            WakeDistance = cfg.Bind("Stones", "WakeDistance", 7f, new ConfigDescription(EternalLocalization.ConfigText("Walk this close (metres) to Corrupted Stones of Sveigðir that stand ready and they awaken by themselves: nothing to press."), new AcceptableValueRange<float>(2f, 30f)));
            // Range 20-300 m for the "nobody near for 10 seconds" loss rule.
            FailDistance = cfg.Bind("Stones", "FailDistance", 60f, new ConfigDescription(EternalLocalization.ConfigText("The fight is lost if nobody alive is within this many metres for 10 seconds."), new AcceptableValueRange<float>(20f, 300f)));
            // 4.5: a blood-red circle on the map and minimap around each stone.
            MapCircles = cfg.Bind("Stones", "MapCircles", true, EternalLocalization.ConfigText(
                "Show each Corrupted Stones of Sveigðir on the map and minimap as a blood-red circle (see MapNeedsHelmet for who sees them). It keeps its size " +
                "until you are a little way into it (MapCircleShrinkFrom), then gets smaller as you get closer, down to the stone itself when you arrive. " +
                "The stone is always inside. Circles are drawn by each player's game and never saved."));
            MapNeedsHelmet = cfg.Bind("Stones", "MapNeedsHelmet", true, EternalLocalization.ConfigText(
                "On: the circles show on the map and minimap only for a player who wears an Angelic helmet with Stone Sense (the same power that shows " +
                "the stones on the compass). Until then nothing of the stones shows on the map. Off: everyone sees the circles."));
            // 0 shows a circle only once the player reaches its edge; range 0-5000 m.
            MapRevealDistance = cfg.Bind("Stones", "MapRevealDistance", 500f, new ConfigDescription(EternalLocalization.ConfigText(
                "The circle shows on the map once you are within this many metres of its edge (0 = only when you reach the edge)."),
                new AcceptableValueRange<float>(0f, 5000f)));
            MapCircleWithin = cfg.Bind("Stones", "MapCircleWithin", 3000f, new ConfigDescription(EternalLocalization.ConfigText(
                "Only stones within this many metres get a circle (0 = all of them)."), new AcceptableValueRange<float>(0f, 20000f)));
            // A share of the radius from 0 to 0.9: with 0.2 and a 300 m circle, shrinking starts
            // 60 m inside the edge.
            MapCircleShrinkFrom = cfg.Bind("Stones", "MapCircleShrinkFrom", 0.2f, new ConfigDescription(EternalLocalization.ConfigText(
                "How far into the circle you must be before it starts to shrink, as a share of its radius (0.2 = 20% of the way in)."),
                new AcceptableValueRange<float>(0f, 0.9f)));
            // MapCircleMin and MapCircleMax are the two ends of the shrink: by default 300 m when
            // first seen, down to 20 m at the stone.
            MapCircleMin = cfg.Bind("Stones", "MapCircleMin", 20f, new ConfigDescription(EternalLocalization.ConfigText("Smallest circle radius in metres, when you are at the stone."),
                new AcceptableValueRange<float>(5f, 200f)));
            MapCircleMax = cfg.Bind("Stones", "MapCircleMax", 300f, new ConfigDescription(EternalLocalization.ConfigText("The circle's radius in metres when you first see it (before it starts to shrink)."),
                new AcceptableValueRange<float>(50f, 3000f)));
            MapCircleFill = cfg.Bind("Stones", "MapCircleFill", "#8A0303", EternalLocalization.ConfigText("The circle's fill colour as #RRGGBB (default blood red)."));
            MapCircleFillAlpha = cfg.Bind("Stones", "MapCircleFillAlpha", 0.3f, new ConfigDescription(EternalLocalization.ConfigText(
                "How solid the fill is: 1 = fully solid (hides the map under it), lower lets the map show through."),
                new AcceptableValueRange<float>(0f, 1f)));
            MapRuneColor = cfg.Bind("Stones", "MapRuneColor", "#000000", EternalLocalization.ConfigText("Colour of the runes (default black); used when MapBiomeColours is off."));
            MapRuneSpin = cfg.Bind("Stones", "MapRuneSpin", 3f, new ConfigDescription(EternalLocalization.ConfigText(
                "How fast the runes go round the circle, in degrees a second (0 = still)."),
                new AcceptableValueRange<float>(0f, 180f)));
            MapRunes = cfg.Bind("Stones", "MapRunes", true, EternalLocalization.ConfigText("Draw the runes round the inside of the circle."));
            // AcceptableValueList limits the style to the two named values.
            MapCircleStyle = cfg.Bind("Stones", "MapCircleStyle", "Stones", new ConfigDescription(EternalLocalization.ConfigText(
                "How a Corrupted Stones' area looks on the map. Stones = a ring of dark grey runes turning round a dark red cloud drifting in " +
                "the middle. Runes = the blood-red disc with rune rings. Both shrink as you close in (MapCircleShrinkFrom)."),
                new AcceptableValueList<string>("Stones", "Runes")));
            MapRuneWord = cfg.Bind("Stones", "MapRuneWord", "SVEIGDIR", EternalLocalization.ConfigText(
                "The outer ring of runes spells this word, repeated round the circle (letters A-Z; letters with no rune are skipped)."));
            MapInnerRing = cfg.Bind("Stones", "MapInnerRing", true, EternalLocalization.ConfigText("A second, smaller ring of runes that turns the opposite way."));
            MapInnerWord = cfg.Bind("Stones", "MapInnerWord", "ODIN", EternalLocalization.ConfigText(
                "The inner ring spells this word, repeated."));
            MapPulse = cfg.Bind("Stones", "MapPulse", true, EternalLocalization.ConfigText(
                "The runes light up one after another round each ring (the others stay dim)."));
            MapPulseSpeed = cfg.Bind("Stones", "MapPulseSpeed", 2.5f, new ConfigDescription(EternalLocalization.ConfigText(
                "How many runes a second the light travels."), new AcceptableValueRange<float>(0.5f, 12f)));
            MapBiomeColours = cfg.Bind("Stones", "MapBiomeColours", true, EternalLocalization.ConfigText(
                "Rune colour follows the stone's biome (green Black Forest, violet Swamp, ice blue Mountain, ...). Off: MapRuneColor for all."));
            MapIconWithin = cfg.Bind("Stones", "MapIconWithin", 50f, new ConfigDescription(EternalLocalization.ConfigText(
                "Once you come this close, the stone's own icon is pinned on its exact spot (with the circle), until it is defeated."),
                new AcceptableValueRange<float>(5f, 500f)));
            // 3.21: the guaranteed drop of a defeated stone (a vanilla item prefab name, an amount or min-max,
            // and an optional whole-number chance in percent after an @). Empty = none.
            StoneLoot = cfg.Bind("Stones", "StoneLoot", "Thunderstone:2-4@75, Coins:100-200", EternalLocalization.ConfigText(
                "Dropped by a defeated Corrupted Stone, every entry, on top of its gear: item prefab:amount or prefab:min-max, with an optional @chance " +
                "after it, separated by commas (e.g. Thunderstone:2-4@75, Coins:100-200: Thunderstone three times in four; no @ = always). Empty = none."));
            // Only exact matches of the two older default strings are replaced; a value the user
            // edited in any way is kept.
            if (StoneLoot.Value == "Thunderstone:2-4") StoneLoot.Value = "Thunderstone:2-4@75, Coins:100-200"; // 3.22
            if (StoneLoot.Value == "Thunderstone:2-4, Coins:100-200") StoneLoot.Value = "Thunderstone:2-4@75, Coins:100-200"; // 3.23
            StoneDrops = cfg.Bind("Stones", "StoneDrops", 3, new ConfigDescription(EternalLocalization.ConfigText(
                "Gear pieces a defeated stone drops, chosen like the elites' (best of its kind for a player nearby)."),
                new AcceptableValueRange<int>(0, 10)));
            // 3.11: the creature the stone erupts with on defeat: its death effects are played where it fell
            Explosion = cfg.Bind("Stones", "Explosion", "Biome", EternalLocalization.ConfigText(
                "Whose death a defeated corrupted stone explodes with. Biome = that biome's boss (Eikthyr, The Elder, Bonemass, Moder, Yagluth, The Queen, Fader); " +
                "or a creature prefab name (for example Eikthyr). Off = no explosion."));
            // At least 300 m; Relocate uses it as a hard minimum, not a target.
            RelocateDistance = cfg.Bind("Stones", "RelocateDistance", 1000f, new ConfigDescription(EternalLocalization.ConfigText(
                "A defeated stone rises again at least this far away, in the same biome where possible."), new AcceptableValueRange<float>(300f, 10000f)));
            EliteCount = cfg.Bind("Stones", "EliteCount", 5, new ConfigDescription(EternalLocalization.ConfigText("Elites per fight, appearing at random moments."), new AcceptableValueRange<int>(0, 30)));
            // Range 1-20; the level is the game's Character level, where 1 means no stars.
            EliteLevel = cfg.Bind("Stones", "EliteLevel", 5, new ConfigDescription(EternalLocalization.ConfigText("Level of the elites (vanilla: 2 = one star, 3 = two stars; higher with level mods)."), new AcceptableValueRange<int>(1, 20)));
            NemesisChance = cfg.Bind("Stones", "NemesisChance", 0.05f, new ConfigDescription(EternalLocalization.ConfigText(
                "(4.2.1, not compiled, untested) Chance that killing an ordinary stone creature (not an elite) makes a Nemesis rise from it: a corrupted, named, persistent creature " +
                "that remembers you and returns after it falls. It rises beside the corpse, after the kill. Needs the Nemesis system on."), new AcceptableValueRange<float>(0f, 1f)));
            NemesisEliteChance = cfg.Bind("Stones", "NemesisEliteChance", 0.25f, new ConfigDescription(EternalLocalization.ConfigText(
                "(4.2.1, not compiled, untested) Chance that killing a stone elite makes a Nemesis rise from it."), new AcceptableValueRange<float>(0f, 1f)));
            EliteModifiers = cfg.Bind("Stones", "EliteModifiers", 4, new ConfigDescription(EternalLocalization.ConfigText("Modifiers per elite (Juggernaut, Swift, Hardened, Warded; 4 = all)."), new AcceptableValueRange<int>(0, 4)));
            Creatures = cfg.Bind("Stones", "Creatures",
                "Meadows:Greyling,Neck,Boar,Greydwarf;BlackForest:Greydwarf,Greydwarf_Shaman,Skeleton,Greyling;" +
                "Swamp:Draugr,Draugr_Ranged,Blob,Leech,Skeleton_Poison;Mountain:Wolf,Hatchling,Fenring,Ulv,Bat;" +
                "Plains:Goblin,GoblinArcher,GoblinShaman,Deathsquito;Mistlands:Seeker,SeekerBrood,Tick;" +
                "AshLands:Charred_Melee,Charred_Archer,Asksvin,Volture;DeepNorth:Elaking,ElakingLantern,Skeleton_DeepNorth,JotunWitch",
                EternalLocalization.ConfigText(
                "Biome:Prefab,Prefab;... Creatures a corrupted stone sends in that biome. Unknown prefabs are skipped."));
            Elites = cfg.Bind("Stones", "Elites",
                "Meadows:Greydwarf_Elite,Greydwarf_Shaman;BlackForest:Troll,Greydwarf_Elite;Swamp:Abomination,Draugr_Elite;" +
                "Mountain:StoneGolem,Fenring_Cultist;Plains:GoblinBrute,GoblinShaman;Mistlands:SeekerBrute,Gjall;" +
                "AshLands:FallenValkyrie,Charred_Melee;DeepNorth:ElakingMole,JotunWarrior,Barka",
                EternalLocalization.ConfigText(
                "Biome:Prefab,Prefab;... Elites a corrupted stone sends in that biome."));
            BiomeLoot = cfg.Bind("Stones", "BiomeLoot",
                "Meadows:Flint:1-2,Feathers:1-2,LeatherScraps:1-2,DeerHide:1,Resin:1-3;" +
                "BlackForest:CopperOre:1-2,TinOre:1-2,TrollHide:1,FineWood:1-3,Thistle:1-2;" +
                "Swamp:IronScrap:1-2,Guck:1,Entrails:1-2,ElderBark:1-3,WitheredBone:1;" +
                "Mountain:SilverOre:1-2,WolfPelt:1,Obsidian:1-2,FreezeGland:1,Crystal:1;" +
                "Plains:BlackMetalScrap:1-2,Barley:1-3,Flax:1-3,LoxPelt:1,Needle:1-2;" +
                "Mistlands:BlackCore:1,Sap:1-2,Carapace:1-2,BlackMarble:1-2,ScaleHide:1;" +
                "AshLands:FlametalOreNew:1-2,CharredBone:1-2,AskHide:1,Blackwood:1-3,CelestialFeather:1",
                EternalLocalization.ConfigText(
                "Biome:Item:min-max,...;... What the corrupted stone's normal creatures may drop, besides their own drops. Unknown items are skipped."));
            // 3.27: materials follow the NEXT biome the world is heading for, and the gear is never from a
            // biome beyond it. GearBiomesAhead lets a world's best come from a biome beyond.
            LootFollowsKeys = cfg.Bind("Stones", "LootFollowsKeys", true, EternalLocalization.ConfigText(
                "Corrupted stone loot follows the world's progress ([LootGate] BiomeKeys): materials come from the NEXT biome to conquer, " +
                "and gear is never from beyond it. The gear is still chosen for the player (at least as good as theirs). Off: materials " +
                "from the stone's own biome, gear from any tier."));
            GearBiomesAhead = cfg.Bind("Stones", "GearBiomesAhead", 0, new ConfigDescription(EternalLocalization.ConfigText(
                "With LootFollowsKeys: gear may come from this many biomes past the next one (0 = up to the next biome)."),
                new AcceptableValueRange<int>(0, 7)));
            MaterialUpChance = cfg.Bind("Stones", "MaterialUpChance", 0.2f, new ConfigDescription(EternalLocalization.ConfigText(
                "With LootFollowsKeys: chance a material drop comes from one biome further up than the next one."),
                new AcceptableValueRange<float>(0f, 1f)));
            // MaterialShare is described as a share of this chance.
            NormalLootChance = cfg.Bind("Stones", "NormalLootChance", 0.15f, new ConfigDescription(EternalLocalization.ConfigText("Chance a normal stone creature drops one stack from BiomeLoot."), new AcceptableValueRange<float>(0f, 1f)));
            MaxMaterialDrops = cfg.Bind("Stones", "MaxMaterialDrops", 6, new ConfigDescription(EternalLocalization.ConfigText(
                "At most this many material stacks from BiomeLoot per stone fight, however many creatures you kill (0 = no limit)."),
                new AcceptableValueRange<int>(0, 100)));
            EliteDrops = cfg.Bind("Stones", "EliteDrops", 1, new ConfigDescription(EternalLocalization.ConfigText("Gear pieces each elite drops."), new AcceptableValueRange<int>(0, 5)));
            EliteLoot = cfg.Bind("Stones", "EliteLoot", "Highest", new ConfigDescription(EternalLocalization.ConfigText(
                "Elite gear: Highest = the best weapon (for the skill the player uses) or armour piece (for a slot they wear) in the game. AtLeastCurrent = a random one that is at least as good as theirs."),
                new AcceptableValueList<string>("Highest", "AtLeastCurrent")));
            Mist = cfg.Bind("Stones", "Mist", true, EternalLocalization.ConfigText("A red mist like the Putrid Hole's hangs around each stone until it is defeated."));
            MistColor = cfg.Bind("Stones", "MistColor", "#7A1010", EternalLocalization.ConfigText("Colour of the stone mist as #RRGGBB (default dark red)."));
            MistDensity = cfg.Bind("Stones", "MistDensity", 1f, new ConfigDescription(EternalLocalization.ConfigText("How thick the stone mist is."), new AcceptableValueRange<float>(0.1f, 3f)));
            // PovRollsNormal, PovRollsElite and PovRollsStone take fractional values; the text
            // says a fraction is a chance of one more roll.
            PovRollsNormal = cfg.Bind("Stones", "PovRollsNormal", 0.35f, new ConfigDescription(EternalLocalization.ConfigText("Path of Valheiman: extra loot rolls per normal stone creature (fractions are a chance)."), new AcceptableValueRange<float>(0f, 20f)));
            PovRollsElite = cfg.Bind("Stones", "PovRollsElite", 6f, new ConfigDescription(EternalLocalization.ConfigText("Path of Valheiman: extra loot rolls per stone elite."), new AcceptableValueRange<float>(0f, 50f)));
            PovEliteAsBoss = cfg.Bind("Stones", "PovEliteAsBoss", true, EternalLocalization.ConfigText("Path of Valheiman: stone elites roll from its boss loot (its best tables)."));
            // Range 0-10 stars for elite rolls.
            PovTopStars = cfg.Bind("Stones", "PovTopStars", 3, new ConfigDescription(EternalLocalization.ConfigText("Path of Valheiman: stone elites roll as at least this many stars."), new AcceptableValueRange<int>(0, 10)));
            SpeedLoot = cfg.Bind("Stones", "SpeedLoot", true, EternalLocalization.ConfigText(
                "The reward of a defeated stone follows how fast you beat it: the share of its creatures you killed within the WaveMinutes (less a " +
                "little for every second you needed after them). A flawless fast win gives SpeedMaxRolls / PovRollsStone times the boss loot rolls" +
                " and up to 3 more stars on them; a slow one gives 60% of the rolls. They roll as that biome's boss, so the top tier items are of that biome."));
            // Lower bound 0.6 matches the slow-win factor named in its text, so a perfect win
            // never pays less than a slow one.
            SpeedMaxRolls = cfg.Bind("Stones", "SpeedMaxRolls", 2f, new ConfigDescription(EternalLocalization.ConfigText(
                "SpeedLoot: the multiplier on PovRollsStone for a perfect, fast win (a slow one gets 0.6)."), new AcceptableValueRange<float>(0.6f, 5f)));
            ProgressLoot = cfg.Bind("Stones", "ProgressLoot", true, EternalLocalization.ConfigText(
                "The reward also follows how far your world has come: up to twice the boss loot rolls and 2 more stars once every boss, " +
                "Kall Fimbulbringer included, is beaten (in proportion to the world keys: bosses beaten out of 8)."));
            ExtraBossRolls = cfg.Bind("Stones", "ExtraBossRolls", false, EternalLocalization.ConfigText(
                "Off by default: a defeated stone no longer adds the extra Path of Valheiman boss loot rolls (PovRollsStone, SpeedLoot and ProgressLoot only " +
                "scale those rolls). Its reward is its gear pieces (StoneDrops), a certain Angelic item and, from the Mountain on (after Bonemass), upgrade materials. " +
                "Turn on to get the rolls back."));
            MaterialShare = cfg.Bind("Stones", "MaterialShare", 0.35f, new ConfigDescription(EternalLocalization.ConfigText(
                "Share of NormalLootChance that stone creatures use for BiomeLoot materials (creatures already drop their own materials). " +
                "1 = the old rate, 0 = no materials."), new AcceptableValueRange<float>(0f, 1f)));
            // 3.27 split: an Angelic item from the highest opened biomes, and
            // upgrade materials from the Mountain on (after Bonemass), by default.
            StoneAngelic = cfg.Bind("Stones", "AngelicReward", true, EternalLocalization.ConfigText(
                "Every defeated stone drops one Angelic item of the two highest biomes your world has opened (the stone's own biome when the progression limit is off)."));
            StoneUpgradeMats = cfg.Bind("Stones", "UpgradeMaterials", true, EternalLocalization.ConfigText(
                "A stone defeated in the Mountain or any later biome, once Bonemass is defeated (Loot BlessingUnlockKey), also drops the " +
                "upgrade materials listed in UpgradeMaterialList."));
            StoneUpgradeList = cfg.Bind("Stones", "UpgradeMaterialList", "Upgrader7Weapon:1-2, Upgrader7Armor:1-2", EternalLocalization.ConfigText(
                "Prefab:amount or prefab:min-max list of the upgrade materials (the Bloodgold Battle and Protection Blessings that the Angelic Forge uses)."));
            // Range 0-50 extra boss rolls for a defeated stone.
            PovRollsStone = cfg.Bind("Stones", "PovRollsStone", 10f, new ConfigDescription(EternalLocalization.ConfigText("Path of Valheiman: extra boss loot rolls when a stone is defeated."), new AcceptableValueRange<float>(0f, 50f)));
            PovModShare = cfg.Bind("Stones", "PovModShare", 1f, new ConfigDescription(EternalLocalization.ConfigText(
                "Path of Valheiman: the modifier-reward share sent with stone elite rolls (1 = the most item modifiers); normal creatures get half."), new AcceptableValueRange<float>(0f, 1f)));
            // Only "Max" or "Match" are accepted.
            EliteLootQuality = cfg.Bind("Stones", "EliteLootQuality", "Max", new ConfigDescription(EternalLocalization.ConfigText("Max = the item's highest upgrade level. Match = the same upgrade level as the player's own item (at least 1)."),
                new AcceptableValueList<string>("Max", "Match")));
        }

        /// <summary>
        /// Two independent patches: registering the prefab on ZNetScene.Awake, and paying loot
        /// before Character.OnDeath. Either can fail to resolve without affecting the other, and
        /// each failure is reported on its own.
        /// </summary>
        public static void Apply(Harmony h)
        {
            var awake = AccessTools.Method(typeof(ZNetScene), "Awake");
            if (awake != null)
                h.SafePatch(awake, postfix: new HarmonyMethod(typeof(CorruptedStones), nameof(ZNetAwakePostfix)));
            // A prefix runs before the game's own death handling, while the creature's ZDO and
            // position still hold the stone tags.
            var die = AccessTools.Method(typeof(Character), "OnDeath");
            if (die != null) h.SafePatch(die, prefix: new HarmonyMethod(typeof(CorruptedStones), nameof(OnDeathPrefix)));
            else BrareViaPlugin.Log.LogWarning("Corrupted Stones: Character.OnDeath not found; stone loot is off.");
        }

        /// <summary>
        /// Runs after every ZNetScene.Awake, so the registration is repeated for each new scene
        /// object; any exception is caught and logged so scene startup goes on.
        /// </summary>
        public static void ZNetAwakePostfix(ZNetScene __instance)
        {
            try
            {
                if (__instance == null) return;
                // If guard_stone is missing, BuildPrefab returns false with _prefab still null,
                // and the next Awake tries again.
                if (_prefab == null && !BuildPrefab(__instance)) return;
                var named = Fast.Field<Dictionary<int, GameObject>>(__instance, "m_namedPrefabs");
                // Both hashes map to the same GameObject, so a ZDO carrying either prefab id
                // instantiates the new stone.
                if (named != null) { named[Hash] = _prefab; named[OldHash] = _prefab; } // OldHash: saved stones still present keep their link
                // The Contains check keeps the list free of a second copy when the same scene
                // object already holds it.
                if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab);
                StoneStorm.PreloadThunder();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogError("Corrupted Stones: registration failed: " + e); }
        }

        /// <summary>
        /// Copies guard_stone under the inactive container, strips the parts of it that would act
        /// as a ward or buildable piece, scales it, marks it persistent and adds the CorruptedStone
        /// behaviour. Returns false only when guard_stone is not in the scene.
        /// </summary>
        static bool BuildPrefab(ZNetScene scene)
        {
            var src = scene.GetPrefab("guard_stone");
            if (src == null) { BrareViaPlugin.Log.LogError("Corrupted Stones: guard_stone not found; no stones."); return false; }
            _container = new GameObject("CorruptedStoneContainer");
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);
            // Instantiating under the inactive container keeps the copy inactive, so nothing on it
            // wakes up while it is edited.
            _prefab = UnityEngine.Object.Instantiate(src, _container.transform);
            _prefab.name = PrefabName;
            // guard_stone's private area, its circle, its wear and its build piece are taken off;
            // the component adds the waves, mist and loot.
            foreach (var keep in new[] { "PrivateArea", "CircleProjector", "WearNTear", "Piece" })
            {
                // Types are resolved by name; a name that resolves to nothing is passed over.
                // DestroyImmediate is used so the components are gone before the next GetComponent
                // and AddComponent calls on the same object.
                var t = AccessTools.TypeByName(keep); if (t == null) continue;
                foreach (var c in _prefab.GetComponentsInChildren(t, true)) UnityEngine.Object.DestroyImmediate(c);
            }
            // Multiplies the source scale: a guard_stone at scale 1 with Scale 2 becomes 2 on
            // every axis.
            _prefab.transform.localScale = _prefab.transform.localScale * Scale.Value;
            var view = _prefab.GetComponent<ZNetView>();
            // m_persistent on the view tells the game to keep the object's ZDO in the save.
            if (view != null) view.m_persistent = true;
            // Any Beacon left on the copy is also removed, including on children and inactive
            // ones.
            foreach (var b in _prefab.GetComponentsInChildren<Beacon>(true)) UnityEngine.Object.DestroyImmediate(b);
            _prefab.AddComponent<CorruptedStone>();
            BrareViaPlugin.Log.LogInfo($"Corrupted Stones: prefab '{PrefabName}' made from guard_stone (x{Scale.Value:0.##}).");
            return true;
        }

        /// <summary>
        /// The loot publish happens on every call; the rest of the work runs at most once per
        /// throttle interval. Clients only reach the intro page; everything after the server check
        /// is server-only.
        /// </summary>
        public static void Tick()
        {
            CorruptedLoot.Publish();
            if (_placing || Time.time < _nextPlaceCheck) return;
            // The next check is scheduled before the early returns, so a disabled or half-loaded
            // world is also polled only once per interval.
            _nextPlaceCheck = Time.time + Jit.Of(5f);
            var zn = ZNet.instance;
            if (!Enabled.Value || zn == null || ZoneSystem.instance == null) return;
            // While AppearAfterKey is not set, the stones of this world are taken away again.
            bool placed = false;
            bool unlocked = Unlocked();
            // A failed key read counts as not placed.
            try { placed = ZoneSystem.instance.GetGlobalKey(PlacedKey) || ZoneSystem.instance.GetGlobalKey(OldPlacedKey); }
            catch { }
            // Runs before the server check, so every client with a local player gets the intro
            // page.
            if (placed && unlocked) TellPlayer();
            // Every field checked here is used below; any of them missing also disarms the 30 s
            // wait.
            if (!zn.IsServer() || ZDOMan.instance == null || WorldGenerator.instance == null || _prefab == null)
            { _readyAt = -1f; return; }
            // The first ready tick only arms the delay; work starts 30 s later.
            if (_readyAt < 0f) { _readyAt = Time.time + 30f; return; }
            if (Time.time < _readyAt) return;
            // 4.6.15: saved stones of the old prefab get the new one, and are not counted twice
            MigrateOldIds();
            if (!_deduped)
            {
                _deduped = true;
                try { RemoveDuplicates(); }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: duplicate check failed: " + e.Message); }
            }
            // While the world is locked, stones and spot keys are taken away. The switch is also
            // reset, so an old request does not fire on unlock.
            if (!unlocked)
            {
                // placed here means a placement from an earlier unlock; _cleared makes the first
                // locked pass also clear stones that carry no placed key.
                if (placed || !_cleared) { _cleared = true; RemoveAll(); }
                if (PlaceMissingNow.Value) PlaceMissingNow.Value = false;
                return;
            }
            // Worked case: Count 100 with 90 spots gives "needed", and Place then claims the 10
            // missing spots.
            bool needed = PlaceMissingNow.Value;
            // A world short of Count is topped up now and then.
            if (placed && !needed && Time.time >= _nextCountCheck)
            {
                // A world that is already placed is counted about every five minutes; a shortfall
                // is only logged and acted on then.
                _nextCountCheck = Time.time + Jit.Of(300f);
                int now = Spots().Count;
                if (now < Count.Value)
                {
                    BrareViaPlugin.Log.LogInfo($"Corrupted Stones: {now} of {Count.Value} in the world; placing the missing ones.");
                    needed = true;
                }
            }
            // The spots already claimed are kept unchanged; their stones rise when somebody comes near.
            bool kept = placed;
            // Claimed spots get their stones as people come near, whether or not new spots are
            // about to be claimed.
            if (kept) Materialize();
            // A placed world with nothing missing stops here; an unplaced one falls through to its
            // first Place.
            if (kept && !needed) return;
            // The switch is cleared before the coroutine starts, so it fires once even while Place
            // is still running.
            if (needed) PlaceMissingNow.Value = false;
            BrareViaPlugin.Instance.StartCoroutine(Place());
        }

        /// <summary>Saved stones of the old prefab get the new one, and the old world key is renamed.
        /// The sweep retries every few minutes while a loaded stone of the old prefab was passed over.</summary>
        static void MigrateOldIds()
        {
            // Renames the old placed key and rewrites the prefab id of saved old-id ZDOs that are
            // not loaded in this scene. A ZDO whose object is live is skipped and sets
            // _migrateSkipped, which is the only thing that makes another sweep run in the same
            // session.
            if (Time.time < _nextMigrate) return;
            // a pass for this session is done unless it left a loaded one behind
            if (_migratedFor == ZNet.instance && !_migrateSkipped) return;
            // The first sweep of a session schedules a retry after about 20 s; a retry in the same
            // session waits about 300 s.
            _nextMigrate = Time.time + Jit.Of(_migratedFor == ZNet.instance ? 300f : 20f);
            _migratedFor = ZNet.instance;
            _migrateSkipped = false;
            try
            {
                var zs = ZoneSystem.instance;
                // The new key is set before the old one is removed, so the world never reads as
                // unplaced in between.
                if (zs != null && zs.GetGlobalKey(OldPlacedKey))
                {
                    EndlessReset.SetKeyPublic(PlacedKey);
                    zs.RemoveGlobalKey(OldPlacedKey);
                    BrareViaPlugin.Log.LogInfo("Corrupted Stones: world key 'drepatotems_placed' is now 'corruptedstones_placed'.");
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: world key move failed: " + e.Message); }
            try
            {
                if (!_setPrefabLooked)
                {
                    _setPrefabLooked = true;
                    _setPrefab = AccessTools.Method(typeof(ZDO), "SetPrefab", new[] { typeof(int) });
                }
                // Without SetPrefab the rename above still happens; only the id rewrite is
                // skipped.
                if (_setPrefab == null || ZDOMan.instance == null) return;
                int n = 0;
                foreach (var z in EndlessReset.AllZdosPublic())
                {
                    // Only old-id ZDOs are touched; ZDOs already on the new hash pass through.
                    if (z == null || z.GetPrefab() != OldHash) continue;
                    // A ZDO with a live instance in this scene is left alone and flagged, so the
                    // sweep returns for it later.
                    if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(z) != null)
                    { _migrateSkipped = true; continue; } // loaded here; retried next sweep
                    // A failing rewrite is swallowed per ZDO and not counted, so one bad entry
                    // does not stop the rest.
                    try { _setPrefab.Invoke(z, new object[] { Hash }); n++; }
                    catch { }
                }
                if (n > 0)
                {
                    _migrated += n;
                    BrareViaPlugin.Log.LogInfo($"Corrupted Stones: {n} saved stone(s) moved from '{OldPrefabName}' to '{PrefabName}' ({_migrated} so far).");
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: id move failed: " + e.Message); }
        }

        /// <summary>
        /// Starts from the world generator's height (30 when there is no generator) and asks the
        /// zone system for real ground from 5 m above it. Only a result above 0 replaces the start:
        /// generator 40 and ground 41.2 give 41.2, while a returned 0 keeps 40. Errors also keep
        /// the generator height.
        /// </summary>
        internal static float GroundY(float x, float z)
        {
            // Before 3.23 this stopped at the water surface, leaving a stone standing in the sea in
            // several spots, so ground is taken when the world has it.
            float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 30f;
            try
            {
                if (ZoneSystem.instance != null)
                {
                    float g = ZoneSystem.instance.GetGroundHeight(new Vector3(x, y + 5f, z));
                    if (g > 0f) y = g;
                }
            }
            catch { }
            return y;
        }
        // ── The claim spots, in the world key list ──
        // Every stone's spot is remembered as its own world key ("dtspot_X_Z"), so a transferred
        // world keeps the exact layout.

        internal static void SpotsChanged() => _spotsAt = -99f;

        /// <summary>
        /// Returns the shared cached list for up to 2 s; callers must not change it, since others
        /// receive the same instance.
        /// </summary>
        internal static List<(string key, Vector3 pos)> Spots()
        {
            // the map circles, the compass and the hunters call this often: a 2 s cache is fine
            if (_spots != null && Time.time - _spotsAt < 2f) return _spots;
            _spots = SpotsNow();
            _spotsAt = Time.time;
            return _spots;
        }
        /// <summary>
        /// Parses every world key that starts with dtspot_ (any case). "dtspot_120_-340" becomes
        /// (120, 0, -340); text after a space in the Z part is dropped, and keys that do not parse
        /// are skipped. The y of each position is always 0, so callers compare on x and z or look
        /// up ground height themselves.
        /// </summary>
        static List<(string key, Vector3 pos)> SpotsNow()
        {
            var list = new List<(string, Vector3)>();
            foreach (var k in EndlessReset.KeysPublic())
                if (k.StartsWith(SpotPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var xz = k.Substring(SpotPrefix.Length).Split('_');
                    if (xz.Length >= 2 && int.TryParse(xz[0], out int tx) && int.TryParse(xz[1].Split(' ')[0], out int tz))
                        list.Add((k, new Vector3(tx, 0f, tz)));
                }
            return list;
        }
        /// <summary>
        /// Positions are rounded to whole metres before they become a key: (123.6, y, -40.4) is
        /// stored as dtspot_124_-40.
        /// </summary>
        internal static void AddSpot(Vector3 p)
        {
            EndlessReset.SetKeyPublic($"{SpotPrefix}{Mathf.RoundToInt(p.x)}_{Mathf.RoundToInt(p.z)}");
            SpotsChanged();
        }
        /// <summary>Stone removed: the claims at its spot are freed.</summary>
        internal static void RemoveSpot(Vector3 p)
        {
            // SpotsNow rather than the cache, so spots added within the last 2 s are seen too.
            foreach (var (key, o) in SpotsNow())
                if (new Vector2(o.x - p.x, o.z - p.z).magnitude < 10f)
                {
                    EndlessReset.RemoveKeyPublic(key);
                    _made.Remove(key);
                }
            SpotsChanged();
        }

        /// <summary>A claimed spot gets its stone once somebody is within 200 metres of it; a stone
        /// already standing there takes the claim with no second one.</summary>
        static void Materialize()
        {
            if (Time.time < _nextMaterialize) return;
            _nextMaterialize = Time.time + Jit.Of(2f);
            var near = new List<Vector3>();
            if (Player.m_localPlayer != null) near.Add(Player.m_localPlayer.transform.position);
            // Peers are read by m_refPos; a server with no local player still materializes spots
            // near its connected peers.
            try { foreach (var peer in ZNet.instance.GetPeers()) if (peer != null) near.Add(peer.m_refPos); }
            catch { }
            if (near.Count == 0) return;
            List<Vector3> standing = null; // the stones already there, fetched on the first need
            foreach (var (key, pos) in Spots())
            {
                if (_made.Contains(key)) continue;
                if (!near.Any(n => new Vector2(n.x - pos.x, n.z - pos.z).magnitude < 200f)) continue;
                // The full ZDO scan is costly, so it runs at most once per pass and only when some
                // spot is actually due.
                if (standing == null) standing = EndlessReset.AllZdosPublic().Where(z => z != null && IsStoneHash(z.GetPrefab())).Select(z => z.GetPosition()).ToList();
                _made.Add(key);
                // A stone within 10 m counts as this spot's stone, which covers stones placed
                // before the spot list existed and the rounding of keys to whole metres.
                if (standing.Any(t => new Vector2(t.x - pos.x, t.z - pos.z).magnitude < 10f)) continue;
                var p = pos; p.y = GroundY(pos.x, pos.z);
                if (CreateZdo(p)) BrareViaPlugin.Log.LogInfo($"Corrupted Stones: the stone at ({pos.x:F0}, {pos.z:F0}) rises as you draw near.");
            }
        }

        /// <summary>Every corrupted stone at this spot: the known one and any other ZDO of a stone
        /// standing there.</summary>
        internal static int RemoveAt(Vector3 pos, ZNetView known)
        {
            int removed = 0;
            // DestroyZDO is resolved by reflection on each call and may be absent; then only
            // loaded instances are removed.
            var destroyZdo = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
            var seen = new List<ZDO>();
            if (known != null && known.IsValid()) seen.Add(known.GetZDO());
            foreach (var z in EndlessReset.AllZdosPublic())
                if (z != null && IsStoneHash(z.GetPrefab()) &&
                    new Vector2(z.GetPosition().x - pos.x, z.GetPosition().z - pos.z).magnitude < 10f && !seen.Contains(z))
                    seen.Add(z);
            foreach (var z in seen)
            {
                removed++;
                try
                {
                    // Ownership is taken first: the scene removal and the ZDO removal below both
                    // act for the owner.
                    z.SetOwner(ZDOMan.GetSessionID()); // only the owner may destroy
                    var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                    // The ZDO is only destroyed directly while ZDOMan still knows its id, since
                    // removing the instance may already have taken it away.
                    if (destroyZdo != null && ZDOMan.instance.GetZDO(z.m_uid) != null) destroyZdo.Invoke(ZDOMan.instance, new object[] { z });
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: could not remove one: " + e.Message); }
            }
            return removed;
        }

        /// <summary>
        /// Keeps the first stone seen at each 10 m spot, in the order the ZDOs are listed, and
        /// removes later ones there. Example: stones at (0,0) and (5,3) are about 5.8 m apart, so
        /// the second goes. Each surviving stone with no spot key within 10 m then gets one through
        /// AddSpot.
        /// </summary>
        static void RemoveDuplicates()
        {
            var all = EndlessReset.AllZdosPublic().Where(z => z != null && IsStoneHash(z.GetPrefab())).ToList();
            var keep = new List<Vector3>();
            int removed = 0;
            var destroyZdo = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
            foreach (var z in all)
            {
                var p = z.GetPosition();
                if (keep.Any(k => new Vector2(k.x - p.x, k.z - p.z).magnitude < 10f)) // a doubled spot
                {
                    z.SetOwner(ZDOMan.GetSessionID());
                    var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                    if (destroyZdo != null && ZDOMan.instance.GetZDO(z.m_uid) != null) destroyZdo.Invoke(ZDOMan.instance, new object[] { z });
                    removed++;
                }
                else keep.Add(p);
            }
            // the claims of stones standing outside the spot list (placed before 3.22)
            var spots = Spots();
            int claimed = 0;
            foreach (var p in keep)
                if (!spots.Any(sp => new Vector2(sp.pos.x - p.x, sp.pos.z - p.z).magnitude < 10f))
                { AddSpot(p); claimed++; }
            if (claimed > 0)
                BrareViaPlugin.Log.LogInfo($"Corrupted Stones: {claimed} existing stone(s) recorded as world spots.");
            BrareViaPlugin.Log.LogInfo(removed > 0 ? $"Corrupted Stones: removed {removed} duplicate stone(s) standing on another's spot; {keep.Count} remain." : $"Corrupted Stones: {keep.Count} stone(s) in this world.");
        }

        /// <summary>
        /// An empty or blank key means unlocked; a failed key read (for example with no zone system
        /// yet) counts as locked.
        /// </summary>
        static bool Unlocked()
        {
            var key = (AppearAfterKey.Value ?? "").Trim();
            if (key.Length == 0) return true;
            try { return ZoneSystem.instance.GetGlobalKey(key); }
            catch { return false; }
        }

        /// <summary>
        /// The two lines follow RequireClear: on, the win also needs every called creature dead;
        /// off, holding out is enough.
        /// </summary>
        internal static string WinRuleText()
        {
            return RequireClear.Value ? "Hold until the time runs out, then kill every creature the stones called."
                                      : "Hold until the time runs out; the creatures the stones called then vanish.";
        }

        /// <summary>
        /// WaveMinutes is shown with "0.#": 5 prints as 5, and 2.5 as 2.5.
        /// </summary>
        internal static string WakeMessageRule()
            => RequireClear.Value ? $"Survive {WaveMinutes.Value:0.#} minutes, then kill every creature they sent."
                                  : $"Survive {WaveMinutes.Value:0.#} minutes.";

        // 3.21: Hugin's page for the stones (shown once per session, a few seconds after the player is in)
        static void TellPlayer()
        {
            if (Player.m_localPlayer == null) { _tellAt = -1f; return; }
            if (_tellAt < 0f) { _tellAt = Time.time + 8f; return; }
            // float.MaxValue also passes the time test, so the explicit equality check is what
            // keeps the page from being shown every tick.
            if (Time.time < _tellAt || _tellAt == float.MaxValue) return;
            _tellAt = float.MaxValue;
            EndlessHugin.Show("BrareVia_Totems1");
        }

        /// <summary>
        /// Removes every stone ZDO (loaded ones through the scene, others by DestroyZDO after
        /// taking ownership), all spot keys, _made and both placed keys. With the placed keys gone,
        /// the next unlock makes Tick run a fresh Place.
        /// </summary>
        static void RemoveAll()
        {
            var destroyZdo = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
            int n = 0;
            foreach (var z in EndlessReset.AllZdosPublic())
            {
                if (z == null || !IsStoneHash(z.GetPrefab())) continue;
                // Through the scene, not DestroyZDO alone: a ZDO's ZNetView hears nothing of being
                // destroyed under it, so its waves and hunters would carry on.
                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                else if (destroyZdo != null) { z.SetOwner(ZDOMan.GetSessionID()); destroyZdo.Invoke(ZDOMan.instance, new object[] { z }); }
                n++;
            }
            // Spot keys are removed directly rather than through RemoveSpot, so the cache is
            // cleared once at the end instead of once per spot.
            foreach (var (key, _) in Spots()) { EndlessReset.RemoveKeyPublic(key); n++; } // the record goes too
            SpotsChanged();
            _made.Clear(); // positions can match another world's later; claims start clean there
            try { if (ZoneSystem.instance.GetGlobalKey(PlacedKey)) ZoneSystem.instance.RemoveGlobalKey(PlacedKey); }
            catch { }
            try { if (ZoneSystem.instance.GetGlobalKey(OldPlacedKey)) ZoneSystem.instance.RemoveGlobalKey(OldPlacedKey); }
            catch { }
            if (n > 0) BrareViaPlugin.Log.LogInfo($"Corrupted Stones: {n} stone(s) taken away until {AppearAfterKey.Value} is set.");
        }

        /// <summary>
        /// Claims want = Count minus existing spots, sampling up to 10 km from the origin with a
        /// world-seeded generator, so one world draws the same sequence of candidates. Candidates
        /// are collected per biome up to a quota and then taken round-robin across LandBiomes. Only
        /// spot keys are written; Materialize makes the stones later. Both exits go through Finish.
        /// </summary>
        static IEnumerator Place()
        {
            _placing = true;
            var log = BrareViaPlugin.Log;
            var existing = Spots().Select(x => x.pos).ToList();
            int want = Count.Value - existing.Count;
            // Nothing missing still goes through Finish, so the placed key is set and _placing is
            // cleared.
            if (want <= 0) { Finish(); yield break; }
            var wg = WorldGenerator.instance;
            // Only the spots are claimed here; a stone rises once somebody comes within 200 m of its
            // spot (see Materialize).
            float spacing2 = MinSpacing.Value * MinSpacing.Value;
            // Candidates are gathered for every land biome at once: a biome is kept until it has enough,
            // so a world gets an equal share of each biome where the map allows.
            var found = LandBiomes.ToDictionary(b => b, b => new List<Vector3>());
            // Fixed by world: one System.Random seeded from the world id for the whole walk.
            System.Random rng = new System.Random(ZNet.instance.GetWorldUID().GetHashCode() ^ 460599);
            // Per-biome quota with a margin: want 100 over 8 biomes gives ceil(12.5) + 2 = 15;
            // want 10 gives 2 + 2 = 4.
            int quota = Mathf.CeilToInt((float)want / LandBiomes.Length) + 2;
            for (int i = 0; i < 300000; i++) // up to 10 km out
            {
                // Yields a frame every 3000 samples, so the 300000-sample walk is spread over up
                // to 100 frames.
                if (i % 3000 == 2999) yield return null;
                double ang = rng.NextDouble() * Math.PI * 2.0;
                // Taking the square root of a uniform value spreads the points evenly by area over
                // the 10 km disc, instead of crowding them near the centre.
                double dist = Math.Sqrt(rng.NextDouble()) * 10000.0;
                float x = (float)(Math.Cos(ang) * dist), z = (float)(Math.Sin(ang) * dist);
                // Nothing within 160 m of the world origin.
                if (x * x + z * z < 160f * 160f) continue; // spawn
                var biome = wg.GetBiome(x, z);
                List<Vector3> list;
                // Biomes not in LandBiomes have no list, and a full list stops taking points, so
                // later samples only fill the biomes that are short.
                if (!found.TryGetValue(biome, out list) || list.Count >= quota) continue;
                float gy = wg.GetHeight(x, z);
                // Generator height below 31 is taken as under water.
                if (gy < 31f) continue; // under the water
                var p = new Vector3(x, gy, z);
                // Existing spots are compared on x and z only, since their y is 0; new candidates
                // in every biome's list are compared in 3D.
                if (!existing.Any(e => (new Vector2(e.x - p.x, e.z - p.z)).sqrMagnitude < spacing2)
                    && !found.Values.Any(l => l.Any(e => (e - p).sqrMagnitude < spacing2)))
                {
                    list.Add(p);
                    // Sampling stops early once every list together holds want plus two per biome,
                    // which leaves room for the round-robin below.
                    if (found.Values.Sum(l => l.Count) >= want + LandBiomes.Length * 2) break;
                }
            }
            // then round-robin across the biomes, so the world sees an even share of every biome
            var picks = new List<(Vector3 pos, Heightmap.Biome biome)>();
            // Round k takes the k-th candidate of each biome in LandBiomes order. With want 10 and
            // candidates in every biome, round 0 takes 8 and round 1 takes 2 (Meadows,
            // BlackForest). A round that adds nothing ends the loop, so a world short of
            // candidates claims fewer than want.
            for (int k = 0; picks.Count < want; k++)
            {
                bool any = false;
                foreach (var b in LandBiomes)
                    if (k < found[b].Count && picks.Count < want) { picks.Add((found[b][k], b)); any = true; }
                if (!any) break;
            }
            int placed = 0;
            foreach (var (p, _) in picks)
            {
                AddSpot(p);
                placed++;
            }
            // The message reports the claimed spots per biome, not standing stones.
            log.LogInfo($"Corrupted Stones: {AppearAfterKey.Value} is set: placed {placed} corrupted stone(s): " +
                        string.Join(", ", LandBiomes.Select(b => $"{b} {picks.Count(x => x.biome == b)}").ToArray()) + ".");
            Finish();
        }

        /// <summary>
        /// Marks the world as placed and frees Tick to start another placement; a failure setting
        /// the key is swallowed so _placing is always cleared.
        /// </summary>
        static void Finish()
        {
            try { EndlessReset.SetKeyPublic(PlacedKey); }
            catch { }
            _placing = false;
        }

        /// <summary>
        /// Creates a stone ZDO at pos through ZDOMan.CreateNewZDO(Vector3, int), looked up once by
        /// its exact parameter types. It then sets the prefab id again, gives a random yaw and
        /// marks the ZDO persistent through a property or a field, whichever exists. Returns true
        /// once the ZDO exists, even if saving could not be confirmed, which is warned about once.
        /// </summary>
        static bool CreateZdo(Vector3 pos)
        {
            try
            {
                if (_createZdo == null)
                    _createZdo = AccessTools.GetDeclaredMethods(typeof(ZDOMan)).FirstOrDefault(mt =>
                        mt.Name == "CreateNewZDO" && mt.GetParameters().Length == 2 &&
                        mt.GetParameters()[0].ParameterType == typeof(Vector3) && mt.GetParameters()[1].ParameterType == typeof(int));
                if (_createZdo == null) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: ZDOMan.CreateNewZDO(Vector3, int) not found; cannot place stones."); return false; }
                var zdo = (ZDO)_createZdo.Invoke(ZDOMan.instance, new object[] { pos, Hash });
                if (zdo == null) return false;
                var setPrefab = AccessTools.Method(typeof(ZDO), "SetPrefab", new[] { typeof(int) });
                if (setPrefab != null) setPrefab.Invoke(zdo, new object[] { Hash });
                // Only the yaw is random (0-360°), so every stone stands upright.
                zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var persist = AccessTools.Property(typeof(ZDO), "Persistent");
                if (persist != null && persist.CanWrite) persist.SetValue(zdo, true, null);
                else AccessTools.Field(typeof(ZDO), "m_persistent")?.SetValue(zdo, true);
                // Reads the flag back to check that the write took effect.
                bool saved = persist != null ? (bool)persist.GetValue(zdo, null) : (bool)(AccessTools.Field(typeof(ZDO), "m_persistent")?.GetValue(zdo) ?? false);
                if (!saved && !_warnedPersist) { _warnedPersist = true; BrareViaPlugin.Log.LogWarning("Corrupted Stones: new stones could not be marked to be saved; they may vanish after a restart."); }
                return true;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: could not place one: " + e.Message); return false; }
        }

        /// <summary>A stone that was defeated rises again far away (same biome if possible).</summary>
        internal static IEnumerator Relocate(Vector3 from, Heightmap.Biome biome)
        {
            var wg = WorldGenerator.instance;
            if (wg == null) yield break;
            var others = Spots().Select(x => x.pos).ToList();
            float far = RelocateDistance.Value, spacing2 = MinSpacing.Value * MinSpacing.Value;
            // Player positions are taken once at the start; players who move during the search are
            // not seen.
            var players = Player.GetAllPlayers().Where(p => p != null).Select(p => p.transform.position).ToList();
            Vector3? any = null;
            for (int i = 0; i < 60000; i++)
            {
                if (i % 2000 == 1999) yield return null;
                double ang = UnityEngine.Random.value * Math.PI * 2.0;
                double dist = Math.Sqrt(UnityEngine.Random.value) * 10000.0;
                float x = (float)(Math.Cos(ang) * dist), z = (float)(Math.Sin(ang) * dist);
                // Same 160 m exclusion around the world origin as in Place.
                if (x * x + z * z < 160f * 160f) continue;
                var p = new Vector3(x, 0f, z);
                if (new Vector2(x - from.x, z - from.z).magnitude < far) continue;
                var b = wg.GetBiome(x, z);
                if (!LandBiomes.Contains(b)) continue;
                float gy = GroundY(x, z);
                if (gy < 31f) continue; // under the water
                p.y = gy;
                if (others.Any(o => new Vector2(o.x - p.x, o.z - p.z).sqrMagnitude < spacing2)) continue;
                if (players.Any(o => (o - p).sqrMagnitude < 40000f)) continue; // not next to a player
                if (b == biome) { any = p; break; }
                // Keeps only the first other-biome candidate as the fallback; the search goes on
                // for a same-biome one.
                if (any == null) any = p;
            }
            if (any != null) AddSpot(any.Value); // the claim takes; the stone rises when someone draws near
            if (any != null)
                BrareViaPlugin.Log.LogInfo($"Corrupted Stones: a new stone will rise at ({any.Value.x:F0}, {any.Value.z:F0}) ({wg.GetBiome(any.Value)}) when someone comes near.");
            else BrareViaPlugin.Log.LogWarning("Corrupted Stones: no place found for a new stone.");
        }

        /// <summary>Which creature explodes when a stone dies: the stone's biome boss, a named
        /// creature for every stone, or none at all.</summary>
        internal static string BossFor(Heightmap.Biome b)
        {
            var setting = (Explosion.Value ?? "Biome").Trim();
            if (setting.Equals("Off", StringComparison.OrdinalIgnoreCase)) return null;
            if (!setting.Equals("Biome", StringComparison.OrdinalIgnoreCase)) return setting;
            return BiomeBoss.TryGetValue(b, out var boss) ? boss : "Eikthyr";
        }

        /// <summary>Plays the boss's death effects where the stone stood. A ragdoll effect is replaced
        /// by its own remove effects, and an effect holding a character is skipped, so nothing is thrown
        /// about or hit. Effects with a ZNetView are made with its init switched off, and every copy is
        /// destroyed after 20 seconds.</summary>
        internal static void Explode(Vector3 pos, Heightmap.Biome biome)
        {
            try
            {
                string boss = BossFor(biome);
                // An unknown name, or a prefab with no Character, ends here, with a log line only
                // when a name was set.
                GameObject prefab = boss != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(boss) : null;
                Character orig = prefab != null ? prefab.GetComponent<Character>() : null;
                if (orig == null) { if (boss != null) BrareViaPlugin.Log.LogInfo("Corrupted Stones: no creature '" + boss + "' to explode like."); return; }
                var effects = new List<GameObject>();
                // Walks a death-effect list; a ragdoll entry is replaced by a walk over its own
                // remove-effect list, so nested ragdolls are followed too.
                void AddFrom(EffectList list)
                {
                    if (list == null || list.m_effectPrefabs == null) return;
                    foreach (var d in list.m_effectPrefabs)
                    {
                        if (d == null || !d.m_enabled || d.m_prefab == null) continue;
                        var rd = d.m_prefab.GetComponentInChildren<Ragdoll>(true); // throws its pieces and hits
                        if (rd != null) AddFrom(AccessTools.Field(typeof(Ragdoll), "m_removeEffect")?.GetValue(rd) as EffectList); // ...but its plops
                        else if (d.m_prefab.GetComponentInChildren<Character>(true) != null) continue; // its hit
                        else effects.Add(d.m_prefab);
                    }
                }
                AddFrom(orig.m_deathEffects);
                // Static switch on ZNetView, set only around the creation of a networked effect
                // copy; the finally puts it back even if Instantiate throws.
                var forceInit = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
                foreach (var eff in effects)
                {
                    bool netted = eff.GetComponent<ZNetView>() != null;
                    if (netted) forceInit?.SetValue(null, true);
                    // Each copy appears 1.5 m above the given position with no rotation and is
                    // removed after 20 s.
                    try { UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(eff, pos + Vector3.up * 1.5f, Quaternion.identity), 20f); }
                    finally { if (netted) forceInit?.SetValue(null, false); }
                }
                BrareViaPlugin.Log.LogInfo(effects.Count > 0
                    ? $"Corrupted Stones: exploded like {boss} ({string.Join(", ", effects.Select(x => x.name).ToArray())})."
                    : $"Corrupted Stones: '{boss}' has no death effect that can be played here.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones: explosion failed: " + e.Message); }
        }

        // Whatever a stone's creature dies of, gear + materials for a nearby player
        public static void OnDeathPrefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                var view = __instance.GetComponent<ZNetView>();
                // 4.6.5: only the owner of the creature pays out
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var zdo = view.GetZDO();
                if (string.IsNullOrEmpty(zdo.GetString(TagId, ""))) return;
                var pos = __instance.transform.position;
                // The biome is read from the creature's own "dt_biome" int, with Meadows when it
                // is missing.
                var biome = (Heightmap.Biome)zdo.GetInt("dt_biome", (int)Heightmap.Biome.Meadows);
                ThorQuests.StoneCreatureDied(__instance, zdo.GetBool(TagElite, false), pos); // Thor kill credit (4.2.27)
                // 4.2.1: a defeated stone creature or elite may make a Nemesis rise (chance in its own config).
                RiseNemesis(__instance, zdo.GetBool(TagElite, false), pos);
                if (zdo.GetBool(TagElite, false)) CorruptedLoot.DropElite(pos);
                else
                {
                    // at most MaxMaterialDrops material stacks per stone
                    string stoneId = zdo.GetString(TagId, "");
                    int neglectCap = MaxMaterialDrops.Value;
                    _materialDrops.TryGetValue(stoneId, out int spent);
                    // Cap check: with a cap of 6, the seventh and later normal kills for the same
                    // stone id drop no material stack.
                    if (neglectCap > 0 && spent >= neglectCap) return;
                    // The count only rises when DropNormal reports that it dropped, so kills that
                    // roll nothing do not use up the cap.
                    if (CorruptedLoot.DropNormal(pos, CorruptedLoot.MaterialBiome(biome))) _materialDrops[stoneId] = spent + 1;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stones loot: " + e.Message); }
        }

        // 4.6.5: the material stacks dropped so far, per stone
        static readonly Dictionary<string, int> _materialDrops = new Dictionary<string, int>();

        /// <summary>4.2.1: a fallen stone creature or elite may make a Nemesis rise (chances in its own
        /// config lines): a new creature of its kind is made 5 metres from it, at its level, marked as
        /// corrupted and promoted by the Nemesis manager; it then hunts. Only when the roll passes and
        /// the Nemesis system is on.</summary>
        static void RiseNemesis(Character dead, bool elite, Vector3 pos)
        {
            try
            {
                // Random.value is in [0,1], and the roll passes below the chance: 0.05 passes
                // about once in twenty kills, and 0 or less never passes.
                float chance = elite ? NemesisEliteChance.Value : NemesisChance.Value;
                var mgr = EternalNemesisSystem.NemesisFeature.Manager;
                if (chance <= 0f || mgr == null || UnityEngine.Random.value >= chance ||
                    ZNetScene.instance == null) return;
                // The new creature is the prefab named after the dead creature's object.
                var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(dead.gameObject));
                if (prefab == null) return;
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                // A random point on a 5 m circle around the body, set 0.5 m above ground.
                Vector3 at = pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 5f;
                at.y = GroundY(at.x, at.z) + 0.5f;
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var ch = go.GetComponent<Character>();
                var view = go.GetComponent<ZNetView>();
                // A copy that is not a character with a valid ZNetView is removed at once.
                if (ch == null || view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); return; }
                view.GetZDO().Set("ed_corrupt", true); // marks it as a corrupted creature
                int lvl = dead.GetLevel();
                if (lvl > 1) ch.SetLevel(lvl);
                // If the manager refuses the promotion, the copy is removed through the scene,
                // since it is networked.
                if (!mgr.TryPromote(ch)) { ZNetScene.instance.Destroy(go); return; }
                var ai = go.GetComponent<MonsterAI>();
                // The two AI calls are wrapped one by one, so a failing SetHuntPlayer does not
                // stop Alert.
                if (ai != null) { try { ai.SetHuntPlayer(true); } catch { } try { ai.Alert(); } catch { } } // a risen Nemesis hunts
                BrareViaPlugin.Log.LogInfo("Corrupted Stone: a Nemesis rose from a fallen '" + Utils.GetPrefabName(dead.gameObject) + "' (" + mgr.NameOf(ch) + ").");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stone Nemesis rise skipped: " + e.Message); }
        }

        // Parsed on each call, so config edits apply at once
        internal static string[] ListFor(ConfigEntry<string> entry, Heightmap.Biome biome)
        {
            foreach (var part in (entry.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Split with a limit of 2, so any later colons stay in the entry part.
                var bits = part.Split(new[] { ':' }, 2);
                if (bits.Length != 2 || !bits[0].Trim().Equals(biome.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                return bits[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(x => x.Trim()).Where(x => x.Length > 0 && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(x) != null).ToArray();
            }
            return Array.Empty<string>();
        }
    }
}
