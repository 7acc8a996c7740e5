/*
 * Drives the mod inside a running game and checks what it changes: item stack sizes, chest grid
 * sizes, crafting that draws from nearby chests, the chest hover text and icon panel, the creature
 * target bar and the fuel and growth timers. Each test changes settings or places objects, lets
 * frames pass through Example.Program.Run(n), then reads the game's own state. The object
 * database, the local player and the HUD are shared by every test. Because of that, each test puts
 * its settings back or destroys what it placed in a finally block, so later tests start from the
 * defaults.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Eternal.Tests
{
    // Window and HUD features: stack sizes, chest sizes, craft from chests, chest peek, the target bar, timers.
    public class HudTests
    {
        /// <summary>
        /// Reads the size stored on the item prefab's shared data, which is where the mod's setting
        /// ends up.
        /// </summary>
        private static int Stack(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;

        /// <summary>A chest of the game placed at pos; another mod's, which the game lacks, is a plain 3x2 one.</summary>
        private static Container Chest(string prefab, Vector3 pos)
        {
            Mod.Start();
            GameObject game = ZNetScene.instance.GetPrefab(prefab);
            // A prefab known to the scene is cloned with all of its parts.
            if (game != null) return Object.Instantiate(game, pos, Quaternion.identity).GetComponent<Container>();
            var go = new GameObject(prefab);
            go.transform.position = pos;
            // The ZNetView goes on before the Container, whose Awake runs as soon as AddComponent
            // returns.
            go.AddComponent<ZNetView>();
            return go.AddComponent<Container>();
        }

        /// <summary>A wooden chest two metres before the player's eyes, its middle where the player looks.</summary>
        private static Container ChestAhead()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            return Chest("piece_chest_wood", me.m_eye.position + me.m_lookDir * 2f - Vector3.up * 0.5f);
        }

        [Fact]
        public void StacksFollowMultiplierOverridesCapAndExclusions()
        {
            Mod.Start();
            var over = Game4.Setting<string>("Window", "Overrides");
            var cap = Game4.Setting<int>("Window", "MaxStack");
            var skip = Game4.Setting<string>("Window", "Excluded");
            // Baselines under the default settings, checked before anything is changed.
            Assert.Equal(100, Stack("Wood"));      // 50 at x2
            Assert.Equal(20000, Stack("Coins"));
            try
            {
                // Entries are name:size, separated by commas; Stone gets a size of 0 and Flint
                // gets no size at all.
                over.Value = "Wood:500, Stone:0, Flint";
                cap.Value = 300;
                skip.Value = "Resin";
                // The new values are only read after frames have run.
                Example.Program.Run(2);
                Assert.Equal(300, Stack("Wood"));   // override, then the cap
                Assert.Equal(100, Stack("Stone"));  // a size below 1 is ignored
                Assert.Equal(50, Stack("Resin"));   // excluded: the game's size
                // An item whose size is 1 keeps 1.
                Assert.Equal(1, Stack("SwordBronze"));
            }
            finally
            {
                // These are the defaults: no overrides, a cap high enough not to bite, and no
                // exclusions.
                over.Value = ""; cap.Value = 9999; skip.Value = "";
                Example.Program.Run(2);
            }
            Assert.Equal(100, Stack("Wood"));
            // Resin is back at 100 once its exclusion is gone, so the multiplier applies to it
            // again.
            Assert.Equal(100, Stack("Resin"));
        }

        [Fact]
        public void ChestsOpenAtTheirConfiguredSize()
        {
            var custom = Game4.Setting<string>("Window", "Custom");
            var size = Game4.Setting<string>("Window", "piece_chest_wood");
            // The per-prefab value is kept so the finally block can put it back exactly.
            string old = size.Value;
            try
            {
                // The second entry has three dimensions.
                custom.Value = "modchest_t4=20x50, badchest_t4=8x4x2";
                size.Value = "10x4";
                // No frames run between placing the chest and reading its size, so the size is set
                // when the chest is instantiated.
                Container wood = Chest("piece_chest_wood", new Vector3(900f, 0f, 900f));
                Assert.Equal((10, 4), (wood.m_width, wood.m_height));
                size.Value = "6x2";
                Container big = Chest("piece_chest_wood", new Vector3(900f, 0f, 900f));
                Assert.Equal((8, 3), (big.m_width, big.m_height));   // never smaller than the game's
                Container mod = Chest("modchest_t4", new Vector3(900f, 0f, 900f));
                // The 20x50 request comes out as 12x30.
                Assert.Equal((12, 30), (mod.m_width, mod.m_height));  // clamped
                Container bad = Chest("badchest_t4", new Vector3(900f, 0f, 900f));
                // The malformed entry is ignored, and the bare container keeps its 3x2.
                Assert.Equal((3, 2), (bad.m_width, bad.m_height));
                // All four chests share one spot, so they are removed together.
                foreach (Container c in new[] { wood, big, mod, bad }) Object.Destroy(c.gameObject);
            }
            finally { custom.Value = ""; size.Value = old; }
        }

        [Fact]
        public void CraftingTakesWhatIsMissingFromChestsInRange()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // One chest is 3 m away and one is 60 m away, and each gets 5 flint; the bag holds 2.
            Container near = Chest("piece_chest_wood", me.transform.position + new Vector3(3f, 0f, 0f));
            Container far = Chest("piece_chest_wood", me.transform.position + new Vector3(60f, 0f, 0f));
            GameObject flint = ObjectDB.instance.GetItemPrefab("Flint");
            near.GetInventory().AddItem(flint, 5);
            far.GetInventory().AddItem(flint, 5);
            Inventory bag = me.GetInventory();
            bag.AddItem(flint, 2);
            // Frames pass after the chests are placed and before anything is consumed.
            Example.Program.Run(40);
            try
            {
                // Six are needed: the bag's 2 go first and 4 come from the near chest, which
                // leaves it 1. The far chest is out of range and keeps its 5.
                var req = new Piece.Requirement { m_resItem = flint.GetComponent<ItemDrop>(), m_amount = 6 };
                me.ConsumeResources(new[] { req }, 1);
                Assert.Equal(0, bag.CountItems("$item_flint"));
                Assert.Equal(1, near.GetInventory().CountItems("$item_flint"));
                Assert.Equal(5, far.GetInventory().CountItems("$item_flint"));
            }
            finally
            {
                // Any flint left in the bag is cleared so that other tests see the bag as it was.
                bag.RemoveItem("$item_flint", bag.CountItems("$item_flint"));
                Object.Destroy(near.gameObject);
                Object.Destroy(far.gameObject);
                // Object.Destroy only takes effect at the end of a frame, so one frame is run.
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void LookingAtAChestListsWhatIsInside()
        {
            var mode = Game4.Raw("ChestPeek", "Mode");
            // The value is saved as a string, so whatever mode was set can be restored.
            string old = mode.GetSerializedValue();
            Container chest = ChestAhead();   // the player looks at the chest
            Text hover = Hud.instance.m_hoverName;
            try
            {
                mode.SetSerializedValue("Text");
                Example.Program.Run(2);
                // The text starts with the chest's own hover name, and the contents follow it.
                Assert.StartsWith(chest.GetHoverName(), hover.text);
                Assert.DoesNotContain("Flint", hover.text, System.StringComparison.OrdinalIgnoreCase);
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 7);
                Example.Program.Run(20);   // what it holds is read again a moment later
                Assert.Contains("flint", hover.text, System.StringComparison.OrdinalIgnoreCase);
                // The count is shown next to the item.
                Assert.Contains("7", hover.text);
            }
            finally { mode.SetSerializedValue(old); Object.Destroy(chest.gameObject); }
        }

        [Fact]
        public void ChestIconsSitJustAboveTheHoverText()
        {
            Container chest = ChestAhead();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 7);
            try
            {
                // No mode is set here, so the default mode is used.
                Example.Program.Run(2);   // Icons, the default mode
                Vector3[] text = new Vector3[4], icons = new Vector3[4];
                // GetWorldCorners fills the array clockwise from the bottom left, so index 1 is
                // the top left and index 0 the bottom left.
                Hud.instance.m_hoverName.rectTransform.GetWorldCorners(text);
                ((RectTransform)GameObject.Find("EternalChestIcons").transform.Find("Panel")).GetWorldCorners(icons);
                Assert.Equal(text[1] + new Vector3(0f, 6f, 0f), icons[0]);   // its bottom left on the screen, 6 px over the text's top left
            }
            finally { Object.Destroy(chest.gameObject); }
        }

        [Fact]
        public void TheTargetBarShowsTheCreatureThePlayerLooksAt()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // a boar three metres ahead, its body across the player's look
            Character boar = Rest.Spawn("Boar", me.m_eye.position + me.m_lookDir * 3f - Vector3.up * 1.6f);
            try
            {
                Example.Program.Run(2);
                GameObject bar = GameObject.Find("EDTargetBar");
                // At alpha 1 the bar is fully shown.
                Assert.Equal(1f, bar.GetComponent<CanvasGroup>().alpha);
                // One child label shows the boar's health as "10 / 10".
                Assert.Contains(bar.GetComponentsInChildren<Text>(), t => t.text == "10 / 10");
                Object.Destroy(boar.gameObject);
                Example.Program.Run(2);
                // After the boar is gone the bar stays in the scene and is hidden through its
                // alpha.
                Assert.Equal(0f, bar.GetComponent<CanvasGroup>().alpha);
            }
            finally { if (boar != null) Object.Destroy(boar.gameObject); }
        }

        [Fact]
        public void LookingAtAFireAPlantOrAPickedBushTellsHowLongItLastsOrGrows()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // a fire on the ground before the player, a sapling to its right and a raspberry bush to its left
            Vector3 look = me.m_lookDir, ahead = new Vector3(look.x, 0f, look.z).normalized;
            var fire = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), me.transform.position + ahead * 2.5f, Quaternion.identity).GetComponent<Fireplace>();
            var sapling = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech_Sapling"), me.transform.position + Vector3.Cross(Vector3.up, ahead) * 2.5f, Quaternion.identity);
            var bush = Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), me.transform.position - Vector3.Cross(Vector3.up, ahead) * 2.5f, Quaternion.identity).GetComponent<Pickable>();
            Text hover = Hud.instance.m_hoverName;
            try
            {
                Rest.LookAt(me, fire.transform.position);   // the player looks at the new fire: its start fuel, 3 at 5000 s each
                Example.Program.Run(3);
                // 3 * 5000 s = 15000 s = 4 h (14400 s) plus 600 s, which is 10 min.
                Assert.Contains("Fuel lasts 4h 10m", hover.text);
                // The fuel is written straight into the fire's network data; the hover text reads
                // it again on the next frame.
                fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);   // burned down
                Example.Program.Run(1);
                Assert.Contains("Out of fuel", hover.text);
                fire.m_infiniteFuel = true;
                Example.Program.Run(1);
                // With infinite fuel, the zero fuel is no longer reported.
                Assert.Contains("Burns forever", hover.text);
                Rest.LookAt(me, sapling.transform.position + Vector3.up * 0.5f);
                Example.Program.Run(3);
                Assert.Contains("Grown in 10s", hover.text);
                Example.Program.Run(120);   // two seconds of the world's time pass
                // 10 s minus the 2 s that passed leaves 8 s.
                Assert.Contains("Grown in 8s", hover.text);
                // picked, the bush grows back in its five hours
                Assert.True(bush.Interact(me, false, false));
                Rest.LookAt(me, bush.transform.position + Vector3.up * 0.5f);
                Example.Program.Run(3);
                // Five hours is shown as 5h 0m, with zero minutes written out.
                Assert.Contains("Grows back in 5h 0m", hover.text);
            }
            finally
            {
                // The player is turned back to the original look direction for the tests that
                // follow.
                Rest.LookAt(me, me.m_eye.position + look);
                Object.Destroy(fire.gameObject);
                Object.Destroy(sapling);
                Object.Destroy(bush.gameObject);
                // Picking drops raspberry items into the world. Clones carry a suffix after the
                // prefab name, so they are matched by the start of the name.
                foreach (ItemDrop berry in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (berry.name.StartsWith("Raspberries")) Object.Destroy(berry.gameObject);
            }
        }
    }
}
