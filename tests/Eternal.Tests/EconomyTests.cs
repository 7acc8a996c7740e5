using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // What the player owns: the coin pouch (on this PC or kept by the server), its pockets, the vault over
    // their chests, the travel stash, and the Players market (local or shared), kept in sealed files.
    public class EconomyTests
    {
        static readonly Type Purse = AccessTools.TypeByName("BrareVia.CoinPurse");
        static readonly Type Pouch = AccessTools.TypeByName("BrareVia.ThunderPouch");
        static readonly Type Stash = AccessTools.TypeByName("BrareVia.TravelStash");
        static readonly Type Market = AccessTools.TypeByName("BrareVia.PlayerMarket");
        static readonly Type Shared = AccessTools.TypeByName("BrareVia.SharedMarket");

        static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "Eternal"); } }
        static Player Me { get { Mod.Start(); return Player.m_localPlayer; } }
        static int Balance { get { return Traverse.Create(Purse).Property("Balance").GetValue<int>(); } }
        static int Bag(string name) { return Me.GetInventory().CountItems(name); }

        /// <summary>The Players market and its shared stock on, from no local market file; all off again when disposed.</summary>
        sealed class SharedMarketOn : IDisposable
        {
            internal readonly BepInEx.Configuration.ConfigEntry<string> Hook, Index;
            readonly BepInEx.Configuration.ConfigEntry<bool> _players, _on;
            static string File => Path.Combine(Dir, "Eternal_playermarket.txt");

            internal SharedMarketOn()
            {
                Mod.Start();
                _players = Traverse.Create(Market).Field("Enabled").GetValue<BepInEx.Configuration.ConfigEntry<bool>>();
                _on = Traverse.Create(Shared).Field("Enabled").GetValue<BepInEx.Configuration.ConfigEntry<bool>>();
                Hook = Traverse.Create(Shared).Field("Webhook").GetValue<BepInEx.Configuration.ConfigEntry<string>>();
                Index = Traverse.Create(Shared).Field("IndexId").GetValue<BepInEx.Configuration.ConfigEntry<string>>();
                Reset();
                _players.Value = true;
                _on.Value = true;
            }

            void Reset()
            {
                Traverse.Create(Market).Field("_loaded").SetValue(false);
                if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
            }

            public void Dispose()
            {
                Hook.Value = "";
                Index.Value = "";
                _on.Value = false;
                _players.Value = false;
                Reset();
            }
        }

        /// <summary>A stack of an item lying on the ground, as a creature or chest drops it.</summary>
        static GameObject Dropped(string prefab, int stack)
            => ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData, stack, Me.transform.position, Quaternion.identity).gameObject;

        [Fact]
        public void PickedUpCoinsGoIntoTheSealedPouchAndTradersSeeThem()
        {
            int before = Balance, bag = Bag("$item_coins");
            Assert.True(Me.Pickup(Dropped("Coins", 25)));
            Assert.Equal(before + 25, Balance);
            Assert.Equal(bag, Bag("$item_coins"));
            string[] file = File.ReadAllLines(Path.Combine(Dir, "Eternal_purse.txt"));
            Assert.Contains("coins=" + Balance, file);
            Assert.Contains(file, l => l.StartsWith("seal=") && l.Length == 37);
            // A trader counts the pouch with the coins carried.
            Assert.Equal(bag + Balance, Traverse.Create(StoreGui.instance).Method("GetPlayerCoins").GetValue<int>());
            // The console command reports the balance the pouch holds.
            Assert.Contains("Balance: " + Balance.ToString("N0") + " coins, kept on this PC", Mod.Typed("eternal_pouch"));
        }

        [Fact]
        public void PouchWithdrawAndDepositKeepTheSumAndStopAtWhatIsThere()
        {
            Me.Pickup(Dropped("Coins", 40));
            int balance = Balance, bag = Bag("$item_coins");
            Assert.Equal(30, Traverse.Create(Purse).Method("Withdraw", Me, 30).GetValue<int>());
            Assert.Equal(balance - 30, Balance);
            Assert.Equal(bag + 30, Bag("$item_coins"));
            // Depositing more than the bag holds deposits the bag.
            int inBag = Bag("$item_coins");
            Assert.Equal(inBag, Traverse.Create(Purse).Method("DepositBag", Me, int.MaxValue).GetValue<int>());
            Assert.Equal(0, Bag("$item_coins"));
            Assert.Equal(balance - 30 + inBag, Balance);
            // Taking more than the balance pays only the balance; nothing for zero or less.
            Assert.Equal(0, Traverse.Create(Purse).Method("TakeFromBalance", -5).GetValue<int>());
            int all = Balance;
            Assert.Equal(all, Traverse.Create(Purse).Method("TakeFromBalance", all + 100).GetValue<int>());
            Assert.Equal(0, Balance);
            // Put the coins back in the bag for the other tests.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), inBag);
        }

        [Fact]
        public void SealRefusesAHandEditAnOlderCopyAndAFileWithoutItsValue()
        {
            Me.Pickup(Dropped("Coins", 10));
            string path = Path.Combine(Dir, "Eternal_purse.txt"), refused = path + ".refused";
            string older = File.ReadAllText(path);
            Me.Pickup(Dropped("Coins", 5));
            int balance = Balance;
            Func<int> reread = () => { Traverse.Create(Purse).Field("_loaded").SetValue(false); return Balance; };

            // The sealed file reads back as it was written.
            Assert.Equal(balance, reread());
            // Changed by hand: refused and set aside, the pouch reads empty.
            string good = File.ReadAllText(path);
            File.WriteAllText(path, good.Replace("coins=" + balance, "coins=" + (balance + 1000)));
            Assert.Equal(0, reread());
            Assert.False(File.Exists(path));
            Assert.Contains("coins=" + (balance + 1000), File.ReadAllText(refused));
            // An older sealed copy put back in place: refused as well.
            File.WriteAllText(path, older);
            Assert.Equal(0, reread());
            Assert.Equal(older, File.ReadAllText(refused));
            // No value line: refused. No file at all: nothing, and no error.
            File.WriteAllText(path, "# nothing here\n");
            Assert.Equal(0, reread());
            Assert.Equal(0, reread());
            // The newest sealed copy is taken again.
            File.WriteAllText(path, good);
            Assert.Equal(balance, reread());
        }

        [Fact]
        public void ThunderstonePickedUpGoesToItsPocketAndComesBack()
        {
            object pocket = Traverse.Create(Pouch).Method("OfPrefab", "Thunderstone").GetValue();
            var pk = Traverse.Create(pocket);
            int count = pk.Property("Count").GetValue<int>();
            Assert.True(Me.Pickup(Dropped("Thunderstone", 7)));
            Assert.Equal(0, Bag("$item_thunderstone"));
            Assert.Equal(count + 7, pk.Property("Count").GetValue<int>());
            // Written, sealed, once its save delay is over (or at once when it is spent).
            Assert.Equal(3, Traverse.Create(Pouch).Method("Withdraw", Me, 3).GetValue<int>());
            Assert.Equal(3, Bag("$item_thunderstone"));
            string file = File.ReadAllText(Path.Combine(Dir, "Eternal_thunderstone.txt"));
            Assert.Contains("stones=" + (count + 4), file);
            // A full pocket takes no more: what is left stays in the bag.
            var cap = Traverse.Create(Pouch).Field("Capacity").GetValue<BepInEx.Configuration.ConfigEntry<int>>();
            int old = cap.Value;
            try
            {
                cap.Value = count + 4;
                Assert.True(Me.Pickup(Dropped("Thunderstone", 2)));
                Assert.Equal(5, Bag("$item_thunderstone"));
                Assert.Equal(count + 4, pk.Property("Count").GetValue<int>());
                // Paying takes from the pocket, never more than it holds.
                Assert.Equal(count + 4, Traverse.Create(Pouch).Method("Pay", 100000).GetValue<int>());
                Assert.Equal(0, pk.Property("Count").GetValue<int>());
            }
            finally { cap.Value = old; Me.GetInventory().RemoveItem("$item_thunderstone", 5); }
        }

        [Fact]
        public void TravelStashStoresAndGivesBackAndKeepsAnUnreadableFile()
        {
            Mod.Start();
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
            stone.m_stack = 20;
            stone.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Stone");
            int bag = Bag("$item_stone");
            Traverse.Create(Stash).Method("Put", new List<ItemDrop.ItemData> { stone }).GetValue();
            string file = Path.Combine(Dir, "Eternal_travel_stash.dat");
            Assert.True(File.Exists(file));
            Assert.Contains("done", File.ReadAllText(Path.Combine(Dir, "Eternal_travel_stash_journal.txt")));
            // A store cut off once the character saved, its stash file not written, is finished by the next
            // check, though the stash held that stone already.
            var stash = Traverse.Create(Stash);
            var more = stone.Clone();
            more.m_stack = 5;
            int held = stash.Method("Inv").GetValue<Inventory>().CountItems("$item_stone");
            stash.Field("_readFailed").SetValue(true);
            stash.Method("Put", new List<ItemDrop.ItemData> { more }).GetValue();
            stash.Field("_readFailed").SetValue(false);
            stash.Field("_inv").SetValue(null);
            stash.Method("Recover", Me, Me.GetPlayerID()).GetValue();
            Assert.Equal(held + 5, stash.Method("Inv").GetValue<Inventory>().CountItems("$item_stone"));
            // Read back from its file in a new session.
            Traverse.Create(Stash).Field("_inv").SetValue(null);
            var entries = Traverse.Create(Stash).Method("Entries").GetValue<IList>();
            object entry = entries.Cast<object>().First(e => Traverse.Create(e).Field("Item").GetValue<ItemDrop.ItemData>().m_shared.m_name == "$item_stone");
            int stored = Traverse.Create(entry).Field("Item").GetValue<ItemDrop.ItemData>().m_stack;
            Assert.True(stored >= 20);
            // Taking more than the stack takes the stack.
            Traverse.Create(Stash).Method("Take", entry, 1000).GetValue();
            Assert.Equal(bag + stored, Bag("$item_stone"));
            Me.GetInventory().RemoveItem("$item_stone", stored);
            // A file that cannot be read is left as it is and never overwritten.
            File.WriteAllText(file, "not a stash");
            Traverse.Create(Stash).Field("_inv").SetValue(null);
            try
            {
                Assert.Empty(Traverse.Create(Stash).Method("Entries").GetValue<IList>());
                var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
                wood.m_stack = 5;
                Traverse.Create(Stash).Method("Put", new List<ItemDrop.ItemData> { wood }).GetValue();
                Assert.Equal("not a stash", File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
                Traverse.Create(Stash).Field("_inv").SetValue(null);
                Traverse.Create(Stash).Field("_readFailed").SetValue(false);
            }
        }

        [Fact]
        public void PlayersMarketPricesMergesAndRefusesAnEditedStock()
        {
            Mod.Start();
            var on = Traverse.Create(Market).Field("Enabled").GetValue<BepInEx.Configuration.ConfigEntry<bool>>();
            bool was = on.Value;
            on.Value = true;
            string path = Path.Combine(Dir, "Eternal_playermarket.txt");
            try
            {
                Func<string, object> row = key => Traverse.Create(Market).Method("Snapshot").GetValue<IList>().Cast<object>()
                    .FirstOrDefault(l => Traverse.Create(l).Property("Key").GetValue<string>() == key);
                Func<object, string> shown = l => l == null ? "none" : Traverse.Create(l).Field("Stack").GetValue<int>() + "@" + Traverse.Create(l).Field("Each").GetValue<int>();
                // Thor paid 20 for 2: each sells for 10 x 1.5 = 15.
                Traverse.Create(Market).Method("Deposit", "SwordBronze", 2, 0, "", 2, 20).GetValue();
                Assert.Equal("2@15", shown(row("SwordBronze|2|0|0")));
                // The same piece again joins its row at the rounded-up average; another quality is another row.
                Traverse.Create(Market).Method("Deposit", "SwordBronze", 2, 0, "", 1, 30).GetValue();
                Assert.Equal("3@25", shown(row("SwordBronze|2|0|0")));
                Traverse.Create(Market).Method("Deposit", "SwordBronze", 3, 0, "", 1, 2).GetValue();
                Assert.Equal("1@3", shown(row("SwordBronze|3|0|0")));
                // Bad names and counts are not taken.
                Traverse.Create(Market).Method("Deposit", "Sword|Bronze", 1, 0, "", 1, 10).GetValue();
                Traverse.Create(Market).Method("Deposit", "Wood", 1, 0, "", 0, 10).GetValue();
                Assert.Null(row("Wood|1|0|0"));
                // A buyer takes at most the stock; an emptied row is gone.
                object[] args = { "SwordBronze|3|0|0", 5, 0 };
                Assert.Equal(1, AccessTools.Method(Market, "Take").Invoke(null, args));
                Assert.Equal(3, args[2]);
                Assert.Null(row("SwordBronze|3|0|0"));
                // Read back from the sealed file; a price edited by hand empties the stock.
                Traverse.Create(Market).Field("_loaded").SetValue(false);
                Assert.Equal("3@25", shown(row("SwordBronze|2|0|0")));
                File.WriteAllText(path, File.ReadAllText(path).Replace("|3|25|", "|3|1|"));
                Traverse.Create(Market).Field("_loaded").SetValue(false);
                Assert.Null(row("SwordBronze|2|0|0"));
                Assert.True(File.Exists(path + ".refused"));
            }
            finally
            {
                on.Value = was;
                if (File.Exists(path)) File.Delete(path);
                Traverse.Create(Market).Field("_loaded").SetValue(false);
            }
        }

        /// <summary>The server's next look over the world for the player's chests (every four minutes, a few frames long), now.</summary>
        static void VaultIndex()
        {
            var index = Traverse.Create(AccessTools.TypeByName("BrareVia.Vault"));
            for (int i = 0; i < 600 && index.Field("_indexing").GetValue<bool>(); i++) Example.Program.Run(1);
            index.Field("_indexAt").SetValue(-999f);
            for (int i = 0; i < 600 && index.Field("_indexAt").GetValue<float>() < 0f; i++) Example.Program.Run(1);
        }

        [Fact]
        public void TheVaultListsWhatYourChestsHoldTakesFromThemAndCraftsWithThem()
        {
            Player me = Me;
            // A wooden chest the player builds (for ten wood), then fills with wood and leather scraps.
            Piece chestPiece = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();
            var before = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            int wood = Bag("$item_wood");
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
            Assert.True(me.PlacePiece(chestPiece));
            Assert.Equal(wood, Bag("$item_wood"));
            GameObject chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => !before.Contains(c)).gameObject;
            GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), me.transform.position + Vector3.left * 2f, Quaternion.identity), second = null;
            ItemDrop.ItemData hammer = null;
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<PieceTable>();
            chest.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            chest.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("LeatherScraps"), 8);
            Type vault = AccessTools.TypeByName("BrareVia.Vault");
            try
            {
                VaultIndex();
                Traverse.Create(vault).Method("RequestList").GetValue();
                Example.Program.Run(30);
                Assert.Equal(30, Traverse.Create(vault).Method("Count", "$item_wood").GetValue<int>());
                object entry = Traverse.Create(vault).Field("Cache").GetValue<IList>().Cast<object>()
                    .First(e => Traverse.Create(e).Field("Item").GetValue<ItemDrop.ItemData>().m_shared.m_name == "$item_wood");
                int bag = Bag("$item_wood");
                Traverse.Create(vault).Method("RequestTake", entry, 12).GetValue();
                Example.Program.Run(30);
                Assert.Equal(bag + 12, Bag("$item_wood"));
                Assert.Equal(18, chest.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
                // Stone put in the chest: at a workbench the vault lists it at its next refresh, within 15 s.
                chest.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 20);
                Assert.True(bench.GetComponent<CraftingStation>().Interact(me, false, false));
                Example.Program.Run(16 * 60);
                Assert.Equal(20, Traverse.Create(vault).Method("Count", "$item_stone").GetValue<int>());
                // Crafting a leather helmet (six leather scraps) with none in the bag: pressing Craft brings them from the far chest first.
                chest.transform.position = me.transform.position + Vector3.right * 60f;
                int helmets = Bag("$item_helmetleather");
                Example.Program.Run(40);
                Rest.Craft(Localization.instance.Localize("$item_helmetleather"));
                Example.Program.Run(120);
                Assert.Equal(helmets + 1, Bag("$item_helmetleather"));
                Assert.Equal(2, chest.GetComponent<Container>().GetInventory().CountItems("$item_leatherscraps"));
                me.GetInventory().RemoveItem("$item_helmetleather", 1);
                me.GetInventory().RemoveItem("$item_wood", 12);
                InventoryGui.instance.Hide();
                // Holding the hammer at a workbench, with no wood in the bag, the chest chosen to build brings its ten wood from the far chest.
                before = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
                me.GetInventory().RemoveItem("$item_wood", wood);
                hammer = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
                table.m_selectedPiece = table.m_pieces.IndexOf(chestPiece.gameObject);
                me.EquipItem(hammer);
                Example.Program.Run(60);
                Assert.Equal(10, Bag("$item_wood"));
                Assert.Equal(8, chest.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
                Assert.True(me.PlacePiece(chestPiece));
                Assert.Equal(0, Bag("$item_wood"));
                second = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => !before.Contains(c)).gameObject;
                // Someone else's chest is not in your vault.
                chest.GetComponent<ZNetView>().GetZDO().Set("creator", me.GetPlayerID() + 1);
                Traverse.Create(vault).Method("RequestList").GetValue();
                Example.Program.Run(30);
                Assert.Equal(0, Traverse.Create(vault).Method("Count", "$item_wood").GetValue<int>());
            }
            finally
            {
                InventoryGui.instance.Hide();
                if (hammer != null) { me.UnequipItem(hammer); me.GetInventory().RemoveItem(hammer); }
                table.m_selectedPiece = 0;
                if (Bag("$item_wood") < wood) me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), wood - Bag("$item_wood"));
                // the chests are taken down with their data, so the vault's later looks do not find them
                ZNetScene.instance.Destroy(chest);
                UnityEngine.Object.Destroy(bench);
                if (second != null) ZNetScene.instance.Destroy(second);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void CtrlClickingAnItemInTheBagWithTheVaultOpenStoresItInYourChest()
        {
            Player me = Me;
            Piece chestPiece = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();
            var before = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
            Assert.True(me.PlacePiece(chestPiece));
            Container chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => !before.Contains(c));
            ItemDrop.ItemData resin = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 5);
            try
            {
                VaultIndex();
                // the inventory open, the Vault opened by its button, Ctrl held over the resin's slot
                InventoryGui.instance.Show(null);
                Example.Program.Run(2);
                GameObject.Find("Btn_Vault").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Example.Program.Run(2);
                Input.SetKey(KeyCode.LeftControl, true);
                Rest.ClickSlot(resin);
                Input.SetKey(KeyCode.LeftControl, false);
                Example.Program.Run(30);
                Assert.DoesNotContain(resin, me.GetInventory().GetAllItems());
                Assert.Equal(5, chest.GetInventory().CountItems("$item_resin"));
            }
            finally
            {
                Input.SetKey(KeyCode.LeftControl, false);
                InventoryGui.instance.Hide();
                me.GetInventory().RemoveItem(resin);
                ZNetScene.instance.Destroy(chest.gameObject);
                Example.Program.Run(1);
            }
        }

        sealed class Socket : ISocket { public string GetHostName() { return "steam_76561"; } }

        [Fact]
        public void TheServerKeepsEachPlayersPurseSealedAndPaysNoMoreThanItHolds()
        {
            Mod.Start();
            Type server = AccessTools.TypeByName("BrareVia.ServerPurse");
            var rpcs = Traverse.Create(ZRoutedRpc.instance).Field("m_functions").GetValue<Dictionary<int, Action<long, object[]>>>();
            var peer = new ZNetPeer(new Socket(), 777L);
            ZNet.instance.GetPeers().Add(peer);
            Action<string, int> from = (rpc, n) =>
            {
                var pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(n);
                rpcs[rpc.GetStableHashCode()](777L, new object[] { new ZPackage(pkg.GetArray()) });
            };
            Func<long> held = () =>
            {
                var d = Traverse.Create(server).Property("Held").GetValue<Dictionary<string, long>>();
                return d.TryGetValue("steam_76561", out long v) ? v : 0L;
            };
            string path = Path.Combine(Dir, "Eternal_server_purses.txt");
            try
            {
                long start = held();
                from("Eternal_PurseAdd", 500);
                Assert.Equal(start + 500, held());
                // Nothing for a move out of range; a take of more than is held gives what is held.
                from("Eternal_PurseAdd", -5);
                from("Eternal_PurseAdd", 20_000_000);
                Assert.Equal(start + 500, held());
                from("Eternal_PurseTake", (int)(start + 800));
                Assert.Equal(0L, held());
                from("Eternal_PurseAdd", 250);
                Traverse.Create(server).Method("Flush").GetValue();
                Assert.Contains(File.ReadAllLines(path), l => l.StartsWith("steam_76561|250|"));
                // Read back; a line changed by hand counts as nothing.
                Traverse.Create(server).Field("_held").SetValue(null);
                Assert.Equal(250L, held());
                File.WriteAllText(path, File.ReadAllText(path).Replace("steam_76561|250|", "steam_76561|9999|"));
                Traverse.Create(server).Field("_held").SetValue(null);
                Assert.Equal(0L, held());
            }
            finally
            {
                ZNet.instance.GetPeers().Remove(peer);
                if (File.Exists(path)) File.Delete(path);
                Traverse.Create(server).Field("_held").SetValue(null);
            }
        }

        [Fact]
        public void SharedMarketListsADepositedLotAndSellsItOnlyOnce()
        {
            using var market = new SharedMarketOn();
            var hook = market.Hook;
            var index = market.Index;
            StoreGui store = StoreGui.instance;
            Component thor = null;
            int flint0 = Bag("$item_flint");
            hook.Value = "https://discord.com/api/webhooks/223456789012345678/abcdefghijklmnopqrstuvwxyz";
            index.Value = "";
            try
            {
                // Thor paid 12 for 3 flint: the first sale makes the market's index, and the lot is listed from the channel.
                Traverse.Create(Market).Method("Deposit", "Flint", 1, 0, "", 3, 12).GetValue();
                Example.Program.Run(300);
                Assert.Matches("^[0-9]{15,25}$", index.Value);
                object lot = Traverse.Create(Market).Method("Snapshot").GetValue<IList>().Cast<object>().Single();
                Assert.NotNull(Traverse.Create(lot).Field("LotId").GetValue<string>());
                Assert.Equal(3, Traverse.Create(lot).Field("Stack").GetValue<int>());
                // At Thor's window with the Public source, the lot is a row; picked and bought, it is the player's for its price.
                thor = Traverse.Create(AccessTools.TypeByName("BrareVia.ThorBody")).Method("Make", Me.transform.position + Vector3.forward * 2f, true).GetValue<Component>();
                Traverse.Create(AccessTools.TypeByName("BrareVia.ThorMarket")).Method("OpenAtThor", thor).GetValue();
                Example.Program.Run(60);
                var source = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
                    .Single(b => b.GetComponentInChildren<UnityEngine.UI.Text>()?.text.StartsWith("Source:") == true);
                for (int i = 0; i < 3; i++) source.onClick.Invoke();
                GameObject row = Traverse.Create(store).Field("m_itemList").GetValue<List<GameObject>>().Single();
                int price = int.Parse(row.transform.Find("price").GetComponent<UnityEngine.UI.Text>().text);
                Give.Coins(price);
                int coins = Bag("$item_coins") + Balance;
                row.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                store.m_buyButton.onClick.Invoke();
                Example.Program.Run(300);
                Assert.Equal(flint0 + 3, Bag("$item_flint"));
                Assert.Equal(coins - price, Bag("$item_coins") + Balance);
                Assert.Empty(Traverse.Create(store).Field("m_itemList").GetValue<List<GameObject>>());
                // Another player's buy of the same lot is refused.
                var got = new List<string>();
                AccessTools.Method(Shared, "Claim").Invoke(null, new object[] { lot, 3, (Action<int, string>)((n, msg) => got.Add(n + " " + msg)) });
                Example.Program.Run(300);
                Assert.Equal(new[] { "0 It was just sold." }, got);
                Assert.Empty(Traverse.Create(Market).Method("Snapshot").GetValue<IList>());
            }
            finally
            {
                store.Hide();
                if (thor != null) UnityEngine.Object.Destroy(thor.gameObject);
                Me.GetInventory().RemoveItem("$item_flint", Bag("$item_flint") - flint0);
            }
        }

        [Fact]
        public void SharedMarketNeedsADiscordWebhookAndKeepsALotLocallyWhenItsIndexIsGone()
        {
            using var market = new SharedMarketOn();
            var hook = market.Hook;
            var index = market.Index;
            // Not a Discord webhook: off, and a sale goes to the local stock at once.
            hook.Value = "https://example.com/hook";
            Assert.False(Traverse.Create(Shared).Property("Active").GetValue<bool>());
            Assert.False(Traverse.Create(Shared).Method("TryDeposit", "Wood", 1, 0, "", 3, 4).GetValue<bool>());
            // A webhook, but its SharedIndex is no message in the channel: the lot is queued, posted, taken back
            // and kept in the local stock.
            hook.Value = "https://discord.com/api/webhooks/123456789012345678/abcdefghijklmnopqrstuvwxyz";
            index.Value = "123456789012345679";
            Assert.True(Traverse.Create(Shared).Property("Active").GetValue<bool>());
            Assert.True(Traverse.Create(Shared).Method("TryDeposit", "Flint", 1, 0, "", 3, 4).GetValue<bool>());
            Example.Program.Run(600);
            var stock = Traverse.Create(Market).Method("Snapshot").GetValue<IList>().Cast<object>()
                .Select(l => Traverse.Create(l).Property("Key").GetValue<string>()).ToList();
            Assert.Contains("Flint|1|0|0", stock);
            Assert.Empty(Traverse.Create(Shared).Method("Lots").GetValue<IList>());
        }

        [Fact]
        public void ATradersSaleIsPaidFromThePouchAndWhatYouSellHimGoesIntoIt()
        {
            Mod.Start();
            var store = StoreGui.instance;
            var trader = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).GetComponent<Trader>();
            Trader.TradeItem lot = trader.m_items[0];
            string sold = lot.m_prefab.m_itemData.m_shared.m_name;
            Me.Pickup(Dropped("Coins", 50));
            int balance = Balance, bag = Bag("$item_coins"), had = Bag(sold);
            try
            {
                Assert.True(trader.Interact(Me, false, false));
                Traverse.Create(store).Method("SelectItem", 0, false).GetValue();
                store.BuySelectedItem();
                Assert.Equal(had + lot.m_stack, Bag(sold));
                Assert.Equal(balance - lot.m_price, Balance);
                Assert.Equal(bag, Bag("$item_coins"));
                // a ruby (worth 20) sold: its coins go into the pouch, not the bag
                Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 1);
                Traverse.Create(store).Method("SellItem").GetValue();
                Assert.Equal(balance - lot.m_price + 20, Balance);
                Assert.Equal(bag, Bag("$item_coins"));
            }
            finally
            {
                Me.GetInventory().RemoveItem(sold, Bag(sold) - had);
                store.Hide();
                UnityEngine.Object.Destroy(trader.gameObject);
            }
        }
    }
}
