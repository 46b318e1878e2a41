using System;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop
{
    /// <summary>Starting to sleep goes through the co-op sleep vote first.</summary>
    [HarmonyPatch(typeof(EnergySystem), "StartSleeping")]
    internal static class SharedSleepVote
    {
        /// <summary>
        /// Returning false skips the game's own StartSleeping, so the vote decides whether sleep
        /// begins; the arguments are passed on unchanged so the sleep can start later as asked.
        /// </summary>
        static bool Prefix(EnergySystem __instance, Action onSleepEndedByEnergyCallback, Action onSleepDidNotStartedCallback,
            bool sleepWithoutSavingGame, bool sleepWithMaxEnergy, SleepAnimType sleepAnimType, float sleepDuration)
        {
            return SleepSync.BeforeStartSleeping(__instance, onSleepEndedByEnergyCallback, onSleepDidNotStartedCallback,
                sleepWithoutSavingGame, sleepWithMaxEnergy, sleepAnimType, sleepDuration);
        }
    }

    /// <summary>The game calls this once a second for as long as we are asleep.</summary>
    [HarmonyPatch(typeof(EnergySystem), "RestoreEnergyWhileSleeping")]
    internal static class SharedSleepHold
    {
        static void Prefix(EnergySystem __instance)
        {
            // Runs before every restore tick, so the shared vote can act on energy restored during
            // sleep.
            SleepSync.BeforeRestoreEnergy(__instance);
        }
    }

    /// <summary>
    /// Remembers, for the length of the call, whether the flow node put us to bed without
    /// a sleep object (a scripted sleep).
    /// </summary>
    [HarmonyPatch(typeof(GK2.FlowCanvasNodes.Flow_GoToSleep), "GoToSleep")]
    internal static class ScriptedSleepFlag
    {
        static void Prefix(GK2.FlowCanvasNodes.Flow_GoToSleep __instance)
        {
            // No sleep object on the node counts as scripted; if the lookup throws, the sleep is
            // treated as scripted too.
            try { SleepSync.ScriptedSleep = __instance.GetComponentFromNode<WgoDataScript>() == null; }
            catch (Exception e) { CoopLog.Debug("Looking at what put us to bed failed: " + e.Message); SleepSync.ScriptedSleep = true; }
        }
        static void Finalizer()
        {
            // A finalizer runs even when GoToSleep throws, so the flag is always cleared when the
            // call ends.
            SleepSync.ScriptedSleep = false; // never leaks past this sleep
        }
    }
}
