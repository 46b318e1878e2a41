/*
 * Three Harmony patches stop game logic from misfiring in a coop session. HostRollsBodies skips
 * the body delivery roll on a client that follows the host and sends the flow down the node's fail
 * port. ZonesAreForOurOwnCharacter makes sound and fog zone triggers ignore other players'
 * avatars. TimeOfDayEventsFailOnce, while a session is on, marks a time-of-day event node as
 * called when its check throws, swallows the exception and logs each failing node once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using FlowCanvas;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    [HarmonyPatch(typeof(GK2.FlowCanvasNodes.Flow_Body), "DoAction")]
    internal static class HostRollsBodies
    {
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_Body, FlowOutput> FailPort = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_Body, FlowOutput>("fail");

        /// <summary>
        /// Running last and honouring __runOriginal keeps a prefix that already skipped the method
        /// in charge.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(GK2.FlowCanvasNodes.Flow_Body __instance, Flow flow, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;

            if (!NpcSync.ClientFollowsHost)
                return true;

            CoopLog.Debug("Skipped our own body delivery roll; the host's game delivers bodies.");

            try
            {
                // Calling the fail port lets the graph continue down its fail branch instead of
                // stopping at this node.
                FailPort(__instance).Call(flow);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Skipping the body roll failed", e);
            }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ZonesAreForOurOwnCharacter
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patches OnTriggerEnter and OnTriggerExit on each of the three zone types.
            foreach (var type in new[] { typeof(SoundZoneCollider), typeof(TownSoundZone), typeof(VerticalFogDisableZone) })
            {
                yield return AccessTools.Method(type, "OnTriggerEnter");
                yield return AccessTools.Method(type, "OnTriggerExit");
            }
        }

        private static bool Prefix(Collider other)
        {
            // Returning false skips the game's handler when the collider belongs to another
            // player's avatar.
            return !PlayerSync.IsAvatarTransform(other != null ? other.transform : null);
        }
    }

    [HarmonyPatch(typeof(Flow_OnTimeOfDayEvent), "CheckCall")]
    internal static class TimeOfDayEventsFailOnce
    {
        private static readonly AccessTools.FieldRef<Flow_OnTimeOfDayEvent, bool> CalledField = AccessTools.FieldRefAccess<Flow_OnTimeOfDayEvent, bool>("called");

        /// <summary>
        /// Keeps every node already warned about so each failure is logged once; never cleared.
        /// </summary>
        private static readonly HashSet<Flow_OnTimeOfDayEvent> logged = new HashSet<Flow_OnTimeOfDayEvent>();

        private static System.Exception Finalizer(System.Exception __exception, Flow_OnTimeOfDayEvent __instance)
        {
            // With no session, exceptions pass through unchanged.
            if (__exception == null || CoopSession.Role == CoopRole.Off)
                return __exception;

            // Setting called marks the event done so it isn't run again every tick; returning null
            // below swallows the exception.
            CalledField(__instance) = true;

            if (logged.Add(__instance))
            {
                string where;
                try
                {
                    var graph = __instance.graph;
                    where = "'" + graph?.name + "'" + (graph?.agent != null ? " on " + graph.agent.name : "");
                }
                catch
                {
                    where = "a story graph";
                }

                CoopLog.Warn("A time-of-day event in " + where + " failed in the game's own code; counted as done so it doesn't run again every tick. " + __exception.GetType().Name + ": " + __exception.Message + "\n" + __exception.StackTrace);
            }
            return null;
        }
    }
}
