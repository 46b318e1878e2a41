// Stand-in of Steam's servers (not Steam): with GK2COOP_STEAM_DIR set, the processes on this machine that
// name the same folder meet on one Steam. Who is signed in (id, name, process, P2P port, game, the friends they
// name, rich presence) and the lobbies (owner, type, limit, members, data) live in <dir>/steam.json, read and
// written under <dir>/steam.lock. Two users are friends when each names the other.
// A user whose process is gone is signed out, and leaves their lobbies, at the next read.
// Without the setting everything stays in this process, as before.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
    internal static class Shared
    {
        internal class User
        {
            public string Name;
            public int Pid;
            public int Port;
            public uint AppId;
            public List<ulong> Friends = new List<ulong>();
            public Dictionary<string, string> RichPresence = new Dictionary<string, string>();
        }

        private class State
        {
            public uint NextLobby = 1;
            public Dictionary<ulong, User> Users = new Dictionary<ulong, User>();
            public List<Lobbies.Lobby> Lobbies = new List<Lobbies.Lobby>();
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        // The folder, or null when Steam is this process only.
        internal static string Dir;
        internal static Dictionary<ulong, User> Users = new Dictionary<ulong, User>();
        private static int depth;
        private static FileStream held;
        private static string read;

        // The lock is held until Dispose, which writes back what changed (Open inside Open does nothing).
        internal static IDisposable Open()
        {
            if (Dir == null || depth++ > 0) return new Closer();
            for (int i = 0; held == null; i++)
            {
                try { held = new FileStream(Path.Combine(Dir, "steam.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (i < 5000) { Thread.Sleep(2); }
                catch (IOException) { depth = 0; throw; }
            }
            var file = Path.Combine(Dir, "steam.json");
            read = File.Exists(file) ? File.ReadAllText(file) : "";
            State state;
            try { state = read.Length > 0 ? JsonSerializer.Deserialize<State>(read, Json) : new State(); }
            catch (JsonException) { state = new State(); }
            Users = state.Users;
            foreach (var id in new List<ulong>(Users.Keys))
                if (!Alive(Users[id].Pid)) Users.Remove(id);
            Steamworks.Lobbies.All.Clear();
            foreach (var lobby in state.Lobbies)
            {
                lobby.Members.RemoveAll(m => !Users.ContainsKey(m));
                if (lobby.Members.Count == 0) continue;
                if (!lobby.Members.Contains(lobby.Owner)) lobby.Owner = lobby.Members[0];
                Steamworks.Lobbies.All[lobby.Id] = lobby;
            }
            Steamworks.Lobbies.Next = state.NextLobby;
            return new Closer();
        }

        private sealed class Closer : IDisposable
        {
            public void Dispose()
            {
                if (Dir == null || --depth > 0) return;
                var state = new State { NextLobby = Steamworks.Lobbies.Next, Users = Users, Lobbies = new List<Lobbies.Lobby>(Steamworks.Lobbies.All.Values) };
                var text = JsonSerializer.Serialize(state, Json);
                if (text != read)
                {
                    var file = Path.Combine(Dir, "steam.json");
                    File.WriteAllText(file + ".new", text);
                    File.Move(file + ".new", file, true);
                }
                held.Dispose();
                held = null;
            }
        }

        private static bool Alive(int pid)
        {
            if (pid == Environment.ProcessId) return true;
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { return false; }
        }

        // Signs the user of this process in (SteamAPI.Init) or out (Shutdown).
        internal static void SignIn(bool on)
        {
            if (Dir == null) return;
            Directory.CreateDirectory(Dir);
            using (Open())
            {
                if (on) Users[Client.User] = new User { Name = Client.Name, Pid = Environment.ProcessId, AppId = Client.AppId, Friends = Client.Friends };
                else Users.Remove(Client.User);
            }
        }

        internal static User Find(ulong id)
        {
            using (Open()) return Users.TryGetValue(id, out var user) ? user : null;
        }

        // The users signed in who name this user as a friend and whom this user names, in this user's order.
        internal static List<ulong> Friends()
        {
            var friends = new List<ulong>();
            using (Open())
                foreach (var id in Client.Friends)
                    if (Users.TryGetValue(id, out var user) && user.Friends.Contains(Client.User)) friends.Add(id);
            return friends;
        }

        // Puts this user's rich presence where their friends read it.
        internal static void Publish()
        {
            using (Open())
                if (Users.TryGetValue(Client.User, out var me)) me.RichPresence = new Dictionary<string, string>(Client.RichPresence);
        }
    }
}
