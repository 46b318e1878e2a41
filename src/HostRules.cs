using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Steamworks;

namespace GK2Coop
{
    /// <summary>
    /// Who may join the host's world: the password, asking the host first, bans and the players
    /// seen since the game started.
    ///
    /// The password itself never travels: a joiner sends Proof(salt, password), made with the
    /// Steam lobby's salt (a fresh one per lobby) or, over an IP address, with "gk2coop-ip", and
    /// the host compares it with the proof of its own password. Bans go by Steam account and are
    /// kept in Plugin.Banned as steamid=name;steamid=name; the lobby lists them only as salted
    /// tokens, so a banned player's game can tell, but nobody can read the ids.
    /// </summary>
    internal static class HostRules
    {
        public enum Verdict { Admit, Ask, Reject }

        /// <summary>A player waiting for the host's yes or no.</summary>
        public sealed class Asker
        {
            public ulong ClientId;
            public string Name;
            public bool Friend;
            public ulong SteamId;
        }

        /// <summary>A Steam player who played here since the game started; ClientId while connected.</summary>
        public sealed class Seen
        {
            public string Name;
            public ulong? ClientId;
            public ulong SteamId;
        }

        /// <summary>The salt a join over an IP address makes its proof with (SteamLobby.UseIpPassword).</summary>
        private const string IpSalt = "gk2coop-ip";

        private static readonly Dictionary<ulong, Asker> asking = new Dictionary<ulong, Asker>();
        private static readonly List<Seen> recent = new List<Seen>();

        public static IEnumerable<Asker> Asking => asking.Values;
        public static IEnumerable<Seen> Recent => recent;

        // ------------------------------------------------------------------ the hello's check

        /// <summary>
        /// Run on the host for a hello that passed the version, name and mod checks. Reject comes
        /// with the reason for the joiner; Ask keeps them waiting in Asking until the host lets
        /// them in or turns them away.
        /// </summary>
        public static Verdict Check(ulong sender, string name, string proof, out string reason)
        {
            ulong steamId = CoopNetwork.SteamIdOf(sender);
            if (IsBanned(steamId))
            {
                reason = "you can't join this host's games";
                return Verdict.Reject;
            }
            if (HasPassword)
            {
                // The joiner's client asks for the password again only on these two beginnings.
                if (string.IsNullOrEmpty(proof))
                {
                    reason = "this world has a password";
                    return Verdict.Reject;
                }
                if (proof != Proof(CoopNetwork.UsingSteam ? Salt : IpSalt, Plugin.GamePassword.Value))
                {
                    reason = "wrong password";
                    return Verdict.Reject;
                }
            }
            reason = null;
            bool friend = HostGuard.IsFriend(sender);
            var ask = Plugin.AskBeforeJoining.Value;
            if (ask == AskFirst.Everyone || (ask == AskFirst.NotFriends && !friend))
            {
                asking[sender] = new Asker { ClientId = sender, Name = name, Friend = friend, SteamId = steamId };
                CoopLog.Info($"{name} asks to join (client {sender}, " +
                             (friend ? "your Steam friend" : steamId != 0 ? "not your Steam friend" : "by IP address") + ").");
                CoopRunner.Notify(name + " asks to join your world. Let them in or turn them away in the Co-op menu.");
                return Verdict.Ask;
            }
            return Verdict.Admit;
        }

        // ------------------------------------------------------------------ the password

        public static bool HasPassword => !string.IsNullOrEmpty(Plugin.GamePassword?.Value);

        /// <summary>This lobby's salt, written into the Steam lobby's data.</summary>
        public static string Salt { get; private set; } = Fresh();

        /// <summary>A fresh salt for a new lobby: proofs and ban tokens of an earlier one stop matching.</summary>
        public static void NewSalt() => Salt = Fresh();

        /// <summary>
        /// The check made from a password: SHA-256 of the salt and the password, in hex. No
        /// password gives no proof ("").
        /// </summary>
        public static string Proof(string salt, string password)
        {
            if (string.IsNullOrEmpty(password)) return "";
            return Hash((salt ?? "") + "\n" + password);
        }

        private static string Fresh()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        // ------------------------------------------------------------------ asking first

        public static bool IsWaiting(ulong clientId) => asking.ContainsKey(clientId);

        /// <summary>The host's yes: the waiting player is let in as PartnerProfiles does.</summary>
        public static void LetIn(ulong clientId)
        {
            if (!asking.TryGetValue(clientId, out var asker)) return;
            asking.Remove(clientId);
            CoopLog.Info($"Letting {asker.Name} in.");
            PartnerProfiles.Admit(clientId, asker.Name);
        }

        /// <summary>The host's no: the waiting player is told why and disconnected.</summary>
        public static void TurnAway(ulong clientId, string reason)
        {
            if (!asking.TryGetValue(clientId, out var asker)) return;
            asking.Remove(clientId);
            PartnerProfiles.Reject(clientId, asker.Name, reason);
        }

        /// <summary>A client that left: no longer waiting, no longer connected.</summary>
        public static void Forget(ulong clientId)
        {
            if (asking.Remove(clientId)) CoopLog.Info($"Client {clientId} left while asking to join.");
            foreach (var seen in recent)
                if (seen.ClientId == clientId) seen.ClientId = null;
        }

        /// <summary>Drops waiting players whose connection is gone, and everyone once not hosting.</summary>
        public static void Tick()
        {
            if (asking.Count == 0) return;
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (CoopSession.Role != CoopRole.Host || nm == null || !nm.IsListening)
            {
                asking.Clear();
                return;
            }
            foreach (var id in asking.Keys.ToList())
                if (!nm.ConnectedClientsIds.Contains(id)) Forget(id);
        }

        /// <summary>The session ended: nobody waits and nobody seen is connected any more.</summary>
        public static void Reset()
        {
            asking.Clear();
            foreach (var seen in recent) seen.ClientId = null;
        }

        // ------------------------------------------------------------------ players seen

        /// <summary>A Steam player let in: kept (by account) for the Bans page.</summary>
        public static void NoteRecent(ulong clientId, string name)
        {
            ulong steamId = CoopNetwork.SteamIdOf(clientId);
            if (steamId == 0) return;
            var seen = recent.Find(s => s.SteamId == steamId);
            if (seen == null) recent.Add(seen = new Seen { SteamId = steamId });
            seen.Name = name;
            seen.ClientId = clientId;
        }

        // ------------------------------------------------------------------ bans

        /// <summary>The banned accounts in Plugin.Banned, in its order.</summary>
        public static List<(ulong id, string name)> Bans()
        {
            var list = new List<(ulong id, string name)>();
            foreach (var entry in (Plugin.Banned?.Value ?? "").Split(';'))
            {
                int eq = entry.IndexOf('=');
                string idText = (eq >= 0 ? entry.Substring(0, eq) : entry).Trim();
                if (!ulong.TryParse(idText, out ulong id) || id == 0 || list.Any(b => b.id == id)) continue;
                string name = eq >= 0 ? entry.Substring(eq + 1).Trim() : "";
                list.Add((id, name.Length > 0 ? name : idText));
            }
            return list;
        }

        public static bool IsBanned(ulong steamId) => steamId != 0 && Bans().Any(b => b.id == steamId);

        public static void Ban(ulong steamId, string name)
        {
            if (steamId == 0) return;
            // ';' and '=' separate the entries, so a name can't carry them.
            name = (name ?? "").Replace(';', ',').Replace('=', '-').Trim();
            var bans = Bans().Where(b => b.id != steamId).ToList();
            bans.Add((steamId, name));
            Save(bans);
            CoopLog.Info($"Banned {name} ({steamId}).");
        }

        public static void Unban(ulong steamId)
        {
            var bans = Bans();
            if (bans.RemoveAll(b => b.id == steamId) == 0) return;
            Save(bans);
            CoopLog.Info($"Unbanned {steamId}.");
        }

        private static void Save(List<(ulong id, string name)> bans) =>
            Plugin.Banned.Value = string.Join(";", bans.Select(b => b.id + "=" + b.name));

        /// <summary>The lobby's ban list: a token per banned account, made with this lobby's salt.</summary>
        public static string BanTokens() => string.Join(",", Bans().Select(b => BanToken(Salt, b.id)));

        /// <summary>One-way: the first 16 hex digits of SHA-256 of the salt and the Steam id.</summary>
        public static string BanToken(string salt, ulong steamId) => Hash((salt ?? "") + ":" + steamId).Substring(0, 16);

        /// <summary>A Steam connection's first check: a banned account is refused, with the text it is shown.</summary>
        public static bool MayConnect(CSteamID remote, out string refusal)
        {
            refusal = null;
            if (!IsBanned(remote.m_SteamID)) return true;
            refusal = "You can't join this host's games.";
            var name = Bans().FirstOrDefault(b => b.id == remote.m_SteamID).name;
            CoopLog.Warn($"Steam: turned away {name} ({remote.m_SteamID}): banned.");
            return false;
        }
    }
}
