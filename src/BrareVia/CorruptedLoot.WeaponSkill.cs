using System.Linq;

namespace BrareVia
{
    internal static partial class CorruptedLoot
    {
        /// <summary>
        /// With no weapon in hand: the weapon skill the player has raised furthest, among the
        /// skills of the weapons this world can make. Swords when nothing is known yet.
        /// </summary>
        private static Skills.SkillType BestWeaponSkill(Player p)
        {
            Skills.SkillType best = Skills.SkillType.Swords;
            float bestLevel = -1f;
            if (p == null) return best;
            foreach (Skills.SkillType s in Catalog()
                .Where(i => IsWeapon(i.m_itemData.m_shared.m_itemType))
                .Select(i => i.m_itemData.m_shared.m_skillType)
                .Where(s => s != Skills.SkillType.Unarmed).Distinct())
            {
                float level = p.GetSkillLevel(s);
                if (level > bestLevel) { bestLevel = level; best = s; }
            }
            return best;
        }
    }
}
