using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        private void RebuildContent()
        {
            if (_content == null) { return; }

            // Rebuilding here destroyed and recreated every node button on every change, and any
            // button the cursor is over at that moment reads as a fresh hover. Buttons are now rebuilt only where
            // their state changed; anything structural falls back to a full rebuild.
            if (_viewRt == null || _nodesRt == null || _linesRt == null
                || _nodeGos.Count == 0 || _frameSig != FrameSig())
            { FullRebuild(); return; }
            try
            {
                // Destroying the node it was anchored to leaves the tooltip behind at the old position, sample
                // 11: it sits there as an empty banner until the cursor finds another node.
                DestroyInfoTooltip();
                int touched = 0;
                // Repaint only what changed, and only where it changed. Paths first.
                for (int cls = 0; cls < 3; cls++)
                {
                    foreach (TreeNode n in TreeDef.Nodes(cls))
                    {
                        foreach (string nk in NeighbourKeys(n))
                        {
                            string nkk = Key(cls, n.Id);
                            // Each link is drawn once, from the end whose key sorts lower, so a
                            // pair listed as neighbours from both sides makes a single path; a
                            // node listed as its own neighbour is skipped. The path key is always
                            // "lower>higher".
                            if (string.CompareOrdinal(nkk, nk) >= 0) { continue; }
                            TreeNode o = TreeDef.NodeByKey(nk);
                            if (o == null) { continue; }
                            string lk = nkk + ">" + nk;
                            bool both = _unlocked.Contains(nkk) && _unlocked.Contains(nk);
                            bool had;
                            // A path with no recorded state is drawn. A path whose lit state
                            // matches what was drawn is left as is.
                            if (_lineSig.TryGetValue(lk, out had) && had == both) { continue; }
                            // Destroy before the list is overwritten, never after.
                            if (_lineGos.TryGetValue(lk, out var olds))
                            {
                                foreach (GameObject og in olds)
                                {
                                    // Destroy only takes effect at the end of the frame, so
                                    // detaching first keeps the dying segments out of childCount.
                                    // DrawPath relies on childCount to find the segments it adds.
                                    if (og != null) { og.transform.SetParent(null, false); UnityEngine.Object.Destroy(og); }
                                }
                            }
                            DrawPath(_linesRt, n, o, nkk, nk, both, lk);
                            touched++;
                        }
                    }
                }
                _matches = 0;
                for (int cls = 0; cls < 3; cls++)
                {
                    foreach (TreeNode n in TreeDef.Nodes(cls))
                    {
                        string k = Key(n.Cls, n.Id);
                        // Counted before the unchanged check, so nodes that are skipped still
                        // count as search hits.
                        if (_query.Length > 0 && SearchHit(n)) { _matches++; }
                        string s = NodeSigOf(cls, n);
                        string was;
                        GameObject g;
                        // A node is kept only when its signature is unchanged and its object is
                        // still alive. An entry whose object is gone is redrawn whatever its
                        // signature says.
                        if (_nodeSig.TryGetValue(k, out was) && was == s
                            && _nodeGos.TryGetValue(k, out g) && g != null) { continue; }
                        int pos = -1;
                        if (_nodeGos.TryGetValue(k, out g) && g != null)
                        {
                            pos = g.transform.GetSiblingIndex(); // read it before detaching
                            g.transform.SetParent(null, false);
                            UnityEngine.Object.Destroy(g);
                        }
                        int ch0 = _nodesRt.childCount;
                        // Whatever DrawNode does to _matches is discarded. The count for this pass
                        // is the one taken above, which covers every node, redrawn or not.
                        int keep = _matches;
                        DrawNode(_nodesRt, cls, n, NodeOpen(n));
                        _matches = keep;
                        // Only when DrawNode actually added a child is the last child taken as
                        // this node's object.
                        if (_nodesRt.childCount > ch0)
                        {
                            Transform tr = _nodesRt.GetChild(_nodesRt.childCount - 1);
                            // Puts the redrawn node back at its old sibling index so the draw
                            // order among nodes does not change. A node with no previous object
                            // stays last.
                            if (pos >= 0 && pos < _nodesRt.childCount) { tr.SetSiblingIndex(pos); }
                            _nodeGos[k] = tr.gameObject;
                        }
                        _nodeSig[k] = s;
                        touched++;
                    }
                }
                DrawInfo();
                RefreshProgressLabels();
            }
            catch (Exception ex)
            {
                // Whatever the incremental path hit, the player gets a correct tree, just at the old cost.
                BrareViaPlugin.Log.LogWarning("Skill tree refresh: " + ex.Message + " - rebuilding the whole tree.");
                // FullRebuild clears every map and layer, so whatever state the failed pass left
                // behind is discarded.
                FullRebuild();
            }
        }


        private void DrawPath(RectTransform parent, TreeNode n, TreeNode o, string nk, string ok,
                              bool both, string lk)
        {
            int ch0 = parent.childCount;
            Vector2 a = NodePos(n), b = NodePos(o);
            if (both) { ClassStripLine(parent, a, b, PathClass(n, o)); }
            else { StripLine(parent, a, b, Color.white, PickStrip(false, (StableHash(nk) * 31) + StableHash(ok))); }
            var made = new List<GameObject>();
            // Everything appended to the lines layer since ch0 counts as this path's segments, so
            // the drawing calls above must add only to that parent.
            for (int c = ch0; c < parent.childCount; c++) { made.Add(parent.GetChild(c).gameObject); }
            _lineGos[lk] = made; _lineSig[lk] = both;
        }

        private void FullRebuild()
        {
            if (_content == null) { return; }
            _matches = 0;
            _nodeGos.Clear(); _nodeSig.Clear(); _lineGos.Clear(); _lineSig.Clear();
            // With the layers nulled, a rebuild that fails partway leaves RebuildContent taking
            // the full path next time instead of patching half-built layers.
            _nodesRt = null; _linesRt = null;
            // Children are still present until the end of the frame. The new view is appended
            // after them.
            for (int i = _content.childCount - 1; i >= 0; i--) { UnityEngine.Object.Destroy(_content.GetChild(i).gameObject); }
            DestroyInfoTooltip();

            // The view is clipped: the long head stem poking past the bottom of the window
            // cut it off, and the outer corridors ran past the sides.
            var viewObj = new GameObject("Tree", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewObj.transform.SetParent(_content, false);
            RectTransform view0 = (RectTransform)viewObj.transform;
            view0.anchorMin = view0.anchorMax = view0.pivot = new Vector2(0.5f, 1f);
            view0.anchoredPosition = Vector2.zero;
            view0.sizeDelta = new Vector2(ViewW, ViewH);
            var viewImg = viewObj.GetComponent<Image>();
            LoadArt();
            viewImg.color = new Color(0f, 0f, 0f, 0f);

            // The view image is fully transparent but still catches raycasts, so drags over empty
            // parts of the tree reach the trigger below.
            viewImg.raycastTarget = true;

            // Drags over the tree are claimed by the view itself.
            var viewTrigger = viewObj.AddComponent<EventTrigger>();
            var dragEntry = new EventTrigger.Entry { eventID = EventTriggerType.Drag };
            // The listener does nothing. Carrying an EventTrigger with a Drag entry makes this
            // object the drag receiver, so the drag stops here.
            dragEntry.callback.AddListener(delegate { });
            viewTrigger.triggers.Add(dragEntry);

            // A translucent backing over the page's own decoration, under the paths, nodes and head;
            // alpha lifted to 0.38 in 1n because 0.24
            // left two class colours on the corridor preview reading close together.
            var cover = new GameObject("TreeContrastBacking", typeof(RectTransform), typeof(Image));
            cover.transform.SetParent(view0, false);
            var coverRt = (RectTransform)cover.transform;
            coverRt.anchorMin = Vector2.zero; coverRt.anchorMax = Vector2.one;
            coverRt.offsetMin = coverRt.offsetMax = Vector2.zero;
            var coverImg = cover.GetComponent<Image>();
            coverImg.color = new Color(0.008f, 0.012f, 0.020f, 0.38f);
            // The backing must not catch raycasts, so the view's own image stays the target
            // underneath it.
            coverImg.raycastTarget = false;
            _viewRt = view0;

            var holderObj = new GameObject("Zoom", typeof(RectTransform));
            holderObj.transform.SetParent(view0, false);
            RectTransform holder = (RectTransform)holderObj.transform;
            holder.anchorMin = holder.anchorMax = holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = Vector2.zero;
            holder.sizeDelta = new Vector2(ViewW, ViewH);
            _holder = holder;
            // Applied as soon as the holder exists, so the current pan and zoom survive a full
            // rebuild.
            ApplyZoom();
            // The clouds go straight onto the holder, before any connector or emblem, so every one of them sits
            // beneath all connecting lines. Each tint is centred on its own class's nodes, so a
            // second class can never be painted over the first.
            if (TreeClouds.Enabled != null && TreeClouds.Enabled.Value)
            {
                for (int cls = 0; cls < 3; cls++)
                {
                    Vector2 centre = Vector2.zero; int count = 0;
                    foreach (TreeNode cn in TreeDef.Nodes(cls)) { centre += NodePos(cn); count++; }
                    // A class with no nodes gets no cloud; this also avoids dividing by zero.
                    if (count == 0) { continue; }
                    centre /= count;
                    float radius = 0f;
                    foreach (TreeNode cn in TreeDef.Nodes(cls)) { radius = Mathf.Max(radius, (NodePos(cn) - centre).magnitude); }
                    // The radius is three quarters of the farthest node's distance, kept within
                    // 120 to 420. A farthest node 300 away gives 225, one 100 away gives 120, and
                    // one 800 away gives 420.
                    TreeClouds.Add(holder, cls, centre, Mathf.Clamp(radius * 0.75f, 120f, 420f));
                }
            }
            if (_headTex != null)
            {
                // The glow reads as nothing until a node has been taken, sample 5: a faint blue
                // blob under a fresh tree looked like a washed-out second skill grid.
                if (OpenCount > 0)
                { Pic(holder, "HeadGlow", 2, HeadSize * 1.7f, new Color(0.78f, 0.86f, 1f, GlowStrength), new Vector2(0f, -22.4f)); }
                // The page's head ornament is the shared centre of the whole web, and the stems lead off it.
                var headPos = new Vector2(0f, 364.4000012f);
                for (int pc = 0; pc < 3; pc++)
                {
                    TreeNode r0 = TreeDef.Node(pc, "0");
                    if (r0 == null) { continue; }
                    // The trunk counts as rooted when the class root is either unlocked or
                    // currently selected.
                    bool rooted = _selectedNode == Key(pc, r0.Id) || _unlocked.Contains(Key(pc, r0.Id));
                    // Only a rooted class's trunk takes its colour; the locked trunks stay neutral.
                    if (rooted) { ClassStripLine(holder, headPos, NodePos(r0), pc); }
                    else { StripLine(holder, headPos, NodePos(r0), Color.white, PickStrip(false, (pc * 7) + 3)); }
                }
                // The generated head stays as a small emblem at the centre.
                var headGo = new GameObject("Head", typeof(RectTransform), typeof(Image));
                headGo.transform.SetParent(holder, false);
                RectTransform headRt = (RectTransform)headGo.transform;
                headRt.anchorMin = headRt.anchorMax = new Vector2(0.5f, 1f);
                headRt.pivot = new Vector2(0.5f, 0.5f);
                headRt.anchoredPosition = new Vector2(0f, -(364.4000012f));
                headRt.sizeDelta = new Vector2(HeadSize, HeadSize);
                var headImg = headGo.GetComponent<Image>();
                // The sprite is built once and reused by every later rebuild.
                if (_headSprite == null)
                {
                    _headSprite = UnityEngine.Sprite.Create(_headTex,
                        new Rect(0f, 0f, _headTex.width, _headTex.height), new Vector2(0.5f, 0.5f), 100f);
                }
                headImg.sprite = _headSprite;
                headImg.raycastTarget = false;
                headImg.preserveAspect = true;
            }

            // The Paths layer is created before the Nodes layer, so anything redrawn later into
            // the lines layer still renders beneath every node.
            _linesRt = NewLayer(holder, "Paths");
            _nodesRt = NewLayer(holder, "Nodes");
            // Connectors go down before the nodes so each label sits on top of the lines meeting it.
            for (int cls = 0; cls < 3; cls++)
            {
                foreach (TreeNode n in TreeDef.Nodes(cls))
                {
                    foreach (string nk in NeighbourKeys(n))
                    {
                        string k = Key(cls, n.Id);
                        if (string.CompareOrdinal(k, nk) >= 0) { continue; }
                        TreeNode o = TreeDef.NodeByKey(nk);
                        if (o == null) { continue; }
                        // Uses the same key order, key format and lit rule as the partial refresh,
                        // so the entries recorded here match the ones it compares.
                        DrawPath(_linesRt, n, o, k, nk, _unlocked.Contains(k) && _unlocked.Contains(nk), k + ">" + nk);
                    }
                }
            }
            for (int cls = 0; cls < 3; cls++)
            {
                foreach (TreeNode n in TreeDef.Nodes(cls))
                {
                    int ch0 = _nodesRt.childCount;
                    DrawNode(_nodesRt, cls, n, NodeOpen(n));
                    string k = Key(n.Cls, n.Id);
                    // Only a node that actually produced a child is recorded.
                    if (_nodesRt.childCount > ch0) { _nodeGos[k] = _nodesRt.GetChild(_nodesRt.childCount - 1).gameObject; }
                    _nodeSig[k] = NodeSigOf(cls, n);
                }
            }
            // The frame signature is what the next RebuildContent compares against to decide an incremental
            // update is safe; it has to be stamped once at the end of a frame, never per node.
            _frameSig = FrameSig();
            DrawInfo();
            RefreshProgressLabels();
        }

        // -- the confirm dialog ------------------------------------------
        /// <summary>Closes the confirm dialog. Safe to call when it is already closed.</summary>
        private void HideConfirm()
        {
            if (_confirmGo != null) { UnityEngine.Object.Destroy(_confirmGo); _confirmGo = null; }
        }

        /// <summary>Where the damage type a perk raises can come from on the player's weapon.</summary>
        private static List<string> EternalSourcesFor(PerkStat stat)
        {
            var ways = new List<string>();
            switch (stat)
            {
                case PerkStat.Lightning:
                    ways.Add("Thrúðr Stone: Odin enchants your weapon with lightning damage.");
                    ways.Add("An Angelic weapon with a lightning infusion.");
                    ways.Add("The Mage's Storm Call needs it on the weapon you hold.");
                    break;
                case PerkStat.Fire:
                    ways.Add("An Angelic weapon with a fire infusion.");
                    ways.Add("The Mage's Wildfire needs it on the weapon you hold.");
                    break;
                case PerkStat.Frost: ways.Add("An Angelic weapon with a frost infusion."); break;
                case PerkStat.Poison: ways.Add("An Angelic weapon with a poison infusion."); break;
                case PerkStat.Spirit: ways.Add("An Angelic weapon with a spirit infusion."); break;
                default:
                    ways.Add("The weapon's own damage of this type.");
                    ways.Add("An Angelic weapon with a matching physical infusion.");
                    break;
            }
            // Added for every stat after the switch, so the list is never empty.
            ways.Add("The weapon's own damage of this type, if it has any.");
            return ways;
        }

        /// <summary>
        /// The tooltip section listing where a node's damage perks come from, and the Path of Valheiman
        /// nodes that match them while that mod is loaded. Null when there is nothing to list.
        /// </summary>
        private static string PovListFor(TreeNode n)
        {
            try
            {
                // Returns null for a missing node or one without perks.
                if (n == null || n.Perks == null || n.Perks.Length == 0) { return null; }

                var mine = new System.Text.StringBuilder();
                var povPart = new System.Text.StringBuilder();
                foreach (Perk p in n.Perks)
                {
                    string what = BranchPerks.One(p);
                    // Only damage perks get an Eternal entry, so a node with no damage perks
                    // returns null while Path of Valheiman is not loaded.
                    if (BranchPerks.IsDamage(p.Stat))
                    {
                        // The damage TYPE is worthless without a weapon that carries it.
                        mine.Append("\n<b>").Append(what).Append("</b>\n");
                        mine.Append("<color=#a0a0a0>").Append("Needs this damage type on your weapon first. It can come from:").Append("</color>").Append('\n');
                        foreach (string w in EternalSourcesFor(p.Stat)) { mine.Append("→ ").Append(w).Append('\n'); }
                    }

                    if (PovBridge.Present)
                    {
                        List<string> names = null;
                        int total = 0;
                        // At most 40 names come back, and total is the full count. A failed lookup
                        // is shown as no matching nodes.
                        try { names = PovTreeLookup.NodesFor(p.Stat, 40, out total); }
                        catch { total = 0; }

                        povPart.Append("\n<b>").Append(what).Append("</b>\n");

                        if (BranchPerks.IsDamage(p.Stat))
                        {
                            povPart.Append("<color=#a0a0a0>")
                                   .Append(EternalLocalization.T("tree.tip.prereq_note",
                                       "Needs this damage type on your weapon first. Nodes that give it are listed first, marked prerequisite; the others only raise it."))
                                   .Append("</color>").Append('\n');
                        }

                        if (total <= 0 || names == null || names.Count == 0)
                        {
                            povPart.Append("<color=#a0a0a0>")
                                   .Append(EternalLocalization.T("tree.tip.no_matching_nodes", "no matching nodes"))
                                   .Append("</color>").Append('\n');
                        }
                        else
                        {
                            foreach (string nm in names) { povPart.Append("→ ").Append(nm).Append('\n'); }
                            // For example, total 55 with 40 names shown adds "and 15 more".
                            if (total > names.Count)
                            {
                                povPart.Append("<color=#a0a0a0>")
                                       .Append(EternalLocalization.T("tree.word.and", "and "))
                                       .Append(total - names.Count)
                                       .Append(EternalLocalization.T("tree.tip.more", " more"))
                                       .Append("</color>").Append('\n');
                            }
                        }
                    }
                }

                var combined = new System.Text.StringBuilder();
                if (mine.Length > 0) { combined.Append("<color=#6EC7FF>").Append("<b>Eternal</b>").Append("</color>").Append(mine); }
                if (povPart.Length > 0)
                {
                    if (combined.Length > 0) { combined.Append("\n"); }
                    combined.Append("<color=#8CE678>")
                            .Append("<b>")
                            .Append(EternalLocalization.T("tree.tip.pov", "Path of Valheiman"))
                            .Append("</b>")
                            .Append("</color>")
                            .Append(povPart);
                }
                return combined.Length > 0 ? combined.ToString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens the window's confirm dialog over its wax backdrop.
        /// <c>extra</c> is a second, per-dialog body rendered under the fixed prompt so the skill-reset
        /// confirmation can list the member nodes and the treasure byproduct without the shared dialog
        /// knowing anything about a specific tree. Null or empty hides that part.
        /// </summary>
        private void ShowConfirm(string text, Action accept, string extra = null)
        {
            if (_window == null) { return; }
            // Only one confirm dialog exists at a time.
            HideConfirm();
            var confirmObj = new GameObject("Confirm", typeof(RectTransform), typeof(Image));
            confirmObj.transform.SetParent(_window, false);
            _confirmGo = confirmObj;
            var confirmRt = (RectTransform)confirmObj.transform;
            confirmRt.anchorMin = Vector2.zero; confirmRt.anchorMax = Vector2.one;
            confirmRt.offsetMin = confirmRt.offsetMax = Vector2.zero;
            // The backdrop covers the whole window and, as a raycast target, takes clicks meant
            // for what lies behind the dialog.
            confirmObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            // The dialog box: a dark plaque with the brass rule dropped in by the Outline.
            var boxObj = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
            boxObj.transform.SetParent(confirmObj.transform, false);
            var box = (RectTransform)boxObj.transform;
            // The box has a fixed size, larger only when it carries the extra list.
            bool hasExtra = !string.IsNullOrEmpty(extra);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            box.sizeDelta = hasExtra ? new Vector2(660f, 500f) : new Vector2(520f, 190f);
            boxObj.GetComponent<Image>().color = new Color(0.06f, 0.055f, 0.06f, 0.99f);
            var boxOut = boxObj.GetComponent<Outline>();
            boxOut.effectColor = new Color(0.59f, 0.50f, 0.36f, 0.8f);
            boxOut.effectDistance = new Vector2(2f, -2f);
            boxOut.useGraphicAlpha = false;

            var body = MakeText(box, text, 15, TextAnchor.MiddleCenter, VikingStyle.TextCol);
            body.rectTransform.anchorMin = body.rectTransform.anchorMax = body.rectTransform.pivot = new Vector2(0.5f, 1f);
            body.rectTransform.anchoredPosition = new Vector2(0f, -14f);
            body.rectTransform.sizeDelta = new Vector2(hasExtra ? 620f : 480f, 110f);

            if (hasExtra)
            {
                // The per-dialog detail goes into its own scrolling pane: a mask, vertical scroll
                // only, the long list anchored top-left, a draggable bar on the right that is hidden while the
                // list already fits.
                var listObj = new GameObject("List",
                    typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
                listObj.transform.SetParent(box, false);
                var listRegion = (RectTransform)listObj.transform;
                listRegion.anchorMin = new Vector2(0f, 0f);
                listRegion.anchorMax = new Vector2(1f, 1f);
                // The bottom 70 clears the buttons, which reach 14 + 38 = 52. The top 128 clears
                // the prompt, which reaches 14 + 110 = 124. The right -34 leaves room for the bar.
                listRegion.offsetMin = new Vector2(18f, 70f);
                listRegion.offsetMax = new Vector2(-34f, -128f);
                listObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

                var listBody = MakeText(listRegion, extra, 13, TextAnchor.UpperLeft, VikingStyle.TextCol);
                listBody.supportRichText = true;
                listBody.horizontalOverflow = HorizontalWrapMode.Wrap;
                listBody.verticalOverflow = VerticalWrapMode.Overflow;
                listBody.raycastTarget = false;
                RectTransform listBodyRt = listBody.rectTransform;
                listBodyRt.anchorMin = new Vector2(0f, 1f);
                listBodyRt.anchorMax = new Vector2(1f, 1f);
                listBodyRt.pivot = new Vector2(0.5f, 1f);
                listBodyRt.offsetMin = new Vector2(8f, 0f);
                listBodyRt.offsetMax = new Vector2(-8f, 0f);
                ((Component)listBody).gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                var barObj = new GameObject("Bar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
                barObj.transform.SetParent(box, false);
                var barRt = (RectTransform)barObj.transform;
                barRt.anchorMin = new Vector2(1f, 0f);
                barRt.anchorMax = new Vector2(1f, 1f);
                barRt.pivot = new Vector2(1f, 0.5f);
                barRt.offsetMin = new Vector2(-28f, 70f);
                // The bar spans the same vertical band as the list.
                barRt.offsetMax = new Vector2(-16f, -128f);
                barObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);

                var barKnob = new GameObject("Handle", typeof(RectTransform), typeof(Image));
                barKnob.transform.SetParent(barRt, false);
                var knobRt = (RectTransform)barKnob.transform;
                knobRt.anchorMin = Vector2.zero;
                knobRt.anchorMax = Vector2.one;
                knobRt.offsetMin = knobRt.offsetMax = Vector2.zero;
                var knobImage = barKnob.GetComponent<Image>();
                knobImage.color = new Color(0.59f, 0.50f, 0.36f, 0.9f);

                var bar = barObj.GetComponent<Scrollbar>();
                bar.handleRect = knobRt;
                bar.targetGraphic = knobImage;
                bar.direction = Scrollbar.Direction.BottomToTop;

                var scroll = listObj.GetComponent<ScrollRect>();
                scroll.viewport = listRegion;
                scroll.content = listBodyRt;
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 28f;
                scroll.verticalScrollbar = bar;
                // The bar hides while the list fits.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }

            // Accept first, Cancel second, so the affirmative button leads.
            RectTransform yes = TreeButton(box, "ACCEPT", new Vector2(190f, 38f), delegate { HideConfirm(); accept(); });
            yes.pivot = new Vector2(0.5f, 0f); yes.anchorMin = yes.anchorMax = new Vector2(0.5f, 0f);
            yes.anchoredPosition = new Vector2(-105f, 14f);
            RectTransform no = TreeButton(box, "CANCEL", new Vector2(190f, 38f), delegate { HideConfirm(); });
            no.pivot = new Vector2(0.5f, 0f); no.anchorMin = no.anchorMax = new Vector2(0.5f, 0f);
            no.anchoredPosition = new Vector2(105f, 14f);
            // Clears the hover so the info card no longer follows a node under the dialog.
            _hoverNode = ""; RebuildInfo();
        }

        // -- pan and zoom ---------------------------------------------

        /// <summary>Applies _pan and _zoom to the tree holder.</summary>
        private void ApplyZoom()
        {
            if (_holder != null)
            {
                _holder.localScale = new Vector3(_zoom, _zoom, 1f);
                _holder.anchoredPosition = _pan;
            }
        }

        /// <summary>Zooms by factor around content-space point c (cursor-centric).</summary>
        private void ZoomAt(Vector2 c, float factor)
        {
            float newZoom = Mathf.Clamp(_zoom * factor, MinZoom, 6f);
            // When the clamp leaves the zoom where it was, the pan is left alone too, so repeated
            // wheel steps at a limit cannot drift the view.
            if (Mathf.Abs(newZoom - _zoom) < 0.0001f) { return; }
            // Keeps content point c under the cursor. For example, zoom 1 to 2 with c = (100, 0)
            // and pan 0 gives pan (-100, 0): the content point at local 100 lands at -100 + 100 *
            // 2 = 100 again.
            _pan = c - (c - _pan) * (newZoom / _zoom);
            _zoom = newZoom;
            ApplyZoom();
        }

        /// <summary>
        /// Routes the mouse wheel to the info card when the pointer is over the scrollable body (hovering a node or
        /// over the card itself), so nothing else scrolls underneath.
        /// </summary>
        private bool ScrollInfoTooltip()
        {
            try
            {
                if (_infoGo == null || !_infoGo.activeInHierarchy || _infoBody == null) { return false; }
                // The wheel is taken only while a node is hovered or the pointer is over the card
                // itself.
                if (string.IsNullOrEmpty(_hoverNode) && !PointerOverInfoTooltip()) { return false; }
                float maxScroll = _infoBodyH - _infoViewH;
                // When the body already fits, the wheel is left for zooming.
                if (maxScroll <= 0.5f) { return false; }
                float d = Input.mouseScrollDelta.y;
                if (Mathf.Abs(d) >= 0.01f)
                {
                    // Each wheel step moves the body 60 units, and wheeling up moves it back
                    // toward the top.
                    _infoPos = Mathf.Clamp(_infoPos - (d * 60f), 0f, maxScroll);
                    UpdateInfoHandle();
                }
                // Returns true even without wheel movement this frame, so the wheel stays with the
                // card while it is scrollable.
                return true;
            }
            catch { return false; }
        }

        /// <summary>Positions the tooltip body and its scroll handle from the current scroll position.</summary>
        private void UpdateInfoHandle()
        {
            if (_infoBody == null) { return; }
            float maxScroll = Mathf.Max(0f, _infoBodyH - _infoViewH);
            _infoPos = Mathf.Clamp(_infoPos, 0f, maxScroll);
            _infoBody.anchoredPosition = new Vector2(0f, _infoPos);
            if (_infoHandle == null) { return; }
            // The handle's share of the track is the visible fraction, at least 0.05. A 200 view
            // over an 800 body gives 0.25.
            float frac = Mathf.Clamp(_infoViewH / Mathf.Max(1f, _infoBodyH), 0.05f, 1f);
            // At the end of the scroll range the top edge is 1 - 0.75 = 0.25, so a 0.25 handle
            // spans 0 to 0.25.
            float topY = maxScroll > 0.5f ? 1f - (_infoPos / maxScroll) * (1f - frac) : 1f;
            _infoHandle.anchorMin = new Vector2(0f, topY - frac);
            _infoHandle.anchorMax = new Vector2(1f, topY);
            _infoHandle.offsetMin = Vector2.zero;
            _infoHandle.offsetMax = Vector2.zero;
        }

        /// <summary>True while the pointer is over the info card, so the wheel scrolls its body not the whole de-zoom.</summary>
        private bool PointerOverInfoTooltip()
        {
            if (_infoGo == null) { return false; }
            var rt = _infoGo.transform as RectTransform;
            if (rt == null || !rt.gameObject.activeInHierarchy) { return false; }
            // A null camera means the point is tested in overlay screen space.
            return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null);
        }

        /// <summary>True while BepInEx's Configuration Manager window is open.</summary>
        private static bool ConfigManagerOpen()
        {
            try
            {
                // While the plugin has not been found, the lookup runs at most once every 5
                // seconds. Once found, the instance is cached.
                if (_cmInstance == null && Time.unscaledTime - _cmLook > 5f)
                {
                    _cmLook = Time.unscaledTime;
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out var info) && info.Instance != null)
                    {
                        _cmInstance = info.Instance;
                        _cmDisplaying = _cmInstance.GetType().GetProperty("DisplayingWindow",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    }
                }
                // Any failure in the reflected read is reported as closed.
                return _cmInstance != null && _cmDisplaying != null && (bool)_cmDisplaying.GetValue(_cmInstance, null);
            }
            catch { return false; }
        }
    }
}
