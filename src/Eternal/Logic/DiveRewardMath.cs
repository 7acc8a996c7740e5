using System;

namespace Eternal.Logic
{
    /// <summary>Tunables for the small per-dive swimming reward.</summary>
    public readonly struct DiveRewardSettings
    {
        public readonly float SkillPerSecond;
        public readonly float MinDiveSeconds;
        public readonly float MinDiveDepth;
        public readonly float MaxSkillPerDive;
        public readonly float CooldownSeconds;

        public DiveRewardSettings(float skillPerSecond, float minDiveSeconds, float minDiveDepth, float maxSkillPerDive, float cooldownSeconds)
        {
            SkillPerSecond = skillPerSecond;
            MinDiveSeconds = minDiveSeconds;
            MinDiveDepth = minDiveDepth;
            MaxSkillPerDive = maxSkillPerDive;
            CooldownSeconds = cooldownSeconds;
        }
    }

    /// <summary>
    /// Tracks a dive and decides when it earns swimming XP, capped per dive and
    /// gated by a cooldown. No Unity: the skill itself is raised by the caller.
    /// </summary>
    public sealed class DiveReward
    {
        private bool _diving;
        private float _diveSeconds;
        private float _maxDepth;
        /// <summary>
        /// MaxValue means no reward yet, so the first qualifying dive passes the cooldown check.
        /// </summary>
        private float _sinceLastReward = float.MaxValue;

        public bool Diving { get { return _diving; } }
        public float DiveSeconds { get { return _diveSeconds; } }
        public float MaxDepth { get { return _maxDepth; } }

        /// <summary>
        /// Cooldown time runs only after a first reward; the guard also stops the sentinel from
        /// changing.
        /// </summary>
        public void Tick(float dt) { if (_sinceLastReward < float.MaxValue) _sinceLastReward += dt; }

        /// <summary>Reports the player is submerged. Starts and accrues a dive.</summary>
        public void Submerged(float dt, float depthMeters)
        {
            // First submerged tick of a dive starts its counters from zero.
            if (!_diving) { _diving = true; _diveSeconds = 0f; _maxDepth = 0f; }
            _diveSeconds += dt;
            _maxDepth = Math.Max(_maxDepth, depthMeters);
        }

        /// <summary>
        /// Reports the player surfaced. Ends the dive and returns the XP to award, capped per
        /// dive and gated by the cooldown. Always 0 when the dive was too short or shallow.
        /// </summary>
        public float Surface(in DiveRewardSettings settings)
        {
            if (!_diving) return 0f;
            // The dive ends here even when no reward is paid, so the next submersion starts a new
            // dive.
            _diving = false;
            if (_diveSeconds < settings.MinDiveSeconds || _maxDepth < settings.MinDiveDepth || _sinceLastReward < settings.CooldownSeconds)
            {
                return 0f;
            }

            // E.g. 20 s at 0.05 per second with a cap of 0.5 gives min(1.0, 0.5) = 0.5.
            float skill = Math.Min(_diveSeconds * Math.Max(0f, settings.SkillPerSecond), Math.Max(0f, settings.MaxSkillPerDive));
            // Cooldown restarts only when something was actually awarded.
            if (skill > 0f) _sinceLastReward = 0f;
            return skill;
        }

        /// <summary>
        /// Cooldown timer is kept, so a reset cannot be used to skip it.
        /// </summary>
        public void Reset() { _diving = false; _diveSeconds = 0f; _maxDepth = 0f; }
    }
}
