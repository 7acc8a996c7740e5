/*
 * Keeps the local player's skill tree state and turns clicks into purchases, gate openings and
 * coin-paid refunds, with helpers for stat checks, eitr regeneration, widgets and icons. The
 * shared state is four collections (`_unlocked`, `_free`, `_starts`, `_grand`) plus
 * `_availablePoints`. `LoadNodes` fills them from `m_customData`, and `SaveNodes` writes all of
 * them back and saves the profile. Each action (`StartAt`, `OpenGate`, `Unlock`, `ResetClass`,
 * `Respec`) follows the same order: check, pay, change the sets, call `SaveNodes`, show a centre
 * message and call `RebuildContent`. Paid nodes are the unlocked keys missing from `_free`;
 * refunds return their summed cost in points and charge one coin per node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrareVia
{
    /// <summary>
    /// Skill tree: three archetypes, nodes bought with skill points along
    /// connected routes, and coin-paid refunds. The tree state is kept in the
    /// player's custom data.
    /// </summary>
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// True only when the Background setting exists and its value is exactly "Arch"; the string
        /// comparison is case-sensitive.
        /// </summary>
        private static bool ArchOn { get { return Background != null && Background.Value == "Arch"; } }
        private static bool EternalOn { get { return Background != null && Background.Value == "Eternal"; } }

        // ----- stats

        // Compares the expected maxima with the values the game holds now.
        internal static string StatsCheck()
        {
            try
            {
                // No local player means there is nothing to compare, so callers get null rather
                // than a report.
                Player player = Player.m_localPlayer;
                if (player == null) return null;

                float baseHealth = _baseMaxHealth;
                float baseStamina = _baseMaxStamina;
                float baseEitr = _baseMaxEitr;

                float warriorHealth = WarriorHealthBonus(player);
                float perkHealth = BranchPerks.Total(PerkStat.Health);
                float angelicHealth = AngelicArmorAffixes.HealthBonus(player);
                // The 0.08 factor is applied per count returned for archetype 2, so a count of 2
                // adds 16 percent to the stamina multiplier.
                float warriorStamina = 0.08f * CurrentArchetypeCount(player, 2);
                float rangerStamina = RangerStaminaBonus(player);
                float perkStamina = BranchPerks.Total(PerkStat.Stamina);
                float angelicStamina = AngelicUtilityAffixes.StaminaBonus(player);
                float gameHealth = player.GetMaxHealth();
                // A missing reflected field gives NaN, and NaN compares false with 0.5 below, so
                // an unreadable maximum never raises the mismatch flag.
                float gameStamina = _maxStaminaField != null ? Convert.ToSingle(_maxStaminaField.GetValue(player)) : float.NaN;
                // Health and stamina percentages are added together before multiplying the base,
                // and the Angelic amount is added after. For example, base 100, warrior 0.10,
                // perks 0.05 and Angelic 10 gives 100 x 1.15 + 10 = 125.
                float expectedHealth = baseHealth * (1f + warriorHealth + perkHealth) + angelicHealth;
                float expectedStamina = baseStamina * (1f + warriorStamina + rangerStamina + perkStamina) + angelicStamina;

                float mageEitr = MageMaxEitrBonus(player);
                float perkEitr = BranchPerks.Total(PerkStat.Eitr);
                float angelicEitr = AngelicUtilityAffixes.EitrBonus(player);
                float gameEitr = _maxEitrField != null ? Convert.ToSingle(_maxEitrField.GetValue(player)) : float.NaN;
                // Eitr bonuses are flat amounts, all added to the base with no multiplier.
                float expectedEitr = baseEitr + mageEitr + perkEitr + angelicEitr;

                // Half a point of tolerance absorbs float rounding, so only a real difference
                // between the expected and game maximum counts as a mismatch.
                bool mismatch = Mathf.Abs(expectedHealth - gameHealth) > 0.5f
                    || Mathf.Abs(expectedStamina - gameStamina) > 0.5f
                    || Mathf.Abs(expectedEitr - gameEitr) > 0.5f;

                return String.Format("HEALTH: game base {0:0.#} x (1 + warrior {1:P0} + branch perks {2:P0}) + Angelic armour {3:0.#} = expected {4:0.#}; the game's maximum now {5:0.#}. ",
                        new object[] { baseHealth, warriorHealth, perkHealth, angelicHealth, expectedHealth, gameHealth })
                    + String.Format("STAMINA: game base {0:0.#} x (1 + warrior {1:P0} + ranger {2:P0} + branch perks {3:P0}) + Angelic {4:0.#} = expected {5:0.#}; the game's maximum now {6:0.#} (GetMaxStamina {7:0.#}). ",
                        new object[] { baseStamina, warriorStamina, rangerStamina, perkStamina, angelicStamina, expectedStamina, gameStamina, player.GetMaxStamina() })
                    + String.Format("EITR: game base {0:0.#} + mage {1:0.#} + branch perks {2:0.#} + Angelic {3:0.#} = expected {4:0.#}; the game's maximum now {5:0.#}. ",
                        new object[] { baseEitr, mageEitr, perkEitr, angelicEitr, expectedEitr, gameEitr })
                    + (mismatch ? "MISMATCH: something else changed a maximum after Eternal set it." : "Matches.");
            }
            catch (Exception ex) { return "stats check failed: " + ex.Message; }
        }

        // Writes a scaled maximum into a backing field. When something else
        // moved the value since the last write, that value becomes the new baseline.
        private static void ApplyBackingMaximum(FieldInfo field, Player player, ref float baseline, ref float lastApplied,
            float multiplier, float additive)
        {
            // Without the reflected field there is nothing to read or write, and the baseline is
            // left untouched.
            if (field == null) return;
            float current = Convert.ToSingle(field.GetValue(player));
            // The first call (NaN baseline or lastApplied) adopts the current value. Later, a
            // value that drifted more than 0.05 from our last write is taken as another source's
            // change and becomes the new baseline. Example: last write 120, something sets 150, so
            // the baseline becomes 150 and a 1.2 multiplier then targets 180.
            if (float.IsNaN(baseline) || float.IsNaN(lastApplied) || Mathf.Abs(current - lastApplied) > 0.05f) baseline = current;
            // A negative multiplier is clamped to 0, and so is the final target, so a large
            // negative additive can't produce a negative maximum.
            float target = Mathf.Max(0f, baseline * Mathf.Max(0f, multiplier) + additive);
            // Skipping near-equal writes avoids reflection calls each tick; lastApplied still
            // records the target, so the next drift check compares against it.
            if (Mathf.Abs(current - target) > 0.01f) field.SetValue(player, target);
            lastApplied = target;
        }

        /// <summary>
        /// A Harmony patch method: `__instance` is the patched `SEMan` and `__0` is its first
        /// argument, taken by ref.
        /// </summary>
        private static void EitrRegenPostfix(SEMan __instance, ref float __0)
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Only the local player's status manager is scaled, so other characters sharing
                // the method keep their regen.
                if (player != null && player.GetSEMan() == __instance)
                {
                    // Both bonuses add to one multiplier: a mage bonus of 0.25 and a perk total of
                    // 0.10 scale the value by 1.35.
                    __0 *= 1f + MageEitrRegenBonus(player) + BranchPerks.Total(PerkStat.EitrRegen);
                }
            }
            catch { }
        }

        // ----- widgets

        private static void Pin(RectTransform rt, Vector2 topCentre, Vector2 size)
        {
            // Pivot and both anchors sit at the parent's top centre, so a negative y in
            // `topCentre` moves the element down from the top edge.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = topCentre;
            rt.sizeDelta = size;
        }

        private static UnityEngine.UI.Text MakeText(Transform parent, string value, int size, TextAnchor anchor, Color colour)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(UnityEngine.UI.Text), typeof(UnityEngine.UI.Shadow));
            go.transform.SetParent(parent, false);
            UnityEngine.UI.Text text = go.GetComponent<UnityEngine.UI.Text>();
            text.font = TreeFont();
            text.fontSize = size;
            text.alignment = anchor;
            text.color = colour;
            text.text = value;
            text.supportRichText = true;
            // Text does not catch raycasts, so labels laid over buttons leave the clicks to the
            // button underneath.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Lines wrap at the rect's width and may grow past its height instead of being cut
            // off.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            go.GetComponent<UnityEngine.UI.Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            return text;
        }

        private static RectTransform MakeButton(Transform parent, string label, Vector2 size, Action action, int seed, TextAnchor anchor)
        {
            GameObject go = new GameObject("Button", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            bool leftAligned = anchor == TextAnchor.MiddleLeft;
            UnityEngine.UI.Text text = MakeText(go.transform, label, 14, anchor, VikingStyle.TextCol);
            // The label is stretched over the whole button; left-aligned labels get the wider
            // `FrameBand` inset on the left, others 4 units, and both keep 4 units on the right.
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(leftAligned ? FrameBand : 4f, 0f);
            text.rectTransform.offsetMax = new Vector2(-4f, 0f);
            UnityEngine.UI.Button button = go.GetComponent<UnityEngine.UI.Button>();
            button.targetGraphic = go.GetComponent<UnityEngine.UI.Image>();
            // The alignment chooses the style variant passed to `StyleButton` (0 for left-aligned,
            // 1 otherwise), and `seed` is passed through.
            VikingStyle.StyleButton(button, text, VikingStyle.ButtonBg, VikingStyle.TextCol, leftAligned ? 0 : 1, seed, true);
            // The delegate is only invoked on click, so a null action fails at click time, not
            // when the button is built.
            button.onClick.AddListener(() => action());
            return rt;
        }

        internal static string TierName(int cls, int tier)
        {
            // Looks up "tree.tier.{cls}.{tier}.name" and falls back to the built-in `NodeNames`
            // table when no translation exists.
            return EternalLocalization.T(
                "tree.tier." + cls + "." + tier + ".name",
                NodeNames[cls][tier]);
        }

        internal static string TierDesc(int cls, int tier)
        {
            string description = TierDescBase(cls, tier);
            // The path-tier note is added only to tier 0 and only when the POV text set does not
            // cover this archetype.
            return description + (tier == 0 && !PovCoversFor(cls) ? PathTierNote(cls) : "");
        }

        private static string PathTierNote(int cls)
        {
            // Archetype 1 gets a note with its own arrow counts and speeds; every other archetype
            // shares the generic wording.
            if (cls == 1)
            {
                return " Finishing paths raises this: 2 full paths of the Ranger make it tier 2, 3 full paths tier 3 and 4 full paths tier 4. Tier 1 shoots 4 arrows, tier 2 shoots 8 and 3x faster, tier 3 shoots 16 and 4x, tier 4 shoots 20 and 5x.";
            }
            return " Finishing paths raises this: 2 full paths of this archetype make it tier 2, 3 full paths tier 3 and 4 full paths tier 4, and each tier adds these bonuses again.";
        }

        private static string TierDescBase(int cls, int tier)
        {
            // When POV covers the archetype, both the fallback table and the localization key
            // switch to the POV variant, so the two always match.
            string fallback = PovCoversFor(cls) ? NodeDescriptionsPov[cls][tier] : NodeDescriptions[cls][tier];
            string pov = PovCoversFor(cls) ? ".pov" : "";
            return EternalLocalization.T("tree.tier." + cls + "." + tier + ".description" + pov, fallback);
        }

        /// <summary>
        /// Node keys are "{cls}_{id}", for example "1_p" for archetype 1's gate; this format is
        /// also what is saved and what prefix filters match.
        /// </summary>
        private static string Key(int cls, string id) { return cls + "_" + id; }

        // ----- persistence

        private void LoadNodes(Player player)
        {
            // Everything is cleared first, so loading replaces any state from a previous
            // character. A profile without custom data ends with an empty tree.
            _unlocked.Clear();
            _free.Clear();
            _starts.Clear();
            _grand = 0;
            Dictionary<string, string> data = player.m_customData;
            if (data == null) return;

            string raw;
            if (data.TryGetValue(NodesKey, out raw) && !String.IsNullOrEmpty(raw))
            {
                // Stored as one comma-separated list; entries are trimmed and empty ones dropped,
                // so stray commas or spaces are harmless.
                string[] parts = raw.Split(new char[] { ',' });
                for (int i = 0; i < parts.Length; i++)
                {
                    string key = parts[i].Trim();
                    if (key.Length > 0) _unlocked.Add(key);
                }
            }
            if (data.TryGetValue(FreeKey, out raw) && !String.IsNullOrEmpty(raw))
            {
                string[] parts = raw.Split(new char[] { ',' });
                for (int i = 0; i < parts.Length; i++)
                {
                    string key = parts[i].Trim();
                    if (key.Length > 0) _free.Add(key);
                }
            }
            // Whether the starts key exists is kept, because its absence marks a profile that
            // needs the recovery step below.
            bool openedKeyExists = data.TryGetValue(StartsKey, out raw);
            if (openedKeyExists && !String.IsNullOrEmpty(raw))
            {
                string[] parts = raw.Split(new char[] { ',' });
                for (int i = 0; i < parts.Length; i++)
                {
                    int sep = parts[i].IndexOf(':');
                    int cls;
                    // Entries are "cls:id". Entries with no colon, a colon in the first position,
                    // a non-numeric archetype or one outside 0 to 2 are skipped.
                    if (sep > 0 && Int32.TryParse(parts[i].Substring(0, sep), out cls) && cls >= 0 && cls < 3)
                    {
                        _starts.Add(new KeyValuePair<int, string>(cls, parts[i].Substring(sep + 1).Trim()));
                    }
                }
            }
            // A missing or unparsable value leaves `_grand` at 0, because `TryParse` writes 0 when
            // it fails.
            Int32.TryParse(data.TryGetValue(GrandKey, out raw) ? raw : "0", out _grand);

            // Profiles saved without the starts key carry their starting node
            // in the grid alone: recover it so the archetype reads as opened.
            if (!openedKeyExists && _unlocked.Count > 0)
            {
                // For each archetype, the lowest-indexed unlocked path node among the four becomes
                // its recorded start.
                for (int cls = 0; cls < 3; cls++)
                {
                    int pathIdx = -1;
                    for (int p = 0; p < 4; p++)
                    {
                        if (IsUnlocked(cls, TreeDef.PathId(p))) { pathIdx = p; break; }
                    }
                    if (pathIdx >= 0) _starts.Add(new KeyValuePair<int, string>(cls, TreeDef.PathId(pathIdx)));
                }
                // The counter is set to the number of recovered starts, and the result is saved
                // right away, so this step runs only once.
                _grand = _starts.Count;
                SaveNodes(player);
            }

            // Every opened archetype holds its path start and its gate as free nodes.
            bool changed = false;
            foreach (KeyValuePair<int, string> start in _starts)
            {
                // `_unlocked.Add` returns false for keys already held, so a gate bought with
                // points stays paid and is not moved into the free set.
                string[] grants = { TreeDef.PathId(0), "p" };
                foreach (string id in grants)
                {
                    string key = Key(start.Key, id);
                    if (_unlocked.Add(key))
                    {
                        _free.Add(key);
                        changed = true;
                    }
                }
            }
            // The profile is written only when a grant was actually added, so ordinary loads cause
            // no extra save.
            if (changed) SaveNodes(player);
        }

        private void SaveNodes(Player player)
        {
            Dictionary<string, string> data = player.m_customData;
            // Keys are sorted so the same tree always serialises to the same text; starts keep
            // their insertion order.
            data[NodesKey] = String.Join(",", _unlocked.OrderBy(s => s).ToArray());
            data[FreeKey] = String.Join(",", _free.OrderBy(s => s).ToArray());
            data[StartsKey] = String.Join(",", _starts.Select(kv => kv.Key + ":" + kv.Value).ToArray());
            data[GrandKey] = _grand.ToString();
            // The available points are saved here too, so every spend or refund that reaches this
            // method is stored with the node change.
            data[PointsKey] = _availablePoints.ToString();
            _sheetAt = 0f; // stats refresh after unlocks
            SavePlayer(player); // nodes persist the moment they are unlocked
        }

        private static void SavePlayer(Player player)
        {
            // Without a running `Game` instance nothing is written, and a failed save is only
            // logged at debug level while the in-memory tree stays changed.
            try { if (Game.instance != null) Game.instance.SavePlayerProfile(false, false); }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("EternalSkillTree save skipped: " + ex.Message); }
        }

        // ----- nodes

        private bool IsUnlocked(int cls, string id) { return _unlocked.Contains(Key(cls, id)); }

        // ----- archetype gates -----
        // The first archetype opens free with its starting node; each further
        // one costs three skill points at its gate.

        private bool ClassOpen(int cls)
        {
            // An archetype counts as open exactly when `_starts` holds an entry for it; unlocked
            // nodes alone do not open it.
            for (int i = 0; i < _starts.Count; i++) if (_starts[i].Key == cls) return true;
            return false;
        }

        private int OpenCount { get { return _starts.Count; } }

        private int GatesUnlocked
        {
            // Counts the archetypes whose gate node "p" is unlocked, from 0 to 3.
            get { int n = 0; for (int cls = 0; cls < 3; cls++) if (IsUnlocked(cls, "p")) n++; return n; }
        }

        /// <summary>
        /// The allowance is 3 whatever the gate count is.
        /// </summary>
        private int ClassesAllowed(int gates) { return 3; }

        private int GateCost
        {
            // The first archetype opens for nothing; once any is open, each further gate costs 3
            // points.
            get { return OpenCount == 0 ? 0 : 3; }
        }

        /// <summary>
        /// With an allowance of 3, this holds while fewer than three archetypes are open.
        /// </summary>
        private bool CanOpenAnotherClass { get { return OpenCount < ClassesAllowed(GatesUnlocked); } }

        private int TiersUnlocked(int cls)
        {
            int n = 0;
            // Counts unlocked path nodes 0 to 3, so the result ranges from 0 to 4.
            for (int p = 0; p < 4; p++) if (IsUnlocked(cls, TreeDef.PathId(p))) n++;
            return n;
        }

        // Keys of a node's neighbours: its links within its own archetype,
        // then its cross links to other archetypes.
        private static IEnumerable<string> NeighbourKeys(TreeNode node)
        {
            // Same-archetype links are stored as bare ids and become full keys here; cross links
            // are already full keys and are returned as they are.
            foreach (string link in node.Links)
            {
                yield return TreeDef.KeyOf(node.Cls, link);
            }
            foreach (string cross in node.Cross)
            {
                yield return cross;
            }
        }

        private bool Connected(int cls, TreeNode node)
        {
            // True as soon as any neighbour key is unlocked.
            foreach (string nk in NeighbourKeys(node)) if (_unlocked.Contains(nk)) return true;
            return false;
        }

        private bool NodeOpen(TreeNode n)
        {
            // A node is reachable when its archetype is open, or when it is a bridge whose other
            // archetype is open.
            if (ClassOpen(n.Cls) || (n.Bridge && n.OtherCls >= 0 && ClassOpen(n.OtherCls))) return true;
            // Otherwise any unlocked node with a route to it serves as the anchor.
            return _unlocked.Count > 0 && RouteTo(n.Cls, n) != null;
        }

        // The route a node buys: the shortest path to it from the unlocked
        // nodes (BFS through neighbour links), listed from the unlocked side
        // to the target. Null when nothing connects it.
        private List<TreeNode> RouteTo(int cls, TreeNode target)
        {
            // A null target and an already-unlocked target both cost nothing and give an empty
            // route, which callers treat as nothing to buy.
            if (target == null) return new List<TreeNode>();
            string targetKey = TreeDef.KeyOf(target.Cls, target.Id);
            if (_unlocked.Contains(targetKey)) return new List<TreeNode>();

            var prev = new Dictionary<string, string>();
            var queue = new Queue<string>();
            // Every unlocked key starts the search at distance zero, and its null entry in `prev`
            // marks where the walk back must stop.
            foreach (string unlocked in _unlocked)
            {
                prev[unlocked] = null;
                queue.Enqueue(unlocked);
            }
            // With nothing unlocked there is no anchor, so the target is unreachable.
            if (queue.Count == 0) return null;

            while (queue.Count > 0)
            {
                string cur = queue.Dequeue();
                if (cur == targetKey) break;
                TreeNode curNode = TreeDef.NodeByKey(cur);
                if (curNode == null) continue;
                // Neighbours already in `prev` have been reached by a route at least as short, so
                // the first visit wins. The result is the route with the fewest nodes, not the
                // cheapest in points.
                foreach (string nb in NeighbourKeys(curNode))
                {
                    if (prev.ContainsKey(nb)) continue;
                    TreeNode nbNode = TreeDef.NodeByKey(nb);
                    if (nbNode == null) continue;
                    // Upgrade nodes and portals may end a route but are never passed through.
                    if (nbNode.Kind == 2 && nb != targetKey) continue;
                    if (nbNode.Portal && nb != targetKey) continue;
                    prev[nb] = cur;
                    queue.Enqueue(nb);
                }
            }
            if (!prev.ContainsKey(targetKey)) return null;

            var route = new List<TreeNode>();
            // Walks back from the target until it reaches an unlocked key, inserting at the front.
            // Example: A is unlocked with links A to B to C, so target C gives the route [B, C].
            for (string step = targetKey; step != null && !_unlocked.Contains(step); step = prev[step])
            {
                route.Insert(0, TreeDef.NodeByKey(step));
            }
            return route;
        }

        private static int RouteCost(List<TreeNode> route)
        {
            int cost = 0;
            // A null route (unreachable) sums to 0, so callers must check for null before treating
            // the cost as a price.
            if (route != null) foreach (TreeNode n in route) cost += n.Cost;
            return cost;
        }

        private bool CanAfford(int points) { return _availablePoints >= points; }

        private bool PayPoints(int points)
        {
            // A negative amount or a shortfall changes nothing and returns false, so callers can
            // pay and check in one step.
            if (points < 0 || _availablePoints < points) return false;
            _availablePoints -= points;
            return true;
        }

        // Independent from skill points: 1 coin per paid node, taken from the
        // purse first and then from the bag.
        private static bool PayRefundCoins(Player player, int nodes)
        {
            // Zero or fewer nodes cost nothing and succeed.
            if (nodes <= 0) return true;
            int bag = CoinPurse.BagCoins(player);
            int purse = CoinPurse.Spendable(player);
            // The sum is taken as long so two large coin counts cannot overflow before the
            // comparison.
            if ((long)bag + purse < nodes) return false;
            // The purse is drawn first; whatever it could not cover is taken from the bag as coin
            // items.
            int fromPurse = CoinPurse.PayFromPurse(player, nodes);
            int remainder = nodes - fromPurse;
            if (remainder > 0)
            {
                // The bag is counted again after the purse payment, and the method returns false
                // if it now falls short.
                if (CoinPurse.BagCoins(player) < remainder) return false;
                player.GetInventory().RemoveItem(CoinPurse.CoinName, remainder, -1, true);
            }
            return true;
        }

        private int PaidNodeCount(int cls)
        {
            int n = 0;
            string prefix = cls + "_";
            foreach (string key in _unlocked)
            {
                // The prefix "cls_" matches this archetype only, since archetype numbers are
                // single digits. Free grants are left out, so they never cost coins.
                if (key.StartsWith(prefix, StringComparison.Ordinal) && !_free.Contains(key)) n++;
            }
            return n;
        }

        private string WhyNot(int cls, TreeNode node)
        {
            // An empty result means the click may go ahead; any other text is the reason shown to
            // the player. The checks run in a fixed order and the first failure wins.
            if (IsUnlocked(cls, node.Id)) return EternalLocalization.T("tree.reason.already_unlocked", "Already unlocked.");
            if (!NodeOpen(node))
            {
                // On a closed archetype, its portal or first path node is the gate: the click is
                // allowed when the points cover the current gate cost.
                if (node.Portal || node.Id == TreeDef.PathId(0))
                {
                    if (_availablePoints >= GateCost) return ""; // open the gate
                    return EternalLocalization.F("tree.reason.gate_points", "Not enough skill points: {0} needed to open {1}.", new object[]{GateCost, EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls])});
                }
                if (!node.Bridge) return EternalLocalization.F("tree.reason.open_first", "Open {0} first: click its starting node, the core (the first archetype is free; later ones go through the Bifrost Gate for {1} skill points).", new object[]{EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls]), 3});
                return EternalLocalization.T("tree.reason.shared_start", "A shared node cannot be your starting node.");
            }
            // The route is computed once here and its length and cost feed the messages below.
            List<TreeNode> route = RouteTo(cls, node);
            if (route == null) return EternalLocalization.T("tree.reason.connected_first", "Needs a connected node first.");
            // An upgrade node with a sibling is blocked once the sibling is held, so only one of
            // the pair can be owned.
            if (node.Kind == 2 && node.Sibling != null && IsUnlocked(cls, node.Sibling))
                return EternalLocalization.T("tree.reason.other_upgrade", "You already chose the other upgrade of this ability.");
            string budget = BudgetWhyNot(route);
            if (budget.Length > 0) return budget;
            int cost = RouteCost(route);
            // The message counts the nodes on the way. Example: a route costing 1, 1 and 2 with 3
            // points held reads "4 needed (including 2 node(s) before it)."
            if (!CanAfford(cost))
                return EternalLocalization.F("tree.reason.points_needed", "Not enough skill points: {0} needed", new object[]{cost}) + (route.Count > 1 ? EternalLocalization.F("tree.reason.points_route", " (including {0} node(s) before it).", new object[]{route.Count - 1}) : ".");
            return "";
        }

        private string BudgetWhyNot(List<TreeNode> route)
        {
            return "";
        }

        // Opens an archetype at a chosen starting node, granted free.
        private void StartAt(int cls, TreeNode node)
        {
            var player = Player.m_localPlayer;
            // No start is made when the archetype is already open, when no further archetype is
            // allowed, or when the node is a bridge.
            if (player == null || ClassOpen(cls) || !CanOpenAnotherClass || node.Bridge) return;
            _starts.Add(new KeyValuePair<int, string>(cls, node.Id));
            Grant(cls, node.Id);
            // A tier start also grants every path node below its tier.
            if (TreeDef.IsTierId(node.Id))
            {
                // The tier id is parsed as a number, and every path node below it is granted: id
                // "2" grants path nodes 0 and 1.
                for (int r = 0; r < int.Parse(node.Id); r++) Grant(cls, TreeDef.PathId(r));
            }
            SaveNodes(player);
        // The notice is kept in `_notice` for the rebuilt window and also shown as a centre
        // message.
        _notice = EternalLocalization.F("tree.notice.start", "{0}: you start at {1}.", new object[]{EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls]), TreeDef.NodeName(node)});
            player.Message(MessageHud.MessageType.Center, _notice);
            RebuildContent();
        }

        // Opens an archetype at its gate: free for the first, 3 skill points after.
        private void OpenGate(int cls)
        {
            var player = Player.m_localPlayer;
            if (player == null || ClassOpen(cls)) return;
            // The cost is read before any change, since opening this archetype raises `OpenCount`
            // and so the cost of the next one.
            int cost = GateCost;
            if (!PayPoints(cost)) { player.Message(MessageHud.MessageType.Center, EternalLocalization.T("tree.reason.not_enough", "Not enough skill points.")); return; }
            // A paid gate goes into the unlocked set only, so it counts as paid and comes back in
            // a reset. The free first gate is granted instead.
            if (cost > 0)
            {
                _unlocked.Add(Key(cls, "p"));
            }
            else
            {
                Grant(cls, "p");
            }
            // The first path node is always granted free and recorded as the start, whatever the
            // gate cost.
            Grant(cls, TreeDef.PathId(0));
            _starts.Add(new KeyValuePair<int, string>(cls, TreeDef.PathId(0)));
            SaveNodes(player);
            _notice = EternalLocalization.F("tree.notice.opened", "{0} opened. Its starting node is yours; pick the first node of any path.", new object[]{EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls])});
            player.Message(MessageHud.MessageType.Center, _notice);
            RebuildContent();
        }

        /// <summary>
        /// Adds the key to both sets; keys in `_free` never cost coins or return points on reset.
        /// </summary>
        private void Grant(int cls, string id)
        {
            string key = Key(cls, id);
            _unlocked.Add(key);
            _free.Add(key);
        }

        private void Unlock(int cls, TreeNode node)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // The full check runs again at click time, so a stale button cannot buy a node that is
            // no longer allowed.
            string why = WhyNot(cls, node);
            if (why.Length > 0)
            {
                player.Message(MessageHud.MessageType.Center, why);
                return;
            }
            List<TreeNode> route = RouteTo(cls, node);
            // An empty route means nothing is left to buy, so no points are spent.
            if (route == null || route.Count == 0) return;

            int cost = RouteCost(route);
            if (!PayPoints(cost)) { player.Message(MessageHud.MessageType.Center, "Not enough skill points."); return; }
            // Every node on the route is added as paid, so each one costs a coin on reset and
            // returns its own cost in points.
            foreach (TreeNode step in route) _unlocked.Add(Key(step.Cls, step.Id));
            SaveNodes(player);
        _notice = route.Count > 1 ? node.Name + " unlocked, with " + (route.Count - 1) + " node(s) before it (" + cost + " skill points)." : node.Name + " unlocked!";
            player.Message(MessageHud.MessageType.Center, _notice);
            RebuildContent();
        }

        private int PaidNodes(int cls)
        {
            int n = 0;
            string prefix = cls + "_";
            foreach (string key in _unlocked)
            {
                // Sums node costs instead of counting nodes. Two paid nodes costing 1 and 2 return
                // 3 points but cost only 2 coins.
                if (key.StartsWith(prefix, StringComparison.Ordinal) && !_free.Contains(key)) n += CostOfKey(cls, key.Substring(prefix.Length));
            }
            return n;
        }

        private static int CostOfKey(int cls, string id)
        {
            TreeNode n = TreeDef.Node(cls, id);
            // An id with no definition is valued at 1 point.
            return n == null ? 1 : n.Cost;
        }

        // Refunds every paid node of one archetype for 1 coin per node and
        // closes the archetype.
        private void ResetClass(int cls)
        {
            var player = Player.m_localPlayer;
            if (player == null || !ClassOpen(cls)) return;
            // The gate count left after this archetype's own gate "p" is removed.
            int remaining = GatesUnlocked - (IsUnlocked(cls, "p") ? 1 : 0);
            // The reset is refused when the archetypes that stay open exceed what the remaining
            // gates allow.
            if (OpenCount - 1 > ClassesAllowed(remaining))
            {
                _notice = "Reset your other archetype first: its Bifrost Gate opens it.";
                player.Message(MessageHud.MessageType.Center, _notice);
                RebuildContent();
                return;
            }
            int nodes = PaidNodeCount(cls);
            // Coins are charged before any state changes, so a failed payment leaves the tree
            // exactly as it was.
            if (!PayRefundCoins(player, nodes))
            {
                _notice = "You need " + nodes + " coins to refund this archetype (1 coin per node).";
                player.Message(MessageHud.MessageType.Center, _notice);
                RebuildContent();
                return;
            }
            _availablePoints += PaidNodes(cls);
            string prefix = cls + "_";
            // All keys of the archetype go, free grants included, and its start entry is removed,
            // so the archetype reads as closed again.
            _unlocked.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
            _free.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
            _starts.RemoveAll(kv => kv.Key == cls);
            // Clears the selection, so the window does not keep a node that was just removed.
            _selectedNode = "";
            SaveNodes(player);
            _notice = EternalLocalization.F("tree.notice.reset", "{0} reset. Its points were refunded; click its starting node again to start over.", new object[]{EternalLocalization.T("tree.class." + cls, ArchetypeNames[cls])});
            player.Message(MessageHud.MessageType.Center, _notice);
            RebuildContent();
        }

        // Refunds every paid node of all archetypes and clears the tree.
        private void Respec()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            int paid = 0;
            int paidNodes = 0;
            // Points are summed by node cost and coins by node count, across all three archetypes.
            for (int c = 0; c < 3; c++) { paid += PaidNodes(c); paidNodes += PaidNodeCount(c); }
            // One payment covers the whole tree; if it fails, nothing is cleared.
            if (!PayRefundCoins(player, paidNodes))
            {
                _notice = "You need " + paidNodes + " coins to reset the tree (1 coin per node).";
                player.Message(MessageHud.MessageType.Center, _notice);
                RebuildContent();
                return;
            }
            _availablePoints += paid;
            _unlocked.Clear();
            _free.Clear();
            _starts.Clear();
            _grand = 0;
            _selectedNode = "";
            SaveNodes(player);
            _notice = "Skill tree reset. All spent points were refunded; pick an archetype and a start.";
            player.Message(MessageHud.MessageType.Center, _notice);
            RebuildContent();
        }

        // An icon texture as a sprite, cached per resource for both windows.
        internal static Sprite IconSprite(string res)
        {
            Sprite cached;
            // The `cached != null` test uses Unity's object comparison, so a destroyed sprite is
            // rebuilt, not returned.
            if (_iconSprites.TryGetValue(res, out cached) && cached != null) return cached;
            Texture2D tex = LoadResource(res);
            // A failed load is not cached, so the next call tries again.
            if (tex == null) return null;
            // The sprite covers the whole texture, with a centre pivot and 100 pixels per unit.
            cached = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            _iconSprites[res] = cached;
            return cached;
        }

        // A small icon button pinned to the window's top-right corner.
        internal static RectTransform ImageButton(RectTransform window, string name, string res,
            float inset, float down, Action onClick)
        {
            Sprite sprite = IconSprite(res);
            // With no art, no button is created and the caller gets null.
            if (sprite == null) return null;
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            go.transform.SetParent(window, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            // Anchored at the top-right corner: `inset` moves it left and down, and `down` moves
            // it further down.
            rt.anchoredPosition = new Vector2(-inset, -inset - down);
            rt.sizeDelta = new Vector2(44f, 33f);
            UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = true;
            img.color = new Color(0.68f, 0.9f, 1f, 1f);
            UnityEngine.UI.Button b = go.GetComponent<UnityEngine.UI.Button>();
            b.targetGraphic = img;
            b.transition = UnityEngine.UI.Selectable.Transition.ColorTint;
            UnityEngine.UI.ColorBlock c = b.colors;
            c.normalColor = Color.white;
            c.highlightedColor = new Color(0.82f, 0.96f, 1f, 1f);
            c.pressedColor = new Color(0.35f, 0.72f, 1f, 1f);
            c.selectedColor = new Color(0.55f, 0.82f, 1f, 1f);
            // The multiplier brightens every tint state by 25 percent.
            c.colorMultiplier = 1.25f;
            c.fadeDuration = 0.1f;
            b.colors = c;
            b.onClick.AddListener(() => onClick());
            return rt;
        }

        private static Texture2D LoadResource(string name)
        {
            try
            {
                // Resources are looked up by the name "Eternal." plus the given name, and a
                // missing resource returns null.
                using (Stream s = typeof(EternalSkillTree).Assembly.GetManifestResourceStream("Eternal." + name))
                {
                    if (s == null) return null;
                    byte[] bytes;
                    // A seekable stream of known length is read into an exact-size buffer. The
                    // loop is needed because `Read` may return fewer bytes than asked, and the
                    // buffer shrinks if the stream ends early.
                    if (s.CanSeek && s.Length > 0 && s.Length < int.MaxValue)
                    {
                        bytes = new byte[(int)s.Length];
                        int offset = 0;
                        int read;
                        while (offset < bytes.Length && (read = s.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                        if (offset != bytes.Length) Array.Resize(ref bytes, offset);
                    }
                    else
                    {
                        // Streams that can't seek, or report zero length, are copied whole through
                        // a memory stream.
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                    // The 2x2 size is only a starting size until the image bytes are loaded.
                    // Mipmaps are requested, and failed decoding returns null.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!InventoryLook.LoadPicture(tex, bytes, true)) return null;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    tex.anisoLevel = 4;
                    return tex;
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Skill tree art " + name + ": " + ex.Message); return null; }
        }
    }

}
