/*
 * Keeps craft stations shared in a host-run co-op world. Only the host's craft components really
 * run; clients turn their button presses into small messages on one crafts channel. On a client,
 * hooks check that the player stands at the station and that no partner holds it. They take the
 * materials from this player's own containers and send the op with the paid units, while count
 * changes and manual work ticks are batched and flushed from Tick. The host's OnCrafts checks
 * distance, build rights and the holder, replays the op with ApplyingRemote set, and files paid
 * units in pools keyed by station and craft that later starts draw from and refunds return. Every
 * quarter second the host hashes the stations in partners' scenes and sends full states or small
 * progress packets, which clients write straight into the components' private fields before
 * raising their events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// All state is static, so one process uses the host half (holders, prepaid pools, sent hashes)
    /// or the client half (heldBy, applied hashes, pending batches) depending on CoopSession.Role.
    /// Reset empties all of it except the prepaid pools.
    /// </summary>
    internal static class CraftSync
    {
        // Craft stations are shared: the host runs the machines and the clients send their button presses. The station
        // itself is one object, addressed by its uid.
        private const byte OpQueue = 1, OpRemove = 2, OpCancel = 3, OpClear = 4, OpWork = 5, OpMove = 6, OpContinue = 7, OpDestroyCraft = 8, OpRemoveDestroyCraft = 9;
        /// <summary>
        /// Each side reads the first byte of a crafts message and switches on it. On a client it is
        /// OpState, OpRefund and the other host ops; on the host it is OpClaim, OpInstant,
        /// OpCremated, OpStartPaid, OpCount and the ops listed above.
        /// </summary>
        private const byte OpState = 20, OpRefund = 21, OpRefused = 22, OpClaim = 10, OpInstant = 12, OpCremated = 13, OpStartPaid = 14, OpCount = 15;
        /// <summary>
        /// Public so a collect press can go out through ClientSimple with this op. The host only
        /// collects when the station's status is Finished, and it credits the sender for what
        /// drops.
        /// </summary>
        public const byte OpFinishAuto = 11;
        // A count change that toggles endless crafting instead of adding to the count.
        public const int InfiniteToggle = int.MinValue;
        // Finished items the host made for a client go to their bag, not to its own.
        private const byte OpOutput = 23;
        // Tech points the host banked for a crafter: they fly to them, as everywhere else in the game.
        private const byte OpTechPoints = 24;
        // Who's using each station now, and how long that still holds.
        private const byte OpHolders = 25;
        /// <summary>
        /// A progress packet is applied on a client only while its last full state carries the same
        /// signature. It goes out unreliably, because a lost one is simply replaced by the next.
        /// </summary>
        private const byte OpProgress = 26;
        // Finish the running craft where it stands.
        private const byte OpFinishNow = 27, OpFinishNowPrepared = 28;
        /// <summary>
        /// The host sends this to one client only when that client's permission differs from the
        /// last value told to it.
        /// </summary>
        private const byte OpMayTake = 29;
        /// <summary>
        /// The host scans stations at most this often. A client's window claim also resends a
        /// station's claim no sooner than this.
        /// </summary>
        private const float StateInterval = 0.25f;
        // A full state packet every so often; in between, a small one with just the numbers that move every tick.
        private const float FullRefreshSeconds = 5f;
        // After anyone presses anything on a station, that player holds it for this long.
        private const float HoldSeconds = 1f;

        // A window left open keeps its station while the player looks, not only while they act.
        private const float KeepAliveSeconds = 0.3f, MakerSeconds = 6f;
        // A craft queued ahead that the host didn't answer for is taken out again after this long.
        private const float AheadSeconds = 4f;
        /// <summary>
        /// Earliest time the next batch of count changes may go out; FlushCounts moves it 0.2
        /// seconds ahead each time it sends.
        /// </summary>
        private static float nextCountFlush;
        /// <summary>
        /// A finish-now press is forwarded only within this many seconds of this client's own start
        /// at the same station. After that it is swallowed.
        /// </summary>
        private const float FinishNowSeconds = 2f;
        /// <summary>
        /// Earliest time the host's next station scan may run.
        /// </summary>
        private static float nextState;
        // Set while a cancel runs, so the items the game would drop go back to the right player instead.
        private static ulong? refundTarget;
        /// <summary>
        /// While true, TryRefundInsteadOfDrop catches the game's drops. A null refundTarget then
        /// means the host's own bag.
        /// </summary>
        private static bool refundActive;

        // Set while a partner's talk is replayed, so forwarding doesn't fire back at them.
        public static bool ApplyingRemote;
        /// <summary>
        /// Message counters read only by Describe. Sent counts messages this side sent, and Applied
        /// counts host states or ops that took effect here.
        /// </summary>
        public static int Sent, Applied;

        /// <summary>
        /// Forces SendHolders to send even when the list is empty. This is how a client learns that
        /// a hold has ended.
        /// </summary>
        private static bool holdersChanged;
        /// <summary>
        /// Setting this to zero makes the next Tick send holders at once instead of waiting out the
        /// 0.4 second gap.
        /// </summary>
        private static float nextHolders;
        /// <summary>
        /// Size of the last holders broadcast. Once an empty list has gone out, further empty lists
        /// are not repeated.
        /// </summary>
        private static int lastHoldersSent;
        /// <summary>
        /// The station whose craft window this player opened. StationInUse drops it as soon as no
        /// craft window is shown.
        /// </summary>
        private static WgoData windowStation;
        /// <summary>
        /// Earliest time of the next window claim, stepped by KeepAliveSeconds.
        /// </summary>
        private static float nextWindowClaim;
        /// <summary>
        /// Throttles the "is using this station" thought to one every 2.5 seconds. A refusal from
        /// the host also pushes it forward.
        /// </summary>
        private static float nextBusyToast;
        /// <summary>
        /// Nesting depth of BeginFinish/HostInstant against EndFinish. Only the outermost pair sets
        /// up and delivers the made items.
        /// </summary>
        private static int finishDepth;
        /// <summary>
        /// The station whose outputs TakeMade captures right now. While it is null, nothing is
        /// captured.
        /// </summary>
        private static WgoData finishing;
        /// <summary>
        /// The player who receives the captured items; 0 means the host itself.
        /// </summary>
        private static ulong finishingFor;
        /// <summary>
        /// Whether the outermost finish pushed a credit entry, so EndFinish pops exactly the one it
        /// pushed.
        /// </summary>
        private static bool finishCredit;
        /// <summary>
        /// Distance in world units. PlayerNear compares squared distances, so 8 here means within
        /// 64 squared.
        /// </summary>
        private const float NearStation = 8f;
        /// <summary>
        /// Earliest time the next batch of manual work ticks may go out; FlushWork moves it 0.1
        /// seconds ahead each time it sends.
        /// </summary>
        private static float nextWorkFlush;
        // Key of the resource that carries partners' prepaid materials through a save.
        private const string PrepaidMarker = "gk2coop_prepaid|";
        /// <summary>
        /// Player id given to the extra save entry that carries the prepaid bundle.
        /// TakePrepaidFromSave finds the entry by its marker, not by this id.
        /// </summary>
        private const int PrepaidEntryId = 999;
        /// <summary>
        /// The GameSave that DropStuckBigItems last ran for. Comparing by reference makes the check
        /// run once per loaded game.
        /// </summary>
        private static GameSave stuckCheckedFor;
        /// <summary>
        /// Set to 1 in a craft element's custom resources when a partner queued it on the host.
        /// IsPartnerCraft reads it back.
        /// </summary>
        public const string PartnerCraftMark = "gk2coop_partner_craft";

        /// <summary>
        /// Writes the body of a client-to-host message into the writer that Send opens and then
        /// sends.
        /// </summary>
        private delegate void WriteBody(FastBufferWriter writer);

        /// <summary>
        /// These read and write private fields of the game's types by name. ApplyState,
        /// ReceiveProgress and the signatures work entirely through them rather than through the
        /// game's own methods.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, ToolComponent> ToolComponentField = AccessTools.FieldRefAccess<PlayerController, ToolComponent>("toolComponent");
        /// <summary>
        /// The component's queue list. ApplyState replaces the list object itself with the host's
        /// copy, so a reference to the old list held elsewhere stops tracking the station.
        /// </summary>
        private static readonly AccessTools.FieldRef<CraftComponent, List<CraftElementBase>> QueueField = AccessTools.FieldRefAccess<CraftComponent, List<CraftElementBase>>("craftElementsQueue");
        private static readonly AccessTools.FieldRef<CraftComponent, int> CurIdxField = AccessTools.FieldRefAccess<CraftComponent, int>("curCraftQueueIdx");
        private static readonly AccessTools.FieldRef<CraftComponent, int> PrevQueueCountField = AccessTools.FieldRefAccess<CraftComponent, int>("prevQueueCount");
        private static readonly AccessTools.FieldRef<CraftComponent, float> RestartTimerField = AccessTools.FieldRefAccess<CraftComponent, float>("restartQueueTimer");
        private static readonly AccessTools.FieldRef<CraftComponent, CraftComponentStatus> StatusField = AccessTools.FieldRefAccess<CraftComponent, CraftComponentStatus>("status");
        private static readonly AccessTools.FieldRef<CraftComponent, float> TickDurationField = AccessTools.FieldRefAccess<CraftComponent, float>("autoCraftTickDuration");
        private static readonly AccessTools.FieldRef<CraftComponent, float> TickTimeField = AccessTools.FieldRefAccess<CraftComponent, float>("currentAutoCraftTickTime");
        private static readonly AccessTools.FieldRef<CraftComponent, int> ZombieTicksField = AccessTools.FieldRefAccess<CraftComponent, int>("zombieSubTicks");
        private static readonly AccessTools.FieldRef<CraftComponent, bool> PreFinishField = AccessTools.FieldRefAccess<CraftComponent, bool>("hasPreFinishUpdate");
        private static readonly AccessTools.FieldRef<CraftComponent, float> FinishHeldField = AccessTools.FieldRefAccess<CraftComponent, float>("finishHeldTimer");
        /// <summary>
        /// The object a component crafts for. StationOf casts it to WgoData.
        /// </summary>
        private static readonly AccessTools.FieldRef<CraftComponent, ICraftable> CraftableField = AccessTools.FieldRefAccess<CraftComponent, ICraftable>("craftableObject");
        /// <summary>
        /// Materials already taken into a craft. TryUsePrepaid sets it from a partner's unit, and
        /// clears and cancels hand it back as refunds.
        /// </summary>
        private static readonly AccessTools.FieldRef<CraftElementBase, List<Item>> CraftInputField = AccessTools.FieldRefAccess<CraftElementBase, List<Item>>("craftInput");
        private static readonly AccessTools.FieldRef<CraftElementBase, int> ProgressTicksField = AccessTools.FieldRefAccess<CraftElementBase, int>("currentProgressTicks");
        private static readonly AccessTools.FieldRef<CraftElementBase, int> FailedTicksField = AccessTools.FieldRefAccess<CraftElementBase, int>("failedProgressTicks");
        private static readonly AccessTools.FieldRef<CraftElementBase, int> SucceededTicksField = AccessTools.FieldRefAccess<CraftElementBase, int>("succeededProgressTicks");
        private static readonly AccessTools.FieldRef<CraftElementBase, bool> PausedField = AccessTools.FieldRefAccess<CraftElementBase, bool>("isPaused");
        private static readonly AccessTools.FieldRef<CraftElementBase, bool> RequirementsTakenField = AccessTools.FieldRefAccess<CraftElementBase, bool>("isAllRequirementsTaken");
        private static readonly AccessTools.FieldRef<CraftElementBase, CraftStatus> ElementStatusField = AccessTools.FieldRefAccess<CraftElementBase, CraftStatus>("craftStatus");
        /// <summary>
        /// Lets PutPrepaidIntoSave give the extra save entry a resource list of its own.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerData, GameRes> PlayerResField = AccessTools.FieldRefAccess<PlayerData, GameRes>("res");
        /// <summary>
        /// The zombie's running activity. MirrorZombieWork sets it on a client only to show the
        /// worker busy.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZombieWgoData, IWorkActivity> ZombieActivityField = AccessTools.FieldRefAccess<ZombieWgoData, IWorkActivity>("currentActivity");

        /// <summary>
        /// Host side: materials partners paid, as a queue of units per "stationUid|craftId". Starts
        /// take the oldest unit from the front, and refunds give back the newest from the back.
        /// </summary>
        private static readonly Dictionary<string, List<PrepaidUnit>> prepaid = new Dictionary<string, List<PrepaidUnit>>();
        /// <summary>
        /// Station uids that StartsPaid accepted. StartPaidCrafts drains them on the next host
        /// Tick.
        /// </summary>
        private static readonly HashSet<string> paidStarts = new HashSet<string>();
        /// <summary>
        /// Last full-state signature sent per station. Removing an entry makes the next scan treat
        /// the station as changed and send its state again.
        /// </summary>
        private static readonly Dictionary<string, int> sentSignatures = new Dictionary<string, int>();
        /// <summary>
        /// Last progress hash sent per station, so an unchanged one produces no packet.
        /// </summary>
        private static readonly Dictionary<string, int> sentProgress = new Dictionary<string, int>();
        /// <summary>
        /// When each station's last full state went out, for the five-second refresh.
        /// </summary>
        private static readonly Dictionary<string, float> sentFullAt = new Dictionary<string, float>();
        /// <summary>
        /// Stations that had progress packets since their last full state. Only these get the
        /// periodic full refresh.
        /// </summary>
        private static readonly HashSet<string> progressedSinceFull = new HashSet<string>();
        /// <summary>
        /// Stations asked for through SendStateSoon, sent whole on the next host Tick whatever
        /// their hash.
        /// </summary>
        private static readonly HashSet<string> sendSoon = new HashSet<string>();
        /// <summary>
        /// Client side: when a continue was last sent per station. Presses within half a second of
        /// it are dropped.
        /// </summary>
        private static readonly Dictionary<string, float> lastContinue = new Dictionary<string, float>();
        /// <summary>
        /// Client side: unstarted crafts that this player's bag and nearby containers can pay for
        /// now. ClientContinue pays one unit here for these instead of sending a plain continue.
        /// </summary>
        private static readonly HashSet<CraftElementBase> payableHere = new HashSet<CraftElementBase>();
        /// <summary>
        /// Client side: per component, the time after which crafts queued ahead are taken out
        /// again. An arriving host state clears the entry.
        /// </summary>
        private static readonly Dictionary<CraftComponent, float> queuedAhead = new Dictionary<CraftComponent, float>();
        /// <summary>
        /// The craft elements queued ahead per component, kept so DropStaleAhead removes exactly
        /// those objects.
        /// </summary>
        private static readonly Dictionary<CraftComponent, List<CraftElementBase>> aheadElements = new Dictionary<CraftComponent, List<CraftElementBase>>();
        /// <summary>
        /// Client side: count changes not yet sent, keyed by station, queue index, craft id and,
        /// for endless toggles, "|inf".
        /// </summary>
        private static readonly Dictionary<string, PendingCount> pendingCounts = new Dictionary<string, PendingCount>();
        /// <summary>
        /// Client side: the craft id and time of this client's last start per station, read by
        /// ClientFinishNow.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, float>> lastStarted = new Dictionary<string, KeyValuePair<string, float>>();
        /// <summary>
        /// Client side: signature of the last full state applied per station. Progress packets must
        /// match it.
        /// </summary>
        private static readonly Dictionary<string, int> appliedSignatures = new Dictionary<string, int>();
        /// <summary>
        /// Client side: hash of the last full-state payload applied per station. Removing an entry
        /// makes the next full state apply even if it is identical.
        /// </summary>
        private static readonly Dictionary<string, int> appliedPayloads = new Dictionary<string, int>();
        // Who's using each station on the host.
        private static readonly Dictionary<string, Holder> holders = new Dictionary<string, Holder>();
        /// <summary>
        /// Host side: when each "sender|uid" pair was last told it was refused. Refusal messages
        /// are throttled to one per 2.5 seconds per pair.
        /// </summary>
        private static readonly Dictionary<string, float> refusedAt = new Dictionary<string, float>();
        // Who's using each station on this client's screen, and until when.
        private static readonly Dictionary<string, KeyValuePair<ulong, float>> heldBy = new Dictionary<string, KeyValuePair<ulong, float>>();
        // When each station's last claim went out.
        private static readonly Dictionary<string, float> claimSentAt = new Dictionary<string, float>();
        // Whether this client may take from chests, as the host last said.
        private static bool mayTake = true;
        /// <summary>
        /// Host side: the chest permission last told to each client, so SendMayTake only sends
        /// changes.
        /// </summary>
        private static readonly Dictionary<ulong, bool> toldMayTake = new Dictionary<ulong, bool>();
        /// <summary>
        /// Items captured by TakeMade during the outermost finish; EndFinish hands them out.
        /// </summary>
        private static readonly List<Item> made = new List<Item>();
        /// <summary>
        /// Stack of players credited for work now running on the host. The top entry is the one
        /// that counts.
        /// </summary>
        private static readonly List<ulong> credit = new List<ulong>();
        /// <summary>
        /// Client side: manual work ticks summed per station until FlushWork sends them.
        /// </summary>
        private static readonly Dictionary<string, int> pendingWork = new Dictionary<string, int>();
        /// <summary>
        /// Zombies this client gave a display activity. Only these have it cleared again, so an
        /// activity the game set itself is left alone.
        /// </summary>
        private static readonly HashSet<ZombieWgoData> shownWork = new HashSet<ZombieWgoData>();

        // Forwarding only applies on a client in a host world.
        public static bool ClientForwards =>
            CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value && !ApplyingRemote && !SermonSync.LocalCraft;

        /// <summary>
        /// True while a host message is being replayed on a client. Callers use it to keep the
        /// replayed changes from being treated as this player's own.
        /// </summary>
        public static bool ClientSuppresses =>
            CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value && ApplyingRemote;
        /// <summary>
        /// True only on a host that has at least one ready client. Holder locks and broadcasts are
        /// skipped otherwise.
        /// </summary>
        private static bool HostActive => CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients;

        /// <summary>
        /// Like ClientForwards but keyed to WorldSync's replay flag, so it holds while world-level
        /// changes from the host are applied.
        /// </summary>
        public static bool ClientMirroring =>
            CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value && WorldSync.ApplyingRemote && !SermonSync.LocalCraft;

        public static void Reset()
        {
            // Clears every session collection and counter. The prepaid pools are left alone
            // because they belong to the world and are cleared only by TakePrepaidFromSave and
            // OnNewGame.
            pendingWork.Clear(); paidStarts.Clear(); sentSignatures.Clear(); sentProgress.Clear(); sentFullAt.Clear(); progressedSinceFull.Clear();
            sendSoon.Clear();
            lastContinue.Clear(); payableHere.Clear(); pendingCounts.Clear(); queuedAhead.Clear(); aheadElements.Clear(); lastStarted.Clear(); shownWork.Clear();
            appliedSignatures.Clear(); appliedPayloads.Clear(); refundTarget = null; refundActive = false; ApplyingRemote = false; Sent = 0; Applied = 0;
            holders.Clear(); holdersChanged = false; nextHolders = 0f; lastHoldersSent = 0; refusedAt.Clear(); heldBy.Clear(); claimSentAt.Clear();
            windowStation = null; mayTake = true; toldMayTake.Clear();
            finishDepth = 0; finishing = null; finishCredit = false; made.Clear(); credit.Clear();
        }

        // Called when this client finishes loading its own world.
        public static void OnClientReady()
        {
            // Forgets which states and progress were sent and which chest permissions were told.
            // Nothing is then treated as already known.
            sentSignatures.Clear(); sentProgress.Clear(); sentFullAt.Clear(); progressedSinceFull.Clear();
            toldMayTake.Clear();
        }

        /// <summary>
        /// Null when the component belongs to something that is not a WgoData, which makes every
        /// forwarding hook step aside.
        /// </summary>
        private static WgoData StationOf(CraftComponent component) => CraftableField(component) as WgoData;

        // A station action only counts from a player standing at that station.
        private static bool PlayerNear(WgoData station, float reach = NearStation)
        {
            // No player body, or no station, counts as not near. The check is a squared distance,
            // so reach 8 accepts anything up to 64 squared units away.
            var body = MainGame.PlayerController?.PhysicalBody;
            if (body == null || station == null) return false;
            var near = (body.transform.position - station.Position).sqrMagnitude <= reach * reach;
            if (!near) CoopLog.Debug("Ignored a station action on " + station.id + " that wasn't ours (we're not near it).");
            return near;
        }
        /// <summary>
        /// The prepaid pool key. HostLocalClear and the OpClear handler find a station's pools by
        /// the prefix uid + "|" and take the craft id from what follows it.
        /// </summary>
        private static string Key(string stationUid, string craftId) => stationUid + "|" + craftId;

        // A craft queued on a client where the host's machines will run it: the materials come out of this player's
        // containers here and travel with the craft to the host.
        public static bool ClientQueue(CraftComponent component, CraftElementBase element, bool top, bool start)
        {
            // Returns true to leave the craft to the local game. Every path that reaches the host,
            // or turns the press away, returns false.
            var station = StationOf(component);
            if (!ClientForwards || station?.UniqueId == null || element == null) return true;
            // A new start forgets the previous one before any check can fail, so a refused start
            // leaves no finish-now window open.
            if (start) lastStarted.Remove(station.UniqueId.Id);
            // A press from too far away, or at a station another player holds, is swallowed rather
            // than run locally.
            if (!PlayerNear(station) || !ClientMayUse(station, false)) return false;
            var units = new List<List<Item>>();
            // At a station that feeds itself, nothing's taken out front.
            var fed = FedStation(station) || (!top && !start && GetsOwnMaterials(station, element));
            // Queued is passed as true, so a player who may take from chests can add a craft with
            // only part paid, or none when it isn't starting. The host takes the rest later.
            if (!fed && !PayUpFront(station, element, units, true, top || start)) return false;
            // Pushes the containers the payment changed to the other players before the craft goes
            // out.
            ContainerSync.SendChangedEverywhere();
            byte[] elementBytes, unitBytes;
            try
            {
                elementBytes = SerializationUtility.SerializeValue(element, DataFormat.Binary);
                unitBytes = SerializationUtility.SerializeValue(units, DataFormat.Binary);
            }
            catch (Exception e) { CoopLog.Error("Packing craft " + element.CraftId + " failed", e); return true; }
            // Layout: op, station uid, top flag, start flag, element bytes, paid unit bytes. The
            // host's OpQueue case and RefundTurnedAway read it in exactly this order.
            Send(w =>
            {
                w.WriteValueSafe(OpQueue);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                w.WriteValueSafe((byte)(top ? 1 : 0));
                w.WriteValueSafe((byte)(start ? 1 : 0));
                CoopMessages.WriteBytes(ref w, elementBytes);
                CoopMessages.WriteBytes(ref w, unitBytes);
            });
            // Recorded only after sending, so ClientFinishNow can forward a finish for this craft
            // during the next two seconds.
            if (start) lastStarted[station.UniqueId.Id] = new KeyValuePair<string, float>(element.CraftId, Time.unscaledTime);
            CoopLog.Info($"Queued {element.CraftId} x{element.Count} at {station.id} on the host ({(fed ? "its zombie or belts bring the materials" : units.Count + " paid")}).");
            // Endless crafts are reported with a count of 999.
            ModCompat.CraftSentToHost(element, element.IsInfinite ? 999 : element.Count);
            // Only when ModCompat asks for it does the craft also appear in this client's queue
            // before the host answers.
            if (ModCompat.AutopsyQueuing(component)) QueueAhead(station, component, element);
            return false;
        }

        // A copy of the craft shown in this client's own queue until the host's state arrives.
        private static void QueueAhead(WgoData station, CraftComponent component, CraftElementBase element)
        {
            // Binds the copy to the station so the local window can show it like the host's
            // elements.
            element.BindCraftable(station);
            QueueField(component).Add(element);
            if (!aheadElements.TryGetValue(component, out var ahead)) aheadElements[component] = ahead = new List<CraftElementBase>();
            ahead.Add(element);
            // Gives the host four seconds to answer; DropStaleAhead takes the copy out after that.
            queuedAhead[component] = Time.unscaledTime + AheadSeconds;
            // Forces the next host state to apply even if it matches the last one, because the
            // local queue now differs from it.
            appliedPayloads.Remove(station.UniqueId.Id);
        }

        // Copies queued ahead that the host never answered for come back out again.
        private static void DropStaleAhead()
        {
            // The expired entries are copied into a list first, so they can be removed from the
            // dictionary while looping.
            foreach (var pair in queuedAhead.Where(p => Time.unscaledTime >= p.Value).ToList())
            {
                queuedAhead.Remove(pair.Key);
                if (!aheadElements.TryGetValue(pair.Key, out var ahead)) continue;
                aheadElements.Remove(pair.Key);
                // Removes by object identity, so identical crafts that came in with a host state
                // stay.
                QueueField(pair.Key).RemoveAll(e => ahead.Contains(e));
                CoopLog.Info($"The host didn't answer for {ahead.Count} craft(s) we queued ahead: taken out again.");
            }
        }

        // Stations that feed their own machines: a worker zombie's, or one on the far end of conveyor belts.
        public static bool FedStation(WgoData station) => station != null &&
            (station.Worker is ZombieWgoData || station.Definition?.conveyorType == ConveyorElementType.send);

        // Also auto crafts at a machine a zombie operates: those bring their own materials.
        private static bool GetsOwnMaterials(WgoData station, CraftElementBase element) => FedStation(station) ||
            (element.Def != null && element.Def.isAuto && AutoCrafterOrderPlacer.IsOperatedByZombie(station));

        // Finish the craft this client just started on the host, if it was started only a moment ago.
        public static bool ClientFinishNow(CraftComponent component, bool prepareOutput)
        {
            // Returns true to let the game finish locally when the station has no uid. Otherwise
            // the press is swallowed unless this client started a craft here within
            // FinishNowSeconds.
            var station = StationOf(component);
            if (station?.UniqueId == null) return true;
            if (!lastStarted.TryGetValue(station.UniqueId.Id, out var started) || Time.unscaledTime - started.Value > FinishNowSeconds) return false;
            // Used once: a second finish press for the same start isn't forwarded.
            lastStarted.Remove(station.UniqueId.Id);
            // Sends the craft id recorded at the start. The host then finishes only if that same
            // craft is the one running.
            return ClientSimple(component, prepareOutput ? OpFinishNowPrepared : OpFinishNow, 0, started.Key);
        }

        // Materials come from the station's own inventories and the chests around it; a player who may not take from
        // chests is left without the chests of the station's zone.
        private static MultiInventory PaymentFrom(WgoData station)
        {
            // The station's own craftable inventories, as the game gathers them for this station.
            var from = station.GetCraftableMultiInventory(false);
            if (!mayTake && station.WorldZoneData != null)
            {
                // Every inventory in the station's world zone, as the game collects them. Removing
                // all of them leaves the station's own inventories and anything outside the zone.
                var chests = new MultiInventory(station.WorldZoneData, null, false).inventoryList;
                from.inventoryList.RemoveAll(chests.Contains);
            }
            return from;
        }

        // Materials leave the player's containers unit by unit and travel with the queued craft, so the host doesn't go
        // looking in this player's chests later.
        private static bool PayUpFront(WgoData station, CraftElementBase element, List<List<Item>> units, bool queued = false, bool starts = false)
        {
            // Endless crafts, crafts without requirements and mixes pay nothing here and always
            // succeed. The host's OpQueue check exempts the same cases.
            if (element.IsInfinite || element.Requirements == null || element.Requirements.Count == 0 || element is CraftElementMix) return true;
            var ingredients = element.Requirements;
            // For a survey that isn't a science-fuel craft, the first requirement is not taken.
            // The check below still asks for the full list, so that item must be on hand even
            // though it stays.
            if (element is CraftElementSurvey survey && survey.Definition != null && !survey.Definition.isScienceFuelCraft)
                ingredients = element.Requirements.Skip(1).ToList();
            // A count of 0 or below is paid as one unit.
            var wanted = Math.Max(1, element.Count);
            // Each unit is paid and stored separately. The loop stops at the first unit the
            // containers can't cover, e.g. a count of 5 with materials for 3 yields 3 units. The
            // inventory set is rebuilt for every unit.
            for (var i = 0; i < wanted; i++)
            {
                var from = PaymentFrom(station);
                if (!from.HasItemsById(element.Requirements, station)) break;
                // When every requirement was skipped, an empty list still counts as a paid unit.
                units.Add(ingredients.Count > 0 ? from.RemoveItems(ingredients, station) : new List<Item>());
            }
            // A queued craft from a player who may take from chests can be short, because the host
            // can draw the rest from chests later.
            var left = queued && mayTake;
            // With nothing paid the craft is refused, unless it is only being queued (not started)
            // by a player who may take from chests.
            if (units.Count == 0 && (!left || starts))
            {
                CoopRunner.Think("Not enough materials for that.");
                return false;
            }
            // When the rest can't be taken later, the craft shrinks to what was paid, e.g. 5
            // wanted and 3 paid sends a count of 3.
            if (units.Count < wanted && !left)
            {
                element.Count = units.Count;
                CoopRunner.Feed($"Only enough materials for {units.Count}.", 5f);
            }
            return true;
        }

        // Starting a craft on a client: one unit is paid here and sent with the start.
        public static bool ClientPressStart(WgoData station, CraftComponent component)
        {
            // Returns true, leaving the press to the game, when the craft needs nothing paid.
            var element = component.CurrentCraftElement;
            if (station?.UniqueId == null || element == null || element.Requirements == null || element.Requirements.Count == 0 || element is CraftElementMix) return true;
            var placed = station.GetCraftableMultiInventory(true);
            // The station's own craft inventory is added so the start check also sees materials
            // already placed into the station.
            if (!placed.inventoryList.Contains(station.CraftInventory)) placed.Add(station.CraftInventory);
            // If the game says the craft can start from what is already placed, nothing is paid
            // here and the press goes on to the game's own handling.
            if (component.GetStartCraftStatus(element, placed) == CraftStatus.Waiting) return true;
            if (!PlayerNear(station) || !ClientMayUse(station, false)) return false;
            // The press is swallowed whether or not the payment succeeds. On failure the player
            // has already been told there aren't enough materials.
            PayOneUnit(station, element);
            return false;
        }

        // The player's own bag counts at any station.
        private static MultiInventory PaymentWithBag(WgoData station)
        {
            // Chest permission still applies; only the bag is added on top, and only once.
            var from = PaymentFrom(station);
            var bag = MainGame.PlayerData?.Inventory;
            if (bag != null && !from.inventoryList.Contains(bag)) from.Add(bag);
            return from;
        }

        // One unit's worth of materials paid now and sent to start the craft on the host.
        private static bool PayOneUnit(WgoData station, CraftElementBase element)
        {
            // Unlike PayUpFront, exactly one full set of Requirements is checked and taken,
            // including a survey's first requirement.
            var from = PaymentWithBag(station);
            if (!from.HasItemsById(element.Requirements, station))
            {
                CoopRunner.Think("Not enough materials for that.");
                return false;
            }
            // The items are removed before packing, so they exist only in this list until the
            // message is sent.
            var units = new List<List<Item>> { from.RemoveItems(element.Requirements, station) };
            ContainerSync.SendChangedEverywhere();
            byte[] unitBytes;
            try { unitBytes = SerializationUtility.SerializeValue(units, DataFormat.Binary); }
            catch (Exception e) { CoopLog.Error("Packing the materials for " + element.CraftId + " failed", e); GiveToLocalPlayer(units[0]); /* already taken for it */ return false; }
            // Layout: op, station uid, craft id, one-unit list bytes. The host's OpStartPaid case
            // and RefundTurnedAway read it in this order.
            Send(w =>
            {
                w.WriteValueSafe(OpStartPaid);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                CoopMessages.WriteString(ref w, element.CraftId);
                CoopMessages.WriteBytes(ref w, unitBytes);
            });
            CoopLog.Info($"Started {element.CraftId} at {station.id} on the host, one unit paid from our side.");
            return true;
        }

        // Continuing a craft that's payable here: one unit is paid for here, the same way a new start is.
        public static bool ClientContinue(CraftComponent component, bool forceStart)
        {
            var station = StationOf(component);
            var element = component.CurrentCraftElement;
            // Started crafts, crafts not marked payable here and stations without a uid fall back
            // to a plain continue through ClientSimple.
            if (station?.UniqueId == null || element == null || element.IsStarted || !payableHere.Contains(element))
                return ClientSimple(component, OpContinue, forceStart ? 1 : 0);
            var stationUid = station.UniqueId.Id;
            // Shares the half-second debounce with ClientSimple's continue, since both store into
            // lastContinue.
            if (lastContinue.TryGetValue(stationUid, out var sent) && Time.unscaledTime - sent < 0.5f) return false;
            lastContinue[stationUid] = Time.unscaledTime;
            // If this player can't pay after all, the craft goes back to Hungry and leaves
            // payableHere, so the next press goes out as a plain continue.
            if (PlayerNear(station) && ClientMayUse(station, false) && !PayOneUnit(station, element))
            {
                payableHere.Remove(element);
                element.CraftStatus = CraftStatus.Hungry;
            }
            return false;
        }

        // A craft waiting for materials shows as ready on a client for as long as this player's bag and nearby containers
        // could pay for it.
        public static bool ClientKeepsStatuses(CraftComponent component)
        {
            // False when this isn't a client in a host-run world, or while a local craft is in
            // charge.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value || SermonSync.LocalCraft) return false;
            var station = StationOf(component);
            // True without touching anything while a host state is being applied, or when the
            // component has no WgoData station.
            if (station == null || ApplyingRemote) return true;
            MultiInventory from = null;
            foreach (var element in QueueField(component))
            {
                // Only unstarted crafts that are Hungry or already marked payable are looked at.
                // Started crafts keep the host's status.
                if (element == null || element.IsStarted || element.CraftStatus != CraftStatus.Hungry && !payableHere.Contains(element)) continue;
                if (element.Requirements == null || element.Requirements.Count == 0) continue;
                // The inventory set is built once per call, and only if some craft needs checking.
                from = from ?? PaymentWithBag(station);
                // Payable crafts show as Waiting. A craft that was marked and can no longer be
                // paid goes back to Hungry, while a Hungry craft never marked stays untouched.
                if (from.HasItemsById(element.Requirements, station)) { payableHere.Add(element); element.CraftStatus = CraftStatus.Waiting; }
                else if (payableHere.Remove(element)) element.CraftStatus = CraftStatus.Hungry;
            }
            return true;
        }

        // Count changes are collected and sent in batches.
        public static void ClientCount(WgoData station, CraftElementBase element, int delta)
        {
            var component = station?.CraftComponent;
            var index = component != null ? QueueField(component).IndexOf(element) : -1;
            // Plain deltas are ignored on endless crafts and when they would take the count below
            // 1, e.g. count 2 with delta -2. Toggles always pass.
            if (index < 0 || delta == 0 || station.UniqueId == null || delta != InfiniteToggle && (element.IsInfinite || element.Count + delta < 1)) return;
            if (!PlayerNear(station) || !ClientMayUse(station, false)) return;
            // The host's next state is applied even if it matches the last one, so the local count
            // is brought back in line.
            appliedPayloads.Remove(station.UniqueId.Id);
            // The index is part of the key, so the same craft at two queue positions is batched
            // separately, and toggles never mix with plus or minus.
            var key = station.UniqueId.Id + "|" + index + "|" + element.CraftId + (delta == InfiniteToggle ? "|inf" : "");
            // Deltas within one batch add up, e.g. three +1 presses send +3. Two toggles add
            // int.MinValue twice, which wraps to 0 in unchecked arithmetic, so FlushCounts sends
            // nothing for them.
            if (pendingCounts.TryGetValue(key, out var pending)) { pending.Delta += delta; return; }
            pendingCounts[key] = new PendingCount { Uid = station.UniqueId.Id, Index = index, CraftId = element.CraftId, Delta = delta };
        }

        // One message a fifth of a second, with the total.
        private static void FlushCounts()
        {
            // Waits out the 0.2 second gap, so all presses inside it travel as one total per key.
            if (pendingCounts.Count == 0 || Time.unscaledTime < nextCountFlush) return;
            nextCountFlush = Time.unscaledTime + 0.2f;
            // A total that came back to zero is not sent, but it is still cleared with the rest
            // below.
            foreach (var pending in pendingCounts.Values.ToList())
                if (pending.Delta != 0)
                {
                    Send(w =>
                    {
                        // Layout: op, uid, index, delta, craft id. This matches the host's OpCount
                        // reads after the shared uid.
                        w.WriteValueSafe(OpCount);
                        CoopMessages.WriteString(ref w, pending.Uid);
                        w.WriteValueSafe(pending.Index);
                        w.WriteValueSafe(pending.Delta);
                        CoopMessages.WriteString(ref w, pending.CraftId);
                    });
                    CoopLog.Info($"Sent a change of {pending.CraftId}'s count at the host's station ({pending.Delta}).");
                }
            pendingCounts.Clear();
        }

        // Instant crafts: paid here and run by the host.
        public static bool ClientInstant(CraftComponent component, CraftElement element)
        {
            var station = StationOf(component);
            // Steps aside when forwarding is off, when there is no station uid, and while world
            // changes from the host are being replayed.
            if (!ClientForwards || station?.UniqueId == null || element == null || WorldSync.ApplyingRemote) return true;
            if (!PlayerNear(station) || !ClientMayUse(station, false)) return false;
            var units = new List<List<Item>>();
            // Not queued, so any shortfall cuts the count to the units paid, and nothing paid
            // refuses the craft.
            if (!PayUpFront(station, element, units)) return false;
            ContainerSync.SendChangedEverywhere();
            byte[] elementBytes, unitBytes;
            try { elementBytes = SerializationUtility.SerializeValue<CraftElementBase>(element, DataFormat.Binary); unitBytes = SerializationUtility.SerializeValue(units, DataFormat.Binary); }
            catch (Exception e) { CoopLog.Error("Packing craft " + element.CraftId + " failed", e); return true; }
            // Layout: op, uid, element bytes, unit bytes. The host's OpInstant case and
            // RefundTurnedAway read it in this order.
            Send(w =>
            {
                w.WriteValueSafe(OpInstant);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                CoopMessages.WriteBytes(ref w, elementBytes);
                CoopMessages.WriteBytes(ref w, unitBytes);
            });
            CoopLog.Info($"Instant craft {element.CraftId} x{element.Count} at {station.id} sent to the host ({units.Count} paid).");
            ModCompat.CraftSentToHost(element, element.Count);
            return false;
        }

        // The host's run of a partner's instant craft: its outputs go to that partner.
        private static void HostInstant(ulong sender, WgoData station, CraftComponent component, CraftElement element, string who)
        {
            // Only the outermost finish sets up capture for this station and credit for the
            // sender. EndFinish in the finally then sends the captured outputs to that partner and
            // pops the credit.
            if (finishDepth++ == 0) { finishing = station; finishingFor = sender; made.Clear(); BeginCredit(sender); finishCredit = true; }
            try { component.ProcessInstantCraft(station, element); CoopLog.Info($"{who} made {element.CraftId} at {station.id} (instant)."); }
            finally { EndFinish(); }
            // Runs after the craft, so any fertilizer perks the instant craft added get their
            // slots.
            AssignFertilizerSlots(station);
        }

        // Each fertilizer perk on a bed gets its own slot (1 to 3); perks that already have one keep it.
        private static void AssignFertilizerSlots(WgoData bed)
        {
            // Only perks whose definition is a fertilizer perk take part; without any, nothing
            // changes.
            var perks = bed.ActivePerks?.Where(p => p?.Definition != null && p.Definition.IsFertilizerPerk).ToList();
            if (perks == null || perks.Count == 0) return;
            // Slots start as 1, 2 and 3, and those already stored in the bed's resources are
            // struck off.
            var free = new List<int> { 1, 2, 3 };
            var unset = new List<PerkData>();
            foreach (var perk in perks)
            {
                var slot = bed.GetGameResInt("perk_fertilize_" + perk.Definition.id);
                if (slot > 0) free.Remove(slot);
                else unset.Add(perk);
            }
            // Unset perks take the lowest free slot in list order, e.g. perks A (slot 2), B and C
            // (unset) give B slot 1 and C slot 3. A fourth perk stays unset.
            foreach (var perk in unset)
            {
                if (free.Count == 0) return;
                bed.SetGameRes("perk_fertilize_" + perk.Definition.id, free[0]);
                free.RemoveAt(0);
            }
        }

        // A partner's crematorium has taken a body (or a worker zombie): the host is told so its count matches.
        public static void OnPartnerCremated(WgoData crematorium, bool workerZombie, string bodyId)
        {
            // Layout: op, crematorium uid, worker flag byte, body id ("" when null). The host
            // reads this before its shared uid handling.
            if (!ClientForwards || crematorium?.UniqueId == null) return;
            Send(w =>
            {
                w.WriteValueSafe(OpCremated);
                CoopMessages.WriteString(ref w, crematorium.UniqueId.Id);
                w.WriteValueSafe((byte)(workerZombie ? 1 : 0));
                CoopMessages.WriteString(ref w, bodyId ?? "");
            });
        }

        private static void HostCremated(ulong sender, string crematoriumUid, bool workerZombie, string bodyId)
        {
            // Only a crematorium that exists here, and only for a player standing at it.
            var station = MainGame.WorldData?.GetWgoData(SGuid.Parse(crematoriumUid));
            // Anything that isn't a crematorium here, or a sender out of HostGuard range, is
            // ignored.
            if (station == null || station.Definition?.interactionType != WGODef.InteractionType.crematorium ||
                !HostGuard.Near(sender, station.Position, station.id, HostGuard.DefaultRange)) return;
            // The stored zombie is looked up only for a worker zombie with an id. The limit is
            // released with a null id when none is found.
            var zombie = workerZombie && !string.IsNullOrEmpty(bodyId) ? ZombieStore.Stored(SGuid.Parse(bodyId)) : null;
            CrematoriumCremation.ReleaseBodyLimit(workerZombie, zombie?.UniqueId);
            var who = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
            CoopLog.Info(workerZombie
                ? $"{who} put a worker zombie in the crematorium: one zombie fewer here" +
                  (zombie != null ? "" : " (its record goes when the craft ends)") + "."
                : $"{who} put a body in the crematorium: one body fewer here.");
        }

        // A client's manual work ticks are collected and sent to run on the host's station.
        public static bool ClientWork(CraftComponent component, int ticks)
        {
            // Steps aside under the same conditions as ClientInstant.
            var station = StationOf(component);
            if (!ClientForwards || station?.UniqueId == null || WorldSync.ApplyingRemote) return true;
            if (!PlayerNear(station) || !ClientMayUse(station, false)) return false;
            // A station with no entry yet reads as 0 held ticks.
            pendingWork.TryGetValue(station.UniqueId.Id, out var held);
            pendingWork[station.UniqueId.Id] = held + ticks;
            return false;
        }

        // Ten times a second at most: work ticks come every frame.
        private static void FlushWork()
        {
            // Waits out the 0.1 second gap, so all ticks per station within it travel as one sum.
            if (pendingWork.Count == 0 || Time.unscaledTime < nextWorkFlush) return;
            nextWorkFlush = Time.unscaledTime + 0.1f;
            foreach (var pair in pendingWork.ToList())
                Send(w =>
                {
                    w.WriteValueSafe(OpWork);
                    CoopMessages.WriteString(ref w, pair.Key);
                    w.WriteValueSafe(pair.Value);
                    CoopMessages.WriteString(ref w, "");
                });
            pendingWork.Clear();
        }

        /// <summary>
        /// Sends any op that carries one int and a craft id. It returns true, leaving the press to
        /// the game, only when it can't forward. OpRemoveDestroyCraft gets a 100-unit reach to
        /// match the host. OpContinue skips the holder check here because the host checks it
        /// itself.
        /// </summary>
        public static bool ClientSimple(CraftComponent component, byte op, int value = 0, string craftId = "")
        {
            var station = StationOf(component);
            if (!ClientForwards || station?.UniqueId == null || WorldSync.ApplyingRemote) return true;
            if (!PlayerNear(station, op == OpRemoveDestroyCraft ? 100f : NearStation) ||
                (op != OpContinue && !ClientMayUse(station, false))) return false;
            if (op == OpContinue)
            {
                // Drops a continue sent for the same station less than half a second ago.
                if (lastContinue.TryGetValue(station.UniqueId.Id, out var sent) && Time.unscaledTime - sent < 0.5f) return false;
                lastContinue[station.UniqueId.Id] = Time.unscaledTime;
            }
            Send(w =>
            {
                w.WriteValueSafe(op);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                w.WriteValueSafe(value);
                CoopMessages.WriteString(ref w, craftId ?? "");
            });
            // Work ticks aren't logged, as they arrive many times a second.
            if (op != OpWork) CoopLog.Info($"Sent craft op {op} ({craftId} {value}) at {station.id} to the host.");
            return false;
        }

        /// <summary>
        /// A craft not in the local queue is left to the game. Otherwise its index and id go out,
        /// so the host can match or search by id.
        /// </summary>
        public static bool ClientRemove(CraftComponent component, CraftElementBase element)
        {
            var index = QueueField(component).IndexOf(element);
            return index < 0 || ClientSimple(component, OpRemove, index, element.CraftId);
        }

        /// <summary>
        /// Index 2 moving down goes out as -3, which the host decodes back to index 2 with up
        /// false. Index 0 going down is -1.
        /// </summary>
        public static bool ClientMove(CraftComponent component, CraftElementBase element, bool up)
        {
            var index = QueueField(component).IndexOf(element);
            // Up keeps its index; down carries it as -index - 1.
            return index < 0 || ClientSimple(component, OpMove, up ? index : -index - 1, element.CraftId);
        }

        /// <summary>
        /// Forwards the teardown craft without any payment. Range is 100 units on both sides, and
        /// build rights are checked on the host.
        /// </summary>
        public static bool ClientDestroyCraft(CraftComponent component, CraftElement element)
        {
            var station = StationOf(component);
            if (!ClientForwards || station?.UniqueId == null || element == null) return true;
            if (!PlayerNear(station, 100f) || !ClientMayUse(station, false)) return false;
            byte[] bytes = SerializationUtility.SerializeValue(element, DataFormat.Binary);
            Send(w =>
            {
                w.WriteValueSafe(OpDestroyCraft);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                CoopMessages.WriteBytes(ref w, bytes);
            });
            CoopLog.Info($"Asked the host to start tearing down {station.id}.");
            return false;
        }

        // A craft starting on the host takes a unit a partner paid for, if there is one, as its input.
        public static bool TryUsePrepaid(CraftElementBase element, ICraftable craftable)
        {
            // Host only. False unless a partner-paid pool exists for this station and craft.
            if (CoopSession.Role == CoopRole.Client || prepaid.Count == 0 || !(craftable is WgoData station) || station.UniqueId == null ||
                !prepaid.TryGetValue(Key(station.UniqueId.Id, element.CraftId), out var pool) || pool.Count == 0) return false;
            // The oldest unit is used first, whoever paid it.
            var unit = pool[0];
            pool.RemoveAt(0);
            // Empty pools are removed so prepaid.Count stays a quick test for any paid units at
            // all.
            if (pool.Count == 0) prepaid.Remove(Key(station.UniqueId.Id, element.CraftId));
            // The unit becomes the craft's input outright. A null item list becomes an empty one.
            CraftInputField(element) = unit.Items ?? new List<Item>();
            CoopLog.Debug($"Started {element.CraftId} at {station.id} with {unit.Name ?? "a partner"}'s prepaid materials.");
            return true;
        }

        /// <summary>
        /// Each unit keeps the payer's name for the log. Nothing is added for a null or empty list.
        /// </summary>
        private static void AddPrepaid(string key, List<List<Item>> units, string who)
        {
            if (units == null || units.Count == 0) return;
            if (!prepaid.TryGetValue(key, out var pool)) prepaid[key] = pool = new List<PrepaidUnit>();
            foreach (var unit in units) pool.Add(new PrepaidUnit { Name = who, Items = unit });
        }

        /// <summary>
        /// Host only. True when at least one partner-paid unit waits for this craft at this
        /// station.
        /// </summary>
        public static bool HasPrepaid(CraftElementBase element, ICraftable craftable)
        {
            if (CoopSession.Role == CoopRole.Client || prepaid.Count == 0) return false;
            if (!(craftable is WgoData station) || station.UniqueId == null) return false;
            return prepaid.TryGetValue(Key(station.UniqueId.Id, element.CraftId), out var pool) && pool.Count > 0;
        }

        public static bool StartsPaid(WgoData station)
        {
            // Queues the station for StartPaidCrafts on the next Tick and returns true, but only
            // on the host for an auto craft that is paid and waiting.
            if (CoopSession.Role != CoopRole.Host || station?.UniqueId == null || !PaidAndWaiting(station)) return false;
            paidStarts.Add(station.UniqueId.Id);
            return true;
        }
        private static bool PaidAndWaiting(WgoData station)
        {
            // Paid and waiting means an unstarted auto craft at a station without a worker, not
            // already Finished, with a partner's unit in its pool.
            var component = station?.CraftComponent;
            var element = component?.CurrentCraftElement;
            return element?.Def != null && !element.IsStarted && element.Def.isAuto && station.Worker == null &&
                component.Status != CraftComponentStatus.Finished && HasPrepaid(element, station);
        }
        private static void StartPaidCrafts()
        {
            // Copied and cleared first; each station is checked again because it may have changed
            // since it was queued.
            var stations = paidStarts.ToList();
            paidStarts.Clear();
            foreach (var uid in stations)
            {
                var station = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                if (PaidAndWaiting(station)) station.CraftComponent.TryContinueFromQueue(true);
            }
        }

        // Partners' prepaid materials survive a save in an extra player entry with a reserved id, and come back out when
        // the save is read again.
        public static bool PutPrepaidIntoSave(GameSave gameSave)
        {
            // Only pools that still hold units are saved. False, saving nothing, when there are
            // none or when packing fails.
            var pools = prepaid.Where(p => p.Value != null && p.Value.Count > 0).ToList();
            if (gameSave == null || pools.Count == 0) return false;
            var bundle = new SavedPrepaid();
            // Keys and unit lists go into two parallel lists, the same index in each belonging
            // together.
            foreach (var pool in pools) { bundle.keys.Add(pool.Key); bundle.units.Add(pool.Value); }
            string text;
            try { text = Convert.ToBase64String(SerializationUtility.SerializeValue(bundle, DataFormat.Binary)); }
            catch (Exception e) { CoopLog.Error("Packing partners' prepaid materials for the save failed", e); return false; }
            var player = PlayerData.CreatePlayerData();
            var res = new GameRes(new List<GameResAtom>());
            // The whole bundle is Base64 text inside the resource's name, after the marker, with a
            // value of 1.
            res.SetWithoutSystemsCheck(PrepaidMarker + text, 1f);
            PlayerResField(player) = res;
            // No scene id, so the entry belongs to no scene.
            player.currentGameSceneId = null;
            (gameSave.clientPlayers ?? (gameSave.clientPlayers = new List<NetworkPlayer>())).Add(new NetworkPlayer(PrepaidEntryId, player));
            CoopLog.Info($"Saved partners' prepaid materials: {pools.Sum(p => p.Value.Count)} craft(s) at {pools.Count} station(s).");
            return true;
        }

        public static void TakePrepaidFromSave(GameSave gameSave)
        {
            // Cleared first, so loading a save without the entry leaves no pools from before.
            prepaid.Clear();
            var list = gameSave?.clientPlayers;
            if (list == null) return;
            // Iterates a copy because matching entries are taken out of the list inside the loop.
            foreach (var player in list.ToList())
            {
                var res = player?.playerData != null ? PlayerResField(player.playerData) : null;
                var marked = res?.List?.FirstOrDefault(a => a != null && a.type != null && a.type.StartsWith(PrepaidMarker, StringComparison.Ordinal));
                if (marked == null) continue;
                // The entry is ours, not a player's: it leaves the list before the game reads it.
                list.Remove(player);
                try
                {
                    var bundle = SafeOdin.Deserialize<SavedPrepaid>(Convert.FromBase64String(marked.type.Substring(PrepaidMarker.Length)));
                    // Reads pairs up to the shorter of the two lists. Empty keys, null units and
                    // pools left empty are skipped.
                    for (var i = 0; bundle?.keys != null && i < bundle.keys.Count && i < bundle.units.Count; i++)
                    {
                        var pool = bundle.units[i]?.Where(u => u != null).ToList();
                        if (!string.IsNullOrEmpty(bundle.keys[i]) && pool != null && pool.Count > 0) prepaid[bundle.keys[i]] = pool;
                    }
                    CoopLog.Info($"This save has partners' prepaid materials: {prepaid.Values.Sum(u => u.Count)} craft(s) at {prepaid.Count} station(s).");
                }
                catch (Exception e) { CoopLog.Error("Reading partners' prepaid materials from the save failed", e); }
            }
        }

        public static void OnNewGame()
        {
            // A fresh world: materials from the last one mean nothing here.
            prepaid.Clear();
        }

        // While a cancel runs, the items the game would drop are refunded to the canceller instead.
        public static bool TryRefundInsteadOfDrop(List<Item> items)
        {
            // Returns true only while a cancel is being refunded, telling the caller the items
            // went back to the canceller and should not be dropped.
            if (!refundActive || items == null) return false;
            Refund(refundTarget, items);
            return true;
        }

        public static void BeginHostCancel()
        {
            // Host only. A cancel already being refunded, such as a partner's, keeps its target.
            if (CoopSession.Role != CoopRole.Host || refundActive) return;
            refundActive = true;
            refundTarget = null;
        }
        public static void EndHostCancel()
        {
            // Ends only a cancel with no target. A partner's cancel has its target set and is
            // ended by its own finally in OnCrafts.
            if (!refundTarget.HasValue) refundActive = false;
        }

        // Items go back to the host's own bag (no target, or target 0) or are sent to the client.
        private static void Refund(ulong? target, List<Item> items)
        {
            // Null and empty stacks are dropped first; nothing happens when none remain.
            items = items?.Where(i => i != null && !i.IsEmpty).ToList();
            if (items == null || items.Count == 0) return;
            // Target 0 is the host's own id, so on the host both null and 0 mean its own bag.
            if (!target.HasValue || target.Value == 0)
            {
                GiveToLocalPlayer(items);
                CoopLog.Info($"Refunded {items.Count} stacks to the host.");
                return;
            }
            var bytes = SerializationUtility.SerializeValue(items, DataFormat.Binary);
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpRefund);
                CoopMessages.WriteBytes(ref w, bytes);
                // Goes to that one client, reliably and in order, as OpRefund. The client gives
                // the items to its local player.
                CoopMessages.SendTo("GK2Coop.Crafts", target.Value, w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Refunded {items.Count} stacks to {PartnerProfiles.NameOf(target.Value) ?? $"player {target.Value}"}.");
        }

        // Into the bag; big items, or whatever doesn't fit, go on the ground at the player's feet.
        private static void GiveToLocalPlayer(List<Item> items)
        {
            var controller = MainGame.PlayerController;
            var data = controller?.PlayerData;
            if (data == null) return;
            foreach (var item in items)
            {
                // Big items never enter the bag; they, and whatever the bag refuses, are dropped
                // where the player stands or was last saved.
                if (IsBig(item) || !data.inventory.AddItemToInventory(item))
                {
                    var at = controller.PhysicalBody != null ? controller.PhysicalBody.transform.position : data.position.Value;
                    MainGame.Instance.dropSystem.DropItem(item, data.currentGameSceneId, at);
                }
            }
        }

        // Big items stuck in the bag (or inside a bag in it) are put on the ground, once per loaded game.
        public static void DropStuckBigItems()
        {
            if (MainGame.Instance == null) return;
            var game = MainGame.Instance.GameSave;
            var controller = MainGame.PlayerController;
            var data = controller?.PlayerData;
            // Waits until the game is loaded, no loading overlay shows and, on a client, its world
            // has arrived. Only then is the save marked as checked.
            if (game == null || ReferenceEquals(game, stuckCheckedFor) || data?.inventory == null || controller.PhysicalBody == null
                || !CoopSession.IsInGame || CoopSession.IsLoadingOverlayShown()
                || (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld)) return;
            stuckCheckedFor = game;
            var stuck = new List<Item>();
            // Looks at top-level slots and one level inside bags, not deeper.
            foreach (var slot in data.inventory.Data.Inventory.ToList())
            {
                if (slot == null || slot.IsEmpty) continue;
                // IsCarried tests only the big-item size. Items linked to a world object stay in
                // the bag here, unlike in IsBig.
                if (IsCarried(slot)) stuck.Add(slot);
                else if (slot.IsBag && slot.Inventory != null) stuck.AddRange(slot.Inventory.Where(i => i != null && !i.IsEmpty && IsCarried(i)));
            }
            if (stuck.Count == 0) return;
            var at = controller.PhysicalBody.transform.position;
            var moved = 0;
            // Only items the bag actually gave up are dropped and counted. The log still lists
            // everything found.
            foreach (var item in stuck)
                if (data.inventory.RemoveItemFromInventoryByUID(item))
                { MainGame.Instance.dropSystem.DropItem(item, data.currentGameSceneId, at); moved++; }
            CoopLog.Info($"Put {moved} big item(s) stuck in the bag on the ground: {string.Join(", ", stuck.Select(i => $"{i.id} x{i.Count}"))}.");
            if (moved > 0) CoopRunner.Feed(moved == 1 ? "An item stuck in your bag is on the ground at your feet." : $"{moved} items stuck in your bag are on the ground at your feet.", 5f);
        }

        private static bool IsCarried(Item item) => item?.Definition != null && item.Definition.itemSize == ItemSize.BigItem;

        /// <summary>
        /// Big items and items linked to a world object. These never go into a bag on refund or
        /// delivery, and finished ones stay with the station.
        /// </summary>
        public static bool IsBig(Item item) => item?.Definition != null && (item.Definition.itemSize == ItemSize.BigItem || item.Definition.isLinkedToWgo);

        // A waiting craft removed on the host's own screen gives its prepaid units back.
        public static void HostLocalRemove(CraftComponent component, CraftElementBase element)
        {
            // Runs only on the host's own removal of an unstarted craft, and only when some
            // partner paid.
            if (CoopSession.Role == CoopRole.Client || prepaid.Count == 0 || ApplyingRemote || element == null || element.IsStarted) return;
            var station = StationOf(component);
            if (station?.UniqueId == null || !QueueField(component).Contains(element)) return;
            // Refunds as many units as the craft's count, or all for an endless craft. The target
            // is null, so they land in the host's own bag.
            RefundPrepaid(station.UniqueId.Id, element.CraftId, element.IsInfinite ? 0 : element.Count, null);
        }

        public static void HostLocalClear(CraftComponent component)
        {
            if (CoopSession.Role == CoopRole.Client || ApplyingRemote) return;
            var station = StationOf(component);
            if (station?.UniqueId == null) return;
            var uid = station.UniqueId.Id;
            // Every pool of this station goes back in full, into the host's bag.
            foreach (var key in prepaid.Keys.Where(k => k.StartsWith(uid + "|")).ToList()) RefundPrepaid(uid, key.Substring(uid.Length + 1), 0, null);
            var current = component.CurrentCraftElement;
            // A started craft's taken materials are returned too, but only while partners are
            // connected.
            if (current != null && current.IsStarted && CoopSession.HasReadyClients) Refund(null, CraftInputField(current));
        }

        private static void RefundPrepaid(string stationUid, string craftId, int count, ulong? target)
        {
            if (!prepaid.TryGetValue(Key(stationUid, craftId), out var pool) || pool.Count == 0) return;
            // count <= 0 means the whole craft is gone: every unit comes back.
            var number = count <= 0 ? pool.Count : Math.Min(count, pool.Count);
            var items = new List<Item>();
            for (var i = 0; i < number; i++)
            {
                // The newest units go back first, so units just added by a failed start are the
                // ones returned.
                var unit = pool[pool.Count - 1];
                pool.RemoveAt(pool.Count - 1);
                if (unit.Items != null) items.AddRange(unit.Items);
            }
            Refund(target, items);
        }

        // A count dropped below the craft's paid units refunds the extra ones; endless crafts keep all of theirs.
        private static void RefundOverpaid(string stationUid, string craftId, List<CraftElementBase> queue, ulong target)
        {
            // Nothing is refunded while any craft with this id at the station is endless.
            if (!prepaid.TryGetValue(Key(stationUid, craftId), out var pool) || queue.Any(e => e.CraftId == craftId && e.IsInfinite)) return;
            // A started craft has already consumed one unit, so it wants one fewer. E.g. a started
            // craft with count 5 wants 4; dropping the count to 3 makes it want 2, so a pool of 4
            // returns 2.
            var wanted = queue.Where(e => e.CraftId == craftId).Sum(e => e.Count - (e.IsStarted ? 1 : 0));
            if (pool.Count > wanted) RefundPrepaid(stationUid, craftId, pool.Count - wanted, target);
        }

        // Who counts as "me": 0 on the host, this client's own id on a client.
        private static ulong Me => CoopSession.Role == CoopRole.Host ? 0ul : CoopNetwork.LocalClientId;

        private static string NameOf(ulong id)
        {
            // Id 0 is always the host. On a client it is the host's label, and on the host the
            // configured player name, falling back to "The host" when blank.
            if (id == 0)
            {
                if (CoopSession.Role != CoopRole.Host) return PlayerSync.Host?.Label ?? "The host";
                var name = Plugin.PlayerName.Value?.Trim();
                return string.IsNullOrEmpty(name) ? "The host" : name;
            }
            return PartnerProfiles.NameOf(id) ?? PlayerSync.Get(id)?.Label ?? $"Player {id}";
        }

        // Only crafting stations without a worker zombie are held by one player at a time.
        private static bool Lockable(WgoData station) =>
            station?.UniqueId != null && station.CraftComponent != null && !(station.Worker is ZombieWgoData);

        private static ulong? HolderOf(string uid)
        {
            // A hold lasts HoldSeconds after the holder's last action. A holder that has left the
            // ready clients no longer counts, except the host itself (0).
            if (uid == null || !holders.TryGetValue(uid, out var holder) || Time.unscaledTime - holder.LastAction > HoldSeconds) return null;
            return holder.Client == 0 || CoopSession.ReadyClients.Contains(holder.Client) ? (ulong?)holder.Client : null;
        }

        public static ulong? RecentWorker(WgoData station)
        {
            // Like HolderOf but with the longer MakerSeconds window, so the recent worker still
            // counts a few seconds after their last press.
            if (station?.UniqueId == null || !holders.TryGetValue(station.UniqueId.Id, out var holder) || Time.unscaledTime - holder.LastAction > MakerSeconds) return null;
            return holder.Client == 0 || CoopSession.ReadyClients.Contains(holder.Client) ? (ulong?)holder.Client : null;
        }

        // The player the current work is credited to, if any.
        public static ulong? Doer => credit.Count > 0 ? (ulong?)credit[credit.Count - 1] : null;

        private static bool Claim(WgoData station, ulong who)
        {
            // Always succeeds when there are no ready clients or the station can't be locked.
            if (!HostActive || !Lockable(station)) return true;
            var uid = station.UniqueId.Id;
            var held = HolderOf(uid);
            // Fails only when someone else holds the station right now.
            if (held.HasValue && held.Value != who) return false;
            if (!holders.TryGetValue(uid, out var holder)) holders[uid] = holder = new Holder();
            // A new holder, or one taking over an expired hold, is logged and broadcast on the
            // next Tick.
            if (!held.HasValue || holder.Client != who) { holdersChanged = true; nextHolders = 0f; CoopLog.Info($"{NameOf(who)} is using {station.id}."); }
            holder.Client = who;
            holder.LastAction = Time.unscaledTime;
            return true;
        }

        private static void BusyToast(ulong? who)
        {
            // At most one busy message every 2.5 seconds, whichever station it concerns.
            if (Time.unscaledTime < nextBusyToast) return;
            nextBusyToast = Time.unscaledTime + 2.5f;
            CoopRunner.Think((who.HasValue ? NameOf(who.Value) : "Someone") + " is using this station.");
        }

        public static bool MayUse(WgoData station, bool claim)
        {
            // Without a uid or outside a session, everything is allowed.
            if (station?.UniqueId == null || CoopSession.Role == CoopRole.None) return true;
            if (CoopSession.Role == CoopRole.Client) return ClientMayUse(station, claim);
            if (!HostActive || !Lockable(station)) return true;
            bool free;
            // With claim, the host (player 0) takes the station if it is free. Without claim it
            // only checks that nobody else holds it.
            if (claim) free = Claim(station, 0);
            else
            {
                var held = HolderOf(station.UniqueId.Id);
                free = !held.HasValue || held.Value == 0;
            }
            if (free) return true;
            // Names the current holder, or "Someone" when the hold ran out in between.
            BusyToast(HolderOf(station.UniqueId.Id));
            return false;
        }

        // Somebody else at the station turns this client's action away here too; a claim goes out when asked.
        private static bool ClientMayUse(WgoData station, bool claim)
        {
            // When not forwarding, or without a uid, the station is always allowed.
            if (!ClientForwards || station?.UniqueId == null) return true;
            var uid = station.UniqueId.Id;
            // Uses the host's last holders broadcast. The station's own player, and holds that
            // have expired locally, never block.
            if (heldBy.TryGetValue(uid, out var held) && held.Key != Me && Time.unscaledTime < held.Value)
            {
                BusyToast(held.Key);
                return false;
            }
            // A claim goes out at most once every KeepAliveSeconds per station.
            if (claim && (!claimSentAt.TryGetValue(uid, out var sent) || Time.unscaledTime - sent > KeepAliveSeconds))
            {
                claimSentAt[uid] = Time.unscaledTime;
                Send(w => { w.WriteValueSafe(OpClaim); CoopMessages.WriteString(ref w, uid); });
            }
            return true;
        }

        // A window open over a station keeps claiming it.
        public static void OnWindowOpened(WgoData station) { windowStation = station; nextWindowClaim = Time.unscaledTime + KeepAliveSeconds; }

        /// <summary>
        /// The station stays in use only while some craft window is shown; it is forgotten
        /// otherwise.
        /// </summary>
        private static WgoData StationInUse()
        {
            if (windowStation != null && windowStation.UniqueId != null && AnyCraftWindowOpen()) return windowStation;
            windowStation = null;
            try
            {
                // A player busy with a craft activity at a station is using it too.
                var controller = MainGame.PlayerController;
                var tool = controller != null ? ToolComponentField(controller) : null;
                // When the player's tool runs a craft activity, its station counts as in use. Any
                // failure reading this is ignored.
                if (tool != null && tool.IsActionActive && tool.ToolActor is PlayerCraftActivity activity) return activity.WgoData;
            }
            catch { }
            return null;
        }
        private static void TickWindowClaim()
        {
            // Runs every KeepAliveSeconds in any session role.
            if (Time.unscaledTime < nextWindowClaim || CoopSession.Role == CoopRole.None) return;
            nextWindowClaim = Time.unscaledTime + KeepAliveSeconds;
            var station = StationInUse();
            if (station?.UniqueId == null) return;
            // On the host, the open station is claimed for the host itself.
            if (CoopSession.Role == CoopRole.Host) { Claim(station, 0); return; }
            if (CoopSession.Role == CoopRole.Client && ClientForwards)
            {
                var uid = station.UniqueId.Id;
                // A client resends its claim once StateInterval has passed since the last claim
                // for that station.
                if (!claimSentAt.TryGetValue(uid, out var sent) || Time.unscaledTime - sent > StateInterval)
                {
                    claimSentAt[uid] = Time.unscaledTime;
                    Send(w => { w.WriteValueSafe(OpClaim); CoopMessages.WriteString(ref w, uid); });
                }
                // While the window is open, the client keeps its payable statuses current and may
                // start a waiting auto craft.
                if (station.CraftComponent != null)
                {
                    ClientKeepsStatuses(station.CraftComponent);
                    StartAsWindowOpens(station, station.CraftComponent);
                }
            }
        }

        // A waiting auto craft at a machine a zombie operates is started on the host while this player's window is open.
        private static void StartAsWindowOpens(WgoData station, CraftComponent component)
        {
            var element = component.CurrentCraftElement;
            // Sends a forced continue for an unstarted, waiting auto craft not marked payable
            // here, at a zombie-operated machine whose own worker isn't a zombie.
            if (element?.Def != null && element.Def.isAuto && !element.IsStarted && element.CraftStatus == CraftStatus.Waiting &&
                !payableHere.Contains(element) && !(station.Worker is ZombieWgoData) &&
                AutoCrafterOrderPlacer.IsOperatedByZombie(station))
                ClientSimple(component, OpContinue, 1);
        }

        private static bool AnyCraftWindowOpen()
        {
            // Any failure in the UI lookup counts as no window shown.
            try
            {
                return LazyUI.GetWindow<UICraftWindow>()?.IsShown == true ||
                       LazyUI.GetWindow<UISingleCraftWindow>()?.IsShown == true ||
                       LazyUI.GetWindow<UIFuelCraftWindow>()?.IsShown == true;
            }
            catch { return false; }
        }

        private static void CloseCraftWindows()
        {
            try
            {
                // Closes each craft window that is shown; failures are only logged.
                var main = LazyUI.GetWindow<UICraftWindow>();
                if (main != null && main.IsShown) main.Close();
                var single = LazyUI.GetWindow<UISingleCraftWindow>();
                if (single != null && single.IsShown) single.Close();
                var fuel = LazyUI.GetWindow<UIFuelCraftWindow>();
                if (fuel != null && fuel.IsShown) fuel.Close();
            }
            catch (Exception e) { CoopLog.Debug("Closing the craft window failed: " + e.Message); }
            // Forgotten even if closing failed, so the station is no longer claimed.
            windowStation = null;
        }

        // The host's own work at a station held by a partner stands down.
        public static bool HostWorks(CraftComponent component)
        {
            // Outside an active host, or while a partner's op is replayed, the host's work is
            // never stopped.
            if (CoopSession.Role != CoopRole.Host || ApplyingRemote || !HostActive) return true;
            var station = StationOf(component);
            // Otherwise the host's own work goes ahead only by claiming the station as player 0.
            return !Lockable(station) || MayUse(station, claim: true);
        }

        // A partner's action at a station they may not use: their payment goes back, and they're told who's using it.
        private static void RefuseOp(ulong sender, WgoData station, byte op, ref FastBufferReader reader)
        {
            // The payment is refunded on every refusal, even when the refusal message itself is
            // throttled below.
            RefundTurnedAway(sender, op, ref reader);
            var uid = station.UniqueId.Id;
            // The holders list is pushed out at once, so the refused client sees who holds the
            // station.
            holdersChanged = true; nextHolders = 0f;
            var key = $"{sender}|{uid}";
            // Repeats from the same player at the same station within 2.5 seconds get no message.
            if (refusedAt.TryGetValue(key, out var last) && Time.unscaledTime - last < 2.5f) return;
            refusedAt[key] = Time.unscaledTime;
            var held = HolderOf(uid);
            var who = held.HasValue ? NameOf(held.Value) : "Someone";
            CoopLog.Info($"{NameOf(sender)} tried to use {station.id} (op {op}), but {who} is using it.");
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpRefused);
                CoopMessages.WriteString(ref w, uid);
                CoopMessages.WriteString(ref w, who);
                CoopMessages.SendTo("GK2Coop.Crafts", sender, w, NetworkDelivery.ReliableSequenced);
            }
        }

        // Reads the rest of a paid message that was turned away and refunds what was paid.
        private static void RefundTurnedAway(ulong sender, byte op, ref FastBufferReader reader)
        {
            // Called after the shared uid has been read, it reads past each paid op's other fields
            // to reach the units. Ops that carry no payment read nothing more.
            switch (op)
            {
                case OpQueue:
                case OpInstant:
                case OpStartPaid:
                    // OpQueue carries the top and start flags first; OpStartPaid carries a craft
                    // id string where the others carry element bytes.
                    if (op == OpQueue) { reader.ReadValueSafe(out byte _); reader.ReadValueSafe(out byte _); }
                    if (op == OpStartPaid) CoopMessages.ReadString(ref reader); else CoopMessages.ReadBytes(ref reader);
                    var units = SafeOdin.Deserialize<List<List<Item>>>(CoopMessages.ReadBytes(ref reader));
                    // Every unit is flattened into one list for the refund.
                    Refund(sender, units?.SelectMany(u => u).ToList());
                    break;
            }
        }

        private static void SendHolders()
        {
            // Only live holds go out, each with its remaining time, e.g. a last action 0.3 seconds
            // ago sends 0.7.
            var holds = new List<KeyValuePair<string, KeyValuePair<ulong, float>>>();
            foreach (var pair in holders)
            {
                var client = HolderOf(pair.Key);
                if (client.HasValue) holds.Add(new KeyValuePair<string, KeyValuePair<ulong, float>>(pair.Key,
                    new KeyValuePair<ulong, float>(client.Value, HoldSeconds - (Time.unscaledTime - pair.Value.LastAction))));
            }
            // The client clears its own list only when told it was empty, so an empty list goes out once.
            if (holds.Count == 0 && lastHoldersSent == 0 && !holdersChanged) return;
            // Recorded before sending, so the next empty list is skipped once this one has said
            // empty.
            lastHoldersSent = holds.Count;
            holdersChanged = false;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpHolders);
                w.WriteValueSafe(holds.Count);
                // Layout: op, count, then uid, client id and remaining seconds per hold.
                // ClientReceive reads it in this order.
                foreach (var hold in holds) { CoopMessages.WriteString(ref w, hold.Key); w.WriteValueSafe(hold.Value.Key); w.WriteValueSafe(hold.Value.Value); }
                CoopMessages.SendToReadyClients("GK2Coop.Crafts", w, NetworkDelivery.ReliableSequenced);
            }
        }

        // Finished items a maker machine makes for the partner holding it go to that partner.
        public static void BeginFinish(CraftComponent component)
        {
            // Only the outermost call sets up. Nested calls just count up so that EndFinish
            // balances them.
            if (finishDepth++ > 0) return;
            finishing = null; finishCredit = false;
            made.Clear();
            if (!HostActive) return;
            var station = StationOf(component);
            var element = component.CurrentCraftElement;
            // Routing applies only to non-auto crafts at lockable stations on a host with ready
            // clients; auto crafts' outputs stay with the station.
            if (!Lockable(station) || element?.Def == null || element.Def.isAuto) return;
            // The holder must have acted within MakerSeconds and still be ready, or be the host.
            // Otherwise outputs stay where the game puts them.
            if (!holders.TryGetValue(station.UniqueId.Id, out var holder) || Time.unscaledTime - holder.LastAction > MakerSeconds) return;
            if (holder.Client != 0 && !CoopSession.ReadyClients.Contains(holder.Client)) return;
            finishing = station;
            finishingFor = holder.Client;
            BeginCredit(holder.Client);
            finishCredit = true;
        }

        // An item the finishing station is about to keep: taken here to go to the crafter instead.
        public static bool TakeMade(WgoData data, Item item)
        {
            // Returns true to take the item from the station: only for the station being finished,
            // and only for a non-empty item.
            if (finishing == null || !ReferenceEquals(data, finishing) || item == null || item.IsEmpty) return false;
            var def = item.Definition;
            // Tech points, fuel and big items stay with the station.
            if (def == null || def.isTechPoint || def.isFuel || IsBig(item)) return false;
            made.Add(item);
            return true;
        }

        public static void EndFinish()
        {
            // Only the call that brings the depth back to zero delivers. An unmatched call at
            // depth zero does nothing.
            if (finishDepth == 0 || --finishDepth > 0) return;
            var station = finishing;
            finishing = null;
            // Pops the credit the outermost begin pushed, whether or not anything was made.
            if (finishCredit) { finishCredit = false; EndCredit(); }
            if (station == null || made.Count == 0) { made.Clear(); return; }
            var items = made.ToList();
            made.Clear();
            var describe = string.Join(", ", items.Select(i => $"{i.id} x{i.Count}"));
            // Items made for the host go straight into its own bag.
            if (finishingFor == 0) { GiveMade(items); CoopLog.Info($"Made {describe} at {station.id}: into our bag."); return; }
            // If packing for the partner fails, the items are dropped at the station instead, so
            // nothing is lost.
            if (!SendToBag(finishingFor, items, station.id))
            {
                foreach (var item in items) MainGame.Instance.dropSystem.DropItem(item, station.WorldId, station.Position);
                return;
            }
            CoopLog.Info($"{NameOf(finishingFor)} made {describe} at {station.id}: sent to their bag.");
        }

        /// <summary>
        /// Returns false only when packing fails; the items are then still with the caller.
        /// </summary>
        public static bool SendToBag(ulong client, List<Item> items, string from)
        {
            byte[] bytes;
            try { bytes = SerializationUtility.SerializeValue(items, DataFormat.Binary); }
            catch (Exception e) { CoopLog.Error($"Packing {string.Join(", ", items.Select(i => i?.id))} for {NameOf(client)} failed", e); return false; }
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                // Layout: op, source label, item bytes. The client's OpOutput case reads it and
                // calls GiveMade.
                w.WriteValueSafe(OpOutput);
                CoopMessages.WriteString(ref w, from ?? "");
                CoopMessages.WriteBytes(ref w, bytes);
                CoopMessages.SendTo("GK2Coop.Crafts", client, w, NetworkDelivery.ReliableSequenced);
            }
            return true;
        }

        public static void GiveMade(List<Item> items)
        {
            var controller = MainGame.PlayerController;
            var data = controller?.PlayerData;
            if (data == null) return;
            var gained = new List<Item>();
            foreach (var item in items)
            {
                if (item == null || item.IsEmpty) continue;
                // A copy of id and count is made before adding. It is reported when the bag call
                // gives no list of what it added.
                var copy = new Item(item.id, item.Count);
                // Big items, and items the bag refuses, fall through to a drop at the player's
                // feet.
                if (!IsBig(item) && data.inventory.AddItemToInventory(item, out var added))
                {
                    gained.AddRange(added == null || added.Count <= 0 ? new List<Item> { copy } : added);
                    continue;
                }
                // What doesn't fit the bag lands at the player's feet.
                var at = controller.PhysicalBody != null ? controller.PhysicalBody.transform.position : data.position.Value;
                MainGame.Instance.dropSystem.DropItem(item, data.currentGameSceneId, at);
            }
            // Only what actually entered the bag is shown as picked up.
            TutorialSync.ShowPickup(gained);
        }

        private static void MarkPartnerCraft(CraftElementBase element)
        {
            // Needs the element's custom resources; does nothing when they are missing.
            element?.ParamsData?.customRes?.SetWithoutSystemsCheck(PartnerCraftMark, 1f);
        }

        /// <summary>
        /// True only when the mark holds exactly 1.
        /// </summary>
        public static bool IsPartnerCraft(CraftElementBase element) => element?.ParamsData?.customRes != null && element.ParamsData.customRes.GetInt(PartnerCraftMark) == 1;

        // Collecting a finished auto craft: a station with no worker borrows the local player for it, then its outputs
        // and stored tech points are dropped.
        private static void CollectAuto(WgoData station, CraftComponent component)
        {
            // A station without a worker borrows the local player (the host) for the collect, and
            // is freed again afterwards.
            var borrowed = station.Worker == null;
            if (borrowed) station.TrySetWorker(MainGame.PlayerController, null);
            component.ContinueAutoCraft();
            // Everything left in the station's craft inventory is dropped as loot at the station.
            var inventory = station.CraftableObjectCraftInventory?.Data;
            if (inventory != null)
                foreach (var item in inventory.RemoveAllItems()) station.MakeDrop(item);
            station.DropStoredTechPoints(null);
            if (borrowed) station.ClearWorker();
        }

        public static void BeginCredit(ulong client)
        {
            // Always pair with EndCredit; every caller here does so in a finally, so an exception
            // can't leave a stale entry on the stack.
            credit.Add(client);
        }

        public static void EndCredit()
        {
            // Pops the top entry; does nothing on an empty stack.
            if (credit.Count > 0) credit.RemoveAt(credit.Count - 1);
        }

        // Tech points earned by a partner's work fly to that partner.
        public static bool CreditTechPoints(Vector3 pos, int r, int g, int b, int h)
        {
            // Returns true when the points went to a partner, so they aren't spawned here. False
            // when nobody is credited, on a client, or when the credit is the host's own.
            if (credit.Count == 0 || CoopSession.Role != CoopRole.Host) return false;
            var client = credit[credit.Count - 1];
            // Also false for a partner no longer ready, or when the four amounts add up to zero or
            // less.
            if (client == 0 || !CoopSession.ReadyClients.Contains(client) || r + g + b + h <= 0) return false;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpTechPoints);
                // Layout: op, position, red, green, blue, gratitude. ClientReceive reads it in the
                // same order.
                CoopMessages.WriteVector3(ref w, pos);
                w.WriteValueSafe(r);
                w.WriteValueSafe(g);
                w.WriteValueSafe(b);
                w.WriteValueSafe(h);
                CoopMessages.SendTo("GK2Coop.Crafts", client, w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Tech points from {NameOf(client)}'s work (red {r}, green {g}, blue {b}, gratitude {h}) sent to fly to them.");
            return true;
        }

        private static void Send(WriteBody body)
        {
            // Every client message goes to the host on the crafts channel, reliably and in order.
            using (var writer = CoopMessages.NewWriter())
            {
                body(writer);
                CoopMessages.SendToHost("GK2Coop.Crafts", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
        }

        public static void OnCrafts(ulong sender, FastBufferReader reader)
        {
            // The op byte comes first. A client treats every message as coming from the host and
            // hands it to ClientReceive.
            reader.ReadValueSafe(out byte op);
            if (CoopSession.Role == CoopRole.Client)
            {
                ClientReceive(op, ref reader);
                return;
            }
            // Cremation has its own layout and HostGuard rate limit, and skips the station checks
            // below.
            if (op == OpCremated && CoopSession.Role == CoopRole.Host)
            {
                var crematoriumUid = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out byte workerZombie);
                var bodyId = CoopMessages.ReadString(ref reader);
                if (!HostGuard.Within(sender, "cremated", 20, 60f, "reported bodies cremated")) return;
                HostCremated(sender, crematoriumUid, workerZombie != 0, bodyId);
                return;
            }
            if (CoopSession.Role != CoopRole.Host) return;
            // Every other op starts with the station uid.
            var uid = CoopMessages.ReadString(ref reader);
            var station = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
            var component = station?.CraftComponent;
            var who = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
            // A station unknown here still has its payment read and refunded.
            if (component == null)
            {
                CoopLog.Warn($"{who} sent craft op {op} for a station that isn't in the host's world ({uid}).");
                RefundTurnedAway(sender, op, ref reader);
                return;
            }
            // Teardown ops get a 100-unit reach; everything else uses HostGuard's default.
            var reach = op == OpDestroyCraft || op == OpRemoveDestroyCraft ? 100f : HostGuard.DefaultRange;
            // Continue is exempt from the distance check; every other op from too far away is
            // refused and refunded.
            if (op != OpContinue && !HostGuard.Near(sender, station.Position, station.id, reach))
            {
                RefuseOp(sender, station, op, ref reader);
                return;
            }
            // Teardown, and clearing while a craft is started, need build rights. A refusal
            // resends the station's real state on the next scan.
            if (op == OpDestroyCraft && HostGuard.RefuseBuild(sender, true) != null ||
                op == OpRemoveDestroyCraft && HostGuard.RefuseBuild(sender, false) != null ||
                op == OpClear && (component.CurrentCraftElement?.IsStarted ?? false) && HostGuard.RefuseBuild(sender, true) != null)
            {
                sentSignatures.Remove(uid);
                return;
            }
            if (op == OpContinue)
            {
                // Continue doesn't take the station; it is only blocked while another player holds
                // it.
                var holder = Lockable(station) && HostActive ? HolderOf(uid) : null;
                if (holder.HasValue && holder.Value != sender) return;
            }
            else if (!Claim(station, sender))
            {
                RefuseOp(sender, station, op, ref reader);
                return;
            }
            // A bare claim carries nothing more.
            if (op == OpClaim) return;
            // Set so the host's own forwarding hooks, HostWorks and the HostLocal refunds ignore
            // changes made on a partner's behalf.
            ApplyingRemote = true;
            try
            {
                switch (op)
                {
                    case OpQueue:
                    {
                        reader.ReadValueSafe(out byte top);
                        reader.ReadValueSafe(out byte start);
                        var element = SafeOdin.Deserialize<CraftElementBase>(CoopMessages.ReadBytes(ref reader));
                        // A missing unit list reads as none paid.
                        var units = SafeOdin.Deserialize<List<List<Item>>>(CoopMessages.ReadBytes(ref reader)) ?? new List<List<Item>>();
                        if (element == null)
                        {
                            // An element that won't unpack sends all its paid units back.
                            Refund(sender, units.SelectMany(u => u).ToList());
                            break;
                        }
                        // A partner who may not take from chests has to cover the whole count,
                        // except where the station feeds itself or nothing is required. With some
                        // units paid the count is cut to them; with none the craft is turned away.
                        if (!HostGuard.MayTake(sender) && !GetsOwnMaterials(station, element) && !element.IsInfinite && !(element is CraftElementMix) &&
                            element.Requirements != null && element.Requirements.Count > 0 && units.Count < Math.Max(1, element.Count))
                        {
                            if (units.Count == 0)
                            {
                                CoopLog.Info($"{who} queued {element.CraftId} at {station.id} with nothing paid, and may not take from chests: turned away.");
                                break;
                            }
                            element.Count = units.Count;
                        }
                        // Units go in before the queue change, so a start triggered below can
                        // already draw on them.
                        AddPrepaid(Key(uid, element.CraftId), units, who);
                        MarkPartnerCraft(element);
                        component.AddToQueue(element, top != 0, -1);
                        // Adding to the top, or a start, tries to run the queue at once.
                        if (start != 0 || top != 0) component.TryContinueFromQueue(true);
                        Applied++;
                        CoopLog.Info($"{who} queued {element.CraftId} x{element.Count} at {station.id} ({units.Count} paid).");
                        break;
                    }
                    case OpInstant:
                    {
                        var element = SafeOdin.Deserialize<CraftElementBase>(CoopMessages.ReadBytes(ref reader)) as CraftElement;
                        var units = SafeOdin.Deserialize<List<List<Item>>>(CoopMessages.ReadBytes(ref reader)) ?? new List<List<Item>>();
                        if (element == null)
                        {
                            Refund(sender, units.SelectMany(u => u).ToList());
                            break;
                        }
                        // Units are pooled first so the instant craft can draw on them while it
                        // runs.
                        AddPrepaid(Key(uid, element.CraftId), units, who);
                        element.BindCraftable(station);
                        MarkPartnerCraft(element);
                        HostInstant(sender, station, component, element, who);
                        // Whatever is still in this station's pool for the craft afterwards goes
                        // back to the sender.
                        RefundPrepaid(uid, element.CraftId, 0, sender);
                        Applied++;
                        break;
                    }
                    case OpRemove:
                    {
                        reader.ReadValueSafe(out int index);
                        var craftId = CoopMessages.ReadString(ref reader);
                        var queue = QueueField(component);
                        // The sent index is trusted only if the craft there has the same id.
                        // Otherwise the first unstarted craft with that id is removed.
                        var element = index >= 0 && index < queue.Count && queue[index].CraftId == craftId
                            ? queue[index]
                            : queue.FirstOrDefault(e => e.CraftId == craftId && !e.IsStarted);
                        if (element == null) break;
                        var count = element.IsInfinite ? 0 : element.Count;
                        component.RemoveFromQueue(element, false);
                        // Refunds only when the craft really left the queue, as many units as its
                        // count, or all for an endless craft.
                        if (!queue.Contains(element)) RefundPrepaid(uid, craftId, count, sender);
                        CoopLog.Info($"{who} removed {craftId} from {station.id}'s queue.");
                        break;
                    }
                    case OpCount:
                    {
                        reader.ReadValueSafe(out int index);
                        reader.ReadValueSafe(out int delta);
                        var craftId = CoopMessages.ReadString(ref reader);
                        var queue = QueueField(component);
                        // Falls back to the first craft with that id, started or not.
                        var element = index >= 0 && index < queue.Count && queue[index].CraftId == craftId
                            ? queue[index]
                            : queue.FirstOrDefault(e => e.CraftId == craftId);
                        if (element == null) break;
                        // Raising a count, or switching endless on, is turned away for a player
                        // who may not take from chests, unless the station feeds itself.
                        if ((delta == InfiniteToggle ? !element.IsInfinite : delta > 0) && !HostGuard.MayTake(sender) && !GetsOwnMaterials(station, element))
                        {
                            CoopLog.Info($"{who} asked for more {craftId} at {station.id}, and may not take from chests: turned away.");
                            break;
                        }
                        if (delta == InfiniteToggle) element.IsInfinite = !element.IsInfinite;
                        else element.Count = Mathf.Clamp(element.Count + delta, 1, 999);
                        // Lowering the count returns any units beyond what the queue still needs.
                        RefundOverpaid(uid, craftId, queue, sender);
                        CoopLog.Info($"{who} changed {craftId}'s count at {station.id}: {(element.IsInfinite ? "endless" : element.Count.ToString())}.");
                        break;
                    }
                    case OpCancel:
                        // While the cancel runs, items the game would drop are caught by
                        // TryRefundInsteadOfDrop and go to the sender.
                        refundActive = true;
                        refundTarget = sender;
                        try { component.Cancel(); }
                        finally { refundActive = false; refundTarget = null; }
                        CoopLog.Info($"{who} cancelled the craft at {station.id}.");
                        break;
                    case OpClear:
                    {
                        var current = component.CurrentCraftElement;
                        // The running craft's taken materials and every pool of this station go
                        // back to the sender, before the queue is emptied.
                        if (current != null && current.IsStarted) Refund(sender, CraftInputField(current));
                        foreach (var key in prepaid.Keys.Where(k => k.StartsWith(uid + "|")).ToList())
                            RefundPrepaid(uid, key.Substring(uid.Length + 1), 0, sender);
                        component.Clear();
                        CoopLog.Info($"{who} cleared {station.id}'s queue.");
                        break;
                    }
                    case OpWork:
                    {
                        reader.ReadValueSafe(out int ticks);
                        component.UpdateManual(ticks);
                        break;
                    }
                    case OpMove:
                    {
                        reader.ReadValueSafe(out int value);
                        var craftId = CoopMessages.ReadString(ref reader);
                        var queue = QueueField(component);
                        var up = value >= 0;
                        // Decodes ClientMove's value: 0 and above is up at that index, -index-1 is
                        // down. A stale index or id changes nothing.
                        var index = up ? value : -value - 1;
                        if (index >= 0 && index < queue.Count && queue[index].CraftId == craftId)
                        {
                            if (up) component.TryElementUpToQueue(queue[index]);
                            else component.TryElementDownToQueue(queue[index]);
                        }
                        break;
                    }
                    case OpContinue:
                    {
                        reader.ReadValueSafe(out int force);
                        component.TryContinueFromQueue(force != 0);
                        break;
                    }
                    case OpStartPaid:
                    {
                        var craftId = CoopMessages.ReadString(ref reader);
                        var units = SafeOdin.Deserialize<List<List<Item>>>(CoopMessages.ReadBytes(ref reader)) ?? new List<List<Item>>();
                        // A start with no items in any unit is refused outright, and nothing is
                        // refunded.
                        if (units.All(unit => unit == null || unit.Count == 0))
                        {
                            CoopLog.Info($"{who} asked to start {craftId} at {station.id} with nothing paid: turned away.");
                            break;
                        }
                        var current = component.CurrentCraftElement;
                        // If the craft isn't the one waiting unstarted here, the payment goes
                        // straight back.
                        if (current == null || current.IsStarted || current.CraftId != craftId)
                        {
                            Refund(sender, units.SelectMany(u => u).ToList());
                            CoopLog.Info($"{who} paid to start {craftId} at {station.id}, but it's not waiting there now: paid back.");
                            break;
                        }
                        AddPrepaid(Key(uid, craftId), units, who);
                        // The pool is filled before continuing, so the start takes the partner's
                        // unit through TryUsePrepaid.
                        if (component.TryContinueFromQueue(true))
                            CoopLog.Info($"{who} started {craftId} at {station.id} with materials from their side.");
                        else
                        {
                            // A failed start returns the newest units, which are the ones just
                            // added.
                            RefundPrepaid(uid, craftId, units.Count, sender);
                            CoopLog.Info($"{who} paid to start {craftId} at {station.id}, but it couldn't start: paid back.");
                        }
                        Applied++;
                        break;
                    }
                    case OpFinishNow:
                    case OpFinishNowPrepared:
                    {
                        // The int slot that ClientSimple always writes is skipped.
                        reader.ReadValueSafe(out int _);
                        var craftId = CoopMessages.ReadString(ref reader);
                        var current = component.CurrentCraftElement;
                        // Finishes only when the running craft has the id this client started,
                        // which guards against a different craft having taken its place.
                        if (current == null || string.IsNullOrEmpty(craftId) || current.CraftId != craftId)
                        {
                            CoopLog.Info($"{who} finished {craftId} at {station.id} on the spot, but {(current == null ? "nothing runs" : current.CraftId + " runs")} there.");
                            break;
                        }
                        // Credits the sender for anything the finish awards.
                        BeginCredit(sender);
                        try
                        {
                            // The prepared variant updates the actual output before finishing.
                            if (op == OpFinishNowPrepared) current.UpdateActualOutputBeforeFinish();
                            component.TryFinishCurCraft();
                        }
                        finally { EndCredit(); }
                        CoopLog.Info($"{who} finished {current.CraftId} at {station.id} on the spot.");
                        break;
                    }
                    case OpFinishAuto:
                        // Collecting a craft that isn't Finished does nothing.
                        if (component.Status != CraftComponentStatus.Finished)
                        {
                            CoopLog.Info($"{who} collected at {station.id}, but nothing was ready there ({component.Status}).");
                            break;
                        }
                        BeginCredit(sender);
                        try { CollectAuto(station, component); }
                        finally { EndCredit(); }
                        CoopLog.Info($"{who} collected the finished craft at {station.id}.");
                        break;
                    case OpDestroyCraft:
                    {
                        // Anything that doesn't unpack as a CraftElement is ignored.
                        var element = SafeOdin.Deserialize<CraftElementBase>(CoopMessages.ReadBytes(ref reader)) as CraftElement;
                        if (element == null) break;
                        MarkPartnerCraft(element);
                        component.AddDestroyCraft(element);
                        CoopLog.Info($"{who} started tearing down {station.id}.");
                        break;
                    }
                    case OpRemoveDestroyCraft:
                        component.RemoveDestroyCraft();
                        CoopLog.Info($"{who} stopped tearing down {station.id}.");
                        break;
                }
            }
            catch (Exception ex)
            {
                CoopLog.Error($"Craft op {op} from {who} at {station.id} failed", ex);
            }
            finally
            {
                ApplyingRemote = false;
            }
            // After every op that got this far, the station's state goes out again on the next
            // scan, even if the op failed.
            sentSignatures.Remove(uid);
        }

        private static void ClientReceive(byte op, ref FastBufferReader reader)
        {
            switch (op)
            {
                case OpRefused:
                {
                    var uid = CoopMessages.ReadString(ref reader);
                    var who = CoopMessages.ReadString(ref reader);
                    // Work not yet sent for the refused station is thrown away.
                    pendingWork.Remove(uid);
                    // Closes this player's craft window if it shows the refused station.
                    if (windowStation?.UniqueId?.Id == uid) CloseCraftWindows();
                    // Pushes the local busy message back, so the host's message isn't shown twice.
                    nextBusyToast = Time.unscaledTime + 2.5f;
                    CoopRunner.Think(who + " is using this station.");
                    CoopLog.Info("The host turned us away from a station: " + who + " is using it.");
                    return;
                }
                case OpHolders:
                {
                    reader.ReadValueSafe(out int count);
                    // The list is replaced whole; an empty broadcast clears every hold.
                    heldBy.Clear();
                    for (var i = 0; i < count; i++)
                    {
                        var uid = CoopMessages.ReadString(ref reader);
                        reader.ReadValueSafe(out ulong client);
                        reader.ReadValueSafe(out float remaining);
                        // Remaining seconds become a deadline on this client's own clock; negative
                        // values count as zero.
                        heldBy[uid] = new KeyValuePair<ulong, float>(client, Time.unscaledTime + Mathf.Max(0f, remaining));
                    }
                    return;
                }
                case OpMayTake:
                {
                    reader.ReadValueSafe(out byte allowed);
                    mayTake = allowed != 0;
                    CoopLog.Info("The host says we may" + (mayTake ? "" : " not") + " take from chests.");
                    return;
                }
                case OpOutput:
                {
                    var from = CoopMessages.ReadString(ref reader);
                    var items = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader));
                    // Outputs that arrive before this client's world is loaded are dropped.
                    if (items != null && items.Count > 0 && CoopSession.ClientInWorld)
                    {
                        GiveMade(items);
                        CoopLog.Info("Got " + string.Join(", ", items.Select(i => $"{i.id} x{i.Count}")) + " from " + from + " in the host's game: into our bag.");
                    }
                    return;
                }
                case OpTechPoints:
                {
                    var pos = CoopMessages.ReadVector3(ref reader);
                    reader.ReadValueSafe(out int red);
                    reader.ReadValueSafe(out int green);
                    reader.ReadValueSafe(out int blue);
                    reader.ReadValueSafe(out int gratitude);
                    // Every field is read before the check, and points arriving outside a loaded
                    // scene are ignored.
                    if (!CoopSession.ClientInWorld || MainGame.PlayerController?.CurrentGameScene == null) return;
                    try
                    {
                        TechPointsSpawner.CreateSpawner(pos, red, green, blue, gratitude);
                        CoopLog.Debug($"Our tech points from the host's game: red {red}, green {green}, blue {blue}, gratitude {gratitude}.");
                    }
                    catch (Exception e)
                    {
                        // If spawning fails, the amounts are added straight to the player's
                        // resources.
                        CoopLog.Warn("Couldn't spawn our tech points (" + e.Message + "); adding them straight away.");
                        var data = MainGame.PlayerData;
                        if (data != null)
                        {
                            if (red > 0) data.AddRes("tech_red", red);
                            if (green > 0) data.AddRes("tech_green", green);
                            if (blue > 0) data.AddRes("tech_blue", blue);
                            if (gratitude > 0) data.AddRes("happiness", gratitude);
                        }
                    }
                    return;
                }
                case OpRefund:
                {
                    var items = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader));
                    if (items != null && items.Count > 0)
                    {
                        GiveToLocalPlayer(items);
                        CoopLog.Info($"Got {items.Count} stacks back from the host.");
                    }
                    return;
                }
                case OpProgress:
                    ReceiveProgress(ref reader);
                    return;
                case OpState:
                {
                    // States are ignored until this client's world is loaded.
                    if (!CoopSession.ClientInWorld) return;
                    var uid = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int signature);
                    var payload = CoopMessages.ReadBytes(ref reader);
                    var hash = PayloadHash(payload);
                    // Skipped only when both the signature and the payload hash match what was
                    // last applied. Removing the payload hash forces the next state through.
                    if (appliedSignatures.TryGetValue(uid, out var lastSignature) && lastSignature == signature &&
                        appliedPayloads.TryGetValue(uid, out var lastHash) && lastHash == hash) return;
                    var station = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                    var component = station?.CraftComponent;
                    if (component == null) return;
                    try
                    {
                        // Both hashes are stored only after the state has applied without error,
                        // so a failed state is tried again next time.
                        var state = SafeOdin.Deserialize<CraftState>(payload);
                        ApplyState(component, state);
                        MirrorZombieWork(station, component);
                        appliedSignatures[uid] = signature;
                        appliedPayloads[uid] = hash;
                        Applied++;
                    }
                    catch (Exception e) { CoopLog.Error("Applying " + station.id + "'s craft state failed", e); }
                    return;
                }
            }
        }

        public static void Tick()
        {
            // Runs on every side. A client then only sends batches and clears stale queued-ahead
            // crafts.
            TickWindowClaim();
            if (CoopSession.Role == CoopRole.Client)
            {
                FlushWork();
                FlushCounts();
                if (queuedAhead.Count > 0) DropStaleAhead();
                return;
            }
            if (HostActive && Time.unscaledTime >= nextHolders)
            {
                // Holders and chest permissions go out at most every 0.4 seconds.
                nextHolders = Time.unscaledTime + 0.4f;
                SendHolders();
                SendMayTake();
            }
            // Requested states and paid starts go out every tick, ahead of the scan's
            // StateInterval gap.
            if (sendSoon.Count > 0) SendSoonStates();
            if (paidStarts.Count > 0) StartPaidCrafts();
            if (!HostActive || !CoopSession.IsInGame || Time.unscaledTime < nextState) return;
            nextState = Time.unscaledTime + StateInterval;
            // Only the scenes where partners are.
            var scenes = new HashSet<string>(CoopSession.ReadyClients.Select(c => PlayerSync.Get(c)?.Scene).Where(s => !string.IsNullOrEmpty(s)));
            foreach (var sceneId in scenes)
            {
                var scene = MainGame.WorldData?.GetGameSceneDataById(sceneId);
                if (scene == null) continue;
                var list = scene.wgoDataList;
                for (var i = 0; i < list.Count; i++)
                {
                    var station = list[i];
                    var component = station?.CraftComponent;
                    if (component == null || station.UniqueId == null) continue;
                    var uid = station.UniqueId.Id;
                    var signature = Signature(component);
                    var progress = ProgressSignature(component);
                    var known = sentSignatures.TryGetValue(uid, out var sent);
                    var busy = QueueField(component).Count > 0;
                    // With the signature unchanged, a busy station that had progress packets gets
                    // a full state every FullRefreshSeconds; otherwise a progress packet goes out
                    // when the progress hash moved.
                    if (known && sent == signature)
                    {
                        if (busy && progressedSinceFull.Contains(uid) && sentFullAt.TryGetValue(uid, out var fullAt) && Time.unscaledTime - fullAt >= FullRefreshSeconds)
                        {
                            SendState(station, component, signature);
                            sentProgress[uid] = progress;
                        }
                        else if (!sentProgress.TryGetValue(uid, out var lastProgress) || lastProgress != progress)
                        {
                            sentProgress[uid] = progress;
                            SendProgress(station, component, signature);
                        }
                    }
                    else
                    {
                        // A changed signature is always recorded. It is sent if the station was
                        // known, is busy, isn't idle, or ever had a full state, so idle empty
                        // stations are never sent.
                        sentSignatures[uid] = signature;
                        sentProgress[uid] = progress;
                        if (known || busy || component.Status != CraftComponentStatus.Idle || sentFullAt.ContainsKey(uid))
                            SendState(station, component, signature);
                    }
                }
            }
        }

        // Each client is told whether it may take from chests whenever that changes.
        private static void SendMayTake()
        {
            // Checks every ready client each round, but sends only on a change or to a client not
            // yet told.
            foreach (var client in CoopSession.ReadyClients)
            {
                var allowed = HostGuard.MayTake(client);
                if (toldMayTake.TryGetValue(client, out var told) && told == allowed) continue;
                toldMayTake[client] = allowed;
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(OpMayTake);
                    w.WriteValueSafe((byte)(allowed ? 1 : 0));
                    CoopMessages.SendTo("GK2Coop.Crafts", client, w, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        public static void SendStateSoon(WgoData data)
        {
            // Host only; marks a station with a craft component to be sent whole on the next tick.
            if (!HostActive) return;
            if (data?.CraftComponent != null && data.UniqueId != null) sendSoon.Add(data.UniqueId.Id);
        }

        private static void SendSoonStates()
        {
            // Copied and cleared first. The hashes are recorded too, so the scan doesn't send the
            // same state again.
            var uids = sendSoon.ToList();
            sendSoon.Clear();
            if (!HostActive) return;
            foreach (var uid in uids)
            {
                var station = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                var component = station?.CraftComponent;
                if (component == null) continue;
                var signature = Signature(component);
                sentSignatures[uid] = signature;
                sentProgress[uid] = ProgressSignature(component);
                SendState(station, component, signature);
            }
        }

        // Hash of everything in a station's state except the numbers that move every tick.
        private static int Signature(CraftComponent component)
        {
            // Each value is folded in with hash * 31 + value; int arithmetic wraps silently.
            var hash = 17;
            hash = hash * 31 + (int)StatusField(component);
            hash = hash * 31 + CurIdxField(component);
            hash = hash * 31 + PrevQueueCountField(component);
            hash = hash * 31 + (PreFinishField(component) ? 1 : 0);
            // The tick duration counts to hundredths, so changes under 0.005 don't alter the
            // signature.
            hash = hash * 31 + Mathf.RoundToInt(TickDurationField(component) * 100f);
            foreach (var element in QueueField(component))
            {
                if (element == null) { hash *= 31; continue; }
                // Craft ids go in by string hash. Both the hash and its comparison happen on the
                // host, so the value never needs to match across machines.
                hash = hash * 31 + (element.CraftId?.GetHashCode() ?? 0);
                hash = hash * 31 + element.Count;
                hash = hash * 31 + (element.IsStarted ? 1 : 0) + (element.IsFinished ? 2 : 0) + (PausedField(element) ? 4 : 0) +
                       (RequirementsTakenField(element) ? 8 : 0) + (element.IsPreFinishUpdated ? 16 : 0) + (element.IsInfinite ? 32 : 0);
                hash = hash * 31 + (int)ElementStatusField(element);
                hash = hash * 31 + element.TotalProgressTicks;
                // The taken materials count too, so a refund or a new input resends the state.
                foreach (var item in CraftInputField(element) ?? new List<Item>())
                    hash = hash * 31 + (item?.id?.GetHashCode() ?? 0) + (item?.Count ?? 0);
                hash = hash * 31 + (element.PreOutputItems?.Count ?? 0);
            }
            return hash;
        }

        // Hash of the numbers that move every tick.
        private static int ProgressSignature(CraftComponent component)
        {
            var hash = 17;
            hash = hash * 31 + ZombieTicksField(component);
            // Timers are floored to coarse steps, so small moves don't send packets. The tick time
            // uses quarter seconds, e.g. 1.3 and 1.49 both give 5 and 1.5 gives 6; the other
            // timers use half seconds.
            hash = hash * 31 + Mathf.FloorToInt(TickTimeField(component) * 4f);
            hash = hash * 31 + Mathf.FloorToInt(RestartTimerField(component) * 2f);
            hash = hash * 31 + Mathf.FloorToInt(FinishHeldField(component) * 2f);
            var element = component.CurrentCraftElement;
            if (element != null)
            {
                hash = hash * 31 + element.ProgressTicks;
                hash = hash * 31 + element.FailedProgressTicks;
                hash = hash * 31 + element.SucceededProgressTicks;
            }
            return hash;
        }

        private static void SendProgress(WgoData station, CraftComponent component, int signature)
        {
            var element = component.CurrentCraftElement;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpProgress);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                w.WriteValueSafe(signature);
                w.WriteValueSafe(TickTimeField(component));
                w.WriteValueSafe(ZombieTicksField(component));
                w.WriteValueSafe(RestartTimerField(component));
                w.WriteValueSafe(FinishHeldField(component));
                w.WriteValueSafe(element?.ProgressTicks ?? 0);
                w.WriteValueSafe(element?.FailedProgressTicks ?? 0);
                w.WriteValueSafe(element?.SucceededProgressTicks ?? 0);
                // Sent unreliably, as the next packet or full state replaces it.
                CoopMessages.SendToReadyClients("GK2Coop.Crafts", w, NetworkDelivery.UnreliableSequenced);
            }
            progressedSinceFull.Add(station.UniqueId.Id);
            Sent++;
        }

        // Progress applies only on top of the full state it was measured against.
        private static void ReceiveProgress(ref FastBufferReader reader)
        {
            var uid = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int signature);
            reader.ReadValueSafe(out float tickTime);
            reader.ReadValueSafe(out int zombieTicks);
            reader.ReadValueSafe(out float restartTimer);
            reader.ReadValueSafe(out float finishHeld);
            reader.ReadValueSafe(out int progressTicks);
            reader.ReadValueSafe(out int failedTicks);
            reader.ReadValueSafe(out int succeededTicks);
            // Every field is read first. Nothing is applied unless this client's last full state
            // has the same signature.
            if (!CoopSession.ClientInWorld || !appliedSignatures.TryGetValue(uid, out var applied) || applied != signature) return;
            var component = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid))?.CraftComponent;
            if (component == null) return;
            TickTimeField(component) = tickTime;
            ZombieTicksField(component) = zombieTicks;
            RestartTimerField(component) = restartTimer;
            FinishHeldField(component) = finishHeld;
            var element = component.CurrentCraftElement;
            if (element != null)
            {
                ProgressTicksField(element) = progressTicks;
                FailedTicksField(element) = failedTicks;
                SucceededTicksField(element) = succeededTicks;
                // Raised so open windows redraw the new progress.
                Raise(component, "OnCraftCurProgressNormalizedChanged", element.ProgressTimeNormalized);
            }
            Raise(component, "OnZombieSubTicksChanged", zombieTicks);
            // The next full state is applied even if it matches the last one, since progress here
            // moved past it.
            appliedPayloads.Remove(uid);
            Applied++;
        }

        private static int PayloadHash(byte[] bytes)
        {
            var hash = -2128831035;
            // Each byte is XORed in and then multiplied, in wrapping int arithmetic. A null
            // payload hashes like an empty one.
            foreach (var b in bytes ?? new byte[0]) hash = (hash ^ b) * 16777619;
            return hash;
        }

        private static void SendState(WgoData station, CraftComponent component, int signature)
        {
            // Carries the whole queue and every field Signature and ProgressSignature read, so one
            // state rebuilds the station.
            var state = new CraftState
            {
                queue = QueueField(component).ToList(),
                curIdx = CurIdxField(component),
                status = (int)StatusField(component),
                prevQueueCount = PrevQueueCountField(component),
                restartQueueTimer = RestartTimerField(component),
                autoCraftTickDuration = TickDurationField(component),
                currentAutoCraftTickTime = TickTimeField(component),
                zombieSubTicks = ZombieTicksField(component),
                hasPreFinishUpdate = PreFinishField(component),
                finishHeldTimer = FinishHeldField(component)
            };
            byte[] bytes;
            try { bytes = SerializationUtility.SerializeValue(state, DataFormat.Binary); }
            catch (Exception e) { CoopLog.Error("Packing " + station.id + "'s craft state failed", e); return; }
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpState);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                w.WriteValueSafe(signature);
                CoopMessages.WriteBytes(ref w, bytes);
                CoopMessages.SendToReadyClients("GK2Coop.Crafts", w, NetworkDelivery.ReliableSequenced);
            }
            // Resets the five-second refresh clock and the progress flag.
            sentFullAt[station.UniqueId.Id] = Time.unscaledTime;
            progressedSinceFull.Remove(station.UniqueId.Id);
            Sent++;
        }

        // The host's state replaces this client's copy of the station, and the game's events tell its windows.
        private static void ApplyState(CraftComponent component, CraftState state)
        {
            // The old queue is copied before it is replaced, so its elements can be reported
            // removed.
            var craftable = CraftableField(component);
            var oldQueue = QueueField(component).ToList();
            var newQueue = state.queue ?? new List<CraftElementBase>();
            // The host's state replaces any crafts queued ahead, which are then no longer tracked.
            queuedAhead.Remove(component);
            aheadElements.Remove(component);
            // Queues compare by craft id, count and started flag only.
            var queueChanged = QueueKey(oldQueue) != QueueKey(newQueue);
            // The host's elements are bound to this client's station.
            foreach (var element in newQueue) element?.BindCraftable(craftable);
            foreach (var element in oldQueue)
            {
                payableHere.Remove(element);
                // Old elements are reported removed before the list is swapped and the new ones
                // reported added, so windows rebuild their rows.
                Raise(component, "OnCraftRemovedFromQueue", element);
            }
            QueueField(component) = newQueue;
            CurIdxField(component) = state.curIdx;
            PrevQueueCountField(component) = state.prevQueueCount;
            RestartTimerField(component) = state.restartQueueTimer;
            TickDurationField(component) = state.autoCraftTickDuration;
            TickTimeField(component) = state.currentAutoCraftTickTime;
            ZombieTicksField(component) = state.zombieSubTicks;
            PreFinishField(component) = state.hasPreFinishUpdate;
            FinishHeldField(component) = state.finishHeldTimer;
            foreach (var element in newQueue) Raise(component, "OnCraftAddedToQueue", element);
            var status = (CraftComponentStatus)state.status;
            // The status is set through the property while ApplyingRemote is on, so hooks on its
            // setter can tell it came from the host.
            ApplyingRemote = true;
            try
            {
                if (StatusField(component) != status) AccessTools.Property(typeof(CraftComponent), "Status").SetValue(component, status);
                else if (queueChanged) Raise(component, "OnStatusChanged", status);
            }
            finally { ApplyingRemote = false; }
            Raise(component, "OnCurCraftIndexUpdate");
            var current = component.CurrentCraftElement;
            if (current != null) Raise(component, "OnCraftCurProgressNormalizedChanged", current.ProgressTimeNormalized);
            Raise(component, "OnZombieSubTicksChanged", state.zombieSubTicks);
            ModCompat.AutopsyStateArrived(component);
            var body = MainGame.PlayerController?.PhysicalBody;
            // Within 8 units, the same reach as NearStation, this player's payable statuses are
            // laid back over the host's.
            if (craftable is WgoData station && body != null && (body.transform.position - station.Position).sqrMagnitude <= 64f)
                ClientKeepsStatuses(component);
        }

        // A worker zombie is shown working on this client while the host's station runs.
        private static void MirrorZombieWork(WgoData station, CraftComponent component)
        {
            // Only stations whose worker is a zombie are mirrored.
            if (!(station.Worker is ZombieWgoData zombie)) return;
            var working = component.Status == CraftComponentStatus.InProgress;
            var activity = ZombieActivityField(zombie);
            // A working station whose zombie has no activity gets a display activity, remembered
            // in shownWork.
            if (working && activity == null)
            {
                ZombieActivityField(zombie) = new ZombieCraftActivity(station, zombie);
                shownWork.Add(zombie);
            }
            else if (!working && activity != null && shownWork.Remove(zombie))
                ZombieActivityField(zombie) = null;
            else
                return;
            RefreshDrawers(station);
            RefreshDrawers(zombie);
        }

        private static void RefreshDrawers(WgoData data)
        {
            try
            {
                // Redraws the conditional drawers and widgets of the object's view, when one is
                // loaded; failures are only logged.
                var view = data?.UniqueId != null ? GameScene.GetWgoViewGlobal(data.UniqueId) : null;
                if (view == null) return;
                foreach (var drawer in view.GetComponentsInChildren<ConditionalDrawer>()) drawer.UpdateVisualsByConditions();
                view.DrawWidgets();
            }
            catch (Exception e) { CoopLog.Debug("Redrawing " + data?.id + " failed: " + e.Message); }
        }

        private static string QueueKey(List<CraftElementBase> queue) =>
            string.Join("|", queue.Select(e => e == null ? "-" : $"{e.CraftId}:{e.Count}:{(e.IsStarted ? 1 : 0)}"));

        private static void Raise(CraftComponent component, string eventName, params object[] args)
        {
            try
            {
                (AccessTools.Field(typeof(CraftComponent), eventName)?.GetValue(component) as Delegate)?.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Raising " + eventName + " on a mirrored station failed: " + (e.InnerException ?? e).Message);
            }
        }

        public static string Describe() =>
            $"stationsSent={sentSignatures.Count} applied={appliedSignatures.Count} prepaidPools={prepaid.Count(p => p.Value.Count > 0)} sent={Sent} recv={Applied}";

        [Serializable]
        public class CraftState
        {
            public List<CraftElementBase> queue;
            public int curIdx;
            public int status;
            public int prevQueueCount;
            public float restartQueueTimer;
            public float autoCraftTickDuration;
            public float currentAutoCraftTickTime;
            public int zombieSubTicks;
            public bool hasPreFinishUpdate;
            public float finishHeldTimer;
        }

        [Serializable]
        public class PrepaidUnit
        {
            public string Name;
            public List<Item> Items;
        }

        [Serializable]
        public class SavedPrepaid
        {
            public int version = 1;
            public List<string> keys = new List<string>();
            public List<List<PrepaidUnit>> units = new List<List<PrepaidUnit>>();
        }

        private sealed class PendingCount
        {
            public string Uid;
            public int Index;
            public string CraftId;
            public int Delta;
        }

        private class Holder
        {
            public ulong Client;
            public float LastAction;
        }
    }
}
