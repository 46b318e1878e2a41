/*
 * Makes resting a shared state across the session. Each client tells the host when it sits down or
 * gets up. The host keeps the set of resting clients and calls Evaluate, and clients learn whether
 * the rest is shared from an OpSpeed byte. AfterRestChanged is fed by postfixes on StartResting
 * and StopResting, and by Tick, which polls every half second for changes those postfixes missed.
 * Apply then sets the time multiplier. A separate path marks the host's walk to a bench, so it
 * isn't played as a scene for the others.
 */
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
    /// Resting is shared: time only speeds up while everyone in the session rests, and then it
    /// speeds up for everyone. Resting while others don't keeps the normal pace.
    /// </summary>
    internal static partial class RestSync
    {
        /// <summary>
        /// Op bytes on the session channel: OpRest goes from a client to the host with 1 or 0, and
        /// OpSpeed goes from the host to clients with the shared-rest flag.
        /// </summary>
        public const byte OpRest = 18;
        public const byte OpSpeed = 19;

        private const string BenchScript = "rest_bench";

        /// <summary>
        /// Invoked with no instance, so it is called as a static method; Fast falls back to 50 if
        /// it wasn't found or throws.
        /// </summary>
        private static readonly MethodInfo SleepSpeedMethod =
            AccessTools.Method(typeof(EnergySystem), "GetSleepTimeMultiplier");

        /// <summary>
        /// True while the rest is shared and time may run fast; clients set it from OpSpeed and
        /// clear it themselves on getting up.
        /// </summary>
        public static bool SharedRest { get; private set; }

        /// <summary>
        /// wasResting is the last resting state seen for this player, so a repeated report of the
        /// same state does nothing; nextCheck throttles Tick.
        /// </summary>
        private static bool wasResting;
        private static float nextCheck;

        public static void Reset()
        {
            // The speed is captured before clearing; for example, a player resting alone at 1x
            // when the session ends has wasFast false, so the multiplier goes to Fast, while an
            // already shared rest is fast already.
            bool wasFast = SharedRest;
            resting.Clear();
            SharedRest = false;
            wasResting = false;
            nextCheck = 0f;
            noticeAt = -1f;

            // A player still resting when the session ends gets the game's own rest speed back.
            try
            {
                EnergySystem energy = OwnEnergy;
                if (energy != null && energy.IsResting && !wasFast && MainGame.UpdateManager != null)
                {
                    MainGame.UpdateManager.SetTimeSpeedMultiplier(Fast);
                }
            }
            catch
            {
            }
        }

        private static float Fast
        {
            get
            {
                try
                {
                    return SleepSpeedMethod != null ? (float)SleepSpeedMethod.Invoke(null, null) : 50f;
                }
                catch
                {
                    return 50f;
                }
            }
        }

        private static EnergySystem OwnEnergy
        {
            get
            {
                return MainGame.PlayerData?.energySystem;
            }
        }

        // The shared sleep runs on its own clock and sets the multiplier back on waking, so the
        // resting state is left alone there.
        private static bool Sleeping(EnergySystem energy)
        {
            return SleepSync.InSharedSleep ||
                   energy.IsSleeping || energy.IsInTransitionBetweenSleep;
        }

        public static void AfterRestChanged(EnergySystem energy)
        {
            // Handles only this player's own energy system, and only while the world is kept
            // running for the session.
            if (energy == null || energy != OwnEnergy || !CoopSession.KeepWorldRunning)
            {
                return;
            }

            bool resting = energy.IsResting;
            if (resting == wasResting)
            {
                return;
            }

            wasResting = resting;
            CoopLog.Info(resting ? "We sat down to rest." : "We got up.");

            // A client reports to the host and waits for OpSpeed, while the host updates its
            // decision directly.
            if (CoopSession.Role == CoopRole.Client)
            {
                using (FastBufferWriter writer = CoopMessages.NewWriter())
                {
                    FastBufferWriter w = writer;
                    w.WriteValueSafe(OpRest);
                    w.WriteValueSafe((byte)(resting ? 1 : 0));
                    CoopMessages.SendToHost("GK2Coop.Session", w, NetworkDelivery.ReliableSequenced);
                }

                // Our own beat, until the host answers with the session's.
                if (!resting)
                {
                    // Getting up drops the fast pace at once; sitting down keeps the normal pace
                    // until the host says the rest is shared.
                    SharedRest = false;
                }
            }
            else
            {
                Evaluate();
            }

            Apply();

            // Sitting down alone: say what the time speed is waiting for, shortly after.
            noticeAt = resting && !SharedRest ? Time.unscaledTime + 1.5f : -1f;
        }

        /// <summary>
        /// Sets the time speed for resting: fast only when the rest is shared.
        /// </summary>
        private static void Apply()
        {
            EnergySystem energy = OwnEnergy;
            // Nothing changes unless this player is resting and not sleeping, since a sleep
            // manages the multiplier on its own.
            if (energy == null || MainGame.UpdateManager == null || !energy.IsResting || Sleeping(energy))
            {
                return;
            }

            // If Fast is 50, a shared rest runs time at 50x and a lone rest at 1x.
            MainGame.UpdateManager.SetTimeSpeedMultiplier(SharedRest ? Fast : 1f);
        }

        /// <summary>
        /// On the host: the rest is shared while we and every partner in the world rest. A change
        /// goes to the partners as OpSpeed and to our own clock.
        /// </summary>
        private static void Evaluate()
        {
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            resting.RemoveWhere(id => !CoopSession.ReadyClients.Contains(id));
            EnergySystem energy = OwnEnergy;
            bool shared = CoopSession.KeepWorldRunning && energy != null && energy.IsResting &&
                          CoopSession.ReadyClients.All(resting.Contains);
            if (shared == SharedRest)
            {
                return;
            }

            SharedRest = shared;
            CoopLog.Info(shared ? "Everyone is resting: time runs fast." : "Not everyone is resting: time keeps its pace.");
            using (FastBufferWriter writer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = writer;
                w.WriteValueSafe(OpSpeed);
                w.WriteValueSafe((byte)(shared ? 1 : 0));
                CoopMessages.SendToReadyClients("GK2Coop.Session", w, NetworkDelivery.ReliableSequenced);
            }

            Apply();
        }

        public static void OnPlayersChanged()
        {
            Evaluate();
        }

        public static void OnMessage(byte op, ulong sender, ref FastBufferReader reader)
        {
            // Both ops carry one byte, which is read before the op is checked so it is consumed
            // either way.
            reader.ReadValueSafe(out byte value);
            if (op == OpRest && CoopSession.Role == CoopRole.Host)
            {
                if (!CoopSession.ReadyClients.Contains(sender))
                {
                    return; // resting is for players who've come in
                }

                string who = PlayerSync.Get(sender)?.Label ?? "Player " + sender;
                // HashSet Add and Remove report whether the set changed, so a repeated report logs
                // nothing but still leads to Evaluate.
                bool changed = value != 0 ? resting.Add(sender) : resting.Remove(sender);
                if (changed)
                {
                    CoopLog.Info(who + (value != 0 ? " sat down to rest." : " got up."));
                }

                Evaluate();
            }
            else if (op == OpSpeed && CoopSession.Role == CoopRole.Client)
            {
                // A client takes the host's word, and Apply acts on it only if this player is
                // resting right now.
                SharedRest = value != 0;
                CoopLog.Info(SharedRest
                    ? "Everyone is resting: our clock runs fast too."
                    : "Not everyone is resting: our clock keeps its pace.");
                Apply();
            }
        }

        /// <summary>
        /// Whether the object is a rest bench, by its id or its attached script.
        /// </summary>
        public static bool IsBench(WgoData data)
        {
            // Either the object's id or its definition's attached script counts; with no
            // definition only the id is checked.
            return data != null &&
                (data.id == BenchScript ||
                 data.Definition?.attachedScript == BenchScript);
        }

        public static void BeforeScriptEvent(WgoData data, string eventName)
        {
            // Only the host's own interaction with a bench starts the walk window; an interaction
            // run through InteractionProxy doesn't.
            if (eventName != "interaction" || CoopSession.Role != CoopRole.Host || InteractionProxy.Running ||
                !IsBench(data))
            {
                return;
            }

            benchWalkSince = Time.unscaledTime;
            benchWalkHeld = false;
            CoopLog.Info("Sitting down on the bench: no scene for the others.");
        }

        /// <summary>
        /// benchWalkSince is -1 while no walk is under way; benchWalkHeld records that movement
        /// control was taken at least once since the walk began.
        /// </summary>
        private const float BenchWalkMax = 30f;
        private static float benchWalkSince = -1f;
        private static bool benchWalkHeld;

        public static bool HostWalksToBench
        {
            get
            {
                if (benchWalkSince < 0f)
                {
                    return false;
                }

                // Lasts until the movement control the interaction took is given back, or
                // BenchWalkMax seconds at most.
                PlayerController player = MainGame.PlayerController;
                // For example, the walk starts, movement is taken so held becomes true, and once
                // movement is given back the property returns false and clears the walk; if
                // movement is never taken, the walk ends after 30 seconds.
                bool movementOff = player != null && !player.IsControlEnabledByType(TakenControlType.Movement);
                benchWalkHeld |= movementOff;
                if (player == null || (benchWalkHeld && !movementOff) ||
                    Time.unscaledTime - benchWalkSince > BenchWalkMax)
                {
                    benchWalkSince = -1f;
                    return false;
                }

                return true;
            }
        }

        public static void Tick()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }

            // The rest of Tick runs at most twice a second.
            nextCheck = Time.unscaledTime + 0.5f;
            EnergySystem energy = OwnEnergy;
            if (energy == null)
            {
                return;
            }

            // The notice fires once per sit-down, and only if the rest still isn't shared by then.
            if (noticeAt > 0f && Time.unscaledTime >= noticeAt)
            {
                noticeAt = -1f;
                if (energy.IsResting && !SharedRest && CoopSession.KeepWorldRunning)
                {
                    CoopRunner.Feed("Time only speeds up while everyone rests.", 5f);
                }
            }

            // A change the game's own methods didn't report is handled the same way here.
            if (energy.IsResting != wasResting && CoopSession.KeepWorldRunning)
            {
                AfterRestChanged(energy);
                return;
            }

            // Evaluate runs on every check even outside a kept-running session, but Apply runs
            // only within one.
            Evaluate();
            if (CoopSession.KeepWorldRunning)
            {
                Apply();
            }
        }

        private static readonly HashSet<ulong> resting = new HashSet<ulong>();
        private static float noticeAt = -1f;
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.FireEvent))]
    internal static class BenchWalkIsNoScene
    {
        private static void Prefix(WgoData __instance, string eventName)
        {
            try
            {
                RestSync.BeforeScriptEvent(__instance, eventName);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Bench walk check failed", e);
            }
        }
    }

    [HarmonyPatch(typeof(EnergySystem), nameof(EnergySystem.StartResting))]
    internal static class SharedRestStart
    {
        private static void Postfix(EnergySystem __instance)
        {
            RestSync.AfterRestChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(EnergySystem), nameof(EnergySystem.StopResting))]
    internal static class SharedRestStop
    {
        private static void Postfix(EnergySystem __instance)
        {
            RestSync.AfterRestChanged(__instance);
        }
    }
}
