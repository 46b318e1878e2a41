// Stand-in of Steamworks.NET (not Steam): ids, enums and the callback structs the plugin reads.
using System;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public static readonly CSteamID Nil = new CSteamID();

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        // Steam's own rules for the bits of an id: account type, universe, and for a user a non-zero account.
        public bool IsValid()
        {
            uint account = (uint)(m_SteamID & 0xFFFFFFFF);
            uint instance = (uint)((m_SteamID >> 32) & 0xFFFFF);
            uint type = (uint)((m_SteamID >> 52) & 0xF);
            uint universe = (uint)(m_SteamID >> 56);
            if (type == 0 || type >= 11) return false;   // Invalid .. Max
            if (universe == 0 || universe >= 5) return false;
            if (type == 1 && (account == 0 || instance > 4)) return false;   // Individual
            if (type == 7 && (account == 0 || instance != 0)) return false;  // Clan
            if (type == 3 && account == 0) return false;                     // GameServer
            return true;
        }

        public override string ToString() => m_SteamID.ToString();
        public override bool Equals(object other) => other is CSteamID id && id.m_SteamID == m_SteamID;
        public bool Equals(CSteamID other) => other.m_SteamID == m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
    }

    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public override string ToString() => m_AppId.ToString();
        public override bool Equals(object other) => other is AppId_t a && a.m_AppId == m_AppId;
        public bool Equals(AppId_t other) => other.m_AppId == m_AppId;
        public override int GetHashCode() => m_AppId.GetHashCode();
        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;
        public static bool operator !=(AppId_t x, AppId_t y) => x.m_AppId != y.m_AppId;
    }

    public struct CGameID
    {
        public ulong m_GameID;
        public AppId_t AppID() => new AppId_t((uint)(m_GameID & 0xFFFFFF));
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultInvalidState = 11,
        k_EResultLimitExceeded = 25,
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqual = 0,
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterWorldwide = 3,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
    }

    [Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagImmediate = 0x04,
    }

    public enum EGamepadTextInputMode
    {
        k_EGamepadTextInputModeNormal = 0,
    }

    public enum EGamepadTextInputLineMode
    {
        k_EGamepadTextInputLineModeSingleLine = 0,
    }

    public enum EFloatingGamepadTextInputMode
    {
        k_EFloatingGamepadTextInputModeModeSingleLine = 0,
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    /// <summary>
    /// This stub carries only the lobby and the enter response; Steamworks.NET's LobbyEnter_t also
    /// has the chat permissions and a locked flag.
    /// </summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct GamepadTextInputDismissed_t
    {
        public bool m_bSubmitted;
        public uint m_unSubmittedText;
    }

    /// <summary>
    /// This stub keeps only the game id and lobby; Steamworks.NET's FriendGameInfo_t also holds the
    /// friend's game IP address, game port and query port.
    /// </summary>
    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
        public CSteamID m_steamIDLobby;
    }
}
