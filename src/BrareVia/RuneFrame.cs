/*
 * Draws a decorative border inside a UI rect: two thin lines, a strip of rune sprites along each
 * side and a knot at each corner, all children of one stretched root. Set stores the parameters
 * and marks the frame dirty. LateUpdate watches the rect size and calls Rebuild, which replaces
 * every child using the current size. A tint, when given, replaces the default blue colours
 * through C.
 */
using UnityEngine;
using UnityEngine.UI;
namespace BrareVia
{
    // Interlace-runed lattice that hugs the panel perimeter.
    internal sealed class RuneFrame : MonoBehaviour
    {
        float _band = 20f, _inset = 8f;
        int _seed;
        /// <summary>
        /// _drawn is the size at the last rebuild, starting at (-1,-1) so the first real size
        /// counts as a change; _seen and _seenAt hold the last observed size and the unscaled time
        /// it last moved by more than half a pixel.
        /// </summary>
        Vector2 _drawn = new Vector2(-1, -1), _seen;
        float _seenAt;
        RectTransform _root;
        Color? _tint;            // null = ice-blue runes
        bool _dirty = true;

        /// <summary>
        /// Returns early only when every parameter matches and the root already exists, so the
        /// first call always marks the frame dirty.
        /// </summary>
        public void Set(float band, float inset, int seed, Color? tint = null)
        {
            if (Mathf.Approximately(band, _band) && Mathf.Approximately(inset, _inset)
                && seed == _seed && _tint == tint && _root)
                return;
            _band = band; _inset = inset; _seed = seed; _tint = tint; _dirty = true;
        }
        // Fade the blue runes to one colour.
        Color C(Color blue, float alpha) =>
            _tint.HasValue ? new Color(_tint.Value.r, _tint.Value.g, _tint.Value.b, alpha) : blue;

        void LateUpdate()
        {
            Vector2 s = ((RectTransform)transform).rect.size;
            if ((s - _seen).sqrMagnitude > 0.25f) { _seen = s; _seenAt = Time.unscaledTime; }
            // A resizing window rebuilds once it has rested, so the drag doesn't rebuild
            // fifty times; a real change (frame, theme) still lands within a frame.
            bool resizing = (s - _drawn).sqrMagnitude > 0.25f;
            // && binds before ||, so a clean frame skips when the size equals the drawn one, or
            // when it moved within 0.15 s and is under 60 px away; a drag of 5 px per frame waits
            // until it rests, a 100 px jump rebuilds at once.
            if (!_dirty && (!resizing || Time.unscaledTime - _seenAt < 0.15f && (s - _drawn).magnitude < 60f))
                return;
            // Returning before _dirty is cleared keeps the rebuild pending until both sides reach
            // 40 px.
            if (s.x < 40 || s.y < 40) return;
            _dirty = false; _drawn = s;
            Rebuild(s);
        }

        void Rebuild(Vector2 size)
        {
            if (!_root)
            {
                var go = new GameObject("RuneFrame", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                _root = (RectTransform)go.transform;
                _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
                _root.offsetMin = _root.offsetMax = Vector2.zero;
            }
            // As first sibling it draws under the panel's other UI children; Destroy is deferred,
            // so old pieces linger until frame end.
            _root.SetAsFirstSibling();
            for (int i = _root.childCount - 1; i >= 0; i--) Destroy(_root.GetChild(i).gameObject);

            float band = _band;
            float inset = _inset;
            // Lines first, beneath the runes that cross them.
            VikingStyle.Lines(_root, inset, C(new Color(0.35f, 0.62f, 1f, 0.55f), 0.75f), 1f, null);
            VikingStyle.Lines(_root, inset + band + 8f, C(new Color(0.35f, 0.62f, 1f, 0.35f), 0.5f), 1f, null);

            float mid = inset + 4f + band * 0.5f;

            // Rune runs, one strip sprite per side.
            float box = Mathf.Max(6f, band - 4f);
            Sprite probe = VikingStyle.RuneStrip(1, 0);
            // cell is one rune's width at box height, from the aspect of the count-1 strip; a
            // 32×64 sprite with box 16 gives 8.
            float cell = box * probe.rect.width / probe.rect.height;
            for (int side = 0; side < 4; side++)
            {
                // Each end keeps inset+band+14 clear for the corners, and a side shorter than two
                // cells gets no strip; width 400, inset 8, band 20 gives 316, so 39 cells of 8.
                float len = (side < 2 ? size.x : size.y) - 2f * (inset + band + 14f);
                if (len < cell * 2) continue;
                int n = Mathf.Max(1, Mathf.FloorToInt(len / cell));
                Sprite sprite = VikingStyle.RuneStrip(n, _seed + side * 5);
                var g = new GameObject("RuneBand", typeof(RectTransform), typeof(Image), typeof(Outline));
                g.transform.SetParent(_root, false);
                var img = g.GetComponent<Image>();
                img.sprite = sprite; img.raycastTarget = false;
                img.color = C(new Color(0.40f, 0.68f, 1f, 0.7f), 0.85f);
                var ol = g.GetComponent<Outline>();
                ol.effectColor = _tint.HasValue ? new Color(0, 0, 0, 0.45f) : new Color(0.15f, 0.4f, 0.9f, 0.35f);
                ol.effectDistance = new Vector2(1f, -1f);
                var rt = img.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(n * cell, box);
                // Side 0 is the top, 1 the bottom turned 180°, 2 left and 3 right turned ±90°,
                // each mid inside its edge.
                switch (side)
                {
                    case 0: rt.anchoredPosition = new Vector2(0, size.y * 0.5f - mid); break;
                    case 1: rt.anchoredPosition = new Vector2(0, -size.y * 0.5f + mid); rt.localEulerAngles = new Vector3(0, 0, 180); break;
                    case 2: rt.anchoredPosition = new Vector2(-size.x * 0.5f + mid, 0); rt.localEulerAngles = new Vector3(0, 0, 90); break;
                    default: rt.anchoredPosition = new Vector2(size.x * 0.5f - mid, 0); rt.localEulerAngles = new Vector3(0, 0, -90); break;
                }
            }

            // Four corner knots.
            Sprite knot = VikingStyle.Glyph(15);
            for (int c = 0; c < 4; c++)
            {
                var go = new GameObject("Knot", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(_root, false);
                var img = go.GetComponent<Image>();
                img.sprite = knot; img.raycastTarget = false;
                img.color = C(new Color(0.6f, 0.85f, 1f, 0.85f), 0.95f);
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(box, box);
                // Even c goes left and c below 2 goes top, so 0 to 3 are top-left, top-right,
                // bottom-left, bottom-right.
                rt.anchoredPosition = new Vector2((c % 2 == 0 ? -1 : 1) * (size.x * 0.5f - mid),
                    (c < 2 ? 1 : -1) * (size.y * 0.5f - mid));
            }
        }
    }
}
