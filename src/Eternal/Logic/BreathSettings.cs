/*
 * Immutable drain tunables passed by readonly reference into BreathMath.DrainPerSecond. That
 * method multiplies the non-negative base rate by depth, effort and skill factors built from these
 * fields. Nothing is validated here; BreathMath clamps the values instead.
 */
namespace Eternal.Logic
{
    /// <summary>
    /// Tunables for the oxygen drain.
    /// </summary>
    public readonly struct BreathSettings
    {
        public readonly float BaseDrainPerSecond;

        /// <summary>
        /// A zero or negative step turns off the depth cost, so the depth factor stays 1.
        /// </summary>
        public readonly float DepthStepMeters;
        public readonly float DepthCostPerStep;
        /// <summary>
        /// A cap below 1 is treated as 1.
        /// </summary>
        public readonly float DepthMultiplierCap;

        public readonly float SprintMultiplier;
        public readonly float IdleMultiplier;
        /// <summary>
        /// Clamped to 0..1, so 0.3 at full swim skill gives a skill factor of 0.7.
        /// </summary>
        public readonly float SwimSkillMaxReduction;

        public BreathSettings(
            float baseDrainPerSecond,
            float depthStepMeters,
            float depthCostPerStep,
            float depthMultiplierCap,
            float sprintMultiplier,
            float idleMultiplier,
            float swimSkillMaxReduction)
        {
            BaseDrainPerSecond = baseDrainPerSecond;
            DepthStepMeters = depthStepMeters;
            DepthCostPerStep = depthCostPerStep;
            DepthMultiplierCap = depthMultiplierCap;
            SprintMultiplier = sprintMultiplier;
            IdleMultiplier = idleMultiplier;
            SwimSkillMaxReduction = swimSkillMaxReduction;
        }
    }
}
