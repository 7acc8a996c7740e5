/*
 * Declares every tunable value as a BepInEx config entry, and Bind must run once before any entry
 * or snapshot property is read, because the fields stay null until then. Admin binds attach a
 * value range plus Jotunn's admin-only attribute. Local binds attach only a range. Plain
 * config.Bind calls for toggles and button names attach neither. The Breath, Dive and Reward
 * properties copy current values into settings objects on each read. A dirty flag is raised by
 * local edits to the helmet or recipe sections, or by any server synchronization, and
 * ConsumeItemSettingsDirty reads and clears it so item data is rebuilt once per batch of changes.
 */
using BepInEx.Configuration;
using Eternal.Logic;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Eternal
{
    /// <summary>
    /// Every value the mod can be tuned with. Gameplay values are server authoritative:
    /// Jotunn's config sync pushes whatever the host has to every client.
    /// </summary>
    internal static class ConfigManager
    {
        /// <summary>
        /// These strings are the section keys in the config file and are also compared in
        /// OnSettingChanged. Changing one moves its entries to a new section, so values saved under
        /// the old name are not read back.
        /// </summary>
        private const string OxygenSection = "1 - Oxygen";
        private const string DrowningSection = "2 - Drowning";
        private const string DivingSection = "3 - Diving";
        private const string SkillSection = "4 - Swim skill";
        private const string HelmetSection = "5 - Helmet";
        private const string RecipeSection = "6 - Helmet recipe";
        private const string EffectsSection = "7 - Effects";
        private const string ControlsSection = "8 - Controls";
        private const string DebugSection = "9 - Debug";

        // Oxygen

        internal static ConfigEntry<float> DrainPerSecond;
        /// <summary>
        /// RefillPerSecond and WarningThreshold are not copied into the Breath snapshot, so they
        /// are only reachable through their own entries.
        /// </summary>
        internal static ConfigEntry<float> RefillPerSecond;
        internal static ConfigEntry<float> DepthStepMeters;
        internal static ConfigEntry<float> DepthCostPerStep;
        internal static ConfigEntry<float> DepthMultiplierCap;
        internal static ConfigEntry<float> SprintMultiplier;
        internal static ConfigEntry<float> IdleMultiplier;
        internal static ConfigEntry<float> SwimSkillMaxReduction;
        internal static ConfigEntry<float> WarningThreshold;

        // Drowning

        internal static ConfigEntry<float> GraceSeconds;
        internal static ConfigEntry<float> DamagePerSecond;
        internal static ConfigEntry<float> TickSeconds;

        // Diving

        internal static ConfigEntry<float> DescendSpeed;
        internal static ConfigEntry<float> AscendSpeed;
        internal static ConfigEntry<float> OutOfAirAscentSpeed;
        internal static ConfigEntry<float> MaxDiveDepth;
        internal static ConfigEntry<float> FastSwimSpeedMultiplier;

        // Swim skill

        internal static ConfigEntry<float> SkillPerSecond;
        internal static ConfigEntry<float> MinDiveSeconds;
        internal static ConfigEntry<float> MinDiveDepth;
        internal static ConfigEntry<float> MaxSkillPerDive;
        internal static ConfigEntry<float> RewardCooldownSeconds;

        // Helmet

        internal static ConfigEntry<float> SwimEffortMultiplier;
        internal static ConfigEntry<float> StillRegenFactor;
        internal static ConfigEntry<float> Armor;
        internal static ConfigEntry<float> ArmorPerLevel;
        internal static ConfigEntry<int> MaxQuality;
        internal static ConfigEntry<float> Weight;
        internal static ConfigEntry<float> Durability;
        internal static ConfigEntry<float> DurabilityPerLevel;
        internal static ConfigEntry<float> MovementSpeedPenalty;

        // Recipe

        internal static ConfigEntry<int> MinStationLevel;
        internal static ConfigEntry<int> IronAmount;
        internal static ConfigEntry<int> IronPerLevel;
        internal static ConfigEntry<int> BronzeAmount;
        internal static ConfigEntry<int> BronzePerLevel;
        internal static ConfigEntry<int> ChainAmount;
        internal static ConfigEntry<int> ChainPerLevel;
        internal static ConfigEntry<int> ObsidianAmount;
        internal static ConfigEntry<int> ObsidianPerLevel;

        // Effects, local to each player

        internal static ConfigEntry<bool> OxygenBar;
        internal static ConfigEntry<bool> Vignette;
        internal static ConfigEntry<float> VignetteMaxAlpha;
        internal static ConfigEntry<bool> WarningBubbles;
        internal static ConfigEntry<bool> Heartbeat;
        internal static ConfigEntry<float> HeartbeatVolume;
        internal static ConfigEntry<bool> RuneGlow;
        internal static ConfigEntry<float> RuneGlowIdle;
        internal static ConfigEntry<float> RuneGlowSubmerged;
        internal static ConfigEntry<bool> ExhaleBubbles;
        internal static ConfigEntry<bool> RegulatedBreath;
        internal static ConfigEntry<float> BreathVolume;

        // Camera, local to each player

        internal static ConfigEntry<bool> UnderwaterCamera;
        internal static ConfigEntry<bool> UnderwaterFog;
        internal static ConfigEntry<bool> UnderwaterTint;

        // Controls

        internal static ConfigEntry<string> DescendButton;
        internal static ConfigEntry<string> AscendButton;

        // Debug

        internal static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// Raised by OnSettingChanged for helmet and recipe edits and by every server
        /// synchronization. It is lowered only by ConsumeItemSettingsDirty.
        /// </summary>
        private static bool s_itemSettingsDirty;

        /// <summary>
        /// Binds each entry once against the given file, then subscribes to local edits and to
        /// server synchronization. A value outside an entry's AcceptableValueRange is clamped into
        /// that range by BepInEx.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            DrainPerSecond = Admin(config, OxygenSection, "DrainPerSecond", 2f, 0f, 20f,
                "Oxygen per second (out of 100) spent while your head is underwater without the Eternal " +
                "helmet, moving or not. Depth, effort and Swim skill scale it. The default gives about 50 s " +
                "swimming and 100 s standing still.");
            RefillPerSecond = Admin(config, OxygenSection, "RefillPerSecond", 25f, 1f, 100f,
                "Oxygen per second recovered once your head is out of the water.");
            DepthStepMeters = Admin(config, OxygenSection, "DepthStepMeters", 10f, 1f, 100f,
                "Every this many meters of water above your eyes raise the oxygen drain by DepthCostPerStep.");
            // Following the formula in the description with the defaults, 20 m of water gives 1 +
            // (20 / 10) * 0.15 = 1.3. The cap of 2 is only reached past about 66.7 m.
            DepthCostPerStep = Admin(config, OxygenSection, "DepthCostPerStep", 0.15f, 0f, 2f,
                "Extra drain per depth step. Multiplier = 1 + (depth / DepthStepMeters) * DepthCostPerStep.");
            DepthMultiplierCap = Admin(config, OxygenSection, "DepthMultiplierCap", 2f, 1f, 10f,
                "Highest value the depth multiplier can reach.");
            SprintMultiplier = Admin(config, OxygenSection, "SprintMultiplier", 1.5f, 1f, 5f,
                "Oxygen drain multiplier while fast swimming underwater (holding Run).");
            IdleMultiplier = Admin(config, OxygenSection, "IdleMultiplier", 0.5f, 0f, 1f,
                "Oxygen drain multiplier while not moving underwater.");
            SwimSkillMaxReduction = Admin(config, OxygenSection, "SwimSkillMaxReduction", 0.4f, 0f, 1f,
                "Oxygen drain reduction at Swim skill 100, scaling linearly from skill 0. 0.4 means 40 % slower.");
            WarningThreshold = Admin(config, OxygenSection, "WarningThreshold", 0.25f, 0f, 1f,
                "Oxygen fraction under which the low-air warning starts (vignette, bubbles, heartbeat).");

            // With the defaults, oxygen runs out and then 3 s pass before the first damage.
            GraceSeconds = Admin(config, DrowningSection, "GraceSeconds", 3f, 0f, 30f,
                "Seconds without oxygen underwater before drowning damage starts.");
            DamagePerSecond = Admin(config, DrowningSection, "DamagePerSecond", 2f, 0f, 100f,
                "Drowning damage per second once the grace is over. Like vanilla drowning, armor does not reduce it.");
            // With the default 2 damage per second, a 1 s tick deals 2 per tick, and the minimum
            // 0.25 s tick deals 0.5 per tick.
            TickSeconds = Admin(config, DrowningSection, "TickSeconds", 1f, 0.25f, 5f,
                "Seconds between drowning damage ticks. Each tick deals DamagePerSecond * TickSeconds.");

            // DescendSpeed, AscendSpeed, OutOfAirAscentSpeed and MaxDiveDepth go into the Dive
            // snapshot. DiveController.Tick also reads AscendSpeed directly, to ease the dive
            // depth back to 0 when the head leaves the water.
            DescendSpeed = Admin(config, DivingSection, "DescendSpeed", 2f, 0.5f, 10f,
                "Meters per second you sink while holding the descend button.");
            AscendSpeed = Admin(config, DivingSection, "AscendSpeed", 3f, 0.5f, 10f,
                "Meters per second you rise while holding the ascend button.");
            OutOfAirAscentSpeed = Admin(config, DivingSection, "OutOfAirAscentSpeed", 1.5f, 0.1f, 10f,
                "Meters per second you float up when your oxygen runs out. Descending is blocked meanwhile, " +
                "and also while your stamina is empty (then you keep your depth).");
            // DiveController.Tick passes this raw value to DiveMath.MaxDepth, together with the
            // bottom of the water volume found by RefreshTrigger and a 1 m margin, so the
            // effective limit can be lower than this setting.
            MaxDiveDepth = Admin(config, DivingSection, "MaxDiveDepth", 45f, 1f, 200f,
                "Deepest dive below the floating line, in meters. The ocean water volume ends " +
                "about 50 m below the surface, so dives are also kept 1 m above its bottom whatever this says.");
            // Read directly by DiveController.BeforeSwimming, which multiplies m_swimSpeed only
            // while UpdateSwimming runs. RestoreSwimSpeed puts the saved speed back afterward.
            FastSwimSpeedMultiplier = Admin(config, DivingSection, "FastSwimSpeedMultiplier", 1.4f, 1f, 3f,
                "Swim speed multiplier while holding Run with your head underwater. Valheim has no swim sprint of its own.");

            // Going by the descriptions, at the default 0.3 per second a dive reaches the default
            // cap of 6 after 20 s. A dive shorter than MinDiveSeconds gives nothing.
            SkillPerSecond = Admin(config, SkillSection, "SkillPerSecond", 0.3f, 0f, 5f,
                "Swim skill experience per second of a completed dive. Vanilla gives 1 per second of moving while swimming.");
            MinDiveSeconds = Admin(config, SkillSection, "MinDiveSeconds", 4f, 0f, 60f,
                "A dive must last at least this long to give Swim experience.");
            MinDiveDepth = Admin(config, SkillSection, "MinDiveDepth", 1.5f, 0f, 50f,
                "A dive must reach at least this many meters of water above your eyes to give Swim experience.");
            MaxSkillPerDive = Admin(config, SkillSection, "MaxSkillPerDive", 6f, 0f, 50f,
                "Most Swim experience a single dive can give.");
            RewardCooldownSeconds = Admin(config, SkillSection, "RewardCooldownSeconds", 30f, 0f, 600f,
                "Seconds after a rewarded dive before the next dive can give experience.");

            // The helmet and recipe entries are not part of any snapshot. A change to them raises
            // the item dirty flag instead.
            SwimEffortMultiplier = Admin(config, HelmetSection, "SwimEffortMultiplier", 0.8f, 0f, 1f,
                "Swimming stamina cost multiplier while wearing the helmet. Uses the game's own swim " +
                "stamina modifier, so it shows in the tooltip and applies at the surface too.");
            StillRegenFactor = Admin(config, HelmetSection, "StillRegenFactor", 0.5f, 0f, 1f,
                "With the helmet on and not moving underwater, stamina regenerates at this fraction of the normal rate.");
            Armor = Admin(config, HelmetSection, "Armor", 24f, 0f, 200f, "Base armor of the Eternal helmet.");
            ArmorPerLevel = Admin(config, HelmetSection, "ArmorPerLevel", 3f, 0f, 50f, "Armor added per quality level.");
            // With MinStationLevel 3 and MaxQuality 4, following the description, the upgrade to
            // quality 4 needs forge level 3 + 4 - 1 = 6.
            MaxQuality = Admin(config, HelmetSection, "MaxQuality", 4, 1, 10,
                "Highest quality level. Crafting gives level 1; each upgrade needs one more forge level than the last.");
            Weight = Admin(config, HelmetSection, "Weight", 5f, 0f, 50f, "Weight of the helmet.");
            Durability = Admin(config, HelmetSection, "Durability", 300f, 1f, 10000f,
                "Base durability. For reference, the vanilla iron helmet has 1000.");
            DurabilityPerLevel = Admin(config, HelmetSection, "DurabilityPerLevel", 200f, 0f, 5000f,
                "Durability added per quality level (vanilla iron helmet: 200).");
            MovementSpeedPenalty = Admin(config, HelmetSection, "MovementSpeedPenalty", 0f, 0f, 0.5f,
                "Movement speed penalty while worn. 0.05 means -5 %.");

            // Integer literals choose the int overload of Admin, so these entries are
            // ConfigEntry<int>.
            MinStationLevel = Admin(config, RecipeSection, "MinStationLevel", 3, 1, 7,
                "Forge level needed to craft the helmet. Upgrading to quality N needs MinStationLevel + N - 1.");
            IronAmount = Admin(config, RecipeSection, "IronAmount", 20, 0, 999,
                "Iron to craft.");
            IronPerLevel = Admin(config, RecipeSection, "IronPerLevel", 10, 0, 999,
                "Iron per upgrade level. The game scales it: quality 2, 3 and 4 cost 1x, 2x and 4x this amount.");
            BronzeAmount = Admin(config, RecipeSection, "BronzeAmount", 6, 0, 999, "Bronze to craft.");
            BronzePerLevel = Admin(config, RecipeSection, "BronzePerLevel", 0, 0, 999, "Bronze per upgrade level.");
            ChainAmount = Admin(config, RecipeSection, "ChainAmount", 2, 0, 999, "Chain to craft.");
            ChainPerLevel = Admin(config, RecipeSection, "ChainPerLevel", 2, 0, 999,
                "Chain per upgrade level, scaled by the game like IronPerLevel.");
            ObsidianAmount = Admin(config, RecipeSection, "ObsidianAmount", 4, 0, 999, "Obsidian to craft.");
            ObsidianPerLevel = Admin(config, RecipeSection, "ObsidianPerLevel", 0, 0, 999, "Obsidian per upgrade level.");

            // The toggles are bound without the admin-only attribute or a range. Each player keeps
            // their own value.
            OxygenBar = config.Bind(EffectsSection, "OxygenBar", true,
                "Oxygen bar above the stamina bar, shown while your head is underwater or your oxygen is not full.");
            Vignette = config.Bind(EffectsSection, "Vignette", true,
                "Blue vignette on screen when you are running out of air.");
            // Bound through Local: the value is clamped to 0..1 but is not marked admin-only.
            VignetteMaxAlpha = Local(config, EffectsSection, "VignetteMaxAlpha", 0.55f, 0f, 1f,
                "Opacity of the vignette at zero oxygen.");
            WarningBubbles = config.Bind(EffectsSection, "WarningBubbles", true,
                "Bubbles escape from your mouth when you are running out of air.");
            Heartbeat = config.Bind(EffectsSection, "Heartbeat", true,
                "Muffled heartbeat when you are running out of air.");
            HeartbeatVolume = Local(config, EffectsSection, "HeartbeatVolume", 0.7f, 0f, 1f, "Heartbeat volume at zero oxygen.");
            RuneGlow = config.Bind(EffectsSection, "RuneGlow", true, "Helmet runes glow aqua, brighter underwater.");
            RuneGlowIdle = Local(config, EffectsSection, "RuneGlowIdle", 1.2f, 0f, 10f, "Rune glow intensity out of the water.");
            RuneGlowSubmerged = Local(config, EffectsSection, "RuneGlowSubmerged", 4f, 0f, 20f, "Rune glow intensity underwater.");
            ExhaleBubbles = config.Bind(EffectsSection, "ExhaleBubbles", true,
                "With the helmet on, a puff of bubbles on every exhale.");
            RegulatedBreath = config.Bind(EffectsSection, "RegulatedBreath", true,
                "With the helmet on, a soft regulated breathing sound underwater.");
            BreathVolume = Local(config, EffectsSection, "BreathVolume", 0.25f, 0f, 1f,
                "Volume of the regulated breathing and exhale bubbles.");

            // The camera toggles live in EffectsSection, so they appear under the effects heading
            // in the file. UnderwaterCamera is read every tick by DiveController.Tick, which
            // passes it to ApplyCamera.
            UnderwaterCamera = config.Bind(EffectsSection, "UnderwaterCamera", true,
                "Let the camera follow you below the surface while your head is underwater. " +
                "Off keeps the vanilla camera above the water.");
            UnderwaterFog = config.Bind(EffectsSection, "UnderwaterFog", true,
                "Thicker blue fog while the camera is underwater.");
            UnderwaterTint = config.Bind(EffectsSection, "UnderwaterTint", true,
                "Blue-green screen tint while the camera is underwater.");

            // Any string is accepted here. DiveController.Held checks both this name and "Joy"
            // plus this name, and caches the pair until the value changes.
            DescendButton = config.Bind(ControlsSection, "DescendButton", "Crouch",
                "Valheim input name held to dive deeper. The gamepad uses the matching Joy button " +
                "(JoyCrouch). Follows your in-game key binding.");
            AscendButton = config.Bind(ControlsSection, "AscendButton", "Jump",
                "Valheim input name held to rise. The gamepad uses the matching Joy button (JoyJump).");

            VerboseLogging = config.Bind(DebugSection, "VerboseLogging", false,
                "Log extra detail, such as each drowning tick.");

            // Fires for edits made through the local config. OnSettingChanged raises the flag only
            // for the helmet and recipe sections.
            config.SettingChanged += OnSettingChanged;
            // Raises the flag on every synchronization, whatever sections it carried, so item data
            // is rebuilt after the first sync and after each later one.
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                s_itemSettingsDirty = true;
                Log.Info("Config",
                    args.InitialSynchronization ? "received the server's settings" : "server settings updated");
            };
        }

        /// <summary>
        /// A new BreathSettings is built from the entries' current values on each read, so a caller
        /// that keeps one will not see later edits or synced values.
        /// </summary>
        internal static BreathSettings Breath => new BreathSettings(
            DrainPerSecond.Value,
            DepthStepMeters.Value,
            DepthCostPerStep.Value,
            DepthMultiplierCap.Value,
            SprintMultiplier.Value,
            IdleMultiplier.Value,
            SwimSkillMaxReduction.Value);

        /// <summary>
        /// DiveController.Tick reads this once per tick, so dive speed and depth changes take
        /// effect on the next tick.
        /// </summary>
        internal static DiveSettings Dive => new DiveSettings(
            DescendSpeed.Value,
            AscendSpeed.Value,
            OutOfAirAscentSpeed.Value,
            MaxDiveDepth.Value);

        /// <summary>
        /// Built fresh on each read, like Breath and Dive.
        /// </summary>
        internal static DiveRewardSettings Reward => new DiveRewardSettings(
            SkillPerSecond.Value,
            MinDiveSeconds.Value,
            MinDiveDepth.Value,
            MaxSkillPerDive.Value,
            RewardCooldownSeconds.Value);

        /// <summary>
        /// Reads and clears the flag in one call. Several changes between calls collapse into a
        /// single true. If more than one caller polls, only the first one after a change sees true.
        /// </summary>
        internal static bool ConsumeItemSettingsDirty()
        {
            bool dirty = s_itemSettingsDirty;
            s_itemSettingsDirty = false;
            return dirty;
        }

        /// <summary>
        /// Compares the changed entry's section against the two item sections. An edit in any other
        /// section leaves the flag as it is.
        /// </summary>
        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            string section = args.ChangedSetting.Definition.Section;
            if (section == HelmetSection || section == RecipeSection)
            {
                s_itemSettingsDirty = true;
            }
        }

        /// <summary>
        /// Float overload for entries the server controls. The range is enforced by BepInEx, and
        /// Jotunn's IsAdminOnly attribute marks the entry for server sync and locks it for
        /// non-admin players.
        /// </summary>
        private static ConfigEntry<float> Admin(ConfigFile config, string section, string key, float value,
            float min, float max, string description)
        {
            return config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Int overload with the same range and admin-only handling. It is chosen when the default
        /// and bounds are integer literals.
        /// </summary>
        private static ConfigEntry<int> Admin(ConfigFile config, string section, string key, int value,
            int min, int max, string description)
        {
            return config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<int>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Range-checked float with no Jotunn attributes, so the entry stays local to each player
        /// and is not synced from the server.
        /// </summary>
        private static ConfigEntry<float> Local(ConfigFile config, string section, string key, float value,
            float min, float max, string description)
        {
            return config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }
    }
}
