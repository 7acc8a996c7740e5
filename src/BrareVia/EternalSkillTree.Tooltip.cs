/*
 * Builds the hover tooltip for a skill tree node, and a console report of what the tree currently
 * adds. DrawInfo reads the hovered node key in _hoverNode and picks a tip mode. It then builds a
 * heading (name, where the node sits, cost or status) and a rich-text body in a StringBuilder.
 * Finally it creates a fixed-size box under _window with a clipped, scrollable body and a
 * scrollbar. It leaves the box, viewport, body, handle and their heights in the _info fields, and
 * works with _hoverNodeExitAt so the box stays open while the pointer is over it. PerkReport
 * prints each bonus source through the game console and the plugin log, guarding most sections
 * separately so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Draws nothing while no node is hovered or a confirmation box (_confirmGo) is open. Mode
        /// 0 from TipModeNow also means no tooltip. Mode 1 shows the node's own tip, and mode 2
        /// shows the Path of Valheiman section instead.
        /// </summary>
        void DrawInfo()
        {
            if (string.IsNullOrEmpty(_hoverNode) || _confirmGo != null) return;
            _tipMode = TipModeNow();
            if (_tipMode == 0) return;
            // The key may name no node, in which case nothing is drawn.
            TreeNode n = TreeDef.NodeByKey(_hoverNode);
            if (n == null) return;

            int cls = n.Cls;
            bool open = NodeOpen(n);
            bool have = IsUnlocked(cls, n.Id);
            // Colour priority is portal, then bridge, then lane, then the plain path colour, so a
            // bridge node that also has a lane still gets Gold.
            Color col = n.Portal ? TreeDef.PortalColour
                : n.Bridge ? Gold
                : n.Lane >= 0 ? TreeDef.LaneColours[cls][n.Lane]
                : TreeDef.PathColour;
            // Bridge nodes name the hybrid and both archetypes. Other nodes name their archetype,
            // then the gate, the lane upgrade, the lane, or the roots.
            string where = n.Bridge
                ? EternalLocalization.T("tree.tip.shared", "Shared: ") + TreeDef.HybridName(n.Cls, n.OtherCls)
                + " (" + EternalLocalization.T("tree.class." + n.Cls, ArchetypeNames[n.Cls]) + EternalLocalization.T("tree.word.and", " and ") + EternalLocalization.T("tree.class." + n.OtherCls, ArchetypeNames[n.OtherCls]) + ")"
                : EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls]) + ", "
                  + (n.Portal ? EternalLocalization.T("tree.tip.bifrost_gate", "Bifrost Gate")
                     : n.Kind == 2 ? TreeDef.LaneName(cls, n.Lane) + EternalLocalization.T("tree.tip.upgrade_suffix", " upgrade")
                     : n.Lane >= 0 ? TreeDef.LaneName(cls, n.Lane)
                     : EternalLocalization.T("tree.tip.roots", "Roots"));

            // Cost is how far it is from what is unlocked, by the route the unlock will actually take.
            List<TreeNode> route = have || !open ? null : RouteTo(cls, n);
            // A route is only sought for open nodes the player does not own; if it is null or
            // empty, the node's own Cost is shown instead.
            int cost = route != null && route.Count > 0 ? RouteCost(route) : n.Cost;
            // Owned nodes show no status. Open nodes show the route cost. A closed gate or first
            // path node shows GateCost, or "free" when GateCost is 0. Any other closed node asks
            // the player to open an archetype first.
            string status = have ? ""
                : open ? "  •  " + cost + EternalLocalization.T("tree.tip.skill_points_plural", " skill point(s)")
                : (n.Portal || n.Id == TreeDef.PathId(0)) ? "  •  " + (GateCost != 0 ? GateCost + EternalLocalization.T("tree.tip.skill_points", " skill points") : EternalLocalization.T("tree.tip.free", "free"))
                : "  •  " + EternalLocalization.T("tree.tip.open_archetype_first", "open an archetype first");
            // For a plain lane ability, the third character of the Id gives its place counted from
            // 1; for example, an Id whose third character is '2' reads "Ability 3 of" the lane's
            // count. Ids without a digit there fall back to the generic "Ability".
            string kind = n.Portal
                ? EternalLocalization.T("tree.tip.gate_kind", "Bifrost Gate: for the archetypes you open after your first (") + 3 + EternalLocalization.T("tree.tip.gate_kind_end", " skill points; your first is free)")
                : n.Id == TreeDef.PathId(0)
                ? EternalLocalization.T("tree.tip.start_kind", "Starting node: free and taken for you when you open this archetype (the first is free, the later ones cost ") + 3 + EternalLocalization.T("tree.tip.start_kind_end", " points through the Bifrost Gate). The nine paths grow from it")
                : n.Bridge ? EternalLocalization.T("tree.tip.shared_kind", "Shared node: feeds both archetypes, buy it from either")
                : n.Kind == 0 ? (n.Id == "0" ? EternalLocalization.T("tree.tip.core_kind", "Archetype core: where the archetype starts") : EternalLocalization.T("tree.tip.path_tier", "Path tier ") + n.Id + EternalLocalization.T("tree.tip.tier_start_bonus", " (starting here gives every lower tier's bonuses too)"))
                : n.Kind == 2 ? EternalLocalization.T("tree.tip.upgrade_kind", "Upgrade: choose one of the two, not both")
                : (n.Id.Length >= 3 && char.IsDigit(n.Id[2]) && (n.Id[2] - '0') + 1 is int av && av > 0 && n.Lane >= 0
                    ? EternalLocalization.T("tree.tip.ability", "Ability ") + av + EternalLocalization.T("tree.tip.of", " of ") + TreeDef.LaneCount(n.Lane) + EternalLocalization.T("tree.tip.in", " in ") + TreeDef.LaneName(cls, n.Lane)
                    : EternalLocalization.T("tree.tip.ability_generic", "Ability"));

            // dim and end wrap secondary text in a grey rich-text colour tag, used for every note
            // below.
            StringBuilder sb = new StringBuilder();
            string dim = "<color=#9a9488>", end = "</color>";
            sb.Append(dim).Append(kind).Append(end).Append('\n');
            // NodeFlavour is called once for the test and once for the text.
            if (_tipMode == 1 && !string.IsNullOrEmpty(TreeDef.NodeFlavour(n))) sb.Append("\n<i>").Append(TreeDef.NodeFlavour(n)).Append("</i>\n");
            bool hasDmg = false;
            if (_tipMode == 1 && n.Perks != null && n.Perks.Length > 0)
            {
                sb.Append("\n<b>").Append(EternalLocalization.T("tree.tip.bonuses", "Bonuses")).Append("</b>\n");
                foreach (Perk p in n.Perks)
                {
                    // cur is the current total for this stat. An owned node's perk is already
                    // counted in it, so only the total is shown. Otherwise the line shows before
                    // and after; for example, cur 0.10 and Value 0.05 show the Amount of 0.10 →
                    // 0.15.
                    float cur = BranchPerks.Total(p.Stat);
                    sb.Append("  ").Append(BranchPerks.One(p));
                    sb.Append("    ").Append(dim);
                    if (have)
                        sb.Append(EternalLocalization.T("tree.tip.counted_in_your", "counted in your") + " ").Append(BranchPerks.Amount(p.Stat, cur));
                    else
                        sb.Append(EternalLocalization.T("tree.tip.you_have", "you have") + " ").Append(BranchPerks.Amount(p.Stat, cur)).Append(" → ").Append(BranchPerks.Amount(p.Stat, cur + p.Value));
                    sb.Append(end).Append('\n');
                    if (BranchPerks.IsDamage(p.Stat)) hasDmg = true;
                }
                // The damage note is written once, after the whole list, if any perk was a damage
                // stat.
                if (hasDmg)
                    sb.Append(dim).Append(EternalLocalization.T("tree.tip.damage_bonus_note", "A damage bonus raises that damage type on any weapon that already has it: its own, Path of Valheiman's, or from an Eternal stone or affix. A weapon without that type gains nothing. It shows in the weapon's tooltip.")).Append(end).Append('\n');
            }
            if (_tipMode == 2)
            {
                sb.Append("\n<b>").Append(EternalLocalization.T("tree.tip.pov", "Path of Valheiman")).Append("</b>\n");
                if (n.Perks == null || n.Perks.Length == 0)
                {
                    sb.Append("  ").Append(dim).Append(EternalLocalization.T("tree.tip.no_pov_match", "This node has no stat bonus to match against Path of Valheiman's tree.")).Append(end).Append('\n');
                }
                else
                {
                    foreach (Perk p in n.Perks)
                    {
                        int way = 0;
                        List<string> names = null;
                        // NodesFor is asked for at most 8 names, and returns the total match count
                        // in way. If it throws, way is reset to 0 and names stays null, so the
                        // perk reads "no matching nodes".
                        try { names = PovTreeLookup.NodesFor(p.Stat, 8, out way); } catch { way = 0; }
                        string line = BranchPerks.One(p);
                        // The prerequisite note goes above every damage-type perk line, whether or
                        // not matches were found.
                        if (BranchPerks.IsDamage(p.Stat))
                            sb.Append("  ").Append(dim).Append(EternalLocalization.T("tree.tip.prereq_note", "Needs this damage type on your weapon first. Nodes that give it are listed first, marked prerequisite; the others only raise it.")).Append(end).Append('\n');
                        if (way <= 0)
                            sb.Append("  ").Append(line).Append("  ").Append(dim).Append(EternalLocalization.T("tree.tip.no_matching_nodes", "no matching nodes")).Append(end).Append('\n');
                        else
                        {
                            sb.Append("  ").Append(line).Append("  ").Append(dim)
                              .Append(EternalLocalization.T("tree.tip.adds_to", "adds to ")).Append(way).Append(way == 1 ? EternalLocalization.T("tree.tip.node", " node") : EternalLocalization.T("tree.tip.nodes", " nodes")).Append(end).Append('\n');
                            if (names != null) foreach (string nm in names) sb.Append("    ").Append(dim).Append("→ ").Append(nm).Append(end).Append('\n');
                            // When more nodes match than were named, the rest are counted; for
                            // example, way 11 with 8 names adds "and 3 more".
                            if (names != null && way > names.Count) sb.Append("    ").Append(dim).Append(EternalLocalization.T("tree.word.and", "and ")).Append(way - names.Count).Append(EternalLocalization.T("tree.tip.more", " more")).Append(end).Append('\n');
                        }
                    }
                }
            }
            // The description is only shown where bonuses do not already speak for the node: nodes
            // without perks, tier nodes (Kind 0) and gates.
            if (_tipMode == 1 && !string.IsNullOrEmpty(n.Desc) && (n.Perks == null || n.Perks.Length == 0 || n.Kind == 0 || n.Portal))
            {
                sb.Append('\n').Append(n.Desc).Append('\n');
            }

            // What it lines up against, so with several axes it is clear how to read the tip.
            if (_tipMode == 1)
            {
                // Neighbours that do not resolve, and upgrade nodes (Kind 2), are skipped. The
                // first 8 are named, owned ones in gold with a check mark, and any further ones
                // are only counted for the "+N more" tail.
                List<string> near = new List<string>();
                int more = 0;
                foreach (string k in NeighbourKeys(n))
                {
                    TreeNode o = TreeDef.NodeByKey(k);
                    if (o == null || o.Kind == 2) continue;
                    if (near.Count >= 8) { more++; continue; }
                    near.Add(_unlocked.Contains(k) ? "<color=#ffd24a>" + TreeDef.NodeName(o) + " ✓</color>" : TreeDef.NodeName(o));
                }
                if (near.Count > 0)
                    sb.Append("\n").Append(dim).Append(EternalLocalization.T("tree.tip.connects_to", "Connects to: ")).Append(end).Append(string.Join(", ", near.ToArray()))
                      .Append(more > 0 ? ", +" + more + EternalLocalization.T("tree.tip.more", " more") : "").Append('\n');
                if (!string.IsNullOrEmpty(n.Sibling))
                {
                    // The sibling is stored as a bare Id, so its key is rebuilt with the node's
                    // own class before lookup.
                    TreeNode other = TreeDef.NodeByKey(TreeDef.KeyOf(n.Cls, n.Sibling));
                    if (other != null) sb.Append(dim).Append(EternalLocalization.T("tree.tip.instead_of", "Instead of: ")).Append(end).Append(TreeDef.NodeName(other)).Append('\n');
                }
            }

            // Nodes with Live false get a warning that their effect does not apply yet.
            if (_tipMode == 1 && !n.Live)
            {
                sb.Append("\n<color=#d89a5a>" + EternalLocalization.T("tree.tip.inactive", "Its effect is not active yet.") + "</color>\n");
            }
            if (_tipMode == 1 && !open && n.Kind == 0 && n.Id != "0")
            {
                // For a closed tier node other than the core, the range runs from tier 1 to the
                // node's Id. Id "1" reads "tiers 1 bonuses", and Id "4" reads "tiers 1–4". Kind 0
                // Ids other than "0" must parse as integers here.
                sb.Append("\n").Append(EternalLocalization.T("tree.tip.starting_tiers", "Starting here also gives you tiers 1")).Append(int.Parse(n.Id) > 1 ? "–" + int.Parse(n.Id) : "").Append(EternalLocalization.T("tree.tip.bonuses_end", " bonuses.\n"));
            }
            // The last route entry is taken to be the hovered node itself, so only the entries
            // before it are listed, followed by the route's total cost.
            if (_tipMode == 1 && route != null && route.Count > 1)
                sb.Append("\n").Append(EternalLocalization.T("tree.tip.route_unlocks", "Unlocking it also unlocks, first: "))
                  .Append(string.Join(", ", route.Take(route.Count - 1).Select(x => TreeDef.NodeName(x)).ToArray()))
                  .Append(". Total ").Append(cost).Append(EternalLocalization.T("tree.tip.route_cost", " skill point(s).\n"));

            // WhyNot returns an empty string when the node may be taken. In that case a closed
            // node offers a free start and an open one offers an unlock; otherwise its reason is
            // shown as the action.
            string why = WhyNot(cls, n);
            string action = have ? EternalLocalization.T("tree.tip.unlocked_action", "Unlocked.  Right-click to refund it and everything above it.")
                          : !open && why.Length == 0 ? EternalLocalization.T("tree.tip.start_action", "Left-click to start here (free).")
                          : why.Length == 0 ? EternalLocalization.T("tree.tip.unlock_action", "Left-click to unlock.")
                          : why;
            if (_tipMode == 1)
            {
                // The action line takes the node's colour only when it can be acted on. Owned or
                // blocked nodes keep it grey.
                sb.Append('\n').Append(why.Length == 0 && !have ? "<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" : dim).Append(action).Append(end);
                if (PovBridge.Present) sb.Append('\n').Append(dim).Append(EternalLocalization.T("tree.tip.hold_shift_pov", "Hold Shift for Path of Valheiman.")).Append(end);
            }
            else
            {
                sb.Append('\n').Append(dim).Append(EternalLocalization.T("tree.tip.hold_ctrl", "Hold Ctrl alone for the node's tip.")).Append(end);
            }

            // The box is kept in _infoGo, and is parented to the window without keeping world
            // position, so its layout values are local.
            GameObject g = new GameObject("Info", typeof(RectTransform), typeof(Image));
            g.transform.SetParent(_window, false);
            _infoGo = g;
            // Ride above the tree content, which is a sibling and sorts its own buttons above us otherwise.
            Canvas ev = g.AddComponent<Canvas>();
            // A nested Canvas with override sorting draws one order above the canvas holding the
            // tree content. The GraphicRaycaster lets this nested canvas receive pointer events at
            // all.
            ev.overrideSorting = true;
            if (g.GetComponent<GraphicRaycaster>() == null) g.AddComponent<GraphicRaycaster>();
            Canvas tc = _content.GetComponentInParent<Canvas>();
            ev.sortingOrder = (tc != null ? tc.sortingOrder : 0) + 1;
            RectTransform t = (RectTransform)g.transform;
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 1f);
            Image bg = g.GetComponent<Image>();
            bg.color = new Color(0.03f, 0.03f, 0.035f, 0.95f);
            // The background must be a raycast target, or the enter and exit triggers below would
            // never fire.
            bg.raycastTarget = true;
            // Leaving the button can start a delayed close for this very tooltip, which clears the hover.
            // Coming back cancels it, or the box vanishes the instant the cursor reaches it.
            EventTrigger et0 = g.AddComponent<EventTrigger>();
            EventTrigger.Entry enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            // -1 marks no pending close.
            enter.callback.AddListener(_ => _hoverNodeExitAt = -1f);
            et0.triggers.Add(enter);
            EventTrigger.Entry leave = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            leave.callback.AddListener(_ =>
            {
                // Leaving the tooltip is not leaving the button under it.
                if (!string.IsNullOrEmpty(_hoverNode)) _hoverNodeExitAt = Time.unscaledTime + 0.25f;
            });
            et0.triggers.Add(leave);
            Outline line0 = g.AddComponent<Outline>();
            line0.effectColor = new Color(0.59f, 0.50f, 0.36f, 0.6f);
            line0.effectDistance = new Vector2(1.5f, -1.5f);
            line0.useGraphicAlpha = false;

            // Width is the window width less 24, held between 300 and 480. A 400-wide window gives
            // 376 and a 2000-wide one gives 480. Height is held the same way between 240 and 384.
            // Without a window, the screen size is used.
            float width = Mathf.Min(480f, Mathf.Max(300f, (_window != null ? _window.rect.width : Screen.width) - 24f));
            float maxH = Mathf.Min(384f, Mathf.Max(240f, (_window != null ? _window.rect.height : Screen.height) - 24f));

            // The title's font size and position are set again just below, and those later values
            // are the ones that hold.
            Text title = MakeText(t, n.Name, 17, TextAnchor.UpperLeft, col);
            title.supportRichText = true;
            title.raycastTarget = false;
            title.rectTransform.pivot = new Vector2(0f, 1f);
            title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0f, 1f);
            title.rectTransform.anchoredPosition = new Vector2(14f, -10f);
            title.rectTransform.sizeDelta = new Vector2(width - 28f, 24f);
            // One line is enough for the name, though a generated node has no fixed length.
            title.fontSize = 16;
            title.rectTransform.anchoredPosition = new Vector2(10f, -8f);
            title.rectTransform.sizeDelta = new Vector2(width - 28f, 24f);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            title.verticalOverflow = VerticalWrapMode.Truncate;

            // The subtitle colour moves 20% toward white; a channel of 0.5 becomes 0.5*0.8+0.2 =
            // 0.6.
            Text sub = MakeText(t, where + status, 12, TextAnchor.UpperLeft, new Color(col.r * 0.8f + 0.2f, col.g * 0.8f + 0.2f, col.b * 0.8f + 0.2f, 1f));
            sub.supportRichText = true;
            sub.raycastTarget = false;
            sub.horizontalOverflow = HorizontalWrapMode.Wrap;
            sub.verticalOverflow = VerticalWrapMode.Truncate;
            sub.rectTransform.pivot = new Vector2(0f, 1f);
            sub.rectTransform.anchorMin = sub.rectTransform.anchorMax = new Vector2(0f, 1f);
            sub.rectTransform.anchoredPosition = new Vector2(10f, -29f);
            sub.rectTransform.sizeDelta = new Vector2(width - 28f, 32f);

            // Everything below the heading scrolls: Hold Shift adds the Path of Valheiman section,
            // and a generated node carries more bonuses than any fixed size could be sure to show.
            GameObject viewGo = new GameObject("TooltipViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            // RectMask2D clips the body to this viewport. The stretch offsets set here are
            // replaced further down by a fixed top-left anchor and size.
            viewGo.transform.SetParent(t, false);
            RectTransform view = (RectTransform)viewGo.transform;
            view.anchorMin = new Vector2(0f, 0f);
            view.anchorMax = new Vector2(1f, 1f);
            view.offsetMin = new Vector2(10f, 10f);
            view.offsetMax = new Vector2(-22f, -64f);
            Image viewBg = viewGo.GetComponent<Image>();
            viewBg.color = new Color(1f, 1f, 1f, 0.015f);
            // The nearly clear background catches pointer events over the text area, since the
            // body text itself has raycastTarget off.
            viewBg.raycastTarget = true;

            Text desc = MakeText(view, sb.ToString(), 12, TextAnchor.UpperLeft, VikingStyle.TextCol);
            desc.supportRichText = true;
            desc.raycastTarget = false;
            desc.horizontalOverflow = HorizontalWrapMode.Wrap;
            desc.verticalOverflow = VerticalWrapMode.Overflow;
            // No best fit. It resizes the text every time the size changes, which is every layout pass.
            desc.resizeTextForBestFit = false;
            desc.rectTransform.pivot = new Vector2(0f, 1f);
            desc.rectTransform.anchorMin = desc.rectTransform.anchorMax = new Vector2(0f, 1f);
            desc.rectTransform.anchoredPosition = Vector2.zero;
            // Measure the text at the width it will actually occupy, stepping the font size down
            // until it fits or the smallest size is reached.
            float taskW = width - 42f;
            float taskH = 0f;
            float taskMax = maxH - 74f;
            // The font steps down from 12 to 9 until the body fits the viewport height (maxH less
            // 74, so 310 for a 384 box). If even 9 does not fit, it stays at 9 and scrolls. The
            // generator measures in pixels, so the height is divided by pixelsPerUnit, with 0.01
            // as the floor to avoid dividing by zero.
            for (int bs = 12; bs >= 9; bs--)
            {
                desc.fontSize = bs;
                taskH = desc.cachedTextGeneratorForLayout.GetPreferredHeight(
                    desc.text,
                    desc.GetGenerationSettings(new Vector2(taskW, 0f))) / Mathf.Max(0.01f, desc.pixelsPerUnit);
                if (taskH + 4f <= taskMax) break;
            }
            // The body is 4 units taller than the measured text, and never below 1.
            desc.rectTransform.sizeDelta = new Vector2(taskW, Mathf.Max(1f, taskH + 4f));

            // The box is a fixed size, so what does not fit there scrolls inside it.
            t.sizeDelta = new Vector2(width, maxH);
            // These fields, with _infoViewH and _infoBodyH below, are what UpdateInfoHandle and
            // scrolling read.
            _infoViewport = view; _infoBody = desc.rectTransform;
            view.pivot = new Vector2(0f, 1f);
            view.anchorMin = view.anchorMax = new Vector2(0f, 1f);
            view.anchoredPosition = new Vector2(10f, -64f);
            view.sizeDelta = new Vector2(width - 32f, maxH - 74f);
            // The viewport height matches the bar height and taskMax, so the fit test above and
            // the visible area agree.
            _infoViewH = maxH - 74f; _infoBodyH = Mathf.Max(1f, taskH + 4f);

            GameObject barGo = new GameObject("TooltipScrollbar", typeof(RectTransform), typeof(Image));
            barGo.transform.SetParent(t, false);
            RectTransform bar = (RectTransform)barGo.transform;
            bar.pivot = new Vector2(1f, 1f);
            bar.anchorMin = bar.anchorMax = new Vector2(1f, 1f);
            bar.anchoredPosition = new Vector2(-5f, -64f);
            bar.sizeDelta = new Vector2(6f, maxH - 74f);
            Image barBg = barGo.GetComponent<Image>();
            barBg.color = new Color(0.12f, 0.15f, 0.19f, 0.8f);
            barBg.raycastTarget = false;
            // The bar only shows when the body is taller than the viewport by more than half a
            // unit, so rounding alone does not show it.
            barGo.SetActive(_infoBodyH > _infoViewH + 0.5f);

            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(bar, false);
            _infoHandle = (RectTransform)handleGo.transform;
            Image handleImg = handleGo.GetComponent<Image>();
            handleImg.color = new Color(0.35f, 0.65f, 0.95f, 0.9f);
            handleImg.raycastTarget = false;
            // Every new tooltip starts scrolled to the top, and the handle is placed from that
            // position and the two heights.
            _infoPos = 0f;
            UpdateInfoHandle();

            // The mouse arrives in screen pixels, but this box is positioned relative to the window's
            // own centre. Work out where the cursor actually is inside the window first, then place
            // the box there.
            RectTransform anchorRoot = _window != null ? _window : _viewRt;
            Vector2 localMouse;
            // A null camera suits a screen-space overlay canvas. If the conversion fails, the
            // cursor is treated as the window centre.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(anchorRoot, (Vector2)Input.mousePosition, null, out localMouse))
                localMouse = Vector2.zero;
            float halfW = anchorRoot.rect.width * 0.5f;
            float halfH = anchorRoot.rect.height * 0.5f;

            // The box sits 28 right of the cursor, and flips to the left side when it would pass
            // the right margin. For example, with halfW 500, width 480 and mouse x 100, tx starts
            // at 128. Since 128+480 > 490, it flips to -408, which lies within [-490, 10].
            float tx = localMouse.x + 28f;
            if (tx + width > halfW - 10f) tx = localMouse.x - 28f - width;
            // The Max keeps the clamp range valid when the box is wider than the window, pinning
            // it to the left margin.
            tx = Mathf.Clamp(tx, -halfW + 10f, Mathf.Max(-halfW + 10f, halfW - width - 10f));
            // The top edge sits 16 below the cursor, clamped so the whole box stays 10 inside the
            // top and bottom edges.
            float ty = localMouse.y - 16f;
            ty = Mathf.Clamp(ty, -halfH + maxH + 10f, halfH - 10f);
            // A top-left pivot on centre anchors matches the centre-based coordinates of
            // localMouse.
            t.pivot = new Vector2(0f, 1f);
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            t.anchoredPosition = new Vector2(tx, ty);
        }

        /// Print what the tree currently adds, so a server owner can compare it with Path of Valheiman's character sheet.
        internal static void PerkReport(Terminal.ConsoleEventArgs args)
        {
            // Console printing is optional and its errors are swallowed. Each line is also written
            // to the plugin log with an [eternal_perks] tag, even when no console is available.
            void Say(string s)
            {
                try { Console.instance?.Print(s); } catch { }
                BrareViaPlugin.Log.LogInfo("[eternal_perks] " + s);
            }
            // Anything not caught by an inner block ends the report with a single "Failed:" line.
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) { Say("Not in a world."); return; }
                Say("Eternal skill tree, what it adds now:");
                // The bonuses are fractions printed with P0, so 0.15 shows as about 15 percent, in
                // the current culture's format.
                Say(string.Format("  Blunt / slash {0:P0}, pierce {1:P0}, elemental {2:P0}, while sneaking {3:P0}",
                    MeleeDamageBonus(p), RangerBonus(p), MageBonus(p), RangerSneakDamageBonus(p)));
                Say(string.Format("  Max health {0:P0}, max stamina {1:P0}", WarriorHealthBonus(p), MaxStaminaBonus(p)));
                Say("  Dodge stamina-cost reduction: inactive (no verified dodge-specific API in this build)");
Say(string.Format("  Max eitr +{0:0}, eitr regeneration {1:P0}, damage taken -{2:P0}", 
                    MageMaxEitrBonus(p), MageEitrRegenBonus(p), WarriorReduction(p)));
                Say("What the game's own methods return now (these include the perks above):");
                Say(string.Format("  Max health {0:0}, max stamina {1:0}", p.GetMaxHealth(), p.GetMaxStamina()));
                try
                {
                    // GetMaxEitr is found by reflection, first on Player and then on Character. If
                    // it cannot be found or called, the line is left out.
                    MethodInfo gme = AccessTools.Method(typeof(Player), "GetMaxEitr") ?? AccessTools.Method(typeof(Character), "GetMaxEitr");
                    if (gme != null) Say(string.Format("  Max eitr {0:0}", Convert.ToSingle(gme.Invoke(p, null))));
                }
                catch { }
                try
                {
                    string raw;
                    p.m_customData.TryGetValue(NodesKey, out raw);
                    raw = raw ?? "";
                    // An empty string counts as 0 nodes, not the single empty entry Split would
                    // give. The id list is cut to 160 characters in the printout.
                    int have = raw.Length == 0 ? 0 : raw.Split(',').Length;
                    Say(string.Format("Skill tree nodes you own: {0}", have) + (have > 0 ? " (" + (raw.Length > 160 ? raw.Substring(0, 160) + "..." : raw) + ")" : ""));
                    // The archetype indices are passed in the order 0, 2, 1 to match the Mage,
                    // Warrior and Ranger labels.
                    Say(string.Format("  Core of each archetype owned: Mage {0}, Warrior {1}, Ranger {2} (the archetype % perks above need the core)",
                        CurrentArchetypeCount(p, 0), CurrentArchetypeCount(p, 2), CurrentArchetypeCount(p, 1)));
                    Say(string.Format("  From the branch nodes: melee {0:P0}, pierce {1:P0}, fire {2:P0}, lightning {3:P0}",
                        BranchPerks.Total(PerkStat.Melee), BranchPerks.Total(PerkStat.Pierce), BranchPerks.Total(PerkStat.Fire), BranchPerks.Total(PerkStat.Lightning)));
                }
                catch (Exception e) { Say("  (nodes: " + e.Message + ")"); }
                try
                {
                    // The stats comparison is printed only when StatsCheck returns text.
                    string stats = StatsCheck();
                    if (!string.IsNullOrEmpty(stats)) Say("Maximums, expected from the tree against what the game reports: " + stats);
                }
                catch { }
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (w != null)
                {
                    try
                    {
                        // A weapon carrying the stone's marker key may still be inactive. IsLive
                        // separates an active mark from one whose effect has moved to another
                        // weapon.
                        bool marked = w.m_customData != null && w.m_customData.ContainsKey("eternal_thrudrstone");
                        Say(string.Format("  Thrúðr Stone Enchantment on this weapon: {0}; it would add {1:0} (share {2:0.00}, min {3:0.00})",
                            marked ? (ThrudrStone.IsLive(w) ? "yes, active" : "marked, but it passed to another weapon") : "none",
                            ThrudrStone.Damage(), ThrudrStone.Share(), ThrudrStone.MinShare.Value));
                    }
                    catch { }
                }
                // This line sits outside any inner try, so an error here falls through to the
                // outer catch and ends the report.
                if (w != null) Say(string.Format("  {0}: total damage per hit {1:0}", Vault.Localize(w.m_shared.m_name), w.GetDamage().GetTotalDamage()));
                // How strong creatures scale with the player: power, and what that means for creature level.
                try
                {
                    // LastBreakdown is read right after PowerOf, and the creature level is
                    // computed from the same power value. The suffix reflects the AutoScale
                    // setting.
                    float power = Difficulty.PowerOf(p);
                    Say(string.Format("Power {0:0.00}: {1}", power, Difficulty.LastBreakdown));
                    Say(string.Format("  Creature level now: {0} (cap {1}); Scale {2:0.00}",
                        Difficulty.BaseLevel(power, false), BrareViaPlugin.MaxCreatureLevel.Value, Difficulty.Scale)
                        + (BrareViaPlugin.AutoScale.Value ? " (adjusts itself)" : " (fixed)"));
                }
                catch { }
                Say("Compare these with Path of Valheiman's character sheet. If a number there leaves out a perk, tell me which one.");
            }
            catch (Exception e) { Say("Failed: " + e.Message); }
        }
    }
}
