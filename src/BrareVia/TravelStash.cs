using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The travel stash. It travels with your character, not with a server.
    //
    // It is kept in an ordinary file on this computer, next to the vault:
    //
    //     Eternal_travel_stash.dat
    //
    // in the shared folder (EternalPaths.Dir). Every store and take is first
    // written to a journal, so a move interrupted by a crash is finished or
    // undone the next time the character is in play.
    internal static class TravelStash
    {
        private const int Width = 8;
        private const int Height = 5;

        private static Inventory _inv;

        // The shared folder (EternalPaths.Dir).
        private static string Dir => EternalPaths.Dir;
        private static string StashFile => Path.Combine(Dir, "Eternal_travel_stash.dat");
        private static string JournalFile => Path.Combine(Dir, "Eternal_travel_stash_journal.txt");
        private static string LogFile => Path.Combine(Dir, "Eternal_travel_stash_log.txt");

        // Your character may carry a travel stash only when it is switched on,
        // and on a server only where the host allows travel.
        internal static bool Allowed
        {
            get
            {
                if (Vault.TravelStash == null || !Vault.TravelStash.Value) return false;
                if (ZNet.instance == null || Player.m_localPlayer == null) return false;
                // The hosting instance needs only the switch. Other clients also need
                // TravelOnServers.
                if (ZNet.instance.IsServer()) return true;
                return Vault.TravelOnServers != null && Vault.TravelOnServers.Value;
            }
        }

        /// <summary>
        /// This only makes sense when Allowed is false. With the switch on, the host setting is
        /// taken as the reason.
        /// </summary>
        internal static string WhyNot =>
            (Vault.TravelStash != null && Vault.TravelStash.Value)
                ? "This server's host has not allowed the travel stash."
                : "The travel stash is switched off.";

        // ---------------------------------------------------------------------
        // The stash itself
        // ---------------------------------------------------------------------

        private static Inventory Inv()
        {
            // The stash is loaded once per session, and later calls reuse the same inventory.
            if (_inv != null) return _inv;
            _inv = new Inventory("Travel stash", null, Width, Height);
            try
            {
                if (File.Exists(StashFile))
                {
                    var pkg = new ZPackage(Convert.FromBase64String(File.ReadAllText(StashFile).Trim()));
                    _inv.Load(pkg);
                }
            }
            catch (Exception e)
            {
                // Do NOT fall back to an empty stash that would overwrite the
                // player's file later. Leave the file as it is and show an
                // empty stash in memory only.
                BrareViaPlugin.Log.LogError(
                    "Travel stash: could not read " + StashFile + " (" + e.Message +
                    "). It is left untouched; the stash shows empty.");
                // A fresh inventory discards anything partly loaded before the error.
                _inv = new Inventory("Travel stash", null, Width, Height);
                _readFailed = true;
            }
            return _inv;
        }

        private static bool _readFailed;

        // If the stash could not be read, a save must not overwrite the intact
        // file with the empty stash in memory.
        private static bool SaveStash()
        {
            // After a failed read, every save this session is refused. Takes are then undone, and
            // stores stay open in the journal.
            if (_readFailed)
            {
                BrareViaPlugin.Log.LogError(
                    "Travel stash: not saved, because its file could not be read (it would be overwritten).");
                return false;
            }
            try
            {
                var pkg = new ZPackage();
                Inv().Save(pkg);
                // The new stash is written to a temp file and swapped in, so a crash mid-write
                // leaves the old file whole, with the previous one kept as .bak. File.Replace
                // needs an existing target, hence Move on the first save.
                string tmp = StashFile + ".tmp";
                File.WriteAllText(tmp, Convert.ToBase64String(pkg.GetArray()));
                if (File.Exists(StashFile)) File.Replace(tmp, StashFile, StashFile + ".bak");
                else File.Move(tmp, StashFile);
                return true;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogError("Travel stash: could not save: " + e.Message);
                return false;
            }
        }

        // The stash as vault entries, one per stack.
        internal static List<Vault.Entry> Entries()
        {
            // Item is the stash stack itself, which Take matches by reference.
            return Inv().GetAllItems()
                .Select(i => new Vault.Entry { Chest = ZDOID.None, ChestName = "Travel stash", Item = i, Travel = true })
                .ToList();
        }

        /// <summary>
        /// Example: 12 stacks gives "travel stash (12/40 slots)".
        /// </summary>
        internal static string Info => $"travel stash ({Inv().GetAllItems().Count}/{Width * Height} slots)";

        // ---------------------------------------------------------------------
        // The journal: a store or a take is recorded before anything happens,
        // so a crash in the middle cannot lose or duplicate items. The
        // recovery is judged by what the character holds compared with the
        // counts recorded at the start of the move.
        // ---------------------------------------------------------------------

        private static string NewTx() =>
            DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "-" + UnityEngine.Random.Range(1000, 9999);

        private static string Pack(List<ItemDrop.ItemData> items)
        {
            // The grid is 16 wide with one spare row: 17 items give (17+15)/16+1 = 3 rows. Items
            // go straight into the list at their own slot, so stacks are not merged.
            var inv = new Inventory("tx", null, 16, Math.Max(1, (items.Count + 15) / 16 + 1));
            var list = Fast.Field<List<ItemDrop.ItemData>>(inv, "m_inventory");
            int n = 0;
            foreach (var it in items)
            {
                var copy = it.Clone();
                copy.m_gridPos = new Vector2i(n % 16, n / 16);
                n++;
                list?.Add(copy);
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            return Convert.ToBase64String(pkg.GetArray());
        }

        private static List<ItemDrop.ItemData> Unpack(string b64)
        {
            // This grid has 16 × 64 = 1024 slots.
            var inv = new Inventory("tx", null, 16, 64);
            inv.Load(new ZPackage(Convert.FromBase64String(b64)));
            return inv.GetAllItems().Select(i => i.Clone()).ToList();
        }

        private static void Journal(string tx, string state, string op, long pid, string counts, string items, string stashed = "")
        {
            // Each stage is one line: tx|state|op|pid|counts|items|stashed. Base64 holds no '|' or
            // line break, so packed items never split a line. A failed write is only logged and the
            // move goes on.
            try { File.AppendAllText(JournalFile, $"{tx}|{state}|{op}|{pid}|{counts}|{items}|{stashed}\n"); }
            catch (Exception e) { BrareViaPlugin.Log.LogError("Travel stash: could not write its journal: " + e.Message); }
        }

        private static void Log(string what)
        {
            string world = "?", player = "?";
            // World and player are looked up separately so either may be missing. Log errors are
            // swallowed, so a log line never stops a move.
            try { world = ZNet.instance.GetWorldName(); } catch { }
            try { player = Player.m_localPlayer.GetPlayerName(); } catch { }
            try
            {
                File.AppendAllText(LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {world} | {player} | {what} | stash now {Inv().GetAllItems().Count} stack(s)\n");
            }
            catch { }
        }

        private static string Describe(List<ItemDrop.ItemData> items)
        {
            return string.Join(", ", items.Select(i =>
                $"{i.m_stack} {Vault.Localize(i.m_shared.m_name)}" + (i.m_quality > 1 ? " Q" + i.m_quality : "")).ToArray());
        }

        // The counts an inventory (the character's or the stash) holds of what is to be moved,
        // per name and quality.
        private static string Counts(Inventory inv, List<ItemDrop.ItemData> items)
        {
            // The format is name@quality=count joined by ';', e.g. "X@2=30;Y@1=4". Each count is
            // what the inventory holds of that name and quality when the move begins.
            return string.Join(";", items.Select(i => i.m_shared.m_name + "@" + i.m_quality)
                .Distinct().Select(k =>
                {
                    var parts = k.Split('@');
                    return k + "=" + inv.CountItems(parts[0], int.Parse(parts[1]), true);
                }).ToArray());
        }

        // Save the character now, so a store isn't left in memory only.
        private static bool SaveCharacter()
        {
            try { Game.instance.SavePlayerProfile(false, false); return true; }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogError("Travel stash: could not save your character: " + e.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Store / take
        // ---------------------------------------------------------------------

        // Carry the given items to the stash; what does not fit goes back to
        // the player.
        internal static void Put(List<ItemDrop.ItemData> items)
        {
            var p = Player.m_localPlayer;
            if (p == null || items == null || items.Count == 0) return;
            if (!Allowed)
            {
                GiveBack(p, items);
                p.Message(MessageHud.MessageType.Center, WhyNot);
                return;
            }

            // What fits on a spare copy of the stash first, so an overflow
            // stays with the player instead of vanishing.
            var spare = new Inventory("trial", null, Width, Height);
            var spareList = Fast.Field<List<ItemDrop.ItemData>>(spare, "m_inventory");
            // The clones keep their grid positions and go straight into the list, so the trial
            // starts with the same occupied slots as the stash.
            foreach (var it in Inv().GetAllItems()) spareList?.Add(it.Clone());
            var stored = new List<ItemDrop.ItemData>();
            var left = new List<ItemDrop.ItemData>();
            foreach (var it in items)
            {
                // Only clones are tried. The stored list keeps the originals for the real add.
                if (spare.CanAddItem(it.Clone(), -1) && spare.AddItem(it.Clone())) stored.Add(it);
                else left.Add(it);
            }
            if (left.Count > 0)
            {
                GiveBack(p, left);
                p.Message(MessageHud.MessageType.Center,
                    string.Format("The travel stash is full: {0} stack(s) came back.", left.Count));
            }
            if (stored.Count == 0) return;

            string tx = NewTx();
            // Order matters for put: begin with counts and packed items, save the character, mark
            // "saved", then add to the stash and save it. The last stage tells recovery which side
            // holds the items.
            Journal(tx, "begin", "put", p.GetPlayerID(), Counts(p.GetInventory(), stored), Pack(stored), Counts(Inv(), stored));
            // Save the character FIRST: after a crash the journal then knows
            // the items left the character and finishes the store.
            if (!SaveCharacter())
            {
                // The character was not saved, so the items go back to it and the move is closed
                // as undone.
                GiveBack(p, stored);
                Journal(tx, "undone", "put", p.GetPlayerID(), "", "");
                return;
            }
            Journal(tx, "saved", "put", p.GetPlayerID(), "", "");
            foreach (var it in stored) Inv().AddItem(it);
            // If this fails, the stage stays "saved" and recovery adds the items to the stash
            // unless it already holds them.
            if (!SaveStash())
            {
                // The journal still holds the open move and finishes it later.
                BrareViaPlugin.Log.LogError(
                    "Travel stash: stored items are in memory only; the journal will finish the move next time.");
                return;
            }
            Journal(tx, "done", "put", p.GetPlayerID(), "", "");
            Log("STORED " + Describe(stored));
        }

        // Take a stack out of the stash and to the inventory.
        internal static void Take(Vault.Entry e, int amount)
        {
            var p = Player.m_localPlayer;
            if (p == null || e?.Item == null) return;
            if (!Allowed)
            {
                p.Message(MessageHud.MessageType.Center, WhyNot);
                return;
            }
            string reason;
            if (!KeyGate.Allowed(e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "", out reason))
            {
                p.Message(MessageHud.MessageType.Center, reason);
                return;
            }
            // Entries hand out the stash stack itself. Failing that, the first stack at the same
            // grid position with the same name is used.
            var live = Inv().GetAllItems().FirstOrDefault(i => ReferenceEquals(i, e.Item))
                       ?? Inv().GetAllItems().FirstOrDefault(i => i.m_gridPos.x == e.Item.m_gridPos.x && i.m_gridPos.y == e.Item.m_gridPos.y && i.m_shared.m_name == e.Item.m_shared.m_name);
            if (live == null)
            {
                p.Message(MessageHud.MessageType.Center, "That stack is no longer in the travel stash.");
                return;
            }
            // Example: asking 50 from a stack of 20 takes 20, and zero or less takes 1.
            amount = Mathf.Clamp(amount, 1, live.m_stack);
            var give = live.Clone();
            give.m_stack = amount;
            // This is checked before anything is journaled, so a full inventory leaves no open
            // move.
            if (!p.GetInventory().CanAddItem(give))
            {
                p.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                return;
            }

            string tx = NewTx();
            var moved = new List<ItemDrop.ItemData> { give };
            // Order for take: begin, remove from the stash, save the stash, mark "stash", add to
            // the character, save the character, mark "done". Counts are taken before the stack
            // reaches the character.
            Journal(tx, "begin", "take", p.GetPlayerID(), Counts(p.GetInventory(), moved), Pack(moved));
            if (!Inv().RemoveItem(live, amount)) { Journal(tx, "undone", "take", p.GetPlayerID(), "", ""); return; }
            if (!SaveStash())
            {
                // The stack goes back in.
                Inv().AddItem(give.Clone());
                Journal(tx, "undone", "take", p.GetPlayerID(), "", "");
                return;
            }
            Journal(tx, "stash", "take", p.GetPlayerID(), "", "");
            // If the character cannot take the stack after the stash was saved without it, the
            // stack is put back and the stash saved again.
            if (!p.GetInventory().AddItem(give))
            {
                Inv().AddItem(give.Clone());
                SaveStash();
                Journal(tx, "undone", "take", p.GetPlayerID(), "", "");
                return;
            }
            // Marked done only once the character has saved; otherwise the
            // move stays open and the recovery decides.
            if (SaveCharacter())
                Journal(tx, "done", "take", p.GetPlayerID(), "", "");
            // This is logged even if the character save failed. The move then stays at "stash" for
            // recovery to judge.
            Log("TOOK " + Describe(moved));
        }

        private static void GiveBack(Player p, List<ItemDrop.ItemData> items)
        {
            var inv = p.GetInventory();
            foreach (var it in items)
                if (!inv.CanAddItem(it) || !inv.AddItem(it))
                    try { ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward * 0.8f + Vector3.up, Quaternion.identity); } catch { }
        }

        // ---------------------------------------------------------------------
        // TICK: once a character has been in play for a few seconds, finish
        // or undo any unfinished move of that character, once per character.
        // ---------------------------------------------------------------------

        private static long _recoveredFor;
        private static float _seenAt = -1f;

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            long pid = p.GetPlayerID();
            // This reset gives a later different character its own full wait.
            if (pid == 0 || pid == _recoveredFor) { _seenAt = -1f; return; }
            if (_seenAt < 0) _seenAt = Time.time;
            // Recovery runs only after the character has been present for 3 seconds in a row.
            if (Time.time - _seenAt < 3.0f) return;
            // This is set before Recover, so a failure is not retried for this character this
            // session.
            _recoveredFor = pid;
            try { Recover(p, pid); }
            catch (Exception e) { BrareViaPlugin.Log.LogError("Travel stash: checking unfinished moves failed: " + e.Message); }
        }

        // Rewrite the journal keeping only the lines of moves that are still
        // unfinished.
        private static void Compact(Dictionary<string, Tx> txs)
        {
            try
            {
                var open = new HashSet<string>(System.IO.File.ReadAllLines(JournalFile)
                    .Select(l => l.Split('|')).Where(f => f.Length >= 2)
                    .GroupBy(f => f[0]).Where(g =>
                    {
                        // A move is open when the stage on its last line is none of done, undone
                        // or settled.
                        string last = g.Last()[1];
                        return last != "done" && last != "undone" && last != "settled";
                    }).Select(g => g.Key));

                string[] keep = System.IO.File.ReadAllLines(JournalFile)
                    .Where(l => open.Contains(l.Split('|')[0])).ToArray();
                System.IO.File.WriteAllLines(JournalFile, keep);
            }
            catch { }
        }

        private static void Recover(Player p, long pid)
        {
            if (!File.Exists(JournalFile)) return;
            var txs = new Dictionary<string, Tx>();
            foreach (var line in File.ReadAllLines(JournalFile))
            {
                var f = line.Split('|');
                if (f.Length < 6) continue;
                if (!txs.TryGetValue(f[0], out var tx)) txs[f[0]] = tx = new Tx { Id = f[0], Op = f[2] };
                long.TryParse(f[3], out tx.Pid);
                // Counts, packed items and the stash's counts are only on the "begin" line; one
                // without the stash's counts counts the stash from 0. A move without one keeps
                // Items null and is skipped below.
                if (f[1] == "begin") { tx.Counts = f[4]; tx.Items = f[5]; tx.Stashed = f.Length > 6 ? f[6] : ""; }
                tx.Last = f[1];
            }
            bool stashChanged = false;
            foreach (var tx in txs.Values)
            {
                if (tx.Pid != pid) continue;
                if (tx.Last == "done" || tx.Last == "undone" || tx.Last == "settled") continue;
                if (string.IsNullOrEmpty(tx.Items)) continue;
                var items = Unpack(tx.Items);

                if (tx.Op == "put")
                {
                    // The items left the character once the stage reached
                    // "saved"; at "begin" the counts decide, because the
                    // character could have saved already with the stage lost.
                    if (tx.Last == "saved" || (tx.Last == "begin" && !StillHas(p, tx.Counts)))
                    {
                        // HoldsMore keeps the items from being added twice when the stash file was
                        // saved but "done" was never written. If the stash already holds at least
                        // its count from the start of the move plus the moved amount per name and
                        // quality, nothing is added.
                        if (!HoldsMore(Inv(), tx.Stashed, items)) { foreach (var it in items) Inv().AddItem(it); stashChanged = true; }
                        Log("RECOVERED store (finished) " + Describe(items));
                    }
                    else Log("RECOVERED store (undone: the items are still in your character) " + Describe(items));
                }
                else if (tx.Last == "stash" && !HoldsMore(p.GetInventory(), tx.Counts, items))
                {
                    foreach (var it in items) Inv().AddItem(it);
                    stashChanged = true;
                    Log("RECOVERED take (undone: back in the stash) " + Describe(items));
                }
                else Log("RECOVERED take (finished) " + Describe(items));
                // Every open move of this character is closed with "settled", whichever way it
                // went, once any items recovered into the stash are saved, so it is never replayed.
                if (stashChanged && !SaveStash()) continue;
                Journal(tx.Id, "settled", tx.Op, pid, "", "");
            }
            if (stashChanged) SaveStash();
            // This must come after the "settled" lines above. Compact rereads the file and drops
            // settled, done and undone moves, but keeps the open moves of other characters.
            Compact(txs);
        }

        private static bool HoldsMore(Inventory inv, string counts, List<ItemDrop.ItemData> items)
        {
            var before = ParseCounts(counts);
            foreach (var g in items.GroupBy(i => i.m_shared.m_name + "@" + i.m_quality))
            {
                var parts = g.Key.Split('@');
                int was = before.TryGetValue(g.Key, out int c) ? c : 0;
                // Example: 10 counted before and 5 moved means the move reached the inventory only
                // at 15 or more.
                if (inv.CountItems(parts[0], int.Parse(parts[1]), true) < was + g.Sum(i => i.m_stack)) return false;
            }
            return true;
        }

        private static bool StillHas(Player p, string counts)
        {
            var before = ParseCounts(counts);
            var inv = p.GetInventory();
            foreach (var kv in before)
            {
                var parts = kv.Key.Split('@');
                // This is true as soon as any name and quality is above its count from the start
                // of the move.
                if (inv.CountItems(parts[0], int.Parse(parts[1]), true) > kv.Value) return true;
            }
            return false;
        }

        private static Dictionary<string, int> ParseCounts(string s)
        {
            var d = new Dictionary<string, int>();
            foreach (var part in (s ?? "").Split(';'))
            {
                // LastIndexOf means a name containing '=' still splits at the count. Pieces
                // without a number are skipped, and a null or empty string gives an empty
                // dictionary.
                int eq = part.LastIndexOf('=');
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), out int n)) d[part.Substring(0, eq)] = n;
            }
            return d;
        }

        private sealed class Tx
        {
            public string Id, Op, Counts, Items, Stashed;
            public long Pid;
            public string Last;
        }
    }
}
