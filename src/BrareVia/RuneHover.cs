/*
 * Eases a hover level _t between 0 and 1 while the pointer is over the object and recolours runes,
 * their outlines, a border and a label from it. Pointer events only flip _over; Update moves _t
 * and calls Paint.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    // Cursor over a tile: the runes glow and the border ignites, with a soft pulse.
    internal sealed class RuneHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Image[] Runes;
        public Outline Border;
        public Text Label;
        public Color Idle = VikingStyle.RuneIdle, Lit = VikingStyle.RuneLit;
        public Color EdgeIdle = VikingStyle.BorderIdle, LabelLit = new Color(0.8f, 0.95f, 1f);
        public Color Glow = new Color(0.3f, 0.75f, 1f, 1f);   // blue glow
        public Color EdgeLit = VikingStyle.BorderLit;
        bool _over;
        float _t;

        public void OnPointerEnter(PointerEventData e) { _over = true; }
        public void OnPointerExit(PointerEventData e) { _over = false; }
        /// <summary>
        /// Painting at once puts a tile disabled while hovered back to idle colours, since Update
        /// will not run for it.
        /// </summary>
        void OnDisable() { _over = false; _t = 0; Paint(); }

        void Update()
        {
            float target = _over ? 1f : 0f;
            // While hovered it keeps painting even at full level so the pulse keeps moving.
            if (!_over && _t <= 0f) return;                 // nothing to ease
            // At 8 per unscaled second a full fade takes 0.125 s, also while time is paused.
            _t = Mathf.MoveTowards(_t, target, Time.unscaledDeltaTime * 8f);
            Paint();
        }

        void Paint()
        {
            // The pulse swings between 0.7 and 1.0 and scales _t, so lit runes waver between 70%
            // and 100% of the way to Lit.
            float pulse = _over ? 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f) : 1f;
            if (Runes != null)
                foreach (var img in Runes)
                {
                    if (img == null) continue;
                    img.color = Color.Lerp(Idle, Lit, _t * pulse);
                    var o = img.GetComponent<Outline>();
                    if (o != null) o.effectColor = new Color(Glow.r, Glow.g, Glow.b, 0.6f * _t);
                }
            if (Border != null)
            {
                Border.effectColor = Color.Lerp(EdgeIdle, EdgeLit, _t);
                Border.effectDistance = Vector2.Lerp(new Vector2(1.5f, -1.5f), new Vector2(3.5f, -3.5f), _t);
            }
            if (Label != null) Label.color = Color.Lerp(LabelIdle, LabelLit, _t);
        }
        public Color LabelIdle;
    }
}
