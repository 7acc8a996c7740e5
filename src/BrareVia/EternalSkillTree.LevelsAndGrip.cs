/*
 * Turns stored experience into an eternal level and skill points on a geometric curve, migrates
 * saved tree data kept in the player's custom data, and changes how one-handed, two-handed and
 * shield items are equipped. Experience is a number kept as text under ExpKey. LevelProgress walks
 * that number along ExpForLevel to get the level, and the points, menu text and level readers all
 * build on that walk. While a Path of Valheiman gate is on, AddExp stops saving new experience
 * until that mod's level, bound once by reflection in TryBindPovLevel and read through
 * PovCharacterLevel, reaches PovGateLevel. Several timed caches share static state: the world key
 * count, PovTaken answers and the config search. EquipPrefix and EquipPostfix follow Harmony's
 * prefix and postfix shape and pass a remembered shield from one to the other through __state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Eternal Skill Tree: an experience curve that earns skill points for three archetypes (Mage, Ranger,
    // Warrior), plus the dual-wield and shield-grip equip rules.
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Answers 0 without Path of Valheiman, which PovGateLevel then uses as its "no gate"
        /// value. Otherwise the "Maximum level" setting, with 200 passed to PovSettings.Num, is
        /// rounded and raised to at least 1, so 0.4 becomes 1.
        /// </summary>
        internal static int PovMaxLevel()
        {
            if (!PovBridge.Present)
                return 0;
            return Mathf.Max(1, Mathf.RoundToInt(PovSettings.Num("Maximum level", 200f)));
        }

        internal static bool ExpOpen()
        {
            // Closed only while the gate is on AND Path of Valheiman's level is known and still BELOW the gate level.
            // An unknown level keeps the curve open.
            if (!PovBridge.Present || WaitForPovMaxLevel == null || !WaitForPovMaxLevel.Value)
                return true;
            // PovCharacterLevel gives -1 when the level is unknown. With a gate of 200, level 150
            // keeps the curve closed, while level 200 or -1 opens it.
            int pov = PovCharacterLevel();
            return pov < 0 || pov >= PovGateLevel();
        }

        // THE NUMBER THE GATE WAITS FOR: StartAtPovLevel when it is above 0, never above Path of Valheiman's
        // maximum level; otherwise the maximum level itself.
        internal static int PovGateLevel()
        {
            // Worked cases with a cap of 200: a floor of 50 gives 50, a floor of 300 gives 200,
            // and a floor of 0 gives 200. Without Path of Valheiman the cap is 0, and that 0 is
            // returned whatever the floor is.
            int cap = PovMaxLevel();
            int floor = StartAtPovLevel != null ? StartAtPovLevel.Value : 0;
            if (floor <= 0 || cap <= 0)
                return cap;
            return Math.Min(floor, cap);
        }

        // XP the NEXT level needs once you stand on a level: First * Growth^(level-1).
        internal static float ExpForLevel(int level)
        {
            // Both settings are held at 1 or more, so the cost never shrinks from one level to the
            // next. With the defaults of 100 and 1.07, level 1 needs 100, level 2 needs 107 and
            // level 3 about 114.49. A level of 0 or below is priced like level 1.
            float first = FirstLevelExp != null ? Mathf.Max(1f, FirstLevelExp.Value) : 100f;
            float growth = LevelExpGrowth != null ? Mathf.Max(1f, LevelExpGrowth.Value) : 1.07f;
            return first * Mathf.Pow(growth, Mathf.Max(0, level - 1));
        }

        // THE DEFEATED KEYS THE WORLD HAS, COUNTED AT MOST ONCE EVERY FIVE SECONDS, FOR THE XP CURVE ABOVE.
        internal static int WorldKeys()
        {
            // Sets the timestamp before counting. If the count throws, the previous _keys is kept
            // and no new count happens for another five seconds.
            if (Time.unscaledTime - _keysAt < 5f)
                return _keys;
            _keysAt = Time.unscaledTime;
            try
            {
                int count = 0;
                // Without a ZoneSystem instance the count stays at 0, and that 0 replaces the
                // cached value.
                if (ZoneSystem.instance != null)
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                        if (key != null && key.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase))
                            count++;
                _keys = count;
            }
            catch
            {
            }
            return _keys;
        }

        internal static float WorldExpFactor()
        {
            if (ScaleExpWithWorld == null || !ScaleExpWithWorld.Value)
                return 1f;
            // Adds the per-key setting once for each defeated key on top of 1. For example, 1 per
            // key with 3 keys gives 4, and 0.5 with 4 keys gives 3. A negative setting is held at
            // 0, which gives 1.
            return 1f + Mathf.Max(0f, WorldExpPerKey != null ? WorldExpPerKey.Value : 1f) * WorldKeys();
        }

        // Level cap: MaxEternalLevel, never below 2 (100 without the config).
        internal static int MaxLevel =>
            MaxEternalLevel == null ? 100 : Math.Max(2, MaxEternalLevel.Value);

        // The player's level and how far they are into the next one. At the cap both read 0.
        internal static void LevelProgress(float exp, out int level, out float into, out float need)
        {
            // Starts at level 1 and subtracts each level's cost while the remainder covers it.
            // With the defaults, 250 XP pays 100 and 107 to reach level 3 with 43 left, and 43 is
            // below 114.49, so the result is level 3 with into 43 and need 114.49. When the loop
            // reaches the cap, into and need are both set to 0, which the text builders read as
            // "highest". Negative experience is treated as 0.
            level = 1;
            into = Mathf.Max(0f, exp);
            need = 0f;
            int cap = MaxLevel;
            while (level < cap)
            {
                need = ExpForLevel(level);
                if (into < need)
                    return;
                into -= need;
                level++;
            }
            into = 0f;
            need = 0f;
        }

        // Eternal experience stored in the player's custom data.
        internal static float Exp(Player player)
        {
            // A missing dictionary, a missing key, text that does not parse or a negative number
            // all read as 0. The invariant culture matches the format AddExp writes.
            if (player == null || player.m_customData == null)
                return 0f;
            string raw;
            float number;
            if (!player.m_customData.TryGetValue(ExpKey, out raw))
                return 0f;
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                ? Mathf.Max(0f, number)
                : 0f;
        }

        internal static void AddExp(Player player, float amount)
        {
            // Zero or negative amounts are ignored, and so is everything while the tree is not
            // Active.
            if (player == null || amount <= 0f || !Active)
                return;
            // WHILE THE GATE IS CLOSED NOTHING MORE IS SAVED.
            if (!ExpOpen())
                return;
            // Exp reads a missing dictionary as 0, but the write below needs a real dictionary.
            EnsurePlayerData(player);
            // Each save rounds to three decimals, so adding 10.12345 stores 10.123. Small amounts
            // added many times are rounded on every write.
            player.m_customData[ExpKey] = (Exp(player) + amount).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void EnsurePlayerData(Player player)
        {
            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();
        }

        // TWO LINES for the menu: the level on the curve, then the XP and the points.
        internal static void LevelProgressText(Player player, out string head, out string sub, int points)
        {
            int level;
            float into;
            float need;
            LevelProgress(Exp(player), out level, out into, out need);
            head = "Level " + level + " / " + MaxLevel;
            // Need is 0 only at the cap, which picks the "highest level" wording. The remainder is
            // floored and the cost ceiled, so 43.7 of 114.49 shows as 43 / 115. "N0" groups digits
            // by the current culture.
            sub = (need > 0f ? "XP " + Mathf.FloorToInt(into).ToString("N0") + " / " + Mathf.CeilToInt(need).ToString("N0") : "highest level")
                + "   Points " + points;
            if (!ExpOpen())
                sub += "\n<color=#d89a5a>No new XP until PoV level " + PovGateLevel() + "</color>";
        }

        internal static string LevelText(Player player)
        {
            int level;
            float into;
            float need;
            LevelProgress(Exp(player), out level, out into, out need);
            // Gives a one-line form of the same reading. When the gate is closed, it also shows
            // Path of Valheiman's current level, with an unknown -1 shown as 0.
            string text = "Level " + level + " / " + MaxLevel + (need > 0f
                ? "   XP " + Mathf.FloorToInt(into).ToString("N0") + " / " + Mathf.CeilToInt(need).ToString("N0")
                : "   (highest)");
            if (!ExpOpen())
                text += "\n<color=#d89a5a>No new XP until PoV level " + PovGateLevel()
                    + " (now " + Mathf.Max(0, PovCharacterLevel()) + ")</color>";
            return text;
        }

        // THE LEVEL PATH OF VALHEIMAN IS ON, READ BY REFLECTION OFF THE ASSEMBLY ALREADY RUNNING IN VALHEIM, so this
        // plugin still builds without it. It tries a property, field or parameterless method, static or on the
        // type's instance. Looked up once; a miss is logged once and leaves the level unknown.
        private static void TryBindPovLevel()
        {
            // Once _povLooked is set, later calls return at once, so a failed or throwing bind is
            // never retried. That is why the flag is set before any lookup work.
            if (_povCharLevel != null || _povLooked || !PovBridge.Present)
                return;
            _povLooked = true;
            BepInEx.Logging.ManualLogSource log = BrareViaPlugin.Log;
            try
            {
                const BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                string[] typeNames = { "Valheiman.Api.Progression" };
                string[] memberNames = { "Level" };
                List<string> found = new List<string>();
                foreach (string typeName in typeNames)
                {
                    Type type = null;
                    // Scans every loaded assembly and keeps the first one that defines the type. A
                    // lookup that throws on one assembly is swallowed so the scan goes on to the
                    // next.
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            type = assembly.GetType(typeName, false);
                        }
                        catch
                        {
                        }
                        if (type != null)
                            break;
                    }
                    if (type == null)
                        continue;
                    // Skips the type when PovTreeLookup does not report the "progress" feature. It
                    // is then not added to found, so the warning below reports that no Progress
                    // type was found.
                    if (typeName == "Valheiman.Api.Progression" && !PovTreeLookup.HasFeature("progress"))
                        continue;
                    found.Add(typeName);
                    Func<object> instance = null;
                    // Tries the holder names in order and keeps the first static property without
                    // index parameters, or the first static field. The getter is kept as a lambda,
                    // so the instance is fetched fresh on every read rather than once here.
                    foreach (string holder in new[] { "Instance", "instance", "Local", "Current", "m_instance", "s_instance" })
                    {
                        PropertyInfo holderProperty = type.GetProperty(holder, staticFlags);
                        if (holderProperty != null && holderProperty.GetIndexParameters().Length == 0)
                        {
                            instance = () => holderProperty.GetValue(null, null);
                            break;
                        }
                        FieldInfo holderField = type.GetField(holder, staticFlags);
                        if (holderField != null)
                        {
                            instance = () => holderField.GetValue(null);
                            break;
                        }
                    }
                    // For each member name, static binding is tried before instance binding.
                    // Within each, a property comes first, then a field, then a parameterless
                    // method, and the first with a numeric type wins. Instance members are skipped
                    // when no holder was found.
                    foreach (string name in memberNames)
                        foreach (BindingFlags flags in new[] { staticFlags, instanceFlags })
                        {
                            bool isStatic = flags == staticFlags;
                            if (!isStatic && instance == null)
                                continue;
                            Func<object> read = null;
                            PropertyInfo property = type.GetProperty(name, flags);
                            if (property != null && property.GetIndexParameters().Length == 0 && IsNumber(property.PropertyType))
                                read = () => property.GetValue(isStatic ? null : instance(), null);
                            FieldInfo field = read == null ? type.GetField(name, flags) : null;
                            if (field != null && IsNumber(field.FieldType))
                                read = () => field.GetValue(isStatic ? null : instance());
                            MethodInfo method = read == null ? type.GetMethod(name, flags, null, Type.EmptyTypes, null) : null;
                            if (method != null && IsNumber(method.ReturnType))
                                read = () => method.Invoke(isStatic ? null : instance(), null);
                            if (read == null)
                                continue;
                            // Convert.ToInt32 rounds float and double values to the nearest
                            // integer, with halves going to the even number, so 12.5 becomes 12
                            // and 13.5 becomes 14. A long that does not fit throws, and
                            // PovCharacterLevel catches that. A null value becomes -1.
                            _povCharLevel = () =>
                            {
                                object value = read();
                                return value != null ? Convert.ToInt32(value) : -1;
                            };
                            log.LogInfo("EternalSkillTree: Path of Valheiman's level read from " + typeName + "." + name
                                + (isStatic ? "" : " (on its instance)") + ".");
                            return;
                        }
                }
                // Tells apart a type that was never found from a type that was found but had no
                // usable numeric member.
                log.LogWarning(found.Count == 0
                    ? "EternalSkillTree: Path of Valheiman's level was not found (no Progress type). Said once."
                    : "EternalSkillTree: Path of Valheiman's level was not found on " + string.Join(", ", found.ToArray()) + ". Said once.");
            }
            catch (Exception e)
            {
                log.LogWarning("EternalSkillTree: could not bind Path of Valheiman's level: " + e.Message + " (said once).");
            }
        }

        /// <summary>
        /// Only these five types count. A Level typed as uint or decimal, for example, is not
        /// bound.
        /// </summary>
        private static bool IsNumber(Type type)
        {
            return type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) || type == typeof(short);
        }

        /// <summary>
        /// Missing or unparsable counts read as 0. An old layout of "2" maps classes 0, 1, 2, 3 to
        /// 0, 1, dropped, 2. Any other layout maps 0 to 4 as dropped, 0, 1, dropped, 2.
        /// </summary>
        private static void MigrateLayout(Player player, string oldLayout)
        {
            Dictionary<string, string> data = player.m_customData;
            string value;
            int points; int.TryParse(data.TryGetValue(PointsKey, out value) ? value : "0", out points);
            string highestValue;
            int highest; int.TryParse(data.TryGetValue(HighestLevelKey, out highestValue) ? highestValue : "0", out highest);
            int[] map = oldLayout == "2" ? new[] { 0, 1, -1, 2 } : new[] { -1, 0, 1, -1, 2 };
            List<string> rebuilt = new List<string>();
            string nodesValue;
            if (data.TryGetValue(NodesKey, out nodesValue) && !string.IsNullOrEmpty(nodesValue))
                foreach (string item in nodesValue.Split(','))
                {
                    string node = item.Trim();
                    int i = node.IndexOf('_'); int old;
                    // A node needs a number before its first '_', and the '_' cannot be the first
                    // character. Anything else is discarded without a refund.
                    if (i <= 0 || !int.TryParse(node.Substring(0, i), out old)) continue;
                    int archetype = old >= 0 && old < map.Length ? map[old] : -1;
                    // A node of a dropped or out-of-range class refunds one point whatever it
                    // cost. With layout "2", "2_5" gives one point back and "3_5" becomes "2_5",
                    // keeping its suffix.
                    if (archetype < 0) points++; else rebuilt.Add(archetype + node.Substring(i));
                }
            // Bounded replacement points below the shared uncapped-level ceiling.
            long maximumPoints = 1073741823;
            // Keeps points between 0 and the ceiling minus the number of kept nodes. With 10 kept
            // nodes, points can be at most 1073741813. Highest is only capped from above.
            points = (int)Math.Max(0L, Math.Min(points, maximumPoints - rebuilt.Count));
            highest = (int)Math.Min(highest, maximumPoints);
            // Sorts with the default string comparer and records layout "3" under LayoutKey before
            // SavePlayer is called.
            data[NodesKey] = string.Join(",", rebuilt.OrderBy(x => x).ToArray());
            data[PointsKey] = points.ToString();
            data[HighestLevelKey] = highest.ToString();
            data[LayoutKey] = "3";
            SavePlayer(player);
            BrareViaPlugin.Log.LogInfo("EternalSkillTree: saved tree moved to the 3-archetype layout.");
        }

        // A node the rebuild removed, and the class it belonged to. Node ids are "class_id" with class 0..2.
        // Short numbered nodes of the player's class are gone; with lanes, so are its b and x nodes and the
        // s-nodes of the player's class or the class before it.
        private static bool IsGoneNode(string node, int cls, bool lanes, out int nodeCls)
        {
            // Only ids of the form digit, '_', then at least one more character are checked, so
            // classes are single digits. nodeCls is set even when the answer is false, because the
            // refund uses it only for gone nodes.
            nodeCls = -1;
            if (node.Length < 3 || node[1] != '_' || !char.IsDigit(node[0]))
                return false;
            nodeCls = node[0] - '0';
            string id = node.Substring(2);
            // For class 1, "1_2", "1_2a" and "1_3b" are gone. "1_2c", "1_21" and "1_4" stay,
            // because the second character must be 'a' or 'b' and the first must be 1 to 3.
            if (nodeCls == cls && id.Length <= 2 && (id[0] == '1' || id[0] == '2' || id[0] == '3')
                && (id.Length == 1 || id[1] == 'a' || id[1] == 'b'))
                return true;
            if (lanes && nodeCls == cls && (id[0] == 'b' || id[0] == 'x'))
                return true;
            int source, bundled;
            // The s-node rule ignores the node's own class. "0_s5" gives bundle 5/4 = 1 and next
            // class 2, so it is gone for class 1 or 2. "0_s11" gives bundle 2 and next class
            // (2+1)%3 = 0, so it is gone for class 2 or 0. "0_s5a" does not parse and stays.
            if (lanes && id.Length >= 2 && id[0] == 's' && char.IsDigit(id[1]) && int.TryParse(id.Substring(1), out source))
            {
                bundled = source / 4;
                int adjacent = (bundled + 1) % 3;
                return cls == bundled || cls == adjacent;
            }
            return false;
        }

        // Refunds the skill points spent on removed nodes of a class (free nodes refund nothing), moves the
        // class's start to its first node and gives that node back free. Marked done under doneKey.
        private static void MigrateClassAbilities(Player player, int cls, string doneKey, string doneValue, bool lanes)
        {
            Dictionary<string, string> data = player.m_customData;
            string value;
            // An unparsable points value reads as 0, so the refund is added to 0.
            int points; int.TryParse(data.TryGetValue(PointsKey, out value) ? value : "0", out points);
            int refund = 0; int refunded = 0;
            HashSet<string> free = new HashSet<string>();
            string freeValue; List<string> nodes; string nodesValue; List<string> doneFree;
            bool changed; string oldList;
            if (data.TryGetValue(FreeKey, out freeValue) && !string.IsNullOrEmpty(freeValue))
                foreach (string item in freeValue.Split(','))
                {
                    string f = item.Trim();
                    if (f.Length > 0)
                        free.Add(f);
                }
            nodes = new List<string>();
            if (data.TryGetValue(NodesKey, out nodesValue) && !string.IsNullOrEmpty(nodesValue))
                foreach (string item in nodesValue.Split(','))
                {
                    string node = item.Trim();
                    if (node.Length == 0)
                        continue;
                    int nodeCls;
                    // A gone node that was free refunds nothing but is still dropped. Paid ones
                    // add their CostOfKey price and one to the count in the log.
                    if (IsGoneNode(node, cls, lanes, out nodeCls))
                    {
                        if (!free.Contains(node))
                        {
                            refund += CostOfKey(nodeCls, node.Substring(2));
                            refunded++;
                        }
                        continue;
                    }
                    nodes.Add(node);
                }
            doneFree = new List<string>();
            // Free entries for gone nodes are dropped from the free list. The list is only written
            // back when something changed or a start moved.
            foreach (string f in free)
            {
                int nodeCls;
                if (!IsGoneNode(f, cls, lanes, out nodeCls))
                    doneFree.Add(f);
            }
            // Compares against the raw split count, which includes empty entries. A stray empty
            // entry, or a gone free node with no refund, therefore also counts as a change and
            // rewrites the lists.
            changed = refund > 0 || nodes.Count != (data.TryGetValue(NodesKey, out oldList)
                && !string.IsNullOrEmpty(oldList) ? oldList.Split(',').Length : 0);
            if (changed)
            {
                data[NodesKey] = string.Join(",", nodes.OrderBy(x => x).ToArray());
                data[FreeKey] = string.Join(",", doneFree.OrderBy(x => x).ToArray());
                data[PointsKey] = (points + refund).ToString();
            }
            // THE MOVED START COMES BACK FREE: a start at 1, 2 or 3 of this class moves to 0.
            string startsValue;
            if (data.TryGetValue(StartsKey, out startsValue) && !string.IsNullOrEmpty(startsValue))
            {
                List<string> starts = new List<string>();
                bool refreeStart = false;
                foreach (string item in startsValue.Split(','))
                {
                    string s = item.Trim();
                    // For class 2, "2:3,0:1" becomes "2:0,0:1". Repeated entries are dropped while
                    // rebuilding, but the starts are only written back when a start actually
                    // moved.
                    if (s == cls + ":1" || s == cls + ":2" || s == cls + ":3")
                    {
                        s = cls + ":0";
                        refreeStart = true;
                    }
                    if (s.Length > 0 && !starts.Contains(s))
                        starts.Add(s);
                }
                if (refreeStart)
                {
                    data[StartsKey] = string.Join(",", starts.ToArray());
                    string refree = cls + "_0";
                    // Adds node cls_0 to the taken nodes and to the free list, so the moved start
                    // costs nothing and a later refund pass skips it. Distinct guards against a
                    // second copy.
                    List<string> doneNodes = new List<string>(nodes) { refree };
                    if (nodes.Contains(refree))
                        doneNodes.Remove(refree);
                    data[NodesKey] = string.Join(",", doneNodes.Distinct().OrderBy(x => x).ToArray());
                    if (!doneFree.Contains(refree))
                    {
                        doneFree.Add(refree);
                        data[FreeKey] = string.Join(",", doneFree.Distinct().OrderBy(x => x).ToArray());
                    }
                }
            }
            // Writes the done marker and saves on every call, even when nothing changed.
            data[doneKey] = doneValue;
            SavePlayer(player);
            if (changed)
            {
                // Class 0 is named Mage, 1 Ranger and any other value Warrior. The on-screen
                // message goes only to the local player, and its wording depends on lanes.
                string which = cls == 0 ? "Mage" : (cls == 1 ? "Ranger" : "Warrior");
                BrareViaPlugin.Log.LogInfo("EternalSkillTree: the " + which + " tree was rebuilt; "
                    + refunded + " nodes were given back (" + refund + " skill points).");
                if (player == Player.m_localPlayer)
                    player.Message(MessageHud.MessageType.Center, lanes
                        ? "The " + which + " tree was rebuilt (one ability on the first node of each path): your " + which
                            + " nodes were refunded (" + refund + " points)."
                        : "The " + which + "'s side nodes and hub were removed from the tree: they were refunded (" + refund + " points).");
            }
        }

        // Path of Valheiman's character level, or -1 when it is not known.
        internal static int PovCharacterLevel()
        {
            // Binds lazily on first use. A null value, which the bound reader turns into -1, comes
            // out as 0 because of the Max. Only a missing binding or an exception gives -1.
            if (!PovBridge.Present)
                return -1;
            if (_povCharLevel == null)
                TryBindPovLevel();
            if (_povCharLevel == null)
                return -1;
            try
            {
                return Math.Max(0, _povCharLevel());
            }
            catch
            {
                return -1;
            }
        }

        // Path of Valheiman's boolean setting about vanilla progress, searched for at most every few seconds
        // until it is found.
        private static bool? PovDisableVanillaFromConfig()
        {
            try
            {
                // Searches only while nothing is bound and the next search time has passed, which
                // moves forward by Jit.Of(5f) each time. Once found, the entry is kept and its
                // current value is read on every call.
                if (_povDisableVanilla == null && Time.unscaledTime >= _nextPovConfigSearch)
                {
                    _nextPovConfigSearch = Time.unscaledTime + Jit.Of(5f);
                    PluginInfo info;
                    if (Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out info) && info.Instance != null)
                        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in info.Instance.Config)
                        {
                            string key = entry.Key.Key ?? "";
                            // The key must belong to a bool setting, contain "vanilla" and also
                            // contain "disable" or "progress", ignoring case. The first match in
                            // enumeration order is kept. "Disable vanilla skills" matches;
                            // "Vanilla XP" does not.
                            if (entry.Value.SettingType != typeof(bool) || key.IndexOf("vanilla", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            if (key.IndexOf("disable", StringComparison.OrdinalIgnoreCase) < 0
                                && key.IndexOf("progress", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            _povDisableVanilla = entry.Value;
                            BrareViaPlugin.Log.LogInfo("EternalSkillTree: reading Path of Valheiman's ["
                                + entry.Key.Section + "] " + key + " to know whether vanilla skills are disabled.");
                            break;
                        }
                }
                return _povDisableVanilla == null ? (bool?)null : (bool)_povDisableVanilla.BoxedValue;
            }
            catch
            {
                return null;
            }
        }

        // Whether Path of Valheiman freezes vanilla skills: its SkillFreeze.Frozen when that resolves,
        // otherwise its vanilla setting.
        internal static bool PovVanillaSkillsDisabled()
        {
            if (!PovBridge.Present)
                return false;
            try
            {
                // Binding is retried on every call until it succeeds. Delegate.CreateDelegate
                // without a target needs a static getter; if binding or the call throws, the catch
                // answers false.
                if (_povSkillFrozen == null)
                {
                    Type freeze = PovTreeLookup.HasFeature("skills.exempt")
                        ? AccessTools.TypeByName("Valheiman.Api.SkillFreeze") : null;
                    MethodInfo frozen = freeze == null ? null
                        : AccessTools.PropertyGetter(freeze, "Frozen") ?? AccessTools.Method(freeze, "get_Frozen");
                    if (frozen != null)
                        _povSkillFrozen = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), frozen);
                }
                // Falls back to the config search, which answers false until a matching setting is
                // found.
                return _povSkillFrozen != null ? _povSkillFrozen() : (PovDisableVanillaFromConfig() ?? false);
            }
            catch
            {
                return false;
            }
        }


        // The earned level, exactly as the XP curve and every display see it.
        internal static int NormalLevel(Player player)
        {
            // A null player reads 0. Otherwise the level is at least 1, because LevelProgress
            // starts there.
            if (player == null)
                return 0;
            int level;
            float into;
            float need;
            LevelProgress(Exp(player), out level, out into, out need);
            return level;
        }

        internal static int BonusPoints(Player player) => 0;

        /// <summary>
        /// Level 5 with 2 points per level gives 10. A negative setting gives 0, and without the
        /// config each level is worth 1 point.
        /// </summary>
        private static int PointsFor(int level) =>
            Math.Max(0, level) * (PointsPerEternalLevel != null ? Math.Max(0, PointsPerEternalLevel.Value) : 1);

        internal static int EarnedPoints(Player player) =>
            PointsFor(NormalLevel(player));

        private static int ReadPlayerLevel(Player player, out string source)
        {
            // Only the source label depends on the gate; the level returned is the same either
            // way.
            source = ExpOpen()
                ? "Eternal experience"
                : "Eternal experience (no new experience until Path of Valheiman's maximum level)";
            return NormalLevel(player);
        }

        // Whether a taken Path of Valheiman node already gives the feature. Answers are cached for five seconds.
        internal static bool PovTaken(string feature)
        {
            if (!PovBridge.Present)
                return false;
            float now = Time.unscaledTime;
            // Clears the whole cache at once when more than five seconds have passed, rather than
            // expiring entries one by one.
            if (now - _povTakenAt > 5f)
            {
                _povTaken.Clear();
                _povTakenAt = now;
            }
            bool taken;
            if (_povTaken.TryGetValue(feature, out taken))
                return taken;
            // Each feature maps to phrases handed to PovTreeLookup.TakenNodeWith. An unknown
            // feature is cached as false.
            switch (feature)
            {
                case "dual":
                    taken = PovTreeLookup.TakenNodeWith(new[] { "free pair", "dual wield" });
                    break;
                case "arrows":
                    taken = PovTreeLookup.TakenNodeWith(new[] { "additional arrow", "extra arrow", "multishot", "multiple arrows" });
                    break;
                case "minions":
                    taken = PovTreeLookup.TakenNodeWith(new[] { "skeleton", "thrall" });
                    break;
                case "taming":
                    taken = PovTreeLookup.TakenNodeWith(new[] { "tame", "taming" });
                    break;
                default:
                    taken = false;
                    break;
            }
            _povTaken[feature] = taken;
            return taken;
        }

        // Does Path of Valheiman cover what THIS archetype's identity node would give? Asked where an identity is granted.
        internal static bool PovCoversFor(int cls)
        {
            // Class 1 checks arrows and class 0 checks minions or taming. Every other value, 2
            // included, checks dual.
            switch (cls)
            {
                case 1: return PovTaken("arrows");
                case 0: return PovTaken("minions") || PovTaken("taming");
                default: return PovTaken("dual");
            }
        }

        // ------------------------------------------------------------- Dual wield
        // Dual wield: a second hand at half damage, gated on Path of Valheiman NOT covering the pair.
        private static void AddOffhandDamage(Player local, HitData hit, ref HitData.DamageTypes damage)
        {
            // Adds damage only for the local player, with one-handed weapons in both hands, on a
            // sword, axe, club or knife hit. Hits with any other skill leave the damage unchanged.
            if (PovTaken("dual"))
                return;
            if (!DualWieldActive(local))
                return;
            ItemDrop.ItemData offhand = HandItem(local, LeftItemField);
            ItemDrop.ItemData mainhand = HandItem(local, RightItemField);
            if (!IsOneHandedWeapon(offhand) || !IsOneHandedWeapon(mainhand))
                return;
            Skills.SkillType skill = hit.m_skill;
            if (skill != Skills.SkillType.Swords && skill != Skills.SkillType.Axes
                && skill != Skills.SkillType.Clubs && skill != Skills.SkillType.Knives)
                return;
            // Builds the offhand's damage at its quality and halves it. A slash of 20 with 6 per
            // level at quality 3 gives 20 + 12 = 32, and 16 is added to the hit.
            HitData.DamageTypes copy = offhand.m_shared.m_damages;
            if (offhand.m_quality > 1)
                copy.Add(offhand.m_shared.m_damagesPerLevel, offhand.m_quality - 1);
            copy.Modify(0.5f);
            damage.Add(copy, 1);
        }

        /// <summary>
        /// Also gates the equip path below, so other players and creatures always get vanilla
        /// equipping.
        /// </summary>
        private static bool DualWieldActive(Player player) =>
            player != null && player == Player.m_localPlayer;

        private static bool IsOneHandedWeapon(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        private static ItemDrop.ItemData HandItem(Player player, FieldInfo field)
        {
            // Reads a hand slot through reflection. A missing field reads as an empty hand.
            return field == null ? null : field.GetValue(player) as ItemDrop.ItemData;
        }

        // ------------------------------------------------------ One-hand + shield grip
        private static bool OneHandGripActive(Player player)
        {
            return player != null && player == Player.m_localPlayer;
        }

        // TWO-HANDED MELEE: SWORD, POLEARM, AXE OR CLUB.
        private static bool IsTwoHandedMelee(ItemDrop.ItemData item)
        {
            // Only TwoHandedWeapon items count. Among them, every skill other than swords, axes,
            // clubs and polearms returns false.
            if (item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                return false;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                    return true;
                default:
                    return false;
            }
        }

        // The skill of a two-handed melee weapon held with a shield, as 0..1; -1 when the grip is not in use.
        private static float OneHandedGripSkill(Player player)
        {
            if (!OneHandGripActive(player))
                return -1f;
            ItemDrop.ItemData weapon = HandItem(player, RightItemField);
            if (!IsTwoHandedMelee(weapon) || !IsShield(HandItem(player, LeftItemField)))
                return -1f;
            // The skill is divided by 100 and clamped, so 50 gives 0.5 and anything above 100
            // gives 1.
            return Mathf.Clamp01(player.GetSkillLevel(weapon.m_shared.m_skillType) / 100f);
        }

        // The grip starts at 60% damage and 75% speed and reaches full damage and speed at skill 100.
        private static float OneHandedGripDamage(float skill) => Mathf.Lerp(0.6f, 1f, skill);

        /// <summary>
        /// At skill 0.5, damage is Lerp(0.6, 1, 0.5) = 0.8 and speed is Lerp(0.75, 1, 0.5) = 0.875.
        /// </summary>
        private static float OneHandedGripSpeed(float skill) => Mathf.Lerp(0.75f, 1f, skill);

        // ================================================================= DUAL-WIELD EQUIP
        // A shield equipped while a two-handed melee weapon is in the right hand goes to the left hand. A
        // two-handed melee weapon equipped over a shield remembers the shield so the postfix can put it back.
        private static bool EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, out ItemDrop.ItemData __state)
        {
            __state = null;
            try
            {
                Player self = __instance as Player;
                // Acts only for the local player, for an item not already worn, and when both hand
                // fields resolved.
                if (self != null && item != null && LeftItemField != null && RightItemField != null && OneHandGripActive(self) && !self.IsItemEquiped(item))
                {
                    ItemDrop.ItemData main = HandItem(self, RightItemField);
                    ItemDrop.ItemData off = HandItem(self, LeftItemField);
                    if (IsShield(item) && IsTwoHandedMelee(main))
                    {
                        // Unequips whatever else sits in the left hand before the shield takes it.
                        // Returning false with __result true skips the original equip, and
                        // DualWieldEquip is not reached on this path.
                        if (off != null && off != item)
                            self.UnequipItem(off, false);
                        PutInLeftHand(self, item);
                        __result = true;
                        return false;
                    }
                    // Records the shield without stopping the equip. DualWieldEquip still runs and
                    // lets the original equip go ahead for a two-handed item.
                    if (IsTwoHandedMelee(item) && IsShield(off))
                        __state = off;
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("EternalSkillTree one-hand grip equip skipped: " + e.Message);
            }
            // Also reached after a caught exception, so dual wield still gets its turn when the
            // grip check fails.
            return DualWieldEquip(__instance, item, ref __result);
        }
        private static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, ItemDrop.ItemData __state)
        {
            try
            {
                Player self = __instance as Player;
                if (DebugAnimations != null && DebugAnimations.Value
                    && self != null && self == Player.m_localPlayer && __result)
                    DumpItem("equipped", item);
                // Put the remembered shield back once the two-handed weapon is in the right hand and the left
                // hand is empty.
                if (self == null || __state == null || !__result
                    || HandItem(self, RightItemField) != item
                    || HandItem(self, LeftItemField) != null)
                    return;
                // __state is only set after EquipPrefix checked both hand fields, so the
                // reflective write here has a field to use.
                PutInLeftHand(self, __state);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("EternalSkillTree one-hand grip restore skipped: " + e.Message);
            }
        }

        private static bool IsShield(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        // Writes the left-hand item directly, then refreshes the equipment the way vanilla equip does.
        private static void PutInLeftHand(Player player, ItemDrop.ItemData item)
        {
            // Sets the equipped flag itself, because the hand slot is written directly instead of
            // going through the item's equip call.
            LeftItemField.SetValue(player, item);
            item.m_equipped = true;
            Invoke(player, "SetupEquipment");
            Invoke(player, "UpdateEquipmentStatusEffects");
        }

        private static bool DualWieldEquip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Returning true lets the original equip run. Every case this rule does not handle
                // returns true, including a broken item with durability at or below 0.
                if (PovTaken("dual"))
                    return true;
                Player self = __instance as Player;
                if (self == null || item == null || !DualWieldActive(self) || !IsOneHandedWeapon(item))
                    return true;
                if (self.IsItemEquiped(item))
                    return true;
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                    return true;
                if (LeftItemField == null || RightItemField == null)
                    return true;
                // The pair rule: any two one-handed weapons, while the offhand is empty.
                ItemDrop.ItemData mainhand = HandItem(self, RightItemField);
                ItemDrop.ItemData offhand = HandItem(self, LeftItemField);
                // Needs a one-handed weapon in the right hand and an empty left hand. A sword in
                // the right hand plus an incoming axe puts the axe in the left hand.
                if (!IsOneHandedWeapon(mainhand) || offhand != null)
                    return true;
                // With a staff in the right hand and a non-staff coming in, the staff moves to the left hand
                // and the new weapon takes the right.
                if (IsStaff(mainhand) && !IsStaff(item))
                {
                    // The staff is already equipped, so only the incoming item's flag is set.
                    // Returning false with __result true skips the original equip.
                    LeftItemField.SetValue(self, mainhand);
                    RightItemField.SetValue(self, item);
                    item.m_equipped = true;
                    Invoke(self, "SetupEquipment");
                    Invoke(self, "UpdateEquipmentStatusEffects");
                    __result = true;
                    return false;
                }
                LeftItemField.SetValue(self, item);
                item.m_equipped = true;
                // SAME ORDER AS VANILLA (Humanoid.EquipItem): SetupEquipment first, then the status effects.
                Invoke(self, "SetupEquipment");
                Invoke(self, "UpdateEquipmentStatusEffects");
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("EternalSkillTree dual wield equip skipped: " + e.Message);
                // Any failure falls back to the original equip, with the reason logged at debug
                // level.
                return true;
            }
        }

        private static void Invoke(Player player, string method)
        {
            // Looks the method up on Humanoid by name on every call. A missing method, or one with
            // parameters, is skipped without a call. Exceptions thrown by the call reach the
            // callers' catch blocks.
            MethodInfo call = AccessTools.Method(typeof(Humanoid), method);
            if (call != null && call.GetParameters().Length == 0)
                call.Invoke(player, null);
        }
    }
}
