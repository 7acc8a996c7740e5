// Plain stand-in for Steamworks.NET (Steam's API) as the mod's files use it: no network. Steam is up with this player (the
// machine's user) as the signed-in account. Lobbies, their data, members and chat are kept in memory in this process, so only
// this player is ever in them. Calls and callbacks are queued and delivered by SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1
    }

    public enum ELobbyType
    {
        k_ELobbyTypePublic
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqual
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterWorldwide
    }

    public enum EChatEntryType
    {
        k_EChatEntryTypeChatMsg = 1
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist
    }

    /// <summary>A Steam account or lobby id; Nil (0) is no id.</summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public bool IsValid()
        {
            return m_SteamID != 0;
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public override bool Equals(object obj)
        {
            return obj is CSteamID other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public static bool operator ==(CSteamID a, CSteamID b)
        {
            return a.m_SteamID == b.m_SteamID;
        }

        public static bool operator !=(CSteamID a, CSteamID b)
        {
            return a.m_SteamID != b.m_SteamID;
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }
    }

    /// <summary>Handle of an asynchronous Steam call, answered through a CallResult.</summary>
    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }

    /// <summary>Runs the queued calls and delivers their results and the callbacks, in order; what they queue waits for the next run.</summary>
    public static class SteamAPI
    {
        private static ulong s_lastCall;
        private static List<Action> s_due = new List<Action>();
        internal static readonly Dictionary<ulong, Action<object>> s_waiting = new Dictionary<ulong, Action<object>>();

        internal static SteamAPICall_t Call(Func<object> work)
        {
            ulong call = ++s_lastCall;
            Post(() =>
            {
                object result = work();
                if (s_waiting.Remove(call, out Action<object> done)) done(result);
            });
            return new SteamAPICall_t(call);
        }

        internal static void Post(Action a)
        {
            s_due.Add(a);
        }

        public static void RunCallbacks()
        {
            List<Action> due = s_due;
            s_due = new List<Action>();
            foreach (Action a in due) a();
        }
    }

    /// <summary>Answers one asynchronous call when SteamAPI.RunCallbacks runs it; a new Set replaces the call waited for.</summary>
    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private readonly APIDispatchDelegate _func;
        private ulong _call;

        private CallResult(APIDispatchDelegate func)
        {
            _func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public void Set(SteamAPICall_t hAPICall)
        {
            ulong call = _call = hAPICall.m_SteamAPICall;
            SteamAPI.s_waiting[call] = r => { if (_call == call && _func != null) _func((T)r, false); };
        }
    }

    /// <summary>Listens for a Steam event: every callback of its type made so far gets each event SteamAPI.RunCallbacks delivers.</summary>
    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_all = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T>(func);
            s_all.Add(c);
            return c;
        }

        internal static void Post(T param)
        {
            SteamAPI.Post(() => { foreach (Callback<T> c in s_all.ToArray()) c._func(param); });
        }
    }

    /// <summary>Lobbies kept in this process: a list request sees the joinable ones its filters match; the members are this player alone.</summary>
    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            public int Max;
            public bool Joinable = true;
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<byte[]> Chat = new List<byte[]>();
        }

        private static readonly SortedDictionary<ulong, Lobby> s_lobbies = new SortedDictionary<ulong, Lobby>();
        private static ulong s_lastLobby;
        private static readonly Dictionary<string, string> s_filters = new Dictionary<string, string>();
        private static int s_slots, s_count = int.MaxValue;
        private static List<CSteamID> s_found = new List<CSteamID>();

        private static CSteamID Me => SteamUser.GetSteamID();

        /// <summary>The lobby if this player is in it, else null.</summary>
        private static Lobby Mine(CSteamID id)
        {
            return s_lobbies.TryGetValue(id.m_SteamID, out Lobby l) && l.Members.Contains(Me) ? l : null;
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            s_filters[pchKeyToMatch] = pchValueToMatch;
        }

        /// <summary>Every lobby is in this process, so every distance takes them all.</summary>
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
        }

        public static void AddRequestLobbyListFilterSlotsAvailable(int nSlotsAvailable)
        {
            s_slots = nSlotsAvailable;
        }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
            s_count = cMaxResults;
        }

        /// <summary>Takes the filters added since the last request; the matching lobbies are read by GetLobbyByIndex once the result is delivered.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            var filters = new Dictionary<string, string>(s_filters);
            int slots = s_slots, count = s_count;
            s_filters.Clear();
            s_slots = 0;
            s_count = int.MaxValue;
            return SteamAPI.Call(() =>
            {
                s_found = s_lobbies.Where(kv => kv.Value.Joinable && kv.Value.Max - kv.Value.Members.Count >= slots
                        && filters.All(f => kv.Value.Data.TryGetValue(f.Key, out string v) && v == f.Value))
                    .Take(count).Select(kv => new CSteamID(kv.Key)).ToList();
                return new LobbyMatchList_t { m_nLobbiesMatching = (uint)s_found.Count };
            });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            return iLobby >= 0 && iLobby < s_found.Count ? s_found[iLobby] : CSteamID.Nil;
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            return SteamAPI.Call(() =>
            {
                var l = new Lobby { Max = cMaxMembers };
                l.Members.Add(Me);
                s_lobbies[++s_lastLobby] = l;
                return new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = s_lastLobby };
            });
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            return SteamAPI.Call(() =>
            {
                bool ok = s_lobbies.TryGetValue(steamIDLobby.m_SteamID, out Lobby l) && l.Joinable && (l.Members.Contains(Me) || l.Members.Count < l.Max);
                if (ok && !l.Members.Contains(Me)) l.Members.Add(Me);
                var response = ok ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess : EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                return new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };
            });
        }

        /// <summary>A lobby its last member leaves is gone.</summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Lobby l = Mine(steamIDLobby);
            if (l == null) return;
            l.Members.Remove(Me);
            if (l.Members.Count == 0) s_lobbies.Remove(steamIDLobby.m_SteamID);
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Lobby l = Mine(steamIDLobby);
            if (l == null) return false;
            l.Data[pchKey] = pchValue;
            return true;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            Lobby l = Mine(steamIDLobby);
            if (l == null) return false;
            l.Joinable = bLobbyJoinable;
            return true;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            Lobby l = Mine(steamIDLobby);
            return l == null ? 0 : l.Members.Count;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            Lobby l = Mine(steamIDLobby);
            return l != null && iMember >= 0 && iMember < l.Members.Count ? l.Members[iMember] : CSteamID.Nil;
        }

        /// <summary>Keeps the message in the lobby and tells its members (all in this process) through LobbyChatMsg_t.</summary>
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            Lobby l = Mine(steamIDLobby);
            if (l == null || pvMsgBody == null || cubMsgBody < 0 || cubMsgBody > pvMsgBody.Length) return false;
            l.Chat.Add(pvMsgBody.Take(cubMsgBody).ToArray());
            Callback<LobbyChatMsg_t>.Post(new LobbyChatMsg_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDUser = Me.m_SteamID,
                m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)(l.Chat.Count - 1)
            });
            return true;
        }

        /// <summary>Copies as much of the message as fits in pvData and returns that length; 0 for no such message. Every sender is this player.</summary>
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            Lobby l = Mine(steamIDLobby);
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = default(EChatEntryType);
            if (l == null || iChatID < 0 || iChatID >= l.Chat.Count) return 0;
            byte[] body = l.Chat[iChatID];
            int n = Math.Min(body.Length, Math.Min(cubData, pvData.Length));
            Array.Copy(body, pvData, n);
            pSteamIDUser = Me;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            return n;
        }
    }

    public static class SteamFriends
    {
        /// <summary>This player's account is named after the machine's user; no one else is known here: empty.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return steamIDFriend == SteamUser.GetSteamID() ? Environment.UserName : "";
        }

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            return true;
        }
    }

    public static class SteamUser
    {
        /// <summary>This player's account.</summary>
        public static CSteamID GetSteamID()
        {
            return new CSteamID(76561190000000001);
        }
    }
}
