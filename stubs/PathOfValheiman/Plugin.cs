// Plain stand-in for the other mod Path of Valheiman: its plug-in, the settings Eternal reads by name, its routed
// loot RPC PT_LootKill (counted and logged), the flags it sets on creature ZDOs, its three azurite dusts registered
// with the game's ObjectDB and ZNetScene, its runic anvil PT_RunicAnvil (a piece with its container) registered with
// ZNetScene and the hammer's pieces, a UGUI bar with its "Skill tree" button and its "Settings" button whose
// click opens and closes a small popup of setting rows, and its merchants' rebuild of a trader's window as it opens.
// No rule of that mod is rebuilt.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace PathOfValheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "6.0.16")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        public static PathOfValheimanPlugin Instance;
        /// <summary>The PT_LootKill packages that arrived.</summary>
        public static int LootKills;
        public ConfigEntry<float> TreePower;
        public ConfigEntry<string> Preset;
        public ConfigEntry<bool> CreatureRarity, FreezeSkills;
        /// <summary>Its items, materials that stack.</summary>
        private static readonly string[] Dusts = { "PT_AzuriteDust", "PT_DivineAzuriteDust", "PT_CorruptedAzuriteDust" };
        private ZRoutedRpc _rpc;
        private ObjectDB _db;
        private GameObject _bar;
        private bool _store;
        private readonly HashSet<ZDO> _flagged = new HashSet<ZDO>();

        private void Awake()
        {
            Instance = this;
            TreePower = Config.Bind("Passive tree", "Tree power", 1f, "Strength of every tree node.");
            Config.Bind("Passive tree", "Cost to refund a point", 10f, "Coins a refunded point costs.");
            Config.Bind("Passive tree", "Free refunds", false, "Refunds cost nothing.");
            Config.Bind("Passive tree", "Maximum level", 200, "Highest character level.");
            FreezeSkills = Config.Bind("Passive tree", "Freeze vanilla skills", false, "Vanilla skills stop levelling.");
            CreatureRarity = Config.Bind("Creatures", "Creature rarity enabled", true, "Creatures can be Magic, Rare or Unique.");
            Preset = Config.Bind("Enemy Difficulty", "Difficulty preset", "Normal", "Preset of the difficulty system.");
            Config.Bind("Enemy Difficulty", "Difficulty system", true, "The difficulty system is on.");
            Config.Bind("Enemy Difficulty", "Meadows health multiplier", 1f, "Enemy health in the Meadows.");
            foreach (string biome in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" })
            {
                Config.Bind("Penetration", biome + " flat armor penetration", 0f, "Armour enemies of this biome ignore.");
                Config.Bind("Penetration", biome + " resist penetration", 0f, "Resistance enemies of this biome ignore.");
            }
        }

        private void Update()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _rpc)
            {
                _rpc = ZRoutedRpc.instance;
                _rpc.Register<ZPackage>("PT_LootKill", RPC_LootKill);
            }
            if (ObjectDB.instance != null && ObjectDB.instance != _db && ZNetScene.instance != null)
            {
                _db = ObjectDB.instance;
                RegisterItems();
            }
            // Every creature it knows carries its loot-event flag; a boss also its rolled flag and stars.
            foreach (Character c in Character.GetAllCharacters())
            {
                ZDO zdo = c != null && !c.IsPlayer() && c.m_nview != null ? c.m_nview.GetZDO() : null;
                if (zdo == null || !_flagged.Add(zdo)) continue;
                zdo.Set("pt.loot.event", true);
                if (!c.IsBoss()) continue;
                zdo.Set("pt.boss.rolled", true);
                zdo.Set("pt.boss.stars", Valheiman.Api.Creatures.Stars(c));
            }
            if (_bar == null && Player.m_localPlayer != null) _bar = MakeBar();
            // A trader's window that opens is rebuilt by its merchants' UI.
            if (StoreGui.IsVisible() && !_store) PassiveTree.Encounters.MerchantsUi.Rebuild(StoreGui.instance);
            _store = StoreGui.IsVisible();
        }

        // Its items and its anvil as the game's: templates under an inactive object, known to ObjectDB and ZNetScene by name.
        private void RegisterItems()
        {
            var templates = new GameObject("PT_Items");
            templates.SetActive(false);
            Object.DontDestroyOnLoad(templates);
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZNetScene.instance);
            foreach (string name in Dusts)
            {
                var go = new GameObject(name);
                go.transform.SetParent(templates.transform, false);
                go.AddComponent<ZNetView>();
                ItemDrop drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                drop.m_itemData.m_shared.m_maxStackSize = 999;
                drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
                drop.m_itemData.m_dropPrefab = go;
                _db.m_items.Add(go);
                ZNetScene.instance.m_prefabs.Add(go);
                named[name.GetStableHashCode()] = go;
            }
            _db.UpdateRegisters();
            // its runic anvil, a piece the hammer builds, whose container holds what is being worked
            var anvil = new GameObject("PT_RunicAnvil");
            anvil.transform.SetParent(templates.transform, false);
            anvil.AddComponent<ZNetView>();
            anvil.AddComponent<Piece>().m_name = "$piece_pt_runicanvil";
            anvil.AddComponent<Container>().m_name = "$piece_pt_runicanvil";
            ZNetScene.instance.m_prefabs.Add(anvil);
            named[anvil.name.GetStableHashCode()] = anvil;
            GameObject hammer = _db.GetItemPrefab("Hammer");
            if (hammer != null) hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(anvil);
        }

        private void RPC_LootKill(long sender, ZPackage pkg)
        {
            string kind = pkg.ReadString(), seed = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            int level = pkg.ReadInt(), stars = pkg.ReadInt();
            string prefab = pkg.ReadString();
            float mods = pkg.ReadSingle();
            LootKills++;
            Logger.LogInfo("PT_LootKill from " + sender + ": " + kind + " roll " + seed + " as '" + prefab + "' (lvl " + level + ", " + stars + "*, mods " + mods.ToString("0.##") + ").");
            PassiveTree.Loot.LootDrops.Grant(kind, prefab, at, level);
        }

        // The character window's top bar: a button captioned "Skill tree" that opens and closes the tree.
        private GameObject MakeBar()
        {
            var canvas = new GameObject("PoV_CharacterWindow", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            var bar = new GameObject("TopBar", typeof(RectTransform));
            bar.transform.SetParent(canvas.transform, false);
            bar.AddComponent<HorizontalLayoutGroup>();
            Button("SkillTreeButton", "Skill tree", bar.transform).onClick.AddListener(() => Valheiman.Api.Progression.TreeOpen = !Valheiman.Api.Progression.TreeOpen);
            // the settings popup hangs under its button, closed until a click opens it
            Button settings = Button("SettingsButton", "Settings", bar.transform);
            var popup = new GameObject("SettingsPopup", typeof(RectTransform));
            popup.transform.SetParent(settings.transform, false);
            popup.AddComponent<Image>();
            foreach (string row in new[] { "Tool slots", "Reset HUD cell positions", "Show the surroundings behind the character", "Move the camera to the item under the cursor" })
                Button("Row", row, popup.transform);
            popup.SetActive(false);
            settings.onClick.AddListener(() => popup.SetActive(!popup.activeSelf));
            return canvas;
        }

        private static Button Button(string name, string caption, Transform parent)
        {
            var button = new GameObject(name, typeof(RectTransform));
            button.transform.SetParent(parent, false);
            button.AddComponent<Image>();
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(button.transform, false);
            text.AddComponent<Text>().text = caption;
            return button.AddComponent<Button>();
        }
    }
}
