// Stand-in for Steamworks.NET: lobbies, their members and member data, kept in memory. The host
// opens and joins lobbies through Members and names the local user.
using System.Collections.Generic;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamMatchmaking
    {
        public static ulong LocalUser;
        // Lobby id -> its members' ids, its owner first.
        public static readonly Dictionary<ulong, List<ulong>> Members = new();
        private static readonly Dictionary<(ulong lobby, ulong member, string key), string> Data = new();

        private static List<ulong> Of(CSteamID lobby) => Members.TryGetValue(lobby.m_SteamID, out var m) ? m : new List<ulong>();

        public static CSteamID GetLobbyOwner(CSteamID lobby) => new() { m_SteamID = Of(lobby).Count > 0 ? Of(lobby)[0] : 0 };
        public static int GetNumLobbyMembers(CSteamID lobby) => Of(lobby).Count;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) => new() { m_SteamID = Of(lobby)[index] };

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) => SetMemberData(lobby.m_SteamID, LocalUser, key, value);
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) =>
            Data.TryGetValue((lobby.m_SteamID, member.m_SteamID, key), out string v) ? v : "";

        // What another member's own game set.
        public static void SetMemberData(ulong lobby, ulong member, string key, string value) => Data[(lobby, member, key)] = value;
    }
}
