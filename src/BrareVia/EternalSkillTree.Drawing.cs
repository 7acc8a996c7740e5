/*
 * Draws the skill tree board and handles its pointer input. HandleZoomInput turns mouse state into
 * delayed hover tooltips, left-drag panning and wheel zoom. DrawNode builds each node as a
 * transparent button with layered images and wires its click, hover and right-click handlers. The
 * hover handlers only record the hovered key and timestamps in _hoverNode, _hoverNodeEnteredAt and
 * _hoverNodeExitAt; HandleZoomInput reads those times and is what actually shows or clears the
 * tooltip through RebuildInfo. _panMoved is shared as well, so a drag that has moved suppresses
 * hover. Right-click refunds go through RefundFrom, and small static helpers supply the tree font,
 * arched lettering, lines and sprite images in tree coordinates where y grows downward.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // The passive skill tree panel. Every archetype draws on the same shared tree, but each
    // archetype keeps its own unlocked nodes.
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        private void HandleZoomInput()
        {
            // Nothing here reacts while there is no viewport, a confirm dialog is up, or the
            // search box has focus, so typing or confirming never pans, zooms or changes hover.
            if (_viewRt == null || _confirmGo != null || (_searchBox != null && _searchBox.isFocused)) return;

            int mode = TipModeNow();
            // When the tooltip mode changes while a node is hovered, the tooltip is rebuilt at
            // once in the new mode. Clearing the entry time stops the delayed-show check below
            // from rebuilding it a second time.
            if (mode != _tipMode)
            {
                _tipMode = mode;
                if (!string.IsNullOrEmpty(_hoverNode))
                {
                    _hoverNodeEnteredAt = -1f;
                    RebuildInfo();
                }
            }

            // The exit time is set by a node's PointerExit handler as a grace deadline. Hover is
            // only dropped once that deadline has passed and the pointer is not resting on the
            // tooltip itself, so the user can move onto the tooltip and scroll it.
            if (!string.IsNullOrEmpty(_hoverNode) && _hoverNodeExitAt >= 0f &&
                UnityEngine.Time.unscaledTime >= _hoverNodeExitAt && !PointerOverInfoTooltip())
            {
                _hoverNode = "";
                _hoverNodeExitAt = -1f;
                _hoverNodeEnteredAt = -1f;
                RebuildInfo();
            }

            // This is the delayed show: the tooltip is built once the pointer has stayed on a node
            // for 0.12 s of unscaled time with no tooltip active. Resetting the entry time to -1
            // makes it fire only once per hover.
            if (!string.IsNullOrEmpty(_hoverNode) &&
                (_infoGo == null || !_infoGo.activeSelf) &&
                _hoverNodeEnteredAt >= 0f &&
                UnityEngine.Time.unscaledTime - _hoverNodeEnteredAt >= 0.12f)
            {
                _hoverNodeEnteredAt = -1f;
                RebuildInfo();
            }

            // Wheel over a sheet: let it scroll; don't pan the board.
            if (PointerOverInfoTooltip() || PointerOverSheet() || TreeSettingsPanel.PointerOver() ||
                EternalGuide.PointerOver() || (_panDragging && TreeSettingsPanel.IsOpen && !UnityEngine.Input.GetMouseButton(0)))
            {
                // Over a sheet or tooltip, the wheel goes to the tooltip scroll. A button release
                // still ends any drag here, so the drag flag cannot stay stuck while the pointer
                // is off the board.
                ScrollInfoTooltip();
                if (UnityEngine.Input.GetMouseButtonUp(0)) _panDragging = false;
                return;
            }
            // When ScrollInfoTooltip reports true and no drag is running, the wheel is taken as
            // spent on the tooltip and the board does not zoom as well.
            if (ScrollInfoTooltip() && !_panDragging) return;

            // A null camera is passed, which matches a screen-space overlay canvas.
            bool over = RectTransformUtility.RectangleContainsScreenPoint(_viewRt, UnityEngine.Input.mousePosition, null);

            // With a settings, guide or config overlay open above the board, clicks and drags on
            // it are ignored. A release still clears both drag flags so the next press starts
            // clean.
            if (over && (TreeSettingsPanel.IsOpen || EternalGuide.IsOpen || ConfigManagerOpen()))
            {
                if (UnityEngine.Input.GetMouseButtonUp(0)) { _panDragging = false; _panMoved = false; }
                return;
            }

            // Left drag pans the fixed-size tree inside its viewport.
            if (UnityEngine.Input.GetMouseButtonDown(0) && over)
            {
                // A press only arms the drag. Both the press point and the last pointer start at
                // the press position.
                _panDragging = true;
                _panDownPointer = _lastPanPointer = UnityEngine.Input.mousePosition;
            }
            if (_panDragging && UnityEngine.Input.GetMouseButton(0))
            {
                UnityEngine.Vector2 pointer = UnityEngine.Input.mousePosition;
                UnityEngine.Vector2 totalDelta = pointer - _panDownPointer;
                // The threshold is on squared length: 16 means 4 pixels from the press point.
                // Until then the press still counts as a click on a node and nothing pans.
                if (totalDelta.sqrMagnitude > 16f)
                {
                    // On the first real movement, hover is cleared and _panMoved is set. The node
                    // PointerEnter handlers check that flag, so the board stops opening tooltips
                    // while it slides under the pointer.
                    if (!_panMoved) { _panMoved = true; if (!string.IsNullOrEmpty(_hoverNode)) { _hoverNode = ""; RebuildInfo(); } }
                    // This gives screen pixels per board unit: canvas scale factor times _fit,
                    // each floored at 0.1 so the division can neither blow up nor hit zero.
                    // Example: scale 2 and fit 0.5 give 1, so a 10 px mouse move pans 10 units;
                    // with fit 0.25 it pans 20.
                    float boardScale = (_scaler != null ? UnityEngine.Mathf.Max(0.1f, _scaler.scaleFactor) : 1f) * UnityEngine.Mathf.Max(0.1f, _fit);
                    _pan += (pointer - _lastPanPointer) / boardScale;
                    ApplyZoom();
                }
                // The last pointer is updated on every held frame, even under the threshold. So
                // the first pan step only covers movement since the previous frame, not the whole
                // 4 px lead-in.
                _lastPanPointer = pointer;
            }
            if (UnityEngine.Input.GetMouseButtonUp(0)) { _panDragging = false; _panMoved = false; }

            // The conditional operator binds looser than ||, so any open overlay or sheet under
            // the pointer zeroes the wheel.
            float scroll = TreeSettingsPanel.IsOpen || EternalGuide.IsOpen || ConfigManagerOpen() ||
                PointerOverSheet() ? 0f : UnityEngine.Input.mouseScrollDelta.y;
            if (UnityEngine.Mathf.Abs(scroll) < 0.01f || !over) return;

            Vector2 local;
            // Each wheel notch scales the zoom by 1.18 around the pointer's local point: +1 gives
            // ×1.18 and -1 gives about ×0.847. Scroll deltas of 2 compound to about ×1.39.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewRt, UnityEngine.Input.mousePosition, null, out local))
                ZoomAt(local, UnityEngine.Mathf.Pow(1.18f, scroll));
        }

        private void ClassTag(RectTransform view, int cls, float x, float y)
        {
            // The label is the localized class name in upper case, with a localized "closed"
            // suffix when the class is not open. Closed classes are drawn in a muted grey-brown.
            Text tag = MakeText(view, (EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls])).ToUpperInvariant() + (ClassOpen(cls) ? "" : "  (" + EternalLocalization.T("tree.closed", "closed") + ")"),
                20, TextAnchor.MiddleCenter, ClassOpen(cls) ? new Color(1f, 0.85f, MinZoom) : new Color(0.75f, 0.7f, 0.62f));
            tag.font = TreeFont(); tag.fontStyle = FontStyle.Bold; tag.horizontalOverflow = HorizontalWrapMode.Overflow; tag.verticalOverflow = VerticalWrapMode.Overflow;
            // Raycasts are off so the label never blocks clicks or drags on the board beneath it.
            tag.raycastTarget = false;
            RectTransform r = tag.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f); r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(260f, 30f);
            // Callers give y growing downward from the top anchor, so it is negated here like
            // every other tree position.
            r.anchoredPosition = new Vector2(x, -y);
        }

        // Right click, like PoE.
        private static void OnRightClick(GameObject go, System.Action act)
        {
            // An existing EventTrigger is reused. DrawNode adds its hover trigger first, so the
            // right-click entry joins that same component instead of adding a second one.
            UnityEngine.EventSystems.EventTrigger et = go.GetComponent<UnityEngine.EventSystems.EventTrigger>();
            if (et == null) et = go.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            var e = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown };
            e.callback.AddListener(d =>
            {
                var p = d as UnityEngine.EventSystems.PointerEventData;
                // The entry fires on PointerDown for every button, so the callback filters out
                // everything but the right button.
                if (p != null && p.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right) act();
            });
            et.triggers.Add(e);
        }

        private void RefundFrom(int cls, string id)
        {
            Player p = Player.m_localPlayer;
            // Nothing happens without a local player or when the node is not unlocked for this
            // class.
            if (p == null || !IsUnlocked(cls, id)) return;
            // A class's whole path dies with it: refund it with everything and choose again.
            if (ClassOpen(cls) && (id == TreeDef.PathId(0) || id == "p" || id == "s")) { ResetClass(cls); return; }
            // Refund the node together with every node further from the start nodes.
            string prefix = cls + "_";
            // Keys of this class are taken to start with the class number and an underscore. That
            // prefix is used later to find what of this class survives.
            var doomed = new System.Collections.Generic.HashSet<string> { Key(cls, id) };
            var keep = new System.Collections.Generic.HashSet<string>();
            var queue = new System.Collections.Generic.Queue<string>();
            // Seeds are every other unlocked key that is free, plus the first path node of each
            // open class among classes 0 to 2. Everything reachable from a seed survives.
            foreach (string k in _unlocked)
            {
                if (doomed.Contains(k)) continue;
                bool seed = _free.Contains(k);
                if (!seed)
                    for (int c = 0; c < 3; c++)
                        if (ClassOpen(c) && k == Key(c, TreeDef.PathId(0))) { seed = true; break; }
                if (seed) { keep.Add(k); queue.Enqueue(k); }
            }
            // This is a breadth-first flood over unlocked neighbours that never passes through the
            // refunded node. Example: with path start A linked to B linked to C and B refunded, A
            // is a seed, C is only reachable through B, so B and C are both refunded.
            while (queue.Count > 0)
            {
                TreeNode n = TreeDef.NodeByKey(queue.Dequeue());
                if (n == null) continue;
                foreach (string nk in NeighbourKeys(n)) if (_unlocked.Contains(nk) && !doomed.Contains(nk) && keep.Add(nk)) queue.Enqueue(nk);
            }
            var refund = new System.Collections.Generic.List<string>();
            foreach (string k in _unlocked) if (!keep.Contains(k)) refund.Add(k);
            bool orphansPrefix = false;
            foreach (string k in keep) if (k.StartsWith(prefix, StringComparison.Ordinal)) { orphansPrefix = true; break; }
            // If none of this open class's nodes survive, the refund becomes a full class reset.
            if (!orphansPrefix && ClassOpen(cls)) { ResetClass(cls); return; }
            // A locked class's pick is one of the nodes you hold, and only a gate earns another.
            int gates = GatesUnlocked - (refund.Contains(Key(cls, "p")) ? 1 : 0);
            if (OpenCount > ClassesAllowed(gates))
            { _notice = "Reset your other archetype first: its Bifrost Gate opens it."; p.Message(MessageHud.MessageType.Center, _notice); RebuildContent(); return; }
            int give = 0; int refunded = 0;
            // Free nodes give nothing back and cost nothing. Each other refunded node returns its
            // Cost, or 1 if its definition is missing, and adds one to the coin charge.
            foreach (string k in refund) { if (_free.Contains(k)) continue; TreeNode n = TreeDef.NodeByKey(k); give += n != null ? n.Cost : 1; refunded++; }
            // Coins are checked before any state changes, so a failed payment leaves the unlocked
            // set and points untouched.
            if (!PayRefundCoins(p, refunded))
            { _notice = "You need " + refunded + " coins to refund these nodes (1 coin per node)."; p.Message(MessageHud.MessageType.Center, _notice); RebuildContent(); return; }
            foreach (string k in refund) { _unlocked.Remove(k); _free.Remove(k); }
            _availablePoints += give;
            int freeIdx = 0;
            while (freeIdx < 4 && !keep.Contains(Key(cls, TreeDef.PathId(freeIdx)))) freeIdx++;
            // Any start entry of this class whose node was refunded moves to that surviving path
            // node. If none survives, it moves to the first surviving key of the class with its
            // prefix stripped.
            for (int i = 0; i < _starts.Count; i++)
                if (_starts[i].Key == cls && refund.Contains(Key(cls, _starts[i].Value)))
                    _starts[i] = new System.Collections.Generic.KeyValuePair<int, string>(cls,
                        freeIdx < 4 ? TreeDef.PathId(freeIdx) : System.Linq.Enumerable.First(keep, k => k.StartsWith(prefix, StringComparison.Ordinal)).Substring(prefix.Length));
            _selectedNode = "";
            SaveNodes(p);
            TreeNode rn = TreeDef.Node(cls, id);
            // Example notice: refunding B with C above it reports "B refunded with 1 node(s) above
            // it: 2 point(s) back" when each costs 1.
            _notice = (rn != null ? rn.Name : "Node") + " refunded" + (refund.Count > 1 ? " with " + (refund.Count - 1) + " node(s) above it" : "") + ": " + give + " point(s) back.";
            p.Message(MessageHud.MessageType.Center, _notice);
            RebuildContent();
        }

        // Tree-specific font. Drop any TTF/OTF into BepInEx/config/Eternal as TreeFont.ttf (or
        // TreeFont.otf); only these labels use it. Falls back to an OS font, and to the shared
        // Eternal font if that fails.
        internal static Font TreeFont()
        {
            // The font is cached in a static field, so the folder scan and OS font lookup run only
            // until one succeeds.
            if (_treeFont != null) return _treeFont;
            try
            {
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Eternal");
                if (System.IO.Directory.Exists(dir))
                    foreach (string f in System.IO.Directory.GetFiles(dir))
                    {
                        string name = System.IO.Path.GetFileName(f).ToLowerInvariant();
                        // Matching ignores case: any file whose name starts with "treefont" and
                        // ends in .ttf or .otf qualifies, and the first one GetFiles returns wins.
                        if (name.StartsWith("treefont") && (name.EndsWith(".ttf") || name.EndsWith(".otf")))
                        {
                            _treeFont = new Font(f);
                            break;
                        }
                    }
                // The OS font is created at size 16 from the first of these names the system has.
                if (_treeFont == null) _treeFont = Font.CreateDynamicFontFromOSFont(new[] { "DejaVu Sans", "Verdana", "Segoe UI", "Arial" }, 16);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Tree font: " + e.Message); }
            // Any exception is only logged at debug level, and the shared Eternal font is the last
            // fallback.
            if (_treeFont == null) _treeFont = VikingStyle.Font();
            return _treeFont;
        }

        private static Font GothicFont() { return TreeFont(); }

        // A word set along the top of the window, one glyph per letter on an arc that falls off
        // at each end. Glyphs rotate to their tangent.
        private static void ArchLabel(RectTransform view, string word, float centreX)
        {
            Font f = GothicFont();
            Color col = new Color(0.90f, 0.87f, 0.79f, 1f);
            // The glyphs are requested at size 19 before their metrics are read. Any character
            // without info falls back to a 7.6 advance.
            f.RequestCharactersInTexture(word, 19);
            float[] adv = new float[word.Length];
            float total = 0f;
            for (int i = 0; i < word.Length; i++)
            {
                CharacterInfo ci;
                adv[i] = f.GetCharacterInfo(word[i], out ci, 19) ? ci.advance : 7.6f;
                total += adv[i];
            }
            // The pen starts half the total straight-line width left of centre, so the word is
            // centred before the arc narrows it.
            float pen = centreX - total / 2f;
            for (int i = 0; i < word.Length; i++)
            {
                float x = pen + adv[i] / 2f;
                // The slope is a central difference over ±1 unit. The angle is negated because
                // tree y grows downward while UI rotation is counter-clockwise.
                float slope = (ArchY(x + 1f) - ArchY(x - 1f)) / 2f;
                float rot = -UnityEngine.Mathf.Atan(slope) * Mathf.Rad2Deg;
                // The pen advances by the horizontal share of each advance, cos of the tangent
                // angle. Letters therefore pack closer where the arc is steep, so their spacing
                // along the curve stays even.
                pen += adv[i] * Mathf.Cos(UnityEngine.Mathf.Atan(slope));
                // Spaces move the pen but draw no glyph.
                if (word[i] == ' ') continue;
                UnityEngine.UI.Text t = MakeText(view, word[i].ToString(), 19, TextAnchor.MiddleCenter, col);
                t.font = f; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
                RectTransform r = t.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f); r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(40f, 40f);
                r.anchoredPosition = new Vector2(x, -(ArchY(x) + 34f));
                r.localRotation = Quaternion.Euler(0f, 0f, rot);
            }
        }

        // The first stretch of the top band is a straight rail, and the line only turns away
        // further out.
        private static float ArchY(float dx)
        {
            dx = Mathf.Abs(dx);
            // Within 130 units of centre the rail is flat at InfoH.
            if (dx <= 130f) return InfoH;
            const float R = 330f;
            float rel = Mathf.Min(dx - 130f, R);
            // Beyond that the y follows a circle of radius 330: at dx 130 it is 422-330 = 92, and
            // it reaches 422 at dx 460. Rel is clamped, so it stays at 422 further out.
            return 422f - Mathf.Sqrt(R * R - rel * rel);
        }

        // Dashed line for a plan.
        private static void DashedLine(Transform parent, Vector2 a, Vector2 b, Color col, float thick)
        {
            float len = (b - a).magnitude;
            // Segments shorter than one unit draw nothing, which also avoids dividing by a zero
            // length.
            if (len < 1f) return;
            Vector2 dir = (b - a) / len;
            // Dashes are 4 units long every 9 units, and the last one is clipped at the end.
            // Example: length 20 gives dashes 0-4, 9-13 and 18-20.
            for (float t = 0f; t < len; t += 9f) Line(parent, a + dir * t, a + dir * Mathf.Min(t + 4f, len), col, thick);
        }

        private static void Line(Transform parent, Vector2 a, Vector2 b, Color col, float thick)
        {
            GameObject go = new GameObject("Line", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f); r.pivot = new Vector2(0.5f, 0.5f);
            // The line is one image centred on the midpoint and as wide as the segment. The y is
            // negated to turn tree coordinates into top-anchored UI positions.
            Vector2 mid = (a + b) * 0.5f;
            r.anchoredPosition = new Vector2(mid.x, -mid.y);
            Vector2 d = b - a;
            r.sizeDelta = new Vector2(d.magnitude, thick);
            // The angle uses -dy for the same y flip, so a segment going down in tree space tilts
            // downward on screen.
            r.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(-d.y, d.x) * Mathf.Rad2Deg);
            Image im = go.GetComponent<Image>(); im.color = col; im.raycastTarget = false;
        }

        private static Image Pic(Transform parent, string name, int cell, float size, Color col, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f); r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = pos; r.sizeDelta = new Vector2(size, size);
            // Raycasts are off on every layer so clicks reach the node's transparent Button behind
            // them.
            Image im = go.GetComponent<Image>(); im.sprite = Cell(cell); im.color = col; im.raycastTarget = false;
            im.preserveAspect = true;
            return im;
        }

        // The sprite cells a node's ring and disc are drawn from.
        private static void FrameCells(TreeNode n, out int ring, out int disc)
        {
            // Every node uses ring cell 0 and disc cell 1, whatever its data.
            ring = 0; disc = 1;
        }

        // Position of a node on the tree.
        private static Vector2 NodePos(TreeNode n)
        {
            // The y term works out to n.Y itself; only x is scaled, by ViewSX.
            return new Vector2(n.X * ViewSX, 240f + (n.Y - 240f) * 1f);
        }

        private void DrawNode(RectTransform view, int cls, TreeNode n, bool open)
        {
            // Reachable means not yet unlocked, with no WhyNot reason, and either linked to an
            // unlocked node or being a portal or first path node of a closed class.
            bool unlocked = IsUnlocked(cls, n.Id), reachable = !unlocked && (Connected(cls, n) ||
                ((n.Portal || n.Id == TreeDef.PathId(0)) && !ClassOpen(cls))) && WhyNot(cls, n).Length == 0;
            // Ring colour priority is portal colour, then gold for bridges, then the class lane
            // colour when a lane is set, then the path colour.
            Color ring = n.Portal ? TreeDef.PortalColour : n.Bridge ? Gold : n.Lane >= 0 ? TreeDef.LaneColours[cls][n.Lane] : TreeDef.PathColour;
            Color dim = new Color(0.33f, 0.31f, 0.31f, 1f);

            // An invisible box covering this node's own mark, nothing else.
            GameObject hit = new GameObject("Node " + n.Id, typeof(RectTransform), typeof(Image), typeof(Button));
            hit.transform.SetParent(view, false);
            RectTransform r = (RectTransform)hit.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f); r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = NodePos(n) * new Vector2(1f, -1f);
            // Kind 2 nodes are at least 7.5 units. The click box is the mark plus 2 but never
            // under 9, so a size-5 node still gets a 9×9 target.
            float s = (n.Kind == 2 ? Mathf.Max(n.Size, 7.5f) : n.Size) * 1f;
            r.sizeDelta = new Vector2(Mathf.Max(s + 2f, 9f), Mathf.Max(s + 2f, 9f));
            // A fully transparent image gives the Button a raycast target without drawing
            // anything.
            Image bg = hit.GetComponent<Image>(); bg.color = new Color(0, 0, 0, 0);
            Button skillButton = hit.GetComponent<Button>(); skillButton.targetGraphic = bg; skillButton.transition = Selectable.Transition.None;
            string id = n.Id, nodeKey = Key(n.Cls, n.Id);
            skillButton.onClick.AddListener(() =>
            {
                // Selecting a node raises its callout.
                _selectedNode = nodeKey;
                // The node is looked up again when clicked, not taken from the loop. A missing or
                // already unlocked node only changes the selection.
                TreeNode cn = TreeDef.Node(cls, id);
                if (cn == null || IsUnlocked(cls, id)) { RebuildContent(); return; }
                RebuildContent();
                // Opening a closed class's path buys the gate with skill points (and it starts free).
                if ((cn.Portal || cn.Id == TreeDef.PathId(0)) && !ClassOpen(cls))
                {
                    // Opening a closed class needs GateCost points. Short of that, the WhyNot
                    // reason is shown instead of a confirm dialog.
                    if (_availablePoints < GateCost) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, WhyNot(cls, cn)); return; }
                    var pick = new System.Text.StringBuilder(EternalLocalization.F("tree.confirm.open", "Open {0}?\n", EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls])));
                    pick.Append(GateCost == 0 ? EternalLocalization.T("tree.confirm.first_free", "Your first archetype is free.") : EternalLocalization.F("tree.confirm.gate_cost", "Through its Bifrost Gate: {0} skill points.", GateCost));
                    pick.Append(" " + EternalLocalization.T("tree.confirm.start_taken", "Its starting node is taken for you."));
                    ShowConfirm(pick.ToString(), () => OpenGate(cls), null);
                    return;
                }
                if (WhyNot(cls, cn).Length > 0)
                {
                    // A node that WhyNot rejects can still be unlocked directly if NodeOpen says
                    // it is open.
                    if (NodeOpen(cn)) { Unlock(cls, cn); return; } // gate already open: a free side node
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, WhyNot(cls, cn));
                    return;
                }
                // Starting a route on a node that isn't open yet is free.
                if (!NodeOpen(cn))
                {
                    // Tier nodes other than "0" add a note that lower tiers' perks come along.
                    ShowConfirm(EternalLocalization.F("tree.confirm.start_at", "Start {0} at {1}?\nIt is free", EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls]), TreeDef.NodeName(cn)) +
                        (TreeDef.IsTierId(cn.Id) && cn.Id != "0" ? ", and the lower tiers' perks come with it." : "."),
                        () => StartAt(cls, cn), null);
                    return;
                }
                // Unlock the rest of this route and this node together.
                List<TreeNode> route = RouteTo(cls, cn);
                // An empty or missing route does nothing. Otherwise the prompt names every route
                // node before the clicked one and asks for the route's total cost.
                if (route == null || route.Count == 0) return;
                int cost = RouteCost(route);
                var ask = new System.Text.StringBuilder(EternalLocalization.F("tree.confirm.unlock", "Unlock {0}?\n", TreeDef.NodeName(cn)));
                if (route.Count > 1) ask.Append(EternalLocalization.F("tree.confirm.needs", "It needs the nodes before it: {0}.\nAccept the cost of all of them: ", string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(route, route.Count - 1), (TreeNode x) => TreeDef.NodeName(x))))));
                else ask.Append(EternalLocalization.T("tree.confirm.cost", "Cost: "));
                ask.Append(EternalLocalization.F("tree.confirm.cost_question", "{0} skill point(s)?", cost));
                ShowConfirm(ask.ToString(), () => Unlock(cls, cn), PovListFor(cn));
            });
            // Hover opens the tooltip after a short delay; leaving closes it after a grace period
            // unless the pointer has moved onto the tooltip.
            var ev = hit.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            var enter = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = UnityEngine.EventSystems.EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ =>
            {
                // While a drag has moved, entering nodes is ignored so panning never queues
                // tooltips.
                if (_panMoved) return;
                _hoverNodeExitAt = -1f;
                if (_hoverNode != nodeKey)
                {
                    _hoverNode = nodeKey;
                    // Hiding the current tooltip lets the 0.12 s delayed-show check in
                    // HandleZoomInput build the new one.
                    _hoverNodeEnteredAt = UnityEngine.Time.unscaledTime;
                    if (_infoGo != null) _infoGo.SetActive(false);
                }
            });
            var exit = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = UnityEngine.EventSystems.EventTriggerType.PointerExit };
            exit.callback.AddListener(_ =>
            {
                // The exit time is only set if this node is still the hovered one, so leaving an
                // old node cannot cancel a newer hover. The grace period is MinZoom seconds.
                if (_hoverNode == nodeKey) _hoverNodeExitAt = UnityEngine.Time.unscaledTime + MinZoom;
            });
            ev.triggers.Add(enter);
            ev.triggers.Add(exit);
            // Refund by right click is wired only for unlocked nodes, and only when open is true.
            if (unlocked && open) OnRightClick(hit, () => RefundFrom(cls, id));

            // The node's mark: a gold glow under unlocked nodes, a quieter one under reachable
            // ones, then ring over disc, then the glyph.
            int ringIdx, discIdx; FrameCells(n, out ringIdx, out discIdx);
            // Images stack in creation order, each later sibling drawn over the earlier ones. The
            // glow is 2.5× the mark when unlocked and 1.9× when reachable.
            if (unlocked) Pic(hit.transform, "Glow", 2, s * 2.5f, new Color(1f, 0.85f, 0.2f, GlowStrength), Vector2.zero);
            else if (reachable) Pic(hit.transform, "Glow", 2, s * 1.9f, new Color(1f, 0.8f, MinZoom, 0.3f), Vector2.zero);
            Pic(hit.transform, "Disc", discIdx, s, unlocked ? new Color(0.32f, 0.2f, 0.06f, 1f) : new Color(0.05f, 0.05f, 0.09f, 1f), Vector2.zero);
            Pic(hit.transform, "Ring", ringIdx, s, unlocked ? new Color(1f, 0.9f, 0.3f, 1f)
                : new Color(1f, 1f, 1f, reachable ? 1f : 0.85f), Vector2.zero);

            // Nodes with their own art wear it inside the ring.
            Sprite art = ArtFor(n);
            // Custom art replaces the glyph sprite at 0.86× size, tinted greyer the less available
            // the node is.
            if (art != null)
                Pic(hit.transform, "Glyph", 8 + n.Glyph, s * 0.86f, unlocked ? Color.white
                    : reachable ? new Color(0.85f, 0.85f, 0.85f, 1f) : new Color(0.55f, 0.55f, 0.57f, 1f), Vector2.zero).sprite = art;
            // Otherwise the glyph shows on unlocked, reachable or selected nodes, never on kind 2.
            else if (n.Kind != 2 && (unlocked || reachable || nodeKey == _selectedNode))
                Pic(hit.transform, "Glyph", 8 + n.Glyph, s * 0.52f, unlocked ? Color.Lerp(ring, Color.white, 0.4f) : reachable ? ring : dim, Vector2.zero);

            // Unlocking stamps the node in gold; a bigger gold ring sits just behind it for unlocked nodes.
            if (unlocked)
            {
                // The two gold rings are 1.16× and 1.02× the mark, created after the glyph.
                Pic(hit.transform, "Gold", ringIdx, s * 1.16f, new Color(1f, 0.72f, 0.12f, 1f), Vector2.zero);
                Pic(hit.transform, "Gold2", ringIdx, s * 1.02f, new Color(1f, 0.86f, 0.3f, 1f), Vector2.zero);
            }

            // Selection reticle: a white ring just outside the mark, so the clicked node reads at
            // a glance.
            if (nodeKey == _selectedNode) Pic(hit.transform, "Selected", ringIdx, s * 1.3f, new Color(1f, 1f, 1f, 0.95f), Vector2.zero);

            // Search dims the tree and lights up whatever matches.
            if (_query.Length > 0)
            {
                // Each matching node adds to _matches as the board is drawn. Its glow is moved to
                // first sibling so it lies under every other layer.
                if (SearchHit(n))
                {
                    _matches++;
                    Pic(hit.transform, "MatchGlow", 2, s * 2.8f, new Color(MinZoom, 0.95f, 1f, 0.4f), Vector2.zero).transform.SetAsFirstSibling();
                    Pic(hit.transform, "Match", 0, s * 1.5f, new Color(MinZoom, 0.95f, 1f, 1f), Vector2.zero);
                }
                else Pic(hit.transform, "Dim", 1, s, new Color(0f, 0f, 0f, 0.62f), Vector2.zero);
            }
        }

        // A child rect stretched over the whole of its parent.
        private static RectTransform NewLayer(RectTransform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            // Zero offsets with full anchors make the layer track its parent's size exactly.
            r.offsetMin = r.offsetMax = Vector2.zero;
            return r;
        }

        private void DestroyInfoTooltip()
        {
            if (_infoGo == null) return;
            // The object is deactivated first so it vanishes this frame, since Destroy only takes
            // effect at the end of the frame.
            _infoGo.SetActive(false);
            UnityEngine.Object.Destroy(_infoGo);
            _infoGo = null;
        }

        // Drops the current tooltip and draws it afresh.
        private void RebuildInfo()
        {
            // Without a content root there is nothing to attach a tooltip to, so the old one is
            // kept.
            if (_content == null) return;
            DestroyInfoTooltip();
            DrawInfo();
        }
    }
}
