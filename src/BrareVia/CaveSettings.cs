/*
 * Registers the cave dungeon's options as BepInEx config entries in the "Cave" section and keeps
 * them in static fields for the rest of the mod to read. It also upgrades older config files once.
 * Init must run before anything reads the fields: until then every entry is null, and reading
 * .Value would throw. Only the three scale properties at the end handle that case, by returning 1.
 * Inside Init, two stored marker entries (AllBiomesApplied and DefaultsVersion) let the migration
 * steps run once per config file, so values a player sets later are kept.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    // Settings of the cave dungeon (config section "Cave").
    internal static class CaveSettings
    {
        /// <summary>
        /// Scales every room and hall. Read it through Scale, so a missing Init or an out-of-range
        /// value still gives a usable factor.
        /// </summary>
        internal static ConfigEntry<float> SizeScale;
        /// <summary>
        /// Applies to rooms only, on top of SizeScale. Read it through RoomW, which clamps it to
        /// 1..2.
        /// </summary>
        internal static ConfigEntry<float> RoomWidthScale;
        /// <summary>
        /// Applies to rooms only, on top of SizeScale. Read it through RoomH, which clamps it to
        /// 1..3.
        /// </summary>
        internal static ConfigEntry<float> RoomHeightScale;
        internal static ConfigEntry<bool> Doors;
        internal static ConfigEntry<bool> DoorSymbols;
        internal static ConfigEntry<bool> DoorLights;
        internal static ConfigEntry<bool> AshlandsChests;
        internal static ConfigEntry<bool> BiomeDecor;
        internal static ConfigEntry<bool> BiomeLights;
        /// <summary>
        /// Stored under the key HallStoneFloor, not the field's name. Changing that key makes
        /// BepInEx look up a different entry, so the saved value would no longer be read.
        /// </summary>
        internal static ConfigEntry<bool> HallFloor;
        internal static ConfigEntry<bool> HallTorches;
        internal static ConfigEntry<bool> BiomeFloor;
        /// <summary>
        /// Free text: nothing in Init limits it to the styles its description names.
        /// </summary>
        internal static ConfigEntry<string> BiomeFloorStyle;
        internal static ConfigEntry<float> BiomeDecorAmount;
        internal static ConfigEntry<float> BossRoomHeight;
        internal static ConfigEntry<int> LightBudget;
        /// <summary>
        /// Free text of Biome=number pairs, stored as given; Init does not parse it.
        /// </summary>
        internal static ConfigEntry<string> GameTextureLayers;
        internal static ConfigEntry<bool> RoomStoneFloor;
        internal static ConfigEntry<bool> LinearPath;
        /// <summary>
        /// A ground layer index, kept within 0..15 by the range given in Init.
        /// </summary>
        internal static ConfigEntry<int> StoneFloorLayer;
        /// <summary>
        /// The declared default is 150, but the DefaultsVersion 5 step turns 150 into 200, so a
        /// fresh config ends up with 200.
        /// </summary>
        internal static ConfigEntry<int> MaxRooms;
        /// <summary>
        /// Stored under the key RestStopEvery.
        /// </summary>
        internal static ConfigEntry<int> RestEvery;
        internal static ConfigEntry<bool> RestStops;
        internal static ConfigEntry<float> BigRoomAreaPerCreature;
        internal static ConfigEntry<float> SideBranchGap;
        internal static ConfigEntry<int> MaxLargeRooms;
        internal static ConfigEntry<bool> AllRoomsLargeHeight;
        internal static ConfigEntry<float> HallCreatureChance;
        /// <summary>
        /// Bound in Init, then forced to false once by the AllBiomesApplied step.
        /// </summary>
        internal static ConfigEntry<bool> NewestKeyOnly;
        /// <summary>
        /// Stored under the key CreatureHealthMultiplier.
        /// </summary>
        internal static ConfigEntry<float> CreatureHealth;

        /// <summary>
        /// Binds every entry to cfg; BepInEx uses the given default where the file lacks the entry.
        /// Then it applies the one-time migrations. Each migration must come after the Bind of the
        /// entries it writes, which is why the marker entries and their steps follow those entries.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            AshlandsChests = cfg.Bind("Cave", "AshlandsChests", true, EternalLocalization.ConfigText("Cave dungeon chests are the chest of the Ashlands fortress (the charred chest from the fortress tower) instead of the black metal chest. They are still filled by hand with the loot of their room's biome, so the fortress chest's own starter loot is cleared. If the game has no such chest the black metal chest is used and the log says so. Off = the black metal chest."));
            // AcceptableValueRange keeps the value within 0.5..2; the Scale property clamps to the
            // same bounds again.
            SizeScale = cfg.Bind("Cave", "SizeScale", 1.15f, new ConfigDescription(EternalLocalization.ConfigText("How big the rooms and halls of a cave dungeon are. 1 = the default (wide halls 8 m, rooms 16 to 48 m across). Bigger makes fewer, roomier chambers fit in the cave's box; smaller goes back toward the old cramped caves."), new AcceptableValueRange<float>(0.5f, 2f)));
            RoomWidthScale = cfg.Bind("Cave", "RoomWidthScale", 1.3f, new ConfigDescription(EternalLocalization.ConfigText("On top of SizeScale: how much wider the ROOMS are (not the halls, which keep their size). 1 = as SizeScale gives. The biome of a room has more floor to show."), new AcceptableValueRange<float>(1f, 2f)));
            // Its description is a plain string, not passed through EternalLocalization.ConfigText
            // like its neighbours, and it has no value range.
            AllRoomsLargeHeight = cfg.Bind("Cave", "AllRoomsLargeHeight", true, "(4.3.1) Small and medium rooms in a cave dungeon are as high as the large rooms (12 to 13 m before RoomHeightScale). Applies to caves made from now on.");
            RoomHeightScale = cfg.Bind("Cave", "RoomHeightScale", 1.7f, new ConfigDescription(EternalLocalization.ConfigText("On top of SizeScale: how much taller the ROOMS are (not the halls). Tall rooms feel like open caverns and leave room for the camera to zoom out."), new AcceptableValueRange<float>(1f, 3f)));
            Doors = cfg.Bind("Cave", "Doors", true, EternalLocalization.ConfigText("Put a stone door in front of every room of a cave dungeon (not the halls or the entrance). Click it to raise it. Creatures cannot open them, so what lives in a room stays in it until you let it out."));
            DoorSymbols = cfg.Bind("Cave", "DoorSymbols", true, EternalLocalization.ConfigText("Mark each door with a glowing symbol of the biome of the creatures and chest behind it (leaf = Meadows, tree = Black Forest, drops = Swamp, peak = Mountain, sun = Plains, diamond = Mistlands, flame = Ashlands, snowflake = Deep North)."));
            DoorLights = cfg.Bind("Cave", "DoorLights", true, EternalLocalization.ConfigText("Let each door symbol give off a little light in its biome's colour. Turn off if a big cave costs frames."));
            LightBudget = cfg.Bind("Cave", "LightBudget", 12, new ConfigDescription(EternalLocalization.ConfigText("How many of the mod's little lights (cave braziers, glowing biome things, the Stone's torches) shine at once: the nearest ones within 45 m. Every shining light makes the graphics card draw what it touches again, so fewer = more frames in big caves."), new AcceptableValueRange<int>(2, 64)));
            BossRoomHeight = cfg.Bind("Cave", "BossRoomHeight", 20f, new ConfigDescription(EternalLocalization.ConfigText("How high the ceiling of a cave dungeon's boss rooms is (metres), so the biggest creatures fit: trolls, Abominations, Gjall and the bosses. Other rooms keep their height (8 to 13 m). Only the ceiling rises, never into a room above."), new AcceptableValueRange<float>(10f, 40f)));
            BiomeDecor = cfg.Bind("Cave", "BiomeDecor", true, EternalLocalization.ConfigText("Decorate each cave room for the biome behind its door: its rock colour, its fires and its own things (Meadows moss, mushrooms and grass; Black Forest roots, stumps and blue thistle; Swamp mud, rotten logs and glowing mushrooms; Mountain snow and ice crystals; Plains sand, dry grass and fuling totems; Mistlands purple crystals and black stone lamps; Ashlands lava cracks and embers; Deep North snow and ice). Halls and the entrance keep the plain grey rock. Off: every room is plain grey rock."));
            BiomeDecorAmount = cfg.Bind("Cave", "BiomeDecorAmount", 2.5f, new ConfigDescription(EternalLocalization.ConfigText("How many of each room's biome things (moss, grass, mushrooms, roots, stumps, snow, crystals, sand, totems, lamps, lava...) are placed, compared with the first version (1 = that amount). More fill a room better; every one is a small local object."), new AcceptableValueRange<float>(0.5f, 6f)));
            HallFloor = cfg.Bind("Cave", "HallStoneFloor", false, EternalLocalization.ConfigText("Line the halls (the passages between rooms) with the big square stone floor blocks from the build menu. Each block is a local object, nothing is saved or sent."));
            BiomeFloor = cfg.Bind("Cave", "BiomeFloor", false, EternalLocalization.ConfigText("Lay a ground that looks like a room's biome (Ashlands ash, Plains dry earth, Deep North snow...) over the room's rock floor, with the walls and ceiling staying cave rock. The ground is a generated tiling texture, drawn unlit. If no shader can be found, nothing is added and the room keeps the rock floor. Turn off if the ground looks wrong."));
            BiomeFloorStyle = cfg.Bind("Cave", "BiomeFloorStyle", "Generated", EternalLocalization.ConfigText("How the biome ground looks: \"Generated\" uses a drawn tiling texture, \"GameTexture\" copies the game's own ground pictures onto the floor (the layer for each biome is picked by colour; the log lists them), \"Terrain\" uses the game's terrain material (did not draw in testing). Generated is the default because Terrain did not draw on the cave floor in testing (the room kept the plain rock floor)."));
            GameTextureLayers = cfg.Bind("Cave", "GameTextureLayers", "AshLands=7,DeepNorth=-1,Mountain=-1", EternalLocalization.ConfigText("For BiomeFloorStyle GameTexture: which of the game's ground layers a biome uses, as Biome=number pairs separated by commas, e.g. \"AshLands=5,Swamp=3\". -1 means the generated ground for that biome. Without an entry the layer is picked by colour; the log lists the layers and the picks. Biome names: Meadows, BlackForest, Swamp, Mountain, DeepNorth, Plains, AshLands, Mistlands."));
            LinearPath = cfg.Bind("Cave", "LinearPath", true, EternalLocalization.ConfigText("Linear cave: one way out of the entrance, then one main path in one direction (it only turns when it meets a wall), with short side halls and rooms branching off it that end after a few rooms. Off = the older growth with more wandering and a second passage out of the entrance."));
            RoomStoneFloor = cfg.Bind("Cave", "RoomStoneFloor", false, EternalLocalization.ConfigText("Lay a flat stone floor (the game's grey rock ground picture) over the floor of every room, one mesh a room. Does nothing while BiomeFloor is on."));
            StoneFloorLayer = cfg.Bind("Cave", "StoneFloorLayer", 4, new ConfigDescription(EternalLocalization.ConfigText("Which of the game's 16 ground layers the stone floor uses (the log lists their average colours: grey ones are 4, 5, 12, 13, 15)."), new AcceptableValueRange<int>(0, 15)));
            HallTorches = cfg.Bind("Cave", "HallTorches", true, EternalLocalization.ConfigText("A torch in every hall, on alternating sides, so the way between rooms is lit evenly. They are among the lights counted by LightBudget."));
            MaxRooms = cfg.Bind("Cave", "MaxRooms", 150, new ConfigDescription(EternalLocalization.ConfigText("The most rooms and halls one cave dungeon may have (the Dungeons MaxRooms setting still applies to the regular BrareVia). Fewer, bigger rooms make a cave easier to get through."), new AcceptableValueRange<int>(20, 400)));
            BigRoomAreaPerCreature = cfg.Bind("Cave", "BigRoomAreaPerCreature", 150f, new ConfigDescription(EternalLocalization.ConfigText("Big rooms hold more creatures: one more for every this many square metres a room has above 300 (at most 5 more, 3 in a boss room). 0 = off (every room holds what its size class gave before). Strong creatures still stop at the room's danger budget."), new AcceptableValueRange<float>(0f, 600f)));
            SideBranchGap = cfg.Bind("Cave", "SideBranchGap", 2f, new ConfigDescription(EternalLocalization.ConfigText("Linear cave: the space (metres) kept between one pair of side rooms and the next along the main path. Smaller = more side branches (the old value was 6). A branch that does not fit is skipped as before."), new AcceptableValueRange<float>(0f, 12f)));
            MaxLargeRooms = cfg.Bind("Cave", "MaxLargeRooms", 30, new ConfigDescription(EternalLocalization.ConfigText("Linear cave: the most large rooms one cave may have (the old value was 20)."), new AcceptableValueRange<int>(0, 60)));
            NewestKeyOnly = cfg.Bind("Cave", "NewestKeyOnly", false, EternalLocalization.ConfigText("(not compiled, untested) Every cave room (its creatures, its look and its chest) uses the biome of your newest world boss key or the one after it (e.g. Ashlands and Deep North); never older ones. Boss rooms use the one after it. Off: any biome of the keys you have, newer ones likelier."));
            // Marker entry: false in a config that has never run this step. While it is false, the
            // next line overwrites any saved NewestKeyOnly with false and sets the marker. So the
            // override happens only once, and a later choice of true survives restarts.
            var applied = cfg.Bind("Cave", "AllBiomesApplied", false, "Internal: the NewestKeyOnly default was changed to false once (4.4.39).");
            if (!applied.Value) { NewestKeyOnly.Value = false; applied.Value = true; }
            CreatureHealth = cfg.Bind("Cave", "CreatureHealthMultiplier", 1.2f, new ConfigDescription(EternalLocalization.ConfigText("(not compiled, untested) Creatures born in a cave dungeon get this much health on top of everything else (1.2 = 20% more, 1 = off). Applied once per creature, after the difficulty scaling."), new AcceptableValueRange<float>(1f, 5f)));
            HallCreatureChance = cfg.Bind("Cave", "HallCreatureChance", 0.35f, new ConfigDescription(EternalLocalization.ConfigText("The chance a hall (a passage between rooms) holds one creature of the cave's current biome. Not the entrance, the way out or a rest stop. 0 = halls stay empty."), new AcceptableValueRange<float>(0f, 1f)));
            RestStops = cfg.Bind("Cave", "RestStops", true, EternalLocalization.ConfigText("Rest stops: some halls along the main path of a cave get a sign that says \"Rest, take a break\", a brazier and no creatures (halls never hold any). At least one in every cave."));
            RestEvery = cfg.Bind("Cave", "RestStopEvery", 12, new ConfigDescription(EternalLocalization.ConfigText("About one rest stop for every this many halls on the main path (always at least one a cave). Lower = more rest stops."), new AcceptableValueRange<int>(4, 60)));
            // Changes older defaults once per config file; values set afterwards stay.
            var version = cfg.Bind("Cave", "DefaultsVersion", 1, EternalLocalization.ConfigText("Internal: lets a newer version change the cave defaults once."));
            // The old default SizeScale of 1 becomes 1.15. The comparison uses a 0.001 tolerance
            // because it is a float, and a custom value such as 1.4 is left alone. Every step also
            // raises the version, so a version-1 file runs all four steps in one call and a
            // version-3 file runs only the last two.
            if (version.Value < 2) { if (Mathf.Abs(SizeScale.Value - 1f) < 0.001f) SizeScale.Value = 1.15f; version.Value = 2; }
            // Unlike the step above, this turns BiomeFloor off whatever the player had chosen.
            if (version.Value < 3) { BiomeFloor.Value = false; version.Value = 3; }
            // Likewise switches both stone floors off unconditionally.
            if (version.Value < 4) { RoomStoneFloor.Value = false; HallFloor.Value = false; version.Value = 4; }
            // Only an exact 150 is raised to 200. A brand-new file starts at version 1 with
            // MaxRooms 150, so it also ends at 200. A player who deliberately chose 150 is moved
            // to 200 too, once.
            if (version.Value < 5) { if (MaxRooms.Value == 150) MaxRooms.Value = 200; version.Value = 5; }
            // Bound after the migrations, and no version step touches it, so its saved value or
            // default true is used as is.
            BiomeLights = cfg.Bind("Cave", "BiomeLights", true, EternalLocalization.ConfigText("Let a room's glowing things (ice and Mistlands crystals, Swamp mushrooms, Black Forest thistle, Ashlands lava) give off a little light in their colour (at most two lights a room, off when you are far away). Turn off if a big cave costs frames."));
        }

        /// <summary>
        /// The rooms' extra width factor: 1 when Init has not run, otherwise the value clamped to
        /// 1..2. For example, the default 1.3 stays 1.3 and a hand-edited 2.5 reads as 2.
        /// </summary>
        internal static float RoomW { get { return RoomWidthScale == null ? 1f : Mathf.Clamp(RoomWidthScale.Value, 1f, 2f); } }
        /// <summary>
        /// Same pattern for height with bounds 1..3; the default 1.7 passes unchanged, and 1 is
        /// returned before Init.
        /// </summary>
        internal static float RoomH { get { return RoomHeightScale == null ? 1f : Mathf.Clamp(RoomHeightScale.Value, 1f, 3f); } }

        /// <summary>
        /// The overall size factor: 1 before Init, otherwise clamped to 0.5..2. After the version 2
        /// step the usual value is 1.15.
        /// </summary>
        internal static float Scale { get { return SizeScale == null ? 1f : Mathf.Clamp(SizeScale.Value, 0.5f, 2f); } }
    }
}
