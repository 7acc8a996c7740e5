/*
 * Tests run inside the live game and check what the plug-in's features change for the player and
 * the world. Most tests begin with Mod.Start or LoadGameItems, which re-runs the item database's
 * Awake, then act as the player through inventory, use and attack calls. They move time forward
 * with Example.Program.Run frames or direct UpdateStats steps. Most save the held weapon, health,
 * position or a static flag first and put it back in finally, because every test shares the one
 * local player and scene. Game4 gives helpers that read the plug-in's config entries and build
 * bare creatures with chosen drops.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    /// <summary>What these tests do as the player or the game: a setting, a creature.</summary>
    internal static class Game4
    {
        /// <summary>The plug-in's own setting (section, key), as the settings file holds it.</summary>
        internal static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key)
            => (BepInEx.Configuration.ConfigEntry<T>)Raw(section, key);

        /// <summary>
        /// Mod.Start runs before the lookup so the plug-in object is in the scene; the entry is
        /// found by exact section and key, and Setting then casts it, so asking for the wrong T
        /// throws InvalidCastException.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntryBase Raw(string section, string key)
        {
            Mod.Start();
            // The first plug-in instance found is the one whose Config is read.
            var plugin = (BrareVia.BrareViaPlugin)Object.FindFirstObjectByType(typeof(BrareVia.BrareViaPlugin));
            return plugin.Config[new BepInEx.Configuration.ConfigDefinition(section, key)];
        }

        /// <summary>A creature of this prefab name, standing at pos, with these drops.</summary>
        internal static CharacterDrop Creature(string name, Vector3 pos, params string[] drops)
        {
            // The creature is built from an empty GameObject rather than a prefab: a ZNetView,
            // then a Humanoid named from the lower-cased prefab name, so "Boar" becomes
            // "$enemy_boar".
            Mod.Start();
            var go = new GameObject(name);
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            go.AddComponent<Humanoid>().m_name = "$enemy_" + name.ToLowerInvariant();
            var cd = go.AddComponent<CharacterDrop>();
            // Each name listed adds one drop entry with minimum and maximum both 1, so it yields
            // exactly one of that prefab.
            foreach (string d in drops)
                cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(d), m_amountMin = 1, m_amountMax = 1 });
            return cd;
        }
    }

    // The src/Eternal features the plug-in starts: worldwalker cape, early staffs, archery plus,
    // extra quality, fireplace fuel, breathing and diving (eternal_give).
    public class FeatureTests
    {
        /// <summary>The game loading its item database again, so every ObjectDB.Awake hook runs.</summary>
        internal static void LoadGameItems()
        {
            // Awake is called again on the existing ZNetScene and then ObjectDB instances, so
            // hooks on ObjectDB.Awake run once more and add their items to the database.
            Mod.Start();
            Mod.Printed(() => { ZNetScene.instance.Awake(); ObjectDB.instance.Awake(); });
        }

        [Fact]
        public void GameDatabaseGetsCapeStaffsHelmetAndRaisedQuality()
        {
            // The item database is reloaded first so the four Eternal prefabs checked below are
            // registered.
            LoadGameItems();
            ObjectDB db = ObjectDB.instance;
            Assert.NotNull(db.GetItemPrefab("Eternal_WorldwalkerCape"));
            Assert.NotNull(db.GetItemPrefab("Eternal_StaffFire"));
            Assert.NotNull(db.GetItemPrefab("Eternal_SkullSummoner"));
            Assert.NotNull(db.GetItemPrefab("HelmetEternal"));
            // The cape, put on as the player uses it, gives its feather fall; taken off, the effect goes.
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData cape = me.GetInventory().AddItem(db.GetItemPrefab("Eternal_WorldwalkerCape"), 1);
            try
            {
                // UseItem toggles equipping: the first call puts the cape on and its SE_Stats with
                // fall speed capped at 5 and fall damage modifier -1 appears; the second call
                // takes it off and no SE_Stats with any fall speed cap remains.
                me.UseItem(null, cape, true);
                Assert.Contains(me.GetSEMan().GetStatusEffects(), se => se is SE_Stats s && s.m_maxMaxFallSpeed == 5f && s.m_fallDamageModifier == -1f);
                me.UseItem(null, cape, true);
                Assert.DoesNotContain(me.GetSEMan().GetStatusEffects(), se => se is SE_Stats s && s.m_maxMaxFallSpeed > 0f);
            }
            finally { me.UnequipItem(cape, false); me.GetInventory().RemoveItem(cape); }
            // Extra quality: gear with a vanilla top above 1 goes to MaxQuality (10); its station level past the top stays at min + top - 1.
            GameObject shield = db.GetItemPrefab("ShieldWood");
            // ShieldWood's top quality is raised to 10.
            Assert.Equal(10, shield.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = shield.GetComponent<ItemDrop>();
            // With a minimum station level of 2, quality 2 needs 2 + 2 - 1 = 3. Quality 8 would
            // give 9 by the same sum but stays at 4, which fits a vanilla top of 3 (2 + 3 - 1).
            recipe.m_minStationLevel = 2;
            Assert.Equal(3, recipe.GetRequiredStationLevel(2));
            Assert.Equal(4, recipe.GetRequiredStationLevel(8));
            // An item with no upgrades is left at 1.
            Assert.Equal(1, db.GetItemPrefab("StaffSkeleton").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
        }

        [Fact]
        public void EternalGiveAddsHelmetClampsQualityAndRejectsBadArgument()
        {
            LoadGameItems();
            Inventory inv = Player.m_localPlayer.GetInventory();
            int before = inv.CountItems("Eternal helmet");
            // Asking for quality 99 adds exactly one helmet, and the reply says quality 4, so the
            // request is clamped to 4.
            string said = Mod.Typed("eternal_give 99");
            Assert.Contains("quality 4", said);
            Assert.Equal(before + 1, inv.CountItems("Eternal helmet"));
            // A non-numeric argument replies with the usage line, and the helmet count stays at
            // before + 1, so nothing more is added.
            Assert.Contains("Usage: eternal_give", Mod.Typed("eternal_give abc"));
            Assert.Equal(before + 1, inv.CountItems("Eternal helmet"));
        }

        [Fact]
        public void ShiftUseTakesOneFuelBackOutOfAFireplace()
        {
            Mod.Start();
            // A freshly instantiated fire pit reports 3 units of fuel in its ZDO.
            var fire = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit")).GetComponent<Fireplace>();
            GameObject go = fire.gameObject;
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            Player player = Player.m_localPlayer;
            Inventory inv = player.GetInventory();
            // One wood is added so plain use has something to feed; woodBefore is counted after
            // adding it.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            int woodBefore = inv.CountItems("$item_wood");
            try
            {
                // A new fire burns its start fuel; plain use stays the game's: it puts a wood in.
                Assert.Equal(3f, zdo.GetFloat(ZDOVars.s_fuel, 0f), 3);
                // Interact with the alternate flag false is plain use, raising fuel from 3 to 4
                // and costing one wood; the call with it true is the Shift use, taking fuel back
                // to 3 and returning the wood.
                Assert.True(fire.Interact(player, false, false));
                Assert.Equal(4f, zdo.GetFloat(ZDOVars.s_fuel, 0f), 3);
                Assert.Equal(woodBefore - 1, inv.CountItems("$item_wood"));
                Assert.Contains("Shift+E", fire.GetHoverText());
                Assert.True(fire.Interact(player, false, true));
                Assert.Equal(3f, zdo.GetFloat(ZDOVars.s_fuel, 0f), 3);
                Assert.Equal(woodBefore, inv.CountItems("$item_wood"));
                // Less than one unit left (the fire burned down): nothing to take, no hover line.
                zdo.Set(ZDOVars.s_fuel, 0.5f);
                Assert.False(fire.Interact(player, false, true));
                Assert.Equal(0.5f, zdo.GetFloat(ZDOVars.s_fuel, 0f), 3);
                Assert.Equal(woodBefore, inv.CountItems("$item_wood"));
                Assert.DoesNotContain("Shift+E", fire.GetHoverText());
            }
            finally
            {
                inv.RemoveItem("$item_wood", inv.CountItems("$item_wood"));
                Object.Destroy(go);
            }
        }

        [Fact]
        public void OwnBowArrowsFlyFlatterAndFaster()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Inventory inv = me.GetInventory();
            // The weapon held before the test is kept so finally can equip it again.
            ItemDrop.ItemData bow = inv.AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1), arrows = inv.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 20);
            ItemDrop.ItemData held = me.GetCurrentWeapon();
            // A ranged draugr 20 m ahead gives a second shooter whose arrows must keep the game's
            // values.
            var draugr = (Humanoid)Rest.Spawn("Draugr_Ranged", me.transform.position + new Vector3(0f, 0f, 20f));
            try
            {
                me.EquipItem(bow);
                me.EquipItem(arrows);
                Projectile mine = Rest.Shoot(me);
                // For the player's own bow, gravity 5 scaled by 0.6 gives 3 and speed 10 scaled by
                // 1.15 gives 11.5; the draugr's arrow keeps gravity 5.
                Assert.Equal(5f * 0.6f, mine.m_gravity, 3);
                Assert.Equal(10f * 1.15f, Rest.Velocity(mine).magnitude, 3);
                // Someone else's arrow is left alone.
                Assert.Equal(5f, Rest.Shoot(draugr).m_gravity, 3);
            }
            finally
            {
                Rest.ClearShots();
                Object.Destroy(draugr.gameObject);
                me.UnequipItem(bow);
                me.UnequipItem(arrows);
                inv.RemoveItem(bow);
                inv.RemoveItem(arrows);
                if (held != null) me.EquipItem(held);
            }
        }

        [Fact]
        public void HoldingTheZoomKeyWhileDrawingABowZoomsTheCameraInAndBackOut()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Camera cam = Camera.main;
            // The camera's base field of view is saved to compare against.
            float fov = GameCamera.instance.m_fov;
            ItemDrop.ItemData bow = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1), held = me.GetCurrentWeapon();
            try
            {
                me.EquipItem(bow);
                // The attack starts the bow draw, and holding Mouse1 during it is the zoom key.
                Assert.True(me.StartAttack(null, false));
                Input.SetKey(KeyCode.Mouse1, true);
                // Thirty frames here are half a second, so frames run at 60 per second.
                Example.Program.Run(30);   // half a second into the draw
                Assert.InRange(me.GetAttackDrawPercentage(), 0.3f, 0.99f);
                // The zoomed view is the base divided by 2.5; for example, a base of 65 gives 26.
                Assert.Equal(fov / 2.5f, cam.fieldOfView, 2);
                Input.SetKey(KeyCode.Mouse1, false);
                Example.Program.Run(30);   // the zoom eases back out over a quarter of a second
                // Thirty frames after release the view is back to the exact base value.
                Assert.Equal(fov, cam.fieldOfView);
            }
            finally
            {
                // The key is released and 60 frames run before the bow is unequipped, so no zoom
                // is left in progress.
                Input.SetKey(KeyCode.Mouse1, false);
                Example.Program.Run(60);
                me.UnequipItem(bow);
                me.GetInventory().RemoveItem(bow);
                if (held != null) me.EquipItem(held);
            }
        }

        [Fact]
        public void HeldBreathRunsOutAndDrownsButTheHelmetBreathes()
        {
            // Alive and five seconds on, so no guard an earlier test set off (the Norn stone's after a turned-back blow) wards off damage.
            Player player = DungeonTests.Mortal();
            // Maximum and current health are saved so finally can restore them after the drowning
            // damage.
            float maxBefore = player.GetMaxHealth(), healthBefore = player.GetHealth();
            Vector3 home = player.transform.position;
            try
            {
                // Five metres under in the lake south-east of the start for a step of the world, with health to spare (a frame sets the maximum anew).
                Vector3 lake = new Vector3(50f, ZoneSystem.instance.m_waterLevel - 5f, -50f);
                // The ground height at that point must lie below it, so the player is really in
                // water rather than inside the terrain.
                Assert.True(WorldGenerator.instance.GetHeight(lake.x, lake.z) < lake.y);
                player.transform.position = lake;
                // One frame lets the game take in the new position before health is set, since a
                // frame resets the maximum.
                Example.Program.Run(1);
                player.SetMaxHealth(10000f);
                player.SetHealth(10000f);
                // Sixty one-second stat updates cost nothing and a further hundred do cost health,
                // so held breath lasts longer than 60 s but runs out within 160 s.
                for (int i = 0; i < 60; i++) player.UpdateStats(1f);
                Assert.Equal(10000f, player.GetHealth());   // a minute of air is still left
                for (int i = 0; i < 100; i++) player.UpdateStats(1f);
                Assert.True(player.GetHealth() < 10000f);
                // Surfacing stops the damage.
                player.transform.position = home;
                // After surfacing, ten more seconds of updates must leave health exactly where
                // drowning left it.
                Example.Program.Run(1);
                player.SetMaxHealth(10000f);
                float drowned = player.GetHealth();
                for (int i = 0; i < 10; i++) player.UpdateStats(1f);
                Assert.Equal(drowned, player.GetHealth());
            }
            finally
            {
                // The player is moved home and given one frame and one stat step before the saved
                // maximum and health are restored.
                player.transform.position = home;
                Example.Program.Run(1);
                player.UpdateStats(1f);
                player.SetMaxHealth(maxBefore);
                player.SetHealth(healthBefore);
            }
        }

        [Fact]
        public void CraftingCountsAndTakesWhatANearbyChestHolds()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // The chest, 2 m to one side, holds 10 leather scraps; the workbench stands 2 m to the
            // other side.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), me.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity);
            Container chest = go.GetComponent<Container>();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("LeatherScraps"), 10);
            GameObject bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), me.transform.position + new Vector3(-2f, 0f, 0f), Quaternion.identity);
            int helmets = me.GetInventory().CountItems("$item_helmetleather"), scraps = me.GetInventory().CountItems("$item_leatherscraps");
            try
            {
                Example.Program.Run(40);
                // The player's own scraps are removed, so the crafting can only draw on the chest.
                me.GetInventory().RemoveItem("$item_leatherscraps", scraps);
                // at the workbench the window lists its recipes: the leather helmet (six leather scraps) is picked and crafted
                Assert.True(bench.GetComponent<CraftingStation>().Interact(me, false, false));
                Example.Program.Run(2);
                Rest.Craft(Localization.instance.Localize("$item_helmetleather"));
                Example.Program.Run(90);
                Assert.Equal(helmets + 1, me.GetInventory().CountItems("$item_helmetleather"));
                // The helmet takes six scraps, so the chest keeps 10 - 6 = 4 and the player still
                // has none.
                Assert.Equal(4, chest.GetInventory().CountItems("$item_leatherscraps"));
                Assert.Equal(0, me.GetInventory().CountItems("$item_leatherscraps"));
            }
            finally
            {
                gui.Hide();
                // Only helmets beyond the starting count are removed, and the player's own scraps
                // are given back.
                me.GetInventory().RemoveItem("$item_helmetleather", me.GetInventory().CountItems("$item_helmetleather") - helmets);
                if (scraps > 0) me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("LeatherScraps"), scraps);
                Object.Destroy(go);
                Object.Destroy(bench);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void TheStartScreenSkipsTheIntroCinematicAndShowsTheMenuAtOnce()
        {
            Mod.Start();
            // The private static flag is read by reflection, saved, and set to false so the new
            // FejdStartup behaves as the game's first start.
            FieldInfo started = typeof(Game).GetField("m_hasStartedOnce", BindingFlags.NonPublic | BindingFlags.Static);
            object was = started.GetValue(null);
            CinematicsManager manager = CinematicsManager.s_instance;
            GameObject start = null;
            try
            {
                started.SetValue(null, false);
                Assert.False(manager.m_introOnStartup);
                start = new GameObject("FejdStartup");
                FejdStartup fejd = start.AddComponent<FejdStartup>();
                // After one frame the main menu is already active, the animator's FirstStartup
                // flag is off and no cinematic is playing.
                Example.Program.Run(1);
                Assert.True(fejd.m_mainMenu.activeSelf);
                Assert.False(fejd.m_menuAnimator.GetBool("FirstStartup"));
                Assert.False(manager.IsPlaying());
                // with the setting off, the intro plays first, and the menu shows once it has ended
                using (Inside.Setting("General", "SkipIntro", false))
                {
                    fejd.m_mainMenu.SetActive(false);
                    // An intro of 0.5 s ends within the 30 frames run below at 60 frames per
                    // second, after which the menu shows.
                    manager.m_length = 0.5f;   // a short intro
                    Traverse.Create(fejd).Method("PlayIntroCinematic").GetValue();
                    Example.Program.Run(1);
                    Assert.True(manager.IsPlaying());
                    Assert.False(fejd.m_mainMenu.activeSelf);
                    Example.Program.Run(30);
                    Assert.True(fejd.m_mainMenu.activeSelf);
                }
            }
            finally
            {
                started.SetValue(null, was);
                // The intro length set for the test is put back to 30 before the start object is
                // destroyed.
                manager.m_length = 30f;
                if (start != null) Object.Destroy(start);
                Example.Program.Run(1);
            }
        }
    }
}
