/*
 * Keeps the military base's two lists, buildings at the base and buildings on the battlefield, in
 * step between the co-op host and its clients. On a client, four Harmony prefixes route each add
 * or remove call through BeforeChange, which sends the building's unique id to the host and skips
 * the local method. The host replays the change through the same game method in HostChange, with
 * applying set for the duration. Once a second the host's Tick hashes both lists and, when the
 * hash differs from the last one sent, serializes both lists and sends them to every ready client;
 * a client that becomes ready gets them at once. A client replaces its lists wholesale with
 * whatever arrives.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The military base lists, the buildings standing at the base and the buildings on the battlefield,
    /// are kept by the host. A client's change goes to the host, which makes it through the game's own
    /// methods. The host sends the lists to its clients whenever they change, and to a partner that is ready.
    /// </summary>
    internal static class MilitarySync
    {
        /// <summary>
        /// Op kinds carried in a change message; the patch classes below pass the same values as
        /// the literals 1 to 4, so the two must stay in step.
        /// </summary>
        private const byte AddBase = 1, RemoveBase = 2, AddFight = 3, RemoveFight = 4;
        /// <summary>
        /// Seconds between the host's checks for changed lists, measured in unscaled time so
        /// pausing or speeding the game doesn't alter the pace.
        /// </summary>
        private const float ListInterval = 1f;

        /// <summary>
        /// Hash of both lists as last sent; Tick sends only when Signature returns something else.
        /// With no save loaded, Signature returns 0, the same as after Reset, so nothing is sent.
        /// </summary>
        private static int lastSignature;
        /// <summary>
        /// Unscaled time at which Tick may check next; HostChange sets it to zero so the check runs
        /// on the very next Tick.
        /// </summary>
        private static float nextList;
        /// <summary>
        /// True only while HostChange is calling the game's method; BeforeChange then lets the call
        /// run instead of forwarding it.
        /// </summary>
        private static bool applying;

        /// <summary>
        /// Clearing the hash means the first check of a new session sends the lists whenever they
        /// hash to anything but 0.
        /// </summary>
        public static void Reset()
        {
            lastSignature = 0;
            nextList = 0f;
            applying = false;
        }

        /// <summary>
        /// Null when no game or save is loaded; every user of it checks for null first.
        /// </summary>
        private static MilitaryBaseData Base => MainGame.Instance?.GameSave?.militaryBaseData;

        /// <summary>A client change goes to the host; returns false to skip the local method.</summary>
        public static bool BeforeChange(byte kind, WgoData building)
        {
            // Returns true, so the game's method runs locally, unless this is a client in the
            // world with the host-runs-world setting on, WorldSync.ClientBuilding true, a building
            // with a unique id, and no host replay under way.
            if (applying || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value || !WorldSync.ClientBuilding || building?.UniqueId == null) return true;
            // Pending new objects are flushed first, so they go out on the sequenced channel ahead
            // of this change.
            WorldSync.FlushNewObjects();

            using var buffer = CoopMessages.NewWriter();
            // A using variable is read-only and can't be passed by ref, so the writer is copied
            // into a local that can be.
            var writer = buffer;
            writer.WriteValueSafe(Msg.MilitaryChange);
            writer.WriteValueSafe(kind);
            CoopMessages.WriteString(ref writer, building.UniqueId.Id);
            CoopMessages.SendToHost(CoopMessages.Channel, writer, NetworkDelivery.ReliableSequenced);

            CoopLog.Info($"Military base change {kind} for {building.id}: sent to the host.");
            // Returning false skips the game's method; the client's lists change only when the
            // host's lists come back.
            return false;
        }

        /// <summary>
        /// Handles two ops: a change request, acted on only by the host, and the full lists,
        /// applied only by a client in the world.
        /// </summary>
        public static void OnMessage(ulong sender, byte op, ref FastBufferReader reader)
        {
            if (op == Msg.MilitaryChange)
            {
                reader.ReadValueSafe(out byte kind);
                var uid = CoopMessages.ReadString(ref reader);
                if (CoopSession.Role == CoopRole.Host) HostChange(sender, kind, uid);
                return;
            }

            // Both arrays are read before the role check, so the message is read to its end
            // whatever the role.
            var baseBytes = CoopMessages.ReadBytes(ref reader);
            var fightBytes = CoopMessages.ReadBytes(ref reader);

            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || Base == null) return;
            try
            {
                // A null result becomes an empty list, so later Count calls and hashing never meet
                // null.
                Base.baseBuildings = SafeOdin.Deserialize<List<SGuid>>(baseBytes) ?? new List<SGuid>();
                Base.fightBuildings = SafeOdin.Deserialize<List<MilitaryBaseData.MilitaryBaseFightBuilding>>(fightBytes) ?? new List<MilitaryBaseData.MilitaryBaseFightBuilding>();
                CoopLog.Debug($"Military base lists from the host: {Base.baseBuildings.Count} at the base, {Base.fightBuildings.Count} on the battlefield.");
            }
            catch (Exception ex) { CoopLog.Warn("Applying the host's military base lists failed: " + ex.Message); }
        }

        private static void HostChange(ulong sender, byte kind, string uid)
        {
            var name = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
            // The client sent the unique id as text; it is parsed back and looked up in the host's
            // world.
            var building = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
            var data = Base;
            // Nothing is changed and no list is sent, so the client keeps its lists as they were.
            if (building == null || data == null) { CoopLog.Warn($"{name}'s military base change {kind}: {uid} isn't in the host's world."); return; }

            applying = true;
            try
            {
                switch (kind)
                {
                    case AddBase: data.AddBaseBuilding(building); break;
                    case RemoveBase: data.RemoveBaseBuilding(building); break;
                    case AddFight:
                        data.AddFightBuilding(building);
                        // During a fight already under way, the combatant is registered here.
                        var game = LazySingleton<FightingGameController>.Instance;
                        var view = GameScene.GetWgoViewGlobal(building.UniqueId);
                        if (game != null && view != null && game.CurrentFightState != FightState.NONE)
                        {
                            // Whether the building fights depends on its type id being in the
                            // balance's fighter cache, not on its unique id.
                            view.IsActiveCombatant = GameBalance.Me.fighterWgoIdsCache.Contains(building.id);
                            if (view.IsActiveCombatant) game.RegisterCombatantTarget(view, false);
                        }
                        break;
                    case RemoveFight: data.RemoveFightBuilding(building); break;
                }
                CoopLog.Info($"{name}'s military base change {kind} for {building.id} made here.");
            }
            catch (Exception ex) { CoopLog.Error($"{name}'s military base change {kind} for {building.id} failed", ex); }
            finally { applying = false; }
            // Set even when the change threw; Tick still sends only if the hash actually moved.
            nextList = 0f; // send the result onward now
        }

        /// <summary>Ready clients get the lists as they are, now and after every change.</summary>
        public static void OnClientReady(ulong clientId)
        {
            SendLists(clientId);
        }

        public static void Tick()
        {
            // Only the host sends, only while some client is ready, and at most once per interval.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || Time.unscaledTime < nextList) return;
            nextList = Time.unscaledTime + ListInterval;

            var signature = Signature();
            // A null target means every ready client.
            if (signature != lastSignature) { lastSignature = signature; SendLists(null); }
        }

        /// <summary>
        /// Order-sensitive hash over both lists. Empty lists give 17*31+7 = 534. The 7 between the
        /// lists makes base [a] with an empty fight list, (17*31+h)*31+7, hash differently from an
        /// empty base list with fight [a], (17*31+7)*31+h.
        /// </summary>
        private static int Signature()
        {
            var data = Base;
            if (data == null) return 0;
            unchecked
            {
                int hash = 17;
                foreach (var guid in data.baseBuildings ?? new List<SGuid>()) hash = hash * 31 + (guid?.Id?.GetHashCode() ?? 0);
                hash = hash * 31 + 7;
                foreach (var fight in data.fightBuildings ?? new List<MilitaryBaseData.MilitaryBaseFightBuilding>()) hash = hash * 31 + (fight?.uniqueId?.Id?.GetHashCode() ?? 0);
                return hash;
            }
        }

        private static void SendLists(ulong? onlyTo)
        {
            var data = Base;
            if (data == null) return;
            byte[] baseBytes, fightBytes;
            try
            {
                // Odin binary format, the same format the client's SafeOdin reads; null lists go
                // out as empty ones.
                baseBytes = SerializationUtility.SerializeValue(data.baseBuildings ?? new List<SGuid>(), DataFormat.Binary);
                fightBytes = SerializationUtility.SerializeValue(data.fightBuildings ?? new List<MilitaryBaseData.MilitaryBaseFightBuilding>(), DataFormat.Binary);
            }
            catch (Exception ex) { CoopLog.Warn("Packing the military base lists failed: " + ex.Message); return; }

            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            writer.WriteValueSafe(Msg.MilitaryList);
            CoopMessages.WriteBytes(ref writer, baseBytes);
            CoopMessages.WriteBytes(ref writer, fightBytes);
            // With a target only that client gets the lists; otherwise all ready clients do.
            if (onlyTo is ulong to) CoopMessages.SendTo(CoopMessages.Channel, to, writer, NetworkDelivery.ReliableSequenced);
            else CoopMessages.SendToReadyClients(CoopMessages.Channel, writer, NetworkDelivery.ReliableSequenced);
        }

        public static string Describe()
        {
            var b = Base;
            return b == null ? "none" : $"base={b.baseBuildings?.Count ?? 0} fight={b.fightBuildings?.Count ?? 0}";
        }
    }

    /// <summary>Op bytes of the World messages MilitarySync sends; WorldSync.OnWorld routes them back to it.</summary>
    internal static class Msg
    {
        /// <summary>
        /// Aliases of WorldSync's op bytes, so the ops that OnMessage compares against are the ones
        /// WorldSync routes here.
        /// </summary>
        public const byte MilitaryChange = WorldSync.OpMilitary, MilitaryList = WorldSync.OpMilitaryLists;
    }

    // ----- the military base's changes, caught at the methods that make them -----

    [HarmonyPatch(typeof(MilitaryBaseData), nameof(MilitaryBaseData.AddBaseBuilding))]
    internal static class PartnerBaseBuildingAdded { private static bool Prefix(WgoData building) => MilitarySync.BeforeChange(1, building); }

    /// <summary>
    /// Each prefix passes its kind as a literal matching MilitarySync's constants; a false return
    /// stops the game's method on the client.
    /// </summary>
    [HarmonyPatch(typeof(MilitaryBaseData), nameof(MilitaryBaseData.RemoveBaseBuilding))]
    internal static class PartnerBaseBuildingRemoved { private static bool Prefix(WgoData building) => MilitarySync.BeforeChange(2, building); }

    [HarmonyPatch(typeof(MilitaryBaseData), nameof(MilitaryBaseData.AddFightBuilding))]
    internal static class PartnerFightBuildingAdded { private static bool Prefix(WgoData building) => MilitarySync.BeforeChange(3, building); }

    [HarmonyPatch(typeof(MilitaryBaseData), nameof(MilitaryBaseData.RemoveFightBuilding))]
    internal static class PartnerFightBuildingRemoved { private static bool Prefix(WgoData building) => MilitarySync.BeforeChange(4, building); }
}
