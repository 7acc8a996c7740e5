/*
 * Exercises Angelic items through the mod's console command, reflective calls into its internal
 * types, and the game loop stepped by Example.Program.Run. The tests share the local player's
 * inventory and the game world, so most of them remove what they spawned in a finally block.
 * Settings are changed only inside Inside.Setting scopes, which put the old value back on
 * disposal. Inside finds the mod's types in the assembly of BrareVia.BrareViaPlugin, calls static
 * methods by name and argument count, and reads static fields or properties. Its Config getter
 * calls Mod.Start first, so a setting change always has the plugin's config to write to.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Angelic items: marking (stone, tier, affixes), the audit, tiers, glow on a dropped item, the upgrade gate.
    public class AngelicTests
    {
        /// <summary>
        /// Spawns an Angelic copy of the prefab through the console command and fails the test
        /// unless the reply says it spawned. It then returns the last inventory item made from that
        /// prefab, taken to be the one just added; Last throws if there is none.
        /// </summary>
        static ItemDrop.ItemData Spawned(string prefab)
        {
            string said = Mod.Typed("eternal_angelic spawn " + prefab);
            Assert.Contains("Spawned Angelic", said);
            return Player.m_localPlayer.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Checks the marks a spawn leaves in the item's custom data: the Angelic flag, the
        /// intrinsic stone, one of the three tier names and the celestial_might affix. The audit
        /// must then count exactly one passing item, so no other Angelic item may be in the
        /// inventory at that moment.
        /// </summary>
        [Fact]
        public void SpawnedSwordCarriesStoneTierAndAffixAndPassesTheAudit()
        {
            ItemDrop.ItemData sword = Spawned("SwordBronze");
            try
            {
                Assert.Equal("1", sword.m_customData["eternal_angelic_item"]);
                Assert.Equal("ANGELIC_INTRINSIC", sword.m_customData["eternal_thrudrstone"]);
                Assert.Contains(sword.m_customData["eternal_angelic_rarity_tier"], new[] { "ordinary", "rare", "legendary" });
                Assert.Equal("celestial_might", sword.m_customData["eternal_angelic_affix_id"]);
                string audit = Mod.Typed("eternal_angelic audititems");
                Assert.Contains("Audit result: 1 passed, 0 need review", audit);
            }
            finally { Player.m_localPlayer.GetInventory().RemoveItem(sword); }
        }

        /// <summary>
        /// Reads the slash damage of one sword with its affix rolled at 0 and then at 10, so their
        /// ratio isolates the affix. With a synergy multiplier s, the ratio must be 1 + 0.1·s, for
        /// example 1.1 when s is 1 and 1.2 when s is 2. The ratio is compared to three decimals.
        /// </summary>
        [Fact]
        public void CelestialMightRaisesTheWeaponsDamageByItsPercent()
        {
            ItemDrop.ItemData sword = Spawned("SwordBronze");
            try
            {
                // the same sword with one roll of 0 %, then 10 % (without its stone, whose powers other tests may have woken)
                sword.m_customData.Remove("eternal_thrudrstone");
                // Dropping the extra affix slots leaves only the first affix able to act on
                // damage.
                foreach (string slot in new[] { "_2", "_3", "_4" }) sword.m_customData.Remove("eternal_angelic_affix_id" + slot);
                sword.m_customData["eternal_angelic_affix_value"] = "0.0";
                // The baseline is taken with the affix at 0, so every other source of damage
                // cancels out of the ratio.
                float without = sword.GetDamage().m_slash;
                sword.m_customData["eternal_angelic_affix_value"] = "10.0";
                // The multiplier is computed by the mod for the WeaponDamage family on this very
                // sword, so the test does not fix its value.
                object family = Enum.Parse(Inside.Type("BrareVia.AngelicAffixFamily"), "WeaponDamage");
                float synergy = (float)Inside.Call("BrareVia.AngelicSkillSynergy", "Multiplier", sword, family);
                Assert.Equal(1f + 0.1f * synergy, sword.GetDamage().m_slash / without, 3);
                // With weapon affixes switched off, the roll of 10 must no longer change the
                // damage. The setting reverts when the using block ends.
                using (Inside.Setting("Angelic", "WeaponAffixesEnabled", false))
                    Assert.Equal(without, sword.GetDamage().m_slash, 3);
            }
            finally { Player.m_localPlayer.GetInventory().RemoveItem(sword); }
        }

        /// <summary>
        /// Each malformed or unmatched command must answer with its own message. The last assert
        /// checks that no inventory item carries the Angelic flag afterwards, which also needs the
        /// inventory to hold none beforehand.
        /// </summary>
        [Fact]
        public void CommandRefusesWhatItCannotMark()
        {
            Mod.Start();
            Assert.Contains("No supported equipment exactly matched 'Wood'", Mod.Typed("eternal_angelic spawn Wood"));
            Assert.Contains("Usage: eternal_angelic mark", Mod.Typed("eternal_angelic mark"));
            Assert.Contains("No inventory item matched 'nothinglikeit'", Mod.Typed("eternal_angelic mark nothinglikeit"));
            Assert.Contains("cannot be marked Angelic", Mod.Typed("eternal_angelic mark coins"));
            Assert.Contains("Unknown action", Mod.Typed("eternal_angelic juggle"));
            Assert.Equal(0, Player.m_localPlayer.GetInventory().GetAllItems().Count(i => i.m_customData.ContainsKey("eternal_angelic_item")));
        }

        /// <summary>
        /// A 100 % mythic chance must give the tier named legendary, with an affix multiplier of
        /// 1.5. Zero mythic and exalted chances give ordinary, with a multiplier of 1. ForceTier
        /// shows the mapping of names: Exalted reads back as rare and an unknown name as ordinary.
        /// </summary>
        [Fact]
        public void TierChancesDecideTheRollAndTheAffixPower()
        {
            Mod.Start();
            using (Inside.Setting("Angelic", "MythicChancePercent", 100f))
            {
                // Inside.Item makes an item that sits in no inventory, so this test has nothing to
                // clean up.
                var item = Inside.Item("SwordBronze");
                Inside.Call("BrareVia.AngelicRarity", "Roll", item);
                Assert.Equal("legendary", Inside.Call("BrareVia.AngelicRarity", "GetTier", item));
                Assert.Equal(1.5f, (float)Inside.Call("BrareVia.AngelicRarity", "Multiplier", item));
                // a stored tier is never rolled again
                using (Inside.Setting("Angelic", "MythicChancePercent", 0f))
                using (Inside.Setting("Angelic", "ExaltedChancePercent", 0f))
                    Inside.Call("BrareVia.AngelicRarity", "Roll", item);
                Assert.Equal("legendary", Inside.Call("BrareVia.AngelicRarity", "GetTier", item));
            }
            using (Inside.Setting("Angelic", "MythicChancePercent", 0f))
            using (Inside.Setting("Angelic", "ExaltedChancePercent", 0f))
            {
                var plain = Inside.Item("SwordBronze");
                Inside.Call("BrareVia.AngelicRarity", "Roll", plain);
                Assert.Equal("ordinary", Inside.Call("BrareVia.AngelicRarity", "GetTier", plain));
                Assert.Equal(1f, (float)Inside.Call("BrareVia.AngelicRarity", "Multiplier", plain));
                // legacy names read as today's tiers; an unknown one as ordinary
                Inside.Call("BrareVia.AngelicRarity", "ForceTier", plain, "Exalted");
                Assert.Equal("rare", Inside.Call("BrareVia.AngelicRarity", "GetTier", plain));
                Inside.Call("BrareVia.AngelicRarity", "ForceTier", plain, "shiny");
                Assert.Equal("ordinary", Inside.Call("BrareVia.AngelicRarity", "GetTier", plain));
            }
        }

        /// <summary>
        /// Drops a helmet through the command and picks the last ItemDrop with the Angelic flag. It
        /// runs 240 frames so the glow child can appear, then requires its Light colour to equal
        /// the mod's own RarityColor for that item. This checks the wiring rather than a fixed
        /// colour.
        /// </summary>
        [Fact]
        public void DroppedAngelicItemGlowsInItsTierColour()
        {
            Mod.Start();
            Assert.Contains("Dropped Angelic", Mod.Typed("eternal_angelic drop HelmetBronze"));
            ItemDrop drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Last(d => d.m_itemData.m_customData.ContainsKey("eternal_angelic_item"));
            try
            {
                Example.Program.Run(240);
                Transform glow = drop.transform.Find("Eternal_Angelic_ItemGlow");
                Assert.NotNull(glow);
                Color expected = (Color)Inside.Call("BrareVia.AngelicGlow", "RarityColor", drop.m_itemData);
                Assert.Equal(expected, glow.GetComponent<Light>().color);
            }
            finally { UnityEngine.Object.Destroy(drop.gameObject); }
        }

        /// <summary>
        /// Upgrades an Angelic sword at a forge and then requires the inventory to refuse to remove
        /// it, while a plain sword is still removed normally. After 300 more frames the same
        /// removal must succeed.
        /// </summary>
        [Fact]
        public void RefiningAnAngelicItemCannotTakeItOutOfTheInventory()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData sword = Spawned("SwordBronze");
            Inventory bag = me.GetInventory();
            // The counts are taken before the test adds the upgrade materials. If the upgrade
            // spends exactly the 16 bronze and 4 wood added, the counts end where they began; any
            // other cost breaks the equality.
            int bronze = bag.CountItems("$item_bronze"), wood = bag.CountItems("$item_wood");
            // A forge is instantiated two units to the player's left and destroyed in the finally
            // block.
            var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), me.transform.position + Vector3.left * 2f, Quaternion.identity).GetComponent<CraftingStation>();
            try
            {
                // at its vanilla top of 4, the extra quality takes it to 5 at the forge: 4 x 4 bronze and 4 x 1 wood
                sword.m_quality = 4;
                bag.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 16);
                bag.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 4);
                Assert.True(forge.Interact(me, false, false));
                // Switches the crafting window to its upgrade tab and lets two frames pass before
                // the recipe is chosen.
                gui.m_tabUpgrade.onClick.Invoke();
                Example.Program.Run(2);
                // The recipe is picked by its shown name: the localized item name followed by the
                // target quality, here 5.
                Rest.Craft(Localization.instance.Localize(sword.m_shared.m_name) + " 5");
                Example.Program.Run(90);
                Assert.Equal(5, sword.m_quality);
                Assert.Equal(bronze, bag.CountItems("$item_bronze"));
                Assert.Equal(wood, bag.CountItems("$item_wood"));
                // Right after the upgrade, RemoveItem returns false and the sword is still in the
                // bag.
                Assert.False(bag.RemoveItem(sword));
                Assert.Contains(sword, bag.GetAllItems());
                // a plain item is removed as usual
                ItemDrop.ItemData plain = bag.AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"), 1);
                Assert.True(bag.RemoveItem(plain));
            }
            finally
            {
                gui.m_tabCraft.onClick.Invoke();
                gui.Hide();
                UnityEngine.Object.Destroy(forge.gameObject);
                // the guard lapses after four seconds
                Example.Program.Run(300);
                // Removing the sword here both checks that the guard has lapsed and takes the
                // sword out of the shared inventory.
                Assert.True(bag.RemoveItem(sword));
            }
        }

        /// <summary>
        /// Tries to upgrade a blackmetal sword at an ordinary forge. The upgrade must be refused:
        /// quality stays 1, the black metal count is unchanged and the HUD's last message names the
        /// Black Forge.
        /// </summary>
        [Fact]
        public void PlainsAngelicGearIsNotUpgradedAtAnOrdinaryForge()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData sword = Spawned("SwordBlackmetal");
            Inventory bag = me.GetInventory();
            var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), me.transform.position + Vector3.left * 2f, Quaternion.identity).GetComponent<CraftingStation>();
            // quality 2 takes 10 black metal and a wood
            bag.AddItem(ObjectDB.instance.GetItemPrefab("BlackMetal"), 10);
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            // Counted after the materials are added, so an unchanged count means nothing was
            // spent.
            int metal = bag.CountItems("$item_blackmetal");
            try
            {
                Assert.True(forge.Interact(me, false, false));
                gui.m_tabUpgrade.onClick.Invoke();
                Example.Program.Run(2);
                Rest.Craft(Localization.instance.Localize(sword.m_shared.m_name) + " 2");
                Example.Program.Run(90);
                Assert.Equal(1, sword.m_quality);
                Assert.Equal(metal, bag.CountItems("$item_blackmetal"));
                Assert.Equal("Plains-tier and higher Angelic gear must be upgraded at a Black Forge.", MessageHud.instance.m_lastMessage);
            }
            finally
            {
                gui.m_tabCraft.onClick.Invoke();
                gui.Hide();
                UnityEngine.Object.Destroy(forge.gameObject);
                // Cleanup removes the added materials by name in the amounts added, then the
                // sword.
                bag.RemoveItem("$item_blackmetal", 10);
                bag.RemoveItem("$item_wood", 1);
                bag.RemoveItem(sword);
                Example.Program.Run(1);
            }
        }

        /// <summary>
        /// An Angelic drop and a plain drop of the same sword are both backdated 4000 seconds, and
        /// after two frames only the plain one may be gone. Trashing from the window then deletes
        /// the plain sword from the inventory but leaves the Angelic one.
        /// </summary>
        [Fact]
        public void AngelicGearOutlastsTheDespawnOfOldDropsAndTheTrash()
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData sword = Spawned("SwordBronze"), plain = Inside.Item("SwordBronze");
            me.GetInventory().AddItem(plain);
            Vector3 at = me.transform.position + new Vector3(3f, 0f, 0f);
            // Both drops are made while both items stay in the inventory, so the same items can be
            // trashed from their slots below.
            ItemDrop kept = ItemDrop.DropItem(sword, 1, at, Quaternion.identity), gone = ItemDrop.DropItem(plain, 1, at, Quaternion.identity);
            // in the window the item is picked up from its slot, the trash pressed, and the window closed
            void Trash(ItemDrop.ItemData item)
            {
                // Show(null) opens the inventory window with no container, and one frame passes
                // before the slot is clicked.
                InventoryGui.instance.Show(null);
                Example.Program.Run(1);
                Rest.ClickSlot(item);
                // The trash button is found by name under the player's inventory panel and clicked
                // directly.
                InventoryGui.instance.m_player.Find("Trash").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                InventoryGui.instance.Hide();
            }
            try
            {
                // an hour on the ground: the plain drop is gone, the Angelic one stays
                kept.m_spawnTime = gone.m_spawnTime = Time.time - 4000f;
                Example.Program.Run(2);
                // Unity's overloaded == makes a destroyed ItemDrop compare equal to null, which is
                // how the plain drop's despawn shows here.
                Assert.True(kept != null);
                Assert.True(gone == null);
                Trash(sword);
                Assert.Contains(sword, me.GetInventory().GetAllItems());
                Trash(plain);
                Assert.DoesNotContain(plain, me.GetInventory().GetAllItems());
            }
            finally
            {
                if (kept != null) UnityEngine.Object.Destroy(kept.gameObject);
                me.GetInventory().RemoveItem(sword);
                me.GetInventory().RemoveItem(plain);
                Example.Program.Run(1);
            }
        }
    }

    public class AngelicForgeTests
    {
        /// <summary>
        /// The affix upgrade is refused while the defeated_queen key is missing. With the key set
        /// it asks for one blessing; with the blessing it raises the affix by 1, capped at 30, and
        /// spends the blessing. At the cap it spends nothing. The key's earlier state is saved
        /// first and put back in the finally block.
        /// </summary>
        [Fact]
        public void ForgeRaisesTheAffixForOneBlessingOnlyAfterTheQueenFell()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            Assert.Contains("Spawned Angelic", Mod.Typed("eternal_angelic spawn SwordBronze"));
            ItemDrop.ItemData sword = bag.GetAllItems().Last(i => i.m_customData.ContainsKey("eternal_angelic_item"));
            string before = sword.m_customData["eternal_angelic_affix_value"];
            // Runs AngelicForge.Upgrade with the game console as its output and returns the text
            // Mod.Printed gives back for that call.
            string Upgrade() => Mod.Printed(() => Inside.Call("BrareVia.AngelicForge", "Upgrade", me, sword, global::Console.instance));
            GameObject blessing = ObjectDB.instance.GetItemPrefab("Upgrader7Weapon");
            bool queenFell = ZoneSystem.instance.GetGlobalKey("defeated_queen");
            ZoneSystem.instance.RemoveGlobalKey("defeated_queen");
            try
            {
                Assert.Contains("only be changed after the Queen has fallen", Upgrade());
                // the forge window's reroll is held back too, and spends nothing
                bag.AddItem(blessing, 3);
                // The fourth element is the out parameter. Invoke writes the refusal message back
                // into this array, and the array is passed as Call's params argument, so index 3
                // can be read afterwards.
                object[] reroll = { me, sword, 1, null };
                Assert.False((bool)Inside.Call("BrareVia.AngelicForge", "TryRerollSlotN", reroll));
                Assert.Contains("only be changed after the Queen has fallen", (string)reroll[3]);
                Assert.Equal(before, sword.m_customData["eternal_angelic_affix_value"]);
                // All three blessings are still there, so the refused reroll spent none. They are
                // removed before the key is set, so the next upgrade meets a bag without
                // blessings.
                Assert.Equal(3, bag.CountItems(blessing.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
                bag.RemoveItem(blessing.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 3);
                ZoneSystem.instance.SetGlobalKey("defeated_queen");
                // With the key set but no blessing, the upgrade names its cost and leaves the
                // affix unchanged.
                Assert.Contains("requires 1 Ashlands Bloodgold Battle Blessing. No item was changed", Upgrade());
                Assert.Equal(before, sword.m_customData["eternal_angelic_affix_value"]);

                bag.AddItem(blessing, 1);
                // A 0 % fail chance makes the single upgrade certain to succeed.
                using (Inside.Setting("Angelic Upgrade", "ModifierFailChancePercent", 0f))
                    Assert.Contains("Forge success", Upgrade());
                // The expected value is the old roll plus 1, capped at 30 and written with one
                // decimal in the invariant culture. For example, 12.4 becomes 13.4, and 29.5 gives
                // 30.5, which is capped to 30.0.
                float raised = float.Parse(before, System.Globalization.CultureInfo.InvariantCulture) + 1f;
                Assert.Equal(System.Math.Min(30f, raised).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), sword.m_customData["eternal_angelic_affix_value"]);
                Assert.Equal("1", sword.m_customData["eternal_angelic_forge_upgrade_count"]);
                Assert.Equal(0, bag.CountItems(blessing.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

                // at the cap nothing is spent
                sword.m_customData["eternal_angelic_affix_value"] = "30.0";
                bag.AddItem(blessing, 1);
                Assert.Contains("already at its cap", Upgrade());
                Assert.Equal(1, bag.CountItems(blessing.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }
            finally
            {
                if (!queenFell) ZoneSystem.instance.RemoveGlobalKey("defeated_queen");
                // The blessings are removed by name with a count of 9, more than the test ever
                // adds.
                bag.RemoveItem(blessing.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9);
                bag.RemoveItem(sword);
            }
        }

        /// <summary>
        /// Interacting with a Mountain forge must, within 40 frames, place an active child named
        /// Eternal_AngelicTab under the crafting panel with the text ANGELIC.
        /// </summary>
        [Fact]
        public void AMountainForgeGetsAnAngelicTabBesideTheCraftingPanelsUpgradeTab()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge_mountain")).GetComponent<CraftingStation>();
            Assert.True(forge.Interact(me, false, false));
            try
            {
                Example.Program.Run(40);
                Transform tab = InventoryGui.instance.m_craftingPanel.Find("Eternal_AngelicTab");
                Assert.NotNull(tab);
                Assert.True(tab.gameObject.activeInHierarchy);
                Assert.Equal("ANGELIC", tab.GetComponentInChildren<UnityEngine.UI.Text>().text);
            }
            finally
            {
                InventoryGui.instance.Hide();
                UnityEngine.Object.Destroy(forge.gameObject);
                Example.Program.Run(1);
            }
        }
    }

    public class AngelicDropTests
    {
        /// <summary>
        /// Kills a Draugr in the Black Forest twice. At a 0 % drop chance nothing Angelic may lie
        /// near it; at 100 % an Angelic helmet must drop as a single item whose stonesense mark is
        /// intrinsic.
        /// </summary>
        [Fact]
        public void CreatureDyingInABiomeDropsThatBiomesAngelicGearWhoseStoneIsOpen()
        {
            Mod.Start();
            // a loaded world answers with its biome
            ((System.Collections.IDictionary)Inside.Get("BrareVia.AngelicDrops", "CandidateCache")).Clear();
            // out in the Black Forest
            Vector3 at = new Vector3(1800f, 40f, 0f);
            // Killed spawns a Draugr at the spot, lets a frame pass, hits it with 1e6 blunt damage
            // and lets another frame pass. It returns the first Angelic-flagged drop within 3
            // units of the spot, or null. Both settings stay in force through the kill and the
            // search, and revert as the using blocks end.
            ItemDrop Killed(float percent)
            {
                // a boss key no world holds keeps the swords' stone shut
                using (Inside.Setting("Thor", "ThrudrStoneGate", "defeated_none_yet"))
                using (Inside.Setting("Angelic", "BiomeCreatureDropChancePercent", percent))
                {
                    GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), at, Quaternion.identity);
                    Example.Program.Run(1);
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 1e6f;
                    go.GetComponent<Character>().Damage(hit);
                    Example.Program.Run(1);
                    return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                        .FirstOrDefault(d => (d.transform.position - at).magnitude < 3f && d.m_itemData.m_customData.ContainsKey("eternal_angelic_item"));
                }
            }
            try
            {
                // The 0 % kill comes first, so its null cannot be hiding a drop left at the spot
                // by the 100 % kill. That drop is destroyed once checked.
                Assert.Null(Killed(0f));
                ItemDrop drop = Killed(100f);
                Assert.NotNull(drop);
                // Black Forest gear, and only the helmet: swords wait for Thrudr's boss
                Assert.Equal("HelmetBronze", drop.m_itemData.m_dropPrefab.name);
                Assert.Equal("ANGELIC_INTRINSIC", drop.m_itemData.m_customData["eternal_stonesense"]);
                Assert.Equal(1, drop.m_itemData.m_stack);
                UnityEngine.Object.Destroy(drop.gameObject);
            }
            finally { Example.Program.Run(1); }
        }
    }

    public class AngelicChestTests
    {
        /// <summary>
        /// Registers a site for today with EndlessReset and spawns Crypt4 there. It finds the one
        /// Location standing exactly at the site and expects at least one chest under it to hold an
        /// Angelic item. FailSite and destroying the crypt undo both steps.
        /// </summary>
        [Fact]
        public void AnEndlessDungeonsChestHoldsItsCertainAngelicItem()
        {
            Mod.Start();
            Vector3 site = new Vector3(-7000f, 2000f, 7000f);
            Inside.Call("BrareVia.EndlessReset", "Register", site, (int)Inside.Call("BrareVia.EndlessReset", "Today"));
            // SpawnLocation networks the placed root and runs its DungeonGenerators at once, so
            // the test reads the chests without running frames first.
            ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation("Crypt4"), 0, site, Quaternion.identity, ZoneSystem.SpawnMode.Full, null);
            // Single throws unless exactly one Location stands at the site.
            Location crypt = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None).Single(l => l.transform.position == site);
            try
            {
                Container[] chests = crypt.GetComponentsInChildren<Container>();
                Assert.NotEmpty(chests);
                Assert.Contains(chests.SelectMany(c => c.GetInventory().GetAllItems()), i => i.m_customData.ContainsKey("eternal_angelic_item"));
            }
            finally
            {
                Inside.Call("BrareVia.EndlessReset", "FailSite", site, "test over");
                UnityEngine.Object.Destroy(crypt.gameObject);
                Example.Program.Run(1);
            }
        }
    }

    /// <summary>Reaches the mod's internal rules and settings (the mod grants tests no access of its own).</summary>
    internal static class Inside
    {
        /// <summary>
        /// Lookups start from the plugin's assembly, so any type in the mod can be named by its
        /// full name.
        /// </summary>
        static readonly Assembly Eternal = typeof(BrareVia.BrareViaPlugin).Assembly;
        /// <summary>
        /// The flags cover instance members too, but Call and Get pass no target, so only static
        /// members work through them.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// With throwOnError set to true, a misspelt type name fails the test at once.
        /// </summary>
        public static Type Type(string name) => Eternal.GetType(name, true);

        public static object Call(string type, string method, params object[] args)
        {
            // The method is chosen by name and argument count only; Single throws if none or
            // several match. Argument types are not compared, so a null argument such as the out
            // slot is accepted.
            MethodInfo m = Type(type).GetMethods(All).Single(x => x.Name == method && x.GetParameters().Length == args.Length);
            // Unwrapping the TargetInvocationException makes the mod's own exception the one the
            // test reports.
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Get(string type, string member)
        {
            Type t = Type(type);
            FieldInfo f = t.GetField(member, All);
            // A field is tried first, then a property. A name that is neither makes GetProperty
            // return null, and the GetValue call then throws.
            return f != null ? f.GetValue(null) : t.GetProperty(member, All).GetValue(null);
        }

        public static ConfigFile Config
        {
            // Calls Mod.Start before reading the plugin's static Instance, so its config is there
            // to be returned.
            get { Mod.Start(); return ((BrareVia.BrareViaPlugin)Get("BrareVia.BrareViaPlugin", "Instance")).Config; }
        }

        /// <summary>Sets a bound setting until the returned scope ends.</summary>
        public static IDisposable Setting(string section, string key, object value)
        {
            // ConfigFile's indexer throws for a section and key that were never bound, so a
            // misspelt setting fails the test.
            ConfigEntryBase entry = Config[new ConfigDefinition(section, key)];
            object old = entry.BoxedValue;
            // The boxed value must be of the entry's own type, which is why float settings are
            // given 0f and 100f rather than 0 and 100.
            entry.BoxedValue = value;
            // Nested scopes undo in reverse order, so each setting returns to what it held before
            // its own scope. In the tier test, for example, the inner 0 goes back to 100, then the
            // outer scope restores the value from before the test.
            return new Undo(() => entry.BoxedValue = old);
        }

        /// <summary>A fresh copy of a game item, as the game makes one.</summary>
        public static ItemDrop.ItemData Item(string prefab)
        {
            // Cloning the prefab's ItemData gives an item in no inventory. Setting m_dropPrefab
            // lets it be matched by prefab name, as the mod's own items are.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            return item;
        }

        sealed class Undo : IDisposable
        {
            readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
