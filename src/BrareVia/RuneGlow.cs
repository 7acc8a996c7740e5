using UnityEngine;

namespace BrareVia
{
    // RuneGlow -- the glow of the runes round a Stone of Sveigoir's doorway. They burn low, flare
    // up over a touch of the doorway and die back down after it.
    internal sealed class RuneGlow : MonoBehaviour
    {
        private const float Idle = 0.35f, FadeSeconds = 1.5f;
        [SerializeField] private Light _light;
        [SerializeField] private Material _mat;
        [SerializeField] private TextMesh _word;
        [SerializeField] private Color _colour;
        private float _start = -100f, _end = -100f;

        internal void Init(Light light, Material mat, TextMesh word, Color colour)
        {
            _light = light; _mat = mat; _word = word; _colour = colour;
            Show(Idle);
        }

        /// <summary>Flares up over the given seconds, then fades back.</summary>
        internal void Touch(float seconds)
        {
            _start = Time.time;
            _end = Time.time + Mathf.Max(0.1f, seconds);
        }

        private void Update()
        {
            float now = Time.time;
            if (now > _end + FadeSeconds) return;
            float k = now < _end ? Mathf.InverseLerp(_start, _end, now) : 1f - (now - _end) / FadeSeconds;
            Show(Mathf.Lerp(Idle, 1f, Mathf.Clamp01(k)));
        }

        private void Show(float k)
        {
            if (_light != null) _light.intensity = 3f * k;
            Color c = _colour * Mathf.Lerp(0.4f, 1.6f, k);
            c.a = 1f;
            if (_mat != null) _mat.color = c;
            if (_word != null) _word.color = c;
        }
    }
}
