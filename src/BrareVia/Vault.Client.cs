using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>The Vault's client side: takes, stores, the saved list and
    /// the answers from the server.</summary>
    internal static partial class Vault
    {
        // Client ------------------------------------------------------

        /// <summary>Take `amount` of an entry out: from the travel stash, or by
        /// asking the server to have the chest's owner remove it and send it
        /// back. Returns the op number, or 0 when nothing was sent.</summary>
        internal static int RequestTake(Entry e, int amount)
        {
            // Takes outside a batch go through the same path with no batch, so nothing waits for
            // their answer.
            return RequestTakeB(e, amount, null);
        }

        /// <summary>
        /// Returns 0 whenever no request went out (a travel stack, a gated item, no player or
        /// server, or no prefab); callers treat 0 as "no answer will come". A batch is filed under
        /// the op before sending, so OnResultCore can count it down.
        /// </summary>
        static int RequestTakeB(Entry e, int amount, Batch batch)
        {
            Player p = Player.m_localPlayer;
            // A travel item is not in any world: the stash hands it over.
            if (e != null && e.Travel)
            {
                // The travel stash hands the stack over locally, so no op is made and 0 comes
                // back.
                BrareVia.TravelStash.Take(e, amount);
                VaultUI.Changed();
                return 0;
            }
            // The biome gate: nothing leaves for a biome this world has not
            // reached. Storing is not gated.
            string wait;
            // The gate runs before the connection check, so a gated item gets its wait message
            // even when no server is reachable.
            if (e?.Item?.m_dropPrefab != null && !KeyGate.Allowed(e.Item.m_dropPrefab.name, out wait))
            {
                if (p != null) p.Message(MessageHud.MessageType.Center, wait);
                return 0;
            }
            long server = ServerPeer();
            if (p == null || server == 0L || e?.Item?.m_dropPrefab == null) return 0;
            // Op numbers count up from 1. The send time in _pending lets Busy give up on the
            // answer after eight seconds.
            int op = _nextOp++;
            _pending[op] = Time.time;
            // The batch and pending entry are filed before Send. On a host, Send calls the
            // handlers directly and the answer can come back before Send returns.
            if (batch != null) _batches[op] = batch;
            var pkg = new ZPackage();
            // Field order must match what OnReqCore reads: op, player id, filter, kind, then
            // chest, x, y, prefab, quality, amount.
            pkg.Write(op);
            pkg.Write(p.GetPlayerID());
            WriteWhere(pkg);
            pkg.Write(Take);
            pkg.Write(e.Chest);
            pkg.Write(e.Item.m_gridPos.x);
            pkg.Write(e.Item.m_gridPos.y);
            pkg.Write(e.Item.m_dropPrefab.name);
            pkg.Write(e.Item.m_quality);
            pkg.Write(amount);
            Send(server, RpcReq, pkg);
            return op;
        }

        // Batched takes --------------------------------------------------

        /// <summary>
        /// Take every need out of the vault (cached list), biggest stacks
        /// first. False (nothing started) when the list does not cover the
        /// need; otherwise true, and done is called once every take has been
        /// answered.
        /// </summary>
        internal static bool Fetch(Dictionary<string, int> need, Action done)
        {
            // The whole need is checked before any take starts, so a need the cache cannot cover
            // starts nothing. Count only counts what the biome gate permits.
            foreach (var kv in need)
                if (Count(kv.Key) < kv.Value) return false;
            var takes = new List<(Entry, int)>();
            foreach (var kv in need)
            {
                int missing = kv.Value;
                // Uses the same filter as Count, biggest stacks first. Example: a need of 50 with
                // stacks of 30, 20 and 10 takes 30 and 20.
                foreach (var e in Cache.Where(x => x.Item != null && x.Item.m_shared.m_name == kv.Key && KeyGate.Allowed(x.Item))
                                       .OrderByDescending(x => x.Item.m_stack).ToList())
                {
                    if (missing <= 0) break;
                    int n = Mathf.Min(missing, e.Item.m_stack);
                    takes.Add((e, n));
                    missing -= n;
                }
            }
            // An empty need, or one where every amount is zero or less, runs done at once and
            // still returns true.
            if (takes.Count == 0) { if (done != null) done(); return true; }
            // Left starts at the full number of takes, so answers that arrive inside Send cannot
            // bring it to zero before every take has been tried.
            var b = new Batch { Left = takes.Count, Done = done };
            foreach (var t in takes)
            {
                Entry e = t.Item1;
                int n = t.Item2;
                // A take that was not sent will never be answered, so it is counted off here.
                if (RequestTakeB(e, n, b) == 0) { b.Left--; continue; }
                // The cache is lowered at once, so Count and the next Fetch see the take before
                // the server's list does.
                e.Item.m_stack -= n;
                if (e.Item.m_stack <= 0) Cache.Remove(e);
            }
            // Covers the case where every take failed to send. Fired stops done from running twice
            // when OnResultCore already ran it.
            if (b.Left <= 0 && !b.Fired) { b.Fired = true; if (done != null) done(); }
            return true;
        }

        /// <summary>
        /// Take n from one vault entry; done is called once the answer came.
        /// False when the cache knows it is short or the request could not be
        /// sent (then nothing was taken).
        /// </summary>
        internal static bool TakeEntry(Entry e, int n, Action done)
        {
            // Refuses travel stacks and any take larger than the cached stack. Done is not called
            // on false.
            if (e == null || e.Item == null || e.Travel || n <= 0 || e.Item.m_stack < n) return false;
            var b = new Batch { Left = 1, Done = done };
            // When nothing was sent the batch is dropped and done never runs.
            if (RequestTakeB(e, n, b) == 0) return false;
            e.Item.m_stack -= n;
            if (e.Item.m_stack <= 0) Cache.Remove(e);
            return true;
        }

        /// <summary>
        /// Take several entries at once; done is called once every accepted
        /// take has been answered. False when none was accepted.
        /// </summary>
        internal static bool TakeMany(List<(Entry, int)> takes, Action done)
        {
            if (takes == null || takes.Count == 0) return false;
            var b = new Batch { Left = takes.Count, Done = done };
            int accepted = 0;
            foreach (var t in takes)
            {
                Entry e = t.Item1;
                int n = t.Item2;
                // A rejected entry counts off the batch, like an unsent one.
                if (e == null || e.Item == null || e.Travel || n <= 0 || e.Item.m_stack < n) { b.Left--; continue; }
                if (RequestTakeB(e, n, b) == 0) { b.Left--; continue; }
                accepted++;
                e.Item.m_stack -= n;
                if (e.Item.m_stack <= 0) Cache.Remove(e);
            }
            // With nothing accepted, done is not called.
            if (accepted == 0) return false;
            // On a host, every answer may already have come back inside Send; done then runs here,
            // once.
            if (b.Left <= 0 && !b.Fired) { b.Fired = true; if (done != null) done(); }
            return true;
        }

        /// <summary>Send these stacks to be stored in the player's chests;
        /// what does not fit comes back with the answer.</summary>
        internal static void RequestPut(List<ItemDrop.ItemData> items)
        {
            Player p = Player.m_localPlayer;
            // The travel page stores into the travel stash instead.
            if (p != null && items != null && items.Count > 0)
            {
                // The travel page stores locally, so this works without a server.
                if (VaultUI.TravelMode) { BrareVia.TravelStash.Put(items); VaultUI.Changed(); return; }
            }
            long server = ServerPeer();
            if (p == null || items == null || items.Count == 0) return;
            // With no server reachable, every stack goes back to the player's inventory or to the
            // ground.
            if (server == 0L) { foreach (var it in items) GiveBack(it); return; }
            // Stores are not batched: the answer only hands back what did not fit.
            int op = _nextOp++;
            _pending[op] = Time.time;
            var pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(p.GetPlayerID());
            WriteWhere(pkg);
            pkg.Write(Put);
            // Stacks that do not fit come back in the answer and OnResultCore gives them back.
            WriteItems(pkg, items);
            Send(server, RpcReq, pkg);
        }

        /// <summary>
        /// _savedFor is the file already read or written this session; the other three cache
        /// SaveFile's path for one world id and player id.
        /// </summary>
        static string _savedFor;
        static string _saveFileCached;
        static long _saveWorld;
        static long _savePid;

        /// <summary>Where this world's saved list lives: one file per world
        /// and character.</summary>
        static string SaveFile()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || ZNet.instance == null) return null;
                long world = ZNet.instance.GetWorldUID();
                long pid = p.GetPlayerID();
                // The path is rebuilt only when the world or character changes.
                if (_saveFileCached != null && world == _saveWorld && pid == _savePid) return _saveFileCached;
                string dir = System.IO.Path.Combine(EternalPaths.Dir, "vault");
                _saveWorld = world; _savePid = pid;
                // Example: world 12345 and player 678 give "vault/12345_678.bin".
                return _saveFileCached = System.IO.Path.Combine(dir, world + "_" + pid + ".bin");
            }
            catch { return null; }
        }

        /// <summary>Read last session's list once per world and character,
        /// while the cache is still empty.</summary>
        static void LoadSaved()
        {
            string file = SaveFile();
            // Marked before reading, so a file that fails to read is not tried again on every
            // Tick.
            if (file == null || file == _savedFor) return;
            _savedFor = file;
            try
            {
                // A list that is already cached (the server's answer) is never replaced by the
                // file.
                if (Cache.Count > 0 || !System.IO.File.Exists(file)) return;
                if (BrareViaPlugin.Instance != null) BrareViaPlugin.Instance.StartCoroutine(ParseSliced(new ZPackage(System.IO.File.ReadAllBytes(file))));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not read the saved list: " + e.Message); }
        }

        // Reads the saved list over several frames (about 3 ms each); a
        // failed chest aborts the whole read.
        static System.Collections.IEnumerator ParseSliced(ZPackage pkg)
        {
            var list = new List<Entry>();
            int chests = 0;
            // An empty or short file gives no list at all.
            try { chests = pkg.ReadInt(); } catch { yield break; }
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < chests; i++)
            {
                try
                {
                    var z = pkg.ReadZDOID();
                    string device = pkg.ReadString();
                    int w = pkg.ReadInt();
                    int h = pkg.ReadInt();
                    // The file holds the server's list as received: per chest a ZDOID, a name, a
                    // width, a height and the stored text.
                    var inv = Load(pkg.ReadString(), w, h);
                    if (inv != null) foreach (var m in inv.GetAllItems()) list.Add(new Entry { Chest = z, ChestName = device, Item = m });
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not read the saved list: " + e.Message); yield break; }
                // The time is checked after each chest, so one large chest can run past 3 ms.
                if (sw.ElapsedMilliseconds >= 3L)
                {
                    yield return null;
                    sw.Reset();
                    sw.Start();
                }
            }
            if (Cache.Count == 0)   // a server answer that beat the file keeps its place
            {
                Cache = list;
                // An old time marks the list as stale, so KeepWarm and RefreshIfOld ask for a
                // fresh one.
                CacheAt = -999f;    // seen, but worn out: asked in the background
                BrareViaPlugin.Log.LogInfo("Vault: last session's list loaded (" + chests + " chest(s), " + list.Count + " stack(s)).");
            }
        }

        /// <summary>Write the list as it came from the server to this world's
        /// save file.</summary>
        static void Save(byte[] raw)
        {
            try
            {
                string file = SaveFile();
                if (file == null) return;
                // The vault folder is created on the first save.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                // The raw bytes of the server's package are stored, in the same layout ParseSliced
                // reads.
                System.IO.File.WriteAllBytes(file, raw);
                // Marks this file as handled, so LoadSaved does not read back what was just
                // written.
                _savedFor = file;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not save the list: " + e.Message); }
        }

        /// <summary>
        /// Throws on a truncated package; callers must catch.
        /// </summary>
        static List<Entry> Parse(ZPackage pkg, out int chests)
        {
            var list = new List<Entry>();
            chests = pkg.ReadInt();
            for (int i = 0; i < chests; i++)
            {
                var z = pkg.ReadZDOID();
                string device = pkg.ReadString();
                int w = pkg.ReadInt();
                int h = pkg.ReadInt();
                string data = pkg.ReadString();
                var inv = Load(data, w, h);
                if (inv != null) foreach (var m in inv.GetAllItems()) list.Add(new Entry { Chest = z, ChestName = device, Item = m });
            }
            return list;
        }

        static void OnData(long sender, ZPackage pkg)
        {
            var sw = Stopwatch.StartNew();
            try { OnDataCore(sender, pkg); }
            finally { SlowNote("list received and read", sw); }
        }

        static void OnReq(long sender, ZPackage pkg)
        {
            var sw = Stopwatch.StartNew();
            try { OnReqCore(sender, pkg); }
            finally { SlowNote("request handled (store / take / sort)", sw); }
        }

        /// <summary>Log a handler that took 15 ms or more.</summary>
        static void SlowNote(string what, Stopwatch sw)
        {
            try
            {
                // Only handlers taking 15 ms or more are logged.
                if (sw.ElapsedMilliseconds >= 15L)
                    BrareViaPlugin.Log.LogInfo("Vault timing: " + what + " took " + sw.ElapsedMilliseconds + " ms.");
            }
            catch { }
        }

        static void OnDataCore(long sender, ZPackage pkg)
        {
            ZPackage copy;
            // The coroutine reads over later frames, so it works on its own copy of the bytes. An
            // unreadable package is dropped without a reply.
            try { copy = new ZPackage(pkg.GetArray()); }
            catch { return; }
            if (BrareViaPlugin.Instance != null)
                BrareViaPlugin.Instance.StartCoroutine(ReadList(copy));
        }

        // Reads a list from the server over several frames. A chest whose
        // stored text is unchanged since the last list reuses the items read
        // then; at most two chests are parsed per frame.
        static System.Collections.IEnumerator ReadList(ZPackage pkg)
        {
            byte[] raw = null;
            var list = new List<Entry>();
            int chests = 0;
            int parsed = 0;
            bool bad = false;
            try
            {
                // The raw bytes are kept so the list can be saved as received.
                raw = pkg.GetArray();
                chests = pkg.ReadInt();
            }
            catch { bad = true; }
            for (int i = 0; i < chests && !bad; i++)
            {
                try
                {
                    var z = pkg.ReadZDOID();
                    string device = pkg.ReadString();
                    int w = pkg.ReadInt();
                    int h = pkg.ReadInt();
                    string data = pkg.ReadString();
                    (string Data, List<ItemDrop.ItemData> Items) known;
                    // A chest is parsed again only when its stored text differs from the text last
                    // read for it.
                    bool fresh = !_read.TryGetValue(z, out known) || known.Data != data;
                    List<ItemDrop.ItemData> items;
                    if (fresh)
                    {
                        var inv = Load(data, w, h);
                        // A text that fails to load is cached as an empty list, so it is not
                        // parsed again while unchanged.
                        items = inv != null ? new List<ItemDrop.ItemData>(inv.GetAllItems()) : new List<ItemDrop.ItemData>();
                        _read[z] = (data, items);
                    }
                    else items = known.Items;
                    // Each entry gets a clone, so later changes to the list never reach the items
                    // kept in _read.
                    foreach (var m in items) list.Add(new Entry { Chest = z, ChestName = device, Item = m.Clone() });
                    if (fresh) parsed++;
                }
                catch { bad = true; }
                // Only chests parsed afresh count toward the two per frame; reused ones cost
                // nothing.
                if (parsed >= 2)
                {
                    parsed = 0;
                    yield return null;
                }
            }
            // A bad list is neither saved nor cached; the old cache stays.
            if (bad)
            {
                BrareViaPlugin.Log.LogWarning("Vault: bad list.");
                VaultUI.OnList(null, "Could not read the vault.");
                yield break;
            }
            try
            {
                Save(raw);
                BrareViaPlugin.Log.LogInfo("Vault: received " + chests + " chest(s), " + list.Count + " stack(s).");
                // Cache gets its own clones, separate from the list handed to the window, because
                // Fetch and the take methods lower stacks in Cache.
                Cache = list.Select(e => new Entry { Chest = e.Chest, ChestName = e.ChestName, Item = e.Item.Clone() }).ToList();
                CacheAt = Time.time;
                VaultUI.OnList(list, chests + " chest(s)");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Vault: bad list: " + e.Message);
                VaultUI.OnList(null, "Could not read the vault.");
            }
        }

        static void OnResult(long sender, ZPackage pkg)
        {
            var sw = Stopwatch.StartNew();
            try { OnResultCore(sender, pkg); }
            finally { SlowNote("answer to a store / take / sort", sw); }
        }

        static void OnResultCore(long sender, ZPackage pkg)
        {
            try
            {
                // Reads in the order Reply writes: op, kind, ok, message, items.
                int op = pkg.ReadInt();
                int kind = pkg.ReadInt();
                bool ok = pkg.ReadBool();
                string msg = pkg.ReadString();
                var items = ReadItems(pkg);
                _pending.Remove(op);
                // Stacks are handed back first, whatever the outcome.
                foreach (var it in items) GiveBack(it);
                if (kind == Sort)
                {
                    // A sort that moved nothing answers ok with an empty message, and nothing more
                    // happens. A sort that moved stacks marks the list stale and asks for another
                    // walk in 1.5 s. A walk moves at most 40 stacks, so sorting repeats until a
                    // walk moves nothing.
                    if (ok && !string.IsNullOrEmpty(msg))
                    {
                        CacheAt = -999f;
                        BrareViaPlugin.Log.LogInfo("Vault sorting: " + msg);
                        VaultUI.Changed();
                        MarkSort(1.5f);
                    }
                    return;
                }
                // A store or take asks for a sort walk three seconds later (only with AutoSort
                // on).
                if (kind == Put || kind == Take) MarkSort(3f);
                // Stores mark the list stale; takes were already subtracted from the cache when
                // sent.
                if (kind == Put) CacheAt = -999f;
                Batch b;
                // Only batched takes have an entry. A store split over several chests answers once
                // per chest, under the same op.
                if (_batches.TryGetValue(op, out b))
                {
                    _batches.Remove(op);
                    b.Left--;
                    if (b.Left <= 0 && !b.Fired)
                    {
                        b.Fired = true;
                        try { b.Done?.Invoke(); }
                        catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: after fetching: " + e.Message); }
                    }
                }
                if (!ok && !string.IsNullOrEmpty(msg))
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
                VaultUI.Changed();
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: bad answer: " + e.Message); }
        }

        /// <summary>Put an item into the player's inventory, or drop it at
        /// their feet when it is full.</summary>
        static void GiveBack(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (p == null || item == null) return;
            Inventory inv = p.GetInventory();
            // CanAddItem runs first, so AddItem is only asked for a stack that fits.
            if (inv.CanAddItem(item, -1) && inv.AddItem(item)) return;
            try
            {
                // Dropped 0.8 m in front of the player and 1 m up.
                ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward * 0.8f + Vector3.up, Quaternion.identity);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not drop an item: " + e.Message); }
            p.Message(MessageHud.MessageType.Center, "Inventory full: dropped at your feet.");
        }

        /// <summary>
        /// The world's chests: from the index once it is built, else every
        /// object in the world.
        /// </summary>
        static IEnumerable<ZDO> WorldChests()
        {
            // Until the index is built (always on clients, and on a server until its first build
            // ends), every object in the world is scanned.
            if (_chestIndex == null) return AllZdos();
            var man = ZDOMan.instance;
            // Indexed objects that ZDOMan no longer holds, or holds as another instance, are
            // skipped.
            return _chestIndex.Where(z =>
                z != null && man != null && man.GetZDO(z.m_uid) == z);
        }

        static void IndexTick()
        {
            // Server only; the index is rebuilt every four minutes.
            if (_indexing || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // Rebuilds once 240 s have passed since the last build, or when there is no index yet;
            // _indexing keeps builds from overlapping.
            if (Time.time - _indexAt < 240f && _chestIndex != null) return;
            if (BrareViaPlugin.Instance == null) return;
            _indexing = true;
            BrareViaPlugin.Instance.StartCoroutine(BuildIndex());
        }

        const int Built = 0;
        const int NearBed = 1;
        const int Both = 2;
        // The Vault's own key for a chest's extra rows.
        static readonly int RowsKey = StringExtensionMethods.GetStableHashCode("ed_rows");
        static readonly int ItemsKey = StringExtensionMethods.GetStableHashCode("items");
        static readonly int CreatorKey = StringExtensionMethods.GetStableHashCode("creator");

        static readonly Dictionary<int, Kind> _kinds = new Dictionary<int, Kind>();

        /// <summary>Characters per account in this world, with their beds:
        /// account -> character id -> (has bed, bed position).</summary>
        static readonly Dictionary<string, Dictionary<long, (bool HasBed, Vector3 Bed)>> Players = new Dictionary<string, Dictionary<long, (bool HasBed, Vector3 Bed)>>();

        // Per chest: the data revision last listed, its stored text and its
        // stack count.
        static readonly Dictionary<ZDOID, (uint Rev, string Preview, int Count)> _listed
            = new Dictionary<ZDOID, (uint, string, int)>();

        /// <summary>
        /// Most stacks one sorting walk moves.
        /// </summary>
        const int SortMovesPerPass = 40;

        static bool _sortWanted;
        static int _sortTold;
        static float _nextSort = float.MaxValue;

        // Per player: the chests' fingerprint after a walk that moved nothing.
        static readonly Dictionary<string, long> _sortedState = new Dictionary<string, long>();

        /// <summary>Fingerprint of a set of chests (their ZDO ids and data
        /// revisions).</summary>
        static long ChestsState(List<ZDO> chests)
        {
            // Order matters: the same chests in another order give another fingerprint. Null
            // entries are skipped, but they still count in the starting value.
            long h = chests.Count;
            foreach (var zz in chests) { if (zz == null) continue; h = h * 31L + zz.m_uid.GetHashCode(); h = h * 31L + zz.DataRevision; }
            return h;
        }
    }
}
