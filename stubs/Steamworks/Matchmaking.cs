// Stand-in of Steamworks.NET and Steam's lobbies (not Steam): a registry of the lobbies made in this process,
// or, with GK2COOP_STEAM_DIR, of every process sharing that folder (Shared.cs).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                if (cMaxMembers < 1 || cMaxMembers > 250)
                    return Client.Result(new LobbyCreated_t { m_eResult = EResult.k_EResultInvalidParam });
                var lobby = new Lobbies.Lobby { Id = Lobbies.NewId(), Owner = Client.User, Type = eLobbyType, Limit = cMaxMembers };
                lobby.Members.Add(Client.User);
                Lobbies.All[lobby.Id] = lobby;
                var call = Client.Result(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.Id });
                Client.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.Id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
                return call;
            }
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                if (!Lobbies.All.TryGetValue(steamIDLobby.m_SteamID, out var lobby)) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                else if (!lobby.Members.Contains(Client.User))
                {
                    if (!lobby.Joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                    else if (lobby.Members.Count >= lobby.Limit) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                    else lobby.Members.Add(Client.User);
                }
                // A successful join here posts no LobbyChatUpdate_t to the lobby's other members,
                // while Steam sends them one.
                return Client.Result(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
            }
        }

        // The last member out ends the lobby; an owner who leaves others behind hands it to the next member.
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                Lobbies.Leave(steamIDLobby.m_SteamID);
            }
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var lobby = Lobbies.Owned(steamIDLobby);
                if (lobby == null || string.IsNullOrEmpty(pchKey)) return false;
                pchValue = pchValue ?? "";
                if (lobby.Data.TryGetValue(pchKey, out var was) && was == pchValue) return true;
                lobby.Data[pchKey] = pchValue;
                Client.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.Id, m_ulSteamIDMember = lobby.Id, m_bSuccess = 1 });
                return true;
            }
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                return pchKey != null && Lobbies.All.TryGetValue(steamIDLobby.m_SteamID, out var lobby) && lobby.Data.TryGetValue(pchKey, out var v) ? v : "";
            }
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var lobby = Lobbies.Owned(steamIDLobby);
                if (lobby == null) return false;
                lobby.Joinable = bLobbyJoinable;
                return true;
            }
        }

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var lobby = Lobbies.Owned(steamIDLobby);
                if (lobby == null) return false;
                lobby.Type = eLobbyType;
                return true;
            }
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var lobby = Lobbies.Owned(steamIDLobby);
                if (lobby == null || cMaxMembers < 1 || cMaxMembers > 250) return false;
                lobby.Limit = cMaxMembers;
                return true;
            }
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                return Lobbies.All.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? lobby.Limit : 0;
            }
        }

        // Members are listed to the lobby's members only.
        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                return Lobbies.Entered(steamIDLobby)?.Members.Count ?? 0;
            }
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var lobby = Lobbies.Entered(steamIDLobby);
                return lobby != null && iMember >= 0 && iMember < lobby.Members.Count ? new CSteamID(lobby.Members[iMember]) : CSteamID.Nil;
            }
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                // This stub returns the owner of any lobby it knows, while Steam gives the owner
                // only to a member of the lobby.
                return Lobbies.All.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? new CSteamID(lobby.Owner) : CSteamID.Nil;
            }
        }

        // Filters apply to the next RequestLobbyList only.
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            lock (Client.Gate)
            {
                Client.Check();
                // eComparisonType is ignored: RequestLobbyList keeps a lobby only when the value
                // is equal, while Steam applies the given comparison, such as not equal or less
                // than.
                Lobbies.StringFilters.Add(new KeyValuePair<string, string>(pchKeyToMatch ?? "", pchValueToMatch ?? ""));
            }
        }

        // Every lobby of this process is as near as can be, so any distance lets it through.
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
            lock (Client.Gate) Client.Check();
        }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
            lock (Client.Gate)
            {
                Client.Check();
                Lobbies.MaxResults = cMaxResults;
            }
        }

        // Public, joinable lobbies that match the filters; GetLobbyByIndex reads them once LobbyMatchList_t arrives.
        public static SteamAPICall_t RequestLobbyList()
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var found = new List<ulong>();
                foreach (var lobby in Lobbies.All.Values)
                {
                    if (found.Count >= Lobbies.MaxResults) break;
                    if (lobby.Type != ELobbyType.k_ELobbyTypePublic || !lobby.Joinable) continue;
                    bool match = true;
                    foreach (var f in Lobbies.StringFilters)
                        if (!lobby.Data.TryGetValue(f.Key, out var v) || v != f.Value) { match = false; break; }
                    if (match) found.Add(lobby.Id);
                }
                Lobbies.StringFilters.Clear();
                Lobbies.MaxResults = 50;
                return Client.Result(new LobbyMatchList_t { m_nLobbiesMatching = (uint)found.Count }, () => Lobbies.Listed = found);
            }
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                return iLobby >= 0 && iLobby < Lobbies.Listed.Count ? new CSteamID(Lobbies.Listed[iLobby]) : CSteamID.Nil;
            }
        }

        // The answer comes as LobbyDataUpdate_t, with m_bSuccess 0 for a lobby that doesn't exist.
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                if (!steamIDLobby.IsValid()) return false;
                bool exists = Lobbies.All.ContainsKey(steamIDLobby.m_SteamID);
                Client.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = (byte)(exists ? 1 : 0) });
                return true;
            }
        }
    }

    internal static class Lobbies
    {
        internal class Lobby
        {
            public ulong Id, Owner;
            public ELobbyType Type;
            public int Limit;
            public bool Joinable = true;
            public List<ulong> Members = new List<ulong>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        internal static readonly Dictionary<ulong, Lobby> All = new Dictionary<ulong, Lobby>();
        internal static readonly List<KeyValuePair<string, string>> StringFilters = new List<KeyValuePair<string, string>>();
        internal static int MaxResults = 50;
        internal static List<ulong> Listed = new List<ulong>();
        internal static uint Next = 1;

        // Universe Public, account type Chat, the lobby instance flag.
        internal static ulong NewId() => (1UL << 56) | (8UL << 52) | (0x40000UL << 32) | Next++;

        internal static Lobby Entered(CSteamID id) =>
            All.TryGetValue(id.m_SteamID, out var lobby) && lobby.Members.Contains(Client.User) ? lobby : null;

        internal static Lobby Owned(CSteamID id) =>
            All.TryGetValue(id.m_SteamID, out var lobby) && lobby.Owner == Client.User ? lobby : null;

        internal static void Leave(ulong id)
        {
            // No LobbyChatUpdate_t is posted for the member who leaves, while Steam tells the
            // remaining members with one.
            if (!All.TryGetValue(id, out var lobby) || !lobby.Members.Remove(Client.User)) return;
            if (lobby.Members.Count == 0) All.Remove(id);
            else if (lobby.Owner == Client.User) lobby.Owner = lobby.Members[0];
        }

        internal static void LeaveAll()
        {
            using var shared = Shared.Open();
            foreach (var id in new List<ulong>(All.Keys)) Leave(id);
        }
    }
}
