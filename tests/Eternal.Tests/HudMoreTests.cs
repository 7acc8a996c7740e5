/*
 * Tests the mod's window and HUD features by driving the live game objects: InventoryGui,
 * StoreGui, Hud, EnemyHud and the local player. Each test changes a setting from Game4.Setting,
 * the player's m_customData or simulated Input, lets Example.Program.Run step the program so the
 * features can react, then checks colours, positions, scales and texts on the resulting
 * RectTransforms. Most positional checks go through Corners, which reduces a rect to its world
 * top, bottom and horizontal middle. The tests share the player, the GUI singletons and the
 * settings, so each one puts back what it changed in a finally block.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Eternal.Tests
{
    // Window and HUD features: inventory rows, the inventory look, the chest window, the trader window, the HUD layout,
    // the hotbar place, the boss bars, the target bar, the experience bar and the loading bar.
    public class HudMoreTests
    {
        /// <summary>
        /// Finds a type in the BrareVia namespace by its short name, so private classes such as
        /// InventoryLook and Compass can be read through Traverse.
        /// </summary>
        private static Type T(string name) => AccessTools.TypeByName("BrareVia." + name);

        /// <summary>
        /// Reduces a rect to the world-space numbers the tests compare: highest edge, lowest edge,
        /// and the x halfway between the bottom-left and top-right corners.
        /// </summary>
        private static void Corners(RectTransform rt, out float top, out float bottom, out float mid)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so corners 1 and 2 give the top and corners 0 and 3 give the bottom; taking
            // the max and min keeps top above bottom.
            top = Mathf.Max(c[1].y, c[2].y); bottom = Mathf.Min(c[0].y, c[3].y); mid = (c[0].x + c[2].x) * 0.5f;
        }

        [Fact]
        public void OldExtraInventoryRowsEmptyIntoFreeSlotsAndGo()
        {
            Player me = Give.Me;
            Inventory inv = me.GetInventory();
            int rows = inv.GetHeight();
            // Records whether the row marker existed beforehand, so the finally block deletes it
            // only if this test created it.
            bool saved = me.m_customData.ContainsKey("ed_invrows");
            var pkg = new ZPackage();
            // A save followed by a load of the same character is what adds the extra rows; the
            // assertion below expects exactly eight more.
            me.Save(pkg);
            // Rewinds the package so Load reads from the start of the data Save just wrote, not
            // from its end.
            pkg.SetPos(0);
            me.Load(pkg);
            Assert.Equal(rows + 8, inv.GetHeight());
            ItemDrop.ItemData flint = inv.AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 3);
            try
            {
                // Row rows + 5 lies inside the extra rows, so the flint has to be moved for the
                // inventory to shrink back.
                flint.m_gridPos = new Vector2i(2, rows + 5);
                // Mod.Printed returns the log written while the program runs; the test expects it
                // to report the move.
                string log = Mod.Printed(() => Example.Program.Run(40));
                Assert.Equal(rows, inv.GetHeight());
                Assert.True(flint.m_gridPos.y < rows);
                Assert.Contains("moved into free slots", log);
                // A value of "0" marks the character as having no extra rows left.
                Assert.Equal("0", me.m_customData["ed_invrows"]);
            }
            finally
            {
                inv.RemoveItem(flint);
                if (!saved) me.m_customData.Remove("ed_invrows");
            }
        }

        [Fact]
        public void InventoryPanelsWearTheChosenSkinAndGetTheirLookBack()
        {
            Mod.Start();
            InventoryGui gui = InventoryGui.instance;
            // The skin setting is a shared ConfigEntry, so its old value is kept and restored in
            // finally.
            var skin = Game4.Setting<string>("Window", "WindowSkin");
            var chests = Traverse.Create(T("InventoryLook")).Field("Chests").GetValue<BepInEx.Configuration.ConfigEntry<bool>>();
            string oldSkin = skin.Value;
            Color Of(RectTransform rt) => rt.GetComponent<Image>().color;
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"));
            try
            {
                skin.Value = "Plain";
                gui.Show(chest.GetComponent<Container>());
                Example.Program.Run(40);
                ColorUtility.TryParseHtmlString(Game4.Setting<string>("Window", "PanelColour").Value, out Color brown);
                float opacity = Game4.Setting<float>("Window", "WindowOpacity").Value;
                // With the Plain skin the chest panel takes PanelColour's RGB and WindowOpacity as
                // its alpha.
                Assert.Equal(new Color(brown.r, brown.g, brown.b, opacity), Of(gui.m_container));
                // Turning the Chests option off must give the chest panel its own look back, even
                // while the Plain skin is on.
                chests.Value = false;                              // the chest's own look comes back
                Example.Program.Run(40);
                Assert.Equal(Color.white, Of(gui.m_container));    // the stand-in's panels are plain white
                // Switching to the Game skin switches the Brown option off at once, checked before
                // any run; the player panel then keeps the game's look but takes the window
                // opacity as its alpha.
                skin.Value = "Game";                               // brown goes with it, and the game's panels fade
                Assert.False(Traverse.Create(T("InventoryLook")).Field("Brown").GetValue<BepInEx.Configuration.ConfigEntry<bool>>().Value);
                Example.Program.Run(40);
                Assert.Equal(opacity, Of(gui.m_player).a, 3);
            }
            finally
            {
                skin.Value = oldSkin;
                chests.Value = true;
                gui.Hide();
                Object.Destroy(chest);
                Example.Program.Run(40);
            }
        }

        [Fact]
        public void TheCraftingPanelWearsTheWindowLookAndFadesBehindAnOpenDialog()
        {
            Player me = Give.Me;
            InventoryGui gui = InventoryGui.instance;
            var skin = Game4.Setting<string>("Window", "WindowSkin");
            var fade = Game4.Setting<bool>("Window", "FadeBehindDialogsOn");
            string oldSkin = skin.Value;
            bool oldFade = fade.Value;
            // The bench stands two units to the player's left so the Interact call below is close
            // enough to succeed.
            GameObject bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), me.transform.position + Vector3.left * 2f, Quaternion.identity);
            try
            {
                skin.Value = "Plain";
                fade.Value = true;
                // Interact returns true only if the bench opened, which is what makes the crafting
                // panel visible.
                Assert.True(bench.GetComponent<CraftingStation>().Interact(me, false, false));
                Example.Program.Run(40);
                ColorUtility.TryParseHtmlString(Game4.Setting<string>("Window", "PanelColour").Value, out Color brown);
                Color panel = new Color(brown.r, brown.g, brown.b, Game4.Setting<float>("Window", "WindowOpacity").Value);
                Assert.Equal(panel, gui.m_crafting.GetComponent<Image>().color);
                // the skills dialog opens over it: the panel fades behind it
                gui.m_player.Find("Skills").GetComponent<Button>().onClick.Invoke();
                Example.Program.Run(40);
                // With FadeBehindDialogsOn set, the crafting panel's CanvasGroup alpha drops to
                // FadeBehindOpacity while the skills dialog is open over it.
                Assert.Equal(Game4.Setting<float>("Window", "FadeBehindOpacity").Value, gui.m_crafting.GetComponent<CanvasGroup>().alpha);
            }
            finally
            {
                skin.Value = oldSkin;
                fade.Value = oldFade;
                gui.Hide();
                Object.Destroy(bench);
                Example.Program.Run(40);
            }
        }

        [Fact]
        public void TheSkillsDialogGetsARingAndTheWindowsBrownOnItsBox()
        {
            Mod.Start();
            InventoryGui gui = InventoryGui.instance;
            var skin = Game4.Setting<string>("Window", "WindowSkin");
            string oldSkin = skin.Value;
            try
            {
                skin.Value = "Plain";
                // Show(null) opens the inventory with no container, which is enough to reach the
                // skills button.
                gui.Show(null);
                gui.m_player.Find("Skills").GetComponent<Button>().onClick.Invoke();
                Example.Program.Run(40);
                RectTransform box = (RectTransform)gui.m_skillsDialog.transform.Find("Bkg");
                // Being in _dialogRings shows the dialog's Bkg box was given the ring decoration.
                Assert.Contains(box, Traverse.Create(T("InventoryLook")).Field("_dialogRings").GetValue<System.Collections.Generic.HashSet<RectTransform>>());
                ColorUtility.TryParseHtmlString(Game4.Setting<string>("Window", "PanelColour").Value, out Color brown);
                Assert.Equal(new Color(brown.r, brown.g, brown.b, Game4.Setting<float>("Window", "WindowOpacity").Value), box.GetComponent<Image>().color);
                // overrideSorting lets the dialog's Canvas draw above the other windows regardless
                // of hierarchy order.
                Assert.True(gui.m_skillsDialog.GetComponent<Canvas>().overrideSorting);   // it stands above the other windows
            }
            finally
            {
                skin.Value = oldSkin;
                gui.Hide();
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void ChestWindowMovesWithCtrlDragAndRemembersWhere()
        {
            Mod.Start();
            InventoryGui gui = InventoryGui.instance;
            var snap = Game4.Setting<bool>("Window", "ChestUnderInventory");
            var offset = Game4.Setting<Vector2>("Window", "ChestWindowOffset");
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"));
            Container box = chest.GetComponent<Container>();
            try
            {
                // With ChestUnderInventory off the chest window is free to move and shows its drag
                // hint.
                snap.Value = false;
                gui.Show(box);
                Example.Program.Run(2);
                Vector2 at = gui.m_container.anchoredPosition;
                Text hint = gui.m_container.GetComponentsInChildren<Text>(true).Single(t => t.name == "EDChestHint");
                Assert.Equal("Shift + drag to move", hint.text);   // [Vault] DragKey: Left Shift
                Assert.True(hint.gameObject.activeSelf);
                Corners(gui.m_container, out float top, out _, out float mid);
                // The press starts 20 units below the window's top edge at its middle, a point
                // inside the chest window.
                Input.SetMousePosition(new Vector3(mid, top - 20f, 0f));
                Input.SetKey(KeyCode.LeftShift, true);
                Input.SetKey(KeyCode.Mouse0, true);
                // The drag runs over three stages: press with Shift held, move by (+100, -50),
                // release; each gets its own run so every change is seen on a separate step.
                Example.Program.Run(1);
                Input.SetMousePosition(new Vector3(mid + 100f, top - 70f, 0f));
                Example.Program.Run(1);
                Input.SetKey(KeyCode.Mouse0, false);
                Example.Program.Run(2);
                // The stored offset equals the pointer's travel, (100, -50), and the window's
                // anchoredPosition moves by the same amount.
                Assert.Equal(new Vector2(100f, -50f), offset.Value);
                Assert.Equal(at + new Vector2(100f, -50f), gui.m_container.anchoredPosition);
                // Under the inventory again: no dragging, and no hint.
                snap.Value = true;
                Example.Program.Run(2);
                Assert.False(hint.gameObject.activeSelf);
            }
            finally
            {
                // Keys are released in finally, so later tests never start with the mouse button
                // or Shift still held.
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.LeftShift, false);
                snap.Value = true;
                offset.Value = Vector2.zero;
                gui.Hide();
                Object.Destroy(chest);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void SlotsOfTheInventoryAndHotbarGetFramesAndAnAngelicItemGlows()
        {
            Inventory bag = Give.Me.GetInventory();
            InventoryGui gui = InventoryGui.instance;
            // The console command adds an Angelic bronze sword to the bag; Last picks the newest
            // item carrying the angelic marker, which is the one just spawned.
            Assert.Contains("Spawned Angelic", Mod.Typed("eternal_angelic spawn SwordBronze"));
            ItemDrop.ItemData sword = bag.GetAllItems().Last(i => i.m_customData.ContainsKey("eternal_angelic_item"));
            try
            {
                gui.Show(null);
                string log = Mod.Printed(() => Example.Program.Run(40));
                // The run must not log any warning about the window fit.
                Assert.DoesNotContain(log.Split('\n'), l => l.StartsWith("[Warning") && l.Contains("Window fit"));
                Transform slots = Traverse.Create(gui).Field("m_playerGrid").GetValue<InventoryGrid>().m_gridRoot;
                // The grid holds one child per cell, width times height.
                Assert.Equal(bag.GetWidth() * bag.GetHeight(), slots.childCount);
                // Every inventory slot and every hotbar slot must carry an EDSlotFrame child.
                foreach (Transform slot in slots.Cast<Transform>().Concat(Hud.instance.m_rootObject.transform.Find("HotKeyBar").Cast<Transform>()))
                    Assert.NotNull(slot.Find("EDSlotFrame"));
                // Children run row by row, so grid position (x, y) is child y * width + x; with
                // width 8, slot (2, 1) is child 10.
                Transform glow = slots.GetChild(sword.m_gridPos.y * bag.GetWidth() + sword.m_gridPos.x).Find("Eternal_Angelic_SlotGlow");
                Assert.True(glow.gameObject.activeSelf);
            }
            finally
            {
                gui.Hide();
                bag.RemoveItem(sword);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void ATallChestShowsFiveRowsAndTheWheelScrollsItARow()
        {
            Mod.Start();
            InventoryGui gui = InventoryGui.instance;
            var size = Game4.Setting<string>("Window", "piece_chest_wood");
            string old = size.Value;
            // The chest size setting is keyed by prefab name; "8x20" is read as 8 columns by 20
            // rows.
            size.Value = "8x20";   // the wood chest, made 20 rows tall
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"));
            Container box = chest.GetComponent<Container>();
            var grid = Traverse.Create(gui).Field("m_containerGrid").GetValue<InventoryGrid>();
            try
            {
                gui.Show(box);
                Example.Program.Run(20);
                Corners((RectTransform)grid.transform, out float top, out float bottom, out float mid);
                Assert.True(grid.GetComponent<RectMask2D>().enabled);
                // The expected padding uses 70 units per row with five rows shown: 280 - 5 * 70 =
                // -70 in the second component, which RectMask2D reads as the bottom.
                Assert.Equal(new Vector4(0f, 280f - 5 * 70f, 0f, 0f), grid.GetComponent<RectMask2D>().padding);
                Assert.True(grid.transform.Find("EDScrollBar").gameObject.activeSelf);
                Vector2 at = grid.m_gridRoot.anchoredPosition;
                // The wheel works only over the grid, so the pointer is put at the grid's centre
                // first.
                Input.SetMousePosition(new Vector3(mid, (top + bottom) * 0.5f, 0f));
                Input.SetMouseScrollDelta(new Vector2(0f, -1f));
                Example.Program.Run(1);
                // The scroll delta is cleared after one step so the same tick is not applied
                // again; one tick down moves the root up 70, exactly one row.
                Input.SetMouseScrollDelta(Vector2.zero);
                Example.Program.Run(1);
                Assert.Equal(at + new Vector2(0f, 70f), grid.m_gridRoot.anchoredPosition);
            }
            finally
            {
                Input.SetMouseScrollDelta(Vector2.zero);
                size.Value = old;
                gui.Hide();
                Object.Destroy(chest);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void TraderWindowMovesWithShiftDragAndRemembersWhere()
        {
            Mod.Start();
            StoreGui store = StoreGui.instance;
            var offset = Game4.Setting<Vector2>("Vault", "WindowOffset");
            var trader = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).GetComponent<Trader>();
            try
            {
                // Interacting with the trader opens StoreGui, whose root panel is the window being
                // dragged.
                trader.Interact(Give.Me, false, false);
                Example.Program.Run(2);
                RectTransform window = (RectTransform)store.m_rootPanel.transform;
                Vector2 was = window.anchoredPosition;
                // The drag starts at a point the test takes to lie over the store window; it moves
                // (+100, -50) while Shift and the left button are held.
                Input.SetMousePosition(new Vector3(960f, 540f, 0f));
                Input.SetKey(KeyCode.LeftShift, true);
                Input.SetKey(KeyCode.Mouse0, true);
                Example.Program.Run(1);
                Input.SetMousePosition(new Vector3(1060f, 490f, 0f));
                Example.Program.Run(1);
                Input.SetKey(KeyCode.Mouse0, false);
                Example.Program.Run(2);
                // The move is stored in the Vault section's WindowOffset, not in the chest
                // window's setting.
                Assert.Equal(new Vector2(100f, -50f), offset.Value);
                Assert.Equal(was + new Vector2(100f, -50f), window.anchoredPosition);
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.LeftShift, false);
                offset.Value = Vector2.zero;
                store.Hide();
                Object.Destroy(trader.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void SavedHudLayoutMovesAndSizesAPartAndTheLayoutKeyEditsIt()
        {
            Mod.Start();
            var saved = Game4.Setting<string>("Window", "HudLayout");
            string old = saved.Value;
            Hud hud = Hud.instance;
            var part = (RectTransform)hud.m_rootObject.transform.Find("HealthPanel");
            Vector2 at = part.anchoredPosition;
            // One press means key down for one step and key up for the next, so the layout code
            // sees a single down edge.
            void Press(KeyCode key) { Input.SetKey(key, true); Example.Program.Run(1); Input.SetKey(key, false); Example.Program.Run(1); }
            try
            {
                // Entries that are not parts are ignored; HealthPanel is moved by (40, -20), and
                // its size of 9 is held to the 0.3..4 range, giving 4.
                saved.Value = "junk;=1,2,3,4;hud/HealthPanel=40,-20,0,9";   // the size is held to 0.3..4
                // Applying the saved layout may take several runs, so this waits up to 60 rounds
                // until the panel actually moves.
                for (int i = 0; i < 60 && part.anchoredPosition == at; i++) Example.Program.Run(20);
                Assert.Equal(at + new Vector2(40f, -20f), part.anchoredPosition);
                Assert.Equal(Vector3.one * 4f, part.localScale);
                // Layout mode: the wheel over a part sizes it by a tenth (what was not a part is dropped), Delete puts it back; leaving saves.
                Assert.Contains("HUD layout: on", Mod.Printed(() => Press(KeyCode.F8)));
                Corners(part, out float top, out float bottom, out float mid);
                Input.SetMousePosition(new Vector3(mid, (top + bottom) * 0.5f, 0f));
                Input.SetMouseScrollDelta(new Vector2(0f, -1f));
                Example.Program.Run(1);
                Input.SetMouseScrollDelta(Vector2.zero);
                // One tick down takes a tenth off the size, 4 to 3.9; saving then rewrites the
                // layout string with only the real part, so the junk entries are gone.
                Assert.Equal("hud/HealthPanel=40,-20,0,3.9", saved.Value);
                // Delete restores the part under the pointer; leaving with F8 saves an empty
                // layout, and the panel goes back to its first position and a scale of one.
                Press(KeyCode.Delete);
                string log = Mod.Printed(() => Press(KeyCode.F8));
                Assert.Contains("HUD layout: done, saved.", log);
                Assert.Equal("", saved.Value);
                Example.Program.Run(10);
                Assert.Equal(at, part.anchoredPosition);
                Assert.Equal(Vector3.one, part.localScale);
            }
            finally
            {
                Input.SetMouseScrollDelta(Vector2.zero);
                saved.Value = old;
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void HotbarSitsUnderTheCompassAndCtrlDragMovesIt()
        {
            Mod.Start();
            var under = Game4.Setting<bool>("Window", "HotbarUnderCompass");
            var offset = Game4.Setting<Vector2>("Window", "HotbarOffset");
            var bar = (RectTransform)Hud.instance.m_rootObject.transform.Find("HotKeyBar");
            float CompassBottom() => Traverse.Create(T("Compass")).Method("BottomPx").GetValue<float>();
            try
            {
                // The long run lets the hotbar settle under the compass before its edges are
                // measured.
                Example.Program.Run(130);
                Corners(bar, out float top, out _, out float mid);
                // By default the hotbar's top sits 20 units below the compass bottom reported by
                // Compass.BottomPx, centred on the screen.
                Assert.Equal(CompassBottom() - 20f, top, 1);
                Assert.Equal(Screen.width * 0.5f, mid, 1);
                // The Ctrl drag starts 10 units below the bar's top and moves (+40, -30); the
                // stored offset and the bar's corners both shift by that amount.
                Input.SetMousePosition(new Vector3(mid, top - 10f, 0f));
                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.Mouse0, true);
                Example.Program.Run(1);
                Input.SetMousePosition(new Vector3(mid + 40f, top - 40f, 0f));
                Example.Program.Run(1);
                Input.SetKey(KeyCode.Mouse0, false);
                Example.Program.Run(2);
                Assert.Equal(new Vector2(40f, -30f), offset.Value);
                Corners(bar, out float top2, out _, out float mid2);
                Assert.Equal(top - 30f, top2, 1);
                Assert.Equal(mid + 40f, mid2, 1);
                // Off, and not moved: the game's own place.
                Input.SetKey(KeyCode.LeftControl, false);
                // With HotbarUnderCompass off and the offset cleared, the bar returns to the
                // anchoredPosition (40, -40) the test expects as the game's own.
                under.Value = false;
                offset.Value = Vector2.zero;
                Example.Program.Run(2);
                Assert.Equal(new Vector2(40f, -40f), bar.anchoredPosition);
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.LeftControl, false);
                under.Value = true;
                offset.Value = Vector2.zero;
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void TargetBarShowsTheCreatureLastHitButNeverABoss()
        {
            Player me = Give.Me;
            Character body = Rest.Spawn("Greyling", me.transform.position + new Vector3(4f, 0f, 0f));
            // Level 3 gives the test its numbers: three times a Greyling's 40 is 120 health, and
            // the 30 damage below leaves 90.
            body.SetLevel(3);
            try
            {
                var hit = new HitData();
                hit.m_damage.m_damage = 30f;
                hit.SetAttacker(me);
                body.Damage(hit);
                Example.Program.Run(2);
                GameObject root = GameObject.Find("EDTargetBar");
                Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha);
                var texts = root.GetComponentsInChildren<Text>(true);
                Assert.Contains(texts, t => t.text == "90 / 120");   // three times a Greyling's 40
                Assert.Contains(texts, t => t.text.EndsWith(" **"));   // three stars: two marks
                // The fill's right anchor is the health fraction: 90 / 120 = 0.75.
                Assert.Equal(0.75f, root.GetComponentsInChildren<Image>(true).Single(i => i.name == "Fill").rectTransform.anchorMax.x, 3);
                // Marking the creature as a boss must hide the bar at once, even though it was the
                // last one hit.
                body.m_boss = true;
                Example.Program.Run(2);
                Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
                body.m_boss = false;
                // A creature 80 units away also hides the bar, so both the boss rule and the
                // distance rule are checked.
                body.transform.position = me.transform.position + new Vector3(80f, 0f, 0f);   // out of reach
                Example.Program.Run(2);
                Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
            }
            finally { Object.Destroy(body.gameObject); Example.Program.Run(2); }
        }

        [Fact]
        public void BossBarsStackJustUnderTheHotbar()
        {
            Player me = Give.Me;
            // The two bosses stand six units on either side of the player so that both get plates.
            Character eikthyr = Rest.Spawn("Eikthyr", me.transform.position + new Vector3(6f, 0f, 0f));
            Character fader = Rest.Spawn("Fader", me.transform.position + new Vector3(-6f, 0f, 0f));
            var bar = (RectTransform)Hud.instance.m_rootObject.transform.Find("HotKeyBar");
            try
            {
                Example.Program.Run(3);
                // the game's plates of the two bosses near the player, in the order they came
                RectTransform[] plates = EnemyHud.instance.GetComponentsInChildren<Image>().Select(i => i.rectTransform).ToArray();
                Assert.Equal(2, plates.Length);
                Corners(bar, out _, out float under, out float mid);
                Corners(plates[0], out float top, out float bottom, out float centre);
                // The first plate's top sits 6 units under the hotbar's bottom, and the second 6
                // units under the first; both are centred on the hotbar.
                Assert.Equal(under - 6f, top, 1);
                Assert.Equal(mid, centre, 1);
                Corners(plates[1], out float top2, out _, out float centre2);
                Assert.Equal(bottom - 6f, top2, 1);
                Assert.Equal(mid, centre2, 1);
            }
            finally { Object.Destroy(eikthyr.gameObject); Object.Destroy(fader.gameObject); Example.Program.Run(2); }
        }

        [Fact]
        public void ExperienceBarShowsLevelAndProgressAndCheersALevelUp()
        {
            Player me = Give.Me;
            // TryGetValue leaves old null when the key is missing, and the finally block then
            // removes the key instead of restoring it.
            me.m_customData.TryGetValue("eternal_exp", out string old);
            try
            {
                // The experience total is read from this custom-data key as text.
                me.m_customData["eternal_exp"] = "250.5";
                Example.Program.Run(40);
                GameObject root = GameObject.Find("EDEternalXpBar");
                Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha);
                Transform row = root.transform.Find("Box/Eternal");
                // 250.5 = 100 (level 1) + 107 (level 2) + 43.5 of the 114.49 level 3 needs.
                Assert.Equal("Eternal 3   43 / 115", row.Find("Text").GetComponent<Text>().text);
                Assert.Equal(43.5f / 114.49f, ((RectTransform)row.Find("Back/Fill")).anchorMax.x, 2);
                // 400 passes the 321.49 that levels 1 to 3 need together, so this step must
                // announce level 4 through Give.Said.
                me.m_customData["eternal_exp"] = "400";
                Example.Program.Run(40);
                Assert.StartsWith("Eternal level 4", Give.Said);
                // A huge total reaches the top level, where the text ends in "highest level" and
                // the fill is full.
                me.m_customData["eternal_exp"] = "1e12";          // at the top
                Example.Program.Run(40);
                Assert.EndsWith("   highest level", row.Find("Text").GetComponent<Text>().text);
                Assert.Equal(1f, ((RectTransform)row.Find("Back/Fill")).anchorMax.x);
                // Turning XpBar off fades the bar to alpha 0 rather than removing it.
                Game4.Setting<bool>("Window", "XpBar").Value = false;
                Example.Program.Run(2);
                Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
            }
            finally
            {
                Game4.Setting<bool>("Window", "XpBar").Value = true;
                if (old == null) me.m_customData.Remove("eternal_exp"); else me.m_customData["eternal_exp"] = old;
                Example.Program.Run(40);
            }
        }

        [Fact]
        public void LoadingScreenGetsARuneBarThatFillsWhileItShows()
        {
            Mod.Start();
            var setting = Game4.Setting<bool>("Window", "RuneLoadingBar");
            Player me = Player.m_localPlayer;
            Vector3 home = me.transform.position;
            Transform screen = Hud.instance.m_loadingScreen.transform;
            try
            {
                // a long teleport shows the loading screen (the fast teleport leaves 0.4 s of it), and the bar fills while it shows
                Assert.True(me.TeleportTo(home + Vector3.right * 2f, Quaternion.identity, true));
                Example.Program.Run(8);
                Transform bar = screen.Find("EDRuneBar");
                Assert.NotNull(bar);
                RectTransform fill = (RectTransform)bar.Find("Track/Fill");
                // After eight runs the fill has some width between 1 and 640; after eight more it
                // must be wider.
                float width = fill.sizeDelta.x;
                Assert.InRange(width, 1f, 640f);
                Example.Program.Run(8);
                Assert.True(fill.sizeDelta.x > width);
                // Once the teleport ends the screen hides and the fill is reset to zero for the
                // next showing.
                Example.Program.Run(12);                // there: hidden, it starts over
                Assert.False(me.IsTeleporting());
                Assert.Equal(0f, fill.sizeDelta.x);
                Assert.True(me.TeleportTo(home, Quaternion.identity, true));
                // Switching the setting off in the middle of a second teleport scales the bar to
                // zero instead of removing it, and no second EDRuneBar may be created.
                setting.Value = false;
                Example.Program.Run(2);
                Assert.Equal(Vector3.zero, bar.localScale);
                Assert.Single(screen.GetComponentsInChildren<Transform>(true), t => t.name == "EDRuneBar");
            }
            finally
            {
                setting.Value = true;
                // The final runs let the setting take effect and the teleport finish before the
                // player is put back home.
                Example.Program.Run(30);
                me.transform.position = home;
            }
        }
    }
}
