using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The pouch ("Vault" settings section): Thunderstone and the other pocket items (azurite dust and what
    // PocketItems lists), each pocket in its own file and shared by all your characters; picking them up
    // into the pouch, and crafting and building out of it.
    internal static class ThunderPouch
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> OnServers;
        internal static ConfigEntry<bool> AutoCollect;      // the Thunderstone you pick up goes into the pouch
        internal static ConfigEntry<bool> DustAutoCollect;  // the azurite dust you pick up goes into the pouch
        internal static ConfigEntry<bool> Crafting;         // crafting can use what sits in the pouch's pockets
        internal static ConfigEntry<bool> AtTraders;        // the pouch shows beside the trader windows and Thor's talk window
        internal static ConfigEntry<bool> StartClosed;      // the window under the inventory opens closed each time the inventory does
        internal static bool UserClosed;                    // you closed the window yourself
        internal static ConfigEntry<int> SaveDelay;        // seconds after a pickup before the pouch writes it down (pickups in a row share one write)
        internal static ConfigEntry<int> Capacity;          // the most Thunderstone it holds
        internal static ConfigEntry<int> PocketCapacity;    // the most each other pocket item (each azurite dust) it holds
        internal static ConfigEntry<string> PocketItems;    // which items get a pocket (comma separated prefab names)
        internal static ConfigEntry<Vector2> OffsetUnder;   // the pouch's place under the inventory (for InventoryBottom)
        internal static ConfigEntry<Vector2> OffsetBeside;  // the pouch's place beside the inventory (for Inventory)
        internal static ConfigEntry<Vector2> OffsetTree;    // the pouch's place at the skill tree window (for SkillTree)
        internal static ConfigEntry<string> Dock;           // where the pouch sits: InventoryBottom (default) under the inventory, Inventory beside it, SkillTree attached to the skill tree window's side

        private static Pocket _stone;

        // Where the pouch window sits: under the inventory (the default), beside it, or at the skill tree window.
        internal static ConfigEntry<Vector2> PanelOffset
        {
            // The skill tree check comes first, and the inventory checks only decide between under
            // and beside.
            get { return DockToTree ? OffsetTree : (DockBottom ? OffsetUnder : OffsetBeside); }
        }

        // Dock = SkillTree docks against the skill tree window rather than the inventory.
        internal static bool DockToTree
        {
            get
            {
                // Any Dock value other than the two inventory modes counts as SkillTree, but a
                // null Dock never does.
                return Dock != null && !string.Equals(Dock.Value, "Inventory", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Dock.Value, "InventoryBottom", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Dock = InventoryBottom sits the pouch under the inventory instead.
        internal static bool DockBottom
        {
            // A null Dock counts as under the inventory, so PanelOffset falls back to OffsetUnder
            // before the settings are bound.
            get { return Dock == null || string.Equals(Dock.Value, "InventoryBottom", StringComparison.OrdinalIgnoreCase); }
        }
        private const string StonePrefab = "Thunderstone";   // what the pouch used to hold alone

        // A trader's store window is up (and the pouch shows at traders).
        internal static bool TraderWindowOpen
        {
            get
            {
                if (AtTraders == null || !AtTraders.Value) { return false; }
                // Any exception from the store window checks reads as not open.
                try { return StoreGui.instance != null && StoreGui.IsVisible(); } catch { return false; }
            }
        }

        // Thor's talk window is up.
        internal static bool ThorTalkOpen
        {
            get { return AtTraders != null && AtTraders.Value && ThorTalk.WindowRect != null; }
        }

        // A chest/container window is up.
        internal static bool ChestOpen
        {
            get
            {
                try
                {
                    InventoryGui gui = InventoryGui.instance;
                    return gui != null && gui.m_container != null && gui.m_container.gameObject.activeSelf;
                }
                catch { return false; }
            }
        }

        // All pockets, built once (and rebuilt when PocketItems changes): the Thunderstone pocket first, then
        // one per other item in PocketItems. Other pockets, each its own file: Eternal_pocket_<prefab safe chars>.txt.
        private static string _builtFrom;

        /// <summary>
        /// This decides whether the pockets may be used at all right now.
        /// </summary>
        internal static bool Allowed
        {
            get
            {
                // Every setting is checked for null first, so this stays false before Apply has
                // bound them, and while there is no world or no local player.
                if (Enabled == null || !Enabled.Value || ZNet.instance == null || Player.m_localPlayer == null) { return false; }
                // The host and single player always allow the pockets. Anywhere else it depends on
                // OnServers.
                return ZNet.instance.IsServer() || OnServers.Value;
            }
        }

        // Count asked of us; re-entered when our own count adds the pockets: pass through to the game's count.
        private static int _counting;
        /// <summary>
        /// Before Apply creates the Thunderstone pocket, these read 0.
        /// </summary>
        internal static int Count { get { return _stone?.Count ?? 0; } }
        internal static int Spendable { get { return _stone?.Spendable ?? 0; } }

        internal static bool IsThunderstone(string prefab)
        {
            return string.Equals(prefab, StonePrefab, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both return 0 before the Thunderstone pocket exists.
        /// </summary>
        internal static int Pay(int n) { return _stone?.Pay(n) ?? 0; }
        internal static int Give(int n) { return _stone?.Give(n) ?? 0; }

        // Thunderstone: onto the bag; returns how many moved.
        internal static int Withdraw(Player p, int want) { return _stone?.Withdraw(p, want, true, false) ?? 0; }

        // The pocket for an item's prefab name: how much it spends, pays with, and gives; 0 for an item
        // without a pocket.
        internal static int SpendableOf(string prefab) { return OfPrefab(prefab)?.Spendable ?? 0; }
        /// <summary>
        /// Both return 0 when the prefab has no pocket.
        /// </summary>
        internal static int PayOf(string prefab, int n) { return OfPrefab(prefab)?.Pay(n) ?? 0; }
        internal static int GiveOf(string prefab, int n) { return OfPrefab(prefab)?.Give(n) ?? 0; }

        // ---------- crafting from the pockets ----------

        // How many of this item the pockets could add for crafting.
        internal static int CraftCount(string itemName)
        {
            // With CraftFromPockets off, the pockets add nothing.
            if (Crafting == null || !Crafting.Value) { return 0; }
            Pocket pk = OfName(itemName);
            return pk != null ? pk.Spendable : 0;
        }

        // Moves up to 'need' of the named item from the pockets into the player's bag; returns how many
        // still to get.
        internal static int CraftToBag(Player p, string itemName, int need)
        {
            if (need <= 0 || p == null || Crafting == null || !Crafting.Value) { return need; }
            Pocket pk = OfName(itemName);
            if (pk == null || pk.Spendable <= 0) { return need; }
            // It asks for no more than the pocket can spend. Needing 10 with 4 spendable moves at
            // most 4 and returns at least 6.
            return need - pk.Withdraw(p, UnityEngine.Mathf.Min(need, pk.Spendable), false, true);
        }

        // How many of the item a pocket paid straight for the last build, set by ConsumeFromPockets and
        // cleared each time.
        private static readonly Dictionary<string, int> _paidDirect = new Dictionary<string, int>();
        internal static int PaidDirectly(string itemName)
        {
            int k;
            // A null name, or an item with no direct payment, gives 0.
            return itemName != null && _paidDirect.TryGetValue(itemName, out k) ? k : 0;
        }

        // The resources a build needs (args: requirements, level, item quality, multiplier): pocket items
        // the player's bag lacks are moved into the bag first, and what is still missing is paid straight
        // out of the pocket.
        internal static void ConsumeFromPockets(Player p, object[] args)
        {
            // The dictionary is cleared before any early return, so a build that does not use the
            // pockets never reports amounts from the previous build.
            _paidDirect.Clear();
            if (p == null || Crafting == null || !Crafting.Value || !Allowed) { return; }
            try
            {
                // Anything other than a requirement array in the first argument ends here.
                Piece.Requirement[] reqs = args != null && args.Length != 0 ? args[0] as Piece.Requirement[] : null;
                if (reqs == null) { return; }
                int level = args.Length > 1 && args[1] is int lv ? lv : 1;
                int quality = args.Length > 2 && args[2] is int ql ? ql : -1;
                // Items above quality 1 never draw on the pockets. CountPostfix skips the same
                // case, so counts and spending agree.
                if (quality > 1) { return; }
                // A multiplier of zero or less counts as 1.
                int scale = args.Length > 3 && args[3] is int sc ? Math.Max(1, sc) : 1;

                Inventory bag = ((Humanoid)p).GetInventory();
                // Amounts are summed per display name, so two requirements for the same dust of 5
                // and 3 need 8 in all. Only items that have a pocket are listed.
                Dictionary<string, int> need = new Dictionary<string, int>();
                foreach (Piece.Requirement req in reqs)
                {
                    if (req?.m_resItem == null) { continue; }
                    int amount = req.GetAmount(level) * scale;
                    string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                    if (amount > 0 && OfName(itemName) != null)
                    {
                        int had;
                        need.TryGetValue(itemName, out had);
                        need[itemName] = had + amount;
                    }
                }

                foreach (KeyValuePair<string, int> n in need)
                {
                    // Only the shortfall is taken. Needing 8 with 3 in the bag leaves 5 missing,
                    // and a bag that already holds enough takes nothing from the pocket.
                    int missing = n.Value - bag.CountItems(n.Key, -1, true);
                    if (missing <= 0) { continue; }
                    // Whatever the bag could not take comes back as 'left'. With 5 missing and 2
                    // moved, 3 are left, and those are paid straight from the pocket below.
                    int left = CraftToBag(p, n.Key, missing);
                    if (left < missing)
                    {
                        BrareViaPlugin.Log.LogDebug(string.Format("Purse pockets: {0} {1} put into your bag for crafting.", missing - left, n.Key));
                    }
                    // What is still missing goes out of the pocket right here.
                    if (left > 0)
                    {
                        // Only a payment above 0 is recorded for PaidDirectly.
                        int paid = OfName(n.Key)?.Pay(left) ?? 0;
                        if (paid > 0) { _paidDirect[n.Key] = paid; }
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse pockets (crafting): " + e.Message);
            }
        }

        internal static List<Pocket> All
        {
            get
            {
                string cur = PocketItems?.Value ?? "";
                // The list is rebuilt only when the PocketItems text differs from the last build,
                // or when the list is still empty.
                if (_builtFrom == cur && _all.Count > 0) { return _all; }
                _builtFrom = cur;
                // Pockets already built are kept by prefab (ignoring case) and reused, so their
                // counts and pending writes carry over when PocketItems changes. Only newly listed
                // items get a new Pocket.
                Dictionary<string, Pocket> old = _all.ToDictionary(x => x.Prefab, StringComparer.OrdinalIgnoreCase);
                _all.Clear();
                if (_stone != null) { _all.Add(_stone); }
                // Both ',' and ';' separate entries, and empty or blank entries are skipped.
                foreach (string raw in cur.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string prefab = raw.Trim();
                    // Thunderstone has its own pocket, and a repeated name (ignoring case) keeps
                    // only its first entry, so no prefab gets two pockets.
                    if (prefab.Length == 0 || prefab.Equals(StonePrefab, StringComparison.OrdinalIgnoreCase) || _all.Any(x => x.Prefab.Equals(prefab, StringComparison.OrdinalIgnoreCase))) { continue; }
                    Pocket pk;
                    if (!old.TryGetValue(prefab, out pk))
                    {
                        // Every character that is not a letter, digit or '_' becomes '_'.
                        // "PT_AzuriteDust" gives Eternal_pocket_PT_AzuriteDust.txt, and "My Dust"
                        // gives Eternal_pocket_My_Dust.txt.
                        string safe = new string(prefab.Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray());
                        // Capacity and autocollect are read through delegates, so later changes to
                        // PocketCapacity and DustAutoCollect reach existing pockets without a
                        // rebuild.
                        pk = new Pocket(prefab, "Eternal_pocket_" + safe + ".txt", "count", () => PocketCapacity.Value, () => DustAutoCollect.Value);
                    }
                    _all.Add(pk);
                }
                return _all;
            }
        }

        private static readonly List<Pocket> _all = new List<Pocket>();

        // Every pocket.
        internal static IEnumerable<Pocket> Shown { get { return All; } }

        // The pocket for an item, by prefab name or by the item's display name; null for anything not in
        // the pouch.
        internal static Pocket OfPrefab(string prefab)
        {
            return string.IsNullOrEmpty(prefab) ? null : All.FirstOrDefault(x => x.Prefab.Equals(prefab, StringComparison.OrdinalIgnoreCase));
        }
        internal static Pocket OfName(string itemName)
        {
            // This matches the display name exactly, with case mattering, and only for pockets
            // whose item exists. OfPrefab ignores case.
            return string.IsNullOrEmpty(itemName) ? null : All.FirstOrDefault(x => x.Exists && x.ItemName == itemName);
        }

        public static void Apply(Harmony h)
        {
            ConfigFile cfg = BrareViaPlugin.Instance.Config;
            Enabled = cfg.Bind("Vault", "ThunderPouchEnabled", true, EternalLocalization.ConfigText("The pouch: its window (coins, rune points E, Thunderstone, dust) and its pockets for Thunderstone and azurite dust, shared by all your characters in every world. Off: no pouch window and no stones or dust in it (coins: [Purse] Mode)."));
            Capacity = cfg.Bind("Vault", "Capacity", 500, new ConfigDescription(EternalLocalization.ConfigText("Most Thunderstone the pouch holds."), new AcceptableValueRange<int>(1, 100000)));
            PocketCapacity = cfg.Bind("Vault", "PocketCapacity", 10000, new ConfigDescription(EternalLocalization.ConfigText("Most of each other pocket item (each azurite dust) the pouch holds."), new AcceptableValueRange<int>(1, 1000000)));
            PocketItems = cfg.Bind("Vault", "PocketItems", "PT_AzuriteDust, PT_DivineAzuriteDust, PT_CorruptedAzuriteDust", EternalLocalization.ConfigText("Items (prefab names, comma separated) the pouch keeps a pocket for, besides Thunderstone. Items not in the game (no Path of Valheiman) are skipped."));
            // Only this exact text is reset to the default list. Any other edit of PocketItems is
            // left as it is.
            if (PocketItems.Value == "PT_DivineAzuriteDust, PT_CorruptedAzuriteDust") { PocketItems.Value = (string)PocketItems.DefaultValue; }  // put the missing first item back
            OnServers = cfg.Bind("Vault", "AllowOnServers", false, EternalLocalization.ConfigText("Allow the pouch's pockets (Thunderstone, azurite dust) on this server (players could bring them from other worlds). Always allowed in single player and in worlds you host; on a server, the host's setting decides."));
            Crafting = cfg.Bind("Vault", "CraftFromPockets", true, EternalLocalization.ConfigText("Crafting and building can use what the pouch's pockets hold (before nearby chests and the vault)."));
            AutoCollect = cfg.Bind("Vault", "ThunderstoneAutoCollect", true, EternalLocalization.ConfigText("Thunderstone you pick up goes into the pouch by itself (until it is full). Your own setting."));
            SaveDelay = cfg.Bind("Vault", "PocketSaveDelaySeconds", 30, new ConfigDescription(EternalLocalization.ConfigText("Seconds after picking up Thunderstone or dust before the pouch writes it down. Each write also saves your character, which freezes the game for about half a second, so a longer wait means fewer freezes (pickups in a row share one save, and it waits while you fight or run). Items waiting are only lost if the game crashes in that time."), new AcceptableValueRange<int>(5, 300)));
            DustAutoCollect = cfg.Bind("Vault", "DustAutoCollect", false, EternalLocalization.ConfigText("Azurite dust (and other pocket items) you pick up goes into the pouch by itself. Off: press Put in the pouch. Your own setting."));
            Dock = cfg.Bind("Vault", "Dock", "InventoryBottom", new ConfigDescription(EternalLocalization.ConfigText("Where the pouch (coins, rune points E, Thunderstone and dust) shows. InventoryBottom (default) = under the inventory, opening with it. Inventory = beside the inventory. SkillTree = attached to the side of the skill tree window (K) while it is open. Both inventory modes hide the pouch while a chest is open, and Ctrl + drag moves it. At a trader or Thor it shows beside their window instead (AtTraders)."), new AcceptableValueList<string>("InventoryBottom", "Inventory", "SkillTree")));
            StartClosed = cfg.Bind("Vault", "StartClosed", true, EternalLocalization.ConfigText("The pouch window under or beside the inventory starts closed every time you open the inventory; click the Pouch tab to open it. Off: it opens with the inventory (until you close it with the tab)."));
            AtTraders = cfg.Bind("Vault", "AtTraders", true, EternalLocalization.ConfigText("The pouch (coins, rune points E, Thunderstone and dust) also shows beside the trader window at every trader (Haldor, Hildir, the Bog Witch, Thor's shop) and beside Thor's talk window, so you see what you have while you buy and sell. It follows the window there; Dock and Ctrl + drag only set where it sits otherwise."));
            BepInEx.Configuration.ConfigEntry<int> rev = BrareViaPlugin.SettingsRevision;
            // This runs once. A SkillTree dock saved before revision 21 goes back to
            // InventoryBottom, and raising the revision keeps the step from running again.
            if (rev != null && rev.Value < 21)
            {
                if (string.Equals(Dock.Value, "SkillTree", StringComparison.OrdinalIgnoreCase)) { Dock.Value = "InventoryBottom"; }
                rev.Value = 21;
                BrareViaPlugin.Log.LogInfo("Settings updated: [ThunderPouch] Dock " + Dock.Value + " (the pouch opens with the inventory, under it).");
            }
            OffsetUnder = cfg.Bind("Vault", "PouchOffsetUnderInventory", Vector2.zero, EternalLocalization.ConfigText("Where the pouch sits under the inventory, moved from its usual spot (drag it). 0,0 = right under the inventory."));
            OffsetBeside = cfg.Bind("Vault", "PouchOffsetBesideInventory", Vector2.zero, EternalLocalization.ConfigText("Where the pouch sits beside the inventory, moved from its usual spot (drag it). 0,0 = its usual spot."));
            OffsetTree = cfg.Bind("Vault", "PouchOffsetSkillTree", Vector2.zero, EternalLocalization.ConfigText("Where the pouch sits by the skill tree window, moved from its usual spot (drag it). 0,0 = against the window's side."));
            InventoryLook.DropOld(cfg, "Purse", new[] { "ThunderPouchPanelOffset" });
            BepInEx.Configuration.ConfigEntry<bool> reset = StateFlags.Get(cfg, "Purse", "PouchOffsetsResetV2",
                "Set by the mod: the pouch's dragged spots are cleared once after the scale fix. Leave as it is.");
            // The dragged offsets are zeroed once, and the flag kept in the config stops this on
            // later starts.
            if (!reset.Value)
            {
                OffsetUnder.Value = Vector2.zero;
                OffsetBeside.Value = Vector2.zero;
                OffsetTree.Value = Vector2.zero;
                reset.Value = true;
            }

            // The Thunderstone pocket has to exist before All is first read. Once All has been
            // built from the current PocketItems with at least one pocket, it is not rebuilt, so a
            // _stone set later would never join the list.
            _stone = new Pocket(StonePrefab, "Eternal_thunderstone.txt", "stones", () => Capacity.Value, () => AutoCollect.Value);
            // Pickup is overloaded (GameObject / ItemData / Humanoid / ZNetView, with defaults) --
            // patch every overload, and catch the pocket item whichever way it is picked up.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Humanoid)))
            {
                // Only Pickup overloads that take the dropped GameObject first are patched, since
                // the prefix reads the item from that argument.
                if (m.Name != "Pickup" || m.GetParameters().Length < 1 || m.GetParameters()[0].ParameterType != typeof(UnityEngine.GameObject)) { continue; }
                h.SafePatch(m, new HarmonyMethod(typeof(ThunderPouch), nameof(PickupPrefix)), new HarmonyMethod(typeof(ThunderPouch), nameof(PickupPostfix)));
            }
            // Crafting asks how many of each needed item the bag has: the pockets' share is added to
            // those counts.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                // Only CountItems overloads that take the item name first and return int get the
                // postfix, since it reads that name.
                if (m.Name == "CountItems" && m.ReturnType == typeof(int) && m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == typeof(string)) { h.SafePatch(m, null, new HarmonyMethod(typeof(ThunderPouch), nameof(CountPostfix))); }
            }
        }

        // Lets every pocket do its timed work (its pending write).
        public static void Tick()
        {
            foreach (Pocket pk in All) { pk.Tick(); }
        }

        // Flushes any pocket not yet written (its autosave is still counting down) when the game exits.
        internal static void Shutdown()
        {
            // A failure is logged instead of being thrown out of Shutdown.
            try { foreach (Pocket pk in All) { pk?.Flush(); } }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Purse shutdown flush: " + e.Message); }
        }

        // Each pocket sees the item the local player is about to pick up, and after the pickup whether it
        // went through.
        private static void PickupPrefix(Humanoid __instance, object[] __args)
        {
            // Other characters' pickups are ignored, so the pockets only see the local player's.
            if (__instance != Player.m_localPlayer) { return; }
            // This is null when the object carries no ItemDrop, and each pocket is handed that
            // null as well.
            ItemDrop.ItemData data = (__args[0] as UnityEngine.GameObject)?.GetComponent<ItemDrop>()?.m_itemData;
            foreach (Pocket pk in All) { pk.PickupPrefix(data); }
        }
        private static void PickupPostfix(Humanoid __instance, bool __result)
        {
            Player player = __instance as Player;
            // This runs for every Humanoid. For anyone but the local player, the pockets are given
            // a null player.
            foreach (Pocket pk in All) { pk.PickupPostfix(__instance == Player.m_localPlayer ? player : null, __result); }
        }

        // The local player's bag count of an item also counts what the pockets hold for crafting (only
        // while counting for crafting is on, and not for a quality above 1).
        private static void CountPostfix(Inventory __instance, object[] __args, ref int __result)
        {
            // Nothing is added while already inside this postfix, outside crafting counts, or with
            // CraftFromPockets off.
            if (_counting > 0 || !CraftFromChests.Counting || Crafting == null || !Crafting.Value) { return; }
            Player me = Player.m_localPlayer;
            // Only the local player's bag is counted this way. Chests and other inventories keep
            // their plain counts.
            if (me == null || __instance != me.GetInventory()) { return; }
            string name = __args.Length != 0 ? __args[0] as string : null;
            if (string.IsNullOrEmpty(name)) { return; }
            if (__args.Length > 1 && __args[1] is int q && q > 1) { return; }
            // The counter is raised before CraftCount, so any CountItems call made inside it
            // returns the game's own count.
            _counting++;
            try { __result += CraftCount(name); }
            catch { }
            finally { _counting--; }
        }
    }
}
