/*
 * Makes boss progress per player while Enabled is on: Harmony patches on ZoneSystem's global key
 * getter and setter keep boss keys off the world and answer each boss key read from the asking
 * player's own set. Damage to a character that has a defeat key records each attacking player and
 * the owner of their ZDO; on its death each recorded player is sent the key over a routed RPC and
 * keeps it in the character's custom data, or in a per-player file when that field can't be read.
 * Tick must run repeatedly: it registers the RPCs on each new ZRoutedRpc, has clients report their
 * keys to their first peer, and lets the server fold reported keys into a per-world key file. The
 * /privkey command travels to the server, which checks admin rights, finds the player by name and
 * sends a give or take, queuing it in a pending file when the player is offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Boss progress is personal when on: a boss' key goes only to the players who damaged it (and it
    // sticks with their character), the world no longer gets one, and every boss key check (the
    // game's, this mod's and anything that asks ZoneSystem) is answered for who's asking. An admin
    // can grant, take back or list a player's keys ("/privkey give <player> <boss>").
    internal static class BiomeLock
    {
        /// <summary>
        /// Bound in Apply; On reads it null-safely, so a patch running before Apply treats the lock
        /// as off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Routed RPC names registered in Tick: grant a key after a kill, a client's key report, an
        /// admin command, a give/take to apply, and a text reply; both ends must use the same
        /// strings.
        /// </summary>
        const string RpcGrant = "ED_PrivKey", RpcList = "ED_PrivKeys", RpcAdmin = "ED_PrivKeyAdmin", RpcSet = "ED_PrivKeySet", RpcReply = "ED_PrivKeyReply";
        internal const string Command = "/privkey";

        // The game's boss keys.
        internal static readonly string[] VanillaBossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// Case-insensitive boss names a /privkey command accepts, mapped to their defeat key; a
        /// name not listed is taken as a key itself and must still pass IsBossKey, e.g. "Moder" and
        /// "dragon" both give defeated_dragon.
        /// </summary>
        static readonly Dictionary<string, string> Bosses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "eikthyr", "defeated_eikthyr" },
            { "elder", "defeated_gdking" }, { "gdking", "defeated_gdking" }, { "theelder", "defeated_gdking" },
            { "bonemass", "defeated_bonemass" },
            { "moder", "defeated_dragon" }, { "dragon", "defeated_dragon" },
            { "yagluth", "defeated_goblinking" }, { "goblinking", "defeated_goblinking" },
            { "queen", "defeated_queen" }, { "seekerqueen", "defeated_queen" },
            { "fader", "defeated_fader" } };

        /// <summary>
        /// Custom-data entry holding the character's keys as one comma-separated string.
        /// </summary>
        const string DataKey = "eternal_private_keys";
        /// <summary>
        /// Keys of the local character, filled lazily by LoadMine and written back by SaveMine.
        /// </summary>
        static readonly HashSet<string> Mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Player ID that Mine was loaded for; a different ID makes LoadMine reload.
        /// </summary>
        static long _loadedFor;
        /// <summary>
        /// The ZRoutedRpc the handlers are registered on; a new instance means a new session.
        /// </summary>
        static ZRoutedRpc _for;

        // The keys each peer reported for itself.
        static readonly Dictionary<long, HashSet<string>> PeerKeys = new Dictionary<long, HashSet<string>>();
        // Boss ZDO => (attacker's player id => owner of the attacker's ZDO). Server side.
        static readonly Dictionary<ZDOID, Dictionary<long, long>> Hitters = new Dictionary<ZDOID, Dictionary<long, long>>();
        /// <summary>
        /// Set only inside WorldHas so GetPostfix leaves the world's real answer untouched.
        /// </summary>
        static bool _bypass;
        /// <summary>
        /// 0 means no one; As and MineEnter set it for a call and put the old value back
        /// afterwards.
        /// </summary>
        static long _context;   // whose keys a New World check reads right now
        /// <summary>
        /// Cached gate key set and its expiry time, so LootGate.AllKeys is read at most once every
        /// 10 seconds.
        /// </summary>
        static HashSet<string> _gateKeys;
        static float _gateKeysAt;
        /// <summary>
        /// Next time the server's 2-second housekeeping in Tick may run.
        /// </summary>
        static float _houseAt;

        // Server side: boss keys any player earned in this world, kept in a file; they answer the server's own checks.
        static readonly HashSet<string> WorldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Whether this client has reported its current keys; every change to Mine clears it so
        /// Tick sends again.
        /// </summary>
        static bool _sent;
        /// <summary>
        /// Marker entry in custom data, suffixed with the world UID, so each character migrates
        /// once per world.
        /// </summary>
        const string MigratedPrefix = "eternal_keys_from_world_";
        /// <summary>
        /// Cleared on a new session or a newly loaded character, so Migrate checks again.
        /// </summary>
        static bool _migratedChecked;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        public static void Apply(Harmony h)
        {
            Enabled = BrareViaPlugin.Instance.Config.Bind("Difficulty", "Enabled", false,
                "Biome lock: boss progress per player. A boss's key goes only to players who damaged it (kept with the character), the world no longer gets boss keys, " +
                "and every boss key check (the game's and this mod's) uses players' private keys. The host's setting decides on a server.");
            // When the field is missing, Data returns null and keys go to a per-player file
            // instead.
            _customData = AccessTools.Field(typeof(Player), "m_customData");

            // Boss key checks are answered per player; boss keys are not set on the world.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZoneSystem)))
            {
                // Overloads are picked by name and a string first parameter, so every matching
                // GetGlobalKey (returning bool) and SetGlobalKey overload is patched.
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) { continue; }
                // Priority.Last runs the postfix after other postfixes, so its per-player answer
                // is what callers see; priority 800 puts the set prefix ahead of normal-priority
                // prefixes.
                if (m.Name == "GetGlobalKey" && m.ReturnType == typeof(bool))
                    h.SafePatch(m, null, new HarmonyMethod(typeof(BiomeLock), "GetPostfix") { priority = Priority.Last });
                else if (m.Name == "SetGlobalKey")
                    h.SafePatch(m, new HarmonyMethod(typeof(BiomeLock), "SetPrefix") { priority = 800 });
            }
            // DamagePrefix finds the HitData in the argument array, so any RPC_Damage overload
            // works with it.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Character)))
                if (m.Name == "RPC_Damage") { h.SafePatch(m, new HarmonyMethod(typeof(BiomeLock), "DamagePrefix")); }
            // The console takes /privkey; a trader's item list is read with the player's own keys.
            var console = typeof(Chat).Assembly.GetType("Console");
            var consoleIn = console != null ? AccessTools.Method(console, "InputText") : null;
            if (consoleIn != null) { h.SafePatch(consoleIn, new HarmonyMethod(typeof(BiomeLock), "ConsolePrefix") { priority = 800 }); }
            _input = AccessTools.Field(typeof(Terminal), "m_input");
            var mine = AccessTools.Method(typeof(Trader), "GetAvailableItems");
            // The finalizer runs even if GetAvailableItems throws, so the context MineEnter
            // changed is always restored.
            if (mine != null) { h.SafePatch(mine, new HarmonyMethod(typeof(BiomeLock), "MineEnter"), finalizer: new HarmonyMethod(typeof(BiomeLock), "MineExit")); }
            var death = AccessTools.Method(typeof(Character), "OnDeath");
            if (death != null) { h.SafePatch(death, new HarmonyMethod(typeof(BiomeLock), "DeathPrefix") { priority = 800 }); }
            else { BrareViaPlugin.Log.LogWarning("BiomeLock: Character.OnDeath not found, private keys cannot be earned."); }
        }

        /// <summary>
        /// Puts back the context MineEnter saved and returns the exception unchanged, so a failure
        /// still propagates.
        /// </summary>
        static Exception MineExit(Exception __exception, long __state) { _context = __state; return __exception; }
        /// <summary>
        /// Null or empty is never a boss key; any "defeated_" key is, and so is any key
        /// LootGate.AllKeys lists.
        /// </summary>
        internal static bool IsBossKey(string key)
        {
            if (string.IsNullOrEmpty(key)) { return false; }
            if (key.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase)) { return true; }  // any mod's boss, too
            // Rebuilt when missing or expired: built at time 1.0 it expires at 11.0, so a call at
            // 12.0 rebuilds it.
            if (_gateKeys == null || Time.unscaledTime > _gateKeysAt)
            { _gateKeys = new HashSet<string>(LootGate.AllKeys(), StringComparer.OrdinalIgnoreCase); _gateKeysAt = Time.unscaledTime + 10f; }
            return _gateKeys.Contains(key);
        }

        /// <summary>
        /// Reads the world's real key with GetPostfix stepped aside; finally clears _bypass even on
        /// an exception, and the answer is false without a ZoneSystem or when the call throws.
        /// </summary>
        internal static bool WorldHas(string key)
        {
            _bypass = true;
            try { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key); }
            catch { return false; }
            finally { _bypass = false; }
        }

        // Picks whose keys count: NewWorld's start and barriers, stone maps and the wall gate ask as
        // whoever'll be there, not as whoever the server happens to be running.
        internal static IEnumerable<string> MyKeys { get { LoadMine(); return Mine; } }
        /// <summary>
        /// Runs f as the local session only when no context is set and the lock is on; otherwise f
        /// runs as-is, so an outer As keeps its peer.
        /// </summary>
        internal static T Personal<T>(Func<T> f) { return _context == 0 && On ? As(Me, f) : f(); }
        internal static long Context { get { return _context; } }
        /// <summary>
        /// Nests cleanly: As(5, () =&gt; As(7, g)) runs g as 7, then the context goes back to 5 and
        /// finally to its original value, even if g throws.
        /// </summary>
        internal static T As<T>(long peer, Func<T> f) { long saved = _context; _context = peer; try { return f(); } finally { _context = saved; } }

        /// <summary>
        /// Compared against ZDO owners and peer uids throughout to tell whether something is
        /// handled here.
        /// </summary>
        static long Me { get { return ZDOMan.GetSessionID(); } }
        // A player's keys: a peer is asked about via the set their mod reported, us via our own data.
        static bool HasFor(long peer, string key)
        {
            // With no local character the local session falls through to PeerKeys; only a peer
            // that has reported a list via OnList can get true.
            if (peer == Me && Player.m_localPlayer != null) { LoadMine(); return Mine.Contains(key); }
            HashSet<string> set;
            return PeerKeys.TryGetValue(peer, out set) && set.Contains(key);
        }
        // A trader's item list is read off the player's own keys, not the world's.
        static void MineEnter(out long __state)
        { __state = _context; if (On && _context == 0 && Player.m_localPlayer != null) { _context = Me; } }

        static void GetPostfix(object[] __args, ref bool __result)
        {
            if (!On || _bypass) { return; }
            object[] a = __args;
            string key = a.Length > 0 ? a[0] as string : null;
            // Non-boss keys, null included, keep the game's answer.
            if (!IsBossKey(key)) { return; }
            // A failing check keeps the game's own answer.
            try
            {
                // An explicit context answers from that player's keys, whatever the world holds.
                if (_context != 0) { __result = HasFor(_context, key); return; }
                // A client with a character answers from its own keys.
                if (!(ZNet.instance != null && ZNet.instance.IsServer()) && Player.m_localPlayer != null) { LoadMine(); __result = Mine.Contains(key); return; }
                // Server, or no character: the world list plus the host's keys; until that list is
                // ready the world's real key counts too, e.g. a server up 10 s with no key file
                // still answers true for a key the world already had.
                LoadWorld(); bool mine = Player.m_localPlayer != null && HasFor(Me, key); __result = _worldReady ? WorldKeys.Contains(key) || mine : WorldKeys.Contains(key) || mine || WorldHas(key);
            }
            catch { }
        }

        // No boss key goes to the world while the lock is on, whatever tries to set it.
        static bool SetPrefix(object[] __args)
        {
            if (!On) { return true; }
            object[] a = __args;
            string key = a.Length > 0 ? a[0] as string : null;
            // Returning false skips the original SetGlobalKey, so the boss key never reaches the
            // world; other keys pass through.
            if (!IsBossKey(key)) { return true; }
            BrareViaPlugin.Log.LogInfo("BiomeLock: world key '" + key + "' not set (boss keys are private while the lock is on).");
            return false;
        }

        // Track who hit a boss, with the owner of each attacker's ZDO to send their key to.
        static void DamagePrefix(Character __instance, object[] __args)
        {
            try
            {
                // Only characters that set a defeat key are tracked; hits with no damage and
                // non-player attackers are ignored below.
                if (!On || __instance == null || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey)) { return; }
                object[] args = __args;
                HitData hit = args.OfType<HitData>().FirstOrDefault(); if (hit == null || hit.GetTotalDamage() <= 0f) { return; }
                var att = hit.GetAttacker() as Player; if (att == null) { return; }
                ZNetView bossView = __instance.GetComponent<ZNetView>(), plrView = att.GetComponent<ZNetView>();
                if (bossView == null || !bossView.IsValid() || plrView == null || !plrView.IsValid()) { return; }
                Dictionary<long, long> set;
                // Keyed by boss ZDO id, then by player ID, so repeated hits keep one entry whose
                // owner is the latest seen, e.g. player 42 hitting under owner A then B ends as 42
                // → B.
                if (!Hitters.TryGetValue(bossView.GetZDO().m_uid, out set)) { Hitters[bossView.GetZDO().m_uid] = set = new Dictionary<long, long>(); }
                set[att.GetPlayerID()] = plrView.GetZDO().GetOwner();
            }
            catch { }
        }

        static void DeathPrefix(Character __instance)
        {
            try
            {
                if (!On || __instance == null) { return; }
                // Read in a prefix, before the original death handling runs.
                string key = __instance.m_defeatSetGlobalKey;
                if (!IsBossKey(key)) { return; }
                ZNetView view = __instance.GetComponent<ZNetView>();
                Dictionary<long, long> fought;
                if (view == null || !view.IsValid() || !Hitters.TryGetValue(view.GetZDO().m_uid, out fought)) { return; }
                // Removed before sending, so a second death call for the same ZDO finds no hitters
                // and grants nothing again.
                Hitters.Remove(view.GetZDO().m_uid);
                // Each player who fought gets the key, sent to the owner of their ZDO.
                foreach (var kv in fought)
                {
                    // Layout is player ID then key, read in that order by OnGrant.
                    var pkg = new ZPackage(); pkg.Write(kv.Key); pkg.Write(key);
                    // An attacker whose ZDO is owned here is handled directly with the package
                    // rewound; others get it routed to their ZDO's owner.
                    if (kv.Value == Me) { pkg.SetPos(0); OnGrant(Me, pkg); } else { ZRoutedRpc.instance?.InvokeRoutedRPC(kv.Value, RpcGrant, pkg); }
                }
                BrareViaPlugin.Log.LogInfo("BiomeLock: '" + key + "' given to " + fought.Count + " player(s) who fought the boss.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("BiomeLock: " + e.Message); }
        }

        /// <summary>
        /// A grant lands only if the receiving session's character has that player ID; a key
        /// already held returns early with nothing saved or shown.
        /// </summary>
        static void OnGrant(long sender, ZPackage pkg)
        {
            long steamId = pkg.ReadLong(); string key = pkg.ReadString();
            Player me = Player.m_localPlayer; if (me == null || me.GetPlayerID() != steamId) { return; }
            LoadMine();
            if (!Mine.Add(key)) { return; }
            SaveMine();
            me.Message(MessageHud.MessageType.Center, "Your own key: " + StoneSense.BossName(key) + " defeated");
            // Clearing _sent makes Tick report the new key to the server.
            _sent = false;
        }

        static void OnList(long sender, ZPackage pkg)
        {
            // Count, then that many strings; the sender's previous set is replaced, not merged.
            int n = pkg.ReadInt(); var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++) { set.Add(pkg.ReadString()); }
            PeerKeys[sender] = set;
            // The server also adds the keys to the world list and hands over admin changes waiting
            // for that player's name.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { AddWorld(set); SendPending(sender); }
        }

        // Registers the RPCs per connection; the server keeps its world list current,
        // a client reports its own keys to the server whenever they change.
        public static void Tick()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r != null && r != _for)
            {
                try { r.Register<ZPackage>(RpcGrant, OnGrant); r.Register<ZPackage>(RpcList, OnList); r.Register<ZPackage>(RpcAdmin, OnAdmin); r.Register<ZPackage>(RpcSet, OnSet); r.Register<ZPackage>(RpcReply, OnReply); } catch { }
                // A new session resets reporting and the migration check and forgets peers from
                // the old one.
                _for = r; _sent = false; _migratedChecked = false; PeerKeys.Clear();
            }
            // Everything below needs the lock on and a local character; without a character the
            // server skips this housekeeping.
            if (!On || Player.m_localPlayer == null || ZNet.instance == null) { return; }
            LoadMine(); Migrate();
            if (ZNet.instance.IsServer())
            {
                // At most every 2 s: the host's keys join the world list and PeerKeys drops
                // disconnected peers.
                if (Time.unscaledTime < _houseAt) { return; }
                _houseAt = Time.unscaledTime + 2f;
                AddWorld(Mine);
                var online = new HashSet<long>(ZNet.instance.GetPeers().Select(x => x.m_uid));
                foreach (long k in PeerKeys.Keys.Where(k => !online.Contains(k)).ToList()) { PeerKeys.Remove(k); }
                return;
            }
            if (_sent) { return; }
            // The first peer is taken as the server; with no peers yet, the report waits for a
            // later tick.
            var peers = ZNet.instance.GetPeers(); if (peers == null || peers.Count == 0) { return; }
            // Full list each time: count, then each key, as OnList reads it.
            var pkg = new ZPackage(); pkg.Write(Mine.Count); foreach (string k in Mine) { pkg.Write(k); }
            r?.InvokeRoutedRPC(peers[0].m_uid, RpcList, pkg);
            _sent = true;
        }

        // Once per world and character: the boss keys the world already has become the player's own.
        static void Migrate()
        {
            if (_migratedChecked) { return; }
            _migratedChecked = true;
            // Falls back to "world" when the UID can't be read.
            string uid = "world"; try { uid = ZNet.instance.GetWorldUID().ToString(); } catch { }
            string name = MigratedPrefix + uid; var data = Data();
            // Already migrated for this world; with no custom data the marker can't be stored, so
            // the check repeats each session.
            if (data != null && data.ContainsKey(name)) { return; }
            int n = 0;
            foreach (string k in new HashSet<string>(LootGate.AllKeys().Concat(VanillaBossKeys), StringComparer.OrdinalIgnoreCase))
                if (WorldHas(k) && Mine.Add(k)) { n++; }
            if (data != null) { data[name] = "1"; }
            SaveMine();
            if (n > 0) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Biome lock: " + n + " boss key(s) this world already had are now yours."); _sent = false; }
        }

        // A player's own /privkey in their client's terminal: answered on the line it's typed on.
        static bool ConsolePrefix(Terminal __instance)
        {
            try
            {
                object obj = _input != null ? _input.GetValue(__instance) : null;
                var prop = obj != null ? obj.GetType().GetProperty("text") : null;
                string text = prop != null ? prop.GetValue(obj, null) as string : null;
                if (string.IsNullOrEmpty(text)) { return true; }
                string line = text.Trim();
                if (!line.StartsWith("privkey", StringComparison.OrdinalIgnoreCase)
                        && !line.StartsWith(Command, StringComparison.OrdinalIgnoreCase)) { return true; }
                prop.SetValue(obj, "", null);
                __instance.AddString(line);
                Admin(line, msg => __instance.AddString(msg));
                return false;
            }
            catch { return true; }
        }

        // "give|take <player> <boss|key|all>", or "list <player>", from anyone, sent to the server;
        // only its admins actually change or list keys.
        internal static void Admin(string line, Action<string> reply)
        {
            // Kept so replies arriving later through OnReply reach the same output.
            _replyTo = reply;
            // The leading slash is stripped so both forms split alike: "/privkey give Bob elder"
            // gives a[1]="give", a[2]="Bob", a[3]="elder".
            string[] a = line.Trim().TrimStart('/').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string usage = "Use: /privkey give|take <player> <boss|key|all>, or /privkey list <player>. Bosses: eikthyr, elder, bonemass, moder, yagluth, queen, fader.";
            if (a.Length < 3 || (a[1].ToLowerInvariant() != "give" && a[1].ToLowerInvariant() != "take" && a[1].ToLowerInvariant() != "list")) { reply(usage); return; }
            string key = "";
            if (a[1].ToLowerInvariant() != "list")
            {
                if (a.Length < 4) { reply(usage); return; }
                string boss = a[3]; string mapped;
                // "all" passes through, an alias maps to its key, anything else is tried as a key,
                // e.g. "defeated_custom" is accepted by prefix while "troll" is rejected.
                key = boss.Equals("all", StringComparison.OrdinalIgnoreCase) ? "all" : (Bosses.TryGetValue(boss, out mapped) ? mapped : boss);
                if (key != "all" && !IsBossKey(key)) { reply("'" + boss + "' is not a boss key."); return; }
            }
            var peers = ZNet.instance?.GetPeers();
            // The server sends to itself, a client to its first peer; 0 means no ZNet or no peers.
            long to = ZNet.instance != null && ZNet.instance.IsServer() ? Me : (peers != null && peers.Count > 0 ? peers[0].m_uid : 0);
            if (to == 0) { reply("Not in a world."); return; }
            // Op, player name and key ("" for list), in the order OnAdmin reads them.
            var pkg = new ZPackage(); pkg.Write(a[1].ToLowerInvariant()); pkg.Write(a[2]); pkg.Write(key);
            if (to == Me) { pkg.SetPos(0); OnAdmin(Me, pkg); } else { ZRoutedRpc.instance?.InvokeRoutedRPC(to, RpcAdmin, pkg); }
        }

        static void Reply(long to, string msg)
        {
            // Local replies go to the stored callback and the log; others travel back as RpcReply.
            if (to == Me) { _replyTo?.Invoke(msg); BrareViaPlugin.Log.LogInfo("privkey: " + msg); return; }
            var pkg = new ZPackage(); pkg.Write(msg); ZRoutedRpc.instance?.InvokeRoutedRPC(to, RpcReply, pkg);
        }

        static void OnReply(long sender, ZPackage pkg)
        {
            string msg = pkg.ReadString();
            // With no waiting callback, the reply shows as a center message.
            if (_replyTo != null) { _replyTo(msg); return; }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
        }

        static Action<string> _replyTo;

        static bool IsAdmin(long sender)
        {
            // The local session is always admin; others are checked by their socket's host name
            // via ZNet.IsAdmin(string) when present, else against m_adminList, with any failure
            // meaning no.
            if (sender == Me) { return true; }
            try
            {
                ZNet z = ZNet.instance;
                string host = z.GetPeer(sender)?.m_socket?.GetHostName();
                if (string.IsNullOrEmpty(host)) { return false; }
                var ok = AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) });
                if (ok != null) { return (bool)ok.Invoke(z, new object[] { host }); }
                object list = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(z);
                if (list == null) { return false; }
                var contains = AccessTools.Method(typeof(ZNet), "ListContainsId", null, null);
                if (contains != null) { return (bool)contains.Invoke(z, new object[] { list, host }); }
                var method = list.GetType().GetMethod("Contains", new[] { typeof(string) });
                return method != null && (bool)method.Invoke(list, new object[] { host });
            }
            catch { return false; }
        }

        static void OnAdmin(long sender, ZPackage pkg)
        {
            // Only the server acts; all three strings are read before the admin check.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            string op = pkg.ReadString(), who = pkg.ReadString(), key = pkg.ReadString();
            if (!IsAdmin(sender)) { Reply(sender, "Only admins can change private keys."); return; }
            // Find the player among those online and the host itself.
            var tagged = new List<(long uid, string name)>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers()) { tagged.Add((p.m_uid, p.m_playerName)); }
            if (Player.m_localPlayer != null) { tagged.Add((Me, Player.m_localPlayer.GetPlayerName())); }
            // Exact case-insensitive name first, then a prefix match: "Bo" with "Bob" and "Boris"
            // online gives two matches, a reply naming both, and no change.
            var targets = tagged.Where(t => string.Equals(t.name, who, StringComparison.OrdinalIgnoreCase)).ToList();
            if (targets.Count == 0) { targets = tagged.Where(t => (t.name ?? "").StartsWith(who, StringComparison.OrdinalIgnoreCase)).ToList(); }
            if (targets.Count > 1) { Reply(sender, "'" + who + "' matches " + targets.Count + " players: " + string.Join(", ", targets.Select(m => m.name).ToArray()) + "."); return; }
            if (op == "list")
            {
                if (targets.Count == 0) { Reply(sender, who + " is not online."); return; }
                // The host's list comes from Mine, a peer's from its last report; a peer that
                // hasn't reported shows none.
                IEnumerable<string> ks = targets[0].uid == Me ? MyKeys : (PeerKeys.TryGetValue(targets[0].uid, out var s) ? s : new HashSet<string>());
                Reply(sender, targets[0].name + ": " + (ks.Any() ? string.Join(", ", ks.Select(StoneSense.BossName).ToArray()) : "no private keys") + ".");
                return;
            }
            // No match for give or take queues the change under that name in the pending file.
            if (targets.Count == 0) { AddPending(who, op, key); Reply(sender, who + " is not online: they get it when they next join this world."); return; }
            var set = new ZPackage(); set.Write(op); set.Write(key);
            // The host applies its own change directly; anyone else gets RpcSet with op and key.
            if (targets[0].uid == Me) { set.SetPos(0); OnSet(Me, set); } else { ZRoutedRpc.instance?.InvokeRoutedRPC(targets[0].uid, RpcSet, set); }
            BrareViaPlugin.Log.LogInfo("BiomeLock: admin " + (sender == Me ? "host" : sender.ToString()) + " " + op + " '" + key + "' for " + targets[0].name + ".");
            Reply(sender, (op == "give" ? "Gave" : "Took") + " " + (key == "all" ? "all boss keys" : StoneSense.BossName(key)) + " " + (op == "give" ? "to" : "from") + " " + targets[0].name + ".");
        }

        static void OnSet(long sender, ZPackage pkg)
        {
            string op = pkg.ReadString(), key = pkg.ReadString();
            Player me = Player.m_localPlayer; if (me == null) { return; }
            // A set from another session is taken only when it comes from our first peer.
            if (sender != Me)
            {
                var peers = ZNet.instance?.GetPeers();   // only the server we're in can hand out a key for someone else
                if (peers == null || peers.Count == 0 || peers[0].m_uid != sender) { return; }
            }
            LoadMine();
            // "all" expands to the game's keys plus gate keys without duplicates; with no extra
            // gate keys, giving all to someone holding 2 of the 7 game keys changes 5.
            var affected = key == "all" ? VanillaBossKeys.Concat(LootGate.AllKeys()).Distinct(StringComparer.OrdinalIgnoreCase).ToList() : new List<string> { key };
            int changed = 0; foreach (string k in affected) { if (op == "give" ? Mine.Add(k) : Mine.Remove(k)) { changed++; } }
            if (changed == 0) { return; }
            // Writes to custom data, then asks the game to save the profile so the change
            // persists.
            SaveMine(); try { Game.instance.SavePlayerProfile(false, false); } catch { }
            me.Message(MessageHud.MessageType.Center, op == "give" ? "An admin gave you: " + (key == "all" ? "every boss key" : StoneSense.BossName(key) + " defeated") : "An admin took away: " + (key == "all" ? "every boss key" : StoneSense.BossName(key) + " defeated"));
            _sent = false;   // report the new keys to the server
        }

        // "..._pending.txt" next to the world's key file: who gets changed when they next join.
        static string PendingFile() { return (_worldFile ?? Path.Combine(EternalPaths.Dir, "Eternal_biome_lock_world.txt")).Replace(".txt", "_pending.txt"); }
        static void AddPending(string who, string op, string key)
        {
            // Loading first sets _worldFile, so the pending file sits next to this world's list.
            LoadWorld();
            // One line per change: name|op|key.
            try { File.AppendAllText(PendingFile(), who + "|" + op + "|" + key + "\n"); } catch { }
        }
        static void SendPending(long peer)
        {
            try
            {
                string path = PendingFile(); if (!File.Exists(path)) { return; }
                string name = ZNet.instance.GetPeer(peer)?.m_playerName; if (string.IsNullOrEmpty(name)) { return; }
                var left = new List<string>();
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split('|');
                    // Lines for other names or malformed ones are kept; matched lines are sent in
                    // order and dropped when the file is rewritten.
                    if (p.Length < 3 || !string.Equals(p[0], name, StringComparison.OrdinalIgnoreCase)) { left.Add(line); continue; }
                    var pkg = new ZPackage(); pkg.Write(p[1]); pkg.Write(p[2]);
                    ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcSet, pkg);
                    BrareViaPlugin.Log.LogInfo("BiomeLock: handed " + name + " a waiting admin change (" + p[1] + " " + p[2] + ").");
                }
                File.WriteAllLines(path, left.ToArray());
            }
            catch { }
        }

        // The world's boss key list, kept in a file per world; without one, it is taken from the
        // world's own keys once the world has been up for 30 seconds.
        static string _worldFile;
        static ZNet _worldFor;
        static float _worldSince;
        static bool _worldReady;
        static void LoadWorld()
        {
            // A new ZNet clears the list and restarts the 30-second clock.
            ZNet n = ZNet.instance; if (n != _worldFor) { _worldFor = n; _worldSince = Time.unscaledTime; _worldFile = null; _worldReady = false; WorldKeys.Clear(); }
            if (_worldReady || n == null) { return; }
            // File named from world name and UID, with characters invalid in file names replaced
            // by '_'.
            if (_worldFile == null) { string wn = "world"; try { wn = n.GetWorldName() + "_" + n.GetWorldUID(); } catch { } foreach (char c in Path.GetInvalidFileNameChars()) { wn = wn.Replace(c, '_'); } _worldFile = Path.Combine(EternalPaths.Dir, "Eternal_biome_lock_" + wn + ".txt"); }
            try
            {
                if (File.Exists(_worldFile))
                {
                    // Blank and "#" lines are skipped, so the header SaveWorld writes is never
                    // read as a key.
                    foreach (string line in File.ReadAllLines(_worldFile)) { if (line.Trim().Length > 0 && !line.StartsWith("#")) { WorldKeys.Add(line.Trim()); } }
                    _worldReady = true;
                }
                else if (Time.unscaledTime - _worldSince >= 30f)
                {
                    // After 30 s without a file, the world's real keys are snapshotted and saved,
                    // so later loads use the file.
                    foreach (string k in VanillaBossKeys.Concat(LootGate.AllKeys())) { if (WorldHas(k)) { WorldKeys.Add(k); } }   // the keys the world already had
                    _worldReady = true; SaveWorld();
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("BiomeLock: world key list: " + e.Message); _worldReady = true; }
        }
        // Adds boss keys to the world's list; saves only when something changes.
        static void AddWorld(IEnumerable<string> keys)
        {
            LoadWorld();
            bool c = false;
            foreach (string k in keys) { if (IsBossKey(k) && WorldKeys.Add(k)) { c = true; } }
            // Before the list is ready, added keys stay in memory; they are saved with the
            // snapshot once it is taken.
            if (c && _worldReady) { SaveWorld(); }
        }
        static void SaveWorld()
        {
            if (_worldFile == null) { return; }
            try { File.WriteAllLines(_worldFile, new[] { "# Boss keys earned by any player in this world while the biome lock is on (and the world's keys from before)." }.Concat(WorldKeys).ToArray()); }
            catch { }
        }

        static FieldInfo _customData, _input;
        /// <summary>
        /// The local player's custom-data dictionary, or null when the field or player is missing
        /// or the value has another type.
        /// </summary>
        static Dictionary<string, string> Data()
        {
            try { return _customData != null ? _customData.GetValue(Player.m_localPlayer) as Dictionary<string, string> : null; } catch { return null; }
        }
        /// <summary>
        /// Per-player fallback file, used only when custom data can't be read.
        /// </summary>
        static string FileFor(long pid) { return Path.Combine(EternalPaths.Dir, "Eternal_private_keys_" + pid + ".txt"); }

        static void LoadMine()
        {
            Player p = Player.m_localPlayer; if (p == null) { return; }
            long id = p.GetPlayerID();
            // Reloads only when the character changes, and then lets Migrate check the new
            // character.
            if (id == _loadedFor) { return; }
            _loadedFor = id; Mine.Clear(); _migratedChecked = false;
            string raw = null; var data = Data();
            if (data != null) { data.TryGetValue(DataKey, out raw); }
            else { try { if (File.Exists(FileFor(id))) { raw = File.ReadAllText(FileFor(id)); } } catch { } }
            // Pieces are trimmed and empty ones skipped: "defeated_eikthyr, defeated_gdking,"
            // gives two keys.
            foreach (string k in (raw ?? "").Split(new[] { ',' })) { if (k.Trim().Length > 0) { Mine.Add(k.Trim()); } }
        }

        static void SaveMine()
        {
            Player p = Player.m_localPlayer; if (p == null) { return; }
            string raw = string.Join(",", Mine.ToArray());
            var data = Data();
            // Custom data is preferred; the file is written only when there is no dictionary, and
            // nothing happens without a character.
            if (data != null) { data[DataKey] = raw; return; }
            try { File.WriteAllText(FileFor(p.GetPlayerID()), raw); } catch { }
        }
    }
}
