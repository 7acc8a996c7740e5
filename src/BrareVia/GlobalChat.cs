/*
 * Adds chat between worlds over Steam lobbies to the game's chat window and filters that single
 * text area by tab. Apply binds the settings, finds private Terminal and Chat members by
 * reflection, and patches the chat input, Terminal.AddString, UpdateChat and every upper-casing
 * call site in Chat and Terminal. Each call to Tick notices a new chat window, points two
 * LobbyLink objects at the wanted lobby keys and advances their search, join or create steps.
 * OnMessage checks, cleans and rate-limits incoming lobby chat and passes it to Add. InputPrefix
 * routes typed text to local chat, a lobby or a command, and ApplyView rewrites the visible text
 * for the current tab.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Chat between worlds over Steam lobbies, shown as tabs (All, Local, Global, Group) in the game's chat window.
    /// There is one box to type in. The command you typed decides where a message goes. Plain text goes to the tab
    /// you are looking at, or is sent as local chat.
    /// </summary>
    internal static class GlobalChat
    {
        /// <summary>
        /// Each entry stays null until Apply binds it. GlobalOn, Tick, OnGui and the patched
        /// methods read .Value without a null check, so Apply must run first. Upper and
        /// UpperCulture are the exceptions: they test ShoutCaps for null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, TabToggle, ConnectAtStartup, GroupsEnabled;
        internal static ConfigEntry<string> Channel, GlobalCommand, LocalCommand, GlobalColor, GroupCommand, GroupSayCommand, GroupColor;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<int> MaxLength;
        internal static ConfigEntry<string> Room;
        internal static ConfigEntry<float> SendInterval;
        internal static ConfigEntry<LocalType> DefaultLocal;
        internal static ConfigEntry<bool> ShoutCaps;
        internal static ConfigEntry<bool> HostGlobal, HostGroups;
        internal static ConfigEntry<string> HostChannel, HostGroup, Muted;
        /// <summary>
        /// Unscaled time before which this player's own lobby sends are refused. SendGlobal and
        /// Send share it, so one interval covers both global and group messages.
        /// </summary>
        private static float _nextSend;
        /// <summary>
        /// Starts on All, the tab that leaves the game's own text untouched.
        /// </summary>
        private static Tab _tab = Tab.All;
        /// <summary>
        /// Reset by SetTab and shown in OnGui, capped at 99.
        /// </summary>
        private static int _unreadGlobal, _unreadLocal, _unreadGroup;

        // Every chat line is written into the game's own chat (Terminal), so there is one text area and one input box
        // for all tabs. The Local tab hides the lines this class added; the Global and Group tabs show only those.
        private static readonly List<string> _globalLines = new List<string>();
        /// <summary>
        /// Lines for the Group target. Add caps it at MaxLines, just as it caps _globalLines.
        /// </summary>
        private static readonly List<string> _groupLines = new List<string>();
        /// <summary>
        /// The exact text of every line this class put into the game's buffer. ApplyView hides
        /// buffer lines on the Local tab by whole-string membership in this set.
        /// </summary>
        private static readonly HashSet<string> _ours = new HashSet<string>();
        /// <summary>
        /// Filled by Add only for real messages, flushed and cleared by WatchChatWindow.
        /// </summary>
        private static readonly List<string> _pending = new List<string>();
        /// <summary>
        /// True only while AddToWindow calls AddString, so AddStringPrefix does not count our own
        /// lines as unread Local ones.
        /// </summary>
        private static bool _addingOurs;
        /// <summary>
        /// The Chat instance WatchChatWindow saw last. A different instance means a new window that
        /// needs the pending lines.
        /// </summary>
        private static Chat _seenChat;
        /// <summary>
        /// Text ApplyView last wrote, so an unchanged view is not written again.
        /// </summary>
        private static string _lastShown;
        /// <summary>
        /// Set once ApplyView has replaced the output text. Redraw uses it to know that going back
        /// to All needs a rebuild.
        /// </summary>
        private static bool _filtered;
        /// <summary>
        /// Reflection handles found in Apply. Each stays null if the game lacks the member, and
        /// every use goes through ?. or a null test.
        /// </summary>
        private static FieldInfo _inputField, _hideTimer;
        private static FieldInfo _chatBuffer, _output;
        private static MethodInfo _updateChat;
        /// <summary>
        /// Cache of the "text" property per component type, including null when a type has none.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> _textProps = new Dictionary<Type, PropertyInfo>();

        // The game rebuilds the visible text from its shared buffer in UpdateChat, so a postfix on it re-applies the
        // current tab's view afterwards. The buffer itself stays complete.

        private static Steamworks.Callback<LobbyChatMsg_t> _onMsg;
        /// <summary>
        /// Guards the one-time creation of the lobby chat callback. _onMsg keeps that callback
        /// object referenced.
        /// </summary>
        private static bool _cbMade;

        internal const string MainRoom = "main";
        /// <summary>
        /// Needs both the player's own Enabled switch and the host's GlobalChatAllowed.
        /// </summary>
        internal static bool GlobalOn => Enabled.Value && HostGlobal.Value;
        internal static bool GroupsOn => false;
        /// <summary>
        /// Reads empty when GroupsOn is false. Otherwise it is the Room setting, with null read as
        /// empty.
        /// </summary>
        private static string CurrentRoom => GroupsOn ? (Room.Value ?? "") : "";
        private static bool InRoom => CurrentRoom.Length > 0;
        /// <summary>
        /// For example, "main" gives "Main group", null or "" gives "no group", and "7" gives
        /// "Group 7".
        /// </summary>
        internal static string RoomLabel(string r) => r == MainRoom ? "Main group" : string.IsNullOrEmpty(r) ? "no group" : "Group " + r;
        /// <summary>
        /// Short label for the group tab button, at most 18 characters. A 12-character room gives
        /// "Group " plus 12 = 18 and is kept whole. A 13-character room gives 19, so it is cut to
        /// its first 17 characters plus "~".
        /// </summary>
        private static string RoomTag(string r)
        {
            if (r == MainRoom) return "Main";
            var s = "Group " + r;
            return s.Length <= 18 ? s : s.Substring(0, 17) + "~";
        }
        /// <summary>
        /// Cleans the input to 40 characters, then maps "main", "server" or "0" (any case) to
        /// MainRoom and "none" or "leave" to empty, meaning no group. Any other text is kept as
        /// typed, for example " raid  night " becomes "raid night". Case is left alone here;
        /// RoomKey lowercases when hashing.
        /// </summary>
        internal static string NormalRoom(string s)
        {
            s = Clean(s ?? "", 40);
            return s.Equals(MainRoom, StringComparison.OrdinalIgnoreCase) || s.Equals("server", StringComparison.OrdinalIgnoreCase) || s == "0" ? MainRoom
                : s.Equals("none", StringComparison.OrdinalIgnoreCase) || s.Equals("leave", StringComparison.OrdinalIgnoreCase) ? "" : s;
        }
        /// <summary>
        /// First field of every lobby message. OnMessage drops any message whose first field
        /// differs.
        /// </summary>
        private const string Proto = "ET1";
        /// <summary>
        /// Field separator. Clean drops every character below 0x20, so a cleaned name or text
        /// cannot contain it, and a well-formed message splits into exactly three parts.
        /// </summary>
        private const char Sep = '\u001F';
        /// <summary>
        /// Member limit passed to CreateLobby.
        /// </summary>
        private const int MaxLobbyMembers = 250;
        /// <summary>
        /// Per-tab line limit. Add drops the oldest line beyond it.
        /// </summary>
        private const int MaxLines = 200;
        // Lines that arrive while there is no chat window wait here and are added once it exists.
        private const int MaxPending = 30;
        /// <summary>
        /// Largest lobby entry OnMessage accepts. A message built by SendGlobal or Send stays under
        /// it: 500 text characters at most 3 UTF-8 bytes each, plus a 24-character name, plus 5
        /// bytes of protocol and separators, is 1500 + 72 + 5 = 1577 bytes.
        /// </summary>
        private const int MaxBytes = 2104;
        /// <summary>
        /// Admit lets at most PerSender lines per account, and AllSenders lines from everyone,
        /// through within any PerSenderWindow seconds. Find also uses AllSenders as its lobby
        /// result count.
        /// </summary>
        private const int PerSender = 5;
        private const float PerSenderWindow = 10f;
        private const int AllSenders = 20;

        /// <summary>
        /// Binds every setting before installing any patch, because the patched methods read these
        /// entries as soon as the game calls them.
        /// </summary>
        public static void Apply(Harmony h)
        {
            var f = BrareViaPlugin.Instance.Config;
            Enabled = f.Bind("Chat", "Enabled", false, EternalLocalization.ConfigText("Global chat between worlds (Steam players). Uses a public Steam lobby. Off by default; enable this to join global chat."));
            ConnectAtStartup = f.Bind("Chat", "ConnectAtStartup", true, EternalLocalization.ConfigText("Connect to global and group chat at the main menu / character select, so it is ready when you enter a world. Off: connect on entering a world."));
            // Binding the old entry and then removing its definition lets the same Chat/Channel
            // key be bound again below with a new default and description.
            var legacyChannel = f.Bind("Chat", "Channel", "eternal-global-1", EternalLocalization.ConfigText("Legacy setting; the shared Eternal channel is fixed."));
            f.Remove(legacyChannel.Definition);
            HostGlobal = f.Bind("Chat", "GlobalChatAllowed", true, EternalLocalization.ConfigText("The host's setting: global chat allowed on this server (players can still switch it off for themselves)."));
            HostGroups = f.Bind("Chat", "GroupChatAllowed", true, EternalLocalization.ConfigText("The host's setting: group chat allowed on this server (players can still switch it off for themselves)."));
            HostChannel = f.Bind("Chat", "Channel", ModChannel, EternalLocalization.ConfigText("Fixed shared Eternal global-chat channel. Do not change; all players must use the same channel."));
            // Any edited value is put back, so every player searches lobbies under the same key.
            if (HostChannel.Value != ModChannel) HostChannel.Value = ModChannel;
            Channel = HostChannel;
            HostGroup = f.Bind("Chat", "ServerGroup", ModGroup, EternalLocalization.ConfigText("The main group everyone is put in by default: by default the one built into the mod (240 random letters and digits), the same for everyone who has Eternal. Set your own (as host) for a group only your server shares; players on your server get the host's automatically. Empty = the built-in one."));
            // An empty value is replaced by ModGroup. So is a value of exactly ChannelLength ASCII
            // letters and digits that differs from ModGroup. Any other custom value stays.
            if (string.IsNullOrWhiteSpace(HostGroup.Value) || MadeHere(HostGroup.Value, ModGroup)) HostGroup.Value = ModGroup;
            Muted = f.Bind("Chat", "Muted", "", EternalLocalization.ConfigText("Players you muted (/mute): Steam ids with the name last seen, separated by commas. Your own setting."));
            GlobalCommand = f.Bind("Chat", "GlobalCommand", "/g", EternalLocalization.ConfigText("Type this to open the Global tab (or '/g text' to send once)."));
            LocalCommand = f.Bind("Chat", "LocalCommand", "/l", EternalLocalization.ConfigText("Type this to open the Local tab (or '/l text' to send once)."));
            TabToggle = f.Bind("Chat", "ToggleWithKey", true, EternalLocalization.ConfigText("Press the key below while the chat box is open to cycle the tabs."));
            ToggleKey = f.Bind("Chat", "ToggleKey", KeyCode.Tab, EternalLocalization.ConfigText("Key that cycles the chat tabs while typing."));
            GlobalColor = f.Bind("Chat", "GlobalColor", "#4fc3f7", EternalLocalization.ConfigText("Colour of the [Global] tag in chat (HTML colour)."));
            MaxLength = f.Bind("Chat", "MaxLength", 200, new ConfigDescription(EternalLocalization.ConfigText("Longest global or group message, in characters."), new AcceptableValueRange<int>(20, 500)));
            SendInterval = f.Bind("Chat", "SecondsBetweenMessages", 1.5f, EternalLocalization.ConfigText("Anti-spam: least time between your own global / group messages."));
            DefaultLocal = f.Bind("Chat", "DefaultLocalType", LocalType.Shout, EternalLocalization.ConfigText("How plain text you type in Local (and All) is sent: Normal (say), Shout (yell) or Whisper. /s, /w and the game's other commands still work."));
            ShoutCaps = f.Bind("Chat", "ShoutInCaps", false, EternalLocalization.ConfigText("Off: shouts keep the letters as typed instead of being turned into CAPITALS (on your screen, for everyone's shouts)."));
            GroupsEnabled = f.Bind("Chat", "GroupChat", true, EternalLocalization.ConfigText("Group chat: 25 numbered groups, joined with /group 1-25."));
            // Migrates the old integer Group setting: a negative number means no group, 0 means
            // main, and n becomes "n". The result is only Room's default, so a Room value already
            // saved in the file takes precedence.
            var legacyGroup = f.Bind("Chat", "Group", 0, EternalLocalization.ConfigText("(replaced by Room)"));
            int oldGroup = legacyGroup.Value;
            f.Remove(legacyGroup.Definition);
            Room = f.Bind("Chat", "Room", oldGroup < 0 ? "" : oldGroup == 0 ? MainRoom : oldGroup.ToString(), EternalLocalization.ConfigText("The group you are in: main (everyone's, the default), any number (7, 1234) or any name (raidnight), empty = none. As many groups as people like. Set by /group, remembered between sessions."));
            GroupCommand = f.Bind("Chat", "GroupCommand", "/group", EternalLocalization.ConfigText("'/group 7' or '/group raidnight' joins that group (any number or name), '/group main' the main group, '/group' shows yours, '/group leave' leaves."));
            GroupSayCommand = f.Bind("Chat", "GroupSayCommand", "/gc", EternalLocalization.ConfigText("Type this to open the Group tab (or '/gc text' to send to your group once)."));
            GroupColor = f.Bind("Chat", "GroupColor", "#81c784", EternalLocalization.ConfigText("Colour of the [Group N] tag in chat (HTML colour)."));
            // Makes the group link announce its first join in the Group tab.
            GroupLink.Joined = OnGroupJoined;

            // These private names must match the game's fields. If one is missing, its handle
            // stays null and the features built on it do nothing.
            _inputField = AccessTools.Field(typeof(Terminal), "m_input");
            _output = AccessTools.Field(typeof(Terminal), "m_output");
            _chatBuffer = AccessTools.Field(typeof(Terminal), "m_chatBuffer");
            _updateChat = AccessTools.Method(typeof(Terminal), "UpdateChat");
            _hideTimer = AccessTools.Field(typeof(Chat), "m_hideTimer");
            if (_output == null || _chatBuffer == null)
                BrareViaPlugin.Log.LogWarning("GlobalChat: Terminal.m_output / m_chatBuffer not found, chat tabs will show everything.");

            var inputText = AccessTools.Method(typeof(Chat), "InputText");
            // Priority 800 is above Harmony's normal 400, so this prefix runs ahead of
            // normal-priority prefixes on InputText.
            if (inputText != null)
                HarmonyExtensions.SafePatch(h, inputText, new HarmonyMethod(typeof(GlobalChat).GetMethod(nameof(InputPrefix), BindingFlags.NonPublic | BindingFlags.Static)) { priority = 800 }, null, null, null);
            else
                BrareViaPlugin.Log.LogWarning("GlobalChat: Chat.InputText not found, global chat is off.");
            // Runs independently of the InputText lookup, so shout capitals are handled even when
            // the input hook could not be installed.
            PatchShoutCaps(h);
            var addString = AccessTools.Method(typeof(Terminal), "AddString", new[] { typeof(string) });
            if (addString != null)
                HarmonyExtensions.SafePatch(h, addString, new HarmonyMethod(typeof(GlobalChat).GetMethod(nameof(AddStringPrefix), BindingFlags.NonPublic | BindingFlags.Static)), null, null, null);
            if (_updateChat != null)
                HarmonyExtensions.SafePatch(h, _updateChat, null, new HarmonyMethod(typeof(GlobalChat).GetMethod(nameof(UpdateChatPostfix), BindingFlags.NonPublic | BindingFlags.Static)), null, null);
        }

        // The chat lobbies are Steam lobbies found by a fixed shared key. The host can set his own server group.
        private static bool MadeHere(string s, string shared) =>
            !string.IsNullOrEmpty(s) && s != shared && s.Length == ChannelLength && s.All(c => char.IsLetterOrDigit(c) && c <= 'z');
        /// <summary>
        /// Builds a string of ChannelLength characters from the 62-character alphabet by rejection
        /// sampling. 248 is 4 × 62, so the byte values 0 to 247 map to each character exactly four
        /// times through % 62. Bytes 248 to 255 are discarded instead of biasing the first eight
        /// characters.
        /// </summary>
        private static string RandomChannel()
        {
            var sb = new StringBuilder(ChannelLength);
            var b = new byte[1];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                while (sb.Length < ChannelLength)
                {
                    rng.GetBytes(b);
                    if (b[0] < 248) sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[b[0] % 62]);
                }
            return sb.ToString();
        }

        /// <summary>
        /// The shared lobby key of the global chat. It is the same for everyone who has this mod.
        /// </summary>
        internal const string ModChannel = "YOUR_GLOBAL_CHANNEL_KEY";
        internal const string ModGroup = "YOUR_SERVER_GROUP_KEY";
        /// <summary>
        /// Length that MadeHere checks and RandomChannel produces.
        /// </summary>
        private const int ChannelLength = 240;
        /// <summary>
        /// One-entry caches: the server group key for the last channel and group pair, and the room
        /// key for the last non-main room.
        /// </summary>
        private static string _sgFrom, _sgKey, _sgChan, _sgGrp;
        private static string _rkFrom, _rkKey;

        /// <summary>
        /// The main group's lobby key: a SHA-256 hash of the global channel and the server group. It is cached until
        /// either of them changes.
        /// </summary>
        private static string ServerGroupKey()
        {
            var c = HostChannel.Value;
            var g = HostGroup.Value;
            // The cache is reused only while both inputs are unchanged. Editing either setting at
            // run time yields a new key on the next call.
            if (_sgKey != null && c == _sgChan && g == _sgGrp) return _sgKey;
            _sgChan = c;
            _sgGrp = g;
            _sgFrom = c + "\n" + g;
            // The result is "sg:" followed by 64 hex characters. The newline between channel and
            // group keeps "ab"+"c" and "a"+"bc" apart.
            return _sgKey = HashKey("sg:", _sgFrom);
        }
        /// <summary>Any room's lobby key: main is the server group; every other room gets its own.</summary>
        private static string RoomKey(string room)
        {
            // Main maps to the server group key, so the host's ServerGroup setting decides who
            // shares it.
            if (room == MainRoom) return ServerGroupKey();
            // Lowercasing makes "RaidNight" and "raidnight" hash to the same lobby key. The "room"
            // marker and the "gr:" prefix keep it apart from the server group key.
            var from = HostChannel.Value + "\nroom\n" + room.ToLowerInvariant();
            if (from == _rkFrom) return _rkKey;
            _rkFrom = from;
            return _rkKey = HashKey("gr:", from);
        }
        /// <summary>
        /// Appends the SHA-256 of the UTF-8 input as lowercase hex to the prefix. The 32 hash bytes
        /// become 64 characters.
        /// </summary>
        private static string HashKey(string prefix, string from)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var sb = new StringBuilder(prefix);
                foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(from))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Steam ids for which user information was already requested, so each one is asked for
        /// once.
        /// </summary>
        private static readonly HashSet<ulong> _asked = new HashSet<ulong>();
        /// <summary>SteamFriends.GetFriendPersonaName can be empty in the first frames; ask for it and show an id meanwhile.</summary>
        private static string SteamName(CSteamID id)
        {
            try
            {
                // Steam can return an empty name or "[unknown]" before it knows the user. Both
                // fall through to the request and the short id.
                var bare = SteamFriends.GetFriendPersonaName(id);
                if (!string.IsNullOrEmpty(bare) && bare != "[unknown]")
                {
                    bare = Clean(bare, 32);
                    if (bare.Length > 0) return bare;
                }
                // The id is added first. Once the set holds 1000 ids, no further requests are
                // made.
                if (_asked.Add(id.m_SteamID) && _asked.Count < 1000) SteamFriends.RequestUserInformation(id, true);
            }
            catch { }
            var s = id.m_SteamID.ToString();
            // Falls back to the last four digits of the 64-bit id. For example, id 1234567 is
            // shown as "Steam ...4567"; ids shorter than four digits are shown whole.
            return "Steam ..." + s.Substring(System.Math.Max(0, s.Length - 4));
        }
        /// <summary>The character name each account signed its messages with this session, for /who and /mute.</summary>
        private static readonly Dictionary<ulong, (string character, string steam)> _recent = new Dictionary<ulong, (string, string)>();
        /// <summary>
        /// Records the latest character and Steam name per account. Past 300 entries, one entry is
        /// removed, which keeps the count at 300.
        /// </summary>
        private static void Seen(ulong id, string character, string steam)
        {
            _recent[id] = (character, steam);
            if (_recent.Count > 300) _recent.Remove(_recent.Keys.First());
        }

        /// <summary>
        /// Lists the members of every ready link, counting an account in both lobbies once, and
        /// shows the character name it last signed with when known. For example, 55 members give
        /// "In the chat (55): " followed by 40 sorted names and " and 15 more".
        /// </summary>
        private static void WhoCmd()
        {
            try
            {
                var seen = new HashSet<ulong>();
                var names = new List<string>();
                foreach (var l in new[] { GlobalLink, GroupLink })
                    if (l.Ready)
                        for (int i = SteamMatchmaking.GetNumLobbyMembers(l.Lobby), n = 0; n < i; n++)
                        {
                            var id = SteamMatchmaking.GetLobbyMemberByIndex(l.Lobby, n);
                            if (!seen.Add(id.m_SteamID)) continue;
                            var shown = SteamName(id);
                            if (_recent.TryGetValue(id.m_SteamID, out var who) && !string.IsNullOrEmpty(who.character))
                                shown = who.character + " <color=#9e9e9e>(" + shown + ")</color>";
                            if (id == SteamUser.GetSteamID()) shown += " <color=#9e9e9e>(you)</color>";
                            names.Add(shown);
                        }
                // No ready link, or a lobby with no members, produces the not-connected notice
                // instead of an empty list.
                if (names.Count == 0) { Notice(Target.Global, "<color=#ff8a65>Not connected to the chat yet.</color>"); return; }
                names.Sort(StringComparer.OrdinalIgnoreCase);
                var shownNames = string.Join(", ", names.Take(40).ToArray()) + (names.Count > 40 ? $" and {names.Count - 40} more" : "");
                Notice(Target.Global, $"<color=#bbbbbb>In the chat ({names.Count}): </color>{shownNames}");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("GlobalChat /who failed: " + e.Message); }
        }

        // /mute hides someone's chat lines here. The list keeps each person's Steam id and the name last seen, with
        // commas between people; empty means nobody.

        private static Dictionary<ulong, string> MutedList()
        {
            var list = new Dictionary<ulong, string>();
            foreach (var s in (Muted.Value ?? "").Split(','))
            {
                var p = s.Split(new[] { ':' }, 2);
                if (ulong.TryParse(p[0].Trim(), out var id)) list[id] = p.Length > 1 ? p[1].Trim() : "";
            }
            return list;
        }
        private static HashSet<ulong> _mutedSet;
        private static string _mutedSrc;
        /// <summary>
        /// Rebuilds the set only when the Muted string has changed since the last check, so each
        /// incoming message costs one string comparison and one hash lookup.
        /// </summary>
        private static bool IsMuted(ulong id) { if (_mutedSrc != Muted.Value) { _mutedSrc = Muted.Value; _mutedSet = new HashSet<ulong>(MutedList().Keys); } return _mutedSet.Contains(id); }
        /// <summary>
        /// With no argument, it lists the muted players. A number is taken directly as a Steam id.
        /// A name is matched without case against character and Steam names: first exactly, then by
        /// prefix. Exactly one match is required, so "/mute bo" with both Bob and Borin asks for
        /// more letters. Muting searches players seen this session; unmuting searches the mute
        /// list.
        /// </summary>
        private static void MuteCmd(string arg, bool mute)
        {
            var list = MutedList();
            arg = (arg ?? "").Trim();
            if (arg.Length == 0) { Notice(Target.Global, list.Count == 0 ? "<color=#bbbbbb>Nobody is muted. /mute name mutes someone who wrote recently.</color>" : "<color=#bbbbbb>Muted: " + string.Join(", ", list.Select(kv => kv.Value.Length > 0 ? kv.Value : kv.Key.ToString()).ToArray()) + ". /unmute name to undo.</color>"); return; }
            ulong id = 0;
            string shown = arg;
            if (!ulong.TryParse(arg, out id))
            {
                // Muting looks among those who wrote this session; unmuting looks in the mute list.
                var people = mute
                    ? _recent.Select(kv => (kv.Key, kv.Value.character, kv.Value.steam)).ToList()
                    : list.Select(kv => (kv.Key, character: kv.Value, steam: kv.Value)).ToList();
                var exact = people.Where(x => string.Equals(x.character, arg, StringComparison.OrdinalIgnoreCase) || string.Equals(x.steam, arg, StringComparison.OrdinalIgnoreCase)).ToList();
                if (exact.Count == 0) exact = people.Where(x => (x.character ?? "").StartsWith(arg, StringComparison.OrdinalIgnoreCase) || (x.steam ?? "").StartsWith(arg, StringComparison.OrdinalIgnoreCase)).ToList();
                if (exact.Count != 1) { Notice(Target.Global, exact.Count == 0 ? "<color=#ff8a65>Nobody called '" + arg + "' " + (mute ? "wrote recently" : "is muted") + ".</color>" : $"<color=#ff8a65>'{arg}' matches {exact.Count} players; type more of the name.</color>"); return; }
                id = exact[0].Key;
                shown = mute ? exact[0].character + " (" + exact[0].steam + ")" : exact[0].character;
            }
            // Commas and colons are the list's own separators, so they are replaced in the stored
            // name to keep MutedList able to parse it back.
            if (mute) list[id] = shown.Replace(",", " ").Replace(":", " ");
            else list.Remove(id);
            // The whole list is written back from the dictionary, which drops any unparsable
            // pieces the old string held.
            Muted.Value = string.Join(",", list.Select(kv => kv.Key.ToString() + ":" + kv.Value).ToArray());
            Notice(Target.Global, "<color=#bbbbbb>" + (mute ? "Muted" : "Unmuted") + " " + shown + ".</color>");
        }

        /// <summary>
        /// `/group 7` or `/group raidnight` joins or creates that group (any number or name). `/group main` joins the
        /// main group. A bare `/group` shows yours, and `/group leave` leaves.
        /// </summary>
        private static void GroupCmd(string arg)
        {
            arg = (arg ?? "").Trim().TrimStart('#');
            var help = $"{GroupCommand.Value} main, {GroupCommand.Value} <any number or name> or {GroupCommand.Value} leave";
            if (arg.Length == 0)
            {
                var r = CurrentRoom;
                if (r.Length == 0) Notice(Target.Group, "<color=#bbbbbb>You are not in a group. " + help + ".</color>");
                else Notice(Target.Group, "<color=#bbbbbb>You are in the </color><color=" + GroupColor.Value + ">" + RoomLabel(r) + "</color>"
                    + (GroupLink.Ready ? $"<color=#bbbbbb> ({GroupLink.Members} here).</color>" : "<color=#bbbbbb> (connecting...).</color>")
                    + "<color=#bbbbbb> Switch: " + help + ".</color>");
                SetTab(Tab.Group);
                return;
            }
            var n = NormalRoom(arg);
            // The "You left" notice appears only if a room was set, but Room is cleared in both
            // cases.
            if (n.Length == 0) { if ((Room.Value ?? "").Length > 0) Notice(Target.Group, "<color=#bbbbbb>You left the " + RoomLabel(Room.Value) + ".</color>"); Room.Value = ""; return; }
            if (n == Room.Value) { GroupCmd(""); return; }
            Room.Value = n;
            Notice(Target.Group, "<color=#bbbbbb>Joining the </color><color=" + GroupColor.Value + ">" + RoomLabel(n) + "</color><color=#bbbbbb>...</color>");
            SetTab(Tab.Group); // the tab straight away; the messages arrive once the lobby is found
        }

        // -- shout capitals ------------------------------------------------------------------------
        //
        // Every ToUpper/ToUpperInvariant call inside Chat and Terminal (and their nested types) is redirected to
        // Upper/UpperCulture. These only upper-case the text when ShoutCaps is on, so shouts otherwise keep the
        // letters as typed.

        private static bool IsUpperCall(MethodInfo m) => m != null && m.DeclaringType == typeof(string) && (m.Name == "ToUpper" || m.Name == "ToUpperInvariant");

        /// <summary>
        /// Scans each declared method of Chat, Terminal and their nested types. It reads the IL and
        /// applies CapsTranspiler only where a ToUpper-type call appears. Abstract, generic and
        /// bodyless methods are skipped. A method that fails to read or patch is logged, and the
        /// scan goes on with the next one.
        /// </summary>
        private static void PatchShoutCaps(Harmony h)
        {
            var transpiler = new HarmonyMethod(typeof(GlobalChat).GetMethod(nameof(CapsTranspiler), BindingFlags.NonPublic | BindingFlags.Static));
            int patched = 0;
            var where = new List<string>();
            var types = new List<Type> { typeof(Chat), typeof(Terminal) };
            foreach (var outer in new[] { typeof(Chat), typeof(Terminal) })
                try { types.AddRange(outer.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)); } catch { }
            foreach (var type in types)
            foreach (var m in AccessTools.GetDeclaredMethods(type))
                try
                {
                    if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                    // A method without any upper-casing call is left unpatched, so only the call
                    // sites listed in the log change.
                    if (!PatchProcessor.ReadMethodBody(m).Any(i => i.Value is MethodInfo c && IsUpperCall(c))) continue;
                    HarmonyExtensions.SafePatch(h, m, null, null, transpiler, null);
                    patched++;
                    where.Add(type.Name + "." + m.Name);
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning($"GlobalChat: could not check {type.Name}.{m.Name} for capitals: {e.Message}"); }
            if (patched == 0) { BrareViaPlugin.Log.LogWarning("GlobalChat: no ToUpper in Chat found, shouts stay in capitals."); return; }
            BrareViaPlugin.Log.LogInfo($"GlobalChat: shout capitals removed in {string.Join(", ", where.ToArray())}.");
        }

        /// <summary>
        /// Replaces each call or callvirt to an upper-casing method with a static call. The string
        /// instance already on the stack becomes the first argument. ToUpper(CultureInfo) has one
        /// parameter and goes to UpperCulture. ToUpper() and ToUpperInvariant() have none and go to
        /// Upper. Callvirt becomes Call because the targets are static.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> CapsTranspiler(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            var mine = AccessTools.Method(typeof(GlobalChat), nameof(Upper));
            var mineCulture = AccessTools.Method(typeof(GlobalChat), nameof(UpperCulture));
            foreach (var ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && ins.operand is MethodInfo m && IsUpperCall(m))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = m.GetParameters().Length == 1 ? (MethodInfo)mineCulture : mine;
                }
                yield return ins;
            }
        }
        // ShoutCaps is read at call time; only the call sites are rewritten at patch time.
        private static string UpperCulture(string s, System.Globalization.CultureInfo c) => s == null || ShoutCaps == null || !ShoutCaps.Value ? s : s.ToUpper(c);
        /// <summary>
        /// Uses the invariant culture for both the parameterless ToUpper and ToUpperInvariant call
        /// sites.
        /// </summary>
        private static string Upper(string s) => s == null || ShoutCaps == null || !ShoutCaps.Value ? s : s.ToUpperInvariant();

        /// <summary>
        /// A command matches the whole input or the input followed by a space, without regard to
        /// case. For example, "/g" gives rest "", "/G  hi" gives rest "hi", and "/gx hi" does not
        /// match. An empty command never matches, so clearing a command setting turns it off.
        /// </summary>
        private static bool Split(string text, string command, out string rest)
        {
            rest = null;
            if (string.IsNullOrEmpty(command)) return false;
            if (text.Equals(command, StringComparison.OrdinalIgnoreCase)) { rest = ""; return true; }
            if (text.StartsWith(command + " ", StringComparison.OrdinalIgnoreCase)) { rest = text.Substring(command.Length + 1).Trim(); return true; }
            return false;
        }

        /// <summary>
        /// Selects the Talker.Type that SendLocal uses.
        /// </summary>
        internal enum LocalType { Normal, Shout, Whisper }
        /// <summary>
        /// The declaration order is the cycling order of HandleToggleKey, which steps through the
        /// four values modulo 4.
        /// </summary>
        private enum Tab { All, Local, Global, Group }
        private enum Target { Global, Group }

        /// <summary>Switches the tab, clears its unread count and keeps the chat window shown.</summary>
        private static void SetTab(Tab t)
        {
            _tab = t;
            if (t == Tab.Global) _unreadGlobal = 0;
            if (t == Tab.Local) _unreadLocal = 0;
            if (t == Tab.Group) _unreadGroup = 0;
            // All shows every kind of line, so it clears all three counts.
            if (t == Tab.All) { _unreadGlobal = 0; _unreadLocal = 0; _unreadGroup = 0; }
            Redraw();
            // The hide timer is reset only when the reflected field exists; errors are ignored.
            try { _hideTimer?.SetValue(Chat.instance, 0f); } catch { }
        }

        /// <summary>The game's own chat lines reach us only through Terminal.AddString; they count as unread Local lines while another tab is shown.</summary>
        private static void AddStringPrefix(Terminal __instance)
        {
            // Terminal.AddString also runs for terminals that are not the chat window, and for our
            // own lines. Neither is counted.
            if (_addingOurs || __instance is null || !(__instance is Chat)) return;
            if (_tab == Tab.Global || _tab == Tab.Group) _unreadLocal++;
        }
        private static void UpdateChatPostfix(Terminal __instance)
        {
            // On the All tab the game's rebuilt text is already the complete view, so it is left
            // as is.
            if (__instance is Chat && _tab != Tab.All) ApplyView();
        }

        /// <summary>Redraws the chat area for the current tab. Going back to All lets the game rebuild its full text once.</summary>
        private static void Redraw()
        {
            if (Chat.instance == null) return;
            // Leaving a filtered view forgets _lastShown and asks the game to rebuild its text
            // through UpdateChat, whose postfix does nothing on All. If UpdateChat was not found,
            // it writes the joined buffer directly. If the view was never filtered, there is
            // nothing to undo.
            if (_tab == Tab.All) { if (!_filtered) return; _filtered = false; _lastShown = null; try { if (_updateChat != null) _updateChat.Invoke(Chat.instance, null); else SetText(_output?.GetValue(Chat.instance), Join(Buffer())); } catch { } return; }
            ApplyView();
        }

        /// <summary>Shows only the lines the current tab is for: Global and Group show their own lines, Local shows the game's buffer without ours.</summary>
        private static void ApplyView()
        {
            // Without the output field there is nothing to write into, so every tab then shows the
            // game's full text.
            var chat = Chat.instance; if (chat == null || _output is null) return;
            string shown;
            if (_tab == Tab.Global) shown = Join(_globalLines);
            else if (_tab == Tab.Group) shown = Join(_groupLines);
            else
            {
                var buf = Buffer(); if (buf is null) return;
                var w = new List<string>(buf.Count);
                // The Local view keeps the game's own order and drops only lines whose text is in
                // _ours.
                foreach (var line in buf) if (!_ours.Contains(line)) w.Add(line);
                shown = Join(w);
            }
            var output = _output.GetValue(chat);
            // The text is skipped only when it matches the last write and the component still
            // shows it. If the game has rewritten the output in between, the filter is applied
            // again.
            if (shown == _lastShown && GetText(output) == shown) return;
            SetText(output, shown);
            _lastShown = shown;
            _filtered = true;
        }

        /// <summary>The game's chat buffer, or null when it cannot be read.</summary>
        private static List<string> Buffer()
        {
            try { return _chatBuffer?.GetValue(Chat.instance) as List<string>; } catch { return null; }
        }
        /// <summary>
        /// Every line, including the last, is followed by a newline, and null gives "". For
        /// example, ["a","b"] gives "a\nb\n".
        /// </summary>
        private static string Join(List<string> lines)
        {
            var sb = new StringBuilder();
            if (lines != null) foreach (var line in lines) sb.Append(line).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// The chat input field as a Component, or null if the field is missing or cannot be read.
        /// </summary>
        private static Component InputComp()
        {
            try { return _inputField?.GetValue(Chat.instance) as Component; } catch { return null; }
        }

        /// <summary>The "text" property of any text component, looked up by name and cached per type.</summary>
        private static PropertyInfo TextProp(object o)
        {
            var t = o.GetType();
            if (!_textProps.TryGetValue(t, out var p)) _textProps[t] = p = t.GetProperty("text");
            return p;
        }
        private static string GetText(object o) { if (o == null) return null; try { return TextProp(o)?.GetValue(o, null) as string; } catch { return null; } }
        private static void SetText(object o, string s) { if (o == null) return; try { TextProp(o)?.SetValue(o, s, null); } catch { } }

        // -- input -------------------------------------------------------------------------
        private static string InputText() { return GetText(InputComp()); }
        private static void ClearInput() { SetText(InputComp(), ""); }

        /// <summary>
        /// Returning true lets the game's own InputText run on the text; returning false skips it
        /// after this method has cleared the box. The checks run in a fixed order: the admin
        /// command, the case where both chats are off, the mod's commands, other slash commands,
        /// then plain text routed by tab. For example, on the Global tab "hello" goes to SendGlobal
        /// and "/s hi" goes to the game.
        /// </summary>
        private static bool InputPrefix()
        {
            var text = InputText();
            if (string.IsNullOrWhiteSpace(text)) return true;
            var input = text.Trim();
            // /privkey is handled by the admin command; its answer is shown only in this chat window
            if (input.StartsWith("/privkey ", StringComparison.OrdinalIgnoreCase) || input.Equals("/privkey", StringComparison.OrdinalIgnoreCase))
            {
                ClearInput();
                BiomeLock.Admin(input, msg =>
                {
                    try { Chat.instance.AddString("<color=#bbbbbb>" + msg + "</color>"); } catch { }
                });
                return false;
            }
            // With both chats off, slash commands and the Normal local type go to the game. Other
            // plain text is sent as the configured shout or whisper.
            if (!GlobalOn && !GroupsOn)
            {
                if (input.StartsWith("/") || DefaultLocal.Value == LocalType.Normal) return true;
                ClearInput(); SendLocal(input); return false;
            }
            // /who, /online, /mute and /unmute come before the configurable commands, so a command
            // setting equal to one of them is never reached.
            if (Split(input, "/who", out _) || Split(input, "/online", out _)) { ClearInput(); WhoCmd(); return false; }
            if (Split(input, "/mute", out var muteArg)) { ClearInput(); MuteCmd(muteArg, true); return false; }
            if (Split(input, "/unmute", out var unmuteArg)) { ClearInput(); MuteCmd(unmuteArg, false); return false; }
            if (GroupsOn && Split(input, GroupCommand.Value, out var gcArg)) { ClearInput(); GroupCmd(gcArg); return false; }
            if (GroupsOn && Split(input, GroupSayCommand.Value, out var groupText)) { ClearInput(); if (groupText.Length == 0) SetTab(Tab.Group); else SendGroup(groupText); return false; }
            if (GlobalOn && Split(input, GlobalCommand.Value, out var msg))
            { ClearInput(); if (msg.Length == 0) SetTab(Tab.Global); else SendGlobal(msg); return false; }
            if (Split(input, LocalCommand.Value, out var localMsg))
            { ClearInput(); if (localMsg.Length == 0) SetTab(Tab.Local); else SendLocal(localMsg); return false; }
            if (input.StartsWith("/")) return true; // any other command keeps its normal meaning
            // Plain text goes where the tab you are looking at points. On the All and Local tabs it goes out as the
            // configured local type.
            if (_tab == Tab.Global && GlobalOn) { ClearInput(); SendGlobal(input); return false; }
            if (_tab == Tab.Group && GroupsOn) { ClearInput(); SendGroup(input); return false; }
            // The Normal type falls through to the game, which sends the text as its ordinary say.
            if (DefaultLocal.Value != LocalType.Normal) { ClearInput(); SendLocal(input); return false; }
            return true;
        }

        /// <summary>Sends to the game's own chat only, never to the Steam lobbies, as the configured say, shout or
        /// whisper. /s and /w still mean the vanilla ones.</summary>
        private static void SendLocal(string text)
        {
            // Maps the setting to the game's talker type. Any value other than Shout or Whisper
            // sends a normal say.
            var type = DefaultLocal.Value == LocalType.Shout ? Talker.Type.Shout : DefaultLocal.Value == LocalType.Whisper ? Talker.Type.Whisper : Talker.Type.Normal;
            try { Chat.instance.SendText(type, text); } catch { }
        }

        /// <summary>Shows a line only here and not on anyone else's chat (help, muted, not connected).</summary>
        private static void Notice(Target where, string line) => Add(where, line, false);


        /// <summary>
        /// Cleans and cuts the text, then refuses to send when no link is ready or the interval has
        /// not passed. A refused send does not move _nextSend. With SendInterval at 1.5, a send at
        /// 10.0 sets _nextSend to 11.5, so a try at 11.0 is refused and one at 11.6 goes out. The
        /// same body is sent to every ready lobby.
        /// </summary>
        private static void SendGlobal(string text)
        {
            text = Clean(text, MaxLength.Value);
            if (text.Length == 0) return;
            if (!GlobalLink.Ready && !GroupLink.Ready) { Notice(Target.Global, "<color=#ff8a65>Global chat is not connected yet.</color>"); return; }
            if (Time.unscaledTime < _nextSend) { Notice(Target.Global, "<color=#ff8a65>Slow down a little.</color>"); return; }
            _nextSend = Time.unscaledTime + SendInterval.Value;
            try
            {
                // The wire format is Proto, separator, the name cut to 24 characters, separator,
                // text, encoded as UTF-8. OnMessage expects exactly this layout.
                var body = Encoding.UTF8.GetBytes(Proto + Sep + Clean(PlayerName(), 24) + Sep + text);
                if (GlobalLink.Ready) SteamMatchmaking.SendLobbyChatMsg(GlobalLink.Lobby, body, body.Length);
                if (GroupLink.Ready) SteamMatchmaking.SendLobbyChatMsg(GroupLink.Lobby, body, body.Length);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("GlobalChat send failed: " + e.Message); }
        }

        /// <summary>
        /// Requires a room before Send is tried, so the not-connected notice names an actual group.
        /// </summary>
        private static void SendGroup(string text)
        {
            if (!InRoom) { Notice(Target.Group, $"<color=#ff8a65>You are not in a group. Type {GroupCommand.Value} main, or {GroupCommand.Value} and any number or name.</color>"); return; }
            Send(GroupLink, Target.Group, text, "The " + RoomLabel(CurrentRoom) + " is not connected yet.");
        }

        /// <summary>
        /// Same checks and format as SendGlobal, but for one link. Its not-ready notice goes to the
        /// tab given by where.
        /// </summary>
        private static void Send(LobbyLink link, Target where, string text, string notReady)
        {
            text = Clean(text, MaxLength.Value);
            if (text.Length == 0) return;
            if (!link.Ready) { Notice(where, "<color=#ff8a65>" + notReady + "</color>"); return; }
            if (Time.unscaledTime < _nextSend) { Notice(where, "<color=#ff8a65>Slow down a little.</color>"); return; }
            _nextSend = Time.unscaledTime + SendInterval.Value;
            try
            {
                var body = Encoding.UTF8.GetBytes(Proto + Sep + Clean(PlayerName(), 24) + Sep + text);
                SteamMatchmaking.SendLobbyChatMsg(link.Lobby, body, body.Length);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("GlobalChat send failed: " + e.Message); }
        }

        /// <summary>
        /// Prefers the live player's name, then the selected profile's name. "Viking" is used when
        /// neither exists or reading them throws.
        /// </summary>
        private static string PlayerName()
        {
            try
            {
                if (Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
                return Game.instance?.GetPlayerProfile()?.GetName() ?? "Viking";
            }
            catch { return "Viking"; }
        }

        // Message text comes from other players and is set as a Text's .text, so rich-text tags are dropped. Control,
        // format, private-use and unassigned characters are dropped too. Runs of spaces count as one space, and
        // combining marks are limited to two in a row.

        /// <summary>Cleans untrusted chat text and cuts it to at most max characters.</summary>
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max + 2));
            int adjacent = 0;
            bool lastSpace = false;
            for (int i = 0; i < s.Length && sb.Length < max; i++)
            {
                var ch = s[i];
                if (char.IsHighSurrogate(ch))
                {
                    // A valid pair is tested by its combined code point, so a private-use or
                    // format character above the basic plane is dropped as a whole pair.
                    if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    {
                        var cat = char.GetUnicodeCategory(s, i); // private use, unassigned and format characters draw nothing
                        if (cat == System.Globalization.UnicodeCategory.PrivateUse || cat == System.Globalization.UnicodeCategory.OtherNotAssigned || cat == System.Globalization.UnicodeCategory.Format) { i++; continue; }
                        if (sb.Length + 2 > max) break; // would be cut in half; keep it or drop it whole
                        sb.Append(ch).Append(s[i + 1]); i++; adjacent = 0; lastSpace = false;
                    }
                    // A high surrogate without a low one after it is dropped.
                    continue;
                }
                if (char.IsLowSurrogate(ch)) continue;                                  // second half: emitted with its first
                if (ch == '<' || ch == '>') continue;                                    // rich text tags
                if (ch < 0x20) continue;                                                 // C0 controls, including NUL and the separator
                var c = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (c == System.Globalization.UnicodeCategory.LineSeparator || c == System.Globalization.UnicodeCategory.ParagraphSeparator
                 || c == System.Globalization.UnicodeCategory.Control       || c == System.Globalization.UnicodeCategory.Format
                 || c == System.Globalization.UnicodeCategory.Surrogate     || c == System.Globalization.UnicodeCategory.PrivateUse
                 || c == System.Globalization.UnicodeCategory.OtherNotAssigned)
                    continue;
                // A run of spaces counts as one space
                if (c == System.Globalization.UnicodeCategory.SpaceSeparator)
                {
                    // No space is written at the start, and only one per run. The final single
                    // space, if any, is removed by the Trim below.
                    if (!lastSpace && sb.Length > 0) { sb.Append(' '); lastSpace = true; }
                    adjacent = 0; continue;
                }
                if (c == System.Globalization.UnicodeCategory.NonSpacingMark || c == System.Globalization.UnicodeCategory.SpacingCombiningMark || c == System.Globalization.UnicodeCategory.EnclosingMark)
                {
                    // A combining mark needs something before it, and at most two follow one another
                    if (sb.Length == 0) continue;
                    // adjacent counts marks in a row and is reset by any other kept character or
                    // space. For example, "e" followed by four marks keeps "e" and the first two
                    // marks.
                    if (++adjacent > 2) continue;
                    sb.Append(ch); continue;
                }
                sb.Append(ch); adjacent = 0; lastSpace = false;
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Filters in order: the entry type, one of our two lobbies, the stored entry's size and
        /// type, muting, the Proto prefix and three-field shape, non-empty cleaned name and text,
        /// and Admit's limits. Only then does it look up the Steam name, record the sender and add
        /// the formatted line.
        /// </summary>
        private static void OnMessage(LobbyChatMsg_t m)
        {
            try
            {
                if (m.m_eChatEntryType != 1) return; // only real chat messages
                var link = GlobalLink.Is(m.m_ulSteamIDLobby) ? GlobalLink : (GroupLink.Is(m.m_ulSteamIDLobby) ? GroupLink : null);
                if (link == null) return;
                // One byte more than MaxBytes, so an entry longer than the limit fills the buffer
                // and is rejected by len > MaxBytes.
                var buffer = new byte[MaxBytes + 1];
                int len = SteamMatchmaking.GetLobbyChatEntry(link.Lobby, (int)m.m_iChatID, out var sender, buffer, buffer.Length, out var type);
                if (len <= 0 || len > MaxBytes || type != EChatEntryType.k_EChatEntryTypeChatMsg) return;
                if (IsMuted(sender.m_SteamID)) return;
                // Trailing NUL bytes are removed in case the sender included a terminator.
                var raw = Encoding.UTF8.GetString(buffer, 0, len).TrimEnd('\0');
                var parts = raw.Split(Sep);
                if (parts.Length != 3 || parts[0] != Proto) return;
                // The sender's fields are cleaned again here with the receiver's own limits, so
                // the size rules hold whatever the other side did.
                var character = Clean(parts[1], 24);
                var text = Clean(parts[2], MaxLength.Value);
                if (character.Length == 0 || text.Length == 0) return;
                if (!Admit(sender.m_SteamID, text)) return;
                var steam = SteamName(sender);
                Seen(sender.m_SteamID, character, steam); // the name they sign with and their account name, for /who and /mute
                // Closes the orange colour after the character name and opens grey for the Steam
                // name. With the surrounding tags below, this gives "Name (Steam)" in two colours.
                // Both names have passed through Clean, so they cannot contain tags of their own.
                character += "</color> <color=#9e9e9e>(" + steam + ")";
                // Time of arrival on this machine, as hours and minutes.
                var stamp = "<color=#888888>" + System.DateTime.Now.ToString("HH:mm") + "</color> ";
                if (link == GlobalLink) Add(Target.Global, stamp + "<color=" + GlobalColor.Value + ">[Global]</color> <color=orange>" + character + "</color>: " + text, true);
                else Add(Target.Global, stamp + "<color=" + GlobalColor.Value + ">[Global]</color> <color=orange>" + character + "</color>: " + text, true);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("GlobalChat receive failed: " + e.Message); }
        }

        /// <summary>An identical message from the same account is cut off, and a burst from everywhere is cut short for everyone afterwards.</summary>
        private static bool Admit(ulong id, string text)
        {
            var now = Time.unscaledTime;
            // Past 500 tracked accounts, the per-account histories are cleared; the shared queue
            // is kept.
            if (_times.Count > 500) { _times.Clear(); _lastText.Clear(); }
            if (_lastText.TryGetValue(id, out var last) && last.text == text && now - last.at < 30f) return false;
            if (!_times.TryGetValue(id, out var q)) _times[id] = q = new Queue<float>();
            while (q.Count > 0 && now - q.Peek() > PerSenderWindow) q.Dequeue();
            if (q.Count >= PerSender) return false;
            while (_allTimes.Count > 0 && now - _allTimes.Peek() > PerSenderWindow) _allTimes.Dequeue();
            if (_allTimes.Count >= AllSenders)
            {
                // The busy notice is shown at most once per window, even while every line is being
                // refused.
                if (now - _floodToldAt > PerSenderWindow) { _floodToldAt = now; Notice(Target.Global, "<color=#ff8a65>Chat is very busy: some lines were hidden.</color>"); }
                return false;
            }
            q.Enqueue(now); _allTimes.Enqueue(now);
            _lastText[id] = (text, now);
            return true;
        }
        private static readonly Dictionary<ulong, Queue<float>> _times = new Dictionary<ulong, Queue<float>>();
        private static readonly Dictionary<ulong, (string text, float at)> _lastText = new Dictionary<ulong, (string, float)>();
        private static readonly Queue<float> _allTimes = new Queue<float>();
        /// <summary>
        /// Starts far in the past so the first flood notice is shown straight away.
        /// </summary>
        private static float _floodToldAt = -99f;

        /// <summary>
        /// Appends the line to its tab list and to _ours. Beyond MaxLines, the oldest lines are
        /// removed from both. Unread counts rise only for real messages while neither that tab nor
        /// All is shown. With no chat window, messages wait in _pending and notices go no further
        /// than the tab list.
        /// </summary>
        private static void Add(Target where, string line, bool message)
        {
            var lines = where == Target.Global ? _globalLines : _groupLines;
            lines.Add(line); _ours.Add(line);
            while (lines.Count > MaxLines) { _ours.Remove(lines[0]); lines.RemoveAt(0); }
            if (message)
            {
                if (where == Target.Global && _tab != Tab.Global && _tab != Tab.All) _unreadGlobal++;
                if (where == Target.Group && _tab != Tab.Group && _tab != Tab.All) _unreadGroup++;
            }
            if (Chat.instance == null) { if (message) { _pending.Add(line); while (_pending.Count > MaxPending) _pending.RemoveAt(0); } return; }
            // Every line is also put into the game's buffer, which is where the All tab reads
            // from.
            AddToWindow(line);
            // Only the tab that owns the line is rewritten at once.
            if ((_tab == Tab.Global && where == Target.Global) || (_tab == Tab.Group && where == Target.Group)) ApplyView();
            // the All and Local tabs redraw from what the game's buffer holds, so they catch up the next time it is redrawn
        }
        /// <summary>
        /// Adds the line to _ours again because pending lines and the connected notice come here
        /// without passing through Add. The finally block clears _addingOurs even if AddString
        /// throws.
        /// </summary>
        private static void AddToWindow(string line)
        {
            try { _addingOurs = true; _ours.Add(line); Chat.instance.AddString(line); _hideTimer?.SetValue(Chat.instance, 0f); }
            catch { } // a line swallowed here would break nothing else
            finally { _addingOurs = false; }
        }

        /// <summary>When a new chat window appears, adds the lines that waited for it and says the chat is connected.</summary>

        private static void WatchChatWindow()
        {
            var c = Chat.instance;
            if (c == _seenChat) return;
            _seenChat = c;
            // A new window starts with the game's full text, so the filtered state is reset before
            // any view is applied.
            _filtered = false; _lastShown = null; // our view state belonged to the last window
            if (c == null) return;
            foreach (var line in _pending) AddToWindow(line);
            _pending.Clear();
            if (GlobalLink.Ready || GroupLink.Ready)
            {
                // One line for all tabs; the group part says which group this one is in.
                var group = InRoom ? "<color=#bbbbbb>, </color><color=" + GroupColor.Value + ">" + RoomLabel(CurrentRoom).ToLowerInvariant() + "</color>" : "";
                // KeyCode's name is shown as the key, for example "Tab" for the default.
                AddToWindow("<color=#bbbbbb>Chat connected" + (GlobalLink.Ready ? " (global" : " (") + "</color>" + group + "<color=#bbbbbb>). Press </color>" + ToggleKey.Value.ToString() + "<color=#bbbbbb> in chat to switch tabs.</color>");
            }
            if (_tab != Tab.All) ApplyView();
        }

        /// <summary>
        /// Fires once per link, on its first successful entry, with the member count at that
        /// moment.
        /// </summary>
        private static void OnGroupJoined(LobbyLink link)
        {
            Notice(Target.Group, $"<color=#bbbbbb>You joined the </color><color=" + GroupColor.Value + ">" + RoomLabel(link.Room) + "</color>" + $"<color=#bbbbbb> ({link.Members} here).</color>");
        }

        /// <summary>
        /// Keeps one Steam lobby per wanted key. Want records the target, and Tick leaves the old
        /// lobby when the key changes, then starts a search when none is joined. When the player is
        /// alone, it searches again every 90 seconds. OnList joins the lowest lobby id found, or
        /// creates a lobby if there is none. _busy blocks Tick while a Steam call is pending and is
        /// cleared by Entered, Fail or OnList's stay branch.
        /// </summary>
        private sealed class LobbyLink
        {
            /// <summary>
            /// Label used only in log lines.
            /// </summary>
            private readonly string _what;
            /// <summary>
            /// Target set by Want; Tick copies it into _key and Room.
            /// </summary>
            private string _wantKey, _wantRoom = "";
            private string _key;
            /// <summary>
            /// _made guards the one-time creation of the three CallResult objects.
            /// </summary>
            private bool _busy, _made;
            /// <summary>
            /// _nextTry is the back-off time before the next search after a failure. _nextRecheck
            /// is the time of the next alone-in-lobby check.
            /// </summary>
            private float _nextTry, _nextRecheck;
            /// <summary>
            /// Number of failures in a row, reset on success or on a new key.
            /// </summary>
            private int _fails;
            private CallResult<LobbyMatchList_t> _onList;
            private CallResult<LobbyCreated_t> _onCreated;
            private CallResult<LobbyEnter_t> _onEntered;

            public bool Started;
            public CSteamID Lobby = CSteamID.Nil;
            public string Room = "";
            /// <summary>Called the first time this link enters a lobby.</summary>
            public Action<LobbyLink> Joined;


            public LobbyLink(string what) { _what = what; }
            /// <summary>
            /// Started with a valid, non-nil lobby id. Only then may messages be sent or members
            /// counted.
            /// </summary>
            public bool Ready => Started && Lobby.IsValid() && !Lobby.Equals(CSteamID.Nil);
            /// <summary>
            /// Matches only the lobby currently joined, so messages from a lobby just left are
            /// ignored.
            /// </summary>
            public bool Is(ulong id) => Started && Lobby.m_SteamID == id;
            /// <summary>
            /// Returns 0 if the Steam call throws.
            /// </summary>
            public int Members { get { try { return SteamMatchmaking.GetNumLobbyMembers(Lobby); } catch { return 0; } } }
            /// <summary>Sets the lobby key and room to be in; Tick makes it happen.</summary>
            public void Want(string key, string room)
            {
                _wantKey = key;
                _wantRoom = room;
            }
            public void Tick()
            {
                if (_busy) return;
                // A key change leaves the old lobby first and resets the back-off so the new key
                // is searched at once. A null key leaves and then stops at the next check.
                if (_wantKey != _key) { Leave(); _key = _wantKey; Room = _wantRoom; _fails = 0; _nextTry = 0f; }
                if (_key == null) return;
                if (!_made)
                {
                    _made = true;
                    _onList = CallResult<LobbyMatchList_t>.Create(OnList);
                    _onCreated = CallResult<LobbyCreated_t>.Create(OnCreated);
                    _onEntered = CallResult<LobbyEnter_t>.Create(OnEntered);
                }
                // Returns after starting a search so the recheck branch below does not run in the
                // same call.
                if (!Started && Time.unscaledTime >= _nextTry) { Find(); return; }
                if (Started && Time.unscaledTime >= _nextRecheck)
                {
                    _nextRecheck = Time.unscaledTime + 90f;
                    if (Members <= 1) Find(); // alone here: there may be an older lobby with the same key to move to
                }
            }
            /// <summary>
            /// Steam applies these filters to the next RequestLobbyList call, so they are added
            /// before each request. Lobbies must carry the same "eternal_chat" value, may be
            /// anywhere in the world, must have a free slot, and at most 20 are returned.
            /// </summary>
            private void Find()
            {
                _busy = true;
                try
                {
                    SteamMatchmaking.AddRequestLobbyListStringFilter("eternal_chat", _key, ELobbyComparison.k_ELobbyComparisonEqual);
                    SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                    SteamMatchmaking.AddRequestLobbyListFilterSlotsAvailable(1);
                    SteamMatchmaking.AddRequestLobbyListResultCountFilter(AllSenders);
                    _onList.Set(SteamMatchmaking.RequestLobbyList());
                }
                catch (Exception e) { Fail("lobby search: " + e.Message); }
            }
            /// <summary>
            /// For example, with 105, 102 and 110 found while in 103, it moves to 102. While in
            /// 102, that lobby is skipped and 105 is not lower, so it stays. When not yet in a
            /// lobby and nothing is found, it creates one.
            /// </summary>
            private void OnList(LobbyMatchList_t r, bool ioFail)
            {
                if (ioFail) { Fail("lobby search failed"); return; }
                try
                {
                    // The lowest ID of the lobbies found under this key, so worlds that started together end up in
                    // the same one.
                    var best = CSteamID.Nil;
                    for (int i = 0; i < (int)r.m_nLobbiesMatching; i++)
                    {
                        var id = SteamMatchmaking.GetLobbyByIndex(i);
                        if (Started && id.Equals(Lobby)) continue;
                        if (best.Equals(CSteamID.Nil) || id.m_SteamID < best.m_SteamID) best = id;
                    }
                    // Move only to a lower ID than ours; a new lobby is made only when there is none.
                    if (!best.Equals(CSteamID.Nil) && (!Started || best.m_SteamID < Lobby.m_SteamID)) _onEntered.Set(SteamMatchmaking.JoinLobby(best));
                    else if (Started) _busy = false;
                    else _onCreated.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, MaxLobbyMembers));
                }
                catch (Exception e) { Fail("lobby pick: " + e.Message); }
            }
            /// <summary>
            /// Tags the new lobby with the key so other clients' searches find it, names it and
            /// makes it joinable. The creator is already inside a lobby it created, so Entered is
            /// called directly.
            /// </summary>
            private void OnCreated(LobbyCreated_t r, bool ioFail)
            {
                if (ioFail || r.m_eResult != EResult.k_EResultOK) { Fail("could not create lobby: " + r.m_eResult); return; }
                try
                {
                    var id = new CSteamID(r.m_ulSteamIDLobby);
                    SteamMatchmaking.SetLobbyData(id, "eternal_chat", _key);
                    SteamMatchmaking.SetLobbyData(id, "name", "Eternal chat");
                    SteamMatchmaking.SetLobbyJoinable(id, true);
                    Entered(id);
                }
                catch (Exception e) { Fail("lobby setup: " + e.Message); }
            }
            /// <summary>
            /// Anything other than a Success response counts as a failure and starts the back-off.
            /// </summary>
            private void OnEntered(LobbyEnter_t r, bool ioFail)
            {
                if (ioFail || r.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) { Fail("could not join lobby"); return; }
                Entered(new CSteamID(r.m_ulSteamIDLobby));
            }
            /// <summary>
            /// When moving from another lobby, the old one is left first. Only the first entry
            /// since the last Leave counts as first, so only that one raises Joined.
            /// </summary>
            private void Entered(CSteamID id)
            {
                var first = !Started;
                try { if (Started && !Lobby.Equals(id)) SteamMatchmaking.LeaveLobby(Lobby); } catch { }
                Lobby = id; Started = true; _busy = false; _fails = 0;
                _nextRecheck = Time.unscaledTime + 90f;
                BrareViaPlugin.Log.LogInfo($"GlobalChat: {_what}" + (_what == "Group" ? " (" + RoomLabel(Room) + ")" : "") + " connected" + (Chat.instance == null ? " (before entering a world)." : "."));
                if (first) Joined?.Invoke(this);
            }
            private void Fail(string why)
            {
                _busy = false;
                // The wait is 15 × 2^min(fails, 5) seconds, capped at 300, and _fails is raised
                // after use. That gives 15, 30, 60, 120 and 240 seconds, then 300 from the sixth
                // failure on.
                _nextTry = Time.unscaledTime + Math.Min(300f, 15f * (1 << Math.Min(_fails++, 5)));
                BrareViaPlugin.Log.LogWarning($"GlobalChat ({_what}): {why}");
            }
            public void Leave()
            {
                // _key is kept, so a later Tick with the same wanted key searches again instead of
                // leaving again.
                try { if (Started) SteamMatchmaking.LeaveLobby(Lobby); } catch { }
                Started = false; Lobby = CSteamID.Nil;
            }
        }

        /// <summary>
        /// The global link's lobby key is the HostChannel value itself, while the group link's key
        /// comes from RoomKey.
        /// </summary>
        private static readonly LobbyLink GlobalLink = new LobbyLink("Global");
        private static readonly LobbyLink GroupLink = new LobbyLink("Group");

        /// <summary>
        /// The order matters: the window is watched first, then headless or Steam-less runs stop,
        /// then without ConnectAtStartup nothing starts before a local player exists unless a link
        /// is already running. After that come the toggle key and the one-time callback, the wanted
        /// keys are set, and both links advance.
        /// </summary>
        public static void Tick()
        {
            WatchChatWindow();
            if (Headless() || !SteamUp()) return;
            var going = GlobalLink.Started || GroupLink.Started;
            if (!ConnectAtStartup.Value && Player.m_localPlayer == null && !going) return; // without ConnectAtStartup, connect on entering a world
            HandleToggleKey();
            if (!_cbMade) { _cbMade = true; _onMsg = Callback<LobbyChatMsg_t>.Create(OnMessage); }
            // When global chat is off, the wanted key is null, which makes the link leave its
            // lobby on its next Tick.
            GlobalLink.Want(GlobalOn ? HostChannel.Value : null, "");
            var room = GlobalOn ? MainRoom : "";
            // The group link follows the main room whenever global chat is on and gets a null key
            // otherwise.
            GroupLink.Want(room.Length == 0 ? null : RoomKey(room), room);
            GlobalLink.Tick();
            GroupLink.Tick();
        }
        /// <summary>Leaves both lobbies.</summary>
        public static void Shutdown() { GlobalLink.Leave(); GroupLink.Leave(); }
        /// <summary>Whether Steam is initialised; any failure to tell counts as not.</summary>
        private static bool SteamUp() { try { return SteamManager.Initialized; } catch { return false; } }

        /// <summary>
        /// Cycles the chat tab with the toggle key while the chat box is focused, skipping tabs that are off.
        /// </summary>
        private static void HandleToggleKey()
        {
            if (!TabToggle.Value || Chat.instance == null) return;
            try
            {
                if (!Chat.instance.HasFocus()) return;
                if (!Input.GetKeyDown(ToggleKey.Value)) return;
                var typed = InputText();
                if (!string.IsNullOrEmpty(typed) && typed.StartsWith("/")) return; // leave commands alone while typing one
                var next = _tab;
                for (int i = 0; i < 4; i++)
                {
                    next = (Tab)(((int)next + 1) % 4);
                    if ((next != Tab.Global || GlobalOn) && (next != Tab.Group || GroupsOn)) break; // never land on a chat that is off
                }
                SetTab(next);
                // The key press may already have put a tab character into the input box, so it is
                // removed.
                if (typed != null && typed.Contains("\t")) SetText(InputComp(), typed.Replace("\t", "")); // don't leave the key's Tab in what you type
            }
            catch { }
        }

        /// <summary>A dedicated server has no graphics device; it does not connect to the chat lobbies.</summary>
        private static bool? _headless;
        private static bool Headless()
        {
            if (_headless.HasValue) return _headless.Value;
            try { _headless = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch { _headless = false; }
            return _headless.Value;
        }

        /// <summary>Tab buttons just above the chat input box while the chat window is open.</summary>
        public static void OnGui()
        {
            if (!GlobalOn && !GroupsOn) return;
            if (Chat.instance == null) return;
            try
            {
                if (!Chat.instance.IsChatDialogWindowVisible()) return;
                var inputComp = InputComp();
                if (inputComp == null) return;
                var corners = new Vector3[4];
                ((RectTransform)inputComp.transform).GetWorldCorners(corners);
                float left = corners[1].x, top = Screen.height - corners[1].y - 24f;
                const float H = 22f;
                // The styles are built inside OnGui on first use, because GUI.skin can only be
                // read during an OnGUI call. If the game font cannot be loaded, the default button
                // font stays.
                if (_tabOn == null)
                {
                    _tabOn = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
                    _tabOn.normal.textColor = Color.white;
                    _tabOff = new GUIStyle(GUI.skin.button) { fontSize = 13 };
                    try { var f = VikingStyle.Font(); _tabOn.font = f; _tabOff.font = f; } catch { }
                    _tabOff.normal.textColor = new Color(0.75f, 0.75f, 0.75f);
                }
                // The unread count shows only while it is above zero and is capped at 99.
                var lTitle = _unreadLocal > 0 ? $"Local ({System.Math.Min(_unreadLocal, 99)})" : "Local";

                // Button widths of 44, 76, 86 and 104 each advance the position by the width plus
                // 4.
                if (GUI.Button(new Rect(left, top, 44, H), "All", _tab == Tab.All ? _tabOn : _tabOff)) SetTab(Tab.All);
                left += 48;
                if (GUI.Button(new Rect(left, top, 76, H), lTitle, _tab == Tab.Local ? _tabOn : _tabOff)) SetTab(Tab.Local);
                left += 80;
                if (GlobalOn)
                {
                    // The trailing dots mean the global lobby is still being searched for or
                    // joined.
                    var gTitle = !GlobalLink.Ready ? "Global..." : (_unreadGlobal > 0 ? $"Global ({System.Math.Min(_unreadGlobal, 99)})" : "Global");
                    if (GUI.Button(new Rect(left, top, 86, H), gTitle, _tab == Tab.Global ? _tabOn : _tabOff)) SetTab(Tab.Global);
                    left += 90;
                }
                if (GroupsOn)
                {
                    var room = CurrentRoom;
                    var lbl = RoomTag(room);
                    // With no room the label is plain "Group". Otherwise it is the short room tag,
                    // with dots while connecting and the unread count once connected.
                    var gTitle = room.Length == 0 ? "Group" : (!GroupLink.Ready ? lbl + "..." : (_unreadGroup > 0 ? $"{lbl} ({System.Math.Min(_unreadGroup, 99)})" : lbl));
                    if (GUI.Button(new Rect(left, top, 104, H), gTitle, _tab == Tab.Group ? _tabOn : _tabOff))
                    {
                        SetTab(Tab.Group);
                        // With no room joined, the click also shows how to join one.
                        if (room.Length == 0) GroupCmd(""); // nothing joined yet: show how to join one
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Built once by OnGui and reused for every frame.
        /// </summary>
        private static GUIStyle _tabOn, _tabOff;
    }
}
