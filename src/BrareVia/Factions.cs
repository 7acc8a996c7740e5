/*
 * Tracks the local player's standing with each biome's creatures and bends the game's hostility
 * rules by it. Init binds the config and builds each rival pair through Def. Apply patches
 * BaseAI.IsEnemy, Character.RPC_Damage, Character.Start and the offering bowl. With these patches,
 * peace suppresses hostility, player hits and kills cost standing, and altar offerings raise it.
 * Standing, pledges and provocation timers live in static dictionaries; Load fills them lazily
 * from the player's custom data whenever a different Player object appears, and Save writes every
 * change straight back. Tick accumulates frame time, handles the window key, and every twelve
 * seconds runs Heat, which asks the nemesis manager to promote nearby creatures of hated or turned
 * sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Standing with the creatures of each biome. Every biome has a side (its monsters) and its wilds
    // (its animals), rivals of one another. An offering on the biome altar makes peace with a side,
    // killing its creatures costs standing, and a pledge to a side opens the higher ranks while its
    // rival is capped. A side you are at peace with does not attack you; a hated side nearby gets
    // its creatures promoted by the nemesis system.
    internal static class Factions
    {
        /// <summary>
        /// Enabled gates every patch and Tick; ProtectFriends additionally gates ProtectPre's
        /// dropping of passive hits on creatures at peace.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, ProtectFriends;
        /// <summary>
        /// ZDO bool key that marks a creature as aid; AidStart, IsAid and AidProtectPre all read
        /// it.
        /// </summary>
        internal const string AidKey = "ed_aid";
        internal static ConfigEntry<KeyCode> Key;
        /// <summary>
        /// PledgeCooldownDays is read only when switching sides within a pair; MaxPledges limits
        /// how many pairs may hold a nonzero pledge when a first pledge in a pair is made.
        /// </summary>
        internal static ConfigEntry<int> PledgeCooldownDays, MaxPledges;
        /// <summary>
        /// Held only while Init runs so that Def can bind each side's Offering entry; it is null
        /// afterwards, so Def works only during Init.
        /// </summary>
        static ConfigFile _cfg;

        /// <summary>
        /// Sides holds each pair's monster side (Index 0) and Wilds its animal side (Index 1), in
        /// Def's call order; Pairs holds {pair id, biome display name}. Each Def call adds one
        /// entry to each of the three lists.
        /// </summary>
        internal static readonly List<FactionSide> Sides = new List<FactionSide>();
        internal static readonly List<string[]> Pairs = new List<string[]>();
        internal static readonly List<FactionSide> Wilds = new List<FactionSide>();
        /// <summary>
        /// Unity instance id to the creature's side; the _none sentinel caches a miss so that
        /// SideOf can return null without searching again.
        /// </summary>
        static readonly Dictionary<int, FactionSide> _sideOf = new Dictionary<int, FactionSide>();
        static readonly FactionSide _none = new FactionSide { Id = "none" };
        static readonly Dictionary<int, FactionSide> _wildOf = new Dictionary<int, FactionSide>();

        // ---- player state --------------------------------------------------
        const string Data = "eternal_fac_";
        /// <summary>
        /// Standing by side id for the player in _for; an absent entry reads as Unknown.
        /// </summary>
        static readonly Dictionary<string, float> _stand = new Dictionary<string, float>();
        /// <summary>
        /// Pledge by pair id: 0 for none, otherwise the pledged side's Index + 1.
        /// </summary>
        static readonly Dictionary<string, int> _pledge = new Dictionary<string, int>();
        /// <summary>
        /// Side id to the Time.time until which the side is provoked and cannot be at peace.
        /// </summary>
        static readonly Dictionary<string, float> _provoked = new Dictionary<string, float>();
        /// <summary>
        /// Side id to the Time.time of the last standing-costing hit, used to merge rapid hits into
        /// one.
        /// </summary>
        static readonly Dictionary<string, float> _hitAt = new Dictionary<string, float>();
        static readonly HashSet<int> _angry = new HashSet<int>(); // instance ids hurt this session
        /// <summary>
        /// The Player whose data fills the dictionaries above; Load reloads only when a different
        /// Player object is passed.
        /// </summary>
        static Player _for;
        /// <summary>
        /// Standing runs from -100 to 100: at or below HostileAt is Hostile, below PeaceLine is
        /// Wary; Unknown (-5) is a stranger's standing, just under peace.
        /// </summary>
        const float Unknown = -5f, PeaceLine = 0f, TrustedAt = 30f, AlliedAt = 70f, HostileAt = -30f;
        /// <summary>
        /// Extra substrings that Matches also accepts for a token; only Seed uses them, and SideOf
        /// does not consult them.
        /// </summary>
        static readonly Dictionary<string, string[]> Alias = new Dictionary<string, string[]>
            { { "stonegolem", new[] { "sgolem" } }, { "dverger", new[] { "dvergr" } } };
        // Cave mobs are never at peace
        static readonly Dictionary<int, bool> _caveMob = new Dictionary<int, bool>();
        // does this creature carry an envoy mark? (runs on every check, kept cheap)
        static readonly Dictionary<int, bool> _envoyCache = new Dictionary<int, bool>();
        // skills whose hits are the player's own swings, shots and spells
        static readonly HashSet<string> _weaponSkills = new HashSet<string>
            { "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes", "Bows", "Crossbows", "Unarmed", "ElementalMagic", "BloodMagic", "Pickaxes", "WoodCutting", "Fists" };
        /// <summary>
        /// Per pledged side, the Time.time of each recent kill; RecentPledgeKills prunes it to the
        /// last PledgeKillWindow seconds.
        /// </summary>
        static readonly Dictionary<string, List<float>> _pledgeKillTimes = new Dictionary<string, List<float>>();
        /// <summary>
        /// _turned holds the ids of sides hunting the player, and _turnedDeaths counts their deaths
        /// toward TurnedGroupDeathsToEnd. Both exist only for the session and are never saved.
        /// </summary>
        static readonly Dictionary<string, int> _turnedDeaths = new Dictionary<string, int>();
        static readonly HashSet<string> _turned = new HashSet<string>();
        /// <summary>
        /// Instance ids of wild creatures already credited for a kill, so that repeated DamagePost
        /// calls on one corpse count once.
        /// </summary>
        static readonly HashSet<int> _wildKilled = new HashSet<int>();

        internal static void Init(ConfigFile cfg)
        {
            // Binds the Factions entries and defines the seven biome pairs, then hands the same
            // config file to the other features' Init. Def needs _cfg set, so the Def calls must
            // stay between this assignment and the reset below.
            _cfg = cfg;
            ProtectFriends = cfg.Bind("Factions", "ProtectFriends", true,
                EternalLocalization.ConfigText("(not compiled, untested) Automatic hits from your passive skills (Path of Valheiman's) do not hurt creatures that are at peace with you. Your own swings and shots still do, and break the peace."));
            Enabled = cfg.Bind("Factions", "FactionsEnabled", true, EternalLocalization.ConfigText("Standing with the creatures of each biome: an offering brings peace, killing them breaks it, a pledge to one side of a pair opens the higher ranks."));
            // Accepted ranges: MaxPledges 1 to 20, PledgeCooldownDays 0 to 100.
            MaxPledges = cfg.Bind("Factions", "MaxPledges", 1, new ConfigDescription(EternalLocalization.ConfigText("How many sides a character can be pledged to at once (one per pair of rival sides). 1 = only one pledge, which is also your only court when you become king. Changing a pledge within a pair is always allowed. A character that already holds more keeps them."), new AcceptableValueRange<int>(1, 20)));
            Key = cfg.Bind("Factions", "WindowKey", KeyCode.J, EternalLocalization.ConfigText("Opens the Factions window."));
            PledgeCooldownDays = cfg.Bind("Factions", "PledgeCooldownDays", 5, new ConfigDescription(EternalLocalization.ConfigText("In-game days after a pledge before you can switch sides (switching costs triple the offering)."),
                new AcceptableValueRange<int>(0, 100)));

            // Each Def gives the side's lower-case prefab-name prefixes, its default offering as
            // Prefab:amount, and the wild prefixes. The Deep North side also passes a global key
            // that must be set before the side is available.
            Def("blackforest", "Black Forest", Heightmap.Biome.BlackForest, "The Greydwarf Clan",
                "greydwarf,troll,skeleton", "Resin:25", "boar,deer");
            Def("swamp", "Swamp", Heightmap.Biome.Swamp, "The Draugr",
                "draugr,wraith,surtling", "Entrails:10", "blob,leech");
            Def("mountain", "Mountain", Heightmap.Biome.Mountain, "Stone and Ice",
                "ulv,fenring,stonegolem,hatchling", "Crystal:6", "wolf,bat");
            Def("plains", "Plains", Heightmap.Biome.Plains, "The Fuling Tribes",
                "goblin", "BlackMetal:10", "lox,blobtar,deathsquito");
            Def("mistlands", "Mistlands", Heightmap.Biome.Mistlands, "The Hive",
                "seeker,gjall,tick,dverger", "Sap:15", "hare");
            Def("ashlands", "Ashlands", Heightmap.Biome.AshLands, "The Charred",
                "charred,fallenvalkyrie,morgen,bonemaw", "CharredBone:10", "asksvin,volture");
            Def("deepnorth", "Deep North", Heightmap.Biome.DeepNorth, "The Jotun Host",
                "elaking,skeleton_deepnorth,jotun,barka", "Upgrader7Armor:1", "wolf", "defeated_fader");

            _cfg = null; // bound; the wiring happens in Apply()
            FactionEnvoys.Init(cfg);
            CaveSounds.Init(cfg);
            PotionsUnlimited.Init(cfg);
            ArchNemesis.Init(cfg);
            DungeonNames.Init(cfg);
        }

        // ---- wiring (neutrality, offering, altar, heat) ----------------
        internal static void Apply(Harmony h)
        {
            // One try wraps every patch, so an exception while patching skips all the patches
            // after it and is only logged as a warning.
            try
            {
                // IsEnemy is the one place the game decides who may fight whom; answering false for
                // creatures that are at peace with you is what neutrality is
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(BaseAI)))
                {
                    // Only static bool overloads named IsEnemy are patched; EnemyPost reads their
                    // first two arguments positionally as __0 and __1.
                    if (m.Name != "IsEnemy" || !m.IsStatic || m.ReturnType != typeof(bool))
                        continue;
                    h.SafePatch(m, postfix: new HarmonyMethod(typeof(Factions), nameof(EnemyPost)));
                }

                FactionEnvoys.Apply(h);
                ChestDropWatch.Apply(h);
                PotionsUnlimited.Apply(h);
                PrefabRepair.Apply(h);
                ShadowProbe.Apply(h);
                MarkProbe.Apply(h);
                MapEscGuard.Apply(h);
                ArchNemesis.Apply(h);
                DungeonNames.Apply(h);
                StoneCorruption.Apply(h);
                // aid creatures take the players' faction when they spawn
                MethodInfo aidStart = AccessTools.Method(typeof(Character), "Start");
                // AccessTools.Method returns null when nothing matches, and the aid spawn patch is
                // then skipped.
                if (aidStart != null)
                    h.SafePatch(aidStart, postfix: new HarmonyMethod(typeof(Factions), nameof(AidStart)));

                // the altar: offer the right item while standing in the right biome
                MethodInfo use = AccessTools.Method(typeof(OfferingBowl), "UseItem", new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
                // The prefix writes a bool __result, so it is attached only when the found UseItem
                // really returns bool.
                if (use != null && use.ReturnType == typeof(bool))
                    h.SafePatch(use, prefix: new HarmonyMethod(typeof(Factions), nameof(AltarPrefix)));
                MethodInfo hover = AccessTools.Method(typeof(OfferingBowl), "GetHoverText");
                if (hover != null && hover.ReturnType == typeof(string))
                    h.SafePatch(hover, postfix: new HarmonyMethod(typeof(Factions), nameof(AltarHoverPost)) { priority = Priority.Last });

                // Every declared RPC_Damage overload gets the same three patches. Both prefixes
                // run at priority 800, and either one returning false skips the original.
                // DamagePost, a postfix, still runs in that case, so the prefixes set _droppedHit
                // to make it ignore that hit.
                foreach (MethodInfo rpcDamage in AccessTools.GetDeclaredMethods(typeof(Character)))
                    if (rpcDamage.Name == "RPC_Damage")
                    {
                        h.SafePatch(rpcDamage, postfix: new HarmonyMethod(typeof(Factions), nameof(DamagePost)));
                        // passive-skill hits on creatures at peace with you, and player hits on aid, are dropped
                        h.SafePatch(rpcDamage, prefix: new HarmonyMethod(typeof(Factions), nameof(ProtectPre)) { priority = 800 });
                        h.SafePatch(rpcDamage, prefix: new HarmonyMethod(typeof(Factions), nameof(AidProtectPre)) { priority = 800 });
                    }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Factions patch failed: " + e.Message); }
        }

        /// <summary>
        /// Builds a pair's two rival FactionSide objects, with ids pair + "_a" and pair + "_wild",
        /// and binds the monster side's offering entry. Tokens are split on commas exactly as
        /// given.
        /// </summary>
        static void Def(string pair, string biomeName, Heightmap.Biome biome,
            string aName, string aTokens, string aOffer, string wildTokens, string unlockKey = null)
        {
            var a = new FactionSide { Id = pair + "_a", Pair = pair, Name = aName, Biome = biome,
                BiomeName = biomeName, Index = 0, Tokens = aTokens.Split(','), UnlockKey = unlockKey };
            // the first wild token names the wild's prefab
            string[] wb = wildTokens.Split(',');
            // The wild's Prefab is its first token with the first letter upper-cased: "boar,deer"
            // gives "Boar".
            string prefab = wb[0].Trim();
            if (prefab.Length > 0) prefab = char.ToUpperInvariant(prefab[0]) + prefab.Substring(1);
            var w = new FactionSide { Id = pair + "_wild", Pair = pair, Name = "the " + biomeName + " wilds",
                Biome = biome, BiomeName = biomeName, Index = 1, Tokens = wb, Wild = true, Prefab = prefab };
            // Rivals are linked both ways; NoTwoFriends, Load and Seed find the other side through
            // Rival.
            a.Rival = w; w.Rival = a;
            // Only the monster side gets an Offering entry, so a wild side's Offering stays null.
            a.Offering = _cfg.Bind("Factions", "Offering_" + a.Id, aOffer, "The item put on the biome's boss altar to win the favour of " + aName + " (the first prefab counts; the amount is used for quests). Prefab:amount.");
            Sides.Add(a); Wilds.Add(w); Pairs.Add(new[] { pair, biomeName });
        }

        // a side with an unlock key answers only once that global key is set
        internal static bool Available(FactionSide s)
        {
            // A null side is never available, and a side without a key always is.
            if (s == null) return false;
            if (string.IsNullOrEmpty(s.UnlockKey)) return true;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            // The key is read through BiomeLock.Personal; a missing ZoneSystem or any exception
            // counts as unavailable.
            try { return BiomeLock.Personal(() => zs.GetGlobalKey(s.UnlockKey)); }
            catch { return false; }
        }

        internal static bool PairAvailable(string pair)
        {
            // Answers for the first monster side listed with that pair id; an unknown pair id
            // counts as available.
            foreach (var s in Sides)
                if (s.Pair == pair) return Available(s);
            return true;
        }

        // ---- membership ----------------------------------------------------
        internal static FactionSide SideOf(Character c)
        {
            // Players belong to no side. Results, misses included, are cached by instance id, and
            // past 1500 entries the whole cache is dropped. Availability is checked only when a
            // creature is first resolved, so a creature cached as sideless before its side unlocks
            // stays sideless until the cache is cleared.
            if (c == null || c.IsPlayer()) return null;
            int key = c.GetInstanceID();
            FactionSide cached;
            if (_sideOf.TryGetValue(key, out cached)) return ReferenceEquals(cached, _none) ? null : cached;
            if (_sideOf.Count > 1500) _sideOf.Clear();
            cached = null;
            try
            {
                // Bosses, creatures whose defeat sets a global key, creatures StoneCorruption sets
                // apart, and cave mobs belong to no side.
                if (!c.IsBoss() && string.IsNullOrEmpty(c.m_defeatSetGlobalKey)
                    && !StoneCorruption.IsApart(c) && !IsCaveMob(c))
                {
                    string n = c.name;
                    int paren = n.IndexOf('(');
                    // The name is cut at the first '(' and lower-cased, so
                    // "Greydwarf_Elite(Clone)" becomes "greydwarf_elite".
                    if (paren > 0) n = n.Substring(0, paren);
                    n = n.Trim().ToLowerInvariant();
                    // The longest matching prefix across the available sides wins, and equal
                    // lengths keep the earlier side. A deep north skeleton matches
                    // "skeleton_deepnorth" (18 characters) over "skeleton" (8) once the Jotun side
                    // is available; before that it goes to the Greydwarf side.
                    int best = 0;
                    foreach (var s in Sides)
                    {
                        if (!Available(s)) continue; // a locked side claims no creatures
                        foreach (string t in s.Tokens)
                            if (t.Length > best && n.StartsWith(t, StringComparison.Ordinal)) { best = t.Length; cached = s; }
                    }
                }
            }
            catch { }
            // An exception leaves cached null, which is stored as the _none sentinel like any
            // other miss.
            _sideOf[key] = cached ?? _none;
            return cached;
        }

        internal static FactionSide WildOf(Character c)
        {
            // Same lookup as SideOf over the wild sides, with its own cache; wilds have no unlock
            // key and are not checked for availability. "wolf" appears in two pairs, and on that
            // tie the Mountain wilds, defined first, keep the creature.
            if (c == null || c.IsPlayer()) return null;
            int key = c.GetInstanceID();
            FactionSide cached;
            if (_wildOf.TryGetValue(key, out cached)) return ReferenceEquals(cached, _none) ? null : cached;
            if (_wildOf.Count > 1500) _wildOf.Clear();
            cached = null;
            try
            {
                if (!c.IsBoss() && string.IsNullOrEmpty(c.m_defeatSetGlobalKey)
                    && !StoneCorruption.IsApart(c) && !IsCaveMob(c))
                {
                    string n = c.name;
                    int paren = n.IndexOf('(');
                    if (paren > 0) n = n.Substring(0, paren);
                    n = n.Trim().ToLowerInvariant();
                    int best = 0;
                    foreach (var s in Wilds)
                        foreach (string t in s.Tokens)
                            if (t.Length > best && n.StartsWith(t, StringComparison.Ordinal)) { best = t.Length; cached = s; }
                }
            }
            catch { }
            _wildOf[key] = cached ?? _none;
            return cached;
        }

        // the group a creature belongs to: its side, or its wild
        internal static FactionSide GroupOf(Character c)
        {
            // A monster side takes precedence; the wild lookup runs only when no side claims the
            // creature.
            FactionSide s = SideOf(c);
            return s != null ? s : WildOf(c);
        }

        // ---- standing ------------------------------------------------------
        static void Load(Player p)
        {
            // Returns at once for the same Player object, so the dictionaries act as a cache of
            // that player's data. Switching players also clears _angry and _provoked, but not
            // _turned or the pledge kill times.
            if (ReferenceEquals(_for, p)) return;
            _for = p; _stand.Clear(); _pledge.Clear(); _provoked.Clear(); _angry.Clear();
            foreach (var s in Sides)
            {
                string v; float f;
                // Standing is stored as an invariant-culture float string under "eternal_fac_" +
                // side id; a missing or unparsable entry leaves the side at Unknown. Only the
                // monster sides' keys are read here.
                if (p.m_customData != null && p.m_customData.TryGetValue(Data + s.Id, out v)
                    && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                    _stand[s.Id] = f;
            }
            foreach (var pair in Pairs)
            {
                string v; int pl;
                if (p.m_customData != null && p.m_customData.TryGetValue("eternal_fac_pledge_" + pair[0], out v)
                    && int.TryParse(v, out pl))
                {
                    // A stored pledge above 1 is reset to 0 and the reset is written back; 0 and 1
                    // are kept.
                    if (pl > 1) { pl = 0; p.m_customData["eternal_fac_pledge_" + pair[0]] = "0"; }
                    _pledge[pair[0]] = pl;
                }
            }
            // Seed runs after the standing loop, so _stand already holds what was stored. A
            // failure is logged at debug level and loading goes on.
            try { Seed(p); }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Faction seed skipped: " + e.Message); }
            // a save may hold peace with both sides of a pair: the side not pledged to (or the
            // weaker one) goes back to a stranger's standing
            try
            {
                foreach (var s in Sides)
                {
                    var r = s.Rival;
                    // Starting only from the Index 0 side visits each pair once. Pairs where
                    // either side has no stored standing or is below zero are left alone.
                    if (r == null || s.Index != 0) continue; // survey each pair once
                    float sv, rv;
                    if (!_stand.TryGetValue(s.Id, out sv) || !_stand.TryGetValue(r.Id, out rv)) continue;
                    if (sv < 0f || rv < 0f) continue;
                    int pl = Pledge(s.Pair);
                    // If pledged to s, its rival r is reset; if pledged to r, s is reset;
                    // otherwise the lower side is reset, and a tie resets r. Example: unpledged
                    // with s at 12 and r at 5, r goes back to -5.
                    var chosen = pl == s.Index + 1 ? r : (pl == r.Index + 1 ? (FactionSide)s : (sv >= rv ? r : (FactionSide)s));
                    _stand[chosen.Id] = Unknown;
                    Save(p, Data + chosen.Id, ((float)Unknown).ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }

        // every name form a creature answers to: greydwarf_shaman, the player's Greydwarf(Clone),
        // $enemy_sgolem_frost, "Stone Golem"
        static string Norm(string k)
        {
            // Lower-cases and strips markers, underscores and spaces so that keys from different
            // sources compare alike: "$enemy_greydwarf_shaman" becomes "greydwarfshaman".
            return (k ?? "").ToLowerInvariant().Replace("$enemy_", "").Replace("trophy", "")
                .Replace("$item_trophy_", "").Replace("_", "").Replace(" ", "");
        }

        static bool Matches(FactionSide side, string key)
        {
            // A substring test, not a prefix test. "greydwarfshaman" matches the token
            // "greydwarf", and "sgolemfrost" matches "stonegolem" through its alias "sgolem".
            foreach (string t in side.Tokens)
            {
                if (key.Contains(t)) return true;
                string[] alt; // a prefab's own head that is not the display name's main word
                if (Alias.TryGetValue(t, out alt))
                    foreach (string a in alt)
                        if (key.Contains(a)) return true;
            }
            return false;
        }

        // the player's lifetime kills by creature: the profile's enemy stats, or failing that the
        // trophies the player keeps (one point each). counts is set when every point is a kill.
        static Dictionary<string, float> KillsByCreature(Player p, out bool counts)
        {
            // Reads PlayerProfile.m_enemyStats by reflection as a non-generic IDictionary; when it
            // is non-empty, its values are kill counts and counts is true. Otherwise it falls back
            // to GetTrophies or the m_trophies field, and each trophy scores 1. An empty result
            // means neither source had data.
            counts = false;
            var kills = new Dictionary<string, float>();
            try
            {
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                FieldInfo f = prof != null ? AccessTools.Field(typeof(PlayerProfile), "m_enemyStats") : null;
                var d = f != null ? f.GetValue(prof) as System.Collections.IDictionary : null;
                if (d != null && d.Count > 0)
                {
                    // Keys that normalize alike replace each other rather than add; the later
                    // entry stays.
                    foreach (DictionaryEntry e in d) kills[Norm(e.Key.ToString())] = Convert.ToSingle(e.Value);
                    counts = true;
                    return kills;
                }
            }
            catch { }
            MethodInfo m = AccessTools.Method(typeof(Player), "GetTrophies");
            IEnumerable trophies = m != null ? m.Invoke(p, null) as IEnumerable : null;
            if (trophies == null) { FieldInfo fi = AccessTools.Field(typeof(Player), "m_trophies"); trophies = fi != null ? fi.GetValue(p) as IEnumerable : null; }
            if (trophies != null)
                foreach (object t in trophies)
                    if (t != null) kills[Norm(t.ToString())] = 1f;
            return kills;
        }

        static void Seed(Player p)
        {
            // Runs once per character: it is skipped when "eternal_fac_seeded" exists. A character
            // that already stores any side's standing is only marked seeded.
            if (p.m_customData == null || p.m_customData.ContainsKey("eternal_fac_seeded")) return;
            foreach (var s in Sides)
                if (p.m_customData.ContainsKey(Data + s.Id)) { p.m_customData["eternal_fac_seeded"] = "1"; return; }

            bool counts;
            Dictionary<string, float> kills = KillsByCreature(p, out counts);
            if (kills.Count == 0)
            {
                // no profile yet: try again on the next read instead of marking the character seeded
                if (Game.instance == null || Game.instance.GetPlayerProfile() == null) return;
                // A profile exists but holds no kills, so the character is marked seeded with
                // every side left at Unknown.
                p.m_customData["eternal_fac_seeded"] = "1"; return;
            }

            // For every monster and wild side, sums the kills whose normalized key matches one of
            // its tokens.
            var delta = new Dictionary<string, float>();
            foreach (var s in Sides.Concat(Wilds))
            {
                float sum = 0;
                foreach (var kv in kills) if (Matches(s, kv.Key)) sum += kv.Value;
                delta[s.Id] = sum;
            }
            foreach (var pair in Pairs)
            {
                FactionSide a = null, b = null;
                foreach (var s in Sides.Concat(Wilds)) if (s.Pair == pair[0]) { if (s.Index == 0) a = s; else b = s; }
                if (a == null || b == null) continue;
                // A positive margin means more of the monster side died than of its wilds; the
                // side with more deaths becomes the hostile one.
                float margin = delta[a.Id] - delta[b.Id];
                if (Mathf.Abs(margin) < 0.5f) continue; // dead even: peace
                FactionSide w = margin > 0 ? a : b;
                // With exact counts, 100 greydwarf-family kills against 20 boar and deer give
                // margin 80 and win = min(25, 3·log2 81) ≈ 19.0. The Greydwarf side then starts at
                // -24.0 and the wilds at 10 (capped from 14.0). With trophies only, a margin of 2
                // gives win 6, so -11 and 1.
                float win = counts // a light touch when the whole count is known
                    ? Mathf.Min(25f, 3f * Mathf.Log(1f + Mathf.Abs(margin), 2f))
                    : Mathf.Min(25f, 3f * Mathf.Abs(margin));
                _stand[w.Id] = Mathf.Max(-25f, (float)Unknown - win); // fewer deaths: a measured hostility
                _stand[w.Rival.Id] = Mathf.Min(10f, (float)Unknown + win); // friendlier than a stranger, never friendly
                Save(p, Data + w.Id, _stand[w.Id].ToString("0.##", CultureInfo.InvariantCulture));
                Save(p, Data + w.Rival.Id, _stand[w.Rival.Id].ToString("0.##", CultureInfo.InvariantCulture));
            }
            p.m_customData["eternal_fac_seeded"] = "1";
        }

        internal static float Standing(FactionSide s)
        {
            // Reading standing loads the local player first, so the first read can trigger Load
            // and Seed. Without a stored value, the side reads Unknown.
            Player p = Player.m_localPlayer;
            if (p != null) Load(p);
            float raw;
            if (!_stand.TryGetValue(s.Id, out raw)) raw = Unknown;
            // A king's court: the pledged side is at least Allied, its rival at least Hostile.
            // Transient, never stored: King is re-checked on every read.
            if (King)
            {
                int c = Pledge(s.Pair);
                // Example: a king pledged to the Draugr with 20 stored reads 70 for them and at
                // most -40 for the swamp wilds; a stored -5 for the wilds reads -40.
                if (c != 0) return c == s.Index + 1 ? Mathf.Max(raw, AlliedAt) : Mathf.Min(raw, -40f);
            }
            return raw;
        }

        // Kall's defeat is the mark of a king. Read with a hold-off, not every frame.
        static bool _king;
        /// <summary>
        /// King holds the result of DungeonChoiceUI.KallDefeated for 3 seconds of unscaled time; an
        /// exception reads as not king until the next check.
        /// </summary>
        static float _kingAt;
        internal static bool King
        {
            get
            {
                if (Time.unscaledTime >= _kingAt) { _kingAt = Time.unscaledTime + 3f; try { _king = DungeonChoiceUI.KallDefeated(); } catch { _king = false; } }
                return _king;
            }
        }
        internal static FactionSide Find(string id)
        {
            // Searches the monster sides only, so a wild id returns null.
            foreach (var s in Sides) if (s.Id == id) return s;
            return null;
        }
        internal static double DayNow() { return Day(); } // for the Daily Bounty's clock
        // friendly ground: some side of that biome is at least Trusted
        internal static bool Friendly(Heightmap.Biome biome)
        {
            // Only monster sides are considered, and each reading includes the king's override.
            foreach (var s in Sides) if (s.Biome == biome && Standing(s) >= TrustedAt) return true;
            return false;
        }
        internal static float TrustedStanding { get { return TrustedAt; } }
        internal static float AlliedStanding { get { return AlliedAt; } }
        /// <summary>
        /// Goes through Add, so the pledge cap and the rival reset apply.
        /// </summary>
        internal static void AddStanding(Player p, FactionSide s, float d) { Add(p, s, d); }

        internal static int Pledge(string pair)
        {
            // Reads the cache only and does not call Load; callers that may run before any
            // standing read call Load themselves.
            int v; return _pledge.TryGetValue(pair, out v) ? v : 0;
        }

        static void Save(Player p, string key, string v)
        {
            // Writes into the player's m_customData only; nothing here writes to disk.
            if (p.m_customData != null) p.m_customData[key] = v;
        }

        // the highest standing a side can reach: 49 without a pledge, 100 when pledged to it,
        // -1 when pledged to its rival
        internal static float Cap(FactionSide s)
        {
            int pl = Pledge(s.Pair);
            if (pl == 0) return 49f;
            return pl == s.Index + 1 ? 100f : -1f;
        }

        static void Add(Player p, FactionSide s, float delta)
        {
            Load(p);
            // Starts from the effective standing, including a king's override, clamps to [-100,
            // Cap] and stores the result. Unpledged at 47, +2.5 stores 49; when pledged to the
            // rival, any change stores at most -1.
            float v = Mathf.Clamp(Standing(s) + delta, -100f, Cap(s));
            _stand[s.Id] = v;
            Save(p, Data + s.Id, v.ToString("0.##", CultureInfo.InvariantCulture));
            NoTwoFriends(p, s);
        }

        // the rule: both sides of a pair cannot be at peace with you at once - reaching peace with
        // one puts its rival back to a stranger's standing
        static void NoTwoFriends(Player p, FactionSide s)
        {
            // Acts only when s is at or above 0 and its rival is too. A rival with no stored value
            // counts as Unknown and is left alone. Raw stored values are compared, so the king's
            // override plays no part.
            FactionSide r = s.Rival;
            if (r == null) return;
            float mine;
            if (!_stand.TryGetValue(s.Id, out mine) || mine < PeaceLine) return;
            float there; if (!_stand.TryGetValue(r.Id, out there)) there = Unknown;
            if (there < PeaceLine) return;
            _stand[r.Id] = (float)Unknown;
            Save(p, Data + r.Id, ((float)Unknown).ToString("0.##", CultureInfo.InvariantCulture));
        }

        static void Put(Player p, FactionSide s, float v)
        {
            // Sets an absolute value clamped to [-100, 100] without Cap; the peace offering,
            // pledge and revoke use it.
            Load(p); v = Mathf.Clamp(v, -100f, 100f);
            _stand[s.Id] = v;
            Save(p, Data + s.Id, v.ToString("0.##", CultureInfo.InvariantCulture));
            NoTwoFriends(p, s);
        }

        internal static string Rank(float v)
        {
            // Bands: -30 and below Hostile, above that to just under 0 Wary, 0 to under 30 At
            // peace, 30 to under 70 Trusted, 70 and up Allied. A stranger's -5 reads Wary.
            if (v <= HostileAt) return "Hostile";
            if (v < PeaceLine) return "Wary";
            if (v < TrustedAt) return "At peace";
            if (v < AlliedAt) return "Trusted";
            return "Allied";
        }

        internal static UnityEngine.Color RankColour(float v)
        {
            // The same bands as Rank, one colour each.
            if (v <= HostileAt) return new UnityEngine.Color(1f, 0.35f, 0.30f);
            if (v < PeaceLine) return new UnityEngine.Color(1f, 0.70f, 0.35f);
            if (v < TrustedAt) return new UnityEngine.Color(0.75f, 0.90f, 1.00f);
            if (v < AlliedAt) return new UnityEngine.Color(0.50f, 0.95f, 0.60f);
            return new UnityEngine.Color(1f, 0.85f, 0.35f);
        }

        // ---- at peace ------------------------------------------------------
        internal static bool IsCaveMob(Character c)
        {
            // Cached by instance id and cleared past 2000 entries. True when the creature's ZDO
            // carries the "ed_cave_mob" flag or StoneCorruption sets it apart; errors read the
            // flag as false.
            if (c == null) return false;
            int key = c.GetInstanceID();
            bool v;
            if (_caveMob.TryGetValue(key, out v)) return v;
            if (_caveMob.Count > 2000) _caveMob.Clear();
            try
            {
                // the cave spawn marker on the creature's ZDO
                ZNetView nv = c.GetComponent<ZNetView>();
                v = nv != null && nv.IsValid() && nv.GetZDO().GetBool("ed_cave_mob", false);
            }
            catch { v = false; }
            if (!v) v = StoneCorruption.IsApart(c);
            _caveMob[key] = v;
            return v;
        }

        internal static bool Spares(Character c)
        {
            try
            {
                // True for any creature whose ZDO carries a non-empty "ed_envoy" string, whatever
                // its side, and for a side member at peace. The envoy test is cached per instance
                // id, so a mark added after the first check is not seen until the cache clears
                // past 2000 entries. Errors read as not spared.
                if (c == null || Enabled == null || !Enabled.Value) return false;
                int key = c.GetInstanceID();
                bool hasEnvoy;
                if (!_envoyCache.TryGetValue(key, out hasEnvoy))
                {
                    if (_envoyCache.Count > 2000) _envoyCache.Clear();
                    ZNetView nv = c.GetComponent<ZNetView>();
                    hasEnvoy = nv != null && nv.IsValid() && !string.IsNullOrEmpty(nv.GetZDO().GetString("ed_envoy", ""));
                    _envoyCache[key] = hasEnvoy;
                }
                if (hasEnvoy) return true;
                FactionSide s = SideOf(c);
                return s != null && AtPeace(s, c);
            }
            catch { return false; }
        }

        static bool AtPeace(FactionSide s, Character c)
        {
            // Peace needs all of these: not a cave mob, not a bounty, effective standing at least
            // 0, the side not provoked by DamagePost within 90 s, and this creature not struck by
            // the player. _angry empties when Load meets a new player or a peace offering is made.
            if (IsCaveMob(c)) return false;
            if (ThorQuests.IsBounty(c)) return false; // a marked foe is never at peace
            if (Standing(s) < PeaceLine) return false;
            float until;
            if (_provoked.TryGetValue(s.Id, out until) && Time.time < until) return false; // still sore
            return !_angry.Contains(c.GetInstanceID()); // not struck this session (does not persist)
        }

        // a creature marked as aid takes the players' faction when it spawns
        static void AidStart(Character __instance)
        {
            try
            {
                // A Character.Start postfix: each marked creature is moved into the Players
                // faction every time it starts.
                if (__instance == null || __instance.IsPlayer()) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(AidKey, false)) return;
                if (__instance.m_faction != Character.Faction.Players) __instance.m_faction = Character.Faction.Players;
            }
            catch { }
        }

        // aid: an untamed creature in the players' faction carrying the aid mark
        internal static bool IsAid(Character c)
        {
            try
            {
                if (c == null || c.IsPlayer()) return false;
                // Tamed creatures are never aid, even when marked.
                if (c.m_faction != Character.Faction.Players || c.IsTamed()) return false;
                ZNetView nv = c.GetComponent<ZNetView>();
                return nv != null && nv.IsValid() && nv.GetZDO().GetBool(AidKey, false);
            }
            catch { return false; }
        }

        // a player's hit on aid is dropped
        static bool AidProtectPre(Character __instance, object[] __args)
        {
            try
            {
                // The cheap faction and tamed checks run before the argument scan and the ZDO
                // read. Returning false skips RPC_Damage, and _droppedHit makes DamagePost ignore
                // the same hit.
                if (__instance == null || __instance.IsPlayer()) return true;
                if (__instance.m_faction != Character.Faction.Players || __instance.IsTamed()) return true;
                HitData hit = null;
                // The HitData is found by type among the original's arguments, not by position.
                foreach (object o in __args) { hit = o as HitData; if (hit != null) break; }
                if (hit == null) return true;
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsPlayer()) return true;
                if (!IsAid(__instance)) return true;
                _droppedHit = hit;
                return false;
            }
            catch { return true; }
        }

        // who this aid may fight: the player's enemies, but not creatures at peace with the player
        // and not animals
        static bool AidMayFight(Character o)
        {
            try
            {
                // Order matters: bosses are always fair targets even when spared; spared creatures
                // and animals are not. Only then does IsEnemy against the local player decide, and
                // that call passes through EnemyPost, so creatures at peace already answer false.
                // With no local player, or on any error, the aid may fight.
                Player pl = Player.m_localPlayer;
                if (pl == null || o == null) return true;
                if (o.IsBoss()) return true;
                if (Spares(o)) return false;
                if (o.m_faction == Character.Faction.AnimalsVeg || o.GetComponent<AnimalAI>() != null) return false;
                return BaseAI.IsEnemy(o, pl);
            }
            catch { return true; }
        }

        static void EnemyPost(ref bool __result, Character __0, Character __1)
        {
            // Only narrows: a false result is never turned true.
            if (!__result || Enabled == null || !Enabled.Value) return;
            try
            {
                // Aid branch: when either character is aid, the other is a fair target only if
                // untamed, outside the Players faction, and allowed by AidMayFight.
                if (__0 != null && __1 != null && !__0.IsPlayer() && !__1.IsPlayer()
                    && (__0.m_faction == Character.Faction.Players || __1.m_faction == Character.Faction.Players))
                {
                    Character aid = __0.m_faction == Character.Faction.Players && IsAid(__0) ? __0
                        : __1.m_faction == Character.Faction.Players && IsAid(__1) ? __1 : null;
                    if (aid != null)
                    {
                        Character o = ReferenceEquals(aid, __0) ? __1 : __0;
                        if (!o.IsTamed() && o.m_faction != Character.Faction.Players)
                        {
                            if (!AidMayFight(o)) __result = false;
                        }
                        else __result = false;
                        return;
                    }
                }
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Character c = __0;
                // Only the call with the creature first and the local player second is answered
                // false for creatures at peace; the reverse order is left to the game.
                if (!ReferenceEquals(__1, p) || c == null || ReferenceEquals(c, p)) return;
                FactionSide s = SideOf(c);
                if (s != null && AtPeace(s, c)) __result = false;
                return;
            }
            catch { }
        }

        /// <summary>
        /// One slot: either prefix sets it, and DamagePost clears it when it sees the same HitData
        /// object.
        /// </summary>
        static HitData _droppedHit; // a hit dropped at the gate, so DamagePost skips it
        /// <summary>
        /// Counts dropped-hit log lines; only the first PledgeKillsBeforeStanding (10) drops of the
        /// session are logged.
        /// </summary>
        static int _protectLogged;

        // Passive skills credit the player as attacker without a swing. A player hit on a creature at
        // peace is let through when the player is attacking or the hit's skill is a weapon skill;
        // any other (passive) hit is dropped.
        static bool ProtectPre(Character __instance, object[] __args)
        {
            try
            {
                // The hit goes through unless all of these hold: both options on, the local player
                // is the attacker, the target's side is at peace, the player is not mid-attack,
                // and the skill is outside _weaponSkills. A hit that goes through reaches
                // DamagePost, which marks the creature angry and ends peace with its side.
                if (Enabled == null || !Enabled.Value || ProtectFriends == null || !ProtectFriends.Value) return true;
                Player p = Player.m_localPlayer;
                if (p == null || __instance == null || ReferenceEquals(__instance, p)) return true;
                HitData hit = null;
                foreach (object o in __args) { hit = o as HitData; if (hit != null) break; }
                if (hit == null || !ReferenceEquals(hit.GetAttacker(), p)) return true;
                FactionSide s = SideOf(__instance);
                if (s == null || !AtPeace(s, __instance)) return true;
                if (((Character)p).InAttack()) return true; // a real swing, shot or spell
                // The skill is compared by its enum name, so any skill name not in the set counts
                // as passive.
                string skill = hit.m_skill.ToString();
                if (_weaponSkills.Contains(skill))
                    return true;
                _droppedHit = hit;
                if (_protectLogged++ < PledgeKillsBeforeStanding) BrareViaPlugin.Log.LogInfo("Factions: a passive hit (skill " + skill + ", damage " + hit.GetTotalDamage().ToString("0") + ") on '" + __instance.m_name + "' at peace with you was dropped.");
                return false;
            }
            catch { return true; }
        }

        // A pledge breaks only when ten of the side's creatures die at your hand within five minutes;
        // then the side turns against you until five of its group fall
        const int PledgeKillsBeforeStanding = 10;
        /// <summary>
        /// 300 s is the five-minute window; five deaths end a turning.
        /// </summary>
        const float PledgeKillWindow = 300f;
        const int TurnedGroupDeathsToEnd = 5;
        const float Nearness = 4900f; // 70 m, squared
        /// <summary>
        /// Seconds accumulated by Tick; Heat runs once this passes 12.
        /// </summary>
        static float _heat; // the biome's angry get promoted at the player's pace, not every frame
        /// <summary>
        /// Uses the same Index + 1 encoding as the stored pledge.
        /// </summary>
        static bool IsPledged(FactionSide side) { return side != null && Pledge(side.Pair) == side.Index + 1; }
        static bool TurnedAgainst(FactionSide side) { return side != null && _turned.Contains(side.Id); }
        static void MarkTurned(Player p, FactionSide side)
        {
            // Does nothing while the side is already turned, so the message shows once per
            // turning; a new turning restarts its death count at 0.
            if (side == null || _turned.Contains(side.Id)) return;
            _turned.Add(side.Id); _turnedDeaths[side.Id] = 0;
            try { if (p != null) p.Message(MessageHud.MessageType.Center, side.Name + " have turned against you. They will hunt you in any biome until five of their group fall.", 0, null); }
            catch { }
            BrareViaPlugin.Log.LogInfo("Factions: " + side.Name + " turned against the player (nemesis group, hunts any biome).");
        }
        static void NoteTurnedDeath(Player p, FactionSide side)
        {
            // Counts deaths only while the side is turned, and DamagePost calls it only for the
            // player's kills. The fifth ends the turning and clears both records.
            if (!TurnedAgainst(side)) return;
            int n; _turnedDeaths.TryGetValue(side.Id, out n);
            n++; _turnedDeaths[side.Id] = n;
            if (n < TurnedGroupDeathsToEnd) return;
            _turned.Remove(side.Id); _turnedDeaths.Remove(side.Id);
            try { if (p != null) p.Message(MessageHud.MessageType.Center, side.Name + " stop hunting you. Their group has fallen five times.", 0, null); }
            catch { }
            BrareViaPlugin.Log.LogInfo("Factions: " + side.Name + " nemesis group ended after " + n + " deaths.");
        }
        static int RecentPledgeKills(FactionSide side)
        {
            List<float> times;
            if (!_pledgeKillTimes.TryGetValue(side.Id, out times)) return 0;
            // Prunes the list in place, dropping kills older than the window, and returns how many
            // remain.
            float cut = Time.time - PledgeKillWindow;
            times.RemoveAll(t => t < cut);
            return times.Count;
        }

        // the player's hits and kills on a side's creatures cost standing
        static void DamagePost(Character __instance, object[] __args)
        {
            // A postfix on RPC_Damage; it acts only on hits whose attacker is the local player and
            // that no prefix dropped.
            if (Enabled == null || !Enabled.Value) return;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance == null) return;
                HitData hit = null;
                foreach (object o in __args) { hit = o as HitData; if (hit != null) break; }
                if (hit == null || !ReferenceEquals(hit.GetAttacker(), p)) return;
                // Compared by reference; the slot is cleared so that the next hit is judged
                // normally.
                if (ReferenceEquals(hit, _droppedHit)) { _droppedHit = null; return; }
                if (IsCaveMob(__instance)) return; // cave mobs cost no side's standing
                if (ThorQuests.IsBounty(__instance)) return; // the ledger's own quarry are marks, not the side's kin
                FactionSide s = SideOf(__instance);
                FactionSide wild = null;
                // A creature with no side may still be a wild; only its death matters, and it
                // costs no standing.
                if (s == null) { // a wild thing's kill counts toward its quest
                    if (__instance.IsDead())
                    {
                        wild = WildOf(__instance);
                        if (wild != null && _wildKilled.Add(__instance.GetInstanceID()))
                        { // DamagePost can fire more than once per death: each kill is counted once
                            // Past 500 entries the whole set is cleared.
                            if (_wildKilled.Count > 500) _wildKilled.Clear();
                            bool foe = false;
                            try { var m = EternalNemesisSystem.NemesisFeature.Manager; foe = m != null && m.IsNemesis(__instance); } catch { }
                            FactionQuests.OnKill(p, wild, foe);
                        }
                    }
                    return;
                }
                Load(p);
                // a king's pledged side does not hold his blows against him
                if (King && IsPledged(s) && !TurnedAgainst(s)) return;
                // Any counted hit, lethal or not, marks the creature angry and provokes its whole
                // side for 90 s, so AtPeace fails for the side until then.
                _angry.Add(__instance.GetInstanceID());
                _provoked[s.Id] = Time.time + 90f;
                if (__instance.IsDead())
                {
                    bool foe = false;
                    try { var m = EternalNemesisSystem.NemesisFeature.Manager; foe = m != null && m.IsNemesis(__instance); } catch { }
                    // Pledged to the Greydwarf side, the first nine kills within 300 s return
                    // early, with no standing loss and no quest credit. The tenth turns the side,
                    // costs 1 (5 for a nemesis), and counts as the first of the five deaths that
                    // end the turning. Later kills while ten stay inside the window repeat this
                    // path.
                    if (IsPledged(s))
                    {
                        // a pledged side's kills count only when ten of them die within the window
                        List<float> times;
                        if (!_pledgeKillTimes.TryGetValue(s.Id, out times)) _pledgeKillTimes[s.Id] = times = new List<float>();
                        times.Add(Time.time);
                        if (RecentPledgeKills(s) < PledgeKillsBeforeStanding) return;
                        MarkTurned(p, s);
                        Add(p, s, foe ? -5f : -1f);
                        NoteTurnedDeath(p, s);
                    }
                    else
                    {
                        // Each kill costs 1, or 5 for a promoted nemesis; a turned side also
                        // counts the death toward ending its turning.
                        Add(p, s, foe ? -5f : -1f); // a promoted one costs more
                        if (TurnedAgainst(s)) NoteTurnedDeath(p, s);
                    }
                    FactionQuests.OnKill(p, s, foe);
                }
                else
                {
                    float last; // an AoE sweep is one blow, not twenty
                    // Hits on one side within one second cost at most once; the stamp is kept per
                    // side, not per creature.
                    if (_hitAt.TryGetValue(s.Id, out last) && Time.time - last < 1f) return;
                    _hitAt[s.Id] = Time.time;
                    // Pledged, unturned sides lose nothing for hits; any other side loses 0.2, so
                    // a side at -5 needs 125 separate hits to reach -30.
                    if (!IsPledged(s) || TurnedAgainst(s)) Add(p, s, -0.2f); // quiet: a hit is not a break
                }
            }
            catch { }
        }

        static double Day()
        {
            // The in-game day from the network time; 0 until both the environment and the network
            // are up.
            if (EnvMan.instance != null && ZNet.instance != null)
                return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            return 0;
        }

        internal static string Scaled(string cost, int k)
        {
            // Multiplies every integer amount in a comma list of Prefab:amount pairs: ("Resin:25",
            // 3) gives "Resin:75". A part without exactly one colon, or whose amount is not an
            // integer, is kept trimmed but unscaled.
            var parts = new System.Collections.Generic.List<string>();
            foreach (string part in cost.Split(','))
            {
                string[] kv = part.Split(':');
                int v;
                parts.Add(kv.Length == 2 && int.TryParse(kv[1].Trim(), out v)
                    ? kv[0].Trim() + ":" + v * k : part.Trim());
            }
            return string.Join(",", parts.ToArray());
        }

        internal static string OfferCost(FactionSide s)
        {
            // The cost doubles when Hostile: the Greydwarf side at -40 asks "Resin:50".
            return Standing(s) <= HostileAt ? Scaled(s.Offering.Value, 2) : s.Offering.Value;
        }

        // the item an offering wants: the first prefab in the cost
        internal static string ItemOf(FactionSide s)
        {
            string c = s.Offering.Value ?? "";
            int colon = c.IndexOf(':');
            // Without a colon, or with a colon at the start, the whole string is the item:
            // "Crystal:6" gives "Crystal".
            return (colon > 0 ? c.Substring(0, colon) : c).Trim();
        }

        internal static string ItemName(FactionSide s)
        {
            try
            {
                // Uses the item's localized display name; any failure falls back to the prefab
                // name.
                GameObject go = ObjectDB.instance.GetItemPrefab(ItemOf(s));
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d != null) return Localization.instance.Localize(d.m_itemData.m_shared.m_name);
            }
            catch { }
            return ItemOf(s);
        }

        internal static string Offer(Player p, FactionSide s)
        {
            // Names the biome's altar and the item to place, not the amount.
            return "Offerings are made at the " + s.BiomeName + " altar: put " + ItemName(s) + " on it.";
        }

        static void AltarHoverPost(OfferingBowl __instance, ref string __result)
        {
            try
            {
                // Appends one line for each available side whose biome matches the bowl's
                // position, so any offering bowl in that biome advertises it.
                if (Enabled == null || !Enabled.Value || __instance == null) return;
                Heightmap.Biome biome = Heightmap.FindBiome(__instance.transform.position);
                var sb = new System.Text.StringBuilder();
                foreach (var s in Sides)
                    if (s.Biome == biome && Available(s))
                    {
                        float v = Standing(s);
                        sb.Append("\n<color=#9fd8ff>Eternal:</color> offer ").Append(ItemName(s))
                          .Append(" to earn standing with ").Append(s.Name).Append(" (").Append(Rank(v)).Append(')');
                    }
                if (sb.Length > 0) __result = __result + sb.ToString();
            }
            catch { }
        }

        static bool AltarPrefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Only the local player's own offerings are intercepted.
                if (!Enabled.Value || item == null || user == null || !ReferenceEquals(user, Player.m_localPlayer))
                    return true;
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                if (prefab.Length == 0) return true;
                Heightmap.Biome biome = Heightmap.FindBiome(__instance.transform.position);
                foreach (var s in Sides)
                {
                    if (s.Biome != biome || !Available(s)) continue;
                    // Only the item is compared, case-insensitively. On a match Give runs,
                    // __result is set true, and the original UseItem is skipped; anything else
                    // falls through to the game's bowl.
                    if (!string.Equals(ItemOf(s), prefab, StringComparison.OrdinalIgnoreCase)) continue;
                    Player p = (Player)user;
                    string msg = Give(p, s, item);
                    p.Message(MessageHud.MessageType.Center, msg);
                    __result = true;
                    return false;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Altar offering skipped: " + e.Message); }
            return true;
        }

        // the one give path for in-world offerings and the group UI: remove first, then standing
        internal static string Give(Player p, FactionSide s, ItemDrop.ItemData item)
        {
            // The checks run in order, then one item is removed, then the daily stamp is written,
            // and only then does standing change.
            Load(p);
            float v = Standing(s);
            if (!Available(s)) return "Nothing answers yet. Fader must fall first.";
            if (Pledge(s.Pair) != 0 && Pledge(s.Pair) != s.Index + 1)
                return EternalLocalization.F("faction.rival_refusal", "{0} will not take offerings from one who has pledged to their rivals.", s.Name);
            // Offerings stop at min(45, Cap), which is 45 whether or not the side is pledged; a
            // side below zero is never stopped here.
            if (v >= 0f && v >= Math.Min(45f, Cap(s)))
                return EternalLocalization.F("faction.offer_cap", "{0} have nothing more to give for offerings. Deeds earn the rest.", s.Name);
            // The stamp is "day|count" under "eternal_fac_off_" + side id; a stamp from another
            // day counts as zero offerings.
            string dk = "eternal_fac_off_" + s.Id;
            string stamp;
            double today = Math.Floor(Day());
            int offered = 0;
            if (p.m_customData != null && p.m_customData.TryGetValue(dk, out stamp))
            {
                string[] sp = stamp.Split('|');
                double d; int n;
                if (sp.Length == 2 && double.TryParse(sp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    && int.TryParse(sp[1], out n) && d == today) offered = n;
            }
            // The limit of 12 per day applies only at peace; a bid for peace is never refused by
            // it.
            if (v >= PeaceLine && offered >= 12)
                return EternalLocalization.F("faction.daily_limit", "You have made enough offerings to {0} today.", s.Name);
            p.GetInventory().RemoveItem(item, 1);
            Save(p, dk, today.ToString("0", CultureInfo.InvariantCulture) + "|" + (offered + 1));
            // Below peace, any single offering sets standing to 10, ends the side's provocation,
            // and clears _angry for every side.
            if (v < PeaceLine)
            {
                // an offering is a bid for peace
                Put(p, s, 10f);
                _provoked.Remove(s.Id);
                _angry.Clear();
                return EternalLocalization.F("faction.peace_made", "{0} accept your offering. There is peace.", s.Name);
            }
            // The n-th offering of the day adds 2.5·0.85^(n-1): 2.5, then 2.125, then about 1.81;
            // the twelfth adds about 0.42.
            Add(p, s, 2.5f * Mathf.Pow(0.85f, offered));
            return EternalLocalization.F("faction.regard_grows", "{0} accept your offering. Their regard grows.", s.Name);
        }

        internal static string DoPledge(Player p, FactionSide s)
        {
            // A first pledge in a pair needs a free slot under MaxPledges and standing of at least
            // 30. Switching within a pair needs the cooldown to have passed and costs triple the
            // offering.
            Load(p);
            int cur = Pledge(s.Pair);
            if (cur == s.Index + 1) return EternalLocalization.F("faction.already_pledged", "You are already pledged to {0}.", s.Name);
            if (cur == 0)
            {
                int held = 0;
                // Counts the pairs holding any nonzero pledge.
                foreach (var pr in Pairs) if (Pledge(pr[0]) != 0) held++;
                if (MaxPledges != null && held >= MaxPledges.Value)
                    return "You can be pledged to only " + MaxPledges.Value + " side" + (MaxPledges.Value == 1 ? "" : "s") + ". "
                        + "To pledge to " + s.Name + ", change one of your other pledges to its rival first.";
                if (Standing(s) < TrustedAt)
                    return EternalLocalization.F("faction.trust_required", "{0} pledge themselves only to those they trust (standing {1}).", s.Name, TrustedAt);
            }
            else
            {
                string ds; double d;
                // Measured from the stored pledge day: pledged on day 10 with a 5-day cooldown,
                // asking on day 12.3 reports Ceiling(2.7) = 3 days.
                if (p.m_customData != null && p.m_customData.TryGetValue("eternal_fac_pledged_" + s.Pair, out ds)
                    && double.TryParse(ds, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    && Day() < d + PledgeCooldownDays.Value)
                    return EternalLocalization.F("faction.cooldown", "You pledged recently. Wait {0} more day(s).", Math.Ceiling(d + PledgeCooldownDays.Value - Day()));
                string cost = Scaled(s.Offering.Value, 3);
                // CanAfford is checked before TryPay, and both failures show the same price.
                if (!StoneSense.CanAfford(p, cost)) return "To change sides, " + s.Name + " ask for " + StoneSense.PriceTextOf(cost) + ".";
                if (!StoneSense.TryPay(p, cost)) return "To change sides, " + s.Name + " ask for " + StoneSense.PriceTextOf(cost) + ".";
            }
            _pledge[s.Pair] = s.Index + 1;
            Save(p, "eternal_fac_pledge_" + s.Pair, (s.Index + 1).ToString());
            Save(p, "eternal_fac_pledged_" + s.Pair, Day().ToString("0.##", CultureInfo.InvariantCulture));
            // Put bypasses Cap; through NoTwoFriends, it also returns the rival to a stranger's
            // standing if the rival was at peace. The old side's stored standing is not changed
            // here.
            if (Standing(s) < TrustedAt) Put(p, s, TrustedAt); // a pledge is trusted on the spot
            return EternalLocalization.F("faction.pledge_solo", "You pledge yourself to {0}.", s.Name);
        }

        internal static string Revoke(Player p, FactionSide s)
        {
            Load(p);
            // Clears the pledge, lowers standing to at most 49 and sends any aid away; a failure
            // while sending aid away is ignored.
            if (Pledge(s.Pair) != s.Index + 1) return EternalLocalization.F("faction.not_pledged", "You are not pledged to {0}.", s.Name);
            _pledge[s.Pair] = 0;
            Save(p, "eternal_fac_pledge_" + s.Pair, "0");
            Put(p, s, Mathf.Min(Standing(s), 49f)); // back under the unpledged cap
            try { FactionEnvoys.SendAidAway(p, false); }
            catch { }
            return EternalLocalization.F("faction.pledge_revoked", "You give up your pledge to {0}.", s.Name);
        }

        // ---- keys, window and heat -----------------------------------------
        internal static void Tick()
        {
            if (Enabled == null || !Enabled.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // While the window is open its own Tick runs instead of the key check. The key opens
            // the window only with no modal, typing, chat, console or text input active and the
            // player alive.
            if (FactionUI.IsOpen) FactionUI.Tick();
            else if (Key != null && Input.GetKeyDown(Key.Value) && !ModalInput.IsModal && !ModalInput.Typing
                && !p.IsDead() && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible())
                FactionUI.Open();
            if (EnvoyUI.IsOpen) EnvoyUI.Tick();
            FactionEnvoys.Tick(p);

            // Heat runs at most once per 12 seconds of accumulated frame time, and errors there
            // are logged at debug level.
            _heat += Time.deltaTime;
            if (_heat < 12f) return;
            _heat = 0f;
            try { Heat(p); }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Factions heat skipped: " + e.Message); }
        }

        // A biome turns ugly when the player is hated there. Only creatures that are close to the
        // player may be promoted, so standing with the factions tracks what the player lives around.
        static void Heat(Player p)
        {
            var mgr = EternalNemesisSystem.NemesisFeature.Manager;
            if (mgr == null) return;
            // no heat in caves
            if (ScaryCaveSkyDungeon.IsInCave(p.transform.position)) return;
            Heightmap.Biome playerBiome = Heightmap.FindBiome(p.transform.position);
            foreach (var s in Sides)
            {
                bool turned = TurnedAgainst(s);
                // a turned side is hunted in any biome; the nemesis manager decides whether a promotion is taken
                if (!turned && s.Biome != playerBiome) continue;
                float v = Standing(s);
                if (!turned && v > HostileAt) continue;
                // pressure scales with how hated they are; a turned side fights at full pressure in any biome
                float heat = turned ? 1f : Mathf.Clamp01((HostileAt - v) / 40f);
                int strikes = 1 + Mathf.RoundToInt(heat * 2f);
                float odds = 0.3f + 0.4f * heat;

                // Candidates are live, untamed, not yet nemesis members of this side within 70 m
                // of the player.
                var pool = new List<Character>();
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || c.IsTamed()) continue;
                    if (!ReferenceEquals(SideOf(c), s)) continue;
                    if ((c.transform.position - p.transform.position).sqrMagnitude > Nearness) continue;
                    if (mgr.IsNemesis(c)) continue;
                    pool.Add(c);
                }
                // Each strike removes a random candidate from the pool, so no creature is tried
                // twice in one pass; whether a promotion is taken is up to TryPromote.
                for (int i = 0; i < strikes && pool.Count > 0; i++)
                {
                    int idx = UnityEngine.Random.Range(0, pool.Count);
                    Character c = pool[idx]; pool.RemoveAt(idx);
                    if (UnityEngine.Random.value <= odds) mgr.TryPromote(c);
                }
            }
        }
    }
}
