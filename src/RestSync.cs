/*
 * Shares rest speed-ups while the world keeps running. The StartResting and StopResting postfixes
 * call AfterRestChanged, which on a client sends OpRest to the host and on the host calls
 * Evaluate. The host keeps the resting clients in a set from OpRest messages, and clients receive
 * OpSpeed, which sets SharedRest. Apply then sets the time multiplier to the sleep speed when
 * SharedRest holds and 1 otherwise, but leaves it alone when not resting or while sleeping. Tick
 * repeats the check every half second and catches rest changes the postfixes missed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// While the world keeps running, resting only speeds the clock up when
/// everyone rests. A client tells the host when it sits down or gets up; the
/// host decides whether the rest is shared and tells the clients.
/// </summary>
internal static partial class RestSync
{
    public const byte OpRest = 18;
    public const byte OpSpeed = 19;

    /// <summary>
    /// The method is called statically with no arguments to get the rest speed.
    /// </summary>
    private static readonly MethodInfo SleepSpeedMethod =
        AccessTools.Method(typeof(EnergySystem), "GetSleepTimeMultiplier", null, null);
    private static readonly HashSet<ulong> resting = new HashSet<ulong>();
    private static bool wasResting;
    private static float nextCheck;
    private static float noticeAt = -1f;

    public static bool SharedRest { get; private set; }

    private static float Fast
    {
        get
        {
            try
            {
                // Falls back to 50 when the method is missing or throws.
                return SleepSpeedMethod != null ? (float)SleepSpeedMethod.Invoke(null, null) : 50f;
            }
            catch
            {
                return 50f;
            }
        }
    }

    private static EnergySystem OwnEnergy => MainGame.PlayerData?.energySystem;

    private static bool Sleeping(EnergySystem energy)
    {
        // Sleep has its own speed, so Apply leaves the multiplier alone during sleep or its
        // transition.
        return SleepSync.InSharedSleep || energy.IsSleeping || energy.IsInTransitionBetweenSleep;
    }

    public static void Reset()
    {
        bool wasShared = SharedRest;
        resting.Clear();
        SharedRest = false;
        wasResting = false;
        nextCheck = 0f;
        noticeAt = -1f;
        try
        {
            EnergySystem energy = OwnEnergy;
            // A rest still going on that was held at normal speed gets the sleep multiplier back.
            // A shared rest already had it.
            if (energy != null && energy.IsResting && !wasShared && MainGame.UpdateManager != null)
            {
                MainGame.UpdateManager.SetTimeSpeedMultiplier(Fast);
            }
        }
        catch
        {
        }
    }

    public static void AfterRestChanged(EnergySystem energy)
    {
        // Only this player's own energy counts, and only while the world keeps running.
        if (energy == null || energy != OwnEnergy || !CoopSession.KeepWorldRunning)
        {
            return;
        }
        bool isResting = energy.IsResting;
        // Both postfixes and Tick come here. Comparing with wasResting makes repeats do nothing.
        if (isResting == wasResting)
        {
            return;
        }
        wasResting = isResting;
        CoopLog.Info(isResting ? "We sat down to rest." : "We got up.");
        if (CoopSession.Role == CoopRole.Client)
        {
            using (FastBufferWriter writer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = writer;
                w.WriteValueSafe(OpRest);
                w.WriteValueSafe((byte)(isResting ? 1 : 0));
                CoopMessages.SendToHost("GK2Coop.Session", w, NetworkDelivery.ReliableSequenced);
            }
            if (!isResting)
            {
                // A client that gets up drops SharedRest at once, without waiting for the host.
                SharedRest = false;
            }
        }
        else
        {
            Evaluate();
        }
        Apply();
        // A rest taken alone shows a notice 1.5 s later if it is still alone then. Anything else
        // cancels the notice.
        noticeAt = isResting && !SharedRest ? Time.unscaledTime + 1.5f : -1f;
    }

    private static void Apply()
    {
        EnergySystem energy = OwnEnergy;
        if (energy == null || MainGame.UpdateManager == null || !energy.IsResting || Sleeping(energy))
        {
            return;
        }
        // Runs only while resting and awake.
        MainGame.UpdateManager.SetTimeSpeedMultiplier(SharedRest ? Fast : 1f);
    }

    public static void OnPlayersChanged()
    {
        Evaluate();
    }

    public static void OnMessage(byte op, ulong sender, ref FastBufferReader reader)
    {
        // Both ops carry one byte.
        reader.ReadValueSafe(out byte value);
        if (op == OpRest && CoopSession.Role == CoopRole.Host)
        {
            // Senders that are not ready are ignored.
            if (!CoopSession.ReadyClients.Contains(sender))
            {
                return;
            }
            string who = PlayerSync.Get(sender)?.Label ?? string.Format("Player {0}", sender);
            // Logged only when the set actually changed, so a repeated message is quiet.
            if (value != 0 ? resting.Add(sender) : resting.Remove(sender))
            {
                CoopLog.Info(value != 0 ? who + " sat down to rest." : who + " got up.");
            }
            Evaluate();
            return;
        }
        if (op == OpSpeed && CoopSession.Role == CoopRole.Client)
        {
            SharedRest = value != 0;
            CoopLog.Info(SharedRest ? "Everyone is resting: our clock runs fast too." : "Not everyone is resting: our clock keeps its pace.");
            Apply();
        }
    }

    public static void Tick()
    {
        if (Time.unscaledTime < nextCheck)
        {
            return;
        }
        nextCheck = Time.unscaledTime + 0.5f;
        EnergySystem energy = OwnEnergy;
        if (energy == null)
        {
            return;
        }
        if (noticeAt > 0f && Time.unscaledTime >= noticeAt)
        {
            noticeAt = -1f;
            if (energy.IsResting && !SharedRest && CoopSession.KeepWorldRunning)
            {
                CoopRunner.Feed("Time only speeds up while everyone rests.", 5f);
            }
        }
        // A rest change the postfixes didn't see is handled here instead.
        if (energy.IsResting != wasResting && CoopSession.KeepWorldRunning)
        {
            AfterRestChanged(energy);
            return;
        }
        Evaluate();
        if (CoopSession.KeepWorldRunning)
        {
            Apply();
        }
    }
}

[HarmonyPatch(typeof(EnergySystem), "StartResting")]
internal static class SharedRestStart
{
    private static void Postfix(EnergySystem __instance)
    {
        RestSync.AfterRestChanged(__instance);
    }
}

[HarmonyPatch(typeof(EnergySystem), "StopResting")]
internal static class SharedRestStop
{
    private static void Postfix(EnergySystem __instance)
    {
        RestSync.AfterRestChanged(__instance);
    }
}
