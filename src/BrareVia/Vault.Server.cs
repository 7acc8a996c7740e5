/*
 * Changes chests on the machine that owns them and holds the shared helpers for reading and
 * writing chest contents. A request that reaches the server goes to Route, which either takes
 * ownership and runs Execute here or forwards it over RpcDo to the owner, where OnDo unpacks it
 * and calls Execute. Execute answers the requester directly with Reply, carrying the taken stack
 * or the leftovers. InventoryOf, Load, SavedItems and Save move a chest's items between its live
 * container, its ZDO text or bytes, and a working Inventory. Category and ChestCategory drive both
 * the background sort (MarkSort, then SortTick, then SortPass) and chest choice, and single items
 * travel as one-slot inventories through Pack and Unpack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// The Vault's chest side: extra rows, item categories, background
    /// sorting, routing changes to a chest's owner, and the save formats.
    /// </summary>
    internal static partial class Vault
    {
        /// <summary>
        /// The reflected Inventory.m_height field, looked up on first use by AddRows so that a live
        /// inventory can be made taller in place.
        /// </summary>
        static FieldInfo _invHeight;
        /// <summary>
        /// The ZDO.GetByteArray overload found by SavedItems. _bytesLooked makes the search happen
        /// only once per session. _toldBytes turns true the first time any chest yields bytes, and
        /// from then on Save writes bytes for every chest that has no text.
        /// </summary>
        static MethodInfo _getBytes;
        static bool _bytesLooked;
        static bool _toldBytes;

        /// <summary>Rows the Vault added to this chest.</summary>
        internal static int ExtraRows(ZDO z)
        {
            // A missing or negative stored count reads as 0, and a null ZDO has no extra rows.
            return z != null ? Mathf.Max(0, z.GetInt(RowsKey, 0)) : 0;
        }

        /// <summary>Grow a chest by some rows: the count is saved on the
        /// chest, and a live container and its inventory grow at once.</summary>
        static void AddRows(ZDO z, Inventory inv, bool live, int rows)
        {
            // A zero or negative row count changes nothing.
            if (rows <= 0) return;
            // The stored value is the running total: a chest with 2 extra rows grown by 1 now
            // stores 3.
            z.Set(RowsKey, ExtraRows(z) + rows, false);
            // For a chest that is not loaded here, only the ZDO count changes. InventoryOf adds
            // ExtraRows to the kind's height the next time it reads the chest.
            if (!live) return;
            if (_invHeight == null) _invHeight = AccessTools.Field(typeof(Inventory), "m_height");
            // Both sizes grow. The working inventory grows so the items about to be added fit now,
            // and the Container's m_height grows so later reads of this container see the larger
            // size.
            _invHeight?.SetValue(inv, inv.GetHeight() + rows);
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            var cont = view != null ? view.GetComponent<Container>() : null;
            if (cont != null) cont.m_height += rows;
        }

        /// <summary>
        /// Container.Awake prefix: a chest the Vault grew gets its extra rows.
        /// </summary>
        internal static void ExpandAwakePrefix(Container __instance)
        {
            try
            {
                // Runs before Awake, so whatever Awake does with m_height already sees the stored
                // extra rows. Exceptions are swallowed so that Awake still runs.
                ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                int extra = ExtraRows(nv != null ? nv.GetZDO() : null);
                if (extra > 0) __instance.m_height += extra;
            }
            catch { }
        }

        /// <summary>
        /// The kind of thing an item is, for sorting and for choosing a chest.
        /// </summary>
        internal static Cat Category(ItemDrop.ItemData i)
        {
            var s = i.m_shared;
            // An item with no shared data falls into Other.
            if (s == null) return Cat.Other;
            var t = s.m_itemType;
            // A consumable that feeds is food; the rest are potions and meads.
            if (t == ItemDrop.ItemData.ItemType.Consumable)
                return s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f
                    ? Cat.Food : Cat.Potions;
            // The checks below run in a fixed order, and the first match wins.
            if (t == ItemDrop.ItemData.ItemType.Trophy) return Cat.Trophies;
            if (t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return Cat.Ammo;
            // Tools before the weapon buckets: axes and pickaxes are tools.
            if (t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch || s.m_buildPieces != null || s.m_skillType == Skills.SkillType.Axes || s.m_skillType == Skills.SkillType.Pickaxes) return Cat.Tools;
            // Axes, pickaxes and anything with build pieces were taken as Tools above, so only the
            // remaining weapon types reach this bucket.
            if (t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow) return Cat.Weapons;
            if (t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Hands || t == ItemDrop.ItemData.ItemType.Utility || t == ItemDrop.ItemData.ItemType.Shield) return Cat.Armour;
            if (t == ItemDrop.ItemData.ItemType.Material) return Cat.Materials;
            // Only items that matched no earlier type reach here. Any item with a positive m_value
            // is Valuables, for example a miscellaneous item worth 1, and the rest is Other.
            if (s.m_value > 0) return Cat.Valuables;
            return Cat.Other;
        }

        /// <summary>The kind a chest mostly holds (most stacks; ties go to the
        /// lower kind), or null when it is empty.</summary>
        private static Cat? ChestCategory(List<ItemDrop.ItemData> items)
        {
            if (items == null || items.Count == 0) return null;
            // Counts stacks, not amounts, per category and picks the largest group. A tie goes to
            // the lower enum value: two Food stacks and two Materials stacks give Food (0 before
            // 6).
            return items.GroupBy(Category).OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key).First().Key;
        }

        /// <summary>Ask for a sorting walk in a few seconds (AutoSort only).</summary>
        static void MarkSort(float inSeconds)
        {
            // Nothing is scheduled while AutoSort is off or not yet bound.
            if (AutoSort == null || !AutoSort.Value) return;
            _sortWanted = true;
            // Each call restarts the delay. A run of stores and takes therefore pushes the walk
            // back to the last call plus inSeconds.
            _nextSort = Time.time + inSeconds;
        }

        /// <summary>Sends the sort request once one is due.</summary>
        static void SortTick()
        {
            if (AutoSort == null || !AutoSort.Value) return;
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
            // Fires at most once per MarkSort. The flag is cleared and the deadline reset before
            // sending, so when there is no server the request is simply dropped.
            if (!_sortWanted || Time.time < _nextSort) return;
            _sortWanted = false;
            _nextSort = float.MaxValue;
            long server = ServerPeer();
            if (server == 0L) return;
            var pkg = new ZPackage();
            // Uses the same layout as other requests (op, player, filter, kind), so OnReqCore
            // reads it the same way. The op is not put in _pending, so a sort never makes Busy
            // true.
            pkg.Write(_nextOp++);
            pkg.Write(Player.m_localPlayer.GetPlayerID());
            WriteWhere(pkg);
            pkg.Write(Sort);
            Send(server, RpcReq, pkg);
        }

        /// <summary>
        /// With no player key, every such call shares the empty-string slot in _sortedState.
        /// </summary>
        static int SortPass(List<ZDO> chests) { return SortPass(chests, null); }

        /// <summary>
        /// One sorting walk over a player's chests. A walk that moved nothing
        /// remembers the chests' fingerprint, and the next walk is skipped
        /// while it is unchanged.
        /// </summary>
        static int SortPass(List<ZDO> chests, string who)
        {
            // The fingerprint mixes each chest's uid and DataRevision. Any write to a chest, or a
            // chest joining or leaving the set, gives a new value.
            long state = ChestsState(chests);
            string key = who ?? "";
            if (_sortedState.TryGetValue(key, out long last) && last == state) return 0;   // nothing changed since a walk that found nothing to do
            int moved = SortPassNow(chests);
            // Only a fruitless walk is remembered. After any move the key is dropped, so the next
            // call walks again.
            if (moved == 0) _sortedState[key] = ChestsState(chests);
            else _sortedState.Remove(key);
            return moved;
        }

        static int SortPassNow(List<ZDO> chests)
        {
            // Sorting runs in three stages. It collects the chests this machine may edit, lists
            // every stack whose category differs from its chest's main category, and then moves up
            // to SortMovesPerPass of those stacks into a chest of their category.
            var inv = new List<(ZDO Z, Inventory Inv, bool Live)>();
            foreach (var z in chests)
            {
                // Only chests this machine may change: unowned, owned here, or
                // owned by a peer that is gone; none that someone has open.
                if (z.GetOwner() == 0L || z.GetOwner() == Me || ZNet.instance.GetPeer(z.GetOwner()) == null)
                {
                    // inUse can only be true for a live container. A chest read from its ZDO is
                    // never reported as open.
                    var x = InventoryOf(z, out bool live, out bool inUse);
                    if (x == null || inUse) continue;
                    inv.Add((z, x, live));
                }
            }
            // With fewer than two editable chests there is nowhere to move anything.
            if (inv.Count < 2) return 0;
            // Each chest's main kind is fixed from its contents before any move, and an empty
            // chest maps to null. Only claiming an empty chest changes this map during the walk.
            var have = inv.ToDictionary(b => b.Z, b => ChestCategory(b.Inv.GetAllItems()));
            var moving = new HashSet<ZDO>();
            int moved = 0;
            var wants = new List<(int From, ItemDrop.ItemData It, Cat To)>();
            for (int b = 0; b < inv.Count; b++)
            {
                var c = have[inv[b].Z];
                // An empty chest has no kind, so it has no stray stacks to list.
                if (c == null) continue;
                foreach (var i in inv[b].Inv.GetAllItems())
                {
                    var to = Category(i);
                    if (to != c) wants.Add((b, i, to));
                }
            }
            // names holds each chest's item names and free holds its empty slot count. Both are
            // refreshed after every move, so later choices see the new state.
            var names = new List<HashSet<string>>(inv.Count);
            var free = new int[inv.Count];
            for (int b = 0; b < inv.Count; b++)
            {
                var set = new HashSet<string>();
                foreach (var i in inv[b].Inv.GetAllItems()) if (i?.m_shared != null) set.Add(i.m_shared.m_name);
                names.Add(set);
                free[b] = inv[b].Inv.GetEmptySlots();
            }
            // How many stacks want each kind: only a kind with two or more may
            // claim an empty chest.
            var first = new Dictionary<Cat, int>();
            // Counts how many wanted stacks target each kind. For example, three weapon stacks
            // found in food chests give first[Weapons] = 3.
            foreach (var w in wants) { first.TryGetValue(w.To, out int _fk); first[w.To] = _fk + 1; }
            foreach (var w in wants)
            {
                if (moved >= SortMovesPerPass) break;
                string name = w.It.m_shared.m_name;
                int bi = -1;
                int bs = -1;
                // Scores every other chest of the target kind: 1000 if it already holds this item
                // name, plus its free slots. A chest holding the name with 0 free (1000) beats one
                // without it with 12 free (12). A chest with neither the name nor a free slot is
                // skipped.
                for (int b = 0; b < inv.Count; b++)
                {
                    if (b == w.From) continue;
                    var toC = have[inv[b].Z];
                    if (toC != w.To) continue;
                    bool _dest = names[b].Contains(name);
                    if (!((free[b] > 0) || _dest)) continue;
                    int _s = (_dest ? 1000 : 0) + free[b];
                    if (_s > bs) { bs = _s; bi = b; }
                }
                // When no chest of the kind qualifies and at least two stacks want this kind, the
                // first empty chest is claimed. It is recorded as that kind in have, so the other
                // stacks can follow it there.
                if (bi < 0 && first.TryGetValue(w.To, out int _firstNeed) && _firstNeed >= 2)
                {
                    for (int b = 0; b < inv.Count; b++)
                    {
                        if (b == w.From) continue;
                        var toC = have[inv[b].Z];
                        if (toC == null && inv[b].Inv.GetAllItems().Count == 0) { bi = b; have[inv[b].Z] = w.To; break; }
                    }
                }
                if (bi < 0) continue;
                var from = inv[w.From];
                var to = inv[bi];
                // The free count only ranks chests. The inventory's own CanAddItem makes the final
                // decision, and a chest holding the name can still refuse once its stacks are
                // full.
                if (!to.Inv.CanAddItem(w.It, -1))
                {
                    // _sortTold is never reset, so only the first ten such notes of the session
                    // are logged.
                    if (_sortTold++ < 10)
                        BrareViaPlugin.Log.LogInfo("Vault sorting: " + w.It.m_stack + " x " + name + " skipped, the chest of its kind cannot take it (" + free[bi] + " free slot(s) counted).");
                    continue;
                }
                // The stack is cloned before removal so that the clone can go to the destination.
                // If removal fails, nothing has moved and the stack is skipped.
                var item = w.It.Clone();
                if (!from.Inv.RemoveItem(w.It)) { continue; }
                // If AddItem fails after CanAddItem passed, whatever the clone still holds is put
                // back in the source. Anything that cannot go back is only logged.
                if (!to.Inv.AddItem(item))
                {
                    if (_sortTold++ < 10)
                        BrareViaPlugin.Log.LogInfo("Vault sorting: " + name + " did not fit after the check (" + item.m_stack + " left over).");
                    if (item.m_stack > 0 && !from.Inv.AddItem(item))
                        BrareViaPlugin.Log.LogWarning("Vault sorting: " + item.m_stack + " x " + item.m_shared.m_name + " could not go back; kept in memory only.");
                }
                moving.Add(from.Z);
                moving.Add(to.Z);
                names[bi].Add(name);   // later items see the kind there
                // Free counts are read back from the inventories rather than decremented, because
                // a moved stack may merge into an existing one without using a slot.
                free[bi] = to.Inv.GetEmptySlots();
                free[w.From] = from.Inv.GetEmptySlots();
                moved++;
            }
            // Only chests read from their ZDO are saved, since live containers already hold the
            // change. Ownership is taken first so that this machine writes the ZDO.
            foreach (var b in inv)
                if (moving.Contains(b.Z) && !b.Live)
                {
                    if (b.Z.GetOwner() != Me) b.Z.SetOwner(Me);
                    Save(b.Z, b.Inv);
                }
            return moved;
        }

        /// <summary>Do the change here when no live peer owns the chest (taking
        /// ownership first), else send it to the owner.</summary>
        static void Route(long requester, int op, int kind, ZDO z, ZPackage data)
        {
            // Treats the chest as changeable here when it has no owner, is owned by this machine,
            // or its owner is not a connected peer.
            long own = z.GetOwner();
            bool away = own == 0L || own == Me || ZNet.instance.GetPeer(own) == null;
            if (away)
            {
                // Taking ownership here lets Execute pass its IsOwner check.
                if (own != Me) z.SetOwner(Me);
                // The payload was just written, so its position is at the end. Rewinding lets
                // Execute read the chest id from the start.
                data.SetPos(0);
                Execute(requester, op, kind, data);
                return;
            }
            // The forwarded form is requester, op, kind, then the whole payload as a nested
            // package, in the order OnDo reads it.
            var fwd = new ZPackage();
            fwd.Write(requester);
            fwd.Write(op);
            fwd.Write(kind);
            fwd.Write(data);
            Send(own, RpcDo, fwd);
        }

        /// <summary>Runs only where the chest is owned.</summary>
        static void OnDo(long sender, ZPackage pkg)
        {
            // Reads the fields in the order Route wrote them. Execute then replies to the original
            // requester directly, not through the server.
            long requester = pkg.ReadLong();
            int op = pkg.ReadInt();
            int kind = pkg.ReadInt();
            var data = pkg.ReadPackage();
            Execute(requester, op, kind, data);
        }

        static void Execute(long requester, int op, int kind, ZPackage data)
        {
            // items stays null until a store's items are read, so every early refusal can hand
            // them back. A take refuses with no items.
            List<ItemDrop.ItemData> items = null;
            try
            {
                var z = data.ReadZDOID();
                ZDO known = ZDOMan.instance.GetZDO(z);
                // Store items follow the chest id in the payload. They are read before any check
                // so that a refusal can return them.
                if (kind == Put) items = ReadItems(data);
                if (known == null) { Reply(requester, op, kind, false, "That chest is gone.", items); return; }
                // Only the owner changes the chest. If ownership moved after routing, the request
                // is refused.
                if (!known.IsOwner()) { Reply(requester, op, kind, false, "That chest is busy, try again.", items); return; }
                var inv = InventoryOf(known, out bool live, out bool inUse);
                if (inv == null) { Reply(requester, op, kind, false, "That chest could not be read.", items); return; }
                // A chest someone has open is left alone: their close would
                // write over the change.
                if (inUse)
                {
                    Reply(requester, op, kind, false, "Someone has that chest open.", items);
                    return;
                }
                if (kind == Take)
                {
                    int x = data.ReadInt();
                    int y = data.ReadInt();
                    string prefab = data.ReadString();
                    int quality = data.ReadInt();
                    int amt = data.ReadInt();
                    // A take names a grid cell plus prefab and quality. Any mismatch means the
                    // requester's list is stale, so nothing is taken.
                    var it = inv.GetItemAt(x, y);
                    if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name != prefab
                        || it.m_quality != quality) { Reply(requester, op, kind, false, "That item has moved; the vault is refreshed.", null); return; }
                    // The amount is clamped to 1..stack: asking for 50 from a stack of 20 takes
                    // 20, and asking for 0 takes 1.
                    int n = Mathf.Clamp(amt, 1, it.m_stack);
                    var taken = it.Clone();
                    taken.m_stack = n;
                    if (!inv.RemoveItem(it, n)) { Reply(requester, op, kind, false, "The chest would not give it up.", null); return; }
                    // A live container keeps its own inventory. Only a chest read from its ZDO is
                    // written back.
                    if (!live) Save(known, inv);
                    Reply(requester, op, kind, true, "", new List<ItemDrop.ItemData> { taken });
                }
                else
                {
                    // Rows the plan added to this chest (0 = none).
                    int addRows = 0;
                    // The row count is optional at the end of the payload, and a missing value
                    // leaves 0.
                    try { addRows = data.ReadInt(); }
                    catch { }
                    if (addRows > 0)
                    {
                        AddRows(known, inv, live, addRows);
                        if (!live) inv = InventoryOf(known, out live, out bool _);  // the grown box is what answers now
                    }
                    var left = new List<ItemDrop.ItemData>();
                    // Items are placed one at a time, and any stack CanAddItem rejects goes into
                    // left.
                    foreach (var it in items)
                    {
                        if (!inv.CanAddItem(it, -1)) { left.Add(it); continue; }
                        if (!inv.AddItem(it) && it.m_stack > 0) left.Add(it);   // only what remains owed (a partial stack may have landed)
                    }
                    if (!live) Save(known, inv);
                    if (addRows > 0) BrareViaPlugin.Log.LogInfo("Vault: a chest grew by " + addRows + " row(s) (" + ExtraRows(known) + " extra now).");
                    // Success only when every stack fit. Otherwise the leftovers travel back in
                    // the reply, and GiveBack on the client returns them to the player.
                    Reply(requester, op, kind, left.Count == 0,
                        left.Count > 0 ? "A chest filled up; the rest is back with you." : "", left);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Vault: could not change a chest: " + e.Message);
                // On any exception, the store items already read go back to the requester.
                Reply(requester, op, kind, false, "The vault could not do that.", items);
            }
        }

        /// <summary>A chest's inventory: the live container's when it is
        /// loaded here, else read from its saved items.</summary>
        static Inventory InventoryOf(ZDO z, out bool live, out bool inUse)
        {
            live = false;
            inUse = false;
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            var cont = view != null ? view.GetComponent<Container>() : null;
            // A loaded container's own inventory is returned, so changes made to it are live at
            // once.
            if (cont != null && cont.GetInventory() != null)
            {
                live = true;
                inUse = cont.IsInUse();
                return cont.GetInventory();
            }
            // Otherwise a new inventory is built from the saved data at the kind's width and at
            // its height plus extra rows. Changes to it reach the chest only through Save(ZDO,
            // Inventory).
            Kind k = KindOf(z.GetPrefab());
            return Load(SavedItems(z), k.W, k.H + ExtraRows(z));
        }

        /// <summary>The chest's saved items as text; chests that keep them as
        /// bytes are read through ZDO.GetByteArray and returned as base64.</summary>
        static string SavedItems(ZDO z)
        {
            // Text storage is tried first. Bytes are read only when the text is empty.
            string s = z.GetString(ItemsKey, "");
            if (!string.IsNullOrEmpty(s)) return s;
            if (!_bytesLooked)
            {
                _bytesLooked = true;
                // Looks for a GetByteArray whose first parameter is an int key. Any further
                // parameters are filled in below.
                _getBytes = typeof(ZDO).GetMethods().FirstOrDefault(m =>
                    m.Name == "GetByteArray" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(int));
            }
            if (_getBytes == null) return "";
            try
            {
                var ps = _getBytes.GetParameters();
                var args = new object[ps.Length];
                args[0] = ItemsKey;
                // Each extra parameter gets its declared default, or null when it has none.
                for (int i = 1; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                var bytes = _getBytes.Invoke(z, args) as byte[];
                if (bytes != null && bytes.Length != 0)
                {
                    if (!_toldBytes)
                    {
                        _toldBytes = true;
                        BrareViaPlugin.Log.LogInfo("Vault: chests here keep their items as bytes; reading those.");
                    }
                    // Bytes are returned as base64, the same form Save writes as text, so Load
                    // reads either kind the same way.
                    return Convert.ToBase64String(bytes);
                }
            }
            catch { }
            return "";
        }

        /// <summary>Save an inventory back onto its chest, as bytes where the
        /// chests keep their items as bytes, else as text.</summary>
        static void Save(ZDO z, Inventory inv)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            // Bytes are written only after some chest has been read as bytes, and only for a chest
            // with no text. The Set(int, byte[]) overload is looked up on each call.
            if (_toldBytes && string.IsNullOrEmpty(z.GetString(ItemsKey, "")))
            {
                MethodInfo set = typeof(ZDO).GetMethods().FirstOrDefault(m =>
                    m.Name == "Set" && m.GetParameters().Length == 2
                    && m.GetParameters()[0].ParameterType == typeof(int)
                    && m.GetParameters()[1].ParameterType == typeof(byte[]));
                if (set != null)
                {
                    set.Invoke(z, new object[] { ItemsKey, pkg.GetArray() });
                    return;
                }
            }
            // Otherwise the saved inventory is stored as base64 text under the items key.
            z.Set(ItemsKey, pkg.GetBase64());
        }

        /// <summary>
        /// The result layout is op, kind, ok, message and items, which OnResultCore on the
        /// requester reads in the same order. A null message or null list is sent as empty.
        /// </summary>
        static void Reply(long requester, int op, int kind, bool ok, string msg, List<ItemDrop.ItemData> items)
        {
            var pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(kind);
            pkg.Write(ok);
            pkg.Write(msg ?? "");
            WriteItems(pkg, items ?? new List<ItemDrop.ItemData>());
            Send(requester, RpcResult, pkg);
        }

        static void WriteItems(ZPackage pkg, List<ItemDrop.ItemData> items)
        {
            // A count, then each item as a nested package from Pack. ReadItems reads this back in
            // the same order.
            pkg.Write(items.Count);
            foreach (var it in items) pkg.Write(Pack(it));
        }

        static List<ItemDrop.ItemData> ReadItems(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            var list = new List<ItemDrop.ItemData>();
            for (int i = 0; i < n; i++)
            {
                // Items that unpack to nothing are dropped, so the list can be shorter than n.
                var it = Unpack(pkg.ReadPackage());
                if (it != null) list.Add(it);
            }
            return list;
        }

        static Inventory Load(string data, int w, int h)
        {
            // Width and height are at least 1. Empty data gives an empty inventory of that size,
            // and a read failure gives null.
            var inv = new Inventory("Vault", null, Mathf.Max(1, w), Mathf.Max(1, h));
            if (string.IsNullOrEmpty(data)) return inv;
            try
            {
                inv.Load(new ZPackage(data));
                // The box may have shrunk since the items were stored, so
                // widen it to fit them.
                int ww = inv.GetWidth(), hh = inv.GetHeight();
                foreach (var it in inv.GetAllItems()) { ww = Mathf.Max(ww, it.m_gridPos.x + 1); hh = Mathf.Max(hh, it.m_gridPos.y + 1); }
                // If any item lies beyond the given bounds, the data is loaded again into a box
                // sized to hold it. For example, a 5x2 box with an item at y=3 becomes 5x4.
                if (ww != inv.GetWidth() || hh != inv.GetHeight())
                {
                    var re = new Inventory("Vault", null, ww, hh);
                    re.Load(new ZPackage(data));
                    return re;
                }
                return inv;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: could not read a chest: " + e.Message); return null; }
        }

        // A single item travels as a one-slot inventory's saved form.
        static ZPackage Pack(ItemDrop.ItemData item)
        {
            // The clone is placed at 0,0 and unequipped so it sits in the 1x1 box. It is added to
            // the item list directly rather than through AddItem.
            var one = new Inventory("VaultItem", null, 1, 1);
            var copy = item.Clone();
            copy.m_gridPos = new Vector2i(0, 0);
            copy.m_equipped = false;
            one.GetAllItems().Add(copy);
            var pkg = new ZPackage();
            one.Save(pkg);
            return pkg;
        }

        static ItemDrop.ItemData Unpack(ZPackage pkg)
        {
            // A null or empty package yields null. The position is reset before loading so reading
            // always starts at the beginning.
            if (pkg == null || pkg.Size() == 0) return null;
            var one = new Inventory("VaultItem", null, 1, 1);
            pkg.SetPos(0);
            one.Load(pkg);
            return one.GetAllItems().FirstOrDefault();
        }
    }
}
