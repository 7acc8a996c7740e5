/*
 * Gives the game's inventory, chest and crafting panels, the windows beside them, its menus,
 * settings, pop-ups and start-screen dialogs, and registered mod windows the chosen window skin
 * and opacity. Each background Image gets a new sprite, type, material and colour, and its
 * original is kept in _original so it can be put back. Tick runs the sweeps at most twice a
 * second, and at once when the inventory opens. EndOfFrame handles the tooltip and pop-up every
 * frame, and re-runs the menu sweeps for one second after a signature of open menu windows
 * changes. Windows are found through reflected fields, name patterns and the largest window-like
 * Image under a root, then kept in shared sets (_otherPanels, _equipPanels, _menuWindows) that
 * later passes tint again; rune rings live in _rings as RingFollower holders. Init must bind the
 * settings before Tick or any look method runs, because those read the entries without null
 * checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace BrareVia
{
    /// <summary>Look of the game's and the mod's windows in one place: the inventory, chests,
    /// crafting, the windows beside them, the game's menus, settings, pop-ups and start screen
    /// dialogs get the window skin (a skin picture, a brown panel or the game's own panel) at the
    /// chosen opacity, tabs and buttons are dressed to match, and the look is taken back when a
    /// setting turns it off.</summary>
    internal static class InventoryLook
    {
        /// <summary>
        /// Window-type switches bound in the side file. InventoryPart passes Chests and Crafting to
        /// Apply as the on flag. Others gates the whole sweep of neighbouring windows. EquipRing,
        /// together with PovBridge.Present, decides whether equipment windows are searched and
        /// whether the player panel keeps its colour.
        /// </summary>
        internal static ConfigEntry<bool> Chests, Crafting, Others, EquipRing;
        /// <summary>
        /// Colour strings parsed with ColorUtility.TryParseHtmlString each time they are read. A
        /// value that fails to parse falls back to a fixed colour in RingColour, CarveColour and
        /// PanelColour, so a mistyped entry never throws. SkinCol replaces PanelCol only while the
        /// skin is Colour.
        /// </summary>
        internal static ConfigEntry<string> RingCol, CarveCol, PanelCol, SkinCol;
        /// <summary>
        /// Read only through Opacity, which clamps it to 0-1 and uses DefaultOpacity while the
        /// entry is unbound. Changing it zeroes the pass timers, so every window is tinted again on
        /// the next Tick.
        /// </summary>
        internal static ConfigEntry<float> WindowOpacity;
        /// <summary>
        /// Both the WindowOpacity entry's default and the value Opacity returns while that entry is
        /// unbound.
        /// </summary>
        internal const float DefaultOpacity = 0.750f;

        /// <summary>Brown panels on or off; kept in step with WindowSkin (off with skin Game).</summary>
        internal static ConfigEntry<bool> Brown;
        /// <summary>The ring round XPortal's window.</summary>
        internal static ConfigEntry<bool> XPortalRing;
        /// <summary>The master switch of every window's border.</summary>
        internal static ConfigEntry<bool> Borders;
        /// <summary>The ring round the game's quit and log-out dialogs.</summary>
        internal static ConfigEntry<bool> QuitRing;
        /// <summary>The ring and the brown inside for the main menu's windows.</summary>
        internal static ConfigEntry<bool> MenuRing;
        /// <summary>Fade the windows behind the compendium, skills, trophies or achievements.</summary>
        internal static ConfigEntry<bool> FadeBehind;
        /// <summary>
        /// The CanvasGroup alpha Fade gives the windows behind an open inventory dialog; it is
        /// clamped to 0-1 when applied.
        /// </summary>
        internal static ConfigEntry<float> FadeAlpha;
        /// <summary>
        /// Drives every look test. "Game" makes GameLook true and "Colour" makes ColourLook true.
        /// "Plain" and "Colour" make SkinSprite null, and any other value is passed to Skins.Get.
        /// The handlers set up in Init keep it in step with Brown.
        /// </summary>
        internal static ConfigEntry<string> WindowSkin;
        /// <summary>
        /// Multiplies the skin picture's colour in LeatherTint; white leaves the picture as drawn,
        /// and an unparsable value also falls back to white.
        /// </summary>
        internal static ConfigEntry<string> LeatherShade;
        /// <summary>
        /// Read through TornLevel: Off gives 0, Subtle 1, Torn 2, and any other text counts as 0.
        /// </summary>
        internal static ConfigEntry<string> TornEdges;

        /// <summary>
        /// Serves both as a width and as a time. It is the carved frame's band width given to
        /// VikingStyle.AddFrame, the tab re-dress interval in seconds after some tabs were dressed,
        /// and the back-off in seconds after InventoryPart throws.
        /// </summary>
        private const float Band = 10f;
        private const float Inset = 3f;
        /// <summary>
        /// Name of every ring holder GameObject. The window searches skip an Image whose parent has
        /// this name, so a ring's own pictures are never taken for a window.
        /// </summary>
        private const string HolderName = "EDRuneRing";

        /// <summary>
        /// How an Image looked before the look changed it. It is filled once per Image on the first
        /// change and copied back when the look is taken off, so later tinting never overwrites it.
        /// </summary>
        private sealed class Orig { public Color Color; public Sprite Sprite; public Material Material; public Image.Type Type; }
        /// <summary>
        /// Originals of the backgrounds changed by TintBackground. An entry exists from the first
        /// skin or Game-look tint until the background is restored. GameWood also reads it to
        /// recover the game's own panel picture after the player panel was reskinned.
        /// </summary>
        private static readonly Dictionary<Image, Orig> _original = new Dictionary<Image, Orig>();

        /// <summary>
        /// Marker left on a transform that RaiseOver moved above another branch. A ring sorting
        /// itself behind its Home's children stops below any child that carries this marker, so
        /// raised tabs keep drawing over the ring.
        /// </summary>
        internal sealed class TabAbove : MonoBehaviour { }

        /// <summary>
        /// Sits on a ring holder and keeps it sized and placed round Target every frame. The
        /// costlier decisions (the holder's parent and its sibling slot) run at most four times a
        /// second and are cached in the fields ending in C. Once Target is destroyed the component
        /// destroys its own GameObject, which leaves a key in _rings that compares equal to null
        /// and that the other loops skip.
        /// </summary>
        internal sealed class RingFollower : MonoBehaviour
        {
            /// <summary>
            /// The panel the ring surrounds; once it is destroyed, the holder destroys itself in
            /// its next LateUpdate.
            /// </summary>
            public RectTransform Target;
            /// <summary>
            /// The child holding the ring's pictures. It is toggled with SetActive instead of the
            /// holder, so the holder keeps its component running while hidden.
            /// </summary>
            public GameObject Content;
            /// <summary>
            /// Border width in Target's own layout units; LateUpdate scales it by Target's drawn
            /// scale and adds it on each side.
            /// </summary>
            public float Ring;
            /// <summary>
            /// True for a ring that must sit as the sibling directly before its Target under the
            /// same parent. It turns off the seam, inside and branch placements entirely.
            /// </summary>
            public bool JustBehind;
            /// <summary>
            /// The parent the holder returns to unless it is moved inside its Target.
            /// DialogBackgrounds re-homes a dialog's ring to the dialog root.
            /// </summary>
            public Transform Home;
            /// <summary>
            /// Set by Apply from its on flag; false hides the ring's content without destroying the
            /// holder.
            /// </summary>
            public bool On = true;
            /// <summary>A tab inside the ringed window was raised over the ring.</summary>
            public bool PartsInside;
            /// <summary>
            /// Tri-state caches: -1 not yet decided, 0 no, 1 yes. Each is worked out once in the
            /// follower's life, so a later change of Target's parent or masks is not noticed.
            /// </summary>
            private int _own = -1, _beside = -1;
            /// <summary>
            /// Unscaled time at which the next placement decision runs, 0.25 s after the previous
            /// one.
            /// </summary>
            private float _nextCalc;
            /// <summary>
            /// Placement results from the last decision frame, reused by the frames in between.
            /// </summary>
            private bool _seamC, _insideC;
            private Transform _branchC, _hostC;
            /// <summary>
            /// Corner buffers reused by GetWorldCorners, so LateUpdate and SeamAbove allocate
            /// nothing per frame.
            /// </summary>
            private readonly Vector3[] _c = new Vector3[4];
            private readonly Vector3[] _sc = new Vector3[4];
            private readonly Vector3[] _so = new Vector3[4];

            /// <summary>
            /// True only when Target is one of the inventory's player, chest or crafting panels and
            /// carries no Mask or RectMask2D; only then may the ring live inside the panel. The
            /// answer is cached in _own after the first call, so if the inventory instance is
            /// missing at that moment, the follower answers false for good.
            /// </summary>
            private bool OwnPanel()
            {
                if (_own < 0)
                {
                    InventoryGui a = InventoryGui.instance;
                    bool ok = a != null && (Target == a.m_player || Target == a.m_container || Target == a.m_crafting);
                    if (ok && (Target.GetComponent<Mask>() != null || Target.GetComponent<RectMask2D>() != null))
                        ok = false; // masks clip the outline
                    _own = ok ? 1 : 0;
                }
                return _own == 1;
            }
            /// <summary>
            /// Whether the holder could stand beside Target under Target's own parent. That parent
            /// must exist, differ from Home, and carry no Canvas, Mask or RectMask2D. The result is
            /// cached in _beside in the same way as OwnPanel.
            /// </summary>
            private bool CanSitBeside()
            {
                if (_beside < 0)
                {
                    Transform p = Target.parent;
                    bool ok = p != null && p != Home && p.GetComponent<Canvas>() == null
                        && p.GetComponent<Mask>() == null && p.GetComponent<RectMask2D>() == null;
                    _beside = ok ? 1 : 0;
                }
                return _beside == 1;
            }
            /// <summary>Another ringed window stands right above the crafting panel's top edge.</summary>
            private bool SeamAbove()
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || Target != gui.m_crafting) return false;
                Target.GetWorldCorners(_sc);
                // World size per layout unit, so the ring band can be compared in world space. A
                // crafting panel 400 units wide drawn 800 world units wide gives scale 2, and a
                // 26-unit ring becomes a 52-unit band. A rect of almost zero width uses scale 1.
                float scale = Target.rect.width > 0.01f ? Mathf.Abs(_sc[2].x - _sc[0].x) / Target.rect.width : 1f;
                float band = Ring * scale;
                // Looks for any other switched-on ring whose active target stands above the
                // crafting panel. That target's bottom edge must be within one band of the
                // crafting panel's top edge, and the two must overlap sideways.
                foreach (KeyValuePair<RectTransform, RingFollower> kv in _rings)
                {
                    RectTransform o = kv.Key;
                    if (o == null || o == Target || kv.Value == null || kv.Value == this || !kv.Value.On || !o.gameObject.activeInHierarchy) continue;
                    o.GetWorldCorners(_so);
                    // Index 1 is the top-left corner in both buffers; a window whose top is not
                    // above the crafting panel's top cannot be the window above.
                    if (_so[1].y <= _sc[1].y) continue;
                    // Gap between the other window's bottom and the crafting panel's top. Both
                    // signs count, so a slight overlap is a seam as well as a slight gap. With a
                    // band of 52, a gap of 40 or -40 counts and 60 does not.
                    float gap = _so[0].y - _sc[1].y;
                    if (gap > band || gap < -band) continue;
                    // Sideways overlap: the other window's left edge lies left of the crafting
                    // panel's right edge, and its right edge lies right of the crafting panel's
                    // left edge.
                    if (_so[0].x < _sc[2].x && _so[2].x > _sc[0].x) return true;
                }
                return false;
            }

            /// <summary>
            /// Runs every frame after layout. It shows or hides the content, refreshes the
            /// placement decisions when their time has come, re-fits position and size, and fixes
            /// the sibling order only on decision frames.
            /// </summary>
            private void LateUpdate()
            {
                if (Target == null) { UnityEngine.Object.Destroy(gameObject); return; }
                // The ring is hidden while switched off, while the Borders master setting is off,
                // or while the target is inactive; an unbound Borders counts as on.
                bool show = On && (Borders == null || Borders.Value) && Target.gameObject.activeInHierarchy;
                if (Content.activeSelf != show) Content.SetActive(show);
                // A hidden ring skips all placement work and catches up on the first frame it
                // shows again.
                if (!show) return;
                RectTransform rt = (RectTransform)transform;
                // holder calculations only a few times a second
                bool calc = Time.unscaledTime >= _nextCalc;
                if (calc)
                {
                    _nextCalc = Time.unscaledTime + 0.25f;
                    // The decisions are exclusive, in this order: a seam above the crafting panel
                    // wins, then living inside the panel (needs a skin picture and OwnPanel), then
                    // the branch placement. JustBehind rings take none of them.
                    _seamC = !JustBehind && SeamAbove();
                    _insideC = InventoryLook.LeatherOn && !JustBehind && !_seamC && OwnPanel();
                    _hostC = null;
                    if (_insideC)
                    {
                        // Inside placement hosts the holder in the panel's background child, tried
                        // as Bkg, bkg, then Background. It falls back to the panel itself when
                        // that child is missing or is not a RectTransform.
                        Transform bg = Target.Find("Bkg") ?? Target.Find("bkg") ?? Target.Find("Background");
                        _hostC = bg != null && bg is RectTransform ? bg : Target;
                    }
                    // the child of Home that holds the target
                    _branchC = null;
                    // The branch is looked for only when a skin picture is on and neither seam nor
                    // inside applies. It stays null when Target is not below Home, which then
                    // leads to the behind placement.
                    if (InventoryLook.LeatherOn && !JustBehind && !_insideC && !_seamC && Home != null)
                    {
                        for (Transform t = Target; t != null; t = t.parent)
                            if (t.parent == Home) { _branchC = t; break; }
                    }
                }
                bool seam = _seamC, inside = _insideC;
                Transform branch = _branchC;
                bool branched = branch != null;
                // Behind means the ring is not JustBehind and has either a seam, or a skin picture
                // with no inside or branch placement. A ring with no skin picture and no seam
                // falls through to the bottom-slot ordering further down.
                bool behind = !JustBehind && (seam || (InventoryLook.LeatherOn && !inside && !branched));
                // The wanted parent is Home, or the background host (or Target) when inside.
                // Reparenting keeps local values because the position and size are rewritten just
                // below anyway.
                Transform want = Home;
                if (inside) want = _hostC != null ? _hostC : Target;
                if (want != null && transform.parent != want)
                {
                    transform.SetParent(want, false);
                    // A holder just moved to Target or Home starts as the first child; the
                    // decision frame below moves it if its placement needs another slot.
                    if (want == Target) transform.SetAsFirstSibling();
                    else if (want == Home) transform.SetAsFirstSibling();
                }
                Transform p2 = transform.parent;
                // Target's bottom-left and top-right corners, brought into the holder parent's
                // space, give the target's size and centre there, whatever scaling lies between.
                Target.GetWorldCorners(_c);
                Vector3 ln = p2.InverseTransformPoint(_c[0]);
                Vector3 lx = p2.InverseTransformPoint(_c[2]);
                Vector2 size = new Vector2(Mathf.Abs(lx.x - ln.x), Mathf.Abs(lx.y - ln.y));
                // Worked example: corners at (-200,-150) and (200,150) give a size of 400x300. A
                // rect width of 400 gives scale 1, so with Ring 26 the holder becomes 452x352,
                // centred at (0,0) and 26 units larger on every side.
                float scale = Target.rect.width > 0.01f ? size.x / Target.rect.width : 1f;
                Vector3 mid = new Vector3((ln.x + lx.x) * 0.5f, (ln.y + lx.y) * 0.5f, 0f);
                Vector2 wantSize = size + Vector2.one * (Ring * scale * 2f);
                // Position and size are written only when off by more than 0.1 units (squared
                // 0.01), so a still window does not dirty the layout every frame.
                if ((transform.localPosition - mid).sqrMagnitude > 0.01f) transform.localPosition = mid;
                if ((rt.sizeDelta - wantSize).sqrMagnitude > 0.01f) rt.sizeDelta = wantSize;
                if (!calc) return;
                // sibling order: calc frames only
                if (inside)
                {
                    // inside the window's own container: below its runes and tabs
                    if (p2 == Target && transform.GetSiblingIndex() != 0) transform.SetAsFirstSibling();
                }
                else if (branched)
                {
                    // keep the holder just before the branch
                    int bi = branch.GetSiblingIndex(), me = transform.GetSiblingIndex();
                    // Holder after the branch: taking the branch's index pushes the branch up one,
                    // which leaves the holder directly before it. For example, branch 2 and holder
                    // 5 become holder 2 and branch 3.
                    if (me > bi) transform.SetSiblingIndex(bi);
                    else
                    {
                        // Holder already before the branch: it stays put if only other rings stand
                        // between. Otherwise it moves to bi-1, which after its own removal is the
                        // slot right before the branch.
                        bool alone = true;
                        for (int j = me + 1; j < bi; j++)
                            if (p2.GetChild(j).GetComponent<RingFollower>() == null) { alone = false; break; }
                        if (!alone) transform.SetSiblingIndex(bi - 1);
                    }
                }
                else if (behind)
                {
                    // above every other child except rings and raised tabs
                    int me = transform.GetSiblingIndex();
                    // Finds the last child that is neither a ring nor a raised tab. Moving the
                    // holder to that index puts it right after that child, because removing the
                    // holder first shifts the child down one; rings and TabAbove children may stay
                    // above it.
                    int last = -1;
                    for (int i = 0; i < p2.childCount; i++)
                    {
                        Transform ch = p2.GetChild(i);
                        if (ch != transform && ch.GetComponent<RingFollower>() == null
                            && ch.GetComponent<TabAbove>() == null) last = i;
                    }
                    if (me < last) transform.SetSiblingIndex(last);
                }
                else if (JustBehind && Target.parent == p2)
                {
                    // just behind its own panel
                    int pi = Target.GetSiblingIndex() - 1;
                    // If the holder sits after Target, taking Target's index places it directly
                    // before Target; otherwise it goes to Target's index minus one. Each
                    // correction returns, leaving any further adjustment to the next decision
                    // frame.
                    if (transform.GetSiblingIndex() > Target.GetSiblingIndex()) { transform.SetSiblingIndex(Target.GetSiblingIndex()); return; }
                    if (pi >= 0 && transform.GetSiblingIndex() != pi) { transform.SetSiblingIndex(pi); return; }
                }
                else if (!JustBehind && transform.GetSiblingIndex() != 0)
                {
                    // anything other than rings before it: back to the bottom
                    bool alone = true;
                    // The holder stays where it is while only rings precede it; any other child
                    // before it sends it back to the first slot.
                    for (int i = 0; i < transform.GetSiblingIndex(); i++)
                        if (p2.GetChild(i).GetComponent<RingFollower>() == null) { alone = false; break; }
                    if (!alone) transform.SetAsFirstSibling();
                }
            }
        }

        /// <summary>Keeps a mod window's background in the current window skin.</summary>
        internal sealed class FollowBrown : MonoBehaviour
        {
            /// <summary>
            /// Cached Image of this object, looked up again for as long as it is missing.
            /// </summary>
            private Image _img;
            private float _nextRefresh;

            /// <summary>
            /// Refreshes at most ten times a second and picks one of three looks. SkinActive gives
            /// the skin picture or torn panel; skin Game gives the game's wood panel at the window
            /// opacity; otherwise the plain panel colour. Skin Game with no wood panel found yet
            /// falls through to the plain colour.
            /// </summary>
            private void LateUpdate()
            {
                if (Time.unscaledTime < _nextRefresh) return;
                _nextRefresh = Time.unscaledTime + 0.1f;
                if (_img == null) _img = GetComponent<Image>();
                if (_img == null) return;
                Color brown = ModWindowBrown();
                if (SkinActive)
                {
                    // A custom material is cleared before skinning; the default material is left
                    // alone.
                    if (_img.material != null && _img.material != _img.defaultMaterial) _img.material = null;
                    Skin(_img, brown);
                    return;
                }
                if (GameLook)
                {
                    Color tint; Sprite wood = GameWood(out tint);
                    if (wood != null)
                    {
                        // The image is sliced when the sprite has borders, so its edges keep their
                        // size, and simple otherwise; sprite and type are set only when the sprite
                        // changes.
                        if (_img.sprite != wood) { _img.sprite = wood; _img.type = wood.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple; }
                        // The game panel's own tint keeps its colour and has its alpha scaled by
                        // the opacity: a tint alpha of 1 at opacity 0.75 gives 0.75.
                        tint.a *= Opacity;
                        if (_img.color != tint) _img.color = tint;
                        Material wm = GameWoodMaterial();
                        // Assigning a null material gives the default one, so the comparison uses
                        // defaultMaterial and stops reassigning once they match.
                        if (_img.material != (wm != null ? wm : _img.defaultMaterial)) _img.material = wm;
                        return;
                    }
                }
                // On leaving a skin, a skin picture or the remembered wood sprite is dropped so
                // the colour shows as a flat fill. Any other sprite the window had is kept and
                // only recoloured.
                if (IsSkinPicture(_img.sprite) || (_img.sprite != null && _img.sprite == _woodSprite))
                {
                    _img.sprite = null;
                    _img.type = Image.Type.Simple;
                    _img.material = null;
                }
                if (_img.color != brown) _img.color = brown;
            }
        }

        /// <summary>
        /// Throttle times in unscaled seconds. _next is for Tick's full pass, _nextExtra for the
        /// equipment search, _nextScan for the other-window sweep, _nextTabs for tab dressing and
        /// _nextMenuScan for the main-menu search. Setting one to 0, as RefreshSoon and the setting
        /// handlers do, makes that step run at its next chance.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Inventory visibility at the last Tick, used to catch the moment it opens.
        /// </summary>
        private static bool _wasOpen;
        private static float _nextExtra;
        private static float _nextScan;
        private static float _nextTabs;
        /// <summary>
        /// Whether a chest window was active at the last pass; a change forces the tabs to be
        /// dressed again.
        /// </summary>
        private static bool _contWas;
        private static float _nextMenuScan;

        // Sweeps of the other windows: the last one's time.
        private static float _lastScanAt = -100f;

        // The inventory window's open moment.
        private static float _openAt = -100f;
        /// <summary>
        /// Times the tab and window-search passes so LogSlow can report them; each caller restarts
        /// it first.
        /// </summary>
        private static readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// A pass counts as slow at 8 ms or more on _sw, and only within one second of _openAt.
        /// </summary>
        private static void LogSlow(string part)
        {
            // a slow pass right after opening goes into the log
            if (_sw.ElapsedMilliseconds >= 8 && Time.unscaledTime - _openAt < 1f)
                BrareViaPlugin.Log.LogInfo("InventoryLook open: " + part + " took " + _sw.ElapsedMilliseconds + " ms");
        }

        // Ring rebuild after the border colour changed (waits out bursts of changes); -1 none.
        private static float _rebuildAt = -1f;

        // Equipment windows of other mods: candidates, logged once, remembered.
        private static float _extraFindAt = -100f;
        /// <summary>
        /// Scene-wide pictures named like equip or character. ExtraWindows refreshes the list at
        /// most about once a minute and reuses it in between.
        /// </summary>
        private static readonly List<Image> _extraCands = new List<Image>();
        /// <summary>
        /// Instance ids already logged by ExtraWindows, so each found panel is logged once.
        /// </summary>
        private static readonly HashSet<int> _extraSeen = new HashSet<int>();
        /// <summary>
        /// Parent/name keys of every window taken into the skin, in discovery order and without
        /// duplicates.
        /// </summary>
        internal static readonly List<string> KnownWindows = new List<string>();

        // Windows beside the inventories (equipment, other mods').
        private static readonly HashSet<RectTransform> _otherPanels = new HashSet<RectTransform>();
        /// <summary>Windows of the main menu found by the menu sweep.</summary>
        private static readonly List<RectTransform> _menuWindows = new List<RectTransform>();
        private static readonly HashSet<int> _popupSeen = new HashSet<int>();    // pop-ups: logged once
        /// <summary>
        /// Equipment windows found by ExtraWindows. PointerInEquipment, EquipScopes and
        /// IsEquipPanel read this set, and PopupBackground stops climbing at any of them.
        /// </summary>
        private static readonly HashSet<RectTransform> _equipPanels = new HashSet<RectTransform>();
        /// <summary>
        /// Panels dressed by SkinPopupPanel, kept only so each is logged once.
        /// </summary>
        private static readonly HashSet<int> _popupDressed = new HashSet<int>();
        private static readonly HashSet<int> _savesSeen = new HashSet<int>();
        /// <summary>
        /// Names that mark a start-screen dialog; StartScreenDialogs tests it on a picture and up
        /// to four of its parents.
        /// </summary>
        private static readonly Regex DialogName = new Regex("dialog|popup|pop-up|wait|progress|restor|backup|loading|working|please", RegexOptions.IgnoreCase);
        private static readonly HashSet<int> _startSeen = new HashSet<int>();
        private static readonly HashSet<int> _quitSeen = new HashSet<int>();
        /// <summary>
        /// Menu signature from the last EndOfFrame; it starts at -1 so the first signature computed
        /// counts as a change.
        /// </summary>
        private static int _menuSig = -1;
        /// <summary>
        /// _invHotUntil ends the short stretch after the inventory opens in which EndOfFrame
        /// redresses it every frame. _menuHotUntil ends the second after a menu change in which the
        /// menu sweeps run every frame.
        /// </summary>
        private static float _invHotUntil = -1f;
        private static float _menuHotUntil = -1f;
        /// <summary>
        /// Up to three of the mod's own window roots, set by ModRoot and dressed by SkinButtons.
        /// </summary>
        private static readonly GameObject[] _modRoots = new GameObject[3];

        /// <summary>
        /// Reflection results for the game's pop-up type, fetched once. _popupLooked stays true
        /// even when nothing was found, so a missing type is looked for and warned about only once.
        /// </summary>
        private static Type _popupType;
        private static FieldInfo _popupField;
        private static PropertyInfo _popupProp;
        private static MethodInfo _popupVisible;
        private static bool _popupLooked;
        /// <summary>
        /// Same single lookup for the Manage saves type, with _nextSaves throttling the search to
        /// every 0.25 s.
        /// </summary>
        private static Type _savesType;
        private static bool _savesLooked;
        private static float _nextSaves;
        private static float _nextStart;
        /// <summary>
        /// Menu fields whose names look like dialogs, built once by MenuDialogRoots.
        /// </summary>
        private static FieldInfo[] _menuDialogFields;
        private static Type _settingsType;
        private static FieldInfo _settingsField;
        private static PropertyInfo _settingsProp;
        private static bool _settingsLooked;
        /// <summary>
        /// Inventory visibility at the last EndOfFrame, kept apart from _wasOpen so that Tick and
        /// EndOfFrame each see the opening.
        /// </summary>
        private static bool _invWasOpenEof;
        /// <summary>
        /// GameObject fields of the start screen, which EndOfFrame hashes into the menu signature.
        /// </summary>
        private static FieldInfo[] _fejdFields;
        /// <summary>
        /// Start-screen fields whose objects SkinButtons dresses.
        /// </summary>
        private static FieldInfo[] _fejdSkinFields;
        /// <summary>
        /// The box round the player name above the crafting panel, found by SkinButtons and dressed
        /// by ExtraWindows; null until found.
        /// </summary>
        private static Transform _iface;
        private static FieldInfo _tipField;
        private static bool _tipLooked;
        /// <summary>
        /// _probeAt is when the pending window probe runs (0 for none), _probeSig is the signature
        /// it reports, and _probeCount counts the probes made so far, which stops at 12.
        /// </summary>
        private static float _probeAt;
        private static int _probeSig;
        private static int _probeCount;

        /// <summary>
        /// Parent name and own name joined by a slash: a child bkg under Chest gives Chest/bkg, and
        /// a transform without a parent gives just its name. KnownWindows stores these keys.
        /// </summary>
        internal static string Key(RectTransform rt)
        {
            return (rt.parent != null ? rt.parent.name + "/" : "") + rt.name;
        }
        internal static string Display(string key)
        {
            // A background's part '/bkg' (or a border) is written with its window's name, and short.
            string[] parts = key.Split('/');
            // For Chest/bkg or Chest/Border2, the window's name Chest is shown; any other last
            // part is shown as it is. A single-part key such as bkg shows itself.
            string last = parts[parts.Length - 1];
            string name = last.Equals("bkg", StringComparison.OrdinalIgnoreCase) || last.StartsWith("border", StringComparison.OrdinalIgnoreCase)
                ? (parts.Length > 1 ? parts[parts.Length - 2] : last) : last;
            // Names over 20 characters are cut to their first 19 plus a dot, so at most 20 show.
            // The friendly names are swapped in after the cut, so only names short enough to
            // survive it can match.
            return FriendlyName(name.Length > 20 ? name.Substring(0, 19) + "." : name);
        }
        /// <summary>
        /// Maps three of the game's panel names to readable ones, ignoring case; every other name
        /// passes through unchanged.
        /// </summary>
        private static string FriendlyName(string name)
        {
            if (string.Equals(name, "Box", StringComparison.OrdinalIgnoreCase)) return "Chest";
            if (string.Equals(name, "Player", StringComparison.OrdinalIgnoreCase)) return "Inventory";
            if (string.Equals(name, "Info", StringComparison.OrdinalIgnoreCase)) return "Menu bar";
            return name;
        }

        /// <summary>Binds the window look settings.</summary>
        public static void Init(ConfigFile cfg)
        {
            // Settings that are no longer offered live in a side file that is not saved on every change.
            ConfigFile eternalOrphans = new ConfigFile(Path.Combine(EternalPaths.Dir, "unused.cfg"), false) { SaveOnConfigSet = false };
            // The switches, colours and ring settings bound to the side file still load and keep
            // their values but stay out of the main config. The fade, skin, shade, panel colour,
            // torn edges and opacity settings further down go to cfg.
            Chests = eternalOrphans.Bind("Window", "RuneChests", true, "The same for a chest's (or cart's, ship's) window.");
            Crafting = eternalOrphans.Bind("Window", "RuneCrafting", true, "The same for the crafting panel.");
            Others = eternalOrphans.Bind("Window", "RuneOtherWindows", true, "The same for other windows that open beside the inventory and crafting panel, such as Path of Valheiman's equipment window (any window there drawn with the game's wooden panel, outside the panels above).");
            EquipRing = eternalOrphans.Bind("Window", "RuneEquipmentWindow", true, "With Path of Valheiman: the same ring round its equipment window and round the Interface box above the crafting panel (your name, skills, trophies, ...). The small button at the equipment window's top left stays on top of the ring.");
            RingCol = eternalOrphans.Bind("Window", "RingColour", "#2A1A0F",
                "Colour of the borders round the windows (#RRGGBB, default dark brown). Also in Window settings (Border colour).");
            // A burst of colour changes keeps pushing the rebuild time 0.3 s ahead, so Tick
            // rebuilds the rings once, after the changes stop.
            RingCol.SettingChanged += (_s, _e) => { _rebuildAt = Time.unscaledTime + 0.3f; };
            CarveCol = eternalOrphans.Bind("Window", "RingRuneColour", "#7A5A38",
                "Colour of the ring's runes and lines (#RRGGBB, default a lighter, carved brown).");
            Borders = eternalOrphans.Bind("Window", "Borders", false,
                "All the brown rune borders (inventory, chests, crafting, windows beside them, XPortal) on or off at once. Also in the Map settings window by the inventory; the two are the same setting.");
            // Switching Borders rebuilds at once: every ring holder is destroyed, and each matched
            // frame is drawn or removed.
            Borders.SettingChanged += (_s, _e) => RebuildBorders();
            MenuRing = eternalOrphans.Bind("Window", "RuneMainMenu", true,
                "The same ring, and a dark brown inside, for the main menu's windows (character select, world select and the others before you start). Your own setting.");
            FadeBehind = cfg.Bind("Window", "FadeBehindDialogsOn", false, EternalLocalization.ConfigText("While the compendium, skills, trophies or achievements are open, fade the inventory, crafting and equipment windows behind them (they stay behind the dialog either way). Off: they stay as they are."));
            FadeAlpha = cfg.Bind("Window", "FadeBehindOpacity", 0.20f, new ConfigDescription(EternalLocalization.ConfigText("How visible the windows behind such a dialog stay."),
                new AcceptableValueRange<float>(0f, 1f)));
            QuitRing = eternalOrphans.Bind("Window", "RuneQuitWindow", true, "The same ring around the game's quit and log-out windows. Your own setting.");
            XPortalRing = eternalOrphans.Bind("Window", "RuneXPortal", true, "The same ring around XPortal's destination window. Your own setting.");
            Brown = eternalOrphans.Bind("Window", "BrownPanels", true,
                "Follows [Menu] WindowSkin: off with skin Game, on with every other skin.");
            Skins.Renumber(cfg, "Menu", "WindowSkin", "Inventory-skin ", "Plain");
            WindowSkin = cfg.Bind("Window", "WindowSkin", "Inventory-skin 9", new ConfigDescription(
                EternalLocalization.ConfigText("What the inventory, chests, crafting, the windows beside them, the game's menus, the trader window and the mod's windows wear: Game (the game's own look), Plain (brown), Colour (SkinColour, picked in Window settings), or Inventory-skin 1 (black cracked leather), 2 (dark brown cracked leather), 9 (Iron: riveted iron panels), 10 (Gothic: celtic knotwork). Also in Window settings."),
                new AcceptableValueList<string>(Skins.InventoryNames())));
            // One-time flag: a run that finds it unset forces the skin to Inventory-skin 9 and
            // sets the flag; later runs leave the user's choice alone.
            ConfigEntry<bool> ironDefault = StateFlags.Get(cfg, "Menu", "IronDefaultApplied", "Set by the mod: Iron was made your window skin once. Leave as it is (change WindowSkin as you like afterwards).");
            if (!ironDefault.Value) { WindowSkin.Value = "Inventory-skin 9"; ironDefault.Value = true; }
            // What an old file left: a Leather on-or-off switch
            try
            {
                // OrphanedEntries holds entries found in the file but never bound; it is reached
                // through Harmony's Traverse. An old Leather=false becomes skin Plain, then the
                // key is removed and the file saved so it is not read again. Any failure is
                // swallowed.
                IDictionary ro = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;
                ConfigDefinition lk = new ConfigDefinition("Menu", "Leather");
                if (ro != null && ro.Contains(lk))
                {
                    if (string.Equals(ro[lk] as string, "false", StringComparison.OrdinalIgnoreCase)) WindowSkin.Value = "Plain";
                    ro.Remove(lk);
                    cfg.Save();
                }
            }
            catch { }
            // ... and an old BrownPanels switch in the Menu section
            try
            {
                // An old Menu BrownPanels=false means the game's look, so the skin becomes Game;
                // the DropOld call that follows removes the key itself.
                IDictionary ro = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;
                ConfigDefinition lk = new ConfigDefinition("Menu", "BrownPanels");
                if (ro != null && ro.Contains(lk))
                {
                    string v = ((ro[lk] as string) ?? "").Trim();
                    if (string.Equals(v, "false", StringComparison.OrdinalIgnoreCase))
                        WindowSkin.Value = "Game";
                }
            }
            catch { }
            DropOld(cfg, "Menu", "BrownPanels");
            // Reconciles the two settings once at start: skin Game forces Brown off, and Brown off
            // with any other skin forces skin Game. Afterwards Brown is true exactly when the skin
            // is not Game.
            if (string.Equals(WindowSkin.Value, "Game", StringComparison.OrdinalIgnoreCase)) { if (Brown.Value) Brown.Value = false; }
            else if (!Brown.Value) WindowSkin.Value = "Game";
            // A skin change makes the next Tick redo everything and brings Brown in line. The two
            // handlers cannot loop, because each writes only when the values disagree and agree
            // after one write. For example, turning Brown on under skin Game sets the skin to
            // Plain, whose handler then finds Brown already true.
            WindowSkin.SettingChanged += (_s, _e) => { _next = 0f; _nextTabs = 0f; _nextScan = 0f;
                bool g = string.Equals(WindowSkin.Value, "Game", StringComparison.OrdinalIgnoreCase);
                if (Brown.Value == g) Brown.Value = !g; };
            Brown.SettingChanged += (_s, _e) =>
            {
                bool g = string.Equals(WindowSkin.Value, "Game", StringComparison.OrdinalIgnoreCase);
                if (Brown.Value && g) WindowSkin.Value = "Plain";
                else if (!Brown.Value && !g) WindowSkin.Value = "Game";
            };
            LeatherShade = cfg.Bind("Window", "LeatherShade", "#FFFFFF",
                EternalLocalization.ConfigText("A tint over the leather (#RRGGBB; #FFFFFF = its own colour, darker values darken it)."));
            PanelCol = cfg.Bind("Window", "PanelColour", "#3B2716",
                EternalLocalization.ConfigText("The panels' dark brown (#RRGGBB), a little lighter than RingColour."));
            SkinCol = cfg.Bind("Window", "SkinColour", "#2A1F16",
                EternalLocalization.ConfigText("Inventory skin Colour: the colour every skinned window wears (#RRGGBB; the same swatches and picker as the border colour, in Window settings)."));
            // A new skin colour only forces a fresh pass; PanelColour reads SkinCol every time.
            SkinCol.SettingChanged += (_s2, _e2) => { _next = 0f; _nextTabs = 0f; _nextScan = 0f; };
            TornEdges = cfg.Bind("Window", "TornEdges", "Off", new ConfigDescription(
                EternalLocalization.ConfigText("A ragged, worn edge all the way round the inventory, chests, crafting, the windows beside them and the mod's own windows, on every inventory skin (Plain and Colour too): Off (flat), Subtle (a little worn) or Torn. Also in Window settings."),
                new AcceptableValueList<string>(new[] { "Off", "Subtle", "Torn" })));
            // Changing torn edges forces a fresh pass and also rebuilds every ring and matched
            // frame.
            TornEdges.SettingChanged += (_s2, _e2) => { _next = 0f; _nextTabs = 0f; _nextScan = 0f; RebuildBorders(); };
            WindowOpacity = cfg.Bind("Window", "WindowOpacity", DefaultOpacity,
                new ConfigDescription(EternalLocalization.ConfigText("How solid every window is: the inventory, chests, crafting and the windows beside them, the compendium, skills and trophies, the game's menus, settings and pop-ups, the trader, Thor, the pouch, the skill tree, the mod's own windows and other mods' windows. 0 = clear, 1 = solid. One setting for all of them. Also in Window settings (Window opacity).")
                    , new AcceptableValueRange<float>(0f, 1f)));
            WindowOpacity.SettingChanged += (_s2, _e2) => { _next = 0f; _nextTabs = 0f; _nextScan = 0f; };
            // earlier opacity settings, replaced by WindowOpacity: dropped from the file
            DropOld(cfg, "Menu", "WindowOpacities", "DialogOpacity", "AboveCraftingOpacity",
                "InventoryOpacity", "EquipmentWindowOpacity", "CraftingPanelOpacity", "ModWindowOpacity",
                "PanelOpacity");
            // The trader's own opacity key is dropped as well, since WindowOpacity is the one
            // value for all windows.
            DropOld(cfg, "Trader", "SkinOpacity");
        }
        /// <summary>
        /// Removes the given keys of one section from the orphaned entries, and saves the file only
        /// when at least one key was there, so an unchanged file is not rewritten. Any reflection
        /// failure is swallowed and the keys stay.
        /// </summary>
        internal static void DropOld(ConfigFile cfg, string section, params string[] keys)
        {
            try
            {
                IDictionary ro = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;
                if (ro == null) return;
                bool gone = false;
                foreach (string k in keys)
                {
                    ConfigDefinition d = new ConfigDefinition(section, k);
                    if (ro.Contains(d)) { ro.Remove(d); gone = true; }
                }
                if (gone) cfg.Save();
            }
            catch { }
        }
        /// <summary>
        /// Constant false: this flag never asks for a ring on the inventory panel.
        /// </summary>
        internal static bool InventoryRing { get { return false; } }
        /// <summary>
        /// A chest ring needs both its own switch and the Borders master switch. An unbound Borders
        /// counts as on, an unbound Chests as off.
        /// </summary>
        internal static bool ChestRing
        {
            get { return Chests != null && Chests.Value && (Borders == null || Borders.Value); }
        }

        /// <summary>Opacity as one 0-1 number.</summary>
        internal static float Opacity
        {
            get { return WindowOpacity == null ? DefaultOpacity : Mathf.Clamp01(WindowOpacity.Value); }
        }
        // Width of every ring border in this mod.
        internal static float Ring { get { return 26f; } }

        /// <summary>
        /// The main pass. It runs a pending border rebuild, reacts at once when the inventory
        /// opens, and otherwise runs every sweep at most twice a second, with the inventory part
        /// last.
        /// </summary>
        public static void Tick()
        {
            if (_rebuildAt > 0f && Time.unscaledTime >= _rebuildAt) { _rebuildAt = -1f; RebuildBorders(); }
            // inventory window opened: look again at once
            bool open = false;
            // IsVisible throwing counts as closed here.
            try { open = InventoryGui.instance != null && InventoryGui.IsVisible(); } catch { }
            if (open && !_wasOpen)
            {
                // On opening, the full pass waits 0.12 s and tabs are dressed in this call. The
                // other-window sweep runs now unless one ran within the last 20 s, in which case
                // it waits a Jit.Of(8) interval. The return skips the sweeps in this call.
                _next = Time.unscaledTime + 0.12f; _nextTabs = 0f;
                _nextScan = Time.unscaledTime - _lastScanAt <= 20f ? Time.unscaledTime + Jit.Of(8f) : 0f;
                _wasOpen = true; _openAt = Time.unscaledTime;
                InventoryPart();
                return;
            }
            // Updated on every call, so a close is noticed and the next opening counts again.
            _wasOpen = open;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            // Each sweep has its own try, so one failing window type cannot stop the others; their
            // errors are dropped silently.
            try { DialogBackgrounds(); } catch { }
            try { if (QuitRing.Value) QuitDialogs(); } catch { }
            try { if (MenuRing.Value) MenuWindows(); } catch { }
            try { GameSettings(); } catch { }
            try { ConnectionPanel(); } catch { }
            try { SkinButtons(); } catch { }
            try { PopupWindows(); } catch { }
            try { ManageSavesWindows(); } catch { }
            try { StartScreenDialogs(); } catch { }
            // The portal-window scan runs only with its ring setting on, on its own Jit.Of(0.5)
            // interval on top of the half-second pass.
            if (XPortalRing.Value && Time.unscaledTime >= _nextXp)
            {
                _nextXp = Time.unscaledTime + Jit.Of(0.5f);
                try { ScanXPortal(); } catch { }
            }
            InventoryPart();
        }
        /// <summary>
        /// Dresses the inventory's own panels, its tabs and the windows beside it. Tick calls it on
        /// opening and on each pass, and EndOfFrame calls it in the first frames after opening.
        /// </summary>
        private static void InventoryPart()
        {
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return;
            try
            {
                // Here a failing IsVisible counts as visible, the opposite of Tick, so the look is
                // still kept up.
                bool vis; try { vis = InventoryGui.IsVisible(); } catch { vis = true; }
                if (!vis) return;
                // With Path of Valheiman the player panel keeps its own colour; its equipment window is looked for
                bool pov = EquipRing != null && EquipRing.Value && PovBridge.Present;
                // When pov is true, the player panel's ring (if one exists) is switched on and its
                // background left alone. When pov is false, the ring is switched off and the
                // background gets on=false: under skin Game that means the game's panel at the
                // window opacity, otherwise the remembered original comes back.
                Apply(inv.m_player, pov, 51, !pov);
                if (pov)
                {
                    try { ExtraWindows(inv); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("Inventory look: extra windows: " + e.Message); }
                }
                // Chest and crafting backgrounds follow their own switches: on gives the skin, off
                // gives the original or the Game look.
                Apply(inv.m_container, Chests.Value, 61, true);
                Apply(inv.m_crafting, Crafting.Value, 71, true);
                bool ownTabSkin = !TabLook.IsGame;
                // a chest opening or closing: the tabs are looked at again
                bool cont = inv.m_container != null && inv.m_container.gameObject.activeInHierarchy;
                if (cont != _contWas) { _contWas = cont; _nextTabs = 0f; }
                // Tabs are dressed only while the tab skin is not the game's.
                if (ownTabSkin && Time.unscaledTime >= _nextTabs)
                {
                    _sw.Restart();
                    int cre = TintTabs(inv);
                    LogSlow("tabs");
                    // After at least one tab was dressed, the next check waits Band (10 s). When
                    // none was found it retries after 1 s, so tabs that appear late are caught
                    // quickly.
                    _nextTabs = Time.unscaledTime + (cre > 0 ? Band : 1f);
                }
                else if (!ownTabSkin && _tabOrig.Count > 0)
                {
                    // Game skin: the tabs get their own look back
                    foreach (var kv in _tabOrig)
                        if (kv.Key != null)
                        {
                            kv.Key.sprite = kv.Value.Sprite;
                            kv.Key.type = kv.Value.Type;
                            kv.Key.material = kv.Value.Material;
                            kv.Key.color = kv.Value.Color;
                            TabDecor(kv.Key, false);
                        }
                    // Cleared after restoring, so this branch runs once per switch to the game's
                    // tab skin.
                    _tabOrig.Clear();
                }
                if (Others.Value && Time.unscaledTime >= _nextScan)
                {
                    // The search time is stamped before the sweep, so the opening check in Tick
                    // can tell a search made within the last 20 s.
                    _nextScan = Time.unscaledTime + Jit.Of(8f); _lastScanAt = Time.unscaledTime;
                    _sw.Restart();
                    ScanOthers(inv);
                    LogSlow("window search");
                }
                // Every pass re-applies the skin to the known neighbouring windows, not only the
                // passes that find them.
                if (Others.Value)
                {
                    // destroyed panels are dropped
                    _otherPanels.RemoveWhere(x => x == null);
                    foreach (RectTransform p in _otherPanels)
                        if (p.gameObject.activeInHierarchy && !_selfSkinned.Contains(p)) TintBackground(p, true, AlphaFor(p));
                }
            }
            catch (Exception ex)
            {
                // An error pushes the next full pass back by a Jit.Of(10) interval and logs only
                // the message.
                _next = Time.unscaledTime + Jit.Of(Band);
                BrareViaPlugin.Log.LogWarning("Inventory look: " + ex.Message);
            }
        }
        /// <summary>Does a ring already stand on a window of about this screen rectangle.</summary>
        private static bool Ringed(Rect r)
        {
            // Compares screen rectangles, not objects, so a ring on a parent or child of the same
            // size also counts. Every edge must lie within 8 pixels: edges 100 and 500 match 105
            // and 497, but not 100 and 510.
            foreach (KeyValuePair<RectTransform, RingFollower> kv in _rings)
            {
                RectTransform rt = kv.Key;
                if (rt == null || kv.Value == null || !rt.gameObject.activeInHierarchy) continue;
                Rect o = ScreenRect(rt);
                if (Mathf.Abs(o.xMin - r.xMin) < 8f && Mathf.Abs(o.xMax - r.xMax) < 8f
                    && Mathf.Abs(o.yMin - r.yMin) < 8f && Mathf.Abs(o.yMax - r.yMax) < 8f) return true;
            }
            return false;
        }
        /// <summary>The game's hotkey bar and quick-use groups.</summary>
        private static bool IsQuickslotOrChild(Transform t)
        {
            // Climbs at most eight levels, starting at the transform itself. A HotkeyBar component
            // or a name containing quick, potion, arrow or food anywhere on the way marks it.
            for (int r = 0; t != null && r < 8; r++, t = t.parent)
            {
                if (t.GetComponent<HotkeyBar>() != null) return true;
                string n = t.name ?? "";
                if (n.IndexOf("quick", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("potion", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("food", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
        private static bool NamedLike(Transform t, string part)
        {
            // Checks the transform and its first two parents, ignoring case.
            for (int up = 0; t != null && up < 3; up++, t = t.parent)
                if (t.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>Biggest window picture below a root: icons, darken shades, our own rings and
        /// whole-screen pictures left out.</summary>
        private static Image BiggestPanel(Transform root, Vector2 screen)
        {
            Image best = null;
            float bestArea = 0;
            foreach (Image im in root.GetComponentsInChildren<Image>(false))
            {
                // Candidates must be enabled and visible (alpha at least 0.05), not named icon or
                // darken, not a ring picture, at least 150x50, and not near screen size in both
                // directions. The largest area wins, and null comes back when none passes.
                if (im == null || !im.enabled || im.color.a < 0.05f) continue;
                if (im.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (im.name.IndexOf("darken", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (im.transform.parent != null && im.transform.parent.name == HolderName) continue;
                Rect q = im.rectTransform.rect;
                if (q.width < 150f || q.height < 50f) continue;
                if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                if (q.width * q.height > bestArea) { bestArea = q.width * q.height; best = im; }
            }
            return best;
        }
        /// <summary>Equipment windows beside the inventory and the Interface box above the crafting panel.</summary>
        private static void ExtraWindows(InventoryGui gui)
        {
            // Runs on its own timer: a Jit.Of(4) interval while the inventory opened less than 3 s
            // ago, and a Jit.Of(20) interval afterwards.
            if (Time.unscaledTime < _nextExtra) return;
            _nextExtra = Time.unscaledTime + Jit.Of(Time.unscaledTime - _openAt < 3f ? 4f : 20f);
            Canvas canvas = gui.GetComponentInParent<Canvas>();
            // The root canvas size serves as the screen size in the size filters; 1920x1080 is
            // used when no canvas is found.
            Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
            // Windows whose top-left corners are searched for small buttons at the end; the player
            // panel comes first when it is active.
            List<RectTransform> leftovers = new List<RectTransform>();

            if (gui.m_player != null && gui.m_player.gameObject.activeInHierarchy) leftovers.Add(gui.m_player);
            // Inactive pictures are collected too, but the activity check below drops them.
            HashSet<Image> cand = new HashSet<Image>(gui.GetComponentsInChildren<Image>(true)); // inactive windows too
            try
            {
                float now = Time.unscaledTime;
                // a scene-wide search for windows named 'equip' or 'character', now and then
                if (now - _extraFindAt > 60f || (now - _openAt < 3f && now - _extraFindAt > 45f))
                {
                    _extraFindAt = now;
                    _extraCands.Clear();
                    foreach (Image im in UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None))
                    {
                        if (im != null && im.gameObject.scene == gui.gameObject.scene
                            && (NamedLike(im.transform, "equip") || NamedLike(im.transform, "character")))
                            _extraCands.Add(im);
                    }
                }
                for (int i = 0; i < _extraCands.Count; i++)
                    if (_extraCands[i] != null) cand.Add(_extraCands[i]);
            }
            catch { }
            // Filters in order: enabled, active and visible; not the quick-use bar; named like
            // equipment or character within three levels; not a ring picture; at least 150x150;
            // not screen-sized; not the player panel; not inside the crafting or chest panel; and
            // not already ringed on screen.
            foreach (Image im in cand)
            {
                    if (im == null || !im.enabled || !im.gameObject.activeInHierarchy) continue;
                    if (im.color.a < 0.05f) continue;
                    if (IsQuickslotOrChild(im.transform)) continue; // the game's quick-use bar
                    if (!NamedLike(im.transform, "equip") && !NamedLike(im.transform, "character")) continue;
                    if (im.transform.parent != null && im.transform.parent.name == HolderName) continue; // a ring of our own
                    Rect r = im.rectTransform.rect;
                    if (r.width < 150f || r.height < 150f) continue;
                    if (r.width >= screen.x * 0.9f && r.height >= screen.y * 0.9f) continue; // a screen shade, not a window
                    RectTransform rt = im.rectTransform;
                    if (rt == gui.m_player) continue;
                    if (gui.m_crafting != null && rt.IsChildOf(gui.m_crafting)) continue;
                    if (gui.m_container != null && rt.IsChildOf(gui.m_container)) continue;
                    if (Ringed(ScreenRect(rt))) continue;
                    if (_extraSeen.Add(im.GetInstanceID()))
                        BrareViaPlugin.Log.LogInfo("Inventory look: equipment panel '" + (im.transform.parent)?.name + "/" + im.name + "' (" + (im.sprite != null ? im.sprite.name : "no picture") + ").");
                    // A match joins the neighbouring windows (tinted on each pass), the equipment
                    // windows and KnownWindows, then gets the skin at once.
                    _otherPanels.Add(rt);
                    _equipPanels.Add(rt);
                    string key = Key(rt);
                    if (!KnownWindows.Contains(key)) KnownWindows.Add(key);
                    Apply(rt, true, 93, true);
                    leftovers.Add(rt);
            }
            // The Interface box above the crafting panel (found by SkinButtons)
            if (_iface != null && _iface != gui.transform && _iface.gameObject.activeInHierarchy)
            {
                Image c = BiggestPanel(_iface, screen);
                if (c != null)
                {
                    RectTransform rt = c.rectTransform;
                    Rect r = ScreenRect(rt);
                    // A ring that contains the box's centre and is about as wide as the crafting
                    // panel counts as the crafting panel's own ring, and then the box is left
                    // alone. Apply with recolour false only switches on a ring the box already
                    // has.
                    bool craftingRing = gui.m_crafting != null && Ringed(r)
                        && ScreenRect(gui.m_crafting).Contains(r.center)
                        && r.width >= ScreenRect(gui.m_crafting).width - 8f;
                    if (!craftingRing && !Ringed(r))
                    {
                        if (_extraSeen.Add(c.GetInstanceID()))
                            BrareViaPlugin.Log.LogInfo("Inventory look: ring round the Interface box '" + (c.transform.parent)?.name + "/" + c.name + "' (" + (c.sprite != null ? c.sprite.name : "no picture") + ").");
                        Apply(rt, true, 95, false);
                    }
                }
            }
            // small buttons near a window's top left corner are raised over the rings
            Button[] bts = leftovers.Count > 0 ? gui.GetComponentsInChildren<Button>(false) : null;
            foreach (RectTransform w in leftovers)
            {
                Rect q = ScreenRect(w);
                foreach (Button b in bts)
                {
                    if (b == null) continue;
                    Rect r = ScreenRect((RectTransform)b.transform);
                    // A small button is at most 120 pixels each way, with its centre within 70
                    // pixels of the window's left edge and within 110 of its top. A window
                    // starting at x 300 with its top at y 900 catches a 40x40 button centred at
                    // (320, 880).
                    if (r.width > 120f || r.height > 120f) continue;
                    if (Mathf.Abs(r.center.x - q.xMin) > 70f || Mathf.Abs(r.center.y - q.yMax) > 110f) continue;
                    RaiseOverRings(b.transform);
                }
            }
        }

        /// <summary>Mouse wheel: opacity in steps of 5%.</summary>
        internal static void StepOpacity(int dir)
        {
            if (WindowOpacity == null) return;
            // Adds dir steps of 5% and rounds to the nearest step: 0.73 stepped up gives 0.78,
            // which rounds to 0.80. The result is clamped to 0-1 and a fresh pass is scheduled.
            WindowOpacity.Value = Mathf.Clamp01(Mathf.Round((Opacity + dir * 0.05f) * 20f) / 20f);
            RefreshSoon();
        }

        /// <summary>Windows of the main menu (character, world and the others): ring and brown.
        /// The main menu itself keeps the game's look.</summary>
        private static void MenuWindows()
        {
            FejdStartup fs = FejdStartup.instance;
            // With no start screen, the list is cleared and nothing else happens.
            if (fs == null) { _menuWindows.Clear(); return; }
            if (Time.unscaledTime >= _nextMenuScan)
            {
                // Searches every 0.1 s during the second after a menu change (see EndOfFrame) and
                // every 0.5 s otherwise; the dressing further down runs on every call.
                _nextMenuScan = Time.unscaledTime + (Time.unscaledTime <= _menuHotUntil ? 0.1f : 0.5f);
                Canvas canvas = fs.GetComponentInParent<Canvas>() ?? fs.GetComponentInChildren<Canvas>();
                Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
                List<(Image img, Rect rect)> found = new List<(Image, Rect)>();
                GameObject main = Fast.Field<GameObject>(fs, "m_mainMenu");
                // Candidates are pictures outside the main menu whose sprite name contains panel
                // or whose own name contains bkg, at least 150x120, not screen-sized and not
                // already known.
                foreach (Image im in fs.GetComponentsInChildren<Image>(false))
                {
                    if (im == null || im.sprite == null) continue;
                    if (main != null && im.transform.IsChildOf(main.transform)) continue;
                    if (im.sprite.name.IndexOf("panel", StringComparison.OrdinalIgnoreCase) < 0
                        && im.name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Rect q = im.rectTransform.rect;
                    if (q.width < 150f || q.height < 120f) continue;
                    if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                    if (_menuWindows.Contains(im.rectTransform)) continue;
                    found.Add((im, ScreenRect(im.rectTransform)));
                }
                // biggest first: a panel inside a known window is no window of its own
                foreach (var w in found.OrderByDescending(x => x.rect.width * x.rect.height))
                {
                    // A candidate whose centre lies in a known active window no more than 2 units
                    // larger each way is part of that window. The loop goes from the largest down
                    // and adds as it goes, so a window found in this pass already takes in its
                    // inner panels.
                    bool inside = false;
                    foreach (RectTransform p in _menuWindows)
                    {
                        if (p == null || !p.gameObject.activeInHierarchy) continue;
                        Rect q = ScreenRect(p);
                        if (q.Contains(w.rect.center) && w.rect.width <= q.width + 2f && w.rect.height <= q.height + 2f) { inside = true; break; }
                    }
                    if (inside) continue;
                    _menuWindows.Add(w.img.rectTransform);
                    BrareViaPlugin.Log.LogInfo("Inventory look: ring round the menu window '" + (w.img.transform.parent)?.name + "/" + w.img.name + "' (" + w.img.sprite.name + ").");
                }
                // Destroyed windows compare equal to null and are dropped here.
                _menuWindows.RemoveAll(x => x == null);
            }
            // Known windows that turn out to sit in the main menu are taken back: their ring is
            // destroyed, their background restored and their entry removed. ToList copies the list
            // because entries are removed inside the loop.
            GameObject menu = Fast.Field<GameObject>(fs, "m_mainMenu");
            if (menu != null)
            {
                foreach (RectTransform r in _menuWindows.ToList())
                {
                    if (r == null || !r.IsChildOf(menu.transform)) continue;
                    RingFollower f;
                    if (_rings.TryGetValue(r, out f) && f != null)
                    {
                        UnityEngine.Object.Destroy(f.gameObject);
                        _rings.Remove(r);
                    }
                    TintBackground(r, false, -1f);
                    _menuWindows.Remove(r);
                }
            }
            // Every call re-applies the ring state and the skin, at the window opacity, to the
            // active windows.
            foreach (RectTransform t in _menuWindows)
                if (t != null && t.gameObject.activeInHierarchy)
                {
                    Apply(t, true, 101, false);
                    TintBackground(t, Brown.Value, Opacity);
                }
        }

        /// <summary>The game's pop-up (UnifiedPopup): its box in the window skin, its buttons dressed.</summary>
        private static void PopupWindows()
        {
            if (!_popupLooked)
            {
                _popupLooked = true;
                _popupType = AccessTools.TypeByName("UnifiedPopup");
                if (_popupType != null)
                {
                    _popupField = _popupType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? _popupType.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _popupProp = _popupType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _popupVisible = _popupType.GetMethod("IsVisible", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }
                else BrareViaPlugin.Log.LogWarning("Inventory look: UnifiedPopup not found, so pop-ups (Delete items) keep the game's look.");
            }
            // Without the type, or without a static instance field or property, there is nothing
            // to dress.
            if (_popupType == null || (_popupField == null && _popupProp == null)) return;
            Component inst = (_popupField != null ? _popupField.GetValue(null) : _popupProp.GetValue(null, null)) as Component;
            if (inst == null || !inst.gameObject.activeInHierarchy) return;
            if (_popupVisible != null)
            {
                // A pop-up that reports itself not visible is skipped; if IsVisible throws, the
                // pop-up is dressed anyway.
                try { if (!(bool)_popupVisible.Invoke(null, null)) return; } catch { }
            }
            Transform root = inst.transform;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
            Image best = null;
            float area = 0f;
            // The box is the largest window-like picture of at least 150x100 that is not
            // screen-sized; afterwards the pop-up's buttons are dressed from its root.
            foreach (Image im in root.GetComponentsInChildren<Image>(false))
            {
                if (!CouldBeWindow(im)) continue;
                Rect q = im.rectTransform.rect;
                if (q.width < 150f || q.height < 100f) continue;
                if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                if (q.width * q.height > area) { area = q.width * q.height; best = im; }
            }
            if (best == null) return;
            if (_popupSeen.Add(best.GetInstanceID()))
                BrareViaPlugin.Log.LogInfo("Inventory look: pop-up window '" + (best.transform.parent)?.name + "/" + best.name + "' (" + (best.sprite != null ? best.sprite.name : "no picture") + ").");
            TintBackground(best.rectTransform, Brown.Value, Opacity);
            try { ButtonSkin.Skin(root, null, null); } catch { }
        }

        /// <summary>Is the pointer over (or near) an equipment window.</summary>
        internal static bool PointerInEquipment(Vector2 p)
        {
            _equipPanels.RemoveWhere(x => x == null);
            foreach (RectTransform w in _equipPanels)
            {
                if (!w.gameObject.activeInHierarchy) continue;
                Rect r = ScreenRect(w);
                // The hit area reaches 150 pixels to the left, right and above the window, and 220
                // below it. A window spanning x 400-800 and y 200-700 answers true for points
                // within x 250-950 and y -20 to 850.
                r = Rect.MinMaxRect(r.xMin - 150f, r.yMin - 220f, r.xMax + 150f, r.yMax + 150f);
                if (r.Contains(p)) return true;
            }
            return false;
        }
        /// <summary>The root canvases of the open equipment windows.</summary>
        internal static void EquipScopes(List<Transform> into)
        {
            // Fills the caller's list with the root canvas of each active equipment window (or its
            // transform root when it has no canvas), each listed once.
            into.Clear();
            foreach (RectTransform w in _equipPanels)
            {
                if (w == null || !w.gameObject.activeInHierarchy) continue;
                Canvas c = w.GetComponentInParent<Canvas>();
                Transform scope = c != null ? c.rootCanvas.transform : w.root;
                if (scope != null && !into.Contains(scope)) into.Add(scope);
            }
        }
        internal static bool IsEquipPanel(RectTransform rt)
        {
            return rt != null && _equipPanels.Contains(rt);
        }
        /// <summary>The nearest panel (up to four levels up) with a visible background of its own;
        /// equipment windows and the inventory stop the search.</summary>
        private static RectTransform PopupBackground(RectTransform rt)
        {
            InventoryGui gui = InventoryGui.instance;
            // Climbs from the given transform through up to three parents. It gives up at an
            // equipment window, at the inventory root or at any ancestor of that root, so the
            // inventory is never taken for a pop-up.
            for (int up = 0; rt != null && up < 4; up++, rt = rt.parent as RectTransform)
            {
                if (_equipPanels.Contains(rt) || (gui != null && (rt == gui.transform || gui.transform.IsChildOf(rt)))) return null;
                Transform bg = rt.Find("Bkg") ?? rt.Find("bkg") ?? rt.Find("Background");
                // A level counts when its background child (Bkg, bkg, Background) or, without one,
                // its own Image is enabled and visible. An own Image on a button or other
                // Selectable is passed over.
                Image im = bg != null ? bg.GetComponent<Image>() : rt.GetComponent<Image>();
                if (im == null || !im.enabled || im.color.a < 0.05f) continue;
                if (bg == null && rt.GetComponent<Selectable>() != null) continue;
                return rt;
            }
            return null;
        }
        /// <summary>A pop-up panel of another mod in the window skin.</summary>
        internal static void SkinPopupPanel(RectTransform rt, string what)
        {
            RectTransform panel = PopupBackground(rt);
            if (panel == null) return;
            // Logs each panel once, then registers it as a neighbouring window so later passes
            // keep it skinned, skins it now and dresses its buttons.
            if (_popupDressed.Add(panel.GetInstanceID()))
            {
                Image im = panel.GetComponent<Image>();
                BrareViaPlugin.Log.LogInfo("Inventory look: " + what + " '" + (panel.parent)?.name + "/" + panel.name + "' (" + (im != null && im.sprite != null ? im.sprite.name : "no picture") + ") in the window skin.");
            }
            _otherPanels.Add(panel);
            Apply(panel, true, 97, true);
            try { ButtonSkin.Skin(panel, null, null); } catch { }
        }

        /// <summary>The start screen's Manage saves window.</summary>
        private static void ManageSavesWindows()
        {
            // Runs only while the start screen exists, at most every 0.25 s; the type is looked up
            // once and its instance found with FindFirstObjectByType.
            if (FejdStartup.instance == null) return;
            if (Time.unscaledTime < _nextSaves) return;
            _nextSaves = Time.unscaledTime + 0.25f;
            if (!_savesLooked)
            {
                _savesLooked = true;
                _savesType = AccessTools.TypeByName("ManageSavesMenu");
                if (_savesType == null)
                    BrareViaPlugin.Log.LogWarning("Inventory look: ManageSavesMenu not found, so the Manage saves window keeps the game's look.");
            }
            if (_savesType == null) return;
            Component inst = UnityEngine.Object.FindFirstObjectByType(_savesType) as Component;
            if (inst == null || !inst.gameObject.activeInHierarchy) return;
            Transform root = inst.transform;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
            Image best = null;
            float area = 0f;
            List<Image> parts = new List<Image>();
            foreach (Image im in root.GetComponentsInChildren<Image>(false))
            {
                if (im == null || !im.enabled || im.sprite == null || im.color.a < 0.05f) continue;
                // Names starting with ED are skipped, as the mod names its own holders and plain
                // pictures that way. Buttons and other Selectables are never taken for panels.
                if (im.name.StartsWith("ED", StringComparison.Ordinal) || im.GetComponent<Selectable>() != null) continue;
                if (im.name.IndexOf("darken", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Rect q = im.rectTransform.rect;
                if (q.width < 150f || q.height < 100f) continue;
                if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                // The largest remaining picture is the window. Pictures with a panel sprite or a
                // bkg name are skinned as well, so the inner boxes match; only the largest gets
                // the ring switched on.
                if (q.width * q.height > area) { area = q.width * q.height; best = im; }
                if (im.sprite.name.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0
                    || im.name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0) parts.Add(im);
            }
            if (best != null) parts.Add(best);
            foreach (Image im in parts)
            {
                if (_savesSeen.Add(im.GetInstanceID()))
                    BrareViaPlugin.Log.LogInfo("Inventory look: Manage saves part '" + (im.transform.parent)?.name + "/" + im.name + "' (" + im.sprite.name + ") in the window skin.");
                TintBackground(im.rectTransform, Brown.Value, Opacity);
                if (MenuRing.Value && im == best) Apply(im.rectTransform, true, 102, false);
            }
            try { ButtonSkin.Skin(root, null, null); } catch { }
        }

        /// <summary>Dialogs of the start screen (wait, progress, backup and the like) on any root canvas.</summary>
        private static void StartScreenDialogs()
        {
            if (FejdStartup.instance == null || Time.unscaledTime < _nextStart) return;
            _nextStart = Time.unscaledTime + 0.5f;
            // Walks every active root canvas, because these dialogs need not sit under the start
            // screen; each canvas's own size is the screen size for the filter.
            foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (c == null || !c.isRootCanvas || !c.gameObject.activeInHierarchy) continue;
                Vector2 screen = ((RectTransform)c.transform).rect.size;
                foreach (Image im in c.GetComponentsInChildren<Image>(false))
                {
                    if (im == null || !im.enabled || im.sprite == null || im.color.a < 0.05f) continue;
                    if (im.name.StartsWith("ED", StringComparison.Ordinal) || im.GetComponent<Selectable>() != null) continue;
                    if (im.name.IndexOf("darken", StringComparison.OrdinalIgnoreCase) >= 0
                        || im.name.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    Rect q = im.rectTransform.rect;
                    if (q.width < 150f || q.height < 80f) continue;
                    if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                    bool dialog = false;
                    int up = 0;
                    // A picture is a dialog box when it or one of its four nearest parents,
                    // stopping at the canvas itself, has a dialog-like name.
                    for (Transform t = im.transform; t != null && t != c.transform && up < 5; t = t.parent, up++)
                        if (DialogName.IsMatch(t.name)) { dialog = true; break; }
                    if (!dialog) continue;
                    if (_startSeen.Add(im.GetInstanceID()))
                        BrareViaPlugin.Log.LogInfo("Inventory look: start screen dialog '" + (im.transform.parent)?.name + "/" + im.name + "' (" + im.sprite.name + ") in the window skin.");
                    TintBackground(im.rectTransform, Brown.Value, Opacity);
                    // Buttons are dressed from the box's parent, so the box's siblings are
                    // included.
                    try { ButtonSkin.Skin(im.transform.parent != null ? im.transform.parent : im.transform, null, null); } catch { }
                }
            }
        }

        /// <summary>The game menu's dialogs (quit, log-out, save and the like), found by field name.</summary>
        private static List<Transform> MenuDialogRoots(Menu menu)
        {
            // The field list is built once from Menu's instance fields that hold a GameObject or
            // Component and whose names match dialog, popup, quit, logout or save. Each call reads
            // them from the given menu and returns each non-null transform once.
            if (_menuDialogFields == null)
                _menuDialogFields = typeof(Menu).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType))
                        && Regex.IsMatch(f.Name, "dialog|popup|quit|logout|save", RegexOptions.IgnoreCase))
                    .ToArray();
            List<Transform> roots = new List<Transform>();
            foreach (FieldInfo f in _menuDialogFields)
            {
                object o = null;
                try { o = f.GetValue(menu); } catch { }
                Transform t = o is Component c ? c.transform : (o as GameObject)?.transform;
                if (t != null && !roots.Contains(t)) roots.Add(t);
            }
            return roots;
        }
        /// <summary>Could this picture be a window's box: not a shade or blocker, and with a
        /// picture or a visible colour and a window-like name.</summary>
        private static bool CouldBeWindow(Image img)
        {
            if (img == null || !img.enabled) return false;
            if (img.name.IndexOf("darken", StringComparison.OrdinalIgnoreCase) >= 0
                || img.name.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Any picture with a sprite passes; a picture without one must be visible and named
            // like a background, panel, window or frame.
            if (img.sprite != null) return true;
            return img.color.a > 0.01f && Regex.IsMatch(img.name, "bkg|background|panel|window|frame", RegexOptions.IgnoreCase);
        }
        /// <summary>The game's quit and log-out dialogs: ring and brown on their box.</summary>
        private static void QuitDialogs()
        {
            Menu menu = Menu.instance;
            if (menu == null) return;
            // rings that ended up on a darken shade go
            foreach (KeyValuePair<RectTransform, RingFollower> kv in Snap(_rings, _snapA))
            {
                // Snap copies _rings into _snapA first, so entries can be removed inside the loop.
                if (kv.Key == null || kv.Key.name.IndexOf("darken", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
                _rings.Remove(kv.Key);
                TintBackground(kv.Key, false, -1f);
            }
            // For each active dialog root, the largest window-like picture of at least 120x60 that
            // is not screen-sized is the box; its ring state is switched on and it gets the skin.
            foreach (Transform root in MenuDialogRoots(menu))
            {
                if (root == null || !root.gameObject.activeInHierarchy) continue;
                Image best = null;
                float area = 0f;
                Canvas rc = root.GetComponentInParent<Canvas>();
                Vector2 sc = rc != null ? ((RectTransform)rc.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
                foreach (Image im in root.GetComponentsInChildren<Image>(false))
                {
                    Rect q = im.rectTransform.rect;
                    if (q.width < 120f || q.height < 60f || !CouldBeWindow(im)) continue;
                    if (q.width >= sc.x * 0.9f && q.height >= sc.y * 0.9f) continue;
                    float ar = q.width * q.height;
                    if (ar > area) { area = ar; best = im; }
                }
                if (best == null) continue;
                if (_quitSeen.Add(best.GetInstanceID()))
                    BrareViaPlugin.Log.LogInfo("Inventory look: ring round the '" + root.name + "' window ('" + best.name + "').");
                Apply(best.rectTransform, true, 97, false);
                TintBackground(best.rectTransform, Brown.Value, Opacity);
            }
        }
        /// <summary>The game's tooltip above every other canvas.</summary>
        private static void TooltipOnTop()
        {
            if (!_tipLooked)
            {
                _tipLooked = true;
                _tipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");
            }
            // m_tooltip is read as a static field and may hold a GameObject or a component.
            object o = _tipField?.GetValue(null);
            GameObject tip = o is GameObject g ? g : (o as Component)?.gameObject;
            if (tip == null || !tip.activeInHierarchy) return;
            Canvas c = tip.GetComponent<Canvas>();
            // A Canvas is added when missing so the tooltip sorts on its own. Override sorting at
            // order 32200 keeps it above the dialogs OnTop raises, since those take their base
            // from canvases below 31000.
            if (c == null) c = tip.AddComponent<Canvas>();
            if (!c.overrideSorting) c.overrideSorting = true;
            if (c.sortingOrder != 32200) c.sortingOrder = 32200;
        }
        /// <summary>Loads the skin pictures ahead of their first use.</summary>
        internal static void Preload()
        {
            // Each load has its own try, so one missing picture does not stop the others.
            try { SkinSprite(); } catch { }
            try { ButtonSkin.Picture(); } catch { }
            try { TabLook.Picture(); } catch { }
        }
        /// <summary>End of every frame: the tooltip and pop-up at once, the inventory right after it
        /// opens, and the menus for a second after any of their windows changes.</summary>
        internal static void EndOfFrame()
        {
            try { TooltipOnTop(); } catch { }
            try { PopupWindows(); } catch { }
            bool open = false;
            try { open = InventoryGui.instance != null && InventoryGui.IsVisible(); } catch { }
            // On the frame the inventory opens, a 0.08 s stretch starts in which the inventory
            // part and its buttons are redone every frame.
            if (open && !_invWasOpenEof) { _invHotUntil = Time.unscaledTime + 0.08f; _nextTabs = 0f; }
            _invWasOpenEof = open;
            if (open && Time.unscaledTime <= _invHotUntil)
            {
                try { InventoryPart(); SkinButtons(); } catch { }
            }
            // a signature of which menu windows are open
            int sig = 0;
            // Signature bits: 1 when the menu is visible, 2 when the settings window is active,
            // and 4, 8, 16 and 32 for each of the four named menu objects that is active.
            try { if (Menu.IsVisible()) sig |= 1; } catch { }
            try
            {
                Menu menu = Menu.instance;
                if (menu != null)
                {
                    int bit = 4;
                    foreach (string n in new string[] { "m_quitDialog", "m_logoutDialog", "m_menuDialog", "m_root" })
                    {
                        object o = Fast.Field<object>(menu, n);
                        GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                        if (go != null && go.activeInHierarchy) sig |= bit;
                        bit <<= 1;
                    }
                    // Each dialog root adds a base-3 digit (1 active, 0 not). Three roots that are
                    // active, inactive and active give 1*9 + 0*3 + 1 = 10, which is XORed in at
                    // bit 12.
                    int roots = 0;
                    foreach (Transform t in MenuDialogRoots(menu))
                        roots = roots * 3 + (t != null && t.gameObject.activeInHierarchy ? 1 : 0);
                    sig ^= roots << 12;
                }
            }
            catch { }
            try
            {
                Component s = SettingsInstance();
                if (s != null && s.gameObject.activeInHierarchy) sig |= 2;
            }
            catch { }
            try
            {
                FejdStartup fs = FejdStartup.instance;
                if (fs != null)
                {
                    if (_fejdFields == null)
                        _fejdFields = typeof(FejdStartup).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .Where(f => f.FieldType == typeof(GameObject)).ToArray();
                    // The activity of the start screen's GameObject fields is folded into a hash
                    // seeded with 17 and multiplied by 31, then XORed in at bit 8. A zero result
                    // becomes 1<<30, so the start screen never reads as no menu.
                    int h = 17;
                    foreach (FieldInfo f in _fejdFields)
                    {
                        GameObject go = f.GetValue(fs) as GameObject;
                        h = h * 31 + (go != null && go.activeInHierarchy ? 1 : 0);
                    }
                    sig ^= h << 8;
                    if (sig == 0) sig = 1 << 30;
                }
            }
            catch { }
            // A change to any non-zero signature opens one second of per-frame menu sweeps, forces
            // the main-menu search and schedules a window probe 0.4 s later. A change to zero is
            // only stored.
            if (sig != _menuSig)
            {
                _menuSig = sig;
                if (sig != 0)
                {
                    _menuHotUntil = Time.unscaledTime + 1f;
                    _nextMenuScan = 0f;
                    _probeAt = Time.unscaledTime + 0.4f;
                    _probeSig = sig;
                }
            }
            if (_probeAt > 0f && Time.unscaledTime >= _probeAt)
            {
                _probeAt = 0f;
                try { ProbeWindows(_probeSig); } catch { }
            }
            // Outside that second, or with no menu at all, the menus wait for Tick's half-second
            // pass.
            if (sig == 0 || Time.unscaledTime > _menuHotUntil) return;
            try { DialogBackgrounds(); } catch { }
            try { if (QuitRing.Value) QuitDialogs(); } catch { }
            try { if (MenuRing.Value) MenuWindows(); } catch { }
            try { GameSettings(); } catch { }
            try { ConnectionPanel(); } catch { }
            try { SkinButtons(); } catch { }
        }
        /// <summary>Lists the big pictures of the open menus in the log (a few times per session),
        /// so new windows can be found.</summary>
        private static void ProbeWindows(int sig)
        {
            // At most 12 probes per session. Each lists active pictures of at least 150x80 under
            // the menu, start screen and settings roots, with their size, sprite and whether a
            // ring is known for them.
            if (_probeCount++ >= 12) return;
            List<Transform> roots = new List<Transform>();
            if (Menu.instance != null) roots.Add(Menu.instance.transform);
            FejdStartup fs = FejdStartup.instance;
            if (fs != null) roots.Add(fs.transform);
            try
            {
                Component s = SettingsInstance();
                if (s != null) roots.Add(s.transform);
            }
            catch { }
            StringBuilder sb = new StringBuilder("Window probe (menu state " + sig + "):");
            int n = 0;
            foreach (Transform root in roots)
            {
                foreach (Image im in root.GetComponentsInChildren<Image>(false))
                {
                    if (im == null || !im.enabled || !im.gameObject.activeInHierarchy) continue;
                    Rect q = im.rectTransform.rect;
                    if (q.width < 150f || q.height < 80f) continue;
                    string path = im.name;
                    // The path is built upward to the root's own name and stops growing once it
                    // passes 90 characters.
                    for (Transform p = im.transform.parent; p != null && p != root.parent && path.Length < 90; p = p.parent)
                        path = p.name + "/" + path;
                    bool ringed = _rings.ContainsKey(im.rectTransform);
                    sb.Append("\n  ").Append(path).Append("  ").Append(Mathf.RoundToInt(q.width)).Append("x").Append(Mathf.RoundToInt(q.height))
                        .Append("  picture=").Append(im.sprite != null ? im.sprite.name : "none").Append("  ring=").Append(ringed ? "yes" : "NO");
                    // The count runs across all roots, so about 40 lines in total reach the log.
                    if (++n >= 40) break;
                }
            }
            BrareViaPlugin.Log.LogInfo(sb.ToString());
        }
        /// <summary>Registers one of the mod's own window roots for button dressing.</summary>
        internal static void ModRoot(int i, GameObject go)
        {
            // Indexes outside 0-2 are ignored; passing null clears a slot.
            if (i >= 0 && i < _modRoots.Length) _modRoots[i] = go;
        }
        /// <summary>Buttons of the game's menu, settings, inventory, start screen and the mod's windows.</summary>
        internal static void SkinButtons()
        {
            // ButtonSkin.On gates all button dressing.
            if (!ButtonSkin.On) return;
            try { if (Menu.instance != null && Menu.IsVisible()) ButtonSkin.Skin(Menu.instance.transform, null, null); } catch { }
            try
            {
                Component s = SettingsInstance();
                if (s != null && s.gameObject.activeInHierarchy) ButtonSkin.Skin(s.transform, null, null);
            }
            catch { }
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
            {
                bool vis = false;
                try { vis = InventoryGui.IsVisible(); } catch { }
                if (vis)
                {
                    // the Interface box: the nearest parent of the player name with a few buttons
                    if (_iface == null)
                    {
                        try
                        {
                            Component pn = Fast.Field<Component>(gui, "m_playerName");
                            Transform t = pn != null ? pn.transform.parent : null;
                            // Climbs from the player name's parent until a transform holds at
                            // least three buttons (inactive ones counted). It stops after four
                            // levels and never passes the inventory root.
                            for (int up = 0; t != null && t != gui.transform && up < 4 && t.GetComponentsInChildren<Button>(true).Length < 3; t = t.parent, up++) { }
                            // A found box that contains the player or crafting panel is rejected.
                            // With _iface still null, the search runs again on the next call.
                            if (t != null && ((gui.m_player != null && gui.m_player.IsChildOf(t)) || (gui.m_crafting != null && gui.m_crafting.IsChildOf(t))))
                                t = null;
                            _iface = t;
                        }
                        catch { }
                    }
                    Transform extra = _iface;
                    // The inventory root itself is never passed as the extra root.
                    if (extra == gui.transform) extra = null;
                    ButtonSkin.Skin(gui.transform, Fast.Field<RectTransform>(gui, "m_recipeListRoot"), extra);
                }
            }
            try
            {
                FejdStartup fs = FejdStartup.instance;
                if (fs != null)
                {
                    // Built once: the start screen's GameObject fields and its script fields that
                    // are not UI components.
                    if (_fejdSkinFields == null)
                        _fejdSkinFields = typeof(FejdStartup).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .Where(f => f.FieldType == typeof(GameObject)
                                || (typeof(MonoBehaviour).IsAssignableFrom(f.FieldType) && !typeof(UIBehaviour).IsAssignableFrom(f.FieldType)))
                            .ToArray();
                    GameObject main = Fast.Field<GameObject>(fs, "m_mainMenu");
                    foreach (FieldInfo f in _fejdSkinFields)
                    {
                        if (f.Name == "m_mainMenu") continue;
                        object v = f.GetValue(fs);
                        GameObject go = v as GameObject ?? (v as Component)?.gameObject;
                        // Skips empty or inactive objects, the start screen itself, its ancestors
                        // and anything in the main menu, so each window under the start screen is
                        // dressed on its own.
                        if (go == null || go == fs.gameObject || !go.activeInHierarchy || fs.transform.IsChildOf(go.transform)) continue;
                        if (main != null && (go == main || go.transform.IsChildOf(main.transform))) continue;
                        ButtonSkin.Skin(go.transform, main != null ? main.transform : null, null);
                    }
                }
            }
            catch { }
            foreach (GameObject go in _modRoots)
                if (go != null && go.activeInHierarchy) ButtonSkin.Skin(go.transform, null, null);
        }
        private static Component SettingsInstance()
        {
            // Finds the game's Settings type and its static instance member once, and returns null
            // when either is missing. GameSettings shares the same cached fields.
            if (!_settingsLooked)
            {
                _settingsLooked = true;
                _settingsType = AccessTools.TypeByName("Settings");
                if (_settingsType != null)
                {
                    _settingsField = _settingsType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? _settingsType.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _settingsProp = _settingsType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (_settingsType == null || (_settingsField == null && _settingsProp == null)) return null;
            return (_settingsField != null ? _settingsField.GetValue(null) : _settingsProp.GetValue(null, null)) as Component;
        }

        // Windows seen by the settings, dialog and connection sweeps (logged once).
        private static readonly HashSet<int> _settingsSeen = new HashSet<int>();
        /// <summary>
        /// Alpha each inventory-dialog background had when first seen; having a key also marks that
        /// background as logged.
        /// </summary>
        private static readonly Dictionary<Image, float> _dialogAlpha = new Dictionary<Image, float>();
        /// <summary>
        /// Boxes ringed as inventory dialogs: DialogBackgrounds keeps their rings, and Fade does
        /// not fade them.
        /// </summary>
        private static readonly HashSet<RectTransform> _dialogRings = new HashSet<RectTransform>();
        /// <summary>
        /// Last time OnTop recomputed a dialog's sorting order.
        /// </summary>
        private static float _topAt = -100f;

        /// <summary>The game's settings window and the dialogs it opens.</summary>
        private static FieldInfo[] _settingsDialogFields;
        /// <summary>
        /// Dresses the settings window itself, then each of its open dialogs. Dialogs are active
        /// children with dialog-like names plus the active values of the script's dialog-like
        /// fields, merged without duplicates.
        /// </summary>
        private static void GameSettings()
        {
            if (!_settingsLooked)
            {
                _settingsLooked = true;
                _settingsType = AccessTools.TypeByName("Settings");
                if (_settingsType != null)
                {
                    _settingsField = _settingsType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? _settingsType.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _settingsProp = _settingsType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (_settingsType == null || (_settingsField == null && _settingsProp == null)) return;
            Component inst = (_settingsField != null ? _settingsField.GetValue(null) : _settingsProp.GetValue(null, null)) as Component;
            if (inst == null || !inst.gameObject.activeInHierarchy) return;
            DressWindow(inst.transform, "the game's settings window");
            // its dialogs: children named like one, plus dialog fields of the settings script
            List<Transform> dlgs = new List<Transform>();
            foreach (Transform t in inst.GetComponentsInChildren<Transform>(false))
                if (t != inst.transform && t.gameObject.activeInHierarchy
                    && Regex.IsMatch(t.name, "dialog|popup|confirm|resolution|countdown|prompt", RegexOptions.IgnoreCase))
                    dlgs.Add(t);
            if (_settingsDialogFields == null)
                _settingsDialogFields = _settingsType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType))
                        && Regex.IsMatch(f.Name, "dialog|popup|confirm|resolution|countdown|prompt", RegexOptions.IgnoreCase))
                    .ToArray();
            foreach (FieldInfo f in _settingsDialogFields)
            {
                object o = null;
                try { o = f.GetValue(inst); } catch { }
                Transform dt = o is Component c ? c.transform : (o as GameObject)?.transform;
                if (dt != null && dt.gameObject.activeInHierarchy && !dlgs.Contains(dt)) dlgs.Add(dt);
            }
            // only the outermost of nested dialogs
            foreach (Transform dt in dlgs.ToList())
                if (dlgs.Any(o => o != dt && dt.IsChildOf(o))) dlgs.Remove(dt);
            // After the nesting filter, a dialog inside another listed dialog is covered by the
            // outer one: a confirm child inside a resolution dialog is dressed only as part of
            // that dialog.
            foreach (Transform dt in dlgs)
            {
                DressDialog(dt, "a dialog of the game's settings ('" + dt.name + "')");
                try { ButtonSkin.Skin(dt, null, null); } catch { }
            }
        }
        /// <summary>Dress a dialog: its biggest window-like picture gets the window skin (and the ring).</summary>
        private static void DressDialog(Transform root, string what)
        {
            // Candidates must pass CouldBeWindow, be at least 150x80 and not be screen-sized. The
            // largest is skinned, and ringed when QuitRing is on.
            Canvas canvas = root.GetComponentInParent<Canvas>();
            Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
            Image best = null;
            float area = 0f;
            foreach (Image im in root.GetComponentsInChildren<Image>(false))
            {
                if (!CouldBeWindow(im)) continue;
                Rect q = im.rectTransform.rect;
                if (q.width < 150f || q.height < 80f) continue;
                if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                float a = q.width * q.height;
                if (a > area) { area = a; best = im; }
            }
            if (best == null) return;
            if (_settingsSeen.Add(best.GetInstanceID()))
                BrareViaPlugin.Log.LogInfo("Inventory look: " + what + " ('" + best.name + "') in the inventory's look.");
            TintBackground(best.rectTransform, Brown.Value, Opacity);
            if (QuitRing.Value) Apply(best.rectTransform, true, 98, false);
        }
        /// <summary>The game's own windows (settings, connection panel): the biggest picture below
        /// the instance gets the window skin (and the ring).</summary>
        private static void DressWindow(Transform inst, string what)
        {
            Canvas canvas = inst.GetComponentInParent<Canvas>();
            Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
            Image best = null;
            float area = 0f;
            foreach (Image im in inst.GetComponentsInChildren<Image>(false))
            {
                // Pictures without a sprite count only when already remembered in _original. The
                // box must be at least 200x150, not screen-sized and not a darken shade.
                if (im.sprite == null && !_original.ContainsKey(im)) continue;
                Rect q = im.rectTransform.rect;
                if (q.width < 200f || q.height < 150f) continue;
                if (q.width >= screen.x * 0.9f && q.height >= screen.y * 0.9f) continue;
                if (im.name.IndexOf("darken", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (q.width * q.height > area) { area = q.width * q.height; best = im; }
            }
            if (best == null) return;
            if (_settingsSeen.Add(best.GetInstanceID()))
                BrareViaPlugin.Log.LogInfo("Inventory look: " + what + " ('" + best.name + "') in the inventory's look.");
            TintBackground(best.rectTransform, Brown.Value, Opacity);
            if (QuitRing.Value) Apply(best.rectTransform, true, 99, false);
        }
        /// <summary>The connection panel (F2): found through its own instance field.</summary>
        private static bool _connLooked;
        private static FieldInfo _connField, _connRoot;
        private static PropertyInfo _connProp;
        private static void ConnectionPanel()
        {
            // The type and its members are looked up once; the static m_instance is tried before
            // instance.
            if (!_connLooked)
            {
                _connLooked = true;
                Type ct = AccessTools.TypeByName("ConnectPanel");
                if (ct != null)
                {
                    _connField = ct.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? ct.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _connProp = ct.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // the panel's m_root, when it has one, is the window
                    _connRoot = ct.GetField("m_root", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (_connField == null && _connProp == null) return;
            Component inst = (_connField != null ? _connField.GetValue(null) : _connProp.GetValue(null, null)) as Component;
            if (inst == null) return;
            object r = _connRoot != null ? _connRoot.GetValue(inst) : null;
            // m_root may hold a Transform or a GameObject; without it, the instance's own
            // transform is dressed.
            Transform root = r as Transform ?? (r as GameObject)?.transform ?? inst.transform;
            if (root == null || !root.gameObject.activeInHierarchy) return;
            DressWindow(root, "the connection panel (F2)");
        }
        /// <summary>The inventory's dialogs (trophies, skills, texts, achievements), found by field name.</summary>
        private static List<Transform> DialogRoots(InventoryGui gui)
        {
            List<Transform> roots = new List<Transform>();
            // The six field names are resolved once; names the game lacks are left out without
            // error.
            if (_dialogRootFields == null)
            {
                List<FieldInfo> fs = new List<FieldInfo>();
                foreach (string n in new string[] { "m_trophiesPanel", "m_skillsDialog", "m_textsDialog", "m_achievementsPanel", "m_achievementsDialog", "m_achievements" })
                {
                    FieldInfo f = AccessTools.Field(typeof(InventoryGui), n);
                    if (f != null) fs.Add(f);
                }
                _dialogRootFields = fs.ToArray();
            }
            foreach (FieldInfo f in _dialogRootFields)
            {
                object o = null;
                try { o = f.GetValue(gui); } catch { }
                Transform t = o is Component c ? c.transform : (o as GameObject)?.transform;
                if (t != null && !roots.Contains(t)) roots.Add(t);
            }
            return roots;
        }
        private static FieldInfo[] _dialogRootFields;

        /// <summary>Open inventory dialogs get the window's brown and a ring, stand on top, and
        /// may fade the windows behind them.</summary>
        private static void DialogBackgrounds()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            List<Transform> roots = DialogRoots(gui);
            // rings inside a dialog that are not the dialog's own: destroyed, the background taken back
            foreach (KeyValuePair<RectTransform, RingFollower> kv in Snap(_rings, _snapB))
            {
                // Rings recorded as dialog boxes are kept. Any other ring whose panel lies under a
                // dialog root, whether that dialog is open or closed, is destroyed and its
                // background restored.
                if (kv.Key == null || _dialogRings.Contains(kv.Key)) continue;
                bool inDialog = false;
                foreach (Transform r in roots) if (kv.Key.IsChildOf(r)) { inDialog = true; break; }
                if (!inDialog) continue;
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
                _rings.Remove(kv.Key);
                TintBackground(kv.Key, false);
            }
            // One opacity for every dialog box and background in this pass.
            float a = Opacity;
            bool anyOpen = false;
            foreach (Transform root in roots)
            {
                if (!root.gameObject.activeInHierarchy) continue;
                // the dialog's box: the biggest picture below it
                Image biggest = null;
                float area = 0f;
                Canvas rc = root.GetComponentInParent<Canvas>();
                Vector2 sc = rc != null ? ((RectTransform)rc.rootCanvas.transform).rect.size : new Vector2(1920, 1080);
                // Unlike the other searches, no name or sprite filter applies here: the largest
                // picture of at least 150x120 that is not screen-sized is the box.
                foreach (Image im in root.GetComponentsInChildren<Image>(false))
                {
                    Rect q = im.rectTransform.rect;
                    if (q.width < 150f || q.height < 120f) continue;
                    if (q.width >= sc.x * 0.9f && q.height >= sc.y * 0.9f) continue; // a screen shade, not a window
                    float ar = q.width * q.height;
                    if (ar > area) { area = ar; biggest = im; }
                }
                if (biggest != null)
                {
                    if (_dialogRings.Add(biggest.rectTransform))
                        BrareViaPlugin.Log.LogInfo("Inventory look: ring round '" + root.name + "' ('" + biggest.name + "').");
                    Apply(biggest.rectTransform, true, 107, false);
                    RingFollower rf;
                    // A ring already known for the box is moved under the dialog root and made
                    // JustBehind, so it sorts with the dialog that OnTop lifts above the other
                    // canvases.
                    if (_rings.TryGetValue(biggest.rectTransform, out rf) && rf != null && rf.Home != root)
                    {
                        rf.Home = root;
                        rf.JustBehind = true;
                        rf.transform.SetParent(root, false);
                    }
                    TintBackground(biggest.rectTransform, Brown.Value, a);
                }
                OnTop(root);
                anyOpen = true;
                // Large wood-panel or bkg pictures inside the dialog get the window opacity as
                // their alpha; the first alpha of each is recorded and logged once.
                foreach (Image im in root.GetComponentsInChildren<Image>(false))
                {
                    if (im == null || im.sprite == null) continue;
                    if (!im.sprite.name.StartsWith("woodpanel", StringComparison.OrdinalIgnoreCase)
                        && im.name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (im.rectTransform.rect.width < 150f || im.rectTransform.rect.height < 150f) continue;
                    if (!_dialogAlpha.ContainsKey(im))
                    {
                        _dialogAlpha[im] = im.color.a;
                        BrareViaPlugin.Log.LogInfo(string.Format("Inventory look: '{0}' background '{1}' at {2:0%}.", root.name, im.name, a));
                    }
                    Color c = im.color;
                    if (!Mathf.Approximately(c.a, a)) { c.a = a; im.color = c; }
                }
            }
            // Fading follows whether any dialog root was active and the FadeBehind setting;
            // otherwise Fade brings the faded windows back.
            Fade(gui, anyOpen && FadeBehind.Value);
        }
        /// <summary>Stand a dialog's root above the game's other canvases (rechecked every few seconds).</summary>
        private static void OnTop(Transform root)
        {
            Canvas dc = root.GetComponent<Canvas>();
            // A root that already sorts on its own is rechecked only once 3 s have passed since
            // the last recheck, a timer shared by all dialogs.
            if (dc != null && dc.overrideSorting && Time.unscaledTime - _topAt < 3f) return;
            _topAt = Time.unscaledTime;
            int top = 0;
            // The base is the highest sorting order among other active overlay or self-sorting
            // canvases below 31000. The dialog takes five above it: a highest order of 20 gives
            // 25.
            foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (c == null || !c.isActiveAndEnabled || c.transform.IsChildOf(root)) continue;
                if (c.renderMode != RenderMode.ScreenSpaceOverlay && !c.overrideSorting) continue;
                if (c.sortingOrder >= 31000) continue;
                top = Mathf.Max(top, c.sortingOrder);
            }
            Canvas own = root.GetComponent<Canvas>() ?? root.gameObject.AddComponent<Canvas>();
            // A GraphicRaycaster is added alongside the Canvas, so the dialog's controls still
            // receive clicks once it sorts on its own.
            if (root.GetComponent<GraphicRaycaster>() == null) root.gameObject.AddComponent<GraphicRaycaster>();
            own.overrideSorting = true;
            if (own.sortingOrder != top + 5) own.sortingOrder = top + 5;
        }
        /// <summary>Windows behind an open dialog faded to FadeAlpha; off: taken back to full.</summary>
        private static readonly Dictionary<GameObject, CanvasGroup> _faded = new Dictionary<GameObject, CanvasGroup>();
        private static void Fade(InventoryGui gui, bool on)
        {
            // Off: every CanvasGroup it set goes back to full alpha and the record is cleared.
            // CanvasGroups it added stay on their objects.
            if (!on)
            {
                if (_faded.Count == 0) return;
                foreach (var kv in _faded) { if (kv.Value != null) kv.Value.alpha = 1f; }
                _faded.Clear();
                return;
            }
            // Faded objects are the inventory's three panels, the neighbouring windows and every
            // ring holder except dialog rings.
            List<GameObject> behind = new List<GameObject>();
            foreach (RectTransform w in new RectTransform[] { gui.m_player, gui.m_crafting, gui.m_container })
                if (w != null) behind.Add(w.gameObject);
            foreach (RectTransform w in _otherPanels) if (w != null) behind.Add(w.gameObject);
            foreach (var kv in _rings) if (kv.Value != null && !_dialogRings.Contains(kv.Key)) behind.Add(kv.Value.gameObject);
            float f = Mathf.Clamp01(FadeAlpha.Value);
            foreach (GameObject o in behind)
            {
                if (o == null) continue;
                CanvasGroup cg;
                // An existing CanvasGroup is reused before a new one is added, and the alpha is
                // written only when it changes.
                if (!_faded.TryGetValue(o, out cg) || cg == null) { cg = o.GetComponent<CanvasGroup>() ?? o.AddComponent<CanvasGroup>(); _faded[o] = cg; }
                if (!Mathf.Approximately(cg.alpha, f)) cg.alpha = f;
            }
        }
        private static bool IsIcon(Image img)
        {
            // Name-based: any picture whose name contains icon, in any case.
            return img.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <returns>How many tabs are dressed.</returns>
        private static int TintTabs(InventoryGui gui)
        {
            // Dresses the inventory's side tabs and its armour, weight or coin groups. It returns
            // how many pictures it took this time, which the caller uses to choose when to come
            // back.
            if (gui.m_player == null) return 0;
            Rect panel = ScreenRect(gui.m_player);
            PanelColour();
            // tabs that are icons or belong to a chest window: their own look back
            foreach (KeyValuePair<Image, Orig> kv in Snap(_tabOrig, _snapC))
            {
                // Remembered tabs that are now destroyed, named like icons, or inside the chest
                // window get their saved look back and are forgotten; Snap lets the loop remove
                // them from _tabOrig.
                if (kv.Key == null || IsIcon(kv.Key) || (gui.m_container != null && kv.Key.transform.IsChildOf(gui.m_container)))
                {
                    if (kv.Key != null)
                    {
                        kv.Key.sprite = kv.Value.Sprite;
                        kv.Key.type = kv.Value.Type;
                        kv.Key.material = kv.Value.Material;
                        kv.Key.color = kv.Value.Color;
                    }
                    _tabOrig.Remove(kv.Key);
                }
            }
            // the player panel's children, plus grandchildren named like armour, weight or coins
            List<Transform> groupTabs = new List<Transform>();
            // Tab candidates are every direct child of the player panel, plus those children's
            // children named like armour, weight, purse, trash, delete or coin.
            foreach (Transform t in gui.m_player) { groupTabs.Add(t); foreach (Transform f in t) if (Regex.IsMatch(f.name, "armor|armour|weight|purse|trash|delete|coin", RegexOptions.IgnoreCase)) groupTabs.Add(f); }
            // such groups anywhere in the inventory, outside chests and inventory grids
            List<Transform> inGroups = new List<Transform>();
            // Group candidates are active transforms under the inventory with such a name (gold
            // included), outside the chest window and outside inventory grids.
            foreach (Transform t in gui.GetComponentsInChildren<Transform>(false))
                if (t != gui.m_player && Regex.IsMatch(t.name, "armor|armour|weight|purse|trash|delete|coin|gold", RegexOptions.IgnoreCase)
                    && !(gui.m_container != null && t.IsChildOf(gui.m_container)) && t.GetComponentInParent<InventoryGrid>() == null)
                    inGroups.Add(t);
            HashSet<Image> hinges = new HashSet<Image>(); // the biggest pictures of each group
            HashSet<Image> hiddenInGroup = new HashSet<Image>(); // ... of these, all but the first of a group
            foreach (Transform g in inGroups)
            {
                // ga is the largest area of any non-icon picture in the group.
                float ga = 0f;
                Image[] gsImgs = g.GetComponentsInChildren<Image>(false);
                foreach (Image im in gsImgs)
                {
                    if (im == null || IsIcon(im)) continue;
                    Rect q = im.rectTransform.rect; ga = Mathf.Max(ga, q.width * q.height);
                }
                bool first = true;
                // Largest first: a picture joins when it is enabled, has a sprite or a remembered
                // original, covers at least half of ga, is outside a grid, and is at most half the
                // player panel each way. The first one to join stays visible and the rest are
                // hidden. With ga 4000, a picture of 2400 joins and one of 1600 does not.
                foreach (Image im in gsImgs.OrderByDescending(x => x != null ? x.rectTransform.rect.width * x.rectTransform.rect.height : 0f))
                {
                    if (im == null || IsIcon(im) || !im.enabled
                        || (im.sprite == null && !_tabOrig.ContainsKey(im))) continue;
                    if (im.rectTransform.rect.width * im.rectTransform.rect.height < ga * 0.5f) continue;
                    if (im.GetComponentInParent<InventoryGrid>() != null) continue;
                    if (hinges.Contains(im)) continue;
                    Rect r = ScreenRect(im.rectTransform);
                    if (r.width > panel.width * 0.5f || r.height > panel.height * 0.5f) continue; // a whole window, not a tab
                    hinges.Add(im); if (!first) hiddenInGroup.Add(im); first = false;
                }
            }
            List<Image> gold = new List<Image>(hinges);
            // tabs beside the player panel's right edge
            foreach (Transform t in groupTabs)
            {
                // Side tabs are active children that have children of their own, are not icons,
                // grids, the chest window or its parents, are centred more than 2 pixels right of
                // the player panel's right edge, and are at most half its width.
                Image im = t.GetComponent<Image>();
                if (im == null || hinges.Contains(im)) continue;
                if (!t.gameObject.activeInHierarchy || t.childCount == 0) continue;
                if (IsIcon(im)) continue;
                if (gui.m_container != null && (t == gui.m_container || gui.m_container.IsChildOf(t))) continue;
                if (t.GetComponent("InventoryGrid") != null) continue; // inventories keep their own look
                Rect tr = ScreenRect(im.rectTransform);
                if (tr.center.x <= panel.xMax - 2f || tr.width > panel.width * 0.5f) continue;
                gold.Add(im);
            }
            foreach (Image im in gold)
            {
                if (im == null || !im.gameObject.activeInHierarchy) continue;
                Orig orig;
                // The original is saved on first sight so it can be put back later.
                if (!_tabOrig.TryGetValue(im, out orig))
                {
                    orig = new Orig { Color = im.color, Sprite = im.sprite, Material = im.material, Type = im.type };
                    _tabOrig[im] = orig;
                    BrareViaPlugin.Log.LogInfo("Inventory look: tab '" + im.name + "' takes the inventory's brown.");
                }
                // With the game's tab skin, each picture is put back and forgotten at once.
                if (TabLook.IsGame)
                {
                    // Game skin: the tabs' own pictures
                    im.sprite = orig.Sprite;
                    im.type = orig.Type;
                    im.material = orig.Material;
                    im.color = orig.Color;
                    TabDecor(im, false);
                    _tabOrig.Remove(im);
                    continue;
                }
                if (hiddenInGroup.Contains(im)) // several pictures in one group: only the biggest shows
                {
                    Color u = im.color; u.a = 0f;
                    if (im.color != u) im.color = u;
                    continue;
                }
                // With a tab picture, the tab shows it in white. Without one, a plain white
                // picture named after the tab's original takes the button colour.
                Sprite tabPic = TabLook.Picture();
                Sprite tabSprite = tabPic != null ? tabPic : Plain(orig.Sprite);
                Color tabColor = tabPic != null ? Color.white : VikingStyle.ButtonBg;
                if (im.sprite != tabSprite) im.sprite = tabSprite;
                if (im.type != Image.Type.Simple) im.type = Image.Type.Simple;
                if (im.material != im.defaultMaterial) im.material = null;
                if (im.color != tabColor) im.color = tabColor;
                TabDecor(im, true);
                // Dressed tabs are lifted over rings and overlapping windows on every call.
                RaiseOverRings(im.transform);
            }
            return gold.Count;
        }
        private static readonly Dictionary<Image, Orig> _tabOrig = new Dictionary<Image, Orig>();
        // Tab decoration: an outline, thin lines and a hover effect.
        private static readonly Dictionary<Image, List<UnityEngine.Object>> _tabDecor = new Dictionary<Image, List<UnityEngine.Object>>();
        private static void TabDecor(Image img, bool on)
        {
            if (img == null) return;
            // Off destroys everything added for the picture and forgets it.
            if (!on)
            {
                List<UnityEngine.Object> list;
                if (_tabDecor.TryGetValue(img, out list))
                {
                    foreach (UnityEngine.Object o in list) if (o != null) UnityEngine.Object.Destroy(o);
                    _tabDecor.Remove(img);
                }
                return;
            }
            // Decor is added once per picture: an Outline, thin lines kept out of layout, and a
            // RuneHover with no runes that drives the Outline.
            if (_tabDecor.ContainsKey(img)) return;
            List<UnityEngine.Object> made = new List<UnityEngine.Object>();
            Outline border = img.gameObject.AddComponent<Outline>();
            border.effectColor = VikingStyle.BorderIdle;
            border.effectDistance = new Vector2(1.5f, -1.5f);
            border.useGraphicAlpha = false;
            made.Add(border);
            List<GameObject> lines = new List<GameObject>();
            VikingStyle.Lines(img.transform, 3f, new Color(0.35f, 0.6f, 1f, 0.35f), 1f, lines);
            foreach (GameObject l in lines)
            {
                l.AddComponent<LayoutElement>().ignoreLayout = true;
                made.Add(l);
            }
            RuneHover hov = img.gameObject.AddComponent<RuneHover>();
            hov.Runes = new Image[0];
            hov.Border = border;
            made.Add(hov);
            _tabDecor[img] = made;
        }
        /// <summary>A skin setting changed: look again at the next pass.</summary>
        internal static void RefreshSoon()
        {
            _next = 0f;
            _nextTabs = 0f;
            _nextScan = 0f;
        }

        /// <summary>A tab over the rings and over the other windows it overlaps.</summary>
        private static void RaiseOverRings(Transform tab)
        {
            // For each active ring, a tab inside the ringed panel only sets the ring's PartsInside
            // flag; any other tab is raised over the ring holder.
            foreach (KeyValuePair<RectTransform, RingFollower> kv in _rings)
            {
                RingFollower f = kv.Value;
                if (f == null || !f.gameObject.activeInHierarchy || f.Target == null) continue;
                if (tab.IsChildOf(f.Target)) f.PartsInside = true;
                else RaiseOver(tab, f.transform);
            }
            Rect tr = ScreenRect((RectTransform)tab);
            // The tab is then raised over each active neighbouring window whose screen rectangle
            // overlaps its own, unless one contains the other.
            foreach (RectTransform w in _otherPanels)
            {
                if (w == null || !w.gameObject.activeInHierarchy) continue;
                if (tab.IsChildOf(w) || w.IsChildOf(tab)) continue;
                if (!ScreenRect(w).Overlaps(tr)) continue;
                RaiseOver(tab, w);
            }
        }

        /// <summary>Order a tab above another panel under their common parent.</summary>
        private static void RaiseOver(Transform tab, Transform other)
        {
            if (tab.IsChildOf(other)) return;
            // can holds the other transform and all of its parents; best climbs from the tab to
            // its ancestor directly under p, the nearest shared ancestor.
            HashSet<Transform> can = new HashSet<Transform>();
            for (Transform t = other; t != null; t = t.parent) can.Add(t);
            Transform best = tab, p = tab.parent;
            while (p != null && !can.Contains(p)) { best = p; p = p.parent; }
            if (p == null) return;
            Transform ub = other;
            while (ub != null && ub.parent != p) ub = ub.parent;
            if (ub == null || ub == best) return;
            if (tab is RectTransform trt)
            {
                // the branch holds something much bigger than the tab (a whole window): left where it is
                Rect tr2 = ScreenRect(trt);
                float ta = Mathf.Max(1f, tr2.width * tr2.height);
                // If any picture in the tab's branch covers more than three times the tab's screen
                // area, the branch holds more than the tab and stays in place.
                foreach (Image cim in best.GetComponentsInChildren<Image>(false))
                {
                    Rect c = ScreenRect(cim.rectTransform);
                    if (c.width * c.height > ta * 3f) return;
                }
            }
            // Only moves up: the branch takes ub's index, which puts it just after ub (branch 2
            // and ub 5 end as ub 4 and branch 5). The branch is then marked TabAbove.
            if (best.GetSiblingIndex() < ub.GetSiblingIndex())
            {
                best.SetSiblingIndex(ub.GetSiblingIndex());
                if (best.GetComponent<TabAbove>() == null) best.gameObject.AddComponent<TabAbove>();
            }
        }

        /// <summary>How much the given pictures cover a screen point together (0 none, 1 fully).</summary>
        private static float Layered(List<Image> browns, Vector2 at, Image except)
        {
            // Multiplies what shows through each covering picture: two pictures at alpha 0.5 leave
            // 0.25 showing through, so 0.75 is returned. The except picture is left out.
            float through = 1f;
            foreach (Image im in browns)
            {
                if (im == except || im == null) continue;
                if (ScreenRect(im.rectTransform).Contains(at)) through *= 1f - Mathf.Clamp01(im.color.a);
            }
            return 1f - through;
        }

        /// <summary>Other windows drawn with the game's wooden panel, outside the inventory's own panels.</summary>
        private static void ScanOthers(InventoryGui gui)
        {
            // Screen rectangles of the inventory's own active panels; pictures inside these are
            // not separate windows.
            List<Rect> own = new List<Rect>();
            foreach (RectTransform p in new RectTransform[] { gui.m_player, gui.m_container, gui.m_crafting })
                if (p != null && p.gameObject.activeInHierarchy) own.Add(ScreenRect(p));
            List<Image> imgs = new List<Image>();
            imgs.AddRange(gui.GetComponentsInChildren<Image>(false));
            // Scene-wide crafting wood panels from WoodPanels are added to the inventory's own
            // pictures.
            foreach (Image im in WoodPanels())
                if (im != null && im.sprite != null && im.sprite.name.StartsWith("woodpanel_crafting", StringComparison.OrdinalIgnoreCase))
                    imgs.Add(im);
            List<Transform> dialogs = DialogRoots(gui);
            foreach (Image img in imgs)
            {
                if (img == null || img.sprite == null || !img.gameObject.activeInHierarchy) continue;
                // Each candidate must wear a woodpanel sprite, sit outside the inventory dialogs
                // and rings, and be at least 120x120.
                if (!img.sprite.name.StartsWith("woodpanel", StringComparison.OrdinalIgnoreCase)) continue;
                if (dialogs.Any(d => img.transform.IsChildOf(d))) continue;
                if (img.transform.parent != null && img.transform.parent.name == HolderName) continue;
                RectTransform rt = img.rectTransform;
                if (rt.rect.width < 120f || rt.rect.height < 120f) continue;
                Rect r = ScreenRect(rt);
                bool inside = false;
                // A picture centred in one of the own panels and no more than 2 units larger each
                // way belongs to that panel.
                foreach (Rect o in own)
                    if (o.Contains(r.center) && r.width <= o.width + 2f && r.height <= o.height + 2f) { inside = true; break; }
                if (inside) continue;
                if (!KnownWindows.Contains(Key(rt))) KnownWindows.Add(Key(rt));
                _otherPanels.Add(rt);
                if (_others.Add(img.GetInstanceID()))
                    BrareViaPlugin.Log.LogInfo("Inventory look: skin applied to window '" + (img.transform.parent)?.name + "/" + img.name + "' (" + img.sprite.name + ").");
                // The seed cycles through 81-85 by how many windows have been logged.
                Apply(rt, true, 81 + _others.Count % 5, true);
            }
        }

        private static readonly Vector3[] _screenRectCorners = new Vector3[4];
        internal static Rect ScreenRect(RectTransform rt)
        {
            Vector3[] c = _screenRectCorners; // reused, no allocation per call
            rt.GetWorldCorners(c);
            Canvas root = rt.GetComponentInParent<Canvas>();
            // Overlay canvases map without a camera, and other render modes use the root canvas's
            // camera. The shared corner buffer makes this method fit for one call at a time on the
            // main thread.
            Camera cam = root != null && root.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? root.rootCanvas.worldCamera : null;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            // Takes the min and max of two opposite corners, so a flipped rect still gives a
            // positive size.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        private static readonly HashSet<int> _others = new HashSet<int>(); // other windows already logged
        internal static void Apply(RectTransform panel, bool on, int seed, bool recolour = true)
        {
            // Creates no ring. It switches on an existing ring in _rings for this panel, if there
            // is one, then with recolour tints or restores the background at the window opacity.
            if (panel == null) return;
            // a ring seen before follows the setting
            RingFollower f;
            _rings.TryGetValue(panel, out f);
            if (f != null) f.On = on;
            if (recolour) TintBackground(panel, on, AlphaFor(panel));
        }

        /// <summary>Another window registered for the window skin.</summary>
        internal static void RegisterForSkinning(RectTransform panel, int seed)
        {
            if (panel == null) return;
            // Adds the panel to the neighbouring windows so InventoryPart keeps it skinned while
            // Others is on, records its key and skins it now.
            string k = Key(panel);
            _otherPanels.Add(panel);
            if (!KnownWindows.Contains(k)) KnownWindows.Add(k);
            Apply(panel, true, seed, true);
        }
        /// <summary>A window that refreshes its own look: its background in the current skin.</summary>
        internal static void RefreshPanel(RectTransform panel)
        {
            if (panel == null) return;
            _selfSkinned.Add(panel); // the window refreshes its own look: the sweep must not relight it
            Image img = null;
            Transform bgp = panel.Find("Bkg") ?? panel.Find("bkg") ?? panel.Find("Background");
            if (bgp != null) img = bgp.GetComponent<Image>();
            if (img == null) img = panel.GetComponent<Image>();
            if (img == null) return;
            // Same three looks as FollowBrown: the skin, the game's wood panel at the opacity, or
            // the plain panel colour.
            Color alpha = PanelAt(Opacity);
            if (SkinActive)
            {
                if (img.material != null && img.material != img.defaultMaterial) img.material = null;
                Skin(img, alpha);
                return;
            }
            if (GameLook)
            {
                // Game skin: the game's own panel with the opacity setting
                Color green; Sprite greenRock = GameWood(out green);
                if (greenRock != null)
                {
                    if (img.sprite != greenRock) { img.sprite = greenRock; img.type = greenRock.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple; }
                    green.a *= Opacity;
                    if (img.color != green) img.color = green;
                    Material gm = GameWoodMaterial();
                    if (img.material != (gm != null ? gm : img.defaultMaterial)) img.material = gm;
                    return;
                }
            }
            if (img.material != null && img.material != img.defaultMaterial) img.material = null;
            // The plain look needs a flat fill: a missing, skin or wood sprite is replaced by the
            // shared white picture, while other sprites are kept and tinted.
            if (img.sprite == null || IsSkinPicture(img.sprite) || img.sprite == _woodSprite) img.sprite = Plain(null);
            if (img.type != Image.Type.Simple) img.type = Image.Type.Simple;
            if (img.color != alpha) img.color = alpha;
        }
        private static readonly HashSet<RectTransform> _selfSkinned = new HashSet<RectTransform>();

        /// <summary>Every picture with the game's wooden panel, searched at most once a minute and
        /// only while the mouse has been free for a moment.</summary>
        private static List<Image> WoodPanels()
        {
            // The list is refreshed only when the cursor is unlocked and has been for at least 0.5
            // s, Fight.Busy is false, and the last search is a minute old or none was made.
            // Otherwise the cached list comes back with destroyed entries pruned.
            bool free = !(Cursor.lockState == CursorLockMode.Locked);
            if (free && !_woodFree) _freeAt = Time.unscaledTime;
            _woodFree = free;
            if ((free && Time.unscaledTime - _freeAt < 0.5f) || !free || Fight.Busy
                || (_woodAt > 0f && Time.unscaledTime - _woodAt < 60f))
            {
                _wood.RemoveAll(i => i == null);
                return _wood;
            }
            _woodAt = Time.unscaledTime;
            _wood.Clear();
            // The search covers every Image in the scene and keeps those whose sprite name starts
            // with woodpanel.
            foreach (Image im in UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None))
                if (im != null && im.sprite != null && im.sprite.name.StartsWith("woodpanel", StringComparison.OrdinalIgnoreCase)) _wood.Add(im);
            return _wood;
        }
        /// <summary>XPortal's window gets the ring.</summary>
        private static void ScanXPortal()
        {
            // The other mod's assembly is looked up once by a name substring; without it, nothing
            // else runs.
            if (!_xpLooked)
            {
                _xpLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name.IndexOf("xportal", StringComparison.OrdinalIgnoreCase) >= 0) { _xp = a; break; }
                if (_xp != null) BrareViaPlugin.Log.LogInfo("Inventory look: XPortal found (" + _xp.GetName().Name + "); its window gets the ring.");
            }
            if (_xp == null) return;
            // the window only shows with the mouse free
            if (Cursor.lockState == CursorLockMode.Locked) return;
            // Candidates are wood panels of at least 150x150. A new one must be shown to belong to
            // that assembly before its id is remembered; after that, each pass only switches its
            // ring on.
            foreach (Image im in WoodPanels())
            {
                if (im == null || im.sprite == null || !im.gameObject.activeInHierarchy) continue;
                RectTransform rt = im.rectTransform;
                if (rt.rect.width < 150f || rt.rect.height < 150f) continue;
                int ninst = im.GetInstanceID();
                if (!_xpSeen.Contains(ninst))
                {
                    if (!MadeByXPortal(im.transform)) continue;
                    _xpSeen.Add(ninst);
                    BrareViaPlugin.Log.LogInfo("Inventory look: ring round XPortal's window '" + im.name + "'.");
                }
                Apply(rt, true, 91, false);
            }
        }
        private static readonly HashSet<int> _xpSeen = new HashSet<int>();
        private static readonly List<Image> _wood = new List<Image>();
        private static float _woodAt = -100f;
        private static Assembly _xp;
        private static bool _xpLooked;
        private static float _nextXp;
        private static bool _woodFree;
        private static float _freeAt = -100f; // the mouse became free

        /// <summary>Is the picture part of XPortal's window (by name or by a script of XPortal's assembly).</summary>
        private static bool MadeByXPortal(Transform t)
        {
            // Climbs up to ten levels; a matching name or any MonoBehaviour from that assembly on
            // the way is enough.
            for (int up = 0; t != null && up < 10; up++, t = t.parent)
            {
                if (t.name.IndexOf("xportal", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                    if (mb != null && mb.GetType().Assembly == _xp) return true;
            }
            return false;
        }

        private static Color RingColour()
        {
            Color c;
            // Alpha is fixed at 0.97 whatever the string says; an unparsable value uses the
            // built-in colour.
            return ColorUtility.TryParseHtmlString(RingCol.Value ?? "", out c) ? new Color(c.r, c.g, c.b, 0.97f) : new Color(0.165f, 0.100f, 0.060f, 0.97f);
        }
        private static Color CarveColour()
        {
            Color c;
            return ColorUtility.TryParseHtmlString(CarveCol.Value ?? "", out c) ? c : new Color(0.48f, 0.35f, 0.22f);
        }
        private static Color Darker(Color c, float k)
        {
            // Scales red, green and blue by k and makes the colour opaque; with k 0.45, a channel
            // of 0.2 becomes 0.09.
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        internal static string Census()
        {
            // A one-line count of tracked originals, tab originals, rings and neighbouring
            // windows, for diagnostics.
            return string.Format("window skins: original {0}, tab originals {1}, rings {2}, other panels {3}",
                _original.Count, _tabOrig.Count, _rings.Count, _otherPanels.Count);
        }

        /// <summary>
        /// Every ring holder keyed by the panel it surrounds. Entries whose panel or holder was
        /// destroyed stay until a loop removes them or RebuildBorders clears the map.
        /// </summary>
        private static readonly Dictionary<RectTransform, RingFollower> _rings = new Dictionary<RectTransform, RingFollower>();
        /// <summary>
        /// Reused buffers for Snap, one per caller, so loops that remove from a dictionary never
        /// share a buffer.
        /// </summary>
        private static readonly List<KeyValuePair<RectTransform, RingFollower>> _snapA = new List<KeyValuePair<RectTransform, RingFollower>>();
        private static readonly List<KeyValuePair<RectTransform, RingFollower>> _snapB = new List<KeyValuePair<RectTransform, RingFollower>>();
        private static readonly List<KeyValuePair<Image, Orig>> _snapC = new List<KeyValuePair<Image, Orig>>();

        private static List<KeyValuePair<K, V>> Snap<K, V>(Dictionary<K, V> d, List<KeyValuePair<K, V>> buf)
        {
            // Clears the buffer and copies the pairs into it; the result stays valid until the
            // same buffer is used again.
            buf.Clear();
            foreach (var kv in d) buf.Add(kv);
            return buf;
        }
        /// <summary>A ring holder round a panel: behind the inventory root for the inventory's own
        /// panels, otherwise just before the panel.</summary>
        private static RingFollower MakeRing(RectTransform panel, int seed)
        {
            // Panels under the inventory root get their holder under that root's parent as the
            // first child, drawing behind the whole inventory. Any other panel gets its holder
            // under its own parent at the panel's index, directly before it, with JustBehind set.
            InventoryGui gui = InventoryGui.instance;
            Transform baseT = gui != null ? Fast.Field<object>(gui, "m_inventoryRoot") as Transform : null;
            bool inBase = baseT != null && panel.IsChildOf(baseT);
            Transform back = inBase ? (baseT.parent != null ? baseT.parent : baseT) : panel.parent;
            GameObject rt0 = new GameObject(HolderName, typeof(RectTransform));
            rt0.transform.SetParent(back, false);
            RectTransform rt = (RectTransform)rt0.transform;
            // Centred anchors and pivot let LateUpdate place the holder by localPosition and size
            // it by sizeDelta.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            if (inBase) rt.SetAsFirstSibling(); else rt.SetSiblingIndex(panel.GetSiblingIndex());
            // content holder (background and frame), switched off with the panel
            GameObject w = new GameObject("Content", typeof(RectTransform));
            w.transform.SetParent(rt, false);
            RectTransform w1 = (RectTransform)w.transform;
            w1.anchorMin = Vector2.zero;
            w1.anchorMax = Vector2.one;
            w1.offsetMin = w1.offsetMax = Vector2.zero;
            // the ring's background
            GameObject bg = new GameObject("Bg", typeof(RectTransform));
            bg.transform.SetParent(w1, false);
            RectTransform b1 = (RectTransform)bg.transform;
            b1.anchorMin = Vector2.zero;
            b1.anchorMax = Vector2.one;
            b1.offsetMin = b1.offsetMax = Vector2.zero;
            VikingStyle.Lines(b1, 0f, RingColour(), Ring, new List<GameObject>());
            VikingStyle.Lines(b1, 0f, Darker(RingColour(), 0.45f), 2f, new List<GameObject>());
            // the carved frame on top of the background
            GameObject fr = new GameObject("Frame", typeof(RectTransform));
            fr.transform.SetParent(w1, false);
            RectTransform f2 = (RectTransform)fr.transform;
            f2.anchorMin = Vector2.zero;
            f2.anchorMax = Vector2.one;
            f2.offsetMin = f2.offsetMax = Vector2.zero;
            // The carved frame gets Band as its band width, 3 as its inset, and the caller's seed.
            VikingStyle.AddFrame(f2, Band, 3f, seed, CarveColour());
            RingFollower f = rt0.AddComponent<RingFollower>();
            f.Target = panel;
            f.Content = w;
            f.Ring = Ring;
            f.JustBehind = !inBase;
            f.Home = back;
            // LayoutElement.ignoreLayout stops a layout group on the parent from moving or sizing
            // the holder.
            rt0.AddComponent<LayoutElement>().ignoreLayout = true;
            BrareViaPlugin.Log.LogInfo("Inventory look: rune ring added round '" + panel.name + "' (behind '" + (inBase ? baseT.name : back.name) + "').");
            return f;
        }
        /// <summary>The opacity a panel's background gets.</summary>
        private static float AlphaFor(RectTransform panel)
        {
            // Every panel gets the single window opacity.
            return Opacity;
        }
        private static MethodInfo _loadImage;
        private static bool _loadLooked;
        /// <summary>Loads a picture into a texture through the game's ImageConversion.LoadImage,
        /// optionally marking it no longer readable.</summary>
        internal static bool LoadPicture(Texture2D tex, byte[] bytes, bool nonReadable = false)
        {
            if (!_loadLooked)
            {
                _loadLooked = true;
                // ImageConversion is looked up by its assembly-qualified name on first use, both
                // the two-argument LoadImage and the overload that also takes a markNonReadable
                // flag.
                Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = t != null ? t.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) }) : null;
                _loadImageRo = t != null ? t.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }) : null;
                if (_loadImage == null)
                    BrareViaPlugin.Log.LogWarning("Pictures: the game's ImageConversion.LoadImage was not found.");
            }
            if (_loadImage == null) return false;
            // Falls back to the two-argument call when the flag overload is missing; the result is
            // true only when LoadImage returns true.
            if (nonReadable && _loadImageRo != null)
                return _loadImageRo.Invoke(null, new object[] { tex, bytes, true }) is bool true2 && true2;
            return _loadImage.Invoke(null, new object[] { tex, bytes }) is bool ok && ok;
        }
        private static MethodInfo _loadImageRo;

        /// <summary>
        /// White 1x1 sprites by name, created on demand by Plain.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _plain = new Dictionary<string, Sprite>();
        /// <summary>
        /// Mod windows set up by MatchInventory, one per frame transform, so RebuildBorders can
        /// draw their frames again.
        /// </summary>
        private static readonly List<(Image img, RectTransform frame, int seed, float band, float inset)> _matched = new List<(Image, RectTransform, int, float, float)>();
        /// <summary>
        /// The game's panel sprite, material and tint found by GameWood; once the sprite is found,
        /// it is never looked for again.
        /// </summary>
        private static Sprite _woodSprite;
        private static Material _woodMat;
        private static Color _woodColor = Color.white;
        /// <summary>
        /// Earliest time GameWood may search again while nothing has been found.
        /// </summary>
        private static float _woodLook;

        /// <summary>The skin picture of the current WindowSkin; null for Plain and Colour.</summary>
        internal static Sprite SkinSprite()
        {
            // An unbound WindowSkin counts as Inventory-skin 9. Plain and Colour give null, and
            // any other value is passed to Skins.Get.
            string which = WindowSkin != null ? WindowSkin.Value : "Inventory-skin 9";
            if (string.Equals(which, "Plain", StringComparison.OrdinalIgnoreCase)
                || string.Equals(which, "Colour", StringComparison.OrdinalIgnoreCase)) return null; // the brown panel
            return Skins.Get(which, false);
        }
        private static bool IsSkinPicture(Sprite s)
        {
            return Skins.IsOne(s);
        }
        /// <summary>A skin picture is in use.</summary>
        internal static bool LeatherOn
        {
            get { return SkinSprite() != null; }
        }
        /// <summary>The background picture and tint for the mod's own windows.</summary>
        internal static void GuiBackground(out Sprite picture, out Color tint)
        {
            // With a skin picture, the picture is returned (its torn variant when torn edges are
            // on and Skins.Torn gives one) with the leather tint at the window opacity. Without
            // one, the panel colour is returned, plus a torn plain picture when torn edges are on
            // and the skin is not Game.
            picture = SkinSprite();
            int torn = TornLevel;
            if (picture != null)
            {
                if (torn > 0) picture = Skins.Torn(picture, torn) ?? picture;
                tint = LeatherTint(Opacity);
                return;
            }
            tint = ModWindowBrown();
            if (torn > 0 && !GameLook) picture = Skins.TornPlain(torn, "ED_skin_plaintorn" + torn);
        }
        /// <summary>TornEdges as a number: 0 off, 1 subtle, 2 torn.</summary>
        internal static int TornLevel
        {
            get
            {
                string t = TornEdges != null ? TornEdges.Value : "Off";
                if (string.Equals(t, "Subtle", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(t, "Torn", StringComparison.OrdinalIgnoreCase)) return 2;
                return 0;
            }
        }
        /// <summary>Torn edges can show: not with skin Game nor with a skin picture that has borders.</summary>
        internal static bool TornPossible
        {
            get
            {
                if (GameLook) return false;
                Sprite s = SkinSprite();
                // A skin picture without slicing borders, or no picture at all, allows torn edges;
                // a sliced skin does not.
                return s == null || s.border == Vector4.zero;
            }
        }
        /// <summary>Backgrounds get a picture: a skin picture, or the torn plain panel.</summary>
        internal static bool SkinActive
        {
            // True with a skin picture, or with torn edges on under any skin except Game;
            // TintBackground, RefreshPanel, FollowBrown and MatchInventory then go through Skin.
            get { return LeatherOn || (TornLevel > 0 && !GameLook); }
        }
        private static Color LeatherTint(float alpha)
        {
            Color c;
            // The shade colour with the given alpha: a white LeatherShade at alpha 0.75 gives (1,
            // 1, 1, 0.75).
            Color t = ColorUtility.TryParseHtmlString(LeatherShade?.Value ?? "", out c) ? c : Color.white;
            return new Color(t.r, t.g, t.b, alpha);
        }

        /// <summary>A background in the current skin: the skin picture, the torn plain panel or the plain colour.</summary>
        internal static void Skin(Image img, Color brown)
        {
            if (img == null) return;
            int z = TornLevel;
            if (LeatherOn)
            {
                // The picture comes from Skins.Torn for the current level, level 0 included, and
                // is sliced when it has borders.
                Sprite sk = Skins.Torn(SkinSprite(), z);
                if (img.sprite != sk) img.sprite = sk;
                Image.Type t = sk != null && sk.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                if (img.type != t) img.type = t;
                if (img.preserveAspect) img.preserveAspect = false; // fill the box
                // Only the alpha of the given colour is used, on top of LeatherShade.
                Color mc = LeatherTint(Mathf.Clamp01(brown.a));
                if (img.color != mc) img.color = mc;
            }
            else if (z > 0 && !GameLook)
            { // the plain panel with a torn edge
                Sprite tsk = Skins.TornPlain(z, "ED_skin_plaintorn" + z);
                // Without a torn plain picture, the flat panel is used instead.
                if (tsk == null) { PlainSkin(img, brown); return; }
                if (img.sprite != tsk) img.sprite = tsk;
                Image.Type tt = tsk.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                if (img.type != tt) img.type = tt;
                if (img.preserveAspect) img.preserveAspect = false;
                if (img.color != brown) img.color = brown;
            }
            else PlainSkin(img, brown);
        }
        /// <summary>The plain colour panel.</summary>
        private static void PlainSkin(Image img, Color brown)
        {
            // A skin picture is swapped for the shared white picture; any other sprite, including
            // the game's, stays and is tinted.
            if (IsSkinPicture(img.sprite)) img.sprite = Plain(null);
            if (img.type != Image.Type.Simple) img.type = Image.Type.Simple;
            if (img.color != brown) img.color = brown;
        }
        /// <summary>Does the picture already wear the skin (a skin picture or the panel colour).</summary>
        internal static bool IsSkinned(Image im)
        {
            if (im == null) return false;
            if (IsSkinPicture(im.sprite)) return true;
            Color c = PanelColour();
            // Matches the current panel colour within 0.02 on each channel; alpha is ignored.
            return Mathf.Abs(im.color.r - c.r) < 0.02f && Mathf.Abs(im.color.g - c.g) < 0.02f && Mathf.Abs(im.color.b - c.b) < 0.02f;
        }
        /// <summary>A plain white 1x1 picture, one per original picture name.</summary>
        private static Sprite Plain(Sprite like)
        {
            // Cached per name: each original picture name gets its own white sprite with that
            // name, and null gives ED_plain. A cached sprite that was destroyed is created again.
            string name = like != null ? like.name : "ED_plain";
            Sprite s;
            if (_plain.TryGetValue(name, out s) && s != null) return s;
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            s = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            return _plain[name] = s;
        }
        /// <summary>A panel's background: on, the window skin (the original is remembered); with
        /// skin Game, the original at the given opacity; off, the original back.</summary>
        private static void TintBackground(RectTransform panel, bool on, float alpha = -1f)
        {
            Image img = null;
            // The background is the Image on the Bkg, bkg or Background child, else the panel's
            // own Image; a panel with neither is left alone.
            Transform bg = panel.Find("Bkg") ?? panel.Find("bkg") ?? panel.Find("Background");
            if (bg != null) img = bg.GetComponent<Image>();
            if (img == null) img = panel.GetComponent<Image>();
            if (img == null) return;
            // Skin branch when on and Brown are both true. Game branch when not skinned, the skin
            // is Game and an alpha was given. Otherwise the original comes back.
            bool brown = on && Brown.Value;
            if (brown)
            {
                Orig o;
                if (!_original.TryGetValue(img, out o))
                {
                    o = new Orig { Color = img.color, Sprite = img.sprite, Material = img.material, Type = img.type };
                    _original[img] = o;
                }
                Color c = PanelColour();
                // A negative alpha keeps the panel colour's alpha, which is already the window
                // opacity.
                if (alpha >= 0f) c.a = Mathf.Clamp01(alpha);
                if (!SkinActive)
                {
                    // Without a skin picture, the sprite becomes a white picture named after the
                    // current sprite (or after the original, when the current one is a skin
                    // picture), so the colour shows flat.
                    Sprite p = Plain(img.sprite != null && !IsSkinPicture(img.sprite) ? img.sprite : o.Sprite);
                    if (img.sprite != p) img.sprite = p;
                }
                if (img.material != img.defaultMaterial) img.material = null;
                if (!SkinActive && img.type != Image.Type.Simple) img.type = Image.Type.Simple;
                if (SkinActive) { Skin(img, c); return; }
                if (img.color != c) img.color = c;
            }
            else if (GameLook && alpha >= 0f)
            {
                Orig o;
                if (!_original.TryGetValue(img, out o))
                {
                    o = new Orig { Color = img.color, Sprite = img.sprite, Material = img.material, Type = img.type };
                    _original[img] = o;
                }
                if (img.sprite != o.Sprite)
                {
                    img.sprite = o.Sprite;
                    img.type = o.Type;
                    img.material = o.Material;
                }
                // The original picture in its original colour with its alpha scaled: an original
                // alpha of 1 at alpha 0.5 gives 0.5.
                Color c = new Color(o.Color.r, o.Color.g, o.Color.b, o.Color.a * Mathf.Clamp01(alpha));
                if (img.color != c) img.color = c;
            }
            else
            {
                Orig o;
                // Restoring forgets the original, so the next skin pass snapshots whatever the
                // picture shows then.
                if (_original.TryGetValue(img, out o))
                {
                    img.sprite = o.Sprite;
                    img.type = o.Type;
                    img.material = o.Material;
                    img.color = o.Color;
                    _original.Remove(img);
                }
            }
        }
        /// <summary>
        /// The panel colour at the window opacity; ModWindowBrown returns the same value.
        /// </summary>
        internal static Color InventoryBrown()
        {
            Color c = PanelColour();
            c.a = Opacity;
            return c;
        }
        internal static Color ModWindowBrown()
        {
            Color c = PanelColour();
            c.a = Opacity;
            return c;
        }
        internal static Color Carve()
        {
            return CarveColour();
        }
        internal static Color RingBrown()
        {
            return RingColour();
        }
        /// <summary>A mod window's background in the inventory's look, with the carved frame; it
        /// keeps following the skin.</summary>
        internal static void MatchInventory(Image img, RectTransform frameOn, int seed, float band = 12f, float inset = 5f)
        {
            if (img == null) return;
            // The material is cleared and the type set to Simple first. Without a skin picture or
            // torn panel the sprite is dropped, so the colour fills the box.
            img.material = null; if (img.type != Image.Type.Simple) img.type = Image.Type.Simple;
            if (SkinActive) Skin(img, ModWindowBrown());
            else { img.sprite = null; img.color = ModWindowBrown(); }
            _matched.RemoveAll(m => m.frame == null);
            // Frames are remembered once per frame transform, after destroyed frames are pruned.
            if (!_matched.Any(m => m.frame == frameOn)) _matched.Add((img, frameOn, seed, band, inset));
            MatchFrame(img, frameOn, seed, band, inset);
            // FollowBrown keeps the background in step with later skin changes.
            if (img.GetComponent<FollowBrown>() == null) img.gameObject.AddComponent<FollowBrown>();
        }
        /// <summary>The outline and carved frame of a matched window (none with Borders off).</summary>
        private static void MatchFrame(Image img, RectTransform frameOn, int seed, float band, float inset)
        {
            // With Borders off, the frame is removed and the Outline made fully transparent rather
            // than removed, so turning borders on again only restyles it.
            Outline o = img.GetComponent<Outline>() ?? img.gameObject.AddComponent<Outline>();
            if (Borders != null && !Borders.Value)
            {
                VikingStyle.RemoveFrame(frameOn);
                o.effectColor = new Color(0f, 0f, 0f, 0f);
                return;
            }
            Color rc = RingColour();
            // The Outline uses the ring colour darkened to 45%, fully opaque, offset 2 units right
            // and down.
            o.effectColor = new Color(rc.r * 0.45f, rc.g * 0.45f, rc.b * 0.45f, 1f);
            o.effectDistance = new Vector2(2f, -2f);
            VikingStyle.AddFrame(frameOn, band, inset, seed, CarveColour());
        }
        /// <summary>Rings destroyed and the matched frames drawn again.</summary>
        private static void RebuildBorders()
        {
            // Destroys every ring holder, clears the map and redraws each live matched frame with
            // the current colours and Borders state, then forces the next pass and window sweep.
            foreach (var kv in _rings)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            _rings.Clear();
            _matched.RemoveAll(m => m.frame == null || m.img == null);
            foreach (var m in _matched) MatchFrame(m.img, m.frame, m.seed, m.band, m.inset);
            _next = 0f;
            _nextScan = 0f;
        }
        /// <summary>Skin Game: the game's own panels.</summary>
        internal static bool GameLook
        {
            get { return WindowSkin != null && string.Equals(WindowSkin.Value, "Game", StringComparison.OrdinalIgnoreCase); }
        }
        internal static Sprite GameWood()
        {
            Color tint;
            return GameWood(out tint);
        }
        internal static Material GameWoodMaterial()
        {
            GameWood();
            return _woodMat;
        }
        /// <summary>The game's panel picture, tint and material, taken from the player panel.</summary>
        internal static Sprite GameWood(out Color tint)
        {
            // Searches at most once per Jit.Of(2) interval until a sprite is found and never again
            // after that, so a later change of the game's panel is not picked up.
            if (_woodSprite == null && Time.unscaledTime >= _woodLook)
            {
                _woodLook = Time.unscaledTime + Jit.Of(2f);
                try
                {
                    InventoryGui gui = InventoryGui.instance;
                    RectTransform player = gui != null ? gui.m_player : null;
                    Image img = null;
                    if (player != null)
                    {
                        Transform bg = player.Find("Bkg") ?? player.Find("bkg") ?? player.Find("Background");
                        if (bg != null) img = bg.GetComponent<Image>();
                        if (img == null) img = player.GetComponent<Image>();
                    }
                    if (img != null)
                    {
                        Orig o;
                        // A remembered original wins over the current picture, because the player
                        // panel may already wear the skin. Otherwise the current picture counts
                        // only when it is neither a skin picture nor one of the mod's ED_
                        // pictures.
                        if (_original.TryGetValue(img, out o))
                        {
                            _woodSprite = o.Sprite;
                            _woodColor = o.Color;
                            _woodMat = o.Material;
                        }
                        else if (img.sprite != null && !IsSkinPicture(img.sprite) && !img.sprite.name.StartsWith("ED_", StringComparison.Ordinal))
                        {
                            _woodSprite = img.sprite;
                            _woodColor = img.color;
                            _woodMat = img.material;
                        }
                        // The default UI material is stored as null, so callers can compare
                        // against defaultMaterial.
                        if (_woodMat != null && img != null && _woodMat == img.defaultMaterial) _woodMat = null;
                        if (_woodSprite != null)
                            BrareViaPlugin.Log.LogInfo("Inventory look: the game's panel for skin Game: '" + _woodSprite.name + "', tint " + ColorUtility.ToHtmlStringRGBA(_woodColor)
                                + ", material '" + (_woodMat != null ? _woodMat.name : "none") + "' (from '" + img.name + "').");
                    }
                }
                catch { }
            }
            tint = _woodColor;
            return _woodSprite;
        }
        /// <summary>Skin Colour: every skinned window wears SkinColour.</summary>
        internal static bool ColourLook
        {
            get { return WindowSkin != null && string.Equals(WindowSkin.Value, "Colour", StringComparison.OrdinalIgnoreCase); }
        }
        private static Color PanelColour()
        {
            // The Colour skin takes SkinCol, every other skin PanelCol; alpha is always the window
            // opacity, and a bad hex gives the built-in brown at that alpha.
            float a = Opacity;
            string hex = ColourLook && SkinCol != null ? SkinCol.Value : PanelCol.Value;
            if (hex == null) hex = "";
            Color c;
            return ColorUtility.TryParseHtmlString(hex, out c) ? new Color(c.r, c.g, c.b, a) : new Color(0.23f, 0.15f, 0.09f, a);
        }
        internal static Color PanelAt(float alpha)
        {
            Color c = PanelColour();
            // The same colour with the given alpha clamped to 0-1, so 1.2 becomes 1.
            c.a = Mathf.Clamp01(alpha);
            return c;
        }
    }
}
