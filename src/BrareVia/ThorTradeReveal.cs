using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Hides a new store panel until its entries are finished. The rows are
    // bound over several frames, so the wait watches the surface: the
    // panel's hierarchy fingerprint -- child counts, active state, position
    // and size of every element below it -- must hold still for eight
    // frames, after at least twelve have passed, with the tabs shown and
    // the preview read (or 45 frames gone). A panel that never settles is
    // revealed after 120 frames. The group is also restored when the store
    // closes.
    internal sealed class ThorTradeReveal : MonoBehaviour
    {
        CanvasGroup _group;
        float _oldAlpha;
        bool _oldInteractable;
        bool _oldBlocks;
        int _lastFingerprint;
        int _stableFrames;
        int _frames;
        bool _active;

        // Set when the player touches the PoV preview; cleared when a new
        // wait starts. While the preview is present the reveal waits for it
        // (or for 45 frames).
        internal static bool PovTouched;
        // True while a panel is still hidden. Static: one store window is
        // open at a time.
        internal static bool Waiting;

        internal static void Begin(GameObject root)
        {
            if (root == null) return;
            ThorTradeReveal reveal = root.GetComponent<ThorTradeReveal>();
            if (reveal == null) reveal = root.AddComponent<ThorTradeReveal>();
            reveal.StartWaiting();
        }

        void StartWaiting()
        {
            if (_group == null) _group = GetComponent<CanvasGroup>();
            if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            // After a hidden reopen the group is already zeroed: restore to
            // fully visible and interactive then.
            _oldAlpha = _group.alpha > 0.01f ? _group.alpha : 1f;
            // When the group was already zeroed, interactable and raycast blocking are restored as
            // on, whatever they were.
            _oldInteractable = _group.alpha <= 0.01f || _group.interactable;
            _oldBlocks = _group.alpha <= 0.01f || _group.blocksRaycasts;
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            // Taking the first frame's fingerprint as a change means the stable count starts from
            // zero.
            _lastFingerprint = int.MinValue;
            _stableFrames = 0;
            _frames = 0;
            PovTouched = false;
            _active = true;
            Waiting = true;
        }

        void LateUpdate()
        {
            if (!_active) return;
            _frames++;
            // Keep the group down every frame while waiting, in case the
            // game changed it.
            if (_group != null) { _group.alpha = 0f; _group.interactable = false; _group.blocksRaycasts = false; }
            int fingerprint = Fingerprint(transform, 0);
            if (fingerprint == _lastFingerprint) _stableFrames++;
            else { _lastFingerprint = fingerprint; _stableFrames = 0; }
            bool previewUp = ThorStoreTabsUI.Shown != null;
            // Without the PoV add-on there is nothing to read; with it, wait
            // for the touch or 45 frames.
            bool readTouch = !PovBridge.Present || PovTouched || _frames >= 45;
            // The earliest reveal is frame 12: the fingerprint must be unchanged for 8 frames, so
            // it must have held since frame 4.
            if ((_stableFrames >= 8 && _frames >= 12 && previewUp && readTouch) || _frames >= 120) Restore();
        }

        // A hash of the hierarchy's layout, up to twelve levels deep.
        static int Fingerprint(Transform root, int depth)
        {
            // Levels below twelve add nothing, so changes that deep never delay the reveal.
            if (root == null || depth > 12) return 0;
            int sum = root.childCount * 397 + (root.gameObject.activeInHierarchy ? 1 : 0);
            RectTransform rt = root as RectTransform;
            if (rt != null)
            {
                // Positions and sizes count to a tenth of a unit, so drift smaller than that does
                // not reset the count.
                Vector2 p = rt.anchoredPosition, s = rt.rect.size;
                sum = sum * 31 + Mathf.RoundToInt(p.x * 10f);
                sum = sum * 31 + Mathf.RoundToInt(p.y * 10f);
                sum = sum * 31 + Mathf.RoundToInt(s.x * 10f);
                sum = sum * 31 + Mathf.RoundToInt(s.y * 10f);
            }
            for (int i = 0; i < root.childCount; i++) sum = sum * 31 + Fingerprint(root.GetChild(i), depth + 1);
            return sum;
        }

        void Restore()
        {
            _active = false;
            Waiting = false;
            if (_group != null)
            {
                _group.alpha = _oldAlpha;
                _group.interactable = _oldInteractable;
                _group.blocksRaycasts = _oldBlocks;
            }
        }

        // A re-enabled panel is re-zeroed while its wait is running.
        void OnEnable() { if (_active && _group != null) _group.alpha = 0f; }
        /// <summary>
        /// A panel disabled while the store is closed is restored, so it does not reopen
        /// transparent with its wait abandoned.
        /// </summary>
        void OnDisable() { if (_active && !StoreGui.IsVisible()) Restore(); }

        /// <summary>
        /// The flag is static, so a destroyed panel must clear it or Waiting would stay set.
        /// </summary>
        void OnDestroy() { Waiting = false; }
    }
}
