/*
 * Expands and fades a flat ring around a center point over 0.58 seconds, then destroys its own
 * GameObject; Update does nothing until Initialize supplies the LineRenderer.
 */
using UnityEngine;

internal sealed class ExecutionerShockwaveMotion : MonoBehaviour
{
    private LineRenderer _line;
    private Vector3 _center;
    private float _startedAt;
    private const float Duration = 0.58f;

    internal void Initialize(LineRenderer line, Vector3 center)
    {
        _line = line;
        _center = center;
        _startedAt = Time.time;
        UpdateRing(0.15f, 1f);
    }

    private void Update()
    {
        if (_line == null) return;

        // Example: 0.29 seconds in gives t 0.5, so radius 1.625 and alpha 0.5.
        float t = Mathf.Clamp01((Time.time - _startedAt) / Duration);
        float radius = Mathf.Lerp(0.15f, 3.10f, t);
        UpdateRing(radius, 1f - t);
        if (t >= 1f) Destroy(gameObject);
    }

    private void UpdateRing(float radius, float alpha)
    {
        if (_line == null) return;
        for (int i = 0; i < _line.positionCount; i++)
        {
            // Dividing by positionCount minus one puts the last point a full turn round, on top of
            // the first, which closes the ring.
            float angle = (float)i / (_line.positionCount - 1) * Mathf.PI * 2f;
            _line.SetPosition(i, _center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
        }
        var c = _line.startColor;
        c.a = alpha;
        _line.startColor = c;
        c = _line.endColor;
        // End alpha stays at 5% of the start alpha, so the ring also fades along its length.
        c.a = alpha * 0.05f;
        _line.endColor = c;
    }
}
