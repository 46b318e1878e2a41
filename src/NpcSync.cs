/*
 * Mirrors the host's non-player characters onto clients over the "GK2Coop.Npc" message, where
 * every message starts with an opcode byte and an int count. On the host, Tick runs timed passes:
 * movers from the save's moving list, polled place changes of other objects, zombie animation
 * fields, view animation states and a roster of "npc_" characters with how each is drawn. The
 * passes send only values that differ from the last-sent dictionaries, limited to scenes and spots
 * near partners as worked out once per frame by RefreshPartnerAreas. On a client, OnNpc reads each
 * message fully and, when ClientFollowsHost holds, stores Follower targets that TickClient eases
 * objects toward, applies animations and puffs, and removes or hides story characters. Reset and
 * OnClientReady empty the last-sent state so values are sent again.
 */
using System.Collections.Generic;
using System.Linq;
using GK;
using GK.CharactersRelated;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // The host streams what its non-player characters do near the partners:
    // where moving objects stand and face, the animation states of zombies and
    // of objects near partners, which story characters exist and whether they
    // are drawn. Clients follow those values in their own copy of the world.
    internal static class NpcSync
    {
        /// <summary>
        /// First byte of each message; OnNpc dispatches on it. The wire value is the number given
        /// here, not the declaration order, so both ends must keep these numbers.
        /// </summary>
        private const byte OpMovers = 1;
        private const byte OpStoryRoster = 5;
        private const byte OpZombieAnims = 2;
        private const byte OpViewAnims = 3;
        private const byte OpPuff = 4;
        /// <summary>
        /// Seconds between mover passes; at 0.10 a walking object is reported up to ten times a
        /// second while it keeps changing.
        /// </summary>
        private const float MoverInterval = 0.10F;
        private const float ZombieAnimInterval = 0.5F;
        /// <summary>
        /// An unchanged mover still in the moving list is resent after this many seconds, so a
        /// client that dropped a value catches up.
        /// </summary>
        private const float MoverHeartbeat = 1.5F;
        private const string WispId = "player_wisp";
        /// <summary>
        /// Distance in world units that counts as next to a partner or to the local player; it is
        /// compared squared, 45 * 45 = 2025.
        /// </summary>
        private const float NearRange = 45F;
        /// <summary>
        /// Harmony by-ref accessor to the private "assignedMovableObject" field; the `is WgoData`
        /// tests skip movables that are not world objects.
        /// </summary>
        private static readonly AccessTools.FieldRef<MovementComponent, IMovable> MovableField = AccessTools.FieldRefAccess<MovementComponent, IMovable>("assignedMovableObject");
        /// <summary>
        /// Reads and writes the zombie's private current animation state; the client writes the
        /// host's value here before firing the change event.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZombieWgoData, AnimationState> ZombieAnimField = AccessTools.FieldRefAccess<ZombieWgoData, AnimationState>("curAnimState");

        /// <summary>
        /// Host-side record of what was last sent for one mover; Time is the unscaled time of that
        /// send and drives the heartbeat.
        /// </summary>
        private class SentMover
        {
            public Vector3 Position;
            public Vector2 Direction;
            public bool Moving;
            public float Time;
        }

        /// <summary>
        /// Client-side state for one mirrored object. Target, Direction and Moving are the host's
        /// latest values; AppliedMoving and AppliedDirection are what was last pushed into the
        /// local game, so each change is applied once. LastUpdate is used to drop idle followers
        /// and NextWalkCheck spaces out walk re-checks.
        /// </summary>
        private class Follower
        {
            public WgoData Data;
            public Vector3 Target;
            public Vector2 Direction;
            public bool Moving;
            public bool AppliedMoving;
            public Vector2 AppliedDirection;
            public float LastUpdate;
            public float NextWalkCheck;
        }

        /// <summary>
        /// One wire record of a mover message: id, scene id, position, two direction floats and a
        /// moving byte, in that order.
        /// </summary>
        private struct MoverEntry
        {
            public string UniqueId;
            public string Scene;
            public Vector3 Position;
            public Vector2 Direction;
            public bool Moving;
        }

        /// <summary>
        /// Host-side last-sent values per unique id; a value equal to the stored one is not sent
        /// again until these are cleared.
        /// </summary>
        private static readonly Dictionary<string, SentMover> sentMovers = new Dictionary<string, SentMover>();
        private static readonly Dictionary<string, AnimationState> sentZombieAnims = new Dictionary<string, AnimationState>();
        private static readonly Dictionary<string, AnimationState> sentViewAnims = new Dictionary<string, AnimationState>();
        /// <summary>
        /// Client-side followers by unique id, filled by Follow and walked each client tick.
        /// </summary>
        private static readonly Dictionary<string, Follower> followers = new Dictionary<string, Follower>();
        /// <summary>
        /// Last logged detail line and position per traced story character, used only to keep the
        /// debug trace from repeating itself.
        /// </summary>
        private static readonly Dictionary<string, string> traced = new Dictionary<string, string>();
        private static readonly Dictionary<string, Vector3> tracedAt = new Dictionary<string, Vector3>();
        /// <summary>
        /// Next unscaled times at which the host's timed passes may run again.
        /// </summary>
        private static float nextMovers;
        private static float nextZombieAnims;
        private static float nextViewAnims;
        private static float nextViewAnimRefresh;
        /// <summary>
        /// Running counts shown by Describe.
        /// </summary>
        public static int MoversSent;
        public static int MoversApplied;

        /// <summary>
        /// Every client apply path checks this; OnNpc still reads each payload in full when it is
        /// false, so the reader never gets out of step.
        /// </summary>
        public static bool ClientFollowsHost
        {
            get
            {
                return CoopSession.Role == CoopRole.Client
                    && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;
            }
        }

        /// <summary>
        /// The object with id "player_wisp" is left out of every host send in this class.
        /// </summary>
        public static bool IsWisp(MovementComponent component)
        {
            return MovableField(component) is WgoData data && data.id == WispId;
        }

        /// <summary>
        /// A walk this game started on its own while following the host: the walker leaves the
        /// moving list, so only the host's mirrored positions move it.
        /// </summary>
        public static void EndStrayWalk(MovementComponent component)
        {
            // Null-conditional chain: with no save or movement data nothing happens.
            MainGame.Instance.GameSave?.movementSystemData?.movingObjects?.Remove(component);
        }

        /// <summary>
        /// Empties both the host-side and the client-side state.
        /// </summary>
        public static void Reset()
        {
            sentMovers.Clear();
            sentZombieAnims.Clear();
            sentViewAnims.Clear();
            followers.Clear();
            polledPositions.Clear();
            polledDirections.Clear();
            undrawn.Clear();
            // Replaced with a new set rather than cleared; callers only read it after
            // RefreshPartnerAreas.
            nearScenes = new HashSet<string>();
            // An empty key makes the next refresh recompute the near scenes at once whenever the
            // partners are in any scene.
            partnerScenesKey = "";
            everMoved.Clear();
            polledWalking.Clear();
            moverSceneSentTo.Clear();
            MoversSent = 0;
            MoversApplied = 0;
            PuffsShown = 0;
        }

        /// <summary>
        /// A traced character that moved more than 8 units (64 squared) since its last log line is
        /// logged again even if nothing else changed.
        /// </summary>
        private const float TraceJump = 8.0F;
        private static float nextTrace;
        private static float nextRoster;
        private static float lastRosterSent;
        private static string lastRosterKey = "";

        // Host side: lists the story characters of the world and how each is
        // drawn - checked every two seconds, sent when it changed and at least
        // every fifteen seconds.
        private static void SendStoryRoster()
        {
            // The next-check time is set only once world data exists, so a missing world is
            // retried on the next tick.
            if (Time.unscaledTime < nextRoster) return;
            if (MainGame.WorldData?.gameSceneDataList == null) return;
            nextRoster = Time.unscaledTime + 2.0F;
            var ids = new List<string>();
            var drawn = new Dictionary<string, byte>();
            foreach (GameSceneData scene in MainGame.WorldData.gameSceneDataList)
            {
                if (scene?.wgoDataList == null) continue;
                foreach (WgoData data in scene.wgoDataList)
                {
                    // Story characters are recognised by an id starting with "npc_".
                    if (data?.UniqueId == null || data.id == null || !data.id.StartsWith("npc_")) continue;
                    ids.Add(data.UniqueId.Id);
                    drawn[data.UniqueId.Id] = DrawnState(data);
                }
            }
            // Ordinal sort makes the key and the message order independent of scene and list
            // order.
            ids.Sort(System.StringComparer.Ordinal);
            // Count plus hash of ids with their drawn digits: ids "a" and "b" drawn 1 and 2 give
            // "a1b2" hashed, with the key starting "2:".
            string key = ids.Count + ":" + string.Join("", ids.Select(u => u + drawn[u])).GetHashCode();
            // Sends when the key changed, and otherwise at most every 15 seconds as a repeat.
            if (key == lastRosterKey && Time.unscaledTime - lastRosterSent < 15.0F) return;
            lastRosterKey = key;
            lastRosterSent = Time.unscaledTime;
            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                // Variables declared in a using statement are read-only and cannot be passed by
                // ref, so the writer is copied to a local for WriteString.
                FastBufferWriter writer = buffer;
                writer.WriteValueSafe(OpStoryRoster);
                writer.WriteValueSafe(ids.Count);
                foreach (string id in ids)
                {
                    CoopMessages.WriteString(ref writer, id);
                    writer.WriteValueSafe(drawn[id]);
                }
                // The roster goes out as one message of any length, hence the fragmented delivery;
                // the other senders split their entries into batches.
                CoopMessages.SendToReadyClients("GK2Coop.Npc", writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        // How this character looks to the player: 1 drawn, 0 in view but
        // nothing of it drawn, 2 no view of it or off screen.
        private static readonly AccessTools.FieldRef<Wgo, bool> OnScreenField = AccessTools.FieldRefAccess<Wgo, bool>("isVisible");
        /// <summary>
        /// Client-side ids this game hid with forceRenderingOff, so each hide or show is done once
        /// and a hidden body can be shown again.
        /// </summary>
        private static readonly HashSet<string> undrawn = new HashSet<string>();

        /// <summary>
        /// Returns 2 when there is no view, it is inactive or its visible flag is false. Otherwise
        /// the first child renderer that is enabled, not forced off and active gives 1; a
        /// SpriteRenderer also needs a sprite and alpha of at least 0.02, so a view whose only
        /// sprite is at alpha 0.01 gives 0.
        /// </summary>
        private static byte DrawnState(WgoData data)
        {
            Wgo view = GameScene.GetWgoViewGlobal(data.UniqueId);
            if (view == null || !view.gameObject.activeInHierarchy || !OnScreenField(view)) return 2;
            // Without the true argument, renderers on inactive children are not listed at all.
            foreach (Renderer r in view.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                if (r is SpriteRenderer sr && (sr.sprite == null || sr.color.a < 0.02F)) continue;
                return 1;
            }
            return 0;
        }

        // Hides or shows a story character's body here the way the host draws
        // it (forceRenderingOff).
        private static void ApplyStoryDrawn(Dictionary<string, byte> hostDrawn)
        {
            // Only characters near the local player are changed.
            PlayerPhysicalBody me = MainGame.PlayerController?.PhysicalBody;
            // With no local body nothing changes and undrawn stays as it was, so the next roster
            // tries again.
            if (me == null) return;
            foreach (KeyValuePair<string, byte> entry in hostDrawn)
            {
                if (entry.Value == 2) continue; // off screen at the host: nothing to compare
                bool hidden = entry.Value == 0;
                // Skips when the local state already matches: hidden and listed in undrawn, or
                // drawn and not listed.
                if (hidden == undrawn.Contains(entry.Key)) continue;
                WgoData data = MainGame.WorldData.GetWgoData(SGuid.Parse(entry.Key));
                Wgo view = data != null ? GameScene.GetWgoViewGlobal(data.UniqueId) : null;
                // 3600 is 60 squared; a character further away is not touched nor recorded, so a
                // later roster applies it once the player is near.
                if (view == null || (data.Position - me.transform.position).sqrMagnitude > 3600F) continue;
                // Includes inactive children so renderers that become active later are forced off
                // too.
                foreach (Renderer r in view.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null) r.forceRenderingOff = hidden;
                }
                // A puff marks the disappearance; showing a character again has none.
                if (hidden) { undrawn.Add(entry.Key); WorldFX.Spawn(data.Position, "puff_npc"); }
                else undrawn.Remove(entry.Key);
                CoopLog.Info(data.id + " is " + (hidden ? "no longer shown" : "shown again") + " in the host's game: the same here.");
            }
        }

        /// <summary>
        /// Removes local story characters the host's roster lacks, only within 60 units of the
        /// local player.
        /// </summary>
        private static void ApplyStoryRoster(HashSet<string> hostHas)
        {
            PlayerPhysicalBody me = MainGame.PlayerController?.PhysicalBody;
            if (me == null || MainGame.WorldData?.gameSceneDataList == null) return;
            // Only characters near the local player are removed; those further
            // away stay as they are.
            Vector3 myPos = me.transform.position;
            // Removals are collected first and made after the scan, so the scene lists are not
            // changed while they are walked.
            var gone = new List<WgoData>();
            foreach (GameSceneData scene in MainGame.WorldData.gameSceneDataList)
            {
                if (scene?.wgoDataList == null) continue;
                foreach (WgoData data in scene.wgoDataList)
                {
                    if (data?.UniqueId == null || data.id == null || !data.id.StartsWith("npc_")) continue;
                    if (hostHas.Contains(data.UniqueId.Id)) continue;
                    // 60 * 60 = 3600, the same range ApplyStoryDrawn uses.
                    if ((data.Position - myPos).sqrMagnitude >= 60F * 60F) continue;
                    // A character the cast exchange has given to a human partner
                    // is not this one's to remove.
                    if (SermonSync.IsActor(data.UniqueId.Id)) continue;
                    gone.Add(data);
                }
            }
            foreach (WgoData data in gone)
            {
                // The flag is set for the removal call only and reset in finally even when the
                // removal throws.
                WorldSync.ApplyingRemote = true;
                try
                {
                    MainGame.WorldData.RemoveWgoDataFromGameScene(data, true);
                    CoopLog.Info(data.id + " is gone in the host's game: removed it here too.");
                }
                catch (System.Exception ex)
                {
                    // A failed removal is logged and the remaining ones still run.
                    CoopLog.Warn("Removing " + data.id + " failed: " + ex.Message);
                }
                finally
                {
                    WorldSync.ApplyingRemote = false;
                }
            }
        }

        /// <summary>
        /// Debug trace of story characters within 35 units of the local player, at most once a
        /// second; a line is written only when the detail text changes or the character jumped.
        /// </summary>
        private static void TraceStoryCharacters()
        {
            if (Time.unscaledTime < nextTrace) return;
            if (MainGame.WorldData == null) return;
            nextTrace = Time.unscaledTime + 1.0F;
            PlayerPhysicalBody me = MainGame.PlayerController?.PhysicalBody;
            string myScene = MainGame.PlayerData?.currentGameSceneId;
            // With no local body or no current scene id nothing is traced.
            if (me == null || string.IsNullOrEmpty(myScene)) return;
            Vector3 myPos = me.transform.position;
            foreach (GameSceneData scene in MainGame.WorldData.gameSceneDataList)
            {
                if (scene?.wgoDataList == null) continue;
                foreach (WgoData data in scene.wgoDataList)
                {
                    if (data == null || data.UniqueId == null || data.id == null) continue;
                    if (!data.id.StartsWith("npc_")) continue;
                    if ((data.Position - myPos).sqrMagnitude > 35F * 35F) continue;
                    Wgo view = GameScene.GetWgoViewGlobal(data.UniqueId);
                    Vector3 at = data.Position;
                    string viewInfo = "-";
                    string viewPos = "-";
                    if (view != null)
                    {
                        Renderer[] rs = view.GetComponentsInChildren<Renderer>(true);
                        // "on/total" counts enabled, active renderers against all renderers
                        // including inactive ones.
                        int on = rs.Count(r => r != null && r.enabled && r.gameObject.activeInHierarchy);
                        viewInfo = string.Format("{0}/{1}", on, rs.Length);
                        Vector3 vp = view.transform.position;
                        viewPos = string.Format("({0:0},{1:0},{2:0})", vp.x, vp.y, vp.z);
                    }
                    string detail = string.Format("in '{0}' hidden={1} view={2} drawn={3} shows={4}",
                        data.WorldId, data.IsHidden,
                        view == null ? "none" : view.gameObject.activeInHierarchy ? "on" : "off",
                        viewInfo, DrawnState(data));
                    string key = data.UniqueId.Id;
                    // Example: logged at (0,0,0), now at (6,0,6), squared distance 72 exceeds 64,
                    // so it is logged again.
                    bool jumped = tracedAt.TryGetValue(key, out Vector3 was)
                        && (was - at).sqrMagnitude > TraceJump * TraceJump;
                    if (!traced.TryGetValue(key, out string before) || before != detail || jumped)
                    {
                        traced[key] = detail;
                        tracedAt[key] = at;
                        CoopLog.Debug(string.Format("Story character {0}: ({1:0},{2:0},{3:0}) {4} view at {5} anim={6}",
                            data.id, at.x, at.y, at.z, detail, viewPos, Animation(key)?.GetState().ToString() ?? "-"));
                    }
                }
            }
            // Drops the ones that left the world, so a later story can trace them again.
            foreach (string key in traced.Keys.ToList())
            {
                if (MainGame.WorldData.GetWgoData(SGuid.Parse(key)) == null)
                {
                    CoopLog.Debug("Story character " + key + ": gone from the world.");
                    traced.Remove(key);
                    tracedAt.Remove(key);
                }
            }
        }

        /// <summary>
        /// Runs the trace, then the roster, then the host or the client tick; the roster and the
        /// host passes need ready clients.
        /// </summary>
        public static void Tick()
        {
            if ((CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients) || ClientFollowsHost) TraceStoryCharacters();
            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame) SendStoryRoster();
            if (CoopSession.Role == CoopRole.Host) TickHost();
            else if (ClientFollowsHost) TickClient();
        }

        // The scenes partners are in, and the scenes with objects next to a partner.
        public static HashSet<string> ScenesWithPartners()
        {
            // Returns a new set, so a caller can change it without touching the cached partner
            // data.
            RefreshPartnerAreas();
            var result = new HashSet<string>(partnerScenes);
            result.UnionWith(nearScenes);
            return result;
        }

        /// <summary>
        /// Scene ids of partners with a known state, rebuilt once per frame.
        /// </summary>
        private static HashSet<string> partnerScenes = new HashSet<string>();
        /// <summary>
        /// Scenes other than the partners' that hold at least one object within NearRange of a
        /// partner.
        /// </summary>
        private static HashSet<string> nearScenes = new HashSet<string>();
        /// <summary>
        /// Partner positions taken from each remote player's Target.
        /// </summary>
        private static readonly List<Vector3> partnerSpots = new List<Vector3>();
        private static string partnerScenesKey = "";
        private static int partnerAreasFrame = -1;
        private static float nextNearRefresh;

        // Where the partners stand, once a frame; the scenes with objects next
        // to them only when the partners' scenes change or every three seconds.
        private static void RefreshPartnerAreas()
        {
            // Once per frame: NearPartners calls this for each object, and later calls in the same
            // frame reuse the results.
            if (partnerAreasFrame == Time.frameCount) return;
            partnerAreasFrame = Time.frameCount;
            partnerScenes = new HashSet<string>();
            partnerSpots.Clear();
            foreach (ulong who in CoopSession.ReadyClients)
            {
                RemotePlayer remote = PlayerSync.Get(who);
                if (remote != null && remote.HasState && !string.IsNullOrEmpty(remote.Scene))
                {
                    partnerScenes.Add(remote.Scene);
                    partnerSpots.Add(remote.Target);
                }
            }
            // Sorted join, so the same set of scenes gives the same key in any order.
            string key = string.Join(",", partnerScenes.OrderBy(x => x));
            // The expensive scan of every scene runs only when the partners' scenes changed or
            // three seconds passed.
            if (key == partnerScenesKey && Time.unscaledTime < nextNearRefresh) return;
            partnerScenesKey = key;
            nextNearRefresh = Time.unscaledTime + 3.0F;
            var near = new HashSet<string>();
            List<GameSceneData> all = MainGame.WorldData?.gameSceneDataList;
            if (all != null && partnerSpots.Count > 0)
            {
                foreach (GameSceneData scene in all)
                {
                    // The partners' own scenes are left out here since they count whole already.
                    if (scene?.wgoDataList == null || string.IsNullOrEmpty(scene.id) || partnerScenes.Contains(scene.id)) continue;
                    foreach (WgoData data in scene.wgoDataList)
                    {
                        // One object within range is enough to mark its scene; the break stops
                        // scanning that scene.
                        if (data != null && NearSpot(data.Position)) { near.Add(scene.id); break; }
                    }
                }
            }
            // Logged only when the set differs from the last one.
            if (!near.SetEquals(nearScenes))
            {
                CoopLog.Debug("Areas with objects next to partners: [" + string.Join(", ", near)
                    + "] (partners in [" + key + "]).");
            }
            nearScenes = near;
        }

        /// <summary>
        /// True when any partner spot is closer than 45 units: an object 40 units away gives 1600,
        /// below 2025.
        /// </summary>
        private static bool NearSpot(Vector3 position)
        {
            foreach (Vector3 spot in partnerSpots)
            {
                if ((spot - position).sqrMagnitude < NearRange * NearRange) return true;
            }
            return false;
        }

        /// <summary>
        /// An object in a partner's scene counts wherever it stands; in any other scene it must
        /// also be within 45 units of a partner. The object's WorldId is taken as its scene id.
        /// </summary>
        public static bool NearPartners(WgoData data)
        {
            if (data == null) return false;
            RefreshPartnerAreas();
            if (partnerScenes.Contains(data.WorldId)) return true;
            return nearScenes.Contains(data.WorldId) && NearSpot(data.Position);
        }

        // The object is in the local player's scene or close to them.
        public static bool NearUs(WgoData data, string scene)
        {
            PlayerController controller = MainGame.PlayerController;
            if (controller?.PlayerData == null) return false;
            if (controller.PlayerData.currentGameSceneId == scene) return true;
            PlayerPhysicalBody body = controller.PhysicalBody;
            return data != null && body != null
                && (data.Position - body.transform.position).sqrMagnitude < NearRange * NearRange;
        }

        /// <summary>
        /// Three independent timers: movers every 0.1 s, zombie animations every 0.5 s and view
        /// animations every 0.25 s, with a full view pass every 3 s.
        /// </summary>
        private static void TickHost()
        {
            if (!CoopSession.HasReadyClients || !CoopSession.IsInGame || !Plugin.HostRunsWorld.Value) return;
            float now = Time.unscaledTime;
            if (now >= nextMovers)
            {
                nextMovers = now + MoverInterval;
                SendMovers(now);
            }
            if (now >= nextZombieAnims)
            {
                nextZombieAnims = now + ZombieAnimInterval;
                SendZombieAnims();
            }
            if (now >= nextViewAnims)
            {
                // A full pass now and then, so a client that missed a message
                // (or reconnected) settles without anyone having to move.
                bool full = now >= nextViewAnimRefresh;
                if (full) nextViewAnimRefresh = now + 3.0F;
                nextViewAnims = now + 0.25F;
                SendViewAnims(full);
            }
        }

        /// <summary>
        /// Sends the view animation state of objects near partners, only changes unless full is
        /// set.
        /// </summary>
        private static void SendViewAnims(bool full)
        {
            var changes = new List<KeyValuePair<string, AnimationState>>();
            foreach (string sceneId in ScenesWithPartners())
            {
                GameSceneData scene = MainGame.WorldData.GetGameSceneDataById(sceneId);
                if (scene == null) continue;
                foreach (WgoData data in scene.wgoDataList)
                {
                    if (data?.UniqueId == null || data.id == WispId || !NearPartners(data)) continue;
                    AnimationComponentBase animation = Animation(data.UniqueId);
                    if (animation == null) continue;
                    AnimationState state = animation.GetState();
                    string id = data.UniqueId.Id;
                    // The stored state is updated before sending, so an unchanged state is skipped
                    // on the next non-full pass.
                    if (!full && sentViewAnims.TryGetValue(id, out AnimationState before) && before == state) continue;
                    sentViewAnims[id] = state;
                    changes.Add(new KeyValuePair<string, AnimationState>(id, state));
                }
            }
            // An empty list sends no message, since the batch loop does not run.
            SendViewAnimBatches(changes);
        }

        // A state that must be right before the body is seen.
        public static void SendViewAnimsNow(List<KeyValuePair<string, AnimationState>> changes)
        {
            foreach (var change in changes) sentViewAnims[change.Key] = change.Value;
            SendViewAnimBatches(changes);
        }

        /// <summary>
        /// Batches of 80 entries: 170 changes go out as 80, 80 and 10.
        /// </summary>
        private static void SendViewAnimBatches(List<KeyValuePair<string, AnimationState>> changes)
        {
            for (int start = 0; start < changes.Count; start += 80)
            {
                var batch = changes.Skip(start).Take(80).ToList();
                using (FastBufferWriter buffer = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = buffer;
                    writer.WriteValueSafe(OpViewAnims);
                    writer.WriteValueSafe(batch.Count);
                    foreach (var entry in batch)
                    {
                        CoopMessages.WriteString(ref writer, entry.Key);
                        // The state is sent as an int and cast back on the client.
                        int state = (int)entry.Value;
                        writer.WriteValueSafe(state);
                    }
                    CoopMessages.SendToReadyClients("GK2Coop.Npc", writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>
        /// Reports objects in the save's moving list that are near partners, then polled place
        /// changes, then arrival lists, then final stops, and sends the collected entries to all
        /// ready clients.
        /// </summary>
        private static void SendMovers(float now)
        {
            HashSet<string> scenes = ScenesWithPartners();
            List<MovementComponent> all = MainGame.Instance.GameSave?.movementSystemData?.movingObjects;
            // With no moving list or no partner scenes nothing is sent, including the polled
            // changes and final stops.
            if (all == null || scenes.Count == 0) return;
            var moving = new List<MoverEntry>();
            var seen = new HashSet<string>();
            foreach (MovementComponent component in all)
            {
                if (!(MovableField(component) is WgoData data) || data.id == WispId || data.UniqueId == null) continue;
                string id = data.UniqueId.Id;
                if (!NearPartners(data)) continue;
                seen.Add(id);
                bool isMoving = component.IsMoving;
                Vector3 position = data.Position;
                Vector2 direction = data.MovableDirection;
                // Skipped when the moving flag is the same, the place moved less than 0.03 units
                // (0.0009 squared), the heading less than 0.02 (0.0004 squared) and the heartbeat
                // has not run out.
                if (sentMovers.TryGetValue(id, out SentMover before)
                    && before.Moving == isMoving
                    && (before.Position - position).sqrMagnitude < 0.0009F
                    && (before.Direction - direction).sqrMagnitude < 0.0004F
                    && now - before.Time < MoverHeartbeat) continue;
                sentMovers[id] = new SentMover { Position = position, Direction = direction, Moving = isMoving, Time = now };
                moving.Add(new MoverEntry { UniqueId = id, Scene = data.WorldId, Position = position, Direction = data.MovableDirection, Moving = isMoving });
            }
            // Place changes the host never reports (story/schedule moves): poll
            // the objects and zombies of the partners' scenes.
            PollOtherMovers(scenes, seen, moving);
            // A partner who arrives in a scene gets the objects that have moved
            // so far - others never change.
            SendMoversToNewArrivals();
            // Objects nobody sees anymore no longer report; send one last
            // still place so positions do not drift unnoticed.
            foreach (string id in sentMovers.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                SentMover gone = sentMovers[id];
                sentMovers.Remove(id);
                // Only objects last reported as moving get a final still entry; the record is
                // dropped either way.
                if (!gone.Moving) continue;
                WgoData data = MainGame.WorldData.GetWgoData(SGuid.Parse(id));
                if (data != null) moving.Add(new MoverEntry { UniqueId = id, Scene = data.WorldId, Position = data.Position, Direction = data.MovableDirection, Moving = false });
            }
            // A null recipient sends to all ready clients.
            SendMoverEntries(moving, null);
        }

        /// <summary>
        /// Writes entries in batches of 60, to one client when onlyTo is set and to all ready
        /// clients otherwise.
        /// </summary>
        private static void SendMoverEntries(List<MoverEntry> entries, ulong? onlyTo)
        {
            for (int start = 0; start < entries.Count; start += 60)
            {
                var batch = entries.Skip(start).Take(60).ToList();
                using (FastBufferWriter buffer = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = buffer;
                    writer.WriteValueSafe(OpMovers);
                    writer.WriteValueSafe(batch.Count);
                    foreach (MoverEntry entry in batch)
                    {
                        CoopMessages.WriteString(ref writer, entry.UniqueId);
                        CoopMessages.WriteString(ref writer, entry.Scene);
                        CoopMessages.WriteVector3(ref writer, entry.Position);
                        writer.WriteValueSafe(entry.Direction.x);
                        writer.WriteValueSafe(entry.Direction.y);
                        byte moving = entry.Moving ? (byte)1 : (byte)0;
                        writer.WriteValueSafe(moving);
                    }
                    if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Npc", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                    else CoopMessages.SendToReadyClients("GK2Coop.Npc", writer, NetworkDelivery.ReliableSequenced);
                }
            }
            // Counts entries, not messages.
            MoversSent += entries.Count;
        }

        // Objects the host's own story logic moved (chimney etc.) only show up
        // as different stored places: compare them against the last values.
        private static readonly Dictionary<string, Vector3> polledPositions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Last polled heading per id, compared to detect turns.
        /// </summary>
        private static readonly Dictionary<string, Vector2> polledDirections = new Dictionary<string, Vector2>();
        /// <summary>
        /// Ids whose place or heading was seen to change, plus story characters seen for the first
        /// time; these are the ones sent to a partner entering a scene.
        /// </summary>
        private static readonly HashSet<string> everMoved = new HashSet<string>();
        /// <summary>
        /// Zombies last reported as walking by the polling pass, so a stop is sent once they stand
        /// still.
        /// </summary>
        private static readonly HashSet<string> polledWalking = new HashSet<string>();

        private static void PollOtherMovers(HashSet<string> scenes, HashSet<string> movingNow, List<MoverEntry> entries)
        {
            // While a build move is active, lifted objects are left out so their drag is not
            // reported as a move.
            bool dragActive = BuildMoveHelper.HasActiveMove;
            foreach (string sceneId in scenes)
            {
                GameSceneData scene = MainGame.WorldData.GetGameSceneDataById(sceneId);
                if (scene == null) continue;
                foreach (WgoData data in scene.wgoDataList)
                {
                    if (data?.UniqueId == null || data.id == WispId) continue;
                    if (dragActive && BuildMoveHelper.IsLifted(data.UniqueId)) continue;
                    // An object is compared when it is near a partner now, or when its last polled
                    // place was near a partner spot, so a move away from a partner is still
                    // reported.
                    if (!NearPartners(data) && (!polledPositions.TryGetValue(data.UniqueId.Id, out Vector3 at) || !NearSpot(at))) continue;
                    string id = data.UniqueId.Id;
                    Vector3 position = data.Position;
                    Vector2 direction = data.MovableDirection;
                    // Objects in the moving list are reported by SendMovers; here only the
                    // baseline is kept so their later place is not taken for a jump.
                    if (movingNow.Contains(id))
                    {
                        polledPositions[id] = position;
                        polledDirections[id] = direction;
                        continue;
                    }
                    bool havePrevious = polledPositions.TryGetValue(id, out Vector3 previous);
                    // A first sighting counts as changed so a baseline is stored, but it is sent
                    // only for story characters.
                    bool changed = !havePrevious;
                    // Example: previous (0,0,0), now (1,0,2), squared step 5 exceeds 0.0009; the
                    // heading (1,2) normalises to about (0.447,0.894), and a zombie walks since 5
                    // is under 9. A 3.5-unit step gives 12.25 and is a placement.
                    if (havePrevious && (previous - position).sqrMagnitude > 0.0009F)
                    {
                        changed = true;
                        everMoved.Add(id);
                        // A moved object is sent with the heading of its step.
                        Vector3 step = position - previous;
                        // The 2D heading is taken from the x and z of the step.
                        Vector2 heading = new Vector2(step.x, step.z);
                        heading = heading.sqrMagnitude > 0.0004F
                            ? heading.normalized : direction;
                        // Only a zombie taking a short step is walking; anything
                        // else is set down in its new place.
                        bool walking = data is ZombieWgoData
                            && step.sqrMagnitude < 9F;
                        if (walking) polledWalking.Add(id);
                        else polledWalking.Remove(id);
                        // The step heading is used while walking or when the stored direction is
                        // about zero; a placement otherwise keeps the stored direction.
                        Vector2 applied = walking || direction.sqrMagnitude < 0.0001F ? heading : direction;
                        entries.Add(new MoverEntry { UniqueId = id, Scene = sceneId, Position = position, Direction = applied, Moving = walking });
                    }
                    else if (polledWalking.Count > 0 && polledWalking.Remove(id))
                    {
                        // Was walking, has stopped: it stands still from here on.
                        changed = true;
                        entries.Add(new MoverEntry { UniqueId = id, Scene = sceneId, Position = position, Direction = direction, Moving = false });
                    }
                    else if (!havePrevious && data.id != null && data.id.StartsWith("npc_"))
                    {
                        // A story character seen for the first time: its place
                        // is sent once.
                        everMoved.Add(id);
                        entries.Add(new MoverEntry { UniqueId = id, Scene = sceneId, Position = position, Direction = direction, Moving = false });
                    }
                    else if (havePrevious && direction.sqrMagnitude > 0.0001F
                        && polledDirections.TryGetValue(id, out Vector2 lastDirection)
                        && (lastDirection - direction).sqrMagnitude > 0.0004F)
                    {
                        // Turning towards someone (or away) is as much a story
                        // moment as walking. Only real turns, frame jitter
                        // stays below the threshold.
                        changed = true;
                        everMoved.Add(id);
                        entries.Add(new MoverEntry { UniqueId = id, Scene = sceneId, Position = position, Direction = direction, Moving = false });
                    }
                    // The baseline moves only on a change, so steps each below 0.03 units add up
                    // against the old place until together they pass the threshold.
                    if (changed)
                    {
                        polledPositions[id] = position;
                        polledDirections[id] = direction;
                    }
                }
            }
        }

        // Where the local game put someone on its own (a story placement): the
        // host's polled position of them must follow, or they walk back.
        public static void NoteRelocated(WgoData data)
        {
            polledPositions[data.UniqueId.Id] = data.Position;
            polledDirections[data.UniqueId.Id] = data.MovableDirection;
        }

        // Client side: an object got a new story target.
        public static void OnRelocated(WgoData data, Vector3 position, Vector2 direction)
        {
            string id = data.UniqueId.Id;
            if (data is ZombieWgoData)
            {
                data.MovablePositionWithoutDirectionChange = position;
                if (direction.sqrMagnitude > 0.0001F)
                {
                    data.MovableDirection = direction;
                    Animation(id)?.SetDirection(direction.ConvertFromVector2());
                }
            }
            // A follower heads for the new place instead of the old one.
            if (followers.TryGetValue(id, out Follower follower)) follower.Target = position;
        }

        // The scene each partner was last sent the moved objects for.
        private static readonly Dictionary<ulong, string> moverSceneSentTo = new Dictionary<ulong, string>();

        /// <summary>
        /// Runs once per partner per scene change; the scene is recorded even when nothing has
        /// moved yet.
        /// </summary>
        private static void SendMoversToNewArrivals()
        {
            // A partner in a new scene gets every object that has moved so far.
            foreach (ulong who in CoopSession.ReadyClients.ToList())
            {
                RemotePlayer remote = PlayerSync.Get(who);
                if (remote == null || !remote.HasState || string.IsNullOrEmpty(remote.Scene)) continue;
                if (moverSceneSentTo.TryGetValue(who, out string previous) && previous == remote.Scene) continue;
                moverSceneSentTo[who] = remote.Scene;
                if (everMoved.Count == 0) continue;
                var entries = new List<MoverEntry>();
                // All of the partner's own scene, and of the other scenes only
                // the objects close to the partner.
                foreach (string sceneId in ScenesWithPartners())
                {
                    GameSceneData scene = MainGame.WorldData.GetGameSceneDataById(sceneId);
                    if (scene == null) continue;
                    foreach (WgoData data in scene.wgoDataList)
                    {
                        if (data?.UniqueId == null || !everMoved.Contains(data.UniqueId.Id)) continue;
                        if (BuildMoveHelper.IsLifted(data.UniqueId)) continue;
                        // Objects in other scenes near the partner are included only within 45
                        // units of the partner's Target.
                        if (sceneId != remote.Scene
                            && (data.Position - remote.Target).sqrMagnitude >= NearRange * NearRange) continue;
                        entries.Add(new MoverEntry { UniqueId = data.UniqueId.Id, Scene = data.WorldId, Position = data.Position, Direction = data.MovableDirection, Moving = false });
                    }
                }
                if (entries.Count > 0)
                {
                    // Sent to that partner only, as still objects.
                    SendMoverEntries(entries, who);
                    CoopLog.Debug(string.Format("Sent {0} moved objects in '{1}' to {2}.", entries.Count, remote.Scene, remote.Label));
                }
            }
        }

        /// <summary>
        /// Client count of puffs shown, for Describe.
        /// </summary>
        public static int PuffsShown;

        // Host side: a jump from one place to another (up a chimney) is shown to
        // the partners near it with a puff at both ends.
        public static void OnLocalTransitPuff(WgoData data, Vector3 from, Vector3 to)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || data?.UniqueId == null || !Plugin.HostRunsWorld.Value) return;
            if (!NearPartners(data)) return;
            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = buffer;
                writer.WriteValueSafe(OpPuff);
                // A count of 1 is written because OnNpc reads a count for every opcode; the puff
                // branch then reads a single entry.
                writer.WriteValueSafe(1);
                CoopMessages.WriteString(ref writer, data.UniqueId.Id);
                // A missing scene id is sent as an empty string.
                CoopMessages.WriteString(ref writer, data.WorldId ?? "");
                CoopMessages.WriteVector3(ref writer, from);
                CoopMessages.WriteVector3(ref writer, to);
                CoopMessages.SendToReadyClients("GK2Coop.Npc", writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Shown only when the object is in the local player's scene or close; a known object is
        /// placed at the far end and its follower retargeted there, then puffs appear at both ends.
        /// </summary>
        private static void ApplyPuff(string uid, string scene, Vector3 from, Vector3 to)
        {
            WgoData data = MainGame.WorldData.GetWgoData(SGuid.Parse(uid));
            if (!NearUs(data, scene)) return;
            if (data != null)
            {
                data.MovablePositionWithoutDirectionChange = to;
                if (followers.TryGetValue(uid, out Follower follower)) follower.Target = to;
            }
            WorldFX.Spawn(from, "puff_npc");
            WorldFX.Spawn(to, "puff_npc");
            PuffsShown++;
        }

        /// <summary>
        /// Sends changed zombie animation fields for zombies near partners; unlike the view pass
        /// there is no periodic full resend, only the clearing in OnClientReady.
        /// </summary>
        private static void SendZombieAnims()
        {
            HashSet<string> scenes = ScenesWithPartners();
            var changes = new List<KeyValuePair<string, AnimationState>>();
            foreach (string sceneId in scenes)
            {
                GameSceneData scene = MainGame.WorldData.GetGameSceneDataById(sceneId);
                if (scene == null) continue;
                foreach (WgoData data in scene.wgoDataList)
                {
                    if (!(data is ZombieWgoData zombie) || zombie.UniqueId == null || !NearPartners(zombie)) continue;
                    AnimationState state = ZombieAnimField(zombie);
                    string id = zombie.UniqueId.Id;
                    if (sentZombieAnims.TryGetValue(id, out AnimationState before) && before == state) continue;
                    sentZombieAnims[id] = state;
                    changes.Add(new KeyValuePair<string, AnimationState>(id, state));
                }
            }
            // No message when nothing changed.
            if (changes.Count == 0) return;
            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = buffer;
                writer.WriteValueSafe(OpZombieAnims);
                writer.WriteValueSafe(changes.Count);
                foreach (var change in changes)
                {
                    CoopMessages.WriteString(ref writer, change.Key);
                    int state = (int)change.Value;
                    writer.WriteValueSafe(state);
                }
                CoopMessages.SendToReadyClients("GK2Coop.Npc", writer, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Debug(string.Format("Sent {0} zombie animation changes.", changes.Count));
        }

        /// <summary>
        /// Clears the host's dedup state for all clients, so the next passes resend every value
        /// near partners and the arrival lists go out again.
        /// </summary>
        public static void OnClientReady()
        {
            // A client that just got ready has seen nothing yet: announce everything again.
            sentZombieAnims.Clear();
            sentViewAnims.Clear();
            sentMovers.Clear();
            moverSceneSentTo.Clear();
        }

        /// <summary>
        /// Reads the opcode and count for every message; each branch reads its whole payload before
        /// the ClientFollowsHost check so the reader stays aligned. An unknown opcode reads nothing
        /// more.
        /// </summary>
        public static void OnNpc(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte opcode);
            reader.ReadValueSafe(out int count);
            if (opcode == OpStoryRoster)
            {
                var hostHas = new HashSet<string>();
                var hostDrawn = new Dictionary<string, byte>();
                for (int i = 0; i < count; i++)
                {
                    string id = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out byte drawn);
                    hostHas.Add(id);
                    hostDrawn[id] = drawn;
                }
                // The roster is read in full and applied only while following the host.
                if (ClientFollowsHost)
                {
                    ApplyStoryRoster(hostHas);
                    ApplyStoryDrawn(hostDrawn);
                }
                return;
            }
            if (opcode == OpMovers)
            {
                for (int i = 0; i < count; i++)
                {
                    string id = CoopMessages.ReadString(ref reader);
                    string scene = CoopMessages.ReadString(ref reader);
                    Vector3 position = CoopMessages.ReadVector3(ref reader);
                    reader.ReadValueSafe(out float dx);
                    reader.ReadValueSafe(out float dy);
                    reader.ReadValueSafe(out byte moving);
                    // Each entry is applied as it is read; a missing object is skipped inside
                    // Follow.
                    if (ClientFollowsHost) Follow(id, scene, position, new Vector2(dx, dy), moving != 0);
                }
            }
            else if (opcode == OpZombieAnims)
            {
                for (int i = 0; i < count; i++)
                {
                    string id = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int state);
                    if (ClientFollowsHost) ApplyZombieAnim(id, (AnimationState)state);
                }
            }
            else if (opcode == OpPuff)
            {
                string uid = CoopMessages.ReadString(ref reader);
                string scene = CoopMessages.ReadString(ref reader);
                Vector3 from = CoopMessages.ReadVector3(ref reader);
                Vector3 to = CoopMessages.ReadVector3(ref reader);
                if (ClientFollowsHost) ApplyPuff(uid, scene, from, to);
            }
            else if (opcode == OpViewAnims)
            {
                for (int i = 0; i < count; i++)
                {
                    string uid = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int state);
                    if (!ClientFollowsHost) continue;
                    AnimationComponentBase animation = Animation(uid);
                    // The state is set only when it differs, and only those changes are counted.
                    if (animation != null && (int)animation.GetState() != state)
                    {
                        animation.SetState((AnimationState)state);
                        ViewAnimsApplied++;
                    }
                }
            }
        }

        /// <summary>
        /// Client count of view animation states actually changed.
        /// </summary>
        public static int ViewAnimsApplied;

        /// <summary>
        /// Stores the host's values for one object. A new follower starts with AppliedMoving
        /// opposite to the reported flag, so the first TickClient applies the walk or the stop
        /// once.
        /// </summary>
        private static void Follow(string uid, string scene, Vector3 position, Vector2 direction, bool moving)
        {
            // The object the local player is attached to is theirs to move, not
            // the host's.
            Wgo attachedWgo = MainGame.PlayerController != null ? MainGame.PlayerController.attachedWgo : null;
            // The object the local player is attached to is dropped from following.
            if (attachedWgo != null && attachedWgo.Data?.UniqueId != null && attachedWgo.Data.UniqueId.Id == uid)
            {
                followers.Remove(uid);
                return;
            }
            WgoData data;
            // A follower is created when none exists or its data is null; an unknown id is
            // ignored.
            if (!followers.TryGetValue(uid, out Follower follower) || follower.Data == null)
            {
                data = MainGame.WorldData.GetWgoData(SGuid.Parse(uid));
                if (data == null) return;
                follower = new Follower { Data = data, AppliedMoving = !moving, Target = position };
                followers[uid] = follower;
            }
            else
            {
                data = follower.Data;
            }
            // A scene mismatch moves the object to the host's scene, with the remote flag set only
            // for the call.
            if (!string.IsNullOrEmpty(scene) && data.WorldId != scene)
            {
                CoopLog.Debug(data.id + " is in '" + data.WorldId + "' here but '" + scene + "' on the host; moving it.");
                WorldSync.ApplyingRemote = true;
                try { MainGame.WorldData.MoveWgoDataToAnotherGameScene(data, scene); }
                finally { WorldSync.ApplyingRemote = false; }
                // The move keeps the old position; put it where the host has it.
                data.MovablePositionWithoutDirectionChange = position;
            }
            follower.Target = position;
            follower.Direction = direction;
            follower.Moving = moving;
            follower.LastUpdate = Time.unscaledTime;
            MoversApplied++;
        }

        /// <summary>
        /// Eases each follower toward its target. With a 1/60 s frame, exp(-0.2) is about 0.819, so
        /// about 18% of the gap closes per frame whatever the frame rate; a gap over 6 units (36
        /// squared) snaps straight to the target.
        /// </summary>
        private static void TickClient()
        {
            float blend = 1.0F - Mathf.Exp(-12F * Time.deltaTime);
            // A copy of the entries, because followers are removed inside the loop.
            foreach (KeyValuePair<string, Follower> entry in followers.ToList())
            {
                Follower follower = entry.Value;
                WgoData data = follower.Data;
                if (data == null) { followers.Remove(entry.Key); continue; }
                Vector3 current = data.Position;
                Vector3 next = (follower.Target - current).sqrMagnitude > 36F
                    ? follower.Target
                    : Vector3.Lerp(current, follower.Target, blend);
                // Positions are written only for moves above 0.0001 units.
                if ((next - current).sqrMagnitude > 0.00000001F) data.MovablePositionWithoutDirectionChange = next;
                // A heading is applied only when non-zero and different from the last one applied.
                if (follower.Direction.sqrMagnitude > 0.0001F && (follower.Direction - follower.AppliedDirection).sqrMagnitude > 0.0001F)
                {
                    follower.AppliedDirection = follower.Direction;
                    data.MovableDirection = follower.Direction;
                    Animation(entry.Key)?.SetDirection(follower.Direction.ConvertFromVector2());
                }
                if (follower.Moving != follower.AppliedMoving)
                {
                    follower.AppliedMoving = follower.Moving;
                    if (follower.Moving) StartWalking(Animation(entry.Key), data);
                    else if (data is ZombieWgoData zombie) zombie.InvokeOnAnimationStateChanged(false);
                }
                // While walking, the walk animation is checked again now and
                // then, in case something else changed it.
                else if (follower.Moving && Time.unscaledTime >= follower.NextWalkCheck)
                {
                    follower.NextWalkCheck = Time.unscaledTime + 0.25F;
                    StartWalking(Animation(entry.Key), data);
                }
                // A still follower with no host update for five seconds that sits within 0.01
                // units of its target is dropped.
                if (!follower.Moving && Time.unscaledTime - follower.LastUpdate > 5F && (follower.Target - data.Position).sqrMagnitude < 0.0001F)
                {
                    followers.Remove(entry.Key);
                }
            }
        }

        // An object the host reports walking starts its walk here unless it is
        // busy with something else; a zombie in its attack walks on.
        private static void StartWalking(AnimationComponentBase animation, WgoData data)
        {
            if (animation == null) return;
            switch (animation.GetState())
            {
                case AnimationState.None:
                case AnimationState.Idle:
                    animation.SetState(AnimationState.Walk);
                    break;
                case AnimationState.AttackHostile:
                    if (data is ZombieWgoData) animation.SetState(AnimationState.Walk);
                    break;
            }
        }

        // The host's zombie animation state, fired here unless the zombie is
        // being walked.
        private static void ApplyZombieAnim(string uid, AnimationState state)
        {
            if (!(MainGame.WorldData.GetWgoData(SGuid.Parse(uid)) is ZombieWgoData zombie)) return;
            ZombieAnimField(zombie) = state;
            // While travelling, the movement component owns the walk animation;
            // firing the event then would double it up.
            if (!followers.TryGetValue(uid, out Follower follower) || !follower.Moving)
            {
                zombie.InvokeOnAnimationStateChanged(false);
            }
        }

        /// <summary>
        /// Any failure parsing the id or finding the view returns null, so callers only check for
        /// null.
        /// </summary>
        private static AnimationComponentBase Animation(string uid)
        {
            try
            {
                return Animation(SGuid.Parse(uid));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null when there is no view or no main part.
        /// </summary>
        private static AnimationComponentBase Animation(SGuid uid)
        {
            try
            {
                Wgo wgo = GameScene.GetWgoViewGlobal(uid);
                return wgo != null && wgo.MainWgoPart != null ? wgo.MainWgoPart.AnimationComponent : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The host shows mover counts; any other role shows the client counts and whether it
        /// follows the host.
        /// </summary>
        public static string Describe()
        {
            if (CoopSession.Role == CoopRole.Host) return string.Format("movers tracked={0} sent={1}", sentMovers.Count, MoversSent);
            return string.Format("following={0} applied={1} viewAnims={2} puffs={3} active={4}", followers.Count, MoversApplied, ViewAnimsApplied, PuffsShown, ClientFollowsHost);
        }
    }
}
