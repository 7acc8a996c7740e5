/*
 * Keeps a per-item count in a file under EternalPaths.Dir, split into a saved part read lazily
 * from that file and a pending part gathered from pickups. A pickup hook calls PickupPrefix, which
 * records the stack size of a matching item, then PickupPostfix, which moves what fits from the
 * player's bag into pending and schedules a flush. Tick later writes pending into the file. Pay,
 * Give, Put and Withdraw each flush first and then change the saved count through Write, which
 * updates _saved only when the file was replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrareVia
{
    // ----------------------------------------------------------------------
    // A purse pocket: one kind of item kept in its own sealed file, shared
    // by all characters in every world.  Pickups are held as pending and
    // flushed to the file after a delay, once the player is not busy.
    // ----------------------------------------------------------------------
    internal sealed class Pocket
    {
        /// <summary>
        /// Used to find the item in ObjectDB and to build the seal kind and log text.
        /// </summary>
        internal readonly string Prefab;
        private readonly string _file;
        private readonly string _key;
        /// <summary>
        /// Read on every Capacity access, so a changed setting applies at once.
        /// </summary>
        private readonly Func<int> _cap;
        /// <summary>
        /// Checked at each pickup; when it returns false, picked items stay in the bag.
        /// </summary>
        private readonly Func<bool> _auto;
        /// <summary>
        /// Count last read from or written to the file; Count adds _pending to it.
        /// </summary>
        private int _saved;
        private int _pending;
        /// <summary>
        /// Stack size captured by PickupPrefix for a matching item, then used and reset by
        /// PickupPostfix.
        /// </summary>
        private int _pickup;
        private bool _loaded;
        private string _name;
        /// <summary>
        /// Unscaled time after which pending may be flushed; -1 means no flush is scheduled.
        /// </summary>
        private float _flushAt = -1f;
        /// <summary>
        /// Passed by reference to Fight.Postpone and reset to -1 after each flush.
        /// </summary>
        private float _busySince = -1f;

        internal Pocket(string prefab, string file, string key, Func<int> cap, Func<bool> auto)
        {
            Prefab = prefab;
            _file = file;
            _key = key;
            _cap = cap;
            _auto = auto;
        }

        private string FilePath
        {
            get { return Path.Combine(EternalPaths.Dir, _file); }
        }

        internal int Capacity
        {
            // A configured cap of 0 or below becomes 1, so the pocket can always hold at least one
            // item.
            get { return Mathf.Max(1, _cap()); }
        }

        internal ItemDrop Drop
        {
            get { return ObjectDB.instance?.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>(); }
        }

        internal bool Exists
        {
            get { return Drop != null; }
        }

        internal bool Usable
        {
            get { return ThunderPouch.Allowed && Exists; }
        }

        internal string ItemName
        {
            get
            {
                // The name is cached only once found, so while the item is missing the prefab name
                // is returned and the lookup is tried again on each call.
                if (_name != null)
                {
                    return _name;
                }
                string name = Drop?.m_itemData?.m_shared?.m_name;
                if (name != null)
                {
                    _name = name;
                }
                return name ?? Prefab;
            }
        }

        internal string Shown
        {
            get
            {
                if (Drop == null)
                {
                    // Fixed labels for three prefabs when the item is not in ObjectDB; any other
                    // prefab shows its own name.
                    switch (Prefab)
                    {
                        case "PT_AzuriteDust":
                            return "Magic azurite dust";
                        case "PT_DivineAzuriteDust":
                            return "Divine azurite dust";
                        case "PT_CorruptedAzuriteDust":
                            return "Corrupted azurite dust";
                        default:
                            return Prefab;
                    }
                }
                string shown;
                try
                {
                    // Any exception from localization falls back to the prefab name.
                    shown = Localization.instance.Localize(ItemName);
                }
                catch
                {
                    shown = Prefab;
                }
                return shown;
            }
        }

        internal Sprite Icon
        {
            get
            {
                try
                {
                    Sprite[] icons = Drop?.m_itemData?.m_shared?.m_icons;
                    // First icon of the item, or null when there is none or the lookup throws.
                    return (icons != null && icons.Length != 0) ? icons[0] : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        internal int Count
        {
            get
            {
                // Loads the file on first use, so Room, Spendable and the messages all include the
                // saved count.
                Load();
                return _saved + _pending;
            }
        }

        internal int Room
        {
            // Never negative: capacity 100, saved 90 and pending 15 give Max(0, -5) = 0.
            get { return Mathf.Max(0, Capacity - Count); }
        }

        private string SealKind
        {
            get { return "pocket|" + Prefab; }
        }

        private void Load()
        {
            if (_loaded)
            {
                return;
            }
            // This is set before reading. A failed read clears it again, so the read is retried
            // later and nothing is written until it succeeds.
            _loaded = true;
            try
            {
                long value;
                bool rewrite;
                // When the read is not ok the saved count starts at 0 while _loaded stays true; a
                // larger stored value is clamped to int.MaxValue.
                bool ok = Seal.Read(SealKind, FilePath, _key, out value, out rewrite);
                _saved = ok ? (int)Math.Min(int.MaxValue, value) : 0;
                // When the reader asks for a rewrite, the same value is written back at once.
                if (ok && rewrite)
                {
                    Write(_saved);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse pocket " + Prefab + ": could not read " + FilePath + ": " + e.Message);
                _loaded = false;
            }
        }

        private bool Write(int value)
        {
            // Write refuses until a read has succeeded, so a count that did not start from the
            // file's value is never written.
            if (!_loaded)
            {
                return false;
            }
            try
            {
                // The text goes to a temporary file that is then moved over the old one, so the
                // file is replaced whole; the old file is deleted first because File.Move does not
                // overwrite an existing target.
                string tmp = FilePath + ".tmp";
                long counter;
                string lines = Seal.Lines(SealKind, _key, value, out counter);
                File.WriteAllText(tmp, "# Eternal's purse pocket for " + Prefab + ", shared by all your characters in every world. Sealed: changed by hand, it is refused.\n" + lines);
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
                File.Move(tmp, FilePath);
                // The counter from Seal.Lines is reported only after the move succeeded.
                Seal.Saved(SealKind, counter);
                _saved = value;
                return true;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogError("Purse pocket " + Prefab + ": could not save: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves the character profile; any exception is swallowed. It runs before the pocket write
        /// in Flush and Put, so the character without the moved items is stored first.
        /// </summary>
        private static void SaveCharacter()
        {
            try
            {
                Game.instance.SavePlayerProfile(false, false);
            }
            catch
            {
            }
        }

        internal void Flush()
        {
            if (_pending <= 0)
            {
                return;
            }
            Load();
            SaveCharacter();
            // On a failed write _pending is left as it was and is tried again on the next flush.
            int moved = _pending;
            if (Write(_saved + moved))
            {
                _pending -= moved;
            }
            BrareViaPlugin.Log.LogInfo(string.Format("Purse pocket {0}: +{1} ({2}).", Prefab, moved, _saved));
        }

        internal void Tick()
        {
            if (_pending > 0)
            {
                // Flushes at once when there is no local player; otherwise only after _flushAt has
                // passed and Fight.Postpone, given _busySince and 20, returns false.
                if (Player.m_localPlayer == null || (_flushAt > 0f && Time.unscaledTime >= _flushAt && !Fight.Postpone(ref _busySince, 20f)))
                {
                    _flushAt = -1f;
                    _busySince = -1f;
                    Flush();
                }
            }
        }

        internal void PickupPrefix(ItemDrop.ItemData it)
        {
            // Reset first so a skipped pickup leaves no stale count for the postfix.
            _pickup = 0;
            if (!_auto() || !Usable)
            {
                return;
            }
            // Items are matched by shared name against ItemName.
            if (it?.m_shared != null && it.m_shared.m_name == ItemName)
            {
                _pickup = it.m_stack;
            }
        }

        internal void PickupPostfix(Player p, bool ok)
        {
            if (_pickup <= 0 || !ok || p == null)
            {
                _pickup = 0;
                return;
            }
            // The least of picked stack, room and bag count: picked 20, room 5, bag 25 gives 5,
            // and the other 20 stay in the bag.
            int take = Mathf.Min(_pickup, Room, Bag(p));
            _pickup = 0;
            if (take <= 0)
            {
                // Nothing is said when the bag simply lacks the item; only a full pocket is
                // reported.
                if (Room <= 0)
                {
                    p.Message(MessageHud.MessageType.TopLeft, string.Format("{0} pocket is full ({1})", Shown, Capacity), 0, null, false);
                }
                return;
            }
            p.GetInventory().RemoveItem(ItemName, take, -1, true);
            _pending += take;
            // Each pickup pushes the flush later; without a SaveDelay setting the delay is 30
            // seconds.
            _flushAt = Time.unscaledTime + (ThunderPouch.SaveDelay != null ? ThunderPouch.SaveDelay.Value : 30);
            p.Message(MessageHud.MessageType.TopLeft, string.Format("+{0} {1} to your pouch ({2}/{3})", take, Shown, Count, Capacity), 0, null, false);
        }

        internal int Bag(Player p)
        {
            try
            {
                // Counts matching items; any exception counts as 0.
                return p.GetInventory().CountItems(ItemName, -1, true);
            }
            catch
            {
                return 0;
            }
        }

        internal int Spendable
        {
            get
            {
                if (!Usable)
                {
                    return 0;
                }
                // Includes pending, while Pay spends only from _saved after flushing.
                return Count;
            }
        }

        internal int Pay(int n)
        {
            if (!Usable || n <= 0)
            {
                return 0;
            }
            // Flushing first moves pending into _saved; if that write fails, pending stays outside
            // what Pay can take.
            Flush();
            int paid = Mathf.Min(n, _saved);
            // A failed write pays nothing and leaves the pocket unchanged.
            if (paid > 0 && !Write(_saved - paid))
            {
                return 0;
            }
            return paid;
        }

        internal int Give(int n)
        {
            if (!Usable || n <= 0)
            {
                return 0;
            }
            Flush();
            // Free room counts saved and pending: capacity 100, saved 95 and n 10 give 5.
            int given = Mathf.Min(n, Mathf.Max(0, Capacity - _saved - _pending));
            if (given > 0 && !Write(_saved + given))
            {
                return 0;
            }
            return given;
        }

        internal int Put(Player p, int limit = int.MaxValue, bool quiet = false)
        {
            if (p == null || !Usable)
            {
                return 0;
            }
            Flush();
            // The least of bag count, room and limit; a negative limit gives 0.
            int put = Mathf.Min(Mathf.Min(Bag(p), Room), Math.Max(0, limit));
            if (put <= 0)
            {
                if (!quiet)
                {
                    p.Message(MessageHud.MessageType.Center, Room <= 0 ? Shown + " pocket is full." : "No " + Shown + " in your bag.", 0, null, false);
                }
                return 0;
            }
            p.GetInventory().RemoveItem(ItemName, put, -1, true);
            SaveCharacter();
            // When the write fails, the removed items are given back in stacks of at most the max
            // stack size, and any stack the inventory refuses is dropped above the player. For 120
            // items with max stack 50 this makes stacks of 50, 50 and 20.
            if (!Write(_saved + put))
            {
                ItemDrop drop = Drop;
                int maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                int returned = 0;
                while (returned < put)
                {
                    ItemDrop.ItemData item = drop.m_itemData.Clone();
                    item.m_stack = Math.Min(maxStack, put - returned);
                    item.m_dropPrefab = drop.gameObject;
                    returned += item.m_stack;
                    if (!p.GetInventory().AddItem(item))
                    {
                        ItemDrop.DropItem(item, item.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
                    }
                }
                return 0;
            }
            p.Message(MessageHud.MessageType.TopLeft, string.Format("+{0} {1} to your pouch ({2}/{3})", put, Shown, Count, Capacity), 0, null, false);
            return put;
        }

        internal int Withdraw(Player p, int want, bool saveCharacter = true, bool quiet = false)
        {
            if (p == null || !Usable || want <= 0)
            {
                return 0;
            }
            ItemDrop drop = Drop;
            if (drop == null)
            {
                return 0;
            }
            Flush();
            want = Mathf.Min(want, _saved);
            if (want <= 0)
            {
                return 0;
            }
            Inventory inventory = p.GetInventory();
            int maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int fits = 0;
            // A same-size inventory filled with clones of the held items shows how many fit
            // without touching the real one; fits can end below want.
            Inventory trial = new Inventory("trial", null, inventory.GetWidth(), inventory.GetHeight());
            List<ItemDrop.ItemData> trialItems = Fast.Field<List<ItemDrop.ItemData>>(trial, "m_inventory");
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                trialItems?.Add(held.Clone());
            }
            while (fits < want)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = Math.Min(maxStack, want - fits);
                item.m_dropPrefab = drop.gameObject;
                // Stops at the first stack that does not fit.
                if (!trial.CanAddItem(item, -1) || !trial.AddItem(item))
                {
                    break;
                }
                fits += item.m_stack;
            }
            if (fits <= 0)
            {
                if (!quiet)
                {
                    p.Message(MessageHud.MessageType.Center, "No room in your bag.", 0, null, false);
                }
                return 0;
            }
            // The pocket is written down before any item is added; if the write fails, nothing is
            // added.
            if (!Write(_saved - fits))
            {
                return 0;
            }
            int added = 0;
            while (added < fits)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = Math.Min(maxStack, fits - added);
                item.m_dropPrefab = drop.gameObject;
                if (!inventory.AddItem(item))
                {
                    break;
                }
                added += item.m_stack;
            }
            if (saveCharacter)
            {
                SaveCharacter();
            }
            // Logs the number actually added and the saved count after the write.
            BrareViaPlugin.Log.LogInfo(string.Format("Purse pocket {0}: -{1} ({2}).", Prefab, added, _saved));
            return added;
        }
    }
}
