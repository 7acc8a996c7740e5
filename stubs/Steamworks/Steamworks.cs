// Plain stand-in for Steamworks.NET (Steam's API) as the mod's files use it: no network and no Steam account.
// Calls succeed locally, no lobby is ever found or joined, and a call result is delivered at once, empty.
using System;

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
        k_EChatRoomEnterResponseSuccess = 1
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

    /// <summary>Answers one asynchronous call. Set delivers the result at once: empty (default T), without an I/O failure.</summary>
    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private readonly APIDispatchDelegate _func;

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
            if (_func != null) _func(default(T), false);
        }
    }

    /// <summary>Listens for a Steam event. With no network no event arrives, so the function is never called.</summary>
    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }
    }

    /// <summary>Lobbies: with no network no lobby exists, so lists are empty and lobbies have no members or messages.</summary>
    public static class SteamMatchmaking
    {
        private static ulong _lastCall;

        private static SteamAPICall_t NextCall()
        {
            return new SteamAPICall_t(++_lastCall);
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
        }

        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
        }

        public static void AddRequestLobbyListFilterSlotsAvailable(int nSlotsAvailable)
        {
        }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
        }

        public static SteamAPICall_t RequestLobbyList()
        {
            return NextCall();
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            return CSteamID.Nil;
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            return NextCall();
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            return NextCall();
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            return true;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            return true;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            return 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            return CSteamID.Nil;
        }

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            return true;
        }

        /// <summary>No message is ever received, so every entry reads as empty (length 0).</summary>
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = default(EChatEntryType);
            return 0;
        }
    }

    public static class SteamFriends
    {
        /// <summary>No names are known without Steam: empty.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return "";
        }

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            return true;
        }
    }

    public static class SteamUser
    {
        /// <summary>No Steam account is signed in: Nil.</summary>
        public static CSteamID GetSteamID()
        {
            return CSteamID.Nil;
        }
    }
}
