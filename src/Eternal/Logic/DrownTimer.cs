namespace Eternal.Logic
{
    /// <summary>Clock for the drowning damage phase after the air runs out.</summary>
    public sealed class DrownTimer
    {
        public float OutOfAirSeconds { get { return _outOfAirSeconds; } }
        public void Reset() { _outOfAirSeconds = 0f; _sinceLastTick = 0f; }

        /// <summary>Advances the drowning clock by dt. Returns the HP damage a tick applies, or 0.</summary>
        public float Step(float dt, bool outOfAir, float graceSeconds, float tickSeconds, float damagePerSecond)
        {
            // Surfacing clears the clock, so a new out-of-air phase starts its grace period again.
            if (!outOfAir) { Reset(); return 0f; }

            float previousElapsed = _outOfAirSeconds;
            _outOfAirSeconds += dt;
            if (_outOfAirSeconds < graceSeconds) return 0f;

            float tickDamage = damagePerSecond * tickSeconds;
            // The first tick after grace deals damage at once instead of waiting a full tick
            // interval.
            if (previousElapsed < graceSeconds) { _sinceLastTick = 0f; return tickDamage; }

            _sinceLastTick += dt;
            // The small epsilon absorbs float drift so a tick due exactly now is not delayed a
            // frame; zero tick length disables repeats.
            if (tickSeconds > 0f && _sinceLastTick + 0.0001f >= tickSeconds)
            {
                // Subtracting rather than zeroing keeps leftover time, so tick spacing does not
                // drift with frame length.
                _sinceLastTick -= tickSeconds;
                return tickDamage;
            }

            return 0f;
        }

        private float _outOfAirSeconds;
        private float _sinceLastTick;
    }
}
