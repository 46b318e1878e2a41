using System;
using System.Collections.Generic;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The host's checks on what partners send. Two rule sets:
    ///
    /// Sanity limits (Plugin.SanityLimits, against a game changed to cheat): changes only near
    /// the sender's own character, no more money, tech points or reputation a minute than play can
    /// earn, no hit stronger than the game's best weapon, no floods of messages or chat lines.
    /// With the setting off they all pass.
    ///
    /// Guest rights (Plugin.GuestsMay): what players who aren't the host's Steam friends may do
    /// (over an IP address everyone counts as one), unless the host trusts them for the session.
    ///
    /// Only the host checks: on a client every check passes, because the sender is the host. The
    /// host's own id (0) always passes too. Every refusal is logged with the sender's name.
    /// </summary>
    internal static class HostGuard
    {
        /// <summary>The range of a change when the caller names none: a use, a hit or a kill.</summary>
        public const float DefaultRange = 30f;

        /// <summary>
        /// The strongest hit a partner's weapon may land. Nothing the plugin reads names the
        /// game's best weapon or its damage, so this is a ceiling set above any hit play gives;
        /// a bigger number only comes from a changed game.
        /// </summary>
        private const int BestHit = 500;

        // What play can earn in a minute, at most, by kind of currency. The game's own figures
        // aren't in reach, so these are generous ceilings: only a changed game goes past them.
        private const float MoneyPerMinute = 50000f;
        private const float TechPerMinute = 1000f;
        private const float ReputationPerMinute = 200f;
        private const float OtherPerMinute = 200f;

        // Bytes one partner may send in ByteWindow seconds. A message is at most 1 MiB
        // (CoopMessages.NewWriter), the biggest ones being a character upload every few seconds.
        private const int ByteBudget = 16 * 1024 * 1024;
        private const float ByteWindow = 10f;

        // Chat lines one partner may send in ChatWindow seconds.
        private const int ChatLines = 8;
        private const float ChatWindow = 10f;

        /// <summary>What a sender has used of one allowance in the window that started at Start.</summary>
        private sealed class Bucket
        {
            public float Start;
            public float Used;
            public bool Told;
        }

        private static readonly Dictionary<(ulong, string), Bucket> buckets = new Dictionary<(ulong, string), Bucket>();
        private static readonly HashSet<ulong> trusted = new HashSet<ulong>();
        // Unadmitted senders already logged, so a chatty one is logged once.
        private static readonly HashSet<ulong> toldUnadmitted = new HashSet<ulong>();

        public static void Reset()
        {
            buckets.Clear();
            trusted.Clear();
            toldUnadmitted.Clear();
        }

        // ------------------------------------------------------------------ who is checked

        /// <summary>Only the host checks, and never itself.</summary>
        private static bool Checked(ulong sender) => CoopSession.Role == CoopRole.Host && sender != 0;

        /// <summary>Checked, and the host has the sanity limits on.</summary>
        private static bool Limited(ulong sender) => Checked(sender) && Plugin.SanityLimits != null && Plugin.SanityLimits.Value;

        private static string Name(ulong id) =>
            PartnerProfiles.NameOf(id) ?? PlayerSync.Get(id)?.Label ?? $"Player {id}";

        private static void Refused(ulong sender, string text) => CoopLog.Warn($"{Name(sender)} {text}: refused.");

        // ------------------------------------------------------------------ sanity limits

        /// <summary>
        /// Whether pos is within range of the sender's character: where it stood (from) when the
        /// message says, else where its last state put it. A sender that hasn't said where it is
        /// yet is refused.
        /// </summary>
        public static bool Near(ulong sender, Vector3 pos, string what, float range = DefaultRange, Vector3? from = null)
        {
            if (!Limited(sender)) return true;
            var remote = PlayerSync.Get(sender);
            Vector3? at = from ?? (remote != null && remote.HasState ? remote.Target : (Vector3?)null);
            if (at == null)
            {
                Refused(sender, $"reached {what} before saying where they are");
                return false;
            }
            float distance = Vector3.Distance(at.Value, pos);
            if (distance <= range) return true;
            Refused(sender, $"reached {what} {distance:0} m from their character ({range:0} at most)");
            return false;
        }

        /// <summary>
        /// A rate limit: true for at most `limit` calls per `window` seconds for this sender and
        /// key. The first refusal in a window is logged.
        /// </summary>
        public static bool Within(ulong sender, string key, int limit, float window, string what)
        {
            if (!Limited(sender)) return true;
            var bucket = BucketOf(sender, key, window);
            if (bucket.Used < limit)
            {
                bucket.Used++;
                return true;
            }
            if (!bucket.Told)
            {
                bucket.Told = true;
                Refused(sender, $"{what} more than {limit} times in {window:0} s; the rest of this {window:0} s are");
            }
            return false;
        }

        /// <summary>
        /// On the host, a sender that PartnerProfiles hasn't let in may send only its hello
        /// (PartnerProfiles.Channel). This is the join gate, not a sanity limit, so it holds with
        /// the limits off.
        /// </summary>
        public static bool Admitted(ulong sender, string messageName)
        {
            if (!Checked(sender) || messageName == PartnerProfiles.Channel || PartnerProfiles.IsAdmitted(sender)) return true;
            if (toldUnadmitted.Add(sender))
                CoopLog.Warn($"Player {sender} sent {messageName} before being let in: dropped (and anything else until they are).");
            return false;
        }

        /// <summary>A byte budget per sender: no more than ByteBudget bytes in ByteWindow seconds.</summary>
        public static bool Count(ulong sender, int bytes)
        {
            if (!Limited(sender)) return true;
            var bucket = BucketOf(sender, "bytes", ByteWindow);
            if (bucket.Used + bytes <= ByteBudget)
            {
                bucket.Used += bytes;
                return true;
            }
            if (!bucket.Told)
            {
                bucket.Told = true;
                Refused(sender, $"sent more than {ByteBudget / (1024 * 1024)} MB in {ByteWindow:0} s; their messages for the rest of it are");
            }
            return false;
        }

        /// <summary>A partner's hit on an object, no stronger than the strongest hit play gives.</summary>
        public static int LimitDamage(ulong sender, string uid, int damage)
        {
            if (!Limited(sender) || damage <= BestHit) return damage;
            Refused(sender, $"hit {uid} for {damage}, more than any weapon does ({BestHit}); the hit is cut to {BestHit}, the rest is");
            return BestHit;
        }

        /// <summary>
        /// A partner's change to a shared currency: spending passes, earning is cut to what play
        /// can earn in a minute for that kind of currency. Returns the part allowed.
        /// </summary>
        public static float LimitCurrency(ulong sender, string key, float delta)
        {
            if (!Limited(sender)) return delta;
            if (float.IsNaN(delta) || float.IsInfinity(delta))
            {
                Refused(sender, $"sent a change of {key} that isn't a number");
                return 0f;
            }
            if (delta <= 0f) return delta;
            float allowed = Take(sender, "currency:" + key, delta, PerMinute(key), 60f);
            if (allowed < delta)
                Refused(sender, $"earned {delta:0.##} {key}, past what play earns in a minute ({PerMinute(key):0}); {allowed:0.##} is kept, the rest is");
            return allowed;
        }

        /// <summary>
        /// A vendor's money as a partner's game left it. Falling (the vendor paid the partner,
        /// whose earning LimitCurrency checks) passes, never below 0; rising (the partner paid) is
        /// held to what play earns in a minute per vendor.
        /// </summary>
        public static int LimitVendorMoney(ulong sender, string vendorId, int current, int proposed)
        {
            if (!Limited(sender)) return proposed;
            if (proposed <= current) return Math.Max(0, proposed);
            int rise = proposed - current;
            int allowed = (int)Take(sender, "vendor:" + vendorId, rise, MoneyPerMinute, 60f);
            if (allowed < rise)
                Refused(sender, $"gave {vendorId} {rise} money, past what play earns in a minute ({MoneyPerMinute:0}); {allowed} is kept, the rest is");
            return current + allowed;
        }

        /// <summary>
        /// A script a partner's game asks the host to run: only one the game itself keeps
        /// (KnownScripts). Until the game's scripts can be read, it can't be told, and it runs.
        /// </summary>
        public static bool MayRunScript(ulong sender, string raw, string what)
        {
            if (!Limited(sender) || !KnownScripts.Available || KnownScripts.IsKnown(raw)) return true;
            Refused(sender, $"asked to run '{raw}' ({what}), which isn't a script the game has");
            return false;
        }

        /// <summary>
        /// A story value a partner's script changed: a number, and a value the game's own
        /// scripts write (KnownScripts), not a counter only the game keeps.
        /// </summary>
        public static bool MayChangeStoryValue(ulong sender, string name, float diff)
        {
            if (!Limited(sender)) return true;
            if (float.IsNaN(diff) || float.IsInfinity(diff))
            {
                Refused(sender, $"changed the story value {name} by something that isn't a number");
                return false;
            }
            if (!KnownScripts.Available || KnownScripts.SetByScripts(name)) return true;
            Refused(sender, $"changed {name} by {diff}, which no script of the game writes");
            return false;
        }

        /// <summary>The chat flood limit: ChatLines lines in ChatWindow seconds.</summary>
        public static bool ChatAllowed(ulong sender) => Within(sender, "chat", ChatLines, ChatWindow, "sent chat lines");

        private static float PerMinute(string key)
        {
            if (key == "money") return MoneyPerMinute;
            if (key != null && key.StartsWith("tech_", StringComparison.Ordinal)) return TechPerMinute;
            if (key != null && key.EndsWith("_REP", StringComparison.Ordinal)) return ReputationPerMinute;
            return OtherPerMinute;
        }

        /// <summary>This sender's bucket for key, started afresh once its window has gone by.</summary>
        private static Bucket BucketOf(ulong sender, string key, float window)
        {
            float now = Time.unscaledTime;
            if (!buckets.TryGetValue((sender, key), out var bucket))
                buckets[(sender, key)] = bucket = new Bucket { Start = now };
            else if (now - bucket.Start >= window)
            {
                bucket.Start = now;
                bucket.Used = 0f;
                bucket.Told = false;
            }
            return bucket;
        }

        /// <summary>Takes up to amount from what is left of limit in this window; returns what it took.</summary>
        private static float Take(ulong sender, string key, float amount, float limit, float window)
        {
            var bucket = BucketOf(sender, key, window);
            float taken = Math.Max(0f, Math.Min(amount, limit - bucket.Used));
            bucket.Used += taken;
            return taken;
        }

        // ------------------------------------------------------------------ guest rights

        /// <summary>A Steam friend of the host. Over an IP address (no Steam id) nobody is.</summary>
        public static bool IsFriend(ulong clientId)
        {
            ulong steamId = CoopNetwork.SteamIdOf(clientId);
            if (steamId == 0) return false;
            try
            {
                return Steamworks.SteamFriends.HasFriend(new Steamworks.CSteamID(steamId), Steamworks.EFriendFlags.k_EFriendFlagImmediate);
            }
            catch
            {
                // No Steam here: nobody counts as a friend.
                return false;
            }
        }

        public static bool IsTrusted(ulong clientId) => trusted.Contains(clientId);

        /// <summary>Trusted players may do what a friend may, until the session ends.</summary>
        public static void SetTrusted(ulong clientId, bool trust)
        {
            if (trust ? !trusted.Add(clientId) : !trusted.Remove(clientId)) return;
            CoopLog.Info(trust
                ? $"{Name(clientId)} is trusted for this session: they may do what a friend may."
                : $"{Name(clientId)} isn't trusted any more: they may do what the host lets non-friends do.");
        }

        /// <summary>On the host: a partner who is neither a Steam friend nor trusted.</summary>
        public static bool IsGuest(ulong clientId) => Checked(clientId) && !IsTrusted(clientId) && !IsFriend(clientId);

        /// <summary>Build: everyone but a guest while guests may only look.</summary>
        public static bool MayBuild(ulong sender) => !IsGuest(sender) || Plugin.GuestsMay.Value != GuestRights.LookOnly;

        /// <summary>Take from chests and stockpiles, and take down buildings: guests only when they may do everything.</summary>
        public static bool MayTake(ulong sender) => !IsGuest(sender) || Plugin.GuestsMay.Value == GuestRights.Everything;

        /// <summary>Null when the sender may build (or, takingDown, take down buildings); else why not.</summary>
        public static string RefuseBuild(ulong sender, bool takingDown = false)
        {
            if (takingDown ? MayTake(sender) : MayBuild(sender)) return null;
            string refusal = takingDown
                ? "Only the host's Steam friends may take down buildings here."
                : "Only the host's Steam friends may build here.";
            Refused(sender, takingDown ? "took down a building, which the host lets only friends do" : "built, which the host lets only friends do");
            return refusal;
        }

        /// <summary>True (refused) when the sender may not take from what.</summary>
        public static bool RefuseTake(ulong sender, string what)
        {
            if (MayTake(sender)) return false;
            Refused(sender, $"took from {what}, which the host lets only friends do");
            return true;
        }

        /// <summary>A change to a container: only near the sender's character.</summary>
        public static bool NearContainer(ulong sender, WgoData data) =>
            data == null || Near(sender, data.Position, data.id);
    }
}
