// Working replacement for Steamworks.NET: lobbies kept in memory, with lobby data and per-member
// data for real, the local user's id, and a small plain avatar image per user.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
        public override bool Equals(object o) { return o is CSteamID c && c.m_SteamID == m_SteamID; }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
    }

    public static class SteamUser
    {
        internal static CSteamID Me = new CSteamID(76561190000000001UL);
        internal static string Name = "Host";
        public static CSteamID GetSteamID() { return Me; }

        /// <summary>Signs this machine in as the given user (the host picks one at start).</summary>
        internal static void SignIn(ulong steamId, string name)
        {
            Me = new CSteamID(steamId);
            Name = name;
        }
    }

    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal readonly List<ulong> Members = new List<ulong>();
            internal readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
            internal bool Public;
            internal ulong Owner;
        }

        private static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
        private static ulong _nextLobby = 109775240000000001UL;

        /// <summary>A new lobby with the local user in it, returned at once.</summary>
        internal static CSteamID CreateLobby(bool isPublic)
        {
            var id = new CSteamID(_nextLobby++);
            Lobbies[id.m_SteamID] = new Lobby { Public = isPublic, Owner = SteamUser.Me.m_SteamID };
            JoinLobby(id, SteamUser.Me);
            return id;
        }

        internal static bool IsPublic(CSteamID lobby)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) && l.Public;
        }

        /// <summary>Every key and value of the lobby's data, in the order they were first written.</summary>
        internal static IEnumerable<KeyValuePair<string, string>> AllLobbyData(CSteamID lobby)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) ? l.Data : new Dictionary<string, string>();
        }

        /// <summary>Puts a user in a lobby; a lobby not seen before is created with that user as its
        /// owner (a remote host's lobby, on its first join).</summary>
        internal static void JoinLobby(CSteamID lobby, CSteamID member)
        {
            if (!Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l)) Lobbies[lobby.m_SteamID] = l = new Lobby { Owner = member.m_SteamID };
            if (!l.Members.Contains(member.m_SteamID)) l.Members.Add(member.m_SteamID);
        }

        public static string GetLobbyData(CSteamID lobby, string key)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) && l.Data.TryGetValue(key, out string v) ? v : "";
        }

        /// <summary>Only the lobby's owner may write its data.</summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            if (!Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) || l.Owner != SteamUser.Me.m_SteamID) return false;
            l.Data[key] = value;
            return true;
        }

        /// <summary>What the lobby's owner writes, as it reaches this client.</summary>
        internal static void WriteLobbyData(CSteamID lobby, string key, string value)
        {
            if (Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l)) l.Data[key] = value;
        }

        public static int GetNumLobbyMembers(CSteamID lobby)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) ? l.Members.Count : 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) && index >= 0 && index < l.Members.Count ? new CSteamID(l.Members[index]) : CSteamID.Nil;
        }

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
        {
            if (!Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l)) return null;
            if (!l.MemberData.TryGetValue(member.m_SteamID, out var d)) return l.Members.Contains(member.m_SteamID) ? "" : null;
            return d.TryGetValue(key, out string v) ? v : "";
        }

        /// <summary>Every key and value a member has written, in the order first written.</summary>
        internal static IEnumerable<KeyValuePair<string, string>> AllMemberData(CSteamID lobby, CSteamID member)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) && l.MemberData.TryGetValue(member.m_SteamID, out var d) ? d : new Dictionary<string, string>();
        }

        /// <summary>Writes the local user's own data in the lobby.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            WriteMemberData(lobby, SteamUser.Me, key, value);
        }

        /// <summary>What another member's client writes, as it reaches this one.</summary>
        internal static void WriteMemberData(CSteamID lobby, CSteamID member, string key, string value)
        {
            if (!Lobbies.TryGetValue(lobby.m_SteamID, out Lobby l) || !l.Members.Contains(member.m_SteamID)) return;
            if (!l.MemberData.TryGetValue(member.m_SteamID, out var d)) l.MemberData[member.m_SteamID] = d = new Dictionary<string, string>();
            d[key] = value;
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() { return SteamUser.Name; }

        /// <summary>Every user has an avatar ready; its handle is kept per user.</summary>
        public static int GetMediumFriendAvatar(CSteamID user)
        {
            return SteamUtils.AvatarFor(user.m_SteamID);
        }
    }

    public static class SteamUtils
    {
        private const int Side = 4;
        private static readonly List<ulong> Avatars = new List<ulong>();

        internal static int AvatarFor(ulong user)
        {
            int i = Avatars.IndexOf(user);
            if (i < 0) { Avatars.Add(user); i = Avatars.Count - 1; }
            return i + 1;
        }

        public static bool GetImageSize(int image, out uint width, out uint height)
        {
            bool ok = image >= 1 && image <= Avatars.Count;
            width = height = ok ? (uint)Side : 0;
            return ok;
        }

        /// <summary>A plain square in a colour taken from the user's id.</summary>
        public static bool GetImageRGBA(int image, byte[] dest, int destBufferSize)
        {
            if (image < 1 || image > Avatars.Count || destBufferSize < Side * Side * 4) return false;
            ulong id = Avatars[image - 1];
            for (int p = 0; p < Side * Side; p++)
            {
                dest[p * 4] = (byte)(id * 37);
                dest[p * 4 + 1] = (byte)(id * 91);
                dest[p * 4 + 2] = (byte)(id * 53);
                dest[p * 4 + 3] = 255;
            }
            return true;
        }
    }
}
