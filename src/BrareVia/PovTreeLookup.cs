/*
 * Reads skill-tree nodes by reflection from an external API into a cached snapshot, then answers
 * stat and item queries from it. Load throttles refreshes and starts LoadRoutine on the plugin
 * instance; LoadRoutine steps the Groups enumerator one frame at a time, and AddNode turns each
 * node into an Entry. The query methods call Load first and read _all, which stays null until a
 * load finishes without error. NodesFor also keeps the first snapshot in _staticAll and memoises
 * its answers. Init binds the config, and Apply patches Player so that DumpPatch writes dump files
 * after spawn and TotemLog logs objects near totemic creatures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class PovTreeLookup
    {
        // Path of Valheiman's tree data is read through its public API only (valheiman.api):
        // Valheiman.Api.Trees.All, which yields Tree { Title, Nodes } with
        // Node { Name, Taken, Affixes } and Affix { Stat, Chips, Text }.
        // Purely reflective, nothing referenced at compile time.
        sealed class Entry
        {
            /// <summary>
            /// Text is the node's affix texts joined with "; ", and Hay is the lowercased title,
            /// name, text and stat ids that all substring searches run against.
            /// </summary>
            public string Tree, Name, Text, Hay;
            public bool Taken;
            /// <summary>
            /// Holds stat ids after NormalizeStat, compared without case, so one id given twice in
            /// different case is stored once.
            /// </summary>
            public HashSet<string> Stats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Chips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The current snapshot. It is null before the first load completes and after a failed
        /// load, and every query treats null as having no data.
        /// </summary>
        static List<Entry> _all;
        /// <summary>
        /// This is set once, by NodesFor, from the first snapshot it sees, and it is not refreshed
        /// afterwards. NodesFor results therefore stay tied to that snapshot even when Load
        /// replaces _all.
        /// </summary>
        static List<Entry> _staticAll;
        /// <summary>
        /// Keys are stat index * 1000 + max, so stat 2 with max 8 gives 2008. The stored list is
        /// returned to callers as is, so every caller shares that one list object.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<List<string>, int>> _nodesMemo = new Dictionary<int, KeyValuePair<List<string>, int>>();
        /// <summary>
        /// Load checks _tried before this value, so the first call never depends on it.
        /// </summary>
        static float _loadedAt = -100f;
        /// <summary>
        /// While false, Load skips the refresh window and starts a load at once.
        /// </summary>
        static bool _tried;
        /// <summary>
        /// Holds the message from the most recent failed load step. Nothing here clears it after a
        /// successful load.
        /// </summary>
        internal static string LastError;
        static readonly Dictionary<string, bool> _featureCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        static float _featureCacheAt = -100f;
        /// <summary>
        /// In seconds of unscaled time. When the window runs out the whole cache is cleared at
        /// once, not entry by entry.
        /// </summary>
        const float FeatureCacheTTL = 60f;
        /// <summary>
        /// Resolved lazily. If the type or method is not found it stays null, and the lookup
        /// repeats on each cache miss.
        /// </summary>
        static System.Reflection.MethodInfo _hasMethod;

        /// <summary>
        /// Counts only the Entry objects in _all, and AddNode drops nodes that have neither text
        /// nor stat ids.
        /// </summary>
        internal static string Census()
        {
            return "PoV tree snapshot " + (_all == null ? 0 : _all.Count) + " nodes";
        }

        /// <summary>
        /// Tries a public instance property first and then a public field, so the API objects can
        /// expose either. It returns null when o is null or the member is missing, and exceptions
        /// from a getter reach the caller.
        /// </summary>
        static object Get(object o, string member)
        {
            if (o == null) return null;
            Type t = o.GetType();
            var p = t.GetProperty(member, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (p != null) return p.GetValue(o, null);
            var f = t.GetField(member, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return f != null ? f.GetValue(o) : null;
        }

        /// <summary>
        /// Asks the static Has(string) method of the external Pov type. A missing method or any
        /// exception counts as false, and that false is cached like a true, so it holds for up to
        /// 60 s.
        /// </summary>
        internal static bool HasFeature(string feature)
        {
            float now = Time.unscaledTime;
            // At startup now is about 0, so 0 - (-100) = 100 > 60: the first call clears the cache
            // and stamps the time.
            if (now - _featureCacheAt > FeatureCacheTTL) { _featureCache.Clear(); _featureCacheAt = now; }
            bool cached;
            if (_featureCache.TryGetValue(feature, out cached)) return cached;
            bool has = false;
            try
            {
                if (_hasMethod == null)
                {
                    Type pov = AccessTools.TypeByName("Valheiman.Api.Pov");
                    _hasMethod = pov == null ? null : pov.GetMethod("Has",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null, new[] { typeof(string) }, null);
                }
                var mi = _hasMethod;
                // Convert.ToBoolean of a null return gives false.
                has = mi != null && Convert.ToBoolean(mi.Invoke(null, new object[] { feature }));
            }
            catch { }
            _featureCache[feature] = has;
            return has;
        }

        // Memoised snapshot: the tree barely changes. Without a snapshot retry after a few seconds,
        // otherwise refresh every SnapshotMinutes (10 by default).
        internal static ConfigEntry<int> SnapshotMinutes;

        /// <summary>
        /// Does not block. It only starts a coroutine, so a caller that runs just after the very
        /// first Load still finds _all null.
        /// </summary>
        static void Load()
        {
            if (_loading) return;
            // With no snapshot the retry comes after 5 s. With one, the default 10 minutes gives
            // 600 s.
            float refreshAfter = _all == null ? 5f : (SnapshotMinutes == null ? 10 : SnapshotMinutes.Value) * 60f;
            // With a snapshot, the next check stretches this to 1800 s by default while no
            // inventory or menu is visible.
            if (_tried && Time.unscaledTime - _loadedAt < refreshAfter) return;
            // Once we have a snapshot and no window is open, wait three times as long before rescanning.
            if (_all != null && _tried && Time.unscaledTime - _loadedAt < refreshAfter * 3f && !WindowOpen()) return;
            // The time is stamped before the load starts, so failed attempts are throttled too.
            _tried = true;
            _loadedAt = Time.unscaledTime;
            var p = BrareViaPlugin.Instance;
            // Without a plugin instance _tried is already set, so the next attempt waits out the
            // refresh window.
            if (p == null) return;
            // Stops a second coroutine from starting. Both exit paths of LoadRoutine clear the
            // flag.
            _loading = true;
            p.StartCoroutine(LoadRoutine());
        }
        static bool _loading;
        /// <summary>
        /// True when the inventory or the menu is visible. Any exception counts as closed.
        /// </summary>
        static bool WindowOpen()
        {
            try { return (InventoryGui.instance != null && InventoryGui.IsVisible()) || Menu.IsVisible(); }
            catch { return false; }
        }

        /// <summary>
        /// First resolves the tree collection and, when the feature exists, the ascendancy
        /// collection. It then walks both in batches across frames and publishes the list only once
        /// it is complete.
        /// </summary>
        static IEnumerator LoadRoutine()
        {
            IEnumerable groups = null;
            IEnumerable classes = null;
            try
            {
                // When either check fails, groups stays null and the routine ends below with _all
                // cleared.
                if (!PovBridge.Present || !HasFeature("trees"))
                    LastError = "PoV trees feature is unavailable";
                else
                {
                    Type api = AccessTools.TypeByName("Valheiman.Api.Trees");
                    var all = api == null ? null : AccessTools.PropertyGetter(api, "All");
                    if (all == null) LastError = api == null ? "Valheiman.Api.Trees not found" : "Trees.All not found";
                    else
                    {
                        groups = all.Invoke(null, null) as IEnumerable;
                        if (groups == null) LastError = "Trees.All gave nothing";
                    }
                    // Ascendancies are only read when the trees were found and the "ascendancies"
                    // feature is reported. Otherwise classes stays null and only trees are
                    // indexed.
                    if (groups != null && HasFeature("ascendancies"))
                    {
                        Type ascApi = AccessTools.TypeByName("Valheiman.Api.Ascendancies");
                        var ascAll = ascApi == null ? null : ascApi.GetProperty("All", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        classes = ascAll == null ? null : ascAll.GetValue(null, null) as IEnumerable;
                    }
                }
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; groups = null; }
            // A failed read also throws away any earlier snapshot.
            if (groups == null)
            {
                _all = null;
                _loading = false;
                yield break;
            }
            var list = new List<Entry>();
            bool failed = false;
            // Nothing runs yet. Each MoveNext resumes Groups and processes up to 150 nodes.
            var titleEnumerator = Groups(groups, classes, list);
            for (; ; )
            {
                bool more = false;
                // Each batch runs inside Optimizer.Run under this label. Exceptions from the
                // enumerator are caught here, so they end the loop instead of the coroutine.
                Optimizer.Run("PovTreeLookup load", delegate
                {
                    try { more = titleEnumerator.MoveNext(); }
                    catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; failed = true; }
                });
                if (failed || !more) break;
                // Waits one frame between batches.
                yield return null;
            }
            // Because the list is published only here, queries never see a half-built snapshot.
            // _loadedAt is stamped again so the refresh window counts from the end of the load.
            if (!failed) { _all = list; _loadedAt = Time.unscaledTime; }
            else _all = null;
            _loading = false;
        }

        /// <summary>
        /// Walks tree nodes first and then ascendancy nodes. The count is shared by both, so batch
        /// boundaries carry on across them. With 400 nodes, MoveNext returns true after 150 and
        /// after 300, and the third call handles the last 100 and returns false.
        /// </summary>
        static IEnumerator Groups(
            IEnumerable trees,
            IEnumerable classes,
            List<Entry> list)
        {
            int count = 0;
            foreach (object group in trees)
            {
                string title = Convert.ToString(Get(group, "Title")) ?? "";
                IEnumerable nodes = Get(group, "Nodes") as IEnumerable;
                if (nodes != null) foreach (object node in nodes)
                    {
                        AddNode(list, title, node);
                        if (++count % 150 == 0) yield return null;
                    }
            }
            if (classes != null) foreach (object row in classes)
                {
                    // Ascendancy rows take their label from Name rather than Title.
                    string title = Convert.ToString(Get(row, "Name")) ?? "Path of Valheiman Ascendancy";
                    IEnumerable nodes = Get(row, "Nodes") as IEnumerable;
                    if (nodes != null) foreach (object node in nodes)
                        {
                            AddNode(list, title, node);
                            if (++count % 150 == 0) yield return null;
                        }
                }
        }

        /// <summary>
        /// Builds one Entry from a node object and adds it only if the node has text or at least
        /// one stat id.
        /// </summary>
        static void AddNode(
            List<Entry> list,
            string title,
            object node)
        {
            string name = Convert.ToString(Get(node, "Name")) ?? "";
            bool taken = false;
            // If Taken cannot be read or converted, the node counts as not allocated.
            try { taken = Convert.ToBoolean(Get(node, "Taken")); } catch { }
            string text = ""; Entry e = new Entry { Tree = title, Name = name, Taken = taken };
            IEnumerable affixes = Get(node, "Affixes") as IEnumerable;
            if (affixes != null) foreach (object a in affixes)
                {
                    string t = Convert.ToString(Get(a, "Text"));
                    // Affix texts "+10 fire" and "5% more" become "+10 fire; 5% more". Empty texts
                    // are skipped.
                    if (!string.IsNullOrEmpty(t)) text += (text.Length > 0 ? "; " : "") + t;
                    string stat = NormalizeStat(Convert.ToString(Get(a, "Stat")));
                    if (!string.IsNullOrEmpty(stat)) e.Stats.Add(stat);
                    IEnumerable chips = Get(a, "Chips") as IEnumerable;
                    // Chip ids are trimmed and blank ones are skipped. The set is
                    // case-insensitive, so repeats collapse.
                    if (chips != null) foreach (object c in chips) { string id = Convert.ToString(c); if (!string.IsNullOrWhiteSpace(id)) e.Chips.Add(id.Trim()); }
                }
            if (text.Length == 0 && e.Stats.Count == 0) return;
            e.Text = text;
            // For tree "Ranger", node "Keen Eye" and stat "damage.pierce", Hay begins "ranger keen
            // eye " and is followed by the text and the ids.
            e.Hay = (title + " " + name + " " + text + " " + string.Join(" ", e.Stats)).ToLowerInvariant();
            list.Add(e);
        }

        /// <summary>
        /// Does the same conversion as AddNode, but over a whole node sequence in one call with no
        /// frame yields.
        /// </summary>
        static void AddNodes(List<Entry> list, string title, IEnumerable nodes)
        {
            if (nodes == null) return;
            foreach (object n in nodes)
            {
                string name = Convert.ToString(Get(n, "Name")) ?? "";
                bool taken = false;
                try { taken = Convert.ToBoolean(Get(n, "Taken")); } catch { }
                // Index from the description text only.
                string text = "";
                var e = new Entry { Tree = title, Name = name, Taken = taken };
                IEnumerable affixes = Get(n, "Affixes") as IEnumerable;
                if (affixes != null) foreach (object a in affixes)
                    {
                        string t = Convert.ToString(Get(a, "Text"));
                        if (!string.IsNullOrEmpty(t)) text += (text.Length > 0 ? "; " : "") + t;
                        string stat = NormalizeStat(Convert.ToString(Get(a, "Stat")));
                        if (!string.IsNullOrEmpty(stat)) e.Stats.Add(stat);
                        IEnumerable chips = Get(a, "Chips") as IEnumerable;
                        if (chips != null) foreach (object c in chips) { string id = Convert.ToString(c); if (!string.IsNullOrWhiteSpace(id)) e.Chips.Add(id.Trim()); }
                    }
                if (text.Length == 0 && e.Stats.Count == 0) continue;
                e.Text = text;
                e.Hay = (title + " " + name + " " + text + " " + string.Join(" ", e.Stats)).ToLowerInvariant();
                list.Add(e);
            }
        }

        // A node that *gives* a damage type (as fire, converts, infuses…) — shown before damage-more
        // nodes, which only multiply it.
        static bool GivesType(Entry e, string[] words)
        {
            // The check needs two things: a wording that grants, converts or infuses something,
            // and one of the stat's own words. "Adds 5 fire damage" passes for fire, while "10%
            // more fire damage" fails because it has no such wording.
            string t = (e.Text ?? "").ToLowerInvariant();
            bool gives = t.Contains("adds ") || t.Contains("added ") || t.Contains("extra ")
                || t.Contains("gain ") || t.Contains("gains ") || t.Contains("convert")
                || t.Contains("infus") || t.Contains("imbue") || t.Contains("as fire")
                || t.Contains("as frost") || t.Contains("as lightning") || t.Contains("as poison")
                || t.Contains("as spirit");
            if (!gives) return false;
            foreach (var w in words) if (t.Contains(w)) return true;
            return false;
        }

        // Named nodes that grow a stat, for the character sheet.
        internal static List<string> NodesFor(PerkStat stat, int max, out int total)
        {
            // total reports every distinct match, including matches beyond max.
            total = 0;
            int sk0 = (int)stat;
            // For stat 3 with max 10 the key is 3010.
            int memoKey = sk0 * 1000 + max;
            KeyValuePair<List<string>, int> memo;
            // A memo hit returns the cached list and total without touching the snapshot.
            if (_nodesMemo.TryGetValue(memoKey, out memo)) { total = memo.Value; return memo.Key; }
            // Once a snapshot is stored, the filtered answer per stat is memoised.
            if (_staticAll == null)
            {
                // On the very first call Load only starts the coroutine, so _all is usually still
                // null here. The method then returns null, and _staticAll is filled on a later
                // call.
                Load();
                if (_all != null) _staticAll = _all;
            }
            var source = _staticAll ?? _all;
            if (source == null) return null;
            int sk = (int)stat;
            // Words has 18 rows, indices 0–17. Any other stat value returns null.
            if (sk < 0 || sk >= Words.Length) return null;
            var words = Words[sk];
            var seen = new HashSet<string>();
            var result = new List<string>();
            // Element stats list the nodes that add the damage type first, then the ordinary
            // damage-more nodes.
            bool prioritiseAdders = sk <= 6;
            // Only indices 0–6, the damage families, split their matches into granting nodes and
            // the rest.
            var givers = new List<string>();
            var rest = new List<string>();
            foreach (var e in source)
            {
                bool match = false;
                // Matching is by plain substring on Hay, so "fire" also matches any longer word
                // that contains it.
                foreach (var w in words) if (e.Hay.Contains(w)) { match = true; break; }
                if (!match) continue;
                string key = e.Name + "|" + e.Text;
                // Identical name and text found in several trees count and list once.
                if (!seen.Add(key)) continue;
                total++;
                string line = string.IsNullOrEmpty(e.Name) ? e.Text : (e.Name + " – " + e.Text);
                // Granting nodes get a prefix wrapped in a rich-text color tag.
                if (prioritiseAdders && GivesType(e, words)) givers.Add("<color=#9be37f>prerequisite:</color> " + line);
                else rest.Add(line);
            }
            // With max 5, 3 givers and 10 others, the result is the 3 givers plus 2 others, and
            // total is 13.
            result.AddRange(givers.Take(max));
            if (result.Count < max) result.AddRange(rest.Take(max - result.Count));
            // Count of prerequisite nodes per stat. Only the prioritised (element) lists report it.
            if (prioritiseAdders && givers.Count > 0 && result.Count > 0) PrereqCount[sk] = givers.Count;
            // Results built while _staticAll is still null are not memoised, so they are worked
            // out again on the next call.
            if (_staticAll != null) _nodesMemo[memoKey] = new KeyValuePair<List<string>, int>(result, total);
            return result;
        }
        /// <summary>
        /// Has 8 slots, but it is only written for indices 0–6. A value stays until a later list
        /// for that stat overwrites it.
        /// </summary>
        internal static readonly int[] PrereqCount = new int[8]; // per stat, set when a prereq list is built

        // Per stat index: the words that match that family, in PerkStat order.
        static readonly string[][] Words = {
            new[]{"blunt","slash","melee"}, new[]{"pierce","piercing"}, new[]{"fire"},
            new[]{"frost","cold"}, new[]{"lightning","shock"}, new[]{"poison"}, new[]{"spirit"},
            new[]{"maximum life","max life","maximum health","max health","+ life","to life","increased life"},
            new[]{"maximum stamina","max stamina","to stamina","endurance"},
            new[]{"maximum eitr","max eitr","to eitr"},
            new[]{"eitr regen"},
            new[]{"health regen","life regen"}, new[]{"stamina regen"},
            new[]{"movement speed","run speed","running speed","move speed"}, new[]{"carry"},
            new[]{"damage reduction","damage taken","resistance"},
            new[]{"block"},
            new[]{"armour","armor"},
        };

        // Allocated PoV nodes that feed a held item, by the stats its kind scales with. Returns
        // "tree: node — text" lines for the item tooltip.
        internal static List<string> NodesForItem(ItemDrop.ItemData item, int max)
        {
            // Unlike NodesFor, this reads the live _all, so it follows every refresh.
            Load();
            if (_all == null || item?.m_shared == null) return null;
            // Enum names are lowercased, so a skill type named Bows gives "bows".
            string st = item.m_shared.m_skillType.ToString().ToLowerInvariant();
            string it = item.m_shared.m_itemType.ToString().ToLowerInvariant();
            // Match on the stats the item scales with and on the equipment slot.
            var stats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Bow and magic skills pick their own stat ids. Every other weapon gets the physical
            // set below.
            if (st.Contains("bow") || st.Contains("crossbow")) stats.UnionWith(new[] { "weapon.local-damage", "damage.pierce" });
            else if (st.Contains("magic") || st.Contains("staff") || st.Contains("scepter")) stats.UnionWith(new[] { "weapon.local-damage", "damage.elemental", "damage.fire", "damage.frost", "damage.lightning", "damage.poison", "damage.spirit" });
            // Any other weapon scales with its local damage and with Physical/Blunt/Slash/Pierce, so any node
            // matching those lines counts, whatever the weapon type is called.
            else if (it.Contains("weapon")) stats.UnionWith(new[] { "weapon.local-damage", "damage.physical", "damage.blunt", "damage.slash", "damage.pierce" });
            // A shield is matched by its item type name being exactly "shield".
            if (it == "shield") stats.UnionWith(new[] { "block-force", "armour.local-armour" });
            if (it.Contains("helmet") || it.Contains("chest") || it.Contains("shoulder") || it.Contains("legs")) stats.UnionWith(new[] { "armour.local-armour", "gear.max-health", "gear.health-regen", "gear.health-regen-flat", "gear.health-regen-tick" });
            if (it == "utility") stats.UnionWith(new[] { "carry", "gear.max-stamina", "gear.stamina-regen", "stamina-regen", "gear.max-eitr", "gear.eitr-regen", "eitr-regen" });
            // An item that fits no rule yields null rather than an empty list.
            if (stats.Count == 0 && !it.Contains("weapon")) return null;
            var hits = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only allocated nodes count. A node is taken in either by a shared stat id or by
            // WeaponTextHit.
            foreach (var e in _all)
                if (e.Taken && (e.Stats != null && e.Stats.Overlaps(stats)
                    || WeaponTextHit(e, item)))
                {
                    string name = (string.IsNullOrWhiteSpace(e.Tree) ? "" : e.Tree + ": ")
                        + (string.IsNullOrWhiteSpace(e.Name) ? "" : e.Name + " — ") + e.Text;
                    // Identical lines are listed once. Listing stops at max, and a max of zero or
                    // less is treated as 1.
                    if (seen.Add(name)) { hits.Add(name); if (hits.Count >= Math.Max(1, max)) break; }
                }
            return hits;
        }

        // A node that words itself for this weapon's own skill (bow/axes/magic), not the generic words above.
        static bool WeaponTextHit(Entry e, ItemDrop.ItemData item)
        {
            // Applies only to items whose type name contains "weapon".
            if (e == null || e.Hay == null || item?.m_shared == null) return false;
            string it = item.m_shared.m_itemType.ToString().ToLowerInvariant();
            if (!it.Contains("weapon")) return false;
            string st = item.m_shared.m_skillType.ToString().ToLowerInvariant();
            string[] words;
            // For skills other than bow and magic, every "s" is removed from the skill name, so
            // "axes" becomes "axe" and "clubs" becomes "club". If that leaves two characters or
            // fewer, the full name is used.
            if (st.Contains("bow")) words = new[] { "bow", "arrow", "ranged", "pierce" };
            else if (st.Contains("magic") || st.Contains("staff")) words = new[] { "elemental", "spell", "magic", "fire damage", "frost damage", "lightning damage", "spirit damage", "poison damage" };
            else { string sk = st.Replace("s", ""); words = new[] { sk.Length > 2 ? sk : st, "melee", "physical damage", "slash", "blunt", "weapon damage", "attack damage" }; }
            foreach (var w in words) if (e.Hay.Contains(w)) return true;
            return false;
        }

        // Node names only, for the tooltip.
        internal static List<string> NodeNamesForItem(ItemDrop.ItemData item, int max, out int total)
        {
            // Fetches up to 200 item lines and keeps only the node name from each. "Ranger: Keen
            // Eye — +5% bow damage" becomes "Keen Eye". A line without a name, such as "Ranger:
            // +5% bow damage", keeps its text.
            total = 0;
            var nodes = NodesForItem(item, 200);
            if (nodes == null) return null;
            var names = new List<string>();
            foreach (var node in nodes)
            {
                string n = node;
                int c = n.IndexOf(": ", StringComparison.Ordinal);
                if (c >= 0) n = n.Substring(c + 2);
                int d = n.IndexOf(" — ", StringComparison.Ordinal);
                if (d >= 0) n = n.Substring(0, d);
                n = n.Trim();
                // Duplicate names are compared with case. total counts every distinct name, and
                // only the first max names are kept.
                if (n.Length == 0 || names.Contains(n)) continue;
                total++;
                if (names.Count < max) names.Add(n);
            }
            return names;
        }

        static bool _summaryLogged;
        // Logged once, so you can see what the item scan and the counts actually found.
        internal static void LogSummaryOnce(ItemDrop.ItemData item)
        {
            // The flag is set before any work, so a failed run is also logged just once.
            if (_summaryLogged) return;
            _summaryLogged = true;
            try
            {
                Load();
                if (_all == null) { BrareViaPlugin.Log.LogInfo("PoV tree read for tooltips: unreadable (" + (LastError ?? "no reason") + ")."); return; }
                int taken = _all.Count(e => e.Taken);
                int matched = NodesForItem(item, 999)?.Count ?? 0;
                var used = new HashSet<string>();
                // Collects at most 40 distinct stat ids. The loop still runs to the end, but it
                // adds nothing once the set is full.
                foreach (var e in _all) if (e.Taken) foreach (var s in e.Stats) if (used.Count < 40) used.Add(s);
                BrareViaPlugin.Log.LogInfo("PoV allocated stat ids (first 40): " + string.Join(", ", used.ToArray()));
                BrareViaPlugin.Log.LogInfo("PoV tree read for tooltips: " + _all.Count + " nodes, " + taken + " allocated, " + matched + " allocated that feed '" + item?.m_shared?.m_name + "'.");
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogInfo("PoV tree read for tooltips failed: " + ex.Message); }
        }

        // How many *allocated* (taken) PoV nodes feed an item's affix family.
        internal static int CountAllocatedNodesForItem(ItemDrop.ItemData item, AngelicAffixFamily family)
        {
            // Maps the affix family to stat ids and counts allocated nodes that share any of them.
            // The two weapon-like families also accept a WeaponTextHit.
            Load();
            if (_all == null || item?.m_shared == null) return 0;
            string st = item.m_shared.m_skillType.ToString().ToLowerInvariant();
            var stats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Families without a case leave the set empty and return 0.
            switch (family)
            {
                case AngelicAffixFamily.WeaponDamage:
                    stats.Add("weapon.local-damage");
                    if (st.Contains("bow") || st.Contains("crossbow")) stats.UnionWith(new[] { "damage.pierce" });
                    else if (st.Contains("magic") || st.Contains("staff") || st.Contains("scepter")) stats.UnionWith(new[] { "damage.elemental", "damage.fire", "damage.frost", "damage.lightning", "damage.poison", "damage.spirit" });
                    else stats.UnionWith(new[] { "damage.physical", "damage.blunt", "damage.slash", "damage.pierce" });
                    break;
                case AngelicAffixFamily.ElementalDamage: stats.UnionWith(new[] { "damage.elemental", "damage.fire", "damage.frost", "damage.lightning", "damage.poison", "damage.spirit" }); break;
                case AngelicAffixFamily.PhysicalDamage: stats.UnionWith(new[] { "damage.physical", "damage.blunt", "damage.slash", "damage.pierce" }); break;
                case AngelicAffixFamily.Armor: stats.UnionWith(new[] { "armour.local-armour" }); break;
                case AngelicAffixFamily.Health: stats.UnionWith(new[] { "gear.max-health", "gear.health-regen", "gear.health-regen-flat", "gear.health-regen-tick" }); break;
                case AngelicAffixFamily.Block: stats.UnionWith(new[] { "block-force" }); break;
                case AngelicAffixFamily.Carry: stats.UnionWith(new[] { "carry" }); break;
                case AngelicAffixFamily.Stamina: stats.UnionWith(new[] { "gear.max-stamina", "gear.stamina-regen", "stamina-regen" }); break;
                case AngelicAffixFamily.Eitr: stats.UnionWith(new[] { "gear.max-eitr", "gear.eitr-regen", "eitr-regen" }); break;
            }
            bool weaponLike = family == AngelicAffixFamily.WeaponDamage || family == AngelicAffixFamily.PhysicalDamage;
            if (stats.Count == 0 && !weaponLike) return 0;
            var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var e in _all)
            {
                if (!e.Taken) continue;
                bool hit = (e.Stats != null && e.Stats.Overlaps(stats))
                    || (weaponLike && WeaponTextHit(e, item));
                if (!hit) continue;
                // Nodes are counted once per tree and name, so all unnamed allocated nodes in one
                // tree add up to a single count.
                string key = e.Tree + "|" + e.Name;
                if (counted.Add(key)) n++;
            }
            return n;
        }
        /// <summary>
        /// "Gear_Max Health" becomes "gear-max-health". Null or blank input gives "".
        /// </summary>
        static string NormalizeStat(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return value.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
        }

        // True if any *allocated* (taken) PoV node has text containing any of the given words.
        internal static bool TakenNodeWith(params string[] words)
        {
            // Callers must pass lowercase words, because Hay is lowercased and Contains compares
            // with case. Any exception gives false.
            try
            {
                Load();
                if (_all == null) return false;
                foreach (var e in _all)
                    if (e.Taken && e.Hay != null)
                        foreach (var w in words) if (e.Hay.Contains(w)) return true;
            }
            catch { }
            return false;
        }

        // How many *allocated* PoV nodes describe a stat.
        internal static int CountAllocatedNodesForStat(string statId)
        {
            Load();
            // The id is normalized the same way the stored ids were, so "Carry" matches "carry".
            string id = NormalizeStat(statId);
            if (_all == null || string.IsNullOrEmpty(id)) return 0;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var e in _all)
            {
                if (e.Taken && e.Stats != null && e.Stats.Contains(id) && names.Add(e.Tree + "|" + e.Name)) n++;
            }
            return n;
        }

        internal static ConfigEntry<bool> DumpFiles;
        internal static void Init(ConfigFile cfg)
        {
            // Binds the switch that DumpPatch checks before writing the dump files.
            DumpFiles = cfg.Bind(
                "Debug",
                "WritePovDumpFiles",
                false,
                EternalLocalization.ConfigText("Writes Eternal_PoV_tree_dump.txt and Eternal_PoV_stats_dump.txt when a character loads, for bug reports and balancing. On for now while the character sheet is being tuned; will be switched off before release."));
            var version = cfg.Bind(
                "Debug",
                "DumpDefaultsVersion",
                0,
                EternalLocalization.ConfigText("Internal: lets a newer version change the dump default once."));
            // A one-time step: a stored version below 2 forces dumps off and then records 2, so
            // any later setting by the user is kept.
            if (version.Value < 2) { DumpFiles.Value = false; version.Value = 2; }
        }
        internal static void Apply(Harmony h)
        {
            // The spawn postfix is only attached when OnSpawned is found. The Update patch below
            // is attached without that check.
            var target = AccessTools.Method(typeof(Player), "OnSpawned");
            // Run when the player has spawned, with the client already authorised.
            if (target != null) h.Patch(target, postfix: new HarmonyMethod(typeof(DumpPatch), "Postfix"));
            h.Patch(AccessTools.Method(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(TotemLog), "Postfix"));
        }
        internal static class TotemLog
        {
            /// <summary>
            /// The next check time, in scaled game time, spaced 2 s apart.
            /// </summary>
            static float _next;
            static readonly HashSet<int> _seen = new HashSet<int>();
            /// <summary>
            /// Logging stops for good after 6 totemic creatures.
            /// </summary>
            static int _logged;
            static System.Reflection.MethodInfo _mods;
            static bool _looked;
            internal static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < _next || _logged >= 6) return;
                _next = Time.time + 2f;
                try
                {
                    // Read creature modifier ids through PoV's API
                    // (valheiman.api: Creatures.ModifiersOf) and flag any monster that carries Totemic.
                    if (!_looked)
                    {
                        // The API lookup runs once. If it is missing, every later call returns
                        // here without logging.
                        _looked = true;
                        Type creatures = AccessTools.TypeByName("Valheiman.Api.Creatures");
                        _mods = creatures == null ? null : AccessTools.Method(creatures, "ModifiersOf");
                    }
                    if (_mods == null) return;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Looks only at non-player characters within 40 m of the local player.
                        if (c == null || c is Player || Vector3.Distance(c.transform.position, __instance.transform.position) > 40f) continue;
                        int id = c.GetInstanceID();
                        // _seen records only creatures found to be totemic, so other nearby
                        // creatures are asked again every 2 s.
                        if (_seen.Contains(id)) continue;
                        var list = _mods.Invoke(null, new object[] { c }) as System.Collections.IEnumerable;
                        if (list == null) continue;
                        bool totemic = false;
                        string all = "";
                        foreach (var m in list)
                        {
                            string mid = Convert.ToString(Get(m, "Id")) ?? "";
                            all += mid + " ";
                            // Any modifier id that contains "totem", in any case, marks the
                            // creature.
                            if (mid.ToLowerInvariant().Contains("totem")) totemic = true;
                        }
                        if (!totemic) continue;
                        _seen.Add(id);
                        _logged++;
                        // List what sits within 35 m, so we can tell a real totem from ordinary world clutter.
                        var near = new SortedDictionary<string, int>();
                        foreach (var col in Physics.OverlapSphere(c.transform.position, 35f))
                        {
                            // Each collider is grouped under its rigidbody's object, or under its
                            // root object when it has no rigidbody.
                            var go = col.attachedRigidbody != null ? col.attachedRigidbody.gameObject : col.transform.root.gameObject;
                            if (go == null || go == c.gameObject) continue;
                            string n = go.name.Replace("(Clone)", "").Trim();
                            // Names have "(Clone)" removed, so spawned copies of one prefab are
                            // counted together, as in "Rock x3".
                            near[n] = near.TryGetValue(n, out int k) ? k + 1 : 1;
                        }
                        var sb = new System.Text.StringBuilder();
                        foreach (var kv in near) sb.Append(kv.Key).Append(" x").Append(kv.Value).Append(", ");
                        BrareViaPlugin.Log.LogInfo("Totemic: " + c.name + " (modifiers: " + all.Trim() + ") has these objects within 35 m: " + sb);
                    }
                }
                catch (Exception e) { BrareViaPlugin.Log.LogDebug("Totemic log: " + e.Message); }
            }
        }
        // Produces the diagnostic files after the player has fully spawned.
        internal static class DumpPatch
        {
            /// <summary>
            /// Set only when a dump actually starts. A spawn with dumps turned off leaves a later
            /// spawn free to dump.
            /// </summary>
            static bool _done;
            // Run the dumps once.
            internal static void Postfix()
            {
                if (_done || DumpFiles == null || !DumpFiles.Value) return;
                _done = true;
                if (BrareViaPlugin.Instance != null)
                    BrareViaPlugin.Instance.StartCoroutine(Later());
            }
            static IEnumerator Later()
            {
                // WaitForSeconds uses scaled time. The tree dump and the stats dump each catch
                // their own errors, so a failure in one does not stop the other.
                yield return new WaitForSeconds(60f);
                try { Dump(); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("PoV tree dump failed: " + e.Message); }
                // Give PoV's own async loads (the ones the character sheet waits for) time to land.
                yield return new WaitForSeconds(5f);
                try { SheetData.DumpPovStats(); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("PoV stats dump failed: " + e.Message); }
            }
        }
        /// <summary>
        /// Writes whatever _all holds right now. If Load has only just started a coroutine, it logs
        /// the reason and writes nothing.
        /// </summary>
        internal static void Dump()
        {
            Load();
            if (_all == null) { BrareViaPlugin.Log.LogInfo("PoV tree dump: not available (" + (LastError ?? "Path of Valheiman not installed") + ")"); return; }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Path of Valheiman nodes read through Valheiman.Api.Trees (tree | node | stat text). Send this file back for balancing.");
            foreach (var e in _all) sb.Append(e.Tree).Append(" | ").Append(e.Name).Append(" | ").AppendLine(e.Text);
            sb.AppendLine("# Eternal bonus totals (all nodes): see Eternal's BranchPerks");
            string path = System.IO.Path.Combine(EternalPaths.Dir, "Eternal_PoV_tree_dump.txt");
            // Overwrites the same file on each dump.
            System.IO.File.WriteAllText(path, sb.ToString());
            BrareViaPlugin.Log.LogInfo("PoV tree dump: " + _all.Count + " nodes written to " + path);
        }
    }
}
