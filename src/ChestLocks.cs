/*
 * Gives each shared container, or table that opens a window, a single holder during a co-op
 * session. The host keeps the lock table. It grants or refuses client requests sent on the
 * "GK2Coop.Locks" message, and after every change it rebroadcasts the whole table so each peer can
 * name the holder. A client's first Interact is cancelled while its request is in flight; on the
 * grant the saved handler's Interact runs again and passes this time. Tick releases the lock once
 * no chest-type window is shown, and the two Harmony prefixes send the game's Interact calls
 * through BeforeOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // A shared container is held by one player at a time: anyone else who tries to open it is told
    // who is using it. A request is OK'd by the host, which keeps a small open-chest -> owner table
    // and broadcasts it to everyone, so the refusal names the right player, and a partner who quits
    // takes their locks with them. "Done" is the window closing.
    internal static class ChestLocks
    {
        /// <summary>
        /// Wire opcodes: OpTable carries the whole table; every other op carries a single container
        /// uid.
        /// </summary>
        const byte OpRequest = 1, OpGrant = 2, OpDeny = 3, OpRelease = 4, OpTable = 5;
        /// <summary>
        /// Authoritative on the host. On clients it is a mirror that each OpTable replaces
        /// wholesale.
        /// </summary>
        static readonly Dictionary<string, ulong> locks = new Dictionary<string, ulong>();   // container uid -> holder (0 = host)
        static string myOpenChest;          // this client's container uid while its window is up
        /// <summary>
        /// Time the current container was marked open; Tick waits 0.5 s from here before it checks
        /// the window.
        /// </summary>
        static float openedAt;
        /// <summary>
        /// The client's cancelled interaction, saved until the host answers. Only one is kept, so a
        /// second request overwrites it.
        /// </summary>
        static WGOInteractionHandlerBase pendingHandler;
        static PlayerController pendingInteractor;
        static string pendingChest, pendingWhat;
        /// <summary>
        /// One-shot pass: set just before the granted Interact is replayed, and consumed by the
        /// BeforeOpen call that replay triggers.
        /// </summary>
        static string grantedChest;

        public static void Reset()
        {
            // Clears locks, the open chest and the pending and granted fields; openedAt is left,
            // since it is only read while a chest is open.
            locks.Clear();
            myOpenChest = null;
            pendingHandler = null; pendingInteractor = null; pendingChest = pendingWhat = grantedChest = null;
        }

        static string Name(ulong id)
        {
            // Holder 0 is always the host, so it gets the host's label rather than a client
            // lookup.
            if (id == 0) return PlayerSync.Host?.Label ?? "the host";
            return PartnerProfiles.NameOf(id) ?? PlayerSync.Get(id)?.Label ?? $"Player {id}";
        }
        /// <summary>
        /// Lock owner id for this machine, matching what the host stores: 0 for the host, the
        /// network client id for a client.
        /// </summary>
        static ulong Me => CoopSession.Role == CoopRole.Host ? 0UL : CoopNetwork.LocalClientId;

        // Called from the interaction handlers before the window opens. Returns false to cancel
        // because someone else has the container, or while a client waits for the host's OK.
        // Solo / not ours is left alone.
        public static bool BeforeOpen(WGOInteractionHandlerBase handler, PlayerController interactor, Wgo chest, string what = "this chest")
        {
            if (CoopSession.Role == CoopRole.Solo || !CoopSession.KeepWorldRunning || chest?.Data?.UniqueId == null) return true;
            // Only the local player's own interactions are gated; any other interactor passes
            // through untouched.
            if (interactor != null && MainGame.PlayerController != null && interactor != MainGame.PlayerController) return true;
            string uid = chest.Data.UniqueId.Id;
            // A holder other than us cancels the open, with a thought naming them. Our own entry,
            // such as the one the host set for us before the grant, passes.
            if (locks.TryGetValue(uid, out var owner) && owner != Me) { CoopRunner.Think($"{Name(owner)} is using {what}."); return false; }
            // The host needs no round trip: it takes the lock as owner 0, which broadcasts the
            // table, and opens at once.
            if (CoopSession.Role == CoopRole.Host) { SetLock(uid, 0); MarkOpen(uid); return true; }
            if (grantedChest == uid) { grantedChest = null; MarkOpen(uid); return true; }   // our pass re-open after the OK
            // First attempt on a client: remember the interaction, ask the host and cancel. The
            // OpGrant handler replays it.
            pendingHandler = handler; pendingInteractor = interactor; pendingChest = uid; pendingWhat = what;
            Send(null, OpRequest, uid);
            return false;
        }

        static void MarkOpen(string uid)
        {
            // Opening a second container without closing the first releases the first, so one peer
            // never holds two locks.
            if (myOpenChest != null && myOpenChest != uid)
            {
                if (CoopSession.Role == CoopRole.Host) ReleaseLock(myOpenChest);
                else if (CoopSession.Role == CoopRole.Client) { ContainerSync.SendChangedEverywhere(SceneOf(myOpenChest)); Send(null, OpRelease, myOpenChest); }
            }
            myOpenChest = uid; openedAt = Time.unscaledTime;
        }
        static string SceneOf(string uid)
        {
            // Maps a container uid to its world id for ContainerSync. An empty uid, a parse
            // failure or a missing record all give null.
            try { return string.IsNullOrEmpty(uid) ? null : MainGame.WorldData?.GetWgoData(SGuid.Parse(uid))?.WorldId; } catch { return null; }
        }

        public static void Tick()
        {
            // MarkOpen runs before the window exists, so without the 0.5 s grace this check would
            // release the lock on the next tick.
            if (myOpenChest == null || Time.unscaledTime - openedAt < 0.5f || AnyChestWindowOpen()) return;
            string uid = myOpenChest; myOpenChest = null;            // closed -> release, and re-publish its contents
            if (CoopSession.Role == CoopRole.Host) ReleaseLock(uid);
            else if (CoopSession.Role == CoopRole.Client) { ContainerSync.SendChangedEverywhere(SceneOf(uid)); Send(null, OpRelease, uid); }
        }
        public static bool OwnWindowOpen => myOpenChest != null;

        static bool AnyChestWindowOpen()
        {
            try
            {
                // Any of these windows counts as still open. If the lookup throws, the window is
                // treated as closed and the lock is released.
                return (LazyUI.GetWindow<UIChestWindow>()?.IsShown ?? false) || (LazyUI.GetWindow<UIConveyorChestWindow>()?.IsShown ?? false)
                       || (LazyUI.GetWindow<UIConveyorVegetablesChestWindow>()?.IsShown ?? false) || (LazyUI.GetWindow<UIConveyorWineChestWindow>()?.IsShown ?? false)
                       || (LazyUI.GetWindow<UIAutopsyWindow>()?.IsShown ?? false) || (LazyUI.GetWindow<UIEmbalmWindow>()?.IsShown ?? false)
                       || (LazyUI.GetWindow<UIGraveWindow>()?.IsShown ?? false) || (LazyUI.GetWindow<UIResurrectionWindow>()?.IsShown ?? false);
            }
            catch { return false; }
        }

        public static void OnPlayerLeft(ulong clientId)
        {
            // ToList snapshots the keys, because ReleaseLock removes entries from locks during the
            // loop. Each removal rebroadcasts the table.
            foreach (var k in locks.Where(p => p.Value == clientId).Select(p => p.Key).ToList()) ReleaseLock(k);
        }

        static void SetLock(string uid, ulong owner) { locks[uid] = owner; BroadcastTable(); }
        static void ReleaseLock(string uid) { if (locks.Remove(uid)) BroadcastTable(); }
        static void BroadcastTable()
        {
            if (CoopSession.Role != CoopRole.Host) return;
            using var w = CoopMessages.NewWriter();
            // Table layout: opcode byte, int count, then count pairs of uid string and owner
            // ulong.
            var m = w; byte o = OpTable; m.WriteValueSafe(ref o);
            int n = locks.Count; m.WriteValueSafe(ref n);
            foreach (var kv in locks) { CoopMessages.WriteString(ref m, kv.Key); var v = kv.Value; m.WriteValueSafe(ref v); }
            CoopMessages.SendToReadyClients("GK2Coop.Locks", m, NetworkDelivery.ReliableSequenced);
        }

        static void Send(ulong? to, byte op, string uid)
        {
            using var w = CoopMessages.NewWriter();
            var m = w; m.WriteValueSafe(ref op); CoopMessages.WriteString(ref m, uid);
            // A client always sends to the host and ignores to. The host sends only when to is
            // given.
            if (CoopSession.Role == CoopRole.Client) CoopMessages.SendToHost("GK2Coop.Locks", m, NetworkDelivery.ReliableSequenced);
            else if (to.HasValue) CoopMessages.SendTo("GK2Coop.Locks", to.Value, m, NetworkDelivery.ReliableSequenced);
        }

        public static void OnLocks(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            // A table message has no uid after the opcode; it replaces the local mirror entirely
            // and returns.
            if (op == OpTable) { reader.ReadValueSafe(out int n); locks.Clear(); for (int i = 0; i < n; i++) { string k = CoopMessages.ReadString(ref reader); reader.ReadValueSafe(out ulong v); locks[k] = v; } return; }
            string uid = CoopMessages.ReadString(ref reader);
            switch (op)
            {
                case OpRequest:
                    if (CoopSession.Role != CoopRole.Host) break;
                    if (locks.TryGetValue(uid, out var owner))
                    {
                        // Held by another player: refuse. A repeat request from the current holder
                        // falls through and is granted again.
                        if (owner != sender)
                        {
                            Send(sender, OpDeny, uid);                       // refused
                            CoopLog.Info($"{Name(sender)} can't open chest {uid}: {Name(owner)} has it open.");
                            break;
                        }
                        // Already his -- granted again.
                    }
                    // The lock is recorded and broadcast before the grant is sent, so the client's
                    // mirror can list it as its own when the replayed BeforeOpen checks it.
                    SetLock(uid, sender);
                    // Graves: send the host's current contents along with the OK so the client's
                    // window shows what is buried there.
                    try
                    {
                        // Any uid that fails to parse or is not a grave only skips this step; the
                        // grant below is still sent.
                        var grave = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                        if (grave?.Definition?.interactionType == WGODef.InteractionType.Grave)
                            ContainerSync.SendContentsTo(grave, sender);
                    }
                    catch (Exception e) { CoopLog.Debug("Sending a grave's contents with its window failed: " + e.Message); }
                    Send(sender, OpGrant, uid);
                    break;
                case OpRelease:
                    // Only the current holder can release; a release from anyone else is ignored.
                    if (CoopSession.Role == CoopRole.Host && locks.TryGetValue(uid, out var cur) && cur == sender) ReleaseLock(uid);
                    break;
                case OpGrant:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        // The grant must match the saved request. The pending fields are cleared
                        // before Interact replays it, and that replay passes on grantedChest.
                        if (pendingChest == uid && pendingHandler != null && pendingInteractor != null)
                        {
                            grantedChest = uid; var h = pendingHandler; var it = pendingInteractor;
                            pendingHandler = null; pendingInteractor = null; pendingChest = pendingWhat = null;
                            try { h.Interact(it); }
                            catch (Exception e) { CoopLog.Error("Opening the chest after the host's OK failed", e); Send(null, OpRelease, uid); }
                        }
                        else Send(null, OpRelease, uid);   // stale grant
                    }
                    break;
                case OpDeny:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        // The saved display name is used only when the refusal matches the pending
                        // request.
                        string what = pendingChest == uid ? (pendingWhat ?? "this chest") : "this chest";
                        pendingHandler = null; pendingInteractor = null; pendingChest = pendingWhat = null;
                        CoopRunner.Think(locks.TryGetValue(uid, out var who) ? $"{Name(who)} is using {what}." : $"Someone else is using {what}.");
                    }
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(ChestInteractionHandler), nameof(ChestInteractionHandler.Interact))]
    static class LockChestWhileOpen
    {
        static bool Prefix(ChestInteractionHandler __instance, PlayerController interactor, Wgo ___assignedWgo, ref bool __result)
        {
            // On refusal the original Interact is skipped and reported as handled. If the check
            // throws, the original runs anyway.
            try { if (!ChestLocks.BeforeOpen(__instance, interactor, ___assignedWgo)) { __result = true; return false; } }
            catch (Exception e) { CoopLog.Error("Chest lock check failed; opening anyway", e); }
            return true;
        }
    }

    // The same single-occupancy rule for the tables that pop a window -- graves, resurrection,
    // autopsy, embalming, the crow's nest.
    [HarmonyPatch]
    static class LockTableWhileOpen
    {
        /// <summary>
        /// Display names for the refusal thought; the keys also choose which Interact methods get
        /// patched.
        /// </summary>
        static readonly Dictionary<Type, string> Names = new Dictionary<Type, string>
        {
            { typeof(AutopsyInteractionHandler), "the autopsy table" },
            { typeof(EmbalmInteractionHandler), "the embalming table" },
            { typeof(GraveInteractionHandler), "this grave" },
            { typeof(ResurrectionInteractionHandler), "the resurrection table" },
            { typeof(CrowNestInteractionHandler), "the crow's nest" },
        };
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var t in Names.Keys)
            {
                // Patches each listed handler's Interact(PlayerController) overload.
                yield return AccessTools.Method(t, "Interact", new[] { typeof(PlayerController) });
            }
        }
        static bool Prefix(WGOInteractionHandlerBase __instance, PlayerController interactor, Wgo ___assignedWgo, ref bool __result)
        {
            // The name is looked up by the handler's runtime type; a type missing from Names is
            // called "it".
            try { if (!ChestLocks.BeforeOpen(__instance, interactor, ___assignedWgo, Names.TryGetValue(__instance.GetType(), out var w) ? w : "it")) { __result = true; return false; } }
            catch (Exception e) { CoopLog.Error("Table lock check failed; opening anyway", e); }
            return true;
        }
    }
}
