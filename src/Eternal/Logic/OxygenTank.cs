using System;

namespace Eternal.Logic
{
    /// <summary>
    /// Single breath reserve (0..100). Diving drains it over real seconds;
    /// the eternal helmet pins it to the maximum instead.
    /// </summary>
    public sealed class OxygenTank
    {
        public const float Max = 100f;

        public float Value { get; private set; } = Max;

        public bool Empty { get { return Value <= 0f; } }
        /// <summary>
        /// 0..1, since Value stays between 0 and Max.
        /// </summary>
        public float Fraction { get { return Value / Max; } }

        public void Fill()
        {
            Value = Max;
        }

        /// <summary>
        /// Advances the tank by one game tick of dt seconds. No Unity dependency:
        /// the caller supplies the drain and refill rates, so this stays testable.
        /// </summary>
        public void Step(float dt, bool submerged, bool helmet, float drainPerSecond, float refillPerSecond)
        {
            if (helmet)
            {
                // Helmet overrides drain and refill, keeping the reserve full even underwater.
                Value = Max;
                return;
            }

            // Negative rates count as 0, so submersion never fills and surfacing never drains.
            Value = submerged
                ? Math.Max(0f, Value - Math.Max(0f, drainPerSecond) * dt)
                : Math.Min(Max, Value + Math.Max(0f, refillPerSecond) * dt);
        }
    }
}
