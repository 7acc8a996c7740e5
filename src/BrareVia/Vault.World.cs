/*
 * Decides which chests count for a request and answers list, take and store requests on the
 * server. BuildIndex gathers every chest ZDO into _chestIndex over several frames. ChestsOf
 * filters that set with Counts, using a Share of the sender's characters and beds from ShareFor
 * and the Where filter the client wrote with WriteWhere. OnList streams the matching chests back
 * through SendList. OnReqCore checks the sender with IsTheirs and then either sorts, routes one
 * take, or plans a store with Plan, BestChest and Grow and routes each chest's part to its owner.
 * Per-chest caches keyed by ZDOID (_listed and _read) let unchanged chests skip being read again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Which chests count for whom: the server's chest index, the chest
    /// filter, sharing between a player's characters, the list answer, the
    /// request handler and the store plan.
    /// </summary>
    internal static partial class Vault
    {
        /// <summary>
        /// ZDOMan's non-public ZDOID-to-ZDO dictionary, found by field type through reflection and
        /// shared by BuildIndex and AllZdos.
        /// </summary>
        static FieldInfo _objects;
        /// <summary>
        /// Stays null until the first BuildIndex finishes, and until then WorldChests enumerates
        /// every object in the world.
        /// </summary>
        static List<ZDO> _chestIndex;
        /// <summary>
        /// Set while a build coroutine runs, so IndexTick never starts a second one.
        /// </summary>
        static bool _indexing;
        /// <summary>
        /// Starts far in the past, so the first IndexTick on a server builds the index at once.
        /// </summary>
        static float _indexAt = -999f;
        /// <summary>
        /// The chest-size setting the _kinds cache was built under. A different setting clears the
        /// cache in KindOf.
        /// </summary>
        static string _kindsFor;
        /// <summary>
        /// The roster file last loaded into Players, so each world's file is read only once.
        /// </summary>
        static string _playersWorld;
        /// <summary>
        /// Timings and copy count from the last Plan, reported in OnReqCore's slow-handler note.
        /// </summary>
        static long _planCopiesMs;
        static long _planPlaceMs;
        static long _planGrowMs;
        static int _planCopies;

        /// <summary>Rebuild the chest index within a second or so.</summary>
        internal static void IndexSoon()
        {
            // Only ever moves _indexAt earlier, to at most 59 seconds ago, and never later. An
            // index already older than that keeps its age.
            if (_indexAt > Time.time - 59f) _indexAt = Time.time - 59f;
        }

        /// <summary>Collects the world's chests over several frames (about
        /// 3 ms each).</summary>
        static IEnumerator BuildIndex()
        {
            // The ZDOs are copied into an array first, so the loop can yield across frames without
            // walking the live dictionary while it changes.
            ZDO[] all = null;
            try
            {
                if (_objects == null)
                    _objects = typeof(ZDOMan).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == typeof(Dictionary<ZDOID, ZDO>));
                var objects = _objects != null && ZDOMan.instance != null ? _objects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
                if (objects != null)
                {
                    all = new ZDO[objects.Count];
                    objects.Values.CopyTo(all, 0);
                }
            }
            catch { all = null; }
            var found = new List<ZDO>();
            if (all != null)
            {
                var sw = Stopwatch.StartNew();
                for (int i = 0; i < all.Length; i++)
                {
                    ZDO z = all[i];
                    if (z != null && KindOf(z.GetPrefab()).Ok) found.Add(z);
                    // The clock is checked only every 64 objects (when (i & 63) == 63), and a
                    // frame is yielded once 3 ms have passed.
                    if ((i & 63) == 63 && sw.ElapsedMilliseconds >= 3L)
                    {
                        yield return null;
                        sw.Reset();
                        sw.Start();
                    }
                }
            }
            // The new list replaces the old one in a single assignment. If the dictionary could
            // not be read, the index becomes an empty list rather than staying null.
            _chestIndex = found;
            _indexAt = Time.time;
            _indexing = false;
        }

        static IEnumerable<ZDO> AllZdos()
        {
            if (ZDOMan.instance == null) yield break;
            if (_objects == null)
                _objects = typeof(ZDOMan).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(f => f.FieldType == typeof(Dictionary<ZDOID, ZDO>));
            var objects = _objects?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null) yield break;
            // Enumerates the live dictionary lazily, one value at a time, as the caller iterates.
            foreach (var z in objects.Values) yield return z;
        }

        /// <summary>What a prefab is to the Vault: a built container (carts
        /// and ships only when IncludeCarts is on), its size and its name.
        /// Cached per prefab until the chest size setting changes.</summary>
        static Kind KindOf(int prefabHash)
        {
            // Clears the cache when the shown chest-size setting differs from the one it was built
            // under, so chest sizes follow a setting change.
            if (ChestSizes.Mode != null && _kindsFor != null && _kindsFor != ChestSizes.Shown) _kinds.Clear();
            Kind k;
            if (_kinds.TryGetValue(prefabHash, out k)) return k;
            k = new Kind();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            Container c = prefab != null ? prefab.GetComponent<Container>() : null;
            _kindsFor = ChestSizes.Mode != null ? ChestSizes.Shown : "";
            // Only prefabs with both a Container and a Piece count. Anything else is cached as a
            // Kind with Ok false and zero size.
            if (c != null && prefab.GetComponent<Piece>() != null)
            {
                bool vehicle = prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null;
                // Ships and carts are containers too. They pass only while IncludeCarts is on.
                k.Ok = !vehicle || IncludeCarts.Value;
                k.W = Mathf.Max(1, c.m_width);
                k.H = Mathf.Max(1, c.m_height);
                // The container's own size, at least 1x1, is then adjusted for this prefab name by
                // ChestSizes.
                ChestSizes.Effective(prefab.name, ref k.W, ref k.H);
                k.Name = Localize(prefab.GetComponent<Piece>().m_name);
            }
            _kinds[prefabHash] = k;
            return k;
        }

        /// <summary>The chest filter: which chests (built, near a bed, both),
        /// the player's bed and the bed radius.</summary>
        static void WriteWhere(ZPackage pkg)
        {
            // Writes mode, has-bed flag, bed position and radius, the order ReadWhere reads them.
            // Any setting other than Built or NearBed becomes Both.
            int mode = Both;
            string set = Chests != null ? Chests.Value : "Both";
            if (set.Equals("Built", StringComparison.OrdinalIgnoreCase)) mode = Built;
            else if (set.Equals("NearBed", StringComparison.OrdinalIgnoreCase)) mode = NearBed;
            bool hasBed = false;
            Vector3 bed = Vector3.zero;
            try
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // The bed is the profile's custom spawn point. With none, hasBed is false and a
                // zero position is still written so the layout stays fixed.
                if (profile != null && profile.HaveCustomSpawnPoint())
                {
                    hasBed = true;
                    bed = profile.GetCustomSpawnPoint();
                }
            }
            catch { }
            pkg.Write(mode);
            pkg.Write(hasBed);
            pkg.Write(bed);
            pkg.Write(BedRadius != null ? BedRadius.Value : 60f);
        }

        static Where ReadWhere(ZPackage pkg)
        {
            // The radius is clamped to 5..500 whatever the client sent. The mode is kept as sent,
            // and any value other than Built or NearBed acts like Both in Counts.
            return new Where
            {
                Mode = pkg.ReadInt(),
                HasBed = pkg.ReadBool(),
                Bed = pkg.ReadVector3(),
                Radius = Mathf.Clamp(pkg.ReadSingle(), 5f, 500f)
            };
        }

        /// <summary>Does this chest belong to the share: built by one of its
        /// characters, or within the radius of one of its beds.</summary>
        static bool Counts(ZDO z, Share s, Where w)
        {
            if (z == null || !KindOf(z.GetPrefab()).Ok) return false;
            // Outside NearBed mode, a chest counts when its creator is any character of the share.
            if (w.Mode != NearBed && s.Pids.Contains(z.GetLong(CreatorKey, 0L))) return true;
            if (w.Mode != Built && s.Beds.Count > 0)
            {
                Vector3 pos = z.GetPosition();
                foreach (var bed in s.Beds)
                {
                    float dx = pos.x - bed.x;
                    float dz = pos.z - bed.z;
                    // Distance is measured on the ground plane, using squares to avoid a root, and
                    // the height must be within 60 either way. With radius 60, a chest 30 m east,
                    // 40 m north and 10 m up is 50 m away and counts.
                    if (dx * dx + dz * dz <= w.Radius * w.Radius && Mathf.Abs(pos.y - bed.y) < 60f) return true;
                }
            }
            return false;
        }

        static List<ZDO> ChestsOf(Share s, Where w, bool report)
        {
            var list = new List<ZDO>();
            int all = 0;
            int built = 0;
            int nearBed = 0;
            foreach (var z in WorldChests())
            {
                // Report counters: all counts every usable chest, built those created by the
                // share, and nearBed the included chests the share did not create.
                if (z == null || !KindOf(z.GetPrefab()).Ok) continue;
                all++;
                bool own = s.Pids.Contains(z.GetLong(CreatorKey, 0L));
                if (own) built++;
                if (Counts(z, s, w))
                {
                    list.Add(z);
                    if (!own) nearBed++;
                }
            }
            if (report)
                BrareViaPlugin.Log.LogInfo("Vault: " + list.Count + " chest(s) for player " + s.Pid
                    + (s.Characters > 1 ? " (shared by " + s.Characters + " characters of this player, " + s.Beds.Count + " bed(s))" : "")
                    + " (" + (w.Mode == Built ? "built" : w.Mode == NearBed ? "near a bed" : "built or near a bed") + "): "
                    + built + " built, " + nearBed + " more near a bed, of " + all + " chests in the world.");
            return list;
        }

        /// <summary>The sender's account on this server ("local" for this
        /// machine).</summary>
        static string AccountOf(long sender)
        {
            // The host's own requests use the fixed account "local". Other peers use their
            // socket's host name, and an error gives null, which leaves the share unshared.
            if (sender == Me) return "local";
            try { return ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName(); }
            catch { return null; }
        }

        static string PlayersFile()
        {
            string world = "world";
            // World name and UID together name the file, with characters invalid in file names
            // replaced by underscores. If they cannot be read, the name stays "world".
            try { world = ZNet.instance.GetWorldName() + "_" + ZNet.instance.GetWorldUID(); }
            catch { }
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return System.IO.Path.Combine(EternalPaths.Dir, "Eternal_vault_players_" + world + ".txt");
        }

        /// <summary>Read this world's roster (account|character|has bed|x|y|z)
        /// once per world.</summary>
        static void LoadPlayers()
        {
            string file = PlayersFile();
            // Reads once per file path. The path is recorded before reading, so a failed read is
            // not retried for the same world.
            if (file == _playersWorld) return;
            _playersWorld = file;
            Players.Clear();
            try
            {
                if (!System.IO.File.Exists(file)) return;
                string[] names = System.IO.File.ReadAllLines(file);
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                for (int i = 0; i < names.Length; i++)
                {
                    string[] c = names[i].Split('|');
                    // Lines starting with #, lines with fewer than six fields, and lines whose
                    // character id is not a number are skipped. Unparseable coordinates become 0.
                    if (c.Length < 6 || names[i].StartsWith("#") || !long.TryParse(c[1], out long pid)) continue;
                    float.TryParse(c[3], System.Globalization.NumberStyles.Float, inv, out float x);
                    float.TryParse(c[4], System.Globalization.NumberStyles.Float, inv, out float y);
                    float.TryParse(c[5], System.Globalization.NumberStyles.Float, inv, out float z);
                    if (!Players.TryGetValue(c[0], out var m)) Players[c[0]] = m = new Dictionary<long, (bool HasBed, Vector3 Bed)>();
                    // A later line for the same account and character replaces an earlier one.
                    // Has-bed is true only for the exact text "1".
                    m[pid] = (c[2] == "1", new Vector3(x, y, z));
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not read " + file + ": " + e.Message); }
        }

        /// <summary>Write the roster to its world's file.</summary>
        static void SavePlayers()
        {
            try
            {
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                var lines = new List<string> { "# Eternal Vault: which characters belong to which player in this world (account|character|has bed|bed x|y|z)." };
                foreach (var kv in Players)
                    foreach (var ch in kv.Value)
                        lines.Add(kv.Key + "|" + ch.Key + "|" + (ch.Value.HasBed ? 1 : 0) + "|"
                            + ch.Value.Bed.x.ToString(inv) + "|" + ch.Value.Bed.y.ToString(inv) + "|" + ch.Value.Bed.z.ToString(inv));
                // Writes to the file LoadPlayers last read, so the roster stays with its world.
                // The whole file is rewritten each time.
                System.IO.File.WriteAllLines(_playersWorld ?? PlayersFile(), lines.ToArray());
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not save the player list: " + e.Message); }
        }

        /// <summary>
        /// The characters and beds a request counts for: this character, and
        /// with ShareCharacters every character of the same account in this
        /// world (this character is recorded in the roster first).
        /// </summary>
        static Share ShareFor(long sender, long pid, Where w)
        {
            var s = new Share { Pid = pid };
            s.Pids.Add(pid);
            // Without sharing, the share is just this character and the bed sent with the request.
            if (w.HasBed) s.Beds.Add(w.Bed);
            if (ShareCharacters == null || !ShareCharacters.Value) return s;
            string account = AccountOf(sender);
            if (string.IsNullOrEmpty(account)) return s;
            try
            {
                LoadPlayers();
                if (!Players.TryGetValue(account, out var chars))
                    Players[account] = chars = new Dictionary<long, (bool HasBed, Vector3 Bed)>();
                // The roster is rewritten only when this character is new, gains or loses a bed,
                // or its bed moved more than 0.5 m (a squared distance over 0.25).
                if (!chars.TryGetValue(pid, out var prev) || prev.HasBed != w.HasBed
                    || (prev.Bed - w.Bed).sqrMagnitude > 0.25f)
                {
                    chars[pid] = (w.HasBed, w.Bed);
                    SavePlayers();
                }
                foreach (var ch in chars)
                {
                    s.Pids.Add(ch.Key);
                    // Every roster character of the account joins Pids. The other characters' beds
                    // come from the roster, while this character's bed was already added from the
                    // request.
                    if (ch.Key != pid && ch.Value.HasBed) s.Beds.Add(ch.Value.Bed);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Vault: sharing between characters: " + e.Message);
            }
            return s;
        }

        /// <summary>
        /// Server: a list request. The answer is built over several frames.
        /// </summary>
        static void OnList(long sender, ZPackage pkg)
        {
            // Only the server answers list requests.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                long pid = pkg.ReadLong();
                var w = ReadWhere(pkg);
                // A sender that does not match the named character gets no answer at all.
                if (!IsTheirs(sender, pid)) return;
                // Chests are chosen on the receiving frame. Only reading their contents is spread
                // over frames by SendList.
                var chests = ChestsOf(ShareFor(sender, pid, w), w, true);
                if (BrareViaPlugin.Instance != null)
                    BrareViaPlugin.Instance.StartCoroutine(SendList(sender, chests));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: list failed: " + e.Message); }
        }

        /// <summary>Builds and sends the list: chests with items only. A chest
        /// whose data revision is unchanged since it was last listed reuses
        /// that text; each chest read afresh costs a frame.</summary>
        static IEnumerator SendList(long sender, List<ZDO> chests)
        {
            var rows = new List<(ZDO Z, Kind Box, string Data, int Count)>();
            foreach (var z in chests)
            {
                bool read = false;
                try
                {
                    // Skips a chest that is no longer the ZDO registered under its id, for example
                    // one removed since it was chosen.
                    if (z != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(z.m_uid) == z)
                    {
                        uint rev = z.DataRevision;
                        (uint Rev, string Preview, int Count) seen;
                        // If the DataRevision is unchanged since the chest was last listed, the
                        // stored text and count are reused, and an empty chest stays out of the
                        // list.
                        if (_listed.TryGetValue(z.m_uid, out seen) && seen.Rev == rev)
                        {
                            if (seen.Count > 0) rows.Add((z, KindOf(z.GetPrefab()), seen.Preview, seen.Count));
                        }
                        else
                        {
                            // A fresh read is cached even when the chest is empty, with empty text
                            // and count 0, so the next list skips it without reading.
                            read = true;
                            var inv = InventoryOf(z, out bool _, out bool _);
                            int count = inv != null ? inv.GetAllItems().Count : 0;
                            string data = "";
                            if (count > 0)
                            {
                                var p = new ZPackage();
                                inv.Save(p);
                                data = p.GetBase64();
                                rows.Add((z, KindOf(z.GetPrefab()), data, count));
                            }
                            _listed[z.m_uid] = (rev, data, count);
                        }
                    }
                }
                catch { }
                // Yields only after a fresh read. Reused chests cost no frame, so a list of 100
                // unchanged chests goes out in a single frame.
                if (read) yield return null;
            }
            try
            {
                var pkg = new ZPackage();
                // The list layout is the chest count, then per chest its id, name, width, height
                // and base64 items. ReadList and ParseSliced on the client read it in this order.
                pkg.Write(rows.Count);
                foreach (var r in rows)
                {
                    pkg.Write(r.Z.m_uid);
                    pkg.Write(r.Box.Name ?? "Chest");
                    pkg.Write(Mathf.Max(r.Box.W, 1));
                    pkg.Write(Mathf.Max(r.Box.H, 1));
                    pkg.Write(r.Data);
                }
                BrareViaPlugin.Log.LogInfo("Vault: sending " + rows.Count + " chest(s) with items, " + rows.Sum(r => r.Count) + " stack(s).");
                Send(sender, RpcData, pkg);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: list failed: " + e.Message); }
        }

        /// <summary>Server: a take, store or sort request. The sender must be
        /// the character named in it, and the chest must count for them.</summary>
        static void OnReqCore(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // op and kind are declared outside the try, so the catch can still reply with whatever
            // was read.
            int op = 0;
            int kind = 0;
            List<ItemDrop.ItemData> items = null;
            try
            {
                op = pkg.ReadInt();
                long pid = pkg.ReadLong();
                var w = ReadWhere(pkg);
                kind = pkg.ReadInt();
                // Items to store are read first, so a refusal can hand them back.
                if (kind == Put) items = ReadItems(pkg);
                // A refused sender gets its store items back in the reply.
                if (!IsTheirs(sender, pid)) { Reply(sender, op, kind, false, "Not your vault.", items); return; }
                var share = ShareFor(sender, pid, w);
                if (kind == Sort)
                {
                    // The sort fingerprint is kept per main character id, so each player's
                    // fruitless walk is remembered separately.
                    int n = SortPass(ChestsOf(share, w, false), share.Pid.ToString());
                    Reply(sender, op, kind, true, n > 0 ? n + " stack(s) moved to chests of their kind." : "", null);
                    return;
                }
                if (kind == Take)
                {
                    ZDOID chest = pkg.ReadZDOID();
                    int x = pkg.ReadInt();
                    int y = pkg.ReadInt();
                    string prefab = pkg.ReadString();
                    int quality = pkg.ReadInt();
                    int amt = pkg.ReadInt();
                    string why = null;
                    // When the gate refuses, why holds the message that goes back as the reply
                    // text.
                    if (!BiomeLock.As(sender, () => KeyGate.Allowed(prefab, out why)))
                    {
                        Reply(sender, op, kind, false, why, null);
                        return;
                    }
                    ZDO z = ZDOMan.instance.GetZDO(chest);
                    // The chest must still count for this share. A chest outside it is answered as
                    // gone.
                    if (z == null || !Counts(z, share, w)) { Reply(sender, op, kind, false, "That chest is gone.", null); return; }
                    // The routed take payload puts the chest id first, as Execute reads it, then
                    // the cell, prefab, quality and amount.
                    var cont = new ZPackage();
                    cont.Write(chest);
                    cont.Write(x);
                    cont.Write(y);
                    cont.Write(prefab);
                    cont.Write(quality);
                    cont.Write(amt);
                    Route(sender, op, kind, z, cont);
                }
                else
                {
                    var sw = Stopwatch.StartNew();
                    var chests = ChestsOf(share, w, false);
                    long findMs = sw.ElapsedMilliseconds;
                    // Plan works on copies only. The real chests change later, when each owner
                    // runs Execute.
                    var placed = Plan(chests, items, out var left, out var grow);
                    SlowNote("store: finding the chests " + findMs + " ms, planning where " + items.Count + " stack(s) go (copies " + _planCopiesMs + " ms, placing " + _planPlaceMs + " ms, growing " + _planGrowMs + " ms, " + _planCopies + " chests copied)", sw);
                    // What fits nowhere goes back at once; each chest's owner
                    // answers for its own part.
                    if (left.Count > 0 || placed.Count == 0)
                        Reply(sender, op, kind, left.Count == 0, left.Count > 0 ? "No room in your chests for " + left.Count + " stack(s)." : "", left);
                    // When stacks were placed, the requester gets one reply per receiving chest,
                    // plus one for any leftovers. A store of no items gets a single success reply.
                    var handing = Stopwatch.StartNew();
                    foreach (var p in placed)
                    {
                        var cont = new ZPackage();
                        cont.Write(p.Key.m_uid);
                        WriteItems(cont, p.Value);
                        int _addRow;
                        // Every chest receives the same op, so the client sees several results for
                        // one op, and the first one removes it from _pending.
                        cont.Write(grow.TryGetValue(p.Key, out _addRow) ? _addRow : 0);   // extra rows (0 = none), per chest
                        Route(sender, op, kind, p.Key, cont);
                    }
                    SlowNote("store: handing the items to " + placed.Count + " chest(s)", handing);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Vault: request failed: " + e.Message);
                // Any failure, including a malformed package, replies with the store items read so
                // far.
                Reply(sender, op, kind, false, "The vault could not do that.", items);
            }
        }

        /// <summary>Is the request's sender the character it names? A peer
        /// whose character carries no player id yet is let through.</summary>
        static bool IsTheirs(long sender, long pid)
        {
            // The host's own requests are always accepted.
            if (sender == Me) return true;
            try
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return false;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                // Reads the playerID stored on the peer's character ZDO. 0 means it is not set yet
                // and passes, as does any exception, while a missing peer is refused.
                long id = character != null ? character.GetLong(StringExtensionMethods.GetStableHashCode("playerID"), 0L) : 0L;
                return id == 0L || id == pid;
            }
            catch { return true; }
        }

        static Dictionary<ZDO, List<ItemDrop.ItemData>> Plan(List<ZDO> chests, List<ItemDrop.ItemData> items, out List<ItemDrop.ItemData> leftover)
        {
            // For callers that need no row plan: the grow result is discarded.
            return Plan(chests, items, out leftover, out _);
        }

        /// <summary>Where each stack goes: planned on copies of the chests
        /// (chests someone has open are skipped), growing chests by rows when
        /// ExpandChests allows. Returns the stacks per chest; grow holds the
        /// rows each chest must gain.</summary>
        static Dictionary<ZDO, List<ItemDrop.ItemData>> Plan(List<ZDO> chests, List<ItemDrop.ItemData> items, out List<ItemDrop.ItemData> leftover, out Dictionary<ZDO, int> grow)
        {
            // Works in three stages: make a private copy of each usable chest, place each item
            // into the best copy (growing one when allowed), and collect the original items per
            // chest.
            var sw = Stopwatch.StartNew();
            _planGrowMs = 0L;
            _planCopies = 0;
            var copies = new List<(ZDO Z, Inventory Inv)>();
            foreach (var z in chests)
            {
                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                var cont = view != null ? view.GetComponent<Container>() : null;
                Inventory copy = null;
                if (cont != null && cont.GetInventory() != null)
                {
                    // A live chest someone has open is left out of the plan.
                    if (cont.IsInUse()) continue;
                    var live = cont.GetInventory();
                    copy = CopyOf(live.GetAllItems(), live.GetWidth(), live.GetHeight());
                }
                else
                {
                    Kind k = KindOf(z.GetPrefab());
                    // The items read for the last list, while the chest has not changed since.
                    (uint Rev, string Preview, int Count) seen;
                    (string Data, List<ItemDrop.ItemData> Items) read;
                    // A chest that is not loaded reuses the items cached in _read, but only when
                    // its revision matches the one last listed and those items were parsed from
                    // that same text.
                    if (_listed.TryGetValue(z.m_uid, out seen) && seen.Rev == z.DataRevision
                        && _read.TryGetValue(z.m_uid, out read) && read.Data == seen.Preview && read.Items != null)
                        copy = CopyOf(read.Items, k.W, k.H + ExtraRows(z));
                    if (copy == null)
                    {
                        // Otherwise the saved data is parsed, and a chest that cannot be read is
                        // skipped.
                        var saved = Load(SavedItems(z), k.W, k.H + ExtraRows(z));
                        if (saved == null) continue;
                        copy = CopyOf(saved.GetAllItems(), saved.GetWidth(), saved.GetHeight());
                    }
                }
                // Reached when CopyOf could not get at the item list. The chest is then copied
                // through a save-and-load round trip instead.
                if (copy == null)
                {
                    var inv = InventoryOf(z, out bool _, out bool inUse);
                    if (inv == null || inUse) continue;
                    var file = new ZPackage();
                    inv.Save(file);
                    copy = Load(file.GetBase64(), inv.GetWidth(), inv.GetHeight());
                }
                if (copy != null)
                {
                    copies.Add((z, copy));
                    _planCopies++;
                }
            }
            _planCopiesMs = sw.ElapsedMilliseconds;
            var placing = Stopwatch.StartNew();
            var dest = new Dictionary<ZDO, List<ItemDrop.ItemData>>();
            grow = new Dictionary<ZDO, int>();
            leftover = new List<ItemDrop.ItemData>();
            // Items go in order of name, then higher quality first. Stacks of one item are placed
            // one after another, so later ones see the earlier ones in the copies.
            foreach (var x in items.OrderBy(i => i.m_shared.m_name).ThenByDescending(i => i.m_quality))
            {
                int best = BestChest(copies, x);
                if (best < 0 && ExpandChests != null && ExpandChests.Value)
                {
                    var growing = Stopwatch.StartNew();
                    best = Grow(copies, x, grow);
                    _planGrowMs += growing.ElapsedMilliseconds;
                }
                // What fits nowhere, even after growing, goes to leftover.
                if (best < 0) { leftover.Add(x); continue; }
                // The copy gets a clone so later choices see the filled space. The plan's lists
                // hold the original item objects.
                copies[best].Inv.AddItem(x.Clone());
                if (!dest.TryGetValue(copies[best].Z, out var list)) dest[copies[best].Z] = list = new List<ItemDrop.ItemData>();
                list.Add(x);
            }
            _planPlaceMs = placing.ElapsedMilliseconds;
            return dest;
        }

        /// <summary>A planning copy of a chest's items, at least w x h and
        /// large enough for every item's position.</summary>
        static Inventory CopyOf(List<ItemDrop.ItemData> items, int w, int h)
        {
            int cw = Mathf.Max(1, w);
            int ch = Mathf.Max(1, h);
            foreach (var it in items)
            {
                if (it == null) continue;
                // The box grows to fit each item's cell: width 5 with an item at x=6 gives width
                // 7.
                cw = Mathf.Max(cw, it.m_gridPos.x + 1);
                ch = Mathf.Max(ch, it.m_gridPos.y + 1);
            }
            var cp = new Inventory("Vault", null, cw, ch);
            // Clones are put straight into the m_inventory list, skipping AddItem so each keeps
            // its grid position. Null is returned when the list cannot be reached.
            var fld = Fast.Field<List<ItemDrop.ItemData>>(cp, "m_inventory");
            if (fld == null) return null;
            foreach (var it in items) { if (it != null) fld.Add(it.Clone()); }
            return cp;
        }

        /// <summary>The chest an item goes to: one already holding the same
        /// item, else one mostly holding its kind, else any; more free slots
        /// break ties. -1 when none can take it.</summary>
        static int BestChest(List<(ZDO Z, Inventory Inv)> copies, ItemDrop.ItemData item)
        {
            var probe = item.Clone();
            int best = -1;
            int bestScore = -1;
            for (int i = 0; i < copies.Count; i++)
            {
                var c = copies[i];
                // A chest that cannot take the item is not scored.
                if (!c.Inv.CanAddItem(probe, -1)) continue;
                var held = c.Inv.GetAllItems();
                int score;
                // Score bands are 3000 for the same name and quality, 2000 for a chest whose main
                // kind matches, and 1000 otherwise, plus free slots capped at 999. A matching
                // chest with 2 free (3002) beats an empty chest with 20 free (1020).
                if (held.Any(x => x.m_shared.m_name == item.m_shared.m_name && x.m_quality == item.m_quality)) score = 3000;
                else if (held.Count > 0 && ChestCategory(held) == Category(item)) score = 2000;
                else score = 1000;
                score += Mathf.Min(999, c.Inv.GetEmptySlots());
                // The comparison is strictly greater, so a tie keeps the earlier chest.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>Add a row to the best chest for the item (one holding that
        /// item, else its kind, fewer extra rows first) until it fits or every
        /// chest has ExpandMaxRows extra rows. -1 when it cannot fit.</summary>
        static int Grow(List<(ZDO Z, Inventory Inv)> copies, ItemDrop.ItemData item, Dictionary<ZDO, int> grow)
        {
            // The row limit defaults to 6 when the setting is not bound.
            int max = ExpandMaxRows != null ? ExpandMaxRows.Value : 6;
            int best = -1;
            int bestScore = int.MinValue;
            for (int i = 0; i < copies.Count; i++)
            {
                ZDO z = copies[i].Z;
                int added;
                // Counts extra rows already on the chest plus the rows planned in this store. A
                // chest at the limit is passed over.
                int rows = ExtraRows(z) + (grow.TryGetValue(z, out added) ? added : 0);
                if (rows >= max) continue;
                var held = copies[i].Inv.GetAllItems();
                int score;
                // Uses the same bands as BestChest, except that any quality of the name counts and
                // each row costs 10. A same-name chest with 4 rows (2960) still beats a kind match
                // with none (2000).
                if (held.Any(x => x.m_shared.m_name == item.m_shared.m_name)) score = 3000;
                else if (held.Count > 0 && ChestCategory(held) == Category(item)) score = 2000;
                else score = 1000;
                score -= rows * 10;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            if (best < 0) return -1;
            var pick = copies[best];
            // The chosen copy is replaced by one a row taller, and that row is added to its count
            // in grow.
            var bigger = CopyOf(pick.Inv.GetAllItems(), pick.Inv.GetWidth(), pick.Inv.GetHeight() + 1);
            if (bigger == null) return -1;
            copies[best] = (pick.Z, bigger);
            int had;
            grow[pick.Z] = (grow.TryGetValue(pick.Z, out had) ? had : 0) + 1;
            // If the item still does not fit, this recurses and keeps adding rows, to this chest
            // or others, until it fits or every chest is at the limit.
            if (!bigger.CanAddItem(item.Clone(), -1)) return Grow(copies, item, grow);
            return best;
        }
    }
}
