using System;

namespace Eternal.Logic
{
    /// <summary>
    /// Pure formulas for oxygen cost. No Unity, no BepInEx, no UI.
    /// </summary>
    public static class BreathMath
    {
        // ---- multipliers ----

        /// <summary>
        /// 1 at or above the surface. Each <paramref name="depthStepMeters"/>
        /// below the water surface adds <paramref name="depthCostPerStep"/> to the cost,
        /// capped at <paramref name="cap"/> (never below 1).
        /// </summary>
        public static float DepthMultiplier(
            float depthMeters,
            float depthStepMeters,
            float depthCostPerStep,
            float cap)
        {
            if (depthMeters <= 0f || depthStepMeters <= 0f) return 1f;

            // Linear in depth, e.g. 6 m with 2 m steps and 0.25 per step gives 1 + 3 * 0.25 =
            // 1.75.
            float multiplier = 1f + (depthMeters / depthStepMeters) * depthCostPerStep;
            return Clamp(multiplier, 1f, System.Math.Max(1f, cap));
        }

        /// <summary>
        /// Idle and sprint use their configured multipliers; normal swimming costs 1.
        /// </summary>
        public static float EffortMultiplier(SwimEffort effort, float sprintMultiplier, float idleMultiplier)
        {
            switch (effort)
            {
                // A negative configured multiplier clamps to 0, which stops the drain rather than
                // refilling.
                case SwimEffort.Idle: return System.Math.Max(0f, idleMultiplier);
                case SwimEffort.Sprint: return System.Math.Max(0f, sprintMultiplier);
                default: return 1f;
            }
        }

        /// <summary>
        /// Maps swim skill (0..1) to a drain factor in [1 - maxReduction, 1].
        /// </summary>
        public static float SkillMultiplier(float swimSkillFactor, float maxReduction)
        {
            // Skill 0.4 with max reduction 0.5 gives 1 - 0.2 = 0.8.
            return 1f - Clamp01(swimSkillFactor) * Clamp01(maxReduction);
        }

        /// <summary>Drain rate (air points per second) from the three factors above.</summary>
        public static float DrainPerSecond(
            in BreathSettings settings,
            float depthMeters,
            SwimEffort effort,
            float swimSkillFactor)
        {
            // Any zero factor makes the whole rate zero; the result is never negative.
            return System.Math.Max(0f, settings.BaseDrainPerSecond)
                * DepthMultiplier(depthMeters, settings.DepthStepMeters, settings.DepthCostPerStep, settings.DepthMultiplierCap)
                * EffortMultiplier(effort, settings.SprintMultiplier, settings.IdleMultiplier)
                * SkillMultiplier(swimSkillFactor, settings.SwimSkillMaxReduction);
        }

        // ---- warnings ----

        /// <summary>0 while the remaining fraction is >= <paramref name="threshold"/>, rising to 1 at zero.</summary>
        public static float WarningIntensity(float fraction, float threshold)
        {
            // A zero or negative threshold disables the warning instead of dividing by zero.
            if (threshold <= 0f) return 0f;
            // With threshold 0.25, a fraction of 0.1 gives 1 - 0.4 = 0.6.
            return Clamp01(1f - fraction / threshold);
        }

        // ---- regeneration (helmet) ----

        /// <summary>
        /// Regeneration amount for one step of dt seconds, following the shape of the
        /// stamina regeneration curve (faster when the reserve is low), scaled by
        /// <paramref name="factor"/>, the status effect multiplier and the world regen rate.
        /// </summary>
        public static float HelmetRegenAmount(
            float staminaRegen,
            float stamina,
            float maxStamina,
            float regenTimeMultiplier,
            float statusEffectMultiplier,
            float factor,
            float worldRegenRate,
            float dt)
        {
            if (maxStamina <= 0f || dt <= 0f) return 0f;

            // At full stamina this is just staminaRegen; at empty it grows by staminaRegen *
            // regenTimeMultiplier.
            float maxStaminaRegenAmount = staminaRegen
                + (1f - stamina / maxStamina) * staminaRegen * regenTimeMultiplier;

            float fillAmount = maxStaminaRegenAmount
                * System.Math.Max(0f, factor)
                * System.Math.Max(0f, statusEffectMultiplier);

            // Negative regen inputs or world rate still never yield a negative amount.
            return System.Math.Max(0f, fillAmount * dt * worldRegenRate);
        }
        // ---- submersion hysteresis ----

        /// <summary>
        /// Separate enter and exit depths keep the submerged state from
        /// flickering while standing at the water line.
        /// </summary>
        public static bool UpdateSubmerged(
            bool wasSubmerged,
            float extraDepth,
            float enterDepth,
            float exitDepth)
        {
            // Enter depth should be at least the exit depth; otherwise the state toggles every
            // tick near the line.
            return wasSubmerged ? extraDepth > exitDepth : extraDepth > enterDepth;
        }

        // ---- small helpers ----

        /// <summary>
        /// Frame-rate independent exponential approach toward the target.
        /// </summary>
        public static float Smooth(float current, float target, float dt, float timeConstant)
        {
            if (timeConstant <= 0f) return target;
            // The blend factor 1 - e^(-dt/tau) makes two half-steps equal one full step; with dt
            // equal to tau it covers about 63% of the gap.
            return current + (target - current) * (1f - (float)System.Math.Exp(-dt / timeConstant));
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
