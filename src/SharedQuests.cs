/*
 * Keeps quest progress in the host's hands by putting Harmony prefixes in front of the game's
 * quest and event code. Every local quest-state change is skipped while
 * ProgressSync.BlockLocalQuestChange is set. A client does not run the after-sleep trigger when
 * the HostRunsWorld option is on. Every global event trigger is passed to
 * ProgressSync.OnLocalTrigger before the game handles it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;

namespace GK2Coop
{
    /// <summary>
    /// Harmony applies the one Prefix below to every method that TargetMethods yields.
    /// </summary>
    [HarmonyPatch]
    internal static class HostRunsQuests
    {
        /// <summary>
        /// Lists both the system-level quest calls and the per-quest ones, so a change is caught
        /// whichever entry point the game uses.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var system = typeof(QuestSystemData);
            yield return AccessTools.Method(system, "StartQuest");
            yield return AccessTools.Method(system, "OnStartFailed");
            yield return AccessTools.Method(system, "AwaitQuest");
            yield return AccessTools.Method(system, "CompleteQuest");
            yield return AccessTools.Method(system, "CancelQuest");
            yield return AccessTools.Method(system, "ResetQuestToAvailable");

            var data = typeof(QuestData);
            yield return AccessTools.Method(data, "Start");
            yield return AccessTools.Method(data, "FailedStart");
            yield return AccessTools.Method(data, "Await");
            yield return AccessTools.Method(data, "Complete");
            yield return AccessTools.Method(data, "Cancel");
            yield return AccessTools.Method(data, "ResetToAvailable");
        }

        /// <summary>
        /// Returning false skips the game's method, so while the flag is set the quest stays as it
        /// was and only a debug line records the attempt.
        /// </summary>
        private static bool Prefix(MethodBase __originalMethod)
        {
            if (!ProgressSync.BlockLocalQuestChange)
            {
                return true;
            }

            CoopLog.Debug("Skipped a local quest change (" +
                          __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name +
                          "); the host's quest log is the real one.");
            return false;
        }
    }

    // A client leaves the after-sleep events to the host's game.
    [HarmonyPatch(typeof(GlobalEventsSystem), nameof(GlobalEventsSystem.FireTrigger))]
    internal static class AfterSleepRunsOnTheHost
    {
        private static bool Prefix(GlobalEventsSystem.Event.Type type)
        {
            // Only AfterSlept, on a client, with HostRunsWorld on, is skipped; every other
            // trigger, and anything on the host or outside a session, runs as usual.
            if (type != GlobalEventsSystem.Event.Type.AfterSlept ||
                CoopSession.Role != CoopRole.Client || !Plugin.HostRunsWorld.Value)
            {
                return true;
            }

            CoopLog.Info("Left the after-sleep events (morning scenes, quest checks) to the host's game.");
            return false;
        }
    }

    [HarmonyPatch(typeof(GlobalEventsSystem), nameof(GlobalEventsSystem.FireTrigger))]
    internal static class ForwardQuestTriggers
    {
        /// <summary>
        /// A void prefix never skips the trigger; an exception from ProgressSync is logged and
        /// swallowed, so the game's own trigger handling still goes ahead.
        /// </summary>
        private static void Prefix(GlobalEventsSystem.Event.Type type, string id)
        {
            try
            {
                ProgressSync.OnLocalTrigger(type, id);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Forwarding a quest trigger failed", e);
            }
        }
    }
}
