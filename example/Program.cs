// The start: does the loader's and the game's part for the plug-in, and no more. It points the
// loader's folders at ./run, adds BrareViaPlugin to a GameObject as the loader does, then, as the
// game does once a world loads, makes the game's singletons and a local player, and runs frames. Each line read from
// standard input is typed into the game: a line starting with '/' into the chat, any other into
// the console. It ends at end of input, destroying the plug-in so its OnDestroy runs. With the argument `pov` the
// stand-in for Path of Valheiman is loaded by name and added before BrareViaPlugin, as the loader does when both are installed;
// the stand-ins for the two HD texture mods are always installed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BrareVia;
using UnityEngine;
using Faction = Character.Faction;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Example
{
    public static class Program
    {
        const float Frame = 1f / 60f;

        public static void Main(string[] args)
        {
            GameObject loader = Start(Path.Combine(Directory.GetCurrentDirectory(), "run"), args.Contains("pov"));
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                System.Console.WriteLine("> " + line);
                Type(line);
            }
            Object.Destroy(loader);
            Run(1);
        }

        /// <summary>The loader's part: folders under root, the game, then the plug-in and its first frames.</summary>
        public static GameObject Start(string root, bool pov = false)
        {
            Paths.SetRoot(root);
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            if (pov) loader.AddComponent(System.Reflection.Assembly.Load("PathOfValheiman").GetType("PathOfValheiman.PathOfValheimanPlugin"));
            loader.AddComponent<NS_HDValheimTextures.HDValheimTexturesPlugin>();
            loader.AddComponent<ValheimHDTerrain.Mod>();
            loader.AddComponent<BrareViaPlugin>();
            Run(10);
            MakeGame();
            Run(300);
            return loader;
        }

        /// <summary>A line typed by the player, then a few frames.</summary>
        public static void Type(string line)
        {
            if (line.StartsWith("/")) global::Chat.instance.SubmitLine(line);
            else global::Console.instance.SubmitLine(line);
            Run(30);
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Step(Frame);
        }

        /// <summary>The game's part: a single-player server world with its singletons and a local player.</summary>
        static void MakeGame()
        {
            // The game's prefabs are templates: they sit under an inactive object, so none of them wakes up.
            var templates = new GameObject("_Prefabs");
            templates.SetActive(false);
            Object.DontDestroyOnLoad(templates);
            var prefabs = new Dictionary<string, GameObject>();
            foreach (var (name, type, stack) in Items) prefabs[name] = Item(templates, name, type, stack);
            foreach (var (name, kinds) in WorldObjects) prefabs[name] = WorldObject(templates, name, kinds);
            foreach (var (name, mind, faction, health) in Creatures) prefabs[name] = Creature(templates, name, mind, faction, health);
            foreach (var (name, path, kind, shader, size) in Parts) Part(prefabs[name], path, kind, shader, size);
            foreach (var (name, key) in Bosses)
            {
                var boss = prefabs[name].GetComponent<Character>();
                boss.m_boss = true;
                boss.m_defeatSetGlobalKey = key;
            }
            // the creatures' weaknesses and resistances
            foreach (var (name, modifiers) in Weaknesses) prefabs[name].GetComponent<Character>().m_damageModifiers = modifiers;
            // what the jobs compute from: trade values, weapons' damage and skill, gear's top quality, worn gear's armour (a shield's block power), food
            ItemDrop.ItemData.SharedData Shared(string name) => prefabs[name].GetComponent<ItemDrop>().m_itemData.m_shared;
            foreach (var (name, value) in Values) Shared(name).m_value = value;
            foreach (var (name, damage) in Damages) Shared(name).m_damages = damage;
            foreach (var (name, skill) in WeaponSkills) Shared(name).m_skillType = skill;
            foreach (var (name, quality) in TopQuality) Shared(name).m_maxQuality = quality;
            foreach (var (name, armour) in Armour)
                if (Shared(name).m_itemType == ItemType.Shield) Shared(name).m_blockPower = armour; else Shared(name).m_armor = armour;
            var berries = Shared("Raspberries");
            (berries.m_food, berries.m_foodStamina, berries.m_foodBurnTime) = (10f, 20f, 900f);
            // the mead's effect, and the arrows the bow shoots with its skill
            var healing = ScriptableObject.CreateInstance<SE_Stats>();
            (healing.name, healing.m_name, healing.m_ttl) = ("Potion_health_minor", "$se_potion_healthminor", 120f);
            Shared("MeadHealthMinor").m_consumeStatusEffect = healing;
            Shared("ArrowWood").m_ammoType = Shared("Bow").m_ammoType = "$ammo_arrows";
            // what a wooden arrow flies as once shot, falling as it goes, and the draugr archer whose default items are a bow and arrows
            var arrow = new GameObject("arrow_wood_projectile");
            arrow.transform.SetParent(templates.transform, false);
            arrow.AddComponent<Projectile>().m_gravity = 5f;
            Shared("ArrowWood").m_attack.m_attackProjectile = prefabs[arrow.name] = arrow;
            prefabs["Draugr_Ranged"].GetComponent<Humanoid>().m_defaultItems = new[] { prefabs["Bow"], prefabs["ArrowWood"] };
            // Eikthyr's altar takes two deer trophies; Haldor sells a few things
            var altar = prefabs["offeraltar_deer"].GetComponent<OfferingBowl>();
            (altar.m_bossItem, altar.m_bossItems, altar.m_bossPrefab) = (prefabs["TrophyDeer"].GetComponent<ItemDrop>(), 2, prefabs["Eikthyr"]);
            // the Elder's altar takes three ancient seeds
            var elder = prefabs["offeraltar_gdking"].GetComponent<OfferingBowl>();
            (elder.m_bossItem, elder.m_bossItems) = (prefabs["AncientSeed"].GetComponent<ItemDrop>(), 3);
            var haldor = prefabs["Haldor"].GetComponent<Trader>();
            haldor.m_name = "$npc_haldor";
            foreach (var (name, stack, price) in HaldorSells)
                haldor.m_items.Add(new Trader.TradeItem { m_prefab = prefabs[name].GetComponent<ItemDrop>(), m_stack = stack, m_price = price });
            // the player's body, which Thor borrows at the start temple
            prefabs["Player"] = WorldObject(templates, "Player", new[] { typeof(Player), typeof(VisEquipment), typeof(Rigidbody), typeof(CapsuleCollider) });
            prefabs["Beech_Sapling"].GetComponent<Plant>().m_grownPrefabs = new[] { prefabs["Beech1"] };
            // a raspberry bush gives a berry, and grows back five hours after it is picked
            (prefabs["RaspberryBush"].GetComponent<Pickable>().m_itemPrefab, prefabs["RaspberryBush"].GetComponent<Pickable>().m_respawnTimeMinutes) = (prefabs["Raspberries"], 300f);
            var portal = prefabs["portal_wood"].GetComponent<TeleportWorld>();
            portal.m_model = portal.transform.Find("small_portal").GetComponent<Renderer>();
            portal.m_target_found = portal.transform.Find("_target_found").gameObject;
            // its flames burn orange and its swirl draws in purple; found, it glows orange
            portal.m_colorTargetfound = new Color(1f, 0.55f, 0.15f);
            var flames = portal.m_target_found.transform.Find("blue flames").GetComponent<ParticleSystem>().main;
            flames.startColor = new Color(1f, 0.45f, 0.1f);
            var suck = portal.m_target_found.transform.Find("black_suck").GetComponent<ParticleSystem>().main;
            suck.startColor = new Color(0.45f, 0.15f, 0.7f);
            prefabs["piece_workbench"].GetComponent<CraftingStation>().m_name = "$piece_workbench";
            prefabs["Hammer"].GetComponent<PieceTable>().m_pieces.Add(prefabs["piece_workbench"]);
            Crafts(templates, prefabs);
            // what the player's look meets: a box of the thing's size standing on its point
            foreach (var (name, size) in Bodies)
            {
                var box = prefabs[name].AddComponent<BoxCollider>();
                (box.size, box.center) = (size, new Vector3(0f, size.y / 2f, 0f));
            }

            // As in a loaded scene, the lists are filled before the singletons wake up.
            var game = new GameObject("_GameMain");
            game.SetActive(false);
            game.AddComponent<ZNet>();
            var db = game.AddComponent<ObjectDB>();
            db.m_items.AddRange(prefabs.Values.Where(p => p.GetComponent<ItemDrop>() != null));
            db.m_StatusEffects.Add(healing);
            db.m_recipes.AddRange(Recipes.Select(r => RecipeFor(prefabs, r.Item1, r.Item2, r.Item3)));
            game.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs.Values);
            game.AddComponent<Game>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<EnvMan>();
            game.SetActive(true);
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("EnemyHud").AddComponent<EnemyHud>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            var menu = new GameObject("Menu").AddComponent<Menu>();
            (menu.m_root = new GameObject("Menu")).transform.SetParent(menu.transform, false);
            menu.m_root.SetActive(false);
            var inventory = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // its skills window, shut until the player opens it
            (inventory.m_skillsDialog = new GameObject("SkillsDialog", typeof(RectTransform)).AddComponent<SkillsDialog>()).transform.SetParent(inventory.transform, false);
            inventory.m_skillsDialog.gameObject.SetActive(false);
            new GameObject("StoreGui").AddComponent<StoreGui>().m_coinPrefab = db.GetItemPrefab("Coins").GetComponent<ItemDrop>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Console").AddComponent<global::Console>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            new GameObject("CinematicsManager").AddComponent<CinematicsManager>();
            // The loaded world: its generator and terrain, the camera the player looks through, the start temple at the spawn, the dungeon locations.
            new WorldGenerator();
            // the terrain square each zone loaded around the player has
            var zone = new GameObject("_Zone") { layer = LayerMask.NameToLayer("terrain") };
            zone.transform.SetParent(templates.transform, false);
            var ground = zone.AddComponent<Heightmap>();
            ground.m_width = 64;
            // drawn with the game's terrain material, its ground layers in one (blank) texture array
            ground.m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "Terrain" };
            ground.m_material.SetTexture("_DiffuseArrayTex", new Texture2DArray(256, 256, 16, TextureFormat.DXT5, true, false) { name = "DiffuseArray" });
            // and what spawns in it now and then: a boar in the meadows
            zone.AddComponent<SpawnSystem>().m_spawnLists.Add(zone.AddComponent<SpawnSystemList>());
            zone.GetComponent<SpawnSystemList>().m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefabs["Boar"], m_biome = Heightmap.Biome.Meadows, m_spawnInterval = 300f });
            ZoneSystem.instance.m_zonePrefab = zone;
            GameCamera.instance.gameObject.AddComponent<Camera>();
            GameCamera.instance.gameObject.tag = "MainCamera";
            foreach (var (name, floor, generated) in Locations)
                ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = Location(templates, name, floor, generated) });
            Insides(prefabs);
            ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation("StartTemple"), 0, new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f),
                Quaternion.identity, ZoneSystem.SpawnMode.Full, null);
            // Eikthyr's altar, beside the start temple
            Object.Instantiate(prefabs["offeraltar_deer"], new Vector3(-40f, WorldGenerator.instance.GetHeight(-40f, 0f), 0f), Quaternion.identity);
            // the Elder's, out in the Black Forest east of the spawn
            Object.Instantiate(prefabs["offeraltar_gdking"], new Vector3(1300f, WorldGenerator.instance.GetHeight(1300f, 0f), 0f), Quaternion.identity);
            var player = new GameObject("Player");
            player.transform.position = new Vector3(10f, WorldGenerator.instance.GetHeight(0f, 0f), 10f);
            player.AddComponent<ZNetView>();
            player.AddComponent<ZSyncAnimation>();
            // the example holds the player where it is put: its body starts without gravity
            player.AddComponent<Rigidbody>().useGravity = false;
            // the body the player walks into triggers with, from its feet to its head
            player.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            player.AddComponent<Player>();
            // the player's eyes are at head height
            player.GetComponent<Player>().m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            player.GetComponent<Player>().GetInventory().AddItem(db.GetItemPrefab("Coins"), 50);
        }

        // The game's items the mod's jobs look up or copy: name, kind, stack size.
        static readonly (string, ItemType, int)[] Items =
        {
            ("Coins", ItemType.Material, 999), ("Wood", ItemType.Material, 50), ("Stone", ItemType.Material, 50),
            ("Resin", ItemType.Material, 50), ("Flint", ItemType.Material, 50), ("Amber", ItemType.Material, 20),
            ("Ruby", ItemType.Material, 20), ("Raspberries", ItemType.Consumable, 50), ("TrophyDeer", ItemType.Trophy, 20),
            ("SwordBronze", ItemType.OneHandedWeapon, 1), ("HelmetBronze", ItemType.Helmet, 1), ("CapeLinen", ItemType.Shoulder, 1),
            ("StaffSkeleton", ItemType.TwoHandedWeapon, 1), ("StaffFireball", ItemType.TwoHandedWeapon, 1),
            ("Hammer", ItemType.Tool, 1), ("Cultivator", ItemType.Tool, 1),
            ("BoneFragments", ItemType.Material, 50), ("AncientSeed", ItemType.Material, 50), ("GreydwarfEye", ItemType.Material, 50),
            ("LoxPelt", ItemType.Material, 50), ("BlackMetal", ItemType.Material, 30), ("Carapace", ItemType.Material, 50),
            ("Sap", ItemType.Material, 50), ("CapeFeather", ItemType.Shoulder, 1), ("HelmetMage", ItemType.Helmet, 1),
            ("HelmetMage_Ashlands", ItemType.Helmet, 1), ("AxeFlint", ItemType.OneHandedWeapon, 1), ("KnifeFlint", ItemType.OneHandedWeapon, 1),
            ("Bow", ItemType.Bow, 1), ("ShieldWood", ItemType.Shield, 1), ("HelmetLeather", ItemType.Helmet, 1), ("ArmorLeatherChest", ItemType.Chest, 1),
            ("Thunderstone", ItemType.Material, 50), ("Upgrader7Weapon", ItemType.Material, 10), ("Upgrader7Armor", ItemType.Material, 10),
            ("TrophyEikthyr", ItemType.Trophy, 20), ("TrophyFader", ItemType.Trophy, 20), ("TrophyGreyling", ItemType.Trophy, 20),
            ("HardAntler", ItemType.Material, 50), ("SwordBlackmetal", ItemType.OneHandedWeapon, 1), ("BeltStrength", ItemType.Utility, 1),
            ("ArmorLeatherPants", ItemType.Legs, 1), ("MeadHealthMinor", ItemType.Consumable, 10), ("ArrowWood", ItemType.Ammo, 100),
        };

        // The game's pieces and wild things the mod's jobs copy, with the components that make each what it is.
        static readonly (string, System.Type[])[] WorldObjects =
        {
            ("portal_wood", new[] { typeof(Piece), typeof(WearNTear), typeof(TeleportWorld) }),
            ("guard_stone", new[] { typeof(Piece), typeof(WearNTear), typeof(PrivateArea) }),
            ("Beech_Sapling", new[] { typeof(Piece), typeof(Plant) }),
            ("Beech1", new[] { typeof(TreeBase) }),
            ("Birch1_aut", new[] { typeof(TreeBase) }),
            ("Rock_3", new[] { typeof(Destructible) }),
            ("RaspberryBush", new[] { typeof(Pickable) }),
            ("sign", new[] { typeof(Piece), typeof(Sign) }),
            ("piece_workbench", new[] { typeof(Piece), typeof(WearNTear), typeof(CraftingStation) }),
            ("offeraltar_deer", new[] { typeof(OfferingBowl) }), ("offeraltar_gdking", new[] { typeof(OfferingBowl) }),
            ("blackmarble_1x1", new[] { typeof(Piece), typeof(WearNTear) }),
            ("Haldor", new[] { typeof(Trader) }),
        };

        // The parts of the game's models the jobs look for by name: prefab, path of the part, its renderer, shader and size.
        static readonly (string, string, System.Type, string, Vector3)[] Parts =
        {
            ("portal_wood", "small_portal", typeof(MeshRenderer), "Custom/Piece", new Vector3(2.4f, 3.2f, 0.6f)),
            ("portal_wood", "_target_found/blue flames", typeof(ParticleSystem), "Legacy Shaders/Particles/Alpha Blended", Vector3.one),
            ("portal_wood", "_target_found/black_suck", typeof(ParticleSystem), "Legacy Shaders/Particles/Alpha Blended", Vector3.one),
            ("CapeFeather", "model", typeof(MeshRenderer), "Custom/Creature", new Vector3(1f, 1.4f, 0.3f)),
            ("CapeFeather", "attach_skin/cape", typeof(SkinnedMeshRenderer), "Custom/Creature", new Vector3(1f, 1.4f, 0.3f)),
            ("HelmetMage_Ashlands", "model", typeof(MeshRenderer), "Custom/Creature", new Vector3(0.4f, 0.4f, 0.4f)),
            ("HelmetMage_Ashlands", "attach_skin/hood", typeof(SkinnedMeshRenderer), "Custom/Creature", new Vector3(0.4f, 0.4f, 0.4f)),
            ("HelmetMage", "attach_skin/hood", typeof(SkinnedMeshRenderer), "Custom/Creature", new Vector3(0.4f, 0.4f, 0.4f)),
            ("Rock_3", "rock", typeof(MeshRenderer), "Custom/Piece", new Vector3(6f, 4f, 6f)),
            ("blackmarble_1x1", "blackmarble", typeof(MeshRenderer), "Custom/Piece", new Vector3(1f, 1f, 1f)),
        };

        // The bodies of the pieces and wild things the player looks at for their hover text: prefab and size.
        static readonly (string, Vector3)[] Bodies =
        {
            ("piece_chest_wood", new Vector3(1.6f, 1f, 0.9f)), ("fire_pit", new Vector3(1.6f, 0.5f, 1.6f)), ("Beech_Sapling", new Vector3(0.4f, 1f, 0.4f)),
            ("RaspberryBush", new Vector3(1.2f, 1f, 1.2f)),
        };

        // The game's creatures: name, mind, faction, health.
        static readonly (string, System.Type, Faction, float)[] Creatures =
        {
            ("Greyling", typeof(MonsterAI), Faction.ForestMonsters, 40f), ("Skeleton", typeof(MonsterAI), Faction.Undead, 40f),
            ("Troll", typeof(MonsterAI), Faction.ForestMonsters, 600f), ("Draugr", typeof(MonsterAI), Faction.Undead, 100f),
            ("Draugr_Ranged", typeof(MonsterAI), Faction.Undead, 100f),
            ("Boar", typeof(AnimalAI), Faction.AnimalsVeg, 10f), ("Eikthyr", typeof(MonsterAI), Faction.Boss, 500f), ("Fader", typeof(MonsterAI), Faction.Boss, 12000f),
        };

        // The creatures' damage modifiers (the rest take every kind of damage as it comes).
        static readonly (string, HitData.DamageModifiers)[] Weaknesses =
        {
            ("Greyling", new HitData.DamageModifiers { m_fire = HitData.DamageModifier.Weak }),
            ("Skeleton", new HitData.DamageModifiers { m_blunt = HitData.DamageModifier.Weak, m_pierce = HitData.DamageModifier.Resistant, m_spirit = HitData.DamageModifier.Weak }),
        };

        // The bosses among the creatures, with the world key their death sets.
        static readonly (string, string)[] Bosses = { ("Eikthyr", "defeated_eikthyr"), ("Fader", "defeated_fader") };

        // The valuables' trade values (what a trader pays for one).
        static readonly (string, int)[] Values = { ("Amber", 5), ("Ruby", 20) };

        // The weapons' damage.
        static readonly (string, HitData.DamageTypes)[] Damages =
        {
            ("SwordBronze", new HitData.DamageTypes { m_slash = 35f }), ("SwordBlackmetal", new HitData.DamageTypes { m_slash = 110f }),
            ("AxeFlint", new HitData.DamageTypes { m_slash = 20f, m_chop = 25f }), ("KnifeFlint", new HitData.DamageTypes { m_pierce = 10f }),
            ("Bow", new HitData.DamageTypes { m_pierce = 22f }), ("ArrowWood", new HitData.DamageTypes { m_pierce = 22f }),
            ("StaffFireball", new HitData.DamageTypes { m_blunt = 10f, m_fire = 60f }),
        };

        // The weapons' skills.
        static readonly (string, Skills.SkillType)[] WeaponSkills =
        {
            ("SwordBronze", Skills.SkillType.Swords), ("SwordBlackmetal", Skills.SkillType.Swords), ("KnifeFlint", Skills.SkillType.Knives),
            ("AxeFlint", Skills.SkillType.Axes), ("Bow", Skills.SkillType.Bows),
        };

        // The top quality of the gear a workbench or forge upgrades (the rest stays at 1).
        static readonly (string, int)[] TopQuality =
        {
            ("SwordBronze", 4), ("SwordBlackmetal", 4), ("HelmetBronze", 4), ("HelmetLeather", 4), ("ArmorLeatherChest", 4), ("Bow", 4), ("ShieldWood", 3),
        };

        // The worn gear's armour, and a shield's block power.
        static readonly (string, float)[] Armour =
        {
            ("HelmetLeather", 2f), ("HelmetBronze", 8f), ("HelmetMage", 24f), ("HelmetMage_Ashlands", 28f), ("ArmorLeatherChest", 2f),
            ("ArmorLeatherPants", 2f), ("CapeLinen", 1f), ("CapeFeather", 1f), ("ShieldWood", 10f),
        };

        // What Haldor sells: item, how many a lot, its price.
        static readonly (string, int, int)[] HaldorSells = { ("Thunderstone", 1, 50), ("BeltStrength", 1, 950), ("ArrowWood", 50, 50) };

        // The world's locations: name, the floor's size, whether a DungeonGenerator lays its rooms (else one fixed room).
        // The start temple's floor holds the Sacrificial Stones; a dungeon's door leads 50 m up to its interior.
        static readonly (string, Vector3, bool)[] Locations =
        {
            ("StartTemple", new Vector3(64f, 1f, 64f), false), ("Crypt4", new Vector3(8f, 0.2f, 8f), true), ("TrollCave02", new Vector3(24f, 0.2f, 24f), false),
        };

        // A crypt's generator: the fewest and most rooms it lays, and the box they lie in.
        static readonly (int, int, Vector3) CryptRooms = (15, 25, new Vector3(64f, 64f, 64f));

        // The materials the recipes and the creatures' drops below take that no job names itself.
        static readonly string[] Materials = { "Bronze", "LeatherScraps", "TrollHide", "Entrails" };

        // The pieces the hammer builds besides the workbench: name, what makes it what it is, the station it is built by, its cost.
        static readonly (string, System.Type, string, string)[] Pieces =
        {
            ("piece_chest_wood", typeof(Container), "piece_workbench", "Wood:10"), ("fire_pit", typeof(Fireplace), null, "Stone:5,Wood:2"),
            ("forge", typeof(CraftingStation), "piece_workbench", "Stone:4,Wood:10,Bronze:6"),
            ("forge_mountain", typeof(CraftingStation), "forge", "Stone:20,BlackMetal:10"),
        };

        // The game's recipes: the item, the station it is made at, what it takes (item:amount:more for each quality above the first).
        static readonly (string, string, string)[] Recipes =
        {
            ("Hammer", "piece_workbench", "Wood:3,Stone:2"), ("HelmetLeather", "piece_workbench", "LeatherScraps:6:2"),
            ("HelmetBronze", "forge", "Bronze:5:3,LeatherScraps:2:1"), ("SwordBronze", "forge", "Bronze:8:4,Wood:2:1"),
            ("SwordBlackmetal", "forge", "BlackMetal:20:10,Wood:2:1"),
        };

        // What each creature drops when it dies.
        static readonly (string, string[])[] Drops =
        {
            ("Greyling", new[] { "Resin", "TrophyGreyling" }), ("Skeleton", new[] { "BoneFragments" }), ("Troll", new[] { "TrollHide" }),
            ("Draugr", new[] { "Entrails" }), ("Boar", new[] { "LeatherScraps" }), ("Eikthyr", new[] { "TrophyEikthyr", "HardAntler" }),
            ("Fader", new[] { "TrophyFader" }),
        };

        // A dungeon door's trigger box: the doorway, 2 m wide and 3 m high, from 1 to 2 m behind the door's point.
        static readonly Vector3 DoorwayCenter = new Vector3(0f, 1.5f, -1.5f), DoorwaySize = new Vector3(2f, 3f, 1f);

        static readonly string[] SacrificialStones = { "BossStone_Eikthyr", "BossStone_TheElder", "BossStone_Bonemass", "BossStone_DragonQueen", "BossStone_Yagluth", "BossStone_TheQueen", "BossStone_Fader" };

        static GameObject Template(GameObject templates, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(templates.transform, false);
            go.AddComponent<ZNetView>();
            return go;
        }

        static GameObject Item(GameObject templates, string name, ItemType type, int stack)
        {
            GameObject go = Template(templates, name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
            // a tool carries the table of what it builds
            if (type == ItemType.Tool) drop.m_itemData.m_shared.m_buildPieces = go.AddComponent<PieceTable>();
            return go;
        }

        static GameObject WorldObject(GameObject templates, string name, System.Type[] kinds)
        {
            GameObject go = Template(templates, name);
            foreach (System.Type kind in kinds) go.AddComponent(kind);
            return go;
        }

        // A part made along its path: its renderer with a mesh of the size and a material of the shader, both named as the part.
        static void Part(GameObject prefab, string path, System.Type kind, string shader, Vector3 size)
        {
            Transform at = prefab.transform;
            foreach (string name in path.Split('/'))
            {
                Transform child = at.Find(name);
                if (child == null) (child = new GameObject(name).transform).SetParent(at, false);
                at = child;
            }
            at.gameObject.AddComponent(kind);
            var mesh = new Mesh { name = at.name, bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
            if (at.GetComponent<SkinnedMeshRenderer>() != null) at.GetComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            else if (at.GetComponent<MeshRenderer>() != null) at.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            at.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find(shader)) { name = at.name };
        }


        static GameObject Location(GameObject templates, string name, Vector3 floor, bool generated)
        {
            var go = new GameObject(name);
            go.transform.SetParent(templates.transform, false);
            go.AddComponent<Location>();
            GameObject Part(string part, Transform parent, Vector3 at)
            {
                var p = new GameObject(part);
                p.transform.SetParent(parent, false);
                p.transform.localPosition = at;
                return p;
            }
            void Floor(GameObject on) { var box = on.AddComponent<BoxCollider>(); box.size = floor; box.center = new Vector3(0f, -floor.y / 2f, 0f); }
            if (name == "StartTemple")
            {
                Floor(go);
                for (int i = 0; i < SacrificialStones.Length; i++)
                    Part(SacrificialStones[i], go.transform, Quaternion.Euler(0f, i * 360f / SacrificialStones.Length, 0f) * new Vector3(0f, 0f, 12f))
                        .AddComponent<BoxCollider>().size = new Vector3(1.5f, 3f, 1f);
                return go;
            }
            // each door's doorway is its trigger, just behind the point where one comes out of the other door
            Teleport Door(string part, Transform parent)
            {
                var box = Part(part, parent, Vector3.zero).AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.center = DoorwayCenter;
                box.size = DoorwaySize;
                return box.gameObject.AddComponent<Teleport>();
            }
            var door = Door("Entrance", go.transform);
            GameObject interior = Part("Interior", go.transform, new Vector3(0f, 50f, 0f));
            door.m_targetPoint = Door("Exit", interior.transform);
            door.m_targetPoint.m_targetPoint = door;
            if (!generated) { Floor(interior); return go; }
            interior.AddComponent<ZNetView>();
            var generator = interior.AddComponent<DungeonGenerator>();
            (generator.m_minRooms, generator.m_maxRooms, generator.m_zoneSize) = CryptRooms;
            GameObject rooms = Part("Rooms", go.transform, Vector3.zero);
            rooms.SetActive(false);
            Floor(Part("Room", rooms.transform, Vector3.zero));
            rooms.transform.GetChild(0).gameObject.AddComponent<Room>();
            return go;
        }

        static GameObject Creature(GameObject templates, string name, System.Type mind, Faction faction, float health)
        {
            GameObject go = Template(templates, name);
            var body = go.AddComponent<Humanoid>();
            body.m_name = "$enemy_" + name.ToLowerInvariant();
            body.m_faction = faction;
            body.m_health = health;
            // the body a thrown thing meets, from its feet to its head
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            // the least pause between a monster's attacks
            if (go.AddComponent(mind) is MonsterAI ai) ai.m_minAttackInterval = 2f;
            return go;
        }

        // What is crafted and built: the materials, the hammer's pieces, and the body each creature leaves with its drops.
        static void Crafts(GameObject templates, Dictionary<string, GameObject> prefabs)
        {
            foreach (string name in Materials) prefabs[name] = Item(templates, name, ItemType.Material, 50);
            foreach (var (name, kind, station, cost) in Pieces)
            {
                GameObject go = prefabs[name] = WorldObject(templates, name, new[] { typeof(Piece), typeof(WearNTear), kind });
                var piece = go.GetComponent<Piece>();
                piece.m_name = "$piece_" + name.Replace("piece_", "").Replace("_", "");
                piece.m_resources = Costs(prefabs, cost);
                if (station != null) piece.m_craftingStation = prefabs[station].GetComponent<CraftingStation>();
                switch (go.GetComponent(kind))
                {
                    case Container chest: chest.m_name = piece.m_name; chest.m_width = 8; chest.m_height = 3; break;
                    case Fireplace fire: fire.m_name = piece.m_name; fire.m_fuelItem = prefabs["Wood"].GetComponent<ItemDrop>(); fire.m_secPerFuel = 5000f; break;
                    case CraftingStation made: made.m_name = piece.m_name; break;
                }
                prefabs["Hammer"].GetComponent<PieceTable>().m_pieces.Add(go);
            }
            // the body goes in a puff of smoke
            var smoke = new GameObject("vfx_corpse_smoke");
            smoke.transform.SetParent(templates.transform, false);
            foreach (var (name, drops) in Drops)
            {
                var body = Template(templates, name + "_ragdoll").AddComponent<Ragdoll>();
                body.m_removeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = smoke } };
                prefabs[body.name] = body.gameObject;
                prefabs[name].GetComponent<Character>().m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body.gameObject } };
                prefabs[name].AddComponent<CharacterDrop>().m_drops = drops.Select(d => new CharacterDrop.Drop { m_prefab = prefabs[d] }).ToList();
            }
        }

        // A recipe as the game's database holds it.
        static Recipe RecipeFor(Dictionary<string, GameObject> prefabs, string item, string station, string cost)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = prefabs[item].GetComponent<ItemDrop>();
            recipe.m_craftingStation = prefabs[station].GetComponent<CraftingStation>();
            recipe.m_resources = Costs(prefabs, cost);
            return recipe;
        }

        // "Wood:3,Bronze:8:4": each item, its amount and the more it takes for each quality above the first.
        static Piece.Requirement[] Costs(Dictionary<string, GameObject> prefabs, string cost) => cost.Split(',').Select(c => c.Split(':'))
            .Select(c => new Piece.Requirement { m_resItem = prefabs[c[0]].GetComponent<ItemDrop>(), m_amount = int.Parse(c[1]), m_amountPerLevel = c.Length > 2 ? int.Parse(c[2]) : 0 })
            .ToArray();

        // Inside the dungeons: the troll cave's creature spawn points, deep in, and a treasure chest in the crypt's room.
        static void Insides(Dictionary<string, GameObject> prefabs)
        {
            GameObject Inside(string location, string path, string name, Vector3 at)
            {
                var go = new GameObject(name);
                go.transform.SetParent(ZoneSystem.instance.GetLocation(location).m_prefab.transform.Find(path), false);
                go.transform.localPosition = at;
                go.AddComponent<ZNetView>();
                return go;
            }
            foreach (float x in new[] { -11f, 11f })
                Inside("TrollCave02", "Interior", "Spawner_Troll", new Vector3(x, 0f, 11f)).AddComponent<CreatureSpawner>().m_creaturePrefab = prefabs["Troll"];
            var chest = Inside("Crypt4", "Rooms/Room", "TreasureChest_forestcrypt", new Vector3(2f, 0f, 2f)).AddComponent<Container>();
            chest.m_name = "$piece_chesttreasure";
            chest.m_defaultItems = new DropTable { m_dropMin = 2, m_dropMax = 3, m_oneOfEach = true, m_drops = new List<DropTable.DropData>
            {
                new DropTable.DropData { m_item = prefabs["Coins"], m_stackMin = 10, m_stackMax = 30, m_weight = 1f },
                new DropTable.DropData { m_item = prefabs["Amber"], m_stackMin = 1, m_stackMax = 2, m_weight = 1f },
                new DropTable.DropData { m_item = prefabs["Ruby"], m_stackMin = 1, m_stackMax = 1, m_weight = 1f },
            } };
        }
    }
}
