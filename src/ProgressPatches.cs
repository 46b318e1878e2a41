/*
 * Harmony patches that route talent level purchases and a list of knowledge calls through
 * ProgressSync. The purchase prefix asks ProgressSync whether the original may run and keeps in
 * __state whether this call should be reported; the postfix passes that flag on. The knowledge
 * patch raises a depth counter in Prefix and lowers it in Finalizer, so only the outermost call is
 * mirrored, and a failure in Postfix is logged instead of being rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FlowCanvas;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>Mirrors a talent level bought on this machine to the other players.</summary>
[HarmonyPatch(typeof(TalentSystemData), "PurchaseLevel")]
internal static class SyncPurchaseLevel
{
    private static bool Prefix(TalentSystemData __instance, string talentLevelId, bool free, out bool __state)
    {
        bool run = ProgressSync.BeforeTalentOp(ProgressSync.TalentOp.PurchaseLevel, talentLevelId, free ? 1 : 0, out bool mirror);
        // CanPurchaseLevel is checked before the original runs, so it shows whether the purchase
        // was possible at that moment; Postfix then passes __state as both the outermost flag and
        // the happened flag.
        __state = mirror && __instance.CanPurchaseLevel(talentLevelId, out TalentData _);
        if (!run)
        {
            // When the original is skipped, Postfix must not report anything.
            __state = false;
        }
        return run;
    }

    private static void Postfix(string talentLevelId, bool free, bool __state)
    {
        ProgressSync.AfterTalentOp(ProgressSync.TalentOp.PurchaseLevel, talentLevelId, free ? 1 : 0, __state, __state);
    }
}

/// <summary>Mirrors the other knowledge methods ProgressSync lists.</summary>
[HarmonyPatch]
internal static class SyncOtherKnowledge
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // A name that couldn't be resolved yields null, and it is dropped so Harmony gets no null
        // target.
        return ProgressSync.KnowledgeMethods().Where(m => m != null);
    }

    private static void Prefix()
    {
        ProgressSync.BeginKnowledgeCall();
    }

    private static void Postfix(MethodBase __originalMethod, object[] __args)
    {
        try
        {
            ProgressSync.OnKnowledgeCall(__originalMethod, __args);
        }
        catch (Exception e)
        {
            CoopLog.Error("Mirroring " + __originalMethod.Name + " failed", e);
        }
    }

    /// <summary>
    /// Finalizer runs even when the original throws, so the depth always drops back; returning
    /// __exception lets that exception propagate unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        ProgressSync.EndKnowledgeCall();
        return __exception;
    }
}
