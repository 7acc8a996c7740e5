// Stand-in for the game's own assemblies: SkillsDialog, the window that lists a player's skills: its background box, and a
// row for each skill, with the skill's name and its tooltip.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();

    // The box the window is drawn on, in the middle of the dialog.
    private void Awake()
    {
        UiParts.Part("Bkg", transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 700f), typeof(Image));
    }

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            string name = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant());
            GameObject element = new GameObject("SkillElement", typeof(RectTransform));
            element.transform.SetParent(transform, false);
            GameObject label = new GameObject("name", typeof(RectTransform));
            label.transform.SetParent(element.transform, false);
            label.AddComponent<Text>().text = name;
            element.AddComponent<UITooltip>().Set(name, "");
            m_elements.Add(element);
        }
    }
}
