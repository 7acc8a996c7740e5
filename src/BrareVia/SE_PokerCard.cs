using UnityEngine;

namespace BrareVia {
    // A status effect that scales the damage of the wearer's attacks.
    internal sealed class SE_PokerCard : SE_Stats {
        internal float DamageMult = 1f;

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) {
            base.ModifyAttack(skill, ref hitData);
            // Base modifiers run first. A multiplier of exactly 1 would change nothing, so the
            // call is skipped.
            if (DamageMult != 1f && hitData != null)
                hitData.ApplyModifier(DamageMult);
        }
    }
}
