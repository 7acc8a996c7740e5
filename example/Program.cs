// The start: does the loader's and the game's part for the plug-in, and no more. It points the
// loader's folders at ./run, adds BrareViaPlugin to a GameObject as the loader does, then, as the
// game does once a world loads, makes the game's singletons and a local player, and runs frames. Each line read from
// standard input is typed into the game: a line starting with '/' into the chat, any other into
// the console. It ends at end of input, destroying the plug-in so its OnDestroy runs.
using System.IO;
using BepInEx;
using BrareVia;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        const float Frame = 1f / 60f;

        public static void Main()
        {
            GameObject loader = Start(Path.Combine(Directory.GetCurrentDirectory(), "run"));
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
        public static GameObject Start(string root)
        {
            Paths.SetRoot(root);
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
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
            var game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            var db = game.AddComponent<ObjectDB>();
            foreach (string name in new[] { "Coins", "Wood", "Stone", "Resin", "Flint", "TrophyDeer", "SwordBronze", "HelmetBronze", "Amber", "Ruby" })
                db.m_items.Add(Item(name));
            db.UpdateRegisters();
            var scene = game.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(db.m_items);
            foreach (string name in new[] { "Greyling", "Skeleton", "Troll", "Draugr" })
                scene.m_prefabs.Add(Creature(name));
            scene.Awake();
            game.AddComponent<Game>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<EnvMan>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Console").AddComponent<global::Console>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            var player = new GameObject("Player");
            player.transform.position = new Vector3(10f, 30f, 10f);
            player.AddComponent<Player>();
            player.GetComponent<Player>().GetInventory().AddItem(db.GetItemPrefab("Coins"), 50);
        }

        static GameObject Item(string name)
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = name == "Coins" ? 999 : 50;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        static GameObject Creature(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Humanoid>().m_name = "$enemy_" + name.ToLowerInvariant();
            return go;
        }
    }
}
