using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Keeps the fight's flags (flags, flag stands and barricades) consistent between the host and the clients.
/// A client's own flag use is sent to the host, run there for that player's copy, and its outcome (what the
/// player now carries) is replayed on every client. Flags carried by a player who is knocked out or leaves
/// are dropped where they are. New stands and fighters' looks made on the host are mirrored to the clients.
/// </summary>
internal static class TroopSync
{
    private const byte OpRequest = 1, OpDone = 2, OpDropped = 3, OpRefused = 4,
        OpStandFlag = 5, OpFighterLook = 6;

    /// <summary>True while a flag action is being replayed or run for another player.</summary>
    public static bool Replaying;

    /// <summary>The player the current replay is for.</summary>
    public static ulong ReplayFor;

    /// <summary>True while running a partner's flag use on the host, so its story triggers are not fired.</summary>
    public static bool RunningForPartner;

    /// <summary>Debug counters: flag messages sent, and flag actions run here.</summary>
    public static int Sent, Applied;

    public static void Reset()
    {
        Replaying = false;
        RunningForPartner = false;
        // Pending retries from an earlier session are cleared so they don't hang flags in the next
        // one.
        pendingStands.Clear();
        pendingLooks.Clear();
        Sent = Applied = 0;
    }

    // --- identification -----------------------------------------------------------------------------

    /// <summary>The handler's flag/stand/barricade.</summary>
    private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> AssignedWgoField =
        AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");

    private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, PlayerController> InteractorField =
        AccessTools.FieldRefAccess<WGOInteractionHandlerBase, PlayerController>("interactor");

    /// <summary>The unique id of the object a handler acts on, or null.</summary>
    public static string? TargetOf(WGOInteractionHandlerBase handler) => TargetUid(handler);

    private static string? TargetUid(WGOInteractionHandlerBase handler)
    {
        var wgo = handler != null ? AssignedWgoField(handler) : null;
        return wgo == null || wgo.Data?.UniqueId == null ? null : wgo.Data.UniqueId.Id;
    }

    private static string CarriedBy(PlayerController controller)
    {
        var flag = controller != null ? controller.attachedWgo : null;
        return flag == null || flag.Data?.UniqueId == null ? "" : flag.Data.UniqueId.Id;
    }

    private static PlayerController CarrierController(ulong carrier)
    {
        if (CoopNetwork.LocalClientId == carrier) return MainGame.PlayerController;
        var remote = PlayerSync.Get(carrier);
        return remote != null && remote.Body != null ? remote.Controller : null;
    }

    // --- sending our own flag uses to the host ---------------------------------------------------------

    /// <summary>
    /// Prefix of each flag handler's Interact on a client in the host's world: our own use is sent to the host
    /// to run, and skipped here; the outcome arrives back as a replay.
    /// </summary>
    public static bool BeforeFlagInteract(WGOInteractionHandlerBase handler, PlayerController interactor, ref bool result)
    {
        // Only a client inside the host-run world forwards its flag uses; the host, a client
        // outside it, and any replay run the handler locally as usual.
        if (Replaying || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value)
        {
            return true;
        }
        // Only this player's own use is forwarded; a partner's copy acting here is a replay and
        // must run.
        if (interactor == null || !ReferenceEquals(interactor, MainGame.PlayerController)) return true;
        var uid = TargetUid(handler);
        if (uid == null) return true;

        using (var writer = CoopMessages.NewWriter())
        {
            var w = writer;
            w.WriteValueSafe(OpRequest);
            CoopMessages.WriteString(ref w, handler.GetType().Name);
            CoopMessages.WriteString(ref w, uid);
            CoopMessages.SendToHost("GK2Coop.Troops", w, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
        CoopLog.Info($"Flag action {handler.GetType().Name} on {AssignedWgoField(handler)?.Data?.id} ({uid}) sent to the host's fight.");
        // The use is skipped here, so the interaction state is reset to keep the local player from
        // being stuck mid-interaction; any failure in the reset is ignored.
        try { interactor.PlayerInteractionComponent.ResetInteractionState(); } catch { }
        // Reported as handled so the caller treats the use as done; the real outcome comes back as
        // an OpDone replay.
        result = true;
        return false;
    }

    /// <summary>
    /// The host's own use of a flag handler that did something: sent to the clients for replay, with what the
    /// host now carries.
    /// </summary>
    public static void AfterFlagInteract(WGOInteractionHandlerBase handler, PlayerController interactor, bool result, string uid)
    {
        // Only a use that did something, from the host's own player, and only when some client can
        // receive it; replays run here for partners are excluded by Replaying.
        if (!result || Replaying || uid == null || CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients) return;
        if (interactor == null || !ReferenceEquals(interactor, MainGame.PlayerController)) return;

        // Carrier 0 stands for the host in OpDone and OpDropped messages.
        SendDone(0, handler.GetType().Name, uid, CarriedBy(interactor));
        CoopLog.Info($"Our flag action {handler.GetType().Name} on {uid}: sent for replay (we carry '{CarriedBy(interactor)}').");
    }

    // --- a partner's flag use, run on the host ------------------------------------------------------------

    /// <summary>
    /// Runs a partner's use of a flag handler in the host's game with their copy as the interactor, then sends
    /// the outcome (what they now carry) to the clients. Refuses with a message when it can't be done.
    /// </summary>
    private static void RunFor(ulong sender, string handlerType, string uid)
    {
        var remote = PlayerSync.Get(sender);
        var label = remote?.Label ?? $"Player {sender}";
        var host = Plugin.PlayerName.Value ?? "the host";
        var controller = remote?.Controller;
        if (controller == null || remote.Body == null)
        {
            Refuse(sender, "Your character isn't in the host's game yet; try again in a moment.");
            return;
        }
        var flag = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
        if (flag == null || flag.Data == null)
        {
            Refuse(sender, $"The fight runs in {host}'s game, which needs that area loaded: do it while {host} is in the same area.");
            CoopLog.Info($"{label}'s flag action on {uid}: not loaded here.");
            return;
        }
        var handler = flag.InteractionHandler as WGOInteractionHandlerBase;
        if (handler == null || handler.GetType().Name != handlerType)
        {
            Refuse(sender, $"That works differently in the host's game; nothing happened.");
            CoopLog.Warn($"{label}'s flag action: expected {handlerType}, the host has {handler?.GetType().Name ?? "none"}.");
            return;
        }
        var playerData = controller.PlayerData;
        if (playerData != null)
        {
            // The partner's copy is moved to their last reported spot first, so the handler's
            // checks and any placement use where the partner is, not where the copy last stood.
            playerData.position.Value = remote.Target;
            playerData.currentGameSceneId = remote.Scene;
        }

        var done = false;
        var interactorBefore = InteractorField(handler);
        // Replaying makes this client-side prefix and the host's postfix step aside, so running
        // the partner's use neither resends it to the host nor sends it out again as the host's
        // own use.
        Replaying = true;
        ReplayFor = sender;
        // Stops the flag-stand story trigger from firing in the host's game for a partner's use;
        // cleared in finally together with Replaying.
        RunningForPartner = true;
        // The handler reads its interactor field, so it is pointed at the partner's copy for the
        // call and restored in finally, even when Interact throws or the early return runs.
        InteractorField(handler) = controller;
        try
        {
            if (!handler.HasInteraction(controller))
            {
                Refuse(sender, "Someone just did something with that flag; try again.");
                CoopLog.Info($"{label}'s {handlerType} on {flag.Data.id}: not possible here right now.");
                return;
            }
            else
            {
                done = handler.Interact(controller);
                Applied++;
            }
        }
        catch (Exception ex)
        {
            CoopLog.Error($"Running {label}'s flag action on {flag.Data.id} failed", ex);
            Refuse(sender, "The host's game couldn't do that (see the host's co-op log).");
            return;
        }
        finally
        {
            InteractorField(handler) = interactorBefore;
            Replaying = false;
            RunningForPartner = false;
        }
        if (!done)
        {
            Refuse(sender, "Nothing to do with that flag right now.");
            return;
        }
        // Carried flags are moved to their carriers before the outcome is sent, so a flag the
        // partner just picked up is already at their position on the host.
        MoveCarriedFlags();
        var carried = CarriedBy(controller);
        // Sent only after a successful Interact; every failure path above sends a Refuse instead,
        // so the client hears exactly one answer per request.
        SendDone(sender, handlerType, uid, carried);
        CoopLog.Info($"Ran {label}'s {handlerType} on {flag.Data.id}; they carry '{carried}'.");
    }

    private static void SendDone(ulong carrier, string handlerType, string uid, string carried)
    {
        using (var writer = CoopMessages.NewWriter())
        {
            var w = writer;
            w.WriteValueSafe(OpDone);
            w.WriteValueSafe(carrier);
            CoopMessages.WriteString(ref w, handlerType);
            CoopMessages.WriteString(ref w, uid);
            CoopMessages.WriteString(ref w, carried ?? "");
            CoopMessages.SendToReadyClients("GK2Coop.Troops", w, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
    }

    private static void SendDropped(ulong carrier)
    {
        if (!CoopSession.HasReadyClients) return;
        using (var writer = CoopMessages.NewWriter())
        {
            var w = writer;
            w.WriteValueSafe(OpDropped);
            w.WriteValueSafe(carrier);
            CoopMessages.SendToReadyClients("GK2Coop.Troops", w, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
    }

    private static void Refuse(ulong sender, string text)
    {
        using (var writer = CoopMessages.NewWriter())
        {
            var w = writer;
            w.WriteValueSafe(OpRefused);
            CoopMessages.WriteString(ref w, text);
            CoopMessages.SendTo("GK2Coop.Troops", sender, w, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>Moves each partner's carried flag to where that partner is.</summary>
    private static void MoveCarriedFlags()
    {
        foreach (var remote in PlayerSync.Remotes)
        {
            var flag = remote.Controller != null ? remote.Controller.attachedWgo : null;
            if (flag != null && flag.Data != null && remote.HasState) flag.Data.Position = remote.Target;
        }
    }

    /// <summary>Drops a player's flag where they are, tells the clients, and during a fight hangs it on a new
    /// stand.</summary>
    private static void DropFor(RemotePlayer remote, string why)
    {
        var controller = remote?.Controller;
        if (controller == null || controller.attachedWgo == null) return;
        // The flag is taken off before it is repositioned and unlocked, so it lies at the
        // partner's last reported spot and can be picked up again.
        var flag = controller.RemoveTheFlag();
        if (flag != null && flag.Data != null)
        {
            flag.Data.Position = remote.Target;
            AgentsGroupFlagController.SetInteractionLocked(flag, false);
        }
        // Clients are told even if the flag came back null, so their copy of the carrier stops
        // holding one.
        SendDropped(remote.ClientId);
        CoopLog.Info($"{remote.Label} dropped their flag ({why}).");
        // While a fight is on, the dropped flag gets a stand of its own.
        var fight = LazyBearTechnology.LazySingleton<FightingGameController>.Instance;
        // Outside a fight, or in its initial state, the flag is only dropped and gets no stand.
        if (flag != null && flag.Data != null && fight != null && fight.CurrentFightState != FightState.InitState)
        {
            HangOnNewStand(fight, flag);
        }
    }

    /// <summary>
    /// Puts a one-time flag stand at the flag's spot, tags it with the flag's id, hangs the flag on it and
    /// sends the stand to the clients.
    /// </summary>
    private static void HangOnNewStand(FightingGameController fight, Wgo flag)
    {
        // The stand is added to the world data and also registered as temporary with the fight, so
        // it is cleared with the fight.
        var stand = new WgoData("flag_stand_one_time", flag.Data.Position, flag.Data.WorldId);
        MainGame.WorldData.AddWgoData(stand);
        fight.AddTemporaryWgoData(stand);
        var flagUid = flag.Data.UniqueId.ToString();
        // The flag's id is stored on the stand; AfterStandSpawn finds the stand again by this
        // value.
        stand.GameResStr.Set("flag_stand_sguid", flagUid);
        var view = GameScene.GetWgoViewGlobal(stand.UniqueId);
        var component = view?.GetComponentInChildren<FlagStandComponent>();
        if (component != null)
        {
            component.AttachFlag(flag, true);
            component.TryToSyncFlagPosition();
            fight.FlagStandComponents.Add(component);
        }
        // Sent to clients through the same lookup as stands the game spawns itself.
        AfterStandSpawn(flagUid);
    }

    /// <summary>After a fight is cleared: tells the clients if the host's flag was taken away, and drops each
    /// partner's flag.</summary>
    public static void AfterFightCleared(bool hostCarried)
    {
        if (CoopSession.Role != CoopRole.Host) return;
        // The host carried a flag before ClearEnvironment and has none after it, so the clients
        // drop it from their copy of the host.
        if (hostCarried && MainGame.PlayerController != null && MainGame.PlayerController.attachedWgo == null)
        {
            SendDropped(0);
        }
        // Copied to a list so that dropping flags cannot change the collection being walked.
        foreach (var remote in PlayerSync.Remotes.ToList()) DropFor(remote, "the fight is over");
    }

    /// <summary>A player was knocked out: their flag is dropped.</summary>
    public static void OnKnockedOut(ulong clientId)
    {
        var remote = PlayerSync.Get(clientId);
        try { DropFor(remote, "knocked out"); }
        catch (Exception ex) { CoopLog.Warn($"Dropping {remote?.Label}'s flag failed: {ex.Message}"); }
    }

    /// <summary>A partner's copy is going away: its flag is dropped (on the host) or taken off (on a client).</summary>
    public static void OnCopyGone(RemotePlayer remote)
    {
        if (remote?.Controller == null || remote.Controller.attachedWgo == null) return;
        try
        {
            // Only the host drops and re-stands the flag; a client just takes it off the departing
            // copy and waits for the host's messages.
            if (CoopSession.Role == CoopRole.Host) DropFor(remote, "they left");
            else remote.Controller.RemoveTheFlag();
        }
        catch (Exception ex) { CoopLog.Warn($"Dropping {remote.Label}'s flag failed: {ex.Message}"); }
    }

    // --- stands for flags, and the fighters' looks --------------------------------------------------------

    /// <summary>On a client in the host's world, stands come from the host, so the local spawner doesn't make
    /// its own.</summary>
    public static bool ClientSkipsStandSpawn =>
        CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;

    /// <summary>After the host made a one-time stand holding the given flag, the stand and its flag are sent to
    /// the clients.</summary>
    public static void AfterStandSpawn(string flagUid)
    {
        if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || string.IsNullOrEmpty(flagUid) ||
            MainGame.WorldData?.gameSceneDataList == null)
        {
            return;
        }
        foreach (var scene in MainGame.WorldData.gameSceneDataList)
        {
            if (scene?.wgoDataList == null) continue;
            foreach (var stand in scene.wgoDataList)
            {
                if (stand?.UniqueId == null || stand.id != "flag_stand_one_time") continue;
                if (stand.GameResStr == null) continue;
                // The first stand tagged with this flag's id is sent, and the search stops there.
                if (stand.GameResStr.Get("flag_stand_sguid", "") != flagUid) continue;
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(OpStandFlag);
                    CoopMessages.WriteString(ref w, stand.UniqueId.Id);
                    CoopMessages.WriteString(ref w, flagUid);
                    CoopMessages.SendToReadyClients("GK2Coop.Troops", w, NetworkDelivery.ReliableSequenced);
                }
                Sent++;
                CoopLog.Info("A new flag stand (" + stand.UniqueId.Id + ") holds flag " + flagUid + ": sent.");
                return;
            }
        }
    }

    // --- a fighter's look (mirroring) ---------------------------------------------------------------------

    /// <summary>A fighter's look was set up on the host: the clients are told to set it up too.</summary>
    public static void OnFighterLook(Wgo wgo)
    {
        // Skipped during replays, including the client-side mirroring in TryFighterLook, so a
        // mirrored look is never echoed back.
        if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || Replaying ||
            wgo == null || wgo.Data?.UniqueId == null)
        {
            return;
        }
        using (var writer = CoopMessages.NewWriter())
        {
            var w = writer;
            w.WriteValueSafe(OpFighterLook);
            CoopMessages.WriteString(ref w, wgo.Data.UniqueId.Id);
            CoopMessages.SendToReadyClients("GK2Coop.Troops", w, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
    }

    // --- per frame: flags follow their carrier, deferred things are retried --------------------------------

    public static void Tick()
    {
        // On the host, partners' carried flags follow their reported positions every frame while
        // anyone is connected.
        if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients) MoveCarriedFlags();
        if (CoopSession.Role != CoopRole.Client) return;
        if (pendingStands.Count > 0)
        {
            foreach (var standUid in pendingStands.Keys.ToList())
            {
                var item = pendingStands[standUid];
                // Removed on success or once past the deadline, whichever comes first; keys are
                // copied to a list because the dictionary changes during the loop.
                if (TryHangFlag(standUid, item.FlagUid) || Time.unscaledTime > item.Until) pendingStands.Remove(standUid);
            }
        }
        if (pendingLooks.Count > 0)
        {
            foreach (var uid in pendingLooks.Keys.ToList())
            {
                if (TryFighterLook(uid) || Time.unscaledTime > pendingLooks[uid]) pendingLooks.Remove(uid);
            }
        }
    }

    // --- receiving ----------------------------------------------------------------------------------------

    /// <summary>Replays a flag use the host ran, for the player it was for, then sets what they carry to
    /// match the host's.</summary>
    private static void Replay(ulong carrier, string handlerType, string uid, string carried)
    {
        var controller = CarrierController(carrier);
        var flag = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
        var handler = flag != null ? flag.InteractionHandler as WGOInteractionHandlerBase : null;
        if (controller != null && handler != null && handler.GetType().Name == handlerType)
        {
            // The handler reads its interactor, so it is set to the player the replay is for.
            var interactorBefore = InteractorField(handler);
            Replaying = true;
            ReplayFor = carrier;
            WorldSync.ApplyingRemote = true;
            InteractorField(handler) = controller;
            try { handler.Interact(controller); Applied++; }
            catch (Exception ex) { CoopLog.Warn($"Replaying flag action {handlerType} on {uid} failed: {ex.Message}"); }
            finally { InteractorField(handler) = interactorBefore; WorldSync.ApplyingRemote = false; Replaying = false; }
        }
        else
        {
            CoopLog.Debug($"Flag action {handlerType} on {uid}: {(flag == null ? "not loaded here" : controller == null ? "no character for that player here" : "different object here")}.");
        }
        // What they now carry: the host's game's, whatever else happened above.
        if (controller != null && CarriedBy(controller) != (carried ?? ""))
        {
            if (controller.attachedWgo != null) controller.RemoveTheFlag();
            // An empty carried id, or a flag not loaded here, leaves the player holding nothing
            // after the removal above.
            var carriedWgo = string.IsNullOrEmpty(carried) ? null : GameScene.GetWgoViewGlobal(SGuid.Parse(carried));
            if (carriedWgo != null) controller.AttachTheFlag(carriedWgo);
            CoopLog.Debug($"Set what {(carrier == CoopNetwork.LocalClientId ? "we" : $"player {carrier}")} carry to '{carried}', as on the host.");
        }
        CoopLog.Info($"Replayed {handlerType} on {uid} for {(carrier == CoopNetwork.LocalClientId ? "us" : $"player {carrier}")}; carrying '{carried}'.");
    }

    /// <summary>Hangs a flag on a new stand when both are in this world; false to be retried.</summary>
    private static bool TryHangFlag(string standUid, string flagUid)
    {
        var stand = GameScene.GetWgoViewGlobal(SGuid.Parse(standUid));
        var flag = GameScene.GetWgoViewGlobal(SGuid.Parse(flagUid));
        if (stand == null || flag == null) return false;
        var component = stand.GetComponentInChildren<FlagStandComponent>();
        if (component != null) component.AttachFlag(flag, false);
        CoopLog.Info($"Hung flag {flagUid} on the host's new stand {standUid}.");
        return true;
    }

    /// <summary>Sets up a fighter's look when it's in this world; false to be retried.</summary>
    private static bool TryFighterLook(string uid)
    {
        var view = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
        // Fails until the view exists and its data is a zombie, so the caller keeps retrying.
        if (view == null || !(view.Data is ZombieWgoData)) return false;
        // Set so the mirrored setup runs as a replay and is not sent out again.
        Replaying = true;
        try { view.InitZombieFighter(); }
        finally { Replaying = false; }
        CoopLog.Debug($"Gave {view.Data.id} ({uid}) its fighter look, as on the host.");
        return true;
    }

    /// <summary>On a client, an allied wild fighter's armor is reapplied once its view is built.</summary>
    public static void OnViewBuilt(Wgo wgo)
    {
        // Only allied wild fighters on a client; their armor comes from the item stored in their
        // data.
        if (CoopSession.Role != CoopRole.Client || wgo.Data is not ZombieWgoData { id: "zmb_wild_mob_allie" } zombie)
        {
            return;
        }
        try { wgo.OnZombieItemsChanged(new Inventory(zombie.ZombieItem)); }
        catch (Exception ex) { CoopLog.Debug($"Giving {zombie.id} its armor back failed: {ex.Message}"); }
    }

    /// <summary>The fights' troops messages.</summary>
    public static void OnTroops(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte op);
        // A client outside the host's world ignores every troops message, since none of the
        // objects they name are in its game.
        if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld) return;
        switch (op)
        {
            case OpRequest when CoopSession.Role == CoopRole.Host:
                var reqType = CoopMessages.ReadString(ref reader);
                var reqFlag = CoopMessages.ReadString(ref reader);
                var reqData = MainGame.WorldData?.GetWgoData(SGuid.Parse(reqFlag));
                // Requests for an object the host has no data for skip the distance check and go
                // on to RunFor, which then refuses them as not loaded.
                if (reqData == null || HostGuard.Near(sender, reqData.Position, reqData.id, HostGuard.DefaultRange, null))
                {
                    RunFor(sender, reqType, reqFlag);
                }
                break;
            case OpDone when CoopSession.Role == CoopRole.Client:
                reader.ReadValueSafe(out ulong carrier);
                var doneType = CoopMessages.ReadString(ref reader);
                var doneUid = CoopMessages.ReadString(ref reader);
                var carried = CoopMessages.ReadString(ref reader);
                Replay(carrier, doneType, doneUid, carried);
                break;
            case OpDropped when CoopSession.Role == CoopRole.Client:
                reader.ReadValueSafe(out ulong dropper);
                var carrierController = CarrierController(dropper);
                if (carrierController != null && carrierController.attachedWgo != null)
                {
                    carrierController.RemoveTheFlag();
                    CoopLog.Info($"{(dropper == CoopNetwork.LocalClientId ? "We" : $"Player {dropper}")} dropped the flag (the host's game).");
                }
                break;
            case OpRefused when CoopSession.Role == CoopRole.Client:
                var refusedText = CoopMessages.ReadString(ref reader);
                CoopRunner.Think(refusedText);
                CoopLog.Info($"Flag action refused: {refusedText}");
                break;
            case OpStandFlag when CoopSession.Role == CoopRole.Client:
                var standUid = CoopMessages.ReadString(ref reader);
                var flagUid = CoopMessages.ReadString(ref reader);
                if (!TryHangFlag(standUid, flagUid))
                {
                    // The stand or flag may not have a view yet; the pairing is retried each frame
                    // in Tick for up to 6 seconds of unscaled time, then dropped.
                    pendingStands[standUid] = new Pending { FlagUid = flagUid, Until = Time.unscaledTime + 6f };
                }
                break;
            case OpFighterLook when CoopSession.Role == CoopRole.Client:
                var lookUid = CoopMessages.ReadString(ref reader);
                // Same retry window as stands: 6 seconds of unscaled time, keyed by the fighter's
                // id, so a repeated message only moves the deadline.
                if (!TryFighterLook(lookUid)) pendingLooks[lookUid] = Time.unscaledTime + 6f;
                break;
        }
    }

    public static string Describe() => $"sent={Sent} applied={Applied} pendingStands={pendingStands.Count} pendingLooks={pendingLooks.Count}";

    private static readonly Dictionary<string, Pending> pendingStands = new Dictionary<string, Pending>();
    private static readonly Dictionary<string, float> pendingLooks = new Dictionary<string, float>();

    private struct Pending
    {
        public string FlagUid;
        public float Until;
    }
}

/// <summary>The flag handlers' Interact (flag, flag stand, barricade): a client's own use goes to the host,
/// and the host's own use is sent to the clients for replay.</summary>
[HarmonyPatch]
internal static class TroopFlagActions
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var type in new[] { typeof(FlagInteractionHandler), typeof(FlagStandInteractionHandler), typeof(BarricadeInteractionHandler) })
        {
            var method = AccessTools.Method(type, "Interact", new[] { typeof(PlayerController) });
            // Only types that declare Interact themselves are patched, so a shared base method is
            // never patched through a subclass.
            if (method != null && method.DeclaringType == type) yield return method;
        }
    }

    private static bool Prefix(WGOInteractionHandlerBase __instance, PlayerController interactor, ref bool __result, out string __state)
    {
        __state = null;
        try
        {
            // The target id is taken before the original runs, since the handler's object may
            // change during Interact.
            __state = TroopSync.TargetOf(__instance);
            return TroopSync.BeforeFlagInteract(__instance, interactor, ref __result);
        }
        catch (Exception ex)
        {
            CoopLog.Error("Sending a flag action to the host failed", ex);
            // On any error the original runs, so a sync failure never blocks the player's own flag
            // use.
            return true;
        }
    }

    private static void Postfix(WGOInteractionHandlerBase __instance, PlayerController interactor, bool __result, string __state, bool __runOriginal)
    {
        // Nothing is sent for a use the prefix forwarded to the host, since the original did not
        // run.
        if (!__runOriginal) return;
        try { TroopSync.AfterFlagInteract(__instance, interactor, __result, __state); }
        catch (Exception ex) { CoopLog.Error("Sending our flag action for replay failed", ex); }
    }
}

/// <summary>A fight's end drops the partners' flags; whether the host carried one before is remembered so
/// the clients can be told it was taken away.</summary>
[HarmonyPatch(typeof(FightingGameController), nameof(FightingGameController.ClearEnvironment))]
internal static class DropFlagsAtFightEnd
{
    private static void Prefix(out bool __state)
    {
        // Remembered before ClearEnvironment runs, because afterwards the flag may already be
        // gone.
        __state = MainGame.PlayerController != null && MainGame.PlayerController.attachedWgo != null;
    }

    private static void Postfix(bool __state)
    {
        try { TroopSync.AfterFightCleared(__state); }
        catch (Exception ex) { CoopLog.Error("Dropping the partners' flags after the fight failed", ex); }
    }
}

/// <summary>A client in the host's world doesn't spawn its own stand for a flag (the host's arrives); on the
/// host a spawned stand is sent to the clients.</summary>
[HarmonyPatch(typeof(FlagPlacementPoint), nameof(FlagPlacementPoint.TrySpawnPlacementPointAndAttachFlag))]
internal static class OneStandForAFallenBarricade
{
    private static bool Prefix(FlagPlacementPoint __instance, out string __state)
    {
        __state = null;
        try
        {
            var wgo = __instance.FlagWgo;
            __state = wgo != null && wgo.Data?.UniqueId != null ? wgo.Data.UniqueId.Id : null;
        }
        catch { }
        // The flag id is read even when the spawn is skipped; the postfix only acts when the
        // original ran.
        return !TroopSync.ClientSkipsStandSpawn;
    }

    private static void Postfix(string __state, bool __runOriginal)
    {
        // Runs only on the host in practice, since AfterStandSpawn returns at once for any other
        // role.
        if (__runOriginal && __state != null) TroopSync.AfterStandSpawn(__state);
    }
}

/// <summary>A fighter's look set up on the host is mirrored to the clients.</summary>
[HarmonyPatch(typeof(Wgo), nameof(Wgo.InitZombieFighter))]
internal static class MirrorFighterLook
{
    private static void Postfix(Wgo __instance) => TroopSync.OnFighterLook(__instance);
}

/// <summary>On a client, allied wild fighters get their armor back once their view is built.</summary>
[HarmonyPatch(typeof(Wgo), nameof(Wgo.InitVisualBindings))]
internal static class AlliesKeepTheirArmor
{
    private static void Postfix(Wgo __instance) => TroopSync.OnViewBuilt(__instance);
}

/// <summary>A partner's flag use must not fire the story's flag-stand trigger in the host's game.</summary>
[HarmonyPatch(typeof(GlobalEventsSystem), nameof(GlobalEventsSystem.FireTrigger))]
internal static class PartnerFlagsAreNotStorySteps
{
    /// <summary>
    /// Only the flag-stand trigger during a partner's run is blocked; all other triggers fire as
    /// usual.
    /// </summary>
    private static bool Prefix(GlobalEventsSystem.Event.Type type) =>
        !(TroopSync.RunningForPartner && type == GlobalEventsSystem.Event.Type.ON_FLAG_INTERACT_STAND);
}
