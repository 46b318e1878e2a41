using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Conveyor pieces keep their connections on the pieces themselves
    /// (ConveyorComponent's connector lists and the hard-connected pieces), not in
    /// any system. So the placing side ships the finished pieces' link records:
    /// a client to the host, the host to every ready client. The receiving game
    /// puts them on the same piece, matched by uid, and rebuilds its conveyor cache
    /// (ConveyorSystem.ReconstructConveyorsCache).
    ///
    /// When the host finishes a piece for a client and what lies beside it is not
    /// loaded on the host, the client is asked to connect the piece itself
    /// (ConveyorBuildPointer) and sends the resulting links back.
    /// </summary>
    internal static class ConveyorLinks
    {
        /// <summary>
        /// This is the first byte of each message on the GK2Coop.Conveyors channel and tells the
        /// handler apart. The values must be the same on every side.
        /// </summary>
        public const byte OpLinks = 3;
        public const byte OpHostLinks = 4;
        public const byte OpLinkHere = 5;
        public const byte OpSlot = 6;

        // a short wait before a placed piece's links are sent, so its place
        // message goes first
        private const float SendAfterSeconds = 0.5f;

        // how long the host waits after finishing a piece for a client before
        // checking whether that client has to connect it
        private const float AskAfterSeconds = 0.75f;
        private const float BuiltReach = 6f;
        private const float WaitForPiecesSeconds = 4f;
        private const float BesideWorkbench = 4f;
        private const string NotRemovable = "conveyor_build_is_not_removable";
        private const int SendChunk = 60;

        // on a client: pieces placed here, and when their links can go
        private static readonly Dictionary<string, float> placed = new Dictionary<string, float>();

        // on the host: the links a partner sent, waiting for their pieces
        private static readonly List<Waiting> waiting = new List<Waiting>();

        // unique ids of the lifted build's belt neighbours
        private static readonly HashSet<string> liftNeighbours = new HashSet<string>();

        // every conveyor piece whose links the host has sent after a change
        private static readonly HashSet<string> movedPieces = new HashSet<string>();

        // a client became ready while a move was up
        private static bool readyDuringMove;

        // on the host: pieces it placed itself, and when their links can go
        private static readonly Dictionary<string, float> hostPlaced = new Dictionary<string, float>();

        /// <summary>The client the host is finishing a build for, if any.</summary>
        public static ulong? FinishedBy;

        // on the host: pieces finished for a client - that client, and when to check them
        private static readonly Dictionary<string, KeyValuePair<ulong, float>> built =
            new Dictionary<string, KeyValuePair<ulong, float>>();

        // on the host: pieces a client was asked to connect
        private static readonly HashSet<string> askedToLink = new HashSet<string>();

        // on a client: pieces the host asked us to connect, and until when to wait for them
        private static readonly Dictionary<string, float> linkHere = new Dictionary<string, float>();

        // set while a partner's slot choice is applied, so it isn't sent back
        private static bool applyingSlot;

        // cached answers of Orphaned, and until when they hold
        private static readonly Dictionary<string, KeyValuePair<bool, float>> orphanChecked = new Dictionary<string, KeyValuePair<bool, float>>();

        /// <summary>How long an orphan answer is kept - the belt ticks a few times a second.</summary>
        private const float OrphanCheckSeconds = 1f;

        public static int Linked { get; private set; }

        public static int CleanedUp { get; private set; }

        private static readonly AccessTools.FieldRef<ConveyorWgoData, ConveyorComponent>
            ComponentField = AccessTools.FieldRefAccess<ConveyorWgoData, ConveyorComponent>("conveyorComponent");

        private static readonly MethodInfo ReconstructMethod =
            AccessTools.Method(typeof(ConveyorSystem), "ReconstructConveyorsCache");

        private static readonly HashSet<Type> LinkTypes = new HashSet<Type>
        {
            typeof(SGuid),
            typeof(List<SGuid>),
            typeof(List<ConveyorConnectionData>),
            typeof(List<Direction>),
            typeof(List<ConveyorChestSlotData>)
        };

        /// <summary>
        /// This clears all queues, flags and counters, so no state carries over from one session to
        /// the next.
        /// </summary>
        public static void Reset()
        {
            placed.Clear();
            waiting.Clear();
            liftNeighbours.Clear();
            movedPieces.Clear();
            readyDuringMove = false;
            hostPlaced.Clear();
            FinishedBy = null;
            built.Clear();
            askedToLink.Clear();
            linkHere.Clear();
            applyingSlot = false;
            Linked = 0;
            CleanedUp = 0;
        }

        // the fields are declared down the component's hierarchy
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // DeclaredOnly returns each level's own fields once, including a base class's private
            // fields, which GetFields on the derived type would not return.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                  BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        // every Guid a component points at - its reference fields
        private static IEnumerable<SGuid> LinkedIds(ConveyorComponent component)
        {
            foreach (var field in Fields(component.GetType()))
            {
                // The piece's own id is skipped, so it never counts as a link to itself.
                if (field.Name == "wgoDataUniqueId")
                    continue; // the component's own piece

                var value = field.GetValue(component);
                // Only SGuid and List<SGuid> fields count, and empty Guids are skipped.
                if (value is SGuid guid)
                {
                    if (!SGuid.IsNullOrEmpty(guid))
                        yield return guid;
                    continue;
                }

                if (value is List<SGuid> ids)
                    foreach (var id in ids.Where(id => !SGuid.IsNullOrEmpty(id)))
                        yield return id;
            }
        }

        // the workbenches in the piece's scene whose links name the piece
        private static List<ConveyorWgoData> BenchesNaming(ConveyorWgoData piece)
        {
            var scene = MainGame.WorldData?.GetGameSceneDataById(piece.WorldId);
            // If there is no world or no scene, the result is an empty list, never null.
            return scene?.wgoDataList?.OfType<ConveyorWgoData>()
                .Where(b => b.ConveyorComponent is ConveyorWorkbenchComponent
                            && LinkedIds(b.ConveyorComponent).Any(id => id.Guid == piece.UniqueId.Guid))
                       .ToList() ?? new List<ConveyorWgoData>();
        }

        /// <summary>
        /// A conveyor piece was placed: queue its links to be sent a moment later
        /// (on the host to the clients, on a client to the host).
        /// </summary>
        public static void OnLinked(Wgo built)
        {
            if (!(built?.Data is ConveyorWgoData conveyor) || conveyor.UniqueId == null || conveyor.isTempObject)
                return;

            if (CoopSession.Role == CoopRole.Host)
            {
                // The host has no ApplyingRemote check. Every non-temporary piece it sees placed
                // is queued.
                hostPlaced[conveyor.UniqueId.Id] = Time.unscaledTime + SendAfterSeconds;
                return;
            }

            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value)
                return;

            // Links applied from the host set ApplyingRemote, so they are not queued here and
            // echoed back.
            if (WorldSync.ApplyingRemote)
                return;

            placed[conveyor.UniqueId.Id] = Time.unscaledTime + SendAfterSeconds;
        }

        public static void Tick()
        {
            if (placed.Count > 0) TickPlaced();
            if (hostPlaced.Count > 0) TickHostPlaced();
            if (built.Count > 0) TickBuilt();
            if (linkHere.Count > 0) TickLinkHere();
            if (waiting.Count > 0) TickWaiting();
        }

        /// <summary>
        /// The host's own placed pieces (host): once their wait is over, send them
        /// with the pieces they link to and the workbenches naming them to every
        /// ready client. Not while a move is up.
        /// </summary>
        private static void TickHostPlaced()
        {
            if (CoopSession.Role != CoopRole.Host) { hostPlaced.Clear(); return; }
            // Due pieces stay queued while a move is up and go out once it lands.
            if (BuildMoveHelper.HasActiveMove) return;

            var moved = new HashSet<string>();
            foreach (var uid in hostPlaced.Where(p => Time.unscaledTime >= p.Value)
                                      .Select(p => p.Key).ToList())
            {
                hostPlaced.Remove(uid);
                if (!(MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece)
                    || piece.ConveyorComponent == null)
                    continue;

                moved.Add(uid);
                // Each piece goes out with the pieces it links or is hard-linked to and the
                // workbenches naming it, so clients get both ends of every link.
                moved.UnionWith(LinkedIds(piece.ConveyorComponent).Concat(piece.HardConnectedWGOs)
                                .Select(id => id.Id));
                moved.UnionWith(BenchesNaming(piece).Select(bench => bench.UniqueId.Id));
            }

            if (moved.Count > 0)
            {
                movedPieces.UnionWith(moved);
                SendHostLinks(moved, null);
            }
        }

        private static void TickPlaced()
        {
            // Leaving the world drops anything queued.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
            {
                placed.Clear();
                return;
            }

            var ready = placed.Where(p => Time.unscaledTime >= p.Value).Select(p => p.Key).ToList();
            if (ready.Count == 0)
                return;

            // the pieces plus the ones they're hard-linked or connected to,
            // so the batch holds the full links
            var changes = new Dictionary<string, ConveyorWgoData>();

            foreach (var uid in ready)
            {
                placed.Remove(uid);

                if (!(MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece)
                    || piece.ConveyorComponent == null)
                    continue;

                // The dictionary is keyed by uid, so a piece reached several ways is sent once.
                changes[uid] = piece;

                foreach (var id in LinkedIds(piece.ConveyorComponent).Concat(piece.HardConnectedWGOs))
                {
                    // a linked Guid can point at a non-conveyor, so only conveyor pieces go
                    if (!(MainGame.WorldData.GetWgoData(id) is ConveyorWgoData linked)
                        || linked.ConveyorComponent == null)
                        continue;

                    changes[linked.UniqueId.Id] = linked;
                }

                // and the workbenches whose links name the piece
                foreach (var bench in BenchesNaming(piece))
                    changes[bench.UniqueId.Id] = bench;
            }

            if (changes.Count == 0)
                return;

            // whatever new objects we buffered must reach the host first
            WorldSync.FlushNewObjects();

            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                writer.WriteValueSafe(OpLinks);
                writer.WriteValueSafe(changes.Count);

                foreach (var entry in changes)
                {
                    // whether this is one of the pieces we placed ourselves
                    writer.WriteValueSafe((byte) (ready.Contains(entry.Key) ? 1 : 0));
                    WritePiece(ref writer, entry.Key, entry.Value);
                }

                CoopMessages.SendToHost("GK2Coop.Conveyors", writer, NetworkDelivery.ReliableFragmentedSequenced);
            }

            CoopLog.Info($"Sent the links of {changes.Count} conveyor piece(s) we placed or linked to the host " +
                         $"({string.Join(", ", changes.Values.Select(p => p.id).Distinct())}).");
        }

        private static void WritePiece(ref FastBufferWriter writer, string uid, ConveyorWgoData piece)
        {
            // Every piece is written as its uid, its serialized component, then its hard links.
            // OnLinks and OnHostLinks read them back in this order.
            CoopMessages.WriteString(ref writer, uid);
            CoopMessages.WriteBytes(ref writer,
                SerializationUtility.SerializeValue(piece.ConveyorComponent, DataFormat.Binary));
            CoopMessages.WriteBytes(ref writer,
                SerializationUtility.SerializeValue(piece.HardConnectedWGOs.ToList(), DataFormat.Binary));
        }

        /// <summary>A client's placed pieces (host): keep their links until the pieces they name are here.</summary>
        public static void OnLinks(ulong sender, ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            // One set is shared by every entry from this message and fills as the loop reads on.
            // An entry added early still sees uids flagged later in the same batch, because it
            // holds the same set.
            var placedHere = new HashSet<string>();
            // where the placing client's player stands, if known
            var origin = PlayerSync.Get(sender) is { HasState: true } player ? player.Target : (Vector3?) null;

            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out byte sent);
                var uid = CoopMessages.ReadString(ref reader);
                var links = CoopMessages.ReadBytes(ref reader);
                var hard = CoopMessages.ReadBytes(ref reader);

                // A non-host still reads every field, so the reader stays in step with the
                // message.
                if (CoopSession.Role != CoopRole.Host)
                    continue;

                if (sent != 0)
                    placedHere.Add(uid);

                waiting.Add(new Waiting
                {
                    Sender = sender,
                    Uid = uid,
                    Links = links,
                    Hard = ReadHard(hard),
                    Until = Time.unscaledTime + WaitForPiecesSeconds,
                    Placed = placedHere,
                    From = origin
                });
            }

            // This applies at once any entries whose pieces are already here, rather than waiting
            // a frame.
            TickWaiting();
        }

        private static List<SGuid> ReadHard(byte[] hard)
        {
            // Bad or missing bytes give an empty list, never null.
            try { return SafeOdin.Deserialize<List<SGuid>>(hard) ?? new List<SGuid>(); }
            catch { return new List<SGuid>(); }
        }

        private class Waiting
        {
            public ulong Sender;
            public string Uid;
            public byte[] Links;
            public List<SGuid> Hard;
            public float Until;
            public HashSet<string> Placed;
            public Vector3? From;                                                       // the placing client's player, where it stood

            /// <summary>Pieces a host move has landed since these links arrived.</summary>
            public readonly HashSet<string> Landed = new HashSet<string>();
        }

        private static void TickWaiting()
        {
            if (CoopSession.Role != CoopRole.Host) { waiting.Clear(); return; }

            var any = false;
            var swept = new HashSet<string>();                                          // sent on to the clients afterwards

            foreach (var entry in waiting.ToList())
            {
                var piece = MainGame.WorldData?.GetWgoData(SGuid.Parse(entry.Uid)) as ConveyorWgoData;

                ConveyorComponent links = null;
                // A failed read leaves links null, and the entry is then dropped with a log line.
                try { links = SafeOdin.Deserialize<ConveyorComponent>(entry.Links); }
                catch (Exception e) { CoopLog.Warn($"Reading a partner's conveyor links for {entry.Uid} failed: {e.Message}"); }

                // This is true only when the links parsed and every named Guid, hard links
                // included, resolves in this world. Null links give false.
                var targets = links != null
                              && LinkedIds(links).Concat(entry.Hard).All(id => MainGame.WorldData?.GetWgoData(id) != null);

                // not while the piece or one it names is lifted by a move
                if ((links != null && BuildMoveHelper.IsLifted(SGuid.Parse(entry.Uid)))
                    || (links != null && LinkedIds(links).Concat(entry.Hard).Any(BuildMoveHelper.IsLifted)))
                    continue;

                // once the piece and everything it names are here, the wait is
                // over, or the links can't be read at all
                if ((piece != null && targets) || Time.unscaledTime >= entry.Until || links == null)
                {
                    waiting.Remove(entry);
                    // The entry is gone from the list either way. If a host move already placed
                    // this piece, the host's own links stand and nothing is applied.
                    if (entry.Landed.Contains(entry.Uid)) continue;                     // a host move already landed this piece

                    // Nothing is applied unless the piece is here with a component of the same
                    // type as the links.
                    if (piece?.ConveyorComponent == null || links == null
                        || links.GetType() != piece.ConveyorComponent.GetType())
                    {
                        CoopLog.Info($"A partner's conveyor links for {entry.Uid}: " +
                                     (piece == null ? "that piece isn't here" : "not the same kind of piece here") +
                                     "; left as they are.");
                    }
                    // the links only land on a piece near where the sender stood
                    else if (HostGuard.Near(entry.Sender, piece.Position, piece.id, 100f, entry.From))
                    {
                        // The sender placed a piece the host had asked it to connect. The result
                        // is swept out to every client, and the ask is cleared at the end.
                        if (entry.Placed.Overlaps(askedToLink))
                            swept.Add(entry.Uid);

                        // A neighbour of the sender's pieces keeps its own links. It only gains
                        // links that name a piece the sender placed and that no host move has
                        // landed since.
                        if (!entry.Placed.Contains(entry.Uid))
                        {
                            AddLinks(piece, links, entry.Hard, id => entry.Placed.Contains(id) && !entry.Landed.Contains(id));
                            if (entry.Landed.Count > 0)
                                swept.Add(entry.Uid);
                        }
                        else if (entry.Landed.Count == 0 && targets)
                            TakeLinks(piece, links, entry.Hard);
                        else
                        {
                            // This is the sender's own piece, but a move landed something it names
                            // or a target is missing. Only the links that resolve and were not
                            // landed are added, and the result goes back out to the clients.
                            AddLinks(piece, links, entry.Hard, id => !entry.Landed.Contains(id));
                            swept.Add(entry.Uid);
                        }

                        any = true;
                    }
                }
            }

            // The cache is rebuilt once after all entries, not once per piece. Reflection wraps a
            // thrown error in an outer exception, so the inner message is logged.
            if (any)
                try { ReconstructMethod?.Invoke(MainGame.Instance.conveyorSystem, null); }
                catch (Exception e) { CoopLog.Warn($"Rebuilding the conveyors after a partner's links failed: {e.InnerException?.Message ?? e.Message}"); }

            // send the swept pieces' links on to the clients
            if (swept.Count > 0)
            {
                // Swept pieces join movedPieces, so a client that becomes ready later also gets
                // them.
                movedPieces.UnionWith(swept);
                SendHostLinks(swept, null);
                // Only the swept uids leave askedToLink, and asks still unanswered stay.
                askedToLink.ExceptWith(swept);
            }
        }

        /// <summary>
        /// Take the sender's link fields and hard-connected pieces wholesale;
        /// fields holding resolved pieces are reset for the conveyor cache to refill.
        /// </summary>
        private static void TakeLinks(ConveyorWgoData piece, ConveyorComponent links, List<SGuid> hard)
        {
            var dest = piece.ConveyorComponent;
            foreach (var field in Fields(dest.GetType()))
            {
                if (field.Name == "wgoDataUniqueId" || field.Name == "wgoData")
                    continue;

                var type = field.FieldType;
                var value = field.GetValue(links);

                // These fields are set to the instances from the freshly deserialized component,
                // so the piece ends up holding those lists.
                if (LinkTypes.Contains(type))
                {
                    field.SetValue(dest, value);
                    continue;
                }

                // Caches of resolved pieces are emptied, not copied, because the sender's resolved
                // objects are not this world's. AddConveyorObject and the cache rebuild fill them
                // again. Fields of any other type are left as they were.
                if (type == typeof(List<ConveyorWgoData>))
                    field.SetValue(dest, new List<ConveyorWgoData>());
                else if (type == typeof(Dictionary<SGuid, ConveyorWgoData>))
                    field.SetValue(dest, new Dictionary<SGuid, ConveyorWgoData>());
                else if (type == typeof(ConveyorWgoData))
                    field.SetValue(dest, null);
            }

            // Hard links are merged, not replaced: existing ones stay and only Guids not already
            // present are added.
            if (hard != null)
                foreach (var id in hard.Where(h => !piece.HardConnectedWGOs.Any(g => g.Guid == h.Guid)))
                    piece.HardConnectedWGOs.Add(new SGuid(id.Guid));                    // a copy, not the sender's instance

            Refresh(piece);
        }

        /// <summary>
        /// Take a piece's links away entirely: every reference, connection,
        /// direction and chest slot is cleared, and the fields holding resolved
        /// pieces are reset.
        /// </summary>
        public static void Unlink(ConveyorWgoData piece)
        {
            var dest = piece.ConveyorComponent;

            if (dest == null)
                return;

            foreach (var field in Fields(dest.GetType()))
            {
                if (field.Name == "wgoDataUniqueId" || field.Name == "wgoData")
                    continue;

                var type = field.FieldType;
                var value = field.GetValue(dest);

                // Reference fields become null and lists are cleared in place, so the component
                // keeps the same list instances.
                if (type == typeof(SGuid)) { field.SetValue(dest, null); continue; }
                if (value is List<SGuid> ids) { ids.Clear(); continue; }
                if (value is List<ConveyorConnectionData> connections) { connections.Clear(); continue; }
                if (value is List<Direction> directions) { directions.Clear(); continue; }
                // Chest slots are cleared one by one, not removed, so the slot count stays the
                // same.
                if (value is List<ConveyorChestSlotData> slots) { slots.ForEach(slot => slot?.Clear()); continue; }
                if (type == typeof(List<ConveyorWgoData>)) { field.SetValue(dest, new List<ConveyorWgoData>()); continue; }
                if (type == typeof(Dictionary<SGuid, ConveyorWgoData>)) { field.SetValue(dest, new Dictionary<SGuid, ConveyorWgoData>()); continue; }
                if (type == typeof(ConveyorWgoData)) field.SetValue(dest, null);
            }
        }

        /// <summary>
        /// Add a partner's links to whatever was already there: only the links
        /// that `take` accepts and that name a piece this world has; a single
        /// reference is only set where it is still empty, and chest slots only
        /// where they are still empty.
        /// </summary>
        private static void AddLinks(ConveyorWgoData piece, ConveyorComponent links, List<SGuid> hard, Func<string, bool> take)
        {
            // An id counts only if it is non-empty, accepted by `take` and present in this world.
            // Links to pieces that aren't loaded here are dropped, not kept for later.
            bool Resolves(SGuid id) =>
                !SGuid.IsNullOrEmpty(id) && take(id.Id)
                    && MainGame.WorldData?.GetWgoData(id) != null;

            var dest = piece.ConveyorComponent;
            foreach (var field in Fields(dest.GetType()))
            {
                if (field.Name == "wgoDataUniqueId" || field.Name == "wgoData")
                    continue;

                var type = field.FieldType;
                var value = field.GetValue(links);
                var current = field.GetValue(dest);

                if (value is SGuid guid)
                {
                    // A single reference is only filled when empty. The host's existing link
                    // always wins over the partner's.
                    if (Resolves(guid) && SGuid.IsNullOrEmpty(current as SGuid))
                        field.SetValue(dest, guid);
                    continue;
                }

                if (value is List<SGuid> ids)
                {
                    if (current is List<SGuid> have)
                        have.AddRange(ids.Where(id => Resolves(id) && !have.Contains(id)).ToList());
                    continue;
                }

                if (value is List<ConveyorConnectionData> connections)
                {
                    if (current is List<ConveyorConnectionData> connected)
                        foreach (var connection in connections.Where(c => c != null
                                     && Resolves(c.connectedUniqueId)
                                     && !connected.Any(h => h?.connectedUniqueId == c.connectedUniqueId)).ToList())
                        {
                            connected.Add(connection);
                            // occupiedConnectorsDirections is kept in step with
                            // occupiedConnectorsData. Each added occupied connection also adds its
                            // direction.
                            if (field.Name == "occupiedConnectorsData")
                                dest.occupiedConnectorsDirections.Add(connection.connectionDirection);
                        }
                    continue;
                }

                if (value is List<ConveyorChestSlotData> slots)
                {
                    AddSlots(dest, slots.Where(slot => slot != null
                                 && Resolves(slot.conveyorWgoDataUniqueId)));
                    continue;
                }

                if (type == typeof(List<ConveyorWgoData>))
                    field.SetValue(dest, new List<ConveyorWgoData>());
                else if (type == typeof(Dictionary<SGuid, ConveyorWgoData>))
                    field.SetValue(dest, new Dictionary<SGuid, ConveyorWgoData>());
                else if (type == typeof(ConveyorWgoData))
                    field.SetValue(dest, null);
            }

            if (hard != null)
                foreach (var id in hard.Where(h => Resolves(h)
                             && !piece.HardConnectedWGOs.Any(g => g.Guid == h.Guid)))
                    piece.HardConnectedWGOs.Add(new SGuid(id.Guid));                    // a copy, as in TakeLinks

            Refresh(piece);
        }

        /// <summary>
        /// Fill empty chest slots with the named items - only slots still empty.
        /// </summary>
        private static void AddSlots(ConveyorComponent component, IEnumerable<ConveyorChestSlotData> slots)
        {
            var existing = SlotsOf(component);
            if (existing == null) return;

            foreach (var slot in slots)
            {
                // Slots are matched by direction and index, not by position in the list. An
                // incoming slot with no match here is ignored.
                var mine = existing.Find(s => s.slotPosDirection == slot.slotPosDirection && s.slotIndex == slot.slotIndex);
                // A slot that already holds an item keeps it.
                if (mine == null || !SGuid.IsNullOrEmpty(mine.conveyorWgoDataUniqueId))
                    continue;

                mine.Clear();
                mine.conveyorWgoDataUniqueId = slot.conveyorWgoDataUniqueId;
                mine.slotItemId = slot.slotItemId;
                // Filling a slot also marks its direction as occupied, as AddLinks does for
                // connections.
                component.occupiedConnectorsDirections.Add(slot.slotPosDirection);
            }
        }

        private static List<ConveyorChestSlotData> SlotsOf(ConveyorComponent component)
        {
            switch (component)
            {
                case ConveyorChestComponent chest: return chest.SlotsData;
                case ConveyorChestOutComponent chestOut: return chestOut.SlotsData;
                default: return null;
            }
        }

        private static void Refresh(ConveyorWgoData piece)
        {
            var component = piece.ConveyorComponent;
            // The component is registered with the conveyor system whether or not its view is
            // loaded.
            MainGame.Instance.conveyorSystem.AddConveyorObject(component);

            // redraw the piece if its view is loaded
            try
            {
                var wgo = GameScene.GetWgoViewGlobal(piece.UniqueId);
                if (wgo != null)
                {
                    component.UpdateWgoPartState();
                    wgo.GetComponentInChildren<ConveyorAnimator>(true)?.TryRegister();
                }
            }
            catch (Exception e) { CoopLog.Debug($"Redrawing {piece.id} after its links failed: {e.Message}"); }

            // This counts every piece that had links applied, from either side.
            Linked++;
            CoopLog.Info($"Took on the other game's links for {piece.id} ({piece.UniqueId.Id}): " +
                         "it's in the conveyors here.");
        }

        /// <summary>
        /// A move is about to lift a build (host): note the belt neighbours of
        /// the conveyor pieces in it, walking its workbench extensions and
        /// hard-connected pieces.
        /// </summary>
        public static void OnLifting(WgoData root)
        {
            liftNeighbours.Clear();

            if (CoopSession.Role == CoopRole.Host)
                NoteNeighbours(root, new HashSet<string>());
        }

        private static void NoteNeighbours(WgoData data, HashSet<string> seen)
        {
            // The seen set stops the walk from looping through extensions and hard links that
            // point back. A null piece or one without an id ends the branch.
            if (data?.UniqueId == null || !seen.Add(data.UniqueId.Id))
                return;

            foreach (var id in data.AttachedWorkbenchExtensions)
                NoteNeighbours(MainGame.WorldData.GetWgoData(id), seen);

            if (data is ConveyorWgoData conveyor && conveyor.ConveyorComponent != null)
            {
                // Belt neighbours are only noted, not walked. The walk follows extensions and
                // hard-connected pieces only.
                liftNeighbours.UnionWith(LinkedIds(conveyor.ConveyorComponent).Select(id => id.Id));
                foreach (var id in conveyor.HardConnectedWGOs)
                    NoteNeighbours(MainGame.WorldData.GetWgoData(id), seen);
            }
        }

        /// <summary>
        /// A host move landed or was cancelled (host): send the links of the moved
        /// conveyor pieces and their neighbours to the clients. A cancelled move
        /// only resends what was sent before, and only if a client became ready
        /// while it was up.
        /// </summary>
        public static void OnHostMoved(BuildMoveData move, bool cancelled)
        {
            // The neighbours were noted before the lift, so pieces beside the old spot get resent,
            // as well as pieces beside the new one.
            var moved = new HashSet<string>(liftNeighbours);
            liftNeighbours.Clear();

            var ready = readyDuringMove;
            readyDuringMove = false;

            if (cancelled)
            {
                // A cancelled move changes no links. Old links are only resent if a client that
                // became ready during the move still needs them.
                if (ready && movedPieces.Count > 0)
                    SendHostLinks(movedPieces, null);
                return;
            }

            // the pieces the move landed are no longer a partner's links to take
            foreach (var entry in waiting)
                entry.Landed.UnionWith(move.Members.Select(m => m.Data.UniqueId.Id));

            foreach (var member in move.Members)
                if (member.Data is ConveyorWgoData conveyor && conveyor.ConveyorComponent != null)
                {
                    moved.Add(conveyor.UniqueId.Id);
                    moved.UnionWith(LinkedIds(conveyor.ConveyorComponent)
                                    .Concat(conveyor.HardConnectedWGOs).Select(id => id.Id));
                }

            movedPieces.UnionWith(moved);
            // A client that became ready during the move gets everything sent so far, which goes
            // to all ready clients. Otherwise only this move's pieces are sent.
            var changes = ready ? movedPieces : moved;
            if (changes.Count > 0)
                SendHostLinks(changes, null);
        }

        /// <summary>A client became ready (host): send it every piece whose links were sent before, or wait for the current move to land.</summary>
        public static void SendMovedPieces(ulong clientId)
        {
            // During a move the catch-up waits and is sent when OnHostMoved runs.
            if (BuildMoveHelper.HasActiveMove)
                readyDuringMove = true;
            else if (movedPieces.Count > 0)
                SendHostLinks(movedPieces, clientId);
        }

        /// <summary>Send a batch of the host's pieces - with the pieces they link to - to one client (host).</summary>
        public static void SendLinksTo(IEnumerable<string> uids, ulong clientId)
        {
            var changes = new HashSet<string>(uids);
            foreach (var uid in changes.ToList())
                if (MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece
                    && piece.ConveyorComponent != null)
                    changes.UnionWith(LinkedIds(piece.ConveyorComponent).Select(id => id.Id));

            SendHostLinks(changes, clientId);
        }

        private static void SendHostLinks(IEnumerable<string> uids, ulong? onlyTo)
        {
            var pieces = new List<ConveyorWgoData>();
            // Uids that don't resolve to a conveyor piece with a component are dropped, so the
            // count sent may be smaller than the count asked for.
            foreach (var uid in uids)
                if (MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece
                    && piece.ConveyorComponent != null)
                    pieces.Add(piece);

            // buffered new objects have to land first
            WorldSync.FlushNewObjects();

            // sent in chunks of pieces
            for (var start = 0; start < pieces.Count; start += SendChunk)
            {
                // With SendChunk at 60, 130 pieces go as three messages of 60, 60 and 10.
                var chunk = pieces.Skip(start).Take(SendChunk).ToList();
                using (var buffer = CoopMessages.NewWriter())
                {
                    var writer = buffer;
                    writer.WriteValueSafe(OpHostLinks);
                    writer.WriteValueSafe(chunk.Count);

                    foreach (var piece in chunk)
                        WritePiece(ref writer, piece.UniqueId.Id, piece);

                    if (onlyTo != null)
                        CoopMessages.SendTo("GK2Coop.Conveyors", onlyTo.Value, writer, NetworkDelivery.ReliableFragmentedSequenced);
                    else
                        CoopMessages.SendToReadyClients("GK2Coop.Conveyors", writer, NetworkDelivery.ReliableFragmentedSequenced, null);
                }
            }

            CoopLog.Debug($"Sent the links of {pieces.Count} conveyor piece(s) a Move changed.");
        }

        /// <summary>The host's links - take them wholesale (client).</summary>
        public static void OnHostLinks(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            // While this is set, OnLinked on this client ignores pieces, so taking the host's
            // links never sends them back. The earlier value comes back in finally, even if a read
            // throws.
            var was = WorldSync.ApplyingRemote;
            WorldSync.ApplyingRemote = true;

            try
            {
                for (var i = 0; i < count; i++)
                {
                    var uid = CoopMessages.ReadString(ref reader);
                    var links = CoopMessages.ReadBytes(ref reader);
                    var hard = CoopMessages.ReadBytes(ref reader);

                    var piece = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) as ConveyorWgoData;

                    // Each piece has its own try, so one bad piece doesn't stop the rest. The
                    // bytes were already read above, so the reader stays aligned.
                    try
                    {
                        var parsed = SafeOdin.Deserialize<ConveyorComponent>(links);
                        // Unknown pieces and a component of another kind are skipped without a
                        // message. That is why the host flushes new objects before sending.
                        if (piece?.ConveyorComponent != null && parsed != null
                            && parsed.GetType() == piece.ConveyorComponent.GetType())
                            TakeLinks(piece, parsed, ReadHard(hard));
                    }
                    catch (Exception e)
                    {
                        CoopLog.Warn($"Taking the host's conveyor links for {uid} failed: {e.Message}");
                    }
                }
            }
            finally
            {
                WorldSync.ApplyingRemote = was;
            }
        }

        /// <summary>The host finished a conveyor piece for a client (host): check it a moment later.</summary>
        public static void OnBuilt(ConveyorWgoData piece)
        {
            // This only queues when FinishedBy is set, meaning the host is finishing the piece for
            // a client.
            if (FinishedBy != null && CoopSession.Role == CoopRole.Host && piece.UniqueId != null)
                built[piece.UniqueId.Id] = new KeyValuePair<ulong, float>(FinishedBy.Value, Time.unscaledTime + AskAfterSeconds);
        }

        // no loaded, active view of the piece here
        internal static bool OutOfSight(WgoData data)
        {
            var view = GameScene.GetWgoViewGlobal(data.UniqueId);
            // A view that exists but is inactive or has no main part also counts as out of sight.
            return view == null || view.MainWgoPart == null || !view.gameObject.activeInHierarchy;
        }

        /// <summary>Whether a conveyor piece within reach of this one is out of sight here.</summary>
        private static bool LinkedBlind(ConveyorWgoData piece)
        {
            var scene = MainGame.WorldData?.GetGameSceneDataById(piece.WorldId);
            return scene?.wgoDataList?.OfType<ConveyorWgoData>().Any(other =>
                other != piece && (other.Position - piece.Position).sqrMagnitude <= BuiltReach * BuiltReach
                && OutOfSight(other)) == true;
        }

        private static void TickBuilt()
        {
            if (CoopSession.Role != CoopRole.Host) { built.Clear(); return; }
            // Due entries stay queued until the move lands.
            if (BuildMoveHelper.HasActiveMove) return;                                  // the move has to land first

            // Due pieces are grouped by the client they were finished for, so each client gets one
            // message.
            foreach (var group in built.Where(p => Time.unscaledTime >= p.Value.Value)
                                       .GroupBy(p => p.Value.Key).ToList())
            {
                var pieces = new List<string>();

                foreach (var entry in group.ToList())
                {
                    // Every due entry leaves the queue. Only the ones beside an unloaded piece are
                    // asked about, and the rest are simply dropped.
                    built.Remove(entry.Key);
                    if (!(MainGame.WorldData?.GetWgoData(SGuid.Parse(entry.Key)) is ConveyorWgoData piece)
                        || piece.ConveyorComponent == null)
                        continue;

                    if (LinkedBlind(piece)) pieces.Add(entry.Key);
                }

                if (pieces.Count == 0)
                    continue;

                // These are recorded so TickWaiting can recognise the client's reply and pass it
                // on to everyone.
                askedToLink.UnionWith(pieces);
                WorldSync.FlushNewObjects();
                using (var buffer = CoopMessages.NewWriter())
                {
                    var writer = buffer;
                    writer.WriteValueSafe(OpLinkHere);
                    writer.WriteValueSafe(pieces.Count);
                    foreach (var uid in pieces)
                        CoopMessages.WriteString(ref writer, uid);
                    CoopMessages.SendTo("GK2Coop.Conveyors", group.Key, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }

                CoopLog.Info($"What's beside {pieces.Count} finished conveyor piece(s) isn't loaded here: " +
                             $"asked {PartnerProfiles.NameOf(group.Key) ?? group.Key.ToString()}'s game to link them.");
            }
        }

        /// <summary>The host asks us to connect pieces it finished for us (client): connect each once its view is loaded here.</summary>
        public static void OnLinkHere(ref FastBufferReader reader)
        {
            // A repeated uid just resets its deadline.
            reader.ReadValueSafe(out int count);
            for (var i = 0; i < count; i++)
                linkHere[CoopMessages.ReadString(ref reader)] = Time.unscaledTime + WaitForPiecesSeconds;

            TickLinkHere();
        }

        private static void TickLinkHere()
        {
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
            {
                linkHere.Clear();
                return;
            }

            // a piece's view may only load a little later - wait for it until its time is up
            foreach (var entry in linkHere.ToList())
            {
                var view = GameScene.GetWgoViewGlobal(SGuid.Parse(entry.Key));
                if (view?.Data is ConveyorWgoData && !OutOfSight(view.Data))
                {
                    linkHere.Remove(entry.Key);
                    ConveyorBuildPointer.ConnectConveyorElement(view);
                    // queues the piece's new links for the host
                    OnLinked(view);
                    CoopLog.Info($"Linked {view.Data.id} ({entry.Key}) here, for the host's game.");
                }
                else if (Time.unscaledTime >= entry.Value)
                {
                    linkHere.Remove(entry.Key);
                    CoopLog.Info($"The host asked us to link {entry.Key}, but its view isn't loaded here.");
                }
            }
        }

        /// <summary>A slot item was chosen on a chest in the current scene: send the choice on (a client to the host, the host to every ready client).</summary>
        public static void OnSlotChosen(ConveyorChestSlotData slot)
        {
            // && binds before ||. This returns while applying a partner's choice, or on a client
            // not yet in the world, or on a side that is neither host nor client.
            if (applyingSlot || CoopSession.Role != CoopRole.Host && (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld))
                return;

            // The chest is looked up in the player's current scene by which component holds this
            // slot object. A slot found in no scene piece is not sent.
            var data = MainGame.WorldData?.GetGameSceneDataById(MainGame.PlayerData?.currentGameSceneId)
                ?.wgoDataList?.OfType<ConveyorWgoData>().FirstOrDefault(piece => SlotsOf(piece.ConveyorComponent)?.Contains(slot) == true);
            if (data == null)
                return;

            SendSlot(data, slot, null);
            CoopLog.Info($"Chose [{slot.slotItemId}] for a slot of {data.id} ({data.UniqueId.Id}).");
        }

        private static void SendSlot(ConveyorWgoData chest, ConveyorChestSlotData slot, ulong? except)
        {
            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                writer.WriteValueSafe(OpSlot);
                CoopMessages.WriteString(ref writer, chest.UniqueId.Id);
                // The direction goes over the wire as an int. OnSlot compares it the same way, so
                // the enum values must match on both sides.
                var direction = (int) slot.slotPosDirection;
                writer.WriteValueSafe(direction);
                writer.WriteValueSafe(slot.slotIndex);
                // A null item is sent as an empty string, and the receiver applies that string as
                // it is.
                CoopMessages.WriteString(ref writer, slot.slotItemId ?? "");
                if (CoopSession.Role == CoopRole.Host)
                    CoopMessages.SendToReadyClients("GK2Coop.Conveyors", writer, NetworkDelivery.ReliableFragmentedSequenced, except);
                else
                    CoopMessages.SendToHost("GK2Coop.Conveyors", writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>Another side's slot choice: the same chest here, the same slot (direction and index), the same item. The host checks the sender first and passes the choice on to the other clients.</summary>
        public static void OnSlot(ulong sender, ref FastBufferReader reader)
        {
            var chestUid = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int direction);
            reader.ReadValueSafe(out int index);
            var itemId = CoopMessages.ReadString(ref reader);

            var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(chestUid)) as ConveyorWgoData;
            var slot = data == null ? null : SlotsOf(data.ConveyorComponent)?.Find(s => (int) s.slotPosDirection == direction && s.slotIndex == index);
            if (slot == null)
            {
                CoopLog.Debug($"A chest slot's choice for {chestUid}: no such slot here.");
                return;
            }

            var host = CoopSession.Role == CoopRole.Host;
            // Only the host checks the sender. A client applies whatever the host sends.
            if (host && !(HostGuard.MayBuild(sender) && HostGuard.NearContainer(sender, data)))
                return;

            // Setting the slot here can lead back to OnSlotChosen. While the flag is up, that call
            // returns at once, so the partner's choice isn't sent back.
            applyingSlot = true;
            try { slot.SetItemSlotId(itemId); } finally { applyingSlot = false; }

            if (host)
            {
                // The host passes the choice on to every ready client except the one it came from.
                SendSlot(data, slot, sender);
                CoopLog.Info($"{PartnerProfiles.NameOf(sender) ?? sender.ToString()} chose [{itemId}] for a slot of {data.id} ({chestUid}).");
            }
        }

        /// <summary>
        /// Why the host would clean up this conveyor piece, or null: it has no
        /// view here, its partner's links are still waiting, or a conveyor piece
        /// beside it is not loaded here.
        /// </summary>
        public static string DescribeCleanUp(WgoData data)
        {
            if (CoopSession.Role != CoopRole.Host
                || !(data is ConveyorWgoData piece) || data.UniqueId == null)
                return null;

            // The reasons are checked in this order. The first that applies is returned, and null
            // means keep the piece.
            if (OutOfSight(data))
                return "with no view here";

            if (waiting.Any(w => w.Uid == data.UniqueId.Id))
                return "with its links held back";

            return !LinkedBlind(piece) ? null : "with what's beside it not loaded";
        }

        /// <summary>
        /// Unlink a piece from its neighbours, remove its hard-connected pieces
        /// and take it out of the conveyor system.
        /// </summary>
        public static void CleanUp(ConveyorWgoData piece, string why)
        {
            var component = piece.ConveyorComponent;
            if (component == null)
                return;

            try
            {
                // Unlinking failures are logged and the clean-up goes on, so hard-linked pieces
                // are still removed and the piece still leaves the conveyor system.
                component.DisconnectChilds();
                foreach (var parent in component.ParentsData.Values.Where(p => p?.ConveyorComponent != null).ToList())
                {
                    parent.ConveyorComponent.Disconnect(piece, ConveyorConnectionType.Connected);
                    parent.ConveyorComponent.Disconnect(piece, ConveyorConnectionType.Occupied);
                    component.RemoveParentData(parent);
                }

                // and every conveyor piece in the scene that still names this one
                var scenePieces = MainGame.WorldData.GetGameSceneDataById(piece.WorldId)?.wgoDataList ?? new List<WgoData>();
                // Neighbours that name this piece without being in ParentsData are found by
                // scanning the scene's link fields.
                foreach (var neighbour in scenePieces.OfType<ConveyorWgoData>().Select(o => o.ConveyorComponent)
                             .Where(c => c != null && LinkedIds(c).Any(id => id.Guid == piece.UniqueId.Guid)).ToList())
                {
                    neighbour.Disconnect(piece, ConveyorConnectionType.Connected);
                    neighbour.Disconnect(piece, ConveyorConnectionType.Occupied);
                    neighbour.RemoveParentData(piece);
                }
            }
            catch (Exception e) { CoopLog.Warn($"Unlinking {piece.id} from its neighbours failed: {e.Message}"); }

            // The hard links are copied before removal, so removing pieces can't change the list
            // being walked. The logged count includes ids that were already gone.
            var hard = piece.HardConnectedWGOs.ToList();
            for (var i = hard.Count - 1; i >= 0; i--)
                if (MainGame.WorldData.GetWgoData(hard[i]) != null)
                    MainGame.WorldData.RemoveWgoDataFromGameScene(hard[i]);

            // The piece leaves the conveyor system but stays in world data. Only its hard-linked
            // pieces are removed from the scene.
            MainGame.Instance.conveyorSystem.RemoveConveyorObject(component);

            CleanedUp++;
            CoopLog.Info($"{piece.id} ({piece.UniqueId.Id}) went {why}: unlinked it" +
                         (hard.Count > 0 ? $" and took its {hard.Count} hard-linked piece(s) with it" : "") + ".");
        }

        /// <summary>
        /// Whether a non-removable conveyor piece, not locked against removal,
        /// has nothing holding it: no piece in its scene hard-connected to it and
        /// no workbench beside it. The answer is cached for a short while.
        /// </summary>
        public static bool Orphaned(WgoData data)
        {
            // Only pieces marked not removable (value above zero) and not locked against removal
            // can count as orphaned. Anything else gives false.
            if (!(data is ConveyorWgoData piece) || piece.UniqueId == null
                || piece.GetGameResInt(NotRemovable) <= 0
                || piece.GetGameResInt("lock_building_removal") > 0)
                return false;

            if (orphanChecked.TryGetValue(piece.UniqueId.Id, out var answer) && Time.unscaledTime < answer.Value)
                return answer.Key;

            // Once the cache holds more than 256 answers, the whole cache is dropped, not just the
            // stale ones.
            if (orphanChecked.Count > 256) orphanChecked.Clear();      // keeps the cache from piling up
            var result = NoWorkbenchFor(piece);
            orphanChecked[piece.UniqueId.Id] = new KeyValuePair<bool, float>(result, Time.unscaledTime + OrphanCheckSeconds);
            return result;
        }

        private static bool NoWorkbenchFor(ConveyorWgoData piece)
        {
            var scene = MainGame.WorldData?.GetGameSceneDataById(piece.WorldId);
            // An unknown scene gives false, so the piece is not called orphaned.
            if (scene?.wgoDataList == null) return false;

            foreach (var other in scene.wgoDataList.OfType<ConveyorWgoData>())
            {
                if (other == piece) continue;
                if (other.HardConnectedWGOs.Any(g => g != null && g.Guid == piece.UniqueId.Guid))
                    return false;

                // BesideWorkbench is 4, so a workbench within a squared distance of 16 holds the
                // piece.
                if (other.Definition?.conveyorType == ConveyorElementType.Workbench
                    && (other.Position - piece.Position).sqrMagnitude <= BesideWorkbench * BesideWorkbench)
                    return false;
            }

            return true;
        }
    }
}
