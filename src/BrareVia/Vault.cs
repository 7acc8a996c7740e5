using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// The Vault: a button beside the inventory that opens one window with
    /// the contents of every chest you built (or that stands near your bed),
    /// anywhere in the world. Taking pulls stacks out, Store all pushes the
    /// backpack into chests, preferring those that already hold that kind of
    /// thing.
    ///
    /// Protocol: a request carries a filter (player, chest set, bed) plus an
    /// op. The server checks it, then routes the change to the machine that
    /// owns the chest.
    /// </summary>
    internal static partial class Vault
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> IncludeCarts;
        internal static ConfigEntry<bool> StoreAllSkipHotbar;
        internal static ConfigEntry<bool> StoreAllSkipFood;
        internal static ConfigEntry<bool> StoreAllSkipTools;
        internal static ConfigEntry<bool> AutoSort;
        internal static ConfigEntry<bool> StoreAllSkipCoins;
        internal static ConfigEntry<bool> StoreAllSkipThunderstone;
        internal static ConfigEntry<string> Chests;
        internal static ConfigEntry<float> BedRadius;
        internal static ConfigEntry<Vector2> WindowOffset;
        internal static ConfigEntry<bool> ShareCharacters;

        /// <summary>
        /// Biome gate: nothing from a biome this world has not reached may be
        /// taken out.
        /// </summary>
        internal static ConfigEntry<bool> KeyLimit;
        internal static ConfigEntry<bool> TravelStash;
        internal static ConfigEntry<bool> TravelOnServers;
        /// <summary>
        /// How many biomes may be taken out beyond the next one to conquer (0 =
        /// the next one only). Storing is never limited.
        /// </summary>
        internal static ConfigEntry<int> KeyBiomesAhead;

        /// <summary>How many rows the Vault may add to one chest.</summary>
        internal static ConfigEntry<int> ExpandMaxRows;
        internal static ConfigEntry<bool> ExpandChests;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Vault", "Enabled", true, EternalLocalization.ConfigText("A Vault button beside the inventory opens one window with every item in every chest you built, anywhere in the world, usable from anywhere (also in dungeons). On a dedicated server the mod must be installed on the server too."));
            IncludeCarts = cfg.Bind("Vault", "IncludeCartsAndShips", false, EternalLocalization.ConfigText("Also count carts and ships you built as vault chests."));
            ExpandChests = cfg.Bind("Vault", "ExpandChests", true, EternalLocalization.ConfigText("When the Vault cannot fit what you store, it adds rows to your chests (one at a time, a chest already holding that kind of thing first) until it fits. A chest keeps its extra rows."));
            ExpandMaxRows = cfg.Bind("Vault", "ExpandMaxRows", 6, new ConfigDescription(EternalLocalization.ConfigText("Most rows the Vault may add to one chest."), new AcceptableValueRange<int>(1, 30)));
            KeyLimit = cfg.Bind("Vault", "KeyLimit", true, EternalLocalization.ConfigText("Items from a biome this world has not reached cannot be taken out of the Vault or the travel stash: allowed are biomes whose boss has fallen here, plus the next one to conquer (+ KeyBiomesAhead). Storing is always allowed."));
            KeyBiomesAhead = cfg.Bind("Vault", "KeyBiomesAhead", 0, new ConfigDescription(EternalLocalization.ConfigText("Extra biomes past the next one to conquer whose items may be taken (0 = up to the next biome)."), new AcceptableValueRange<int>(0, 8)));
            TravelStash = cfg.Bind("Vault", "TravelStash", true, EternalLocalization.ConfigText("The travel stash: a Vault page that is the same in every world (8 x 5 slots), saved with your account on this PC, with a record of every item in and out (BepInEx/config/Eternal_travel_stash_log.txt)."));
            TravelOnServers = cfg.Bind("Vault", "TravelStashOnServers", false, EternalLocalization.ConfigText("Allow the travel stash on this server (players could bring items from other worlds). Always allowed in single player and in worlds you host; on a server, the host's setting decides."));
            ShareCharacters = cfg.Bind("Vault", "ShareBetweenCharacters", true, EternalLocalization.ConfigText("In one world, all characters of the same player (same Steam / platform account) share one vault: chests any of them built, plus chests near any of their beds. The server remembers each character (and its bed) once it has used the Vault in this world. Off: each character has its own vault, as before."));
            Chests = cfg.Bind("Window", "VaultChests", "Both", new ConfigDescription(EternalLocalization.ConfigText("Which chests the Vault uses: Built = every chest you built, NearBed = every chest within VaultBedRadius of your bed (your spawn point), Both = either. Your own setting."), new AcceptableValueList<string>("Both", "NearBed", "Built")));
            BedRadius = cfg.Bind("Window", "VaultBedRadius", 60f, new ConfigDescription(EternalLocalization.ConfigText("How far from your bed chests count for the Vault (metres)."), new AcceptableValueRange<float>(5f, 500f)));
            AutoSort = cfg.Bind("Window", "VaultAutoSort", false, EternalLocalization.ConfigText("While you play, the Vault sorts your chests in the background, a few stacks at a time: each chest keeps the kind of thing it mostly holds (food, potions and meads, weapons, armour, ammo, tools, materials, trophies, valuables), and stacks of another kind move to a chest of their kind (or to an empty chest). Only chests nobody has open or is standing at. Your own setting."));
            // A newer version changes the AutoSort default once.
            ConfigEntry<int> sortDefaults = cfg.Bind("Window", "VaultAutoSortDefaultsVersion", 0, EternalLocalization.ConfigText("Internal: lets a newer version change the sort default once."));
            // Runs once: sets AutoSort off and records version 1, and later starts leave the
            // player's choice alone.
            if (sortDefaults.Value < 1)
            {
                AutoSort.Value = false;
                sortDefaults.Value = 1;
            }
            StoreAllSkipTools = cfg.Bind("Window", "VaultStoreAllSkipTools", true, EternalLocalization.ConfigText("Store all leaves your tools (hammer, hoe, cultivator, axes, pickaxes, torches, fishing rod) in your hotbar row, even when VaultStoreAllSkipHotbar is off. Tools anywhere else in your bag are stored; the one in your hands always stays. Your own setting."));
            StoreAllSkipFood = cfg.Bind("Window", "VaultStoreAllSkipFood", true, EternalLocalization.ConfigText("Store all leaves your prepared food, meads and potions in your inventory (what the game makes: cooked, baked, brewed, fermented). Raw food of every kind is stored: berries (raspberries, blueberries, cloudberries, bukeperries), mushrooms, carrots, turnips, onions, honey, raw meat and fish. Your own setting."));
            StoreAllSkipCoins = cfg.Bind("Window", "VaultStoreAllSkipCoins", true, EternalLocalization.ConfigText("Store all puts your coins in the pouch. When the pouch takes no coins (Path of Valheiman's Magic Purse, or [Purse] Mode = Off): on = they stay in your inventory, off = they go to the Vault. Your own setting."));
            StoreAllSkipThunderstone = cfg.Bind("Window", "VaultStoreAllSkipThunderstone", true, EternalLocalization.ConfigText("Store all puts your Thunderstone (and azurite dust) in the pouch. What the pouch has no room for: on = it stays in your inventory, off = it goes to the Vault. Your own setting."));
            StoreAllSkipHotbar = cfg.Bind("Window", "VaultStoreAllSkipHotbar", true, EternalLocalization.ConfigText("Store all leaves your hotbar (the top inventory row) alone. Equipped items are always kept, and so is everything you wear in Path of Valheiman's equipment slots (rings, amulets, belts, ...). Your own setting."));
            WindowOffset = cfg.Bind("Window", "VaultWindowOffset", Vector2.zero, EternalLocalization.ConfigText("Where you moved the Vault window to (Ctrl + drag), from its usual place under the inventory. 0,0 = the usual place."));
        }

        static float _warmAsked = -999f;
        static float _arrived = -1f;
        static float _warmDefer = -1f;

        /// <summary>
        /// Keeps the cached list fresh in the background while the inventory
        /// is closed: a list is asked for when the cache is four minutes old,
        /// at most once a minute, and not in the first 40 seconds after
        /// arriving.
        /// </summary>
        private static void KeepWarm()
        {
            // Leaving the world resets the arrival time.
            if (Player.m_localPlayer == null) { _arrived = -1f; return; }
            if (ZRoutedRpc.instance == null || Enabled == null || !Enabled.Value) return;
            bool open = false;
            try { open = InventoryGui.instance != null && InventoryGui.IsVisible(); }
            catch { }
            if (open) return;
            // The server waits until its chest index is built.
            try { if (ZNet.instance != null && ZNet.instance.IsServer() && _chestIndex == null) return; }
            catch { }
            // Asks only when the cache is 240 s old and the last warm request was 60 s or more
            // ago.
            if (Time.time - CacheAt < 240f || Time.time - _warmAsked < 60f) return;
            // The arrival time is set on the first call that gets this far, and the 40 s wait runs
            // from then.
            if (_arrived < 0f) _arrived = Time.time;
            if (Time.time - _arrived < 40f || Fight.Postpone(ref _warmDefer, 10f)) return;
            _warmAsked = Time.time;
            RequestList();
        }

        const string RpcList = "ED_VaultList";
        const string RpcData = "ED_VaultData";
        const string RpcReq = "ED_VaultReq";
        const string RpcDo = "ED_VaultDo";
        const string RpcResult = "ED_VaultResult";
        /// <summary>
        /// These numbers travel in every request and answer; both sides must agree.
        /// </summary>
        const int Take = 0;
        const int Put = 1;
        const int Sort = 2;         // organise this vault now (button or autosort)
        /// <summary>
        /// The ZRoutedRpc the handlers were registered with; a new instance means registering
        /// again.
        /// </summary>
        static ZRoutedRpc _for;

        // Language ---------------------------------------------------------

        static object _loc;
        static MethodInfo _localize;
        static bool _locLooked;
        static bool _langLooked;
        static MethodInfo _getLang;
        static string _lang;
        static float _langAt = -100f;
        static readonly Dictionary<string, string> _locCache = new Dictionary<string, string>();

        /// <summary>
        /// A game text in the player's language, by calling the game's
        /// Localization through reflection. The text itself is returned when
        /// that is not available.
        /// </summary>
        internal static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                if (_localize == null || _loc == null)
                {
                    // A failed method lookup is not retried.
                    if (_locLooked && _localize == null) return text;
                    _locLooked = true;
                    Type t = AccessTools.TypeByName("Localization");
                    if (t == null) return text;
                    object o = AccessTools.Property(t, "instance")?.GetValue(null);
                    if (o == null) o = AccessTools.Field(t, "m_instance")?.GetValue(null);
                    _loc = o;
                    _localize = AccessTools.Method(t, "Localize", new[] { typeof(string) });
                    // When the instance is not there yet, the lookup runs again on the next call.
                    if (_loc == null) { _locLooked = false; return text; }
                }
                // Answers are cached per text; the language is checked every
                // five seconds and a change clears the cache.
                if (Time.unscaledTime - _langAt > 5f)
                {
                    _langAt = Time.unscaledTime;
                    // The language getter is looked up once, on the first check.
                    string now = _getLang?.Invoke(_loc, null) as string;
                    if (_getLang == null && !_langLooked)
                    {
                        _langLooked = true;
                        _getLang = AccessTools.Method(_loc.GetType(), "GetSelectedLanguage", Type.EmptyTypes);
                        now = _getLang?.Invoke(_loc, null) as string;
                    }
                    if (now != _lang) { _lang = now; _locCache.Clear(); }
                }
                string hit;
                if (_locCache.TryGetValue(text, out hit)) return hit;
                string r = _localize?.Invoke(_loc, new object[] { text }) as string ?? text;
                // The cache is emptied once it passes 6000 texts.
                if (_locCache.Count > 6000) _locCache.Clear();
                _locCache[text] = r;
                return r;
            }
            catch { return text; }
        }

        static long ServerPeer()
        {
            if (ZNet.instance == null) return 0L;
            // On the server the target is this machine's own session id.
            if (ZNet.instance.IsServer()) return Me;
            var peers = ZNet.instance.GetPeers();
            // A client sends to its first peer.
            return peers != null && peers.Count > 0 ? peers[0].m_uid : 0L;
        }

        /// <summary>Send a ZPackage to one machine: by RPC, or straight to
        /// the handler when the target is this machine.</summary>
        static void Send(long target, string rpc, ZPackage pkg)
        {
            if (target == Me)
            {
                // Loopback: the package keeps its position, so seek to the start.
                pkg.SetPos(0);
                // An unknown name falls through to the routed RPC.
                switch (rpc)
                {
                    case RpcList: OnList(Me, pkg); return;
                    case RpcData: OnData(Me, pkg); return;
                    case RpcReq: OnReq(Me, pkg); return;
                    case RpcDo: OnDo(Me, pkg); return;
                    case RpcResult: OnResult(Me, pkg); return;
                }
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, rpc, new object[] { pkg });
        }
        static int _nextOp = 1;
        static readonly Dictionary<int, float> _pending = new Dictionary<int, float>();
        static readonly List<int> _pendingExpired = new List<int>();

        /// <summary>
        /// The session id is the sender id handlers see for this machine.
        /// </summary>
        static long Me { get { return ZDOMan.GetSessionID(); } }

        /// <summary>Called every frame.</summary>
        public static void Tick()
        {
            IndexTick();
            KeepWarm();
            BrareVia.TravelStash.Tick();
            // Called every frame, but the file is read at most once per world and character.
            LoadSaved();
            SortTick();
            var z = ZRoutedRpc.instance;
            // Handlers are registered once per ZRoutedRpc instance.
            if (z == null || z == _for) return;
            try
            {
                z.Register<ZPackage>(RpcList, OnList);
                z.Register<ZPackage>(RpcData, OnData);
                z.Register<ZPackage>(RpcReq, OnReq);
                z.Register<ZPackage>(RpcDo, OnDo);
                z.Register<ZPackage>(RpcResult, OnResult);
                _for = z;
            }
            catch (Exception e)
            {
                // Very likely already registered by a rejoin without a
                // restart: take it and carry on.
                BrareViaPlugin.Log.LogWarning("Vault: could not register its messages: " + e.Message);
                _for = z;
            }
        }

        // The local cache. Kept between sessions in a file: opening the
        // window paints last time's list at once and asks the server
        // afterwards.
        internal static List<Entry> Cache = new List<Entry>();
        internal static float CacheAt = -999f;
        static float _listAskedAt = -999f;

        /// <summary>An item from the Vault cache plus the chest it lives in.</summary>
        internal sealed class Entry
        {
            public ZDOID Chest;
            public string ChestName;
            public ItemDrop.ItemData Item;
            /// <summary>A stack in the travel stash (saved on this PC, not in a world).</summary>
            public bool Travel;
            public List<Entry> Members;
        }

        // Batched takes --------------------------------------------------

        sealed class Batch { public int Left; public Action Done; public bool Fired; }
        static readonly Dictionary<int, Batch> _batches = new Dictionary<int, Batch>();

        /// <summary>What the server knows of one kind of chest.</summary>
        sealed class Kind
        {
            public bool Ok;
            public int W;
            public int H;
            public string Name;
        }

        /// <summary>The chest filter a request carries.</summary>
        internal sealed class Where
        {
            public int Mode;
            public bool HasBed;
            public Vector3 Bed;
            public float Radius;
        }

        /// <summary>The characters and beds one request counts for.</summary>
        internal sealed class Share
        {
            public long Pid;
            public int Characters { get { return Pids.Count; } }
            public readonly HashSet<long> Pids = new HashSet<long>();
            public readonly List<Vector3> Beds = new List<Vector3>();
        }

        /// <summary>
        /// The numbers break ties in ChestCategory: lower wins.
        /// </summary>
        internal enum Cat
        {
            Food = 0,
            Potions = 1,
            Weapons = 2,
            Armour = 3,
            Ammo = 4,
            Tools = 5,
            Materials = 6,
            Trophies = 7,
            Valuables = 8,
            Other = 9,
        }

        // Read cache: each chest's last stored text and the items read from it.

        static readonly Dictionary<ZDOID, (string Data, List<ItemDrop.ItemData> Items)> _read =
            new Dictionary<ZDOID, (string, List<ItemDrop.ItemData>)>();

        /// <summary>
        /// The count the vault shows for a name, counting only what the
        /// biome gate permits.
        /// </summary>
        internal static int Count(string sharedName)
        {
            int n = 0;
            foreach (var e in Cache)
                if (e.Item != null && e.Item.m_shared.m_name == sharedName && KeyGate.Allowed(e.Item)) n += e.Item.m_stack;
            return n;
        }

        /// <summary>A one-line summary of the Vault's memory use.</summary>
        internal static string Census()
        {
            int stacks = 0;
            long chars = 0L;
            foreach (var kv in _read)
            {
                stacks += kv.Value.Items != null ? kv.Value.Items.Count : 0;
                chars += kv.Value.Data != null ? kv.Value.Data.Length : 0;
            }
            return "Vault list " + Cache.Count + " stacks, read-cache " + _read.Count + " chests / " + stacks + " stacks / " + (chars / 1024L) + " KB of stored text, " + _pending.Count + " pending";
        }

        /// <summary>True while a request is waiting for its answer (answers
        /// older than eight seconds are given up).</summary>
        internal static bool Busy
        {
            get
            {
                if (_pending.Count > 0)
                {
                    float now = Time.time;
                    // Answers older than eight seconds are dropped here, so reading Busy also
                    // prunes _pending.
                    _pendingExpired.Clear();
                    foreach (var kv in _pending)
                        if (now - kv.Value > 8f) _pendingExpired.Add(kv.Key);
                    foreach (int k in _pendingExpired) _pending.Remove(k);
                }
                return _pending.Count > 0;
            }
        }

        /// <summary>Fingerprint of the displayed list, so the window can repaint
        /// when it changed.</summary>
        internal static int Stamp()
        {
            // Overflow wraps instead of throwing.
            unchecked
            {
                int h = 17 + Cache.Count;
                for (int i = 0; i < Cache.Count; i++)
                {
                    var e = Cache[i];
                    var it = e?.Item;
                    if (it == null) { h = h * 31 + 1; continue; }
                    h = h * 31 + e.Chest.GetHashCode();
                    h = h * 31 + (it.m_shared?.m_name != null ? it.m_shared.m_name.GetHashCode() : 0);
                    h = h * 31 + it.m_quality;
                    h = h * 31 + it.m_stack;
                }
                return h;
            }
        }

        /// <summary>
        /// Ask for a fresh list when the cache is older than maxAge, at most
        /// once every eight seconds.
        /// </summary>
        internal static void RefreshIfOld(float maxAge)
        {
            if (Time.time - CacheAt < maxAge) return;
            // Requests are at least eight seconds apart, however old the cache is.
            if (Time.time - _listAskedAt < 8f) return;
            _listAskedAt = Time.time;
            RequestList();
        }

        internal static void RequestList()
        {
            Player p = Player.m_localPlayer;
            long server = ServerPeer();
            if (p == null || server == 0L) { VaultUI.OnList(null, "Not connected."); return; }
            // Tick first, so the handlers are registered before the request goes out.
            Tick();
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            WriteWhere(pkg);
            Send(server, RpcList, pkg);
        }
    }
}
