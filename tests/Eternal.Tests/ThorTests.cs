/*
 * Tests Thor's mod types through reflection. T resolves a class in the BrareVia namespace by name,
 * Harmony's Traverse and AccessTools reach its private and static members, and Example.Program.Run
 * advances the game loop so per-frame logic runs between steps. Tests that need Thor himself spawn
 * his body beside the shared local player. Many classes are reached statically, so their fields
 * (currency index, store tab, query, amount mode) outlive a test and are set back in finally
 * blocks, along with hiding the store window, destroying the body and running one more frame.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Thor: his body and talk window, his market (selling to him), the currencies he takes, his quests and Thor as a boss.
    public class ThorTests : IDisposable
    {
        /// <summary>
        /// xUnit calls Dispose after each test on that test's own instance. Global keys are world
        /// state shared by every test, so clearing this one keeps a defeat recorded in one test
        /// from carrying into the next.
        /// </summary>
        public void Dispose() { ZoneSystem.instance.RemoveGlobalKey("eternal_thor_defeated"); }

        /// <summary>
        /// AccessTools.TypeByName returns null for a name it cannot find, so a renamed class shows
        /// up as a null type in the caller.
        /// </summary>
        static Type T(string name) { return AccessTools.TypeByName("BrareVia." + name); }

        /// <summary>
        /// Mod.Start runs before the reflective call to Make, so every test that spawns Thor goes
        /// through the same start.
        /// </summary>
        static Component Thor(Vector3 at)
        {
            Mod.Start();
            // Make is called with the position and true, and its result is asserted non-null so a
            // failed spawn stops the test here rather than at a later Traverse call on a null
            // body.
            var body = Traverse.Create(T("ThorBody")).Method("Make", at, true).GetValue<Component>();
            Assert.NotNull(body);
            return body;
        }

        [Fact]
        public void TalkOpensOnUseAndClosesWithEscapeOrWhenYouWalkAway()
        {
            Player me = Give.Me;
            Vector3 home = me.transform.position;
            Component thor = Thor(home + Vector3.forward * 2f);
            var talk = Traverse.Create(T("ThorTalk"));
            try
            {
                // Order matters: the held press must return false and leave the window shut, and
                // only the fresh press on the next call returns true and opens it.
                Assert.False(Traverse.Create(thor).Method("Interact", (Humanoid)me, true, false).GetValue<bool>());   // a held Use
                Assert.True(Traverse.Create(thor).Method("Interact", (Humanoid)me, false, false).GetValue<bool>());
                Assert.True(talk.Property("IsOpen").GetValue<bool>());
                // Escape stays down across two frames so the talk window's per-frame update sees
                // it, then is released so the key does not leak into later steps.
                UnityEngine.Input.SetKey(KeyCode.Escape, true);
                Example.Program.Run(2);
                UnityEngine.Input.SetKey(KeyCode.Escape, false);
                Assert.False(talk.Property("IsOpen").GetValue<bool>());
                Traverse.Create(thor).Method("Interact", (Humanoid)me, false, false).GetValue();
                Assert.True(talk.Property("IsOpen").GetValue<bool>());
                // Thor stands 2 units ahead of home, so moving 20 units back puts the player about
                // 22 units from him, and two frames let the distance check close the window.
                me.transform.position = home + Vector3.back * 20f;
                Example.Program.Run(2);
                Assert.False(talk.Property("IsOpen").GetValue<bool>());
                // His market opens the game's store window on his own trader.
                me.transform.position = home;
                Traverse.Create(T("ThorMarket")).Method("OpenAtThor", thor).GetValue();
                Assert.True(StoreGui.IsVisible());
                // IsThor is asked about the ThorTrader field itself, so this proves the store
                // opened on his trader and not on another.
                Assert.True(Traverse.Create(T("ThorMarket")).Method("IsThor", Traverse.Create(T("ThorMarket")).Field("ThorTrader").GetValue()).GetValue<bool>());
                StoreGui.instance.Hide();
            }
            finally
            {
                me.transform.position = home;
                UnityEngine.Object.Destroy(thor.gameObject);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void SellingToThorPaysIntoThePouchAndRefusesWhatHeWillNotBuy()
        {
            Player me = Give.Me;
            Component thor = Thor(me.transform.position + Vector3.forward * 2f);
            try
            {
                Traverse.Create(T("ThorMarket")).Method("OpenAtThor", thor).GetValue();
                // The trader is read after OpenAtThor has set the field; sell wraps
                // ThorMarket.Sell with that trader and returns the coins paid.
                var trader = Traverse.Create(T("ThorMarket")).Field("ThorTrader").GetValue<Trader>();
                Func<ItemDrop.ItemData, int, int> sell = (it, n) => Traverse.Create(T("ThorMarket")).Method("Sell", trader, it, n).GetValue<int>();

                // A valuable sells at its value, piece by piece, into the pouch.
                int rubies = me.GetInventory().CountItems("$item_ruby");
                ItemDrop.ItemData pieces = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 3);
                // Worked numbers: three rubies are added and two sold for 40, so 20 each. The
                // balance must rise by exactly 40, and the ruby count goes from the start plus 3
                // down to the start plus 1.
                int balance = Give.Balance;
                Assert.Equal(40, sell(pieces, 2));
                Assert.Equal(balance + 40, Give.Balance);
                Assert.Equal(rubies + 1, me.GetInventory().CountItems("$item_ruby"));
                // Nothing for a thing without worth; nothing for what you wear.
                ItemDrop.ItemData pebble = me.GetInventory().AddItem(Give.Item("Pebble"), 5);
                // A refused sale pays 0 and takes nothing, so all five pebbles are still counted
                // afterwards.
                Assert.Equal(0, sell(pebble, 5));
                Assert.Equal(5, me.GetInventory().CountItems("$item_pebble"));
                // A belt given as worn in the utility slot also pays 0, even though it is an item
                // the player holds.
                ItemDrop.ItemData worn = Give.Worn("BeltStrength", ItemDrop.ItemData.ItemType.Utility);
                Assert.Equal(0, sell(worn, 1));
                // The belt, the pebbles and the last ruby are taken back so the shared player's
                // inventory ends where it began.
                Give.Remove(worn);
                me.GetInventory().RemoveItem("$item_pebble", 5);
                me.GetInventory().RemoveItem("$item_ruby", 1);
            }
            finally { if (StoreGui.instance != null) StoreGui.instance.Hide(); UnityEngine.Object.Destroy(thor.gameObject); Example.Program.Run(1); }
        }

        [Fact]
        public void ACurrencyIsWorthItsPriceWithTheMarkupAndChargesRoundUp()
        {
            Mod.Start();
            // Traverse over the type itself reaches static members, so Index and Picked here are
            // state shared across tests.
            var cur = Traverse.Create(T("ThorCurrency"));
            // Haldor sells Thunderstone for 50 coins: plus the 300% markup.
            Assert.Equal(200f, cur.Method("Worth", "Thunderstone", false).GetValue<float>());
            // A fixed worth in the list is taken as it is, below a coin too.
            Give.Item("PT_AzuriteDust");
            // The listed 0.5 comes back as is, not rounded up to a whole coin.
            Assert.Equal(0.5f, cur.Method("Worth", "PT_AzuriteDust", true).GetValue<float>());
            // Paying in Thunderstone: 250 coins cost 2, never a shortcut; coins alone cost as they are.
            cur.Property("Index").SetValue(1);
            // Index 1 picks Thunderstone; the finally sets it back to 0 because the static index
            // would otherwise change prices in other tests.
            try
            {
                Assert.Equal("Thunderstone", cur.Property("Picked").GetValue<string>());
                // Worked: 250 coins at 200 per Thunderstone is 1.25, rounded up to 2.
                Assert.Equal(2, cur.Method("Convert", 250).GetValue<int>());
                object[] split = { 450, 0, 0 };
                // Split is invoked through AccessTools with an argument array so its two output
                // values come back in the array: 450 splits into 2 Thunderstone worth 400 and 50
                // coins left over.
                AccessTools.Method(T("ThorCurrency"), "Split").Invoke(null, split);
                Assert.Equal(2, split[1]);
                Assert.Equal(50, split[2]);
            }
            finally { cur.Property("Index").SetValue(0); }
            // With Index back at 0, coins convert one to one, so 250 stays 250.
            Assert.Equal(250, cur.Method("Convert", 250).GetValue<int>());
        }

        [Fact]
        public void ATrophyQuestIsTurnedInOnceForItsRewardAndFavour()
        {
            Player me = Give.Me;
            var q = Traverse.Create(T("ThorQuests"));
            // The quest is written straight into the player's saved data as pipe-separated fields.
            // As the asserts below bear out, the second field is the target, the third the count
            // asked (3) and the fifth the reward (50).
            me.m_customData["ed_thor_quests"] = "trophy|TrophyDeer|3|0|50|-1|Deer|0";
            // Favour is cleared so one turn-in reads back as exactly 1, and deer trophies are
            // removed so the counts below start from zero.
            me.m_customData.Remove("ed_thor_favor");
            me.GetInventory().RemoveItem("$item_trophydeer", 100);
            IList list = q.Method("Current").GetValue<IList>();
            Assert.Equal("TrophyDeer", Traverse.Create(list[0]).Field("Target").GetValue<string>());
            // Not yet: nothing taken, nothing paid.
            int balance = Give.Balance;
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyDeer"), 2);
            // With 2 of the 3 trophies, TurnIn leaves both the balance and the trophies as they
            // were.
            q.Method("TurnIn", 0).GetValue();
            Assert.Equal(balance, Give.Balance);
            Assert.Equal(2, me.GetInventory().CountItems("$item_trophydeer"));
            // Brought: the trophies go, the reward comes, favour +1, and only once.
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyDeer"), 2);
            // Now 4 are held: 3 are taken, leaving 1, and the 50 reward is paid.
            q.Method("TurnIn", 0).GetValue();
            Assert.Equal(balance + 50, Give.Balance);
            Assert.Equal(1, me.GetInventory().CountItems("$item_trophydeer"));
            Assert.Equal(1, q.Property("Favor").GetValue<int>());
            // A second TurnIn on the same quest pays nothing more, so the balance still reads plus
            // 50.
            q.Method("TurnIn", 0).GetValue();
            Assert.Equal(balance + 50, Give.Balance);
            // A hand-broken entry is dropped, not read.
            me.m_customData["ed_thor_quests"] = "trophy|TrophyDeer|3";
            // Load skips the three-field entry, so no loaded quest targets TrophyDeer.
            Assert.DoesNotContain(q.Method("Load").GetValue<IList>().Cast<object>(), x => Traverse.Create(x).Field("Target").GetValue<string>() == "TrophyDeer");
            me.GetInventory().RemoveItem("$item_trophydeer", 100);
        }

        [Fact]
        public void ThorAsABossIsStrongerAndHisFallIsRemembered()
        {
            // Fader's body is spawned 10 units ahead and its base health kept before Prepare turns
            // it into Thor.
            Character c = Rest.Spawn("Fader", Give.Me.transform.position + Vector3.forward * 10f);
            float health = c.GetMaxHealth();
            Traverse.Create(T("ThorBoss")).Method("Prepare", c.gameObject).GetValue();
            Assert.Equal("Thor, the Thunder-God", c.m_name);
            // Worked: a base of 100 would become 600 at six stars and 1800 after tripling; the
            // compare allows one decimal place.
            Assert.Equal(health * 6f * 3f, c.GetMaxHealth(), 1);   // six stars, then three times that
            Assert.Equal(6, c.GetLevel());
            // Defeated is read before any death so the later true is a change this test caused.
            Assert.False(Traverse.Create(T("ThorBoss")).Method("Defeated").GetValue<bool>());
            // Another creature's death is not his.
            Character t = Rest.Spawn("Troll", Give.Me.transform.position + Vector3.back * 10f);
            // The troll at 1 health dies to 10 blunt, and Defeated must stay false for it.
            t.SetHealth(1f);
            t.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f } });
            Assert.False(Traverse.Create(T("ThorBoss")).Method("Defeated").GetValue<bool>());
            // 1e6 blunt is far above his multiplied health, so this one hit kills him.
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1e6f } });
            Assert.True(Traverse.Create(T("ThorBoss")).Method("Defeated").GetValue<bool>());
            // Fader's body, but Fader has not fallen: the world gets no key of his.
            Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_fader"));
            // Both spawn points are cleared so the dead bodies do not stay in the shared world.
            Rest.ClearDeaths(Give.Me.transform.position + Vector3.forward * 10f);
            Rest.ClearDeaths(Give.Me.transform.position + Vector3.back * 10f);
        }

        [Fact]
        public void TheSellTabListsWhatHePaysForFromTheBagGroupedAndKeepsTheHotbarOut()
        {
            Player me = Give.Me;
            var tabs = Traverse.Create(T("ThorStoreTabs"));
            GameObject ruby = ObjectDB.instance.GetItemPrefab("Ruby");
            // Each call clones the ruby prefab's item data as a pile of 2 and adds it straight
            // into the item list, so the test chooses its exact grid spot.
            Func<int, int, ItemDrop.ItemData> at = (x, y) =>
            {
                var it = ruby.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_stack = 2; it.m_dropPrefab = ruby; it.m_gridPos = new Vector2i(x, y);
                me.GetInventory().GetAllItems().Add(it);
                return it;
            };
            // The pile at row 0 is on the hotbar, and the piles in rows 2 and 3 are in the bag, 4
            // rubies in total.
            ItemDrop.ItemData hot = at(7, 0), a = at(6, 2), b = at(7, 3);
            ItemDrop.ItemData pebble = me.GetInventory().AddItem(Give.Item("Pebble"), 4);
            // The pebbles are moved into the bag as well, so only their lack of worth keeps them
            // off the list.
            pebble.m_gridPos = new Vector2i(5, 3);
            try
            {
                tabs.Field("Source").SetValue(0);
                var rows = tabs.Method("Sellable").GetValue<System.Collections.Generic.List<ItemDrop.ItemData>>();
                // The two piles in the bag make one row; the hotbar's pile and the worthless pebbles are not offered.
                Assert.Single(rows, r => r.m_shared.m_name == "$item_ruby");
                Assert.DoesNotContain(rows, r => ReferenceEquals(r, hot) || r.m_shared.m_name == "$item_pebble");
                // How many a click sells: all, half, ten, one; shift always one.
                foreach (var (mode, total, shift, want) in new[] { (0, 7, false, 7), (1, 7, false, 3), (1, 1, false, 1), (2, 4, false, 4), (2, 40, false, 10), (3, 9, false, 1), (0, 9, true, 1) })
                {
                    tabs.Field("AmountMode").SetValue(mode);
                    Assert.Equal(want, tabs.Method("AmountFor", total, shift).GetValue<int>());
                }
            }
            finally
            {
                // AmountMode is static, so it goes back to 0; all four piles are removed from the
                // list directly, including the pebbles added through AddItem.
                tabs.Field("AmountMode").SetValue(0);
                foreach (var it in new[] { hot, a, b, pebble }) me.GetInventory().GetAllItems().Remove(it);
            }
        }

        [Fact]
        public void ARowPickedOnTheSellTabStaysPickedWhenTheSearchIsCleared()
        {
            Player me = Give.Me;
            Component thor = Thor(me.transform.position + Vector3.forward * 2f);
            var tabs = Traverse.Create(T("ThorStoreTabs"));
            Func<string, int, ItemDrop.ItemData> own = (prefab, y) =>
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
                // custom data keeps each pile its own row
                it.m_dropPrefab = go; it.m_gridPos = new Vector2i(0, y); it.m_customData["eternal_test"] = prefab;
                me.GetInventory().GetAllItems().Add(it);
                return it;
            };
            // Amber sits in row 2 and ruby in row 3, so without a filter amber lists first.
            ItemDrop.ItemData amber = own("Amber", 2), ruby = own("Ruby", 3);
            try
            {
                Traverse.Create(T("ThorMarket")).Method("OpenAtThor", thor).GetValue();
                tabs.Field("Source").SetValue(0);
                // Tab 1 is the sell tab. The query narrows the list to ruby, and Refill rebuilds
                // the rows, so Pick 0 must land on the ruby pile.
                tabs.Method("SetTab", 1).GetValue();
                tabs.Field("Query").SetValue("ruby");
                Traverse.Create(T("ThorMarket")).Method("Refill").GetValue();
                tabs.Method("Pick", 0).GetValue();
                Assert.Same(ruby, tabs.Field("_sel").GetValue());
                // Clearing the query and refilling brings amber back ahead of ruby, yet _sel must
                // still be the same ruby instance, not whatever now sits in row 0.
                tabs.Field("Query").SetValue("");
                Traverse.Create(T("ThorMarket")).Method("Refill").GetValue();
                Assert.Same(ruby, tabs.Field("_sel").GetValue());
            }
            finally
            {
                // Query and tab are static, so both are reset for later tests.
                tabs.Field("Query").SetValue("");
                tabs.Method("SetTab", 0).GetValue();
                if (StoreGui.instance != null) StoreGui.instance.Hide();
                UnityEngine.Object.Destroy(thor.gameObject);
                foreach (var it in new[] { amber, ruby }) me.GetInventory().GetAllItems().Remove(it);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void HisMarketSellsAGoodForItsPriceAndCountsTheLotSold()
        {
            Player me = Give.Me;
            Component thor = Thor(me.transform.position + Vector3.forward * 2f);
            StoreGui store = StoreGui.instance;
            // Wood is counted first so cleanup removes only what this test bought.
            int wood = me.GetInventory().CountItems("$item_wood");
            // text finds a named child of a store row and reads its UI text.
            Func<GameObject, string, string> text = (row, part) => row.transform.Find(part).GetComponent<UnityEngine.UI.Text>().text;
            try
            {
                // 1000 coins makes sure the purchase can be afforded.
                Give.Coins(1000);
                // His Trade button opens the store window with a row for each of his goods.
                Traverse.Create(thor).Method("Interact", (Humanoid)me, false, false).GetValue();
                // The talk window is found by its object name, and the first button whose label
                // contains Trade is clicked.
                GameObject.Find("EternalThorTalk").GetComponentsInChildren<UnityEngine.UI.Button>()
                    .First(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text.Contains("Trade")).onClick.Invoke();
                Example.Program.Run(2);
                var trader = Traverse.Create(T("ThorMarket")).Field("ThorTrader").GetValue<Trader>();
                // sold reads his count of Wood lots sold, or 0 when Wood has no entry yet.
                Func<int> sold = () => Traverse.Create(T("ThorMarket")).Method("Sold", trader).GetValue<System.Collections.Generic.Dictionary<string, int>>().TryGetValue("Wood", out int n) ? n : 0;
                int lots = sold();
                // The wood row must be unique; its name ends in the lot size, so "$item_wood x10"
                // would parse to a lot of 10, and the price child gives the cost.
                GameObject row = Traverse.Create(store).Field("m_itemList").GetValue<System.Collections.Generic.List<GameObject>>()
                    .Single(r => text(r, "name").StartsWith("$item_wood x"));
                int lot = int.Parse(text(row, "name").Substring("$item_wood x".Length)), price = int.Parse(text(row, "price"));
                int coins = Traverse.Create(store).Method("GetPlayerCoins").GetValue<int>();
                // The row picked and Buy pressed: his lot for its price.
                row.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Example.Program.Run(1);
                Assert.True(store.m_buyButton.interactable);
                store.m_buyButton.onClick.Invoke();
                Assert.Equal(wood + lot, me.GetInventory().CountItems("$item_wood"));
                Assert.Equal(coins - price, Traverse.Create(store).Method("GetPlayerCoins").GetValue<int>());
                Assert.Equal(lots + 1, sold());
            }
            finally
            {
                // Only the wood above the starting count is removed, leaving whatever the player
                // had before.
                me.GetInventory().RemoveItem("$item_wood", me.GetInventory().CountItems("$item_wood") - wood);
                store.Hide();
                UnityEngine.Object.Destroy(thor.gameObject);
                Example.Program.Run(1);
            }
        }
    }
}
