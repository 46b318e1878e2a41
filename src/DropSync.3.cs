/*
 * Mirrors dropped items between the host and its clients over the "GK2Coop.Drops" message, where
 * each message starts with an op byte, a scene id and the drop's unique id. Local adds and
 * removals are reported through OnLocalAdd and OnLocalRemove, while Tick polls the scenes players
 * stand in for moves and count changes and sends them. OnDrops applies incoming messages and, on
 * the host, relays moves, counts and releases to the other clients. On the host, a drop made while
 * someone worked an object is claimed for that worker for a few seconds, and the claim rides on
 * the add message so clients can honour it through ReservedForAnother. Received moves glide the
 * drop's view into place, and a pickup by a remote player shows a stripped copy flying to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FlowCanvas;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    internal static class DropSync
    {
        /// <summary>
        /// Writes the private dropType field of DropData; OnDrops needs it because the DropData
        /// constructor it uses takes no type, so the received type is set on the new drop
        /// afterwards.
        /// </summary>
        private static readonly AccessTools.FieldRef<DropData, DropType> DropTypeField =
            AccessTools.FieldRefAccess<DropData, DropType>("dropType");

        /// <summary>
        /// Op codes, the first byte of every drops message; OnDrops reads the scene and unique id
        /// after it, then the op-specific fields.
        /// </summary>
        private const byte OpAdd = 1;
        private const byte OpRemove = 2;
        private const byte OpMove = 3;
        private const byte OpCount = 4;
        private const byte OpRelease = 5;
        private const float MoveCheckInterval = 0.1f;
        /// <summary>
        /// Collector value meaning no player picked the drop up; FlyToCollector ignores it, and the
        /// host keeps it rather than swapping in the sender.
        /// </summary>
        private const ulong NoCollector = ulong.MaxValue;

        // True while a local player pickup is running.
        private static int localCollecting;

        /// <summary>
        /// Set by OnDrops on the host only around its removal of a client's pickup, so that
        /// OnLocalRemove, if it runs in that window, names that client as collector rather than no
        /// one.
        /// </summary>
        private static ulong? forwardedCollector;

        /// <summary>
        /// Distance in world units within which a client reports moves and count changes of drops
        /// around its own body; compared squared, so against 36.
        /// </summary>
        private const float ClientReach = 6f;
        /// <summary>
        /// A talk reward is redirected only when it lands within 2.5 units of the host's position,
        /// compared squared against 6.25.
        /// </summary>
        private const float AtHostsFeet = 2.5f;

        /// <summary>
        /// While set on a client, OnLocalAdd forwards drops to the host even if the player did not
        /// throw them.
        /// </summary>
        public static bool DroppingOverhead;

        /// <summary>
        /// Last position and count seen per drop unique id; Tick compares against them to spot
        /// changes, and the apply paths update them so a mirrored change is not taken for a new
        /// local one and sent back.
        /// </summary>
        private static readonly Dictionary<string, Vector3> lastPositions = new Dictionary<string, Vector3>();
        private static readonly Dictionary<string, int> lastCounts = new Dictionary<string, int>();
        private static float nextMoveCheck;
        /// <summary>
        /// Running totals of messages sent and incoming changes applied, zeroed by Reset.
        /// </summary>
        public static int Sent, Applied;

        /// <summary>
        /// A reservation of one drop for the player who worked its source; Until is in unscaled
        /// time, and Scene lets TickClaims find the drop again.
        /// </summary>
        private struct Claim
        {
            public ulong Owner;
            public float Until;
            public string Scene;
        }

        /// <summary>
        /// Claims keyed by drop unique id, so a drop has at most one and a later claim replaces an
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<string, Claim> claims = new Dictionary<string, Claim>();
        /// <summary>
        /// Hold times: 3 s for a worker, one more second when the worker is remote, and 30 s flat
        /// for drops from build removal.
        /// </summary>
        private const float ClaimSeconds = 3f;
        private const float ClaimTripSeconds = 1f;
        private const float BuildClaimSeconds = 30f;

        /// <summary>
        /// Nesting depth of BeginBuildRemove/EndBuildRemove; while above zero WorkerOf credits the
        /// local player and ClaimIfWorked holds the drop for 30 s.
        /// </summary>
        private static int buildRemoving;

        private static float nextClaimCheck;
        private const float ClaimCheckInterval = 0.2f;
        /// <summary>
        /// True only while OnDrops on the host adds a client's drop, so an add reported in that
        /// window is not claimed for anyone.
        /// </summary>
        private static bool addingPartnersDrop;
        // What who last hit: the host knows nothing of the client's harvest - the hit is
        // client-local, like every attack - and this is what sends a drop to a client who broke the
        // bush instead of to whoever happens to be closest.
        private const float HitMemorySeconds = 4f;
        /// <summary>
        /// Radius around a recorded hit within which LastHitNear ties a new drop to that hit;
        /// compared squared, against 12.25.
        /// </summary>
        private const float HarvestRange = 3.5f;
        private const float WorkRange = 4f;
        /// <summary>
        /// One remembered hit: who struck, when in unscaled time, and where the struck object
        /// stood.
        /// </summary>
        private struct HarvestHit
        {
            public ulong Who;
            public float At;
            public Vector3 Where;
        }

        /// <summary>
        /// Keyed by the struck object's unique id, so a new hit on the same object replaces the old
        /// one.
        /// </summary>
        private static readonly Dictionary<string, HarvestHit> recentHits =
            new Dictionary<string, HarvestHit>();

        /// <summary>
        /// Stack of workers for nested BeginMakeDrop/EndMakeDrop calls; the top entry names whom
        /// the drops being made belong to, null when unknown or when the host has no ready clients
        /// to reserve for.
        /// </summary>
        private static readonly List<ulong?> makingFor = new List<ulong?>();

        /// <summary>
        /// A counter rather than a flag so nested pickups stack; EndLocalCollect clamps at zero so
        /// an extra End cannot push it negative.
        /// </summary>
        public static void BeginLocalCollect() => localCollecting++;
        public static void EndLocalCollect() => localCollecting = Math.Max(0, localCollecting - 1);

        /// <summary>
        /// A client only forwards while in the world and not applying the host's messages, which
        /// keeps mirrored changes from being echoed back.
        /// </summary>
        private static bool ClientCanForward =>
            CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && !WorldSync.ApplyingRemote;

        /// <summary>
        /// Strips the tech point drops from every scene of the given save, counting them for the
        /// log; a null save or world data yields an empty scene list and nothing happens.
        /// </summary>
        public static void OnPartnerWorld(GameSave save)
        {
            int dropped = 0;
            foreach (var sceneData in save?.WorldData?.gameSceneDataList ?? new List<GameSceneData>())
            {
                if (sceneData?.techPointDrops == null) continue;
                dropped += sceneData.techPointDrops.Count;
                sceneData.techPointDrops.Clear();
            }
            if (dropped > 0)
                CoopLog.Info($"Left out {dropped} of the host's tech points lying around from our copy of the world.");
        }

        public static void BeginBuildRemove() => buildRemoving++;
        public static void EndBuildRemove() => buildRemoving = Math.Max(0, buildRemoving - 1);

        /// <summary>
        /// Host only. Keeps the latest hit per object; once more than 64 are held, entries older
        /// than 4 s are dropped, iterating a copy of the keys since removing during enumeration
        /// would throw. Fresh entries survive, so the map can stay above 64.
        /// </summary>
        public static void NoteHarvestHit(WgoData data, ulong who)
        {
            if (CoopSession.Role != CoopRole.Host || data?.UniqueId == null) return;
            recentHits[data.UniqueId.Id] = new HarvestHit
            {
                Who = who,
                At = Time.unscaledTime,
                Where = data.Position
            };
            if (recentHits.Count > 64)
                foreach (var key in new List<string>(recentHits.Keys))
                    if (Time.unscaledTime - recentHits[key].At > HitMemorySeconds)
                        recentHits.Remove(key);
        }

        /// <summary>
        /// Always pushes, even a null worker, so the pop in EndMakeDrop stays paired with this
        /// call.
        /// </summary>
        public static void BeginMakeDrop(WgoData data) =>
            makingFor.Add(CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients ? WorkerOf(data) : null);
        /// <summary>
        /// Pops the matching entry; a call on an empty stack does nothing.
        /// </summary>
        public static void EndMakeDrop()
        {
            if (makingFor.Count > 0) makingFor.RemoveAt(makingFor.Count - 1);
        }

        /// <summary>
        /// Decides whose work a drop is, first match wins: build removal credits the local player;
        /// no data or a zombie worker credits no one; then the current craft doer, a hit on this
        /// object in the last 4 s, the craft's recent worker, and finally the nearest player within
        /// 4 units.
        /// </summary>
        private static ulong? WorkerOf(WgoData data)
        {
            if (buildRemoving > 0) return CoopNetwork.LocalClientId;
            if (data == null || data.Worker is ZombieWgoData) return null;
            var doer = CraftSync.Doer;
            if (doer.HasValue) return doer;
            if (data.UniqueId != null && recentHits.TryGetValue(data.UniqueId.Id, out var hit)
                && Time.unscaledTime - hit.At <= HitMemorySeconds) return hit.Who;
            var craft = CraftSync.RecentWorker(data);
            if (craft.HasValue) return craft;
            return NearestPlayer(data.Position);
        }

        private static ulong? NearestPlayer(Vector3 position)
        {
            ulong? best = null;
            float bestD = 16f;
            var body = MainGame.PlayerController?.PhysicalBody;
            if (body != null)
            {
                float d = (body.transform.position - position).sqrMagnitude;
                if (d <= bestD) { best = CoopNetwork.LocalClientId; bestD = d; }
            }
            foreach (ulong id in CoopSession.ReadyClients)
            {
                var other = PlayerSync.Get(id);
                if (other == null || !other.HasState || other.StandingIn) continue;
                float d = (other.Target - position).sqrMagnitude;
                if (d < bestD) { best = id; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// Picks the freshest hit made within the last 4 s and 3.5 units of the drop. Example: hits
        /// 3 s and 1 s ago, both 2 units away, give the striker of the one 1 s ago; a hit 5 s ago
        /// or 4 units away counts for nothing.
        /// </summary>
        private static ulong? LastHitNear(Vector3 position)
        {
            float now = Time.unscaledTime;
            ulong? best = null;
            float bestAt = 0f;
            foreach (var hit in recentHits.Values)
            {
                if (now - hit.At > HitMemorySeconds) continue;
                if ((hit.Where - position).sqrMagnitude > HarvestRange * HarvestRange) continue;
                if (best == null || hit.At > bestAt) { best = hit.Who; bestAt = hit.At; }
            }
            return best;
        }

        /// <summary>
        /// Only basic, non-big drops with an id and a known item, not thrown by a player, can be
        /// reserved.
        /// </summary>
        private static bool Claimable(DropData drop) =>
            drop?.UniqueId != null && drop.Item?.Definition != null &&
            !drop.IsDroppedFromPlayer && drop.DropType == DropType.Basic && drop.Size != ItemSize.Big;

        /// <summary>
        /// Uses the top of the makingFor stack whenever one is open, even if that entry is null,
        /// and LastHitNear only otherwise. The hold parses as build removal ? 30 : (3 + trip): a
        /// remote worker gets 4 s, the local player 3 s, and build removal 30 s for either.
        /// </summary>
        private static Claim? ClaimIfWorked(string sceneId, DropData drop)
        {
            if (!Claimable(drop)) return null;
            var doer = makingFor.Count > 0 ? makingFor[makingFor.Count - 1] : LastHitNear(drop.Position);
            if (doer == null) return null;
            float time = buildRemoving > 0 ? BuildClaimSeconds : ClaimSeconds
                + (doer.Value == CoopNetwork.LocalClientId ? 0f : ClaimTripSeconds);
            var claim = new Claim
            {
                Owner = doer.Value,
                Until = Time.unscaledTime + time,
                Scene = sceneId
            };
            claims[drop.UniqueId.Id] = claim;
            CoopLog.Debug($"Drop {drop.Id} ({drop.UniqueId.Id}) is {OwnerName(doer.Value)}'s work: left for them for {time:0} s.");
            return claim;
        }

        /// <summary>
        /// Our own id reads "our"; otherwise the player's label, then their profile name, then
        /// "player N".
        /// </summary>
        private static string OwnerName(ulong owner)
        {
            return owner == CoopNetwork.LocalClientId ? "our" : PlayerSync.Get(owner)?.Label
                ?? PartnerProfiles.NameOf(owner) ?? $"player {owner}";
        }

        public static bool StandingInForHost => CoopSession.Role == CoopRole.Client && StandIn.HidesOwnCharacter;

        /// <summary>
        /// Runs every 0.2 s while claims exist. Expired claims go; for claims the local player
        /// holds, a drop no longer found is forgotten, and a non-resource drop the bag cannot take
        /// one of is released and announced so others may pick it up. Resource drops are kept
        /// whatever the room.
        /// </summary>
        private static void TickClaims()
        {
            if (claims.Count == 0 || Time.unscaledTime < nextClaimCheck) return;
            nextClaimCheck = Time.unscaledTime + ClaimCheckInterval;
            // With no session, claims mean nothing, so all are cleared at once.
            if (CoopSession.Role == CoopRole.None) { claims.Clear(); return; }
            ulong me = CoopNetwork.LocalClientId;
            var inventory = MainGame.PlayerController?.PlayerData?.inventory;
            // Iterates a copy because claims are removed inside the loop.
            foreach (var pair in new List<KeyValuePair<string, Claim>>(claims))
            {
                if (Time.unscaledTime > pair.Value.Until) { claims.Remove(pair.Key); continue; }
                if (pair.Value.Owner != me || inventory == null) continue;
                var drop = MainGame.WorldData?.GetGameSceneDataById(pair.Value.Scene)?.droppedItems
                    ?.Find(d => d?.UniqueId != null && d.UniqueId.Id == pair.Key);
                if (drop?.Item == null) { claims.Remove(pair.Key); continue; }
                if (drop.IsResDrop || inventory.CanAddItemToInventory(drop.Item.id, 1)) continue;
                claims.Remove(pair.Key);
                SendRelease(pair.Value.Scene, pair.Key, null);
                CoopLog.Debug($"No room in our bag for {drop.Id} ({pair.Key}): free for anyone.");
            }
        }

        /// <summary>
        /// The host tells ready clients, skipping the one the release came from; a client tells the
        /// host, which checks and relays it in OnDrops.
        /// </summary>
        private static void SendRelease(string sceneId, string uid, ulong? except)
        {
            using var writer = CoopMessages.NewWriter();
            var body = writer;
            body.WriteValueSafe(OpRelease);
            CoopMessages.WriteString(ref body, sceneId);
            CoopMessages.WriteString(ref body, uid);
            if (CoopSession.Role == CoopRole.Host)
                CoopMessages.SendToReadyClients("GK2Coop.Drops", body, NetworkDelivery.ReliableSequenced, except);
            else
                CoopMessages.SendToHost("GK2Coop.Drops", body, NetworkDelivery.ReliableSequenced);
            Sent++;
        }

        /// <summary>
        /// Sends an item dropped at the host's feet during a partner's talk into that partner's
        /// bag. Returns false when no partner talk owner is set, the drop is in another scene or
        /// farther than 2.5 units from the host, or the item is big, a tech point, a game_res_ item
        /// or in the body group. The bag gets an Odin copy, or a fresh item of the same id and
        /// count if the copy is not an Item; true means it was sent.
        /// </summary>
        public static bool SendTalkReward(Item item, string worldId, Vector3 pos)
        {
            ulong? client = StorySync.PartnerTalkOwner;
            var pd = MainGame.PlayerController?.PlayerData;
            if (client == null || pd == null || item?.Definition == null || item.Count <= 0 || worldId != pd.currentGameSceneId) return false;
            var def = item.Definition;
            if (CraftSync.IsBig(item) || def.isTechPoint || item.id.StartsWith("game_res_", StringComparison.Ordinal) || def.itemGroupIds.Contains("body")) return false;
            if ((pos - pd.position.Value).sqrMagnitude > AtHostsFeet * AtHostsFeet) return false;
            var copy = SerializationUtility.CreateCopy(item) as Item ?? new Item(item.id, item.Count);
            if (!CraftSync.SendToBag(client.Value, new List<Item> { copy }, "a talk")) return false;
            CoopLog.Info($"{item.id} x{item.Count} from {PartnerProfiles.NameOf(client.Value) ?? "a partner"}'s talk: sent to their bag.");
            return true;
        }

        /// <summary>
        /// True while a live claim on the drop belongs to someone else. Expired claims, and on the
        /// host claims whose owner is no longer a ready client, are removed here on sight and
        /// report false.
        /// </summary>
        public static bool ReservedForAnother(DropData drop)
        {
            if (CoopSession.Role == CoopRole.None || claims.Count == 0 || drop?.UniqueId == null) return false;
            if (!claims.TryGetValue(drop.UniqueId.Id, out var claim)) return false;
            if (claim.Owner == CoopNetwork.LocalClientId) return false;
            if (Time.unscaledTime > claim.Until
                || (CoopSession.Role == CoopRole.Host && !CoopSession.ReadyClients.Contains(claim.Owner)))
            { claims.Remove(drop.UniqueId.Id); return false; }
            return true;
        }

        /// <summary>
        /// Flight visuals are scene objects, so they are destroyed before the list is cleared;
        /// everything else is plain state.
        /// </summary>
        public static void Reset()
        {
            recentHits.Clear();
            claims.Clear();
            makingFor.Clear();
            nextClaimCheck = 0f;
            Sent = 0;
            Applied = 0;
            lastPositions.Clear();
            lastCounts.Clear();
            gliding.Clear();
            localCollecting = 0;
            forwardedCollector = null;
            foreach (var flight in flights)
                if (flight.Visual != null) UnityEngine.Object.Destroy(flight.Visual);
            flights.Clear();
        }

        /// <summary>
        /// Flights and claims advance on every call; the rest only for a host with world clients in
        /// game or a forwarding client. Glides run each call, but the move and count scan only
        /// every 0.1 s.
        /// </summary>
        public static void Tick()
        {
            TickFlights();
            TickClaims();
            bool server = CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients && CoopSession.IsInGame;
            if (!server && !ClientCanForward) return;
            GlideDrops();
            if (Time.unscaledTime < nextMoveCheck) return;
            nextMoveCheck = Time.unscaledTime + MoveCheckInterval;

            // The host scans the scenes where ready clients are, and adds its own only while some
            // client is loading; a client scans just its own scene.
            var scenes = new HashSet<string>();
            if (server)
                foreach (ulong id in CoopSession.ReadyClients)
                {
                    string scene = PlayerSync.Get(id)?.Scene;
                    if (!string.IsNullOrEmpty(scene)) scenes.Add(scene);
                }
            if (!server || CoopSession.HasLoadingClients)
            {
                if (!string.IsNullOrEmpty(MainGame.PlayerController?.PlayerData?.currentGameSceneId))
                    scenes.Add(MainGame.PlayerController.PlayerData.currentGameSceneId);
            }

            var own = MainGame.PlayerController?.PhysicalBody != null
                ? MainGame.PlayerController.PhysicalBody.transform.position : Vector3.zero;
            foreach (string id in scenes)
            {
                var sceneData = MainGame.WorldData?.GetGameSceneDataById(id);
                if (sceneData == null) continue;
                // Copies the list so changes to it during the scan do not break enumeration. A
                // drop seen for the first time only sets its baseline; nothing is sent for it
                // here.
                foreach (var drop in new List<DropData>(sceneData.droppedItems))
                {
                    if (drop?.UniqueId == null) continue;
                    string uid = drop.UniqueId.Id;
                    var position = drop.Position;
                    // The host reports every drop in those scenes; a client only those within 6
                    // units of its body.
                    bool near = server || (position - own).sqrMagnitude <= ClientReach * ClientReach;
                    // 0.0025 is 0.05 squared, so shifts under 0.05 units are ignored. The baseline
                    // updates even when the drop is out of reach, so a change made far away is not
                    // sent later.
                    if (lastPositions.TryGetValue(uid, out var prev) && (prev - position).sqrMagnitude > 0.0025f && near)
                        SendMove(id, uid, position, null);
                    lastPositions[uid] = position;
                    int count = drop.Count;
                    // A count of zero or less is never sent; the baseline still records it.
                    if (lastCounts.TryGetValue(uid, out int prevCount) && prevCount != count && count > 0 && near)
                        SendCount(id, uid, count, null);
                    lastCounts[uid] = count;
                }
            }
        }

        /// <summary>
        /// The host uses fragmented sequenced delivery to world clients, skipping except; a client
        /// sends to the host.
        /// </summary>
        private static void SendMove(string sceneId, string uid, Vector3 position, ulong? except)
        {
            using var writer = CoopMessages.NewWriter();
            var body = writer;
            body.WriteValueSafe(OpMove);
            CoopMessages.WriteString(ref body, sceneId);
            CoopMessages.WriteString(ref body, uid);
            CoopMessages.WriteVector3(ref body, position);
            if (CoopSession.Role == CoopRole.Host)
                CoopMessages.SendToWorldClients("GK2Coop.Drops", body, NetworkDelivery.ReliableFragmentedSequenced, except);
            else
                CoopMessages.SendToHost("GK2Coop.Drops", body, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Same layout as SendMove, with an int count in place of the position.
        /// </summary>
        private static void SendCount(string sceneId, string uid, int count, ulong? except)
        {
            using var writer = CoopMessages.NewWriter();
            var body = writer;
            body.WriteValueSafe(OpCount);
            CoopMessages.WriteString(ref body, sceneId);
            CoopMessages.WriteString(ref body, uid);
            body.WriteValueSafe(count);
            if (CoopSession.Role == CoopRole.Host)
                CoopMessages.SendToWorldClients("GK2Coop.Drops", body, NetworkDelivery.ReliableFragmentedSequenced, except);
            else
                CoopMessages.SendToHost("GK2Coop.Drops", body, NetworkDelivery.ReliableSequenced);
            Sent++;
        }

        /// <summary>
        /// A stripped copy of a drop's view flying toward a remote player's body; Speed grows each
        /// frame.
        /// </summary>
        private sealed class Flight
        {
            public GameObject Visual;
            public Transform Target;
            public float Started;
            public float Speed;
        }

        private static readonly List<Flight> flights = new List<Flight>();

        // The drops that are gliding to where the host has them now - smoothed over a few
        // frames rather than set outright.
        private sealed class Glide
        {
            public DropData Drop;
            public string Scene;
            public Vector3 Target;
        }

        /// <summary>
        /// Keyed by drop unique id, so a newer move replaces the target of a drop still gliding.
        /// </summary>
        private static readonly Dictionary<string, Glide> gliding = new Dictionary<string, Glide>();

        /// <summary>
        /// Only for a visible remote collector with a body, and only when the drop's view is in a
        /// loaded scene. The copy is made under an inactive holder so it stays inactive in the
        /// hierarchy, and its scripts do not wake, while it is stripped; then it is detached and
        /// the holder destroyed. Any failure is logged and no flight is made.
        /// </summary>
        private static void FlyToCollector(string sceneId, DropData drop, ulong collector)
        {
            if (collector == NoCollector || collector == CoopNetwork.LocalClientId || drop?.Item == null) return;
            var remote = PlayerSync.Get(collector);
            if (remote?.Body == null || !remote.Visible) return;
            try
            {
                var scene = LazySingleton<GameSceneManager>.Instance.LoadedGameScenes
                    .Find(s => s != null && s.Id == sceneId);
                if (scene == null || !scene.TryGetDropView(drop.Item, out var view) || view == null) return;
                var holder = new GameObject("GK2Coop flyaway");
                holder.SetActive(false);
                var visual = UnityEngine.Object.Instantiate(view.gameObject, view.transform.position,
                    view.transform.rotation, holder.transform);
                StripToVisuals(visual);
                visual.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(holder);
                visual.name = "GK2Coop flyaway " + drop.Id;
                flights.Add(new Flight { Visual = visual, Target = remote.Body.transform, Started = Time.unscaledTime, Speed = 1f });
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"Couldn't show {drop.Id} flying to {remote.Label}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes scripts first, then joints before colliders and rigidbodies, since Unity will
        /// not remove a Rigidbody a Joint still requires. DestroyImmediate leaves the copy bare
        /// before it is shown, and failures in the last sweep are swallowed so one component does
        /// not stop the rest.
        /// </summary>
        private static void StripToVisuals(GameObject root)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var joint in root.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            foreach (var col in root.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            // Whatever else the rig carries: keep transforms, geometry and sorting.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                if (component is Transform || component is Renderer || component is MeshFilter
                    || component is UnityEngine.Rendering.SortingGroup) continue;
                try { UnityEngine.Object.DestroyImmediate(component); } catch { }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt keeps the remaining indices valid. Each frame Speed gains
        /// 0.2 and the copy moves (3 + Speed) × deltaTime toward half a unit above the target: the
        /// first frame at 60 fps gives 4.2 × 0.0167 ≈ 0.07 units. A flight ends after 1.2 s, when
        /// the target is gone, when within one step (at least 0.1), or when more than 8 units away.
        /// </summary>
        private static void TickFlights()
        {
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                var f = flights[i];
                if (f.Visual == null) { flights.RemoveAt(i); continue; }
                var t = f.Visual.transform;
                bool done = Time.unscaledTime - f.Started > 1.2f || f.Target == null;
                var dir = (f.Target != null ? f.Target.position + Vector3.up * 0.5f : t.position) - t.position;
                f.Speed += 0.2f;
                float step = (3f + f.Speed) * Time.deltaTime;
                if (done || dir.magnitude <= Mathf.Max(0.1f, step) || dir.magnitude > 8f)
                {
                    UnityEngine.Object.Destroy(f.Visual);
                    flights.RemoveAt(i);
                    continue;
                }
                t.position += dir.normalized * step;
            }
        }

        /// <summary>
        /// Sets the data position and its baseline together, so Tick does not report the move back,
        /// then hands the view to GlideDrops.
        /// </summary>
        private static void ApplyMove(string sceneId, DropData drop, Vector3 position)
        {
            drop.Position = position;
            lastPositions[drop.UniqueId.Id] = position;
            gliding[drop.UniqueId.Id] = new Glide { Drop = drop, Scene = sceneId, Target = position };
        }

        /// <summary>
        /// Each frame moves a view the fraction t = 1 − e^(−14·dt) of the way, about 0.21 at 60
        /// fps, so the gap shrinks at the same rate whatever the frame rate. Closer than 0.02 units
        /// or farther than 5 it snaps and the glide ends; a view missing from its scene ends it
        /// too.
        /// </summary>
        private static void GlideDrops()
        {
            if (gliding.Count == 0) return;
            float t = 1f - Mathf.Exp(-14f * Time.deltaTime);
            var scenes = LazySingleton<GameSceneManager>.Instance.LoadedGameScenes;
            foreach (var pair in new List<KeyValuePair<string, Glide>>(gliding))
            {
                var g = pair.Value;
                var scene = scenes.Find(s => s != null && s.Id == g.Scene);
                if (scene == null || !scene.TryGetDropView(g.Drop.Item, out var view) || view == null)
                { gliding.Remove(pair.Key); continue; }
                var from = view.transform.position;
                bool snap = (g.Target - from).sqrMagnitude < 0.0004f || (g.Target - from).sqrMagnitude > 25f;
                var pos = snap ? g.Target : Vector3.Lerp(from, g.Target, t);
                view.transform.position = pos;
                // The rigidbody is moved as well and stopped, so physics does not pull the view
                // away from where it is placed.
                var rb = view.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position = pos;
                    rb.linearVelocity = Vector3.zero;
                }
                // Data and baseline follow the view each frame, so Tick does not send the glide
                // steps on.
                g.Drop.Position = pos;
                lastPositions[pair.Key] = pos;
                if (snap) gliding.Remove(pair.Key);
            }
        }

        /// <summary>
        /// A host with world clients announces every add; a client announces only drops it threw,
        /// or any while DroppingOverhead is set, and never while applying the host's messages. Only
        /// the host claims, and not for a client's drop it is adding. A serialization failure is
        /// logged and nothing is sent. The message carries position, type as int and Odin binary
        /// bytes, then owner and remaining hold only when claimed.
        /// </summary>
        public static void OnLocalAdd(string sceneId, DropData drop)
        {
            if (drop?.Item == null || drop.UniqueId == null || WorldSync.ApplyingRemote) return;
            bool server = CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients;
            bool client = ClientCanForward && (drop.IsDroppedFromPlayer || DroppingOverhead);
            if (!server && !client) return;
            var claim = server && !addingPartnersDrop ? ClaimIfWorked(sceneId, drop) : null;
            byte[] item;
            try { item = SerializationUtility.SerializeValue(drop.Item, DataFormat.Binary); }
            catch (Exception ex) { CoopLog.Error($"Serializing drop {drop.Id} failed", ex); return; }
            Send(writer =>
            {
                writer.WriteValueSafe(OpAdd);
                CoopMessages.WriteString(ref writer, sceneId);
                CoopMessages.WriteString(ref writer, drop.UniqueId.Id);
                CoopMessages.WriteVector3(ref writer, drop.Position);
                writer.WriteValueSafe((int)drop.DropType);
                CoopMessages.WriteBytes(ref writer, item);
                // The worker, where the host knows them (only there is there a claim).
                if (claim != null)
                {
                    writer.WriteValueSafe(claim.Value.Owner);
                    // Sends at least 3 s, so a claim near its end still gives the worker the
                    // normal hold on arrival.
                    writer.WriteValueSafe(Mathf.Max(ClaimSeconds, claim.Value.Until - Time.unscaledTime));
                }
            });
            CoopLog.Debug($"Drop added: {drop.Id} x{drop.Count} ({drop.UniqueId.Id}) in '{sceneId}' at {drop.Position}{(client ? " (sent to host)" : "")}.");
        }

        /// <summary>
        /// The claim is dropped even for mirrored removals, before any send decision. A client
        /// picking up a shared intro item during the tutorial keeps the removal to itself, so
        /// others keep their copies. The collector is the client the host is relaying for, else the
        /// local player while collecting, else NoCollector.
        /// </summary>
        public static void OnLocalRemove(string sceneId, DropData drop)
        {
            if (drop?.UniqueId == null) return;
            claims.Remove(drop.UniqueId.Id);
            if (WorldSync.ApplyingRemote) return;
            bool server = CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients;
            if (!server && !ClientCanForward) return;
            if (localCollecting > 0 && forwardedCollector == null && TutorialSync.Active
                && CoopSession.Role == CoopRole.Client && TutorialSync.SharedInIntro(drop.Item))
            {
                CoopLog.Debug($"Tutorial: picked up our own copy of {drop.Id}; the others keep theirs.");
                return;
            }
            ulong collector = forwardedCollector ?? (localCollecting > 0 ? CoopNetwork.LocalClientId : NoCollector);
            Send(writer =>
            {
                writer.WriteValueSafe(OpRemove);
                CoopMessages.WriteString(ref writer, sceneId);
                CoopMessages.WriteString(ref writer, drop.UniqueId.Id);
                // Who scooped it up.
                writer.WriteValueSafe(collector);
            });
            CoopLog.Debug($"Drop removed: {drop.Id} ({drop.UniqueId.Id}) in '{sceneId}'{(collector != NoCollector ? $", picked up by {collector}" : "")}.");
        }

        /// <summary>
        /// Callback that writes a message body into the writer Send prepares.
        /// </summary>
        private delegate void WriteBody(FastBufferWriter writer);

        /// <summary>
        /// Sends the body to all world clients from the host, or to the host from a client, and
        /// counts it in Sent.
        /// </summary>
        private static void Send(WriteBody body)
        {
            using var writer = CoopMessages.NewWriter();
            body(writer);
            if (CoopSession.Role == CoopRole.Host)
                CoopMessages.SendToWorldClients("GK2Coop.Drops", writer, NetworkDelivery.ReliableSequenced, null);
            else
                CoopMessages.SendToHost("GK2Coop.Drops", writer, NetworkDelivery.ReliableSequenced);
            Sent++;
        }

        /// <summary>
        /// The op, scene and id are read before the role checks; a client not yet in the world
        /// ignores the message. ApplyingRemote is set only on clients, so OnLocalAdd and
        /// OnLocalRemove hold back there; it is restored in finally, on early returns and errors
        /// too.
        /// </summary>
        public static void OnDrops(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            string sceneId = CoopMessages.ReadString(ref reader);
            string uid = CoopMessages.ReadString(ref reader);
            bool client = CoopSession.Role == CoopRole.Client;
            if (client && !CoopSession.ClientInWorld) return;
            var sceneData = MainGame.WorldData?.GetGameSceneDataById(sceneId);
            if (sceneData == null) { CoopLog.Debug($"Drop {op} for unknown area '{sceneId}'."); return; }
            var existing = sceneData.droppedItems?.Find(d => d?.UniqueId != null && d.UniqueId.Id == uid);
            bool prev = WorldSync.ApplyingRemote;
            WorldSync.ApplyingRemote = client;
            try
            {
                if (op == OpAdd)
                {
                    var position = CoopMessages.ReadVector3(ref reader);
                    reader.ReadValueSafe(out int type);
                    byte[] blob = CoopMessages.ReadBytes(ref reader);
                    // The worker rides on the add.
                    if (client && reader.Position < reader.Length)
                    {
                        // Only a client reads the trailing owner and hold, since only the host
                        // appends them.
                        reader.ReadValueSafe(out ulong owner);
                        reader.ReadValueSafe(out float hold);
                        // Kept only for a drop not yet present and a positive hold, capped at 30
                        // s.
                        if (existing == null && hold > 0f)
                        {
                            claims[uid] = new Claim
                            {
                                Owner = owner,
                                Until = Time.unscaledTime + Mathf.Min(hold, BuildClaimSeconds),
                                Scene = sceneId
                            };
                        }
                    }
                    // A repeated add for a drop already present changes nothing.
                    if (existing != null) return;
                    var item = SafeOdin.Deserialize<Item>(blob);
                    // The host accepts a client's drop only where HostGuard.Near allows the sender
                    // at that position.
                    if (!client && !HostGuard.Near(sender, position, $"a dropped {item?.id}", BuildClaimSeconds)) return;
                    var added = new DropData(item, position, sceneId);
                    DropTypeField(added) = (DropType)type;
                    // Marks the add as a partner's on the host so OnLocalAdd will not claim it;
                    // cleared in finally even if AddDrop throws.
                    addingPartnersDrop = !client;
                    try { sceneData.AddDrop(added); } finally { addingPartnersDrop = false; }
                    Applied++;
                    CoopLog.Debug($"Mirrored drop {item?.id} x{item?.Count} ({uid}) from {(client ? "host" : $"client {sender}")}.");
                }
                else if (op == OpMove)
                {
                    var position = CoopMessages.ReadVector3(ref reader);
                    if (existing == null) return;
                    // The host checks both the old and the new position against the sender before
                    // moving, then relays to everyone but the sender.
                    if (!client && (!HostGuard.Near(sender, existing.Position, $"a dropped {existing.Item?.id}", BuildClaimSeconds)
                        || !HostGuard.Near(sender, position, $"a dropped {existing.Item?.id}", BuildClaimSeconds))) return;
                    ApplyMove(sceneId, existing, position);
                    if (!client) SendMove(sceneId, uid, position, sender); // the host relays to the others
                }
                else if (op == OpCount)
                {
                    reader.ReadValueSafe(out int count);
                    // Only a positive count that differs is applied; the baseline is updated so
                    // Tick does not send it back.
                    if (existing?.Item != null && count > 0 && existing.Count != count)
                    {
                        if (!client && !HostGuard.Near(sender, existing.Position,
                            $"a dropped {existing.Item?.id}", BuildClaimSeconds)) return;
                        existing.Item.Count = count;
                        existing.NotifyCountChanged();
                        lastCounts[uid] = count;
                        Applied++;
                        if (!client) SendCount(sceneId, uid, count, sender);
                    }
                }
                else if (op == OpRemove)
                {
                    reader.ReadValueSafe(out ulong collector);
                    if (existing == null) return;
                    // On the host a client can only name itself as collector; NoCollector passes
                    // through unchanged.
                    if (!client && collector != NoCollector) collector = sender;
                    // During the tutorial, when the host picks up a shared intro item, the client
                    // gets its own copy as well.
                    if (collector == NetworkManager.ServerClientId && client && CoopSession.Role == CoopRole.Client
                        && TutorialSync.Active && existing.Item != null && !existing.IsResDrop
                        && TutorialSync.SharedInIntro(existing.Item))
                    {
                        TutorialSync.GiveToMe(SerializationUtility.CreateCopy(existing.Item) as Item
                            ?? new Item(existing.Item.id, existing.Item.Count));
                        CoopLog.Info($"Tutorial: the host picked up {existing.Item.id} x{existing.Item.Count}; we get ours too.");
                    }
                    FlyToCollector(sceneId, existing, collector);
                    // Only the host sets the forwarded collector, and only for the duration of
                    // RemoveDrop.
                    forwardedCollector = !client ? collector : (ulong?)null;
                    try { MainGame.Instance.dropSystem.RemoveDrop(existing, sceneId); }
                    finally { forwardedCollector = null; }
                    Applied++;
                    CoopLog.Debug($"Mirrored pickup of {existing.Id} ({uid}) from {(client ? "host" : $"client {sender}")}.");
                }
                else if (op == OpRelease)
                {
                    // A release for a drop with no claim here is ignored.
                    if (!claims.TryGetValue(uid, out var released)) return;
                    // Only the worker may say they had no room - or the host itself.
                    if (!client && released.Owner != sender) return;
                    claims.Remove(uid);
                    // The host relays the release to the other ready clients, skipping the sender.
                    if (!client) SendRelease(sceneId, uid, sender);
                    CoopLog.Debug($"{OwnerName(released.Owner)} has no room for {existing?.Id ?? uid}: free for anyone.");
                }
            }
            catch (Exception ex) { CoopLog.Error($"Applying drop {op} {uid} failed", ex); }
            finally { WorldSync.ApplyingRemote = prev; }
        }
    }
}
