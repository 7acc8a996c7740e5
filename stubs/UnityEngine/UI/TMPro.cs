// Stand-in for TextMeshPro (TMPro), which the files reach only by name through reflection: a text graphic with its text and
// overflow mode. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TextOverflowModes m_overflowMode;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected override void Awake() { base.Awake(); }
    }
}
