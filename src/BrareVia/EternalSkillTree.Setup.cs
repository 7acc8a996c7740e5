/*
 * Registers the Eternal skill tree's config entries, patches game methods with Harmony and
 * attaches the EternalSkillTree component to the plugin's GameObject, so Apply must run before any
 * per-frame work. Update then throttles UpdateProgress to four times a second and runs the combat,
 * swing-speed, mage and window ticks each frame. UpdateProgress keeps the tree's state as strings
 * in the player's m_customData: it sets up a new character, runs the one-time save migrations and
 * grants tree points for new levels. NodesChanged and RememberNodes cache the raw node strings so
 * LoadNodes reruns only when the saved data or the player object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Eternal's own experience and skill tree: every Eternal level grants tree points, and the tree state is
    // held in the character save. Press K to open the tree window. With Path of Valheiman installed, both
    // trees may be used: tree points come from Eternal levels.
    // Each Eternal level grants 1 tree point by default: 100 points at level 100.
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        // ── config ──

        internal static void Apply(Harmony harmony)
        {
            // Every Bind here creates or reads an entry in the plugin's config file; these run
            // before the Enabled check further down, so the entries exist even when the tree is
            // switched off.
            ConfigFile c = BrareViaPlugin.Instance.Config;
            Enabled = c.Bind("EternalSkillTree", "Enabled", true,
                EternalLocalization.ConfigText("Enable Eternal's Diablo-style passive skill tree."));
            OpenKey = c.Bind("EternalSkillTree", "OpenKey", KeyCode.K,
                EternalLocalization.ConfigText("Key used to open or close the Eternal skill tree."));
            // AcceptableValueRange makes BepInEx clamp the stored value into 1 to 20, so later
            // code can rely on that range.
            SummonCount = c.Bind("EternalSkillTree", "MageSummonCount", 5,
                new ConfigDescription(EternalLocalization.ConfigText("How many skeletons one press of the summon key raises (one Bone Fragment each, as many as the bones you carry allow)."),
                    new AcceptableValueRange<int>(1, 20)));
            SummonKey = c.Bind("EternalSkillTree", "MageSummonKey", KeyCode.V,
                EternalLocalization.ConfigText("Key that summons a skeleton while you hold a staff and have a Bone Fragment (the Mage's skeleton summons). Attacking with a staff no longer summons."));
            PauseGame = c.Bind("EternalSkillTree", "PauseWhileOpen", true,
                EternalLocalization.ConfigText("Pause the game while the skill tree is open. Only in single player (a game with no one else connected); never on a server or with other players."));
            MaxEternalLevel = c.Bind("EternalSkillTree", "MaxLevel", 100,
                new ConfigDescription(EternalLocalization.ConfigText("The highest Eternal level. Experience stops counting at this level."),
                    new AcceptableValueRange<int>(2, 1000)));
            FirstLevelExp = c.Bind("EternalSkillTree", "FirstLevelExp", 100f,
                new ConfigDescription(EternalLocalization.ConfigText("Experience from level 1 to level 2. Every level after it needs more (see LevelExpGrowth)."),
                    new AcceptableValueRange<float>(1f, 1000000f)));
            LevelExpGrowth = c.Bind("EternalSkillTree", "LevelExpGrowth", 1.07f,
                new ConfigDescription(EternalLocalization.ConfigText("How much more experience each level needs than the one before: 1.07 means 7% more each time, so level 99 needs about 800 times what level 1 did. 1.0 is the same for every level."),
                    new AcceptableValueRange<float>(1.0f, 1.5f)));
            PointsPerEternalLevel = c.Bind("EternalSkillTree", "TreePointsPerLevel", 1,
                new ConfigDescription(EternalLocalization.ConfigText("Tree points for every Eternal level (level 1 gives the first): 1 per level, 100 points at level 100."), new AcceptableValueRange<int>(0, 50)));
            // StateFlags.Get yields a persisted bool used as a one-shot marker: once it is true
            // this block never runs again, so a user who later sets TreePointsPerLevel to 5 on
            // purpose keeps it.
            ConfigEntry<bool> onePointFlag = StateFlags.Get(c, "EternalSkillTree", "TreePointsPerLevelOneMigrated",
                "Set once when TreePointsPerLevel moved from 5 to 1. Leave as it is.");
            if (!onePointFlag.Value)
            {
                // Only the exact value 5 is rewritten; any other value the user chose is left
                // alone, and the flag is set either way.
                if (PointsPerEternalLevel.Value == 5) PointsPerEternalLevel.Value = 1;
                onePointFlag.Value = true;
            }
            KillExpPerHealth = c.Bind("EternalSkillTree", "KillExpPerHealth", 1.0f,
                new ConfigDescription(EternalLocalization.ConfigText("Eternal experience for a kill = the creature's maximum health x this x (1 + 0.25 per level above 1). Only creatures you kill yourself count; tamed ones do not."),
                    new AcceptableValueRange<float>(0f, 100f)));
            ScaleExpWithWorld = c.Bind("EternalSkillTree", "ScaleExpWithWorld", true,
                EternalLocalization.ConfigText("Kill experience grows with the world's progress: each defeated boss (the world's defeated_ keys) adds WorldExpPerKey to the multiplier. It does not depend on the biome you are standing in. Off: every kill is worth its basic amount."));
            WorldExpPerKey = c.Bind("EternalSkillTree", "WorldExpPerKey", 1.0f,
                new ConfigDescription(EternalLocalization.ConfigText("Added to the kill experience multiplier for each defeated boss key: 1 means x1 at the start, x2 after one boss, x3 after two, and so on (x8 after all seven)."),
                    new AcceptableValueRange<float>(0f, 10f)));
            WaitForPovMaxLevel = c.Bind("EternalSkillTree", "WaitForPovMaxLevel", true,
                EternalLocalization.ConfigText("With Path of Valheiman installed: you earn Eternal experience only once your PoV level has reached PoV's own Maximum level (read from its config). Until then you keep the Eternal levels you already have but gain no more. Off: experience counts at any PoV level. Without Path of Valheiman this has no effect."));
            StartAtPovLevel = c.Bind("EternalSkillTree", "StartAtPovLevel", 100,
                new ConfigDescription(EternalLocalization.ConfigText("With Path of Valheiman installed and WaitForPovMaxLevel on: Eternal experience starts counting once your PoV level reaches this (default 100). If PoV's own Maximum level is lower, that is used instead. 0 = PoV's Maximum level."),
                    new AcceptableValueRange<int>(0, 1000)));
            StartingPoints = c.Bind("EternalSkillTree", "StartingTreePoints", 0,
                new ConfigDescription(EternalLocalization.ConfigText("Tree points granted the first time the tree is set up for a character. Default 0: additional starting skill points are granted only if configured."), new AcceptableValueRange<int>(0, 15)));
            DifficultyMaxLevel = c.Bind("EternalSkillTree", "DifficultyMaxLevel", 36,
                new ConfigDescription(EternalLocalization.ConfigText("Without Path of Valheiman (and with this skill tree enabled), difficulty scales with your Eternal level. This Eternal level counts as maxed (1.0). How much the level matters is [Difficulty] ProgressionWeight."), new AcceptableValueRange<int>(1, 1000)));

            // Same one-shot pattern as above: the marker is stored in config, so the rewrite and
            // the log line happen at most once per config file.
            ConfigEntry<bool> expMigrated = StateFlags.Get(c, "EternalSkillTree", "EternalExpMigratedOnce",
                "Set once 3.30.233 moved Eternal to its own experience and levels. Leave as it is.");
            if (!expMigrated.Value)
            {
                // A DifficultyMaxLevel of 36 becomes 100 only on this single pass; after the flag
                // is set, 36 can be chosen again and stays.
                if (DifficultyMaxLevel.Value == 36) DifficultyMaxLevel.Value = 100;
                expMigrated.Value = true;
                BrareViaPlugin.Log.LogInfo("EternalSkillTree: config moved to Eternal's own experience (levels 1-100). Characters keep their points and nodes.");
            }

            // EternalActiveAbilities binds its own entries here, before the Enabled return, so
            // they appear in the config even with the tree disabled.
            EternalActiveAbilities.Apply(c);
            Background = c.Bind("EternalSkillTree", "Background", "Eternal",
                new ConfigDescription(EternalLocalization.ConfigText("The skill tree has its own standalone background and never follows inventory window skins. Eternal uses the standalone skill-tree background without a banner; DarkBlue and Arch remain legacy alternatives."), new AcceptableValueList<string>("Eternal", "DarkBlue", "Arch")));
            DebugAnimations = c.Bind("EternalSkillTree", "DebugAnimations", false,
                EternalLocalization.ConfigText("Debug: log the equipped weapons' animation and attack data and the player's animator state to the BepInEx log (lines starting with [SkillTreeDebug]) every time you attack or equip a weapon. Leave off for normal play."));
            // With the tree disabled, no patches are applied and no component is added; this
            // method then does not set _inst.
            if (!Enabled.Value) return;
            // TryBindPovLevel is attempted only when PovBridge.Present is true; otherwise level
            // reading does not go through it here.
            if (PovBridge.Present)
            {
                TryBindPovLevel();
                BrareViaPlugin.Log.LogInfo("EternalSkillTree: Path of Valheiman is installed; both trees can run. Tree points come from Eternal's own experience, not from skill levels.");
            }

            // Looks up the Damage overload that takes a single HitData. A null result is logged
            // and skipped rather than thrown, which is the pattern for every hook below, so one
            // missing game method disables only its own feature.
            MethodInfo damage = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
            if (damage != null)
                harmony.Patch(damage, new HarmonyMethod(typeof(EternalSkillTree), "DamagePrefix"), new HarmonyMethod(typeof(EternalSkillTree), "DamagePostfix"));
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Character.Damage was not found; damage perks are inactive.");

            // Shrugging off stagger patches every concrete Stagger method declared on Character.
            MethodInfo[] staggerMethods = AccessTools.GetDeclaredMethods(typeof(Character)).Where(m => m.Name == "Stagger" && !m.IsAbstract && !m.IsGenericMethodDefinition).ToArray();
            // Abstract methods have no body to patch and generic definitions cannot be patched as
            // they are, so only concrete overloads get StaggerPrefix; every one of them gets the
            // same prefix.
            foreach (MethodInfo m in staggerMethods)
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(EternalSkillTree), "StaggerPrefix"));
            if (staggerMethods.Length == 0)
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Character.Stagger was not found; Unstoppable is inactive.");
            // GetDamagePostfix is handed to DamageHook instead of being patched directly here.
            DamageHook.Register(harmony, 3, GetDamagePostfix);

            // Scans each declared GetTooltip method and keeps only static overloads that return a
            // string and take an ItemData somewhere in their parameters.
            foreach (MethodInfo tip in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (tip.Name != "GetTooltip" || !tip.IsStatic || tip.ReturnType != typeof(string)) continue;
                if (!tip.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                // Fast.FirstParamIsItem chooses, per overload, which of the two postfix variants
                // is attached, so each overload gets the one matching its parameter layout.
                harmony.Patch(tip, postfix: new HarmonyMethod(typeof(EternalSkillTree), Fast.FirstParamIsItem(tip) ? "ItemTooltipPostfix0" : "ItemTooltipPostfix"));
            }
            // These checks only warn; the Update and setter patches below are still applied even
            // when the stamina or eitr fields were not resolved.
            if (_maxStaminaField == null || _staminaField == null)
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Player.m_maxStamina / m_stamina were not found; the stamina nodes cannot raise your maximum stamina.");
            if (_maxEitrField == null || _eitrField == null)
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Player.m_maxEitr / m_eitr were not found; the eitr nodes cannot raise your maximum eitr.");

            // Capture the resources before Player.Update and re-apply the Eternal maxima after it as the last postfix.
            MethodInfo staminaUpdate = AccessTools.Method(typeof(Player), "Update");
            // Priority.Last makes Harmony run this postfix after other postfixes on Player.Update,
            // so the maxima applied here are the values left at the end of the call; the prefix
            // captures the resources before Update changes them.
            if (staminaUpdate != null)
                harmony.Patch(staminaUpdate, new HarmonyMethod(typeof(EternalSkillTree), "CaptureResourceBeforeUpdate"), new HarmonyMethod(typeof(EternalSkillTree), "ApplyBackingMaximaPostfix") { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Player.Update was not found; Eternal maximum-stat compatibility is inactive.");

            MethodInfo setMaxHealth = AccessTools.Method(typeof(Character), "SetMaxHealth");
            // With Priority.Last this prefix runs after other prefixes on SetMaxHealth, so it sees
            // any argument changes they already made.
            if (setMaxHealth != null)
                harmony.Patch(setMaxHealth, new HarmonyMethod(typeof(EternalSkillTree), "BoostMaxHealthPrefix") { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Character.SetMaxHealth was not found; the health nodes are inactive.");

            MethodInfo setMaxStamina = AccessTools.Method(typeof(Player), "SetMaxStamina");
            // The capture prefix and the last-running postfix bracket SetMaxStamina, so values
            // taken before the setter can be applied again after it and after other postfixes.
            if (setMaxStamina != null)
                harmony.Patch(setMaxStamina, new HarmonyMethod(typeof(EternalSkillTree), "CaptureBeforeSetMaxStamina"), new HarmonyMethod(typeof(EternalSkillTree), "ApplyAfterSetMaxStamina") { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Player.SetMaxStamina was not found; stamina setter clamp protection is inactive.");

            MethodInfo setMaxEitr = AccessTools.Method(typeof(Player), "SetMaxEitr");
            // Same capture-then-apply bracket as for stamina, here around SetMaxEitr.
            if (setMaxEitr != null)
                harmony.Patch(setMaxEitr, new HarmonyMethod(typeof(EternalSkillTree), "CaptureBeforeSetMaxEitr"), new HarmonyMethod(typeof(EternalSkillTree), "ApplyAfterSetMaxEitr") { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: Player.SetMaxEitr was not found; Eitr setter clamp protection is inactive.");

            MethodInfo eitrRegen = AccessTools.Method(typeof(SEMan), "ModifyEitrRegen");
            // Patched only when the first parameter is passed by reference; any other signature is
            // logged as not found and the perk stays off.
            if (eitrRegen != null && eitrRegen.GetParameters().Length >= 1 && eitrRegen.GetParameters()[0].ParameterType.IsByRef)
                harmony.Patch(eitrRegen, postfix: new HarmonyMethod(typeof(EternalSkillTree), "EitrRegenPostfix") { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: SEMan.ModifyEitrRegen was not found; the Mage eitr regeneration perk is inactive.");

            // Prefer Player's own EquipItem and fall back to Humanoid's.
            MethodInfo equipMethod = AccessTools.DeclaredMethod(typeof(Player), "EquipItem") ?? AccessTools.Method(typeof(Humanoid), "EquipItem");
            // Both the prefix and the postfix go on whichever EquipItem was found, so both see the
            // same call.
            if (equipMethod != null)
                harmony.Patch(equipMethod, new HarmonyMethod(typeof(EternalSkillTree), "EquipPrefix"), new HarmonyMethod(typeof(EternalSkillTree), "EquipPostfix"));
            else
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: EquipItem was not found; dual wielding and the Warrior one-hand grip are inactive.");

            // The weapon animation probe reads the equipped weapons when an attack starts.
            MethodInfo startAttack = AccessTools.Method(typeof(Humanoid), "StartAttack");
            // No warning when StartAttack is missing, since only the animation debug probe depends
            // on it.
            if (startAttack != null)
                harmony.Patch(startAttack, postfix: new HarmonyMethod(typeof(EternalSkillTree), "AttackDebugPostfix"));

            // Tries GetNoise first and falls back to GetNoiseRange; the float return check skips a
            // method of that name with a different type, which the postfix would not fit.
            MethodInfo noiseM = AccessTools.Method(typeof(Character), "GetNoise") ?? AccessTools.Method(typeof(Character), "GetNoiseRange");
            if (noiseM != null && noiseM.ReturnType == typeof(float))
                harmony.Patch(noiseM, postfix: new HarmonyMethod(typeof(EternalSkillTree), "GetNoisePostfix"));
            // Player's own GetStealthFactor is preferred over Character's, and the patch is
            // applied only if it returns float.
            MethodInfo stealthM = AccessTools.Method(typeof(Player), "GetStealthFactor") ?? AccessTools.Method(typeof(Character), "GetStealthFactor");
            if (stealthM != null && stealthM.ReturnType == typeof(float))
                harmony.Patch(stealthM, postfix: new HarmonyMethod(typeof(EternalSkillTree), "StealthFactorPostfix"));
            // Only this hook is wrapped so that a failed patch is logged and the rest of the setup
            // continues.
            try
            {
                MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
                if (setControls != null)
                    harmony.Patch(setControls, prefix: new HarmonyMethod(typeof(EternalSkillTree), "TapBlockPrefix"));
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: tap-to-summon hook failed: " + ex.Message);
            }

            // Every Projectile method named Setup gets the same postfix; a failure on one overload
            // is swallowed so the other overloads and the remaining setup still go ahead.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Projectile)).Where(x => x.Name == "Setup"))
            {
                try { harmony.Patch(m, postfix: new HarmonyMethod(typeof(EternalSkillTree), "RangerProjectileSetupPostfix")); }
                catch { }
            }
            BranchPerks.Apply(harmony);

            // An existing component is reused, so a second call to Apply does not add another tree
            // to the plugin's GameObject; _inst then refers to that single component.
            EternalSkillTree host = BrareViaPlugin.Instance.GetComponent<EternalSkillTree>();
            if (host == null) host = BrareViaPlugin.Instance.gameObject.AddComponent<EternalSkillTree>();
            _inst = host;

            BrareViaPlugin.Log.LogInfo("EternalSkillTree: passive skill tree initialized. Press " + OpenKey.Value + " to open it.");
        }

        // ── per-frame ──

        private void Update()
        {
            // Calls PauseTick while _paused is set even when the tree is off or there is no local
            // player, because the early returns below would otherwise skip the later PauseTick
            // call.
            if (_paused && (Enabled == null || !Enabled.Value || Player.m_localPlayer == null)) PauseTick();
            if (Enabled == null || !Enabled.Value) return;
            Player local = Player.m_localPlayer;
            if (local == null) return;
            // The deadline uses unscaled time, so progress keeps updating every 0.25 s even while
            // the game's time scale is paused by the open window.
            if (Time.unscaledTime >= _progressAt)
            {
                _progressAt = Time.unscaledTime + 0.25f;
                UpdateProgress(local);
            }
            // EnforceDualWield runs once per second of unscaled time; like the ticks below, its
            // exceptions are swallowed so one failing step cannot stop the rest of Update.
            _dualCheckTimer += Time.unscaledDeltaTime;
            if (_dualCheckTimer >= 1f)
            {
                _dualCheckTimer = 0f;
                try { EnforceDualWield(local); } catch { }
            }
            try { UpdateSwingSpeed(local); } catch { }
            try { UpdateMagePowers(local); } catch { }
            try { EternalActiveAbilities.Tick(local); }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Eternal active ability skipped: " + ex.Message); }
            if (_show) RefreshProgressLabels();
            if (_show) SearchTick();
            if (_show) BackgroundTick();
            // The open key is ignored while TypingElsewhere() or Typing reports text input, so
            // typing the key into a text field does not toggle the window.
            if (!TypingElsewhere() && !Typing && Input.GetKeyDown(OpenKey.Value)) SetVisible(!_show);
            if (_show && Input.GetKeyDown(KeyCode.Escape))
            {
                MapEscGuard.EscUsedFrame = Time.frameCount;
                SetVisible(false);
            }
            // PauseTick is called after the open and Escape toggles, so it sees the visibility set
            // during this frame.
            PauseTick();
            if (_show)
            {
                HandleZoomInput();
                EternalGuide.Tick();
                EnsurePovTreeButtonAgain();
            }
            if (_show && _scaler != null)
            {
                // The UI scale follows screen height with a floor: 1440 px gives 1.333, 720 px
                // gives 0.667, 600 px gives 0.556, which is raised to 0.6. FitContent runs only
                // when the scale moves by more than 0.001, not every frame.
                float target = Mathf.Max(0.6f, Screen.height / 1080f);
                if (Mathf.Abs(_scaler.scaleFactor - target) > 0.001f)
                {
                    _scaler.scaleFactor = target;
                    FitContent();
                }
            }
        }

        /// <summary>
        /// Missing keys come back as null, and string != compares by value, so any edit, addition
        /// or removal of the four node strings counts as a change. A different Player object also
        /// counts, because the cache is tied to the object by reference.
        /// </summary>
        private bool NodesChanged(Player player)
        {
            Dictionary<string, string> d = player.m_customData;
            string nodes; d.TryGetValue(NodesKey, out nodes);
            string free; d.TryGetValue(FreeKey, out free);
            string starts; d.TryGetValue(StartsKey, out starts);
            string grand; d.TryGetValue(GrandKey, out grand);
            return !ReferenceEquals(_nodesFor, player) || nodes != _nodesRaw || free != _freeRaw || starts != _startsRaw || grand != _grandRaw;
        }

        /// <summary>
        /// Stores the player and the four raw strings that NodesChanged compares; TryGetValue
        /// writes null for a missing key, so absent keys are cached as null.
        /// </summary>
        private void RememberNodes(Player player)
        {
            Dictionary<string, string> d = player.m_customData;
            _nodesFor = player;
            d.TryGetValue(NodesKey, out _nodesRaw);
            d.TryGetValue(FreeKey, out _freeRaw);
            d.TryGetValue(StartsKey, out _startsRaw);
            d.TryGetValue(GrandKey, out _grandRaw);
        }

        // ── experience / level bookkeeping ──

        // Reads the level, sets the tree up on first use, runs the one-time save migrations and grants tree
        // points for every level reached above the highest one recorded.
        private void UpdateProgress(Player player)
        {
            // Any exception in the whole update is logged as a warning; the next call, a quarter
            // second later, tries again from the start.
            try
            {
                EnsurePlayerData(player);
                string source;
                int level = ReadPlayerLevel(player, out source);
                _currentLevel = level;
                _levelSource = source;

                Dictionary<string, string> d = player.m_customData;
                string initialized;
                // A missing or non-"1" marker means a new character. All migration and version
                // keys are written with their current values, so none of the migrations below run
                // for it, and the points are StartingPoints plus EarnedPoints.
                if (!d.TryGetValue(InitializedKey, out initialized) || initialized != "1")
                {
                    _highestLevel = level;
                    // Math.Max keeps a negative StartingPoints from lowering the total.
                    _availablePoints = Math.Max(0, StartingPoints.Value) + EarnedPoints(player);
                    d[ExpVersionKey] = "2";
                    d[HighestLevelKey] = _highestLevel.ToString();
                    d[PointsKey] = _availablePoints.ToString();
                    d[InitializedKey] = "1";
                    d[LayoutKey] = "3";
                    d[StartFixKey] = "2";
                    d[WarriorAbilKey] = "2";
                    d[RangerAbilKey] = "1";
                    d[MageAbilKey] = "1";
                    SavePlayer(player);
                    LoadNodes(player);
                    _notice = "Your skill tree is ready.";
                    // Returning here defers the node cache: RememberNodes was not called, so on
                    // the next tick NodesChanged sees a different cached player and loads the
                    // nodes again. The level equals _highestLevel then, so no points are granted
                    // twice.
                    return;
                }
                string layout;
                if (!d.TryGetValue(LayoutKey, out layout) || layout != "3")
                    MigrateLayout(player, layout);
                string warriorAbil;
                // The last argument is true when the key is missing or holds anything but "1", and
                // false only for a character whose key is exactly "1".
                if (!d.TryGetValue(WarriorAbilKey, out warriorAbil) || warriorAbil != "2")
                    MigrateClassAbilities(player, 2, WarriorAbilKey, "2", warriorAbil != "1");
                string rangerAbil;
                if (!d.TryGetValue(RangerAbilKey, out rangerAbil) || rangerAbil != "1")
                    MigrateClassAbilities(player, 1, RangerAbilKey, "1", true);
                string mageAbil;
                if (!d.TryGetValue(MageAbilKey, out mageAbil) || mageAbil != "1")
                    MigrateClassAbilities(player, 0, MageAbilKey, "1", true);
                string expVersion;
                // Setting HighestLevelKey to "0" makes the grant below treat every level as new:
                // with _highestLevel 0, all earned points above PointsFor(0) are added, and the
                // level-up message is suppressed because the recorded level was 0.
                if (!d.TryGetValue(ExpVersionKey, out expVersion) || expVersion != "2")
                {
                    d[HighestLevelKey] = "0";
                    d[ExpVersionKey] = "2";
                    SavePlayer(player);
                }
                // ResetForFreeStart returns at once when StartFixKey is already "2". It runs
                // before the reads below, so they see any refunded points.
                ResetForFreeStart(player);

                string h;
                // int.TryParse writes 0 when parsing fails, so a missing or malformed value reads
                // as level 0 or 0 points.
                int.TryParse(d.TryGetValue(HighestLevelKey, out h) ? h : "0", out _highestLevel);
                string pts;
                int.TryParse(d.TryGetValue(PointsKey, out pts) ? pts : "0", out _availablePoints);

                // Reload the nodes whenever the saved node data differs from what was last read.
                if (NodesChanged(player))
                {
                    LoadNodes(player);
                    RememberNodes(player);
                }

                // For example, if PointsFor(10) is 10 and EarnedPoints is 12 when level 12 is
                // reached, gained is 2. Math.Max keeps a lowered points-per-level setting from
                // subtracting points, and a level below the recorded highest changes nothing.
                if (level > _highestLevel)
                {
                    // Grant the points earned since the highest recorded level.
                    int existed = PointsFor(_highestLevel);
                    int total = EarnedPoints(player);
                    int gained = Math.Max(0, total - existed);
                    _availablePoints += gained;
                    // The message appears only for the local player, only after a level was
                    // already recorded, and only when points were actually gained.
                    if (_highestLevel > 0 && gained > 0 && ReferenceEquals(player, Player.m_localPlayer))
                        player.Message(MessageHud.MessageType.Center, "Eternal level " + level + "!  +" + gained + " tree points");
                    _highestLevel = level;
                    d[HighestLevelKey] = _highestLevel.ToString();
                    d[PointsKey] = _availablePoints.ToString();
                    SavePlayer(player);
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("EternalSkillTree progression update failed: " + ex.Message);
            }
        }

        // One-time reset the first time a character sees the free-start layout: every bought node except the
        // free ones refunds its cost, and the saved tree is cleared.
        private static void ResetForFreeStart(Player player)
        {
            // Entries are "branch_id" strings. Entries listed in FreeKey get no refund, an unknown
            // node refunds 1, and entries without a numeric branch before '_' are neither refunded
            // nor counted. For example, "0_a,1_b,2_c" with "0_a" free, b costing 2 and c unknown
            // gives a refund of 3 for 2 nodes.
            try
            {
                Dictionary<string, string> d = player.m_customData;
                string flag;
                // A null m_customData, or the flag already at "2", ends the reset before anything
                // is read or written.
                if (d == null || (d.TryGetValue(StartFixKey, out flag) && flag == "2")) return;
                string ptsRaw;
                int points;
                int.TryParse(d.TryGetValue(PointsKey, out ptsRaw) ? ptsRaw : "0", out points);
                HashSet<string> free = new HashSet<string>();
                string freeRaw;
                if (d.TryGetValue(FreeKey, out freeRaw) && !string.IsNullOrEmpty(freeRaw))
                    foreach (string a in freeRaw.Split(','))
                        free.Add(a.Trim());
                int refund = 0, reset = 0;
                string raw;
                if (d.TryGetValue(NodesKey, out raw) && !string.IsNullOrEmpty(raw))
                    foreach (string item in raw.Split(','))
                    {
                        string itemTrim = item.Trim();
                        int sep = itemTrim.IndexOf('_');
                        int branch;
                        // The free check compares the whole trimmed entry, so the FreeKey list
                        // must hold the same "branch_id" text as NodesKey.
                        if (sep > 0 && free.Contains(itemTrim)) continue;
                        if (sep > 0 && int.TryParse(itemTrim.Substring(0, sep), out branch))
                        {
                            TreeNode node = TreeDef.Node(branch, itemTrim.Substring(sep + 1));
                            refund += node != null ? node.Cost : 1;
                            reset++;
                        }
                    }
                // All four keys are removed, the free entries included, so the tree is empty
                // afterwards and only the refunded points remain.
                d.Remove(NodesKey);
                d.Remove(FreeKey);
                d.Remove(StartsKey);
                d.Remove(GrandKey);
                // The refund is added to the points already saved, not in place of them.
                d[PointsKey] = (points + refund).ToString();
                d[StartFixKey] = "2";
                SavePlayer(player);
                BrareViaPlugin.Log.LogInfo("EternalSkillTree: tree reset for the free-start layout: " + reset + " nodes, " + refund + " points refunded.");
                if (refund > 0 && ReferenceEquals(player, Player.m_localPlayer))
                    player.Message(MessageHud.MessageType.Center, "Your skill tree was reset for the new start: " + refund + " points refunded.");
            }
            catch (Exception ex)
            {
                // If the exception happens before StartFixKey is written, the flag stays unset and
                // the reset is attempted again on the next progress update.
                BrareViaPlugin.Log.LogWarning("EternalSkillTree: free-start reset skipped: " + ex.Message);
            }
        }
    }
}
