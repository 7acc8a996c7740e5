/*
 * Adds shield combat for the local player through Harmony patches that Apply installs; they read
 * the config entries Init binds, so Init has to run first. BlockPrefix cuts physical damage when a
 * block lands and records parries in Parried, which StaggerPrefix reads to cancel staggers;
 * DamagePrefix scales hits the local player gives or takes and can start a bleed.
 * StartAttackPrefix either lets the attack run with the shield reported as lowered, or swaps it
 * for a delayed pierce thrust. The _dropping flag links StartAttackPrefix, IsBlockingPostfix,
 * StartAttackPostfix and UpdatePostfix. UpdatePostfix also turns walking into an enemy with the
 * shield up into a bash.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Real shield combat for the local player (while he holds block):
    /// a block FLOOR so a raised shield always blocks something, PARRY - a
    /// blow just as the shield went up throws the attacker's weapon arm back
    /// for a moment so it cannot strike, SHIELD BASH - the Warrior's own
    /// unlock (node 2_b01) turned into a bash that hits and parries every
    /// enemy just ahead of him, for stamina, and THRUST - a one-handed
    /// sword, knife or spear attacks from behind the raised shield.
    /// </summary>
    internal static class ShieldCombat {
        /// <summary>
        /// Settings bound by Init under the "ShieldCombat" section; every patch below reads their
        /// Value on each call.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Parry;
        internal static ConfigEntry<bool> Bash;
        internal static ConfigEntry<bool> Thrust;
        internal static ConfigEntry<bool> LowerShield;
        internal static ConfigEntry<bool> Bleed;
        internal static ConfigEntry<bool> Positional;
        internal static ConfigEntry<string> BashKey;
        internal static ConfigEntry<float> BlockFloor;
        internal static ConfigEntry<float> ParryWindow;
        internal static ConfigEntry<float> ArmKnockTime;
        internal static ConfigEntry<float> CounterBonus;
        internal static ConfigEntry<float> BashStamina;
        internal static ConfigEntry<float> BashPower;
        internal static ConfigEntry<float> BashWeaponShare;
        internal static ConfigEntry<float> BashParrySeconds;
        internal static ConfigEntry<float> ThrustStamina;
        internal static ConfigEntry<float> ThrustReach;
        internal static ConfigEntry<float> ThrustMultiplier;
        internal static ConfigEntry<float> BleedShare;
        internal static ConfigEntry<float> BehindBonus;
        internal static ConfigEntry<float> MidSwingBonus;
        internal static ConfigEntry<float> BlockingPenalty;
        /// <summary>
        /// Section name shared by every cfg.Bind call in Init.
        /// </summary>
        private const string S = "ShieldCombat";
        /// <summary>
        /// Reflection handles on the private block timer and left-hand item fields; either may be
        /// null, and BlockTimer, Shield and OffhandWeapon all check for that.
        /// </summary>
        private static readonly FieldInfo BlockTimerField = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly FieldInfo LeftField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        /// <summary>
        /// Maps an enemy's Unity instance ID to the Time.time it was parried or bashed;
        /// StaggerPrefix uses it to skip staggers for 0.5 s afterwards.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> Parried = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// Direction names indexed by DoBash's dir argument, used only in its log line.
        /// </summary>
        private static readonly string[] Dirs = { "Forward", "Backward", "Left", "Right" };
        /// <summary>
        /// While true, DamagePrefix lets a hit through untouched, so it is neither reshaped nor
        /// able to start a new bleed.
        /// </summary>
        internal static bool BleedTick;
        /// <summary>
        /// Time.time before which no new bash may start; UpdatePostfix sets it 1.2 s ahead after
        /// each bash.
        /// </summary>
        private static float _nextBash;
        /// <summary>
        /// Time.time before which another thrust is refused; each thrust moves it 0.55 s ahead.
        /// </summary>
        private static float _nextThrust;
        /// <summary>
        /// Time of the last "no enemy" log in DoBash, so that message appears at most once every 3
        /// s.
        /// </summary>
        private static float _noEnemyLogAt;
        /// <summary>
        /// True from an attack started with the shield up until the swing ends; while true,
        /// IsBlockingPostfix reports the local player as not blocking.
        /// </summary>
        private static bool _dropping;
        private static float _dropAt;
        private const float AutoEvery = 1.2f;
        /// <summary>
        /// Until this time, any blow blocked with a shield counts as a parry; each bash sets it to
        /// now plus BashParrySeconds.
        /// </summary>
        private static float _bashParryUntil;

        /// <summary>
        /// Whether the game reports an enemy within 3.5 m in front of him -
        /// one check every 0.2 s is plenty.
        /// </summary>
        private static bool _ahead;

        /// <summary>
        /// Binds every setting, and each range clamps the value the user can store, for example
        /// ParryWindow between 0.05 and 0.6 s.
        /// </summary>
        internal static void Init(ConfigFile cfg) {
            Enabled = cfg.Bind(S, "Enabled", true, EternalLocalization.ConfigText("Real shield combat for you: a block floor, parries that knock the attacker's weapon arm off, shield bashes and thrusts from behind the shield."));
            BlockFloor = cfg.Bind(S, "BlockFloor", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Share of PHYSICAL damage a raised shield always takes off a hit from the front (less from the side and behind). The shield's own block power and your Warrior nodes come on top."), new AcceptableValueRange<float>(0f, 0.9f)));
            Parry = cfg.Bind(S, "Parry", true, EternalLocalization.ConfigText("A parry knocks the attacker's weapon arm back and cancels that attack, not their whole body."));
            ParryWindow = cfg.Bind(S, "ParryWindow", 0.25f, new ConfigDescription(EternalLocalization.ConfigText("Seconds after raising the shield in which a hit counts as a parry."), new AcceptableValueRange<float>(0.05f, 0.6f)));
            ArmKnockTime = cfg.Bind(S, "ArmKnockTime", 0.6f, new ConfigDescription(EternalLocalization.ConfigText("Seconds the attacker's arm stays thrown off line."), new AcceptableValueRange<float>(0.2f, 2f)));
            CounterBonus = cfg.Bind(S, "CounterBonus", 1.3f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier on an enemy whose arm you just knocked back (for about a second)."), new AcceptableValueRange<float>(1f, 3f)));
            Bash = cfg.Bind(S, "Bash", true, EternalLocalization.ConfigText("Shield bash (the Warrior's Shielded Advance node): with the shield up, walking or running into an enemy in front of you bashes it by itself."));
            BashKey = cfg.Bind(S, "BashExtraKey", "", EternalLocalization.ConfigText("An extra key that bashes forward while the shield is up (any Unity key name: Z, F, Mouse2 ...), on top of tapping a direction. Empty = only the tap of a direction key. It does not need an enemy in front of you."));
            BashStamina = cfg.Bind(S, "BashStamina", 15f, EternalLocalization.ConfigText("Stamina a bash costs."));
            BashPower = cfg.Bind(S, "BashPower", 1f, new ConfigDescription(EternalLocalization.ConfigText("Bash damage as a share of the shield's block power."), new AcceptableValueRange<float>(0f, 2f)));
            // A one-time marker: when it is below 1, a stored BashPower of exactly 0.3 is raised
            // to 1, and the marker is then set to 1 so that a 0.3 chosen later stays.
            var bashDefaultsVersion = cfg.Bind(S, "BashDefaultsVersion", 0, EternalLocalization.ConfigText("Internal: lets a newer version change the bash default once."));
            if (bashDefaultsVersion.Value < 1) {
                if (Math.Abs(BashPower.Value - 0.3f) < 0.0001f) {
                    BashPower.Value = 1f;
                }
                bashDefaultsVersion.Value = 1;
            }
            BashWeaponShare = cfg.Bind(S, "BashWeaponShare", 0.4f, new ConfigDescription(EternalLocalization.ConfigText("Bash damage on top of the shield's own: this share of the physical damage of the weapon in your hand."), new AcceptableValueRange<float>(0f, 2f)));
            BashParrySeconds = cfg.Bind(S, "BashParrySeconds", 0.6f, new ConfigDescription(EternalLocalization.ConfigText("A bash parries by itself: for this many seconds after it, every blow you block counts as a parry. The enemies it hits are parried at once. 0 = no auto parry."), new AcceptableValueRange<float>(0f, 2f)));
            Thrust = cfg.Bind(S, "Thrust", true, EternalLocalization.ConfigText("A normal attack with a one-handed sword, knife or spear while the shield is up is a thrust from behind the shield."));
            LowerShield = cfg.Bind(S, "LowerShield", true, EternalLocalization.ConfigText("Attacking with the shield up plays the weapon's real attack: the shield goes down for the swing and comes back up by itself while you keep holding block. Turn off for the older thrust from behind the raised shield."));
            ThrustStamina = cfg.Bind(S, "ThrustStamina", 3f, EternalLocalization.ConfigText("Stamina a thrust costs."));
            ThrustReach = cfg.Bind(S, "ThrustReach", 2.4f, new ConfigDescription(EternalLocalization.ConfigText("Reach of a thrust in metres (a spear gets 1.4 times this)."), new AcceptableValueRange<float>(1f, 5f)));
            ThrustMultiplier = cfg.Bind(S, "ThrustMultiplier", 1.2f, new ConfigDescription(EternalLocalization.ConfigText("A thrust's damage compared with the weapon's normal hit, all of it as pierce, which finds the gaps in armor."), new AcceptableValueRange<float>(0.3f, 3f)));
            Bleed = cfg.Bind(S, "Bleed", true, EternalLocalization.ConfigText("Piercing and slashing hits from you leave a short bleed."));
            BleedShare = cfg.Bind(S, "BleedShare", 0.4f, new ConfigDescription(EternalLocalization.ConfigText("The bleed's total damage as a share of the hit that caused it, spread over four seconds."), new AcceptableValueRange<float>(0f, 2f)));
            Positional = cfg.Bind(S, "Positional", true, EternalLocalization.ConfigText("Hits from behind and on someone mid-swing hurt more, hits on someone blocking hurt less, in both directions (you hitting them and them hitting you)."));
            BehindBonus = cfg.Bind(S, "BehindBonus", 1.25f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier on a hit from behind."), new AcceptableValueRange<float>(1f, 3f)));
            MidSwingBonus = cfg.Bind(S, "MidSwingBonus", 1.15f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier on someone in the middle of their own attack."), new AcceptableValueRange<float>(1f, 3f)));
            BlockingPenalty = cfg.Bind(S, "BlockingPenalty", 0.85f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier on someone who is blocking (on top of the block itself)."), new AcceptableValueRange<float>(0.2f, 1f)));
        }

        /// <summary>
        /// Looks up each target by name and patches only the ones found. The whole sequence sits in
        /// one try, so an exception while patching one method also skips every patch after it.
        /// </summary>
        internal static void Apply(Harmony h) {
            try {
                var block = AccessTools.Method(typeof(Humanoid), "BlockAttack");
                if (block != null) {
                    h.Patch(block, prefix: new HarmonyMethod(typeof(ShieldCombat), nameof(BlockPrefix)));
                } else {
                    BrareViaPlugin.Log.LogWarning("ShieldCombat: Humanoid.BlockAttack not found; no block floor or parry.");
                }
                var stagger = AccessTools.Method(typeof(Character), "Stagger");
                if (stagger != null) {
                    h.Patch(stagger, prefix: new HarmonyMethod(typeof(ShieldCombat), nameof(StaggerPrefix)));
                }
                var rpc = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (rpc != null) {
                    // The damage RPC prefix runs on whatever instance processes the hit;
                    // DamagePrefix itself filters down to hits that involve the local player.
                    h.Patch(rpc, prefix: new HarmonyMethod(typeof(ShieldCombat), nameof(DamagePrefix)));
                }
                var attack = AccessTools.Method(typeof(Humanoid), "StartAttack");
                if (attack != null) {
                    // The prefix can replace the attack with a thrust or mark the shield as
                    // lowered; the postfix undoes that mark if the game refuses the attack.
                    h.Patch(attack,
                        prefix: new HarmonyMethod(typeof(ShieldCombat), nameof(StartAttackPrefix)),
                        postfix: new HarmonyMethod(typeof(ShieldCombat), nameof(StartAttackPostfix)));
                }
                var blocking = AccessTools.Method(typeof(Humanoid), "IsBlocking");
                if (blocking != null) {
                    // This postfix hides the raised shield during a swing, which also makes
                    // BlockPrefix, StartAttackPrefix and UpdatePostfix see no block while
                    // _dropping is set.
                    h.Patch(blocking, postfix: new HarmonyMethod(typeof(ShieldCombat), nameof(IsBlockingPostfix)));
                } else {
                    BrareViaPlugin.Log.LogWarning("ShieldCombat: Humanoid.StartAttack not found; no shield thrust.");
                }
                var update = AccessTools.Method(typeof(Player), "Update");
                if (update != null) {
                    h.Patch(update, postfix: new HarmonyMethod(typeof(ShieldCombat), nameof(UpdatePostfix)));
                }
            } catch (Exception ex) {
                BrareViaPlugin.Log.LogWarning("ShieldCombat: " + ex.Message);
            }
        }

        // ---------- block floor + parry ----------

        private static bool Local(Humanoid h) {
            // True only for the local player, so parries, thrusts and block floors never apply to
            // other players or to creatures.
            return h != null && h == Player.m_localPlayer;
        }

        private static ItemDrop.ItemData Shield(Humanoid h) {
            // Returns the left-hand item only when it is a shield; without the reflected field it
            // yields null, as if no shield were held.
            var item = LeftField == null ? null : LeftField.GetValue(h) as ItemDrop.ItemData;
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? item : null;
        }

        /// <summary>
        /// A one-handed weapon in the off hand (sword, knife, spear - not a bow
        /// or crossbow).
        /// </summary>
        private static bool OffhandWeapon(Humanoid h) {
            var item = LeftField == null ? null : LeftField.GetValue(h) as ItemDrop.ItemData;
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        private static float BlockTimer(Humanoid h) {
            try {
                // Reads the time since the block was raised. On any failure it returns 99 s, which
                // lies outside every parry window, so no parry counts by timing.
                return BlockTimerField == null ? 99f : (float) BlockTimerField.GetValue(h);
            } catch {
                return 99f;
            }
        }

        /// <summary>
        /// Before the block is paid off: a raised shield (or an off-hand weapon,
        /// weaker) always takes a floor off the physical damage.
        /// </summary>
        private static void BlockPrefix(Humanoid __instance, HitData hit, Character attacker) {
            try {
                if (!Enabled.Value || hit == null || !Local(__instance) || !__instance.IsBlocking()) {
                    return;
                }
                var shield = Shield(__instance);
                if (shield == null && !OffhandWeapon(__instance)) {
                    return;
                }
                // With a shield, a parry means the block was raised less than ParryWindow ago
                // (0.25 s by default) or a bash parry window is still open. With an off-hand
                // weapon, the window is halved to 0.125 s, or a 15 % random roll succeeds instead.
                var parried = shield != null ? BlockTimer(__instance) < ParryWindow.Value || Time.time < _bashParryUntil : BlockTimer(__instance) < ParryWindow.Value * 0.5f || UnityEngine.Random.value < 0.15f;
                // The attacker must exist and differ from the blocker; the parry is recorded for
                // StaggerPrefix and handed to ArmPose.Knock.
                if (Parry.Value && attacker != null && attacker != __instance && parried) {
                    Parried[attacker.GetInstanceID()] = Time.time;
                    ArmPose.Knock(attacker, ArmKnockTime.Value);
                }
                // hit.m_dir runs along the blow, so its negation points back toward where the blow
                // came from; it is flattened so height does not change the facing value.
                var direction = -hit.m_dir;
                direction.y = 0f;
                // If the direction is too short to normalise, facing stays 1 and the hit is
                // treated as coming from the front.
                var facing = 1f;
                if (direction.sqrMagnitude > 0.001f) {
                    direction.Normalize();
                    facing = Vector3.Dot(__instance.transform.forward, direction);
                }
                // Facing 1 (front) scales by 1.1, facing 0 (side) by 0.85, and facing -1 (behind)
                // by 0.6. With the default 0.5, that gives floors of 0.55, 0.425 and 0.3; an
                // off-hand weapon multiplies them by 0.7, so a front floor becomes 0.385.
                var floor = BlockFloor.Value * Mathf.Lerp(0.6f, 1.1f, (facing + 1f) * 0.5f) * (shield != null ? 1f : 0.7f);
                var rb = __instance.GetComponent<Rigidbody>();
                // Moving toward the source of the blow faster than 1.5 m/s adds 0.06 to the floor.
                if (rb != null && direction.sqrMagnitude > 0.001f && Vector3.Dot(rb.linearVelocity, direction) > 1.5f) {
                    floor += 0.06f; // bracing into a charge
                }
                // Half of the summed Block perk value is added on top, and the clamp then keeps
                // the floor between 0 and 0.9 so some damage always gets through.
                floor += BranchPerks.Total(PerkStat.Block) * 0.5f;
                floor = Mathf.Clamp(floor, 0f, 0.9f);
                // Example: floor 0.55 leaves 0.45, so 20 slash becomes 9; fire, frost, lightning,
                // poison and spirit are left unchanged.
                var remaining = 1f - floor;
                var damages = hit.m_damage; // PHYSICAL only: fire and frost get through
                damages.m_blunt *= remaining;
                damages.m_slash *= remaining;
                damages.m_pierce *= remaining;
                damages.m_chop *= remaining;
                damages.m_pickaxe *= remaining;
                // The damage struct is modified as a copy and has to be written back, or the
                // reduction would be lost.
                hit.m_damage = damages;
            } catch (Exception ex) {
                BrareViaPlugin.Log.LogDebug("ShieldCombat block skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// A parried enemy is not thrown onto his back: its swing is already
        /// cancelled (ArmPose), for half a second no stagger.
        /// </summary>
        private static bool StaggerPrefix(Character __instance) {
            // Returning false skips the game's stagger entirely. Every other case, including an
            // exception, returns true and lets the stagger run.
            try {
                if (!Enabled.Value || !Parry.Value || __instance == null) {
                    return true;
                }
                // Only a parry recorded less than 0.5 s ago blocks the stagger; older entries stay
                // in the table but no longer have any effect.
                if (Parried.TryGetValue(__instance.GetInstanceID(), out var t) && Time.time - t < 0.5f) {
                    return false;
                }
            } catch {
            }
            return true;
        }

        // ---------- damage shaping ----------

        private static void DamagePrefix(Character __instance, HitData hit) {
            // Changes the hit before the game applies it: first one combined multiplier, then a
            // bleed based on the scaled slash and pierce damage.
            try {
                if (!Enabled.Value || BleedTick || __instance == null || hit == null) {
                    return;
                }
                var attacker = hit.GetAttacker();
                var local = Player.m_localPlayer;
                if (local == null || attacker == null) {
                    return;
                }
                // Either side must be the local player; hits between other characters and
                // self-hits leave the method early.
                if (attacker != local && __instance != local) {
                    return; // not the local player involved
                }
                if (attacker == __instance) {
                    return;
                }
                var mult = 1f;
                // The counter bonus applies only to the local player's own hits on a target whose
                // ArmPose reports Open.
                if (attacker == local) {
                    var pose = __instance.GetComponent<ArmPose>();
                    if (pose != null && pose.Open) {
                        mult *= CounterBonus.Value;
                    }
                }
                // Positional rules work in both directions, because the victim here can be the
                // local player or the one he hits.
                if (Positional.Value) {
                    var toAttacker = attacker.transform.position - __instance.transform.position;
                    toAttacker.y = 0f;
                    if (toAttacker.sqrMagnitude > 0.01f) {
                        var facing = Vector3.Dot(__instance.transform.forward, toAttacker.normalized);
                        // A dot product below -0.35 means the attacker stands more than about 110
                        // degrees from where the victim faces, which counts as behind.
                        if (facing < -0.35f) {
                            mult *= BehindBonus.Value;
                        }
                    }
                    // Multipliers stack: a hit from behind on someone mid-swing gives 1.25 × 1.15
                    // = 1.4375 by default, and if the victim is also blocking it gives 1.4375 ×
                    // 0.85 ≈ 1.22.
                    if (__instance is Humanoid victim) {
                        if (victim.InAttack()) {
                            mult *= MidSwingBonus.Value;
                        }
                        if (victim.IsBlocking()) {
                            mult *= BlockingPenalty.Value;
                        }
                    }
                }
                // A multiplier within 0.001 of 1 leaves the damage as it is.
                if (Mathf.Abs(mult - 1f) > 0.001f) {
                    var damages = hit.m_damage;
                    damages.Modify(mult);
                    hit.m_damage = damages;
                }
                // The bleed uses the damage after scaling; 30 slash plus pierce with a share of
                // 0.4 hands 12 to Bleeding.Apply, and totals of 1 or less start no bleed.
                if (attacker == local && Bleed.Value && BleedShare.Value > 0f) {
                    var bleed = hit.m_damage.m_slash + hit.m_damage.m_pierce;
                    if (bleed > 1f) {
                        Bleeding.Apply(__instance, local, bleed * BleedShare.Value);
                    }
                }
            } catch (Exception ex) {
                BrareViaPlugin.Log.LogDebug("ShieldCombat damage skipped: " + ex.Message);
            }
        }

        // ---------- shield drop on attack ----------

        /// <summary>
        /// While the shield is down for a swing, the game sees no raised shield.
        /// </summary>
        private static void IsBlockingPostfix(Humanoid __instance, ref bool __result) {
            // Changes the answer only from true to false, only for the local player, and only
            // while the shield is down for a swing.
            if (_dropping && __result && __instance == Player.m_localPlayer) {
                __result = false;
            }
        }

        /// <summary>
        /// If the attack did not start after all, the shield comes back up at once.
        /// </summary>
        private static void StartAttackPostfix(Humanoid __instance, ref bool __result) {
            // A refused attack clears the drop at once, so the block reported by IsBlocking comes
            // back in the same frame instead of waiting for UpdatePostfix.
            if (_dropping && __instance == Player.m_localPlayer && !__result) {
                _dropping = false;
            }
        }

        /// <summary>
        /// The weapon's own attack with a raised shield: the shield goes down
        /// for the swing and comes back up by itself afterwards, while he keeps
        /// holding block - and with LowerShield off, the old thrust from behind
        /// the raised shield instead.
        /// </summary>
        private static bool StartAttackPrefix(Humanoid __instance, bool secondaryAttack, ref bool __result) {
            try {
                // Thrust has to be on even for the shield-drop mode, and only the primary attack
                // of the local player with a raised shield is handled; anything else runs the
                // normal game attack.
                if (!Enabled.Value || (!Thrust.Value) || secondaryAttack || !Local(__instance) || !__instance.IsBlocking() || Shield(__instance) == null) {
                    return true;
                }
                var weapon = __instance.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) {
                    return true;
                }
                var skill = weapon.m_shared.m_skillType;
                // Only swords, knives and spears qualify; other one-handed weapons such as axes or
                // clubs attack normally.
                if (skill != Skills.SkillType.Swords && skill != Skills.SkillType.Knives && skill != Skills.SkillType.Spears) {
                    return true;
                }
                // Returning true lets the game run the normal attack; IsBlockingPostfix then
                // reports no block until UpdatePostfix sees the swing end.
                if (LowerShield.Value) {
                    // one attack with the shield down; the raise comes back when
                    //  the swing has finished
                    _dropping = true;
                    _dropAt = Time.time;
                    return true;
                }
                // From here on, the game's attack never runs, and __result tells the caller
                // whether a thrust happened.
                __result = false;
                if (Time.time < _nextThrust) {
                    return false;
                }
                // The cast holds because Local has already confirmed this instance is the local
                // player.
                var player = (Player) __instance;
                if (!player.HaveStamina(ThrustStamina.Value)) {
                    return false;
                }
                // The cooldown and stamina cost are taken before the hit lands, so a thrust that
                // misses still costs both.
                _nextThrust = Time.time + 0.55f;
                player.UseStamina(ThrustStamina.Value);
                DoThrust(player, weapon, skill == Skills.SkillType.Spears);
                __result = true;
                return false;
            } catch (Exception ex) {
                BrareViaPlugin.Log.LogDebug("ShieldCombat thrust skipped: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// The weapon stays hidden behind the shield; a thrust is a fixed cone
        /// in front of the player after a short beat, damage all pierce.
        /// </summary>
        private static void DoThrust(Player p, ItemDrop.ItemData w, bool spear) {
            // Starts the thrust pose for 0.5 s and schedules the hit 0.2 s later; an exception
            // inside the delayed hit is caught and only logged.
            ArmPose.Thrust(p, 0.5f);
            ArmPose.Later(p, 0.2f, () => {
                try {
                    Strike(p, w, spear);
                } catch (Exception ex) {
                    BrareViaPlugin.Log.LogDebug("ShieldCombat thrust hit skipped: " + ex.Message);
                }
            });
        }

        private static void Strike(Player p, ItemDrop.ItemData w, bool spear) {
            // Checked again because the player may have died during the 0.2 s delay.
            if (p == null || p.IsDead()) {
                return;
            }
            // Default reach is 2.4 m, or 3.36 m with a spear.
            var reach = ThrustReach.Value * (spear ? 1.4f : 1f);
            var origin = p.transform.position + Vector3.up * 1.2f;
            var fwd = p.transform.forward;
            Character best = null;
            var bestD = 999f;
            // The sphere is centred halfway along the reach at chest height, with a radius of 0.6
            // × reach (1.44 m by default); the distance and angle tests below narrow it down to a
            // cone.
            foreach (var col in Physics.OverlapSphere(origin + fwd * reach * 0.5f, reach * 0.6f)) {
                var c = col.GetComponentInParent<Character>();
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) {
                    continue;
                }
                var to = c.GetCenterPoint() - origin;
                // The target's radius is added, so a large creature whose centre lies just beyond
                // reach can still be hit.
                if (to.magnitude > reach + c.GetRadius()) {
                    continue;
                }
                // Only targets within 28 degrees of the player's forward direction count, and of
                // those the nearest centre is chosen, so a thrust hits at most one enemy.
                if (Vector3.Angle(fwd, to) > 28f) {
                    continue;
                }
                if (to.magnitude < bestD) {
                    bestD = to.magnitude;
                    best = c;
                }
            }
            if (best == null) {
                return;
            }
            var damage = w.GetDamage();
            // All physical damage types are merged into pierce: 20 physical at the default 1.2
            // becomes 24 pierce, while elemental parts carry over unchanged.
            var physical = damage.GetTotalPhysicalDamage();
            var dam = new HitData.DamageTypes {
                m_pierce = physical * ThrustMultiplier.Value,
                m_fire = damage.m_fire,
                m_frost = damage.m_frost,
                m_lightning = damage.m_lightning,
                m_poison = damage.m_poison,
                m_spirit = damage.m_spirit
            };
            var hit = new HitData {
                m_damage = dam,
                m_point = best.GetCenterPoint(),
                m_dir = (best.GetCenterPoint() - origin).normalized,
                m_skill = w.m_shared.m_skillType,
                m_toolTier = (short) w.m_shared.m_toolTier,
                m_pushForce = 5f
            };
            hit.SetAttacker(p);
            best.Damage(hit);
        }

        // ---------- shield bash ----------

        /// <summary>
        /// The Warrior's own skill: the unlock is its presence in the skill tree
        /// node list kept in the player's custom data.
        /// </summary>
        private static bool Owns(Player p) {
            try {
                // The node list is a comma-separated string stored under this key; if the player,
                // the data or the key is missing, the player does not own the bash.
                if (p == null || p.m_customData == null || !p.m_customData.TryGetValue("eternal_skilltree_nodes", out var data)) {
                    return false;
                }
                foreach (var part in data.Split(',')) {
                    // Each entry is trimmed and compared exactly, including case, against the bash
                    // node.
                    if (string.Equals(part.Trim(), "2_b01", StringComparison.Ordinal)) {
                        return true;
                    }
                }
            } catch {
                // no save data
            }
            return false;
        }

        /// <summary>
        /// Runs after every Player update. It first clears a finished shield drop, then checks
        /// whether forward movement into an enemy should trigger a bash.
        /// </summary>
        private static void UpdatePostfix(Player __instance) {
            try {
                // Waiting 0.12 s keeps the drop from being cleared before InAttack turns true.
                // After 2 s the drop is cleared even if an attack still runs.
                if (_dropping && __instance == Player.m_localPlayer && Time.time - _dropAt > 0.12f) {
                    // the swing's own start takes one or two frames
                    if (!__instance.InAttack() || Time.time - _dropAt > 2f) {
                        _dropping = false;
                    }
                }
                // These checks depend on IsBlocking, so no bash can fire while the shield is down
                // for a swing.
                if (!Enabled.Value || !Bash.Value || __instance != Player.m_localPlayer || !__instance.IsBlocking() || Shield(__instance) == null) {
                    return;
                }
                if (Time.time < _nextBash || !Owns(__instance)) {
                    return;
                }
                // walking or running is the whole interface: a bash is a real
                // collision with the shield level with the body. Strafing or
                // backing away never bash whatever stands behind.
                var vel = __instance.GetVelocity();
                vel.y = 0f;
                if (vel.magnitude < 1.5f) {
                    return;
                }
                var face = __instance.transform.forward;
                face.y = 0f;
                if (Vector3.Angle(face, vel) > 60f) {
                    return;
                }
                // No bash fires while the console, the chat or a text input has focus.
                if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible()) {
                    return;
                }
                if (!EnemyAhead(__instance)) {
                    return;
                }
                if (!__instance.HaveStamina(BashStamina.Value)) {
                    return;
                }
                // The 1.2 s cooldown set next replaces the 0.15 s that DoBash sets itself.
                DoBash(__instance, 0); // always forward: it is him walking into it
                _nextBash = Time.time + 1.2f;
            } catch {
                // none
            }
        }

        /// <summary>
        /// An enemy within 3.5 m in the direction he is facing (or right
        /// against him) - the answer is reused for 0.2 s.
        /// </summary>
        private static bool EnemyAhead(Player p) {
            // A result younger than 0.2 s is reused, so the scan of all characters runs at most
            // five times a second.
            if (Time.time - _aheadAt < 0.2f) {
                return _ahead;
            }
            _aheadAt = Time.time;
            _ahead = EnemyAheadNow(p);
            return _ahead;
        }

        /// <summary>
        /// Starts far in the past so the first call always scans.
        /// </summary>
        private static float _aheadAt = -99f;

        private static bool EnemyAheadNow(Player p) {
            var fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Returns on the first match, so the order in which characters are listed does not
            // matter.
            foreach (var c in Character.GetAllCharacters()) {
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) {
                    continue;
                }
                // Distance and angle are measured on the ground plane from the characters' pivots.
                var to = c.transform.position - p.transform.position;
                to.y = 0f;
                var distance = to.magnitude;
                if (distance > 3.5f) {
                    continue;
                }
                // Inside 0.8 m, an enemy counts in any direction; otherwise it must be within 55
                // degrees of the flattened facing.
                if (distance < 0.8f || Vector3.Angle(fwd, to) <= 55f) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The shield's direction is the player's own direction;
        /// the weapon in hand adds its own damage on top of the block power.
        /// </summary>
        private static void DoBash(Player p, int dir) {
            // DoBash checks for an enemy and for stamina again on its own. If either is missing,
            // it returns without using stamina or starting the bash parry window.
            if (!EnemyAhead(p)) {
                // no bash at nothing
                if (Time.time - _noEnemyLogAt > 3f) {
                    _noEnemyLogAt = Time.time;
                    BrareViaPlugin.Log.LogInfo("ShieldCombat bash: forward tap seen but no enemy within 3.5 m in front of you.");
                }
                return;
            }
            if (!p.HaveStamina(BashStamina.Value)) {
                BrareViaPlugin.Log.LogInfo("ShieldCombat bash: not enough stamina.");
                return;
            }
            // Stamina is spent before the overlap test, so a bash whose sphere finds no one still
            // costs it.
            _nextBash = Time.time + 0.15f;
            var hits = 0;
            p.UseStamina(BashStamina.Value);
            // vectorR starts as the raw forward direction and stays that way only if the flattened
            // forward is too short to normalise.
            var forwardR = p.transform.forward;
            var vectorR = forwardR;
            forwardR.y = 0f;
            if (forwardR.sqrMagnitude > 0.001f) {
                vectorR = forwardR.normalized;
            }
            // The hit sphere is centred 1.3 m ahead at 1.1 m height with a radius of 1.5 m.
            var centerR = p.transform.position + Vector3.up * 1.1f + vectorR * 1.3f;
            // Damage is the shield's block power at the player's Blocking skill, times BashPower,
            // plus BashWeaponShare of the held weapon's physical damage. With block power 30 and a
            // 20-damage weapon at the defaults, that is 30 + 8 = 38 blunt.
            var damage = Shield(p).GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)) * BashPower.Value;
            try {
                var weapon = p.GetCurrentWeapon();
                if (weapon != null) {
                    damage += weapon.GetDamage().GetTotalPhysicalDamage() * BashWeaponShare.Value;
                }
            } catch {
                // no weapon bonus
            }
            // The parry window opens even when nothing is hit; with BashParrySeconds at 0 it has
            // already closed by the next block.
            _bashParryUntil = Time.time + BashParrySeconds.Value;
            var struck = new System.Collections.Generic.HashSet<Character>();
            foreach (var col in Physics.OverlapSphere(centerR, 1.5f)) {
                var c = col.GetComponentInParent<Character>();
                // A creature with several colliders is counted once, because HashSet.Add returns
                // false for a repeat.
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c) || !struck.Add(c)) {
                    continue;
                }
                // what they hit with is thrown up for a moment: no swing
                ArmPose.Knock(c, ArmKnockTime.Value);
                // The stagger guard is recorded only when auto parry is on; the arm knock above is
                // applied regardless.
                if (BashParrySeconds.Value > 0f) {
                    Parried[c.GetInstanceID()] = Time.time;
                }
                hits++;
                var hit = new HitData {
                    m_point = c.GetCenterPoint(),
                    m_dir = vectorR,
                    m_skill = Skills.SkillType.Blocking,
                    m_pushForce = 15f,
                    m_blockable = false
                };
                hit.m_damage.m_blunt = damage;
                hit.SetAttacker(p);
                c.Damage(hit);
            }
            try {
                // The pose and lunge run after the damage, and a failure in either is ignored so
                // the log and the message still happen.
                ArmPose.Bash(p, vectorR, 0.45f);
                ArmPose.Lunge(p, vectorR, 6.5f, 0.28f);
            } catch {
                // none
            }
            // dir is always 0 from UpdatePostfix, so this line reads "Forward".
            BrareViaPlugin.Log.LogInfo("ShieldCombat bash " + Dirs[dir] + ": " + hits + " target(s) hit.");
            try {
                p.Message(MessageHud.MessageType.TopLeft, hits > 0 ? "Shield bash!" : "Shield bash (nothing in reach)");
            } catch {
                // none
            }
        }
    }
}
