/*
 * Runs the skill-tree abilities of the three archetypes. Class index 0 holds the Mage casts, 1 the
 * Ranger casts and 2 the Warrior casts. Most abilities fire on their own: Tick calls TickProcs,
 * which rolls the owned abilities every half second while the local player has attacked recently
 * and a valid enemy is in range. A Harmony postfix on Attack.Start can also fire one Mage damage
 * spell alongside an attack. Before each cast the caller sets shared statics
 * (_greaterOutputMultiplier, _chainBonus, _quietFx, _curCls, _curNode) and resets them in a
 * finally block, so casts must run synchronously inside that window. Traps, heal-over-time
 * effects, buffs and scout markers live in static lists that Tick advances and that the damage and
 * stagger hooks read through the query methods. Apply must bind the config entries before any of
 * this runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Cooldown-limited abilities for the nodes of each chosen archetype. They use the vanilla
    // damage and status systems and only apply to enemies the local machine may damage.
    internal static class EternalActiveAbilities
    {
        /// <summary>
        /// Bound in Apply under the shared ActiveAbilities section. Each entry gets a default key
        /// and a localized description built from the class name and the localized ability name.
        /// </summary>
        internal static ConfigEntry<KeyCode> MageStormKey;
        internal static ConfigEntry<KeyCode> MageRegrowthKey;
        internal static ConfigEntry<KeyCode> MageWildfireKey;
        internal static ConfigEntry<KeyCode> MageEarthKey;
        internal static ConfigEntry<KeyCode> MageSpiritSwarmKey;
        internal static ConfigEntry<KeyCode> MageAncientGuardianKey;
        internal static ConfigEntry<KeyCode> MageBarkskinKey;
        internal static ConfigEntry<KeyCode> MageRootedDefenseKey;
        internal static ConfigEntry<KeyCode> MageBlessingKey;
        internal static ConfigEntry<KeyCode> RangerKey;
        internal static ConfigEntry<KeyCode> RangerExplosiveKey;
        internal static ConfigEntry<KeyCode> RangerTrapKey;
        internal static ConfigEntry<KeyCode> RangerFrostTrapKey;
        internal static ConfigEntry<KeyCode> RangerPoisonTrapKey;
        internal static ConfigEntry<KeyCode> RangerExplosiveTrapKey;
        internal static ConfigEntry<KeyCode> RangerDeadeyeKey;
        internal static ConfigEntry<KeyCode> RangerInstinctKey;
        internal static ConfigEntry<KeyCode> WarriorKey;
        internal static ConfigEntry<KeyCode> WarriorRageKey;
        internal static ConfigEntry<KeyCode> WarriorCrushingKey;
        internal static ConfigEntry<KeyCode> WarriorLastStandKey;
        internal static ConfigEntry<KeyCode> WarriorBattleCryKey;
        internal static ConfigEntry<KeyCode> WarriorVengeanceKey;
        internal static ConfigEntry<KeyCode> WarriorUnstoppableKey;
        internal static ConfigEntry<KeyCode> WarriorIronSkinKey;
        internal static ConfigEntry<KeyCode> WarriorUnbreakableKey;
        internal static ConfigEntry<KeyCode> WarriorImprovedParryKey;
        internal static ConfigEntry<KeyCode> WarriorSavageStrikesKey;
        /// <summary>
        /// Key-cast cooldown for the non-Warrior classes. TryCast floors it at 3 seconds and takes
        /// 20% off when the paired "b" node is owned.
        /// </summary>
        internal static ConfigEntry<float> Cooldown;
        /// <summary>
        /// Rolled once per eligible candidate on each half-second proc check. A value of 0 or less
        /// stops all passive procs.
        /// </summary>
        internal static ConfigEntry<float> ProcChance;
        /// <summary>
        /// Per-slot wait after a passive fires. TickProcs floors it at 2 seconds, then shortens it
        /// for the paired node and for the chain bonus.
        /// </summary>
        internal static ConfigEntry<float> ProcCooldown;
        /// <summary>
        /// Longest gap allowed between the last attack (_lastAttackAt) and a proc check. A value of
        /// 0 turns this gate off.
        /// </summary>
        internal static ConfigEntry<float> AttackWindow;
        /// <summary>
        /// Multiplies the base Eitr Cost of each passive before the Eitr check and the spend. Only
        /// the Mage entries carry a non-zero Cost.
        /// </summary>
        internal static ConfigEntry<float> MageEitrCostScale;
        /// <summary>
        /// Base lifetime handed to SummonTempSpirit. The spirit casts scale it by
        /// NodeEffects.SpiritDuration and by 1 + _chainBonus.
        /// </summary>
        internal static ConfigEntry<float> SpiritSeconds;
        /// <summary>
        /// One roll per started attack that passes the Eitr or imbue test, made before any spell is
        /// chosen.
        /// </summary>
        internal static ConfigEntry<float> AlongsideChance;
        /// <summary>
        /// Per-spell wait after an alongside cast, floored at 0.5 seconds. A paired node takes 20%
        /// off.
        /// </summary>
        internal static ConfigEntry<float> AlongsideCooldown;
        // 4.3.1: no longer used - damage spells that cast alongside an attack cost no Eitr.
        internal static ConfigEntry<float> AlongsideEitrShare;
        // 4.3.1: alongside damage spells do their damage but skip the colored rings/spheres/pillars
        // around you, unless this is on.
        internal static ConfigEntry<bool> AlongsideRings;
        // 4.3.2: the warrior/ranger/mage passive (auto-trigger) abilities do their effect and show
        // their status icon but skip the colored rings/spheres/trails/pulses around you unless this
        // is on; keyed casts keep showing them.
        internal static ConfigEntry<bool> PassiveRings;
        /// <summary>
        /// Percent of maximum stamina, not an absolute amount. For example, 1 with 200 maximum
        /// stamina gives a cost of 2. The proc is skipped below that amount, and a paired node pays
        /// only 80% of it.
        /// </summary>
        internal static ConfigEntry<float> SavageStaminaPercent;
        /// <summary>
        /// Read through the Battle Cry proc's StaminaPct lambda. It is scaled the same way as the
        /// Savage Strikes percent.
        /// </summary>
        internal static ConfigEntry<float> BattleCryStaminaPercent;
        /// <summary>
        /// True only while a quiet cast runs. The Spawn* visual helpers return early while it is
        /// set, and every cast path resets it to false in its finally block.
        /// </summary>
        private static bool _quietFx;
        /// <summary>
        /// The local player seen by the previous Tick. When it differs from Player.m_localPlayer,
        /// all transient state is cleared.
        /// </summary>
        private static Player _trackedLocalPlayer;
        /// <summary>
        /// Time at which each key-cast slot becomes usable again. The array is sized 37 so it
        /// covers slot numbers 0 to 36.
        /// </summary>
        private static readonly float[] _nextUse = new float[37];
        /// <summary>
        /// Time at which each passive slot may fire again, indexed by Proc.Slot.
        /// ClearTransientState does not reset it.
        /// </summary>
        private static readonly float[] _nextProc = new float[37];
        /// <summary>
        /// Enemies revealed by Ranger's Instinct. TickScoutMarkers keeps each visual above its
        /// target and drops expired ones.
        /// </summary>
        private static readonly List<ScoutMarker> _scoutMarkers = new List<ScoutMarker>();
        /// <summary>
        /// Scale applied to every HitData built by Hit and HitExplosive, and read by some heal and
        /// buff casts. It is 1.5 when the "a" node is owned without the "b" node, times 1 + chain
        /// on proc paths. It returns to 1 after each cast.
        /// </summary>
        private static float _greaterOutputMultiplier = 1f;
        /// <summary>
        /// Live traps of the local player, oldest first. PlaceTrap evicts from index 0 when the cap
        /// is reached.
        /// </summary>
        private static readonly List<PlacedTrap> _traps = new List<PlacedTrap>();
        /// <summary>
        /// Heal-over-time entries. Only one can exist per owner and label.
        /// </summary>
        private static readonly List<TimedRecovery> _timedRecovery = new List<TimedRecovery>();
        private static readonly List<TimedWarriorBuff> _warriorBuffs = new List<TimedWarriorBuff>();
        /// <summary>
        /// NodeEffects.Chain value of the ability being cast. It stretches AddWarriorBuff durations
        /// and some spell durations, and it stays 0 outside proc and alongside casts.
        /// </summary>
        private static float _chainBonus;
        /// <summary>
        /// Passive table, built once on first use by Procs and then reused.
        /// </summary>
        private static Proc[] _procs;
        /// <summary>
        /// Throttles TickProcs to one check per half second. It advances before the later gates, so
        /// a skipped check still waits the full half second.
        /// </summary>
        private static float _nextProcCheck;
        /// <summary>
        /// Global gap of 1.5 seconds after any passive fires, so two different passives cannot
        /// trigger back to back.
        /// </summary>
        private static float _nextAnyProc;
        /// <summary>
        /// Starts far in the past so the attack-window gate blocks procs until the first attack is
        /// recorded.
        /// </summary>
        private static float _lastAttackAt = -999f;
        /// <summary>
        /// Node id of the ability being cast. Ability reads it together with _curCls to pick the
        /// status name and icon.
        /// </summary>
        private static string _curNode;
        /// <summary>
        /// Trap scans run at most every 0.1 seconds, not every frame.
        /// </summary>
        private static float _nextTrapCheck;
        private static bool _cleaveInProgress;
        /// <summary>
        /// BaseAI.IsEnemy bound as a delegate. It stays null if the method is missing or has
        /// another shape.
        /// </summary>
        private static Func<Character, Character, bool> _isEnemy;
        /// <summary>
        /// Set before the lookup so the reflection search happens only once, even when it fails.
        /// </summary>
        private static bool _isEnemyLooked;
        /// <summary>
        /// Stamina paid by a Warrior key cast in TryCast, or 16 with the paired node. It replaces a
        /// cooldown for that class.
        /// </summary>
        private const float WarriorActiveStaminaCost = 20f;
        /// <summary>
        /// Trap cap per player. Owning Ranger node b24 raises it to 4.
        /// </summary>
        private const int MaxPlacedTraps = 3;
        /// <summary>
        /// Seconds before an untriggered trap is removed. Node b24 multiplies it by 1.3, giving
        /// 58.5 seconds.
        /// </summary>
        private const float TrapLifetime = 45f;
        /// <summary>
        /// Horizontal trigger radius. TickPlacedTraps compares squared distances against 1.8 × 1.8
        /// = 3.24.
        /// </summary>
        private const float TrapTriggerRadius = 1.8f;

        /// <summary>
        /// Chooses which HitData damage field Hit fills. Slash is also the default case.
        /// </summary>
        private enum DamageKind { Slash, Pierce, Poison, Lightning, Frost, Fire, Blunt, Spirit }
        /// <summary>
        /// Its name joins " Trap" to form the visual name and the localized ability name, so Frost
        /// becomes "Frost Trap".
        /// </summary>
        private enum TrapKind { Bear, Frost, Poison, Explosive }

        /// <summary>
        /// One entry of the passive or alongside tables. Cls and Node name the owned skill node.
        /// Slot indexes _nextProc or _nextAlong. Range is the most distance the nearest enemy may
        /// have. Cost is the base Eitr cost. HurtBelow, when above 0, requires health to be under
        /// that fraction. StaminaPct returns a percent of maximum stamina to charge.
        /// </summary>
        private struct Proc
        {
            public int Cls;
            public string Node;
            public int Slot;
            public Func<Player, bool> Cast;
            public float Range;
            public float Cost;
            public float HurtBelow;
            public Func<float> StaminaPct;
        }

        /// <summary>
        /// Sphere marker that TickScoutMarkers keeps 2.4 m above Target until ExpiresAt. The
        /// material is destroyed along with the visual.
        /// </summary>
        private sealed class ScoutMarker
        {
            internal Character Target;
            internal GameObject Visual;
            internal Material Material;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Damage already includes the specialization and paired factors taken at placement.
        /// GreaterMultiplier holds the output scale of the placing cast, because the trap fires
        /// later, outside that cast.
        /// </summary>
        private sealed class PlacedTrap
        {
            internal Player Owner;
            internal Vector3 Position;
            internal float ExpiresAt;
            internal float Damage;
            internal float GreaterMultiplier;
            internal TrapKind Kind;
            internal GameObject Visual;
            internal Material VisualMaterial;
        }

        /// <summary>
        /// HealPerPulse is an absolute amount fixed from maximum health when the effect starts. It
        /// does not change if maximum health changes later.
        /// </summary>
        private sealed class TimedRecovery
        {
            internal Player Owner;
            internal float EndsAt;
            internal float NextPulse;
            internal float Interval;
            internal float HealPerPulse;
            internal string Label;
        }

        /// <summary>
        /// Kind is the string the query methods match, such as "Battle Cry" or "Barkskin". The Mage
        /// defensive casts use this list too. Origin records where the buff began, for Rooted
        /// Defense. Strength carries the Savage Strikes bonus.
        /// </summary>
        private sealed class TimedWarriorBuff
        {
            internal Player Owner;
            internal string Kind;
            internal float EndsAt;
            internal Vector3 Origin;
            internal float Strength;
        }

        // UI, inventory, build, chat and other UI/input can be open without EternalSkillTree.IsOpen
        // becoming true. Do not let a hotkey cast while those inputs are live.
        private static bool UiOrBuildBlocksAbility(Player player)
        {
            // The UI checks are static calls on game singletons. Any exception among them falls
            // through to the final return, so an error does not block.
            try
            {
                // A missing player counts as blocked.
                if (player == null) return true;
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true;
                if (StoreGui.instance != null && StoreGui.IsVisible()) return true;
                if (Menu.instance != null && Menu.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible() || TextInput.IsVisible() || ModalInput.Typing) return true;
                if (Hud.IsPieceSelectionVisible()) return true;
                if (player.InPlaceMode()) return true;
                if (Minimap.instance != null && Minimap.IsOpen()) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True only while an unexpired Battle Cry buff owned by this attacker exists, because only
        /// that case returns a multiplier above 1.
        /// </summary>
        internal static bool HasBattleCryAura(Player attacker)
        {
            return BattleCryDamageMultiplier(attacker) > 1f;
        }

        internal static float BattleCryDamageMultiplier(Player attacker)
        {
            if (attacker == null) return 1f;
            // Walks backwards so that RemoveAt on expired, dead-owner or null entries does not
            // skip the next element.
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--)
            {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt)
                {
                    _warriorBuffs.RemoveAt(i);
                    continue;
                }
                // With all four lane-5 Warrior nodes (b50 to b53), WarriorPathBonus is 4 × 0.02 +
                // 0.04 = 0.12, giving 1 + 0.25 × 1.12 = 1.28.
                if (buff.Kind == "Battle Cry" && buff.Owner == attacker)
                    return 1f + 0.25f * (1f + WarriorPathBonus(buff.Owner, 5));
            }
            return 1f;
        }
        

        /// <summary>
        /// Damage fraction kept from the Mage nature buffs, which are stored as warrior buffs. The
        /// newest matching entry is checked first. A Rooted Defense that no longer applies because
        /// the player moved is skipped, and an older Barkskin can still answer.
        /// </summary>
        internal static float NatureDefenseKeepMultiplier(Player player)
        {
            if (player == null) return 1f;
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--)
            {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt)
                {
                    _warriorBuffs.RemoveAt(i);
                    continue;
                }
                if (buff.Owner != player) continue;
                if (buff.Kind == "Barkskin") return 0.75f;   // keep 75% (25% less damage)
                // 0.36 is 0.6 squared, so the reduction holds only within 0.6 m of the spot where
                // the buff was cast.
                if (buff.Kind == "Rooted Defense" && (player.transform.position - buff.Origin).sqrMagnitude <= 0.36f)
                    return 0.60f;                             // keep 60% (40% less damage)
            }
            return 1f;
        }
        
        /// <summary>
        /// 0.70 kept means 30% less damage while Iron Skin lasts, which matches its message.
        /// </summary>
        internal static float IronSkinDamageKeepMultiplier(Player player) {
            if (player == null) return 1f;
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--) {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt) {_warriorBuffs.RemoveAt(i); continue;}
                if (buff.Owner == player && buff.Kind == "Iron Skin") return 0.70f;
            }
            return 1f;
        }
        /// <summary>
        /// A fixed 35% reduction while any Last Stand buff of this player is alive.
        /// </summary>
        internal static float LastStandDamageKeepMultiplier(Player player) {
            if (!HasLastStandDefense(player)) return 1f;
            return 0.65f;
        }
        

        /// <summary>
        /// Also prunes expired entries, like the other buff queries.
        /// </summary>
        internal static bool HasLastStandDefense(Player player) {
            if (player == null) return false;
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--) {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt) {_warriorBuffs.RemoveAt(i); continue;}
                if (buff.Kind == "Last Stand" && buff.Owner == player) return true;
            }
            return false;
        }
        /// <summary>
        /// Adds or refreshes a timed buff. An existing entry of the same kind for the same player
        /// is removed first, so a recast resets the timer instead of stacking. Entries with null
        /// owners are also dropped.
        /// </summary>
        private static void AddWarriorBuff(Player player, string kind, float duration, float strength = 0f)
        {
            // Chain stretches the duration. For example, 8 seconds with a chain of 0.25 becomes 10
            // seconds. Outside proc and alongside casts the bonus is 0, so durations stay at their
            // base value.
            duration *= 1f + _chainBonus;
                    for (int i = _warriorBuffs.Count - 1; i >= 0; i--)
            {
                if (_warriorBuffs[i] == null || _warriorBuffs[i].Owner == null || (_warriorBuffs[i].Owner == player && _warriorBuffs[i].Kind == kind))
                    _warriorBuffs.RemoveAt(i);
            }
            _warriorBuffs.Add(new TimedWarriorBuff
            {
                Owner = player,
                Kind = kind,
                EndsAt = Time.time + duration,
                Origin = player.transform.position,
                Strength = strength
            });
        }
        /// <summary>
        /// Binds every ActiveAbilities entry. It must run before Tick, TickProcs or
        /// AttackStartPostfix read the .Value of these entries.
        /// </summary>
        internal static void Apply(ConfigFile config)
        {
            // The description is formatted from a shared localized template with "{Class}:
            // {Ability}" inserted, so each line differs only in its key name, default key and
            // ability.
            MageStormKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageStormCallKey", KeyCode.J, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Storm Call")));
            MageRegrowthKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageRegrowthKey", KeyCode.B, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Regrowth")));
            MageWildfireKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageWildfireKey", KeyCode.M, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Wildfire")));
            MageEarthKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageEarthShatterKey", KeyCode.Comma, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Earth Shatter")));
            // Mage keys are kept for compatibility but no longer used: their effects run automatically.
            MageBarkskinKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageBarkskinKey", KeyCode.Keypad1, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Barkskin")));
            MageRootedDefenseKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageRootedDefenseKey", KeyCode.Keypad2, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Rooted Defense")));
            MageBlessingKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageNaturesBlessingKey", KeyCode.Keypad3, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Nature's Blessing")));
            RangerKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerActiveKey", KeyCode.G, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Piercing Shot")));
            RangerExplosiveKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerExplosiveShotKey", KeyCode.T, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Explosive Shot")));
            RangerTrapKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerBearTrapKey", KeyCode.N, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Bear Trap")));
            RangerFrostTrapKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerFrostTrapKey", KeyCode.Alpha8, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Frost Trap")));
            RangerPoisonTrapKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerPoisonTrapKey", KeyCode.Alpha9, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Poison Trap")));
            RangerExplosiveTrapKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerExplosiveTrapKey", KeyCode.Alpha4, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Explosive Trap")));
            WarriorRageKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorBloodRageKey", KeyCode.Y, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Blood Rage")));
            WarriorCrushingKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorCrushingBlowKey", KeyCode.U, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Crushing Blow")));
            WarriorLastStandKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorLastStandKey", KeyCode.I, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Last Stand")));
            WarriorBattleCryKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorBattleCryKey", KeyCode.Alpha0, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Battle Cry")));
            MageSpiritSwarmKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageSpiritSwarmKey", KeyCode.Alpha7, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Spirit Swarm")));
            MageAncientGuardianKey = config.Bind("EternalSkillTree.ActiveAbilities", "MageAncientGuardianKey", KeyCode.Alpha3, EternalLocalization.F("cfg.ability.mage_key", "{0}: passive spell; costs Eitr and triggers automatically. This key is not used.", EternalLocalization.T("class.mage", "Mage") + ": " + LocalizeAbilityName("Ancient Guardian")));
            RangerDeadeyeKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerDeadeyeMarkKey", KeyCode.Alpha6, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Deadeye Mark")));
            RangerInstinctKey = config.Bind("EternalSkillTree.ActiveAbilities", "RangerInstinctKey", KeyCode.P, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.ranger", "Ranger") + ": " + LocalizeAbilityName("Ranger's Instinct")));
            WarriorVengeanceKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorVengeanceKey", KeyCode.Alpha5, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Vengeance")));
            WarriorUnstoppableKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorUnstoppableKey", KeyCode.O, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Unstoppable")));
            WarriorIronSkinKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorIronSkinKey", KeyCode.Keypad7, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Iron Skin")));
            WarriorUnbreakableKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorUnbreakableKey", KeyCode.Keypad8, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Unbreakable")));
            WarriorImprovedParryKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorImprovedParryKey", KeyCode.Keypad9, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Improved Parry")));
            WarriorSavageStrikesKey = config.Bind("EternalSkillTree.ActiveAbilities", "WarriorSavageStrikesKey", KeyCode.Keypad5, EternalLocalization.F("cfg.ability.passive_key", "{0}: passive ability; triggers automatically in combat. This key is not used.", EternalLocalization.T("class.warrior", "Warrior") + ": " + LocalizeAbilityName("Savage Strikes")));
            // The range attribute limits the value to 0 to 1, because it is compared against
            // UnityEngine.Random.value.
            ProcChance = config.Bind("EternalSkillTree.ActiveAbilities", "PassiveProcChance", 0.06f,
                new ConfigDescription(EternalLocalization.T("cfg.ability.passive_chance", "Chance per half-second for an unlocked passive ability to trigger while you are fighting and an enemy is in range."), new AcceptableValueRange<float>(0f, 1f)));
            // A value of 0 makes eitrCost zero in TickProcs, which skips both the Eitr check and
            // the spend.
            MageEitrCostScale = config.Bind("EternalSkillTree.ActiveAbilities", "MageEitrCostScale", 1f,
                new ConfigDescription(EternalLocalization.T("cfg.ability.mage_eitr", "Eitr cost multiplier for passive Mage spells. 1 = normal cost, 0.5 = half cost, 0 = free."), new AcceptableValueRange<float>(0f, 5f)));
            AlongsideChance = config.Bind("EternalSkillTree.ActiveAbilities", "MageAlongsideChance", 0.25f,
                new ConfigDescription(EternalLocalization.ConfigText("Each time a Mage attacks with a staff (fireball, frost, lightning...), this is the chance that one of your unlocked damage spells (Storm Call, Wildfire, Earth Shatter) casts by itself alongside it, if an enemy is within its range."),
                    new AcceptableValueRange<float>(0f, 1f)));
            AlongsideCooldown = config.Bind("EternalSkillTree.ActiveAbilities", "MageAlongsideCooldownSeconds", 3f,
                new ConfigDescription(EternalLocalization.T("cfg.ability.alongside_cooldown", "After a damage spell casts alongside your staff, that same spell waits this long before it can do so again."),
                    new AcceptableValueRange<float>(0.5f, 60f)));
            AlongsideRings = config.Bind("EternalSkillTree.ActiveAbilities", "MageAlongsideRingsOnAnyWeapon", false, new ConfigDescription(
                "(4.3.1) The damage spells that come alongside an attack with a non-staff weapon still deal their damage, but draw no coloured rings, spheres or pillars around you unless this is on. Staff attacks always show them."));
            PassiveRings = config.Bind("EternalSkillTree.ActiveAbilities", "PassiveAbilityRings", false, new ConfigDescription(
                "(4.3.2) The Warrior, Ranger and Mage abilities that trigger by themselves while you fight still do their effect and show their status icon, but draw no coloured rings, spheres, trails or pulses on the ground around you unless this is on. Abilities you cast with a key always show them."));
            AlongsideEitrShare = config.Bind("EternalSkillTree.ActiveAbilities", "MageAlongsideEitrShare", 0.01f,
                new ConfigDescription(EternalLocalization.ConfigText("No longer used (4.3.1): the damage spells that cast alongside an attack cost no Eitr."),
                    new AcceptableValueRange<float>(0f, 1f)));
            // SpiritSeconds is the base lifetime only. The spirit casts multiply it further.
            SpiritSeconds = config.Bind("EternalSkillTree.ActiveAbilities", "MageSpiritSeconds", 60f,
                new ConfigDescription(EternalLocalization.T("cfg.ability.spirit_duration", "How long a spirit ally called by a Mage ability stays before it fades away. At most two at a time; they cost no Bone Fragments."),
                    new AcceptableValueRange<float>(10f, 600f)));
            SavageStaminaPercent = config.Bind("EternalSkillTree.ActiveAbilities", "SavageStrikesStaminaPercent", 1f,
                new ConfigDescription(EternalLocalization.ConfigText("(not compiled, untested) Warrior: when Savage Strikes triggers by itself it costs this percent of your maximum stamina (the Swift upgrade makes it 20% less). With too little stamina it does not trigger. 0 = free."),
                    new AcceptableValueRange<float>(0f, 50f)));
            BattleCryStaminaPercent = config.Bind("EternalSkillTree.ActiveAbilities", "BattleCryStaminaPercent", 1f,
                new ConfigDescription(EternalLocalization.ConfigText("(not compiled, untested) Warrior: when Battle Cry triggers by itself it costs this percent of your maximum stamina (the Swift upgrade makes it 20% less). With too little stamina it does not trigger. 0 = free."),
                    new AcceptableValueRange<float>(0f, 50f)));
            // The range attribute keeps it between 2 and 120. TickProcs also floors it at 2.
            ProcCooldown = config.Bind("EternalSkillTree.ActiveAbilities", "PassiveProcCooldownSeconds", 12f,
                new ConfigDescription(EternalLocalization.T("cfg.ability.passive_cooldown", "After a Warrior, Ranger or Mage ability triggers by itself, that same ability waits this long before it can trigger again."), new AcceptableValueRange<float>(2f, 120f)));
            AttackWindow = config.Bind("EternalSkillTree.ActiveAbilities", "PassiveAttackWindowSeconds", 5f,
                new ConfigDescription(EternalLocalization.T("cfg.ability.attack_window", "The passive abilities only trigger while you are actually fighting: you must have attacked or landed a weapon hit within this many seconds."),
                    new AcceptableValueRange<float>(0f, 30f)));
            // Its range attribute starts at 3, the same floor TryCast applies.
            Cooldown = config.Bind("EternalSkillTree.ActiveAbilities", "CooldownSeconds", 18f, new ConfigDescription(EternalLocalization.T("cfg.ability.cooldown", "Cooldown for each archetype active ability."), new AcceptableValueRange<float>(3f, 120f)));
        }

        /// <summary>
        /// Per-frame entry point. It detects a change of local player, advances traps, heals and
        /// markers for the local player, keeps the attack clock and Idle updated, and only then, if
        /// no text input or skill tree is open, runs the passive rolls.
        /// </summary>
        internal static void Tick(Player player)
        {
            // A change of the local player clears every trap, marker, recovery and buff of the old one.
            Player trackedPlayer = Player.m_localPlayer;
            // Compares against m_localPlayer rather than the argument, so the wipe happens on any
            // change of local player, including to null.
            if (trackedPlayer != _trackedLocalPlayer)
            {
                ClearTransientState();
                _trackedLocalPlayer = trackedPlayer;
            }
            // Traps, heals and markers advance only on calls made for the current local player.
            if (trackedPlayer != null && player == trackedPlayer)
            {
                TickPlacedTraps();
                TickTimedRecovery();
                TickScoutMarkers();
            }
            // 4.3.1 (idle passives): keeps the attack clock current while the local player is attacking.
            try { if (player != null && player == Player.m_localPlayer && player.InAttack()) _lastAttackAt = Time.time; } catch { }
            // Idle ticks on every call, before the input gate below, and its exceptions are
            // swallowed.
            try { Idle.Tick(player); } catch { }
            // Procs stop while the skill tree, chat, console, a text field or typing has focus.
            // The traps and heals above keep running regardless.
            if (player == null || player != Player.m_localPlayer || !EternalSkillTree.Active || EternalSkillTree.IsOpen ||
                (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || ModalInput.Typing) return;
            TickProcs(player);
        }

        // 4.3.1: the attack clock the passive abilities and Idle watch for.
        internal static void MarkAttack() { _lastAttackAt = Time.time; }
        /// <summary>
        /// Read-only view of the attack clock for other classes.
        /// </summary>
        internal static float LastAttackAt { get { return _lastAttackAt; } }

        // Mage resources and the attack hook for the spells that cast alongside an attack.
        private static readonly float[] _nextAlong = new float[5];
        /// <summary>
        /// Reflection handles for private game fields. PatchAttacks turns the alongside feature off
        /// when either Attack field is missing.
        /// </summary>
        private static readonly FieldInfo _atkChar = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo _atkEitr = AccessTools.Field(typeof(Attack), "m_attackEitr");
        private static readonly FieldInfo _eitrF = AccessTools.Field(typeof(Player), "m_eitr");
        /// <summary>
        /// SpendEitr prefers calling UseEitr. Without it, it writes m_eitr directly, clamped at 0.
        /// </summary>
        private static readonly MethodInfo _useEitrM = AccessTools.Method(typeof(Player), "UseEitr", new[] { typeof(float) });
        /// <summary>
        /// Class index paired with _curNode. It is not reset after a cast, but Ability only uses it
        /// while _curNode is non-null.
        /// </summary>
        private static int _curCls = -1;
        /// <summary>
        /// A failing read counts as not enough Eitr, so that proc is skipped.
        /// </summary>
        private static bool HaveEitr(Player p, float cost) { try { return p.GetEitr() >= cost; } catch { return false; } }
        /// <summary>
        /// Failures here are only logged, so a cast that already fired keeps its effect even if the
        /// cost could not be taken.
        /// </summary>
        private static void SpendEitr(Player p, float cost)
        {
            try
            {
                if (_useEitrM != null) _useEitrM.Invoke(p, new object[] { cost });
                else if (_eitrF != null) _eitrF.SetValue(p, Mathf.Max(0f, (float)_eitrF.GetValue(p) - cost));
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Eitr spend skipped: " + ex.Message); }
        }
        /// <summary>
        /// Postfixes every declared Attack.Start overload that returns bool. Both reflected Attack
        /// fields are required first.
        /// </summary>
        internal static void PatchAttacks(Harmony h)
        {
            try
            {
                if (_atkChar == null || _atkEitr == null) { BrareViaPlugin.Log.LogWarning("Mage alongside spells: Attack fields not found, feature off."); return; }
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Attack)))
                    if (m.Name == "Start" && m.ReturnType == typeof(bool))
                        h.SafePatch(m, null, new HarmonyMethod(typeof(EternalActiveAbilities), "AttackStartPostfix"));
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Mage alongside spells could not patch: " + ex.Message); }
        }

        // 4.3.1: a damage spell may cast alongside a started attack; these cost no Eitr.
        private static void AttackStartPostfix(Attack __instance, bool __result)
        {
            try
            {
                // __result false means the attack did not start, so nothing follows.
                if (!__result || __instance == null || AlongsideChance == null || AlongsideChance.Value <= 0f || !EternalSkillTree.Active) return;
                Player owner = _atkChar.GetValue(__instance) as Player;
                if (owner == null || owner != Player.m_localPlayer || owner.IsDead() || Flight.Flying) return;
                // The Eitr cost of the attack separates spell attacks (cost above 0.01) from plain
                // weapon attacks.
                float cost = Convert.ToSingle(_atkEitr.GetValue(__instance));
                bool imbued = NodeEffects.MageAnyWeapon != null && NodeEffects.MageAnyWeapon.Value;
                // With NodeEffects.MageAnyWeapon on, attacks that cost no Eitr may also roll.
                if (cost <= 0.01f && !imbued) return; // not a spell hit, nor an imbued one
                if (UnityEngine.Random.value > AlongsideChance.Value) return;
                // The three Mage damage spells. Slots 1, 3 and 4 index the five-entry _nextAlong
                // array.
                Proc[] list = new[]
                {
                    new Proc { Cls = 0, Node = "b40", Slot = 1, Cast = CastMageStormCall, Range = 14f },
                    new Proc { Cls = 0, Node = "b70", Slot = 3, Cast = CastMageWildfire, Range = 10f },
                    new Proc { Cls = 0, Node = "b00", Slot = 4, Cast = CastMageEarthShatter, Range = 8f }
                };
                // Distance to the nearest valid enemy; spells whose range does not reach it are skipped.
                float nearest = float.MaxValue;
                // Only the nearest valid enemy matters, and each spell compares its Range against
                // that one distance.
                Character[] all = Character.GetAllCharacters().ToArray();
                foreach (Character enemy in all)
                {
                    if (!ValidEnemy(enemy, owner)) continue;
                    float q = Vector3.Distance(owner.transform.position, enemy.transform.position);
                    if (q < nearest) nearest = q;
                }
                // Without any valid enemy nothing is cast, and no cooldown starts.
                if (nearest == float.MaxValue) return;
                // A random starting index rotates the order, so no spell always wins. For example,
                // a start of 2 tries Earth Shatter, then Storm Call, then Wildfire.
                int start = UnityEngine.Random.Range(0, list.Length);
                for (int k = 0; k < list.Length; k++)
                {
                    Proc pr = list[(start + k) % list.Length];
                    if (nearest > pr.Range) continue;
                    if (Time.time < _nextAlong[pr.Slot]) continue;
                    if (!Owns(owner, pr.Cls, pr.Node)) continue;
                    // The "a" and "b" suffixes name the greater-output and paired follow-up nodes
                    // of the same ability.
                    bool greater = Owns(owner, pr.Cls, pr.Node + "a");
                    bool paired = Owns(owner, pr.Cls, pr.Node + "b");
                    float chain = NodeEffects.Chain(owner, pr.Cls, pr.Node); // the "again" node
                    // For example, owning "a" without "b" with a chain of 0.2 gives 1.5 × 1.2 =
                    // 1.8. Owning both gives only 1.2.
                    _greaterOutputMultiplier = (greater && !paired ? 1.5f : 1f) * (1f + chain);
                    _chainBonus = chain;
                    bool fired = false;
                    _curCls = pr.Cls; _curNode = pr.Node;
                    // Visuals are suppressed only for attacks that cost no Eitr, and then only
                    // when AlongsideRings is off. Eitr attacks always show them.
                    _quietFx = cost <= 0.01f && (AlongsideRings == null || !AlongsideRings.Value);
                    try { fired = pr.Cast(owner); }
                    catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Alongside spell skipped: " + ex.Message); }
                    finally { _quietFx = false; _greaterOutputMultiplier = 1f; _chainBonus = 0f; _curNode = null; }
                    if (fired)
                    {
                        // For example, a 3-second cooldown becomes 2.4 seconds with the paired
                        // node. The cost of the started attack is not reduced.
                        _nextAlong[pr.Slot] = Time.time + Mathf.Max(0.5f, AlongsideCooldown.Value) * (paired ? 0.8f : 1f);
                        // At most one spell fires per attack. A spell that returns false lets the
                        // loop try the next one.
                        break;
                    }
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Alongside spells: " + ex.Message); }
        }

        // Slot, base Eitr cost and the health gate of each passive. HurtBelow is a trigger
        // condition, not a payment.
        private static Proc[] Procs() => _procs ?? (_procs = new Proc[]
        {
            new Proc { Cls=0, Node="b20", Slot=7, Cast=CastMageRegrowth, Range=30f, Cost=15f, HurtBelow=.7f },
            new Proc { Cls=0, Node="b60", Slot=28, Cast=CastMageNaturesBlessing, Range=30f, Cost=12f, HurtBelow=.8f },
            new Proc { Cls=0, Node="b80", Slot=26, Cast=CastMageBarkskin, Range=10f, Cost=10f },
            new Proc { Cls=0, Node="b30", Slot=27, Cast=CastMageRootedDefense, Range=10f, Cost=10f },
            new Proc { Cls=0, Node="b10", Slot=24, Cast=CastMageAncientGuardian, Range=25f, Cost=40f },
            new Proc { Cls=0, Node="b50", Slot=19, Cast=CastMageSpiritSwarm, Range=25f, Cost=30f },
            new Proc { Cls=2, Node="b40", Slot=6, Cast=CastWarriorBloodRage, Range=5f },
            new Proc { Cls=2, Node="b10", Slot=10, Cast=CastWarriorCrushingBlow, Range=4f },
            new Proc { Cls=2, Node="b80", Slot=11, Cast=CastWarriorLastStand, Range=14f },
            new Proc { Cls=2, Node="b50", Slot=17, Cast=CastWarriorBattleCry, Range=10f, StaminaPct=() => BattleCryStaminaPercent != null ? BattleCryStaminaPercent.Value : 0f },
            new Proc { Cls=2, Node="b24", Slot=21, Cast=CastWarriorVengeance, Range=5f },
            new Proc { Cls=2, Node="b70", Slot=30, Cast=CastWarriorUnstoppable, Range=8f },
            new Proc { Cls=2, Node="b20", Slot=31, Cast=CastWarriorIronSkin, Range=8f },
            new Proc { Cls=2, Node="b23", Slot=32, Cast=CastWarriorUnbreakable, Range=8f },
            new Proc { Cls=2, Node="b60", Slot=33, Cast=CastWarriorImprovedParry, Range=8f },
            new Proc { Cls=2, Node="b00", Slot=35, Cast=CastWarriorSavageStrikes, Range=8f, StaminaPct=() => SavageStaminaPercent != null ? SavageStaminaPercent.Value : 0f },
            new Proc { Cls=1, Node="b00", Slot=3, Cast=CastRangerPiercingShot, Range=18f },
            new Proc { Cls=1, Node="b70", Slot=4, Cast=CastRangerExplosiveShot, Range=20f },
            new Proc { Cls=1, Node="b20", Slot=9, Cast=CastRangerBearTrap, Range=12f },
            new Proc { Cls=1, Node="b10", Slot=15, Cast=CastRangerFrostTrap, Range=12f },
            new Proc { Cls=1, Node="b40", Slot=16, Cast=CastRangerPoisonTrap, Range=12f },
            new Proc { Cls=1, Node="b30", Slot=22, Cast=CastRangerExplosiveTrap, Range=12f },
            new Proc { Cls=1, Node="b50", Slot=20, Cast=CastRangerDeadeyeMark, Range=30f },
            new Proc { Cls=1, Node="b80", Slot=29, Cast=CastRangerInstinct, Range=35f },
            new Proc { Cls=1, Node="b60", Slot=36, Cast=CastRangerSteadyStride, Range=20f },
        });

        /// <summary>
        /// The passive roll. Throttle and global gates come first, then the nearest-enemy distance,
        /// then each candidate in random rotation: range, slot cooldown, ownership, health gate,
        /// Eitr, stamina and chance. After that the cast runs inside the shared-state window, and
        /// costs and cooldowns are paid only if it fired.
        /// </summary>
        private static void TickProcs(Player player)
        {
            // Dead or flying players get no procs.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || Flight.Flying) return;
            if (Time.time < _nextProcCheck) return;
            _nextProcCheck = Time.time + 0.5f;
            // After any proc, every passive waits at least 1.5 seconds.
            if (Time.time < _nextAnyProc) return;
            if (ProcChance == null || ProcChance.Value <= 0f) return;
            // For example, with a 5-second window, a last attack 6 seconds ago blocks this check.
            if (AttackWindow != null && AttackWindow.Value > 0f && Time.time - _lastAttackAt > AttackWindow.Value) return;
            Proc[] list = Procs();
            float nearest = float.MaxValue;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                if (!ValidEnemy(enemy, player)) continue;
                float q = Vector3.Distance(player.transform.position, enemy.transform.position);
                if (q < nearest) nearest = q;
            }
            // No valid enemy anywhere means no proc, even for self-buffs.
            if (nearest == float.MaxValue) return;
            int start = UnityEngine.Random.Range(0, list.Length);
            for (int k = 0; k < list.Length; k++)
            {
                Proc pr = list[(start + k) % list.Length];
                // Range is checked against the nearest enemy, not the one the spell would hit.
                if (nearest > pr.Range) continue;
                if (Time.time < _nextProc[pr.Slot]) continue;
                if (!Owns(player, pr.Cls, pr.Node)) continue;
                // For example, Regrowth has HurtBelow 0.7, so at 75% health it is skipped and at
                // 60% it may roll.
                if (pr.HurtBelow > 0f && player.GetHealthPercentage() >= pr.HurtBelow) continue;
                // For example, Regrowth's 15 Eitr with a scale of 0.5 checks and spends 7.5.
                float eitrCost = pr.Cost * (MageEitrCostScale != null ? MageEitrCostScale.Value : 1f);
                // 4.3.1 rework: Eitr is the checked resource, not health or stamina.
                if (eitrCost > 0f && !HaveEitr(player, eitrCost)) continue;
                // Computed fresh each check from current maximum stamina. A missing StaminaPct
                // means no stamina cost.
                float staminaCost = pr.StaminaPct != null ? pr.StaminaPct() * 0.01f * player.GetMaxStamina() : 0f;
                if (staminaCost > 0f && player.GetStamina() < staminaCost) continue;
                // Each eligible candidate rolls separately. With three eligible at 0.06, the
                // chance that one fires is about 1 − 0.94³ ≈ 0.17.
                if (UnityEngine.Random.value > ProcChance.Value) continue;
                bool greater = Owns(player, pr.Cls, pr.Node + "a");
                bool paired = Owns(player, pr.Cls, pr.Node + "b");
                float chain = NodeEffects.Chain(player, pr.Cls, pr.Node); // the "again" node
                // Same formula as the alongside path: 1.5 for "a" without "b", times 1 + chain.
                _greaterOutputMultiplier = (greater && !paired ? 1.5f : 1f) * (1f + chain);
                _chainBonus = chain;
                bool fired = false;
                _curCls = pr.Cls; _curNode = pr.Node;
                // Passive visuals stay off unless PassiveRings is on.
                _quietFx = PassiveRings == null || !PassiveRings.Value;
                try { fired = pr.Cast(player); }
                catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Passive ability skipped: " + ex.Message); }
                finally { _quietFx = false; _greaterOutputMultiplier = 1f; _chainBonus = 0f; _curNode = null; }
                // A cast that returns false costs nothing and leaves every cooldown alone, so the
                // next candidate may still fire.
                if (fired)
                {
                    if (eitrCost > 0f) SpendEitr(player, eitrCost);
                    // The paired node takes 20% off the stamina spend but not the Eitr spend.
                    if (staminaCost > 0f) player.UseStamina(staminaCost * (paired ? .8f : 1f));
                    // For example, with 12 seconds and paired, 12 × 0.8 = 9.6. Adding a chain of
                    // 0.5 gives a reduction of min(0.3, 0.2) = 0.2, so 9.6 × 0.8 = 7.68. A chain
                    // of 0.75 or more caps the reduction at 30%.
                    _nextProc[pr.Slot] = Time.time + Mathf.Max(2f, ProcCooldown.Value) * (paired ? .8f : 1f) * (1f - Mathf.Min(.3f, chain*.4f));
                    _nextAnyProc = Time.time + 1.5f;
                    // Only one passive fires per check.
                    break;
                }
            }
        }

        /// <summary>
        /// Maps the English ability names to localization keys, with the English name as fallback.
        /// Unknown names, null and empty strings are returned unchanged.
        /// </summary>
        internal static string LocalizeAbilityName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            switch (name)
            {
                case "Unstoppable": return EternalLocalization.T("ability.name.unstoppable", name);
                case "Iron Skin": return EternalLocalization.T("ability.name.iron_skin", name);
                case "Unbreakable": return EternalLocalization.T("ability.name.unbreakable", name);
                case "Improved Parry": return EternalLocalization.T("ability.name.improved_parry", name);
                case "Piercing Shot": return EternalLocalization.T("ability.name.piercing_shot", name);
                case "Storm Call": return EternalLocalization.T("ability.name.storm_call", name);
                case "Explosive Shot": return EternalLocalization.T("ability.name.explosive_shot", name);
                case "Savage Strikes": return EternalLocalization.T("ability.name.savage_strikes", name);
                case "Blood Rage": return EternalLocalization.T("ability.name.blood_rage", name);
                case "Regrowth": return EternalLocalization.T("ability.name.regrowth", name);
                case "Crushing Blow": return EternalLocalization.T("ability.name.crushing_blow", name);
                case "Wildfire": return EternalLocalization.T("ability.name.wildfire", name);
                case "Earth Shatter": return EternalLocalization.T("ability.name.earth_shatter", name);
                case "Barkskin": return EternalLocalization.T("ability.name.barkskin", name);
                case "Rooted Defense": return EternalLocalization.T("ability.name.rooted_defense", name);
                case "Nature's Blessing": return EternalLocalization.T("ability.name.natures_blessing", name);
                case "Steady Stride": return EternalLocalization.T("ability.name.steady_stride", name);
                case "Battle Cry": return EternalLocalization.T("ability.name.battle_cry", name);
                case "Deadeye Mark": return EternalLocalization.T("ability.name.deadeye_mark", name);
                case "Vengeance": return EternalLocalization.T("ability.name.vengeance", name);
                case "Ancient Guardian": return EternalLocalization.T("ability.name.ancient_guardian", name);
                case "Spirit Swarm": return EternalLocalization.T("ability.name.spirit_swarm", name);
                case "Bear Trap": return EternalLocalization.T("ability.name.bear_trap", name);
                case "Frost Trap": return EternalLocalization.T("ability.name.frost_trap", name);
                case "Poison Trap": return EternalLocalization.T("ability.name.poison_trap", name);
                case "Explosive Trap": return EternalLocalization.T("ability.name.explosive_trap", name);
                case "Ranger's Instinct": return EternalLocalization.T("ability.name.rangers_instinct", name);
                default: return name;
            }
        }

        // Shows an ability's name, icon and effect in the status bar (hold Tab to see it), with
        // its own timer. Icons come from the skill tree node the ability belongs to; anything
        // without one falls back to the Rested icon.
        private static readonly Dictionary<string, SE_Stats> _abilitySe = new Dictionary<string, SE_Stats>();
        /// <summary>
        /// Icons cached by localized name, so later messages sent outside a cast (such as trap
        /// triggers) can find the icon their node supplied at cast time.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _abilityIcon = new Dictionary<string, Sprite>();
        /// <summary>
        /// Shows a cast as a timed status effect. The name and icon come from the current skill
        /// node when a cast is running, otherwise from the text itself. The timer is parsed from
        /// the text, and one SE_Stats per name is reused and re-added.
        /// </summary>
        private static void Ability(Player player, string text) {
            try {
                if (player == null || string.IsNullOrEmpty(text)) return;
                SEMan se = player.GetSEMan();
                if (se == null) return;
                string name = null;
                Sprite icon = null;
                // _curNode is null outside a cast, as in TickPlacedTraps, which sends this method
                // to the text fallback.
                TreeNode node = _curNode != null ? TreeDef.Node(_curCls, _curNode) : null;
                if (node != null && !string.IsNullOrEmpty(node.Name)) {
                    name = LocalizeAbilityName(node.Name);
                    icon = EternalSkillTree.NodePicture(node);
                    if (icon != null) _abilityIcon[name] = icon;
                }
                // The fallback name is the text up to its first '!' or space, so "Storm Call! 3
                // enemies struck." yields "Storm". The English trap messages instead keep the full
                // trap name, so "Frost Trap triggered!" gives "Frost Trap". That name finds a
                // cached icon only if the node's localized name was also "Frost Trap".
                if (name == null) {
                    int space = text.IndexOfAny(new[] { '!', ' ' });
                    name = space > 0 ? text.Substring(0, space) : text;
                    if (text.EndsWith("Trap triggered!") || text.EndsWith("Trap placed. It triggers when an enemy approaches."))
                        name = text.Substring(0, text.IndexOf(" Trap")) + " Trap";
                    _abilityIcon.TryGetValue(name, out icon);
                }
                if (icon == null) {
                    // Without a node icon, it borrows the icon of the game's Rested status effect.
                    try { StatusEffect any = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) : null;
                        icon = any != null ? any.m_icon : null; } catch { }
                }
                // The timer comes from an English "for N seconds" phrase, floored at 2 seconds.
                // For example, "for 8 seconds" gives 8, and "for 1 seconds" gives 2. Text without
                // the phrase gets 4 seconds.
                float duration = 4f;
                var m = System.Text.RegularExpressions.Regex.Match(text, @"for (\d+) seconds");
                if (m.Success && float.TryParse(m.Groups[1].Value, out float parsed)) duration = Mathf.Max(2f, parsed);
                // The status effect object is created once per name. Its name hash is set through
                // reflection because that field is not set by plain assignment.
                if (!_abilitySe.TryGetValue(name, out SE_Stats se2) || se2 == null) {
                    se2 = ScriptableObject.CreateInstance<SE_Stats>();
                    se2.name = "ED_Ability_" + name;
                    se2.m_name = name;
                    try { FieldInfo hf = AccessTools.Field(typeof(StatusEffect), "m_nameHash"); if (hf != null) hf.SetValue(se2, se2.name.GetStableHashCode()); } catch { }
                    _abilitySe[name] = se2;
                }
                se2.m_icon = icon;                                          // may change per ability
                se2.m_tooltip = System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", ""); // the effect
                se2.m_ttl = duration;                                       // own timer, per cast
                // Re-adding the same object refreshes its timer and tooltip instead of stacking
                // copies.
                se.AddStatusEffect(se2, true);                              // refreshes its own timer each cast
            } catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Ability status skipped: " + ex.Message); }
        }

        // Shared gatekeeper for key casts: resolves the matching skill node (including the
        // "greater output" node and the paired node), charges stamina for Warrior, runs the
        // cast and only then starts the cooldown, so a failed cast costs nothing.
        private static void TryCast(Player player, int cls, string node, int slot, Func<Player, bool> cast)
        {
            // Key-cast gate. Only the local, living player may cast, and slot, cast and node must
            // all be valid.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return;
            if (slot < 0 || slot >= _nextUse.Length || cast == null || string.IsNullOrEmpty(node)) return;
            // Warrior key casts skip this cooldown check and are limited by stamina instead.
            if (cls != 2 && Time.time < _nextUse[slot]) return; // warrior's active isn't cooldown gated, only stamina gated
            if (!Owns(player, cls, node)) { BrareViaPlugin.Log.LogDebug("Ability not used: the matching node is not unlocked (" + node + ")."); return; }
            bool greater = Owns(player, cls, node + "a");
            bool paired = Owns(player, cls, node + "b");
            // The Warrior stamina price is 20, or 16 with the paired node. Other classes pay
            // nothing here.
            float strength = cls == 2 ? WarriorActiveStaminaCost * (paired ? 0.8f : 1f) : 0f;
            if (cls == 2 && player.GetStamina() < strength) { BrareViaPlugin.Log.LogDebug("Ability not used: not enough stamina (" + node + ")."); return; }
            // Unlike the proc paths, key casts get no chain factor and leave _chainBonus
            // untouched.
            _greaterOutputMultiplier = greater && !paired ? 1.5f : 1f;
            bool fired = false;
            _curCls = cls; _curNode = node;
            // There is no catch, so an exception still resets the multiplier and node and then
            // propagates to the caller with no cost paid.
            try { fired = cast(player); }
            finally { _greaterOutputMultiplier = 1f; _curNode = null; }
            if (!fired) return;
            // The paired node (b) shortens the cooldown; the greater output node (a) raises the effect.
            if (cls == 2) { player.UseStamina(strength); return; }
            // For example, an 18-second cooldown becomes 14.4 seconds with the paired node. The
            // floor is 3 seconds.
            var cooldown = Mathf.Max(3f, Cooldown.Value) * (paired ? .8f : 1f);
            _nextUse[slot] = Time.time + cooldown;
        }

        // Shared gatekeeper for trap placement: a trap is visible ground AoE bound to
        // its owner, expires on its own, removes itself when triggered, and never
        // processes while the owner is dead so it cannot continue their combat state.
        private static bool PlaceTrap(Player player, TrapKind kind, float baseDamage)
        {
            // Traps can only be placed by the local player, because only that player's traps are
            // ticked.
            if (player == null || player != Player.m_localPlayer) return false;
            // The target point is 2.2 m ahead. It is raycast down from 2 m above over 5 m, then
            // lifted 0.08 m so the disc sits above the ground.
            Vector3 spot = player.transform.position + player.transform.forward * 2.2f;
            if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 5f, LayerMask.GetMask("Default", "static_solid", "terrain")))
                spot = hit.point + Vector3.up * 0.08f;
            else { float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y; spot.y = ground + 0.08f; }
            // Ranger node b24 raises the cap, lifetime and damage of every trap kind.
            bool paired = Owns(player, 1, "b24");
            int maximumTraps = paired ? MaxPlacedTraps + 1 : MaxPlacedTraps;
            while (_traps.Count >= maximumTraps) RemoveTrap(_traps[0]);
            var visual = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            visual.name = "Eternal_" + kind.ToString() + "_Trap";
            visual.transform.position = spot;
            visual.transform.localScale = new Vector3(0.8f, 0.08f, 0.8f);
            // The collider is removed so the disc cannot block movement or catch hits.
            Collider voxelCollider = visual.GetComponent<Collider>();
            if (voxelCollider != null) UnityEngine.Object.Destroy(voxelCollider);
            var material = default(Material);
            Renderer visualRenderer = visual.GetComponent<Renderer>();
            if (visualRenderer != null)
            {
                // Tries opaque shaders in order. If none is found, the disc keeps the primitive's
                // default material and VisualMaterial stays null.
                Shader opaqueShader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Sprites/Default");
                if (opaqueShader != null)
                {
                    material = new Material(opaqueShader);
                    material.color = kind == TrapKind.Poison ? new Color(.35f, .8f, .2f) : kind == TrapKind.Frost ? new Color(.25f, .75f, 1f) :
                        kind == TrapKind.Bear ? new Color(.45f, .28f, .12f) : new Color(1f, .42f, .08f);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", material.color * .35f);
                    }
                    visualRenderer.material = material;
                }
            }
            // Bonus per trap kind from branch perk totals. Bear traps also add RangerBonus.
            float specialization = kind == TrapKind.Poison ? BranchPerks.Total(PerkStat.Poison) : kind == TrapKind.Frost ? BranchPerks.Total(PerkStat.Frost) :
                kind == TrapKind.Bear ? EternalSkillTree.RangerBonus(player) + BranchPerks.Total(PerkStat.Pierce) : BranchPerks.Total(PerkStat.Fire);
            float spent = specialization;
            float pairedCostMultiplier = paired ? 1.2f : 1f;
            float visibilityMultiplier = paired ? 1.3f : 1f;
            // For example, an Explosive trap with base 48, specialization 0.25 and b24 stores 48 ×
            // 1.25 × 1.2 = 72 damage and lives 45 × 1.3 = 58.5 seconds. GreaterMultiplier is
            // applied to that 72 later, when the trap fires.
            _traps.Add(new PlacedTrap { Owner = player, Position = spot, ExpiresAt = Time.time + TrapLifetime * visibilityMultiplier,
                Damage = baseDamage * (1f + spent) * pairedCostMultiplier, GreaterMultiplier = _greaterOutputMultiplier,
                Kind = kind, Visual = visual, VisualMaterial = material });
            Ability(player, EternalLocalization.F("ability.trap_placed", "{0} placed. It triggers when an enemy approaches.", LocalizeAbilityName(kind.ToString() + " Trap")));
            return true;
        }
        /// <summary>
        /// Debug summary of the live trap, marker and recovery counts.
        /// </summary>
        internal static string Census() { return string.Format("abilities: {0} trap(s), {1} scout marker(s), {2} recovery effect(s)", _traps.Count, _scoutMarkers.Count, _timedRecovery.Count); }
        // Removes every trap, marker, recovery and buff, e.g. when the local player changes.
        private static void ClearTransientState()
        {
            // Trap removal goes through RemoveTrap so the visuals and materials are destroyed, not
            // just unlisted.
            for (int i = _traps.Count - 1; i >= 0; i--) RemoveTrap(_traps[i]);
            for (int i = _scoutMarkers.Count - 1; i >= 0; i--)
            {
                ScoutMarker that = _scoutMarkers[i];
                if (that != null)
                {
                    if (that.Visual != null) UnityEngine.Object.Destroy(that.Visual);
                    if (that.Material != null) UnityEngine.Object.Destroy(that.Material);
                }
            }
            _scoutMarkers.Clear();
            _timedRecovery.Clear();
            _warriorBuffs.Clear();
            // No key-cast cooldowns left running over the transition either.
            Array.Clear(_nextUse, 0, _nextUse.Length);
            _greaterOutputMultiplier = 1f; // effects that outlive a single cast still reference this
        }
        /// <summary>
        /// Checks each trap every 0.1 seconds. A trap is removed when its owner is gone, dead or no
        /// longer local, when its visual was destroyed, or when it has expired. Otherwise it
        /// damages the nearest valid enemy inside the radius and is consumed.
        /// </summary>
        private static void TickPlacedTraps()
        {
            if (_traps.Count == 0 || Time.time < _nextTrapCheck) return;
            _nextTrapCheck = Time.time + .1f;
            for (int i = _traps.Count - 1; i >= 0; i--)
            {
                PlacedTrap trap = _traps[i];
                if (trap == null || trap.Visual == null || trap.Owner == null || trap.Owner != Player.m_localPlayer || trap.Owner.IsDead() || Time.time >= trap.ExpiresAt)
                { RemoveTrap(trap); continue; }
                Character activator = null;
                // The search starts at the squared radius and shrinks, so it ends with the nearest
                // enemy inside 1.8 m.
                float best = TrapTriggerRadius * TrapTriggerRadius;
                Character[] all = Character.GetAllCharacters().ToArray();
                foreach (Character enemy in all)
                {
                    if (!ValidEnemy(enemy, trap.Owner)) continue;
                    float d = (enemy.transform.position - trap.Position).sqrMagnitude;
                    if (d <= best) { best = d; activator = enemy; }
                }
                if (activator == null) continue;
                // Trap kinds map to damage kinds: Bear to Pierce, Frost to Frost, Poison to
                // Poison, and Explosive to Fire.
                DamageKind damageKind = trap.Kind == TrapKind.Bear ? DamageKind.Pierce : trap.Kind == TrapKind.Frost ? DamageKind.Frost : trap.Kind == TrapKind.Poison ? DamageKind.Poison : DamageKind.Fire;
                float previousMultiplier = _greaterOutputMultiplier;
                // The multiplier captured at placement is swapped in for this hit only, then
                // restored.
                _greaterOutputMultiplier = trap.GreaterMultiplier;
                try { Hit(activator, trap.Position, trap.Damage, damageKind); }
                finally { _greaterOutputMultiplier = previousMultiplier; }
                Ability(trap.Owner, EternalLocalization.F("ability.trap_triggered", "{0} triggered!", LocalizeAbilityName(trap.Kind.ToString() + " Trap")));
                // A trap hits one enemy once and is then removed.
                RemoveTrap(trap);
            }
        }
        /// <summary>
        /// Safe to call on a trap already removed from the list. Nulling the fields keeps later
        /// checks from touching destroyed objects.
        /// </summary>
        private static void RemoveTrap(PlacedTrap trap)
        {
            if (trap == null) return;
            _traps.Remove(trap);
            if (trap.Visual != null) UnityEngine.Object.Destroy(trap.Visual);
            if (trap.VisualMaterial != null) UnityEngine.Object.Destroy(trap.VisualMaterial);
            trap.Visual = null;
            trap.VisualMaterial = null;
        }

        // Applies repeated healing directly without status-effect priority surprises.
        private static void StartTimedRecovery(Player player, string label, float duration, float interval, float healFraction)
        {
            // One recovery per owner and label, so recasting the same label restarts it instead of
            // stacking. Entries with null owners are dropped on the way.
            if (player == null) return;
            for (int i = _timedRecovery.Count - 1; i >= 0; i--)
            {
                if (_timedRecovery[i] == null || _timedRecovery[i].Owner == null) _timedRecovery.RemoveAt(i);
                else if (_timedRecovery[i].Owner == player && _timedRecovery[i].Label == label) _timedRecovery.RemoveAt(i);
            }
            // Pulse size is fixed here. For example, Blood Rage with 0.025 and 200 maximum health
            // heals 5 per second.
            float maxHp = Mathf.Max(1f, player.GetMaxHealth());
            // The first pulse comes one interval after the start, not immediately. The interval is
            // floored at 0.1 seconds.
            _timedRecovery.Add(new TimedRecovery { Owner = player, EndsAt = Time.time + duration, NextPulse = Time.time + Mathf.Max(.1f, interval),
                Interval = Mathf.Max(.1f, interval), HealPerPulse = maxHp * healFraction, Label = label });
            // The English text contains "for N seconds", so the status timer matches the duration.
            Ability(player, EternalLocalization.F("ability.active_for", "{0} active for {1} seconds.", LocalizeAbilityName(label), Mathf.RoundToInt(duration)));
        }
        /// <summary>
        /// Ticked only for the local player. Each pulse heals no more than the missing health, so
        /// at full health it does nothing.
        /// </summary>
        private static void TickTimedRecovery()
        {
            for (int i = _timedRecovery.Count - 1; i >= 0; i--)
            {
                TimedRecovery recovery = _timedRecovery[i];
                if (recovery == null || recovery.Owner == null || recovery.Owner.IsDead() || Time.time >= recovery.EndsAt) { _timedRecovery.RemoveAt(i); continue; }
                if (Time.time < recovery.NextPulse) continue;
                recovery.NextPulse = Time.time + recovery.Interval;
                float healthMissing = Mathf.Max(0f, recovery.Owner.GetMaxHealth() - recovery.Owner.GetHealth());
                float heal = Mathf.Min(healthMissing, recovery.HealPerPulse);
                if (heal > 0f) recovery.Owner.Heal(heal, true);
            }
        }

        /// <summary>
        /// Mage node b13.
        /// </summary>
        internal static bool HasSpiritBond(Player player) { return Owns(player, 0, "b13"); }
        /// <summary>
        /// Both Unstoppable and Unbreakable count, so either buff reports stagger immunity.
        /// </summary>
        internal static bool HasUnstoppable(Player player) {
            if (player == null) return false;
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--) {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt) {_warriorBuffs.RemoveAt(i); continue;}
                if (buff.Owner == player && (buff.Kind == "Unstoppable" || buff.Kind == "Unbreakable")) return true;
            }
            return false;
        }
        /// <summary>
        /// Each warrior buff cast always returns true, so the proc cost and cooldown are paid once
        /// the buff is added.
        /// </summary>
        private static bool CastWarriorUnstoppable(Player player) {
            AddWarriorBuff(player, "Unstoppable", 6f);
            Ability(player, EternalLocalization.T("ability.unstoppable", "Unstoppable! Stagger immunity for 6 seconds."));
            return true;
        }
        private static bool CastWarriorIronSkin(Player player) {
            AddWarriorBuff(player, "Iron Skin", 8f);
            Ability(player, EternalLocalization.T("ability.iron_skin", "Iron Skin! Damage taken reduced by 30% for 8 seconds."));
            return true;
        }
        private static bool CastWarriorUnbreakable(Player player) {
            AddWarriorBuff(player, "Unbreakable", 5f);
            Ability(player, EternalLocalization.T("ability.unbreakable", "Unbreakable! Stagger immunity for 5 seconds."));
            return true;
        }
        private static bool CastWarriorImprovedParry(Player player) {
            AddWarriorBuff(player, "Improved Parry", 8f);
            Ability(player, EternalLocalization.T("ability.improved_parry", "Improved Parry! Shield block power increased by 35% for 8 seconds."));
            return true;
        }
        /// <summary>
        /// A 1.35 factor while Improved Parry lasts, matching its 35% message.
        /// </summary>
        internal static float ImprovedParryBlockMultiplier(Player player) {
            if (player == null) return 1f;
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--) {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt) {_warriorBuffs.RemoveAt(i); continue;}
                if (buff.Owner == player && buff.Kind == "Improved Parry") return 1.35f;
            }
            return 1f;
        }
        /// <summary>
        /// Level 1 by default, 2 with Mage node b13, and 3 with b53, whether or not b13 is owned.
        /// </summary>
        internal static int SpiritCompanionLevel(Player player) { int level = HasSpiritBond(player) ? 2 : 1; if (Owns(player, 0, "b53")) level = 3; return level; }
        /// <summary>
        /// Lanes 1 to 4 have five nodes (bL0 to bL4), lanes 5 to 8 have four (bL0 to bL3). Each
        /// owned node adds 0.02, and the last node adds 0.04 more. For example, all four of lane 8
        /// give 0.08 + 0.04 = 0.12. Lanes outside 1 to 8 give 0.
        /// </summary>
        internal static float RangerPathBonus(Player player, int lane)
        {
            if (player == null || lane < 1 || lane > 8) return 0f;
            int depth = lane >= 5 ? 4 : 5; int owned = 0;
            for (int i = 0; i < depth; i++) if (Owns(player, 1, "b" + lane + i)) owned++;
            return owned * .02f + (Owns(player, 1, "b" + lane + (depth - 1)) ? .04f : 0f);
        }
        /// <summary>
        /// Same rule as RangerPathBonus on class 2, but it only accepts lanes 3 to 8.
        /// </summary>
        internal static float WarriorPathBonus(Player player, int lane)
        {
            if (player == null || lane < 3 || lane > 8) return 0f;
            int depth = lane >= 5 ? 4 : 5; int owned = 0;
            for (int i = 0; i < depth; i++) if (Owns(player, 2, "b" + lane + i)) owned++;
            return owned * .02f + (Owns(player, 2, "b" + lane + (depth - 1)) ? .04f : 0f);
        }
        /// <summary>
        /// Ownership is a comma-separated "class_node" list in the player's custom data, matched
        /// exactly after trimming. For example, "2_b10a" is the Warrior greater node of b10.
        /// Missing data or any error gives false.
        /// </summary>
        private static bool Owns(Player player, int cls, string node)
        {
            try
            {
                string data; if (player?.m_customData == null || !player.m_customData.TryGetValue("eternal_skilltree_nodes", out data)) return false;
                string wanted = cls + "_" + node;
                foreach (string part in data.Split(',')) if (string.Equals(part.Trim(), wanted, StringComparison.Ordinal)) return true;
            }
            catch { }
            return false;
        }

        // Warrior-only. _cleaveInProgress guards against reentry so the bonus swings
        // themselves can't cleave again and chain through every enemy nearby.
        internal static bool CleaveInProgress { get { return _cleaveInProgress; } }
        /// <summary>
        /// Spreads a share of a melee hit to up to three more enemies within 4 m of the struck one,
        /// nearest first. Requires Warrior node b30 and a non-bow weapon.
        /// </summary>
        internal static void TryCleave(Player attacker, Character primary, HitData originalHit)
        {
            if (_cleaveInProgress || attacker == null || attacker != Player.m_localPlayer || primary == null || originalHit == null
                || primary.IsDead() || !Owns(attacker, 2, "b30")) return;
            // Bows, crossbows and bow-type items don't cleave.
            try
            {
                var weapon = attacker.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null) return;
                Skills.SkillType skill = weapon.m_shared.m_skillType;
                if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows) return;
                if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return;
            }
            catch { return; }
            HitData.DamageTypes d = originalHit.m_damage;
            // Only physical damage (blunt, slash, pierce, chop, pickaxe) is shared. A hit with a
            // physical total of 0.01 or less does not cleave.
            if (d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe <= 0.01f) return;
            Vector3 center = primary.transform.position;
            // For example, a chain of 0.2 makes each extra enemy take 0.35 × 1.2 = 0.42 of each
            // physical part.
            float spread = 0.35f * (1f + NodeEffects.Chain(attacker, 2, "b30"));
            int done = 0;
            _cleaveInProgress = true;
            try
            {
                // The sort is by squared distance from the primary target, so the three nearest
                // valid enemies are hit.
                foreach (Character enemy in Character.GetAllCharacters().Where(c => c != null && c != primary).OrderBy(c => (c.transform.position - center).sqrMagnitude))
                {
                    if (done >= 3) break;
                    if (!ValidEnemy(enemy, attacker)) continue;
                    if ((enemy.transform.position - center).sqrMagnitude > 4f * 4f) continue;
                    var shared = new HitData();
                    shared.m_point = enemy.transform.position + Vector3.up;
                    Vector3 away = enemy.transform.position - center;
                    shared.m_dir = away.sqrMagnitude > .001f ? away.normalized : attacker.transform.forward;
                    shared.m_damage.m_blunt = d.m_blunt * spread;
                    shared.m_damage.m_slash = d.m_slash * spread;
                    shared.m_damage.m_pierce = d.m_pierce * spread;
                    shared.m_damage.m_chop = d.m_chop * spread;
                    shared.m_damage.m_pickaxe = d.m_pickaxe * spread;
                    // The local player is set as attacker, so the game credits these hits to them.
                    // The guard flag keeps the damage hooks from cleaving again.
                    shared.SetAttacker(attacker);
                    enemy.Damage(shared);
                    done++;
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Eternal Cleaving Strikes skipped: " + ex.Message); }
            finally { _cleaveInProgress = false; }
        }

        // A valid target is a living, untamed, non-player enemy of another faction that the
        // vanilla enemy rule accepts and, without that rule, whose network object this client owns.
        private static bool ValidEnemy(Character target, Player owner)
        {
            // Rejects the owner, dead targets, players, tamed creatures, targets spared by
            // Factions.Spares, and any target sharing a faction with the owner or in the Players
            // faction.
            if (owner == null || target == null || target == owner || target.IsDead() || target.IsPlayer() || target.IsTamed()) return false;
            if (Factions.Spares(target)) return false;
            if (target.m_faction == owner.m_faction || target.m_faction == Character.Faction.Players) return false;
            // Vanilla's own enemy rule, checked in both directions.
            try
            {
                // The lookup is attempted only once. The flag is set before reflection, so a
                // failed lookup is not retried.
                if (!_isEnemyLooked)
                {
                    _isEnemyLooked = true;
                    MethodInfo m = AccessTools.Method(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) });
                    if (m != null && m.IsStatic && m.ReturnType == typeof(bool))
                        _isEnemy = (Func<Character, Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, Character, bool>), m);
                }
                // When the game's rule is available, it alone decides, and either direction being
                // hostile counts.
                if (_isEnemy != null) return _isEnemy(owner, target) || _isEnemy(target, owner);
            }
            catch { return false; }
            // Only reached without the enemy delegate. A network object owned by another client is
            // rejected, and missing or invalid views are allowed.
            try { ZNetView view = target.GetComponent<ZNetView>(); if (view != null && view.IsValid() && !view.IsOwner()) return false; } catch { }
            return true;
        }
        // Vanilla Character.Damage uses m_attacker as its damage owner. Setting the local player before
        // invoking it makes vanilla modifiers, lifesteal, personal credit, and kill/unlock hooks use a
        // valid owner instead of a null attacker.
        private static void Hit(Character target, Vector3 origin, float amount, DamageKind kind)
        {
            // Builds one single-type hit. The point is 1 m above the target and the direction
            // points away from the origin.
            var hit = new HitData();
            hit.m_point = target.transform.position + Vector3.up;
            Vector3 away = target.transform.position - origin;
            // A target standing on the origin gets a fixed forward direction, not a normalized
            // zero vector.
            hit.m_dir = away.sqrMagnitude > .001f ? away.normalized : Vector3.forward;
            switch (kind)
            {
                case DamageKind.Poison: hit.m_damage.m_poison = amount; break;
                case DamageKind.Lightning: hit.m_damage.m_lightning = amount; break;
                case DamageKind.Frost: hit.m_damage.m_frost = amount; break;
                case DamageKind.Fire: hit.m_damage.m_fire = amount; break;
                case DamageKind.Blunt: hit.m_damage.m_blunt = amount; break;
                case DamageKind.Spirit: hit.m_damage.m_spirit = amount; break;
                case DamageKind.Pierce: hit.m_damage.m_pierce = amount; break;
                default: hit.m_damage.m_slash = amount; break;
            }
            // Every damage field is scaled by the current output multiplier, so greater nodes and
            // the chain reach all spell damage.
            hit.m_damage.Modify(_greaterOutputMultiplier);
            Player local = Player.m_localPlayer; if (local != null) hit.SetAttacker(local);
            target.Damage(hit);
        }

        /// <summary>
        /// Like Hit but with a pierce and a fire part in one HitData, both scaled by the same
        /// multiplier.
        /// </summary>
        private static void HitExplosive(Character target, Vector3 origin, float pierce, float fire)
        {
            var hit = new HitData();
            hit.m_point = target.transform.position + Vector3.up;
            Vector3 away = target.transform.position - origin;
            hit.m_dir = away.sqrMagnitude > .001f ? away.normalized : Vector3.forward;
            hit.m_damage.m_pierce = pierce;
            hit.m_damage.m_fire = fire;
            hit.m_damage.Modify(_greaterOutputMultiplier);
            Player local = Player.m_localPlayer; if (local != null) hit.SetAttacker(local);
            target.Damage(hit);
        }

        private static Shader _fxShader;
        private static bool _fxShaderTried;

        /// <summary>
        /// Finds one supported transparent shader by name, falling back to any loaded material
        /// whose shader is Sprites/Default. The result, even null, is cached after the first try
        /// and logged once.
        /// </summary>
        private static Shader FxShader()
        {
            if (_fxShader != null || _fxShaderTried) return _fxShader;
            _fxShaderTried = true;
            // 4.3.2: only the transparent families, in order of preference.
            foreach (string n in new[] {
                "Sprites/Default","Legacy Shaders/Particles/Alpha Blended","Particles/Standard Unlit",
                "UI/Default","Unlit/Color","Hidden/Internal-Colored","Standard" })
            {
                Shader s = Shader.Find(n);
                if (s != null && s.isSupported) { _fxShader = s; break; }
            }
            if (_fxShader == null)
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.shader != null && m.shader.isSupported && m.shader.name.IndexOf("Sprites/Default", StringComparison.OrdinalIgnoreCase) >= 0) { _fxShader = m.shader; break; }
            BrareViaPlugin.Log.LogInfo("Skill effects: shader " + (_fxShader != null ? _fxShader.name : "none found (the effect spheres stay off)"));
            return _fxShader;
        }


        /// <summary>
        /// Returns null when no shader was found. Callers then disable the renderer instead of
        /// drawing the default material.
        /// </summary>
        private static Material CreateAbilityFxMaterial(Color color)
        {
            Shader shader = FxShader();
            if (shader == null) return null;
            var material = new Material(shader); material.color = color;
            if (material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * 1.8f); }
            return material;
        }

        // Casting circle: one low ground pulse plus energy shards around the caster.
        private static void SpawnSkillPulse(Player player, Color color, float radius, int shards, float lifetime)
        {
            // Draws nothing during quiet casts or without a player.
            if (player == null || _quietFx) return;
            Vector3 center = player.transform.position;
            var pulse = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pulse.name = "Eternal_Skill_GroundPulse"; pulse.transform.position = center + Vector3.up * .08f;
            // The primitive cylinder is 1 unit wide, so scaling by radius × 2 makes the disc's
            // radius equal to radius.
            pulse.transform.localScale = new Vector3(radius * 2f, .035f, radius * 2f);
            Collider pulseCollider = pulse.GetComponent<Collider>(); if (pulseCollider != null) UnityEngine.Object.Destroy(pulseCollider);
            Renderer pulseRenderer = pulse.GetComponent<Renderer>(); Material pulseMaterial = CreateAbilityFxMaterial(color);
            if (pulseRenderer != null && pulseMaterial != null) pulseRenderer.material = pulseMaterial;
            else if (pulseRenderer != null) pulseRenderer.enabled = false;
            // The ground pulse is destroyed after lifetime seconds.
            UnityEngine.Object.Destroy(pulse, lifetime);
            if (shards < 1) return;
            for (int i = 0; i < shards; i++)
            {
                // Shards are evenly spaced around the caster. For example, 6 shards sit 60° apart
                // at 62% of the radius, 0.8 m up.
                float angle = Mathf.PI * 2f * i / shards;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                shard.name = "Eternal_Skill_EnergyShard"; shard.transform.position = center + direction * (radius * .62f) + Vector3.up * .8f;
                shard.transform.rotation = Quaternion.LookRotation(direction) * Quaternion.Euler(12f, 0f, 0f);
                shard.transform.localScale = new Vector3(.16f, .7f, .16f);
                Collider shardCollider = shard.GetComponent<Collider>(); if (shardCollider != null) UnityEngine.Object.Destroy(shardCollider);
                Renderer shardRenderer = shard.GetComponent<Renderer>(); Material shardMaterial = CreateAbilityFxMaterial(color);
                if (shardRenderer != null && shardMaterial != null) shardRenderer.material = shardMaterial;
                else if (shardRenderer != null) shardRenderer.enabled = false;
                // Shards vanish at 80% of the pulse's lifetime.
                UnityEngine.Object.Destroy(shard, lifetime * .8f);
            }
        }

        /// <summary>
        /// Translucent sphere around the caster. Alpha 0.22 is applied only when the material has a
        /// _Color property. The material is destroyed just after the sphere.
        /// </summary>
        private static void SpawnSkillAura(Player player, Color color, float radius, float lifetime)
        {
            if (player == null || _quietFx) return;
            GameObject aura = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            aura.name = "Eternal_Skill_Aura"; aura.transform.position = player.transform.position + Vector3.up;
            aura.transform.localScale = new Vector3(radius * 2f, 2.2f, radius * 2f);
            Collider auraCollider = aura.GetComponent<Collider>(); if (auraCollider != null) UnityEngine.Object.Destroy(auraCollider);
            Renderer auraRenderer = aura.GetComponent<Renderer>();
            Material auraMaterial = CreateAbilityFxMaterial(color);
            if (auraRenderer != null && auraMaterial != null) { auraRenderer.material = auraMaterial; if (auraMaterial.HasProperty("_Color")) { Color c = color; c.a = .22f; auraMaterial.color = c; } }
            else if (auraRenderer != null) auraRenderer.enabled = false;
            UnityEngine.Object.Destroy(aura, lifetime); if (auraMaterial != null) UnityEngine.Object.Destroy(auraMaterial, lifetime + .1f);
        }

        // Casting lance in front of the caster: a simple primitive object, not a particle system.
        private static void SpawnSkillProjectile(Player player, Color color, float length, float lifetime)
        {
            if (player == null || _quietFx) return;
            // The lance starts 0.8 m ahead of the caster at 1.15 m height.
            Vector3 origin = player.transform.position + Vector3.up * 1.15f + player.transform.forward * .8f;
            GameObject lance = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            lance.name = "Eternal_Skill_ProjectileTrail";
            lance.transform.position = origin + player.transform.forward * (length * .5f);
            // The capsule's long Y axis is rotated onto the facing direction, and its centre is
            // half a length ahead, so it spans from the start point forward.
            lance.transform.rotation = Quaternion.LookRotation(player.transform.forward) * Quaternion.Euler(90f, 0f, 0f);
            // A primitive capsule is 2 units tall, so a Y scale of length × 0.5 makes it length
            // long.
            lance.transform.localScale = new Vector3(.18f, length * .5f, .18f);
            Collider lanceCollider = lance.GetComponent<Collider>(); if (lanceCollider != null) UnityEngine.Object.Destroy(lanceCollider);
            Renderer lanceRenderer = lance.GetComponent<Renderer>(); Material lanceMaterial = CreateAbilityFxMaterial(color);
            if (lanceRenderer != null && lanceMaterial != null) lanceRenderer.material = lanceMaterial;
            else if (lanceRenderer != null) lanceRenderer.enabled = false;
            UnityEngine.Object.Destroy(lance, lifetime);
        }

        /// <summary>
        /// Hits every valid enemy within 18 m and 16° of the facing direction. Damage falls off
        /// from 48 at point blank to 20 at 18 m; for example, 9 m gives 34 × output. It returns
        /// true even with no hits, so the proc still spends its cooldown.
        /// </summary>
        private static bool CastRangerPiercingShot(Player player)
        {
            Vector3 origin = player.transform.position + Vector3.up * 1.2f;
            Vector3 forward = player.transform.forward;
            float output = 1f + EternalSkillTree.RangerBonus(player) + BranchPerks.Total(PerkStat.Pierce);
            int hits = 0;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    Vector3 delta = enemy.transform.position + Vector3.up - origin;
                    float distance = delta.magnitude;
                    // Distance and angle are measured from chest height to 1 m above the enemy.
                    // Enemies closer than 0.1 m are skipped.
                    if (distance > 18f || distance < .1f || Vector3.Angle(forward, delta) > 16f) continue;
                    Hit(enemy, origin, Mathf.Lerp(48f, 20f, distance / 18f) * output, DamageKind.Pierce); hits++;
                }
            }
            SpawnSkillProjectile(player, new Color(0.35f, 0.85f, 1f, 1f), 18f, 0.32f);
            Ability(player, EternalLocalization.F("ability.piercing_shot", "Piercing Shot! {0} targets pierced.", hits));
            return true;
        }

        // Checks both weapon and ammunition when the setting is enabled. Off by default
        // (NodeEffects.ElementNeedsWeapon, 4.3.1): then every element is allowed.
        private static bool HasElement(Player player, DamageKind kind)
        {
            // With the setting off, every element passes. With it on, the weapon or ammo must deal
            // that element. Slash, pierce and blunt always pass, and an exception also counts as a
            // pass.
            if (NodeEffects.ElementNeedsWeapon == null || !NodeEffects.ElementNeedsWeapon.Value) return true;
            try
            {
                foreach (ItemDrop.ItemData item in new[] { player.GetCurrentWeapon(), player.GetAmmoItem() })
                {
                    if (item == null || item.m_shared == null) continue;
                    HitData.DamageTypes d = item.GetDamage();
                    bool ok = kind == DamageKind.Fire ? d.m_fire > 0f : kind == DamageKind.Lightning ? d.m_lightning > 0f :
                        kind == DamageKind.Frost ? d.m_frost > 0f : kind == DamageKind.Spirit ? d.m_spirit > 0f : kind == DamageKind.Poison ? d.m_poison > 0f : true;
                    if (ok) return true;
                }
            }
            catch { return true; }
            return false;
        }

        /// <summary>
        /// Lightning ring of 9 m. Damage goes from 52 to 24 with distance; for example, 4.5 m gives
        /// 38 × output. It returns false only when the element check fails.
        /// </summary>
        private static bool CastMageStormCall(Player player)
        {
            if (!HasElement(player, DamageKind.Lightning)) return false;
            float output = 1f + EternalSkillTree.MageBonus(player) + BranchPerks.Total(PerkStat.Lightning); int hits = 0;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    float d = Vector3.Distance(player.transform.position, enemy.transform.position);
                    if (d > 9f) continue;
                    Hit(enemy, player.transform.position, Mathf.Lerp(52f, 24f, d / 9f) * output, DamageKind.Lightning); hits++;
                }
            }
            SpawnSkillPulse(player, new Color(0.35f, 0.72f, 1f, 1f), 9f, 6, 0.8f);
            Ability(player, EternalLocalization.F("ability.storm_call", "Storm Call! {0} enemies struck.", hits));
            return true;
        }

        /// <summary>
        /// Line shot of 20 m within 12°. Falloff goes from 1 to 0.55; for example, at 10 m, 0.775
        /// gives 23.25 pierce × ranger output plus 24.8 fire × fire output.
        /// </summary>
        private static bool CastRangerExplosiveShot(Player player)
        {
            Vector3 origin = player.transform.position + Vector3.up * 1.2f; Vector3 forward = player.transform.forward;
            float rangerOutput = 1f + EternalSkillTree.RangerBonus(player) + BranchPerks.Total(PerkStat.Pierce);
            float fireOutput = 1f + BranchPerks.Total(PerkStat.Fire);
            int hits = 0;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    Vector3 delta = enemy.transform.position + Vector3.up - origin; float distance = delta.magnitude;
                    if (distance > 20f || distance < .1f || Vector3.Angle(forward, delta) > 12f) continue;
                    float falloff = Mathf.Lerp(1f, 0.55f, distance / 20f);
                    HitExplosive(enemy, origin, 30f * falloff * rangerOutput, 32f * falloff * fireOutput); hits++;
                }
            }
            SpawnSkillProjectile(player, new Color(1f, 0.34f, 0.08f, 1f), 20f, 0.38f);
            SpawnSkillPulse(player, new Color(1f, 0.28f, 0.04f, 1f), 3.5f, 5, 0.55f);
            Ability(player, EternalLocalization.F("ability.explosive_shot", "Explosive Shot! {0} targets hit.", hits));
            return true;
        }

        // Warrior only. Swords, axes, clubs and polearms get a damage bump from Weapon
        // Mastery (b10); its "a" node raises it.
        internal static float WeaponMasteryDamageMultiplier(Player player, ItemDrop.ItemData item)
        {
            // Factor for melee weapons of the mastered skills when Warrior node b10 is owned:
            // 1.08, or 1.12 with b10a. Any other item gets 1.
            if (player == null || item == null || item.m_shared == null || !Owns(player, 2, "b10")) return 1f;
            Skills.SkillType skill = item.m_shared.m_skillType;
            bool mastered = skill == Skills.SkillType.Swords || skill == Skills.SkillType.Axes ||
                skill == Skills.SkillType.Clubs || skill == Skills.SkillType.Polearms;
            if (!mastered) return 1f;
            bool deeper = Owns(player, 2, "b10a");
            return 1f + (deeper ? .12f : .08f);
        }
        

        // Savage Strikes: an extra damage bump for physical attacks while the buff lasts.
        internal static float SavageStrikesDamageMultiplier(Player attacker) {
            // Returns 1 + the Strength stored by the latest Savage Strikes buff, so the bonus
            // fixed at cast time holds for the whole buff.
            if (attacker == null) return 1f;
            for (int i = _warriorBuffs.Count - 1; i >= 0; i--) {
                TimedWarriorBuff buff = _warriorBuffs[i];
                if (buff == null || buff.Owner == null || buff.Owner.IsDead() || Time.time >= buff.EndsAt) {_warriorBuffs.RemoveAt(i); continue;}
                if (buff.Owner == attacker && buff.Kind == "Savage Strikes") return 1f + buff.Strength;
            }
            return 1f;
        }

        private static bool CastWarriorSavageStrikes(Player player) {
            // For example, a greater multiplier of 1.5 and a chain of 0.2 on a proc give 0.35 ×
            // 1.8 = 0.63, shown as +63%.
            float strength = 0.35f * _greaterOutputMultiplier;
            SpawnSkillAura(player, new Color(0.95f, 0.22f, 0.12f, 1f), 1.35f, 0.8f);
            AddWarriorBuff(player, "Savage Strikes", 8f, strength);
            Ability(player, EternalLocalization.F("ability.savage_strikes", "Savage Strikes! Physical attacks deal +{0}% damage for 8 seconds.", Mathf.RoundToInt(strength*100f)));
            return true;
        }

        /// <summary>
        /// Slash ring of 4.5 m from 24 down to 10 damage, then 2.5% of maximum health healed each
        /// second for 6 seconds.
        /// </summary>
        private static bool CastWarriorBloodRage(Player player)
        {
            float output = 1f + EternalSkillTree.MeleeDamageBonus(player) + BranchPerks.Total(PerkStat.Melee);
            int hits = 0;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    float d = Vector3.Distance(player.transform.position, enemy.transform.position);
                    if (d > 4.5f) continue;
                    Hit(enemy, player.transform.position, Mathf.Lerp(24f, 10f, d / 4.5f) * output, DamageKind.Slash); hits++;
                }
            }
            StartTimedRecovery(player, "Blood Rage", 6f, 1f, 0.025f);
            SpawnSkillAura(player, new Color(0.9f, 0.035f, 0.045f, 1f), 1.7f, 1.1f);
            SpawnSkillPulse(player, new Color(0.9f, 0.035f, 0.045f, 1f), 4.5f, 6, 0.55f);
            Ability(player, EternalLocalization.F("ability.blood_rage", "Blood Rage! {0} nearby enemies struck.", hits));
            return true;
        }

        // A dust particle system under the given parent: a funnel cone or a flat circle cloud.
        private static ParticleSystem CreateDustDevilParticles(Transform parent, string objectName, Shader shader, bool funnel, int rank)
        {
            // Looping local-space dust. The funnel is a cone rising faster, and the other shape is
            // a flatter circle cloud. Rank raises emission and radius; for example, a rank-2
            // funnel emits 96 particles per second from a radius of 0.74.
            GameObject go = new GameObject(objectName); go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main; main.loop = true; main.playOnAwake = true; main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = funnel ? 180 : 90; main.startLifetime = funnel ? new ParticleSystem.MinMaxCurve(0.85f, 1.45f) : new ParticleSystem.MinMaxCurve(0.55f, 1f);
            main.startSpeed = funnel ? new ParticleSystem.MinMaxCurve(0.18f, 0.55f) : new ParticleSystem.MinMaxCurve(0.08f, 0.32f);
            main.startSize = funnel ? new ParticleSystem.MinMaxCurve(0.12f, 0.27f) : new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28318f); main.startColor = new Color(0.62f, 0.54f, 0.4f, funnel ? 0.42f : 0.3f);
            main.gravityModifier = 0f; main.simulationSpeed = 1f;
            var emission = ps.emission; emission.rateOverTime = funnel ? 72f + rank * 12f : 38f + rank * 6f;
            var shape = ps.shape; shape.enabled = true;
            if (funnel) { shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 13f; shape.radius = 0.62f + rank * 0.06f; shape.length = 1.75f + rank * 0.12f; shape.radiusThickness = 0.18f; }
            else { shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = 0.62f + rank * 0.08f; shape.radiusThickness = 0.35f; }
            var velocity = ps.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = funnel ? new ParticleSystem.MinMaxCurve(1f, 1.65f) : new ParticleSystem.MinMaxCurve(0.18f, 0.48f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f); velocity.z = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);
            var noise = ps.noise; noise.enabled = true; noise.strength = funnel ? 0.42f : 0.28f; noise.frequency = 0.48f; noise.scrollSpeed = 0.35f; noise.octaveCount = 2;
            var rotation = ps.rotationOverLifetime; rotation.enabled = true; rotation.z = funnel ? new ParticleSystem.MinMaxCurve(1.8f, 3.2f) : new ParticleSystem.MinMaxCurve(0.45f, 1.1f);
            var size = ps.sizeOverLifetime; size.enabled = true;
            AnimationCurve sizeCurve = funnel ? new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0.12f))
                : new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.05f));
            size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
            var color = ps.colorOverLifetime; color.enabled = true;
            Gradient gradient = new Gradient(); gradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.68f, 0.6f, 0.46f), 0f), new GradientColorKey(new Color(0.48f, 0.46f, 0.4f), 0.58f), new GradientColorKey(new Color(0.34f, 0.34f, 0.31f), 1f) },
                new[] { new GradientAlphaKey(funnel ? 0f : 0f, 0f), new GradientAlphaKey(funnel ? 0.42f : 0.3f, 0.18f), new GradientAlphaKey(funnel ? 0.22f : 0.12f, 0.78f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Without a shader the renderer keeps its default material.
            if (shader != null) renderer.material = new Material(shader);
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Case-insensitive search including inactive children. It returns the first match in
        /// hierarchy order, or null.
        /// </summary>
        private static Transform FindBoneNamed(Transform root, string name)
        {
            if (root == null) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
        /// <summary>
        /// Turns the bone so the bone-to-child direction moves fraction w toward target. w is
        /// clamped to [0, 1], so 0.5 goes halfway along the slerp. Near-zero inputs leave the bone
        /// unchanged.
        /// </summary>
        private static void AimBlend(Transform bone, Transform child, Vector3 target, float w)
        {
            if (bone == null || child == null || w <= .001f || target.sqrMagnitude < .0001f) return;
            Vector3 current = child.position - bone.position;
            if (current.sqrMagnitude < .0001f) return;
            Vector3 blended = Vector3.Slerp(current.normalized, target.normalized, Mathf.Clamp01(w));
            bone.rotation = Quaternion.FromToRotation(current.normalized, blended) * bone.rotation;
        }
        private static bool CastMageRegrowth(Player player)
        {
            // The heal is capped at the missing health. For example, a MageBonus of 0.2 and a
            // regen perk of 0.1 give 35 × 1.3 = 45.5 before the greater and NodeEffects.HealMult
            // factors.
            float healAmount = Mathf.Min(player.GetMaxHealth() - player.GetHealth(), 35f * (1f + EternalSkillTree.MageBonus(player) + BranchPerks.Total(PerkStat.HealthRegen)) * _greaterOutputMultiplier * NodeEffects.HealMult(player));
            if (healAmount > 0f) player.Heal(healAmount, true);
            Ability(player, EternalLocalization.F("ability.regrowth", "Regrowth restores {0} health.", Mathf.RoundToInt(Mathf.Max(0f, healAmount))));
            return true;
        }
        /// <summary>
        /// The trap casts return PlaceTrap's result with a base damage per kind: Bear 38, Frost 30,
        /// Poison 36, Explosive 48.
        /// </summary>
        private static bool CastRangerBearTrap(Player player) { return PlaceTrap(player, TrapKind.Bear, 38f); }

        /// <summary>
        /// Flat 58 × output slash damage to enemies within 4 m and 55° to either side of the facing
        /// direction.
        /// </summary>
        private static bool CastWarriorCrushingBlow(Player player)
        {
            Vector3 origin = player.transform.position + Vector3.up;
            int hits = 0;
            float output = 1f + EternalSkillTree.MeleeDamageBonus(player) + BranchPerks.Total(PerkStat.Melee);
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    Vector3 toEnemy = enemy.transform.position - player.transform.position;
                    if (toEnemy.magnitude > 4f || Vector3.Angle(player.transform.forward, toEnemy) > 55f) continue;
                    Hit(enemy, origin, 58f * output, DamageKind.Slash); hits++;
                }
            }
            SpawnSkillPulse(player, new Color(1f, 0.42f, 0.12f, 1f), 4f, 5, 0.45f);
            Ability(player, EternalLocalization.F("ability.crushing_blow", "Crushing Blow! {0} enemies struck.", hits));
            return true;
        }

        // Last Stand only activates below 40% health.
        private static bool CastWarriorLastStand(Player player)
        {
            // Above 40% health it returns false, so a proc pays no stamina and starts no cooldown.
            float maxHp = player.GetMaxHealth();
            if (player.GetHealth() > maxHp * 0.40f) { BrareViaPlugin.Log.LogDebug("Last Stand not used: it only activates below 40% health."); return false; }
            SpawnSkillAura(player, new Color(1f, 0.55f, 0.12f, 1f), 1.5f, 1.25f);
            SpawnSkillPulse(player, new Color(1f, 0.55f, 0.12f, 1f), 3f, 4, 0.55f);
            // Heals 8% of maximum health each second for 8 seconds, alongside the Last Stand
            // damage reduction queried by LastStandDamageKeepMultiplier.
            StartTimedRecovery(player, "Last Stand", 8f, 1f, 0.08f);
            AddWarriorBuff(player, "Last Stand", 8f);
            return true;
        }

        /// <summary>
        /// Fire ring of 8 m from 44 down to 18 damage; for example, 4 m gives 31 × output. It needs
        /// the fire element when that setting is on.
        /// </summary>
        private static bool CastMageWildfire(Player player)
        {
            if (!HasElement(player, DamageKind.Fire)) return false;
            float output = 1f + EternalSkillTree.MageBonus(player) + BranchPerks.Total(PerkStat.Fire);
            int hits = 0; Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    float d = Vector3.Distance(player.transform.position, enemy.transform.position);
                    if (d > 8f) continue;
                    Hit(enemy, player.transform.position, Mathf.Lerp(44f, 18f, d / 8f) * output, DamageKind.Fire); hits++;
                }
            }
            SpawnSkillPulse(player, new Color(1f, 0.25f, 0.035f, 1f), 8f, 9, 0.8f);
            SpawnSkillAura(player, new Color(1f, 0.2f, 0.025f, 1f), 2.2f, 0.65f);
            Ability(player, EternalLocalization.F("ability.wildfire", "Wildfire! {0} enemies engulfed.", hits));
            return true;
        }

        /// <summary>
        /// Blunt ring of 7 m from 50 down to 22. Unlike the other Mage spells it scales with the
        /// Melee perk and has no element check.
        /// </summary>
        private static bool CastMageEarthShatter(Player player)
        {
            float output = 1f + EternalSkillTree.MageBonus(player) + BranchPerks.Total(PerkStat.Melee); int hits = 0;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue;
                    float d = Vector3.Distance(player.transform.position, enemy.transform.position);
                    if (d > 7f) continue;
                    Hit(enemy, player.transform.position, Mathf.Lerp(50f, 22f, d / 7f) * output, DamageKind.Blunt); hits++;
                }
            }
            SpawnSkillPulse(player, new Color(0.62f, 0.42f, 0.22f, 1f), 7f, 10, 0.8f);
            Ability(player, EternalLocalization.F("ability.earth_shatter", "Earth Shatter! {0} enemies struck.", hits));
            return true;
        }

        /// <summary>
        /// Adds a 10-second Barkskin entry, longer with chain, that NatureDefenseKeepMultiplier
        /// turns into a 25% reduction.
        /// </summary>
        private static bool CastMageBarkskin(Player player) {
            SpawnSkillAura(player, new Color(0.34f, 0.52f, 0.2f, 1f), 1.35f, 1.1f);
            SpawnSkillPulse(player, new Color(0.34f, 0.52f, 0.2f, 1f), 2.5f, 6, 0.6f);
            AddWarriorBuff(player, "Barkskin", 10f);
            Ability(player, EternalLocalization.T("ability.barkskin", "Barkskin! Incoming damage reduced by 25% for 10 seconds."));
            return true;
        }
        private static bool CastMageRootedDefense(Player player) {
            SpawnSkillPulse(player, new Color(0.42f, 0.62f, 0.24f, 1f), 3.5f, 8, 0.75f);
            // Origin is recorded at this moment, so the 40% reduction holds only within 0.6 m of
            // where the cast happened.
            AddWarriorBuff(player, "Rooted Defense", 10f);
            Ability(player, EternalLocalization.T("ability.rooted_defense", "Rooted Defense! Stay near this spot to reduce incoming damage by 40% for 10 seconds."));
            return true;
        }
        /// <summary>
        /// Restores 10 Eitr and starts a 12-second heal-over-time, both scaled by 1 + chain. The
        /// per-second fraction is 0.025 × output clamped to 0.025–0.08; for example, an output of 2
        /// gives 0.05.
        /// </summary>
        private static bool CastMageNaturesBlessing(Player player) {
            float output = 1f + EternalSkillTree.MageBonus(player) + BranchPerks.Total(PerkStat.HealthRegen);
            SpawnSkillAura(player, new Color(0.35f, 0.9f, 0.42f, 1f), 1.8f, 1.2f);
            SpawnSkillPulse(player, new Color(0.35f, 0.9f, 0.42f, 1f), 3f, 7, 0.8f);
            NodeEffects.RestoreEitr(player, 10f * (1f + _chainBonus));
            StartTimedRecovery(player, "Nature's Blessing", 12f * (1f + _chainBonus), 1f, Mathf.Clamp(0.025f * output, 0.025f, 0.08f));
            Ability(player, EternalLocalization.T("ability.natures_blessing", "Nature's Blessing! Health regeneration increased for 12 seconds."));
            return true;
        }
        private static bool CastRangerSteadyStride(Player player) {
            float maximum = player.GetMaxStamina();
            // Fires only at or below half stamina. Above that it returns false and costs nothing.
            if (maximum <= 0f || player.GetStamina() > maximum * 0.5f) return false;
            // For example, 100 maximum stamina, 40 current and a greater multiplier of 1.5 restore
            // min(60, 30) = 30.
            float restore = Mathf.Min(maximum - player.GetStamina(), maximum * 0.2f * _greaterOutputMultiplier);
            player.AddStamina(restore);
            Ability(player, EternalLocalization.F("ability.steady_stride", "Steady Stride! You get {0} stamina back.", Mathf.RoundToInt(restore)));
            return true;
        }
        private static bool CastRangerFrostTrap(Player player) { return PlaceTrap(player, TrapKind.Frost, 30f); }
        private static bool CastRangerPoisonTrap(Player player) { return PlaceTrap(player, TrapKind.Poison, 36f); }
        private static bool CastRangerExplosiveTrap(Player player) { return PlaceTrap(player, TrapKind.Explosive, 48f); }

        /// <summary>
        /// The message percent uses the same lane-5 bonus as BattleCryDamageMultiplier; 0.12 shows
        /// 28%.
        /// </summary>
        private static bool CastWarriorBattleCry(Player player) {
            float bonus = WarriorPathBonus(player, 5);
            SpawnSkillPulse(player, new Color(1f, 0.72f, 0.22f, 1f), 7f, 8, 0.75f);
            SpawnSkillAura(player, new Color(1f, 0.55f, 0.12f, 1f), 1.5f, 0.75f);
            AddWarriorBuff(player, "Battle Cry", 12f);
            Ability(player, EternalLocalization.F("ability.battle_cry", "Battle Cry! You deal {0}% more damage for 12 seconds.", Mathf.RoundToInt(25f*(1f+bonus))));
            return true;
        }

        /// <summary>
        /// Marks valid enemies within range. An enemy already marked has its timer refreshed
        /// instead of getting a second sphere. It returns true only when something was marked, so
        /// an empty scan costs no cooldown.
        /// </summary>
        private static bool RevealHostiles(Player player, float range, float duration, string markerName, string abilityName)
        {
            int marked = 0;
            foreach (Character target in Character.GetAllCharacters())
            {
                if (!ValidEnemy(target, player) || Vector3.Distance(player.transform.position, target.transform.position) > range) continue;
                ScoutMarker existing = _scoutMarkers.Find(x => x != null && x.Target == target);
                if (existing != null) { existing.ExpiresAt = Time.time + duration; marked++; continue; }
                GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                marker.name = markerName;
                // The new marker is not positioned here; TickScoutMarkers places it above its
                // target on the next Tick.
                marker.transform.localScale = Vector3.one * .28f;
                Collider collider = marker.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);
                Renderer renderer = marker.GetComponent<Renderer>(); Material material = null;
                if (renderer != null)
                {
                    Shader shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
                    if (shader != null)
                    {
                        material = new Material(shader);
                        material.color = new Color(.25f, .85f, 1f, 1f);
                        if (material.HasProperty("_EmissionColor"))
                        { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", new Color(.1f, .7f, 1f, 1f)); }
                        renderer.material = material;
                    }
                }
                _scoutMarkers.Add(new ScoutMarker { Target = target, Visual = marker, Material = material, ExpiresAt = Time.time + duration });
                marked++;
            }
            // The English text contains "for N seconds", so the status timer matches the reveal
            // duration.
            Ability(player, marked > 0 ? abilityName + " reveals " + marked + " nearby hostiles for " + Mathf.RoundToInt(duration) + " seconds." : abilityName + " found no nearby hostiles.");
            return marked > 0;
        }

        /// <summary>
        /// Range is 24 m × (1 + half the lane-8 path bonus) × NodeEffects.ScoutRange. For example,
        /// a bonus of 0.12 gives 25.44 m before the scout factor.
        /// </summary>
        private static bool CastRangerInstinct(Player player) {
            float range = 24f * (1f + RangerPathBonus(player, 8) * .5f) * NodeEffects.ScoutRange(player);
            return RevealHostiles(player, range, 12f, "Eternal_RangerInstinct_Marker", "Ranger's Instinct");
        }

        /// <summary>
        /// Destroys the marker and its material when the target is gone or dead, the visual is
        /// missing, or the time is up. Otherwise it moves the sphere 2.4 m above the target.
        /// </summary>
        private static void TickScoutMarkers()
        {
            for (int i = _scoutMarkers.Count - 1; i >= 0; i--)
            {
                ScoutMarker marker = _scoutMarkers[i];
                if (marker == null || marker.Target == null || marker.Target.IsDead() || marker.Visual == null || Time.time >= marker.ExpiresAt)
                { if (marker != null) { if (marker.Visual != null) UnityEngine.Object.Destroy(marker.Visual); if (marker.Material != null) UnityEngine.Object.Destroy(marker.Material); } _scoutMarkers.RemoveAt(i); continue; }
                marker.Visual.transform.position = marker.Target.transform.position + Vector3.up * 2.4f;
            }
        }

        /// <summary>
        /// Asks SummonTempSpirit for one spirit from the given prefab list, with the lifetime
        /// scaled by the spirit duration factor and the chain.
        /// </summary>
        private static bool CastMageAncientGuardian(Player player) {
            return EternalSkillTree.SummonTempSpirit(player, new[] { "StoneGolem" }, "Ancient Guardian", SpiritSeconds.Value * NodeEffects.SpiritDuration(player) * (1f + _chainBonus), 1);
        }
        /// <summary>
        /// Returns false while flying, so no proc cost is paid. It passes no prefab list and a
        /// count of 2.
        /// </summary>
        private static bool CastMageSpiritSwarm(Player player) {
            if (Flight.Flying) return false;
            return EternalSkillTree.SummonTempSpirit(player, null, "Spirit Swarm", SpiritSeconds.Value * NodeEffects.SpiritDuration(player) * (1f + _chainBonus), 2);
        }

        /// <summary>
        /// Picks the nearest valid enemy within 5° of the facing direction. Range is 30 m × (1 +
        /// the lane-5 Ranger bonus); for example, 0.12 gives 33.6 m. With no target it returns
        /// false.
        /// </summary>
        private static bool CastRangerDeadeyeMark(Player player) {
            float range = 30f * (1f + RangerPathBonus(player, 5));
            Vector3 origin = player.transform.position + Vector3.up * 1.2f;
            Character target = null; float best = range;
            foreach (Character enemy in Character.GetAllCharacters()) {
                if (!ValidEnemy(enemy, player)) continue;
                Vector3 delta = enemy.transform.position + Vector3.up - origin; float d = delta.magnitude;
                // best starts at the range and shrinks to each accepted distance, so the nearest
                // enemy in the narrow cone wins.
                if (d < .1f || d > best || Vector3.Angle(player.transform.forward, delta) > 5f) continue;
                best = d; target = enemy;
            }
            if (target == null) { BrareViaPlugin.Log.LogDebug("Deadeye Mark not used: no target in your sights."); return false; }
            float output = 1f + EternalSkillTree.RangerBonus(player) + BranchPerks.Total(PerkStat.Pierce);
            // The lance is drawn exactly as long as the distance to the chosen target.
            SpawnSkillProjectile(player, new Color(1f, 0.86f, 0.28f, 1f), best, 0.4f);
            Hit(target, origin, 92f * output, DamageKind.Pierce);
            Ability(player, EternalLocalization.F("ability.deadeye_mark", "Deadeye Mark strikes {0}!", target.m_name));
            return true;
        }
        /// <summary>
        /// Blunt ring of 5 m from 48 down to 20 damage. The Block perk counts at a quarter of its
        /// value in the output.
        /// </summary>
        private static bool CastWarriorVengeance(Player player) {
            float output = 1f + EternalSkillTree.MeleeDamageBonus(player) + BranchPerks.Total(PerkStat.Melee) + BranchPerks.Total(PerkStat.Block) * .25f;
            int hits = 0;
            Character[] all = Character.GetAllCharacters().ToArray();
            foreach (Character enemy in all)
            {
                {
                    if (!ValidEnemy(enemy, player)) continue; float d = Vector3.Distance(player.transform.position, enemy.transform.position);
                    if (d > 5f) continue;
                    Hit(enemy, player.transform.position, Mathf.Lerp(48f, 20f, d / 5f) * output, DamageKind.Blunt); hits++;
                }
            }
            Ability(player, EternalLocalization.F("ability.vengeance", "Vengeance! {0} nearby enemies struck.", hits));
            return true;
        }
    }
}
