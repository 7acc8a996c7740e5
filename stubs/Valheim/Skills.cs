// Stand-in for the game's own assemblies: Skills, a character's skill levels by type. Levels rise as use raises them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Swim,
        All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill)) return skill;
        skill = new Skill(new SkillDef { m_skill = skillType });
        m_skillData[skillType] = skill;
        return skill;
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        return GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    // A roll for what the skill gives this time: between half and all, surer the higher the skill.
    public float GetRandomSkillFactor(SkillType skillType)
    {
        return UnityEngine.Random.Range(0.5f + 0.5f * GetSkillFactor(skillType), 1f);
    }

    // Use gathers in the accumulator; each level takes one more than the level before, up to 100.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        skill.m_accumulator += factor;
        while (skill.m_level < 100f && skill.m_accumulator >= skill.m_level + 1f)
        {
            skill.m_accumulator -= skill.m_level + 1f;
            skill.m_level += 1f;
        }
    }
}
