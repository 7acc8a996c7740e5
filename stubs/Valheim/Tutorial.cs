// Stand-in for the game's own assemblies: Tutorial, the raven's tutorial texts.
using System.Collections.Generic;
using UnityEngine;

public class Tutorial : MonoBehaviour
{
    public class TutorialText
    {
        public string m_name;
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static Tutorial instance;

    public List<TutorialText> m_texts = new List<TutorialText>();

    private void Awake()
    {
        instance = this;
    }
}
