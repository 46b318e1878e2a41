/*
 * Mirrors conveyor belts and river dumps between a co-op host and its clients over the single
 * "GK2Coop.Conveyors" message channel, whose messages all start with an operation byte that
 * OnConveyors dispatches on. On the host, a postfix on the animation orchestrator's
 * SetState("Out") calls OnHostStep, which sends the moving items and changed inventories of belts
 * in scenes with partners; a client writes that state in and replays the step itself. River dumps
 * travel from a client to the host, which relays them to the other clients, and each side replays
 * BeginDump with ApplyingRemote set so the mirror patches stay quiet. Link, slot and removal
 * patches hand off to ConveyorLinks, and every patch catches and logs its own exceptions instead
 * of throwing into the game's method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GK2Coop
{
    /// <summary>
    /// After MakeConnections, the newly built piece is handed to ConveyorLinks.OnLinked; a failure
    /// is only logged at debug level.
    /// </summary>
    [HarmonyPatch(typeof(ConveyorBuildPointer), "MakeConnections")]
    internal static class PartnerPiecesLinkedOnHost
    {
        private static void Postfix(Wgo builtWgo)
        {
            try { ConveyorLinks.OnLinked(builtWgo); }
            catch (Exception e) { CoopLog.Debug("Noting a conveyor piece we placed failed: " + e.Message); }
        }
    }

    /// <summary>
    /// Same hand-off for pieces linked outside the build system, so pieces linked either way reach
    /// OnLinked.
    /// </summary>
    [HarmonyPatch(typeof(ConveyorBuildPointer), "TryMakeConnectionsOutsideBuildSystem")]
    internal static class PartnerScriptPiecesLinkedOnHost
    {
        private static void Postfix(Wgo builtWgo)
        {
            try { ConveyorLinks.OnLinked(builtWgo); }
            catch (Exception e) { CoopLog.Debug("Noting a conveyor piece we linked failed: " + e.Message); }
        }
    }

    // A slot item chosen on a conveyor chest is sent on.
    [HarmonyPatch(typeof(ConveyorChestSlotData), "SetItemSlotId")]
    internal static class ConveyorSlotChosen
    {
        private static void Postfix(ConveyorChestSlotData __instance)
        {
            // Running as a postfix means OnSlotChosen sees the slot id after it has been set.
            try { ConveyorLinks.OnSlotChosen(__instance); }
            catch (Exception e) { CoopLog.Debug("Sending a conveyor chest's slot choice failed: " + e.Message); }
        }
    }

    // When a conveyor piece's data is removed, its links are cleaned up afterwards.
    [HarmonyPatch(typeof(GameSceneData), "RemoveWgoData")]
    internal static class ConveyorPieceGone
    {
        /// <summary>
        /// Runs before the data is removed, while its view can still be inspected; the string from
        /// DescribeCleanUp reaches the postfix through Harmony's __state, and null means nothing to
        /// clean up.
        /// </summary>
        private static void Prefix(WgoData wgoData, out string __state)
        {
            // The out parameter has to be assigned before the try, so a throwing DescribeCleanUp
            // leaves null and the postfix does nothing.
            __state = null;
            try { __state = ConveyorLinks.DescribeCleanUp(wgoData); }
            catch (Exception e) { CoopLog.Debug("Checking a conveyor piece's view failed: " + e.Message); }
        }

        private static void Postfix(WgoData wgoData, string __state)
        {
            if (__state == null) return;
            try
            {
                // A failed cast or clean-up here is caught and logged as an error rather than
                // breaking the removal.
                ConveyorLinks.CleanUp((ConveyorWgoData)wgoData, __state);
            }
            catch (Exception e) { CoopLog.Error("Cleaning up " + wgoData.id + " after it went failed", e); }
        }
    }

    // A left-over output belt can be taken away even where the game would otherwise refuse.
    [HarmonyPatch(typeof(Wgo), "IsBuildRemovable")]
    internal static class LeftOverOutputBeltRemovable
    {
        private static void Postfix(Wgo __instance, ref bool __result)
        {
            // Only a refusal is reconsidered; a result that is already true is left alone, and a
            // failed check keeps the refusal.
            if (__result) return;
            try
            {
                if (ConveyorLinks.Orphaned(__instance.Data)) __result = true;
            }
            catch (Exception e) { CoopLog.Debug("Checking a left-over output belt failed: " + e.Message); }
        }
    }

    // The programmed pieces' logic runs on the host and is forwarded to the partner, which plays
    // the step as though its own clock had ticked.
    internal static class ConveyorSync
    {
        /// <summary>
        /// Field behind ConveyorSystem's OnUpdated event, read in ApplyStep so the event can be
        /// raised from here; if it isn't found this is null and the null-conditional calls skip the
        /// invoke.
        /// </summary>
        private static readonly FieldInfo UpdatedEventField =
            AccessTools.Field(typeof(ConveyorSystem), "OnUpdated");

        /// <summary>
        /// These share the first byte of every message with ConveyorLinks' operation codes, so
        /// OnConveyors needs all of them to stay distinct.
        /// </summary>
        private const byte OpStep = 1;
        private const byte OpDump = 2;

        // Set while a step or dump from the other side is being played here. The replay re-enters
        // the same patch points, so the mirror has to stay off while it happens.
        public static bool ApplyingRemote;
        /// <summary>
        /// Counters shown by Describe: StepsSent grows on the host, StepsApplied on a client, and
        /// Dumps on both sides, counting dumps replayed from elsewhere.
        /// </summary>
        public static int StepsSent;
        public static int StepsApplied;
        public static int Dumps;

        /// <summary>
        /// Clears the re-entry flag and sets every counter back to zero.
        /// </summary>
        public static void Reset()
        {
            ApplyingRemote = false;
            StepsSent = 0;
            StepsApplied = 0;
            Dumps = 0;
        }

        // Nothing needs to be polled any more; the logic and the steps are both driven from
        // Harmony patches that fire during the host's own frames.
        public static void Tick() { }
        /// <summary>
        /// No per-client catch-up is sent when a client becomes ready.
        /// </summary>
        public static void OnClientReady(ulong clientId) { }

        /// <summary>
        /// True only when the data is conveyor data whose component is one of the four belt-like
        /// types; null or other data gives false.
        /// </summary>
        public static bool IsBelt(WgoData data)
        {
            var programmed = (data as ConveyorWgoData)?.ConveyorComponent;
            return programmed is ConveyorCellComponent
                || programmed is ConveyorCellUndergroundComponent
                || programmed is ConveyorCellStationComponent
                || programmed is ConveyorSplitterComponent;
        }

        /// <summary>
        /// Plain copy of a belt's moving item for the wire; the default value, with Has false,
        /// stands for an empty slot.
        /// </summary>
        private struct Moving { public bool Has; public int Direction; public string ItemId; public bool IsCommon; }

        /// <summary>
        /// A null item maps to the default value, and a null item id becomes "" so the string
        /// writer always gets a value.
        /// </summary>
        private static Moving Read(ConveyorMovableItemData item)
        {
            return item == null ? default(Moving) : new Moving
            {
                Has = true,
                Direction = (int)item.direction,
                ItemId = item.itemId ?? "",
                IsCommon = item.isCommon
            };
        }

        // Called by the host after each conveyor step; the belts in partners' scenes go out in
        // messages of up to 60, and the last message of a step says that the step can be played.
        public static void OnHostStep()
        {
            // Steps go out only from a host that is in game, has ready clients and has the
            // HostRunsWorld setting on.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !CoopSession.IsInGame ||
                !Plugin.HostRunsWorld.Value) return;

            var components = MainGame.Instance.GameSave?.conveyorSystemData?.conveyorComponents;
            if (components == null || components.Count == 0) return;

            // Components without world data or a unique id are skipped, as are belts in scenes
            // where no partner is.
            var scenes = NpcSync.ScenesWithPartners();
            var belts = components
                .Where(c => c?.WgoData?.UniqueId != null && scenes.Contains(c.WgoData.WorldId)).ToList();
            if (belts.Count == 0) return;

            // With 130 belts the offsets are 0, 60 and 120, giving batches of 60, 60 and 10; only
            // the last has applies = 1 because 120 + 60 >= 130, while exactly 60 belts give a
            // single message with applies = 1.
            const int beltsPerMessage = 60;
            for (var offset = 0; offset < belts.Count; offset += beltsPerMessage)
            {
                var batch = belts.Skip(offset).Take(beltsPerMessage).ToList();
                using (var writer = CoopMessages.NewWriter())
                {
                    // The using variable is read-only, so a copy is made to pass it by ref to the
                    // write helpers.
                    var w = writer;
                    byte operation = OpStep; w.WriteValueSafe(ref operation);

                    byte applies = offset + beltsPerMessage >= belts.Count ? (byte)1 : (byte)0;
                    w.WriteValueSafe(ref applies);
                    var count = batch.Count; w.WriteValueSafe(ref count);
                    foreach (var component in batch)
                    {
                        var belt = component.WgoData;
                        // The per-belt record is id, incoming item, outgoing item, inventory flag
                        // and optional bytes, and ApplyStep reads it back in exactly that order.
                        CoopMessages.WriteString(ref w, belt.UniqueId.Id);
                        WriteMoving(ref w, Read(component.InItem));
                        WriteMoving(ref w, Read(component.OutItem));
                        // What it holds, when that has changed since the last step
                        byte[] inventory = null;
                        var snapshot = ContainerSync.TakeChangedInventory(belt);
                        // With no snapshot, or when serializing fails, the flag is sent as 0 and
                        // the belt's moving items still go out.
                        if (snapshot != null)
                        {
                            try { inventory = SerializationUtility.SerializeValue(snapshot, DataFormat.Binary); }
                            catch (Exception e) { CoopLog.Warn("Couldn't send what " + belt.id + " holds: " + e.Message); }
                        }
                        byte has = inventory != null ? (byte)1 : (byte)0; w.WriteValueSafe(ref has);
                        if (inventory != null) CoopMessages.WriteBytes(ref w, inventory);
                    }
                    // Sequenced reliable delivery keeps the batches in order, so the message that
                    // applies the step arrives after the belts before it.
                    CoopMessages.SendToReadyClients("GK2Coop.Conveyors", w,
                        Unity.Netcode.NetworkDelivery.ReliableSequenced);
                }
            }
            // Counted once per step, however many messages it took.
            StepsSent++;
        }

        /// <summary>
        /// A presence byte, then, only when present, the direction as an int, the item id and a
        /// common byte.
        /// </summary>
        private static void WriteMoving(ref Unity.Netcode.FastBufferWriter w, Moving moving)
        {
            byte present = moving.Has ? (byte)1 : (byte)0; w.WriteValueSafe(ref present);
            if (!moving.Has) return;
            var direction = moving.Direction; w.WriteValueSafe(ref direction);
            CoopMessages.WriteString(ref w, moving.ItemId);
            byte common = moving.IsCommon ? (byte)1 : (byte)0; w.WriteValueSafe(ref common);
        }

        /// <summary>
        /// Reverse of WriteMoving; an absent item comes back as null, which ApplyStep assigns and
        /// so clears that slot.
        /// </summary>
        private static ConveyorMovableItemData ReadMoving(ref Unity.Netcode.FastBufferReader reader)
        {
            byte present;
            reader.ReadValueSafe(out present);
            if (present == 0) return null;
            int direction;
            reader.ReadValueSafe(out direction);
            var itemId = CoopMessages.ReadString(ref reader);
            byte common;
            reader.ReadValueSafe(out common);
            return new ConveyorMovableItemData(itemId, (Direction)direction, common != 0);
        }

        // Pending-item changes are stored outright; the step only runs when the message ends a beat,
        // after every belt's new state is in place.
        private static void ApplyStep(ref Unity.Netcode.FastBufferReader reader)
        {
            byte applies;
            reader.ReadValueSafe(out applies);
            int count;
            reader.ReadValueSafe(out count);
            for (var i = 0; i < count; i++)
            {
                var uid = CoopMessages.ReadString(ref reader);
                var incoming = ReadMoving(ref reader);
                var outgoing = ReadMoving(ref reader);
                byte hasInventory;
                reader.ReadValueSafe(out hasInventory);
                var inventory = hasInventory != 0 ? CoopMessages.ReadBytes(ref reader) : null;

                // Belts unknown here are skipped, but their fields have already been read so the
                // rest of the message stays aligned.
                var wgoData = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) as ConveyorWgoData;
                var component = wgoData?.ConveyorComponent;
                if (component == null) continue;
                component.InItem = incoming;
                component.OutItem = outgoing;
                if (inventory != null)
                {
                    try { ContainerSync.ApplyInventory(wgoData, SafeOdin.Deserialize<List<Item>>(inventory)); }
                    catch (Exception e) { CoopLog.Warn("Couldn't apply what " + wgoData.id + " holds: " + e.Message); }
                }
            }
            // Earlier batches of a step stop here; only the last one plays it.
            if (applies == 0) return;

            // The replay calls SetState("Out"), so the flag keeps MirrorConveyorStep from sending
            // the step back; finally clears it even on error.
            ApplyingRemote = true;
            try
            {
                var system = MainGame.Instance.conveyorSystem;
                (UpdatedEventField?.GetValue(system) as Action)?.Invoke();
                var orchestrator = LazySingleton<ConveyorSystemAnimationOrchestrator>.Instance;
                // Setting the orchestrator to "Out" plays the step's animation as the local clock
                // would have.
                orchestrator.SetState("Out");
                var sound = LazySingleton<ConveyorSoundSystem>.Instance;
                // Pausing and then playing restarts the belt sounds for the new step.
                sound.PauseSounds();
                sound.PlaySounds();
                StepsApplied++;
            }
            catch (Exception e) { CoopLog.Error("Playing the conveyor step failed", e); }
            finally { ApplyingRemote = false; }
        }

        // Something was thrown into the river here; it is sent to the other side, from a client
        // to the host and from the host to every ready client.
        public static void OnLocalDump(Item item, RiverBodyReceiver receiver, Vector3 throwStartPos)
        {
            // Dumps being replayed from elsewhere are not sent again, and a receiver without a
            // unique id cannot be named on the wire.
            if (ApplyingRemote || item == null || receiver == null || receiver.Wgo?.Data?.UniqueId == null) return;
            var asHost = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients;
            var asClient = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
            if (!asHost && !asClient) return;
            // With no exception passed, the host sends to every ready client.
            SendDump(item, receiver.Wgo.Data.UniqueId.Id, throwStartPos, null);
            CoopLog.Info("Dumped " + item.id + " in the river at " + receiver.Wgo.Data.id + "; mirrored.");
        }

        /// <summary>
        /// If the item can't be serialized it is logged and nothing is sent; the host uses
        /// fragmented delivery, which allows payloads larger than one packet.
        /// </summary>
        private static void SendDump(Item item, string receiverUid, Vector3 throwStartPos, ulong? except)
        {
            byte[] serialized;
            try { serialized = SerializationUtility.SerializeValue(item, DataFormat.Binary); }
            catch (Exception e) { CoopLog.Error("Serializing the dumped " + item.id + " failed", e); return; }

            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                byte operation = OpDump; w.WriteValueSafe(ref operation);
                CoopMessages.WriteString(ref w, receiverUid);
                CoopMessages.WriteVector3(ref w, throwStartPos);
                CoopMessages.WriteBytes(ref w, serialized);
                if (CoopSession.Role == CoopRole.Host)
                    CoopMessages.SendToReadyClients("GK2Coop.Conveyors", w,
                        Unity.Netcode.NetworkDelivery.ReliableFragmentedSequenced, except);
                else
                    CoopMessages.SendToHost("GK2Coop.Conveyors", w,
                        Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        private static void ApplyDump(ulong sender, ref Unity.Netcode.FastBufferReader reader)
        {
            var receiverUid = CoopMessages.ReadString(ref reader);
            var throwStartPos = CoopMessages.ReadVector3(ref reader);
            var item = SafeOdin.Deserialize<Item>(CoopMessages.ReadBytes(ref reader));
            // A null item ends the call before anything is relayed or played.
            if (item == null) return;

            // Only the host subtracts 1 from the "cur_bodies_count" resource and relays the dump
            // to every ready client except the one who sent it.
            if (CoopSession.Role == CoopRole.Host)
            {
                MainGame.PlayerData.SubRes("cur_bodies_count", 1f);
                SendDump(item, receiverUid, throwStartPos, sender);
                CoopLog.Info((PlayerSync.Get(sender)?.Label ?? sender.ToString()) + " dumped " + item.id +
                             " in the river.");
            }

            var wgo = GameScene.GetWgoViewGlobal(SGuid.Parse(receiverUid));
            var receiver = wgo != null ? wgo.RiverBodyReceiver : null;
            // If the receiver isn't loaded here the drop isn't played, although the host has
            // already relayed it.
            if (receiver == null) return;
            // The flag stops the BeginDump postfix from treating this replay as a new local dump.
            ApplyingRemote = true;
            try
            {
                MainGame.Instance.riverDropSystem.BeginDump(item, receiver, throwStartPos);
                Dumps++;
            }
            finally { ApplyingRemote = false; }
        }

        public static void OnConveyors(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            byte operation;
            reader.ReadValueSafe(out operation);
            // The operation byte is read first; a client not yet in the world then ignores every
            // message.
            if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld) return;

            // Steps and host links are applied only on clients, the other operations on either
            // side, and unknown codes are ignored.
            if (operation == OpStep && CoopSession.Role == CoopRole.Client)
                ApplyStep(ref reader);
            else if (operation == OpDump)
                ApplyDump(sender, ref reader);
            else if (operation == ConveyorLinks.OpLinks)
                ConveyorLinks.OnLinks(sender, ref reader);
            else if (operation == ConveyorLinks.OpHostLinks && CoopSession.Role == CoopRole.Client)
                ConveyorLinks.OnHostLinks(ref reader);
            else if (operation == ConveyorLinks.OpLinkHere)
                ConveyorLinks.OnLinkHere(ref reader);
            else if (operation == ConveyorLinks.OpSlot)
                ConveyorLinks.OnSlot(sender, ref reader);
        }

        /// <summary>
        /// One-line status: the host reports steps sent and a client steps applied, both with the
        /// dump count.
        /// </summary>
        public static string Describe()
        {
            return CoopSession.Role == CoopRole.Host
                ? $"steps sent={StepsSent} dumps={Dumps}"
                : $"steps applied={StepsApplied} dumps={Dumps}";
        }
    }

    // Each "Out" step on the host is sent on to the partners.
    [HarmonyPatch(typeof(ConveyorSystemAnimationOrchestrator), "SetState")]
    internal static class MirrorConveyorStep
    {
        private static void Postfix(string name)
        {
            // Other states are ignored, as is the "Out" raised while a remote step is being
            // replayed.
            if (name != "Out" || ConveyorSync.ApplyingRemote) return;
            try { ConveyorSync.OnHostStep(); }
            catch (Exception e) { CoopLog.Error("Sending the conveyor step failed", e); }
        }
    }

    // The drop itself happens where it is first aimed; whoever threw it this time sends it on.
    [HarmonyPatch(typeof(RiverDropSystem), "BeginDump")]
    internal static class MirrorRiverDump
    {
        private static void Postfix(bool __result, Item item, RiverBodyReceiver receiver, Vector3 throwStartPos)
        {
            // Only dumps the game accepted are mirrored.
            if (!__result) return;
            try { ConveyorSync.OnLocalDump(item, receiver, throwStartPos); }
            catch (Exception e) { CoopLog.Error("Mirroring the river dump failed", e); }
        }
    }
}
