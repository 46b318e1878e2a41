/*
 * Mirrors the host's build moves to co-op clients. On the host, Harmony patches on the game's
 * relocate, lift and place methods call into MoveSync. MoveSync records each relocated object,
 * sends its new place, and broadcasts the IDs of the pieces lifted right now. Clients keep the
 * last lifted list they received, and the removability patch uses it to stop them removing those
 * objects. When a client becomes ready, the host replays the recorded relocations, conveyor links
 * and the current lift, while further patches keep Move and fight-forbidden builds away from
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;

namespace GK2Coop
{
    internal static class MoveSync
    {
        /// <summary>
        /// First byte of the lifted message, ahead of an int count and that many ID strings.
        /// </summary>
        public const byte OpLifted = 13;

        /// <summary>
        /// Host-side record of relocated objects, keyed by unique ID, where a later relocation of
        /// the same object overwrites the entry. Entries whose object has left the world are
        /// dropped only when OnClientReady walks the record.
        /// </summary>
        private static readonly Dictionary<string, WgoData> moved = new Dictionary<string, WgoData>();
        /// <summary>
        /// Client-side copy of the host's current lifted IDs. Each lifted message replaces it
        /// entirely.
        /// </summary>
        private static readonly HashSet<string> hostLifted = new HashSet<string>();

        public static void Reset()
        {
            moved.Clear();
            hostLifted.Clear();
        }

        /// <summary>Whether the host reported this object as lifted.</summary>
        public static bool LiftedByHost(WgoData data) =>
            hostLifted.Count > 0 && data?.UniqueId != null && hostLifted.Contains(data.UniqueId.Id);

        /// <summary>
        /// Host only. Temp objects and objects that WorldData no longer resolves are ignored, so
        /// they are neither recorded nor sent.
        /// </summary>
        public static void OnRelocated(WgoData data)
        {
            if (CoopSession.Role != CoopRole.Host || data?.UniqueId == null || data.isTempObject
                || MainGame.WorldData?.GetWgoData(data.UniqueId) == null)
            {
                return;
            }

            moved[data.UniqueId.Id] = data;
            NpcSync.NoteRelocated(data);
            WorldSync.SendRelocate(data);
        }

        public static void OnLifted()
        {
            if (CoopSession.Role == CoopRole.Host)
            {
                SendLifted();
            }
        }

        /// <summary>
        /// Placed members only need their state resent, so they are marked dirty. Zombies carried
        /// along also go through OnRelocated so they are recorded. By the time the finalizer calls
        /// this no move is active, so SendLifted sends a count of 0, which empties every client's
        /// lifted set.
        /// </summary>
        public static void OnMoveEnded(BuildMoveData move, bool cancelled)
        {
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            foreach (var member in move.Members)
            {
                WorldSync.MarkStateDirty(member.Data);
            }
            foreach (var member in move.Zombies)
            {
                OnRelocated(member.Zombie);
                WorldSync.MarkStateDirty(member.Zombie);
            }
            SendLifted();
            ConveyorLinks.OnHostMoved(move, cancelled);
        }

        /// <summary>
        /// With no target and no ready clients there is nobody to tell. A targeted send always goes
        /// out, even with an empty list.
        /// </summary>
        private static void SendLifted(ulong? onlyTo = null)
        {
            if (!onlyTo.HasValue && !CoopSession.HasReadyClients)
            {
                return;
            }

            // With no active move this is an empty list, so the message carries a count of 0.
            var ids = BuildMoveHelper.ActiveMove?.MemberIds
                .Where(id => id != null).Select(id => id.Id).ToList() ?? new List<string>();

            using (var owned = CoopMessages.NewWriter())
            {
                // The writer is copied to a local because a using variable is read-only and cannot
                // be passed by ref to WriteString.
                var writer = owned;
                byte op = OpLifted;
                writer.WriteValueSafe(op);
                writer.WriteValueSafe(ids.Count);
                foreach (string id in ids)
                {
                    CoopMessages.WriteString(ref writer, id);
                }
                if (onlyTo.HasValue)
                {
                    CoopMessages.SendTo("GK2Coop.World", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    CoopMessages.SendToReadyClients("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>
        /// Reads the count and then the strings, in the order SendLifted writes them after its op
        /// byte.
        /// </summary>
        public static void OnLiftedMessage(ref FastBufferReader reader)
        {
            if (CoopSession.Role != CoopRole.Client)
            {
                return;
            }
            reader.ReadValueSafe(out int count);
            // Clearing first makes each message a full replacement. A count of 0 releases every
            // object the host had lifted.
            hostLifted.Clear();
            for (int i = 0; i < count; i++)
            {
                hostLifted.Add(CoopMessages.ReadString(ref reader));
            }
        }

        // A client just became ready: send it what the host moved, the moved pieces' links and
        // what is lifted right now.
        public static void OnClientReady(ulong clientId)
        {
            try
            {
                // Iterates over a snapshot because stale entries are removed from the dictionary
                // inside the loop.
                foreach (var pair in moved.ToList())
                {
                    // A still-lifted object has no final place yet, so the lifted message sent
                    // below covers it instead.
                    if (BuildMoveHelper.IsLifted(pair.Value.UniqueId))
                    {
                        continue;
                    }
                    if (MainGame.WorldData?.GetWgoData(pair.Value.UniqueId) != null)
                    {
                        WorldSync.SendRelocate(pair.Value, clientId);
                    }
                    else
                    {
                        moved.Remove(pair.Key);
                    }
                }
                ConveyorLinks.SendMovedPieces(clientId);
                if (BuildMoveHelper.HasActiveMove)
                {
                    SendLifted(clientId);
                }
            }
            catch (Exception e)
            {
                CoopLog.Error("Sending what moved to a new arrival failed", e);
            }
        }

        /// <summary>
        /// Returns true whenever a move was active, even if cancelling it threw.
        /// </summary>
        public static bool PutBack()
        {
            if (!BuildMoveHelper.HasActiveMove)
            {
                return false;
            }
            try
            {
                BuildMoveHelper.Cancel();
                BuildController.Instance?.ReturnFromMovePlacement();
            }
            catch (Exception e)
            {
                CoopLog.Error("Putting back what was being moved failed", e);
            }
            return true;
        }

        public static void PutBackForJoiner()
        {
            if (PutBack())
            {
                CoopRunner.Think("Someone's joining, so I put that back for now.");
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), "RelocateWgoData")]
    internal static class MirrorRelocate
    {
        /// <summary>
        /// Runs after every WorldData relocation, and OnRelocated itself filters out non-host
        /// sessions and unsuitable objects.
        /// </summary>
        static void Postfix(WgoData wgoData)
        {
            try { MoveSync.OnRelocated(wgoData); }
            catch (Exception e) { CoopLog.Error("Mirroring a move failed", e); }
        }
    }

    [HarmonyPatch(typeof(BuildMoveHelper), "TryLift")]
    internal static class HostMoveLifted
    {
        /// <summary>
        /// Clients are refused. Returning false skips TryLift, and setting __result to false makes
        /// it report failure, so the Postfix sends nothing. On the host, conveyor links are told
        /// about the lift before it happens.
        /// </summary>
        static bool Prefix(Wgo rootView, ref bool __result)
        {
            bool blockedClient = CoopSession.Role == CoopRole.Client;
            try
            {
                if (blockedClient)
                {
                    CoopRunner.Think("Only the host can move things for now.");
                }
                else
                {
                    ConveyorLinks.OnLifting(rootView?.Data);
                }
            }
            catch (Exception e) { CoopLog.Error("Handling a lift failed", e); }

            if (blockedClient)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a lift that succeeded is broadcast.
        /// </summary>
        static void Postfix(bool __result)
        {
            if (!__result)
            {
                return;
            }
            try { MoveSync.OnLifted(); }
            catch (Exception e) { CoopLog.Error("Mirroring a lift failed", e); }
        }
    }

    [HarmonyPatch(typeof(BuildMoveHelper), "TryPlace")]
    internal static class HostMoveEnded
    {
        /// <summary>
        /// Captures the active move before TryPlace runs, because afterwards it may already be
        /// cleared.
        /// </summary>
        static void Prefix(out BuildMoveData __state) => __state = BuildMoveHelper.ActiveMove;

        /// <summary>
        /// A finalizer runs even when TryPlace throws. It acts only when a move was active before
        /// and none is active now, meaning the move ended. The restoreOriginalLinks argument is
        /// passed on as the cancelled flag.
        /// </summary>
        static void Finalizer(BuildMoveData __state, bool restoreOriginalLinks)
        {
            if (__state == null || BuildMoveHelper.HasActiveMove)
            {
                return;
            }
            try { MoveSync.OnMoveEnded(__state, restoreOriginalLinks); }
            catch (Exception e) { CoopLog.Error("Mirroring the end of a move failed", e); }
        }
    }

    [HarmonyPatch(typeof(UIBuildingWindowData), MethodType.Constructor, typeof(Wgo), typeof(PlayerData),
        typeof(List<BuildData>), typeof(Action<BuildData, List<NeedItemData>>), typeof(Func<BuildData, List<NeedItemData>, bool>), typeof(List<Inventory>))]
    internal static class PartnersHaveNoMove
    {
        /// <summary>
        /// Removes Move entries from a client's build tabs. During a host fight at a barricade
        /// blocker, it also removes RemoveAndAdd builds.
        /// </summary>
        static void Postfix(UIBuildingWindowData __instance)
        {
            if (CoopSession.Role != CoopRole.Client)
            {
                return;
            }
            try
            {
                bool noRemove = CombatSync.InHostFight && __instance.AssignedWgo != null
                    && __instance.AssignedWgo.Data.Definition.interactionType
                        == WGODef.InteractionType.BarricadeBlocker;
                foreach (var list in __instance.TabSortedBuilds.Values)
                {
                    list.RemoveAll(build => build != null
                        && (build.IsMoveSelection
                            || (noRemove && build.BuildingMode == BuildingDef.BuildingMode.RemoveAndAdd)));
                }
            }
            catch (Exception e) { CoopLog.Error("Taking Move out of the build window failed", e); }
        }
    }

    [HarmonyPatch(typeof(BuildingDef), nameof(BuildingDef.GetBuildingsInBuilder))]
    internal static class PartnerFightBuilds
    {
        /// <summary>
        /// During a fight around the host, barricade-blocker build lists lose barricades or towers
        /// whenever the host's fight definition marks them unavailable. An unknown fight level
        /// leaves the list unchanged.
        /// </summary>
        static void Postfix(Wgo builder, List<BuildData> __result)
        {
            try
            {
                if (!CombatSync.FightAroundHost || builder == null
                    || builder.Data.Definition.interactionType != WGODef.InteractionType.BarricadeBlocker)
                {
                    return;
                }
                var balance = GameBalance.Me;
                var fight = balance.GetDataOrNull<FightDef>(CombatSync.HostFightLevel);
                if (fight != null)
                {
                    __result.RemoveAll(build => (fight.isBarricadesUnavailable
                                           && balance.HasWgoIdByGroup("barricades", build.Definition?.wgoId))
                                       || (fight.isTowersUnavailable
                                           && balance.HasWgoIdByGroup("towers", build.Definition?.wgoId)));
                }
            }
            catch (Exception e) { CoopLog.Error("Applying the host's fight to the build table failed", e); }
        }
    }

    [HarmonyPatch(typeof(Wgo), "IsBuildRemovable")]
    internal static class HostsLiftedObjectStays
    {
        /// <summary>
        /// Low priority makes this postfix run after normal-priority ones. It can only turn true
        /// into false, never the reverse.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Wgo __instance, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                if (MoveSync.LiftedByHost(__instance.Data))
                {
                    __result = false;
                }
            }
            catch (Exception e) { CoopLog.Debug("Checking for a lifted object failed: " + e.Message); }
        }
    }
}
