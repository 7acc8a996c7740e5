using UnityEngine;

namespace BrareVia
{
    // One answer to "are you busy?" so the background jobs below can ask the same question.
    internal static class Fight
    {
        /// <summary>
        /// Counts as fighting for 3 seconds after the last attack.
        /// </summary>
        internal static bool Fighting { get { return Time.time - EternalActiveAbilities.LastAttackAt < 3f; } }

        // Running, or going faster than 1.5 m/s, counts as moving.
        internal static bool Moving
        {
            get
            {
                try
                {
                    Player lp = Player.m_localPlayer;
                    // 2.25 is 1.5 squared, compared without a square root.
                    return lp != null && (lp.IsRunning() || lp.GetVelocity().sqrMagnitude > 2.25f);
                }
                catch { return false; }
            }
        }

        internal static bool Busy { get { return Fighting || Moving || EternalSkillTree.IsOpen; } }

        // For callers that must still finish their own work this frame: holds off up to cap seconds,
        // then the caller goes through with it as it always did.
        internal static bool Postpone(ref float since, float cap = 6f)
        {
            // since is -1 while not waiting. Busy from t=10 with cap 6 returns true until past
            // t=16, then false and resets.
            if (!Busy) { since = -1f; return false; }
            if (since < 0f) { since = Time.time; }
            if (Time.time - since > cap) { since = -1f; return false; }
            return true;
        }
    }
}
