/*
 * These tests drive the running example through Mod.Start and Example.Program.Run, reach Eternal's
 * internal types by name through Mod.Eternal, and check counters, inventory stacks, UI objects and
 * captured console output. All tests share one engine and run one after another. Each test changes
 * shared state, such as the player's inventory and custom data, equipment cells and spawned
 * objects, then undoes most of it in a finally block. Frames are advanced with Run(n) so per-frame
 * work has seen a change before it is asserted.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PathOfValheiman.Tests
{
    // Eternal's extra Path of Valheiman loot: kills in an endless dungeon send boss rolls through PoV's routed RPC,
    // which hands them to its loot grant, and the loot filter removes granted drops above the progression window;
    // Thor's market values PoV gear by its rarity and affixes and keeps PoV's rebuild off his store window, the item
    // filters sort it by rarity, PoV's merchants count Eternal's pouch unless PoV's Magic Purse holds the coins, Odin's
    // prices are paid from that purse first, the vault's Store all keeps what sits in PoV's equipment cells and puts
    // its dusts into the pouch's pockets, and its runic anvil counts and takes dust from nearby chests and the pouch.
    public class LootTests
    {
        /// <summary>
        /// A distant XZ point registered as the endless dungeon's site. Cleanup removes pending
        /// entries within 5 units of it and clears the key built from its coordinates,
        /// "_31000_31000".
        /// </summary>
        static readonly Vector3 Site = new Vector3(31000f, 0f, 31000f);

        [Fact]
        public void BossKilledInAnEndlessDungeonSendsPovBossRollsThatArriveAndAreGranted()
        {
            Mod.Start();
            // The same day number goes into the registration and into the key cleared in cleanup,
            // "endlessdungeon_" + day + "_31000_31000".
            int day = Mod.Eternal("EndlessReset").Method("Today").GetValue<int>();
            Mod.Eternal("EndlessReset").Method("Register", Site, day).GetValue();
            // -99 is written to _siteCacheAt here, after registering, and again in cleanup after
            // the site is cleared.
            Mod.Eternal("EndlessReset").Field("_siteCacheAt").SetValue(-99f);
            var dungeon = new GameObject("Dungeon");
            // The dungeon shares the site's x and z but sits 2000 units up, so it matches the site
            // only in the horizontal plane.
            dungeon.transform.position = new Vector3(Site.x, 2000f, Site.z);
            dungeon.AddComponent<ZNetView>();
            dungeon.AddComponent<DungeonGenerator>();
            try
            {
                Character troll = Mod.Creature("Troll", dungeon.transform.position + new Vector3(3f, 0f, 0f));
                // The boss flag is set on the troll's ZDO after it has spawned and run two frames.
                // The next assert expects pt.loot.event to be set already.
                troll.m_nview.GetZDO().Set("pt.boss", true);
                Assert.True(troll.m_nview.GetZDO().GetBool("pt.loot.event"));
                // Both counters are static and grow across tests, so the asserts compare
                // differences from these baselines.
                int kills = PathOfValheimanPlugin.LootKills, grants = LootDrops.Grants;
                var hit = new HitData();
                // Blunt damage of 100 times the troll's maximum health kills it in one hit, and
                // the local player is set as the attacker.
                hit.m_damage.m_blunt = troll.GetMaxHealth() * 100f;
                hit.SetAttacker(Player.m_localPlayer);
                // Two frames let the death and the routed rolls be processed while console output
                // is captured. The capture serves as the failure message and for the "boss roll
                // endless:" check.
                string log = Mod.Printed(() => { troll.Damage(hit); Example.Program.Run(2); });
                // one base roll, times three for a boss
                Assert.True(PathOfValheimanPlugin.LootKills - kills >= 3, log);
                // Each counted kill roll must be matched by exactly one grant, so the two deltas
                // are equal.
                Assert.Equal(PathOfValheimanPlugin.LootKills - kills, LootDrops.Grants - grants);
                Assert.Contains("boss roll endless:", log);
            }
            finally
            {
                Object.Destroy(dungeon);
                // Pending is a static List<Vector2> of XZ points on EndlessReset. Entries within 5
                // units of the site are dropped so later tests don't meet this site.
                Traverse.Create(typeof(BrareVia.BrareViaPlugin).Assembly.GetType("BrareVia.EndlessReset")).Field("Pending").GetValue<List<Vector2>>()
                    .RemoveAll(p => (p - new Vector2(Site.x, Site.z)).magnitude < 5f);
                // The key is rebuilt from the day read at the start, so it matches the
                // registration even if the test ran long.
                Mod.Eternal("EndlessReset").Method("ClearKeyPublic", "endlessdungeon_" + day + "_31000_31000").GetValue();
                Mod.Eternal("EndlessReset").Field("_siteCacheAt").SetValue(-99f);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void ThorPaysMoreForRarePovGearWithAffixes()
        {
            Mod.Start();
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_maxStackSize = 1;
            // Each call asks GearOffer for the same base price of 100, so the results read
            // directly as multiples of the base.
            float Offer() => Mod.Eternal("PovMarket").Method("GearOffer", sword, 100f).GetValue<float>();
            // With no rarity and no affixes the offer is the base price unchanged.
            Assert.Equal(100f, Offer());
            sword.m_customData["pt.rarity"] = "2";
            // Rarity "2" raises 100 to 220, compared to two decimal places.
            Assert.Equal(220f, Offer(), 2);
            sword.m_customData["pt.affixes"] = "sharp";
            // Adding an affix takes 220 to 275, a further factor of 1.25 on top of the rarity.
            Assert.Equal(275f, Offer(), 2);
        }
    
        [Fact]
        public void PovRebuildsAnotherTradersWindowAsItOpensButNotThors()
        {
            Mod.Start();
            // Thor is made two units in front of the player. Haldor is an instance of the game's
            // own trader prefab, so the two windows can be compared.
            var thor = Mod.Eternal("ThorBody").Method("Make", Player.m_localPlayer.transform.position + Vector3.forward * 2f, true).GetValue<Component>();
            var haldor = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).GetComponent<Trader>();
            // Rebuilds is a static counter. Opening Thor must leave it unchanged, while Haldor's
            // window raises it by exactly one.
            int rebuilds = PassiveTree.Encounters.MerchantsUi.Rebuilds;
            try
            {
                Mod.Eternal("ThorMarket").Method("OpenAtThor", thor).GetValue();
                Example.Program.Run(2);
                Assert.True(StoreGui.IsVisible());
                Assert.Equal(rebuilds, PassiveTree.Encounters.MerchantsUi.Rebuilds);
                // The store is hidden and frames run so that Haldor's interaction opens a fresh
                // window.
                StoreGui.instance.Hide();
                Example.Program.Run(2);
                haldor.Interact(Player.m_localPlayer, false, false);
                Example.Program.Run(2);
                Assert.Equal(rebuilds + 1, PassiveTree.Encounters.MerchantsUi.Rebuilds);
            }
            finally
            {
                // Hidden again here so a failed assert doesn't leave the store open for later
                // tests.
                StoreGui.instance.Hide();
                Object.Destroy(haldor.gameObject);
                Object.Destroy(thor.gameObject);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void RarityKindsPickPovItemsByTheirRarity()
        {
            Mod.Start();
            var ring = new ItemDrop.ItemData();
            ring.m_customData["pt.rarity"] = "2";
            // Is finds the kind's index in the Kinds array and asks Matches with that index. A
            // name missing from the array gives index -1.
            bool Is(string kind) => Mod.Eternal("ItemKinds").Method("Matches", ring, System.Array.IndexOf(Mod.Eternal("ItemKinds").Field("Kinds").GetValue<string[]>(), kind)).GetValue<bool>();
            // The Kinds table is expected to hold 18 entries.
            Assert.Equal(18, Mod.Eternal("ItemKinds").Property("Count").GetValue<int>());
            Assert.True(Is("Rare"));
            Assert.False(Is("Magic"));
        }

        [Fact]
        public void PovMerchantsCountThePouchUnlessItsMagicPurseHoldsTheCoins()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // This adds 40 to the purse balance. The count below reads the bag and the balance
            // after that change.
            Mod.Eternal("CoinPurse").Method("AddToBalance", 40).GetValue();
            int bag = me.GetInventory().CountItems("$item_coins"), balance = Mod.Eternal("CoinPurse").Property("Balance").GetValue<int>();
            // With pt.purse unset, the merchants' coin count is the bag's coins plus the purse
            // balance.
            Assert.Equal(bag + balance, PassiveTree.Encounters.Merchants.Coins(me));
            Assert.True(Mod.Eternal("CoinPurse").Property("TakesCoins").GetValue<bool>());
            me.m_customData["pt.purse"] = "1";
            try
            {
                // Seventy frames pass before TakesCoins is read again. The same wait follows
                // cleanup so TakesCoins can return to true.
                Example.Program.Run(70);
                Assert.False(Mod.Eternal("CoinPurse").Property("TakesCoins").GetValue<bool>());
            }
            finally { me.m_customData.Remove("pt.purse"); Example.Program.Run(70); }
        }
    
        [Fact]
        public void OdinsPriceIsPaidFromThePovPurseCellBeforeTheBag()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            int had = bag.CountItems("$item_coins");
            // The bag is emptied of coins so that only the two stacks added below are present.
            bag.RemoveItem("$item_coins", had);
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            // a full stack loose in the bag, and thirty coins in the purse's cell
            int full = coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            ItemDrop.ItemData loose = bag.AddItem(coins, full);
            // Because loose is already full, the 30 coins form a second stack.
            ItemDrop.ItemData purse = bag.AddItem(coins, 30);
            purse.m_gridPos = new Vector2i(7, 3);
            // Registering a Purse cell at the stack's grid position (7, 3) makes that stack the
            // one sitting in the purse cell.
            Valheiman.Api.Equipment.Cells.Add(new Valheiman.Api.Cell { Id = "purse", Kind = "Purse", Pos = purse.m_gridPos });
            me.m_customData["pt.purse"] = "1";
            try
            {
                Example.Program.Run(70);
                // Paying "Coins:20" must take all 20 from the purse stack, leaving 30 - 20 = 10,
                // while the full loose stack stays untouched.
                Assert.True(Mod.Eternal("StoneSense").Method("TryPay", me, "Coins:20").GetValue<bool>());
                Assert.Equal(10, purse.m_stack);
                Assert.Equal(full, loose.m_stack);
            }
            finally
            {
                me.m_customData.Remove("pt.purse");
                Valheiman.Api.Equipment.Cells.Clear();
                // Every coin is removed and the original count is added back, which restores the
                // bag's total but not its stack layout.
                bag.RemoveItem("$item_coins", bag.CountItems("$item_coins"));
                if (had > 0) bag.AddItem(coins, had);
                Example.Program.Run(70);
            }
        }

        [Fact]
        public void VaultStoreAllKeepsWhatSitsInAPovEquipmentCell()
        {
            Mod.Start();
            Inventory bag = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData sword = bag.AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"), 1);
            sword.m_gridPos = new Vector2i(7, 3);
            // A Weapon cell is registered at the sword's grid position (7, 3).
            Valheiman.Api.Equipment.Cells.Add(new Valheiman.Api.Cell { Id = "weapon", Kind = "Weapon", Pos = sword.m_gridPos });
            InventoryGui.instance.Show(null);
            try
            {
                Example.Program.Run(10);
                // Single throws unless exactly one button has this name, so the inventory is shown
                // and ten frames run first.
                Button store = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "Btn_VaultStoreAll");
                Assert.Contains("kept 1 worn in equipment slots", Mod.Printed(() => { store.onClick.Invoke(); Example.Program.Run(30); }));
                // Assert.Same checks that the very same item object is still at (7, 3), not a
                // copy.
                Assert.Same(sword, bag.GetItemAt(7, 3));
            }
            finally
            {
                InventoryGui.instance.Hide();
                Valheiman.Api.Equipment.Cells.Clear();
                bag.RemoveItem(sword);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void PovGrantDropsAboveTheProgressionWindowAreRemovedAndOthersStay()
        {
            Mod.Start();
            // a Plains sword, made of black metal, beyond the first two biomes; a bronze sword of no known tier
            LootDrops.Items.AddRange(new[] { "SwordBlackmetal", "SwordBronze" });
            Vector3 stone = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 12f);
            // Dropped lists item drops within 3 units of a point 12 units ahead of the player on
            // z.
            List<ItemDrop> Dropped() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => (d.transform.position - stone).magnitude < 3f).ToList();
            try
            {
                // a Corrupted Stone defeated there sends its boss roll, which PoV grants
                string log = Mod.Printed(() => { BrareVia.PovBridge.SendStoneRolls(stone, "Eikthyr", 10, 1f); Example.Program.Run(3); });
                // The filter logs each removal by prefab name.
                Assert.Contains("LootFilter: removed a dropped SwordBlackmetal", log);
                // Only the bronze sword remains. Its name carries "(Clone)" because it was
                // instantiated from the prefab.
                Assert.Equal(new[] { "SwordBronze(Clone)" }, Dropped().Select(d => d.name).ToArray());
            }
            finally
            {
                LootDrops.Items.Clear();
                foreach (ItemDrop d in Dropped()) Object.Destroy(d.gameObject);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void PovAnvilCountsAndTakesDustFromNearbyChests()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            GameObject dust = ObjectDB.instance.GetItemPrefab("PT_AzuriteDust");
            // The anvil is 2 units from the player and the chest 4 units away, both inside the
            // range the anvil searches.
            Container anvil = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RunicAnvil"), me.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            Container chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), me.transform.position + new Vector3(4f, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            chest.GetInventory().AddItem(dust, 7);
            // That gives 7 dust in the chest and 2 in the bag, 9 in all.
            me.GetInventory().AddItem(dust, 2);
            try
            {
                Example.Program.Run(40);
                // 9 = 7 in the chest + 2 in the bag.
                Assert.Equal(9, PassiveTree.RunicCraft.Anvil.NearDust(me, "PT_AzuriteDust"));
                // Taking 5 returns the 5 taken. The bag drops from 2 to 0 and the chest from 7 to
                // 4, so the bag is emptied before the chest is drawn on.
                Assert.Equal(5, PassiveTree.RunicCraft.Anvil.TakeNearDust(me, "PT_AzuriteDust", 5));
                Assert.Equal(0, me.GetInventory().CountItems("$item_pt_azuritedust"));
                Assert.Equal(4, chest.GetInventory().CountItems("$item_pt_azuritedust"));
            }
            finally
            {
                // The bag's dust is removed up to 99. The chest's dust goes with the chest when it
                // is destroyed.
                me.GetInventory().RemoveItem("$item_pt_azuritedust", 99);
                Object.Destroy(anvil.gameObject);
                Object.Destroy(chest.gameObject);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void PovDustGoesIntoThePouchsPocketsAndTheAnvilFindsItThere()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            string[] dusts = { "PT_AzuriteDust", "PT_DivineAzuriteDust", "PT_CorruptedAzuriteDust" };
            // Three of each dust kind go into the bag before Store all.
            foreach (string dust in dusts) me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(dust), 3);
            InventoryGui.instance.Show(null);
            try
            {
                Example.Program.Run(10);
                Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "Btn_VaultStoreAll").onClick.Invoke();
                Example.Program.Run(30);
                foreach (string dust in dusts)
                {
                    // After Store all the bag holds none of this dust, yet the anvil still counts
                    // 3, which it finds in the pouch's pockets.
                    Assert.Equal(0, me.GetInventory().CountItems("$item_" + dust.ToLowerInvariant()));
                    Assert.Equal(3, PassiveTree.RunicCraft.Anvil.NearDust(me, dust));
                    // Asking for 5 returns only the 3 that exist.
                    Assert.Equal(3, PassiveTree.RunicCraft.Anvil.TakeNearDust(me, dust, 5));
                }
            }
            finally
            {
                InventoryGui.instance.Hide();
                // Up to 99 of each dust is removed from the bag.
                foreach (string dust in dusts) me.GetInventory().RemoveItem("$item_" + dust.ToLowerInvariant(), 99);
                Example.Program.Run(1);
            }
        }
    }
}
