/*
 * Tests reach the mod's types by name through Traverse, drive its windows by filling input fields
 * and clicking buttons found by their label text, then advance the game with Example.Program.Run
 * frames and read what was logged through Mod.Printed. The first test saves, stars and forgets
 * worlds in the worlds file, then leaves the world and checks that the start screen joins the
 * saved address and types the password into a dialog the test builds. The second makes the game a
 * dedicated server that answers mod-list questions on a free TCP port, and checks the status a
 * world's row shows. The third plays a client receiving the host's settings message and checks
 * which values are taken, kept, refused and given back on leaving. Each test puts the world, ports
 * and settings back in its finally block.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Eternal.Tests
{
    // Multi-world (the worlds window and the join through the start screen), the server's mod-list
    // answer, and a client using the host's settings.
    public class SyncTests
    {
        /// <summary>
        /// Every mod type reached through Traverse is looked up by its name in the BrareVia
        /// namespace.
        /// </summary>
        private static Type T(string name) => AccessTools.TypeByName("BrareVia." + name);

        private static GameObject OpenWorlds()
        {
            Mod.Start();
            // Toggle runs only while the window is shut, since toggling an open window would close
            // it; the window is then found by its object name.
            if (!(bool)Traverse.Create(T("MultiWorldUI")).Property("IsOpen").GetValue()) Traverse.Create(T("MultiWorldUI")).Method("Toggle").GetValue();
            return GameObject.Find("EternalMultiWorld");
        }

        /// <summary>
        /// Only active buttons count, and the first whose label contains the text wins, so a row
        /// still matches when the star or "password saved" is added to its label.
        /// </summary>
        private static Button Button(GameObject window, string label)
            => window.GetComponentsInChildren<Button>(false).First(b => b.GetComponentInChildren<Text>().text.Contains(label));

        private static void SaveWorld(GameObject window, string name, string address, string password)
        {
            // Exactly one active field must have a placeholder starting with the hint, or Single
            // throws and the test fails here.
            InputField Field(string hint) => window.GetComponentsInChildren<InputField>(false).Single(f => ((Text)f.placeholder).text.StartsWith(hint));
            Field("Name").text = name;
            Field("Address").text = address;
            Field("Password").text = password;
            Button(window, "Save this world").onClick.Invoke();
        }

        /// <summary>
        /// The worlds file is searched for anywhere below Mod.Root, and there must be exactly one.
        /// </summary>
        private static string WorldsFile() => Directory.GetFiles(Mod.Root, "Eternal_worlds.txt", SearchOption.AllDirectories).Single();

        private static void Forget(GameObject window, string name)
        {
            Button row = Button(window, name);
            // The Forget button sits beside the world's row button under the same parent, so it is
            // sought among that parent's buttons.
            row.transform.parent.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text.Contains("Forget")).onClick.Invoke();
        }

        /// <summary>The world joined: the game makes the local player anew with the saved character.</summary>
        private static Player Rejoined(ZPackage saved, Vector3 at)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Player me = go.AddComponent<Player>();
            // A fresh package over the saved bytes is loaded, so the same saved package can be
            // loaded again in the finally block.
            me.Load(new ZPackage(saved.GetArray()));
            return me;
        }

        [Fact]
        public void WorldsWindowKeepsAWorldWithItsPasswordScrambledAndJoinsItFromTheStartScreen()
        {
            GameObject window = OpenWorlds();
            Player me = Player.m_localPlayer;
            Vector3 home = me.transform.position;
            ZPackage saved = null;
            GameObject fejd = null, dialog = null;
            try
            {
                // An empty name is refused and the window says so.
                SaveWorld(window, "", "127.0.0.1:2456", "");
                Assert.Contains(window.GetComponentsInChildren<Text>(false), t => t.text.Contains("Give the world a name."));
                // The password must not reach the file as typed: the line starts with name, tab,
                // address, tab, and holds no "hunter2".
                SaveWorld(window, "T6 Hall", "127.0.0.1:2456", "hunter2");
                Assert.Contains("password saved", Button(window, "T6 Hall").GetComponentInChildren<Text>().text);
                string line = File.ReadAllLines(WorldsFile()).Single(l => l.StartsWith("T6 Hall\t"));
                Assert.StartsWith("T6 Hall\t127.0.0.1:2456\t", line);
                Assert.DoesNotContain("hunter2", line);
                // A favourite keeps its star when saved again, and stands first.
                SaveWorld(window, "A T6 Hut", "127.0.0.1:2458", "");
                Button(window, "T6 Hall").transform.parent.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text.Contains(">Favourite<")).onClick.Invoke();
                SaveWorld(window, "T6 Hall", "127.0.0.1:2456", "hunter2");
                // The rows come in the window's order; "A T6 Hut" would sort first by name, so the
                // starred "T6 Hall" at index 0 shows favourites stand first.
                Button[] rows = window.GetComponentsInChildren<Button>(false).Where(b => b.GetComponentInChildren<Text>().text.Contains("T6 H")).ToArray();
                Assert.Contains("T6 Hall", rows[0].GetComponentInChildren<Text>().text);
                Assert.StartsWith("<color=#ffd24a>Fav", rows[0].GetComponentInChildren<Text>().text);
                // The line ends in a tab and 1, so the star survived the second save.
                Assert.EndsWith("\t1", File.ReadAllLines(WorldsFile()).Single(l => l.StartsWith("T6 Hall\t")));
                Forget(window, "A T6 Hut");

                // Go: the character is saved, the world left (the game's log-out takes the player and shows the start
                // screen), and the start screen joins the address and types the password.
                saved = new ZPackage();
                // The character is saved before Go, because leaving takes the local player away,
                // as the null check below shows.
                me.Save(saved);
                Button(window, "T6 Hall").onClick.Invoke();
                Assert.Contains("Worlds: leaving for 'T6 Hall'", Mod.Printed(() => Button(window, ">Go<").onClick.Invoke()));
                Assert.False((bool)Traverse.Create(T("MultiWorldUI")).Property("IsOpen").GetValue());
                Assert.Null(Player.m_localPlayer);
                FejdStartup start = FejdStartup.instance;
                fejd = start.gameObject;
                // The dialog, its input field and its OK button are made by the test; the flag
                // records a click on OK.
                dialog = new GameObject("PasswordDialog", typeof(RectTransform));
                InputField pass = new GameObject("InputField", typeof(RectTransform), typeof(InputField)).GetComponent<InputField>();
                pass.transform.SetParent(dialog.transform);
                Button ok = new GameObject("OK", typeof(RectTransform), typeof(Button)).GetComponent<Button>();
                ok.transform.SetParent(dialog.transform);
                new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.SetParent(ok.transform);
                ok.GetComponentInChildren<Text>().text = "OK";
                bool sent = false;
                ok.onClick.AddListener(() => sent = true);
                // the start screen is up with its menu, then shows its loading screen while it joins
                Example.Program.Run(60);
                Assert.True(start.m_mainMenu.activeSelf);
                Assert.False(start.m_loading.activeSelf);
                Example.Program.Run(100);
                Assert.Equal("127.0.0.1:2456", start.m_joinIPAddress.text);
                Assert.True(start.m_loading.activeSelf);
                Example.Program.Run(70);
                Assert.Equal("hunter2", pass.text);
                Assert.True(sent);
                // The player is made again from the saved character, as the game does on joining,
                // and the mod then logs its arrival.
                me = Rejoined(saved, home);
                Assert.Contains("Worlds: arrived.", Mod.Printed(() => Example.Program.Run(2)));

                window = OpenWorlds();
                Forget(window, "T6 Hall");
                Assert.DoesNotContain(File.ReadAllLines(WorldsFile()), l => l.StartsWith("T6 Hall\t"));
            }
            finally
            {
                // If the test failed between leaving and rejoining, the player is made again so
                // later tests still have one.
                if (Player.m_localPlayer == null && saved != null) Rejoined(saved, home);
                if (fejd != null) Object.Destroy(fejd);
                if (dialog != null) Object.Destroy(dialog);
                Traverse.Create(T("MultiWorldUI")).Method("Hide").GetValue();
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void ADedicatedServerAnswersWithItsModsAndTheWorldsListShowsWhetherTheyMatch()
        {
            Mod.Start();
            var port = Game4.Setting<int>("Multiplayer", "QueryPort");
            int oldPort = port.Value;
            // Port 0 lets the system pick a free port; the listener is stopped at once so the mod
            // can bind that port.
            int Free() { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
            GameObject window = null;
            string Status() => Button(window, "T6 Answer").GetComponentInChildren<Text>().text;
            // Polls up to 100 times, sleeping 30 ms and running one frame each time, and stops as
            // soon as the row's label holds the text.
            void WaitFor(string what) { for (int i = 0; i < 100 && !Status().Contains(what); i++) { System.Threading.Thread.Sleep(30); Example.Program.Run(1); } }
            try
            {
                port.Value = Free();
                // Marking the game dedicated makes the mod start answering, as the log line with
                // the chosen port shows.
                ZNet.instance.m_dedicated = true;
                Assert.Contains("answering mod-list questions on TCP port " + port.Value, Mod.Printed(() => Example.Program.Run(2)));
                window = OpenWorlds();
                SaveWorld(window, "T6 Answer", "127.0.0.1:2457", "");
                WaitFor("mods match");
                Assert.Contains("mods match", Status());
                // Nobody answers on another port: the mods are unknown.
                port.Value = Free();
                Button(window, "Check the worlds' mods again").onClick.Invoke();
                WaitFor("mods unknown");
                Assert.Contains("mods unknown", Status());
                Forget(window, "T6 Answer");
            }
            finally
            {
                ZNet.instance.m_dedicated = false;
                port.Value = oldPort;
                Traverse.Create(T("MultiWorldUI")).Method("Hide").GetValue();
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void AClientUsesTheHostsSharedSettingsKeepsItsOwnAndGetsItsOwnBackOnLeaving()
        {
            Mod.Start();
            ZNet net = ZNet.instance;
            var word = Game4.Setting<string>("Stones", "MapRuneWord");
            var xp = Game4.Setting<bool>("Window", "XpBar");
            string mine = word.Value;
            // The peer's uid differs from this machine's by one, so its first message counts as
            // coming from someone other than the server.
            var server = new ZNetPeer(null, ZNet.GetUID() + 1);
            // The message is a version string, a count, then that many pairs of "Section.Key" and
            // value.
            ZPackage Settings(string version)
            {
                var pkg = new ZPackage();
                pkg.Write(version);
                pkg.Write(2);
                pkg.Write("Stones.MapRuneWord"); pkg.Write("HOSTWORD");
                pkg.Write("Window.XpBar"); pkg.Write("false");   // a player's own setting: never the host's
                return pkg;
            }
            string path = ((BrareVia.BrareViaPlugin)Object.FindFirstObjectByType(typeof(BrareVia.BrareViaPlugin))).Config.ConfigFilePath;
            string file = File.ReadAllText(path);
            try
            {
                // The game becomes a client with the peer connected, and 70 frames pass before any
                // message.
                net.m_isServer = false;
                net.GetPeers().Add(server);
                Example.Program.Run(70);
                // Settings from anyone but the server are not taken, nor a broken message.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "ED_Config", Settings("4.4.39"));
                Assert.Equal(mine, word.Value);
                server.m_uid = ZNet.GetUID();   // here the server's messages arrive from this machine
                // The count says 3 but no pairs follow, so reading fails and the whole message is
                // dropped, leaving the word as it was.
                var broken = new ZPackage();
                broken.Write("4.4.39");
                broken.Write(3);
                Assert.Contains("bad settings message ignored", Mod.Printed(() => ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "ED_Config", broken)));
                Assert.Equal(mine, word.Value);
                // Version "4.4.39" draws no warning while "9.9" later does; the host word is taken
                // but XpBar stays true, being the player's own.
                string log = Mod.Printed(() => ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "ED_Config", Settings("4.4.39")));
                Assert.Contains("Using the host's settings (1 differed from yours).", log);
                Assert.DoesNotContain("behaviour may differ", log);
                Assert.Equal("HOSTWORD", word.Value);
                Assert.True(xp.Value);
                // The config file text is unchanged by taking the host's values.
                Assert.Equal(file, File.ReadAllText(path));   // the host's values stay out of your file
                // Changing a setting of your own saves the file: the host's values are kept out of it too.
                xp.Value = false;
                Example.Program.Run(70);
                Assert.DoesNotContain("HOSTWORD", File.ReadAllText(path));
                xp.Value = true;
                // Changing a host-decided setting is undone.
                log = Mod.Printed(() => word.Value = "MINE");
                Assert.Equal("HOSTWORD", word.Value);
                Assert.Contains("is set by the host while you are connected", log);
                Assert.Contains("behaviour may differ", Mod.Printed(() => ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "ED_Config", Settings("9.9"))));
                Example.Program.Run(150);   // the undone edit is written back to your file and seen
                // Leaving the server: your own values come back.
                string[] files = Directory.GetFiles(Mod.Root, "*", SearchOption.AllDirectories);
                // With ZNet.instance null the mod sees the player gone from the server; it is set
                // back right after the 70 frames so the rest of the test has a network.
                ZNet.instance = null;
                log = Mod.Printed(() => Example.Program.Run(70));
                ZNet.instance = net;
                // What was saved meanwhile for "no world" (the nemesis file) goes, as it was never there.
                foreach (string made in Directory.GetFiles(Mod.Root, "*default-world*", SearchOption.AllDirectories).Except(files)) File.Delete(made);
                Assert.Contains("back to your own Eternal settings", log);
                Assert.Equal(mine, word.Value);
                // Your next edit of the file is loaded: the host's values never reached the file, so
                // their changes are not taken for a save of the plug-in's own.
                Example.Program.Run(150);
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                File.WriteAllText(path, File.ReadAllText(path).Replace("MapRuneWord = " + mine, "MapRuneWord = EDITED"));
                // The write time is moved two seconds past the old stamp so the edit is sure to be
                // seen as a change to load.
                File.SetLastWriteTimeUtc(path, stamp.AddSeconds(2));
                Example.Program.Run(150);
                Assert.Equal("EDITED", word.Value);
            }
            finally
            {
                // The game is made a server again, the peer removed and the word set back before
                // 70 frames let the file be written.
                ZNet.instance = net;
                net.m_isServer = true;
                net.GetPeers().Remove(server);
                word.Value = mine;
                Example.Program.Run(70);
            }
        }
    }
}
