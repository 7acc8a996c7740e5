using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace Eternal.Tests
{
    // The lines typed into the chat that the mod takes over: /privkey (BiomeLock's admin command) and
    // GlobalChat's /g, /l, /group, /gc, /who and /mute.
    public class ChatCommandTests
    {
        static readonly Type GlobalChat = AccessTools.TypeByName("BrareVia.GlobalChat");
        static readonly Type BiomeLock = AccessTools.TypeByName("BrareVia.BiomeLock");

        static ConfigEntry<T> Setting<T>(string name) { return Traverse.Create(GlobalChat).Field(name).GetValue<ConfigEntry<T>>(); }

        static string[] MyKeys() { return Traverse.Create(BiomeLock).Property("MyKeys").GetValue<System.Collections.Generic.IEnumerable<string>>().ToArray(); }

        [Fact]
        public void PrivkeyGivesListsAndTakesABossKeyAndAnswersBadInput()
        {
            Mod.Start();
            string me = Player.m_localPlayer.GetPlayerName();

            Assert.Contains("Gave the Elder to " + me + ".", Mod.Typed("/privkey give " + me + " elder"));
            Assert.Contains("defeated_gdking", MyKeys());
            Assert.Matches(me + ": [^\n]*the Elder", Mod.Typed("/privkey list " + me));
            Assert.Contains("Took the Elder from " + me + ".", Mod.Typed("/privkey take " + me + " gdking"));
            Assert.DoesNotContain("defeated_gdking", MyKeys());

            // A missing part, a word that is no boss, and a player who is not here (kept for their next visit).
            Assert.Contains("Use: /privkey give|take", Mod.Typed("/privkey give " + me));
            Assert.Contains("'odin' is not a boss key.", Mod.Typed("/privkey give " + me + " odin"));
            Assert.DoesNotContain("defeated_odin", MyKeys());
            Assert.Contains("Ghost is not online", Mod.Typed("/privkey give Ghost moder"));
            string pending = Directory.GetFiles(Path.Combine(Mod.Root, "BepInEx"), "Eternal_biome_lock_*_pending.txt", SearchOption.AllDirectories).Single();
            Assert.Contains("Ghost|give|defeated_dragon", File.ReadAllText(pending));
        }

        [Fact]
        public void ChatCommandsAreTheGamesUntilGlobalChatIsOnThenTheModAnswersThem()
        {
            Mod.Start();
            ConfigEntry<bool> enabled = Setting<bool>("Enabled");
            ConfigEntry<string> muted = Setting<string>("Muted");
            ConfigEntry<string> room = Setting<string>("Room");
            ConfigEntry<bool> shoutCaps = Setting<bool>("ShoutCaps");
            Chat chat = Chat.instance;
            string roomBefore = room.Value;
            try
            {
                // Off (the default): the mod leaves the commands to the game.
                enabled.Value = false;
                Assert.Contains("Unknown command: who", Mod.Typed("/who"));

                enabled.Value = true;
                // Until the Steam lobby is found, the mod answers for it itself.
                Assert.Contains("Global chat is not connected yet.", Mod.Typed("/g hello world"));
                Assert.DoesNotContain("hello world", string.Join("\n", chat.m_chatBuffer));

                // Connected: /who lists this player, and a /g line comes back from the lobby.
                Assert.Contains("(you)", Mod.Typed("/who"));
                Mod.Typed("/g hello world");
                // /l sends to the game's own chat only.
                // It goes as a shout, in the letters typed unless shouts in capitals are asked for.
                Mod.Typed("/l local words");
                Assert.Equal("local words", chat.m_chatBuffer.Last());
                shoutCaps.Value = true;
                Mod.Typed("/l loud words");
                Assert.Equal("LOUD WORDS", chat.m_chatBuffer.Last());
                shoutCaps.Value = false;

                // The Global tab shows only the mod's lines, the Local tab only the game's.
                Mod.Typed("/g");
                Assert.Matches("\\[Global\\].*: hello world", chat.m_output.text);
                Assert.DoesNotContain("local words", chat.m_output.text);
                Mod.Typed("/l");
                Assert.Contains("local words", chat.m_output.text);
                Assert.DoesNotContain("hello world", chat.m_output.text);

                // Groups are switched off in this version: "/group" and "/gc" are not taken as "/g" and stay the game's.
                Assert.Contains("Unknown command: group", Mod.Typed("/group 7"));
                Assert.Contains("Unknown command: gc", Mod.Typed("/gc hi"));
                Assert.Equal(roomBefore, room.Value);

                // /mute keeps Steam ids with a name in the setting; a name nobody wrote under is refused.
                Assert.Contains("Nobody is muted.", Mod.Typed("/mute"));
                Assert.Contains("Nobody called 'Loki' wrote recently.", Mod.Typed("/mute Loki"));
                Mod.Typed("/mute 76561190000000042");
                Assert.Equal("76561190000000042:76561190000000042", muted.Value);
                Assert.Contains("Muted: 76561190000000042.", Mod.Typed("/mute"));
                Mod.Typed("/unmute 76561190000000042");
                Assert.Equal("", muted.Value);
            }
            finally
            {
                // back to the All tab
                AccessTools.Method(GlobalChat, "SetTab").Invoke(null, new[] { Enum.ToObject(AccessTools.Inner(GlobalChat, "Tab"), 0) });
                enabled.Value = false;
                muted.Value = "";
                shoutCaps.Value = false;
            }
        }
    }
}
