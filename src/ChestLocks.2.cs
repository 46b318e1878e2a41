/*
 * Enforces one user at a time for chests, work tables, graves and the crow's nest in a co-op
 * session by intercepting their Interact calls with Harmony prefixes. The host keeps the
 * authoritative lock table and rebroadcasts it whole after every change. A client's first attempt
 * is cancelled and turned into a request. On a grant, the client replays the same interaction,
 * which passes the check the second time. A per-frame Tick releases the player's lock once no
 * matching window has been shown for at least half a second after opening.
 */
using HarmonyLib;
using LazyBearTechnology;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// "One player at a time" for chests and work tables. The host owns the lock table; a client
    /// asks before it opens one and the reply comes as a grant or a deny. The lock belongs to
    /// whoever's window is open and ends when that window closes (checked no sooner than 0.5s
    /// after the open). Keyed on the chest's unique id.
    /// </summary>
    internal static class ChestLocks
    {
        /// <summary>
        /// Wire opcodes, sent as the first byte of every message on the "GK2Coop.Locks" channel.
        /// </summary>
        private const byte OpRequest = 1, OpGrant = 2, OpDeny = 3, OpRelease = 4, OpTable = 5;

        /// <summary>
        /// Maps a chest's unique id to the client id holding it, with 0 meaning the host. On
        /// clients this is a read-only copy replaced by each OpTable message.
        /// </summary>
        private static readonly Dictionary<string, ulong> locks = new Dictionary<string, ulong>();
        /// <summary>
        /// The chest whose window this player currently holds, or null when none. It is paired with
        /// openedAt so that Tick can time the release.
        /// </summary>
        private static string myOpenChest;
        private static float openedAt;

        /// <summary>The interaction waiting for the host's reply, replayed once it is granted.</summary>
        private static WGOInteractionHandlerBase pendingHandler;
        /// <summary>
        /// These fields are set together in BeforeOpen and cleared together on a grant or deny.
        /// Only the latest request is remembered, so a newer request overwrites an older one.
        /// </summary>
        private static PlayerController pendingInteractor;
        private static string pendingChest, pendingWhat;
        /// <summary>
        /// A one-shot pass: set just before replaying a granted interaction and consumed by the
        /// re-entrant BeforeOpen call.
        /// </summary>
        private static string grantedChest;

        /// <summary>
        /// Returns to a state with no locks or pending requests. openedAt is left alone because
        /// Tick ignores it while myOpenChest is null.
        /// </summary>
        public static void Reset()
        {
            locks.Clear();
            myOpenChest = null;
            pendingHandler = null;
            pendingInteractor = null;
            pendingChest = null;
            pendingWhat = null;
            grantedChest = null;
        }

        /// <summary>
        /// Turns a lock owner into display text: 0 is the host's label. Another id tries the
        /// partner profile, then the player label, then a fallback such as "Player 3".
        /// </summary>
        private static string Name(ulong id) =>
            id == 0 ? PlayerSync.Host?.Label ?? "the host"
                    : PartnerProfiles.NameOf(id) ?? PlayerSync.Get(id)?.Label ?? $"Player {id}";

        /// <summary>
        /// The id this player is recorded under in the lock table. The host is always 0, which
        /// matches what SetLock writes for it.
        /// </summary>
        private static ulong Me => CoopSession.Role == CoopRole.Host ? 0UL : CoopNetwork.LocalClientId;

        /// <returns>true = let the original interaction open it.</returns>
        public static bool BeforeOpen(WGOInteractionHandlerBase handler, PlayerController interactor, Wgo chest, string what = "this chest")
        {
            // Outside a session, when the world is not kept running, or for an object without a
            // unique id, the interaction proceeds unlocked.
            if (CoopSession.Role == CoopRole.None || !CoopSession.KeepWorldRunning || chest?.Data?.UniqueId == null)
                return true;
            // Only the local player's own interactions take a lock.
            if (interactor != null && MainGame.PlayerController != null && interactor != MainGame.PlayerController)
                return true;
            var uid = chest.Data.UniqueId.Id;

            // A lock held by this player itself does not block, so reopening one's own chest goes
            // through.
            if (locks.TryGetValue(uid, out var holder) && holder != Me)
            {
                CoopRunner.Think($"{Name(holder)} is using {what}.");
                return false;
            }

            // The host grants itself directly, with no round trip; SetLock also broadcasts the new
            // owner.
            if (CoopSession.Role == CoopRole.Host)
            {
                SetLock(uid, 0);
                MarkOpen(uid);
                return true;
            }

            // This is the re-entrant call made from the OpGrant handler's handler.Interact.
            if (grantedChest == uid)
            {
                // The host's OK: let the original interaction open it.
                grantedChest = null;
                MarkOpen(uid);
                return true;
            }

            // The request path returns false, so the prefix cancels the interaction. The stored
            // handler and interactor let OpGrant replay it later.
            pendingHandler = handler;
            pendingInteractor = interactor;
            pendingChest = uid;
            pendingWhat = what;
            Send(OpRequest, uid);
            return false;
        }

        private static void MarkOpen(string uid)
        {
            // Only a different chest counts. Reopening the same id just refreshes the timestamp.
            if (myOpenChest != null && myOpenChest != uid)
            {
                // Opening another one means the game has closed the previous one without telling us.
                if (CoopSession.Role == CoopRole.Host)
                    ReleaseLock(myOpenChest);
                else if (CoopSession.Role == CoopRole.Client)
                {
                    // The client pushes container changes before releasing, so the host has the
                    // contents before the chest becomes free to others.
                    ContainerSync.SendChangedEverywhere();
                    Send(OpRelease, myOpenChest);
                }
            }
            myOpenChest = uid;
            // Unscaled time keeps the 0.5s grace period independent of game time scale or pause.
            openedAt = Time.unscaledTime;
        }

        /// <summary>True while this player has a locked chest window open.</summary>
        public static bool OwnWindowOpen => myOpenChest != null;

        /// <summary>Releases this player's lock once no chest or table window is shown any more.</summary>
        public static void Tick()
        {
            // The grace period covers the frames before the window reports IsShown. Without it, a
            // chest opened at t=10.0 could be released at t=10.01.
            if (myOpenChest == null || Time.unscaledTime - openedAt < 0.5f)
                return;
            if (AnyChestWindowOpen())
                return;

            // myOpenChest is cleared before sending, so the release happens once per open.
            var uid = myOpenChest;
            myOpenChest = null;
            if (CoopSession.Role == CoopRole.Host)
                ReleaseLock(uid);
            else if (CoopSession.Role == CoopRole.Client)
            {
                // Ship the changed contents along with the release.
                ContainerSync.SendChangedEverywhere();
                Send(OpRelease, uid);
            }
        }

        /// <summary>
        /// Covers every window the patched handlers can open. If any lookup throws, the result is
        /// false, which Tick treats as closed and releases.
        /// </summary>
        private static bool AnyChestWindowOpen()
        {
            try
            {
                return (LazyUI.GetWindow<UIChestWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIConveyorChestWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIConveyorVegetablesChestWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIConveyorWineChestWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIAutopsyWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIEmbalmWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIGraveWindow>()?.IsShown ?? false)
                    || (LazyUI.GetWindow<UIResurrectionWindow>()?.IsShown ?? false);
            }
            catch
            {
                return false;
            }
        }

        public static void OnPlayerLeft(ulong clientId)
        {
            // The keys are copied with ToList because ReleaseLock removes entries, and removing
            // during enumeration of the dictionary would throw.
            foreach (var uid in locks.Where(p => p.Value == clientId).Select(p => p.Key).ToList())
                ReleaseLock(uid);
        }

        /// <summary>
        /// Overwrites any existing owner; callers check for a conflicting holder first.
        /// </summary>
        private static void SetLock(string uid, ulong owner) { locks[uid] = owner; BroadcastTable(); }

        private static void ReleaseLock(string uid)
        {
            // Broadcasts only when an entry was actually removed, so a release for an unlocked
            // chest sends nothing.
            if (locks.Remove(uid))
                BroadcastTable();
        }

        /// <summary>Everyone has to know when a chest is taken, or the other players each see it
        /// as fair game.</summary>
        private static void BroadcastTable()
        {
            // Only the host's table is authoritative. Clients reach SetLock and ReleaseLock only
            // through received tables, never through these calls.
            if (CoopSession.Role != CoopRole.Host)
                return;
            using (var owned = CoopMessages.NewWriter())
            {
                // A using variable is read-only in C#, so it cannot be passed by ref. The local
                // copy can be.
                var writer = owned;
                // Layout: opcode byte, int entry count, then count pairs of id string and owner
                // ulong, read back in the same order by OnLocks.
                writer.WriteValueSafe(OpTable);
                writer.WriteValueSafe(locks.Count);
                foreach (var kv in locks)
                {
                    CoopMessages.WriteString(ref writer, kv.Key);
                    writer.WriteValueSafe(kv.Value);
                }
                CoopMessages.SendToReadyClients("GK2Coop.Locks", writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Clients always send to the host. The host sends only when a target is given, which
        /// happens for grants and denies.
        /// </summary>
        private static void Send(byte op, string uid, ulong? to = null)
        {
            using (var owned = CoopMessages.NewWriter())
            {
                var writer = owned;
                writer.WriteValueSafe(op);
                CoopMessages.WriteString(ref writer, uid);
                if (CoopSession.Role == CoopRole.Client)
                    CoopMessages.SendToHost("GK2Coop.Locks", writer, NetworkDelivery.ReliableSequenced);
                else if (to != null)
                    CoopMessages.SendTo("GK2Coop.Locks", to.Value, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        public static void OnLocks(ulong sender, FastBufferReader reader)
        {
            // Every message starts with the opcode byte. A table carries a count and pairs, while
            // every other message carries a single chest id.
            reader.ReadValueSafe(out byte op);
            if (op == OpTable)
            {
                reader.ReadValueSafe(out int count);
                // The table is replaced rather than merged, so entries the host has released
                // disappear on clients.
                locks.Clear();
                for (var i = 0; i < count; i++)
                {
                    var uid = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out ulong owner);
                    locks[uid] = owner;
                }
                return;
            }
            var chest = CoopMessages.ReadString(ref reader);

            switch (op)
            {
                case OpRequest:
                    if (CoopSession.Role != CoopRole.Host)
                        break;
                    // A request from the current holder is granted again, so a client that reopens
                    // its own chest is not denied.
                    if (locks.TryGetValue(chest, out var holder) && holder != sender)
                    {
                        Send(OpDeny, chest, sender);
                        CoopLog.Info($"{Name(sender)} can't open chest {chest}: {Name(holder)} has it open.");
                    }
                    else
                    {
                        SetLock(chest, sender);
                        Send(OpGrant, chest, sender);
                    }
                    break;

                case OpRelease:
                    // Releases are honoured only from the current holder, so a stale release
                    // cannot free another player's lock.
                    if (CoopSession.Role == CoopRole.Host && locks.TryGetValue(chest, out var h) && h == sender)
                        ReleaseLock(chest);
                    break;

                case OpGrant:
                    if (CoopSession.Role != CoopRole.Client)
                        break;
                    // The grant is replayed only if it matches the latest pending request and the
                    // request is still complete.
                    if (pendingChest == chest && pendingHandler != null && pendingInteractor != null)
                    {
                        var handler = pendingHandler;
                        var interactor = pendingInteractor;
                        // grantedChest is set before calling Interact, so the patched prefix sees
                        // the pass and lets the original run.
                        grantedChest = chest;
                        pendingHandler = null;
                        pendingInteractor = null;
                        pendingChest = null;
                        pendingWhat = null;
                        try
                        {
                            handler.Interact(interactor);
                        }
                        catch (Exception e)
                        {
                            CoopLog.Error("Opening the chest after the host's OK failed", e);
                            // If the replay throws, the lock is handed back so the chest does not
                            // stay reserved.
                            Send(OpRelease, chest);
                        }
                    }
                    else
                        Send(OpRelease, chest);
                    break;

                case OpDeny:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        // The pending label is used only if the deny is for the chest still being
                        // waited on.
                        var what = pendingChest == chest ? pendingWhat ?? "this chest" : "this chest";
                        pendingHandler = null;
                        pendingInteractor = null;
                        pendingChest = null;
                        pendingWhat = null;
                        // The owner is looked up in the latest broadcast table. If the table has
                        // no entry yet, the generic wording is shown.
                        CoopRunner.Think(locks.TryGetValue(chest, out var who)
                            ? $"{Name(who)} is using {what}."
                            : $"Someone else is using {what}.");
                    }
                    break;
            }
        }
    }

    /// <summary>Intercepts a player's use of a chest so another player can't use it at the same
    /// time.</summary>
    [HarmonyPatch(typeof(ChestInteractionHandler), "Interact")]
    internal static class LockChestWhileOpen
    {
        /// <summary>
        /// ___assignedWgo is Harmony's injection of the handler's private assignedWgo field.
        /// </summary>
        static bool Prefix(ChestInteractionHandler __instance, PlayerController interactor, Wgo ___assignedWgo, ref bool __result)
        {
            try
            {
                if (!ChestLocks.BeforeOpen(__instance, interactor, ___assignedWgo))
                {
                    // Setting __result to true and returning false skips the original Interact
                    // while reporting the interaction as handled.
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                // If the lock check fails, the code falls through to return true, so an error
                // never blocks the player from opening.
                CoopLog.Error("Chest lock check failed; opening anyway", e);
            }
            return true;
        }
    }

    /// <summary>The work tables and the grave, each locked the same way as a chest and named in
    /// the message shown when someone else has it.</summary>
    [HarmonyPatch]
    internal static class LockTableWhileOpen
    {
        /// <summary>
        /// The keys choose which handler types are patched, and the values are the names shown in
        /// "is using" messages.
        /// </summary>
        private static readonly Dictionary<Type, string> Names = new Dictionary<Type, string>
        {
            { typeof(AutopsyInteractionHandler), "the autopsy table" },
            { typeof(EmbalmInteractionHandler), "the embalming table" },
            { typeof(GraveInteractionHandler), "this grave" },
            { typeof(ResurrectionInteractionHandler), "the resurrection table" },
            { typeof(CrowNestInteractionHandler), "the crow's nest" },
        };

        /// <summary>
        /// Yields one target per key: that type's Interact(PlayerController) overload, all sharing
        /// the Prefix below.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in Names.Keys)
                yield return AccessTools.Method(type, "Interact", new Type[] { typeof(PlayerController) });
        }

        /// <summary>
        /// This works like the chest prefix, but the handler type selects the label, with "it" as
        /// the fallback.
        /// </summary>
        static bool Prefix(WGOInteractionHandlerBase __instance, PlayerController interactor, Wgo ___assignedWgo, ref bool __result)
        {
            try
            {
                if (!ChestLocks.BeforeOpen(__instance, interactor, ___assignedWgo,
                        Names.TryGetValue(__instance.GetType(), out var what) ? what : "it"))
                {
                    // The original is skipped, and the player sees a denial message or waits for
                    // the host's reply.
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception in the lock code opens the table unlocked, which matches the chest
                // patch.
                CoopLog.Error("Table lock check failed; opening anyway", e);
            }
            return true;
        }
    }
}
