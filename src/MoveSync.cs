/*
 * Keeps building Moves consistent between a coop host and its clients. The host mirrors its own
 * lifts, placements and relocations to clients, and sends each client the ids that are currently
 * lifted so nobody else can remove them. A client instead asks the host to confirm its lift, then
 * reports a placement or a drop. The host either records a claim and a pending placement, or
 * undoes the Move in that client's game. Harmony patches on RelocateWgoData, TryLift and TryPlace
 * feed these events in, and other patches trim the build table during the host's fights and block
 * removing anything lifted elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Holds all coop Move state in static collections that are shared by the host and client
    /// paths. Reset clears every one of them together.
    /// </summary>
    internal static class MoveSync
    {
        /// <summary>
        /// Op codes written as the first byte of each message on the GK2Coop.World channel.
        /// OnMessage dispatches on the last four, while the OpLifted payload is read by
        /// OnLiftedMessage.
        /// </summary>
        public const byte OpLifted = 13;
        public const byte OpLiftAsk = 17;
        public const byte OpPlaced = 18;
        public const byte OpDropped = 19;
        public const byte OpLiftRefused = 20;

        private const float AroundMove = 10f;
        private const float WaitForViews = 2f;
        /// <summary>
        /// Seconds added to Time.unscaledTime to set a queued placement's HostBy deadline in
        /// OnPlaced.
        /// </summary>
        private const float WaitForHost = 60f;

        /// <summary>
        /// Host only: the last known data for each relocated object, keyed by its id string. A
        /// repeat move overwrites the entry, and the entry is dropped once the object is gone from
        /// the save.
        /// </summary>
        private static readonly Dictionary<string, WgoData> moved = new Dictionary<string, WgoData>();
        /// <summary>
        /// Client only: the ids the host reports as lifted, by the host itself or by other
        /// partners. Each OpLifted message replaces the whole set.
        /// </summary>
        private static readonly HashSet<string> hostLifted = new HashSet<string>();

        // Which partner is holding what.
        private static readonly Dictionary<ulong, Claim> claims = new Dictionary<ulong, Claim>();
        /// <summary>
        /// Host only: partner placements that passed the checks in OnPlaced, appended in arrival
        /// order.
        /// </summary>
        private static readonly List<Placement> placements = new List<Placement>();

        /// <summary>
        /// One per partner. Root is the root id string as the partner sent it, and Ids holds every
        /// member id from their lift ask.
        /// </summary>
        private class Claim
        {
            public string Root;
            public HashSet<string> Ids;
        }

        /// <summary>
        /// A partner's finished Move as the host recorded it. Ids merges the placed ids with the
        /// claim's ids, Placements keeps position, variation and rotation per piece, and Parent is
        /// the full-cover parent's id or an empty string.
        /// </summary>
        private class Placement
        {
            public ulong Sender;
            public string Root;
            public HashSet<string> Ids;
            public System.Collections.Generic.List<BuildMovePlacement> Placements;
            public string Parent;
            public float HostBy;
            public float ViewsBy;
            public bool Kept;
        }

        /// <summary>
        /// Drops every claim and pending placement at once, without sending clients an updated lift
        /// list.
        /// </summary>
        public static void Reset()
        {
            moved.Clear();
            hostLifted.Clear();
            claims.Clear();
            placements.Clear();
        }

        // Only while the client is the one holding a Move.
        public static bool PartnerCarrying =>
            CoopSession.Role == CoopRole.Client && BuildMoveHelper.HasActiveMove;

        // A partner's lift is claimed on the host when it's asked; the claim
        // then says who's holding it.
        public static bool LiftedByPartner(WgoData data) =>
            claims.Count > 0 && data?.UniqueId != null &&
            claims.Values.Any(claim => claim.Ids.Contains(data.UniqueId.Id));

        /// <summary>
        /// On the host this sees partners' claims, and on a client it sees the host's list. Null
        /// data or a missing UniqueId gives false, and the Count checks skip the lookups when
        /// nothing is held.
        /// </summary>
        public static bool LiftedElsewhere(WgoData data) =>
            LiftedByPartner(data) ||
            (hostLifted.Count > 0 && data?.UniqueId != null && hostLifted.Contains(data.UniqueId.Id));

        // On the host, records a relocation of an object that's still in the
        // current save and relays it to the clients.
        public static void OnRelocated(WgoData data)
        {
            // Temp objects, objects without an id and objects MainGame.WorldData no longer finds
            // are skipped, so clients never hear of them.
            if (CoopSession.Role != CoopRole.Host ||
                data?.UniqueId == null || data.isTempObject ||
                MainGame.WorldData?.GetWgoData(data.UniqueId) == null)
            {
                return;
            }

            // Keyed by id, so a second move of the same object replaces the first and an arrival
            // only gets the latest position.
            moved[data.UniqueId.Id] = data;
            NpcSync.NoteRelocated(data);
            WorldSync.SendRelocate(data);
        }

        /// <summary>
        /// Runs after a successful TryLift. The host broadcasts its new lift set, while a client
        /// asks permission and may later be refused and put back.
        /// </summary>
        public static void OnLifted()
        {
            if (CoopSession.Role == CoopRole.Host) SendLifted();
            else if (CoopSession.Role == CoopRole.Client) SendLiftAsk();
        }

        // On the host: marks what was moved for a state sync and relays what's
        // lifted now.
        public static void OnMoveEnded(BuildMoveData move, bool cancelled)
        {
            // Clients report their own Moves through OnPartnerMoveEnded instead.
            if (CoopSession.Role != CoopRole.Host) return;

            // Every member is marked for a state sync, whether the Move was placed or cancelled.
            foreach (var member in move.Members)
            {
                WorldSync.MarkStateDirty(member.Data);
            }

            // The Move's zombies go through OnRelocated as well, so they are stored in moved and
            // relayed, and are then marked for a state sync.
            foreach (var zombie in move.Zombies)
            {
                OnRelocated(zombie.Zombie);
                WorldSync.MarkStateDirty(zombie.Zombie);
            }

            // Sent after the Move has ended, so clients replace their list with whatever is still
            // lifted; the host's pieces leave it once ActiveMove no longer lists them.
            SendLifted();
            ConveyorLinks.OnHostMoved(move, cancelled);
        }

        // Sends each client what's lifted: the host's own Move and the other
        // partners' claims; onlyTo limits it to a single arrival.
        private static void SendLifted(ulong? onlyTo = null)
        {
            // The host's own lifted ids, or an empty list when no Move is active. Null ids are
            // skipped, so only strings go on the wire.
            var ids = BuildMoveHelper.ActiveMove?.MemberIds
                .Where(id => id != null)
                .Select(id => id.Id)
                .ToList() ?? new List<string>();

            // Either the single arrival or every ready client. Each one gets its own message
            // because the claim part differs per recipient.
            var clients = onlyTo != null ? new List<ulong> { onlyTo.Value } : CoopSession.ReadyClients.ToList();

            foreach (var client in clients)
            {
                // A partner's own claim isn't echoed back to them: they know
                // what they're moving.
                var toSend = ids.Concat(claims.Where(claim => claim.Key != client).SelectMany(claim => claim.Value.Ids)).ToList();

                using (var buffer = CoopMessages.NewWriter())
                {
                    var writer = buffer;
                    // Layout: op byte, int count, then count strings. OnLiftedMessage reads the
                    // count and strings in that order.
                    writer.WriteValueSafe(OpLifted);
                    writer.WriteValueSafe(toSend.Count);
                    foreach (var id in toSend) CoopMessages.WriteString(ref writer, id);
                    // ReliableSequenced delivers these lists in order, so an older list never
                    // lands after a newer one.
                    CoopMessages.SendTo("GK2Coop.World", client, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
                }
            }
        }

        public static void OnLiftedMessage(ref Unity.Netcode.FastBufferReader reader)
        {
            // Only clients keep this list; the host tracks its own lifts and claims directly.
            if (CoopSession.Role != CoopRole.Client) return;

            reader.ReadValueSafe(out int count);
            // Each message carries the full current set, so clearing first means a count of 0
            // releases everything on this client.
            hostLifted.Clear();
            for (var i = 0; i < count; i++) hostLifted.Add(CoopMessages.ReadString(ref reader));
        }

        // Sends an arrival whatever was moved, and what's lifted right now.
        public static void OnClientReady(ulong clientId)
        {
            try
            {
                // Iterates over a copy because entries may be removed inside the loop.
                foreach (var entry in moved.ToList())
                {
                    // Still lifted: left out for now.
                    if (BuildMoveHelper.IsLifted(entry.Value.UniqueId)) continue;

                    if (MainGame.WorldData?.GetWgoData(entry.Value.UniqueId) != null)
                        WorldSync.SendRelocate(entry.Value, clientId);
                    else
                        moved.Remove(entry.Key); // gone from the save since
                }

                // Conveyor pieces moved earlier are sent to the arrival too.
                ConveyorLinks.SendMovedPieces(clientId);

                // Also what a partner is holding, not just the host's own Move.
                if (BuildMoveHelper.HasActiveMove || claims.Count > 0)
                    SendLifted(clientId);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, and the entries after the failing one are
                // not sent.
                CoopLog.Error("Sending what moved to a new arrival failed", ex);
            }
        }

        /// <summary>
        /// Client side: asks the host to confirm a lift already made locally. The Move stays active
        /// meanwhile, and OnLiftRefused puts it back if the host says no.
        /// </summary>
        private static void SendLiftAsk()
        {
            var move = BuildMoveHelper.ActiveMove;
            // Without a root id, or while the client isn't in the world, nothing is sent, so the
            // host never claims that Move.
            if (move?.RootData?.UniqueId == null || !CoopSession.ClientInWorld) return;

            var ids = move.MemberIds.Where(id => id != null)
                .Select(id => id.Id).ToList();

            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                // Layout: op, root id, int count, member ids. OnLiftAsk reads them in this order.
                writer.WriteValueSafe(OpLiftAsk);
                CoopMessages.WriteString(ref writer, move.RootData.UniqueId.Id);
                writer.WriteValueSafe(ids.Count);
                foreach (var id in ids) CoopMessages.WriteString(ref writer, id);
                CoopMessages.SendToHost("GK2Coop.World", writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        // Tells the host how a partner's Move ended: where each piece went,
        // or that it was dropped.
        public static void OnPartnerMoveEnded(
            BuildMoveData move, IReadOnlyList<BuildMovePlacement> placed, Wgo parent, bool cancelled)
        {
            if (move?.RootData?.UniqueId == null || !CoopSession.ClientInWorld) return;

            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                // A cancel carries only the op and the root id. The host's OpDropped branch reads
                // just the root and releases the claim.
                writer.WriteValueSafe(cancelled ? OpDropped : OpPlaced);
                CoopMessages.WriteString(ref writer, move.RootData.UniqueId.Id);

                if (!cancelled)
                {
                    writer.WriteValueSafe(placed.Count);
                    foreach (var p in placed)
                    {
                        CoopMessages.WriteString(ref writer, p.Id.Id);
                        CoopMessages.WriteVector3(ref writer, p.Position);
                        // A null variation is sent as an empty string, so the host reads back an
                        // empty string, not null.
                        CoopMessages.WriteString(ref writer, p.VariationId ?? "");
                        writer.WriteValueSafe(p.RotationIndex);
                    }
                    // An empty string means there is no full-cover parent; Play on the host turns
                    // an empty Parent into null.
                    CoopMessages.WriteString(ref writer, parent?.Data?.UniqueId?.Id ?? "");
                }

                CoopMessages.SendToHost("GK2Coop.World", writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// OpLiftRefused is the only op a client handles here. Every other op is acted on only by
        /// the host.
        /// </summary>
        public static void OnMessage(ulong sender, byte op, ref Unity.Netcode.FastBufferReader reader)
        {
            if (op == OpLiftRefused)
            {
                if (CoopSession.Role == CoopRole.Client) OnLiftRefused(CoopMessages.ReadString(ref reader));
                return;
            }

            if (CoopSession.Role != CoopRole.Host) return;

            switch (op)
            {
                case OpLiftAsk:
                    OnLiftAsk(sender, ref reader);
                    break;
                case OpPlaced:
                    OnPlaced(sender, ref reader);
                    break;
                case OpDropped:
                    // The root id is read and discarded. A drop releases whatever claim the sender
                    // holds, whichever root it names.
                    CoopMessages.ReadString(ref reader);
                    Release(sender);
                    break;
            }
        }

        private static void OnLiftAsk(ulong sender, ref Unity.Netcode.FastBufferReader reader)
        {
            var root = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int count);
            var ids = new HashSet<string>();
            // The ids go into a set, so duplicates in the ask collapse.
            for (var i = 0; i < count; i++) ids.Add(CoopMessages.ReadString(ref reader));

            // Refused unless the root exists, the partner may build and is near
            // it, and nothing asked for is lifted by the host or another partner.
            var root_data = MainGame.WorldData?.GetWgoData(SGuid.Parse(root));
            // Overlap with the sender's own earlier claim is allowed. Example: partner 2 holds {B}
            // and partner 3 asks for {A, B}; B is found in another claim, so partner 3 is refused
            // and partner 2 keeps B.
            if (root_data == null ||
                HostGuard.RefuseBuild(sender) != null ||
                !HostGuard.Near(sender, root_data.Position, root_data.id) ||
                ids.Any(id => BuildMoveHelper.IsLifted(SGuid.Parse(id)) ||
                              claims.Any(claim => claim.Key != sender && claim.Value.Ids.Contains(id))))
            {
                // root_data may be null here, so the log falls back to the raw root string.
                CoopLog.Info($"Refused {PartnerProfiles.NameOf(sender) ?? sender.ToString()}'s lift of {root_data?.id ?? root}.");
                SendRefused(sender, root);
                return;
            }

            // One claim per partner: a new ask overwrites the previous claim without releasing it
            // separately.
            claims[sender] = new Claim { Root = root, Ids = ids };
            // Every client hears of it; the builder's own claim is left out of
            // their list.
            SendLifted();

            CoopLog.Info($"{PartnerProfiles.NameOf(sender) ?? sender.ToString()} is moving {root_data.id}.");
        }

        /// <summary>
        /// Does nothing when the sender holds no claim, so repeated drops or disconnects send no
        /// extra lift lists.
        /// </summary>
        private static void Release(ulong sender)
        {
            if (!claims.Remove(sender)) return;
            SendLifted();
        }

        private static void OnPlaced(ulong sender, ref Unity.Netcode.FastBufferReader reader)
        {
            var root = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int count);
            var placed = new System.Collections.Generic.List<BuildMovePlacement>();
            for (var i = 0; i < count; i++)
            {
                var p = new BuildMovePlacement
                {
                    Id = SGuid.Parse(CoopMessages.ReadString(ref reader)),
                    Position = CoopMessages.ReadVector3(ref reader),
                    VariationId = CoopMessages.ReadString(ref reader)
                };
                // RotationIndex is read after the initializer so the order matches the writer: id,
                // position, variation, rotation.
                reader.ReadValueSafe(out p.RotationIndex);
                placed.Add(p);
            }
            var parentId = CoopMessages.ReadString(ref reader);

            // Starts from the placed ids, so Undo also restores pieces the claim never listed.
            var ids = new HashSet<string>(placed.Select(p => p.Id.Id));

            // Only the builder's own claim is accepted, and every piece has to
            // be one they lifted and placed near them; anything else is undone
            // in their game.
            var is_own = claims.TryGetValue(sender, out var claim) && claim.Root == root;
            // Adds the claimed ids too, so an undo also restores pieces that were lifted but not
            // reported as placed.
            if (is_own) ids.UnionWith(claim.Ids);
            // Example: a claim of {A, B} under root R passes for a report of A near the sender,
            // but a report naming root S, or a piece C, fails and everything in ids is undone.
            var fits = is_own &&
                placed.All(p => claim.Ids.Contains(p.Id.Id) &&
                                HostGuard.Near(sender, p.Position, root));

            if (!fits)
            {
                Undo(sender, root, ids);
                Release(sender);
                return;
            }

            // The sender's claim is kept, so its pieces stay listed as lifted. Example: at
            // unscaledTime 120, HostBy becomes 180.
            placements.Add(new Placement
            {
                Sender = sender,
                Root = root,
                Ids = ids,
                Placements = placed,
                Parent = parentId,
                HostBy = Time.unscaledTime + WaitForHost
            });
        }

        /// <summary>
        /// Puts the Move back only when its root matches the refused one; a refusal for another
        /// root only shows the thought.
        /// </summary>
        private static void OnLiftRefused(string root)
        {
            if (BuildMoveHelper.ActiveMove?.RootData?.UniqueId?.Id == root) PutBack();
            CoopRunner.Think("That can't be moved right now.");
        }

        private static void SendRefused(ulong sender, string root)
        {
            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                writer.WriteValueSafe(OpLiftRefused);
                CoopMessages.WriteString(ref writer, root);
                CoopMessages.SendTo("GK2Coop.World", sender, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        // Sends the builder the host's version of what they moved, then
        // refuses their Move.
        private static void Undo(ulong sender, string root, IEnumerable<string> ids)
        {
            // Each id gets the host's position and state, so the builder's copy returns to what
            // the host has.
            foreach (var id in ids)
            {
                var id_data = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));

                if (id_data == null)
                {
                    // Gone from the host's save, so it goes from theirs too.
                    WorldSync.SendRemove(id, sender);
                    continue;
                }

                WorldSync.SendRelocate(id_data, sender);
                WorldSync.SendStateTo(id_data, sender);
            }

            // A link may have been changed on the builder's side too, and a
            // relocation alone leaves those as they were there.
            ConveyorLinks.SendLinksTo(ids, sender);
            // The refusal goes out last, after the restoring messages, and it makes the builder
            // put back their Move if its root still matches.
            SendRefused(sender, root);
            CoopLog.Info($"Undid {PartnerProfiles.NameOf(sender) ?? sender.ToString()}'s Move of {root} in their game.");
        }

        /// <summary>
        /// A leaving partner loses their claim, and the remaining clients receive the new lift
        /// list.
        /// </summary>
        public static void Forget(ulong clientId) => Release(clientId);

        // Keeps the views of the moved objects, their zombie workers, and the
        // conveyors and workbench extensions around them.
        private static void KeepAround(Placement move, System.Collections.Generic.List<WgoData> members)
        {
            // Only the first member's scene is searched, and with no members nothing is kept.
            var scene = members.Count > 0 ? MainGame.WorldData.GetGameSceneDataById(members[0].WorldId) : null;
            if (scene?.wgoDataList == null) return;

            // Both the members' current positions and the placed positions count as spots.
            var spots = members.Select(data => data.Position)
                .Concat(move.Placements.Select(p => p.Position)).ToList();
            var balance = GameBalance.Me;

            foreach (var data in scene.wgoDataList.ToList())
            {
                if (data?.UniqueId == null) continue;

                // A squared distance of 100 means within 10 units of any spot; only conveyors and
                // workbench extensions count as fixtures.
                var fixture = spots.Any(spot => (data.Position - spot).sqrMagnitude <= 100f) &&
                              (data is ConveyorWgoData || balance.IsWorkbenchExtensionId(data.id) ||
                               balance.GetWorkbenchExtensionLogicDef(data.id) != null);

                if (fixture || members.Contains(data))
                    ViewKeeper.Keep(GameScene.GetWgoViewGlobal(data.UniqueId));
                // A member whose Worker is a zombie also has that zombie's view kept, looked up by
                // the zombie's own id.
                if (members.Contains(data) && data.Worker is ZombieWgoData zombie)
                    ViewKeeper.Keep(GameScene.GetWgoViewGlobal(zombie.UniqueId));
            }
        }

        /// <summary>
        /// Replays a partner's Move on the host by lifting the root view and placing the recorded
        /// pieces. It returns false if the root view isn't loaded, if either step fails, or if
        /// either step throws.
        /// </summary>
        private static bool Play(Placement move)
        {
            var root = GameScene.GetWgoViewGlobal(SGuid.Parse(move.Root));
            if (root == null) return false;

            var parent = string.IsNullOrEmpty(move.Parent)
                ? null : GameScene.GetWgoViewGlobal(SGuid.Parse(move.Parent));

            try
            {
                // TryLift and TryPlace are patched below, so a replay here also runs the host's
                // lift and end-of-Move mirroring.
                return BuildMoveHelper.TryLift(root) &&
                       BuildMoveHelper.TryPlace(move.Placements, parent);
            }
            catch (Exception ex)
            {
                CoopLog.Error($"Playing a partner's Move of {root.Data?.id} failed", ex);
                return false;
            }
        }

        // Cancels the local Move, if any; true when there was one to put back.
        public static bool PutBack()
        {
            if (!BuildMoveHelper.HasActiveMove) return false;
            try
            {
                BuildMoveHelper.Cancel();
                BuildController.Instance?.ReturnFromMovePlacement();
            }
            catch (Exception ex)
            {
                CoopLog.Error("Putting back what was being moved failed", ex);
            }
            // Returns true even when cancelling threw, because there was a Move to put back.
            return true;
        }

        public static void PutBackForJoiner()
        {
            // The thought is shown only when a Move was actually put back.
            if (PutBack()) CoopRunner.Think("Someone's joining, so I put that back for now.");
        }

    }

    /// <summary>
    /// Runs after every RelocateWgoData call; OnRelocated itself filters this down to host-side
    /// objects in the save.
    /// </summary>
    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RelocateWgoData))]
    internal static class MirrorRelocate
    {
        static void Postfix(WgoData wgoData)
        {
            try
            {
                MoveSync.OnRelocated(wgoData);
            }
            catch (Exception ex)
            {
                CoopLog.Error("Mirroring a move failed", ex);
            }
        }
    }

    [HarmonyPatch(typeof(BuildMoveHelper), nameof(BuildMoveHelper.TryLift))]
    internal static class HostMoveLifted
    {
        // Before the lift, while the conveyor links are still there.
        static void Prefix(Wgo rootView)
        {
            try
            {
                ConveyorLinks.OnLifting(rootView?.Data);
            }
            catch (Exception ex)
            {
                CoopLog.Error("Handling a lift failed", ex);
            }
        }

        /// <summary>
        /// Only successful lifts are mirrored.
        /// </summary>
        static void Postfix(bool __result)
        {
            if (!__result) return;
            try
            {
                MoveSync.OnLifted();
            }
            catch (Exception ex)
            {
                CoopLog.Error("Mirroring a lift failed", ex);
            }
        }
    }

    [HarmonyPatch(typeof(BuildMoveHelper), nameof(BuildMoveHelper.TryPlace))]
    internal static class HostMoveEnded
    {
        /// <summary>
        /// Captured before TryPlace runs, so the finalizer still has the Move after it ends.
        /// </summary>
        static void Prefix(out BuildMoveData __state)
        {
            __state = BuildMoveHelper.ActiveMove;
        }

        // A finalizer, so a Move that ends by throwing is still mirrored
        // (as a drop, on a client).
        static void Finalizer(
            BuildMoveData __state, IReadOnlyList<BuildMovePlacement> placements, Wgo fullCoverParent,
            bool restoreOriginalLinks, Exception __exception)
        {
            // If TryPlace left a Move active, nothing has ended yet, so nothing is reported. Being
            // void, this finalizer lets any exception from TryPlace propagate.
            if (__state == null || BuildMoveHelper.HasActiveMove) return;

            try
            {
                // On a client, an exception counts as a drop; on the host only
                // restoreOriginalLinks decides whether it was cancelled.
                if (CoopSession.Role == CoopRole.Client)
                    MoveSync.OnPartnerMoveEnded(
                        __state, placements, fullCoverParent, restoreOriginalLinks || __exception != null);
                else
                    MoveSync.OnMoveEnded(__state, restoreOriginalLinks);
            }
            catch (Exception ex)
            {
                CoopLog.Error("Mirroring the end of a move failed", ex);
            }
        }
    }

    // While the host is in a fight, a partner's build table offers no Move
    // or Remove.
    [HarmonyPatch(typeof(UIBuildingWindowData), MethodType.Constructor, new[]
    {
        typeof(Wgo), typeof(PlayerData), typeof(System.Collections.Generic.List<BuildData>),
        typeof(Action<BuildData, System.Collections.Generic.List<NeedItemData>>),
        typeof(Func<BuildData, System.Collections.Generic.List<NeedItemData>, bool>),
        typeof(System.Collections.Generic.List<Inventory>)
    })]
    internal static class PartnersBuildTableInAFight
    {
        // Strips Move and Remove entries from every tab after construction, only at a build table
        // and only while CombatSync reports a host fight.
        static void Postfix(UIBuildingWindowData __instance)
        {
            if (CoopSession.Role != CoopRole.Client) return;

            try
            {
                if (!CombatSync.InHostFight ||
                    __instance.AssignedWgo == null ||
                    __instance.AssignedWgo.Data.Definition.interactionType !=
                        WGODef.InteractionType.BuildTable)
                {
                    return;
                }

                foreach (var tab in __instance.TabSortedBuilds.Values)
                {
                    // Null entries are left in place.
                    tab.RemoveAll(build => build != null &&
                        (build.IsMoveSelection ||
                         build.BuildingMode == BuildingDef.BuildingMode.Demolish));
                }
            }
            catch (Exception ex)
            {
                CoopLog.Error("Taking Remove and Move out of the build table failed", ex);
            }
        }
    }

    // Around the host's fight, the build table follows that fight's rules on
    // barricades and towers.
    [HarmonyPatch(typeof(BuildingDef), nameof(BuildingDef.GetBuildingsInBuilder))]
    internal static class PartnerFightBuilds
    {
        /// <summary>
        /// No role check here, so this applies on the host and on clients whenever FightAroundHost
        /// holds.
        /// </summary>
        static void Postfix(Wgo builder, System.Collections.Generic.List<BuildData> __result)
        {
            try
            {
                if (!CombatSync.FightAroundHost || builder == null ||
                    builder.Data.Definition.interactionType != WGODef.InteractionType.BuildTable)
                {
                    return;
                }

                var balance = GameBalance.Me;
                // A fight level with no FightDef leaves the list unchanged.
                var fight = balance.GetDataOrNull<FightDef>(CombatSync.HostFightLevel);

                if (fight == null) return;

                // Barricades and towers are filtered separately, each only when that fight flag is
                // set.
                __result.RemoveAll(build =>
                    (fight.isBarricadesUnavailable && balance.HasWgoIdByGroup("barricades", build.Definition?.wgoId)) ||
                    (fight.isTowersUnavailable && balance.HasWgoIdByGroup("towers", build.Definition?.wgoId)));
            }
            catch (Exception ex)
            {
                CoopLog.Error("Applying the host's fight to the build table failed", ex);
            }
        }
    }

    // What the host or a partner has lifted can't be removed here.
    [HarmonyPatch(typeof(Wgo), nameof(Wgo.IsBuildRemovable))]
    internal static class HostsLiftedObjectStays
    {
        /// <summary>
        /// Low priority makes this run after most other postfixes, so it can still veto a removal
        /// they allowed.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Wgo __instance, ref bool __result)
        {
            // A false result is left alone; this only ever turns true into false.
            if (!__result) return;
            try
            {
                if (MoveSync.LiftedElsewhere(__instance.Data)) __result = false;
            }
            catch (Exception ex)
            {
                // A failed check leaves the result true and is logged only at debug level.
                CoopLog.Debug($"Checking for a lifted object failed: {ex.Message}");
            }
        }
    }

}
