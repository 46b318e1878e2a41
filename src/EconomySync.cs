using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Shared pool of the economy. The host sends its shared values to the clients; a client sends each change
    /// of a key named in SharedCurrencies to the host as a signed number, which the host applies as a change,
    /// never as a replacement. Personal values and potion charges are never shared.
    /// </summary>
    internal static class EconomySync
    {
        private const byte OpValues = 1;     // Host -> Client: current shared values
        private const byte OpDeltas = 2;     // Client -> Host: signed changes since the last poll

        private const float PollInterval = 0.25f;
        private const float ResyncInterval = 8f;

        // The last value seen or reported for every shared key: the difference to it is what changed here
        // and has not been reported yet.
        private static readonly Dictionary<string, float> lastKnown = new Dictionary<string, float>();
        // Until when a key counts as changed on this side.
        private static readonly Dictionary<string, float> ownChangeUntil = new Dictionary<string, float>();
        private static float nextPoll;
        private static float nextResync;

        // A change of tech points refreshes an open tech tree at most once every TechPageInterval.
        private static bool techPageDirty;
        private static float nextTechPage;
        private const float TechPageInterval = 0.2f;

        /// <summary>How many signed deltas this side has sent to the host.</summary>
        public static int DeltasSent;
        /// <summary>How many signed deltas this side has applied from a client.</summary>
        public static int DeltasApplied;

        /// <summary>How many orbs of each key are still flying toward the local account.</summary>
        private static readonly Dictionary<string, int> inFlight = new Dictionary<string, int>();
        /// <summary>When a key's current flight last moved. After eight seconds of a flight with nothing
        /// arriving, the orbs still to fly are counted directly and the flight closes.</summary>
        private static readonly Dictionary<string, float> flightActivity = new Dictionary<string, float>();
        /// <summary>How many times each key's flight has been closed, so an orb still in the air when that happens is
        /// counted on its own rather than into the next flight.</summary>
        private static readonly Dictionary<string, int> flightGeneration = new Dictionary<string, int>();
        /// <summary>The host's last figure for each orb-carrying key.</summary>
        private static readonly Dictionary<string, float> hostValues = new Dictionary<string, float>();
        private static readonly HashSet<string> OrbKeys = new HashSet<string> { "tech_red", "tech_green", "tech_blue", "happiness" };

        private const int MaxOrbs = 30;
        private static float orbsFrom = float.MaxValue;

        private static IEnumerable<string> Patterns(string list)
        {
            return (list ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim());
        }

        private static bool Matches(string type, string list)
        {
            foreach (string p in Patterns(list))
            {
                // A leading star matches the end of the name and a trailing star its start, both
                // ignoring case; a lone star matches every name.
                if (p.StartsWith("*") && type.EndsWith(p.Substring(1), StringComparison.OrdinalIgnoreCase)) return true;
                if (p.EndsWith("*") && type.StartsWith(p.Substring(0, p.Length - 1), StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(p, type, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool IsPersonal(string type)
        {
            // Names starting with "gk2coop_" and the potion charges are always personal, whatever
            // the settings list.
            return type != null &&
                   (type.StartsWith("gk2coop_", StringComparison.Ordinal) ||
                    PotionValues.Contains(type) ||
                    Matches(type, Plugin.PersonalResources.Value));
        }

        public static bool IsCurrency(string type)
        {
            // Personal wins: a name listed both as personal and as shared is never treated as a
            // currency.
            return type != null && !IsPersonal(type) && Matches(type, Plugin.SharedCurrencies.Value);
        }

        private static readonly AccessTools.FieldRef<PlayerData, GameRes> ResField =
            AccessTools.FieldRefAccess<PlayerData, GameRes>("res");

        // Potion charges stay personal and start empty on a partner's account.
        private static readonly string[] PotionValues = { "buff_damage", "buff_berserk", "buff_beer" };

        public static void Reset()
        {
            lastKnown.Clear();
            inFlight.Clear();
            flightActivity.Clear();
            flightGeneration.Clear();
            hostValues.Clear();
            orbsFrom = float.MaxValue;
            nextPoll = 0;
            nextResync = 0;
            techPageDirty = false;
            nextTechPage = 0;
            DeltasSent = 0;
            DeltasApplied = 0;
        }

        public static void SendSoon()
        {
            nextPoll = 0;
        }

        /// <summary>
        /// Marks an open tech tree for a refresh when a tech point value changed.
        /// </summary>
        private static void NoteTechValue(string key)
        {
            if (key == "tech_red" || key == "tech_green" || key == "tech_blue") techPageDirty = true;
        }

        private static GameRes LocalRes()
        {
            PlayerData data = MainGame.PlayerController?.PlayerData;
            return data == null ? null : ResField(data);
        }

        private static Dictionary<string, float> SharedValues(GameRes res)
        {
            var values = new Dictionary<string, float>();
            foreach (string t in res.TypesList.ToList())
            {
                // Duplicate names in TypesList are read once; personal values and empty names are
                // never shared.
                if (string.IsNullOrEmpty(t) || IsPersonal(t) || values.ContainsKey(t)) continue;
                values[t] = res.GetWithoutSystemsCheck(t, 0f);
            }
            return values;
        }

        /// <summary>
        /// The resources of a partner: a copy of the host's, with the partner's own personal values and
        /// empty potion charges.
        /// </summary>
        public static GameRes BuildPartnerRes(GameRes hostRes, GameRes personal)
        {
            // Without a host account the partner starts from an empty one, with only its personal
            // values set.
            GameRes res = hostRes != null ? hostRes.Clone() : new GameRes();
            if (personal != null)
                foreach (string t in personal.TypesList.ToList())
                    if (IsPersonal(t)) res.SetWithoutSystemsCheck(t, personal.GetWithoutSystemsCheck(t, 0f));

            // Potions start empty on a partner's account.
            foreach (string t in PotionValues) res.SetWithoutSystemsCheck(t, 0f);
            return res;
        }

        private static int InFlight(string key)
        {
            return inFlight.TryGetValue(key, out int n) ? n : 0;
        }

        /// <summary>Where the orbs start: the partner's position while they are visible, in the same scene and
        /// within 30 m; otherwise the local player's own position.</summary>
        private static Vector3 OrbSource(RemotePlayer who)
        {
            PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
            Vector3 own = body != null ? body.transform.position : Vector3.zero;
            // The partner's position is used only when within 30 m in the same scene, compared as
            // squared distances.
            if (who != null && who.Visible && who.Body != null && who.Scene == MainGame.PlayerData?.currentGameSceneId &&
                (who.Position - own).sqrMagnitude < 30f * 30f) return who.Position;
            return own;
        }

        /// <summary>Sends up to <paramref name="count"/> orbs of this resource (at most MaxOrbs) toward the local
        /// player. Returns how many actually flew.</summary>
        private static int LaunchOrbs(string key, int count, Vector3 from)
        {
            if (count <= 0 || !OrbKeys.Contains(key) || LazyUI.Get<HUD>() == null) return 0;
            int flown = Math.Min(count, MaxOrbs);
            // Each orb captures the generation at launch, which OrbLanded compares against the
            // current one.
            flightGeneration.TryGetValue(key, out int gen);
            int sent = 0;
            for (int i = 0; i < flown; i++)
            {
                Vector3 spot = from + new Vector3(
                    UnityEngine.Random.Range(-0.4f, 0.4f),
                    UnityEngine.Random.Range(0.6f, 1.2f),
                    UnityEngine.Random.Range(-0.4f, 0.4f));
                try
                {
                    // The orb is counted only once Drop returns; if it throws, the loop stops and
                    // the orbs that did not fly are left to the caller.
                    FlyingTechPoint.Drop(spot, key, () => OrbLanded(key, gen), -1);
                    sent++;
                }
                catch (Exception e)
                {
                    CoopLog.Debug($"An orb for {key} failed to fly: {e.Message}");
                    break;
                }
            }
            if (sent > 0)
            {
                // Added to whatever is already in flight, since a new snapshot can launch more
                // while earlier orbs still fly.
                inFlight[key] = InFlight(key) + sent;
                flightActivity[key] = Time.unscaledTime;
            }
            return sent;
        }

        private static void OrbLanded(string key, int generation)
        {
            flightGeneration.TryGetValue(key, out int current);
            // A different generation means TickOrbs already added this orb when it closed the
            // flight, so the landing's own increase is taken back.
            if (generation != current)
            {
                // Its flight was closed while it was still in the air and already counted.
                GK2GameResSystem.GetSystem(key)?.Add(-1f, true);
                LazyUI.Get<HUD>()?.UpdateTechPointsInstant();
                NoteTechValue(key);
                return;
            }
            // Never below zero, because a landing can arrive after the count was reset.
            inFlight[key] = Math.Max(0, InFlight(key) - 1);
            flightActivity[key] = Time.unscaledTime;
            NoteTechValue(key);
            if (CoopSession.Role == CoopRole.Client)
            {
                // The landed orb is part of the host's figure, not a change of ours; once the flight is
                // empty the account is settled against the host's figure.
                lastKnown[key] = (lastKnown.TryGetValue(key, out float v) ? v : 0f) + 1f;
                // Settling only when the flight is empty keeps the value from jumping to the
                // host's figure while orbs are still visible in the air.
                if (InFlight(key) == 0) SettleOnHost(key);
            }
        }

        /// <summary>Sets a client's value of a key to the host's last figure plus this side's unreported
        /// change, unless the key was changed here a moment ago.</summary>
        private static void SettleOnHost(string key)
        {
            PlayerData data = MainGame.PlayerController?.PlayerData;
            if (data == null || !hostValues.TryGetValue(key, out float hostValue)) return;
            // A key changed here within the last two seconds is left alone, so a fresh local
            // change is not overwritten before its delta reaches the host.
            if (ownChangeUntil.TryGetValue(key, out float until) && Time.unscaledTime < until) return;
            GameRes res = ResField(data);
            float expected = hostValue + Unsent(key, res);
            if (!Mathf.Approximately(res.GetWithoutSystemsCheck(key, 0f), expected))
            {
                try { data.SetRes(key, expected); } catch { res.SetWithoutSystemsCheck(key, expected); }
                LazyUI.Get<HUD>()?.UpdateTechPointsInstant();
            }
            // After settling, the account agrees with the host, so that figure becomes the base
            // for further changes.
            lastKnown[key] = hostValue;
        }

        /// <summary>What has changed here in a shared currency and not been reported to the peer yet.</summary>
        private static float Unsent(string key, GameRes res)
        {
            // Only shared currencies have unsent changes; other shared values always follow the
            // host and yield zero.
            return IsCurrency(key) && lastKnown.TryGetValue(key, out float l)
                ? res.GetWithoutSystemsCheck(key, 0f) - l
                : 0f;
        }

        /// <summary>Once a key's flight has had nothing arrive for eight seconds, the orbs still to fly are added
        /// directly and the flight closed; the generation keeps an orb still in the air from being counted into
        /// the next flight.</summary>
        private static void TickOrbs()
        {
            if (inFlight.Count == 0) return;
            foreach (string key in inFlight.Keys.ToList())
            {
                int n = InFlight(key);
                if (n <= 0 || !flightActivity.TryGetValue(key, out float last)) continue;
                // Eight seconds with nothing arriving counts as a stalled flight.
                if (Time.unscaledTime - last < 8f) continue;

                flightGeneration.TryGetValue(key, out int gen);
                // Raising the generation first makes any orb still in the air take the take-back
                // path in OrbLanded instead of counting twice.
                flightGeneration[key] = gen + 1;
                inFlight[key] = 0;
                try
                {
                    GK2GameResSystem.GetSystem(key)?.Add(n, true);
                    LazyUI.Get<HUD>()?.UpdateTechPointsInstant();
                }
                catch (Exception e)
                {
                    CoopLog.Debug($"Adding {n} {key} straight away failed: {e.Message}");
                }
                CoopLog.Debug($"{n} {key} orb(s) never landed: added straight away.");
                NoteTechValue(key);
                if (CoopSession.Role == CoopRole.Client)
                {
                    // The directly added orbs are part of the host's figure, so they go into last
                    // known and are not sent as a delta.
                    lastKnown[key] = (lastKnown.TryGetValue(key, out float v) ? v : 0f) + n;
                    SettleOnHost(key);
                }
            }
        }

        /// <summary>Handles a host value of an orb-carrying key on a client: an increase that is not this side's
        /// own change flies in as orbs; while orbs are in the air the value is held below the host's figure by
        /// their number. Returns true when the value was handled here.</summary>
        private static bool ClientOrbs(string key, float value, PlayerData data, GameRes res, out bool changed)
        {
            changed = false;
            if (!OrbKeys.Contains(key)) return false;

            hostValues[key] = value;
            float unsent = Unsent(key, res);
            // The local value minus what changed here and is unsent is where the host's figure
            // stood before this snapshot; it is the base for counting new orbs.
            float at = res.GetWithoutSystemsCheck(key, 0f) - unsent;
            int n = InFlight(key);
            // How much the host's figure has risen beyond what is already here or still flying.
            // Example: host 15, at 10, 3 in flight gives 2 new orbs.
            float target = value - (at + n);
            bool own = ownChangeUntil.TryGetValue(key, out float until) && Time.unscaledTime < until;

            // The 0.5 threshold ignores float noise and decreases; an increase while this side
            // changed the key itself, or before orbsFrom, is set directly further down instead of
            // flying.
            if (target >= 0.5f && !own && Time.unscaledTime >= orbsFrom)
            {
                int count = Mathf.RoundToInt(target);
                int flown = LaunchOrbs(key, count, OrbSource(PlayerSync.Host));
                if (flown > 0)
                {
                    // Anything that did not fly is added at once; the rest is counted by the landings.
                    float rest = target - flown;
                    // Example: a target of 40 flies 30 orbs and sets the remaining 10 at once,
                    // keeping the unsent local change on top.
                    if (rest > 0.001f) SetValue(data, res, key, at + rest + unsent);
                    // Last known counts only what is already in the account; each landing adds one
                    // to it, so landed orbs are never reported back as a change of ours.
                    lastKnown[key] = at + Math.Max(0f, rest);
                    changed = true;
                    return true;
                }
            }

            if (n > 0)
            {
                // Orbs are still in the air: the value is the host's figure less the orbs not landed yet.
                float cleared = Math.Max(0f, value - n);
                if (!Mathf.Approximately(at, cleared))
                {
                    SetValue(data, res, key, cleared + unsent);
                    changed = true;
                }
                // Without this the difference between the held-down value and the host's figure
                // would be sent back as a change of ours on the next poll.
                lastKnown[key] = cleared;
                return true;
            }

            return false;
        }

        private static void SetValue(PlayerData data, GameRes res, string key, float value)
        {
            try { data.SetRes(key, value); }
            catch { res.SetWithoutSystemsCheck(key, value); }
        }

        /// <summary>Called once a frame. On each side, checks its own shared values a few times a second:
        /// changes are sent to the peer, and the host additionally resends its totals in case a packet was lost.</summary>
        public static void Tick()
        {
            TickOrbs();

            // At most one tech tree refresh per TechPageInterval, however many tech values changed
            // in between.
            if (techPageDirty && Time.unscaledTime >= nextTechPage)
            {
                techPageDirty = false;
                nextTechPage = Time.unscaledTime + TechPageInterval;
                KnowledgeSync.RefreshOpenTechTree();
            }

            bool host = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame;
            bool client = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
            if (!host && !client) return;
            // Polls run at most every PollInterval; SendSoon sets nextPoll to zero to force the
            // next frame to poll.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + PollInterval;

            GameRes res = LocalRes();
            if (res == null) return;
            Dictionary<string, float> current = SharedValues(res);

            if (host)
            {
                bool resync = Time.unscaledTime >= nextResync;
                if (resync) nextResync = Time.unscaledTime + ResyncInterval;

                var changed = current.Where(p =>
                    resync || !lastKnown.TryGetValue(p.Key, out float l) || !Mathf.Approximately(l, p.Value)).ToList();
                foreach (var p in current)
                {
                    if (lastKnown.TryGetValue(p.Key, out float l) && !Mathf.Approximately(l, p.Value)) NoteTechValue(p.Key);
                    lastKnown[p.Key] = p.Value;
                }

                if (changed.Count > 0)
                {
                    SendValues(changed, default);
                    if (!resync) CoopLog.Debug("Shared values changed on host: " + Format(changed));
                }
                return;
            }

            var deltas = new List<KeyValuePair<string, float>>();
            foreach (var p in current)
            {
                // A key with no last known value is only recorded, never sent, so the first poll
                // does not report the whole account as a change.
                if (lastKnown.TryGetValue(p.Key, out float last) && !Mathf.Approximately(last, p.Value) && IsCurrency(p.Key))
                {
                    // Sent as a signed difference rather than a total, so the host can combine it
                    // with its own changes.
                    deltas.Add(new KeyValuePair<string, float>(p.Key, p.Value - last));
                    NoteTechValue(p.Key);
                }
                lastKnown[p.Key] = p.Value;
            }

            // A key changed here counts as our own change for two seconds, so an incoming snapshot does not
            // turn it into orbs.
            foreach (var d in deltas) ownChangeUntil[d.Key] = Time.unscaledTime + 2f;

            if (deltas.Count > 0)
            {
                using (FastBufferWriter buffer = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = buffer;
                    writer.WriteValueSafe(OpDeltas);
                    WritePairs(ref writer, deltas);
                    CoopMessages.SendToHost("GK2Coop.Economy", writer, NetworkDelivery.ReliableSequenced);
                }
                DeltasSent += deltas.Count;
                CoopLog.Info("Sent our currency changes to the host: " + Format(deltas));
            }
        }

        /// <summary>Records what is in our account now as last known, so the next polls treat the applied
        /// numbers as agreed instead of sending them back as new changes of ours.</summary>
        public static void AbsorbLocalChanges()
        {
            GameRes res = LocalRes();
            if (res == null) return;
            foreach (var p in SharedValues(res)) lastKnown[p.Key] = p.Value;
        }

        /// <summary>Sends a newly ready client all current shared values, without waiting for a change.</summary>
        public static void OnClientReady(ulong clientId)
        {
            GameRes res = LocalRes();
            if (res == null) return;
            SendValues(SharedValues(res).ToList(), clientId);
        }

        private static void SendValues(List<KeyValuePair<string, float>> values, ulong? onlyTo)
        {
            // Values go out in chunks of 80 pairs per message.
            const int perMessage = 80;
            for (int i = 0; i < values.Count; i += perMessage)
            {
                var chunk = values.Skip(i).Take(perMessage).ToList();
                using (FastBufferWriter buffer = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = buffer;
                    writer.WriteValueSafe(OpValues);
                    WritePairs(ref writer, chunk);
                    if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Economy", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                    else CoopMessages.SendToReadyClients("GK2Coop.Economy", writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        public static void OnEconomy(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            var pairs = ReadPairs(ref reader);
            PlayerData data = MainGame.PlayerController?.PlayerData;
            if (data == null) return;

            if (op == OpDeltas && CoopSession.Role == CoopRole.Host)
            {
                string name = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
                foreach (var p in pairs.Where(p => IsCurrency(p.Key)))
                {
                    // A delta the guard limits to zero is skipped, and not counted as applied.
                    var capped = new KeyValuePair<string, float>(p.Key, HostGuard.LimitCurrency(sender, p.Key, p.Value));
                    if (capped.Value == 0f) continue;

                    GameRes res = ResField(data);
                    float before = res.GetWithoutSystemsCheck(capped.Key, 0f);
                    try { data.AddRes(capped.Key, capped.Value); }
                    catch (Exception e)
                    {
                        CoopLog.Debug($"AddRes({capped.Key}) threw ({e.Message}); adding without the game's resource system.");
                        // The fallback adds to the value read before the call, so the change is
                        // applied once even if AddRes threw partway.
                        res.SetWithoutSystemsCheck(capped.Key, before + capped.Value);
                    }
                    DeltasApplied++;
                    NoteTechValue(capped.Key);
                }
                CoopLog.Info($"{name} changed shared currencies: {Format(pairs)}");
                return;
            }

            if (op == OpValues && CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                // Increases in the first three seconds after the first snapshot go straight into the account
                // instead of flying in as orbs.
                if (orbsFrom == float.MaxValue) orbsFrom = Time.unscaledTime + 3f;
                GameRes res = ResField(data);
                var landable = new List<KeyValuePair<string, float>>();
                foreach (var p in pairs)
                {
                    if (IsPersonal(p.Key)) continue;
                    // An orb key the client handled is shown as changed only when its value moved;
                    // keys it did not handle go on to the plain replacement below.
                    if (ClientOrbs(p.Key, p.Value, data, res, out bool changed)) { if (changed) landable.Add(p); continue; }

                    float unsent = Unsent(p.Key, res);
                    // The host's figure becomes the base, so the unsent local change stays pending
                    // and is still sent on the next poll.
                    lastKnown[p.Key] = p.Value;
                    float current = res.GetWithoutSystemsCheck(p.Key, 0f);
                    // The local unsent change is kept on top of the host's figure rather than lost
                    // to the replacement.
                    float target = p.Value + unsent;
                    if (Mathf.Approximately(current, target)) continue;

                    try { data.SetRes(p.Key, target); }
                    catch (Exception e)
                    {
                        CoopLog.Debug($"SetRes({p.Key}) threw ({e.Message}); setting without the game's resource system.");
                        res.SetWithoutSystemsCheck(p.Key, target);
                    }
                    landable.Add(p);
                }
                if (landable.Count > 0)
                {
                    foreach (var p in landable) NoteTechValue(p.Key);
                    CoopLog.Debug("Shared values from host: " + Format(landable));
                }
            }
        }

        private static void WritePairs(ref FastBufferWriter writer, List<KeyValuePair<string, float>> pairs)
        {
            writer.WriteValueSafe(pairs.Count);
            foreach (var p in pairs)
            {
                CoopMessages.WriteString(ref writer, p.Key);
                writer.WriteValueSafe(p.Value);
            }
        }

        private static List<KeyValuePair<string, float>> ReadPairs(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            // The capacity is clamped so a large or negative count cannot reserve a huge list; a
            // negative count reads no pairs.
            var pairs = new List<KeyValuePair<string, float>>(Mathf.Clamp(count, 0, 256));
            for (int i = 0; i < count; i++)
            {
                string key = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out float value);
                pairs.Add(new KeyValuePair<string, float>(key, value));
            }
            return pairs;
        }

        private static string Format(IEnumerable<KeyValuePair<string, float>> pairs)
        {
            return string.Join(", ", pairs.Take(12).Select(p => $"{p.Key}={p.Value:0.##}"));
        }

        public static string Describe()
        {
            GameRes res = LocalRes();
            string money = res != null ? res.GetWithoutSystemsCheck("money", 0f).ToString("0") : "?";
            return $"money={money} tracked={lastKnown.Count} deltasSent={DeltasSent} deltasApplied={DeltasApplied}";
        }
    }
}
