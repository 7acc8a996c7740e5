using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The boss comes back as your Arch Nemesis. A boss you kill (at its altar or as
    // the Arch Nemesis) is queued to be reborn near you, where it hunts you, with
    // more health each rebirth. Killing its echo does not count.
    //   * Rebirths are taken in turn, never closer than [Factions] ArchDelayDays apart:
    //     a boss you kill goes to the back of the line.
    //   * After [Factions] KillsToEnd kills it ends and is not queued again.
    //   * The first time a character is in a world, every boss that world already
    //     has beaten (and that is not ended) is lined up in boss order: the first is
    //     due at once if nothing else is waiting, each next one DelayDays later.
    //
    // Promoted to Eternal Nemesis (EternalNemesisSystem), so it carries mutators
    // and the Nemesis health/damage.
    //
    // Hunting only in the wilderness. Indoors, at your base or within
    // [Factions] BaseSafeDistance metres of it, it is not reborn, and one already
    // hunting you stops until you leave. It is not killed and comes back to the
    // hunt the moment you are out.
    //
    // One at a time. If one is already alive, the next waits until it is dead or
    // gone. One that is gone without being killed is queued again a minute later.
    //
    // If a reborn boss is not killed within [Factions] TrophyDays, it takes its
    // trophy off its stone in the Start Temple.
    internal static class ArchNemesis
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> DelayDays;
        internal static ConfigEntry<int> TrophyDays;
        internal static ConfigEntry<int> KillsToEnd;
        internal static ConfigEntry<float> GrowthPerRebirth;
        internal static ConfigEntry<float> SpawnDistance;
        internal static ConfigEntry<float> BaseSafeDistance;

        /// <summary>
        /// Boss prefab → due time, in ZNet seconds.
        /// </summary>
        private static readonly Dictionary<string, double> _due = new Dictionary<string, double>();
        private const string Pending = "eternal_arch_due";
        private const string CountKey = "eternal_arch_n_";
        private const string KillKey = "eternal_arch_k_";
        private const string Tag = "ed_arch";
        /// <summary>
        /// Instance IDs of boss deaths already counted.
        /// </summary>
        private static readonly HashSet<int> _paid = new HashSet<int>();
        private static Character _cur;
        private static string _curPrefab;
        /// <summary>
        /// The Time.time value at which Tick may run next.
        /// </summary>
        private static float _next;
        private static bool _loaded;
        private static Player _owner;
        private const string SeedKey = "eternal_arch_seeded_";
        private static string _seededFor;
        /// <summary>
        /// Each entry is {global defeat key, boss prefab}, in boss order. Seeding and the status
        /// lines go through bosses in this order.
        /// </summary>
        private static readonly string[][] Order =
        {
            new[] { "defeated_eikthyr",  "Eikthyr" },
            new[] { "defeated_gdking",   "gd_king" },
            new[] { "defeated_bonemass", "Bonemass" },
            new[] { "defeated_dragon",   "Dragon" },
            new[] { "defeated_goblinking","GoblinKing" },
            new[] { "defeated_queen",    "SeekerQueen" },
            new[] { "defeated_fader",    "Fader" }
        };
        private static readonly Dictionary<string, double> _trophyDue = new Dictionary<string, double>();
        private static readonly HashSet<string> _trophyTake = new HashSet<string>();
        private const string TrophyDue = "eternal_arch_trophy_due";
        private const string TrophyTake = "eternal_arch_trophy_take";
        private static bool _trophyLoaded;
        private static Player _trophyOwner;
        /// <summary>
        /// The Time.time value at which the temple stands may next be searched.
        /// </summary>
        private static float _trophyLook;
        private static Type _bossStone;
        // The trophy each boss hangs on its stone in the Start Temple.
        private static readonly Dictionary<string, string> Trophy = new Dictionary<string, string>
        {
            { "Eikthyr", "TrophyEikthyr" }, { "gd_king", "TrophyTheElder" },
            { "Bonemass", "TrophyBonemass" }, { "Dragon", "TrophyDragonQueen" },
            { "GoblinKing", "TrophyGoblinKing" }, { "SeekerQueen", "TrophySeekerQueen" },
            { "Fader", "TrophyFader" }
        };

        internal static Character Current
        {
            // A dead boss reads as null here, even while _cur still holds it.
            get { return _cur != null && !_cur.IsDead() ? _cur : null; }
        }

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Factions", "ArchEnabled", true,
                EternalLocalization.ConfigText("A boss you kill, or its echo, is reborn as an Arch Nemesis that hunts you where you are, stronger each time. It never stops, even after you are king."));
            TrophyDays = cfg.Bind("Factions", "TrophyDays", 10,
                new ConfigDescription(EternalLocalization.ConfigText("In-game days you have to kill a reborn boss. If you do not, it takes its trophy off its stone in the Start Temple (you hang a new one after killing it). 0 = it never takes the trophy."),
                    new AcceptableValueRange<int>(0, 1000)));
            DelayDays = cfg.Bind("Factions", "ArchDelayDays", 90,
                new ConfigDescription(EternalLocalization.ConfigText("In-game days between one boss's rebirth and the next. Rebirths are taken in turn, never closer than this: a boss you kill goes to the back of the line (so no two arrive together), and the first world boss comes again after the last one has had its turn."),
                    new AcceptableValueRange<int>(0, 1000)));
            KillsToEnd = cfg.Bind("Factions", "KillsToEnd", 5,
                new ConfigDescription(EternalLocalization.ConfigText("How many times you must kill a boss (at its altar or as the Arch Nemesis) to end it as your Arch Nemesis. After that it does not come back on its own. Killing its echo does not count."),
                    new AcceptableValueRange<int>(1, 100)));
            GrowthPerRebirth = cfg.Bind("Factions", "GrowthPerRebirth", 0.25f,
                new ConfigDescription(EternalLocalization.ConfigText("How much more health each rebirth has (0.25 = 25% more each time)."),
                    new AcceptableValueRange<float>(0f, 5f)));
            BaseSafeDistance = cfg.Bind("Factions", "BaseSafeDistance", 200f,
                new ConfigDescription(EternalLocalization.ConfigText("The Arch Nemesis hunts you only in the wilderness. It is not reborn while you are at your base or within this many metres of its edge, and one already hunting you stops until you leave. 0 turns this off."),
                    new AcceptableValueRange<float>(0f, 600f)));
            SpawnDistance = cfg.Bind("Factions", "SpawnDistance", 45f,
                new ConfigDescription(EternalLocalization.ConfigText("How far from you (metres) a reborn boss appears."),
                    new AcceptableValueRange<float>(20f, 120f)));
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Every declared overload named RPC_Damage is patched.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(Character)))
                    if (m.Name == "RPC_Damage")
                        HarmonyExtensions.SafePatch(h, m, null, new HarmonyMethod(typeof(ArchNemesis), "DamagePost"), null, null);
                var hover = AccessTools.Method(typeof(Character), "GetHoverName");
                // HoverPost rewrites a ref string __result, so it is only attached when the method
                // returns a string.
                if (hover != null && hover.ReturnType == typeof(string))
                    HarmonyExtensions.SafePatch(h, hover, null, new HarmonyMethod(typeof(ArchNemesis), "HoverPost"), null, null);
                var initTerminal = AccessTools.Method(typeof(Terminal), "InitTerminal");
                if (initTerminal != null)
                    HarmonyExtensions.SafePatch(h, initTerminal, null, new HarmonyMethod(typeof(ArchNemesis), "TerminalPostfix"), null, null);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ArchNemesis patch failed: " + e.Message); }
        }

        // "Arch Nemesis Eikthyr" on its own name, so you can tell it from the others.
        private static void HoverPost(Character __instance, ref string __result)
        {
            try
            {
                // The boss-key check comes first, so ordinary creatures never reach the ZDO
                // lookup.
                if (!string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey) && IsArch(__instance))
                    __result = "Arch Nemesis " + __result;
            }
            catch { }
        }

        // True if this character was spawned as an Arch Nemesis.
        internal static bool IsArch(Character c)
        {
            try
            {
                var zn = c.GetComponent<ZNetView>();
                // Tag is the flag Spawn writes on the ZDO. If the view is missing or invalid, the
                // character does not count as an Arch Nemesis.
                return zn != null && zn.IsValid() && zn.GetZDO().GetBool(Tag);
            }
            catch { return false; }
        }

        // Console: "eternal_arch" lists what the Arch Nemesis queue is waiting for.
        private static void TerminalPostfix()
        {
            try
            {
                new Terminal.ConsoleCommand("eternal_arch", "Eternal: the next Arch Nemesis, the queue, and the trophy deadlines.", delegate(Terminal.ConsoleEventArgs args)
                {
                    foreach (string l in StatusLines()) args.Context.AddString(l);
                }, false, false, false, false, false, false, null, false, false, false);
            }
            catch { }
        }

        // "When" as text, in game days and roughly real hours to match.
        private static string When(double due)
        {
            // Example with 1800 s days and a due time 3600 s away: "in 2 in-game days (about 1 h
            // of play)".
            double due_in = (due - Now()) / DaySeconds();
            double wall = (due - Now()) / 3600.0;
            // A time already passed also shows as "due now".
            if (due_in <= 0) return "due now";
            return "in " + due_in.ToString("0.#", CultureInfo.InvariantCulture)
                + " in-game days (about " + wall.ToString("0.#", CultureInfo.InvariantCulture) + " h of play)";
        }

        // What the queue is waiting for, one line per entry, for the console.
        private static List<string> StatusLines()
        {
            var l = new List<string>();
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
            {
                l.Add("Arch Nemesis: no player is loaded yet.");
                return l;
            }
            Load(p);
            TrophyLoad(p);
            string world = ""; try { world = ZNet.instance.GetWorldName(); } catch { }
            bool seeded = p.m_customData != null && p.m_customData.ContainsKey(SeedKey + world);
            l.Add("Arch Nemesis: " + (Enabled != null && Enabled.Value ? "on" : "OFF ([Factions] ArchEnabled)")
                + "; world '" + world + "'; lining-up for this character " + (seeded ? "already done" : "not done yet")
                + "; " + (p.InInterior() ? "you are indoors (nothing spawns)" : "you are outdoors") + ".");

            ZoneSystem zs = ZoneSystem.instance;
            var down = new List<string>();
            if (zs != null)
                foreach (string[] o in Order)
                    if (zs.GetGlobalKey(o[0])) down.Add(o[1]);
            l.Add("Bosses the game reports as beaten: " + (down.Count > 0 ? string.Join(", ", down.ToArray()) : "none")
                + (BiomeLock.On ? " (biome lock is ON: these are your private keys)" : "") + ".");

            if (_cur != null && !_cur.IsDead())
                l.Add("Active now: " + BossName(_curPrefab ?? "") + " (alive).");
            else
                l.Add("Active now: none.");

            if (_due.Count == 0)
                l.Add("Queue: empty. No boss is waiting to be reborn" + (seeded ? " (the lining-up already ran; a boss is queued when you kill it)." : "."));
            else
            {
                // A sorted copy, earliest first. _due itself has no order.
                var rows = new List<KeyValuePair<string, double>>(_due);
                rows.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b) { return a.Value.CompareTo(b.Value); });
                l.Add("NEXT: " + BossName(rows[0].Key) + " " + When(rows[0].Value) + ".");
                for (int i = 1; i < rows.Count; i++)
                    l.Add("  then " + BossName(rows[i].Key) + " " + When(rows[i].Value) + ".");
            }
            foreach (var d in _trophyDue)
                l.Add("Trophy deadline: " + BossName(d.Key) + " " + When(d.Value) + " (kill it before then).");
            foreach (string t in _trophyTake)
                l.Add("Trophy to be taken: " + BossName(t) + " (when you are near the Start Temple).");
            var kills = new List<string>();
            foreach (string[] o in Order)
            {
                int n = Kills(p, o[1]);
                if (n > 0) kills.Add(BossName(o[1]) + " " + n + "/" + KillsToEnd.Value);
            }
            if (kills.Count > 0) l.Add("Kills toward ending each: " + string.Join(", ", kills.ToArray()) + ".");
            return l;
        }

        // The in-game day length (seconds of play per day).
        private static double DaySeconds()
        {
            try
            {
                if (EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0) return EnvMan.instance.m_dayLengthSec;
            }
            catch { }
            // Used when EnvMan is missing or reports a day length of zero or less.
            return 1800.0;
        }

        /// <summary>
        /// This is 0 before the network is up, so due times compared against it are all in the
        /// future.
        /// </summary>
        private static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; }

        private static void Load(Player p)
        {
            // The data is cached for one Player object and reread when the local player changes.
            // Saved as "prefab=seconds;…". A part without exactly one '=' or with an unparsable
            // number is dropped.
            if (_loaded && _owner == p) return;
            _loaded = true;
            _owner = p;
            _due.Clear();
            string s;
            if (p.m_customData == null || !p.m_customData.TryGetValue(Pending, out s) || string.IsNullOrEmpty(s)) return;
            foreach (string part in s.Split(';'))
            {
                var kv = part.Split('=');
                double v;
                if (kv.Length == 2 && double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    _due[kv[0]] = v;
            }
        }

        private static void Save(Player p)
        {
            if (p.m_customData == null) return;
            var parts = new List<string>();
            // Invariant culture keeps Save and Load readable in any locale. "0.#" stores the time
            // rounded to a tenth of a second.
            foreach (var kv in _due) parts.Add(kv.Key + "=" + kv.Value.ToString("0.#", CultureInfo.InvariantCulture));
            p.m_customData[Pending] = string.Join(";", parts.ToArray());
        }

        // The next rebirth slot: one rebirth interval after the latest one already
        // queued (or after now, if the queue is empty). Bosses do not come together.
        private static double NextSlot(string except)
        {
            double last = Now();
            foreach (var kv in _due)
                if (kv.Key != except && kv.Value > last) last = kv.Value;
            return last + DelayDays.Value * DaySeconds();
        }

        // Once per character and world: every boss this world already has down and
        // that is not yet ended is lined up to be reborn in boss order. The first is
        // due at once if nothing else is waiting; each next one DelayDays along, so
        // bosses already down arrive staggered rather than together.
        private static void SeedWorld(Player p)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || p.m_customData == null || ZNet.instance == null) return;
            string world = "";
            try { world = ZNet.instance.GetWorldName(); } catch { }
            string key = SeedKey + world;
            // The in-memory check skips the customData lookup on every 5 s tick. The key is
            // written before seeding, so the lining-up runs once per character and world even when
            // it finds nothing.
            if (_seededFor == key) return;
            _seededFor = key;
            if (p.m_customData.ContainsKey(key)) return;
            p.m_customData[key] = "1";
            double gap = DelayDays.Value * DaySeconds();
            // bosses already queued keep their order, spread at least DelayDays apart
            var rows = new List<KeyValuePair<string, double>>(_due);
            rows.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b) { return a.Value.CompareTo(b.Value); });
            // The sentinel lets the first, earliest entry keep its time. Each later entry is
            // pushed to at least gap after the one before it. With a gap of 162000, slots 100 and
            // 200 become 100 and 162100.
            double prevp = double.MinValue;
            foreach (var kv in rows)
            {
                double t = kv.Value;
                if (prevp > double.MinValue && t < prevp + gap) t = prevp + gap;
                _due[kv.Key] = t;
                prevp = t;
            }

            // the world's beaten bosses not yet queued (the first due at once if none are pending yet)
            double now = Now();
            double last = now;
            // This is taken before any fresh bosses are added, so it only says whether something
            // was already waiting.
            bool anypending = _due.Count > 0;
            foreach (var kv in _due) if (kv.Value > last) last = kv.Value;
            var fresh = new List<string>();
            foreach (string[] o in Order)
                if (zs.GetGlobalKey(o[0]) && !_due.ContainsKey(o[1]) && Kills(p, o[1]) < KillsToEnd.Value)
                    fresh.Add(o[1]);

            int staggered = 0;
            foreach (string prefab in fresh)
            {
                // Example with an empty queue and three beaten bosses: they become due at now,
                // now+gap and now+2·gap. If anything was already queued, the first fresh boss
                // comes gap after the latest one.
                if (staggered == 0 && !anypending)
                    last = now; // nothing else queued: the first target is due at once
                else
                    last += gap;
                _due[prefab] = last;
                staggered++;
            }
            Save(p);
            if (staggered > 0)
                BrareViaPlugin.Log.LogInfo("ArchNemesis: " + staggered
                    + " boss(es) this world already has down are lined up to be reborn, " + DelayDays.Value
                    + " days apart: the first world boss first (due today), then onward in boss order.");
        }

        // How many times this character has killed this boss.
        private static int Kills(Player p, string prefab)
        {
            string s;
            int n;
            // A missing or unparsable count reads as 0.
            return p.m_customData != null && p.m_customData.TryGetValue(KillKey + prefab, out s) && int.TryParse(s, out n) ? n : 0;
        }

        private static int Rebirths(Player p, string prefab)
        {
            string s;
            int n;
            return p.m_customData != null && p.m_customData.TryGetValue(CountKey + prefab, out s) && int.TryParse(s, out n) ? n : 0;
        }

        // Read the trophy deadlines and the trophies waiting to be taken (this character).
        private static void TrophyLoad(Player p)
        {
            // This cache and its flags are kept apart from Load's, so each of the two can be read
            // on its own.
            if (_trophyLoaded && _trophyOwner == p) return;
            _trophyLoaded = true;
            _trophyOwner = p;
            _trophyDue.Clear();
            _trophyTake.Clear();
            string s;
            if (p.m_customData != null && p.m_customData.TryGetValue(TrophyDue, out s) && !string.IsNullOrEmpty(s))
                foreach (string part in s.Split(';'))
                {
                    var kv = part.Split('=');
                    double v;
                    if (kv.Length == 2 && double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        _trophyDue[kv[0]] = v;
                }
            if (p.m_customData != null && p.m_customData.TryGetValue(TrophyTake, out s) && !string.IsNullOrEmpty(s))
                foreach (string part in s.Split(';')) if (part.Length > 0) _trophyTake.Add(part);
        }

        private static void TrophySave(Player p)
        {
            if (p.m_customData == null) return;
            var parts = new List<string>();
            foreach (var kv in _trophyDue) parts.Add(kv.Key + "=" + kv.Value.ToString("0.#", CultureInfo.InvariantCulture));
            p.m_customData[TrophyDue] = string.Join(";", parts.ToArray());
            p.m_customData[TrophyTake] = string.Join(";", new List<string>(_trophyTake).ToArray());
        }

        // Every few seconds: a boss not killed by its deadline is marked to lose its
        // trophy at the Start Temple, and a lost trophy is taken off once its stone
        // is loaded.
        private static void TrophyTick(Player p)
        {
            if (TrophyDays == null) return;
            TrophyLoad(p);
            double now = Now();
            bool changed = false;
            // The loop walks a copy, because entries are removed from _trophyDue inside it.
            foreach (var kv in new List<KeyValuePair<string, double>>(_trophyDue))
                if (kv.Value <= now)
                {
                    _trophyDue.Remove(kv.Key);
                    _trophyTake.Add(kv.Key);
                    changed = true;
                    p.Message(MessageHud.MessageType.Center,
                        BossName(kv.Key) + EternalLocalization.T("nemesis.trophy_taken", " was not killed in time. It takes its trophy from your temple."));
                }
            if (_trophyTake.Count > 0 && Time.time >= _trophyLook)
            {
                // Scanning every ItemStand in the scene is limited to once every 15 s while
                // something is waiting to be taken.
                _trophyLook = Time.time + 15f;
                foreach (string prefab in new List<string>(_trophyTake))
                    if (TakeTrophy(prefab))
                    {
                        _trophyTake.Remove(prefab);
                        changed = true;
                        p.Message(MessageHud.MessageType.Center,
                            BossName(prefab) + EternalLocalization.T("nemesis.trophy_taken_now", " has taken its trophy from the temple."));
                    }
            }
            if (changed)
            {
                TrophySave(p);
                Save(p);
            }
        }

        // The boss's own display name.
        private static string BossName(string prefab)
        {
            try
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                var c = go != null ? go.GetComponent<Character>() : null;
                if (c != null) return Localization.instance.Localize(c.m_name);
            }
            catch { }
            return prefab;
        }

        // Take the boss's trophy off its stone (a world object), only once it is
        // loaded. Returns false to keep trying.
        private static bool TakeTrophy(string bossPrefab)
        {
            try
            {
                string item;
                // A boss with no known trophy returns true, so it drops off the list instead of
                // being retried forever.
                if (!Trophy.TryGetValue(bossPrefab, out item)) return true;
                if (_bossStone == null) _bossStone = AccessTools.TypeByName("BossStone");
                foreach (var stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
                {
                    if (stand == null) continue;
                    // If the BossStone type cannot be found, any stand holding the trophy
                    // qualifies.
                    if (_bossStone != null && stand.GetComponentInParent(_bossStone) == null) continue; // not a boss stone
                    var znv = stand.GetComponentInParent<ZNetView>();
                    if (znv == null || !znv.IsValid()) continue;
                    var zdo = znv.GetZDO();
                    if (zdo == null) continue;
                    if (zdo.GetString("item", "") != item) continue;
                    // Ownership is claimed first so that this client's write to the stand's ZDO is
                    // the one kept.
                    znv.ClaimOwnership();
                    zdo.Set("item", "");
                    // This only refreshes what the stand shows. The ZDO already holds the empty
                    // item, so a failure here is ignored.
                    try { AccessTools.Method(typeof(ItemStand), "UpdateVisual")?.Invoke(stand, null); } catch { }
                    BrareViaPlugin.Log.LogInfo("ArchNemesis: " + bossPrefab + " took " + item + " from its stone in the temple.");
                    // Only the first matching stand is emptied.
                    return true;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("ArchNemesis trophy: " + e.Message); }
            // False means no matching stand is loaded yet. TrophyTick tries again 15 s later.
            return false;
        }

        // A boss killed by you, at its altar or as the Arch Nemesis.
        private static void DamagePost(Character __instance, object[] __args)
        {
            if (Enabled == null || !Enabled.Value) return;
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance == null || !__instance.IsDead()
                    || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey)) return;
                HitData hit = null;
                // The HitData is found by type among the arguments, so the same postfix serves
                // every RPC_Damage overload.
                foreach (var a in __args) { hit = a as HitData; if (hit != null) break; }
                // Only a death caused by the local player counts.
                if (hit == null || hit.GetAttacker() != p) return;
                // RPC_Damage can run again on a body that is already dead. Only the first pass for
                // each instance ID counts as a kill, so one death never adds two kills or two
                // queue slots.
                if (!_paid.Add(__instance.GetInstanceID())) return;
                Load(p);
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                // _cur is cleared before the echo check so that Tick does not treat this body as a
                // boss still hunting.
                if (_cur == __instance) _cur = null;
                if (EchoBosses.IsEcho(__instance)) return; // killing an echo does not count

                TrophyLoad(p);
                // The single | is deliberate, so both sets are cleared even when the first Remove
                // succeeds. Killing the boss cancels its trophy deadline and also any trophy it
                // was already marked to take.
                if (_trophyDue.Remove(prefab) | _trophyTake.Remove(prefab)) TrophySave(p);
                int n = Kills(p, prefab) + 1;
                if (p.m_customData != null) p.m_customData[KillKey + prefab] = n.ToString();
                if (n >= KillsToEnd.Value)
                {
                    _due.Remove(prefab);
                    Save(p);
                    p.Message(MessageHud.MessageType.Center,
                        EternalLocalization.F("nemesis.ended", "You have killed it {0} times. It will not come for you again.", n));
                }
                else
                {
                    // It comes back as your Arch Nemesis, but the other bosses take their
                    // turn first: kill one and this one goes to the back of the line.
                    _due[prefab] = NextSlot(prefab);
                    Save(p);
                    p.Message(MessageHud.MessageType.Center,
                        EternalLocalization.F("nemesis.not_over", "It is not over ({0} of {1}). It will be reborn, and it will hunt you.", n, KillsToEnd.Value));
                }
            }
            catch { }
        }

        // True if you are at your base or within BaseSafeDistance metres of it.
        private static bool AtBase(Player p)
        {
            try
            {
                float r = BaseSafeDistance != null ? BaseSafeDistance.Value : 200f;
                // A radius of 0 or less turns the base check off.
                if (r <= 0f) return false;
                return EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, r) != null;
            }
            catch { return false; }
        }

        // Whether the current Arch Nemesis has stood down because you are at your base.
        private static bool _stoodDown;

        internal static void Tick()
        {
            // Tick does its work at most once every 5 s.
            if (Enabled == null || !Enabled.Value || Time.time < _next) return;
            _next = Time.time + 5f;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || ZNetScene.instance == null || ZNet.instance == null) return;
            try
            {
                Load(p);
                SeedWorld(p);
                TrophyTick(p);
                bool atBase = AtBase(p);

                if (_cur != null && !_cur.IsDead())
                {
                    // Stand down while you are at your base; hunt again the moment
                    // you are out.
                    var ai = _cur.GetComponent<BaseAI>();
                    // The AI is only told when atBase changes, which avoids re-alerting it every 5
                    // s while you stay outdoors.
                    if (ai != null && atBase != _stoodDown)
                    {
                        _stoodDown = atBase;
                        try { ai.SetHuntPlayer(!atBase); if (!atBase) ai.Alert(); } catch { }
                    }
                    return; // still alive: do not spawn another
                }
                // This is reset so that the next spawned boss starts out hunting rather than
                // inheriting a stood-down state.
                _stoodDown = false;
                // It went (killed, despawned, left): if it is not queued already,
                // queue it again a minute from now.
                if ((_cur != null || _curPrefab != null))
                {
                    // Under Unity's comparison a destroyed Character reads as null, so a despawned
                    // boss lands here and is queued 60 s from now. The ContainsKey test keeps any
                    // slot DamagePost has already set.
                    if (_cur == null && _curPrefab != null && !_due.ContainsKey(_curPrefab)
                        && Kills(p, _curPrefab) < KillsToEnd.Value)
                    {
                        _due[_curPrefab] = Now() + 60; // try again soon, for any boss
                        Save(p);
                    }
                    _cur = null;
                    _curPrefab = null;
                }
                // Indoors or at base nothing spawns, but the queue keeps its slots, so a due boss
                // arrives as soon as you are out.
                if (_due.Count == 0 || p.InInterior() || atBase) return;
                // the due boss that has waited longest
                string pick = null;
                double best = double.MaxValue;
                // Of the bosses already due, the one with the earliest time wins. Entries still in
                // the future are skipped.
                foreach (var kv in _due) if (kv.Value <= Now() && kv.Value < best) { best = kv.Value; pick = kv.Key; }
                if (pick == null) return;
                Spawn(p, pick);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ArchNemesis: " + e.Message); }
        }

        private static void Spawn(Player p, string prefabName)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            // A prefab that cannot be found is removed from the queue so it is not retried on
            // every tick.
            if (prefab == null) { _due.Remove(prefabName); Save(p); BrareViaPlugin.Log.LogWarning("ArchNemesis: no prefab " + prefabName); return; }
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            // The boss appears at a random angle on a ring SpawnDistance metres around you, 0.5 m
            // above the ground there.
            var off = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * SpawnDistance.Value;
            var pos = p.transform.position + off;
            pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) + 0.5f : p.transform.position.y;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var znv = go.GetComponent<ZNetView>();
            // The flag is set first, so IsArch and the hover name see it from the start.
            if (znv != null && znv.IsValid()) znv.GetZDO().Set(Tag, true);
            var ch = go.GetComponent<Character>();
            // The rebirth count rises even when the object has no Character.
            int rebirth = Rebirths(p, prefabName) + 1;
            if (p.m_customData != null) p.m_customData[CountKey + prefabName] = rebirth.ToString();
            if (ch != null)
            {
                try
                {
                    // Growth is linear in the rebirth number. With 0.25 the first rebirth has
                    // 1.25× its max health and the third 1.75×. This happens before promotion,
                    // which may change it further.
                    float mult = 1f + GrowthPerRebirth.Value * rebirth;
                    ch.SetMaxHealth(ch.GetMaxHealth() * mult);
                    ch.SetHealth(ch.GetMaxHealth());
                }
                catch { }
                // Promote to an Eternal Nemesis, so it carries mutators and the
                // Nemesis health/damage.
                try { var m = EternalNemesisSystem.NemesisFeature.Manager; if (m != null) m.TryPromote(ch); } catch { }
            }
            var ai = go.GetComponent<BaseAI>();
            if (ai != null) { try { ai.SetHuntPlayer(true); } catch { } try { ai.Alert(); } catch { } }
            _cur = ch;
            _curPrefab = prefabName;
            // The boss leaves the queue. It only returns through a kill (DamagePost) or by going
            // away unkilled (Tick).
            _due.Remove(prefabName);
            Save(p);
            string name = ch != null ? Localization.instance.Localize(ch.m_name) : prefabName;
            if (TrophyDays != null && TrophyDays.Value > 0 && Trophy.ContainsKey(prefabName))
            {
                TrophyLoad(p);
                // The deadline counts from this spawn. A new spawn resets it and cancels a pending
                // take. TrophyDays 0 or a boss with no trophy sets no deadline.
                _trophyDue[prefabName] = Now() + TrophyDays.Value * DaySeconds();
                _trophyTake.Remove(prefabName);
                TrophySave(p);
                p.Message(MessageHud.MessageType.Center,
                    EternalLocalization.F("nemesis.reborn_deadline", "{0} is reborn, and it is coming for you. Kill it within {1} days or it takes its trophy from your temple.", name, TrophyDays.Value));
            }
            else
            {
                p.Message(MessageHud.MessageType.Center,
                    EternalLocalization.F("nemesis.reborn", "{0} is reborn, and it is coming for you.", name));
            }
        }
    }
}
