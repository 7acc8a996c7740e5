/*
 * These tests cover Eternal's skill tree beside PoV's settings and player data. WithPov sets one
 * of PoV's config entries for the body of a test, and WithData sets the player's custom data keys;
 * each restores the old state in finally. Tests then read Eternal's members by reflection and
 * check UI objects found by name after running frames.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PassiveTree;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PathOfValheiman.Tests
{
    // Eternal's skill tree beside Path of Valheiman's: PoV's tree power, maximum level and level, its tree
    // paid from Eternal's purse, its taken nodes read for tooltips, the XP bar's and the sheet's PoV rows, the
    // ETERNAL button on PoV's bar, and the bar's settings popup brought in front of the inventory.
    public class TreeTests
    {
        /// <summary>
        /// A config entry of PoV's plugin is looked up by section and key through its config file's
        /// indexer.
        /// </summary>
        static ConfigEntryBase Pov(string section, string key) =>
            Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.Config[new ConfigDefinition(section, key)];

        internal static void WithPov(string section, string key, object value, System.Action test)
        {
            Mod.Start();
            ConfigEntryBase entry = Pov(section, key);
            // The boxed value is restored in finally and 70 frames run afterwards, so later tests
            // see PoV's own setting again.
            object old = entry.BoxedValue;
            entry.BoxedValue = value;
            try { test(); } finally { entry.BoxedValue = old; Example.Program.Run(70); }
        }

        static void WithData(System.Action test, params (string, string)[] data)
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // A snapshot of the custom data is taken. The finally block clears everything and
            // copies it back, so keys added by the test body are removed too.
            var saved = me.m_customData.ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var (k, v) in data) me.m_customData[k] = v;
            try { test(); }
            finally
            {
                me.m_customData.Clear();
                foreach (var kv in saved) me.m_customData[kv.Key] = kv.Value;
            }
        }

        [Fact]
        public void PovTreePowerScalesTheSkillTreePerks()
        {
            WithData(() =>
            {
                // Sum adds Total over every PerkStat value, so a uniform scale shows as the same
                // factor on the sum.
                var stats = System.Enum.GetValues(Mod.Type("PerkStat")).Cast<object>().ToArray();
                float Sum() => stats.Sum(s => Mod.Eternal("BranchPerks").Method("Total", s).GetValue<float>());
                Example.Program.Run(70);
                float plain = Sum();
                // The taken nodes must give a positive sum, or doubling it could not be seen.
                Assert.True(plain > 0f);
                WithPov("Passive tree", "Tree power", 2f, () =>
                {
                    Example.Program.Run(70);
                    // A Tree power of 2 must double the summed totals, compared to three decimal
                    // places.
                    Assert.Equal(plain * 2f, Sum(), 3);
                });
            }, ("eternal_skilltree_nodes", "0_b00,0_b01,0_b10,1_b00,1_b10,2_b00,2_b10"));
        }

        [Fact]
        public void PovMaximumLevelGatesEternalExperience()
        {
            WithPov("Passive tree", "Maximum level", 30, () =>
            {
                // The gate level follows PoV's Maximum level. Level 29 leaves experience closed
                // and level 30 opens it, so the gate includes the maximum itself.
                Assert.Equal(30, Mod.Eternal("EternalSkillTree").Method("PovGateLevel").GetValue<int>());
                WithData(() => Assert.False(Mod.Eternal("EternalSkillTree").Method("ExpOpen").GetValue<bool>()), ("pt.level", "29"));
                WithData(() => Assert.True(Mod.Eternal("EternalSkillTree").Method("ExpOpen").GetValue<bool>()), ("pt.level", "30"));
            });
        }

        [Fact]
        public void PovSkillFreezeTurnsOffEternalVanillaSkillWork()
        {
            // With PoV's default setting the freeze is off.
            Assert.False(Mod.Eternal("EternalSkillTree").Method("PovVanillaSkillsDisabled").GetValue<bool>());
            WithPov("Passive tree", "Freeze vanilla skills", true,
                () => Assert.True(Mod.Eternal("EternalSkillTree").Method("PovVanillaSkillsDisabled").GetValue<bool>()));
        }

        [Fact]
        public void PovTreePaymentTakesWhatTheBagLacksFromThePurse()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            int inBag = bag.CountItems("$item_coins");
            Mod.Eternal("CoinPurse").Method("AddToBalance", 100).GetValue();
            int balance = Mod.Eternal("CoinPurse").Property("Balance").GetValue<int>();
            // Have counts the bag's coins plus the purse balance.
            var tree = new Progress(me);
            Assert.Equal(inBag + balance, tree.Have("$item_coins"));
            // Paying the bag's coins plus 30 succeeds. Afterwards the bag holds inBag + 30 and the
            // purse has 30 less, so the shortfall came from the purse into the bag.
            Assert.True(tree.CanPay(inBag + 30));
            Assert.Equal(inBag + 30, bag.CountItems("$item_coins"));
            Assert.Equal(balance - 30, Mod.Eternal("CoinPurse").Property("Balance").GetValue<int>());
            // A Progress without a player can't pay even one coin.
            Assert.False(new Progress(null).CanPay(1));
        }

        [Fact]
        public void TakenPovNodesAreReadForTooltipsAndCounts()
        {
            WithData(() =>
            {
                // _tried is reset so the next call looks up PoV's tree again. The frames that
                // follow let the snapshot be taken.
                Mod.Eternal("PovTreeLookup").Field("_tried").SetValue(false);
                Mod.Eternal("PovTreeLookup").Method("TakenNodeWith", new[] { typeof(string[]) }, new object[] { new[] { "nothing" } }).GetValue();
                Example.Program.Run(5);
                // pt.tree holds two entries separated by ';', each with four '|' fields, so the
                // snapshot counts 2 nodes.
                Assert.Equal("PoV tree snapshot 2 nodes", Mod.Eternal("PovTreeLookup").Method("Census").GetValue<string>());
                // "Gear.Max_Health" matches only the Big Heart node, whose third field is
                // gear.max-health.
                Assert.Equal(1, Mod.Eternal("PovTreeLookup").Method("CountAllocatedNodesForStat", "Gear.Max_Health").GetValue<int>());
                // The lower-case "iron hide" matches the Iron Hide node's name.
                Assert.True(Mod.Eternal("PovTreeLookup").Method("TakenNodeWith", new[] { typeof(string[]) }, new object[] { new[] { "iron hide" } }).GetValue<bool>());
            }, ("pt.tree", "Warrior|Iron Hide|armour.local-armour|+10 armour;Warrior|Big Heart|gear.max-health|+20 maximum health"));
        }

        [Fact]
        public void XpBarAndCharacterSheetShowThePovRow()
        {
            WithData(() =>
            {
                Example.Program.Run(40);
                // The row text is built from pt.level, pt.xp and pt.xpnext: level 12, 40 of 100.
                Assert.Contains(Object.FindObjectsByType<Text>(FindObjectsSortMode.None), t => t.text == "PoV 12   40 / 100");
                // Collect is a non-public static method, so it is invoked directly with an empty
                // sheet input.
                object sheet = Mod.Type("SheetData").GetMethod("Collect", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .Invoke(null, new object[] { Player.m_localPlayer, "Sheet", new string[0], new int[0], new int[0], 0, 0, new System.Collections.Generic.List<string>() });
                Assert.Equal("Level 12", HarmonyLib.Traverse.Create(sheet).Field("PovLevel").GetValue<string>());
                // "Points 3" comes from pt.free. The following "Spent 9" comes from pt.spent.
                Assert.Equal("XP 40 / 100   Points 3", HarmonyLib.Traverse.Create(sheet).Field("PovSub").GetValue<string>());
                Assert.StartsWith("Spent 9   Normal   Gates", HarmonyLib.Traverse.Create(sheet).Field("Meta").GetValue<string>());
            }, ("pt.level", "12"), ("pt.xp", "40"), ("pt.xpnext", "100"), ("pt.free", "3"), ("pt.spent", "9"));
        }

        [Fact]
        public void PovBarGetsAnEternalButtonThatOpensEternalsTree()
        {
            Mod.Start();
            Example.Program.Run(60);
            // The ETERNAL button is found by name and must sit directly under PoV's TopBar.
            Button eternal = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "EternalPovButton");
            Assert.Equal("ETERNAL", eternal.GetComponentInChildren<Text>().text);
            Assert.Equal("TopBar", eternal.transform.parent.name);
            eternal.onClick.Invoke();
            try { Assert.True(Mod.Eternal("EternalSkillTree").Property("IsOpen").GetValue<bool>()); }
            finally
            {
                // Holding K for two frames, then releasing it, closes the tree. The closed state
                // is checked after the finally block.
                Input.SetKey(KeyCode.K, true);
                Example.Program.Run(2);
                Input.SetKey(KeyCode.K, false);
                Example.Program.Run(2);
            }
            Assert.False(Mod.Eternal("EternalSkillTree").Property("IsOpen").GetValue<bool>());
        }
    
        [Fact]
        public void OpenPovTreeTakesRefundCoinsTheBagLacksFromThePouch()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            // The bag starts with no coins, and the purse gains 50.
            bag.RemoveItem("$item_coins", bag.CountItems("$item_coins"));
            Mod.Eternal("CoinPurse").Method("AddToBalance", 50).GetValue();
            Button povTree = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "SkillTreeButton");
            Example.Program.Run(70);
            // Before PoV's tree is opened the bag stays empty.
            Assert.Equal(0, bag.CountItems("$item_coins"));
            povTree.onClick.Invoke();
            try
            {
                Example.Program.Run(70);
                // Opening PoV's tree puts 10 coins into the bag, taken from the purse. A second
                // click in finally closes it.
                Assert.Equal(10, bag.CountItems("$item_coins"));
            }
            finally { povTree.onClick.Invoke(); }
        }

        [Fact]
        public void PovSettingsPopupOpenedByAClickIsBroughtToTheFront()
        {
            Mod.Start();
            Button settings = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "SettingsButton");
            InventoryGui.instance.Show(null);
            try
            {
                // the player's click on the bar's Settings button
                Input.SetKey(KeyCode.Mouse0, true);
                // The click happens while the left mouse button is held, as it would be for a real
                // click.
                settings.onClick.Invoke();
                Example.Program.Run(30);
                // The popup is a child named SettingsPopup. Its Canvas must override sorting at
                // order 30 to draw in front of the inventory.
                Canvas front = settings.transform.Find("SettingsPopup").GetComponent<Canvas>();
                Assert.True(front.overrideSorting);
                Assert.Equal(30, front.sortingOrder);
            }
            finally
            {
                // The mouse is released and Settings clicked again to close the popup before the
                // inventory is hidden.
                Input.SetKey(KeyCode.Mouse0, false);
                settings.onClick.Invoke();
                InventoryGui.instance.Hide();
                Example.Program.Run(1);
            }
        }
    }
}
