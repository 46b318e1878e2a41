/*
 * Routes the game's talent, inspiration and knowledge calls through ProgressSync, so that progress
 * belongs to the shared world. Each inspiration patch pairs a Prefix with a Finalizer. The Prefix
 * asks ProgressSync.BeforeInspiration whether the call may run and carries its out value in
 * __state. The Finalizer always reports the outcome to AfterInspiration, with a flag for whether
 * the call ended without an exception. Talent level purchases are bracketed by ItemScripts.Begin
 * and End, and knowledge calls by BeginKnowledgeCall and EndKnowledgeCall, so each Begin gets its
 * End even when the game method throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace GK2Coop
{
    [HarmonyPatch(typeof(TalentSystemData), nameof(TalentSystemData.AddToInspiration))]
    internal static class InspirationProgressIsTheWorlds
    {
        /// <summary>
        /// The value BeforeInspiration puts out reaches the Finalizer unchanged through __state; a
        /// false return skips AddToInspiration.
        /// </summary>
        private static bool Prefix(string inspirationId, int counterToAdd, out int __state)
        {
            return ProgressSync.BeforeInspiration(ProgressSync.TalentOp.AddToInspiration,
                inspirationId, counterToAdd, out __state);
        }

        /// <summary>
        /// Finalizers run whether the original ran, was skipped or threw; a void finalizer lets any
        /// exception carry on to the caller.
        /// </summary>
        private static void Finalizer(System.Exception __exception, string inspirationId, int counterToAdd, int __state)
        {
            ProgressSync.AfterInspiration(ProgressSync.TalentOp.AddToInspiration,
                inspirationId, counterToAdd, __state, __exception == null);
        }
    }

    [HarmonyPatch(typeof(TalentSystemData), nameof(TalentSystemData.PurchaseInspiration))]
    internal static class InspirationLevelIsTheWorlds
    {
        private static bool Prefix(string inspirationId, out ProgressSync.InspirationCall __state)
        {
            // The level is read before the purchase so AfterInspiration gets the starting level;
            // it is passed to BeforeInspiration where AddToInspiration passes its counter.
            int startLevel = ProgressSync.InspirationLevel(inspirationId);
            int depth;
            bool flowing = ProgressSync.BeforeInspiration(ProgressSync.TalentOp.PurchaseInspiration,
                inspirationId, startLevel, out depth);
            // Level and depth travel together because __state holds a single value.
            __state = new ProgressSync.InspirationCall { Level = startLevel, Depth = depth };
            return flowing;
        }

        private static void Finalizer(System.Exception __exception, string inspirationId, ProgressSync.InspirationCall __state)
        {
            ProgressSync.AfterInspiration(ProgressSync.TalentOp.PurchaseInspiration, inspirationId,
                __state.Level, __state.Depth, __exception == null);
        }
    }

    [HarmonyPatch(typeof(TalentSystemData), nameof(TalentSystemData.PurchaseLevel))]
    internal static class TalentLevelOnceAndItsScripts
    {
        private static bool Prefix(TalentSystemData __instance, string talentLevelId, out bool __state)
        {
            // __state stays false on a skipped purchase, so the Finalizer never calls
            // ItemScripts.End without a matching Begin.
            __state = false;
            // Only non-hosts drop a level that the branch already lists in studiedLevelUps; an
            // unknown id or a missing branch lets the purchase through.
            if (CoopSession.Role != CoopRole.Host)
            {
                TalentLevelUpDef def = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(talentLevelId);
                var branch = def != null ? __instance.GetTalentBranch(def.talentId) : null;
                if (branch?.studiedLevelUps != null && branch.studiedLevelUps.Contains(talentLevelId))
                {
                    CoopLog.Info("Talent level '" + talentLevelId + "' is already bought: ignored.");
                    return false;
                }
            }

            // Begin is reached only when PurchaseLevel will run, and the Finalizer ends it even if
            // PurchaseLevel throws.
            ItemScripts.Begin("Talent level '" + talentLevelId + "'");
            __state = true;
            return true;
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                ItemScripts.End();
            }
        }
    }

    // What the game's knowledge methods learn is mirrored to the other players.
    [HarmonyPatch]
    internal static class SyncOtherKnowledge
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Methods that ProgressSync can't find come back as null and are dropped, so only the
            // ones that exist get patched.
            return ProgressSync.KnowledgeMethods().Where(m => m != null);
        }

        private static void Prefix()
        {
            ProgressSync.BeginKnowledgeCall();
        }

        /// <summary>
        /// A postfix runs only when the original finished without throwing; a mirroring failure is
        /// logged and doesn't reach the game.
        /// </summary>
        private static void Postfix(MethodBase __originalMethod, object[] __args)
        {
            try
            {
                ProgressSync.OnKnowledgeCall(__originalMethod, __args);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Mirroring " + __originalMethod.Name + " failed", e);
            }
        }

        /// <summary>
        /// Returning __exception unchanged rethrows whatever the original threw, after
        /// EndKnowledgeCall has balanced the Prefix's Begin.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            ProgressSync.EndKnowledgeCall();
            return __exception;
        }
    }
}
