/*
 * Keeps the client's world in step with the host's. On the host, Tick builds a text signature for
 * each state set, compares it with the last one sent, and writes an opcode-led message through
 * Send onto the "GK2Coop.WorldState" channel. On the receiving side, OnWorldState reads the
 * opcode, parses the body and hands it to the matching Apply method. That method runs only while
 * ClientFollowsHost is true, except for the story-bag and level-loaded messages. Fight levels can
 * also be pushed between polls through a dirty flag. When a client adds a fight level it tells the
 * host, which answers with the level's content objects at a limited rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FlowCanvas.Nodes;
using HarmonyLib;
using LazyBearTechnology;
using LL.Scripts.UI.World;
using NodeCanvas.Framework;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // Mirrors the host's world state on the client: weather, town quality, the
    // host's world variables, the zone quality areas, the fight level stages and
    // the main-story-bag totals.
    //
    // The host polls the small state sets once a second and sends what changed;
    // every ten seconds it resends all of it.
    internal static class WorldStateSync
    {
        /// <summary>
        /// First byte of every message on the world-state channel; it picks the body layout, so the
        /// writer in Tick or SendFightLevels and the reader in OnWorldState must keep the same
        /// field order for each opcode.
        /// </summary>
        private const byte OpWeather = 1;
        private const byte OpTown = 2;
        private const byte OpWorldValues = 3;
        private const byte OpZones = 4;
        private const byte OpStoryBag = 5;
        private const byte OpFightLevels = 6;
        private const byte OpFightLevelLoaded = 7;

        /// <summary>
        /// Both intervals are in seconds of unscaled time, so pausing or a changed time scale does
        /// not slow the sync.
        /// </summary>
        private const float PollInterval = 1f;
        private const float ResendInterval = 10f;

        /// <summary>
        /// Reads the field named "worldGameRes" from a WorldData instance by name through Harmony,
        /// giving the sender and ApplyWorldValues the same world-value store.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<WorldData, GameRes> WorldValuesField =
            HarmonyLib.AccessTools.FieldRefAccess<WorldData, GameRes>("worldGameRes");

        /// <summary>
        /// Signatures of the last state sent for each set; null, or int.MinValue for town quality,
        /// means nothing was sent yet, so the next poll sends that set whatever its contents.
        /// </summary>
        private static string lastWeather;
        private static int lastTownQuality = int.MinValue;
        private static string lastWorldValues;
        private static string lastZones;
        private static string lastFightLevels;
        /// <summary>
        /// Set by NoteFightLevelsChanged on the host and cleared at the start of SendFightLevels.
        /// </summary>
        private static bool fightLevelsDirty;

        /// <summary>
        /// Wire form of one zone: its scene id, zone id, extra quality and custom quality
        /// rectangles, built by HostZones on the host and by OnWorldState on the client.
        /// </summary>
        private sealed class ZoneState
        {
            public string Scene;
            public string Id;
            public int Additional;
            public List<Rect> Rects = new List<Rect>();
        }

        /// <summary>
        /// Wire form of one fight level: the scene it belongs to, its id and the stage number read
        /// from CurStageId.
        /// </summary>
        private sealed class FightLevelState
        {
            public string Scene;
            public string Id;
            public int Stage;
        }
        // the host answers a partner's level load once per sender and level every five seconds
        private static readonly Dictionary<string, float> levelAnsweredAt =
            new Dictionary<string, float>();
        /// <summary>
        /// Zero after Reset makes the first qualifying Tick poll and resend at once.
        /// </summary>
        private static float nextPoll;
        private static float nextResend;

        /// <summary>
        /// Only a client that has entered the world applies received state; elsewhere incoming
        /// messages are still parsed and then dropped.
        /// </summary>
        public static bool ClientFollowsHost
        {
            get { return CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld; }
        }

        /// <summary>
        /// Clears signatures, timers and the answer throttle, so a new session starts with a full
        /// send and no blocked level answers.
        /// </summary>
        public static void Reset()
        {
            lastWeather = null;
            lastTownQuality = int.MinValue;
            lastWorldValues = null;
            lastZones = null;
            lastFightLevels = null;
            fightLevelsDirty = false;
            levelAnsweredAt.Clear();
            nextPoll = 0f;
            nextResend = 0f;
        }

        /// <summary>
        /// Clearing the signatures, but not the timers, makes the next poll send every set to the
        /// newly ready client, because no fresh signature equals null or int.MinValue.
        /// </summary>
        public static void OnClientReady()
        {
            StoryBag.OnClientReady();
            lastWeather = null;
            lastTownQuality = int.MinValue;
            lastWorldValues = null;
            lastZones = null;
            lastFightLevels = null;
        }

        /// <summary>
        /// Host only, and only while a ready client exists and a game is running; client-side work
        /// happens in OnWorldState.
        /// </summary>
        public static void Tick()
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !CoopSession.IsInGame)
                return;

            // a changed fight level is reported at once, not at the next poll
            if (fightLevelsDirty)
                SendFightLevels();

            if (Time.unscaledTime < nextPoll)
                return;
            nextPoll = Time.unscaledTime + PollInterval;
            // On a resend poll every set is sent even when its signature is unchanged.
            bool resend = Time.unscaledTime >= nextResend;
            if (resend)
                nextResend = Time.unscaledTime + ResendInterval;

            var weather = MainGame.Instance.GameSave.weatherData;
            if (weather != null)
            {
                // A null component list is treated as empty.
                var components = (weather.enabledWeatherComponents ?? new List<string>()).ToList();
                // With state S and components a and b the signature is "S|a,b"; the same
                // components in another order count as a change.
                string sig = weather.stateName + "|" + string.Join(",", components);
                if (resend || sig != lastWeather)
                {
                    // Logging only on a real change keeps the ten-second resends out of the log.
                    if (sig != lastWeather)
                        CoopLog.Info("Weather on host: " + weather.stateName + " [" +
                            string.Join(", ", components) + "]");
                    lastWeather = sig;
                    Send(w =>
                    {
                        byte op = OpWeather;
                        w.WriteValueSafe(op);
                        CoopMessages.WriteString(ref w, weather.stateName);
                        w.WriteValueSafe(components.Count);
                        foreach (string c in components)
                            CoopMessages.WriteString(ref w, c);
                    });
                }
            }

            var town = MainGame.Instance.GameSave.townSystem;
            if (town != null)
            {
                // Quality is compared as an int, so no signature string is needed here.
                if (resend || town.Quality != lastTownQuality)
                {
                    lastTownQuality = town.Quality;
                    Send(w =>
                    {
                        byte op = OpTown;
                        w.WriteValueSafe(op);
                        int q = town.Quality;
                        w.WriteValueSafe(q);
                    });
                }
            }

            var world = MainGame.WorldData;
            // Without world data or its value store, world values and zones are skipped on this
            // poll.
            var gameRes = world != null ? WorldValuesField(world) : null;
            if (gameRes != null)
            {
                var pairs = new List<KeyValuePair<string, float>>();
                foreach (string key in gameRes.TypesList)
                {
                    // A key listed twice is sent once, with the first occurrence kept; empty keys
                    // are never sent.
                    if (string.IsNullOrEmpty(key) || pairs.Any(p => p.Key == key))
                        continue;
                    pairs.Add(new KeyValuePair<string, float>(key, gameRes.GetWithoutSystemsCheck(key, 0f)));
                }
                // The "R" format writes floats so they read back to the same value, so any change
                // to a value changes the signature; for example, keys a and b with 1 and 0.5 give
                // "a=1,b=0.5".
                string sig = string.Join(",", pairs.Select(p => p.Key + "=" + p.Value.ToString("R")));
                if (resend || sig != lastWorldValues)
                {
                    if (sig != lastWorldValues)
                        CoopLog.Debug("World values on host: " + sig);
                    lastWorldValues = sig;
                    Send(w =>
                    {
                        byte op = OpWorldValues;
                        w.WriteValueSafe(op);
                        w.WriteValueSafe(pairs.Count);
                        foreach (var p in pairs)
                        {
                            CoopMessages.WriteString(ref w, p.Key);
                            float v = p.Value;
                            w.WriteValueSafe(v);
                        }
                    });
                }
            }

            if (world != null)
            {
                var zones = HostZones(world);
                // Rectangles enter the signature rounded to three decimals, so a move under about
                // 0.0005 waits for the next resend to reach the client.
                string sig = string.Join(";", zones.Select(z =>
                    z.Scene + "/" + z.Id + "=" + z.Additional + ":" + string.Join(",",
                    z.Rects.Select(r => r.x.ToString("0.###") + " " + r.y.ToString("0.###") + " " +
                        r.width.ToString("0.###") + " " + r.height.ToString("0.###")))));
                if (resend || sig != lastZones)
                {
                    lastZones = sig;
                    Send(w =>
                    {
                        byte op = OpZones;
                        w.WriteValueSafe(op);
                        w.WriteValueSafe(zones.Count);
                        foreach (var z in zones)
                        {
                            CoopMessages.WriteString(ref w, z.Scene);
                            CoopMessages.WriteString(ref w, z.Id);
                            w.WriteValueSafe(z.Additional);
                            w.WriteValueSafe(z.Rects.Count);
                            foreach (var r in z.Rects)
                            {
                                float v = r.x; w.WriteValueSafe(v);
                                v = r.y; w.WriteValueSafe(v);
                                v = r.width; w.WriteValueSafe(v);
                                v = r.height; w.WriteValueSafe(v);
                            }
                        }
                    });
                }
            }
            // Fight levels share the same compare-or-resend rule, but through SendFightLevels so
            // the dirty path can reuse it.
            SendFightLevels(resend);
        }

        /// <summary>
        /// Collects, across all scenes, every zone with an id that has extra quality or a
        /// definition with custom quality areas. A null scene id becomes an empty string.
        /// </summary>
        private static List<ZoneState> HostZones(WorldData world)
        {
            var result = new List<ZoneState>();
            foreach (var scene in world.gameSceneDataList)
            {
                if (scene?.worldZones == null)
                    continue;
                foreach (var z in scene.worldZones)
                {
                    if (z == null || z.id == null)
                        continue;
                    // only zones with extra quality or custom quality areas are sent
                    if (z.AdditionalQuality == 0 && z.Definition?.hasCustomQualityZones != true)
                        continue;
                    var zone = new ZoneState
                    {
                        Scene = scene.id ?? "",
                        Id = z.id,
                        Additional = z.AdditionalQuality
                    };
                    // The rectangles are copied into the zone's own list, so the message carries
                    // the values from this poll.
                    zone.Rects.AddRange(z.CustomQualityZonesRectList);
                    result.Add(zone);
                }
            }
            return result;
        }

        // the host's story-bag total
        public static void SendStoryBag(int total)
        {
            // Sent straight away with no signature compare; the caller decides when a total is
            // worth sending.
            Send(w =>
            {
                byte op = OpStoryBag;
                w.WriteValueSafe(op);
                w.WriteValueSafe(total);
            });
        }

        private delegate void WriteBody(FastBufferWriter writer);

        /// <summary>
        /// The writer is created and disposed per message. ReliableSequenced delivery keeps
        /// messages in order, so an older state cannot overwrite a newer one on arrival.
        /// </summary>
        private static void Send(WriteBody body)
        {
            using (var w = CoopMessages.NewWriter())
            {
                body(w);
                CoopMessages.SendToReadyClients("GK2Coop.WorldState", w,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        // a fight level changed: it is sent with the next tick
        public static void NoteFightLevelsChanged()
        {
            // Has no effect on a client, whose fight-level changes reach the host only through
            // OnFightLevelAdded.
            if (CoopSession.Role == CoopRole.Host)
                fightLevelsDirty = true;
        }

        // every fight level's current stage, fanned out to the ready clients
        public static void SendFightLevels(bool resend = false)
        {
            // The flag is cleared before the checks, so a change noted while no client is ready is
            // not retried at every tick.
            fightLevelsDirty = false;
            var world = MainGame.WorldData;
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || world == null)
                return;
            var levels = new List<FightLevelState>();
            foreach (var scene in world.gameSceneDataList)
            {
                // A scene without a fight-level list contributes nothing.
                foreach (var l in (scene?.fightingLevels ?? new List<FightingLevelData>()))
                {
                    if (l == null || string.IsNullOrEmpty(l.id))
                        continue;
                    levels.Add(new FightLevelState { Scene = scene.id ?? "", Id = l.id, Stage = l.CurStageId });
                }
            }
            string sig = string.Join(";", levels.Select(l => l.Scene + "/" + l.Id + "=" + l.Stage));
            // Without a resend, an unchanged list is not sent, so a dirty flag with no real change
            // costs only the signature build.
            if (!resend && sig == lastFightLevels)
                return;
            if (sig != lastFightLevels)
                CoopLog.Debug("Fight levels on host: " + sig);
            lastFightLevels = sig;
            Send(w =>
            {
                byte op = OpFightLevels;
                w.WriteValueSafe(op);
                w.WriteValueSafe(levels.Count);
                foreach (var l in levels)
                {
                    CoopMessages.WriteString(ref w, l.Scene);
                    CoopMessages.WriteString(ref w, l.Id);
                    w.WriteValueSafe(l.Stage);
                }
            });
        }

        /// <summary>
        /// Reconciles every local scene's fight levels with the host's list: levels missing from
        /// that list are removed, then each listed level is added if absent and moved to the host's
        /// stage. WorldSync.ApplyingRemote is raised for the whole pass and its earlier value
        /// restored in finally, so a nested call keeps the outer setting.
        /// </summary>
        private static void ApplyFightLevels(List<FightLevelState> levels)
        {
            var world = MainGame.WorldData;
            if (world == null)
                return;
            bool was = WorldSync.ApplyingRemote;
            WorldSync.ApplyingRemote = true;
            try
            {
                foreach (var scene in world.gameSceneDataList)
                {
                    if (scene?.fightingLevels == null)
                        continue;
                    // Host entries whose scene id matches no local scene are ignored.
                    var wanted = levels.Where(l => l.Scene == scene.id).ToList();
                    // a level the host's list no longer carries is removed here too
                    foreach (var gone in scene.fightingLevels
                        .Where(l => l != null && !wanted.Any(w => w.Id == l.id)).ToList())
                        ApplyFightLevel(scene, gone.id, null);
                    foreach (var level in wanted)
                        ApplyFightLevel(scene, level.Id, level.Stage);
                }
            }
            finally
            {
                WorldSync.ApplyingRemote = was;
            }
        }

        /// <summary>
        /// A null stage means remove the level. Otherwise the level is added if missing, looked up
        /// again, and given the host's stage only when it differs. Each level catches its own
        /// errors, so one failure does not stop the rest of the pass.
        /// </summary>
        private static void ApplyFightLevel(GameSceneData scene, string id, int? stage)
        {
            try
            {
                if (stage == null)
                {
                    CoopLog.Info("Fight level '" + id + "' is gone from '" + scene.id +
                        "' in the host's game: removing it here.");
                    scene.RemoveFightingLevelData(id);
                    return;
                }
                var data = scene.fightingLevels.Find(l => l != null && l.id == id);
                if (data == null)
                {
                    CoopLog.Info("Fight level '" + id + "' is in '" + scene.id +
                        "' in the host's game: adding it here.");
                    scene.AddFightingLevelData(id);
                    data = scene.fightingLevels.Find(l => l != null && l.id == id);
                }
                if (data != null && data.CurStageId != stage.Value)
                {
                    CoopLog.Info(string.Format("Fight level '{0}': stage {1} -> {2} (host).",
                        id, data.CurStageId, stage.Value));
                    scene.ApplyStageForFightingLevel(id, stage.Value);
                }
            }
            catch (Exception ex)
            {
                CoopLog.Error("Applying the host's fight level '" + id + "' failed", ex);
            }
        }

        // applies a stage to the level, unless its data already stands at stage 3 or 4
        public static void EnsureFightStage(FightingLevel level, int stage)
        {
            // The level's data is looked up through its WorldId scene; if any step is missing, the
            // stage is applied without the stage 3 or 4 check.
            var data = MainGame.WorldData?.GetGameSceneDataById(level.WorldId)?.fightingLevels?
                .Find(l => l != null && l.id == level.id);
            if (data != null && (data.CurStageId == 3 || data.CurStageId == 4))
                return;
            bool was = WorldSync.ApplyingRemote;
            WorldSync.ApplyingRemote = true;
            // ApplyingRemote is raised around the call and restored afterwards, in the same way as
            // in ApplyFightLevels.
            try { level.ApplyStageId(stage); }
            finally { WorldSync.ApplyingRemote = was; }
        }

        // a client's fight level was added: the host is told, so it can answer with the level's content
        public static void OnFightLevelAdded(string id)
        {
            // On the host this marks the fight levels for sending on the next tick; on a client it
            // does nothing, and the request below is sent instead.
            NoteFightLevelsChanged();
            if (!ClientFollowsHost)
                return;
            using (var w = CoopMessages.NewWriter())
            {
                // A variable declared in a using statement is read-only and cannot be passed by
                // ref, so the writer is copied into a local first.
                var writer = w;
                byte op = OpFightLevelLoaded;
                writer.WriteValueSafe(op);
                CoopMessages.WriteString(ref writer, id);
                CoopMessages.SendToHost("GK2Coop.WorldState", writer,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        // a client loaded a fight level: answer with the level's content objects
        private static void OnPartnerLoadedLevel(ulong sender, string id)
        {
            var level = MainGame.GetFightingLevel(id);
            // The request is ignored if the host has no such level or the sender is not a ready
            // client.
            if (level == null || !CoopSession.ReadyClients.Contains(sender))
                return;
            // at most one answer per sender and level every five seconds
            string key = sender + "/" + id;
            float at;
            if (levelAnsweredAt.TryGetValue(key, out at) && Time.unscaledTime - at < 5f)
                return;
            levelAnsweredAt[key] = Time.unscaledTime;
            WorldSync.SendContentObjects(sender, level.WgoUniqueIds);
        }

        // === client side ===

        public static void OnWorldState(ulong sender, FastBufferReader reader)
        {
            // The first byte selects the body. Each case reads its whole body before deciding
            // whether to apply it.
            reader.ReadValueSafe(out byte op);
            switch (op)
            {
                case OpWeather:
                {
                    string state = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int n);
                    var comps = new List<string>();
                    for (int i = 0; i < n; i++)
                        comps.Add(CoopMessages.ReadString(ref reader));
                    if (ClientFollowsHost)
                        ApplyWeather(state, comps);
                    break;
                }
                // The count read is capped at 4096 entries; when a key repeats, the later value
                // wins.
                case OpWorldValues:
                {
                    reader.ReadValueSafe(out int n);
                    var pairs = new Dictionary<string, float>();
                    for (int i = 0; i < n && i < 4096; i++)
                    {
                        string key = CoopMessages.ReadString(ref reader);
                        reader.ReadValueSafe(out float v);
                        if (!string.IsNullOrEmpty(key))
                            pairs[key] = v;
                    }
                    if (ClientFollowsHost)
                        ApplyWorldValues(pairs);
                    break;
                }
                case OpZones:
                {
                    reader.ReadValueSafe(out int n);
                    var zones = new List<ZoneState>();
                    // Zones are capped at 1024 and rectangles per zone at 4096, bounding the loops
                    // for any count received.
                    for (int i = 0; i < n && i < 1024; i++)
                    {
                        var z = new ZoneState
                        {
                            Scene = CoopMessages.ReadString(ref reader),
                            Id = CoopMessages.ReadString(ref reader)
                        };
                        // Reads straight into the new zone's fields, in the order the host wrote
                        // them: extra quality, then rectangle count.
                        reader.ReadValueSafe(out z.Additional);
                        reader.ReadValueSafe(out int m);
                        for (int j = 0; j < m && j < 4096; j++)
                        {
                            reader.ReadValueSafe(out float x);
                            reader.ReadValueSafe(out float y);
                            reader.ReadValueSafe(out float w);
                            reader.ReadValueSafe(out float h);
                            z.Rects.Add(new Rect(x, y, w, h));
                        }
                        zones.Add(z);
                    }
                    if (ClientFollowsHost)
                        ApplyZones(zones);
                    break;
                }
                case OpFightLevels:
                {
                    reader.ReadValueSafe(out int n);
                    var levels = new List<FightLevelState>();
                    for (int i = 0; i < n && i < 4096; i++)
                    {
                        var l = new FightLevelState
                        {
                            Scene = CoopMessages.ReadString(ref reader),
                            Id = CoopMessages.ReadString(ref reader)
                        };
                        reader.ReadValueSafe(out l.Stage);
                        levels.Add(l);
                    }
                    if (ClientFollowsHost)
                        ApplyFightLevels(levels);
                    break;
                }
                // This opcode travels from client to host, so only the host acts on it.
                case OpFightLevelLoaded:
                {
                    string id = CoopMessages.ReadString(ref reader);
                    if (CoopSession.Role == CoopRole.Host)
                        OnPartnerLoadedLevel(sender, id);
                    break;
                }
                // The story-bag total goes to StoryBag without the ClientFollowsHost check; the
                // story-bag code decides what to do with it.
                case OpStoryBag:
                {
                    reader.ReadValueSafe(out int total);
                    StoryBag.OnHostTotal(total);
                    break;
                }
                case OpTown:
                {
                    reader.ReadValueSafe(out int quality);
                    var town = MainGame.Instance?.GameSave?.townSystem;
                    // Quality is written only when it differs, so resends of the same value leave
                    // it alone and stay out of the log.
                    if (ClientFollowsHost && town != null && town.Quality != quality)
                    {
                        CoopLog.Info(string.Format("Town quality {0} -> {1} (host).",
                            town.Quality, quality));
                        town.Quality = quality;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Each coordinate may differ by under 0.001, so 1.0004 and 1.0 match and 1.002 and 1.0 do
        /// not; this absorbs float noise from the round trip.
        /// </summary>
        private static bool SameRect(Rect a, Rect b)
        {
            return Mathf.Abs(a.x - b.x) < 0.001f && Mathf.Abs(a.y - b.y) < 0.001f
                && Mathf.Abs(a.width - b.width) < 0.001f && Mathf.Abs(a.height - b.height) < 0.001f;
        }

        /// <summary>
        /// Each host zone is found by scene and id, or by id across the world if its scene is
        /// unknown. Its extra quality is matched to the host's, and its rectangles are matched only
        /// when its definition has custom quality areas. Zones that exist here but not in the
        /// host's list have their extra quality reset to 0, matching HostZones, which leaves out
        /// zones with none. Their rectangles are not touched.
        /// </summary>
        private static void ApplyZones(List<ZoneState> zones)
        {
            var world = MainGame.WorldData;
            if (world == null)
                return;
            var keep = new HashSet<WorldZoneData>();
            foreach (var z in zones)
            {
                var zone = world.GetGameSceneDataById(z.Scene)?.GetWorldZoneDataById(z.Id)
                    ?? world.GetWorldZoneDataById(z.Id);
                if (zone == null)
                    continue;
                keep.Add(zone);
                try
                {
                    if (zone.AdditionalQuality != z.Additional)
                    {
                        CoopLog.Info(string.Format("Zone '{0}': extra quality {1} -> {2} (host).",
                            zone.id, zone.AdditionalQuality, z.Additional));
                        zone.AdditionalQuality = z.Additional;
                    }
                    if (zone.Definition?.hasCustomQualityZones == true)
                    {
                        // The list is copied because RemoveCustomQualityRect changes the zone's
                        // list while it is being walked.
                        foreach (var rect in zone.CustomQualityZonesRectList.ToList())
                        {
                            if (!z.Rects.Any(r => SameRect(r, rect)))
                            {
                                zone.RemoveCustomQualityRect(rect);
                                CoopLog.Info(string.Format("Zone '{0}': quality area {1} gone (host).",
                                    zone.id, rect));
                            }
                        }
                        // Adding after removing leaves the local areas equal to the host's set
                        // within the SameRect tolerance.
                        foreach (var rect in z.Rects)
                        {
                            if (!zone.CustomQualityZonesRectList.Any(r => SameRect(r, rect)))
                            {
                                zone.AddCustomQualityRect(rect);
                                CoopLog.Info(string.Format("Zone '{0}': quality area {1} added (host).",
                                    zone.id, rect));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoopLog.Error("Applying the host's zone '" + zone.id + "' failed", ex);
                }
            }
            foreach (var scene in world.gameSceneDataList)
            {
                foreach (var zone in scene?.worldZones ?? new List<WorldZoneData>())
                {
                    if (zone == null || keep.Contains(zone) || zone.AdditionalQuality == 0)
                        continue;
                    CoopLog.Info(string.Format("Zone '{0}': extra quality {1} -> 0 (host).",
                        zone.id, zone.AdditionalQuality));
                    zone.AdditionalQuality = 0;
                }
            }
        }

        /// <summary>
        /// Any key present here but absent from the host's data is first added as 0 to the
        /// passed-in dictionary. Every pair is then written where it differs beyond
        /// Mathf.Approximately, and all changes are logged as one line.
        /// </summary>
        private static void ApplyWorldValues(Dictionary<string, float> pairs)
        {
            var world = MainGame.WorldData;
            var gameRes = world != null ? WorldValuesField(world) : null;
            if (gameRes == null)
                return;
            // A resource the host no longer has resets to 0 here as well.
            var changes = new List<string>();
            // The key list is copied before the loop.
            foreach (string key in gameRes.TypesList.ToList())
            {
                if (!string.IsNullOrEmpty(key) && !pairs.ContainsKey(key))
                    pairs[key] = 0f;
            }
            foreach (var p in pairs)
            {
                float current = gameRes.GetWithoutSystemsCheck(p.Key, 0f);
                if (!Mathf.Approximately(current, p.Value))
                {
                    gameRes.SetWithoutSystemsCheck(p.Key, p.Value);
                    changes.Add(string.Format("{0} {1:0.##} -> {2:0.##}", p.Key, current, p.Value));
                }
            }
            if (changes.Count > 0)
                CoopLog.Info("World values from the host: " + string.Join(", ", changes) + ".");
        }

        // Toggle each weather component that differs from the host's set, then
        // switch the weather state if it differs.
        private static void ApplyWeather(string state, List<string> components)
        {
            // Nothing happens without the weather system or saved weather data. The components are
            // toggled first, then the state is switched; an empty state name changes the
            // components only.
            var ws = WeatherSystem.Instance;
            var save = MainGame.Instance?.GameSave?.weatherData;
            if (ws == null || save == null)
                return;
            try
            {
                var mine = (save.enabledWeatherComponents ?? new List<string>()).ToList();
                foreach (var c in components.Where(c => !mine.Contains(c)))
                    ws.SetWeatherComponent(c, true);
                foreach (var c in mine.Where(c => !components.Contains(c)))
                    ws.SetWeatherComponent(c, false);

                if (!string.IsNullOrEmpty(state) && save.stateName != state)
                {
                    CoopLog.Info("Weather " + save.stateName + " -> " + state + " (host).");
                    ws.SetWeatherState(state, false);
                }
            }
            catch (Exception ex)
            {
                CoopLog.Error("Applying the host's weather '" + state + "' failed", ex);
            }
        }
    }
}
