/*
 * Keeps a state string per player for each of seven bosses in the player's custom data, and turns
 * a beaten boss into a stronger, faster "Echo" when it is raised again. A boss moves from queued
 * (a day number) to reforming (a time in seconds) and then either back to queued or to free,
 * driven by Tick once a second; while one is reforming its trophy whispers and its biome spawns
 * Nemesis copies of nearby creatures. An altar offering for such a boss is held by OfferPre and
 * made again by AnswerOffer once Frame sees a key press. The boss that then spawns is queued from
 * Awake, picked up in TickInner and handed to Resolve. Resolve writes the echo's name into the
 * boss's network data, which is what IsEcho, and through it the drop, damage, projectile and speed
 * code, reads. Apply must run first, since every patch and tick reads its config entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia {
    // Echoes. A boss the player has beaten (in this world) comes back as an ECHO until every boss has
    // been beaten: its trophy whispers, its biome keeps sending Nemesis creatures, and when its altar is
    // raised the same boss returns, stronger and faster, as an Echo ("Grown" after it has become free
    // to raise). Beating the Echo ends that boss's reforming. The next boss begins to reform some game
    // days later. Needs EternalNemesisSystem for the creatures.
    internal static class EchoBosses {
        internal static ConfigEntry<bool> Enabled, Whispers;
        internal static ConfigEntry<float> PressureSeconds;   // period while in the biome, seconds
        /// <summary>
        /// Read in Resolve and multiplied by the echo's rank: 0.25 at rank 3 adds 0.75 to both the
        /// damage and the health factor.
        /// </summary>
        internal static ConfigEntry<float> GrowthPerDefeat;   // +25% per fall, per Echo
        internal static ConfigEntry<float> EchoSpeed;         // how much faster an Echo runs and attacks
        internal static ConfigEntry<float> WeaknessMultiplier;// weak types hit for 2x
        internal static ConfigEntry<float> ProjectileSpeed;   // how much faster a projectile an Echo throws flies
        /// <summary>
        /// Used both by Repeat, as a health-only bonus, and as the base health factor of every echo
        /// in Resolve.
        /// </summary>
        internal static ConfigEntry<float> RepeatHealth;      // how much more health a boss the player already beat has, and an Echo has
        internal static ConfigEntry<bool> AccurateAim;        // what an Echo throws is aimed at you
        internal static ConfigEntry<KeyCode> EchoKey, NormalKey;   // what to face when raising a boss whose Echo is due (the Echo, or the normal boss: same Echo progress either way)
        /// <summary>
        /// ReformsBeforeFree is compared with the player's fall count when a reforming echo dies;
        /// DelayDays is added to the current day number inside q stamps.
        /// </summary>
        internal static ConfigEntry<int> ReformsBeforeFree, DelayDays; // how many Echoes before a boss stops reforming on its own, and how long before the next boss begins to reform
        internal static ConfigEntry<string> NoKeyDrops;   // items an Echo boss does not drop (the boss's world keys: the next biome's key)
        // Per boss, for the player: none = not yet noted, q = waiting for its day, r = reforming as an echo,
        // e = free to raise as an echo at its altar, x = beaten before this mod came.
        const string BaselineKey = "eternal_echo_baseline";
        /// <summary>
        /// A non-empty NameKey string in a boss's network data is the one mark IsEcho checks, so
        /// writing it is what turns a boss into an echo.
        /// </summary>
        const string DataPrefix = "eternal_echo_", NameKey = "ed_echo";   // per boss: the state for the player; and the echo's own name on the boss
        /// <summary>
        /// Binds the config entries and installs the Harmony patches. Each target is looked up by
        /// reflection and its patch is skipped when the lookup fails, so a game build without one
        /// of them loses only that feature.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony h, ConfigFile cfg) {
            Enabled = cfg.Bind("Factions", "Enabled", true, EternalLocalization.ConfigText("While you have not beaten every boss, a boss you have beaten reforms as an echo: its trophy whispers, its biome sends more and more Nemesis creatures at you, and when you raise it at its altar it comes as \"Echo of ...\" (the same boss, the same loot). Beat the echo to end it."));
            DelayDays = cfg.Bind("Factions", "DelayDays", 100, new ConfigDescription(EternalLocalization.ConfigText("How many in-game days after a boss falls (or after the last echo is beaten) before the next boss begins to reform."), new AcceptableValueRange<int>(0, 1000)));
            ReformsBeforeFree = cfg.Bind("Factions", "ReformsBeforeFree", 1, new ConfigDescription(EternalLocalization.ConfigText("After you have beaten a boss's echo this many times it stops reforming on its own (default 1: each boss reforms as an echo once). From then on you raise it at its altar whenever you like, and it grows stronger each time it falls."), new AcceptableValueRange<int>(1, 100)));
            GrowthPerDefeat = cfg.Bind("Factions", "GrowthPerDefeat", 0.25f, new ConfigDescription(EternalLocalization.ConfigText("How much stronger a free-to-raise echo is each time it has fallen (0.25 = 25% more health and damage per fall, with no limit)."), new AcceptableValueRange<float>(0f, 5f)));
            EchoSpeed = cfg.Bind("Factions", "EchoSpeed", 3f, new ConfigDescription(EternalLocalization.ConfigText("How many times faster an echo moves and attacks, so it gets through its mechanics sooner (1 = normal speed)."), new AcceptableValueRange<float>(1f, 10f)));
            WeaknessMultiplier = cfg.Bind("Factions", "WeaknessMultiplier", 2f, new ConfigDescription(EternalLocalization.ConfigText("Damage of a type the echo is weak to is multiplied by this (1 = as the normal boss)."), new AcceptableValueRange<float>(1f, 10f)));
            ProjectileSpeed = cfg.Bind("Factions", "ProjectileSpeed", 2f, new ConfigDescription(EternalLocalization.ConfigText("How many times faster the things an echo throws at you fly."), new AcceptableValueRange<float>(1f, 10f)));
            RepeatHealth = cfg.Bind("Factions", "RepeatHealthBonus", 0.2f, new ConfigDescription(EternalLocalization.ConfigText("A boss you have beaten before, and every echo, has this much more health than its base (0.20 = +20%). An echo that has grown adds its growth on top."), new AcceptableValueRange<float>(0f, 5f)));
            AccurateAim = cfg.Bind("Factions", "AccurateAim", true, EternalLocalization.ConfigText("What an echo throws is aimed at you, leading your movement."));
            // One-time migration: while the stored revision is below 1, a stored ReformsBeforeFree
            // of 5 becomes 1. The revision is then raised, so a 5 the user sets later is left
            // alone.
            var echoRevision = StateFlags.GetInt(cfg, "Factions", "EchoRuleRevision", "Used by the mod to update old default values once. Leave it as it is.");
            if (echoRevision.Value < 1) {
                if (ReformsBeforeFree.Value == 5)
                    ReformsBeforeFree.Value = 1;
                echoRevision.Value = 1;
            }
            EchoKey = cfg.Bind("Factions", "ChooseEchoKey", KeyCode.Y, EternalLocalization.ConfigText("When you raise a boss whose echo is due, press this to face the echo."));
            NormalKey = cfg.Bind("Factions", "ChooseNormalKey", KeyCode.U, EternalLocalization.ConfigText("...and this to face the normal boss instead (it counts the same toward the echo, but is not stronger or faster)."));
            Whispers = cfg.Bind("Factions", "TrophyWhispers", true, EternalLocalization.ConfigText("The trophy of a reforming boss, in your bag, whispers to you now and then."));
            PressureSeconds = cfg.Bind("Factions", "PressureSeconds", 12f, new ConfigDescription(EternalLocalization.ConfigText("While you stand in a reforming boss's biome: how often (seconds) some creature near you may rise as a Nemesis."), new AcceptableValueRange<float>(3f, 120f)));
            NoKeyDrops = cfg.Bind("Factions", "NoKeyDrops", "HardAntler,CryptKey,Wishbone,DragonTear,YagluthDrop,QueenDrop,FaderDrop,KallFimbulbringerDrop", EternalLocalization.ConfigText("(4.2.1, not compiled, untested) Items an echo boss does NOT drop: the boss's world keys (the progression items that open the next biome). Everything else it dropped before (trophy, materials, loot) still drops. The boss's own world key (defeated_...) is already set when its echo comes, so killing an echo changes nothing there."));
            {
                // The prefix writes a bool __result, so it is attached only when this exact
                // overload exists and returns bool.
                var offer = AccessTools.Method(typeof(OfferingBowl), "UseItem", new Type[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
                if (offer != null && offer.ReturnType == typeof(bool))
                    h.SafePatch(offer, prefix: new HarmonyMethod(typeof(EchoBosses), "OfferPre"));
            }
            {   // an echo drops no world keys
                // Filtering runs after the drop list is built, so the boss's other drops stay in
                // the list.
                var m = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
                if (m != null)
                    h.SafePatch(m, postfix: new HarmonyMethod(typeof(EchoBosses), "DropsPostfix"));
            }
            {
                // Every new character passes through here; only those with a known defeat key are
                // queued for TickInner.
                var awake = AccessTools.Method(typeof(Character), "Awake");
                if (awake != null)
                    h.SafePatch(awake, postfix: new HarmonyMethod(typeof(EchoBosses), "AwakePostfix"));
            }
            // Every overload named RPC_Damage is patched. DamagePrefix takes __args and searches
            // them for the HitData, so it does not depend on one signature.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Character)))
                if (m.Name == "RPC_Damage")
                    h.SafePatch(m, prefix: new HarmonyMethod(typeof(EchoBosses), "DamagePrefix"));
            {
                // A prefix on Setup can replace the velocity argument by ref before the method
                // body receives it.
                var setup = AccessTools.Method(typeof(Projectile), "Setup");
                if (setup != null)
                    h.SafePatch(setup, prefix: new HarmonyMethod(typeof(EchoBosses), "ProjectilePrefix"));
            }
            {
                // The postfix replaces a string result, so it is attached only when the method
                // returns string.
                var hover = AccessTools.Method(typeof(Character), "GetHoverName");
                if (hover != null && hover.ReturnType == typeof(string))
                    h.SafePatch(hover, postfix: new HarmonyMethod(typeof(EchoBosses), "HoverPostfix"));
            }
        }
        /// <summary>
        /// Maps a global defeat key to its entry in All. Null or empty keys and keys of other
        /// creatures give null, which is how the patches tell listed bosses from other characters.
        /// </summary>
        static Boss ByKey(string key) {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var b in All)
                if (b.Key == key) return b;
            return null;
        }
        // ----- the offering -----
        const string CountPrefix = "eternal_echo_n_", RepeatKey = "ed_echo_h", FactorKey = "ed_echo_f";
        // The offering. Raising a boss whose Echo is due is held back and asks first; the answer makes the
        // offering again and is carried over to the boss that appears. A boss that appears without an
        // answer asks on its own, and falls back to the normal boss when nothing is pressed.
        static OfferingBowl _offBowl; static Humanoid _offUser; static ItemDrop.ItemData _offItem;
        /// <summary>
        /// Set by AnswerOffer only around its own UseItem call, so OfferPre lets that call through
        /// instead of holding it again. A finally clears it, so a throwing call cannot leave it
        /// set.
        /// </summary>
        static bool _passOnce;
        /// <summary>
        /// The altar answer waiting for its boss: which boss, whether the echo was chosen, and the
        /// time after which TickInner ignores it (90 seconds after the answer).
        /// </summary>
        static Boss _decB; static bool _decEcho; static float _decUntil;
        /// <summary>
        /// The parsed NoKeyDrops set and the text it came from, so the set is rebuilt only when the
        /// config text changes.
        /// </summary>
        static HashSet<string> _noKeys; static string _noKeysSrc;
        /// <summary>
        /// The held offering. Only one is kept at a time; its prompt repeats every 3 seconds until
        /// _offUntil, 25 seconds after it was held.
        /// </summary>
        static Boss _offBoss; static float _offUntil, _offShown;
        /// <summary>
        /// The question asked by a boss that appeared without an altar answer: _pb is its entry,
        /// _pFree whether its state was e, and _pUntil the 30-second deadline.
        /// </summary>
        static Boss _pb; static bool _pFree; static float _pUntil, _pShown;
        /// <summary>
        /// A non-null _pc means a question is open. TickInner asks no second boss while it is set,
        /// and Resolve clears it first.
        /// </summary>
        static Character _pc;
        /// <summary>
        /// _acc throttles Tick to once a second. _pressureAt and _whisperAt are Time.time deadlines
        /// that are reset when a boss starts reforming.
        /// </summary>
        static float _acc, _pressureAt, _whisperAt;
        /// <summary>
        /// Order matters: Reforming and the start-of-reforming loop take the first match in this
        /// order. When two queued bosses come due on the same day, the one listed earlier starts
        /// first.
        /// </summary>
        static readonly Boss[] All = new Boss[] {
            new Boss("defeated_eikthyr", "Eikthyr", "TrophyEikthyr", Heightmap.Biome.Meadows, "the Meadows"),
            new Boss("defeated_gdking", "The Elder", "TrophyTheElder", Heightmap.Biome.BlackForest, "the Black Forest"),
            new Boss("defeated_bonemass", "Bonemass", "TrophyBonemass", Heightmap.Biome.Swamp, "the Swamp"),
            new Boss("defeated_dragon", "Moder", "TrophyDragonQueen", Heightmap.Biome.Mountain, "the Mountains"),
            new Boss("defeated_goblinking", "Yagluth", "TrophyGoblinKing", Heightmap.Biome.Plains, "the Plains"),
            new Boss("defeated_queen", "The Queen", "TrophySeekerQueen", Heightmap.Biome.Mistlands, "the Mistlands"),
            new Boss("defeated_fader", "Fader", "TrophyFader", Heightmap.Biome.AshLands, "the Ashlands"),
        };
        /// <summary>
        /// Key is the global key set on defeat and also the suffix of the player's data keys.
        /// Trophy is matched against inventory drop prefab names, and Place is used in messages.
        /// </summary>
        sealed class Boss {
            internal string Key, Name, Trophy, Place; internal Heightmap.Biome Biome;
            internal Boss(string key, string name, string trophy, Heightmap.Biome biome, string place) { Key = key; Name = name; Trophy = trophy; Biome = biome; Place = place; }
        }
        /// <summary>
        /// Bosses seen in Awake. They wait here until their network view is valid, so TickInner can
        /// read their network data.
        /// </summary>
        static readonly List<Character> _fresh = new List<Character>();
        /// <summary>
        /// Echoes, and normal bosses faced in an echo's place, are kept here until they die, so the
        /// fall can be counted.
        /// </summary>
        static readonly List<Character> _tracked = new List<Character>();
        /// <summary>
        /// Per boss, the Time.time when TickInner began waiting for the PovBridge roll flag. The
        /// wait gives up after 8 seconds.
        /// </summary>
        static readonly Dictionary<Character, float> _decWait = new Dictionary<Character, float>();   // Path of Valheiman can take a moment to roll a boss
        /// <summary>
        /// Characters already sped up by MakeFast, so their fields are multiplied only once. Frame
        /// also walks this set to keep their animator speed up.
        /// </summary>
        static readonly HashSet<Character> _fast = new HashSet<Character>();
        static readonly Dictionary<Character, Animator> _anims = new Dictionary<Character, Animator>();   // per-Echo, so the per-frame pass reads a cached reference instead of walking the model's children every frame
        /// <summary>
        /// Float fields of Character multiplied by EchoSpeed. MakeFast skips any name that is
        /// missing or not a float in the running game build.
        /// </summary>
        static readonly string[] SpeedFields = { "m_speed", "m_runSpeed", "m_walkSpeed", "m_swimSpeed", "m_flySlowSpeed", "m_flyFastSpeed", "m_acceleration", "m_turnSpeed", "m_runTurnSpeed", "m_flyTurnSpeed" };
        /// <summary>
        /// Harmony prefix on OfferingBowl.UseItem. Returning false skips the game's method with a
        /// false result, so no items are used and no boss spawns until AnswerOffer makes the
        /// offering again. Each failed check returns true and lets the normal offering run.
        /// </summary>
        static bool OfferPre(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result) {
            try {
                if (_passOnce) { _passOnce = false; return true; }   // the offering made again after the answer
                if (Enabled == null || !Enabled.Value) return true;
                var p = Player.m_localPlayer;
                // Only the local player's own offering of the bowl's boss item is considered;
                // anything else, or a bowl without its boss item or prefab, goes through
                // unchanged.
                if (p == null || user != p || item == null || item.m_shared == null || __instance == null || __instance.m_bossItem == null || __instance.m_bossPrefab == null) return true;
                if (item.m_shared.m_name != __instance.m_bossItem.m_itemData.m_shared.m_name) return true;
                // With too few items the game's own method runs and handles that case.
                if (p.GetInventory().CountItems(item.m_shared.m_name, -1, true) < __instance.m_bossItems) return true;
                var bossChar = __instance.m_bossPrefab.GetComponent<Character>();
                // A boss outside All, or one whose global key is not set yet (a first raising), is
                // not held.
                var b = bossChar != null ? ByKey(bossChar.m_defeatSetGlobalKey) : null;
                if (b == null || !Defeated(b)) return true;
                var s = Get(p, b);
                // The offering is held only when the boss is free to raise (e) or is the one
                // reforming now; a queued or x boss is raised normally.
                if (!(s != null && s.StartsWith("e")) && Reforming(p) != b) return true;
                // A second offering made while one is held is blocked but not stored; the first
                // one keeps its deadline.
                if (_offBowl == null) {
                    _offBowl = __instance; _offUser = user; _offItem = item; _offBoss = b;
                    _offUntil = UnityEngine.Time.time + 25f; _offShown = 0f;
                }
                __result = false;
                return false;
            } catch (Exception ex) {
                BrareViaPlugin.Log.LogWarning("Echoes: altar question skipped: " + ex.Message);
                return true;
            }
        }
        /// <summary>
        /// Called each frame from Frame. Drops the held offering when the player is missing or dead
        /// or the 25 seconds have passed, repeats the prompt every 3 seconds, and turns a key press
        /// into an answer.
        /// </summary>
        static void OfferFrame() {
            if (_offBowl == null) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || UnityEngine.Time.time >= _offUntil || _offUser == null || _offItem == null) {
                _offBowl = null; _offUser = null; _offItem = null; _offBoss = null;
                if (p != null && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "The offering is not made.");
                return;
            }
            if (UnityEngine.Time.time >= _offShown && MessageHud.instance != null) {
                _offShown = UnityEngine.Time.time + 3f;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#B28DFF>Raise " + _offBoss.Name + " as an Echo?</color> Press [" + EchoKey.Value.ToString() + "] for the Echo (stronger, faster, no world keys), or [" + NormalKey.Value.ToString() + "] for the normal " + _offBoss.Name + ". Both count the same.");
            }
            // Keys typed into chat, the console or a text box are not taken as answers.
            if (TextBusy()) return;
            if (UnityEngine.Input.GetKeyDown(EchoKey.Value)) { AnswerOffer(true); return; }
            if (UnityEngine.Input.GetKeyDown(NormalKey.Value)) AnswerOffer(false);
        }
        /// <summary>
        /// Clears the held offering first, then records the answer so TickInner can apply it to the
        /// boss that spawns. It then makes the offering again through the game's UseItem with
        /// _passOnce set. If UseItem returns false or throws, the recorded answer is dropped, since
        /// no boss will come.
        /// </summary>
        static void AnswerOffer(bool echo) {
            var bowl = _offBowl; var user = _offUser; var item = _offItem; var b = _offBoss;
            _offBowl = null; _offUser = null; _offItem = null; _offBoss = null;
            if (bowl == null || user == null || item == null || b == null) return;
            _decB = b; _decEcho = echo; _decUntil = UnityEngine.Time.time + 90f;
            _passOnce = true;
            bool used = false;
            try { used = bowl.UseItem(user, item); }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Echoes: the offering could not be made: " + ex.Message); }
            finally { _passOnce = false; }
            if (!used) _decB = null;
        }
        /// <summary>
        /// Only bosses marked as echoes lose drops, so a normal boss faced in an echo's place keeps
        /// its keys. Example: the list " A, b ,,C" parses to {A, b, C}, and a drop whose prefab
        /// name is c is removed, since the set ignores case.
        /// </summary>
        static void DropsPostfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result) {
            try {
                if (__result == null || __instance == null || NoKeyDrops == null) return;
                var c = __instance.GetComponent<Character>();
                if (c == null || string.IsNullOrEmpty(c.m_defeatSetGlobalKey) || !IsEcho(c)) return;
                string src = NoKeyDrops.Value ?? "";
                // The set is rebuilt on first use and whenever the config text differs from the
                // text it was built from.
                if (_noKeys == null || src != _noKeysSrc) {
                    _noKeysSrc = src;
                    _noKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var k in src.Split(',')) { var name = k.Trim(); if (name.Length > 0) _noKeys.Add(name); }
                }
                // Drops are compared by prefab name, so instance suffixes on the drop object do
                // not matter.
                __result.RemoveAll(kv => kv.Key != null && _noKeys.Contains(Utils.GetPrefabName(kv.Key)));
            } catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Echo drop filter failed: " + ex.Message); }
        }
        /// <summary>
        /// Exceptions are swallowed so a failure here cannot break the character's Awake.
        /// </summary>
        static void AwakePostfix(Character __instance) {
            try { if (__instance != null && ByKey(__instance.m_defeatSetGlobalKey) != null) _fresh.Add(__instance); } catch { }
        }
        /// <summary>
        /// Shows the echo's stored name, such as "Echo of Moder, Grown 2", in place of the normal
        /// hover name. Bosses with no stored name keep theirs.
        /// </summary>
        static void HoverPostfix(Character __instance, ref string __result) {
            try {
                if (__instance == null || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey)) return;
                var v = __instance.GetComponent<ZNetView>();
                var z = v != null && v.IsValid() ? v.GetZDO() : null;
                string name = z != null ? z.GetString(NameKey, "") : "";
                if (!string.IsNullOrEmpty(name)) __result = name;
            } catch { }
        }
        /// <summary>
        /// State is stored in the player's custom data under DataPrefix plus the boss key, and
        /// reading an unset key gives null. Set does nothing when the custom data is null.
        /// </summary>
        static string Get(Player p, Boss b) { string s; return p.m_customData != null && p.m_customData.TryGetValue(DataPrefix + b.Key, out s) ? s : null; }
        static void Set(Player p, Boss b, string v) { if (p.m_customData != null) p.m_customData[DataPrefix + b.Key] = v; }
        /// <summary>
        /// Beaten means the world's global key is set, so this is per world, while the Get and Set
        /// state is per player.
        /// </summary>
        static bool Defeated(Boss b) { var z = ZoneSystem.instance; return z != null && z.GetGlobalKey(b.Key); }
        static bool AllDefeated() { foreach (var b in All) if (!Defeated(b)) return false; return true; }
        /// <summary>
        /// Turns seconds of game time into a day number. Without EnvMan it falls back to 1800
        /// seconds a day, so 3600 seconds is day 2.
        /// </summary>
        static double Day(double t) { return EnvMan.instance != null ? (double)EnvMan.instance.GetDay(t) : t / 1800.0; }
        static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        /// <summary>
        /// Reads the number after the state letter. "e", "x", null or an unparsable stamp all give
        /// 0; "q140" gives 140.
        /// </summary>
        static double TimeOf(string v) { double d; return v != null && v.Length > 1 && double.TryParse(v.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0; }
        /// <summary>
        /// Keeps at most one decimal in invariant culture: Stamp('r', 5432.17) gives "r5432.2". A q
        /// stamp holds a day number and an r stamp a time in seconds, so the two are not
        /// comparable.
        /// </summary>
        static string Stamp(char c, double t) { return c + t.ToString("0.#", CultureInfo.InvariantCulture); }   // "q" = waiting for its day, "r" = reforming since
        /// <summary>
        /// A new boss starts reforming only when this returns null.
        /// </summary>
        static Boss Reforming(Player p) {
            foreach (var b in All) { var s = Get(p, b); if (s != null && s.StartsWith("r")) return b; }
            return null;
        }

        /// <summary>
        /// Accumulates frame time and runs TickInner at most once per second. Without a local
        /// player, network or zone system the fresh-boss queue is emptied, since those characters
        /// cannot be handled then.
        /// </summary>
        internal static void Tick(float dt) {
            if (Enabled == null || !Enabled.Value) return;
            _acc += dt; if (_acc < 1f) return;
            _acc = 0f;
            var p = Player.m_localPlayer; if (p == null || ZNet.instance == null || ZoneSystem.instance == null) { _fresh.Clear(); return; }
            try { TickInner(p); } catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Echoes: " + ex.Message); }
        }
        /// <summary>
        /// Runs in this order: baseline marking, queueing newly beaten bosses, speeding echoes,
        /// handling fresh bosses, counting fallen echoes, starting a due boss, then whispers and
        /// pressure for the reforming one. Counting runs before starting, so a boss freed in this
        /// tick is no longer taken as the reforming one.
        /// </summary>
        static void TickInner(Player p) {
            double now = Now();
            // first load after the update: bosses already beaten get no echoes, only the ones beaten from now on
            bool all = AllDefeated();
            // First run for this player: each beaten boss whose state is unset or queued is marked
            // x, so only bosses beaten later get echoes. States r and e and earlier x marks are
            // kept.
            if (p.m_customData != null && !p.m_customData.ContainsKey(BaselineKey)) {
                int marked = 0;
                foreach (var b in All) if (Defeated(b)) { var s = Get(p, b); if (s == null || (!s.StartsWith("r") && !s.StartsWith("e") && s != "x")) { Set(p, b, "x"); marked++; } }
                p.m_customData[BaselineKey] = "1";
                BrareViaPlugin.Log.LogInfo("Echoes: first load, " + marked + " already-beaten boss(es) skipped; echoes begin with your next boss.");
            }
            var rising = Reforming(p);
            // a boss falls: while not all are beaten, it waits DelayDays before it may begin to reform
            if (!all) {
                foreach (var b in All)
                    if (Get(p, b) == null && Defeated(b))
                        Set(p, b, Stamp('q', Day(now) + DelayDays.Value));
            }
            // every echo in the world runs at echo speed
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey) && IsEcho(c)) MakeFast(c);
            // a boss raised near you: an Echo comes when you have asked for one, otherwise it asks
            if (_fresh.Count > 0) {
                // A copy is iterated because entries are removed, and some re-added, inside the
                // loop.
                foreach (var c in _fresh.ToArray()) {
                    if (c == null) { _fresh.Remove(c); continue; }
                    var v = c.GetComponent<ZNetView>();
                    if (v == null || !v.IsValid()) continue;   // not networked yet: looked at again next time
                    _fresh.Remove(c);
                    var b = ByKey(c.m_defeatSetGlobalKey);
                    // Only the owner of the boss's network data changes it; other clients leave it
                    // alone. Bosses carrying the ed_arch flag are skipped.
                    if (b == null || !v.IsOwner() || v.GetZDO().GetBool("ed_arch", false)) continue;
                    var s = Get(p, b);
                    bool freeEcho = s != null && s.StartsWith("e");
                    // A boss that is neither free nor the reforming one gets no question.
                    if (!freeEcho && rising != b) {
                        // a boss beaten before comes back tougher: the player paid to reach it again
                        if (Defeated(b) && (c.transform.position - p.transform.position).sqrMagnitude < 150f * 150f) Repeat(c);
                        continue;
                    }
                    // Only one question is open at a time, and a boss that already has an echo
                    // name is not asked again.
                    if (_pc != null || !string.IsNullOrEmpty(v.GetZDO().GetString(NameKey, ""))) continue;
                    if ((c.transform.position - p.transform.position).sqrMagnitude > 150f * 150f) continue;   // someone else's raising
                    if (_decB == b && UnityEngine.Time.time < _decUntil) {   // the altar's answer: Path of Valheiman may take a moment to roll the boss
                        // With PovBridge present, the boss is put back in the queue until its
                        // pt.boss.rolled flag is set, for up to 8 seconds after it was first seen,
                        // before it is scaled.
                        if (PovBridge.Present && !v.GetZDO().GetBool("pt.boss.rolled", false)) {
                            float since;
                            if (!_decWait.TryGetValue(c, out since)) _decWait[c] = since = UnityEngine.Time.time;
                            if (UnityEngine.Time.time - since < 8f) { _fresh.Add(c); continue; }   // try again next time
                        }
                        _decWait.Remove(c);
                        // An altar answer decides at once, with no question.
                        _pc = c; _pb = b; _pFree = freeEcho;
                        bool wantEcho = _decEcho; _decB = null;
                        Resolve(wantEcho);
                        continue;
                    }
                    // Without an altar answer, a 30-second question is opened; Frame shows it and
                    // Resolve closes it.
                    _pc = c; _pb = b; _pFree = freeEcho; _pUntil = UnityEngine.Time.time + 30f; _pShown = 0f;
                }
                _fresh.RemoveAll(x => x == null);
            }
            // echoes (and a normal boss faced in an echo's place) are watched until they fall
            if (AnyEcho(p)) {
                // Any boss whose network data has an echo name is added, so an echo that was
                // already named when it loaded is counted too.
                foreach (var c in Character.GetAllCharacters()) {
                    if (c == null || ByKey(c.m_defeatSetGlobalKey) == null || _tracked.Contains(c)) continue;
                    var tv = c.GetComponent<ZNetView>();
                    var tz = tv != null && tv.IsValid() ? tv.GetZDO() : null;
                    if (tz != null && !string.IsNullOrEmpty(tz.GetString(NameKey, ""))) _tracked.Add(c);
                }
                // Walks backwards so RemoveAt keeps the remaining indexes valid.
                for (int i = _tracked.Count - 1; i >= 0; i--) {
                    var c = _tracked[i];
                    if (!c.IsDead()) { if (c == null) _tracked.RemoveAt(i); continue; }
                    _tracked.RemoveAt(i);
                    var b = ByKey(c.m_defeatSetGlobalKey);
                    var s = b != null ? Get(p, b) : null;
                    // A death counts only while the boss's state is r or e; an x or q boss dying
                    // adds nothing.
                    if (s == null || !(s.StartsWith("r") || s.StartsWith("e"))) continue;
                    // Example: with ReformsBeforeFree 1, the first echo fall gives u = 1 and the
                    // boss becomes e. With 3 it is queued again after falls 1 and 2, and becomes e
                    // on the third.
                    int u = Defeats(p, b) + 1;
                    p.m_customData[CountPrefix + b.Key] = u.ToString();   // the player's own count
                    // Capitalises the first letter: "the Swamp" becomes "The Swamp".
                    string place = char.ToUpperInvariant(b.Place[0]) + b.Place.Substring(1);
                    if (s.StartsWith("r")) {
                        // after ReformsBeforeFree echoes a boss is yours to raise whenever you like, stronger each time it falls
                        if (u >= ReformsBeforeFree.Value) { Set(p, b, "e"); Say(p, "<color=#B28DFF>The echo of " + b.Name + " is broken for the last time. It will not reform on its own again, but you can raise it at its altar whenever you wish, and it grows stronger each time it falls.</color>"); }
                        else { Set(p, b, Stamp('q', Day(now) + DelayDays.Value)); Say(p, "<color=#B28DFF>The echo of " + b.Name + " is broken. " + place + " grows still, for now.</color>"); }
                        // every boss still waiting starts its wait again from now
                        foreach (var b2 in All) { var s2 = Get(p, b2); if (s2 != null && s2.StartsWith("q")) Set(p, b2, Stamp('q', Day(now) + DelayDays.Value)); }
                        // The reforming boss is over, so the start loop below may choose another
                        // one in this same tick.
                        rising = null;
                    } else Say(p, "<color=#B28DFF>The echo of " + b.Name + " falls. It will be stronger when you raise it again.</color>");
                }
            }
            // no boss is reforming: if one's day has come, it starts
            if (rising == null && !all) {
                // Takes the first queued boss in All whose day number has come, and restamps it as
                // r with the current time in seconds.
                foreach (var b in All) {
                    var s = Get(p, b);
                    if (s != null && s.StartsWith("q") && TimeOf(s) <= Day(now)) {
                        // Setting _pressureAt to 0 lets pressure run in this same tick if the
                        // player stands in the biome; the first whisper waits 25 seconds.
                        Set(p, b, Stamp('r', now)); rising = b; _pressureAt = 0f; _whisperAt = UnityEngine.Time.time + 25f;
                        Say(p, "<color=#B28DFF>A chill runs through you: " + b.Name + " is reforming as an echo. Return to its altar and raise it, or " + b.Place + " will turn on you.</color>");
                        break;
                    }
                }
            }
            if (rising == null) return;
            if (all && Get(p, rising) == null) return;
            // stages by how long the echo has been reforming: 0 a faint presence, 1 nearly whole, 2 its biome returns, 3 the hunt
            double age = Math.Max(0.0, now - TimeOf(Get(p, rising)));
            int stage = age < 300 ? 0 : age < 900 ? 1 : age < 1800 ? 2 : 3;
            // Whispers come only while the trophy is in the inventory, and the next one is due 75
            // to 105 seconds later.
            if (Whispers.Value && UnityEngine.Time.time >= _whisperAt && HasTrophy(p, rising)) { _whisperAt = UnityEngine.Time.time + 75f + UnityEngine.Random.Range(0f, 30f); Say(p, Whisper(rising, stage)); }
            if (UnityEngine.Time.time >= _pressureAt && Heightmap.FindBiome(p.transform.position) == rising.Biome) {
                // The period is clamped to at least 3 seconds whatever the config value.
                _pressureAt = UnityEngine.Time.time + Mathf.Max(3f, PressureSeconds.Value);
                // No creatures are raised when the Factions feature is enabled and
                // Factions.Friendly returns true for this biome.
                if (!Factions.Enabled.Value || !Factions.Friendly(rising.Biome)) Pressure(p, stage);
            }
        }
        // every frame: keeps echo animations fast, and runs the altar question and the boss's own question
        internal static void Frame() {
            try {
                if (_fast.Count > 0) {
                    _fast.RemoveWhere(x => x == null);
                    float f = EchoSpeed.Value;
                    if (_anims.Count > 16) {
                        var gone = new List<Character>();
                        foreach (var c in _anims.Keys) if (c == null) gone.Add(c);
                        foreach (var c in gone) _anims.Remove(c);
                    }
                    foreach (var c in _fast) {
                        Animator anim;
                        if (!_anims.TryGetValue(c, out anim) || anim == null) {
                            anim = c.GetComponentInChildren<Animator>();
                            if (anim != null) _anims[c] = anim;
                        }
                        if (anim != null && anim.speed < f) anim.speed = f;
                    }
                }
                // The held altar offering is handled before the boss's own question.
                OfferFrame();
                // With no open question, the boss entry is cleared too.
                if (_pc == null) { _pb = null; return; }
                if (Enabled == null || !Enabled.Value) { _pc = null; return; }
                if (UnityEngine.Time.time >= _pUntil) { Resolve(false); return; }   // asked but unanswered: the normal boss
                if (UnityEngine.Time.time >= _pShown && MessageHud.instance != null) {
                    _pShown = UnityEngine.Time.time + 4f;
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#B28DFF>" + _pb.Name + " stirs.</color> Press [" + EchoKey.Value.ToString() + "] to face its Echo (stronger, faster), or [" + NormalKey.Value.ToString() + "] for the normal " + _pb.Name + ". Both count the same.");
                }
                if (TextBusy()) return;
                if (UnityEngine.Input.GetKeyDown(EchoKey.Value)) Resolve(true);
                else if (UnityEngine.Input.GetKeyDown(NormalKey.Value)) Resolve(false);
            } catch (Exception ex) {
                // Any exception closes the question, so it cannot throw again every frame.
                _pc = null;
                BrareViaPlugin.Log.LogWarning("Echoes: " + ex.Message);
            }
        }
        // typing in the chat, the console or a text box: the keys are not answers
        static bool TextBusy() {
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; } catch { }
            try { if (Console.IsVisible()) return true; } catch { }
            try { if (TextInput.IsVisible()) return true; } catch { }
            return false;
        }
        /// <summary>
        /// Closes the open question first, so it resolves once. Choosing the normal boss still
        /// tracks it, so its fall counts the same, and it gets only the repeat health bonus.
        /// </summary>
        static void Resolve(bool echo) {
            var c = _pc; var b = _pb; bool free = _pFree; _pc = null; _pb = null;
            var p = Player.m_localPlayer;
            if (c == null || b == null || p == null) return;
            if (!echo) {
                if (!_tracked.Contains(c)) _tracked.Add(c);
                Repeat(c);
                Say(p, "<color=#B28DFF>You face the normal " + b.Name + ".</color>");
                return;
            }
            var v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return;
            // The name and health are written into the boss's network data, which takes ownership.
            if (!v.IsOwner()) v.ClaimOwnership();
            var z = v.GetZDO();
            // A reforming echo has rank 0; a free one ranks by falls since it became free.
            // Example: 3 falls with ReformsBeforeFree 1 gives max(1, 3 - 1 + 1) = 3, named "Grown
            // 3".
            int rank = free ? Math.Max(1, Defeats(p, b) - ReformsBeforeFree.Value + 1) : 0;   // a free echo grows with every fall after it became free
            // Setting this name makes IsEcho true, which switches on the drop filter, weakness
            // damage, faster projectiles and speed for this boss.
            z.Set(NameKey, "Echo of " + b.Name + (rank > 0 ? ", Grown " + rank : ""));
            // Example: rank 3 with GrowthPerDefeat 0.25 gives 0.75, so damage is multiplied by
            // 1.75 and health by 1 + 0.2 + 0.75 = 1.95 with the default RepeatHealth.
            float grow = rank > 0 ? GrowthPerDefeat.Value * rank : 0f;
            float before = c.GetMaxHealth();
            int star = 0;
            // The star count is read from network data only for the log line and the message.
            try { if (PovBridge.Present) star = z.GetInt("pt.boss.stars", 0); } catch { }
            GrowEcho(c, z, 1f + grow, 1f + RepeatHealth.Value + grow);
            BrareViaPlugin.Log.LogInfo("Echo of " + b.Name + ": max health " + before.ToString("0") + " -> " + c.GetMaxHealth().ToString("0") + (PovBridge.Present ? ", Path of Valheiman stars " + star : "") + ".");
            MakeFast(c);
            if (!_tracked.Contains(c)) _tracked.Add(c);
            Say(p, "<color=#B28DFF>The echo of " + b.Name + " rises" + (rank > 0 ? ", stronger than before" : "") + (star > 0 ? ", with " + star + (star == 1 ? " star" : " stars") : "") + "!</color>");
        }
        /// <summary>
        /// True when the character's network data holds a non-empty echo name; a missing or invalid
        /// view, or an exception, gives false.
        /// </summary>
        internal static bool IsEcho(Character c) {
            try {
                var view = c != null ? c.GetComponent<ZNetView>() : null;
                return view != null && view.IsValid() && !string.IsNullOrEmpty(view.GetZDO().GetString(NameKey, ""));
            } catch { return false; }
        }
        /// <summary>
        /// Adds the character to _fast before the speed check, so it is not visited again even when
        /// EchoSpeed is 1. Example: EchoSpeed 3 turns a run speed of 7 into 21 and sets the
        /// animator speed to 3.
        /// </summary>
        static void MakeFast(Character c) {
            if (c == null || _fast.Contains(c)) return;
            _fast.Add(c);
            float f = EchoSpeed.Value;
            if (f <= 1.001f) return;
            foreach (var name in SpeedFields) {
                var fi = AccessTools.Field(typeof(Character), name);
                if (fi != null && fi.FieldType == typeof(float)) fi.SetValue(c, (float)fi.GetValue(c) * f);
            }
            var anim = c.GetComponentInChildren<Animator>();
            if (anim != null) anim.speed = f;
        }
        /// <summary>
        /// Weak and VeryWeak both get WeaknessMultiplier; any other modifier leaves that damage
        /// type unchanged.
        /// </summary>
        static float Weak(HitData.DamageModifier m) { return m == HitData.DamageModifier.Weak || m == HitData.DamageModifier.VeryWeak ? WeaknessMultiplier.Value : 1f; }
        /// <summary>
        /// Rewrites the launch velocity of anything an echo fires. Its speed is multiplied by
        /// ProjectileSpeed, and with AccurateAim its direction points at the nearest living player
        /// within 120 metres.
        /// </summary>
        static void ProjectilePrefix(Projectile __instance, Character owner, ref Vector3 velocity) {
            try {
                if (owner == null || !IsEcho(owner)) return;
                float sp = velocity.magnitude * ProjectileSpeed.Value;
                // A near-zero speed is left as it is, since it has no usable direction.
                if (sp < 0.1f) return;
                Vector3 dir = velocity.normalized;
                if (AccurateAim.Value) {
                    Player best = null; float bd = 120f * 120f;
                    foreach (var p in Player.GetAllPlayers()) {
                        if (p == null || p.IsDead()) continue;
                        float d = (p.transform.position - owner.transform.position).sqrMagnitude;
                        if (d < bd) { bd = d; best = p; }
                    }
                    if (best != null) {
                        Vector3 src = owner.GetEyePoint();
                        Vector3 to = best.GetCenterPoint();
                        // Estimates flight time from the owner's position. Example: 30 metres at
                        // speed 40 (20 × 2) gives t = 0.75 seconds.
                        float t = Mathf.Sqrt(bd) / sp;
                        to = to + best.GetVelocity() * t;   // lead it
                        float grav = __instance != null ? __instance.m_gravity : 0f;
                        // Aims higher by the drop over that time: gravity 5 and t 0.75 raise the
                        // point by 0.5 × 5 × 0.5625 ≈ 1.41 metres.
                        to.y += 0.5f * grav * t * t;   // and level with what falls
                        dir = (to - src).normalized;
                    }
                }
                velocity = dir * sp;
            } catch { }
        }

        /// <summary>
        /// Falls of this boss counted for this player, or 0 when unset or unparsable.
        /// </summary>
        static int Defeats(Player p, Boss b) { string v; return p != null && p.m_customData != null && p.m_customData.TryGetValue(CountPrefix + b.Key, out v) && int.TryParse(v, out var n) ? n : 0; }
        /// <summary>
        /// True when any boss is reforming or free; fall tracking in TickInner runs only then.
        /// </summary>
        static bool AnyEcho(Player p) { foreach (var b in All) { var s = Get(p, b); if (s != null && (s.StartsWith("r") || s.StartsWith("e"))) return true; } return false; }
        /// <summary>
        /// Strengthens a boss once per network object: the RepeatKey flag blocks any second call,
        /// so a boss that already got the repeat bonus is not grown again as an echo. A damage
        /// factor above 1 is stored for DamagePrefix. A health factor above 1 raises max health and
        /// fills it, for example 5000 × 1.95 = 9750.
        /// </summary>
        static void GrowEcho(Character c, ZDO z, float damage, float health) {
            try {
                if (z.GetBool(RepeatKey, false)) return;
                z.Set(RepeatKey, true);
                if (damage > 1.001f) z.Set(FactorKey, damage);
                if (health > 1.001f) { float m2 = c.GetMaxHealth() * health; c.SetMaxHealth(m2); c.SetHealth(m2); }
            } catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Echoes: could not strengthen a boss: " + ex.Message); }
        }
        /// <summary>
        /// Applies the health bonus only. With a damage factor of 1 no factor is stored, and
        /// nothing happens when RepeatHealth is about 0.
        /// </summary>
        static void Repeat(Character c) {
            var view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || RepeatHealth.Value <= 0.001f) return;
            if (!view.IsOwner()) view.ClaimOwnership();
            GrowEcho(c, view.GetZDO(), 1f, 1f + RepeatHealth.Value);
        }
        // an echo takes more from what it is weak to, and a strengthened boss hits harder
        static void DamagePrefix(Character __instance, object[] __args) {
            try {
                // The first argument that is a HitData is the one used.
                HitData hit = null; foreach (var x in __args) { hit = x as HitData; if (hit != null) break; }
                if (hit != null && __instance != null && WeaknessMultiplier.Value > 1.001f && !string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey) && IsEcho(__instance)) {
                    var mods = __instance.m_damageModifiers;
                    // Example: slash 100 on an echo weak to slash, with WeaknessMultiplier 2,
                    // becomes 200; types with other modifiers keep their values.
                    hit.m_damage.m_blunt *= Weak(mods.m_blunt); hit.m_damage.m_slash *= Weak(mods.m_slash); hit.m_damage.m_pierce *= Weak(mods.m_pierce);
                    hit.m_damage.m_chop *= Weak(mods.m_chop); hit.m_damage.m_pickaxe *= Weak(mods.m_pickaxe);
                    hit.m_damage.m_fire *= Weak(mods.m_fire); hit.m_damage.m_frost *= Weak(mods.m_frost); hit.m_damage.m_lightning *= Weak(mods.m_lightning);
                    hit.m_damage.m_poison *= Weak(mods.m_poison); hit.m_damage.m_spirit *= Weak(mods.m_spirit);
                }
                var attacker = hit != null ? hit.GetAttacker() : null;
                if (attacker == null || string.IsNullOrEmpty(attacker.m_defeatSetGlobalKey)) return;
                var av = attacker.GetComponent<ZNetView>();
                var z = av != null && av.IsValid() ? av.GetZDO() : null;
                var f = z != null ? z.GetFloat(FactorKey, 1f) : 1f;
                // Example: factor 1.75 turns a hit of 80 into 140.
                if (f > 1.001f) hit.ApplyModifier(f);
            } catch { }
        }
        /// <summary>
        /// Leaves nearby creatures as they are: it spawns a new copy of a randomly picked one's
        /// prefab 18 to 30 metres from the player and promotes the copy through the Nemesis
        /// manager. Example: stage 2 makes 3 picks with chance 0.6 each; stage 3 makes 4 with
        /// chance 0.75.
        /// </summary>
        static void Pressure(Player p, int stage) {
            var mgr = EternalNemesisSystem.NemesisFeature.Manager;
            if (mgr == null || ZNetScene.instance == null) return;
            if (ScaryCaveSkyDungeon.IsInCave(p.transform.position)) return;   // no pressure inside a cave
            int count = 1 + stage; float chance = Mathf.Min(0.75f, 0.30f + 0.15f * stage);
            var cands = new List<Character>();
            foreach (var c in Character.GetAllCharacters()) {
                // Candidates are creatures within 70 metres that are not players, tamed, dead or
                // bosses.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead() || !string.IsNullOrEmpty(c.m_defeatSetGlobalKey)) continue;
                if ((c.transform.position - p.transform.position).sqrMagnitude > 70f * 70f) continue;
                if (mgr.IsNemesis(c) || StoneCorruption.IsApart(c) || Factions.IsCaveMob(c)) continue;   // already a Nemesis, set apart, or a cave creature
                cands.Add(c);
            }
            for (int i = 0; i < count && cands.Count > 0; i++) {
                // Each pick is removed from the candidates, so no creature is picked twice in one
                // call; a failed chance roll still uses up the pick.
                int k = UnityEngine.Random.Range(0, cands.Count); var c = cands[k]; cands.RemoveAt(k);
                if (UnityEngine.Random.value > chance) continue;
                try {
                    var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject));
                    if (prefab == null) continue;
                    float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                    Vector3 pos = p.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(18f, 30f);
                    // The copy is placed 0.5 metres above the ground height at its spot, or level
                    // with the player when there is no zone system.
                    pos.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : p.transform.position.y) + 0.5f;
                    var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    var nc = go.GetComponent<Character>(); var znv = go.GetComponent<ZNetView>();
                    if (nc == null || znv == null || !znv.IsValid()) { UnityEngine.Object.Destroy(go); continue; }
                    // Flags the spawned creature with ed_echo_mob in its network data.
                    znv.GetZDO().Set("ed_echo_mob", true);
                    // Only a level above 1 is copied from the picked creature.
                    int c2 = c.GetLevel(); if (c2 > 1) nc.SetLevel(c2);
                    // A copy the manager will not promote is removed again.
                    if (!mgr.TryPromote(nc)) { ZNetScene.instance.Destroy(go); continue; }
                    var ai = go.GetComponent<MonsterAI>();
                    if (ai != null) {
                        try { ai.SetHuntPlayer(true); } catch { }
                        try { ai.Alert(); } catch { }
                    }
                } catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Echo pressure: " + ex.Message); }
            }
        }
        /// <summary>
        /// Compares each inventory item's drop prefab name with the boss's trophy name; any error
        /// counts as no trophy.
        /// </summary>
        static bool HasTrophy(Player p, Boss b) { try { foreach (var it in p.GetInventory().GetAllItems()) if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == b.Trophy) return true; } catch { } return false; }
        /// <summary>
        /// Picks the text by stage; stage 3 and any higher value use the last line.
        /// </summary>
        static string Whisper(Boss b, int stage) {
            string head = "<color=#B28DFF>The trophy of " + b.Name + " whispers: ";
            string place = char.ToUpperInvariant(b.Place[0]) + b.Place.Substring(1);
            switch (stage) {
                case 0: return head + "\"I am not gone. I am gathering myself, piece by piece...\"</color>";
                case 1: return head + "\"I am nearly whole. Come to my altar, and I will wait for you.\"</color>";
                case 2: return head + "\"" + place + " is mine again. Its creatures rise for me.\"</color>";
                default: return head + "\"Every hour you leave me, I grow. Raise me, or be hunted.\"</color>";
            }
        }
        /// <summary>
        /// Shows the text in the centre of the screen; a missing HUD or any error shows nothing.
        /// </summary>
        static void Say(Player p, string text) { try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); } catch { } }
    }
}
