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
    /// Keeps the links between conveyor pieces the same in every game. A partner sends the links of the pieces
    /// it placed, and of what they point at, to the host. The host takes them on once the pieces they name are
    /// there. It sends the links a Move or a build of its own changed to the partners, who take them whole.
    /// </summary>
    internal static class ConveyorLinks
    {
        public const byte OpLinks = 3;
        public const byte OpHostLinks = 4;

        // How long a piece built here waits before its links are sent.
        private const float SendAfterSeconds = 0.5f;

        // A partner's links can lead to a piece it placed too, which has not landed here yet: hold the links
        // back until it exists, at most this long.
        private const float WaitForPiecesSeconds = 4f;

        // How near a workbench has to stand to a piece for it to count as that piece's bench.
        private const float BesideWorkbench = 4f;

        // The game resource that marks a piece as one that can't be removed.
        private const string NotRemovable = "conveyor_build_is_not_removable";


        public static int Linked { get; private set; }
        public static int CleanedUp { get; private set; }

        public static void Reset()
        {
            // All pending, waiting and moved state is dropped, and the counters are reset.
            // orphanChecked is not cleared here.
            placed.Clear();
            waiting.Clear();
            liftNeighbours.Clear();
            movedPieces.Clear();
            readyDuringMove = false;
            hostPlaced.Clear();
            Linked = 0; CleanedUp = 0;
        }

        // ---------------------------------------------------------------------------------------------
        // the reflection

        /// <summary>Every field of a type, down its base classes -- private or not.</summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // The walk stops before object. DeclaredOnly stops a field from being returned once
            // for each class it is inherited through.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                    yield return f;
        }

        /// <summary>Every id in it that names another WGO: the single links and the lists of them.</summary>
        private static IEnumerable<SGuid> LinkedIds(ConveyorComponent component)
        {
            foreach (var f in Fields(component.GetType()))
            {
                // Skipped so that a piece never counts as linking to itself.
                if (f.Name == "wgoDataUniqueId") continue;                           // its own id
                var raw = f.GetValue(component);
                if (raw is SGuid one)
                {
                    if (!SGuid.IsNullOrEmpty(one)) yield return one;
                }
                else if (raw is List<SGuid> many)
                    foreach (var id in many.Where(g => !SGuid.IsNullOrEmpty(g)))
                        yield return id;
            }
        }

        /// <summary>The workbenches on this level that point at it: a machine's animator reads the bench it sits on.</summary>
        private static List<ConveyorWgoData> BenchesNaming(ConveyorWgoData piece)
        {
            var scene = MainGame.WorldData?.GetGameSceneDataById(piece.WorldId);
            if (scene?.wgoDataList == null) return new List<ConveyorWgoData>();
            return scene.wgoDataList.OfType<ConveyorWgoData>()
                .Where(b => b.ConveyorComponent is ConveyorWorkbenchComponent
                    && LinkedIds(b.ConveyorComponent).Any(id => id.Guid == piece.UniqueId.Guid))
                .ToList();
        }

        // ---------------------------------------------------------------------------------------------
        // ours: a piece built here has its links handed over after a short delay

        /// <summary>A conveyor piece was built here: note it, so its links go out once it has settled.</summary>
        public static void OnLinked(Wgo built)
        {
            // Temporary pieces and pieces with no id are never synced.
            if (!(built?.Data is ConveyorWgoData piece) || piece.UniqueId == null || piece.isTempObject) return;

            // The host's own -- the tick does it, at a delay.
            if (CoopSession.Role == CoopRole.Host) { hostPlaced[piece.UniqueId.Id] = Time.unscaledTime + SendAfterSeconds; return; }

            // A partner only sends while it is in the world and the host runs the world. Nothing
            // is sent for pieces it builds while applying the host's own changes, so they are not
            // echoed back.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld
                || !Plugin.HostRunsWorld.Value || WorldSync.ApplyingRemote) return;

            placed[piece.UniqueId.Id] = Time.unscaledTime + SendAfterSeconds;
        }

        public static void Tick()
        {
            if (placed.Count > 0) TickPlaced();
            if (hostPlaced.Count > 0) TickHostPlaced();
            if (waiting.Count > 0) TickWaiting();
        }

        /// <summary>A conveyor ours laid: what it points at and what points at it can change too, so send all three.</summary>
        private static void TickHostPlaced()
        {
            if (CoopSession.Role != CoopRole.Host) { hostPlaced.Clear(); return; }
            // Held back while a Move is on.
            if (BuildMoveHelper.HasActiveMove) return;

            var due = new HashSet<string>();
            foreach (var uid in hostPlaced.Where(p => Time.unscaledTime >= p.Value).Select(p => p.Key).ToList())
            {
                hostPlaced.Remove(uid);
                if (!(MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece)
                    || piece.ConveyorComponent == null) continue;
                due.Add(uid);
                due.UnionWith(LinkedIds(piece.ConveyorComponent).Concat(piece.HardConnectedWGOs).Select(id => id.Id));
                due.UnionWith(BenchesNaming(piece).Select(bench => bench.UniqueId.Id));
            }

            if (due.Count > 0)
            {
                // These also go into movedPieces, so a partner that becomes ready later still gets
                // them through SendMovedPieces.
                movedPieces.UnionWith(due);
                SendHostLinks(due, null);
            }
        }

        /// <summary>A piece we placed: it, everything it points at and the benches that point at it.</summary>
        private static void TickPlaced()
        {
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) { placed.Clear(); return; }

            var due = placed.Where(p => Time.unscaledTime >= p.Value).Select(p => p.Key).ToList();
            if (due.Count == 0) return;

            var send = new Dictionary<string, ConveyorWgoData>();
            foreach (var uid in due)
            {
                placed.Remove(uid);
                if (!(MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece)
                    || piece.ConveyorComponent == null) continue;
                send[uid] = piece;
                // The pieces this one points at, and the benches that point at it, have links that
                // changed with this build. They are sent whole alongside it.
                foreach (var id in LinkedIds(piece.ConveyorComponent).Concat(piece.HardConnectedWGOs))
                    if (MainGame.WorldData.GetWgoData(id) is ConveyorWgoData linked && linked.ConveyorComponent != null)
                        send[linked.UniqueId.Id] = linked;
                foreach (var bench in BenchesNaming(piece)) send[bench.UniqueId.Id] = bench;
            }
            if (send.Count == 0) return;

            // They can name new pieces the host hasn't had yet.
            WorldSync.FlushNewObjects();

            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                byte op = ConveyorLinks.OpLinks; w.WriteValueSafe(ref op);
                int count = send.Count; w.WriteValueSafe(ref count);
                // Each marked with whether it is one we placed.
                foreach (var entry in send)
                {
                    // 1 marks a piece in this tick's due list, meaning one this game placed. 0
                    // marks a neighbour or bench sent along only for its links. The host reads
                    // this as the wanted flag.
                    byte wanted = (byte)(due.Contains(entry.Key) ? 1 : 0); w.WriteValueSafe(ref wanted);
                    WritePiece(ref w, entry.Key, entry.Value);
                }
                CoopMessages.SendToHost("GK2Coop.Conveyors", w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            CoopLog.Info($"Sent the links of {send.Count} conveyor piece(s) we placed or linked to the host ({string.Join(", ", send.Values.Select(p => p.id).Distinct())}).");
        }

        private static void WritePiece(ref FastBufferWriter w, string uid, ConveyorWgoData piece)
        {
            CoopMessages.WriteString(ref w, uid);
            CoopMessages.WriteBytes(ref w, SerializationUtility.SerializeValue(piece.ConveyorComponent, DataFormat.Binary));
            CoopMessages.WriteBytes(ref w, SerializationUtility.SerializeValue(piece.HardConnectedWGOs.ToList(), DataFormat.Binary));
        }

        public static void OnLinks(ulong sender, ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            // The pieces the sender placed itself.
            var wanted = new HashSet<string>();

            // Where the sender's player is here, to check the pieces it names are near it.
            var from = PlayerSync.Get(sender) is RemotePlayer source && source.HasState ? (Vector3?)source.Target : null;

            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out byte isWanted);
                string uid = CoopMessages.ReadString(ref reader);
                byte[] links = CoopMessages.ReadBytes(ref reader);
                byte[] hard = CoopMessages.ReadBytes(ref reader);
                // The fields are still read on a partner, so the reader stays in step with the
                // message. Only the host keeps them.
                if (CoopSession.Role != CoopRole.Host) continue;

                if (isWanted != 0) wanted.Add(uid);
                // Every entry of one message shares this same wanted set, so it ends up holding
                // every piece the sender marked, including ones read after this entry.
                waiting.Add(new Waiting { Sender = sender, Uid = uid, Links = links, Hard = ReadHard(hard), Until = Time.unscaledTime + WaitForPiecesSeconds, Placed = wanted, From = from });
            }
            TickWaiting();
        }

        private static List<SGuid> ReadHard(byte[] hard)
        {
            // A hard-link list that cannot be read counts as empty, so the rest of the piece's
            // links can still be taken.
            try { return SafeOdin.Deserialize<List<SGuid>>(hard) ?? new List<SGuid>(); }
            catch { return new List<SGuid>(); }
        }

        private static void TickWaiting()
        {
            if (CoopSession.Role != CoopRole.Host) { waiting.Clear(); return; }

            bool took = false;
            var changed = new HashSet<string>();
            foreach (var entry in waiting.ToList())
            {
                var piece = MainGame.WorldData?.GetWgoData(SGuid.Parse(entry.Uid)) as ConveyorWgoData;

                ConveyorComponent links = null;
                try { links = SafeOdin.Deserialize<ConveyorComponent>(entry.Links); }
                catch (Exception e) { CoopLog.Warn($"Reading a partner's conveyor links for {entry.Uid} failed: {e.Message}"); }

                // Every single link, list link and hard link has to resolve to a WGO here before
                // the links count as landed.
                bool landed = links != null && LinkedIds(links).Concat(entry.Hard).All(id => MainGame.WorldData?.GetWgoData(id) != null);

                // Not while it or what it names is being moved: wait for the Move to land.
                bool lifted = links != null && (BuildMoveHelper.IsLifted(SGuid.Parse(entry.Uid))
                    || LinkedIds(links).Concat(entry.Hard).Any(BuildMoveHelper.IsLifted));
                // Held back while the piece or anything it names is lifted by a Move, with no time
                // limit. Otherwise held until the piece and every id it names exist here, or until
                // Until passes. Links that failed to read skip the wait and drop out below.
                if (lifted || ((piece == null || !landed) && Time.unscaledTime < entry.Until && links != null)) continue;   // not all there yet; check again

                waiting.Remove(entry);
                // Landed gathers the ids of every host Move that landed while this entry waited.
                // If this piece was among them, the partner's picture of it is older than the
                // host's, so it is dropped whole.
                if (entry.Landed.Contains(entry.Uid)) continue;   // the host moved this piece since: its links here stand
                if (piece?.ConveyorComponent == null || links == null || links.GetType() != piece.ConveyorComponent.GetType())
                {
                    CoopLog.Info($"A partner's conveyor links for {entry.Uid}: {(piece == null ? "that piece isn't here" : "not the same kind of piece here")}; left as they are.");
                    continue;
                }
                // The piece must stand within 100 units of the sender, judged from From when it
                // was known.
                if (!HostGuard.Near(entry.Sender, piece.Position, piece.id, 100f, entry.From)) continue;

                // A piece the sender only linked to, and did not place, keeps its own links here.
                // It only gains links that lead to pieces the sender placed, and not to pieces a
                // Move has since landed. If any Move landed while this waited, the result goes
                // back to the partners.
                if (!entry.Placed.Contains(entry.Uid))
                {
                    AddLinks(piece, links, entry.Hard, id => entry.Placed.Contains(id) && !entry.Landed.Contains(id));
                    if (entry.Landed.Count > 0) changed.Add(entry.Uid);
                }
                else if (entry.Landed.Count == 0 && landed) TakeLinks(piece, links, entry.Hard);
                else
                {
                    // Leave the links to the pieces the host moved since; take the rest.
                    AddLinks(piece, links, entry.Hard, id => !entry.Landed.Contains(id));
                    changed.Add(entry.Uid);
                }
                took = true;
            }

            // The conveyor cache is rebuilt once for all links taken in this pass, not once per
            // piece.
            if (took)
                try { ReconstructMethod?.Invoke(MainGame.Instance.conveyorSystem, null); }
                catch (Exception e) { CoopLog.Warn($"Rebuilding the conveyors after a partner's links failed: {e.InnerException?.Message ?? e.Message}"); }

            // The partners' pictures of these differ from what was taken here: send what they are now.
            if (changed.Count > 0) { movedPieces.UnionWith(changed); SendHostLinks(changed, null); }
        }

        /// <summary>Replace every link a piece has with the given ones.</summary>
        private static void TakeLinks(ConveyorWgoData piece, ConveyorComponent links, List<SGuid> hard)
        {
            var component = piece.ConveyorComponent;
            foreach (var f in Fields(component.GetType()))
            {
                if (f.Name == "wgoDataUniqueId" || f.Name == "wgoData") continue;
                var type = f.FieldType;
                // Only fields of LinkTypes are copied over. Fields holding resolved
                // ConveyorWgoData objects are emptied, since those are caches of this game's
                // objects that the game rebuilds, and the partner's copies of them must not be
                // kept. Hard links are only ever added, never removed.
                if (LinkTypes.Contains(type))
                    f.SetValue(component, f.GetValue(links));
                else if (type == typeof(List<ConveyorWgoData>)) f.SetValue(component, new List<ConveyorWgoData>());
                else if (type == typeof(Dictionary<SGuid, ConveyorWgoData>)) f.SetValue(component, new Dictionary<SGuid, ConveyorWgoData>());
                else if (type == typeof(ConveyorWgoData)) f.SetValue(component, null);
            }
            if (hard?.Count > 0)
                foreach (var id in hard.Where(h => !piece.HardConnectedWGOs.Any(g => g.Guid == h.Guid)))
                    piece.HardConnectedWGOs.Add(new SGuid(id.Guid));
            Refresh(piece);
        }

        /// <summary>Cut every link a piece has.</summary>
        public static void Unlink(ConveyorWgoData piece)
        {
            var component = piece.ConveyorComponent;
            if (component == null) return;
            foreach (var f in Fields(component.GetType()))
            {
                if (f.Name == "wgoDataUniqueId" || f.Name == "wgoData") continue;
                var type = f.FieldType;
                object raw = f.GetValue(component);
                // Single ids are set to null rather than an empty SGuid. Lists are cleared in
                // place, so any other holder of the same list sees the change.
                if (type == typeof(SGuid)) f.SetValue(component, null);
                else if (raw is List<SGuid> guids) guids.Clear();
                else if (raw is List<ConveyorConnectionData> pairs) pairs.Clear();
                else if (raw is List<Direction> dirs) dirs.Clear();
                else if (raw is List<ConveyorChestSlotData> slots) slots.ForEach(slot => slot?.Clear());
                else if (type == typeof(List<ConveyorWgoData>)) f.SetValue(component, new List<ConveyorWgoData>());
                else if (type == typeof(Dictionary<SGuid, ConveyorWgoData>)) f.SetValue(component, new Dictionary<SGuid, ConveyorWgoData>());
                else if (type == typeof(ConveyorWgoData)) f.SetValue(component, null);
            }
        }

        private static void AddLinks(ConveyorWgoData piece, ConveyorComponent links, List<SGuid> hard, Func<string, bool> take)
        {
            bool Take(SGuid id)
            {
                if (!SGuid.IsNullOrEmpty(id) && take(id.Id) && MainGame.WorldData?.GetWgoData(id) != null) return true;
                return false;
            }
            bool TakeSlot(ConveyorChestSlotData s) => s != null && Take(s.conveyorWgoDataUniqueId);

            var component = piece.ConveyorComponent;
            foreach (var f in Fields(component.GetType()))
            {
                if (f.Name == "wgoDataUniqueId" || f.Name == "wgoData") continue;
                var type = f.FieldType;
                object raw = f.GetValue(links), mine = f.GetValue(component);

                if (raw is SGuid one)
                {
                    // A single link is filled only where this piece has none. An existing link
                    // here always wins over the partner's.
                    if (Take(one) && SGuid.IsNullOrEmpty(mine as SGuid)) f.SetValue(component, one);
                }
                else if (raw is List<SGuid> many)
                {
                    if (mine is List<SGuid> have)
                        have.AddRange(many.Where(id => Take(id) && !have.Contains(id)).ToList());
                }
                else if (raw is List<ConveyorConnectionData> pairs)
                {
                    if (mine is List<ConveyorConnectionData> connected)
                        foreach (var c in pairs.Where(c => c != null && Take(c.connectedUniqueId)
                                     && !connected.Any(h => h?.connectedUniqueId == c.connectedUniqueId)).ToList())
                        {
                            connected.Add(c);
                            // An occupied connector's direction goes into the occupied directions too.
                            if (f.Name == "occupiedConnectorsData") component.occupiedConnectorsDirections.Add(c.connectionDirection);
                        }
                }
                else if (raw is List<ConveyorChestSlotData> slots)
                {
                    AddSlots(component, slots.Where(TakeSlot).ToList());
                }
                else if (type == typeof(List<ConveyorWgoData>)) f.SetValue(component, new List<ConveyorWgoData>());
                else if (type == typeof(Dictionary<SGuid, ConveyorWgoData>)) f.SetValue(component, new Dictionary<SGuid, ConveyorWgoData>());
                else if (type == typeof(ConveyorWgoData)) f.SetValue(component, null);
            }
            if (hard != null)
                foreach (var id in hard.Where(h => Take(h) && !piece.HardConnectedWGOs.Any(g => g.Guid == h.Guid)))
                    piece.HardConnectedWGOs.Add(new SGuid(id.Guid));
            Refresh(piece);
        }

        /// <summary>Put a partner's chest slots into the free ones of this chest at the same positions.</summary>
        private static void AddSlots(ConveyorComponent component, IEnumerable<ConveyorChestSlotData> slots)
        {
            List<ConveyorChestSlotData> held;
            if (component is ConveyorChestComponent chest) held = chest.SlotsData;
            else if (component is ConveyorChestOutComponent chestOut) held = chestOut.SlotsData;
            else return;
            if (held == null) return;
            foreach (var slot in slots)
            {
                // Slots are matched on both direction and index. A slot the partner has at a
                // position this chest lacks is dropped.
                var atThatPosition = held.Find(s => s.slotPosDirection == slot.slotPosDirection && s.slotIndex == slot.slotIndex);
                // Only a free slot at that position takes the partner's item.
                if (atThatPosition == null || !SGuid.IsNullOrEmpty(atThatPosition.conveyorWgoDataUniqueId)) continue;
                atThatPosition.Clear();
                atThatPosition.conveyorWgoDataUniqueId = slot.conveyorWgoDataUniqueId;
                atThatPosition.SetItemSlotId(slot.slotItemId);
                component.occupiedConnectorsDirections.Add(slot.slotPosDirection);
            }
        }

        private static void Refresh(ConveyorWgoData piece)
        {
            var component = piece.ConveyorComponent;
            // This registers the component again after its fields were changed in place.
            MainGame.Instance.conveyorSystem.AddConveyorObject(component);

            // The view has to be told its links changed: its parts and the machine's animator.
            try
            {
                var view = GameScene.GetWgoViewGlobal(piece.UniqueId);
                if (view != null) { component.UpdateWgoPartState(); view.GetComponentInChildren<ConveyorAnimator>(true)?.TryRegister(); }
            }
            catch (Exception e) { CoopLog.Debug($"Redrawing {piece.id} after its links failed: {e.Message}"); }

            Linked++;
            CoopLog.Info($"Took on the other game's links for {piece.id} ({piece.UniqueId.Id}): it's in the conveyors here.");
        }

        // ---- the host's side: a Move changes the links of what it lifts and of what is around it ----------

        /// <summary>The host is lifting something: note the ids around it, and around what is fixed to it.</summary>
        public static void OnLifting(WgoData root)
        {
            liftNeighbours.Clear();
            if (CoopSession.Role == CoopRole.Host) NoteNeighbours(root, new HashSet<string>());
        }

        private static void NoteNeighbours(WgoData data, HashSet<string> seen)
        {
            // The seen set stops cycles through extensions and hard links, which can point back at
            // the root.
            if (data?.UniqueId == null || !seen.Add(data.UniqueId.Id)) return;

            foreach (var id in data.AttachedWorkbenchExtensions)
                NoteNeighbours(MainGame.WorldData.GetWgoData(id), seen);

            if (data is ConveyorWgoData piece && piece.ConveyorComponent != null)
            {
                // The lifted piece's neighbours are recorded, and their links change when it
                // leaves. Only hard-linked pieces and extensions are walked further, since they
                // move with it.
                liftNeighbours.UnionWith(LinkedIds(piece.ConveyorComponent).Select(id => id.Id));
                foreach (var id in piece.HardConnectedWGOs)
                    NoteNeighbours(MainGame.WorldData.GetWgoData(id), seen);
            }
        }

        /// <summary>A Move on the host landed or was called off: send the links of every piece it touched.</summary>
        public static void OnHostMoved(BuildMoveData move, bool cancelled)
        {
            var changed = new HashSet<string>(liftNeighbours);
            liftNeighbours.Clear();
            bool askedDuringMove = readyDuringMove;
            readyDuringMove = false;

            if (cancelled)
            {
                // A cancelled Move changed nothing. The only thing still owed is the full set to
                // partners that became ready during it and were made to wait.
                if (askedDuringMove && movedPieces.Count > 0) SendHostLinks(movedPieces, null);
                return;
            }

            // A partner's links still waiting here are older than this Move for the pieces it moved.
            foreach (var entry in waiting)
                entry.Landed.UnionWith(move.Members.Select(m => m.Data.UniqueId.Id));

            foreach (var member in move.Members)
            {
                if (!(member.Data is ConveyorWgoData piece) || piece.ConveyorComponent == null) continue;
                changed.Add(piece.UniqueId.Id);
                changed.UnionWith(LinkedIds(piece.ConveyorComponent).Concat(piece.HardConnectedWGOs).Select(id => id.Id));
            }

            movedPieces.UnionWith(changed);
            // A partner that became ready during the Move was never sent the backlog, so it gets
            // all of movedPieces. Everyone else gets only this Move's changes.
            var send = askedDuringMove ? movedPieces : changed;
            if (send.Count > 0) SendHostLinks(send, null);
        }

        /// <summary>A partner is ready: hand it the links of every piece changed here so far.</summary>
        public static void SendMovedPieces(ulong clientId)
        {
            // The backlog is sent when the Move ends, to all ready partners.
            if (BuildMoveHelper.HasActiveMove) { readyDuringMove = true; return; }
            if (movedPieces.Count > 0) SendHostLinks(movedPieces, clientId);
        }

        private static void SendHostLinks(IEnumerable<string> uids, ulong? onlyTo)
        {
            var pieces = new List<ConveyorWgoData>();
            foreach (var uid in uids)
                if (MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ConveyorWgoData piece && piece.ConveyorComponent != null)
                    pieces.Add(piece);

            WorldSync.FlushNewObjects();

            // Pieces go out in batches of 60 per message. For example, 130 pieces go as 60, 60 and
            // 10.
            for (int start = 0; start < pieces.Count; start += 60)
            {
                var batch = pieces.Skip(start).Take(60).ToList();
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    byte op = ConveyorLinks.OpHostLinks; w.WriteValueSafe(ref op);
                    int count = batch.Count; w.WriteValueSafe(ref count);
                    foreach (var piece in batch) WritePiece(ref w, piece.UniqueId.Id, piece);

                    if (onlyTo.HasValue)
                        CoopMessages.SendTo("GK2Coop.Conveyors", onlyTo.Value, w, NetworkDelivery.ReliableFragmentedSequenced);
                    else
                        CoopMessages.SendToReadyClients("GK2Coop.Conveyors", w, NetworkDelivery.ReliableFragmentedSequenced, null);
                }
            }
            CoopLog.Debug($"Sent the links of {pieces.Count} conveyor piece(s) a Move changed.");
        }

        /// <summary>The host's links for pieces here: taken whole.</summary>
        public static void OnHostLinks(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            bool wasApplying = WorldSync.ApplyingRemote;
            // These links are applied with ApplyingRemote set, so OnLinked ignores them and never
            // sends them back to the host. The old value is restored, not cleared, because a
            // caller may already have set it.
            WorldSync.ApplyingRemote = true;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    string uid = CoopMessages.ReadString(ref reader);
                    byte[] links = CoopMessages.ReadBytes(ref reader);
                    byte[] hard = CoopMessages.ReadBytes(ref reader);
                    var piece = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) as ConveyorWgoData;
                    try
                    {
                        var component = SafeOdin.Deserialize<ConveyorComponent>(links);
                        // A piece missing here, a kind that doesn't match, or a failed read skips
                        // just that entry. Its bytes were already read, so the rest of the message
                        // stays aligned.
                        if (piece?.ConveyorComponent != null && component != null && component.GetType() == piece.ConveyorComponent.GetType())
                            TakeLinks(piece, component, ReadHard(hard));
                    }
                    catch (Exception e) { CoopLog.Warn($"Taking the host's conveyor links for {uid} failed: {e.Message}"); }
                }
            }
            finally { WorldSync.ApplyingRemote = wasApplying; }
        }

        // ---- cleaning up: pieces with no view, or left without their workbench -----------------------------

        /// <summary>Why a conveyor piece on the host should be cleaned up, or null when it shouldn't.</summary>
        public static string DescribeCleanUp(WgoData data)
        {
            if (CoopSession.Role != CoopRole.Host || !(data is ConveyorWgoData) || data.UniqueId == null) return null;

            var view = GameScene.GetWgoViewGlobal(data.UniqueId);
            if (view == null || view.MainWgoPart == null) return "with no view here";

            // Pieces whose partner links are still held back are reported too.
            return waiting.Any(w => w.Uid == data.UniqueId.Id) ? "with its links held back" : null;
        }

        /// <summary>Unlink a piece from its neighbours, remove what is hard-linked to it and take it out of the conveyors.</summary>
        public static void CleanUp(ConveyorWgoData piece, string why)
        {
            var component = piece.ConveyorComponent;
            if (component == null) return;

            try
            {
                component.DisconnectChilds();
                // The ToList calls take a copy before disconnecting, because Disconnect and
                // RemoveParentData change the collections being walked.
                foreach (var parent in component.ParentsData.Values.Where(p => p?.ConveyorComponent != null).ToList())
                {
                    parent.ConveyorComponent.Disconnect(piece, ConveyorConnectionType.Output);
                    parent.ConveyorComponent.Disconnect(piece, ConveyorConnectionType.Input);
                    component.RemoveParentData(parent);
                }

                // This sweeps the whole level for anything whose links still name the piece, not
                // only the ones recorded as its parents.
                var level = MainGame.WorldData.GetGameSceneDataById(piece.WorldId)?.wgoDataList ?? new List<WgoData>();
                foreach (var other in level.OfType<ConveyorWgoData>().Select(o => o.ConveyorComponent)
                    .Where(c => c != null && LinkedIds(c).Any(id => id.Guid == piece.UniqueId.Guid)).ToList())
                {
                    other.Disconnect(piece, ConveyorConnectionType.Output);
                    other.Disconnect(piece, ConveyorConnectionType.Input);
                    other.RemoveParentData(piece);
                }
            }
            catch (Exception e) { CoopLog.Warn($"Unlinking {piece.id} from its neighbours failed: {e.Message}"); }

            var hard = piece.HardConnectedWGOs.ToList();
            // The hard links are copied first, so removing them does not change the list being
            // walked.
            for (int i = hard.Count - 1; i >= 0; i--)
                if (MainGame.WorldData.GetWgoData(hard[i]) != null)
                    MainGame.WorldData.RemoveWgoDataFromGameScene(hard[i]);

            MainGame.Instance.conveyorSystem.RemoveConveyorObject(component);
            CleanedUp++;
            CoopLog.Info($"{piece.id} ({piece.UniqueId.Id}) went {why}: unlinked it{(hard.Count > 0 ? $" and took its {hard.Count} hard-linked piece(s) with it" : "")}.");
        }

        /// <summary>A piece that can't be removed on its own, with no workbench that holds it or stands beside it.</summary>
        public static bool Orphaned(WgoData data)
        {
            if (!(data is ConveyorWgoData piece) || piece.UniqueId == null
                || piece.GetGameResInt(NotRemovable) <= 0 || piece.GetGameResInt("lock_building_removal") > 0) return false;

            if (orphanChecked.TryGetValue(piece.UniqueId.Id, out var checkedBefore) && Time.unscaledTime < checkedBefore.Value)
                return checkedBefore.Key;

            // Once more than 256 entries are held, the cache is wiped whole instead of trimming
            // old ones.
            if (orphanChecked.Count > 256) orphanChecked.Clear();
            bool orphaned = NoWorkbenchFor(piece);
            orphanChecked[piece.UniqueId.Id] = new KeyValuePair<bool, float>(orphaned, Time.unscaledTime + OrphanCheckSeconds);
            return orphaned;
        }

        private static bool NoWorkbenchFor(ConveyorWgoData piece)
        {
            var scene = MainGame.WorldData?.GetGameSceneDataById(piece.WorldId);
            if (scene?.wgoDataList == null) return false;

            foreach (var other in scene.wgoDataList.OfType<ConveyorWgoData>())
            {
                if (ReferenceEquals(other, piece)) continue;
                // The piece is not orphaned if any piece holds it by a hard link, of any kind.
                if (other.HardConnectedWGOs.Any(g => g != null && g.Guid == piece.UniqueId.Guid)) return false;
                if (other.Definition?.conveyorType == ConveyorElementType.Workbench
                    && (other.Position - piece.Position).sqrMagnitude <= BesideWorkbench * BesideWorkbench) return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------------------------------
        // the state

        private static readonly HarmonyLib.AccessTools.FieldRef<ConveyorWgoData, ConveyorComponent>
            ComponentField = HarmonyLib.AccessTools.FieldRefAccess<ConveyorWgoData, ConveyorComponent>("conveyorComponent");

        private static readonly MethodInfo ReconstructMethod = AccessTools.Method(typeof(ConveyorSystem), "ReconstructConveyorsCache");

        private static readonly HashSet<Type> LinkTypes = new HashSet<Type>
        {
            typeof(SGuid), typeof(List<SGuid>), typeof(List<ConveyorConnectionData>), typeof(List<Direction>),
            typeof(List<ConveyorChestSlotData>),
        };

        /// <summary>A partner's links for one piece, held until the pieces they name are here.</summary>
        private class Waiting { public ulong Sender; public string Uid; public byte[] Links; public List<SGuid> Hard; public float Until; public HashSet<string> Placed; public Vector3? From; public readonly HashSet<string> Landed = new HashSet<string>(); }

        private static readonly Dictionary<string, float> placed = new Dictionary<string, float>();
        private static readonly List<Waiting> waiting = new List<Waiting>();

        // the ids around the thing the host is lifting
        private static readonly HashSet<string> liftNeighbours = new HashSet<string>();

        // ---- the host's side: the pieces a Move or a build of its own changed -------------------------------

        private static readonly HashSet<string> movedPieces = new HashSet<string>();
        private static readonly Dictionary<string, float> hostPlaced = new Dictionary<string, float>();
        private static bool readyDuringMove;

        // How long an answer of Orphaned holds.
        private const float OrphanCheckSeconds = 1f;
        // Orphaned walks the whole level's pieces looking for a workbench near this one, so its answer is held a while
        private static readonly Dictionary<string, KeyValuePair<bool, float>> orphanChecked = new Dictionary<string, KeyValuePair<bool, float>>();
    }
}
