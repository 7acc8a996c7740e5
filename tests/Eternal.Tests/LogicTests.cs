/*
 * Checks the breathing and diving rules in Eternal.Logic by calling them directly with plain
 * numbers, with no game running. Each expected value is worked out in the test from the arguments.
 * Floats are compared to four decimal places.
 */
using Eternal.Logic;
using Xunit;

namespace Eternal.Tests
{
    // The pure rules under breathing and diving (src/Eternal/Logic): oxygen cost, the dive target and the dive reward.
    public class LogicTests
    {
        [Fact]
        public void DrainCombinesDepthEffortAndSkillAndIgnoresBadSettings()
        {
            // The values give a base of 2, a depth step of 2 m with 0.25 per step, a cap of 2,
            // sprint 1.5, idle 0.5 and a skill factor of 0.5.
            var s = new BreathSettings(2f, 2f, 0.25f, 2f, 1.5f, 0.5f, 0.5f);
            // 6 m: 1 + 3 * 0.25 = 1.75; sprint 1.5; skill 0.4 -> 0.8.
            Assert.Equal(2f * 1.75f * 1.5f * 0.8f, BreathMath.DrainPerSecond(s, 6f, SwimEffort.Sprint, 0.4f), 4);
            // Deep water stops at the cap; idle uses its own multiplier.
            Assert.Equal(2f * 2f * 0.5f, BreathMath.DrainPerSecond(s, 100f, SwimEffort.Idle, 0f), 4);
            // Negative base, zero step, cap below 1 and negative effort never make a negative or cheaper-than-surface rate.
            Assert.Equal(0f, BreathMath.DrainPerSecond(new BreathSettings(-1f, 2f, 1f, 3f, 1f, 1f, 0f), 6f, SwimEffort.Normal, 0f));
            // With a depth step of 0, the multiplier stays at the surface value of 1 instead of
            // dividing by zero.
            Assert.Equal(1f, BreathMath.DepthMultiplier(6f, 0f, 1f, 3f));
            // A cap below 1 is not applied; the result stays at 1.
            Assert.Equal(1f, BreathMath.DepthMultiplier(6f, 2f, 1f, 0.2f));
            Assert.Equal(0f, BreathMath.EffortMultiplier(SwimEffort.Sprint, -2f, 1f));
            // A skill of 5 gives the same multiplier as a full skill under a factor of 0.5, so the
            // rate is never taken below half.
            Assert.Equal(0.5f, BreathMath.SkillMultiplier(5f, 0.5f), 4);
        }

        [Fact]
        public void WarningRegenSubmersionAndSmoothing()
        {
            // (0.25 - 0.1) / 0.25 = 0.6.
            Assert.Equal(0.6f, BreathMath.WarningIntensity(0.1f, 0.25f), 4);
            Assert.Equal(0f, BreathMath.WarningIntensity(0.5f, 0.25f));
            // A threshold of 0 gives 0 rather than dividing by zero.
            Assert.Equal(0f, BreathMath.WarningIntensity(0f, 0f));
            // Empty stamina: 10 + 1 * 10 * 2 = 30 per second, times factor, effect, rate, dt.
            Assert.Equal(30f * 0.5f * 1f * 2f * 0.1f, BreathMath.HelmetRegenAmount(10f, 0f, 100f, 2f, 1f, 0.5f, 2f, 0.1f), 4);
            // A maximum stamina of 0 gives no regen.
            Assert.Equal(0f, BreathMath.HelmetRegenAmount(10f, 0f, 0f, 2f, 1f, 1f, 1f, 1f));
            Assert.Equal(0f, BreathMath.HelmetRegenAmount(10f, 0f, 100f, 2f, 1f, 1f, -1f, 1f));
            // Hysteresis: enter past 0.5, leave only above 0.2.
            Assert.False(BreathMath.UpdateSubmerged(false, 0.3f, 0.5f, 0.2f));
            Assert.True(BreathMath.UpdateSubmerged(true, 0.3f, 0.5f, 0.2f));
            Assert.False(BreathMath.UpdateSubmerged(true, 0.1f, 0.5f, 0.2f));
            // Two half-length steps land where one full step does, so the smoothing does not
            // depend on how the time is split into frames.
            float half = BreathMath.Smooth(BreathMath.Smooth(0f, 10f, 0.5f, 1f), 10f, 0.5f, 1f);
            Assert.Equal(BreathMath.Smooth(0f, 10f, 1f, 1f), half, 4);
            // A time constant of 0 jumps straight to the target.
            Assert.Equal(10f, BreathMath.Smooth(0f, 10f, 0.1f, 0f));
        }

        [Fact]
        public void DiveDepthFollowsInputAndOutOfAirForcesAscent()
        {
            var s = new DiveSettings(2f, 3f, 4f, 20f);
            // 5 + 2 * 1 = 7 when going down.
            Assert.Equal(7f, DiveMath.NextDiveDepth(5f, true, false, false, false, 1f, s, 20f), 4);
            // 5 - 3 = 2 when going up.
            Assert.Equal(2f, DiveMath.NextDiveDepth(5f, true, true, false, false, 1f, s, 20f), 4);
            // The fourth flag holds the depth at 5.
            Assert.Equal(5f, DiveMath.NextDiveDepth(5f, true, false, false, true, 1f, s, 20f), 4);
            // With the third flag, the faster rise of 4 applies: 5 - 4 = 1.
            Assert.Equal(1f, DiveMath.NextDiveDepth(5f, true, false, true, false, 1f, s, 20f), 4);
            // The last argument caps the depth, so 7 becomes 6.
            Assert.Equal(6f, DiveMath.NextDiveDepth(5f, true, false, false, false, 1f, s, 6f), 4);
            // A rise from 1 stops at 0 and never goes above the surface.
            Assert.Equal(0f, DiveMath.NextDiveDepth(1f, false, true, false, false, 1f, s, 20f), 4);
            // When the flag is set, the depth is kept 0.1 above the floor at 3.
            Assert.Equal(3.1f, DiveMath.ClampToFloor(9f, 3f, true), 4);
            Assert.Equal(9f, DiveMath.ClampToFloor(9f, 3f, false), 4);
            Assert.Equal(-2f, DiveMath.VerticalVelocity(10f, 0f, 1f, 2f), 4);
            // 30 - 10 - 1.5 - 1 = 17.5.
            Assert.Equal(17.5f, DiveMath.MaxDepth(40f, 30f, 10f, 1.5f, 1f), 4);
            // With no floor, the first value, 40, is returned.
            Assert.Equal(40f, DiveMath.MaxDepth(40f, 30f, float.NegativeInfinity, 1.5f, 1f));
            // 30 - 29.5 - 1.5 - 1 is below 0, so the result is 0.
            Assert.Equal(0f, DiveMath.MaxDepth(40f, 30f, 29.5f, 1.5f, 1f));
        }

        [Fact]
        public void DiveRewardNeedsLongDeepDiveAndRespectsCapAndCooldown()
        {
            var s = new DiveRewardSettings(0.05f, 5f, 2f, 0.5f, 30f);
            var r = new DiveReward();
            // Surfacing without having dived gives nothing.
            Assert.Equal(0f, r.Surface(s));
            r.Submerged(3f, 5f);
            Assert.Equal(0f, r.Surface(s));
            r.Submerged(20f, 1f);
            Assert.Equal(0f, r.Surface(s));
            r.Submerged(20f, 3f);
            // The result matches 20 * 0.05 = 1 held to the 0.5 cap.
            Assert.Equal(0.5f, r.Surface(s), 4);
            // Within the cooldown, and a reset does not skip it.
            r.Reset();
            r.Tick(10f);
            r.Submerged(8f, 3f);
            // Only 10 of the 30 cooldown seconds have passed.
            Assert.Equal(0f, r.Surface(s));
            r.Tick(25f);
            r.Submerged(8f, 3f);
            // After 35 s the cooldown is over, and 8 * 0.05 = 0.4 is under the cap.
            Assert.Equal(0.4f, r.Surface(s), 4);
        }
    }
}
