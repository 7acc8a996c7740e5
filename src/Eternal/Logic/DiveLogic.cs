using System;

namespace Eternal.Logic
{
    /// <summary>Dive speeds and bounds for the manual vertical control.</summary>
    public readonly struct DiveSettings
    {
        public readonly float DescendSpeed;
        public readonly float AscendSpeed;
        public readonly float OutOfAirAscentSpeed;
        public readonly float MaxDiveDepth;

        public DiveSettings(float descendSpeed, float ascendSpeed, float outOfAirAscentSpeed, float maxDiveDepth)
        {
            DescendSpeed = descendSpeed;
            AscendSpeed = ascendSpeed;
            OutOfAirAscentSpeed = outOfAirAscentSpeed;
            MaxDiveDepth = maxDiveDepth;
        }
    }

    /// <summary>Pure formulas for the manual dive. No Unity, no BepInEx.</summary>
    public static class DiveMath
    {
        /// <summary>
        /// Next target dive depth (m below the water surface). Ascent takes priority over
        /// descent; with no input the depth does not change. While out of air the player is
        /// forced upward and can never go deeper.
        /// </summary>
        public static float NextDiveDepth(
            float current,
            bool descend,
            bool ascend,
            bool outOfAir,
            bool exhausted,
            float dt,
            in DiveSettings settings,
            float maxDepth)
        {
            float delta = 0f;
            if (ascend) delta = -Math.Max(0f, settings.AscendSpeed);
            else if (descend && !outOfAir && !exhausted) delta = Math.Max(0f, settings.DescendSpeed);

            // Out of air, any ascent already faster is kept, and anything slower, including none,
            // becomes the forced ascent speed.
            if (outOfAir) delta = Math.Min(delta, -Math.Max(0f, settings.OutOfAirAscentSpeed));

            // Depth stays within 0 and the maximum, so the surface and the safe floor are hard
            // limits.
            return BreathMath.Clamp(current + delta * dt, 0f, Math.Max(0f, maxDepth));
        }

        /// <summary>
        /// While the player is on the ground, the target depth is capped at the actual
        /// dive depth plus 10 cm, so the target cannot be pushed into the terrain.
        /// Without ground contact the target depth is unchanged.
        /// </summary>
        public static float ClampToFloor(float target, float actualDiveDepth, bool onGround)
        {
            if (!onGround) return target;
            // Target may still move upward freely; only going deeper than 10 cm past the current
            // depth is blocked.
            return Math.Min(target, Math.Max(0f, actualDiveDepth) + 0.1f);
        }

        /// <summary>Vertical velocity that moves the player toward the dive target, proportional to the gap and limited to maxSpeed.</summary>
        public static float VerticalVelocity(float currentY, float targetY, float gain, float maxSpeed)
        {
            // maxSpeed is assumed non-negative; a negative value inverts the clamp bounds.
            return BreathMath.Clamp((targetY - currentY) * gain, -maxSpeed, maxSpeed);
        }

        /// <summary>
        /// Deepest safe target, measured on the same scale as <c>divingDepth</c>:
        /// distance of the surface below the trigger bottom minus a safety margin.
        /// A trigger without a bottom (negative infinity) keeps the configured maximum.
        /// </summary>
        public static float MaxDepth(float configMax, float waterLevel, float triggerBottomY, float swimDepth, float margin)
        {
            if (float.IsNegativeInfinity(triggerBottomY)) return Math.Max(0f, configMax);
            // E.g. water at 30, trigger bottom at 10, margin 1 and swim depth 1.5 gives 30 - 11 -
            // 1.5 = 17.5.
            float limit = waterLevel - (triggerBottomY + margin) - swimDepth;
            // A trigger too shallow for the margin yields 0, so diving is then not possible.
            return Math.Max(0f, Math.Min(configMax, limit));
        }
    }
}
