using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Sleeping: whoever reaches bed first asks the host for a shared sleep, everyone sleeps, and the night isn't over until
    /// everyone has had enough.
    /// </summary>
    internal static class SleepSync
    {
        private const byte OpRequest = 1, OpStatus = 2, OpStart = 3, OpRelease = 4, OpEnergy = 5, OpNotice = 6;
        private const float ReportInterval = 0.25f;
        private const float RequestCooldown = 20f;   // enough to notice a refusal before asking again
        private const float GetUpAfter = 1.2f;       // bed to ourselves: a moment to sleep-walk out
        private const float SleepStartTimeout = 3f;  // an owner whose sleep still hasn't begun is finished by hand
        private const float AwakeGrace = 10f;        // after this long awake (slow loaders catch up), the host stops waiting
        private const float WakeTimeout = 5f;        // a player still mid-wake is finished by hand
        private const float HostWakeDelay = 1f;

        private class StoredSleep
        {
            public Action OnEnded;
            public Action OnDidNotStart;
            public bool WithoutSaving;
            public SleepAnimType AnimType;
            public float Duration;
        }
        private class Sleeper { public string Name; public float Energy; public float Max = 1f; public bool Asleep = true; public float AwakeSince = -1f; }

        private delegate void WriteBody(FastBufferWriter writer);

        private static readonly AccessTools.FieldRef<EnergySystem, float> RemainingSleepTime =
            AccessTools.FieldRefAccess<EnergySystem, float>("remainingSleepTime");
        private static readonly AccessTools.FieldRef<EnergySystem, float> PrevFrameTime =
            AccessTools.FieldRefAccess<EnergySystem, float>("prevFrameTime");
        private static readonly MethodInfo IsSleepingSetter =
            AccessTools.PropertySetter(typeof(EnergySystem), nameof(EnergySystem.IsSleeping));
        private static readonly MethodInfo InTransitionSetter =
            AccessTools.PropertySetter(typeof(EnergySystem), nameof(EnergySystem.IsInTransitionBetweenSleep));
        private static readonly AccessTools.FieldRef<UIBasicFade, bool> FadeLocked =
            AccessTools.FieldRefAccess<UIBasicFade, bool>("locked");

        private static StoredSleep stored;
        private static bool starting;      // we are the one whose sleep is starting
        public static bool ScriptedSleep;    // set while the story runs a sleep of its own (FORCE)
        private static bool holdAsleep;    // host: the shared night isn't over yet; elsewhere: keep waking-up energy at bay
        private static bool inSharedSleep; // this player is in a shared sleep right now
        private static readonly HashSet<ulong> notHoldingLogged = new HashSet<ulong>();
        private static float nextReport;
        private static readonly Dictionary<ulong, Sleeper> sleepers = new Dictionary<ulong, Sleeper>();
        private static float sharedSince;
        private static bool recovered;
        private static float wakeStuckSince = -1f;
        private static float lastRequestAt = -100f;
        private static readonly Dictionary<ulong, float> askedAt = new Dictionary<ulong, float>();
        private static float hostHoldUntil;
        // The bed we asked the host about: it becomes our shared sleep if one starts, otherwise we get up again.
        private static StoredSleep requestBed;
        private static float getUpAt;

        public static bool InSharedSleep => inSharedSleep;
        public static bool HoldAsleep => holdAsleep;

        private static bool Active => CoopSession.KeepWorldRunning;

        public static void Reset()
        {
            holdAsleep = false;
            stored = null;
            starting = false;
            inSharedSleep = false;
            requestBed = null;
            askedAt.Clear();
            sleepers.Clear();
            notHoldingLogged.Clear();
            recovered = false;
            wakeStuckSince = -1f;
            hostHoldUntil = 0f;
            SleepBars.Clear();
        }

        // --- Starting ---

        public static bool BeforeStartSleeping(EnergySystem system, Action onEnded, Action onDidNotStart,
            bool withoutSaving, bool withMaxEnergy, SleepAnimType animType, float duration)
        {
            // Only the local player's energy system is intercepted, and only while a session keeps
            // the world running; any other sleep, or the one BeginSleep is starting, runs as the
            // game intends.
            if (starting || !Active || system != MainGame.PlayerController?.PlayerData?.energySystem)
                return true;

            var bed = new StoredSleep { OnEnded = onEnded, OnDidNotStart = onDidNotStart, WithoutSaving = withoutSaving, AnimType = animType, Duration = duration };

            if (CoopSession.Role == CoopRole.Host)
            {
                // The bed already ran its fade; the shared sleep starts right away.
                stored = bed;
                CoopLog.Info(ScriptedSleep
                    ? $"A scripted sleep ({animType}, {duration:0.0} s): everyone sleeps now."
                    : "In bed: everyone sleeps now.");
                SendToAll(w => { w.WriteValueSafe(OpStart); w.WriteValueSafe((int)animType); w.WriteValueSafe(duration); });
                BeginSleep();
                // Returning false skips the game's own StartSleeping; BeginSleep has already
                // started the sleep in its place.
                return false;
            }

            // The story put this client to bed (FORCE instructions around a cutscene): whatever the script does at the
            // host's pace (waking up included) applies here the moment it happens over there.
            if (ScriptedSleep)
            {
                stored = bed;
                CoopLog.Info("The story put us to bed: sleeping when the host does.");
                // Nothing starts here: the client waits for the host's OpStart, which picks up
                // this stored bed.
                return false;
            }

            if (inSharedSleep && holdAsleep)
            {
                // Already sleeping: the game's re-checks land here. Keep sleeping with this sleep's choices.
                stored = bed;
                CoopLog.Info("In bed while everyone sleeps: sleeping along.");
                BeginSleep();
                return false;
            }

            // Not tired and no full-energy sleep asked for: let the game handle the bed itself.
            if (!withMaxEnergy && NotTired())
                return true;

            // The request does not start a sleep: the client stays in bed for GetUpAfter seconds
            // and gets up unless the host's OpStart arrives first.
            RequestSleep(bed);
            return false;
        }

        private static bool NotTired()
        {
            try
            {
                return PlayerEnergyGameResSystem.GetSystem().HasMax() &&
                       MainGame.Instance.GameSave.perkSystemData?.HasPerk("lack_of_sleep_debuff") != true;
            }
            catch
            {
                return false;
            }
        }

        private static void RequestSleep(StoredSleep bed)
        {
            var host = PlayerSync.Host?.Label ?? "the host";
            // Asking again within RequestCooldown sends nothing and shows only a thought, yet
            // still refreshes requestBed and the get-up timer below.
            if (Time.unscaledTime - lastRequestAt < RequestCooldown)
            {
                CoopRunner.Think($"I already asked {host} to sleep.");
                CoopLog.Info("In bed again: already asked the host to sleep a moment ago.");
            }
            else
            {
                lastRequestAt = Time.unscaledTime;
                using (var w = CoopMessages.NewWriter())
                {
                    w.WriteValueSafe(OpRequest);
                    // The host ignores a request whose flag byte is zero.
                    w.WriteValueSafe((byte)1); // we got here by our own doing: fade and all
                    CoopMessages.SendToHost("GK2Coop.Sleep", w, NetworkDelivery.ReliableSequenced);
                }
                CoopRunner.Toast($"Sleep request sent to {host}.", 5f);
                CoopLog.Info("In bed: asked the host to sleep.");
            }
            requestBed = bed;
            // If no shared sleep has started by then, Tick gets us out of bed again.
            getUpAt = Time.unscaledTime + GetUpAfter;
        }

        // --- The night continues ---

        public static void BeforeRestoreEnergy(EnergySystem system)
        {
            // The host keeps holding for HostWakeDelay after the release, so clients receive
            // OpRelease and start waking before the host's own sleep can end.
            bool hold = holdAsleep || (CoopSession.Role == CoopRole.Host && Time.unscaledTime < hostHoldUntil);
            if (!hold || system != MainGame.PlayerController?.PlayerData?.energySystem)
                return;
            // The floor keeps the game's sleep from running out while the night is held: each call
            // tops the remaining time back up to one report interval, so sleep ends only after
            // holdAsleep (or the host's short delay) lets go.
            ref var remaining = ref RemainingSleepTime(system);
            if (remaining < ReportInterval)
                remaining = ReportInterval;
        }

        // --- Requests and coordination ---

        private static void OnRequest(ulong sender)
        {
            // The host drops repeat requests from the same player within RequestCooldown, so a
            // player hopping in and out of bed raises one notice, not many.
            if (askedAt.TryGetValue(sender, out var asked) && Time.unscaledTime - asked < RequestCooldown)
                return;
            askedAt[sender] = Time.unscaledTime;
            var who = PartnerProfiles.NameOf(sender) ?? PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
            CoopLog.Info($"{who} is trying to sleep.");
            CoopRunner.Toast($"{who} is trying to sleep.", 5f);
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpNotice);
                CoopMessages.WriteString(ref w, who);
                // The sender is passed so the notice goes to every other ready client but not back
                // to the player who asked.
                CoopMessages.SendToReadyClients("GK2Coop.Sleep", w, NetworkDelivery.ReliableSequenced, sender);
            }
        }

        private static IEnumerable<ulong> Participants()
        {
            // A client knows the party only through the host's last status, so it lists whoever
            // that status named; the host lists itself as id 0 plus every ready client.
            if (CoopSession.Role == CoopRole.Client)
            {
                // ToList copies the keys so OnSleep can replace the dictionary without breaking a
                // walk in progress.
                foreach (var id in sleepers.Keys.ToList())
                    yield return id;
            }
            else
            {
                yield return 0;
                foreach (var id in CoopSession.ReadyClients)
                    yield return id;
            }
        }

        /// <summary>Someone joins while the night is on: they sleep along instead of waking up the others.</summary>
        public static void OnClientReady(ulong clientId)
        {
            if (CoopSession.Role != CoopRole.Host || !inSharedSleep || !holdAsleep)
                return;
            // A joiner with no stored bed gets the 1.5 s fallback duration and the default
            // animation.
            var bed = stored ?? new StoredSleep { Duration = 1.5f };
            using (var w = CoopMessages.NewWriter())
            {
                w.WriteValueSafe(OpStart);
                w.WriteValueSafe((int)bed.AnimType);
                w.WriteValueSafe(bed.Duration);
                CoopMessages.SendTo("GK2Coop.Sleep", clientId, w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"{PartnerProfiles.NameOf(clientId) ?? $"Player {clientId}"} joined while everyone sleeps: they sleep along.");
        }

        /// <summary>The party changed (someone left): drop whoever is no longer there so the night is not kept for a ghost.</summary>
        public static void OnPlayersChanged()
        {
            if (CoopSession.Role != CoopRole.Host)
                return;
            // Keys are copied first because entries are removed inside the loop.
            foreach (var id in sleepers.Keys.ToList())
                if (!Participants().Contains(id))
                    sleepers.Remove(id);
        }

        private static void BeginSleep()
        {
            var system = MainGame.PlayerController?.PlayerData?.energySystem;
            if (system == null)
                return;
            inSharedSleep = true;
            holdAsleep = true;
            sharedSince = Time.unscaledTime;
            recovered = false;
            var bed = stored ?? new StoredSleep { Duration = 1.5f };
            // The flag makes BeforeStartSleeping pass this call straight to the game; without it
            // the prefix would catch our own StartSleeping and loop back into the request or
            // sleep-along paths.
            starting = true;
            // withMaxEnergy is always true here, so the NotTired check never refuses a shared
            // sleep; the finally clears the flag even if the game throws.
            try { system.StartSleeping(bed.OnEnded, bed.OnDidNotStart, bed.WithoutSaving, true, bed.AnimType, bed.Duration); }
            finally { starting = false; }
            CoopLog.Info("Shared sleep started.");
        }

        // --- Per-frame work ---

        public static void Tick()
        {
            var system = MainGame.PlayerController?.PlayerData?.energySystem;
            if (system == null)
            {
                SleepBars.Clear();
                return;
            }

            var everyone = new List<KeyValuePair<string, float>>();
            foreach (var id in Participants().Where(sleepers.ContainsKey))
                everyone.Add(new KeyValuePair<string, float>(sleepers[id].Name, sleepers[id].Energy / Mathf.Max(1f, sleepers[id].Max)));
            SleepBars.Update(inSharedSleep, everyone);

            // A request that no OpStart answered ends here: calling the bed's OnEnded takes the
            // player back out of bed.
            if (requestBed != null && !inSharedSleep && Time.unscaledTime >= getUpAt)
            {
                var onEnded = requestBed.OnEnded;
                requestBed = null;
                try { onEnded?.Invoke(); } catch (Exception e) { CoopLog.Error("Getting out of bed failed", e); }
            }

            // Our own sleep (requested, suggested or late to the night) never showed up, but something stopped the game from
            // starting it: take over and finish it from here.
            if (inSharedSleep && holdAsleep && !recovered && !system.IsSleeping && Time.unscaledTime - sharedSince > SleepStartTimeout)
            {
                recovered = true;
                RecoverSleep(system);
            }

            // Our own wake-up has hung in mid-transition while the sleep goes on: finish it by hand.
            if (inSharedSleep && !holdAsleep && !system.IsSleeping && system.IsInTransitionBetweenSleep)
            {
                // The first frame of a hung wake only starts the clock; FinishWake runs once it
                // has lasted over WakeTimeout (5 s).
                if (wakeStuckSince < 0f)
                    wakeStuckSince = Time.unscaledTime;
                else if (Time.unscaledTime - wakeStuckSince > WakeTimeout)
                {
                    wakeStuckSince = -1f;
                    FinishWake(system);
                }
            }
            else
                wakeStuckSince = -1f;

            // Once awake and out of transition the night is over for this player: state is cleared
            // and no further reports go out.
            if (inSharedSleep && !holdAsleep && !system.IsSleeping && !system.IsInTransitionBetweenSleep)
            {
                inSharedSleep = false;
                stored = null;
                sleepers.Clear();
                notHoldingLogged.Clear();
                CoopLog.Info("Shared sleep finished.");
                return;
            }

            if (!inSharedSleep || Time.unscaledTime < nextReport)
                return;
            // Reports go out at most every ReportInterval (0.25 s) of unscaled time, so sleep's
            // time speed-up does not flood the network.
            nextReport = Time.unscaledTime + ReportInterval;

            // If reading energy fails, this report carries 0 of 1, which counts as not yet rested.
            float energy = 0f, max = 1f;
            try
            {
                max = Mathf.Max(1f, PlayerEnergyGameResSystem.GetSystem().Max);
                energy = MainGame.PlayerController.PlayerData.GetRes("energy", 0f);
            }
            catch { }

            if (CoopSession.Role == CoopRole.Host)
            {
                // Our own record counts too: someone still short of sleep keeps it going.
                if (!sleepers.TryGetValue(0, out var mine)) sleepers[0] = mine = new Sleeper { Name = Plugin.PlayerName.Value };
                mine.Energy = energy; mine.Max = max;

                // All rests on Participants, so a ready client with no record keeps the night
                // going until Rested's 13 s cut-off.
                if (holdAsleep && Participants().All(Rested))
                {
                    CoopLog.Info("Everyone is rested: waking everyone up.");
                    SendToAll(w => w.WriteValueSafe(OpRelease));
                    holdAsleep = false;
                    // holdAsleep drops now, but BeforeRestoreEnergy keeps the host asleep
                    // HostWakeDelay (1 s) longer.
                    hostHoldUntil = Time.unscaledTime + HostWakeDelay;
                }

                // The list is taken now because the write callback below runs against it; only
                // players with a record are sent.
                var rows = Participants().Where(sleepers.ContainsKey).ToList();
                SendToAll(w =>
                {
                    w.WriteValueSafe(OpStatus);
                    w.WriteValueSafe(rows.Count);
                    foreach (var id in rows)
                    {
                        var s = sleepers[id];
                        w.WriteValueSafe(id);
                        CoopMessages.WriteString(ref w, s.Name ?? "");
                        w.WriteValueSafe(s.Energy);
                        w.WriteValueSafe(s.Max);
                    }
                });
            }
            else
            {
                using var w = CoopMessages.NewWriter();
                w.WriteValueSafe(OpEnergy);
                w.WriteValueSafe(energy);
                w.WriteValueSafe(max);
                // The asleep byte is what lets the host start AwakeGrace for a player who has
                // woken.
                w.WriteValueSafe((byte)(system.IsSleeping ? 1 : 0));
                CoopMessages.SendToHost("GK2Coop.Sleep", w, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void SendToAll(WriteBody body)
        {
            using var w = CoopMessages.NewWriter();
            body(w);
            CoopMessages.SendToReadyClients("GK2Coop.Sleep", w, NetworkDelivery.ReliableSequenced, null);
        }

        // --- Incoming ---

        public static void OnSleep(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            switch (op)
            {
                case OpRequest:
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        reader.ReadValueSafe(out byte fading);
                        // Besides the flag, HostGuard.Within must pass, with the arguments 6 and
                        // 60 s, before a request counts.
                        if (fading != 0 && HostGuard.Within(sender, "sleep", 6, 60f, "asked to sleep")) OnRequest(sender);
                    }
                    break;

                case OpEnergy:
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        reader.ReadValueSafe(out float energy);
                        reader.ReadValueSafe(out float max);
                        reader.ReadValueSafe(out byte asleep);
                        if (!sleepers.TryGetValue(sender, out var s))
                            sleepers[sender] = s = new Sleeper { Name = PartnerProfiles.NameOf(sender) ?? $"Player {sender}" };
                        s.Energy = energy; s.Max = max;
                        if (asleep != 0)
                        {
                            s.Asleep = true;
                            s.AwakeSince = -1f;
                        }
                        else if (s.Asleep || s.AwakeSince < 0f)
                        {
                            // First awake report of this player's night: let them catch up a bit before counting them out.
                            s.Asleep = false;
                            s.AwakeSince = Time.unscaledTime;
                        }
                    }
                    break;

                case OpStatus:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        reader.ReadValueSafe(out int count);
                        // Each status replaces the whole list, so players the host dropped vanish
                        // here too.
                        sleepers.Clear();
                        for (int i = 0; i < count; i++)
                        {
                            reader.ReadValueSafe(out ulong id);
                            var name = CoopMessages.ReadString(ref reader);
                            reader.ReadValueSafe(out float energy);
                            reader.ReadValueSafe(out float max);
                            // Sleepers made from a status keep the default Asleep = true; clients
                            // only show these, never judge them.
                            sleepers[id] = new Sleeper { Name = name, Energy = energy, Max = max };
                        }
                    }
                    break;

                case OpNotice:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        var who = CoopMessages.ReadString(ref reader);
                        if (CoopSession.ClientInWorld)
                            CoopRunner.Toast($"{who} is trying to sleep.", 5f);
                    }
                    break;

                case OpStart:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        reader.ReadValueSafe(out int anim);
                        reader.ReadValueSafe(out float duration);
                        // A pending request takes priority: its callbacks become this shared
                        // sleep's, and Tick no longer gets us out of bed.
                        if (requestBed != null)
                        {
                            stored = requestBed; // restart on our way out of bed: it becomes our own shared sleep
                            requestBed = null;
                        }
                        if (stored == null)
                        {
                            // Someone else's bed was the one that ran while we stayed awake: sleep along, so everyone stays
                            // in sync afterwards. The animation is the host's choice: ours was thrown away.
                            CoopLog.Info($"Host started the shared sleep ({(SleepAnimType)anim}): sleeping along.");
                            stored = new StoredSleep { Duration = duration, AnimType = (SleepAnimType)anim };
                        }
                        else if (stored.AnimType == default(SleepAnimType))
                            stored.AnimType = (SleepAnimType)anim; // the story put us to bed without saying how to wake up
                        BeginSleep();
                    }
                    break;

                case OpRelease:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        holdAsleep = false;
                        CoopLog.Info("Host says everyone is rested: waking up.");
                        // Each client uploads its character as soon as it is released.
                        PartnerProfiles.UploadCharacter();
                    }
                    break;
            }
        }

        private static bool Rested(ulong id)
        {
            if (!sleepers.TryGetValue(id, out var s))
            {
                // A player with no record counts as rested after 13 s of shared sleep, so one that
                // never reports can't keep the night going forever.
                if (Time.unscaledTime - sharedSince > 13f) { LogNotHolding(id, "never reported their sleep"); return true; }
                return false;
            }
            // Within half a point of the maximum counts as rested, e.g. 99.5 of 100.
            if (s.Energy >= s.Max - 0.5f) return true; // enough sleep
            // Being awake only releases a player after AwakeGrace (10 s) both since they woke and
            // since the night began, so a slow loader has time to fall asleep.
            if (!s.Asleep && s.AwakeSince >= 0f && Time.unscaledTime - s.AwakeSince > AwakeGrace && Time.unscaledTime - sharedSince > AwakeGrace)
            {
                LogNotHolding(id, "isn't asleep");
                return true;
            }
            return false;
        }

        private static void LogNotHolding(ulong id, string why)
        {
            // Each player is warned about once per night; the set is cleared when the shared sleep
            // ends or on Reset.
            if (!notHoldingLogged.Add(id)) return;
            var who = sleepers.TryGetValue(id, out var s) ? s.Name : PartnerProfiles.NameOf(id) ?? $"Player {id}";
            CoopLog.Warn($"{who} {why} {Time.unscaledTime - sharedSince:0} s into the shared sleep: not keeping everyone in bed for them.");
        }

        private static void RecoverSleep(EnergySystem system)
        {
            var fade = LazyUI.Get<UISleepFade>();
            bool locked = fade != null && FadeLocked(fade);
            CoopLog.Warn($"Our part of the shared sleep hasn't begun after {Time.unscaledTime - sharedSince:0.0} s " +
                $"(in transition: {system.IsInTransitionBetweenSleep}, sleep fade locked: {locked}); finishing it here.");
            try
            {
                // With no transition under way the normal start is tried again; the flag is set
                // again because BeginSleep clears it.
                if (!system.IsInTransitionBetweenSleep)
                {
                    // Nothing is moving us to sleep at all: start it now (the action already chosen).
                    BeginSleep();
                    recovered = true;
                    return;
                }
                var anim = stored?.AnimType ?? default(SleepAnimType);
                // The half-started fade would never call back: lift its state and finish the transition by hand.
                if (fade != null) FadeLocked(fade) = false;
                // This does by hand what a finished fade-in would do: leave the transition, mark
                // asleep, reset the sleep timers and speed time up 50 times.
                Action settle = () =>
                {
                    InTransitionSetter?.Invoke(system, new object[] { false });
                    IsSleepingSetter?.Invoke(system, new object[] { true });
                    system.timeWithoutSleep = 0f;
                    PrevFrameTime(system) = Time.time;
                    MainGame.UpdateManager.SetTimeSpeedMultiplier(50f);
                };
                // Without a fade to wait for, the settle step runs at once.
                if (fade != null) fade.FadeIn(settle, default(FadeFlag), false, anim, true);
                else settle();
                CoopLog.Info("Asleep now (finished by hand).");
            }
            catch (Exception e) { CoopLog.Error("Finishing our sleep by hand failed", e); }
        }

        private static void FinishWake(EnergySystem system)
        {
            var fade = LazyUI.Get<UISleepFade>();
            bool locked = fade != null && FadeLocked(fade);
            CoopLog.Warn($"Still not awake {WakeTimeout:0} s after the shared sleep ended (sleep fade locked: {locked}); finishing it here.");
            try
            {
                if (fade != null)
                {
                    FadeLocked(fade) = false;
                    // After the instant fade, time goes back to normal speed and the player's
                    // control is set back up.
                    fade.FadeOut(null, true); // instant: the hanging wake-up already played on screen
                }
                InTransitionSetter?.Invoke(system, new object[] { false });
                MainGame.UpdateManager.SetTimeSpeedMultiplier(1f);
                MainGame.PlayerController?.SetControlTakenType(TakenControlType.UI, true);
                CoopLog.Info("Awake now (finished by hand).");
            }
            catch (Exception e) { CoopLog.Error("Finishing our wake by hand failed", e); }
        }

        public static string Describe() => $"shared={inSharedSleep} hold={holdAsleep} requesting={requestBed != null} sleepers={sleepers.Count}";
    }
}
