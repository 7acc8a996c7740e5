using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Eternal.Tests
{
    // Window and HUD features: inventory rows, the inventory look, the chest window, the HUD layout,
    // the hotbar place, the target bar, the experience bar and the loading bar.
    public class HudMoreTests
    {
        private static Type T(string name) => AccessTools.TypeByName("BrareVia." + name);

        private static RectTransform Panel(string name, Vector2 at, Vector2 size, Transform parent = null, bool image = true)
        {
            var go = image ? new GameObject(name, typeof(RectTransform), typeof(Image)) : new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            if (parent != null) rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = at;
            if (image) go.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.8f);
            return rt;
        }

        private static void Corners(RectTransform rt, out float top, out float bottom, out float mid)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            top = Mathf.Max(c[1].y, c[2].y); bottom = Mathf.Min(c[0].y, c[3].y); mid = (c[0].x + c[2].x) * 0.5f;
        }

        [Fact]
        public void OldExtraInventoryRowsEmptyIntoFreeSlotsAndGo()
        {
            Player me = Give.Me;
            Inventory inv = me.GetInventory();
            int rows = inv.GetHeight();
            bool saved = me.m_customData.ContainsKey("ed_invrows");
            var pkg = new ZPackage();
            me.Save(pkg);
            pkg.SetPos(0);
            me.Load(pkg);
            Assert.Equal(rows + 8, inv.GetHeight());
            ItemDrop.ItemData flint = inv.AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 3);
            try
            {
                flint.m_gridPos = new Vector2i(2, rows + 5);
                string log = Mod.Printed(() => Example.Program.Run(40));
                Assert.Equal(rows, inv.GetHeight());
                Assert.True(flint.m_gridPos.y < rows);
                Assert.Contains("moved into free slots", log);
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
            var skin = Game4.Setting<string>("Window", "WindowSkin");
            var chests = Traverse.Create(T("InventoryLook")).Field("Chests").GetValue<BepInEx.Configuration.ConfigEntry<bool>>();
            string oldSkin = skin.Value;
            gui.m_player = Panel("T6Player", Vector2.zero, new Vector2(600f, 300f));
            gui.m_container = Panel("T6Container", Vector2.zero, new Vector2(600f, 300f));
            gui.m_crafting = Panel("T6Crafting", Vector2.zero, new Vector2(600f, 300f));
            Color Of(RectTransform rt) => rt.GetComponent<Image>().color;
            try
            {
                skin.Value = "Plain";
                gui.Show(null);
                Example.Program.Run(40);
                ColorUtility.TryParseHtmlString(Game4.Setting<string>("Window", "PanelColour").Value, out Color brown);
                float opacity = Game4.Setting<float>("Window", "WindowOpacity").Value;
                Assert.Equal(new Color(brown.r, brown.g, brown.b, opacity), Of(gui.m_container));
                Assert.Equal(new Color(brown.r, brown.g, brown.b, opacity), Of(gui.m_crafting));
                chests.Value = false;                              // the chest's own look comes back
                Example.Program.Run(40);
                Assert.Equal(new Color(1f, 1f, 1f, 0.8f), Of(gui.m_container));
                skin.Value = "Game";                               // brown goes with it, and the game's panels fade
                Assert.False(Traverse.Create(T("InventoryLook")).Field("Brown").GetValue<BepInEx.Configuration.ConfigEntry<bool>>().Value);
                Example.Program.Run(40);
                Assert.Equal(0.8f * opacity, Of(gui.m_player).a, 3);
            }
            finally
            {
                skin.Value = oldSkin;
                chests.Value = true;
                gui.Hide();
                Example.Program.Run(40);
                foreach (RectTransform rt in new[] { gui.m_player, gui.m_container, gui.m_crafting }) Object.Destroy(rt.gameObject);
                gui.m_player = gui.m_container = gui.m_crafting = null;
                Example.Program.Run(1);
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
            gui.m_container = Panel("T6ChestWindow", new Vector2(960f, 300f), new Vector2(600f, 300f));
            try
            {
                snap.Value = false;
                gui.Show(box);
                Example.Program.Run(2);
                Text hint = gui.m_container.GetComponentsInChildren<Text>(true).Single(t => t.name == "EDChestHint");
                Assert.Equal("Shift + drag to move", hint.text);   // [Vault] DragKey: Left Shift
                Assert.True(hint.gameObject.activeSelf);
                Input.SetMousePosition(new Vector3(900f, 300f, 0f));
                Input.SetKey(KeyCode.LeftShift, true);
                Input.SetKey(KeyCode.Mouse0, true);
                Example.Program.Run(1);
                Input.SetMousePosition(new Vector3(1000f, 250f, 0f));
                Example.Program.Run(1);
                Input.SetKey(KeyCode.Mouse0, false);
                Example.Program.Run(2);
                Assert.Equal(new Vector2(100f, -50f), offset.Value);
                Assert.Equal(new Vector2(1060f, 250f), gui.m_container.anchoredPosition);
                // Under the inventory again: no dragging, and no hint.
                snap.Value = true;
                Example.Program.Run(2);
                Assert.False(hint.gameObject.activeSelf);
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.LeftShift, false);
                snap.Value = true;
                offset.Value = Vector2.zero;
                gui.Hide();
                Object.Destroy(gui.m_container.gameObject);
                gui.m_container = null;
                Object.Destroy(chest);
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
            RectTransform part = Panel("T6Gauge", new Vector2(100f, 50f), new Vector2(200f, 40f), hud.m_rootObject.transform, false);
            void Press(KeyCode key) { Input.SetKey(key, true); Example.Program.Run(1); Input.SetKey(key, false); Example.Program.Run(1); }
            try
            {
                saved.Value = "junk;=1,2,3,4;hud/T6Gauge=40,-20,0,9";   // the size is held to 0.3..4
                for (int i = 0; i < 60 && part.anchoredPosition == new Vector2(100f, 50f); i++) Example.Program.Run(20);
                Assert.Equal(new Vector2(140f, 30f), part.anchoredPosition);
                Assert.Equal(Vector3.one * 4f, part.localScale);
                // Layout mode: the wheel over a part sizes it by a tenth (what was not a part is dropped), Delete puts it back; leaving saves.
                Assert.Contains("HUD layout: on", Mod.Printed(() => Press(KeyCode.F8)));
                Corners(part, out float top, out float bottom, out float mid);
                Input.SetMousePosition(new Vector3(mid, (top + bottom) * 0.5f, 0f));
                Input.SetMouseScrollDelta(new Vector2(0f, -1f));
                Example.Program.Run(1);
                Input.SetMouseScrollDelta(Vector2.zero);
                Assert.Equal("hud/T6Gauge=40,-20,0,3.9", saved.Value);
                Press(KeyCode.Delete);
                string log = Mod.Printed(() => Press(KeyCode.F8));
                Assert.Contains("HUD layout: done, saved.", log);
                Assert.Equal("", saved.Value);
                Example.Program.Run(10);
                Assert.Equal(new Vector2(100f, 50f), part.anchoredPosition);
                Assert.Equal(Vector3.one, part.localScale);
            }
            finally
            {
                Input.SetMouseScrollDelta(Vector2.zero);
                saved.Value = old;
                Object.Destroy(part.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void HotbarSitsUnderTheCompassAndCtrlDragMovesIt()
        {
            Mod.Start();
            var under = Game4.Setting<bool>("Window", "HotbarUnderCompass");
            var offset = Game4.Setting<Vector2>("Window", "HotbarOffset");
            RectTransform bar = Panel("HotKeyBar", new Vector2(300f, 200f), new Vector2(600f, 70f), null, false);
            bar.gameObject.AddComponent<HotkeyBar>();
            float CompassBottom() => Traverse.Create(T("Compass")).Method("BottomPx").GetValue<float>();
            try
            {
                Example.Program.Run(130);
                Corners(bar, out float top, out _, out float mid);
                Assert.Equal(CompassBottom() - 20f, top, 1);
                Assert.Equal(Screen.width * 0.5f, mid, 1);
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
                under.Value = false;
                offset.Value = Vector2.zero;
                Example.Program.Run(2);
                Assert.Equal(new Vector2(300f, 200f), bar.anchoredPosition);
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.LeftControl, false);
                under.Value = true;
                offset.Value = Vector2.zero;
                Object.Destroy(bar.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void TargetBarShowsTheCreatureLastHitButNeverABoss()
        {
            Player me = Give.Me;
            var body = Game4.Creature("Greyling", me.transform.position + new Vector3(4f, 0f, 0f)).GetComponent<Humanoid>();
            body.SetMaxHealth(100f);
            body.SetHealth(100f);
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
                Assert.Contains(texts, t => t.text == "70 / 100");
                Assert.Contains(texts, t => t.text.EndsWith(" **"));   // three stars: two marks
                Assert.Equal(0.7f, root.GetComponentsInChildren<Image>(true).Single(i => i.name == "Fill").rectTransform.anchorMax.x, 3);
                body.m_boss = true;
                Example.Program.Run(2);
                Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
                body.m_boss = false;
                body.transform.position = me.transform.position + new Vector3(80f, 0f, 0f);   // out of reach
                Example.Program.Run(2);
                Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
            }
            finally { Object.Destroy(body.gameObject); Example.Program.Run(2); }
        }

        [Fact]
        public void ExperienceBarShowsLevelAndProgressAndCheersALevelUp()
        {
            Player me = Give.Me;
            me.m_customData.TryGetValue("eternal_exp", out string old);
            try
            {
                me.m_customData["eternal_exp"] = "250.5";
                Example.Program.Run(40);
                GameObject root = GameObject.Find("EDEternalXpBar");
                Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha);
                Transform row = root.transform.Find("Box/Eternal");
                // 250.5 = 100 (level 1) + 107 (level 2) + 43.5 of the 114.49 level 3 needs.
                Assert.Equal("Eternal 3   43 / 115", row.Find("Text").GetComponent<Text>().text);
                Assert.Equal(43.5f / 114.49f, ((RectTransform)row.Find("Back/Fill")).anchorMax.x, 2);
                me.m_customData["eternal_exp"] = "400";
                Example.Program.Run(40);
                Assert.StartsWith("Eternal level 4", Give.Said);
                me.m_customData["eternal_exp"] = "1e12";          // at the top
                Example.Program.Run(40);
                Assert.EndsWith("   highest level", row.Find("Text").GetComponent<Text>().text);
                Assert.Equal(1f, ((RectTransform)row.Find("Back/Fill")).anchorMax.x);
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
            RectTransform screen = Panel("LoadingScreen", Vector2.zero, new Vector2(1920f, 1080f), null, false);
            CanvasGroup group = screen.gameObject.AddComponent<CanvasGroup>();
            Hud.instance.m_loadingScreen = group;
            try
            {
                // half a second: with the zones around the player loaded it fills in about one
                Example.Program.Run(30);
                Transform bar = screen.Find("EDRuneBar");
                Assert.NotNull(bar);
                RectTransform fill = (RectTransform)bar.Find("Track/Fill");
                float width = fill.sizeDelta.x;
                Assert.InRange(width, 1f, 640f);
                Example.Program.Run(30);
                Assert.True(fill.sizeDelta.x > width);
                group.alpha = 0f;                       // hidden: it starts over
                Example.Program.Run(2);
                Assert.Equal(0f, fill.sizeDelta.x);
                group.alpha = 1f;
                setting.Value = false;
                Example.Program.Run(2);
                Assert.Equal(Vector3.zero, bar.localScale);
                Assert.Single(screen.GetComponentsInChildren<Transform>(true), t => t.name == "EDRuneBar");
            }
            finally
            {
                setting.Value = true;
                Hud.instance.m_loadingScreen = null;
                Object.Destroy(screen.gameObject);
                Example.Program.Run(2);
            }
        }
    }
}
