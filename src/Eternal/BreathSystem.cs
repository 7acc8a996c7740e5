using UnityEngine;
using Eternal.Logic;

namespace Eternal
{
    /// <summary>
    /// Decides, every frame, whether the local player is diving and feeds the dive controller, the
    /// oxygen tank and the drowning timer.
    ///
    /// Everything is driven from Player.UpdateStats through a prefix and a postfix.
    /// </summary>
    internal static class BreathSystem
    {
        // Hysteresis for the surface, so a slow ocean swell does not keep flipping the depth across
        // the threshold.
        private const float EnterDepth = 0.35f; // m, head below the *smoothed* surface
        /// <summary>
        /// Must stay below EnterDepth so there is a band where the state does not change: entering
        /// at 0.35 m and leaving at 0.20 m leaves a 0.15 m gap.
        /// </summary>
        private const float ExitDepth = 0.20f;

        private const float WaterLevelSmoothing = 1.5f; // larger = steadier surface, slower reaction
        private const float WaterLevelJump = 3f; // instant re-sync, m

        private static readonly OxygenTank s_oxygen = new OxygenTank();
        private static readonly DrownTimer s_drown = new DrownTimer();
        private static readonly DiveReward s_reward = new DiveReward();

        private static Player s_player;
        private static bool s_levelValid;

        // Regen timer held back while Player.UpdateStats runs.
        private static bool s_regenHeld;
        private static float s_heldRegenTimer;

        internal static bool InWater { get; private set; }
        internal static bool Submerged { get; private set; }
        internal static bool HelmetWorn { get; private set; }
        internal static bool OutOfAir { get; private set; }
        internal static bool Exhausted { get; private set; }
        internal static bool Still { get; private set; }
        internal static bool Sprinting { get; private set; }
        internal static float WaterLevel { get; private set; }
        internal static float DepthAboveEyes { get; private set; }

        /// <summary>How strongly the HUD warns about low air, 0 when there is no danger.</summary>
        internal static float WarningIntensity { get; private set; }
        internal static float Oxygen => s_oxygen.Value;

        /// <summary>Runs in the Player.UpdateStats prefix, before stamina regen is computed.</summary>
        internal static void BeforeStats(Player player)
        {
            if (!Submerged || player != s_player)
            {
                return;
            }

            // The game's own stamina regen is held off while submerged; the timer is restored in
            // the postfix.
            s_heldRegenTimer = player.m_staminaRegenTimer;
            // A timer this large keeps the game's stamina regen from starting during UpdateStats
            // while submerged.
            player.m_staminaRegenTimer = float.MaxValue;
            s_regenHeld = true;
        }

        /// <summary>Runs in the Player.UpdateStats postfix, once the game has updated its own stats.</summary>
        internal static void AfterStats(Player player, float dt)
        {
            if (player != s_player)
            {
                // A different Player instance means the previous one is gone, so all dive state,
                // the tank and the timers start fresh.
                Reset("new local player");
                s_player = player;
            }

            // Has to run before any early return, so a timer held in the prefix is always handed
            // back in the same frame.
            RestoreRegenTimer(player, dt);

            if (!CanDive(player))
            {
                LeaveWater(player, dt);
                return;
            }

            InWater = true;

            Sample(player, dt);
            UpdateOxygen(player, dt);

            // With the helmet on the tank being empty does not count, so no drowning is possible.
            OutOfAir = Submerged && !HelmetWorn && s_oxygen.Empty;
            Exhausted = Submerged && !player.HaveStamina(0f);

            DiveController.Tick(player, dt);
            HelmetRegen(player, dt);
            Drown(player, dt);

            WarningIntensity = Submerged && !HelmetWorn
                ? BreathMath.WarningIntensity(s_oxygen.Fraction, ConfigManager.WarningThreshold.Value)
                : 0f;
        }

        internal static void Reset(string reason)
        {
            if (Submerged || InWater)
            {
                Log.Debug("Breath", "reset (" + reason + ")");
            }

            InWater = false;
            Submerged = false;
            HelmetWorn = false;
            OutOfAir = false;
            Exhausted = false;
            WarningIntensity = 0f;
            DepthAboveEyes = 0f;
            s_levelValid = false;
            s_regenHeld = false;
            s_oxygen.Fill();
            s_drown.Reset();
            s_reward.Reset();
            DiveController.Reset();
            // The effects manager may not exist yet, for example during the first frames, so it is
            // called only when present.
            EffectsManager.Instance?.StopAll();
        }

        private static void RestoreRegenTimer(Player player, float dt)
        {
            if (!s_regenHeld)
            {
                return;
            }

            s_regenHeld = false;

            // Only touch the timer if regen did not already clear it while it was masked.
            if (player.m_staminaRegenTimer > 1e30f)
            {
                player.m_staminaRegenTimer = s_heldRegenTimer - dt;
            }
        }

        /// <summary>
        /// Diving is suspended while dead, in the intro, teleporting, attached, debug flying or
        /// standing on a ship.
        /// </summary>
        private static bool CanDive(Player player)
        {
            return player.InWater() &&
                   !player.IsDead() &&
                   !player.InIntro() &&
                   !player.IsTeleporting() &&
                   !player.IsAttached() &&
                   !player.IsDebugFlying() &&
                   player.GetStandingOnShip() == null;
        }

        private static void LeaveWater(Player player, float dt)
        {
            if (Submerged)
            {
                EndDive(player);
            }

            if (InWater)
            {
                InWater = false;
                OutOfAir = false;
                Exhausted = false;
                WarningIntensity = 0f;
                DepthAboveEyes = 0f;
                s_levelValid = false;
                s_drown.Reset();
                DiveController.Release();
            }

            // Nothing written to the player's stamina or regen: the tank just tops itself up.
            s_oxygen.Step(dt, false, false, 0f, ConfigManager.RefillPerSecond.Value);
            s_reward.Tick(dt);
        }

        private static void Sample(Player player, float dt)
        {
            // Smoothing absorbs small swings of the sampled water level; a jump far beyond any real
            // swell is treated as the new truth.
            float sampled = player.m_waterLevel;
            // The first sample after leaving water or a reset, or a jump larger than 3 m as after
            // teleporting or entering a different body of water, replaces the level instead of
            // blending toward it.
            if (!s_levelValid || Mathf.Abs(sampled - WaterLevel) > WaterLevelJump)
            {
                WaterLevel = sampled;
                s_levelValid = true;
            }
            else
            {
                WaterLevel = BreathMath.Smooth(WaterLevel, sampled, dt, WaterLevelSmoothing);
            }

            // Positive when the swim reference point, the player's position plus m_swimDepth, sits
            // below the smoothed surface.
            float eyeSubmersion = WaterLevel - player.transform.position.y - player.m_swimDepth;

            bool wasSubmerged = Submerged;
            bool wasHelmet = HelmetWorn;

            Submerged = BreathMath.UpdateSubmerged(Submerged, eyeSubmersion, EnterDepth, ExitDepth);
            HelmetWorn = EternalHelmet.IsWorn(player);
            // Depth for drain and reward uses the eye point rather than the swim reference point,
            // and is never negative.
            DepthAboveEyes = Mathf.Max(0f, WaterLevel - player.GetEyePoint().y);

            // Vertical dive input counts as movement, so rising or sinking without a direction key
            // is not "still".
            bool moving = player.m_moveDir.sqrMagnitude > 0.01f || DiveController.VerticalInput;
            Still = !moving;
            Sprinting = moving && player.m_run;

            s_reward.Tick(dt);
            if (Submerged)
            {
                s_reward.Submerged(dt, DepthAboveEyes);
            }

            if (Submerged && !wasSubmerged)
            {
                Log.Info("Breath", HelmetWorn
                    ? "head underwater, breathing through the Eternal helmet"
                    : "head underwater, holding breath");
            }
            else if (!Submerged && wasSubmerged)
            {
                // Surfacing settles the dive reward through the same path as leaving the water
                // entirely.
                EndDive(player);
            }
            else if (Submerged && HelmetWorn != wasHelmet)
            {
                Log.Info("Helmet", HelmetWorn
                    ? "Eternal helmet put on underwater: free breathing"
                    : "Eternal helmet removed underwater: holding breath");
            }
        }

        private static void EndDive(Player player)
        {
            float seconds = s_reward.DiveSeconds;
            float deepest = s_reward.MaxDepth;
            // The duration and depth are read before Surface, which may clear them when settling
            // the reward.
            float factor = s_reward.Surface(ConfigManager.Reward);

            Submerged = false;
            s_drown.Reset();

            if (factor > 0f)
            {
                player.RaiseSkill(Skills.SkillType.Swim, factor);
            }

            Log.Info("Breath", $"surfaced after {seconds:0.0} s, deepest {deepest:0.0} m" +
                               (factor > 0f ? $", Swim experience x{factor:0.0}" : string.Empty));
        }

        private static void UpdateOxygen(Player player, float dt)
        {
            float drain = 0f;

            // The helmet has its own air line, so nothing drains while it is worn.
            if (Submerged && !HelmetWorn)
            {
                SwimEffort effort = Still ? SwimEffort.Idle : (Sprinting ? SwimEffort.Sprint : SwimEffort.Normal);
                drain = BreathMath.DrainPerSecond(ConfigManager.Breath, DepthAboveEyes, effort,
                    player.GetSkillFactor(Skills.SkillType.Swim));
            }

            s_oxygen.Step(dt, Submerged, HelmetWorn, drain, ConfigManager.RefillPerSecond.Value);
        }

        /// <summary>
        /// While wearing the helmet and holding still underwater, stamina regenerates, scaled by
        /// the active status effects.
        /// </summary>
        private static void HelmetRegen(Player player, float dt)
        {
            // Helmet regen only runs once the game's own regen delay has run out, so getting hit
            // or using stamina still pauses it.
            if (!Submerged || !HelmetWorn || !Still || player.m_staminaRegenTimer > 0f)
            {
                return;
            }

            float maximum = player.GetMaxStamina();
            if (player.m_stamina >= maximum)
            {
                return;
            }

            float swimFactor = 1f;
            // Status effects scale the factor by reference, starting from 1 for no modifier.
            player.m_seman.ModifyStaminaRegen(ref swimFactor);

            float regen = BreathMath.HelmetRegenAmount(player.m_staminaRegen, player.m_stamina, maximum,
                player.m_staminaRegenTimeMultiplier, swimFactor, ConfigManager.StillRegenFactor.Value,
                Game.m_staminaRegenRate, dt);

            if (regen > 0f)
            {
                player.AddStamina(regen);
            }
        }

        private static void Drown(Player player, float dt)
        {
            // Read before Step, so the message below only fires on the frame the air first runs
            // out.
            bool wasOutOfAir = s_drown.OutOfAirSeconds > 0f;
            float damage = s_drown.Step(dt, OutOfAir, ConfigManager.GraceSeconds.Value,
                ConfigManager.TickSeconds.Value, ConfigManager.DamagePerSecond.Value);

            if (OutOfAir && !wasOutOfAir)
            {
                Log.Info("Breath", $"out of oxygen: floating up, drowning in {ConfigManager.GraceSeconds.Value:0.#} s");
            }

            if (damage <= 0f)
            {
                return;
            }

            HitData hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.Drowning;
            player.Damage(hit);

            // The base game's drown effect, at the water surface.
            Vector3 position = player.transform.position;
            // The effect is placed at the smoothed surface height above the player rather than at
            // the player's body.
            position.y = WaterLevel;
            player.m_drownEffects?.Create(position, player.transform.rotation, null, 1f);

            if (Log.Verbose)
            {
                Log.Debug("Breath", $"drowning tick: {damage:0.#} damage");
            }
        }
    }
}
